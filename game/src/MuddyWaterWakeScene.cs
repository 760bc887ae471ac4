/*
 * Plays a two-part cutaway for a water species. Bake paints two still backdrops once. PaintClose
 * then draws the user's side over the first backdrop, and PaintStage draws the opponent's side
 * over the second, each computed from the time t alone. Load must succeed first, because it sets
 * the species look that Close, Bake and both painters read, and Bake must run before any painting
 * because it fills the textures, origins and splat list. One set of time constants drives the
 * sequence: pings and the status flash, the kick, the tracking pan, a mud wave at Wave and splats
 * from Splash onward, with Cues and Flash timed to the same marks.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The water-type wing: a water DERBYMON's move is caught the moment it is used — CALCULATING
/// flashes over it — then <b>Muddy Water</b> is kicked up, a wave of silt rolls over the
/// opponent's end and the stage is left spattered with mud.
/// </summary>
public sealed class MuddyWaterWakeScene : CutawayScene
{
    /// <summary>
    /// Seconds into the cutaway. Ping, Glint and Kick pace the close view, Track starts the stage
    /// pan, and the opponent-side painters and Cues read the same marks.
    /// </summary>
    private const float Ping = 0.20f, Glint = 0.68f, Kick = 0.84f, Track = 1.35f;
    private const float Wave = 2.30f, Splash = 2.42f;
    /// <summary>
    /// Pan is how many pixels the stage backdrop scrolls. Far and Near are the top and bottom rows
    /// of the channel below the layout origin, and Lane is the opponent's waterline row.
    /// </summary>
    private const int Pan = 150, Far = 92, Near = 134, Lane = 116;
    /// <summary>
    /// Horizon is the sky's lower edge below the layout origin. Twinkle is both the status frame
    /// index and the frame rate used while the opponent is not idle.
    /// </summary>
    private const int Horizon = 52, Clods = 0, Twinkle = 24;

    /// <summary>
    /// Load refuses the scene if either sheet has no Sheet loaded, so the painters can draw these
    /// without null checks.
    /// </summary>
    private static readonly MoveSheet Mud = new("PRAS-MudSlap");        // the wind-up kicked from underfoot
    private static readonly MoveSheet Status = new("PRAS-Status");       // the CALCULATING flash

    /// <summary>
    /// Texel scales close-view sizes through Close. Above sets the fraction of the sprite shown
    /// above the waterline. Wake widens the foam wake and sets the spray count. Runs selects the
    /// raised running entrance in Where. A species missing from this table makes Load fail.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        // Texel + land anchor match each species' sim trainer: Mudkip 12/0.6, Marshtomp
        // 10/0.55, Swampert 8/0.50.
        ["mudkip"]     = new Look(12, 0.60f, 0.60f, Runs: false),
        ["marshtomp"]  = new Look(10, 0.55f, 0.85f, Runs: true),
        ["swampert"]   = new Look(8,  0.50f, 1.20f, Runs: false),
    };

    /// <summary>Day at the water's edge: milky overcast over a paler sill.</summary>
    private static readonly Color[] Sky =
    {
        SignatureArt.Rgb(132, 148, 164), SignatureArt.Rgb(160, 172, 184),
        SignatureArt.Rgb(188, 196, 200), SignatureArt.Rgb(214, 216, 210),
    };
    /// <summary>Silt and shallow water — murky, brown, faintly lit.</summary>
    private static readonly Color Silt = SignatureArt.Rgb(122, 102, 72);
    private static readonly Color SiltLight = SignatureArt.Rgb(156, 134, 96);
    private static readonly Color SiltDark = SignatureArt.Rgb(92, 76, 56);
    private static readonly Color Sheen = SignatureArt.Rgb(190, 192, 186);
    private static readonly Color Flat = SignatureArt.Rgb(118, 98, 76);
    private static readonly Color FlatLight = SignatureArt.Rgb(146, 124, 96);
    private static readonly Color FlatDark = SignatureArt.Rgb(88, 72, 58);
    private static readonly Color Weed = SignatureArt.Rgb(80, 90, 52);
    private static readonly Color Murk = SignatureArt.Rgb(78, 70, 44);
    private static readonly Color Foam = SignatureArt.Rgb(226, 216, 190);
    private static readonly Color Splat = SignatureArt.Rgb(84, 62, 40);
    private static readonly Color SplatLight = SignatureArt.Rgb(132, 102, 66);
    private static readonly Color Channel = SignatureArt.Rgb(128, 122, 98);
    private static readonly Color ChannelDeep = SignatureArt.Rgb(98, 90, 68);

    /// <summary>
    /// The per-species tuning picked in Load and held in _look for the rest of the scene.
    /// </summary>
    private sealed record Look(int Texel, float Above, float Wake, bool Runs);

    /// <summary>
    /// Null until Load succeeds, and Close, Bake and both painters dereference it.
    /// </summary>
    private Look _look;
    /// <summary>
    /// _back1 is the close-view backdrop and _back2 is the wider stage backdrop, which is scrolled
    /// left by up to Pan pixels.
    /// </summary>
    private Godot.ImageTexture _back1, _back2;
    /// <summary>
    /// _o2 is the stage layout origin and _cells1 is the close-view size, both set in Bake.
    /// </summary>
    private Godot.Vector2I _o2, _cells1;
    private int _width2;
    private SignatureArt.Embers _silt1;
    /// <summary>
    /// Empty until Bake fills nine entries, so PaintStage draws no splats before that. Mark is a 0
    /// to 1 value that varies each splat's lobe angles, drip and highlight.
    /// </summary>
    private (Vector2 At, float Reach, float Mark)[] _splats = System.Array.Empty<(Vector2, float, float)>();

    protected override bool Load()
    {
        // A species missing from Looks, or either sheet not loaded, makes the scene decline to
        // play.
        if (!Looks.TryGetValue(Species, out var look) || Mud.Sheet is null || Status.Sheet is null) return false;
        _look = look;
        return true;
    }

    /// <summary>
    /// The close view's texel size comes from the species look, matching the Close scaling below.
    /// </summary>
    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(74, Horizon, 22);
    /// <summary>
    /// A sound timeline built from the same time constants, so the audio follows any retiming. The
    /// cry lands at Kick + 0.29 = 1.13 s, and the mud sound 0.02 s before the kick.
    /// </summary>
    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.00f, "DUN_Dive", 0.5f),
        CutawayCue.Sound(Ping, "DUN_Identify", 0.6f),
        CutawayCue.Sound(Glint, "DUN_Leer", 0.5f),                               // CALCULATING
        CutawayCue.Sound(Kick - 0.02f, "DUN_Mud_Bomb", 0.8f),
        CutawayCue.Cry(Kick + 0.29f, 0.9f),
        CutawayCue.Sound(Track, "DUN_Surf", 0.8f),                               // the pressure wave
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
        CutawayCue.Sound(2.40f, "DUN_Sludge", 0.9f),
        CutawayCue.Sound(2.93f, "DUN_Waterfall", 0.7f),
    };

    /// <summary>
    /// Converts a size given for an 8-texel sprite into close-view pixels. For Mudkip (texel 12),
    /// Close(40) = round(40 * 8 / 12) = 27. For Swampert (texel 8), it stays 40.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

    /// <summary>Where the opponent's face is, in its own frame: the rightmost solid pixel of the
    /// topmost solid row.</summary>
    private Vector2 Fin(int frame)
    {
        // The scan goes row by row from the top, and right to left within each row, so the first
        // solid pixel found is the rightmost one of the topmost solid row. A frame with no solid
        // pixel returns the bounds' top-left corner.
        var b = Sprite.Bounds(frame);
        for (int y = (int)b.Position.Y; y < (int)b.End.Y; y++)
            for (int x = (int)b.End.X - 1; x >= (int)b.Position.X; x--)
                if (Sprite.Solid(frame, x, y)) return new Vector2(x, y);
        return b.Position;
    }

    // ================================================================== the town puddle -- baked once

    public override void Bake(Vector2I cells)
    {
        // Both origins must be set before anything is painted, since every band below is placed
        // relative to _cells1 or _o2.
        _cells1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The stage texture is four cells wider and taller than the screen, plus Pan columns, so a
        // full pan never shows its right edge.
        int ext = cells.X + 4, screen = cells.Y + 4;
        int w1 = _cells1.X, h1 = _cells1.Y + 2;

        // your end: sky, the far bank and the murky water
        var a = new SignatureArt.Bake(w1, h1);
        // WaterLine ignores its time argument, so this row equals the one PaintClose uses later,
        // and the silt motes stay under the drawn waterline.
        int waterFrom = WaterLine(0f);
        a.Gradient(0, waterFrom, Sky);
        // The far bank sits Close(4) above the water and is drawn at a scale of Close(1), so it
        // keeps its size relative to the sprite across species.
        Distance(a, waterFrom - Close(4f), Close(1f), 3);
        a.Gradient(waterFrom, h1, new[] { SignatureArt.Rgb(120, 104, 70), SignatureArt.Rgb(100, 88, 58), Murk, SignatureArt.Rgb(60, 54, 36) });
        _back1 = a.Texture();
        // The 36 silt motes are confined to the water band, starting two rows below the waterline.
        _silt1 = new SignatureArt.Embers(36, new Rect2(0, waterFrom + 2, w1, h1 - waterFrom - 2), 31,
            2f, 6f, new[] { SiltLight, SignatureArt.Rgb(140, 124, 88), SiltDark });

        // their end: a deeper puddle past the punch, under the bigger sky
        _width2 = ext + Pan + 4;
        var b = new SignatureArt.Bake(_width2, screen);
        int horizon = _o2.Y + Horizon;
        b.Gradient(0, horizon, Sky);
        Clouds(b, _o2.Y + 10);
        Distance(b, horizon, 1, 5);
        b.Gradient(horizon + 2, _o2.Y + Far, new[] { SignatureArt.Rgb(Pan, 132, 106), SignatureArt.Rgb(Near, 114, 90), Flat });
        // Pools spread over the flats between the horizon and the channel, drawn at scale 1
        // because they are in the distance.
        Pools(b, horizon + 6, _o2.Y + Far - 2, 1, 7);

        // the channel down the middle, edged by a dotted waterline
        b.Gradient(_o2.Y + Far, _o2.Y + Near, new[] { SignatureArt.Rgb(Pan, Pan, 136), Channel, SignatureArt.Rgb(114, 106, 82), ChannelDeep });
        Glints(b, _o2.Y + Far + 3, _o2.Y + Near - 2, 11);
        for (int x = 0; x < b.Width; x++)
        {
            b.Put(x, _o2.Y + Far, FlatDark);
            // Columns are skipped 2 out of every 14. For example, x = 0–1 are skipped, x = 2–13
            // get sheen, and x = 14–15 are skipped again.
            if ((x / 2) % 7 != 0) b.Put(x, _o2.Y + Far + 1, Sheen);   // dotted, not solid: a waterline, not a wall
            b.Put(x, _o2.Y + Near - 1, FlatLight);
        }
        b.Gradient(_o2.Y + Near, screen, new[] { FlatLight, Flat, FlatDark, SignatureArt.Rgb(76, 62, 50) });
        // The near flats get pools at scale 3, so strokes below the channel come out three times
        // longer than those above it.
        Pools(b, _o2.Y + Near + 6, screen, 3, 8);
        Weeds(b, _o2.Y + Near + 2, screen, 9);

        // the depth marks along the far shore
        var rnd = new Random(10);
        // Nine stakes roughly 34 pixels apart, each jittered by up to 9 pixels. Feet step up by 0,
        // 6 and 12 rows and heights are 10, 14 and 18 in a repeating cycle of three. The fixed
        // seed keeps their layout the same on every bake.
        for (int i = 0; i < 9; i++) Stake(b, 30 + i * 34 + rnd.Next(10), _o2.Y + Far - 6 - (i % 3) * 6, 10 + (i % 3) * 4);
        _back2 = b.Texture();

        // A fixed seed makes the nine splats land in the same places each bake. Each lies within a
        // 300 by 120 area offset from the layout origin, with Reach between 6 and 16.
        rnd = new Random(12);
        _splats = new (Vector2 At, float Reach, float Mark)[9];
        for (int i = 0; i < _splats.Length; i++)
            _splats[i] = (new Vector2(_o2.X + 10 + (float)rnd.NextDouble() * 300f, _o2.Y + 20 + (float)rnd.NextDouble() * 120f),
                          6f + (float)rnd.NextDouble() * 10f, (float)rnd.NextDouble());
    }

    /// <summary>The nearer waterline, close-space y: where the silt is swept from.</summary>
    private int WaterLine(float t) => (int)((_cells1.Y * 0.5f)) + 1;

    /// <summary>The far bank: a pale rim, a band of distance and a strip of shore, with dark posts
    /// at random spacing.</summary>
    private static void Distance(SignatureArt.Bake b, int y, int scale, int seed)
    {
        // Draws a pale rim 2 * scale rows above y, a band of scale rows just above y, and 2 *
        // scale rows of shore below y (darker first, then lighter). It then adds posts 3 * scale
        // tall, spaced 14 to 43 columns apart.
        var rnd = new Random(seed);
        for (int x = 0; x < b.Width; x++)
        {
            b.Put(x, y - 2 * scale, SignatureArt.Rgb(206, 212, 214));
            for (int r = 0; r < scale; r++) b.Put(x, y - scale + r, SignatureArt.Rgb(170, 180, 186));
            for (int r = 0; r < 2 * scale; r++)
                b.Put(x, y + r, r < scale ? SignatureArt.Rgb(120, 112, 98) : SignatureArt.Rgb(140, 126, 104));
        }
        for (int x = rnd.Next(20); x < b.Width; x += 14 + rnd.Next(30))
            for (int r = 0; r < 3 * scale; r++) b.Put(x, y - r, SignatureArt.Rgb(90, 80, 72));
    }

    private static void Clouds(SignatureArt.Bake b, int y)
    {
        // Six clouds, each a wide flat oval under a smaller, paler one raised two rows, scattered
        // across the width and within 30 rows below y.
        var rnd = new Random(13);
        for (int i = 0; i < 6; i++)
        {
            int cx = rnd.Next(b.Width), half = 40 + rnd.Next(60), cy = y + rnd.Next(30);
            b.Oval(cx - half, cy - 3, cx + half, cy + 3, SignatureArt.Rgb(176, 186, 196));
            b.Oval(cx - half / 2, cy - 5, cx + half / 2, cy + 1, SignatureArt.Rgb(198, 206, 212));
        }
    }

    /// <summary>Pools: short strokes and the odd oval, growing larger further down.</summary>
    private static void Pools(SignatureArt.Bake b, int y0, int y1, int scale, int seed)
    {
        var rnd = new Random(seed);
        // About one mark per 900 pixels of band. A band with y1 <= y0 gives zero or fewer, so
        // nothing is drawn.
        int n = b.Width * (y1 - y0) / 900;
        for (int i = 0; i < n; i++)
        {
            int x = rnd.Next(b.Width), y = y0 + rnd.Next(Math.Max(1, y1 - y0));
            // The half-length grows one step every 30 rows down. For example, a base of 6 at scale
            // 1 is 6 near the top and 18 sixty rows lower.
            int r = (4 + rnd.Next(10)) * scale * (1 + (y - y0) / 30);
            if (rnd.Next(3) == 0) b.Oval(x - r, y, x + r, y + 1 + scale, Sheen);
            else b.Line(new[] { new Vector2(x - r, y), new Vector2(x + r, y + rnd.Next(3) - 1) },
                rnd.Next(2) == 0 ? FlatDark : FlatLight);
        }
    }

    /// <summary>Weeds: three-blade tufts scattered along the near bank.</summary>
    private static void Weeds(SignatureArt.Bake b, int y0, int y1, int seed)
    {
        var rnd = new Random(seed);
        // Tufts are spaced 5 to 20 columns apart, with roots kept in the top third of the band,
        // and Math.Max keeps the random range at least 1.
        for (int x = rnd.Next(8); x < b.Width; x += 5 + rnd.Next(16))
        {
            int y = y0 + rnd.Next(Math.Max(1, (y1 - y0) / 3)), h = 3 + rnd.Next(5);
            for (int i = -1; i <= 1; i++)
                b.Line(new[] { new Vector2(x, y), new Vector2(x + i * 2, y - h + Math.Abs(i)) }, Weed);
        }
    }

    /// <summary>A stake up the bank, with a sheen line at its foot.</summary>
    private static void Stake(SignatureArt.Bake b, int x, int foot, int tall)
    {
        // A stake three pixels wide, lit on its left column, with a seven-pixel sheen line across
        // its foot.
        for (int y = foot - tall; y < foot; y++)
            for (int i = 0; i < 3; i++)
                b.Put(x + i, y, i == 0 ? SignatureArt.Rgb(110, 92, 72) : SignatureArt.Rgb(66, 54, 44));
        b.Line(new[] { new Vector2(x - 2, foot), new Vector2(x + 5, foot) }, Sheen);
    }

    // ================================================================== your end -- a gently bobbing camera

    public override Vector2I CloseView(float t) => new(0, 1 + Mathf.RoundToInt(Mathf.Sin(t * Mathf.Tau / 0.9f)));

    public override void PaintClose(CanvasItem canvas, float t)
    {
        // Matches the two extra rows baked into _back1.
        int w1 = _cells1.X, h1 = _cells1.Y + 2;
        int waterFrom = WaterLine(t);
        canvas.DrawTexture(_back1, Vector2.Zero);
        var pen = Pen(canvas);
        _silt1.Draw(canvas, t);

        // the sprite: plain above the waterline, tinted below it, pushed along by the kick
        float pan = SignatureArt.EaseIn((t - Kick) / 0.25f);
        // The sprite animates at 12 frames per second.
        int mf = SignatureArt.Step(t, 12f);
        var mb = Sprite.Bounds(mf);
        // The row at (1 − Above) of the sprite's height is set on the waterline. For example, with
        // a top of 4, a height of 30 and Above = 0.6, exposed = 4 + 12 = 16, and sh.Y puts row 16
        // on waterFrom.
        int exposed = (int)(mb.Position.Y + mb.Size.Y * (1f - _look.Above));
        var sh = new Vector2(Mathf.Floor(w1 * 0.44f - mb.GetCenter().X + pan * Close(40f)), waterFrom - exposed);
        // Drawn twice, untinted above the exposed row and with a muddy translucent tint from that
        // row down, so the submerged part reads as under water.
        Sprite.Draw(canvas, mf, sh, Colors.White, above: exposed);
        Sprite.Draw(canvas, mf, sh, new Color(0.55f, 0.5f, 0.38f, 0.85f), false, exposed, int.MaxValue, false);

        // the silt, the glint, the tell, the eddy
        var water = new Rect2(0, waterFrom + 1, w1, h1 - waterFrom - 1);
        pen.Box(water, Murk with { A = 0.30f });
        float fc = sh.X + mb.GetCenter().X;
        for (int x = 0; x < w1; x++)
        {
            // Four of every seven columns show sheen, and the pattern shifts one column every
            // sixth of a second.
            bool hot = (x + SignatureArt.Step(t, 6f)) % 7 < 4;
            pen.Box(new Rect2(x, waterFrom, 1, 1), hot ? Sheen : SiltLight);
        }
        for (int k = 0; k < 3; k++)
        {
            // Three ripples a third of a cycle apart, each widening and fading over about 1.1 s.
            float p = Mathf.PosMod(t * 0.9f + k / 3f, 1f);
            pen.Ring(new Vector2(Mathf.Floor(fc), waterFrom), new Vector2(mb.Size.X * 0.5f + p * Close(40f), Close(1) + p * Close(3f)), Foam with { A = 0.8f * (1f - p) }, 1, 1);
        }
        var fin = (sh + Fin(mf)).Floor();
        for (int ring = 0; ring < 3; ring++)
        {
            // The rings start at Ping, Ping + 0.18 and Ping + 0.36 and each lasts 0.36 s.
            // Everything stops at Kick, so the third ring, due to run until 0.92 s, is cut at 0.84
            // s.
            float p = (t - Ping - ring * 0.18f) / 0.36f;
            if (p < 0f || p >= 1f || t >= Kick) continue;
            pen.Ring(fin, new Vector2(Close(3) + p * Close(34f), Close(2) + p * Close(24f)), SignatureArt.Rgb(214, 240, 244) with { A = 1f - p }, 1, -1);
        }
        // The status flash shows from Glint to 0.88 s, alternating frames Twinkle and Twinkle + 1
        // at 15 per second, just below and right of the face point.
        if (t >= Glint && t < 0.88f)
            Status.Draw(canvas, Twinkle + (SignatureArt.Step(t - Glint, 15f) % 2), (fin + new Vector2(Close(2), Close(8))).Floor());

        // bubbles rising through the water around the sprite
        for (int k = 0; k < 5; k++)
        {
            // Five bubbles rise from the bottom to two rows under the waterline, each offset 0.21
            // of a cycle and swaying one pixel sideways.
            float p = Mathf.PosMod(t * 0.8f + k * 0.21f, 1f);
            pen.Ring(new Vector2(Mathf.Floor(fc - Close(14) + k * Close(7) + Mathf.Sin(t * 6f + k) * 1f),
                Mathf.Floor(h1 - p * (h1 - waterFrom - 2))), k % 2 + 1, Foam with { A = 0.7f });
        }

        // the kick: clods of silt thrown back, the mud slap and the spray
        if (t >= Kick)
        {
            // Left unclamped, so the clods keep trailing farther back after the first 0.25 s.
            float p = (t - Kick) / 0.25f;
            var from = new Vector2(fc - pan * Close(30f), sh.Y + mb.End.Y - Close(4f));
            for (int i = 0; i < 4; i++)
            {
                // Clod 0 stays at the sprite's base and each later clod sits farther left and
                // higher, spreading as p grows.
                var d = (from + new Vector2(-i * Close(10) * (0.4f + p), -i * Close(3) * p)).Floor();
                pen.Blob(new[] { (d, new Vector2(Close(8) + p * Close(10), Close(5) + p * Close(6))),
                    (d + new Vector2(Close(6), -Close(3)), new Vector2(Close(5), Close(4))) }, SiltDark with { A = 0.8f });
            }
            int b = SignatureArt.Step(t - Kick, 16f);
            // Sixteen frames a second, shown only for frames 0–6, so the mud slap plays once for
            // about 0.44 s after Kick.
            if (b < 7) Mud.Draw(canvas, b, from.Floor());
            // Math.Max keeps spray lumps at least one pixel wide, even for large texels.
            Droplets(pen, new Vector2(fc + mb.Size.X * 0.4f, waterFrom - 1), 1, Close(16f), Close(14f), t - Kick, 10, Math.Max(1, Close(2f)));
        }
    }

    /// <summary>How far the stage pans once the opponent starts running.</summary>
    private static float Panned(float t) => Mathf.Round(Pan * Mathf.Clamp((t - Track) / 1.6f, 0f, 1f));

    private (Vector2 At, bool Idle) Where(float t)
    {
        // After Track the forward speed is 150 pixels per 1.6 s, the same rate as Panned, so the
        // opponent holds steady on screen while the backdrop scrolls. The final dash of 300 pixels
        // is eased in from ExitFrom.
        float fwd = t < Track ? -40f + 170f * SignatureArt.EaseOut((t - StageFrom) / 0.30f)
            : 130f + 150f * (t - Track) / 1.6f + 300f * SignatureArt.EaseIn((t - ExitFrom) / 0.35f);
        // Species that do not run are always idle, standing in the water on the Lane row.
        if (!_look.Runs) return (new Vector2(fwd, Lane), true);
        if (t < 1.55f) return (new Vector2(fwd, Lane - 26f), false);      // already running when the ball lands
        float u = Mathf.Clamp((t - 1.55f) / 0.15f, 0f, 1f);              // then hops back down to the line
        // The hop drops from 26 pixels above the Lane to the Lane over 0.15 s, arcing up to 10
        // pixels along a half sine. Idle becomes true only once it lands at 1.70 s.
        return (new Vector2(fwd, Mathf.Lerp(Lane - 26f, Lane, u) - 10f * Mathf.Sin(Mathf.Pi * u)), u >= 1f);
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // After CardFrom the card shakes up to 16 pixels, decaying with e^(-5k). The card slides
        // in from 50 pixels past the screen's right edge over 0.25 s, then is eased out by a
        // further screen width over Ping seconds from ExitFrom.
        float k = t - CardFrom;
        float wobble = k > 0 ? 16f * Mathf.Sin(k * 14f) * Mathf.Exp(-k * 5f) : 0f;
        float travel = Mathf.Lerp(screen.X + 50f, 0f, SignatureArt.EaseOut(k / 0.25f)) + screen.X * SignatureArt.EaseIn((t - ExitFrom) / Ping);
        return new Vector2(Snap(travel), Snap(wobble));
    }

    // ================================================================== their end

    public override void PaintStage(CanvasItem canvas, float t)
    {
        float pan = Panned(t);
        canvas.DrawTexture(_back2, new Vector2(-pan, 0));
        var pen = Pen(canvas);
        // Everything here is placed relative to this origin, so it scrolls with the backdrop.
        var o = (Vector2)_o2 - new Vector2(pan, 0);
        // Width is the visible span without the panning margin. Height covers the layout plus a
        // margin of _o2.Y above and below.
        int width = _width2 - Pan - 4, height = _o2.Y * 2 + Layout.Y;

        // the motes take flight
        float wake = _look.Wake;
        for (int i = 0; i < 6; i++)
        {
            // Six motes in staggered pairs, starting Pan pixels or more right of the origin.
            var from = new Vector2(Pan + i * 22 + (i % 2) * 7, Lane - 32 - (i % 3) * 4);
            // Each mote lifts off 0.06 s after the previous one, starting at 1.3 s, and takes 1.2
            // s to reach 60 pixels right and 110 up.
            float p = Mathf.Clamp((t - 1.3f - i * 0.06f) / 1.2f, 0f, 1f);
            var at = o + from + new Vector2(60f * p, -90f * p * p - 20f * p);
            var d = at.Floor();
            // Before lift-off a mote is a resting two-pixel dot. Afterward it becomes a V whose
            // wings flap ten times a second.
            if (p <= 0f) { pen.Row((int)d.X, (int)d.Y, 2, Colors.White); pen.Row((int)d.X, (int)d.Y + 1, 2, SignatureArt.Rgb(150, 150, 150)); }
            else
            {
                bool up = (SignatureArt.Step(t, 10f) + i) % 2 == 0;
                pen.Line(d, d + new Vector2(-2, up ? -2 : 1), Colors.White);
                pen.Line(d, d + new Vector2(2, up ? -2 : 1), Colors.White);
            }
        }

        var (pos, idle) = Where(t);
        if (t >= StageFrom)
        {
            Vector2? top = null, bottom = null;
            // Samples where the opponent was every 0.05 s, going back up to 1.6 s, and joins each
            // sample to the previous one to draw a wake that widens and fades with age.
            for (float back = 0; back <= 1.6f; back += 0.05f)     // the wake, fading behind them
            {
                float at = t - back;
                if (at < StageFrom) break;
                var (past, alive) = Where(at);
                // A running moment ends the wake, so runners leave no wake until after they land
                // in the water.
                if (!alive) break;
                // For Swampert (Wake 1.2), a sample 0.5 s old has opened = 20.4, so its top edge
                // is about 11 pixels above the Lane and its bottom edge about 23 below. The clamps
                // hold the edges to Lane − 22 and Lane + 48.
                float opened = back * 34f * wake;
                var edge = o + new Vector2(past.X - 6, Mathf.Max(Lane - 22, past.Y - 2 - opened * 0.45f));
                var far = o + new Vector2(past.X - 6, Mathf.Min(Lane + 48, past.Y + 3 + opened));
                float fade = 1f - back / 1.6f;
                if (top.HasValue) pen.Line(top.Value.Floor(), edge.Floor(), Foam with { A = 0.9f * fade });
                // The newer part of the wake, under 0.6 s old, gets a two-pixel line, and a faint
                // silt line runs two rows below it.
                if (bottom.HasValue) pen.Line(bottom.Value.Floor(), far.Floor(), Foam with { A = 0.9f * fade }, back < 0.6f ? 2 : 1);
                if (bottom.HasValue) pen.Line((bottom.Value + new Vector2(0, 2)).Floor(), (far + new Vector2(0, 2)).Floor(), SiltDark with { A = 0.5f * fade });
                top = edge; bottom = far;
            }
        }

        // Sixteen frames per second while wading, Twinkle per second while running.
        int frame = SignatureArt.Step(t, idle ? 16f : Twinkle);
        var b = Sprite.Bounds(frame);
        // Wading hides the sprite below the row at (1 − 0.8 * Above) of its height, and that row
        // sits on pos.Y. A running sprite is drawn whole with its feet one pixel below pos.Y.
        int above = idle ? (int)(b.Position.Y + b.Size.Y * (1f - _look.Above * 0.8f)) : int.MaxValue;
        var foot = o + new Vector2(pos.X - b.GetCenter().X, (idle ? pos.Y : pos.Y + 1f) - (idle ? above : b.End.Y));
        var spot = foot.Floor();
        Sprite.Draw(canvas, frame, spot, Colors.White, above: above);
        var at2 = (o + pos).Floor();
        if (idle)
        {
            pen.Oval(at2 + new Vector2(0, 1), new Vector2(b.Size.X * 0.6f, 2f), Foam);
            // The spray count scales with Wake: 6 lumps for Mudkip, 8 for Marshtomp, 12 for
            // Swampert.
            Droplets(pen, new Vector2(at2.X + b.Size.X * 0.4f, at2.Y - 1), 1, 14f * wake, 10f * wake, t, (int)(10f * wake));
            // A heavier back spray is added only when Wake exceeds 1, which in the Looks table
            // means Swampert.
            if (wake > 1f) Droplets(pen, new Vector2(at2.X - b.Size.X * 0.45f, at2.Y - 1), -1, 30f, 26f, t, 16, 2);
            // The mud shows for one twelfth of a second out of every three, cycling frames 2–5 at
            // 24 per second.
            if (SignatureArt.Step(t, 12f) % 3 == 0) Mud.Draw(canvas, 2 + SignatureArt.Step(t, 24f) % 4, (at2 + new Vector2(-b.Size.X * 0.5f, -4)).Floor());
        }
        else Mud.Draw(canvas, SignatureArt.Step(t, 24f) % 7, (at2 + new Vector2(-6, -2)).Floor());

        // the wave of muddy water rising from the bottom edge of their end
        float arrive = (t - Wave) / 0.12f;
        if (arrive >= 0f && t < Splash + 0.06f)
        {
            // At full reach it covers three quarters of the stage height.
            float reach = SignatureArt.EaseIn(Mathf.Clamp(arrive, 0f, 1f)) * height * 0.75f;
            var runs = new List<Vector2> { new Vector2(-2, height + 2) };
            // Crest points are every four pixels, with two sine ripples, one stationary and one
            // moving with t. The first and last points sit below the bottom edge to close the
            // polygon.
            for (int rx = -2; rx <= width + 4; rx += 4)
                runs.Add(new Vector2(rx, Mathf.Floor(height - reach + 4f * Mathf.Sin(rx * 0.09f + t * 14f) + 3f * Mathf.Sin(rx * 0.23f))));
            runs.Add(new Vector2(width + 4, height + 2));
            pen.Polygon(runs.ToArray(), ChannelDeep);
            // The silt layer repeats the crest six pixels lower, leaving a six-pixel band of
            // ChannelDeep along the top.
            var lead = runs.ConvertAll(p => p.Y >= height ? p : new Vector2(p.X, p.Y + 6));
            pen.Polygon(lead.ToArray(), Silt);
            for (int i = 1; i + 1 < runs.Count; i++)
            {
                for (int k = 0; k < 4; k++)           // flats thrown onto the nose
                {
                    // The hash is fixed by crest index and slot, so each fleck keeps its place
                    // from frame to frame, and roughly 45% of slots stay empty.
                    float s = SpeedFx.Hash(i, 70 + k);
                    if (s < 0.45f) continue;
                    float y = runs[i].Y + 12 + k * 14 + 4 * s;
                    if (y < height) pen.Box(new Rect2(runs[i].X, y, 3 + (int)(s * 5), 1), k % 2 == 0 ? SiltLight : ChannelDeep);
                }
                pen.Box(new Rect2(runs[i].X, runs[i].Y - 1, 4, 2), Foam);
                // Spray comes from every third crest point, alternating sides, with each point's
                // timing staggered by 0.03 s.
                if (i % 3 == 0) Droplets(pen, runs[i], i % 2 == 0 ? 1 : -1, 8f, 12f, t - Wave + i * 0.03f, 3, 2);
            }
        }

        if (t >= Splash)
        {
            // the mud splats across their end
            float k = t - Splash;
            // From Splash onward the whole stage is washed with a faint mud tint under the splats.
            pen.Box(new Rect2(0, 0, width, height), Splat with { A = 0.14f });
            foreach (var s in _splats)
            {
                // Every splat's size is eased from k / 0.06, so all of them grow together just
                // after Splash.
                float at = SignatureArt.EaseOut(k / 0.06f);
                float fan = k * (8 + 14 * s.Mark);
                var centre = s.At.Floor();
                var core = new (Vector2, Vector2)[4];
                for (int lobe = 0; lobe < 4; lobe++)
                {
                    float angle = (s.Mark * 7 + lobe * 1.9f) * 1.3f;
                    // Lobe 0 is the large core at the centre. Lobes 1–3 are offset 0.6, 0.75 and
                    // 0.9 of Reach at angles about 2.47 radians apart.
                    float off = lobe == 0 ? 0f : s.Reach * (0.45f + 0.15f * lobe);
                    core[lobe] = (centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * off * at,
                        new Vector2(s.Reach * (lobe == 0 ? 0.8f : 0.45f), s.Reach * (lobe == 0 ? 0.65f : 0.4f)) * at);
                }
                pen.Blob(core, Splat with { A = 0.92f });
                for (int seed = 0; seed < 6; seed++)
                {
                    // Six flecks are placed 1.3 to 1.8 Reach from the centre, at a radius fixed
                    // per splat by the hash.
                    float a2 = s.Mark * 11 + seed * StageFrom, r = s.Reach * (1.3f + 0.5f * SpeedFx.Hash(seed, (int)(s.Mark * 100)));
                    var fleck = centre + new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * r * at;
                    pen.Disc(fleck.Floor(), 1 + seed % 2, Splat with { A = 0.9f });
                }
                pen.Oval(centre + new Vector2(-s.Reach * 0.3f, -s.Reach * 0.25f), new Vector2(s.Reach * 0.28f, s.Reach * 0.16f) * at, SplatLight);
                // Only splats with Mark above 0.3 drip. The run is two pixels wide, shifted −3 to
                // +3 columns, and lengthens by 8 + 14 * Mark pixels per second with a drop at its
                // end.
                if (s.Mark > 0.3f)                      // a run dripping down from the splat
                {
                    var rise = new Vector2(centre.X + (int)(s.Mark * 6) - 3, centre.Y + s.Reach * 0.5f);
                    var fan2 = new Rect2(rise.X, rise.Y, 2, fan);
                    pen.Box(fan2, Splat with { A = 0.9f });
                    pen.Disc(new Vector2(rise.X + 1, rise.Y + fan), 2, Splat);
                }
            }
        }
    }

    private static void Glints(SignatureArt.Bake b, int y0, int y1, int seed)
    {
        var rnd = new Random(seed);
        // About one streak per 120 pixels of band.
        int n = b.Width * (y1 - y0) / 120;
        for (int i = 0; i < n; i++)
        {
            int y = y0 + rnd.Next(Math.Max(1, y1 - y0)), x = rnd.Next(b.Width);
            // Streak length grows with depth: 2–4 pixels at the top of the band and up to 2–12 at
            // the bottom, with one pixel in four brighter.
            for (int k = 0, run = 2 + rnd.Next(3 + (8 * (y - y0) / Math.Max(1, y1 - y0)))
                ; k < run; k++) b.Put(x + k, y, rnd.Next(4) == 0 ? SignatureArt.Rgb(206, 208, 200) : Sheen);
        }
    }

    /// <summary>Lumps of foam and silt that arc off and fall back.</summary>
    private static void Droplets(PixelPen pen, Vector2 from, int side, float reach, float high, float t, int count, int size = 1)
    {
        // Nothing is drawn before the effect's start, which lets callers pass t − Kick or t − Wave
        // directly.
        if (t < 0f) return;
        for (int j = 0; j < count; j++)
        {
            // Each lump repeats every 1/2.6 s, offset by j / count, so the lumps leave one after
            // another.
            float life = Mathf.PosMod(t * 2.6f + j / (float)count, 1f);
            float r = 0.4f + 0.6f * SpeedFx.Hash(j, 61);
            // The height follows 4 * life * (1 − life), peaking at life 0.5, times between half
            // and all of high. Distance grows linearly to between 0.4 and 1.0 of reach. Colours
            // cycle foam, light silt, silt.
            pen.Box(new Rect2((from + new Vector2(side * reach * r * life, -high * (0.5f + 0.5f * SpeedFx.Hash(j, 62)) * 4f * life * (1f - life))).Floor(),
                new Vector2(size, size)), j % 3 == 0 ? Foam : j % 3 == 1 ? SiltLight : Silt);
        }
    }

    /// <summary>
    /// Gives Bright(Ping) only in the 0.04 s from Splash to 2.46 s, when the wave breaks, and 0
    /// otherwise.
    /// </summary>
    public override float Flash(float t) =>
        t >= Splash && t < 2.46f ? Bright(Ping) : 0f;
}
