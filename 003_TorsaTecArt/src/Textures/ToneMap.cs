/*
 * Turns tone grids into greyscale Pixmaps with red and blue from the tone, green from an optional
 * second grid, and alpha from an optional mask; Row lays finished tiles side by side, Filled
 * builds constant grids, and Roll shifts a grid with wraparound.
 */
using TorsaTec.Art.Color;
using TorsaTec.Art.Imaging;

namespace TorsaTec.Art.Textures;

/// <summary>The shared 6-step record ramp every surface quantises through.</summary>
public static class ToneMap
{
    public static Pixmap Make(float[,] tone, int? steps = 6, float[,]? green = null, bool[,]? alpha = null)
    {
        int h = tone.GetLength(0), w = tone.GetLength(1);
        var img = new Pixmap(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double t = tone[y, x];
                // Snaps the tone to multiples of 1/steps, so 0.58 with six steps gives 3.48,
                // rounds to 3 and becomes 0.5; a null steps keeps the tone continuous.
                if (steps is { } s) t = Math.Round(t * s, MidpointRounding.ToEven) / s;  // half-to-even rounding
                byte m = Byte(t);
                byte g = green is null ? m : Byte(green[y, x]);   // optional tempering: deviation from the shared scale
                img[x, y] = new Rgba(m, g, m, alpha is null || alpha[y, x] ? (byte)255 : (byte)0);
            }
        return img;
    }

    public static Pixmap Row(IReadOnlyList<Pixmap> cells)
    {
        // Takes its height from the first cell, so the list needs at least one cell.
        var strip = new Pixmap(cells.Sum(c => c.Width), cells[0].Height);
        int x = 0;
        foreach (var c in cells) { strip.Blit(c, x, 0, checkerCells: false); x += c.Width; }
        return strip;
    }

    /// <summary>
    /// Clamps to 0..1, then truncates, so 0.5 gives 127.
    /// </summary>
    static byte Byte(double v) => (byte)(Math.Clamp(v, 0, 1) * 255);

    internal static float[,] Filled(int w, int h, float v)
    {
        var a = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                a[y, x] = v;
        return a;
    }

    internal static T[,] Roll<T>(T[,] a, int dy, int dx)
    {
        int h = a.GetLength(0), w = a.GetLength(1);
        var o = new T[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                o[y, x] = a[Pixmap.Mod(y - dy, h), Pixmap.Mod(x - dx, w)];
        return o;
    }
}
