/*
 * Paints a two-view dusk pier cutaway for a crab species and plays its sound cues. Load accepts
 * the scene only when the species has a Look and the strike sheet is present, then finds claw-tip
 * points in every sprite frame. Bake sizes both views and pre-renders the static layers (close
 * backdrop, stage sky, sea and a tiling pier strip) into textures. PaintClose and PaintStage then
 * draw each frame from time t over those textures. Close-view positions are written in design
 * units and mapped through C, which scales by _k and offsets by _c0. Stage positions are layout
 * pixels offset by _o2, so Load must run before Bake, and Bake before either paint method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A pier at dusk.
///
/// Close view: Krabby walks the pier boards toward the camera between two
/// converging railings lined with posts and lamps. Rivals stand nearby. It
/// strikes its claws, and at the bump it dashes off to the right.
///
/// Stage view: a side-on pier over the sea, with a sun and a lighthouse on the
/// headland. Krabby shuffles on a box, climbs onto the rail, scoots along it,
/// drops to the deck and dashes away. A gull takes off as it goes by.
///
/// Either way the sprite is the species' own sheet, pivoted at its feet.
/// </summary>
public sealed class SidewaysScene : CutawayScene
{
    /// <summary>
    /// One species' look: the texel size it paints at close up, its frame
    /// rate, how far it rocks, and whether it lands heavily.
    /// </summary>
    private sealed record Look(int Texel, float Fps, float Rock, bool Heavy);

    /// <summary>The dusk sky, from the top down to the horizon.</summary>
    private static readonly Color[] Dusk =
    {
        SignatureArt.Rgb(0x22, 0x24, 0x5C), SignatureArt.Rgb(0x4A, 0x34, 0x76),
        SignatureArt.Rgb(0x94, 0x48, 0x7C), SignatureArt.Rgb(0xE4, 0x70, 0x6C),
        SignatureArt.Rgb(0xFF, 0xA8, 0x60), SignatureArt.Rgb(0xFF, 0xD6, 0x84),
    };

    /// <summary>
    /// The sea below the horizon: hot nearest the sun, darkening toward
    /// the viewer.
    /// </summary>
    private static readonly Color[] Water =
    {
        SignatureArt.Rgb(0xF0, 0x96, 0x6E), SignatureArt.Rgb(0xAA, 0x60, 0x78),
        SignatureArt.Rgb(0x5C, 0x3E, 0x70), SignatureArt.Rgb(0x30, 0x2A, 0x60),
        SignatureArt.Rgb(0x1E, 0x1E, 0x48),
    };

    /// <summary>
    /// Shared palette for both views; the Rim colours are drawn one pixel offset just before a
    /// silhouette, so only a sunlit edge of them stays visible.
    /// </summary>
    private static readonly Color Sun = SignatureArt.Rgb(0xFF, 0xF0, 0xBA);
    private static readonly Color SunGlow = SignatureArt.Rgb(0xFF, 0xC4, 0x78);
    private static readonly Color Glitter = SignatureArt.Rgb(0xFF, 0xDE, 0x96);
    private static readonly Color Wave = SignatureArt.Rgb(0x96, 0x70, 0xA4);
    private static readonly Color Cloud = SignatureArt.Rgb(0x84, 0x4A, 0x78);
    private static readonly Color CloudLit = SignatureArt.Rgb(0xFF, 0xA0, 0x82);
    private static readonly Color Headland = SignatureArt.Rgb(0x34, 0x28, 0x54);
    private static readonly Color Beam = SignatureArt.Rgb(0xFF, 0xF6, 0xC8);
    private static readonly Color Plank = SignatureArt.Rgb(0x9C, 0x70, 0x5C);
    private static readonly Color PlankDark = SignatureArt.Rgb(0x80, 0x5A, 0x50);
    private static readonly Color Seam = SignatureArt.Rgb(0x46, 0x2E, 0x34);
    private static readonly Color Wood = SignatureArt.Rgb(0x42, 0x2A, 0x3A);
    private static readonly Color WoodLit = SignatureArt.Rgb(0x7A, 0x4E, 0x50);
    private static readonly Color Iron = SignatureArt.Rgb(0x28, 0x20, 0x36);
    private static readonly Color RimSun = SignatureArt.Rgb(0xFF, 0xBE, 0x7A);
    private static readonly Color Lamp = SignatureArt.Rgb(0xFF, 0xEC, 0xB0);
    private static readonly Color LampGlow = SignatureArt.Rgb(0xFF, 0xC8, 0x78);
    private static readonly Color Rival = SignatureArt.Rgb(0x32, 0x22, 0x3E);
    private static readonly Color EyeShine = SignatureArt.Rgb(0xFF, 0xEC, 0xC8);
    private static readonly Color Foam = SignatureArt.Rgb(0xEC, 0xEC, 0xFF);
    private static readonly Color Dust = SignatureArt.Rgb(0xC4, 0xA0, 0x96);
    private static readonly Color GullWhite = SignatureArt.Rgb(0xF0, 0xE8, 0xEC);
    private static readonly Color GullWing = SignatureArt.Rgb(0x96, 0x92, 0xAA);
    private static readonly Color Beak = SignatureArt.Rgb(0xFA, 0xC4, 0x46);

    /// <summary>
    /// Bunting colours; PaintStage indexes them modulo the array length, so entries can be added or
    /// removed freely.
    /// </summary>
    private static readonly Color[] Flags =
    {
        SignatureArt.Rgb(0xE8, 0x48, 0x48), SignatureArt.Rgb(0xFC, 0xCC, 0x54),
        SignatureArt.Rgb(0x50, 0x96, 0xE6), SignatureArt.Rgb(0xF6, 0xF4, 0xF0),
    };

    /// <summary>
    /// Load rejects the scene when this sheet's Sheet is null, so PaintClose draws it without a
    /// further check.
    /// </summary>
    private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");

    /// <summary>
    /// The species this scene has a look for. Kingler paints bigger,
    /// animates slower, rocks more and lands heavily.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["krabby"] = new Look(8, 24f, 0.05f, false),
        ["kingler"] = new Look(6, 20f, 0.09f, true),
    };

    /// <summary>
    /// Close-view design geometry before scaling by C: the horizon row, the perspective depth
    /// constant used as Floor1 / depth, the boards' half width and the post height.
    /// </summary>
    private const float Horizon1 = 34f;
    private const float Floor1 = 56f;
    private const float Half1 = 90f;
    private const float Rail1 = 30f;
    /// <summary>
    /// Dolly is the speed in depth units per second at which boards and posts slide toward the
    /// camera; PostGap is the depth between posts.
    /// </summary>
    private const float Dolly = 0.9f;
    private const float PostGap = 0.7f;
    /// <summary>
    /// Close-view times in seconds: Squeeze brings the near rivals in, LookLeft to LookRight is the
    /// focus window, Clack sparks the claws, Out starts the dash and Bump fires the jolt and strike
    /// flash.
    /// </summary>
    private const float Squeeze = 0.18f;
    private const float LookLeft = 0.30f;
    private const float LookRight = 0.42f;
    private const float Froth = 0.5f;
    private const float Clack = 0.72f;
    private const float Out = 0.80f;
    private const float Bump = 0.94f;
    /// <summary>
    /// Stage rows in layout pixels below _o2.Y: the horizon where the sea starts, the rail top, the
    /// mid rail, the deck and the water line.
    /// </summary>
    private const int Horizon = 84;
    private const int RailTop = 92;
    private const int RailMid = 107;
    private const int Deck = 122;
    private const int WaterLine = 160;

    /// <summary>How fast the stage camera pans, in pixels a second.</summary>
    private const float Pack = 110f;

    /// <summary>One tiling period of the pier, in pixels.</summary>
    private const int Period = 96;

    /// <summary>
    /// Stage phase times in seconds; Feet picks its segment by comparing t against these in turn,
    /// so they must stay in increasing order.
    /// </summary>
    private const float Climb = 1.24f;
    private const float Rail = 1.50f;
    private const float Flap = 2.10f;
    private const float Drop = 2.50f;
    private const float Land = 2.64f;

    /// <summary>Where Krabby's path runs, in stage columns.</summary>
    private const float BoxX = 120f;
    /// <summary>
    /// The rail run spans RailFrom to RailTo, the drop lands at DownX, SunX places the sun and its
    /// glitter column, and GullX is where the gull perches.
    /// </summary>
    private const float RailFrom = 128f;
    private const float RailTo = 250f;
    private const float DownX = 262f;
    private const float SunX = 236f;
    private const float GullX = 362f;

    /// <summary>The strike sheet's frame shown at the bump.</summary>
    private const int Burst = 0;

    /// <summary>The claw tips, per frame of the sheet.</summary>
    private Vector2[] _clawL = Array.Empty<Vector2>();
    private Vector2[] _clawR = Array.Empty<Vector2>();

    /// <summary>
    /// Set by Load; Cues, CloseTexel, PaintClose and StageView all read it.
    /// </summary>
    private Look _look = null!;
    /// <summary>
    /// _v1 is the close canvas size in cells, _o2 the stage layout origin, and _c0 the close-canvas
    /// pixel where design point (0, 0) lands.
    /// </summary>
    private Vector2I _v1;
    private Vector2I _o2;
    private Vector2 _c0;
    /// <summary>
    /// Stage canvas size, four pixels larger than the cells in each dimension; the stage textures
    /// and loops use these as their extent.
    /// </summary>
    private int _width2;
    private int _height2;
    /// <summary>
    /// Pixels per design unit, 8 / Texel: 1 for Texel 8 and about 1.33 for Texel 6.
    /// </summary>
    private float _k;
    private ImageTexture _back1 = null!;
    private ImageTexture _sky1 = null!;
    private ImageTexture _sea1 = null!;
    private ImageTexture _pier1 = null!;
    /// <summary>
    /// Afterimage colours taken from the sprite; the trails alternate between them.
    /// </summary>
    private Color _trail;
    private Color _trail2;

    /// <summary>
    /// Returning false leaves _look and the claw tables unset, so nothing that reads them may run
    /// after a failed load.
    /// </summary>
    protected override bool Load()
    {
        if (!Looks.TryGetValue(Species, out var look) || StrikeSheet.Sheet == null)
        {
            return false;
        }
        _look = look;
        _k = 8f / look.Texel;

        // The claw tips: the topmost solid pixel in the left and right
        // parts of each frame.
        int frames = Sprite.Count;
        _clawL = new Vector2[frames];
        _clawR = new Vector2[frames];
        for (int f = 0; f < frames; f++)
        {
            var box = Sprite.Bounds(f);
            // Each claw is searched in its own 45% of the frame's bounds, and the middle 10% is
            // skipped. For example, with bounds starting at x 10 and 40 wide, the left scan covers
            // columns 10 to 27 and the right one 32 to 49.
            _clawL[f] = Topmost(f, (int)box.Position.X, (int)(box.Position.X + box.Size.X * 0.45f), box);
            _clawR[f] = Topmost(f, (int)(box.End.X - box.Size.X * 0.45f), (int)box.End.X, box);
        }

        _trail = Sprite.Lightest;
        _trail2 = Sprite.Commonest;
        return true;
    }

    /// <summary>
    /// Scans rows top to bottom and, within a row, columns x0 up to but not including x1. It
    /// returns the first solid pixel in frame coordinates, which PaintClose adds to the sprite's
    /// draw position. When no pixel is solid, for instance in an empty or zero-width range, it
    /// falls back to the bounds centre.
    /// </summary>
    private Vector2 Topmost(int f, int x0, int x1, Rect2 b)
    {
        for (int y = (int)b.Position.Y; y < (int)b.End.Y; y++)
        {
            for (int x = x0; x < x1; x++)
            {
                if (Sprite.Solid(f, x, y))
                {
                    return new Vector2(x, y);
                }
            }
        }
        return b.GetCenter();
    }

    public override int CloseTexel => _look.Texel;

    public override Color NameEdge => SignatureArt.Rgb(0x96, 0x28, 0x36);

    /// <summary>
    /// Built afresh on every read and sorted by At, so entries may be listed in any order. Because
    /// it reads _look for the stomp volume, it is valid only after a successful Load.
    /// </summary>
    public override CutawayCue[] Cues => new List<CutawayCue>
    {
        CutawayCue.Sound(0.00f, "DUN_Tile_Step", 0.4f),
        CutawayCue.Sound(0.04f, "DUN_Surf", 0.2f),
        CutawayCue.Sound(0.22f, "DUN_Bounced", 0.45f),
        CutawayCue.Sound(LookLeft, "DUN_Leer", LookLeft),
        CutawayCue.Sound(0.50f, "DUN_Absorb", 0.4f),
        CutawayCue.Sound(0.71000004f, "DUN_Cut", 0.55f),
        CutawayCue.Cry(0.78000003f, 0.75f),
        CutawayCue.Sound(Out, "DUN_Double_Team", 0.5f),
        CutawayCue.Sound(0.93f, "DUN_Hit_Neutral", 0.6f),
        CutawayCue.Sound(0.98f, "DUN_Confused", 0.35f),
        CutawayCue.Sound(1.0699999f, "DUN_Tile_Step", 0.45f),
        CutawayCue.Sound(1.0899999f, "DUN_Surf", 0.25f),
        CutawayCue.Sound(Climb, "DUN_Rock_Climb", 0.5f),
        CutawayCue.Sound(1.55f, "DUN_Tile_Step", 0.5f),
        CutawayCue.Sound(Flap, "DUN_Fly", 0.45f),
        CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.45f),
        CutawayCue.Sound(2.6200001f, "DUN_Stomp", _look.Heavy ? 0.7f : 0.4f),
        CutawayCue.Sound(2.93f, "DUN_Speed_Up", 0.45f),
    }.OrderBy(static c => c.At).ToArray();

    /// <summary>
    /// Scales a design length to close-canvas pixels.
    /// </summary>
    private float C(float x) => x * _k;

    /// <summary>
    /// Maps a design point to a close-canvas pixel: with _k 1 and _c0 (3, 5), C(80, 36) gives (83,
    /// 41).
    /// </summary>
    private Vector2 C(float x, float y) => _c0 + new Vector2(x, y) * _k;

    /// <summary>
    /// _v1 and _c0 must be set before BakeClose, and _o2 with the stage sizes before BakeStage,
    /// because each bake reads them.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Centres a 160 by Half1 design area in the close canvas, which is two pixels larger than
        // _v1. For example, with _v1 (198, 118) and _k 1, _c0 is ((200 - 160) / 2, (120 - 90) / 2)
        // = (20, 15).
        _c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Mathf.Round(C(160f))) / 2f), Mathf.Floor((_v1.Y + 2 - Mathf.Round(C(Half1))) / 2f));
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;

        BakeClose();
        BakeStage();
    }

    private void BakeClose()
    {
        int w = _v1.X + 2, h = _v1.Y + 2;
        var bake = new SignatureArt.Bake(w, h);
        // The horizon row in pixels; sky goes above it and sea below.
        int fx = (int)C(0f, Horizon1).Y;

        bake.Gradient(0, fx, Dusk);
        // A fixed seed gives the same clouds on every bake. Each cloud is a dark band with a lit
        // band just below it, inset at both ends.
        var rng = new Random(98);
        for (int c = 0; c < 7; c++)
        {
            // Max(1, …) keeps Next's bound positive when the horizon sits near the top; clouds
            // stay at least C(8) above the horizon.
            int cy = rng.Next(Math.Max(1, fx - (int)C(8f)));
            int cx = rng.Next(w);
            int rad = (int)C(20 + rng.Next(40));
            bake.Oval(cx - rad, cy, cx + rad, cy + Math.Max(1, (int)C(1.5f)), Cloud);
            bake.Oval(cx - rad + (int)C(4f), cy + Math.Max(1, (int)C(1f)), cx + rad - (int)C(6f), cy + Math.Max(2, (int)C(2.5f)), CloudLit);
        }
        // The sun centre sits two design rows below Horizon1, and only rows above the horizon are
        // painted, so the disc appears half-set. The glow is solid out to 1.3 radii and a
        // checkerboard out to 1.6 radii: with radius 10, a pixel at distance 11 is always glow,
        // while one at 14 is glow only where x + y is even.
        var disk = C(80f, 36f);
        float diskR = C(10f);
        for (int y = 0; y < fx; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float dist = new Vector2(x, y).DistanceTo(disk);
                if (dist < diskR)
                {
                    bake.Put(x, y, Sun);
                }
                else if (dist < diskR * 1.6f && ((x + y) % 2 == 0 || dist < diskR * 1.3f))
                {
                    bake.Put(x, y, SunGlow);
                }
            }
        }

        // The sea, with the sun's glitter widening toward the viewer.
        bake.Gradient(fx, h, Water);
        for (int y = fx + 1; y < h; y++)
        {
            // The glitter band widens by Dolly pixels per row below the horizon. Grouping columns
            // by C(3) makes the hash repeat across each group, so glitter appears as short dashes
            // rather than single dots.
            float half = C(6f) + (y - fx) * Dolly;
            for (int x = (int)(disk.X - half); x < disk.X + half; x++)
            {
                if (SpeedFx.Hash(x / Math.Max(1, (int)C(3f)) * 31 + y, 7) > 0.72f)
                {
                    bake.Put(x, y, Glitter);
                }
            }
        }
        // The horizon row is painted last, over the sea gradient's first row.
        for (int x = 0; x < w; x++)
        {
            bake.Put(x, fx, SignatureArt.Mix(Glitter, SunGlow, 0.5f));
        }

        _back1 = bake.Texture();
    }

    private void BakeStage()
    {
        // The sky texture ends on the horizon row; the sea texture is drawn from that row down.
        int pierTop = _o2.Y + Horizon;
        var bake = new SignatureArt.Bake(_width2, pierTop + 1);
        bake.Gradient(0, pierTop + 1, Dusk);

        // Fixed seed; clouds start at row 6 and stay at least 30 rows above the horizon.
        var rng = new Random(99);
        for (int c = 0; c < 9; c++)
        {
            int cy = 6 + rng.Next(Math.Max(1, pierTop - 30));
            int cx = rng.Next(_width2);
            int rad = 16 + rng.Next(40);
            bake.Oval(cx - rad, cy, cx + rad, cy + 2, Cloud);
            bake.Oval(cx - rad + 5, cy + 2, cx + rad - 6, cy + 3, CloudLit);
        }
        for (int x = 0; x < _width2; x++)
        {
            // A low headland behind it, so the sun does not just sit in the water.
            int ridge = (int)(pierTop - 9f * Mathf.Clamp(1f - (x - _o2.X - 20) / Pack, 0f, 1f) - 2f * Mathf.Sin(x * 0.11f) * Mathf.Clamp(1f - (x - _o2.X) / 120f, 0f, 1f));
            for (int y = ridge; y <= pierTop; y++)
            {
                bake.Put(x, y, Headland);
            }
        }

        // A lighthouse on the headland; PaintStage flashes its beam.
        int lighthouseX = _o2.X + 52;
        bake.Polygon(new[] { new Vector2(lighthouseX - 2, pierTop - 8), new Vector2(lighthouseX - 1, pierTop - 20), new Vector2(lighthouseX + 1, pierTop - 20), new Vector2(lighthouseX + 2, pierTop - 8) }, SignatureArt.Rgb(0xDC, 0xC8, 0xD2));
        bake.Polygon(new[] { new Vector2(lighthouseX - 2, pierTop - 13), new Vector2(lighthouseX + 2, pierTop - 13), new Vector2(lighthouseX + 2, pierTop - 11), new Vector2(lighthouseX - 2, pierTop - 11) }, SignatureArt.Rgb(0xC8, 0x46, 0x50));
        _sky1 = bake.Texture();

        var sea = new SignatureArt.Bake(_width2, _height2 - pierTop);
        sea.Gradient(0, sea.Height, Water);
        float sunCol = _o2.X + SunX;
        for (int y = 1; y < sea.Height; y++)
        {
            // The glitter half-width is 8 plus 0.45 per row; PaintStage's wave trail and sparkles
            // use the same formula, so they stay within this band.
            float half = 8f + y * 0.45f;
            for (int x = (int)(sunCol - half); x < sunCol + half; x++)
            {
                if (SpeedFx.Hash(x / 3 * 31 + y, 9) > 0.7f)
                {
                    sea.Put(x, y, Glitter);
                }
            }
        }
        _sea1 = sea.Texture();

        // The pier, one period after another so it tiles. The texture
        // starts 40 rows into the layout, above its tallest part.
        int top = _o2.Y + 40;
        // The strip is two periods wider than the canvas. PaintStage draws it shifted left by one
        // period plus the scroll remainder, so the screen stays covered.
        var pier = new SignatureArt.Bake(_width2 + Period * 2, _height2 - top);
        // Each 96-px period holds two iron legs 48 px apart with crossed braces, a post every 16
        // px, and a mast with two lamp arms.
        for (int back = 0; back < pier.Width; back += Period)
        {
            for (int leg = 0; leg < 2; leg++)
            {
                int legX = back + 20 + leg * 48;
                pier.Polygon(new[] { new Vector2(legX, Row(130)), new Vector2(legX + 4, Row(130)), new Vector2(legX + 4, Row(WaterLine)), new Vector2(legX, Row(WaterLine)) }, Iron);
                pier.Line(new[] { new Vector2(legX + 4, Row(132)), new Vector2(legX + 48, Row(154)) }, Iron);
                pier.Line(new[] { new Vector2(legX + 4, Row(154)), new Vector2(legX + 48, Row(132)) }, Iron);
                pier.Line(new[] { new Vector2(legX + 1, Row(130)), new Vector2(legX + 1, Row(WaterLine)) }, SignatureArt.Mix(Iron, RimSun, 0.25f));
            }
            for (int px = 0; px < Period; px += 16)
            {
                pier.Polygon(new[] { new Vector2(back + px, Row(RailTop)), new Vector2(back + px + 2, Row(RailTop)), new Vector2(back + px + 2, Row(Deck)), new Vector2(back + px, Row(Deck)) }, Wood);
            }
            int mast = back + 8;
            pier.Polygon(new[] { new Vector2(mast - 2, Row(Deck)), new Vector2(mast + 3, Row(Deck)), new Vector2(mast + 2, Row(116)), new Vector2(mast - 1, Row(116)) }, Iron);
            pier.Polygon(new[] { new Vector2(mast - 1, Row(116)), new Vector2(mast + 2, Row(116)), new Vector2(mast + 2, Row(54)), new Vector2(mast - 1, Row(54)) }, Iron);
            pier.Line(new[] { new Vector2(mast + 2, Row(58)), new Vector2(mast + 6, Row(54)), new Vector2(mast + 6, Row(51)) }, Iron);
            pier.Line(new[] { new Vector2(mast - 1, Row(58)), new Vector2(mast - 5, Row(54)), new Vector2(mast - 5, Row(51)) }, Iron);
            pier.Polygon(new[] { new Vector2(mast - 1, Row(52)), new Vector2(mast + 2, Row(52)), new Vector2(mast + 1, Row(48)), new Vector2(mast, Row(48)) }, Iron);
            pier.Line(new[] { new Vector2(mast + 2, Row(54)), new Vector2(mast + 2, Row(116)) }, SignatureArt.Mix(Iron, RimSun, 0.30f));
        }
        // Full-width strips: the sunlit rail top, the rail, the mid rail, the deck edge, four
        // plank rows and three iron girder rows.
        for (int x = 0; x < pier.Width; x++)
        {
            pier.Put(x, Row(RailTop), RimSun);
            pier.Put(x, Row(93), WoodLit);
            pier.Put(x, Row(94), Wood);
            pier.Put(x, Row(RailMid), Wood);
            pier.Put(x, Row(Deck), SignatureArt.Mix(Plank, RimSun, 0.4f));
            for (int y = 123; y < 127; y++)
            {
                // Every sixth column is a seam, and the plank colour alternates every six columns:
                // x 0 is a seam, x 1 to 5 are plain Wood, and x 7 to 11 are the lighter mix.
                pier.Put(x, Row(y), x % 6 == 0 ? Seam : x / 6 % 2 == 0 ? Wood : SignatureArt.Mix(Wood, WoodLit, 0.4f));
            }
            for (int y = 127; y < 130; y++)
            {
                pier.Put(x, Row(y), Iron);
            }
        }
        _pier1 = pier.Texture();

        int Row(int layoutRow) => _o2.Y + layoutRow - top;
    }

    /// <summary>A short jolt at the bump.</summary>
    public override Vector2I CloseView(float t)
    {
        const float at = Bump;
        float since = t - at;
        if (since >= 0f && since < 0.1f)
        {
            return new Vector2I(1, 1 + Jolt(SignatureArt.Step(t, Rail1) % 2 == 0 ? 1 : -1));
        }
        return Vector2I.One;
    }

    /// <summary>
    /// Layers are drawn back to front, so each step covers the earlier ones: backdrop, boards,
    /// railings, posts, far rival, afterimages, sprite, sparks, spray, dust, near rivals, then the
    /// strike flash.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        var pen = Pen(c);
        c.DrawTexture(_back1, Vector2.Zero);

        int gy = _v1.Y + 2, fx = (int)C(0f, Horizon1).Y;
        float cx = _c0.X + C(80f);

        // The boards underfoot, in perspective, sliding toward the camera.
        for (int y = fx + 1; y < gy; y++)
        {
            // dist is the row's distance below the horizon in design units, and u = Floor1 / dist
            // is its depth. A row 56 units down has u 1 and half width Half1 (90); one 112 down
            // has u 0.5 and half width 180. The 0.4 floor keeps u finite just under the horizon.
            float dist = (y - _c0.Y) / _k - Horizon1;
            float u = Floor1 / Math.Max(0.4f, dist);
            float half = C(Half1 / u);
            // Subtracting Dolly × t slides board boundaries toward the camera, and each board is
            // 0.32 depth units long. Rows deeper than u 7 get one flat mix instead of stripes.
            float along = (u - Dolly * t) / 0.32f;
            float frac = along - Mathf.Floor(along);
            var col = u > 7f ? SignatureArt.Mix(Plank, PlankDark, 0.5f)
                : frac < 0.16f ? Seam
                : Mathf.PosMod(Mathf.Floor(along), 2f) == 0f ? Plank : PlankDark;
            // Sun glow on the boards fades out over the first Rail1 design rows below the horizon.
            col = SignatureArt.Mix(col, SunGlow, 0.55f * Mathf.Clamp(1f - dist / Rail1, 0f, 1f));
            pen.Box(new Rect2(Mathf.Floor(cx - half), y, Mathf.Ceil(half * 2f), 1f), col);
        }

        // The two railings, converging on the horizon.
        foreach (int side in new[] { -1, 1 })
        {
            // Each railing runs from a base far off to the side (80 ± 200 design units) up to a
            // point half a unit from the centre line on the horizon.
            var basis = C(80f + side * Half1 / 0.45f, 91.77778f);
            var top = C(80f + side * 0.5f, Horizon1);
            pen.Polygon(new[] { basis, top, basis + new Vector2(0f, C(5f)) }, Wood);
            pen.Line(basis.Floor(), top.Floor(), RimSun);
            var rail = C(80f + side * Half1 / 0.45f, 125.111115f);
            pen.Line(rail.Floor(), top.Floor(), Wood, Math.Max(1, (int)C(1f)));
        }

        // Posts along both railings, every fourth one a lamp.
        int first = (int)Mathf.Ceil((0.45f - Dolly * t) / PostGap);
        for (int p = first + 40; p >= first; p--)
        {
            float y = p * PostGap + Dolly * t;
            if (y < 0.45f || y > 24f)
            {
                continue;
            }
            foreach (int side in new[] { -1, 1 })
            {
                // Perspective placement: at depth 1 a post stands at x 80 ± 90 on design row 90,
                // and at depth 2 at 80 ± 45 on row 62.
                var Basis = C(80f + side * Half1 / y, Horizon1 + Floor1 / y);
                float rise = C(Rail1 / y);
                float width = Math.Max(1f, Mathf.Round(C(3f / y)));
                // Lamp choice follows p, which moves with the post, so a lamp stays on the same
                // post as it slides. PosMod keeps this correct for negative p.
                bool lamp = Mathf.PosMod(p, 4) == 0;
                if (lamp)
                {
                    rise = C(78f / y);
                }
                pen.Box(new Rect2(Mathf.Floor(Basis.X - width / 2f), Mathf.Floor(Basis.Y - rise), width, Mathf.Ceil(rise)), lamp ? Iron : Wood);
                pen.Box(new Rect2(Mathf.Floor(Basis.X - width / 2f - side), Mathf.Floor(Basis.Y - rise), 1f, Mathf.Ceil(rise)),
                    RimSun with { A = 0.6f });
                if (lamp)
                {
                    var head = Basis - new Vector2(0f, rise);
                    var vec = head.Floor();
                    // The flicker is seeded by p, so each lamp flickers on its own.
                    float bright = C(6f / y) * SignatureArt.Flicker(p, t, 0.08f);
                    pen.Disc(vec, bright * 1.8f, LampGlow with { A = 0.22f });
                    pen.Disc(vec, Math.Max(1f, bright * 0.6f), Lamp);
                }
            }
        }

        // A rival further down the pier, then Krabby walking toward the
        // camera until it dashes off to the right.
        int rivalStep = SignatureArt.Step(t, 10f);
        // The near rivals slide 8 design units in over 0.16 s from Squeeze, then a further
        // Horizon1 units over about 0.1 s once the dash is under way. The left rival adds drop and
        // the right one subtracts it.
        float drop = 8f * SignatureArt.EaseOut((t - Squeeze) / 0.16f) + Horizon1 * SignatureArt.EaseIn((t - Out - 0.04f) / 0.09999999f);
        FrontRival(pen, C(100f, 58.347824f), C(PostGap), rivalStep + 1, -1);
        // The frame rate rises 2.4 times once the dash starts.
        int stride = SignatureArt.Step(t, _look.Fps * (t > Out ? 2.4f : 1f));
        var foot = Sprite.Bounds(stride);
        bool focus = t >= LookLeft && t < LookRight;
        float dash = t < Out ? 0f : C(150f) * SignatureArt.EaseIn((t - Out) / 0.24f);
        // Before Out the ground point sways by a rounded sine of up to one pixel. After Out the
        // dash adds up to C(150), eased over 0.24 s.
        var ground = C(80f, 71.33333f) + new Vector2(Mathf.Round(Mathf.Sin(t * Rail1) * (t < Out ? 1 : 0)) + dash, 0f);
        // Aligns the frame's bounds bottom-centre with the ground point, pivoting the sprite at
        // its feet.
        var put = (ground - new Vector2(foot.GetCenter().X, foot.End.Y)).Floor();
        if (t >= Out)
        {
            // Afterimages trailing the dash.
            for (int i = 3; i >= 1; i--)
            {
                // Drawn from the farthest afterimage to the nearest. Offsets grow with i, and
                // alpha is 0.42 / i: 0.42, 0.21 and 0.14. The middle one uses the second trail
                // colour.
                Sprite.Draw(c, stride, put - new Vector2(Mathf.Round(C(10f) * i * SignatureArt.EaseIn((t - Out) / 0.24f) + i * 3), 0f),
                    (i % 2 == 0 ? _trail2 : _trail) with { A = LookRight / i }, true);
            }
        }
        // Three layers: a glow copy one pixel higher, the sprite itself, then a faint dusky tint
        // over it.
        Sprite.Draw(c, stride, put + new Vector2(0f, -1f), SunGlow with { A = 0.7f }, true, 0, int.MaxValue, focus);
        Sprite.Draw(c, stride, put, Colors.White, false, 0, int.MaxValue, focus);
        Sprite.Draw(c, stride, put, SignatureArt.Rgb(0x3C, 0x1E, 0x46) with { A = 0.2f }, true, 0, int.MaxValue, focus);
        // Sparks off both claws as they clack.
        float clack = t - Clack;
        if (clack >= 0f && clack < 0.14f)
        {
            foreach (var eachClaw in new[] { _clawL, _clawR })
            {
                // The claw tip is looked up with PosMod, so a stride beyond the frame count wraps
                // into the table.
                var tip = put + eachClaw[Mathf.PosMod(stride, eachClaw.Length)];
                // Sparkle size starts at C(4) and drops by one every 0.04 s, never below 2.
                pen.Sparkle(tip.Floor(), Math.Max(2, (int)C(4f) - (int)(clack / 0.04f)),
                    Colors.White, _trail, null);
            }
        }

        // Spray thrown up around it before the dash.
        float kick = t - 0.5f;
        // Spray runs from 0.5 s until the dash at Out. The nine particles start 0.09 apart in
        // rise, and each travels rise 0 to 1 in about 0.45 s.
        if (kick >= 0f && kick < 0.4f && t < Out)
        {
            // The spray starts 62% of the way down the frame's bounds.
            var heel = put + new Vector2(foot.GetCenter().X, foot.Position.Y + foot.Size.Y * 0.62f);
            for (int p = 0; p < 9; p++)
            {
                float rise = kick * 2.2f - p * 0.09f;
                if (rise >= 0f && rise <= 1f)
                {
                    var spot = heel + new Vector2((p % 3 - 1) * C(4f) + Mathf.Sin(rise * 7f + p) * C(2f), -rise * C(16f) - p / 3 * C(2f));
                    var spotPoint = spot.Floor();
                    float wide = Math.Max(1f, C(1 + p % 2) * (0.6f + rise));
                    pen.Ring(spotPoint, wide, Foam with { A = 0.9f * (1f - rise * 0.7f) });
                }
            }
        }

        // Dust behind the dash.
        if (t >= Out)
        {
            for (int i = 0; i < 5; i++)
            {
                // Each puff loops four times a second, staggered by 0.2, and fades and shrinks as
                // it drifts back and up.
                float off = Mathf.PosMod((t - Out) * 4f + i * 0.2f, 1f);
                var lit = (ground + new Vector2(-C(10f) - off * C(26f) - i * C(5f), -off * C(8f) + i % 2 * C(2f))).Floor();
                float wide = Math.Max(1f, C(2.5f) * (1f - off));
                pen.Disc(lit, wide, Dust with { A = 0.7f * (1f - off) });
            }
        }

        // The near rivals step in from both sides.
        FrontRival(pen, C(22f + drop, 78.8f), C(1.40f), rivalStep, 1);
        FrontRival(pen, C(138f - drop, 78.8f), C(1.40f), rivalStep + 1, -1);

        // The strike flash at the bump.
        float squeeze = t - Bump;
        // The strike flash fades linearly to nothing over 0.25 s after Bump.
        if (squeeze >= 0f && squeeze < 0.25f)
        {
            StrikeSheet.Draw(c, Burst, C(80f, 22f).Floor(), 48, false, 0, 96,
                Colors.White with { A = 1f - squeeze / 0.25f });
        }
    }

    /// <summary>
    /// A rival seen from the front: a sunlit rim, then the silhouette.
    /// </summary>
    private static void FrontRival(PixelPen pen, Vector2 feet, float s, int step, int inward)
    {
        bool b = step % 2 == 0;
        var hip = feet + new Vector2(0f, -20f) * s;
        int thick = Math.Max(1, (int)Mathf.Round(4f * s));
        float bob = b ? 0f : -1.5f * s;
        foreach (var (shift, col) in new[] { (new Vector2(inward, -1f), RimSun), (Vector2.Zero, Rival) })
        {
            Vector2 P(float x, float y) => (hip + shift + new Vector2(x, y + bob) * s).Floor();
            pen.Line(P(-5f, 0f), P(-6f, b ? 20f : 11f), col, thick);
            pen.Line(P(5f, 0f), P(6f, b ? 11f : 20f), col, thick);
            pen.Oval(P(0f, -12f), new Vector2(13f, 14f) * s, col);
            pen.Line(P(-11f, -16f), P(-17f, b ? -4f : -10f), col, thick);
            pen.Line(P(11f, -16f), P(17f, b ? -10f : -4f), col, thick);
            pen.Disc(P(0f, -32f), 10f * s, col);
            pen.Polygon(new[] { P(-8f, -38f), P(-12f, -52f), P(-2f, -41f) }, col);
            pen.Polygon(new[] { P(8f, -38f), P(12f, -52f), P(2f, -41f) }, col);
        }
        int eye = Math.Max(1, (int)Mathf.Round(1.5f * s));
        pen.Dot((hip + new Vector2(-4f + inward * 2f, -32f + bob) * s).Floor(), EyeShine, eye);
        pen.Dot((hip + new Vector2(4f + inward * 2f, -32f + bob) * s).Floor(), EyeShine, eye);
    }

    // ---- The stage: the pier side-on ----

    /// <summary>
    /// How far the stage camera has panned: it holds until StageFrom,
    /// then pans at a steady speed.
    /// </summary>
    private static float Cam(float t) => Pack * Math.Max(0f, t - StageFrom);

    /// <summary>
    /// Returns the feet point relative to _o2, one segment per phase: shuffling on the box, an
    /// eased climb to the rail, a steady scoot along it, a hop down, and an accelerating exit from
    /// ExitFrom. At t 2.0 the scoot is halfway, x 189. At t 2.535 the drop fraction is 0.25, giving
    /// x 253 and row 93.875 - 5.66, rounded to 88.
    /// </summary>
    private Vector2 Feet(float t)
    {
        if (t < Climb)
        {
            return new Vector2(BoxX + Mathf.Round(Mathf.Sin(t * 26f) * 2f), Deck);
        }
        if (t < Rail)
        {
            float f = (t - Climb) / (Rail - Climb);
            return new Vector2(Mathf.Lerp(BoxX, RailFrom, f), Mathf.Round(Mathf.Lerp(Deck, RailTop, SignatureArt.EaseOut(f))));
        }
        if (t < Drop)
        {
            return new Vector2(Mathf.Round(Mathf.Lerp(RailFrom, RailTo, (t - Rail) / (Drop - Rail))), RailTop);
        }
        if (t < Land)
        {
            float f = (t - Drop) / (Land - Drop);
            return new Vector2(Mathf.Round(Mathf.Lerp(RailTo, DownX, f)),
                Mathf.Round(Mathf.Lerp(RailTop, Deck, f * f) - 8f * Mathf.Sin(Mathf.Pi * f)));
        }
        float s = Math.Max(0f, t - ExitFrom);
        // Between Land and ExitFrom, s is 0, so it waits at DownX. After that it moves 60 px/s
        // plus an accelerating term.
        return new Vector2(Mathf.Round(DownX + 60f * s + 1100f * s * s), Deck);
    }

    /// <summary>A heavy landing jolts the stage.</summary>
    public override Vector2I StageView(float t)
    {
        const float at = Land;
        float since = t - at;
        if (_look.Heavy && since >= 0f && since < 0.12f)
        {
            return new Vector2I(0, Jolt(SignatureArt.Step(t, Rail1) % 2 == 0 ? 2 : -1));
        }
        return Vector2I.Zero;
    }

    /// <summary>
    /// The card slides in over four steps, then leaves with the exit.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float p = Mathf.Clamp((t - CardFrom) / 0.36f, 0f, 1f) * 4f;
        float rise = Math.Min(4f, Mathf.Floor(p) + SignatureArt.EaseOut((p - Mathf.Floor(p)) * 1.8f)) / 4f;
        return new Vector2(Snap((screen.X + 150f / 3f) * (1f - rise) + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), 0f);
    }

    /// <summary>
    /// Layers are drawn back to front: sky, sun and beam, sea with waves and sparkles, pier with
    /// lamps and bunting, surf, gull, far rivals, the crab with its trails and dust, and finally
    /// the near rival.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = Pen(c);
        var origin = (Vector2)_o2;
        float scroll = Cam(t);
        float settle = t - StageFrom;
        int pierTop = _o2.Y + Horizon;
        c.DrawTexture(_sky1, Vector2.Zero);

        // The sun with its glow, and the lighthouse beam flashing on the headland.
        var sun = new Vector2(origin.X + SunX, pierTop + 3f);
        pen.Disc(sun, 22f, SunGlow with { A = 0.25f });
        pen.Disc(sun, 17f, SunGlow with { A = 0.4f });
        pen.Disc(sun, 13f, Sun);
        // The beam is lit for the first 0.3 s of every 0.9 s cycle.
        if (Mathf.PosMod(t, Dolly) < LookLeft)
        {
            var lit = new Vector2(origin.X + 52f, pierTop - 18f);
            pen.Polygon(new[] { lit, lit + new Vector2(-30f, -4f), lit + new Vector2(-30f, 3f) }, Beam with { A = LookLeft });
            pen.Disc(lit, 2f, Beam);
        }

        c.DrawTexture(_sea1, new Vector2(0f, pierTop));
        // Surging rows that move slower nearer the horizon.
        for (int y = pierTop + 2, band = 0; y < _height2; y += 2 + (y - pierTop) / 10, band++)
        {
            float speed = (y - pierTop) / 96f;
            float width = 3f + speed * 10f;
            for (float x = -Mathf.PosMod(scroll * speed * 0.6f + t * 6f + band * 37, 40f); x < _width2; x += 40f)
            {
                bool onTrail = Mathf.Abs(x - sun.X) < 10f + (y - pierTop) * 0.45f;
                pen.Box(new Rect2(Mathf.Floor(x), y, Mathf.Round(width), 1f),
                    (onTrail ? Glitter : Wave) with { A = onTrail ? 0.85f : 0.5f });
            }
        }
        for (int n = 0; n < 18; n++)
        {
            // Eighteen sparkles sit on fixed rows spread by n × 13.7. Their x is re-hashed each
            // step at rate 8 within the glitter half-width.
            float y = pierTop + 1f + Mathf.PosMod(n * 13.7f, _height2 - pierTop - 1f);
            float half = 8f + (y - pierTop) * 0.45f;
            float bobX = sun.X + (SpeedFx.Hash(n * 7, SignatureArt.Step(t, 8f)) * 2f - 1f) * half;
            var place = new Vector2(Mathf.Floor(bobX), Mathf.Floor(y));
            pen.Dot(place, Colors.White with { A = Dolly });
        }

        // The pier scrolls with the camera, with a lamp and bunting over each period.
        float tile = Mathf.PosMod(Mathf.Round(scroll), Period);
        c.DrawTexture(_pier1, new Vector2(-tile - Period, _o2.Y + 40f));
        for (int n = -Period; n < _width2 + Period; n += Period)
        {
            float wx = n - tile + 8f;
            var lit = new Vector2(wx + 0.5f, _o2.Y + 50);
            float bright = SignatureArt.Flicker(n + (int)(scroll / Period) * 7, t, 0.08f);
            pen.Disc(lit, 7f * bright, LampGlow with { A = 0.22f });
            pen.Oval(lit, new Vector2(1.5f, 2f), Lamp);
            for (int slot = 1; slot < 12; slot++)
            {
                float amt = slot / 12f;
                float fx = wx + 3f + amt * Half1;
                // Bunting sags 12 px in a sine arc across Half1 pixels from each mast.
                float fy = _o2.Y + 56 + 12f * Mathf.Sin(Mathf.Pi * amt);
                pen.Dot(new Vector2(Mathf.Floor(fx), Mathf.Floor(fy)), Iron);
                int breeze = Mathf.Sin(t * 14f + slot * 1.3f) > 0f ? 1 : 0;
                // The colour index advances by 3 per period of pier, so flags keep their colours
                // as they scroll. The +400 keeps the dividend non-negative for the leftmost
                // period.
                var col = Flags[(slot + (int)Mathf.Round((n + scroll - tile) / Period) * 3 + 400) % Flags.Length];
                pen.Polygon(new[]
                {
                    new Vector2(Mathf.Floor(fx) - 2f, Mathf.Floor(fy) + 1f),
                    new Vector2(Mathf.Floor(fx) + 3f, Mathf.Floor(fy) + 1f),
                    new Vector2(Mathf.Floor(fx) - 1f + breeze, Mathf.Floor(fy) + 6f),
                }, col with { A = Dolly });
            }
        }
        // The surf round each leg.
        for (int back = -Period; back < _width2 + Period; back += Period)
        {
            for (int leg = 0; leg < 2; leg++)
            {
                float legX = back - tile + 20f + leg * 48f;
                for (int foam = 0; foam < 4; foam++)
                {
                    // Foam loops 1.6 times a second and drifts left as it fades. The four boxes
                    // sit on two rows, every other one 9 px to the right.
                    float loop = Mathf.PosMod(t * 1.6f + foam * 0.25f + leg * 0.4f, 1f);
                    pen.Box(new Rect2(Mathf.Floor(legX - 3f - loop * 6f + foam % 2 * 9f),
                        _o2.Y + WaterLine - 1 + foam / 2, 3f, 1f),
                        Foam with { A = 0.85f * (1f - loop) });
                }
            }
        }

        Gull(pen, t, scroll);

        // A rival flinching back from the landing.
        int rivalFrame = SignatureArt.Step(t, 9f);
        // Pushes the near rival up to 6 px left just after Land, then eases it back starting 0.25
        // s later.
        float squeeze = 6f * SignatureArt.EaseOut((t - Land) / 0.12f) * (1f - SignatureArt.EaseIn((t - Land - 0.25f) / LookLeft));
        SideRival(pen, origin + new Vector2(170f - squeeze, 122f + Mathf.Round(Mathf.Sin(t * 18f) * 1f)), 1f, rivalFrame);
        // Another rival further back.
        SideRival(pen, origin + new Vector2(66f, 122f + Mathf.Round(Mathf.Sin(t * 18f + 2f) * 1f)), 0.95f, rivalFrame + 1);

        // Krabby: shuffling on the box, climbing onto the rail, scooting
        // along it, dropping to the deck, then dashing off.
        int step = SignatureArt.Step(t, _look.Fps * (t < Climb ? 1.2f : 2.2f));
        var box = Sprite.Bounds(step);
        var feet = origin + Feet(t);
        var got = (feet - new Vector2(box.GetCenter().X, box.End.Y)).Floor();
        bool onRail = t >= Rail && t < Drop;
        // Tilts only while on the rail, by at most the look's Rock, turning about the feet point.
        float rock = onRail ? _look.Rock * Mathf.Sin(settle * 11f) : 0f;

        // Afterimages while it moves.
        if (t >= Climb && t < Land || t >= ExitFrom)
        {
            // Afterimage spacing: 0.5 while climbing or dropping, 1 on the rail, 2 on the exit.
            float drag = t >= ExitFrom ? 2f : onRail ? 1f : 0.5f;
            for (int i = 3; i >= 1; i--)
            {
                Sprite.Draw(c, step, got - new Vector2(Mathf.Round(5 * i * drag), 0f), (i % 2 == 0 ? _trail2 : _trail) with { A = 0.36f / i }, true);
            }
        }
        Sprite.DrawTurned(c, step, got + new Vector2(1f, -1f), RimSun with { A = 0.8f }, rock, feet, true);
        Sprite.DrawTurned(c, step, got, Colors.White, rock, feet);
        Sprite.DrawTurned(c, step, got, SignatureArt.Rgb(0x3C, 0x1E, 0x46) with { A = 0.16f }, rock, feet, true);

        // Dust kicked up behind its feet.
        if (t >= Climb)
        {
            for (int p = 0; p < 4; p++)
            {
                float loop = Mathf.PosMod(t * 5f + p * 0.25f, 1f);
                var lit = (feet + new Vector2(-(box.Size.X * 0.3f) - loop * 14f + p * 4f, -loop * 5f - 1f)).Floor();
                pen.Dot(lit, Dust with { A = 0.7f * (1f - loop) }, 1);
            }
        }

        // Dust thrown up by the landing.
        float thud = t - Land;
        if (thud >= 0f && thud < 0.4f)
        {
            for (int n = 0; n < 8; n++)
            {
                float side = n % 2 == 0 ? -1f : 1f;
                float speed = (_look.Heavy ? 1.4f : 1f) * (30 + n * 6);
                // Each grain flies out sideways and up, pulled back by a gravity term of 160 ×
                // thud². It is drawn only while at or above the feet row. With a light look, grain
                // 0 at thud 0.1 sits 9 px to the side and 0.8 px up.
                var spot = feet + new Vector2(side * (6f + speed * thud), -speed * 0.8f * thud + 160f * thud * thud);
                if (spot.Y <= feet.Y)
                {
                    var lit = spot.Floor();
                    float wide = n < 4 ? 1.5f : 1f;
                    pen.Disc(lit, wide, Dust with { A = 0.8f * (1f - thud / 0.4f) });
                }
            }
        }

        // A rival who edges aside as it climbs.
        SideRival(pen, origin + new Vector2(t < Climb ? 98f : 98f + 18f * SignatureArt.EaseOut((t - Climb) / 0.4f),
            125f + Mathf.Round(Mathf.Sin(t * 18f + 1f) * 1f)), 1.08f, rivalFrame + 1);
    }

    /// <summary>A rival seen side-on, stepping in place.</summary>
    private static void SideRival(PixelPen pen, Vector2 feet, float s, int step)
    {
        bool b = step % 2 == 0;
        var hip = feet + new Vector2(0f, -12f) * s;
        int thick = Math.Max(1, (int)Mathf.Round(2f * s));
        // A sunlit rim first, then the silhouette.
        foreach (var (shift, col) in new[] { (new Vector2(1f, -1f), RimSun), (Vector2.Zero, Rival) })
        {
            Vector2 P(float x, float y) => (hip + shift + new Vector2(x, y) * s).Floor();
            pen.Line(P(-2f, 0f), P(b ? -7f : 4f, 12f), col, thick);
            pen.Line(P(2f, 0f), P(b ? 6f : -5f, b ? 10f : 12f), col, thick);
            pen.Oval(P(0f, -8f), new Vector2(7f, 9f) * s, col);
            pen.Disc(P(5f, -20f), 6f * s, col);
            pen.Polygon(new[] { P(2f, -24f), P(0f, -33f), P(6f, -25f) }, col);
            pen.Polygon(new[] { P(9f, -20f), P(14f, -18f), P(9f, -16f) }, col);
            pen.Line(P(4f, -11f), P(b ? 11f : 7f, b ? -7f : -4f), col, thick);
            pen.Line(P(-4f, -2f), P(-11f, b ? -6f : -3f), col, thick);
        }
        pen.Dot((hip + new Vector2(8f, -21f) * s).Floor(), EyeShine);
    }

    /// <summary>A gull perched on the pier that takes off at Flap.</summary>
    private void Gull(PixelPen pen, float t, float cam)
    {
        var origin = (Vector2)_o2;
        float fly = t - Flap;
        var at = origin + new Vector2(GullX - cam, WaterLine - 69f);
        if (fly > 0f)
        {
            at += new Vector2(Rail1 * fly + Pack * fly, -70f * fly - 40f * fly * fly);
        }
        at = at.Floor();
        if (at.X < -10f || at.Y < -10f)
        {
            return;
        }
        // A sunlit rim, then the white body and head.
        foreach (var (shift, col) in new[] { (new Vector2(1f, -1f), RimSun), (Vector2.Zero, GullWhite) })
        {
            var p = at + shift;
            pen.Oval(p + new Vector2(0f, -3f), new Vector2(4f, 2.5f), col);
            pen.Disc(p + new Vector2(-4f, -6f), 2f, col);
        }
        pen.Line(at + new Vector2(-7f, -6f), at + new Vector2(-5f, -6f), Beak);
        pen.Dot(at + new Vector2(-4f, -7f), Iron);
        if (fly <= 0f)
        {
            pen.Line(at + new Vector2(-1f, -4f), at + new Vector2(5f, -2f), GullWing, 2);

            // Its feet, while it stands.
            pen.Dot(at + new Vector2(-1f, 0f), Beak);
            pen.Dot(at + new Vector2(1f, 0f), Beak);
        }
        else
        {
            // Wings alternate up and down at rate 12 while flying; a perched gull shows a folded
            // wing and two feet instead.
            bool up = SignatureArt.Step(t, 12f) % 2 == 0;
            pen.Line(at + new Vector2(0f, -4f), at + new Vector2(-3f, up ? -12f : 2f), GullWing, 2);
            pen.Line(at + new Vector2(1f, -4f), at + new Vector2(6f, up ? -11f : 1f), GullWing, 2);
        }
    }
}
