/*
 * Draws a two-part finishing cutaway for a racer whose species has an entry in the look table.
 * Load picks the look, cuts the plant-coloured pixels out of the racer sprite and picks the beam
 * colours. Bake pre-renders the static backdrops for a given cell size, and the paint methods draw
 * animated layers over those textures for a time t. The close view pans down a sky, sun and meadow
 * while sunlight, glitter and rings gather on the plant; the stage view fires a layered beam
 * across a meadow while grass, tufts, petals and sunflowers react. Load must succeed before Bake,
 * and Bake before any painting, because each reads the fields the one before it sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The Grass finisher's cutaway. First comes a close view where sunlight gathers into the racer's plant.
/// Then a sunny meadow where the racer fires a solar beam across the field, while grass, petals, tufts
/// and sunflowers blow in its wind.
/// </summary>
public sealed class SolarBeamFinishScene : CutawayScene
{
    /// <summary>
    /// Per-species tuning: close-view texel size, the four plant colours as 0xRRGGBB for the normal
    /// and shiny forms, a beam width multiplier read by Beam, and the recoil in pixels read by
    /// Pushed.
    /// </summary>
    private sealed record Look(
        int Texel, uint[] Plant, uint[] ShinyPlant, float Size, int Recoil);

    /// <summary>
    /// Keyed by the Species string, and a species missing here makes Load return false. Each
    /// palette needs at least three entries, because Load reads indices 1 and 2 after sorting by
    /// luminance.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["bulbasaur"] = new(
            12,
            [0x73AD31, 0xBDFF73, 0xA5D642, 0x526329],
            [0x008421, 0x63DE3A, 0x29AD10, 0x005A00],
            0.6f,
            9),
        ["ivysaur"] = new(
            10,
            [0xD6425A, 0xFF7B7B, 0x7B3129, 0xFFADA5],
            [0xCE8C10, 0xFFD600, 0x8C2129, 0xFFFF9C],
            0.8f,
            5),
        ["venusaur"] = new(
            8,
            [0xFF7B73, 0xDE4242, 0x830009, 0xFFBDBD],
            [0xFFD600, 0xE68C00, 0x844300, 0xFFFFDE],
            1f,
            3),
    };

    /// <summary>
    /// Unpacks 0xRRGGBB one byte per channel; for example 0x102030 gives red 16, green 32, blue 48.
    /// </summary>
    private static Color Hex(uint c) => SignatureArt.Rgb((int)(c >> 16), (int)((c >> 8) & 0xFF), (int)(c & 0xFF));
    private Look _look = null!;

    /// <summary>
    /// Effect sheets drawn by frame index; being static, they are shared by every instance.
    /// </summary>
    private static readonly MoveSheet Orbs = new("PRAS-Orbs");
    private static readonly MoveSheet Grass = new("PRAS-Grass");
    private static readonly MoveSheet Glitter = new("PRAS-HealingWish");
    private static readonly MoveSheet Strike = new("PRAS-Strike");
    private static readonly Color Pale = SignatureArt.Rgb(255, 250, 196);
    private static readonly Color Sunlight = SignatureArt.Rgb(255, 238, 150);
    /// <summary>
    /// Fire is when the beam goes off and the wind starts. Fade is when the beam's charge starts
    /// easing down, reaching zero 0.30 later.
    /// </summary>
    private const float Fire = 1.4f;
    private const float Fade = 2.55f;
    /// <summary>
    /// Stage layout in pixels, measured from _o2: horizon line, meadow top, and the racer's foot
    /// line.
    /// </summary>
    private const int Horizon = 92;
    private const int Meadow = 104;
    private const int Feet = 126;
    private const int RacerX = 84;

    private const int Leaf = 8;
    private const int Leaves = 9;
    private const int Sparkle = 7;
    private const int Burst = 0;
    /// <summary>
    /// _plant holds only the plant's pixels and is drawn over the racer for glows and layering.
    /// _rim and _body are the beam's outer and inner colours.
    /// </summary>
    private BattleSprite _plant = null!;
    private Color _rim;
    private Color _body;

    private ImageTexture _back1 = null!;
    private ImageTexture _sky = null!;
    private ImageTexture _clouds = null!;
    private Vector2I _o2;
    private Vector2I _cells1;
    private int _width;
    private int _crane;
    /// <summary>
    /// One plant box per sprite frame, null where Find matched none; Plant falls back across these.
    /// </summary>
    private Rect2?[] _plants = [];
    private Vector2 _at1;

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(22, 78, 26);

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0, "DUN_Sunny_Day", 0.8f),
        CutawayCue.Sound(0.4f, "DUN_Synthesis", 0.6f),
        CutawayCue.Sound(1.07f, "DUN_Growth", 0.6f),
        CutawayCue.Sound(1.38f, "DUN_Hyper_Beam", 0.9f),
        CutawayCue.Cry(1.42f, 0.9f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
        CutawayCue.Sound(Fade, "DUN_Absorb", 0.4f),
        CutawayCue.Sound(2.9f, "DUN_Vacuum_Cut", 0.7f),
    ];

    /// <summary>The plant's box for a frame: the nearest earlier frame that has one, else the sprite's top-left part.</summary>
    private Rect2 Plant(int frame)
    {
        // Walks backwards from frame with wraparound. With 4 boxes and frame 0, back 1 checks
        // PosMod(-1, 4) = 3, so a frame without a box borrows the nearest earlier one, even from
        // the end of the cycle.
        for (var back = 0; back < _plants.Length; back++)
        {
            if (_plants[Mathf.PosMod(frame - back, _plants.Length)] is { } found)
                return found;
        }
        // Reached when no frame has a box or _plants is empty: the top-left corner of the frame's
        // bounds, half as wide and a third as tall, stands in as the plant box.
        var bounds = Sprite.Bounds(frame);
        return new Rect2(bounds.Position, new Vector2(bounds.Size.X / 2, bounds.Size.Y / 3));
    }

    /// <summary>
    /// The species' look, its plant cut out of the sprite with a box per frame, and the beam's rim and
    /// body in the plant's two middle tones, the darker outside.
    /// </summary>
    protected override bool Load()
    {
        // Returns before any field is set, so nothing else may run after a false result.
        if (!Looks.TryGetValue(Species, out var look)) return false;
        _look = look;
        var plant = Shiny ? look.ShinyPlant : look.Plant;
        // The chosen palette becomes a set of exact colour keys for picking the plant pixels out
        // of the sprite.
        var keys = new HashSet<uint>(plant);
        _plant = Sprite.Only(keys);
        _plants = Sprite.Find(keys, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y), true);
        // After sorting, index 1 is the darker middle tone and index 2 the lighter one. The
        // darkest and lightest entries are not used for the beam.
        var tones = plant.Select(Hex).OrderBy(c => c.Luminance).ToArray();
        _rim = tones[1];
        _body = tones[2];
        return true;
    }

    /// <summary>A length in close-view cells, scaled by the racer's texel size.</summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8 / _look.Texel);

    /// <summary>
    /// Bakes three textures 4 cells wider and taller than the screen, and sets the layout fields
    /// the paint methods read.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _cells1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        var width = _width = cells.X + 4;
        var height = cells.Y + 4;
        // _crane is how far the close view pans down. It is capped so the close backdrop, zero
        // rows tall, stays within height - 1: with _cells1.Y 60, height 104 and texel 8, it is
        // min(44, 43) = 43.
        _crane = Math.Min(Close(44), height - _cells1.Y - 1);
        // zero is the close backdrop's height and the meadow's bottom; mouth, Close(20) above it,
        // is where the sky gradient ends and the field begins.
        var zero = _cells1.Y + _crane;
        var mouth = zero - Close(20);

        var back = new SignatureArt.Bake(_cells1.X, zero);
        back.Gradient(0, mouth,
        [
            SignatureArt.Rgb(24, 76, 186),
            SignatureArt.Rgb(46, 112, 218),
            SignatureArt.Rgb(100, 168, 238),
            SignatureArt.Rgb(170, 216, 250),
        ]);
        // PaintClose recomputes this same point as its muzzle; the two must stay in step, or the
        // light shaft will not start at the sun.
        Sun(back, new Vector2I(_cells1.X / 2 + Close(12), (int)(_cells1.Y * 0.36f)),
            Close(9), Close(3));
        Hills(back, mouth - Close(5), Close(4), SignatureArt.Rgb(Feet, 184, 168), 3);
        Field(back, mouth, zero, Close(1));
        _back1 = back.Texture();

        var spot = Sprite.Bounds(0);
        // Centres the racer's frame-0 bounds at 40% of the close width and puts the bounds' bottom
        // Close(3) below zero.
        _at1 = new Vector2(
            Mathf.Floor((_cells1.X) * 0.40f - spot.GetCenter().X),
            zero + Close(3) - spot.End.Y);

        var sky = new SignatureArt.Bake(width, height);
        // The sky gradient runs 12 pixels past the horizon, under the hills drawn over it.
        var horizon = _o2.Y + Horizon;
        sky.Gradient(0, horizon + 12,
        [
            SignatureArt.Rgb(30, 92, 200),
            SignatureArt.Rgb(58, 130, 228),
            SignatureArt.Rgb(118, 184, 244),
            SignatureArt.Rgb(196, 230, 252),
        ]);
        Sun(sky, _o2 + new Vector2I(246, 26), 10, 3);
        Hills(sky, horizon, 9, SignatureArt.Rgb(122, 178, 168), 1);
        Hills(sky, horizon + 7, 6, SignatureArt.Rgb(94, 164, 104), 2);
        Field(sky, _o2.Y + Meadow, height, 1);
        _sky = sky.Texture();
        // 60 pixels wider than the backdrop because PaintStage slides the clouds left by
        // floor(t*6), about 18 pixels by t = 3. The texture is only as tall as the horizon.
        var clouds = new SignatureArt.Bake(width + 60, _o2.Y + Horizon);
        Clouds(clouds, _o2.Y);
        _clouds = clouds.Texture();
    }

    /// <summary>A round light: two rings of glow, the disc, and its white core.</summary>
    private static void Sun(SignatureArt.Bake b, Vector2I at, int r, int glare)
    {
        // Drawn outer to inner so each oval covers the middle of the one before: radii r+2*glare,
        // r+glare, r, then a white core at r-2.
        b.Oval(at.X - r - glare * 2, at.Y - r - glare * 2, at.X + r + glare * 2, at.Y + r + glare * 2,
            SignatureArt.Rgb(150, 206, 250));
        b.Oval(at.X - r - glare, at.Y - r - glare, at.X + r + glare, at.Y + r + glare,
            SignatureArt.Rgb(226, 244, 255));
        b.Oval(at.X - r, at.Y - r, at.X + r, at.Y + r, SignatureArt.Rgb(255, 252, 226));
        b.Oval(at.X - r + 2, at.Y - r + 2, at.X + r - 2, at.Y + r - 2, Colors.White);
    }

    /// <summary>
    /// A fixed seed gives the same ridge every bake. The height factor is 0.55 plus sines of
    /// amplitude 0.3 and 0.15, so the ridge sits between 0.1 and 1.0 of rise above y.
    /// </summary>
    private static void Hills(SignatureArt.Bake b, int y, int rise, Color color, int seed)
    {
        var rng = new Random(seed);
        var phase = (float)rng.NextDouble() * 2 * Mathf.Pi;
        var delay = (float)rng.NextDouble() * 2 * Mathf.Pi;
        var span = 50 + rng.Next(30);
        var dip = 23 + rng.Next(12);
        // The polygon starts and ends at the bottom corners, so the hills fill down to the
        // texture's bottom.
        var points = new List<Vector2> { new(0, b.Height) };
        for (var x = 0; x <= b.Width; x += 2)
        {
            var r = 0.55f + 0.3f * Mathf.Sin(x / (float)span + phase)
                    + 0.15f * Mathf.Sin(x / (float)dip + delay);
            points.Add(new Vector2(x, y - rise * r));
        }
        points.Add(new Vector2(b.Width, b.Height));
        b.Polygon(points, color);
    }

    /// <summary>The meadow: a green gradient, a ragged top edge, grass blades and scattered flowers.</summary>
    private static void Field(SignatureArt.Bake b, int y0, int y1, int scale)
    {
        b.Gradient(y0, y1,
        [
            SignatureArt.Rgb(124, 204, 86),
            SignatureArt.Rgb(92, 178, 70),
            SignatureArt.Rgb(66, 148, 58),
            SignatureArt.Rgb(48, 120, 50),
        ]);
        // Seed 9 repeats the same field every bake. One generator drives the edge, blades and
        // flowers in that order, so changing the draws in one loop shifts every loop after it.
        var rng = new Random(9);
        for (var x = 0; x < b.Width; x++)
        {
            // About one column in three gets a light pixel one row above y0, roughening the top
            // edge.
            if (rng.Next(3) != 0)
                continue;
            b.Put(x, y0 - 1, SignatureArt.Rgb(124, 204, 86));
        }
        // Blade count scales with area: a 320 by 20 strip at scale 1 gets 6400/14 = 457 blades.
        for (var n = 0; n < b.Width * (y1 - y0) / (14 * scale * scale); n++)
        {
            var x = rng.Next(b.Width);
            var y = y0 + 2 + rng.Next(Math.Max(1, y1 - y0 - 2));
            // The integer term 2*(y-y0)/(y1-y0) is 0 in the upper half and 1 in the lower, since y
            // stops at y1-1, so lower blades are three times as tall.
            var tall = scale * (1 + rng.Next(2)) * (1 + 2 * (y - y0) / Math.Max(1, y1 - y0));
            var color = rng.Next(3) == 0
                ? SignatureArt.Rgb(150, 220, 100)
                : SignatureArt.Rgb(52, Feet, 50);
            // The upper half of each blade steps one pixel right, giving it a bend.
            for (var k = 0; k < tall; k++)
                b.Put(x + (k > tall / 2 ? 1 : 0), y - k, color);
        }
        Color[] petals =
            [Colors.White, SignatureArt.Rgb(255, 222, 70), SignatureArt.Rgb(250, 140, 176), SignatureArt.Rgb(255, 255, 220)];
        for (var n = 0; n < b.Width * (y1 - y0) / (60 * scale * scale); n++)
        {
            var x = rng.Next(b.Width);
            var y = y0 + 3 + rng.Next(Math.Max(1, y1 - y0 - 3));
            var color = petals[rng.Next(petals.Length)];
            for (var dy = 0; dy < scale; dy++)
                for (var dx = 0; dx < scale; dx++)
                {
                    b.Put(x + dx, y + dy, color);
                    // Flowers below the top third get a second block to the right, so nearer
                    // flowers read wider.
                    if (y > y0 + (y1 - y0) / 3)
                        b.Put(x + dx + scale, y + dy, color);
                }
            // A dark green row under each flower.
            for (var k = 0; k < scale; k++)
                b.Put(x + k, y + scale, SignatureArt.Rgb(46, 112, 46));
        }
    }

    private static void Clouds(SignatureArt.Bake b, int top)
    {
        // Clouds start 10 to 39 pixels in and are spaced 70 to 139 apart. Each is a bluish base
        // with three lighter lobes on top.
        var rng = new Random(12);
        var x = 10 + rng.Next(30);
        while (x < b.Width)
        {
            var y = top + 14 + rng.Next(36);
            var r = 12 + rng.Next(10);
            b.Oval(x - r, y - 2, x + r, y + 3, SignatureArt.Rgb(206, 226, 244));
            b.Oval(x - r + 2, y - 4, x + r / 3, y + 1, Colors.White);
            b.Oval(x - r / 3, y - 7, x + r / 2, y, Colors.White);
            b.Oval(x + r / 3, y - 3, x + r - 1, y + 1, SignatureArt.Rgb(246, 250, 255));
            x += 70 + rng.Next(70);
        }
    }

    /// <summary>
    /// The pan argument (t-0.12)/0.62 runs from 0 at t = 0.12 to 1 at t = 0.74.
    /// </summary>
    public override Vector2I CloseView(float t) => new(0, Mathf.RoundToInt(_crane * SignatureArt.EaseBoth((t - 0.12f) / 0.62f)));

    /// <summary>
    /// The charge in close view. A shaft of sunlight runs from the sun down to the racer's plant, with
    /// glitter falling along it. Rings close in on the plant and the plant glows over the racer. A sparkle
    /// at the plant's tip ends the view.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        var pen = Pen(c);

        // One frame index serves both the plant box lookup and the sprite draw, so the box matches
        // the drawn frame.
        var frame = SignatureArt.Step(t, 12);
        var at = _at1;

        var spot = Plant(frame);
        var source = at + spot.GetCenter();
        // Same point as the sun in Bake's close backdrop.
        var muzzle = new Vector2(_cells1.X / 2 + Close(12), (int)(_cells1.Y * 0.36f));
        // Ramps in from t = 0.10 over 0.30, and flickers between 0.5 and 1.0 of that.
        var glow = SignatureArt.EaseOut((t - 0.10f) / 0.30f) * (0.75f + 0.25f * Mathf.Sin(t * 9));
        float neck = Close(8);
        var host = spot.Size.X / 2 + Close(4);
        // A trapezoid from the sun's width, 2*neck, to the plant's width plus a margin; the inner
        // one at half those widths is paler and more opaque.
        pen.Polygon(
        [
            muzzle + new Vector2(-neck, 0), muzzle + new Vector2(neck, 0),
            source + new Vector2(host, 0), source + new Vector2(-host, 0),
        ], Sunlight with { A = 0.22f * glow });
        pen.Polygon(
        [
            muzzle + new Vector2(-neck / 2, 0), muzzle + new Vector2(neck / 2, 0),
            source + new Vector2(host / 2, 0), source + new Vector2(-host / 2, 0),
        ], Pale with { A = 0.30f * glow });
        // Nine glitter bits start 0.08 apart from t = 0.10. Each travels for 0.55 along p*p,
        // speeding up toward the plant, and its side offset stays within 0.7 of the shaft's
        // half-width as the shaft widens.
        for (var i = 0; i < 9; i++)
        {
            var from = 0.10f + i * 0.08f;
            var p = (t - from) / 0.55f;
            if (p < 0 || p >= 1)
                continue;
            var span = (SpeedFx.Hash(i, 41) * 2 - 1) * (neck + (host - neck) * p) * 0.7f;
            var sparkle = muzzle.Lerp(source, p * p) + new Vector2(span, 0);
            Glitter.Draw(c, 7 + (SignatureArt.Step(t, 12) + i) % 5, sparkle.Floor(), 48);
        }
        Sprite.Draw(c, frame, at);
        // Three rings start 0.13 apart from t = 0.5. Each shrinks over 0.3 from 26 by 20 close
        // units to 2 pixels around the plant's centre, turning white for its second half.
        for (var n = 0; n < 3; n++)
        {
            var p = (t - 0.5f - n * 0.13f) / 0.3f;
            if (p < 0 || p >= 1)
                continue;
            pen.Ring(source.Floor(), new Vector2(Close(26), Close(20)) * (1 - p) + Vector2.One * 2,
                p < 0.5f ? Pale : Colors.White);
        }
        // From t = 0.62 the plant's brightness ramps over 0.30 to a fast flicker between 0.35 and
        // 0.75.
        var settle = Mathf.Clamp((t - 0.62f) / 0.30f, 0, 1)
                   * (0.55f + 0.20f * Mathf.Sin(t * 30));
        if (settle > 0)
            _plant.Draw(c, frame, at, new Color(1, 1, 1, Bright(settle)), cutout: true);
        // From t = 0.80 a sparkle sits 70% across the top of the plant box, switching between
        // sizes 2 and 3.
        if (t >= 0.80f)
            pen.Sparkle((at + new Vector2(spot.Position.X + spot.Size.X * 0.7f, spot.Position.Y + 1)).Floor(),
                2 + SignatureArt.Step(t - 0.80f, 12) % 2, Colors.White, Pale);
    }

    /// <summary>
    /// Shake at Fire: Jolt(2) until 1.48, then Jolt(1) until 1.56, with the second phase doubled
    /// when Species is the table's third key.
    /// </summary>
    public override Vector2I StageView(float t) => new(
        t >= Fire && t < 1.48f ? -Jolt(2)
        : t >= Fire && t < 1.56f ? -Jolt(1) * (Species == "venusaur" ? 2 : 1)
        : 0, 0);
    /// <summary>
    /// A flash for the 0.07 after Fire.
    /// </summary>
    public override float Flash(float t) => t >= Fire && t < 1.47f ? Bright(0.45f) : 0;

    /// <summary>How far the firing throws the racer back.</summary>
    private float Pushed(float t) =>
        -_look.Recoil * SignatureArt.EaseOut((t - Fire) / 0.14f);

    /// <summary>
    /// The meadow view. Orbs gather into the plant while it glows. Then the beam fires and the racer is
    /// pushed back. Grass and petals blow away, and the racer slides off to the right at the exit. Tufts
    /// and sunflowers lean in the wind while the beam is up.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_sky, Vector2.Zero);
        c.DrawTexture(_clouds, new Vector2(-Mathf.Floor(t * 6), 0));
        var pen = Pen(c);
        // Squared so the exit starts slowly. It slides the racer up to 320 pixels right and gates
        // the exit grass.
        var reveal = Mathf.Pow(Mathf.Clamp((t - ExitFrom) / 0.32f, 0, 1), 2);
        // Zero before Fire, then full until Fade, easing to zero over 0.30 after it. Beam scales
        // its radius by this value.
        var charge = t >= Fire ? 1 - SignatureArt.EaseIn((t - Fade) / 0.30f) : 0;

        var frame = SignatureArt.Step(t, 20);
        var at = (Vector2)_o2 + new Vector2(RacerX - Sprite.Size.X / 2 + Pushed(t)
                                            + Mathf.Round(reveal * 320), Feet - Sprite.Size.Y);
        var spot = Plant(frame);
        var source = at + spot.GetCenter();
        // The beam leaves from the plant box's right edge at the height of the plant's centre.
        var muzzle = new Vector2(at.X + spot.End.X, Mathf.Floor(source.Y));
        // Wind blows only from Fire to 2.85, bending the tufts and sunflowers.
        var wind = (float)(t >= Fire && t < 2.85f ? 1 : 0);

        // The far tufts are drawn before the racer so it stands in front; the near row is drawn
        // later, over it.
        Tufts(pen, t, _o2.Y + Meadow + 4, 0.5f, wind);
        // For the first table key, two dark rows start at the racer's moved centre and run right
        // over the distance it was pushed.
        if (Species == "bulbasaur" && t >= Fire)
        {
            var shift = -Pushed(t);
            for (var k = 0; k < 2; k++)
                pen.Row((int)(at.X + Sprite.Size.X / 2 - 8 + k * 12), _o2.Y + Feet - 2 + k, (int)shift,
                    SignatureArt.Rgb(70, 110, 40));
        }
        // Twelve orbs start 0.022 apart from StageFrom, only before Fire. Each eases over 0.30
        // from a point on an ellipse around the plant, 150 wide and 90 tall and raised 20, into
        // the plant's centre.
        for (var i = 0; i < 12 && t < Fire; i++)
        {
            var from = StageFrom + i * 0.022f;
            var p = SignatureArt.EaseIn((t - from) / 0.30f);
            if (t < from || p >= 1)
                continue;
            var angle = SpeedFx.Hash(i, 7) * 2 * Mathf.Pi;
            var srcBack = source + new Vector2(Mathf.Cos(angle) * 150, Mathf.Sin(angle) * 90 - 20);
            if (i % 3 == 0)
                Orbs.Draw(c, 2, srcBack.Lerp(source, p).Floor(), 48);
            else
                Orbs.Draw(c, new[] { 0, 1, 3, 5 }[i % 4], srcBack.Lerp(source, p).Floor(), 48);
        }
        // For the second key, the outline is drawn only once the clamp reaches 1, 0.30 after
        // StageFrom, and before 3.05.
        if (Species == "ivysaur" && t < 3.05f
            && Mathf.Clamp((t - StageFrom - 0.10f) / 0.20f, 0, 1) >= 1)
        {
            // Outside first, then the figure, then the plant over it -- the racer reads as wearing it.
            foreach (var o in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1) })
                _plant.Draw(c, frame, at + o);
        }
        Sprite.Draw(c, frame, at);
        if (Species == "ivysaur" && t >= 1.35f && t < 3.05f)
            _plant.Draw(c, frame, at);

        // Before Fire the glow ramps in over 0.3 and flickers between 0.20 and 0.70; after Fire it
        // falls from 0.6 to zero over 0.5.
        var glow = t < Fire ? Mathf.Clamp((t - StageFrom) / 0.3f, 0, 1)
                              * (0.45f + 0.25f * Mathf.Sin(t * 40))
                     : 0.6f * (1 - Mathf.Clamp((t - Fire) / 0.5f, 0, 1));
        if (glow > 0)
            _plant.Draw(c, frame, at, new Color(1, 1, 1, Bright(glow)), cutout: true);
        // The whole racer is brightened for the 0.05 after Fire.
        if (t >= Fire && t < 1.45f)
            Sprite.Draw(c, frame, at, new Color(1, 1, 1, Bright(0.5f)), cutout: true);

        if (charge > 0)
            Beam(c, pen, muzzle, t, charge);
        // Petals blown off Venusaur's flower by the shot.
        if (Species == "venusaur" && t >= Fire)
            for (var n = 0; n < 10; n++)
            {
                // Ten petals leave 0.06 apart and each lives 1.3. The y term -30a+26a² makes it
                // rise and then fall back to its starting height near age 1.15, while x drifts
                // right at 60 to 110 pixels per time unit.
                var age = t - Fire - n * 0.06f;
                if (age < 0 || age > 1.3f)
                    continue;
                var center = source + new Vector2(
                    (SpeedFx.Hash(n, 5) * 2 - 1) * spot.Size.X * 0.5f + age * (60 + 50 * SpeedFx.Hash(n, 6)),
                    -6 - 30 * age + 26 * age * age);
                Petal(pen, center, SignatureArt.Step(t, 12) + n, n % 3 == 0 ? _rim : _body);
            }
        for (var n = 0; n < 14 && t >= Fire; n++)
        {
            // Fourteen bits leave 0.05 apart and live 1.1 each. They start spread over 200 pixels
            // ahead of the muzzle and 22 rows of the meadow, then blow right and upward.
            var age = t - Fire - n * 0.05f;
            if (age < 0 || age > 1.1f)
                continue;
            var center = new Vector2(
                muzzle.X + 10 + SpeedFx.Hash(n, 1) * 200,
                _o2.Y + Meadow + 4 + SpeedFx.Hash(n, 2) * 22)
                         + new Vector2(age * (180 + 120 * SpeedFx.Hash(n, 3)), -age * (40 + 30 * SpeedFx.Hash(n, 4)));
            Grass.Draw(c, 8 + (SignatureArt.Step(t, 12) + n) % 9, center.Floor(), 48);
        }
        // Six bits trail behind the racer as it slides out, drifting left and up from 30% of its
        // width.
        for (var n = 0; n < 6 && reveal > 0; n++)
        {
            var age = t - ExitFrom - n * 0.04f;
            if (age < 0)
                continue;
            var center = new Vector2(at.X + Sprite.Size.X * 0.3f - 20 - age * 40 - n * 14,
                at.Y + Sprite.Size.Y * 0.6f - age * 30 + SpeedFx.Hash(n, 9) * 16);
            Grass.Draw(c, 8 + (SignatureArt.Step(t, 12) + n * 2) % 9, center.Floor(), 48);
        }
        Tufts(pen, t, _o2.Y + Feet + 14, 1, wind);
        // Sunflowers along the field, leaning in the wind while the beam is up.
        Sunflower(pen, (Vector2)_o2 + new Vector2(16, 0), 92, t, wind, 0);
        Sunflower(pen, (Vector2)_o2 + new Vector2(46, 0), 112, t, wind, 1);
        Sunflower(pen, (Vector2)_o2 + new Vector2(302, 0), 98, t, wind, 2);
    }

    /// <summary>
    /// A sunflower: a green stem with two leaves, and a gold petal star around a brown center. It sways
    /// gently and leans with the wind.
    /// </summary>
    private void Sunflower(PixelPen pen, Vector2 at, float head, float t, float wind, int seed)
    {
        // The stem runs from Layout.Y + 4 below _o2 up to the head. Wind moves the head 5 pixels
        // right and 1 down, on top of a ±1 sway phased by seed.
        var root = _o2.Y + Layout.Y + 4;
        var tip = new Vector2(at.X + Mathf.Round(Mathf.Sin(t * 2.2f + seed * 2) * 1 + wind * 5),
            _o2.Y + head + Mathf.Round(wind * 1));
        var foot = new Vector2(at.X, root);
        pen.Line(foot, tip, SignatureArt.Rgb(56, 124, 46), 2);
        pen.Line(foot + new Vector2(1, 0), tip + new Vector2(1, 0), SignatureArt.Rgb(40, 96, 40));
        for (var k = 0; k < 2; k++)
        {
            // Leaves sit 45% and 65% up the stem, the first to the left and the second to the
            // right.
            var fraction = 0.45f + k * 0.2f;
            var joint = foot.Lerp(tip, fraction).Floor();
            var side = k == 0 ? -1f : 1f;
            var sway = wind * 2;
            pen.Polygon(
            [
                joint, joint + new Vector2(side * 7, -4 + sway), joint + new Vector2(side * 12, sway),
                joint + new Vector2(side * 6, 2 + sway),
            ], k == 0 ? SignatureArt.Rgb(70, 150, 54) : SignatureArt.Rgb(84, 166, 60));
        }
        var center = tip.Floor();
        pen.Star(center, 11, 6.5f, 14, seed * 0.4f + wind * 0.2f, SignatureArt.Rgb(255, 208, 40),
            SignatureArt.Rgb(206, 132, 20));
        pen.Disc(center, 5.5f, SignatureArt.Rgb(120, 74, 30));
        pen.Disc(center, 3.5f, SignatureArt.Rgb(86, 52, 22));
        pen.Row((int)center.X - 2, (int)center.Y - 3, 3, SignatureArt.Rgb(156, Meadow, 48));
    }

    /// <summary>
    /// The beam: layered bands that run from the muzzle to past the far edge. Streaks and sparkles run
    /// along it, and a flare sits at the muzzle.
    /// </summary>
    private void Beam(CanvasItem c, PixelPen pen, Vector2 muzzle, float t, float on)
    {
        var width = _look.Size;

        // reach rises from 0 to 1 over 0.12 after Fire, taking the tip from the muzzle to 40
        // pixels past the backdrop width.
        var reach = SignatureArt.EaseOut((t - Fire) / 0.12f);
        var churn = 1 + 0.12f * Mathf.Sin(t * 50);
        // Example: Size 0.6 at full charge with churn 1 gives r = 6. When a low charge rounds r
        // below 1, nothing is drawn, so the beam vanishes before charge reaches zero.
        var r = Mathf.Round(10 * width * churn * on);
        if (r < 1)
            return;
        var start = muzzle.X;
        var far = start + reach * (_width + 40 - start);
        var y = muzzle.Y;
        // Half-widths from widest to narrowest: halo r+3, rim r, body r-1, pale 0.68r, white
        // 0.36r. With r = 6 they are 9, 6, 5, 4 and 2, and each is drawn as a box with a round cap
        // at far.
        ValueTuple<float, Color>[] layers =
            [(r + 3, Pale with { A = 0.35f }), (r, _rim), (r - 1, _body), (Mathf.Round(r * 0.68f), Pale), (Mathf.Round(r * 0.36f), Colors.White)];
        foreach (var (width2, color) in layers)
        {
            if (width2 < 0.5f)
                continue;
            pen.Box(new Rect2(start, y - width2, far - start, 2 * width2 + 1), color);
            pen.Disc(new Vector2(far, y + 0.5f), width2 + 0.5f, color);
        }
        for (var i = 0; i < 10; i++)
        {
            var row = y + Mathf.Round((SpeedFx.Hash(i, 11) * 2 - 1) * r * 0.6f);
            var length = 8 + 14 * SpeedFx.Hash(i, 12);
            // Streaks scroll at 700 pixels per time unit and wrap every 420; any that would cross
            // the tip are skipped.
            var x = start + Mathf.PosMod(SpeedFx.Hash(i, 13) * 400 + t * 700, 420);
            if (x + length < far)
                pen.Row((int)x, (int)row, (int)length, i % 3 == 0 ? Colors.White : Pale);
        }
        for (var i = 0; i < 6; i++)
        {
            // frame1/2 seeds the hash, so sparkle positions jump every two frames. Even sparkles
            // sit above the beam's edge and odd ones below it.
            var frame1 = SignatureArt.Step(t, 12) + i * 3;
            var x = start + 20 + SpeedFx.Hash(i, frame1 / 2) * (far - start - 20);
            pen.Sparkle(new Vector2(x, y + (i % 2 == 0 ? -r - 2 : r + 2)).Floor(), 1 + (frame1 & 1), Colors.White,
                Pale);
        }
        // The muzzle flare is three discs 2 pixels apart, pulsing ±10% around r+3.
        var fire = Mathf.Round((r + 3) * (1 + 0.10f * Mathf.Sin(t * 60)));
        pen.Disc(muzzle, fire, _body);
        pen.Disc(muzzle, fire - 2, Pale);
        pen.Disc(muzzle, fire - 4, Colors.White);
        // The strike sprite shows only for the 0.2 after Fire.
        if (t < 1.6f)
            Strike.Draw(c, 0, muzzle.Floor(), 48);
    }

    private static void Petal(PixelPen pen, Vector2 at, int spin, Color color)
    {
        var i = at.Floor();
        // Switches every two spin steps between a wide shape (rows of 5, 3, 1) and a narrow one
        // (3, 1, 1), with a white centre pixel.
        var wide = spin % 4 < 2;
        pen.Row((int)i.X - (wide ? 2 : 1), (int)i.Y, wide ? 5 : 3, color);
        pen.Row((int)i.X - (wide ? 1 : 0), (int)i.Y - 1, wide ? 3 : 1, color);
        pen.Row((int)i.X, (int)i.Y + 1, 1, color);
        pen.Row((int)i.X, (int)i.Y, 1, Colors.White);
    }

    /// <summary>
    /// Small three-blade grass tufts every few cells along <paramref name="y"/>. The near row is taller and
    /// two-toned, and the far row is shorter and plain. They sway gently and lean with
    /// <paramref name="wind"/>.
    /// </summary>
    private void Tufts(PixelPen pen, float t, float y, float scale, float wind)
    {
        // One tuft per 7 pixels, jittered by up to 6 with a hash keyed on y, so the two rows
        // differ.
        var width = _width;
        var count = width / 7;
        for (var i = 0; i < count; i++)
        {
            var x = Mathf.Floor(i * 7 + SpeedFx.Hash(i, (int)y) * 6);
            // At scale 0.5 heights span 3.2 to 7.2; at scale 1 the 1.6 boost makes them 6.4 to
            // 14.4, before truncation.
            var height = (int)((4 + 5 * SpeedFx.Hash(i, 3)) * (0.6f + 0.4f * scale)
                * (scale < 1 ? 1 : 1.6f));
            // Wind adds 0.6 of the height to the lean, so taller tufts bend farther.
            var lean = Mathf.Round(Mathf.Sin(t * 2.5f + i) * 1 + wind * height * 0.6f);
            var color = scale < 1
                ? SignatureArt.Rgb(76, 160, 64)
                : i % 3 == 0 ? SignatureArt.Rgb(150, 220, 100) : SignatureArt.Rgb(54, 132, 52);
            // Outer blades lean one pixel farther outward and stop 2 pixels shorter than the
            // middle blade.
            for (var blade = -1; blade <= 1; blade++)
                pen.Line(new Vector2(x + blade * 2, y),
                    new Vector2(x + blade * 2 + lean + blade, y - height + Math.Abs(blade) * 2), color);
        }
    }

    /// <summary>The card slides in from the left and sweeps off to the right at the exit.</summary>
    public override Vector2 CardShift(float t, Vector2 screen) => new(Snap(
        -(screen.X + 50) * (1 - SignatureArt.EaseOut((t - CardFrom) / 0.16f))
        + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.25f)), 0);
}
