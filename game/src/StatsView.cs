using System;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The per-stat answer to the question the results page raises: your
/// placing was <see cref="StatReport"/>'s, and this is where each of
/// its inputs stood. One row per stat, in the same fixed order as the
/// checklist above, whatever suffix the team wears.
///
/// Each row shows what you ended with, where that stood among the five
/// (a pip on a lane, the way a slider shows its track), where the
/// race's leader and the rest of the field landed, and one sentence on
/// what that stat did this race—from the line, at the point, from the
/// duel, and so on. The row the referee held (if any) carries a tag
/// where the verdict's <see cref="StatVerdict.Stat"/> says, because the
/// panel already said it once. The verdict below is the whole argument
/// in one sentence, naming that same stat at the same fixed key.
///
/// Every colour the text below carries is one of
/// <see cref="UiTheme"/>'s taught roles.
/// </summary>
public partial class StatsView : VBoxContainer
{
    /// <summary>
    /// Stat names in the fixed order the whole project lists speed,
    /// stamina, power, guts, focus: this view's bar strip, its
    /// keyword chips, and the argument's own subject all index into
    /// it rather than echoing whatever order the suffix was built in.
    /// </summary>
    public static readonly string[] StatIds =
        ["speed", "stamina", "power", "guts", "focus"];

    /// <summary>
    /// Fixed so every row's chip has the same width and the columns beside it line up down the
    /// table.
    /// </summary>
    private const float ChipWidth = 52f;

    /// <summary>
    /// Names the facility that trains a given stat, or null when no
    /// facility trains it. Only asked about when the verdict names a
    /// stat, so the sentence can point at where to train it.
    /// </summary>
    public Func<int, string> TrainAt;

    /// <summary>What this view is drawing, if anything yet.</summary>
    public StatReport Report { get; private set; }

    /// <summary>The verdict box's rich label, exposed the way the
    /// checklist above exposes its own rows—so a test or
    /// accessibility pass can read the argument's one sentence
    /// directly rather than scraping it off the drawn page.</summary>
    public Control Verdict { get; private set; }

