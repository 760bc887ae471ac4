using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>One line the rival may be drawn from: the rival's name and its first form.</summary>
public sealed record RivalPick(string Name, string Species);

/// <summary>A point on the rival's level curve.</summary>
public sealed record RivalLevel(int Turn, int Level);

/// <summary>A named regular of the scenario: its line, its lead at each step, the distances it runs, its stat leans and extra moves.</summary>
public sealed record RegularPick(string Name, string Species, int[] Lead, string[]? Distances = null,
    Dictionary<string, int>? Lean = null, int Moves = 0, RegularGrowth Growth = RegularGrowth.Tougher);

/// <summary>
/// scenario.json's rival: the pool a rival line is drawn from, the turns it grows a step, its lead
/// over the field at each step, its level curve, and the regulars who race beside it.
/// </summary>
public sealed record RivalRules(
    RivalPick[] Pool,
    int[] Grows,
    int[] Lead,
    RivalLevel[] Levels,
    string? Odds = null,
    int Savvy = 0,
    int SitOut = 0,
    int[]? OfYou = null,
    int Pace = 0,
    int PaceMost = 0,
    RegularPick[]? Regulars = null,
    bool Top = false)
{
    /// <summary>The stat keys a lean names, in stat order.</summary>
    public static readonly string[] StatKeys = ["speed", "stamina", "power", "guts", "focus"];

    /// <summary>The step in force on a turn: one for each growth turn reached.</summary>
    public int StepAt(int turn) => Grows.Count(g => g > 0 && g <= turn);

    public int LeadAt(int turn) => At(Lead, turn) ?? 100;

    public int LeadAt(RegularPick pick, int turn) => At(pick.Lead, turn) ?? 100;

    /// <summary>The rival's share of your total at a turn's step; null when none is set.</summary>
    public int? OfYouAt(int turn) => At(OfYou, turn);

    /// <summary>The level on the curve's last point at or before the turn (its first point before that).</summary>
    public int LevelAt(int turn) => (Levels.LastOrDefault(l => l.Turn <= turn) ?? Levels.FirstOrDefault())?.Level ?? 1;

    /// <summary>The rival sits out the goals of its first SitOut turns.</summary>
    public bool SitsOut(CalendarRace race) => race.Turn <= SitOut;

    private int? At(int[]? steps, int turn) => steps is { Length: > 0 } s ? s[Math.Min(StepAt(turn), s.Length - 1)] : null;
}
