namespace TorsaTec.Design.Skins;

/// <summary>PNG files as RGBA8 pixels, top-left, through the BigGustave package.</summary>
public static class Png
{
    /// <summary>The pixels and size of a png file.</summary>
    public static (byte[] px, int w, int h)? Read(string path)
    {
        using var stream = File.OpenRead(path);
        var png = BigGustave.Png.Open(stream);
        var px = new byte[png.Width * png.Height * 4];
        for (int y = 0; y < png.Height; y++)
            for (int x = 0; x < png.Width; x++)
            {
                var p = png.GetPixel(x, y);
                int o = (y * png.Width + x) * 4;
                px[o] = p.R; px[o + 1] = p.G; px[o + 2] = p.B; px[o + 3] = p.A;
            }
        return (px, png.Width, png.Height);
    }

    /// <summary>RGBA8 pixels as a png file's bytes.</summary>
    public static byte[] Encode(byte[] rgba, int width, int height)
    {
        var builder = BigGustave.PngBuilder.Create(width, height, true);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4;
                builder.SetPixel(new BigGustave.Pixel(rgba[o], rgba[o + 1], rgba[o + 2], rgba[o + 3], false), x, y);
            }
        using var stream = new MemoryStream();
        builder.Save(stream);
        return stream.ToArray();
    }
}
