using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>Tall one-off structures and their fittings.</summary>
public static class Towers
{
    /// <summary>A flagpole rising <paramref name="size"/> from <paramref name="at"/>, a pennant in
    /// <paramref name="role"/> flying from its top half toward +X.</summary>
    public static void Flag(ArtMesh m, Vector3 at, float size, string role)
    {
        Vector3 top = at + Vector3.UnitY * size;
        Shapes.Beam(m.Surf("metal"), at, top, 0.06f, 0.06f, 0.5f, Vector3.UnitZ);
        Vector3 hi = top - Vector3.UnitY * 0.05f, lo = top - Vector3.UnitY * (size * 0.45f),
            tip = (hi + lo) / 2 + Vector3.UnitX * (size * 0.6f);
        // Both windings, so the pennant shows from either side.
        Shapes.Facet(m.Surf(role), new[] { hi, tip, lo }, 0.6f, wind: 1f);
        Shapes.Facet(m.Surf(role), new[] { hi, lo, tip }, 0.5f, wind: 1f);
    }

    /// <summary>A lighthouse <paramref name="height"/> tall on a footing sunk <paramref name="sink"/>:
    /// a tapering white tower banded in red, a gallery, the lamp room and its cap.</summary>
    public static void Lighthouse(ArtMesh m, Vector3 at, float height, float sink = 0.3f)
    {
        float r = height * 0.11f, body = height * 0.8f;
        Shapes.Box(m.Surf("footing"), at + Vector3.UnitY * (0.2f - sink) / 2, Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ,
            r * 1.4f, (0.2f + sink) / 2, r * 1.4f, 0.5f);
        const int Bands = 5;
        for (int k = 0; k < Bands; k++)
        {
            float y0 = body * k / Bands, y1 = body * (k + 1) / Bands;
            Shapes.Tube(m.Surf(k % 2 == 0 ? "wall_white" : "red"), new[] { at + Vector3.UnitY * y0, at + Vector3.UnitY * y1 },
                new[] { r * (1 - 0.35f * y0 / body), r * (1 - 0.35f * y1 / body) }, 10);
        }
        Vector3 top = at + Vector3.UnitY * body;
        Shapes.Disc(m.Surf("metal"), top, Vector3.UnitY, r, 10);
        Shapes.Tube(m.Surf("glass"), new[] { top, top + Vector3.UnitY * height * 0.1f }, new[] { r * 0.5f, r * 0.5f }, 8);
        Shapes.Tube(m.Surf("roof_red"), new[] { top + Vector3.UnitY * height * 0.1f, at + Vector3.UnitY * height },
            new[] { r * 0.62f, 0.05f }, 8);
    }

    /// <summary>The league hall: a long white block <paramref name="w"/> wide on a footing sunk
    /// <paramref name="sink"/>, a hipped red roof, a row of columns along its front and a domed tower
    /// rising <paramref name="h"/> over its middle.</summary>
    public static void IndigoLeague(ArtMesh m, Vector3 at, float w, float h, float sink = 0.3f)
    {
        float d = w * 0.5f, wallH = h * 0.4f;
        Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;
        Shapes.Box(m.Surf("footing"), at + Y * (0.25f - sink) / 2, X, Y, Z, w / 2 + 0.3f, (0.25f + sink) / 2, d / 2 + 0.3f, 0.5f);
        Shapes.Box(m.Surf("wall_white"), at + Y * (0.25f + wallH / 2), X, Y, Z, w / 2, wallH / 2, d / 2, 0.6f);
        Props.Buildings.HipRoof(m.Surf("roof_red"), at + Y * (0.25f + wallH), w, d, h * 0.15f, 0.5f, d * 0.3f);
        for (int k = 0; k < 6; k++)
            Shapes.Tube(m.Surf("pillar_stone"), new[] { at + new Vector3(-w / 2 + w * (k + 0.5f) / 6, 0.25f, d / 2 + 0.4f),
                at + new Vector3(-w / 2 + w * (k + 0.5f) / 6, 0.25f + wallH, d / 2 + 0.4f) }, new[] { 0.22f, 0.2f }, 8);
        Vector3 tower = at + Y * (0.25f + wallH);
        Shapes.Tube(m.Surf("wall_white"), new[] { tower, tower + Y * (h * 0.75f - wallH) }, new[] { w * 0.12f, w * 0.1f }, 10);
        Shapes.Icosphere(m.Surf("roof_blue"), at + Y * (h * 0.75f), w * 0.11f, 0.6f, sub: 1, squash: 2.2f);
    }
}
