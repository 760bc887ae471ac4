using TorsaTec.Art.Imaging;

namespace TorsaTec.Art.Textures;

/// <summary>Procedural paving for squares and paths.</summary>
public static class PavingTextures
{
    /// <summary>Square slabs, four to a side, each a little lighter or darker, with dark joints.</summary>
    public static Pixmap Slabs(long seed = 51, int size = 48)
    {
        var rng = new Rng(seed);
        int cell = size / 4;
        var drift = new float[4, 4];
        for (int j = 0; j < 4; j++) for (int i = 0; i < 4; i++) drift[j, i] = rng.Uniform(-0.08, 0.08);
        var v = new float[size, size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                v[y, x] = x % cell == 0 || y % cell == 0 ? 0.25f : 0.5f + drift[Math.Min(3, y / cell), Math.Min(3, x / cell)];
        return ToneMap.Make(v);
    }

    /// <summary>Irregular flagstones: each pixel belongs to the nearest of <paramref name="per"/>×<paramref name="per"/>
    /// jittered seeds (wrapping, so the tile repeats); the joint runs where two stones meet.</summary>
    public static Pixmap Flags(long seed = 53, int size = 48, int per = 5)
    {
        var rng = new Rng(seed);
        float cell = size / (float)per;
        var pts = new List<(float X, float Y, float Tone)>();
        for (int j = 0; j < per; j++)
            for (int i = 0; i < per; i++)
                pts.Add(((i + rng.Uniform(0.2, 0.8)) * cell, (j + rng.Uniform(0.2, 0.8)) * cell, rng.Uniform(0.42, 0.58)));
        var v = new float[size, size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float best = float.MaxValue, second = float.MaxValue, tone = 0.5f;
                foreach (var p in pts)
                {
                    float dx = MathF.Abs(x - p.X), dy = MathF.Abs(y - p.Y);
                    dx = MathF.Min(dx, size - dx); dy = MathF.Min(dy, size - dy);
                    float d = MathF.Sqrt(dx * dx + dy * dy);
                    if (d < best) { second = best; best = d; tone = p.Tone; }
                    else if (d < second) second = d;
                }
                v[y, x] = second - best < 1.2f ? 0.22f : tone;
            }
        return ToneMap.Make(v);
    }
}
