/*
 * Plays a two-shot storm cutaway built from baked backdrops and per-frame effects, with the look
 * chosen by species. Load must succeed first: it picks the species look and finds the cheek
 * rectangles that Cheek and the spark code later read. Bake must run next, before any painting,
 * because PaintClose and PaintStage only draw the textures, rain and streaks it stores in fields.
 * After that, time t alone drives every effect. The fixed windows in the cues, Lit1, Lit2, Run,
 * StageView, Flash and CardShift are keyed to the same moments, so the sounds, flashes and motion
 * stay in step.
 */
using TorsaTec.Sim;
using Godot;
using GC = System.Collections.Generic;

namespace TorsaTec.Game;

using static SignatureArt;

/// <summary>The Volt Tackle cutaway for the Pichu line. The close shot shows the cheeks charging in a night
/// storm with rain and a few lit flickers. The stage shot shows the dash along a rainy track: a lightning bolt
/// strikes the racer, charge sparks trail behind it, and it pulls away at the exit behind fading ghosts.
/// The sounds come from the sim's move entries, with a Pichu flinch or a Raichu ability sound added.
/// Pichu flickers and smokes after the strike. Raichu throws discharge waves along the ground to both sides.</summary>
public sealed class VoltTackleDashScene : CutawayScene
{
    /// <summary>
    /// Time of the bolt hit on the stage. The stage flash, shake, streaks, wake, shell and the
    /// camera's extra push all start from this value.
    /// </summary>
    const float Strike = 1.35f;
    /// <summary>
    /// Stage rows and columns measured from the layout origin _o2. The track band runs from
    /// TrackTop to TrackBottom, and the racer's feet rest at Feet, which lies inside that band.
    /// </summary>
    const int Horizon = 88, TrackTop = 104, TrackBottom = 130, Feet = 124, RunX = 96;

    /// <summary>
    /// Texel scales the close shot. Cheeks and ShinyCheeks are colour sets searched for inside
    /// Region to locate the cheeks on each frame.
    /// </summary>
    sealed record Look(int Texel, uint[] Cheeks, uint[] ShinyCheeks, Rect2I Region);

    /// <summary>
    /// A species missing from this table makes Load return false, so the scene is not used for it.
    /// </summary>
    static readonly GC.Dictionary<string, Look> Looks = new()
    {
        ["pichu"] = new(15, new uint[] { 0xE77B94, 0xD1667F }, new uint[] { 0xFF3142, 0xBD2929 }, new(14, 14, 20, 30)),
        ["pikachu"] = new(16, new uint[] { 0xC52119, 0xE65A42, 0xC43129, 0xE66953 }, new uint[] { 0xC52919, 0xE66342 }, new(16, 10, 16, 22)),
        ["raichu"] = new(10, new uint[] { 0xFFDE5A }, new uint[] { 0xDECE84 }, new(44, 18, 16, 24)),
    };

    static readonly MoveSheet Electric = new("PRAS-Electric");
    static readonly MoveSheet Discharge = new("PRAS-Discharge");
    static readonly MoveSheet Smoke = new("PRAS-Smokescreen");
    static readonly Color Spark = Rgb(255, 248, 196), Glow = Rgb(250, 206, 40), Deep = Rgb(150, 96, 232);

    static readonly Color[] RainColors = { Rgb(150, 170, 200), Rgb(120, 140, 176) };

    Godot.ImageTexture? _back1, _lit1, _sky, _skyLit, _far, _ground;
    Rect2?[] _cheeks = System.Array.Empty<Rect2?>();
    Look _look;
    Vector2I _o2, _cells1;
    Vector2 _at1;
    SignatureArt.Rain? _rain1, _rain2;
    SignatureArt.Streaks? _streaks;
    int _width;

