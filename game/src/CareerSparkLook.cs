namespace TorsaTec.Game;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

/// <summary>The spark marks, colours, chips and cards, drawn the same anywhere they appear:
/// blue for stat lessons, pink for aptitude lessons, green for signatures, and white for
/// skills and race wins.</summary>
public static class CareerSparkLook
{
    /// <summary>The blue spark colour.</summary>
    public static Color Blue => CareerTheme.Skin.Light ? new Color("1f6fd6") : new Color("4f9dff");

    /// <summary>The green spark colour, for signatures.</summary>
    public static Color Green => CareerTheme.Skin.Light ? new Color("15914a") : new Color("3fd17a");

    /// <summary>The white skill spark.</summary>
    public static Color White => CareerTheme.Skin.Light ? Colors.White : new Color("f3f0e6");

    /// <summary>Ink for type on the white chip.</summary>
    public static Color WhiteInk => new("1f2a44");

    /// <summary>A hair's rim on the white chip on the light skin, lest it vanish on the
    /// paper; no rim at all on the dark skin.</summary>
    private static Color? WhiteRim => CareerTheme.Skin.Light ? new Color("b8c0d0") : null;

    /// <summary>The fill for a spark colour.</summary>
    public static Color Of(SparkColor c) => c switch
    {
        SparkColor.Blue => Blue,
        SparkColor.Pink => CareerCoachLook.Pink,
        SparkColor.Green => Green,
        _ => White,
    };

    /// <summary>Type legible on the paper: the spark colour made readable; white sparks
    /// caption in ink.</summary>
    public static Color Caption(SparkColor c) => c == SparkColor.White
        ? CareerTheme.Ink
        : CareerTheme.Readable(Of(c));

    /// <summary>The spark colour of a landed lesson: stat lessons blue, aptitude lessons
    /// pink, signatures green, all others white.</summary>
    public static SparkColor ColorOf(CoachLessonKind k) => k switch
    {
        CoachLessonKind.Stat => SparkColor.Blue,
        CoachLessonKind.Aptitude => SparkColor.Pink,
        CoachLessonKind.Signature => SparkColor.Green,
        _ => SparkColor.White,
    };

    /// <summary>The mark for a spark colour.</summary>
    public static CareerSparkMark Mark(SparkColor c, float side) =>
        new() { Fill = Of(c), Side = side };

    /// <summary>The display name of a spark: its stat, aptitude, signature or skill name,
    /// else its own name or key.</summary>
    public static string Name(ContentPack pack, CoachSpark s) => s.Kind switch
    {
        SparkKind.Stat => s.StatList.Count > 0 ? CareerCoachLook.StatName(s.StatList[0]) : s.Key,
        SparkKind.Aptitude => Apts.Parse(s.Key) is { } a ? CareerCoachLook.AptName(a) : s.Key,
        SparkKind.Signature => pack.Signatures.FirstOrDefault(g => g.Key == s.Key) is { } g
            ? GameText.Name(g) : s.Name ?? s.Key,
        SparkKind.Skill => SkillName(pack, s.Key),
        _ => s.Name ?? s.Key,
    };

    /// <summary>The skill's plain name, or the key if it is somehow unknown to the pack.</summary>
    private static string SkillName(ContentPack pack, string key)
        => pack.Skills.TryGetValue(key, out var info) ? GameText.Name(info) : key;

    private static readonly System.Globalization.CultureInfo Inv
        = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>A chance in whole (20) or one-decimal (12.5) percent.</summary>
    public static string Pct(int tenths) => tenths % 10 == 0
        ? (tenths / 10).ToString(Inv)
        : (tenths / 10.0).ToString("0.0", Inv);

