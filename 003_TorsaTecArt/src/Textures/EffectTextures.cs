using TorsaTec.Art.Fields;
using TorsaTec.Art.Imaging;

namespace TorsaTec.Art.Textures;

/// <summary>Procedural sprites for effects.</summary>
public static class EffectTextures
{
    /// <summary>A soft round puff of smoke or dust: lighter toward the top, clear outside a noisy rim.</summary>
    public static Pixmap Puff(long seed = 61, int size = 16)
    {
        var noise = Noise.Value(size, size, 4, seed);
        var v = new float[size, size];
        var on = new bool[size, size];
        float c = (size - 1) / 2f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float r = MathF.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / (size / 2f);
                on[y, x] = r < 0.75f + 0.25f * noise[y, x];
                v[y, x] = 0.45f + 0.4f * (1 - y / (float)size) + 0.1f * noise[y, x];
            }
        return ToneMap.Make(v, alpha: on);
    }
}
