using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Fields;

namespace TorsaTec.Art.Props;

/// <summary>Low-poly rocks: icosphere cut by random planes, squashed and jittered, roughness
/// rising with height and a moss weight written per vertex.</summary>
public static class Rocks
{
    // Triplanar UV: pick the two axes tangent to the face normal's dominant direction.
    static Vector2 PlanarUv(Vector3 p, Vector3 n)
    {
        float ax = MathF.Abs(n.X), ay = MathF.Abs(n.Y), az = MathF.Abs(n.Z);
        // The projection drops the dominant normal axis. Ties go to X, then Y.
        var (a, b) = ax >= ay && ax >= az ? (p.Y, p.Z) : ay >= az ? (p.X, p.Z) : (p.X, p.Y);
        return new Vector2(a, b) * 24f / 24f;
    }

    /// <summary>
    /// A rock at local XZ (0,0): sphere squashed vertically, stretched radially on one axis,
    /// jittered along its own noise field, cut by a few random planes, pushed down so it settles.
    /// </summary>
    public static void Rock(Surface s, long seed = 1, float size = 1f, float squash = 0.7f,
                            (int, int)? cuts = null, float moss = 0.5f, int sub = 1,
                            Vector3 at = default, float sink = 0.12f, float stretch = 1f,
                            float roofFlat = 0f, float? yaw = null)
    {
        var (cutsMin, cutsMax) = cuts ?? (5, 9);
        var rng = new Rng(seed);
        var (v0, t0) = Shapes.Ico(sub);
        // Y radius is size*squash. For size 1 and squash 0.7 the rock is about 1.4 tall before
        // cuts.
        var r = new Vector3(size * stretch * rng.Uniform(0.9, 1.1), size * squash, size * rng.Uniform(0.8, 1));
        // The noise offset comes from the seed, so different seeds sample different regions of the
        // field. The seed % 997 keeps the float offset bounded.
        var shift = new Vector3(seed % 997 * 7.1f);
        // jittered sphere
        var P = v0.Select(x => x * r * (1 + 0.22f * (Noise3.At(x * 3 + shift, 1, seed) - 0.5f))).ToArray();
        // cuts: planes with upward-leaning random normals, each shaving off what lies beyond it
        for (int k = rng.Int(cutsMin, cutsMax); k > 0; k--)
        {
            // Forcing Y to at least 0.15 leans every cut plane upward, so cuts shave tops and
            // sides rather than undersides.
            var n = rng.Normal3(1); n.Y = MathF.Abs(n.Y) * 0.9f + 0.15f; n = Shapes.Norm(n);
            // The support distance of the ellipsoid along n is scaled by 0.55 to 0.8, so each
            // plane cuts into the shape. Points beyond d are projected onto the plane.
            float d = Vector3.Dot(Vector3.Abs(r * n), Vector3.One) * rng.Uniform(0.55, 0.8);
            for (int i = 0; i < P.Length; i++)
            {
                float over = MathF.Max(0, Vector3.Dot(P[i], n) - d);
                P[i] -= over * n;
            }
        }
        // shave a few peaks just inside the furthest point along a vertex's direction
        for (int k = rng.Int(3, 6); k > 0; k--)
        {
            var n = Shapes.Norm(P[rng.Int(0, P.Length)] + rng.Normal3(0.1));
            // 0.86 to 0.94 of the max extent trims only the tip along that vertex's direction.
            var d = P.Max(p => Vector3.Dot(p, n)) * rng.Uniform(0.86, 0.94);
            for (int i = 0; i < P.Length; i++)
            {
                float over = MathF.Max(0, Vector3.Dot(P[i], n) - d);
                P[i] -= over * n;
            }
        }
        float baseY = P.Min(p => p.Y);
        // The bed line is 0.35 of the nominal height above the lowest point. Vertices below it are
        // clamped flat onto it.
        float topY = baseY + size * squash * 0.35f;
        // roofFlat shaves that share of the rock above the bed line flat, as the bed is clamped.
        float peak = P.Max(p => p.Y), roofY = peak - roofFlat * (peak - topY);
        // one random spin about Y, or the yaw given
        float wr = yaw ?? rng.Uniform(0, 2 * Math.PI);
        float cw = MathF.Cos(wr), sw = MathF.Sin(wr);
        for (int i = 0; i < P.Length; i++)
        {
            var p = P[i];
            // After the clamp, the bed sits `sink*size` below at.Y, so the rock looks embedded.
            // Example: size 1, sink 0.12 gives a bed at -0.12.
            p.Y = Math.Clamp(p.Y, topY, MathF.Max(topY, roofY)) - topY - sink * size;               // everything below the bed line flattens into the floor
            p = new Vector3(p.X * cw + p.Z * sw, p.Y, -p.X * sw + p.Z * cw) + at;
            P[i] = p;
        }
        // Normals point out from 0.3 of the height rather than the bed, which rounds the shading.
        var ctr = at + new Vector3(0, size * squash * 0.3f, 0);
        foreach (var (i, j, k) in t0)
        {
            var a = P[i]; var b = P[j]; var cc = P[k];
            // drop facets buried entirely below the ground
            if (MathF.Max(a.Y, MathF.Max(b.Y, cc.Y)) < at.Y - 0.02f) continue;
            var fn = Shapes.Norm(Vector3.Cross(b - a, cc - a));
            var fc = (a + b + cc) / 3;
            // The 0.05 floor avoids a divide by zero when size*squash is near 0.
            var above = Math.Clamp((fc.Y - at.Y) / MathF.Max(size * squash * 1.1f, 0.05f), 0f, 1f);
            var roughn = 0.26f + 0.34f * above + 0.10f * (Noise3.At(fc * 1.7f, 1, seed + 5) - 0.5f);
            Shapes.Facet(s, new[] { a, b, cc }, roughn,
                         x => Shapes.Norm(x - ctr), k: 0.94f,
                         uvs: new[] { a, b, cc }.Select(p => PlanarUv(p, fn)).ToArray());
            if (moss <= 0f) continue;
            for (int h = 0; h < 3; h++)
            {
                var pt = (h == 0 ? a : h == 1 ? b : cc);
                float py = Shapes.Norm(pt - ctr).Y;
                // This relies on Facet having just appended exactly three vertices, so s.Mat[^3..]
                // belong to a, b, cc. Upward-facing points (normal Y above 0.55) get moss.
                s.Mat[^(3 - h)] = Math.Clamp((py - 0.55f) * 2.5f + (Noise3.At(pt * 1.4f + shift, 1, seed + 3) - 0.5f) * 2.2f + (moss - 0.5f), 0f, 1f);
            }
        }
    }

