using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Props;

namespace TorsaTec.Art.Dressing;

/// <summary>
/// The land past the meadow: the far ground laid on the terrain's own grid and planted
/// (<see cref="Build"/>), the back country rising behind it (<see cref="Back"/>), islands offshore
/// (<see cref="Islands"/>), and the far trees in their near, far and speck builds.
/// </summary>
public static class FarLand
{
    /// <summary>Width of a block of the far land along the course.</summary>
    public const float Block = 64f;

    // ── the trees, in builds: 0 near, 1 far, 2 speck ──

    /// <summary>The broadleaf foliage of a style.</summary>
    public static string LeavesOf(MeadowStyle style) => style.Leaves ?? "leaves";

    public static ArtMesh Pine(long k, bool near) => Trees.Pine(k, near ? 6 : 4, sides: near ? 13 : 7);

    public static ArtMesh Tiered(long k, int build, string leaves, float snow, float ratio) =>
        Trees.TieredConifer(k, 4.2f, 4.2f * (float.IsFinite(ratio) && ratio > 0 ? ratio : 0.8f), 0, snow, build)
            .Renamed(new Dictionary<string, string> { ["leaves"] = leaves });

    public static ArtMesh Fir(long k, int build, float snow, string? leaves) =>
        Trees.Fir(k, 5f, 2.8f, snow, build, leaves ?? "leaves_fir");

    public static ArtMesh Oak(long k, string leaves, bool near) =>
        Trees.Oak(k, cards: near ? 14 : 6).Renamed(new Dictionary<string, string> { ["leaves"] = leaves });

    public static ArtMesh Palm(long k, int build) => Trees.Palm(k, 5f, build);

    /// <summary>A tree too far to show its parts: a cone (conifer) or a ball of foliage on a stub.</summary>
    public static ArtMesh Speck(long k, bool conifer, string leaves)
    {
        var rng = new Rng(k);
        var m = new ArtMesh();
        float h = rng.Uniform(3.6, 4.6);
        Shapes.Tube(m.Surf("bark"), new[] { Vector3.Zero, Vector3.UnitY * h * 0.35f }, new[] { 0.18f, 0.14f }, 4);
        if (conifer)
            Shapes.Tube(m.Surf(leaves), new[] { Vector3.UnitY * h * 0.25f, Vector3.UnitY * h }, new[] { h * 0.3f, 0.02f }, 6,
                p => 0.4f + 0.3f * p.Y / h);
        else
            Shapes.Icosphere(m.Surf(leaves), Vector3.UnitY * h * 0.62f, h * 0.32f, 0.5f, sub: 0, squash: 0.85f, jitter: 0.1f, rng: rng);
        return m;
    }

    // ── the far ground ──

    /// <summary>The height of the grid at (x, z): bilinear within its cell, held at the edges. The
    /// first index runs along X, the second along Z.</summary>
    public static float LandAt(Vector3[,] grid, float x, float z)
    {
        int n = grid.GetLength(0), m = grid.GetLength(1);
        (int i, float u) = Cell(k => grid[k, 0].X, n, x);
        (int j, float v) = Cell(k => grid[0, k].Z, m, z);
        float a = grid[i, j].Y + (grid[i + 1, j].Y - grid[i, j].Y) * u;
        float b = grid[i, j + 1].Y + (grid[i + 1, j + 1].Y - grid[i, j + 1].Y) * u;
        return a + (b - a) * v;
    }

    /// <summary>The cell of a sorted (rising or falling) row holding <paramref name="at"/>, and how far across it.</summary>
    private static (int, float) Cell(Func<int, float> row, int count, float at)
    {
        if (count < 2) return (0, 0);
        float sign = row(count - 1) >= row(0) ? 1 : -1;
        int i = 0;
        while (i < count - 2 && sign * (row(i + 1) - at) <= 0) i++;
        float span = row(i + 1) - row(i);
        return (i, span == 0 ? 0 : Math.Clamp((at - row(i)) / span, 0, 1));
    }

