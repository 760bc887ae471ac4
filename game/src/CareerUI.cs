using System;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Full-screen career backdrop: a vertical gradient in the active
/// theme's colours with diagonal stripes laid over it. Ignores the
/// mouse and redraws whenever it is resized.
/// </summary>
public partial class CareerBackdrop : Control
{
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        var size = Size;
        var top = CareerTheme.BackdropTop;
        var bottom = CareerTheme.BackdropBottom;
        DrawPolygon(new Vector2[]
        {
            Vector2.Zero, new(size.X, 0), size, new(0, size.Y),
        }, new[] { top, top, bottom, bottom });

        // Diagonal stripes; stronger on light skins.
        var stripe = CareerTheme.Skin.Light
            ? new Color(1f, 1f, 1f, 0.35f)
            : new Color(1f, 1f, 1f, 0.025f);
        // Stripes start at -size.Y because each leans 0.6 of the height to the right; starting at
        // 0 would leave the left corner bare.
        for (float x = -size.Y; x < size.X; x += 160)
        {
            DrawPolygon(new Vector2[]
            {
                new(x, size.Y), new(x + 60, size.Y),
                new(x + 60 + size.Y * 0.6f, 0), new(x + size.Y * 0.6f, 0),
            }, new[] { stripe, stripe, stripe, stripe });
        }
    }
}

/// <summary>
/// Rounded bar showing Value out of Max. A positive Preview draws a
/// lighter segment up to Value+Preview; a negative Preview marks the
/// portion being lost, hatched in the Cost colour when one is set.
/// </summary>
public partial class CareerBar : Control
{
    public float Value, Max = 100, Preview;
    public Color Fill = Colors.White;
    public int Ticks;
    public Color? Cost;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public void Set(float value, float max, Color fill, float preview = 0)
    {
        Value = value;
        // Max is floored at 1 so Value / Max never divides by zero; setting Max directly bypasses
        // this.
        Max = Math.Max(1, max);
        Fill = fill;
        Preview = preview;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var box = new Rect2(Vector2.Zero, Size);
        // Corner radius is half the height so the ends are full semicircles; e.g. a 12px-tall bar
        // gets radius 6.
        int corner = (int)(Size.Y / 2);
        var track = new StyleBoxFlat { BgColor = CareerTheme.Inset, AntiAliasing = true };
        track.SetCornerRadiusAll(corner);
        // The track's border depends on whether the skin is light.
        track.BorderColor = CareerTheme.Skin.Light
            ? CareerTheme.FrameMid.Darkened(0.08f)
            : CareerTheme.FrameDark;
        track.SetBorderWidthAll(1);
        DrawStyleBox(track, box);
        // Segments sit inside the 1px track border, hence the 2px trimmed off each dimension.
        float w = Size.X - 2, h = Size.Y - 2;
        void Segment(float from, float to, Color c)
        {
            // Skips slivers under 0.2% of the width, including reversed ranges, so a zero or
            // negative span draws nothing.
            if (to - from < 0.002f) return;
            var rr = new StyleBoxFlat { BgColor = c, AntiAliasing = true };
            rr.SetCornerRadiusAll(Math.Max(1, corner - 1));
            DrawStyleBox(rr, new Rect2(1 + from * w, 1, (to - from) * w, h));
        }
        float v = Math.Clamp(Value / Max, 0, 1);
        // Preview is added to the raw Value before clamping, so a loss larger than Value ends at 0
        // and a gain past Max ends at 1.
        float p = Math.Clamp((Value + Preview) / Max, 0, 1);
        // A loss keeps the remaining value in the bar's colour and marks
        // the lost part; a gain draws a lighter segment under the value.
        if (Preview < 0)
        {
            Segment(0, p, Fill);
            if (Cost is { } cost)
            {
                Segment(p, v, cost);
                float from = 1 + p * w, to = 1 + v * w;
                // Hatch strokes start 3px in, step 6px and are cut off 1px before the lost
                // segment's right edge, so short losses may show no strokes.
                for (float x = from + 3; x < to - 1; x += 6)
                    DrawLine(new Vector2(x, h + 1), new Vector2(Math.Min(x + h * 0.6f, to - 1), 1),
                        new Color(1, 1, 1, 0.45f), 2);
            }
            else
            {
                Segment(p, v, new Color(Fill, 0.35f));
            }
        }
        else
        {
            // The lighter gain segment is drawn first so the solid value segment covers it,
            // leaving only the previewed part visible.
            if (Preview > 0) Segment(0, p, new Color(Fill.Lightened(0.35f), 0.75f));
            Segment(0, v, Fill);
        }
        // Glass: a highlight along the top, inside the pill.
        if (v > 0.01f)
            DrawLine(new Vector2(1 + corner / 2f, 2.5f), new Vector2(1 + v * w - corner / 2f, 2.5f),
                new Color(1, 1, 1, 0.35f), 1);
        // Ticks of 0 or 1 draw nothing; 4 ticks draw 3 dividers at quarters.
        for (int i = 1; i < Ticks; i++)
        {
            float t = 1 + w * i / Ticks;
            DrawLine(new Vector2(t, 2), new Vector2(t, Size.Y - 2),
                new Color(CareerTheme.FrameDark, 0.25f));
        }
    }
}
