using System;
using Godot;
using static TorsaTec.Game.SignatureArt;

namespace TorsaTec.Game;

/// <summary>
/// Jet Spikes. In the close view the shell throws a volley of spikes at a rival paddling on the
/// water behind a glass wall. In the stage view it rides a flume down through parkland, throws a
/// second volley at the rival, jets over the lip and leaps into the pool below.
///
/// <para><b>The water park.</b> The stage is a straight flume running down the slope through
/// parkland and palms, past slide towers with red-and-blue tubes, over the lip and into a pool
/// rimmed in coping.</para>
///
/// <para><b>The rival.</b> A paddler floats on the water and flinches when the spikes land. Its
/// back is drawn in white on every hit, so each strike is plain.</para>
/// </summary>
public sealed class JetSpikesScene : CutawayScene
{
    private const float FullSeconds = 3.4f;

    /// <summary>The timings of the first jet and volley, the second jet and volley, and the leap
    /// and splash.</summary>
    private const float Jet = 0.4f;
    private const float Fire = 0.58f, Flight = 0.1f;
    private const float Jet2 = 1.32f, Fire2 = 1.46f;
    private const float Leap = 1.95f, Air = 0.30f, Flight2 = 0.12f, Splash = 2.25f;
    /// <summary>The run-up's fall per pixel along the flume.</summary>
    private const float Slope = 0.28f;

    /// <summary>Flume height at the stage origin, and the spacing of the flume's features.</summary>
    private const int FlumeY = 40, Hold = 190, Gap = 36, Fall = 26;
    private const float Run = 80f, Boost = 60f, Lunge = 36f;

    /// <summary>The far planes' pan rates.</summary>
    private const float SkyRate = 0.08f, ParkRate = 0.30f;
    private const int Horizon = 70, LegGap = 44;
    private const int Spray = 19, Spout = 41; // water sheet frames

    private Look _look;
    private Color _lit, _mid, _dark, _edge;
    private MoveSheet _splash, _water;

    // Baked planes:
    //   close    [0] sky with tower and palms, [1] the wall with the water behind its glass,
    //            [2] the glass front, drawn over the shell.
    //   stage    sky, parkland, flume and pool, and the lip wall drawn over the rider.
    private Vector2I _v1, _o2;
    private int _w1, _h1, _width2, _height2;
    private int _rim1, _water1, _front1;
    private ImageTexture _sky1, _wall1, _fore1;
    private ImageTexture _sky2, _park2, _flume2, _lipWall2;

    private Rect2 _box0;

    /// <summary>Each spike's landing offset and launch delay.</summary>
    private (Vector2 off, float delay)[] _volley = System.Array.Empty<(Vector2, float)>();

    protected override bool Load()
    {
        // The spike shades are sampled from the sprite itself, with fallbacks.
        Color Read(Vector2I p, Color fallback) => Sprite.ColorAt(0, p.X, p.Y) ?? fallback;
        // Without a Look for the species, or without either sheet, the scene cannot be drawn, so
        // Load reports failure and nothing else is set.
        if (!Looks.TryGetValue(Species, out var look) || JetSheet.Sheet == null || WaterSheet.Sheet == null)
        {
            return false;
        }
        _look = look;
        _lit = Read(look.Shell[0], Rgb(206, 196, 240));
        _mid = Read(look.Shell[1], Rgb(156, 140, 196));
        _dark = Read(look.Shell[2], Rgb(116, 90, 140));
        _edge = Read(look.Shell[3], Rgb(74, 58, 100));

        // Both sheets are recoloured to the flume's water: bright pixels to foam, the rest
        // between the deep and lit water shades.
        _splash = JetSheet.Recolored(c => c.V > .85f ? Foam : Mix(WaterDeep, WaterLit, Mathf.Clamp((c.V - .3f) / .55f, 0, 1)));
        _water = WaterSheet.Recolored(c => c.V > .85f ? Foam : Mix(WaterDeep, WaterLit, Mathf.Clamp((c.V - .3f) / .55f, 0, 1)));

        _box0 = Sprite.Bounds(0);

        // The volley: seeded landing offsets, the spikes loosed 0.034 s apart (0.026 s when the
        // volley has more than five).
        var rng = new System.Random(91);
        // One entry per spike, so the volley count comes from the species' Look. A species with
        // zero spikes gets an empty volley, which draws nothing and is never struck.
        _volley = new (Vector2, float)[look.Spikes];
        for (int i = 0; i < _volley.Length; i++)
        {
            // Landing offsets fall in x ∈ [-6, 6) and y ∈ [-6, 3), in rival units. The fixed seed
            // makes every play identical.
            _volley[i] = (new Vector2(-6f + 12f * (float)rng.NextDouble(), -6f + 9f * (float)rng.NextDouble()),
                i * (look.Spikes > 5 ? .026f : .034f));
        }
        return true;
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => Rgb(18, 72, 132);

    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(.02f, "DUN_Surf", Jet), CutawayCue.Sound(Jet - .03f, "DUN_Harden", .5f),
        CutawayCue.Sound(Jet, "DUN_Aqua_Tail", .7f), CutawayCue.Sound(Fire, "DUN_Throw_Spike", .7f),
        CutawayCue.Sound(Fire + Flight, "DUN_Hit_Neutral", .55f),
        CutawayCue.Cry(Fire + Flight + .08f, .85f),
        CutawayCue.Sound(1.09f, "DUN_Waterfall", .35f),
        CutawayCue.Sound(Jet2, "DUN_Aqua_Tail", .6f), CutawayCue.Sound(Fire2, "DUN_Throw_Spike", .65f),
        CutawayCue.Sound(Fire2 + Flight2, "DUN_Ice_Shard", .45f),
        CutawayCue.Sound(Fire2 + Flight2 + .22f, "DUN_Stat_Up", .45f),
        CutawayCue.Sound(Splash - .02f, "DUN_Dive", .6f),
        CutawayCue.Sound(ExitFrom, "DUN_Surf", .5f),
    };

    // --- The baked planes --------------------------------------------------------------------

    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;

        // BAKE V1.
        _w1 = _v1.X + 2;
        _h1 = _v1.Y + 2;
        _rim1 = (int)(_h1 * .5f);
        _water1 = (int)(_h1 * .66f);
        _front1 = (int)(_h1 * .83f);
        // The wall has to cover everything Wall1 pans by StageFrom, when the close view ends, plus
        // 8 px.
        int seam = (int)Wall1(StageFrom) + 8;
        var s1 = new Bake(_w1 + (int)(seam * Flight2) + 8, _h1);

        // The sky behind the wall: clouds, a slide tower and a row of palms.
        s1.Gradient(0, _h1, Sky);
        Clouds(s1, (int)(_h1 * .2f), 2, 31);
        Tower(s1, s1.Width * 2 / 3, _rim1 + 2, 1);
        for (int x = 30; x < s1.Width; x += 90)
        {
            Palm(s1, x + x * 7 % 23, _rim1 + 4, (int)(_h1 * .34f) + x % 9, 2);
        }
        _sky1 = s1.Texture();