    /// <summary>Stalagmite/spire: a ringed taper, wider at the base, closing to an apex.
    /// Angular jitter keeps it from reading as a cone.</summary>
    public static void Spire(Surface s, Rng rng, Vector3 at, float height, float radius)
    {
        float w0 = rng.Uniform(0, 2 * Math.PI);
        var lean = new Vector3(rng.Normal(0, 0.08), 0, rng.Normal(0, 0.08));   // tiny lean
        var ringsV = new Vector3[5, 6];
        for (int ring = 0; ring < 5; ring++)
        {
            float t = ring / 4f;
            // Radius tapers to 0.2 of the base at the top ring (t=1).
            float r = radius * (1 - t * 0.8f);
            // The base ring drops 0.12*radius below the ground so the foot is buried.
            var c = at + new Vector3(0, height * t - (ring == 0 ? 0.12f * radius : 0), 0)
                  + lean * height * t;
            for (int i = 0; i < 6; i++)
            {
                float a = w0 + i * 2 * MathF.PI / 6 + rng.Uniform(-0.2, 0.2);
                ringsV[ring, i] = c + new Vector3(MathF.Cos(a), 0, MathF.Sin(a))
                                       * r * rng.Uniform(0.85, 1.15);
            }
        }
        // The apex is at 1.1x height, and the lean is extended the same way so it stays in line
        // with the rings.
        var apex = at + new Vector3(0, height * 1.1f, 0) + lean * height * 1.1f;
        var axis = at + new Vector3(0, height * 0.4f, 0);
        Vector3 outward(Vector3 p)
        {
            // out from a point on the axis, the vertical part damped so the sides face mostly sideways
            var n = Shapes.Norm(new Vector3(p.X - axis.X, (p.Y - axis.Y) * 0.25f, p.Z - axis.Z));
            return n;
        }
        for (int ring = 0; ring < 4; ring++)
            for (int i = 0; i < 6; i++)
            {
                int j = (i + 1) % 6;
                var a = ringsV[ring, i];
                var b = ringsV[ring, j];
                var d = ringsV[ring + 1, j];
                var cc3 = ringsV[ring + 1, i];
                // The b, a order sets facet winding outward.
                var q = new[] { b, a, cc3, d };
                // Roughness rises with ring height and alternates by column for a faceted read.
                float rough = 0.28f + 0.30f * (ring + 0.5f) / 4f + 0.06f * (i % 2);
                Shapes.Facet(s, q, rough, outward, k: 0.70f,
                             uvs: q.Select(p => new Vector2(p.X + p.Z, -p.Y) * 24f / 24f).ToArray());
            }
        // cap: facets converging on the apex
        for (int i = 0; i < 6; i++)
        {
            var q = new[] { ringsV[4, (i + 1) % 6], ringsV[4, i], apex };
            Shapes.Facet(s, q, 0.62f, outward, k: 0.70f,
                         uvs: q.Select(p => new Vector2(p.X + p.Z, -p.Y) * 24f / 24f).ToArray());
        }
    }

    /// <summary>Pebble / fallen chip: a smaller squat rock with few cuts and no moss.</summary>
    public static void Pebble(Surface s, Rng rng, Vector3 at, float size)
        => Rock(s, seed: rng.Int(0, 1 << 30), size: size, squash: rng.Uniform(0.45, 0.7),
                cuts: (2, 4), moss: 0, sub: 1, at: at, sink: 0.1f);
}
