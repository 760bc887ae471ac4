using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record CareerRetold(
    CareerRun Run,
    IReadOnlyList<TurnReport> Reports,
    IReadOnlyList<EventResult> Answers);

public static class CareerHistory
{
    /// <summary>A whole run retold from its log – the reports the plays
    /// drew and the answers the events drew. A log that doesn't verify
    /// retells nothing.</summary>
    public static CareerRetold Retell(CareerContent content, ContentPack pack, string json)
    {
        // Reports and answers fill in log order as the load's callback replays each recorded
        // choice, and they are thrown away below if the log fails to verify.
        var reports = new List<TurnReport>();
        var answers = new List<EventResult>();
        var replay = CareerRun.Load(content, pack, json,
            (r, choice) =>
            {
                // An event answer is recognised only while that event is pending and one of its
                // choices logs as exactly this string. Otherwise the choice falls through to the
                // retry and play checks.
                if (CareerRun.IsEvent(choice)
                    && r.PendingEvent is { } ev
                    && ev.Choices.FirstOrDefault(c => c.Log == choice) is { } ch)
                {
                    answers.Add(r.ChooseEvent(ch.Index));
                    return;
                }
                if (CareerRun.IsRetry(choice))
                {
                    // A retry with no earlier report is still kept, as the first report, rather
                    // than being dropped.
                    var rerun = r.Retry();
                    // The retry stands in the plays: the race it redid
                    // shows once, over.
                    if (reports.Count > 0) reports[^1] = rerun;
                    else reports.Add(rerun);
                    return;
                }
                // A play that yields no report adds nothing, so reports can be fewer than the
                // plays in the log.
                if (r.Replay(choice) is { } rep) reports.Add(rep);
            });
        // The run comes back either way, but its reports and answers are empty unless the replay
        // verified.
        return replay.Verified
            ? new CareerRetold(replay, reports, answers)
            : new CareerRetold(replay, Array.Empty<TurnReport>(), Array.Empty<EventResult>());
    }

    /// <summary>The run and the reports its log retold.</summary>
    public static (CareerRun Run, IReadOnlyList<TurnReport> Reports) Load(
        CareerContent content, ContentPack pack, string json)
    {
        var retold = Retell(content, pack, json);
        return (retold.Run, retold.Reports);
    }

    /// <summary>A random non-legendary starting species.</summary>
    public static string DefaultSpecies(ContentPack pack, ulong seed)
    {
        // Throws if every species is legendary or the pack has none, since the pool would be
        // empty.
        var pool = pack.Species.Where(s => !s.Legendary).ToList();
        // The same seed always picks the same starter from the same pack order.
        return pool[new Rng(seed).Next(pool.Count)].Key;
    }
}
