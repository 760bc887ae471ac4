/*
 * Procedurally paints small plant sprites and sprite-sheet atlases, each drawn as a float grid of
 * tones plus boolean coverage and handed to ToneMap.Make for quantised output. Randomness comes
 * from an Rng seeded with the seed argument. Shapes are grown upward from the bottom row using a
 * depth-based fraction t, or laid out as leaf ellipses. Atlas methods render several variants,
 * with seed offset per variant or per-variant noise, and join them with ToneMap.Row. BerryAtlas
 * builds on ClumpAtlas and then rewrites pixel channels directly.
 */
using TorsaTec.Art.Color;
using TorsaTec.Art.Imaging;
using TorsaTec.Art.Fields;

namespace TorsaTec.Art.Textures;

public static class PlantTextures
{
    /// <summary>
    /// Builds each variant as a bush: leaves are scattered on a ring, rasterised as ellipses into
    /// an owner map, then combined with a noisy disc and dome shading. The result is outlined using
    /// shifted copies of the owner and coverage grids.
    /// </summary>
    public static Pixmap ClumpAtlas(long seed = 1, int size = 32, int variants = 4, int leaves = 16,
        (float, float)? leafLen = null, (float, float)? leafW = null)
    {
        var l = leafLen ?? (7f, 10f);
        var w = leafW ?? (4f, 5.5f);
        var rng = new Rng(seed);
        var vs = new List<Pixmap>();
        for (int v = 0; v < variants; v++)
        {
            float cx = size / 2f, cy = size / 2f;
            float radius = size * 0.30f;
            // Noise seed mixes seed with v so each variant gets its own field, while the shared
            // rng keeps advancing across variants.
            var xs = Noise.Value(size, size, 4, seed * 11 + v);
            // -1 marks pixels no leaf covers; other values are indices into the sorted raw list.
            var owner = new int[size, size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) owner[y, x] = -1;
            // Tuple order is (centre y, centre x, heading, length, width).
            var raw = new List<(float, float, float, float, float)>();
            for (int i = 0; i < leaves; i++)
            {
                float ang = (float)rng.Uniform(0, 2 * Math.PI);
                float dist = radius * (float)rng.Uniform(0.55, 1.05);
                // Heading follows the outward angle with a normal jitter, so leaves mostly point
                // away from the centre.
                float h = (float)(ang + rng.Normal(0, 0.35));
                raw.Add((cy + MathF.Sin(ang) * dist, cx + MathF.Cos(ang) * dist,
                         h, (float)rng.Uniform(l.Item1, l.Item2), (float)rng.Uniform(w.Item1, w.Item2)));
            }
            // Sorting by centre y means leaves lower on the tile are painted later and overwrite
            // the ones above them.
            raw.Sort((p, q) => p.Item1.CompareTo(q.Item1));
            for (int idx = 0; idx < raw.Count; idx++)
            {
                var (pcy, pcx, pheading, plen, pwid) = raw[idx];
                float cs = MathF.Cos(pheading), sn = MathF.Sin(pheading);
                for (int gy = 0; gy < size; gy++)
                for (int gx = 0; gx < size; gx++)
                {
                    float dx = gx + 0.5f - pcx, dy = gy + 0.5f - pcy;
                    // tl and tw are the pixel offset rotated into the leaf's length and width
                    // axes.
                    float tl = dx * cs + dy * sn;
                    float tw = -dx * sn + dy * cs;
                    // Elliptical half width pwid/2·sqrt(1-(2tl/plen)²); e.g. plen 8, pwid 4, tl 2
                    // gives 2·sqrt(0.75)≈1.73, and it reaches 0 at the tip tl=4.
                    float halfwid = pwid / 2f * MathF.Sqrt(Math.Clamp(1 - 2 * tl / plen * (2 * tl / plen), 0f, 1f));
                    if (MathF.Abs(tw) <= halfwid) owner[gy, gx] = idx;
                }
            }
            var inside = new bool[size, size];
            var nhat = new float[size, size];
            var base_ = new float[size, size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float gx = x + 0.5f, gy = y + 0.5f;
                float dFromCentre = MathF.Sqrt((gx - cx) * (gx - cx) + (gy - cy) * (gy - cy));
                // A pixel is covered if it lies inside the noise-wobbled disc or is owned by any
                // leaf.
                inside[y, x] = dFromCentre < radius * (0.9f + 0.12f * xs[y, x]) || owner[y, x] >= 0;
                float spin = (gx - cx) / (radius * 1.2f), lift = (gy - cy) / (radius * 1.2f);
                float dome = MathF.Sqrt(Math.Clamp(1f - spin * spin - lift * lift, 0f, 1f));
                // Shading leans bright toward the upper left through the negative spin and lift
                // weights, with a dome term. Clamping keeps base_ in 0.18..0.82.
                nhat[y, x] = Math.Clamp(-0.6f * spin - 0.7f * lift + 0.4f * dome, -1f, 1f);
                base_[y, x] = 0.5f + 0.32f * nhat[y, x];
            }
            var oR = ToneMap.Roll(owner, 1, 0); var oD = ToneMap.Roll(owner, 0, 1);
            var iR = ToneMap.Roll(inside, 1, 0); var iU = ToneMap.Roll(inside, -1, 0); var iD = ToneMap.Roll(inside, 0, -1);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                if (!inside[y, x]) continue;
                // Darkens a leaf pixel whose owner differs from a rolled neighbour, drawing seams
                // between overlapping leaves.
                if (owner[y, x] >= 0 && (owner[y, x] != oR[y, x] || owner[y, x] != oD[y, x])) base_[y, x] -= 0.2f;
                if (!iR[y, x] && nhat[y, x] > 0.1f) base_[y, x] += 0.18f;
                // Applied last, so on the edges it hits it overrides the seam and highlight
                // changes with a fixed dark outline tone.
                if ((!iU[y, x] || !iD[y, x]) && nhat[y, x] < 0.2f) base_[y, x] = 0.12f;
            }
            vs.Add(ToneMap.Make(base_, steps: 6, alpha: inside));
        }
        return ToneMap.Row(vs);
    }

    /// <summary>
    /// Reuses a clump atlas and stamps 2x2 berries into it. Berry pixels are marked with green 255
    /// and all others with green 0.
    /// </summary>
    public static Pixmap BerryAtlas(long seed = 69, int size = 32, int variants = 4)
    {
        var atlas = ClumpAtlas(seed, size, variants, leaves: 18, leafLen: (6f, 9f), leafW: (4f, 5f));
        var rng = new Rng(seed);
        var on = new bool[atlas.Height, atlas.Width];
        for (int v = 0; v < variants; v++)
        {
            int pairs = rng.Int(3, 6);
            while (pairs-- > 0)
            {
                // fx is offset by v·size to land in variant v's tile. The 8-pixel margins keep the
                // +1 neighbours inside the tile.
                int fx = v * size + rng.Int(8, size - 9), fy = rng.Int(8, size - 9);
                // The Pixmap indexer takes x then y. Transparent spots are skipped, but the
                // attempt still uses up one pair.
                if (atlas[fx, fy].A == 0) continue;
                foreach (var (dx, dy, v2) in new[] { (0, 0, 0.75), (1, 0, 0.5), (0, 1, 0.5), (1, 1, 0.3) })
                {
                    byte val = (byte)(v2 * 255);
                    // Red and blue carry the berry tone (0.75, 0.5, 0.5, 0.3 across the 2x2), and
                    // existing alpha is kept.
                    atlas[fx + dx, fy + dy] = new Rgba(val, 0, val, atlas[fx + dx, fy + dy].A);
                    on[fy + dy, fx + dx] = true;
                }
            }
        }
        for (int y = 0; y < atlas.Height; y++)
            for (int x = 0; x < atlas.Width; x++)
            {
                var px = atlas[x, y];
                // Green becomes a mask, replacing whatever tone ToneMap.Make wrote there.
                atlas[x, y] = new Rgba(px.R, on[y, x] ? (byte)255 : (byte)0, px.B, px.A);
            }
        return atlas;
    }

    public static Pixmap Bark(long seed = 2, int w = 16, int h = 32)
    {
        var noise = Noise.Value(w, h, 4, 2, seed);
        var grain = Noise.Fbm(w, h, octaves: 2, seed: seed + 1, gain: 0.5, cells: 4);
        var v = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Three sine periods across the width, warped sideways by noise, form vertical
                // bark ridges.
                float s = MathF.Sin((float)x / w * 2 * (float)Math.PI * 3 + noise[y, x] * 4);
                // Troughs below -0.6 become flat dark cracks. Elsewhere the tone is 0.5 plus ridge
                // and grain; e.g. s=0 and grain 0.5 give 0.5.
                v[y, x] = s < -0.6f ? 0.12f : 0.5f + 0.25f * s + (grain[y, x] - 0.5f) * 0.4f;
            }
        return ToneMap.Make(v, steps: 5);
    }

    public static Pixmap Needles(long seed = 12, int w = 24, int h = 24)
    {
        var rng = new Rng(seed);
        var v = ToneMap.Filled(w, h, 0.5f);
        // Each band of four rows holds a run of short strokes.
        for (int y = 0; y < h; y += 4)
        {
            int x = rng.Int(0, 3);
            while (x < w)
            {
                int sp = rng.Int(2, 4);
                // A stroke of sp dark pixels steps one column every two rows. Modulo indices wrap
                // strokes across the edges.
                for (int i = 0; i < sp; i++) v[(y + i) % h, (x + i / 2) % w] = 0.3f;
                v[(y + sp) % h, (x + sp / 2) % w] = rng.Next() < 0.5 ? 0.72f : 0.5f;
                x += rng.Int(2, 5);
            }
            // Every second band adds random dark specks on the row three below.
            if (y % 8 == 0) for (int k = 0; k < w; k++) if (rng.Next() < 0.4) v[(y + 3) % h, k] = 0.3f;
        }
        return ToneMap.Make(v, steps: 6);
    }

    public static Pixmap Tuft(long seed = 21, int w = 24, int h = 16, int blades = 11)
    {
        var rng = new Rng(seed);
        var v = new float[h, w];
        var on = new bool[h, w];
        for (int b = 0; b < blades; b++)
        {
            float xB = w / 2f + (float)rng.Normal(0, w * 0.14);
            // Slope adds an outward bias proportional to the blade base's distance from centre, so
            // outer blades splay.
            float slope = (float)rng.Normal(0, 0.45) + (xB - w / 2f) * 0.05f;
            float hU = (float)rng.Uniform(h * 0.55, h - 1);
            for (int depth = 0; depth < (int)hU; depth++)
            {
                float t = depth / hU;
                // The factor (0.6+t) bends blades more toward the tip; e.g. xB 12, slope 0.5, hU
                // 10, depth 5 give t 0.5 and column round(14.75)=15.
                int col = (int)MathF.Round(xB + slope * depth * (0.6f + t), MidpointRounding.ToEven);
                int row = h - 1 - depth;
                if (col < 0 || col >= w) continue;
                on[row, col] = true;
                // Blades brighten toward the tip, and every third blade gets an extra 0.15 on its
                // upper half.
                v[row, col] = 0.2f + 0.55f * t + (b % 3 == 0 && t > 0.5f ? 0.15f : 0);
                // The lower 45% is two pixels wide, with a darker right-hand pixel.
                if (t < 0.45f && col + 1 < w) { on[row, col + 1] = true; v[row, col + 1] = 0.15f + 0.4f * t; }
            }
        }
        return ToneMap.Make(v, steps: 6, alpha: on);
    }

    public static Pixmap Reed(long seed = 81, int w = 16, int h = 32, int blades = 7, bool cattails = true)
    {
        var rng = new Rng(seed);
        var v = new float[h, w];
        var cat = new float[h, w];
        var on = new bool[h, w];
        for (int b = 0; b < blades; b++)
        {
            float xB = w / 2f + (float)rng.Normal(0, w * 0.15);
            float slope = (float)rng.Normal(0, 0.08) + (xB - w / 2f) * 0.02f;
            // With h 32, stems reach 16 to 26 pixels, so the top row is at least 6 and the five
            // head rows stay on the tile.
            float stemH = (float)rng.Uniform(h * 0.5, h - 6);
            // Every third blade, starting at index 1, is a cattail stem, which gets no lean.
            bool isCat = cattails && b % 3 == 1;
            // The cubic lean term stays small low down and swings the tip 1.5 to 3.5 columns
            // toward the slope's side.
            float lean = isCat ? 0 : (slope < 0 ? -1 : 1) * (float)rng.Uniform(1.5, 3.5);
            // row and lastCol keep the last loop values for placing the cattail head, even when
            // that column fell off-grid.
            int row = 0, lastCol = 0;
            for (int depth = 0; depth < (int)stemH; depth++)
            {
                float t = depth / stemH;
                lastCol = (int)MathF.Round(xB + slope * depth + lean * t * t * t, MidpointRounding.ToEven);
                row = h - 1 - depth;
                if (lastCol < 0 || lastCol >= w) continue;
                on[row, lastCol] = true;
                v[row, lastCol] = 0.2f + 0.5f * t + (b % 2 == 0 && t > 0.6f ? 0.15f : 0);
                if (t < 0.5f && lastCol + 1 < w) { on[row, lastCol + 1] = true; v[row, lastCol + 1] = 0.15f + 0.35f * t; }
            }
            if (!isCat) continue;
            for (int r = row - 5; r < row; r++)
                for (int c = lastCol; c < lastCol + 2; c++)
                {
                    if (r < 0 || c < 0 || c >= w) continue;
                    on[r, c] = true;
                    cat[r, c] = 1;
                    // In the head, the top-left pixel is 0.75, the left column is 0.6 and the
                    // right column is 0.35. The cat grid marks these pixels.
                    v[r, c] = c == lastCol ? r == row - 5 ? 0.75f : 0.6f : 0.35f;
                }
        }
        return ToneMap.Make(v, steps: 6, green: cat, alpha: on);
    }

    /// <summary>
    /// Variant k uses seed+k. The variants are passed to ToneMap.Row in order.
    /// </summary>
    public static Pixmap ReedAtlas(long seed = 81, int variants = 3) =>
        ToneMap.Row(Enumerable.Range(0, variants).Select(k => Reed(seed + k, 16, 32, 7, true)).ToList());

    public static Pixmap TuftAtlas(long seed = 21, int variants = 3) =>
        ToneMap.Row(Enumerable.Range(0, variants).Select(k => Tuft(seed + k, 24, 16, 11)).ToList());

    public static Pixmap Leafy(long seed = 23, int w = 24, int h = 24, int leaves = 9)
    {
        var rng = new Rng(seed);
        var v = new float[h, w];
        var on = new bool[h, w];
        for (int l = 0; l < leaves; l++)
        {
            float xB = w / 2f + (float)rng.Normal(0, w * 0.12);
            float slope = (float)rng.Normal(0, 0.3) + (xB - w / 2f) * 0.04f;
            float hU = (float)rng.Uniform(h * 0.6, h - 1);
            float halfW = (float)rng.Uniform(1.4, 2.3);
            for (int depth = 0; depth < (int)hU; depth++)
            {
                float t = depth / hU;
                // Width follows a sine profile: 0 at the base, a peak at t≈0.435 where 1.15t=0.5,
                // and back to 0 from t≈0.87 up to the tip.
                float halfWNow = halfW * MathF.Sin(MathF.PI * MathF.Min(1, t * 1.15f));
                float cx = xB + slope * depth * (0.5f + t);
                int row = h - 1 - depth;
                // Scans every column the leaf could touch, then keeps those within halfWNow+0.35
                // of the leaf's centre line.
                for (int col = (int)MathF.Floor(cx - halfWNow - 0.5f); col <= (int)MathF.Ceiling(cx + halfWNow - 0.5f); col++)
                {
                    if (col < 0 || col >= w || MathF.Abs(col + 0.5f - cx) > halfWNow + 0.35f) continue;
                    on[row, col] = true;
                    // Pixels left of the centre line are lighter (+0.12) than those on the right
                    // (-0.04), giving each leaf a lit side.
                    v[row, col] = 0.16f + 0.5f * t + (col + 0.5f < cx ? 0.12f : -0.04f);
                }
            }
        }
        return ToneMap.Make(v, steps: 6, alpha: on);
    }

    public static Pixmap LeafyAtlas(long seed = 23, int variants = 3) =>
        ToneMap.Row(Enumerable.Range(0, variants).Select(k => Leafy(seed + k)).ToList());

    public static Pixmap Blades(long seed = 27, int w = 24, int h = 24, int blades = 15)
    {
        var rng = new Rng(seed);
        var v = new float[h, w];
        var on = new bool[h, w];
        for (int x = 0; x < w; x++)
        {
            // edge is the column's distance from centre relative to 0.42·w. Columns at or beyond 1
            // get no base mound.
            float edge = MathF.Abs(x + 0.5f - w / 2f) / (w * 0.42f);
            if (edge >= 1) continue;
            // Mound height falls off quadratically; e.g. w=h=24, column 11 gives edge≈0.05 and
            // height≈8.15 plus up to ±1 before truncation.
            int floorH = (int)(h * (0.34f - 0.2f * edge * edge) + rng.Uniform(-1, 1));
            for (int y = 0; y < floorH; y++)
            {
                on[h - 1 - y, x] = true;
                v[h - 1 - y, x] = 0.1f + 0.28f * y / MathF.Max(1, floorH) + (rng.Next() < 0.15 ? 0.08f : 0);
            }
        }
        for (int b = 0; b < blades; b++)
        {
            float xB = w / 2f + (float)rng.Normal(0, w * 0.16);
            float slope = (float)rng.Normal(0, 0.12) + (xB - w / 2f) * 0.045f;
            float hU = (float)rng.Uniform(h * 0.55, h - 1);
            float halfW = (float)rng.Uniform(1.1, 1.9);
            for (int depth = 0; depth < (int)hU; depth++)
            {
                float t = depth / hU;
                // Blades taper linearly from halfW at the base to zero at the tip.
                float halfWNow = halfW * (1 - t);
                float cx = xB + slope * depth * (0.4f + t);
                int row = h - 1 - depth;
                for (int col = (int)MathF.Floor(cx - halfWNow - 0.5f); col <= (int)MathF.Ceiling(cx + halfWNow - 0.5f); col++)
                {
                    if (col < 0 || col >= w || MathF.Abs(col + 0.5f - cx) > halfWNow + 0.3f) continue;
                    on[row, col] = true;
                    v[row, col] = 0.14f + 0.6f * t + (col + 0.5f < cx ? 0.1f : -0.03f);
                }
            }
        }
        return ToneMap.Make(v, steps: 6, alpha: on);
    }

    public static Pixmap BladesAtlas(long seed = 27, int variants = 3) =>
        ToneMap.Row(Enumerable.Range(0, variants).Select(k => Blades(seed + k)).ToList());

    public static Pixmap Flower(long seed = 51, int w = 24, int h = 16, int stems = 6)
    {
        var rng = new Rng(seed);
        var v = new float[h, w];
        var chroma = new float[h, w];
        var on = new bool[h, w];
        for (int s = 0; s < stems; s++)
        {
            float xB = w / 2f + (float)rng.Normal(0, w * 0.18);
            // With the default h 16, stems are 6 to 12 pixels tall.
            int stemH = (int)rng.Uniform(h * 0.4, h * 0.8);
            float slope = (float)rng.Normal(0, 0.25);
            // head ends as the last computed stem column. If stemH is 0 it stays at xB.
            float head = xB;
            for (int depth = 0; depth < stemH; depth++)
            {
                head = xB + slope * depth;
                int col0 = (int)MathF.Round(head, MidpointRounding.ToEven);
                int row = h - 1 - depth;
                if (col0 < 0 || col0 >= w) continue;
                on[row, col0] = true;
                v[row, col0] = 0.25f + 0.4f * depth / stemH;
            }
            // About 80% of stems get a flower head, one row above the stem's top pixel.
            if (rng.Next() < 0.8)
            {
                int col0 = (int)MathF.Round(head, MidpointRounding.ToEven);
                int row = h - 1 - stemH;
                // Plus-shaped head: the four petals carry chroma 1 and their own tones, and the
                // centre is 0.55 with chroma 0.
                foreach (var (dx, dy, val) in new (int, int, float)[] { (0, -1, 0.75f), (-1, 0, 0.7f), (1, 0, 0.5f), (0, 1, 0.45f), (0, 0, 0.2f) })
                {
                    int col = col0 + dx, r = row + dy;
                    if (col < 0 || col >= w || r < 0 || r >= h) continue;
                    on[r, col] = true;
                    bool petal = dx != 0 || dy != 0;
                    v[r, col] = petal ? val : 0.55f;
                    chroma[r, col] = petal ? 1 : 0;
                }
            }
        }
        return ToneMap.Make(v, steps: 6, green: chroma, alpha: on);
    }

    public static Pixmap FlowerAtlas(long seed = 51, int variants = 3) =>
        ToneMap.Row(Enumerable.Range(0, variants).Select(k => Flower(seed + k)).ToList());
}
