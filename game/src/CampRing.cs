/*
 * Shows a ring that grows from radius 8 to 34 over 0.4 seconds while fading out, then frees
 * itself. At t=0.2, p is 0.5, which gives radius 21 and alpha 0.5.
 */
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

// The camp's tap feedback: a white ring that swells and fades out around the pointer
public partial class CampRing : Node2D
{
    private double _t;
    public override void _Process(double delta)
    {
        _t += delta;
        if (_t > 0.4)
        {
            QueueFree();
            return;
        }
        QueueRedraw();
    }
    public override void _Draw()
    {
        if (PixelCanvas.On)
        {
            // In pixel mode the elapsed time goes through PixelCanvas.Step before it is scaled.
            var g = PixelCanvas.Step((float)_t) / 0.4f;
            CampPixels.Pen(this).Ring(new(), 8 + 26 * g, new Color(1, 1, 1, 1 - g), 2);
            return;
        }
        var p = (float)(_t / 0.4);
        DrawArc(
            new Vector2(),
            8 + 26 * p,
            0,
            Mathf.Tau,
            32,
            new Color(1, 1, 1, 1 - p),
            4,
            true);
    }
}
