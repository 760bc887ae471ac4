/*
 * Plays a short cutaway of a bird racing over a dusk valley of hot-air balloons, as a close-up and
 * as a scrolling stage view. Load accepts only the two species this scene knows. For Spearow it
 * also splits the sprite into body and wing and finds a shoulder hinge for each frame. Bake must
 * run next: it paints the fixed backdrops and every balloon texture, and the paint methods only
 * blit these. PaintClose and PaintStage depend on t and the baked fields alone. Hover, Course, Pan
 * and Burning turn t into positions, tilts, beat rates and flare windows, so any moment can be
 * drawn without drawing the ones before it.
 */
using System;
using System.Collections.Generic;
using Godot;
using static TorsaTec.Game.SignatureArt;

namespace TorsaTec.Game;

/// <summary>
/// A dusk cutaway over a balloon festival. The sky scrolls past in layers of hot-air
/// balloons, each with its own colours, some flaring as they burn; one of them is a
/// thermal that sends heat shimmering up. Spearow strains along, flapping; Fearow glides
/// and then shoots away.
/// </summary>
public sealed class NeverLandsScene : CutawayScene
{
    /// <summary>
    /// Flare is the time in seconds from which the close-up's big balloon may burn; Flash lights
    /// the screen in the same moment.
    /// </summary>
    private const float FullSeconds = 3.4f, Flare = 0.5f;
    /// <summary>
    /// Offset of the horizon row below the stage origin _o2.Y; hills, valley, river, mist and lamps
    /// all hang off this row.
    /// </summary>
    private const int Horizon = 128;
    /// <summary>
    /// Pixels per second that the world pans past (see Pan); Course also uses it as Fearow's
    /// starting height.
    /// </summary>
    private const float Fly = 70f;
    private const int Glide = 0, Swoosh = 3;                // move frames
    /// <summary>
    /// Window in seconds in which the thermal balloon burns. Its heat shimmer lingers 0.3 s past
    /// ThermalTo.
    /// </summary>
    private const float ThermalFrom = 2.05f, ThermalTo = 2.6f;

    private static readonly MoveSheet FlySheet = new("PRAS-Fly");
    private static readonly MoveSheet TailwindSheet = new("PRAS-Tailwind");
    /// <summary>
    /// Six dusk tones from the top of the sky down to the horizon. The close backdrop uses only
    /// indices 1 to 5.
    /// </summary>
    private static readonly Color[] Dusk =
    [
        Rgb(26, 28, 74), Rgb(54, 42, 104), Rgb(110, 62, 128),
        Rgb(184, 90, 120), Rgb(236, 138, 98), Rgb(250, 190, 116),
    ];
    private static readonly Color Star = Rgb(236, 232, 255), StarDim = Rgb(150, 150, 210);
    private static readonly Color FarHill = Rgb(70, 54, 110), NearHill = Rgb(40, 34, 78), Valley = Rgb(30, 28, 62);
    private static readonly Color River = Rgb(206, 120, 128), RiverDim = Rgb(124, 82, 120), Mist = Rgb(170, 140, 190);
    private static readonly Color Lamp = Rgb(255, 214, 120), LampDim = Rgb(214, 150, 90);
    private static readonly Color Rope = Rgb(60, 44, 52), Wicker = Rgb(132, 90, 56), WickerDark = Rgb(84, 56, 40);
    private static readonly Color Mouth = Rgb(40, 30, 40), Shadowed = Rgb(46, 34, 80), Glow = Rgb(255, 236, 190);
    private static readonly Color Rival = Rgb(44, 36, 74), RivalRim = Rgb(236, 150, 120);
    private static readonly Color Sweat = Rgb(140, 200, 250), SweatLit = Rgb(236, 248, 255);
    /// <summary>
    /// Each pair holds the two alternating panel colours of a balloon; the C field of Balloons
    /// indexes this array.
    /// </summary>
    private static readonly (Color, Color)[] Schemes =
    [
        (Rgb(214, 58, 58), Rgb(246, 196, 72)),      // red and gold
        (Rgb(60, 110, 200), Rgb(236, 236, 240)),    // cool blue
        (Rgb(70, 160, 100), Rgb(240, 226, 170)),    // jade and straw
        (Rgb(130, 80, 180), Rgb(240, 140, 60)),     // plum and orange
        (Rgb(236, 110, 150), Rgb(60, 170, 170)),    // rose and teal
    ];
    /// <summary>
    /// Colour ramp handed to SignatureArt.Tongue for a burner's flame.
    /// </summary>
    private static readonly Color[] Burn =
        [Rgb(230, 90, 30), Rgb(250, 160, 40), Rgb(255, 226, 120), Colors.White];
    /// <summary>
    /// PaintStage recognises the thermal balloon only by an exact match of these coordinates, so
    /// any other Balloons entry at this spot would flare with it.
    /// </summary>
    private static readonly Vector2 Thermal = new(132, 96);
    /// <summary>x, y, size (0 far, 1 mid, 2 near), scheme, parallax.</summary>
    private static readonly (float X, float Y, int S, int C, float Para)[] Balloons =
    [
        (20, 96, 0, 2, .2f), (70, 84, 0, 4, .2f), (128, 100, 0, 0, .2f), (182, 88, 0, 1, .2f),
        (236, 98, 0, 3, .2f), (290, 86, 0, 2, .2f), (350, 96, 0, 4, .2f), (410, 90, 0, 0, .2f),
        (30, 30, 1, 1, .5f), (205, 18, 1, 0, .5f), (300, 70, 1, 4, .5f), (360, 26, 1, 3, .5f),
        (Thermal.X, Thermal.Y, 1, 2, .5f),
        (230, 118, 2, 3, 1.1f), (380, 122, 2, 1, 1.1f),
    ];
    /// <summary>
    /// Radius in pixels for each balloon size index; far balloons use 0.2 parallax and near ones
    /// 1.1, so the near layer outruns the pan.
    /// </summary>
    private static readonly int[] Radius = [6, 14, 26];
    /// <summary>
    /// Wing palette of the normal sprite. Pixels of these colours in the top-left 20x26 area count
    /// as wing.
    /// </summary>
    private static readonly uint[] SpearowWing = [0xEF524Au, 0xAD424Au, 0xFFD6CEu, 0xFFA58Cu, 0x7B2929u];
    private static readonly uint[] ShinySpearowWing = [0xFFD600u, 0xEFA500u, 0xFFFFC5u, 0xFFF773u, 0xBD6B00u];

