/*
 * Renders a water-shuriken cutaway in two phases for one of three species. Load picks a Look by
 * Species and fails unless all three move sheets have a sheet. Bake pre-renders every static layer
 * into textures once per cell size, and PaintClose and PaintStage then redraw the moving parts
 * each frame from the scene time t alone. Close-up members end in 1 and are drawn with a vertical
 * tilt and a sideways whip pan; stage members end in 2 and use world offsets added to _origin,
 * minus a pan. The shared timing constants tie the star throw, the cut through the falls, the
 * racer's path, cues, shake and flashes together, and seeded Random plus hash noise keep every
 * bake and frame repeatable.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

public sealed class WaterShurikenScene : CutawayScene
{
    /// <summary>
    /// Scene times in seconds: drops gather at 0.24, the star leaves the hand at 0.6, the thrower
    /// vanishes at 0.74 and the sideways whip pan starts at 0.86.
    /// </summary>
    private const float Gather = 0.24f;
    private const float Throw = 0.6f;
    private const float Vanish = 0.74f;
    private const float Whip = 0.86f;
    /// <summary>
    /// Stage offsets in pixels from _origin. The falls top edge sits at y 44 and the pool surface
    /// at y 148, and the falls span x 196 to 290, which is 94 columns; the racer's path, ledge,
    /// landing and wall are laid out on the same axes.
    /// </summary>
    private const int Lip = 44;
    private const int Pool = 148;
    private const int FallsL = 196;
    private const int FallsR = 290;
    private const int Path = 128;
    private const int LedgeL = 112;
    private const int LedgeR = 346;
    private const int Landing = 362;
    private const int Wall = 424;
    private const int Launch = 40;
    private const int StarSpeed = 600;
    private const int PanTo = 132;
    /// <summary>
    /// The cut reaches the leftmost falls column at Slice (1.31), and the wall burst follows 0.38 s
    /// later at 1.69.
    /// </summary>
    private const float Slice = 1.31f;
    private const float Burst = Slice + 0.38f;
    /// <summary>
    /// After a column is cut, the water above the cut stays put for Hold seconds and the water
    /// below falls at FallSpeed px/s. Scroll is the curtain's downward scroll speed, and Spray is
    /// the first frame used from the Water sheet.
    /// </summary>
    private const float Hold = 0.62f;
    private const int FallSpeed = 380;
    private const int Scroll = 190;
    private const int Spray = 19;

    private Look _look;
    private Vector2I _view;
    private Vector2I _origin;
    /// <summary>
    /// Pan extents for the close-up: _tilt is the vertical drift and _whip the sideways whip. Both
    /// are also added to the close-up bake size as margins.
    /// </summary>
    private int _tilt;
    private int _whip;
    /// <summary>
    /// Close-up geometry in baked pixels: the falls' left and right x, the lip y, and the rock top
    /// y.
    /// </summary>
    private int _fallsL1;
    private int _fallsR1;
    private int _lip1;
    private int _rock1;
    private int _width2;
    private int _height2;
    private ImageTexture _back1;
    private ImageTexture _curtain1;
    private ImageTexture _front1;
    private ImageTexture _back2;
    private ImageTexture _curtain2;
    private ImageTexture _front2;
    private SignatureArt.Rain _drizzle1;
    private SignatureArt.Streaks _whipLines;
    /// <summary>
    /// Star positions, trickle columns and drop sources, all filled by Bake. The empty defaults let
    /// paint loops run before baking.
    /// </summary>
    private Vector2[] _stars1 = Array.Empty<Vector2>();
    private Vector2[] _stars = Array.Empty<Vector2>();
    private (int X, int Top)[] _trickles = Array.Empty<(int X, int Top)>();
    private (Vector2 At, float Delay)[] _drops = Array.Empty<(Vector2 At, float Delay)>();

    private static readonly MoveSheet Jet = new MoveSheet("PRAS-AquaJet");
    private static readonly MoveSheet Puff = new MoveSheet("PRAS-Revenge");
    private static readonly MoveSheet Water = new MoveSheet("PRAS-Water");

    /// <summary>
    /// Keyed by Species. Texel scales every Close() size, Style picks the behaviour branch, and
    /// Star is the shuriken radius in pixels.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new Dictionary<string, Look>
    {
        ["froakie"] = new Look(10, Style.Bubbles, 6),
        ["frogadier"] = new Look(9, Style.Double, 8),
        ["greninja"] = new Look(7, Style.Ninja, 11),
    };

    private static readonly Color[] SkyStops =
    {
        SignatureArt.Rgb(12, 18, 50), SignatureArt.Rgb(24, 36, 90), SignatureArt.Rgb(48, 62, 128),
        SignatureArt.Rgb(96, 90, 156), SignatureArt.Rgb(162, 112, 148),
    };
    private static readonly Color Ridge = SignatureArt.Rgb(40, 50, 100);
    private static readonly Color RidgeNear = SignatureArt.Rgb(30, 38, 80);
    private static readonly Color Pine = SignatureArt.Rgb(10, 16, 34);
    private static readonly Color[] Slate =
    {
        SignatureArt.Rgb(46, 60, 92), SignatureArt.Rgb(54, 70, 102), SignatureArt.Rgb(42, 54, 84), SignatureArt.Rgb(60, 76, 110),
    };
    private static readonly Color RockLit = SignatureArt.Rgb(104, 128, 172);
    private static readonly Color RockWet = SignatureArt.Rgb(28, 40, 62);
    private static readonly Color Sheen = SignatureArt.Rgb(110, 140, 180);
    private static readonly Color Moss = SignatureArt.Rgb(30, 70, 70);
    private static readonly Color MossLit = SignatureArt.Rgb(56, 108, 98);
    private static readonly Color WaterDeep = SignatureArt.Rgb(44, 86, 140);
    private static readonly Color WaterMid = SignatureArt.Rgb(78, 132, 188);
    private static readonly Color WaterLight = SignatureArt.Rgb(146, 194, 230);
    private static readonly Color Foam = SignatureArt.Rgb(222, 240, 252);
    private static readonly Color PoolDeep = SignatureArt.Rgb(14, 28, 58);
    private static readonly Color PoolTop = SignatureArt.Rgb(30, 58, 100);
    private static readonly Color StarDeep = SignatureArt.Rgb(28, 70, 170);
    private static readonly Color StarMid = SignatureArt.Rgb(70, 150, 230);
    private static readonly Color StarLight = SignatureArt.Rgb(190, 236, 255);
    private static readonly Color Tint = SignatureArt.Rgb(226, 232, 255);
    private static readonly Color Mist = SignatureArt.Rgb(200, 222, 244);

    protected override bool Load()
    {
        // Returning false here means the scene is not played, either for an unknown species or
        // when any of the three sheets failed to load.
        if (!Looks.TryGetValue(Species, out Look look) || Jet.Sheet is null || Puff.Sheet is null || Water.Sheet is null)
        {
            return false;
        }
        _look = look;
        return true;
    }

    public override int CloseTexel => _look.Texel;

    public override Color NameEdge => SignatureArt.Rgb(20, 60, 130);

    /// <summary>
    /// True for both Double and Ninja. Only Bubbles takes the non-ninja branches (the hop away, the
    /// bounced sound).
    /// </summary>
    private bool Ninja => _look.Style != Style.Bubbles;

    /// <summary>
    /// Cue times are tied to the timing constants above, so retiming one phase should move its
    /// sounds with it. The last cue picks a sound by style.
    /// </summary>
    public override CutawayCue[] Cues => new CutawayCue[]
    {
        CutawayCue.Sound(0f, "DUN_Waterfall", 0.5f),
        CutawayCue.Sound(Gather, "DUN_Aqua_Tail", 0.7f),
        CutawayCue.Cry(Gather + 0.12f, 0.9f),
        CutawayCue.Sound(Throw - 0.02f, "DUN_Throw_Spike", 0.85f),
        CutawayCue.Sound(Vanish, Ninja ? "DUN_Double_Team" : "DUN_Bounced", 0.7f),
        CutawayCue.Sound(Whip, "DUN_Vacuum_Cut", 0.6f),
        CutawayCue.Sound(1.29f, "DUN_Cut", 0.9f),
        CutawayCue.Sound(Slice + 0.04f, "DUN_Surf", 0.6f),
        CutawayCue.Sound(1.67f, "DUN_Dive", 0.6f),
        CutawayCue.Sound(1.8f, "DUN_Stat_Up", 0.5f),
        CutawayCue.Sound(2.93f, _look.Style == Style.Ninja ? "DUN_Double_Team" : _look.Style == Style.Double ? "DUN_Speed_Up" : "DUN_Bounced", 0.7f),
    };

    /// <summary>
    /// Converts a size given for texel 8 into this species' close-up pixels. For Texel 10,
    /// Close(16) = round(12.8) = 13; for Texel 7 it gives round(18.29) = 18.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

    /// <summary>
    /// Must run before either paint method. It fills every texture, star list and drop array those
    /// methods read, and also sets _look-dependent sizes, so Load must already have succeeded.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _view = CloseCells(cells);
        _tilt = Close(16f);
        _whip = Close(70f);
        // Two spare pixels per axis, plus the tilt and whip margins on the bake, let TiltY and
        // WhipX move the layers without exposing an unpainted edge.
        int width = _view.X + 2;
        int height = _view.Y + 2;
        int bakeWidth = width + _whip;
        int bakeHeight = height + _tilt;
        _fallsL1 = (int)(width * 0.16f);
        _fallsR1 = (int)(width * 0.6f);
        _lip1 = Close(20f);
        _rock1 = bakeHeight - Close(18f);

        var back = new SignatureArt.Bake(bakeWidth, bakeHeight);
        back.Gradient(0, (int)(bakeHeight * 0.62f), SkyStops);
        Ridges(back, (int)(bakeHeight * 0.62f), Close(10f), 5, Ridge);
        Ridges(back, (int)(bakeHeight * 0.66f), Close(7f), 6, RidgeNear);
        // Gorge top profile. u is measured against width, not bakeWidth, so it runs past 1 inside
        // the whip margin. The first 12% is a low wavy cliff, then flat ground sits 2 units above
        // the lip up to 2% past the right falls edge, then it slopes down toward 60% of the
        // height.
        int[] top = new int[bakeWidth];
        for (int x = 0; x < bakeWidth; x++)
        {
            float u = (float)x / width;
            top[x] = u < 0.12f
                ? Close(7f) + (int)(Math.Sin(x * 0.4) * 1.2)
                : u < (float)_fallsR1 / width + 0.02f
                    ? _lip1 - Close(2f)
                    : (int)Mathf.Lerp(_lip1, bakeHeight * 0.6f, Mathf.Clamp((u - 0.62f) / 0.5f, 0f, 1f)) + (int)(Math.Sin(x * 0.3) * 1.5);
        }
        Gorge(back, top, bakeHeight, 31);
        Pines(back, top, 32, Close(3f), Close(9f), x => top[x] < bakeHeight * 0.5f);
        _back1 = back.Texture();
        // Stars are sampled only above the near ridge's highest possible crest, so none land on a
        // ridge.
        _stars1 = Stars(top, (int)(bakeHeight * 0.62f) - Close(10f) - 1, 38, 14);
        // The close-up curtain runs from the lip down to the bake bottom. The foreground pool and
        // boulder cover its lower end.
        _curtain1 = Curtain(_fallsR1 - _fallsL1, bakeHeight - _lip1, 33, true);

        var front = new SignatureArt.Bake(bakeWidth, bakeHeight);
        front.Gradient(_rock1 - Close(4f), bakeHeight, new[] { PoolTop, PoolDeep });
        Boulder(front, (int)(width * 0.08f), (int)(width * 0.66f), _rock1, bakeHeight, 34);
        _front1 = front.Texture();

        // Color is a struct, so changing alpha on these copies leaves Foam and WaterLight
        // unchanged.
        Color drizzleFoam = Foam;
        drizzleFoam.A = 0.7f;
        Color drizzleLight = WaterLight;
        drizzleLight.A = 0.6f;
        _drizzle1 = new SignatureArt.Rain(14,
            new Rect2(_fallsL1 - Close(10f), 0f, _fallsR1 - _fallsL1 + Close(30f), height),
            35, new Vector2(-0.6f, 1f), Close(60f), Close(110f), 1f, Close(4f),
            new[] { drizzleFoam, drizzleLight });
        _whipLines = new SignatureArt.Streaks(24, new Rect2(0f, 0f, width, height), 36, Close(900f),
            new[] { Foam, WaterLight, Mist }, Close(14f), Close(50f));

        // Sixteen drop sources scattered over the falls face. Each has a start delay of 0.00 to
        // 0.16 s, so in PaintClose the drops reach the hand one after another.
        var random = new Random(37);
        _drops = new (Vector2 At, float Delay)[16];
        for (int i = 0; i < _drops.Length; i++)
        {
            _drops[i] = (new Vector2(_fallsL1 + random.Next(_fallsR1 - _fallsL1), _lip1 + random.Next(bakeHeight - _lip1 - Close(20f))),
                random.Next(100) / 100f * 0.16f);
        }

        _origin = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        // The stage is wider than the view by PanTo plus 8, so panning 132 px right never shows
        // past its right edge.
        int stageWidth = _width2 + PanTo + 8;
        var stage = new SignatureArt.Bake(stageWidth, _height2);
        stage.Gradient(0, _origin.Y + 64, SkyStops);
        Ridges(stage, _origin.Y + 60, 20, 41, Ridge);
        Ridges(stage, _origin.Y + 66, 14, 42, RidgeNear);
        int[] top2 = new int[stageWidth];
        for (int x = 0; x < stageWidth; x++)
        {
            int wx = x - _origin.X;
            // hills stops changing after wx 162, where the ramp up to the falls begins.
            float hills = 30f + 7f * Mathf.Sin(Mathf.Min(wx, 162) * 0.045f) + 3f * Mathf.Sin(Mathf.Min(wx, 162) * 0.17f);
            // Terrain height below _origin.Y, piece by piece. It ramps from hills at wx 162 to 42
            // at FallsL ((wx-196+34)/34 runs 0 to 1), stays 42 across the falls, drops to 24 by wx
            // 330, then rolls.
            float rise = wx < 162 ? hills
                : wx < FallsL ? Mathf.Lerp(hills, 42f, (wx - FallsL + 34) / 34f)
                : wx < FallsR ? 42f
                : wx < 330 ? Mathf.Lerp(42f, 24f, (wx - FallsR) / 40f)
                : 24f + 6f * Mathf.Sin((wx - FallsR - 40) * 0.05f) + 2f * Mathf.Sin(wx * 0.21f);
            top2[x] = _origin.Y + (int)rise;
        }
        Gorge(stage, top2, _height2, 43);
        // Pines grow only where the ground is higher than 6 px above the falls lip.
        Pines(stage, top2, 44, 4, 12, x => top2[x] < _origin.Y + Lip - 6);
        _stars = Stars(top2, _origin.Y + 39, 53, 22);
        // Two thin streams starting 2 px below the ground at world x 58 and 392. Indexing top2
        // there requires the stage to be wider than _origin.X + 392.
        _trickles = new (int X, int Top)[]
        {
            (_origin.X + 58, top2[_origin.X + 58] + 2),
            (_origin.X + 392, top2[_origin.X + 392] + 2),
        };

        random = new Random(45);
        // Wet rock face behind the falls, 4 px wider on each side than the curtain. Each pixel
        // rolls 0 to 39: 1 in 40 is sheen, 2 and 2 more are mid and dark specks, and every 11th
        // row is a dark seam.
        for (int x = _origin.X + FallsL - 4; x < _origin.X + FallsR + 4; x++)
        {
            for (int y = _origin.Y + Lip; y < _origin.Y + Pool; y++)
            {
                int roll = random.Next(40);
                stage.Put(x, y, roll == 0 ? Sheen
                    : roll < 3 ? SignatureArt.Rgb(40, 56, 84)
                    : roll < 5 ? SignatureArt.Rgb(20, 28, 46)
                    : (y - _origin.Y) % 11 == 0 ? SignatureArt.Rgb(22, 32, 52)
                    : RockWet);
            }
        }
        // Short vertical wet streaks inside the first 94 columns and 78 rows of the falls face.
        // Every third one is sheen.
        for (int i = 0; i < 26; i++)
        {
            int x = _origin.X + FallsL + random.Next(94);
            int y = _origin.Y + Lip + random.Next(78);
            int length = 3 + random.Next(8);
            stage.Line(new[] { new Vector2(x, y), new Vector2(x, y + length) }, i % 3 == 0 ? Sheen : SignatureArt.Rgb(60, 82, 118));
        }
        // The ledge slab spans world x 112 to 346 at the path height and reaches 4 px below the
        // pool line.
        Ledge(stage, _origin.X + LedgeL, _origin.X + LedgeR, _origin.Y + Path, _origin.Y + Pool + 4);
        _back2 = stage.Texture();
        // The curtain spans the falls, and covers the drop from Lip to Pool.
        _curtain2 = Curtain(FallsR - FallsL, Pool - Lip, 46, false);

        var stageFront = new SignatureArt.Bake(stageWidth, _height2);
        // The pool gradient starts 2 px above Pool so it meets the curtain's bottom without a gap.
        stageFront.Gradient(_origin.Y + Pool - 2, _height2, new[] { PoolTop, SignatureArt.Rgb(22, 44, 82), PoolDeep });
        for (int x = _origin.X + FallsL; x < _origin.X + FallsR; x++)
        {
            for (int y = _origin.Y + Pool + 4; y < _height2; y++)
            {
                // Sparse reflection dots under the falls. Only one diagonal in four and two
                // columns in six are lit, and they fade out 19 to 30 rows below the surface,
                // depending on x % 11.
                if ((x + y) % 4 == 0 && x % 6 < 2 && y < _origin.Y + Pool + 30 - x % 11)
                {
                    stageFront.Put(x, y, SignatureArt.Rgb(70, 112, 160));
                }
            }
        }
        // Three foreground boulders: the left bank, the landing rock just below the path, and the
        // wall, which runs past the right edge.
        Boulder(stageFront, _origin.X - 20, _origin.X + 96, _origin.Y + 134, _height2, 47);
        Boulder(stageFront, _origin.X + Landing - 34, _origin.X + Landing + 52, _origin.Y + Path - 2, _height2, 48);
        Boulder(stageFront, _origin.X + Wall - 6, stageWidth + 10, _origin.Y + 112, _height2, 49);
        Ferns(stageFront, _origin.X + 10, _height2, 50);
        Ferns(stageFront, _origin.X + Landing + 30, _height2, 51);
        _front2 = stageFront.Texture();
    }

    /// <summary>
    /// Rejection sampling with at most count*20 tries. A point is kept only if it lies at least 3
    /// px above the terrain at its x, so it can return fewer than count stars.
    /// </summary>
    private static Vector2[] Stars(int[] top, int below, int seed, int count)
    {
        var random = new Random(seed);
        var stars = new List<Vector2>();
        for (int i = 0; i < count * 20 && stars.Count < count; i++)
        {
            int x = random.Next(top.Length);
            int y = random.Next(Math.Max(1, below));
            if (y < top[x] - 2)
            {
                stars.Add(new Vector2(x, y));
            }
        }
        return stars.ToArray();
    }

    /// <summary>
    /// Fills a silhouette from each column's crest down to the bottom. The factor ranges from 0.1
    /// to 1.0, so rise 20 puts the crest 2 to 20 px above foot.
    /// </summary>
    private static void Ridges(SignatureArt.Bake bake, int foot, int rise, int seed, Color color)
    {
        var random = new Random(seed);
        float phase1 = random.Next(100);
        float phase2 = random.Next(100);
        for (int x = 0; x < bake.Width; x++)
        {
            int crest = foot - (int)(rise * (0.55f + 0.3f * Mathf.Sin(x * 0.021f + phase1) + 0.15f * Mathf.Sin(x * 0.083f + phase2)));
            for (int y = crest; y < bake.Height; y++)
            {
                bake.Put(x, y, color);
            }
        }
    }

    /// <summary>
    /// Paints layered rock from each column's top down to bottom, in this order: strata, lit rim,
    /// moss, grain noise, then dark cracks drawn over the result.
    /// </summary>
    private static void Gorge(SignatureArt.Bake bake, int[] top, int bottom, int seed)
    {
        var random = new Random(seed);
        // One colour per row, in bands of 3 to 9 rows. A band's first row is mixed toward RockLit
        // and its last toward RockWet, which gives each stratum a lit top and a shaded base.
        var strata = new Color[bottom];
        int row = 0;
        while (row < bottom)
        {
            int band = 3 + random.Next(7);
            Color slate = Slate[random.Next(Slate.Length)];
            for (int i = 0; i < band && row + i < bottom; i++)
            {
                strata[row + i] = i == 0 ? SignatureArt.Mix(slate, RockLit, 0.3f)
                    : i == band - 1 ? SignatureArt.Mix(slate, RockWet, 0.4f)
                    : slate;
            }
            row += band;
        }

        var moss = new List<(int X, int Y, int R)>();
        // One moss patch per 18 columns, with a radius of 2 to 5.
        for (int i = 0; i < bake.Width / 18; i++)
        {
            moss.Add((random.Next(bake.Width), random.Next(bottom), 2 + random.Next(4)));
        }

        for (int x = 0; x < bake.Width; x++)
        {
            for (int y = Math.Max(0, top[x]); y < bottom; y++)
            {
                Color color = strata[y];
                // The first two rows below the top are fully lit and the next two are half-lit,
                // which gives the edge a rim highlight.
                if (y < top[x] + 2)
                {
                    color = RockLit;
                }
                else if (y < top[x] + 4)
                {
                    color = SignatureArt.Mix(strata[y], RockLit, 0.4f);
                }
                foreach (var (mx, my, mr) in moss)
                {
                    // Doubling the vertical distance makes each patch twice as wide as tall. Its
                    // upper half uses the lit moss colour.
                    if (Math.Abs(x - mx) + Math.Abs(y - my) * 2 < mr)
                    {
                        color = y < my ? MossLit : Moss;
                    }
                }
                // About 4% of pixels are darkened and 3% brightened, chosen by a per-pixel hash,
                // so the result repeats exactly for a given seed.
                float grain = SpeedFx.Hash(x * 7919 + y, seed);
                if (grain < 0.04f)
                {
                    color = SignatureArt.Mix(color, RockWet, 0.6f);
                }
                else if (grain > 0.97f)
                {
                    color = SignatureArt.Mix(color, RockLit, 0.35f);
                }
                bake.Put(x, y, color);
            }
        }

        // One crack per 9 columns, each starting at least 4 rows below the top and 3 to 11 px long
        // with a slight slant.
        for (int i = 0; i < bake.Width / 9; i++)
        {
            int x = random.Next(bake.Width);
            int y = Math.Max(top[Math.Min(bake.Width - 1, x)] + 4, random.Next(bottom));
            bake.Line(new[] { new Vector2(x, y), new Vector2(x + random.Next(-2, 3), y + 3 + random.Next(9)) }, SignatureArt.Rgb(18, 24, 40));
        }
    }

    /// <summary>
    /// Trees are spaced 3 to 9 px apart, and grows decides per column whether one is placed. Each
    /// is a triangle of height low..high with a half-width of at least 2 (a third of its height),
    /// plus a one-pixel trunk line to its tip.
    /// </summary>
    private static void Pines(SignatureArt.Bake bake, int[] top, int seed, int low, int high, Func<int, bool> grows)
    {
        var random = new Random(seed);
        int x = random.Next(6);
        while (x < bake.Width)
        {
            if (grows(x))
            {
                int tall = low + random.Next(high - low + 1);
                int foot = top[x] + 2;
                int half = Math.Max(2, tall / 3);
                bake.Polygon(new[] { new Vector2(x - half, foot), new Vector2(x + 0.5f, foot - tall), new Vector2(x + half + 1, foot) }, Pine);
                bake.Line(new[] { new Vector2(x, foot - tall - 1), new Vector2(x, foot) }, Pine);
            }
            x += 3 + random.Next(7);
        }
    }

    /// <summary>
    /// A dark slab with chamfered corners, a lit top strip, a bright edge line, and a short dark
    /// crack every 9 px.
    /// </summary>
    private static void Ledge(SignatureArt.Bake bake, int x0, int x1, int y, int bottom)
    {
        bake.Polygon(new[]
        {
            new Vector2(x0, y + 2), new Vector2(x0 + 6, y), new Vector2(x1 - 4, y),
            new Vector2(x1, y + 3), new Vector2(x1, bottom), new Vector2(x0, bottom),
        }, SignatureArt.Rgb(26, 36, 58));
        bake.Polygon(new[]
        {
            new Vector2(x0 + 6, y), new Vector2(x1 - 4, y), new Vector2(x1 - 3, y + 2), new Vector2(x0 + 4, y + 2),
        }, SignatureArt.Rgb(74, 96, 132));
        bake.Line(new[] { new Vector2(x0 + 6, y), new Vector2(x1 - 4, y) }, SignatureArt.Rgb(112, 136, 176));
        for (int x = x0 + 8; x < x1 - 6; x += 9)
        {
            bake.Line(new[] { new Vector2(x, y + 3), new Vector2(x + 1, y + 8) }, SignatureArt.Rgb(18, 26, 44));
        }
    }

    /// <summary>
    /// The surface is flat at y in the middle and drops by |2u-1|^3 * 18% of the span toward both
    /// ends. For a span of 116, the ends sit 20 px lower and u = 0.75 sits 2 px lower. One column
    /// in five gets a 1 px bump. Columns are clipped to the bake.
    /// </summary>
    private static void Boulder(SignatureArt.Bake bake, int x0, int x1, int y, int bottom, int seed)
    {
        var random = new Random(seed);
        float span = x1 - x0;
        for (int x = Math.Max(0, x0); x < Math.Min(bake.Width, x1); x++)
        {
            float u = (x - x0) / span;
            int surface = y + (int)(Math.Pow(Math.Abs(u * 2f - 1f), 3d) * span * 0.18f) + (random.Next(5) == 0 ? 1 : 0);
            for (int row = surface; row < bottom; row++)
            {
                int depth = row - surface;
                Color color = depth < 2 ? MossLit
                    : depth < 4 + x * 7 % 3 ? Moss
                    : Slate[(depth / 5 + seed) % Slate.Length];
                if (depth >= 4)
                {
                    float grain = SpeedFx.Hash(x * 7919 + row, seed);
                    if (grain < 0.05f)
                    {
                        color = Sheen;
                    }
                    else if (grain < 0.12f)
                    {
                        color = SignatureArt.Mix(color, RockWet, 0.5f);
                    }
                    // Depth 4 and below is darkened on the right 28% of the span, which shades
                    // that side.
                    if (u > 0.72f)
                    {
                        color = SignatureArt.Mix(color, RockWet, 0.55f);
                    }
                }
                bake.Put(x, row, color);
            }
        }
    }

    /// <summary>
    /// Five fronds rooted 3 px apart at the bottom, leaning from -1 to +1 plus up to 0.3. Each is a
    /// two-segment curve with paired leaflets every 0.12 of its length.
    /// </summary>
    private static void Ferns(SignatureArt.Bake bake, int x, int bottom, int seed)
    {
        var random = new Random(seed);
        for (int i = 0; i < 5; i++)
        {
            float lean = -1f + i * 0.5f + random.Next(10) / 30f;
            var root = new Vector2(x + i * 3, bottom);
            Vector2 tip = root + new Vector2(lean * 22f, -18 - random.Next(10));
            Vector2 bend = (root + tip) / 2f + new Vector2(lean * 6f, -6f);
            bake.Line(new[] { root, bend, tip }, Pine);
            for (float along = 0.2f; along < 0.95f; along += 0.12f)
            {
                Vector2 at = along < 0.5f ? root.Lerp(bend, along * 2f) : bend.Lerp(tip, along * 2f - 1f);
                bake.Line(new[] { at, at + new Vector2(-3f + lean, 2f) }, Pine);
                bake.Line(new[] { at, at + new Vector2(3f + lean, 2f) }, Pine);
            }
        }
    }

    /// <summary>
    /// Bakes a falling-water strip in 2-px column pairs. The outer 6% on each side is light. Each
    /// column gets random streaks, and the strip is written twice, one copy stacked above the
    /// other.
    /// </summary>
    private static ImageTexture Curtain(int width, int height, int seed, bool close)
    {
        var bake = new SignatureArt.Bake(width, height * 2);
        var random = new Random(seed);
        for (int x = 0; x < width; x += 2)
        {
            float u = (float)x / Math.Max(1, width - 1);
            Color tone = u < 0.06f || u > 0.94f ? WaterLight : random.Next(4) == 0 ? WaterDeep : WaterMid;
            var column = new Color[height];
            Array.Fill(column, tone);
            for (int i = 0; i < height / (close ? 12 : 14); i++)
            {
                int start = random.Next(height);
                int length = 8 + random.Next(close ? 16 : 26);
                Color streak = random.Next(6) == 0 ? Foam : random.Next(3) == 0 ? WaterDeep : WaterLight;
                for (int k = 0; k < length; k++)
                {
                    // Streaks wrap modulo height, so the pattern tiles vertically with no seam
                    // where the scroll loops.
                    column[(start + k) % height] = streak;
                }
            }
            for (int dx = 0; dx < 2 && x + dx < width; dx++)
            {
                for (int y = 0; y < height; y++)
                {
                    // The right pixel of each pair turns WaterDeep into WaterMid, which softens
                    // the dark streaks.
                    Color color = dx == 1 && column[y] == WaterDeep ? WaterMid : column[y];
                    bake.Put(x + dx, y, color);
                    bake.Put(x + dx, y + height, color);
                }
            }
        }
        return bake.Texture();
    }

    /// <summary>
    /// Draws one scrolling column of the curtain from y0 to y1. Row from lines up with texture row
    /// 0 at t = 0. Each run stops at the loop edge. Stage example: loop 104, from = Y+44, y0 =
    /// Y+45, t = 1, speed 190 gives v = PosMod(-189, 104) = 19, a run of 85, then v = 0 and the
    /// remaining 18 rows.
    /// </summary>
    private static void Fall(CanvasItem canvas, Texture2D curtain, int column, int width, float x, int y0, int y1, int from, float t, float speed)
    {
        int loop = curtain.GetHeight() / 2;
        int y = y0;
        while (y < y1)
        {
            int v = (int)Mathf.PosMod(y - from - Mathf.Round(t * speed), (float)loop);
            int run = Math.Min(y1 - y, loop - v);
            canvas.DrawTextureRectRegion(curtain, new Rect2(x, y, width, run), new Rect2(column, v, width, run), null, false, true);
            y += run;
        }
    }

    /// <summary>
    /// A foam ring, a translucent fill (only when r &gt; 1, since a 1-px disc would hide the ring),
    /// and a white highlight at the upper left.
    /// </summary>
    private static void Bubble(PixelPen pen, Vector2 at, int r)
    {
        Color rim = Foam;
        rim.A = 0.9f;
        pen.Ring(at, new Vector2(r, r), rim, 1, 0);
        if (r > 1)
        {
            Color fill = WaterLight;
            fill.A = 0.35f;
            pen.Disc(at, r - 1, fill);
        }
        pen.Dot(at + new Vector2(-r / 2, -r / 2), Colors.White, 1);
    }

    /// <summary>
    /// Nine bubbles alternating left and right of neck. swell scales their spread and size, and
    /// drift lifts them with growing speed per index. Any bubble whose rounded radius falls below 1
    /// is skipped.
    /// </summary>
    private void Froth(PixelPen pen, Vector2 neck, float t, float swell, float drift)
    {
        for (int i = 0; i < 9; i++)
        {
            float side = i % 2 == 0 ? -1 : 1;
            float jitter = SpeedFx.Hash(i, SignatureArt.Step(t, 8f)) - 0.5f;
            Vector2 at = neck + new Vector2(
                side * (Close(9f) + i * 1.5f) * swell,
                -Close(3f) + i % 3 * Close(3f) + jitter * 2f - drift * Close(80f) * (0.6f + i * 0.08f));
            int r = (int)Mathf.Round((1.5f + i % 3) * swell);
            if (r >= 1)
            {
                Bubble(pen, at.Floor(), r);
            }
        }
    }

    /// <summary>
    /// Below radius 1.5 a star becomes a 1 or 2 px dot. Otherwise it draws two nested four-point
    /// stars and a dark hub, all snapped to whole pixels.
    /// </summary>
    private static void Star(PixelPen pen, Vector2 at, float r, float turn)
    {
        if (r < 1.5f)
        {
            pen.Dot(at.Floor(), StarLight, r < 1f ? 1 : 2);
            return;
        }
        at = at.Floor();
        pen.Star(at, r, r * 0.36f, 4, turn, StarMid, StarDeep);
        pen.Star(at, r * 0.62f, r * 0.24f, 4, turn, StarLight, null);
        pen.Disc(at, Mathf.Max(1f, r * 0.14f), StarDeep);
    }

    /// <summary>
    /// Stage x of star k. Star 0 is at x 40 at StageFrom and moves 600 px/s; star k starts
    /// k*CloseFrom seconds later.
    /// </summary>
    private float StarX(float t, int k) => Launch + (t - StageFrom - k * CloseFrom) * StarSpeed;

    /// <summary>
    /// The cut line's stage y: 7 px above the top of frame 0 of the sprite standing on the path.
    /// </summary>
    private int CutY => Path - (int)Sprite.Bounds(0).Size.Y - 7;

    /// <summary>
    /// The cut sweeps across the falls from left to right. Column 196 is cut at 1.31 and column 290
    /// at 1.31 + 94/2400 ≈ 1.349.
    /// </summary>
    private static float CutAt(float x) => Slice + (x - FallsL) / 2400f;

    /// <summary>
    /// Lowers the lip by 2 px in the outer two columns and 1 px in the next three, which rounds the
    /// top corners of the falls.
    /// </summary>
    private static int Edge(int x, int width)
    {
        if (x < 2 || x >= width - 2)
        {
            return 2;
        }
        if (x < 5 || x >= width - 5)
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// The close-up tilts up to _tilt over the first 0.5 s, easing out. The whip then slides
    /// sideways by _whip over 0.19 s from Whip, easing in.
    /// </summary>
    private float TiltY(float t) => Mathf.Round(_tilt * SignatureArt.EaseOut(Mathf.Clamp(t / 0.5f, 0f, 1f)));

    private float WhipX(float t) => Mathf.Round(_whip * SignatureArt.EaseIn(Mathf.Clamp((t - Whip) / 0.19f, 0f, 1f)));

    /// <summary>
    /// Draws the close-up in back-to-front order: sky and gorge, falls, pool foam and mist,
    /// foreground, thrower, drops, stars, puffs, then drizzle and whip streaks.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        int width = _view.X + 2;
        int height = _view.Y + 2;
        float tilt = TiltY(t);
        float whip = WhipX(t);
        // Background layers move at 0.6 of the foreground pan, which gives parallax.
        var far = new Vector2(-Mathf.Round(whip * 0.6f), -Mathf.Round(tilt * 0.6f));
        var near = new Vector2(-whip, -tilt);
        PixelPen pen = Pen(c);
        c.DrawTexture(_back1, far);

        foreach (Vector2 star in _stars1)
        {
            // Each star is rerolled 6 times per second and hidden when its hash is 0.25 or less.
            if (SpeedFx.Hash((int)star.X, SignatureArt.Step(t, 6f)) > 0.25f)
            {
                pen.Dot((far + star).Floor(), SignatureArt.Rgb(220, 226, 255), 1);
            }
        }

        int bottom = height + _tilt;
        // Draws the falls one column at a time, so each column can start at its own Edge-lowered
        // lip with a foam and a light row on top.
        for (int i = 0; i < _fallsR1 - _fallsL1; i++)
        {
            int lip = (int)far.Y + _lip1 + Edge(i, _fallsR1 - _fallsL1);
            Fall(c, _curtain1, i, 1, far.X + _fallsL1 + i, lip, (int)far.Y + bottom, (int)far.Y + _lip1, t, Close(160f));
            pen.Row((int)far.X + _fallsL1 + i, lip, 1, Foam);
            pen.Row((int)far.X + _fallsL1 + i, lip + 1, 1, WaterLight);
        }

        // Nine foam blobs sit along the pool line, their bob rerolled 10 times per second. Five
        // mist ovals rise 30 units in a 2 s loop and fade as they climb.
        int pool = (int)near.Y + _rock1 - Close(5f);
        for (int i = 0; i < 9; i++)
        {
            float x = _fallsL1 + (_fallsR1 - _fallsL1) * (i + 0.5f) / 9f + far.X;
            float bob = SpeedFx.Hash(i, SignatureArt.Step(t, 10f));
            Color foam = Foam;
            foam.A = 0.85f;
            pen.Blob(new (Vector2, Vector2)[]
            {
                (new Vector2(x, pool + bob * 2f), new Vector2(Close(5f), Close(3f))),
                (new Vector2(x + Close(3f), pool - Close(2f) - bob * 3f), new Vector2(Close(3f), Close(3f))),
            }, foam);
        }
        for (int i = 0; i < 5; i++)
        {
            float rise = Mathf.PosMod(t * 0.5f + i * 0.2f, 1f);
            var at = new Vector2(far.X + _fallsL1 + i * 0.23f % 1f * (_fallsR1 - _fallsL1), pool - rise * Close(30f));
            Color mist = Mist;
            mist.A = 0.28f * (1f - rise);
            pen.Oval(at.Floor(), new Vector2(Close(14f) + rise * Close(8f), Close(3f) + rise * Close(2f)), mist);
        }
        c.DrawTexture(_front1, near);

        // The frame advances 12 times per second and wraps over the sprite's frames.
        int frame = SignatureArt.Step(t, 12f) % Sprite.Count;
        Rect2 box = Sprite.Bounds(frame);
        // Between 0.6 and 0.76 the body sways forward and back along half a sine wave, timed with
        // the throw.
        float sway = t >= 0.6f && t < 0.76f ? Close(5f) * Mathf.Sin((t - 0.6f) / 0.16f * Mathf.Pi) : 0f;
        // The body is centred at 36% of the view width, with its feet one pixel below the rock
        // top.
        Vector2 body = new Vector2(Mathf.Floor(width * 0.36f - box.GetCenter().X + sway), _rock1 + 1 - box.End.Y) + near;
        body = body.Floor();
        // The hand, where drops gather and the star spawns, is beyond the sprite's right edge,
        // offset by the star radius.
        Vector2 hand = (body + new Vector2(box.End.X + _look.Star * 0.4f, box.Position.Y + _look.Star * 0.7f)).Floor();
        float after = t - Vanish;
        // Ninja styles flash white for 0.05 s after Vanish and then are not drawn. Bubbles instead
        // hops up and right on a parabola, tilting back over 0.06 s.
        bool gone = Ninja && after > 0.05f;
        Vector2 rest = body;
        if (!Ninja && after > 0f)
        {
            body += new Vector2(Close(30f) * after, -Close(260f) * after + Close(60f) * after * after).Floor();
        }
        if (_look.Style == Style.Bubbles && t > 0.14f)
        {
            Vector2 neck = (rest + new Vector2(box.GetCenter().X, box.Position.Y + box.Size.Y * 0.55f)).Floor();
            Froth(pen, neck, t, Mathf.Clamp((t - Gather + 0.1f) / 0.3f, 0f, 1f), after > 0f ? after : 0f);
        }
        float turn = !Ninja && after > 0f ? -0.35f * Mathf.Clamp(after / 0.06f, 0f, 1f) : 0f;
        if (!gone)
        {
            Sprite.DrawTurned(c, frame, body, Tint, turn, body + box.GetCenter(), false);
        }
        if (Ninja && after > 0f && after < 0.05f)
        {
            Sprite.Draw(c, frame, body, Colors.White, true, 0, int.MaxValue, false);
        }
        if (t >= Gather && t < 0.29f)
        {
            Color glow = StarLight;
            glow.A = Bright(0.6f);
            Sprite.Draw(c, frame, body, glow, true, 0, int.MaxValue, false);
        }

        // Between Gather and Throw each drop takes 0.22 s after its delay to reach the hand. It
        // bows sideways by up to Close(14) along the perpendicular and turns lighter and smaller
        // past the halfway point.
        if (t >= Gather && t < Throw)
        {
            foreach (var (source, delay) in _drops)
            {
                float u = SignatureArt.EaseIn(Mathf.Clamp((t - Gather - delay) / 0.22f, 0f, 1f));
                if (u > 0f && u < 1f)
                {
                    Vector2 start = source + far;
                    Vector2 at = start.Lerp(hand, u);
                    Vector2 side = (hand - start).Orthogonal();
                    pen.Dot((at + side.Normalized() * Mathf.Sin(u * Mathf.Pi) * Close(14f)).Floor(),
                        u > 0.6f ? StarLight : WaterLight, u > 0.5f ? 1 : 2);
                }
            }
        }

        // Double throws two stars. The second is 80% size, 0.1 s later and offset up and right. In
        // flight a star moves right and slightly up, shrinks to no less than 15%, spins faster and
        // leaves a four-dot trail.
        int count = _look.Style == Style.Double ? 2 : 1;
        for (int k = 0; k < count; k++)
        {
            float grow = Mathf.Clamp((t - Gather - 0.06f) / 0.3f, 0f, 1f);
            float flight = t - Throw - k * 0.1f;
            float r = _look.Star * (k == 0 ? 1f : 0.8f) * SignatureArt.EaseOut(grow);
            Vector2 at = hand + new Vector2(k * Close(6f), -k * Close(10f));
            if (flight > 0f)
            {
                at += new Vector2(Close(300f) * flight, -Close(50f) * flight);
                r *= Mathf.Max(0.15f, 1f - flight * 1.8f);
                for (int i = 1; i <= 4; i++)
                {
                    Color trail = i % 2 == 0 ? WaterLight : StarLight;
                    trail.A = 1f - i / 5f;
                    pen.Dot((at - new Vector2(i * Close(8f), -i * Close(1.5f))).Floor(), trail, 1);
                }
            }
            if (r > 0f && at.X < width + 20)
            {
                Star(pen, at, r, t * (flight > 0f ? 30 : 14));
            }
        }

        // Ninja styles leave two mirrored smoke puffs below the body centre for the first 4 sheet
        // frames, at 14 frames per second.
        if (Ninja && after >= 0f && after < 0.3f)
        {
            int puff = SignatureArt.Step(after, 14f);
            Vector2 centre = body + box.GetCenter();
            if (puff < 4)
            {
                Puff.Draw(c, puff, (centre + new Vector2(-Close(6f), box.Size.Y / 2f)).Floor(), 62, false, 0, 96, Mist);
                Puff.Draw(c, puff, (centre + new Vector2(Close(6f), box.Size.Y / 2f)).Floor(), 62, true, 0, 96, Foam);
            }
        }

        _drizzle1.Draw(pen, t, whip, -1);
        if (t > Whip)
        {
            _whipLines.Draw(c, t, Vector2.Zero, (int)(24f * SignatureArt.EaseOut((t - Whip) / 0.19f)), null);
        }
    }

    /// <summary>
    /// Eases the stage pan from 0 to 132 px over 0.42 s, starting at StageFrom.
    /// </summary>
    private static float Pan(float t) => Mathf.Round(PanTo * SignatureArt.EaseOut(Mathf.Clamp((t - StageFrom) / 0.42f, 0f, 1f)));

    /// <summary>
    /// The racer's stage position in offsets from _origin, whether it is drawn, and its dash
    /// progress from 0 to 1. Bubbles is hidden until 1.42, then makes three arcing hops ending on
    /// the landing at 1.94. Other styles appear on the ledge at 1.6 and dash to x 362 between 1.74
    /// and 1.88.
    /// </summary>
    private (Vector2 At, bool Shown, float Dash) Where(float t)
    {
        float ledge = 235f;
        float path = 128f;
        float landing = 126f;
        if (_look.Style == Style.Bubbles)
        {
            float[] xs = { 92f, 170f, ledge, 362f };
            float[] times = { 1.42f, 1.58f, 1.74f, 1.94f };
            if (t < times[0])
            {
                return (new Vector2(xs[0], path), false, 0f);
            }
            for (int i = 0; i < 3; i++)
            {
                if (t < times[i + 1])
                {
                    float u = (t - times[i]) / (times[i + 1] - times[i]);
                    return (new Vector2(Mathf.Lerp(xs[i], xs[i + 1], u),
                        Mathf.Lerp(path, i == 2 ? landing : path, u) - Mathf.Sin(u * Mathf.Pi) * (i == 2 ? 26 : 16)), true, 0f);
                }
            }
            if (t < ExitFrom)
            {
                return (new Vector2(362f, landing), true, 0f);
            }
            float exit = (t - ExitFrom) / 0.3f;
            // Bubbles leaves by moving 160 px per 0.3 s. Its 30-px arc is clamped after the first
            // 0.3 s, but x keeps growing.
            return (new Vector2(362f + exit * 160f, landing - Mathf.Sin(Mathf.Min(exit, 1f) * Mathf.Pi) * 30f), true, 0f);
        }
        if (t < 1.6f)
        {
            return (new Vector2(ledge, path), false, 0f);
        }
        if (t < 1.74f)
        {
            return (new Vector2(ledge, path), true, 0f);
        }
        if (t < 1.88f)
        {
            float u = EaseInOut((t - 1.74f) / 0.14f);
            // Double's dash hop is 34 px high and the Ninja's only 6 px.
            float hop = _look.Style == Style.Double ? Mathf.Sin(u * Mathf.Pi) * 34f : Mathf.Sin(u * Mathf.Pi) * 6f;
            return (new Vector2(Mathf.Lerp(ledge, 362f, u), Mathf.Lerp(path, landing, u) - hop), true, u);
        }
        if (_look.Style == Style.Double && t >= ExitFrom)
        {
            float k = t - ExitFrom;
            // Double exits on a ballistic arc: 140 px/s right, 520 px/s up, with y gaining 300 k²
            // as it falls back.
            return (new Vector2(362f + 140f * k, landing - 520f * k + 300f * k * k), true, 1f);
        }
        // Ninja stops being drawn at t = 3; Double stays at the landing until ExitFrom.
        return (new Vector2(362f, landing), _look.Style != Style.Ninja || t < 3f, 1f);
    }

    private static float EaseInOut(float u) => SignatureArt.EaseBoth(Mathf.Clamp(u, 0f, 1f));

    /// <summary>
    /// Screen shake. From 1.31 to 1.45 it jolts sideways only with Jolt(1). From 1.69 to 1.81 it
    /// jolts on both axes with Jolt(2). The x sign flips at each 1/24 s step.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        bool slice = t >= Slice && t < Slice + 0.14f;
        bool burst = t >= Burst && t < 1.81f;
        if (!slice && !burst)
        {
            return Vector2I.Zero;
        }
        int jolt = Jolt(slice ? 1 : 2);
        return new Vector2I(SignatureArt.Step(t, 24f) % 2 == 0 ? jolt : -jolt, slice ? 0 : jolt);
    }

    /// <summary>
    /// Moves the name card two screen widths to the right while it should be hidden, giving on/off
    /// blinks. It is hidden below 0.04 s after CardFrom, from 0.08 to 0.11, and after ExitFrom from
    /// 0.04 to CloseFrom and again from 0.1 on.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float card = t - CardFrom;
        float exit = t - ExitFrom;
        bool hidden = card < 0.04f || card >= 0.08f && card < 0.11f || exit >= 0.04f && exit < CloseFrom || exit >= 0.1f;
        if (!hidden)
        {
            return Vector2.Zero;
        }
        return new Vector2(screen.X * 2f, 0f);
    }

    /// <summary>
    /// Draws the stage in back-to-front order. The racer is drawn either before the curtain or
    /// after the foreground, then jets, spray, bubbles, puffs, the stars, the wall burst and the
    /// early whip lines.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        Vector2I o = _origin;
        float pan = Pan(t);
        // Converts a stage offset to a screen x by adding the origin and subtracting the pan.
        float sx(float wx) => o.X + wx - pan;

        PixelPen pen = Pen(c);
        c.DrawTexture(_back2, new Vector2(-pan, 0f));

        foreach (Vector2 star in _stars)
        {
            float twinkle = SpeedFx.Hash((int)star.X * 3, SignatureArt.Step(t, 5f));
            if (twinkle > 0.2f)
            {
                pen.Dot(new Vector2(star.X - Mathf.Round(pan * 0.2f), star.Y).Floor(), twinkle > 0.85f ? Colors.White : SignatureArt.Rgb(200, 210, 250), 1);
            }
        }
        // With pan*0.8 added back, the sparkle ends up moving at only 0.2 of the pan, like the
        // stars.
        pen.Sparkle(new Vector2(sx(300f) + Mathf.Round(pan * 0.8f), o.Y + 16).Floor(), 2, SignatureArt.Rgb(255, 246, 220), Colors.White, null);

        foreach (var (x, top) in _trickles)
        {
            for (int y = top; y < o.Y + Pool; y++)
            {
                // Trickle stripes repeat every 9 rows and move down at 120 px/s, with foam on 3 of
                // every 9 rows.
                int phase = (int)Mathf.PosMod(y - t * 120f, 9f);
                pen.Row((int)(x - pan), y, 1, phase < 3 ? Foam : WaterLight);
                if ((y + x) % 3 == 0)
                {
                    pen.Row((int)(x - pan) + 1, y, 1, WaterMid);
                }
            }
        }

        var (spot, shown, dash) = Where(t);
        int frame = SignatureArt.Step(t, 12f) % Sprite.Count;
        Rect2 box = Sprite.Bounds(frame);
        Vector2 body = (new Vector2(sx(spot.X), o.Y + spot.Y) - new Vector2(box.GetCenter().X, box.End.Y)).Floor();
        // Before and early in the dash, while left of x 300, the racer is drawn before the falls
        // so the curtain passes over it.
        bool behind = shown && spot.X < 300f && dash < 0.3f;
        if (behind)
        {
            DrawRacer(c, t, frame, body, box);
        }

        int cutY = CutY;
        ImageTexture curtain = _curtain2;
        for (int wx = FallsL; wx < FallsR; wx++)
        {
            float since = t - CutAt(wx);
            float x = sx(wx);
            if (x < -1f || x > _width2)
            {
                continue;
            }
            int lip = o.Y + Lip + Edge(wx - FallsL, 94);
            pen.Row((int)x, lip, 1, Foam);
            if (since < 0f)
            {
                Fall(c, curtain, wx - FallsL, 1, x, lip + 1, o.Y + Pool, o.Y + Lip, t, Scroll);
            }
            else
            {
                // After a column's cut, the gap opens with the lower water falling away at once
                // and the upper water following after Hold. At since = 0.3 the upper edge is still
                // at cutY and the lower edge is at cutY + 116. At since = 0.8 the upper edge has
                // dropped 68 px. Both are clipped at Pool.
                int upper = cutY + (int)(Mathf.Max(0f, since - Hold) * FallSpeed);
                int lower = cutY + (int)(since * FallSpeed) + 2;
                Fall(c, curtain, wx - FallsL, 1, x, lip + 1, o.Y + Math.Min(upper, Pool), o.Y + Lip, t, Scroll);
                if (lower < Pool)
                {
                    Fall(c, curtain, wx - FallsL, 1, x, o.Y + lower, o.Y + Pool, o.Y + Lip, t, Scroll);
                }
                if (upper < Pool)
                {
                    pen.Row((int)x, o.Y + upper - 1, 1, Foam);
                }
                if (lower < Pool)
                {
                    pen.Row((int)x, o.Y + lower, 1, Foam);
                }
                // For 0.08 s after the cut, the cut row flashes white.
                if (since < 0.08f)
                {
                    pen.Row((int)x, o.Y + cutY, 1, Colors.White);
                }
            }
        }

        // Twenty-six spray droplets at hashed x values from 199 to 287. They follow the upper and
        // lower cut edges with jitter, for 1.12 s after their column is cut.
        for (int i = 0; i < 26; i++)
        {
            float wx = 199f + 88f * SpeedFx.Hash(i, 11);
            float since = t - CutAt(wx);
            if (since < 0f || since > 1.12f)
            {
                continue;
            }
            int upper = cutY + (int)(Mathf.Max(0f, since - Hold) * FallSpeed);
            int lower = cutY + (int)(since * FallSpeed);
            float jitter = SpeedFx.Hash(i, SignatureArt.Step(t, 12f));
            if (upper < Pool)
            {
                pen.Dot(new Vector2(sx(wx) + jitter * 4f - 2f, o.Y + upper + 1 + jitter * 5f).Floor(), i % 3 == 0 ? Foam : WaterLight, i % 4 == 0 ? 2 : 1);
            }
            if (lower < Pool)
            {
                pen.Dot(new Vector2(sx(wx) - jitter * 3f + 1f, o.Y + lower - 2 - jitter * 4f).Floor(), i % 2 == 0 ? Foam : WaterLight, 1);
            }
        }

        for (int i = 0; i < 10; i++)
        {
            float wx = 196f + 94f * (i + 0.5f) / 10f;
            float x = sx(wx);
            float bob = SpeedFx.Hash(i, SignatureArt.Step(t, 10f));
            // (Pool - cutY) / 380 is how long the falling water takes to reach the pool at
            // FallSpeed. After that, the foam under the column shrinks for Hold seconds while no
            // water is landing.
            float cut = t - CutAt(wx) - (Pool - cutY) / 380f;
            bool thin = cut > 0f && cut < Hold;
            Color foam = Foam;
            foam.A = 0.9f;
            pen.Blob(new (Vector2, Vector2)[]
            {
                (new Vector2(x, o.Y + Pool + bob * 2f), new Vector2(thin ? 3 : 6, thin ? 2 : 3)),
                (new Vector2(x + 3f, o.Y + Pool - 2 - bob * 2f), new Vector2(thin ? 2 : 4, thin ? 2 : 3)),
            }, foam);
        }
        c.DrawTexture(_front2, new Vector2(-pan, 0f));

        for (int i = 0; i < 6; i++)
        {
            float rise = Mathf.PosMod(t * 0.45f + i * 0.17f, 1f);
            var at = new Vector2(sx(186f + i * 0.37f % 1f * 114f), o.Y + Pool - 4 - rise * 40f);
            Color mist = Mist;
            mist.A = 0.26f * (1f - rise);
            pen.Oval(at.Floor(), new Vector2(22f + rise * 14f, 4f + rise * 3f), mist);
        }

        if (shown && !behind)
        {
            DrawRacer(c, t, frame, body, box);
        }

        // Jet frames 1 to 4 play at the falls' right edge while a non-Bubbles racer dashes.
        if (_look.Style != Style.Bubbles && dash > 0f && dash < 1f)
        {
            int jet = 1 + Mathf.Clamp(SignatureArt.Step(dash, 4.2f), 0, 3);
            Jet.Draw(c, jet, new Vector2(sx(290f) + 2f, o.Y + Path - 6).Floor(), 70, false, 0, 96, null);
        }

        // Landing spray plays for four frames, starting when the racer reaches x 362: 1.94 for
        // Bubbles, 1.88 otherwise.
        float landed = t - (_look.Style == Style.Bubbles ? 1.94f : 1.88f);
        if (landed >= 0f && landed < 0.3f && SignatureArt.Step(landed, 14f) < 4)
        {
            Water.Draw(c, Spray + SignatureArt.Step(landed, 14f), new Vector2(sx(362f) + 10f, o.Y + Path - 6).Floor(), 48, true, 0, 96, null);
        }

        if (_look.Style == Style.Bubbles && t > 1.42f)
        {
            for (int i = 0; i < 6; i++)
            {
                float rise = Mathf.PosMod(t * 1.2f + i * 0.17f, 1f);
                var at = new Vector2(body.X + box.GetCenter().X - 8f - rise * 26f + i % 3 * 4, body.Y + box.Size.Y * 0.5f - rise * 22f + i % 2 * 5);
                Bubble(pen, at.Floor(), 1 + i % 3);
            }
        }

        if (_look.Style != Style.Bubbles)
        {
            // Smoke puffs appear on the ledge at 1.6 and, for Ninja only, on the landing at
            // ExitFrom. A start of -9 gives since of at least 0.3 for any t ≥ -8.7, so for Double
            // that second entry is skipped.
            var puffs = new (float Start, float X, float Y)[]
            {
                (1.6f, 235f, 128f),
                (_look.Style == Style.Ninja ? ExitFrom : -9f, 362f, 126f),
            };
            foreach (var (start, wx, wy) in puffs)
            {
                float since = t - start;
                if (since < 0f || since >= 0.3f)
                {
                    continue;
                }
                int puff = SignatureArt.Step(since, 14f);
                if (puff < 4)
                {
                    Vector2 at = new Vector2(sx(wx), o.Y + wy).Floor();
                    Puff.Draw(c, puff, at + new Vector2(-10f, 2f), 62, false, 0, 96, Mist);
                    Puff.Draw(c, puff, at + new Vector2(10f, 2f), 62, true, 0, 96, Foam);
                }
            }
        }

        int count = _look.Style == Style.Double ? 2 : 1;
        for (int k = 0; k < count; k++)
        {
            // Each star flies along the cut line until it passes the wall, with a six-dot trail
            // and a faint ring.
            float wx = StarX(t, k);
            if (wx > Wall)
            {
                continue;
            }
            var at = new Vector2(sx(wx), o.Y + cutY + k * 3);
            for (int i = 1; i <= 6; i++)
            {
                Color trail = i % 2 == 0 ? WaterLight : StarLight;
                trail.A = 1f - i / 7f;
                pen.Dot((at - new Vector2(i * 7, 0f)).Floor(), trail, 1);
            }
            Color ring = Foam;
            ring.A = 0.35f;
            pen.Ring(at.Floor(), new Vector2(_look.Star + 3, _look.Star + 3), ring, 1, 0);
            Star(pen, at, _look.Star * (k == 0 ? 1f : 0.8f), t * 32f + k);
        }

        // At Burst the Jet sheet plays frames 5 to 9 at the wall for 0.36 s, and for the first
        // 0.18 s also a smaller jet 4 px left of it.
        float burst = t - Burst;
        if (burst >= 0f && burst < 0.36f)
        {
            int blast = 5 + Mathf.Clamp(SignatureArt.Step(burst, 14f), 0, 4);
            Jet.Draw(c, blast, new Vector2(sx(Wall), o.Y + cutY).Floor(), 48, false, 0, 96, null);
            if (burst < 0.18f)
            {
                Jet.Draw(c, 1 + SignatureArt.Step(burst, 22f), new Vector2(sx(Wall) - 4f, o.Y + cutY + 8).Floor(), 70, false, 0, 96, null);
            }
        }

        if (t < 1.25f)
        {
            WhipLines(c, t);
        }
    }

    /// <summary>
    /// Leftover whip streaks at the start of the stage. Their count and alpha fade from full to
    /// zero over 0.2 s after StageFrom. They scroll left at 1400 px/s and wrap over the stage
    /// width; once fade is at or below zero, none are drawn.
    /// </summary>
    private void WhipLines(CanvasItem c, float t)
    {
        PixelPen pen = Pen(c);
        float fade = 1f - (t - StageFrom) / 0.2f;
        for (int i = 0; i < (int)(18f * fade); i++)
        {
            float y = _origin.Y + 10 + SpeedFx.Hash(i, 3) * 160f;
            float x = Mathf.PosMod(SpeedFx.Hash(i, 4) * _width2 - t * 1400f, (float)_width2);
            Color color = i % 2 == 0 ? Foam : Mist;
            color.A = 0.8f * fade;
            pen.Line(new Vector2(x, y).Floor(), new Vector2(x + 30f + 30f * SpeedFx.Hash(i, 5), y).Floor(), color, 1);
        }
    }

    /// <summary>
    /// Leans the sprite along its motion, taken from Where 0.01 s either side. Movements under 0.5
    /// px return no tilt, dx is floored at 1 to keep the angle finite, and the result is 0.6 of the
    /// angle, clamped to ±0.5 rad.
    /// </summary>
    private float Tilt(float t)
    {
        Vector2 delta = Where(t + 0.01f).At - Where(t - 0.01f).At;
        if (delta.LengthSquared() < 0.25f)
        {
            return 0f;
        }
        return Mathf.Clamp(Mathf.Atan2(delta.Y, Mathf.Max(Mathf.Abs(delta.X), 1f)) * 0.6f, -0.5f, 0.5f);
    }

    private void DrawRacer(CanvasItem c, float t, int frame, Vector2 body, Rect2 box)
    {
        float dash = Where(t).Dash;
        float tilt = Tilt(t);
        // While dashing, three fading blue ghosts trail 14, 28 and 42 px behind the racer and a
        // little below it.
        if (_look.Style != Style.Bubbles && dash > 0f && dash < 1f)
        {
            for (int i = 3; i >= 1; i--)
            {
                Vector2 ghost = body - new Vector2(i * 14, -i * 2);
                Color color = StarMid;
                color.A = (4 - i) / 9f;
                Sprite.DrawTurned(c, frame, ghost, color, tilt, ghost + box.GetCenter(), true);
            }
        }
        Sprite.DrawTurned(c, frame, body, Tint, tilt, body + box.GetCenter(), false);
        // Non-Bubbles racers flash white for 0.04 s as they appear on the ledge at 1.6.
        if (t >= 1.6f && t < 1.64f && _look.Style != Style.Bubbles)
        {
            Color flash = Colors.White;
            flash.A = 0.8f;
            Sprite.Draw(c, frame, body, flash, true, 0, int.MaxValue, false);
        }
    }

    /// <summary>
    /// Full-screen flash strength: Bright(0.2) for 0.04 s at the throw and Bright(0.3) for 0.05 s
    /// at the slice, otherwise 0.
    /// </summary>
    public override float Flash(float t)
    {
        if (t >= Throw && t < Throw + 0.04f)
        {
            return Bright(0.2f);
        }
        if (t >= Slice && t < Slice + 0.05f)
        {
            return Bright(0.3f);
        }
        return 0f;
    }

    /// <summary>
    /// Texel scales close-up sizes via Close, Style picks the branch, and Star is the shuriken
    /// radius.
    /// </summary>
    private sealed record Look(int Texel, Style Style, int Star);

    private enum Style
    {
        Bubbles = 0,
        Double = 1,
        Ninja = 2,
    }
}
