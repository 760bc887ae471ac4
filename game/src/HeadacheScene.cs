/*
 * Plays a two-part fairground cutaway for one of two looks: a close shot of the glowing body
 * throbbing at dusk, then a stage shot where a burst from above the racer darkens bulbs and flings
 * bystanders before the racer speeds away. Load picks the look from Looks by Species and must run
 * before Bake, because Close reads _look.Texel. Bake renders the still backdrops once into _close1
 * and _world2 and records the bulb and wire positions. PaintClose and PaintStage then redraw every
 * frame from those textures, adding animated layers on top. Throbs, Burst and BurstAt time Cues,
 * Flash, the view shakes, the bulbs and the crowd together, so moving one instant means moving the
 * others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Design;
using TorsaTec.Sim;
using static TorsaTec.Game.SignatureArt;

namespace TorsaTec.Game;

/// <summary>
/// A dream at the speed of a towel snap: the apparatus comes first (runs of
/// bulbs behind the racer, the first throbs firing before anyone sees why),
/// then us. Ferris wheel, carousel, midway.
/// </summary>
public sealed class HeadacheScene : CutawayScene
{
    /// <summary>Burst lands together: both have finished their tell by here.</summary>
    private const float Burst = 0.95f;

    // The track in world coordinates: derby and park share the x axis, the
    // lane is y=124, and our side is left of 0.
    private const int Midway = 100;          // y where the park starts
    private const int Lane = 124;            // feet y, as everywhere
    /// <summary>
    /// Source hard-codes the same 118 and 124, so changing RacerX or Lane alone moves the racer
    /// away from the point the burst leaves from.
    /// </summary>
    private const int RacerX = 118;
    /// <summary>
    /// Stage-side burst instant. Reaches adds travel time to it, and Flash and StageView key on it.
    /// Burst (0.95) times the close shot instead.
    /// </summary>
    private const float BurstAt = 1.08f;
    /// <summary>
    /// Unaimed wavefront speed. A bulb 180 px from Source is reached at 1.08 + 180/360 = 1.58 s.
    /// </summary>
    private const float Spread = 360f;       // px/s out from the hub
    /// <summary>
    /// Also the camera's full rise in Camera. PaintStage adds it when sampling _world2, which only
    /// works because BakeWorld's extra 70 rows above the frame match this value.
    /// </summary>
    private const float Tilt = 70f;          // horizon: world y of the top of the frame
    /// <summary>
    /// Radius of the live stage wheel. PaintClose also spaces the close crowd with it: Close(58)
    /// for the near pair and Close(80) for the far pair.
    /// </summary>
    private const float Wheel2 = 58f;        // the stage wheel's radius

    /// <summary>
    /// Both sheets must load: Load returns false when either Sheet is null.
    /// </summary>
    private static readonly MoveSheet Rings = new("PRAS-Supersonic");
    private static readonly MoveSheet Puzzled = new("PRAS-Amnesia");

    /// <summary>
    /// Texel sets the close-world scale in Close, and Fps drives Frame. Aimed picks the cone burst
    /// over the circle and changes many timings. Throbs are ascending times in seconds; several
    /// methods weight a throb by its position, found with Array.IndexOf, and FindLastIndex relies
    /// on the order. Glow is the set of packed colours handed to Sprite.Only to build _glow, and
    /// Glowing tints that layer.
    /// </summary>
    private sealed record Look(
        int Texel, bool Aimed, float Fps, float[] Throbs, HashSet<uint> Glow, Color Glowing);

    /// <summary>
    /// Keyed by Species; any other species makes Load return false and the scene is not used.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["psyduck"] =
            new(8, false, 14,
                new float[] { 0.18f, 0.42f, 0.6f, 0.72f, 0.8f, 0.86f, 0.9f },
                new() { 0xFFFFFFu }, Rgb(110, 200, 255)),
        ["golduck"] =
            new(7, true, 12,
                new float[] { 0.26f, 0.52f, 0.72f, 0.86f },
                new() { 0xDE1919u, 0x8C0000u, 0xF76B6Bu, 0xFFADADu }, Rgb(255, 96, 120)),
    };

    private BattleSprite _glow = null!;
    private Look _look = null!;
    private (Vector2 At, int Shape)[] _bulbs1 = Array.Empty<(Vector2, int)>();
    /// <summary>
    /// Nothing else is set up when it returns false, so Bake and the painters depend on a true
    /// result.
    /// </summary>
    protected override bool Load()
    {
        if (!Looks.TryGetValue(Species, out var look) || Rings.Sheet == null || Puzzled.Sheet == null)
            return false;
        _look = look;
        _glow = Sprite.Only(look.Glow);
        // Crowd scale for the stage, from the sprite's first-frame height. 36 px gives 1, 50 px
        // gives 1.39, and 72 px is clamped to 1.6.
        _unit = Mathf.Clamp(Sprite.Bounds(0).Size.Y / 36f, 1f, 1.6f);
        return true;
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => Rgb(30, 60, 120);

    /// <summary>
    /// Rebuilt on every read from the current look, so the order and times follow _look.
    /// </summary>
    public override CutawayCue[] Cues
    {
        get
        {
            var cues = new List<CutawayCue>
            {
                CutawayCue.Sound(0.0f, "DUN_Heal_Bell", 0.3f),  // bedtime bells
                CutawayCue.Sound(0.05f, "DUN_Confused", 0.55f),
                // Cry lands on the throb lines (it is the drum there).
                CutawayCue.Cry(_look.Aimed ? 0.36f : 0.5f, _look.Aimed ? 0.7f : 0.8f),
                CutawayCue.Sound(Burst - 0.06f, _look.Aimed
                    ? "DUN_Kinesis" : "DUN_Identify", 0.6f),
                CutawayCue.Sound(StageFrom, _look.Aimed
                    ? "DUN_Hyper_Beam" : "DUN_Focus_Blast", 0.95f),
                // The apparatus pays for it: bulb flashes and the first plinks.
                CutawayCue.Sound(1.18f, "DUN_Spark", 0.6f),
                CutawayCue.Sound(1.38f, "DUN_Spark", 0.45f),
                CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.45f),
                CutawayCue.Sound(2.87f, _look.Aimed
                    ? "DUN_Aqua_Tail" : "DUN_Speed_Up", 0.6f),
            };
            // One throb sound 0.02 s ahead of each throb. Unaimed volume climbs 0.06 per index:
            // psyduck's seven throbs run from 0.3 to 0.66. Aimed stays at 0.35.
            foreach (var t in _look.Throbs)
                cues.Add(CutawayCue.Sound(t - 0.02f, "DUN_Confusion",
                    _look.Aimed ? 0.35f : 0.3f + 0.06f * Array.IndexOf(_look.Throbs, t)));
            // The unaimed look's second beat, set against the Puzzled sheet that DrawRacer shows
            // from 2.24 s.
            if (!_look.Aimed)
            {
                cues.AddRange(new[]
                {
                    CutawayCue.Sound(2.30f, "DUN_Confused", 0.5f),
                    CutawayCue.Cry(2.42f, 0.55f),
                    CutawayCue.Sound(2.60f, "DUN_Charge", 0.3f),
                });
            }
            // Throb cues are appended after later fixed cues, so the list must be ordered by At
            // before it is returned.
            cues.Sort((a, b) => a.At.CompareTo(b.At));
            return cues.ToArray();
        }
    }

    // --- Dressing ---
    // Close-world pixels: 8/IntScale of this mode's texel.
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);
    /// <summary>
    /// Adds _c0, so it only gives screen positions after Bake has set _c0.
    /// </summary>
    private Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));

    private int Frame(float t) => Step(t, _look.Fps);

    /// <summary>
    /// _v1 is the close-world cell size. _o2, _width2 and _height2 place and size the stage. _c0 is
    /// the close-world origin that centres a 160×90 design area.
    /// </summary>
    private Vector2I _v1;
    private Vector2I _o2;
    private int _width2;
    private int _height2;
    private Vector2 _c0;
    /// <summary>
    /// _c0 must be set before BakeClose, because every two-argument Close call adds it. With _v1 =
    /// (200, 120) at texel 8, _c0 = (floor((202 − 160) / 2), floor((122 − 90) / 2)) = (21, 16).
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Close(160)) / 2f),
            Mathf.Floor((_v1.Y + 2 - Close(90)) / 2f));
        BakeClose();

        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        BakeWorld();
    }

    // And the stage: an elevated midway, material shared with the close world.
    // The wheel hub rises to the peak, the carousel crowns the foreground,
    // stalls line the track, and the ground is the park's dirt.
    #region baking
    /// <summary>Spare close-world pixels either side, room for the drift.</summary>
    private int Spare => Close(40);

    /// <summary>
    /// Bakes the texture 2·Spare wider than the view. PaintClose samples it at Spare + drift −
    /// swim, and drift (up to Close(18)) plus swim (up to Close(5)) must stay inside that margin.
    /// </summary>
    private void BakeClose()
    {
        float S(float v) => Close(v);
        Vector2 P(float x, float y) => Close(x, y);
        int width = _v1.X + 2 + 2 * Spare;   // the tracked drift's room (paint shifts)
        int height = _v1.Y + 2;

        // The origin shifted by Spare lets drawing use x down to −Spare, so the left margin is
        // addressed with negative columns.
        var b = new Pic(width, height, new Vector2I(Spare, 0));
        b.Sky((int)P(0, -10).Y, (int)P(0, Tilt).Y);

        var hub = P(26, 30);

        // The wheel's rim: radial spokes and steel.
        Wheel(b, hub, S(42), S(1), 0);

        // The peak: two angled legs under the hub.
        b.Polygon(new[] { hub, hub + new Vector2(-S(26), S(60)), hub + new Vector2(-S(22), S(60)) }, Steel);
        // Each leg is a thin triangle from the hub to the ground, four close units wide at its
        // foot.
        b.Polygon(new[] { hub, hub + new Vector2(S(22), S(60)), hub + new Vector2(S(26), S(60)) }, Steel);

        // The carousel: red and cream stripes on a dark booth.
        Carousel(b, P(136, 18), S(34), S(22));

        // Stalls below the track, seen across it.
        Stalls(b, (int)P(-30, 0).X, width - Spare,
            (int)P(0, 52).Y, S(28), S(1), 5);

        // Ground, dithered dark soil.
        for (int y = (int)P(0, Tilt).Y; y < height; y++)
            for (int x = -Spare; x < width - Spare; x++)
                b.Put(x, y, Pic.Dither(x, y, 0.3f) ? EarthDark : Earth);

        // Taken before the bulbs are listed, because bulbs blink and are drawn live over this
        // texture each frame.
        _close1 = b.B.Texture();

        // Bulbs: twenty round the wheel's rim, then a sagging string across.
        var list = new List<(Vector2 At, int Shape)>();
        // The second value is each bulb's chase index: PaintClose blinks by (index + step) % 3.
        // Rim bulbs take 0–19 and string bulbs take 30–56.
        for (int i = 0; i < 20; i++)
            list.Add((hub + Vector2.FromAngle(i * Mathf.Tau / 20) * S(42), i));
        var at = P(-20, 10);
        var to = P(180, 6);
        for (int i = 0; i <= 26; i++)
        {
            float k = i / 26f;
            // A parabolic sag, 4k(1−k), peaks at the middle: at k = 0.5 the string hangs S(16)
            // below the straight line between its ends.
            list.Add((at.Lerp(to, k) + new Vector2(0, S(16) * 4 * k * (1 - k)), 30 + i));
        }
        _bulbs1 = list.ToArray();
    }

    /// <summary>
    /// A close-world Ferris wheel: radial spokes from the hub plus the rim's
    /// own arc. <paramref name="unit"/> scales the line width with IntScale;
    /// <paramref name="turn"/> is the rotation phase.
    /// </summary>
    private static void Wheel(Pic p, Vector2 hub, float r, float unit, float turn)
    {
        // At least one pixel thick. The rim is drawn width + 1 rings deep, stepping inward one
        // pixel at a time.
        int width = Math.Max(1, (int)unit);
        for (int i = 0; i < 16; i++)
        {
            var angle = turn + i * Mathf.Tau / 16;
            var near = Vector2.FromAngle(angle) * r;
            p.Line(hub, hub + near, Steel);
        }
        // The rim's own arc, lit on the sky side.
        for (int w = 0; w < width + 1; w++)
            for (int i = 0; i < 160; i++)
            {
                var angle = i * Mathf.Tau / 160;
                var arc = Vector2.FromAngle(angle) * (r - w);
                p.Put((int)(hub.X + arc.X), (int)(hub.Y + arc.Y),
                    arc.X < 0 ? SteelLit : Steel);   // sky-side light
            }
        for (int i = 0; i < 8; i++)
        {
            var gondola = hub + Vector2.FromAngle(turn + i * Mathf.Tau / 8 + 0.2f) * r;
            p.Rect(gondola.X - 3 * unit, gondola.Y + unit,
                gondola.X + 3 * unit, gondola.Y + 5 * unit, Gondola);
            p.Rect(gondola.X - 3 * unit, gondola.Y + 4 * unit,
                gondola.X + 3 * unit, gondola.Y + 5 * unit, GondolaDark);
        }
        // Gondolas sit 0.2 rad off the spokes and hang below the rim. The hub disc is drawn last
        // so it covers the spoke ends.
        p.Oval(hub.X - 2 * unit, hub.Y - 2 * unit, hub.X + 2 * unit, hub.Y + 2 * unit, SteelLit);
    }

    /// <summary>
    /// The roof is a triangle whose apex is at point and whose half-width grows linearly down to
    /// half over height rows. The awning and the booth body hang below the roof.
    /// </summary>
    private static void Carousel(Pic p, Vector2 point, float half, float height)
    {
        for (int y = (int)point.Y; y < (int)(point.Y + height); y++)
        {
            var t = (y - point.Y) / height;
            var half_ = half * t;
            for (int x = (int)(point.X - half_); x <= (int)(point.X + half_); x++)
            {
                // Max(1, …) keeps the apex row, where half_ is 0, from dividing by zero. chord
                // runs from −1 to 1, giving eight alternating stripe bands.
                var chord = (x - point.X) / Mathf.Max(1, half_);
                var colour = (int)Mathf.Floor((chord + 1) * 4) % 2 == 0 ? StripeA : StripeB;
                // The right quarter is pulled 35% toward Booth to shade the cone.
                if (chord > 0.5f) colour = Mix(colour, Booth, 0.35f);
                p.Put(x, y, colour);
            }
        }
        var top = point.Y + height;
        for (int x = (int)(point.X - half); x <= (int)(point.X + half); x++)
        {
            // Scallop depth swings between 2 and 4 pixels, plus 15% of height, for a fringe below
            // the roof.
            var awning = (int)(2 + 2 * Mathf.Abs(Mathf.Sin(
                (x - point.X) / half * 8 * Mathf.Pi / 2)));
            for (int dy = 0; dy < awning + (int)(height * 0.15f); dy++)
                p.Put(x, (int)top + dy,
                    (int)((x - point.X) / (half / 4)) % 2 == 0 ? StripeC : StripeB);
        }
        // The lit booth interior starts 4 px under the awning and stops at 90% of height, dithered
        // half and half.
        for (int y = (int)top + (int)(height * 0.15f) + 4; y < (int)(top + height * 0.9f); y++)
            for (int x = (int)(point.X - half * 0.9f); x <= (int)(point.X + half * 0.9f); x++)
                p.Put(x, y, Pic.Dither(x, y, 0.5f)
                    ? BoothLit : Mix(BoothLit, Booth, 0.5f));
        p.Line(point, point - new Vector2(0, height * 0.35f), Wire);   // pole
        p.Polygon(new[] { point - new Vector2(0, height * 0.35f),
                          point - new Vector2(-height * 0.25f, height * 0.28f),
                          point - new Vector2(0, height * 0.22f) }, StripeA);
    }

    /// <summary>
    /// A fixed seed keeps the layout identical on every bake. Each stall draws one canopy colour,
    /// then one colour per good, so changing the goods' spacing recolours every later stall.
    /// </summary>
    private static void Stalls(Pic p, int x0, int x1, int counter, float width, float unit, int seed)
    {
        var rng = new Random(seed);
        int lit = Math.Max(1, (int)unit);
        for (float x = x0; x < x1; x += width)
        {
            // The stall rises 0.62 × width above the counter line, and its canopy sits above that
            // top.
            var top = counter - width * 0.62f;
            var colour = rng.Next(3) switch { 0 => StripeA, 1 => StripeC, _ => Rgb(76, 160, 110) };
            p.Rect(x, top, x + width, counter, Booth);
            p.Rect(x + 2 * lit, top + width * 0.18f, x + width - 2 * lit, counter - lit, BoothLit);
            for (var dx = x + 4 * lit; dx < x + width - 4 * lit; dx += 4 * lit)
                p.Rect(dx, top + width * 0.24f, dx + 2 * lit, top + width * 0.24f + 2 * lit,
                    rng.Next(4) switch
                    {
                        0 => StripeA, 1 => StripeC, 2 => Rgb(250, 230, 110), _ => Rgb(130, 220, 150),
                    });
            // The striped canopy, scalloped.
            for (var sy = top - width * 0.18f; sy < top + width * 0.06f; sy++)
                for (var sx = x - lit; sx < x + width + lit; sx++)
                {
                    // Stripes are 3·lit wide. The sine dips the canopy's lower edge by up to
                    // 2·lit, once per stripe pair.
                    var stripe_lit = (int)((sx - x) / (3 * lit)) % 2 == 0;
                    var edge = top + width * 0.06f -
                        Mathf.Abs(Mathf.Sin((sx - x) / (3 * lit) * Mathf.Pi)) * 2 * lit;
                    if (sy < edge) p.Put((int)sx, (int)sy, stripe_lit ? colour : StripeB);
                }
            p.Rect(x, top, x + lit, counter + 4 * lit, Wire);      // the divider poles
            p.Rect(x, counter, x + width, counter + 4 * lit, Mix(colour, Booth, 0.5f));
        }
    }

    /// <summary>
    /// The texture's origin is (o.X, o.Y + 70): the 70 extra rows above the frame give the camera
    /// room to rise by Tilt. All 280 spare columns lie to the right, so PaintStage, sampling from
    /// cam.X, has room for that much rightward skim.
    /// </summary>
    private void BakeWorld()
    {
        var o = _o2;
        // Rendered wider and deeper than the frame, so the camera's travel
        // never shows the edge.
        const int margin_x = 140;
        var width = _width2 + 2 * margin_x;
        var height = _height2 + 70 + 4;
        var b = new Pic(width, height, new Vector2I(o.X, o.Y + 70));
        // Sky down to world y 94, so the stalls and ground cover its lower edge.
        b.Sky(-o.Y - 70, 94);

        // The peak: a striped spire, its base just under the track line.
        var tip = 76f;
        var tipTop = -30f;
        b.Polygon(new[]
        {
            new Vector2(tip - 5, tipTop),
            new Vector2(tip + 5, tipTop),
            new Vector2(tip + 9, 80),
            new Vector2(tip - 9, 80),
        }, Canvas);
        // Slanted red bands every 8 px down the spire, each 5 px lower on its right end.
        for (float py = tipTop + 4; py < 78f; py += 8)
            b.Polygon(new[]
            {
                new Vector2(tip - 12, py),
                new Vector2(tip + 12, py + 5),
                new Vector2(tip + 12, py + 8),
                new Vector2(tip - 12, py + 3),
            }, StripeA);
        b.Polygon(new[] { new Vector2(tip - 7, tipTop), new Vector2(tip, tipTop - 12),
                          new Vector2(tip + 7, tipTop) }, StripeA);
        Carousel(b, new Vector2(150, 34), 30, 20);
        b.Polygon(new[] { Hub2, Hub2 + new Vector2(-34, 84 - Hub2.Y),
            Hub2 + new Vector2(-29, 84 - Hub2.Y) }, Steel);
        b.Polygon(new[] { Hub2, Hub2 + new Vector2(29, 84 - Hub2.Y),
            Hub2 + new Vector2(34, 84 - Hub2.Y) }, Steel);
        // Seed 9 gives the stage its own stall pattern, separate from the close world's seed 5.
        Stalls(b, -o.X - 10, width - o.X, 96, 40, 1, 9);

        // Ground: dirt below the track line, roots as the dither thins.
        for (int y = Midway; y < height - o.Y - 70; y++)
            for (int x = -o.X; x < width - o.X; x++)   // local columns
            {
                // Vertical root streaks with a 40 px period. They fade to nothing over the first
                // 30 rows below Midway, and past 50 rows the base colour darkens.
                var roots = Mathf.Abs(Mathf.Sin((x + 20) * Mathf.Pi / 40)) *
                            Mathf.Clamp(1 - (y - Midway) / 30f, 0, 1);
                var colour = y - Midway > 50 ? EarthDark : Earth;
                if (Pic.Dither((int)x, (int)y, roots * 0.8f)) colour = EarthLit;
                if (SpeedFx.Hash((int)x * 7, (int)y * 3) > 0.96f) colour = Mix(colour, EarthLit, 0.6f);
                b.Put((int)x, (int)y, colour);
            }
        _world2 = b.B.Texture();

        // The wires: a run along the horizon, then spire to carousel crown,
        // carousel to the wheel hub, hub out to the right, and in from the left.
        var wires = new List<(Vector2 A, Vector2 B, float Sag)>();
        // The horizon run starts 10 px left of the texture and continues in 80 px spans to its
        // right end.
        for (float x = -o.X - 10; x < width - o.X; x += 80)
            wires.Add((new Vector2(x, Tilt), new Vector2(x + 80, Tilt), 7));
        wires.Add((new Vector2(tip, -42), new Vector2(150, 30), 12));
        wires.Add((new Vector2(150, 30), Hub2, 14));
        wires.Add((Hub2, new Vector2(380, Tilt), 16));
        wires.Add((new Vector2(-60, -10), new Vector2(tip, -42), 14));
        _wires2 = wires.ToArray();
        List<(Vector2 At, int Shape)> list = new();
        foreach (var (a, b_, sag) in _wires2)
        {
            // Bulbs are spaced about 6 px along each wire, skipping both ends. An 80 px span gives
            // n = 13 and so 12 bulbs; a wire under 12 px long gets none.
            int n = (int)((b_ - a).Length() / 6);
            // The second value is a running index across all wires, which Lit uses for the chase
            // and the flicker hash.
            for (int i = 1; i < n; i++) list.Add((Sag(a, b_, sag, (float)i / n), list.Count));
        }
        _bulbs2 = list.ToArray();
    }

    /// <summary>
    /// A parabola that is zero at both ends and sag at the middle: sag 14 at k = 0.5 hangs 14 px
    /// below the chord.
    /// </summary>
    private static Vector2 Sag(Vector2 a, Vector2 b, float sag, float k)
        => a.Lerp(b, k) + new Vector2(0, sag * 4 * k * (1 - k));
    #endregion

    // --- Frames ---
    private float Throb(float t)
    {
        float h = 0;
        foreach (var s in _look.Throbs)
            if (t >= s) h = Mathf.Max(h, Mathf.Exp(-(t - s) * 9) *
                (0.5f + 0.5f * Array.IndexOf(_look.Throbs, s) / _look.Throbs.Length));
        return _look.Aimed ? h * 0.6f : h;
    }

    /// <summary>
    /// A per-row sideways wobble, rounded to whole pixels. Its amplitude is the throb strength
    /// times Close(5), and it travels down the rows as t grows.
    /// </summary>
    private float Swim(float y, float t) => Mathf.Round(
        Throb(t) * Close(5) * Mathf.Sin(y * 0.35f / Close(1) + t * 30));

    /// <summary>
    /// Subtracted from the sample x and from every overlay, so the backdrop, bulbs and crowd slide
    /// together. The far crowd pair moves 1.6× and the near pair 1.3× for depth.
    /// </summary>
    private float Drift(float t) => Mathf.Round(Close(18) *
        (1 - EaseBoth((t - CloseFrom) / 0.5f)));

    /// <summary>
    /// The y component is always 1. The x component alternates sign with Step(t, 30) while the
    /// throb exceeds 0.35, and otherwise gives one 0.08 s hitch at Burst.
    /// </summary>
    public override Vector2I CloseView(float t) =>
        // Throbs shake the view; the burst gives one harder hitch.
        Throb(t) > 0.35f ? new(Jolt(Step(t, 30) % 2 == 0 ? 1 : -1), 1)
            : t >= Burst && t < Burst + 0.08f ? new(Jolt(2), 1) : new(0, 1);

    public override void PaintClose(CanvasItem c, float t)
    {
        var pen = Pen(c);
        var drift = Drift(t);
        int width = _v1.X + 2;

        // Drawn one row at a time so each row can take its own swim offset.
        for (int y = 0; y < _v1.Y + 2; y++)
        {
            var s = Swim(y, t);
            c.DrawTextureRectRegion(_close1!, new Rect2(0, y, width, 1),
                new Rect2(Spare + drift - s, y, width, 1));
        }

        // Bulbs: a running chase, blinking out in spots on a strong throb.
        float h = Throb(t);
        foreach (var (at0, i) in _bulbs1)
        {
            var at = at0 + new Vector2(-drift + Swim(at0.Y, t), 0);
            // Two in three bulbs are lit in a rotating pattern. Above 0.3 throb strength a bulb
            // also needs its hash to reach h, so stronger throbs blank more of them.
            bool on = (i + Step(t, 10)) % 3 != 0 && (h <= 0.3f || SpeedFx.Hash(i, Step(t, 30)) >= h);
            BulbAt(pen, at.Floor(), on, Math.Max(1, Close(1)));
        }

        // The crowd at the rails: two each side, the far pair smaller.
        var spot = Close(80, 88);
        var bounds = Sprite.Bounds(0);
        // Indices 0–1 stand left and 2–3 right, with odd indices far: smaller by 0.15 and set 22
        // units wider. Shapes run 1, 2, 3, 0 across the four.
        for (int i = 0; i < 4; i++)
        {
            float side = i < 2 ? -1 : 1;
            float far = i % 2;
            var at = spot + new Vector2(
                side * Close(Wheel2 + far * 22f) - drift * (1.3f + far * 0.3f) + Swim(spot.Y - 20f, t),
                -Close(13f - far * 3f) - Mathf.Round(Mathf.Abs(Mathf.Sin(t * 7f + i)) * Close(2f)));
            Body(pen, at, (i + 1) % 4, Close(1f) * (0.95f - far * 0.15f), 0, false);
        }

        // The body thrashes with the throbs.
        var frame = Frame(t);
        // Places the first frame's bounds so that its horizontal centre lands on spot.X and its
        // bottom on spot.Y. The head point is 30% down from the bounds' top.
        var feet = new Vector2(Mathf.Floor(spot.X - bounds.GetCenter().X), spot.Y - bounds.End.Y);
        var head = feet + new Vector2(bounds.GetCenter().X, bounds.Position.Y + bounds.Size.Y * 0.3f);
        var tilt = (_look.Aimed ? 0.03f : 0.09f) * h * Mathf.Sin(t * 24);

        Sprite.DrawTurned(c, frame, feet, Colors.White, tilt, spot, false);
        if (h > 0.05f)
        {
            // A faint pressure-flush over the body on the pulse.
            var flush = Psychic; flush.A = Bright(0.45f * h);
            Sprite.DrawTurned(c, frame, feet, flush, tilt, spot, true);
        }

        // The rings ring on each throb.
        foreach (var s in _look.Throbs)
        {
            var age = t - s;
            // Each throb plays the ring sheet for 0.3 s, counting frames down from 5 every 0.05 s.
            // At age 0.12 that is frame 3 at alpha 0.6.
            if (age is >= 0 and <= 0.3f)
                Rings.Draw(c, 5 - Math.Min(5, (int)(age / 0.05f)), head.Floor(),
                    48, false, 0, 96, Colors.White with { A = 1 - age / 0.3f });
        }
        // For the aimed look the glow builds with each throb passed: after two of golduck's four
        // it is 0.25 + 0.75·2/4 = 0.625, scaled by 0.6 + 0.4h. From 0.83 s both looks glow fully.
        var ring = _look.Aimed
            ? Mathf.Clamp(0.25f + 0.75f * (Array.FindLastIndex(_look.Throbs, x => x <= t) + 1) / _look.Throbs.Length, 0, 1) *
              (0.6f + 0.4f * h)
            : 0f;
        if (t > 0.83f) ring = 1;
        if (ring > 0)
        {
            _glow.DrawTurned(c, frame, feet, _look.Glowing with { A = Bright(ring) }, tilt, spot, true);
            // The body's eyes sparkle once the burst is close.
            if (t > 0.83f)
            {
                // Picks one glow region from the top two-thirds of the sprite by frame index. A
                // null entry skips the sparkle for that frame.
                var rects = Sprite.Find(_look.Glow, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y * 2 / 3), false);
                var r = rects[Mathf.PosMod(frame, rects.Length)];
                if (r.HasValue)
                {
                    var rect = r.Value;
                    pen.Sparkle((feet + rect.GetCenter()).Floor(), Close(4) + Step(t, 20) % 2,
                        Colors.White, _look.Glowing, Psychic);
                }
            }
        }

        // The burst ring spreads out from the head.
        var flash = t - Burst;
        // Grows Close(260) wide and Close(180) high per second, and its alpha reaches zero 0.1 s
        // after Burst.
        if (flash > 0)
            pen.Ring(head.Floor(),
                new Vector2(Close(20) + Close(260) * flash, Close(14) + Close(180) * flash),
                Psychic with { A = 1 - flash / 0.1f }, Math.Max(1, Close(3)), 0);
    }

    /// <summary>
    /// An off bulb is a single dark unit. A lit one is a three-unit plus of glow behind a one-unit
    /// core.
    /// </summary>
    private static void BulbAt(PixelPen pen, Vector2 at, bool on, int unit)
    {
        if (!on) { pen.Box(new Rect2(at, new(unit, unit)), BulbOff); return; }
        pen.Box(new Rect2(at - new Vector2(unit, 0), new(unit * 3, unit)), BulbGlow with { A = 0.6f });
        pen.Box(new Rect2(at - new Vector2(0, unit), new(unit, unit * 3)), BulbGlow with { A = 0.6f });
        pen.Box(new Rect2(at, new(unit, unit)), Bulb);
    }

    /// <summary>
    /// One bystander figure: `quarter` quarter-turns about `mid`, scaled by
    /// `unit`. Shapes 0..3 are seal, bird, cat and bear, drawn as a rim,
    /// an offset shade and a dark body.
    /// </summary>
    private static void Body(PixelPen pen, Vector2 mid, int shape, float unit, int quarter, bool thrown)
    {
        var c = pen.Canvas;
        // Rotates the canvas about mid and then draws at the origin. The reset afterwards restores
        // identity, not any transform that was set before.
        if (quarter != 0) c.DrawSetTransform(mid.Floor(), quarter * Mathf.Pi / 2, Vector2.One);
        var at = quarter != 0 ? Vector2.Zero : mid;
        var fur = thrown ? Psychic : ShapeRim;
        // The rim goes up a unit and the shade left a unit, and the dark body is drawn last over
        // both, so only their edges show. A thrown figure swaps both colours for psychic ones.
        foreach (var part in new[]
        {
            (At: new Vector2(0, -unit), Colour: fur),
            (At: new Vector2(-unit, 0), Colour: thrown ? PsychicPink : Rgb(120, 90, 150)),
            (At: Vector2.Zero, Colour: Shape),
        })
            Figure(pen, at + part.At, shape, unit, part.Colour);
        if (quarter != 0) c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    private static void Figure(PixelPen pen, Vector2 m, int shape, float u, Color c)
    {
        Vector2 P(float x, float y) => m + new Vector2(x, y) * u;
        // Line widths scale with u but never drop below one pixel. Any shape above 2 falls to the
        // default branch.
        int W(float w) => Math.Max(1, Mathf.RoundToInt(w * u));
        switch (shape)
        {
            case 0:   // the seal: a bundle, nose up
                pen.Oval(m, new Vector2(12, 7) * u, c);
                pen.Oval(P(13, -9), new Vector2(6, 4) * u, c);
                pen.Line(P(12, -12), P(8, -20), c, W(1.5f)); pen.Line(P(15, -12), P(15, -20), c, W(1.5f));
                foreach (var wx in new float[] { -8, -3, 5, 9 }) pen.Line(P(wx, 4), P(wx, 13), c, W(2));
                break;
            case 1:   // the bird: round body, tall tail, beak
                pen.Disc(m, 10 * u, c);
                pen.Polygon(new[] { P(-7, -6), P(-9, -18), P(-2, -9) }, c);
                pen.Polygon(new[] { P(2, -9), P(6, -19), P(8, -6) }, c);
                pen.Line(P(-4, 8), P(-5, 14), c, W(3)); pen.Line(P(4, 8), P(5, 14), c, W(3));
                break;
            case 2:   // the cat: back humped, ears up, long tail looping
                pen.Oval(P(0, -2), new Vector2(10, 7) * u, c);
                pen.Disc(P(8, -12), 5 * u, c);
                pen.Polygon(new[] { P(6, -16), P(2, -24), P(9, -17) }, c);
                pen.Line(P(12, -12), P(17, -11), c, W(1.5f));
                pen.Polygon(new[] { P(-9, -4), P(-17, -10), P(-10, 1) }, c);
                pen.Line(P(-2, 4), P(-3, 13), c, W(1.5f)); pen.Line(P(3, 4), P(4, 13), c, W(1.5f));
                break;
            default:  // the bear: squat, paws down
                pen.Oval(m, new Vector2(11, 7) * u, c);
                pen.Line(P(7, -3), P(12, -18), c, W(3));
                pen.Oval(P(14, -20), new Vector2(5, 3) * u, c);
                pen.Line(P(-10, 0), P(-17, -4), c, W(2));
                foreach (var wx in new float[] { -6, 6 }) pen.Line(P(wx, 5), P(wx, 13), c, W(2.5f));
                break;
        }
    }

    // --- World view ---
    private float _unit = 1f;

    // The camera rises to the wheel and back down, then skims after the racer.
    private static Vector2 Camera(float t)
    {
        // Eases up by Tilt from 1.14 s over 0.38 s and back down from 1.86 s over 0.36 s. The
        // negative y in the return means looking up.
        float rise = Tilt * (EaseBoth((t - 1.14f) / 0.38f) - EaseBoth((t - 1.86f) / 0.36f));
        float d = t - 2.2f;
        // After 2.2 s the skim accelerates toward 170 px/s: 21 px at d = 0.25, 136 px at d = 1.
        float skim = d > 0 ? 170f * d * d / (d + 0.25f) : 0;
        return new(Mathf.Round(skim), -Mathf.Round(rise));
    }

    private Vector2 RacerAt(float t)
    {
        float d = t - 2.2f;
        // Uses the camera's skim curve, so the racer holds roughly still on screen. The aimed look
        // runs 15% faster and pulls ahead.
        float x = RacerX + (d > 0 ? 170f * d * d / (d + 0.25f) *
            (_look.Aimed ? 1.15f : 1) : 0);
        float cross = t - 2.75f;
        // After 2.75 s the racer breaks away: 0.25 s later it is an extra 20 + 31.25 = 51 px
        // ahead.
        if (cross > 0) x += 80 * cross + 500 * cross * cross;
        float bob = d > 0 ? Mathf.Abs(Mathf.Sin(t * 13)) * 2 : 0;
        return new(x, Lane - Mathf.Round(bob));
    }

    /// <summary>
    /// Where the burst leaves from: a head over the racer's feet.
    /// </summary>
    private Vector2 Source => new Vector2(118, 124) +
        new Vector2(0, -Sprite.Bounds(0).Size.Y * 0.72f);

    /// <summary>
    /// When the burst reaches a world point: a cone for the aimed look,
    /// an expanding circle otherwise; never for what the cone misses.
    /// </summary>
    private float Reaches(Vector2 at)
    {
        // Aimed bursts reach only points more than 6 px right and within 0.5 rad of horizontal.
        // Their arrival time follows horizontal distance at 504 px/s, so a point 252 px right is
        // reached at 1.58 s.
        var v = at - Source;
        if (_look.Aimed)
        {
            if (v.X < 6 || Mathf.Abs(Mathf.Atan2(v.Y, v.X)) > 0.5f)
                return float.MaxValue;
            return BurstAt + v.X / (1.5f * 336);
        }
        // Unaimed bursts reach points by straight-line distance at Spread. float.MaxValue means
        // the burst never reaches that point.
        return BurstAt + v.Length() / Spread;
    }

    public override Vector2I StageView(float t)
    {
        // The impact shakes the stage.
        float js = t - BurstAt;
        // Shakes for 0.23 s, from just before BurstAt.
        if (js is >= -0.03f and < 0.2f)
            return new(Jolt(Step(t, 30) % 2 == 0 ? 2 : -2),
                Jolt(Step(t, 30) % 3 == 0 ? 1 : -1));
        return Vector2I.Zero;
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // For the first 0.16 s after CardFrom, every third Step frame throws the card 2·screen.X
        // sideways as a glitch. Otherwise the x shift follows EaseIn from ExitFrom, and y is
        // always 0.
        float chase = t - CardFrom;
        return new(
            chase < 0.16f && Step(chase, 30) % 3 == 1 ? screen.X * 2 :
                Snap(screen.X * EaseIn((t - ExitFrom) / 0.2f)),
            0);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = Pen(c);
        var cam = Camera(t);
        var o = (Vector2)_o2;
        // Maps world positions to the frame. Painting the world texture uses the same relation,
        // with Tilt standing in for the 70 extra rows BakeWorld added on top.
        Vector2 Screen(Vector2 w) => o + w - cam;

        float since = t - BurstAt;
        // Falls linearly from 1 to 0 over the 0.4 s after BurstAt, driving a backdrop wobble of up
        // to 4 px.
        float flare = since > 0 && since < 0.4f ? 1 - since / 0.4f : 0f;

        // The backdrop, each row swimming briefly after the burst.
        for (int i = 0; i < _height2; i++)
        {
            var swim = Mathf.Round(flare * 4 * Mathf.Sin(i * 0.3f + t * 40));
            c.DrawTextureRectRegion(_world2!, new Rect2(0, i, _width2, 1),
                new Rect2(cam.X - swim, cam.Y + Tilt + i, _width2, 1));
        }
        // The wheel turns slowly; the unaimed burst gives it a spin.
        float spin = !_look.Aimed && since > 0
            ? 2.4f * EaseOut(since / 1.2f) : 0;
        float angle = t * 0.25f + spin;
        var hubAt = Screen(Hub2);
        for (int i = 0; i < 16; i++)   // spokes + rim
        {
            var a = hubAt.Floor();
            var near = hubAt + Vector2.FromAngle(angle + i * Mathf.Tau / 16) * Wheel2;
            pen.Line(a, near.Floor(), Steel, 1);
        }
        pen.Ring(hubAt.Floor(), new(Wheel2, Wheel2), Steel, 2, 0);
        pen.Ring(hubAt.Floor(), new(Wheel2 - 6, Wheel2 - 6), Steel, 1, 0);
        for (int i = 0; i < 8; i++)
        {
            var at = hubAt + Vector2.FromAngle(angle + i * Mathf.Tau / 8) * Wheel2;
            var g = at.Floor();
            pen.Box(new Rect2(g + new Vector2(-3, 1), new(7, 5)), Gondola);
            pen.Box(new Rect2(g + new Vector2(-3, 5), new(7, 1)), GondolaDark);
            pen.Line(g, g + new Vector2(0, 1), Wire, 1);
        }
        pen.Disc(hubAt.Floor(), 3, SteelLit);
        for (int i = 0; i < 24; i++)
        {
            var at = Hub2 + Vector2.FromAngle(angle + i * Mathf.Tau / 24) * Wheel2;
            // Rim bulbs take orders 100–123 (Midway + i). Their positions turn with the wheel, so
            // Reaches and Lit see where each bulb is now.
            BulbAt(pen, Screen(at).Floor(), Lit(at, Midway + i, t), 1);
        }
        foreach (var (a, b_, sag) in _wires2)
            for (int i = 0; i < 12; i++)
                pen.Line(Screen(Sag(a, b_, sag, i / 12f)).Floor(),
                    Screen(Sag(a, b_, sag, (i + 1) / 12f)).Floor(), Wire, 1);
        for (int i = 0; i < _bulbs2.Length; i++)
        {
            var (at, order) = _bulbs2[i];
            var at2 = Screen(at);
            // Off-frame bulbs are skipped, with 4 px of slack on three sides and none along the
            // bottom edge.
            if (at2.X < -4 || at2.X > _width2 + 4 || at2.Y < -4 || at2.Y > _height2)
                continue;
            BulbAt(pen, at2.Floor(), Lit(at, order, t), 1);
            // The burst's arrival, one bulb at a time.
            var age = t - Reaches(at);
            if (age is >= 0 and < 0.1f)
                pen.Sparkle(at2.Floor(), 2, Colors.White, Bulb, null);
        }

        // The crowd, and the racer among them; the thrown ones draw last.
        foreach (var (at, shape, thrown) in Crowd)
            if (!thrown) Thrown(pen, t, at, shape);
        DrawRacer(c, pen, t, Screen(RacerAt(t)));
        foreach (var (at, shape, thrown) in Crowd)
            if (thrown) Thrown(pen, t, at, shape);

        // The burst: a cone for the aimed look, rings otherwise.
        if (since is >= 0 and < 0.7f)
        {
            var source = Screen(Source).Floor();
            float radius = Spread * since;
            if (_look.Aimed)
            {
                // The cone runs 1.4× ahead of the circle radius, with edges at ±0.5 rad to match
                // Reaches. Its three wavefronts trail 14 px apart and are skipped while they would
                // sit behind the source.
                float reach = radius * 1.4f;
                float a = 1 - since / 0.7f;
                pen.Polygon(new[] { source, source + new Vector2(reach, -reach * Mathf.Tan(0.5f)),
                    source + new Vector2(reach * BurstAt, 0),
                    source + new Vector2(reach, reach * Mathf.Tan(0.5f)) }, Psychic with { A = 0.3f * a });
                pen.Line(source, source + new Vector2(reach, -reach * Mathf.Tan(0.5f)), Colors.White with { A = a }, 2);
                pen.Line(source, source + new Vector2(reach, reach * Mathf.Tan(0.5f)), Colors.White with { A = a }, 2);
                // Three wavefronts inside the cone.
                for (int k = 0; k < 3; k++)
                {
                    float r2 = radius * 1.4f - k * 14;
                    if (r2 <= 0) continue;
                    var u = source + new Vector2(r2, 0);
                    var w = new Vector2(0, r2 * Mathf.Tan(0.5f));
                    pen.Line(u - w * 0.2f, u + w * 0.2f, (k == 0 ? Colors.White : _look.Glowing) with { A = 1 - since / 0.7f }, 2);
                    pen.Line(u - w * 0.2f, source + new Vector2(r2 * 0.7f, -r2 * 0.7f * Mathf.Tan(0.5f)), Psychic with { A = 0.8f * (1 - since / 0.7f) }, 1);
                    pen.Line(u + w * 0.2f, source + new Vector2(r2 * 0.7f, r2 * 0.7f * Mathf.Tan(0.5f)), Psychic with { A = 0.8f * (1 - since / 0.7f) }, 1);
                }
            }
            else
            {
                // The rings are squashed to 0.8 vertically. Once the radius passes 20, a thinner
                // pink ring follows 16 px behind.
                pen.Ring(source, new(radius, radius * 0.8f), Psychic with { A = 1 - since / 0.7f }, 3, 0);
                if (radius > 20)
                    pen.Ring(source, new(radius - 16, (radius - 16) * 0.8f),
                        PsychicPink with { A = 0.7f * (1 - since / 0.7f) }, 1, 0);
            }
            // Three staggered plays of the ring sheet, 0.06 s apart, each lasting 0.3 s.
            for (int k = 0; k < 3; k++)
            {
                var a = since - k * 0.06f;
                if (a >= 0 && a < 0.3f)
                    Rings.Draw(c, 5 - Math.Min(5, (int)(a / 0.05f)), source,
                        48, false, 0, 96, Colors.White with { A = 1 - a / 0.3f });
            }
        }
    }

    /// <summary>
    /// Darkness takes priority: from the burst's arrival until relight the bulb is off. Bulbs
    /// outside the aimed cone flicker, and all others run the chase.
    /// </summary>
    private bool Lit(Vector2 at, int order, float t)
    {
        float reach = Reaches(at);
        // Once the burst reaches a bulb it stays dark until it relights,
        // later the farther right it stands.
        float relight = 2.5f + Mathf.Clamp((at.X + 40) / 600f, 0, 1) * 0.6f;
        if (t >= reach && t < relight)
            return false;
        if (_look.Aimed && t > BurstAt && t < 1.58f && reach == float.MaxValue)
            // Bulbs outside the cone flicker while the burst passes.
            return SpeedFx.Hash(order, Step(t, 20)) > 0.35f;
        // Otherwise the running chase: every fourth bulb dark.
        return (order + Step(t, 8)) % 4 != 0;
    }

    /// <summary>One bystander by the racer, flung away once the burst reaches it.</summary>
    private void Thrown(PixelPen pen, float t, Vector2 off, int shape)
    {
        var o = (Vector2)_o2;
        var cam = Camera(t);
        var at = new Vector2(RacerX, Lane) + off * new Vector2(_unit, 1) +
            new Vector2(0, -13 * _unit);   // its chest, roughly
        float reach = Reaches(at);
        var age = t - reach;
        int height = 0;
        bool flying = age >= 0;
        if (flying)
        {
            var dir = (at - Source).Normalized();
            // Aimed throws go right and up or down by side; an offset y of 0 counts as below.
            // Unaimed throws go outward by direction and always upward, with gravity of 260 or 156
            // px/s² pulling them back.
            var boost = _look.Aimed
                ? new Vector2(80, Mathf.Sign(off.Y + 0.1f) * 220)
                : new Vector2(dir.X * 260, -240 - Mathf.Abs(dir.X) * 60);
            at += boost * age + new Vector2(0,
                260 * age * age * (_look.Aimed && off.Y > 0 ? 1 : 0.6f));
            // Passed on as the quarter-turn count: 0–3 at 9 fps, turning the other way for figures
            // left of the source.
            height = Step(age, 9) % 4 * (dir.X < 0 ? -1 : 1);
        }
        else at += new Vector2(Mathf.Round(Mathf.Sin(t * 9 + off.X) * 1.5f),
            -Mathf.Round(Mathf.Abs(Mathf.Sin(t * 8 + off.X)) * 2));
        var p = o + at - cam;
        // Figures more than 60 px off the frame are not drawn, including ones flung far away.
        if (p.Y < -60 || p.X < -60 || p.X > _width2 + 60 || p.Y > _height2 + 60)
            return;
        // The thrown colours show for the first 0.9 s of flight.
        Body(pen, p.Floor(), shape, _unit, height, flying && age < 0.9f);
    }

    private void DrawRacer(CanvasItem c, PixelPen pen, float t, Vector2 feet)
    {
        var frame = Frame(t);
        var bounds = Sprite.Bounds(0);
        // The top-left corner that puts the first frame's bottom centre on the feet point, the
        // same placement PaintClose uses.
        var d = (feet - new Vector2(bounds.GetCenter().X, bounds.End.Y)).Floor();
        // The aimed look leans back as it speeds away.
        var back = _look.Aimed && t > 2.2f ? 0.18f * EaseBoth((t - 2.2f) / 0.2f) : 0f;
        pen.Oval((feet + new Vector2(0, 1)).Floor(), new Vector2(bounds.Size.X * 0.36f, 2),
            Rgb(30, 20, 40) with { A = 0.6f });
        Sprite.DrawTurned(c, frame, d, Colors.White, back, feet, false);
        // The glow holds until the burst, then fades over half a second.
        var age2 = t - BurstAt;
        // Full before BurstAt, then fading linearly to 0 over 0.5 s.
        float breath = age2 < 0 ? 1 : Mathf.Clamp(1 - age2 / 0.5f, 0, 1);
        if (breath > 0)
        {
            Sprite.DrawTurned(c, frame, d, Psychic with { A = Bright(0.5f * breath) }, back, feet, true);
            _glow.DrawTurned(c, frame, d, _look.Glowing with { A = Bright(breath) }, back, feet, true);
        }
        if (_look.Aimed && t > 2.2f)
            _glow.DrawTurned(c, frame, d, _look.Glowing with { A = 0.6f + 0.4f * Mathf.Sin(t * 20) },
                back, feet, true);
        if (!_look.Aimed)
        {
            var puzzle = t - 2.24f;
            // Frames step every 0.05 s and hold at 6. The sheet stays at full alpha until 0.7 s,
            // then fades out by 0.9 s.
            if (puzzle > 0 && puzzle < 0.9f)
                Puzzled.Draw(c, Math.Min(6, (int)(puzzle / 0.05f)),
                    (d + new Vector2(bounds.GetCenter().X + 4, bounds.Position.Y - 10)).Floor(),
                    48, false, 0, 96, Colors.White with { A = puzzle > 0.7f ? (0.9f - puzzle) / 0.2f : 1 });
        }
    }

    /// <summary>
    /// Windows are checked in order. The close burst from 0.93 to 1.01 s wins over any throb inside
    /// it, and the stage burst follows from 1.08 to 1.13 s. Unaimed throb index 3 gives Bright(0.06
    /// + 0.09).
    /// </summary>
    public override float Flash(float t)
    {
        // The burst's own light first, then each throb's mark.
        if (t >= 0.93f && t < 1.01f)
            return Bright(0.5f);
        foreach (var th in _look.Throbs)
            if (t >= th && t < th + 0.03f)
                return Bright(_look.Aimed ? 0.1f : 0.06f + 0.03f * Array.IndexOf(_look.Throbs, th));
        if (t >= BurstAt && t < 1.13f)
            return Bright(0.6f);
        return 0;
    }

    /// <summary>
    /// Both textures are built in Bake, which must run before either painter.
    /// </summary>
    private ImageTexture? _close1, _world2;
    private (Vector2 Rim, Vector2 Target, float Sag)[] _wires2 = Array.Empty<(Vector2, Vector2, float)>();
    private (Vector2 At, int Shape)[] _bulbs2 = Array.Empty<(Vector2, int)>();
    // The crowd: offsets from the racer, shape, and whether they draw over the racer.
    private static readonly (Vector2 At, int Shape, bool Thrown)[] Crowd =
    {
        (new(-46, -10), 0, false), (new(40, -12), 1, false),
        (new(-24, 6), 2, true), (new(30, 8), 3, true),
        (new(70, -2), 0, false),
    };

    // Dusk: indigo to rose up the backdrop.
    private static readonly Color[] Dusk =
    {
        Rgb(30, 26, 76), Rgb(56, 40, 102), Rgb(98, 58, 124),
        Rgb(160, 80, 128), Rgb(222, 114, 112), Rgb(250, 160, 100),
    };
    private static readonly Color Bulb = Rgb(255, 236, 150);
    private static readonly Color BulbGlow = Rgb(255, 196, 96);
    private static readonly Color BulbOff = Rgb(70, 58, 70);
    private static readonly Color Wire = Rgb(40, 30, 50);
    private static readonly Color Steel = Rgb(70, 60, 108), SteelLit = Rgb(130, 112, 170);
    private static readonly Color Gondola = Rgb(196, 70, 84), GondolaDark = Rgb(120, 40, 70);
    private static readonly Color StripeA = Rgb(224, 70, 76), StripeB = Rgb(246, 236, 222),
        StripeC = Rgb(70, 110, 196);
    private static readonly Color Canvas = Rgb(206, 188, 196), Booth = Rgb(64, 42, 70),
        BoothLit = Rgb(255, 196, 110), Earth = Rgb(110, 76, 86),
        EarthLit = Rgb(158, 106, 96), EarthDark = Rgb(76, 52, 70);
    private static readonly Color Shape = Rgb(22, 16, 34), ShapeRim = Rgb(255, 170, 110);
    private static readonly Color Psychic = Rgb(150, 210, 255), PsychicPink = Rgb(236, 150, 255);
    private static readonly Vector2 Hub2 = new(236, 18);

    /// <summary>
    /// A paint target with an origin offset: every drawing call adds O, so callers can use
    /// coordinates left of or above the texture's corner. Put clips anything that falls outside.
    /// </summary>
    private sealed class Pic
    {
        private static readonly int[] Bayer =
        {
            0, 8, 2, 10, 12, 4, 14, 6,
            3, 11, 1, 9, 15, 7, 13, 5,
        };
        /// <summary>
        /// Uses a 4×4 ordered threshold: k = 0.5 lights the 8 cells below 8, k ≤ 0 lights none, and
        /// k ≥ 1 lights all 16.
        /// </summary>
        public static bool Dither(int x, int y, float k) => k * 16 > Bayer[(y & 3) * 4 + (x & 3)];

        public readonly SignatureArt.Bake B;
        public readonly Vector2I O;

        public Pic(int w, int h, Vector2I o)
        {
            B = new SignatureArt.Bake(w, h);
            O = o;
        }

        public void Put(int x, int y, Color c)
        {
            x += O.X; y += O.Y;
            if (x >= 0 && y >= 0 && x < B.Width && y < B.Height) B.Put(x, y, c);
        }

        public void Rect(float x0, float y0, float x1, float y1, Color c)
        {
            // Floor and ceiling cover every pixel the rectangle touches, half-open at the far
            // edges.
            for (int y = (int)Mathf.Floor(y0); y < Mathf.Ceil(y1); y++)
                for (int x = (int)Mathf.Floor(x0); x < Mathf.Ceil(x1); x++)
                    Put(x, y, c);
        }

        public void Polygon(Vector2[] p, Color c)
            => B.Polygon(Array.ConvertAll(p, v => v + (Vector2)O), c);

        public void Oval(float x0, float y0, float x1, float y1, Color c)
            => B.Oval((int)x0 + O.X, (int)y0 + O.Y, (int)x1 + O.X, (int)y1 + O.Y, c);

        public void Line(Vector2 a, Vector2 b, Color c) => B.Line(new[] { a + (Vector2)O, b + (Vector2)O }, c);

        public void Sky(int top, int bottom)
        {
            for (int y = top; y < bottom; y++)
            {
                // Maps the rows onto the Dusk stops, then splits each gap between two stops into
                // four mixes, dithering the remainder. Halfway down, t = 2.5, so i = 2 and k = 2,
                // giving an even mix of stops 2 and 3. On the last row i is capped at 4, so the
                // result is exactly the final stop.
                var t = Mathf.Clamp((float)(y - top) / Math.Max(1, bottom - top - 1), 0, 1) * (Dusk.Length - 1);
                int i = Math.Min(Dusk.Length - 2, (int)t);
                float k = (t - i) * 4;
                int step = (int)k;
                for (int x = -O.X; x < B.Width - O.X; x++)
                    Put(x, y, Mix(Dusk[i], Dusk[i + 1], Math.Min(4, Dither(x, y, k - step) ? step + 1 : step) / 4f));
            }
        }
    }
}