    public StatsView()
    {
        AddThemeConstantOverride("separation", 6);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>A stat's signature keyword colour, <see cref="UiTheme"/>'s
    /// own <c>RoleColor</c> rather than re-derived here: one set of
    /// hues for "speed" wherever it appears, in a run, a slot, a race
    /// report, or this page.</summary>
    public static Color StatColor(int stat) => KeywordLook.RoleColor(StatIds[Math.Clamp(stat, 0, 4)]);

    /// <summary>A stat's short token, the readable form
    /// <see cref="KeywordArgs"/> swaps into a keyword's own ordinary
    /// sentence—"SPD" rather than "Speed", matching the
    /// "Powered up your SPD" a career run's gain report already
    /// speaks.</summary>
    public static string StatShort(int stat) => stat switch
    {
        0 => GameText.Get("camp.sheet.stat-short.speed"),
        1 => GameText.Get("camp.sheet.stat-short.stamina"),
        2 => GameText.Get("camp.sheet.stat-short.power"),
        3 => GameText.Get("camp.sheet.stat-short.guts"),
        _ => GameText.Get("camp.sheet.stat-short.focus"),
    };

    /// <summary>
    /// Fills the panel out from <paramref name="race"/> and your
    /// placing in it. Replayable: a rematch of the same kind builds a
    /// second race and wants this page to be about that one, not
    /// about the first.
    /// </summary>
    public void Show(RaceResult race, int entry)
    {
        // Children are detached before being freed so this frame's rebuild doesn't count or lay
        // out the old rows while they wait in the free queue.
        foreach (var child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }
        // The keyword look is set before any row is built, so the chips and lines below pick up
        // the current skin.
        KeywordLook.Use(UiTheme.Skin);

        var report = Report = StatReport.For(race, entry);
        var values = Values(race);

        // The one picture in this box: where every lane finishes on a
        // single time axis. It goes above the rows rather than among
        // them, because it reads all the lanes at once.
        AddChild(new StatTimeline { Report = report, CustomMinimumSize = new Vector2(0, 46) });

        // The table: fact, lane, rank in one line per stat.
        for (var i = 0; i < report.Rows.Count; i++)
        {
            // A row is held when the verdict names its stat; a verdict with a negative stat
            // matches no row.
            var row = Row(report.Rows[i], report, values, report.Verdict.Stat == report.Rows[i].Stat);
            AddChild(row);
            // Each row starts transparent and fades in over 0.18 seconds, staggered 0.05 seconds
            // apiece, so with five rows the last starts at 0.2 seconds.
            row.Modulate = new Color(1, 1, 1, 0f);
            row.CreateTween().TweenProperty(row, "modulate:a", 1.0, 0.18).SetDelay(0.05 * i);
        }

        // One key for what every lane mark means.
        AddChild(Key());

        // The one line none of the rows above it were: who held the
        // referee's attention this race.
        AddChild(Verdict = VerdictBox(report, values));
    }

    /// <summary>
    /// The one place this view's vocabulary meets
    /// <see cref="KeywordArgs"/>: every raw value a key below might
    /// hold, translated into the word its sentence speaks—an ordinal
    /// for a place, a racer's name for a rival, a plain number
    /// otherwise. Shared across every row and the verdict.
    /// </summary>
    private static Func<System.Collections.Generic.IReadOnlyDictionary<string, int>, Tone, KeywordArgs> Values(RaceResult race) =>
        (values, tone) =>
        {
            var args = new KeywordArgs();
            foreach (var (key, raw) in values)
            {
                string word;
                switch (key)
                {
                    // Places and ranks read as ordinals; any key not listed here falls through to
                    // a plain invariant number.
                    case "place" or "rank" or "from" or "to":
                        word = GameText.Ordinal(raw);
                        break;
                    case "rival":
                        // A rival index outside the racer list, negative ones included, reads as a
                        // generic rival instead of throwing.
                        word = raw >= 0 && raw < race.Racers.Length
                            ? GameText.Name(race.Racers[raw].Species)
                            : GameText.Get("recap.a-rival");
                        break;
                    default:
                        // Invariant culture keeps digits free of locale grouping or other regional
                        // forms.
                        word = raw.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        break;
                }
                args.Set(key, word, tone);
            }
            return args;
        };

    private static Tone ToneOf(StatTone t) => t switch
    {
        StatTone.Good => Tone.Good,
        StatTone.Bad => Tone.Bad,
        _ => Tone.Plain,
    };

    /// <summary>
    /// Good and bad inks go through Readable so they stay legible on the row's background; anything
    /// else uses plain ink.
    /// </summary>
    private static Color InkOf(StatTone t) => t switch
    {
        StatTone.Good => UiTheme.Readable(UiTheme.Good),
        StatTone.Bad => UiTheme.Readable(UiTheme.Bad),
        _ => UiTheme.Ink,
    };

    /// <summary>
    /// An unrecognised fact key falls through to the focus-calm text, so a new key added upstream
    /// shows that sentence until it gets a case here.
    /// </summary>
    public static string FactText(StatFact f) => f.Key switch
    {
        "spd.final" => GameText.Get("results.stats.fact.spd-final"),
        "spd.last" => GameText.Get("results.stats.fact.spd-last"),
        "spd.final-empty" => GameText.Get("results.stats.fact.spd-final-empty"),
        "spd.last-empty" => GameText.Get("results.stats.fact.spd-last-empty"),
        "sta.never" => GameText.Get("results.stats.fact.sta-never"),
        "sta.early" => GameText.Get("results.stats.fact.sta-early"),
        "sta.with-field" => GameText.Get("results.stats.fact.sta-with-field"),
        "sta.late" => GameText.Get("results.stats.fact.sta-late"),
        "sta.alone" => GameText.Get("results.stats.fact.sta-alone"),
        "pow.start" => GameText.Get("results.stats.fact.pow-start"),
        "pow.boxed" => GameText.Get("results.stats.fact.pow-boxed"),
        "gut.duel-won" => GameText.Get("results.stats.fact.gut-duel-won"),
        "gut.duel-lost" => GameText.Get("results.stats.fact.gut-duel-lost"),
        "gut.final" => GameText.Get("results.stats.fact.gut-final"),
        "gut.last" => GameText.Get("results.stats.fact.gut-last"),
        "gut.final-kept" => GameText.Get("results.stats.fact.gut-final-kept"),
        "gut.last-kept" => GameText.Get("results.stats.fact.gut-last-kept"),
        "foc.ready-calm" => GameText.Get("results.stats.fact.foc-ready-calm", (long)f.Values["n"]),
        "foc.some-calm" => GameText.Get("results.stats.fact.foc-some-calm", (long)f.Values["n"]),
        "foc.ready-fired" => GameText.Get("results.stats.fact.foc-ready-fired", (long)f.Values["n"]),
        "foc.some-fired" => GameText.Get("results.stats.fact.foc-some-fired", (long)f.Values["n"]),
        "foc.fired" => GameText.Get("results.stats.fact.foc-fired"),
        _ => GameText.Get("results.stats.fact.foc-calm"),
    };

    /// <summary>
    /// An unrecognised verdict key falls through to the luck text.
    /// </summary>
    public static string VerdictText(StatVerdict v) => v.Key switch
    {
        "stamina" => GameText.Get("results.stats.verdict.stamina"),
        "fired-up" => GameText.Get("results.stats.verdict.fired-up"),
        "moves" => GameText.Get("results.stats.verdict.moves"),
        "duel" => GameText.Get("results.stats.verdict.duel"),
        "boxed" => GameText.Get("results.stats.verdict.boxed"),
        "won" => GameText.Get("results.stats.verdict.won"),
        "field" => GameText.Get("results.stats.verdict.field", (long)v.Values["more"]),
        _ => GameText.Get("results.stats.verdict.luck"),
    };

    /// <summary>
    /// The held flag only tints the row's frame; the rest of the row draws the same either way.
    /// </summary>
    private Control Row(StatRow r, StatReport report, Func<System.Collections.Generic.IReadOnlyDictionary<string, int>, Tone, KeywordArgs> values, bool held)
    {
        var frame = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        // The held tint is fainter on a light skin, 0.08 against 0.18, so the same warning hue
        // doesn't overwhelm a pale page.
        frame.AddThemeStyleboxOverride("panel", KeywordLook.Box(
            held ? new Color(UiTheme.Bad, UiTheme.Skin.Light ? 0.08f : 0.18f) : new Color(0, 0, 0, 0), 8,
            padX: 6, padY: 3));

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 1);
        frame.AddChild(column);

        var pair = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        pair.AddThemeConstantOverride("separation", 10);
        column.AddChild(pair);

        var color = StatColor(r.Stat);

        // The chip itself is the keyword link, through the one
        // builder (KeywordLink) the whole game shares.
        var chip = new PanelContainer { CustomMinimumSize = new Vector2(ChipWidth, 0), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        chip.AddThemeStyleboxOverride("panel", KeywordLook.Box(CareerTheme.FillFor(color), 6, padX: 6, padY: 1));
        chip.AddChild(new KeywordLink
        {
            Id = StatIds[r.Stat],
            Words = StatShort(r.Stat),
            Style = KeywordStyle.OnChip,
            Font = UiTheme.Display,
            FontSize = 15,
            Ink = Colors.White,
            HitPad = 4,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        });
        pair.AddChild(chip);

        // Where you finished, as a number beside the lane that
        // places it.
        var you = UiTheme.Text(r.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), UiTheme.Data, 18);
        you.CustomMinimumSize = new Vector2(44, 0);
        you.HorizontalAlignment = HorizontalAlignment.Right;
        you.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        pair.AddChild(you);

        pair.AddChild(new StatBar
        {
            Row = r,
            Color = color,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(120, 22),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });

        // Where that value ranks across the field.
        var ranked = GameText.Format("results.stats.rank", new KeywordArgs()
            .Set("rank", GameText.Ordinal(r.Rank), Tone.Plain)
            .Set("n", report.Field.ToString(CultureInfo.InvariantCulture), Tone.Plain));
        var rank = UiTheme.Text(ranked.ToUpperInvariant(), UiTheme.Label, 14, UiTheme.Muted);
        rank.CustomMinimumSize = new Vector2(84, 0);
        rank.HorizontalAlignment = HorizontalAlignment.Right;
        rank.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        pair.AddChild(rank);

        var indent = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        // Indented 62 pixels, the 52-pixel chip plus the pair's 10-pixel gap, so the fact sentence
        // lines up under the value instead of under the chip.
        indent.AddThemeConstantOverride("margin_left", 62);
        column.AddChild(indent);

        var fact = KeywordLine.Of(FactText(r.Fact), UiTheme.LabelSemi, 15, InkOf(r.Fact.Tone),
            values(r.Fact.Values, ToneOf(r.Fact.Tone)), valueFont: UiTheme.DataMedium);
        fact.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        indent.AddChild(fact);

        return frame;
    }

