/*
 * Draws a two-camera charge cutscene. In the close-up the head dips, the horn tip glints, a
 * letterbox closes in and the sprite bolts. In the panning wide shot the racer runs a sand lane,
 * strikes a rival who vaults the rail, then bursts a wall of bales. Load picks the species look
 * and finds a horn tip in every sprite frame. Bake renders the static layers and the bale layout
 * once per cell size, and the paint methods draw from the time alone over those textures.
 * PaintStage stores the time in _now before BarrierOver reads it.
 */
using Godot;

namespace TorsaTec.Game;

/// <summary>The charging horned ace, laid out once for both cameras: a close-up of the
/// charge and a wide stage where the bull runs the lane past a rival who vaults the rail,
/// then bursts through a wall of hay bales.</summary>
public sealed class OneTrackChargeScene : CutawayScene
{
    private const float FullSeconds = 3.4f;
    /// <summary>
    /// Timeline in seconds: the head dips from Lower to Levelled, the horn glints from Glint, the
    /// letterbox closes from Narrow, the charge starts at Bolt, the rival is struck at Hit, the
    /// stage pans from WhipFrom for WhipFor, and the bales burst at Burst.
    /// </summary>
    private const float Lower = 0.42f;
    private const float Levelled = 0.62f;
    private const float Glint = 0.60f;
    private const float Narrow = 0.66f;
    private const float Bolt = 0.84f;
    private const float Hit = 1.50f;
    private const float WhipFrom = 1.46f;
    private const float WhipFor = 0.9f;
    private const float Burst = 2.5f;
    /// <summary>
    /// Stage rows in texels below _o2.Y: sky ends at Horizon, the rail spans RailTop to
    /// BarrierFoot, and the front lane runs from BarrierFoot to Verge. The racer's feet sit on row
    /// 132, and PanMost is the farthest the ground layer slides left.
    /// </summary>
    private const int Horizon = 76;
    private const int FarFeet = 92;
    private const int RailTop = 90;
    private const int BarrierFoot = 108;
    private const int Feet = 132;
    private const int Verge = 152;
    private const int PanMost = 236;
    /// <summary>
    /// At the full pan of 236 the far layer shifts round(236 × 0.35) = 83 texels, inside the 90
    /// spare texels Bake gives it.
    /// </summary>
    private const float FarRate = 0.35f;
    /// <summary>
    /// Texels per second; the racer gains 280 − 36 = 244 per second on the rival.
    /// </summary>
    private const float Pace = 280f;
    private const float RivalPace = 36f;
    private const int Star = 4;

    /// <summary>
    /// Set by Load from Looks; CloseTexel, Close and the paint methods read it, so it is only
    /// meaningful after Load returns true.
    /// </summary>
    private OneTrackChargeScene.Look _look;
    /// <summary>
    /// Horn tip of each sprite frame in sprite pixels, indexed with PosMod so any frame number
    /// lands in range.
    /// </summary>
    private Vector2[] _tips = System.Array.Empty<Vector2>();
    private ImageTexture[] _clouds = System.Array.Empty<ImageTexture>();
    /// <summary>
    /// Pole tops of the stage's far pavilions in far-layer coordinates, each with its stripe
    /// colour; the close list below holds the close-canvas pavilions.
    /// </summary>
    private readonly System.Collections.Generic.List<(Vector2 At, Color Stripe)> _pennants = new();
    private readonly System.Collections.Generic.List<(Vector2 At, Color Stripe)> _pennants1 = new();
    /// <summary>
    /// Eighteen bales from Bake: rest position relative to the lane, launch velocity in texels per
    /// second, spin in radians per second, and the row index used as shading depth.
    /// </summary>
    private (Vector2 At, Vector2 Vel, float Spin, int Nth)[] _bales = System.Array.Empty<(Vector2 At, Vector2 Vel, float Spin, int Nth)>();
    /// <summary>
    /// Times of the two paw stomps in the close-up; each drives a hop, three dust puffs and a stomp
    /// cue.
    /// </summary>
    private static readonly float[] Paws = { 0.14f, 0.30f };
    /// <summary>
    /// Effect sheet drawn on the horn tip at impact; Load fails when its Sheet is null.
    /// </summary>
    private static readonly MoveSheet Horn = new("PRAS-Megahorn");
    /// <c>TipFrom</c>/<c>TipTo</c> bound the horn tip's height as a share of the sprite,
    /// searched in its own pixels per frame.
    private sealed record Look(int Texel, float Dip, float Lean, float TipFrom, float TipTo, bool Stomps);
    /// <summary>
    /// Texel is the close-view texel size, Dip the peak head tilt in radians in the close-up, and
    /// Lean the base tilt on the stage. Stomps turns on ground cracks, a stronger heave, camera
    /// bumps, a longer rival vault and a stomp cue. A species missing from this table makes Load
    /// return false.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Look> Looks = new()
    {
        ["rhyhorn"] = new Look(8, 0.16f, 0.08f, 0.2f, 0.8f, false),
        ["rhydon"] = new Look(7, 0.42f, 0.34f, 0f, 0.36f, true),
    };

    private static readonly Color[] Sky = { SignatureArt.Rgb(64, 132, 216), SignatureArt.Rgb(92, 158, 230), SignatureArt.Rgb(132, 186, 240), SignatureArt.Rgb(176, 214, 246) };
    private static readonly Color Cloud = SignatureArt.Rgb(252, 252, 255);
    private static readonly Color CloudShade = SignatureArt.Rgb(214, 228, 246);
    private static readonly Color CloudDark = SignatureArt.Rgb(180, 200, 230);
    private static readonly Color HillFar = SignatureArt.Rgb(120, 168, 150);
    private static readonly Color HillFarLit = SignatureArt.Rgb(140, 184, 160);
    private static readonly Color Hill = SignatureArt.Rgb(92, 156, 84);
    private static readonly Color HillLit = SignatureArt.Rgb(118, 178, 92);
    private static readonly Color Grass = SignatureArt.Rgb(98, 170, 70);
    private static readonly Color GrassLit = SignatureArt.Rgb(128, 192, 84);
    private static readonly Color GrassDark = SignatureArt.Rgb(72, 136, 58);
    private static readonly Color Sand = SignatureArt.Rgb(220, 192, 140);
    private static readonly Color SandLit = SignatureArt.Rgb(236, 214, 168);
    private static readonly Color SandDark = SignatureArt.Rgb(190, 160, 112);
    private static readonly Color SandRut = SignatureArt.Rgb(172, 142, 98);
    private static readonly Color Wood = SignatureArt.Rgb(136, 92, 58);
    private static readonly Color WoodDark = SignatureArt.Rgb(96, 62, 40);
    private static readonly Color Paint = SignatureArt.Rgb(214, 52, 44);
    private static readonly Color PaintDark = SignatureArt.Rgb(160, 34, 34);
    private static readonly Color White = SignatureArt.Rgb(246, 242, 232);
    private static readonly Color WhiteShade = SignatureArt.Rgb(204, 198, 186);
    private static readonly Color[] Stripes = { SignatureArt.Rgb(214, 52, 44), SignatureArt.Rgb(42, 84, 170), SignatureArt.Rgb(230, 184, 40), SignatureArt.Rgb(46, 132, 76) };
    private static readonly Color Canvas = SignatureArt.Rgb(246, 240, 226);
    private static readonly Color CanvasShade = SignatureArt.Rgb(206, 196, 180);
    private static readonly Color Pole = SignatureArt.Rgb(92, 70, 52);
    private static readonly Color Gold = SignatureArt.Rgb(240, 200, 70);
    private static readonly Color Hay = SignatureArt.Rgb(226, 194, 102);
    private static readonly Color HayLit = SignatureArt.Rgb(244, 220, 136);
    private static readonly Color HayDark = SignatureArt.Rgb(176, 140, 64);
    private static readonly Color Twine = SignatureArt.Rgb(140, 100, 52);
    private static readonly Color Rival = SignatureArt.Rgb(64, 72, 104);
    private static readonly Color RivalRim = SignatureArt.Rgb(196, 208, 232);
    private static readonly Color Dark = SignatureArt.Rgb(20, 14, 12);
    private static readonly Color Dust = SignatureArt.Rgb(224, 204, 160);
    private static readonly Color Crack = SignatureArt.Rgb(122, 96, 64);

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(104, 64, 24);

