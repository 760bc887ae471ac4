using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Onix's tunnelling move. Close up it locks on to its target, then dives
/// into the frozen bank beside an icy lake. On stage it bores along a curve
/// under the lake bed, catches a boulder on the way and breaks out through
/// the far bank.
/// </summary>
public sealed class TunnellerScene : CutawayScene
{
    private const float Bearing = 0.28f;
    private const float Dive = 0.5f;
    private const float Under = 0.7f;
    private const float Boulder = 1.92f;
    private const float Breaks = 2.56f;
    private const int Surface = 40;
    private const int WaterTop = 46;
    private const int RiverFrom = 150;
    private const int RiverTo = 380;
    private const int Track = 420;
    private const int Above = 44;
    private const int Bore = 30;
    private const int Heap = 0;
    private const int Pop = 1;

    private static readonly Vector2 Rock0 = new(258f, 104f);

    /// <summary>The bore's key points (time, stage position); At runs a curve through them.</summary>
    private static readonly (float, Vector2)[] Path =
    {
        (0.85f, new Vector2(30f, 52f)),
        (1.3f, new Vector2(112f, 94f)),
        (1.7f, new Vector2(200f, 108f)),
        (2.1f, new Vector2(292f, 106f)),
        (2.38f, new Vector2(362f, 86f)),
        (2.56f, new Vector2(404f, 36f)),
        (2.78f, new Vector2(448f, 8f)),
        (3f, new Vector2(500f, 12f)),
        (3.2f, new Vector2(560f, 30f)),
        (3.45f, new Vector2(650f, 44f)),
    };

    // The move's own sheets: DIG holds the mound and the burst, ROCK the
    // clods and stones thrown out of the ground.
    private static readonly MoveSheet DigSheet = new("PRAS-Dig");
    private static readonly MoveSheet RockSheet = new("PRAS-Rock");

    private static readonly Color[] SkyCold =
    {
        SignatureArt.Rgb(112, 140, 186), SignatureArt.Rgb(150, 172, 206), SignatureArt.Rgb(196, 204, 222),
        SignatureArt.Rgb(232, 216, 204), SignatureArt.Rgb(246, 226, 198),
    };
    private static readonly Color Sun = SignatureArt.Rgb(255, 246, 222);
    private static readonly Color FarHill = SignatureArt.Rgb(168, 180, 204);
    private static readonly Color FarHillLight = SignatureArt.Rgb(194, 202, 220);
    private static readonly Color Frost = SignatureArt.Rgb(226, 236, 242);
    private static readonly Color FrostShade = SignatureArt.Rgb(176, 194, 206);
    private static readonly Color Grass = SignatureArt.Rgb(120, 132, 110);
    private static readonly Color GrassDark = SignatureArt.Rgb(86, 98, 84);
    private static readonly Color Bark = SignatureArt.Rgb(70, 62, 62);
    private static readonly Color BarkLight = SignatureArt.Rgb(104, 96, 96);
    private static readonly Color Reed = SignatureArt.Rgb(160, 146, 110);
    private static readonly Color ReedDark = SignatureArt.Rgb(116, 104, 80);
    private static readonly Color River = SignatureArt.Rgb(48, 84, 112);
    private static readonly Color RiverDeep = SignatureArt.Rgb(28, 54, 80);
    private static readonly Color RiverLight = SignatureArt.Rgb(120, 162, 188);
    private static readonly Color Ice = SignatureArt.Rgb(214, 232, 242);
    private static readonly Color IceShade = SignatureArt.Rgb(168, 196, 214);
    private static readonly Color Mist = SignatureArt.Rgb(236, 240, 246);
    private static readonly Color Soil = SignatureArt.Rgb(86, 66, 54);
    private static readonly Color SoilDark = SignatureArt.Rgb(64, 48, 40);
    private static readonly Color Clay = SignatureArt.Rgb(150, 102, 66);
    private static readonly Color ClayDark = SignatureArt.Rgb(122, 80, 52);
    private static readonly Color ClayLight = SignatureArt.Rgb(174, 124, 82);
    private static readonly Color Sand = SignatureArt.Rgb(176, 148, 104);
    private static readonly Color SandDark = SignatureArt.Rgb(148, 122, 86);
    private static readonly Color Gravel = SignatureArt.Rgb(120, 112, 104);
    private static readonly Color GravelLight = SignatureArt.Rgb(160, 152, 140);
    private static readonly Color Bed = SignatureArt.Rgb(94, 96, 110);
    private static readonly Color BedDark = SignatureArt.Rgb(72, 74, 88);
    private static readonly Color BedLight = SignatureArt.Rgb(122, 124, 138);
    private static readonly Color Fossil = SignatureArt.Rgb(204, 192, 164);
    private static readonly Color FossilDark = SignatureArt.Rgb(150, 138, 112);
    private static readonly Color Crystal = SignatureArt.Rgb(160, 208, 236);
    private static readonly Color Hollow = SignatureArt.Rgb(44, 32, 28);
    private static readonly Color HollowDeep = SignatureArt.Rgb(28, 20, 18);
    private static readonly Color Rim = SignatureArt.Rgb(146, 116, 88);
    private static readonly Color RimLight = SignatureArt.Rgb(176, 146, 112);
    private static readonly Color Root = SignatureArt.Rgb(104, 80, 60);
    private static readonly Color Field = SignatureArt.Rgb(112, 86, 220);

    private static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

    private MoveSheet _dig = DigSheet;
    private MoveSheet _clods = RockSheet;
    private MoveSheet _stones = RockSheet;

    /// <summary>
    /// Stage x of each bank birch, so frost can shed from it as the bore
    /// passes underneath.
    /// </summary>
    private readonly List<int> _trees = new();

    /// <summary>
    /// The sprite's lightest colour: lock-on ring, afterimages and catch flash.
    /// </summary>
    private Color _light;

    private ImageTexture _back1;
    private ImageTexture _sky2;
    private ImageTexture _land2;
    private ImageTexture _tunnel2;
    private Vector2I _v1;
    private Vector2I _o2;
    private int _width2;
    private int _height2;

    public TunnellerScene()
    {
    }

