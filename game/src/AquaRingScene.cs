using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Design;

namespace TorsaTec.Game;

/// <summary>The Aqua Ring: a close where the racer is ringed in water before a tiled wall with an
/// archway and flowers, then a stage where it runs past a tiered fountain at night as three
/// tilted water rings gather round it.</summary>
public sealed class AquaRingScene : CutawayScene
{
    /// <summary>
    /// Length of the wind-up in seconds. The constant is also used for the sparkle, bob and exit
    /// durations and as a dither or mix level.
    /// </summary>
    private const float Gather = 0.30f;          // eased wind-up before the ring
    private const float Closes = 0.64f;          // the close (inhale → hold → exhale)
    /// <summary>
    /// The jets start and end on these times, in seconds.
    /// </summary>
    private const float Jets = 1.80f, JetsEnd = 2.42f; // the water jets from the spout
    private const int Far = 100;                 // far ground line (scene-relative y)
    private const int Feet = 126;                // character feet on the stage
    private const int FountainX = 214;           // scene x of the fountain centre
    private const int Spout = 66;                // spout top
    /// <summary>
    /// The vertical crane travel in px. The fountain also uses it as the y offset of the spout
    /// pipe.
    /// </summary>
    private const int Lift = 76;                 // the crane lifts art with the user
    private const int Track = 236;
    private const float Speed = 150f;            // px/s along the lane

