using Godot;
using System;
using System.Collections.Generic;

namespace TorsaTec.Game;

internal static class StagePixels
{
    /// <summary>
    /// Size of one art texel in screen units; Pen, Grid and every texel-count conversion in this
    /// file divide by it.
    /// </summary>
    public const int Texel = 3;

    /// <summary>
    /// With pixel-art on, the pen works in Texel-sized cells and snaps; otherwise it draws at one
    /// unit per cell with no snapping.
    /// </summary>
    public static PixelPen Pen(CanvasItem canvas, Vector2 corner = default) =>
        PixelCanvas.On ? new(canvas, Texel, corner, true) : new(canvas, 1, corner, false);

    /// <summary>
    /// The same canvas and corner with snapping off, for shapes that must keep their exact outline
    /// on a pixel-art stage.
    /// </summary>
    public static PixelPen Flat(this PixelPen pen) =>
        new(pen.Canvas, pen.Texel, pen.Corner, false);

    /// A continuous phase, snapped to the grid when pixel-art is on.
    public static float Step(double t) => PixelCanvas.Step((float)t);

    /// One authored position snapped to the native texel.
    public static float Grid(float units) =>
        PixelCanvas.On ? Mathf.Round(units / Texel) * Texel : units;

    /// <summary>
    /// Snaps each axis on its own, so a point can move by up to half a texel in both X and Y.
    /// </summary>
    public static Vector2 Grid(Vector2 at) => new(Grid(at.X), Grid(at.Y));

    /// A length in art units as a whole number of native texels (never zero).
    public static int Px(this PixelPen pen, float units) =>
        Math.Max(1, Mathf.RoundToInt(units / pen.Texel));

    /// Many small filled cells read as one curve instead of a dotted line.
    public static void Stroke(this PixelPen pen, Vector2 from, Vector2 to,
        Color color, float width)
    {
        // Width in whole texels, at least 1; with Texel 3, a width of 7 rounds to 2 cells and a
        // width of 10 rounds to 3.
        var cells = pen.Px(width);
        // Below three cells a quad would scan-convert to ragged rows, and a zero-length segment
        // has no direction to normalize.
        if (cells < 3 || from.IsEqualApprox(to))
        {
            // A thin stroke or a dot goes to PixelPen.Line, which snaps to the
            // grid for itself.
            pen.Line(from, to, color, cells);
            return;
        }
        // A chunky stroke is filled as the quad it was drawn to be; a whole
        // number of texels across is what keeps it a line.
        var dir = (to - from).Normalized();
        // Half the snapped width, not the requested one, so the quad is exactly cells texels
        // across.
        var half = dir.Orthogonal() * (cells * pen.Texel / 2f);
        pen.Poly([from + half, to + half, to - half, from - half], color);
    }

    public static void Strokes(this PixelPen pen, IReadOnlyList<Vector2> points,
        Color color, float width, bool closed = false)
    {
        // Fewer than two points draw nothing; each segment is stroked on its own, so joints are
        // not mitred.
        for (var i = 0; i + 1 < points.Count; i++)
            pen.Stroke(points[i], points[i + 1], color, width);
        // A closing edge is skipped for two points, which would only retrace the single segment.
        if (closed && points.Count > 2)
            pen.Stroke(points[^1], points[0], color, width);
    }

    public static void Frame(this PixelPen pen, Rect2 rect, Color color, float width) =>
        pen.Strokes([
            rect.Position, new Vector2(rect.End.X, rect.Position.Y),
            rect.End, new Vector2(rect.Position.X, rect.End.Y)
        ], color, width, closed: true);

    /// A filled outline in art units, scan-converted over whole cells so its every
    /// edge keeps the stage's texel grid.
    public static void Poly(this PixelPen pen, IReadOnlyList<Vector2> points, Color color)
    {
        var n = points.Count;
        // Fully transparent or degenerate outlines are skipped before any allocation.
        if (n < 3 || color.A <= 0f) return;
        var o = new Vector2[n];
        float top = float.MaxValue, bottom = float.MinValue;
        for (var i = 0; i < n; i++)
        {
            // Points are moved into cell space relative to the pen's corner, so cell (0,0) sits on
            // Corner.
            o[i] = (points[i] - pen.Corner) / pen.Texel;
            top = Math.Min(top, o[i].Y);
            bottom = Math.Max(bottom, o[i].Y);
        }
        var cross = new List<float>(8);
        // Only rows whose centre line can lie within the outline's vertical extent are scanned.
        for (var y = Mathf.FloorToInt(top); y < Mathf.CeilToInt(bottom); y++)
        {
            // A cell is solid when its middle is inside.
            float mid = y + .5f;
            cross.Clear();
            for (var i = 0; i < n; i++)
            {
                var a = o[i]; var b = o[(i + 1) % n];
                // The half-open test counts a vertex on the scan line once rather than twice,
                // keeping crossings paired; it also never divides by a zero-height edge.
                if (a.Y <= mid != b.Y <= mid)
                    cross.Add(a.X + (mid - a.Y) * (b.X - a.X) / (b.Y - a.Y));
            }
            cross.Sort();
            // A sliver between two crossings that share one middled cell would
            // round to an empty span; it is solid somewhere, so it keeps that cell.
            for (var i = 0; i + 1 < cross.Count; i += 2)
            {
                // Cells whose centres lie between the two crossings; a span narrower than one cell
                // can give right < left.
                int left = Mathf.CeilToInt(cross[i] - .5f),
                    right = Mathf.FloorToInt(cross[i + 1] - .5f);
                // Slivers at most .3 cells wide are dropped, so near-tangent edges do not leave
                // single stray cells.
                if (right < left && cross[i + 1] - cross[i] > .3f)
                    left = right = Mathf.FloorToInt((cross[i] + cross[i + 1]) / 2);
                pen.Row(left, y, right - left + 1, color);
            }
        }
    }

