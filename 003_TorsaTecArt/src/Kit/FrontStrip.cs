using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>A thin panel along the front at one level, spanning the full width of the front.</summary>
public sealed record FrontStrip(string Role, Level At, float Half, float Inset, float Depth, float Tone = 0.5f) : Part
{
    /// <summary>One panel at a level, as wide as the front.</summary>
    public override void Build(Site s) => Shapes.Box(s.Surf(Role),
        new Vector3(s.C.X, s.Y(At), s.At.Z + Inset), X, Y, Z, s.W / 2f, Half, Depth, Tone);
}
