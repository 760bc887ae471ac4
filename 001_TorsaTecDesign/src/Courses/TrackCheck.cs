using TorsaTec.Design.Racers;
using TorsaTec.Sim;

namespace TorsaTec.Design.Courses;

/// <summary>
/// The track check: races a course on random fields and on cup fields (the racers whose distance
/// grade suits it), the same seeds every time, and measures the winning time against the course's
/// distance band, how often the leader into the final straight wins, and what each running style
/// takes home.
/// </summary>
public static class TrackCheck
{
    /// <summary>The share of races the leader into the final straight should win, in percent,
    /// unless the track plan names its own as <c>"leaderWins": [min, max]</c>.</summary>
    public static (double Min, double Max) LeaderTarget(ContentWorkspace ws)
    {
        var root = System.Text.Json.Nodes.JsonNode.Parse(ws.ReadOptional(TrackPlan.PlanFile) ?? "{}",
            documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true });
        return root?["leaderWins"] is System.Text.Json.Nodes.JsonArray { Count: 2 } a
            ? (a[0]!.GetValue<double>(), a[1]!.GetValue<double>()) : (30, 60);
    }

    /// <summary>What a style may win in cup fields, as a percent of its share of the entries: a
    /// fair share is 100; the style a course favours may take more.</summary>
    public static (double Lo, double Hi) StyleBand(TrackInfo track, RunningStyle s) =>
        track.Favours == s ? (60, 250) : (25, 200);

    /// <summary>A time as m:ss.s.</summary>
    public static string Clock(double s) => $"{(int)(s / 60)}:{s % 60:00.0}";

    /// <summary>A rough winning time without racing: each section at the simulator's base pace for
    /// its kind (run 15, swim 9, fly 13, climb 6 m/s) plus a good racer's stat term of 9 m/s.</summary>
    public static double EstimatedSeconds(Course c) => c.Segments.Sum(s => s.Length / (9.0 + s.Kind switch
    {
        SegmentKind.Swim => 9,
        SegmentKind.Fly => 13,
        SegmentKind.Climb => 6,
        _ => 15,
    }));

    /// <summary>Races the course <paramref name="races"/> times on random fields and as many on cup
    /// fields; <paramref name="progress"/> hears of each race. <paramref name="speciesKeys"/> pins
    /// racers into every field, as FieldBuilder does.</summary>
    public static CourseReport Run(ContentPack pack, TrackInfo track, Catalog catalog, RaceRules rules, int races,
        (double Min, double Max) leaderTarget, IReadOnlyList<string>? speciesKeys, IProgress<int>? progress,
        CancellationToken token)
    {
        var key = track.Course.Key;
        var distance = Enum.Parse<RacerField>(track.Distance.ToString());
        // Cup fields draw from the racers graded B or better at the course's distance.
        var suited = pack.Species.Where(s => !s.Legendary && RacerFields.Get(s, distance) <= (int)Grade.B)
            .Select(s => s.Key).ToList();
        var open = new List<RaceResult>();
        var cup = new List<RaceResult>();
        for (int i = 0; i < races * 2; i++)
        {
            token.ThrowIfCancellationRequested();
            var seed = (ulong)(1000 + i / 2);
            IReadOnlyList<string>? pinned = speciesKeys;
            if (i % 2 == 1 && suited.Count > 0)
            {
                var rng = new Rng(seed);
                pinned = [.. speciesKeys ?? [], .. Enumerable.Range(0, FieldBuilder.FieldSize).Select(_ => suited[rng.Next(suited.Count)])];
            }
            var result = RaceSimulator.Run(pack, FieldBuilder.Build(pack, key, seed, speciesKeys: pinned, rules: rules));
            (i % 2 == 0 ? open : cup).Add(result);
            progress?.Report(i + 1);
        }

        var all = open.Concat(cup).ToList();
        var times = all.Select(r => r.WinnerTime.ToDouble()).OrderBy(t => t).ToList();
        var band = catalog.TimeBands.TryGetValue(track.Distance, out var b) && b.Length >= 2 ? b : [0, double.MaxValue];
        var styles = Styles(open);
        var cupStyles = Styles(cup);
        var cupMisses = cupStyles.Where(x => StyleBand(track, x.Style) is var (lo, hi) && (x.Relative < lo || x.Relative > hi))
            .Select(x => x.Style).ToList();
        double leader = LeaderWins(open.Concat(cup));
        var report = new CourseReport(track, races, times[times.Count / 2], times[0], times[^1], band[0], band[1],
            TimeShare(open), Enum.Parse<TrackType>(CourseBook.TypeFor(track.Course.Theme) ?? "mixed", true),
            leader, leaderTarget.Min, leaderTarget.Max, styles, LeaderWins(cup), cupStyles, cupMisses,
            Rewards(all, distance), TopWinners(all), []);
        var misses = new List<string>();
        if (!report.InBand) misses.Add("time");
        if (!report.LeaderOk) misses.Add("leader");
        misses.AddRange(cupMisses.Select(s => "style " + s));
        return report with { Misses = misses };
    }

    /// <summary>In percent, how often the racer ahead when the leader first reaches the final
    /// section goes on to win.</summary>
    private static double LeaderWins(IEnumerable<RaceResult> results)
    {
        int n = 0, wins = 0;
        foreach (var r in results)
        {
            var into = Fix.FromInt(r.Course.Segments.Take(r.Course.Segments.Length - 1).Sum(s => s.Length));
            var at = r.Frames.FirstOrDefault(f => f.Racers.Max(x => x.Pos) >= into) ?? r.Frames[^1];
            int leader = Enumerable.Range(0, at.Racers.Length).OrderByDescending(i => at.Racers[i].Pos).ThenBy(i => i).First();
            n++;
            if (r.Placings[0] == leader) wins++;
        }
        return n == 0 ? 0 : 100.0 * wins / n;
    }

    /// <summary>What each running style won, against its share of the entries, in percent.</summary>
    private static List<StyleShare> Styles(List<RaceResult> results)
    {
        int entries = results.Sum(r => r.Racers.Length);
        return Enum.GetValues<RunningStyle>().Select(s =>
        {
            double wins = results.Count == 0 ? 0 : 100.0 * results.Count(r => r.Racers[r.Placings[0]].Entry.Style == s) / results.Count;
            double of = entries == 0 ? 0 : 100.0 * results.Sum(r => r.Racers.Count(x => x.Entry.Style == s)) / entries;
            return new StyleShare(s, wins, of, of == 0 ? 0 : 100 * wins / of);
        }).ToList();
    }

    /// <summary>The share of the winner's race spent in each kind of section.</summary>
    private static Dictionary<SegmentKind, double> TimeShare(List<RaceResult> results)
    {
        var ticks = new Dictionary<SegmentKind, double>();
        foreach (var r in results)
        {
            int w = r.Placings[0];
            var winner = r.Frames.Select(f => f.Racers[w]).TakeWhile(x => x.Pos < Fix.FromInt(r.Course.Length));
            foreach (var x in winner)
            {
                var kind = r.Course.Segments[Math.Clamp((int)x.Segment, 0, r.Course.Segments.Length - 1)].Kind;
                ticks[kind] = ticks.GetValueOrDefault(kind) + 1;
            }
        }
        double total = Math.Max(1, ticks.Values.Sum());
        return ticks.ToDictionary(kv => kv.Key, kv => kv.Value / total);
    }

    /// <summary>Where racers graded B or better at the distance place, against those graded D or
    /// worse; too few of either (under ten) can't tell.</summary>
    private static Reward Rewards(List<RaceResult> results, RacerField distance)
    {
        var good = new List<int>();
        var poor = new List<int>();
        foreach (var r in results)
            for (int place = 0; place < r.Placings.Length; place++)
            {
                int grade = RacerFields.Get(r.Racers[r.Placings[place]].Species, distance);
                if (grade <= (int)Grade.B) good.Add(place + 1);
                else if (grade >= (int)Grade.D) poor.Add(place + 1);
            }
        bool few = good.Count < 10 || poor.Count < 10;
        return new Reward("Good runners", few || good.Count == 0 ? 0 : good.Average(), few || poor.Count == 0 ? 0 : poor.Average(), few);
    }

    /// <summary>The racers who won most, with the style they ran.</summary>
    private static List<(string Horse, string Style, int Wins)> TopWinners(List<RaceResult> results) => results
        .Select(r => r.Racers[r.Placings[0]])
        .GroupBy(x => (x.Species.Name, Style: x.Entry.Style.ToString()))
        .Select(g => (g.Key.Name, g.Key.Style, g.Count()))
        .OrderByDescending(x => x.Item3).ThenBy(x => x.Name).Take(5).ToList();
}
