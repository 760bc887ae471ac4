using TorsaTec.Art.Color;
using TorsaTec.Art.Fields;
using TorsaTec.Art.Imaging;

namespace TorsaTec.Art.Textures;

/// <summary>Procedural tile textures for the route's built world.</summary>
///
/// <remarks>
/// Each texture is a deterministic height field quantised through a shared <c>ToneMap</c>, so the
/// whole ground family speaks one palette. Stone and Wood are single tiles that repeat along their
/// run; Asphalt, Dirt, and Grass are larger patches that tile.
/// </remarks>
public static class SurfaceTextures
{
    /// <summary>Aged masonry: 24×24 blocks with a mortar grid.</summary>
    public static Pixmap Stone(long seed = 31, int w = 24, int h = 24)
    {
        // The same seed drives the base noise and the placement stream, so a given seed always
        // yields the same tile.
        var rng = new Rng(seed);
        var noise = Noise.Value(w, h, 4, seed);
        float[,] v = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                v[y, x] = noise[y, x] > 0.7f ? 0.58f : noise[y, x] < 0.3f ? 0.42f : 0.5f;
        for (int i = 0; i < 9; i++)  // crack chips
        {
            int cy = rng.Int(0, h), cx = rng.Int(0, w);
            v[cy, cx] = 0.25f;
            // The chip's lower neighbour wraps to row 0 at the bottom edge, so the tile still
            // repeats without a seam.
            if (rng.Next() < 0.5) v[(cy + 1) % h, cx] = 0.62f;
        }
        // The crack walks down one row per step and right by zero or one column; the modulo on
        // both axes wraps it across the tile edges.
        for (int x0 = rng.Int(0, w), y0 = rng.Int(0, h), x = 0; x < 10; x++)  // a hairline crack
        {
            v[y0 % h, x0 % w] = 0.22f;
            x0 += rng.Int(0, 2);
            y0 += 1;
        }
        // The weights sum to 1.0, so the mixed green stays in the 0..1 range of its noise inputs.
        var body = Mix(Noise.Value(w, h, 6, seed + 1), 0.6f, Noise.Value(w, h, 12, seed + 2), 0.4f);
        return ToneMap.Make(v, steps: 6, green: body);
    }

    /// <summary>Weathered timber: 24×24 planks broken by dark grain and iron nail heads.</summary>
    public static Pixmap Wood(long seed = 61, int w = 24, int h = 24)
    {
        var rng = new Rng(seed);
        var v = ToneMap.Filled(w, h, 0.5f);
        // Zero is listed twice, so half the columns keep the base tone and the rest shift lighter
        // or darker by 0.08.
        float[] drift = [-0.08f, 0f, 0f, 0.08f];
        for (int x = 0; x < w; x++)
        {
            float tone = rng.Pick(drift);
            for (int y = 0; y < h; y++)
                v[y, x] = x % 8 == 0 ? 0.22f          // plank gap
                        : x % 8 == 1 ? 0.66f          // plank catch
                        : v[y, x] + tone;
        }
        for (int i = 0; i < 10; i++)  // grain
        {
            int x0 = rng.Int(0, w), y0 = rng.Int(0, h), len = rng.Int(3, 9);
            for (int j = 0; j < len; j++) v[(y0 + j) % h, x0] = 0.36f;
        }
        // The nail centre stays two cells in from each side, and Mod wraps the ±1 arms only
        // vertically.
        int cx = rng.Int(2, w - 2), cy = rng.Int(0, h);  // nail heads
        foreach (var (dx, dy, tone) in new (int, int, float)[] { (0, 0, 0.2f), (1, 0, 0.3f), (0, 1, 0.3f), (-1, 0, 0.62f), (0, -1, 0.62f) })
            v[Pixmap.Mod(cy + dy, h), Pixmap.Mod(cx + dx, w)] = tone;
        return ToneMap.Make(v, steps: 6, green: Noise.Value(w, h, 4, seed + 1));
    }

    /// <summary>Asphalt: noisy slate field with sparse dark chips.</summary>
    public static Pixmap Asphalt(long seed = 66, int w = 24, int h = 24)
    {
        var rng = new Rng(seed);
        var noise = Noise.Value(w, h, 2, seed);
        float[,] v = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                v[y, x] = 0.52f + (noise[y, x] - 0.5f) * 0.14f;
        for (int i = 0; i < 18; i++)
            v[rng.Int(0, h), rng.Int(0, w)] = rng.Next() < 0.5 ? 0.7f : 0.36f;
        return ToneMap.Make(v);
    }