    /// <summary>The far ground on the terrain's grid: its surface in the style's ground (cliff where
    /// steeper than the style allows), rivers laid along their lines, then the country's woods and
    /// rocks, none by a river, and the lava of a country that runs it.</summary>
    public static Dressed Build(Vector3[,] grid, MeadowStyle style, FarCountry country, long seed,
        Func<float, float, bool>? nearRiver = null, float density = 1, Vector2[][]? rivers = null)
    {
        var d = new Dressed(Block) { Height = (x, z) => LandAt(grid, x, z) };
        int n = grid.GetLength(0), m = grid.GetLength(1);
        for (int i = 0; i + 1 < n; i++)
            for (int j = 0; j + 1 < m; j++)
                Quad(d, style, grid[i, j], grid[i + 1, j], grid[i + 1, j + 1], grid[i, j + 1]);
        foreach (var river in rivers ?? [])
            for (int k = 0; k + 1 < river.Length; k++)
                Ribbon(d.GroundAt(river[k].X).Surf("water"), river[k], river[k + 1], 3f, d.Height);
        float z0 = grid[0, 0].Z, z1 = grid[0, m - 1].Z;
        // lava runs down from the back edge to the front, one ribbon each two blocks
        var lava = new List<float>();
        for (float x = grid[0, 0].X + Block * (0.5f + (seed & 3) * 0.25f); country.LavaRivers && x < grid[n - 1, 0].X; x += 2 * Block)
        {
            lava.Add(x);
            for (int k = 0; k < 12; k++)
            {
                Vector2 At(int i) => new(x + 6 * MathF.Sin(i * 0.9f + seed), z1 + (z0 - z1) * i / 12f);
                Ribbon(d.GroundAt(x).Surf(CourseGround.Lava), At(k), At(k + 1), 2f, d.Height);
            }
        }
        Plant(d, style, country, seed, density, grid[0, 0].X, grid[n - 1, 0].X, MathF.Min(z0, z1), MathF.Max(z0, z1),
            z => MathF.Abs(z - z0) < MathF.Abs(z1 - z0) / 3 ? FarTrees.Near : FarTrees.Far,
            (x, z) => nearRiver?.Invoke(x, z) == true || lava.Any(l => MathF.Abs(x - l) < 10));
        return d;
    }

    /// <summary>
    /// The back country from <paramref name="x0"/> to <paramref name="x1"/>, reaching back from
    /// <paramref name="farZ"/>: it starts at the far land's back edge (<paramref name="landAt"/>, by
    /// distance back) and climbs over <see cref="FarRelief.Hills"/> to a jagged range of
    /// <see cref="FarRelief.Range"/>, never below <paramref name="low"/> nor the terrain's own
    /// <paramref name="ground"/>. <paramref name="rise"/> gives its height anywhere.
    /// </summary>
    public static Dressed Back(Func<float, float, float> landAt, Func<float, float, float> ground,
        float x0, float x1, float farZ, float low, MeadowStyle look, FarCountry country, FarRelief relief,
        long seed, float density, out Func<float, float, float> rise)
    {
        const float Depth = 400f, Step = 20f;
        float Height(float x, float z)
        {
            float b = Math.Clamp(farZ - z, 0, Depth), t = b / Depth;
            float hills = relief.Hills * (0.5f + 0.5f * MathF.Sin(x * 0.021f + seed)) * MathF.Min(1, t * 4);
            float saw = MathF.Abs(((x * 0.013f + seed * 0.37f) % 2 + 2) % 2 - 1);
            float range = relief.Range * t * t * (1 - relief.Jagged + relief.Jagged * saw);
            float edge = landAt(x, 0);
            float h = edge + (MathF.Max(low, edge) - edge) * MathF.Min(1, t * 8) + hills + range;
            return MathF.Max(h, ground(x, z));
        }
        rise = Height;
        var d = new Dressed(Block) { Height = Height };
        for (float x = x0; x < x1; x += Step)
            for (float b = 0; b < Depth; b += Step)
            {
                Vector3 P(float px, float pb) => new(px, Height(px, farZ - pb), farZ - pb);
                var ms = b < Depth / 2 ? d.GroundAt(x) : d.DeepAt(x);
                var q = new[] { P(x, b), P(x + Step, b), P(x + Step, b + Step), P(x, b + Step) };
                string mat = relief.Snow is { } snow && q.Average(p => p.Y) > snow ? "snow" : Slope(q) > look.CliffSlope ? look.Cliff ?? "cliff" : look.Ground;
                Face(ms.Surf(mat), q);
            }
        Plant(d, look, country, seed + 1, density * 0.5f, x0, x1, farZ - Depth / 2, farZ, _ => FarTrees.Far, (_, _) => false);
        // the hamlets on the near band: a few huts or houses each, on ground flat enough to build
        var rng = new Rng(seed + 2);
        int hamlets = (int)(relief.Hamlets * (x1 - x0) / 200f);
        for (int h = 0; h < hamlets; h++)
        {
            float hx = x0 + (h + rng.Uniform(0.2, 0.8)) * (x1 - x0) / hamlets, hz = farZ - rng.Uniform(20, 80);
            for (int k = 0; k < 3; k++)
            {
                var at = new Vector3(hx + k * 9 + rng.Uniform(-1, 1), 0, hz + rng.Uniform(-3, 3));
                at.Y = Height(at.X, at.Z);
                if (MathF.Abs(Height(at.X + 4, at.Z) - at.Y) > look.CliffSlope * 4 || relief.Snow is { } snow && at.Y > snow) continue;
                if (rng.Next() < 0.5)
                    Buildings.Hut(d.BackAt(at.X), at, 2.2f, rng);
                else
                    Buildings.House(d.BackAt(at.X), at, 6f, 4.5f, 2.6f, 1.6f, look.HouseRoof ?? "roof_red");
            }
        }
        return d;
    }