    /// <summary>
    /// Start times in seconds for the three stage rings. Ring 0 is always shown, so its entry is
    /// not used to hide it.
    /// </summary>
    private static readonly float[] RingAt = [0f, 1.98f, 2.16f];

    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["eevee"] = new Look(10, false),
        ["vaporeon"] = new Look(8, true),
    };

    // Night-blue sky, cream walls, terracotta roofs, strong contrast at arm's length.
    private static readonly Color[] Sky =
    [
        SignatureArt.Rgb(22, 70, 160), SignatureArt.Rgb(36, 96, 190),
        SignatureArt.Rgb(70, 136, 214), SignatureArt.Rgb(130, 182, 232),
        SignatureArt.Rgb(190, 214, 236),
    ];
    private static readonly Color Lime = SignatureArt.Rgb(248, 244, 232);
    private static readonly Color LimeWarm = SignatureArt.Rgb(240, 230, 210);
    private static readonly Color LimeShade = SignatureArt.Rgb(204, 204, 214);
    private static readonly Color LimeDeep = SignatureArt.Rgb(166, 168, 188);
    private static readonly Color Paint = SignatureArt.Rgb(36, 100, 182);
    private static readonly Color PaintDark = SignatureArt.Rgb(22, 60, 124);
    private static readonly Color PaintLight = SignatureArt.Rgb(84, 148, 214);
    private static readonly Color Tile = SignatureArt.Rgb(198, 96, 56);
    private static readonly Color TileDark = SignatureArt.Rgb(146, 64, 40);
    private static readonly Color TileLight = SignatureArt.Rgb(226, 132, 84);
    private static readonly Color Bloom = SignatureArt.Rgb(222, 44, 142);
    private static readonly Color BloomLight = SignatureArt.Rgb(248, 104, 180);
    private static readonly Color BloomDark = SignatureArt.Rgb(150, 22, 96);
    private static readonly Color Leaf = SignatureArt.Rgb(40, 104, 52);
    private static readonly Color LeafDark = SignatureArt.Rgb(26, 70, 40);
    private static readonly Color Stone = SignatureArt.Rgb(206, 180, 140);
    private static readonly Color StoneLight = SignatureArt.Rgb(228, 208, 170);
    private static readonly Color StoneDark = SignatureArt.Rgb(160, 132, 100);
    private static readonly Color Grout = SignatureArt.Rgb(122, 98, 76);
    private static readonly Color Wet = SignatureArt.Rgb(120, 96, 80);
    private static readonly Color Fount = SignatureArt.Rgb(218, 210, 194);
    private static readonly Color FountShade = SignatureArt.Rgb(168, 160, 148);
    private static readonly Color FountDark = SignatureArt.Rgb(126, 118, 110);
    private static readonly Color Hill = SignatureArt.Rgb(188, 170, 120);
    private static readonly Color HillShade = SignatureArt.Rgb(160, 146, 104);
    private static readonly Color Olive = SignatureArt.Rgb(96, 110, 70);
    private static readonly Color Bell = SignatureArt.Rgb(176, 124, 52);
    private static readonly Color BellDark = SignatureArt.Rgb(110, 72, 34);
    private static readonly Color WaterDeep = SignatureArt.Rgb(30, 104, 196);
    private static readonly Color Water = SignatureArt.Rgb(78, 164, 236);
    private static readonly Color WaterLight = SignatureArt.Rgb(160, 220, 252);
    private static readonly Color Foam = SignatureArt.Rgb(238, 250, 255);
    private static readonly Color Heat = SignatureArt.Rgb(255, 196, 120);
    private static readonly Color Cool = SignatureArt.Rgb(150, 210, 255);

    // A 4×4 ordered dither — flat plotter fields read as a poster.
    private static readonly int[] Bayer = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

    /// <summary>
    /// Texel is the close-view pixel scale; Melts picks the quiver instead of the shiver and puffs.
    /// </summary>
    private sealed record Look(int Texel, bool Melts);

    private readonly List<(float x, float t0)> _spots = new();
    private Look _look;
    private Color _light;
    private ImageTexture _back1, _back2;
    private Vector2I _v1, _o2;
    private int _width2, _height2;

    protected override bool Load()
    {
        // Unknown species makes Load fail, so the scene is never played for a racer without an
        // entry in Looks.
        if (!Looks.TryGetValue(Species, out var look))
            return false;
        _look = look;
        _light = Sprite.Lightest;

        // The lane's wet prints: world-anchored, so the racer reveals them as it passes.
        var rng = new Random(91);
        // A fixed seed keeps the prints identical on every play. Prints are spaced 0.05 to 0.10 s
        // of run time apart from 1.42 s, where the pan starts, to 3.3 s; each is placed where the
        // racer will be at that time, jittered ±20 px, and shows 0.12 s later, so it appears just
        // behind the feet.
        for (var x = 1.42f; x < 3.3f; x += 0.05f + 0.05f * (float)rng.NextDouble())
            _spots.Add((RunX(x) + (float)(rng.NextDouble() * 40 - 20), x + 0.12f));
        return true;
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(18, 52, 112);

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0, "DUN_Sunny_Day", 0.45f),               // the scene answers brightly
        CutawayCue.Sound(Gather, "DUN_Rain_Dance", 0.55f),         // the wind-up
        CutawayCue.Cry(Closes + 0.10f, 0.85f),
        CutawayCue.Sound(0.62f, "DUN_Aqua_Tail", 0.8f),            // the ring raises
        CutawayCue.Sound(0.68f, "DUN_Heal", 0.6f),                 // the chime rides out at once
        CutawayCue.Sound(Closes + 0.45f, "DUN_Tailwind", Gather),
        CutawayCue.Sound(1.76f, "DUN_Waterfall", 0.55f),
        CutawayCue.Sound(RingAt[1], "DUN_Surf", 0.5f),             // the second ring
        CutawayCue.Sound(RingAt[2] + 0.02f, "DUN_Cleanse", 0.6f),
        CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.5f),              // the stat card rides in
        CutawayCue.Sound(2.92f, "DUN_Aqua_Tail", 0.6f),            // the splash under the run
    ];

    // --- the close ----------------------------------------------------------------

    private int Close(float x) => Mathf.RoundToInt(x * 8 / _look.Texel);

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
    /// True where k exceeds the 4×4 Bayer threshold for this pixel. k ≤ 0 never fills and k ≥ 1
    /// always fills.
    /// </summary>
    private static bool Dither(int x, int y, float k) => k * 16 > Bayer[(y & 3) * 4 + (x & 3)];

    /// <summary>
    /// Ground line at 70% of the close height; BakeClose and PaintClose must agree on it.
    /// </summary>
    private int CloseGround => (int)((_v1.Y + 2) * 0.7f);

    private void BakeClose()
    {
        var w = _v1.X + 4;
        var h = _v1.Y + 2;
        // The sky band takes the top 13% of the close.
        int band = (int)(h * 0.13f), ground = CloseGround;
        var p = new SignatureArt.Bake(w, h);

        p.Gradient(0, band, [Sky[0], Sky[1]]);

        // The wall behind: a chequered tile band along its top, then the cream wall
        // dithered from shade into light.
        for (var x = 0; x < w; x++)
        {
            // The tile chequer alternates every Close(5) px across and Close(2) px down. Its first
            // row is lighter, acting as the lit top edge.
            for (var y = band; y < band + Close(4); y++)
                p.Put(x, y, (x / Close(5) + (y - band) / Close(2)) % 2 == 0 ? Tile
                    : y - band < Close(1) ? TileLight : TileDark);
            for (var y = band + Close(4); y < ground; y++)
            {
                var k = Mathf.Clamp((y - band - Close(4)) / (float)Close(10), 0f, 1f);
                var c = SignatureArt.Mix(LimeShade, Lime, k);
                // About 5% of wall pixels are warmed, picked by hash, so the flat cream has some
                // grain.
                if (SpeedFx.Hash(x * 7 + y, 3) < 0.05f) c = LimeWarm;
                p.Put(x, y, Dither(x, y, k * 0.8f) ? Lime : c);
            }
        }

        // An archway cut into the wall at the left, and a painted shutter panel with its
        // slats at the right.
        int mx = (int)(w * 0.04f), my = band + Close(14), mw = Close(22), mh = Close(26);
        Frame(p, mx, my, mw, mh);
        int jx = (int)(w * 0.80f), jw = Close(28);
        p.Polygon([new(jx - 2, band + Close(10)), new(jx + jw + 2, band + Close(10)),
            new(jx + jw + 2, ground), new(jx - 2, ground)], LimeDeep);
        p.Polygon([new(jx, band + Close(12)), new(jx + jw, band + Close(12)),
            new(jx + jw, ground), new(jx, ground)], Paint);
        for (var i = 0; i < 4; i++)
        {
            int fx = jx + Close(3) + i * Close(6);
            p.Line([new(fx, band + Close(14)), new(fx, ground - 1)], PaintDark);
            p.Line([new(fx + 1, band + Close(14)), new(fx + 1, ground - 1)], PaintLight);
        }

        // Bougainvillea over the wall and draped down past the archway — the rare third
        // colour among the greens — and the cobbled ground.
        Bougainvillea(p, -Close(6), band - Close(2), (int)(w * 0.32f), Close(40), Close(3), 7);
        Cobbles(p, ground, h, Close(3), 1.25f, 11);
        _back1 = p.Texture();
    }

    /// <summary>An archway mouth banded in the paint colour, its interior dark enough to read
    /// from twenty feet away as a hole.</summary>
    private static void Frame(SignatureArt.Bake b, int x, int y, int w, int h)
    {
        void Box(int x0, int y0, int x1, int y1, Color c) =>
            b.Polygon([new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)], c);
        int e = Math.Max(2, w / 3);
        Box(x - 1, y - 1, x + w + 1, y + h + 1, LimeDeep);      // the surround
        Box(x, y, x + w, y + h, SignatureArt.Rgb(40, 52, 70));  // the hole, as night
        Box(x + 1, y + 1, x + w - 1, y + h / 2 - 1, SignatureArt.Rgb(64, 84, 108)); // fading in
        // the paint band both sides
        Box(x - e, y, x, y + h, Paint);
        Box(x + w, y, x + w + e, y + h, Paint);
        for (var yy = y + 1; yy < y + h; yy += 2)
        {
            b.Line([new(x - e + 1, yy), new(x - 1, yy)], PaintDark);
            b.Line([new(x + w + 1, yy), new(x + w + e - 1, yy)], PaintDark);
        }
        // its lip ledge and a scatter of fallen petal confetti at the sill
        Box(x - 1, y + h, x + w + 1, y + h + Math.Max(2, h / 8), TileDark);
        // Seeding by position gives each frame the same petals on every bake.
        var r = new Random(x + y);
        for (var k = 0; k < (w / 2) + 2; k++)
        {
            int px = x + r.Next(w), py = y + h - 1 - r.Next(Math.Max(2, h / 6));
            b.Put(px, py, k % 3 == 0 ? SignatureArt.Rgb(236, 52, 48)
                : k % 3 == 1 ? SignatureArt.Rgb(196, 30, 36) : Leaf);
            b.Put(px + 1, py, Leaf);
        }
    }

    /// <summary>A dithered clump field of magenta and green flowers draped over a rect —
    /// two colour families, never mixed within a hue.</summary>
    private static void Bougainvillea(SignatureArt.Bake b, int x, int y, int w, int h, int size, int seed)
    {
        var r = new Random(seed);
        // The clump count grows with area and shrinks with clump size; Math.Max keeps the divisor
        // at least 1 when size is 0.
        int n = w * h / Math.Max(1, size * size * 3);
        for (var k = 0; k < n; k++)
        {
            float u = (float)r.NextDouble();
            // drapes downward — denser at the top, dripping lower in places
            float v = (float)Math.Pow(r.NextDouble(), 1.6);
            float hang = 0.5f + 0.5f * Mathf.Sin(u * 11 + seed);
            // A clump is kept only above a per-column hang line, and higher v is rarer, so the
            // drape is ragged along its bottom edge.
            if (v > hang * 0.9f + 0.1f) continue;
            int cx = x + (int)(u * w), cy = y + (int)(v * h);
            int s = Math.Max(1, size - (int)(v * size * 0.6f));
            Color c = r.Next(5) switch { 0 => Leaf, 1 => LeafDark, 2 => BloomDark,
                3 => BloomLight, _ => Bloom };
            b.Oval(cx, cy, cx + s, cy + s, c);
            if (c == Bloom && s > 1) b.Put(cx, cy, BloomLight);
        }
    }

    private static void Cobbles(SignatureArt.Bake b, int y0, int y1, float start, float grow, int seed)
    {
        var rng = new Random(seed);
        float step = start, yy = y0;
        while ((int)yy < y1)
        {
            var r0 = (int)yy;
            yy += step;
            // Rows get taller going down by the grow factor, with a cap of 14 px, to give
            // perspective.
            step = Math.Min(step * grow, 14);
            int h = Math.Max(2, (int)yy - r0);
            for (var y = r0; y < r0 + h; y++)
                for (var x = 0; x < b.Width; x++)
                    b.Put(x, y, Grout);
            // Each row starts at a random negative x so the joints don't line up between rows.
            int x0 = -rng.Next(h * 2);
            while (x0 < b.Width)
            {
                int s = (h * 2) - 1 + rng.Next(h + 1);
                Color c = rng.Next(6) switch { 0 => StoneDark, 1 => StoneLight, _ => Stone };
                b.Oval(x0, r0, x0 + s - 2, r0 + h - 2, SignatureArt.Mix(c, StoneDark, 0.15f));
                b.Oval(x0, r0, x0 + s - 3, r0 + h - 3, c);
                if (h > 3) b.Line([new(x0 + 1, r0), new(x0 + (s / 2), r0)], StoneLight);
                x0 += s;
            }
        }
    }

    // --- the stage ----------------------------------------------------------------

    private void BakeStage()
    {
        var o = _o2;
        int Ox(float x) => (int)(o.X + x);
        // Stage y helper. It adds Lift because the bake is that much taller at the top; PaintStage
        // draws it Lift px higher to cancel.
        int At(float y) => (int)(Lift + o.Y + y);

        // The crane lifts the user with it, so the far-shore art bakes over-tall and slides.
        int drop = Lift;
        // The stage bakes Track + 4 px wider than the view so the pan never runs off its right
        // edge, and Lift px taller so the crane never shows its bottom.
        int w = _width2 + Track + 4, h = _height2 + drop;
        var p = new SignatureArt.Bake(w, h);

        // Night past the far shore: the dark band at the field's back that every art in the
        // scene reads against.
        p.Gradient(0, At(Far), Sky);

        // A cold moon — night, so the water reads as water, not a postcard sea.
        int ox = Ox(262), oy = At(-44);
        // The moon is drawn out to a radius of 20 px: a solid core, a pale rim, then a dithered
        // glow that thins with distance.
        for (var dy = oy - 20; dy <= oy + 20; dy++)
            for (var dx = ox - 20; dx <= ox + 20; dx++)
            {
                var d = new Vector2(dx - ox, dy - oy).Length();
                if (d < 6) p.Put(dx, dy, Colors.White);
                else if (d < 9) p.Put(dx, dy, SignatureArt.Rgb(250, 252, 240));
                else if (d < 20 && Dither(dx, dy, (20 - d) / 16))
                    p.Put(dx, dy, SignatureArt.Mix(Sky[1], Colors.White, ((20 - d) / 22) + 0.25f));
            }

        // The far shore: a soft hill line and a few round hedges on it.
        var r = new Random(41);
        // The hill line is two sines added together, so its shape doesn't repeat within the bake.
        for (var x = 0; x < w; x++)
        {
            float hy = At(52) - 10 * Mathf.Sin(x * 0.013f + 0.4f) - 5 * Mathf.Sin(x * 0.041f);
            for (var y = (int)hy; y < At(Far); y++)
                p.Put(x, y, y < hy + 1 ? SignatureArt.Mix(Hill, Colors.White, 0.2f)
                    : Dither(x, y, Gather) ? HillShade : Hill);
        }
        for (var i = 0; i < w / 9; i++)
        {
            var cx = r.Next(w);
            var cy = At(62) + r.Next(30);
            p.Oval(cx - 2, cy - 2, cx + 2, cy + 1, Olive);
            p.Put(cx - 1, cy - 2, SignatureArt.Mix(Olive, Hill, 0.4f));
        }

        // A few far-shore houses faintly behind everything.
        for (var i = 0; i < w / 14; i++)
        {
            int x0 = r.Next(w), y0 = At(64) + r.Next(28);
            int bw = 6 + r.Next(8), bh = 4 + r.Next(5);
            // atmospheric perspective
            Rect(p, x0, y0, bw, bh, SignatureArt.Mix(Lime, Sky[3], 0.25f));
            Rect(p, x0, y0, 1, bh, SignatureArt.Mix(LimeShade, Sky[3], 0.25f));
            if (r.Next(3) == 0)
                Rect(p, x0 + (bw / 2), y0 + bh - 3, 2, 3, SignatureArt.Mix(Paint, Sky[3], Gather));
        }

        // A tall tower at the left of the lane.
        int fx = Ox(58), ft = At(-46), fb2 = At(Far);
        Rect(p, fx, ft, 28, fb2 - ft, Lime);
        Rect(p, fx, ft, 3, fb2 - ft, LimeShade);
        Rect(p, fx + 25, ft, 3, fb2 - ft, LimeWarm);
        for (var i = 0; i < 3; i++)
            Rect(p, fx - 2, At(-12 + i * 34), 32, 2, LimeShade);     // the string courses
        p.Oval(fx + 1, ft - 16, fx + 27, ft + 12, Paint);           // its round cap
        p.Oval(fx + 4, ft - 14, fx + 14, ft + 2, PaintLight);
        Rect(p, fx - 1, ft, 30, 2, LimeShade);
        Rect(p, fx + 13, ft - 22, 2, 7, BellDark);                  // a brass finial
        p.Oval(fx + 12, ft - 24, fx + 15, ft - 21, Bell);
        // A bell hung in an arched opening, and a second opening below it.
        Arch(p, fx + 7, At(-36), 14, 20, SignatureArt.Rgb(40, 52, 70)); // the hole behind
        p.Oval(fx + 10, At(-32), fx + 17, At(-22), Bell);
        Rect(p, fx + 10, At(-26), 8, 4, Bell);                      // the bell widens downward
        Rect(p, fx + 10, At(-23), 8, 1, BellDark);
        p.Put(fx + 13, At(-21), BellDark);                          // clapper
        Arch(p, fx + 8, At(10), 12, 18, SignatureArt.Rgb(40, 52, 70));

        // The storefront lane behind it all: each house its own roof line, a dark door
        // and framed windows. Houses that would sit behind the tower are left out.
        int x2 = -r.Next(20);
        while (x2 < w)
        {
            int hw = 30 + r.Next(26), top = At(42 + r.Next(30));
            // A house that would overlap the tower (its x span plus 4 px of margin) is skipped,
            // and the run picks up just right of the tower.
            if (x2 + hw > fx - 4 && x2 < fx + 32) { x2 = fx + 32; continue; }
            House(p, x2, top, hw, At(Far), r);
            x2 += hw;
        }

        // The cobbled lane, its top edge dissolving in a dither into the houses' feet.
        int by0 = At(Far);
        Cobbles(p, by0, h, 2, 1.18f, 17);
        for (var x = 0; x < w; x++)
            for (var y = by0; y < by0 + 3; y++)
                if (Dither(x, y, 0.5f)) p.Put(x, y, SignatureArt.Mix(Grout, LimeDeep, Gather));

        // The raised fountain: a stone ring with decreasing tiers and a tall spout.
        int spoutX = Ox(FountainX);
        Fountain(p, spoutX, At(0));
        _back2 = p.Texture();
    }

    private static void Rect(SignatureArt.Bake b, int x, int y, int w, int h, Color c)
    {
        for (var yy = y; yy < y + h; yy++)
            for (var xx = x; xx < x + w; xx++)
                b.Put(xx, yy, c);
    }

    /// <summary>An arched opening drawn as its plotter construction: the round head over the
    /// vertical opening it arches.</summary>
    private static void Arch(SignatureArt.Bake b, int x, int y, int w, int h, Color c)
    {
        b.Oval(x, y, x + w - 1, y + w - 1, c);
        Rect(b, x, y + (w / 2), w, h - (w / 2), c);
    }

    /// <summary>One storefront: the wall and its shaded leading edge, a tiled gable or a flat
    /// shelf for eaves, a dark arched door, a row of framed windows, and sometimes flowers
    /// spilling over a corner.</summary>
    private static void House(SignatureArt.Bake b, int x, int top, int w, int foot, Random r)
    {
        var warm = r.Next(3) == 0 ? LimeWarm : Lime;
        Rect(b, x, top, w, foot - top, warm);
        Rect(b, x, top, 2, foot - top, LimeShade);                  // the strong leading edge

        if (r.Next(2) == 0)                                          // terracotta roof overhang
        {
            b.Polygon([new(x - 2, top + 1), new(x + (w / 2), top - 7), new(x + w + 2, top + 1)], TileDark);
            b.Polygon([new(x - 1, top), new(x + (w / 2), top - 6), new(x + w + 1, top)], Tile);
            for (var tx = x; tx < x + w; tx += 3)
                b.Line([new(tx, top), new(tx + ((x + (w / 2) - tx) / 4), top - 3)], TileLight);
            Rect(b, x, top + 1, w, 2, LimeShade);                   // a dark eave that tells it off the wall
        }
        else                                                         // flat shelf
        {
            Rect(b, x - 1, top - 2, w + 2, 2, Lime);
            Rect(b, x - 1, top, w + 2, 1, LimeShade);
        }

        // The door: a dark recess, now and then lit.
        var dx = x + 4 + r.Next(Math.Max(1, w - 14));
        Rect(b, dx - 1, foot - 15, 9, 15, LimeDeep);                // surround
        Rect(b, dx, foot - 14, 7, 14, r.Next(4) == 0
            ? SignatureArt.Rgb(196, 160, 60) : Paint);
        Rect(b, dx + 3, foot - 14, 1, 14, PaintDark);
        b.Oval(dx - 1, foot - 19, dx + 7, foot - 11, LimeDeep);     // arched lintel
        b.Oval(dx, foot - 18, dx + 6, foot - 12, Paint);

        // Window frames (skipped where they would meet the door).
        for (var wx = x + 5; wx + 8 < x + w; wx += 14 + r.Next(6))
        {
            // Windows are skipped where they would overlap the door horizontally and would sit too
            // low to clear it.
            if (wx + 8 > dx - 2 && wx < dx + 10 && foot - 30 < top + 6) continue;
            int wy = Math.Max(top + 5, foot - 34), wh = 8;
            if (wy + wh + 1 > foot - 17 && wx + 8 > dx - 2 && wx < dx + 10) continue;
            Frame(b, wx + 2, wy, 5, wh);
        }

        // The rarer magenta spill over a corner.
        if (r.Next(3) == 0)
            Bougainvillea(b, r.Next(2) == 0 ? x - 4 : x + w - 18, top - 3, 22, 26, 2, r.Next(100));
    }

    /// <summary>The fountain: an apron of grey stone discs, the basin, the spout pipe, and a
    /// tier bowl with its own water.</summary>
    private static void Fountain(SignatureArt.Bake b, int cx, int y0)
    {
        // The apron rim and the grate channel cut across it, so it reads as pavers, not
        // rings painted on the ground.
        b.Oval(cx - 36, y0 + 98, cx + 36, y0 + 120, FountDark);
        Rect(b, cx - 36, y0 + 104, 73, 10, FountShade);
        b.Oval(cx - 36, y0 + 104, cx + 36, y0 + 118, FountShade);
        for (int gx = cx - 36; gx <= cx + 36; gx += 9) Rect(b, gx, y0 + 106, 1, 9, FountDark);
        b.Oval(cx - 36, y0 + 98, cx + 36, y0 + 110, Fount);
        b.Oval(cx - 32, y0 + 100, cx + 32, y0 + 108, WaterDeep);    // basin hole in the apron
        b.Oval(cx - 30, y0 + 100, cx + 30, y0 + 106, Water);

        // Spout pipe and its foot.
        Rect(b, cx - 3, y0 + Lift, 7, 28, Fount);
        Rect(b, cx - 3, y0 + Lift, 2, 28, FountShade);
        Rect(b, cx - 5, y0 + 100, 11, 3, FountShade);

        // The tier's bowl over its shadow, with water in it.
        b.Oval(cx - 15, y0 + 74, cx + 15, y0 + 84, FountShade);
        b.Oval(cx - 15, y0 + 72, cx + 15, y0 + 79, Fount);
        b.Oval(cx - 12, y0 + 73, cx + 12, y0 + 77, Water);

        // The spout itself: a small rising tip.
        Rect(b, cx - 1, y0 + Spout + 2, 3, 8, Fount);
        b.Oval(cx - 2, y0 + Spout, cx + 2, y0 + Spout + 4, Fount);
    }

    /// <summary>A three-dimensional ring: points on an ellipse in the plane tilted by
    /// <paramref name="tilt"/>, with a foam bead travelling round by <paramref name="spin"/>. Only
    /// the segments on the chosen side are drawn, so the ring visibly turns the corner behind
    /// the racer.</summary>
    private static void Ring(PixelPen pen, Vector2 centre, Vector2 radii,
        float tilt, float spin, bool front, int thick, float alpha = 1)
    {
        float cos = Mathf.Cos(tilt), sin = Mathf.Sin(tilt);
        const int Steps = 64;
        Vector2 At(float a)
        {
            // Rotate the ellipse point by the tilt.
            float u = radii.X * Mathf.Cos(a), v = radii.Y * Mathf.Sin(a);
            // This is a standard 2D rotation of (u, v) by tilt around the centre.
            return centre + new Vector2(u * cos - v * sin, u * sin + v * cos);
        }
        for (var i = 0; i < Steps; i++)
        {
            float a0 = MathF.Tau * i / Steps, a1 = MathF.Tau * (i + 1) / Steps;
            float am = (a0 + a1) / 2;
            // A chord is kept only when its midpoint is on the requested half: sin ≥ 0 is the
            // front (lower) half. The two calls together draw each chord exactly once.
            if ((Mathf.Sin(am) >= 0) != front) continue;   // depth of the chord's middle
            var p0 = At(a0).Floor();
            var p1 = At(a1).Floor();
            float lit = 0.5f - 0.5f * Mathf.Cos(am + 0.6f); // a light end the flat disc lacks
            // A drop shadow below the water, lighter water on the near half…
            pen.Line(p0 + new Vector2(0, 1), p1 + new Vector2(0, 1), WaterDeep with { A = alpha }, thick);
            pen.Line(p0, p1, (front ? SignatureArt.Mix(Water, WaterLight, lit)
                : SignatureArt.Mix(WaterDeep, Water, lit)) with { A = alpha }, thick);
            // …and a foam bead riding round it.
            float lag = Mathf.PosMod(am - spin, MathF.Tau);
            if (lag < 0.35f || Mathf.Abs(lag - MathF.PI) < 0.12f)
                pen.Line(p0, p1, Foam with { A = alpha }, Math.Max(1, thick - 1));
        }
    }

    public override Vector2I CloseView(float t) => new(1, 1);

    /// <summary>
    /// 1 while t ≤ Closes, eased to 0 over the Gather seconds after it. The close reads this as the
    /// heat level.
    /// </summary>
    private static float Hot(float t) => 1 - SignatureArt.EaseOut((t - Closes) / Gather);

    public override void PaintClose(CanvasItem c, float t)
    {
        int w = _v1.X + 2, h = _v1.Y + 2, ground = CloseGround;
        var pen = Pen(c);
        // k and cool always sum to 1. The heat effects fade out exactly as the cool ones fade in.
        float k = Hot(t), cool = 1 - k;

        // The wall behind, each row nudged sideways while the heat lasts.
        for (var y = 0; y < h; y++)
        {
            // Each 1-px row is drawn from a shifted source column, so the source is 1 px wider on
            // each side. The bake is 2 px wider than the view to leave room for the ±1 px wobble.
            int shift = k > 0.05f ? Mathf.RoundToInt(Mathf.Sin((y * 0.7f) + (t * 20)) * k * (y > ground ? 1f : 0.8f)) : 0;
            c.DrawTextureRectRegion(_back1, new Rect2(0, y, w, 1),
                new Rect2(1 - shift, y, w, 1));
        }

        // Foam flecks drift across the back once the heat has gone.
        for (var i = 0; i < 26 && cool > 0; i++)
        {
            float x = Mathf.PosMod((SpeedFx.Hash(i, 71) * w) + (5 * Mathf.Sin((t * 3) + i)), w);
            float y = Close(14) + (SpeedFx.Hash(i, 72) * (ground - Close(20))) + (2 * Mathf.Sin((t * 4) + (i * 2)));
            int len = 2 + (int)(SpeedFx.Hash(i, 73) * Close(5));
            pen.Box(new(Mathf.Floor(x), Mathf.Floor(y), len, 1), Foam with { A = 0.5f * cool * (0.6f + 0.4f * Mathf.Sin((t * 9) + i)) });
        }

        // The racer stands near the foot of the frame over its shadow.
        int frame = t < Closes ? SignatureArt.Step(t, 6) : SignatureArt.Step(t, 14);
        Rect2 u = Sprite.Bounds(frame);
        int feet = h - Close(9);
        Vector2 uo = new(Mathf.Floor((w * 0.47f) - u.GetCenter().X), feet - u.End.Y);
        if (!_look.Melts && t is >= 0.74f and < 0.98f) // a shiver as the ring closes
            uo.X += SignatureArt.Step(t, 30) % 2 == 0 ? 1 : -1;
        Vector2 uc = new(Mathf.Floor(uo.X + u.GetCenter().X),
            Mathf.Floor(uo.Y + u.Position.Y + (u.Size.Y * 0.62f)));
        Vector2 axes = new(Mathf.Floor(u.Size.X * 0.62f) + Close(4), 0);
        // The ring's vertical radius is 27% of its width, kept at 2 px or more so a small sprite
        // still shows an ellipse.
        axes.Y = Mathf.Max(2, Mathf.Floor(axes.X * 0.27f));
        pen.Oval(new Vector2(uc.X, feet), new Vector2(u.Size.X * 0.4f, Close(2)), SignatureArt.Rgb(150, 124, 100));

        // Heat shimmer rising in wavy columns.
        for (var i = 0; i < 7 && k > 0; i++)
        {
            float x = SpeedFx.Hash(i, 81) * w;
            float rise = Mathf.PosMod((t * 30) + (i * 13), ground);
            for (var j = 0; j < Close(10); j++)
            {
                float y = h - rise - j;
                var q = new Vector2(Mathf.Floor(x + (1.5f * Mathf.Sin((y * 0.4f) + (t * 10)))), Mathf.Floor(y));
                pen.Dot(q, SignatureArt.Rgb(255, 236, 200) with { A = 0.35f * k });
            }
        }

        // The ring: its far half behind the racer, its near half in front.
        bool ringed = t >= Closes;
        float spin = t * 7;
        if (ringed) Ring(pen, uc, axes, 0, spin, false, 2);
        DrawRacer(c, frame, uo, t, u);
        if (ringed) Ring(pen, uc, axes, 0, spin, true, 2);

        // Spray gathers from above and below onto the ring's path, arcing in.
        for (var i = 0; i < 18 && t < Closes + 0.02f; i++)
        {
            // Each spray drop leaves between 0.30 and 0.42 s and lands between 0.58 and 0.64 s.
            // That is always before Closes, so every drop has landed when the ring appears.
            var start = 0.3f + (0.12f * SpeedFx.Hash(i, 61));
            var peak = 0.64f - (0.06f * SpeedFx.Hash(i, 62));
            if (t < start) continue;
            var ang = (MathF.Tau * i / 18) + (t * 4);
            Vector2 up = uc + new Vector2(axes.X * Mathf.Cos(ang), axes.Y * Mathf.Sin(ang));
            Vector2 from = i % 3 == 0 ? new(SpeedFx.Hash(i, 63) * w, -Close(4))
                : new(SpeedFx.Hash(i, 63) * w, ground + (SpeedFx.Hash(i, 64) * (h - ground)));
            var s = SignatureArt.EaseIn(Mathf.Clamp((t - start) / (peak - start), 0, 1));
            Vector2 p = from.Lerp(up, s) - new Vector2(0, Close(10) * Mathf.Sin(MathF.PI * s));
            // Snapping to the target at s = 1 removes any rounding gap before the ring takes over.
            if (s >= 1) p = up;
            pen.Box(new Rect2(p.Floor(), new(2, 2)), Water);
            pen.Dot(p.Floor(), Foam);
        }

        // Sparkles pop over the ring in turn as it closes.
        if (ringed)
        {
            var u2 = t - Closes;
            for (var i = 0; i < 4; i++)
            {
                // Each sparkle starts 0.09 s after the one before and lasts Gather seconds,
                // growing and shrinking on a sine.
                var cs = (u2 - (i * 0.09f)) / Gather;
                if (cs < 0 || cs >= 1) continue;
                var p = uc + new Vector2((i - 1.5f) * axes.X * 0.6f, -axes.Y - Close(4) - (Close(12) * SpeedFx.Hash(i, 65)));
                pen.Sparkle(p.Floor(), 1 + (int)(Close(3) * Mathf.Sin(MathF.PI * cs)), Foam, Colors.White);
            }

            // Drops fall off the ring's front to the ground.
            const int D = 6;
            for (var i = 0; i < D; i++)
            {
                var s = Mathf.PosMod((u2 * 1.6f) + (i * 0.17f), 1);
                var ang = MathF.PI * (0.2f + (0.6f * SpeedFx.Hash(i, 66)));
                var p = uc + new Vector2(axes.X * Mathf.Cos(ang), (axes.Y * Mathf.Sin(ang)) + (s * s * (feet - uc.Y)));
                // Drops below the feet are skipped so none fall through the ground.
                if (p.Y < feet)
                    pen.Box(new Rect2(p.Floor(), new(1, 2)), WaterLight);
            }
        }

        // Puffs thrown out on both sides, ballistic, for the form that does not melt.
        if (!_look.Melts && t >= Closes + 0.12f)
        {
            var u3 = t - Closes - 0.12f;
            const int Pu = 16;
            // The puffs stop 0.6 s after they start, when their alpha reaches 0.
            for (var i = 0; i < Pu && u3 < 0.6f; i++)
            {
                var ang = MathF.PI * (StageFrom + (0.9f * SpeedFx.Hash(i, 67)));
                Vector2 dir = new(Mathf.Cos(ang) * (i % 2 == 0 ? 1 : -1), Mathf.Sin(ang));
                var p = (uc + (dir * ((u.Size.X * 0.4f) + (u3 * Close(70) * (0.6f + (0.6f * SpeedFx.Hash(i, 68)))))) + new Vector2(0, Close(120) * u3 * u3)).Floor();
                pen.Box(new Rect2(p, new(2, 1 + (i % 2))), (i % 3 == 0 ? Foam : WaterLight) with { A = 1 - (u3 / 0.6f) });
            }
        }

        if (k > 0) pen.Box(new Rect2(0, 0, w, h), Heat with { A = 0.16f * k });
        if (cool > 0) pen.Box(new Rect2(0, 0, w, h), Cool with { A = 0.08f * cool });
    }

    /// <summary>
    /// The screen flash runs only from Closes to 0.69 s.
    /// </summary>
    public override float Flash(float t) =>
        t is >= Closes and < 0.69f ? Bright(Gather) : 0;

    private void DrawRacer(CanvasItem c, int frame, Vector2 at, float t, Rect2 box)
    {
        // The jelly's quiver across the close: the body drawn in two-row strips, each
        // shifted on a wave and tinted with water.
        float k = t - Closes;
        // Only melting looks quiver. The quiver is a sine from 0.04 to 0.40 s after Closes, zero
        // at both ends, so the strip drawing starts and stops with no jump.
        float quiver = _look.Melts && k is >= 0.04f and < 0.4f ? Mathf.Sin(MathF.PI * (k - 0.04f) / 0.36f) : 0;
        if (quiver <= 0)
        {
            Sprite.Draw(c, frame, at, Colors.White);
        }
        else
        {
            // Two-row strips are each offset on their own wave phase, which bends the sprite
            // without any per-pixel work.
            for (int y = (int)box.Position.Y; y < (int)box.End.Y; y += 2)
            {
                var wave = new Vector2(Mathf.Round(quiver * 2.4f * Mathf.Sin((y * 0.45f) + (t * 26))), 0);
                Sprite.Draw(c, frame, at + wave, Colors.White, false, y, y + 2);
                Sprite.Draw(c, frame, at + wave, Water with { A = 0.5f * quiver }, true, y, y + 2);
            }
        }

        // A fading silhouette in the lightest sprite colour shows for 0.24 s after Closes. It
        // falls in the same window as Flash.
        if (k is >= 0 and < 0.24f)
            Sprite.Draw(c, frame, at, _light with { A = Bright(0.7f) * (1 - (k / 0.24f)) }, silhouette: true);
    }

    // --- the pan ------------------------------------------------------------------

    private static float Crane(float t) =>
        Mathf.Round(Lift * (1 - SignatureArt.EaseBoth((t - StageFrom) / 0.5f)));

    /// <summary>
    /// Camera offset in px. It is zero until 1.42 s, then accelerates evenly to Speed by 1.82 s,
    /// covering 150 × 0.4 / 2 = 30 px. It holds Speed until ExitFrom, then decelerates evenly to
    /// rest at 3.25 s. The pieces meet with no jump in position or speed.
    /// </summary>
    private static float Pan(float t)
    {
        const float Go = 1.42f, Full = 1.82f;
        var ease = ExitFrom;
        if (t < Go) return 0;
        if (t < Full) return Speed * (t - Go) * (t - Go) / (2 * (Full - Go));
        var mid = Speed * (Full - Go) / 2;
        if (t < ease) return Mathf.Round(mid + Speed * (t - Full));
        var end = mid + Speed * (ease - Full);
        // Clamping t at 3.25 s keeps the pan frozen at its end point instead of the parabola
        // turning back.
        var s = MathF.Min(t, 3.25f) - ease;
        return Mathf.Round(end + (Speed * s) - (Speed * s * s / (2 * (3.25f - ease))));
    }

    /// <summary>
    /// Scene x of the racer at time t: 10 px at StageFrom, then Speed px/s, plus 760·(t −
    /// ExitFrom)² once the exit starts. Load calls this too, so StageFrom and ExitFrom must already
    /// hold their values when Load runs.
    /// </summary>
    private static float RunX(float t) =>
        10 + (Speed * (t - StageFrom))
        + 760 * Mathf.Pow(MathF.Max(0, t - ExitFrom), 2); // the exit: 760 px/s² on top

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // The card comes up from below, bobs once, then drops off the screen on the exit.
        float rise = t - CardFrom;
        // The card rises from 55% of the screen height over 0.26 s, then bobs up to 10 px on a
        // half sine. It starts falling at ExitFrom and takes 0.22 s to go 60% of a screen down.
        float drop = screen.Y * 0.55f * (1 - SignatureArt.EaseOut(rise / 0.26f))
            - 10 * Mathf.Sin(Mathf.Clamp((rise - 0.18f) / Gather, 0, 1) * MathF.PI);
        return new Vector2(0, Snap(drop + (screen.Y * 0.6f * SignatureArt.EaseIn((t - ExitFrom) / 0.22f))));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        var pen = Pen(c);
        float pan = Pan(t), crane = Crane(t);
        // Screen position of a scene point under the current pan and crane, floored to whole
        // pixels.
        Vector2 S(float x, float y) => new Vector2(o.X + x - pan, o.Y + y + crane).Floor();

        // Offsetting by crane − Lift lines the over-tall bake up with S(): at crane = Lift it sits
        // at rest, at crane = 0 it is raised by Lift.
        c.DrawTexture(_back2, new Vector2(-pan, crane - Lift));

        // Glints drifting over the far shore, moving a little slower than the pan.
        for (var i = 0; i < 14; i++)
        {
            float bx = Mathf.PosMod((SpeedFx.Hash(i, 31) * 600) - (pan * 0.9f), _width2 + 40) - 20;
            float by = 102 + (SpeedFx.Hash(i, 32) * 12);
            Vector2 p = S(bx + pan, by);
            pen.Box(new Rect2(p + new Vector2(Mathf.Round(2 * Mathf.Sin((t * 9) + i)), 0),
                new(6 + (6 * SpeedFx.Hash(i, 33)), 1)), SignatureArt.Rgb(255, 240, 214) with { A = 0.28f });
        }

        // The spout: a small foam rise and two side rills, so it reads as playing, not as
        // painted.
        Vector2 spout = S(FountainX, Spout);
        for (var i = 0; i < 5; i++)
        {
            float u = Mathf.PosMod((t * 2.4f) + (i * 0.2f), 1);
            pen.Box(new Rect2(spout + new Vector2(0, (-6 * Mathf.Sin(MathF.PI * u)) - 1), new(1, 2)), Foam);
        }

        for (var side = -1; side <= 1; side += 2)
            for (var y = Spout + 13; y < Far + 1; y++)
            {
                Vector2 drop = S(FountainX + (side * (14 + ((y - Spout - 13) * 0.12f))), y);
                bool edge = Mathf.PosMod(y - (t * 40), 5) < 2;
                pen.Dot(drop, (edge ? Foam : WaterLight) with { A = 0.85f });
            }

        // The wet prints on the lane, fading after the racer passes.
        foreach (var d in _spots)
        {
            var t0 = d.t0;
            var aft = t - t0;
            if (aft is < 0 or > 1.1f) continue;
            Vector2 p = S(d.x, Feet + 1 + (int)(SpeedFx.Hash((int)(d.x * 3), 5) * 5));
            pen.Oval(p, new(2, 1), Wet with { A = 0.6f * (1 - (aft / 1.1f)) });
        }

        // The racer runs along the lane over its shadow.
        float rx = RunX(t);
        int frame = SignatureArt.Step(t, 16);
        Rect2 sa = Sprite.Bounds(frame);
        Vector2 panTl = S(rx - sa.GetCenter().X, Feet - sa.End.Y);
        Vector2 panC = panTl + new Vector2(Mathf.Floor(sa.GetCenter().X), Mathf.Floor(sa.Position.Y + (sa.Size.Y * 0.6f)));
        Vector2 axes = new(Mathf.Floor(sa.Size.X * 0.62f) + 4, 0);
        axes.Y = Mathf.Floor(axes.X * 0.27f);
        (float ang, float scale, float lift, float spin)[] rings =
        [
            (0, 1, 0, 7), (-0.32f, 1.14f, -0.16f, -6), (0.28f, 0.9f, 0.18f, 9),
        ];
        pen.Oval(S(rx, Feet), new Vector2(sa.Size.X * 0.42f, 2), SignatureArt.Rgb(150, 124, 100));

        // Ring 0 is always drawn at full size; rings 1 and 2 grow in over 0.18 s from their RingAt
        // times. The back halves are drawn here, the front halves after the sprite.
        for (var i = 0; i < rings.Length; i++)
        {
            // Before RingAt, EaseOut of a negative input is taken as ≤ 0 by the skip below, so
            // later rings stay hidden until their time.
            float appear = SignatureArt.EaseOut((t - RingAt[i]) / 0.18f);
            if (i > 0 && appear <= 0) continue;
            var (ang, scale, lift, spin) = rings[i];
            Ring(pen, panC + new Vector2(0, Mathf.Round(lift * sa.Size.Y)),
                axes * (i == 0 ? 1 : scale * appear), ang, t * spin, false, 2);
        }

        float exitK = SignatureArt.EaseIn((t - ExitFrom) / Gather);

        // Three fading afterimages trail 14, 28 and 42 px behind the racer once the exit begins,
        // at alpha 3/8, 2/8 and 1/8.
        if (exitK > 0)
            for (var i = 3; i >= 1; i--)
                Sprite.Draw(c, frame, panTl - new Vector2(i * 14, 0),
                    WaterLight with { A = (4 - i) / 8f }, silhouette: true);
        Sprite.Draw(c, frame, panTl, Colors.White);

        for (var i = 0; i < rings.Length; i++)
        {
            float appear = SignatureArt.EaseOut((t - RingAt[i]) / 0.18f);
            if (i > 0 && appear <= 0) continue;
            var (ang, scale, lift, spin) = rings[i];
            Ring(pen, panC + new Vector2(0, Mathf.Round(lift * sa.Size.Y)),
                axes * (i == 0 ? 1 : scale * appear), ang, t * spin, true, 2);
            if (i > 0 && t - RingAt[i] < Gather)
            {
                float sa2 = (t - RingAt[i]) / Gather;
                Vector2 side = panC + new Vector2(axes.X * scale * (i == 1 ? -0.8f : 0.8f),
                    Mathf.Round(lift * sa.Size.Y));
                pen.Sparkle(side.Floor(), 1 + (int)(4 * Mathf.Sin(MathF.PI * sa2)), Foam, Colors.White);
            }
        }

        // The jets: three streams arcing from the spout to the racer.
        if (t is >= Jets and < JetsEnd)
        {
            float up = Mathf.Clamp((t - Jets) / 0.12f, 0, 1);
            float down = Mathf.Clamp((JetsEnd - t) / 0.12f, 0, 1);
            for (var s = 0; s < 3; s++)
            {
                Vector2 from = panC + new Vector2(-axes.X * 0.5f + (s * axes.X * 0.5f), -axes.Y);
                Vector2 to = spout + new Vector2(s - 1, -2);
                var rose = 30 + (8 * s);
                for (var i = 0; i < 40; i++)
                {
                    float u = i / 40f;
                    // Only the part of each jet within up of the spout end and within down of the
                    // racer end is drawn. The stream grows out of the spout over 0.12 s and is
                    // drawn back into the racer over the last 0.12 s.
                    if (u > up || u < 1 - down) continue;
                    // The jet is a parabola lifted by rose px at its middle, since 4u(1 − u) peaks
                    // at 1 when u = 0.5.
                    Vector2 p = to.Lerp(from, u) - new Vector2(0, rose * 4 * u * (1 - u));
                    var edge = Mathf.PosMod(i - (t * 60) + (s * 3), 7) < 2;
                    pen.Box(new Rect2(p.Floor(), new(2, 2)),
                        (edge ? Foam : s == 1 ? WaterLight : Water) with { A = 0.95f });
                }
            }
            for (var i = 0; i < 9; i++)
            {
                float u = Mathf.PosMod((t * 3) + (i * 0.37f), 1);
                Vector2 p = panC + new Vector2(((i % 3) - 1) * axes.X * 0.5f + ((i - 4) * 1.5f * u * 4), -axes.Y - (10 * u) + (14 * u * u));
                pen.Box(new Rect2(p.Floor(), new(1, 1)), (i % 2 == 0 ? Foam : WaterLight) with { A = 1 - u });
            }
        }

        for (var i = 0; i < 10; i++)
        {
            float u = Mathf.PosMod((t * Jets) + (i * 0.1f), 1);
            float ang = MathF.PI * (0.15f + (0.7f * SpeedFx.Hash(i, 41)));
            Vector2 p = panC + new Vector2(axes.X * Mathf.Cos(ang) - (u * 30),
                axes.Y * Mathf.Sin(ang) + (u * u * 66));
            // Drops are cut at the lane line in screen space, so the ground hides them as the
            // camera moves.
            if (p.Y < S(0, Feet).Y)
                pen.Box(new Rect2(p.Floor(), new(1, 2)), WaterLight);
        }

        // The carried tail: puffs streaming out behind as the racer exits.
        for (var i = 0; i < 14 && exitK > 0; i++)
        {
            float u = Mathf.PosMod((t * 2) + (i * CloseFrom), 1);
            Vector2 p = panC + new Vector2(-axes.X - (u * 70), -6 + (12 * SpeedFx.Hash(i, 43)) + (u * u * 40));
            pen.Box(new Rect2(p.Floor(), new(2, 1)), (i % 2 == 0 ? Foam : WaterLight)
                with { A = exitK * (1 - u) });
        }

        // A warm wash that fades out after the last ring.
        float heat = 1 - SignatureArt.EaseOut((t - RingAt[2]) / 0.4f);
        if (heat > 0) pen.Box(new Rect2(0, 0, _width2, _height2), Heat with { A = 0.10f * heat });
    }
}
