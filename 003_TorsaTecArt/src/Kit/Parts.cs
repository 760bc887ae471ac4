using System;
using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

//── Porch — raised deck, slim square posts + railing + decking stairs ──
//Street-facing side is +Z by convention (the look's doors put the entry
//door there, so the porch sits in front of it); DoorX, when present,
//shifts the steps off-axis.
public sealed record Porch(float Depth = 1.5f, float Margin = 0.35f, float Height = 2.75f) : Part
{
    public override void Build(Site s)
    {
        var root = s.Roof != null ? s.Surf(s.Roof) : s.Surf("roof");
        var trim = s.Surf("trim");
        float x0 = s.C.X - s.W / 2 + Margin, x1 = s.C.X + s.W / 2 - Margin; // post/deck span
        float z0 = s.At.Z, z1 = z0 + Depth;                                  // outer edge +Z
        float y0 = s.Y0;

        // Deck slab — raised half a step clear of the ground.
        Shapes.Box(s.Surf("deck"), new Vector3((x0 + x1) / 2, s.At.Y + 0.125f, (z0 + z1) / 2),
            X, Y, Z,
            (x1 - x0) / 2 + 0.1f, 0.165f, Depth / 2, 0.55f);

        // Slim railing posts in a line along the outer edge, tops tied into a rail.
        int nP = Math.Max(2, (int)MathF.Round((x1 - x0) / 2.2f) + 1);
        float railTop = y0 + Height - 0.4f;
        // Capped at s.Top - 0.1 so the shed roof stays tucked under the main eaves even when
        // Height is large.
        float roofTop = MathF.Min(s.Top - 0.1f, y0 + Height + 0.35f);
        for (int i = 0; i < nP; i++)
        {
            // Posts are inset 0.12 from each end and spread evenly; nP is at least 2, so nP - 1 is
            // never zero. Example: span 4.4 gives round(2)+1 = 3 posts at x0+0.12, the centre, and
            // x1-0.12.
            float px = x0 + 0.12f + (x1 - x0 - 0.24f) * i / (nP - 1);
            Shapes.Box(trim, new Vector3(px, (y0 + railTop) / 2, z1 - 0.12f),
                X, Y, Z, 0.09f, (railTop - y0) / 2, 0.09f, 0.55f);
        }
        Shapes.Box(trim, new Vector3((x0 + x1) / 2, railTop + 0.06f, z1 - 0.12f),
            X, Y, Z, (x1 - x0) / 2, 0.08f, 0.1f, 0.5f);

        // Shed roof: slopes away from the building (low edge at +Z), tucked just
        // under the eaves; muted (Tone 0.56) so it doesn't fight the main gable.
        float ovr = 0.3f, rw = x1 - x0 + 0.3f;
        // Slant length of the shed roof, the hypotenuse of horizontal run (Depth plus overhang)
        // and drop (roofTop minus railTop); it sets the V extent of the facet UVs so texture scale
        // matches real length.
        float sl = MathF.Sqrt((Depth + ovr) * (Depth + ovr) + (roofTop - railTop) * (roofTop - railTop));
        var a = new Vector3(x0 - 0.15f, roofTop, z0);
        var b = new Vector3(x1 + 0.15f, roofTop, z0);
        var c = new Vector3(x1 + 0.15f, railTop - 0.06f, z1 + ovr);
        var d = new Vector3(x0 - 0.15f, railTop - 0.06f, z1 + ovr);
        // Vertices d, c, b, a run from the low outer edge to the high wall edge; the UV list pairs
        // with them in that order, so the low edge maps to V = sl.
        Shapes.Facet(root, new[] { d, c, b, a }, 0.56f, null, 0.55f,
            new[] { new Vector2(-rw / 2, sl), new Vector2(rw / 2, sl), new Vector2(rw / 2, 0), new Vector2(-rw / 2, 0) });
        Shapes.Beam(root, d - Y * 0.05f, c - Y * 0.05f, 0.1f, 0.14f, 0.15f); // fascia

        // Decking steps down at right angles to the door; planters by the bottom edge.
        bool leftSide = float.IsNaN(s.DoorX) || s.DoorX > s.C.X;
        // Steps centre between the near span end and the door's side, so they come down beside the
        // door rather than in front of it.
        float stepX = (leftSide
            ? (x0 + (float.IsNaN(s.DoorX) ? x1 : s.DoorX - s.DoorW)) / 2f
            : (x1 + s.DoorX + s.DoorW) / 2f);
        float planterX = leftSide
            ? ((float.IsNaN(s.DoorX) ? x1 : s.DoorX + s.DoorW / 2) + x1) / 2
            : (x0 + s.DoorX - s.DoorW / 2) / 2;

        Shapes.Box(trim, new Vector3(stepX, y0 + 0.42f, z0 + 0.35f), X, Y, Z, 0.6f, 0.05f, 0.2f, 0.6f);
        foreach (int side in new[] { -1, 1 })
            Shapes.Box(trim, new Vector3(stepX + side * 0.5f, y0 + 0.2f, z0 + 0.35f), X, Y, Z, 0.05f, 0.2f, 0.18f, 0.45f);
        Shapes.Box(trim, new Vector3(stepX, y0 + 0.75f, z0 + 0.14f), X, Y, Z, 0.6f, 0.2f, 0.03f, 0.55f);

        // Post planters: a little brick and the hedge spilling over it.
        if (!float.IsNaN(s.DoorX))
        {
            Shapes.Box(s.Surf("brick"), new Vector3(planterX, y0 + 0.22f, z0 + 0.5f), X, Y, Z, 0.22f, 0.22f, 0.22f, 0.5f);
            Shapes.Icosphere(s.Surf("hedge"), new Vector3(planterX, y0 + 0.70f, z0 + 0.5f), 0.36f, 0.55f, 0f, 1, 0.9f);
        }
    }
}


