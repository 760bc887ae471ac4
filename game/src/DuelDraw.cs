using Godot;
using System;
using TorsaTec.Career;
using static TorsaTec.Game.CareerTheme;

namespace TorsaTec.Game;

// Two bars on one rounded inset well: the rival's in yellow on top, ours in Color below, each filling its
// share of the width. A bar narrower than a pixel is not drawn.
public partial class DualBar : Control
{
    public float Theirs, Ours;        // each side's bar share of the shared scale, 0..1
    public Color Color;

    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }

    public override void _Draw()
    {
        Vector2 s = Size;
        DrawStyleBox(new StyleBoxFlat
        {
            BgColor = Inset, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6, AntiAliasing = true
        }, new Rect2(Vector2.Zero, s));
        // Each bar is half of the height left after 2.5 px top and bottom margins and a 2 px gap,
        // e.g. a 27 px tall control gives two 10 px bars.
        float h = (s.Y - 7) / 2;
        void Bar(float y, float share, Color c)
        {
            // Out-of-range shares are clamped so a bar never overruns the 3 px inset on either
            // side; the usable width is Size.X minus 6.
            float w = Math.Clamp(share, 0f, 1f) * (s.X - 6);
            // Skipping sub-pixel bars avoids drawing a rounded box narrower than its own corner
            // radius.
            if (w < 1f) { return; }

            DrawStyleBox(new StyleBoxFlat
            {
                BgColor = c, CornerRadiusTopRight = 3, CornerRadiusBottomRight = 3,
                CornerRadiusTopLeft = 2, CornerRadiusBottomLeft = 2, AntiAliasing = true
            }, new Rect2(3, y, w, h));
        }
        Bar(2.5f, Theirs, CareerRival.Yellow);
        // The second bar starts 2 px below the first, which ends at 2.5 + h.
        Bar(4.5f + h, Ours, Color);
    }
}

// A flat bar filling Share of its width in the fifth stat colour over the inset well.
public partial class GrowthBar : Control
{
    public float Share;

    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }

    public override void _Draw()
    {
        var s = Size;
        DrawRect(new Rect2(Vector2.Zero, s), Inset);
        // Share is not clamped here, so a value above 1 draws past the right edge and a negative
        // one draws nothing.
        DrawRect(new Rect2(0f, 0f, s.X * Share, s.Y), StatColors[4]);
    }
}

// One prize's bar: Share of the width in Fill over Well, rounded to whole pixels — and never empty, so even
// a small share still shows a sliver.
public partial class PrizeBar : Control
{
    public float Share;
    public Color Fill, Well;

    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }

    public override void _Draw()
    {
        var s = Size;
        DrawRect(new Rect2(Vector2.Zero, s), Well);
        // The 0.08 floor keeps a sliver visible, e.g. a 200 px bar with share 0.01 still fills 16
        // px.
        DrawRect(new Rect2(0f, 0f, Mathf.Round(s.X * Math.Clamp(Share, 0.08f, 1f)), s.Y), Fill);
    }
}

// A team's dot: a filled circle in Color, centred vertically in its row.
public partial class MeetingDot : Control
{
    public Color Color;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // ShrinkCenter stops the row from stretching the dot, keeping it centred vertically.
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public override void _Draw()
    {
        DrawCircle(Size / 2f, Math.Min(Size.X, Size.Y) / 2f, Color, antialiased: true);
    }
}

// A regular's growth mark drawn from nothing but a colour: a SHIELD for Tougher, double CHEVRONS for
// Faster and a STAR for any other kind.
public partial class RegularIcon : Control
{
    public RegularGrowth Growth;
    public Color Color;

    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }

    public override void _Draw()
    {
        // The shapes are laid out on a 24-unit square grid, so k scales them to the smaller side,
        // e.g. 48 px gives k = 2.
        float k = Math.Min(Size.X, Size.Y) / 24;
        Vector2 P(float x, float y) => new(x * k, y * k);
        switch (Growth)
        {
            case RegularGrowth.Tougher:
                DrawColoredPolygon(new[] { P(12, 2.5f), P(20, 5.7f), P(20, 11.5f), P(19, 15),
                    P(16.5f, 18.5f), P(12, 21.5f), P(7.5f, 18.5f), P(5, 15), P(4, 11.5f), P(4, 5.7f) }, Color);
                break;
            case RegularGrowth.Faster:
                // Line width scales with k so the chevrons keep their weight at any size.
                DrawPolyline(new[] { P(4, 6), P(11, 12), P(4, 18) }, Color, 3 * k, true);
                DrawPolyline(new[] { P(12, 6), P(19, 12), P(12, 18) }, Color, 3 * k, true);
                break;
            default:
                DrawColoredPolygon(new[] { P(12, 2), P(14.6f, 8.4f), P(21.5f, 8.9f), P(16.2f, 13.3f), P(17.9f, 20),
                    P(12, 16.3f), P(6.1f, 20), P(7.8f, 13.3f), P(2.5f, 8.9f), P(9.4f, 8.4f) }, Color);
                break;
        }
    }
}
