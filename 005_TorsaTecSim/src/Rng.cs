/*
 * Seeded splitmix64 generator: each draw adds a fixed increment to the state and scrambles it with
 * Mix, so equal seeds replay equal sequences.
 */
namespace TorsaTec.Sim;

// Deterministic RNG.
public sealed class Rng
{
    private ulong _state;

    public Rng(ulong seed) => _state = seed;

    // Derive an independent stream from (seed, stream id) via splitmix64.
    public static Rng Derive(ulong seed, ulong stream) => new(Mix(seed ^ Mix(stream + 0x632BE59BD9B4E019UL)));

    public ulong NextULong()
    {
        _state += 0x9E3779B97F4A7C15UL;
        return Mix(_state);
    }

    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// Zero or negative bounds throw rather than reaching the modulo.
    /// </summary>
    public int Next(int maxExclusive) => maxExclusive > 0
        ? (int)(NextULong() % (ulong)maxExclusive)
        : throw new ArgumentOutOfRangeException(nameof(maxExclusive));

    /// <summary>
    /// Both ends inclusive: Range(3, 5) calls Next(3), giving 3, 4 or 5.
    /// </summary>
    public int Range(int min, int max) => min + Next(max - min + 1);

    // Uniform Fix in [0, 1).
    public Fix NextFix() => Fix.FromRaw((long)(NextULong() >> 48));

    public bool Chance(Fix probability) => NextFix() < probability;
}
