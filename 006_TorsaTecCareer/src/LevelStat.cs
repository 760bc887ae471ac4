namespace TorsaTec.Career;

/// <summary>
/// One stat of a wild by level: a point of the table the chase interpolates between.
/// </summary>
public sealed record LevelStat(int Level, int Stat);