    protected override bool Load()
    {
        if (Species != "onix" || DigSheet.Sheet is null || RockSheet.Sheet is null) return false;
        _light = Sprite.Lightest;
        // The sheets are remapped onto the earth ramp so clods read as soil,
        // and the stones onto the bed's grey ramp.
        Color[] earth = { HollowDeep, SoilDark, Soil, Clay, ClayLight, Frost };
        // The 1.1 gain pushes the bright end of the sheet past 1, which clamps onto the last stop,
        // Frost, so the mound's highlights read as frost.
        _dig = DigSheet.Recolored(c => EarthRemap(earth, Luminance(c) * 1.1f));
        // The 0.95 gain keeps the clods slightly darker than the mound drawn with them.
        _clods = RockSheet.Recolored(c => EarthRemap(earth, Luminance(c) * 0.95f));
        _stones = RockSheet.Recolored(c => EarthRemap(
            new[] { HollowDeep, BedDark, Bed, BedLight, SignatureArt.Mix(BedLight, Colors.White, 0.4f) },
            Luminance(c) * 1.1f));
        return true;
    }

    private static float Luminance(Color c) => (0.3f * c.R) + (0.59f * c.G) + (0.11f * c.B);

    /// <summary>Picks along a colour ramp, in quarter steps between stops.</summary>
    private static Color EarthRemap(Color[] stops, float k)
    {
        // k is clamped to 0..1 and spread over the stop gaps; with six stops, k = 0.5 gives at =
        // 2.5, so i = 2 and a half mix of stops 2 and 3.
        float at = Mathf.Clamp(k, 0f, 1f) * (stops.Length - 1);
        // The cap at Length - 2 keeps i + 1 in range when k is exactly 1; for six stops at = 5
        // becomes i = 4, mixed fully into stop 5.
        int i = Math.Min(stops.Length - 2, (int)at);
        // Rounding the fraction to quarters keeps the remapped sprite in a few flat tones; at =
        // 2.3 gives 0.3 * 4 = 1.2, rounded to 1, so the mix is 0.25.
        return SignatureArt.Mix(stops[i], stops[i + 1], Mathf.Round((at - i) * 4f) / 4f);
    }

    public override int CloseTexel => 6;

