using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace TorsaTec.Game;

/// <summary>Diglett and Dugtrio.</summary>
///
/// <remarks>In the close-up the digger sinks into the ground beside the running rival and burrows on
/// ahead of it, a ridge of dirt rising as it goes. On the field a ridge tracks with the camera to the
/// hole, the digger pops out of it on a rise, clods fly, and a flag is flung onto the mound.
/// </remarks>
public sealed class UndergroundScene : CutawayScene
{
    // ---- Close stage
    private const float Horizon1 = 42f;
    private const float Lane1 = 78f;
    private const float HomeX1 = 46f;
    private const float RivalX1 = 104f;
    private const float Track1 = 64f;
    private const float Look = .24f;
    private const float Sink = .44f;
    private const float Gone = .56f;
    private const float Burrow1 = 150f;

    // ---- Field
    private const int Horizon = 72;
    private const int FarLane = 104;
    private const int Lane = 120;
    private const int FairEdge = Lane + 26;
    private const float Pack = 100f;
    private const float RivalX = 150f;
    private const float HumpFrom = -30f;
    private const float PopX = 208f;
    private const float Pop = 1.86f;
    private const float Rise = .16f;

    /// <summary>How long the flag flies before it lands on the mound.</summary>
    private const float FlagFor = .6f;

    private const float FlagLandX = 168f;

    // ---- Loop
    private const int Period = 320;

    // ---- Frames of the dig sheet
    private const int Heap = 0;
    private const int Burst = 1;
    private static readonly MoveSheet DigSheet = new("PRAS-Dig");
    private static readonly MoveSheet RockSheet = new("PRAS-Rock");
    private static readonly Dictionary<string, Kind> Kinds = new()
    {
        ["diglett"] = new Kind(10, 14f, false),
        ["dugtrio"] = new Kind(8, 14f, true),
    };
    private static readonly Color[] Sky = [SignatureArt.Rgb(98, 150, 214), SignatureArt.Rgb(134, 182, 232), SignatureArt.Rgb(178, 210, 238), SignatureArt.Rgb(222, 230, 232), SignatureArt.Rgb(246, 236, 210)];
    private static readonly Color Sun = SignatureArt.Rgb(255, 250, 226), SunGlow = SignatureArt.Rgb(255, 236, 178), Cloud = SignatureArt.Rgb(250, 246, 240), CloudShade = SignatureArt.Rgb(206, 216, 232);
    private static readonly Color TreeFar = SignatureArt.Rgb(104, 138, 132), Tree = SignatureArt.Rgb(58, 98, 74), TreeDark = SignatureArt.Rgb(40, 72, 60), TreeLit = SignatureArt.Rgb(138, 170, 92);
    private static readonly Color Mist = SignatureArt.Rgb(232, 238, 236), Lake = SignatureArt.Rgb(170, 200, 214), LakeLit = SignatureArt.Rgb(236, 240, 230);
    private static readonly Color Wall = SignatureArt.Rgb(238, 232, 216), WallShade = SignatureArt.Rgb(196, 192, 186), Roof = SignatureArt.Rgb(160, 72, 58), RoofDark = SignatureArt.Rgb(118, 52, 48), Glass = SignatureArt.Rgb(88, 110, 130);
    private static readonly Color StripeA = SignatureArt.Rgb(122, 188, 78), StripeB = SignatureArt.Rgb(108, 176, 70), Rough = SignatureArt.Rgb(72, 130, 54), RoughDark = SignatureArt.Rgb(56, 106, 46), Haze = SignatureArt.Rgb(176, 206, 170);
    private static readonly Color Green = SignatureArt.Rgb(140, 206, 96), GreenB = SignatureArt.Rgb(130, 198, 88), Fringe = SignatureArt.Rgb(96, 160, 62), Sand = SignatureArt.Rgb(236, 220, 168), SandShade = SignatureArt.Rgb(206, 186, 136);
    private static readonly Color Soil = SignatureArt.Rgb(122, 82, 50), SoilDark = SignatureArt.Rgb(84, 54, 36), SoilLit = SignatureArt.Rgb(164, 118, 74), Turf = SignatureArt.Rgb(110, 176, 70), TurfLit = SignatureArt.Rgb(156, 210, 104);
    private static readonly Color Dew = SignatureArt.Rgb(255, 255, 255), Spray = SignatureArt.Rgb(222, 240, 255), Shadow = SignatureArt.Rgb(44, 92, 58);
    private static readonly Color Rival = SignatureArt.Rgb(52, 62, 70), RivalShade = SignatureArt.Rgb(38, 46, 54);
    private static readonly Color Rim = SignatureArt.Rgb(255, 238, 196), EyeShine = SignatureArt.Rgb(255, 250, 230);
    private static readonly Color Pole = SignatureArt.Rgb(244, 244, 238), PoleShade = SignatureArt.Rgb(176, 176, 170), Flag = SignatureArt.Rgb(226, 52, 48), FlagDark = SignatureArt.Rgb(170, 34, 40), Cup = SignatureArt.Rgb(30, 34, 30);

    private sealed record Kind(int Texel, float Fps, bool Trio);

    // ---- Close-up state
    private Kind _kind;
    private int _bottom;
    private Vector2I _v1;
    private Vector2I _o2;
    private Vector2 _c0;
    private int _width2;
    private int _height2;
    private float _k;
    private ImageTexture _back1;
    private ImageTexture _back2;
    private MoveSheet _clods = RockSheet;
    private MoveSheet _heap = DigSheet;

