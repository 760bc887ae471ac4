/*
 * Two Part records add outdoor dressing to a Site. Logs places four upright log tubes just outside
 * the corners and one horizontal log across the front near the top. Porthole places a disc with a
 * ring of twelve beam segments on the front face. Both size themselves from the site's centre,
 * width, depth and top, and get surfaces by role name.
 */
namespace TorsaTec.Art.Kit;

using System.Numerics;

using Geometry;

/// <summary>Log posts at the corners and a log across the front top.</summary>
public sealed record Logs(string Role = "log", float R = 0.15f, float Out = 0.06f) : Part
{
    public override void Build(Site s)
    {
        var c = s.C;
        // Posts run from 0.05 below the site's Y0 to 0.1 above its top, and taper to 92% of R at
        // the upper end.
        var y0 = s.Y0 - 0.05f;
        var y1 = s.Top + 0.1f;
        foreach (var sx in new[] { -1, 1 })
            foreach (var sz in new[] { -1, 1 })
            {
                // The offset is half the width or depth plus Out, pulled inward by 0.4·R. With
                // W=4, Out=0.06 and R=0.15, the X offset is ±(2 + 0.06 − 0.06) = ±2.0.
                var base_ = new Vector3(c.X + (sx * ((s.W / 2f) + Out - (R * 0.4f))), 0f, c.Z + (sz * ((s.D / 2f) + Out - (R * 0.4f))));
                Shapes.Tube(s.Surf(Role), [base_ + (Y * y0), base_ + (Y * y1)], [R, R * 0.92f], 7,
                    _ => 0.5f, 0);
            }
        var f = s.At.Z + Out;
        // The crosspiece sits 0.6·R below the top, on the front plane moved forward by Out, and
        // reaches Out past each side.
        Shapes.Tube(s.Surf(Role), [new Vector3(c.X - (s.W / 2f) - Out, s.Top - (R * 0.6f), f), new Vector3(c.X + (s.W / 2f) + Out, s.Top - (R * 0.6f), f)],
            [R * 0.85f, R * 0.85f], 7, _ => 0.55f, 0);
    }
}

/// <summary>A round window on the front, at the given level.</summary>
public sealed record Porthole(Level At, float OfWidth, float R = 0.36f, string Ring = "trim") : Part
{
    public override void Build(Site s)
    {
        // With OfWidth=0.25 and W=4, the centre shifts +1.0 in X. It sits at the level's height
        // and 0.02 in front of the front face.
        var c = new Vector3(s.C.X + (s.W * OfWidth), s.Y(At), s.At.Z + 0.02f);
        // Interior disc
        Shapes.Disc(s.Surf("frame"), c, Z, R, 12, 0.5f);
        // Ring
        for (var k = 0; k < 12; k++)
        {
            var p = Pt(k, R + 0.05f);
            var q = Pt(k + 1, R + 0.05f);
            Shapes.Beam(s.Surf(Ring), p, q, 0.13f, 0.1f, 0.5f, up: Z, tv: 0.04f);
        }

        return;

        // Pt places step k of 12 on a circle of radius r in the XY plane, pushed 0.04 forward
        // along Z. k=12 gives the same point as k=0, so the last segment closes the ring.
        Vector3 Pt(int k, float r) => c + (Z * 0.04f) + (((X * MathF.Cos(MathF.Tau * k / 12)) + (Y * MathF.Sin(MathF.Tau * k / 12))) * r);
    }
}
