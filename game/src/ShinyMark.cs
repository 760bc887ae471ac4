using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The mark of a racer that rolled shiny: a gold sparkle, white-capped, centered in the control.
/// </summary>
public partial class ShinyMark : Control
{
    public override void _Draw()
    {
        // When pixel art is on, the sparkle is drawn in 2-unit texels with a white cap; otherwise
        // a smooth 7-unit sparkle is used.
        if (PixelCanvas.On)
        {
            ShinyMark self = this;
            float size = 2f;
            Vector2 o = self.Size / 2;
            // The pen origin sits one unit up-left of the floored center, so texels align to whole
            // pixels.
            o = o.Floor() - Vector2.One;  PixelPen pen = new PixelPen(self, size, o, true);
            pen.Sparkle(self.Size / 2, 3, Hud.ShinyGold, Colors.White);
            return;
        }
        RacerNode.DrawSparkle(this, Size / 2, 7f, Hud.ShinyGold);
    }
}
