/*
 * Draws a two-part cutaway for one species: a close shot of the fish in a pool and a wide shot of
 * its long arc over a road. Bake builds three textures once: the close background, a wide sky
 * baked with extra rows for tilting, and the wide land. PaintClose and PaintStage then draw the
 * moving parts over those textures each frame. Bake must run before either paint method, because
 * both read the textures and sizes it stores. Leap gives the arc that Tilt, the droplet trail, the
 * split cloud and the flying fish all share, so the wide view tilts up in step with the fish.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The Magikarp's Splash cutaway: a close-up of the fish flopping in a pool until it launches
/// straight up, then a wide shot of its long arc over the road and its landing in a puddle.</summary>
public sealed class SplashOfDestinyScene : CutawayScene
{
    /// <summary>
    /// Phase bounds on the shared time axis: flopping until Splash1, the big hop and the flicked
    /// scale until Plink, a pause, a crouch from Coil, takeoff at Launch, and touchdown in the wide
    /// shot at Land. Elsewhere several of these constants are also used as plain numbers, such as
    /// Coil as a 0.70 threshold.
    /// </summary>
    private const float Splash1 = 0.34f, Plink = 0.60f, Coil = 0.70f, Launch = 0.76f, Land = 2.42f;
    /// <summary>
    /// Rows and a cap in the wide layout, measured from _o2.Y. TiltMax is the largest upward tilt,
    /// in pixels, that Tilt can return.
    /// </summary>
    private const int Road = 116, Horizon = 92, Summit = 22, TiltMax = 112;
    /// <summary>
    /// Leap runs x from FromX to ToX. Rise is the peak height of its parabola above the end row.
    /// </summary>
    private const float FromX = 40f, ToX = 236f, Rise = 152f;
    /// <summary>
    /// The sky moves at 0.4 of the tilt. The same 0.4 is also used as a lifetime, an alpha and a
    /// threshold in both paint methods.
    /// </summary>
    private const float SkyParallax = 0.4f;

    /// <summary>
    /// Start x and speed for each of the two racers; PaintStage moves each from StageFrom onward.
    /// </summary>
    private static readonly (float X, float Speed)[] Rivals = { (86f, 46f), (122f, 50f) };
    /// <summary>
    /// A shared sheet; Load declines the cutaway when its Sheet is null.
    /// </summary>
    private static readonly MoveSheet Water = new("PRAS-Water");
    /// <summary>
    /// Sky colours from top to bottom, used by Gradient and sampled again by Rainbow to blend its
    /// bands.
    /// </summary>
    private static readonly Color[] Sky =
    {
        SignatureArt.Rgb(64, 124, 206), SignatureArt.Rgb(96, 156, 226),
        SignatureArt.Rgb(140, 190, 238), SignatureArt.Rgb(196, 226, 246),
    };
    /// <summary>
    /// Rainbow colours from the inner edge outward; Rainbow picks one by the band index.
    /// </summary>
    private static readonly Color[] Bow =
    {
        SignatureArt.Rgb(236, 92, 84), SignatureArt.Rgb(246, 160, 72), SignatureArt.Rgb(250, 226, 96),
        SignatureArt.Rgb(120, 206, 110), SignatureArt.Rgb(92, 150, 236), SignatureArt.Rgb(150, 110, 210),
    };
    private static readonly Color Cloud = SignatureArt.Rgb(246, 248, 252);
    private static readonly Color CloudShade = SignatureArt.Rgb(200, 212, 232);
    private static readonly Color RainCloud = SignatureArt.Rgb(150, 160, 186);
    private static readonly Color FarHill = SignatureArt.Rgb(120, 172, 150);
    private static readonly Color FarHillLit = SignatureArt.Rgb(150, 196, 164);
    private static readonly Color Hill = SignatureArt.Rgb(80, 156, 76);
    private static readonly Color HillDark = SignatureArt.Rgb(52, 116, 64);
    private static readonly Color HillLit = SignatureArt.Rgb(130, 196, 96);
    private static readonly Color Rock = SignatureArt.Rgb(118, 110, 140);
    private static readonly Color RockLit = SignatureArt.Rgb(164, 156, 182);
    private static readonly Color RockDark = SignatureArt.Rgb(80, 74, 104);
    private static readonly Color Pine = SignatureArt.Rgb(40, 90, 66);
    private static readonly Color Mud = SignatureArt.Rgb(124, 94, 70);
    private static readonly Color MudDark = SignatureArt.Rgb(92, 68, 54);
    private static readonly Color MudLit = SignatureArt.Rgb(158, 124, 92);
    private static readonly Color Stone = SignatureArt.Rgb(170, 160, 150);
    private static readonly Color Puddle = SignatureArt.Rgb(150, 198, 240);
    private static readonly Color PuddleDeep = SignatureArt.Rgb(110, 164, 222);
    private static readonly Color PuddleRim = SignatureArt.Rgb(76, 58, 48);
    private static readonly Color Glint = SignatureArt.Rgb(240, 250, 255);
    private static readonly Color Grass = SignatureArt.Rgb(58, 136, 58);
    private static readonly Color GrassLit = SignatureArt.Rgb(104, 182, 72);
    private static readonly Color GrassTip = SignatureArt.Rgb(160, 220, 110);
    private static readonly Color Wood = SignatureArt.Rgb(112, 82, 62);
    private static readonly Color WoodLit = SignatureArt.Rgb(150, 116, 86);
    private static readonly Color Spray = SignatureArt.Rgb(200, 232, 255);
    private static readonly Color Sweat = SignatureArt.Rgb(120, 190, 250);
    private static readonly Color Bird = SignatureArt.Rgb(60, 64, 90);
    private static readonly Color Shape = SignatureArt.Rgb(66, 74, 96);
    private static readonly Color ShapeRim = SignatureArt.Rgb(150, 170, 200);
    /// <summary>
    /// Spout is the frame of the water sheet drawn for the side jets and splash columns.
    /// </summary>
    private const int Spout = 41, RingNear = 0, RingFar = 1;

    /// <summary>
    /// Scale colours taken from the fish sprite in Load, used for the loose scale that flutters
    /// down after takeoff.
    /// </summary>
    private Color _scale, _scaleLit;
    private ImageTexture _back1, _sky2, _land2;
    /// <summary>
    /// _v1 sizes the close texture, which is two larger on each axis. _o2 is the origin that all
    /// wide-layout coordinates are offset by.
    /// </summary>
    private Vector2I _v1, _o2;
    /// <summary>
    /// Size of the wide land texture, and the number of extra sky rows baked above it so the tilt
    /// never exposes an edge.
    /// </summary>
    private int _width2, _height2, _skyExtra;

    protected override bool Load()
    {
        // Only a Magikarp gets this cutaway, and only if the water sheet is there.
        if (Species != "magikarp" || Water.Sheet is null) return false;
        // The sprite's most common colour is used for the body of the loose scale.
        _scale = Sprite.Commonest;
        // The lit side of the scale is the sprite's lightest colour moved 35% toward white.
        _scaleLit = SignatureArt.Mix(Sprite.Lightest, Colors.White, 0.35f);
        return true;
    }

    public override Color NameEdge => SignatureArt.Rgb(20, 70, 140);

    /// <summary>
    /// Sound and cry cues on the same time axis used for painting. Some third arguments reuse the
    /// phase constants as plain numbers (SkyParallax 0.4, Coil 0.70, Plink 0.60).
    /// </summary>
    public override CutawayCue[] Cues => new CutawayCue[]
    {
        CutawayCue.Sound(0.06f, "DUN_Dive", 0.45f), CutawayCue.Sound(Splash1, "DUN_Aqua_Tail", SkyParallax),
        CutawayCue.Sound(0.59f, "DUN_Miss", Coil), CutawayCue.Sound(0.73f, "DUN_Bounced", 0.9f),
        CutawayCue.Sound(Launch, "DUN_Surf", 0.75f), CutawayCue.Cry(0.81f, 0.9f),
        CutawayCue.Sound(1.08f, "DUN_Fly", Plink), CutawayCue.Sound(1.62f, "DUN_Tailwind", 0.45f),
        CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.50f), CutawayCue.Sound(2.41f, "DUN_Surf", 0.8f),
        CutawayCue.Sound(2.52f, "DUN_Bounced", Plink), CutawayCue.Sound(2.64f, "DUN_Speed_Up", 0.50f),
        CutawayCue.Sound(2.97f, "DUN_Bounced", 0.35f),
    };

    public override void Bake(Vector2I cells)
    {
        // These sizes are stored before baking because BakeClose, BakeStage and both paint methods
        // read them.
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The wide textures are four larger than the cells on each axis.
        _width2 = cells.X + 4; _height2 = cells.Y + 4;
        BakeClose();
        BakeStage();
    }

    /// <summary>
    /// Rows of the close shot as fractions of its height. For h = 100 this gives folds 44, cliff
    /// 53, pool 79 and half 10. For h = 30 the half-height of the pool is held at 4.
    /// </summary>
    private (int Folds, int Cliff, int Pool, int PoolHalf) CloseRows()
    {
        // h is derived the same way as in BakeClose and PaintClose, so the painted fish sits on
        // the baked pool.
        int h = _v1.Y + 2;
        return ((int)(h * 0.44f), (int)(h * 0.53f), (int)(h * 0.79f), Math.Max(4, (int)(h * 0.10f)));
    }

    /// <summary>
    /// Paints concentric bands only on rows above below, blending each band with a sky colour
    /// estimated for that row so the bow fades near the horizon.
    /// </summary>
    private static void Rainbow(SignatureArt.Bake b, float cx, float cy, float radius,
        int band, int below, Color[] sky, int skyTop, int skyBottom)
    {
        for (int y = 0; y < Math.Min(below, b.Height); y++)
        {
            for (int x = 0; x < b.Width; x++)
            {
                // r is the pixel's distance past the inner radius; each band is band pixels thick.
                float r = new Vector2(x + 0.5f - cx, y + 0.5f - cy).Length() - radius;
                // Pixels inside the inner radius or beyond the outermost band are left as they
                // were.
                if (r < 0 || r >= band * Bow.Length) continue;
                // t is the row's place between skyTop and skyBottom. With four sky colours and t =
                // 0.5, the two entries used are 1 and 2. At t = 1 both indices clamp to 3.
                float t = Mathf.Clamp((y - skyTop) / (float)Math.Max(1, skyBottom - skyTop), 0f, 1f);
                Color s = SignatureArt.Mix(sky[Math.Min(sky.Length - 1, (int)(t * (sky.Length - 1)))],
                    sky[Math.Min(sky.Length - 1, (int)(t * (sky.Length - 1)) + 1)], 0.5f);
                // The fade is 0 at row below and reaches 0.5 thirty rows above it.
                float fade = 0.5f * Mathf.Clamp((below - y) / 30f, 0f, 1f);
                // Rounding to quarters leaves only weights 0, 0.25 and 0.5; fade 0.3 becomes 0.25.
                // This gives stepped bands instead of a smooth blend.
                b.Put(x, y, SignatureArt.Mix(s, Bow[(int)(r / band)], Mathf.Round(fade * 4) / 4));
            }
        }
    }

    /// <summary>A line of domed hills from two sine waves, lit along the top edge.</summary>
    private static void Rolling(SignatureArt.Bake b, int foot, int rise, int down,
        Color body, Color lit, int seed)
    {
        // A fixed seed gives the same hills on every bake.
        var r = new Random(seed);
        // p is a phase in 0–6; a and a2 are the frequencies of the broad and the narrow wave.
        float p = (float)r.NextDouble() * 6f, a = 0.02f + (float)r.NextDouble() * 0.015f,
            a2 = 0.05f + (float)r.NextDouble() * 0.02f;
        for (int x = 0; x < b.Width; x++)
        {
            // The height factor ranges from 0.10 to 1.0 of rise, so the top of each column lies
            // between foot - rise and foot - 0.1 × rise.
            int top = foot - (int)(rise * (0.55f + 0.30f * Mathf.Sin(x * a + p)
                + 0.15f * Mathf.Sin(x * a2 + p * 2)));
            // Fills each column down to down, exclusive, with the top two rows lit. Rows above
            // zero are skipped.
            for (int y = Math.Max(0, top); y < down; y++) b.Put(x, y, y <= top + 1 ? lit : body);
        }
    }

    private void BakeClose()
    {
        // Same size as the one PaintClose computes, so texture and painted layers line up.
        int w = _v1.X + 2, h = _v1.Y + 2;
        (int folds, int cliff, int pool, int half) = CloseRows();
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, folds, Sky);
        // The bow is centred right of middle and below the folds row, with 1-pixel bands, and is
        // drawn only above folds.
        Rainbow(b, w * 0.86f, folds + h * 0.5f, h * 0.62f, 1, folds, Sky, 0, folds);

        // Three rain clouds across the top, each a dark oval under a lighter one.
        foreach ((float cx, float cy, float crx, float cry) in new[] { (0.08f, 0.10f, 0.16f, CloseFrom),
            (0.20f, CloseFrom, 0.12f, 0.06f), (0.30f, 0.12f, 0.10f, 0.05f) })
        {
            // Each cloud centre and radius is a fraction of w and h. The dark oval is one row
            // lower and the lighter one one pixel smaller, so the dark shows as an under-edge.
            b.Oval((int)(w * (cx - crx)), (int)(h * (cy - cry)) + 1,
                (int)(w * (cx + crx)), (int)(h * (cy + cry)) + 1, RainCloud);
            b.Oval((int)(w * (cx - crx)), (int)(h * (cy - cry)),
                (int)(w * (cx + crx)) - 1, (int)(h * (cy + cry)) - 1, CloudShade);
        }

        // Far hills stand on the folds row and fill down to the cliff. The near hills stand on the
        // cliff row itself.
        Rolling(b, folds, (int)(h * 0.12f), cliff, FarHill, FarHillLit, 4);
        Rolling(b, cliff, (int)(h * CloseFrom), cliff, Hill, HillLit, 5);
        for (int y = cliff; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // t runs from 0 at the cliff edge to nearly 1 at the bottom row.
                float t = (y - cliff) / (float)(h - cliff);
                // Dark cracks fall where x is w/4 or 3w/4, about 1 px wide at the top and widening
                // to about 4 px at the bottom. They break wherever the hash is at or above 0.70.
                // Elsewhere 8% of pixels are lit.
                Color c = Mathf.Abs(Mathf.PosMod(x - w * 0.5f, w * 0.5f) - w * 0.25f) < 1 + t * 3
                        && SpeedFx.Hash(x / 3, y) < Coil ? MudDark
                    : SpeedFx.Hash(x, y * 7) < 0.08f ? MudLit : Mud;
                // The cliff row is a grass edge. Below it the mud darkens in three bands of 0,
                // 0.25 and 0.5.
                b.Put(x, y, y == cliff ? GrassLit : SignatureArt.Mix(c, MudDark, Mathf.Round(t * 2f) / 4f));
            }
        }
        // Pebbles in the mud, then the pool with its rim, deep middle and glint.
        var r = new Random(6);
        // One pebble for each 6 pixels of width, each a stone pixel with a dark pixel to its
        // right, at least two rows below the cliff.
        for (int i = 0; i < w / 6; i++)
        {
            int x = r.Next(w), y = cliff + 2 + r.Next(h - cliff - 2);
            b.Put(x, y, Stone);
            b.Put(x + 1, y, MudDark);
        }

        // The pool centre x0 matches midX in PaintClose, so the painted fish lands in this pool.
        // x1 is its half-width.
        int x0 = (int)(w * 0.48f), x1 = (int)(w * 0.30f);
        // The rim is one pixel larger than the pool. The deep part is inset 4 px and covers only
        // its lower half.
        b.Oval(x0 - x1 - 1, pool - half - 1, x0 + x1 + 1, pool + half + 1, PuddleRim);
        b.Oval(x0 - x1, pool - half, x0 + x1, pool + half, Puddle);
        b.Oval(x0 - x1 + 4, pool, x0 + x1 - 4, pool + half, PuddleDeep);
        // A short glint row, a third of the half-width long, in the upper-left part of the pool.
        for (int i = x0 - x1 / 2; i < x0 - x1 / 2 + x1 / 3; i++) b.Put(i, pool - half / 2, Glint);

        // A wooden post with a lit left column, standing from 0.22 h down to three rows below the
        // cliff.
        int tx = (int)(w * 0.10f);
        for (int y = (int)(h * 0.22f); y < cliff + 3; y++)
            for (int x = tx; x < tx + Math.Max(3, w / 40); x++)
                b.Put(x, y, x == tx ? WoodLit : Wood);
        // Two wires that slope slightly down to the right; PaintClose puts a sliding drop near the
        // upper one.
        b.Line(new[] { new Vector2(0, h * 0.27f), new Vector2(w - 1, h * 0.31f) }, SignatureArt.Rgb(70, 80, 96));
        b.Line(new[] { new Vector2(0, h * 0.36f), new Vector2(w - 1, h * 0.40f) }, SignatureArt.Rgb(70, 80, 96));

        // Grass at both edges, rooted on the bottom row.
        Tufts(b, 0, (int)(w * 0.16f), h, (int)(h * 0.24f), 7);
        Tufts(b, (int)(w * 0.82f), w, h, (int)(h * 0.20f), 8);
        _back1 = b.Texture();
    }

    /// <summary>A row of leaning grass blades between x0 and x1, some tipped with a glint.</summary>
    private static void Tufts(SignatureArt.Bake b, int x0, int x1, int foot, int tall, int seed)
    {
        var r = new Random(seed);
        // Blades step 1 or 2 pixels apart.
        for (int x = x0; x < x1;)
        {
            // A blade's height ranges from tall/3 to tall. For tall = 24 that is 8 to 24.
            int tuft = tall / 3 + r.Next(tall * 2 / 3 + 1);
            // The lean is up to ±40% of the blade's height.
            float lean = ((float)r.NextDouble() * 2 - 1) * tuft * 0.4f;
            var root = new Vector2(x, foot);
            var tip = new Vector2(x + lean, foot - tuft);
            // One blade in three is lit. One in four gets a glint pixel under its tip.
            b.Line(new[] { root, tip }, r.Next(3) == 0 ? GrassLit : Grass);
            b.Put((int)tip.X, (int)tip.Y, GrassTip);
            if (r.Next(4) == 0) b.Put((int)tip.X, (int)tip.Y + 1, Glint);
            x += 1 + r.Next(2);
        }
    }

    private void BakeStage()
    {
        var o = _o2;
        int w = _width2, h = _height2;
        // The peak stands 150 px right of the layout origin.
        int peakX = o.X + 150;
        // With TiltMax 112 this is ceil(44.8) + 2 = 47 extra rows. At full tilt the sky is drawn
        // at -47 + 45 = -2, so sky still covers the top.
        _skyExtra = Mathf.CeilToInt(TiltMax * SkyParallax) + 2;

        // Sky, its rainbow and the far hills, baked taller so the tilt never runs out of sky.
        var sky = new SignatureArt.Bake(w, h + _skyExtra);
        // skyTop is offset by _skyExtra because the sky texture has those rows added on top. The
        // gradient runs 6 rows past the horizon, and the far hills cover it from there.
        int skyTop = KoJ(Horizon) + _skyExtra, skyH = 6;
        sky.Gradient(0, skyTop + skyH, Sky);
        // The rainbow has a radius of 150 with 2-pixel bands, 12 px wide in all, and is drawn only
        // above skyTop.
        Rainbow(sky, o.X + 196, skyTop + 70, 150f, 2, skyTop, Sky, 0, skyTop);
        Rolling(sky, skyTop + 4, 18, sky.Height, FarHill, FarHillLit, 11);
        _sky2 = sky.Texture();

        var land = new SignatureArt.Bake(w, h);
        // One seeded generator feeds the ridge, the scree and the firs in that order, so
        // reordering those draws changes the layout.
        var r = new Random(12);
        // Maps a layout row to a texture row. A local function can be called before its
        // declaration, as the sky code above does.
        int KoJ(float y) => (int)(o.Y + y);
        // Moves a point 2 down and about 3 left, and spreads x by 2% away from peakX. The lit face
        // drawn through it leaves the dark ridge showing as a rim.
        Vector2 Clip(Vector2 p) => new(p.X - 3 + (p.X - peakX) * 0.02f, p.Y + 2);

        // The mountain: a ragged ridge in shadow, its face set in over it, a lit flank and streaks of scree.
        var ridge = new List<Vector2> { new(peakX - 140, KoJ(98)) };
        // 25 ridge points spread across 240 px, closed at both ends by base points on row 98.
        for (int i = 0; i <= 24; i++)
        {
            float u = i / 24f;
            float x = peakX - 120 + 240 * u;
            // rise is 0 at the ends and 70 at the middle (u = 0.5). The 1.5 power hollows the
            // slopes. Odd points sit 3 rows lower, plus 0–2 rows of jitter, which makes the crest
            // ragged.
            float rise = Mathf.Pow(1 - Mathf.Abs(u * 2 - 1), 1.5f) * 70;
            ridge.Add(new Vector2(x, KoJ(96 - rise + (i % 2 == 0 ? 0 : 3) + r.Next(3))));
        }
        ridge.Add(new Vector2(peakX + 140, KoJ(98)));
        land.Polygon(ridge, RockDark);
        land.Polygon(ridge.ConvertAll(Clip), Rock);
        // A lit flank runs from just below Summit down to the horizon, left of the peak.
        land.Polygon(new[] { new Vector2(peakX - 1, KoJ(Summit) + 2), new Vector2(peakX - 70, KoJ(Horizon)),
            new Vector2(peakX - 30, KoJ(Horizon)), new Vector2(peakX + 4, KoJ(52)) }, RockLit);
        // Nine scree streaks 8–17 px long; every third one is a glint.
        for (int i = 0; i < 9; i++)
        {
            float x = peakX - 60 + r.Next(120), y = KoJ(42 + r.Next(40));
            land.Line(new[] { new Vector2(x, y), new Vector2(x - 4 + r.Next(8), y + 8 + r.Next(10)) },
                i % 3 == 0 ? Glint : RockLit);
        }

        // The hill in front of the mountain and its firs, then the near hill and the thin road.
        Rolling(land, KoJ(102), Summit, KoJ(104), Hill, HillLit, 13);
        // Firs are 5–13 px apart across 220 px around the peak, with their bases up to 11 rows
        // above the horizon and 8–15 px tall.
        for (int x = peakX - 110; x < peakX + 110; x += 5 + r.Next(9))
        {
            int ty = KoJ(Horizon) - r.Next(12), tall2 = 8 + r.Next(8);
            land.Polygon(new[] { new Vector2(x, ty - tall2), new Vector2(x + 3, ty), new Vector2(x - 3, ty) }, Pine);
        }
        Rolling(land, KoJ(108), 14, KoJ(110), Hill, HillLit, 14);
        // A grass verge four rows deep above the road, with its top row lit.
        for (int y = KoJ(Road - 6); y < KoJ(Road - 2); y++)
            for (int x = 0; x < w; x++)
                land.Put(x, y, y == KoJ(Road - 6) ? GrassLit : Grass);
        // The road is 12 rows deep. Its first row is lit, ruts run on rows 3 and 8 where the hash
        // is below 0.75, and 6% of the remaining pixels are stones.
        for (int y = KoJ(Road - 2); y < KoJ(Road + 10); y++)
            for (int x = 0; x < w; x++)
            {
                int d = y - KoJ(Road - 2);
                bool rut = d == 3 || d == 8;
                land.Put(x, y, d == 0 ? MudLit : rut && SpeedFx.Hash(x / 4, d) < 0.75f ? MudDark
                    : SpeedFx.Hash(x, y * 5) < 0.06f ? Stone : Mud);
            }
        // Puddles along the road.
        foreach (int gx in new[] { 18, 128, 186, 300 })
        {
            // Four small puddles at fixed layout x, each with a rim, water and a short glint.
            int px = o.X + gx;
            land.Oval(px - 12, KoJ(Road + 1), px + 12, KoJ(Road + 6), PuddleRim);
            land.Oval(px - 11, KoJ(Road + 2), px + 11, KoJ(Road + 5), Puddle);
            for (int i = px - 6; i < px - 1; i++) land.Put(i, KoJ(Road + 3), Glint);
        }
        // The bigger pool where the leap comes down.
        int ix = o.X + (int)ToX;
        // The landing pool is centred on ToX, where Leap ends, Flops starts and PaintStage draws
        // the splash.
        land.Oval(ix - 18, KoJ(Road), ix + 18, KoJ(Road + 7), PuddleRim);
        land.Oval(ix - 17, KoJ(Road + 1), ix + 17, KoJ(Road + 6), Puddle);
        for (int i = ix - 8; i < ix; i++) land.Put(i, KoJ(Road + 2), Glint);
        // Telegraph posts every 34 pixels and their two wires.
        for (int px = Mathf.PosMod(-o.X, 34); px < w; px += 34)
            for (int y = KoJ(98); y < KoJ(112); y++) { land.Put(px, y, WoodLit); land.Put(px + 1, y, Wood); }
        // Two telegraph wires run the full width.
        land.Line(new Vector2[] { new(0, KoJ(101)), new(w - 1, KoJ(101)) }, SignatureArt.Rgb(80, 90, 106));
        land.Line(new Vector2[] { new(0, KoJ(106)), new(w - 1, KoJ(106)) }, SignatureArt.Rgb(80, 90, 106));
        // Turf below the road, and two rows of tufts.
        for (int y = KoJ(126); y < h; y++)
            for (int x = 0; x < w; x++)
                land.Put(x, y, SpeedFx.Hash(x, y) < 0.15f ? HillDark : Grass);
        // One tuft row is rooted at row 132 and a taller one at the bottom edge.
        Tufts(land, 0, w, KoJ(132), 10, 15);
        Tufts(land, 0, w, h, 28, 16);
        _land2 = land.Texture();
    }

    /// <summary>
    /// Jitters the close view while the water column erupts (Launch to 0.86). x flips with the
    /// parity of Step(t, 30) and y bumps on every third step; otherwise the offset is (1, 1).
    /// </summary>
    public override Vector2I CloseView(float t) =>
        t >= Launch && t < 0.86f
            ? new Vector2I(1 + Jolt((SignatureArt.Step(t, 30) % 2 == 0) ? 1 : -1), 1 + Jolt((SignatureArt.Step(t, 30) % 3 == 0) ? 1 : 0))
            : new Vector2I(1, 1);

    public override void PaintClose(CanvasItem c, float t)
    {
        int w = _v1.X + 2, h = _v1.Y + 2;
        (_, _, int pool, int half) = CloseRows();
        var p = Pen(c);
        c.DrawTexture(_back1, Vector2.Zero);

        // Same column as x0 in BakeClose. The int cast and Floor agree here because both values
        // are positive.
        float midX = Mathf.Floor(w * 0.48f);
        // shake runs from 0 to 1 over each 0.45 of time.
        float shake = Mathf.PosMod(t, 0.45f) / 0.45f;
        var eye = new Vector2(Mathf.Floor(w * 0.10f) + 6, Mathf.Floor(h * 0.27f) + 1);
        // The drop beside the post holds still for the first 70% of each cycle, then slides down
        // by up to 0.36 h before snapping back.
        p.Dot(eye + new Vector2(0, shake < Coil ? 0f : (shake - Coil) * h * 1.2f), Glint);

        // Where the fish is, how it is lying, and which frame to show.
        int step = SignatureArt.Step(t, 12);
        // head lifts the fish by that many pixels; tilt is the angle passed to DrawTurned.
        float head = 0f, tilt = 0f;
        // Before Splash1 the fish makes small bounces of up to 3 px and rocks by ±0.42.
        if (t < Splash1)
        {
            float j = t * 17f;
            head = Mathf.Abs(Mathf.Sin(j)) * 3;
            tilt = 0.42f * Mathf.Sin(j);
        }
        else if (t < Plink)
        {
            // One hop lasting 0.18 after Splash1, peaking at 9 px when t is about 0.43. After that
            // the fish lies still until Plink.
            float j = (t - Splash1) / 0.18f;
            head = j < 1 ? 9f * Mathf.Sin(Mathf.Pi * j) : 0;
            tilt = j < 1 ? -0.25f * Mathf.Sin(Mathf.Pi * j) : 0;
        }
        else if (t < Coil) step = SignatureArt.Step(Plink, 12);
        else if (t < Launch)
        {
            // During the crouch the frame is frozen at the one shown at Plink, and the fish sits 2
            // px lower, tipped back.
            step = SignatureArt.Step(Plink, 12);
            head = -2;
            tilt = -0.30f;
        }
        else
        {
            // After launch the height grows quadratically: about 94 px at 0.1 past Launch and 196
            // px at 0.2. Meanwhile the fish wobbles by ±0.4.
            float j = t - Launch;
            head = 900 * j + 400 * j * j;
            tilt = SkyParallax * Mathf.Sin(j * FromX);
        }
        Rect2 box = Sprite.Bounds(step);
        // The box centre sits 0.3 of the sprite height above pool + 2, so at rest its lower fifth
        // is below that row.
        var mid = new Vector2(midX, pool + 2 - Mathf.Round(box.Size.Y * 0.3f) - Mathf.Round(head));
        // pivot puts the box centre on mid. pos is floored for the pixel-exact trail sprites.
        Vector2 pivot = mid - box.GetCenter();
        Vector2 pos = pivot.Floor();

        // The column of water the launch throws up out of the pool.
        if (t >= Launch && t < 1.18f)
        {
            float j = t - Launch;
            // For the first 0.12 the column top follows the fish's lower body, but no higher than
            // -2. After that the top drops at 420 px per unit of time: at 0.3 past Launch it is at
            // 73.6.
            float top = j < 0.12f ? Mathf.Max(-2, mid.Y + box.Size.Y * 0.3f) : -2 + (j - 0.12f) * 420;
            for (int y = (int)Mathf.Max(-2, top); y < pool + 2; y++)
            {
                // f runs from 0 at the top to 1 at the pool, so the column widens from about 4 to
                // 10 px each side, plus a sine ripple.
                float f = (y - top) / Mathf.Max(1, pool - top);
                int spread = (int)(4 + 6 * f + Mathf.Sin(y * Coil + t * FromX));
                // Each row has a deep-water fill, a 3-px spray highlight near its left edge, a
                // glint pixel at the left edge and spray at the right.
                p.Row((int)midX - spread, y, spread * 2 + 1, PuddleDeep);
                p.Row((int)midX - spread + 2, y, 3, Spray);
                p.Dot(new Vector2(midX - spread, y), Glint);
                p.Dot(new Vector2(midX + spread, y), Spray);
            }
            // Alpha stays 1 until 0.25 past Launch, then falls to 0 at 0.42, which is t = 1.18,
            // when the column stops.
            Color fade = new(1, 1, 1, j < 0.25f ? 1f : 1f - (j - 0.25f) / 0.17f);
            // Mirrored side jets on either side of the pool centre.
            Water.Draw(c, Spout, new Vector2(midX - 12, pool + 1), 95, false, 0, 96, fade);
            Water.Draw(c, Spout, new Vector2(midX + 13, pool + 1), 95, true, 0, 96, fade);
        }
        // A tail of Spray left behind the streamlined fish.
        if (t >= Launch)
            for (int i = 3; i >= 1; i--)
                Sprite.Draw(c, step, pos + new Vector2(0, i * 9), new Color(Spray, (4 - i) / 8f), true, 0, int.MaxValue, false);

        // The fish is skipped once its box is fully above row -4.
        if (mid.Y + box.Size.Y > -4) Sprite.DrawTurned(c, step, pos, Colors.White, tilt, mid);

        // The water around the fish while it is still low in the pool.
        if (head < box.Size.Y * 0.3f)
        {
            // Drawn after the fish so the water covers its sunken part. This happens only while it
            // is lifted less than 0.3 of its height.
            var rim = new Vector2(midX, pool + 3);
            p.Oval(rim, new Vector2(box.Size.X * 0.62f, Math.Max(3, half * 0.55f)), Puddle);
            p.Oval(rim + new Vector2(0, 1), new Vector2(box.Size.X * 0.5f, Math.Max(2, half * 0.35f)), PuddleDeep);
            p.Ring(rim, new Vector2(box.Size.X * 0.62f + 1f, Math.Max(3, half * 0.55f) + 1), new Color(Glint, Coil));
        }

        // Drops thrown off each splash, and a ring spreading out from each.
        foreach (float at in new[] { 0.12f, 0.30f, 0.52f })
        {
            // Each of the three splashes throws drops for 0.28.
            float e = (t - at) / 0.28f;
            if (e is < 0 or >= 1) continue;
            for (int i = 0; i < 6; i++)
            {
                // Drops alternate sides and reach further out the higher their index.
                float side = i % 2 == 0 ? -1 : 1, reach = 6 + i * 3;
                // A parabola: up 22e, down 34e²(1 + 0.1i). For i = 0 at e = 0.5, the drop is 2.5
                // px above the pool - 2 row.
                var drop = new Vector2(midX + side * (box.Size.X * 0.35f + reach * e),
                    pool - 2 - 22 * e + 34 * e * e * (1 + i * 0.1f));
                // Drops that have fallen back into the water are not drawn.
                if (drop.Y >= pool + 2) continue;
                p.Box(new Rect2(drop.Floor(), new Vector2(2, i % 3 == 0 ? 3 : 2)), Spray);
                p.Dot(drop.Floor(), Glint);
            }
        }
        foreach (float at in new[] { 0.12f, 0.30f, 0.52f, Launch, 0.92f, 1.0f })
        {
            // Each ring lasts 0.4. It widens from 0.06 w to 0.28 w while its alpha falls from 0.9
            // to 0.
            float e = (t - at) / SkyParallax;
            if (e is < 0 or >= 1) continue;
            p.Ring(new Vector2(midX, pool + 1),
                new Vector2(w * (0.06f + 0.22f * e), half * (0.25f + 0.65f * e)), new Color(Glint, 0.9f * (1 - e)));
        }

        // A loose scale flicked up onto the head, then the sweat drop as it gathers itself.
        var scaleAt = mid + new Vector2(box.Size.X * 0.12f, -box.Size.Y / 2 + 2);
        // From 0.38 to Plink the scale travels from right of the fish to its head on a lerp with a
        // 26-px hump.
        if (t >= Splash1 + 0.04f && t < Plink)
        {
            float k = (t - Splash1 - 0.04f) / (Plink - Splash1 - 0.04f);
            var start = new Vector2(midX + box.Size.X * SkyParallax, pool - 2);
            Vector2 mote = start.Lerp(scaleAt, k) - new Vector2(0, 26 * Mathf.Sin(Mathf.Pi * k));
            p.Box(new Rect2(mote.Floor(), new Vector2(2, 3)), Spray);
            p.Dot(mote.Floor(), Glint);
        }
        // Between Plink and Launch four spray dots burst out within 0.08, and a sweat drop on the
        // left of the head slides down 3 px.
        if (t >= Plink && t < Launch)
        {
            float k = Mathf.Clamp((t - Plink) / 0.08f, 0f, 1f);
            for (int i = 0; i < 4; i++)
            {
                // The dots spread apart as k grows, and the odd ones drop back down.
                Vector2 at = scaleAt + new Vector2((i - 1.5f) * 2 * (1 + 2 * k),
                    -1 - 3 * k + 4 * k * k * (i % 2));
                p.Dot(at.Floor(), new Color(Spray, 1 - k * 0.5f));
            }
            var pip = scaleAt + new Vector2(-box.Size.X * 0.45f, 2 + Mathf.Round(3 * k));
            p.Polygon(new[] { pip + new Vector2(0, -4), pip + new Vector2(2, 0), pip + new Vector2(0, 2),
                pip + new Vector2(-2, 0) }, Sweat);
            p.Dot(pip + new Vector2(-1, -1), Glint);
        }

        // After takeoff: water raining back down, and the scale fluttering after it.
        if (t >= 0.84f)
        {
            // flight starts at 0 when t is 0.84, the same moment this block begins.
            float flight = t - Launch - 0.08f;
            for (int i = 0; i < 14; i++)
            {
                // 14 streaks fall at 256–320 px per unit of time, each starting 6 px above the one
                // before.
                float streak = -10 + flight * (160 + FromX * SpeedFx.Hash(i, 3)) * 1.6f - i * 6;
                // Streaks are spread ±0.2 w around the pool centre.
                Vector2 at = new(midX + (SpeedFx.Hash(i, 5) - 0.5f) * w * SkyParallax, streak);
                if (streak < pool && streak > -4) p.Box(new Rect2(at.Floor(), new Vector2(1, 3)), Spray);
            }
            // The scale falls 38 px per unit of time and stops 14 px above the pool row.
            float fallen = Mathf.Min(flight * 38, pool - 14);
            var dotAt = new Vector2(midX + 12 * Mathf.Sin(flight * 7), -6 + fallen);
            Vector2 loc = dotAt.Floor();
            // The scale flips between round and edge-on as it sways 12 px side to side.
            bool round = Mathf.Sin(flight * 14) > 0;
            p.Oval(loc, new Vector2(round ? 3 : 1, 3), _scale);
            if (round) p.Dot(loc + new Vector2(-1, -1), _scaleLit);
            if (SignatureArt.Step(flight, 8) % 3 == 0) p.Sparkle(loc + new Vector2(3, -3), 2, Colors.White, null, null);
        }
    }

    // The wide scene: the fish's long arc over the road to the landing pool.

    private static (Vector2 Mid, float F) Leap(float t)
    {
        // f runs from 0 to 1 over 1.39 of time, starting 0.02 before StageFrom, and holds at both
        // ends.
        float f = Mathf.Clamp((t - StageFrom + 0.02f) / 1.39f, 0f, 1f);
        // The end rows are Horizon + 6 = 98, and the peak at f = 0.5 is 98 - 152 = -54. At f =
        // 0.25 the point is (89, -16).
        return (new Vector2(Mathf.Lerp(FromX, ToX, f), Horizon + 6f - Rise * 4 * f * (1 - f)), f);
    }

    /// <summary>How far the view tilts up to follow the fish once it is high in the arc.</summary>
    private static float Tilt(float t)
    {
        // Time is capped at Land, so the tilt holds its landing value afterwards.
        float x = Leap(Mathf.Min(t, Land)).Mid.Y;
        // The tilt is 58 - y, clamped to 0–112. At the peak, y = -54 gives exactly 112; at f =
        // 0.25, y = -16 gives 74.
        return Mathf.Round(Mathf.Clamp(Road / 2f - x, 0, TiltMax));
    }

    private static Vector2 Flops(float t)
    {
        // For 0.12 after Land the fish rests at the end of the arc.
        float on = t - Land - 0.12f;
        if (on < 0) return new Vector2(ToX, Horizon + 6f);
        // Each hop takes 0.24. The first two rise 10 px and the later ones 7. At hop 3 halfway, x
        // = 236 + 36 + 1.5 × 30 = 317.
        float beat = on / 0.24f;
        int hop = (int)beat;
        float part = beat - hop;
        float length = hop >= 2 ? 30f : 18f;
        // Here hop + part is the number of hops made so far: the first two take 18 px each and
        // the rest 30, so the x coordinate moves smoothly across each hop.
        return new Vector2(ToX + Math.Min(hop, 2) * 18f + (hop - Math.Min(hop, 2) + part) * length, Horizon + 6f - (hop < 2 ? 10f : 7f) * Mathf.Sin(Mathf.Pi * part));
    }

    public override Vector2I StageView(float t)
    {
        float j = t - Land;
        // The wide view shakes only for 0.2 after landing, with Jolt(2) for the first 0.1 and
        // Jolt(1) after that.
        if (j < 0 || j >= 0.2f) return Vector2I.Zero;
        int k = Jolt(j < 0.1f ? 2 : 1);
        // The signs follow the parity and the every-third pattern of Step(t, 24), as in CloseView.
        return new Vector2I(SignatureArt.Step(t, 24) % 2 == 0 ? k : -k, SignatureArt.Step(t, 24) % 3 == 0 ? -k : k);
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float e = t - CardFrom;
        // The card slides in from screen.X + 50 to 0 over 0.2 with ease-out.
        float into = Mathf.Lerp(screen.X + 50, 0f, SignatureArt.EaseOut(e / 0.2f));
        // It then bounces as |sin| with a 0.15 period and a 36-px height, shrinking linearly to
        // nothing over 0.6.
        float bounce = e < 0.2f ? 0f : -36 * Mathf.Abs(Mathf.Sin((e - 0.2f) / 0.3f * Mathf.Tau)) * Math.Max(0, 1 - (e - 0.2f) / Plink);
        // After ExitFrom the card eases out rightward by up to a screen width over 0.2.
        return new Vector2(Snap(into + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), Snap(bounce));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        var p = Pen(c);
        int w = _width2, h = _height2;
        float tilt = Tilt(t);
        // Near layers move with the full tilt and Far ones at 0.70 of it; with the sky at 0.4 this
        // gives three depths.
        Vector2 S(float lx, float ly) => new Vector2(o.X + lx, o.Y + ly + tilt).Floor();
        Vector2 Far(float lx, float ly) => new Vector2(o.X + lx, o.Y + ly + Mathf.Round(tilt * Coil)).Floor();

        // The sky moves with the tilt at its own slower rate.
        c.DrawTexture(_sky2, new Vector2(0, -_skyExtra + Mathf.Round(tilt * SkyParallax)));

        // Drifting clouds; the one on the fish's path splits in two as he passes through it.
        float clear = Leap(1.62f).Mid.X;
        // The second cloud is placed at the arc's x at t = 1.62. From then on its two halves drift
        // up to 14 px apart over 0.4.
        foreach ((float lx, float ly, float size, bool hang) in new[] { (60f, -66f, 1f, false), (clear, -46f, 1.2f, true),
            (270f, -82f, 0.8f, false), (210f, 8f, Coil, false) })
        {
            // All clouds drift right 6 px per unit of time.
            Vector2 c1 = Far(lx + t * 6, ly);
            float drift = hang ? SignatureArt.EaseOut((t - 1.62f) / SkyParallax) * 14 : 0f;
            foreach (int side in hang ? new[] { -1, 1 } : new[] { 0 })
            {
                Vector2 at = c1 + new Vector2(side * drift, 0);
                // Shade blobs are drawn first; the lighter ones, slightly up and smaller, leave a
                // shaded underside.
                p.Blob((new[] { (at, new Vector2(16, 6) * size), (at + new Vector2(-10, 2) * size, new Vector2(10, 5) * size),
                    (at + new Vector2(9, -3) * size, new Vector2(11, 7) * size) }), CloudShade);
                p.Blob((new[] { (at + new Vector2(-1, -1), new Vector2(15, 5) * size), (at + new Vector2(-11, 1) * size, new Vector2(9, 4) * size),
                    (at + new Vector2(8, -4) * size, new Vector2(10, 6) * size) }), Cloud);
            }
        }

        // The land texture moves with the full tilt.
        c.DrawTexture(_land2, new Vector2(0, tilt));

        // The rival racers trotting along the road, looking up while the fish flies over.
        for (int i = 0; i < Rivals.Length; i++)
        {
            (float lx, float speed) = Rivals[i];
            // Racers trot at their own speeds along row 107.
            Vector2 spot = S(lx + speed * (t - StageFrom), Horizon + 15);
            // A two-frame gait, offset by 0.1 between the racers. They look up from 1.30 to 2.20.
            Racer(p, spot, SignatureArt.Step(t + i * 0.1f, 10) % 2, t >= 1.30f && t < 2.20f);
        }

        // A flock of birds that scatters once the fish is through.
        for (int i = 0; i < 5; i++)
        {
            // After 1.7 each bird moves along its own direction at a rate that grows with time.
            float d = Math.Max(0, t - 1.7f);
            Vector2 at = new(176 + i * 9 - (i % 2) * 4, -50 + (i % 3) * 6),
                go = new Vector2((i - 2) * 30, -40 + (i % 2) * 50) * d;
            Vector2 bird = S(at.X + go.X + t * 10, at.Y + go.Y);
            // Wings beat faster after the scatter (18 against 8).
            int flap = SignatureArt.Step(t + i * CloseFrom, d > 0 ? 18 : 8) % 2;
            p.Line(bird + new Vector2(-3, (flap == 0 ? -2 : 1)), bird, Bird);
            p.Line(bird, bird + new Vector2(3, (flap == 0 ? -2 : 1)), Bird);
        }

        // The fish: Leap's arc, the spin, and the hops after landing.
        (Vector2 mid, float f) = Leap(t);
        // Droplets shed along the arc so far, falling away behind him.
        for (int i = 0; ; i++)
        {
            // A droplet is born every 0.03 from StageFrom until min(t, Land). Each lives 0.8 from
            // the arc point where it was born.
            float born = StageFrom + i * 0.03f;
            // Births come in time order, so the first one after now ends the loop.
            if (born > Mathf.Min(t, Land)) break;
            float age = t - born;
            if (age > 0.8f) continue;
            Vector2 from = Leap(born).Mid;
            // x kick is ±25. y kick runs from +12 to -28, so most drops are thrown upward before
            // gravity (170 × age²) pulls them down.
            var kick = new Vector2((SpeedFx.Hash(i, 1) - 0.5f) * 50, (SpeedFx.Hash(i, 2) - 0.3f) * -40);
            Vector2 at = S(from.X + kick.X * age, from.Y + kick.Y * age + 170 * age * age);
            p.Box(new Rect2(at, new Vector2(1, i % 3 == 0 ? 2 : 1)), new Color(i % 4 == 0 ? Glint : Spray, 1 - age / 0.8f));
        }
        // The take-off spout fades out by 0.3 after StageFrom, and this block is dropped
        // altogether at 1.35.
        if (t < 1.35f)
        {
            float into = t - StageFrom + 0.3f;
            Water.Draw(c, Spout, S(FromX, Road + 2), 95, false, 0, 96, new Color(1, 1, 1, Mathf.Clamp(1 - into / Plink, 0f, 1f)));
        }
        int step = SignatureArt.Step(t, 12);
        Rect2 box = Sprite.Bounds(step);
        if (t < Land)
        {
            // One and a half turns (3π) eased over the arc, plus a fast ±0.3 wobble.
            float spin = 3 * Mathf.Pi * SignatureArt.EaseBoth(f) + 0.3f * Mathf.Sin(t * 30);
            Vector2 pivot = S(mid.X, mid.Y) - box.GetCenter();
            // A faint after-image trailing the leap.
            if (f > 0.1f) Sprite.Draw(c, step, pivot + new Vector2(-10, 14 * (1 - 2 * f)), new Color(Spray, 0.25f), true, 0, int.MaxValue, false);
            // Turned about the fish's own screen point, so it spins in place on the arc.
            Sprite.DrawTurned(c, step, pivot, Colors.White, spin, S(mid.X, mid.Y));
            // Sparkles on every other step while the arc is between 0.4 and 0.62.
            if (f > SkyParallax && f < 0.62f && SignatureArt.Step(t, 10) % 2 == 0) p.Sparkle(S(mid.X + 10, mid.Y - 12), 3, Colors.White, Colors.White, _scaleLit);
        }
        else
        {
            Vector2 at = Flops(t);
            // kick ramps from 0 to 1 over the first 0.12 after Land.
            float into = t - Land, kick = into < 0.12f ? into / 0.12f : 1;
            Vector2 pivot = S(at.X, at.Y) - box.GetCenter();
            // While settling, the angle eases from 0.5 to 0. Then each 0.24 hop rocks it by -0.25
            // × sin, in step with Flops.
            float gasp = into < 0.12f ? 0.5f * (1 - kick) : -0.25f * Mathf.Sin(Mathf.Pi * ((into - 0.12f) / 0.24f % 1));
            // The fish starts 4 px low and rises as kick reaches 1.
            Sprite.DrawTurned(c, step, pivot + new Vector2(0, Mathf.Round(4 * (1 - kick))), Colors.White, gasp, S(at.X, at.Y));
            if (into > 0.18f && into < 0.5f) p.Sparkle(S(at.X - 4, at.Y - box.Size.Y / 2 - 6), SignatureArt.Step(into, 12) % 2 == 0 ? 4 : 3, Colors.White, Colors.White, _scaleLit);
        }

        // The splash in the landing pool: water bursts, flung drops and two spreading rings.
        if (t >= Land)
        {
            float into = t - Land;
            // Centred on the landing pool baked at ToX.
            Vector2 pool = S(ToX, Road + 3);
            if (into < 0.36f)
            {
                // The bursts stay at full alpha until 0.2 after Land, then fade to 0 by 0.36.
                Color pop = new(1, 1, 1, into < 0.2f ? 1f : 1f - (into - 0.2f) / 0.16f);
                Water.Draw(c, 1, pool + new Vector2(0, -2), 48, false, 0, 96, pop);
                Water.Draw(c, Spout, pool + new Vector2(-10, 0), 95, false, 0, 96, pop);
                Water.Draw(c, Spout, pool + new Vector2(12, 0), 95, true, 0, 96, pop);
                Water.Draw(c, 0, pool + new Vector2(0, -2), 50, false, 0, 96, pop);
            }
            // 16 drops for 0.6 after landing, on alternating sides, each flung further out than
            // the last.
            for (int i = 0; i < 16; i++)
            {
                float e = into / Plink;
                if (e >= 1) break;
                float kick = i % 2 == 0 ? -1 : 1;
                // Each drop rises and falls on a parabola and fades linearly.
                p.Box(new Rect2((pool + new Vector2(kick * (6 + i * 3) * (0.3f + e), -40 * e * (Plink + 0.05f * i) + 70 * e * e)).Floor(), new Vector2(1, 2)), new Color(Spray, 1 - e));
            }
            for (int i = 0; i < 2; i++)
            {
                // Two rings staggered 0.15 apart, each lasting 0.6.
                float e = (into - i * 0.15f) / Plink;
                if (e is < 0 or >= 1) continue;
                p.Ring(pool + new Vector2(0, 1), new Vector2(10 + 20 * e, 2 + 3 * e), new Color(Glint, 0.9f * (1 - e)));
            }
        }
    }

    /// <summary>
    /// A small four-legged silhouette drawn with pen shapes.
    /// </summary>
    private static void Racer(PixelPen pen, Vector2 mid, int step, bool looksUp)
    {
        // The rim oval sits one pixel higher and is drawn first, leaving a light top edge.
        pen.Oval(mid + new Vector2(0, -1), new Vector2(8, 5), ShapeRim);
        pen.Oval(mid, new Vector2(8, 5), Shape);
        // Looking up moves the head 4 px higher and 1 px back.
        Vector2 head = mid + (looksUp ? new Vector2(9, -9) : new Vector2(10, -5));
        pen.Oval(head + new Vector2(0, -1), new Vector2(4, 3), ShapeRim);
        pen.Line(mid + new Vector2(5, -2), head, Shape, 3);
        pen.Oval(head, new Vector2(4, 3), Shape);
        pen.Dot(head + new Vector2(1, looksUp ? -2 : -1), Glint);
        pen.Line(mid + new Vector2(-7, -2), mid + new Vector2(-11, -5), Shape, 2);
        // Four feet, the diagonal pairs moving together.
        foreach ((float lx, int beat) in new[] { (5f, 0), (2f, 1), (-4f, 1), (-6f, 0) })
        {
            // Feet with the same beat swing together, and the step parity swaps the pairs.
            bool fore = (beat + step) % 2 == 0;
            pen.Line(mid + new Vector2(lx, 3), mid + new Vector2(lx + (fore ? 3 : -3), 9), Shape, 2);
        }
    }

    /// <summary>
    /// A brief bright flash at takeoff (Launch to 0.80) and another for 0.04 at Land.
    /// </summary>
    public override float Flash(float t)
    {
        if (t >= Launch && t < 0.80f) return Bright(0.25f);
        if (t >= Land && t < Land + 0.04f) return Bright(0.3f);
        return 0f;
    }
}