    public static void Arch(this PixelPen pen, Vector2 centre, float radius,
        float width, float rise, Color color)
    {
        var c = (centre - pen.Corner) / pen.Texel;
        // Inner edge sits a whole number of texels inside the outer one, so the ring width stays
        // constant.
        float outer = radius / pen.Texel, inner = outer - pen.Px(width);
        // Rows run from the top of the circle down to rise × radius above the centre; with rise 0
        // the upper half is drawn.
        for (var row = Mathf.FloorToInt(c.Y - outer);
            row < Mathf.CeilToInt(c.Y - outer * rise); row++)
        {
            float dy = c.Y - (row + .5f);
            // Rows whose centres fall outside the arch band are skipped.
            if (dy > outer || dy < outer * rise) continue;
            float half = Mathf.Sqrt(outer * outer - dy * dy),
                gap = dy < inner ? Mathf.Sqrt(inner * inner - dy * dy) : 0;
            int l = Mathf.FloorToInt(c.X - half + .5f),
                r = Mathf.CeilToInt(c.X + half - .5f),
                gl = Mathf.CeilToInt(c.X - gap - .5f),
                gr = Mathf.FloorToInt(c.X + gap + .5f);
            // Rows with no hollow, above the inner circle or where the hollow rounds shut, are
            // drawn solid.
            if (gap <= 0 || gr <= gl) { pen.Row(l, row, r - l, color); continue; }
            // Every hollow row keeps at least one cell of wall on each side.
            gl = Math.Max(gl, l + 1); gr = Math.Min(gr, r - 1);
            pen.Row(l, row, gl - l, color);
            pen.Row(gr, row, r - gr, color);
        }
    }

    /// A smooth arc as many short cells rather than a dotted ellipse outline.
    public static void Arc(this PixelPen pen, Vector2 centre, float radius,
        float from, float to, Color color, float width)
    {
        // About one segment per two texels of arc length, never fewer than three; an arc 30 units
        // long on Texel 3 gives 5.
        var segments = Math.Max(3,
            (int)(Math.Abs(to - from) * radius / (2 * pen.Texel)));
        var points = new Vector2[segments + 1];
        for (var i = 0; i <= segments; i++)
        {
            var angle = Mathf.Lerp(from, to, i / (float)segments);
            points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }
        pen.Strokes(points, color, width);
    }

    /// A shooting star: a bright nose trailing off into a long faint tail,
    /// built from texels so the grid's edges stay intact.
    public static void Streak(this PixelPen pen, Vector2 head,
        float length, float thick, Color color)
    {
        var cell = pen.Cell(head);
        var run = pen.Px(length);
        var depth = pen.Px(thick);
        // The nose takes three fifths of the run; a 10-cell run splits 6 bright and 4 faint.
        var bright = run * 3 / 5;
        for (var row = 0; row < depth; row++)
        {
            pen.Row(cell.X, cell.Y + row, bright,
                new Color(color, Math.Min(1f, color.A * 1.4f)));
            pen.Row(cell.X + bright, cell.Y + row, run - bright,
                new Color(color, color.A * .55f));
        }
    }

    /// A spark to star against the sky: a plus whose arms thin out, not
    /// a solid cross.
    public static void Twinkle(this PixelPen pen, Vector2 at, float arm, Color color)
    {
        var c = pen.Cell(at);
        int half = Math.Max(1, Mathf.RoundToInt(arm / pen.Texel));
        // The waist is the arm distance where the broad core gives way to thin arms, about a fifth
        // of the arm and never below half a cell.
        float waist = Math.Max(.5f, half * .22f);
        for (var d = -half; d <= half; d++)
        {
            float reach = Math.Abs(d);
            // The wider of two profiles: a fat core that shrinks to nothing at the waist, and a
            // narrow taper out to the tip.
            float span = Math.Max(
                reach <= waist ? half * (1 - reach / waist) : 0,
                waist * (1 - reach / half));
            int w = Mathf.FloorToInt(span + .5f);
            // Odd widths only, so each row stays centred on the spark's column.
            pen.Row(c.X - w, c.Y + d, 2 * w + 1, color);
        }
    }