    /// <summary>Cracked earth: a 48×48 tiling patch with crack lines.</summary>
    public static Pixmap Dirt(long seed = 71, int w = 48, int h = 48)
    {
        var rng = new Rng(seed);
        var noise = Noise.Value(w, h, 5, seed);
        float[,] v = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                v[y, x] = noise[y, x] > 0.62f ? 0.58f : noise[y, x] < 0.38f ? 0.44f : 0.5f;
        for (int i = 0; i < 26; i++)  // cracks
        {
            int x0 = rng.Int(0, w), y0 = rng.Int(0, h);
            for (int j = 0; j < 3; j++)
                v[(y0 + (j == 1 ? 1 : 0)) % h, (x0 + j) % w] = 0.3f;
        }
        for (int i = 0; i < 20; i++)  // pebble highlights
        {
            int cx = rng.Int(0, w), cy = rng.Int(0, h);
            v[cy, cx] = 0.7f;
            // A dark cell under each highlight gives a pebble a lit top and a shadowed underside.
            v[(cy + 1) % h, cx] = 0.32f;
        }
        return ToneMap.Make(v);
    }

    /// <summary>Grass as clumps and tufts on a flat field; tiles with no seam.</summary>
    public static Pixmap Grass(long seed = 10, int size = 48)
    {
        var rng = new Rng(seed);
        // The depth field only biases tip odds and spacing; it never sets a tone directly.
        var depth = Noise.Fbm(size, size, octaves: 2, cells: 3, seed: seed + 3);
        var v = new int[size, size];
        for (int r = 0; r < size; r++)
            for (int c = 0; c < size; c++)
                v[r, c] = 2;                                        // flat ground
        for (int c = 0; c < size; c++)
        {
            int start = rng.Int(0, size), y = start;
            // Each column runs about one full height from a random start and wraps through the
            // modulo, so clumps stay continuous across the vertical seam.
            while (y - start < size - 2)
            {
                float d = depth[y % size, c];
                int len = rng.Int(2, 4);
                for (int i = 0; i < len; i++) v[(y + i) % size, c] = 1;          // dark clump
                // Deeper cells get a higher chance of a light tip, between 50% at d = 0 and 80% at
                // d = 1.
                if (rng.Next() < 0.5 + 0.3 * d) v[Pixmap.Mod(y - 1, size), c] = 3; // caught-light tip
                // The gap upper bound is exclusive, so the gap is 2..4 where d > 0.5 and 2..5
                // elsewhere, packing clumps tighter in deep areas.
                y += len + rng.Int(2, d > 0.5f ? 5 : 6);
            }
        }
        var t = new float[size, size];
        for (int r = 0; r < size; r++)
            for (int c = 0; c < size; c++)
                t[r, c] = v[r, c] / 4f;
        var body = Mix(Noise.Value(size, size, 4, seed + 1), 0.55f, Noise.Value(size, size, 12, seed + 2), 0.45f);
        return ToneMap.Make(t, steps: null, green: body);
    }

    /// <summary>Quarried banks: stepped stone beds with a wet seam.</summary>
    public static Pixmap Strata(long seed = 41, int w = 24, int h = 24)
    {
        var rng = new Rng(seed);
        var v = ToneMap.Filled(w, h, 0.5f);
        float[] drift = [-0.08f, 0f, 0.08f];
        int y = 0, d = 0;
        while (y < h)
        {
            int thick = rng.Int(3, 8);
            float tone = 0.5f + rng.Pick(drift);
            // A one-row noise line per bed gives each bed its own wavy top, offset by the bed
            // index.
            var noise = Noise.Value(w, 1, 4, cellsY: 1, seed: seed + d);
            for (int x = 0; x < w; x++)
            {
                // Noise in 0..1 shifts the bed start by -1..2 rows; Mod wraps negative rows to the
                // bottom of the tile.
                int y0 = y + (int)(noise[0, x] * 3.5f) - 1;
                for (int j = 0; j < thick; j++)
                    v[Pixmap.Mod(y0 + j, h), x] = tone;
                v[Pixmap.Mod(y0, h), x] = tone + 0.17f;       // wet seam
                // The joint is written after the seam, so a bed one row thick ends up as joint
                // only.
                v[Pixmap.Mod(y0 + thick - 1, h), x] = 0.2f;   // bed joint
            }
            // The last bed may run past h; Mod wraps the overflow onto the top rows.
            y += thick;
            d++;
        }
        for (int i = 0; i < 1; i++)  // weathering streak
        {
            int x0 = rng.Int(0, w), y0 = rng.Int(0, h), len = rng.Int(3, 7);
            for (int j = 0; j < len; j++)
                v[Pixmap.Mod(y0 + j, h), Pixmap.Mod(x0 + j / 3, w)] = 0.2f;
        }
        for (int i = 0; i < 6; i++)  // highlight chips
        {
            int cx = rng.Int(0, w), cy = rng.Int(0, h);
            v[cy, cx] = 0.72f;
            v[Pixmap.Mod(cy + 1, h), cx] = 0.3f;
        }
        return ToneMap.Make(v, green: Noise.Value(w, h, 4, seed + 1));
    }

    /// <summary>Compacted sand: 24×24 grain field with a few firmer spots.</summary>
    public static Pixmap Sand(long seed = 43, int w = 24, int h = 24)
    {
        var rng = new Rng(seed);
        var noise = Noise.Value(w, h, 3, seed);
        float[,] v = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                v[y, x] = noise[y, x] > 0.66f ? 0.6f : 0.5f;
        for (int i = 0; i < 18; i++)  // compaction spots
            v[rng.Int(0, h), rng.Int(0, w)] = rng.Next() < 0.5 ? 0.33f : 0.68f;
        return ToneMap.Make(v, green: Noise.Value(w, h, 4, seed + 1));
    }