    protected override bool Load()
    {
        // All three move sheets are checked here, because the paint methods draw from them without
        // any null check.
        if (!Looks.TryGetValue(Species, out var look) || Electric.Sheet is null || Discharge.Sheet is null || Smoke.Sheet is null)
            return false;
        _look = look;
        // The shiny flag picks which colour set is searched. The result holds one entry per frame,
        // and an entry can be null, which Cheek handles with a fallback.
        _cheeks = Sprite.Find(new GC.HashSet<uint>(Shiny ? look.ShinyCheeks : look.Cheeks), look.Region, true);
        return true;
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => Rgb(52, 36, 96);
    public override CutawayCue[] Cues
    {
        get
        {
            // The list is kept in time order. The Insert calls below depend on the CardFrom entry
            // staying at index 7.
            var cues = new GC.List<CutawayCue>
            {
                CutawayCue.Sound(0.0f, "DUN_Thunder_Shock", 0.7f), CutawayCue.Sound(0.22f, "DUN_Spark", 0.6f), CutawayCue.Sound(0.48f, "DUN_Spark", 0.6f),
                CutawayCue.Sound(0.60f, "DUN_Charge", 0.8f), CutawayCue.Sound(StageFrom, "DUN_Rain_Dance", 0.45f),
                CutawayCue.Sound(1.32f, "DUN_Discharge", 0.9f), CutawayCue.Cry(1.37f, 0.9f), CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
                CutawayCue.Sound(2.90f, "DUN_Volt_Tackle", 0.9f), CutawayCue.Sound(2.93f, "DUN_Speed_Up", 0.7f),
            };
            // Insert at index 7 places the sound after the 1.37 s cry and ahead of the card cue.
            // At most one of these two branches runs.
            if (Species == "pichu") cues.Insert(7, CutawayCue.Sound(1.45f, "DUN_Paralyzed", 0.7f));            // the charge pulse landing on it
            if (Species == "raichu") cues.Insert(7, CutawayCue.Sound(1.47f, "DUN_Lightning_Rod", 0.7f));       // its own ability drawn up
            return cues.ToArray();
        }
    }

    /// <summary>
    /// Uses the found cheek rectangle for the frame, wrapping the frame index with PosMod. If there
    /// is no usable entry, it guesses a point 60% across and 35% down the sprite bounds. For bounds
    /// at (2,4) of size (20,30), that gives (14,14.5), floored to (14,14).
    /// </summary>
    Vector2 Cheek(int frame) => _cheeks.Length > 0 && _cheeks[Mathf.PosMod(frame, _cheeks.Length)] is { } c
        ? (c.GetCenter() + new Vector2(0.5f, 0.5f)).Floor()
        : (Sprite.Bounds(frame).Position + Sprite.Bounds(frame).Size * new Vector2(0.6f, 0.35f)).Floor();

    public override void Bake(Vector2I cells)
    {
        // _width is four columns wider than the view, so the scrolled strips always have some
        // overlap at the edges.
        _cells1 = CloseCells(cells); _o2 = LayoutAt(cells); _width = cells.X + 4;
        Vector2I x = new(_cells1.X + 10, _cells1.Y + 2);
        var back = new SignatureArt.Bake(x.X, x.Y); var lit = new SignatureArt.Bake(x.X, x.Y);
        // The close backdrops are extra cells in each direction and use a horizon six rows past
        // the bottom, so the sky gradient fills the whole image. The dark and lit variants share
        // seed 31, so their clouds line up when the lit frame swaps in.
        Storm(back, x.Y + 6, false, 31, _look.Texel); Storm(lit, x.Y + 6, true, 31, _look.Texel);
        _back1 = back.Texture(); _lit1 = lit.Texture();
        // Places the frame-0 cheek at 40% across and 42% down the close view.
        _at1 = (new Vector2(_cells1.X * 0.40f, _cells1.Y * 0.42f) - Cheek(0)).Floor();
        // Clamps the position so the top of frame 0's bounds sits no higher than row 1 of the
        // view.
        _at1.Y = Mathf.Max(_at1.Y, 1 - Sprite.Bounds(0).Position.Y);
        // The raindrop count scales with view width using integer division. For example, 160
        // columns gives 20*160/80 = 40 drops.
        _rain1 = new(20 * _cells1.X / 80, new Rect2(0, 0, x.X, x.Y), 5, new Vector2(-0.35f, 1), 60, 90, 2, 4, RainColors);

        int all = cells.Y + 4, horizon = _o2.Y + Horizon;
        // The sky is 40 columns wider than the strip, which matches the 40-column PosMod scroll in
        // PaintStage, so the right edge is never exposed.
        var sky = new SignatureArt.Bake(_width + 40, horizon + 2);
        var skyLit = new SignatureArt.Bake(sky.Width, sky.Height);
        Storm(sky, horizon, false, 8); Storm(skyLit, horizon, true, 8);
        _sky = sky.Texture(); _skyLit = skyLit.Texture();
        var far = new SignatureArt.Bake(_width, all); Forest(far, horizon);
        _far = far.Texture();
        // The ground texture starts at the horizon, so the track rows are converted to values
        // relative to the horizon before drawing.
        var ground = new SignatureArt.Bake(_width, all - horizon); Field(ground, _o2.Y + TrackTop - horizon, _o2.Y + TrackBottom - horizon);
        _ground = ground.Texture();
        _rain2 = new(70 * _width / 324, new Rect2(0, 0, _width, all), 9, new Vector2(-0.3f, 1), 260, 340, 4, 8, RainColors);
        _streaks = new(24, new Rect2(0, _o2.Y + 70, _width, 106), 23, 900, new[] { Spark, Rgb(220, 226, 240) }, 12, 56);
    }

    /// <summary>A thunderhead: stacked rounded clouds over a sky gradient, lighter all over on the lit step.</summary>
    static void Storm(SignatureArt.Bake b, int horizon, bool lit, int seed, int texel = 4)
    {
        // Cloud sizes scale by 4/texel. The stage call uses the default texel of 4, giving s = 1.
        // The close call passes the species texel, for example 15, giving s ≈ 0.27, so the puffs
        // are drawn smaller there.
        float s = 4.0f / texel;
        b.Gradient(0, horizon, lit
            ? new[] { Rgb(0x58, 0x54, 0x88), Rgb(0x96, 0x92, 0xC4), Rgb(0xC8, 0xC6, 0xE2), Rgb(0xEC, 0xEC, 0xF4) }
            : new[] { Rgb(0x12, 0x14, 0x24), Rgb(0x22, 0x26, 0x3E), Rgb(0x3C, 0x42, 0x5E), Rgb(0x70, 0x74, 0x84), Rgb(0xB0, 0xA8, 0x96) });
        var rng = new System.Random(seed);
        // At least four puffs per layer. For example, a 364-wide stage sky at s = 1 gets max(4,
        // 364/46) = 7.
        int puffs = System.Math.Max(4, (int)(b.Width / (46 * s)));
        for (int layer = 0; layer < 2; layer++)
            for (int i = 0; i < puffs; i++)
            {
                // Each puff is jittered inside its own slot of width Width/puffs, so the puffs
                // spread across the strip instead of clumping.
                float x = (i + (float)rng.NextDouble() * 0.6f) * b.Width / puffs;
                // Puffs sit between 12% and 54% of the horizon height. The second layer is pushed
                // 10·s lower.
                float y = horizon * (0.12f + 0.42f * (float)rng.NextDouble()) + layer * 10 * s;
                float w = (26 + 30 * (float)rng.NextDouble()) * s, rise = (5 + 6 * (float)rng.NextDouble()) * s;
                var col = lit ? (layer == 0 ? Rgb(0x78, 0x72, 0xAA) : Rgb(0xAA, 0xA6, 0xD2)) : (layer == 0 ? Rgb(0x1A, 0x1C, 0x30) : Rgb(0x2C, 0x30, 0x4A));
                for (int k = 0; k < 4; k++)
                {
                    // Four ovals per puff, offset sideways and alternately raised, form the lumpy
                    // cloud edge.
                    float px = x + (k - 1.5f) * w * 0.32f, py = y - (k % 2) * rise * 0.5f;
                    b.Oval((int)(px - w * 0.30f), (int)(py - rise), (int)(px + w * 0.30f), (int)(py + rise * 0.6f), col);
                }
            }
    }

    /// <summary>Dark treeline silhouette along the horizon in two rows, wrapping across the strip, on a solid base line.</summary>
    static void Forest(SignatureArt.Bake b, int horizon)
    {
        var rng = new System.Random(12);
        // Two rows are drawn: tall trees with wide gaps behind, then short darker ones with
        // tighter spacing.
        foreach (var (hh, color, gap) in new[] { (20, Rgb(0x1E, 0x2C, 0x34), 9), (12, Rgb(0x14, 0x20, 0x24), 6) })
        {
            float x = 0;
            while (x < b.Width)
            {
                float h = hh * (0.6f + 0.6f * (float)rng.NextDouble()), half = h * 0.42f;
                // Each tree is drawn one strip width to the left and right as well, so trees cut
                // by an edge continue on the other side when Wrap tiles the strip.
                for (int lap = -1; lap <= 1; lap++)
                {
                    float cx = x + lap * b.Width;
                    b.Polygon(new[] { new Vector2(cx - half, horizon + 1), new Vector2(cx, horizon - h), new Vector2(cx + half, horizon + 1) }, color);
                }
                x += gap + rng.Next(0, gap);
            }
        }
        // A four-row solid band covers the tree bases along the horizon.
        for (int x = 0; x < b.Width; x++)
            for (int y = horizon - 2; y <= horizon + 1; y++) b.Put(x, y, Rgb(0x14, 0x20, 0x24));
    }

    /// <summary>Wet grass with the track drawn as a band between top and bottom, puddles and stones on it.</summary>
    static void Field(SignatureArt.Bake b, int top, int bottom)
    {
        b.Gradient(0, b.Height, new[] { Rgb(0x2C, 0x46, 0x34), Rgb(0x22, 0x38, 0x2A), Rgb(0x16, 0x28, 0x20) });
        b.Gradient(top, bottom, new[] { Rgb(0x68, 0x58, 0x46), Rgb(0x56, 0x48, 0x3A), Rgb(0x46, 0x3A, 0x30) });
        // One-pixel edge lines on the track: a grass-coloured top edge and a dark bottom edge.
        for (int x = 0; x < b.Width; x++) { b.Put(x, top, Rgb(0x3A, 0x56, 0x3A)); b.Put(x, bottom - 1, Rgb(0x30, 0x28, 0x22)); }
        var rng = new System.Random(3);
        for (int i = 0, n = b.Width / 5; i < n; i++)
        {
            int x = rng.Next(b.Width), y = rng.Next(b.Height);
            if (y >= top && y < bottom)
            {
                // On the track, about 35% of specks become puddles 5 to 10 pixels long. Their x
                // wraps modulo Width so the strip tiles without seams. Other specks on the track
                // are stones.
                if (rng.NextDouble() < 0.35) for (int k = 0; k < 5 + rng.Next(6); k++) b.Put((x + k) % b.Width, y, Rgb(0x78, 0x7E, 0x96));
                else b.Put(x, y, Rgb(0x82, 0x70, 0x5C));
            }
            else { var c = rng.NextDouble() < 0.5 ? Rgb(0x46, 0x6A, 0x42) : Rgb(0x1A, 0x30, 0x22); b.Put(x, y, c); b.Put((x + 1) % b.Width, y - 1, c); b.Put((x + b.Width - 1) % b.Width, y - 1, c); }
        }
    }

    /// <summary>
    /// The x offset climbs in steps until it stops at 8. The y offset jolts only on even ticks
    /// between 0.62 and 0.74 s.
    /// </summary>
    public override Vector2I CloseView(float t) =>
        new((int)System.Math.Min(8, Step(t - CloseFrom, 8)), t is >= 0.62f and < 0.74f && Step(t, 24) % 2 == 0 ? Jolt(1) : 0);

    /// <summary>
    /// Two flash windows. The first opens at 0.60 s, with the Charge cue.
    /// </summary>
    static bool Lit1(float t) => (t >= 0.60f && t < 0.68f) || (t >= 0.74f && t < 0.78f);

    public override void PaintClose(CanvasItem c, float t)
    {
        bool lit = Lit1(t); c.DrawTexture((lit ? _lit1 : _back1)!, Vector2.Zero);
        PixelPen pen = Pen(c);
        if (lit)   // a bolt behind the storm
        {
            float x = _cells1.X * 0.78f;
            pen.Path(SignatureArt.Bolt(new(x, -2), new(x - 6, _cells1.Y * 0.7f), 2.5f, 3, 77),
                Colors.White, Rgb(200, 190, 255));
        }
        _rain1?.Draw(pen, t);
        int wf = Step(t, 10);
        Vector2 origin = _at1;
        Sprite.Draw(c, wf, origin);
        if (lit) Sprite.Draw(c, wf, origin, new Color(1, 1, 1, Bright(0.35f)), true);
        Vector2 cheek = origin + Cheek(wf);
        // Three spark bursts. The third lasts to 2.0 s, effectively the rest of the close shot.
        // The burst length arm grows 2, 3, 4 with the start time.
        foreach (var (start, end) in new[] { (0.20f, 0.30f), (0.45f, 0.56f), (0.70f, 2.0f) })
        {
            if (t < start || t >= end) continue;
            int f = Step(t - start, 12);
            int arm = start < 0.4 ? 2 : start < 0.6 ? 3 : 4;
            for (int i = 0; i < 3; i++)
            {
                // The angle comes from the hash of the bolt index and tick, so each of the three
                // bolts points a new way every tick but stays steady within a tick.
                Vector2 a = Vector2.Right.Rotated(Mathf.Tau * SpeedFx.Hash(i * 31 + 7, f));
                pen.Path(SignatureArt.Bolt(cheek, cheek + a * (arm * (1.4f + SpeedFx.Hash(i, f))), 1, 1.5f, f * 5 + i), Spark, Glow);
            }
        }
        if (t >= 0.70) Shell(pen, wf, origin, t, 1, 5);
        // The Electric curl frame skips every third tick, so it flickers.
        if (t >= 0.70 && Step(t, 12) % 3 != 2) Electric.Draw(c, Curl + Step(t, 12) % 3, cheek + new Vector2(2, -1));
    }

    /// <summary>The charge shell: tiny arcs jumping off `frame`'s body.</summary>
    void Shell(PixelPen pen, int frame, Vector2 at, float t, float jag, int arcs)
    {
        var bounds = Sprite.Bounds(frame);
        Vector2 center = at + bounds.GetCenter(), radii = bounds.Size / 2 + new Vector2(3, 2);
        int f = Step(t, 12);
        System.Span<Vector2> pts = stackalloc Vector2[5];
        for (int i = 0; i < arcs; i++)
        {
            // Arcs are evenly spaced around the ellipse with hashed jitter. Each arc's four steps
            // cover 0.5/arcs of a turn, which is half the gap. With 5 arcs, that is 36° of each
            // 72° gap.
            float baseAngle = Mathf.Tau * (i + SpeedFx.Hash(i * 13 + 1, f)) / arcs, step = (0.5f / arcs) * Mathf.Tau / 4;
            for (int k = 0; k < pts.Length; k++)
            {
                // Points alternate outside and inside the padded ellipse by jag times a hashed
                // amount, which makes the zigzag.
                float a = baseAngle + k * step, r = (k % 2 == 0 ? 1 : -1) * jag * (0.5f + SpeedFx.Hash(i * 101 + k, f));
                pts[k] = (center + new Vector2(Mathf.Cos(a) * (radii.X + r), Mathf.Sin(a) * (radii.Y + r))).Floor();
            }
            pen.Path(pts, i % 3 == 0 ? Colors.White : Spark, i % 4 == 1 ? Deep : Glow);
        }
    }

    /// <summary>The stage camera's run: a steady pan from the stage start, an extra push from just after the
    /// strike, and a fast eased pull-away over the 0.45 s exit.</summary>
    static float Run(float t) => 60 * 4 * (t - StageFrom)
                               + 90 * 4 * System.Math.Max(0, t - Strike - 0.08f)
                               + 15 * 60 * SignatureArt.EaseIn((t - ExitFrom) / 0.45f);

    /// <summary>The stage's lit sky: a brief flicker before the strike and the strike itself.</summary>
    static bool Lit2(float t) => (t >= 1.3100001f && t < 1.45f) || (t >= 1.18f && t < 1.22f);

    /// <summary>Frame rows in the Electric and Discharge sheets.</summary>
    const int Curl = 17, Wiggle = 30, Crackle = 43, Spread = 1;

    /// <summary>
    /// Vertical shake from the strike to 1.65 s, alternating between +2 and -2 on each tick.
    /// </summary>
    public override Vector2I StageView(float t) =>
        t is >= Strike and < 1.6500001f ? new(0, Jolt(Step(t, 24) % 2 == 1 ? 2 : -2)) : Vector2I.Zero;
    /// <summary>
    /// A white flash of strength 0.55 from the strike to 1.43 s, ending just before the Lit2 strike
    /// window closes.
    /// </summary>
    public override float Flash(float t) => t is >= Strike and < 1.4300001f ? 0.55f : 0;

    public override void PaintStage(CanvasItem c, float t)
    {
        float run = Run(t);
        bool lit = Lit2(t);
        int horizon = _o2.Y + Horizon;
        c.DrawTexture((lit ? _skyLit : _sky)!,
            new Vector2(-Mathf.Floor(Mathf.PosMod(run * 0.03f, 40)), 0));
        Wrap(c, _far!, run * 0.15f, 0);                   // the forest, slow (distant)
        // The ground scrolls at the full run speed. For example, a run of 500 on a 324-wide strip
        // gives PosMod 176, so the strip is drawn at x = -176 and again at 148.
        Wrap(c, _ground!, run, horizon);
        var pen = Pen(c);
        float strike = t >= Strike ? 1 : 0;
        float exit = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        int run2 = Step(t, 20);
        int beat = Step(t, 12) % 4;
        // Over the four-beat cycle, the bob goes 0, 1, 2, 1 rows.
        int bob = beat is 1 or 3 ? 1 : beat == 2 ? 2 : 0;
        // The racer stays at RunX. Only during the exit does it slide right, up to 330 columns.
        Vector2 at = new(_o2.X + RunX - Sprite.Size.X / 2 + Mathf.Floor(exit * 330), _o2.Y + Feet - Sprite.Size.Y - bob);
        Rect2 b2 = Sprite.Bounds(run2);
        if (strike > 0) _streaks!.Draw(c, t, Vector2.Zero, (int)(30 * Mathf.Min(1, (t - Strike) / 0.3f)));
        for (int k = 0; strike > 0 && k < 6; k++)          // his own wake of charge behind him
        {
            // Quantises time since the strike into CloseFrom-long slots and takes the slot start k
            // slots back. Each spark is born then and drifts left by 90% of the distance the run
            // has covered since. Slots before the strike, and sparks past -20, are skipped.
            float tr = Mathf.Floor((t - Strike) / CloseFrom - k) * CloseFrom + Strike;
            if (tr < Strike) continue;
            Vector2 side = at + new Vector2(b2.Position.X + 2, b2.Position.Y + b2.Size.Y * (0.3f + 0.5f * SpeedFx.Hash(k, (int)(tr * 100))));
            side.X -= (run - Run(tr)) * 0.9f;
            if (side.X <= -20) continue;
            Electric.Draw(c, Wiggle + (int)(tr * 100) % 3, side, 48, k % 2 == 0);
        }
        // While this window is open, Pichu gets the alternating white and dark flinch instead of
        // the ghosts and strike highlight.
        if (Species == "pichu" && t >= 1.39f && t < CardFrom)   // charged flinch over his own sprite
        {
            bool hot = Step(t, 16) % 2 == 0;
            Sprite.Draw(c, run2, at);
            Sprite.Draw(c, run2, at, hot ? new Color(1, 1, 1, Bright(0.9f)) : Rgb(0x18, 0x16, 0x28), true);
            int sf = Step(t - Strike - 0.20f, 12);
            // Five smoke frames play, starting 0.20 s after the strike.
            if (sf is >= 0 and < 5) Smoke.Draw(c, sf, at + new Vector2(b2.GetCenter().X, b2.Position.Y), 56);
        }
        else
        {
            // Three ghosts, each 18 columns further back. Their alpha falls from 3/6 to 1/6 with
            // distance.
            for (int ghost = 3; ghost >= 1 && exit > 0; ghost--)   // the exit dash: trailing ghosts
                Sprite.Draw(c, run2, at - new Vector2(ghost * 18, 0), new Color(1, 1, 1, (4 - ghost) / 6f));
            Sprite.Draw(c, run2, at);
            // The white highlight is strong up to 1.47 s and weaker afterwards, shown on alternate
            // ticks.
            if (strike > 0 && Step(t, 12) % 2 == 0) Sprite.Draw(c, run2, at, new Color(1, 1, 1, Bright(t < 1.47f ? 0.8f : 0.3f)), true);
        }
        if (Species == "raichu" && t >= Strike && t < 2.05f)
        {
            // f reaches 1 at 0.70 s after the strike. By then the two ground waves have moved 120
            // columns further out on each side.
            float f = (t - Strike) / 0.70f;
            Vector2 o = new(at.X + b2.GetCenter().X, _o2.Y + Feet);
            Electric.Draw(c, Wiggle + Step(t, 12) % 3, o + new Vector2(-30 - 120 * f, 0));
            Electric.Draw(c, Wiggle + (Step(t, 12) + 1) % 3, o + new Vector2(30 + 120 * f, 2), 48, true);
            if (t < 1.60f) Discharge.Draw(c, Spread, o);
        }
        Vector2 cheek = at + Cheek(run2);
        int tick = Step(t, 12);
        // A single cheek spark before the strike, then three.
        for (int i = 0; i < (strike > 0 ? 3 : 1); i++)
        {
            Vector2 a = Vector2.Right.Rotated(Mathf.Tau * SpeedFx.Hash(i * 17 + 3, tick));
            pen.Path(SignatureArt.Bolt(cheek, cheek + a * (3 + 3 * SpeedFx.Hash(i, tick + 1)), 1, 2, tick * 7 + i), Spark, Glow);
        }
        if (strike > 0)
        {
            Shell(pen, run2, at, t, 2, 7);
            if (tick % 2 == 0) Electric.Draw(c, Crackle + 2 * ((tick / 2) % 3), at + b2.GetCenter());
        }
        // The bolt comes down from 26 columns to the right of the struck point, above the layout
        // top, and skips every third 24-step tick.
        if (t >= 1.3100001f && t < 1.5500001f && Step(t, 24) % 3 != 2)
        {
            Vector2 target = at + Target(run2);
            int seed = Step(t, 24);
            pen.Path(SignatureArt.Bolt(new(target.X + 26, _o2.Y - 4), target, 7, 9, seed), Colors.White, Glow);
            // Built with the same arguments as the bolt just drawn, so its middle point anchors a
            // side branch running down and to the left.
            var mid = SignatureArt.Bolt(new(target.X + 26, _o2.Y - 4), target, 7, 9, seed);
            pen.Path(SignatureArt.Bolt(mid[mid.Length / 2], mid[mid.Length / 2] + new Vector2(-24, 30), 4, 6, seed + 50), Spark, Deep);
            if (t >= Strike) Electric.Draw(c, (int)System.Math.Min(8, Step(t - Strike, 24)), at + b2.GetCenter());
        }
        if (exit > 0)
        {
            Vector2 body = at + b2.GetCenter();
            pen.Path(SignatureArt.Bolt(new(-10, body.Y), body - new Vector2(b2.Size.X / 2, 0), 3, 10, Step(t, 24)),
                Colors.White, Glow);
        }
        _rain2?.Draw(pen, t, run * 0.4f);
    }

    Vector2 Target(int frame)
    {
        var b = Sprite.Bounds(frame);
        int x0 = (int)b.Position.X, x1 = (int)b.End.X;        // the first solid pixel in the struck third of the body
        // Pikachu is struck in the left third of its bounds, other species in the right two
        // thirds. The rows are scanned top-down, and the first solid pixel is returned in
        // sprite-local coordinates.
        if (Species == "pikachu") x1 = x0 + (x1 - x0) / 3;
        else x0 += (x1 - x0) / 3;
        for (int y = (int)b.Position.Y; y < (int)b.End.Y; y++)
            for (int x = x0; x < x1; x++) if (Sprite.Solid(frame, x, y)) return new Vector2(x, y);
        return b.GetCenter();
    }

    static void Wrap(CanvasItem c, Godot.Texture2D strip, float by, int y)
    {
        // Two copies side by side cover the view whenever the strip is at least as wide as the
        // view, as _width ensures.
        float x0 = -Mathf.Floor(Mathf.PosMod(by, strip.GetWidth()));
        c.DrawTexture(strip, new Vector2(x0, y));
        c.DrawTexture(strip, new Vector2(x0 + strip.GetWidth(), y));
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float f = t - CardFrom;
        // The card shakes ±8 from 0.16 to 0.30 s after it appears.
        float jolt = f is >= 0.16f and < 0.30f ? Jolt(Step(t, 24) % 2 == 0 ? 8 : -8) : 0;
        // Y eases from -screen.Y up to 0 over the first 0.16 s. After ExitFrom, X slides by
        // screen.X over 0.15 s.
        return new Vector2(Snap(jolt + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.15f)), Snap(-screen.Y * (1 - SignatureArt.EaseOut(f / 0.16f))));
    }
}
