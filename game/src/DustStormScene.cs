using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The cutaway for Dust Storm: the runner digs in across a sunset plain, strikes the rival, kicks
/// out a cloud of dust and clods, and a sandstorm rolls over the stage behind it.
/// </summary>
public sealed class DustStormScene : CutawayScene
{
    private const float FullSeconds = 3.4f;
    private const float Dig = 0.44f;
    private const float Hits = 0.56f;
    private const float Kick = 1.3f;
    private const float Storm = 1.62f;
    private const float Devil = 1.9f;
    private const float Run = 92f;
    private const float SkyRate = 0.08f;
    private const float PlainRate = 0.45f;
    private const float PanMost = 296.2f;
    private const float Start = 176f;
    private const float Gap = 30f;
    private const int Puffs = 4;
    private const int Arc = 9;
    private const int Whirls = 8;

    private static readonly MoveSheet TombSheet = new("PRAS-SandTomb");
    private static readonly MoveSheet SlashSheet = new("PRAS-Slash");
    private static readonly MoveSheet DevilSheet = new("PRAS-sandstorm2");
    private static readonly MoveSheet StormSheet = new("PRAS-Sandstorm");

    // ---------------------------------------------------------------- look

    /// <summary>Which way the scratch-and-drag lands: digging under and scooping up, or coming down
    /// across it like a blade.</summary>
    private enum Way { Dig, Rake }

    /// <summary>The close texel size, the way it strikes, and the footing mark as a fraction of the
    /// frame bounds.</summary>
    private sealed record Look(int Texel, Way Way, Vector2 Feet);

    private static readonly System.Collections.Generic.Dictionary<string, Look> Looks = new()
    {
        ["sandshrew"] = new(10, Way.Dig,  new Vector2(0.4f, 0.96f)),
        ["sandslash"] = new(7,  Way.Rake, new Vector2(0.3f, 0.96f)),
    };

    private Look _look;
    private MoveSheet _tomb;
    private MoveSheet _slash;

