using System;
using Godot;

namespace TorsaTec.Game.Designer;

// Presents one part sheet as one big zoomed texture. It reports the sheet pixel under the mouse
// and left clicks on a pixel; the cell offset turns texture pixels into sheet coordinates.
public partial class PartCanvas : Control
{
    public Texture2D Texture { get; set; }
    public (int X, int Y, int W, int H) Cell { get; set; }

    /// <summary>
    /// A null argument means the mouse is over the pane but not on the sheet, or has left the pane.
    /// </summary>
    public event Action<Vector2I?> Hovered;
    public event Action<Vector2I> Clicked;

    public PartCanvas()
    {
        TextureFilter = TextureFilterEnum.Nearest;
        MouseDefaultCursorShape = CursorShape.Cross;
        MouseExited += () => Hovered?.Invoke(null);
    }

    // The integer scale that fits. Sticking to integers keeps every pixel a square of the same
    // size; a fractional scale smears the art and makes a single paint stroke look uneven.
    private int Zoom => Texture == null ? 1 : Math.Max(1, (int)Math.Min(Size.X / Texture.GetWidth(),
                                                                        Size.Y / Texture.GetHeight()));

    // Where the sheet's top-left corner lands. Rounded down so the rectangle sits exactly on pixel
    // boundaries; the leftover strip between it and the pane's edge was painted as part of drawing
    // the well, and `_Draw` draws the rectangle after, on top of it.
    private Vector2 Corner => Texture == null ? Vector2.Zero
                            : ((Size - Texture.GetSize() * Zoom) / 2f).Floor();

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), DesignerTheme.Well, true);
        if (Texture == null)
        {
            return;
        }
        // For a 400×300 pane and a 64×48 texture, Zoom is 6, so this rectangle is 384×288 with its
        // corner at (8, 6).
        var r = new Rect2(Corner, Texture.GetSize() * Zoom);

        // A light chequerboard behind, so a fully transparent area reads as a gap rather than as
        // another shade of panel. Cells two of Zoom per side: always a whole number (never under 4),
        // and fine enough that one of them is never mistaken for a pixel.
        var cell = Math.Max(4, Zoom * 2);
        for (int cy = (int)r.Position.Y; cy < (int)r.End.Y; cy += cell)
        for (int cx = (int)r.Position.X; cx < (int)r.End.X; cx += cell)
        {
            // Parity is counted from the rectangle's corner, so the corner cell is always filled,
            // wherever the sheet sits in the pane.
            if (((cx - (int)r.Position.X) / cell + (cy - (int)r.Position.Y) / cell) % 2 != 0) continue;
            // The last row and column are clipped to the sheet's edge. With a width of 100 and
            // cells of 8, the final column is 4 wide.
            DrawRect(new Rect2(cx, cy, Math.Min(cell, r.End.X - cx), Math.Min(cell, r.End.Y - cy)),
                     DesignerTheme.Line, true);
        }
        // Drawn last, so the chequer shows only through transparent texels.
        DrawTextureRect(Texture, r, false);
    }

    // Centre of a sheet pixel in this control's local space.
    public Vector2 PointAt(Vector2I pixel)
        => Corner + (new Vector2(pixel.X - Cell.X, pixel.Y - Cell.Y) + Vector2.One * 0.5f) * Zoom;

    private Vector2I? At(Vector2 local)
    {
        if (Texture == null) return null;
        // Floor rather than truncation keeps points just left of or above the corner negative.
        // Truncation would fold them onto pixel 0.
        var p = ((local - Corner) / Zoom).Floor();
        if (p.X < 0 || p.Y < 0 || p.X >= Texture.GetWidth() || p.Y >= Texture.GetHeight()) return null;
        // For example, with Cell.X of 32, texture column 3 reports sheet column 35.
        return new Vector2I((int)p.X + Cell.X, (int)p.Y + Cell.Y);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion m)
        {
            Hovered?.Invoke(At(m.Position));
        }
        else if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left
                 && At(b.Position) is { } p)
        {
            Clicked?.Invoke(p);
        }
    }
}