    /// <summary>The recolour, read off the sprite instead of guessed at: the bottom fifth of the first
    /// frame gives the earth's busiest colours, sorted by brightness into a ramp with a highlight on
    /// top.</summary>
    protected override bool Load()
    {
        // Fails the load when the species has no entry in Kinds or either move sheet has no image,
        // so the scene is never set up half-ready.
        if (!Kinds.TryGetValue(Species, out var kind) || DigSheet.Sheet == null || RockSheet.Sheet == null)
        {
            return false;
        }

        _kind = kind;
        // Scale from sprite texels to close-stage pixels: a texel of 8 gives 1, Diglett's 10 gives
        // .8, Dugtrio's 8 gives 1.
        _k = 8f / kind.Texel;
        // The lowest ink edge over all frames, so the sink depth and the rise out of the hole
        // clear every frame and not just the first.
        for (int g = 0; g < Sprite.Count; g++)
        {
            _bottom = Math.Max(_bottom, (int)Sprite.Bounds(g).End.Y);
        }

        var b = Sprite.Bounds(0);
        var tally = new Dictionary<uint, (Color c, int n)>();
        // Reads only the bottom fifth of frame 0: with a frame 50 tall, rows End.Y-10 up to
        // End.Y-1.
        for (int y = (int)(b.End.Y - (b.Size.Y * .2f)); y < (int)b.End.Y; y++)
        {
            for (int x = (int)b.Position.X; x < (int)b.End.X; x++)
            {
                // Pixels with a luma of .12 or less are skipped, so outline and near-black shading
                // never count as earth colours.
                if (Sprite.ColorAt(0, x, y) is { } c && Luma(c) > .12f)
                {
                    // Keys on 8-bit RGB and drops alpha, so shades that differ only in alpha count
                    // as one colour.
                    uint key = (uint)((c.R8 << 16) | (c.G8 << 8) | c.B8);
                    tally[key] = (c, tally.TryGetValue(key, out var t) ? t.n + 1 : 1);
                }
            }
        }

        List<(Color c, int n)> earth = new(tally.Values);
        // Sorts by count, most frequent first; the top three become ramp stops.
        earth.Sort((p, q) => q.n.CompareTo(p.n));
        // SoilDark always opens the ramp, so even a sprite with no earth pixels gives a dark base.
        List<Color> stops = [SoilDark];
        for (int i = 0; i < Math.Min(3, earth.Count); i++)
        {
            stops.Add(earth[i].c);
        }

        // With fewer than two sampled colours the stock Soil and SoilLit fill in, so the ramp has
        // at least three stops before sorting.
        if (stops.Count < 3)
        {
            stops.AddRange([Soil, SoilLit]);
        }

        // Orders the stops dark to light, so a higher luma reads a brighter stop in RampAt.
        stops.Sort((p, q) => Luma(p).CompareTo(Luma(q)));
        // Adds a highlight 35% toward white above the brightest stop, which makes the ramp's top.
        stops.Add(SignatureArt.Mix(stops[^1], Colors.White, .35f));
        var ramp = stops.ToArray();
        // Clod colours are scaled by StageFrom and the heap's by 1.1; RampAt clamps both to 0..1,
        // so values above 1 land on the highlight.
        _clods = RockSheet.Recolored(c => RampAt(ramp, Luma(c) * StageFrom));
        _heap = DigSheet.Recolored(c => RampAt(ramp, Luma(c) * 1.1f));
        return true;
    }

    private static float Luma(Color c) => .3f * c.R + .59f * c.G + .11f * c.B;

    /// <summary>The ramp read at quarter steps between its stops.</summary>
    private static Color RampAt(Color[] stops, float k)
    {
        // Position along the ramp: with 5 stops and k = .6, t = 2.4, between stops 2 and 3.
        float t = Mathf.Clamp(k, 0f, 1f) * (stops.Length - 1);
        // Capped at Length - 2, so k = 1 reads the last pair at a blend of 1 and never indexes
        // past the end.
        int i = Math.Min(stops.Length - 2, (int)t);
        // The blend is rounded to quarters, so each pair of stops gives only five shades; t = 2.4
        // blends .4, which rounds to .5.
        return SignatureArt.Mix(stops[i], stops[i + 1], Mathf.Round((t - i) * 4f) / 4f);
    }

    public override int CloseTexel => _kind.Texel;
    public override Color NameEdge => SignatureArt.Rgb(96, 58, 30);

    public override CutawayCue[] Cues
    {
        get
        {
            List<CutawayCue> c =
            [
                // The opening and the look back.
                CutawayCue.Sound(0f, "DUN_Tile_Step", .35f), CutawayCue.Sound(.03f, "DUN_Mist", .18f),
                CutawayCue.Sound(Look, "DUN_Leer", .3f), CutawayCue.Cry(Look + .06f, .7f),
                // The sink into the ground.
                CutawayCue.Sound(Sink, "DUN_Dig", .75f),
                // The burrow as the ridge rises.
                CutawayCue.Sound(.58f, "DUN_Rock_Climb", .4f), CutawayCue.Sound(.94666666f, "DUN_Bounced", .4f),
                CutawayCue.Sound(1.0699999f, "DUN_Dig", .45f), CutawayCue.Sound(1.09999990f, "DUN_Tile_Step", .35f),
                CutawayCue.Sound(PassAt - .02f, "DUN_Bounced", .4f),
                // The pop out of the hole, the hop, the flag.
                CutawayCue.Sound(Pop - .07f, "DUN_Stat_Up", .45f), CutawayCue.Sound(Pop, "DUN_Rock_Smash", .7f), CutawayCue.Cry(Pop + .06f, .8f),
                CutawayCue.Sound(Pop + .6f, "DUN_Throw_Spike", .45f), CutawayCue.Sound(HopAt, "DUN_Bounced", .35f), CutawayCue.Sound(2.93f, "DUN_Speed_Up", .45f),
            ];
            // The heavier burrow.
            if (_kind.Trio)
            {
                // The trio's extra rumbles: one as it goes under and one just after the pop.
                c.Add(CutawayCue.Sound(Gone, "DUN_Rock_Tomb", .35f));
                c.Add(CutawayCue.Sound(1.88f, "DUN_Rock_Tomb", .5f));
            }

            // The list is put together by story beat, not by time, so it is sorted here to keep
            // the cues in time order.
            c.Sort((a, b) => a.At.CompareTo(b.At));
            return [.. c];
        }
    }

    /// <summary>When the ridge passes the rival on the field.</summary>
    private static float PassAt => 1.662605f;

    /// <summary>The rival's hop after the pop.</summary>
    private static float HopAt => 2.64f;

    // ---- Close stage
    /// <summary>A close-stage length, in screen pixels.</summary>
    private float C(float x) => x * _k;

