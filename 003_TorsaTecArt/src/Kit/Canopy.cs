using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>The shelter over a doorway — a flat slab carried on two posts, one either side of the door,
/// both in the one <c>Role</c>.</summary>
public sealed record Canopy(string Role, float Height, Vector3 Half, float Inset,
    float PostX, float PostZ, float PostH, float Post, float Tone = 0.6f, float PostTone = 0.55f) : Part
{
    /// <summary>
    /// Both posts stand PostX either side of the door centre, so the slab and posts stay centred on
    /// the doorway wherever the door sits along the front.
    /// </summary>
    public override void Build(Site s)
    {
        Shapes.Box(s.Surf(Role), new Vector3(s.DoorX, s.Y0 + Height, s.At.Z + Inset), X, Y, Z, Half.X, Half.Y, Half.Z, Tone);
        // Posts run from Y0 to PostH independently of Height; keep PostH near Height less Half.Y
        // or the slab floats or is pierced.
        foreach (var sx in new[] { -PostX, PostX })
            Shapes.Beam(s.Surf(Role), new Vector3(s.DoorX + sx, s.Y0, s.At.Z + PostZ),
                new Vector3(s.DoorX + sx, s.Y0 + PostH, s.At.Z + PostZ), Post, Post, PostTone);
    }
}
