using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Design.Courses;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

// The whole route from above: you can see where two parts come close and whether they
// cross, so the crossing rule is something you can act on (or deliberately not). Each
// piece of road is coloured by the section it belongs to, so a section reads as what it
// actually is.
public partial class CourseFromAbove : Control
{
    private static readonly Color Edge = new("#1b2433");                    // side of the road / shadow
    /// Within this distance of the road it counts as close (the lane width is 100 m).
    public const float CloseGap = 100f;

    private const float Pad = 18f;

    /// The section being edited, highlighted; -1 none.
    public int Selected { get; private set; } = -1;

    private CourseLayout _layout;
    private IReadOnlyList<Crossing> _crossings = Array.Empty<Crossing>();

    public event Action<int> SectionClicked;

    private int _hover = -1;
    // Both sides of the road on screen, one point per sample.
    private Vector2[] _far = Array.Empty<Vector2>(), _near = Array.Empty<Vector2>();
    // The Shortcut flights on screen.
    private readonly List<Vector2[]> _flights = new();

    // The fit, cached by size.
    private Vector2 _fitFor = Vector2.Zero;
    private float _scale = 1f;
    private float _turn;
    private Vector2 _offset;

    public CourseFromAbove()
    {
        CustomMinimumSize = new Vector2(200, 320);
        MouseFilter = MouseFilterEnum.Stop;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    public void Show(CourseLayout layout, IReadOnlyList<Crossing> crossings, int selected)
    {
        _layout = layout;
        _crossings = crossings;
        Closest = CourseCrossings.Closest(layout);
        Selected = selected;
        _fitFor = Vector2.Zero;   // the layout is new: refit next time we can draw
        QueueRedraw();
    }

    /// The closest approach of two parts of the road, in metres, with the two samples.
    public (float Metres, int I, int J)? Closest { get; private set; }

    // The fit: the turn that lets the route fill the most of the view, then scale + centre.
    // Recomputed with the size, never while drawing — _Draw reads it.
    private Vector2 OnMap(float x, float z) => new Vector2(x, z).Rotated(_turn) * _scale + _offset;

    private void Fit()
    {
        var layout = _layout;
        // Refit only when the size changed or the cached edges no longer match the sample count;
        // Show clears _fitFor so a new layout always refits.
        if (_fitFor == Size && _far.Length == layout.Count) return;
        _fitFor = Size;
        var pts = new List<Vector2>(layout.Count * 2);
        for (int k = 0; k < layout.Count; k++)
        {
                var (xf, zf) = layout.Beside(k, -2.88f);   // beside, the far
                var (xn, zn) = layout.Beside(k, 29.28f);   // and its near side
                pts.Add(new Vector2(xf, zf)); pts.Add(new Vector2(xn, zn));
        }
        var span = new Vector2(layout.X[^1] - layout.X[0], layout.Z[^1] - layout.Z[0]);
        float best = -1, turn = 0;
        // Try 120 turns, three degrees apart; when start and finish are more than a metre apart,
        // only turns that put the finish right of the start are kept.
        for (int s = 0; s < 120; s++)
        {
        var step = s * Mathf.Tau / 120;
        // When the start and finish nearly coincide the direction is meaningless, so every turn is
        // allowed.
        if (span.Length() > 1 && span.Rotated(step).X < 0) continue; // the finish lies right of the start
        var (h1, h4) = Bounds(pts, step);
        // Each extent is floored at 1 so a straight, flat route doesn't divide by zero.
        var fit = Mathf.Min((Size.X - 2 * Pad) / Mathf.Max(h4.X - h1.X, 1),
                            (Size.Y - 2 * Pad) / Mathf.Max(h4.Y - h1.Y, 1));
        // A turn has to fit at least 0.1% better to replace the current best, so near-ties keep
        // the earlier turn and the view doesn't jump between equal fits.
        if (fit > best * 1.001f) { best = fit; turn = step; }
        }
        var (min, max) = Bounds(pts, turn);
        // Scale is floored so a degenerate fit can't give zero; the offset centres the turned box,
        // e.g. a 300-wide panel showing 200 px of route leaves 50 px each side.
        float scale = Mathf.Max(best, 0.001f); Vector2 offset = (Size - (max - min) * scale) / 2 - min * scale;
        _turn = turn; _scale = scale; _offset = offset;
        int n = layout.Count;
        _far = new Vector2[n]; _near = new Vector2[n];
        // pts holds far and near alternately per sample, so sample k is at 2k and 2k+1.
        for (int k = 0; k < n; k++) { _far[k] = OnMap(pts[2 * k].X, pts[2 * k].Y); _near[k] = OnMap(pts[2 * k + 1].X, pts[2 * k + 1].Y); }
        _flights.Clear();
        foreach (var (i, j) in CourseCrossings.Shortcuts(layout.Course))
        {
                // One flight from the start of the Shortcut's first section to the end of its last.
                _flights.Add(CourseCrossings.Flight(layout, layout.Starts[i], layout.Starts[j + 1]).Select(p => OnMap(p.Item1, p.Item2)).ToArray());
        }
    }

    // The bounding box of the points after turning by 'turn'.
    private static (Vector2 Min, Vector2 Max) Bounds(List<Vector2> points, float turn)
    {
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = -min;
        foreach (var p in points)
        {
            var r = p.Rotated(turn);
            min = min.Min(r); max = max.Max(r);
        }
        return (min, max);
    }

    public override void _Draw()
    {
        DrawStyleBox(DesignerTheme.Box(DesignerTheme.Well, 8, 10, 6), new Rect2(Vector2.Zero, Size));
        var layout = _layout;
        if (layout == null || layout.Count < 2 || Size.X < 40 || Size.Y < 40) return;
        Fit();
        var course = layout.Course;
        var segs = course.Segments;
        // One road: each piece coloured by what its section is, with a dark frame behind it.
        float edge = 1.5f;
        // All frames first, then all fills, so a neighbour's frame never covers a piece already
        // filled.
        for (int k = 0; k + 1 < layout.Count; k++) Fill(Grown(Piece(k), edge), Edge);
        for (int k = 0; k + 1 < layout.Count; k++)
        {
                int s = layout.Section[k];
                var col = CourseMap.KindColor(segs[s]);
                // Hover lightening is skipped for the selected section, which keeps its own
                // outline instead.
                if (s == _hover && s != Selected) col = col.Lightened(0.2f);
                Fill(Piece(k), col);
        }
        // Crossings that aren't allowed first, then the selection over them — the one being
        // edited lies on top, its crossings still showing.
        foreach (var bad in _crossings.Where(x => !x.Allowed))
        {
                // Each crossing stretch is widened by 32.16 m at both ends before it is painted.
                Stretch(layout, bad.AFrom - 32.16f, bad.ATo + 32.16f, DesignerTheme.Bad);
                Stretch(layout, bad.BFrom - 32.16f, bad.BTo + 32.16f, DesignerTheme.Bad);
        }
        if (Selected >= 0 && Selected < segs.Length)
        {
            // A section shorter than one sample gives b == a, and then no outline is drawn.
            int a = layout.IndexAt(layout.Starts[Selected]), b = layout.IndexAt(layout.Starts[Selected + 1]);
            if (b > a)
            {
                // Far side forward, near side backward, then back to the first point, so the
                // outline closes around the section.
                var hull = _far[a..(b + 1)].Concat(Enumerable.Reverse(_near[a..(b + 1)])).Append(_far[a]).ToArray();
                DrawPolyline(hull, DesignerTheme.Accent, 2.5f, true);
            }
        }
        foreach (var pts in _flights)
        {
                // The flight is drawn between the midpoints of its first and second sample pairs,
                // so Flight must return at least four points.
                var q = (pts[0] + pts[1]) / 2; var r = (pts[2] + pts[3]) / 2;
                DrawDashedLine(q, r, Edge, 5, 10, true, true);                              // shadow under the line
                DrawDashedLine(q, r, CourseMap.KindColor(new Segment(SegmentKind.Fly, 1, Hazard.None, null, "")), 3, 10, true, true);
        }
        DrawLine(_far[0], _near[0], Edge, 5, true);                              // the gate, start, in front
        DrawLine(_far[0], _near[0], Colors.White, 2.5f, true);
        Arrow(layout); Finish(layout);
        var font = DesignerTheme.Semi;
        // A closest approach of zero is not labelled, nor one at or beyond CloseGap.
        if (Closest is {} c0 && c0.Metres > 0 && c0.Metres < CloseGap)
        {
            var (a, b) = Facing(c0.I, c0.J);
            DrawDashedLine(a, b, DesignerTheme.Soft, 1.5f, 4, true, true);
            Label((a + b) / 2, $"{c0.Metres:0} m", DesignerTheme.Soft, DesignerTheme.Panel);
        }
        foreach (var x in _crossings)
        {
            var p = OnMap(x.X, x.Z); var col = x.Allowed ? DesignerTheme.Good : DesignerTheme.Bad;
            DrawArc(p, 15f, 0, Mathf.Tau, 40, Colors.White, 6, true);
            DrawArc(p, 15f, 0, Mathf.Tau, 40, col, 3.5f, true);
            Label(p + new Vector2(0, 27f), x.Kind == CrossingKind.Bridge ? "bridge" : x.Kind == CrossingKind.Shortcut ? "shortcut" : "crosses!", Colors.White, col);
        }
        // The bar is CloseGap metres long at the current scale, so the "100 m" label only holds
        // while CloseGap stays 100.
        float m = CloseGap * _scale; var at = new Vector2(12, Size.Y - 12);   // the scale bar, bottom left
        DrawLine(at, at + new Vector2(m, 0), DesignerTheme.Soft, 2); DrawLine(at - new Vector2(0, 4), at + new Vector2(0, 1), DesignerTheme.Soft, 2);
        DrawLine(at + new Vector2(m, -4), at + new Vector2(m, 1), DesignerTheme.Soft, 2);
        DrawString(font, at + new Vector2(m + 6, 4), "100 m", HorizontalAlignment.Left, -1, 12, DesignerTheme.Soft);
    }

    private Vector2[] Piece(int k) => new[] { _far[k], _near[k], _near[k + 1], _far[k + 1] };
    private void Fill(Vector2[] quad, Color col) => DrawPrimitive(quad, new[] { col, col, col, col }, Array.Empty<Vector2>());

    // Pushed outward from the centroid, for the frame behind a piece.
    private static Vector2[] Grown(Vector2[] quad, float by)
    {
        var mid = (quad[0] + quad[1] + quad[2] + quad[3]) / 4;
        return quad.Select(p => p + (p - mid).Normalized() * by).ToArray();
    }

    // A crossing stretch as its own colour, over the kind's colour.
    private void Stretch(CourseLayout layout, float from, float to, Color col)
    {
        int a = layout.IndexAt(from);
        // The end is capped at Count - 1 because Piece(k) reads sample k + 1.
        for (int k = a, end = Math.Min(layout.IndexAt(to), layout.Count - 1); k < end; k++) Fill(Piece(k), col);
    }

    // The nearest far/near corner pair of the two pieces, so a gap line between the posts
    // spans the gap rather than going into a road.
    private (Vector2 A, Vector2 B) Facing(int a, int b)
    {
        (Vector2 A, Vector2 B) best = (_far[a], _far[b]);
        float bd = float.MaxValue;
        foreach (var p in new[] { _far[a], _near[a] }) foreach (var q in new[] { _far[b], _near[b] })
                {
                if (p.DistanceTo(q) < bd) { bd = p.DistanceTo(q); best = (p, q); }
                }
        return best;
    }

    // A label at a map point, on a fill, so it reads against the road.
    private void Label(Vector2 centre, string text, Color ink, Color fill)
    {
        var font = DesignerTheme.Semi;
        var size = font.GetStringSize(text, HorizontalAlignment.Left, -1, 12);
        var at = new Rect2(centre - new Vector2(size.X / 2 + 5, Pad / 2), new Vector2(size.X + 10, Pad));
        // Clamping assumes the label is smaller than the control; the 40 px minimum drawn size
        // keeps that for short labels.
        at.Position = at.Position.Clamp(Vector2.Zero, Size - at.Size);    // never off the drawing
        DrawStyleBox(DesignerTheme.Box(fill, 9), at);
        DrawString(font, at.Position + new Vector2(5, Pad - 4.5f), text, HorizontalAlignment.Left, -1, 12, ink);
    }

    // An arrow on the road a little past the start, showing which way the course runs,
    // with a shadow so it reads at all sizes.
    private void Arrow(CourseLayout layout)
    {
        // The arrow sits roughly 14 px past the start, turned into samples; it is clamped to at
        // least 2 and at most Count - 2 so that at + 1 exists; the sample before is floored at 0.
        int at = Math.Min(layout.Count - 2, Math.Max(2, (int)(14 / Mathf.Max(0.5f, _scale * 2.4f))));
        var tip = (_far[at] + _near[at]) / 2;
        var fwd = ((_far[at + 1] + _near[at + 1]) / 2 - (_far[Math.Max(0, at - 1)] + _near[Math.Max(0, at - 1)]) / 2).Normalized();
        // Perpendicular to the direction of travel, giving the arrow its width.
        var side = new Vector2(fwd.Y, -fwd.X);
        var pts = new[] { tip + fwd * 7, tip - fwd * 5 + side * 6, tip - fwd * 5 - side * 6 };
        DrawColoredPolygon(pts.Select(p => p + (p - tip).Normalized() * 1.5f).ToArray(), Edge);   // shadow
        DrawColoredPolygon(pts, Colors.White);
    }

    // The finish: a chequered band across the end of the road, so the road ends in
    // something rather than just stopping.
    private void Finish(CourseLayout layout)
    {
        var (a, b) = (_far[^1], _near[^1]);
        var step = (b - a) / 6;                  // six across, chequered both ways
        // Taken from the last sample and the third from last; with fewer than three samples it
        // falls back to sample 0.
        var back = (_far[^1] - _far[Math.Max(0, layout.Count - 3)]).Normalized() * 4;
        DrawLine(a, b, Edge, 9, true);
        for (int i = 0; i < 6; i++)
            for (int j = 0; j < 2; j++)
            {                                    // a little thickness, so it reads as a block
                // Row j = 0 lies one step behind the end line and row j = 1 on it, so the band
                // never runs past the road's end.
                var p = a + step * i + back * (j - 1);
                Fill(new[] { p, p + step, p + step + back, p + back }, (i + j) % 2 == 0 ? Colors.White : Edge);
            }
    }

    private int SampleAt(Vector2 at)
    {
        if (_layout == null || _far.Length < 2) return -1;
        // Only pieces within 16 px of the pointer count as hits; beyond that it returns -1.
        int best = -1; float bestD = 16;
        for (int k = 0; k + 1 < _far.Length; k++)
        {
            var c = (_far[k] + _near[k] + _far[k + 1] + _near[k + 1]) / 4;
            float width = _far[k].DistanceTo(_near[k]) / 2;
            // Treats each piece as a disc of half the road's width, which is close enough for
            // picking.
            float d = Mathf.Max(0, c.DistanceTo(at) - width);                     // distance to the road, not its centre line
            if (d < bestD) { bestD = d; best = k; }
        }
        return best;
    }

    public override void _GuiInput(InputEvent e)
    {
        var layout = _layout;
        if (layout == null) return;
        if (e is InputEventMouseMotion move)
        {
                int k = SampleAt(move.Position);
                int section = k < 0 ? -1 : layout.Section[k];
                if (section != _hover) { _hover = section; QueueRedraw(); }
                // The tooltip lists the section, then every crossing whose A or B range holds this
                // sample's distance along the road.
                TooltipText = k < 0 ? "" : string.Join("\n", new[] { CourseProfile.Describe(layout.Course.Segments[section], section) }
                    .Concat(_crossings.Where(x => In(layout.Along[k], x)).Select(x => CourseCrossings.Describe(layout.Course, x))));
        }
        else if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } click)
        {
                int k = SampleAt(click.Position);
                // The event is only accepted when a piece was hit, so clicks on empty map still
                // pass on.
                if (k >= 0) { SectionClicked?.Invoke(layout.Section[k]); AcceptEvent(); }
        }
    }
    /// <summary>
    /// Both ends of each range are included.
    /// </summary>
    private static bool In(float metres, Crossing x) => metres >= x.AFrom && metres <= x.ATo || metres >= x.BFrom && metres <= x.BTo;

    public override void _Notification(int what)
    {
        // Clearing the hover on exit stops a section staying lit after the pointer leaves.
        if (what == NotificationMouseExit && _hover >= 0) { _hover = -1; QueueRedraw(); }
        // A resize only redraws; Fit sees the new size and refits then.
        if (what == NotificationResized) QueueRedraw();
    }

}