    /// <summary>A close-stage point, screen.</summary>
    private Vector2 C(float x, float y) => _c0 + (new Vector2(x, y) * _k);

    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Centres the 160 by 90 close stage on the view plus its two-pixel margin, floored so it
        // stays on whole pixels.
        _c0 = new Vector2(
            Mathf.Floor(((_v1.X + 2) - Mathf.Round(C(160f))) / 2f),
            Mathf.Floor(((_v1.Y + 2) - Mathf.Round(C(90f))) / 2f));
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        // The close backdrop runs down to the close horizon, one row past it so the last row meets
        // the grass.
        _back1 = Backdrop(_v1.X + 2, (int)C(0f, Horizon1).Y + 1, C(1), C(0f, 0f), 31);
        // The field backdrop is one Period wider than the view, so it can scroll by up to 320
        // pixels without showing an edge.
        _back2 = Backdrop(_width2 + Period, _o2.Y + Horizon + 1, 1f, new Vector2(_o2.X, _o2.Y), 32);
    }

    /// <summary>Sky and horizon: the sun, the clouds, the tree line, the buildings and lakes, the ground
    /// mist. Detail, so it scales with the cell.</summary>
    private static ImageTexture Backdrop(int width, int height, float s, Vector2 o, int seed)
    {
        SignatureArt.Bake image = new(width, height);
        // Bottom row of the image; the tree line, buildings and mist all sit on it.
        int meet = height - 1;
        image.Gradient(0, meet + 1, Sky);
        // A fixed seed gives the same clouds and trees on every bake; 31 and 32 keep the two
        // backdrops apart.
        Random r = new(seed);
        Vector2 sun = o + (new Vector2(HomeX1, 30f) * s);
        for (int y = 0; y < meet; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float d = new Vector2(x, y).DistanceTo(sun);
                if (d < 7f * s)
                {
                    image.Put(x, y, Sun);
                }
                else if (d < 12f * s && ((x + y) % 2 == 0 || d < 9f * s))
                {
                    image.Put(x, y, SunGlow);
                }
            }
        }

        // Clouds.
        for (int i = 0; i < 6; i++)
        {
            int cx = r.Next(width);
            int row = (int)(o.Y + ((8 + r.Next(30)) * s));
            int size = (int)((14 + r.Next(20)) * s);
            for (int puff = 0; puff < 4; puff++)
            {
                int px = cx + (int)(((puff - 1.5f) * size) * .45f);
                int pr = (int)(size * (.35f + (.12f * (puff % 2))));
                image.Oval(px - pr, row - (pr / 2) - (int)(2f * s), px + pr, row + (pr / 3), Cloud);
            }

            image.Oval(cx - size, row, cx + size, row + Math.Max(1, (int)(2f * s)), CloudShade);
        }

        for (int x = 0; x < width; x++)
        {
            // Two sine waves in unscaled units, so the far tree line keeps its shape at any scale;
            // its height stays between 1 and 11 units above the meet.
            int ridge = (int)(meet - (((6f + (3f * Mathf.Sin((x / s * .05f) + 1f))) + (2f * Mathf.Sin(x / s * .13f))) * s));
            for (int y = ridge; y <= meet; y++)
            {
                image.Put(x, y, TreeFar);
            }
        }

        float tx = -20f * s;
        // Starts and ends 20 units past both edges so crowns cut by the border still fill the
        // corners.
        while (tx < width + (20f * s))
        {
            // One tree in four is a tall narrow cone; the rest are broad rounded crowns.
            bool cone = r.Next(4) == 0;
            float rad = (cone ? 4 + r.Next(2) : 8 + r.Next(6)) * s;
            float ty = (cone ? 22 + r.Next(6) : 10 + r.Next(8)) * s;
            int left = (int)(tx - rad), right = (int)(tx + rad), top = (int)(meet - (2f * s) - ty), bottom = meet;
            image.Oval(left, top, right, bottom, TreeDark);
            image.Oval(left, top, right - (int)(rad * .35f), bottom - (int)(ty * .2f), Tree);
            image.Oval(left, top + (int)(ty * .1f), left + (int)(rad * .7f), top + (int)(ty * .5f), TreeLit);
            tx += (10 + r.Next(14)) * s;
        }

        // Buildings and lakes at the loop spacing.
        for (int x = 0; (x * Period * s) < width + (320f * s); x++)
        {
            float tex = o.X + ((250 + (x * Period)) * s);
            int left = (int)(tex - (22f * s)), right = (int)(tex + (22f * s));
            int top = (int)(meet - (12f * s)), eaves = (int)(meet - (8f * s));
            image.Polygon([new Vector2(left - (2f * s), eaves), new Vector2(left + (6f * s), top), new Vector2(right - (6f * s), top), new Vector2(right + (2f * s), eaves)], Roof);
            image.Polygon([new Vector2(left - (2f * s), eaves), new Vector2(right + (2f * s), eaves), new Vector2(right + (2f * s), eaves + s), new Vector2(left - (2f * s), eaves + s)], RoofDark);
            image.Polygon([new Vector2(left, eaves + s), new Vector2(right, eaves + s), new Vector2(right, meet + 1), new Vector2(left, meet + 1)], Wall);
            image.Polygon([new Vector2(tex + (8f * s), eaves + s), new Vector2(right, eaves + s), new Vector2(right, meet + 1), new Vector2(tex + (8f * s), meet + 1)], WallShade);
            for (int w = 0; w < 6; w++)
            {
                float wx = left + (((4 + (w * 7)) * s));
                image.Polygon([new Vector2(wx, eaves + (3f * s)), new Vector2(wx + (3f * s), eaves + (3f * s)), new Vector2(wx + (3f * s), eaves + (6f * s)), new Vector2(wx, eaves + (6f * s))], Glass);
            }

            image.Oval((int)(tex - (60f * s)), (int)(meet - s), (int)(tex - (20f * s)), meet + (int)s, Lake);
            image.Oval((int)(tex - (52f * s)), meet, (int)(tex - (34f * s)), meet, LakeLit);
        }

        // Ground mist rising.
        for (int y = (int)(meet - (4f * s)); y <= meet; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Mist thins with height: the cutoff climbs from .35 at four units above the meet
                // to .9 at the meet, so the lowest rows are almost solid.
                if (SpeedFx.Hash(x / System.Math.Max(1, (int)(3f * s)), (y * 7) + seed) < .35f + (.55f * (y - (meet - (4f * s))) / (4f * s)))
                {
                    image.Put(x, y, Mist);
                }
            }
        }

        return image.Texture();
    }

    /// <summary>A row of alternating bands scrolling with the camera, scaled by depth; too narrow to
    /// read, the row is one blended colour.</summary>
    private static void Stripes(PixelPen pen, int y, float x0, float x1, float p, float cam, float band, float cx, Color a, Color b, float haze)
    {
        a = SignatureArt.Mix(a, Haze, haze);
        b = SignatureArt.Mix(b, Haze, haze);
        // Bands under three pixels wide would flicker as they scroll, so the row gets the average
        // of the two colours.
        if ((band * p) < 3f)
        {
            pen.Box(new Rect2(Mathf.Floor(x0), y, Mathf.Floor(x1) - Mathf.Floor(x0), 1f), SignatureArt.Mix(a, b, .5f));
            return;
        }

        // The first band under x0, found by inverting the screen mapping so the loop starts at the
        // left edge.
        int first = (int)Mathf.Floor((((x0 - cx) / p) + cam) / band);
        // Capped at 400 bands, so the loop stops even if the bands are tiny.
        for (int l = first; l < first + 400; l++)
        {
            // Bands sit at a fixed world spacing about the centre cx, spread by depth p, so nearer
            // rows spread wider while scrolling with cam.
            float left = Mathf.Floor(cx + (p * ((l * band) - cam)));
            float right = Mathf.Floor(cx + (p * (((l + 1) * band) - cam)));
            if (left >= x1)
            {
                break;
            }

            left = Math.Max(left, Mathf.Floor(x0));
            right = Math.Min(right, Mathf.Floor(x1));
            if (right > left)
            {
                pen.Box(new Rect2(left, y, right - left, 1f), (l & 1) == 0 ? a : b);
            }
        }
    }

    /// <summary>The ridge of dirt over the burrower: one mound, or three for the trio, each a dome of
    /// soil with turf on its lit half and a band of seams across it, with clods flying off behind.</summary>
    private void Ridge(PixelPen pen, CanvasItem c, float x, float ground, float s, float t, bool clods)
    {
        int bands = _kind.Trio ? 3 : 1;
        int w = Math.Max(1, (int)Mathf.Round(s));
        // Drawn back to front, so the lead mound at x overlaps the ones trailing it.
        for (int b = bands - 1; b >= 0; b--)
        {
            float wobble = _kind.Trio ? Mathf.Sin((t * 26f) + (b * 2.1f)) * 1.2f : Mathf.Sin(t * 22f) * .7f;
            // Each trailing mound sits 10 units behind the one ahead of it.
            float bx = x - (b * 10 * s);
            float halfW = (_kind.Trio ? 9 : 11) * s;
            float topR = (6f + wobble) * s;
            Vector2 mound = new(Mathf.Floor(bx + (halfW * .9f)), Mathf.Floor(ground));
            Vector2 half = new(halfW, Math.Max(1f, s));
            pen.Oval(mound, half, Shadow with { A = .6f });
            int top = Math.Max(2, (int)Mathf.Round(topR));
            // The outline is one pen width wider than the fill and has one more row, so it shows
            // as a rim around the dome and over its top.
            for (int j = 0; j <= top; j++)
            {
                float f = j / (float)top;
                // Clamped at zero so the square root never gets a negative number at the top row.
                float edge = (halfW + w) * Mathf.Sqrt(Math.Max(0f, 1f - (f * f)));
                // The dark outline of the dome.
                pen.Box(new Rect2(Mathf.Floor(bx - edge), Mathf.Floor(ground - j), Mathf.Round(edge * 2f), 1f), SoilDark);
            }

            for (int j = 0; j < top; j++)
            {
                float f = j / (float)top;
                float half1 = halfW * Mathf.Sqrt(1f - (f * f));
                float left = Mathf.Floor(bx - half1);
                float right = Mathf.Floor(bx + half1);
                // The lit half runs to a quarter past the middle; the rest is in shade.
                float crown = Mathf.Floor(bx + (half1 * .25f));
                // The lowest rows, as many as the pen width, are bare soil where the dome meets
                // the ground.
                bool seam = j < w;
                // Rows above FlagFor (.6) of the dome's height get the paler turf; this only
                // reuses the number, with no tie to the flag's flight.
                pen.Box(new Rect2(left, Mathf.Floor(ground - j), crown - left, 1f), seam ? Soil : f > FlagFor ? SignatureArt.Mix(TurfLit, Colors.White, .25f) : TurfLit);
                pen.Box(new Rect2(crown, Mathf.Floor(ground - j), right - crown, 1f), seam ? SoilDark : SignatureArt.Mix(Turf, Shadow, .5f));
            }

            // A band of seams across the dome.
            for (int slice = -3; slice <= 3; slice++)
            {
                float frac = slice / 3.5f;
                Vector2 seamPoint = new(Mathf.Floor(bx + (frac * halfW * .8f)), Mathf.Floor(ground - (top * Mathf.Sqrt(1f - (frac * frac * .64f))) + w));
                pen.Box(new Rect2(seamPoint, new Vector2(w * 2, w)), slice % 2 == 0 ? SoilDark : Soil);
            }
        }

        // Clods flying off the mound, arcing up and falling back.
        if (clods)
        {
            for (int k = 0; k < 7; k++)
            {
                // Each clod loops once every 1/3.2 of a second, the seven spaced evenly through
                // the loop.
                float life = Mathf.PosMod((t * 3.2f) + (k / 7f), 1f);
                Vector2 at = new(x - (life * 26f * s) - ((k % 3) * 3 * s), ground - (6f * s) - (life * 16f * s) + (life * life * 30f * s));
                // Clods that have fallen under the ground line are not drawn.
                if (at.Y > ground)
                {
                    continue;
                }

                // With k even, k % 2 is 0, so the sheet always draws frame 4.
                if ((k % 2) == 0)
                {
                    _clods.Draw(c, 4 + (k % 2), at.Floor());
                }
                else
                {
                    pen.Box(new Rect2(at.Floor(), new Vector2(w, w * 2)), k % 3 == 0 ? TurfLit : Turf);
                }
            }
        }
    }

    /// <summary>The trail of turned earth behind the burrower: a few rows of soil with raised crests
    /// scrolling with the ground.</summary>
    private void Furrow(PixelPen pen, float x0, float x1, float ground, float s, float shift)
    {
        if (x1 <= x0)
        {
            return;
        }

        // The trio's furrow is wider; always at least two rows, so there is a top and a dark base.
        int rows = Math.Max(2, (int)Mathf.Round((_kind.Trio ? 2.2f : 1.5f) * s));
        float cell = Math.Max(3f, Mathf.Round(5f * s));
        int wide = Math.Max(1, (int)Mathf.Round(s * .7f));
        // rows / 2 is integer division, so the furrow sits centred on the ground line on whole
        // rows.
        float baseline = ground - (rows / 2);
        int r;
        for (r = 0; r < rows; r++)
        {
            pen.Box(new Rect2(Mathf.Floor(x0), baseline + r, Mathf.Floor(x1) - Mathf.Floor(x0), 1f), r == rows - 1 ? SoilDark : Soil);
        }

        // The crests, one per cell.
        for (float head = (Mathf.Floor((x0 + shift) / cell) * cell) - shift; head < x1; head += cell)
        {
            float left = Math.Max(x0, Mathf.Floor(head)), right = Math.Min(x1, Mathf.Floor(head + (cell * .6f)));
            if (right > left)
            {
                pen.Box(new Rect2(left, baseline - wide, right - left, wide), SoilLit);
            }

            if (right > left)
            {
                pen.Box(new Rect2(left, baseline, right - left, wide), SignatureArt.Mix(Soil, SoilLit, .5f));
            }
        }
    }

    /// <summary>The running rival, side on, rim-lit from behind, with a shadow on the grass. Feet at the
    /// given point, legs alternating with the step; a hop lifts the body and tucks the feet.</summary>
    private static void SideRival(PixelPen pen, Vector2 feet, float s, int step, float hop = 0f)
    {
        // Even steps swing the legs toward the camera, odd steps away, which gives the run cycle.
        bool toCamera = (step % 2) == 0;
        Vector2 shadow = (feet + new Vector2(22f * s, 0)).Floor();
        Vector2 shadowSize = (new Vector2(24f * s, System.Math.Max(1f, 2f * s)));
        pen.Oval(shadow, shadowSize, Shadow with { A = .55f });
        // Hip back, shoulders ahead, one arm forward and one back.
        Vector2 hip = feet + new Vector2(0f, -12f * s) - new Vector2(0f, hop);
        int leg = System.Math.Max(1, (int)Mathf.Round(3.4f * s)), limb = System.Math.Max(1, (int)Mathf.Round(2.4f * s));
        // While hopping the feet tuck up 3 units.
        float pin = hop > 0f ? 3 : 0;
        // Drawn twice: first a rim copy one pixel up and left, then the body on top, so only a
        // thin rim shows.
        foreach ((Vector2 off, Color tone) in new[] { (new Vector2(-1f, -1f), Rim), (Vector2.Zero, Rival) })
        {
            Vector2 P(float x, float y) => (hip + off + new Vector2(x, y) * s).Floor();
            // The legs and shoes.
            pen.Line(P(-2, 0), P(toCamera ? -8 : 5, 10 - pin), tone, leg);
            pen.Oval(P(toCamera ? -7 : 6, 10.5f - pin), new Vector2(3f, 1.5f) * s, tone);
            pen.Line(P(2, 0), P(toCamera ? 7 : -5, 10 - pin), tone, leg);
            pen.Oval(P(toCamera ? 8 : -4, 10.5f - pin), new Vector2(3f, 1.5f) * s, tone);
            // The back arm, the body and the head.
            pen.Line(P(-8, -6), P(-15, toCamera ? -12 : -9), tone, leg);
            pen.Oval(P(0, -7), new Vector2(10f, 9f) * s, tone);
            pen.Oval(P(5, -15), new Vector2(6f, 6f) * s, tone);
            pen.Disc(P(8, -22), 7f * s, tone);
            // The hair.
            pen.Polygon([P(3, -26), P(0, -37), P(8, -28)], tone);
            pen.Polygon([P(9, -28), P(12, -38), P(14, -27)], tone);
            pen.Polygon([P(13, -25), P(19, -21), P(13, -18)], tone);
            // The near arm.
            pen.Line(P(6, -12), P(toCamera ? 13 : 10, toCamera ? -8 : -4), tone, limb);
        }

        pen.Dot((hip + new Vector2(11f, -23f) * s).Floor(), EyeShine, System.Math.Max(1, (int)Mathf.Round(s * 1.2f)));
    }

    public override Vector2I CloseView(float t)
    {
        // Only the trio shakes the close view, from going under until the stage begins,
        // alternating every 1/30 of a second.
        if (_kind.Trio && t >= Gone && t < StageFrom)
        {
            return new Vector2I(1, 1 + Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1));
        }

        return new Vector2I(1, 1);
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        PixelPen pen = Pen(c);
        c.DrawTexture(_back1, Vector2.Zero);
        int w = _v1.X + 2, h = _v1.Y + 2;
        int horizon = (int)C(0f, Horizon1).Y;
        float ground = C(0f, Lane1).Y;
        float cam = C(Track1) * t;
        // Grass stripes down to the lane, rough below it.
        for (int y = horizon + 1; y < h; y++)
        {
            // Depth: 0 at the horizon, 1 at the lane, over 1 below it.
            float p = (y - horizon) / System.Math.Max(1f, ground - horizon);
            if (y > ground + C(7f))
            {
                // Below the lane the rough darkens in quarter steps over 10 close units.
                pen.Box(new Rect2(0, y, w, 1), SignatureArt.Mix(Rough, RoughDark, Mathf.Round(Mathf.Clamp((y - ground - C(7f)) / C(10f), 0f, 1f) * 4f) / 4f));
                continue;
            }

            // Haze fades out with depth: .55 at the horizon, down to none at p .92 and below.
            Stripes(pen, y, 0f, w, p, cam, C(36f), w / 2f, StripeA, StripeB, Mathf.Clamp((.55f - (p * .6f)), 0f, .55f));
        }

        // Dew on the grass, scrolling with the ground under it.
        for (int i = 0; i < 40; i++)
        {
            float y0 = horizon + 2 + (SpeedFx.Hash(i, 3) * (h - horizon - 2));
            float p0 = (y0 - horizon) / System.Math.Max(1f, ground - horizon);
            // Dew scrolls with the ground by depth, wrapping over one and a half view widths so
            // drops come in from off screen.
            float d = Mathf.PosMod((SpeedFx.Hash(i, 4) * w * 1.5f) - (cam * p0), w * 1.5f) - (w * .25f);
            if (SpeedFx.Hash(i, SignatureArt.Step(t, 10f)) > .55f) pen.Dot(new Vector2(Mathf.Floor(d), Mathf.Floor(y0)), Dew, p0 > 1.2f ? 2 : 1);
        }

        Sprinkler(pen, new Vector2(Mathf.Floor(Mathf.PosMod(C(150f) + _c0.X - (C(48f) * t), w + C(80f)) - C(20f)), Mathf.Floor(C(0f, 51f).Y)), t, 1, C(1.4f));
        // The rival's hop.
        const float hopStart = .94666666f;
        float hopAt = t - hopStart;
        // A half-sine hop lasting Look seconds, starting at the same moment as the DUN_Bounced
        // cue.
        float hopC = hopAt >= 0f && hopAt < Look ? C(10f) * Mathf.Sin(Mathf.Pi * hopAt / Look) : 0f;
        int legStep = SignatureArt.Step(t, 9f);
        Vector2 runner = C(RivalX1, Lane1) + new Vector2(0, Mathf.Round(Mathf.Sin(t * 18f) * C(.6f)));
        // The ridge starts at the digger's spot as it goes under and runs ahead of the camera at
        // Burrow1 per second.
        float earth = C(HomeX1) + _c0.X + (C(Burrow1) * Math.Max(0f, t - Gone));
        // The hole stays put on the ground while the camera tracks, so it drifts back at Track1
        // per second.
        Vector2 hole = C(HomeX1, Lane1) - new Vector2(C(Track1) * Math.Max(0f, t - Gone), 0f);
        if (t >= Gone)
        {
            // The furrow from the hole to the ridge.
            Furrow(pen, hole.X, Math.Min(earth - C(10f), w), ground, C(2.2f), cam);
            // Once the ridge is 60 units past the right edge it is no longer drawn.
            if (earth < w + C(60f))
            {
                Ridge(pen, c, earth, ground, C(2.2f), t, true);
            }
        }

        SideRival(pen, runner, C(1.15f), legStep, hopC);
        // Spray kicked up behind the rival.
        for (int puff = 0; puff < 5; puff++)
        {
            float life = Mathf.PosMod((t * 2.6f) + (puff * .2f), 1f);
            Vector2 at = runner + new Vector2(-C(8f) - (life * C(34f)), -C(3f) - (life * C(18f)) + (life * life * C(30f)));
            // Spray is drawn only while above the ground line plus a little.
            if (at.Y < ground + C(2f))
            {
                Color cl = Spray with { A = .9f * (1f - life) };
                pen.Dot(at.Floor(), cl, Math.Max(1, (int)C(1f)));
            }
        }

        // The digger bobs at its spot, then sinks below the ground line.
        float sinkAt = t < Sink ? 0f : SignatureArt.EaseIn((t - Sink) / (Gone - Sink)) * (_bottom + 4);
        int glyph = SignatureArt.Step(t, _kind.Fps);
        Rect2 ink = Sprite.Bounds(glyph);
        float lift = t < Sink ? Mathf.Round(Mathf.Sin(t * 20f) * C(.6f)) : 0;
        Vector2 feet = (C(HomeX1, Lane1) + new Vector2(0, lift + sinkAt) - new Vector2(ink.GetCenter().X, ink.End.Y)).Floor();
        // Rows of sprite ink above the ground line; the draw stops at this row so the sunk part is
        // hidden.
        int surface = (int)(Mathf.Floor(ground) + 1f - feet.Y);
        if (t < Gone)
        {
            // A soft shadow on the ground under it.
            Vector2 mark = (C(HomeX1, Lane1) + new Vector2(ink.Size.X * .55f, 0f)).Floor();
            Vector2 body = new(ink.Size.X * .7f, Math.Max(1f, C(1.4f)));
            pen.Oval(mark, body, Shadow with { A = .5f });
            // Rim-lit: drawn twice, the rim offset up and left.
            Sprite.Draw(c, glyph, feet + new Vector2(-1, -1), Rim with { A = .75f }, true, 0, surface);
            Sprite.Draw(c, glyph, feet, Colors.White, false, 0, surface);
        }

        // A glint in the eye on the look.
        float enter = t - Look;
        if (enter >= 0f && enter < Rise)
        {
            // The sparkle shrinks one pixel every .05 seconds, down to no less than 2.
            pen.Sparkle((feet + new Vector2(ink.Position.X + (ink.Size.X * .7f), ink.Position.Y + (ink.Size.Y * .3f))).Floor(), System.Math.Max(2, (int)C(3) - (int)(enter / .05f)), Colors.White, Rim);
        }

        // The burst of earth as it goes under, and the clods thrown from the hole.
        float df = t - Sink;
        if (df >= 0f && df < .45f)
        {
            if (df < .12f)
            {
                // The burst fades from full to nothing over its first .12 seconds.
                float boom = 1f - (df / .12f);
                _heap.Draw(c, Burst, (hole - new Vector2(0, C(10f))).Floor(), 48, false, 0, 96, Colors.White with { A = boom });
            }

            for (int i = 0; i < 10; i++)
            {
                float dir = (i % 2 == 0) ? -1 : 1;
                float spread = C((46 + (i * 7)) * 1f);
                // Clods fly out to both sides, first rising, then falling under a pull of 150
                // close units per second squared.
                Vector2 at = hole + new Vector2(dir * (C(4f) + (spread * .4f * df)), -C(2f) - (spread * df) + (C(150f) * df * df));
                // Clods that fall back to the ground line are gone.
                if (at.Y >= ground)
                {
                    continue;
                }

                if ((i % 3) == 0)
                {
                    _clods.Draw(c, 5, at.Floor());
                }
                else
                {
                    pen.Box(new Rect2(at.Floor(), new Vector2(Mathf.Round(C(1.6f)), Mathf.Round(C(1.6f)))), i % 3 == 1 ? Soil : TurfLit);
                }
            }
        }
    }

    // ---- Pan
    private static float Cam(float t) => Pack * Math.Max(0f, t - StageFrom);
    /// <summary>The ridge's front, closing on the pop point by the pop.</summary>
    private static float RidgeX(float t) => Mathf.Lerp(HumpFrom, PopX, (t - StageFrom) / (Pop - StageFrom));
    /// <summary>The hole: fixed in the world, the camera brings it on.</summary>
    private static float HoleX(float t) => PopX + (Pack * (Pop - t));

    public override Vector2I StageView(float t)
    {
        // The pop's shudder; before it, the trio's rumble.
        float dr = t - Pop;
        // During the Rise after the pop the view jolts up and down; the trio's jolt goes twice as
        // far down.
        if (dr >= 0f && dr < Rise)
        {
            return new Vector2I(0, Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? (_kind.Trio ? 2 : 1) : -1));
        }

        // Before the pop the trio rumbles on both axes.
        if (_kind.Trio && t < Pop)
        {
            return new Vector2I(Jolt(SignatureArt.Step(t, 24f) % 3 == 0 ? 1 : 0), Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : 0));
        }

        return Vector2I.Zero;
    }

    /// <summary>The card drops in past its slot and settles back, then drops away on the exit.</summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float land = (t - CardFrom) / .2f;
        // Lands from 280 pixels over .2 seconds, then bounces 16 pixels over .14 seconds.
        float dive = 280f * (1f - SignatureArt.EaseOut(land)) - (16f * Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - CardFrom - .2f) / .14f, 0f, 1f)));
        // Exits by 300 pixels over .2 seconds; Snap keeps it on whole pixels.
        return new Vector2(0, Snap(dive + (300f * SignatureArt.EaseIn((t - ExitFrom) / .2f))));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        PixelPen pen = Pen(c);
        Vector2 o = _o2;
        float cam = Cam(t);
        int horizon = _o2.Y + Horizon;
        float ground = o.Y + 120f;
        float runner = o.Y + FarLane;
        // The backdrop scrolls at .08 of the camera for parallax, wrapping at the Period it was
        // baked wider by.
        c.DrawTexture(_back2, new Vector2(-Mathf.Round(Mathf.PosMod(cam * .08f, 320f)), 0f));
        // The hole, and the green and sand patch placed relative to the pop point.
        float hole = o.X + HoleX(t), at = o.X + 160f;
        // Offset that puts the green on the pop point; the stripes use at, 160 in, as their
        // centre.
        float rim = o.X + PopX + ((Pop - StageFrom) * Pack) - at;
        for (int y = horizon + 1; y < _height2; y++)
        {
            float p = (y - horizon) / (ground - horizon);
            // Rows within 4 of the horizon and rows below the fairway get no stripes.
            bool cap = y < horizon + 4 || y > o.Y + 146f;
            float haze = Mathf.Clamp(.5f - (p * .55f), 0f, .5f);
            if (cap)
            {
                // Plain rows at the far edge and in the rough below the fairway.
                pen.Box(new Rect2(0f, y, _width2, 1f), SignatureArt.Mix(SignatureArt.Mix(Rough, RoughDark, Mathf.Round(Mathf.Clamp((y - o.Y - 146f) / 30f, 0f, 1f) * 4f) / 4f), Haze, haze));
            }
            else
            {
                Stripes(pen, y, 0f, _width2, p, cam, 40f, at, StripeA, StripeB, haze);
            }

            // The green, an ellipse of finer stripes with a fringe either side.
            float rise = (y - ground) / 16f;
            // The green spans 16 rows either side of the ground line.
            if (Math.Abs(rise) < 1f)
            {
                float semi = 92f * p * Mathf.Sqrt(1f - (rise * rise)), cx = at + (p * (rim + 10f - cam));
                Stripes(pen, y, cx - semi, cx + semi, p, cam, 12f, at, Green, GreenB, haze);
                pen.Box(new Rect2(Mathf.Floor(cx - semi) - 3f, y, 3f, 1f), SignatureArt.Mix(Fringe, Haze, haze));
                pen.Box(new Rect2(Mathf.Floor(cx + semi), y, 3f, 1f), SignatureArt.Mix(Fringe, Haze, haze));
            }

            // The sand patch spans 4 rows either side of eight rows above the far lane.
            float fringe = (y - (runner - 8f)) / 4f;
            if (Math.Abs(fringe) < 1f)
            {
                float semi = 26f * p * Mathf.Sqrt(1f - (fringe * fringe)), cx = at + (p * (rim - 120f - cam));
                pen.Box(new Rect2(Mathf.Floor(cx - semi), y, Mathf.Round(semi * 2f), 1f), SignatureArt.Mix(fringe < -.3f ? SandShade : Sand, Haze, haze));
            }
        }

        // Blades in the rough, scrolling with the ground under them.
        for (int i = 0; i < 60; i++)
        {
            float y0 = o.Y + 146f + 2 + (SpeedFx.Hash(i, 11) * (_height2 - o.Y - 146f - 2));
            float p = (y0 - horizon) / (ground - horizon);
            // Wraps over 600 pixels and is moved left by Pack so blades come in from off screen.
            float d = Mathf.PosMod((SpeedFx.Hash(i, 12) * 600f) - (cam * p), 600f) - Pack;
            pen.Line(new Vector2(Mathf.Floor(d), Mathf.Floor(y0)), new Vector2(Mathf.Floor(d) + 1, Mathf.Floor(y0) - 3), RoughDark, 1);
        }

        // Dew, twinkling.
        for (int i = 0; i < 70; i++)
        {
            float y0 = horizon + 3 + (SpeedFx.Hash(i, 13) * (_height2 - horizon - 3));
            float p = (y0 - horizon) / (ground - horizon);
            float d = Mathf.PosMod((SpeedFx.Hash(i, 14) * 700f) - (cam * p), 700f) - Pack;
            if (SpeedFx.Hash(i, SignatureArt.Step(t, 10f)) > .6f)
            {
                pen.Dot(new Vector2(Mathf.Floor(d), Mathf.Floor(y0)), Dew);
            }
        }

        // Sprinklers, one far and one near.
        Sprinkler(pen, new Vector2(Mathf.Floor(o.X + Mathf.PosMod(70f - (cam * .85f), 420f) - 30f), runner - 4f), t, 1, 1f);
        Sprinkler(pen, new Vector2(Mathf.Floor(o.X + Mathf.PosMod(300f - (cam * 1.25f), 520f) - 40f), o.Y + 160f), t + .7f, -1);
        int step = SignatureArt.Step(t, 9f);
        // The trio's ridge shakes the rival until the pop has settled.
        float shake = _kind.Trio && t < 2.16f ? Mathf.Round(Mathf.Sin(t * 60f) * .6f) : 0;
        SideRival(pen, o + new Vector2(Track1, RivalX1 + Mathf.Round(Mathf.Sin((t * 18f) + 1f))), 1f, step + 1);
        SideRival(pen, o + new Vector2(262, RivalX1 + Mathf.Round(Mathf.Sin((t * 18f) + 2f))), 1f, step);
        float ridgeX = o.X + RidgeX(t);
        // The furrow runs up to the ridge, then to the hole.
        if (t < Pop)
        {
            Furrow(pen, -2, ridgeX - 12, ground, 1.5f, cam);
        }
        else
        {
            Furrow(pen, -2, hole - 6, ground, 1.5f, cam);
        }
        // The hole, with the flag standing in it until the pop; the ridge comes on top.
        pen.Box(new Rect2(hole - 2, ground - 1, 5, 2), Cup);
        if (t < Pop)
        {
            FlagStick(pen, new Vector2(hole, ground - 1), 0f, t);
        }

        if (t < Pop)
        {
            Ridge(pen, c, ridgeX, ground, 1.5f, t, true);
        }

        // The rival's hops, as the ridge passes and after the pop, and its flinch back at the pop.
        float squash = 0, pop = 0;
        // The rival hops as the ridge passes, in time with the bounce cue.
        float passed = t - PassAt;
        if (passed >= 0f && passed < Look)
        {
            squash = 7f * Mathf.Sin(Mathf.Pi * passed / Look);
        }

        float dm = t - Pop;
        if (dm >= 0f && dm < .35f)
        {
            pop = 5f * Mathf.Sin(Mathf.Pi * dm / .35f);
        }

        // The later hop starts .1 ahead of HopAt, so the DUN_Bounced at HopAt lands mid-hop.
        float hopDelta = t - HopAt + .1f;
        if (hopDelta >= 0f && hopDelta < .28f)
        {
            squash = Math.Max(squash, 9f * Mathf.Sin(Mathf.Pi * hopDelta / .28f));
        }

        Vector2 side = o + new Vector2(RivalX - pop + shake, Lane + Mathf.Round(Mathf.Sin(t * 18f) * 1f));
        int glyph = SignatureArt.Step(t, _kind.Fps * 1.3f);
        // The digger rises out of the hole, then runs off on the exit.
        Rect2 ink = Sprite.Bounds(glyph);
        float away = Math.Max(0f, t - ExitFrom);
        // After the pop the digger bobs on the spot, then, from the exit, runs off faster and
        // faster.
        float arrive = t < Pop ? PopX : PopX + Mathf.Round(Mathf.Sin((t - Pop) * 12f) * (t < ExitFrom ? 1 : 0)) + (50f * away) + (1200f * away * away);
        // Rise progress: 0 at the pop, 1 a Rise later.
        float k = Mathf.Clamp((t - Pop) / Rise, 0f, 1f);
        // Starts the lowest ink edge plus 2 below the ground and eases up.
        Vector2 rider = new(o.X + arrive, ground + Mathf.Round((1f - SignatureArt.EaseOut(k)) * (_bottom + 2)));
        Vector2 perch = (rider - new Vector2(ink.GetCenter().X, ink.End.Y)).Floor();
        // Rows above the ground line; the draw cuts there so the digger comes up out of the hole.
        int surface = (int)(Mathf.Floor(ground) + 1f - perch.Y);
        SideRival(pen, side, StageFrom, step, squash);
        if (t >= Pop)
        {
            // A shadow only once the digger is fully out.
            if (k >= 1f)
            {
                Vector2 mark = (perch + new Vector2(ink.Size.X * .55f, 0)).Floor();
                Vector2 body = new(ink.Size.X * .75f, 2);
                pen.Oval(mark, body, Shadow with { A = .5f });
            }

            if (away > 0f)
            {
                for (int trail = 3; trail >= 1; trail--)
                {
                    // Afterimages: further copies trail further back and fade, spreading as the
                    // run speeds up.
                    Sprite.Draw(c, glyph, perch - new Vector2(Mathf.Round(trail * 6 * (1f + (away * 8f))), 0), SoilLit with { A = .35f / trail }, true);
                }
            }

            Sprite.Draw(c, glyph, perch + new Vector2(-1, -1), Rim with { A = .75f }, true, 0, surface);
            Sprite.Draw(c, glyph, perch, Colors.White, false, 0, surface);
            float since = t - Pop;
            if (since < .12f)
            {
                // The burst fades over the first .12 seconds after the pop.
                _heap.Draw(c, Burst, new Vector2(hole, ground - 10).Floor(), 48, false, 0, 96, Colors.White with { A = 1f - (since / .12f) });
            }

            if (since < .5f)
            {
                // The heap holds to .3 seconds, then fades out by .5.
                _heap.Draw(c, Heap, new Vector2(hole, ground + 1).Floor(), 54, false, 0, 96, Colors.White with { A = 1f - Mathf.Clamp((since - .3f) / .2f, 0f, 1f) });
            }

            // Clods thrown out of the hole, gone when they fall back to the ground line.
            if (since < .7f)
            {
                for (int i = 0; i < (_kind.Trio ? 12 : 8); i++)
                {
                    float dir = (i % 2 == 0) ? -1 : 1;
                    float spread = 50 + (i * 9);
                    Vector2 clod = new(hole + (dir * (4f + (spread * .35f * since))), ground - 6f - (spread * since) + (150f * since * since));
                    if (clod.Y >= ground)
                    {
                        continue;
                    }

                    _clods.Draw(c, 2 + (i % 4), clod.Floor());
                }
            }

            if (_kind.Trio)
            {
                // Cracks spreading from the hole.
                for (int i = 0; i < 6; i++)
                {
                    // The cracks grow to full length over .2 seconds, each 3 longer than the one
                    // before.
                    float climb = Math.Min(1f, (t - Pop) / .2f) * (10 + (i * 3));
                    float dir = i % 2 == 0 ? -1 : 1;
                    Vector2 near = new(hole + (dir * 4f), ground);
                    pen.Line(near.Floor(), (near + new Vector2(dir * climb, ((i / 2) - 1) * 1.5f)).Floor(), SoilDark);
                }
            }

            // The flag flies from the hole in an arc, spinning, and lands on the mound, then moves with
            // the ground.
            float since2 = Math.Clamp(since / FlagFor, 0f, 1f);
            float span = _kind.Trio ? 110 : 84;
            // A parabola with peak height span, at the midpoint of the flight from PopX to
            // FlagLandX.
            Vector2 foot = new(Mathf.Lerp(o.X + PopX, o.X + FlagLandX, since2), ground - 1f - (span * 4 * since2 * (1f - since2)));
            if (since >= FlagFor)
            {
                // Once landed the flag lies on the ground and moves with the pan.
                foot = new Vector2(o.X + FlagLandX - (Pack * (t - Pop - FlagFor)), ground + 1f);
            }

            // Spins 15 radians a second in flight, then rests tilted at -.35.
            float spin = since < FlagFor ? since * 15 : -.35f;
            FlagStick(pen, foot, spin, t);
        }
    }

    /// <summary>The flagstick: a white pole and a fluttering red flag, turned by the spin.</summary>
    private static void FlagStick(PixelPen pen, Vector2 foot, float spin, float t)
    {
        Vector2 up = Vector2.Up.Rotated(spin);
        Vector2 across = Vector2.Right.Rotated(spin);
        Vector2 top = foot + (up * 40f);
        pen.Line(foot.Floor(), top.Floor(), Pole);
        pen.Line((foot + across).Floor(), (top + across).Floor(), PoleShade);
        bool flutter = SignatureArt.Step(t, 8f) % 2 == 0;
        // Flutter switches the flag's tip between 4 and 6 down from the top, eight times a second.
        Vector2 notch = top - (up * 1f), corner = top - (up * 9f), tail = top - (up * (flutter ? 4 : 6)) + (across * 14f);
        pen.Polygon([notch.Floor(), tail.Floor(), corner.Floor()], Flag);
        pen.Line(corner.Floor(), tail.Floor(), FlagDark);
    }

    /// <summary>A sprinkler head swinging its jet to and fro, with drops falling off the end.</summary>
    private static void Sprinkler(PixelPen pen, Vector2 head, float t, int way, float s = 1f)
    {
        pen.Box(new Rect2(Mathf.Floor(head.X - s), Mathf.Floor(head.Y - (2f * s)), Mathf.Round(3f * s), Mathf.Round(2f * s)), SignatureArt.Rgb(90, 96, 100));
        float spin = Mathf.Sin(t * 2.4f) * way;
        int stroke = System.Math.Max(1, (int)Mathf.Round(s * .8f));
        // The jet's arc, its drops flowing outward.
        for (int k = 0; k < 30; k++)
        {
            // Drops step outward a thirtieth of the arc each half second, so the jet looks like it
            // flows.
            float t0 = k / 30f + (Mathf.PosMod(t * 2f, 1f) / 30f);
            Vector2 also = head + (new Vector2(spin * 60f * t0, -3f - (22f * t0) + (30f * t0 * t0)) * s);
            // Drops under the head are not drawn.
            if (also.Y > head.Y + (2f * s))
            {
                continue;
            }

            pen.Dot(also.Floor(), (k % 4 == 0 ? Colors.White : Spray) with { A = .9f }, stroke);
        }

        // Spray falling off the end of the jet.
        for (int i = 0; i < 10; i++)
        {
            float life = Mathf.PosMod((t * 3) + (i * .1f), 1f);
            Vector2 at = (head + (new Vector2((spin * 60f) + ((i - 5) * 2), 1f + (life * 6f)) * s)).Floor();
            pen.Dot(at, Spray with { A = .75f * (1f - life) }, stroke);
        }
    }
}
