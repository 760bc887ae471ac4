/*
 * Turns one event offer's rewards into Godot controls for the camp screens. The constructor has
 * OfferRewards split the offer into per-choice rewards (certain ones plus chance bands) and a
 * shared list that is paid whichever choice is taken. Headline and Tops reduce those rewards to
 * single chips. Strip draws the shared list as a bordered bar of chips, and Card lays one choice
 * out as rows. PillOf, Chips and Rows each switch over RewardKind on their own, so a new reward
 * kind must be added to each of them to appear in every view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using static TorsaTec.Game.CareerTheme;

namespace TorsaTec.Game;

/// One offer's rewards, grouped the way the on-screen telling goes — the three cards and its
/// shared strip — so the two screens that show what an offer is worth can't drift apart.
public sealed class CampRewards
{
    /// <summary>
    /// Source of the content pack, the event and card tables, and the racer's current species; it
    /// is read on every lookup, not copied.
    /// </summary>
    private readonly CareerRun _run;
    /// <summary>
    /// Read for the speaker (Partner) and for the number of choices, which picks the shared-strip
    /// label.
    /// </summary>
    private readonly EventOffer _offer;
    /// <summary>
    /// Built once in the constructor; Headline and Card index its Choices by the same choice number
    /// the caller passes.
    /// </summary>
    public OfferRewards Split { get; }

    public CampRewards(CareerRun run, EventOffer offer)
    {
        _run = run;
        _offer = offer;
        // The callback turns an evolution's target key into a stat jump. It returns null when the
        // pack has no such species, and otherwise measures the jump from the run's current species
        // to that form.
        Split = OfferRewards.Of(offer, run.Species.Key,
            to => { var complete = run.Pack.FindSpecies(to); return complete is null ? null : run.EvolutionJump(run.Species, complete); });
    }

    /// <summary>
    /// Shorthand so the lookups below read from the run's pack.
    /// </summary>
    private ContentPack Pack => _run.Pack;

    // The fonts the rows, bands and chips are drawn in.
    const string Fonts = "res://content/fonts";
    /// <summary>
    /// Each read calls GD.Load; Godot's resource loader caches by path, so later reads reuse the
    /// loaded font.
    /// </summary>
    static Godot.Font Medium => Godot.GD.Load<Godot.Font>($"{Fonts}/ChakraPetch-Medium.ttf");
    static Godot.Font Bold => Godot.GD.Load<Godot.Font>($"{Fonts}/ChakraPetch-Bold.ttf");
    static Godot.Font Caps => Godot.GD.Load<Godot.Font>($"{Fonts}/BarlowCondensed-Bold.ttf");
    string Species(string key) => GameText.SpeciesName(Pack, key);
    string Skill(string key) => CareerCardLook.SkillName(Pack, key);
    /// <summary>
    /// A racer speaker with a species is named by that species' display name; any other speaker,
    /// including a racer with no species, is named by the speaker's own Name.
    /// </summary>
    string Partner => _offer.Speaker.Kind == SpeakerKind.Racer && _offer.Speaker.Species is { } s ? Species(s) : _offer.Speaker.Name;
    string Condition(string key) => _run.Content.Events.ConditionName(key);
    /// <summary>
    /// A key with no matching condition counts as not good, so it is coloured as bad and can be
    /// picked as a cost in Headline.
    /// </summary>
    bool Good(string key) => _run.Content.Events.Condition(key)?.Good ?? false;
    static string Signed(int n) => CareerTheme.Signed(n);
    /// <summary>
    /// Falls back to the raw key when the pack has no move with that key.
    /// </summary>
    string MoveName(string key) => Pack.Moves.FirstOrDefault(m => m.Key == key) is { } m ? GameText.Name(m) : key;
    string StaysWords(string partner)
    {
        // The pledge's own wording (turn.out.stays), named by what the partner stays as.
        var cardStays = _run.Content.Cards.For(partner)?.Stays;
        // Without a card pledge, perk and value are set to empty strings so the same text key
        // still formats. With one, the value goes through the partner card rule's Scale before it
        // is formatted.
        return cardStays is null
            ? GameText.Format("turn.out.stays", new KeywordArgs().Set("partner", Species(partner))
                .Set("perk", "").Set("value", ""))
            : GameText.Format("turn.out.stays", new KeywordArgs().Set("partner", Species(partner))
                .Set("perk", CardEffects.Name(cardStays.Kind))
                .Set("value", CardEffects.Value(cardStays.Kind, _run.Content.Partners.CardRule.Scale(cardStays.Value), null)));
    }

    // A word in its stat's hue must stay readable on the paper behind it — darken until it is.
    static Color Ink(Color c)
    {
        // Darkens by 6% per step for at most 16 steps and stops once Contrast against white
        // reaches 4.5. If it never does, the colour after the sixteenth step is returned as is.
        for (var i = 0; i < 16 && CareerTheme.Contrast(c, Colors.White) < 4.5f; i++) c = c.Darkened(0.06f);
        return c;
    }
    /// <summary>
    /// Looks the text key up and upper-cases it invariantly, so the chip labels do not change with
    /// the system culture.
    /// </summary>
    static string Up(string key) => GameText.Get(key).ToUpperInvariant();
    /// What an offer is worth at a glance, as one chip. A big or story-changing reward wins;
    /// a stat jump names the biggest; with neither, the first chip that says something at all.
    public (CampChip? Chip, string? Cost) Headline(int i)
    {
        // i must be a valid index into Split.Choices; any other value throws.
        var split = Split.Choices[i];
        // Certain rewards come first. Only when none of them yields a chip are the chances
        // searched.
        var chip = Best(split.Sure);
        if (chip is null)
        {
            // Nothing certain — the first chance that pays something, tagged with its odds.
            var chance = split.Chances.FirstOrDefault(ch => Best(ch.Only) is not null);
            // The chip keeps its colour and gains the odds, e.g. a chance with Chance 30 whose
            // best chip reads "X" becomes "X · 30%". Best is called twice here, with the same
            // list, so it picks the same reward both times.
            if (chance is not null) chip = Best(chance.Only)! with { Text = $"{Best(chance.Only)!.Text} · {chance.Chance}%" };
        }
        // What the choice asks for, named under the chip — "Pays for it" is nothing to read off.
        string? cost = null;
        // Costs are tried in order and only the first match is named: an energy loss (searched in
        // this choice's certain rewards and then in the shared list), then a negative stat, mood
        // or skill-points reward that is certain, then a certain condition that is not good. For
        // example, Energy −10 sets n to 10.
        if (split.Sure.Concat(Split.Shared).FirstOrDefault(r => r.Kind == RewardKind.Energy && r.Value < 0) is { } e)
            cost = GameText.Format("talk.cost.energy", new KeywordArgs().Set("n", (-e.Value).ToString()));
        else if (split.Sure.FirstOrDefault(r => r.Value < 0 && r.Kind is RewardKind.Stat or RewardKind.Mood or RewardKind.SkillPoints) is { } lose)
        {
            // A stat loss is named by its short stat name; a mood or skill-points loss by its text
            // word. Each is followed by the signed amount.
            var what = lose.Kind == RewardKind.Stat ? CampExplain.StatShort(lose.Stat) + " " + Signed(lose.Value)
                : lose.Kind == RewardKind.Mood ? $"{GameText.Get("moment.out.mood")} {Signed(lose.Value)}"
                : $"{GameText.Get("moment.out.skill-pts")} {Signed(lose.Value)}";
            cost = GameText.Format("talk.cost.other", new KeywordArgs().Set("what", what));
        }
        else if (split.Sure.FirstOrDefault(r => r.Kind == RewardKind.Gets && !Good(r.Key!)) is { } bad)
            cost = GameText.Format("talk.cost.other", new KeywordArgs().Set("what", Condition(bad.Key!)));
        // Either part may be null: a choice with nothing to show still gets its cost, and a choice
        // with no cost still gets its chip.
        return (chip, cost);
    }
    /// An offer's most important reward as a chip — the strip's shape for one. Null when
    /// there is nothing to say (a conversation that changes only the mood reads as a refusal).
    CampChip? Best(IReadOnlyList<EventReward> rs)
    {
        // Precedence: the first golden reward (Big, or a Hint), then the largest positive stat
        // gain, then the first reward PillOf can render at all. OrderByDescending is stable, so
        // ties between stat gains keep list order.
        if (rs.FirstOrDefault(Golden) is { } g) return PillOf(g);
        if (rs.Where(r => r.Kind == RewardKind.Stat && r.Value > 0).OrderByDescending(r => r.Value).FirstOrDefault() is { } s)
            return PillOf(s);
        // Null when PillOf renders none of them, e.g. a list holding only losses or Stays rewards,
        // which PillOf maps to null.
        return rs.Select(r => PillOf(r)).FirstOrDefault(p => p is not null);
    }
    /// One reward as a toast-style chip, colour keyed by what it is (stat = stat colour,
    /// gains green, big rewards gold, starred when asked). Null when a reward
    /// carries nothing the box can say.
    CampChip? PillOf(EventReward r, bool star = false)
    {
        // With star, the chip shows "✦ " before the full formatted wording; without it, the short
        // pill word upper-cased. Both use the gold colour and pass true as the third argument.
        CampChip Gold(string pill, string words) => new(star ? $"✦ {words}" : pill.ToUpperInvariant(), TalkLook.Gold, true);
        // Stat, Energy, Mood, SkillPoints, Exp and Friendship show only when positive, and Gets
        // only when good; all of these, and Stays, otherwise fall to null. Bond and BondAll show
        // at any sign.
        return r.Kind switch
        {
            RewardKind.PartnerEvolves or RewardKind.Evolves => Gold(GameText.Get("talk.pill.evolves"), GameText.Format("turn.out.evolves", new KeywordArgs().Set("to", Species(r.To!)))),
            RewardKind.Teaches => Gold(GameText.Get("talk.pill.move"), GameText.Format("camp.event.chip.move", new KeywordArgs().Set("move", MoveName(r.Key!)))),
            RewardKind.Gold => Gold(GameText.Get("talk.pill.gold"), GameText.Format("camp.event.chip.gold", new KeywordArgs().Set("skill", Skill(r.Key!)).Set("levels", r.Value.ToString()))),
            RewardKind.Hint => Gold(GameText.Get("talk.pill.hint"), GameText.Format("camp.event.chip.story-hint", new KeywordArgs().Set("skill", Skill(r.Key!)).Set("levels", r.Value.ToString()))),
            RewardKind.Item => Gold(GameText.Get("talk.pill.item"), GameText.Format("camp.event.chip.item", new KeywordArgs().Set("item", GameText.Name("item", r.Key!, r.From ?? r.Key!)))),
            RewardKind.Stat when r.Value > 0 => new($"{CampExplain.StatShort(r.Stat)} {Signed(r.Value)}", CareerTheme.StatColors[r.Stat]),
            RewardKind.Energy when r.Value > 0 => new($"{Up("moment.out.energy")} {Signed(r.Value)}", CareerTheme.Good),
            RewardKind.Mood when r.Value > 0 => new($"{Up("moment.out.mood")} {Signed(r.Value)}", MoodUp),
            RewardKind.Bond => new($"{Up("moment.bond")} {Signed(r.Value)}", TalkLook.Bond) { Soft = true },
            RewardKind.BondAll => new($"{Up("moment.chip.bond-all")} {Signed(r.Value)}", TalkLook.Bond) { Soft = true },
            RewardKind.SkillPoints when r.Value > 0 => new($"{Up("moment.out.skill-pts")} {Signed(r.Value)}", Points),
            RewardKind.Exp when r.Value > 0 => new($"{Up("moment.out.exp")} {Signed(r.Value)}", CareerTheme.Accent),
            RewardKind.Friendship when r.Value > 0 => new($"{Up("moment.chip.friendship")} {Signed(r.Value)}", Friend),
            RewardKind.Style => new($"{CareerCoachLook.AptName(Enum.Parse<Apt>(r.Key!)).ToUpperInvariant()} {r.To}", CareerCoachLook.Pink),
            RewardKind.Gets when Good(r.Key!) => new(Condition(r.Key!).ToUpperInvariant(), CareerTheme.Good),
            RewardKind.Cures => new(GameText.Format("turn.out.cures", new KeywordArgs().Set("condition", Condition(r.Key!))).ToUpperInvariant(), CareerTheme.Good),
            _ => null,
        };
    }
    /// The reward that wins the place in the bar (big, or story-changing) — and the colour it is won in.
    static bool Golden(EventReward r) => r.Big || r.Kind == RewardKind.Hint;
    /// <summary>
    /// A shared reward gets the starred gold wording when it is golden. Rewards that PillOf cannot
    /// render are dropped, so the list may be empty even when Shared is not.
    /// </summary>
    public List<CampChip> Tops() => Split.Shared.Select(r => PillOf(r, Golden(r))).Where(p => p is not null).Select(p => p!).ToList();
    /// <summary>
    /// More than two choices reads as "any choice", otherwise "either way". Strip picks its label
    /// by the same test.
    /// </summary>
    public string TopsLabel => GameText.Get(_offer.Choices.Count > 2 ? "camp.event.any-choice" : "camp.event.either-way");

    /// The strip for what the offer pays whichever choice is taken, as chips. Null when
    /// nothing is shared across the choices.
    public Control? Strip()
    {
        // With nothing shared, callers get no strip at all rather than an empty bar.
        if (Split.Shared.Count == 0) return null;
        // Only Big turns the border gold here; a Hint alone does not, unlike Golden.
        var golden = Split.Shared.Any(r => r.Big);
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // Translucent fill, 2-pixel border and 9-pixel corners; the border colour follows golden.
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.03137255f, 0.050980393f, 0.16470589f, 0.7f),
            BorderColor = golden ? new Color("e9bc3a") : new Color("2a3c86"),
            BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 9, CornerRadiusTopRight = 9, CornerRadiusBottomLeft = 9, CornerRadiusBottomRight = 9,
            ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 6, ContentMarginBottom = 6,
        });
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 12);
        panel.AddChild(row);
        // On a gold strip the label takes CreamEdge; otherwise the muted Label colour.
        var label = CareerTheme.Text(GameText.Get(_offer.Choices.Count > 2 ? "camp.event.any-choice" : "camp.event.either-way"), Caps, 18, golden ? CreamEdge : Label);
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(label);
        // A flow container, so a long row of chips wraps to more lines instead of widening the
        // strip.
        var chips = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        chips.AddThemeConstantOverride("h_separation", 8);
        chips.AddThemeConstantOverride("v_separation", 6);
        row.AddChild(chips);
        // One shared reward can give several chips (an Item with a target gives two); kinds
        // missing from Chips give none.
        foreach (var r in Split.Shared)
            foreach (var c in Chips(r)) { c.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; chips.AddChild(c); }
        return panel;
    }
    /// <summary>
    /// Every flat chip shares ChipSize and a text colour chosen by TextOn from its fill.
    /// </summary>
    static Control Chip(string text, Color fill) => CareerTheme.Chip(text, fill, ChipSize, CareerTheme.TextOn(fill), 8);
    IEnumerable<Control> Chips(EventReward r)
    {
        // Unlike PillOf, losses are drawn too: energy down in Warn, a bad condition in Bad.
        switch (r.Kind)
        {
            case RewardKind.PartnerEvolves:
                // A partner evolution carries at most one stat gain, and only when Stat is a real
                // index (not negative) and the gain is positive.
                yield return Evolution(r.From, r.To!, r.Stat >= 0 && r.Value > 0 ? [(r.Stat, r.Value)] : [], chip: true);
                break;
            case RewardKind.Evolves:
                // The player's own evolution lists every positive slot of its jump block.
                yield return Evolution(r.From, r.To!, Jumps(r.Jump), chip: true);
                break;
            case RewardKind.Item:
                yield return Chip(GameText.Format("camp.event.chip.item", new KeywordArgs().Set("item", GameText.Name("item", r.Key!, r.From ?? r.Key!).ToUpperInvariant())), CareerFindLook.Color(r.Key!));
                // An item that leads to an evolution gets a second chip naming the species it is
                // used on.
                if (r.To is not null) yield return Chip(GameText.Format("camp.event.chip.use", new KeywordArgs().Set("to", Species(r.To).ToUpperInvariant())), CareerTheme.Accent);
                break;
            case RewardKind.Teaches:
                // A key with no known move falls back to the "normal" type colour.
                var type = Pack.Moves.FirstOrDefault(m => m.Key == r.Key)?.Type ?? "normal";
                yield return Chip(GameText.Format("camp.event.chip.move", new KeywordArgs().Set("move", MoveName(r.Key!).ToUpperInvariant())), CareerTheme.TypeColor(type));
                break;
            case RewardKind.Gold:
                // The gold reward's chip is built by CampCards.GoldChip at the same size as the
                // flat chips.
                yield return CampCards.GoldChip(GameText.Format("camp.event.chip.gold", new KeywordArgs().Set("skill", Skill(r.Key!).ToUpperInvariant()).Set("levels", r.Value.ToString())), ChipSize);
                break;
            case RewardKind.Stat:
                yield return Chip(CampExplain.StatShort(r.Stat) + " " + Signed(r.Value), CareerTheme.StatColors[r.Stat]);
                break;
            case RewardKind.Energy:
                yield return Chip(GameText.Format("camp.event.chip.energy", new KeywordArgs().Set("delta", Signed(r.Value))), r.Value > 0 ? CareerTheme.Good : CareerTheme.Warn);
                break;
            case RewardKind.Mood:
                // The mood chip names only a direction, not the amount; a value of zero reads as
                // mood down.
                yield return Chip(GameText.Get(r.Value > 0 ? "camp.event.chip.mood-up" : "camp.event.chip.mood-down"), r.Value > 0 ? MoodUp : MoodDown);
                break;
            case RewardKind.SkillPoints:
                yield return Chip(GameText.Format("camp.event.chip.skill", new KeywordArgs().Set("delta", Signed(r.Value))), Points);
                break;
            case RewardKind.Bond:
                yield return Chip(GameText.Get("moment.bond") + " " + Signed(r.Value), Bond);
                break;
            case RewardKind.BondAll:
                yield return Chip(GameText.Get("moment.chip.bond-all") + " " + Signed(r.Value), Bond);
                break;
            case RewardKind.Hint:
                yield return Chip(GameText.Format("camp.event.chip.story-hint", new KeywordArgs().Set("skill", Skill(r.Key!).ToUpperInvariant()).Set("levels", r.Value.ToString())), Hint);
                break;
            case RewardKind.Exp:
                yield return Chip(GameText.Format("camp.event.chip.exp", new KeywordArgs().Set("exp", r.Value.ToString())), CareerTheme.Accent);
                break;
            case RewardKind.Friendship:
                yield return Chip(GameText.Get("moment.chip.friendship") + " " + Signed(r.Value), Friend);
                break;
            case RewardKind.Style:
                // Enum.Parse throws when the key is not an Apt name, so a Style reward's Key must
                // name one.
                yield return Chip(GameText.Format("camp.event.chip.style", new KeywordArgs().Set("style", CareerCoachLook.AptName(Enum.Parse<Apt>(r.Key!)).ToUpperInvariant()).Set("from", r.From!).Set("to", r.To!)), CareerCoachLook.Pink);
                break;
            case RewardKind.Gets:
                yield return Chip(Condition(r.Key!).ToUpperInvariant(), Good(r.Key!) ? CareerTheme.Good : CareerTheme.Bad);
                break;
            case RewardKind.Cures:
                yield return Chip(GameText.Format("turn.out.cures", new KeywordArgs().Set("condition", Condition(r.Key!))).ToUpperInvariant(), CareerTheme.Good);
                break;
            case RewardKind.Stays:
                yield return Chip(StaysWords(r.From!).ToUpperInvariant(), CareerTheme.Accent);
                break;
        }
    }
    /// <summary>
    /// Checks stat slots 0 to 4 and keeps only positive gains, e.g. a jump with slot 1 = 3 and slot
    /// 3 = 1 gives [(1, 3), (3, 1)].
    /// </summary>
    static (int, int)[] Jumps(StatBlock? jump) =>
        jump is null ? [] : [.. Enumerable.Range(0, 5).Where(i => jump[i] > 0).Select(i => (i, jump[i]))];

    /// <summary>
    /// Shared by the flat chips, the gold chip and the row text, so they line up in height.
    /// </summary>
    const int ChipSize = 19;  // uniform with the top bar

    /// An evolution jump as chips: the racer's portrait arrowed onto its new image, gains behind.
    Control Evolution(string? from, string to, (int Stat, int Value)[] stats, bool chip)
    {
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // chip true gives Box 6 and 2 in place of 8 and 4, paired with a gold glow below.
        var plate = CareerTheme.Box(Cream, CreamEdge, chip ? 6 : 8, chip ? 2 : 4);
        plate.ShadowColor = new Color(1f, 0.84f, 0.35f, 0.5f);
        plate.ShadowSize = 8;
        panel.AddThemeStyleboxOverride("panel", plate);
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        panel.AddChild(row);
        // With no source form there is no before portrait and no chevron, just the new form.
        if (from is not null)
        {
            // A form with no image is left out.
            if (Portrait(from) is { } was) row.AddChild(was);
            // A gold chevron between the forms — the before/after read.
            var chev = CareerTheme.Text("▶", CareerTheme.Label, 15, CareerCardLook.GoldDeep);
            chev.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(chev);
        }
        if (Portrait(to) is { } now) row.AddChild(now);
        // The name label is always built, but it is only added to the row when chip is true.
        var name = CareerTheme.Text(chip ? Species(to).ToUpperInvariant() : "", CareerTheme.Label, 20, CreamInk);
        name.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        if (chip) row.AddChild(name);
        foreach (var (stat, value) in stats)
        {
            var fill = CareerTheme.StatColors[stat];
            // Stat pills use size 16, smaller than ChipSize, so they sit inside the plate.
            var pill = CareerTheme.Chip($"{CampExplain.StatShort(stat)} {Signed(value)}", fill, 16, Colors.White, 8);
            pill.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(pill);
        }
        return panel;
    }

    /// A species' portrait, or nothing when it has no image.
    Control? Portrait(string species)
    {
        // Null both for a species the pack does not know and for one whose art has no portrait.
        var def = Pack.FindSpecies(species);
        if (def is null || CareerArt.Portrait(def) is not { } portrait) return null;
        // Fixed 34-pixel minimum with aspect kept; Nearest filtering keeps the image's pixels
        // sharp when scaled.
        return new TextureRect
        {
            Texture = portrait, CustomMinimumSize = new Vector2(34, 34),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspect,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
    }

    /// One of the three cards, laid out like a moment result: what the offer certainly pays,
    /// then each chance with its rows laid behind it, then a note when it pays nothing else.
    public Control Card(int i)
    {
        // i must be a valid index into Split.Choices, as in Headline.
        var split = Split.Choices[i];
        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 2);
        // Certain rewards come first and are drawn with solid pips (maybe false).
        foreach (var r in split.Sure)
            foreach (var row in Rows(r, false)) box.AddChild(row);
        foreach (var chance in split.Chances)
        {
            // A dashed line and the chance's odds open each chance band.
            box.AddChild(new CampDashes { CustomMinimumSize = new Vector2(0, 10) });
            var word = CareerTheme.Text(GameText.Format("camp.event.chance", new KeywordArgs().Set("n", chance.Chance.ToString())), Caps, 16, Label);
            box.AddChild(Pad(word, 8));
            foreach (var r in chance.Only)
                foreach (var row in Rows(r, true)) box.AddChild(row);
        }
        // When the choice pays nothing else, the note says "nothing else" if a shared strip exists
        // and plain "nothing" if not.
        if (split.Nothing)
        {
            var nothing = CareerTheme.Text(GameText.Get(Split.Shared.Count > 0 ? "camp.event.nothing-else" : "turn.out.nothing"), Medium, 18, TalkLook.Muted);
            box.AddChild(Pad(nothing, 8));
        }
        return box;
    }

    /// Rows sit on the moment's brightened paper, so their color dots stand clear — and `maybe`
    /// marks a chance's row hollow.
    static readonly Color RowInk = TalkLook.Ink, Value = TalkLook.Ink, Label = TalkLook.Muted;

    /// The cream of the evolution cards.
    static readonly Color Cream = new("fff3c4"), CreamEdge = new("ffd24a"), CreamInk = new("2a1a00");
    /// <summary>
    /// Adds the same margin on both sides only; top and bottom are untouched.
    /// </summary>
    static Control Pad(Control c, int x = 8)
    {
        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("margin_left", x);
        margin.AddThemeConstantOverride("margin_right", x);
        margin.AddChild(c);
        return margin;
    }
    /// Every row of a reward, laid the same on a card or behind one of its chance bands.
    IEnumerable<Control> Rows(EventReward r, bool maybe)
    {
        switch (r.Kind)
        {
            case RewardKind.PartnerEvolves:
                // Names the source form's species when it is given, else the speaker via Partner.
                yield return Band(r.From, r.To!, GameText.Format("turn.out.partner-evolves", new KeywordArgs().Set("partner", r.From is not null ? Species(r.From) : Partner).Set("to", Species(r.To!))));
                // Same guard as in Chips: only a real stat index with a positive gain adds a row.
                if (r.Stat >= 0 && r.Value > 0) yield return Row(CareerTheme.StatColors[r.Stat], CareerTheme.StatWord(r.Stat), Signed(r.Value), maybe);
                break;
            case RewardKind.Evolves:
                yield return Band(r.From, r.To!, GameText.Format("turn.out.evolves", new KeywordArgs().Set("to", Species(r.To!))));
                foreach (var (stat, value) in Jumps(r.Jump))
                    yield return Row(CareerTheme.StatColors[stat], CareerTheme.StatWord(stat), Signed(value), maybe);
                break;
            case RewardKind.Item:
                var item = GameText.Name("item", r.Key!, r.From ?? r.Key!);
                // An item gives two rows: into the bag, then either what it evolves or that it
                // joins the collection.
                yield return Row(CareerFindLook.Color(r.Key!), GameText.Format("moment.out.into-bag", new KeywordArgs().Set("item", item)), "", maybe);
                yield return r.To is not null
                    ? Row(CareerTheme.Accent, GameText.Format("moment.out.use-evolve", new KeywordArgs().Set("to", Species(r.To))), "", maybe)
                    : Row(Points, GameText.Get("moment.out.collection"), "", maybe);
                break;
            case RewardKind.Teaches:
                var type = Pack.Moves.FirstOrDefault(m => m.Key == r.Key)?.Type ?? "normal";
                // The move is taught to the run's current species, named in the row.
                yield return Row(CareerTheme.TypeColor(type), GameText.Format("turn.out.teaches", new KeywordArgs().Set("racer", GameText.SpeciesName(Pack, _run.Species.Key)).Set("move", MoveName(r.Key!))), "", maybe);
                break;
            case RewardKind.Gold:
                // A gold reward ignores maybe and is drawn as the same band in a chance as on the
                // card.
                yield return GoldBand(GameText.Format("moment.out.gold", new KeywordArgs().Set("skill", Skill(r.Key!)).Set("levels", r.Value.ToString())));
                break;
            case RewardKind.Stat:
                yield return Row(CareerTheme.StatColors[r.Stat], CareerTheme.StatWord(r.Stat), Signed(r.Value), maybe);
                break;
            case RewardKind.Energy:
                yield return Row(r.Value > 0 ? CareerTheme.Good : CareerTheme.Warn, GameText.Get("moment.out.energy"), Signed(r.Value), maybe);
                break;
            case RewardKind.Mood:
                yield return Row(r.Value > 0 ? MoodUp : MoodDown, GameText.Get("moment.out.mood"), Signed(r.Value), maybe);
                break;
            case RewardKind.SkillPoints:
                yield return Row(Points, GameText.Get("moment.out.skill-pts"), Signed(r.Value), maybe);
                break;
            case RewardKind.Bond:
                yield return Row(Bond, GameText.Format("moment.out.partner-bond", new KeywordArgs().Set("partner", Partner)), Signed(r.Value), maybe);
                break;
            case RewardKind.BondAll:
                yield return Row(Bond, GameText.Get("moment.out.bond-all"), Signed(r.Value), maybe);
                break;
            case RewardKind.Hint:
                // The hint amount is written as "+" and the raw value rather than through Signed.
                yield return Row(Hint, GameText.Format("moment.out.hint", new KeywordArgs().Set("skill", Skill(r.Key!))), $"+{r.Value}", maybe);
                break;
            case RewardKind.Exp:
                yield return Row(CareerTheme.Accent, GameText.Get("moment.out.exp"), Signed(r.Value), maybe);
                break;
            case RewardKind.Friendship:
                yield return Row(Friend, GameText.Get("moment.out.friendship"), Signed(r.Value), maybe);
                break;
            case RewardKind.Style:
                yield return Row(CareerCoachLook.Pink, GameText.Format("turn.out.style", new KeywordArgs().Set("style", CareerCoachLook.AptName(Enum.Parse<Apt>(r.Key!))).Set("from", r.From!).Set("to", r.To!)), "", maybe);
                break;
            case RewardKind.Gets:
                yield return Row(Good(r.Key!) ? CareerTheme.Good : CareerTheme.Bad, Condition(r.Key!), "", maybe);
                break;
            case RewardKind.Cures:
                yield return Row(CareerTheme.Good, GameText.Format("turn.out.cures", new KeywordArgs().Set("condition", Condition(r.Key!))), "", maybe);
                break;
            case RewardKind.Stays:
                yield return Row(CareerTheme.Accent, StaysWords(r.From!), "", maybe);
                break;
        }
    }

    /// A reward as a moment-toast row: a color pip, the name, and the amount.
    static Control Row(Color color, string name, string amount, bool maybe)
    {
        // Pip, then the wrapping name, then the amount when there is one.
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 9);
        // Hollow for a chance's row, whose words then take the pip's hue, darkened to stay readable.
        row.AddChild(new CampPip { Color = color, Hollow = maybe, CustomMinimumSize = new Vector2(14, 14), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        // Chip-sized, and the row wraps down rather than running past the card's edge.
        var nameLabel = CareerTheme.Text(name, Medium, ChipSize, maybe ? Ink(color) : RowInk);
        nameLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        nameLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // A minimum width keeps word wrap from shrinking the name down to nothing.
        nameLabel.CustomMinimumSize = new Vector2(60, 0);
        row.AddChild(nameLabel);
        // An empty amount leaves the amount label out, so the name takes the whole width.
        if (amount != "") { var amountLabel = CareerTheme.Text(amount, Bold, ChipSize, Value); amountLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; row.AddChild(amountLabel); }
        return Pad(row, 8);
    }
    /// An evolution as a cream band: portraits, then the words, with a soft gold shadow.
    Control Band(string? from, string? to, string words)
    {
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        var plate = new StyleBoxFlat
        {
            BgColor = Cream, BorderColor = CreamEdge,
            BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 7, CornerRadiusTopRight = 7, CornerRadiusBottomLeft = 7, CornerRadiusBottomRight = 7,
            ContentMarginLeft = 6, ContentMarginRight = 8, ContentMarginTop = 3, ContentMarginBottom = 3,
            ShadowColor = new Color(1f, 0.84f, 0.35f, 0.35f), ShadowSize = 6,
        };
        panel.AddThemeStyleboxOverride("panel", plate);
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 4);
        panel.AddChild(row);
        if (from is not null && Portrait(from) is { } was) row.AddChild(was);
        if (to is not null && Portrait(to) is { } now) row.AddChild(now);
        var label = CareerTheme.Text(words, Bold, 18, CreamInk);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.CustomMinimumSize = new Vector2(60, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);
        // Narrower padding than Row's, so the band sits slightly wider than the rows beside it.
        return Pad(panel, 4);
    }
    /// A gold reward as a band: a star before the words, on gold with a darker gold edge.
    static Control GoldBand(string words)
    {
        // Same band shape as Band but on gold, with a star in place of portraits.
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = CareerCardLook.Gold, BorderColor = CareerCardLook.GoldDeep,
            BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 7, CornerRadiusTopRight = 7, CornerRadiusBottomLeft = 7, CornerRadiusBottomRight = 7,
            ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 4, ContentMarginBottom = 4,
        });
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        panel.AddChild(row);
        row.AddChild(new CareerGoldStar { Fill = CareerCardLook.GoldDeep, CustomMinimumSize = new Vector2(18, 18), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        var label = CareerTheme.Text(words, Bold, 18, CareerCardLook.GoldInk);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.CustomMinimumSize = new Vector2(60, 0);
        row.AddChild(label);
        return Pad(panel, 4);
    }
    /// <summary>
    /// Reward colours that have no stat: bond, hint, friendship and skill points.
    /// </summary>
    static readonly Color Bond = new("ff8fb0"), Hint = new("e8384f"), Friend = new("ffb36b"), Points = new("8a94aa");
    /// Mood isn't a stat, so no stat's color — ochre up, blue down.
    static readonly Color MoodUp = new Color("f2b84b"), MoodDown = new Color("6f7fb8");
}
