/*
 * Plays a two-part fire-kick cutaway over snow for three species, each tied to its own Look. Load
 * picks the Look and checks every sheet it needs. Bake, given the cell size, then paints the
 * close-up and stage backdrops, the drift, the weather and the debris. PaintClose lights flames at
 * wrists found by Wrists. PaintStage moves the body along the path from Run and, from Look.Hit on,
 * swaps the intact drift for its burst.
 */
using Godot;

namespace TorsaTec.Game;

/// <summary>Blaze Kick in three tellings: a diving kick onto a snow drift, a flurry of kicks
/// on it, and a slide in behind it. A snowy close where the wrists ignite, then a run at
/// the drift that bursts in flame and steam.</summary>
public sealed class BlazeKickOverdriveScene : CutawayScene
{
    /// <summary>
    /// Seconds into the cutaway when the wrists catch fire; the close-up's glow, snow thinning,
    /// flare frames and the first screen flash all count from here.
    /// </summary>
    const float Ignite = 0.5f;
    /// <summary>
    /// Second the stage sunlight starts to break through, also cued with a sound; the light and the
    /// thinning of the snow ease in over the 0.6 s after it.
    /// </summary>
    const float Breaks = 1.8f;
    /// <summary>
    /// Extra width baked into the stage backdrop beyond the view; Pan scrolls by 80 times an eased
    /// fraction, matching this margin.
    /// </summary>
    const int Track = 80;
    /// <summary>
    /// Stage row, relative to the layout origin, that feet stand on; the road is baked 12 rows
    /// either side of it.
    /// </summary>
    const int Ground = 124;
    /// <summary>
    /// Left edge of the drift in stage coordinates; the drift texture, the impacts and the burst
    /// are all placed from it and WallW.
    /// </summary>
    const int WallX = 232;
    const int WallW = 84;
    const int WallTop = 48;

    const int Ball = 1;
    const int Boom = 3;
    const int Arc = 9;

    /// <summary>
    /// How the kick is told on stage; Run, the sound cues, the glow and the slash all branch on it,
    /// with Melt taking the default branches.
    /// </summary>
    enum Way { Dive, Flurry, Melt }

    /// <summary>
    /// Per-species settings: Texel scales the close-up through Close, Hands and ShinyHands are
    /// colour lists passed to Sprite.Patches within sprite rows From to To, Flare sizes the flames,
    /// and Hit is the second the kick lands.
    /// </summary>
    sealed record Look(int Texel, uint[] Hands, uint[] ShinyHands, int From, int To, float Flare, Way Way, float Hit);

    /// <summary>One kick each.</summary>
    static readonly System.Collections.Generic.Dictionary<string, Look> Looks = new()
    {
        ["torchic"] = new Look(12, [], [], 0, 0, 0.55f, Way.Melt, 1.55f),
        ["combusken"] = new Look(9, [0x84736BU, 0x9C8C84U, 0x5A4A4AU, 0x6B6B73U, 0x645455U],
            [0x84736BU, 0x9C8C84U, 0x5A4A4AU, 0x6B6B73U, 0x645455U], 36, 52, 0.8f, Way.Flurry, 1.56f),
        ["blaziken"] = new Look(7, [0x63524AU, 0x634E4AU, 0x9C8C84U], [0x6B5A52U, 0x948473U], 16, 42, 1f, Way.Dive, 1.48f),
    };

    /// <summary>
    /// Sheets loaded by name; Load returns false if any of them, or the shared fire sheet, is
    /// missing.
    /// </summary>
    static readonly MoveSheet Kick = new("PRAS-BlazeKick");
    static readonly MoveSheet Strike = new("PRAS-Strike");
    static readonly MoveSheet Slash = new("PRAS-Slash");

    static readonly Color Snow = SignatureArt.Rgb(240, 246, 252);
    static readonly Color SnowShade = SignatureArt.Rgb(192, 208, 230);
    static readonly Color SnowDeep = SignatureArt.Rgb(150, 170, 204);
    static readonly Color Cold = SignatureArt.Rgb(160, 190, 236);
    static readonly Color Steam = SignatureArt.Rgb(236, 240, 246);
    static readonly Color Glow = SignatureArt.Rgb(255, 170, 60);
    static readonly Color Sun = SignatureArt.Rgb(255, 222, 150);
    /// <summary>
    /// Four greys, darkest first, for the close-up sky and peaks.
    /// </summary>
    static readonly Color[] Grey = [
        SignatureArt.Rgb(110, 120, 140), SignatureArt.Rgb(140, 150, 168),
        SignatureArt.Rgb(172, 180, 196), SignatureArt.Rgb(204, 210, 222)];
    static readonly Color Pine = SignatureArt.Rgb(36, 60, 62);
    static readonly Color PineLight = SignatureArt.Rgb(56, 84, 82);
    static readonly Color Ice = SignatureArt.Rgb(170, 212, 240);
    static readonly Color Rock = SignatureArt.Rgb(110, 116, 132);

    /// <summary>
    /// Set in Load and read by most other members, so they rely on Load having returned true first.
    /// </summary>
    Look _look;
    /// <summary>
    /// Wrist patches per frame; left empty for species with no hand colours, so Wrists falls back
    /// to scanning a body row.
    /// </summary>
    Rect2[][] _hands = [];
    ImageTexture _back1;
    ImageTexture _back2;
    ImageTexture _wall;
    /// <summary>
    /// Stage layout origin from LayoutAt; stage positions throughout are offsets from it.
    /// </summary>
    Vector2I _o2;
    Vector2I _cells1;
    /// <summary>
    /// Stage backdrop width: view width plus Track plus 4. PaintStage subtracts those to get the
    /// view width back.
    /// </summary>
    int _width2;
    SignatureArt.Rain _snow1;
    SignatureArt.Rain _flakes1;
    SignatureArt.Rain _snow2;
    SignatureArt.Embers _embers1;
    SignatureArt.Embers _embers2;
    (Vector2 p, int size, Color c, Vector2 to)[] _chunks = [];