    protected override bool Load()
    {
        // Returns false without a look for the species or a loaded horn sheet, so the scene is not
        // used.
        if (!Looks.TryGetValue(Species, out var look) || Horn.Sheet == null) return false;
        _look = look;
        _tips = new Vector2[Sprite.Count];
        for (int f = 0; f < Sprite.Count; f++)
        {
            var b = Sprite.Bounds(f);
            // Rows searched for the tip; with bounds starting at y 10 and 40 tall, a 0.2 to 0.8
            // band scans rows 18 to 42.
            int lo = (int)(b.Position.Y + b.Size.Y * look.TipFrom);
            int hi = (int)(b.Position.Y + b.Size.Y * look.TipTo);
            // Fallback when no solid pixel lies in the band: the last column of the bounds at mid
            // height.
            Vector2 sharpest = new(b.End.X - 1, b.GetCenter().Y);
            // Column of the best hit so far. Each later row scans only columns strictly right of
            // it, so the result is the rightmost solid pixel in the band, and the topmost of
            // equals.
            int capped = -1;
            for (int py = lo; py <= hi; py++)
                for (int px = (int)b.End.X; px > capped; px--)
                    if (Sprite.Solid(f, px, py))
                    {
                        capped = px;
                        sharpest = new Vector2(px, py);
                        break;
                    }
            _tips[f] = sharpest;
        }
        return true;
    }

