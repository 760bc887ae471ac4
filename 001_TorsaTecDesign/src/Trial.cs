using TorsaTec.Sim;

namespace TorsaTec.Design;

/// <summary>
/// Paired races for the Designer's trials: the same courses, seeds and fields on the content before
/// and after an edit, so the places a change moves are its own and not the draw's.
/// </summary>
public static class Trial
{
    /// <summary>Races one racer against random rivals on <paramref name="before"/> and on
    /// <paramref name="after"/>, the courses taken in turn.</summary>
    public static TrialResult Racer(ContentPack before, ContentPack after, string racer, int races, RaceRules rules,
        IReadOnlyList<string> courses, IProgress<int>? progress, CancellationToken token)
    {
        if (courses.Count == 0) throw new InvalidOperationException("There is no course of that distance to race on.");
        TrialSide was = TrialSide.Empty, now = TrialSide.Empty;
        var byDistance = new Dictionary<DistanceClass, (TrialSide Before, TrialSide After)>();
        var list = new List<TrialRace>();
        for (int i = 0; i < races; i++)
        {
            token.ThrowIfCancellationRequested();
            var course = courses[i % courses.Count];
            var seed = (ulong)(1000 + i);
            // The racer is pinned to the first slot; the rivals come from the seed.
            int Place(ContentPack pack) =>
                Array.IndexOf(RaceSimulator.Run(pack, FieldBuilder.Build(pack, course, seed, speciesKeys: [racer], rules: rules)).Placings, 0) + 1;
            int b = Place(before), a = Place(after);
            was = was.Add(b);
            now = now.Add(a);
            var d = after.GetCourse(course).DistanceClass;
            var (db, da) = byDistance.GetValueOrDefault(d, (TrialSide.Empty, TrialSide.Empty));
            byDistance[d] = (db.Add(b), da.Add(a));
            list.Add(new TrialRace(course, seed, b, a));
            progress?.Report(i + 1);
        }
        var (change, error) = Change(list.Select(r => (double)(r.After - r.Before)).ToList());
        return new TrialResult(racer, was, now, change, error, byDistance, list);
    }

    /// <summary>Races a rule entry, given to the first entrant by <paramref name="plan"/>, on the
    /// saved content and on the edited; counts how often it goes off (its events' source) and where
    /// its holder places.</summary>
    public static EntryTrialResult Entry(ContentPack baseline, ContentPack pack, EntryTrialPlan plan, int races,
        IReadOnlyList<string> courses, IProgress<int>? progress, CancellationToken token)
    {
        if (courses.Count == 0) throw new InvalidOperationException("There is no course of that distance to race on.");
        // Where only some racers can carry the entry, the holder is drawn from them in turn.
        var required = plan.RequiredFrom?.Invoke(pack) ?? plan.Required;
        bool held = plan.Give is not null;
        int firedBefore = 0, firedAfter = 0, usesBefore = 0, usesAfter = 0;
        TrialSide was = TrialSide.Empty, now = TrialSide.Empty;
        var list = new List<EntryTrialRace>();
        for (int i = 0; i < races; i++)
        {
            token.ThrowIfCancellationRequested();
            var course = courses[i % courses.Count];
            var seed = (ulong)(1000 + i);
            IReadOnlyList<string>? pinned = required is { Count: > 0 } ? [required[i % required.Count]] : null;
            RaceResult Race(ContentPack p)
            {
                var setup = FieldBuilder.Build(p, course, seed, speciesKeys: pinned, rules: plan.Rules);
                return RaceSimulator.Run(p, plan.Give is null ? setup : plan.Give(p, setup));
            }
            RaceResult b = Race(baseline), a = Race(pack);
            int Uses(RaceResult r) => r.Events.Count(e => e.Source == plan.Source);
            int PlaceOf(RaceResult r, int lane) => Array.IndexOf(r.Placings, lane) + 1;
            // The holder is the first entrant; without one, every racer it went off for counts.
            IEnumerable<int> Users(RaceResult r) => held ? [0] : r.Events.Where(e => e.Source == plan.Source).Select(e => e.Racer).Distinct();
            foreach (var lane in Users(b)) was = was.Add(PlaceOf(b, lane));
            foreach (var lane in Users(a)) now = now.Add(PlaceOf(a, lane));
            int ub = Uses(b), ua = Uses(a);
            firedBefore += ub > 0 ? 1 : 0;
            firedAfter += ua > 0 ? 1 : 0;
            usesBefore += ub;
            usesAfter += ua;
            list.Add(new EntryTrialRace(course, seed,
                [.. Enumerable.Range(0, b.Racers.Length).Select(l => (l, PlaceOf(b, l), PlaceOf(a, l)))],
                ub, ua, PlaceOf(b, 0), PlaceOf(a, 0)));
            progress?.Report(i + 1);
        }
        var (change, error) = Change(list.Select(r => (double)(r.HolderAfter - r.HolderBefore)).ToList());
        return new EntryTrialResult(plan.Source, races, held, firedBefore, firedAfter, usesBefore, usesAfter,
            was, now, change, error, list);
    }

    /// <summary>The mean of the paired place changes and its standard error.</summary>
    private static (double Mean, double Error) Change(List<double> d)
    {
        if (d.Count == 0) return (0, 0);
        double mean = d.Average();
        double variance = d.Count < 2 ? 0 : d.Sum(x => (x - mean) * (x - mean)) / (d.Count - 1);
        return (mean, Math.Sqrt(variance / d.Count));
    }
}
