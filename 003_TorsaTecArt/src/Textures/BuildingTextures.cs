using TorsaTec.Art.Fields;
using TorsaTec.Art.Imaging;

namespace TorsaTec.Art.Textures;

/// <summary>Procedural tiles for walls, roofs, doors and glazing, quantised through the shared
/// <see cref="ToneMap"/> like the ground family.</summary>
public static class BuildingTextures
{
    /// <summary>Overlapping roof shingles: rows offset by half a shingle, each lit at its lower edge.</summary>
    public static Pixmap Shingles(long seed = 81, int w = 24, int h = 24) =>
        Courses(seed, w, h, rowH: 6, unit: 6, (x, y, rowH) => y == rowH - 1 ? 0.25f : 0.45f + 0.2f * y / rowH);

    /// <summary>Smooth render with faint mottling.</summary>
    public static Pixmap Plaster(long seed = 82, int w = 24, int h = 24)
    {
        var noise = Noise.Value(w, h, 6, seed);
        var v = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                v[y, x] = 0.5f + (noise[y, x] - 0.5f) * 0.2f;
        return ToneMap.Make(v);
    }

    /// <summary>Stretcher-bond brick: 8×4 bricks, half-offset every other course, dark mortar.</summary>
    public static Pixmap Brick(long seed = 83, int w = 24, int h = 24) =>
        Courses(seed, w, h, rowH: 4, unit: 8, (x, y, rowH) => y == rowH - 1 || x == 0 ? 0.22f : 0.5f);

    /// <summary>A window pane: a frame round a lighter glass field with a diagonal glint.</summary>
    public static Pixmap Pane(int w = 12, int h = 16)
    {
        var v = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                v[y, x] = x == 0 || y == 0 || x == w - 1 || y == h - 1 ? 0.3f
                    : Math.Abs(x - (h - y) / 2) < 1 ? 0.85f : 0.6f;
        return ToneMap.Make(v);
    }

    /// <summary>A door: two raised panels in a frame.</summary>
    public static Pixmap Door(int w = 12, int h = 24)
    {
        var v = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool frame = x < 2 || x >= w - 2 || y < 2 || y >= h - 2 || (y >= h / 2 - 1 && y <= h / 2);
                v[y, x] = frame ? 0.4f : 0.55f;
            }
        return ToneMap.Make(v);
    }

    /// <summary>Diagonal hazard stripes, <paramref name="band"/> pixels wide, alternating light and dark.</summary>
    public static Pixmap Stripes(int w = 24, int h = 8, int band = 4)
    {
        var v = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                v[y, x] = (x + y) / band % 2 == 0 ? 0.8f : 0.25f;
        return ToneMap.Make(v);
    }

    /// <summary>Fish-scale tiles: rounded lower edges, half-offset rows.</summary>
    public static Pixmap Scallops(long seed = 85, int w = 24, int h = 24) =>
        Courses(seed, w, h, rowH: 6, unit: 6, (x, y, rowH) =>
        {
            float dx = (x - 2.5f) / 3f, dy = (y + 0.5f) / rowH;
            return dx * dx + dy * dy > 1 ? 0.25f : 0.4f + 0.3f * dy;
        });

    /// <summary>Standing-seam metal: a rib every six pixels, lit on one side.</summary>
    public static Pixmap Ribs(long seed = 86, int w = 24, int h = 24) =>
        Columns(seed, w, h, 6, x => x == 0 ? 0.8f : x == 1 ? 0.3f : 0.5f);

    /// <summary>Deck planks running across: 4-pixel boards with dark joints.</summary>
    public static Pixmap Planks(long seed = 88, int w = 24, int h = 24) =>
        Courses(seed, w, h, rowH: 4, unit: 12, (x, y, rowH) => y == rowH - 1 || x == 0 ? 0.25f : 0.5f);

    /// <summary>Upright boards with battens.</summary>
    public static Pixmap Boards(long seed = 89, int w = 24, int h = 24) =>
        Columns(seed, w, h, 4, x => x == 0 ? 0.25f : 0.5f);

    /// <summary>Lap siding: each board shadowed under the one above.</summary>
    public static Pixmap Siding(long seed = 90, int w = 24, int h = 24) =>
        Courses(seed, w, h, rowH: 4, unit: w, (x, y, rowH) => y == 0 ? 0.3f : 0.5f + 0.05f * y);

    /// <summary>Wire mesh: a one-pixel grid over clear ground.</summary>
    public static Pixmap Mesh(int w = 12, int h = 12)
    {
        var v = new float[h, w];
        var on = new bool[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                on[y, x] = (x + y) % 4 == 0 || (x - y + h) % 4 == 0;
                v[y, x] = 0.6f;
            }
        return ToneMap.Make(v, alpha: on);
    }

    /// <summary>Dressed stone: 12×6 blocks, half-offset courses, thin joints.</summary>
    public static Pixmap Ashlar(long seed = 87, int w = 24, int h = 24) =>
        Courses(seed, w, h, rowH: 6, unit: 12, (x, y, rowH) => y == rowH - 1 || x == 0 ? 0.28f : 0.52f);

    /// <summary>Rows of units, every other row shifted by half a unit; each unit takes its shape from
    /// <paramref name="shape"/> (x and y within the unit) and a small drift of its own.</summary>
    static Pixmap Courses(long seed, int w, int h, int rowH, int unit, Func<int, int, int, float> shape)
    {
        var rng = new Rng(seed);
        var drift = new float[h / rowH + 1, w / unit + 2];
        for (int r = 0; r < drift.GetLength(0); r++)
            for (int c = 0; c < drift.GetLength(1); c++)
                drift[r, c] = rng.Uniform(-0.06, 0.06);
        var v = new float[h, w];
        for (int y = 0; y < h; y++)
        {
            int row = y / rowH, shift = row % 2 * unit / 2;
            for (int x = 0; x < w; x++)
            {
                int ux = Pixmap.Mod(x + shift, w);
                v[y, x] = shape(ux % unit, y % rowH, rowH) + drift[row, ux / unit];
            }
        }
        return ToneMap.Make(v);
    }

    /// <summary>Upright strips <paramref name="every"/> pixels apart, each with a small drift of its own.</summary>
    static Pixmap Columns(long seed, int w, int h, int every, Func<int, float> shape)
    {
        var rng = new Rng(seed);
        var v = new float[h, w];
        for (int c = 0; c * every < w; c++)
        {
            float d = rng.Uniform(-0.05, 0.05);
            for (int x = c * every; x < Math.Min(w, (c + 1) * every); x++)
                for (int y = 0; y < h; y++)
                    v[y, x] = shape(x - c * every) + d;
        }
        return ToneMap.Make(v);
    }
}