    /// <summary>
    /// Chosen in Load; every draw method branches on it.
    /// </summary>
    private int _kind;                                    // -1 unset, 0 Spearow, 1 Fearow
    /// <summary>
    /// _v1 is the close-up size from CloseCells; _o2 is the stage origin from LayoutAt. Both are
    /// set in Bake.
    /// </summary>
    private Vector2I _v1, _o2;
    private int _width2, _height2;
    /// <summary>
    /// _sky1 and _big1/_bigLit1 serve the close-up; _sky2 serves the stage.
    /// </summary>
    private ImageTexture _sky1, _sky2, _big1, _bigLit1;
    /// <summary>
    /// Indexed [scheme, size, lit]; empty until Bake fills it.
    /// </summary>
    private ImageTexture[,,] _balloons = new ImageTexture[0, 0, 0];
    /// <summary>
    /// Set only for Spearow; Fearow is drawn from Sprite directly.
    /// </summary>
    private BattleSprite _wing, _body;
    /// <summary>
    /// One hinge point per sprite frame, relative to the frame's draw origin.
    /// </summary>
    private Vector2[] _shoulders = [];
    private Color _feather, _featherDark;

    protected override bool Load()
    {
        // Any other species returns false below, and the scene is not used.
        _kind = Species switch { "spearow" => 0, "fearow" => 1, _ => -1 };
        if (_kind < 0 || FlySheet.Sheet == null || TailwindSheet.Sheet == null) return false;
        if (_kind == 0)
        {
            // Shiny sprites use a different wing palette, so the set follows Shiny.
            HashSet<uint> colors = new(Shiny ? ShinySpearowWing : SpearowWing);
            // _wing and _body are complementary: every pixel passes exactly one of the two
            // predicates.
            _wing = Sprite.Where((i, p, c) => colors.Contains(c) && p.X < 20 && p.Y < 26);
            _body = Sprite.Where((i, p, c) => !(colors.Contains(c) && p.X < 20 && p.Y < 26));
            _shoulders = new Vector2[Sprite.Count];
            // Per frame, the bounding rectangle of wing-coloured pixels in a 20-pixel-wide strip
            // at the sprite's right edge, or null where none appear.
            Rect2?[] flapped = Sprite.Find(colors, new Rect2I(Sprite.Size.X - 20, 0, 20, 26));
            // Example: a wing rectangle at y 6 with height 10 and End.X 16 gives a hinge of (14,
            // 12); a frame with no wing falls back to (15, 19).
            for (int i = 0; i < Sprite.Count; i++)
                // The shoulder sits just inside the wing's right edge, wherever this
                // frame's source drew it.
                _shoulders[i] = flapped[i] is Rect2 w
                    ? new Vector2(w.End.X - 2, w.Position.Y + w.Size.Y * .62f).Floor()
                    : new Vector2(15, 19);
            // The feather colour comes from the wing's Commonest colour and feeds the wing trail
            // and the shed feathers.
            _feather = _wing.Commonest;
            _featherDark = Mix(_feather, Colors.Black, .35f);
        }
        return true;
    }

    public override int CloseTexel => _kind != 0 ? 5 : 10;
    public override Color NameEdge => Rgb(70, 40, 100);