//── Dormer — tiny gabled window box punched through the roof band ──
//OfWidth is the dormer's centre as a fraction of the footprint width (−0.45…0.45,
//+X = right as the viewer faces the door); the box sits just in front of the gable
//plane where the slope passes through its centre, so the roofline stays continuous.
public sealed record Dormer(float OfWidth = 0f, float Width = 1.5f, float Overhang = 0.45f) : Part
{
    public override void Build(Site s)
    {
        var root = s.Roof != null ? s.Surf(s.Roof) : s.Surf("roof");
        float x = s.C.X + s.W * OfWidth;
        // The back face is buried inside the roof volume, just behind the centre line, so no gap
        // shows behind the dormer.
        float zf = s.C.Z + s.D / 2 - 0.35f, zb = s.C.Z + 0.2f;   // front face / buried back
        float hRun = s.D / 2 + Overhang;
        // Height of the main roof slope where it passes the dormer's front face, treating the
        // slope as falling Rise over the run from centre to overhang edge. Example: D = 6,
        // Overhang = 0.45 gives hRun 3.45 and zf 2.65 past centre, so the ridge sits at Top + Rise
        // * 0.232.
        float ridge = s.Top + s.Rise * (1 - (zf - s.C.Z) / hRun);
        // Visible height is capped at 1.35 and at just over half the roof rise, so shallow roofs
        // get a shorter dormer.
        float visH = MathF.Min(1.35f, s.Rise * 0.55f);

        // Body poking up out of the roof, from the eave line to the gable.
        Shapes.Box(s.Surf("wall"), new Vector3(x, ridge - 0.3f + (visH + 0.3f) / 2, (zf + zb) / 2),
            X, Y, Z, Width / 2, (visH + 0.3f) / 2, (zf - zb) / 2, 0.6f);
        Roofs.FrontGable(root, s.Surf("wall"), s.Surf("trim"),
            new Vector3(x, ridge + visH, (zf + zb) / 2 + 0.1f),
            Width, zf - zb + 0.2f, 0.6f, 0.18f, 0.12f);

        // One window in the face.
        s.Style.Window(s, new Vector3(x, ridge + visH * 0.55f, zf + 0.03f), X);
    }
}


//── CornerBoards — vertical wood strips on every wall corner ("structure and openings") ──
//Four square columns rising the full wall height from the corners, standing proud of the
//walls on both faces. Meant for the wall-material looks (white clapboard, brick, stone,
//shingle, stucco); on timber frames they'd bury the posts it already shows.
public sealed record CornerBoards(string Role = "trim", float Half = 0.12f) : Part
{
    public override void Build(Site s)
    {
        var c = s.C;
        // Each corner box is centred on the footprint corner, so Half makes it stand proud of both
        // adjoining faces by the same amount.
        foreach (int sx in new[] { -1, 1 })
            foreach (int sz in new[] { -1, 1 })
                Shapes.Box(s.Surf(Role),
                    new Vector3(c.X + sx * s.W / 2f, s.Y0 + s.WallH / 2, c.Z + sz * s.D / 2f),
                    X, Y, Z, Half, s.WallH / 2, Half, 0.55f);
    }
}


//── RoofBand — a flat shelf of shingles where the wall meets the sloped roof ──
//Stands in for a horizontal face the source draws under its gables but the facet
//topology can't host (a gable face is `skip`ped, but a gable end is wall, not roof,
//and a sheet folded across both planes collapses flat along the hinge).
public sealed record RoofBand(float Half = 0.32f, float Out = 0.12f, float Tone = 0.5f) : Part
{
    public override void Build(Site s)
    {
        var c = s.C;
        var root = s.Roof != null ? s.Surf(s.Roof) : s.Surf("roof");
        // The band's top is flush with s.Top, and Out pushes it past the walls on all four sides.
        Shapes.Box(root, new Vector3(c.X, s.Top - Half, c.Z),
            X, Y, Z, s.W / 2 + Out, Half, s.D / 2 + Out, Tone);
    }
}