    /// <summary>The prose for one spark: what it is, what it gives, and the chance it
    /// draws.</summary>
    public static string Tip(CareerContent content, ContentPack pack, CoachSpark s)
    {
        string name = Name(pack, s);
        // The name and chance are set once here and shared by every branch. Branches add to the
        // same KeywordArgs.
        KeywordArgs kw = new KeywordArgs().Set("name", name, Tone.Plain)
            .Set("chance", Pct(s.ChanceTenths), Tone.Plain);
        switch (s.Kind)
        {
            case SparkKind.Stat:
                return GameText.Format("coach.spark.tip.stat", kw
                    .Set("start", s.Start.ToString(Inv), Tone.Plain)
                    .Set("stat", name, Tone.Plain)
                    .Set("most", s.Most.ToString(Inv), Tone.Plain));
            case SparkKind.Aptitude:
                return GameText.Format("coach.spark.tip.apt", kw
                    .Set("stars", GameText.Format("coach.stars", s.Stars), Tone.Plain)
                    .Set("apt", name, Tone.Plain)
                    .Set("cap", content.Coaches.StartRules.Cap.ToString(), Tone.Plain));
            case SparkKind.Signature:
                return s.Off switch
                {
                    GreenOff.None => GameText.Format("coach.spark.tip.signature-gives",
                        s.Start, kw.Set("copy", SkillName(pack, s.HintFor ?? s.Key), Tone.Plain)),
                    GreenOff.Mentor => GameText.Format("coach.spark.tip.signature-mentor", kw),
                    GreenOff.OwnLine => GameText.Format("coach.spark.tip.signature-own", kw),
                    _ => GameText.Format("coach.spark.tip.signature", kw),
                };
            case SparkKind.Skill:
            {
                // A skill spark copies when its hint names a different skill than its own key.
                // Gold wording is chosen only then.
                bool copies = s.HintFor is { } h && h != s.Key;
                kw.Set("hint", SkillName(pack, s.HintFor ?? s.Key), Tone.Plain);
                kw.Set("levels", s.Levels.ToString(Inv), Tone.Plain);
                // A favourite outranks the level and copy checks. Otherwise more than one level
                // picks the "-levels" variant.
                return GameText.Format(s.Favourite ? "coach.spark.tip.favourite"
                    : s.Levels > 1 ? (copies ? "coach.spark.tip.gold-levels" : "coach.spark.tip.skill-levels")
                    : (copies ? "coach.spark.tip.gold" : "coach.spark.tip.skill"), kw);
            }
            default:
            {
                // A race spark with no stats or a zero chance gets the race-off wording, before
                // any stat list is built.
                if (s.StatList.Count == 0 || s.ChanceTenths == 0)
                    return GameText.Format("coach.spark.tip.race-off", kw);
                kw.Set("stats", GameText.List(s.StatList.Select(CareerCoachLook.StatName).ToList(), false),
                    Tone.Plain);
                // Race sparks with stars word their reward as points. When they also carry a hint,
                // the hinted skill is named too.
                if (s.Stars > 0)
                    return s.HintFor == null
                        ? GameText.Format("coach.spark.tip.race-points", kw
                            .Set("points", s.Most.ToString(Inv), Tone.Plain))
                        : GameText.Format("coach.spark.tip.race-spark", kw
                            .Set("points", s.Most.ToString(Inv), Tone.Plain)
                            .Set("hint", SkillName(pack, s.HintFor), Tone.Plain));
                return GameText.Format("coach.spark.tip.race", kw
                    .Set("least", s.Least.ToString(Inv), Tone.Plain)
                    .Set("most", s.Most.ToString(Inv), Tone.Plain));
            }
        }
    }

