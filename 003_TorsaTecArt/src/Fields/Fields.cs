using System;

namespace TorsaTec.Art.Fields;

/// <summary>Bayer 4×4 ordered dither. Values ∈ [0,1), mean 0.5.</summary>
public static class Dither
{
    /// <summary>
    /// At maps entry e to (e + 0.5) / 16, so entry 0 gives 0.03125 and no value reaches 0 or 1.
    /// Coordinates are masked with &amp; 3, so negative ones wrap too: -1 reads column 3.
    /// </summary>
    private static readonly int[] Bayer4 = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

    /// <summary>Bayer value at tile coords (any integers; wraps 4×4).</summary>
    public static float At(int x, int y) => (Bayer4[(y & 3) * 4 + (x & 3)] + .5f) / 16f;

    /// <summary>Quantize t∈[0,1] to an n-step ladder with ordered dither: dither=0 is plain
    /// round-half-up, larger values spread the threshold by the Bayer pattern.</summary>
    public static int Quantize(double t, int n, int x, int y, double dither = .5)
        => Math.Clamp((int)Math.Floor(Math.Clamp(t, 0, 1) * (n - 1) + .5 + (At(x, y) - .5) * dither), 0, n - 1);
}

/// <summary>Value noise: smooth, tileable (lattice indices wrap), deterministic.</summary>
public static class Noise
{
    /// <summary>Quintic fade.</summary>
    private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);

    /// <summary>Value noise over <paramref name="cellsX"/> × <paramref name="cellsY"/> lattice cells,
    /// tiled on both axes.</summary>
    public static float[,] Value(int w, int h, int cellsX, int cellsY, long seed)
    {
        // The lattice is drawn row by row from one Rng, so the same seed and cell counts always
        // give the same field. Reordering these loops changes the pattern.
        var rng = new Rng(seed);
        var lat = new double[cellsY, cellsX];
        for (int j = 0; j < cellsY; j++) for (int i = 0; i < cellsX; i++) lat[j, i] = rng.Next();
        var o = new float[h, w];
        for (int y = 0; y < h; y++)
        {
            double fy = (double)y / h * cellsY;
            // cellsY must be at least 1. y1 wraps the last cell back to row 0, which is what makes
            // the field tile. The %= keeps y0 in range even if rounding lands fy on cellsY.
            int y0 = (int)Math.Floor(fy), y1 = (y0 + 1) % cellsY; y0 %= cellsY;
            // The quintic fade has zero slope and curvature at 0 and 1, so no creases show at cell
            // borders.
            double ty = Fade(fy - Math.Floor(fy));
            for (int x = 0; x < w; x++)
            {
                double fx = (double)x / w * cellsX;
                int x0 = (int)Math.Floor(fx), x1 = (x0 + 1) % cellsX; x0 %= cellsX;
                double tx = Fade(fx - Math.Floor(fx));
                double a = lat[y0, x0] + (lat[y0, x1] - lat[y0, x0]) * tx;
                double b = lat[y1, x0] + (lat[y1, x1] - lat[y1, x0]) * tx;
                o[y, x] = (float)(a + (b - a) * ty);
            }
        }
        return o;
    }

    /// <summary>
    /// Picks cellsY so cells stay near square, with a minimum of 1: w 256, h 128 and cells 8 give
    /// 4.
    /// </summary>
    public static float[,] Value(int w, int h, int cells, long seed) =>
        Value(w, h, cells, Math.Max(1, (int)Math.Round(cells * (double)h / w)), seed);

    /// <summary>fBm: a weighted sum of value-noise octaves. Each octave doubles the cell counts,
    /// multiplies its weight by <paramref name="gain"/> and uses its own seed; the sum is divided by
    /// the total weight.</summary>
    public static float[,] Fbm(int w, int h, int cells, int octaves = 4, long seed = 0, double gain = .5,
                               int? cellsY = null)
    {
        int cy = cellsY ?? Math.Max(1, (int)Math.Round((double)cells * h / w));
        var sum = new float[h, w];
        double weight = 1, norm = 0; int c = cells;
        for (int o = 0; o < octaves; o++)
        {
            // Octave o uses seed + 101·o, so the layers differ yet stay reproducible.
            var layer = Value(w, h, c, cy, seed + 101 * o);
            for (int v = 0; v < h; v++) for (int u = 0; u < w; u++) sum[v, u] += (float)(weight * layer[v, u]);
            // octaves must be at least 1 because norm divides the sum. With gain 0.5 and 4
            // octaves, norm ends at 1.875.
            norm += weight; weight *= gain; c *= 2; cy *= 2;
        }
        for (int v = 0; v < h; v++) for (int u = 0; u < w; u++) sum[v, u] = (float)(sum[v, u] / norm);
        return sum;
    }
}
