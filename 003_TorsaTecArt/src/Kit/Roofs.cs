/*
 * Three Part records build on top of a Site. SweepRoof lays a cushioned roof through Roofs.Cushion
 * and stacks a rim slab and a glass block at its centre. FlatRoof lays a slab with a low fascia
 * along each edge. Radome puts a squashed icosphere on a tube pedestal beside a metal mast with
 * two crossbars. Each one sizes itself from the site's width, depth and top.
 */
namespace TorsaTec.Art.Kit;

using System.Numerics;

using Geometry;

/// <summary>A swept-up roof with a glass band.</summary>
public sealed record SweepRoof(string Role = "roof", float Thick = 0.75f, float Overhang = 0.3f,
    float Round = 1.1f, float OfWidth = 0.42f, string Glass = "glass_blue", string Rim = "paint") : Part
{
    public override void Build(Site s)
    {
        // The default role "roof" is replaced by the site's Roof surface name when that is set.
        // Any other role, or a null Roof, uses Role as given.
        var surf = Role == "roof" && s.Roof is not null ? s.Surf(s.Roof) : s.Surf(Role);
        var at = new Vector3(s.C.X, s.Top, s.C.Z);
        Roofs.Cushion(surf, s.Surf(Rim), at, s.W, s.D, Thick, Overhang, Round, 0.3f);
        // With W=4 and OfWidth=0.42, the glass half-width is 0.84.
        var gw = s.W * OfWidth / 2;
        // Half-depth is 28% of depth, capped at 1.2, so D=6 gives 1.2 rather than 1.68.
        var gd = MathF.Min(s.D * 0.28f, 1.2f);
        var gy = s.Top + Thick + 0.18f;
        // The rim slab sits just under gy and is 0.1 larger than the glass on each horizontal
        // side, so it shows as a border.
        Shapes.Box(s.Surf(Rim), new Vector3(s.C.X, gy - 0.08f, s.C.Z), X, Y, Z, gw + 0.1f, 0.1f, gd + 0.1f, 0.65f);
        Shapes.Box(s.Surf(Glass), new Vector3(s.C.X, gy + 0.16f, s.C.Z), X, Y, Z, gw, 0.16f, gd, 0.6f);
    }
}

/// <summary>A flat roof with a fascia lip.</summary>
public sealed record FlatRoof(string Role = "footing", float Thick = 0.3f, float Overhang = 0.2f, string Parapet = "paint") : Part
{
    public override void Build(Site s)
    {
        // The centre is raised by half the thickness so the underside rests on the top. Box takes
        // half-extents, as the W/2 + Overhang term shows.
        var at = new Vector3(s.C.X, s.Top + (Thick / 2), s.C.Z);
        Shapes.Box(s.Surf(Role), at, X, Y, Z, s.W / 2 + Overhang, Thick / 2, s.D / 2 + Overhang, 0.55f);
        // Parapet fascia on all four edges
        var py = s.Top + Thick + 0.12f;
        // Front and back strips are inset by their own 0.06 half-thickness, so their outer faces
        // line up with the slab's overhanging edge.
        foreach (var sz in new[] { -1, 1 })
            Shapes.Box(s.Surf(Parapet), new Vector3(at.X, py, at.Z + (sz * (s.D / 2 + Overhang - 0.06f))),
                X, Y, Z, s.W / 2 + Overhang, 0.12f, 0.06f, 0.65f);
        // Side strips span the full depth plus overhang, so they overlap the front and back strips
        // at the corners.
        foreach (var sx in new[] { -1, 1 })
            Shapes.Box(s.Surf(Parapet), new Vector3(at.X + (sx * (s.W / 2 + Overhang - 0.06f)), py, at.Z),
                X, Y, Z, 0.06f, 0.12f, s.D / 2 + Overhang, 0.6f);
    }
}

/// <summary>A rooftop globe on a pedestal beside a metal mast.</summary>
public sealed record Radome(float OfWidth = 0.22f, float R = 0.9f, float Thick = 0.3f) : Part
{
    public override void Build(Site s)
    {
        // The dome goes on the +X side by OfWidth·W and 10% of the depth back, raised by Thick
        // above the top.
        var at = new Vector3(s.C.X + (s.W * OfWidth), s.Top + Thick, s.C.Z - (s.D * 0.1f));
        // Pedestal
        Shapes.Tube(s.Surf("paint"), [at, at + (Y * 0.4f)], [R * 0.7f, R * 0.7f], 10, _ => 0.5f, 0);
        // Dome
        Shapes.Icosphere(s.Surf("paint"), at + (Y * (0.4f + (R * 0.35f))), R, 0.62f, sub: 1, squash: 0.85f);
        // Mast
        var m = new Vector3(s.C.X - (s.W * OfWidth), s.Top + Thick, s.C.Z - (s.D * 0.2f));
        // The mast mirrors the dome to −X and sits 20% of the depth back.
        Shapes.Beam(s.Surf("metal"), m, m + (Y * 2.2f), 0.08f, 0.08f, 0.5f, up: Z, tv: 0.04f);
        // Crossbars at heights 1.4 and 1.9 on the 2.2-tall mast reach 0.4 each way along X.
        foreach (var yy in new[] { 1.4f, 1.9f })
            Shapes.Beam(s.Surf("metal"), m + (Y * yy) - (X * 0.4f), m + (Y * yy) + (X * 0.4f), 0.05f, 0.05f, 0.5f);
    }
}
