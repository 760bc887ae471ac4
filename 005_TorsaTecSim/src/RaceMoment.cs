namespace TorsaTec.Sim;

/// <summary>A source-tagged race moment.</summary>
/// <param name="Key">The key this moment concerns.</param>
/// <param name="Tick">The tick of the moment.</param>
/// <param name="Source">Which mechanism produced it.</param>
public sealed record RaceMoment(MomentKey Key, int Tick, string Source, int By);
