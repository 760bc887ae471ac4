/*
 * Plays a two-shot cutaway for the "tauros" species: a close shot of the head in front of a wall
 * and plank gate, then a side-scrolling run through a square with the herd behind. Load scans the
 * sprite once for the colours and tuft patches used by the lash arcs. Bake sizes both canvases and
 * pre-renders the static backgrounds into textures, so it has to run before either paint method.
 * PaintClose and PaintStage draw each frame from the time t over those textures. The timing
 * constants are shared by Cues, the view shakes, Flash and the paint code, so sound, shake and
 * picture line up.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;
using static TorsaTec.Game.SignatureArt;
using static TorsaTec.Game.SpeedFx;
using static TorsaTec.Game.CutawayCue;

namespace TorsaTec.Game;

/// <summary>
/// A stampede through a town square. Close on the head: snorts of steam,
/// lashes from the tufts, then he charges and the plank gate bursts apart.
/// Then the run: the herd behind him, dust rolling back, two strings of
/// bunting and the plank fence streaming past.
/// </summary>
public sealed class StampedeScene : CutawayScene
{
    /// <summary>
    /// From this time the close shot doubles its frame rate, starts sliding the sprite right and
    /// adds the after-image trail; the Rage sound is cued at the same moment.
    /// </summary>
    private const float Charge = 0.74f; // he lowers his head and the music breaks
    /// <summary>
    /// Flash brightens from here to 0.89, CloseView shakes until 1.04, and PaintClose opens the
    /// gate and throws planks for the half second after it.
    /// </summary>
    private const float Bursts = 0.84f; // the second frame: the flash and shake
    /// <summary>
    /// Used here only as the red channel of NameEdge; the stage code writes ground height as the
    /// literal 96f in Ly(96f).
    /// </summary>
    private const int Kerb = 96;        // square ground
    /// <summary>
    /// Layout y of the runners' feet: each sprite is placed so its Bounds.End.Y rests here, less
    /// its hop.
    /// </summary>
    private const int Feet = 124;       // the running line
    /// <summary>
    /// Layout y where the fence strip starts; the fence texture covers everything from Ly(Fence) to
    /// the bottom.
    /// </summary>
    private const int Fence = 152;      // the plank fence across everything below
    /// <summary>
    /// RunX moves the lead at this many px per unit of t, and the wake is spread over the same
    /// distance behind him.
    /// </summary>
    private const float Run = 230f;     // world px the herd drifts behind him
    /// <summary>
    /// Pan moves the camera this fast, 18 px/s slower than Run, so the lead creeps right on screen
    /// (150 + 18·(t - StageFrom)) until ExitFrom.
    /// </summary>
    private const float Truck = 212f;   // px/s — the house camera
    /// <summary>
    /// Width of one tile of the street texture; the houses fill [0, Period) exactly, and Row
    /// repeats every pixel at each multiple of it.
    /// </summary>
    private const int Period = 300;     // one square lap
    /// <summary>
    /// The fence texture repeats every 64 px and scrolls at 1.5× the pan.
    /// </summary>
    private const int FencePeriod = 64; // one fence panel

    /// <summary>
    /// Each time starts a 0.22-long lash arc, a 0.05-long shake in CloseView, a cut sound, and a
    /// red fury tint that peaks 0.05 after it.
    /// </summary>
    private static readonly float[] CloseLashes = { .30f, .47f, .60f, .69f }; // the lashes in the close
    /// <summary>
    /// Only indices 0, 2, 4 and 6 get a cut sound in Cues, but every entry draws a lash in
    /// PaintStage.
    /// </summary>
    private static readonly float[] Lashes = { 1.22f, 1.50f, 1.76f, 2.00f, 2.24f, 2.48f, 2.72f }; // the charge's flurry

    // The herd behind him, close to far: lead, height, frame offset, tint strength.
    private static readonly (float Lead, float Height, int Frame, float Age)[] Herd =
    {
        (58f, 10f, 5, 0.42f), (104f, 0f, 11, 0.50f), (150f, 15f, 17, 0.60f), (204f, 5f, 23, 0.68f),
    };

    /// <summary>
    /// Sky gradient stops; the burst opening in PaintClose also mixes Morning[0] into Morning[2].
    /// </summary>
    private static readonly Color[] Morning =
    {
        Rgb(150, 186, 226), Rgb(186, 208, 230), Rgb(226, 222, 214), Rgb(244, 220, 186),
    };
    /// <summary>
    /// House body colours picked by the seeded rng; the burst opening in PaintClose cycles only the
    /// first three.
    /// </summary>
    private static readonly Color[] Plaster =
    {
        Rgb(214, 160, 92), Rgb(208, 128, 104), Rgb(232, 210, 160), Rgb(226, 190, 112), Rgb(190, 150, 120),
    };
    // Windows, shutters and flower boxes: glass, louvred Shutter panels, iron sills.
    private static readonly Color Shutter = Rgb(52, 108, 76);
    private static readonly Color ShutterDark = Rgb(34, 74, 52);
    private static readonly Color Glass = Rgb(46, 52, 66);
    private static readonly Color Iron = Rgb(40, 36, 40);
    private static readonly Color Roof = Rgb(170, 84, 52); // orange tiles
    private static readonly Color RoofDark = Rgb(124, 58, 40);
    private static readonly Color Geranium = Rgb(226, 40, 46);
    private static readonly Color Leaf = Rgb(52, 110, 48);
    private static readonly Color Shade = Rgb(70, 80, 130); // the cast shadow pass
    private static readonly Color Sun = Rgb(255, 226, 170);
    private static readonly Color Cobble = Rgb(150, 136, 120);
    private static readonly Color CobbleLight = Rgb(182, 168, 148);
    private static readonly Color CobbleDark = Rgb(110, 98, 88);
    private static readonly Color Gap = Rgb(78, 70, 64);
    private static readonly Color Timber = Rgb(120, 82, 50);
    private static readonly Color TimberLight = Rgb(160, 116, 72);
    private static readonly Color TimberDark = Rgb(80, 52, 34);
    private static readonly Color Strap = Rgb(58, 54, 56);
    private static readonly Color Wall = Rgb(170, 150, 122);
    private static readonly Color WallLight = Rgb(206, 186, 150);
    private static readonly Color WallDark = Rgb(124, 108, 92);
    private static readonly Color Straw = Rgb(222, 190, 96);
    private static readonly Color StrawDark = Rgb(170, 136, 60);
    private static readonly Color Dust = Rgb(198, 172, 132);
    private static readonly Color DustLight = Rgb(228, 208, 170);
    private static readonly Color Steam = Rgb(240, 242, 246);
    /// <summary>
    /// Pennant colours, chosen by (x / 7 + i) so neighbouring pennants and the two strings differ.
    /// </summary>
    private static readonly Color[] Flags = { Rgb(214, 40, 46), Rgb(246, 244, 236), Rgb(240, 196, 40) };
    /// <summary>
    /// A 4×4 ordered-dither threshold table holding each value 0–15 once; see Dither.
    /// </summary>
    private static readonly int[] Bayer =
    {
        0, 8, 2, 10,
        12, 4, 14, 6,
        3, 11, 1, 9,
        15, 7, 13, 5,
    };

    /// <summary>
    /// One array of patch rectangles per frame, filled by Load; it stays empty when no tuft colour
    /// is found, and Tufts then uses a fallback point.
    /// </summary>
    private Rect2[][] _tufts = Array.Empty<Rect2[]>();

    /// <summary>
    /// Returns false for any other species; otherwise picks the scene colours and tuft patches from
    /// the sprite.
    /// </summary>
    protected override bool Load()
    {
        if (Species != "tauros") return false;
        // Later used to tint the after-image trails in both shots.
        _light = Sprite.Lightest;
        var counts = new Dictionary<Color, int>();
        int w = Sprite.Size.X, h = Sprite.Size.Y;
        // Every fourth frame is sampled, over x < w/2 and y < h/2 only, tallying how often each
        // colour appears.
        for (int fr = 0; fr < Sprite.Count; fr += 4)
            for (int y = 0; y < h * 0.5f; y++)
                for (int x = 0; x < w * 0.5f; x++)
                    if (Sprite.ColorAt(fr, x, y) is Color c)
                        counts[c] = counts.GetValueOrDefault(c) + 1;
        // Best counts so far; starting at -1 lets the first counted colour win each role.
        float horn = -1f, fur = -1f, dark = -1f;
        // Defaults that stay if no sampled colour qualifies for a role.
        _strand = Rgb(74, 58, 41); _tuft = Rgb(156, 156, 173); _tuftDark = Rgb(107, 107, 132);
        var key = new HashSet<uint>();
        foreach (var (c, n) in counts)
        {
            // Luma uses 0.3/0.59/0.11 weights, and sat is the max-minus-min channel spread, both
            // on Godot's 0–1 float channels.
            float luma = 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;
            float sat = Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
            if (luma < 0.05f) continue; // the black outline
            // Grey, bright colours count as tuft: every one goes into key as packed 24-bit RGB,
            // and the most frequent becomes _tuft; e.g. (0.6, 0.6, 0.65) has sat 0.05 and luma
            // about 0.6. Darker greys compete for _tuftDark, and dark saturated colours for
            // _strand.
            if (sat < 0.1f && luma > 0.3f) { key.Add((uint)(c.R8 << 16 | c.G8 << 8 | c.B8)); if (n > fur) { fur = n; _tuft = c; } }
            else if (sat < 0.1f && luma > 0.15f && n > dark) { dark = n; _tuftDark = c; }
            else if (sat >= 0.1f && luma < 0.32f && n > horn) { horn = n; _strand = c; }
        }
        // Patches search the right 55% of the width and the top 55% of the height; for w = 80 that
        // is x from 36, width 44.
        if (key.Count > 0)
            _tufts = Sprite.Patches(key, new Rect2I(w - (int)(w * 0.55f), 0, (int)(w * 0.55f), (int)(h * 0.55f)));
        return true;
    }

    public override int CloseTexel => 7; // the head rears up big against the wall
    public override Color NameEdge => Rgb(Kerb, 50, 20); // the pavement red at his hooves
    private Color _strand, _tuft, _tuftDark, _light;
    private Godot.ImageTexture _back1;      // the layout is static: one bake for the close scene
    private Godot.ImageTexture _street2, _fence2; // the street is static: one bake for the whole two shots
    /// <summary>
    /// _v1 is the close shot's cell size and _o2 the stage layout origin; both canvases are the
    /// cell count plus 4 in each axis.
    /// </summary>
    private Vector2I _v1, _o2;
    private int _width2, _height2;

    /// <summary>
    /// Built fresh on each read: fixed cues first, then the repeated lash and hoofbeat sounds.
    /// </summary>
    public override CutawayCue[] Cues
    {
        get
        {
            var list = new List<CutawayCue>
            {
                Sound(0.04f, "DUN_Tile_Step", 0.5f),                // the charge opens: chuff, growl into the rage
                Sound(0.16f, "DUN_Leer", 0.45f),
                Cry(0.5f),                                          // Tauros then, guttural
                Sound(Charge, "DUN_Rage", 0.6f),                    // he breaks into the bellow
                Sound(0.82f, "DUN_Giga_Impact", 0.9f),              // the gate bursts
                Sound(0.87f, "DUN_Rock_Smash", 0.6f),
                Sound(1.07f, "DUN_Stomp", 0.7f),
                Sound(1.78f, "DUN_Stat_Up", 0.5f),                  // and that is him past intimidate
                Sound(2.92f, "DUN_Two-Edge", 0.6f), Sound(3.07f, "DUN_Stomp", 0.7f), // the run: two thundering hoofbeats
            };
            foreach (var at in CloseLashes) list.Add(Sound(at, "DUN_Cut", 0.55f)); // the lashing's slashes
            for (int i = 0; i < Lashes.Length; i += 2) list.Add(Sound(Lashes[i], "DUN_Cut", 0.45f));
            // Hoofbeats every 0.36 from 1.35 (1.35, 1.71, 2.07, …) while before ExitFrom.
            for (float t = 1.35f; t < ExitFrom; t += 0.36f) list.Add(Sound(t, "DUN_Double_Kick", 0.35f));
            // The appended sounds interleave with the fixed ones, so the list is sorted to return
            // cues in time order.
            list.Sort((a, b) => a.At.CompareTo(b.At));
            return list.ToArray();
        }
    }
    /// <summary>
    /// Sizes are stored first because BakeClose and BakeStage read _v1, _o2, _width2 and _height2.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        BakeClose();
        BakeStage();
    }

    /// <summary>
    /// True when k·16 exceeds this pixel's threshold: k = 0 sets no pixels, k = 0.5 sets the 8
    /// cells holding 0–7, and k = 1 sets all 16.
    /// </summary>
    private static bool Dither(int x, int y, float k) => k * 16f > Bayer[(y & 3) * 4 + (x & 3)];
    /// <summary>
    /// Fills through b.Put with no clipping of its own.
    /// </summary>
    private static void Rect(Bake b, int x, int y, int w, int h, Color c)
    {
        for (int yy = y; yy < y + h; yy++) for (int xx = x; xx < x + w; xx++) b.Put(xx, yy, c);
    }

    // Where the wall gives way to street, and where the gate begins.
    private (int High, int Ground) CloseLayout() => ((int)((_v1.Y + 4) * 0.72f), (int)((_v1.X + 4) * 0.76f));

    /// <summary>
    /// Bakes the close background once: brick wall above high, cobbles below, straw, the window and
    /// the gate.
    /// </summary>
    private void BakeClose()
    {
        int w = _v1.X + 4, h = _v1.Y + 4;
        var (high, ground) = CloseLayout();
        var b = new Bake(w, h);
        for (int y = 0; y < high; y++) for (int x = 0; x < w; x++)
        {
            // Courses are 7 px tall, alternate courses shift 6 px, stones are 13 px wide; e.g. y =
            // 9 is course 1, and x = 7 lands on the mortar line since (7 + 6) % 13 == 0.
            int fall = y / 7;
            int course = (x + fall % 2 * 6) / 13;
            bool sill = y % 7 == 0 || (x + fall % 2 * 6) % 13 == 0;
            // A diagonal sunbeam: k is 1 on the line x = 0.9y + 0.22w and falls to 0 at 0.13w from
            // it, turned into lit pixels by Dither.
            float k = Mathf.Clamp(1f - Mathf.Abs(x - y * 0.9f - w * 0.22f) / (w * 0.13f), 0f, 1f);
            // Hashing course and row, not the pixel, gives each whole stone one colour.
            Color c = Hash(course * 7 + fall, 3) < 0.3f ? WallDark : Hash(course * 7 + fall, 4) < 0.5f ? Wall : Wall.Mix(WallLight, 0.4f);
            Color px = sill ? WallDark.Mix(Gap, 0.5f) : c;
            px = px.Mix(Shade, 0.3f);
            if (Dither(x, y, k)) px = (sill ? WallDark : c).Mix(Sun, 0.25f);
            b.Put(x, y, px);
        }
        // The window sits at 6% in from the top-left corner: a 12×10 sunlit pane in a dark frame,
        // crossed by three bars 4 px apart.
        int wx = (int)(w * 0.06f), wy = (int)(h * 0.06f); // the near window, where the show spills out of
        Rect(b, wx - 1, wy - 1, 14, 12, WallDark);
        Rect(b, wx, wy, 12, 10, Sun);
        for (int i = 0; i < 3; i++) Rect(b, wx + 2 + i * 4, wy, 1, 10, Iron);
        for (int y = high; y < h; y++) for (int x = 0; x < w; x++)
        {
            // Cobble rows are 4 px tall, stones 7 px wide, each row shifted 3 px further.
            int row = (y - high) / 4, col = (x + row * 3) / 7;
            Color c = (y - high) % 4 == 0 || (x + row * 3) % 7 == 0 ? Gap
                : Hash(col * 5 + row, 9) < 0.3f ? CobbleDark : Cobble;
            b.Put(x, y, c.Mix(Shade, 0.2f));
        }
        // Fixed seed, so the w·2 straw strokes (2–6 px long, slightly sloped) come out the same on
        // every bake.
        var rng = new Random(4);
        for (int i = 0; i < w * 2; i++)
        {
            int x = rng.Next(w), y = high + rng.Next(h - high), r = 2 + rng.Next(5);
            b.Line(new[] { new Vector2(x, y), new Vector2(x + r, y + rng.Next(3) - 1) }, rng.Next(3) == 0 ? StrawDark : Straw);
        }
        // The gate runs from ground to 2 px past the right edge, from 8% of the height down to 4
        // px below high.
        Gate(b, ground, (int)(h * 0.08f), w - ground + 2, high + 4 - (int)(h * 0.08f));
        _back1 = b.Texture();
    }

    /// <summary>
    /// Draws the gate at (x, y, w, h) on a dark backing 2 px larger up and left.
    /// </summary>
    private static void Gate(Bake b, int x, int y, int w, int h)
    {
        Rect(b, x - 2, y - 2, w + 2, h + 2, TimberDark); // the breadth above is the wall's shadow on the work
        // Planks every 6 px: 4 px of plank, a dark fifth column, and the dark backing showing in
        // the sixth.
        for (int px = x; px < x + w; px += 6) // vertical planks
        {
            Rect(b, px, y, 5, h, Hash(px, 7) < 0.4f ? TimberLight : Timber);
            Rect(b, px + 4, y, 1, h, TimberDark);
            // Three knot dots per plank; Math.Max keeps the modulus at least 1 when h ≤ 6.
            for (int k = 0; k < 3; k++) b.Put(px + 1 + k, y + 3 + (px * 7 + k * 11) % Math.Max(1, h - 6), TimberDark);
        }
        foreach (float f in new[] { 0.22f, 0.7f })
        {
            // Two iron straps at 22% and 70% of the height, with rivets every 6 px.
            int sl = y + (int)(h * f);
            Rect(b, x, sl, w, 3, Strap);
            for (int i = x + 2; i < x + w; i += 6) b.Put(i, sl + 1, Rgb(110, 104, 106));
        }
        // The bolt bar reaches 4 px past the gate's left edge.
        Rect(b, x - 4, y + (int)(h * 0.45f), 12, 3, Strap);
    }

    /// <summary>
    /// Bakes the street strip. Its width is a whole number of Periods, and Row writes each pixel
    /// into every copy, so any window of _width2 starting anywhere in [0, Period) shows a seamless
    /// street.
    /// </summary>
    private void BakeStage()
    {
        var o = _o2;
        int h = _height2;
        var b = new Bake(Period * Copies(Period, _width2), h);
        // Turns a layout y into a texture y by adding the origin's y.
        int Ly(float ly) => (int)(o.Y + ly);
        void Row(int x, int y, Color c)
        {
            // Starting at x mod Period and stepping by Period repeats the pixel across all copies.
            for (int xx = Mathf.PosMod(x, Period); xx < b.Width; xx += Period) b.Put(xx, y, c);
        }
        void Box(int x, int y, int w, int hh, Color c)
        {
            // Each column is wrapped first, so a box that crosses 0 or Period continues on the
            // other side.
            for (int yy = y; yy < y + hh; yy++) for (int xx = x; xx < x + w; xx++) Row(Mathf.PosMod(xx, Period), yy, c);
        }
        // The shadow edge starts at Ly(64) and steps down 1 px every 20 px of x, jumping back up
        // every 120 px; e.g. x = 100 gives +5 and x = 120 gives +0.
        int ShadeLine(int x) => Ly(64f) + (int)(x * 0.05f) % 6; // where the cast shadow starts
        // Sky gradient from the top down to Ly(40).
        b.Gradient(0, Ly(40f), Morning);
        var rng = new Random(23);
        var houses = new List<(int X, int Fall, int W, Color Body)>();
        for (int x = 0; x < Period;)
        {
            // Houses are 40–69 px wide, clipped to what is left of the period.
            int hw = Math.Min(Period - x, 40 + rng.Next(30));
            // E.g. x = 250 with hw = 45 leaves 5 px, so this house takes all 50 and the last house
            // ends exactly at Period.
            if (Period - x - hw < 30) hw = Period - x; // no sliver of house at the seam
            houses.Add((x, 4 + rng.Next(22), hw, Plaster[rng.Next(Plaster.Length)]));
            x += hw;
        }
        foreach (var (x, fall, hw, body) in houses)
        {
            // Eaves sit 4–25 px below the layout top, with a six-row tile crest above them.
            int high = Ly(fall);
            for (int row = 0; row < 6; row++) // the tiled crest, darkest at the top
                Box(x - 1, high - 6 + row, hw + 2, 1, row < 2 ? RoofDark : row % 2 == 0 ? Roof : Roof.Mix(RoofDark, 0.4f));
            Box(x + hw / 3, high - 12, 5, 7, body.Mix(RoofDark, 0.3f)); // the chimney
            Box(x + hw / 3 - 1, high - 13, 7, 2, RoofDark);
            for (int ly = high; ly < Ly(96f); ly++)
                for (int px = x; px < x + hw; px++)
                {
                    // Walls are shaded below ShadeLine, with a 2 px dithered fringe just above it.
                    bool wall = ly >= ShadeLine(px) || (ly >= ShadeLine(px) - 2 && Dither(px, ly, 0.5f));
                    Color c = Hash(px * 3 + ly * 5, 11) < 0.06f ? body.Mix(RoofDark, 0.15f) : body;
                    Row(px, ly, wall ? c.Mix(Shade, 0.38f) : c.Mix(Sun, 0.12f));
                }
            // A 1 px dark left edge separates each house from its neighbour.
            Box(x, high, 1, Ly(96f) - high, body.Mix(Shade, 0.5f));
            // Storeys of shuttered windows, the second with its sill.
            for (int storey = 0; storey < 4; storey++)
            {
                // Storeys are 20 px apart from 8 px below the eaves; they stop before a window
                // would reach the 18 px zone kept for the door.
                int wy = high + 8 + storey * 20;
                if (wy + 12 > Ly(96f) - 18) break;
                // Windows every 16 px, each with 3 px shutters on both sides, while the window
                // fits inside the house.
                for (int wx = x + 6; wx + 10 < x + hw; wx += 16)
                {
                    // One shade test per window, taken at its top-left corner.
                    bool shade = wy >= ShadeLine(wx);
                    Color S(Color c) => shade ? c.Mix(Shade, 0.38f) : c;
                    Box(wx, wy, 8, 12, S(Glass));
                    Box(wx - 3, wy, 3, 12, S(Shutter));
                    Box(wx + 8, wy, 3, 12, S(Shutter));
                    for (int k = 1; k < 12; k += 2) { Box(wx - 3, wy + k, 3, 1, S(ShutterDark)); Box(wx + 8, wy + k, 3, 1, S(ShutterDark)); }
                    if (storey == 1) // the sill: course row, iron bars, geraniums
                    {
                        Box(wx - 5, wy + 12, 18, 2, S(Iron));
                        for (int k = 0; k < 18; k += 2) Box(wx - 5 + k, wy + 7, 1, 5, S(Iron));
                        Box(wx - 5, wy + 7, 18, 1, S(Iron));
                        // The geraniums draw from the same seeded rng as the houses, so their
                        // scatter is fixed too.
                        for (int k = 0; k < 8; k++) Row(Mathf.PosMod(wx - 4 + rng.Next(16), Period), wy + 6 + rng.Next(2), k % 3 == 0 ? Leaf : S(Geranium));
                    }
                }
            }
            int door = x + hw / 2 - 5; // the kerb door, timber with its lintel
            Box(door, Ly(96f) - 18, 10, 18, TimberDark.Mix(Shade, 0.3f));
            Box(door + 1, Ly(96f) - 17, 8, 17, Timber.Mix(Shade, 0.38f));
            Box(door + 5, Ly(96f) - 17, 1, 17, TimberDark.Mix(Shade, 0.38f));
        }
        // Two strings at Ly(30) and Ly(48); the second is phase-shifted by 40 px.
        for (int i = 0; i < 2; i++) // strings of bunting over the square
        {
            int hy = Ly(30 + i * 18);
            for (int x = 0; x < Period; x++)
            {
                // The sag is a half-sine 0–6 px deep, repeating every 75 px.
                int sag = (int)(6f * Mathf.Sin(Mathf.Pi * Mathf.PosMod(x + i * 40, 75) / 75f));
                Row(x, hy + sag, Iron);
                // A pennant every 7 px: rows k = 0..4 span x−2..x+2, x−2..x+2, x−1..x+1, x−1..x+1
                // and x, a downward triangle.
                if (Mathf.PosMod(x + i * 40, 7) == 0)
                {
                    Color cl = Flags[(x / 7 + i) % Flags.Length];
                    for (int k = 0; k < 5; k++)
                        for (int wx = -2 + k / 2; wx <= 2 - k / 2; wx++)
                            Row(Mathf.PosMod(x + wx + 1, Period), hy + sag + 1 + k, cl);
                }
            }
        }
        // Cobble bands from ground down; each is 15% taller than the last, capped at 10 (3, 3.45,
        // 3.97…), which foreshortens the street.
        float s = 3f, edge = Ly(96f);
        while ((int)edge < h)
        {
            int top = (int)edge;
            edge += s;
            s = Math.Min(s * 1.15f, 10f);
            int rows = (int)edge - top;
            for (int ly = top; ly < top + rows; ly++)
                for (int x = 0; x < Period; x++)
                {
                    // Stones are 2·rows + 1 wide, and offsetting by top·3 staggers each band.
                    int cell = rows * 2 + 1;
                    int cx = Mathf.PosMod(x + top * 3, cell), cy = (x + top * 3) / cell;
                    int row = ly - top;
                    // Marks the inner corner pixels as gaps, which rounds the stones.
                    bool midIso = (cx == 1 || cx == cell - 1) && (row == 1 || row == rows - 1);
                    bool gap = row == 0 || cx == 0 || midIso;
                    Color stone = gap ? Gap : Hash(cy * 13 + top, 21) < 0.25f ? CobbleDark : Hash(cy * 13 + top, 22) < 0.3f ? CobbleLight : Cobble;
                    if (!gap && row == 1) stone = stone.Mix(CobbleLight, 0.6f); // the light wash off the kerb
                    else if (!gap && row == rows - 1 && rows > 3) stone = stone.Mix(CobbleDark, 0.5f);
                    // The shadow is full at the kerb and thins to none 20 px down, applied through
                    // Dither.
                    float k2 = Mathf.Clamp(1f - (ly - Ly(96f)) / 20f, 0f, 1f);
                    Row(x, ly, Dither(x, ly, k2) ? stone.Mix(Shade, 0.35f) : stone.Mix(Sun, 0.1f));
                }
        }
        _street2 = b.Texture();
        // One fence panel is a 7 px post plus rails at rows 2–6 and 13–17; everything else stays
        // transparent.
        var bfr = new Bake(FencePeriod * Copies(FencePeriod, _width2), h - Ly(Fence));
        for (int x = 0; x < bfr.Width; x++) for (int y = 0; y < bfr.Height; y++)
        {
            int px = x % FencePeriod; // a post and its rails: one panel of the fence
            bool post = px < 7;
            bool rail = y >= 2 && y < 7 || y >= 13 && y < 18;
            if (!post && !rail) continue;
            bfr.Put(x, y, post ? (px == 0 ? TimberDark : px < 3 ? TimberLight : Timber)
                : y is 2 or 13 ? TimberLight : y is 6 or 17 ? TimberDark : Timber);
        }
        _fence2 = bfr.Texture();
    }
    /// <summary>
    /// E.g. period 300, width 324: 624 / 300 + 1 = 3 copies, 900 px; the widest window needs 299 +
    /// 324 = 623.
    /// </summary>
    private static int Copies(int period, int w) => (period + w) / period + 1;

    /// <summary>Tufts are separate pieces of fur, not one blob.</summary>
    private List<Vector2> Tufts(int frame)
    {
        // Wraps the frame over the patch sets, drops patches whose width plus height is under 3,
        // and uses each patch's floored centre; if none remain it falls back to 6 px inside the
        // bounds' corner.
        var sets = new List<Vector2>();
        if (_tufts.Length > 0)
            foreach (var patch in _tufts[Mathf.PosMod(frame, _tufts.Length)])
                if (patch.Size.X + patch.Size.Y >= 3f) sets.Add(patch.GetCenter().Floor());
        if (sets.Count == 0) sets.Add(Sprite.Bounds(frame).Position + new Vector2(6, 6));
        return sets;
    }

    // One arc per tuft — head moves, so the tuft points move with him.
    private void Lash(PixelPen pen, Vector2 at, int frame, float age, float scale)
    {
        // A lash lasts 0.22; t normalises age to 0–1.
        if (age < 0f || age > 0.22f) return;
        float t = age / 0.22f;
        int set = 0;
        foreach (var centre in Tufts(frame))
        {
            Vector2 origin = at + centre;
            // Each tuft starts 0.35 rad further round; the sweep eases out to 2.4 rad by t ≈ 0.45
            // (1 / 2.2). Later tufts get longer arms, 3 px more each.
            float start = -2.2f + set * 0.35f, sweep = 2.4f * EaseOut(Math.Min(1f, t * 2.2f));
            float arm = (9 + 3 * set) * scale;
            Vector2 outer = origin + new Vector2(arm * 0.6f, arm * 0.5f);
            var arc = new List<Vector2>();
            for (int i = 0; i <= 10; i++)
            {
                float a = start + sweep * i / 10f;
                arc.Add((outer + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * arm).Floor());
            }
            // The tail erases from t = 0.3 on; e.g. at t = 0.65 drawing starts at segment 5.
            // Segments 7–9 use the tuft colour, the rest the strand colour, and alpha fades from 1
            // to 0.5.
            for (int i = (int)(10 * Mathf.Clamp((t - 0.3f) / 0.7f, 0f, 1f)); i < 10; i++)
            {
                var c = i > 6 ? _tuft : _strand; c.A = 1f - t * 0.5f;
                pen.Line(arc[i], arc[i + 1], c, 2);
            }
            if (t < 0.6f) pen.Line(arc[9], arc[10], Colors.White, 1);
            var tip = arc[10];
            // Between t 0.35 and 0.75 the tip sparkles, with four diagonal rays from 3 to 6 px
            // out.
            if (t > 0.35f && t < 0.75f)
            {
                pen.Sparkle(tip, (int)(3 * scale), Colors.White, Colors.White, _tuftDark);
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.Pi / 2f + .78f;
                    pen.Line(tip + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 3 * scale, tip + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 6 * scale, _tuft, 1);
                }
            }
            set++;
        }
    }

    /// <summary>
    /// Scans rows 45–72% down the bounds from the right edge inward; x &gt; nose.X means later rows
    /// only replace the result with a solid pixel further right, and if none is found the bounds
    /// centre is returned.
    /// </summary>
    private Vector2 Nose(int frame)
    {
        var b = Sprite.Bounds(frame);
        var nose = new Vector2(b.GetCenter().X, b.GetCenter().Y);
        for (int y = (int)(b.Position.Y + b.Size.Y * 0.45f); y < (int)(b.Position.Y + b.Size.Y * 0.72f); y++)
            for (int x = (int)b.End.X - 1; x > nose.X; x--) if (Sprite.Solid(frame, x, y)) { nose = new Vector2(x, y); break; }
        return nose;
    }

    /// <summary>
    /// The base offset is (2, 2); lashes jolt it sideways for 0.05, and the burst shakes both axes
    /// until 1.04.
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        int fr = Step(t, 24f);
        foreach (var f in CloseLashes)
            if (t >= f && t < f + .05f) return new Vector2I(2 + Jolt(fr % 2 == 0 ? 1 : -1), 2);
        if (t >= Bursts && t < 1.04f) return new Vector2I(2 + Jolt(fr % 2 == 0 ? 2 : -2), 2 + Jolt(fr % 3 == 0 ? 2 : -1));
        return new Vector2I(2, 2);
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        int sz = _v1.X + 4, sh = _v1.Y + 4;
        var (high, ground) = CloseLayout();
        var pen = Pen(c);
        c.DrawTexture(_back1, Vector2.Zero);
        // Negative before Bursts; from then on the gate opening grows.
        float burst = t - Bursts;
        if (burst >= 0f)
        {
            float k = EaseOut(burst / .12f);
            int top = (int)(sh * .08f) - 2;
            // The opening widens from ground − 2 with an ease over 0.12, across to the canvas's
            // right edge.
            int g = (int)((sz - ground + 4) * k); // the street shows through where the gate was
            for (int yy = top; yy < high + 4; yy++)
            {
                float u = (float)(yy - top) / (high + 4 - top);
                // Each row takes a colour by its fraction u: sky for the top quarter, 9 px plaster
                // bands up to 80%, then lit cobble.
                var col = u < .25f ? Morning[0].Mix(Morning[2], u * 4f) : u < .8f ? Plaster[(int)((yy - top) / 9f) % 3].Mix(Sun, .35f) : CobbleLight.Mix(Sun, .3f);
                pen.Box(new Rect2(ground - 2, yy, g, 1), col);
            }
            for (int x = ground + 2; x < ground - 2 + g; x += 7)
                pen.Box(new Rect2(x, top + (high - top) * .36f, 3, 5), Shutter);
        }
        for (int i = 0; i < 30; i++) // dust on the near street
        {
            // Each of the 30 motes loops life 0→1 at its own hashed speed, drifting down-right
            // across the shot.
            float life = Mathf.PosMod(Hash(i, 31) + t * .08f * (.5f + Hash(i, 32)), 1f);
            Vector2 p = new Vector2(sz * .08f + life * sz * .5f + 4 * Mathf.Sin(t * 2 + i), sh * .1f + life * sh * .62f + Hash(i, 33) * 14 - 7);
            var ink = DustLight; ink.A = .7f;
            pen.Dot(p.Floor(), ink);
        }
        // 10 frames per unit before the charge, 20 after.
        int f = t < Charge ? Step(t, 10f) : Step(t, 20f);
        var b = Sprite.Bounds(f);
        // Centred at 36% of the width, feet 6 px above the bottom.
        var pos = new Vector2(Mathf.Floor(sz * .36f - b.GetCenter().X), sh - 6 - b.End.Y);
        // Slides right, faster and faster; e.g. 0.2 after Charge: 240·0.2^1.6 ≈ 18.3 plus 8 gives
        // 26 px.
        if (t >= Charge) pos.X += Mathf.Round(240f * Mathf.Pow(t - Charge, 1.6f) + 40f * (t - Charge));
        if (t is >= .62f and < Charge) pos.Y += Step(t, 20f) % 2; // stomping
        // A triangle peak for each lash, at 0.05 after it and 0.1 wide on each side; the largest
        // one wins.
        float fury = 0f; foreach (var at in CloseLashes) fury = Math.Max(fury, 1f - Math.Abs(t - at - .05f) / .1f);
        if (t >= Charge)
        {
            // Three after-images 10, 20 and 30 px behind, at alpha 0.3, 0.2 and 0.1.
            for (int tr = 3; tr >= 1; tr--)
            {
                var ink = _light; ink.A = (4 - tr) / 10f;
                Sprite.Draw(c, f, pos - new Vector2(tr * 10, 0), ink, true);
            }
        }
        Sprite.Draw(c, f, pos);
        if (fury > 0) Sprite.Draw(c, f, pos, Rgb(255, 80, 40) with { A = .25f * fury }, true); // the fury
        foreach (var at in CloseLashes) Lash(pen, pos, f, t - at, 1f);
        var nose = pos + Nose(f);
        // Each snort lasts 0.3, drifting 14 px right and 3 down from the nose while it grows and
        // fades.
        foreach (float d in new[] { .1f, .38f, .56f }) // the snorts
        {
            float s = (t - d) / .3f;
            if (s < 0 || s >= 1f) continue;
            Vector2 at = nose + new Vector2(4 + s * 14, 2 + s * 3);
            float s0 = s;
            Vector2[] way = { (at).Floor(), (at + new Vector2(4, -1)).Floor() };
            pen.Blob(new[] { (way[0], new Vector2(2 + s0 * 4, 1 + s0 * 3)), (way[1], new Vector2(1 + s0 * 3, 1 + s0 * 2)) }, Steam with { A = .85f * (1 - s0) });
        }
        var foot = pos + new Vector2(b.End.X - 10, b.End.Y - 1); // painted over him, so it stays visible through the fury
        // Two kicks of eight chips each that fly back, rise, then fall with the s² term, fading
        // over 0.35.
        foreach (float d in new[] { .18f, .42f })
        {
            float s = (t - d) / .35f;
            if (s < 0 || s >= 1f) continue;
            for (int i = 0; i < 8; i++)
            {
                var p = foot + new Vector2(0, 0);
                Vector2 q = (p + new Vector2(-s * (12 + 10 * Hash(i, 41)), -s * 10 * Hash(i, 42) + s * s * 14)).Floor();
                pen.Box(new Rect2(q, new Vector2(2, 1)), (i % 2 == 0 ? Straw : Dust) with { A = 1 - s });
            }
        }
        if (burst is >= 0f and < .5f) // the gate's planks fly
        {
            int top = (int)(sh * .08f);
            for (int i = 0; i < 8; i++)
            {
                // Eight planks start 6 px apart along the gate and fly up-right, with a 220·burst²
                // fall and alternating spin, as 18×5 quads.
                var p = new Vector2(ground + 3 + i * 6, top + (high - top) * (.2f + .6f * Hash(i, 51)));
                Vector2 d = new Vector2(60 + 80 * Hash(i, 52), -50 - 60 * Hash(i, 53));
                Vector2 q = p + d * burst + new Vector2(0, 220f * burst * burst);
                float spin = burst * (8 + 6 * Hash(i, 54)) * (i % 2 == 0 ? 1 : -1);
                var along = new Vector2(Mathf.Sin(spin), -Mathf.Cos(spin)) * 9;
                var across = new Vector2(Mathf.Cos(spin), Mathf.Sin(spin)) * 2.5f;
                pen.Polygon(new[] { q - along - across, q + along - across, q + along + across, q - along + across }, i % 3 == 0 ? TimberLight : Timber);
            }
            // The dust cloud at the gate's base grows and fades over the same half second.
            float k = burst / .5f;
            pen.Blob(new[] { (new Vector2(ground, high - 6).Floor(), new Vector2(10 + 20 * k, 6 + 8 * k)), (new Vector2(ground + 14, high - 14).Floor(), new Vector2(8 + 14 * k, 6 + 6 * k)) }, Dust with { A = .8f * (1 - k) });
        }
    }

    /// <summary>
    /// Linear at Truck until ExitFrom; then b − b²/0.48 slows it to a stop at 0.24, adding 212·0.12
    /// ≈ 25 px.
    /// </summary>
    private static float Pan(float t) // the truck, then the held pan while it turns
    {
        float a = Math.Min(t, ExitFrom) - StageFrom, b = Mathf.Clamp(t - ExitFrom, 0f, .24f);
        return Mathf.Round(Truck * a + Truck * (b - b * b / .48f));
    }
    /// <summary>
    /// After ExitFrom the 700·Δt² term pulls him away from the decelerating camera.
    /// </summary>
    private static float RunX(float t) =>
        150f + Run * (t - StageFrom) + 700f * Mathf.Pow(Math.Max(0f, t - ExitFrom), 2f);

    /// <summary>
    /// A sideways shake between 2.9 and 3.25, spanning the hoofbeats cued at 2.92 and 3.07;
    /// otherwise a small vertical bob.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        int fr = Step(t, 8f);
        return t is >= 2.9f and < 3.25f
            ? new Vector2I(Jolt(Step(t, 24f) % 2 == 0 ? 1 : -1), Jolt(fr % 2 == 0 ? 2 : 0))
            : new Vector2I(0, Jolt(fr % 2 == 0 ? 1 : 0));
    }
    // The scene wipes the field rightward, the way MM's wipe-to-black iris does.
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // o slides the card in from screen.X + 50 off to the right over 0.18, with jolts for the
        // first 0.6; from ExitFrom a second term eases it on by a screen width over 0.2.
        float k = t - CardFrom;
        float o = (screen.X + 50f) * (1f - EaseOut(k / .18f));
        float j = k < .6f && Step(t, 8f) % 2 == 0 ? Jolt(4) : 0;
        return new Vector2(Snap(o + screen.X * EaseIn((t - ExitFrom) / .2f)), Snap(j));
    }
    /// <summary>
    /// Paints back to front: street, square dust, wake, herd from far to near, ground cloud, lead
    /// with trail and lashes, grit, fence, then air streaks.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var layout = _o2;
        var pen = Pen(c);
        float pan = Pan(t);
        Vector2 S(float lx, float ly) => new Vector2(layout.X + lx - pan, layout.Y + ly).Floor();
        int w = _width2, h = _height2;
        // The source window starts at pan mod Period; Copies makes the texture wide enough to hold
        // it.
        c.DrawTextureRectRegion(_street2, new Rect2(0, 0, w, h), new Rect2(Mathf.PosMod(pan, Period), 0, w, h));
        for (int i = 0; i < 12; i++) // dust from the lap, drifting back
        {
            // Motes drift at 0.9 of the pan and wrap over a band 20 px wider than the screen.
            float x = Mathf.PosMod(Hash(i, 61) * 500 - pan * .9f + t * 20, w + 20) - 10;
            float y = Mathf.PosMod(Hash(i, 62) * 90 + t * 24, 100f);
            var p = new Vector2(Mathf.Floor(x), Mathf.Floor(layout.Y + 30 + y));
            var col = i % 3 == 0 ? Geranium : DustLight; col.A = .8f;
            pen.Dot(p, col);
        }
        float lead = RunX(t);
        int f = Step(t, 18f);
        var b = Sprite.Bounds(f);
        for (int i = 0; i < 16; i++) // the wake rolling back behind him
        {
            // Sixteen puffs evenly phased in life; each moves back by up to Run and up 30 px while
            // it grows from radius 8 to 30 and fades.
            float life = Mathf.PosMod(t * 1.3f + i / 16f, 1f);
            float x = lead - 30 - life * Run + 30f * Hash(i, 71);
            float y = 120f - life * 30 - 14 * Hash(i, 72);
            var p = S(x, y);
            float r = 8 + 22 * life;
            var pl = new[] { (p, new Vector2(r, r * .7f)), (p + new Vector2(r * .6f, -r * .3f), new Vector2(r * .7f, r * .55f)) };
            var col = i % 3 == 0 ? DustLight : Dust; col.A = .55f * (1f - life) + .15f;
            pen.Blob(pl, col);
        }
        // Drawn from the last herd entry to the first, so the nearer runners cover the farther
        // ones.
        for (int i = Herd.Length - 1; i >= 0; i--)
        {
            var (lead0, height0, frame0, age0) = Herd[i];
            int o = f + frame0;
            var ob = Sprite.Bounds(o);
            float hop = Step(t + i * CloseFrom, 9f) % 2;
            float wob = Mathf.Round(6f * Mathf.Sin(t * (3 + i) + i * 2)); // the undulating ride
            // Each runs lead0 behind the lead with a 6 px sine wobble, and sits height0 higher on
            // the line.
            var ghost = S(lead - lead0 + wob - ob.GetCenter().X, Feet - height0 - ob.End.Y - hop);
            Sprite.Draw(c, o, ghost);
            // A dusty shade drawn over the sprite at alpha Age, stronger for the farther entries
            // (0.42 → 0.68).
            Sprite.Draw(c, o, ghost, Dust.Mix(Shade, 0.45f) with
            {
                A = age0,
            }, true);
        }

        for (int i = 0; i < 8; i++) // the cloud the rush leaves on the cobbles
        {
            float life = Mathf.PosMod(t * 2 + i / 8f, 1f);
            var p = S(lead - 50 - life * 170 + 20 * Hash(i, 73), 122f - 6 * Hash(i, 74) - life * 6);
            var pl = new[] { (p, new Vector2(12 + 8 * life, 5 + 4 * life)), (p + new Vector2(10, -2), new Vector2(8, 4)) };
            var col = Dust; col.A = .4f * (1f - life);
            pen.Blob(pl, col);
        }
        var pos = S(lead - b.GetCenter().X, Feet - b.End.Y - Step(t, 9f) % 2);
        // 0 until ExitFrom, then eases to 1 over 0.3; it drives the trail and the streak count.
        float gone = EaseIn((t - ExitFrom) / .3f);
        if (gone > 0f) // his trail as he bolts
            for (int tr = 3; tr >= 1; tr--)
            {
                var ink = _light; ink.A = (4 - tr) / 10f;
                // Trail copies 16, 32 and 48 px behind at alpha 0.3, 0.2 and 0.1.
                Sprite.Draw(c, f, pos - new Vector2(tr * 16, 0), ink, true);
            }
        Sprite.Draw(c, f, pos);
        foreach (float at in Lashes) Lash(pen, pos, f, t - at, 1f);
        for (int i = 0; i < 10; i++) // grit at his heels
        {
            float life = Mathf.PosMod(t * 3 + i / 10f, 1f);
            var q = S(lead - b.Size.X * .4f + 50 * Hash(i, 75) - life * 40, Feet - life * 16 * Hash(i, 76) * 2 + life * life * 18);
            var pc = new Rect2(q, new Vector2(1 + i % 2, 1));
            var col = i % 2 == 0 ? CobbleDark : Dust; col.A = 1f - life;
            pen.Box(pc, col);
        }
        int fence = layout.Y + Fence;
        // The nearest layer scrolls at 1.5× the pan, wrapped to one fence panel.
        c.DrawTextureRectRegion(_fence2, new Rect2(0, fence, w, _height2 - fence), new Rect2(Mathf.PosMod(pan * 1.5f, FencePeriod), 0, w, _height2 - fence));
        // Up to 14 one-pixel streaks, their count scaled by gone, racing across at 1300 px per
        // unit of t.
        for (int i = 0; i < 14 * gone; i++) // the rush of air on the turn itself
        {
            float ay = layout.Y + 60 + Hash(i, 81) * 90, ax = Mathf.PosMod(Hash(i, 82) * 900 + t * 1300, w + 120) - 60;
            var slice = new Rect2(Mathf.Floor(ax), Mathf.Floor(ay), 14 + 24 * Hash(i, 83), 1);
            var col = DustLight; col.A = .7f;
            pen.Box(slice, col);
        }
    }

    /// <summary>
    /// Lights the frame while t is between Bursts and 0.89.
    /// </summary>
    public override float Flash(float t) => t is >= Bursts and < 0.89f ? Bright(.45f) : 0f;
}
