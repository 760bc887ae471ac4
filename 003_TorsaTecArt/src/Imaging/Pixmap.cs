using TorsaTec.Art.Color;

namespace TorsaTec.Art.Imaging;

/// <summary>An RGBA8 image, rows top to bottom; <see cref="Bytes"/> is the raw buffer.</summary>
public sealed class Pixmap(int w, int h)
{
    public int Width { get; } = w;
    public int Height { get; } = h;
    /// <summary>Four bytes a pixel, R G B A, row-major.</summary>
    public byte[] Bytes { get; } = new byte[w * h * 4];

    public Rgba this[int x, int y]
    {
        get { int i = (y * Width + x) * 4; return new(Bytes[i], Bytes[i + 1], Bytes[i + 2], Bytes[i + 3]); }
        set { int i = (y * Width + x) * 4; Bytes[i] = value.R; Bytes[i + 1] = value.G; Bytes[i + 2] = value.B; Bytes[i + 3] = value.A; }
    }

    /// <summary>Copies <paramref name="src"/> in with its top-left at (x, y), clipped to this image.
    /// With <paramref name="checkerCells"/>, its clear pixels show a grey 4-pixel checker instead.</summary>
    public void Blit(Pixmap src, int x, int y, bool checkerCells)
    {
        for (int j = 0; j < src.Height; j++)
            for (int i = 0; i < src.Width; i++)
            {
                int tx = x + i, ty = y + j;
                if (tx < 0 || ty < 0 || tx >= Width || ty >= Height) continue;
                Rgba c = src[i, j];
                if (checkerCells && c.A == 0) c = ((i / 4 + j / 4) & 1) == 0 ? new(96, 96, 96) : new(160, 160, 160);
                this[tx, ty] = c;
            }
    }

    /// <summary>Modulo that is never negative, for wrapping tile coordinates.</summary>
    public static int Mod(int a, int n) => ((a % n) + n) % n;
}