    /// <summary>
    /// What the marks on a row's lane mean, spelled once for the whole
    /// page rather than repeated per row: you, the winner, and the
    /// field's middle.
    /// </summary>
    private static Control Key()
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.Alignment = BoxContainer.AlignmentMode.Center;
        // One mark and one word apiece.
        void Add(StatMarkIcon.Kind kind, string key)
        {
            var entry = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            entry.AddThemeConstantOverride("separation", 5);
            entry.AddChild(new StatMarkIcon { Mark = kind, CustomMinimumSize = new Vector2(14, 14), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            entry.AddChild(UiTheme.Text(GameText.Get(key).ToUpperInvariant(), UiTheme.Label, 12, UiTheme.Muted));
            row.AddChild(entry);
        }
        // Set before the entries are added, though the container applies it at layout time either
        // way.
        row.AddThemeConstantOverride("separation", 14);
        Add(StatMarkIcon.Kind.You, "results.stats.key.you");
        Add(StatMarkIcon.Kind.Winner, "results.stats.key.winner");
        Add(StatMarkIcon.Kind.Middle, "results.stats.key.middle");
        return row;
    }

    /// <summary>
    /// One sentence naming who held the referee's attention this race
    /// (or saying nobody did, when the verdict's own word is won),
    /// headed by the stat it names and followed by where to train it.
    /// </summary>
    private Control VerdictBox(StatReport report, Func<System.Collections.Generic.IReadOnlyDictionary<string, int>, Tone, KeywordArgs> values)
    {
        var v = report.Verdict;
        // A negative stat means the verdict names no stat, so the tag colour falls back to good
        // for a win and the frame's mid tone otherwise.
        var tag = v.Stat >= 0 ? StatColor(v.Stat) : v.Key == "won" ? UiTheme.Good : UiTheme.FrameMid;
        var frame = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        frame.AddThemeStyleboxOverride("panel", UiTheme.Box(new Color(UiTheme.Inset, 0.9f), UiTheme.Inset, tag, 10, 6));
        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 2);
        frame.AddChild(column);

        var held = v.Stat >= 0
            ? GameText.Format("results.stats.held-by", new KeywordArgs().Set("stat", GameText.Term(StatIds[v.Stat]), Tone.Plain))
            : GameText.Get(v.Key == "won" ? "results.stats.held-nothing" : "results.stats.held-none");
        var label = UiTheme.Text(held.ToUpperInvariant(), UiTheme.Label, 14,
            v.Stat >= 0 ? KeywordLook.RoleText(StatIds[v.Stat]) : UiTheme.Muted);
        column.AddChild(label);
        var argument = KeywordLine.Of(VerdictText(v), UiTheme.LabelSemi, 16, UiTheme.Ink,
            values(v.Values, Tone.Plain), valueFont: UiTheme.DataMedium);
        argument.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        column.AddChild(argument);

        // Not after a win. A named stat gets its facility, if one
        // trains it; a verdict naming no stat gets the general nudge.
        if (v.Key != "won" && TrainAt != null)
        {
            // Only asked when the verdict names a stat, because a negative stat has no facility
            // and would index past StatIds.
            var fac = v.Stat >= 0 ? TrainAt(v.Stat) : null;
            var train = fac != null
                ? GameText.Format("results.stats.train", new KeywordArgs().Set("stat", GameText.Term(StatIds[v.Stat]), Tone.Plain).Set("facility", fac, Tone.Plain))
                : GameText.Get("results.stats.train-any");
            // A named stat with no facility gets no line at all; only a verdict naming no stat
            // falls back to the general nudge.
            if (v.Stat < 0 || fac != null)
                column.AddChild(UiTheme.Text(train, UiTheme.LabelSemi, 15, UiTheme.Muted));
        }
        return frame;
    }
}