    /// <summary>The name plate's edge: the bore's dark earth.</summary>
    public override Color NameEdge => SignatureArt.Rgb(54, 46, 44);

    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.00f, "DUN_Icy_Wind", 0.4f),
        CutawayCue.Sound(0.06f, "DUN_Rock_Climb", 0.55f),
        CutawayCue.Sound(Bearing, "DUN_Lock-On", 0.6f),
        CutawayCue.Cry(Bearing + 0.1f, 0.85f),
        CutawayCue.Sound(0.54f, "DUN_Dig", 0.9f),
        CutawayCue.Sound(0.62f, "DUN_Rock_Smash", 0.7f),
        CutawayCue.Sound(1.08f, "DUN_Rock_Tomb", 0.55f),
        CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.5f),
        CutawayCue.Sound(1.90f, "DUN_Rock_Smash", 0.8f),
        CutawayCue.Sound(2.04f, "DUN_Harden", 0.5f),
        CutawayCue.Sound(2.44f, "DUN_Dig", 0.7f),
        CutawayCue.Sound(Breaks, "DUN_Head_Smash", 0.85f),
        CutawayCue.Sound(2.60f, "DUN_Rock_Throw", 0.6f),
        CutawayCue.Sound(2.93f, "DUN_Icy_Wind", 0.4f),
    };

    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The stage textures are four cells larger on each axis than the view, matching the
        // padding added to the close view, so shake never shows an edge.
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        BakeClose();
        BakeStage();
    }

    // ---------------------------------------------------------------- the DRAWINGS

    /// <summary>Bayer dither - the material's third and fourth weights.</summary>
    private static bool Dither(int x, int y, float k) => k * 16f > Bayer[((y & 3) * 4) + (x & 3)];

    /// <summary>
    /// The close view's rows: far bank, ice top, near shore and the ground the
    /// Onix stands on.
    /// </summary>
    private (int Bank, int Water, int Shore, int Foot) CloseRows()
    {
        // Each row is a fixed fraction of the padded height; with h = 100 the rows are 38, 43, 54
        // and 84.
        int h = _v1.Y + 4;
        int grass = (int)(h * 0.38f);                 // bank far edge
        int water = (int)(h * 0.43f);                 // ice top
        int shore = (int)(h * 0.54f);                 // near shore
        return (grass, water, shore, (int)(h * 0.84f));
    }

    private void BakeClose()
    {
        int w = _v1.X + 4, h = _v1.Y + 4;
        var (grass, water, shore, _) = CloseRows();
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, water, SkyCold);                // one cold gradient down to the ice

        SunDisc(b, (int)(w * 0.14f), grass - 4, 7);

        // Far hills in hard silhouette, with the frosted bank along their foot.
        for (int x = 0; x < w; x++)
        {
            float top = grass - 6 - (4f * Mathf.Sin((x * 0.03f) + 1f)) - (2f * Mathf.Sin(x * 0.09f));
            for (int y = (int)top; y < water; y++)
                b.Put(x, y, y < top + 1f ? FarHillLight : FarHill);
            for (int y = (int)(grass + (2f * Mathf.Sin(x * 0.2f))); y < water; y++)
                b.Put(x, y, Dither(x, y, 0.5f) ? FrostShade : Frost);
        }
        // A fixed seed gives the same trees, tufts and reeds on every bake; the tree loop, the
        // tufts and the reeds share this one generator in that order, so reordering them changes
        // all three.
        var rng = new System.Random(5);
        int xpos = rng.Next(10);                       // trees on the far bank
        while (xpos < w)
        {
            // Each tree steps on 10 to 29 pixels, so the far bank is never left bare for long and
            // trees never stack.
            Tree(b, xpos, grass + 2, 10 + rng.Next(10), rng, 1);
            xpos += 10 + rng.Next(20);
        }

        // Water ground first, so the ice edges paint cleanly over it.
        b.Gradient(water, shore, new[] { RiverLight, River, RiverDeep });

        // Ruled edges: ice along the top and the bottom of the lake.
        for (int x = 0; x < w; x++)
        {
            int top = water + 2 + (int)(2f * SpeedFx.Hash(x / 6, 3));
            int bottom = shore - 2 - (int)(3f * SpeedFx.Hash(x / 7, 4));
            for (int y = water; y < top; y++) b.Put(x, y, y == water ? Ice : IceShade);
            for (int y = bottom; y < shore; y++) b.Put(x, y, y == bottom ? Ice : IceShade);
        }
        // The near bank's frost, thinning toward the shore.
        for (int y = shore; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // depth runs 0 at the shore to nearly 1 at the bottom; the 0.35 * (1 - depth) term
                // thins the frost near the shore.
                float depth = (y - shore) / (float)(h - shore);
                float k = 0.5f
                    + (0.3f * Mathf.Sin((x * CloseFrom) + (y * 0.21f)))
                    + (0.2f * Mathf.Sin((x * 0.19f) - (y * 0.13f) + 2f))
                    - (0.35f * (1f - depth));
                b.Put(x, y, Dither(x, y, Mathf.Clamp(k, 0f, 1f)) ? Frost : SignatureArt.Mix(Frost, FrostShade, 0.55f));
            }
        }

        // One tuft per 40 pixels of near bank keeps the density the same at any view size.
        for (int i = 0; i < (w * (h - shore)) / 40; i++)        // grass tufts through the frost
        {
            // The tuft's y starts two rows below the shore so a two-pixel tuft never pokes above
            // it.
            int x = rng.Next(w), y = shore + 2 + rng.Next(h - shore - 2), len = 1 + rng.Next(2);
            for (int k = 0; k < len; k++) b.Put(x, y - k, k == len - 1 ? Grass : GrassDark);
        }

        // Reeds start at 74% of the width, to the right of the hole at 68%.
        int rx = (int)(w * 0.74f);
        while (rx < w)                                    // reeds, right of the dig only
        {
            int tall = 14 + rng.Next(16);
            int at = shore + 6 + rng.Next(10);
            // The lean runs -1..3, so most reeds tip right.
            float lean = ((float)rng.NextDouble() * 4f) - 1f;
            b.Line(new Vector2(rx, at), new Vector2(rx + lean, at - tall),
                rng.Next(2) == 0 ? Reed : ReedDark);
            b.Put((int)(rx + lean), at - tall, Frost);     // the head carries the rime
            b.Put((int)(rx + (lean * 0.7f)), at - (tall * 7 / 10), Frost);
            if (rng.Next(3) == 0) b.Oval((int)(rx + lean) - 1, at - tall - 4, (int)(rx + lean) + 1, at - tall, ReedDark);
            rx += 2 + rng.Next(3);
        }
        _back1 = b.Texture();
    }

    /// <summary>A low winter sun with a dithered halo.</summary>
    private static void SunDisc(SignatureArt.Bake b, int cx, int cy, int r)
    {
        // The halo reaches three radii out; its dither weight falls from about 0.9 at the disc
        // edge to 0 at 3r.
        for (int y = cy - (r * 3); y <= cy + (r * 3); y++)
        for (int x = cx - r * 3; x <= cx + (r * 3); x++)
        {
            float d = new Vector2(x - cx, y - cy).Length();
            if (d < r) b.Put(x, y, Sun);
            else if (d < r * 3 && Dither(x, y, (r * 3 - d) / (r * 2.2f)))
                b.Put(x, y, SignatureArt.Mix(Sun, SkyCold[3], 0.4f));
        }
    }

    /// <summary>A winter birch: bare trunk, forked branches, clumped snow.</summary>
    private static void Tree(SignatureArt.Bake b, int x, int foot, int tall, System.Random r, int k)
    {
        b.Line(new Vector2(x, foot), new Vector2(x, foot - tall), Bark);
        // Only stage trees (k = 2) get the lit second trunk line; the far close-view trees stay
        // one pixel wide.
        if (k > 1) b.Line(new Vector2(x + 1, foot), new Vector2(x + 1, foot - tall + 2), BarkLight);  // seen slant
        for (int c = 0; c < 3; c++)                         // branches fork up and out
            Branch(new Vector2(x, foot - (tall * (0.45f + (0.2f * c)))),
                ((c - 1) * 0.7f) + ((float)r.NextDouble() * 0.4f - 0.2f), tall * 0.35f, 0);
        for (int i = 0; i < tall; i++)                      // clumps of snow in the fork
        {
            int sx = x - (tall / 2) + r.Next(tall);
            int sy = foot - tall + r.Next((tall * 2) / 3);
            b.Put(sx, sy, SignatureArt.Mix(Frost, FrostShade, 0.3f));
        }

        void Branch(Vector2 from, float angle, float length, int depth)
        {
            var end = from + (new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * length);
            b.Line(from.Floor(), end.Floor(), depth == 0 ? Bark : BarkLight);
            b.Put((int)end.X, (int)end.Y, Frost);           // each tip with snow on it
            // Recursion stops at depth 2, so each fork ends in at most four twigs.
            if (depth >= 2) return;
            Branch(end, angle - 0.5f - ((float)r.NextDouble() * 0.3f), length * 0.65f, depth + 1);
            Branch(end, angle + 0.45f + ((float)r.NextDouble() * 0.3f), length * 0.6f, depth + 1);
        }
    }

    /// <summary>Surface y at scene x - the lake's bowl between its banks.</summary>
    private static float Ground(float x)
    {
        // Outside the lake plus a 10-pixel margin the ground sits at Surface, give or take one
        // rounded pixel of sine.
        if (x < RiverFrom - 10 || x > RiverTo + 10) return Surface + Mathf.Round(Mathf.Sin(x * 0.05f));   // the bank's grass top
        float t = Mathf.Clamp((x - RiverFrom + 10) / (RiverTo - RiverFrom + 20), 0f, 1f);
        // Inside, the bowl depth is 26 * sqrt(sin(pi t)): 0 at both edges and 26 at mid-lake, with
        // steep walls from the square root.
        return Surface + Mathf.Round(26f * Mathf.Pow(Mathf.Sin(Mathf.Pi * t), 0.5f));
    }

    private void BakeStage()
    {
        var o = _o2;
        // The land and tunnel are Track + 8 wider than the view so the pan, which clamps at 420,
        // never runs past their right edge.
        int w = _width2, h = _height2, track = w + Track + 8;

        // The sky above the ground: gradient, sun and the far hills.
        var sky = new SignatureArt.Bake(w, h + Above);
        // The sky texture is Above rows taller so it can slide down as the stage tilts without
        // showing its top.
        int groundTop = Above + o.Y;
        sky.Gradient(0, groundTop + Surface, SkyCold);
        SunDisc(sky, StageX(48f), groundTop + 20, 6);
        for (int x = 0; x < w; x++)
        {
            float top = groundTop + Surface - 12 - (5f * Mathf.Sin((x * 0.021f) + 2f)) - (3f * Mathf.Sin(x * 0.067f));
            for (int y = (int)top; y < h + Above; y++)
                sky.Put(x, y, y < top + 1f ? FarHillLight : Dither(x, y, 0.3f) ? FarHillLight : FarHill);
        }
        _sky2 = sky.Texture();

        var b = new SignatureArt.Bake(track, h);
        var r = new System.Random(13);
        _trees.Clear();
        for (int x = 0; x < track; x++)
        {
            float lx = x - o.X;
            float gy = o.Y + Ground(lx);
            // Water covers only columns where the bowl dips below the water top, so the shallow
            // rims stay dry bank.
            bool water = lx > RiverFrom - 10 && lx < RiverTo + 10 && gy > o.Y + WaterTop;
            // Dry columns get eight rows of grass and soil lip before the clay; under water the
            // gravel starts at once.
            int earth = (int)gy + (water ? 0 : 8);          // exposed bank below its lip
            int rootBase = o.Y + 84 + (int)(4f * Mathf.Sin(x * 0.045f));
            int bedTop = rootBase + 12 + (int)(2f * Mathf.Sin(x * 0.13f));
            // The bands run frost and grass, clay, gravel, sand and bed, and each test relies on
            // the one before it.
            int by = TerraceFloor(x);

            for (int y = Mathf.Max(0, (int)gy); y < h; y++)
            {
                Color c;
                if (y < earth)
                {
                    c = y == (int)gy ? Frost
                        : y == (int)gy + 1 ? FrostShade
                        : y < gy + 3 ? Grass
                        : Dither(x, y, 0.3f) ? SoilDark : Soil;
                }
                else if (water && y < gy + 3) c = SpeedFx.Hash((x * 5) + y, 21) < 0.5f ? Gravel : GravelLight;
                else if (y < rootBase)
                {
                    c = SpeedFx.Hash(x / 3 + y * 11, 22) < 0.15f ? ClayDark
                        : Dither(x, y, 0.2f + (0.2f * Mathf.Sin(y * 0.4f))) ? ClayLight : Clay;
                }
                else if (y < bedTop)                        // the gravel band between clay and sand
                {
                    c = SpeedFx.Hash((x / 2 * 7) + (y / 2 * 13), 23) < 0.5f ? Gravel
                        : SpeedFx.Hash(x, y) < 0.5f ? GravelLight : SandDark;
                }
                else if (y < by)
                    c = Dither(x, y, 0.25f) ? SandDark : Sand;
                else
                {
                    c = y == by ? BedLight
                        : SpeedFx.Hash((x / 4) + (y / 3 * 17), 24) < 0.2f ? BedDark
                        : Dither(x, y, 0.15f) ? BedLight : Bed;
                }
                b.Put(x, y, c);
            }

            if (water)
                for (int y = o.Y + WaterTop; y < (int)gy; y++)
                {
                    // The water darkens over 20 rows; past that depth is above 1 and every pixel
                    // is RiverDeep.
                    float depth = (y - o.Y - WaterTop) / 20f;
                    b.Put(x, y, y == o.Y + WaterTop ? RiverLight
                        : Dither(x, y, depth) ? RiverDeep : River);
                }
        }

        for (int i = 0; i < track / 4; i++)                // pebbles in the earth
        {
            int x = r.Next(track);
            int y = o.Y + 60 + r.Next(80);
            int s = 1 + r.Next(3);
            // Pebbles within six rows of the surface are dropped so none sit in the grass lip or
            // the water.
            if (y < o.Y + Ground(x - o.X) + 6) continue;
            b.Oval(x, y, x + s, y + s - (s > 1 ? 1 : 0), r.Next(2) == 0 ? GravelLight : Gravel);
        }

        for (int k = 0; k < track / 40; k++)               // the bed's own cracks
        {
            // Cracks start at least four rows under the terrace so they stay in the bed.
            int x = r.Next(track), y = TerraceFloor(x) + 4 + r.Next(30);   // below the terrace
            b.Line(new Vector2(x, y), new Vector2(x + 4 + r.Next(6), y + 3 + r.Next(4)),
                new Vector2(x + 8 + r.Next(8), y + 2 + r.Next(8)), BedDark);
        }

        // A fossil coil resting in the bed.
        Spiral(b, StageX(236f), TerraceFloor(StageX(236f)) + 22);
        // and a cut crystal, exposed in the bed's wall.
        int crx = StageX(342f), cry = TerraceFloor(crx) + 16;
        for (int k = 0; k < 5; k++)
        {
            int cx = crx + (k * 3) - 6, cb = 4 + (k * 7 % 5);
            b.Polygon(new[] { new Vector2(cx, cry), new Vector2(cx + 1.5f, cry - cb), new Vector2(cx + 3, cry) },
                k % 2 == 0 ? Crystal : SignatureArt.Mix(Crystal, Colors.White, 0.4f));
        }

        // The frozen birches stand on the banks, clear of the lake, each with
        // its roots reaching down into the cut earth.
        for (int x = -20; x < track - o.X; x += 26 + r.Next(30))
        {
            // Stage x from 126 to 404 is the lake and its shore reeds, so no birch stands there.
            if (x is > 126 and < 404) continue;
            int foot = (int)(o.Y + Ground(x)), tall = 24 + r.Next(14);
            // Each birch's scene x is recorded for the frost shedding in PaintStage, so this list
            // and the drawn trees always match.
            _trees.Add(x);
            Tree(b, StageX(x), foot, tall, r, 2);
            for (int k = 0; k < 4; k++)                 // the roots it left behind
                b.Line(new Vector2(StageX(x), foot + 2),
                    new Vector2(StageX(x) + ((k - 1.5f) * 6f), foot + 8 + r.Next(6)),
                    new Vector2(StageX(x) + ((k - 1.5f) * 9f), foot + 12 + r.Next(6)), Root);
        }
        foreach (int reedLine in new[] { 144, 382 })       // shore reeds at both edges of the lake
            for (int i = 0; i < 9; i++)
            {
                int x = StageX(reedLine + (i * 2) - 4 + r.Next(3));
                int ry = (int)(o.Y + Ground(reedLine + (i * 2))) + 1;
                int ht = 8 + r.Next(10);
                b.Line(new Vector2(x, ry), new Vector2(x + r.Next(3) - 1, ry - ht),
                    i % 2 == 0 ? Reed : ReedDark);
                b.Put(x, ry - ht, Frost);
            }

        _land2 = b.Texture();

        // THE TUNNEL, cut once at rest along the bore's curve: rim, lit rim,
        // hollow and the deep floor, each clipped below the ground.
        var tunnel = new SignatureArt.Bake(track, h);
        var line = new List<Vector2>();
        // The bore is sampled every 0.004 s up to the break-out only; later path points are never
        // cut.
        for (float t = Path[0].Item1; t <= Breaks; t += 0.004f)
            line.Add(At(t) + new Vector2(o.X, o.Y));
        // The rings are cut widest first, so each narrower one paints inside the last, leaving a
        // rim two pixels thick and a dark floor set five rows low.
        foreach (var (radius, dy, color) in new (int, int, Color)[] { (33, 0, Rim), (31, 1, RimLight), (29, 0, Hollow), (21, 5, HollowDeep) })
            for (int i = 0; i < line.Count; i += 2)
                Hole(line[i], radius, dy, color);
        for (int i = 1; i < line.Count; i++)              // loose grit along the level stretches
        {
            var p = line[i];
            var step = p - line[i - 1];
            // Grit goes only where the curve runs more across than down, about 30% of such
            // columns, 25 rows under the centre on the tunnel floor.
            if (Mathf.Abs(step.Y) < Mathf.Abs(step.X) && SpeedFx.Hash((int)p.X, 31) < 0.3f)
                Hole(p + new Vector2(0f, 25f), 1, 0, Rim);
        }
        _tunnel2 = tunnel.Texture();

        // StageX turns a scene x into a texture x by adding the layout offset.
        int StageX(float lx) => (int)(o.X + lx);

        // the bed's own ground, one rule
        int TerraceFloor(int x) => o.Y + 136 + (int)(6f * Mathf.Sin(x * 0.03f) + (3f * Mathf.Sin(x * 0.11f)));

        // ONE point into the bore, clipped to the cut ground.
        void Hole(Vector2 at, int radius, int dy, Color c)
        {
            for (int y = (int)at.Y - radius + dy; y <= (int)at.Y + radius + dy; y++)
                for (int x = (int)at.X - radius; x <= (int)at.X + radius; x++)
                {
                    float dx = x - at.X, ddy = y - at.Y - dy;
                    // The +3 keeps the hole three rows under the surface, so the frost and grass
                    // line stays unbroken over the tunnel.
                    if (dx * dx + ddy * ddy <= radius * radius && y >= o.Y + Ground(x - o.X) + 3)
                        tunnel.Put(x, y, c);
                }
        }
    }

    /// <summary>
    /// A fossil coil: an oval body with a spiral drawn outward from its centre
    /// and grooves around its rim.
    /// </summary>
    private static void Spiral(SignatureArt.Bake b, int cx, int cy)
    {
        b.Oval(cx - 8, cy - 7, cx + 8, cy + 7, FossilDark);
        b.Oval(cx - 7, cy - 6, cx + 7, cy + 6, Fossil);
        // 5.2 pi is about 2.6 turns; the radius grows from 1 to about 7.5, just inside the 7 by 6
        // body.
        for (float a = 0f; a < 5.2f * Mathf.Pi; a += 0.08f)
        {
            float rr = 1f + (a * 0.4f);
            b.Put(cx + (int)(rr * Mathf.Cos(a)), cy + (int)(rr * 0.85f * Mathf.Sin(a)), FossilDark);
        }
        for (int i = 0; i < 12; i++)                       // a few grooves across its side
        {
            var ang = i * Mathf.Tau / 12f;
            b.Line(new Vector2(cx + (4f * Mathf.Cos(ang)), cy + (3.4f * Mathf.Sin(ang))),
                   new Vector2(cx + (7f * Mathf.Cos(ang)), cy + (6f * Mathf.Sin(ang))), FossilDark);
        }
    }

    // ---------------------------------------------------------------- the MOVEMENT

    /// <summary>Close shake: a light tremor while bearing, hard at the dig, then it settles.</summary>
    public override Vector2I CloseView(float t)
    {
        // Before the dive the tremor is 1 on every third 15 fps step and 0 otherwise; it is 2
        // through the dig and 1 after 0.85.
        int amp = t < 0.5f ? ((SignatureArt.Step(t, 15f) % 3 == 0) ? 1 : 0) : t < 0.85f ? 2 : 1;
        int step = SignatureArt.Step(t, 24f);
        // The vertical shake is muted until the dive so the lock-on reads as sideways trembling.
        return new Vector2I(2 + Jolt(step % 2 == 0 ? amp : -amp), 2 + Jolt(step % 3 == 0 ? amp : 0) * (t >= 0.5f ? 1 : 0));
    }

    /// <summary>Centre of the solid pixels in the sprite's upper front (its head), else the box centre.</summary>
    private Vector2 Head(int frame)
    {
        var box = Sprite.Bounds(frame);
        float fromX = box.Position.X + (box.Size.X * 0.6f);
        float toY = box.Position.Y + (box.Size.Y * 0.6f);
        var sum = Vector2.Zero;
        int count = 0;
        // Only the upper 60% and the front 40% of the bounds are scanned, where the head is
        // expected.
        for (int y = (int)box.Position.Y; y < (int)toY; y++)
            for (int x = (int)fromX; x < (int)box.End.X; x++)
                if (Sprite.Solid(frame, x, y))
                {
                    sum += new Vector2(x, y);
                    count++;
                }
        // If that corner holds no solid pixel, the box centre stands in so the rings still have an
        // anchor.
        return count != 0 ? (sum / count).Floor() : box.GetCenter();
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        int w = _v1.X + 4, h = _v1.Y + 4;
        var (_, water, shore, foot) = CloseRows();
        var pen = Pen(c);
        c.DrawTexture(_back1, Vector2.Zero);

        for (int i = 0; i < 10; i++)                       // mist drifting over the ice
        {
            float x = Mathf.PosMod((SpeedFx.Hash(i, 11) * w) + (t * 10f), w + 30) - 15f;
            float y = water - 2 + (SpeedFx.Hash(i, 12) * (shore - water));
            pen.Blob(new (Vector2, Vector2)[]
            {
                (new Vector2(x, y).Floor(), new Vector2(8, 2)),
                (new Vector2(x + 6f, y - 1f).Floor(), new Vector2(5, 2)),
            }, new Color(Mist, 0.35f));
        }

        // The frame is held at the dive time so the body stops animating while it tips.
        int frame = SignatureArt.Step(Math.Min(t, Dive), 10f);
        var box = Sprite.Bounds(frame);
        var start = new Vector2(Mathf.Floor((w * 0.34f) - box.GetCenter().X), foot - box.End.Y);
        var hole = new Vector2(Mathf.Floor(w * 0.68f), foot);
        var centre = start + box.GetCenter();
        float turn = 0f;
        if (t >= Dive)                                     // it tips over and drops into the hole
        {
            float dive = SignatureArt.EaseIn(Mathf.Clamp((t - Dive) / (Under - Dive), 0f, 1f));
            turn = 1.45f * dive;
            centre = centre.Lerp(hole + new Vector2(-14f, -10f), dive)
                + new Vector2(0f, 220f * Mathf.Pow(Math.Max(0f, t - Under + 0.04f), 1.2f));
        }
        var at = (centre - box.GetCenter()).Floor();
        if (t < Dive) Sprite.Draw(c, frame, at, Colors.White, false, 0, int.MaxValue, false);
        else Sprite.DrawTurned(c, frame, at, Colors.White, turn, centre, false);

        // The near bank is laid back over the body, so it sinks into the ground.
        c.DrawTextureRectRegion(_back1, new Rect2(0, foot, w, h - foot), new Rect2(0, foot, w, h - foot));

        var head = at + Head(frame);
        if (t >= Bearing && t < Dive)                      // the lock-on rings
        {
            // The rings span the 0.22 s from Bearing to Dive; each ring lags the last by 0.3 in
            // size, and a ring is skipped outside 0..1.
            float k = (t - Bearing) / 0.22f;
            for (int i = 0; i < 3; i++)
            {
                float s = (k * 1.6f) - (i * 0.3f);
                if (s <= 0f || s >= 1f) continue;
                pen.Ring(head, new Vector2(6f + (40f * s), 4f + (26f * s)), new Color(Field, 1f - (s * 0.7f)), 2, 0);
                pen.Ring(head, new Vector2(5f + (40f * s), 3f + (26f * s)), new Color(_light, 1f - (s * 0.7f)), 1, 0);
            }
            pen.Sparkle((head + new Vector2(2f, -2f)).Floor(), 1 + (int)(4f * Mathf.Sin(Mathf.Pi * Math.Min(1f, k * 1.4f))),
                Colors.White, Colors.White, _light);
        }

        if (t >= 0.63f)                                    // the dig: mound, clods, cracks and dust
        {
            // dig is 0 at 0.63, the same time the drawing starts, so debris starts at the hole.
            float dig = t - Dive - 0.13f;
            _dig.Draw(c, Heap, (hole + new Vector2(0f, 3f)).Floor(), 52, false, 0, 96);
            pen.Oval(hole + new Vector2(0f, 1f), new Vector2(14f, 3f), HollowDeep);
            for (int i = 0; i < 16; i++)
            {
                float ang = Mathf.Pi * (1.15f + (0.7f * SpeedFx.Hash(i, 41)));
                float dist = 50f + (70f * SpeedFx.Hash(i, 42));
                var p = hole + (new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist * dig) + new Vector2(0f, 160f * dig * dig);
                // Debris that falls more than six rows below the ground line is dropped instead of
                // drawn over the bank.
                if (p.Y > foot + 6) continue;
                if (i < 4) _clods.Draw(c, 2 + i, p.Floor(), 48, false, 0, 96);
                else pen.Box(new Rect2(p.Floor(), new Vector2(2, 2)), i % 3 == 0 ? Frost : i % 3 == 1 ? Soil : SoilDark);
            }
            // Cracks reach full length 0.4 s into the dig; before that crack is 0 and the loop
            // draws none.
            float crack = SignatureArt.EaseOut(dig / 0.4f);
            for (int n = 0; n < 3 && crack > 0f; n++)      // cracks running out through the frost
            {
                var line = new Vector2[10];
                for (int k = 0; k < line.Length; k++)
                {
                    float run = k / 9f * crack;
                    float jag = (k % 2 == 0 ? -1 : 1) * (1f + (2f * SpeedFx.Hash(k, n + 7)));
                    // The three cracks fan out at -10, 0 and +10 rows and reach 40%, 55% and 70%
                    // of the way from the hole to the right edge.
                    line[k] = (hole + new Vector2(12f + (run * (w - hole.X) * (0.4f + (0.15f * n))), ((n - 1) * 10 * run) + jag)).Floor();
                }
                pen.Path(line, SignatureArt.Mix(GrassDark, FrostShade, 0.35f));
            }
            float dust = Mathf.Clamp(dig / 0.5f, 0f, 1f);
            pen.Blob(new (Vector2, Vector2)[]
            {
                ((hole + new Vector2(-6f, -6f - (10f * dust))).Floor(), new Vector2(10f + (10f * dust), 6f + (6f * dust))),
                ((hole + new Vector2(8f, -4f - (8f * dust))).Floor(), new Vector2(8f + (8f * dust), 5f + (5f * dust))),
            }, new Color(SignatureArt.Mix(Soil, Frost, 0.5f), 0.6f * (1f - (dust * 0.6f))));
        }

        for (int i = 0; i < 18; i++)                       // frost motes over the near bank
        {
            float x = w * (0.74f + (0.26f * SpeedFx.Hash(i, 51)));
            float fall = Mathf.PosMod((t * (30f + (20f * SpeedFx.Hash(i, 52)))) + (i * 7), h - shore + 20);
            pen.Dot(new Vector2(Mathf.Floor(x), Mathf.Floor(shore - 20 + fall)), Frost, 1);
        }
    }

    /// <summary>The bore's place at t: a Catmull-Rom curve through Path.</summary>
    private static Vector2 At(float t)
    {
        if (t <= Path[0].Item1) return Path[0].Item2;
        for (int i = 0; i + 1 < Path.Length; i++)
        {
            if (t > Path[i + 1].Item1) continue;
            var p0 = Path[Math.Max(0, i - 1)].Item2;
            var p1 = Path[i].Item2;
            var p2 = Path[i + 1].Item2;
            var p3 = Path[Math.Min(Path.Length - 1, i + 2)].Item2;
            // u is the 0..1 share of this segment; the end points are reused as neighbours, so the
            // curve still passes through the first and last keys.
            float u = (t - Path[i].Item1) / (Path[i + 1].Item1 - Path[i].Item1);
            float u2 = u * u, u3 = u2 * u;
            return 0.5f * ((2f * p1) + ((p2 - p0) * u) + (((2f * p0) - (5f * p1) + (4f * p2) - p3) * u2)
                + (((3f * p1) - p0 - (3f * p2) + p3) * u3));
        }
        // Past the last key the bore stays at the final point.
        return Path[^1].Item2;
    }

    /// <summary>The bore's slope at t, clamped so the body never stands on end.</summary>
    private static float Heading(float t) => Mathf.Clamp(Mathf.Atan2((At(t + 0.02f) - At(t - 0.02f)).Y, (At(t + 0.02f) - At(t - 0.02f)).X), -1.1f, 1.1f);

    /// <summary>The camera's pan, following the bore until the exit.</summary>
    private static float Pan(float t) => Mathf.Round(Mathf.Clamp(At(System.Math.Min(t, ExitFrom)).X - 112f, 0f, 420f));

    /// <summary>The camera's tilt: it rises as the bore goes deep.</summary>
    private static float Tilt(float t) => Mathf.Round(Mathf.Clamp((44f - At(System.Math.Min(t, 3.05f)).Y) * 0.9f, 0f, 40f));

    public override Vector2I StageView(float t)
    {
        float breaking = t - Breaks;                       // the break-out through the far bank
        float hitting = t - Boulder;                       // the boulder's catch
        int step = SignatureArt.Step(t, 24f);
        // The break-out shake is checked first so it overrides the boulder jolt; it is 2 for 0.14
        // s, then 1 until 0.32 s.
        if (breaking is >= 0f and < 0.32f)
        {
            int j = Jolt(breaking < 0.14f ? 2 : 1);
            return new Vector2I(step % 2 == 0 ? j : -j, step % 3 == 0 ? j : -j);
        }
        if (hitting is >= 0f and < 0.16f)
            return new Vector2I(step % 2 == 0 ? Jolt(1) : -Jolt(1), 0);
        // After the break-out the stage is still; only the bore before it carries the rumble.
        if (t >= Breaks)
            return Vector2I.Zero;
        return new Vector2I(0, step % 4 == 0 ? Jolt(1) : 0);   // the rumble of the bore
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float pan = t - CardFrom;
        // The card slides in from past the left edge over 0.22 s and leaves by its own width over
        // 0.2 s after ExitFrom.
        float slide = -(screen.X + 50f) * (1f - SignatureArt.EaseOut(pan / 0.22f));
        float drop = pan < 0.5f ? Jolt(SignatureArt.Step(t, 20f) % 2 == 0 ? 4 : -4) * (1f - (pan / 0.5f)) : 0f;
        return new Vector2(Snap(slide + (screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f))), Snap(drop));
    }

    /// <summary>
    /// STAGE: the lake in cross-section, the tunnel revealed behind the Onix as
    /// it bores, the boulder caught on the way and the break-out at the far bank.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        var pen = Pen(c);
        float pan = Pan(t), tilt = Tilt(t);
        // Everything on the stage rides the same pan and tilt.
        Vector2 S(Vector2 m) => new Vector2(o.X + m.X - pan, o.Y + m.Y + tilt).Floor();

        // The sky moves at 40% of the tilt.
        c.DrawTexture(_sky2, new Vector2(0, 46 - 90 + Mathf.Round(tilt * 0.4f)));
        c.DrawTexture(_land2, new Vector2(-pan, tilt));

        for (int i = 0; i < 26; i++)                       // ripples drifting under the ice
        {
            float x = 150f + Mathf.PosMod((SpeedFx.Hash(i, 61) * 400f) + (t * 18f), 230f);
            float y = 47f + (SpeedFx.Hash(i, 62) * 16f);
            // Ripples below the bowl's surface would be inside the bank, so they are skipped.
            if (y >= Ground(x) - 1) continue;
            pen.Box(new Rect2(S(new Vector2(x, y)), new Vector2(3f + (4f * SpeedFx.Hash(i, 63)), 1f)), new Color(RiverLight, 0.6f));
        }
        for (int i = 0; i < 5; i++)                        // ice floes on the surface
        {
            var at = S(new Vector2(156f + Mathf.PosMod((SpeedFx.Hash(i, 64) * 300f) + (t * 8f), 210f), 45f));
            pen.Box(new Rect2(at, new Vector2(8f + (6f * SpeedFx.Hash(i, 65)), 2f)), Ice);
            pen.Box(new Rect2(at + new Vector2(1f, 2f), new Vector2(6f + (6f * SpeedFx.Hash(i, 65)), 1f)), IceShade);
        }
        for (int i = 0; i < 9; i++)                        // the lake's own mist
        {
            var at = S(new Vector2(140f + Mathf.PosMod((SpeedFx.Hash(i, 66) * 400f) + (t * 12f), 250f), 42f - (3f * SpeedFx.Hash(i, 67))));
            pen.Blob(new (Vector2, Vector2)[] { (at, new Vector2(10, 2)), (at + new Vector2(7, -1), new Vector2(6, 2)) }, new Color(Mist, 0.4f));
        }

        // The boulder stays put until the catch, then the shard burst takes over.
        if (t < Boulder) Stone(pen, S(Rock0));

        var d = At(t);
        // The tunnel is shown only up to the bore's head, capped at the break-out key; after
        // Breaks the whole cut is shown.
        float cut = (t >= Breaks ? 9999f : Math.Min(d.X, Path[5].Item2.X)) + o.X;
        // The reveal cannot be wider than the tunnel texture.
        cut = Math.Min(cut, _width2 + Track + 8);
        if (cut > 0) c.DrawTextureRectRegion(_tunnel2, new Rect2(-pan, tilt, cut, _height2), new Rect2(0, 0, cut, _height2));

        foreach (int x in _trees)                          // frost sheds down each birch as the bore passes under
        {
            float passes = PassUnder(x);
            float rel = t - passes;
            // Each birch sheds frost for 1.2 s after the bore passes, fading linearly.
            if (rel < 0f || rel > 1.2f) continue;
            for (int i = 0; i < 12; i++)
            {
                var p = S(new Vector2(x - 10 + (20f * SpeedFx.Hash(i, x)), 10f + (22f * SpeedFx.Hash(i, x + 1)) + (rel * (30f + (20f * SpeedFx.Hash(i, 3))))));
                // Flakes are drawn only above the surface line so none fall into the earth.
                if (p.Y < S(new Vector2(0, Surface)).Y) pen.Dot(p, new Color(Frost, 1 - (rel / 1.2f)), 1);
            }
        }

        int frame = SignatureArt.Step(t, 14f);
        var box = Sprite.Bounds(frame);
        var head = S(d);
        float heading = Heading(t);
        if (t >= ExitFrom)
            for (int i = 3; i >= 1; i--)                   // the ride's own afterimages
            {
                var prev = S(At(t - (i * 0.04f)));
                Sprite.DrawTurned(c, frame, (prev - box.GetCenter()).Floor(), new Color(_light, (4 - i) / 12f), Heading(t - (i * 0.04f)), prev, true);
            }
        Sprite.DrawTurned(c, frame, (head - box.GetCenter()).Floor(), Colors.White, heading, head);

        // The snout sits just under half the sprite's width ahead of the head along the heading.
        var snout = head + (new Vector2(Mathf.Cos(heading), Mathf.Sin(heading)) * (box.Size.X * 0.48f));
        if (t < Breaks)                                    // grit streaming back past the snout
            for (int i = 0; i < 8; i++)
            {
                float age = Mathf.PosMod(t * 5f + (i * 0.13f), 1);
                var at = snout + new Vector2(-age * 20f + (6f * SpeedFx.Hash(i, 71)), -10f + (20f * SpeedFx.Hash(i, 72)) + (age * age * 14f));
                pen.Box(new Rect2(at.Floor(), new Vector2(2, 2)), new Color(i % 3 == 0 ? Rim : i % 3 == 1 ? RimLight : Clay, 1 - age));
            }

        float hit = t - Boulder;
        if (hit is >= 0f and < 0.75f)
        {
            var rock = S(Rock0);
            if (hit < 0.12f) _dig.Draw(c, Pop, rock, 48, false, 0, 96);   // the catch's first frame
            for (int i = 0; i < 7; i++)                    // shards fly out, then are drawn into the Onix
            {
                var ang = Mathf.Tau * i / 7f + 0.4f;
                var dist = SignatureArt.EaseOut(System.Math.Min(1f, hit / 0.22f)) * (14f + (8 * SpeedFx.Hash(i, 81)));
                var a = rock + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist;
                // Shards fly out over the first 0.22 s, then are pulled into the head over the
                // next 0.4 s and vanish when they arrive.
                var s = SignatureArt.EaseIn(Mathf.Clamp((hit - 0.22f) / 0.4f, 0f, 1f));
                var pos = a.Lerp(head, s);
                if (s < 1) _stones.Draw(c, System.Math.Min(5, 1 + (i % 4) + (int)(s * 2)), pos.Floor(), 48, false, 0, 96);
            }
            // The glow lights from 0.5 to 0.75 s after the catch and fades as the shards finish.
            float roll = (hit - 0.5f) / 0.25f;             // the glow as the rock is taken in
            if (roll is >= 0f and < 1f)
                Sprite.DrawTurned(c, frame, (head - box.GetCenter()).Floor(), new Color(_light, Bright(0.6f) * (1 - roll)), heading, head, true);
        }

        var bore = t - Breaks;
        // Dirt begins to shake 0.1 s before Breaks, ahead of the mound and burst.
        if (bore >= -0.1f)
        {
            // The break-out at the far bank: mound, burst and thrown earth.
            var reed = S(new Vector2(Path[5].Item2.X + 6, Ground(Path[5].Item2.X + 6)));
            if (bore >= 0) pen.Oval(reed + new Vector2(0, 1), new Vector2(18, 3), HollowDeep);
            if (bore >= 0) _dig.Draw(c, Heap, reed + new Vector2(0, 4), 52, false, 0, 96);   // the mound
            if (bore < 0) for (int i = 0; i < 6; i++)      // dirt trembling before the break
                    pen.Box(new Rect2((reed + new Vector2(-12 + (24f * SpeedFx.Hash(i, SignatureArt.Step(t, 20f))), -1)).Floor(), new Vector2(2, 1)), Soil);
            if (bore is >= 0f and < 0.12f) _dig.Draw(c, Pop, reed + new Vector2(0, -6), 48, false, 0, 96);   // this burst
            for (int i = 0; i < 26 && bore is >= 0f and < 1.2f; i++)
            {
                var ang = -Mathf.Pi * (0.15f + (0.7f * SpeedFx.Hash(i, 91)));             // up and out
                var dist = 70 + (90 * SpeedFx.Hash(i, 92));
                var p = reed + (new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist * bore) + (Vector2.Down * 170 * bore * bore);
                // Debris more than four rows under the break point is dropped.
                if (p.Y > reed.Y + 4) continue;
                if (i < 6) (i % 2 == 0 ? _stones : _clods).Draw(c, i % 6, p.Floor(), 48, false, 0, 96);
                else pen.Box(new Rect2(p.Floor(), new Vector2(i % 4 == 0 ? 2 : 1, 2)), i % 3 == 0 ? Frost : i % 3 == 1 ? Soil : Grass);
            }
        }
    }

    /// <summary>When the bore passes under stage x, or 99 if it never does.</summary>
    private static float PassUnder(float x) { for (float t = Path[0].Item1; t < Breaks; t += 0.02f) if (At(t).X + Bore >= x) return t; return 99f; }

    /// <summary>A hard-edged boulder.</summary>
    private static void Stone(PixelPen pen, Vector2 at)
    {
        pen.Oval(at + new Vector2(0, 1), new Vector2(12, 9), BedDark);
        pen.Oval(at, new Vector2(11, 8), Bed);
        pen.Oval(at + new Vector2(-3, -3), new Vector2(6, 4), BedLight);
        pen.Line(at + new Vector2(2, -2), at + new Vector2(6, 4), BedDark);
    }

    /// <summary>Three flashes: the dig, the boulder caught, the break-out.</summary>
    public override float Flash(float t)
    {
        // The dig's flash runs 0.58 to 0.62, just before the dig's debris begins at 0.63.
        if (t is >= 0.58f and < 0.62f) return Bright(0.30f);       // the dig's burst
        if (t is >= Boulder and < Boulder + 0.04f) return Bright(0.35f);       // the boulder catches
        if (t is >= Breaks and < Breaks + 0.06f) return Bright(0.45f);         // it breaks out
        return 0f;
    }
}
