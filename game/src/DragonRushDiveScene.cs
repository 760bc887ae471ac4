using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Art;

namespace TorsaTec.Game;

/// <summary>
/// Dragon Rush (Gible / Gabite / Garchomp). Three events: the winding up, the dive, and the
/// ground erupting as the monster lands. The close view shows the wind-up on a plateau lip
/// with sand pouring off it. The far view falls down a shaft past a cliff onto a long level.
///
/// How the monster leaves is per species. Garchomp jets across the level, Gabite skims it with
/// a spray, and Gible burrows in and never leaves.
/// </summary>
public sealed class DragonRushDiveScene : CutawayScene
{
    private const float Tuck = 0.34f;
    private const float Leap = 0.6f;
    private const float Bottom = 1.58f;
    private const float Boom = 1.7f;
    private const float Level = 1.8f;
    private const int Drop = 300;
    private const int Run = 560;
    private const int Rim = 8;
    private const int FloorY = 122;
    private const int FloorWorld = 452;

    private enum Way { Jet, Skim, Burrow }

    private sealed record Look(int Texel, Way Way, int Ride);

    /// <summary>
    /// Per monster: world pixels per close-view texel, the way it leaves, and how far its feet
    /// ride above the floor line.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["gible"] = new Look(10, Way.Burrow, 0),
        ["gabite"] = new Look(8, Way.Skim, 2),
        ["garchomp"] = new Look(6, Way.Jet, 14)
    };

    /// <summary>One copy for the scene; a Sheet per call would make that many cache entries.</summary>
    private static readonly MoveSheet Drake = new("PRAS-DevastatingDrake");

    private static readonly MoveSheet Dust = new("PRAS-Revenge");
    protected override bool Load()
    {
        // Unknown species, or either sheet missing, refuses the scene. `_look` is unset until this
        // succeeds, and Cues, CloseTexel and every bake and paint read it, so none may run before
        // Load returns true.
        if (Looks.TryGetValue(Species, out Look? look) && Drake.Sheet != null && Dust.Sheet != null)
        {
            _look = look;
            return true;
        }
        return false;
    }

    private Look _look = null!;

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(110, 24, 30);

    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0f, "DUN_Sandstorm", 0.45f),
        // The lead-in before the cry.
        CutawayCue.Sound(0.32f, "DUN_Dragon_Dance", 0.8f),
        CutawayCue.Cry(0.42f, 0.9f),
        // Wind-up: the weight before the dive.
        CutawayCue.Sound(0.58f, "DUN_Fly", 0.75f),
        CutawayCue.Sound(1.08f, "DUN_Dragon_Rush", 0.9f),
        CutawayCue.Sound(Bottom + 0.1f, _look.Way == Way.Burrow ? "DUN_Dig" : "DUN_Giga_Impact", 0.85f),
        CutawayCue.Sound(Level, "DUN_Stat_Up", 0.5f),
        CutawayCue.Sound(2.2f, "DUN_Sandstorm", 0.4f),
        CutawayCue.Sound(2.93f, _look.Way == Way.Burrow ? "DUN_Dig" : "DUN_Tailwind", 0.75f)
    };

    // Close-world sizes are authored at 8px per texel and rescaled to this monster's texel.
    private int Close(float x)
    {
        return Mathf.RoundToInt((x * 8f) / _look.Texel);
    }

    // --- The close view: sky, the desert, the shaft, and the monster before it. ---

    private Vector2I _v1;
    private int _truck;
    private ImageTexture _sky1 = null!, _far1 = null!, _rim1 = null!;

    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Both wide textures are baked `_truck` wider, so the full truck, reached at StageFrom,
        // never uncovers their right edge.
        _truck = Close(24f);
        int wide = _v1.X + 2, tall = _v1.Y + 2;
        int horizon = (int)(tall * 0.44f);
        int rim = tall - Close(14f);

        // [ ONE SKY. ] W: up above the battle, haze into the sand at the horizon. P: the same
        // haze the mesas dissolve into, so horizon and far wall are one pale to push back.
        {
            var z = new SignatureArt.Bake(wide, tall);
            z.Gradient(0, horizon + 1, SignatureArt.Rgb(54, 106, 198), SignatureArt.Rgb(104, 156, 224), SignatureArt.Rgb(176, 210, 240), SignatureArt.Rgb(244, 238, 216));
            Sun(z, new Vector2I(Close(34f), Close(16f)), Close(7f));
            _sky1 = z.Texture();
        }

        // [ FAR WALL. ] W: mesa silhouettes on the horizon and a horizon of dunes in front of
        // them - far, so dull and lifted toward the pale. P: sky shows between the mesas, so
        // they do not read as a wall across the whole battle.
        {
            var far = new SignatureArt.Bake(wide + _truck, tall);
            Mesas(far, horizon, Close(14f), 11);
            var foot = new int[far.Width];
            for (int x = 0; x < far.Width; x++)
            {
                foot[x] = horizon + Close(3f) + (int)Math.Round(Math.Sin(x * 0.23 + 1) * 0.7 + Math.Sin(x * 0.061) * 1.2);
                for (int yy = horizon; yy < foot[x]; yy++) far.Put(x, yy, yy == foot[x] - 1 ? SignatureArt.Mix(SandLight, Haze, 0.3f) : SignatureArt.Mix(Sand, Haze, 0.45f));
            }
            Sandstone(far, foot, tall, _ => far.Width, 13, y => 0.4f + 0.75f * (y - horizon) / (tall - horizon), lit: 4);
            _far1 = far.Texture();
        }

        // [ THE SHAFT AND THE LEVEL. ] W: the level stepping down to the shaft mouth. P: the
        // shaft is the thing the level dies at; if it were a smooth slope there would be
        // nothing for the camera to land on at the bottom.
        {
            var level = new SignatureArt.Bake(wide + _truck, tall);
            // Kept for PaintClose, which hides chips that would sit inside the level.
            _edge1 = (int)((wide + _truck) * 0.74f);
            int edge = _edge1;
            var cut = new Random(12);
            var top = new int[level.Width];
            // Columns past the edge get `tall` as their top, so nothing is painted there. The
            // 1-in-4 lift roughens the rim.
            for (int x = 0; x < level.Width; x++) top[x] = x < edge ? rim + (cut.Next(4) == 0 ? -1 : 0) : tall;
            // The face slants out Close(3) over the first Close(8) rows below the rim, then creeps
            // back in one pixel per three rows. Max(1, ...) keeps the division off zero.
            Sandstone(level, top, tall, y => y < rim + Close(8f) ? edge + (y - rim) * Close(3f) / Math.Max(1, Close(8f)) : edge + Close(3f) - (y - rim - Close(8f)) / 3, 14, null, 2);
            for (int x = 0; x < edge; x++)
            {
                level.Put(x, top[x], SignatureArt.Rgb(246, 196, 134));
                level.Put(x, top[x] + 1, SignatureArt.Rgb(232, 166, 106));
            }
            level.Polygon(new[]
            {
                new Vector2(edge - 1, rim), new Vector2(edge + Close(3f), rim + Close(8f)), new Vector2(edge + Close(2f), tall), new Vector2(edge - Close(3f), tall)
            }, SignatureArt.Rgb(132, 62, 40));
            level.Line(new[] { new Vector2(edge - 1, rim), new Vector2(edge + Close(3f) - 1, rim + Close(8f)) }, SignatureArt.Rgb(226, 150, 96));
            _rim1 = level.Texture();
        }

        // [ DEBRIS LEAVING THE RIM. ] W: sand blowing along the rim, and chips thrown up and
        // forward when the monster leaves. P: something has to carry the eye off the level.
        _sand1 = new SignatureArt.Rain(26, new Rect2(0, rim - Close(16f), wide, Close(18f)), 14, new Vector2(1, -0.08f), Close(90f), Close(160f), 2f, Close(5f),
            new[] { SandLight, Sand, SignatureArt.Rgb(255, 236, 196) });
        {
            var chips = new Random(21);
            // Fixed seed, so the chips fly the same every play. Each one is thrown forward and up,
            // with its start set in Close units for this monster.
            _chips = new (Vector2 Offset, Vector2 Thrown, int Size)[12];
            for (int i = 0; i < _chips.Length; i++)
                _chips[i] = (new Vector2(chips.Next(-Close(12f), Close(12f)), -(float)chips.Next(Close(3f) + 1)), new Vector2(Close(30 + chips.Next(60)), -Close(10 + chips.Next(40))), 1 + chips.Next(2));
        }

        // --- Close-up 2: the same world, and a falling one. ---
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        int horizon2 = _o2.Y + 96;

        // [ SKY AND SUN. ] W: up, haze at the horizon. P: sky and sun stand still.
        {
            var sky = new SignatureArt.Bake(_width2, _height2);
            sky.Gradient(0, horizon2, SignatureArt.Rgb(42, 94, 192), SignatureArt.Rgb(90, 146, 220), SignatureArt.Rgb(160, 200, 238), SignatureArt.Rgb(226, 232, 230), SignatureArt.Rgb(250, 240, 212));
            sky.Gradient(horizon2, _height2, SignatureArt.Rgb(250, 240, 212), Haze);
            Sun(sky, new Vector2I(_o2.X + 58, _o2.Y + 22), 9);
            _sky2 = sky.Texture();
        }

        // [ FAR WALL. ] W: the same mesas, wider so they can scroll - and slower again,
        // because distance buys that.
        {
            int far2 = _width2 + 260;
            int far2h = _height2 + 60;
            var wall = new SignatureArt.Bake(far2, far2h);
            Mesas(wall, _o2.Y + 140, 40, 15);
            wall.Gradient(_o2.Y + 141, far2h, SignatureArt.Rgb(236, 210, 166), SignatureArt.Rgb(230, 194, 142), SignatureArt.Rgb(224, 180, 126));
            for (int n = 0; n < 5; n++) Dunes(wall, _o2.Y + 142 + n * 12, 4 + n, 5 + n * 2, 20 + n, SignatureArt.Rgb(222, 178, 124), SignatureArt.Rgb(240, 208, 156));
            _far2 = wall.Texture();
        }

        // [ THE MIDDLE DUNES. ] W: a ridge system between the mesas and the flat, authored apart
        // from either so it reads as the same world rather than two strips painted together.
        // P: the plain does not give the eye anything at a speed to compare against until it
        // gets close.
        {
            var mid = new SignatureArt.Bake(320, 90);
            for (int n = 0; n < 4; n++) Dunes(mid, 4 + n * 18, 12 - n, 3 + n, 30 + n, n % 2 == 0 ? SignatureArt.Rgb(212, 152, 92) : SignatureArt.Rgb(220, 164, 102), SignatureArt.Rgb(244, 204, 144));
            _mid2 = mid.Texture();
        }

        // [ THE CLIFF FACE, and falling. ] W: big, with banding, and falling past the camera so
        // the monster reads as lower than it.
        {
            var cliff = new SignatureArt.Bake(120, 492);
            Cliff(cliff);
            _cliff2 = cliff.Texture();
        }

        // [ THE SAND. ] W: the flat the monster lands on, with wind ripples and pebbles.
        {
            var plain = new SignatureArt.Bake(320, 70);
            plain.Gradient(0, 70, Sand, SignatureArt.Rgb(232, 180, 114), SignatureArt.Rgb(224, 170, 104));
            plain.Polygon(new[] { new Vector2(0, 0), new Vector2(320, 0), new Vector2(320, 2), new Vector2(0, 2) }, SandLight); // Stopped sand.
            var rnd = new Random(16);
            for (int n = 0; n < 70; n++)
            {
                int ax = rnd.Next(320);
                int ay = 5 + rnd.Next(62);
                int len = 4 + rnd.Next(8 + ay / 6);
                plain.Line(new[] { new Vector2(ax, ay), new Vector2(ax + len / 2, ay - 1), new Vector2(ax + len, ay) },
                    n % 3 == 0 ? SandShade : SignatureArt.Rgb(222, 166, 102));
            }
            // Pebbles.
            for (int i = 0; i < 14; i++)
            {
                int py = rnd.Next(316);
                int px = 8 + rnd.Next(58);
                int ps = 1 + rnd.Next(2) + px / 30;
                plain.Oval(py, px, py + ps + 1, px + ps, SignatureArt.Rgb(150, 92, 60));
                plain.Put(py + 1, px, SignatureArt.Rgb(210, 150, 110));
            }
            _plain2 = plain.Texture();
        }

        // [ THE LIP. ] W: only ever the bottom of the frame, rising past the camera as it falls.
        {
            var lip = new SignatureArt.Bake(320, 40);
            Dunes(lip, 2, 12, 2, 40, SignatureArt.Rgb(198, 132, 74), SignatureArt.Rgb(226, 170, 106));
            Dunes(lip, 16, 9, 3, 41, SignatureArt.Rgb(186, 120, 66), SignatureArt.Rgb(214, 156, 96));
            _lip2 = lip.Texture();
        }

        // [ THE SHAFT. ] W: a curtain of sand streaming past while the view falls. P: the one
        // thing that has to carry the eye down the shaft - left as air, the monster is not
        // going anywhere.
        _rush2 = new SignatureArt.Rain(46, new Rect2(0, 0, _width2, _height2), 17, new Vector2(0, -1), 520f, 820f, 6f, 18f,
            new[] { Godot.Colors.White with { A = 0.8f }, SignatureArt.Rgb(255, 240, 210), Haze });
        // The motion that says the monster is running along the level.
        _streaks2 = new SignatureArt.Streaks(30, new Rect2(0, _o2.Y + 20, _width2, 150), 18, 900, new[]
        {
            Godot.Colors.White, SignatureArt.Rgb(255, 238, 200), SandLight
        }, 12, 48);

        // Stones thrown up where the monster lands.
        var pebbles = new Random(19);
        _pebbles = new (Vector2 Offset, Vector2 Thrown, int Size)[24];
        // Fixed seed: the same landing stones every play. They are thrown up and back, to the
        // left.
        for (int i = 0; i < _pebbles.Length; i++)
            _pebbles[i] = (new Vector2(pebbles.Next(-10, 10), pebbles.Next(-4, 2)),
                new Vector2(-30 - pebbles.Next(140), -60 - pebbles.Next(120)),
                1 + pebbles.Next(3));
    }

    private (Vector2 Offset, Vector2 Thrown, int Size)[] _pebbles = Array.Empty<(Vector2, Vector2, int)>();
    private (Vector2 Offset, Vector2 Thrown, int Size)[] _chips = Array.Empty<(Vector2, Vector2, int)>();

    private static void Sun(SignatureArt.Bake b, Vector2I at, int r)
    {
        foreach ((float scale, Color c) in new[] { (2.6f, SignatureArt.Rgb(214, 232, 246)), (1.8f, SignatureArt.Rgb(236, 244, 248)), (1.3f, SignatureArt.Rgb(255, 252, 236)), (1f, Godot.Colors.White) })
            b.Oval(at.X - (int)(r * scale), at.Y - (int)(r * scale), at.X + (int)(r * scale), at.Y + (int)(r * scale), c);
    }

    /// <summary>
    /// Flat-topped mesas along a line, each with a lit top, bands down its face and a shaded
    /// right flank. W: blocks of different widths sitting on a horizon. P: they are what makes
    /// the lower part of the sky read as ground at all.
    /// </summary>
    private static void Mesas(SignatureArt.Bake b, int foot, int rise, int seed)
    {
        var cut = new Random(seed);
        // Starting up to 30 pixels left of zero lets the first mesa be clipped by the left edge
        // instead of always starting flush with it.
        for (int x = -cut.Next(30); x < b.Width; x += 30 + cut.Next(50))
        {
            int width = 24 + cut.Next(60);
            // Height falls between a third of `rise` and `rise`.
            int height = rise / 3 + cut.Next(rise * 2 / 3 + 1);
            int shoulder = 3 + cut.Next(6);
            b.Polygon(new[] { new Vector2(x, foot), new Vector2(x + shoulder, foot - height), new Vector2(x + width - shoulder, foot - height), new Vector2(x + width, foot) }, Mesa);
            b.Polygon(new[] { new Vector2(x + shoulder, foot - height), new Vector2(x + width - shoulder, foot - height), new Vector2(x + width - shoulder, foot - height + 2), new Vector2(x + shoulder, foot - height + 2) }, MesaTop);
            for (int band = foot - height + 6; band < foot - 2; band += 5 + cut.Next(4)) b.Line(new[] { new Vector2(x + shoulder, band), new Vector2(x + width - shoulder, band) }, SignatureArt.Rgb(200, 150, 136));
            b.Polygon(new[] { new Vector2(x + width * 0.62f, foot - height + 2), new Vector2(x + width - shoulder, foot - height + 2), new Vector2(x + width, foot), new Vector2(x + width * 0.66f, foot) }, SignatureArt.Rgb(194, 146, 136));
        }
    }

    /// <summary>A sine crest along the strip, the windward face lit and the rest in shade.</summary>
    private static void Dunes(SignatureArt.Bake b, int y, int height, int waves, int seed, Color shade, Color lit)
    {
        var cut = new Random(seed);
        // Phases are drawn in 0..6.27, roughly one full turn.
        float p1 = cut.Next(628) / 100f;
        float p2 = cut.Next(628) / 100f;
        float Crest(int x) => y + height * 0.5f * (1 - (0.65f * Mathf.Sin(Mathf.Tau * waves * x / b.Width + p1) + 0.35f * Mathf.Sin(Mathf.Tau * (waves * 2 + 1) * x / b.Width + p2)));
        Color shadow = SignatureArt.Mix(lit, shade, 0.5f); // Under the overhang, and the falling face.
        for (int x = 0; x < b.Width; x++)
        {
            int crest = Mathf.RoundToInt(Crest(x));
            // True where the crest rises to the right (y falls), which is the face lit here.
            bool dragged = Crest(x + 1) < Crest(x - 1); // The windward face is the long lit slope.
            int depth = crest + 2 + (int)((y + height - crest) * 0.8f);
            for (int yy = crest; yy < b.Height; yy++)
                b.Put(x, yy, yy == crest ? SignatureArt.Mix(lit, Godot.Colors.White, 0.3f) : yy < depth ? (dragged ? lit : shade) : shadow);
        }
    }

    /// <summary>
    /// Stratified sandstone to a right-hand edge: per-scanline bands plus streaks (bedding),
    /// slow desert varnish streaks, and optional slanted joint fractures. W: closed above,
    /// open at the edge, which is lit.
    /// </summary>
    private static void Sandstone(SignatureArt.Bake b, int[] top, int bottom, Func<int, int> right, int seed, Func<int, float>? haze, int lit, bool joints = true)
    {
        // One seeded generator drives every draw below in a fixed order. Adding, removing or
        // reordering a Next call changes the whole baked image, not just the part touched.
        var cut = new Random(seed);
        var bed = new Color[bottom];
        var edges = new List<int>();
        for (int y = 0; y < bottom;)
        {
            int len = 3 + cut.Next(8);
            Color line = Strata[cut.Next(Strata.Length)];
            edges.Add(y);
            // Each band's last row is pulled toward Joint, which draws a thin seam between beds.
            // `edges` records each band's first row for the streaks and joints below.
            for (int k = 0; k < len && y + k < bottom; k++) bed[y + k] = k == len - 1 ? SignatureArt.Mix(line, Joint, 0.3f) : line;
            y += len;
        }
        var streaks = new float[b.Width * bottom]; // bedding streaks AND varnish, merged
        for (int n = 0; n < b.Width / 5; n++)
        {
            int x = cut.Next(b.Width);
            int at = edges[cut.Next(edges.Count)];
            int len = 8 + cut.Next(40);
            int width = 1 + cut.Next(2);
            float tone = 0.25f + cut.Next(3) * 0.08f;
            for (int yy = at; yy < Math.Min(bottom, at + len); yy++)
                for (int w = 0; w < width; w++)
                    if (x + w < b.Width) streaks[yy * b.Width + x + w] = Math.Max(streaks[yy * b.Width + x + w], yy > at + len - 4 ? tone * 0.5f : tone);
        }
        for (int b2 = 0; b2 < edges.Count && joints; b2++)
        {
            int start = edges[b2];
            int end = b2 + 1 < edges.Count ? edges[b2 + 1] : bottom;
            for (int n = 0; n < 2 + cut.Next(3); n++)
            {
                int x = cut.Next(b.Width);
                // -1 marks a joint. It overwrites any streak value here, and the paint loop tests
                // for a negative value before a positive one, so joints win over varnish.
                for (int yy = start; yy < end; yy++) streaks[yy * b.Width + Math.Min(b.Width - 1, x + (yy - start) / 5)] = -1; // marked
            }
        }
        for (int x = 0; x < b.Width; x++)
            for (int y = Math.Max(0, top[x]); y < bottom; y++)
            {
                int edge = right(y);
                if (x >= edge) continue;
                Color colour = bed[y]; float streak = streaks[y * b.Width + x];
                if (streak < 0) colour = SignatureArt.Mix(colour, Joint, 0.6f); else if (streak > 0) colour = SignatureArt.Mix(colour, Varnish, streak);
                if (x >= edge - lit) colour = SignatureArt.Mix(colour, Lit, 0.45f);
                if (haze != null) // Haze in quarter steps, dithered.
                {
                    // Haze is clamped to 0..1 and quantised to quarters, so the result is one of
                    // five mixes.
                    float f = Mathf.Clamp(haze(y), 0f, 1f) * 4;
                    int whole = (int)f;
                    // 2x2 ordered dither. The thresholds are 0.125, 0.375, 0.625 and 0.875 by
                    // pixel parity, so a fractional quarter step rounds up on a share of pixels in
                    // proportion to its fraction.
                    if (f - whole > (((x & 1) * 2 + (y & 1)) / 4f) + 0.125f) whole++;
                    colour = SignatureArt.Mix(colour, Haze, whole / 4f);
                }
                b.Put(x, y, colour);
            }
    }

    /// <summary>
    /// The cliff face out to a wandering right-hand edge, banded, and lit along that edge.
    /// W: big and banded, obviously a face. P: the shaft is not interesting as void - the
    /// monster is small against a thing with layers, which is what scale means here.
    /// </summary>
    private static void Cliff(SignatureArt.Bake b)
    {
        var cut = new Random(20);
        // Wandering, un-parallel edges and uneven steps - a cut wall, not a printed parallelogram.
        var right = new int[b.Height];
        for (int y = 0, edge = 88; y < b.Height;)
        {
            int run = 8 + cut.Next(24);
            // Each run of rows gets one base edge from two slow sines plus jitter. The small
            // per-row sine below keeps the edge from being a straight vertical within a run.
            edge = (int)(88 + 9 * Math.Sin(y * 0.031) + 5 * Math.Sin(y * 0.093 + 2)) + cut.Next(-3, 4);
            for (int k = 0; k < run && y + k < b.Height; k++) right[y + k] = edge + (int)Math.Round(1.3 * Math.Sin((y + k) * 0.55 + edge));
            y += run;
        }
        var across = new int[b.Width];
        // `across` is all zeros, so every column starts at row 0. The wandering `right` alone
        // shapes the face.
        Sandstone(b, across, b.Height, y => right[y], 22, null, 3, joints: false);
        // [ THE SUNLIT FACE AND ITS STEPS. ] W: a highlight where the edge steps outward, and
        // where it steps back in by more than two texels a dark ledge coming back into the
        // stone, which is most of what tells you "cliff".
        for (int y = 1; y < b.Height; y++)
        {
            for (int x = right[y - 1]; x < right[y]; x++) b.Put(x, y, SignatureArt.Rgb(246, 192, 130));
            // Drawn only where the edge steps in by more than two texels from the row above. The
            // +1 row puts a lighter lip under the dark ledge.
            for (int x = Math.Max(0, right[y] - 10); x < right[y] && right[y - 1] > right[y] + 2; x++) { b.Put(x, y, SignatureArt.Rgb(120, 54, 38)); b.Put(x, y + 1, SignatureArt.Rgb(150, 70, 46)); }
        }
        for (int x = 0; x < right[0]; x++) { b.Put(x, 0, SignatureArt.Rgb(246, 186, 124)); b.Put(x, 1, SignatureArt.Rgb(238, 172, 110)); }
    }

    // --- Per frame. ---

    public override Vector2I StageView(float t)
    {
        float since = t - Boom;
        // Shake lasts 0.35 s from the landing, two steps strong for the first 0.18 s and one
        // after.
        if (since is < 0 or >= 0.35f) return Vector2I.Zero;
        int a = CutawayScene.Jolt(since < 0.18f ? 2 : 1);
        return new Vector2I(SignatureArt.Step(t, 24) % 2 == 0 ? a : -a, SignatureArt.Step(t, 24) % 3 == 0 ? -a : a);
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float since = t - CardFrom;
        // The card falls in from a Leap-scaled height above, easing into place over 0.12 s, then
        // bumps from 0.12 to 0.20 s.
        float shift = -(screen.Y * Leap) * (1 - SignatureArt.EaseIn(Mathf.Clamp(since / 0.12f, 0, 1)));
        if (since is >= 0.12f and < 0.20f) shift += CutawayScene.Jolt(SignatureArt.Step(t, 24) % 2 == 0 ? 8 : -4);
        return new Vector2(CutawayScene.Snap(screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.14f)), CutawayScene.Snap(shift));
    }

    /// <summary>
    /// Eases from 0 to the full `_truck` by StageFrom, then stays there.
    /// </summary>
    private float Truck(float t) => Mathf.Round(_truck * SignatureArt.EaseBoth(t / StageFrom));

    public override void PaintClose(CanvasItem c, float t)
    {
        int wide = _v1.X + 2, tall = _v1.Y + 2, rim = tall - Close(14f);
        float truck = Truck(t);
        var pen = CutawayScene.Pen(c);

        // SKY. Still as it goes; the far wall and then the rim carry the move.
        c.DrawTexture(_sky1, Vector2.Zero);
        // The extra -1 absorbs the +1 of the shimmer below, so the far wall never pulls away from
        // the left edge.
        float drift = -Mathf.Round(truck * 0.2f) - 1;
        for (int y = (int)(tall * 0.44f) - Close(15f); y < tall; y++)
        {
            // The mirage layer: each row of the far wall shimmers horizontally.
            int shim = (int)Mathf.Round(Mathf.Sin(y * 0.9f + t * 9) * 0.9f);
            c.DrawTextureRectRegion(_far1, new Rect2(drift + shim, y, wide + _truck, 1), new Rect2(0, y, wide + _truck, 1));
        }
        c.DrawTexture(_rim1, new Vector2(-truck, 0));

        // The animation runs at 10 fps before the tuck and 16 fps after.
        int frame = SignatureArt.Step(t, t < Tuck ? 10 : 16);
        // Layout uses frame 0's bounds, so the monster's place does not shift with each frame's
        // box.
        var box = Sprite.Bounds(0);
        float flowX = Mathf.Floor(wide * 0.46f - box.GetCenter().X) + _truck * 0.3f - truck;
        float since = t - Leap;
        float flightX = flowX, flightY = rim + 1 - box.End.Y;
        if (since > 0)
        {
            flightX += Close(70f) * since; // Directed forward now: 70 px/s.
            // A Close(10) hop over 0.16 s. From 0.12 s on, a gravity term takes over and drops it
            // off the rim.
            flightY += -Close(10f) * Mathf.Sin(Mathf.Min(1f, since / 0.16f) * Mathf.Pi / 2) + (since > 0.12f ? Close(260f) * (since - 0.12f) * (since - 0.12f) * 4f : 0);
        }
        var feet = new Vector2(flightX, flightY).Floor();
        var shadowAt = feet + Sprite.Bounds(frame).GetCenter();
        var dustFeet = new Vector2(Mathf.Floor(flowX + box.GetCenter().X), rim);
        int pose = SignatureArt.Step(t - Tuck, 14);

        // The drake rises behind the monster through the wind-up.
        if (t >= Tuck && t < Leap + 0.3f)
            Drake.Draw(c, 1 + pose % 4, feet + new Vector2(box.GetCenter().X, box.End.Y + 4).Floor(), 72, bound: 96);
        // The trail first, so the monster is drawn over it.
        float wobble = since > 0 ? 0.9f * SignatureArt.EaseBoth(Mathf.Clamp((since - 0.08f) / 0.30f, 0, 1)) : 0;
        if (since > 0)
            for (int k = 2; k >= 1; k--)
            {
                var at = feet - new Vector2(k * Close(6f), -k * Close(3f));
                Sprite.DrawTurned(c, frame, at, SignatureArt.Rgb(214, 160, 255) with { A = (3 - k) / 6f }, wobble, at + box.GetCenter(), true);
            }
        Sprite.DrawTurned(c, frame, feet, Godot.Colors.White, wobble, shadowAt);
        if (t >= Tuck && t < 0.4f) Sprite.Draw(c, frame, feet, Godot.Colors.White with { A = CutawayScene.Bright(0.6f) }, bright: true);

        // Leaving the rim: a dust burst where the monster stood, and chips thrown up and
        // forward, gravity-bent.
        if (since is > 0 and < Leap)
        {
            int puff = SignatureArt.Step(since, 14);
            if (puff < 4)
            {
                Dust.Draw(c, puff, dustFeet + new Vector2(-Close(10f), 2), 62, tint: Sand);
                Dust.Draw(c, puff, dustFeet + new Vector2(Close(8f), 2), 62, mirror: true, tint: SandLight);
            }
            float edge = _edge1 - truck;
            for (int i = 0; i < _chips.Length; i++)
            {
                var (at, thrown, pebble) = _chips[i];
                var p = dustFeet + at + thrown * since + new Vector2(0, Close(330f) * since * since);
                var dot = p.Floor();
                // Chips show only above the rim or out past the lip, never buried in the level.
                if (dot.Y < rim - 1 || dot.X > edge + Close(3f))
                    pen.Box(new Rect2(dot, new(pebble, pebble)), i % 3 == 0 ? SignatureArt.Rgb(150, 70, 44) : i % 3 == 1 ? Strata[3] : SandShade);
            }
        }

        _sand1.Draw(pen, t, truck, t > Leap ? 26 : 16);
    }

    /// <summary>How far the view has fallen: speeding up down the shaft, then settling at the bottom.</summary>
    private static float Fall(float t)
    {
        if (t < Bottom)
        {
            float u = Mathf.Clamp((t - StageFrom) / (Bottom - StageFrom), 0, 1);
            // 0.25 + 0.75 = 1, so the fall reaches exactly Drop at Bottom and the settle below
            // starts from there with no jump.
            return Drop * (0.25f * u + 0.75f * u * u); // Starts slow, speeds up: a long shaft.
        }
        // The resting fall is Drop + 30 = 330, so the plain at FloorWorld - 330 = 122 lands on
        // FloorY. FloorWorld, Drop and FloorY have to change together.
        return Drop + 30 * SignatureArt.EaseOut((t - Bottom) / (ExitFrom - Bottom));
    }

    /// <summary>How far along the level the view has run: accelerating off the bottom, then at full speed.</summary>
    private static float Along(float t) => t < Bottom ? 0 : t < Level ? Run * (t - Bottom) * (t - Bottom) / (2 * (Level - Bottom)) : 61.6f + Run * (t - Level);

    // --- The far view: the shaft and the level, textures scrolled together. ---

    private Vector2I _o2;
    private int _width2, _height2;
    private ImageTexture _sky2 = null!, _far2 = null!, _mid2 = null!, _cliff2 = null!, _plain2 = null!, _lip2 = null!;
    private SignatureArt.Rain _sand1 = null!, _rush2 = null!;
    private SignatureArt.Streaks _streaks2 = null!;
    private int _edge1;

    /// <summary>Where the monster's feet are: dropping onto the floor line, then on along the level.</summary>
    private Vector2 Feet(float t)
    {
        // The feet ride up so the body, not the footprint, sits on the line. Ride is 0 for Gible,
        // so it sits exactly on FloorY.
        float floor = FloorY - _look.Ride; // Feet-at-bottom sprites ride up so their body, not footprint, sits on the line.
        // The drop to the floor starts 0.05 s before Bottom and takes 0.2 s.
        float drop = SignatureArt.EaseBoth((t - (Bottom - 0.05f)) / 0.2f);
        // A one-pixel horizontal judder while falling, gone from Bottom on.
        Vector2 at = new(150 + (t < Bottom ? Mathf.Round(Mathf.Sin(t * 40)) : 0), Mathf.Lerp(92, floor, drop));
        if (_look.Way == Way.Burrow && t >= Boom) at.Y = FloorY + Sprite.Bounds(0).Size.Y * 0.55f; // Sunk to the chest.
        if (t >= Level) at.Y += Mathf.Round(Mathf.Sin((t - Level) * 18)); // Skimming on the ground.
        // Leaves 320 pixels to the right, eased in over 0.28 s from ExitFrom.
        return at + new Vector2(320 * SignatureArt.EaseIn((t - ExitFrom) / 0.28f), 0); // Off to the right.
    }

    /// <summary>The monster's turn: it settles in during the fall and ends where its move does.</summary>
    private float Turn(float t)
    {
        // `level` is a local, not the Level constant. It must stay equal to Bottom - 0.08.
        float end = _look.Way switch { Way.Jet => 0.3f, Way.Skim => 0.15f, _ => 0f }, start = 1, level = 1.5f;
        if (t < level) return Mathf.Lerp(0.9f, start, SignatureArt.EaseOut(Mathf.Clamp((t - StageFrom) / 0.15f, 0, 1)));
        // The branch switch at 1.5 is Bottom - 0.08, where this ease starts from `start`, so the
        // turn has no jump between the two branches.
        return Mathf.Lerp(start, end, SignatureArt.EaseBoth(Mathf.Clamp((t - Bottom + 0.08f) / (Level - Bottom + 0.08f), 0, 1)));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        float fall = Fall(t);
        float along = Along(t);
        var pen = CutawayScene.Pen(c);
        Vector2I o = _o2;

        c.DrawTexture(_sky2, Vector2.Zero);
        // The 260 wrap matches the extra 260 pixels the far wall was baked wider, so the scroll
        // never runs past its right edge.
        c.DrawTexture(_far2, new Vector2(-Mathf.Round(along * 0.12f) % 260f, -Mathf.Round(fall * 0.12f)));
        Tile(c, _mid2, o.Y + 280 - Mathf.Round(fall * 0.55f), along * 0.55f);
        c.DrawTexture(_cliff2, new Vector2(-Mathf.Round(along), o.Y + 8 - Mathf.Round(fall)));
        Tile(c, _plain2, o.Y + FloorWorld - Mathf.Round(fall), along);

        Vector2 feet = (Vector2)o + Feet(t);
        int frame = SignatureArt.Step(t, 16);
        Rect2 box = Sprite.Bounds(frame);
        Vector2 at = (feet - new Vector2(box.GetCenter().X, box.End.Y)).Floor();
        bool diving = t < Bottom + 0.1f;
        bool running = t >= Level - 0.1f;
        bool sunk = _look.Way == Way.Burrow && t >= Boom;
        int floor = o.Y + FloorY;

        // The shadow on the sand once the floor is in view.
        if (!sunk && fall > 280f)
            pen.Oval(new Vector2(Mathf.Floor(feet.X), floor + 4), new Vector2(box.Size.X * 0.36f, 2.5f), SignatureArt.Rgb(170, 108, 62) with { A = 0.7f });

        float turn = Turn(t);
        Vector2 pivot = at + box.GetCenter();
        if (diving)
        {
            // Ghosts above: the way it came down.
            for (int u = 3; u >= 1; u--)
                Sprite.DrawTurned(c, frame, at - new Vector2(0, u * 14), SignatureArt.Rgb(200, 150, 255) with { A = (4 - u) / 8f }, turn, pivot - new Vector2(0, u * 14), true);
            Vector2 wings = pivot + new Vector2(0, box.Size.Y / 2f + 2).Rotated(turn);
            Drake.Draw(c, 2 + SignatureArt.Step(t, 14) % 3, wings.Floor(), 72, bound: 96);
        }
        if (running && !sunk)
        {
            // Ghosts behind, and a plume of sand kicked up along the level.
            for (int v = 3; v >= 1; v--)
                Sprite.DrawTurned(c, frame, at - new Vector2(v * 18, 0), SignatureArt.Rgb(200, 150, 255) with { A = (4 - v) / 9f }, turn, pivot - new Vector2(v * 18, 0), true);
            Plume(pen, t, new Vector2(feet.X - box.Size.X * 0.3f, floor + 1), _look.Way == Way.Jet ? 1f : 0.7f);
        }
        if (sunk) Wake(pen, t, new Vector2(feet.X, floor + 1), box);
        // A sunk burrower is drawn unturned. The last argument is the span from the sprite's top
        // down to one below the floor line.
        if (sunk) Sprite.Draw(c, frame, at, Godot.Colors.White, false, 0, (int)(floor + 1 - at.Y));
        else Sprite.DrawTurned(c, frame, at, Godot.Colors.White, turn, pivot);
        if (_look.Way == Way.Skim && running) Spray(pen, t, new Vector2(feet.X, floor), box);

        // The landing: rings across the sand, dust both sides, and stones thrown up.
        float since = t - Boom;
        if (since >= 0 && since < 0.5f)
        {
            float w = since / 0.5f;
            var nose = (at + new Vector2(box.End.X - 6, box.GetCenter().Y)).Floor();
            if (_look.Way == Way.Jet) Cone(pen, nose, w, box.Size.Y);
            var ring = new Vector2(Mathf.Floor(feet.X), floor + 2);
            var radius = new Vector2(20 + 110 * w, 3 + 10 * w);
            pen.Ring(ring, radius, SandLight with { A = 1 - w }, 2, -1);
            pen.Ring(ring, radius, Sand with { A = 1 - w }, 2, 1);
            int puff = SignatureArt.Step(since, 14);
            if (puff < 4)
            {
                Dust.Draw(c, puff, new Vector2(Mathf.Floor(feet.X) - 24, floor + 6), 62, tint: Sand);
                Dust.Draw(c, puff, new Vector2(Mathf.Floor(feet.X) + 24, floor + 6), 62, mirror: true, tint: SandLight);
            }
            foreach (var (offset, thrown, size) in _pebbles)
            {
                // Pebbles are thrown up and back, then pulled down by gravity. Each is drawn only
                // while still above floor + 4.
                var p = new Vector2(feet.X, floor) + offset + thrown * since + new Vector2(0, 300 * since * since);
                if (p.Y < floor + 4)
                    pen.Box(new Rect2(p.Floor(), new Vector2(size, size)), size > 2 ? SignatureArt.Rgb(150, 92, 60) : SandShade);
            }
        }

        // 1.73 is Bottom + 0.15, where the eased count of falling sand has already reached zero.
        if (t < 1.73f) _rush2.Draw(pen, t, 0, (int)(46 * (1 - SignatureArt.EaseIn((t - Bottom) / 0.15f))));
        // Streaks ease in over 0.3 s, starting 0.1 s before Level.
        if (running) _streaks2.Draw(c, t, Vector2.Zero, (int)(30 * SignatureArt.EaseOut((t - Level + 0.1f) / 0.3f)), null);
        // Placed so the lip sits at o.Y + 160 once the fall has settled at 330, and rises 1.5
        // times as fast as the fall while the view drops.
        Tile(c, _lip2, o.Y + 160 + Mathf.Round((330 - fall) * 1.5f), along * 1.5f);
    }

    /// <summary>The vapour cone off the nose of a jet landing: two rings growing back and fading.</summary>
    private static void Cone(PixelPen pen, Vector2 front, float g, float size)
    {
        for (int ring = 0; ring < 2; ring++)
        {
            float grow = Mathf.Clamp(g * 1.4f - ring * 0.2f, 0, 1);
            float fade = 1 - grow;
            // The second ring lags the first by 0.2, and a ring that has not started or has
            // finished draws nothing.
            if (grow <= 0 || grow >= 1) continue;
            var tip = (front + new Vector2(10 - ring * 10 - 30 * grow, 0)).Floor();
            float length = size * (0.5f + 0.3f * grow);
            float neck = size * 0.2f;
            float mouth = size * (0.5f + 0.18f * grow) * (ring == 0 ? 1 : 0.8f);
            var back = tip - new Vector2(length, 0);
            pen.Polygon(new[] { tip + new Vector2(0, -neck), back + new Vector2(0, -mouth), back + new Vector2(0, mouth), tip + new Vector2(0, neck) }, Vapour with { A = 0.45f * fade });
            pen.Ring(back, new Vector2(6 + 8 * grow, mouth), Vapour with { A = 0.9f * fade }, 2, 0);
            pen.Line(tip + new Vector2(0, -neck), back + new Vector2(0, -mouth), Vapour with { A = 0.7f * fade }, 1);
            pen.Line(tip + new Vector2(0, neck), back + new Vector2(0, mouth), Vapour with { A = 0.7f * fade }, 1);
        }
    }

    /// <summary>A strip repeated across the far view at a height, scrolled along.</summary>
    private void Tile(CanvasItem c, Texture2D strip, float y, float along)
    {
        // A strip whose top is below the view is skipped entirely.
        if (y >= _height2) return;
        int width = strip.GetWidth();
        // PosMod keeps the start offset in (-width, 0] for any scroll, negative included, so the
        // tiles always cover from the left edge.
        for (float x = -Mathf.PosMod(Mathf.Round(along), width); x < _width2; x += width)
            c.DrawTexture(strip, new Vector2(x, y));
    }

    /// <summary>A plume of sand trailing back from a point, with grains thrown out of it.</summary>
    private static void Plume(PixelPen pen, float t, Vector2 at, float size)
    {
        // Drawn tail first, so the blobs nearest the source land on top.
        for (int i = 13; i >= 0; i--)
        {
            float u = i / 14f;
            float lift = SpeedFx.Hash(i, SignatureArt.Step(t, 16)) * 3;
            var p = at + new Vector2(-u * 130 * size, -Mathf.Sin(u * Mathf.Pi * 0.8f) * 40 * size - lift);
            float r = (3 + u * 11) * size;
            pen.Blob(new[] { (p.Floor(), new Vector2(r * 1.3f, r)), ((p + new Vector2(-r * 0.6f, r * 0.4f)).Floor(), new Vector2(r, r * 0.8f)) },
                (i % 3 == 0 ? SandLight : Sand) with { A = 0.85f * (1 - u) });
        }
        for (int i = 0; i < 18; i++)
        {
            float u = Mathf.PosMod(t * 2.2f + i * 0.37f, 1);
            pen.Box(new Rect2((at + new Vector2(-u * 120 * size - i % 5 * 3, -Mathf.Sin(u * Mathf.Pi) * (20 + i % 4 * 9) * size)).Floor(), new Vector2(1 + i % 2, 1)),
                i % 3 == 0 ? SandDeep : SandShade);
        }
    }

    /// <summary>The furrow a burrowing monster leaves, with sand churned up behind it.</summary>
    private static void Wake(PixelPen pen, float t, Vector2 at, Rect2 box)
    {
        float half = box.Size.X * 0.5f;
        pen.Polygon(new[] { at + new Vector2(-half, 0), at + new Vector2(half * 0.8f, 0), at + new Vector2(half * 0.4f, 2), at + new Vector2(-150, 2), at + new Vector2(-150, 0) }, SandShade);
        pen.Polygon(new[] { at + new Vector2(-half, -1), at + new Vector2(half * 0.7f, -1), at + new Vector2(-150, 0) }, SandLight);
        for (int i = 0; i < 12; i++)
        {
            float u = Mathf.PosMod(t * 3 + i * 0.29f, 1);
            var p = (at + new Vector2(half * 0.6f - u * 60, -4 - Mathf.Sin(u * Mathf.Pi) * (10 + i % 3 * 5))).Floor();
            pen.Disc(p, 2 + 4 * u, (i % 2 == 0 ? Sand : SandLight) with { A = 0.9f * (1 - u) });
        }
        Plume(pen, t, at + new Vector2(-half, 0), 0.55f);
    }

    /// <summary>Sand spraying back off a skimming monster's feet.</summary>
    private static void Spray(PixelPen pen, float t, Vector2 at, Rect2 box)
    {
        for (int i = 0; i < 10; i++)
        {
            float u = Mathf.PosMod(t * 3.4f + i * 0.31f, 1);
            var p = (at + new Vector2(-u * 50, -2 - Mathf.Sin(u * Mathf.Pi) * (6 + i % 3 * 4))).Floor();
            pen.Disc(p, 1 + 3 * u, (i % 2 == 0 ? SandLight : Sand) with { A = 0.9f * (1 - u) });
        }
    }

    public override float Flash(float t)
    {
        if (t >= Tuck && t < 0.38f) return CutawayScene.Bright(0.25f);
        // Only the jet landing flashes, for 0.06 s from Boom.
        if (_look.Way == Way.Jet && t >= Boom && t < 1.76f) return CutawayScene.Bright(0.4f);
        return 0f;
    }

    private static readonly Color Sand = SignatureArt.Rgb(236, 188, 122);
    private static readonly Color SandLight = SignatureArt.Rgb(252, 218, 156);
    private static readonly Color SandShade = SignatureArt.Rgb(206, 148, 88);
    private static readonly Color SandDeep = SignatureArt.Rgb(176, 116, 66);
    private static readonly Color[] Strata =
    {
        SignatureArt.Rgb(198, 102, 60), SignatureArt.Rgb(214, 126, 74), SignatureArt.Rgb(182, 88, 54),
        SignatureArt.Rgb(228, 150, 96), SignatureArt.Rgb(166, 80, 50), SignatureArt.Rgb(206, 114, 66)
    };
    private static readonly Color Mesa = SignatureArt.Rgb(212, 164, 146);
    private static readonly Color MesaTop = SignatureArt.Rgb(232, 190, 164);
    private static readonly Color Haze = SignatureArt.Rgb(240, 214, 176);
    private static readonly Color Vapour = SignatureArt.Rgb(246, 250, 255);
    private static readonly Color Varnish = SignatureArt.Rgb(96, 42, 34);
    private static readonly Color Joint = SignatureArt.Rgb(120, 52, 36);
    private static readonly Color Lit = SignatureArt.Rgb(255, 214, 160);
}