/// <summary>
/// One row's lane: how the stat values spread across, with the leader
/// and the field's middle picked on it—a stroked track and pip, so it
/// reads as the same system as the checklist above: a filled dot is
/// you, the diamond is the race's winner, the bar is the field's
/// middle.
/// </summary>
public partial class StatBar : Control
{
    public StatRow Row;
    public Color Color = Colors.White;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        const float pad = 10f;
        // Clamped to at least one pixel so a lane narrower than its two pads still has a positive
        // width to place marks on.
        float w = Math.Max(1, Size.X - pad * 2);
        // When every racer shares one value the span is zero, so all marks sit at the lane's
        // centre instead of dividing by zero. Otherwise a value maps linearly: with lowest 40 and
        // highest 80, a value of 60 lands halfway along the track.
        float At(int v) => pad + w * (Row.Highest == Row.Lowest ? 0.5f : (v - Row.Lowest) / (float)(Row.Highest - Row.Lowest));

        float y = Size.Y / 2f;
        var ink = UiTheme.Skin.Light ? UiTheme.FrameMid : UiTheme.FrameLight;
        DrawRect(new Rect2(pad, y - 3, w, 6), new Color(ink, 0.55f));

        // The field's middle first, so a dot resting on it still
        // draws over the bar rather than hiding half its edge.
        var mid = At(Row.Middle);
        // Two pixels wide and 16 tall, so it stands clear above and below the 6-pixel track.
        DrawRect(new Rect2(mid - 1f, y - 8, 2, 16), UiTheme.Muted);

        // Drawn before the dot, so a row you happen to lead doesn't
        // have its winner marker painted over your own mark.
        var winner = At(Row.Winner);
        StatMarkIcon.Diamond(this, new Vector2(winner, y), 6f, UiTheme.Ink, UiTheme.WindowFill);

        var x = At(Row.Value);
        // A 9-pixel backing disc in the window fill cuts a ring around the dot so it stays
        // readable over the winner diamond or middle bar.
        DrawCircle(new Vector2(x, y), 9f, UiTheme.WindowFill);
        DrawCircle(new Vector2(x, y), 7f, Color);
        DrawArc(new Vector2(x, y), 9.5f, 0, Mathf.Tau, 24, Color, 1.5f, true);
    }
}
