/*
 * Supplies three Part records used by the league hall: uprights around the walls, a curved hip
 * skirt roof, and an inset upper storey with a lantern row. Each reads the Site's centre, width,
 * depth and heights and emits boxes, spheres or a roof through Shapes and Roofs. The skirt's top
 * footprint and the upper block use the same Inset arithmetic, so equal Inset values make them
 * line up.
 */
namespace TorsaTec.Art.Kit;

using System;
using System.Linq;
using System.Numerics;
using TorsaTec.Art.Geometry;

/// <summary>Corner uprights plus one upright at every bay but the door's.</summary>
public sealed record Posts(string Role = "post", float Bay = 1.6f, float Half = 0.1f, float Out = 0.05f, float Tone = 0.45f) : Part
{
    public override void Build(Site s)
    {
        var at = s.C;
        // Posts are centred halfway up the wall, so each one spans Y0 to Y0 + WallH.
        var y = s.Y0 + s.WallH / 2;
        // Corner posts go at the four plan corners and are thickened by Out beyond Half.
        foreach (var sx in new[] { -1, 1 })
        foreach (var sz in new[] { -1, 1 })
            Shapes.Box(s.Surf(Role), new Vector3(at.X + sx * s.W / 2, y, at.Z + sz * s.D / 2), Part.X, Part.Y, Part.Z, Half + Out, s.WallH / 2, Half + Out, Tone);
        // Interior posts split the width into whole bays, with at least one bay. For example, W 8
        // and Bay 1.5 give round(5.33) = 5 bays, with posts at -2.4, -0.8, 0.8 and 2.4 from the
        // centre.
        var bays = Math.Max(1, (int)MathF.Round(s.W / Bay));
        for (var i = 1; i < bays; i++)
        {
            var cx = at.X - s.W / 2 + s.W * i / bays;
            // A NaN DoorX means there is no door. With a door at 0, DoorW 1.2 and Half 0.16, the
            // clearance is 0.86, so the posts at ±0.8 are skipped and only those at ±2.4 remain.
            if (!float.IsNaN(s.DoorX) && MathF.Abs(cx - s.DoorX) < s.DoorW / 2 + Half + 0.1f) continue;
            Shapes.Box(s.Surf(Role), new Vector3(cx, y, s.At.Z + Out / 2), Part.X, Part.Y, Part.Z, Half, s.WallH / 2, Out, Tone);
        }
    }
}

/// <summary>A curved hip skirt roof around an inset upper body.</summary>
public sealed record Skirt(string Role = "roof", float Rise = 0.55f, float Overhang = 0.7f,
    float Inset = 0.7f, float Upturn = 0.3f) : Part
{
    public override void Build(Site s)
    {
        // The site's own roof role replaces the default only while Role is left as roof; any other
        // Role is used as given.
        var surf = Role == "roof" && s.Roof != null ? s.Surf(s.Roof) : s.Surf(Role);
        Roofs.CurvedHip(surf, new Vector3(s.C.X, s.Top, s.C.Z), s.W, s.D, rise: Rise, overhang: Overhang,
            ridgeInset: 0, upturn: Upturn, sag: 0.08f, topW: s.W - 2 * Inset, topD: s.D - 2 * Inset);
    }
}

/// <summary>A second storey: an inset block set on the lower eave, a beam band at its top and a row of lantern balls along the front.</summary>
public sealed record UpperStorey(string Role = "wall", float Inset = 0.7f, float Height = 0.8f,
    string Beam = "post", string Lantern = "lantern") : Part
{
    public override void Build(Site s)
    {
        var at = s.C;
        var hw = s.W / 2 - Inset;
        var hd = s.D / 2 - Inset;
        // The block stands on s.Top and is Inset narrower on each side, so W 8 with Inset 1.1
        // gives a half-width of 2.9.
        Shapes.Box(s.Surf(Role), new Vector3(at.X, s.Top + Height / 2, at.Z), Part.X, Part.Y, Part.Z, hw, Height / 2, hd, 0.55f);
        Shapes.Box(s.Surf(Beam), new Vector3(at.X, s.Top + Height - 0.08f, at.Z), Part.X, Part.Y, Part.Z, hw + 0.05f, 0.08f, hd + 0.05f, 0.45f);
        // The lantern count is the front width divided by 0.9, truncated, with a minimum of two; a
        // width of 5.8 gives 6. Each ball is centred in its bay at mid height, 0.08 ahead of the
        // front face.
        var bays = Math.Max(2, (int)(2 * hw / 0.9f));
        for (var i = 0; i < bays; i++)
        {
            var bulb = new Vector3(at.X - hw + 2 * hw * (i + 0.5f) / bays, s.Top + Height * 0.5f, at.Z + hd + 0.08f);
            Shapes.Icosphere(s.Surf(Lantern), bulb, 0.17f, mat: 1.1f);
        }
    }
}
