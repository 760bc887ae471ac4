/*
 * Draws an animated Aqua Jet cutaway in two views for the species listed in Looks: a close view
 * where the racer leaps from a wall into a pond, and a stage view of its underwater run up to a
 * break through the surface. Load must run first: it chooses the species look and precomputes
 * timings (strand cuts, fish scatter, the break) by sampling Pose and WorldX. Bake then builds
 * static textures for both views, and the Paint methods animate on top for a time t, with Along
 * giving the stage scroll and Pose the racer's position and lean. Cues, CloseView, StageView,
 * Flash and CardShift supply sounds, shakes, flashes and card motion on the same clock, and fixed
 * random seeds make every bake alike.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>Aqua Jet cutaway for Buizel and Floatzel. Other species do not load. The close view is a
/// pond beside a stone wall with the racer leaping into the water. The stage is the underwater run
/// that follows it, up to the break through the surface.</summary>
public sealed class AquaJetWakeScene : CutawayScene
{
    /// <summary>
    /// Close-view timeline on the cutaway clock t: the sac effect begins at Puff, the tail glow at
    /// Spin, the racer leaves the wall at Leap and hits the water at Enter. Further down, Leap also
    /// supplies a 0.6 weight and Puff and Spin serve as other durations and factors.
    /// </summary>
    private const float Puff = 0.20f, Spin = 0.42f, Leap = 0.60f, Enter = 0.84f;
    /// <summary>
    /// Close-view rows and columns in the 160×90 design grid that Close scales to pixels: FarFoot
    /// is where the far wall meets the pond, LandTop the top of the near coping, LandEdge its right
    /// end, Line1 the near waterline. Drop is used both as 40 design units and as a count of
    /// pebbles and floating petals.
    /// </summary>
    private const int FarFoot = 60, LandTop = 80, LandEdge = 72, Line1 = 92, Drop = 40;
    /// <summary>
    /// Stage water surface, in pixels below the layout origin's y; BakeClose also reuses it as a
    /// cloud width.
    /// </summary>
    private const int Surface = 12;

    /// <summary>
    /// Stage bed depth below the layout origin; the bed strip starts 8 pixels above it.
    /// </summary>
    private const int Bed = 150;
    /// <summary>
    /// Design x where the racer enters the water in the close view.
    /// </summary>
    private const int RacerX = 100;
    /// <summary>
    /// Width in pixels of the repeating wall, bed, weed and petal strips; the bed ridge uses whole
    /// sine cycles over it so tiles join without a seam.
    /// </summary>
    private const int Period = 480;
    /// <summary>
    /// Base scroll speed in stage pixels per second before the jet adds more (see Along).
    /// </summary>
    private const float Speed = 110f;

    /// <summary>
    /// Per-species tuning: Texel sets close-view scale (Close multiplies by 8/Texel), Tail is the
    /// sprite-local point where the glow and jet flare sit, Fills picks the curtain and sac-pulse
    /// branch over the shoal and steam one, Depth is cruise depth below the layout origin, Jet is
    /// the stage time the jet fires, and Surge is how far forward it throws the racer.
    /// </summary>
    private sealed record Look(int Texel, float Fps, Vector2 Tail, bool Fills, float Depth, float Jet, float Surge);
    /// <summary>
    /// Effect sheets; Load refuses to run if either has no sheet.
    /// </summary>
    private static readonly MoveSheet Jet = new("PRAS-AquaJet"), Water = new("PRAS-Water");

    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["buizel"] = new(Texel: 8, Fps: 12, Tail: new(11, 31), Fills: true, Depth: 66, Jet: 1.6f, Surge: 46),
        ["floatzel"] = new(Texel: 6, Fps: 12, Tail: new(15, 52), Fills: false, Depth: 90, Jet: 1.5f, Surge: 70),
    };
    /// <summary>
    /// Colours that make up the sac region; Load uses them to cut a sac-only sprite and per-frame
    /// sac boxes for the puff effect.
    /// </summary>
    private static readonly HashSet<uint> Sac =
        [0xFFDE00, 0xE6A531, 0xE6E6DE, 0xB5BDAD];

    /// <summary>
    /// Minimal pixel canvas holding colours plus a mask of written pixels, so Get can tell
    /// unpainted from painted and Texture writes only painted pixels. Draw calls clip silently at
    /// the edges.
    /// </summary>
    private sealed class Pic(int w, int h)
    {
        public readonly int W = w, H = h;
        private readonly Color[] _px = new Color[w * h];
        private readonly bool[] _set = new bool[w * h];
        public void Put(int x, int y, Color c)
        {
            // Out-of-range writes are dropped, which lets callers draw shapes that run off the
            // canvas.
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            _px[y * W + x] = c; _set[y * W + x] = true;
        }
        /// <summary>
        /// Null for pixels outside the canvas or never written; the close-view reflection uses this
        /// to fall back to plain water colour.
        /// </summary>
        public Color? Get(int x, int y) => x < 0 || y < 0 || x >= W || y >= H || !_set[y * W + x] ? null : _px[y * W + x];
        private static readonly int[,] Bayer = { { 0, 8, 2, 10 }, { 12, 4, 14, 6 }, { 3, 11, 1, 9 }, { 15, 7, 13, 5 } };
        /// <summary>
        /// Ordered-dither test against the 4×4 Bayer matrix: true when k*16 beats the cell's
        /// threshold, so k=0 never passes, k=1 always passes, and k=0.5 passes on 8 of every 16
        /// pixels.
        /// </summary>
        public static bool Dither(int x, int y, float k) => k * 16 > Bayer[y & 3, x & 3];
        /// <summary>
        /// Vertical gradient through the stops, quantised to four levels per stop pair with
        /// dithering between levels; needs at least two stops. Example: five stops, y0=0, y1=41
        /// gives span 40; row 15 gives f=1.5, i=1, e=2, so stops[1] and stops[2] mix at 2/4. The
        /// last row gives f=4, i capped at 3 and a full mix to stops[4].
        /// </summary>
        public void Gradient(int y0, int y1, Color[] stops, int x0 = 0, int x1 = int.MaxValue)
        {
            // Max guards a one-row band against dividing by zero.
            var span = Math.Max(1, y1 - y0 - 1);
            for (var y = Math.Max(0, y0); y < Math.Min(H, y1); y++)
            {
                var f = (y - y0) / (float)span * (stops.Length - 1);
                var i = Math.Min(stops.Length - 2, (int)f);
                var e = (f - i) * 4; var step = (int)e;
                // Min(4, …) keeps a dithered step from going past the next stop.
                for (var x = Math.Max(0, x0); x < Math.Min(W, x1); x++)
                    Put(x, y, SignatureArt.Mix(stops[i], stops[i + 1], Math.Min(4, Dither(x, y, e - step) ? step + 1 : step) / 4f));
            }
        }
        /// <summary>
        /// Half-open box: fills x0..x1-1 by y0..y1-1 and draws nothing when an end does not exceed
        /// its start.
        /// </summary>
        public void Rect(int x0, int y0, int x1, int y1, Color c)
        { for (var y = y0; y < y1; y++) for (var x = x0; x < x1; x++) Put(x, y, c); }
        /// <summary>
        /// Fills each pixel whose centre lies inside the ellipse, scanning the bounding box rounded
        /// outward.
        /// </summary>
        public void Oval(float cx, float cy, float rx, float ry, Color c)
        {
            for (var y = (int)Mathf.Floor(cy - ry); y <= (int)Mathf.Ceil(cy + ry); y++)
                for (var x = (int)Mathf.Floor(cx - rx); x <= (int)Mathf.Ceil(cx + rx); x++)
                {
                    var ex = (x + 0.5f - cx) / rx; var ey = (y + 0.5f - cy) / ry;
                    if (ex * ex + ey * ey <= 1) Put(x, y, c);
                }
        }
        /// <summary>
        /// Scanline fill by the even-odd rule, sampling each row at its centre. Rows are clamped to
        /// the canvas; columns are clipped by Put.
        /// </summary>
        public void Polygon(Vector2[] p, Color c)
        {
            float top = float.MaxValue, bottom = float.MinValue;
            foreach (var v in p) { top = Math.Min(top, v.Y); bottom = Math.Max(bottom, v.Y); }
            var xs = new List<float>();
            for (var y = Math.Max(0, (int)Math.Floor(top)); y <= Math.Min(H - 1, (int)Math.Ceiling(bottom)); y++)
            {
                var row = y + 0.5f; xs.Clear();
                for (var i = 0; i < p.Length; i++)
                {
                    var a = p[i]; var b = p[(i + 1) % p.Length];
                    // The half-open test counts a vertex shared by two edges once and skips
                    // horizontal edges, which never straddle a row centre.
                    if ((a.Y <= row) != (b.Y <= row)) xs.Add(a.X + (row - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                }
                xs.Sort();
                // Crossings pair up left to right; a pixel is filled when its centre lies strictly
                // between a pair.
                for (var i = 0; i + 1 < xs.Count; i += 2)
                    for (var x = (int)Math.Floor(xs[i] - .5f) + 1; x < (int)Math.Ceiling(xs[i + 1] - .5f); x++) Put(x, y, c);
            }
        }
        /// <summary>
        /// Samples the segment at max(|dx|,|dy|)+1 equal steps, truncating to whole pixels; extra
        /// width thickens downward, one row per unit.
        /// </summary>
        public void Line(Vector2 a, Vector2 b, Color c, int width = 1)
        {
            var steps = (int)Mathf.Max(Mathf.Abs(b.X - a.X), Mathf.Abs(b.Y - a.Y)) + 1;
            for (var s = 0; s <= steps; s++)
            {
                var p = a.Lerp(b, (float)s / steps);
                for (var w = 0; w < width; w++) Put((int)p.X, (int)p.Y + w, c);
            }
        }
        /// <summary>
        /// Copies only painted pixels into a SignatureArt.Bake and returns its texture.
        /// </summary>
        public ImageTexture Texture()
        {
            var bake = new SignatureArt.Bake(W, H);
            for (var y = 0; y < H; y++) for (var x = 0; x < W; x++) if (_set[y * W + x]) bake.Put(x, y, _px[y * W + x]);
            return bake.Texture();
        }
    }

    /// <summary>
    /// Per-frame sac rectangles found in the sprite, indexed by frame modulo Sprite.Count; null
    /// entries are skipped by the sac effect.
    /// </summary>
    private System.Nullable<Rect2>[] _sacBox = [];
    /// <summary>
    /// Falling close-view petals: start point in design units, fall rate and sway phase.
    /// </summary>
    private (Vector2, float, float)[] _petals1 = [];
    /// <summary>
    /// Stage weeds: x within Period, height and sway phase.
    /// </summary>
    private (float, float, float)[] _weeds2 = [];
    /// <summary>
    /// Petals floating on the stage surface: x within Period and length in pixels.
    /// </summary>
    private (float, int)[] _floating2 = [];
    /// <summary>
    /// Curtain strands: world x, tip height below the layout origin, the time the racer cuts the
    /// strand, and the racer's depth at that time.
    /// </summary>
    private (float At, float Height, float Cut, float RootY)[] _curtain = [];
    /// <summary>
    /// Shoal fish: start offset from _shoalX and the time the racer reaches the fish.
    /// </summary>
    private (Vector2 Start, float Home)[] _shoal = [];
    private Look _look;
    private BattleSprite _sac;
    /// <summary>
    /// _v1 is the close canvas size less its 2-pixel margin; _o2 is the stage layout origin.
    /// </summary>
    private Vector2I _v1, _o2;
    private int _width2, _height2;
    private ImageTexture _close1, _water2, _wall2, _bed2;
    /// <summary>
    /// Pixel offset that centres the 160×90 design frame in the close canvas; set in Bake before
    /// BakeClose reads it through Close.
    /// </summary>
    private Vector2 _c0;
    /// <summary>
    /// _breakAt and _breakX are the time and stage x where the racer first rises above the surface.
    /// </summary>
    private float _shoalX, _breakAt, _breakX;

    /// <summary>
    /// Picks the species look and precomputes timings that the paint methods and Cues read, by
    /// sampling Pose and WorldX; _look must be set first because both read it. Fixed seeds make the
    /// layout the same on every load. Returns false, so the scene does not load, for other species
    /// or a missing effect sheet.
    /// </summary>
    protected override bool Load()
    {
        if (!Looks.TryGetValue(Species, out var look) || Jet.Sheet is null || Water.Sheet is null) return false;
        _look = look;
        _sac = Sprite.Only(Sac);
        _sacBox = Sprite.Find(Sac, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y), false);
        var box = Sprite.Bounds(0);
        // How far ahead of the racer's x a strand or fish counts as reached: 45% of the first
        // frame's bounds height.
        var reach = box.Size.Y * .45f;

        var r = new Random(81);
        // World x of the curtain: where the racer is at t=2.12, plus 10.
        var wall = WorldX(2.12f) + 10f;
        _curtain = new (float, float, float, float)[9];
        for (var i = 0; i < _curtain.Length; i++)
        {
            // Nine strands 4.5 apart starting 18 left of that point, each nudged right by 0 to 2.
            var x = wall - 18f + i * 4.5f + r.Next(3);
            // Steps forward in 0.005 s from the stage start until the racer's reach meets the
            // strand, stopping at 3.4 if it never does.
            var cut = StageFrom;
            while (cut < 3.4f && WorldX(cut) + reach < x) cut += .005f;
            // Tip height 16..33; rootY is the racer's depth at the cut, jittered by up to 4 either
            // way, so the cut lands where the body passes.
            _curtain[i] = (x, 16 + r.Next(18), cut, Pose(cut).At.Y + r.Next(9) - 4f);
        }

        // The shoal centres 40 past the racer's world x at t=2.08.
        _shoalX = WorldX(2.08f) + 40f;
        var places = new Random(82);
        _shoal = new (Vector2, float)[26];
        for (var i = 0; i < _shoal.Length; i++)
        {
            var angle = (float)places.NextDouble() * Mathf.Tau;
            // The square root spreads fish evenly over the ellipse's area instead of bunching them
            // at its centre; radii are 40 by 20.
            var radius = Mathf.Sqrt((float)places.NextDouble());
            var start = new Vector2(Mathf.Cos(angle) * 40f * radius, Mathf.Sin(angle) * 20f * radius);
            // Same forward search as the curtain, but the fish drifts left 14 per second, as Shoal
            // draws it, and is reached 26 earlier.
            var home = StageFrom;
            while (home < 3.4f && WorldX(home) + reach + 26f < _shoalX + start.X - 14f * (home - StageFrom)) home += .005f;
            _shoal[i] = (start, home);
        }

        // Scans from 2.65 s, when Pose starts to raise the racer, for the first pose above
        // Surface; if none is found _breakAt stays 3.4 and _breakX is not set.
        _breakAt = 3.4f;
        for (var k = 2.65f; k < 3.4f; k += .005f)
        {
            if (Pose(k).At.Y < Surface)
            {
                _breakAt = k;
                _breakX = Pose(k).At.X;
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// Design units to close-view pixels: x*8/Texel rounded, so Buizel (texel 8) maps 1:1 and
    /// Floatzel (texel 6) maps 30 to 40.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);
    /// <summary>
    /// Adds the centring offset, so it only gives right answers after Bake sets _c0.
    /// </summary>
    private Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));

    private static readonly Color[] Sky =
    {
        SignatureArt.Rgb(120, 166, 220), SignatureArt.Rgb(156, 192, 232), SignatureArt.Rgb(198, 214, 236),
        SignatureArt.Rgb(234, 226, 228), SignatureArt.Rgb(250, 226, 208),
    };
    private static readonly Color Plaster = SignatureArt.Rgb(242, 240, 234), PlasterShade = SignatureArt.Rgb(200, 202, 208);
    private static readonly Color Tile = SignatureArt.Rgb(66, 76, 96), TileLit = SignatureArt.Rgb(112, 122, 142);
    private static readonly Color Timber = SignatureArt.Rgb(52, 46, 52), Gold = SignatureArt.Rgb(232, 196, 96);
    private static readonly Color Stone = SignatureArt.Rgb(166, 156, 142), StoneLit = SignatureArt.Rgb(204, 194, 176);
    private static readonly Color StoneShade = SignatureArt.Rgb(124, 116, 110), Joint = SignatureArt.Rgb(86, 80, 82);
    private static readonly Color Pink = SignatureArt.Rgb(246, 192, 212), PinkLit = SignatureArt.Rgb(255, 228, 238);
    private static readonly Color PinkShade = SignatureArt.Rgb(220, 148, 178), Bark = SignatureArt.Rgb(74, 52, 60);
    private static readonly Color Pine = SignatureArt.Rgb(64, 104, 88);
    private static readonly Color WaterFar = SignatureArt.Rgb(128, 174, 160), WaterNear = SignatureArt.Rgb(48, 104, 92);
    private static readonly Color Mist = SignatureArt.Rgb(228, 234, 236);
    private static readonly Color[] Under =
    {
        SignatureArt.Rgb(92, 168, 150), SignatureArt.Rgb(64, 136, 124), SignatureArt.Rgb(42, 104, 100),
        SignatureArt.Rgb(28, 76, 78), SignatureArt.Rgb(18, 52, 58),
    };
    private static readonly Color Ceil = SignatureArt.Rgb(150, 212, 196), CeilLit = SignatureArt.Rgb(214, 246, 232);
    private static readonly Color Foam = SignatureArt.Rgb(236, 252, 248), PetalUnder = SignatureArt.Rgb(146, 100, 124);
    private static readonly Color Weed = SignatureArt.Rgb(56, 106, 58), WeedDark = SignatureArt.Rgb(34, 72, 46), WeedLit = SignatureArt.Rgb(104, 150, 76);
    private static readonly Color Silt = SignatureArt.Rgb(76, 88, 66), SiltLit = SignatureArt.Rgb(104, 114, 82), SiltDark = SignatureArt.Rgb(52, 66, 56);
    private static readonly Color Wet = SignatureArt.Rgb(200, 232, 226);
    private static readonly Color Fish = SignatureArt.Rgb(208, 224, 224), FishBack = SignatureArt.Rgb(104, 136, 146);

    /// <summary>
    /// Paints the whole close-view backdrop once into _close1: sky, clouds, trees, blossoms, a
    /// building, the stone wall, the pond with reflection, mist and petals, the underwater band,
    /// the bough and the near landing wall. Layers go back to front on one Pic, and the pond
    /// reflection reads back pixels painted earlier, so the order matters. The seeded Random keeps
    /// every bake alike.
    /// </summary>
    private void BakeClose()
    {
        int sx(float x) => (int)Close(x, 0).X;
        int sy(float y) => (int)Close(0, y).Y;
        // Design length to pixels, never below 1.
        int size(float n) => Math.Max(1, Close(n));
        var haze = 0.18f;
        // Blends a colour toward Mist by 0.18 plus k for distance haze; edge uses slightly less
        // for the nearer building.
        Color tone(Color c, float k = 0) => SignatureArt.Mix(c, Mist, haze + k);
        Color edge(Color c) => tone(c, -0.06f);

        // Close(40) extra rows below the view because PaintClose slides the texture up by as much
        // as Close(40) as the camera follows the dive.
        var p = new Pic(_v1.X + 2, _v1.Y + 2 + Close(40));
        var r = new Random(84);

        var depthFar = sy(FarFoot); var landingTop = sy(Line1);
        p.Gradient(0, depthFar, Sky);
        // Five clouds, each three stacked strips.
        for (var k = 0; k < 5; k++)
        {
            var cx1 = r.Next(p.W); var cy1 = sy(10 + r.Next(22)); var hw = size(Surface + r.Next(18));
            p.Rect(cx1 - hw, cy1, cx1 + hw, cy1 + 1, SignatureArt.Rgb(240, 238, 244));
            p.Rect(cx1 - hw * 2 / 3, cy1 - 1, cx1 + hw / 2, cy1, SignatureArt.Rgb(250, 246, 248));
            p.Rect(cx1 - hw / 2, cy1 + 1, cx1 + hw * 2 / 3, cy1 + 2, SignatureArt.Rgb(226, 226, 238));
        }
        for (var tree = -size(10); tree < sx(104); tree += size(7) + r.Next(size(6)))
            p.Oval(tree, sy(36), size(5 + r.Next(4)), size(4 + r.Next(3)), tone(Pine, 0.22f));
        for (var blossom = -size(6); blossom < sx(170); blossom += size(6) + r.Next(size(8)))
        {
            // Blossoms skip the span where the building stands.
            if (blossom > sx(100) && blossom < sx(144)) continue;
            var cy = sy(38) - r.Next(size(4)); int hx = size(4 + r.Next(4)), hy = size(3 + r.Next(2));
            p.Oval(blossom, cy, hx, hy, tone(PinkShade, 0.1f));
            p.Oval(blossom - 1, cy - 1, hx - 1, hy - 1, tone(Pink, 0.1f));
            p.Oval(blossom - size(1), cy - size(1.5f), hx * .5f, hy * .5f, tone(PinkLit, 0.1f));
        }
        p.Rect(0, sy(36), p.W, sy(38), tone(Tile));
        p.Rect(0, sy(36), p.W, sy(36) + 1, tone(TileLit));
        p.Rect(0, sy(38), p.W, sy(45), tone(Plaster));
        p.Rect(0, sy(38), p.W, sy(38) + 1, tone(PlasterShade));
        // Every 10 design units, even beams are small rectangles and odd ones small triangles.
        for (var beam = -4; beam < 30; beam++)
        {
            var tx = sx(4 + beam * 10);
            if (beam % 2 == 0) p.Rect(tx, sy(41), tx + size(1.5f), sy(42.5f), tone(Timber));
            else p.Polygon([new(tx, sy(43)), new(tx + size(2), sy(43)), new(tx + size(1), sy(41))], tone(Timber));
        }
        p.Rect(0, sy(45), p.W, depthFar, tone(Joint, 0.05f));
        // Stone courses from 45 to 59.5 in rows 2.5 to 4 units tall, each starting at a random
        // offset left of the canvas.
        for (var by = 45f; by < 59.5f;)
        {
            var stride = 2.5f + r.Next(3) * 0.75f;
            for (var bx = -r.Next(size(6)); bx < p.W;)
            {
                var w = size(4) + r.Next(size(7)); var h = sy(by) + (r.Next(3) == 0 ? 1 : 0);
                var stop = Math.Min(depthFar, sy(by + stride));
                // Leap supplies the 0.6 blend weight here and in the edge shading below.
                var fill = r.Next(4) switch { 0 => StoneLit, 1 => Stone, 2 => SignatureArt.Mix(Stone, StoneLit, .5f), _ => SignatureArt.Mix(Stone, StoneShade, Leap) };
                for (var y = h; y < stop - 1; y++) for (var x = bx; x < bx + w - 1; x++)
                    {
                        // Corner pixels are skipped to round each stone; the top and left edges
                        // take the lit colour, the bottom and right the shade.
                        if ((y == h || y == stop - 2) && (x == bx || x == bx + w - 2)) continue;
                        var s = y == h || x == bx ? SignatureArt.Mix(fill, StoneLit, Leap) : y == stop - 2 || x == bx + w - 2 ? SignatureArt.Mix(fill, StoneShade, .7f) : fill;
                        if (SpeedFx.Hash(x * 5, y * 7) > .93f) s = StoneShade;
                        // Haze grows with course depth by (by - 45) / 70 on top of the base.
                        p.Put(x, y, tone(s, (by - 45f) / 70f));
                    }
                bx += w;
            }
            by += stride;
        }
        // The building sits in design x 106..138 with two roof tiers, a gable and two gold
        // finials.
        p.Rect(sx(106), sy(26), sx(130), sy(45), edge(Plaster));
        p.Rect(sx(130), sy(26), sx(138), sy(45), edge(PlasterShade));
        p.Rect(sx(106), sy(43), sx(138), sy(45), edge(SignatureArt.Mix(Plaster, Stone, .5f)));
        for (var w = 0; w < 3; w++)
        {
            var px1 = sx(109 + w * 7);
            p.Rect(px1, sy(31), px1 + size(4), sy(36), edge(Timber));
            for (var s = 1; s < size(4); s += 2) p.Rect(px1 + s, sy(31), px1 + s + 1, sy(36), edge(PlasterShade));
        }
        p.Rect(sx(132), sy(31), sx(136), sy(36), edge(SignatureArt.Mix(Timber, PlasterShade, .3f)));
        Roof(p, sx(99), sx(145), sx(108), sx(136), sy(21), sy(26), size(2), edge);
        p.Polygon([new(sx(113), sy(22)), new(sx(118), sy(17.5f)), new(sx(123), sy(22))], edge(Plaster));
        p.Line(new(sx(112), sy(22)), new(sx(118), sy(17)), edge(Tile), size(1));
        p.Line(new(sx(118), sy(17)), new(sx(124), sy(22)), edge(Tile), size(1));
        p.Rect(sx(112), sy(11), sx(128), sy(21), edge(Plaster));
        p.Rect(sx(128), sy(11), sx(133), sy(21), edge(PlasterShade));
        p.Rect(sx(116), sy(14), sx(124), sy(18), edge(Timber));
        for (var s = 1; s < sx(124) - sx(116); s += 2) p.Rect(sx(116) + s, sy(14), sx(116) + s + 1, sy(18), edge(PlasterShade));
        Roof(p, sx(105), sx(140), sx(114), sx(131), sy(5), sy(11), size(2), edge);
        p.Rect(sx(113), sy(3), sx(115), sy(6), edge(Gold)); p.Rect(sx(130), sy(3), sx(132), sy(6), edge(Gold));

        // Pond from the far wall to the near waterline: each row mixes a dithered far-to-near
        // water colour with a mirrored row above depthFar. The mirror moves 1.2 source rows per
        // pond row, so the reflection is squashed, and a hashed sideways wobble grows with depth.
        // Example: 10 rows into the pond the source row is depthFar - 1 - 12.
        for (var y = depthFar; y < landingTop; y++)
        {
            var depth = (y - depthFar) / (float)(landingTop - depthFar);
            var cy = depthFar - 1 - (int)((y - depthFar) * 1.2f);
            var wave = (int)Mathf.Round((SpeedFx.Hash(y, 31) - .5f) * (1 + depth * size(5)));
            for (var x = 0; x < p.W; x++)
            {
                var t = depth * 4; var level = (int)t;
                var dc = SignatureArt.Mix(WaterFar, WaterNear, Math.Min(4, Pic.Dither(x, y, t - level) ? level + 1 : level) / 4f);
                // Where the mirrored pixel is unset the plain water colour is used; otherwise the
                // water share rises from 0.42 at the far edge to 0.82 near the waterline.
                var bc = p.Get(x + wave, cy) is { } existing ? SignatureArt.Mix(existing, dc, Spin + .4f * depth) : dc;
                // Sparse hashed glints, more frequent nearer the viewer.
                if (SpeedFx.Hash(x / size(5) + y * 97, 32) > .93f - .04f * depth) bc = SignatureArt.Mix(bc, Mist, .35f);
                p.Put(x, y, bc);
            }
        }
        // Mist band over design rows 57..66, strongest at 61.5 and fading linearly to zero 4.5
        // units either side, with a slow sine ripple along x.
        for (var y = sy(57); y < sy(66); y++)
        {
            float strength = 1f - Mathf.Abs(y - sy(61.5f)) / (float)size(4.5f);
            for (var x = 0; x < p.W; x++)
                if (strength > 0 && Pic.Dither(x, y, strength * (.7f + .3f * Mathf.Sin(x * .05f))))
                    if (p.Get(x, y) is { } ex) p.Put(x, y, SignatureArt.Mix(ex, Mist, .45f));
        }
        // Petals resting on the pond. Here x holds the row and y the column; squaring t bunches
        // them toward the far edge, and nearer ones are longer and get a dotted shaded underside.
        for (var k = 0; k < 46; k++)
        {
            var t = (float)r.NextDouble();
            var x = depthFar + size(2) + (int)(t * t * (landingTop - depthFar - size(3)));
            var y = r.Next(p.W); var length = 2 + (int)(t * size(10)) + r.Next(3);
            for (var i = 0; i < length; i++)
                if (SpeedFx.Hash(y + i, x) > .3f) p.Put(y + i, x, SpeedFx.Hash(i, x) > Leap ? PinkLit : Pink);
            if (t > .5f) for (var i = 1; i < length - 1; i += 2) p.Put(y + i + r.Next(2), x + 1, PinkShade);
        }

        // Below the waterline: the underwater gradient plus slanted light bands, size(9) wide
        // every size(46), that thin with depth through the dither.
        p.Gradient(landingTop + 1, p.H, Under);
        for (var y = landingTop + 1; y < p.H; y++)
            for (var x = 0; x < p.W; x++)
                if (Mathf.PosMod(x - (y - landingTop) * .5f, size(46)) < size(9) && Pic.Dither(x, y, .4f - (y - landingTop) / (float)(p.H - landingTop) * .3f))
                    p.Put(x, y, SignatureArt.Mix(p.Get(x, y) ?? Under[1], CeilLit, .14f));
        // Ten wavy weed stalks rising from the bottom edge, blended toward the water colour.
        for (var shaft = 0; shaft < 10; shaft++)
        {
            var x = sx(96 + shaft * 8 + r.Next(6));
            var end = p.H - size(10 + r.Next(18));
            for (var y = p.H; y > end; y--)
                p.Put(x + (int)(Mathf.Sin(y * .15f + shaft) * size(1.5f)), y, SignatureArt.Mix(shaft % 2 == 0 ? Weed : WeedDark, Under[3], .35f));
        }

        // Overhanging bough from off the top-left corner, drawn in three segments that thin from
        // size(3) to size(1).
        var bough = new[] { new Vector2(sx(-14), sy(-6)), new Vector2(sx(20), sy(6)), new Vector2(sx(52), sy(14)), new Vector2(sx(78), sy(24)) };
        for (var seg = 1; seg < bough.Length; seg++) p.Line(bough[seg - 1], bough[seg], Bark, size(4 - seg));
        // Eleven hanging twigs with blossom clusters; the spread narrows from 2 to 1 to 0 toward
        // the tip and the hashed skip rate rises, so clusters thin out.
        for (var twig = 0; twig < 11; twig++)
        {
            var tx = sx(30 + twig * 5 + r.Next(4)); var ty = sy(9 + twig * 1.4f);
            var length = size(16 + r.Next(24));
            for (var y = ty; y < ty + length; y++)
            {
                var k = (y - ty) / (float)length;
                var x = tx + (int)Mathf.Round(Mathf.Sin((y - ty) * .06f + twig) * size(1.2f));
                p.Put(x, y, Bark);
                var spread = k < Leap ? 2 : k < .9f ? 1 : 0;
                for (var d = -spread; d <= spread; d++)
                {
                    var sz = SpeedFx.Hash(twig * 31 + y, d + 33);
                    if (sz < .25f + k * .4f) continue;
                    p.Put(x + d, y, d == -spread ? PinkLit : sz > .8f ? PinkShade : Pink);
                }
            }
        }
        // Blossom clumps scattered at random fractions along the bough via BoughAt.
        for (var blossom = 0; blossom < 34; blossom++)
        {
            var k = (float)r.NextDouble();
            var c = BoughAt(bough, k) + new Vector2(r.Next(size(16)) - size(8), r.Next(size(12)) - size(7));
            int hx = size(4 + r.Next(4)), hy = size(3 + r.Next(3));
            p.Oval(c.X + 1, c.Y + 1, hx, hy, PinkShade);
            p.Oval(c.X, c.Y, hx - 1, hy - 1, Pink);
            p.Oval(c.X - size(1.5f), c.Y - size(1.5f), hx * .45f, hy * .45f, PinkLit);
            for (var d = 0; d < 4; d++) p.Put((int)c.X + r.Next(hx * 2) - hx, (int)c.Y + r.Next(hy * 2) - hy, d % 2 == 0 ? SignatureArt.Rgb(255, 246, 250) : PinkShade);
        }

        // Near landing wall from the left edge to LandEdge: a lit coping from LandTop to
        // LandTop+4, then coursed stone.
        int wallL = sx(LandEdge), landY = sy(LandTop), wall2 = sy(LandTop + 4);
        for (var y = landY; y < p.H; y++)
        {
            var step = 0;
            // Below the coping the face runs size(1) further right, giving the coping a lip.
            while (step < wallL + (y < wall2 ? 0 : size(1)))
            {
                var belowLanding = y > landingTop;
                var row = y < wall2 ? 0 : (y - wall2) / size(5) + 1;
                // Each course is offset by size(7) in a size(15) repeat so joints stagger like
                // brickwork.
                var ox = (step + row * size(7)) % size(15);
                var pixel = y < wall2
                    ? (y == landY ? StoneLit : SignatureArt.Mix(StoneLit, Stone, .4f))
                    : (y - wall2) % size(5) == 0 || ox == 0 ? Joint
                    : row % 2 == 0 ? Stone : SignatureArt.Mix(Stone, StoneShade, .5f);
                if (y < wall2 && step % size(15) == 0) pixel = SignatureArt.Mix(Stone, Joint, .5f);
                // The rightmost face column is shaded as the wall's edge.
                if (step >= wallL - 1 && y >= wall2) pixel = StoneShade;
                // A weed stain just above the waterline.
                if (y >= wall2 && y < landingTop && y > landingTop - size(3)) pixel = SignatureArt.Mix(pixel, Weed, .5f);
                if (belowLanding)
                {
                    // Under water, stone is mixed with weed, then toward one of the first four
                    // Under colours by depth; deep runs 0 to 1, so the index stays in 0..3.
                    var deep = Mathf.Min(1f, (float)(y - landingTop) / (p.H - landingTop));
                    pixel = SignatureArt.Mix(SignatureArt.Mix(pixel, Weed, SpeedFx.Hash(step / size(3), y / size(2)) > Leap ? .6f : .25f),
                        Under[(int)(deep * 3.99f)], .45f + .35f * deep);
                }
                p.Put(step, y, pixel);
                step++;
            }
        }

        _close1 = p.Texture();
    }

    /// <summary>
    /// Point at fraction k along the polyline, each segment taking an equal share. Example with
    /// four points: k=0.5 gives f=1.5, halfway between points 1 and 2; k=1 gives the last point
    /// because i is capped.
    /// </summary>
    private static Vector2 BoughAt(Vector2[] bough, float k)
    {
        var f = k * (bough.Length - 1); var i = Math.Min(bough.Length - 2, (int)f);
        return bough[i].Lerp(bough[i + 1], f - i);
    }

    /// <summary>
    /// Hipped roof: eaves x0..x1 on row y1 with both ends flared up by flare, ridge r0..r1 on row
    /// y0; then a lit ridge line, a dark eave line and dotted tile highlights. Colours pass through
    /// the caller's tone.
    /// </summary>
    private static void Roof(Pic p, int x0, int x1, int r0, int r1, int y0, int y1, int flare, Func<Color, Color> tone)
    {
        p.Polygon([new(x0, y1 - flare), new(x0 + flare * 2, y1), new(x1 - flare * 2, y1), new(x1, y1 - flare), new(r1, y0), new(r0, y0)], tone(Tile));
        for (var x = r0; x < r1; x++) p.Put(x, y0, tone(TileLit));
        for (var x = x0 + flare * 2; x < x1 - flare * 2; x++) p.Put(x, y1 - 1, tone(SignatureArt.Mix(Tile, Timber, .5f)));
        for (var x = x0 + flare; x < x1 - flare; x += 2) p.Put(x, y1 - flare - 1, tone(TileLit));
    }

    /// <summary>
    /// Bakes the stage's static layers: a water backdrop the size of the stage and two Period-wide
    /// strips, wall and bed, that PaintStage scrolls; then seeds the weed and floating-petal
    /// tables. Reads _o2, _width2 and _height2, so Bake must set them first.
    /// </summary>
    private void BakeUnder()
    {
        var o = _o2;
        // Maps depth below the surface to one of five Under colours, clamped so rows above the
        // surface get Under[0]. Example: with 100 rows from surface to bottom, a row 50 down gives
        // 50*4/100 = 2.
        Color murk(int y) => Under[Math.Clamp((y - o.Y - Surface) * 4 / (_height2 - o.Y - Surface), 0, 4)];

        var water = new Pic(_width2, _height2);
        // A light ceiling gradient above the surface, the dark underwater one below it.
        water.Gradient(0, o.Y + Surface, [CeilLit, Ceil, Ceil]);
        water.Gradient(o.Y + Surface, _height2, Under);
        _water2 = water.Texture();

        var wall = new Pic(Period, _height2);
        var r = new Random(85);
        var shelf = 0;
        // Stone courses from just under the surface down to the bed, 11 to 13 rows apart. In this
        // loop y and xx are horizontal positions.
        for (var top = o.Y + Surface + 6; top < o.Y + Bed; top += 11 + r.Next(3))
        {
            var y = -r.Next(20);
            while (y < Period)
            {
                var w = 16 + r.Next(20); var h = 10 + r.Next(2);
                // Deeper courses blend further toward murk: 0.6 plus depth/150, capped at 0.93.
                var dark = Mathf.Clamp(Leap + (top - o.Y - Surface) / 150f, 0, .93f);
                var fill = r.Next(3) switch { 0 => StoneLit, 1 => Stone, _ => StoneShade };
                for (var yy = top; yy < top + h; yy++)
                    for (var xx = y; xx < y + w; xx++)
                    {
                        if ((yy == top || yy == top + h - 1) && (xx == y || xx == y + w - 1)) continue;
                        var s = yy == top + h - 1 || xx == y + w - 1 ? Joint : yy == top ? StoneLit : fill;
                        // The top three rows of a course get hashed weed growth; the shelf index
                        // varies the pattern per course.
                        if (yy < top + 3 && SpeedFx.Hash(xx / 3, yy + shelf * 7) > .45f) s = Weed;
                        // PosMod wraps stones that start left of 0 or run past Period onto the
                        // other side, so the strip tiles seamlessly.
                        wall.Put(Mathf.PosMod(xx, Period), yy, SignatureArt.Mix(s, murk(yy), dark));
                    }
                y += w;
            }
            shelf++;
        }
        _wall2 = wall.Texture();

        // The bed strip begins 8 rows above Bed, so its ridge (3 to 13 rows down) straddles the
        // bed line.
        var bedTop = o.Y + Bed - 8;
        var bed = new Pic(Period, _height2 - bedTop);
        for (var x = 0; x < Period; x++)
        {
            // Three and eleven whole cycles per Period keep the ridge continuous where tiles meet;
            // the ridge stays 8±5 rows down.
            var ridge = 8 + (int)Mathf.Round(3f * Mathf.Sin(x * Mathf.Tau / Period * 3) + 2f * Mathf.Sin(x * Mathf.Tau / Period * 11));
            for (var y = ridge; y < bed.H; y++)
            {
                var paint = y == ridge ? SiltLit : y < ridge + 3 ? Silt : Pic.Dither(x, y, (y - ridge) / 20f) ? SiltDark : Silt;
                bed.Put(x, y, paint);
            }
        }
        // Drop (40) pebbles, each a shaded oval with one lit pixel at its top left.
        for (var p = 0; p < Drop; p++)
        {
            var x = r.Next(Period); var y = 14 + r.Next(Math.Max(1, bed.H - 14));
            bed.Oval(x, y, 1 + r.Next(3), 1 + r.Next(2), SignatureArt.Mix(StoneShade, Under[3], .4f));
            bed.Put(x - 1, y - 1, SignatureArt.Mix(Stone, Under[2], .3f));
        }
        _bed2 = bed.Texture();

        // A separate seed keeps weed and petal placement independent of the stone layout.
        var places = new Random(86);
        _weeds2 = new (float, float, float)[34];
        for (var w = 0; w < _weeds2.Length; w++) _weeds2[w] = (places.Next(Period), 10 + places.Next(34), (float)places.NextDouble() * Mathf.Tau);
        _floating2 = new (float, int)[Drop];
        for (var p = 0; p < _floating2.Length; p++) _floating2[p] = (places.Next(Period), 1 + places.Next(3));
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(16, FarFoot, 110);

    /// <summary>
    /// Sound and cry schedule, sorted by time. Fills picks the branch sounds, and the cut or feint
    /// cue lines up with the middle strand's cut time or the first fish's reach time from Load, so
    /// Load must run first.
    /// </summary>
    public override CutawayCue[] Cues
    {
        get
        {
            var cues = new List<CutawayCue> { CutawayCue.Sound(0f, "DUN_Mist", .25f), CutawayCue.Cry(.1f, .8f) };
            cues.Add(_look.Fills ? CutawayCue.Sound(Puff, "DUN_Harden", Leap) : CutawayCue.Sound(Puff, "DUN_Mist", .7f));
            cues.Add(CutawayCue.Sound(Spin, "DUN_Gyro_Ball", .5f));
            cues.Add(CutawayCue.Sound(.81f, "DUN_Dive", .9f));
            cues.Add(CutawayCue.Sound(1.07f, "DUN_Surf", .35f));
            cues.Add(CutawayCue.Sound(_look.Jet - .04f, "DUN_Aqua_Tail", .9f));
            cues.Add(CutawayCue.Sound(_look.Jet + .02f, "DUN_Speed_Up", .45f));
            cues.Add(CutawayCue.Sound(1.79f, "DUN_Stat_Up", .5f));
            cues.Add(_look.Fills ? CutawayCue.Sound(_curtain[_curtain.Length / 2].Cut - .03f, "DUN_Cut", .7f) : CutawayCue.Sound(_shoal[0].Home - .02f, "DUN_Feint", .5f));
            cues.Add(CutawayCue.Sound(_breakAt - .04f, "DUN_Waterfall", .85f));
            cues.Sort((a, b) => a.At.CompareTo(b.At)); return cues.ToArray();
        }
    }

    private int Frame(float t) => SignatureArt.Step(t, _look.Fps);

    public override void Bake(Vector2I cells)
    {
        // Order matters: _v1 and _c0 must be set before BakeClose, and _o2 and the stage size
        // before BakeUnder.
        _v1 = CloseCells(cells);
        // Centres the 160×90 frame; for example Buizel on a 200-pixel-wide canvas gets (200 - 160)
        // / 2 = 20.
        _c0 = new(Mathf.Floor((_v1.X + 2 - Close(160)) / 2f), Mathf.Floor((_v1.Y + 2 - Close(90)) / 2f));
        BakeClose();

        var r = new Random(83);
        // Petal x spans the whole canvas in design units (negative left of the frame) plus Drop
        // columns to the right, since petals drift left; y spans -10..91.
        _petals1 = new (Vector2, float, float)[44];
        var cols1 = (_v1.X + 2) * _look.Texel / 8f;
        for (var p = 0; p < _petals1.Length; p++)
            _petals1[p] = (new Vector2(r.Next((int)cols1 + Drop) - _c0.X * _look.Texel / 8f, r.Next(102) - 10),
                7 + r.Next(8), (float)r.NextDouble() * Mathf.Tau);

        _o2 = CutawayScene.LayoutAt(cells);
        // The stage canvas has a 4-pixel margin.
        _width2 = cells.X + 4; _height2 = cells.Y + 4;
        BakeUnder();
    }

    /// <summary>
    /// Vertical shake for 0.08 s after the racer hits the water, on every other 1/30 s step.
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        var hit = t - Enter;
        return hit > 0 && hit < .08f && SignatureArt.Step(t, 30) % 2 == 0 ? new(0, CutawayScene.Jolt(1)) : Vector2I.Zero;
    }

    /// <summary>
    /// Camera drop in pixels: the easing argument runs from 0 at t=.64 to 1 at t=.96, scaled to
    /// Close(40), following the racer into the water.
    /// </summary>
    private float Down(float t) => Mathf.Round(Close(40) * SignatureArt.EaseBoth((t - Leap - .04f) / .32f));

    /// <summary>
    /// Draws the close view over the baked texture, all raised by the camera drop: falling petals,
    /// waterline foam, the racer's crouch, arc and dive, the tail glow, the sac effect, the entry
    /// splash and its bubbles.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        var cx = _v1.X + 2; var pen = CutawayScene.Pen(c);
        var drop = Down(t); var lift = new Vector2(0, -drop);

        c.DrawTexture(_close1, lift);
        var landingNear = Close(0, Line1).Y - drop;
        for (var p = 0; p < _petals1.Length; p++)
        {
            var (birth, rate, phase) = _petals1[p];
            // Petals fall at their own rate and wrap over rows -10..91; any at or below the
            // waterline are hidden.
            var y = Mathf.PosMod(birth.Y + t * rate + 10, 102) - 10;
            var at = (Close(birth.X + Mathf.Sin(t * 2.4f + phase) * 3 - t * 5, y) + lift).Floor();
            if (at.Y >= landingNear - 1) continue;
            pen.Dot(at, p % 3 == 0 ? PinkLit : Pink);
            if (p % 4 == 0 && SignatureArt.Step(t + phase, 6) % 2 == 0) pen.Dot(at + new Vector2(1, 0), PinkShade);
        }
        for (var x = 0; x < cx; x++)
        {
            // Waterline foam, lifted one pixel wherever a moving sine passes 0.55.
            var y = (int)landingNear + (Mathf.Sin(x * .21f + t * 5) > .55f ? -1 : 0);
            pen.Dot(new(x, y), Foam); pen.Dot(new(x, y + 1), SignatureArt.Rgb(150, 210, 196));
        }

        var frameFlip = Frame(t);
        var layout = Sprite.Bounds(0);
        // The racer stands at design (40,82); bodyCenter places the first frame's bounds so their
        // bottom centre sits there.
        var spawn = Close(40, 82) + lift;
        var bodyCenter = new Vector2(Mathf.Floor(spawn.X - layout.GetCenter().X), Mathf.Floor(spawn.Y - layout.End.Y));
        var centre = bodyCenter + layout.GetCenter();
        var turn = 0f;
        // Rotates a point about the body centre by the current turn.
        Vector2 Turned(Vector2 p) => centre + (p - centre).Rotated(turn);

        var racer = Close(RacerX, Line1) + lift;
        var leaving = false;
        // Leap progress: 0 at Leap, 1 at Enter.
        var depart = (t - Leap) / (Enter - Leap);
        // One-pixel crouch in the 0.08 s before the leap.
        if (t > Leap - .08f && t < Leap) centre.Y += 1;
        if (depart >= 0 && depart < 1)
        {
            // Straight path to the entry point plus a parabola 4d(1-d) that peaks Close(30) up at
            // d=0.5, while the turn eases to 2.5 radians.
            centre = centre.Lerp(racer, depart) + new Vector2(0, -Close(30) * 4 * depart * (1 - depart));
            turn = 2.5f * depart * depart * (3 - 2 * depart);
        }
        else if (depart >= 1)
        {
            var hit = t - Enter;
            // After entry the racer carries on along the 2.5-radian heading, down and to the right
            // at about (0.60, 0.80), for Close(70) over 0.35 s, turning on to 2.9 radians and
            // tinted wet.
            var track = new Vector2(Mathf.Sin(2.5f), -Mathf.Cos(2.5f));
            centre = racer + track * Close(70) * SignatureArt.EaseOut(hit / .35f);
            turn = 2.5f + .4f * SignatureArt.EaseOut(hit / .3f); leaving = true;
        }

        var origin = (centre - layout.GetCenter()).Floor();
        Color tint = leaving ? Wet : Colors.White;

        // Ground shadow only while standing.
        if (depart < 0)
            pen.Oval(spawn + new Vector2(0, 1), new(layout.Size.X * .36f, 2), new Color(SignatureArt.Rgb(110, 100, 100), .5f));

        // Tail glow from Spin onward: grows over 0.12 s to 7 or 9 pixels, with two spinning rays
        // and four orbiting dots.
        if (t > Spin && !leaving)
        {
            var at = Turned(origin + _look.Tail);
            var k = Mathf.Min(1, (t - Spin) / .12f);
            var blaze = (_look.Fills ? 7f : 9f) * k;
            pen.Oval(at, new(blaze, blaze * .75f), new Color(SignatureArt.Rgb(250, 244, 220), .35f));
            for (var ray = 0; ray < 2; ray++)
            {
                var d = t * 40 + ray * Mathf.Pi;
                pen.Line(at, at + new Vector2(Mathf.Cos(d) * blaze, Mathf.Sin(d) * blaze * .75f), new Color(SignatureArt.Rgb(255, 250, 236), .8f));
            }
            for (var dot = 0; dot < 4; dot++)
            {
                var a = dot * 1.7f + SignatureArt.Step(t, 20) * .9f;
                var rad = blaze + 2 + Mathf.PosMod(t * 30 + dot * 3, 6);
                pen.Dot(at + new Vector2(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad * .75f), SignatureArt.Rgb(206, 240, 250));
            }
        }

        Sprite.DrawTurned(c, frameFlip, origin, tint, turn, centre, false);

        // Sac effect from Puff to 0.52 s, only for frames where a sac box was found.
        if (t > Puff && t < .52f && !leaving && _sacBox[Mathf.PosMod(frameFlip, Sprite.Count)] is { } box)
        {
            var age = t - Puff; var sz = box.Size; var sacCenter = origin + box.GetCenter();
            if (_look.Fills)
            {
                // Fills branch: two pulses 0.12 s apart, each a 0.08 s white flash of the sac and
                // a ring that widens 40 pixels per second and fades over Puff (0.2 s).
                for (var wave = 0; wave < 2; wave++)
                {
                    var a = age - wave * .12f;
                    if (a < 0 || a > Puff) continue;
                    if (a < .08f) _sac.Draw(c, frameFlip, origin, new Color(Colors.White, .7f * (1 - a / .08f)), true, 0, int.MaxValue, false);
                    pen.Ring(sacCenter, sz / 2 + new Vector2(2, 2) + Vector2.One * a * 40, new Color(SignatureArt.Rgb(255, 240, 170), 1 - a / Puff), 1, 0);
                }
            }
            else
            {
                // Other branch: a tint fading in on the sac and seven streaks fanned around
                // straight up, rising in an 18-pixel loop and stopping after 0.28 s.
                _sac.Draw(c, frameFlip, origin, new Color(SignatureArt.Rgb(90, FarFoot, 30), .35f * Mathf.Min(1, age / Puff)), false, 0, int.MaxValue, false);
                for (var s = 0; s < 7; s++)
                {
                    var angle = -Mathf.Pi / 2 + (s - 3) * .35f;
                    var rise = Mathf.PosMod(age * 70 + s * 5, 18);
                    if (age > .28f) continue;
                    var from = sacCenter + new Vector2(Mathf.Cos(angle) * sz.X * .4f, Mathf.Sin(angle) * sz.Y * .4f);
                    var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    pen.Line(from + along * rise, from + along * (rise + 3), new Color(SignatureArt.Rgb(240, 248, 252), .8f - rise / 30f));
                }
            }
        }

        // Entry splash starts 0.02 s before Enter: five Jet frames at 16 per second on the
        // waterline, plus two foam rings, the second delayed by CloseFrom, each lasting 0.3 s.
        var fire = t - Enter + .02f;
        if (fire >= 0)
        {
            var beam = SignatureArt.Step(fire, 16);
            if (beam < 5) Jet.Draw(c, beam, (racer with { Y = landingNear + 1 }).Floor(), 92, false, 0, 96, null);
            for (var wave = 0; wave < 2; wave++)
            {
                var age = fire - wave * CloseFrom;
                if (age > 0 && age < .3f) pen.Ring(new(racer.X, landingNear - 1), new(6 + age * 90, 1.5f + age * 10), new Color(Foam, 1 - age / .3f), 1, -1);
            }
        }
        // Sixteen bubbles released 0.014 s apart along the dive track, each rising 60 pixels per
        // second; any above 2 pixels below the waterline are skipped.
        if (leaving)
        {
            for (var k = 0; k < 16; k++)
            {
                var offered = Enter + k * .014f; var hit = t - offered;
                if (hit < 0) continue;
                var track = new Vector2(Mathf.Sin(2.5f), -Mathf.Cos(2.5f));
                var p = racer + track * Close(70) * SignatureArt.EaseOut((offered - Enter) / .35f)
                    + new Vector2(k * 7 % 9 - 4, k * 5 % 7 - 3) + new Vector2(Mathf.Sin(hit * 14 + k) * 1.5f, -hit * 60);
                if (p.Y < landingNear + 2) continue;
                if (k % 3 == 0) pen.Ring(p.Floor(), new(1.5f, 1.5f), new Color(Foam, .85f), 1, 0);
                else pen.Dot(p.Floor(), new Color(Foam, .8f));
            }
        }
    }

    /// <summary>
    /// Stage scroll distance at t: steady Speed from StageFrom, plus after the jet a term that
    /// starts gently and tends toward an extra 270 pixels per second. Example: 0.2 s after the jet
    /// it adds 270*0.04/0.4 = 27; 1 s after, 225.
    /// </summary>
    private float Along(float t)
    {
        var clock = Mathf.Max(0, t - _look.Jet);
        return Speed * (t - StageFrom) + 270f * clock * clock / (clock + Puff);
    }

    /// <summary>
    /// Racer's stage position relative to the layout origin, and lean in radians. Layers: cruise
    /// depth with a bob; a forward surge at the jet that settles back by 0.6 of Surge; a 0.35 s
    /// dive-in from 36 higher and 26 further left at a 2.4 lean; and from 2.65 s a climb of Depth +
    /// 70 over 0.45 s, the lean easing to 0.5 and x drifting 50 per second. The position is rounded
    /// to whole pixels.
    /// </summary>
    private (Vector2 At, float Lean) Pose(float t)
    {
        var x = 100f; var depth = _look.Depth;
        // CloseFrom here sets the lean wobble's amplitude.
        var tilt = 1.45f + CloseFrom * Mathf.Sin(t * 6);
        depth += _look.Fills ? 3 * Mathf.Sin(t * 4.5f) : 2 * Mathf.Sin(t * 3);
        var pump = t - _look.Jet;
        if (pump > 0) x += _look.Surge * (SignatureArt.EaseOut(pump / .30f) - Leap * SignatureArt.EaseBoth((pump - .25f) / .80f));
        var dive = (t - StageFrom) / .35f;
        if (dive < 1)
        {
            var e = SignatureArt.EaseOut(dive);
            (depth, tilt) = (Mathf.Lerp(depth - 36f, depth, e), Mathf.Lerp(2.4f, tilt, e)); x -= 26 * (1 - e);
        }
        var land = t - 2.65f;
        if (land > 0)
        {
            depth -= (_look.Depth + 70) * SignatureArt.EaseIn(land / .45f);
            tilt = Mathf.Lerp(tilt, 0.5f, SignatureArt.EaseOut(land / .25f)); x += 50 * land;
        }
        return (new Vector2(Mathf.Round(x), Mathf.Round(depth)), tilt);
    }

    /// <summary>
    /// World x: screen x plus scroll distance; Load compares it with strand and fish positions.
    /// </summary>
    private float WorldX(float t) => Along(t) + Pose(t).At.X;

    /// <summary>
    /// Horizontal shake of ±2 for 0.14 s after the jet, vertical ±1 for 0.10 s after the surface
    /// break; the jet wins where both apply.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        var hit = t - _look.Jet;
        var burst = t - _breakAt;
        if (hit >= 0 && hit < .14f) return new(CutawayScene.Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 2 : -2), 0);
        if (burst >= 0 && burst < .10f) return new(0, CutawayScene.Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 1 : -1));
        return Vector2I.Zero;
    }

    /// <summary>
    /// Name-card offset: starts at screen.X + 50 along x and eases to 0 over 0.3 s after CardFrom,
    /// bobs 5 pixels vertically, then rises by screen.Y over 0.22 s from ExitFrom.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        var away = t - CardFrom;
        var x = (screen.X + 50) * (1 - SignatureArt.EaseOut(away / .30f));
        var y = 5 * Mathf.Sin(away * 6) - screen.Y * SignatureArt.EaseIn((t - ExitFrom) / .22f);
        return new(CutawayScene.Snap(x), CutawayScene.Snap(y));
    }

    /// <summary>
    /// Stage frame, drawn back to front: water, wall strip at 0.35 parallax, light shafts, surface,
    /// bed at full scroll, weeds, then curtain or shoal; then bubbles, the jet trail or tail glow,
    /// the racer, the jet flare, the gush ring, foreground motes and the surface break.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = CutawayScene.Pen(c); var o = (Vector2)_o2;
        var along = Along(t);
        var pump = t - _look.Jet;
        c.DrawTexture(_water2, Vector2.Zero);
        Strip(c, _wall2, along * .35f, 0);
        Shafts(pen, t, along);
        Ceiling(pen, t, along);
        Strip(c, _bed2, along, o.Y + Bed - 8);
        Weeds(pen, t, along);
        if (_look.Fills) Curtain(pen, t, along); else Shoal(pen, t, along);

        var (at, tilt) = Pose(t);
        var origin = o + at;
        var id = Frame(t);
        var box = Sprite.Bounds(0);
        var body = (origin - box.GetCenter()).Floor();
        // Tail point rotated about the body centre by the lean, used for both the glow and the
        // flare.
        var glowAt = origin + (body + _look.Tail - origin).Rotated(tilt);

        Bubbles(pen, t, along);

        if (pump > 0 && t < _breakAt)
        {
            // Points opposite the lean heading; the water trail is drawn that far behind the body
            // and rotated a half turn from the lean.
            var heading = new Vector2(Mathf.Sin(tilt), -Mathf.Cos(tilt)) * -1;
            var port = origin + heading * (box.Size.Y * Spin);
            c.DrawSetTransform(port.Floor(), tilt - Mathf.Pi, Vector2.One);
            // The trail cycles Water frames 8 to 11 at 20 per second.
            Water.Draw(c, 8 + SignatureArt.Step(t, 20) % 4, Vector2.Zero, 92, false, 0, 96, new Color(Colors.White, _look.Fills ? .55f : .75f));
            c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
        else if (t < _breakAt)
        {
            var radius = _look.Fills ? 6f : 8f;
            pen.Oval(glowAt, new(radius, radius * .75f), new Color(SignatureArt.Rgb(230, 250, 244), .3f));
            for (var ray = 0; ray < 2; ray++)
            {
                var d = t * 40 + ray * Mathf.Pi;
                pen.Line(glowAt, glowAt + new Vector2(Mathf.Cos(d) * radius, Mathf.Sin(d) * radius * .75f), new Color(Foam, .7f));
            }
        }

        Sprite.DrawTurned(c, id, body, Wet, tilt, origin, false);
        // Jet flare frames 5..9 from 0.04 s before the jet, held on the last frame until 0.30 s.
        if (pump > -.04f && pump < .30f)
            Jet.Draw(c, 5 + Math.Clamp(SignatureArt.Step(pump + .04f, 18), 0, 4), glowAt.Floor(), 48, false, 0, 96, Colors.White);
        if (pump > -.04f && pump < Leap && t < _breakAt)
        {
            // The ellipse swaps the box's width and height because the racer lies close to
            // sideways at its cruising lean.
            var gush = new Vector2(box.Size.Y * .5f + 5f, box.Size.X * .5f + 3);
            // Holds 0.75 until 0.45 s, then fades to 0 at 0.6 s.
            var fade = pump < .45f ? .75f : .75f * (Leap - pump) / .15f;
            pen.Ring(origin, gush, new Color(SignatureArt.Rgb(170, 232, 250), fade), 1, 0);
            pen.Ring(origin, gush - new Vector2(2, 2), new Color(Foam, fade * .4f), 1, 0);
            for (var drop = 0; drop < 6; drop++)
            {
                var a = drop * Mathf.Tau / 6 + t * 9;
                pen.Dot((origin + new Vector2(Mathf.Cos(a) * gush.X, Mathf.Sin(a) * gush.Y)).Floor(), new Color(Foam, fade));
            }
            // A 0.05 s white flash of the sprite as the jet fires.
            if (pump >= 0 && pump < .05f) Sprite.Draw(c, id, body, new Color(Colors.White, CutawayScene.Bright(.4f)), true, 0, int.MaxValue, false);
        }

        Motes(pen, t, along);
        Break(pen, c, t);
    }

    /// <summary>
    /// Tiles a texture across the stage starting at -(scroll mod width), so strips scroll
    /// seamlessly. Example: scroll 500 on a 480-wide strip starts at -20.
    /// </summary>
    private void Strip(CanvasItem c, Texture2D tex, float scroll, float y)
    {
        for (var x = -Mathf.PosMod(Mathf.Round(scroll), tex.GetWidth()); x < _width2; x += tex.GetWidth())
            c.DrawTexture(tex, new Vector2(x, y));
    }

    /// <summary>
    /// Six slanted translucent light shafts at half scroll, wrapping over the stage width plus 120
    /// so they enter and leave off screen; alpha flickers between 0.06 and 0.09.
    /// </summary>
    private void Shafts(PixelPen pen, float t, float along)
    {
        var o = _o2;
        for (var s = 0; s < 6; s++)
        {
            var x = Mathf.PosMod(s * 97 + 30 - along * .5f, _width2 + 120) - 60;
            var width = 10 + s * 3 % 9;
            var a = .06f + .03f * (SignatureArt.Step(t + s * .37f, 5) % 2);
            var top = o.Y + Surface; var bottom = o.Y + Bed;
            pen.Polygon([new(x, top), new(x + width, top), new(x + width + 70, bottom), new(x + 40, bottom)], new Color(CeilLit, a));
        }
    }

    /// <summary>
    /// Surface line with a moving one-pixel ripple, 26 highlight streaks above it, and floating
    /// petals at 0.9 scroll. After the break, petals within 60 pixels of the break x are pushed
    /// away from it by up to 34 pixels, falling off linearly; a petal 30 pixels away moves 17.
    /// </summary>
    private void Ceiling(PixelPen pen, float t, float along)
    {
        var o = _o2; var top = o.Y + Surface; var after = t - _breakAt;
        for (var x = 0; x < _width2; x++)
        {
            var y = top + (Mathf.Sin((x + along * .9f) * .17f + t * 4) > .5f ? -1 : 0);
            pen.Dot(new Vector2(x, y), Foam); pen.Dot(new Vector2(x, y + 1), SignatureArt.Rgb(118, 192, 174));
        }
        for (var p = 0; p < 26; p++)
        {
            var x = Mathf.PosMod(p * 53 - along * .9f + Mathf.Sin(t * 3 + p) * 3, _width2 + 20) - 10;
            var y = 2 + p * 7 % Math.Max(1, top - 4);
            pen.Row((int)x, (int)y, 3 + p % 4, CeilLit);
        }
        foreach (var (birth, length) in _floating2)
        {
            var pass = Mathf.PosMod(birth - along * .9f, 480);
            for (var x0 = pass; x0 < _width2; x0 += 480)
            {
                var x = x0;
                if (after > 0) x += Mathf.Sign(x - (o.X + _breakX)) * 34 * SignatureArt.EaseOut(after / .40f) * Mathf.Max(0, 1 - Mathf.Abs(x - (o.X + _breakX)) / 60);
                pen.Row((int)x, top - 1 + (int)(Mathf.Sin(t * 3 + birth) * .9f), length + 1, PetalUnder);
                if (length > 1) pen.Dot(new Vector2((int)x + 1, top - 2), PetalUnder);
            }
        }
    }

    /// <summary>
    /// Weeds scroll with the bed and repeat every 480 pixels.
    /// </summary>
    private void Weeds(PixelPen pen, float t, float along)
    {
        var o = _o2; var bedLine = o.Y + Bed - 2;
        foreach (var (birth, height, phase) in _weeds2)
        {
            var pass = Mathf.PosMod(birth - along, 480);
            for (var x0 = pass; x0 < _width2 + 10; x0 += 480)
                Strand(pen, new(x0 - 10, bedLine), height, phase, t, 0, height, Weed, WeedLit);
        }
    }

    /// <summary>
    /// Draws one swaying strand from its root in 2-unit steps between from and to. Sway grows with
    /// the height fraction, so the root stays put and the tip swings up to 4 pixels. shift offsets
    /// every point, used for a cut piece drifting away; broad adds a second line one pixel right
    /// with alternating lit bands.
    /// </summary>
    private static void Strand(PixelPen pen, Vector2 root, float height, float phase, float t,
                               float from, float to, Color color, Color lit, Vector2 shift = default, bool broad = false)
    {
        Vector2? prev = null;
        for (var y = from; y <= to; y += 2)
        {
            var k = y / height;
            var sway = new Vector2(Mathf.Sin(t * 2.2f + phase + k * 2.5f) * 4 * k, -y);
            var at = root + shift + sway;
            if (prev is { } p0) { pen.Line(p0.Floor(), at.Floor(), color); if (broad) pen.Line(p0.Floor() + new Vector2(1, 0), at.Floor() + new Vector2(1, 0), (int)y % 8 < 4 ? lit : color); }
            if ((int)y % 6 == 0) pen.Dot(at.Floor() + new Vector2(broad ? 2 : 1, broad && (int)y % 12 == 0 ? 1 : 0), lit);
            prev = at;
        }
    }

    private void Curtain(PixelPen pen, float t, float along)
    {
        var o = _o2; var bed = o.Y + Bed - 1;
        for (var i = 0; i < _curtain.Length; i++)
        {
            var (at, height, cut, rootY) = _curtain[i];
            var x = o.X + at - along;
            // root is the strand length from bed to tip; cutY the length up to the racer's depth
            // at the cut.
            var root = bed - (o.Y + height); var cutY = bed - (o.Y + rootY);
            if (x < -20 || x > _width2 + 20) continue;
            var color = i % 2 == 0 ? Weed : WeedDark;
            // Whole until its cut time; after it, the stump stays and the piece above cutY+3
            // drifts back and up, with three sparks for 0.9 s.
            if (t < cut) Strand(pen, new(x, bed), root, i, t, 0, root, color, WeedLit, broad: true);
            else
            {
                var fall = t - cut;
                Strand(pen, new(x, bed), root, i, t, 0, cutY, color, WeedLit, broad: true);
                var spill = new Vector2(-30 * SignatureArt.EaseOut(fall / .5f) - 6 * fall, -14 * fall);
                Strand(pen, new(x, bed), root, i, t, cutY + 3, root, color, WeedLit, spill, true);
                for (var spark = 0; spark < 3; spark++)
                {
                    var a = spark * 2.1f + i;
                    var sp = new Vector2(x, bed - cutY) + new Vector2(Mathf.Cos(a) * 20 - 16, Mathf.Sin(a) * 12) * SignatureArt.EaseOut(fall / .4f) + new Vector2(0, -6 * fall);
                    if (fall < .9f) pen.Dot(sp.Floor(), WeedLit);
                }
            }
        }
    }

    /// <summary>
    /// Fish drift left 14 pixels per second with a bob. Once the racer reaches one, it darts back
    /// 50 pixels over 0.6 s plus 10 per second and out above or below by 34 plus its start offset,
    /// and disappears after 1.1 s.
    /// </summary>
    private void Shoal(PixelPen pen, float t, float along)
    {
        var o = _o2; var elapsed = t - StageFrom;
        for (var i = 0; i < _shoal.Length; i++)
        {
            var (start, home) = _shoal[i];
            var at = new Vector2(o.X + _shoalX + start.X - 14 * elapsed - along, o.Y + _look.Depth - 6 + start.Y + Mathf.Sin(t * 3 + start.X * .05f) * 2);
            var faced = true; var since = t - home;
            if (since > 0)
            {
                var side = start.Y >= 0 ? 1 : -1;
                at += new Vector2(-50 * SignatureArt.EaseOut(since / Leap) - 10 * since, side * (34 + Mathf.Abs(start.Y)) * SignatureArt.EaseOut(since / .5f));
                // Odd-indexed fish face right for the first 0.12 s after being reached.
                faced = since > .12f || i % 2 == 0;
                if (since > 1.1f) continue;
            }
            if (at.X < -8 || at.X > _width2 + 8) continue;
            var p = at.Floor();
            // dir -1 faces left; the nose highlight, eye and tail pixels are mirrored by it.
            var dir = faced ? -1 : 1;
            pen.Row((int)p.X - 2, (int)p.Y, 5, Fish);
            pen.Row((int)p.X - 1, (int)p.Y - 1, 3, FishBack);
            pen.Row((int)p.X - 1, (int)p.Y + 1, 3, SignatureArt.Mix(Fish, FishBack, .3f));
            pen.Dot(p + new Vector2(2 * dir, 0), SignatureArt.Mix(Fish, Colors.White, .5f));
            pen.Dot(p + new Vector2(dir, -1), SignatureArt.Rgb(30, 40, 50));
            pen.Dot(p + new Vector2(-3 * dir, -1), FishBack); pen.Dot(p + new Vector2(-3 * dir, 1), FishBack);
            pen.Dot(p + new Vector2(-4 * dir, -2), FishBack); pen.Dot(p + new Vector2(-4 * dir, 2), FishBack);
            if (since > 0 && since < .15f) pen.Dot(p + new Vector2(dir, 0), Foam);
        }
    }

    /// <summary>
    /// Up to 90 bubbles, one every 0.026 s from StageFrom until the break, each living 1.1 s;
    /// before the jet only every other one is drawn. Each starts behind the racer's pose at its
    /// release time and is held in world space, so scrolling leaves it behind, rising 20 to 36
    /// pixels per second.
    /// </summary>
    private void Bubbles(PixelPen pen, float t, float along)
    {
        var o = _o2;
        var box = Sprite.Bounds(0);
        for (var k = 0; k < 90; k++)
        {
            var fired = StageFrom + k * .026f; var age = t - fired;
            if (age < 0 || age > 1.1f || fired > _breakAt) continue;
            if (fired <= _look.Jet && k % 2 == 1) continue;
            var (spot, pose) = Pose(fired);
            var tail = new Vector2(Mathf.Sin(pose), -Mathf.Cos(pose)) * -(box.Size.Y * Spin);
            var wx = Along(fired) + spot.X + tail.X + k * 7 % 9 - 4;
            var p = new Vector2(o.X + wx - along + Mathf.Sin(age * 12 + k) * 1.5f, o.Y + spot.Y + tail.Y + k * 5 % 9 - 4 - age * (20 + k % 5 * 4));
            // Bubbles are hidden within 2 pixels of the surface.
            if (p.Y < o.Y + Surface + 2) continue;
            if (k % 4 == 0) pen.Ring(p.Floor(), new(1.5f, 1.5f), new Color(Foam, .8f), 1, 0);
            else pen.Dot(p.Floor(), new Color(Foam, .75f));
        }
    }

    /// <summary>
    /// Thirty foreground specks at 1.3 scroll; for 0.8 s after the jet they stretch into streaks up
    /// to 6.4 pixels long, drawn as lines while longer than 1 pixel.
    /// </summary>
    private void Motes(PixelPen pen, float t, float along)
    {
        var o = _o2;
        var burst = t - _look.Jet;
        var stir = burst > 0 && burst < .8f ? (.8f - burst) * 8 : 0;
        var mote = new Color(SignatureArt.Rgb(176, 220, 204), .55f);
        for (var k = 0; k < 30; k++)
        {
            var x = Mathf.PosMod(k * 61 - along * 1.3f + t * 3, _width2 + 30) - 15;
            var y = o.Y + Surface + 6 + k * 37 % 138;
            if (stir > 1) pen.Line(new(x, y), new(x + stir, y), mote);
            else pen.Dot(new Vector2(x, y).Floor(), mote);
        }
    }

    /// <summary>
    /// Surface break at _breakX: a foam oval and a wider ring grow and fade over 0.4 s, and twenty
    /// droplets started 0.012 s apart rise at 70 per second from 24..43 pixels below, hidden within
    /// 2 pixels of the surface.
    /// </summary>
    private void Break(PixelPen pen, CanvasItem c, float t)
    {
        var age = t - _breakAt;
        if (age < -.06f) return;
        var o = _o2; var home = new Vector2(o.X + _breakX, o.Y + Surface);
        if (age > 0 && age < .4f)
        {
            pen.Oval(home, new(4 + age * 80, 2 + age * 6f), new Color(Foam, 1 - age / .4f));
            pen.Ring(home, new(6 + age * 120, 3 + age * 12), new Color(CeilLit, 1 - age / .4f), 1, 1);
        }
        for (var k = 0; k < 20; k++)
        {
            var a = age - k * .012f;
            if (a < 0 || a > .5f) continue;
            var p = home + new Vector2(k * 13 % 21 - 10 + Mathf.Sin(a * 20 + k) * 2, 24 + k * 7 % 20 - a * 70);
            if (p.Y < home.Y + 2) continue;
            if (k % 3 == 0) pen.Ring(p.Floor(), new(1.5f, 1.5f), Foam, 1, 0);
            else pen.Dot(p.Floor(), Foam);
        }
    }

    /// <summary>
    /// Screen flash: Bright(0.30) for 0.04 s at entry, Bright of 0.40 fading to 0 over 0.06 s at
    /// the jet, Bright(0.35) for 0.06 s at the break; the first matching window wins.
    /// </summary>
    public override float Flash(float t)
    {
        var touch = t - Enter;
        var pump = t - _look.Jet;
        var land = t - _breakAt;
        if (touch >= 0 && touch < .04f) return CutawayScene.Bright(.30f);
        if (pump >= 0 && pump < .06f) return CutawayScene.Bright(.40f * (1 - pump / .06f));
        if (land >= 0 && land < .06f) return CutawayScene.Bright(.35f);
        return 0f;
    }
}