    /// <summary>Station floor plate: four 24×24 slabs with recessed channels and rivets, seam-clean when tiled.</summary>
    public static Pixmap Plate(long seed = 45, int w = 48, int h = 48)
    {
        var rng = new Rng(seed);
        var v = ToneMap.Filled(w, h, 0.5f);
        float[] drift = [-0.05f, 0f, 0.05f];
        var grain = Noise.Value(1, h, 1, cellsY: 12, seed: seed);
        // The loops step by 24 and index y0 + dy + 1 directly, so w and h must be multiples of 24
        // or the writes fall outside the array.
        for (int y0 = 0; y0 < h; y0 += 24)
            for (int x0 = 0; x0 < w; x0 += 24)
            {
                float tone = 0.5f + rng.Pick(drift);
                for (int y = y0; y < y0 + 24; y++)
                    for (int x = x0; x < x0 + 24; x++)
                        v[y, x] = tone + (grain[y, 0] > 0.6f ? 0.04f : 0f);
                foreach (var (dx, dy) in new[] { (4, 4), (19, 4), (4, 19), (19, 19) })  // rivets
                {
                    v[y0 + dy, x0 + dx] = 0.72f;
                    v[y0 + dy + 1, x0 + dx + 1] = 0.3f;
                }
            }
        // Channels are drawn after the slabs and rivets, so they always cover slab edges: dark at
        // offset 0 and light at offset 1.
        for (int y = 0; y < h; y++)      // recessed grid channels
            for (int x = 0; x < w; x++)
                if (x % 24 == 0 || y % 24 == 0) v[y, x] = 0.2f;
                else if (x % 24 == 1 || y % 24 == 1) v[y, x] = 0.64f;
        for (int i = 0; i < 4; i++)      // wear streak
        {
            // Wear streaks climb one row per two columns and wrap, so they can cross the tile
            // edge.
            int x0 = rng.Int(2, w), y0 = rng.Int(2, h), len = rng.Int(3, 7);
            for (int j = 0; j < len; j++) v[Pixmap.Mod(y0 + j / 2, h), Pixmap.Mod(x0 + j, w)] = 0.6f;
        }
        return ToneMap.Make(v, green: Noise.Value(w, h, 4, seed + 1));
    }

    /// <summary>Paving: staggered courses of blocks set in dark open joints, seam-clean when tiled.</summary>
    public static Pixmap Cobble(long seed = 46, int w = 48, int h = 48)
    {
        var rng = new Rng(seed);
        var v = ToneMap.Filled(w, h, 0.2f);                 // the open joint between blocks
        float[] drift = [-0.06f, 0f, 0.06f];
        for (int y0 = 0; y0 < h; y0 += 6)                   // a paver course every six rows
        {
            // Odd courses are shifted four cells plus 0 or 1 to stagger the joints; Mod wraps
            // blocks past w back to the left side.
            int off = (y0 / 6) % 2 * 4 + rng.Int(0, 2);
            for (int x0 = off; x0 < off + w;)
            {
                // The last block is clipped to end exactly at off + w, so the course covers one
                // full width and wraps cleanly.
                int len = Math.Min(rng.Int(6, 11), off + w - x0);
                float tone = 0.5f + rng.Pick(drift);
                // Blocks fill five rows of each six-row course; the sixth row keeps the 0.2 joint,
                // so h must be a multiple of 6.
                for (int y = 0; y < 5; y++)
                    for (int x = 0; x < len - 1; x++)       // one-cell seam shared with the next block
                    {
                        if ((x == 0 || x == len - 2) && (y == 0 || y == 4)) continue;  // shallow corners
                        // The top and left edges are lightened by 0.14 and the bottom darkened by
                        // 0.16, a fixed light direction.
                        float t = y == 0 || x == 0 ? tone + 0.14f : y == 4 ? tone - 0.16f : tone;
                        v[y0 + y, Pixmap.Mod(x0 + x, w)] = t;
                    }
                x0 += len;
            }
        }
        return ToneMap.Make(v, green: Noise.Value(w, h, 4, seed + 1));
    }

    /// <summary>Water: a seam-clean 32×32 ripple field (fractal swell crossed with fine light chop) on a shared ToneMap.</summary>
    public static Pixmap Ripple(long seed = 44, int size = 32) =>
        ToneMap.Make(
            Mix(Noise.Value(size, size, 4, seed), 0.6f, Noise.Value(size, size, 8, seed + 1), 0.4f), steps: null);

    static float[,] Mix(float[,] a, float wa, float[,] b, float wb)
    {
        int h = a.GetLength(0), w = a.GetLength(1);
        float[,] o = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                o[y, x] = a[y, x] * wa + b[y, x] * wb;
        return o;
    }
}
