using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// Races against friends' racers: the rules, the field and the margins.
/// </summary>
public static class FriendRaces
{
    public const int Listed = 30;

    public const double LengthMetres = 5;

    /// <summary>The most lengths counted; anything further is "far".</summary>
    public const int MostLengths = 9;

    /// <summary>The full ruleset: <see cref="RaceRules.Playtest"/>.</summary>
    public static RaceRules Rules => RaceRules.Playtest;

    /// <summary>
    /// The career's pack carrying every course <c>CoursesWith</c> gives for it.
    /// </summary>
    public static ContentPack PackFor(CareerContent content, ContentPack pack)
    {
        ContentPack career = content.PackFor(pack);
        var all = content.CoursesWith(career).ToList();
        // The pack is only rebuilt when the course count differs. Equal counts return the career
        // pack as it is, even if the two lists differ.
        return all.Count == career.Courses.Count ? career : career.WithCourses(all);
    }

    public static IReadOnlyList<Course> Offered(CareerContent content, ContentPack pack)
        => [.. PackFor(content, pack).Courses.Where(c => content.Released(pack, c.Key))];

    /// <summary>
    /// The move slots a species gets: up to four learnable moves, one per family,
    /// transforms one per segment.
    /// </summary>
    public static int MoveSlots(ContentPack pack, Species s, RaceRules rules)
    {
        var kept = new List<MoveInfo>();
        foreach (var m in HallRacers.Learnable(pack, s, rules))
        {
            if (kept.Count == 4) break;
            // A move is kept only when no kept move shares its family. Transforms are the
            // exception: only another transform on the same segment blocks one. Scanning stops at
            // four moves, so the count depends on Learnable's order.
            if (!kept.Any(p => p.Family == m.Family && (m.Family != MoveFamily.Traverse || p.Segment == m.Segment)))
                kept.Add(m);
        }
        return kept.Count;
    }

    public static bool MovesFit(ContentPack pack, Species s, IReadOnlyList<string>? moves, RaceRules rules)
        => moves is not null && HallRacers.Fits(pack, s, moves, rules) && moves.Count == MoveSlots(pack, s, rules);

    /// <summary>
    /// The keeper's entry with the given style and moves. Mood, Savvy, plan,
    /// item and trainer are cleared.
    /// </summary>
    public static RaceEntry Build(RaceEntry career, RunningStyle style, IReadOnlyList<string> moves)
        => career with
        {
            Style = style,
            Moves = [.. moves],
            Mood = null,
            Savvy = null,
            Plan = TorsaTec.Sim.RacePlan.None,
            Item = null,
            Trainer = "",
        };

    /// <summary>
    /// The field for a friend race: FieldBuilder gives each entry its held item,
    /// and each racer keeps its own bars, its trainer and its moves where they fit.
    /// </summary>
    public static RaceSetup Setup(ContentPack pack, string courseKey, ulong seed,
        IReadOnlyList<(RaceEntry Row, string Trainer)> racers)
    {
        Course course = pack.GetCourse(courseKey);
        var setup = FieldBuilder.Build(pack, courseKey, seed, null,
            [.. racers.Select(r => r.Row.Species)], Rules,
            budget: HouseBudget(racers.Select(r => r.Row)));
        // FieldBuilder's entries supply only the held items. Every racer row is rebuilt over them,
        // and entries beyond the racers list are kept as built.
        var final = setup.Entries.ToArray();
        for (int i = 0; i < racers.Count && i < final.Length; i++)
        {
            var (row0, trainer) = racers[i];
            RaceEntry row = row0;
            Species s = pack.GetSpecies(row.Species);
            RaceEntry pre = row with
            {
                Cheer = CheerPlanner.Suggest(s, course),
                Item = final[i].Item,
                Trainer = trainer,
                Mood = null,
                Savvy = null,
            };
            // Each slot draws from its own seed stream, 900 + i for plans and 300 + i for moves.
            // This keeps a field reproducible from its seed, and the two streams never collide for
            // fewer than 600 racers.
            pre = pre with { Plan = PlanPicker.Pick(pre, Rng.Derive(seed, 900 + (ulong)i)) };
            // Stored moves are equipped only when they fit the rules. Otherwise moves are picked
            // fresh for the course.
            final[i] = row.Moves is { } moves && HallRacers.Fits(pack, s, moves, Rules)
                ? pre.Equip(pack, moves)
                : pre with
                {
                    Moves = MovePicker.Pick(pack, s, course, pre, Rng.Derive(seed, 300 + (ulong)i), Rules),
                };
        }
        return setup with { Entries = final };
    }

