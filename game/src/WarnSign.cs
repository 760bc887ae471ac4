/*
 * Draws a filled triangle with a white exclamation mark, centred in the largest square that fits
 * the control, and lets mouse input fall through to controls beneath it.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A small red-triangle "!" icon. Purely decorative: input passes through to
/// whatever the marker is placed over.
/// </summary>
public partial class WarnSign : Control
{
    public Color Color = Colors.Red;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        float s = Math.Min(Size.X, Size.Y);
        // Offset centres that square, e.g. Size (40, 20) gives s = 20 and o = (10, 0).
        Vector2 o = (Size - new Vector2(s, s)) / 2f;
        var apex = o + new Vector2(s / 2f, 0f);
        var br = o + new Vector2(s, s * 0.92f);
        var bl = o + new Vector2(0f, s * 0.92f);
        var tri = new Vector2[] { apex, br, bl };
        DrawColoredPolygon(tri, Color);
        DrawPolyline(new Vector2[] { tri[0], tri[1], tri[2], tri[0] }, Color, 1.5f, true);

        var ink = new Color(1f, 1f, 1f, 0.95f);
        // Stroke width is floored at 1.5 so tiny icons keep a visible bar; at s = 20 it is 2.4.
        DrawLine(o + new Vector2(s / 2f, s * 0.32f), o + new Vector2(s / 2f, s * 0.60f), ink, Math.Max(1.5f, s * 0.12f), true);
        DrawCircle(o + new Vector2(s / 2f, s * 0.76f), Math.Max(1f, s * 0.07f), ink);
    }
}