    /// <summary>Low islands offshore between <paramref name="x0"/> and <paramref name="x1"/>, beyond
    /// <paramref name="farZ"/>, risen from the sea at <paramref name="sea"/>: ground in the region's
    /// material, a coast cliff round the rim, and the country's trees on top.</summary>
    public static Dressed Islands(float x0, float x1, float farZ, float sea, MeadowStyle look, string region,
        FarCountry country, long seed)
    {
        var rng = new Rng(seed);
        var d = new Dressed(Block) { Water = (_, _) => sea };
        int count = Math.Max(1, (int)((x1 - x0) / 160f));
        var tops = new List<(Vector3 At, float R)>();
        for (int k = 0; k < count; k++)
        {
            float r = rng.Uniform(18, 40);
            var c = new Vector3(x0 + (k + rng.Uniform(0.2, 0.8)) * (x1 - x0) / count, sea + rng.Uniform(2, 5),
                farZ - rng.Uniform(60, 180));
            const int Sides = 10;
            var rim = Enumerable.Range(0, Sides + 1).Select(i =>
            {
                float a = 2 * MathF.PI * i / Sides, rr = r * (0.8f + 0.2f * MathF.Sin(3 * a + k));
                return c + new Vector3(MathF.Cos(a) * rr, 0, MathF.Sin(a) * rr);
            }).ToArray();
            var ms = d.GroundAt(c.X);
            for (int i = 0; i < Sides; i++)
            {
                Face(ms.Surf(region), new[] { rim[i + 1], rim[i], c });
                Vector3 lo0 = rim[i] with { Y = sea - 1 }, lo1 = rim[i + 1] with { Y = sea - 1 };
                Face(ms.Surf(look.Cliff ?? "cliff_coast"), new[] { lo0, lo1, rim[i + 1], rim[i] });
            }
            tops.Add((c, r));
        }
        d.Height = (x, z) =>
        {
            foreach (var (c, r) in tops)
                if (Vector2.Distance(new(x, z), new(c.X, c.Z)) < r * 0.8f) return c.Y;
            return sea;
        };
        var trees = new FarTrees(look, seed);
        foreach (var (c, r) in tops)
            for (int t = 0; t < (int)(country.Woods * r / 8); t++)
            {
                float a = rng.Uniform(0, 2 * Math.PI), rr = r * 0.6f * MathF.Sqrt(rng.Uniform(0, 1));
                var at = c + new Vector3(MathF.Cos(a) * rr, 0, MathF.Sin(a) * rr);
                d.BackAt(at.X).Merge(trees.Pick(rng.Next(), country.Pines, t, FarTrees.Far), at, rng.Uniform(0, 2 * Math.PI));
            }
        return d;
    }

