/*
 * Draws a two-part cutaway animation: a close-up of an ice hole, then a side-scrolling stage under
 * an ice sheet. Which of two behaviours plays depends on the Look found for Species. Load picks
 * the look and measures a head point and a mouth point on every sprite frame. Bake sizes both
 * views, pre-renders their static backgrounds into textures, and seeds particle arrays from fixed
 * Random seeds so every bake gives the same layout. PaintClose and PaintStage redraw only the
 * moving parts over those textures, all timed from t against the shared phase constants. Bake
 * needs Load to have run first, because it reads _look, _head and Sprite.
 */
using Godot;
using System;
using System.Collections.Generic;
using TorsaTec.Art;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// The two ice swimmers.
/// Punch (Seel): knocks twice under the ice, bursts through the hole, breathes out, dives,
/// then swims the lead and punches up through a thin patch of ice.
/// Roll (Dewgong): dozes, slides into the hole, and later rolls a full turn under the ice.
public sealed class IceSwimmerScene : CutawayScene
{
    /// <summary>
    /// Close-up positions are in design units inside a 160 by 90 frame (Bake centres Close(160) by
    /// Close(90) in the buffer); Close converts them to pixels.
    /// </summary>
    private const int Horizon1 = 36;
    /// <summary>
    /// Centre and half-axes of the ice hole in close-up design units.
    /// </summary>
    private static readonly Vector2 HoleAt = new(98, 66);
    private const float HoleRx = 23f, HoleRy = 6f;

    /// The close-up clock, in seconds.
    private const float Knock1 = 0.14f, Knock2 = 0.25f, Burst = 0.34f, Breath = 0.52f,
        Under = 0.86f, Stir = 0.42f;
    /// <summary>
    /// Roll look timing: the slide starts at Slide, and the body stops being drawn in the close-up
    /// at Gone.
    /// </summary>
    private const float Slide = 0.50f;
    private const float Gone = 0.9f;

    /// <summary>
    /// Rows below the stage origin _o2.Y. SurfaceRow is the waterline drawn across the wide open
    /// stretch. IceFoot sets the ice texture height and the depth reference used by Washed.
    /// </summary>
    private const int IceFoot = 30, SurfaceRow = 18;
    /// <summary>
    /// Lane is the swimmer's resting stage Y and HomeX its stage X until the exit; Pace is the
    /// camera speed in pixels per second.
    /// </summary>
    private const int Lane = 100;
    private const int HomeX = 116;
    private const float Pace = 96f;
    /// <summary>
    /// The wide open stretch of water: it is one of the _holes, and the waterline and rivals are
    /// drawn along it.
    /// </summary>
    private const int LeadX = 96, LeadW = 108;
    /// <summary>
    /// Punch look: the swimmer starts rising toward the thin patch at Rise and breaks through at
    /// PunchAt.
    /// </summary>
    private const float Rise = 1.98f, PunchAt = 2.24f;
    /// <summary>
    /// Roll look: one full turn, eased over RollFor seconds from RollFrom.
    /// </summary>
    private const float RollFrom = 1.96f, RollFor = 0.6f;
    /// <summary>
    /// Half-width of the thin ice patch around _patchX; IceAt and BakeStage both test against it.
    /// </summary>
    private const float PatchR = 18f;

    /// <summary>
    /// Sheets are looked up by name; Load refuses to run if any of them has a null Sheet.
    /// </summary>
    private static readonly MoveSheet IceSheet = new("PRAS-Ice"),
        WaterSheet = new("PRAS-Water"), StatusSheet = new("PRAS-Status");
    private const int IcePuff = 0;
    private const int Shard = 7, Splash = 41, Zz = 17;

    /// <summary>
    /// Texel scales the close-up (Close multiplies by 8/Texel), Way picks the behaviour, and Fps is
    /// the sprite frame rate.
    /// </summary>
    private sealed record Look(int Texel, Way Way, float Fps);

    private enum Way
    {
        Punch,
        Roll,
    }

