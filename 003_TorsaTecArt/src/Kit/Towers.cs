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
}
