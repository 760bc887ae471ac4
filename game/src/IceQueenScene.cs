/*
 * Plays a two-shot cutaway on a frozen lake. In the close shot the queen glides in while a rival
 * on the far lane slips, flails and falls. She then twirls and grows an ice crown. In the wide
 * stage shot she weaves along the lake past three rivals who fall, pirouettes in a crystal burst
 * and sends off a heart. Load must succeed first, since it sets the species data and the scale _k
 * that C() uses. Bake then prebuilds the sky, shore, ice and light-streak textures for both shots,
 * and the Paint and View methods redraw every frame purely from the time t.
 */
using System;
using System.Collections.Generic;
using Godot;
using static Godot.Mathf;
using static TorsaTec.Game.SignatureArt;

namespace TorsaTec.Game;

public sealed class IceQueenScene : CutawayScene
{
    /// <summary>
    /// Close-shot constants are in the 160×90 design space and pass through C() before use. Track1
    /// also drives the close camera, so the ice scroll, trail length and texture padding all depend
    /// on it.
    /// </summary>
    private const float Horizon1 = 50;     // shore, world y on screen
    private const float FarLane1 = 70;     // ice line the rival stands on
    private const float Lane1 = 82;        // her own start line
    private const float HomeX1 = 96;       // world x the run-up closes to
    private const float Track1 = 64;       // world px/s along the lane

    /// <summary>
    /// Close-shot times in seconds: the run-up ends at Glided, the rival flails from Slip and lands
    /// at Down, the twirl runs from Twirl to TwirlTo, and the crown starts growing at Crown.
    /// </summary>
    private const float Glided = 0.3f;
    private const float Slip = 0.34f;
    private const float Down = 0.50f;
    private const float Twirl = 0.460f;
    private const float TwirlTo = 0.78f;
    private const float Crown = 0.700f;
    /// <summary>
    /// Stage-shot world units: Horizon and Lane are y offsets from the layout origin. Pan is both
    /// the queen's start x and the camera speed in px/s, and Glide is her speed, so on screen she
    /// advances at 126 − 66 = 60 px/s.
    /// </summary>
    private const float Horizon = 62;
    private const float Lane = 124;
    private const float Pan = 66;
    private const float Glide = 126;

    /// <summary>
    /// Stage-shot times: the pirouette spans Pirouette to PirouetteTo, the rivals go down at Falls
    /// and the heart leaves at Kiss.
    /// </summary>
    private const float Pirouette = 2.160f;
    private const float PirouetteTo = 2.40f;
    private const float Falls = 2.240f;
    private const float Kiss = 2.500f;

    private const float FullSeconds = 3.400f;

    // ─── SPRITES ────────────────────────────────────────────────────────────────────────
    private static readonly MoveSheet IceSheet = new("PRAS-Ice");
    /// <summary>
    /// Load checks all four sheets and refuses the scene if any of them has no sheet.
    /// </summary>
    private static readonly MoveSheet LoveSheet = new("PRAS-Love");
    private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");
    private static readonly MoveSheet SnowSheet = new("PRAS-PowderSnow");
    /// <summary>
    /// Base frame indices: animated effects add a small offset to these, for example the splash and
    /// heart frames.
    /// </summary>
    private const int IcePuff = 0, Crystal = 20, Glint = 22;
    private const int Heart = 1, Sparks = 8, Star = 21;
    private const int SnowPuff = 0;

    /// <summary>
    /// Holds one crown anchor per sprite frame, in sprite pixels; it stays an empty array until
    /// Load fills it.
    /// </summary>
    private Vector2[] _crownAt = [];

    /// <summary>
    /// Texel is reported as CloseTexel and sets the close scale _k = 8 / Texel; Fps is the queen's
    /// frame rate in both shots.
    /// </summary>
    private sealed record Kind(int Texel, float Fps);
    private IceQueenScene.Kind _kind;

    /// <summary>
    /// Species this scene can play; Load fails for any species not listed.
    /// </summary>
    private static readonly Dictionary<string, Kind> Kinds = new()
    {
        ["jynx"] = new Kind(6, 20f),
    };

    /// <summary>
    /// Run, Flail and Splits share one upright body drawing, while Back and Flat each draw their
    /// own lying-down shape.
    /// </summary>
    private enum Pose
    {
        Run,
        Flail,
        Back,
        Splits,
        Flat,
    }

    /// <summary>
    /// Outline colour for the twirl glow, set in Load 35% of the way from the sprite's lightest
    /// colour to white.
    /// </summary>
    private Color _glow;
    /// <summary>
    /// Close-shot buffer size minus two pixels each way, from the base class's CloseCells.
    /// </summary>
    private Vector2I _v1;
    /// <summary>
    /// Stage layout origin in pixels; every stage world position is offset by it.
    /// </summary>
    private Vector2I _o2;
    /// <summary>
    /// Pixel offset that centres the design space in the close buffer; C(x, y) adds it.
    /// </summary>
    private Vector2 _c0;
    private int _width2;
    private int _height2;
    private float _k;
    /// <summary>
    /// Textures ending in 1 belong to the close shot and those ending in 2 to the stage; all eight
    /// are created by Bake.
    /// </summary>
    private ImageTexture _sky1;
    private ImageTexture _shore1;
    private ImageTexture _ice1;
    private ImageTexture _streaks1;
    private ImageTexture _sky2;
    private ImageTexture _shore2;
    private ImageTexture _ice2;
    private ImageTexture _streaks2;

    /// <summary>
    /// Sounds are keyed to the animation: Miss at Slip, Stomp at Down, Silver_Wind at Twirl,
    /// Ice_Shard at Crown with the bell just after, Hail at Pirouette, the cry as the burst starts
    /// at 2.22 s, and Stomp again at 2.30 s, when the stage shake begins.
    /// </summary>
    public override CutawayCue[] Cues => [
        CutawayCue.Sound(0, "DUN_Snowy_Weather", 0.35f),
        CutawayCue.Sound(0.050f, "DUN_Icy_Wind", 0.30f),
        CutawayCue.Sound(0.100f, "DUN_Mist", 0.25f),
        CutawayCue.Sound(Slip, "DUN_Miss", 0.35f),
        CutawayCue.Sound(0.500f, "DUN_Stomp", 0.40f),
        CutawayCue.Sound(0.520f, "DUN_Bounced", 0.30f),
        CutawayCue.Sound(0.460f, "DUN_Silver_Wind", 0.40f),
        CutawayCue.Sound(0.700f, "DUN_Ice_Shard", 0.45f),
        CutawayCue.Sound(Crown + 0.03f, "DUN_Heal_Bell", 0.30f),
        CutawayCue.Sound(1.0899999f, "DUN_Icy_Wind", 0.30f),
        CutawayCue.Sound(1.150f, "DUN_Mist", 0.20f),
        CutawayCue.Sound(1.500f, "DUN_Miss", 0.30f),
        CutawayCue.Sound(1.850f, "DUN_Stat_Up", 0.40f),
        CutawayCue.Sound(2.160f, "DUN_Hail", 0.40f),
        CutawayCue.Sound(2.200f, "DUN_Ice_Shard", 0.45f),
        CutawayCue.Cry(2.220f, 0.75f),
        CutawayCue.Sound(2.300f, "DUN_Stomp", 0.35f),
        CutawayCue.Sound(2.340f, "DUN_Bounced", 0.30f),
        CutawayCue.Sound(2.500f, "DUN_Heal", 0.35f),
        CutawayCue.Sound(2.910f, "DUN_Speed_Up", 0.35f),
    ];

    /// <summary>
    /// Read from _kind, which Load sets.
    /// </summary>
    public override int CloseTexel => _kind.Texel;

    public override Color NameEdge => Rgb(44, 66, 136);

    public IceQueenScene()
    {
    }