    public static void Tear(this PixelPen pen, Vector2 at, float size, Color color)
    {
        // A disc with a triangle rising above it; the point reaches 1.4 × size above the centre.
        pen.Disc(at, size * .6f, color);
        pen.Poly([at + new Vector2(-size * .5f, -size * .3f),
            at + new Vector2(0, -size * 1.4f),
            at + new Vector2(size * .5f, -size * .3f)], color);
    }

    /// An elongated leaf in any direction, snapped to whichever octant it points
    /// — whatever angle it falls from, it lands on a solid staircase rather
    /// than a stretched diagonal.
    public static void Leaf(this PixelPen pen, Vector2 at, float angle,
        float length, float girth, Color color)
    {
        if (pen.Texel < 2)
        {
            // Below the grid the polygon carries the angle in full.
            var axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * length;
            // The flare is perpendicular to the axis at girth length; the guard avoids dividing by
            // a zero length.
            var flare = new Vector2(-axis.Y, axis.X) * (girth / Math.Max(.01f, length));
            pen.Poly([at - axis, at + flare, at + axis, at - flare], color);
            return;
        }
        // Rounds the angle to the nearest multiple of 45 degrees.
        var snap = Mathf.Round(angle / (Mathf.Pi / 4)) * (Mathf.Pi / 4);
        var along = new Vector2(Mathf.Cos(snap), Mathf.Sin(snap));
        // The minimums keep a tiny leaf at least one cell rather than empty.
        float reach = Math.Max(.6f, length / pen.Texel),
            across = Math.Max(.35f, girth / pen.Texel);
        var centre = pen.Cell(at);
        int bound = Mathf.CeilToInt(reach);
        for (var j = -bound; j <= bound; j++)
        {
            int lo = int.MaxValue, hi = int.MinValue;
            for (var i = -bound; i <= bound; i++)
            {
                float along2 = (i * along.X + j * along.Y) / reach,
                    across2 = (j * along.X - i * along.Y) / across;
                // A cell is kept when it lies inside the ellipse that runs along the snapped axis.
                if (along2 * along2 + across2 * across2 > 1) continue;
                lo = Math.Min(lo, i);
                hi = Math.Max(hi, i);
            }
            // Each row is filled solid from its leftmost to its rightmost kept cell, so the
            // staircase has no holes.
            if (hi >= lo) pen.Row(centre.X + lo, centre.Y + j, hi - lo + 1, color);
        }
    }

    public static readonly Vector2 Corner = new(-8f, 0f);

    /// A loose fragment, laid along whichever quarter its angle falls in; a
    /// broken one loses a stepped corner.
    public static void Chip(this PixelPen pen, Vector2 at, float w, float h,
        float angle, Color color, bool broken = false)
    {
        if (pen.Texel < 2)
        {
            var axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var across = new Vector2(-axis.Y, axis.X);
            pen.Poly([at - axis * w / 2 - across * h / 2, at + axis * w / 2 - across * h / 2,
                at + axis * w / 2 + across * h / 2, at - axis * w / 2 + across * h / 2], color);
            return;
        }
        // A fragment lies horizontally when its angle is nearer the X axis, and w and h swap for
        // vertical ones.
        var horizontal = Mathf.Abs(Mathf.Cos(angle)) >= Mathf.Abs(Mathf.Sin(angle));
        int cw = pen.Px(horizontal ? w : h), ch = pen.Px(horizontal ? h : w);
        var origin = pen.Cell(at) - new Vector2I((cw - 1) / 2, (ch - 1) / 2);
        // Quadrant 0 to 3 of the angle, wrapped so that negative angles land in range.
        var quarter = Mathf.PosMod(Mathf.FloorToInt(angle / Mathf.Pi * 2), 4);
        // A broken chip loses a stair-stepped corner that reaches up to half its shorter side.
        int kink = broken ? Math.Min(cw, ch) / 2 : 0;
        for (var j = 0; j < ch; j++)
        {
            // Quadrants 0 and 1 cut the top rows and 2 and 3 the bottom rows; the cut shrinks by
            // one cell per row.
            int lead = Math.Max(0, kink - (quarter < 2 ? j : ch - 1 - j));
            // Quadrants 0 and 3 take the cut from the left end, the others from the right end.
            bool sideways = quarter == 0 || quarter == 3;
            pen.Row(origin.X + (sideways ? lead : 0), origin.Y + j,
                cw - lead, color);
        }
    }
}
