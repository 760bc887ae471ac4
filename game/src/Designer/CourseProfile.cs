using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;
using TorsaTec.Design.Courses;
using Godot;

namespace TorsaTec.Game.Designer;

/// <summary>A side profile of the ground being built: a left-to-right ribbon
/// whose width is proportional to segment length, banked like the in-race map,
/// with obstacles as small triangles on the ground and fork wriggles above.
/// Clicking a section selects it; tooltips spell out what the segment is.</summary>
public partial class CourseProfile : Control
{
    public event Action<int>? SectionClicked;

    private const float Top = 30, Bar = 34, Gap = 2;
    private Course? _course;

    /// <summary>The section being edited, drawn ringed.</summary>
    public int Selected { get; private set; } = -1;

    public CourseProfile()
    {
        CustomMinimumSize = new Vector2(200, 104);
        MouseFilter = MouseFilterEnum.Stop;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    public void Show(Course course, int selected)
    {
        _course = course;
        Selected = selected;
        QueueRedraw();
    }

    /// <summary>The colour an obstacle is drawn in.</summary>
    public static Color ObstacleColor(ObstacleKind k) => k switch
    {
        ObstacleKind.Tree => new Color("2f7d32"),
        ObstacleKind.Boulder => new Color("6d6a66"),
        ObstacleKind.Whirlpool => new Color("1f6fb8"),
        _ => new Color("8a5a35"),
    };

    public static Color TerrainColor(Terrain t) => t switch
    {
        Terrain.Electric => new Color("f2c81d"),
        Terrain.Grassy => new Color("4fb34f"),
        Terrain.Psychic => new Color("e2509c"),
        Terrain.Misty => new Color("f39ac6"),
        _ => Colors.Transparent,
    };

    /// <summary>Where each section starts and how wide it is, in pixels, with
    /// widths proportional to segment length.</summary>
    private (float x, float w)[] Layout()
    {
        var segs = _course!.Segments;
        float innerWidth = Size.X - Gap * (segs.Length - 1);
        // Negative lengths count as zero, and total is at least 1 so an all-zero course does not
        // divide by zero.
        int total = Math.Max(1, segs.Sum(s => Math.Max(0, s.Length)));
        var layout = new (float x, float w)[segs.Length];
        float x = 0;
        for (int i = 0; i < segs.Length; i++)
        {
            // Every section keeps at least 4 px so it can still be hovered and clicked;
            // zero-length sections get exactly this.
            float w = Math.Max(4, innerWidth * Math.Max(0, segs[i].Length) / (float)total);
            layout[i] = (x, w);
            x += w + Gap;
        }
        // Minimum widths can overshoot the right edge on awkward splits; squash
        // back so the ribbon always fits rather than spilling off the panel.
        if (x - Gap - Size.X > 0)
        {
            // Scales positions and widths by the same factor, which also shrinks the gaps. For
            // example, 6 sections of 4 px with 2 px gaps in a 20 px panel end at 34 px, so
            // everything is scaled by 20/34.
            float fit = Size.X / (x - Gap);
            for (int i = 0; i < layout.Length; i++)
                layout[i] = (layout[i].x * fit, layout[i].w * fit);
        }
        return layout;
    }

    public override void _Draw()
    {
        if (_course == null || _course.Segments.Length == 0)
            return;
        var segs = _course.Segments;
        var layout = Layout();
        var font = DesignerTheme.Semi;

        // Each section is a band whose top sags with its bend; straights stay flat.
        for (int i = 0; i < segs.Length; i++)
        {
            var s = segs[i];
            var (x, w) = layout[i];
            var ink = CourseMap.KindColor(s);
            // The selected section is not lightened on hover, so its colour stays steady under the
            // ring.
            if (i == _hover && i != Selected)
                ink = ink.Lightened(0.15f);

            float bank = Math.Abs(s.Bend) * 5;
            var roofline = new Vector2[9];
            for (int p = 0; p <= 8; p++)
            {
                float t = p / 8f;
                // Peak sag is bank, reached mid-section: at t = 0.5, 4·t·(1−t) = 1, so bend 3
                // gives a 15 px dip at the centre and none at the ends.
                roofline[p] = new Vector2(x + w * t, Top + bank * 4 * t * (1 - t));
            }
            var polygon = roofline.Concat(new[] { new Vector2(x + w, Top + Bar), new Vector2(x, Top + Bar) }).ToArray();
            DrawColoredPolygon(polygon, ink);

            if (s.Kind == SegmentKind.Final)
            {
                // Chequered squares at the end of the section.
                float stride = 17f / 3;
                for (int row = 0; row < 6; row++)
                    for (int col = 0; col < 2; col++)
                        DrawRect(new Rect2(x + w - stride * (2 - col), Top + row * stride,
                            stride, stride), (row + col) % 2 == 0 ? Colors.White : DesignerTheme.Ink);
            }
            if (s.Terrain != Terrain.None)
                DrawRect(new Rect2(x, Top + Bar + 2, w, 5), TerrainColor(s.Terrain));

            var hit = s.Obstacle;
            if (hit != null && s.Length > 0)
            {
                // At is clamped into the segment, so an out-of-range obstacle is pinned to an end
                // rather than drawn outside its section. The Length > 0 guard above keeps this
                // division defined.
                float ox = x + w * Math.Clamp(hit.At, 0, s.Length) / s.Length;
                float t = (ox - x) / w;
                // Same curve as the roofline, so the triangle sits on the sagging top; with t =
                // 0.5 on a bend of 2 it is lowered by 10 px.
                float oy = Top + bank * 4 * t * (1 - t);
                ObstacleKind k = hit.Kind;
                var tri = new[] { new Vector2(ox, oy - 12), new Vector2(ox + 7, oy + 2), new Vector2(ox - 7, oy + 2) };
                DrawColoredPolygon(tri, ObstacleColor(k));
                DrawPolyline(tri.Append(tri[0]).ToArray(), Colors.White, 1.5f, true);
            }

            if (s.Fork is { } fork)
            {
                // Forks show as a darker side hop arcing above the profile.
                var hop = new Vector2[13];
                for (int p = 0; p <= 12; p++)
                {
                    float t = p / 12f;
                    // Starts 4 px above the band and rises 20 px at its middle (80·0.25), so the
                    // arc stays inside the space above Top.
                    hop[p] = new Vector2(x + w * t, 26f - 80 * t * (1 - t));
                }
                DrawPolyline(hop, CourseMap.KindColor(new Segment(fork.Kind, fork.Length)).Darkened(0.25f), 3, true);
            }

            if (i == Selected)
            {
                var ring = roofline.Concat(new[] { new Vector2(x + w, Top + Bar), new Vector2(x, Top + Bar) });
                DrawPolyline(ring.Append(ring.First()).ToArray(), DesignerTheme.Accent, 3, true);
            }
            if (w > 22)
            {
                string label = (i + 1).ToString();
                // The text colour is chosen against the unlightened kind colour, so it does not
                // change on hover.
                Color n = DesignerTheme.TextOn(CourseMap.KindColor(s));
                DrawString(font, new Vector2(x + 4, Top + Bar - 9), label,
                    HorizontalAlignment.Left, w - 6, 13, n);
            }
        }

        // Distance ticks every 250 m (500 m on long courses) under the ribbon, edge to edge.
        int total = segs.Sum(s => Math.Max(0, s.Length));
        // Every label is placed on a multiple of 500, so with a 250 step only every other tick
        // gets a label.
        int step = total > 2400 ? 500 : 250;
        for (int m = 0; m <= total; m += step)
        {
            // Ticks are placed by distance across the whole width, not by the section layout, so
            // gaps and minimum widths make them drift slightly from section edges.
            float x = Size.X * m / Math.Max(1, total);
            DrawLine(new Vector2(x, Top + Bar + 9), new Vector2(x, Top + Bar + 14), DesignerTheme.Muted);
            if (m % 500 == 0)
                DrawString(DesignerTheme.Medium, new Vector2(Math.Min(x + 2, Size.X - 50), Top + Bar + 28),
                    $"{m} m", HorizontalAlignment.Left, -1, 12, DesignerTheme.Muted);
        }
    }

    public Vector2 CentreOf(int section)
    {
        // Throws for an out-of-range index and needs a course to have been shown first, because
        // Layout dereferences it.
        var (x, w) = Layout()[section];
        return new Vector2(x + w / 2, Top + Bar / 2f);
    }

    private int SectionAt(Vector2 at)
    {
        // The fork wriggle above the band and the terrain strip below it belong
        // to the same section as the band.
        if (_course == null || at.Y < 0 || at.Y > Bar + 40)
            return -1;
        var layout = Layout();
        for (int i = 0; i < layout.Length; i++)
            if (at.X >= layout[i].x - 1 && at.X <= layout[i].x + layout[i].w + 1)
                return i;
        return -1;
    }

    private int _hover = -1;
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion motion)
        {
            int hovered = SectionAt(motion.Position);
            if (hovered != _hover)
            {
                _hover = hovered;
                QueueRedraw();
            }
            // Cleared when nothing is under the pointer so a stale description does not linger.
            TooltipText = hovered >= 0 && _course != null ? Describe(_course.Segments[hovered], hovered) : "";
        }
        else if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } click)
        {
            int hit = SectionAt(click.Position);
            if (hit >= 0)
            {
                SectionClicked?.Invoke(hit);
                // Only clicks that land on a section are consumed; other clicks pass through to
                // the controls behind.
                AcceptEvent();
            }
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationMouseExit && _hover >= 0)
        {
            _hover = -1;
            QueueRedraw();
        }
        // Section widths follow the control's width.
        if (what == NotificationResized)
            QueueRedraw();
    }

    /// <summary>One plain-English line for the tooltip.</summary>
    public static string Describe(Segment s, int i)
    {
        string kind = s.Kind == SegmentKind.Hazard
            ? RacerDetail.Humanize(s.Hazard.ToString()).ToLowerInvariant() + " hazard"
            : s.Kind.ToString().ToLowerInvariant();
        var bits = new List<string> { kind, $"{s.Length} m" };
        if (s.Bend != 0)
            bits.Add(s.Bend > 0 ? $"bend {s.Bend}" : $"bend {-s.Bend} right");
        if (s.Terrain != Terrain.None)
            bits.Add(s.Terrain.ToString().ToLowerInvariant() + " terrain");
        if (s.Obstacle is { } o)
            bits.Add($"{(o.Label.Length > 0 ? o.Label : o.Kind.ToString().ToLowerInvariant())} at {o.At} m");
        if (s.Fork is { } f)
            bits.Add("other path: " + (f.Label.Length > 0 ? f.Label : f.Kind.ToString().ToLowerInvariant()));
        return $"{i + 1}. {CourseBook.SectionName(s, i)}: {string.Join(", ", bits)}";
    }
}
