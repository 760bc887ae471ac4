using System;
using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Props;

/// <summary>Special-area landmark statues — a Ho-Oh, authored detail.</summary>
public static class Statues
{
    private static readonly Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;

    /// <summary>Ho-Oh roosting: a weathered pedestal, a bird body (feet near
    /// <paramref name="at"/>), a crested head, wings swept back and a spiky tail.
    /// <paramref name="size"/> scales the whole thing (2.4 is full size).</summary>
    public static void HoOh(Surface s, Vector3 at, float size = 2.4f)
    {
        // Local unit, so a size of 2.4 gives u = 1 and a size of 1.2 halves every offset and
        // radius below.
        float u = size / 2.4f;                                       // local unit
        // pedestal
        Shapes.Box(s, at + Y * (0.2f * u), X, Y, Z, 0.55f * u, 0.2f * u, 0.55f * u, 0.45f);
        // Upper tier spans 0.4u to 0.7u, starting exactly where the lower tier (0.2u ± 0.2u) ends,
        // so the blocks stack without a gap.
        Shapes.Box(s, at + Y * (0.55f * u), X, Y, Z, 0.42f * u, 0.15f * u, 0.42f * u, 0.55f);
        // body: a long rounded back and chest
        var chest = at + Y * (1.05f * u);
        Shapes.Icosphere(s, chest, 0.34f * u, 0.55f, 0f, 1, 1.25f);
        // neck up + head forward
        var head = chest + new Vector3(0f, 0.45f, 0.18f) * u;
        Shapes.Beam(s, chest + Y * (0.2f * u), head, 0.16f * u, 0.16f * u, 0.6f);
        var beak = head + new Vector3(0f, 0.12f, 0.06f) * u;
        Shapes.Icosphere(s, beak, 0.15f * u, 0.62f, 0f, 0, 1.0f);
        Shapes.Beam(s, beak + Z * (0.1f * u), beak + new Vector3(0f, -0.04f, 0.3f) * u, 0.07f * u, 0.06f * u, 0.5f);
        // crest feathers
        for (int i = 0; i < 3; i++)
            Shapes.Beam(s, beak + Y * (0.08f * u), beak + new Vector3((i - 1) * 0.08f, 0.38f, -0.12f - 0.05f * i) * u, 0.05f * u, 0.04f * u, 0.65f);
        // wings swept back along -Z, each a fan of quills
        foreach (int lr in new[] { -1, 1 })
        {
            var wb = chest + new Vector3(lr * 0.25f, 0.18f, -0.02f) * u;
            for (int q = 0; q < 5; q++)
            {
                // Quill angles run from 0.35 to 1.23 rad, so the fan opens from low and wide to
                // high and steep.
                float a = 0.35f + 0.22f * q;
                var tip = wb + new Vector3(lr * (0.55f + 0.1f * q) * MathF.Cos(a), 0.95f * MathF.Sin(a) + 0.15f, -0.25f - 0.06f * q) * u;
                Shapes.Beam(s, wb, tip, 0.12f * u, 0.05f * u, 0.5f + 0.03f * q, Z);
            }
        }
        // long tail: spike feathers fanned behind
        for (int i = 0; i < 3; i++)
        {
            var hip = chest + new Vector3(0f, -0.1f, -0.25f) * u;
            // Tail tips are placed from the feet, not the chest, so they stay at the same height
            // whatever the body proportions.
            var tip = at + new Vector3((i - 1) * 0.22f, 0.7f, -0.55f) * u;
            Shapes.Beam(s, hip, tip, 0.1f * u, 0.05f * u, 0.48f, Y);
        }
    }
}
