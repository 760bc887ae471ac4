using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>One race day seen two ways (race-day.md): the preview
/// and the result (how it went). Built on the same RaceSetup, so the
/// runners about to run are exactly the ones whose result follows.</summary>
public sealed record RaceDay(CareerAction Action, RaceSetup Setup, RacePreview Preview,
    TurnReport Report, RaceResult Result)
{
    /// <summary>
    /// Race and Reward come from the preview and Placing from the report. After a retry, the
    /// preview stays while the report and result are replaced.
    /// </summary>
    public CalendarRace Race => Preview.Race;
    public int Placing => Report.Placing;
    /// <summary>
    /// This counts the placings of the result, not the preview's runners.
    /// </summary>
    public int Runners => Result.Placings.Length;
    public RaceReward Reward => Preview.Reward(Placing);

    /// <summary>The trainer's pick is always Racers[0].</summary>
    public RacerInfo Racer => Result.Racers[0];

    /// <summary>The champion of this race.</summary>
    public RacerInfo Winner => Result.Racers[Result.Placings[0]];
}

public static class CareerRaceDay
{
    public static RaceDay Play(CareerRun run, CareerAction action)
    {
        // Only race actions with a race key can be previewed and played.
        if (action.Kind != ActionKind.Race || action.RaceKey is null)
            throw new ArgumentException($"'{action}' isn't a race.");

        // The preview and setup are built before the play, from the run's state before the race.
        var preview = run.PreviewRace(action.RaceKey, action.Style, action.Item, action.Moves);
        var setup = run.BuildRaceSetup(action.RaceKey, action.Style, action.Item, action.Moves);
        // Play must come before LastRace is read, so that the result is this race's.
        var report = run.Play(action);

        return new RaceDay(action, setup, preview, report, run.LastRace);
    }

    public static RaceDay Retry(CareerRun run, RaceDay day)
    {
        var report = run.Retry();
        // Retry keeps the original action and preview, replacing only the setup, report and result
        // with the rerun's.
        return day with { Setup = run.LastSetup, Report = report, Result = run.LastRace };
    }
}
