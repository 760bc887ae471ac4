/*
 * Plays a two-film cutaway for one species, with every texture baked once and each frame painted
 * from a time t in seconds. Load returns false for any other species; otherwise it samples her
 * colours from the sprite, builds a recoloured afterimage sprite and lays out the timed cuts for
 * both films. Bake sizes and bakes the skies, hills and seamless striped stem fields from the cell
 * counts it is given. PaintClose and PaintStage need both to have run: they scroll the fields,
 * blank the stretches already cut, and layer figures, afterimages, slashes, clippings and
 * dragonflies in depth order. The cues and both view shakes are keyed to the same time constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Scyther's signature move, in two films. The close one: she hovers in a clearing
/// while a dragonfly settles beside her, a glint in her eye, then the cut, and three
/// flicks that leave afterimages behind her. The stage one: a scrolling meadow under a
/// far range, with hills and two oaks, where she lands on five mounds in turn, cutting
/// the stems she passes, doubles herself and speeds off.
/// </summary>
public sealed class AfterimageScene : CutawayScene
{
    /// <summary>
    /// Times in seconds: the eye glint runs from just before Glint until Gone. Gone is the cut,
    /// when the close figure gives way to her afterimage and the close view shakes.
    /// </summary>
    const float Glint = 0.38f;
    const float Gone = 0.46f;
    /// <summary>
    /// Rows from the stage layout origin down to the hill band's top; the same 40 is also the stage
    /// field's extra tile width and the small dragonflies' extra wrap.
    /// </summary>
    const int HillTop = 40;
    /// <summary>
    /// From Twin to TwinEnd, 0.52 s, Twins spreads two afterimages out and gathers them back.
    /// </summary>
    const float Twin = 2.1f;
    const float TwinEnd = 2.62f;

    /// <summary>The close frames: three flicks after the cut.</summary>
    static readonly float[] Flicks = { 0.60f, 0.71f, 0.82f };
    /// <summary>
    /// Positions in the 160 by 90 close design: her pose, and where the dragonfly settles.
    /// PaintClose adds _c0 to both.
    /// </summary>
    static readonly Vector2 CloseAt = new(28f, 22f);
    static readonly Vector2 Hover = new(84f, 45f);

    /// <summary>Where each close flick lands.</summary>
    static readonly float[] FlickX = { 64f, 102f, 140f };

    /// <summary>The close field's band tops and stem heads.</summary>
    static readonly int[] CloseTops = { 50, 66, 78 }, CloseHeads = { 6, 9, 12 };

    /// <summary>When she lands on each of the five mounds, where they stand and the band each stands in.</summary>
    static readonly float[] Arrive = { 1.07f, 1.23f, 1.39f, 1.55f, 1.71f };
    /// <summary>
    /// She stands in band SpotBand, with her feet on the cut row of the band one nearer, which is
    /// also the band the mound's cut clears.
    /// </summary>
    static readonly int[] SpotX = { 18, 86, 140, 184, 238 }, SpotBand = { 3, 5, 3, 4, 4 };

    /// <summary>The stage field's band tops and stem heads, far to near.</summary>
    static readonly int[] Tops = { 74, 79, 85, 92, 100, 110, 122, 136, 152 }, Heads = { 2, 3, 3, 4, 5, 6, 8, 10, 13 };

    static readonly Color[] Sky = { SignatureArt.Rgb(102, 156, 222), SignatureArt.Rgb(140, 186, 232), SignatureArt.Rgb(184, 210, 236), SignatureArt.Rgb(222, 228, 232), SignatureArt.Rgb(240, 236, 222) };
    static readonly Color Cloud = SignatureArt.Rgb(250, 250, 252), CloudShade = SignatureArt.Rgb(212, 222, 240);
    static readonly Color Mountain = SignatureArt.Rgb(134, 152, 190), MountainLight = SignatureArt.Rgb(164, 180, 208);
    static readonly Color Hill = SignatureArt.Rgb(176, 154, 92), HillDark = SignatureArt.Rgb(144, 126, 74), HillLight = SignatureArt.Rgb(204, 182, 116);

    /// <summary>The oaks' bark, leaves and fruit.</summary>
    static readonly Color Bark = SignatureArt.Rgb(72, 56, 42);
    static readonly Color Leaf = SignatureArt.Rgb(176, 96, 46), LeafLight = SignatureArt.Rgb(206, 132, 60), LeafDark = SignatureArt.Rgb(124, 66, 38);
    static readonly Color Fruit = SignatureArt.Rgb(250, 136, 30), FruitDark = SignatureArt.Rgb(204, 84, 24);

    /// <summary>The plume stems.</summary>
    static readonly Color PlumeLight = SignatureArt.Rgb(252, 248, 238), Plume = SignatureArt.Rgb(232, 222, 204), PlumeShade = SignatureArt.Rgb(194, 178, 158);

    /// <summary>A warmer fleck among the plumes.</summary>
    static readonly Color PlumePink = SignatureArt.Rgb(222, 190, 176);
    static readonly Color StemLight = SignatureArt.Rgb(214, 196, 120), Stem = SignatureArt.Rgb(178, 164, 88), StemDark = SignatureArt.Rgb(130, 124, 62), Blade = SignatureArt.Rgb(138, 150, 72), BaseDark = SignatureArt.Rgb(76, 80, 42);
    static readonly Color Dragonfly = SignatureArt.Rgb(218, 58, 40), DragonflyDark = SignatureArt.Rgb(140, 28, 24), Wing = SignatureArt.Rgb(238, 242, 250);

    /// <summary>Her colours, sampled once; the blade's sorted dark to light.</summary>
    Color _light, _body, _dark;
    /// <summary>
    /// Four lower samples ordered by luma. Slash outlines in index 1 and fills with the last,
    /// lightest one.
    /// </summary>
    Color[] _blade = Array.Empty<Color>();
    Vector2 _eye;

    /// <summary>
    /// A 4 by 4 ordered-dither matrix that holds each threshold from 0 to 15 exactly once.
    /// </summary>
    static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

    BattleSprite? _ghost;

    /// <summary>A field of bands tiled at a baked period, drawn by scroll.</summary>
    sealed class Field
    {
        public ImageTexture[] Bands = Array.Empty<ImageTexture>();
        public int[] Tops = Array.Empty<int>(), Heads = Array.Empty<int>(), Rows = Array.Empty<int>();
        /// <summary>
        /// The first row below band k's stem heads. Cuts clear the rows above it, and rows from it
        /// down always stay.
        /// </summary>
        public int CutRow(int k) => Tops[k] + Heads[k] + 1;
        /// <summary>
        /// Tile width. Each band texture is two periods wide, so a window up to one period wide can
        /// start anywhere in the first period.
        /// </summary>
        public int Period;
    }

    readonly Field _close = new();
    /// <summary>
    /// _v1 is the close view size, and every close bake is 4 px larger each way; _c0 places the 160
    /// by 90 design inside that bake.
    /// </summary>
    Vector2I _v1;
    Vector2 _c0;
    readonly Field _field = new();
    Vector2I _o2;
    int _width2, _height2;
    ImageTexture? _sky1, _sky2, _hills2;

    /// <summary>
    /// A cut region of a band: stems from <c>X0</c> to <c>X1</c>, cut down to
    /// <c>CutRow(k)</c> from <c>At</c> on.
    /// </summary>
    readonly record struct Cut(int Band, float X0, float X1, float At);

    readonly List<Cut> _cuts = new(), _closeCuts = new();

    /// <summary>
    /// Set-up for one species: it samples her colours, builds the afterimage sprite and fills both
    /// cut lists.
    /// </summary>
    protected override bool Load()
    {
        if (Species != "scyther") return false;
        // Samples frame 0 at a column mirrored across the sprite's width, and falls back to the
        // commonest colour wherever ColorAt gives null.
        Color At(int x, int y) => Sprite.ColorAt(0, Sprite.Size.X - 1 - x, y) ?? Sprite.Commonest;
        _light = At(12, 25);
        _body = At(17, 23);
        _dark = At(8, 26);
        var lower = new List<Color>
        {
            At(23, 48),
            At(15, 43),
            At(25, 43),
            At(25, 49),
        };
        // Sorting by luma puts the blade samples dark to light, whatever colours the sprite holds.
        lower.Sort((a, b) => Luma(a).CompareTo(Luma(b)));
        _blade = lower.ToArray();
        _eye = new Vector2(Sprite.Size.X - 1 - 17, 30);
        // Colours under luma 0.2 move 35% toward _light and the rest move 60%, so outlines stay
        // darker than the body in every afterimage.
        _ghost = Sprite.Recolored(c => SignatureArt.Mix(c, _light, Luma(c) < 0.2f ? 0.35f : 0.6f));

        // Close cuts take effect 0.02 s after their moment: the whole front band and the middle
        // band around her at the cut, then the middle band from just past the first flick to the
        // right. X is in design units, because DrawBand scrolls the close field by -_c0.X.
        _closeCuts.Add(new Cut(2, -999f, 999f, Gone + 0.02f));
        _closeCuts.Add(new Cut(1, CloseAt.X - 12f, CloseAt.X + 72f, Gone + 0.02f));
        _closeCuts.Add(new Cut(1, FlickX[0] + 10f, 999f, Flicks[0] + 0.02f));
        // Mound k's cut runs from 8 px left of its spot to 62 px right. For mound 0 that is band 4
        // from x 10 to 80, starting at 1.09 s.
        for (var k = 0; k < Arrive.Length; k++)
            _cuts.Add(new Cut(SpotBand[k] + 1, SpotX[k] - 8, SpotX[k] + 62, Arrive[k] + 0.02f)); // a mound being passed picks up the cut
        return true;
    }

    static float Luma(Color c) => 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;

    public override Color NameEdge => SignatureArt.Mix(_dark, Colors.Black, 0.3f);

    public override CutawayCue[] Cues
    {
        get
        {
            // The fixed cues plus one per landing. The list is sorted by time before it is
            // returned, so the order of entries here does not matter.
            var cues = new List<CutawayCue>
            {
                CutawayCue.Sound(0.00f, "DUN_Tailwind", 0.35f),
                CutawayCue.Cry(0.24f, 0.75f),
                CutawayCue.Sound(0.36f, "DUN_Lock-On", 0.6f),
                CutawayCue.Sound(Gone, "DUN_Cut", 0.9f),
                CutawayCue.Sound(0.5f, "DUN_Double_Team", 0.6f),
                CutawayCue.Sound(Flicks[0], "DUN_Vacuum_Cut", 0.5f),
                CutawayCue.Sound(1.07f, "DUN_Silver_Wind", 0.4f),
                CutawayCue.Sound(1.78f, "DUN_Stat_Up", 0.5f),
                CutawayCue.Sound(Twin, "DUN_Double_Team", 0.6f),
                CutawayCue.Sound(2.91f, "DUN_Aerial_Ace", 0.75f),
            };
            // Landing sounds alternate by index and fall 0.01 s after each arrival, just ahead of
            // the visible cut at 0.02 s.
            for (var k = 0; k < Arrive.Length; k++)
                cues.Add(CutawayCue.Sound(Arrive[k] + 0.01f, k % 2 == 0 ? "DUN_Cut" : "DUN_Vacuum_Cut", 0.5f));
            cues.Sort((a, b) => a.At.CompareTo(b.At));
            return cues.ToArray();
        }
    }

    /// <summary>
    /// Sets the view sizes and offsets, then bakes both films; PaintClose and PaintStage read every
    /// field set here.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Centres the 160 by 90 design in the close bake. With a bake 204 px wide, _c0.X is
        // floor(44 / 2) = 22; it goes negative when the bake is smaller than the design. Dy reads
        // _c0, so this must come before BakeClose.
        _c0 = new Vector2(Mathf.Floor((_v1.X + 4 - 160) / 2f), Mathf.Floor((_v1.Y + 4 - 90) / 2f));
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        BakeClose();
        BakeStage();
    }

    /// <summary>A 4x4 Bayer threshold per pixel.</summary>
    static bool Dither(int x, int y, float k) => k * 16f > Bayer[(y & 3) * 4 + (x & 3)];

    /// <summary>Clouds between rows y0 and y1: dithered sinusoid streaks, a few rows each, tilted by the wind.</summary>
    static void Wisps(SignatureArt.Bake b, int y0, int y1, float scale, int seed)
    {
        // A fixed seed per call gives the same cloud layout on every bake.
        var rng = new Random(seed);
        // The streak count scales with width. At width 200 and scale 2 it is (int)(200 / 92) + 2 =
        // 4.
        var n = (int)(b.Width / (46f * scale)) + 2;
        for (var i = 0; i < n; i++)
        {
            var cx = rng.Next(b.Width);
            var cy = rng.Next(y0, y1);
            var span = (int)((30 + rng.Next(60)) * scale);
            // A slope between -0.07 and 0.03 px per px, so most streaks rise toward the right.
            var rise = (float)(rng.NextDouble() * 0.10 - 0.07);
            for (int r = 0, rows = 1 + rng.Next(3); r < rows; r++)
            {
                // Rows of one streak lie 2 px apart at scale 1 and 4 px apart at scale 2.
                var ry = cy + r * Math.Max(1, (int)(2f * scale));
                var rx = cx + rng.Next(-8, 8);
                var rw = span - rng.Next(span / 3 + 1);
                for (var t = 0; t < rw; t++)
                {
                    var u = Mathf.Sin(Mathf.Pi * t / rw);
                    var x = rx + t;
                    var y = ry + (int)(t * rise);
                    // u is a half sine along the row, so the threshold u*1.1-0.1 drops to zero or
                    // below at both ends and the streak thins out. Only the middle, where u is
                    // over 0.7, gets the bright cloud colour.
                    if (Dither(x, y, u * 1.1f - 0.1f))
                        b.Put(x, y, u > 0.7f ? Cloud : CloudShade);
                    // Only at the close scale does the thick middle get a dithered shade row
                    // beneath it.
                    if (scale > 1.5f && u > 0.5f && Dither(x, y + 1, u - 0.4f))
                        b.Put(x, y + 1, CloudShade);
                }
            }
        }
    }

    /// <summary>One band: the ground stems and the plume stems over them, baked twice over so it scrolls seamlessly.</summary>
    static ImageTexture BakeBand(int period, int rows, int head, int seed)
    {
        // Every Put writes at x mod period and again one period on. Anything drawn past an edge
        // therefore wraps around, and both halves come out identical.
        var b = new SignatureArt.Bake(period * 2, rows);
        void Put(int x, int y, Color c)
        {
            var xp = Mathf.PosMod(x, period);
            b.Put(xp, y, c);
            b.Put(xp + period, y, c);
        }

        // Ground stem tops start at baseRow. For head 6 that is row 5, with colour rings 3 rows
        // tall.
        var baseRow = (int)(head * 0.8f) + 1;
        var ringH = Math.Max(1, head / 2);
        for (var stem = 0; stem < period; stem++)
        {
            var lean = baseRow + (int)(SpeedFx.Hash(stem, seed + 5) * head * 0.6f);  // ragged stem tops
            if (SpeedFx.Hash(stem, seed + 6) < 0.16f) lean -= head / 2 + 1;  // and some stand taller
            for (var y = Math.Max(0, lean); y < rows; y++)
            {
                // Darkens toward BaseDark in quarter steps over head*2.2+4 rows below baseRow,
                // capped at 85%. With head 6, a row 17 below baseRow rounds to the full 0.85.
                var depth = Mathf.Round(Mathf.Clamp((y - baseRow) / (head * 2.2f + 4f), 0f, 1f) * 4f) / 4f;
                // Rows group into rings offset per stem by a hash, and each ring takes one colour
                // from roll, so the stems read as jointed.
                var ring = (y + (int)(SpeedFx.Hash(stem, seed) * ringH)) / ringH;
                var roll = SpeedFx.Hash(stem * 3 + seed, ring);
                var c = y == lean ? StemLight : roll < 0.2f ? StemLight : roll < 0.55f ? Stem : roll < 0.88f ? StemDark : Blade;
                Put(stem, y, SignatureArt.Mix(c, BaseDark, depth * 0.85f));
            }
        }

        var rng = new Random(seed);
        // Three plumes per head width across the period; for example, period 200 and head 5 give
        // 120 plumes.
        var plumes = (int)(period * 3f / Math.Max(2, head));
        for (var plume = 0; plume < plumes; plume++)
        {
            var x0 = rng.Next(period);
            var baseY = rng.Next(0, Math.Max(1, (int)(head * 0.7f) + 1));
            for (var y = baseY + 1; y < baseRow + 2; y++)  // its stalk
                Put(x0, y, y < baseY + head / 2 ? StemLight : Stem);
            for (var t = 0; t < head; t++)
            {
                // The head bends right by t squared over twice the head, which comes to about half
                // a head at its tip.
                var x = x0 + (int)(t * t * 0.5f / head);
                var y = baseY + t;
                // The 0.8 power moves the widest part of the head to about 42% of the way down
                // from its top.
                var u = Mathf.Sin(Mathf.Pi * Mathf.Pow((t + 0.5f) / head, 0.8f));
                // The right side spreads wider than the left and its last pixel takes the shade,
                // so the plume looks lit from the left.
                var spreadL = (int)(u * head * 0.14f + SpeedFx.Hash(x0 + t, seed) * 1.3f);
                var spreadR = (int)(u * head * 0.2f + SpeedFx.Hash(x0 - t, seed + 1) * 1.3f);
                for (var dx = -spreadL; dx <= spreadR; dx++)
                {
                    // About a quarter of the off-axis pixels are skipped to fray the head; this
                    // test never skips the axis pixel.
                    if (dx != 0 && SpeedFx.Hash(x + dx * 7 + seed, y) < 0.24f) continue;
                    var c = dx < 0 ? PlumeLight : dx == 0 ? (t < head / 3 ? PlumeLight : Plume) : dx == spreadR ? PlumeShade : Plume;
                    if (SpeedFx.Hash(x + dx + seed * 3, y) < 0.14f) c = PlumePink;
                    Put(x + dx, y, c);
                }
            }
        }

        return b.Texture();
    }

    /// <summary>A band per head, each reaching down to where the next band's stems cover it.</summary>
    static void BakeField(Field f, int period, int[] tops, int[] heads, int bottom, int seed)
    {
        f.Period = period;
        (f.Tops, f.Heads) = (tops, heads);
        f.Rows = new int[tops.Length];
        f.Bands = new ImageTexture[tops.Length];
        for (var k = 0; k < tops.Length; k++)
        {
            // A band reaches 1.6 heads plus 4 rows below the next band's top; that band is drawn
            // after it and covers the overlap. The last band runs to the bottom. Stage band 0 gets
            // 79 + 4 + 4 - 74 = 13 rows.
            var below = k + 1 < tops.Length ? tops[k + 1] + (int)(heads[k + 1] * 1.6f) + 4 : bottom;
            f.Rows[k] = Math.Min(bottom, below) - tops[k];
            // Seeds 17 apart keep neighbouring bands from repeating each other.
            f.Bands[k] = BakeBand(period, f.Rows[k], heads[k], seed + k * 17);
        }
    }

    int Dy(float y) => (int)(_c0.Y + y);

    // ------------------------------------------------------------------ baking, close

    void BakeClose()
    {
        var w = _v1.X + 4;
        var h = _v1.Y + 4;
        var ground = new SignatureArt.Bake(w, h);
        ground.Gradient(0, Dy(50), Sky);
        Wisps(ground, Dy(3), Dy(30), 2f, 5);
        for (var x = 0; x < w; x++)  // the back range
        {
            // The back range's top wavers up to 6 px around design row 38, and the range fills
            // down to row 50.
            var top = Dy(38) - 4f * Mathf.Sin(x * 0.045f + 1f) - 2f * Mathf.Sin(x * 0.11f);
            for (var y = (int)top; y < Dy(50); y++)
                ground.Put(x, y, Dither(x, y, 0.4f) ? MountainLight : Mountain);
        }

        for (var x = 0; x < w; x++)  // and the hill in front of it
        {
            // The hill line wavers 3 px about design row 44. Its first row is lit and the rest is
            // dithered.
            var skyline = Dy(44) - 3f * Mathf.Sin(x * 0.03f + 2.5f);
            for (var y = (int)skyline; y < h; y++)
                ground.Put(x, y, y < skyline + 1f ? HillLight : Dither(x, y, 0.3f) ? HillDark : Hill);
        }

        _sky1 = ground.Texture();
        var tops = Array.ConvertAll(CloseTops, t => Dy(t));
        // The period is 16 px wider than the view, so DrawBand's source window of one view width
        // stays inside the doubled texture from any start.
        BakeField(_close, w + 16, tops, CloseHeads, h, 3);
    }

    // ------------------------------------------------------------------ baking, stage

    void BakeStage()
    {
        // The hill outline within the hills texture, between rows 22 and 34.
        float Brow(float z) => 28f - 4f * Mathf.Sin(z * 0.012f + 1.2f) - 2f * Mathf.Sin(z * 0.04f);

        var o = _o2;
        // The sky is 80 px wider than the stage, and PaintStage slides its window through those
        // spare columns.
        var sky = _width2 + 80;
        var ground = new SignatureArt.Bake(sky, o.Y + 76);
        ground.Gradient(0, ground.Height, Sky);
        Wisps(ground, o.Y + 4, o.Y + 44, 1f, 9);
        for (var x = 0; x < sky; x++)  // the far range, at a scroll of its own
        {
            var top = o.Y + 56 - 8f * Mathf.Sin(x * 0.019f + 0.6f) - 4f * Mathf.Sin(x * 0.051f) - 2f * Mathf.Sin(x * 0.13f);
            for (var y = (int)top; y < ground.Height; y++)
                ground.Put(x, y, Dither(x, y, 0.35f) ? MountainLight : Mountain);
        }
        _sky2 = ground.Texture();

        // The hills, with an oak on them once per tile: a trunk with two branches,
        // a crown of overlapping leaf ovals and fruit hung in it.
        var trunk = _width2 * 2;
        // The hills texture is two stage widths wide and runs from HillTop below the origin down
        // to the stage bottom.
        var skyline = o.Y + HillTop;
        var band = _height2 - skyline;
        var hills = new SignatureArt.Bake(trunk, band);
        for (var x = 0; x < trunk; x++)
            for (var y = (int)Brow(x); y < band; y++)
                hills.Put(x, y, y < Brow(x) + 1f ? HillLight : Dither(x, y, 0.35f) ? HillDark : Hill);
        // The two oaks are identical and one stage width apart, matching the hills' wrap period in
        // PaintStage, so the wrap shows no jump at the oaks.
        for (var side = 0; side < 2; side++)
        {
            void Oak(int rx, int groundY)
            {
                var yg = groundY;
                // A 12-row trunk two columns wide. The right column is bark only in its lowest 3
                // rows and LeafDark above them, as shade.
                for (var y = yg - 12; y < yg; y++) { hills.Put(rx, y, Bark); hills.Put(rx + 1, y, y > yg - 4 ? Bark : LeafDark); }
                hills.Line(new[] { new Vector2(rx, yg - 8), new Vector2(rx - 7, yg - 15) }, Bark);
                hills.Line(new[] { new Vector2(rx + 1, yg - 9), new Vector2(rx + 9, yg - 16) }, Bark);
                // The same seed on each call gives both oaks the same crown and fruit.
                var oakRng = new Random(4);
                for (var cl = 0; cl < 18; cl++)
                {
                    var cx = rx - 11 + oakRng.Next(0, 24);
                    var cy = yg - 24 + oakRng.Next(0, 12);
                    var rad = 3 + oakRng.Next(0, 3);
                    // Each leaf oval sits over a dark copy 1 px lower, which leaves a shadow edge
                    // at its foot. Every fourth oval is light.
                    hills.Oval(cx - rad, cy - rad + 1, cx + rad, cy + rad + 1, LeafDark);
                    hills.Oval(cx - rad, cy - rad, cx + rad - 1, cy + rad - 1, cl % 4 == 0 ? LeafLight : Leaf);
                }
                for (var f = 0; f < 16; f++)  // the fruit
                {
                    var fx = rx - 10 + oakRng.Next(0, 22);
                    var fy = yg - 25 + oakRng.Next(0, 14);
                    hills.Put(fx, fy, Fruit); hills.Put(fx + 1, fy, Fruit); hills.Put(fx, fy + 1, FruitDark); hills.Put(fx + 1, fy + 1, Fruit);
                }
            }

            var rx = 292 + side * _width2;
            // Both oaks stand 3 rows into the brow taken at x 292.
            Oak(rx, (int)Brow(292) + 3);
        }
        _hills2 = hills.Texture();
        var tops = Array.ConvertAll(Tops, t => o.Y + t);
        // The stage period is 40 px wider than the stage, for the same reason as the close field's
        // extra 16.
        BakeField(_field, _width2 + HillTop, tops, Heads, _height2, 11);
    }

    // ------------------------------------------------------------------ the field

    /// <summary>The wind gusts in waves the stems share and read the depth through.</summary>
    static float Gust(float t, int k, float most) =>
        most * (0.55f + 0.45f * Mathf.Sin(t * 3.2f - k * 0.7f) + 0.25f * Mathf.Sin(t * 7.3f + k * 1.0f));

    /// <summary>
    /// Draws band k one pixel row at a time from its texture at the scrolled offset. Active cuts
    /// leave gaps in the rows above the cut row, and stubble is drawn along those gaps. Cut x
    /// values share the units of scroll, so x - scroll is a screen column.
    /// </summary>
    static void DrawBand(CanvasItem c, Field f, int k, float scroll, float t, int width, List<Cut> cuts, float sway)
    {
        var top = f.Tops[k];
        var head = f.Heads[k];
        // Only cuts in this band whose time has come count. They are rounded to screen columns and
        // sorted by start, so the row loop can walk them left to right.
        var runs = new List<(float, float)>();
        foreach (var (band, x0, x1, at) in cuts)
            if (band == k && t >= at) runs.Add((Mathf.Round(x0 - scroll), Mathf.Round(x1 - scroll)));
        runs.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        var drift = Gust(t, k, sway);
        for (var row = 0; row < f.Rows[k]; row++)
        {
            // Sway is full at the top row and falls linearly to nothing 1.6 heads down, so tips
            // move and bases stay. With head 5 and drift 2, row 4 shifts round(2 * 0.5) = 1.
            var d = Mathf.Round(drift * Mathf.Clamp(1f - row / (head * 1.6f), 0f, 1f));
            // The source column for screen column 0, wrapped into the first period; PosMod keeps
            // it non-negative when scroll is negative.
            var sx = Mathf.PosMod(Mathf.Round(scroll) - d, f.Period);
            var cut = top + row < f.CutRow(k);
            var from = 0f;
            if (cut)
                foreach (var (r0, r1) in runs)
                {
                    // from is the first screen column not yet handled. A run wholly left of it is
                    // skipped, the stretch before a run is drawn clipped to the view width, and
                    // from then jumps to the run's end.
                    if (r1 <= from) continue;
                    if (r0 > from)
                        c.DrawTextureRectRegion(f.Bands[k], new Rect2(from, top + row, Mathf.Min(r0, width) - from, 1f), new Rect2(sx + from, row, Mathf.Min(r0, width) - from, 1f));
                    from = Math.Max(from, r1);
                    if (from >= width) break;
                }
            // Draws whatever lies right of the last run; with no runs, or on an uncut row, that is
            // the whole row.
            if (from < width)
                c.DrawTextureRectRegion(f.Bands[k], new Rect2(from, top + row, width - from, 1f), new Rect2(sx + from, row, width - from, 1f));
        }

        foreach (var (r0, r1) in runs)  // the stubble the cuts leave
            for (float x = Mathf.Max(0f, r0), to = Mathf.Min(width, r1); x < to; x++)
            {
                // Hashed on the world column, so each stub keeps its height as the field scrolls.
                var r = SpeedFx.Hash((int)(x + scroll), k * 7 + 1);
                // Stubs rise 0, 1 or 2+head/6 px above the cut row, at 40%, 40% and 20%.
                var left = r < 0.4f ? 0 : r < 0.8f ? 1 : 2 + head / 6;
                c.DrawRect(new Rect2(x, f.CutRow(k) - left, 1, left + 1), left > 1 ? StemLight : r < 0.2f ? StemDark : Stem);
            }
    }

    /// <summary>A cut's clippings, thrown up and falling back, fading out.</summary>
    static void Tufts(CanvasItem c, Field f, Cut cut, float scroll, float t, float scale, int width)
    {
        var age = t - cut.At;
        // Clippings last only 1.3 s after their cut.
        if (age < 0 || age > 1.3f) return;
        var left = Math.Max(cut.X0, scroll - 10);
        var right = Math.Min(cut.X1, scroll + width + 10);
        // Only the part of the cut within 10 px of the view is used. The count grows with that
        // length, one per 6 px at scale 1 or per 3 px at scale 2, times 1+head/10, capped at 60. A
        // cut out of view gives zero or less and draws nothing.
        var n = (int)Math.Min(60, (right - left) / (6f / scale) * (1f + f.Heads[cut.Band] / 10f));
        for (var i = 0; i < n; i++)
        {
            // Three hashes per index and band fix each clipping's start, throw and life, so the
            // same clipping is traced on every frame.
            var h1 = SpeedFx.Hash(i, cut.Band * 13 + 1);
            var h2 = SpeedFx.Hash(i, cut.Band * 13 + 2);
            var h3 = SpeedFx.Hash(i, cut.Band * 13 + 3);
            var life = 0.7f + 0.6f * h3;
            if (age > life) continue;
            var p0 = new Vector2(Mathf.Lerp(left, right, h1) - scroll, f.Tops[cut.Band] + h2 * f.Heads[cut.Band]);
            var v0 = new Vector2(30 + 70 * h2, -40 - 70 * h1) * scale;
            // Each clipping is thrown up and right, pulled down by 90*scale*age squared, and given
            // a sideways flutter. At age 0.5 and scale 1, the fall term is 22.5 px.
            var at = p0 + v0 * age + new Vector2(5 * scale * Mathf.Sin(age * 9 + i), 90 * scale * age * age);
            var sz = Math.Max(1, (int)(f.Heads[cut.Band] / 5f));
            // The clipping is one pixel wider or taller, and the two shapes swap 14 times a
            // second, offset by index, so clippings tumble.
            var flip = (SignatureArt.Step(age, 14) + i) % 2 == 0;
            // Fades out over the last 0.2 s of a life that lasts 0.7 to 1.3 s.
            var cCol = new Color(i % 3 == 0 ? PlumeLight : i % 3 == 1 ? Plume : StemLight, Mathf.Clamp((life - age) / 0.2f, 0f, 1f));
            c.DrawRect(new Rect2(at.Floor(), flip ? new Vector2(sz + 1, sz) : new Vector2(sz, sz + 1)), cCol);
        }
    }

    // ------------------------------------------------------------------ her

    /// <summary>
    /// Her tinted afterimage at the given alpha: whole while young, then drawn in
    /// interleaved 2px rows that thin out and jitter as it ages.
    /// </summary>
    void Ghost(CanvasItem c, int frame, Vector2 at, float alpha, float age, int seed)
    {
        if (alpha <= 0.03f) return;
        var a = new Color(1, 1, 1, alpha);
        // Whole for the first 0.15 s. After that, one 2 px strip in every 4 is dropped, then one
        // in 3 past 0.45 s, then every other strip past 0.7 s.
        var cadence = age < 0.15f ? 0 : age < 0.45f ? 4 : age < 0.7f ? 3 : 2;
        if (cadence == 0)
        {
            _ghost!.Draw(c, frame, at, a);
            return;
        }

        for (var band = 0; band < Sprite.Size.Y; band += 2)
        {
            // seed shifts which strips drop, so afterimages drawn together do not lose the same
            // rows.
            if ((band / 2 + seed) % cadence == 0) continue;
            // About one strip in eight nudges 1 px sideways for a twentieth of a second, left or
            // right by seed parity.
            var jit = SpeedFx.Hash(band + seed * 31, SignatureArt.Step(age, 20f)) < 0.12f ? (seed % 2 == 0 ? 1 : -1) : 0;
            _ghost!.Draw(c, frame, at + new Vector2(jit, 0), a, false, band, band + 2);
        }
    }

    /// <summary>A crescent slash sweeping from one angle to another as k runs from 0 to 1: its head comes quick, its tail follows.</summary>
    void Slash(PixelPen pen, Vector2 centre, float radius, float from, float to, float thick, float k)
    {
        // Any k outside 0 to 1 draws nothing, so callers can pass (t - start) / duration
        // unclamped.
        if (k < 0f || k > 1f) return;
        // The head reaches the end angle at k = 0.5. The tail sets off at k = 0.3 and arrives at k
        // = 1, so the arc opens fast and then shrinks from behind.
        var head = Mathf.Lerp(from, to, SignatureArt.EaseOut(k * 2f));
        var tail = Mathf.Lerp(from, to, SignatureArt.EaseIn(Math.Max(0f, k * 2f - 0.6f) / 1.4f));
        // The front edge runs from tail to head at radius r. The back edge returns from head to
        // tail, pulled in by up to w px at about 65% of the way toward the head, so both ends come
        // to points. Together they form one closed 38-point outline.
        Vector2[] Crescent(float r, float w)
        {
            var front = new Vector2[19];
            var back = new Vector2[19];
            for (var i = 0; i <= 18; i++)
            {
                var u = i / 18f;
                var a = Mathf.Lerp(tail, head, u);
                front[i] = centre + r * new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var v = 1f - u;
                var b = Mathf.Lerp(tail, head, v);
                back[i] = centre + (r - w * Mathf.Sin(Mathf.Pi * Mathf.Pow(v, 1.6f))) * new Vector2(Mathf.Cos(b), Mathf.Sin(b));
            }

            return front.Concat(back).ToArray();
        }

        // Skips the sliver left when head and tail are within 0.05 rad, at either end of the
        // swing.
        if (Mathf.Abs(head - tail) < 0.05f) return;
        // A wider, translucent outline goes under the fill, so _blade needs at least two entries;
        // Load gives it four.
        pen.Polygon(Crescent(radius + 1f, thick + 2f), _blade[1] with { A = 0.9f });
        pen.Polygon(Crescent(radius, thick), _blade[^1]);
    }

    /// <summary>The close view shakes as the cut lands.</summary>
    public override Vector2I CloseView(float t)
    {
        // The close bakes are 4 px larger than the view, so the resting offset of 2 centres them
        // and leaves 2 px each way for the 0.1 s shake at the cut.
        if (t >= Gone && t < Gone + 0.10f) return new Vector2I(2 + Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 2 : -2), 2 + Jolt(SignatureArt.Step(t, 24f) % 2 == 0 ? 1 : -1));
        return new Vector2I(2, 2);
    }

    /// <summary>A dragonfly, small at figure scale or large close up, its wings beating on the frame step.</summary>
    static void DrawDragonfly(CanvasItem c, Vector2 at, bool left, float t, bool big)
    {
        at = at.Floor();
        void P(int x, int y, int w, int h, Color col)
        {
            // Facing right mirrors each rect about at, so column 0 stays the head either way.
            c.DrawRect(new Rect2(at.X + (left ? x : -x - w + 1), at.Y + y, w, h), col);
        }

        var beat = SignatureArt.Step(t, 30f) % 2 == 0;
        if (!big)
        {
            // At figure scale: a body and one wing stroke.
            var lift = beat ? -1 : 1;
            P(1, lift, 2, 1, Wing with { A = 0.8f });
            P(0, 0, 1, 1, DragonflyDark);
            P(1, 0, 4, 1, Dragonfly);
            return;
        }

        for (var i = 0; i < 4; i++)
        {
            // Four stepped strips make the near wings, each 1 px further out and further back.
            // They all sit above the body on one beat and below it on the other.
            var lift = beat ? -2 - i : 2 + i;  // the pair beat in opposition
            P(2 + i, lift, 3, 1, (i == 3 ? SignatureArt.Mix(Wing, DragonflyDark, 0.25f) : Wing) with { A = 0.75f });
            // The far wings trail 3 px behind, one row nearer the body and fainter.
            P(5 + i, lift + (beat ? 1 : -1), 3, 1, Wing with { A = 0.55f });  // the far pair a pixel behind
        }

        P(0, -1, 2, 2, DragonflyDark);  // eye
        P(2, -1, 3, 2, Dragonfly);
        P(2, -1, 1, 1, SignatureArt.Mix(Dragonfly, Colors.White, 0.4f));
        for (var i = 5; i < 14; i++) P(i, 0, 1, 1, i % 3 == 1 ? DragonflyDark : Dragonfly);  // abdomen
        P(14, 0, 1, 1, DragonflyDark);
    }

    /// <summary>Where the dragonfly is in the close film: hopping in, hovering, then off once she cuts.</summary>
    Vector2 DragonflyAt(float t)
    {
        var hops = new[] { new Vector2(176, 12), new Vector2(146, 30), new Vector2(124, 20), new Vector2(100, 38), Hover };
        var times = new[] { 0.06f, 0.13f, 0.18f, 0.24f, 0.30f };
        // After the cut it flies off up and to the right at 150 and 70 px a second, wobbling.
        if (t >= Gone)
        {
            var u = t - Gone;
            return Hover + new Vector2(u * 150f + 6f * Mathf.Sin(u * 40f), -u * 70f + 4f * Mathf.Cos(u * 40f));
        }

        if (t >= times[^1])
            return Hover + new Vector2(0, Mathf.Round(Mathf.Sin(t * 14f)));
        // Each hop eases over the first 60% of its gap and then rests. At t 0.10 it is 0.04 /
        // 0.042 of the way from (176,12) to (146,30), nearly there.
        for (var i = times.Length - 2; i >= 0; i--)
            if (t >= times[i])
                return hops[i].Lerp(hops[i + 1], SignatureArt.EaseOut(Math.Min(1f, (t - times[i]) / ((times[i + 1] - times[i]) * 0.6f))));
        return hops[0];
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        var a = Pen(c);
        var w = _v1.X + 4;
        var h = _v1.Y + 4;
        c.DrawTextureRect(_sky1!, new Rect2(0, 0, w, h), false);
        DrawBand(c, _close, 0, -_c0.X, t, w, _closeCuts, 3f);  // the back band of stems

        // Her: whole until the cut, then a fading afterimage; the flicks each show
        // her lit for an instant and then leave an afterimage of their own.
        var pose = _c0 + new Vector2(CloseAt.X, CloseAt.Y);
        // The frame stops advancing at Gone, so her afterimage holds the pose she had when she
        // cut.
        var spriteStep = SignatureArt.Step(Math.Min(t, Gone), 8f);
        if (t < Gone)
        {
            Sprite.Draw(c, spriteStep, pose, Colors.White);
        }
        else
        {
            // Fades from 0.85 to nothing over 0.55 s.
            Ghost(c, spriteStep, pose, 0.85f * (1 - (t - Gone) / 0.55f), t - Gone, 1);
        }

        for (var i = 0; i < Flicks.Length; i++)
        {
            var age = t - Flicks[i];
            if (age < 0) continue;
            var at = _c0 + new Vector2(FlickX[i], CloseAt.Y);
            // Each flick freezes its frame at its own time, three frames apart, so the figures
            // differ.
            var step = SignatureArt.Step(Flicks[i], 8f) + 3 * i;
            // Solid with a bright overlay for 0.04 s, then an afterimage that fades over 0.32 s.
            if (age < 0.04f) { Sprite.Draw(c, step, at, Colors.White); Sprite.Draw(c, step, at, new Color(1, 1, 1, Bright(0.5f)), true); }  // the real flick
            else Ghost(c, step, at, 0.8f * (1 - (age - 0.04f) / 0.32f), age, i + 2);
        }
        // The two nearer bands go over her and sway 5 and 7 px, against the back band's 3.
        for (var band = 1; band < 3; band++)
            DrawBand(c, _close, band, -_c0.X, t, w, _closeCuts, 3 + 2 * band);
        if (t >= Glint - 0.02f && t < Gone)
        {
            var phase = (t - Glint + 0.02f) / (Gone - Glint + 0.02f);
            // The size runs 1, 2, 3 over the first half of the phase, then from 4 back down to 1.
            a.Sparkle((pose + _eye).Floor(), phase < 0.5f ? 1 + (int)(phase * 6) : 4 - (int)((phase - 0.5f) * 6), Colors.White, Colors.White, _blade[1]);
        }

        // Centred 300 rows below the design top with radius 226, the cut's highest point is design
        // row 74. It sweeps as a flat arc along the bottom of the frame over 0.12 s.
        Slash(a, _c0 + new Vector2(80, 300), 226, Mathf.DegToRad(-128), Mathf.DegToRad(-52), 5, (t - Gone) / 0.12f);  // the cut
        Slash(a, pose + new Vector2(30, 34), 30, Mathf.DegToRad(-160), Mathf.DegToRad(-20), 4, (t - Gone - 0.02f) / 0.10f);  // the swing
        Slash(a, pose + new Vector2(30, 30), 26, Mathf.DegToRad(160), Mathf.DegToRad(20), 3, (t - Gone - 0.05f) / 0.10f);  // overhand on its heels
        for (var i = 0; i < Flicks.Length; i++)  // a slash per flick
            Slash(a, _c0 + new Vector2(FlickX[i] + 30, CloseAt.Y + 36), 24, Mathf.DegToRad(i % 2 == 0 ? -150 : 150), Mathf.DegToRad(i % 2 == 0 ? -30 : 30), 3, (t - Flicks[i]) / 0.08f);
        foreach (var cut in _closeCuts)
            Tufts(c, _close, cut, -_c0.X, t, 2f, w);

        // The dragonfly: hopping in beside her, hovering, and off on the wind once
        // she cuts, turning back and forth as it goes.
        var p = _c0 + DragonflyAt(t);
        // After the cut it swaps facing every sixteenth of a second.
        var flip = t >= Gone && SignatureArt.Step(t - Gone, 16f) % 2 == 1;
        // It is drawn until it is 20 px past the right edge or 10 px above the top.
        if (p.X < w + 20 && p.Y > -10)
            DrawDragonfly(c, p, !flip, t, true);
    }

    // ------------------------------------------------------------------ the clearing

    const float StageFrom = 0.46f, ExitFrom = 2.05f;

    /// <summary>
    /// Camera x: 22 px a second from StageFrom, negative before it, plus 760 times (t-2.05) squared
    /// once she exits. At t 2.55 that is about 46 + 190 = 236.
    /// </summary>
    static float Truck(float t) => 22f * (t - StageFrom) + 760f * Mathf.Pow(Math.Max(0f, t - ExitFrom), 2);

    /// <summary>
    /// Places frame 0's last bounds row on the cut row of the band one nearer. For mound 0 that is
    /// row 107 - 1 = 106 of band 4, which is 100 + 5 + 1.
    /// </summary>
    Vector2 Spot(int i) => new(SpotX[i], Tops[SpotBand[i] + 1] + Heads[SpotBand[i] + 1] + 2 - Sprite.Bounds(0).End.Y);

    /// <summary>The stage shakes as she lands on each mound and as she exits.</summary>
    public override Vector2I StageView(float t)
    {
        // A 0.05 s sideways jolt at each landing, alternating in direction, then a vertical shake
        // from her exit until 3.05 s.
        for (var i = 0; i < Arrive.Length; i++)
            if (t >= Arrive[i] && t < Arrive[i] + 0.05f) return new Vector2I(Jolt(i % 2 == 0 ? 1 : -1), 0);
        if (t >= ExitFrom && t < 3.05f) return new Vector2I(0, Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1));
        return Vector2I.Zero;
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        var pen = Pen(c);
        var truckX = Truck(t);
        // The sky moves at a tenth of the camera plus 2 px a second. Its window wraps within the
        // 80 spare columns, so it never reads past the texture.
        c.DrawTextureRectRegion(_sky2!, new Rect2(0, 0, _width2, o.Y + 76), new Rect2(Mathf.PosMod(Mathf.Round(truckX * 0.1f + t * 2), 80), 0, _width2, o.Y + 76));
        var skyline = o.Y + HillTop;
        // The hills move at 0.45 of the camera and wrap every stage width inside the two-width
        // texture.
        c.DrawTextureRectRegion(_hills2!, new Rect2(0, skyline, _width2, _height2 - skyline), new Rect2(Mathf.PosMod(Mathf.Round(truckX * 0.45f), _width2), 0, _width2, _height2 - skyline));

        // Four small dragonflies behind the bands.
        for (var i = 0; i < 4; i++)
        {
            // They drift right at 10 to 34 px a second against 0.8 of the camera. They wrap over
            // the stage width plus 40, shifted 20 px left, so they come in from off-screen.
            var x = Mathf.PosMod(SpeedFx.Hash(i, 51) * 400f + t * (10f + 8f * i) - truckX * 0.8f, _width2 + HillTop) - 20f;
            var y = o.Y + 46 + 26f * SpeedFx.Hash(i, 52) + Mathf.Round(3 * Mathf.Sin(t * (2 + i) + i));
            DrawDragonfly(c, new Vector2(x, y), i % 2 == 0, t + i * 0.1f, false);
        }

        var seen = -1;
        for (var k = 0; k < Arrive.Length; k++)
            if (t >= Arrive[k]) seen = k;
        // The field scrolls with the full camera less the layout x, so cuts, figures and slashes
        // all land on screen at SpotX + o.X - truckX.
        var drift = truckX - o.X;
        // Bands are drawn far to near, each followed by the figures standing in it, so the next
        // nearer band hides her feet.
        for (var k = 0; k < Tops.Length; k++)
        {
            DrawBand(c, _field, k, drift, t, _width2, _cuts, 1f + k * 0.6f);
            for (var stop = 0; stop <= seen; stop++)
            {
                if (SpotBand[stop] != k) continue;
                var p = Spot(stop) + new Vector2(o.X - truckX, o.Y);
                var last = stop == Arrive.Length - 1;
                // She leaves a mound 0.03 s before the next landing, or at ExitFrom when it is the
                // last mound.
                var at = last ? ExitFrom : Arrive[stop + 1] - 0.03f;
                // Frozen when she leaves, and offset 7 frames per mound, so each afterimage keeps
                // its own pose.
                var step = SignatureArt.Step(Math.Min(t, at), 10f) + 7 * stop;
                if (t < at)
                {
                    if (last && t >= Twin && t < TwinEnd) Twins(c, step, p, t);
                    Sprite.Draw(c, step, p, Colors.White);
                    if (t < Arrive[stop] + 0.04f) Sprite.Draw(c, step, p, new Color(1, 1, 1, Bright(0.6f)), true);  // her first foot-fall, lit
                }
                else if (!last)
                {
                    // Each afterimage left at an earlier mound fades over 1.3 s.
                    Ghost(c, step, p, 0.8f * (1 - (t - at) / 1.3f), t - at, stop);
                }
                else
                {
                    Exit(c, pen, step, p, t);
                }
            }
        }

        for (var i = 0; i < Arrive.Length; i++)  // the slashes at each mound
        {
            var centre = Spot(i) + new Vector2(o.X - truckX + 28, o.Y + 36);
            Slash(pen, centre, 26, Mathf.DegToRad(i % 2 == 0 ? -160 : 160), Mathf.DegToRad(i % 2 == 0 ? -10 : 10), 3, (t - Arrive[i]) / 0.09f);
            // A second, wider and thinner arc comes 0.03 s later and 6 px lower, on the other side
            // of the centre.
            Slash(pen, centre + new Vector2(0, 6), 30, Mathf.DegToRad(i % 2 == 0 ? 170 : -170), Mathf.DegToRad(i % 2 == 0 ? 30 : -30), 2, (t - Arrive[i] - 0.03f) / 0.09f);
            // For 0.06 s around each landing after the first, a streak joins the previous mound's
            // slash to this one.
            if (i > 0 && t >= Arrive[i] - 0.03f && t < Arrive[i] + 0.03f)  // the cut continuing mound to mound
            {
                var q = Spot(i - 1) + new Vector2(o.X - truckX + 28, o.Y + 34);
                pen.Line(q, centre, _blade[^1] with { A = 0.8f }, 2);
                pen.Line(q + new Vector2(0, 3), centre + new Vector2(0, 3), _light with { A = 0.6f }, 1);
            }
        }

        foreach (var cut in _cuts)
            Tufts(c, _field, cut, drift, t, 1f, _width2);

        // Wind lines streaking past as she takes off.
        var wind = Mathf.Clamp((t - ExitFrom) / 0.15f, 0f, 1f);
        for (var i = 0; i < 18f * wind; i++)
        {
            var wy = o.Y + 20 + SpeedFx.Hash(i, 61) * 150f;
            // Lines race left at 1400 px a second. They wrap over the stage width plus 120,
            // shifted 60 px left, so they enter and leave off-screen.
            var wx = Mathf.PosMod(SpeedFx.Hash(i, 62) * 900f - t * 1400f, _width2 + 120f) - 60f;
            c.DrawRect(new Rect2(Mathf.Floor(wx), Mathf.Floor(wy), 16f + 30f * SpeedFx.Hash(i, 63), 1f), (i % 3 == 0 ? _light : PlumeLight) with { A = 0.7f });
        }
    }

    /// <summary>
    /// The double: two afterimages sliding out beside her from the twin cue, holding,
    /// and sliding back in before it ends.
    /// </summary>
    void Twins(CanvasItem c, int frame, Vector2 at, float t)
    {
        var u = (t - Twin) / 0.52f;
        // u runs from 0 to 1 across the 0.52 s window. The spread eases out to 36 px over the
        // first quarter, holds, and eases back in over the last quarter.
        var spread = Mathf.Round(36 * (u < 0.25f ? SignatureArt.EaseOut(u / 0.25f) : u > 0.75f ? 1 - SignatureArt.EaseIn((u - 0.75f) / 0.25f) : 1f));
        var a = 0.6f + 0.15f * (SignatureArt.Step(t, 20f) % 2);
        // Age 0 keeps both copies whole. Frames 2 and 4 on, with seeds 5 and 6, keep them distinct
        // from her and from each other.
        Ghost(c, frame + 2, at + new Vector2(-spread, 0), a, 0f, 5);
        Ghost(c, frame + 4, at + new Vector2(spread, 0), a, 0f, 6);
    }

    /// <summary>Her exit: accelerating away with afterimages trailing where she was.</summary>
    void Exit(CanvasItem c, PixelPen pen, int frame, Vector2 at, float t)
    {
        // Her run from the last mound: 30 px a second plus 2600 times (s-2.05) squared. At t 2.25
        // that is 104 + 6 = 110 px against the camera's extra 30 px, so she pulls away to the
        // right.
        float X(float s) => 2600f * Mathf.Pow(Math.Max(0f, s - ExitFrom), 2) + 30 * Math.Max(0f, s - ExitFrom);
        // Five trailing afterimages, 0.025 s apart, drawn oldest first so newer ones land on top.
        // Alphas of 0.2 to 0.6 and ages of 0.8 down to 0.32 thin the older ones into sparser
        // strips.
        for (var step = 5; step >= 1; step--)
        {
            var s = t - step * 0.025f;
            if (s >= ExitFrom)
                Ghost(c, frame, at + new Vector2(Mathf.Round(X(s)), 0), 0.7f - step * 0.1f, 0.2f + step * 0.12f, step);
        }
        var now = at + new Vector2(Mathf.Round(X(t)), 0);
        if (t >= Twin && t < TwinEnd) Twins(c, frame, now, t);
        Sprite.Draw(c, frame, now, Colors.White);
        // She stays lit until 3 s.
        if (t < 3f) Sprite.Draw(c, frame, now, new Color(1, 1, 1, Bright(0.5f)), true);
    }
}