    protected override bool Load()
    {
        // The scene only plays for species in Looks, and only when all four move sheets have
        // loaded; otherwise it reports failure.
        if (!Looks.TryGetValue(Species, out var look)
            || TombSheet.Sheet is null || SlashSheet.Sheet is null || DevilSheet.Sheet is null || StormSheet.Sheet is null) return false;
        _look = look;
        // The ground clods and the cast debris in earth, not sky.
        _tomb = TombSheet.Recolored(c => SignatureArt.Mix(c, SignatureArt.Mix(Dust, DustLit, c.V), 0.7f));
        _slash = SlashSheet.Recolored(c => SignatureArt.Mix(DustDark, DustLit,
            Mathf.Clamp(c.V * 1.1f, 0f, 1f)));

        // The runner's wake: each puff bursts out at a random offset and delay and drifts back.
        var rng = new System.Random(52);
        _puffs = new (Vector2, Vector2, float, int, float)[34];
        for (int i = 0; i < _puffs.Length; i++)
            _puffs[i] = (new Vector2(-(float)rng.NextDouble() * 26f, -(float)rng.NextDouble() * 6f),
                new Vector2(-10f - 30f * (float)rng.NextDouble(), -8f - 22f * (float)rng.NextDouble()),
                8f + 10f * (float)rng.NextDouble(), rng.Next(3), 0.25f * (float)rng.NextDouble());
        // The clods thrown up off the feet, each with its own velocity, size and delay.
        _clods = new (Vector2, int, float)[22];
        for (int i = 0; i < _clods.Length; i++)
            _clods[i] = (new Vector2(-90f - 120f * (float)rng.NextDouble(), -60f - 90f * (float)rng.NextDouble()),
                1 + rng.Next(3), 0.3f * (float)rng.NextDouble());
        return true;
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(120, 52, 24);                  // on the dusty grass

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.02f, "DUN_Stomp", 0.45f),                                     // the rise
        CutawayCue.Sound(0.20f, "DUN_Stomp", 0.4f),
        CutawayCue.Sound(0.42f, _look.Way == Way.Rake ? "DUN_Cut" : "DUN_Dig", 0.7f),    // the first swing
        CutawayCue.Sound(Hits, "DUN_Mud_Bomb", 0.6f),                                    // the hit throws it
        CutawayCue.Cry(0.68f, 0.85f),                                                    // it goes down
        CutawayCue.Sound(1.09f, "DUN_Stomp", 0.35f),                                     // the runner lands again
        CutawayCue.Sound(1.28f, _look.Way == Way.Rake ? "DUN_Vacuum_Cut" : "DUN_Dig", 0.65f), // the kick-out
        CutawayCue.Sound(1.36f, "DUN_Rock_Tomb", 0.5f),                                  // the cast's own
        CutawayCue.Sound(Storm, "DUN_Sandstorm", 0.7f),                                  // and the storm arrives
        CutawayCue.Sound(1.80f, "DUN_Stat_Up", 0.45f),                                   // getting faster
        CutawayCue.Sound(ExitFrom, "DUN_Tailwind", 0.55f),                               // and gone
    ];

    // ------------------------------------------------------------ close

    // The plain: horizon, lane and verge rows on the stage grid.
    private const int Horizon = 82, Lane = 122, Verge = 150;
    private Vector2I _v1; private Vector2I _o2;
    private int _w1, _h1, _width2, _height2;
    private ImageTexture _sky1;           // close cell: sky, rock and plain
    private ImageTexture _track1;         // close cell: scrolling road and tufts
    private ImageTexture _sky2, _plain2, _track2;   // stage: sky and rock, plain, road
    private (Vector2 Dx0, Vector2 Vx, float Max, int Shade, float Luck)[] _puffs = System.Array.Empty<(Vector2, Vector2, float, int, float)>();
    private (Vector2 Dx0, int Size, float Luck)[] _clods = System.Array.Empty<(Vector2, int, float)>();

    // Colours, by kind name.
    private static readonly Color[] Sky =            // cool blue high, bleaching to the dusty band
    [
        SignatureArt.Rgb(104, 156, 212), SignatureArt.Rgb(140, 182, 220),
        SignatureArt.Rgb(186, 204, 214), SignatureArt.Rgb(232, 214, 174),
    ];
    private static readonly Color[] Ochre =          // the storm's sky, high to the horizon
    [
        SignatureArt.Rgb(150, 82, 52), SignatureArt.Rgb(188, 112, 64),
        SignatureArt.Rgb(212, 146, 86), SignatureArt.Rgb(228, 176, 112),
    ];
    private static readonly Color Sun      = SignatureArt.Rgb(255, 244, 210);
    private static readonly Color SunDim   = SignatureArt.Rgb(250, 226, 170);
    private static readonly Color Rock     = SignatureArt.Rgb(176, 80, 50);               // the far cliff: terracotta
    private static readonly Color RockShade= SignatureArt.Rgb(134, 58, 42);               // its shaded flank
    private static readonly Color RockLit  = SignatureArt.Rgb(214, 112, 66);              // its sunlit crown
    private static readonly Color Haze     = SignatureArt.Rgb(222, 178, 146);             // the band that ties the rock into the sky
    private static readonly Color Earth    = SignatureArt.Rgb(180, 88, 50);               // the dirt the grass sits over
    private static readonly Color EarthLit = SignatureArt.Rgb(206, 112, 64);
    private static readonly Color EarthDark= SignatureArt.Rgb(144, 66, 40);
    private static readonly Color Track    = SignatureArt.Rgb(200, 108, 60);              // the worn track through it
    private static readonly Color TrackLit = SignatureArt.Rgb(222, 132, 78);
    private static readonly Color Rut      = SignatureArt.Rgb(166, 84, 46);
    private static readonly Color Pebble   = SignatureArt.Rgb(120, 64, 44);
    private static readonly Color Grass    = SignatureArt.Rgb(184, 176, 86);              // the grass the plain rides on
    private static readonly Color GrassDark= SignatureArt.Rgb(140, 138, 64);
    private static readonly Color GrassLit = SignatureArt.Rgb(220, 210, 120);
    private static readonly Color Mound    = SignatureArt.Rgb(162, 86, 54);               // a dirt mound, and its lit edge
    private static readonly Color MoundLit = SignatureArt.Rgb(198, 112, 68);
    private static readonly Color Bark     = SignatureArt.Rgb(238, 232, 220);             // a birch: white bark, flecked leaves
    private static readonly Color BarkShade= SignatureArt.Rgb(196, 188, 176);
    private static readonly Color Leaf     = SignatureArt.Rgb(116, 128, 78);
    private static readonly Color LeafDark = SignatureArt.Rgb(86, 100, 62);
    private static readonly Color DustLit  = SignatureArt.Rgb(230, 158, 102);             // the runner's wake and the clods it leaves
    private static readonly Color Dust     = SignatureArt.Rgb(200, 120, 72);
    private static readonly Color DustDark = SignatureArt.Rgb(164, 88, 54);
    private static readonly Color Rival    = SignatureArt.Rgb(92, 58, 48);                // the rival's body
    private static readonly Color RivalRim = SignatureArt.Rgb(255, 214, 150);             // and the dust rim over it
    private static readonly Color RivalEye = SignatureArt.Rgb(255, 240, 200);

    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4; _height2 = cells.Y + 4;

        // The close cell: sky, rock and plain, one texel of margin to each side.
        _w1 = _v1.X + 2; _h1 = _v1.Y + 2;
        // The close horizon sits halfway down the cell; the road texture sets its own line at 60%.
        int hz1 = (int)(_h1 * 0.5f);
        var b1 = new SignatureArt.Bake(_w1, _h1);
        b1.Gradient(0, hz1, Sky);
        Rocks(b1, hz1, 2, size: 0.6f);
        Plain(b1, hz1, _h1, 2, seed: 61, mounds: false);
        _sky1 = b1.Texture();

        // The runner's road: wide enough for the whole close scroll.
        float pm = 8f / _look.Texel;
        // The close road moves 130 texel units a second but is baked 140 wide plus 8 more, so it
        // still covers the cell at the end of the scroll.
        var b2 = new SignatureArt.Bake(_w1 + (int)(140f * pm) + 8, _h1);
        int horizon = (int)(_h1 * 0.6f);
        Road(b2, horizon, _h1, 2, seed: 62);
        Tussocks(b2, horizon + 2, 2, seed: 63);
        _track1 = b2.Texture();

        // Stage: the sky and rock, the plain, and the road, each as wide as its own scroll.
        int sw = _width2, sh = _height2;
        int yfar = _o2.Y + Horizon;
        // Each stage layer is wider than the stage by the most it will scroll at its own rate:
        // PanMost for the road, times SkyRate or PlainRate for the slower layers.
        var b3 = new SignatureArt.Bake(sw + (int)(PanMost * SkyRate) + 8, sh);
        b3.Gradient(0, yfar, Sky);
        Rocks(b3, yfar, 1, size: 1f);
        _sky2 = b3.Texture();
        var b4 = new SignatureArt.Bake(sw + (int)(PanMost * PlainRate) + 8, sh);
        Plain(b4, yfar, sh, 1, seed: 71, mounds: true);
        _plain2 = b4.Texture();
        var b5 = new SignatureArt.Bake(sw + (int)PanMost + 8, sh);
        Road(b5, _o2.Y + Lane - 14, _o2.Y + Lane + 12, 1, seed: 72);
        // Below the road is the earth verge, hatched with two moduli so the dark and lit specks
        // never fall into a plain grid.
        for (int y = _o2.Y + Lane + 12; y < sh; y++)
            for (int x = 0; x < b5.Width; x++)
                b5.Put(x, y, ((x * 13 + y * 7) % 11 == 0) ? EarthDark : ((x * 5 + y * 3) % 17 == 0) ? EarthLit : Earth);
        Tussocks(b5, _o2.Y + Verge, 1, 73);
        _track2 = b5.Texture();
    }

    /// <summary>The haze band along the horizon and one terracotta mesa over it, lit at its crown and
    /// shaded on its far side, softened into the haze.</summary>
    private static void Rocks(SignatureArt.Bake b, int hz, int s, float size)
    {
        for (int x = 0; x < b.Width; x++)
        {
            int band = (int)((3f + 2f * Mathf.Sin(x * 0.03f) + Mathf.Sin(x * 0.11f)) * s);
            for (int y = hz - band; y < hz; y++)
                b.Put(x, y, Haze);
        }

        // One mesa, gently rolling, its surface lifting to its crown and its shadow falling the far side.
        float cx = b.Width * 0.62f, w = 70 * s * size, top = 22 * s * size;
        for (int x = (int)(cx - w); x <= (int)(cx + w); x++)
        {
            float t = (x - cx) / w;
            // The mesa profile is flat on top and falls steeply near t = ±1; the 0.35 power rounds
            // off the crown.
            float height = top * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(t), 5f)), 0.35f)
                * (1f + 0.04f * Mathf.Sin(x * 0.3f));
            for (int y = hz - (int)height; y < hz; y++)
            {
                float depth = (y - (hz - height)) / Mathf.Max(1f, height);
                // Past t = 0.55 the far flank is always shaded; the top 12% of the height is lit,
                // and every fifth column gets shaded streaks below 30%.
                Color c = t > 0.55f ? RockShade : depth < 0.12f ? RockLit : ((x / (2 * s)) % 5 == 0 && depth > 0.3f ? RockShade : Rock);
                b.Put(x, y, SignatureArt.Mix(c, Haze, 0.35f));         // the haze gets into the near flank
            }
        }
    }

    /// <summary>The grass plain from the horizon down: toned earth with tufts of grass growing larger
    /// toward the front, and on the stage strip dirt mounds and birches as well.</summary>
    private static void Plain(SignatureArt.Bake b, int y0, int y1, int s, int seed, bool mounds)
    {
        var rng = new System.Random(seed);
        for (int y = y0; y < y1; y++)
            for (int x = 0; x < b.Width; x++)
            {
                float d = (y - y0) / (float)System.Math.Max(1, y1 - y0);
                // The hash works on x / s and y / s, so at the close scale (s = 2) each earth
                // speck covers a 2x2 block and matches the coarser texel grid.
                uint h = (uint)(x / s * 2654435761u ^ (uint)(y / s * 40503));
                Color ground = (h % 19 == 0) ? EarthDark : (h % 23 == 0) ? EarthLit : Earth;
                b.Put(x, y, d < 0.04f ? SignatureArt.Mix(ground, Haze, 0.4f) : ground);   // the haze's foothold on the plain
            }

        // Grass tufts, larger over the near ground.
        for (int n = 0; n < b.Width * (y1 - y0) / (40 * s * s); n++)
        {
            int x = rng.Next(b.Width);
            int y = y0 + 2 + (int)(System.Math.Pow(rng.NextDouble(), 1.3) * (y1 - y0 - 2));
            int k = (1 + (int)((y - y0) / (float)(y1 - y0) * 4)) * s;
            // Tuft half-height k is 1 to 5 grid steps times s, growing with depth: at the horizon
            // k = s, at the front (y near y1) k = 5s, so near tufts are five times the far ones.
            b.Oval(x - k * 2, y - k, x + k * 2, y + 1, GrassDark);
            b.Oval(x - k * 2 + 1, y - k, x + k, y, Grass);
        }

        if (!mounds) return;

        // Dirt mounds the runner passes, and the odd birch.
        int mx = rng.Next(60);
        while (mx < b.Width)
        {
            int baseY = y0 + 6 + rng.Next(18);
            int hh = 10 + rng.Next(10) + (baseY - y0) / 2;
            int hw = 3 + hh / 6;
            b.Polygon([new Vector2(mx - hw, baseY), new Vector2(mx - hw / 2, baseY - hh * 0.7f),
                      new Vector2(mx, baseY - hh), new Vector2(mx + hw / 2 + 1, baseY - hh * 0.6f),
                      new Vector2(mx + hw, baseY)], Mound);
            b.Line([new Vector2(mx - 1, baseY - hh + 1), new Vector2(mx - hw / 2, baseY - 2)], MoundLit);
            mx += 60 + rng.Next(80);
        }

        int bx = rng.Next(100);
        while (bx < b.Width)
        {
            int baseY = y0 + 4 + rng.Next(10);
            int hh = 22 + rng.Next(10);
            b.Line([new Vector2(bx, baseY), new Vector2(bx + 1, baseY - hh / 2), new Vector2(bx - 3, baseY - hh)], Bark);
            b.Line([new Vector2(bx + 1, baseY), new Vector2(bx + 2, baseY - hh / 2)], BarkShade);
            b.Line([new Vector2(bx + 1, baseY - hh / 2), new Vector2(bx + 7, baseY - hh + 2)], Bark);
            b.Oval(bx - 12, baseY - hh - 6, bx + 2, baseY - hh + 2, LeafDark);
            b.Oval(bx - 10, baseY - hh - 7, bx, baseY - hh, Leaf);
            b.Oval(bx + 1, baseY - hh - 3, bx + 13, baseY - hh + 4, LeafDark);
            b.Oval(bx + 3, baseY - hh - 4, bx + 11, baseY - hh + 2, Leaf);
            bx += 130 + rng.Next(120);
        }
    }

    /// <summary>The dirt road: a dark upper edge, two ruts along it, and scattered pebbles.</summary>
    private static void Road(SignatureArt.Bake b, int y0, int y1, int s, int seed)
    {
        var rng = new System.Random(seed);
        int h = System.Math.Max(1, y1 - y0);
        for (int y = y0; y < y1; y++)
        {
            float t = (y - y0) / (float)h;
            bool rut = (t > 0.3f && t < 0.38f) || (t > 0.7f && t < 0.8f);
            for (int x = 0; x < b.Width; x++)
            {
                uint hsh = (uint)(x / s * 73856093 ^ y / s * 19349663);
                b.Put(x, y, rut ? (hsh % 5 == 0 ? Track : Rut)
                    : (y == y0 ? EarthDark : (hsh % 11 == 0 ? TrackLit : (hsh % 17 == 0 ? Rut : Track))));
            }
        }

        for (int n = 0; n < b.Width * h / (50 * s * s); n++)
        {
            int x = rng.Next(b.Width);
            int y = y0 + 1 + rng.Next(h - 1);
            b.Put(x, y, Pebble);
            if (s > 1) { b.Put(x + 1, y, Pebble); b.Put(x, y - 1, TrackLit); }
        }
    }

    /// <summary>Little tufts of grass along a row of the plain.</summary>
    private static void Tussocks(SignatureArt.Bake b, int y, int s, int seed)
    {
        var rng = new System.Random(seed);
        for (int x = rng.Next(20); x < b.Width; x += (14 + rng.Next(26)) * s)
        {
            int w = (5 + rng.Next(5)) * s, hgt = (4 + rng.Next(4)) * s;
            b.Oval(x - w, y - hgt / 2, x + w, y + hgt / 2, GrassDark);
            for (int k = -w; k <= w; k += 2 * s)
                b.Line([new Vector2(x + k / 2, y), new Vector2(x + k, y - hgt)], k % 4 == 0 ? GrassLit : Grass);
        }
    }

    // --------------------------------------------------------- the rival

    /// <summary>The rival's silhouette: oval body, head with muzzle, open jaw and ear, a bobbing nub
    /// tail and four alternating legs. reel tips the head back for the hit.</summary>
    private static void Brute(PixelPen pen, Vector2 mid, int step, float reel, float s, Color c, bool eye)
    {
        // P offsets the head by (4, 2) per unit of reel, so reel = 1 tips the head up and back by
        // that much before scaling.
        Vector2 P(float x, float y) => (mid + (new Vector2(x, y) - new Vector2(4f, 2f) * reel) * s).Floor();  // the head, reeling back
        Vector2 Q(float x, float y) => (mid + new Vector2(x, y) * s).Floor();
        int W(float w) => System.Math.Max(1, Mathf.RoundToInt(w * s));

        pen.Oval(mid, new Vector2(16f, 9f) * s, c);                      // body
        pen.Oval(P(16f, -6f), new Vector2(8f, 6f) * s, c);               // head
        pen.Polygon([P(20f, -2f), P(30f, -4f), P(28f, 1f), P(20f, 3f)], c);   // muzzle
        pen.Polygon([P(20f, 3f), P(28f, 3f), P(26f, 7f), P(19f, 6f)], c);     // the open jaw
        pen.Polygon([P(12f, -10f), P(10f, -18f), P(16f, -11f)], c);      // the ear
        pen.Line(Q(-15f, -2f), Q(-24f, 2 + step * 2), c, W(3f));         // the nub tail, bobbing
        foreach (var (x, pair) in new[] { (10f, 0), (6f, 1), (-8f, 1), (-12f, 0) })   // the limbs, paired
        {
            // Legs with different pair values stride opposite ways, and step flips every leg, so
            // the gait alternates each step.
            bool reach = (pair + step) % 2 == 0;
            pen.Line(Q(x, 6f), Q(x + (reach ? 6 : -5), 16f), c, W(3f));  // alternating strides
        }
        if (eye) pen.Box(new Rect2(P(19f, -8f), new Vector2(W(1.4f), W(1.4f))), RivalEye);
    }

    /// <summary>The rival with its dust rim a pixel above, dimmed toward the dust by dim; the eye
    /// shows while it is less than half dimmed.</summary>
    private static void BruteAt(PixelPen pen, Vector2 mid, int step, float reel, float s, float dim)
    {
        var c = SignatureArt.Mix(Rival, Dust, dim);
        // The rim is the same shape drawn one pixel higher and behind the body, so only its top
        // edge shows.
        Brute(pen, mid + new Vector2(0f, -1f), step, reel, s, SignatureArt.Mix(RivalRim, Dust, dim), false);   // its rim, a pixel proud
        Brute(pen, mid, step, reel, s, c, dim < 0.5f);
    }

    /// <summary>A dust puff: a three-blob outline and a two-blob inner, in one of three dust shades.</summary>
    private static void Puff(PixelPen pen, Vector2 at, float r, int shade, float alpha)
    {
        // Puffs thinner than a pixel or fully faded are skipped, before any colour work is done.
        if (r < 1f || alpha <= 0f) return;
        Color a = shade == 0 ? DustLit : shade == 1 ? Dust : DustDark;
        Color outline = SignatureArt.Mix(a, DustDark, 0.15f);
        outline.A = alpha;
        pen.Blob([(at, new Vector2(r, r * 0.8f)), (at + new Vector2(r * 0.6f, -r * 0.3f), new Vector2(r * 0.7f, r * 0.6f)),
            (at + new Vector2(-r * 0.6f, -r * 0.2f), new Vector2(r * 0.6f, r * 0.55f))], outline);
        var inner = a; inner.A = alpha;
        pen.Blob([(at + new Vector2(0f, -r * 0.25f), new Vector2(r * 0.8f, r * 0.55f)), (at + new Vector2(r * 0.5f, -r * 0.45f), new Vector2(r * 0.5f, r * 0.4f))], inner);
    }

    // The close view shakes while the runner digs in.
    public override Vector2I CloseView(float t)
    {
        // The close shake runs only from Dig to 0.6 s, stepping at 30 fps; the base offset (1, 1)
        // is the margin texel baked into each side of the close cell.
        if (t >= Dig && t < 0.6f)
            return new Vector2I(1 + Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1),
                1 + Jolt(SignatureArt.Step(t, 30f) % 3 == 0 ? 1 : 0));
        return new Vector2I(1, 1);
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        var pen = Pen(c);
        float pm = 8f / _look.Texel;          // close pixels per texel unit
        float m = 1.7f * pm;
        c.DrawTexture(_sky1, Vector2.Zero);
        c.DrawTexture(_track1, new Vector2(-Mathf.Round(130f * pm * t), 0f));

        float dig = t - Dig, hit = t - Hits;
        // closing climbs from 0 to 1 over the first Dig seconds, then holds at 1, so the rival is
        // reeled in to 18% of the cell width by the time the runner digs in.
        float closing = Mathf.Min(t, Dig) / Dig;
        // reel rises and falls as a half-sine over 0.3 s after the hit: 0, then 1 at 0.15 s, then
        // back to 0.
        float reel = hit > 0f ? Mathf.Sin(Mathf.Clamp(hit / 0.3f, 0f, 1f) * Mathf.Pi) : 0f;

        // The rival ahead, closed in on until the hit, then knocked back and dimmed.
        var rivalAt = new Vector2(_w1 * (0.04f + 0.14f * closing) - (hit > 0f ? 14f * pm * SignatureArt.EaseOut(hit / 0.4f) : 0f),
            _h1 * 0.7f + Mathf.Abs(Mathf.Sin(t * 11f)) * 2f * pm).Floor();
        BruteAt(pen, rivalAt, SignatureArt.Step(t, 8f) % 2, reel, m, hit > 0f ? 0.25f : 0f);

        // The runner: bobbing as it runs, then planted and shaking as it digs.
        float dug = dig >= 0f ? 1 : 0;
        int idx = dig >= 0f ? SignatureArt.Step(t, 30f) : SignatureArt.Step(t, 14f);
        var bounds = Sprite.Bounds(idx);
        float shake = dig >= 0f && dig < 0.5f ? SignatureArt.Step(t, 30f) % 2 * pm : 0f;
        var at = new Vector2(Mathf.Round(_w1 * 0.6f - bounds.GetCenter().X + shake),
            Mathf.Round(_h1 * 0.88f - bounds.End.Y - Mathf.Abs(Mathf.Sin(t * 13f)) * 3f * pm * (1f - dug) + 2f * pm * dug));
        float turn = _look.Way == Way.Rake && dig >= 0f && dig < 0.4f ? -0.18f * Mathf.Sin(dig / 0.4f * Mathf.Pi) : 0f;
        var feet = at + new Vector2(bounds.Position.X + bounds.Size.X * _look.Feet.X, bounds.Position.Y + bounds.Size.Y * _look.Feet.Y);

        // The wake: puffs bursting from the feet, growing as they drift behind.
        if (dig >= 0f)
            foreach (var (dx0, vx, max, shade, luck) in _puffs)
            {
                // Each puff starts luck seconds after the dig, up to 0.25 s late, so the wake
                // bursts out unevenly.
                float u = dig - luck;
                if (u < 0f) continue;
                var puffAt = feet + (dx0 + vx * u * 3f) * pm * 1.4f + new Vector2(-40f * pm * u, 0f);
                Puff(pen, puffAt.Floor(), (max * 0.6f + max * 1.6f * SignatureArt.EaseOut(u / 0.5f)) * pm, shade,
                    Mathf.Min(1f, u * 8f) * (0.95f - 0.25f * u));
            }

        Sprite.DrawTurned(c, idx, at, Colors.White, turn, at + bounds.GetCenter());

        if (dig >= 0f)
        {
            // The clods thrown up off the feet.
            foreach (var (dx0, size, luck) in _clods)
            {
                float u = dig - luck;
                if (u < 0f || u > 0.6f) continue;
                // The 260 u² term is a fall: clods go up first, then drop, and each is drawn for
                // only 0.6 s.
                var clodAt = (feet + new Vector2(dx0.X * u, dx0.Y * u + 260f * u * u) * pm).Floor();
                pen.Box(new Rect2(clodAt, new Vector2(size * pm, size * pm).Ceil()), size == 3 ? EarthDark : size == 2 ? Dust : DustLit);
            }

            int kick = SignatureArt.Step(dig, 16f);
            if (kick < 4)                        // the kick under it
                _tomb.Draw(c, kick, (feet + new Vector2(-6f * pm, 0f)).Floor(), 52, false, 0, 96);
            if (_look.Way == Way.Rake)           // the scratch: two claw swipes
                foreach (var wave in new[] { 0f, 0.13f })
                {
                    int frame = SignatureArt.Step(dig - wave, 18f);
                    if (dig >= wave && frame < 4)
                        _slash.Draw(c, 9 + (frame < 2 ? frame : 4 + frame - 2), (feet + new Vector2(-10f * pm - wave * 60f * pm, -6f * pm)).Floor(), 48, true, 0, 96);
                }
        }
    }

    // ---------------------------------------------------------- the stage

    /// <summary>The name card slides in, jolts at the strike and slides out at the exit.</summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // Before CardFrom the card sits a full screen width plus 50 off to the left, then eases
        // into place over 0.3 s.
        float slide = -(screen.X + 50f) * (1f - SignatureArt.EaseOut((t - CardFrom) / 0.3f));
        if (t >= 2.05f && t < 2.17f)
            slide += Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 4 : -4);
        // At ExitFrom the card eases a full screen width out to the right over 0.2 s, on top of
        // any slot-in still left.
        return new Vector2(Snap(slide + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), 0f);
    }

    /// <summary>The stage scroll: a steady run from the stage's start, speeding up at the exit.</summary>
    private static float Pan(float t) =>
        Run * (t - StageFrom)
        + (t > ExitFrom ? 60f * SignatureArt.EaseIn((t - ExitFrom) / 0.45f) : 0f);

    private static float Stormed(float t) => SignatureArt.EaseBoth((t - Storm) / 0.9f);

    /// <summary>The runner's feet on the stage: running with the scroll, bobbing, and dashing away
    /// at the exit.</summary>
    private static Vector2 Feet(float t)
    {
        float u = t - StageFrom;
        // Feet start Start = 176 in front of the stage grid origin and move at Run, the same rate
        // as Pan, so before the exit the runner holds steady on screen while the ground scrolls
        // under it.
        var feet = new Vector2(Start + Run * u, 122f - Mathf.Round(Mathf.Abs(Mathf.Sin(t * 13f)) * 2f));
        if (t > ExitFrom) feet.X += 240f * SignatureArt.EaseIn((t - ExitFrom) / 0.4f);
        return feet;
    }

    /// <summary>The rival on the stage (position, squash, dim): running ahead, then knocked back,
    /// reeling and dimmed after the kick.</summary>
    private static (Vector2 At, float Squash, float Dim) RivalAt(float t)
    {
        float u = t - StageFrom;
        // The rival is struck 0.08 s after the kick begins, so it reacts just after the swing
        // lands.
        float hit = t - Kick - 0.08f;
        // The rival starts 146, 30 behind the runner's 176, and moves at the same Run pace,
        // weaving by up to 6 either way.
        float x = 146f + Run * u + 6f * Mathf.Sin(t * 5f);
        if (hit > 0f) x -= 46f * hit + 30f * SignatureArt.EaseOut(hit / 0.6f);
        // Dim reaches full within 0.15 s of the hit, then from 0.6 s on eases back to 0.4 over the
        // next 0.5 s, so the rival stays partly dimmed.
        float dim = hit > 0f ? Mathf.Clamp(hit / 0.15f, 0f, 1f) * (1f - 0.6f * Mathf.Clamp((hit - 0.6f) / 0.5f, 0f, 1f)) : 0f;
        // The squash bounces at about 9 rad/s and dies away exponentially: around 0.52 at hit =
        // 0.17 s, and near zero after a couple of seconds.
        float squash = hit > 0f ? 0.6f * Mathf.Abs(Mathf.Sin(hit * 9f)) * Mathf.Exp(-hit * 1.5f) : 0f;
        return (new Vector2(x, 104f - Mathf.Round(Mathf.Abs(Mathf.Sin(t * 11f)) * 2f)), squash, dim);
    }

    public override Vector2I StageView(float t)
    {
        if (t >= Kick && t < 1.42f)                // the kick shakes the stage
            return new Vector2I(Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1), Jolt(1));
        float sd = Stormed(t);
        // Once the storm passes 0.4, about sd / 2 of each 0.1 s step gets a one-pixel sideways
        // jolt, and the hashes keep it the same every time.
        if (sd > 0.4f && SpeedFx.Hash(SignatureArt.Step(t, 10f), 61) < sd * 0.5f)
            return new Vector2I(Jolt(SpeedFx.Hash(SignatureArt.Step(t, 10f), 62) < 0.5f ? 1 : -1), 0);   // the storm buffets the window
        return Vector2I.Zero;
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = Pen(c);
        float scroll = Pan(t), sd = Stormed(t);
        var field = new Vector2(_o2.X - Mathf.Round(scroll), _o2.Y);          // the close grid on the stage grid
        int yfar = _o2.Y + Horizon;

        c.DrawTexture(_sky2, new Vector2(-Mathf.Round(scroll * SkyRate), 0f));
        // The storm's ochre sky laid over as it thickens, and the sun dimming through it.
        var sun = new Vector2(_o2.X + 46 - scroll * SkyRate, _o2.Y + 30 + 6f * sd).Floor();
        if (sd > 0f)
            for (int y = 0; y < yfar; y++)
            {
                float u = y / (float)yfar;
                // i stops at Ochre.Length - 2 so Ochre[i + 1] stays in range even at the bottom
                // row; with four colours i runs 0 to 2 and the blend weight u * 3 - i stays in
                // 0..1.
                int i = System.Math.Min(Ochre.Length - 2, (int)(u * (Ochre.Length - 1)));
                pen.Box(new Rect2(0f, y, _width2, 1f),
                    SignatureArt.Mix(Ochre[i], Ochre[i + 1], u * (Ochre.Length - 1) - i) with { A = 0.85f * sd });
            }

        pen.Disc(sun, 9f - 3f * sd, SignatureArt.Mix(Sun, SunDim, sd) with { A = 1f - 0.3f * sd });
        if (sd < 0.6f) pen.Ring(sun, 12f, Sun with { A = 0.35f * (1f - sd / 0.6f) }, 2);

        c.DrawTexture(_plain2, new Vector2(-Mathf.Round(scroll * PlainRate), 0f));
        if (sd > 0f)                       // the plain tinted under the approaching storm
            pen.Box(new Rect2(0f, yfar - 30, _width2, _height2 - yfar + 30), Ochre[2] with { A = 0.55f * sd * 0.8f });

        // The dust devil out on the plain once the storm is up.
        if (t >= Devil)
        {
            int frame = SignatureArt.Step(t - Devil, 12f);
            // The devil is placed on the plain layer; scroll - 78.2 ties its anchor to the plain
            // as it was at one point in the scroll, so it drifts at PlainRate like the ground
            // under it.
            var devilAt = new Vector2(_o2.X + 300 - (scroll - 78.2f) * PlainRate, yfar + 16).Floor();
            DevilSheet.Draw(c, frame % 8, devilAt, 70, false, 0, 96, SignatureArt.Mix(DustLit, Haze, 0.35f) with { A = Mathf.Min(1f, (t - Devil) * 3f) * 0.7f });
        }

        // The road, and the rival on it.
        c.DrawTexture(_track2, new Vector2(-Mathf.Round(scroll), 0f));
        var (rival, squash, dim) = RivalAt(t);
        int stand = SignatureArt.Step(t, 9f) % 2;
        pen.Oval((field + new Vector2(rival.X, 123f)).Floor(), new Vector2(18f, 2f), EarthDark);
        BruteAt(pen, (field + rival).Floor(), stand, squash, 1f, dim);

        var feet = Feet(t);
        float uk = t - Kick;                       // the close pose walks through the same move
        int idx = (uk >= 0f && uk < 0.35f) ? SignatureArt.Step(t, 30f) : SignatureArt.Step(t, 16f);
        var bounds = Sprite.Bounds(idx);
        var at = (field + feet - new Vector2(bounds.GetCenter().X, bounds.End.Y)).Floor();
        float kTurn = (_look.Way == Way.Rake && uk >= 0f && uk < 0.35f) ? -0.16f * Mathf.Sin(uk / 0.35f * Mathf.Pi) : 0;

        pen.Oval((field + new Vector2(feet.X, 123f)).Floor(), new Vector2(bounds.Size.X * 0.32f, 2f), EarthDark);
        if (t > ExitFrom)                  // the exit trail: the same frame, dust-lit, fading behind
            for (int k = 3; k >= 1; k--)
                Sprite.Draw(c, idx, at - new Vector2(k * 14, 0f), DustLit with { A = 0.4f - 0.1f * k }, true, 0, int.MaxValue, false);
        Sprite.DrawTurned(c, idx, at, Colors.White, kTurn, at + bounds.GetCenter());

        // The kick-out at the spot it happened.
        if (uk >= 0f)
        {
            // The kick-out is anchored to where the runner stood at Kick, not to where it is now,
            // so the debris stays behind on the road as the runner moves on.
            var tip = field + new Vector2(Feet(Kick).X - bounds.Size.X * 0.2f, 122f);
            foreach (var (dx0, size, luck) in _clods)
            {
                // Clod delays are halved on the stage, so all the clods leave within 0.15 s of the
                // kick and each is drawn for only 0.5 s.
                float u = uk - luck * 0.5f;
                if (u < 0f || u > 0.5f) continue;
                pen.Box(new Rect2((tip + new Vector2(dx0.X * 0.5f * u, dx0.Y * 0.6f * u + 200f * u * u)).Floor(), new Vector2(size, size)), size == 3 ? EarthDark : size == 2 ? Dust : DustLit);
            }
            int slash = SignatureArt.Step(uk, 16f);
            if (slash < 4)
                _tomb.Draw(c, slash, (tip + new Vector2(4f, 0f)).Floor(), 52, false, 0, 96);
            if (_look.Way == Way.Rake)     // the same two claw swipes
                foreach (var wave in new[] { 0f, 0.12f })
                {
                    int frame = SignatureArt.Step(uk - wave, 18f);
                    if (uk >= wave && frame < 4)
                        _slash.Draw(c, 9 + (frame < 2 ? frame : 4 + frame - 2), (tip + new Vector2(-6f - wave * 50f, -10f)).Floor(), 48, true, 0, 96);
                }
            foreach (var (dx0, vx, max, shade, luck) in _puffs)
            {
                float u = uk - luck;
                if (u < 0f) continue;
                var puffAt = tip + dx0 * 1.6f + vx * u * 1.4f + new Vector2(-14f * u, -4f * u);
                // Kick here is a plain growth factor of 1.3: a puff of max 10 grows from radius 5
                // to 5 + 13 = 18 once u reaches 0.6.
                float r = max * 0.5f + max * Kick * SignatureArt.EaseOut(u / 0.6f);
                float alpha = Mathf.Min(1f, u * 8f) * Mathf.Clamp(1.15f - 0.42f * u, 0f, 1f);
                Puff(pen, puffAt.Floor(), r, shade, alpha);
            }
        }

        // ... and the storm rolls over it: the tiled sheet drifting, then streaks of blown dust.
        if (sd > 0f)
        {
            var s = StormSheet.Sheet;
            int w = s.GetWidth(), h = s.GetHeight();
            // PosMod keeps the start offset in [-w, 0), so the tile loop always begins at or left
            // of the frame edge and the sheet wraps with no gap as t grows.
            float sx = -Mathf.PosMod(t * 260f + scroll * 0.5f, w);
            while (sx < _width2)
            {
                // The vertical offset is recomputed for each column, so every column starts at the
                // same height in (-h, 0] and the tiles line up into a grid.
                float sy = -Mathf.PosMod(t * 20f, h);
                while (sy < _height2)
                {
                    c.DrawTexture(s, new Vector2(Mathf.Round(sx), Mathf.Round(sy)), Colors.White with { A = 0.32f * sd });
                    sy += h;
                }

                sx += w;
            }

            // The streak count grows with the storm: none at sd = 0 and sixty at full strength;
            // each streak n keeps its own row, length and speed from the fixed hashes.
            for (int n = 0; n < 60f * sd; n++)
            {
                float y = Mathf.Floor(SpeedFx.Hash(n, 71) * _height2);
                float len = 4f + 10f * SpeedFx.Hash(n, 72);
                // Streaks wrap over a span 40 wider than the stage and are shifted back by 20, so
                // each one slides fully off one edge before it comes back in at the other.
                float x = Mathf.PosMod(SpeedFx.Hash(n, 73) * 997f - t * (300f + 200f * SpeedFx.Hash(n, 74)), _width2 + 40) - 20f;
                pen.Box(new Rect2(Mathf.Floor(x), y, len, 1f), (n % 3 == 0 ? DustLit : Dust) with { A = 0.7f });
            }
        }
    }

    // ----------------------------------------------------------- the hit

    /// <summary>A brief flash as the runner digs in.</summary>
    public override float Flash(float t)
    {
        // The flash lasts only 0.03 s, from Dig to 0.47.
        if (t >= Dig && t < 0.47f) return Bright(0.12f);
        return 0f;
    }
}
