using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>The plinth under the walls: from <see cref="Site.Sink"/> below the ground up to the
/// footing's top (<see cref="Site.Y0"/>), standing <paramref name="Out"/> proud of the walls.</summary>
public sealed record Footing(float Out = 0.08f, float Tone = 0.45f) : Part
{
    public override void Build(Site s)
    {
        float y0 = s.At.Y - s.Sink;
        Shapes.Box(s.Surf("footing"), new Vector3(s.C.X, (y0 + s.Y0) / 2, s.C.Z),
            X, Y, Z, s.W / 2 + Out, (s.Y0 - y0) / 2, s.D / 2 + Out, Tone);
    }
}

/// <summary>The wall block, from the footing's top to the eaves.</summary>
public sealed record Walls(string Role = "wall", float Tone = 0.55f) : Part
{
    public override void Build(Site s) =>
        Shapes.Box(s.Surf(Role), new Vector3(s.C.X, (s.Y0 + s.Top) / 2, s.C.Z),
            X, Part.Y, Z, s.W / 2, s.WallH / 2, s.D / 2, Tone);
}

/// <summary>A belt round all four walls at <paramref name="Y"/> of the wall height, <paramref name="W"/>
/// half-high and standing <paramref name="Pro"/> proud of them.</summary>
public sealed record Band(string Role = "trim", float Y = 1f, float W = 0.1f, float Pro = 0.08f, float Tone = 0.5f) : Part
{
    public new float Y { get; init; } = Y;

    public override void Build(Site s) =>
        Shapes.Box(s.Surf(Role), new Vector3(s.C.X, s.Y0 + s.WallH * Y - W, s.C.Z),
            X, Part.Y, Z, s.W / 2 + Pro, W, s.D / 2 + Pro, Tone);
}
