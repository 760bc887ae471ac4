namespace TorsaTec.Design.Skins;

/// <summary>
/// One piece of art a skin repaints: its normal and shiny pixels (RGBA, top-left), its size, the
/// surface it is drawn on, the backdrop pixels it leaves alone, the cells a sheet is cut into, and
/// its own drawn markings by kind.
/// </summary>
public sealed record SkinPicture(byte[] Normal, byte[] Shiny, int Width, int Height, SkinSurface Surface,
    Backdrop? Backdrop, IReadOnlyList<(int X, int Y, int W, int H)>? Cells,
    IReadOnlyDictionary<string, byte[]>? Drawn)
{
    /// <summary>A sheet's cells, row by row; a frame size of 0 makes one cell of the whole sheet.</summary>
    public static IReadOnlyList<(int X, int Y, int W, int H)> Grid(int width, int height, int frameWidth, int frameHeight)
    {
        if (frameWidth <= 0 || frameHeight <= 0) return [(0, 0, width, height)];
        var cells = new List<(int X, int Y, int W, int H)>();
        for (int y = 0; y + frameHeight <= height; y += frameHeight)
            for (int x = 0; x + frameWidth <= width; x += frameWidth)
                cells.Add((x, y, frameWidth, frameHeight));
        return cells;
    }
}
