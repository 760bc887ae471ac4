/*
 * Animates a two-beat cutaway around a shelled creature's sprite. In the close beat, a rival
 * charges the shell through hail and rebounds. In the staged beat, on a scrolling road, a second
 * rival is thrown over a wall as the sun comes out. Load must succeed first: it checks the species
 * and both move sheets, and reads the shell's lit and gleam colours from the sprite's own pixels.
 * Bake then builds every background texture and both perspective pavements for the given cell
 * size. PaintClose and PaintStage draw each frame from t plus that baked state, sharing lazily
 * filled per-frame caches of the sprite's edge, column tops and spike tips.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Heavy Shell cutaway. In the first beat a rival charges the shell through
/// hail and bounces off it. In the second beat it happens again on a sunlit
/// road beside a wall, and the rival is thrown over the wall.
/// </summary>
public sealed class HeavyShellScene : CutawayScene
{
    /// <summary>
    /// Total running time of the cutaway in seconds.
    /// </summary>
    private const float FullSeconds = 3.4f;
    /// <summary>
    /// The close beat's hail thins linearly to nothing over this many seconds: pour = 1 - t /
    /// HailFor, so at t = 0.3 only 30 of the 60 drops are drawn.
    /// </summary>
    private const float HailFor = 0.6f;
    /// <summary>
    /// The first rival starts its run from x = -24 here and reaches the shell 0.22 s later, which
    /// is exactly Slam.
    /// </summary>
    private const float Charge = 0.28f;
    private const float Slam = 0.5f;
    /// <summary>
    /// The close beat's gleam sweeps for 0.22 s from this time, and a sparkle follows from Gleam +
    /// 0.2 for another 0.2 s.
    /// </summary>
    private const float Gleam = 0.68f;
    /// <summary>
    /// SecondRival returns null before this time, so the second rival only appears from here, 0.35
    /// s ahead of Slam2.
    /// </summary>
    private const float Charge2 = 1.2f;
    private const float Slam2 = 1.55f;
    /// <summary>
    /// How long each rival stays pressed against the shell after its strike before it is flung off.
    /// </summary>
    private const float Hold = 0.06f;
    /// <summary>
    /// Duration of the second rival's arc over the wall. Slam2 + Hold + Flight = 2.09, which equals
    /// Slam2 + 0.54, the landing time used by PaintStage and the stomp cue.
    /// </summary>
    private const float Flight = 0.48f;
    /// <summary>
    /// Sunny ramps from 0 to 1 over the 0.4 s after this time, eased at both ends. Every sunlit
    /// layer blends by that value.
    /// </summary>
    private const float SunOut = 1.85f;
    private const float Gleam2 = 2.15f;
    /// <summary>
    /// Stage-beat rows, measured down from the layout origin _o2.Y: the fell's foot, the wall's
    /// top, the wall's foot where the second pave begins, and the row the rival runs along.
    /// </summary>
    private const int FellFoot = 88, WallTop = 94, WallFoot = 104, RivalLane = 120;
    /// <summary>
    /// Row, below _o2.Y, where the racer's feet and the first rival's lane sit. It also marks the
    /// second pave's lane row, where its scale is 1.
    /// </summary>
    private const int Lane = 124;
    /// <summary>
    /// Top row of the first pave. It is also reused as the first sheep's x on the moor strip.
    /// </summary>
    private const int Fell1 = 40;
    /// <summary>
    /// The racer's world x before the camera starts moving. RacerX adds the camera's travel to it,
    /// so she holds her screen place.
    /// </summary>
    private const float HomeX = 116;
    /// <summary>
    /// Camera speed in pixels per second during the stage beat. The racer, the cloud and the
    /// falling hail's drift share the same rate.
    /// </summary>
    private const float Pace = 30;
    /// <summary>
    /// Tile widths of the wall, moor and fell strips. Each strip is drawn repeatedly at these
    /// periods as the camera scrolls.
    /// </summary>
    private const int WallPeriod = 96;
    private const int MoorPeriod = 240;
    private const int FellPeriod = 320;
    private const int Birds = 6;
    private const int Burst = 0;

    /// <summary>
    /// Per-frame cache of the sprite's edge points with their offset vectors, keyed by the wrapped
    /// frame index and filled on first use by EdgeOf.
    /// </summary>
    private readonly Dictionary<int, (Vector2I A, Vector2 B)[]> _edges = new();
    /// <summary>
    /// Per-frame cache of each column's topmost solid row, filled by TopsOf.
    /// </summary>
    private readonly Dictionary<int, int[]> _tops = new();
    /// <summary>
    /// Per-frame cache of spike-tip points, filled by TipsOf. Only read when the shell is spiky.
    /// </summary>
    private readonly Dictionary<int, List<Vector2I>> _tips = new();
    /// <summary>
    /// The shell's lit and gleam tones chosen in Load. They colour the ringing dots and the
    /// sparkles.
    /// </summary>
    private Color _shellLit, _shellGleam;
    /// <summary>
    /// The sprite narrowed to the shell's upper pixels in the sampled colours and recoloured
    /// near-white. DrawGleam draws it clipped to a thin slanted band.
    /// </summary>
    private BattleSprite _gleam = null!;
    /// <summary>
    /// True for the spiky species. It turns on the strike sparks and the per-spike sparkles.
    /// </summary>
    private bool _spiky;
    /// <summary>
    /// The lowest bounds row across all frames. Subtracting it from a feet row puts every frame's
    /// lowest pixel on that row, so animation never shifts the figure vertically.
    /// </summary>
    private int _bottom;

    // Beat 1: the pave and the hail.
    private Pave _pave1 = new();
    /// <summary>
    /// Close-view size in cells, from CloseCells. Its X + 2 and Y + 2 give the close beat's width
    /// and floor row.
    /// </summary>
    private Vector2I _v1;
    /// <summary>
    /// Layout origin for the stage beat. Every stage row and column is measured from it.
    /// </summary>
    private Vector2I _o2;
    /// <summary>
    /// Stage canvas size: the cell count plus 4 in each direction.
    /// </summary>
    private int _width2;
    private int _height2;
    /// <summary>
    /// Close-beat backdrops: a showery sky, a clear sky faded over it as the hail stops, and the
    /// far fells strip.
    /// </summary>
    private ImageTexture _skyShower1 = null!, _skyClear1 = null!, _fells1 = null!;

    // Beat 2: the same road in sun, with the wall.
    private ImageTexture _sky2 = null!, _cloud2 = null!, _fells2 = null!, _moor2 = null!;
    /// <summary>
    /// Wall strip in plain and sunlit tones. Both are built from the same seed, so the sunlit one
    /// lines up stone for stone when faded over the plain one.
    /// </summary>
    private ImageTexture _wall2 = null!, _wallSun2 = null!;
    private Pave _pave2 = new();

    /// <summary>
    /// Both sheets must have loaded for Load to accept the scene. Status frames mark the dizzy
    /// rival; frame 0 of the strike sheet is the impact flash.
    /// </summary>
    private static readonly MoveSheet StatusSheet = new MoveSheet("PRAS-Status");
    private static readonly MoveSheet StrikeSheet = new MoveSheet("PRAS-Strike");

    /// <summary>
    /// Four-step sky gradients, clear and showery, handed to Bake.Gradient over the sky's height.
    /// </summary>
    private static readonly Color[] SkyClear =
    {
        SignatureArt.Rgb(82, 132, 196), SignatureArt.Rgb(120, 166, 214),
        SignatureArt.Rgb(166, 198, 226), SignatureArt.Rgb(204, 218, 228),
    };
    private static readonly Color[] SkyShower =
    {
        SignatureArt.Rgb(92, 100, 120), SignatureArt.Rgb(118, 126, 144),
        SignatureArt.Rgb(150, 156, 170), SignatureArt.Rgb(178, 184, 192),
    };
    private static readonly Color Cloud = SignatureArt.Rgb(84, 92, 112);
    private static readonly Color CloudDark = SignatureArt.Rgb(64, 70, 90);
    private static readonly Color CloudLit = SignatureArt.Rgb(150, 158, 178);
    private static readonly Color FellFar = SignatureArt.Rgb(118, 132, 146);
    private static readonly Color FellMid = SignatureArt.Rgb(98, 116, 108);
    private static readonly Color Scar = SignatureArt.Rgb(178, 182, 178);
    private static readonly Color Dusting = SignatureArt.Rgb(224, 230, 236);
    private static readonly Color Moor = SignatureArt.Rgb(112, 118, 74);
    private static readonly Color MoorDark = SignatureArt.Rgb(88, 94, 60);
    private static readonly Color MoorLit = SignatureArt.Rgb(150, 150, 90);
    private static readonly Color Thorn = SignatureArt.Rgb(58, 48, 46);
    private static readonly Color ThornLeaf = SignatureArt.Rgb(70, 92, 58);
    private static readonly Color Sheep = SignatureArt.Rgb(232, 228, 214);
    private static readonly Color SheepFace = SignatureArt.Rgb(44, 40, 40);
    private static readonly Color Clint = SignatureArt.Rgb(170, 172, 166);
    private static readonly Color ClintLit = SignatureArt.Rgb(204, 204, 194);
    private static readonly Color ClintDark = SignatureArt.Rgb(134, 138, 136);
    private static readonly Color Gryke = SignatureArt.Rgb(44, 48, 52);
    private static readonly Color Fern = SignatureArt.Rgb(84, 122, 62);
    private static readonly Color ClintSun = SignatureArt.Rgb(206, 200, 178);
    private static readonly Color ClintSunLit = SignatureArt.Rgb(240, 232, 206);
    private static readonly Color ClintSunDark = SignatureArt.Rgb(160, 156, 140);
    private static readonly Color Pool = SignatureArt.Rgb(120, 150, 180);
    private static readonly Color PoolSun = SignatureArt.Rgb(150, 188, 222);
    private static readonly Color Fossil = SignatureArt.Rgb(120, 122, 116);
    private static readonly Color FossilLit = SignatureArt.Rgb(196, 194, 182);
    private static readonly Color Stone = SignatureArt.Rgb(128, 128, 120);
    private static readonly Color StoneLit = SignatureArt.Rgb(162, 160, 148);
    private static readonly Color StoneDark = SignatureArt.Rgb(76, 78, 76);
    private static readonly Color Hail = SignatureArt.Rgb(242, 246, 252);
    private static readonly Color HailShade = SignatureArt.Rgb(196, 206, 222);
    private static readonly Color Rival = SignatureArt.Rgb(50, 54, 70);
    private static readonly Color RimCool = SignatureArt.Rgb(206, 216, 232);
    private static readonly Color RimWarm = SignatureArt.Rgb(255, 230, 176);
    private static readonly Color Sun = SignatureArt.Rgb(255, 246, 214);
    private static readonly Color SunGlow = SignatureArt.Rgb(255, 228, 160);
    private static readonly Color Steam = SignatureArt.Rgb(240, 240, 236);

    public HeavyShellScene()
    {
    }

    /// <summary>
    /// Returns false to refuse the scene: only the two listed species qualify, both sheets must be
    /// loaded, and the top 40% of frame 0 must show at least three colours that each occur four or
    /// more times.
    /// </summary>
    protected override bool Load()
    {
        string key = Species;
        if (key != "omanyte" && key != "omastar")
            return false;

        if (StatusSheet.Sheet == null || StrikeSheet.Sheet == null)
            return false;

        // Scans every frame's bounds so _bottom is the deepest row any frame reaches.
        _spiky = Species == "omastar";
        int frames = Sprite.Count;
        for (int i = 0; i < frames; i++)
            _bottom = Mathf.Max(_bottom, (int)Sprite.Bounds(i).End.Y);

        // The top of the shell: its most common bright colours give the lit
        // tone and the gleam.
        Rect2 bounds = Sprite.Bounds(0);
        // Tally of colours on the upper shell, keyed by packed 24-bit RGB, with the count of
        // pixels seen in each.
        var tip = new Dictionary<uint, (Color Rgb, int N)>();
        // Covers only the top 40% of frame 0's bounds. Lower rows, such as tentacles or the body,
        // stay out of the sample.
        for (int y = (int)bounds.Position.Y; y < bounds.Position.Y + bounds.Size.Y * 0.4f; y++)
        {
            for (int x = (int)bounds.Position.X; x < (int)bounds.End.X; x++)
            {
                // Skips any pixel whose brightness V is not above 0.22, which also drops dark
                // outline pixels.
                if (Sprite.ColorAt(0, x, y) is not { V: > 0.22f } c)
                    continue;
                // Near-white highlights (saturation below 0.08 and V above 0.9) are skipped so
                // they cannot become the lit tone.
                if (c.S < 0.08f && c.V > 0.9f)
                    continue;
                uint key2 = Key(c);
                // Adds one to the count already stored for this key, or starts it at 1.
                tip[key2] = (c, tip.TryGetValue(key2, out var t) ? t.N + 1 : 1);
            }
        }
        var tips = new List<(Color Rgb, int N)>(tip.Values);
        // Colours seen fewer than four times are treated as noise. If fewer than three remain,
        // Load fails before the indexing below.
        tips.RemoveAll(t => t.N < 4);
        if (tips.Count < 3)
            return false;
        // Takes up to the four most frequent colours, then orders them by luma. The brightest
        // becomes the gleam and the next brightest the lit tone. For example, with lumas 0.3, 0.5
        // and 0.7, lit is 0.5 and gleam is 0.7.
        tips.Sort((p, q) => q.N.CompareTo(p.N));
        var top = tips.GetRange(0, Mathf.Min(4, tips.Count)).ConvertAll(t => t.Rgb);
        top.Sort((p, q) => Luma(p).CompareTo(Luma(q)));
        Color lit = top[^2], gleam = top[^1];
        _shellLit = lit;
        _shellGleam = gleam;

        // The key set holds every colour that passed the count filter, not only the top four, so
        // the gleam covers the whole shell surface.
        var keys = new HashSet<uint>();
        foreach (var t in tips) keys.Add(Key(t.Rgb));

        // Per frame, because the gleam reads the frame's own bounds.
        var tops = new float[frames];
        // Each frame gets its own cut 60% down its own bounds, because frames can differ in
        // height.
        for (int f = 0; f < frames; f++)
        {
            Rect2 b = Sprite.Bounds(f);
            tops[f] = b.Position.Y + b.Size.Y * 0.6f;
        }

        // The gleam overlay colour lies halfway between the shell's gleam tone and white.
        Color brightest = SignatureArt.Mix(_shellGleam, Colors.White, 0.5f);
        // Keeps only the pixels above their frame's cut whose colour is in the key set, and
        // recolours all of them to that one bright tone.
        _gleam = Sprite.Where((f, p, c) => p.Y < tops[f] && keys.Contains(c))
            .Recolored(_ => brightest);
        return true;
    }

    /// <summary>
    /// Packs the 8-bit red, green and blue channels into one 24-bit key. Alpha is left out, so
    /// colours differing only in alpha share a key.
    /// </summary>
    private static uint Key(Color c) =>
        (uint)(c.R8 << 16 | c.G8 << 8 | c.B8);

    /// <summary>
    /// Weighted brightness used to order the sampled shell colours from dark to bright.
    /// </summary>
    private static float Luma(Color c) => 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;

    public override int CloseTexel => 8;
    public override Color NameEdge => SignatureArt.Rgb(70, 60, 50);
    /// <summary>
    /// Every cue time comes from the same constants the painting uses. The stomp at Slam2 + 0.54 =
    /// 2.09 is the moment the second rival lands behind the wall and its kicking legs are drawn.
    /// </summary>
    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.04f, "DUN_Hail", 0.5f),
        CutawayCue.Sound(Charge, "DUN_Tile_Step", 0.45f),
        CutawayCue.Sound(Slam, "DUN_Hit_Immune", 0.75f),
        CutawayCue.Sound(Slam + 0.03f, "DUN_Harden", 0.55f),
        CutawayCue.Sound(Slam + 0.1f, "DUN_Bounced", 0.5f),
        CutawayCue.Cry(Gleam, 0.8f),
        // Beat 2: the steps again, the bounce, the stomp, the sun, the gleam.
        CutawayCue.Sound(Charge2 + 0.05f, "DUN_Tile_Step", 0.4f),
        CutawayCue.Sound(Slam2, "DUN_Hit_Immune", 0.7f),
        CutawayCue.Sound(Slam2 + 0.05f, "DUN_Bounced", 0.5f),
        CutawayCue.Sound(Slam2 + 0.54f, "DUN_Stomp", 0.45f),
        CutawayCue.Sound(Slam2 + 0.54f + 0.12f, "DUN_Confused", 0.35f),
        CutawayCue.Sound(SunOut, "DUN_Sunny_Day", 0.5f),
        CutawayCue.Sound(Gleam2, "DUN_Rock_Polish", 0.5f),
        CutawayCue.Sound(ExitFrom, "DUN_Tile_Step", 0.4f),
    ];

    /// <summary>
    /// Wraps the frame index with PosMod, so -1 with four frames becomes 3. It then returns the
    /// cached edge, computing and storing it on the first request.
    /// </summary>
    private (Vector2I A, Vector2 B)[] EdgeOf(int frame)
    {
        frame = Mathf.PosMod(frame, Sprite.Count);
        // The assignment both fills the cache and returns the new array.
        return _edges.TryGetValue(frame, out var e) ? e : _edges[frame] = Sprite.Edge(frame);
    }

    // The top of the figure in each of its columns.
    private int[] TopsOf(int frame)
    {
        frame = Mathf.PosMod(frame, Sprite.Count);
        if (_tops.TryGetValue(frame, out int[]? t))
            return t;
        // One entry per sprite column, not per bounds column, so callers can index by absolute x.
        // A column with no solid pixel gets Sprite.Size.Y, one row past the bottom.
        t = new int[Sprite.Size.X];
        for (int x = 0; x < Sprite.Size.X; x++)
        {
            int y = 0;
            while (y < Sprite.Size.Y && !Sprite.Solid(frame, x, y))
                ++y;
            t[x] = y;
        }
        return _tops[frame] = t;
    }

    // Where the spikes are, as points: a column standing at least two taller
    // than its neighbours two away.
    private List<Vector2I> TipsOf(int frame)
    {
        // Frames are wrapped the same way as in EdgeOf, so the caches never hold two keys for the
        // same frame.
        frame = Mathf.PosMod(frame, Sprite.Count);
        if (_tips.TryGetValue(frame, out List<Vector2I>? t))
            return t;
        t = [];
        int[] y = TopsOf(frame);
        Rect2 bounds = Sprite.Bounds(frame);
        // Starts and stops two columns inside the bounds, so the x ± 2 lookups stay within the
        // figure.
        for (int x = (int)bounds.Position.X + 2; x < (int)bounds.End.X - 2; x++)
        {
            int s = y[x];
            // Tops lying in the lower 40% of the bounds are ignored, so only peaks on the upper
            // shell count.
            if (s >= bounds.Position.Y + bounds.Size.Y * 0.6f)
                continue;
            // Smaller y is higher. A tip is at least as high as its left neighbour, strictly
            // higher than its right, and two rows higher than both columns two away. On a
            // flat-topped peak, only the rightmost column passes. With tops 9, 8, 6, 7, 9 around
            // x, the middle 6 is recorded.
            if (s <= y[x - 1] && s < y[x + 1] && s + 2 <= y[x - 2] && s + 2 <= y[x + 2])
                t.Add(new Vector2I(x, s));
        }
        return _tips[frame] = t;
    }

    /// <summary>
    /// Finds the leftmost solid column on row y, the shell's back as seen from the left, where the
    /// rivals strike. The row is clamped into the bounds first. If the row is empty, the bounds'
    /// left edge is returned.
    /// </summary>
    private int BackAt(int frame, int y)
    {
        Rect2 bounds = Sprite.Bounds(frame);
        y = (int)Mathf.Clamp(y, bounds.Position.Y, bounds.End.Y - 1);
        for (int x = (int)bounds.Position.X; x < bounds.End.X; x++)
            if (Sprite.Solid(frame, x, y))
                return x;
        return (int)bounds.Position.X;
    }

    // ------------------------------------------------------------------
    // The pave is a perspective projection of a grid, one band of scanlines at
    // a time: each band is baked as a strip one period wide and tiled.
    // ------------------------------------------------------------------

    private sealed class Pave
    {
        /// <summary>
        /// Row of the horizon, where the scale falls to zero.
        /// </summary>
        public float H0;
        /// <summary>
        /// Row where one world pixel maps to one screen pixel (scale 1).
        /// </summary>
        public float LaneY;
        /// <summary>
        /// Column everything converges to as rows approach the horizon.
        /// </summary>
        public float VpX;
        public int Period;
        /// <summary>
        /// Band boundaries from the pave's top to its bottom. Band b covers Rows[b] up to Rows[b +
        /// 1].
        /// </summary>
        public int[] Rows = [];
        /// <summary>
        /// One baked strip per band: a plain version, and a sunlit version faded over it.
        /// </summary>
        public ImageTexture[] Dull = [], Lit = [];
        public int Seed;

        // Where a world-space distance lands on a scanline.
        public float Scale(float y) => (y - H0) / (LaneY - H0);
        /// <summary>
        /// Projects a world x, offset by the camera shift, toward VpX by the row's scale. Example:
        /// with H0 = 27 and LaneY = 40, row 53 has scale 2, so a point 10 px right of VpX lands 20
        /// px right.
        /// </summary>
        public float Column(float x, float y, float shift) =>
            VpX + (x - shift - VpX) * Scale(y);
    }

    /// <summary>
    /// Builds a pave from rows top to bottom. Band edges are spaced evenly in inverse depth 1 / (y
    /// - h0), so bands start thin near the top and grow toward the bottom.
    /// </summary>
    private static Pave MakePave(
        int top, int bottom, float h0, float laneY, float vpX, int bands, int seed)
    {
        var p = new Pave { H0 = h0, LaneY = laneY, VpX = vpX, Period = 128, Seed = seed };
        // Inverse depth at the top row, where each band step begins.
        float near = 1.0f / (top - h0);
        // Inverse depth is taken 20% of the pave's height past the bottom. The last band edge
        // therefore falls beyond bottom and is clamped there.
        float far = 1f / (bottom + (bottom - top) * 0.2f - h0);
        var rows = new List<int> { top };
        // Stops early once a row reaches bottom. A row that would not advance past the previous
        // one is dropped, so no band has zero height.
        for (int b = 1; b <= bands && rows[^1] < bottom; b++)
        {
            // Worked example for the close pave (top 40, h0 27, bottom 60): near = 1/13 and far =
            // 1/37. The first step gives about 1/0.0714, or 14 past the horizon, which is row 41.
            int y = Math.Min(bottom, (int)Mathf.Round(h0 + 1 / (near + (far - near) * b / bands)));
            if (y > rows[^1])
                rows.Add(y);
        }
        // Guarantees the last boundary is bottom, so the bands always fill the pave.
        if (rows[^1] < bottom)
            rows.Add(bottom);
        p.Rows = rows.ToArray();
        int n = p.Rows.Length - 1;
        p.Dull = new ImageTexture[n];
        p.Lit = new ImageTexture[n];
        for (int b = 0; b < n; b++)
        {
            p.Dull[b] = Strip(p, b, false);
            p.Lit[b] = Strip(p, b, true);
        }
        return p;
    }

    /// <summary>
    /// Bakes one band as a strip Period wide. Broad 3-by-2-texel patches are lifted or shaded by
    /// hash, and rare single-texel dark notes are added. Pale hail grains are then scattered over
    /// it.
    /// </summary>
    private static ImageTexture Strip(Pave p, int band, bool sun)
    {
        int y0 = p.Rows[band];
        int h = p.Rows[band + 1] - y0;
        var strip = new SignatureArt.Bake(p.Period, h);
        Color pave = sun ? ClintSun : Clint;
        Color lit = sun ? ClintSunLit : ClintLit;
        Color dark = sun ? ClintSunDark : ClintDark;
        for (int dy = 0; dy < h; dy++)
        {
            for (int x = 0; x < p.Period; x++)
            {
                // Dividing x by 3 and the row by 2 makes the hash change in 3-by-2 blocks. Adding
                // band * 50 gives each band its own pattern.
                float rise = SpeedFx.Hash(x / 3 + band * 50 + p.Seed, (y0 + dy) / 2);
                float note = SpeedFx.Hash(x + p.Seed, y0 + dy);
                Color c = rise > 0.8f ? SignatureArt.Mix(pave, lit, 0.35f)
                    : rise < 0.15f ? SignatureArt.Mix(pave, dark, 0.35f) : pave;
                // Roughly 1.5% of texels become a dark note, whatever the patch tone.
                if (note > 0.985f) c = dark;
                strip.Put(x, dy, c);
            }
        }
        // The hail that lodged in the pave: bigger grains where the band is near.
        var rnd = new Random(p.Seed * 7 + band);
        // The band's scale at its middle row decides how large its hail grains are drawn.
        float scale = p.Scale(y0 + h / 2f);
        // About one grain per 70 texels: a 128-wide, 7-high band gets 12.
        int grains = (int)(p.Period * h / 70f);
        for (int i = 0; i < grains; i++)
        {
            int gx = rnd.Next(p.Period), gy = rnd.Next(h);
            strip.Put(gx, gy, Hail);
            // Near bands (scale above 1.4) draw about half their grains as 2-by-2 with a shaded
            // lower row. Middle bands add one shaded texel below. Far bands keep single texels.
            if (scale > 1.4f && rnd.Next(2) == 0)
            {
                strip.Put(gx + 1, gy, Hail);
                strip.Put(gx, gy + 1, HailShade);
                strip.Put(gx + 1, gy + 1, HailShade);
            }
            else if (scale > 0.8f)
                strip.Put(gx, Math.Min(h - 1, gy + 1), HailShade);
        }
        return strip.Texture();
    }

    /// <summary>
    /// Draws the pave for a camera shift. The sun value, between 0 and 1, is the alpha of the
    /// sunlit strips and the blend weight of every seam colour.
    /// </summary>
    private static void DrawPave(CanvasItem c, PixelPen pen, Pave p,
        float shift, float sun, int width)
    {
        int bands = p.Rows.Length - 1;
        var full = new Color(1, 1, 1, sun);
        for (int b = 0; b < bands; b++)
        {
            int y = p.Rows[b];
            // Each band scrolls by the shift scaled at its own middle row, so near bands slide
            // faster than far ones. PosMod keeps the first tile's left edge within one period left
            // of column 0.
            float start = -Mathf.PosMod(
                Mathf.Round(shift * p.Scale(y + (p.Rows[b + 1] - y) / 2f)), p.Period);
            for (float x = start; x < width; x += p.Period)
            {
                c.DrawTexture(p.Dull[b], new Vector2(x, y));
                if (sun > 0)
                    c.DrawTexture(p.Lit[b], new Vector2(x, y), full);
            }
        }

        // The grid's seams, cut where they cross each band.
        Color ridge = SignatureArt.Mix(ClintLit, ClintSunLit, sun);
        // Pools use the sky-blue tone, moved toward the sunlit blue as the sun comes out.
        Color slit = SignatureArt.Mix(Pool, PoolSun, sun);
        Color shade = SignatureArt.Mix(ClintDark, ClintSunDark, sun);
        for (int b = 0; b < bands; b++)
        {
            int y0 = p.Rows[b], y1 = p.Rows[b + 1];
            float nearScale = p.Scale(y0);
            float scale = p.Scale((y0 + y1) / 2f);
            // Seam width and line thickness grow with the band's scale, with a minimum of 1 pixel.
            int gap = Math.Max(1, (int)Mathf.Round(Charge2 * scale));
            int thick = Math.Max(1, (int)Mathf.Round(1 * nearScale));
            float phase = SpeedFx.Hash(b * 13 + p.Seed, 5);
            // Detail level: 0 for bands at scale 0.3 or less, 1 at 0.8 or more. A band at 0.55
            // gets 0.5. It darkens the seam edge and gates ridges, hail dots and inner shading.
            float stones = Mathf.Clamp((nearScale - 0.3f) / 0.5f, 0, 1);
            Color edge = SignatureArt.Mix(SignatureArt.Mix(Clint, ClintSun, sun), Gryke,
                0.45f + 0.55f * stones);

            // A seam's place on the grid, jittered per column.
            float Seam(int k) =>
                (k + phase + 0.45f * (SpeedFx.Hash(b * 31 + p.Seed, k) - 0.5f)) * 46f;

            // Inverts Column at the band's top row to find the world x at screen columns 0 and
            // width. Seam indices then run from two below that range to one above, so partly
            // visible cells are still drawn.
            float first = (0 - p.VpX) / nearScale + p.VpX + shift;
            float last = (width - p.VpX) / nearScale + p.VpX + shift;
            for (int col = Mathf.FloorToInt(first / 46f) - 2;
                 col <= Mathf.CeilToInt(last / 46f) + 1; col++)
            {
                float x0 = p.Column(Seam(col), y0, shift);
                float x1 = p.Column(Seam(col), y1 - 1, shift);
                float x2 = p.Column(Seam(col + 1), y0, shift);
                // Cells lying wholly more than 4 px outside the view are skipped.
                if (x2 < -4 || x0 > width + 4)
                    continue;

                // About 78% of cells, by hash, get a horizontal seam along the band's top edge.
                // Detailed bands add a lit ridge below it and a row of hail dots.
                if (SpeedFx.Hash(b * 17 + p.Seed, col) < 0.78f)
                {
                    float left = x0 + gap, right = x2;
                    pen.Box(new Rect2(Mathf.Round(left), y0, Mathf.Round(right - left), thick), edge);
                    if (y1 - y0 > thick + 1 && stones > 0.3f)
                        pen.Box(new Rect2(Mathf.Round(left), y0 + thick,
                            Mathf.Round(right - left), 1), ridge);
                    if (stones > 0.5f)
                        for (float x = left; x < right;
                             x += Math.Max(1, scale * 1.5f))
                            if (SpeedFx.Hash((int)(x - p.Column(0, y0, shift)), b * 7 + p.Seed) > 0.6f)
                                pen.Dot(new Vector2(Mathf.Round(x), y0 + thick - 1), Hail);
                }

                // About 20% of cells in bands at least 4 rows tall hold a small pool: a shaded
                // rim, the water inside it, and a short pale highlight.
                if (y1 - y0 >= 4 && SpeedFx.Hash(b * 19 + p.Seed, col) < 0.2f)
                {
                    var mid = new Vector2((x0 + x2) / 2 + (x1 - x0) / 2, (y0 + y1) / 2f + 1);
                    var span = new Vector2(Math.Max(1.5f, (x2 - x0) * 0.22f),
                        Math.Max(1, (y1 - y0) * 0.22f));
                    pen.Oval(mid.Floor(), span, SignatureArt.Mix(slit, shade, 0.3f));
                    pen.Oval((mid + new Vector2(0, 0.5f)).Floor(), span - new Vector2(1, 0.5f), slit);
                    pen.Box(new Rect2(Mathf.Round(mid.X - span.X * 0.4f),
                        Mathf.Round(mid.Y - span.Y * 0.4f), Math.Max(1, Mathf.Round(span.X * 0.5f)), 1),
                        SignatureArt.Mix(slit, Colors.White, 0.45f));
                }

                // The slanted seam between cells follows the projected seam from the band's top
                // row to its bottom row.
                pen.Line(new Vector2(x0, y0), new Vector2(x1, y1 - 1), edge, gap);
                if (stones > 0.3f)
                    pen.Line(new Vector2(x0 + gap, y0 + thick), new Vector2(x1 + gap, y1 - 1), shade);

                // In bands at least 3 rows tall, a point 70% down the seam gets a hail dot (hash
                // below 0.3) or a two-stroke fern (hash above 0.8).
                if (y1 - y0 >= 3)
                {
                    float note = SpeedFx.Hash(b * 23 + p.Seed, col);
                    var at = new Vector2(Mathf.Lerp(x0, x1, 0.7f), Mathf.Lerp(y0, y1 - 1, 0.7f));
                    if (note < 0.3f)
                        pen.Dot(at.Floor(), Hail, Math.Max(1, (int)scale));
                    else if (note > 0.8f)
                    {
                        pen.Line(at.Floor(), (at + new Vector2(-1.5f * scale, -2 * scale)).Floor(), Fern);
                        pen.Line(at.Floor(), (at + new Vector2(1.5f * scale, -1.6f * scale)).Floor(), Fern);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Must run before either Paint method: it sets the view sizes and origin, and builds every
    /// texture and both paves they draw.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        // Close-view cell size, taken from the base class.
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The stage beat's canvas size, used for its sky and for how far its strips are tiled.
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        var o2 = _o2;

        // Beat 1.
        int width1 = _v1.X + 2;
        // Row the close beat's pave ends on. The creature and rivals stand 8 rows above it.
        int fall1 = _v1.Y + 2;
        var shower = new SignatureArt.Bake(width1, 42);
        shower.Gradient(0, 42, SkyShower);
        _skyShower1 = shower.Texture();
        var clear = new SignatureArt.Bake(width1, 42);
        clear.Gradient(0, 42, SkyClear);
        _skyClear1 = clear.Texture();

        // 24 columns wider than the view, which leaves room for the slow leftward drift PaintClose
        // gives it.
        var fells1 = new SignatureArt.Bake(width1 + 24, 42);
        for (int x = 0; x < fells1.Width; x++)
        {
            // Ridge row from two sines, roughly between 19 and 31. Where it rises above row 25,
            // the snow cap d is 2 or 3 rows deep; elsewhere it is 0 or 1.
            int m = 25 + (int)(4 * Mathf.Sin(x * 0.04f + 1) + 2 * Mathf.Sin(x * 0.13f));
            int d = m < 25 ? 2 + (SpeedFx.Hash(x / 3, 3) > 0.5f ? 1 : 0)
                : SpeedFx.Hash(x / 4, 4) > 0.6f ? 1 : 0;
            for (int y = m; y < 42; y++)
            {
                Color c = y < m + d ? Dusting : ((y - m) % 5 == 3 && SpeedFx.Hash(x / 6, y) > 0.78f ? Scar : FellMid);
                fells1.Put(x, y, c);
            }
        }
        _fells1 = fells1.Texture();

        // First pave: from Fell1 to the floor, with the horizon at row 27, the unit-scale row 8
        // above the floor, the vanishing point at mid-width, 9 bands and seed 41.
        _pave1 = MakePave(Fell1, fall1, 27, fall1 - 8, width1 / 2f, 9, 41);

        // Beat 2.
        var sky = new SignatureArt.Bake(_width2, o2.Y + FellFoot);
        // The sky only needs to reach the fell's foot. The fells, moor, pave and wall cover
        // everything lower.
        sky.Gradient(0, o2.Y + FellFoot, SkyClear);
        _sky2 = sky.Texture();
        _cloud2 = CloudArt();

        // The fell, far then near.
        var ridge = new SignatureArt.Bake(FellPeriod, o2.Y + FellFoot + 2);
        // The strip holds two ridges. The near one is drawn over the far one for every row from
        // the near ridge line down.
        for (int x = 0; x < FellPeriod; x++)
        {
            // The divisor is FellPeriod, so every sine term completes whole cycles and the
            // strip wraps without a seam.
            float a = x / (float)FellPeriod * Mathf.Tau;
            // far and near are the ridge rows for this column. Larger sine sums lift the ridge,
            // because rows count downward.
            int far = o2.Y + 52 - (int)(10 * Mathf.Sin(a + 0.6f) + 5 * Mathf.Sin(a * 3 + 1) + 2 * Mathf.Sin(a * 7));
            int near = o2.Y + 66 - (int)(6 * Mathf.Sin(a * 2 + 2) + 3 * Mathf.Sin(a * 5));
            // Snow caps appear only where a ridge rises past a threshold: 2 or 3 rows on the far
            // fell, 1 or 2 on the near one.
            int mf = far < o2.Y + 48 ? 2 + (SpeedFx.Hash(x / 3, 6) > 0.5f ? 1 : 0) : 0;
            int mn = near < o2.Y + 62 ? 1 + (SpeedFx.Hash(x / 3, 5) > 0.5f ? 1 : 0) : 0;
            for (int y = far; y < ridge.Height; y++)
            {
                // hitF marks a pixel of the near fell. The far fell's colour is kept only above
                // the near ridge.
                bool hitF = y >= near;
                Color c = hitF ? FellMid : FellFar;
                // Snow caps come first. After them, sparse scar lines appear every fifth row on
                // the near fell and every seventh on the far fell.
                if (!hitF && y < far + mf || hitF && y < near + mn)
                    c = hitF ? Dusting : SignatureArt.Mix(Dusting, FellFar, 0.25f);
                else if (hitF && (y - near) % 5 == 3 && SpeedFx.Hash(x / 6, y) > 0.8f)
                    c = Scar;
                else if (!hitF && (y - far) % 7 == 5 && SpeedFx.Hash(x / 8, y) > 0.82f)
                    c = SignatureArt.Mix(FellFar, Scar, 0.5f);
                ridge.Put(x, y, c);
            }
        }
        _fells2 = ridge.Texture();

        // The moor below the fell, with a thorn bush and three sheep.
        var moor = new SignatureArt.Bake(MoorPeriod, 20);
        // The moor's top follows a gentle sine between rows 1 and 4. Nothing is drawn above it, so
        // the fells show through.
        for (int y = 0; y < moor.Height; y++)
            for (int x = 0; x < MoorPeriod; x++)
            {
                // Per-column edge row, recomputed for every row because the loops run row by row.
                int edge = 3 + (int)(1.5f * Mathf.Sin(x * 0.09f));
                if (y < edge)
                    continue;
                float g = SpeedFx.Hash(x, y + 17);
                Color c = g > 0.85f ? MoorLit : g < 0.2f ? MoorDark : Moor;
                // Most columns get a pale dusting on the edge row itself.
                if (y == edge && SpeedFx.Hash(x / 3, 9) > 0.4f)
                    c = Dusting;
                moor.Put(x, y, c);
            }
        // Thorn bush at column 150 with its base on row 11. The trunk is nine rows of two-texel
        // pairs that step right one column every three rows as it climbs.
        int bush = 150, top = 11;
        for (int s = 0; s < 9; s++)
        {
            moor.Put(bush + s / 3, top - s, Thorn);
            moor.Put(bush + 1 + s / 3, top - s, Thorn);
        }
        // Two overlapping leaf ovals form the crown, with pale flecks every third column along its
        // top.
        moor.Oval(bush - 2, top - 15, bush + 16, top - 7, ThornLeaf);
        moor.Oval(bush + 6, top - 13, bush + 22, top - 8, ThornLeaf);
        for (int x = bush; x < bush + 20; x += 3)
            moor.Put(x, top - 15 + x % 2, Dusting);
        // Three sheep, each a wool oval with a three-texel dark face on its right and two dark
        // feet below.
        foreach (var (x0, y0) in new[] { (Fell1, 9), (58, 11), (206, 8) })
        {
            int sx = x0, st = y0;
            moor.Oval(sx - 3, st - 2, sx + 3, st + 1, Sheep);
            moor.Put(sx + 4, st - 1, SheepFace);
            moor.Put(sx + 4, st, SheepFace);
            moor.Put(sx + 5, st, SheepFace);
            moor.Put(sx - 2, st + 2, SheepFace);
            moor.Put(sx + 2, st + 2, SheepFace);
        }
        _moor2 = moor.Texture();

        _wall2 = WallArt(false);
        _wallSun2 = WallArt(true);
        // Second pave: from the wall's foot to the canvas bottom, with the horizon at o2.Y + 64,
        // the unit-scale row on the lane, the vanishing point at the layout's centre, 11 bands and
        // seed 43.
        _pave2 = MakePave(o2.Y + WallFoot, _height2, o2.Y + 64, o2.Y + Lane, o2.X + Layout.X / 2f, 11, 43);
    }

    /// <summary>
    /// Builds the storm cloud for the stage beat. A flat slab with a ragged lower edge sits under
    /// nine puffs of rising then falling size, plus two higher puffs. Lit and paler ovals offset
    /// toward each puff's upper left shade it.
    /// </summary>
    private static ImageTexture CloudArt()
    {
        // The fixed seed 9 makes the cloud come out the same on every bake.
        var b = new SignatureArt.Bake(180, 54);
        var rnd = new Random(9);
        // Base slab: rows 32 to 46, darker on its last rows. Row 44 onward is kept only in some
        // columns, which makes the lower edge ragged.
        for (int y = 32; y < 47; y++)
            for (int x = 10; x < 170; x++)
                if (y < 44 || SpeedFx.Hash(x / 2, 3) > 0.25f)
                    b.Put(x, y, y >= 43 ? CloudDark : Cloud);
        var puffs = new List<(int X, int Y, int R)>();
        // Base radii of the nine puffs. Each gets up to two extra pixels, and they are placed 19
        // px apart with small random shifts.
        int[] rs = [7, 10, 13, 17, 19, 16, 12, 9, 7];
        for (int i = 0; i < rs.Length; i++)
        {
            int r = rs[i] + rnd.Next(3);
            puffs.Add((14 + i * 19 + rnd.Next(5), 42 - (int)(r * 0.9f) - rnd.Next(3), r));
        }
        // Two fixed puffs heaped on top give the cloud its crown.
        puffs.Add((86, 14, 11));
        puffs.Add((104, 20, 9));
        foreach (var (px, py, r) in puffs)
            b.Oval(px - r, py - r, px + r, py + r, Cloud);
        // Every puff is drawn before any highlight, so no highlight is covered by a later puff.
        foreach (var (px, py, r) in puffs)                      // the sunlit tops
            b.Oval(px - r + 2, py - r + 1, px + r / 3, py - r / 4, CloudLit);
        foreach (var (px, py, r) in puffs)                      // and where they gather
            b.Oval(px - r + 4, py - r + 2, px - r / 3, py - r / 2,
                SignatureArt.Mix(CloudLit, Colors.White, 0.3f));
        return b.Texture();
    }

    /// <summary>
    /// Builds one tile of the wall: a dark backing, three courses of stones, and a coping along the
    /// top rows.
    /// </summary>
    private static ImageTexture WallArt(bool sun)
    {
        int rows = 12;
        var b = new SignatureArt.Bake(WallPeriod, rows);
        // The fixed seed makes both variants draw the same random sequence. The sunlit tile
        // therefore has the same stones as the plain one, changing only tones.
        var rnd = new Random(11);
        Color stone = sun ? SignatureArt.Mix(StoneLit, SunGlow, 0.2f) : Stone;
        Color lit = sun ? SignatureArt.Mix(StoneLit, Colors.White, 0.4f) : StoneLit;
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < WallPeriod; x++)
                b.Put(x, y, StoneDark);
        // Courses sit on rows 3, 6 and 9, two rows tall each. Stones are 3 to 6 columns long, and
        // the last column is left dark as a joint. The third course is mixed toward the dark tone
        // instead of the lit one.
        for (int course = 0; course < 3; course++)
        {
            int cy = 3 + course * 3;
            // Each course starts 1 to 4 columns left of 0. PosMod wraps stones that start before
            // column 0 or run past the end back into the tile.
            int start = rnd.Next(4) - 4;
            while (start < WallPeriod)
            {
                int len = 3 + rnd.Next(4);
                Color c = SignatureArt.Mix(stone, course == 2 ? StoneDark : lit,
                    (float)rnd.NextDouble() * 0.35f);
                // A stone's top row is lightened toward the lit tone to give it an edge.
                for (int y = cy; y < cy + 2 && y < rows; y++)
                    for (int x = 0; x < len - 1; x++)
                        b.Put(Mathf.PosMod(start + x, WallPeriod), y,
                            y == cy ? SignatureArt.Mix(c, lit, 0.45f) : c);
                start += len;
            }
        }
        // Coping across rows 0 to 2, worked in column pairs. Some pairs get a hail texel on row 1
        // or a lit texel on row 0, chosen by hash.
        for (int x = 0; x < WallPeriod; x += 2)
        {
            b.Put(x, 1, SignatureArt.Mix(stone, lit, 0.3f));
            b.Put(x, 2, stone);
            b.Put(x + 1, 2, StoneDark);
            if (SpeedFx.Hash(x, 8) > 0.5f) b.Put(x, 1, Hail);
            if (SpeedFx.Hash(x, 9) > 0.55f) b.Put(x, 0, SignatureArt.Mix(stone, lit, 0.3f));
        }
        return b.Texture();
    }

    // A rival's silhouette, drawn twice: once offset in the rim colour, then
    // in its own colour on top.
    private static void DrawRival(PixelPen pen, Vector2 mid, float s, int step, float spin,
        Color rim, bool flail = false, bool dizzy = false)
    {
        // Maps a point in the rival's own frame to the screen: rotated by spin, then scaled by s
        // about mid.
        Vector2 R(float x, float y) => mid + new Vector2(x, y).Rotated(spin) * s;
        foreach (var (shift, c) in new[] { (new Vector2(1, -1), rim), (Vector2.Zero, Rival) })
        {
            // The rim pass adds its (1, -1) offset after rotation, so the rim shows on the upper
            // right whatever the spin.
            Vector2 P(float x, float y) => (R(x, y) + shift).Floor();
            Color Rgb = c;
            int w = Math.Max(1, (int)(3 * s));
            foreach (float side in new[] { -1f, 1f })           // legs
            {
                // The two legs take opposite phases of the step count. Each step, the forward leg
                // becomes the back one.
                bool swap = (step + (side > 0 ? 1 : 0)) % 2 == 0;
                Vector2 knee, foot;
                if (flail)
                {
                    knee = new Vector2(side * 4 + (swap ? 3 : -3), 14);
                    foot = new Vector2(side * 6 + (swap ? 5 : -5), 20);
                }
                else
                {
                    knee = new Vector2(side * 2 + (swap ? 4 : -3), 12);
                    foot = new Vector2(side * 2 + (swap ? 6 : -4), 18);
                }
                pen.Line(P(side * 2, 8), P(knee.X, knee.Y), Rgb, w);
                pen.Line(P(knee.X, knee.Y), P(foot.X, foot.Y), Rgb, w);
                pen.Oval(P(foot.X + 1, foot.Y + 1), new Vector2(3, 1.5f) * s, Rgb);
            }
            // Arms are raised when flailing. Otherwise they swing in opposite directions with the
            // step parity.
            pen.Line(P(-3, -2), P(flail ? -9 : -8, flail ? -12 : 4 + step % 2 * 2), Rgb, w); // arms
            pen.Line(P(3, -2), P(flail ? 9 : 8, flail ? -12 : 3 - step % 2 * 2), Rgb, w);
            pen.Blob([(P(0, 0), new Vector2(7, 8) * s), (P(1, 6), new Vector2(6, 5) * s)], Rgb);
            // The head, with a snout and a small triangular crest behind it.
            Vector2 head = P(3, -11);
            pen.Disc(head, 6 * s, Rgb);
            pen.Oval(head + (new Vector2(6, 1).Rotated(spin) * s).Floor(), new Vector2(3.5f, 2.5f) * s, Rgb);
            pen.Polygon(
            [
                head + new Vector2(-4, -3).Rotated(spin) * s,
                head + new Vector2(-6, -11).Rotated(spin) * s,
                head + new Vector2(0, -5).Rotated(spin) * s,
            ], Rgb);
        }
        // The eye is drawn once, after both passes, so the rim never covers it. It is an X when
        // dizzy or flailing, otherwise a dot.
        Vector2 eye = R(7, -12).Floor();
        if (dizzy || flail)
        {
            pen.Line(eye + new Vector2(-1, -1), eye + new Vector2(1, 1), Colors.White);
            pen.Line(eye + new Vector2(-1, 1), eye + new Vector2(1, -1), Colors.White);
        }
        else
            pen.Dot(eye, Colors.White);
    }

    // Rings of dots thrown off the upper edge of the shell after a strike.
    private void DrawRinging(PixelPen pen, int frame, Vector2 at, float since, float reach)
    {
        // Active for 0.42 s after the strike. Three rings start CloseFrom seconds apart, each
        // lasting 0.3 s and fading as it spreads.
        if (since < 0 || since > 0.42f)
            return;
        Rect2 bounds = Sprite.Bounds(frame);
        float lowest = bounds.Position.Y + bounds.Size.Y * 0.62f;
        for (int ring = 0; ring < 3; ring++)
        {
            // t is this ring's own progress from 0 to 1. Rings outside that span are skipped.
            float t = (since - ring * CloseFrom) / 0.3f;
            if (t < 0 || t >= 1)
                continue;
            // Distance from the edge: 1.5 px at the start, eased out to 1.5 + reach at the end.
            float d = 1.5f + reach * SignatureArt.EaseOut(t);
            Color c = ring == 0 ? _shellGleam : _shellLit;
            c.A = 1 - t;
            int n = 0;
            // Uses edge points in the upper 62% of the bounds whose offset vector does not point
            // strongly downward. Every other such point is skipped to thin the ring.
            foreach (var (p, normal) in EdgeOf(frame))
                if (p.Y <= lowest && normal.Y <= 0.5f && ++n % 2 != 0)
                    pen.Dot((at + (Vector2)p + normal * d).Floor(), c);
        }
    }

    // The gleam: a fine diagonal that rakes across the top of the shell.
    private void DrawGleam(CanvasItem c, int frame, Vector2 at, float g)
    {
        // g is the sweep's progress. Nothing is drawn at or outside 0 and 1.
        if (g <= 0 || g >= 1)
            return;
        Rect2 bounds = Sprite.Bounds(frame);
        // The band's top-row x travels from 12 px left of the bounds to 12 px past the right edge
        // as g goes from 0 to 1.
        float edge = bounds.Position.X - 12 + (bounds.Size.X + 24) * g;
        for (int y = (int)bounds.Position.Y; y < bounds.End.Y; y++)
        {
            // Each row down moves the band 0.6 px left, so the band slants.
            float x = edge - (y - bounds.Position.Y) * 0.6f;
            _gleam.DrawClipped(c, frame, at, Colors.White,
                new Rect2(at.X + Mathf.Round(x), at.Y + y, 4, 1));
            _gleam.DrawClipped(c, frame, at, new Color(1, 1, 1, 0.5f),
                new Rect2(at.X + Mathf.Round(x) + 6, at.Y + y, 1, 1));
        }
    }

    /// <summary>
    /// Close-beat road scroll in pixels: 11 per second.
    /// </summary>
    private static float CloseScroll(float t) => 11f * t;

    /// <summary>
    /// Draws the close beat back to front: skies, fells, pave, fossil and hail, then the rival, the
    /// jumping grains, the shadow and creature, the stones on the shell, and the strike, ringing,
    /// gleam and sparkle.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        int width = _v1.X + 2, fall = _v1.Y + 2;
        var pen = Pen(c);
        float shift = CloseScroll(t);

        // The clear sky fades in over 0.7 s from t = 0.25, reaching at most 60% over the showery
        // sky.
        float dry = SignatureArt.EaseBoth((t - 0.25f) / 0.7f);
        c.DrawTexture(_skyShower1, Vector2.Zero);
        c.DrawTexture(_skyClear1, Vector2.Zero, new Color(1, 1, 1, dry * 0.6f));
        // The fell runs at a fraction of the road's rate.
        c.DrawTexture(_fells1, new Vector2(-Mathf.Round(shift * 0.15f), 0));
        // The sun weight of 0 keeps the close pave in its plain tones.
        DrawPave(c, pen, _pave1, shift, 0, width);

        // A fossil spiral set into the pave.
        float ly = fall - 4;
        // The fossil sits 4 rows above the floor. Its size follows that row's scale, and its x is
        // projected, so it scrolls with the pave.
        float scale = _pave1.Scale(ly);
        var fossil = new Vector2(Mathf.Round(_pave1.Column(width * 0.24f, ly, shift)), ly);
        // Spiral of dots whose radius grows 0.6 px per radian. Vertical offsets are squashed to
        // 40% to lie flat on the pave. Dots on the half where sin is negative get a lit dot above.
        for (float a = 0; a < 15.079646f; a += 0.05f)
        {
            float r = (0.8f + a * 0.6f) * scale;
            var p = fossil + new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a) * 0.4f);
            pen.Dot(p.Floor(), Fossil);
            if (Mathf.Sin(a) < 0)
                pen.Dot((p + new Vector2(0, -1)).Floor(), FossilLit);
        }
        // From the second turn outward, radial ribs every 0.45 rad, each 3.5 scaled pixels long.
        for (float a = Mathf.Tau; a < 15.079646f; a += 0.45f)
        {
            float r = (0.8f + a * 0.6f) * scale;
            var inner = fossil + new Vector2((r - 3.5f * scale) * Mathf.Cos(a),
                (r - 3.5f * scale) * Mathf.Sin(a) * 0.4f);
            var outer = fossil + new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a) * 0.4f);
            pen.Line(inner.Floor(), outer.Floor(), Fossil);
        }

        // pour scales how many of the rain system's 60 drops are drawn, reaching 0 at HailFor.
        float pour = Math.Max(0, 1 - t / HailFor);
        if (pour > 0)
            new SignatureArt.Rain(60, new Rect2(0, -6, width + 12, fall + 6), 19,
                    new Vector2(-0.25f, 1), 150, 190, 1, 2, [Hail, HailShade])
                .Draw(pen, t, shift, (int)(60 * pour));

        // The creature's frame for this moment. The same frame feeds its bounds, column tops,
        // ringing and gleam, so they all match the drawn pose.
        int step = SignatureArt.Step(t, 10);
        var at = new Vector2(Mathf.Round(width * 0.58f), fall - 8);
        // Top-left for drawing the sprite. It centres the sprite on at.X and puts its lowest pixel
        // (_bottom) on at.Y.
        var feet = new Vector2(at.X - Mathf.Round(Sprite.Size.X / 2f), at.Y - _bottom);
        Rect2 figure = Sprite.Bounds(step);
        int[] tops = TopsOf(step);

        // The rival charges in, strikes the shell's back, and bounces off.
        float since = t - Slam;
        const float chargeProp = Charge2;
        int slamFrame = SignatureArt.Step(Slam, 10);
        // aimBack is the rival's x at impact. The shell's back is read on the strike row in the
        // frame shown at Slam, then 13 scaled pixels are subtracted so the rival's front meets it.
        float aimBack = feet.X + BackAt(slamFrame,
            (int)(at.Y - 24 * chargeProp - feet.Y)) - 13 * chargeProp;
        if (t >= Charge)
        {
            bool flail = false, dizzy = false;
            int ss = SignatureArt.Step(t, 14);
            Vector2 pos;
            float spin;
            // Approach: k runs from 0 to 1 over 0.22 s. The k² term makes the run speed up toward
            // impact. The body bobs a pixel with the step parity.
            if (t < Slam)
            {
                float k = (t - Charge) / 0.22f;
                pos = new Vector2(Mathf.Lerp(-24, aimBack, k * k * 0.4f + k * 0.6f),
                    at.Y - 18 * chargeProp - ss % 2);
                spin = 0.35f;
            }
            else if (since < Hold)
            {
                pos = new Vector2(aimBack - 1, at.Y - 18 * chargeProp);
                spin = 0.05f;
                flail = true;
            }
            else
            {
                // Rebound: x moves left at 95 px/s, slowed by 30u². The spin eases over 0.3 s to
                // its lying angle, and the height adds a hop of 88k(1-k) that peaks 22 px up at k
                // = 0.5.
                float u = since - Hold;
                float k = Math.Min(1, u / 0.3f);
                spin = Mathf.Lerp(0.05f, -1.5707964f, SignatureArt.EaseOut(k));
                float x = aimBack - 1 - 95 * u + 30 * u * u;
                float y = Mathf.Lerp(at.Y - 18 * chargeProp, at.Y - 8 * chargeProp, SignatureArt.EaseIn(k))
                    - 88 * k * (1 - k);
                pos = new Vector2(x, y);
                flail = k < 1;
                dizzy = k >= 1;
                // Once down, a little spray of hail kicked up beside it.
                if (k >= 1)
                    for (int i = 0; i < 5; i++)
                    {
                        // Once down, five hail bits loop along small arcs beside the rival, each
                        // phase-shifted by 0.2 and repeating every 0.25 s.
                        float e = Mathf.PosMod(u * 4 + i * 0.2f, 1);
                        pen.Dot(new Vector2(Mathf.Round(x + 8 * chargeProp + 6 * e + i * 2),
                            Mathf.Round(at.Y - 2 - 9 * e * (1 - e) * 4)), Hail);
                    }
            }
            DrawRival(pen, pos.Floor(), chargeProp, ss, spin, RimCool, flail, dizzy);
            // Spiky shells throw two fading blue sparks above the rival for 0.45 s after the
            // strike.
            if (_spiky && since >= 0 && since < 0.45f)
                for (int i = 0; i < 2; i++)
                {
                    float k = Mathf.PosMod(since * 3 + i * 0.5f, 1);
                    var spark = (pos + new Vector2(-4 + 6 * i, -19 * chargeProp - 6 * k)).Floor();
                    pen.Dot(spark, SignatureArt.Rgb(170, 220, 255) with { A = 1 - k }, 2);
                }
        }

        // The hail on the pave jumps with the impact, less the farther away.
        float shake = since >= 0 ? Mathf.Abs(Mathf.Sin(since * 22)) * Mathf.Exp(-since * 7) : 0;
        // Fourteen loose grains on the pave's nearest rows. Each bounces by the decaying shake
        // |sin(22s)|·e^(-7s), scaled down with distance from the shell and reaching zero 90 px
        // away. At 0.1 s the shake is about 0.81 × 0.50 = 0.40.
        for (int i = 0; i < 14; i++)
        {
            float gy = fall - 2 - i % 4 * 3;
            // Grains are projected, wrapped into a span 24 px wider than the view, and shifted
            // left 12, so they leave one side and re-enter the other off screen.
            float gx = Mathf.PosMod(_pave1.Column(i * 23 + 7, gy, shift), width + 24) - 12;
            float jump = Mathf.Round(shake * (4 + 3 * SpeedFx.Hash(i, 4)) *
                (1 - Math.Min(1, Mathf.Abs(gx - at.X) / 90)));
            pen.Dot(new Vector2(Mathf.Round(gx), gy - jump), i % 3 == 0 ? HailShade : Hail);
        }

        // A translucent dark oval under the shell, 45% of the frame's width across.
        pen.Oval(new Vector2(at.X, at.Y + 1), new Vector2(figure.Size.X * 0.45f, 2.5f),
            Gryke with { A = 0.35f });
        Sprite.Draw(c, step, feet);

        // Hailstones falling onto the shell and bouncing off it.
        for (int i = 0; i < 8; i++)
        {
            // Eight stones released 0.05 s apart. lands is chosen so each stone starts 170 ×
            // (lands − drop) = hitY + 6 rows above its target, 6 rows above the top edge, and
            // meets the shell top in that column at lands.
            float drop = 0.08f + i * 0.05f;
            int col = (int)(figure.Position.X + (0.1f + 0.6f * SpeedFx.Hash(i, 21)) * figure.Size.X);
            float hitY = feet.Y + tops[Math.Clamp(col, 0, tops.Length - 1)] - 1;
            float lands = drop + (hitY + 6) / 170;
            if (t < drop)
                continue;
            Vector2 stone;
            if (t < lands)
                stone = new Vector2(feet.X + col + 20 * (lands - t), hitY - 170 * (lands - t));
            else
            {
                float u = t - lands;
                // After impact a stone bounces left or right under gravity. It is dropped once
                // below the floor row, and flashes a sparkle at the hit point during the first
                // 0.05 s.
                float dir = SpeedFx.Hash(i, 22) > 0.5f ? 26 : -22;
                stone = new Vector2(feet.X + col + dir * u, hitY - 40 * u + 260 * u * u);
                if (stone.Y > at.Y)
                    continue;
                if (u < 0.05f)
                    pen.Sparkle(new Vector2(feet.X + col, hitY - 1).Floor(), 1, Colors.White, Hail);
            }
            pen.Dot(stone.Floor(), Hail);
        }

        // Three stones resting on the shell, thrown off by the strike.
        for (int i = 0; i < 3; i++)
        {
            // Three stones rest on the shell at 25%, 47% and 69% of its width. At the strike they
            // fly off with x speeds of -26, -8 and 10 px/s and are hidden once below the floor.
            int col = (int)(figure.Position.X + (0.25f + 0.22f * i) * figure.Size.X);
            var rest = new Vector2(feet.X + col, feet.Y + tops[Math.Clamp(col, 0, tops.Length - 1)] - 1);
            if (since < 0)
                pen.Dot(rest.Floor(), Hail);
            else
            {
                float dx = (i - 1) * 18 - 8;
                var flung = rest + new Vector2(dx * since, -60 * since + 300 * since * since);
                if (flung.Y < at.Y)
                    pen.Dot(flung.Floor(), Hail);
            }
        }

        // The strike flash sits where the rival meets the shell and fades out over 0.2 s.
        if (since >= 0 && since < 0.2f)
            StrikeSheet.Draw(c, 0, new Vector2(Mathf.Round(aimBack + 13 * chargeProp),
                    Mathf.Round(at.Y - 24 * chargeProp)), 48, false, 0, WallPeriod,
                new Color(1, 1, 1, 1 - since / 0.2f));
        DrawRinging(pen, step, feet, since, 10);
        DrawGleam(c, step, feet, (t - Gleam) / 0.22f);

        // The close sparkle runs for 0.2 s from Gleam + 0.2, at the shell top 45% across the
        // frame. It is larger for its first half.
        float with = (t - Gleam - 0.2f) / 0.2f;
        if (with > 0 && with < 1)
        {
            int n = (int)(figure.Position.X + figure.Size.X * 0.45f);
            var p = new Vector2(feet.X + n, feet.Y + tops[n] + 2);
            pen.Sparkle(p.Floor(), with < 0.5f ? 3 : 2, Colors.White, _shellGleam);
        }
    }

    /// <summary>
    /// The close view always reports the same cell vector, whatever t is.
    /// </summary>
    public override Vector2I CloseView(float t) => new Vector2I(1, 1);

    /// <summary>
    /// The camera stays at 0 until StageFrom, then moves at Pace pixels per second.
    /// </summary>
    private static float Cam(float t) => Pace * Math.Max(0, t - StageFrom);

    // Moving at the camera's pace, then thrown off to the right after the exit.
    private static float RacerX(float t)
    {
        // Before ExitFrom the racer keeps pace with the camera. After it she accelerates away: 0.1
        // s later she is 10 px further, 0.3 s later 90 px.
        float x = HomeX + Pace * Math.Max(0, t - StageFrom);
        return t <= ExitFrom ? x : x + 1000 * (t - ExitFrom) * (t - ExitFrom);
    }

    /// <summary>
    /// Eased 0-to-1 sun strength over the 0.4 s from SunOut.
    /// </summary>
    private static float Sunny(float t) => SignatureArt.EaseBoth((t - SunOut) / 0.4f);

    // The strike in beat 2 jolts the view.
    public override Vector2I StageView(float t) =>
        t - Slam2 is >= 0 and < 0.08f
            ? new Vector2I(Jolt(SignatureArt.Step(t, Pace) % 2 == 0 ? 1 : -1), 0)
            : Vector2I.Zero;

    /// <summary>
    /// Layers the stage back to front: sky, sun, cloud, fells, hail curtain, moor, the rival behind
    /// the wall, pave, wall, landing dust, sun shafts and glints, the first rival, the second rival
    /// in front, and finally the racer. The behind-wall rival is drawn before the wall so the wall
    /// hides it.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        int width = _width2, fall = _height2;
        var pen = Pen(c);
        float cam = Cam(t);
        float sun = Sunny(t);
        // Seconds into the stage beat. Unlike Cam it is not clamped, so it is negative before
        // StageFrom.
        float since = t - StageFrom;

        c.DrawTexture(_sky2, Vector2.Zero);
        // Fixed sun position. Its two glow discs grow more opaque as the sun strength rises.
        var at = new Vector2(_o2.X + 46, _o2.Y + 20);
        pen.Disc(at, 16, SunGlow with { A = 0.12f + 0.2f * sun });
        pen.Disc(at, 10, SunGlow with { A = 0.5f + 0.5f * sun });
        pen.Disc(at, 7, Sun);

        // The cloud drifts with the camera and slides away as the sun comes out.
        float cx = Mathf.Round(_o2.X + 22 + Pace * since +
            40 * SignatureArt.EaseIn((t - SunOut + 0.3f) / 1.4f));
        // The cloud's base sits 12 rows above the origin. The hail curtain begins 46 rows below
        // that.
        int cy = _o2.Y - 12;
        c.DrawTexture(_cloud2, new Vector2(cx, cy));
        // The fells scroll at 5% of the camera's rate, the moor at 30% and the wall at the full
        // rate, which gives the layers parallax.
        for (float x = -Mathf.PosMod(Mathf.Round(cam * 0.05f), FellPeriod); x < width; x += FellPeriod)
            c.DrawTexture(_fells2, new Vector2(x, 0));
        // The rain curtain fills the rows from under the cloud to just above the fell's foot.
        int y0 = cy + 46, y1 = _o2.Y + FellFoot - 2;
        // Each row is one translucent span. Its edges shift left lower down, the left edge wavers
        // with t, and the alpha fades from 0.4 toward 0.08.
        for (int y = y0; y < y1; y++)
        {
            float a = (y - y0) / (float)(y1 - y0);
            float x = cx + 16 + 3 * Mathf.Sin(y * 0.4f + t * 2f) - a * 10;
            float x1 = cx + 166 + 3 * Mathf.Sin(y * 0.3f + 1) - a * 14;
            pen.Box(new Rect2(Mathf.Round(x), y, Mathf.Round(x1 - x), 1),
                SignatureArt.Rgb(176, 184, 198) with { A = 0.4f * (1 - a * 0.8f) });
        }
        // The hail falling out of the cloud.
        for (int i = 0; i < 60; i++)
        {
            float span = y1 - y0;
            // Each streak starts at a hashed height and falls 60 px/s, wrapping within the
            // curtain. It drifts 0.3 px left per pixel fallen and fades lower down.
            float fallen = Mathf.PosMod(SpeedFx.Hash(i, 32) * span + t * 60, span);
            float x = cx + 18 + SpeedFx.Hash(i, 31) * 146 - fallen * 0.3f;
            var drop = new Vector2(Mathf.Round(x), Mathf.Round(y0 + fallen));
            pen.Line(drop, drop + new Vector2(-1, 2), Hail with { A = 0.7f * (1 - fallen / span * 0.6f) });
        }

        for (float x = -Mathf.PosMod(Mathf.Round(cam * 0.3f), MoorPeriod); x < width; x += MoorPeriod)
            c.DrawTexture(_moor2, new Vector2(x, _o2.Y + FellFoot - 4));

        // The second rival, while it is behind the wall, and its kicking legs
        // once it has landed there.
        var sheep = SecondRival(t, out bool behind);
        Color rim = SignatureArt.Mix(RimCool, RimWarm, sun);
        // Time since the landing at Slam2 + Hold + Flight, which LandX places behind the wall.
        // From then on, only the kicking legs are drawn there.
        float it = t - (Slam2 + 0.54f);
        // Before landing, the second rival is drawn here only while SecondRival reports it behind
        // the wall.
        if (it >= 0)
            DrawLegsUp(pen, new Vector2(Mathf.Round(_o2.X + LandX() - cam), _o2.Y + WallTop), t, rim);
        else if (sheep is { } back && behind)
            DrawRival(pen, back.Pos, back.S, back.Step, back.Spin, rim, back.Hit, back.Flail);

        // The pave scrolls with the camera and fades to its sunlit strips by the sun strength.
        DrawPave(c, pen, _pave2, cam, sun, width);

        // The wall over the pave: the strips tile; the glare lies on it.
        var glare = new Color(1, 1, 1, sun);
        // The wall tiles at the full camera rate, 2 rows above the wall top, with the sunlit tile
        // faded over it.
        for (float x = -Mathf.PosMod(Mathf.Round(cam), WallPeriod); x < width; x += WallPeriod)
        {
            c.DrawTexture(_wall2, new Vector2(x, _o2.Y + WallTop - 2));
            if (sun > 0)
                c.DrawTexture(_wallSun2, new Vector2(x, _o2.Y + WallTop - 2), glare);
        }

        // The dust of the landing behind the wall.
        if (it >= 0 && it < 0.35f)
        {
            // Dust from the landing, drawn for 0.35 s: nine bits fanned about straight up, flying
            // out at twice their radius per second and pulled down by 60e². Only bits above the
            // wall top are drawn, so the wall hides the rest.
            float sx = _o2.X + LandX() - cam;
            for (int i = 0; i < 9; i++)
            {
                float a = -1.5707964f + (i - 4) * 0.3f;
                float r = 14f + 8 * SpeedFx.Hash(i, 12);
                float e = it;
                var p = new Vector2(sx + Mathf.Cos(a) * r * e * 2, _o2.Y + WallTop + Mathf.Sin(a) * r * e * 2 + 60 * e * e);
                if (p.Y < _o2.Y + WallTop)
                    pen.Dot(p.Floor(), i % 3 == 0 ? StoneLit : Hail);
            }
        }

        // Sun shafts from the sun, and glints on the pave.
        if (sun > 0)
        {
            // Five thin triangles fan out 240 px from the sun. Every other one is dimmer.
            for (int i = 0; i < 5; i++)
            {
                float a = 0.62f + i * 0.2f, b = 0.05f + 0.02f * (i % 2);
                var p1 = at + new Vector2(Mathf.Cos(a - b), Mathf.Sin(a - b)) * 240;
                var p2 = at + new Vector2(Mathf.Cos(a + b), Mathf.Sin(a + b)) * 240;
                pen.Polygon([at, p1, p2], SunGlow with { A = 0.13f * sun * (i % 2 == 0 ? 1 : 0.6f) });
            }
            // Of 26 glint spots on the pave, only those whose index plus the step count is a
            // multiple of 4 show, so they twinkle in turns. One in eight steps a spot is drawn
            // larger.
            for (int i = 0; i < 26; i++)
            {
                if ((SignatureArt.Step(t, 10) + i) % 4 != 0)
                    continue;
                float y = _o2.Y + WallFoot + 3 + SpeedFx.Hash(i, 42) * (fall - _o2.Y - WallFoot - 6);
                // A glint's world x, up to 600, is projected at its row and wrapped into the view.
                float x = Mathf.PosMod(_pave2.Column(SpeedFx.Hash(i, 41) * 600, y, cam), width);
                var p = new Vector2(Mathf.Round(x), Mathf.Round(y));
                int size = (SignatureArt.Step(t, 10) + i) % 8 == 0 ? 2 : 1;
                pen.Sparkle(p.Floor(), size, Colors.White with { A = sun }, Hail);
            }
        }

        // The first rival, still dizzy from beat 1, stumbling on the lane.
        float kt = Math.Min(since, 0.18f);
        // The first rival slides along the lane until 0.18 s into the stage. At that point along =
        // 36 − 10.8 + 5.184 ≈ 30.4, and it stays there.
        float along = 36 - 60 * kt + 160 * kt * kt;
        var racer = new Vector2(Mathf.Round(_o2.X + along - cam), _o2.Y + Lane - 9);
        DrawRival(pen, racer, 1.15f, SignatureArt.Step(t, 8), -1.5707964f, rim, flail: since < 0.18f,
            dizzy: since >= 0.18f);
        // Once it settles, a cycle of three status frames, from index 6, plays beside it.
        if (since >= 0.18f)
            StatusSheet.Draw(c, 6 + SignatureArt.Step(t, 8) % 3, (racer + new Vector2(-14, -8)).Floor(), 48,
                    false, 0, WallPeriod);

        // The second rival in front of the wall, with sparks off the spikes
        // right after the strike.
        if (sheep is { } front && !behind && it < 0)
        {
            // Drawn only before landing and while not behind the wall, so the rival appears in
            // exactly one of the two places.
            DrawRival(pen, front.Pos, front.S, front.Step, front.Spin, rim, front.Hit, front.Flail);
            // Spiky shells throw two fading sparks above the rival for 0.4 s after Slam2.
            if (_spiky && t >= Slam2 && t < Slam2 + 0.4f)
                for (int i = 0; i < 2; i++)
                {
                    float sparkT = Mathf.PosMod((t - Slam2) * 3 + i * 0.5f, 1);
                    var p = (front.Pos + new Vector2(-4 + 5 * i, -22 - 5 * sparkT))
                        .Floor();
                    pen.Dot(p, SignatureArt.Rgb(170, 220, 255) with { A = 1 - sparkT });
                }
        }

        // The racer is drawn last, over both rivals.
        DrawRacer(c, pen, t, cam, sun);
    }

    // Face down behind the wall: the legs up, kicking.
    private static void DrawLegsUp(PixelPen pen, Vector2 top, float t, Color rim)
    {
        // Alternates which leg is bent up each step, so the legs kick in turn.
        int p = SignatureArt.Step(t, 7) % 2;
        foreach (var (shift, c) in new[] { (new Vector2(1, -1), rim), (Vector2.Zero, Rival) })
        {
            foreach (float side in new[] { -1f, 1f })
            {
                // Both legs hang from the hip points just below top, with the rim pass offset up
                // and right as in DrawRival.
                Vector2 hip = top + new Vector2(side * 2, 3) + shift;
                Vector2 knee = hip + new Vector2(side * 3 + (p == (side > 0 ? 1 : 0) ? 2 : -1), -6);
                Vector2 foot = knee + new Vector2(side * 2 + (p == (side > 0 ? 1 : 0) ? -1 : 1), -5);
                pen.Line(hip.Floor(), knee.Floor(), c, 3);
                pen.Line(knee.Floor(), foot.Floor(), c, 3);
                pen.Oval((foot + new Vector2(side * 2, -1)).Floor(), new Vector2(3, 1.6f), c);
            }
        }
    }

    // Where the second rival lands behind the wall.
    private float LandX() => RacerX(Slam2) - 58;

    /// <summary>
    /// Returns the second rival's screen pose for time t, or null before Charge2. behind tells the
    /// caller whether to draw it before the wall. Positions are worked in world x and converted by
    /// subtracting the camera.
    /// </summary>
    private (Vector2 Pos, float S, int Step, float Spin, bool Hit, bool Flail)?
        SecondRival(float t, out bool behind)
    {
        // behind stays false for every branch except the later part of the flight and the landed
        // pose.
        behind = false;
        // Null makes PaintStage draw neither rival variant.
        if (t < Charge2) return null;
        var o = _o2;
        float cam = Cam(t);
        const float s = 1.15f;
        int ss = SignatureArt.Step(t, 14);
        int slamFrame = SignatureArt.Step(Slam2, 10);
        // The strike point is fixed from the racer's pose at Slam2, not at t, so the whole charge
        // heads for one spot.
        var feet = new Vector2(o.X + RacerX(Slam2) - Cam(Slam2), o.Y + Lane);
        var at = new Vector2(feet.X - Mathf.Round(Sprite.Size.X / 2f), feet.Y - _bottom);
        // Strike row relative to the sprite's top-left. BackAt needs it in sprite rows.
        int y = (int)(o.Y + RivalLane - 24 * s - at.Y);
        // Converts the shell's back from screen to world x by removing o.X and adding the camera
        // offset at Slam2.
        float aimBack = at.X + BackAt(slamFrame, y) - 13 * s - o.X + Cam(Slam2);
        float line = o.Y + RivalLane - 18 * s;
        // The charge.
        if (t < Slam2)
        {
            // Runs in at 200 px/s and arrives exactly at Slam2. At Charge2 it is 70 px short.
            float x = aimBack - (Slam2 - t) * 200;
            return (new Vector2(Mathf.Round(o.X + x - cam), line - ss % 2), s, ss, 0.35f, false, false);
        }

        // The strike, held for a moment.
        if (t < Slam2 + Hold)
            return (new Vector2(Mathf.Round(o.X + aimBack - 1 - cam), line), s, ss, 0.05f, true, false);

        // Thrown over the wall, tumbling.
        float shape = (t - Slam2 - Hold) / Flight;
        // shape is the flight's 0-to-1 progress. Past 1 the rival has landed.
        if (shape < 1)
        {
            // x moves linearly from the strike point to LandX.
            float x = Mathf.Lerp(aimBack - 1, LandX(), shape);
            // Height goes from the lane to 12 rows below the wall top, lifted by 280·shape·(1 −
            // shape), which peaks 70 px up halfway.
            float py = Mathf.Lerp(line, o.Y + WallTop + 12, shape) - 280 * shape * (1 - shape);
            // It is counted behind the wall only after the midpoint, so the wall covers it as it
            // falls.
            behind = shape > 0.5f;
            return (new Vector2(Mathf.Round(o.X + x - cam), Mathf.Round(py)), s,
                ss, -9.424778f * SignatureArt.EaseOut(shape), true, false);
        }
        // On the ground behind the wall.
        behind = true;
        // Landed pose: upside down on the ground behind the wall.
        return (new Vector2(Mathf.Round(o.X + LandX() - cam), o.Y + WallTop + 12), s,
            SignatureArt.Step(t, 7), Mathf.Pi, true, false);
    }

    /// <summary>
    /// Draws the racer at her camera-relative spot, with her shadow, the strike flash, ringing and
    /// gleam, the sparkles after the gleam, and steam once the sun is out.
    /// </summary>
    private void DrawRacer(CanvasItem c, PixelPen pen, float t, float cam, float sun)
    {
        var o = _o2;
        int step = SignatureArt.Step(t, 10);
        var feet = new Vector2(Mathf.Round(o.X + RacerX(t) - cam), o.Y + Lane);
        var at = new Vector2(feet.X - Mathf.Round(Sprite.Size.X / 2f), feet.Y - _bottom);
        Rect2 figure = Sprite.Bounds(step);

        // Her own shadow, shifted and darker as the sun comes out.
        var shadow = new Vector2(feet.X + 4 * sun, feet.Y + 1);
        // At full sun the shadow sits 4 px right, is 3 px wider and darker.
        pen.Oval(shadow, new Vector2(figure.Size.X * 0.45f + 3 * sun, 2),
            Gryke with { A = 0.3f + 0.15f * sun });
        Sprite.Draw(c, step, at);
        // Time since the second strike. It drives the flash, the ringing and the timing below.
        float since = t - Slam2;
        // The strike flash sits on the shell's back at the strike row and fades over 0.16 s.
        if (since is >= 0 and < 0.16f)
            StrikeSheet.Draw(c, 0,
                new Vector2(at.X + BackAt(step, (int)(o.Y + RivalLane - 27.6f - at.Y)),
                    o.Y + RivalLane - 28).Floor(),
                48, false, 0, WallPeriod, new Color(1, 1, 1, 1 - since / 0.16f));
        // Ringing as in the close beat, but reaching 6 px instead of 10.
        DrawRinging(pen, step, at, since, 6);
        // The stage gleam sweeps for 0.3 s from Gleam2.
        DrawGleam(c, step, at, (t - Gleam2) / 0.3f);

        // Column tops for the shown frame, used to place the sparkle and the steam on the shell's
        // surface.
        int[] tops = TopsOf(step);

        // After the gleam, a sparkle on each spike in turn, or on the top of
        // a smooth shell.
        float shatter = t - Gleam2 - 0.3f;
        // The sparkles run for 0.6 s after the gleam ends.
        if (shatter is > 0 and < 0.6f)
        {
            // Spiky shells light each tip in turn, 0.1 s apart, each for 0.18 s, larger in the
            // first half of its life.
            if (_spiky)
            {
                var tips = TipsOf(step);
                for (int i = 0; i < tips.Count; i++)
                {
                    float k = (shatter - i * 0.1f) / 0.18f;
                    if (k is > 0 and < 1)
                        pen.Sparkle((at + (Vector2)tips[i]).Floor(), k < 0.5f ? 2 : 1,
                            Colors.White, _shellGleam);
                }
            }
            else if (shatter < 0.25f)
            {
                // A smooth shell gets a single sparkle 40% across its top for 0.25 s, larger for
                // the first 0.12 s.
                int n = (int)(figure.Position.X + figure.Size.X * 0.4f);
                pen.Sparkle(new Vector2(at.X + n, at.Y + tops[n] + 1).Floor(),
                    shatter < 0.12f ? 2 : 1, Colors.White, _shellGleam);
            }
        }

        // Steam rising off her shell in the sun.
        if (sun > 0)
            for (int i = 0; i < 7; i++)
            {
                // Seven puffs, each looping every 1/0.9 s and staggered by i/7. Each rises 16 px
                // and drifts 5 px right while fading, and grows to 2 px in the second half of its
                // loop.
                float k = Mathf.PosMod(t * 0.9f + i / 7f, 1);
                int n = (int)(figure.Position.X +
                    (0.15f + 0.6f * SpeedFx.Hash(i, 51)) * figure.Size.X);
                // Each puff starts 2 rows above the shell top in a hashed column between 15% and
                // 75% of the frame's width, and wavers sideways by a sine.
                var p = new Vector2(at.X + n + 5 * k + Mathf.Sin(k * 9 + i) * 1.5f,
                    at.Y + tops[n] - 2 - 16 * k);
                pen.Dot(p.Floor(), Steam with { A = 0.5f * sun * (1 - k) }, k < 0.5f ? 1 : 2);
            }
    }

}
