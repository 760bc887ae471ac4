using System;
using System.Numerics;

namespace TorsaTec.Art.Fields;

/// <summary>3D value noise on an integer lattice, trilinearly interpolated with smoothstep.</summary>
public static class Noise3
{
    /// <summary>Value noise, trilinear with smoothstep, deterministic (world position divided by
    /// <paramref name="cells"/> is the lattice coordinate). Returns [0, 1).</summary>
    public static float At(Vector3 p, float cells = 1, long seed = 0)
    {
        double gx = (double)p.X / cells, gy = (double)p.Y / cells, gz = (double)p.Z / cells;
        double fx = Math.Floor(gx), fy = Math.Floor(gy), fz = Math.Floor(gz);
        // For coordinates in long range, the double → long → int cast keeps the low 32 bits, so
        // lattice indices wrap modulo 2^32.
        int ix = (int)(long)fx, iy = (int)(long)fy, iz = (int)(long)fz;
        float tx = S((float)(gx - fx)), ty = S((float)(gy - fy)), tz = S((float)(gz - fz));
        float v = 0;
        for (int dx = 0; dx < 2; dx++) for (int dy = 0; dy < 2; dy++) for (int dz = 0; dz < 2; dz++)
        {
            // The eight weights sum to 1, so the result stays within the range of the lattice
            // values.
            float w = (dx == 1 ? tx : 1 - tx) * (dy == 1 ? ty : 1 - ty) * (dz == 1 ? tz : 1 - tz);
            v += w * Lattice(ix + dx, iy + dy, iz + dz, seed);
        }
        return v;
    }

    private static float S(float f) => f * f * (3 - 2 * f);   // smoothstep

    /// <summary>SplitMix-style integer hash to [0, 1), defined for any int coordinates.</summary>
    private static float Lattice(int x, int y, int z, long seed)
    {
        ulong z0 = (ulong)(seed * unchecked((long)0x9E37_79B9_7F4A_7C15));
        // (uint) reinterprets negative coordinates and the ulong products wrap, so any int hashes.
        // Mixing after each axis keeps (x,y) and (y,x) apart.
        z0 ^= (uint)x * 0xBF58_476D_1CE4_E5B9; z0 = Mix(z0);
        z0 ^= (uint)y * 0x94D0_49BB_1331_11EB; z0 = Mix(z0);
        z0 ^= (uint)z * 0xD6E8_FEB8_6659_FD93; z0 = Mix(z0);
        // The top 24 bits fit a float mantissa exactly. Scaled by 2^-24, the largest value is 1 -
        // 2^-24, never 1.
        return (float)(z0 >> 40) * (1f / (1 << 24));
    }

    private static ulong Mix(ulong z) { z = (z ^ (z >> 30)) * 0xBF58_476D_1CE4_E5B9; z = (z ^ (z >> 27)) * 0x94D0_49BB_1331_11EB; return z ^ (z >> 31); }
}
