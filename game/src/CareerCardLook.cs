using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// One Pal card's look: a bold role chip and a small gem sticker.
public static class CareerCardLook
{
    public static readonly Color RoleInk = new("17203a");
    public static readonly Color GoldDeep = new("c8901a");
    /// A ○ reads as a gem you have: a wide star, the Pal screen sticker's outer gold, with its own outline and a dark dot.
    public static readonly Color Gold = new("ffd24a");
    public static readonly Color GoldInk = new("3b2800");

    /// <summary>
    /// Unknown roles get the neutral grey chip rather than failing.
    /// </summary>
    public static Color RoleColor(string role) => role switch
    {
        "ace" => new Color("ffc93c"),
        "coach" => new Color("6cc7ff"),
        "scout" => new Color("7fdc6f"),
        "spark" => new Color("ff8ccf"),
        "guard" => new Color("b6a4ff"),
        _ => new Color("c8ccd8"),
    };

    /// A pack's skill names as a lookup by key (`SkillName`).
    public static System.Func<string, string> Names(ContentPack pack) => k => SkillName(pack, k);

    /// Each story line as the sheet reads it: the skill, gold or white, with its bond level while it isn't on yet, then what it got, missed, or would give.
    public static IEnumerable<string> StoryTip(CardView c, ContentPack pack, IReadOnlyList<StoryHint> given = null)
    {
        var name = Names(pack);
        foreach (var l in c.Story)
        {
            var args = new KeywordArgs().Set("skill", name(l.Skill), Tone.Plain)
                .Set("from", l.From.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain);
            string what = l.Gold
                ? GameText.Format(l.On ? "career.sheet.story-gold" : "career.sheet.story-gold-bond", args)
                : GameText.Format(l.On ? "career.sheet.story-white" : "career.sheet.story-white-bond", args);
            // A hint given for this skill wins over one given for its fallback; with neither, the
            // line shows its own tip.
            var hint = given?.FirstOrDefault(h => h.Skill == l.Skill);
            // The fallback lookup is skipped when the line has none, so a null Fallback never
            // matches a hint.
            var fallback = l.Fallback != null ? given?.FirstOrDefault(h => h.Skill == l.Fallback) : null;
            if (hint != null)
                yield return GameText.Format("career.sheet.story-got", new KeywordArgs().Set("what", what, Tone.Plain)
                    .Set("levels", hint.Levels.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain));
            else if (fallback != null)
                yield return GameText.Format("career.sheet.story-missed", new KeywordArgs().Set("what", what, Tone.Plain)
                    .Set("skill", name(fallback.Skill), Tone.Plain)
                    .Set("levels", fallback.Levels.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain));
            else
                yield return GameText.Format("career.sheet.story-line", new KeywordArgs().Set("what", what, Tone.Plain)
                    .Set("tip", l.Tip(name, c.StoryStep), Tone.Plain));
        }
    }

    /// A skill's name the way a card earns it: no trailing ○, since the gem reads as the circle (skills don't tell copies apart).
    public static string SkillName(ContentPack pack, string key) =>
        pack.Skills.TryGetValue(key, out var s) ? GameText.Name(s).TrimEnd(' ', '○') : key;

    /// The ten points of a star around a center, first point straight up, alternating wide and inner.
    public static Vector2[] Star(Vector2 c, float r)
    {
        var pts = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            // Starts at minus half pi so point 0 is straight up, then steps 36 degrees, which
            // gives ten points around the circle.
            float a = -Mathf.Pi / 2 + i * Mathf.Pi / 5;
            // Even indices are the outer points at full radius and odd ones are the inner points
            // at 45 percent, so r = 10 puts inner points 4.5 from the centre.
            float rr = i % 2 == 0 ? r : r * 0.45f;
            pts[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
        }
        return pts;
    }

    /// The card's own word for the role (`CardRoles`), named where it reads: chip, tooltip, sheet.
    public static string RoleText(string role) => CardRoles.Name(role).ToUpperInvariant();