    /// <summary>
    /// The first list serves Fearow and the second Spearow. Times are seconds; the last cue in each
    /// list fires at ExitFrom.
    /// </summary>
    public override CutawayCue[] Cues => _kind != 0
    ? [   CutawayCue.Sound(.02f, "DUN_Tailwind", .45f),
                         CutawayCue.Sound(.48f, "DUN_Flame_Wheel", .55f),
                         CutawayCue.Sound(.6f, "DUN_Tailwind", .4f),
                         CutawayCue.Cry(.7f, .85f), CutawayCue.Sound(1.09f, "DUN_Silver_Wind", .35f),
             CutawayCue.Sound(1.8f, "DUN_Stat_Up", .45f),
             CutawayCue.Sound(2.2f, "DUN_Ember", .4f), CutawayCue.Sound(2.3f, "DUN_Tailwind", .45f),
             CutawayCue.Sound(ExitFrom, "DUN_Aerial_Ace", .45f)]
    :   [CutawayCue.Sound(.02f, "DUN_Tailwind", .35f),
                         CutawayCue.Sound(.1f, "DUN_Fly", .5f), CutawayCue.Sound(.32f, "DUN_Fly", .5f), CutawayCue.Sound(.48f, "DUN_Flame_Wheel", .55f),
                         CutawayCue.Cry(.62f, .8f),
                         CutawayCue.Sound(.78f, "DUN_Fly", .55f),
             CutawayCue.Sound(1.09f, "DUN_Aerial_Ace", .4f),
             CutawayCue.Sound(1.5f, "DUN_Fly", .45f), CutawayCue.Sound(1.8f, "DUN_Stat_Up", .45f),
                         CutawayCue.Sound(2.15f, "DUN_Fly", .45f), CutawayCue.Sound(2.5f, "DUN_Ember", .4f),
                         CutawayCue.Sound(ExitFrom, "DUN_Fly", .55f)];

    /// <summary>
    /// Called once per cell size, before any painting; everything built here depends on cells.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The stage texture is two cells wider than the grid on each side.
        _width2 = cells.X + 4; _height2 = cells.Y + 4;

        // The close backdrop is one cell larger than _v1 on each side; PaintClose repeats the same
        // sizes.
        int w = _v1.X + 2, h = _v1.Y + 2;
        Bake b = new(w, h);
        b.Gradient(0, h, Dusk[1], Dusk[2], Dusk[3], Dusk[4], Dusk[5]);
        // Stars go only in the top 35% of the close sky.
        Stars(b, (int)(h * .35f), 3);
        // Ground starts at 92% of the height; far hills rise from it and the valley colour fills
        // below.
        int foot = (int)(h * .92f);
        Hills(b, foot, 5, 2, FarHill);
        for (int y = foot; y < h; y++) for (int x = 0; x < w; x++) b.Put(x, y, Valley);
        _sky1 = b.Texture();
        // The big balloon's radius is 30% of the close height. PaintClose passes the same h * .30f
        // so the flame lines up.
        float r = h * .30f;
        _big1 = BalloonTexture(r, Schemes[0], false);
        _bigLit1 = BalloonTexture(r, Schemes[0], true);

        int fw = _width2, fh = _height2, horizon = _o2.Y + Horizon;
        Bake f = new(fw, fh);
        // The gradient runs over all six dusk tones, down to the horizon only.
        f.Gradient(0, horizon, Dusk);
        Stars(f, _o2.Y + 60, 7);
        // A taller far ridge sits 6 pixels above the horizon, and a lower near ridge sits on it.
        Hills(f, horizon - 6, 11, 18, FarHill);
        Hills(f, horizon, 13, 10, NearHill);
        for (int y = horizon; y < fh; y++) for (int x = 0; x < fw; x++) f.Put(x, y, Valley);
        for (int y = horizon; y < fh; y++)
        {
            // d runs from 0 at the horizon toward 1 at the bottom; the Max guards a horizon at or
            // past the bottom edge.
            float d = (y - horizon) / (float)Math.Max(1, fh - horizon);
            // The centre sways sideways by a sine whose amplitude grows with d, so the river bends
            // more as it nears the viewer.
            float cx = fw * .55f + Mathf.Sin(d * 5.2f + .6f) * fw * .22f * d + (d - .2f) * 30;
            // Example: at d = .5 the half-width is 1 + 14 * .25 = 4.5 pixels.
            float radius = 1 + 14 * d * d;                // the river widens toward the viewer
            // The edge pixels and every fifth diagonal use the dim colour, which gives ripples.
            for (int x = (int)(cx - radius); x <= (int)(cx + radius); x++)
                f.Put(x, y, (x + y) % 5 == 0 || Mathf.Abs(x - cx) > radius - 1 ? RiverDim : River);
        }
        // The fixed seed puts the 70 lamps in the same places on every bake.
        System.Random rd = new(19);
        for (int i = 0; i < 70; i++)
        {
            // Raising the random value to the power 1.6 crowds lamps toward the horizon.
            int x = rd.Next(fw), y = horizon + 2 + (int)(Math.Pow(rd.NextDouble(), 1.6) * (fh - horizon - 2));
            f.Put(x, y, rd.Next(3) == 0 ? Lamp : LampDim);
        }
        _sky2 = f.Texture();