    /// <summary>
    /// Returns false when the species has no Look or any needed sheet is null. Otherwise it stores
    /// the Look and, if the Look has hand colours, collects wrist patches from the shiny or normal
    /// list. The patches come from a strip spanning the full sprite width, from row From to row To.
    /// </summary>
    protected override bool Load()
    {
        if (!Looks.TryGetValue(Species, out var look)
            || SignatureArt.Fire.Sheet == null
            || Kick.Sheet == null
            || Strike.Sheet == null
            || Slash.Sheet == null)
        {
            return false;
        }
        _look = look;
        if (look.Hands.Length > 0)
        {
            _hands = Sprite.Patches(new(Shiny ? look.ShinyHands : look.Hands),
                new Rect2I(0, look.From, Sprite.Size.X, look.To - look.From));
        }
        return true;
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(120, 34, 10);

    /// <summary>
    /// Cue times are in seconds. The kick, impact and ember sounds follow Look.Hit, so for Hit 1.48
    /// they fall at 1.34, 1.47 and 1.51. Only the flurry swaps the whoosh for a double kick.
    /// </summary>
    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0f, "DUN_Icy_Wind", 0.7f),
        CutawayCue.Sound(0.48f, "DUN_Flare_Blitz", 0.8f),
        CutawayCue.Cry(0.58f, 0.9f),
        CutawayCue.Sound(1.1f, "DUN_Snowy_Weather", 0.5f),
        CutawayCue.Sound(_look.Hit - 0.14f, _look.Way == Way.Flurry ? "DUN_Double_Kick" : "DUN_Fly", 0.7f),
        CutawayCue.Sound(_look.Hit - 0.01f, "DUN_Rock_Smash", 0.9f),
        CutawayCue.Sound(_look.Hit + 0.03f, "DUN_Ember", 0.8f),
        CutawayCue.Sound(Breaks, "DUN_Stat_Up", 0.6f),
        CutawayCue.Sound(2.93f, "DUN_Flame_Wheel", 0.7f),
    ];

    /// <summary>
    /// Converts a size given at scale 8 into close-up texels for this species, rounding: Close(4)
    /// is round(32/12) = 3 at Texel 12 and round(32/7) = 5 at Texel 7.
    /// </summary>
    int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

    (Vector2 left, Vector2 right) Wrists(int frame)
    {
        // With patches, the frame index wraps onto the patch list, and patches whose width plus
        // height is under 5 are ignored. The first kept patch is the left wrist and the last the
        // right. The pair is used only if their left edges are more than 8 apart. Each wrist is
        // the top-centre of its patch, floored.
        if (_hands.Length > 0)
        {
            var patch = _hands[Mathf.PosMod(frame, _hands.Length)];
            Rect2? left = null;
            Rect2? right = null;
            foreach (var p in patch)
            {
                if (p.Size.X + p.Size.Y < 5) continue;
                left ??= p;
                right = p;
            }
            if (left is { } l && right is { } r && r.Position.X - l.Position.X > 8)
            {
                return (new Vector2(l.GetCenter().X, l.Position.Y).Floor(), new Vector2(r.GetCenter().X, r.Position.Y).Floor());
            }
        }
        // Fallback: scan the row 55% down the sprite bounds for its outermost solid pixels. The
        // starting values are the opposite edges, so a row with no solid pixel returns the right
        // bound as left and the left bound as right.
        var b = Sprite.Bounds(frame);
        var row = (int)(b.Position.Y + b.Size.Y * 0.55f);
        var left0 = new Vector2(b.End.X, row);
        var right0 = new Vector2(b.Position.X, row);
        for (var x = (int)b.Position.X; x < (int)b.End.X; x++)
        {
            if (!Sprite.Solid(frame, x, row)) continue;
            if (x < left0.X) left0 = new Vector2(x, row);
            if (x > right0.X) right0 = new Vector2(x, row);
        }
        return (left0, right0);
    }

    /// <summary>The front of the head, for the breath to puff out of.</summary>
    Vector2 Mouth(int frame)
    {
        var b = Sprite.Bounds(frame);
        var top = (int)(b.Position.Y + b.Size.Y * 0.1f);
        var row = (int)(b.Position.Y + b.Size.Y * 0.28f);
        var mouth = new Vector2(b.GetCenter().X, row);
        // Rows from 10% to 28% down the bounds are searched from the right edge inward. Each row
        // only looks right of the best point so far, so the result is the furthest-right solid
        // pixel in the band, with the higher row winning a tie. If no solid pixel lies right of
        // centre, the centre of the 28% row is returned.
        for (var y = top; y <= row; y++)
        {
            for (var x = (int)b.End.X - 1; x > mouth.X; x--)
            {
                if (Sprite.Solid(frame, x, y))
                {
                    mouth = new Vector2(x, y);
                    break;
                }
            }
        }
        return mouth;
    }

    /// <summary>
    /// Adds 4 cells to the stage size and 2 to the close-up size, then bakes everything PaintClose
    /// and PaintStage draw. Every random source here has a fixed seed, so a bake at the same size
    /// gives the same picture.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _cells1 = CloseCells(cells);
        _o2 = LayoutAt(cells);

        var w2 = cells.X + 4;
        var h2 = cells.Y + 4;
        var w1 = _cells1.X + 2;
        var h1 = _cells1.Y + 2;

        {
            // A grey sky, a ridge of peaks, pines only at the edges, snow below.
            var b = new SignatureArt.Bake(w1, h1);
            // The sky covers the top 74% of the close-up; peaks rise up to 30% of its height from
            // the horizon.
            var sky = (int)(h1 * 0.74f);
            b.Gradient(0, sky, [Grey[0], Grey[1], Grey[2], Grey[3]]);
            Peaks(b, sky, (int)(h1 * 0.3f), Grey[1], Grey[2], 3);
            // Pines stand just below the horizon and, because edges is true, only in the outer
            // bands.
            Pines(b, sky + Close(2), Close(30), Close(4), 5, true);
            b.Gradient(sky, h1, [SnowShade, Snow, Snow, SnowShade]);
            _back1 = b.Texture();
            _snow1 = new SignatureArt.Rain(70, new(0, 0, w1 + 40, h1), 21,
                new Vector2(-1.1f, 1f), 160, 240, Close(4), Close(9), [Snow, SignatureArt.Rgb(220, WallX, 248)]);
            _flakes1 = new SignatureArt.Rain(14, new(0, 0, w1 + 40, h1), 22,
                new Vector2(-0.9f, 1f), 70, 110, 1f, 2f, [Godot.Colors.White]);
            // Embers rise only from the middle 40% of the close-up width, where the body stands.
            _embers1 = new SignatureArt.Embers(26, new Rect2(w1 * 0.3f, 0, w1 * 0.4f, h1), 23, 12, 30,
                [SignatureArt.Yellow, SignatureArt.Orange, Godot.Colors.White]);
        }

        {
            // The stage: two ranks of peaks, pines, a packed-snow road around the ground
            // line with snow banks below it, and the snow drift to kick.
            _width2 = w2 + Track + 4;
            var b = new SignatureArt.Bake(_width2, h2);
            // The horizon sits 92 rows below the layout origin, so it follows the layout rather
            // than the backdrop height.
            var sky = _o2.Y + 92;
            b.Gradient(0, sky, [SignatureArt.Rgb(118, 128, 148), SignatureArt.Rgb(146, 156, 174),
                SignatureArt.Rgb(176, 184, 200), SignatureArt.Rgb(206, 212, 224)]);
            Peaks(b, sky, 46, Grey[1], Grey[3], 7);
            b.Gradient(sky, sky + 10, [SignatureArt.Rgb(206, 214, 228), SnowShade]);
            Peaks(b, sky + 4, 26, SignatureArt.Rgb(124, 136, 156), SignatureArt.Rgb(220, 226, 236), 8);
            Pines(b, sky + 8, 18, 3, 9, false);
            Pines(b, sky + 18, 40, 6, 10, false);
            b.Gradient(sky + 10, h2, [SnowShade, Snow, SignatureArt.Rgb(232, 238, 248), SnowShade]);
            // The road spans 12 rows above and below the ground line; the banks start one row
            // under it.
            Road(b, _o2.Y + Ground - 12, _o2.Y + Ground + 12);
            Banks(b, _o2.Y + Ground + 13, new System.Random(28));
            _back2 = b.Texture();

            // The drift is baked on its own 92 by WallW texture, so PaintStage can stop drawing it
            // once the kick lands.
            var w = new SignatureArt.Bake(92, WallW);
            Drift(w);
            _wall = w.Texture();

            _snow2 = new SignatureArt.Rain(90, new(0, 0, w2 + 40, h2), 24, new Vector2(-1.2f, 1f),
                140, 220, 3, 7, [Snow, SignatureArt.Rgb(220, WallX, 248)]);
            _embers2 = new SignatureArt.Embers(40, new Rect2(0, 0, w2, h2), 25, 20, 50,
                [SignatureArt.Yellow, SignatureArt.Orange, Godot.Colors.White]);

            // Burst debris: each chunk holds a launch velocity p (x from -60 to 200, y from -60 to
            // -230), a side of 2 to 6, a colour and a start offset near the drift (x 240 to 307, y
            // 68 to 113). Every fifth chunk is ice, and every third of the rest is shaded snow.
            // Chunk 15 is ice, since that test comes first.
            var r = new System.Random(26);
            _chunks = new (Vector2, int, Color, Vector2)[36];
            for (var i = 0; i < _chunks.Length; i++)
            {
                _chunks[i] = (new Vector2(-60 + (float)r.NextDouble() * 260, -60 - (float)r.NextDouble() * 170),
                    2 + r.Next(5), i % 5 == 0 ? Ice : i % 3 == 0 ? SnowShade : Snow,
                    new Vector2(240 + r.Next(68), 68 + r.Next(46)));
            }
        }
    }

    /// <summary>
    /// Lays peaks left to right from a start up to 39 left of zero. Each is a triangle 40 to 99
    /// wide and rise/2 to rise tall, with its apex near the middle, jittered by about an eighth of
    /// the span. A four-point snow cap tops each one. The next peak begins two thirds of the way
    /// across, so peaks overlap. With rise 46, heights run 23 to 46.
    /// </summary>
    static void Peaks(SignatureArt.Bake b, int foot, int rise, Color rock, Color snow, int seed)
    {
        var r = new System.Random(seed);
        for (var x = -r.Next(40); x < b.Width;)
        {
            var span = 40 + r.Next(60);
            var tall = rise / 2 + r.Next(rise / 2 + 1);
            var px = x + span / 2 + r.Next(span / 4) - span / 8;
            b.Polygon([new(x, foot), new(px, foot - tall), new(x + span, foot)], rock);
            b.Polygon([new(px - tall * 0.28f, foot - tall * 0.7f), new(px, foot - tall),
                new(px + tall * 0.3f, foot - tall * 0.68f), new(px + tall * 0.05f, foot - tall * 0.6f)], snow);
            x += span * 2 / 3;
        }
    }

    /// <summary>
    /// Draws three-tier pines along foot. With edges set, any position inside the 16%–84% middle
    /// band jumps to its right end. Each tree is then pushed 3 to under 6 widths on, and the loop
    /// adds only 1. Without edges, trees are spaced 4 to under 12 widths apart.
    /// </summary>
    static void Pines(SignatureArt.Bake b, int foot, int tall, int wide, int seed, bool edges)
    {
        var r = new System.Random(seed);
        for (var x = r.Next(wide * 2); x < b.Width;)
        {
            if (edges && x > b.Width * 0.16f && x < b.Width * 0.84f)
            {
                x = (int)(b.Width * 0.84f);
            }
            else
            {
                if (edges) x += wide * 3 + r.Next(wide * 3);
                // A tree is two thirds to all of tall high, and each tier starts lower and spreads
                // wider. With h 12, the tops sit at foot-12, -9 and -6, the bottoms at foot-5, -3
                // and -1, and the spans are half/2, 3half/4 and half. Dark and light greens
                // alternate.
                var h = tall * 2 / 3 + r.Next(tall / 3 + 1);
                var half = wide * 3 / 2 + r.Next(wide + 1);
                for (var tier = 0; tier < 3; tier++)
                {
                    var top = foot - h + tier * h / 4;
                    var bottom = foot - h / 8 - (2 - tier) * h / 5;
                    var span = half * (tier + 2) / 4;
                    b.Polygon([new(x, top), new(x + span, bottom), new(x - span, bottom)],
                        tier % 2 == 0 ? Pine : PineLight);
                    b.Polygon([new(x, top), new(x + span * 0.6f, top + (bottom - top) * 0.55f),
                        new(x - span * 0.7f, top + (bottom - top) * 0.6f)], Snow);
                }
            }
            x += edges ? 1 : wide * 4 + r.Next(wide * 8);
        }
    }

    /// <summary>
    /// Fills every pixel of rows y0 to y1. The first row is the shaded edge. Rows 6, 7, 15 and 16
    /// form two ruts in deep shade, broken where x/3 + y is a multiple of 5. A sparse shade speckle
    /// falls where 13x + 7y is a multiple of 17.
    /// </summary>
    static void Road(SignatureArt.Bake b, int y0, int y1)
    {
        for (var x = 0; x < b.Width; x++)
        {
            for (var y = y0; y < y1; y++)
            {
                var d = y - y0;
                var ridge = d == 6 || d == 7 || d == 15 || d == 16;
                var c = (x * 13 + y * 7) % 17 == 0 ? SnowShade : SignatureArt.Rgb(228, 234, 244);
                if (ridge && (x / 3 + y) % 5 != 0) c = SnowDeep;
                if (d == 0) c = SnowShade;
                b.Put(x, y, c);
            }
        }
    }

    /// <summary>
    /// Bakes the drift as a hump of 13 outline points following sin raised to 0.6, which fattens
    /// the shoulders, from 4 above the bottom to 6 below the top, plus 0 to 3 rows of jitter. Two
    /// copies shifted left (by 3 and 6 at the left edge, none at the right) and down (by 2 and 4
    /// above the foot) are painted over it in lighter snow, leaving shaded rims along the top.
    /// </summary>
    static void Drift(SignatureArt.Bake b)
    {
        var r = new System.Random(27);
        var foot = b.Height - 4;
        var body = new System.Collections.Generic.List<Vector2> { new(0, b.Height) };
        for (var i = 0; i <= 12; i++)
        {
            var u = i / 12f;
            body.Add(new Vector2(2 + u * (b.Width - 4),
                foot - Mathf.Pow(Mathf.Max(0, Mathf.Sin(Mathf.Pi * u)), 0.6f) * (foot - 6) + r.Next(4)));
        }
        body.Add(new Vector2(b.Width, b.Height));
        b.Polygon(body, SnowDeep);
        (int dx, int dy, Color c)[] lips = [(-3, 2, SnowShade), (-6, 4, Snow)];
        foreach (var (dx, dy, c) in lips)
        {
            b.Polygon(body.ConvertAll(p => new Vector2(p.X + dx * (1 - p.X / b.Width), p.Y + (p.Y < foot ? dy : 0))),
                c);
        }
        for (var i = 0; i < 6; i++)
        {
            var x = 10 + r.Next(b.Width - 24);
            var y = foot - 8 - r.Next((foot - 20) / 2);
            var rad = 4 + r.Next(5);
            b.Oval(x - rad, y - rad + 1, x + rad, y + rad, SnowShade);
            b.Oval(x - rad, y - rad, x + rad - 2, y + rad - 2, Snow);
        }
        for (var i = 0; i < 4; i++)
        {
            var x = 12 + r.Next(b.Width - 28);
            var y = foot - 6 - r.Next(foot / 2);
            var rad = 3 + r.Next(3);
            b.Polygon([new(x, y - rad), new(x + rad + 1, y), new(x, y + rad), new(x - rad, y)], Ice);
            b.Put(x - 1, y - rad + 2, Godot.Colors.White);
        }
        for (var i = 0; i < 10; i++)
        {
            var x = 8 + r.Next(b.Width - 16);
            var y = foot - 4 - r.Next(foot / 2);
            b.Line([new(x, y), new(x + 4 + r.Next(6), y + r.Next(3) - 1)], SnowShade);
        }
    }

    /// <summary>
    /// Lays snow mounds every 10 to 23 pixels from 10 left of zero, each 8 to 17 half-wide and 3 to
    /// 6 high. On about one in seven, a snow-capped rock is drawn first so the mound covers its
    /// base.
    /// </summary>
    static void Banks(SignatureArt.Bake b, int y, System.Random r)
    {
        for (var x = -10; x < b.Width; x += 10 + r.Next(14))
        {
            var w = 8 + r.Next(10);
            var h = 3 + r.Next(4);
            if (r.Next(7) == 0)
            {
                b.Oval(x - w / 3, y - h, x + w / 3, y + 2, Rock);
                b.Oval(x - w / 3, y - h - 1, x + w / 3 - 1, y - h + 2, Snow);
            }
            b.Oval(x - w, y - h + 1, x + w, y + h + 1, SnowShade);
            b.Oval(x - w, y - h, x + w - 2, y + h - 1, Snow);
        }
    }

    /// <summary>
    /// Shakes the close-up until 0.6 s, changing 10 times a second; each axis is 1 plus a Jolt of a
    /// hashed value shifted down by one. From 0.6 s on it holds at (1, 1).
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        if (t >= 0.6f) return Vector2I.One;
        var step = SignatureArt.Step(t, 10);
        return new Vector2I(1 + Jolt((int)(SpeedFx.Hash(step, 41) * 3) - 1),
            1 + Jolt((int)(SpeedFx.Hash(step, 42) * 2.2f) - 1));
    }

    /// <summary>
    /// snowBuild eases over the 0.3 s after Ignite and drives the change from cold to burning. Each
    /// layer lit by the fire draws only while it is above zero.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        var width = _cells1.X + 2;
        var height = _cells1.Y + 2;
        c.DrawTexture(_back1, Vector2.Zero);
        var pen = Pen(c);

        var snowBuild = SignatureArt.EaseOut((t - Ignite) / 0.3f);
        // Falling snow thins with snowBuild, from 70 flakes down to 28 at full build.
        _snow1.Draw(pen, t, 0, (int)(70 * (1 - 0.6f * snowBuild)));

        // The body animates at 8 frames a second before ignition and at 16 after.
        var frame = t < Ignite ? SignatureArt.Step(t, 8) : SignatureArt.Step(t, 16);
        var shown = Sprite.Bounds(frame);
        const int offset = 4;
        // The body is centred across the view, with its bottom Close(10) - Close(offset) above the
        // bottom edge. feet is the ground point under its centre, Close(offset) above its bottom,
        // so the lowest rows stand in the snow. At Texel 12 those are 7 and 3 texels.
        var foot = new Vector2(Mathf.Floor(width * 0.5f - shown.GetCenter().X),
            height - Close(10) + Close(offset) - shown.End.Y);
        var feet = new Vector2(Mathf.Floor(foot.X + shown.GetCenter().X),
            Mathf.Floor(foot.Y + shown.End.Y - Close(offset)));

        if (snowBuild > 0)
        {
            pen.Oval(feet, new Vector2(shown.Size.X * 0.7f * snowBuild + 2, Close(3) * snowBuild + 1),
                SignatureArt.Rgb(118, 132, 156));
        }
        if (snowBuild > 0)
        {
            pen.Oval(feet + new Vector2(0, -1), new Vector2(shown.Size.X * 0.4f * snowBuild, Close(1) * snowBuild),
                Glow with { A = 0.6f });
        }
        // The crop value is the feet row in sprite coordinates, the same line feet is set from.
        Sprite.Draw(c, frame, foot, Godot.Colors.White, offcrop: (int)shown.End.Y - Close(offset));
        // For the melt, a warm glow rides the same flicker as the flame, so the body
        // seems lit from inside.
        if (_look.Way == Way.Melt && snowBuild > 0)
        {
            Sprite.Draw(c, frame, foot, Glow with { A = (0.25f + 0.12f * Mathf.Sin(t * 30f)) * snowBuild },
                additive: true, offcrop: (int)shown.End.Y - Close(offset));
        }
        // Snow heaped over the feet is drawn after the body so it covers them, and it shrinks to
        // one texel wide as snowBuild reaches 1.
        pen.Oval(feet + new Vector2(0, Close(1)), new Vector2(shown.Size.X * 0.55f * (1 - snowBuild) + 1, Close(2)), Snow);

        // Two breath puffs start at 0.1 and 0.34 s, just right of the mouth, and drift left and up
        // over 0.35 s while growing and fading. None draws after 0.55 s, so the second is cut off
        // shortly after ignition.
        var mouth = foot + Mouth(frame);
        foreach (var start in new float[] { 0.1f, 0.34f })
        {
            var age = (t - start) / 0.35f;
            if (age < 0 || age >= 1 || t > 0.55f) continue;
            var at = mouth + new Vector2(Close(offset) - age * Close(10), -age * Close(6));
            pen.Blob([(at, new Vector2(Close(3) + age * Close(4), Close(2) + age * Close(2))),
                (at + new Vector2(Close(3), -Close(1)), new Vector2(Close(2), Close(2)))],
                Steam with { A = 0.8f * (1 - age) });
        }

        var (left, right) = Wrists(frame);
        // Scales the flames to the close-up as Flare times 8 over Texel: 1 × 8 / 7 ≈ 1.14 for the
        // dive and 0.55 × 8 / 12 ≈ 0.37 for the melt.
        var burn = _look.Flare * 8 / _look.Texel;
        foreach (var wrist in new[] { foot + left, foot + right })
        {
            // A few frames of fire ring at each wrist as it ignites.
            var flare = SignatureArt.Step(t - Ignite, 14);
            // The ring plays frames 40 to 43 at 14 a second, so it lasts about 0.29 s after
            // Ignite.
            if (t >= Ignite && flare < 4)
            {
                SignatureArt.Fire.Draw(c, 40 + flare, wrist.Floor(), WallTop);
            }
            if (snowBuild > 0)
            {
                // Two tongues per wrist, the second 2 texels left and smaller. Their length and
                // width grow with snowBuild, and the flicker is keyed on the wrist's x, so the two
                // wrists flicker apart.
                SignatureArt.Tongue(pen, wrist.X, wrist.Y + 2, burn * (10 + 26 * snowBuild) * SignatureArt.Flicker((int)wrist.X, t, 0.18f),
                    burn * (7 + 8 * snowBuild), -burn * 10);
                SignatureArt.Tongue(pen, wrist.X - 2, wrist.Y + 2, burn * (6 + 16 * snowBuild) * SignatureArt.Flicker((int)wrist.X + 1, t, 0.2f),
                    burn * (5 + 5 * snowBuild), -burn * 14);
            }
        }

        if (snowBuild > 0) _embers1.Draw(c, t, Vector2.Zero, 30);
        // Six steam puffs rise from points 0.32 body widths apart around the feet, each on a 0.6 s
        // loop offset by 0.11 s, so they rise in turn.
        for (var i = 0; i < 6 && snowBuild > 0; i++)
        {
            var age = Mathf.PosMod(t - Ignite + i * 0.11f, 0.6f) / 0.6f;
            var at = new Vector2(feet.X + (i - 2.5f) * shown.Size.X * 0.32f, feet.Y - age * shown.Size.Y * 0.9f).Floor();
            pen.Disc(at, Close(2) + age * Close(4), Steam with { A = 0.5f * (1 - age) * snowBuild });
        }
        // The larger flakes drop out entirely as snowBuild reaches 1.
        _flakes1.Draw(pen, t, 0, (int)(14 * (1 - snowBuild)));
        // A cold tint covers the close-up fully before Ignite and fades out over the next 0.3 s.
        var hush = 1 - Mathf.Clamp((t - Ignite) / 0.3f, 0, 1);
        if (hush > 0)
        {
            pen.Box(new Rect2(0, 0, width, height), Cold with { A = 0.28f * hush });
        }
    }

    /// <summary>
    /// Scrolls the stage between StageFrom and Look.Hit by an eased fraction of 80, rounded to
    /// whole pixels.
    /// </summary>
    float Pan(float t) => Mathf.Round(80 * SignatureArt.EaseBoth((t - StageFrom) / (_look.Hit - StageFrom)));

    /// <summary>
    /// Clamps u to 0..1, so a path holds at its ends outside its span.
    /// </summary>
    internal static Vector2 Along(Vector2 a, Vector2 b, float u) => a.Lerp(b, Mathf.Clamp(u, 0, 1));

    (Vector2 p, bool run, bool drag) Run(float t)
    {
        // Returns the body's stage point for time t and two flags. The first marks the body as
        // moving, which sets animation speed, trails and the kick burst. The second marks it as
        // hidden behind the drift, where PaintStage skips the body and lights the drift instead.
        // Every telling ends resting at (306, Ground).
        var hit = _look.Hit;
        switch (_look.Way)
        {
            case Way.Dive:
                {
                    // A run in, a diving arc onto the drift and a hop back down off it.
                    if (t < 1.28f) return (new(70 + (t - StageFrom) * 200f, Ground), false, false);
                    // The dive arc lifts by the sine of 1.15u, capped at pi, so it peaks near u
                    // 0.43 and reaches zero at u ≈ 0.87. The last stretch is a straight line onto
                    // the drift top, 40 above the ground.
                    if (t < hit)
                    {
                        var u = (t - 1.28f) / (hit - 1.28f);
                        return (Along(new(116, Ground), new(246, Ground - 40), u)
                            - new Vector2(0, 80 * Mathf.Sin(Mathf.Pi * Mathf.Min(1, u * 1.15f))), true, false);
                    }
                    // Then a 0.14 s hop, rising at most 18, down to the resting point.
                    if (t < hit + 0.14f)
                    {
                        var u = (t - hit) / 0.14f;
                        return (Along(new(246, Ground - 40), new(306, Ground), u)
                            - new Vector2(0, 18 * Mathf.Sin(Mathf.Pi * u)), true, false);
                    }
                    break;
                }
            case Way.Flurry:
                {
                    // A 24-step clock; during the flurry it shifts x by 3 on odd steps.
                    var clock = SignatureArt.Step(t, 24);
                    // A run, a hop up against the drift, a flutter of kicks on it, then down.
                    if (t < 1.36f) return (new(70 + (t - StageFrom) * 260, Ground), false, false);
                    // A 0.08 s hop, 22 high at its peak, up onto the drift's face 20 above the
                    // ground.
                    if (t < 1.44f)
                    {
                        var u = (t - 1.36f) / 0.08f;
                        return (Along(new(150.6f, Ground), new(222, Ground - 20), u)
                            - new Vector2(0, 22 * Mathf.Sin(Mathf.Pi * u)), true, false);
                    }
                    if (t < hit) return (new(222 + clock % 2 * 3, Ground - 20), true, false);
                    if (t < hit + 0.12f)
                    {
                        var u = (t - hit) / 0.12f;
                        return (Along(new(222, Ground - 20), new(306, Ground), u)
                            - new Vector2(0, 16 * Mathf.Sin(Mathf.Pi * u)), true, false);
                    }
                    break;
                }
            default:
                {
                    // A run in, a slide on behind the drift while it glows, then a small
                    // hop out once it bursts.
                    if (t < 1.4f) return (new(70 + (t - StageFrom) * 174 / 0.35f, Ground), false, false);
                    // The slide runs at 200 px/s from 244 until Hit, so with Hit 1.55 it reaches
                    // 274; the body is hidden throughout.
                    if (t < hit) return (new(244 + (t - 1.4f) * 200, Ground), false, true);
                    // After the burst, a 0.1 s hop of at most 10, from 308 to 306.
                    if (t < hit + 0.1f)
                    {
                        var u = (t - hit) / 0.1f;
                        return (Along(new(308, Ground), new(306, Ground), u) - new Vector2(0, 10 * Mathf.Sin(Mathf.Pi * u)), true, false);
                    }
                    break;
                }
        }
        return (new(306, Ground), false, false);
    }

    /// <summary>
    /// Jolt is 2 for the first 0.15 s after Hit and 1 after that. x flips sign on each of 24 steps
    /// a second, and y jumps on every third step.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        // A short shake as the kick lands, stronger at first.
        var since = t - _look.Hit;
        if (since < 0 || since >= 0.30f) return Vector2I.Zero;
        var jolt = Jolt(since < 0.15f ? 2 : 1);
        return new Vector2I(SignatureArt.Step(t, 24) % 2 == 0 ? jolt : -jolt,
            SignatureArt.Step(t, 24) % 3 == 0 ? jolt : 0);
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // The card slides in from the left, shakes briefly, then slides off to the right.
        var since = t - CardFrom;
        // Starts screen.X + 50 left of rest and eases in over 0.12 s after CardFrom; then from
        // ExitFrom it moves right by up to a screen width over 0.2 s, and the sum goes through
        // Snap.
        var rest = -(screen.X + 50) * (1 - SignatureArt.EaseIn(Mathf.Clamp(since / 0.12f, 0, 1)));
        if (since >= 0.12f && since < 0.2f)
        {
            rest += Jolt(SignatureArt.Step(t, 24) % 2 == 0 ? 8 : -8);
        }
        return new Vector2(Snap(rest + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), 0);
    }

    /// <summary>
    /// Layers, back to front: the scrolled backdrop, the sunlight once the drift breaks, the scorch
    /// after Hit, the body with its trails and wrist flames, then either the intact drift or its
    /// burst, and finally embers and snow.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var pan = Pan(t);
        var hit = _look.Hit;
        var after = t - hit;

        c.DrawTexture(_back2, new Vector2(-pan, 0));
        var pen = Pen(c);
        var o2 = (Vector2)_o2 - new Vector2(pan, 0);
        // Full stage height: the layout plus its origin margin above and the same margin below.
        var h2 = _o2.Y * 2 + Layout.Y;
        // Recovers the view width by removing the Track and 4 added to the backdrop in Bake.
        var w2 = _width2 - Track - 4;

        // wire eases in over 0.6 s after Breaks. It drives a warm tint and a widening slanted beam
        // near the drift, and later thins the snow.
        var wire = SignatureArt.EaseOut((t - Breaks) / 0.6f);
        if (wire > 0)
        {
            pen.Box(new Rect2(0, 0, w2, h2), Sun with { A = 0.12f * wire });
            var beamX = o2.X + WallX + 40;
            pen.Polygon([new(beamX + 40, 0), new(beamX + 40 + 50 * wire, 0),
                new(beamX + 10 + 70 * wire, h2), new(beamX - 30, h2)], Sun with { A = 0.18f * wire });
        }

        // wallSpot is the drift texture's top-left, 4 left of WallX; boardAt sits under the
        // drift's middle, 4 below the ground.
        var wallSpot = (o2 + new Vector2(WallX - 4, Ground - 80)).Floor();
        var boardAt = (o2 + new Vector2(WallX + WallW / 2, Ground + 4)).Floor();
        if (after >= 0)
        {
            // After Hit, a scorch grows under the drift over 0.4 s, and its glow dims by up to
            // half as wire rises. Two heaps of thrown snow sit 46 to either side.
            var seen = SignatureArt.EaseOut(after / 0.4f);
            pen.Oval(boardAt, new Vector2(30 * seen + 4, 5 * seen + 1), SignatureArt.Rgb(124, 140, 164));
            pen.Oval(boardAt + new Vector2(0, -1), new Vector2(18 * seen, 2 * seen), Glow with { A = 0.5f * (1 - wire * 0.5f) });
            pen.Oval(boardAt + new Vector2(-46, -6), new Vector2(14, 10), SnowShade);
            pen.Oval(boardAt + new Vector2(-48, -7), new Vector2(12, 9), Snow);
            pen.Oval(boardAt + new Vector2(46, -6), new Vector2(14, 10), SnowDeep);
            pen.Oval(boardAt + new Vector2(44, -7), new Vector2(12, 9), SnowShade);
        }

        var (ps, running, airborne) = Run(t);
        // exit eases in over 0.3 s from ExitFrom. It carries the body up to 320 right and also
        // lengthens the flame drag and thickens the embers.
        var exit = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        // Moving bodies animate at 12 frames a second, others at 22.
        var frame = SignatureArt.Step(t, running ? 12 : 22);
        var shown = Sprite.Bounds(frame);
        // Places the frame so that its horizontal centre, one row above its bottom, lands on the
        // path point.
        var feet = o2 + ps - new Vector2(shown.GetCenter().X - exit * 320, shown.End.Y - 1);
        var at = feet.Floor();
        var flames = _look.Flare;
        var (wrist, off) = Wrists(frame);

        // A body hidden behind the drift draws nothing here: no sprite, trail, flames or burst.
        if (!airborne)
        {
            if (exit > 0)
            {
                // A three-step fading trail as it runs off.
                for (var i = 3; i >= 1; i--)
                {
                    // Trail copies sit 20, 40 and 60 behind, with alpha 3/7, 2/7 and 1/7 from
                    // nearest to furthest.
                    Sprite.Draw(c, frame, at - new Vector2(i * 20, 0), Glow with { A = (4 - i) / 7f },
                        additive: true);
                }
            }
            if (running && after < 0)
            {
                // A two-step fading trail on the way in.
                for (var i = 2; i >= 1; i--)
                {
                    // Copies sit 12 and 24 back and 4 and 8 lower, with alpha 1/3 and 1/6.
                    Sprite.Draw(c, frame, at - new Vector2(i * 12, -i * 4), Glow with { A = (3 - i) / 6f },
                        additive: true);
                }
            }
            Sprite.Draw(c, frame, at, Godot.Colors.White);
            // For the melt, the warm glow rides with the flame here too.
            if (_look.Way == Way.Melt)
            {
                Sprite.Draw(c, frame, at, Glow with { A = 0.22f + 0.1f * Mathf.Sin(t * 30) }, additive: true);
            }
            // Flames trail further with motion: -8 at rest, -14 while moving, -22 fully exited at
            // rest and -28 fully exited while moving.
            var drag = -8f - 14 * exit - (running ? 6 : 0);
            foreach (var hand in new[] { at + wrist, at + off })
            {
                SignatureArt.Tongue(pen, hand.X, hand.Y + 2, flames * 22 * SignatureArt.Flicker((int)hand.X, t, 0.2f),
                    flames * 10, flames * drag);
                SignatureArt.Tongue(pen, hand.X - 2, hand.Y + 2, flames * 13 * SignatureArt.Flicker((int)hand.X + 3, t, 0.2f),
                    flames * 7, flames * drag * 1.3f);
            }
            // The kick's burst at the foot just before it lands.
            if (running && after < 0 && t >= hit - 0.14f)
            {
                // Kick frames 1 and 2 alternate at 16 a second near the sprite's lower right for
                // the 0.14 s before Hit, in step with the whoosh cue.
                var burst = at + new Vector2(shown.End.X - 4, shown.End.Y - 6);
                Kick.Draw(c, 1 + SignatureArt.Step(t, 16) % 2, burst.Floor(), 46);
            }
        }

        // Until Hit, the drift is drawn after the body, so it covers whatever part of the body
        // overlaps it.
        if (after < 0)
        {
            c.DrawTexture(_wall, wallSpot);
            // While it slides in behind the drift, the drift glows where it will break.
            if (airborne)
            {
                // lead runs from 0 at 1.4 s, when the slide starts, to 1 at Hit; it moves the glow
                // 30 right and swells it.
                var lead = (t - 1.4f) / (hit - 1.4f);
                var flare = (o2 + new Vector2(246 + lead * 30, 110)).Floor();
                pen.Oval(flare, new Vector2(10 + 10 * lead, 10 + 8 * lead), Glow with { A = 0.35f + 0.25f * lead });
                var at2 = (o2 + new Vector2(246 + lead * 30, 110)).Floor();
                pen.Oval(at2, new Vector2(5 + 4 * lead, 5 + 4 * lead), SignatureArt.Yellow with { A = 0.5f });
            }
            if (_look.Way == Way.Flurry && t >= 1.44f)
            {
                // Impact spots change 24 times a second. flurry × 37 mod 5 picks one of five rows
                // 9 apart from 70 in a scrambled order: steps 0, 1, 2 and 3 give rows 70, 88, 106
                // and 79.
                var flurry = SignatureArt.Step(t - 1.44f, 24);
                var wallAt = o2 + new Vector2(WallX - 2, 70 + flurry * 37 % 5 * 9);
                Strike.Draw(c, 3 + flurry % 2, wallAt.Floor(), WallTop);
                SignatureArt.Fire.Draw(c, 40 + flurry % 3, (wallAt + new Vector2(4, 6)).Floor(), WallTop);
            }
        }
        else
        {
            // center is the middle of the drift, 40 above the ground. flame counts 16 steps a
            // second from Hit, so an effect gated at flame < 4 lasts 0.25 s.
            var center = o2 + new Vector2(WallX + WallW / 2, Ground - 40);
            var flame = SignatureArt.Step(after, 16);
            // The fire column rising out of the drift.
            if (flame < 8) { SignatureArt.Fire.Draw(c, 6 + flame, (o2 + new Vector2(WallX + WallW / 2, Ground + 2)).Floor(), 62); }
            // Two fire bursts at the drift's foot, one each side.
            if (flame < 4)
            {
                SignatureArt.Fire.Draw(c, 51 + flame, (o2 + new Vector2(WallX + 16, Ground)).Floor(), WallTop);
                SignatureArt.Fire.Draw(c, 51 + flame, (o2 + new Vector2(WallX + WallW - 16, Ground)).Floor(), WallTop,
                    flipH: true);
            }
            if (flame < 2)
            {
                Strike.Draw(c, 3 + flame, center.Floor(), WallTop);
            }
            // Two fire rings either side of the blow.
            if (flame < 4)
            {
                SignatureArt.Fire.Draw(c, 40 + flame, (center + new Vector2(-14, 14)).Floor(), WallTop);
                SignatureArt.Fire.Draw(c, 40 + flame, (center + new Vector2(18, -10)).Floor(), WallTop, flipH: true);
            }
            // A slash across the blow, except for the melt.
            if (_look.Way != Way.Melt && flame < 4)
            {
                // Slash frames run 9, 10, 13 and 14 for flame 0 to 3.
                Slash.Draw(c, flame < 2 ? 9 + flame : 13 + flame - 2,
                    (center + new Vector2(-6, 0)).Floor(), WallTop);
            }
            // Chunks fly from their start with velocity p and a downward pull of 260 × after².
            // They stay opaque to 0.8 s, fade out by 1.1 s and are skipped once past the stage
            // bottom.
            foreach (var (p, size, color, to) in _chunks)
            {
                var at2 = o2 + to + p * after + new Vector2(0, 260 * after * after);
                if (after >= 1.1f || at2.Y >= h2) continue;
                pen.Box(new Rect2(at2.Floor(), new Vector2(size, size)), color with { A = after < 0.8f ? 1 : 1 - (after - 0.8f) / 0.3f });
            }
            // Seven steam puffs start 7 apart around the centre and spread to 21 apart over 1.2 s.
            // Higher-numbered puffs rise faster, and all fade out together.
            for (var i = 0; i < 7; i++)
            {
                var lift = Mathf.Clamp(after / 1.2f, 0, 1);
                var drift = (i - 3) * 14 * (0.5f + lift);
                var rise = 70 * lift * (0.6f + 0.1f * i);
                var at2 = center + new Vector2(drift, 30 - rise);
                pen.Blob([(at2.Floor(), new Vector2(10 + 18 * lift, 8 + 12 * lift)),
                    (at2.Floor() + new Vector2(8, -6), new Vector2(8 + 10 * lift, 6 + 10 * lift))],
                    Steam with { A = 0.75f * (1 - lift) });
            }
        }

        // Embers thicken from 60 to 100 as the body exits, and the stage snow thins from 90 to 36
        // as the sun breaks.
        _embers2.Draw(c, t, Vector2.Zero, 60 + 40 * exit);
        _snow2.Draw(pen, t, pan, (int)(90 * (1 - 0.6f * wire)));
    }

    /// <summary>
    /// Gives a 0.35 flash for 0.05 s at Ignite and a 0.6 flash for 0.06 s at Hit, both passed
    /// through Bright.
    /// </summary>
    public override float Flash(float t)
    {
        if (t >= Ignite && t < Ignite + 0.05f) return Bright(0.35f);
        if (t >= _look.Hit && t < _look.Hit + 0.06f) return Bright(0.6f);
        return 0;
    }
}
