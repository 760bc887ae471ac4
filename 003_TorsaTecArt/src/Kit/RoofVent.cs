using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>A metal ventilator box on the roof, offset across the width by a fraction of it, at a given level.</summary>
public sealed record RoofVent(float OfWidth, Level At, float Half, float Tone = .5f) : Part
{
    public override void Build(Site s)
    {
        var c = s.C; var at = new Vector3(c.X + s.W * OfWidth, s.Y(At), c.Z);
        Shapes.Box(s.Surf("metal"), at, X, Y, Z, Half, Half, Half, Tone);
    }
}

/// <summary>A PokéBall emblem centred on the front wall.</summary>
public sealed record PokeBallMark(float OfWall, float R = .62f, float Out = .1f) : Part
{
    public override void Build(Site s)
    {
        var p = new Vector3(s.C.X, s.Y0 + s.WallH * OfWall, s.At.Z + Out);
        // The two half fans split at pi into a red half and a paint half.
        Props.Buildings.Fan(s.Surf("red"), p, R, 0, 3.1415927f, 8, .55f);
        Props.Buildings.Fan(s.Surf("paint"), p, R, 3.1415927f, 6.2831855f, 8, .6f);
        Shapes.Box(s.Surf("door"), p + Z * .01f, X, Y, Z, R, .07f, .01f, .02f);
        // Each layer steps .01 further out in Z so the later ones draw over the earlier ones.
        Props.Buildings.Fan(s.Surf("door"), p + Z * .02f, .2f, 0, 6.2831855f, 8, .02f);
        Props.Buildings.Fan(s.Surf("paint"), p + Z * .03f, .13f, 0, 6.2831855f, 8, .7f);
    }
}

/// <summary>A row of windows from a start offset, stepping along the wall; windows come from the style.</summary>
public sealed record WindowRow(Level At, float Start, float Step, float EndMargin,
    float Span = 0, float CentreOff = 0, float DoorClear = 0, bool FromDoor = false) : Part
{
    public override void Build(Site s)
    {
        float yy = s.Y(At), l = s.C.X - s.W / 2, r = s.C.X + s.W / 2;
        // FromDoor starts the row just past the door's right edge instead of the wall's left end,
        // so Start is measured from there.
        float pos = FromDoor ? s.DoorX + s.DoorW / 2 + Start : l + Start;
        // a row across the front (x along the wall)
        for (float u = pos; u + Span < r - EndMargin; u += Step)
        {
            // Skips any window whose span overlaps the band DoorClear either side of DoorX; a zero
            // DoorClear turns the check off.
            if (DoorClear > 0 && u + Span > s.DoorX - DoorClear && u < s.DoorX + DoorClear) continue;
            // The .03 lifts the window off the front face; CentreOff shifts it within its own
            // span.
            s.Style.Window(s, new Vector3(u + CentreOff, yy, s.At.Z + .03f), X);
        }
    }
}

/// <summary>Front windows in pairs, mirrored either side of the centre.</summary>
public sealed record WindowPairs(Level At, float Start, float Step, float EndMargin) : Part
{
    public override void Build(Site s)
    {
        float yy = s.Y(At);
        // Each step places a mirrored pair, so d is a distance from the centre; with Start 1, Step
        // 2, W 10, EndMargin 1 the pairs sit at ±1 and ±3.
        for (float d = Start; d < s.W / 2 - EndMargin; d += Step)
            foreach (int sign in new[] { -1, 1 })
                s.Style.Window(s, new Vector3(s.C.X + sign * d, yy, s.At.Z + .03f), X);
    }
}

/// <summary>A window on each end wall.</summary>
public sealed record EndWindows(Level At) : Part
{
    public override void Build(Site s)
    {
        var c = s.C; float yy = s.Y(At);
        foreach (int sign in new[] { -1, 1 })
            s.Style.Window(s, new Vector3(c.X + sign * (s.W / 2 + .03f), yy, c.Z), sign < 0 ? Z : -Z);
    }
}

/// <summary>A front window inset from each corner, plus a window on each end wall.</summary>
public sealed record CornerWindows(Level At, float Inset) : Part
{
    public override void Build(Site s)
    {
        var c = s.C; float yy = s.Y(At);
        foreach (int sign in new[] { -1, 1 })
        {
            s.Style.Window(s, new Vector3(c.X + sign * (s.W / 2 - Inset), yy, s.At.Z + .03f), X);
            s.Style.Window(s, new Vector3(c.X + sign * (s.W / 2 + .03f), yy, c.Z), sign < 0 ? Z : -Z);
        }
    }
}
