namespace TorsaTec.Sim;

/// <summary>
/// The rules by which a signature move becomes an inherited corner skill: the share of its
/// bonuses kept, the longest duration, the cost, the stand-in bonus for a move without one,
/// and the condition used when the move has none.
/// </summary>
public sealed record InheritedSkillRules(int Share = 50, int SecondsMax = 8, int Cost = 160,
    int LiftSpeed = 2, int LiftSeconds = 3, string Fallback = "phase == 2")
{
    public int Share { get; init; } = Share;
    public int SecondsMax { get; init; } = SecondsMax;
    public int Cost { get; init; } = Cost;
    public int LiftSpeed { get; init; } = LiftSpeed;
    public int LiftSeconds { get; init; } = LiftSeconds;
    public string Fallback { get; init; } = Fallback;

    /// <summary>The problems with these rules; empty if they are usable.</summary>
    public IReadOnlyList<string> Check()
    {
        var issues = new List<string>();
        // Through multiplies each bonus by Share and divides by 100, so values past 100 would
        // enlarge the move's bonuses rather than cut them.
        if (Share is < 1 or > 100) issues.Add("inherited.share is a percent (1-100)");
        if (SecondsMax < 1) issues.Add("inherited.secondsMax is 1 or more");
        if (Cost < 1) issues.Add("inherited.cost is 1 or more");
        // A lift of zero would give a move with no bonuses a skill that does nothing.
        if (LiftSpeed < 1 || LiftSeconds < 1) issues.Add("inherited.liftSpeed and liftSeconds are 1 or more");
        return issues;
    }
}