    /// <summary>
    /// Resolves the species' Kind and checks the four sheets, returning false when any is missing.
    /// On success it sets _k and computes each frame's crown anchor, as explained in the comment
    /// above the array.
    /// </summary>
    protected override bool Load()
    {
        if (!Kinds.TryGetValue(Species, out Kind k) || IceSheet.Sheet == null || LoveSheet.Sheet == null || StrikeSheet.Sheet == null || SnowSheet.Sheet == null)
        {
            return false;
        }

        _kind = k;
        // Converts design units to close-shot pixels: Texel 6 gives 8 / 6 ≈ 1.33, so the 160-unit
        // design width spans about 213 pixels.
        _k = 8f / k.Texel;

        // Her crown's anchor per sprite cell: the mid-width of the topmost 3 rows.
        _crownAt = new Vector2[Sprite.Count];

        // Each frame's solid pixels in the top three rows of its bounds are averaged by x, giving
        // the anchor at the top row. Solid pixels at x = 10, 11 and 13 give 34 / 3 ≈ 11.33,
        // rounded to 11. Rows with no solid pixel fall back to the cell's centre x.
        for (int f = 0; f < Sprite.Count; ++f)
        {
            Rect2 cell = Sprite.Bounds(f);
            int top = (int)cell.Position.Y;
            float mid = 0;
            int count = 0;

            for (int y = top; y < top + 3; ++y)
            {
                for (int x = (int)cell.Position.X; x < (int)cell.End.X; ++x)
                {
                    if (Sprite.Solid(f, x, y))
                    {
                        mid += x;
                        ++count;
                    }
                }
            }

            _crownAt[f] = new Vector2(count > 0 ? Round(mid / count) : cell.GetCenter().X, top);
        }

        _glow = Mix(Sprite.Lightest, Colors.White, 0.35f);

        return true;
    }

    // One value for the far lake and the close lake.
    private static readonly Color IceTint = Rgb(70, 96, 150);
    /// <summary>
    /// Palette for the ice details, snow dust, cracks, frost and the crown.
    /// </summary>
    private static readonly Color Scratch = Rgb(206, 220, 246), ScratchDim = Rgb(150, 170, 214);
    private static readonly Color SnowDust = Rgb(236, 238, 252), Crack = Rgb(226, 238, 255);
    private static readonly Color Frost = Rgb(220, 240, 255), FrostLit = Colors.White;
    private static readonly Color CrownIce = Rgb(150, 206, 246), CrownDeep = Rgb(70, 120, 196);

    /// <summary>
    /// Rival silhouettes are body colour with rose and sky-blue rim lights and a warm eye shine.
    /// </summary>
    private static readonly Color RivalBody = Rgb(34, 34, 72);
    private static readonly Color RimRose = Rgb(255, 170, 170), RimSky = Rgb(150, 150, 220);
    private static readonly Color EyeShine = Rgb(255, 240, 230);

    // ─── THE LAKE ───────────────────────────────────────────────────────────────────────
    private static readonly int[] Dither = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

    private static readonly Color[] SkyStops =
    [
        Rgb(20, 24, 66), Rgb(40, 40, 102), Rgb(84, 64, 134), Rgb(160, 96, 150), Rgb(232, 146, 140), Rgb(255, 196, 150),
    ];
    /// <summary>
    /// Backdrop palette: stars and Venus, firs with snow, the snow bank, the hall's walls, roof,
    /// domes and windows, and the lamp posts.
    /// </summary>
    private static readonly Color Star1 = Rgb(232, 236, 255), StarDim = Rgb(150, 156, 210), Venus = Rgb(255, 250, 230);
    private static readonly Color Fir = Rgb(52, 56, 104), FirDark = Rgb(36, 38, 80);
    private static readonly Color FirSnow = Rgb(200, 196, 232), FirSnowLit = Rgb(250, 214, 220);
    private static readonly Color Bank = Rgb(214, 206, 236), BankShade = Rgb(160, 154, 204);
    private static readonly Color Wall = Rgb(230, 222, 240), WallShade = Rgb(184, 176, 214);
    private static readonly Color Roof = Rgb(60, 110, 140), RoofDark = Rgb(40, 76, 104);
    private static readonly Color Gold = Rgb(236, 196, 84), GoldLit = Rgb(255, 236, 150);
    private static readonly Color Dome = Rgb(64, 156, 178), DomeLit = Rgb(140, 214, 220), DomeDark = Rgb(40, 104, 132);
    private static readonly Color Window = Rgb(255, 210, 120), WindowLit = Rgb(255, 240, 180), WindowDark = Rgb(90, 84, 130);
    private static readonly Color Lamp = Rgb(255, 226, 150), Post = Rgb(40, 40, 70);

    /// <summary>
    /// Scales a design-space length to close-shot pixels. The two-argument form also adds _c0, so
    /// use it only for positions, never for sizes.
    /// </summary>
    private float C(float x)
    {
        return x * _k;
    }

    private Vector2 C(float x, float y)
    {
        return _c0 + new Vector2(x, y) * _k;
    }

    /// <summary>
    /// Sizes and bakes the textures for both shots. It must run after Load, because C() depends on
    /// _k.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Centres the 160×90 design area in a buffer two pixels larger than _v1. For example, a
        // 322-pixel width with _k ≈ 1.33 leaves (322 − 213) / 2 = 54.5, floored to 54.
        _c0 = new Vector2(Floor((_v1.X + 2 - Round(C(160f))) / 2f), Floor((_v1.Y + 2 - Round(C(90f))) / 2f));
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;

        int width1 = _v1.X + 2;
        int height1 = _v1.Y + 2;
        int horizon1 = (int)C(0f, Horizon1).Y;
        int lane1 = (int)C(0f, Lane1).Y;
        // Textures are baked wider than the view so the parallax scroll never runs off their right
        // edge. travel1 is the camera advance over 1.15 s at lane speed; the shore scrolls at 0.2
        // of it and the sky at 0.02, so both layers get travel1 × 0.2 extra plus 8 pixels.
        float travel1 = C(Track1) * 1.15f;
        (_sky1, _shore1, float[] lit1) = BakeBeyond(width1 + (int)(travel1 * 0.2f) + 8, horizon1, C(1f), _c0, 51, true);
        _streaks1 = Streaks(lit1);
        // Ice rows scroll at cam × (row + 0.5) / span, so the bottom row moves (height − horizon)
        // / (lane − horizon) times the camera. The padding is that multiple of the travel. The ice
        // perspective converges on the queen's home x.
        _ice1 = BakeIce(width1 + (int)(travel1 * (height1 - horizon1) / (lane1 - horizon1)) + 8, height1 - horizon1, lane1 - horizon1, C(1f), _c0.X + C(HomeX1), 52);

