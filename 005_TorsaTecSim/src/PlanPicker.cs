
namespace TorsaTec.Sim;

/// <summary>
/// Picks an entry's race plan: sometimes none at all, otherwise either the plan natural to its running
/// style or that style's counter plan, on a coin flip. Separate seed stream.
/// </summary>
public static class PlanPicker
{
    public static RacePlan Pick(RaceEntry e, Rng rng)
    {
        // The no-plan roll is taken first, so a plan-less entry never makes the coin-flip draw.
        if (rng.Next(5) == 0) return RacePlan.None; // a fifth of the field has no plan at all
        // A style's "natural" plan and its counter.
        (RacePlan natural, RacePlan counter) = e.Style switch
        {
            RunningStyle.FrontRunner => (RacePlan.PushPace, RacePlan.HugRail),
            RunningStyle.PaceChaser => (RacePlan.StalkRival, RacePlan.HugRail),
            RunningStyle.LateSurger => (RacePlan.SaveForSpurt, RacePlan.StalkRival),
            _ => (RacePlan.SaveForSpurt, RacePlan.GoWide),
        };
        // Front runners and pace chasers share HugRail as their counter. Late surgers and closers
        // share SaveForSpurt as their natural plan.
        return rng.Next(2) == 0 ? natural : counter;
    }
}
