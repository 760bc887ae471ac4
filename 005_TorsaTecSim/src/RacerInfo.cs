namespace TorsaTec.Sim;

/// <summary>Everything the sim needs about one racer: its identity, the per-move grades it rolled, its
/// ability and mood, which moves are ready, the grade rolled for a racer-style boost (if any), and the
/// distance grades (null when there is none).</summary>
public sealed record RacerInfo(int Index, Species Species, RaceEntry Entry, MovementGrades Grades, AbilityInfo Ability,
                               Mood Mood, bool[] MoveReady = null, Grade? StyleGrade = null, DistanceGrades Distance = null);