    /// <summary>
    /// The field's bar budget: the racers' mean bar total, capped at 3500.
    /// </summary>
    public static int HouseBudget(IEnumerable<RaceEntry> builds)
    {
        var totals = builds.Select(b => b.Stats.Speed + b.Stats.Stamina + b.Stats.Power + b.Stats.Guts + b.Stats.Focus).ToArray();
        // An empty field budgets the full 3500. Otherwise the budget is the rounded mean of the
        // five bar totals, capped at 3500.
        return totals.Length == 0 ? 3500 : Math.Min(3500, (int)Math.Round(totals.Average()));
    }

    /// <summary>
    /// Lengths between two racers at the line: the gap in time at the second's
    /// speed as the first finishes, over <see cref="LengthMetres"/>.
    /// </summary>
    public static double Lengths(RaceResult result, int a, int b)
    {
        // The racers' order does not matter; on a time tie the gap is zero.
        int front = result.FinishTimes[a] <= result.FinishTimes[b] ? a : b;
        int behind = front == a ? b : a;
        double w = result.FinishTimes[front].ToDouble(), s = result.FinishTimes[behind].ToDouble();
        if (s <= w) return 0;
        // The first frame at or after the leader's finish gives the trailer's speed, at 20 ticks
        // per second. A leader at 61.23 looks at tick 1225.
        int tick = (int)Math.Ceiling(w * RaceSimulator.TicksPerSecond);
        var f = result.Frames.FirstOrDefault(f => f.Tick >= tick);
        double speed = f is not null && behind < f.Racers.Length ? f.Racers[behind].Speed.ToDouble() : 0;
        // With no usable frame speed, the trailer's average speed over the whole course stands in.
        if (speed <= 0) speed = result.Course.Segments.Sum(s => s.Length) / s;
        // For example, 0.4 seconds at 15 m/s is 6 metres, which over a 5-metre length gives 1.2
        // lengths.
        return (s - w) * speed / LengthMetres;
    }

    /// <summary>Every margin <see cref="Margin(double)"/> can return, shortest first.</summary>
    public static readonly string[] Margins = [.. new[] { "nose", "head", "neck", "half" }
        .Concat(Enumerable.Range(1, MostLengths).Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)))
        .Append("far")];

    /// <summary>The margin key for a gap in lengths.</summary>
    public static string Margin(double lengths) => lengths switch
    {
        < .1 => "nose",
        < .25 => "head",
        < .45 => "neck",
        < .75 => "half",
        < 9.5 => Math.Round(lengths, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => "far",
    };

    public static string Margin(RaceResult result, int a, int b) => Margin(Lengths(result, a, b));

    public static string Phrase(string margin) => margin switch
    {
        "nose" => CareerText.Get("friend-race.margin.nose"),
        "head" => CareerText.Get("friend-race.margin.head"),
        "neck" => CareerText.Get("friend-race.margin.neck"),
        "half" => CareerText.Get("friend-race.margin.half"),
        _ when int.TryParse(margin, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n) =>
            CareerText.Format("friend-race.margin.lengths", n),
        _ => CareerText.Get("friend-race.margin.far"),
    };

    /// <summary>
    /// A lower number counts as winning; equal numbers read as a loss.
    /// </summary>
    public static string Line(int mine, int theirs, string margin)
        => mine < theirs ? CareerText.Format("friend-race.won", ("margin", Phrase(margin)))
                         : CareerText.Format("friend-race.lost", ("margin", Phrase(margin)));
}
