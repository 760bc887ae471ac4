using System;
using System.Linq;
using System.Collections.Generic;

using Godot;

namespace TorsaTec.Game;

/// <summary>Sky Ruler - Aerodactyl's cutaway: a stoop over a chalk coast, a climb above the gulls and the
/// rival flyers, Sunny Day at the crown, then the dive out of the frame.</summary>
public sealed class SkyRulerScene : CutawayScene
{
    private static readonly MoveSheet RoarSheet = new("PRAS-Roar");
    private static readonly MoveSheet TailwindSheet = new("PRAS-Tailwind");
    // The sky, top to horizon.
    private static readonly Color[] Sky =
    {
        SignatureArt.Rgb(30, 86, 184),  SignatureArt.Rgb(52, 122, 210),
        SignatureArt.Rgb(96, 164, 228), SignatureArt.Rgb(170, 210, 238),
    };
    private static readonly Color Cloud = SignatureArt.Rgb(252, 252, 255);
    private static readonly Color CloudShade = SignatureArt.Rgb(218, 226, 244);
    private static readonly Color CloudDark = SignatureArt.Rgb(178, 192, 226);
    private static readonly Color Sun = SignatureArt.Rgb(255, 255, 238);
    private static readonly Color SunGlow = SignatureArt.Rgb(255, 244, 186);
    // The sea, horizon to deep.
    private static readonly Color[] SeaRows =
    {
        SignatureArt.Rgb(120, 176, 214), SignatureArt.Rgb(52, 120, 178),
        SignatureArt.Rgb(28, 82, 148),   SignatureArt.Rgb(18, 60, 118),
    };
    private static readonly Color Foam = SignatureArt.Rgb(240, 248, 255);
    private static readonly Color FoamDim = SignatureArt.Rgb(168, 206, 232);
    private static readonly Color Glint = SignatureArt.Rgb(255, 255, 228);
    private static readonly Color Swell = SignatureArt.Rgb(16, 52, 104);
    private static readonly Color Chalk = SignatureArt.Rgb(242, 240, 228);
    private static readonly Color ChalkLit = SignatureArt.Rgb(255, 254, 244);
    private static readonly Color ChalkShade = SignatureArt.Rgb(194, 200, 216);
    private static readonly Color ChalkDeep = SignatureArt.Rgb(146, 156, 186);
    private static readonly Color Flint = SignatureArt.Rgb(76, 82, 100);
    private static readonly Color Turf = SignatureArt.Rgb(90, 154, 64);
    private static readonly Color TurfLit = SignatureArt.Rgb(140, 196, 86);
    private static readonly Color TurfDark = SignatureArt.Rgb(54, 106, 54);
    private static readonly Color Thrift = SignatureArt.Rgb(238, 128, 176);
    private static readonly Color ThriftLit = SignatureArt.Rgb(255, 188, 216);
    private static readonly Color GullWhite = SignatureArt.Rgb(250, 250, 252);
    private static readonly Color GullGrey = SignatureArt.Rgb(170, 182, 204);
    private static readonly Color GullTip = SignatureArt.Rgb(34, 38, 52);
    private static readonly Color Rival = SignatureArt.Rgb(50, 60, 98);
    private static readonly Color RivalRim = SignatureArt.Rgb(136, 154, 200);
    private static readonly Color Shadow = SignatureArt.Rgb(12, 36, 76);

    // The rival flyers: (x, y, shape) in stage space.
    private static readonly (float, float, int)[] Rivals = [(46, 34, 0), (134, 12, 1), (232, 30, 0)];

    // --- Timeline ---
    private const float FullSeconds = 3.4f;
    private const float TiltTo = 0.46f;          // the close sky's tilt ends here
    private const float Screech = 0.6f;         // the roar
    private const float TipOff = 0.84f;         // the close body tips into the dive
    private const float Pullout = 1.22f;        // the stage stoop ends
    private const float Climb = 1.42f;          // the climb begins
    private const float Top = 1.95f;             // the climb ends
    private const float Crown = 2.08f;          // Sunny Day
    private const int CoastUp1 = 16;
    private const int CoastUp2 = 30;
    private const int Dive = 7;
    private const int Glide = 5;

    // --- Stage mode (2px/node) ---
    private const int Hz = 76;                  // world row of the horizon

    private const int PanMost = 150;
    private const int Climbs = 208;             // the climb's height in stage px

    // Parallax rates.
    private const float SkyRate = 0.5f;
    private const float CloudRate = 0.65f;
    private const float CoastRate = 0.3f;
    private const float MidRate = 0.6f;

    private const int Rise = 146;               // the stage tilt's full height

    // --- Close mode ---
    private Vector2I _v1;
    private int _span1, _hz1, _cap1, _left1, _right1;
    private ImageTexture _sky1, _sea1, _stack1;

    // --- Stage mode ---
    private Vector2I _o2;
    private int _width2, _height2;
    private ImageTexture _sky2, _sea2, _coast2, _midStack2, _nearStack2;
    private ImageTexture[] _clouds2 = [];
    private Rect2?[] _jaws = [];
    // When the climb reaches each rival's line.
    private readonly float[] _hits = [FullSeconds, FullSeconds, FullSeconds];

    protected override bool Load()
    {
        // A false result means the scene is not used: another species, or either move sheet failed
        // to load.
        if (Species != "aerodactyl" || RoarSheet.Sheet is null || TailwindSheet.Sheet is null)
            return false;
        // The jaws: the sprite's reddish pixels, found per frame.
        var muzzles = new HashSet<uint>();
        for (int f = 0; f < Sprite.Count; f++)
        {
            var b = Sprite.Bounds(f);
            for (int y = (int)b.Position.Y; y < (int)b.End.Y; y++)
                for (int x = (int)b.Position.X; x < (int)b.End.X; x++)
                {
                    var c = Sprite.ColorAt(f, x, y);
                    // Reddish means red exceeds the larger of green and blue by more than 0.22, so
                    // whites, greys and browns are left out.
                    if (c is { } px && px.R - Math.Max(px.G, px.B) > 0.22f)
                        muzzles.Add((uint)(px.R8 << 16 | px.G8 << 8 | px.B8));
                }
        }
        // The result is read per frame by Jaws, which checks its length and treats a null entry as
        // no muzzle found.
        _jaws = Sprite.Find(muzzles, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y), true);

