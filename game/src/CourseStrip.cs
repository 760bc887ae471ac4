using System;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>A horizontal strip of a course's terrain bands, in the course's own order, each band as wide as its share
/// of the course's length.</summary>
public partial class CourseStrip : Control
{
    public CourseInfo Course;

    /// <summary>Whether each band wears its name. A name is drawn only where its band is wide enough to hold it.</summary>
    public bool Labels = true;

    public override void _Ready()
    {
        // The strip never takes the mouse, so clicks and taps reach the card beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        // Nothing is drawn without a course or with a zero or negative length, which also keeps
        // the width division below from dividing by zero.
        if (Course == null || Course.Length <= 0) return;
        float x = 0;
        // Corner radius: at most 6, and never more than half the strip's height, so the rounded
        // ends stay round rather than overlapping.
        float h = Godot.Mathf.Min(6f, Size.Y / 2);
        var font = MenuStyle.Tracked(MenuStyle.Label);
        // Label size follows the strip's height at 42%, held between 9 and 12; a 20-high strip
        // gives 8, raised to 9.
        int fontSize = Godot.Mathf.Clamp((int)(Size.Y * 0.42f), 9, 12);
        // The panel's shape under the bands, so a rounded corner shows the inset well rather than the backdrop.
        var well = new StyleBoxFlat { BgColor = MenuStyle.Inset, AntiAliasing = true };
        well.SetCornerRadiusAll((int)h);
        DrawStyleBox(well, new Rect2(Vector2.Zero, Size));
        for (int i = 0; i < Course.Segments.Length; i++)
        {
            var (kind, len, _) = Course.Segments[i];
            // Width is the band's share of the course length; on a 300-wide strip a 250 band of a
            // 1000 course is 75 wide.
            float w = Size.X * len / Course.Length;
            // Every band is filled with its terrain's own colour.
            var box = new StyleBoxFlat { BgColor = CourseInfo.KindColor(kind), AntiAliasing = true };
            // Only the outer corners are rounded.
            if (i == 0) box.CornerRadiusTopLeft = box.CornerRadiusBottomLeft = (int)h;
            if (i == Course.Segments.Length - 1) box.CornerRadiusTopRight = box.CornerRadiusBottomRight = (int)h;
            DrawStyleBox(box, new Rect2(x, 0, w, Size.Y));
            // A white hairline between neighbouring bands keeps their edge sharp.
            if (i > 0) DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), new Color(1, 1, 1, 0.7f), 2f);
            if (Labels)
            {
                string label = CourseInfo.KindName(kind).ToUpperInvariant();
                Vector2 s = font.GetStringSize(label, HorizontalAlignment.Left, -1, fontSize);
                // 6 of padding on each side: a name that would leave less than that inside its
                // band is skipped rather than clipped.
                if (s.X + 12 < w) DrawString(font, new Vector2(x + 6, Size.Y / 2 + s.Y / 2 - 3), label,
                    HorizontalAlignment.Left, -1, fontSize, Colors.White);
            }
            // Bands are placed end to end, so the strip is filled exactly only when the segment
            // lengths sum to the course length.
            x += w;
        }
    }
}
