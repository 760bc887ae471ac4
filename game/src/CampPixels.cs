using Godot;

namespace TorsaTec.Game;

// A pen that draws on a 2-pixel grid aligned to the screen
public static class CampPixels
{
    public const int Texel = 2;
    public static PixelPen Pen(CanvasItem item)
    {
        var o = item.GetGlobalTransform().Origin;
        return new(
            item,
            Texel,
            new(-Mathf.PosMod(o.X, Texel), -Mathf.PosMod(o.Y, Texel)));
    }
}
