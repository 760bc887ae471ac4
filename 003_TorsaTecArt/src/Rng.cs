using System.Numerics;

namespace TorsaTec.Art;

/// <summary>The art kit's own seeded random numbers (splitmix64): the same seed always gives the
/// same meshes and textures.</summary>
public sealed class Rng(long seed)
{
    private ulong _state = (ulong)seed;

    private ulong Bits()
    {
        ulong z = _state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>Uniform in [0, 1).</summary>
    public double Next() => (Bits() >> 11) * (1.0 / (1UL << 53));

    /// <summary>Uniform in [a, b).</summary>
    public float Uniform(double a, double b) => (float)(a + (b - a) * Next());

    /// <summary>An integer in [lo, hi); hi at or below lo gives lo.</summary>
    public int Int(int lo, int hi) => hi <= lo ? lo : lo + (int)(Bits() % (ulong)(hi - lo));

    /// <summary>Gaussian (Box–Muller).</summary>
    public float Normal(double mean = 0, double sd = 1)
    {
        double u = 1 - Next(), v = Next();
        return (float)(mean + sd * Math.Sqrt(-2 * Math.Log(u)) * Math.Cos(2 * Math.PI * v));
    }

    /// <summary>A vector of three independent Gaussians.</summary>
    public Vector3 Normal3(double sd = 1) => new(Normal(0, sd), Normal(0, sd), Normal(0, sd));

    /// <summary>A uniformly random unit vector.</summary>
    public Vector3 Direction()
    {
        float y = Uniform(-1, 1), a = Uniform(0, 2 * Math.PI), r = MathF.Sqrt(1 - y * y);
        return new(r * MathF.Cos(a), y, r * MathF.Sin(a));
    }

    public T Pick<T>(IReadOnlyList<T> items) => items[Int(0, items.Count)];
}