    /// <summary>
    /// Built on every read from _look, so it needs Load first; the last cue plays a stomp or a roll
    /// at 2.10 s depending on Stomps.
    /// </summary>
    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.03f, "DUN_Tailwind", 0.35f),
        CutawayCue.Sound(Paws[0], "DUN_Stomp", 0.45f),
        CutawayCue.Sound(Paws[1], "DUN_Stomp", 0.50f),
        CutawayCue.Sound(Lower, "DUN_Focus_Energy", 0.55f),
        CutawayCue.Sound(Glint - 0.02f, "DUN_Lock-On", 0.70f),
        CutawayCue.Cry(Narrow, 0.85f),
        CutawayCue.Sound(0.82f, "DUN_Speed_Up", 0.70f),
        CutawayCue.Sound(Bolt + 0.25f, "DUN_Rollout", 0.45f),
        CutawayCue.Sound(1.48f, "DUN_Head_Smash", 0.9f),
        CutawayCue.Sound(1.56f, "DUN_Bounced", 0.55f),
        CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.60f),
        CutawayCue.Sound(2.48f, "DUN_Rock_Smash", 0.85f),
        _look.Stomps ? CutawayCue.Sound(2.10f, "DUN_Stomp", 0.60f) : CutawayCue.Sound(2.10f, "DUN_Rollout", 0.35f),
    };

    /// <summary>Scales a distance laid out at a texel of 8 to the look's own texel, so it
    /// stays the same size on screen.</summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8 / _look.Texel);

    /// <summary>
    /// Rotates p about the floored pivot so horn tips follow the turned sprite; angles under 0.01
    /// rad leave p unchanged.
    /// </summary>
    private static Vector2 Turn(Vector2 p, Vector2 pivot, float angle)
    {
        if (Mathf.Abs(angle) < 0.01f) return p;
        var d = p - pivot.Floor();
        float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
        return pivot.Floor() + new Vector2(d.X * c - d.Y * s, d.X * s + d.Y * c);
    }

    private Vector2I _v1;
    /// <summary>
    /// Stage canvas is the given cells plus four texels each way; _v1 holds the close cells, and
    /// the close canvas adds two to them.
    /// </summary>
    private int _width2, _height2;
    private Vector2I _o2;
    private ImageTexture _sky1, _back1, _far2, _lists2;
    private SignatureArt.Streaks _streaks1, _streaks2;

    /// <summary>
    /// For 0.16 s after Bolt it shakes by Jolt(1): X flips sign with the parity of
    /// SignatureArt.Step(t, 30), and Y moves when that step is a multiple of three. Otherwise it
    /// returns (1, 1), the one-texel margin Bake leaves on each side of the close canvas.
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        float f = t - Bolt;
        if (f < 0 || f >= 0.16f) return new Vector2I(1, 1);
        int j = Jolt(1);
        return new Vector2I(1 + (SignatureArt.Step(t, 30) % 2 == 0 ? j : -j), 1 + (SignatureArt.Step(t, 30) % 3 == 0 ? j : 0));
    }

    /// <summary>
    /// Renders every static layer for the given cell count. Fixed seeds make each bake draw the
    /// same scenery. It also fixes the wall position, which depends on RacerX and so on StageFrom.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;

        int cw = _v1.X + 2, ch = _v1.Y + 2;
        var b = new SignatureArt.Bake(cw, ch);
        // Close rows: horizon and feet line at half height, grass down to two thirds, sand below.
        int horizon = (int)(ch * 0.5f), feet = (int)(ch * 0.5f), verge = (int)(ch * 0.66f);
        b.Gradient(0, ch, Sky);
        _sky1 = b.Texture();
        var tr = new SignatureArt.Bake(cw, ch);
        // Seed 3 is odd, so Hills uses the far colours.
        Hills(tr, horizon, Close(10), Close(16), 3);
        tr.Gradient(horizon, verge, GrassDark, Grass);
        _pennants1.Clear();
        Pavilion(tr, (int)(cw * 0.72f), horizon + Close(2), Close(46), Close(30), Close(1), Stripes[1], _pennants1);
        Pavilion(tr, (int)(cw * 0.08f), horizon + Close(2), Close(30), Close(22), Close(1), Stripes[0], _pennants1);
        Lane(tr, verge, ch, 1, Close(1));
        Barrier(tr, feet - Close(4), verge, Close(44), Close(1), cw);
        _back1 = tr.Texture();
        _streaks1 = new SignatureArt.Streaks(26, new Rect2(0, 0, cw, ch), 31, Close(420), [SandLit, White, Dust], Close(10), Close(40));
        _clouds = new ImageTexture[3];
        for (int i = 0; i < 3; i++)
        {
            // Cloud widths 30, 42 and 54, each baked on a canvas six wider and half as tall plus
            // four, e.g. 36 by 19.
            int s = 30 + 12 * i;
            var tg = new SignatureArt.Bake(s + 6, s / 2 + 4);
            Cumulus(tg, 3, tg.Height - 2, s, 41 + i);
            _clouds[i] = tg.Texture();
        }

        // The far layer is 90 texels wider than the stage, covering the 83-texel shift at full
        // pan; fh is the stage horizon row.
        int wf = _width2 + 82 + 8, fh = _o2.Y + Horizon;
        var f = new SignatureArt.Bake(wf, _height2);
        f.Gradient(0, fh, Sky);
        int seam = fh - 6;
        // The odd seed puts far-coloured hills at the seam six rows up, then the even seed lays
        // near-coloured hills over them at the horizon.
        Hills(f, seam, 10, 14, 7);
        Hills(f, fh, 6, 10, 8);
        f.Gradient(fh + 2, _height2, GrassDark, Grass, GrassLit);
        _pennants.Clear();
        var rng = new System.Random(12);
        int ff = 0;
        // Lays items left to right from a random start near the left edge. Every third item (ff %
        // 3 == 1) is a stand and the rest are pavilions. Gaps are 44 to 69 texels, and after a
        // stand x also moves by its width less 30.
        for (int x = -10 + rng.Next(10); x < wf; ff++)
        {
            if (ff % 3 == 1)
            {
                int seat = 64 + rng.Next(20);
                Stand(f, x, fh + 4, seat, Stripes[(ff + 1) % Stripes.Length], rng);
                x += seat - 30;
            }
            else
            {
                int half = 26 + rng.Next(14), tall = 16 + rng.Next(8);
                Pavilion(f, x + half / 2, fh + 4, half, tall, 1, Stripes[ff % Stripes.Length], _pennants);
            }
            x += 44 + rng.Next(26);
        }
        _far2 = f.Texture();
        // The ground drum runs PanMost past the canvas edge so the pan never shows its end.
        int wb = _width2 + PanMost + 8;
        var br = new SignatureArt.Bake(wb, _height2);
        int origin = _o2.Y;
        br.Gradient(origin + Horizon + 2, origin + Horizon + 6, GrassDark, Grass);
        // Speckles the grass strip below the horizon where a diagonal pattern meets a hash under
        // 0.4.
        for (int x = 0; x < wb; x++)
            for (int y = origin + Horizon + 2; y < origin + Horizon + 6; y++)
                if ((x / 7 + y) % 5 == 0 && SpeedFx.Hash(x, y) < 0.4f)
                    br.Put(x, y, GrassLit);
        // Sand behind the rail, then the front lane from the rail foot to the verge, with
        // different seeds for different speckles.
        Lane(br, origin + Horizon + 6, origin + BarrierFoot, 0, 1);
        Lane(br, origin + BarrierFoot, origin + Verge, 1, 1);
        Barrier(br, origin + RailTop, origin + BarrierFoot, 46, 1, wb);
        br.Gradient(origin + Verge, _height2, GrassLit, Grass, GrassDark);
        for (int x = 0; x < wb; x++)
        {
            br.Put(x, origin + Verge, SandDark);
            for (int y = origin + Verge + 1; y < _height2; y++)
                if ((x / 5 + y / 2) % 6 == 0 && SpeedFx.Hash(x + 3, y) < 0.5f) br.Put(x, y, GrassDark);
        }
        // Marker posts every 30 texels from x 4, nine rows above the verge and two into it, white
        // on top.
        for (int post = 4; post < wb; post += 30)
            for (int py = origin + Verge - 9; py < origin + Verge + 2; py++)
                br.Put(post, py, py == origin + Verge - 9 ? White : Wood);
        for (int x = 0; x < wb; x++)
        {
            // Rope between posts: at along = 15 the sag is 2·sin(π/2) = 2 texels, truncated to int
            // elsewhere.
            int along = x % 30;
            int sag = (int)(2 * Mathf.Sin(Mathf.Pi * along / 30));
            br.Put(x, origin + Verge - 7 + sag, White);
        }
        _lists2 = br.Texture();
        // Speed streaks confined to the 44-row band from the rail foot across the stage width.
        _streaks2 = new SignatureArt.Streaks(30, new Rect2(0, _o2.Y + BarrierFoot, _width2, 44), 32, 520, [SandLit, White], 14, 46);
        // RacerX(Burst) is RivalX(Hit) + 240, so the wall rests at RivalX(Hit) + 266, 26 texels
        // ahead of the racer at the burst.
        _wallX = RacerX(Burst) + 26;
        var prng = new System.Random(13);
        var bales = new System.Collections.Generic.List<(Vector2, Vector2, float, int)>();
        for (int line = 0; line < 3; line++)
            for (int good = 0; good < 3; good++)
                for (int twin = 0; twin < 2; twin++)
                {
                    var home = new Vector2(_wallX + twin * 19 + (line) * 4 + (good % 2) * 6, 123 - good * 10 + (line - 1) * 11);
                    // Launch is forward at 60 to 200 and upward at 60 to 180, plus 30 more upward
                    // for each higher course.
                    var vel = new Vector2(60 + 140 * (float)prng.NextDouble(), -60 - 120 * (float)prng.NextDouble() - good * 30);
                    // Spin of up to 9 rad/s either way; the line index becomes the shading depth
                    // in Bale.
                    bales.Add((home, vel, (float)(prng.NextDouble() * 2 - 1) * 9f, line));
                }
        _bales = bales.ToArray();
    }

    private float _wallX, _now;
    /// <summary>
    /// Three flashes: 0.04 s at Narrow, 0.05 s at Hit and 0.04 s at Burst, strengths 0.25, 0.45 and
    /// 0.30.
    /// </summary>
    public override float Flash(float t) => t >= Narrow && t < Narrow + 0.04f ? Bright(0.25f) : t >= Hit && t < Hit + 0.05f ? Bright(0.45f) : t >= Burst && t < Burst + 0.04f ? Bright(0.30f) : 0;

    /// <summary>
    /// Slides the card in from 50 texels past the left edge over 0.14 s after CardFrom, then kicks
    /// it by Jolt for 0.08 s. It then adds up to one screen width rightward as EaseIn runs over
    /// 0.20 s from ExitFrom, and the sum goes through Snap.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float k = t - CardFrom;
        float x = -(screen.X + 50) * (1 - Mathf.Clamp(k / 0.14f, 0, 1));
        if (k >= 0.14f && k < 0.22f) x += Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 6 : -2);
        return new Vector2(Snap(x + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.20f)), 0);
    }

    private static float RivalX(float t) => 150 + RivalPace * (t - StageFrom);
    /// <summary>
    /// The racer starts 40 texels behind the rival at Hit and moves at Pace; 0.5 s after Hit it is
    /// 100 texels past the rival's Hit position.
    /// </summary>
    private float RacerX(float t) => RivalX(Hit) - 40 + Pace * (t - Hit);
    /// <summary>
    /// Ground offset eased from 0 to PanMost over WhipFrom to WhipFrom + WhipFor, rounded to whole
    /// texels.
    /// </summary>
    private static float Pan(float t) => Mathf.Round(PanMost * SignatureArt.EaseBoth((t - WhipFrom) / WhipFor));

    /// <summary>
    /// Shakes by Jolt(2) for 0.14 s after Hit and 0.16 s after Burst, using half the jolt on Y
    /// every third step. For stomping looks between 1.15 s and 2.9 s, it bumps Y by Jolt(1) for
    /// 0.04 s after each change of SignatureArt.Step(t, 6).
    /// </summary>
    public override Vector2I StageView(float t)
    {
        float crash = t - Hit, boom = t - Burst;
        if ((crash >= 0 && crash < 0.14f) || (boom >= 0 && boom < 0.16f))
        {
            int j = Jolt(2);
            return new Vector2I(SignatureArt.Step(t, 30) % 2 == 0 ? j : -j, (SignatureArt.Step(t, 30) % 3 == 0 ? j / 2 : 0));
        }
        if (_look.Stomps && t >= 1.15f && t < 2.9f && SignatureArt.Step(t, 6) != SignatureArt.Step(t - 0.04f, 6)) return new Vector2I(0, Jolt(1));
        return Vector2I.Zero;
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        int w = _v1.X + 2, h = _v1.Y + 2;
        PixelPen p = Pen(c);
        c.DrawTexture(_sky1, Vector2.Zero);
        for (int i = 0; i < 3; i++)
        {
            // Clouds drift left at 26 texels per second and wrap over w + 70, so x runs from −60
            // to w + 10. Each cloud is at most 60 wide, so it leaves fully before reappearing off
            // the right.
            float sx = Mathf.PosMod(i * 83 - t * 26, w + 70) - 60;
            c.DrawTexture(_clouds[i], new Vector2(Mathf.Round(sx), Mathf.Round(h * 0.02f + i * h * 0.06f)));
        }
        c.DrawTexture(_back1, Vector2.Zero);
        for (int i = 0; i < _pennants1.Count; i++)
            Pennant(p, _pennants1[i].At, _pennants1[i].Stripe, t, Close(1.2f), i + 1);

        // The feet line at 88 percent of height lies on the sand below the baked verge at two
        // thirds.
        int feet = (int)(h * 0.88f);
        int frame = t < Bolt ? SignatureArt.Step(t, 12) : SignatureArt.Step(t, 24);
        var fb = Sprite.Bounds(frame);
        // Distance run after Bolt, linear plus quadratic; at texel 8 and 0.1 s it is 20·6·0.1 +
        // 2400·0.01 = 36 texels.
        float run = t >= Bolt ? Close(20) * (t - Bolt) * 6 + Close(2400) * (t - Bolt) * (t - Bolt) : 0;
        float hop = 0;
        // Each paw gives a 0.12 s sine hop of Close(3); the windows 0.14–0.26 and 0.30–0.42 never
        // overlap.
        foreach (float paw in Paws)
        {
            float k = (t - paw) / 0.12f;
            if (k >= 0 && k < 1) hop = -Close(3) * Mathf.Sin(Mathf.Pi * k);
        }
        // Centres the sprite at 40 percent of width plus the run, with its bottom bound on the
        // feet line lifted by the hop.
        var spot = new Vector2(Mathf.Round(w * 0.4f - fb.GetCenter().X + run), feet - fb.End.Y + Mathf.Round(hop)).Floor();
        // Pivot on the bottom of the bounds, one fifth in from the left, shared by the sprite and
        // the tip.
        var pivot = spot + new Vector2(fb.Position.X + fb.Size.X * 0.2f, fb.End.Y);
        float angle = _look.Dip * SignatureArt.EaseOut((t - Lower) / (Levelled - Lower));

        foreach (float paw in Paws)
            for (int n = 0; n < 3; n++)
            {
                // For each paw, three puffs start 0.05 s after it, 0.03 s apart, and last 0.4 s
                // each. Later puffs travel farther back and up and are bigger.
                float g = (t - paw - 0.05f - n * 0.03f) / 0.4f;
                var from = new Vector2(spot.X + fb.Position.X + fb.Size.X * 0.25f, feet);
                Puff(p, from + new Vector2(-Close(10 + 14 * n) * SignatureArt.EaseOut(g), -Close(4 + 3 * n) * SignatureArt.EaseOut(g)), Close(4 + n), g);
            }
        // Launch dust is six puffs 0.02 s apart, 0.32 s each, from a point fixed near the start,
        // so they stay behind as the sprite runs off.
        if (t >= Bolt)
            for (int n = 0; n < 6; n++)
            {
                float g = (t - Bolt - n * 0.02f) / 0.32f;
                var from = new Vector2(Mathf.Round(w * 0.4f - fb.Size.X * 0.2f), feet);
                Puff(p, from + new Vector2(-Close(6 + 10 * n) * SignatureArt.EaseOut(g), -Close(2 + 4 * (n % 3)) * SignatureArt.EaseOut(g)), Close(6 + 2 * (n % 3)), g);
            }

        Sprite.DrawTurned(c, frame, spot, Colors.White, angle, pivot, false);
        // Turning the tip with the sprite keeps the glint and the letterbox centre on the tilted
        // horn.
        var tip = Turn(spot + _tips[Mathf.PosMod(frame, _tips.Length)], pivot, angle);
        float glint = (t - Glint) / 0.22f;
        if (glint >= 0 && glint < 1)
        {
            // Radius swells and shrinks as a sine over 0.22 s, peaking at Close(7) halfway, never
            // below 1.
            int r = Mathf.RoundToInt(Close(7) * Mathf.Sin(Mathf.Pi * glint));
            p.Sparkle(tip + new Vector2(Close(1), 0), System.Math.Max(1, r), Colors.White, Colors.White, Gold with { A = 0.8f });
        }

        // Letterbox closing in on the horn.
        float narrow = SignatureArt.EaseOut((t - Narrow) / 0.16f);
        if (narrow > 0)
        {
            // The gap shrinks from 60 percent of height to Close(30) while its middle moves from
            // screen centre to four texels below the tip.
            float gap = Mathf.Lerp(h * 0.6f, Close(30), narrow);
            float middle = Mathf.Lerp(h * 0.5f, tip.Y + Close(4), narrow);
            float top = Mathf.Floor(middle - gap / 2), bottom = Mathf.Ceil(middle + gap / 2);
            var shut = Dark with { A = 0.82f * narrow };
            p.Box(new Rect2(0, 0, w, top), shut);
            p.Box(new Rect2(0, bottom, w, h - bottom), shut);
            p.Box(new Rect2(0, top, w, 1), Dark with { A = 0.4f * narrow });
            p.Box(new Rect2(0, bottom - 1, w, 1), Dark with { A = 0.4f * narrow });
            // After the bolt, streaks appear only on rows strictly inside the opening; other rows
            // get an empty span.
            if (t >= Bolt) _streaks1.Draw(c, t, Vector2.Zero, 26, y => y > top && y < bottom - 1 ? (0, w) : (0, 0));
        }
    }

    /// <summary>
    /// Draws back to front: far scenery, clouds and pennants with parallax, then ground, cracks,
    /// rival, racer with dust and trail, impact, bales, hay and letterbox bars. Positions on the
    /// ground add lane, the layout origin moved by the pan.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        PixelPen p = Pen(c);
        var o = _o2;
        // BarrierOver reads this to recompute the pan.
        _now = t;
        float pan = Pan(t);
        c.DrawTexture(_far2, new Vector2(-Mathf.Round(pan * FarRate), 0));
        for (int i = 0; i < 4; i++)
        {
            // Clouds drift at 34 texels per second plus a fifth of the pan, wrapping over the
            // stage width plus 90.
            float sx = Mathf.PosMod(i * 97 - t * 34 - pan * 0.2f, _width2 + 90) - 70;
            c.DrawTexture(_clouds[i % 3], new Vector2(Mathf.Round(sx), Mathf.Round(o.Y + 4 + (i % 2) * 14 + i * 3)));
        }
        foreach (var (at, stripe) in _pennants)
        {
            // Pennants move with the far layer, are skipped when off screen, and take their
            // flutter phase from x.
            Vector2 w = at - new Vector2(Mathf.Round(pan * FarRate), 0);
            if (w.X > -20 && w.X < _width2 + 4) Pennant(p, w, stripe, t + at.X * 0.01f, 1, (int)at.X);
        }

        float ox = -pan;
        c.DrawTexture(_lists2, new Vector2(ox, 0));
        var lane = new Vector2(o.X + ox, o.Y);

        // Stomping looks leave a crack every sixth of a second from 1.17 s, six texels behind each
        // past racer position on row 133, kept until Burst.
        if (_look.Stomps)
            for (float s = 1.17f; s < System.Math.Min(t, Burst); s += 1f / 6f)
            {
                var crack = (lane + new Vector2(RacerX(s) - 6, 133)).Floor();
                p.Line(crack, crack + new Vector2(-4, 2), Crack, 1);
                p.Line(crack, crack + new Vector2(3, 2), Crack, 1);
                p.Line(crack + new Vector2(-1, 1), crack + new Vector2(-2, -1), Crack, 1);
            }

        float crash = t - Hit;
        if (crash < 0)
            DrawRival(p, lane + new Vector2(RivalX(t), 121), 1.2f, 0, SignatureArt.Step(t, 10) % 2, false);
        else
        {
            // Stomping looks throw the rival farther (96) and higher (arc 74) over a longer 0.58
            // s.
            float vault = _look.Stomps ? 0.58f : 0.48f;
            float arc = _look.Stomps ? 74 : 54;
            // The rival moves from the lane at row 121 to row 83, above the rail top at 90.
            var from = new Vector2(RivalX(Hit), 121);
            var to = new Vector2(RivalX(Hit) + (_look.Stomps ? 96 : 70), 83);
            if (crash < vault)
            {
                float k = crash / vault;
                // Straight path lifted by a sine arc; the spin −2.5π·k ends at −2.5π, the same
                // pose as the resting −π/2.
                var at = from.Lerp(to, k) - new Vector2(0, arc * Mathf.Sin(Mathf.Pi * k));
                DrawRival(p, lane + at, 1.2f, -2.5f * Mathf.Pi * k, 0, true);
                // In the last 40 percent of the vault the rail strip is repainted over the rival
                // so he drops behind it.
                if (k > 0.6f) BarrierOver(c, lane + at, 24);
            }
            else
            {
                float since = crash - vault;
                // Bounce of 4·|sin(16s)| damped by e^(−7s), about 3 percent of its height after
                // 0.5 s.
                var at = to - new Vector2(0, 4 * Mathf.Abs(Mathf.Sin(since * 16)) * Mathf.Exp(-since * 7));
                DrawRival(p, lane + at, 1.2f, -Mathf.Pi / 2, 0, true);
                BarrierOver(c, lane + at, 24);
                for (int n = 0; n < 3; n++)
                {
                    // Three gold sparkles 120 degrees apart circle at 7 rad/s on a 9 by 2 ellipse
                    // above the landing point.
                    float a = t * 7 + n * Mathf.Tau / 3;
                    p.Sparkle((lane + to + new Vector2(-8 + Mathf.Cos(a) * 9, -24 + Mathf.Sin(a) * 2)).Floor(), 1, Gold, null, null);
                }
            }
        }

        // Frame at step rate 22; the same index selects the horn tip at impact.
        int look = SignatureArt.Step(t, 22);
        var fb = Sprite.Bounds(look);
        float rx = RacerX(t);
        // |sin(6πt)| gives six bumps per second, of 1 texel or 2 for stomping looks.
        float heave = -Mathf.Abs(Mathf.Sin(t * Mathf.Pi * 6)) * (_look.Stomps ? 2 : 1);
        var mid = lane + new Vector2(rx - fb.GetCenter().X, 132 - fb.End.Y + heave);
        var spot = mid.Floor();
        var pivot = spot + new Vector2(fb.Position.X + fb.Size.X * 0.3f, fb.End.Y);
        float angle = _look.Lean + 0.03f * Mathf.Sin(t * 37);

        for (int puff = 0; puff < 12; puff++)
        {
            // Twelve slots on a 1/20 s grid, the k-th born k/20 s before the latest tick. Each
            // puff lasts 0.5 s, within the 0.6 s the slots span. Births before StageFrom are
            // skipped.
            float born = Mathf.Floor(t * 20 - puff) / 20;
            if (born < StageFrom) continue;
            float a = (t - born) / 0.5f;
            // Each puff stays where the racer was when it was born, 0.35 of the sprite width
            // behind its centre.
            var puffAt = lane + new Vector2(RacerX(born) - fb.Size.X * FarRate, 132);
            Puff(p, puffAt + new Vector2(-14 * a, -8 * a - 1), 5 + 2 * (puff % 3), a);
        }
        // Ghost copies 42, 28 and 14 texels behind, drawn farthest first with alpha 1/9, 2/9 and
        // 3/9.
        for (int trail = 3; trail >= 1; trail--)
            Sprite.DrawTurned(c, look, spot - new Vector2(trail * 14, 0), SandLit with { A = (4 - trail) / 9f }, angle, pivot - new Vector2(trail * 14, 0), true);
        Sprite.DrawTurned(c, look, spot, Colors.White, angle, pivot, false);
        // For 0.2 s after Hit: horn sheet frame 4 at the tip and a ring growing from 4 to 28
        // texels while fading out.
        if (crash >= 0 && crash < 0.2f)
        {
            var tip = Turn(spot + _tips[Mathf.PosMod(look, _tips.Length)], pivot, angle);
            Horn.Draw(c, 4, (tip + new Vector2(4, -2)).Floor(), 48, false, 0, 96);
            p.Ring(tip.Floor(), 4 + crash * 120, Colors.White with { A = 1 - crash / 0.2f }, 1);
        }

        var wall = lane + new Vector2(_wallX, 118);
        float scatter = t - Burst;
        var drawn = new System.Collections.Generic.List<int>();
        for (int n = 0; n < _bales.Length; n++) drawn.Add(n);
        foreach (int i in drawn)
        {
            var (origin, vel, spin, nth) = _bales[i];
            var at = origin;
            float turn = 0;
            if (scatter > 0)
            {
                // After Burst each bale flies under gravity: at 0.5 s it has moved vel·0.5 plus 75
                // texels down and turned spin·0.5. Below row 162 it is dropped.
                at += vel * scatter + new Vector2(0, 300 * scatter * scatter);
                turn = spin * scatter;
                if (at.Y > 162) continue;
            }
            Bale(p, lane + at, turn, nth);
        }
        // Hay bits only during the first 0.9 s after Burst.
        if (scatter > 0 && scatter < WhipFor)
            for (int i = 0; i < 40; i++)
            {
                // Forty bits, each with a hashed angle from just above rightward to up and
                // leftward (0.05π to 0.8π), speed 70 to 190 and gravity 160.
                float a = -Mathf.Pi * (0.05f + 0.75f * SpeedFx.Hash(i, 5)), d = 70 + 120 * SpeedFx.Hash(i, 6);
                var sp = wall + new Vector2(12, 0) + new Vector2(Mathf.Cos(a) * d * scatter, Mathf.Sin(a) * d * scatter + 160 * scatter * scatter);
                var drift = new Vector2(Mathf.Cos(a + i), Mathf.Sin(a + i)) * 2;
                var fa = sp.Floor();
                var fz = (sp + drift).Floor();
                // Full alpha until 0.60 s after Burst, then fading to zero over 0.30 s.
                p.Line(fa, fz, (i % 3 == 0 ? HayLit : Hay) with { A = scatter < Glint ? 1 : 1 - (scatter - Glint) / 0.30f }, 1);
            }

        // Bar strength eases in over 0.2 s from StageFrom and out over 0.5 s starting 0.1 s after
        // Burst.
        float cut = SignatureArt.EaseOut((t - StageFrom) / 0.2f) * (1 - SignatureArt.EaseOut((t - Burst - 0.1f) / 0.5f));
        if (cut > 0)
        {
            // The opening runs from row 82, 26 above the rail foot, to row 154, two below the
            // verge.
            float top = lane.Y + BarrierFoot - 26, bottom = lane.Y + Verge + 2;
            p.Box(new Rect2(0, 0, _width2, top), Dark with { A = 0.5f * cut });
            p.Box(new Rect2(0, bottom, _width2, _height2 - bottom), Dark with { A = 0.5f * cut });
            // Streaks only during the pan before Burst, fewer as cut falls.
            if (t >= WhipFrom && t < Burst) _streaks2.Draw(c, t, Vector2.Zero, (int)(30 * cut), null);
        }
    }

    /// <summary>Redraws a strip of the rail over the vaulting rival, so it passes behind it.</summary>
    private void BarrierOver(CanvasItem c, Vector2 at, int half)
    {
        float ox = -Pan(_now);
        // Row 88 is where the post caps start, two above RailTop, and 20 rows reach BarrierFoot.
        int sx = (int)Mathf.Floor(at.X - half), top = (int)_o2.Y + 88;
        int h = 20;
        // Source x in the ground texture, which is drawn at ox; a negative source moves the screen
        // strip right by the same amount.
        float src = sx - ox;
        if (src < 0) { sx -= (int)src; src = 0; }
        c.DrawTextureRectRegion(_lists2, new Rect2(sx, top, 2 * half, h), new Rect2(src, top, 2 * half, h));
    }

    private static void Bale(PixelPen pen, Vector2 at, float turn, int depth)
    {
        var spot = at.Floor();
        float c = Mathf.Cos(turn), s = Mathf.Sin(turn);
        var mid = spot + new Vector2(9, 5);
        // Row 0 is highest and drawn first, darkest at 14 percent black; row 1 gets 6 percent and
        // row 2 none.
        float shade = depth == 1 ? 0.06f : depth == 0 ? 0.14f : 0f;
        // Maps bale-local points about the centre spot + (9, 5) through the turn.
        Vector2 P(float x, float y) => (mid + new Vector2(x * c - y * s, x * s + y * c)).Floor();
        Color C(Color k) => SignatureArt.Mix(k, Colors.Black, shade);
        // A 20 by 10 block, then a lit top two rows, a dark right end four wide, an under line,
        // five specks and two twine bands.
        pen.Polygon([P(-10,-5), P(10,-5), P(10,5), P(-10,5)], C(Hay));
        pen.Polygon([P(-10,-5), P(10,-5), P(10,-3), P(-10,-3)], C(HayLit));
        pen.Polygon([P(6,-5), P(10,-5), P(10,5), P(6,5)], C(HayDark));
        pen.Line(P(-10, 4), P(6, 4), C(HayDark), 1);
        for (int n = 0; n < 5; n++) pen.Dot(P(-9 + n * 3.5f, -1 + n * 7 % 5 * 1.1f), C(n % 2 == 0 ? HayLit : HayDark), 1);
        pen.Line(P(-5, -5), P(-5, 5), Twine, 1);
        pen.Line(P(1, -5), P(1, 5), Twine, 1);
    }

    private static void Hills(SignatureArt.Bake b, int foot, int rise, int more, int seed)
    {
        var rng = new System.Random(seed);
        // Odd seeds use the far colours.
        bool far = seed % 2 == 1;
        Color body = far ? HillFar : Hill, lit = far ? HillFarLit : HillLit;
        // Starts up to 30 texels left of the edge and steps two thirds of each hill's width, so
        // the ovals overlap across the width. Each oval is centred on the foot with a lit cap on
        // top.
        for (int x = -rng.Next(30); x < b.Width;)
        {
            int wide = 60 + rng.Next(70), high = rise + rng.Next(more + 1);
            b.Oval(x, foot - high, x + wide, foot + high, body);
            b.Oval(x + wide / 5, foot - high, x + wide * 3 / 5, foot - high + System.Math.Max(2, high / 3), lit);
            x += wide * 2 / 3;
        }
    }

    /// <summary>
    /// One pavilion on a pole with a gold ball: striped canvas walls, a sloped roof in the
    /// stripe colour and a scalloped eave. Returns the pole top.
    /// </summary>
    private static int Pavilion(SignatureArt.Bake b, int cx, int foot, int wide, int tall, int scale, Color stripe, System.Collections.Generic.List<(Vector2 At, Color Stripe)>? poles = null)
    {
        int half = wide / 2;
        // With wide 30, tall 22 and foot 100: eave at 87, peak at 78, pole top at 72, gold ball at
        // 71.
        int eaveY = foot - tall * 3 / 5, peakY = foot - tall;
        for (int y = eaveY; y < foot; y++)
            for (int x = cx - half; x <= cx + half; x++)
            {
                // Vertical stripes max(2, wide / 6) texels wide; the left column and bottom row
                // are darkened.
                var col = (x - cx + half) / Mathf.Max(2, wide / 6) % 2 == 0 ? stripe : Canvas;
                if (x == cx - half || y == foot - 1) col = SignatureArt.Mix(col, Colors.Black, 0.25f);
                // Dark doorway in the middle of the lower third.
                if (Mathf.Abs(x - cx) < Mathf.Max(2, wide / 10) && y > foot - tall / 3) col = SignatureArt.Mix(stripe, Colors.Black, 0.6f);
                b.Put(x, y, col);
            }
        // The roof overhangs the walls, with a lighter left slope.
        b.Polygon([new Vector2(cx - half - 2, eaveY + 1), new Vector2(cx, peakY), new Vector2(cx + half + 3, eaveY + 1)], stripe);
        b.Polygon([new Vector2(cx - half - 2, eaveY + 1), new Vector2(cx, peakY), new Vector2(cx - half / 3f, eaveY + 1)], SignatureArt.Mix(stripe, Colors.White, 0.25f));
        for (int x = cx - half - 1; x <= cx + half + 1; x++)
        {
            // Scallops repeat every max(3, 4·scale) columns; all but the first and last of each
            // drop one row lower.
            int scallop = (x - cx + half + 1) % Mathf.Max(3, 4 * scale);
            b.Put(x, eaveY + 1, Canvas);
            if (scallop > 0 && scallop < Mathf.Max(3, 4 * scale) - 1) b.Put(x, eaveY + 2, Canvas);
        }
        int poleTop = peakY - 6 * scale;
        for (int y = poleTop; y < peakY; y++) b.Put(cx, y, Pole);
        b.Put(cx, poleTop - 1, Gold);
        // Records the pole top for a pennant when a list is given.
        poles?.Add((new Vector2(cx, poleTop), stripe));
        return poleTop;
    }

    /// <summary>
    /// A wooden stand of three tiers with a seated crowd, under a striped awning on poles.
    /// </summary>
    private static void Stand(SignatureArt.Bake b, int x0, int foot, int span, Color stripe, System.Random r)
    {
        int eave = foot - 26;
        // Three benches, five rows each, each five higher and three narrower per side than the one
        // below.
        for (int tier = 0; tier < 3; tier++)
        {
            int roof = foot - 6 - tier * 5;
            for (int x = x0 + tier * 3; x < x0 + span - tier * 3; x++)
            {
                for (int y = roof; y < roof + 5; y++)
                    b.Put(x, y, y == roof ? SignatureArt.Mix(Wood, Colors.White, 0.25f) : y == roof + 1 ? Wood : WoodDark);
                // About four in five of every fourth column seat a two-wide spectator: two
                // coloured rows, then two head rows.
                if ((x - x0 + tier) % 4 == 0 && r.Next(5) > 0)
                {
                    var flag = Stripes[r.Next(Stripes.Length)] with { };
                    if (r.Next(3) == 0) flag = Canvas;
                    b.Put(x, roof - 1, flag);
                    b.Put(x + 1, roof - 1, flag);
                    b.Put(x, roof - 2, flag);
                    b.Put(x + 1, roof - 2, SignatureArt.Mix(flag, Colors.Black, 0.2f));
                    b.Put(x, roof - 3, SignatureArt.Rgb(232, 190, 150));
                    b.Put(x + 1, roof - 3, SignatureArt.Rgb(210, 166, 128));
                    b.Put(x, roof - 4, r.Next(3) == 0 ? SignatureArt.Rgb(240, 214, 120) : SignatureArt.Rgb(80, 56, 40));
                }
            }
        }
        // Awning four rows deep in five-wide stripes, with a one-row tab under the middle column
        // of each stripe.
        for (int x = x0 - 2; x < x0 + span + 2; x++)
        {
            for (int y = eave; y < eave + 4; y++) b.Put(x, y, (x - x0) / 5 % 2 == 0 ? stripe : Canvas);
            if ((x - x0) % 5 == 2) b.Put(x, eave + 4, (x - x0) / 5 % 2 == 0 ? stripe : Canvas);
        }
        for (int x = x0; x < x0 + span; x += 16)
            for (int y = eave + 4; y < foot; y++) b.Put(x, y, Pole);
        // Finials at a quarter and three quarters of the span.
        for (int x = x0 + span / 4; x < x0 + span; x += span / 2)
        {
            b.Put(x, eave - 5, Gold);
            for (int y = eave - 4; y < eave; y++) b.Put(x, y, Pole);
        }
    }

    /// <summary>
    /// The sand lane: a dark edge row, a lit row, then sand with ruts and speckles.
    /// </summary>
    private static void Lane(SignatureArt.Bake b, int y0, int y1, int seed, int scale)
    {
        for (int y = y0; y < y1; y++)
            for (int x = 0; x < b.Width; x++)
            {
                int j = y - y0;
                Color col = j == 0 ? SandDark : j == 1 ? SandLit : Sand;
                // For j > 1, rows where j / scale % 7 == 3 carry ruts in dashes 3·scale wide where
                // a hash of the column block is under 0.75. Other sand gets 5 percent dark and 4
                // percent lit specks.
                if (j > 1 && j / scale % 7 == 3 && SpeedFx.Hash(x / (3 * scale), y + seed) < 0.75f) col = SandRut;
                else if (j > 1 && SpeedFx.Hash(x + seed * 7, y) < 0.05f) col = SandDark;
                else if (j > 1 && SpeedFx.Hash(x, y + seed * 3) < 0.04f) col = SandLit;
                b.Put(x, y, col);
            }
    }

    /// <summary>
    /// The wooden rail: a painted band in diagonal stripes between a wooden top and a
    /// footing, with gold-capped posts at a fixed spacing.
    /// </summary>
    private static void Barrier(SignatureArt.Bake b, int top, int foot, int every, int scale, int width)
    {
        // For top 90, foot 108 and scale 1: rail 90–92, painted band 93–102, footing 103–107.
        int classPaint = top + 3 * scale, classFoot = foot - 5 * scale;
        for (int x = 0; x < width; x++)
        {
            for (int y = classPaint; y < classFoot; y++)
            {
                // Diagonal stripes 5·scale wide, darker on the band's last row.
                bool paint = (x + y) / (5 * scale) % 2 == 0;
                var col = paint ? Paint : White;
                if (y == classFoot - 1) col = paint ? PaintDark : WhiteShade;
                b.Put(x, y, col);
            }
            for (int y = top; y < classPaint; y++) b.Put(x, y, y == top ? WhiteShade : y == classPaint - 1 ? WoodDark : Wood);
            // Footing: a two-wide board every nine columns over darkened sand.
            for (int y = classFoot; y < foot; y++) b.Put(x, y, x / scale % 9 < 2 ? Wood : SignatureArt.Mix(Sand, Colors.Black, FarRate));
        }
        // Posts from every / 3, 3·scale wide, rising 2·scale above the rail with gold on rows
        // above top − scale, lit left and dark right.
        for (int post = every / 3; post < width; post += every)
        {
            for (int y = top - 2 * scale; y < foot; y++)
                for (int x = post; x < post + 3 * scale; x++)
                    b.Put(x, y, y < top - scale ? Gold : x == post ? SignatureArt.Mix(Wood, Colors.White, 0.2f) : x == post + 3 * scale - 1 ? WoodDark : Wood);
        }
    }

    /// <summary>A cloud of overlapping elliptic lobes in three tiers, darkest first.</summary>
    private static void Cumulus(SignatureArt.Bake b, float x, int floor, float width, int seed)
    {
        // At least three lobes, one per seven texels; width 30 gives 4.
        int lobes = System.Math.Max(3, (int)(width / 7));
        for (int tier = 0; tier < 3; tier++)
        {
            // Reseeding each tier repeats the same lobe sizes, so tiers line up. Each tier is
            // shifted 0.6 right and 1.2 up, 10 percent smaller and clipped one row higher, leaving
            // the darker tiers as a rim.
            var rng = new System.Random(seed);
            for (int n = 0; n < lobes; n++)
            {
                float u = (n + 0.5f) / lobes;
                float swell = Mathf.Sin(u * Mathf.Pi);
                // Radius grows from 12 percent of width at the ends to 26 at the centre, varied by
                // ±15 percent, and middle lobes sit higher.
                float r = width * (0.12f + 0.14f * swell) * (0.85f + 0.3f * (float)rng.NextDouble());
                float cx = x + u * width;
                float cy = floor - r * (0.3f + 0.5f * swell);
                Color col = tier == 0 ? CloudDark : tier == 1 ? CloudShade : Cloud;
                float shrink = 1 - tier * 0.1f;
                for (int py = (int)(cy - r); py <= System.Math.Min(floor - tier, (int)(cy + r)); py++)
                    for (int px = (int)(cx - r); px <= (int)(cx + r); px++)
                    {
                        float dx = (px + 0.5f - cx - tier * 0.6f) / (r * shrink);
                        float dy = (py + 0.5f - cy + tier * 1.2f) / (r * 0.78f * shrink);
                        if (dx * dx + dy * dy <= 1) b.Put(px, py, col);
                    }
            }
        }
    }

    private static void Pennant(PixelPen pen, Vector2 at, Color color, float t, float size, int seed)
    {
        // Flag 9·size long whose tip and middle bob with sin(18t + seed); the mast line is drawn
        // darker.
        float w = 9 * size, flutter = Mathf.Sin(t * 18 + seed) * 1.5f * size;
        var mast = at.Floor();
        var tip = mast + new Vector2(w, 1.5f * size + flutter).Floor();
        pen.Polygon([mast, mast + new Vector2(w * 0.5f, flutter * 0.6f - 0.5f * size), tip, mast + new Vector2(w * 0.5f, 3 * size + flutter * 0.5f), mast + new Vector2(0, 3 * size)], color);
        pen.Line(mast, mast + new Vector2(0, 3 * size), SignatureArt.Mix(color, Colors.Black, 0.3f), 1);
    }

    /// The rival, drawn twice: a light rim offset one texel up, then the body over it.
    /// <param name="angle">The whole figure turned about <paramref name="mid"/>.</param>
    private static void DrawRival(PixelPen pen, Vector2 mid, float s, float angle, int step, bool flail)
    {
        float c = Mathf.Cos(angle), sn = Mathf.Sin(angle);
        // Rim pass one texel up, then the body pass; v scales local points by s and turns them.
        foreach (var (offset, body) in new[] { (new Vector2(0, -1), RivalRim), (Vector2.Zero, Rival) })
        {
            var at = mid + offset;
            Vector2 v(float x, float y) => (at + new Vector2(x * c - y * sn, x * sn + y * c) * s).Floor();
            pen.Polygon([v(-11, -1), v(-8, -5), v(0, -7), v(8, -5), v(11, -1), v(8, 4), v(0, 5), v(-8, 4)], body);
            var head = v(11, -7);
            pen.Disc(head, 5 * s, body);
            pen.Polygon([v(8, -10), v(6, -17), v(12, -11)], body);
            // The rear line swings with step, or is held raised when flailing.
            pen.Line(v(-10, -2), v(-16, -6 + (flail ? 4 : step * 2)), body, Mathf.Max(1, (int)(2 * s)));
            foreach (var (rx, phase) in new[] { (-7f, 0), (-3f, 1), (4f, 1), (8f, 0) })
            {
                // Legs of phase 0 and 1 alternate with step; flailing spreads them about 5 texels
                // either way.
                bool forward = (phase + step) % 2 == 0;
                var foot = flail ? v(rx + (forward ? 5 : -5), 10 + (forward ? -3 : 1)) : v(rx + (forward ? 4 : -3), 10);
                pen.Line(v(rx, 3), foot, body, Mathf.Max(1, (int)(2.5f * s)));
            }
        }
        float b = Mathf.Cos(angle), t = Mathf.Sin(angle);
        // A rim-coloured dot at local (13, −8), inside the head disc, turned and scaled like v and
        // drawn once over both passes.
        pen.Dot((mid + new Vector2(13 * b + 8 * t, 13 * t - 8 * b) * s).Floor(), RivalRim, Mathf.Max(1, (int)s));
    }

    /// Two lobes growing while fading.
    private static void Puff(PixelPen pen, Vector2 at, float size, float g)
    {
        // Ignores ages outside [0, 1), so callers pass raw ages.
        if (g < 0 || g >= 1) return;
        var o = at.Floor();
        // Main lobe grows from 0.5 to 1.5 times size wide, with a smaller lobe up and right; alpha
        // falls from 0.85 to 0.
        pen.Blob([(o, new Vector2(size * (0.5f + g), size * (0.4f + 0.7f * g))), (o + new Vector2(size * 0.6f, -size * 0.3f), new Vector2(size * (0.3f + 0.6f * g), size * (0.3f + 0.5f * g)))], Dust with { A = 0.85f * (1 - g) });
    }
}