    /// <summary>White chip: the skill spark look, with the name in ink on white.</summary>
    /// <param name="favourite">A favourite's chip, rimmed in gold.</param>
    public static PanelContainer WhiteChip(string text, int stars, int size, bool favourite = false)
    {
        PanelContainer pill = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        // The hair's rim keeps the chip from melting into the paper on the light skin.
        StyleBoxFlat box = CareerTheme.Box(White, favourite ? FavouriteRim : WhiteRim, 7, 1,
            radius: 6);
        // A favourite always gets a 2-wide gold rim. A plain white chip gets a 1-wide rim only on
        // the light skin and none on the dark skin.
        if (favourite) box.SetBorderWidthAll(2);
        else if (WhiteRim != null) box.SetBorderWidthAll(1);
        pill.AddThemeStyleboxOverride("panel", box);
        HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 4);
        pill.AddChild(row);
        Label lbl = CareerTheme.Text(text, CareerTheme.Label, size, WhiteInk);
        lbl.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(lbl);
        if (stars > 0)
        {
            var row2 = CareerTraitsLook.Stars(stars, 0, Mathf.Round(CareerTheme.Size(size) * 0.75f));
            // The stars are drawn for placement on the white paper of the chip.
            row2.OnPaper = true;
            row.AddChild(row2);
        }
        return pill;
    }

    /// <summary>The favourite chip's rim: gold, a little darker on the light skin.</summary>
    public static Color FavouriteRim => CareerTheme.Skin.Light
        ? CareerTraitsLook.Gold.Darkened(0.15f) : CareerTraitsLook.Gold;

    /// <summary>A signature chip: green-rimmed on the inset, with a full rim, ink type and
    /// its stars once taught, a faint rim and muted type before.</summary>
    public static PanelContainer SignatureChip(string text, int size, int stars = 0, bool taught = false)
    {
        PanelContainer pill = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        // Before the signature is taught, the rim is green at 65% alpha and 1 wide. Once taught it
        // is fully opaque and 2 wide.
        StyleBoxFlat box = CareerTheme.Box(CareerTheme.Inset, taught ? Green : Green with { A = 0.65f },
            7, 1, radius: 6);
        box.SetBorderWidthAll(taught ? 2 : 1);
        pill.AddThemeStyleboxOverride("panel", box);
        HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 4);
        pill.AddChild(row);
        Label lbl = CareerTheme.Text(text, CareerTheme.Label, size,
            taught ? CareerTheme.Ink : CareerTheme.Muted);
        lbl.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(lbl);
        // Stars are hidden until the signature is taught, even when a count is passed.
        if (taught && stars > 0)
            row.AddChild(CareerTraitsLook.Stars(stars, 0, Mathf.Round(CareerTheme.Size(size) * 0.75f)));
        return pill;
    }

    /// <summary>One spark as a chip: stats on the stat chip, aptitudes on the aptitude chip,
    /// signatures on the signature chip, all others white; its tip shows on hover and tap.</summary>
    public static Control Chip(CareerContent content, ContentPack pack,
        CoachSpark s, int size = 14)
    {
        // A stat spark with no stats, or an aptitude key that Apts.Parse rejects, falls through to
        // the white chip.
        Control chip = s.Kind switch
        {
            SparkKind.Stat => s.StatList.Count > 0
                ? CareerCoachLook.StatChip(s.StatList[0], s.Stars, size)
                : WhiteChip(Name(pack, s).ToUpperInvariant(), s.Stars, size, s.Favourite),
            SparkKind.Aptitude when Apts.Parse(s.Key) is { } a =>
                CareerCoachLook.AptChip(a, s.Stars, size),
            SparkKind.Signature =>
                SignatureChip(Name(pack, s).ToUpperInvariant(), size, s.Stars, s.Taught),
            _ => WhiteChip(Name(pack, s).ToUpperInvariant(), s.Stars, size, s.Favourite),
        };
        // Pass lets hover and tap reach the chip for its tooltip while still forwarding the events
        // to parents.
        chip.MouseFilter = Control.MouseFilterEnum.Pass;
        chip.TooltipText = CareerRankLook.Wrap(Tip(content, pack, s));
        CareerRankLook.TapShows(chip);
        return chip;
    }

    /// <summary>The sparks as a card: one line per kind, each with its mark, caption, chips
    /// and the chance it draws.</summary>
    /// <param name="skills">How many skill sparks to name before counting the rest (8).</param>
    /// <param name="wins">How many race wins to name before counting the rest (6).</param>
    /// <param name="lessons">Whether the card lists the stat and aptitude lessons.</param>
    /// <param name="width">The card's minimum width; 0 leaves sizing to the container.</param>
    public static VBoxContainer Card(CareerContent content, ContentPack pack,
        IReadOnlyList<CoachSpark> sparks, int size = 14, int skills = 8, int wins = 6,
        bool lessons = true, float width = 0f)
    {
        VBoxContainer card = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        card.AddThemeConstantOverride("separation", CareerTheme.OnPhone(7, 6));
        // The 0 height leaves the card's height to its content.
        if (width > 0) card.CustomMinimumSize = new Vector2(width, 0);
        // Lessons come in a fixed order: stat lines, aptitude lines, signatures, skills, then race
        // wins. Each stat and aptitude spark gets a line of its own.
        if (lessons)
            foreach (var s in sparks.Where(s => s.Kind == SparkKind.Stat))
                Line(SparkColor.Blue, GameText.Get("coach.spark.stat"), [s], 0,
                    GameText.Format("coach.spark.line.stat", new KeywordArgs()
                        .Set("start", s.Start.ToString(Inv), Tone.Plain)
                        .Set("chance", Whole(s.Chance), Tone.Plain)));
        if (lessons)
            foreach (var s in sparks.Where(s => s.Kind == SparkKind.Aptitude))
                Line(SparkColor.Pink, GameText.Get("coach.spark.apt"), [s], 0,
                    GameText.Format("coach.spark.line.apt", new KeywordArgs()
                        .Set("chance", Whole(s.Chance), Tone.Plain)));
        foreach (var s in sparks.Where(s => s.Kind == SparkKind.Signature))
            Line(SparkColor.Green, GameText.Get("coach.spark.signature"), [s], 0, s.Off switch
            {
                GreenOff.None => GameText.Format("coach.spark.line.signature", (long)s.Start, new KeywordArgs()
                    .Set("chance", Whole(s.Chance), Tone.Plain)),
                GreenOff.Mentor => GameText.Get("coach.spark.line.signature-mentor"),
                GreenOff.OwnLine => GameText.Get("coach.spark.line.signature-own"),
                _ => GameText.Get("coach.spark.line.signature-before"),
            });
        var skillSparks = sparks.Where(s => s.Kind == SparkKind.Skill).ToList();
        if (skillSparks.Count > 0)
        {
            // The chance of a plain skill spark, a gold one and the favourite, each where present.
            int? eachChance = skillSparks.FirstOrDefault(s => s.Stars < 2)?.Chance;
            int? eachGold = skillSparks.FirstOrDefault(s => s.Stars == 2 && !s.Favourite)?.Chance;
            int? eachFav = skillSparks.FirstOrDefault(s => s.Favourite)?.Chance;
            // Plain is preferred over gold when only one of the two is paired with the favourite
            // chance.
            int? eachAny = eachChance ?? eachGold;
            string each = eachFav is { } ef && eachAny is { } ea
                ? (eachChance is { } ec && eachGold is { } eg
                    ? GameText.Format("coach.spark.line.each-fav", new KeywordArgs()
                        .Set("chance", Whole(ec), Tone.Plain).Set("gold", Whole(eg), Tone.Plain)
                        .Set("fav", Whole(ef), Tone.Plain))
                    : GameText.Format("coach.spark.line.each-fav-one", new KeywordArgs()
                        .Set("chance", Whole(ea), Tone.Plain).Set("fav", Whole(ef), Tone.Plain)))
                : eachChance is { } ec2 && eachGold is { } eg2
                ? GameText.Format("coach.spark.line.each-gold", new KeywordArgs()
                    .Set("chance", Whole(ec2), Tone.Plain).Set("gold", Whole(eg2), Tone.Plain))
                : GameText.Format("coach.spark.line.each", new KeywordArgs()
                    .Set("chance", Whole(eachAny ?? eachFav.GetValueOrDefault()), Tone.Plain));
            // OrderByDescending is stable, so skill sparks with equal stars keep their incoming
            // order; only the top `skills` are shown as chips.
            var grades = skillSparks.OrderByDescending(s => s.Stars).ToList();
            Line(SparkColor.White, GameText.Format("coach.spark.skills", new KeywordArgs()
                    .Set("n", skillSparks.Count.ToString(Inv), Tone.Plain)),
                grades.Take(skills), grades.Count - Math.Min(grades.Count, skills), each);
        }
        var raceSparks = sparks.Where(s => s.Kind == SparkKind.Race).ToList();
        if (raceSparks.Count > 0)
        {
            // The race line prints one chance, or the min-to-max band when the races differ.
            var chances = raceSparks.Select(s => s.ChanceTenths).Where(c => c > 0).ToList();   // races that draw
            // Reversing before the sort puts the last race first, and OrderByDescending is stable,
            // so among equal stars the later wins come first.
            var order = raceSparks.AsEnumerable().Reverse().OrderByDescending(s => s.Stars).ToList();
            Line(SparkColor.White, GameText.Format("coach.spark.wins",
                    new KeywordArgs().Set("n", raceSparks.Count.ToString(Inv), Tone.Plain)),
                order.Take(wins), order.Count - Math.Min(order.Count, wins),
                chances.Count == 0 ? null
                    : (chances.Min() == chances.Max()
                        ? GameText.Format("coach.spark.line.each", new KeywordArgs()
                            .Set("chance", Tenths(chances[0]), Tone.Plain))
                        : GameText.Format("coach.spark.line.range", new KeywordArgs()
                            .Set("least", Tenths(chances.Min()), Tone.Plain)
                            .Set("most", Tenths(chances.Max()), Tone.Plain))));
        }
        return card;

        // Whole prints a chance that is already in whole percent. Race chances are in tenths and
        // go through Pct instead.
        static string Whole(int n) => n.ToString(Inv);

        static string Tenths(int tenths) => Pct(tenths);

        // One line of the card: the colour's mark, then the caption and chips, a count of the
        // rest, and the chance line beneath.
        void Line(SparkColor color, string caption, IEnumerable<CoachSpark> shown, int more, string line)
        {
            HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 7);
            card.AddChild(row);
            // The mark is 1.15 times the scaled text size, so it stands a little taller than the
            // caption.
            CareerSparkMark mark = Mark(color, Mathf.Round(CareerTheme.Size(size) * 1.15f));
            mark.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            row.AddChild(mark);
            VBoxContainer body = new()
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            body.AddThemeConstantOverride("separation", 2);
            row.AddChild(body);
            HFlowContainer chips = new()
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            chips.AddThemeConstantOverride("h_separation", 6);
            chips.AddThemeConstantOverride("v_separation", 4);
            body.AddChild(chips);
            // The caption sits in the flow with the chips, so it wraps along with them.
            Label cap = CareerTheme.Text(caption, CareerTheme.Label, size, Caption(color));
            cap.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            chips.AddChild(cap);
            foreach (var spark in shown)
                chips.AddChild(Chip(content, pack, spark, size));
            if (more > 0)
            {
                // The count of the rest is drawn one size smaller and muted, so it reads as
                // secondary to the chips.
                Label rest = CareerTheme.Text(GameText.Format("coach.spark.more", new KeywordArgs()
                        .Set("n", more.ToString(Inv), Tone.Plain)),
                    CareerTheme.Label, size - 1, CareerTheme.Muted);
                rest.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                chips.AddChild(rest);
            }
            if (line != null)
            {
                Label text = CareerTheme.Text(line, CareerTheme.LabelSemi, size - 1, CareerTheme.Muted);
                // The chance line wraps by word, so a long line stays within the card's width.
                text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                body.AddChild(text);
            }
        }
    }

    /// <summary>The skill and race-win counts as white chips behind a white mark; null when
    /// there are none.</summary>
    public static HBoxContainer Counts(IReadOnlyList<CoachSpark> sparks, int size = 13)
    {
        int skills = sparks.Count(s => s.Kind == SparkKind.Skill);
        int wins = sparks.Count(s => s.Kind == SparkKind.Race);
        // Returns null when there are no skill or race sparks. Callers must check before adding
        // it.
        if (skills + wins == 0) return null;
        HBoxContainer row = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        row.AddThemeConstantOverride("separation", 4);
        row.AddChild(Mark(SparkColor.White, Mathf.Round(CareerTheme.Size(size) * 1.1f)));
        if (skills > 0)
            row.AddChild(WhiteChip(GameText.Format("coach.spark.count.skills", (long)skills), 0, size));
        if (wins > 0)
            row.AddChild(WhiteChip(GameText.Format("coach.spark.count.wins", (long)wins), 0, size));
        return row;
    }

    /// <summary>Your spark totals: aptitude stars as pink tiles, signatures in green, skills
    /// and wins in white, with hover text saying which is which; null when there are none.</summary>
    public static Control Totals(SparkTotals totals, int size = 14)
    {
        // The aptitude tiles are sorted by balance, highest first; ties break on the aptitude's
        // enum value.
        var styles = totals.AptitudeStars.Where(a => a.Value > 0)
            .OrderByDescending(a => a.Value).ThenBy(a => (int)a.Key).ToList();
        // Returns null only when there are no positive aptitude stars and the skill, race and
        // signature totals are all zero.
        if (styles.Count == 0 && totals.Skills + totals.Races + totals.Signatures == 0) return null;
        // Pink aptitude tiles first, then greens and whites, all on one flow.
        HFlowContainer row = new()
        {
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        row.AddThemeConstantOverride("h_separation", 6);
        row.AddThemeConstantOverride("v_separation", 4);
        Label cap = CareerTheme.Text(GameText.Get("coach.spark.six"), CareerTheme.Label, size,
            CareerTheme.Muted);
        cap.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(cap);
        foreach (var (a, balance) in styles)
        {
            PanelContainer chip = new()
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            chip.AddThemeStyleboxOverride("panel",
                CareerTheme.Box(CareerTheme.Inset, CareerCoachLook.Pink, 7, 1, radius: 6));
            HBoxContainer inner = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
            inner.AddThemeConstantOverride("separation", 3);
            chip.AddChild(inner);
            Label lbl = CareerTheme.Text(CareerCoachLook.AptName(a).ToUpperInvariant(),
                CareerTheme.Label, size);
            lbl.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            inner.AddChild(lbl);
            // Each pink tile shows one star, followed by its numeric balance.
            inner.AddChild(CareerTraitsLook.Stars(1, 0, Mathf.Round(CareerTheme.Size(size) * 0.8f)));
            Label val = CareerTheme.Text(balance.ToString(Inv), CareerTheme.Data, size,
                CareerTheme.Readable(CareerCoachLook.Pink));
            val.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            inner.AddChild(val);
            row.AddChild(chip);
        }
        if (totals.Signatures > 0)
        {
            row.AddChild(Mark(SparkColor.Green, Mathf.Round(CareerTheme.Size(size) * 1.1f)));
            row.AddChild(SignatureChip(GameText.Format("coach.spark.six-greens",
                (long)totals.Signatures), size, taught: true));
        }
        if (totals.Skills > 0 || totals.Races > 0)
        {
            row.AddChild(Mark(SparkColor.White, Mathf.Round(CareerTheme.Size(size) * 1.1f)));
            if (totals.Skills > 0)
                row.AddChild(WhiteChip(GameText.Format("coach.spark.six-skills", (long)totals.Skills), 0, size));
            if (totals.Races > 0)
                row.AddChild(WhiteChip(GameText.Format("coach.spark.six-wins", (long)totals.Races), 0, size));
        }
        // The tooltip sits on the whole row, whose Pass filter lets it be hovered while the
        // children ignore the mouse.
        row.TooltipText = CareerRankLook.Wrap(GameText.Get("coach.spark.six-tip"));
        CareerRankLook.TapShows(row);
        return row;
    }

    /// <summary>A skill hint's text: the skill alone for one level, with the level count
    /// for more.</summary>
    public static string HintText(string skill, int levels)
        => levels <= 1
            ? GameText.Format("flow.coach-visit.hint",
                new KeywordArgs().Set("skill", skill, Tone.Plain))
            : GameText.Format("flow.coach-visit.hints", new KeywordArgs()
                .Set("skill", skill, Tone.Plain).Set("n", levels.ToString(Inv), Tone.Plain));

    /// <summary>A stat gain such as "+3 spd", in the shared wording.</summary>
    private static string StatGain(int gain, int stat)
        => GameText.Format("flow.stat-gain", new KeywordArgs()
            .Set("n", gain.ToString(Inv), Tone.Plain)
            .Set("stat", CareerScreenWords.StatShort(stat), Tone.Plain));

    /// <summary>What just came your way, read like a spark: its type mark, then one chip in
    /// the lesson's own look.</summary>
    public static Control Landed(CareerRun run, CoachLanded landed, int size = 15)
    {
        HBoxContainer row = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        row.AddThemeConstantOverride("separation", 3);
        row.AddChild(Mark(ColorOf(landed.Kind), Mathf.Round(CareerTheme.Size(size) * 1.1f)));
        Control chip;
        switch (landed.Kind)
        {
            case CoachLessonKind.Stat:
            {
                // This assumes five stat slots. If every slot is zero, FirstOrDefault returns 0
                // and the first stat is shown with a gain of 0.
                int stat = Enumerable.Range(0, 5).FirstOrDefault(i => landed.StatBlock[i] != 0);
                chip = CareerTheme.Chip(StatGain(landed.StatBlock[stat], stat),
                    CareerTheme.StatColors[stat], size);
                break;
            }
            case CoachLessonKind.Aptitude:
            {
                PanelContainer trick = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
                trick.AddThemeStyleboxOverride("panel",
                    CareerTheme.Box(CareerTheme.Inset, CareerCoachLook.Pink, 8, 1, radius: 6));
                HBoxContainer line = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
                line.AddThemeConstantOverride("separation", 6);
                trick.AddChild(line);
                Label tw = CareerTheme.Text(
                    (Apts.Parse(landed.Key) is { } a ? CareerCoachLook.AptName(a) : landed.Key).ToUpperInvariant(),
                    CareerTheme.Label, size);
                tw.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; line.AddChild(tw);
                // A missing grade on either side is drawn as F.
                line.AddChild(CareerCoachLook.Raised(landed.From ?? Grade.F, landed.To ?? Grade.F, size + 7));
                chip = trick;
                break;
            }
            case CoachLessonKind.Skill:
                chip = WhiteChip(
                    HintText(SkillName(run.Pack, landed.Key).ToUpperInvariant(), landed.HintLevels), 0, size - 1);
                break;
            case CoachLessonKind.Signature:
                chip = SignatureChip(
                    HintText(SkillName(run.Pack, landed.Key).ToUpperInvariant(), landed.HintLevels), size - 1,
                    taught: true);
                break;
            default:
            {
                PanelContainer put = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
                StyleBoxFlat pill = CareerTheme.Box(White, WhiteRim, 8, 1, radius: 6);
                // The white chip draws a rim only on the light skin, where WhiteRim is set, the
                // same as in WhiteChip.
                if (WhiteRim != null) pill.SetBorderWidthAll(1);
                put.AddThemeStyleboxOverride("panel", pill);
                HBoxContainer inner = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
                inner.AddThemeConstantOverride("separation", 5);
                put.AddChild(inner);
                var raceKey = run.Content.Scenario.Races
                    .FirstOrDefault(r => r.Key == landed.Key);
                // This uses the race's shown name when the scenario has the race. It falls back to
                // the raw key when the race is missing or the shown name is null.
                string name = (raceKey != null
                        ? CareerShown.Shown(raceKey) : null) ?? landed.Key;
                Label lbl = CareerTheme.Text(name.ToUpperInvariant(), CareerTheme.Label, size - 2, WhiteInk);
                lbl.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; inner.AddChild(lbl);
                // Every nonzero stat in the five-slot block gets its own gain label, in slot
                // order.
                for (int i = 0; i < 5; i++)
                    if (landed.StatBlock[i] != 0)
                    {
                        // +N stat in the stat's colour, made readable on the paper.
                        Label g = CareerTheme.Text(StatGain(landed.StatBlock[i], i), CareerTheme.Data, size,
                            CareerTheme.OnPaper(CareerTheme.StatColors[i]));
                        g.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter; inner.AddChild(g);
                    }
                chip = put;
                break;
            }
        }
        // Every lesson chip is centred vertically beside the mark, whichever branch built it.
        chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(chip);
        return row;
    }
}
