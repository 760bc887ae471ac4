using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A SubViewport that pixel-art patches are drawn onto, each in its own slot on a shelf. It grows to
/// hold whatever has been taken.
/// </summary>
public partial class PixelSheet : SubViewport
{
    public const string NodeName = "PixelSheet";

    private const int MaxWidth = 4096;
    private int _bottom;

    private const int Gutter = 4;
    private readonly List<Rect2I> _free = new();

    private readonly List<(int Y, int Row, int Right)> _shelves = new();

    public PixelSheet()
    {
        Name = NodeName;
        // Starts one pixel square and grows only as slots are taken.
        Size = Vector2I.One;
        TransparentBg = true;
        Disable3D = true;
        RenderTargetUpdateMode = UpdateMode.WhenParentVisible;
        // Nearest filtering keeps the drawn cells crisp when sampled.
        CanvasItemDefaultTextureFilter = DefaultCanvasItemTextureFilter.Nearest;
    }

    public static PixelSheet Above(Node node)
    {
        // Looks up the tree for a sibling sheet, stopping at the first viewport so a sheet is
        // never shared across one.
        for (Node above = node.GetParent(); above != null && above is not Viewport; above = above.GetParent())
            if (above.GetNodeOrNull<PixelSheet>(NodeName) is { } sheet)
                return sheet;
        return null;
    }

    /// <summary>A slot big enough to burn <paramref name="size"/> pixels into.</summary>
    public Rect2I Take(Vector2I size)
    {
        // Slots round up to a multiple of four and add a four-pixel gutter: 10 by 3 takes a 16 by
        // 8 room.
        Vector2I room = new(Up(size.X) + Gutter, Up(size.Y) + Gutter);

        // Freed rooms are reused only on an exact room-size match.
        for (var i = 0; i < _free.Count; i++)
            if (_free[i].Size == room)
            {
                Rect2I free = _free[i];
                _free.RemoveAt(i);
                return new Rect2I(free.Position, size);
            }

        // Shelves hold one room height each and fill left to right up to 4096 pixels wide.
        var row = _shelves.FindIndex(sh => sh.Row == room.Y && sh.Right + room.X <= MaxWidth);
        if (row < 0)
        {
            _shelves.Add((_bottom, room.Y, 0));
            _bottom += room.Y;
            row = _shelves.Count - 1;
        }

        (var y, var _, var right) = _shelves[row];
        Rect2I slot = new(right, y, size);
        _shelves[row] = (y, room.Y, right + room.X);
        // The viewport only ever grows, to cover the rightmost and lowest slot taken.
        Size = new Vector2I(Mathf.Max(Size.X, right + room.X), Mathf.Max(Size.Y, _bottom));
        return slot;
    }

    /// <summary>Back to the pool, for a later patch of the same size.</summary>
    public void Give(Rect2I patch)
    {
        // Stores the rounded room, matching what Take compares against.
        _free.Add(new Rect2I(patch.Position, new Vector2I(Up(patch.Size.X) + Gutter, Up(patch.Size.Y) + Gutter)));
    }

    private static int Up(int pixels)
    {
        return (pixels + Gutter - 1) / Gutter * Gutter;
    }
}