        // The wall: a sill, glass panels with muntins, and the water taking the bottom of it.
        var wall = new Bake(_w1 + seam, _h1);
        for (int x = 0; x < wall.Width; x++)
        {
            wall.Put(x, _rim1, Rim);                     // window sill
            wall.Put(x, _rim1 + 1, Rim);                 // its shadow lip
            for (int y = _rim1 + 2; y < _water1; y++)    // the rest of the panel
            {
                bool stile = x % 48 == 0;                // muntin
                bool edge = (x % 48 == 3 || x % 48 == 45) && (y - _rim1) % 4 == 2; // glare
                // Muntins fall every 48 px, and glare ticks sit 3 px either side of them on every
                // fourth row.
                wall.Put(x, y, stile ? GlassDark : edge ? Rim : y < _rim1 + 4 ? GlassShade : Inner);
            }
            for (int y = _water1; y < _h1; y++)          // the water taking the panel's bottom
            {
                // deep is 0 at the water line and 1 at the glass front. The Max guards a zero span
                // on very short views.
                float deep = (y - _water1) / (float)System.Math.Max(1, _front1 - _water1);
                wall.Put(x, y, y == _water1 ? WaterLit : deep < .35f ? Water : deep < .75f ? Mix(Water, WaterDeep, .45f) : WaterDeep);
            }
        }
        _wall1 = wall.Texture();

        // Glass front: rim, muntins and glare.
        var fore = new Bake(_w1 + seam, _h1);
        for (int x = 0; x < fore.Width; x++)
        {
            for (int y = _front1; y < _h1; y++)
            {
                int dy = y - _front1;
                bool stile = x % 48 == 24;
                bool glare = (x % 48 == 27 || x % 48 == 21) && dy % 4 == 3;
                // Front muntins are offset by 24 px, so they fall halfway between the back panel's
                // muntins.
                fore.Put(x, y, dy < 2 ? Rim : stile ? GlassShade : glare ? Rim : dy == 2 ? GlassShade : Glass);
            }
        }
        _fore1 = fore.Texture();

