/*
 * Shows a hue band as a bar of the full hue circle, faded outside the band, and lets the left
 * mouse drag either end. A press picks the nearer end, motion moves it while the button is held,
 * and release ends the drag. Show sets both ends quietly, while Set and dragging raise Changed
 * with both ends.
 */
namespace TorsaTec.Game.Designer;

using Godot;
using System;
using TorsaTec.Design.Skins;

// The band the rule keeps.
/// <summary>
/// Where the ends fall, drawn against the hue circle. Hues outside the band are shown faded.
/// </summary>
public partial class SkinHueRange : Control
{
    private const float Pad = 8, BarY = 4, BarH = 16;
    private const double Radius = 0.13;
    private double _lo, _hi;
    /// <summary>
    /// -1 while no end is held, otherwise 0 for the low end and 1 for the high one; the held end is
    /// drawn in the accent colour.
    /// </summary>
    private int _drag = -1;

    public event Action<double, double>? Changed;

    public SkinHueRange()
    {
        CustomMinimumSize = new Vector2(180, 30);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Stop;
        TooltipText = "Drag the ends. The band runs from the left handle to the right one, round past 360 when the left is further right.";
    }

    public void Show(double lo, double hi) { _lo = lo; _hi = hi; QueueRedraw(); }

    /// <summary>
    /// Kept at least 1 so that Hue never divides by zero on a very narrow control.
    /// </summary>
    private float W => Mathf.Max(1, Size.X - BarH);
    private float X(double hue) => Pad + (float)(hue / 360) * W;
    /// <summary>
    /// Rounded to whole degrees: with W of 200, x of 108 gives (108 - 8) / 200 = 0.5, so 180.
    /// </summary>
    private double Hue(float x) => Math.Round(Math.Clamp((x - Pad) / W, 0, 1) * 360);
    /// <summary>
    /// A low end past the high one wraps: ends of 300 and 60 keep 300 round through 0 up to 60.
    /// Equal ends keep nothing.
    /// </summary>
    private bool Inside(double h) => _lo <= _hi ? h >= _lo && h < _hi : h >= _lo || h < _hi;

    // Where the grip of an end is drawn, just under the bar.
    public Vector2 EndPoint(int end) => new(X(end == 0 ? _lo : _hi), BarY + BarH + 4);

    public override void _Draw()
    {
        var ink = DesignerTheme.Ink;
        int px = (int)W;
        for (int x = 0; x < px; x++)
        {
            double h = x / (double)px * 360;
            var c = SkinControls.Colour(SkinColour.FromLch(0.72, Radius, h));
            DrawRect(new Rect2(Pad + x, BarY, 1, BarH), Inside(h) ? c : c.Lerp(DesignerTheme.Well, 0.75f));
        }
        DrawRect(new Rect2(Pad, BarY, px, BarH), DesignerTheme.Line, false, 1);
        foreach (var (hue, end) in new[] { (_lo, 0), (_hi, 1) })
        {
            float x = Mathf.Round(X(hue)); var col = end == _drag ? DesignerTheme.Accent : ink;
            DrawLine(new Vector2(x, BarY - 2), new Vector2(x, BarY + BarH + 2), col, 2);
            DrawColoredPolygon(new Vector2[] { new(x, BarY + BarH + 1), new(x + 5, BarY + BarH + 8), new(x - 5, BarY + BarH + 8) }, col);
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b)
        {
            if (!b.Pressed) { if (b.ButtonIndex == MouseButton.Left) { _drag = -1; QueueRedraw(); } return; }
            if (b.ButtonIndex != MouseButton.Left) return;
            // Ties go to the low end.
            _drag = Math.Abs(X(_lo) - b.Position.X) <= Math.Abs(X(_hi) - b.Position.X) ? 0 : 1;
            Drag(b.Position.X); AcceptEvent();
        }
        else if (e is InputEventMouseMotion m && _drag >= 0) { Drag(m.Position.X); AcceptEvent(); }
    }

    public void Set(int end, double hue)
    {
        if (end == 0) _lo = hue; else _hi = hue;
        QueueRedraw(); Changed?.Invoke(_lo, _hi);
    }

    private void Drag(float x) => Set(_drag, Hue(x));
}
