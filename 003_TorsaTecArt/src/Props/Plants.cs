using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Fields;

namespace TorsaTec.Art.Props;

/// <summary>Crossed-card foliage and ground dressing — the sprite-era secret of making big
/// plants out of four rectangles. Cards stand on random azimuths around the point, each sway-
/// weighted at its top; the cluster picks one cell of the atlas row for its kind.</summary>
public static class Plants
{
    /// <summary>Short grass/flower tuft.</summary>
    public static void Tuft(Surface s, Rng rng, Vector3 at, float size = 0.5f, int variants = 3)
        => Crossed(s, rng, at, cards: 3, step: MathF.PI / 3, half: size * 0.75f,
                   height: () => size * 0.5f * rng.Uniform(0.8, 1.2), variants, mat: 0);

    /// <summary>Bushy shrub.</summary>
    public static void Leafy(Surface s, Rng rng, Vector3 at, float size = 0.9f, int variants = 3)
        => Crossed(s, rng, at, cards: 3, step: MathF.PI / 3, half: size * 0.5f,
                   height: () => size * 0.9f * rng.Uniform(0.85, 1.15), variants, mat: 0);

    /// <summary>Flower cluster — short cards.</summary>
    public static void Flowers(Surface s, Rng rng, Vector3 at, float size = 0.4f, int variants = 3)
        => Crossed(s, rng, at, cards: 2, step: MathF.PI / 2, half: size * 0.7f,
                   height: () => size * 0.5f, variants, mat: 0.5f);

    /// <summary>Reeds / marsh grass / vine banks — tall and thin.</summary>
    public static void Reeds(Surface s, Rng rng, Vector3 at, float size = 0.8f, int variants = 3)
        => Crossed(s, rng, at, cards: 2, step: MathF.PI / 2, half: size * 0.25f,
                   height: () => size * rng.Uniform(0.85, 1.1), variants, mat: 0.5f);

    /// <summary>Lily pad: irregular floating disc with a notch, optional tiny petal tuft.
    /// Returns nothing — it is its own little mesh to merge.</summary>
    public static void LilyPad(Surface s, Rng rng, Vector3 at, float r, bool flower)
    {
        var up = Vector3.UnitY;
        var w0 = rng.Uniform(0, 2 * Math.PI);
        var notch = 0.5f;
        var c = s.AddVert(at, up, new Vector2(), 0.62f, 0, 0, null);
        const int seg = 12;
        int[] outer = new int[seg + 1], inner = new int[seg + 1];
        for (int i = 0; i <= seg; i++)
        {
            // The ring skips a gap of `notch` radians (0.5) centred on w0, giving the notch. i
            // runs to seg inclusive so both edges of the gap get a vertex, and the ring is left
            // open.
            float a = w0 + notch / 2 + (2 * MathF.PI - notch) * i / seg;
            var d = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            // The outer array holds the 0.78r ring and the inner array holds the full-radius rim.
            // The names are swapped relative to radius.
            outer[i] = s.AddVert(at + d * (r * 0.78f), up, new Vector2(), 0.5f, 0, 0, null);
            inner[i] = s.AddVert(at + d * r, up, new Vector2(), 0.12f, 0, 0, null);   // rim dark
        }
        for (int i = 0; i < seg; i++)
        {
            // Winding c, i+1, i faces the fan upward. Reversing it would flip the pad.
            s.Tri(c, outer[i + 1], outer[i]);
            s.Quad(outer[i], outer[i + 1], inner[i + 1], inner[i]);
        }
        if (!flower) return;
        // Only half a turn is drawn because the two cards are a quarter turn apart and each is
        // symmetric.
        float a0 = rng.Uniform(0, Math.PI);                           // two crossed overlapping cards
        var len = r * 0.35f; var tall = r * 0.45f;
        for (int k = 0; k < 2; k++)
        {
            var dir = new Vector3(MathF.Cos(a0 + k * MathF.PI / 2), 0, MathF.Sin(a0 + k * MathF.PI / 2)) * len;
            // Lifted 0.01 above the pad to avoid z-fighting with it.
            var b = at + up * 0.01f;
            // Cards splay out to 1.3x width at the top for a petal shape. Material channel 1
            // separates them from the pad's 0.
            s.Quad(s.AddVert(b - dir, up, new Vector2(), 0.35f, 1, 0, null),
                   s.AddVert(b + dir, up, new Vector2(), 0.35f, 1, 0, null),
                   s.AddVert(b + dir * 1.3f + up * tall, up, new Vector2(), 0.8f, 1, 0, null),
                   s.AddVert(b - dir * 1.3f + up * tall, up, new Vector2(), 0.8f, 1, 0, null));
        }
    }

    /// <summary>Four (or few) alpha-cut-style blade cards around <paramref name="at"/>.</summary>
    static void Crossed(Surface s, Rng rng, Vector3 at, int cards, float step, float half,
                        Func<float> height, int variants, float mat)
    {
        // Azimuth in [0, π) is enough because each card spans both sides of the point.
        float a0 = rng.Uniform(0, Math.PI);
        // One atlas cell is chosen per cluster, so every card in a tuft shows the same variant.
        // rng.Int(0, variants) is the cell index.
        var uv = UvRect.Cell(rng.Int(0, variants), variants);
        var up = Vector3.UnitY;
        for (int i = 0; i < cards; i++)
        {
            float a = a0 + i * step;
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a)) * half;
            // height() is called per card, so Tuft and Leafy cards differ in height while Flowers
            // cards do not.
            float top = height();
            var b0 = at - dir; var b1 = at + dir;
            // The fourth value is 1 only on the top vertices. It is the sway weight, so the base
            // stays planted.
            s.Quad(s.AddVert(b0, up, new Vector2(uv.U0, 1), 0.5f, mat, 0, null),
                   s.AddVert(b1, up, new Vector2(uv.U1, 1), 0.5f, mat, 0, null),
                   s.AddVert(b1 + up * top, up, new Vector2(uv.U1, 0), 0.5f, mat, 1, null),
                   s.AddVert(b0 + up * top, up, new Vector2(uv.U0, 0), 0.5f, mat, 1, null));
        }
    }
}