        // BAKE V2 — each plane sized to what it covers over the whole pan.
        int w = _width2, h = _height2;
        // Each plane panned at rate r needs the frame plus PanMost * r across and DropMost * r
        // down, plus 8 px, so its edge never comes into view.
        var s2 = new Bake(w + (int)(PanMost * SkyRate) + 8, h + (int)(DropMost * SkyRate) + 8);
        s2.Gradient(0, s2.Height, Sky);
        Clouds(s2, _o2.Y + Fall, 1, Spout);
        _sky2 = s2.Texture();
        var ground = new Bake(w + (int)(PanMost * .3f) + 8, h + (int)(DropMost * .3f) + 8);
        Park(ground, _o2.Y + Horizon);
        _park2 = ground.Texture();
        // The flume plane moves 1:1 with the camera, so it needs the full PanMost and DropMost.
        var far = new Bake(w + (int)PanMost + 8, h + (int)DropMost + 8);
        var wallMost = new Bake(far.Width, far.Height);
        Flume(far, wallMost, _o2);
        _flume2 = far.Texture();
        _lipWall2 = wallMost.Texture();
    }

    /// <summary>Seeded clouds, each a cluster of shaded ovals.</summary>
    private static void Clouds(Bake b, int y, int s, int seed)
    {
        var rng = new System.Random(seed);
        // Each cloud is 80 to 149 units from the last, scaled by s, and the seeded generator keeps
        // the layout fixed.
        for (int x = rng.Next(30) * s; x < b.Width; x += (80 + rng.Next(Horizon)) * s)
        {
            int cy = y + (rng.Next(14) - 4) * s, rx = (16 + rng.Next(14)) * s, ry = (10 + rng.Next(10)) * s;
            b.Oval(x - rx, cy - 3 * s, x + rx, cy + 4 * s, CloudDark);
            b.Oval(x - rx + 2 * s, cy - 5 * s, x + rx - 2 * s, cy + 2 * s, CloudShade);
            b.Oval(x - rx / 2, cy - ry, x + rx / 3, cy, CloudShade);
            b.Oval(x - rx / 2 + s, cy - ry - s, x + rx / 3 - 2 * s, cy - 2 * s, Cloud);
            b.Oval(x - 2 * s, cy - ry * 2 / 3, x + rx * 2 / 3, cy, Cloud);
            b.Oval(x - rx + 3 * s, cy - ry / 2, x - rx / 4, cy - s, Cloud);
        }
    }

    /// <summary>A leaning palm with seven fronds drawn as filled blades with their midribs.</summary>
    private static void Palm(Bake b, int x, int foot, int tall, int s)
    {
        var crown = new Vector2(x + tall / 6, foot - tall);
        b.Line(new[] { new Vector2(x, foot), new Vector2(x + tall / 10, foot - tall / 2), crown }, Trunk);
        if (s > 1)
        {
            b.Line(new[] { new Vector2(x + 1, foot), new Vector2(x + tall / 10 + 1, foot - tall / 2), crown + Vector2.Right }, TrunkShade);
        }
        b.Oval((int)crown.X - 3 * s, (int)crown.Y - 2 * s, (int)crown.X + 3 * s, (int)crown.Y + 2 * s, FrondDark);
        (int side, int droop, Color c)[] spread =
        {
            (-9, 5, FrondDark), (9, 5, FrondDark), (-12, 2, Frond), (12, 3, Frond),
            (-6, -3, FrondLit), (7, -2, FrondLit), (0, -5, Frond),
        };
        foreach (var (side, droop, c) in spread)
        {
            // Out and over toward the midpoint, then down to the tip.
            Vector2 mid = crown + new Vector2(side * .6f, droop * .5f - 3f) * s;
            Vector2 tip = crown + new Vector2(side, droop + 3) * s;
            Vector2 wide = new Vector2(0, 1.6f * s);
            // Each frond is a five-point blade from the crown, past the midpoint, to the tip,
            // narrower on its upper edge.
            b.Polygon(new[] { crown - wide * .5f, mid - wide * Jet, tip, mid + wide, crown + wide * .6f }, c);
            b.Line(new[] { crown, mid, tip }, c);
        }
    }

    /// <summary>A slide tower: a steel frame, a red roof and two tubes spiralling down it.</summary>
    private static void Tower(Bake b, int x, int foot, int s, float size = 1)
    {
        int top = (int)(56 * s * size), half = (int)(10 * s * size);
        for (int dy = foot - top; dy < foot; dy++)
        {
            b.Put(x - half, dy, SteelShade);
            b.Put(x + half, dy, SteelShade);
            // Rungs are counted from the foot in steps of 6 * s rows.
            if ((dy - foot) % (6 * s) == 0)
            {
                for (int dx = -half; dx <= half; dx++)
                {
                    b.Put(x + dx, dy, Steel);
                }
            }
        }
        b.Polygon(new[]
        {
            new Vector2(x - half - 3 * s, foot - top), new Vector2(x, foot - top - 8 * s),
            new Vector2(x + half + 3 * s, foot - top),
        }, TubeRed);
        for (int t = 0; t < 2; t++)
        {
            Color c = t == 0 ? TubeRed : TubeBlue, shade = t == 0 ? TubeRedShade : TubeBlueShade;
            var path = new System.Collections.Generic.List<Vector2>();
            for (int i = 0; i <= 16; i++)
            {
                float u = i / 16f, a = u * Mathf.Pi * 2 * 2.2f + t * Mathf.Pi;
                path.Add(new Vector2(x + (half + 6 * s) * Mathf.Cos(a) + (t == 0 ? -1 : 1) * u * 18f * s,
                    foot - top + 4 * s + u * (top - 4 * s)));
            }
            for (int d = 0; d < 3 * s; d++) // stacked lines a texel apart read as one tube
            {
                b.Line(path.ConvertAll(p => p + new Vector2(0, d)), d == 3 * s - 1 ? shade : c);
            }
        }
    }

    /// <summary>The park's ground plane: hills, lawn, paths, pools, a deck, towers, palms and
    /// parasols.</summary>
    private static void Park(Bake b, int hz)
    {
        var rng = new System.Random(77);
        for (int x = 0; x < b.Width; x++)
        {
            int far = (int)(9 + 4 * Mathf.Sin(x * .021f) + 2 * Mathf.Sin(x * CloseFrom));
            int near = (int)(4 + 3 * Mathf.Sin(x * .033f + 1));
            for (int y = hz - far; y < hz; y++)
            {
                b.Put(x, y, y < hz - near ? HillFar : Hill);
            }
            for (int y = hz; y < b.Height; y++)
            {
                // A multiplicative hash of x and y scatters dark and lit lawn texels without a
                // random source, so the pattern is the same on every bake.
                uint h = (uint)(x * 2654435761L ^ (long)y * 40503);
                b.Put(x, y, y == hz ? LawnDark : h % 13 == 0 ? LawnDark : h % 17 == 0 ? LawnLit : Lawn);
            }
        }
        (int depth, float amp, int width)[] lanes = { (hz + 14, 3f, 3), (hz + LegGap, 5f, 5) };
        foreach (var (depth, amp, width) in lanes)
        {
            for (int x = 0; x < b.Width; x++)
            {
                int c = depth + (int)(amp * Mathf.Sin(x * .03f));
                for (int k = 0; k < width; k++)
                {
                    b.Put(x, c + k, k == width - 1 ? PathShade : Path);
                }
            }
        }
        // Pools set into the lawn: a concrete coping rim, water grain and a deeper near edge.
        for (int px = FlumeY; px < b.Width; px += 230)
        {
            int wide = 14, far = hz + 22, depth = Horizon;
            for (int y = far - 1; y <= far + wide + 1; y++)
            {
                for (int d = -1; d <= depth + 1; d++)
                {
                    bool edge = y == far - 1 || y == far + wide + 1 || d == -1 || d == depth + 1;
                    b.Put(px + d, y, edge ? y == far + wide + 1 ? CopingShade : Coping
                        : (y - far) % 4 == 1 && (d + y * 3) % 9 < 5 ? PoolLit : y > far + wide - 4 ? PoolDeep : Pool);
                }
            }
        }
        // A long deck of coping with a water channel along it.
        for (int x = 0; x < b.Width; x++)
        {
            int deck = hz + 60 + (int)(4 * Mathf.Sin(x * .025f + 2));
            for (int k = 0; k < 6; k++)
            {
                b.Put(x, deck + k, k == 5 ? CopingShade : k == 0 ? Coping : (x + k * 3) % 11 < 3 ? PoolLit : Pool);
            }
        }
        for (int x = 150; x < b.Width; x += 260)
        {
            Tower(b, x, hz + 12, 1);
        }
        for (int x = rng.Next(30); x < b.Width; x += Fall + rng.Next(FlumeY))
        {
            Palm(b, x, hz + 8 + rng.Next(10), 16 + rng.Next(10), 1);
        }
        // Parasols scattered across the lawn, growing with depth.
        for (int x = rng.Next(20); x < b.Width; x += 18 + rng.Next(Fall))
        {
            int y = hz + Gap + rng.Next(16);
            // Parasols grow by 1 px for every 6 px they sit below their band's top, so nearer ones
            // read larger.
            Parasol(b, x, y, Canopy[rng.Next(Canopy.Length)], 5 + (y - hz - Gap) / 6);
        }
        // Larger palms in the foreground.
        for (int x = rng.Next(FlumeY); x < b.Width; x += FlumeY + rng.Next(50))
        {
            Palm(b, x, hz + 72 + rng.Next(14), 30 + rng.Next(14), 1);
        }
    }

    private static void Parasol(Bake b, int x, int y, Color c, int r)
    {
        b.Oval(x - r, y + 6, x + r, y + 8, LawnDark);
        for (int d = 0; d < 7; d++)
        {
            b.Put(x, y + d, SteelShade);
        }
        for (int dx = -r; dx <= r; dx++)
        {
            int depth = (int)((r - System.Math.Abs(dx)) * .45f);
            for (int dy = y - 2 - depth; dy <= y - 1; dy++)
            {
                // Canopy stripes alternate every 2 px between the parasol's colour and white.
                b.Put(x + dx, dy, (dx + r) / 2 % 2 == 0 ? c : Coping);
            }
        }
    }

    /// <summary>The flume down the slope: paving, the pool below the lip, a hedge above the flume,
    /// steel posts every <see cref="LegGap"/> px carrying it at its height there, and the flume's
    /// cross-section along its slope up to the lip. <paramref name="lipWall"/> keeps only the front
    /// of the flume, which is drawn over the pool and the rider.</summary>
    private static void Flume(Bake b, Bake lipWall, Vector2I o)
    {
        // The flume's centre height at stage x: FlumeY at the stage origin, falling Slope px per
        // px of travel.
        float FlumeAt(float bx) => o.Y + FlumeY + Slope * (bx - o.X);
        int deck = o.Y + (int)PoolY - 16, pool = o.X + (int)Lip - FlumeY, rail = o.Y + (int)PoolY + Gap;
        for (int x = 0; x < b.Width; x++)
        {
            for (int y = deck; y < b.Height; y++)
            {
                // Everything outside the pool's rectangle, which runs right from pool and down
                // from deck + 1 to rail + 3, is paving.
                if (!(x >= pool && y >= deck + 1 && y < rail + 3)) // parkland paving around the pool
                {
                    // Slabs that widen with depth behind a kerb line, their joints staggered per row.
                    int near = y - deck;
                    // Rows are banded by sqrt(near * 2.2), so the bands and slab widths grow with
                    // depth to fake perspective.
                    int wide = 10 + (int)Mathf.Sqrt(near * 2.2f) * 3;
                    bool kerb = (int)Mathf.Sqrt((near - 1) * 2.2f) != (int)Mathf.Sqrt(near * 2.2f) && near > 3 || (x + (int)Mathf.Sqrt(near * 2.2f) * wide / 2) % wide == 0;
                    b.Put(x, y, near < 3 ? PavingShade : kerb ? PavingLine
                        : ((int)Mathf.Sqrt(near * 2.2f)) % 2 == 0 ? Paving : Mix(Paving, PavingShade, .3f));
                    continue;
                }
                bool concrete = x < pool + 2 || y < deck + 3 || y >= rail;
                int dy = y - deck;
                // The pool: coping around its edges, water grain inside, deeper further down.
                b.Put(x, y, concrete ? y == deck + 2 || y == rail + 2 || x == pool + 1 ? CopingShade : Coping
                    : dy % 7 == 3 && (x * 3 + dy * 5) % 13 < 6 ? PoolLit
                    : (x + dy * 2) % 23 == 0 ? Water : dy > 30 ? PoolDeep : Pool);
            }
        }
        for (int x = 0; x < pool - 4; x++) // the hedge above the flume
        {
            int hump = deck - 5 + (int)(1.5f * Mathf.Sin(x * .5f) + Mathf.Sin(x * 1.3f));
            for (int y = hump; y < deck; y++)
            {
                b.Put(x, y, y == hump ? HedgeLit : (x * 7 + y * 3) % 19 == 0 ? Bloom : Hedge);
            }
        }
        for (int lx = o.X + 12; lx < o.X + Lip - 8f; lx += LegGap) // one steel post per leg gap, cross-braced
        {
            // Each post runs from just under the flume's centre (+7) down to the paving at deck +
            // 6.
            int deckY = (int)FlumeAt(lx) + 7, bottom = deck + 6;
            for (int y = deckY; y < bottom; y++)
            {
                b.Put(lx, y, Steel);
                b.Put(lx + 1, y, SteelShade);
            }
            b.Oval(lx - 3, bottom - 1, lx + 4, bottom + 1, PavingLine);
            int next = lx + LegGap;
            // The last post has no following post before the lip, so it gets no cross-brace.
            if (next < o.X + Lip - 8f)
            {
                int nextDeck = (int)FlumeAt(next) + 7;
                b.Line(new[] { new Vector2(lx + 1, deckY + 4), new Vector2(next, bottom - 6) }, SteelShade);
                b.Line(new[] { new Vector2(lx + 1, bottom - 6), new Vector2(next, nextDeck + 4) }, SteelShade);
            }
        }
        // The flume's cross-section along its slope up to the lip: rim, the glass behind, the
        // water, the front rim and the glass front.
        for (int x = 0; x <= o.X + (int)Lip && x < b.Width; x++)
        {
            int bottom = (int)FlumeAt(x);
            for (int y = bottom - 8; y <= bottom + 7; y++)
            {
                int d = y - bottom;
                Color c = d <= -7 ? Rim
                    : d < -3 ? (x - o.X) % 32 == 0 ? GlassDark : Inner
                    : d == -3 ? WaterLit
                    : d < 1 ? (x * 5 + d) % 9 == 0 ? Foam : Water
                    : d <= 2 ? Rim
                    : d < 7 ? (x - o.X) % 32 == 16 ? GlassShade : Glass
                    : GlassDark;
                // Rows above or below the plane are skipped, because the cross-section extends 8
                // px above and 7 px below the centre line.
                if (y >= 0 && y < b.Height)
                {
                    b.Put(x, y, c);
                    // Only the front rim and the glass, the rows from d = 1 down, go into the lip
                    // wall plane, which is painted after the rider so he shows inside the flume.
                    if (d >= 1)
                    {
                        lipWall.Put(x, y, c);
                    }
                }
            }
        }
        // The flume's end cap at the lip.
        int nx = o.X + (int)Lip, ny = (int)FlumeAt(nx);
        for (int y = ny - 8; y <= ny + 7; y++)
        {
            b.Put(nx, y, GlassDark);
            if (y >= ny + 1)
            {
                lipWall.Put(nx, y, GlassDark);
            }
        }
    }

    // --- The rival: a paddler facing right at facing 1 and left at -1, turned by turn and
    //     scaled by s, its points snapped to whole pixels. ---

    private static void Paddler(PixelPen pen, Vector2 mid, float s, float turn, int facing, int kick, Color c)
    {
        // Points are mirrored by facing, then turned, scaled and floored, so every part snaps to
        // the same pixel grid.
        Vector2 P(float x, float y) => (mid + new Vector2(x * facing, y).Rotated(turn) * s).Floor();
        Vector2[] Ell(float cx, float cy, float rx, float ry)
        {
            var pts = new Vector2[16];
            for (int i = 0; i < pts.Length; i++)
            {
                float a = i * Mathf.Tau / pts.Length;
                pts[i] = P(cx + rx * Mathf.Cos(a), cy + ry * Mathf.Sin(a));
            }
            return pts;
        }
        pen.Polygon(Ell(0, 0, 12, 6), c);                            // body
        pen.Polygon(Ell(12, -4, 5.5f, 5), c);                        // head
        pen.Polygon(new[] { P(16, -4), P(21, -2), P(16, 0) }, c);    // beak
        pen.Polygon(new[] { P(-11, -1), P(-19, kick == 0 ? -6 : -3), P(-17, 0), P(-19, kick == 0 ? 3 : 6) }, c); // tail
        pen.Polygon(new[] { P(2, 3), P(-3, kick == 0 ? 9 : 7), P(6, 4) }, c); // flipper
    }

    /// <summary>The rival at one pose — a light rim then the body over it, and an eye that moves
    /// with the head; all white while it is struck.</summary>
    private static void RivalAt(PixelPen pen, Vector2 mid, float s, float turn, int facing, int kick, bool flash)
    {
        // When struck, the rival is drawn as one white silhouette with no rim or eye.
        if (flash)
        {
            Paddler(pen, mid, s, turn, facing, kick, Colors.White);
            return;
        }
        // The rim is drawn 1 px up, then the body over it, which leaves a one-pixel light edge
        // along the top.
        Paddler(pen, mid + new Vector2(0, -1), s, turn, facing, kick, RivalRim);
        Paddler(pen, mid, s, turn, facing, kick, Rival);
        Vector2 h = mid + new Vector2(14 * facing, -6).Rotated(turn) * s;
        Vector2 eye = h.Floor();
        int l = Math.Max(1, Mathf.RoundToInt(s));
        pen.Box(new Rect2(eye, new Vector2(l, l)), RivalEye);
    }

    // --- The spikes, shaded from the shell's own colours ---

    private void Spike(PixelPen pen, Vector2 at, Vector2 dir)
    {
        float len = _look.Length, w = _look.Width;
        // The perpendicular is flipped whenever it points down, so the lit edge always sits on the
        // spike's upper side.
        Vector2 along = new Vector2(-dir.Y, dir.X);
        if (along.Y > 0)
        {
            along = -along;
        }
        Vector2 mid = at + dir * len * .5f, tail = at - dir * len * .5f;
        // Nested triangles, each inset about a pixel, are drawn edge, dark and mid in that order,
        // so each one paints over the last.
        pen.Polygon(new[] { mid.Floor(), (tail + along * w).Floor(), (tail - along * w).Floor() }, _edge);
        pen.Polygon(new[] { (mid - dir).Floor(), (tail + dir + along * (w - 1)).Floor(), (tail + dir - along * (w - 1)).Floor() }, _dark);
        pen.Polygon(new[] { (mid - dir * 1.5f).Floor(), (tail + dir + along * (w - 1)).Floor(), (tail + dir).Floor() }, _mid);
        pen.Line((mid - dir * 2).Floor(), (tail + dir * 2 + along * (w - 1.5f)).Floor(), _lit);
    }

    private void Volley(PixelPen pen, float t, float fire, float flight, Vector2 from,
        System.Func<float, Vector2> target, float s)
    {
        foreach (var (off, d) in _volley)
        {
            // u is 0 at launch and 1 on arrival. Values from 1 up to 1.6 show the sparkle at the
            // landing point for another 0.6 flight lengths.
            float u = (t - fire - d) / flight;
            if (u < 0 || u > 1.6f)
            {
                continue;
            }
            // The target is sampled at this spike's arrival time, so a moving rival is met where
            // it will be, not where it was when the spike was thrown.
            Vector2 to = target(fire + d + flight) + off * s;
            if (u <= 1)
            {
                var dir = (to - from).Normalized();
                // A small sine hop, peaking at u = 0.5 with 1.5 px per unit of scale, gives each
                // spike a slight arc.
                Spike(pen, from.Lerp(to, u) + new Vector2(0, -6f * s * .25f * Mathf.Sin(u * Mathf.Pi)), dir);
            }
            else
            {
                // The sparkle shrinks from 3 to 2 units once u passes 1.3, and it is never less
                // than 1 px per unit.
                int len = Mathf.RoundToInt((u < 1.3f ? 3 : 2) * Math.Max(1, s * .6f));
                pen.Sparkle(to.Floor(), len, Foam, Colors.White, _lit);
            }
        }
    }

    private bool Struck(float t, float fire, float flight)
    {
        foreach (var (_, d) in _volley)
        {
            // Each spike counts as a hit for the first 0.04 s after it arrives. Overlapping
            // windows merge, and a volley of 5 spikes 0.034 s apart is lit from the first arrival
            // until 0.04 s after the last.
            float arrival = t - fire - d - flight;
            if (arrival is >= 0 and < .04f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The jet's trailing column: discs laid along the line of travel in three layers, deep water,
    /// water and foam, each wider further from the shell, plus a scatter of droplets.
    /// </summary>
    private static void Blast(PixelPen pen, float t, Vector2 from, Vector2 dir, float reach, float s, float fade)
    {
        // Nothing to draw once the column has no length or has faded out.
        if (reach <= 0 || fade <= 0)
        {
            return;
        }
        var side = new Vector2(-dir.Y, dir.X);
        int step = SignatureArt.Step(t, 30);
        foreach (Color layer in new[] { WaterDeep, Water, Foam })
        {
            for (float r = 0; r < reach; r += 2.5f * s)
            {
                // u grows with distance from the nose, which widens both the discs and their
                // sideways scatter down the column.
                float u = 1.6f + r * .09f / s;
                float o = (SpeedFx.Hash(step * 31 + (int)(r / s), 7) - .5f) * u * .6f;
                float size = u * (layer == WaterDeep ? 1f : layer == Water ? .72f : .36f);
                float grow = size * s * (.7f + .3f * fade);
                // Discs under 0.6 px are skipped, since they would not cover a pixel.
                if (grow >= .6f)
                {
                    pen.Disc((from + dir * r + side * o * s).Floor(), grow, layer);
                }
            }
        }
        for (int i = 0; i < 10; i++)
        {
            float along = SpeedFx.Hash(step * 13 + i, 8) * reach * 1.1f;
            float off = (SpeedFx.Hash(step * 17 + i, 9) - .5f) * (6f + along * .3f / s);
            pen.Box(new Rect2((from + dir * along + side * off * s).Floor(), new Vector2(Math.Max(1, Mathf.Round(s)), Math.Max(1, Mathf.Round(s)))), i % 3 == 0 ? Foam : WaterLit);
        }
    }

    // --- The close view ---

    /// <summary>Source px the close wall has panned at t: 150 px/s, plus 120 px/s more once the
    /// jet starts, scaled to the close texel.</summary>
    private float Wall1(float t)
    {
        // With k = 8 / Texel, a texel of 8 pans 150 px/s and adds 120 px/s after Jet. A texel of 6
        // scales both rates by 4/3.
        float k = 8f / _look.Texel;
        return 150 * k * t + 120 * k * Math.Max(0, t - Jet);
    }

    /// <summary>The close camera: a sideways shake as the jet starts, a jolt on every strike of
    /// the volley, and otherwise a gentle bob.</summary>
    public override Vector2I CloseView(float t)
    {
        // The jet's kick: 0.12 s of sideways shake.
        if (t is >= Jet and < Jet + .12f)
        {
            // 0.12 s of sideways shake that flips direction every 1/30 s.
            return new Vector2I(1 + Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 1 : -1), 1);
        }
        // The first volley: a jolt on every strike.
        if (Struck(t, Fire, Flight))
        {
            return new Vector2I(1, 1 + Jolt(1));
        }
        return new Vector2I(1, 1 + (Mathf.Sin(t * 9) > .6f ? 1 : 0));
    }

    /// <summary>The sky, the wall and its water, streaks of spray, the rival, the shell, the glass
    /// front, then the jet, the spikes and the splashes on the rival.</summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        var p = Pen(c);
        float k = 8f / _look.Texel;
        float launch = 1.35f * k;
        float wall = Wall1(t);
        float dt = t - Jet;
        c.DrawTexture(_sky1, new Vector2(-Mathf.Round(wall * Flight2), 0)); // parallax sky
        c.DrawTexture(_wall1, new Vector2(-Mathf.Round(wall), 0));

        // Streaks of spray racing along the water.
        float pan = 100 * k * t + 120 * k * Math.Max(0, dt);
        for (int i = 0; i < Gap; i++)
        {
            // Spray streaks are spread over the rows from just under the water line down to the
            // glass front.
            float y = _water1 + 1 + Mathf.Floor(SpeedFx.Hash(i, 21) * (_front1 - _water1 + 1));
            float len = (3 + 9 * SpeedFx.Hash(i, 22)) * k;
            float x = Mathf.PosMod(SpeedFx.Hash(i, 23) * 997f - pan * (.8f + Jet * SpeedFx.Hash(i, 24)), _w1 + 30) - 15;
            p.Box(new Rect2(Mathf.Floor(x), y, Mathf.Round(len), 1), i % 3 == 0 ? Foam : WaterLit);
        }

        // The shell lunges forward, eased over 0.35 s, from 52% to 64% of the close view's width.
        float lunge = dt > 0 ? SignatureArt.EaseOut(dt / .35f) : 0;
        float jet = _w1 * (.52f + .12f * lunge);
        float cy = _front1 + 3 + (Mathf.Sin(t * 9) > .6f ? 1 : 0);
        int step = SignatureArt.Step(t, 20);
        var pos = new Vector2(Mathf.Round(jet - _box0.GetCenter().X), Mathf.Round(cy - _box0.End.Y));
        var nose = pos + _look.Back;
        float tilt = dt > 0 && dt < .3f ? .1f * Mathf.Sin(dt / .3f * Mathf.Pi) : 0;

        float spin = t - Fire - Flight;
        Vector2 Rival(float u)
        {
            float hit = u - Fire - Flight;
            // The rival drifts right until Jet. After the hit it is pushed back left by an eased
            // 50 px plus 30 px/s (times k) and bobs up for 0.3 s.
            return new Vector2(_w1 * (.06f + .14f * (Mathf.Min(u, Jet) / Jet))
                    - (hit > 0 ? 50 * k * SignatureArt.EaseOut(hit / .45f) + 30 * k * hit : 0),
                _front1 - 2 * k - (hit > 0 ? 8 * k * Mathf.Sin(Mathf.Clamp(hit / .3f, 0, 1) * Mathf.Pi) : 0)
                    + (Mathf.Sin(u * 8 + 1) > .5f ? 1 : 0));
        }
        Vector2 mid = Rival(t).Floor();
        float roll = spin > 0 ? -.5f * Mathf.Sin(Mathf.Clamp(spin / Jet, 0, 1) * Mathf.Pi) : 0;
        RivalAt(p, mid, launch, roll, 1, SignatureArt.Step(t, 8) % 2, Struck(t, Fire, Flight));

        Sprite.DrawTurned(c, step, pos, Colors.White, tilt, pos + new Vector2(_box0.GetCenter().X, _box0.End.Y), false);
        // Drawn after the shell, so the glass front covers its lower part.
        c.DrawTexture(_fore1, new Vector2(-Mathf.Round(wall), 0)); // glass in front of the shell
        if (dt >= 0)
        {
            // The column reaches the nose's distance from the left edge (plus 4) within 0.08 s,
            // then shrinks as it fades.
            float lead = Mathf.Min(1, dt / .08f) * (nose.X + 4);
            // Fully shown until Flight after the jet starts, then fades out over 0.12 s.
            float fade = 1 - Mathf.Clamp((dt - Flight) / .12f, 0, 1);
            Blast(p, t, nose, new Vector2(-1, .05f).Normalized(), lead * fade, k, fade);
            int at = SignatureArt.Step(dt, 18);
            if (at < 4)
            {
                _splash.Draw(c, 1 + at, new Vector2(nose.X - 6 * k, _front1 + 1).Floor(), 76);
            }
        }
        Volley(p, t, Fire, Flight, nose, Rival, launch);
        if (spin >= 0)
        {
            int at = SignatureArt.Step(spin, 18);
            if (at < 4)
            {
                _splash.Draw(c, 1 + at, new Vector2(mid.X, _front1 + 1).Floor(), 76);
            }
            if (at < 5)
            {
                _water.Draw(c, Spray + at, (mid + new Vector2(4 * k, -4 * k)).Floor(), 48, true);
            }
        }
    }

    // --- The stage: the ride down the flume and the leap ---

    /// <summary>Stage px travelled at t: 80 px/s from the stage's start, plus the jet's 60 px/s
    /// and an eased lunge once the second jet starts.</summary>
    private static float XBase(float t)
    {
        // 190 is the rider's stage x when the stage begins. Pan and PanMost subtract it, so the
        // camera starts at zero.
        float u = 190 + Run * Math.Max(0, t - StageFrom);
        if (t > Jet2)
        {
            // The lunge eases over Jet (0.4 s) and adds up to 36 px on top of the steady 60 px/s
            // boost.
            u += Boost * (t - Jet2) + Lunge * SignatureArt.EaseOut((t - Jet2) / Jet);
        }
        return u;
    }

    /// <summary>The stage camera's pan: it follows <see cref="XBase"/> down the slope until the
    /// leap, then eases 26 px further down over half a second as the rider drops into the pool.</summary>
    private static Vector2 Pan(float t)
    {
        float held = XBase(t) - 190;
        if (t < Leap)
        {
            return new Vector2(held, Slope * held);
        }
        float u = Mathf.Clamp((t - Leap) / .5f, 0, 1);
        const float c = 49f / 65f;
        // A cubic with s(0) = 0, s(1) = 1, a start slope of c and a flat end. With c = 49/65 ≈
        // 0.754, the drop begins gently and comes to rest.
        float s = (c - 2) * u * u * u + (3 - 2 * c) * u * u + c * u;
        // At u = 0 this gives Slope * (Lip - 190), which is exactly where the pre-leap branch
        // leaves off, so the camera does not jump at the leap.
        return new Vector2(held, Slope * (Lip - 190) + 26 * s);
    }

    /// <summary>Stage point of the rider's feet at t, and how far he is pitched (radians): on the
    /// flume along its slope until the leap, an arc through the air, then bobbing in the pool; he
    /// races off to the right after the exit starts.</summary>
    private static Vector2 Feet(float t, out float tilt)
    {
        float x = XBase(t);
        if (t > ExitFrom)
        {
            // After the exit starts, an eased-in 240 px over 0.4 s carries him off to the right.
            x += 240 * SignatureArt.EaseIn((t - ExitFrom) / Jet);
        }
        float descent = Mathf.Atan(Slope);
        if (t < Leap)
        {
            tilt = descent;
            // The +5 puts the feet on the water line inside the flume's cross-section, rather than
            // on its centre line.
            return new Vector2(x, FlumeY + Slope * x + 5);
        }
        if (t < Splash)
        {
            // Splash - Leap is 0.30 s, so u runs from 0 to 1 over the whole flight.
            float u = (t - Leap) / .3f;
            tilt = descent * (1 - u) - .25f * Mathf.Sin(u * Mathf.Pi);
            // At u = 0 this is LipY + 5, matching the flume branch at x = Lip. At u = 1 it is LipY
            // + 30 = PoolY + 4, matching the bobbing branch below. The -32u(1-u) term lifts the
            // arc above a plain fall.
            return new Vector2(x, LipY + 5 + 25 * u * u - 32 * u * (1 - u));
        }
        tilt = 0;
        return new Vector2(x, PoolY + 4 + (Mathf.Sin(t * 10) > .4f ? 1 : 0));
    }

    /// <summary>The rival on the flume at t, in stage coordinates: it keeps ahead of the rider with
    /// a little sway, and once the second volley lands it is knocked back, bounces and flips about
    /// for 0.6 s.</summary>
    private static (Vector2 mid, int face, float turn) RivalAt(float t)
    {
        float u = t - StageFrom;
        float dodge = t - Fire2 - Flight2;
        // The rival starts 36 px ahead of the rider's 190 and moves at the same 80 px/s, with an
        // extra 10 px lead that eases in over 0.3 s.
        float x = 154 + Run * u + 10 * Mathf.Clamp(u / .3f, 0, 1) + Mathf.Sin(t * 6) * 3;
        if (dodge > 0)
        {
            // The knock-back pushes it 26 px/s back up the flume, plus an eased 22 px.
            x -= 26 * dodge + 22 * SignatureArt.EaseOut(dodge / .5f);
        }
        float y = FlumeY + Slope * x;
        int face = 1;
        float turn = 0;
        // The bounce and flipping last only for the first 0.6 s after the hit. After that it faces
        // right again with no turn.
        if (dodge > 0 && dodge < .6f)
        {
            y -= 12 * Mathf.Sin(Mathf.Clamp(dodge / Jet, 0, 1) * Mathf.Pi);
            // It flips facing 14 times a second.
            face = SignatureArt.Step(dodge, 14) % 2 == 0 ? -1 : 1;
            turn = .6f * Mathf.Sin(dodge * 20);
        }
        return (new Vector2(x, y), face, turn);
    }

    /// <summary>A sideways shake as the second volley lands, and a vertical one at the splash.</summary>
    public override Vector2I StageView(float t)
    {
        // 1.58 s is Fire2 + Flight2 (1.46 + 0.12), which is when the second volley first lands.
        if (t is >= 1.58f and < 1.58f + .08f)
        {
            return new Vector2I(Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 1 : -1), 0);
        }
        // 0.15 s of vertical shake, alternating between +2 and -1 at 30 steps a second.
        if (t is >= Splash and < Splash + .15f)
        {
            return new Vector2I(0, Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 2 : -1));
        }
        return Vector2I.Zero;
    }

    /// <summary>The name card slides in from the left along the slope and out to the right at
    /// the exit.</summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float x = -(screen.X + 50) * (1 - SignatureArt.EaseOut((t - CardFrom) / .3f))
                + screen.X * SignatureArt.EaseIn((t - ExitFrom) / .2f);
        // y follows x times Slope, so the card slides along the flume's line.
        return new Vector2(Snap(x), Snap(x * Slope));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var p = Pen(c);
        Vector2 pan = Pan(t);
        // The origin is rounded the same way as the planes' offsets, so sprites drawn from it stay
        // aligned with the baked art.
        var o = (Vector2)_o2 - pan.Round(); // the stage origin, in whole pixels

        c.DrawTexture(_sky2, (-pan * SkyRate).Round()); // distant parallax sky
        // The sun moves at the sky's rate, so it stays fixed against the sky.
        var sun = new Vector2(_o2.X + 250 - pan.X * SkyRate, _o2.Y + 16 - pan.Y * SkyRate).Floor();
        p.Disc(sun, 13, SunGlow with { A = .35f });
        p.Disc(sun, 8, Sun);
        c.DrawTexture(_park2, (-pan * ParkRate).Round()); // parkland
        c.DrawTexture(_flume2, -pan.Round());               // flume and pool at 1:1
        var lip = o + new Vector2(Lip, LipY);
        for (int i = 0; i < 4; i++) // the water pouring over the lip, flickering
        {
            int off = SignatureArt.Step(t, 15) % 2 != 0 ? 1 : 0;
            // Every other 1/15 s the pour shifts 1 px at its foot, which makes it flicker.
            p.Line((lip + new Vector2(1 + i, -2)).Floor(), (lip + new Vector2(5 + i * 2 + off, 16)).Floor(), i % 2 == 0 ? WaterLit : Foam);
        }

        var (r, h, roll) = RivalAt(t);
        float slopeAngle = Mathf.Atan(Slope);
        bool flash = Struck(t, Fire2, Flight2);
        // The rival is pitched by the slope's angle plus its own flip.
        RivalAt(p, (o + r - new Vector2(0, 5)).Floor(), 1, slopeAngle + roll, h, SignatureArt.Step(t, 8) % 2, flash);

        float under;
        Vector2 fp = Feet(t, out under);
        int step = SignatureArt.Step(t, 20);
        var ppos = (o + fp).Floor();
        var spritePos = ppos - new Vector2(Mathf.Round(_box0.GetCenter().X), _box0.End.Y);
        // The nose offset is turned about the feet by the rider's pitch, so the jet leaves from
        // the rotated sprite.
        var nose = ppos + (spritePos + _look.Back - ppos).Rotated(under);
        var jetDir = new Vector2(-1, -Slope).Normalized();
        bool splashed = t >= Splash;
        float jetting = t - Jet2;
        if (jetting >= 0 && !splashed) // the jet trailing back up the flume
        {
            // The jet holds full length for 0.25 s, then shrinks over 0.3 s down to 16 px.
            float hold = 1 - Mathf.Clamp((jetting - .25f) / .3f, 0, 1);
            float reach = Mathf.Min(1, jetting / .08f) * (16 + 44 * hold);
            Blast(p, t, nose, jetDir, reach, 1, .5f + .5f * hold);
            int at = SignatureArt.Step(jetting, 18);
            if (at < 4)
            {
                _splash.Draw(c, 1 + at, (nose + new Vector2(-6, 6)).Floor(), 70);
            }
        }
        if (splashed)
        {
            float dip = t - Splash;
            for (int k = 1; k < 6; k++)
            {
                var sp = ppos + new Vector2(-8 - k * 9, 0);
                p.Box(new Rect2(sp + new Vector2(0, -(k / 2)), new Vector2(6, 1)), k % 2 == 0 ? Foam : WaterLit);
                p.Box(new Rect2(sp + new Vector2(2, k / 2 + 1), new Vector2(5, 1)), WaterLit);
            }
            Blast(p, t, nose, new Vector2(-1, 0), 18 + 4 * Mathf.Sin(t * 20), 1, Mathf.Clamp(dip / .2f, 0, 1));
        }
        // After the splash, rows below 7 px above the feet are clipped, so he sits in the water.
        int clip = splashed ? (int)(ppos.Y - 7 - spritePos.Y) : int.MaxValue; // the splash takes him: hidden under the water
        if (t > ExitFrom)
        {
            for (int i = 3; i >= 1; i--)
            {
                Sprite.Draw(c, step, spritePos - new Vector2(i * 14, 0), Foam with { A = Jet - Flight * i }, true, 0, clip, false);
            }
        }
        if (splashed)
        {
            Sprite.Draw(c, step, spritePos, Colors.White, false, 0, clip, false);
            p.Ring((ppos - new Vector2(0, 7)).Floor(), (_box0.Size * .45f) with { X = Mathf.Round(_box0.Size.X * .45f), Y = 2 }, Foam);
        }
        else
        {
            Sprite.DrawTurned(c, step, spritePos, Colors.White, under, ppos, false); // pitched with the slope
        }
        // The lip wall goes over the water and the rider but under the spikes and spray.
        c.DrawTexture(_lipWall2, -pan.Round()); // the flume's front over the water and the rider
        Volley(p, t, Fire2, Flight2, nose, v => o + RivalAt(v).mid - new Vector2(0, 5), 1);
        float fired = t - Fire2 - Flight2;
        if (fired >= 0)
        {
            int at = SignatureArt.Step(fired, 18);
            if (at < 5)
            {
                _water.Draw(c, Spray + at, (o + r + new Vector2(2, -8)).Floor(), 48, true);
            }
        }
        if (t >= Splash)
        {
            var w = t - Splash;
            var pool = o + new Vector2(XBase(Splash), PoolY + 2);
            int at = SignatureArt.Step(w, 16);
            if (at < 4)
            {
                _splash.Draw(c, 1 + at, pool.Floor(), 72);
            }
            if (w < .3f) // the plume fades while the ripples carry on
            {
                // The plume fades out over 0.3 s while the ripples carry on.
                _water.Draw(c, Spout, (pool + new Vector2(0, 2)).Floor(), 92, false, 0, (int)(96 * Mathf.Min(1, w / Flight2)), Colors.White with { A = 1 - w / .3f });
            }
            for (int ring = 0; ring < 2; ring++) // two ripples spreading and fading
            {
                // The second ripple starts 0.15 s after the first. Each one grows and fades over
                // 0.7 s.
                float rip = w - ring * .15f;
                if (rip > 0 && rip < .7f)
                {
                    p.Ring(pool.Floor(), new Vector2(6 + 46 * rip, 2 + 6 * rip), (ring == 0 ? Foam : WaterLit) with { A = 1 - rip / .7f });
                }
            }
        }
    }

    /// <summary>A short flash as the first jet starts.</summary>
    public override float Flash(float t)
    {
        return t >= Jet && t < Jet + .03f ? Bright(Flight) : 0;
    }

    /// <summary>
    /// Per-species art: the close texel size, the nose's offset in the sprite, how many spikes a
    /// volley has, each spike's length and width, and the sprite texels the spike shades are
    /// sampled from.
    /// </summary>
    private sealed record Look(int Texel, Vector2 Back, int Spikes, float Length, float Width, Vector2I[] Shell);

    private static readonly MoveSheet JetSheet = new("PRAS-AquaJet");
    private static readonly MoveSheet WaterSheet = new("PRAS-Water");

    private static readonly System.Collections.Generic.Dictionary<string, Look> Looks = new()
    {
        ["shellder"] = new(9, new Vector2(6, 16), 5, 11, 3,
            new Vector2I[] { new(20, 12), new(12, 18), new(13, 8), new(11, 8) }),
        ["cloyster"] = new(6, new Vector2(15, 36), 8, 15, 4,
            new Vector2I[] { new(25, 12), new(21, 12), new(17, 46), new(18, 10) }),
    };

    private static readonly Color[] Sky = { Rgb(62, 128, 212), Rgb(92, 156, 226), Rgb(140, 192, 236), Rgb(196, 224, 244) };
    private static readonly Color Cloud = Rgb(255, 255, 255), CloudShade = Rgb(224, 234, 246), CloudDark = Rgb(188, 206, 230);
    private static readonly Color Sun = Rgb(255, 252, 228), SunGlow = Rgb(255, 246, 200);
    private static readonly Color HillFar = Rgb(150, 192, 196), Hill = Rgb(112, 166, 150);
    private static readonly Color Lawn = Rgb(108, 182, 70), LawnDark = Rgb(84, 154, 56), LawnLit = Rgb(140, 204, 90);
    private static readonly Color Path = Rgb(238, 224, 188), PathShade = Rgb(212, 196, 158);
    private static readonly Color Pool = Rgb(70, 200, 226), PoolLit = Rgb(150, 236, 246), PoolDeep = Rgb(38, 152, 202);
    private static readonly Color Coping = Rgb(246, 246, 238), CopingShade = Rgb(198, 202, 202);
    private static readonly Color Trunk = Rgb(162, 120, 76), TrunkShade = Rgb(122, 86, 52);
    private static readonly Color Frond = Rgb(54, 146, 62), FrondDark = Rgb(34, 104, 50), FrondLit = Rgb(122, 196, 86);
    private static readonly Color TubeRed = Rgb(228, 66, 52), TubeRedShade = Rgb(168, 40, 40);
    private static readonly Color TubeBlue = Rgb(52, 122, 216), TubeBlueShade = Rgb(30, 84, 168);
    private static readonly Color Steel = Rgb(238, 240, 242), SteelShade = Rgb(186, 194, 206);
    private static readonly Color[] Canopy = { Rgb(236, 84, 70), Rgb(60, 140, 220), Rgb(250, 196, 50) };
    private static readonly Color Glass = Rgb(252, 198, 44), GlassShade = Rgb(224, 158, 30), GlassDark = Rgb(170, 106, 22);
    private static readonly Color Rim = Rgb(255, 248, 226), Inner = Rgb(238, 172, 42);
    private static readonly Color Water = Rgb(96, 214, 236), WaterLit = Rgb(176, 240, 250), WaterDeep = Rgb(40, 160, 210);
    private static readonly Color Foam = Rgb(244, 255, 255);
    private static readonly Color Paving = Rgb(238, 226, 200), PavingShade = Rgb(214, 200, 170), PavingLine = Rgb(204, 188, 154);
    private static readonly Color Hedge = Rgb(46, 128, 58), HedgeLit = Rgb(84, 162, 70), Bloom = Rgb(246, 120, 168);
    private static readonly Color Rival = Rgb(46, 66, 100), RivalRim = Rgb(255, 250, 222), RivalEye = Rgb(255, 255, 240);

    /// <summary>The lip where the flume ends — x along the stage, and the flume's height there —
    /// and the pool's water level below it.</summary>
    private static readonly float Lip = XBase(Leap);
    private static readonly float LipY = FlumeY + Slope * XBase(Leap);
    /// <summary>
    /// The pool's surface sits 26 px below the lip, the same 26 px the camera eases down after the
    /// leap, so the rider is framed at the water.
    /// </summary>
    private static readonly float PoolY = FlumeY + Slope * XBase(Leap) + 26;
    /// <summary>How far right / down the far plane hangs at the final pan — its frame's slack.</summary>
    private static readonly float PanMost = XBase(FullSeconds) - 190 + 8;
    /// <summary>
    /// Pan's largest downward reach: the flume's drop from the stage origin to the lip, the 26 px
    /// eased descent after the leap, and 8 px of slack.
    /// </summary>
    private static readonly float DropMost = Slope * (XBase(Leap) - 190) + 26 + 8;
}
