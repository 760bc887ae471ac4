using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>A sloped fabric awning ribbon mounted to the +Z wall face at
/// <see cref="Level"/> <paramref name="At"/>, spanning the room width less
/// <paramref name="Margin"/> on each side and projecting
/// <paramref name="Out"/> (default 0.9m) forward.</summary>
public sealed record Awning(Level At, float Out = 0.9f, float Drop = 0.4f,
    float Margin = 0.15f, string Role = "awning") : Part
{
    /// <summary>Builds the awning as a sloped ribbon plus a thin valance
    /// along its lip.</summary>
    public override void Build(Site s)
    {
        float y = s.Y(At), halfW = s.W / 2 - Margin;
        var surf = s.Surf(Role);
        // Set 0.02 in front of the wall face to avoid z-fighting with it.
        var back0 = new Vector3(s.C.X - halfW, y, s.At.Z + 0.02f);
        var back1 = new Vector3(s.C.X + halfW, y, s.At.Z + 0.02f);
        var lip1 = new Vector3(s.C.X + halfW, y - Drop, s.At.Z + Out);
        var lip0 = new Vector3(s.C.X - halfW, y - Drop, s.At.Z + Out);
        // slant is the true length of the sloped edge, so texture V is not stretched by the drop;
        // with Out 0.9 and Drop 0.4 it is about 0.985.
        float span = 2 * halfW, slant = MathF.Sqrt(Out * Out + Drop * Drop);
        Shapes.Facet(surf, [back0, lip0, lip1, back1], 0.6f, null, 0.55f,
            uvs: [new(0, 0), new(0, slant), new(span, slant), new(span, 0)],
            mat: 0.5f);
        // Under-edge a little darker, grounding it against the wall.
        Shapes.Box(surf, new Vector3(s.C.X, y - Drop - 0.12f, s.At.Z + Out), X, Y, Z,
            halfW, 0.12f, 0.02f, 0.55f, mat: 0.5f);
    }
}