        int horizon2 = _o2.Y + (int)Horizon;
        int lane2 = _o2.Y + (int)Lane;
        // 161.7 is the stage camera's travel: 66 px/s for 2.45 s. The stage has no scaling, so s
        // is 1.
        float travel2 = 161.7f;
        (_sky2, _shore2, float[] lit2) = BakeBeyond(_width2 + (int)(travel2 * 0.2f) + 8, horizon2, 1f, (Vector2)_o2, 53, false);
        _streaks2 = Streaks(lit2);
        _ice2 = BakeIce(_width2 + (int)(travel2 * (_height2 - horizon2) / (lane2 - horizon2)) + 8, _height2 - horizon2, lane2 - horizon2, 1f, _o2.X + 160, 54);
    }

    /// <summary>
    /// Paints the backdrop above the horizon into two layers, sky and shore, which Lake scrolls at
    /// different speeds. It also returns a per-column brightness array for lit windows and lamps. s
    /// is pixels per design unit and o the design origin, and close puts the hall at x 150 instead
    /// of 214. All randomness comes from seed, so each bake repeats exactly.
    /// </summary>
    private static (ImageTexture Sky, ImageTexture Shore, float[] Lit) BakeBeyond(int width, int horizon, float s, Vector2 o, int seed, bool close)
    {
        // Both layers are horizon + 2 rows tall so the snow bank can cover the two rows below the
        // horizon line.
        SignatureArt.Bake sky = new(width, horizon + 2);
        sky.Gradient(0, horizon + 2, SkyStops);
        Random rng = new(seed);

        for (int i = 0; i < width / 6; i++)
        {
            int x = rng.Next(width);
            // Multiplying two uniform randoms skews the stars toward the top. The 0.75 factor
            // keeps them out of the lowest quarter of the sky.
            int y = (int)(rng.NextDouble() * rng.NextDouble() * horizon * 0.75);
            sky.Put(x, y, rng.Next(4) == 0 ? Star1 : StarDim);
        }

        int venusX = (int)(o.X + 40f * s);
        int venusY = (int)(o.Y + 22f * s);
        sky.Put(venusX, venusY, Venus);

        // Venus gets a plus-shaped glow whose arms are one pixel long while s is below 2, and
        // (int)s pixels otherwise.
        for (int n = 1; n <= Math.Max(1, (int)s); n++)
        {
            foreach ((int dx, int dy) in new[] { (n, 0), (-n, 0), (0, n), (0, -n) })
            {
                sky.Put(venusX + dx, venusY + dy, Mix(Venus, SkyStops[2], 0.4f));
            }
        }

        SignatureArt.Bake shore = new(width, horizon + 2);
        float[] lit = new float[width];
        float hallX = o.X + (close ? 150 : 214) * s;
        float hallW = 120f * s;

        // Firs are spaced 4 to 8 units apart from a random start left of zero. Within the hall's
        // span plus 4 units either side, only one in three is drawn, and the hall is painted over
        // them afterwards.
        for (float x = -rng.Next(8) * s; x < width + 10f * s; x += (4 + rng.Next(5)) * s)
        {
            if (x <= hallX - hallW * 0.5f - 4f * s || x >= hallX + hallW * 0.5f + 4f * s || rng.Next(3) == 0)
            {
                // Each fir is a triangle 7 to 15 units tall, widening to 0.32 of its height at the
                // foot. Every third unit row juts out by 0.6 units to form tiers. A band shifted
                // by half a unit carries snow on its left part, brightest at the far left, and the
                // right side is shaded.
                float tall = (7 + rng.Next(9)) * s;
                float spread = tall * 0.32f;
                float foot = horizon - 1.5f * s;

                for (int y = (int)(foot - tall); y < (int)foot; y++)
                {
                    float down = (y - (foot - tall)) / tall;
                    float half = spread * down + (PosMod(y / s, 3f) < 1f ? 0.6f * s : 0f);

                    for (int px = (int)(x - half); px <= (int)(x + half); px++)
                    {
                        bool snow = PosMod(y / s + 0.5f, 3f) < 1.1f && px < x + half * 0.3f;
                        Color color = px > x + half * 0.4f ? FirDark : Fir;

                        if (snow)
                        {
                            color = px < x - half * 0.4f ? FirSnowLit : FirSnow;
                        }

                        shore.Put(px, y, color);
                    }
                }
            }
        }

        float baseY = horizon - 1.5f * s;
        float roofY = baseY - 15f * s;

        for (int x = (int)(hallX - hallW / 2f); x <= (int)(hallX + hallW / 2f); x++)
        {
            float u = (x - (hallX - hallW / 2f)) / s;
            float top = u < 26f || u > 94f ? roofY + 3f * s : roofY;

            for (int y = (int)(top - 3f * s); y < (int)baseY; y++)
            {
                float v = (y - top) / s;
                Color color;

                if (v < 0f)
                {
                    color = v < -2f ? RoofDark : Roof;
                }
                else
                {
                    // A shaded strip runs every 26 units. Windows sit in two bands (v 2–5 and
                    // 7.5–10.5), in 2.2-unit columns every 5 units, each lit or dark by a hash of
                    // its position; lit ones mark their column in lit at 0.7. Rows past v 12.5
                    // form a shaded plinth.
                    color = PosMod(u, 26f) > 24f ? WallShade : Wall;
                    float column = PosMod(u - 2f, 5f);

                    if (((v > 2f && v < 5f) || (v > 7.5f && v < 10.5f)) && column < 2.2f)
                    {
                        bool on = SpeedFx.Hash((int)(u / 5f) + seed, (int)(v / 5f)) > 0.2f;
                        color = !on ? WindowDark : v < 3f || (v > 7.5f && v < 8.5f) ? WindowLit : Window;

                        if (on && x >= 0 && x < width)
                        {
                            lit[x] = Math.Max(lit[x], 0.7f);
                        }
                    }

                    if (v > 12.5f)
                    {
                        color = WallShade;
                    }
                }

                shore.Put(x, y, color);
            }
        }

        // Five domes given as (offset along the hall, radius, gold). The gold centre dome is the
        // largest and stands on a drum 9 units tall instead of 7. Each dome is a drum, an onion
        // bulb and a 4-unit gold spire.
        foreach ((float at, float size, bool gold) in new[] { (60f, 8f, true), (36f, 5.5f, false), (84f, 5.5f, false), (14f, 4f, false), (106f, 4f, false) })
        {
            float cx = hallX - hallW / 2f + at * s;
            float drumTop = roofY - (gold ? 6 : 4) * s - 3f * s;
            float r = size * s;

            for (int y = (int)drumTop; y < (int)roofY; y++)
            {
                for (int x = (int)(cx - r * 0.6f); x <= (int)(cx + r * 0.6f); x++)
                {
                    // Drum panes fall in every third unit column, inset 1.5 units top and bottom,
                    // and light their column at 0.5.
                    bool pane = PosMod((x - cx) / s, 3f) < 1f && y > drumTop + 1.5f * s && y < roofY - 1.5f * s;
                    shore.Put(x, y, pane ? Window : x > cx + r * 0.3f ? WallShade : Wall);

                    if (pane && x >= 0 && x < width)
                    {
                        lit[x] = Math.Max(lit[x], 0.5f);
                    }
                }
            }

            // The bulb centre sits 0.8 r above the drum. Below that centre the shape is an ellipse
            // squashed vertically by 1.6. Above it the half-width shrinks as a power curve to a
            // point 2.2 r up, which forms the onion tip.
            float bulb = drumTop - r * 0.8f;

            for (int y = (int)(bulb - r * 2.2f); y <= (int)drumTop; y++)
            {
                for (int x = (int)(cx - r - 1f); x <= (int)(cx + r + 1f); x++)
                {
                    float dx = (x + 0.5f - cx) / r;
                    float dy = (y + 0.5f - bulb) / r;
                    bool inside = dy >= 0f
                        ? dx * dx + dy * dy * 1.6f <= 1f
                        : Abs(dx) <= Pow(Max(0f, 1f + dy / 2.2f), 1.6f) * Sqrt(Max(0f, 1f - dy * dy * 0.05f));

                    if (!inside)
                    {
                        continue;
                    }

                    // The left third is lit and the right edge shaded. Blue domes get gold ribs
                    // where (dx + 1) × 3.5 has a fractional part under 0.25, but not in the narrow
                    // top above dy = −1.2.
                    Color color = gold
                        ? dx < -0.3f ? GoldLit : dx > 0.45f ? Rgb(176, 130, 50) : Gold
                        : dx < -0.3f ? DomeLit : dx > 0.45f ? DomeDark : Dome;

                    if (!gold && PosMod((dx + 1f) * 3.5f, 1f) < 0.25f && dy > -1.2f)
                    {
                        color = Mix(color, Gold, 0.5f);
                    }

                    shore.Put(x, y, color);
                }
            }

            for (int y = (int)(bulb - r * 2.2f - 4f * s); y < (int)(bulb - r * 2.2f); y++)
            {
                shore.Put((int)cx, y, GoldLit);
            }
        }

        // The snow bank spans the full width and hides the foot of every fir and the hall.
        for (int x = 0; x < width; x++)
        {
            for (int y = (int)(horizon - 1.5f * s); y < horizon + 2; y++)
            {
                shore.Put(x, y, y < horizon - 0.5f * s ? Bank : BankShade);
            }
        }

        // Lamp posts stand every 17 units from a random start 5 to 10 units in, each 5.5 units
        // tall with an oval lamp. A lamp lights its own column at 1 and the columns 1 and 2 away
        // at 0.7 and 0.4.
        for (float lampX = (5 + rng.Next(6)) * s; lampX < width; lampX += 17f * s)
        {
            int x = (int)lampX;

            for (int y = (int)(horizon - 7f * s); y < (int)(horizon - 1.5f * s); y++)
            {
                shore.Put(x, y, Post);
            }

            int r = (int)Math.Max(1f, s);
            shore.Oval(x - r, (int)(horizon - 8.5f * s), x + r, (int)(horizon - 6.5f * s), Lamp);

            for (int d = -2; d <= 2; d++)
            {
                if (x + d >= 0 && x + d < width)
                {
                    lit[x + d] = Math.Max(lit[x + d], 1f - Math.Abs(d) * 0.3f);
                }
            }
        }

        return (sky.Texture(), shore.Texture(), lit);
    }

    /// <summary>
    /// Turns the brightness array into a one-pixel-tall texture. Colour runs from window orange to
    /// lamp yellow as brightness rises, and alpha is brightness × 170. An unlit column is fully
    /// transparent, and a lamp column reaches 170 of 255.
    /// </summary>
    private static ImageTexture Streaks(float[] lit)
    {
        byte[] data = new byte[lit.Length * 4];

        for (int i = 0; i < lit.Length; i++)
        {
            Color color = Mix(Window, Lamp, lit[i]);
            data[i * 4] = (byte)color.R8;
            data[i * 4 + 1] = (byte)color.G8;
            data[i * 4 + 2] = (byte)color.B8;
            data[i * 4 + 3] = (byte)(Clamp(lit[i], 0f, 1f) * 170f);
        }

        return ImageTexture.CreateFromImage(Image.CreateFromData(lit.Length, 1, false, Image.Format.Rgba8, data));
    }

    /// <summary>
    /// Paints only surface details onto a transparent layer; Lake draws the flat tint under it. Row
    /// y lies at depth (y + 0.5) / lane, which is 1 on the lane row, and at distance 100 / depth. u
    /// maps each pixel back to a ground x around centre. For example, halfway to the lane the depth
    /// is 0.5, the distance 200, and a ground unit covers half as many pixels.
    /// </summary>
    private static ImageTexture BakeIce(int width, int height, int lane, float s, float centre, int seed)
    {
        SignatureArt.Bake ice = new(width, height);

        for (int y = 0; y < height; y++)
        {
            float depth = (y + 0.5f) / lane;
            float scale = depth * s;
            // The 0.05 floor caps the distance at 2000 on the rows just under the horizon.
            float distance = 100f / Math.Max(0.05f, depth);

            for (int x = 0; x < width; x++)
            {
                float u = (x + 0.5f - centre) / scale;
                Color? color = null;

                // Four skate scratches lie near distances 60, 107, 154 and 201, each swaying ±9
                // along u. Their match tolerance grows with distance. A hash over 7-unit stretches
                // of u breaks each scratch into dashes, with even-numbered scratches bright and
                // odd ones dim.
                for (int line = 0; line < 4; line++)
                {
                    float at = 60 + line * 47 + 9f * Sin(u * (0.011f + line * 0.004f) + seed + line * 2);

                    if (Abs(distance - at) < 0.35f + 0.12f * distance / 100f && SpeedFx.Hash((int)Floor(u / 7f) + line, seed) > 0.25f)
                    {
                        color = line % 2 == 0 ? Scratch : ScratchDim;
                    }
                }

                // Snow drifts live in cells 26 units wide in u and 22 units deep in distance. A
                // cell whose hash exceeds 0.72 gets dust, dithered through the 4×4 table so it
                // fades toward the cell edges. For example, drift 0.9 at a cell centre gives 10.8,
                // so the 11 table entries below that are filled.
                float drift = SpeedFx.Hash((int)Floor(u / 26f) + seed * 3, (int)Floor(distance / 22f));
                float edge = Abs(PosMod(u, 26f) - 13f) / 13f;

                if (drift > 0.72f && (drift - 0.72f) * 60f * (1f - edge) > Dither[(y & 3) * 4 + (x & 3)])
                {
                    color = SnowDust;
                }

                // Cracks run every 90 units of u, bent by a sine of distance, and appear only in
                // 12-unit distance bands whose hash exceeds 0.7. Later checks overwrite earlier
                // ones, so a crack wins over dust and dust wins over a scratch.
                if (Abs(PosMod(u + 3f * Sin(distance * 0.4f), 90f) - 45f) < 0.6f && SpeedFx.Hash((int)Floor(u / 90f), (int)Floor(distance / 12f) + seed) > 0.7f)
                {
                    color = Crack;
                }

                if (color is Color pixel)
                {
                    ice.Put(x, y, pixel);
                }
            }
        }

        return ice.Texture();
    }

    /// <summary>
    /// Draws one lake frame into a width × height view. The sky scrolls left by 2% of cam and the
    /// shore by 20%, each rounded to whole pixels. Each ice row then gets a wobbling, fading mirror
    /// of the backdrop, flickering light streaks and the scrolling ice detail.
    /// </summary>
    private static void Lake(CanvasItem c, ImageTexture sky, ImageTexture shore, ImageTexture ice, ImageTexture streaks, int width, int height, int horizon, int lane, float cam, float t)
    {
        float shoreShift = Round(cam * 0.2f);
        float skyShift = Round(cam * 0.02f);
        c.DrawTextureRectRegion(sky, new Rect2(0f, 0f, width, horizon + 2), new Rect2(skyShift, 0f, width, horizon + 2));
        c.DrawTextureRectRegion(shore, new Rect2(0f, 0f, width, horizon + 2), new Rect2(shoreShift, 0f, width, horizon + 2));

        int depth = height - horizon;
        int span = lane - horizon;
        c.DrawRect(new Rect2(0f, horizon, width, depth), IceTint);

        for (int row = 0; row < depth; row++)
        {
            int y = horizon + row;
            // Row r below the horizon mirrors backdrop row horizon − 1 − r, clamped to row 0 past
            // the top. The first three rows stay steady, and later rows shift by −1, 0 or 1 pixel
            // over time. Alpha falls from 0.62 at the horizon to 0.37 at the bottom.
            int mirror = Math.Max(0, horizon - 1 - row);
            float wobble = row < 3 ? 0f : Round(Sin(row * 1.3f + t * 3f) * 0.6f);
            float alpha = 0.62f - 0.25f * Clamp((float)row / depth, 0f, 1f);

            c.DrawTextureRectRegion(sky, new Rect2(wobble, y, width, 1f), new Rect2(skyShift, mirror, width, 1f), Colors.White with { A = alpha });

            if (mirror > 0)
            {
                c.DrawTextureRectRegion(shore, new Rect2(wobble, y, width, 1f), new Rect2(shoreShift, mirror, width, 1f), Colors.White with { A = alpha * 0.85f });
            }

            // Streaks use the shore's scroll so they line up under their windows and lamps. They
            // fade out at 1/1.2 ≈ 83% of the depth, and a row is skipped on an 8 Hz tick whose
            // hash is 0.2 or less.
            float glow = Clamp(1f - (float)row / depth * 1.2f, 0f, 1f);

            if (row > 1 && glow > 0f && SpeedFx.Hash(row, Step(t, 8f)) > 0.2f)
            {
                c.DrawTextureRectRegion(streaks, new Rect2(wobble, y, width, 1f), new Rect2(shoreShift, 0f, width, 1f), Colors.White with { A = glow * 0.8f });
            }

            // The lane row scrolls 1:1 with the camera, and rows nearer the horizon scroll slower,
            // which gives depth.
            float k = (row + 0.5f) / span;
            c.DrawTextureRectRegion(ice, new Rect2(0f, y, width, 1f), new Rect2(Round(cam * k), row, width, 1f));
        }
    }

    /// <summary>
    /// Draws a rival in the given pose, with feet at feet, s pixels per unit, mirrored when flip is
    /// set. The figure is drawn three times: shifted a pixel up in sky blue, a pixel right in rose,
    /// then in body colour on top, leaving thin rim lights on the top and right. Back and Flat draw
    /// their own shape and skip the upright body via continue. Limbs swing with t, faster while
    /// flailing.
    /// </summary>
    private static void Rival(PixelPen pen, Vector2 feet, float s, float t, Pose pose, bool flip = false, bool dizzy = false)
    {
        float swing = t * (pose == Pose.Flail ? 22 : 12);
        // Limb widths scale with s but never drop below one pixel.
        int thick = Math.Max(1, (int)Round(3f * s));
        int thin = Math.Max(1, (int)Round(2.2f * s));

        foreach ((Vector2 shift, Color color) in new[] { (new Vector2(0f, -1f), RimSky), (new Vector2(1f, 0f), RimRose), (Vector2.Zero, RivalBody) })
        {
            Vector2 P(float x, float y)
            {
                return (feet + shift + new Vector2(flip ? -x : x, y) * s).Floor();
            }

            void Limb(float x0, float y0, float x1, float y1, int width)
            {
                pen.Line(P(x0, y0), P(x1, y1), color, width);
            }

            switch (pose)
            {
                case Pose.Back:
                    for (int leg = 0; leg < 2; leg++)
                    {
                        float phase = swing + leg * Pi;
                        Limb(6 + leg * 3, -9 + leg * 3, 9 + leg * 4 + Sin(phase) * 3f, -20 + leg * 2 + Cos(phase) * 2f, thick);
                    }

                    pen.Oval(P(0f, -8f), new Vector2(10f, 7f) * s, color);
                    pen.Disc(P(-13f, -9f), 7f * s, color);
                    pen.Disc(P(-20f, -13f), 3f * s, color);
                    pen.Disc(P(-19f, -5f), 3f * s, color);
                    pen.Polygon([P(-16f, -14f), P(-13f, -19f), P(-10f, -14f)], color);
                    Limb(-4f, -12f, -6f + Cos(swing) * 3f, -22f + Sin(swing) * 2f, thin);
                    Limb(-3f, -4f, -9f, -1f, thin);
                    continue;

                case Pose.Flat:
                    Limb(-7f, -7f, -17f, -6f, thick);
                    Limb(-6f, -4f, -16f, -1f, thick);
                    pen.Oval(P(0f, -7f), new Vector2(10f, 6.5f) * s, color);
                    pen.Disc(P(13f, -7f), 6.5f * s, color);
                    pen.Disc(P(10f, -13f), 3f * s, color);
                    pen.Disc(P(15f, -13f), 3f * s, color);
                    pen.Polygon([P(18f, -8f), P(22f, -5f), P(18f, -3f)], color);
                    Limb(5f, -9f, 22f, -12f, thin);
                    Limb(4f, -4f, 19f, -1f, thin);
                    continue;
            }

            // Splits lowers the upright body by 7 units while the feet stay spread wide on the
            // ice.
            float lift = pose == Pose.Splits ? 7 : 0;

            for (int leg = 0; leg < 2; leg++)
            {
                // The two legs run half a cycle apart. In Run, the Min keeps each foot from going
                // below the ground line, so it only lifts on the back half of the stride.
                float phase = swing + leg * Pi;
                (float footX, float footY) = pose switch
                {
                    Pose.Flail => (Sin(phase) * 8f, -3f + Cos(phase) * 3f),
                    Pose.Splits => (leg == 0 ? -15f : 16f, 0f),
                    _ => (Sin(phase) * 6f, Min(0f, -Cos(phase) * 3f)),
                };
                Limb(leg == 0 ? -2 : 3, -11f + lift, footX, footY, thick);
            }

            pen.Oval(P(0f, -17f + lift), new Vector2(9f, 8.5f) * s, color);
            pen.Disc(P(4f, -29f + lift), 7f * s, color);
            pen.Disc(P(-1f, -36f + lift), 3f * s, color);
            pen.Disc(P(8f, -35f + lift), 3f * s, color);
            pen.Polygon([P(9f, -31f + lift), P(13f, -28f + lift), P(9f, -25f + lift)], color);

            for (int arm = 0; arm < 2; arm++)
            {
                float phase = swing * 0.8f + arm * 2.4f;
                (float handX, float handY) = pose switch
                {
                    Pose.Flail => ((arm == 0 ? -12 : 12) + Cos(phase) * 4f, -26f + Sin(phase) * 9f),
                    Pose.Splits => (arm == 0 ? -10f : 11f, -31f),
                    _ => (arm == 0 ? -9f + Sin(swing) * 3f : 9f - Sin(swing) * 3f, -13f),
                };
                Limb(arm == 0 ? -4 : 3, -20f + lift, handX, handY + lift, thin);
            }
        }

        // The eye is one shine dot scaled to s. When dizzy, it becomes an X of four one-pixel dots
        // around the same spot.
        Vector2 eye = pose switch
        {
            Pose.Back => new Vector2(-12f, -13f),
            Pose.Flat => new Vector2(15f, -9f),
            Pose.Splits => new Vector2(8f, -23f),
            _ => new Vector2(8f, -30f),
        };
        Vector2 spot = (feet + new Vector2(flip ? -eye.X : eye.X, eye.Y) * s).Floor();

        if (!dizzy)
        {
            pen.Dot(spot, EyeShine, Math.Max(1, (int)Round(s)));
            return;
        }

        foreach (Vector2 d in new[] { new Vector2(-1f, -1f), new Vector2(1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, 1f) })
        {
            pen.Dot(spot + d, EyeShine, 1);
        }
    }

    /// <summary>
    /// Converts a feet position into the sprite's draw position, so the bottom centre of the
    /// frame's bounds lands on feet. When mirrored, the centre is reflected across the sprite
    /// width: in a 40-wide sprite, centre 15 becomes 24.
    /// </summary>
    private Vector2 At(int frame, Vector2 feet, bool left = false)
    {
        Rect2 bounds = Sprite.Bounds(frame);
        float mid = left ? Sprite.Size.X - 1 - bounds.GetCenter().X : bounds.GetCenter().X;
        return (feet - new Vector2(mid, bounds.End.Y)).Floor();
    }

    /// <summary>
    /// Draws the queen in layers: a faint blue reflection flipped below hem (the feet line), three
    /// drifting scratch lines, the glow outline, the sprite and then the crown. glow and crown are
    /// 0–1 strengths, and s sets the scratch spacing.
    /// </summary>
    private void DrawQueen(CanvasItem c, PixelPen pen, int frame, Vector2 at, bool left, float hem, float glow, float crown, float s, float t)
    {
        // A y scale of −1 with an offset of 2 × hem maps each y to 2·hem − y. The transform is
        // reset straight after, so later draws are unaffected.
        c.DrawSetTransform(new Vector2(0f, 2f * hem), 0f, new Vector2(1f, -1f));
        Sprite.Draw(c, frame, at, Rgb(176, 196, 240) with { A = 0.42f }, false, 0, int.MaxValue, left);
        c.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);

        Rect2 bounds = Sprite.Bounds(frame);
        // x0 to x1 spans the frame's bounds in view pixels, mirrored when left is set.
        float x0 = at.X + (left ? Sprite.Size.X - bounds.End.X : bounds.Position.X);
        float x1 = x0 + bounds.Size.X;

        for (int i = 0; i < 3; i++)
        {
            // The lines start 2 pixels below the feet, spaced round(4s) apart. They step down one
            // pixel every 0.1 s and wrap every 3 steps.
            float y = hem + 2f + i * Round(4f * s) + Floor(PosMod(t * 10f, 3f));
            pen.Line(new Vector2(x0, y).Floor(), new Vector2(x1, y).Floor(), Scratch with { A = 0.35f }, 1);
        }

        if (glow > 0f)
        {
            // The glow is the sprite drawn at four one-pixel offsets in the glow colour before the
            // real sprite covers the middle.
            foreach (Vector2 d in new[] { new Vector2(-1f, 0f), new Vector2(1f, 0f), new Vector2(0f, -1f), new Vector2(0f, 1f) })
            {
                Sprite.Draw(c, frame, at + d, _glow with { A = 0.8f * glow }, true, 0, int.MaxValue, left);
            }
        }

        Sprite.Draw(c, frame, at, Colors.White, false, 0, int.MaxValue, left);

        if (crown <= 0f)
        {
            return;
        }

        // The anchor index wraps by the frame count, and the anchor is mirrored the same way as
        // the sprite.
        Vector2 tip = _crownAt[PosMod(frame, _crownAt.Length)];
        Vector2 top = at + new Vector2(left ? Sprite.Size.X - 1 - tip.X : tip.X, tip.Y);
        DrawCrown(pen, top.Floor(), crown, t);
    }

    /// <summary>
    /// Grows a crown above top, with k from 0 to 1. The five spikes (3, 4, 6, 4 and 3 pixels) each
    /// rise to round(k × 6), capped at their own height: k 0.5 gives 3, so the outer spikes are
    /// full while the others are still short. Nothing is drawn while that rounds to 0, for k up to
    /// about 1/12.
    /// </summary>
    private static void DrawCrown(PixelPen pen, Vector2 top, float k, float t)
    {
        int height = (int)Round(Clamp(k, 0f, 1f) * 6f);

        if (height <= 0)
        {
            return;
        }

        pen.Box(new Rect2(top + new Vector2(-6f, -1f), new Vector2(13f, 2f)), CrownDeep);
        pen.Box(new Rect2(top + new Vector2(-5f, -1f), new Vector2(11f, 1f)), CrownIce);

        foreach ((int dx, int tall) in new[] { (-5, 3), (-3, 4), (0, 6), (3, 4), (5, 3) })
        {
            int grown = Math.Min(tall, height);

            for (int y = 1; y <= grown; y++)
            {
                pen.Dot(top + new Vector2(dx, -1 - y), y == grown ? FrostLit : CrownIce, 1);

                // Spikes taller than 3 get a dark column on their right below the top two pixels.
                if (y < grown - 1 && tall > 3)
                {
                    pen.Dot(top + new Vector2(dx + 1, -1 - y), CrownDeep, 1);
                }
            }
        }

        // The sparkle shows on one tick in three of a 6 Hz clock, so twice a second.
        if (Step(t, 6f) % 3 == 0)
        {
            pen.Sparkle(top + new Vector2(0f, -8f), 2, FrostLit, CrownIce, null);
        }
    }

    /// <summary>
    /// Adds falling snow and twinkles over a w × h view. Each flake has a hashed start, falls at
    /// 10–24 px/s and wraps over h. It also wraps over w + 20 offset by −10 so flakes cross the
    /// edges off screen, and drifts by shift for parallax. Then count / 2 twinkle slots re-roll at
    /// 9 Hz; each shows when its hash reaches 0.6, gains a halo above 0.7, and stays in the top
    /// 85%.
    /// </summary>
    private static void Air(PixelPen pen, float t, int w, int h, float shift, int count, int seed)
    {
        for (int i = 0; i < count; i++)
        {
            float fall = 10f + 14f * SpeedFx.Hash(i, seed);
            float x = PosMod(SpeedFx.Hash(i, seed + 1) * (w + 20) - shift + Sin(t * 2f + i) * 3f, w + 20) - 10f;
            float y = PosMod(SpeedFx.Hash(i, seed + 2) * h + fall * t, h);
            pen.Dot(new Vector2(x, y).Floor(), i % 3 != 0 ? SnowDust with { A = 0.85f } : Frost, 1);
        }

        for (int i = 0; i < count / 2; i++)
        {
            int tick = Step(t, 9f) + i * 7;

            if (SpeedFx.Hash(tick, i + seed) < 0.6f)
            {
                continue;
            }

            Vector2 at = new(Floor(SpeedFx.Hash(i + seed, tick) * w), Floor(SpeedFx.Hash(tick, i * 3) * h * 0.85f));
            pen.Dot(at, FrostLit, 1);

            if (SpeedFx.Hash(i, tick) > 0.7f)
            {
                Color halo = Frost with { A = 0.6f };
                pen.Dot(at + new Vector2(1f, 0f), halo, 1);
                pen.Dot(at + new Vector2(-1f, 0f), halo, 1);
                pen.Dot(at + new Vector2(0f, 1f), halo, 1);
                pen.Dot(at + new Vector2(0f, -1f), halo, 1);
            }
        }
    }

    /// <summary>
    /// Spins 16 frost specks on an ellipse around foot, rx wide and 0.2 rx deep. Each rises up to
    /// high, narrowing by up to 30% as it climbs. front selects the specks with positive sine, so
    /// calling with false before the queen and true after wraps the swirl around her. The height is
    /// full once k reaches about 0.67. Ordinary specks fade out as k goes from 0.85 to 1, while
    /// every fourth speck stays bright.
    /// </summary>
    private static void Swirl(PixelPen pen, Vector2 foot, float rx, float high, float t, float k, bool front)
    {
        for (int i = 0; i < 16; i++)
        {
            float angle = t * 18f + i * 0.9f;

            if ((Sin(angle) > 0f) != front)
            {
                continue;
            }

            float rise = PosMod(i / 16f + t * 1.4f, 1f) * high * Clamp(k * 1.5f, 0f, 1f);
            Vector2 at = (foot + new Vector2(Cos(angle) * rx * (1f - rise / high * 0.3f), -rise + Sin(angle) * rx * 0.2f)).Floor();
            Color color = i % 4 != 0 ? Frost with { A = 0.8f * (1f - Clamp((k - 0.85f) / 0.15f, 0f, 1f)) } : FrostLit;
            pen.Dot(at, color, i % 5 == 0 ? 2 : 1);
        }
    }

    /// <summary>
    /// Shakes the close view for 0.08 s after Down: on even ticks of a 30 Hz clock the y offset
    /// gains Jolt(1), and otherwise it stays at (1, 1).
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        float since = t - Down;

        if (since < 0f || since >= 0.08f)
        {
            return new Vector2I(1, 1);
        }

        return new Vector2I(1, 1 + (Step(t, 30f) % 2 == 0 ? Jolt(1) : 0));
    }

    /// <summary>
    /// Paints the close shot at time t, in layer order: the lake scrolled at lane speed, the rival,
    /// then the queen with her swirl, crown, trail, puffs and glint, and snow on top.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        PixelPen pen = Pen(c);
        int width = _v1.X + 2;
        int height = _v1.Y + 2;
        int horizon = (int)C(0f, Horizon1).Y;
        int lane = (int)C(0f, Lane1).Y;
        float cam = C(Track1) * t;
        Lake(c, _sky1, _shore1, _ice1, _streaks1, width, height, horizon, lane, cam, t);

        float rivalScale = C(1.15f);
        float slipping = t - Slip;
        float fallen = t - Down;
        // Pose timeline example: t = 0.4 is 0.06 s into the slip, so she flails with a sideways
        // shake of C(1.5) × sin(1.8). From Down she lies on her back, slides left at 0.6 of lane
        // speed, and turns dizzy after 0.1 s.
        Vector2 rival = C(50f, FarLane1);
        Pose pose = Pose.Run;

        if (slipping >= 0f && fallen < 0f)
        {
            pose = Pose.Flail;
        }

        if (fallen >= 0f)
        {
            pose = Pose.Back;
            rival -= new Vector2(C(Track1) * 0.6f * fallen, 0f);
        }
        else if (slipping >= 0f)
        {
            rival += new Vector2(Sin(slipping * 30f) * C(1.5f), 0f);
        }

        Rival(pen, rival.Floor(), rivalScale, t, pose, false, fallen > 0.1f);

        // The impact star fades over 0.2 s. The ice splash steps through frames 3 to 6 and holds
        // the last from about 0.21 s until it stops at 0.3 s.
        if (fallen >= 0f && fallen < 0.2f)
        {
            StrikeSheet.Draw(c, Star, (rival + new Vector2(-C(10f), -C(10f))).Floor(), 48, false, 0, 96, Colors.White with { A = Bright(1f - fallen / 0.2f) });
        }

        if (fallen >= 0f && fallen < 0.3f)
        {
            IceSheet.Draw(c, 3 + Math.Min(3, (int)(fallen * 14f)), (rival + new Vector2(-C(4f), -C(2f))).Floor(), 48, false, 0, 96, null);
        }

        int frame = Step(t, _kind.Fps);
        // The run-up eases from C(30) pixels left of the buffer edge to the home x within Glided
        // seconds, then holds there. The lane y is her feet line.
        float run = EaseOut(Clamp(t / Glided, 0f, 1f));
        Vector2 feet = new Vector2(Lerp(-C(30f), C(0f, 0f).X + C(HomeX1), run), C(0f, Lane1).Y).Floor();
        // Twirl progress is 0 at Twirl and 1 at TwirlTo, 0.32 s later; during it she mirrors on
        // alternate ticks of a 14 Hz clock. The swirl runs on to progress 1.2, 0.064 s past the
        // end. The glow peaks at 0.6: at progress 0.3 it is 1 − 0.3 / 0.6 = 0.5.
        float twirl = (t - Twirl) / (TwirlTo - Twirl);
        bool left = twirl > 0f && twirl < 1f && Step(t - Twirl, 14f) % 2 == 0;
        Vector2 at = At(frame, feet, left);
        float swirl = Clamp(twirl, 0f, 1.2f);

        if (twirl > 0f && twirl < 1.2f)
        {
            Swirl(pen, feet, C(16f), C(52f), t, swirl, false);
        }

        float glow = twirl > 0f ? Clamp(1f - Abs(twirl - 0.6f) / 0.6f, 0f, 1f) : 0f;
        // The crown starts at Crown and reaches full height 0.12 s later; negative values draw
        // nothing.
        DrawQueen(c, pen, frame, at, left, feet.Y, glow, (t - Crown) / 0.12f, _k, t);

        if (twirl > 0f && twirl < 1.2f)
        {
            Swirl(pen, feet, C(16f), C(52f), t, swirl, true);
        }

        Rect2 bounds = Sprite.Bounds(frame);
        float back = at.X + (left ? Sprite.Size.X - bounds.End.X : bounds.Position.X);

        // The frost trail runs left from just behind her back edge and stops at lane speed × t, so
        // it lengthens as the shot goes on. Its jitter and sparkles are keyed to x + cam so they
        // travel with the ice.
        for (int x = (int)back + 2; x > -2; x--)
        {
            if ((back - x) / C(Track1) > t)
            {
                break;
            }

            int y = (int)feet.Y + (SpeedFx.Hash((int)(x + cam), 3) > 0.7f ? 1 : 0);
            pen.Dot(new Vector2(x, y), SpeedFx.Hash((int)(x + cam), Step(t, 8f)) > 0.92f ? FrostLit : Frost with { A = 0.75f }, 1);
        }

        // A snow puff repeats every 0.24 s once t passes 0.1. It plays frames 0 to 3, drifts back
        // at 0.6 of lane speed and fades to nothing by the cycle's end.
        float puff = PosMod(t, 0.24f);

        if (t > 0.1f)
        {
            SnowSheet.Draw(c, SnowPuff + Math.Min(3, (int)(puff * 16f)), new Vector2(back - puff * C(Track1) * 0.6f, feet.Y - C(2f)).Floor(), 48, false, 0, 96, Colors.White with { A = 0.6f * (1f - puff / 0.24f) });
        }

        // A glint sits 6 pixels above the crown anchor from Crown until 0.95 s, fading over 0.25
        // s.
        if (t >= Crown && t < 0.95f)
        {
            Vector2 tip = _crownAt[PosMod(frame, _crownAt.Length)];
            Vector2 glint = at + new Vector2(left ? Sprite.Size.X - 1 - tip.X : tip.X, tip.Y - 6f);
            IceSheet.Draw(c, Glint, glint.Floor(), 48, false, 0, 96, Colors.White with { A = Bright(1f - (t - Crown) / 0.25f) });
        }

        Air(pen, t, width, height, cam * 0.5f, 40, 55);
    }

    /// <summary>
    /// Shakes the stage for 0.1 s starting 0.06 s after Falls (2.30–2.40 s). It alternates between
    /// +Jolt(1) and −Jolt(1) on y at 30 Hz, and otherwise returns no offset.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        float since = t - Falls - 0.06f;

        if (since < 0f || since >= 0.1f)
        {
            return Vector2I.Zero;
        }

        return new Vector2I(0, Step(t, 30f) % 2 == 0 ? Jolt(1) : -Jolt(1));
    }

    /// <summary>
    /// Slides the name card in from 50 px beyond screen.X to rest over 0.4 s after CardFrom, then
    /// drifts it 12 px left over 1.2 s. From ExitFrom it pushes the card right by screen.X over 0.2
    /// s. y never moves.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float since = t - CardFrom;
        return new Vector2(Snap(Lerp(screen.X + 50f, 0f, EaseOut(since / 0.4f)) - 12f * EaseBoth(Clamp(since / 1.2f, 0f, 1f)) + screen.X * EaseIn((t - ExitFrom) / 0.2f)), 0f);
    }

    /// <summary>
    /// Gives the queen's stage position in world units: x starts at Pan and runs at Glide px/s.
    /// From ExitFrom it adds 300 d² + 40 d, so 0.2 s after exit she is 20 px further on. y weaves
    /// ±11 around Lane.
    /// </summary>
    private static Vector2 QueenAt(float t)
    {
        float since = t - StageFrom;
        float x = Pan + Glide * since;

        if (t >= ExitFrom)
        {
            x += 300f * (t - ExitFrom) * (t - ExitFrom) + 40f * (t - ExitFrom);
        }

        return new Vector2(x, Lane + 11f * Sin(since * 2.7f - 0.5f));
    }

    /// <summary>
    /// Gives rival i's stage state at time t. Rival 0 is down from the start: on her back, dizzy,
    /// facing flipping at 7 Hz and drifting at 30 px/s, slower than the 66 px/s camera. Rival 1
    /// flails until Falls, then does the splits and slides on at 30 px/s. Other indices flail, then
    /// lie flat. Both turn dizzy 0.15 s after falling.
    /// </summary>
    private static (Vector2 Feet, Pose Pose, bool Flip, bool Dizzy) PackAt(int i, float t)
    {
        float since = t - StageFrom;
        float fallen = t - Falls;

        switch (i)
        {
            case 0:
                return (new Vector2(154f + 30f * since, 108f), Pose.Back, Step(t, 7f) % 2 == 0, true);

            case 1:
                if (fallen < 0f)
                {
                    return (new Vector2(222f + 58f * since + Sin(t * 26f) * 1.5f, 137f), Pose.Flail, false, false);
                }

                return (new Vector2(291.02002f + 30f * fallen, 137f), Pose.Splits, false, fallen > 0.15f);

            default:
                if (fallen < 0f)
                {
                    return (new Vector2(100f + 64f * since, 126f), Pose.Flail, false, false);
                }

                // The flat slide goes out and back: 40 f (1 − f) peaks at f = 0.5 with 40 × 0.5 ×
                // 0.5 = 10 px. It returns to 176.16 at f = 1 and stays there, since Min caps f.
                return (new Vector2(176.16f + 40f * fallen * (1f - Min(1f, fallen)), 126f), Pose.Flat, false, fallen > 0.15f);
        }
    }

    /// <summary>
    /// Paints the stage in layer order: the lake with the camera at Pan px/s, the queen's carved
    /// path, the queen and rivals sorted by depth, the pirouette burst, the heart, and snow on top.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        PixelPen pen = Pen(c);
        Vector2 origin = (Vector2)_o2;
        int horizon = _o2.Y + (int)Horizon;
        int lane = _o2.Y + (int)Lane;
        float since = t - StageFrom;
        float cam = Pan * since;

        // World to screen: add the layout origin, subtract the camera, and snap to whole pixels.
        Vector2 Screen(Vector2 world)
        {
            return (origin + world - new Vector2(cam, 0f)).Floor();
        }

        Lake(c, _sky2, _shore2, _ice2, _streaks2, _width2, _height2, horizon, lane, cam, t);

        // The path is rebuilt each frame by sampling QueenAt every 0.02 s up to t. Each segment
        // draws a bright line with a dim one a pixel below, plus occasional sparkles.
        Vector2 last = Screen(QueenAt(StageFrom));

        for (float m = StageFrom + 0.02f; m <= t; m += 0.02f)
        {
            Vector2 next = Screen(QueenAt(m));
            pen.Line(last, next, Scratch, 1);
            pen.Line(last + new Vector2(0f, 1f), next + new Vector2(0f, 1f), ScratchDim with { A = 0.6f }, 1);

            if (SpeedFx.Hash((int)(m * 50f), Step(t, 9f)) > 0.93f)
            {
                pen.Sparkle(next + new Vector2(0f, -1f), 1, FrostLit, null, null);
            }

            last = next;
        }

        // The queen is index −1. All figures are sorted by feet y, so those higher on the lake,
        // which are further away, are drawn first and nearer ones cover them.
        List<(float Y, int Index)> order = [(QueenAt(t).Y, -1)];

        for (int i = 0; i < 3; i++)
        {
            order.Add((PackAt(i, t).Feet.Y, i));
        }

        order.Sort((a, b) => a.Y.CompareTo(b.Y));

        foreach (var (_, index) in order)
        {
            if (index >= 0)
            {
                (Vector2 feet, Pose pose, bool flip, bool dizzy) = PackAt(index, t);
                Vector2 at = Screen(feet);
                // Each rival's animation clock is offset by 0.37 s per index so their limbs move
                // out of step. The splash starts 0.04 s later per index and is skipped for rival
                // 0.
                Rival(pen, at, 1.05f, t + index * 0.37f, pose, flip, dizzy);
                float fallen = t - Falls - index * 0.04f;

                if (index > 0 && fallen >= 0f && fallen < 0.3f)
                {
                    IceSheet.Draw(c, 2 + Math.Min(4, (int)(fallen * 16f)), at + new Vector2(-6f, -4f), 48, false, 0, 96, null);
                }

                // Dizzy stars show on one tick in three of a 6 Hz clock, offset per rival.
                if (dizzy && Step(t + index * 0.2f, 6f) % 3 == 0)
                {
                    StrikeSheet.Draw(c, Star, at + new Vector2(index == 0 ? -10 : 4, -20f), 48, false, 0, 96, null);
                }
            }
            else
            {
                DrawQueenOnLake(c, pen, Screen(QueenAt(t)), t);
            }
        }

        // The burst starts 0.06 s after Pirouette and lasts 0.4 s. It is centred on the queen's
        // position at 2.22 s, so it scrolls with the lake. Its 18 points ease out onto a 70 × 18
        // px ellipse: every third is a crystal sprite and the rest are 2-pixel dots, all fading to
        // transparent.
        float burst = (t - Pirouette - 0.06f) / 0.4f;

        if (burst > 0f && burst < 1f)
        {
            Vector2 centre = Screen(QueenAt(2.22f));

            for (int i = 0; i < 18; i++)
            {
                float angle = i * Tau / 18f + 0.2f;
                Vector2 spot = centre + new Vector2(Cos(angle) * 70f * EaseOut(burst), Sin(angle) * 18f * EaseOut(burst) - 2f);

                if (i % 3 == 0)
                {
                    IceSheet.Draw(c, Crystal + i % 3, spot.Floor(), 48, false, 0, 96, Colors.White with { A = 1f - burst });
                }
                else
                {
                    pen.Dot(spot.Floor(), (i % 2 == 0 ? FrostLit : Frost) with { A = 1f - burst }, 2);
                }
            }
        }

        // The heart flies for 0.42 s, from 46 px above her position at Kiss to a point 74 px
        // behind at world y 94. It arcs 14 px above the straight line at mid-flight while stepping
        // through 5 frames. It then shows sparks at the end point for 0.105 s, changing frame at
        // kiss 1.12.
        float kiss = (t - Kiss) / 0.42f;

        if (kiss > 0f && kiss < 1.25f)
        {
            Vector2 start = Screen(QueenAt(Kiss)) + new Vector2(-6f, -46f);
            Vector2 end = Screen(new Vector2(QueenAt(Kiss).X - 74f, 94f));
            Vector2 flight = start.Lerp(end, Min(1f, kiss)) + new Vector2(0f, -14f * Sin(Pi * Min(1f, kiss)));

            if (kiss < 1f)
            {
                LoveSheet.Draw(c, Heart + Math.Min(4, (int)(kiss * 6f)), flight.Floor(), 48, false, 0, 96, null);
            }
            else
            {
                LoveSheet.Draw(c, Sparks + (kiss < 1.12f ? 0 : 1), flight.Floor(), 48, false, 0, 96, null);
            }
        }

        // Stage snow uses 70 flakes and a 0.6 parallax, against 40 and 0.5 in the close shot.
        Air(pen, t, _width2, _height2, cam * 0.6f, 70, 56);
    }

    /// <summary>
    /// Stage version of the queen. spin runs from 0 to 1 over the 0.24 s pirouette, mirroring on a
    /// 16 Hz clock inside a smaller swirl (radius 12, height 40). The glow peaks at spin 0.5 and is
    /// gone by 1.2, and the crown is always full at scale 1.
    /// </summary>
    private void DrawQueenOnLake(CanvasItem c, PixelPen pen, Vector2 feet, float t)
    {
        int frame = Step(t, _kind.Fps);
        float spin = (t - Pirouette) / (PirouetteTo - Pirouette);
        bool left = spin > 0f && spin < 1f && Step(t - Pirouette, 16f) % 2 == 0;
        Vector2 at = At(frame, feet, left);

        if (spin > 0f && spin < 1.2f)
        {
            Swirl(pen, feet, 12f, 40f, t, Clamp(spin, 0f, 1.2f), false);
        }

        float glow = spin > 0f ? Clamp(1f - Abs(spin - 0.5f) / 0.7f, 0f, 1f) : 0f;
        DrawQueen(c, pen, frame, at, left, feet.Y, glow, 1f, 1f, t);

        if (spin > 0f && spin < 1.2f)
        {
            Swirl(pen, feet, 12f, 40f, t, Clamp(spin, 0f, 1.2f), true);
        }

        // Four frost dots trail in a stagger behind her back edge. Over each 0.3 s cycle they
        // drift 20 px back and 6 px up while fading.
        float puff = PosMod(t, 0.3f);
        Rect2 bounds = Sprite.Bounds(frame);
        float back = at.X + (left ? Sprite.Size.X - bounds.End.X : bounds.Position.X);

        for (int i = 0; i < 4; i++)
        {
            Vector2 dot = new Vector2(back - 2f - i * 3 - puff * 20f, feet.Y - 1f - i % 2 - puff * 6f).Floor();
            pen.Dot(dot, Frost with { A = 0.8f * (1f - puff / 0.3f) }, 1);
        }
    }
}