        // 5 schemes times 3 sizes times dark and lit gives 30 textures, all baked up front so
        // painting only blits.
        _balloons = new ImageTexture[Schemes.Length, 3, 2];
        for (int c = 0; c < Schemes.Length; c++)
            for (int s = 0; s < 3; s++)
                for (int lit = 0; lit < 2; lit++)
                    _balloons[c, s, lit] = BalloonTexture(Radius[s], Schemes[c], lit == 1);
    }

    private static void Stars(Bake b, int low, int seed)
    {
        System.Random s = new(seed);
        // One star for every six pixels of width; the seed fixes their layout.
        for (int i = 0; i < b.Width / 6; i++)
        {
            // The power of 1.8 pushes most stars toward the top row, thinning them near `low`.
            int x = s.Next(b.Width), y = (int)(Math.Pow(s.NextDouble(), 1.8) * low);
            b.Put(x, y, s.Next(4) == 0 ? Star : StarDim);
        }
    }

    private static void Hills(Bake b, int foot, int seed, int rise, Color color)
    {
        for (int x = 0; x < b.Width; x++)
        {
            float f = (float)x / b.Width;
            // The sine weights sum to 1, so a ridge stands between 0.1 and 1.0 times `rise` above
            // `foot`.
            float hill = rise * (.55f + .3f * Mathf.Sin(f * 7.3f + seed) + .15f * Mathf.Sin(f * 19 + seed * 2));
            // Fills straight up from foot; the caller fills below it.
            for (int y = foot - (int)hill; y < foot; y++) b.Put(x, y, color);
        }
    }

    /// <summary>Panelled silk above a mouth strip, ropes down to a wicker basket; a lit
    /// balloon glows from within.</summary>
    private static ImageTexture BalloonTexture(float r, (Color A, Color B) scheme, bool lit)
    {
        // Example: r = 6 gives a 15x20 texture and r = 14 a 31x42 one.
        int width = (int)(2 * r) + 3, height = (int)(2.75f * r) + 4;
        Bake b = new(width, height);
        // sy is the row of the envelope's widest point, r + 1 rows down; DrawBalloon rebuilds the
        // mouth row from the same numbers.
        float cx = width / 2f, sy = r + 1;
        float silkHeight = 1.35f * r;
        // Small balloons get 4 panel bands across the front and larger ones 8.
        int quarters = r < 8 ? 4 : 8;

        for (int row = (int)-r; row <= silkHeight; row++)
        {
            // Above sy the outline is a circle. Below it the half-width tapers to .36r at
            // silkHeight, matching the mouth width.
            float radius = row < 0 ? r * Mathf.Sqrt(Math.Max(0, 1 - row / r * (row / r)))
                                   : r * (1 - .64f * Mathf.Pow(row / silkHeight, 1.35f));
            for (int dx = (int)-radius; dx <= (int)radius; dx++)
            {
                // lon is the horizontal position from -1 at the left edge to 1 at the right.
                float lon = Mathf.Clamp(dx / Math.Max(1f, radius), -1f, 1f);
                // asin spreads lon over 0 to π, and each band of π/quarters switches colour, so
                // panels narrow toward the edges as on a sphere.
                Color c = (int)((Mathf.Asin(lon) + Mathf.Pi / 2) / (Mathf.Pi / quarters)) % 2 == 0 ? scheme.A : scheme.B;
                float edge = Mathf.Abs(lon);
                if (lit)
                {
                    // The glow is strongest at the centre and on lower rows, capped at .6.
                    float glow = Mathf.Clamp(.42f * (1 - edge) + .2f * Mathf.Clamp((row + r) / (r + silkHeight), 0, 1), 0, .6f);
                    // Beyond 88% of the half-width, even a lit balloon is shaded.
                    c = edge > .88f ? Mix(c, Shadowed, .25f) : Mix(c, Glow, glow);
                }
                else
                {
                    // An unlit balloon is shaded most on the right (.72) and least on the far left
                    // (.32).
                    c = Mix(c, Shadowed, lon > .45f ? .72f : lon < -.75f ? .32f : .55f);
                    // Upper far-left silk catches a dusk tone as a rim light.
                    if (lon < -.82f && row < silkHeight * .6f) c = Mix(c, Dusk[4], .45f);
                }
                b.Put((int)(cx + dx), (int)(sy + row), c);
            }
        }
        float mouth = r * .36f, junction = sy + silkHeight;
        // A dark strip across the bottom of the silk marks the burner mouth.
        for (int dx = (int)-mouth; dx <= (int)mouth; dx++) b.Put((int)(cx + dx), (int)junction, Mouth);

        float rimY = sy + 1.75f * r;
        float spread = Math.Max(1.5f, r * .26f), brimH = Math.Max(2, r * .2f);
        // Only balloons with r of 8 or more get two ropes; a small one gets a single rope pixel
        // under the mouth.
        if (r >= 8)
        {
            b.Line([new(cx - mouth, junction), new(cx - spread, rimY)], Rope);
            b.Line([new(cx + mouth, junction), new(cx + spread, rimY)], Rope);
        }
        else b.Put((int)cx, (int)junction + 1, Rope);
        // The basket's last row and every third diagonal pixel are dark, which reads as weave.
        for (int row = (int)rimY; row < rimY + brimH; row++)
            for (int dx = (int)(cx - spread); dx <= (int)(cx + spread); dx++)
                b.Put(dx, row, row >= rimY + brimH - 1 || (dx + row) % 3 == 0 ? WickerDark : Wicker);
        return b.Texture();
    }

    private static bool Burning(int i, float t)
    {
        // Each balloon index gets its own cycle length from .9 s plus .7 times a hash of i.
        float cycle = .9f + .7f * SpeedFx.Hash(i, 3);
        // A second hash offsets the phase, and the balloon burns for the first 32% of each cycle.
        return Mathf.PosMod(t + SpeedFx.Hash(i, 5) * cycle, cycle) < .32f * cycle;
    }

    private void DrawBalloon(CanvasItem c, PixelPen pen, ImageTexture dark, ImageTexture lit,
                             Vector2 at, float r, bool burning, float t, int seed)
    {
        // `at` is the top centre of the texture; dark and lit share a width because they are baked
        // with the same radius.
        Vector2 o = (at - new Vector2(dark.GetWidth() / 2f, 0)).Floor();
        c.DrawTexture(burning ? lit : dark, o);
        if (!burning || r < 8) return;                     // a flare means the big ones only
        // This repeats BalloonTexture's junction (sy = r + 1, plus 1.35r of silk); the two
        // formulas must change together.
        float junction = o.Y + r + 1 + 1.35f * r;
        Vector2 mouth = new(o.X + dark.GetWidth() / 2f, junction + r * .36f);
        // The flame's length flickers per balloon via seed.
        SignatureArt.Tongue(pen, mouth.X, mouth.Y, r * .5f * Flicker(seed, t, .25f), r * .2f, 0, .6f, Burn);
    }

    /// <summary>One bead of sweat thrown back and falling; <paramref name="back"/> is how
    /// far it drifts over its life.</summary>
    private static void SweatDrop(PixelPen pen, Vector2 at, float g, float back)
    {
        // g is the drop's life from 0 to 1; outside it nothing is drawn.
        if (g < 0 || g >= 1) return;
        // The drop rises for the first fifth of its life (y = -6g + 30g² turns at g = .2), then
        // falls to 24 pixels below the start.
        Vector2 c = (at + new Vector2(-back * g, -6 * g + 30 * g * g)).Floor();
        pen.Box(new Rect2(c, new Vector2(2, 2)), Sweat);
        pen.Dot(c, SweatLit);
    }

    /// <summary>One shed feather tumbling away: a two-pixel shaft, light over dark,
    /// wagging as it goes.</summary>
    private void Feather(PixelPen pen, Vector2 at, float t)
    {
        // The shaft swings through about ±0.6 radians at 9 radians per second of t.
        float wag = Mathf.Sin(t * 9);
        Vector2 q = at.Floor();
        // The tip sits 3 pixels from the base and 1 pixel higher.
        Vector2 tip = (q + new Vector2(3 * Mathf.Cos(wag * .6f), 3 * Mathf.Sin(wag * .6f) - 1)).Floor();
        pen.Line(q, tip, _feather);
        pen.Line(q + Vector2.Down, tip + Vector2.Down, _featherDark);
    }

    /// <summary>Fearow turns whole about his centre; Spearow's body and wing are drawn
    /// apart, the wing swung from the shoulder by <paramref name="flap"/> with a faint
    /// trail while it beats.</summary>
    private void DrawRacer(CanvasItem c, PixelPen pen, int frame, Vector2 at, float flap, float blur, float tilt)
    {
        // Maps a flap of 0 to a raised wing at .3 radians and a flap of 1 to a lowered wing at
        // -1.35.
        float Angle(float j) => Mathf.Lerp(.3f, -1.35f, j);
        if (_kind == 1)                                         // his glide: no wing to beat
        {
            // Fearow always draws frame 0 whatever `frame` says, turned about that frame's centre.
            Vector2 centre = at + Sprite.Bounds(0).GetCenter();
            Sprite.DrawTurned(c, 0, at, Colors.White, tilt, centre, false);
            return;
        }
        Rect2 bounds = Sprite.Bounds(frame);
        // The body turns about its bottom centre, so tilt rocks it on its feet.
        Vector2 foot = at + new Vector2(bounds.GetCenter().X, bounds.End.Y);
        // PosMod keeps any frame number within the shoulder table.
        Vector2 hinge = at + _shoulders[Mathf.PosMod(frame, _shoulders.Length)];
        for (int d = 2; d >= 1 && blur > 0; d--)
        {
            // Two ghost wings, d = 2 at flap - .68 and d = 1 at flap + .34, are clamped to the
            // flap range.
            float p = Mathf.Clamp(flap + d * .34f * (Mathf.PosMod(d, 2) == 0 ? -1 : 1), 0, 1);
            // Ghosts are drawn before the body so they sit under it; d = 2 is fainter, at alpha
            // .16 × blur.
            _wing.DrawTurned(c, frame, at, _feather with { A = .32f * blur / d }, Angle(p), hinge, true);
        }

        _body.DrawTurned(c, frame, at, Colors.White, tilt, foot);
        // The wing adds the body's tilt so it stays attached while the body rocks.
        _wing.DrawTurned(c, frame, at, Colors.White, Angle(flap) + tilt, hinge);
    }

    /// <summary>A rival flyer in silhouette: body, head, beak, tail and one wing, up or
    /// down by <paramref name="flap"/>.</summary>
    private static void Flyer(PixelPen pen, Vector2 mid, int flap, Color c)
    {
        // Offsets are from the flyer's middle and floored to whole pixels; the beak points toward
        // +x.
        Vector2 P(float x, float y) => (mid + new Vector2(x, y)).Floor();
        pen.Oval(mid, new Vector2(6, 2.5f), c);
        pen.Disc(P(6, -1), 2, c);
        pen.Polygon([P(8, -2), P(11, -1), P(8, 0)], c);
        pen.Polygon([P(-5, -1), P(-11, -3), P(-10, 2), P(-5, 1)], c);
        // Frame 0 draws the wing raised and any other value draws it lowered.
        pen.Polygon(flap == 0 ? [P(-3, -1), P(2, -1), P(-3, -11), P(-7, -9)]
                              : [P(-3, 1), P(2, 1), P(-2, 9), P(-6, 7)], c);
    }

    private (float Bob, float CycleRate, float Tilt) Hover(float t)
    {
        // hover eases in from t = .55 over .4 s and lifts the bird after its entrance.
        float hover = EaseOut((t - .5f - .05f) / .4f);
        if (_kind != 1)
        {
            const float f = .42f;
            // Spearow strains in .42 s cycles: strain climbs over 70% of each cycle and drops back
            // over the rest.
            float g = Mathf.PosMod(t, f) / f;
            float strain = g < .7f ? g / .7f : 1 - (g - .7f) / .3f;
            // The beat rate is 7 while straining and 12 on the recovery; tilt jitters at 13
            // radians per second.
            return (10 * strain - 8 * hover, g < .7f ? 7 : 12, .08f * Mathf.Sin(t * 13f));
        }
        else
        {
            // Fearow bobs gently and rises 14 pixels as hover completes; the value is negated
            // because screen y grows downward.
            float bob = 2 * Mathf.Sin(t * 2.2f) + 14 * hover;
            // hover * (1 - hover) * 4 peaks at 1 halfway through the ease, so the dip in tilt
            // appears only mid-rise.
            float tilt = -.03f + .05f * Mathf.Sin(t * 1.7f) - .06f * hover * (1 - hover) * 4;
            return (-bob, 0, tilt);
        }
    }

    /// <summary>How far the world has scrolled past since the stage began.</summary>
    private static float Pan(float t) => Fly * (t - StageFrom);

    /// <summary>Centre, tilt and flap rate at time <paramref name="t"/>.</summary>
    private (Vector2 At, float Tilt, float Phase) Course(float t)
    {
        // Positions are relative to the stage origin; PaintStage adds _o2.
        float stayed = t - StageFrom, gone = t - ExitFrom;
        if (_kind == 1)
        {
            // Fearow climbs 22 pixels between 2.15 s and 2.65 s.
            float shoot = EaseBoth((t - 2.15f) / .5f);
            Vector2 at = new(118f + 8 * stayed, Fly + 6 * stayed - 22 * shoot);
            // The lean is a half sine over 2.1 s to 2.7 s, deepest at 2.4 s.
            float tilt = -.05f - .06f * Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - 2.1f) / .6f, 0, 1)); // the lean before it goes
            // After ExitFrom the offset grows quadratically. Example: at gone = .1 it is (20, 3.6)
            // pixels; the extra tilt reaches .25 within .2 s.
            if (gone > 0) { at += new Vector2(160 * gone + 400 * gone * gone, 30 * gone + 60 * gone * gone); tilt += .25f * EaseOut(gone / .2f); }
            return (at, tilt, 0);
        }
        const float f = .55f;
        // Spearow's strain cycle here is .55 s, with 68% spent straining.
        float g = Mathf.PosMod(stayed, f) / f;
        float strain = g < .68f ? g / .68f : 1 - (g - .68f) / .32f;
        // It sags up to 16 pixels lower as strain builds.
        Vector2 b = new(124 + 6 * stayed, 72 + 16 * strain);
        // On exit it accelerates right while wobbling 10 pixels up and down.
        if (gone > 0) b += new Vector2(120 * gone + 200 * gone * gone, 10 * Mathf.Sin(gone * 20));
        // Phase 7 while straining and 13 on the recovery; PaintStage shows the swoosh only when
        // phase exceeds 10.
        return (b, .1f * Mathf.Sin(t * 12) + (g < .68f ? .08f : -.1f), g < .68f ? 7 : 13);
    }

    /// <summary>The close: the dusk valley, the big balloon behind the racer burning from Flare,
    /// and the racer hovering in front of it as it does on the stage.</summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        PixelPen pen = Pen(c);
        int w = _v1.X + 2, h = _v1.Y + 2;
        c.DrawTexture(_sky1, Vector2.Zero);
        // The big balloon's top centre is at 68% of the width and 6% of the height. Balloon index
        // 0 sets its burn rhythm, and it stays dark before Flare.
        DrawBalloon(c, pen, _big1, _bigLit1, new Vector2(Mathf.Round(w * .68f), Mathf.Round(h * .06f)),
                    h * .30f, t >= Flare && Burning(0, t), t, 0);
        (float bob, float rate, float tilt) = Hover(t);
        // Spearow steps through frames with Step(t, 16); Fearow holds Glide.
        int frame = _kind == 0 ? Step(t, 16) : Glide;
        // Centres the frame's bounds at 36% across and 60% down, shifted by the bob.
        Vector2 draw = (new Vector2(w * .36f, h * .6f + bob) - Sprite.Bounds(frame).GetCenter()).Floor();
        // The wing beats at the hover's cycle rate; a glide (rate 0) holds it still.
        float beat = rate > 0 ? .5f + .5f * Mathf.Sin(t * rate * Mathf.Tau) : 0;
        // The beat value also feeds DrawRacer's trail.
        DrawRacer(c, pen, frame, draw, beat, 1f, tilt);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        Vector2I o = _o2;
        PixelPen pen = Pen(c);
        // pan is negative before StageFrom, which shifts balloons the other way.
        float pan = Pan(t);

        // Draws only the balloons of one size, so sizes can be layered around other art.
        void Layer(int size)
        {
            for (int i = 0; i < Balloons.Length; i++)
            {
                (float x, float y, int s, int col, float para) = Balloons[i];
                if (s != size) continue;
                // Balloons wrap over the stage width plus 120 pixels, so each may sit up to 60
                // pixels off either edge before it jumps.
                float span = _width2 + 120;
                // Example: with a 300-pixel stage, o.X 0, x = 20 and pan × para = 100, x reaches
                // -80 and wraps to 340.
                float bx = Mathf.PosMod(o.X + x - pan * para + 60, span) - 60;
                // The thermal follows its fixed window, and every other balloon follows its own
                // Burning cycle.
                bool flare = (x == Thermal.X && y == Thermal.Y) ? t >= ThermalFrom && t < ThermalTo
                                                               : Burning(i, t);
                DrawBalloon(c, pen, _balloons[col, s, 0], _balloons[col, s, 1],
                            new Vector2(Mathf.Round(bx), o.Y + y), Radius[s], flare, t, i);
            }
        }

        // Draw order sets depth: sky, far balloons, mist, mid balloons, rivals, shimmer, racer and
        // effects, then near balloons over all of them.
        c.DrawTexture(_sky2, default);
        Layer(0);
        // The mist band spans 7 rows around the horizon, .35 opaque at its centre and fading by a
        // fifth per row.
        for (int y = o.Y + Horizon - 4; y < o.Y + Horizon + 3; y++)
            pen.Box(new Rect2(0, y, _width2, 1), Mist with { A = .35f * (1 - Mathf.Abs(y - (o.Y + Horizon)) / 5f) });
        Layer(1);

        // Three rivals spread apart as the race goes on, bobbing and swaying.
        for (int k = 0; k < 3; k++)
        {
            // Rival 0 falls back and rival 2 pulls ahead at 14 pixels per second, while rival 1
            // keeps pace.
            float lag = 14 * (t - StageFrom) * (k - 1);
            float rush = 4 * Mathf.Sin(t * 2 + k);
            Vector2 r = new Vector2(o.X + 40 + 70 * k + lag + rush, o.Y + 112 - 30 * k + 3 * Mathf.Sin(t * 7 + k * 2));
            // Each rival's flap frame is offset by k, so neighbours beat out of step.
            int f = (SignatureArt.Step(t, 9) + k) % 2;
            // The rim colour drawn one pixel higher, under the dark body, leaves a lit top edge.
            Flyer(pen, r + new Vector2(0, -1), f, RivalRim);
            Flyer(pen, r, f, Rival);
        }

        if (t >= ThermalFrom && t < ThermalTo + .3f)        // heat shimmers up from the thermal
        {
            // The shimmer fades in over .1 s from ThermalFrom and out over the .3 s after
            // ThermalTo.
            float f = Mathf.Clamp((ThermalTo + .3f - t) / .3f, 0, 1) * EaseOut((t - ThermalFrom) / .1f);
            // The x follows the mid layer's .5 parallax; Radius[1] is the thermal's size.
            Vector2 mouth = new(o.X + Thermal.X - pan * .5f, o.Y + Thermal.Y + Radius[1] * 2.71f + 1);
            for (int col = 0; col < 6; col++)
            {
                // Six columns 5 pixels apart, centred on the mouth, each loop their rise about
                // every .71 s.
                float rise = Mathf.PosMod(t * 1.4f + col * .17f, 1), x0 = mouth.X + (col - 2.5f) * 5;
                for (int s = 0; s < 5; s++)
                {
                    // Five dots per column, starting 40 pixels above the mouth and climbing 50
                    // more; they fade as rise grows.
                    float y = mouth.Y - 40 - (rise + s * .1f) * 50;
                    Vector2 p = new(x0 + 2 * Mathf.Sin(y * .3f + t * 8), y);
                    pen.Dot(p.Floor(), Glow with { A = .4f * f * (1 - rise) });
                }
            }
        }

        (Vector2 at, float tilt, float phase) = Course(t);
        // Course works relative to the stage; this moves it to canvas space.
        at += o;
        int frame = _kind == 0 ? Step(t, 16) : Glide;
        Rect2 bounds = Sprite.Bounds(frame);
        Vector2 draw = (at - bounds.GetCenter()).Floor();
        // Fearow's phase is 0, so his blur is 0.
        float blur = phase > 0 ? .5f + .5f * Mathf.Sin(t * phase * Mathf.Tau) : 0;
        if (_kind == 1)                                     // speedlines trail him
            for (int k = 0; k < 5; k++)
            {
                float n = Mathf.PosMod(t * 2 + k * .2f, 1);
                // Even lines trail near the top of the frame and odd ones 50 pixels across; each
                // slides 50 pixels back and fades over half a second.
                Vector2 at2 = draw + (k % 2 == 0 ? new Vector2(1, 2) : new Vector2(50, 1)) + new Vector2(-4 - 50 * n, 0);
                pen.Line(at2.Floor(), (at2 + new Vector2(-14, 0)).Floor(), Colors.White with { A = .5f * (1 - n) });
            }

        DrawRacer(c, pen, frame, draw, blur, 1f, tilt);
        if (_kind == 0)
        {
            // The brow is 6 pixels in from the frame's top-right corner.
            Vector2 brow = draw + new Vector2(bounds.End.X - 6, bounds.Position.Y + 6);
            // Two drops half a cycle apart, each living .5 s and drifting 14 pixels back.
            for (int k = 0; k < 2; k++) SweatDrop(pen, brow, Mathf.PosMod(t * 2 + k * .5f, 1), 14);
            for (int k = 0; k < 3; k++)                         // and feathers shed behind
            {
                // Feathers start at 1.3, 1.85 and 2.4 s and each lasts 1.2 s.
                float g = (t - 1.3f - .55f * k) / 1.2f;
                // Each drifts back from the frame-0 shoulder and falls 60g² pixels.
                if (g is >= 0 and < 1)
                    Feather(pen, draw + _shoulders[0] + new Vector2(-8 - 30 * g - 84 * g * .6f, 4 + 60 * g * g), t + k);
            }
            // The swoosh shows only on the recovery beat (phase 13) and only in the first 35% of
            // each beat.
            if (phase > 10 && Mathf.PosMod(t * phase, 1) < .35f)
                FlySheet.Draw(c, Swoosh, (draw + _shoulders[Mathf.PosMod(frame, _shoulders.Length)] + new Vector2(-6, 3)).Floor(), flipH: true,
                              modulate: Colors.White with { A = .6f });
        }
        if (t >= ExitFrom)
            for (int k = 1; k <= 3; k++)
            {
                // Three after-images trail the racer's path at .04 s steps, with alpha .5, .3 and
                // .1 and alternating sheet frames.
                Vector2 rim = Course(t - .04f * k).At + o;
                TailwindSheet.Draw(c, k % 2, rim.Floor(), modulate: Colors.White with { A = Mathf.Max(0, .7f - .2f * k) });
            }
        // Near balloons go last, so they pass in front of the racer.
        Layer(2);
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // Over .42 s from CardFrom the card slides in from screen.X + 50 pixels off the left; from
        // ExitFrom it slides a full screen to the right over .2 s.
        return new Vector2(Snap(-(screen.X + 50) * (1 - EaseOut((t - CardFrom) / .42f)) + screen.X * EaseIn((t - ExitFrom) / .2f)), 0);
    }

    /// <summary>
    /// The flash lasts .04 s starting at .5 s, the same moment as Flare.
    /// </summary>
    public override float Flash(float t) => t is >= .5f and < .54f ? Bright(.15f) : 0;
}