        // Each rival is hit when the climbing body reaches its flight line.
        for (int i = 0; i < Rivals.Length; i++)
        {
            // The climb is scanned in steps of 1/240 s; if the body never reaches a rival's line
            // before Top, that rival keeps FullSeconds and is never knocked away.
            for (float t = Climb; t < Top; t += 0.004166667f)
            {
                // During the climb Pose's Y already includes Tilt2, so subtracting it gives the
                // body's world row; the hit lands 14 px below the rival's flight line.
                if (Pose(t).Item1.Y - Tilt2(t) <= Rivals[i].Item2 + 14)
                {
                    // Scanning from Climb upward makes each entry the first frame of contact, so
                    // later frames cannot move it.
                    _hits[i] = t;
                    break;
                }
            }
        }

        return true;
    }

    public override int CloseTexel => 5;
    public override Color NameEdge => SignatureArt.Rgb(54, 42, 110);
    public override CutawayCue[] Cues =>
        [
            CutawayCue.Sound(0.02f, "DUN_Defog", 0.4f),
            CutawayCue.Sound(0.3f, "DUN_Fly", 0.35f),
            CutawayCue.Cry(Screech - 0.02f, 1f),
            CutawayCue.Sound(Screech, "DUN_Rage", 0.4f),
            CutawayCue.Sound(TipOff, "DUN_Aerial_Ace", 0.45f),
            CutawayCue.Sound(1.2f, "DUN_Surf", 0.5f),
            CutawayCue.Sound(Climb, "DUN_Brave_Bird", 0.45f),
            CutawayCue.Sound(1.64f, "DUN_Tailwind", 0.35f),
            CutawayCue.Cry(2.06f, 0.85f),
            CutawayCue.Sound(Crown, "DUN_Sunny_Day", 0.4f),
            CutawayCue.Sound(1.81f, "DUN_Stat_Up", 0.5f),
            CutawayCue.Sound(2.93f, "DUN_Fly", 0.5f),
        ];


    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = (int)cells.X + 4;
        _height2 = (int)cells.Y + 4;
        BakeClose();
        BakeStage();
    }

    // --- Sky and sea, shared by both modes ---

    // A filled ellipse, cut off below `floor`.
    static void Puff(SignatureArt.Bake b, float cx, float cy, float rx, float ry, Color c, int floor)
    {
        for (int y2 = (int)(cy - ry); y2 <= Math.Min(floor, (int)(cy + ry)); y2++)
            for (int x = (int)(cx - rx); x <= (int)(cx + rx); x++)
            {
                float dx = (x + 0.5f - cx) / rx, dy = (y2 + 0.5f - cy) / ry;
                if (dx * dx + dy * dy <= 1f) b.Put(x, y2, c);
            }
    }

    // A seeded cumulus on a flat floor: three layers of lobes (dark underside, shade, lit top),
    // the middle lobes the tallest.
    static void Cumulus(SignatureArt.Bake b, float x, int floor, float width, int seed)
    {
        var rnd = new Random(seed);
        // At least three lobes; a 40 px cloud gets four.
        int n = Math.Max(3, (int)(width / 9));
        var lobes = new (float, float, float)[n];
        for (int i = 0; i < n; i++)
        {
            // bulge is 0 at the ends and 1 in the middle, so centre lobes are widest and sit
            // highest.
            float t = (i + 0.5f) / n, bulge = Mathf.Sin(t * Mathf.Pi);
            float rx = width * (0.10f + 0.14f * bulge) * (0.85f + 0.3f * (float)rnd.NextDouble());
            lobes[i] = (x + t * width + (float)(rnd.NextDouble() - 0.5) * 3,
                        floor - rx * (0.3f + 0.5f * bulge), rx);
        }
        // Dark first, then shade and lit each shifted up and shrunk, so the dark shows only along
        // the underside.
        foreach (var l in lobes) Puff(b, l.Item1, l.Item2, l.Item3, l.Item3 * 0.8f, CloudDark, floor);
        foreach (var l in lobes) Puff(b, l.Item1 + 0.5f, l.Item2 - 1.5f, l.Item3 * 0.94f, l.Item3 * 0.76f, CloudShade, floor - 1);
        foreach (var l in lobes) Puff(b, l.Item1 + 1.5f, l.Item2 - l.Item3 * 0.3f, l.Item3 * 0.80f, l.Item3 * 0.62f, Cloud, floor - 2);
    }

    // A coast: a chalk wall standing on `foot`, turf on top, foam at the waterline, its height
    // running from h0 to h1 with kerf ridges, and two chalk blocks beyond its low end.
    static void Coast(SignatureArt.Bake b, int x0, int x1, int foot, float h0, float h1, float period, int seed)
    {
        for (int x = x0; x < x1; x++)
        {
            float t = (x - x0) / (float)(x1 - x0), ridge2 = Mathf.Abs(Mathf.Sin((x - x0) / period * Mathf.Pi + seed));
            // The last 8% of the run tapers to nothing; at t = 0.96 the height is halved.
            float end = t > 0.92f ? 1f - (t - 0.92f) / 0.08f : 1f;
            // The ridge scales the height between 72% and 100% of the lerped value; with h0 = 14
            // that is 10 to 14 px at the start.
            int h = (int)(Mathf.Lerp(h0, h1, t) * (0.72f + 0.28f * ridge2) * end);
            if (h < 1) continue;
            float kerf = Mathf.Cos((x - x0) / period * Mathf.Pi + seed);
            for (int i = foot - h; i < foot; i++)
            {
                Color cc = i < foot - h + 2 ? i == foot - h ? TurfLit : Turf     // the top ledge
                         : kerf > 0.8f && i < foot - h + 6 ? ChalkShade              // a kerf's shoulder
                         : kerf > 0.45f ? Chalk : ChalkLit;                          // the lit face
                // The bottom two rows override any colour above: foam on the very last row, deep
                // chalk just above it.
                if (i >= foot - 2) cc = i == foot - 1 ? Foam : ChalkDeep;      // the waterline
                b.Put(x, i, cc);
            }
        }
        // Two chalk blocks beyond the low end.
        float f0 = h1 * 1.2f;
        // The blocks' distance and size scale with the low-end height, so a lower coast gets
        // smaller, closer blocks.
        foreach (var pl in new[]{(x1 + f0 * 1.4f, f0 * 0.5f, f0 * 1.3f), (x1 + f0 * 2.6f, f0 * 0.35f, f0 * 0.8f)})
        {
            float cx = pl.Item1, ry = pl.Item2, rx = pl.Item3;
            for (int i = foot - (int)rx; i < foot; i++)
                for (int x = (int)(cx - ry); x <= (int)(cx + ry); x++)
                    b.Put(x, i, i < foot - rx + 1.5f ? Turf : i >= foot - 1 ? Foam
                        : x < cx - ry * 0.3f ? ChalkShade : ChalkLit);
        }
    }

    // A sea-stack: top `top`, half-width `half`, splaying out by `spread` toward `bottom`, with a
    // turf cap `turf` px tall. Deterministic per seed. `foot` (stage) foams the base; -1 leaves it.
    static void Stack(SignatureArt.Bake b, float mid, int top, int bottom, float half, float spread,
                      int seed, int turf, int foot = -1)
    {
        var rnd = new Random(seed);
        int run = rnd.Next(3, 7);
        for (int row = top; row < bottom; row++)
        {
            // Max(1) keeps a zero-height stack from dividing by zero.
            float f = (row - top) / (float)Math.Max(1, bottom - top);
            float l = mid - half - spread * f - SpeedFx.Hash(seed, row / 4) * 2.5f;
            float r = mid + half + spread * f * 0.6f + SpeedFx.Hash(seed + 1, row / 3) * 2;
            // Every `run` rows, in a cycle of five, the left edge steps in 2 px to break the
            // outline.
            if ((row - top) / run % 5 == 3) l += 2;
            int kphase = (int)(SpeedFx.Hash(seed + 2, row / 11) * 3);
            for (int x = (int)l; x <= (int)r; x++)
            {
                float across = (x - l) / Math.Max(1f, r - l);
                Color cc = across < 0.1f ? ChalkDeep : across < 0.26f ? ChalkShade
                         : across > 0.92f ? Chalk : ChalkLit;
                if (across > 0.26f && SpeedFx.Hash(x, seed) < 0.18f && SpeedFx.Hash(x, (row + x * 3) / 9 + seed) < 0.5f) cc = Chalk;
                if ((row - top + kphase + x / 13) % 11 == 7 && SpeedFx.Hash(x / 2, row + seed) < 0.3f)
                    cc = across < 0.26f ? ChalkDeep : Flint;
                // With a foot given, the last three rows above it become deep chalk and foam
                // whatever was chosen above.
                if (foot >= 0 && row >= foot - 3)
                    cc = row >= foot - 1 ? (SpeedFx.Hash(x, seed + 5) < 0.6f ? Foam : FoamDim) : ChalkDeep;
                b.Put(x, row, cc);
            }
        }
        // The turf cap, its depth wobbling across the stack and one row shallower at the edges.
        float dl = mid - half - 1, dr = mid + half + 1;
        for (int x = (int)dl; x <= (int)dr; x++)
        {
            int off = turf + (int)(SpeedFx.Hash(x / 2, seed) * 3);
            // The outer two columns of the cap are one row shallower.
            int ov = x <= dl + 1 || x >= dr - 1 ? 1 : 0;
            int chalkTop = top - 1;
            for (int y = chalkTop; y < top + off - ov; y++)
                b.Put(x, y, y == chalkTop ? TurfLit : y >= top + off - ov - 1 ? TurfDark : Turf);
        }
        // Thrift flowers in the turf.
        for (int i = 0; i < half / 3; i++)
        {
            int gx = (int)(dl + 2 + rnd.NextDouble() * (dr - dl - 4));
            // Max(1) keeps a one-row turf cap from giving flowers a zero range.
            int gy = top + (int)(rnd.NextDouble() * Math.Max(1, turf - 1));
            b.Put(gx, gy, Thrift); b.Put(gx + 1, gy, ThriftLit);
        }
    }

    void BakeClose()
    {
        int w = (int)_v1.X + 5, h = (int)_v1.Y + 3;
        // Close layout as fractions of the panel height and width, so it scales with the cell
        // size.
        _span1 = (int)(h * 0.62f);       // the sky's tilt over the round
        _hz1 = (int)(h * 0.36f);         // the sea line
        _cap1 = (int)(h * 0.80f);
        _left1 = (int)(w * 0.16f);
        _right1 = (int)(w * 0.66f);

        // The sky is taller by the tilt span so it can be lowered by up to _span1 without a gap;
        // the extra 32 px of width covers its leftward drift.
        var b = new SignatureArt.Bake(w + 32, h + _span1);
        // The horizon sits _span1 rows lower in the texture because the texture is drawn _span1
        // rows up.
        int hz2 = _hz1 + _span1;
        b.Gradient(0, hz2 + 1, Sky);
        b.Gradient(hz2, b.Height, [Sky[3], Sky[3]]);   // flat to the bottom
        foreach (var (fx, fy, sz, sd) in new[] { (0.02f, 0.18f, 0.22f, 3), (0.50f, 0.06f, 0.16f, 5),
            (0.78f, 0.3f, 0.26f, 7), (0.28f, 0.48f, 0.3f, 11),
            (0.62f, 0.62f, 0.20f, 13), (-0.06f, 0.76f, 0.24f, 17) })
            Cumulus(b, fx * w, (int)(fy * hz2), sz * w, sd);
        _sky1 = b.Texture();

        // The sea below the horizon, with the coast and two small stacks.
        var sea = new SignatureArt.Bake(w, h - _hz1 + 16);
        sea.Gradient(16, sea.Height, SeaRows);
        // The sea texture has 16 rows above its gradient for the coast and stacks to stand up
        // into; it is drawn CoastUp1 (16) rows higher, so its row 16 lands on the sea line.
        Coast(sea, -4, (int)(w * 0.3f), 19, 14, 4, 11, 1);
        Stack(sea, w * 0.80f, 8, 18, 2.5f, 1f, 21, 1);
        Stack(sea, w * 0.88f, 11, 18, 1.5f, 1f, 23, 1);
        // One foam row under both small stacks joins their bases at the waterline.
        for (int x = (int)(w * 0.80f) - 4; x <= (int)(w * 0.88f) + 3; x++) sea.Put(x, 18, FoamDim);
        _sea1 = sea.Texture();

        // The stack the body stands on.
        int stackTop = h - _cap1 + 4;
        var stacks = new SignatureArt.Bake(w, stackTop);
        Stack(stacks, (_left1 + _right1) / 2f, 3, stackTop,
            (_right1 - _left1) / 2f, 6, 31, 4);

        _stack1 = stacks.Texture();
    }

    void BakeStage()
    {
        int w = _width2, h = _height2;
        int hz = _o2.Y + Hz;
        // 73 is Rise × SkyRate (146 × 0.5): at tilt 0 the sky is drawn 73 px up, so the texture
        // needs those extra rows.
        var sky = new SignatureArt.Bake(w, h + 73 + 2);
        int hz2 = hz + 73;
        sky.Gradient(0, hz2 + 1, Sky);
        sky.Gradient(hz2, sky.Height, [Sky[3], Sky[3]]);   // flat to the bottom
        _sky2 = sky.Texture();

        // Three cloud tiles, growing in size.
        _clouds2 = new ImageTexture[3];
        for (int i = 0; i < 3; i++)
        {
            int ww = 40 + 22 * i, hh = ww / 2 + 4;
            var tile = new SignatureArt.Bake(ww + 8, hh);
            Cumulus(tile, 3, (int)tile.Height - 2, ww, 41 + i);
            _clouds2[i] = tile.Texture();
        }

        // The sea from the horizon to the screen bottom.
        var seaA = new SignatureArt.Bake(w, h - hz + 2);
        seaA.Gradient(0, seaA.Height, SeaRows);
        _sea2 = seaA.Texture();

        // The coast, scrolling off the left.
        var coast = new SignatureArt.Bake(w + 45 + 8, 34);
        // The coast is 45 px wider than the panel because it scrolls by pan × 0.3, at most 150 ×
        // 0.3 = 45 px.
        Coast(coast, -4, _o2.X + 196, 33, 26, 8, 16, 2);
        _coast2 = coast.Texture();

        // The sea-stacks: a small one mid-distance and a large one near.
        var midStack = new SignatureArt.Bake(40, 40);
        Stack(midStack, 20, 6, 38, 6, 4, 51, 2, 38);
        _midStack2 = midStack.Texture();
        var nearStack = new SignatureArt.Bake(90, 92);
        Stack(nearStack, 44, 6, 92, 20, 10, 61, 4, 92);
        _nearStack2 = nearStack.Texture();
    }

    // The sun: twelve rotating spokes, alternately long and short, and three discs, all
    // growing with `flare`.
    static void DrawSun(PixelPen pen, Vector2 at, float size, float t, float flare)
    {
        at = at.Floor();
        for (int i = 0; i < 12; i++)    // twelve spokes
        {
            // The spokes turn at 0.2 rad per second of scene time.
            float ang = i * Mathf.Pi * 2 / 12f + t * 0.2f;
            var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            float len = size * (i % 2 == 0 ? 4.2f : 2.8f) * (1f + 0.5f * flare);
            pen.Line((at + dir * (size * 1.6f)).Floor(), (at + dir * len).Floor(),
                SunGlow with { A = 0.2f + 0.25f * flare }, 1);
        }
        pen.Disc(at, size * (2.1f + 0.8f * flare), SunGlow with { A = 0.22f });    // the halo
        pen.Disc(at, size * 1.5f, SunGlow with { A = 0.5f });
        pen.Disc(at, size, Sun);
    }

    // Foam streaks on the sea from `top` down, wider and faster toward the viewer, scrolled by
    // `pan`, with glints scattered around the sun's column `glint`.
    static void Waves(PixelPen pen, float top, int bottom, int width, float near, float pan,
                      float t, float glint)
    {
        int line = 0;
        for (float y = Mathf.Floor(top) + 2; y < bottom; line++)
        {
            float f = Mathf.Clamp((y - top) / near, 0, 1);
            int segs = (int)(width / (36 - 16 * f));             // segments per line
            int len = 1 + (int)(5 * f);                       // 1-6 wide
            float speed = 0.25f + 1.2f * f;
            for (int k = 0; k < segs; k++)
            {
                if (SpeedFx.Hash(line * 13 + k, SignatureArt.Step(t, 5) + k * 3) < 0.4f) continue;
                // The streaks wrap over a band 40 px wider than the panel, so they enter and leave
                // off screen rather than popping in.
                float x = Mathf.PosMod(SpeedFx.Hash(line * 31 + 7, k) * (width + 40) - pan * speed + t * (2 + 10 * f), width + 40) - 20;
                pen.Line(new Vector2(x, y).Floor(), new Vector2(x + len, y).Floor(),
                    f < 0.25f ? FoamDim : Foam, 1);
                if (f > 0.4f) pen.Line(new Vector2(x + 1, y + 1).Floor(), new Vector2(x + len - 1, y + 1).Floor(),
                    Swell, 1);      // trough shadows under the wide lines
            }
            // Glints: rare single pixels around the sun's column.
            for (int k = 0; k < 3; k++)
            {
                if (SpeedFx.Hash(line * 7 + k, SignatureArt.Step(t, 10)) < 0.45f) continue;
                float x = glint + (SpeedFx.Hash(line * 5 + k, SignatureArt.Step(t, 10) + 1) - 0.5f) * (10 + 70 * f);
                pen.Dot(new Vector2(x, y).Floor(), Glint, 1);
            }
            // The gap between lines grows from 2 px at the horizon to 6 px nearest the viewer.
            y += 2 + (int)(4 * f);                               // gap 2-6, growing toward the viewer
        }
    }

    /// <summary>A gull: wings in one of three flap poses, and a white body three pixels wide
    /// with a lifted tip on the side it is heading.</summary>
    static void Gull(PixelPen pen, Vector2 at, bool right, int flap)
    {
        var a = at.Floor();
        int frame = flap % 4;
        // Frames 1 and 3 share the level pose, so a four-step cycle gives up, level, down, level.
        int[] dy = frame switch { 0 => [-1, -2, -2, -3], 2 => [0, 1, 1, 2], _ => [0, -1, -1, 0] };
        for (int i = 0; i < 4; i++) foreach (int side in new[] { -1, 1 })
            pen.Dot(a + new Vector2(side * (i + 1), dy[i]), i == 3 ? GullTip : GullGrey, 1);
        int bow = right ? 1 : -1;
        pen.Dot(a, GullWhite, 1);
        pen.Dot(a + new Vector2(bow, 0), GullWhite, 1);
        pen.Dot(a + new Vector2(-bow, 0), GullWhite, 1);
        pen.Dot(a + new Vector2(2 * bow, -1), GullWhite, 1);
    }

    // Where the jaws are in a frame: just right of the found muzzle, or a default spot.
    Vector2 Jaws(int frame)
    {
        // The frame wraps into range, so negative or oversized frame numbers still index the
        // sprite.
        frame = Mathf.PosMod(frame, Sprite.Count);
        if (_jaws.Length > frame && _jaws[frame] is { } r)
            return new Vector2(r.End.X + 2, r.GetCenter().Y);
        // Without a found muzzle the cries start two-thirds across and 60% down the sprite.
        return new Vector2(Sprite.Size.X * 0.66f, Sprite.Size.Y * 0.6f);
    }

    // A cry: three waves of three roar frames spreading out from `from`, `gap` apart, out to `reach`.
    static void Cry(CanvasItem c, Vector2 from, float since, float gap, float reach)
    {
        if (since < 0) return;
        for (int n = 0; n < 3; n++)
        {
            // Each wave lives 0.24 s and starts `gap` after the previous one, so the three
            // overlap.
            float live = (since - n * gap) / 0.24f;
            if (live < 0 || live >= 1) continue;
            float rad = 10 + reach * SignatureArt.EaseOut(live);
            for (int i = 0; i < 3; i++)
            {
                float ar = (i - 1) * 0.62f;
                var p = from + new Vector2(Mathf.Cos(ar), Mathf.Sin(ar)) * rad;
                // Alpha falls with live squared, so a wave stays bright most of its life and fades
                // quickly at the end.
                RoarSheet.Draw(c, i, (p + new Vector2(0, i == 1 ? -2 : 0)).Floor(), 46, false, 0, 96, Colors.White with { A = 1 - live * live });
            }
        }
    }


    // --- Close mode ---

    // The close sky's tilt: full until 0.10, eased to none by TiltTo.
    float Tilt1(float t) => Mathf.Round(_span1 * (1 - SignatureArt.EaseBoth((t - 0.10f) / (TiltTo - 0.10f))));

    // A short shake at the screech.
    public override Vector2I CloseView(float t) => t is >= Screech and < Screech + 0.16f
        ? new Vector2I(2 + Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 2 : -2),
                       1 + Jolt(SignatureArt.Step(t, 30) % 3 == 0 ? 1 : -1)) : new Vector2I(2, 1);

    public override void PaintClose(CanvasItem c, float t)
    {
        int W = (int)_v1.X + 5, H = (int)_v1.Y + 3;
        var pen = Pen(c);
        float tilt = Tilt1(t);

        // The sky, lowered by the tilt and drifting left.
        c.DrawTexture(_sky1, new Vector2(-Mathf.Round(SkyRate * t), -_span1 + tilt));

        // The sun rides the sky, flaring after the screech.
        var sun = new Vector2(Mathf.Round(W * 0.72f), Mathf.Round(-_span1 * 0.50f) + tilt);
        // The flare starts at 1 on the screech and falls to 0 over 0.4 s.
        DrawSun(pen, sun, 5, t, t >= Screech ? Mathf.Max(0, 1 - (t - Screech) / 0.4f) : 0);
        c.DrawTexture(_sea1, new Vector2(0, _hz1 - CoastUp1 + tilt));
        Waves(pen, _hz1 + tilt, H, W, H - _hz1, 0, t, sun.X);

        // The body on its stack; from the tip-off it swings away into the dive.
        var mid = new Vector2(Mathf.Round(W * 0.42f), _cap1 - 34 + tilt);
        float rot = 0;
        int body = SignatureArt.Step(t, 14);
        if (t >= TipOff)
        {
            float g = t - TipOff;
            // The body accelerates right and down; at 0.1 s past the tip-off it has moved 33 px
            // right and 5 px down.
            mid += new Vector2(240 * g + 900 * g * g, -30 * g + 800 * g * g);
            rot = 0.95f * SignatureArt.EaseOut(g / 0.12f);
            // The first 0.05 s of the dive shows frame 5 before switching to the dive frame.
            body = g < 0.05f ? 5 : Dive;
        }
        var origin = (mid - (Vector2)(Sprite.Size / 2)).Floor();
        var jaws = origin + Jaws(body);

        // Eight gulls circling over the panel; after the screech each one flees away from the jaws.
        for (int i = 0; i < 8; i++)
        {
            float ri = SpeedFx.Hash(i, 3), el = SpeedFx.Hash(i, 5);
            var start = new Vector2(W * (0.12f + 0.8f * ri), Mathf.Lerp(-_span1 * 0.85f, _hz1 - 10f, el) + tilt);
            float phase = i * 1.7f + t * (0.9f + 0.6f * SpeedFx.Hash(i, 7)) * (i % 2 == 0 ? 1 : -1);
            var pos = start + new Vector2(Mathf.Cos(phase) * (10 + 18 * SpeedFx.Hash(i, 9)),
                                          Mathf.Sin(phase) * (3 + 4 * SpeedFx.Hash(i, 11)));
            bool right = -Mathf.Sin(phase) * (i % 2 == 0 ? 1 : -1) > 0;
            int flap = (SignatureArt.Step(t, 6 + i % 3) + i) % 4;
            // Gulls start fleeing 0.70 s in, 0.02 s apart; the last one (i = 7) goes at 0.84 s.
            float ft = t - 0.66f - 0.04f - 0.02f * i;

            if (ft > 0)
            {
                var d2 = (pos - jaws).Normalized();
                // Each flees straight along its line from the jaws, speeding up over time.
                pos += d2 * (50 * ft + 300 * ft * ft);
                right = d2.X > 0;
                flap = (SignatureArt.Step(t, 16) + i) % 4;
            }
            // Gulls more than 6 px outside the panel are skipped.
            if (pos.X > -6 && pos.X < W + 6 && pos.Y > -6 && pos.Y < H + 6)
                Gull(pen, pos, right, flap);
        }

        // The grass sways hard once the body kicks off.
        float wash = t >= TipOff ? SignatureArt.EaseOut((t - 0.60f) / 0.08f) * (1 - SignatureArt.EaseBoth((t - 0.60f - 0.2f) / 0.4f)) : 0;
        var top = _cap1 + (int)tilt;
        // Once the tilt pushes the stack top below the panel, the stack, shadow and grass are
        // skipped.
        if (top < H + 4)
        {
            c.DrawTexture(_stack1, new(0, top - 3));
            // The body's shadow on the turf, gone once the dive has begun.
            if (t < TipOff + 0.1f)
                pen.Oval(new Vector2(mid.X - 8, top + 1), new Vector2(20, 1.5f),
                    TurfDark with { A = 0.7f * (1 - Mathf.Clamp((t - TipOff) / 0.1f, 0, 1)) });
        }
        // The body is drawn after the stack and shadow but before the grass, so blades overlap its
        // feet.
        Sprite.DrawTurned(c, body, origin, Colors.White, rot, mid);
        if (top < H + 4)
            for (int i = _left1; i <= _right1; i += 2)   // grass blades along the stack's top
            {
                int h = 2 + (int)(SpeedFx.Hash(i, 3) * 3);       // 2-4px tall
                float w = 1 + 1.2f * Mathf.Sin(t * 7 + i * 0.37f)
                    + wash * (i < mid.X ? -3 : 3);   // blown away from the body
                var p = new Vector2(i, top - 1);
                pen.Line(p, (p + new Vector2(w, -h)).Floor(), i % 4 == 0 ? TurfLit : Turf, 1);
            }

        Cry(c, jaws, t - Screech, 0.08f, 70);
        // Chalk and turf flakes kicked up by the take-off.
        if (t >= TipOff)
        {
            float g = t - TipOff;
            for (int i = 0; i < 10; i++)
                pen.Dot((new Vector2(mid.X - 20 + 40 * SpeedFx.Hash(i, 1) - 30 * g,
                                     top - 1)
                    + new Vector2((SpeedFx.Hash(i, 2) - 0.5f) * 40 * g, -30 * g + 200 * g * g)).Floor(),
                    i % 3 == 0 ? ChalkLit : i % 3 == 1 ? Turf : TurfLit, 1);
        }
    }

    // --- Stage mode ---
    static float Pan(float t)
    {
        float s = Mathf.Clamp(t - StageFrom, 0, 1);
        // Quadratic ease-out over the first second of the stage: halfway through, pan is 150 ×
        // 0.75 = 112.5 px.
        return PanMost * (1 - (1 - s) * (1 - s));
    }

    // The stage tilt: the world lowered as the body climbs.
    static float Tilt2(float t) => Rise * SignatureArt.EaseBoth((t - Climb) / (2f - Climb));

    static (Vector2, float, int) Pose(float t)
    {
        Vector2 mid;
        float rot = 0;
        int body;
        if (t < Pullout)
        {
            // The stoop down toward the sea.
            float g = Mathf.Clamp((t - StageFrom) / (Pullout - StageFrom), 0, 1);
            // The stoop runs from (-44, 14) to (70, 128), where the skim starts, so the path is
            // continuous.
            mid = new Vector2(-44 + 114 * g * (1.6f - 0.6f * g), 14 + 114 * SignatureArt.EaseOut(g));
            rot = Mathf.Atan2(3 * (1 - g) * (1 - g), 1.6f - 1.2f * g);
            body = g < 0.7f ? 7 : 5;
        }
        else if (t < Climb)
        {
            // Skimming the water.
            float f = t - Pullout;
            // At Climb (0.2 s after Pullout) x reaches 120, where the climb starts.
            mid = new Vector2(70 + 250 * f, 128 + 1.5f * Mathf.Sin(f * 20));
            body = SignatureArt.Step(f, 8) % 2 == 0 ? 5 : 14;
        }
        else if (t < Top)
        {
            // The climb, pitched up at first and levelling out.
            float f = (t - Climb) / (Top - Climb);
            // The climb rises up to Climbs (208) px, fastest at first, and eases x from 120 to
            // 150, where the hover holds.
            mid = new Vector2(120 + 30 * SignatureArt.EaseOut(f), 128 - Climbs * (1 - Mathf.Pow(1 - f, 1.8f)) + Tilt2(t));
            rot = -1.05f * Mathf.Pow(1 - f, 1.4f) * SignatureArt.EaseOut(f / 0.12f);
            body = SignatureArt.Step(t, 24);
        }
        else
        {
            // Hovering at the top.
            float li = SignatureArt.EaseOut((t - Top) / 0.25f);
            mid = new Vector2(150 + 3 * li * Mathf.Sin((t - Top) * 2.4f), 66 + 3 * li * Mathf.Sin((t - Top) * 4.4f));
            body = SignatureArt.Step(t, 14);
        }
        // The dive out of the frame.
        if (t >= ExitFrom)
        {
            float d6 = t - ExitFrom;
            mid += new Vector2(260 * d6 + 1500 * d6 * d6, 30 * d6 + 280 * d6 * d6);
            rot = 0.5f * SignatureArt.EaseOut(d6 / 0.15f);
            body = Dive;
        }
        return (mid, rot, body);
    }

    // A short shake at the crown.
    public override Vector2I StageView(float t) => t is >= Crown and < Crown + 0.14f
        ? new Vector2I(Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 2 : -2),
                       Jolt(SignatureArt.Step(t, 30) % 3 == 0 ? 1 : -1))
        : Vector2I.Zero;

    public override void PaintStage(CanvasItem c, float t)
    {
        var origin = _o2;
        var pen = Pen(c);
        int w = _width2, h = _height2;
        float pan = Pan(t), tilt = Tilt2(t);
        float pulse = t >= Screech ? Mathf.Max(0, 1 - (t - Screech) / 0.4f) : 0;

        // The sky moves at half the tilt rate and sits fully raised (73 px up) before the climb.
        c.DrawTexture(_sky2, new Vector2(0, Mathf.Round(-(Rise - tilt) * SkyRate)));

        // The sun, flaring with an expanding ring.
        var sun = origin + new Vector2(236 - Mathf.Round((pan - PanMost) * CloudRate),
                                       40 + Mathf.Round((tilt - Rise) * SkyRate));
        DrawSun(pen, sun, 7, t, pulse);
        if (pulse > 0)
        {
            float gr = 1 - pulse;
            pen.Ring(sun, 14 + 90 * gr, SunGlow with { A = 0.5f * pulse }, 2);
        }

        foreach (var (x, y, i) in new[] { (30f, 8f, 0), (232f, -16f, 2), (118f, -60f, 1),
                (-10f, -98f, 2), (210f, -128f, 0) })
        {
            c.DrawTexture(_clouds2[i], new Vector2(Mathf.Round(origin.X + x - pan * 0.35f),
                                                   Mathf.Round(origin.Y + y + tilt * SkyRate)));
        }

        // The sea line follows the tilt at full rate, so it drops out of view as the world lowers.
        float seaTop = origin.Y + Hz + tilt;

        if (seaTop < h)
        {
            c.DrawTexture(_sea2, new(0, seaTop));
            // The coast, falling off the left.
            c.DrawTexture(_coast2, new Vector2(Mathf.Round(-pan * (1.5f - 1.2f)), seaTop - 30));

            Waves(pen, origin.Y + Hz + tilt, h, w, origin.Y + 180 - (origin.Y + Hz), pan, t, sun.X);
            c.DrawTexture(_midStack2, new Vector2(Mathf.Round(origin.X + 196 - pan * (2.2f - 1.2f)), seaTop - 30));
        }

        // The near stack, with foam bobbing at its base.
        var near = new Vector2(Mathf.Round(origin.X + 222 - pan), origin.Y + 40 + tilt);
        if (near.Y < h)
        {
            c.DrawTexture(_nearStack2, near);
            for (int i = 0; i < 9; i++)
            {
                float ph = Mathf.PosMod(t * 1.3f + i * 0.37f, 1);
                var p = (new Vector2(near.X + 12 + 6.5f * i, near.Y + 91
                    - Mathf.Round(2 * Mathf.Sin(ph * Mathf.Pi)))).Floor();
                pen.Dot(p, Foam with { A = 1 - ph }, 2);
            }
        }

        var (mid, rot, body) = Pose(t);
        mid += origin;
        var snap = (mid - (Vector2)(Sprite.Size / 2)).Floor();

        // The wake while the body skims the water: a shadow, a trail of foam and spray.
        if (t >= 1.18f && t < 1.67f && seaTop < h + 6)
        {
            float wash = t < Climb ? 1 : 1 - Mathf.Clamp((t - Climb) / 0.25f, 0, 1);
            // The wake stops at x = 120 stage px, so it stays behind the body's skimming line.
            float x = Mathf.Min(mid.X, origin.X + 120);
            pen.Oval(new Vector2(x - 4, seaTop), new Vector2(30, 2.5f),
                Shadow with { A = 0.35f * wash });
            for (int i = 0; i < 26; i++)
            {
                float d3 = i * 4 + SpeedFx.Hash(i, SignatureArt.Step(t, 12)) * 3;
                // The foam trail stops where it would pass the pan-scrolled line near the splash.
                if (x - 16 - d3 < origin.X + 66 - pan * 1.3f) break;
                var p = (new Vector2(x - 16 - d3, seaTop - 2 + i % 2 * 3)).Floor();
                pen.Dot(p, Foam with { A = wash * (1 - i / 26f) }, 1);
            }
            for (int i = 0; i < CoastUp1; i++)
            {
                float ph = Mathf.PosMod(SpeedFx.Hash(i, 4) + t * 3, 1);
                var p = new Vector2(x - 30 - 50 * ph + 8 * SpeedFx.Hash(i, 6),
                    seaTop - 2 - 22 * ph * (1 - ph) * 3);
                pen.Dot(p.Floor(), (i % 3 == 0 ? FoamDim : Foam) with { A = wash * (1 - ph) }, 1);
            }
        }

        // The splash ring where the stoop touches the water, with droplets.
        if (t >= 1.19f && t < 1.57f)
        {
            // g runs from 0 at 1.19 s to 1 at 1.57 s, the window of this block.
            float g = (t - Pullout + 0.03f) / 0.38f;
            var mid2 = new Vector2(origin.X + 68, origin.Y + 152 + tilt);
            pen.Ring(mid2, 8 + 54 * g, Foam with { A = 1 - g }, 1);
            for (int i = 0; i < 18; i++)
            {
                float a = -Mathf.Pi * (0.1f + 0.8f * SpeedFx.Hash(i, 8)),
                    d = (30 + 70 * SpeedFx.Hash(i, 9)) * g * 0.38f;
                var p = (mid2 + new Vector2(Mathf.Cos(a) * d, Mathf.Sin(a) * d + 160f * g * 0.38f * g * 0.38f)).Floor();
                // Droplets below the ring's centre are dropped, so the spray only shows above the
                // water.
                if (p.Y < mid2.Y + 2)
                    pen.Dot(p, (i % 4 == 0 ? FoamDim : Foam) with { A = 1 - g * g * g * g }, i % 5 == 0 ? 2 : 1);
            }
        }

        // The rival flyers; once the climb passes a rival's line it is knocked away, shedding dots.
        for (int i = 0; i < Rivals.Length; i++)
        {
            var (x, deg, hs) = Rivals[i];

            var dot = new Vector2(origin.X + x + 6 * Mathf.Sin(t * 1.6f + i * 2),
                                  origin.Y + deg + tilt + 2 * Mathf.Sin(t * 3f + i)).Floor();

            float sideways = 0;
            float since = t - _hits[i];
            if (since > 0)
            {
                // A rival left of the body at its hit is knocked left, otherwise right.
                int dir = x < Pose(_hits[i]).Item1.X ? -1 : 1;
                dot = dot + new Vector2(dir * (80 * since + 60 * since * since), -20 * since + 320 * since * since);
                sideways = dir * 7 * since;
                for (int k = 0; k < 4; k++)
                {
                    var sp = (dot + new Vector2((SpeedFx.Hash(i, k) - 0.5f) * 40 * since,
                        -10 * since + 30 * since * SpeedFx.Hash(k, i))).Floor();
                    pen.Dot(sp, RivalRim with { A = 1 - Mathf.Clamp(since / 0.6f, 0, 1) }, 1);
                }
            }

            // Rivals far enough off screen are skipped; knocked rivals leave this way for good.
            if (dot.Y > h + CoastUp2 || dot.X < -30 || dot.X > w + CoastUp2) continue;
            // The transform rotates the rival about its own spot; it is reset afterwards so later
            // drawing is unturned.
            c.DrawSetTransform(dot.Floor(), sideways, Vector2.One);
            Flyer(pen, Vector2.Zero, hs, (SignatureArt.Step(t, since > 0 ? 14 : 7) + i) % 2, RivalRim);
            // The body is drawn one pixel below the rim colour, leaving a one-pixel light edge
            // along the top.
            Flyer(pen, new Vector2(0, 1), hs, (SignatureArt.Step(t, since > 0 ? 14 : 7) + i) % 2, Rival);
            c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }

        // Speed lines behind the climbing body, fading out as the climb settles.
        float wv = t >= Climb && t < 2
            ? 1 - SignatureArt.EaseIn((t - Climb) / 0.58f) : 0;
        var fwd = new Vector2(Mathf.Cos(rot), Mathf.Sin(rot));
        var withWaves = new Vector2(-fwd.Y, fwd.X);
        for (int i2 = 0; i2 < CoastUp1; i2++)
        {
            float o = (SpeedFx.Hash(i2, SignatureArt.Step(t, 15)) - 0.5f) * 70,
                rdist = 20 + 30 * SpeedFx.Hash(SignatureArt.Step(t, 15), i2);    // 20-50 long
            var p = mid - fwd * (34 + 10 * SpeedFx.Hash(i2, 2)) + withWaves * o;
            pen.Line(p.Floor(), (p - fwd * rdist).Floor(),
                Colors.White with { A = 0.6f * wv }, 1);
        }

        // The glow shows from 1.85 s, just before Top, until the exit starts.
        if (t >= 1.85f && t < ExitFrom)     // a glow behind the body at the top
            Sprite.Draw(c, body, snap + new Vector2(1, -1), Colors.White with { A = 0.8f * SignatureArt.EaseOut((t - Top + 0.1f) / 0.2f) });
        Sprite.DrawTurned(c, body, snap, Colors.White, rot, mid);

        if (t >= Crown && t < ExitFrom)
        {
            var jawsH = snap + Jaws(body);
            Cry(c, jawsH, t - Crown, 0.09f, 80);
            float detp = (t - Crown) / 0.45f;
            if (detp < 1)
                pen.Ring(mid, 30 + 120 * detp, Colors.White with { A = 0.35f * (1 - detp) }, 1);
        }

        // After-images trailing the exit, the newest brightest.
        if (t >= ExitFrom)
        {
            float gl = t - ExitFrom;
            for (int g = 1; g <= 4; g++)
            {
                // Each after-image is the pose 35 ms earlier than the last; their alpha drops 0.2
                // per step and with time since the exit.
                var p = Pose(t - 0.035f * g).Item1 + origin;
                TailwindSheet.Draw(c, g % 2, p.Floor(), 48, false, 0, 96,
                    Colors.White with { A = Mathf.Max(0, 0.9f - 0.20f * g - gl) });
            }
        }
    }

    static void Flyer(PixelPen pen, Vector2 mid, int shape, int flap, Color c)
    {
        Vector2 P(float x, float y) => (mid + new Vector2(x, y)).Floor();
        if (shape == 0)
        {
            pen.Oval(mid, new Vector2(9, 3), c);
            pen.Disc(P(8, -2), 3, c);
            pen.Polygon([P(10, -3), P(15, -1), P(10, 0)], c);
            pen.Polygon([P(-7, -1), P(-15, -5), P(-14, 3), P(-7, 2)], c);
            pen.Polygon(flap == 0 ? [P(-4, -1), P(3, -1), P(-4, -16), P(-10, -14)]
                                  : [P(-4, 1), P(3, 1), P(-6, 13), P(-11, 10)], c);
        }
        else
        {
            pen.Disc(mid, 6, c);
            pen.Disc(P(7, -4), 3, c);
            pen.Polygon([P(9, -5), P(14, -3), P(9, -2)], c);
            pen.Polygon([P(5, -7), P(3, -13), P(8, -7)], c);   // crest
            pen.Polygon([P(-5, -1), P(-12, -4), P(-11, 3)], c);
            pen.Polygon(flap == 0 ? [P(-3, -2), P(4, -2), P(-2, -14), P(-8, -11)]
                                  : [P(-3, 2), P(4, 2), P(-3, 12), P(-8, 9)], c);
        }
    }

    public override float Flash(float t)
    {
        // The screech flash lasts 0.04 s and the crown flash 0.05 s; at all other times there is
        // no flash.
        if (t is >= Screech and < Screech + 0.04f) return Bright(0.15f);
        return t is >= Crown and < Crown + 0.05f ? Bright(0.20f) : 0;
    }
    public override Vector2 CardShift(float t, Vector2 screen) => new(
        Snap(screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)),
        Snap(screen.Y * 0.45f * (1 - SignatureArt.EaseOut((t - CardFrom) / 0.24f))));
}