    /// <summary>
    /// Keyed by Species; a species not in this table makes Load return false, so the scene does not
    /// load.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["seel"] = new Look(8, Way.Punch, 10f),
        ["dewgong"] = new Look(6, Way.Roll, 24f),
    };

    /// <summary>
    /// Gradient stops: Sky runs from the top down to the close-up horizon and Field from the
    /// horizon to the bottom. Water, further down, fills the whole stage buffer.
    /// </summary>
    private static readonly Color[] Sky =
    {
        SignatureArt.Rgb(126, 176, 224), SignatureArt.Rgb(160, 200, 234),
        SignatureArt.Rgb(198, 222, 242), SignatureArt.Rgb(232, 242, 250),
    };
    private static readonly Color[] Field =
    {
        SignatureArt.Rgb(200, 218, 236), SignatureArt.Rgb(228, 238, 248),
        SignatureArt.Rgb(246, 249, 252), SignatureArt.Rgb(232, 240, 250),
    };
    private static readonly Color Ridge = SignatureArt.Rgb(214, 230, 246);
    private static readonly Color RidgeShade = SignatureArt.Rgb(168, 194, 224);
    private static readonly Color Sastrugi = SignatureArt.Rgb(206, 220, 238);
    private static readonly Color Slush = SignatureArt.Rgb(190, 210, 230);
    private static readonly Color HoleWater = SignatureArt.Rgb(22, 50, 84);
    private static readonly Color HoleWall = SignatureArt.Rgb(108, 158, 200);
    private static readonly Color Skin = SignatureArt.Rgb(150, 178, 206);
    private static readonly Color SunCore = SignatureArt.Rgb(255, 252, 236);
    private static readonly Color SunGlow = SignatureArt.Rgb(255, 244, 206);
    private static readonly Color Halo = SignatureArt.Rgb(240, 246, 252);
    private static readonly Color DogRed = SignatureArt.Rgb(255, 200, 170);
    private static readonly Color Puff = SignatureArt.Rgb(244, 248, 252);
    private static readonly Color[] Water =
    {
        SignatureArt.Rgb(96, 182, 204), SignatureArt.Rgb(52, 138, 176), SignatureArt.Rgb(26, 88, 134),
        SignatureArt.Rgb(12, 46, 88), SignatureArt.Rgb(6, 20, 48),
    };
    private static readonly Color IceDeep = SignatureArt.Rgb(140, 202, 224);
    private static readonly Color IceGlow = SignatureArt.Rgb(200, 238, 246);
    private static readonly Color IceLip = SignatureArt.Rgb(240, 254, 255);
    private static readonly Color Algae = SignatureArt.Rgb(170, 160, 104);
    private static readonly Color Block = SignatureArt.Rgb(164, 218, 234);
    private static readonly Color BlockLit = SignatureArt.Rgb(222, 248, 252);
    private static readonly Color BlockShade = SignatureArt.Rgb(104, 168, 204);
    private static readonly Color LeadSky = SignatureArt.Rgb(214, 242, 250);
    private static readonly Color LeadEdge = SignatureArt.Rgb(118, 178, 210);
    private static readonly Color Shaft = SignatureArt.Rgb(222, 252, 255);
    private static readonly Color UnderTint = SignatureArt.Rgb(36, 118, 168);
    private static readonly Color RimLight = SignatureArt.Rgb(220, 250, 255);
    private static readonly Color Bubble = SignatureArt.Rgb(214, 244, 252);
    private static readonly Color Swimmer = SignatureArt.Rgb(24, 46, 70);
    private static readonly Color Frost = SignatureArt.Rgb(230, 246, 255);
    private static readonly Color Fish = SignatureArt.Rgb(200, 220, 230);
    private static readonly Color FishBack = SignatureArt.Rgb(70, 100, 120);

    /// <summary>
    /// Builds the shared cues and appends the ones for the active way. The list is then sorted by
    /// At, because the appended cues (for example 0.13 s) come after shared ones that play later
    /// (2.93 s).
    /// </summary>
    public override CutawayCue[] Cues
    {
        get
        {
            var cues = new List<CutawayCue>
            {
                CutawayCue.Sound(0f, "DUN_Icy_Wind", 0.4f),
                CutawayCue.Sound(1.03f, "DUN_Dive", 0.55f), CutawayCue.Sound(1.15f, "DUN_Surf", 0.25f),
                CutawayCue.Sound(1.3f, "DUN_Hail", 0.35f), CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.45f),
                CutawayCue.Sound(2.93f, "DUN_Aqua_Tail", 0.6f),
            };
            if (_look.Way == Way.Punch)
                cues.AddRange(new[]
                {
                    CutawayCue.Sound(0.13f, "DUN_Rock_Smash", 0.3f),
                    CutawayCue.Sound(0.24f, "DUN_Rock_Smash", 0.35f),
                    CutawayCue.Sound(0.33f, "DUN_Ice_Shard", 0.8f),
                    CutawayCue.Sound(0.36f, "DUN_Surf", 0.4f),
                    CutawayCue.Sound(Breath, "DUN_Mist", 0.45f),
                    CutawayCue.Cry(Breath + 0.08f, 0.8f),
                    CutawayCue.Sound(Under + 0.1f, "DUN_Dive", 0.5f),
                    CutawayCue.Sound(2.22f, "DUN_Rock_Smash", 0.6f),
                    CutawayCue.Sound(PunchAt, "DUN_Ice_Shard", 0.75f),
                });
            else
                cues.AddRange(new[]
                {
                    CutawayCue.Sound(0.08f, "DUN_Sleep", 0.35f),
                    CutawayCue.Cry(0.44f, 0.75f),
                    CutawayCue.Sound(0.62f, "DUN_Dive", 0.55f),
                    CutawayCue.Sound(Gone - 0.04f, "DUN_Surf", 0.45f),
                    CutawayCue.Sound(RollFrom, "DUN_Aqua_Tail", 0.45f),
                    CutawayCue.Sound(2.26f, "DUN_Mist", 0.3f),
                });
            cues.Sort((a, b) => a.At.CompareTo(b.At));
            return cues.ToArray();
        }
    }

    public override Color NameEdge => SignatureArt.Rgb(20, 62, 112);
    /// <summary>
    /// Depends on _look, so it is only meaningful after Load has succeeded.
    /// </summary>
    public override int CloseTexel => _look.Texel;

    private Look _look;
    /// <summary>
    /// Close-up cell size from CloseCells; the close-up buffer is two pixels larger in each
    /// direction.
    /// </summary>
    private Vector2I _v1;
    private Vector2I _o2;        // stage origin in buffer space
    /// <summary>
    /// Pixel offset of the centred 160 by 90 design frame; the two-argument Close adds it.
    /// </summary>
    private Vector2 _c0;
    /// <summary>
    /// Stage buffer size, four pixels larger than the given cells in each direction.
    /// </summary>
    private int _width2;
    private int _height2;
    private ImageTexture _close1;
    private ImageTexture _water2;
    private ImageTexture _ice2;
    /// <summary>
    /// World X of the thin patch the Punch swimmer breaks through. Roll looks set it to -1000.
    /// </summary>
    private float _patchX;

    /// <summary>
    /// Indexed by sprite frame. Callers wrap the frame with PosMod, so frame numbers past the end
    /// loop back to the start.
    /// </summary>
    private Vector2[] _head = Array.Empty<Vector2>(), _mouth = Array.Empty<Vector2>();
    /// <summary>
    /// Open water as (start, width) in world X. Open treats each entry as the half-open range
    /// [start, start+width).
    /// </summary>
    private (float X, float W)[] _holes = Array.Empty<(float, float)>();
    private (Vector2 At, float Phase)[] _dust = Array.Empty<(Vector2, float)>();
    /// <summary>
    /// Layer 2 is drawn in front of the swimmer with faster parallax; layers 0 and 1 are drawn
    /// behind it.
    /// </summary>
    private (Vector2 At, float Fall, int Layer)[] _snow = Array.Empty<(Vector2, float, int)>();
    private (Vector2 Offset, float Phase)[] _shoal = Array.Empty<(Vector2, float)>();
    /// <summary>
    /// Shared by the close-up burst and the stage punch, which scale velocity and offset
    /// differently.
    /// </summary>
    private (Vector2 Velocity, Vector2 Offset, int Size)[] _shards = Array.Empty<(Vector2, Vector2, int)>();

    protected override bool Load()
    {
        // On failure nothing is assigned, and _look keeps its previous value.
        if (!Looks.TryGetValue(Species, out var look)
            || IceSheet.Sheet == null || WaterSheet.Sheet == null || StatusSheet.Sheet == null)
            return false;
        _look = look;
        int count = Sprite.Count;
        _head = new Vector2[count];
        _mouth = new Vector2[count];
        // Finds the box of a fixed set of colours in each frame; a null entry means the frame has
        // none of those colours.
        Rect2?[] mouths = Sprite.Find(new HashSet<uint> { 0xFFADADu, 0xD62921u, 0x9C0000u },
            new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y), true);
        for (int f = 0; f < count; f++)
        {
            Rect2 b = Sprite.Bounds(f);
            float midX = b.Position.X + b.Size.X * 0.5f;
            // Fallback head point: 6 pixels in from the right edge, on the top row. The scan below
            // replaces it if it finds a solid pixel.
            _head[f] = new Vector2(b.End.X - 6f, b.Position.Y);
            bool found = false;
            // Scans rows from the top down, and each row from the right edge leftward to the
            // middle. The first solid pixel is therefore the topmost pixel in the right half,
            // favouring the rightmost on that row.
            for (int y = (int)b.Position.Y; y < (int)b.End.Y && !found; y++)
            {
                for (int x = (int)b.End.X - 1; x >= (int)midX && !found; x--)
                {
                    if (Sprite.Solid(f, x, y))
                    {
                        _head[f] = new Vector2(x, y);
                        found = true;
                    }
                }
            }
            // Falls back to a point 4 pixels in from the right edge, at 40% of the height, when no
            // mouth colour was found.
            _mouth[f] = mouths[f] is Rect2 m
                ? m.GetCenter()
                : new Vector2(b.End.X - 4f, b.Position.Y + b.Size.Y * 0.4f);
        }
        return true;
    }

    /// <summary>
    /// Converts a design length to close-up pixels, rounded. Texel 8 maps 1:1; Texel 6 scales by
    /// 8/6, so Close(30) = 40.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

    /// <summary>
    /// The two-argument form returns a position: it adds _c0, while the one-argument form is a bare
    /// length.
    /// </summary>
    private Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));

    /// <summary>
    /// The order matters. _v1 and _c0 must exist before BakeClose uses Close(x, y). _patchX and
    /// _holes must be set before BakeStage, because IceAt reads _patchX and Open reads _holes.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Centres the design frame in the buffer. Example: _v1.X = 200 at Texel 8 gives (202 -
        // 160) / 2 = 21.
        _c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Close(160f)) / 2f), Mathf.Floor((_v1.Y + 2 - Close(90f)) / 2f));
        BakeClose();
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        // The world X the head reaches at PunchAt. The swimmer is drawn at screen HomeX with its
        // bounds centre on that point, the camera has moved Cam(PunchAt) by then, and the head
        // sits this far right of the centre. The offset is measured on frame 0.
        _patchX = _look.Way == Way.Punch
            ? HomeX + Cam(PunchAt) + (_head[0].X - Sprite.Bounds(0).GetCenter().X)
            : -1000f;
        _holes = new (float, float)[]
        {
            (40f, 9f), (LeadX, LeadW), (300f, 14f), (372f, 8f), (446f, 16f), (520f, 10f),
        };
        BakeStage();

        // A fixed seed gives the same particles on every bake. The arrays draw from one generator
        // in order, so resizing one array shifts all the arrays after it.
        var rng = new Random(86);
        _dust = new (Vector2, float)[28];
        for (int i = 0; i < _dust.Length; i++)
            _dust[i] = (new Vector2(rng.Next(160), rng.Next(80)), (float)rng.NextDouble() * Mathf.Tau);
        _snow = new (Vector2, float, int)[46];
        // X is spread over _width2 + 80 to match the wrap width in PaintStage, so flakes can enter
        // and leave off-screen.
        for (int i = 0; i < _snow.Length; i++)
            _snow[i] = (new Vector2(rng.Next(_width2 + 80), rng.Next(_height2)),
                3f + 6f * (float)rng.NextDouble(), rng.Next(3));
        _shoal = new (Vector2, float)[16];
        for (int i = 0; i < _shoal.Length; i++)
            _shoal[i] = (new Vector2(rng.Next(36) - 18, rng.Next(18) - 9), (float)rng.NextDouble() * Mathf.Tau);
        _shards = new (Vector2, Vector2, int)[14];
        for (int i = 0; i < _shards.Length; i++)
        {
            // Aims near straight up (-π/2), within ±1.2 rad, with a speed of 50 to 120.
            float angle = -Mathf.Pi / 2f + ((float)rng.NextDouble() - 0.5f) * 2.4f;
            _shards[i] = (Vector2.FromAngle(angle) * (50f + 70f * (float)rng.NextDouble()),
                new Vector2(rng.Next(30) - 15, 0f), 1 + rng.Next(3));
        }
    }

    private void BakeClose()
    {
        int w = _v1.X + 2;
        int h = _v1.Y + 2;
        var bake = new SignatureArt.Bake(w, h);
        // Pixel row of the horizon in the close-up buffer.
        int horizon = (int)Close(0f, Horizon1).Y;
        bake.Gradient(0, horizon, Sky);
        bake.Gradient(horizon, h, Field);
        var rng = new Random(87);

        // Ridges start 6 units left of the buffer so the left edge is covered, spaced 4 to 12
        // units apart. Each ridge is a full shaded triangle with a lit triangle over its left
        // half.
        for (int x = -Close(6f); x < w; x += Close(4f) + rng.Next(Close(8f) + 1))
        {
            int peak = Close(1f) + rng.Next(Close(4f) + 1);
            int span = Close(3f) + rng.Next(Close(5f) + 1);
            bake.Polygon(new[]
            {
                new Vector2(x, horizon + 1), new Vector2(x + span * 0.4f, horizon - peak), new Vector2(x + span, horizon + 1),
            }, RidgeShade);
            bake.Polygon(new[]
            {
                new Vector2(x, horizon + 1), new Vector2(x + span * 0.4f, horizon - peak), new Vector2(x + span * 0.5f, horizon + 1),
            }, Ridge);
        }

        // Fourteen sastrugi rows spaced by k squared, so they bunch near the horizon. The loop
        // stops at the first row past the bottom.
        for (int row = 0; row < 14; row++)
        {
            float k = row / 14f;
            // Example: with h - horizon = 100 and row 7, k = 0.5 gives horizon + 2 + 27, plus 0 or
            // 1.
            int y = horizon + 2 + (int)((h - horizon) * k * k * 1.1f) + rng.Next(2);
            if (y >= h)
                break;
            for (int x = rng.Next(Close(20f) + 1); x < w; x += Close(18f) + rng.Next(Close(30f) + 1))
            {
                int len = Close(6f + 14f * k) + rng.Next(Close(6f) + 1);
                bake.Line(new[]
                {
                    new Vector2(x, y), new Vector2(x + len / 2, y - 1 - (int)(k * 2f)), new Vector2(x + len, y),
                }, Sastrugi);
            }
        }

        // Drawn in order: a slush rim oval, the dark water oval, then a lit wall band just inside
        // the upper arc.
        Vector2 hole = Close(HoleAt.X, HoleAt.Y);
        int rx = Close(HoleRx);
        int ry = Close(HoleRy);
        int rim = Math.Max(1, Close(2f));
        bake.Oval((int)hole.X - rx - rim, (int)hole.Y - ry - rim, (int)hole.X + rx + rim, (int)hole.Y + ry + rim, Slush);
        bake.Oval((int)hole.X - rx, (int)hole.Y - ry, (int)hole.X + rx, (int)hole.Y + ry, HoleWater);
        for (int x = (int)hole.X - rx; x <= (int)hole.X + rx; x++)
        {
            // u runs from -1 to 1 across the hole. top is the ellipse's upper edge at this column,
            // and the band is Close(3)·(1 - u²) thick, so it is thickest at the centre and at
            // least one pixel.
            float u = (x + 0.5f - hole.X) / rx;
            if (u * u >= 1f)
                continue;
            int top = (int)Mathf.Ceil(hole.Y - ry * Mathf.Sqrt(1f - u * u));
            for (int y = top; y < top + Math.Max(1f, Close(3f) * (1f - u * u)); y++)
                bake.Put(x, y, HoleWall);
        }
        _close1 = bake.Texture();
    }

    /// <summary>
    /// Returns the ice underside row at world x, measured below _o2.Y: about 30 with a small wave.
    /// Within PatchR of _patchX the row rises by up to 12 along a parabola (by 9 at k = 0.5),
    /// thinning the ice there.
    /// </summary>
    private float IceAt(float x)
    {
        float y = 30f + 2.5f * Mathf.Sin(x * 0.045f) + 1.5f * Mathf.Sin(x * 0.13f + 1f);
        float k = (x - _patchX) / PatchR;
        if (k * k < 1f)
            y -= 12f * (1f - k * k);
        return y;
    }

    private bool Open(float x)
    {
        foreach (var (start, width) in _holes)
            if (x >= start && x < start + width)
                return true;
        return false;
    }

    /// <summary>
    /// Bakes the stage water gradient, then an ice strip 289 pixels wider than the stage.
    /// PaintStage draws the strip at -cam, so columns past the stage width scroll into view as the
    /// camera advances.
    /// </summary>
    private void BakeStage()
    {
        var water = new SignatureArt.Bake(_width2, _height2);
        water.Gradient(0, _height2, Water);
        _water2 = water.Texture();

        int w = _width2 + 249 + 40;
        int h = _o2.Y + IceFoot + 34;
        var ice = new SignatureArt.Bake(w, h);
        var rng = new Random(88);
        for (int x = 0; x < w; x++)
        {
            float wx = x - _o2.X;
            // Open column: dithered sky down to the waterline. Columns within two pixels of ice
            // are also filled with an ice wall down to IceAt, with every fifth diagonal pixel lit.
            if (Open(wx))
            {
                int sky = _o2.Y + SurfaceRow;
                for (int y = 0; y < sky; y++)
                    ice.Put(x, y, Pic(LeadSky, IceGlow, (float)y / sky, x, y));
                if (!Open(wx - 1f) || !Open(wx - 2f) || !Open(wx + 1f) || !Open(wx + 2f))
                {
                    int edge = _o2.Y + (int)IceAt(wx);
                    for (int y = 0; y <= edge; y++)
                        ice.Put(x, y, (y + x) % 5 == 0 ? IceGlow : LeadEdge);
                }
            }
            else
            {
                // Solid column: a dithered gradient down to the underside, with hashed light
                // flecks and darker columns, and a skin tint over the patch. A lip row sits at the
                // bottom, with algae hanging under columns outside the patch.
                int top = _o2.Y + (int)IceAt(wx);
                bool patch = Mathf.Abs(wx - _patchX) < PatchR;
                for (int y = 0; y <= top; y++)
                {
                    float k = (float)y / Math.Max(1, top);
                    Color col = Pic(IceDeep, IceGlow, k, x, y);
                    if (SpeedFx.Hash((x + y / 3 * 7) / 13, y / 3) > 0.84f)
                        col = SignatureArt.Mix(col, IceLip, 0.3f);
                    // Hash(x, 3) depends only on x, so this darkens a whole column except its
                    // bottom two rows.
                    if (SpeedFx.Hash(x, 3) > 0.93f && y < top - 2)
                        col = SignatureArt.Mix(col, IceDeep, 0.3f);
                    if (patch)
                        col = SignatureArt.Mix(col, Skin, 0.45f);
                    ice.Put(x, y, col);
                }
                ice.Put(x, top, IceLip);
                if (!patch && SpeedFx.Hash(x / 3, 7) > 0.45f)
                {
                    int hang = 1 + (int)(SpeedFx.Hash(x, 11) * 3f);
                    for (int y = top + 1; y <= top + hang; y++)
                        ice.Put(x, y, SignatureArt.Mix(Algae, IceGlow, (y - top) * 0.15f));
                }
            }
        }

        // Piles of 4 to 6 blocks at fixed world X. Each block sits 2 pixels lower than the one
        // before, tilted by up to ±0.32 rad, with a shadow copy offset by (1, 2).
        foreach (float pileX in new[] { 20f, 352f, 420f, 486f, 560f })
        {
            int n = 4 + rng.Next(3);
            for (int i = 0; i < n; i++)
            {
                float bx = _o2.X + pileX + rng.Next(30) - 15f;
                float by = _o2.Y + IceAt(pileX) - 2f + i * 2;
                float bw = 8 + rng.Next(10);
                float bh = 6 + rng.Next(9 + i * 2);
                float tilt = (rng.Next(9) - 4) * 0.08f;
                // Maps block-local coordinates to texture pixels: across runs from -0.5 to 0.5
                // over the width, and along from 0 at the top edge to 1 at the bottom.
                Vector2 P(float across, float along) =>
                    new Vector2(bx, by) + new Vector2(across * bw, along * bh).Rotated(tilt);
                Vector2[] quad = { P(-0.5f, 0f), P(0.5f, 0f), P(0.5f, 1f), P(-0.5f, 1f) };
                ice.Polygon(Array.ConvertAll(quad, p => p + new Vector2(1f, 2f)), BlockShade);
                ice.Polygon(quad, Block);
                ice.Line(new[] { P(-0.5f, 1f), P(-0.5f, 0.1f) }, BlockLit);
                ice.Line(new[] { P(-0.45f, 1f), P(0.5f, 1f) }, BlockShade);
            }
        }
        _ice2 = ice.Texture();
    }

    /// Ordered-dither blend between two colours in five steps.
    private static Color Pic(Color a, Color b, float k, int x, int y)
    {
        // k scaled to 0..4. The fraction times 16 is compared with a 4 by 4 threshold: (n·7) % 16
        // permutes 0 to 15, so exactly that share of pixels take the next step. Example: k = 0.6
        // gives 2.4, and 7 of 16 pixels blend 0.75 while the rest blend 0.5.
        float steps = Mathf.Clamp(k, 0f, 1f) * 4f;
        int whole = (int)steps;
        bool up = (steps - whole) * 16f > ((y & 3) * 4 + (x & 3)) * 7 % 16;
        return SignatureArt.Mix(a, b, Math.Min(4, up ? whole + 1 : whole) / 4f);
    }

    /// <summary>
    /// Only the Punch look shakes. For 0.06 s after each knock and after the burst, the vertical
    /// offset alternates with Jolt of ±1 at 30 steps per second.
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        if (_look.Way != Way.Punch)
            return Vector2I.One;
        foreach (float knock in new[] { Knock1, Knock2, Burst })
            if (t >= knock && t < knock + 0.06f)
                return new Vector2I(1, 1 + Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1));
        return Vector2I.One;
    }

    /// <summary>
    /// The baked background is drawn first, then the sky and the look's animation. Glints come last
    /// so they sit on top.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        PixelPen pen = Pen(c);
        c.DrawTexture(_close1, Vector2.Zero);
        // Height of the close-up buffer; PaintDewgong uses it to repaint the area below the hole.
        int bottom = _v1.Y + 2;
        Sky1(pen, t);
        Vector2 hole = Close(HoleAt.X, HoleAt.Y);
        float rx = Close(HoleRx);
        float ry = Close(HoleRy);
        if (_look.Way == Way.Punch)
            PaintSeel(c, pen, t, hole, rx, ry);
        else
            PaintDewgong(c, pen, t, hole, rx, ry, bottom);

        foreach (var (at, phase) in _dust)
        {
            // Each glint shows only while its sine is above 0.55, and as a sparkle above 0.93.
            // Glints drift down 4 units per second and sway 2 units.
            float glint = Mathf.Sin(t * 9f + phase);
            if (glint < 0.55f)
                continue;
            Vector2 p = Close(at.X + Mathf.Sin(t + phase) * 2f, at.Y + t * 4f);
            if (glint > 0.93f)
                pen.Sparkle(p.Floor(), Math.Max(1, Close(1f)), Colors.White, null, null);
            else
                pen.Dot(p.Floor(), new Color(Colors.White, 0.8f), 1);
        }
    }

    private void Sky1(PixelPen pen, float t)
    {
        // The sun sits at design point (134, 9) with a halo of radius 34. Two pulsing side spots
        // sit on that halo's left and right.
        Vector2 sun = Close(134f, 9f);
        float r = Close(34f);
        pen.Ring(sun, new Vector2(r, r), new Color(Halo, 0.32f), Math.Max(1, Close(2f)), 0);
        pen.Ring(sun, new Vector2(r - Close(2f), r - Close(2f)), new Color(DogRed, 0.16f), 1, 0);
        foreach (float side in new[] { -1f, 1f })
        {
            Vector2 dog = sun + new Vector2(side * r, Close(1f));
            pen.Oval(dog, new Vector2(Close(2.5f), Close(4f)), new Color(SunGlow, 0.55f + 0.1f * Mathf.Sin(t * 5f)));
            pen.Oval(dog + new Vector2(-side * Close(1f), 0f), new Vector2(Close(1f), Close(3f)), new Color(DogRed, 0.35f));
        }
        pen.Disc(sun, Close(9f), new Color(SunGlow, 0.25f));
        pen.Disc(sun, Close(6f), new Color(SunGlow, 0.5f));
        pen.Disc(sun, Close(3.5f), SunCore);
    }

    /// <summary>
    /// Three rings staggered by 0.08 s, each living 0.4 s while growing from 25% to 100% of most
    /// times the radius and fading. Example: since = 0.2 gives k of 0.5, 0.3 and 0.1.
    /// </summary>
    private static void Ripples(PixelPen pen, Vector2 at, float rx, float ry, float since, float most)
    {
        for (int i = 0; i < 3; i++)
        {
            float k = (since - i * 0.08f) / 0.4f;
            if (k < 0f || k >= 1f)
                continue;
            float grow = 0.25f + 0.75f * k;
            pen.Ring(at, new Vector2(rx * grow * most, Math.Max(1.5f, ry * grow * most)),
                new Color(Colors.White, 0.6f * (1f - k)), 1, 0);
        }
    }

    private void PaintSeel(CanvasItem c, PixelPen pen, float t, Vector2 hole, float rx, float ry)
    {
        int frame = SignatureArt.Step(t, _look.Fps);
        Rect2 b = Sprite.Bounds(frame);
        // Eases up over 0.12 s after Burst to 56% of the sprite height, then eases back down over
        // 0.14 s from Under. Between Breath and Under it also bobs by a whole pixel.
        float rise = SignatureArt.EaseOut((t - Burst) / 0.12f) * (1f - SignatureArt.EaseIn((t - Under) / 0.14f)) * (b.Size.Y * 0.56f)
            + (t > Breath && t < Under ? Mathf.Round(Mathf.Sin((t - Breath) * 12f)) : 0f);
        Vector2 head = _head[Mathf.PosMod(frame, _head.Length)];
        // Places the sprite so its head point sits 2 units right of the hole centre and its top is
        // rise above the hole line.
        var at = new Vector2(Mathf.Floor(hole.X - head.X + Close(2f)), Mathf.Floor(hole.Y - b.Position.Y - rise));

        // Until the burst the hole is capped with skin-tinted ice. Each knock leaves cracks (3
        // lines, then 5) that stay, plus a flash disc lasting 0.06 s.
        if (t < Burst)
        {
            pen.Oval(hole, new Vector2(rx, ry), new Color(Skin, 0.92f));
            pen.Oval(hole + new Vector2(-rx * 0.3f, -ry * 0.3f), new Vector2(rx * 0.4f, ry * 0.3f), new Color(Colors.White, 0.35f));
            foreach (var (when, side) in new[] { (Knock1, 0), (Knock2, 1) })
            {
                if (t < when)
                    continue;
                Vector2 knock = hole + new Vector2(Close(side == 0 ? -3f : 3f), 0f);
                for (int i = 0; i < 3 + side * 2; i++)
                {
                    Vector2 dir = Vector2.FromAngle(i * 1.3f + side);
                    pen.Line(knock.Floor(), (knock + new Vector2(dir.X * rx * (0.4f + 0.12f * i), dir.Y * ry * 0.7f)).Floor(), Colors.White, 1);
                }
                if (t < when + 0.06f)
                    pen.Disc(knock, Close(2f), new Color(Colors.White, 0.6f));
            }
        }
        else
        {
            Ripples(pen, hole, rx, ry, t - Burst, 0.95f);
        }
        // A second set of ripples starts 0.1 s after the dive back under.
        if (t > Under + 0.1f)
            Ripples(pen, hole, rx, ry, t - Under - 0.1f, 1f);

        if (rise >= 1f)
        {
            // The clip runs from the hole's left edge (or 13 units left of the head, if that is
            // further right) to its right edge, and down to just below the hole's centre line.
            // Only the part of the body above the water shows.
            float left = Math.Max(hole.X - rx, at.X + head.X - Close(13f));
            Sprite.DrawClipped(c, frame, at, Colors.White, new Rect2(left, 0f, hole.X + rx - left, hole.Y + 1f), false);
            // Bubbles rise inside the body's span until 0.74 s and are drawn only above the hole
            // line.
            for (int i = 0; i < 4 && t < 0.74f; i++)
            {
                float k = Mathf.PosMod(t * 3f + i * 0.27f, 1f);
                Vector2 bubble = at + new Vector2(head.X - Close(6f) + i * Close(4f), b.Position.Y + Close(4f) + k * rise);
                if (bubble.Y < hole.Y)
                    pen.Dot(bubble.Floor(), Bubble, 1);
            }
            pen.Oval(new Vector2(hole.X + Close(1f), hole.Y), new Vector2(Close(9f), Math.Max(1, Close(1.5f))), new Color(Colors.White, 0.7f));
        }

        float since = t - Burst;
        if (since >= 0f && since < 0.5f)
        {
            foreach (var (vel, off, size) in _shards)
            {
                // Ballistic path: a start offset, velocity scaled to close-up pixels, and gravity
                // of Close(260). A shard is dropped once it falls past the hole's lower edge.
                Vector2 p = hole + new Vector2(off.X * rx / 15f, -Close(2f)) + vel * since * Close(1f) * 0.9f
                    + new Vector2(0f, Close(260f) * since * since);
                if (p.Y > hole.Y + ry)
                    continue;
                int s = Math.Max(1, Close(size));
                pen.Polygon(new[]
                {
                    p, p + new Vector2(s, -s * 0.5f), p + new Vector2(s * 1.4f, s * 0.6f), p + new Vector2(0f, s),
                }, Skin);
                pen.Dot(p.Floor(), Colors.White, 1);
            }
            for (int i = 0; i < 10; i++)
            {
                // i * 37 % 30 binds before + 70. Example: i = 1 gives 70 + 7, a speed of
                // Close(77).
                Vector2 vel = Vector2.FromAngle(-Mathf.Pi / 2f + (i - 4.5f) * 0.22f) * Close(70 + i * 37 % 30);
                Vector2 p = hole + new Vector2((i - 4.5f) * Close(2f), -Close(2f)) + vel * since
                    + new Vector2(0f, Close(300f) * since * since);
                if (p.Y < hole.Y + ry)
                    pen.Dot(p.Floor(), i % 3 == 0 ? Colors.White : Bubble, Math.Max(1, Close(1f)));
            }
        }

        // The breath cloud runs 0.5 s from Breath and needs the body above water. Two blobs drift
        // right and up from the mouth with a one-pixel shadow, fading linearly.
        float puff = (t - Breath) / 0.5f;
        if (puff > 0f && puff < 1f && rise >= 1f)
        {
            Vector2 mouth = at + _mouth[Mathf.PosMod(frame, _mouth.Length)]
                + new Vector2(Close(4f) + puff * Close(18f), -Close(2f) - SignatureArt.EaseOut(puff) * Close(26f));
            (Vector2, Vector2)[] cloud =
            {
                (mouth, new Vector2(Close(4f) + puff * Close(7f), Close(3f) + puff * Close(5f))),
                (mouth + new Vector2(Close(5f), -Close(2f)), new Vector2(Close(3f) + puff * Close(4f), Close(3f) + puff * Close(3f))),
            };
            (Vector2, Vector2)[] shadow = Array.ConvertAll(cloud,
                q => (q.Item1 + new Vector2(0f, 1f), q.Item2 + Vector2.One));
            pen.Blob(shadow, new Color(RidgeShade, 0.9f * (1f - puff)));
            pen.Blob(cloud, new Color(Puff, 0.95f * (1f - puff)));
        }
    }

    private void PaintDewgong(CanvasItem c, PixelPen pen, float t, Vector2 hole, float rx, float ry, int bottom)
    {
        // Slow 8 fps frames while dozing before Stir, then the look's own rate.
        int frame = t < Stir ? SignatureArt.Step(t, 8f) : SignatureArt.Step(t, _look.Fps);
        Rect2 b = Sprite.Bounds(frame);
        Vector2 start = Close(50f, 64f);
        // The slide eases over 0.18 s, moving from the start point to 4 units left of the hole
        // with a 3-unit hop. The sink starts 0.16 s later over 0.24 s, dropping 34 units and
        // tipping up to 1.4 rad.
        float slide = SignatureArt.EaseBoth((t - Slide) / 0.18f);
        float sink = SignatureArt.EaseIn((t - Slide - 0.16f) / 0.24f);
        float tip = 1.4f * sink;
        Vector2 pos = start.Lerp(new Vector2(hole.X - Close(4f), start.Y), slide)
            + new Vector2(0f, -Close(3f) * Mathf.Sin(Mathf.Pi * slide) + sink * Close(34f));
        // Anchors the bounds' bottom centre on pos.
        var at = new Vector2(Mathf.Floor(pos.X - b.GetCenter().X), Mathf.Floor(pos.Y - b.End.Y));

        if (t < Gone)
        {
            Vector2 pivot = at + b.GetCenter();
            if (slide < 1f)
                pen.Oval(new Vector2(at.X + b.GetCenter().X, start.Y + 1f).Floor(),
                    new Vector2(b.Size.X * 0.42f, Close(2f)), new Color(RidgeShade, 0.6f * (1f - slide)));
            if (t < Slide)
                Sprite.Draw(c, frame, at, Colors.White, false, 0, int.MaxValue, false);
            else
                Sprite.DrawTurned(c, frame, at, Colors.White, tip, pivot, false);
            // Once sinking, the close-up background below the hole line is repainted over the
            // sprite. This hides the part of the body that has gone under, and a foam line marks
            // the entry.
            if (t >= Slide + 0.16f)
            {
                var below = new Rect2(0f, hole.Y, _v1.X + 2, bottom - hole.Y);
                c.DrawTextureRectRegion(_close1, below, below, null, false, true);
                pen.Oval(new Vector2(hole.X, hole.Y + 1f), new Vector2(Close(10f), Math.Max(1, Close(1.5f))), new Color(Colors.White, 0.7f));
            }
        }
        // Ripples for entering the hole, then for the final plunge just before Gone.
        if (t >= Slide + 0.1f)
            Ripples(pen, hole, rx, ry, t - Slide - 0.1f, 0.9f);
        if (t >= Gone - 0.04f)
            Ripples(pen, hole, rx, ry, t - Gone + 0.04f, 1f);

        float splash = t - 0.84f;
        // Splash frame for 0.3 s from 0.84 s. The first of the two numbers after false goes from
        // 96 down to 0 within 0.08 s, and alpha fades over the last 0.15 s.
        if (splash >= 0f && splash < 0.3f)
            WaterSheet.Draw(c, Splash, hole.Floor() + new Vector2(0f, Close(1f)), 90, false,
                96 - (int)(96f * Math.Min(1f, splash / 0.08f)), 96,
                new Color(Colors.White, 1f - Mathf.Clamp((splash - 0.15f) / 0.15f, 0f, 1f)));

        // Three sleep marks cycle 1.6 times per second, a third apart, rising and fading, and
        // switch to the next frame past halfway. After Stir only marks in the first 40% of their
        // cycle are drawn.
        if (t < 0.48f)
        {
            Vector2 head = at + _head[Mathf.PosMod(frame, _head.Length)];
            for (int i = 0; i < 3; i++)
            {
                float k = Mathf.PosMod(t * 1.6f + i / 3f, 1f);
                if (t > Stir && k > 0.4f)
                    continue;
                Vector2 z = head + new Vector2(Close(4f) + k * Close(14f), -Close(2f) - k * Close(18f));
                StatusSheet.Draw(c, Zz + (k > 0.5f ? 1 : 0), z.Floor(), 48, false, 0, 96,
                    new Color(Colors.White, 1f - k * k));
            }
        }
    }

    /// <summary>
    /// Camera X offset: zero before StageFrom, then Pace per second until ExitFrom. After that the
    /// brake term b - b²/0.6 slows the camera to a stop over 0.3 s; at b = 0.3 it adds 0.15·96 =
    /// 14.4 pixels.
    /// </summary>
    private static float Cam(float t)
    {
        float run = Math.Min(t, ExitFrom) - StageFrom;
        if (run < 0f)
            return 0f;
        float brake = Mathf.Clamp(t - ExitFrom, 0f, 0.3f);
        return Pace * (run + brake - brake * brake / 0.6f);
    }

    /// <summary>
    /// Swimmer position in stage coordinates: a bob of ±2.5 pixels, rounded, at 1.5 Hz around Lane.
    /// </summary>
    private Vector2 Swim(float t, int frame)
    {
        float bob = Mathf.Sin((t - StageFrom) * Mathf.Tau * 1.5f);
        var p = new Vector2(HomeX, Lane + Mathf.Round(bob * 2.5f));
        if (_look.Way == Way.Punch)
        {
            Rect2 b = Sprite.Bounds(frame);
            // The target Y puts the head point one pixel below the patch underside, because the
            // head sits centre.Y - head.Y above the bounds centre.
            float under = IceAt(_patchX) + 1f + (b.GetCenter().Y - _head[Mathf.PosMod(frame, _head.Length)].Y);
            // Eases up over 0.26 s from Rise, holds, then eases back over 0.4 s starting 0.08 s
            // after PunchAt.
            float up = SignatureArt.EaseBoth((t - Rise) / 0.26f) * (1f - SignatureArt.EaseBoth((t - PunchAt - 0.08f) / 0.4f));
            p.Y = Mathf.Round(Mathf.Lerp(p.Y, under, up));
        }
        float exit = t - ExitFrom;
        // Accelerates off to the right at exit. Example: 0.2 s in gives 8 + 36 = 44 pixels.
        if (exit > 0f)
            p.X += 40f * exit + 900f * exit * exit;
        return p;
    }

    public override Vector2I StageView(float t)
    {
        // A vertical jolt for 0.12 s after the ice breaks, Punch look only.
        float since = t - PunchAt;
        if (_look.Way == Way.Punch && since >= 0f && since < 0.12f)
            return new Vector2I(0, Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1));
        return Vector2I.Zero;
    }

    /// <summary>
    /// The card slides in from screen.X + 50 pixels right to rest over 0.28 s after CardFrom, then
    /// slides out by screen.X over 0.3 s after ExitFrom.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen) =>
        new(Snap((screen.X + 50f) * (1f - Mathf.Clamp((t - CardFrom) / 0.28f, 0f, 1f))
            + screen.X * Mathf.Clamp((t - ExitFrom) / 0.3f, 0f, 1f)), 0f);

    /// <summary>
    /// Paint order sets the layering. Back snow, light shafts and the scrolled ice come first, then
    /// the waterline, rivals, the punch hole, shoal and wake. The swimmer and its tints follow,
    /// with front snow last.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        PixelPen pen = Pen(c);
        // Rounded so the scrolled ice and every converted X land on whole pixels.
        float cam = Mathf.Round(Cam(t));
        Vector2 o = _o2;
        // Converts a world X to a screen X under the current camera.
        float X(float world) => o.X + world - cam;

        c.DrawTexture(_water2, Vector2.Zero);
        foreach (var (p, fall, layer) in _snow)
        {
            if (layer == 2)
                continue;
            // Back layers scroll at half the camera speed and wrap over _width2 + 80, shifted 40
            // left so flakes wrap off-screen.
            var s = new Vector2(Mathf.PosMod(p.X - cam * 0.5f, _width2 + 80) - 40f, Mathf.PosMod(p.Y + fall * t, _height2));
            pen.Dot(s.Floor(), new Color(Bubble, 0.35f), 1);
        }

        bool punched = _look.Way == Way.Punch && t >= PunchAt;
        // Wide openings (over 40) start their shaft at SurfaceRow with alpha 0.13; narrow ones
        // start at row 28 with 0.16.
        foreach (var (hx, hw) in _holes)
            ShaftDown(pen, X(hx), hw, t, hw > 40f ? 0.13f : 0.16f, hw > 40f ? SurfaceRow : 28);
        if (punched)
            ShaftDown(pen, X(_patchX - 5f), 10f, t, 0.24f * SignatureArt.EaseOut((t - PunchAt) / 0.2f), 16);

        c.DrawTexture(_ice2, new Vector2(-cam, 0f));

        int surface = _o2.Y + SurfaceRow;
        // Clips the lead's span to the screen, then draws a waving white waterline and a lighter
        // row under every third world column.
        for (float x = Math.Max(0f, X(LeadX)); x < Math.Min(_width2, X(LeadX + LeadW)); x++)
        {
            int wave = (int)Mathf.Round(Mathf.Sin((x + cam) * 0.3f + t * 7f));
            pen.Dot(new Vector2(x, surface + wave), Colors.White, 1);
            if ((int)(x + cam) % 3 == 0)
                pen.Dot(new Vector2(x, surface + 1 + wave), new Color(IceGlow, 0.6f), 1);
        }
        Rivals(pen, c, t, X(LeadX), surface);

        // After the punch, a 10-pixel column is cut through the ice as sky with a white lip. Two
        // short sheet animations play at 14 fps, and shards fly, disappearing after 1.2 s and
        // fading over the last 0.3 s.
        if (punched)
        {
            float since = t - PunchAt;
            float px = X(_patchX);
            float top = o.Y + IceAt(_patchX);
            pen.Box(new Rect2(px - 5f, 0f, 10f, top + 1f), LeadSky);
            pen.Box(new Rect2(px - 5f, top, 10f, 1f), Colors.White);
            int step = SignatureArt.Step(since, 14f);
            if (step < 5)
                IceSheet.Draw(c, Shard + step, new Vector2(px, top + 4f).Floor(), 48, false, 0, 96, null);
            if (step < 4)
                IceSheet.Draw(c, 3 + step, new Vector2(px, top + 6f).Floor(), 48, false, 0, 96, new Color(Colors.White, 0.85f));
            foreach (var (vel, off, size) in _shards)
            {
                Vector2 p = new Vector2(px + off.X * 0.4f, top + 2f) + new Vector2(vel.X * 0.3f, -vel.Y * 0.2f) * since
                    + new Vector2(0f, 60f * since * since);
                if (since > 1.2f || p.Y > _height2)
                    continue;
                pen.Box(new Rect2(p.Floor(), new Vector2(size, size)),
                    new Color(size == 1 ? Colors.White : Block, since < 0.9f ? 1f : (1.2f - since) / 0.3f));
            }
        }

        // The shoal sits at world X 262, 64 pixels below the stage origin.
        Shoal(pen, t, X(262f), o.Y + 64f);

        int frame = SignatureArt.Step(t, _look.Fps);
        Rect2 b = Sprite.Bounds(frame);
        Vector2 swim = Swim(t, frame);
        Vector2 at = (o + swim - b.GetCenter()).Floor();
        Wake(pen, t, cam);
        // A full turn eased over RollFor. Mid-roll the turn uses the roll angle; otherwise a small
        // lean, up to -0.12 rad during the Punch rise or a 1.5 Hz sway for Roll.
        float roll = _look.Way == Way.Roll ? Mathf.Tau * SignatureArt.EaseBoth((t - RollFrom) / RollFor) : 0f;
        float lean = _look.Way == Way.Punch
            ? -0.12f * Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - Rise) / 0.76f, 0f, 1f))
            : 0.04f * Mathf.Sin((t - StageFrom) * Mathf.Tau * 1.5f);
        float turn = roll > 0f && roll < Mathf.Tau ? roll : lean;
        Vector2 pivot = at + b.GetCenter();
        // Three passes share one turn and pivot: a rim-lit copy one pixel up, the plain sprite,
        // then a faint under-water tint.
        Sprite.DrawTurned(c, frame, at + new Vector2(0f, -1f), new Color(RimLight, 0.75f), turn, pivot + new Vector2(0f, -1f), true);
        Sprite.DrawTurned(c, frame, at, Colors.White, turn, pivot, false);
        Sprite.DrawTurned(c, frame, at, new Color(UnderTint, 0.2f), turn, pivot, true);

        // Takes the strongest shaft over the pivot; the punched hole counts 1.4 times.
        float washed = 0f;
        foreach (var (hx, hw) in _holes)
            washed = Mathf.Max(washed, Washed(X(hx), hw, pivot));
        if (punched)
            washed = Mathf.Max(washed, Washed(X(_patchX - 5f), 10f, pivot) * 1.4f);
        if (washed > 0f)
            Sprite.DrawTurned(c, frame, at, new Color(Shaft, 0.3f * washed), turn, pivot, true);

        // While rolling, six bubbles circle the body on an ellipse at 1.2 times the roll angle.
        if (roll > 0f && roll < Mathf.Tau)
        {
            for (int i = 0; i < 6; i++)
            {
                float a = roll * 1.2f + i * Mathf.Tau / 6f;
                Vector2 ring = (pivot + new Vector2(Mathf.Cos(a) * b.Size.X * 0.55f, Mathf.Sin(a) * b.Size.Y * 0.5f)).Floor();
                pen.Ring(ring, 1.5f, new Color(Bubble, 0.8f), 1);
            }
        }

        foreach (var (p, fall, layer) in _snow)
        {
            if (layer != 2)
                continue;
            // The front layer moves at 1.3 times the camera and falls twice as fast.
            var s = new Vector2(Mathf.PosMod(p.X - cam * 1.3f, _width2 + 80) - 40f, Mathf.PosMod(p.Y + fall * 2f * t, _height2));
            pen.Box(new Rect2(s.Floor(), new Vector2(2f, 1f)), new Color(Bubble, 0.6f));
        }
    }

    /// <summary>
    /// Draws nothing when alpha is zero or the slanted shaft lies fully off-screen. The shaft leans
    /// right 0.35 pixels per pixel of depth and widens 0.08 per pixel on each side; a brighter core
    /// covers the middle 40% down to 60% depth.
    /// </summary>
    private void ShaftDown(PixelPen pen, float x, float w, float t, float alpha, int from)
    {
        if (alpha <= 0f || x > _width2 + 10 || x + w + 0.35f * _height2 < -10f)
            return;
        float top = _o2.Y + from;
        float bottom = _height2;
        float flicker = 1f + 0.15f * Mathf.Sin(t * 3f + x * 0.1f);
        float d = bottom - top;
        pen.Polygon(new[]
        {
            new Vector2(x, top), new Vector2(x + w, top),
            new Vector2(x + w + 0.35f * d + d * 0.08f, bottom), new Vector2(x + 0.35f * d - d * 0.08f, bottom),
        }, new Color(Shaft, alpha * flicker));
        pen.Polygon(new[]
        {
            new Vector2(x + w * 0.3f, top), new Vector2(x + w * 0.7f, top),
            new Vector2(x + w * 0.7f + 0.35f * d * 0.6f, top + d * 0.6f), new Vector2(x + w * 0.3f + 0.35f * d * 0.6f, top + d * 0.6f),
        }, new Color(Shaft, alpha * 0.7f * flicker));
    }

    private float Washed(float x, float w, Vector2 p)
    {
        // Depth is measured from two rows above IceFoot, not from the shaft's own start row.
        float depth = p.Y - (_o2.Y + IceFoot - 2);
        float left = x + 0.35f * depth - depth * 0.08f;
        float right = x + w + 0.35f * depth + depth * 0.08f;
        // Uses ShaftDown's slant at the point's depth with a 6-pixel margin. The result is all or
        // nothing: 0.6 for wide shafts, 1 for narrow ones.
        if (p.X < left - 6f || p.X > right + 6f)
            return 0f;
        return w > 40f ? 0.6f : 1f;
    }

    private void Rivals(PixelPen pen, CanvasItem c, float t, float lead, int surface)
    {
        float run = t - StageFrom;
        foreach (var (ahead, who) in new[] { (74f, 0), (30f, 1) })
        {
            // Two divers start 74 and 30 pixels ahead of the lead's left edge and drift 8 pixels
            // per second. They jitter one pixel at 24 steps per second in opposite directions.
            float x = lead + ahead + 8f * run + (SignatureArt.Step(t, 24f) % 2 == 0 ? 1 : 0) * (who == 0 ? 1 : -1);
            if (x < -30f || x > _width2 + 30)
                continue;
            var body = new Vector2(Mathf.Floor(x), surface + 4);
            int kick = SignatureArt.Step(t + who * 0.05f, 14f) % 2;
            // Frost builds over 1.4 s of stage time: the suit tints and up to six frost dots
            // appear.
            float frosted = Mathf.Clamp(run / 1.4f, 0f, 1f);
            Color suit = SignatureArt.Mix(Swimmer, Frost, 0.35f * frosted);
            // The figure is drawn twice: a frost-coloured copy one pixel up, then the suit over
            // it, leaving a light top edge.
            foreach (var (shift, col) in new[] { (new Vector2(0f, -1f), Frost), (Vector2.Zero, suit) })
            {
                Vector2 P(float dx, float dy) => (body + shift + new Vector2(dx, dy)).Floor();
                pen.Oval(P(0f, 0f), new Vector2(9f, 4f), col);
                pen.Disc(P(10f, -3f), 4f, col);
                pen.Line(P(-6f, 2f), P(-14f, 6 + kick * 4), col, 2);
                pen.Line(P(-4f, 3f), P(-12f, 10 - kick * 4), col, 2);
                pen.Line(P(5f, 2f), P(10 + kick * 3, 8f), col, 2);
            }
            for (int i = 0; i < (int)(6f * frosted); i++)
                pen.Dot((body + new Vector2(-8 + i * 3, -3 + i % 2)).Floor(), Colors.White, 1);
            // Each diver shows an ice frame only on steps where the step number mod 5 equals its
            // index. The frame runs through 13 to 22.
            if (SignatureArt.Step(t, 12f) % 5 == who)
                IceSheet.Draw(c, 13 + SignatureArt.Step(t, 12f) % 10, (body + new Vector2(2f, -6f)).Floor(), 48, false, 0, 96, null);
            for (int i = 0; i < 3; i++)
            {
                float k = Mathf.PosMod(t * 2.2f + i * 0.33f + who * 0.2f, 1f);
                Vector2 bubble = (body + new Vector2(13f + Mathf.Sin(k * 9f + i) * 1.5f, 2f - k * 6f)).Floor();
                pen.Ring(bubble, 1f, new Color(Bubble, 0.9f), 1);
            }
        }
    }

    private void Shoal(PixelPen pen, float t, float x, float y)
    {
        if (x < -60f || x > _width2 + 60)
            return;
        var centre = new Vector2(x + 6f * Mathf.Sin(t * 1.7f), y + 3f * Mathf.Sin(t * 2.3f));
        // Scatter is 1 once the shoal centre is within 30 pixels right of the swimmer's home
        // screen X. It falls to 0 at 80 pixels.
        float scatter = SignatureArt.EaseOut(Mathf.Clamp(1f - (centre.X - HomeX - _o2.X - 30f) / 50f, 0f, 1f));
        foreach (var (off, phase) in _shoal)
        {
            // Fish are pushed outward 40 pixels times scatter, and lifted too, upper fish three
            // times as much as lower ones.
            Vector2 p = centre + off + off.Normalized() * 40f * scatter
                + new Vector2(0f, -26f * scatter * (off.Y < 0f ? 1.2f : 0.4f));
            // Fish turn only while calm, scatter under 0.2.
            bool flip = Mathf.Sin(t * 0.9f + phase * 0.2f) < 0.3f && scatter < 0.2f;
            Vector2 at = p.Floor();
            pen.Box(new Rect2(at, new Vector2(3f, 1f)), Fish);
            pen.Dot(at + new Vector2(flip ? 0 : 2, -1f), FishBack, 1);
            if (SignatureArt.Step(t + phase, 10f) % 6 == 0)
                pen.Dot(at + new Vector2(1f, 0f), Colors.White, 1);
        }
    }

    private void Wake(PixelPen pen, float t, float cam)
    {
        Vector2 o = _o2;
        // Twenty-four bubbles are born 0.12 s apart from 0.45 s, each living 1.4 s. Each is placed
        // from the swimmer's position and camera at its birth time, so it stays in the world as
        // the camera moves.
        for (int i = 0; i < 24; i++)
        {
            float born = 0.45f + i * 0.12f;
            float age = t - born;
            if (age < 0f || age > 1.4f)
                continue;
            int frame = SignatureArt.Step(born, _look.Fps);
            Rect2 b = Sprite.Bounds(frame);
            Vector2 swim = Swim(Math.Max(born, StageFrom), frame);
            // Every third bubble leaves the mouth and rises at 22 per second. The rest leave the
            // tail, 48% of the width back, rising 9 per second and drifting back 8.
            bool breath = i % 3 == 0;
            Vector2 p = breath
                ? swim - b.GetCenter() + _mouth[Mathf.PosMod(frame, _mouth.Length)]
                : swim + new Vector2(-b.Size.X * 0.48f, i % 2 * 4 - 2);
            float worldX = p.X + Cam(Math.Max(born, StageFrom));
            Vector2 s = o + new Vector2(worldX - cam - (breath ? 0f : age * 8f),
                p.Y - age * (breath ? 22 : 9) + Mathf.Sin(age * 8f + i) * 1.2f);
            // Bubbles within 30 rows of the stage origin are skipped, so none are drawn up in the
            // ice.
            if (s.Y < o.Y + 30f)
                continue;
            pen.Ring(s.Floor(), breath ? 1.5f : 1f, new Color(Bubble, 0.9f * (1f - age / 1.4f)), 1);
        }
    }

    /// <summary>
    /// Punch look only: a flash of 0.3 from the burst until 0.38 s, and of 0.35 from the punch
    /// until 2.29 s.
    /// </summary>
    public override float Flash(float t)
    {
        if (_look.Way == Way.Punch && t >= Burst && t < 0.38f)
            return Bright(0.3f);
        if (_look.Way == Way.Punch && t >= PunchAt && t < 2.29f)
            return Bright(0.35f);
        return 0f;
    }
}