    // ── shared ──

    /// <summary>Woods and rocks over a stretch: the woods' share of ground takes a tree (the
    /// country's pine share conifers), the rocks' share a rocky shelf; nothing where
    /// <paramref name="skip"/> says so or where the ground is cliff.</summary>
    private static void Plant(Dressed d, MeadowStyle style, FarCountry country, long seed, float density,
        float x0, float x1, float zLo, float zHi, Func<float, int> build, Func<float, float, bool> skip)
    {
        var rng = new Rng(seed);
        var trees = new FarTrees(style, seed);
        float cell = MathF.Max(2, country.Size * 2);
        float scale = country.Size / 5.5f;
        int k = 0;
        for (float x = x0; x < x1; x += cell)
            for (float z = zLo; z < zHi; z += cell)
            {
                var at = new Vector3(x + rng.Uniform(0, cell), 0, z + rng.Uniform(0, cell));
                double roll = rng.Next();
                if (skip(at.X, at.Z)) continue;
                at.Y = d.Height(at.X, at.Z);
                // nothing is planted below the shore
                if (at.Y < country.Shore) continue;
                float slope = MathF.Abs(d.Height(at.X + 1, at.Z) - at.Y) + MathF.Abs(d.Height(at.X, at.Z + 1) - at.Y);
                if (slope > style.CliffSlope) continue;
                double woods = country.Woods * density * 0.1;
                if (style.Woods && roll < woods)
                    d.BackAt(at.X).Merge(trees.Pick(rng.Next(), country.Pines, k++, build(at.Z)), at,
                        rng.Uniform(0, 2 * Math.PI), scale * (1 + country.Lone * (rng.Next() < 0.05 ? 1 : 0)));
                else if (roll >= woods && roll < woods + country.Bushes * density * 0.1)
                    Bushes.Berry(d.BackAt(at.X).Surf("hedge"), rng, at, cell * 0.15f, cards: 10, berries: false);
                else if (roll > 1 - country.Rocks * density * 0.1)
                    Rocks.Rock(d.BackAt(at.X).Surf(style.Rock ?? "stone"), rng.Int(0, 1 << 30), cell * 0.3f, at: at);
            }
    }

    private static void Quad(Dressed d, MeadowStyle style, Vector3 a, Vector3 b, Vector3 c, Vector3 e)
    {
        var q = new[] { a, b, c, e };
        Face(d.GroundAt((a.X + c.X) / 2).Surf(Slope(q) > style.CliffSlope ? style.Cliff ?? "cliff" : style.Ground), q);
    }

    /// <summary>Rise over run across a quad's diagonal, the steeper of the two.</summary>
    private static float Slope(Vector3[] q)
    {
        float S(Vector3 p, Vector3 r) => MathF.Abs(r.Y - p.Y) / MathF.Max(1e-3f, new Vector2(r.X - p.X, r.Z - p.Z).Length());
        return MathF.Max(S(q[0], q[2]), S(q[1], q[^1]));
    }

    /// <summary>A facet turned to face up (or out, for an upright one).</summary>
    private static void Face(Surface s, Vector3[] pts)
    {
        Vector3 n = Vector3.Cross(pts[1] - pts[0], pts[2] - pts[0]);
        if (n.Y < 0) Array.Reverse(pts);
        Shapes.Facet(s, pts, 0.5f, uvs: pts.Select(p => new Vector2(p.X, p.Z) / 8f).ToArray());
    }

    private static void Ribbon(Surface s, Vector2 a, Vector2 b, float half, Func<float, float, float> height)
    {
        Vector2 side = Vector2.Normalize(new Vector2(b.Y - a.Y, a.X - b.X)) * half;
        Vector3 P(Vector2 p) => new(p.X, height(p.X, p.Y) + 0.1f, p.Y);
        Face(s, new[] { P(a - side), P(b - side), P(b + side), P(a + side) });
    }
}
