using System;
using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>A row of windows along the front, breaking round the door gap. Records the window columns in <see cref="Site.Columns"/>.</summary>
public sealed record WindowsAround(Level At, float Spacing = 2.3f, float Margin = 1.0f, float DoorGap = 0.85f, float Span = 1.2f) : Part
{
    public override void Build(Site s)
    {
        float y = s.Y(At);
        float x1 = s.C.X - s.W / 2 + Margin, x2 = s.C.X + s.W / 2 - Margin;
        // DoorX is NaN when there is no door, and then the front is one unbroken run.
        var runs = float.IsNaN(s.DoorX)
            ? new[] { (x1, x2) }
            : new[] { (x1, s.DoorX - s.DoorW / 2 - DoorGap), (s.DoorX + s.DoorW / 2 + DoorGap, x2) };
        // Columns is rebuilt here, so a later WindowsAbove sees only this row; it must run after
        // this part.
        s.Columns.Clear();
        foreach (var (a, b) in runs)
        {
            float len = b - a;
            // Skips a run too short for most of one window, so a narrow strip beside the door
            // stays blank.
            if (len < Span * 0.8f) continue;
            // Fits as many windows as Spacing allows between the outer centres, at least one.
            // Example: len 6, Span 1.2, Spacing 2.3 gives (4.8/2.3)+1 = 3.
            int n = Math.Max(1, (int)((len - Span) / Spacing) + 1);
            for (int i = 0; i < n; i++)
            {
                // With one window it sits mid-run; otherwise the first and last window edges meet
                // the run ends. Example: a=0, b=6, Span=1.2, n=3 gives x = 0.6, 3.0, 5.4.
                float x = n == 1 ? (a + b) / 2 : a + Span / 2 + (len - Span) * i / (n - 1);
                // Windows sit 0.03 in front of the wall face so they do not clash with it.
                s.Style.Window(s, new Vector3(x, y, s.At.Z + 0.03f), X);
                s.Columns.Add(x);
            }
        }
    }
}

/// <summary>Windows at another level, over the columns laid out by <see cref="WindowsAround"/>.</summary>
/// <param name="OverDoor">Also one over the door.</param>
public sealed record WindowsAbove(Level At, bool OverDoor = true) : Part
{
    public override void Build(Site s)
    {
        float y = s.Y(At);
        foreach (float x in s.Columns) s.Style.Window(s, new Vector3(x, y, s.At.Z + 0.03f), X);
        // Skipped when no door was placed, since DoorX is then NaN.
        if (OverDoor && !float.IsNaN(s.DoorX)) s.Style.Window(s, new Vector3(s.DoorX, y, s.At.Z + 0.03f), X);
    }
}

/// <summary>A pair in the end walls at each level.</summary>
/// <param name="Back">Set back from the centre, as a fraction of <see cref="Site.D"/> rather than metres.</param>
public sealed record EndWindowsAt(Level[] At, float Back = 0) : Part
{
    public override void Build(Site s)
    {
        var c = s.C;
        foreach (var lv in At)
            foreach (int side in new[] { -1, 1 })
                s.Style.Window(s, new Vector3(c.X + side * (s.W / 2 + 0.03f), s.Y(lv), c.Z - s.D * Back), side < 0 ? Z : -Z);
    }
}

/// <summary>True gable over the body, eaves overhung, ridge along the depth. The two gable ends are wall, with trim rims and vents.</summary>
public sealed record GableRoof(string Role = "roof", float RiseK = 1f, float Overhang = 0.45f, float Ends = 0.35f, bool Vents = true) : Part
{
    public override void Build(Site s)
    {
        Surface roof = Role == "roof" && s.Roof is not null ? s.Surf(s.Roof) : s.Surf(Role);
        float r = s.Rise * RiseK;
        Roofs.SideGable(roof, s.Surf("wall"), s.Surf("trim"), new Vector3(s.C.X, s.Top, s.C.Z), s.W, s.D, r, Overhang, Ends);

        if (!Vents) return;
        foreach (int side in new[] { -1, 1 })
        {
            var n = side * X;
            var c = new Vector3(s.C.X + side * (s.W / 2 + 0.02f), s.Top + r * 0.4f, s.C.Z);
            // Vent radii scale with the rise but are capped, so steep roofs keep small vents.
            Shapes.Disc(s.Surf("trim"), c, n, MathF.Min(0.38f, r * 0.22f));
            Shapes.Disc(s.Surf("frame"), c + n * 0.02f, n, MathF.Min(0.28f, r * 0.16f), 10, 0.5f, 0.5f);
        }
    }
}

/// <summary>Brick chimney stack against one end wall, rising above the ridge, with a cap and a dark flue.</summary>
public sealed record EndChimney(int Side = 1, float Back = 0.15f, float Half = 0.38f) : Part
{
    public override void Build(Site s)
    {
        Surface bk = s.Surf("brick");
        // Half * 0.6 pushes the stack partly out past the end wall.
        float x = s.C.X + Side * (s.W / 2 + Half * 0.6f), z = s.C.Z - s.D * Back;
        float top = s.Top + s.Rise + 0.7f;
        var box = (Vector3 c, float hw, float h, float k) => Shapes.Box(bk, c, X, Y, Z, hw, h, hw + 0.1f, k);
        // The stack runs from 0.1 below the base up to top, so its centre and half-height are the
        // midpoint and half that span.
        box(new Vector3(x, (s.At.Y - 0.1f + top) / 2, z), Half, (top - s.At.Y + 0.1f) / 2, 0.5f);
        box(new Vector3(x, top + 0.07f, z), Half + 0.08f, 0.09f, 0.6f);
        // The thin dark slab just above the cap reads as the flue opening.
        Shapes.Box(s.Surf("shade"), new Vector3(x, top + 0.17f, z), X, Y, Z, Half - 0.12f, 0.02f, Half - 0.02f, 0.1f);
    }
}
