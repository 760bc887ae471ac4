using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>Which guide sections and tips a run's current situation calls for.</summary>
public static class GuideFacts
{
    /// <summary>Failure chance, in percent, from which a training option counts as risky.</summary>
    public const int TiredAt = 10;

    /// <summary>The guide's sections in priority order: the first one due is the one offered.</summary>
    public static readonly IReadOnlyList<string> Order = new[]
    {
        "training", "race-day", "energy", "catch", "goal", "condition", "rainbow", "tired",
        "place-level", "moves", "shop", "mood", "partner", "book",
    };

    /// <summary>The sections the run has reached: training always, catching when a wild spot is on offer,
    /// moves once the team has learned one, and the shop once there are skill points or skills.</summary>
    public static IReadOnlyList<string> Reached(CareerRun run, TurnPreview? preview)
    {
        var keys = new List<string>();
        // A finished run reaches no sections, not even training.
        if (run.IsOver) return keys;
        keys.Add("training");
        if (preview?.Wild is not null) keys.Add("catch");
        if (LearnedAMove(run)) keys.Add("moves");
        if (run.State.SkillPoints > 0 || run.State.Skills.Length > 0) keys.Add("shop");
        return keys;
    }

    /// <summary>Whether the team has learned more moves than the career starts with.</summary>
    public static bool LearnedAMove(CareerRun run) =>
        run.LearnsMoves && run.LearnedMoves.Count > run.Content.MoveRules.Start;

    /// <summary>The most-visited place that has earned a level, ties to the lowest index; -1 when no place has.</summary>
    public static int LeveledPlace(CareerRun run)
    {
        var probe = -1;
        for (var i = 0; i < run.State.FacilityUses.Length; i++)
        {
            // Places below one level's worth of uses are skipped, so -1 comes back when none has
            // reached it.
            if (run.State.FacilityUses[i] < run.Content.Rules.FacilityLevels.Every) continue;
            // Strictly greater keeps the earlier index on a tie, so the lowest index wins among
            // equally visited places.
            if (probe < 0 || run.State.FacilityUses[i] > run.State.FacilityUses[probe]) probe = i;
        }
        return probe;
    }

    /// <summary>The level a place's uses have earned it, capped the way every place is capped.</summary>
    public static int PlaceLevelOf(CareerRun run, int index)
    {
        var rule = run.Content.Rules.FacilityLevels;
        // Levels start at 1 and rise once per full step of uses; with Every 4 and Max 5, 9 uses
        // give 1 + 2 = 3 and 20 uses give 1 + 5 = 6, capped to 5.
        return Math.Min(rule.Max, 1 + run.State.FacilityUses[index] / rule.Every);
    }

    /// <summary>The tips the current turn calls for, judged from the options on offer and the run's state.</summary>
    public static IReadOnlyList<string> Tips(CareerRun run, TurnPreview? preview)
    {
        var keys = new List<string>();
        // Without a preview there are no options to judge, so no tips are given.
        if (run.IsOver || preview is null) return keys;
        var turn = run.State.Turn;
        if (preview.Options.Any(o => o.Action.Kind == ActionKind.Race && o.Race?.Race.TakesTurn == true)) keys.Add("race-day");
        if (turn >= 2) keys.Add("energy");
        if (run.NextGoal is { } goal && goal.Turn == turn) keys.Add("goal");
        if (preview.Options.Any(o => o.Action.Kind == ActionKind.Center)) keys.Add("condition");
        if (Restful(o => o.BondMultiplier > 100)) keys.Add("rainbow");
        if (Restful(o => o.FailPercent >= TiredAt)) keys.Add("tired");
        if (LeveledPlace(run) >= 0) keys.Add("place-level");
        if (run.State.Mood != Mood.Good) keys.Add("mood");
        if (turn >= 3 && preview.Layout.Any(s => s.Facility is not null)) keys.Add("partner");
        if (turn >= 4) keys.Add("book");
        return keys;

        // Only training options count for the rainbow and tired tips; preview is known non-null
        // here because of the early return.
        bool Restful(Func<OptionPreview, bool> test) =>
            preview!.Options.Any(o => o.Action.Kind == ActionKind.Train && test(o));
    }

    /// <summary>The first section in <see cref="Order"/> that is due, either as a reached section or as a tip;
    /// null when none is.</summary>
    public static string? AtCamp(GuideProgress p, int finished, CareerRun run, TurnPreview? preview)
    {
        var reached = Reached(run, preview).Where(k => p.Due(k, finished)).ToHashSet();
        var fresh = Tips(run, preview).Where(k => p.TipDue(k, finished)).ToHashSet();
        // Reached sections and tips are judged separately but share one priority order, so a due
        // tip can still outrank a due section listed later.
        return Order.FirstOrDefault(k => reached.Contains(k) || fresh.Contains(k));
    }
}
