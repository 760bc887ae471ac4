namespace TorsaTec.Career;

/// <summary>
/// The Bond pace as it stood before: the per-session step, the Cheer and
/// the level ladder.
/// </summary>
public sealed record BondPaceBefore(int PerSession, int Cheer, BondLevel[] Levels);