    /// The role as a chip: the role's colour, its name set bold, a one-line tip on press. Shared by every card face and the sheet,
    /// so the strip, the picker and the roster read the role alike from whichever colour the frame is.
    public static Control RoleChip(string role, int size = 15)
    {
        // Pass lets clicks reach the parent card while the chip still shows its tooltip.
        var chip = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = CardRoles.Name(role) + ": " + CardRoles.Tip(role), MouseDefaultCursorShape = Control.CursorShape.Help };
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(RoleColor(role), null, 8, 1, false, 5));
        var label = CareerTheme.Text(RoleText(role), CareerTheme.Display, size, RoleInk);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        chip.AddChild(label);
        CareerRankLook.TapShows(chip);
        return chip;
    }

    /// What the card does, as a tooltip: its role, then every line already earned, the kick with what's left to reach for. Empty for a pal that isn't there to be catalogued.
    public static string Tip(CardView c, ContentPack pack = null, CareerContent content = null)
    {
        // Only owned cards get a rundown; a card not owned yields an empty string, not null.
        if (!c.Own) return "";
        var lines = new List<string> { CardRoles.Name(c.Role) + ": " + CardRoles.Tip(c.Role) };
        // Worked out once before the loop because every raised effect line repeats the same
        // raised-from text.
        string up = pack != null ? RaisedLine(c, pack) : null;
        // Evolved kicks earn their own line (`EvolvedLine`, below), not this rundown.
        foreach (var e in c.Effects.Where(e => !e.Evolved))
        {
            string from = e.On ? "" : " " + GameText.Format("career.sheet.bond-at", new KeywordArgs().Set("from", e.From.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain));
            // The raised-from note attaches only when the effect is raised and a pack was given to
            // name the form.
            string bonus = e.Raised && up != null ? " (" + up + ")" : "";
            string perk = e.Perk ? " (" + GameText.Get("career.card.perk") + ")" : "";
            lines.Add(e.Name + " " + e.Text + from + bonus + perk + ": " + e.Tip);
        }
        // The Pal card wears what it gained (the hatched +N, 04-hatxp.md); the level line already carries it, this one says where it came from.
        string gained = BoostLine(c);
        // The boost line carries glossary markup, so it is flattened for the plain tooltip
        // surface.
        if (gained != null) lines.Add(Plain(gained));
        // Growth lines are added only when both content and pack are present, since EvolvesLine
        // and StoryLine need both.
        if (pack != null && content != null) lines.AddRange(Growth(c, content, pack).Select(Plain));
        return string.Join("\n", lines);
    }

    /// Whether a card warrants a sticker (`CardView.Tag`): a named outcome, per-holder for ready (one already raised couldn't raise again).
    public static bool ShowsTag(CardView c) =>
        c.Own && c.Tag.Length > 0 && !(c.Tag == "ready" && c.RaisedFrom != null);

    public static string TagText(string tag) => tag switch
    {
        "grows" => GameText.Get("career.card.tag-grows"),
        _ => GameText.Get("career.card.tag-ready"),
    };

    public static Color TagColor(string tag) => tag switch
    {
        "grows" => CareerTheme.Good,
        _ => CareerTheme.Accent,
    };

    /// The next step, by name and level, when it is one holding it resolves to (`CardView.Next`); null for ready ones, which evolve now.
    public static string TagLine(CardView c, CareerContent content)
    {
        if (!c.Own || c.Tag.Length == 0) return null;
        if (c.Tag == "ready")
        {
            // A form just raised passes through quietly; ready is for a card that stays put. Its level hangs off the raised line.
            if (c.RaisedFrom != null) return null;
            return GameText.Get("career.card.ready");
        }
        var step = c.Next;
        if (step == null) return null;
        // Over two parts, the chain repeats, and you can end where you stand.
        if (content.Cards.For(c.Species)?.Stays != null) return GameText.Get("career.card.grows-can");
        // Two-step wording when any form this step leads into has an evolution of its own.
        bool second = step.Into.Any(f => content.Cards.For(f)?.Evolves != null);
        return GameText.Get(second ? "career.card.grows-twice" : "career.card.grows-once");
    }

    /// What the Pal card gains from the boost (`PartnerEvolution`, 04-hatxp.md) as one line; null for a pal that doesn't carry that step.
    public static string BoostLine(CardView c) =>
        c.EvolveBoost > 0 ? GameText.Get("career.card.evolve-boost")
            .Replace("{value}", c.EvolveBoost.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{stat}", "[[" + c.Stat.ToString().ToLowerInvariant() + "]]") : null;

    /// The same line once the gain is known: what the boost freed up over the evolution's own kick, marked when the stat was already at the cap (`HatchBoost.Earned`).
    public static string BoostGained(PartnerEvolution e, int boost)
    {
        // Zero or negative means nothing was gained, and callers get null rather than an empty
        // line.
        if (boost <= 0) return null;
        var args = new KeywordArgs()
            .Set("value", e.Boost.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain)
            .Set("stat", GameText.Term(CareerStatBlock.KeywordIds[(int)e.Stat]), Tone.Plain);
        // When the boost asked for is more than the evolution's own Boost, the stat hit the cap,
        // so the capped wording is used: Boost 4 against boost 6 reads as capped, against 3 as
        // gained.
        return GameText.Format(e.Boost >= boost ? "career.card.boost-gained" : "career.card.boost-capped", args);
    }

    /// The boost as a jump on the same bars the kick draws (`GrowthPanel.Draw`), null for a pal that carries no boost.
    public static StatBlock BoostJump(PartnerEvolution e)
    {
        // No boost means no jump to draw; callers get null.
        if (e.Boost <= 0) return null;
        var v = new int[5];
        // Only the boosted stat's slot is set, so the block draws as a single bar jump with the
        // other four at zero.
        v[(int)e.Stat] = e.Boost;
        return new StatBlock(v[0], v[1], v[2], v[3], v[4]);
    }

    /// The evolution this card works toward, banded (`CardNext`, 04-growth.md); null once evolved, and for one with nowhere to go.
    public static string EvolvesLine(CardView c, CareerContent content, ContentPack pack)
    {
        var step = c.Next;
        // A next step with no forms counts as nowhere to go, the same as no step at all.
        if (step == null || step.Into.Count == 0) return null;
        var names = step.Into.Select(k => GameText.SpeciesName(pack, k)).ToList();
        // One form is named alone; two or more join all but the last with commas and hand the last
        // over separately, so three forms read "A, B" plus "C".
        string forms = names.Count == 1
            ? names[0]
            : GameText.Format("career.card.or", new KeywordArgs()
                .Set("some", string.Join(", ", names.Take(names.Count - 1)), Tone.Plain)
                .Set("last", names[names.Count - 1], Tone.Plain));
        var args = new KeywordArgs()
            .Set("forms", forms, Tone.Plain)
            .Set("step", step.Step.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain)
            .Set("date", content.HalfMonth(step.FromTurn), Tone.Plain);
        // With more than one form the choose wording is used, since the player picks one.
        return GameText.Format(names.Count > 1 ? "career.card.evolves-choose" : "career.card.evolves", args);
    }

    /// The form a card was raised from (`CardView.RaisedFrom`), named; null for one that came as itself.
    public static string RaisedLine(CardView c, ContentPack pack)
    {
        string from = c.RaisedFrom;
        if (from == null) return null;
        return GameText.Format("career.card.raised-from", new KeywordArgs().Set("form", GameText.SpeciesName(pack, from), Tone.Plain));
    }

    /// What this card kicked, going long: level, turn, with what's left (`CardView.EvolvedKick`), gathering onto one line per level.
    public static string EvolvedLine(CardView c)
    {
        // Sorted by level first so the running totals below build up in level order.
        var kick = c.EvolvedKick.OrderBy(e => e.From).ToList();
        // Only the first kick's stat is read and labels every group, so all of a card's evolved
        // kicks are assumed to share one stat; a null stat on the lowest level drops the whole
        // line.
        if (kick.Count == 0 || kick[0].Stat == null) return null;
        var groups = new List<string>();
        int total = 0;
        foreach (var level in kick.GroupBy(e => e.From))
        {
            // The total runs on across levels, so each group shows the sum up to that level, not
            // that level alone: kicks of 3 at level 1 and 2 at level 3 read "3", then "5 from 3".
            total += level.Sum(e => e.Value);
            string n = total.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The first group names the stat; later groups only add their level, since they share
            // its stat.
            groups.Add(groups.Count == 0
                ? GameText.Get("career.card.kick").Replace("{value}", n).Replace("{stat}", "[[" + kick[0].Stat.ToString().ToLowerInvariant() + "]]")
                : GameText.Format("career.card.kick-from", new KeywordArgs().Set("value", n, Tone.Plain).Set("level", level.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain)));
        }
        return GameText.Get("career.card.evolved-here").Replace("{kick}", string.Join(", ", groups));
    }

    /// Where the hint route stands (`CardStory`): the level and date it dealt at, until it's confirmed one step from done. `came` drops the line on the tile offered this week, whose story reaches its own day (cards.md#its-a-story).
    public static string StoryLine(CardView c, CareerContent content, bool came = false) =>
        !came && c.Story.Count > 0 && c.StoryFrom > 1 && c.Next?.Step != c.StoryStep ? GameText.Format("career.card.story-from",
            new KeywordArgs().Set("step", c.StoryStep.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain)
                .Set("date", content.HalfMonth(c.StoryFrom), Tone.Plain)) : null;

    /// What a card means for your pal (`EvolvesLine`, `RaisedLine`, `StoryLine`), each line its own entry — the deck note, and the sheet's growth section, the headline over it.
    public static IEnumerable<string> Growth(CardView c, CareerContent content, ContentPack pack, bool storyCame = false)
    {
        string evolves = EvolvesLine(c, content, pack);
        if (evolves != null) yield return evolves;
        string story = StoryLine(c, content, storyCame);
        if (story != null) yield return story;
        string evolved = EvolvedLine(c);
        if (evolved != null) yield return evolved;
    }

    /// One story line's own tooltip: what it would get toward you (`CardStory.Tip`).
    public static string StoryRowTip(CardStoryLine l, CardView c, System.Func<string, string> name, IReadOnlyList<StoryHint> given = null)
    {
        var hint = given?.FirstOrDefault(h => h.Skill == l.Skill);
        var fallback = l.Fallback != null ? given?.FirstOrDefault(h => h.Skill == l.Fallback) : null;
        if (hint != null) return GameText.Format("camp.tip.card.story-got", new KeywordArgs().Set("levels", hint.Levels.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain));
        if (fallback != null) return GameText.Format("camp.tip.card.story-missed", new KeywordArgs()
            .Set("skill", name(fallback.Skill), Tone.Plain).Set("levels", fallback.Levels.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain));
        return l.Tip(name, c.StoryStep);
    }

    /// Glossary markup flattened to words: a tooltip's own surface reads `[[term]]` alone (00-design.md#the-glossary), where the `RichTextLabel` the trumps name it with colour.
    public static string Plain(string markup) => GameTextMarkup.Fill(markup, null, GameText.Term);

    /// The card's state as a second sticker beside the first, the same look (`TagChip`), `TagLine` and ours riding as extra tooltip lines.
    public static Control TagChip(CardView c, CareerContent content, int size = 15)
    {
        var col = TagColor(c.Tag);
        var chip = CareerTheme.Chip(TagText(c.Tag), col, size, CareerTheme.TextOn(col));
        chip.MouseFilter = Control.MouseFilterEnum.Pass;
        chip.MouseDefaultCursorShape = Control.CursorShape.Help;
        // Either line may be null; nulls are dropped so the tooltip has no blank rows and is empty
        // when both are missing.
        chip.TooltipText = string.Join("\n", new[] { TagLine(c, content), BoostLine(c) == null ? null : Plain(BoostLine(c)) }.Where(w => w != null));
        CareerRankLook.TapShows(chip);
        return chip;
    }

    /// One combat's carded growth (`SessionCards`), condensed to one line or none when the cards added nothing.
    public static string Session(SessionCards c)
    {
        // A null session or one that added nothing gives null, so callers can skip the row.
        if (c == null || !c.Any) return null;
        var words = new List<string>();
        // Stats are walked in slot order 0 to 4 and zero kicks are left out.
        for (int i = 0; i < 5; i++)
            if (c.Kick[i] != 0) words.Add(GameText.Format("career.sheet.session-kick", new KeywordArgs().Set("n", c.Kick[i].ToString(), Tone.Plain).Set("stat", CareerScreenWords.StatShort(i), Tone.Plain)));
        // Mood gains across all five slots are summed into one signed figure, so gains and losses
        // that cancel out show nothing.
        int mood = Enumerable.Range(0, 5).Sum(i => c.MoodGains[i]);
        if (mood != 0) words.Add(GameText.Format("career.sheet.session-mood", new KeywordArgs().Set("change", CareerTheme.Signed(mood), Tone.Plain)));
        if (c.FailCut != 0) words.Add(GameText.Format("career.sheet.session-fail", new KeywordArgs().Set("pct", c.FailCut.ToString(), Tone.Plain)));
        if (c.EnergyCut != 0) words.Add(GameText.Format("career.sheet.session-energy", new KeywordArgs().Set("n", c.EnergyCut.ToString(), Tone.Plain)));
        if (c.SkillPoints != 0) words.Add(GameText.Format("career.sheet.session-sp", new KeywordArgs().Set("n", c.SkillPoints.ToString(), Tone.Plain)));
        if (c.HintLevels != 0) words.Add(GameText.Format("career.sheet.session-hint", new KeywordArgs().Set("n", c.HintLevels.ToString(), Tone.Plain)));
        return string.Join(" · ", words);
    }

    /// The same night as the full tile (cards.md#how-you-see-it): each kind of pull once, a line apiece.
    public static string SessionTip(SessionCards c)
    {
        // The header is always present, so a session that added nothing still gives one line;
        // unlike Session this does not check for null.
        var lines = new List<string> { GameText.Get("career.sheet.tip-head") };
        var kicks = Enumerable.Range(0, 5).Where(i => c.Kick[i] != 0).Select(i =>
            GameText.Format("career.sheet.session-kick", new KeywordArgs().Set("n", c.Kick[i].ToString(), Tone.Plain).Set("stat", GameText.Term(CareerStatBlock.KeywordIds[i]), Tone.Plain))).ToList();
        if (kicks.Count > 0) lines.Add(GameText.Format("career.sheet.tip-kick", new KeywordArgs()
            .Set("name", CardEffects.Name("kick"), Tone.Plain).Set("list", string.Join(", ", kicks), Tone.Plain).Set("tip", CardEffects.Tip("kick"), Tone.Plain)));
        int mood = Enumerable.Range(0, 5).Sum(i => c.MoodGains[i]);
        if (mood != 0) lines.Add(GameText.Format("career.sheet.tip-mood", new KeywordArgs().Set("name", CardEffects.Name("mood"), Tone.Plain).Set("boost", c.MoodBoost.ToString(), Tone.Plain).Set("change", CareerTheme.Signed(mood), Tone.Plain).Set("tip", CardEffects.Tip("mood"), Tone.Plain)));
        if (c.FailCut != 0) lines.Add(GameText.Format("career.sheet.tip-guard", new KeywordArgs().Set("name", CardEffects.Name("guard"), Tone.Plain).Set("pct", c.FailCut.ToString(), Tone.Plain).Set("tip", CardEffects.Tip("guard"), Tone.Plain)));
        if (c.EnergyCut != 0) lines.Add(GameText.Format("career.sheet.tip-light", new KeywordArgs().Set("name", CardEffects.Name("light"), Tone.Plain).Set("n", c.EnergyCut.ToString(), Tone.Plain).Set("tip", CardEffects.Tip("light"), Tone.Plain)));
        if (c.SkillPoints != 0) lines.Add(GameText.Format("career.sheet.tip-plus", new KeywordArgs().Set("name", CardEffects.Name("sp"), Tone.Plain).Set("n", c.SkillPoints.ToString(), Tone.Plain).Set("tip", CardEffects.Tip("sp"), Tone.Plain)));
        // Hint depth reuses the tip-plus template with its own effect name and tip.
        if (c.HintLevels != 0) lines.Add(GameText.Format("career.sheet.tip-plus", new KeywordArgs().Set("name", CardEffects.Name("hintDepth"), Tone.Plain).Set("n", c.HintLevels.ToString(), Tone.Plain).Set("tip", CardEffects.Tip("hintDepth"), Tone.Plain)));
        return string.Join("\n", lines);
    }
}
