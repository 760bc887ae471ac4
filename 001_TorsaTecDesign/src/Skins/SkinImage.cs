namespace TorsaTec.Design.Skins;

/// <summary>RGBA8 pixels, top-left.</summary>
public sealed record SkinImage(byte[] Rgba, int Width, int Height)
{
    public SkinImage Crop((int X, int Y, int W, int H) cell)
    {
        // The box is clamped at the left and top only; width and height are cut at the right and
        // bottom edges, so a box starting off the image is not shifted in.
        int x = Math.Max(0, cell.X), y = Math.Max(0, cell.Y), w = Math.Max(0, Math.Min(cell.W, Width - cell.X)),
            h = Math.Max(0, Math.Min(cell.H, Height - cell.Y));
        // A box wholly off the right or bottom gives a size clamped to zero, and so an empty
        // array.
        byte[] o = new byte[Math.Max(0, w) * Math.Max(0, h) * 4];
        for (int r = 0; r < h; r++)
            Array.Copy(Rgba, ((y + r) * Width + x) * 4, o, r * w * 4, w * 4);
        return new(o, w, h);
    }

    /// <summary>Smallest box around the opaque pixels; the whole image where there are none.</summary>
    public (int X, int Y, int W, int H) Box()
    {
        // Starting max at -1 marks that no opaque pixel was found.
        int minX = Width, minY = Height, maxX = -1, maxY = -1;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (Rgba[(y * Width + x) * 4 + 3] >= 128)
                {
                    minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                }
        // A pixel counts as opaque at alpha 128 or more; one at (2,3) alone gives (2,3,1,1).
        return maxX < 0 ? (0, 0, Width, Height) : (minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>
    /// An image with no opaque pixels comes back whole, not empty.
    /// </summary>
    public SkinImage Trim() => Crop(Box());

    public string DataUri() =>
        "data:image/png;base64," + Convert.ToBase64String(Png.Encode(Rgba, Width, Height));
}

/// <summary>One Pokémon's row in a skin sweep: its art before and in each place, and its flags.</summary>
public sealed record SweepTile(
    int Dex, string Sprite, string Name,
    SkinImage Before, SkinImage Race, SkinImage Portrait, SkinImage Battle,
    IReadOnlyList<SkinFlag> Flags)
{
    /// <summary>
    /// One bad flag makes the whole row bad.
    /// </summary>
    public bool Bad => Flags.Any(f => f.Bad);
}
