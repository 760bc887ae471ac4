namespace TorsaTec.Career;

using TorsaTec.Sim;

/// Identifies a finished race by its seed and racer.
public sealed record CoachKey(ulong Seed, string Racer)
{
    /// <summary>
    /// Both seed and racer must match; a shared seed alone does not identify the race.
    /// </summary>
    public bool Is(HallEntry h) => h.Seed == Seed && h.Racer == Racer;
}
