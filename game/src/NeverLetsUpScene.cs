/*
 * Plays a timed cutaway in two views: a close-up where the sprite rages while a rival pulls level
 * and two jabs land, then a stage on a ridge above a cloud bank where the sprite leaps, one rider
 * is flung off and a second is knocked back. Load picks the per-species Look and caches one eye
 * point per sprite frame. Bake must run before painting, since it builds every background texture,
 * sets the layout offsets and fills the crest table that CrestAt, Stance and PaintStage read. Both
 * paint methods depend only on time t measured against the float timing constants, while Cues,
 * CloseView, StageView, Flash and CardShift give sound, shake, flash and card slide on the same
 * timeline. The Thrashes flag switches jitter, twist, lunge, sparks and a second vein.
 */
using Godot;
using System;
using System.Collections.Generic;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Mankey's and Primeape's signature cutaway. A rival rider pulls level, the
/// brow-vein flares, two jabs land, and the leap sends the rider tumbling off
/// the ridge above the clouds.
/// </summary>
public sealed class NeverLetsUpScene : CutawayScene
{
    /// <summary>
    /// Texel is the close-up pixel scale read by Close and CloseTexel; Thrashes selects the
    /// restless variant in every timing and paint branch.
    /// </summary>
    private sealed record Look(int Texel, bool Thrashes);

    /// <summary>
    /// Keyed by Species; Load returns false for any species not listed here, so the scene declines
    /// to play instead of painting without a Look.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        // Mankey thrashes; Primeape holds still.
        ["mankey"]   = new Look(8, true),
        ["primeape"] = new Look(8, false),
    };

    private const float FullSeconds = 3.4f;
    /// <summary>
    /// Ends the close-up approach in Truck and starts the mirrored crouch in PaintClose; Stance
    /// also uses it as the length of the lunge.
    /// </summary>
    private const float Whirl = 0.3f;
    private const float Glare = 0.34f;      // the leer
    private const float Fury = 0.44f;       // the rage fires
    private const float Leap = 1.36f;       // the rider launches
    private const float Punch = 1.50f;      // the hit lands
    private const float Slip = 1.84f;       // rider off
    private const float Shove = 2.00f;
    private const float Stare = 2.30f;      // look at the camera
    private const float Lunge = 2.5f;

    // the two jabs in the close-up
    private static readonly float[] Jabs = { 0.64f, 0.82f };

    /// <summary>
    /// Load refuses to play if either sheet's Sheet is null, so later Draw calls never meet a
    /// missing sheet.
    /// </summary>
    private static readonly MoveSheet LeerSheet  = new("PRAS-Leer");
    private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");

    /// <summary>
    /// Cloud surface height in stage coordinates, offset by _o2.Y when baked; it also places the
    /// sky gradient split and the sun.
    /// </summary>
    private const int CloudTop = 104;
    private const int Guard = 186;
    private const int Glint = 1;
    private const int Bang = 3;
    /// <summary>
    /// Frame index into StrikeSheet for the small impact spark.
    /// </summary>
    private const int Spark = 21;

    private Look _look;
    /// <summary>
    /// Close-up size in cells; the close textures are baked two pixels larger than this in each
    /// direction.
    /// </summary>
    private Vector2I _v1;
    private Vector2I _o2;
    /// <summary>
    /// Stage texture size, four pixels larger than the cell area.
    /// </summary>
    private int _width2;
    private int _height2;
    private ImageTexture _sky1;
    private ImageTexture _sea1;
    private ImageTexture _crest1;
    private ImageTexture _sky2;
    private ImageTexture _sea2;
    private ImageTexture _ridge2;
    /// <summary>
    /// One eye point per sprite frame, filled by Load; _crest is filled by Bake and read through
    /// CrestAt.
    /// </summary>
    private Vector2[] _eyes = Array.Empty<Vector2>();
    private float[] _crest = Array.Empty<float>();

    public override int CloseTexel => _look.Texel;

    public override Color NameEdge => SignatureArt.Rgb(130, 24, 20);

    // ------------------------------------------------------------------ card

    private static readonly Color[] Dawn = {
        SignatureArt.Rgb(40,  46,  104),
        SignatureArt.Rgb(74,  68,  132),
        SignatureArt.Rgb(150, 98,  146),
        SignatureArt.Rgb(232, 130, 112),
        SignatureArt.Rgb(252, 182, 112),
        SignatureArt.Rgb(255, 226, 160),   // rim at the bottom — the cloud picks it up
    };
    private static readonly Color Sun     = SignatureArt.Rgb(255, 244, 206);
    private static readonly Color SunRim  = SignatureArt.Rgb(255, 214, 130);

    private static readonly Color CloudLit  = SignatureArt.Rgb(255, 214, 178);
    private static readonly Color Cloud     = SignatureArt.Rgb(232, 168, 160);
    private static readonly Color CloudShade = SignatureArt.Rgb(162, 112, 146);
    private static readonly Color CloudDeep = SignatureArt.Rgb(102, 82, 132);
    private static readonly Color Peak      = SignatureArt.Rgb(70, 60, 108);
    private static readonly Color PeakLit   = SignatureArt.Rgb(212, 128, 116);
    private static readonly Color PeakSnow  = SignatureArt.Rgb(250, 206, 186);

    private static readonly Color Rock     = SignatureArt.Rgb(62, 50, 72);
    private static readonly Color RockLit  = SignatureArt.Rgb(196, 112, 92);
    private static readonly Color RockMid  = SignatureArt.Rgb(96, 70, 88);
    private static readonly Color RockDark = SignatureArt.Rgb(40, 32, 52);
    private static readonly Color Turf     = SignatureArt.Rgb(84, 92, 70);
    private static readonly Color TurfLit  = SignatureArt.Rgb(170, 150, 90);

    private static readonly Color Rival     = SignatureArt.Rgb(46, 36, 66);
    private static readonly Color RivalRim  = SignatureArt.Rgb(255, 196, 130);
    // The vein is the signature tell; it has to read at the sprite's actual size.
    private static readonly Color Rage     = SignatureArt.Rgb(232, 30, 24);
    private static readonly Color RageDeep = SignatureArt.Rgb(150, 14, 20);
    private static readonly Color RageHot  = SignatureArt.Rgb(255, 120, 60);
    private static readonly Color Vein     = SignatureArt.Rgb(236, 36, 36);
    private static readonly Color VeinEdge = SignatureArt.Rgb(110, 10, 14);
    private static readonly Color Sweat    = SignatureArt.Rgb(140, 200, 250);
    private static readonly Color SweatLit = SignatureArt.Rgb(232, 246, 255);
    private static readonly Color Gold     = SignatureArt.Rgb(255, 222, 110);
    private static readonly Color Ray = SignatureArt.Rgb(255, 210, 150);

    /// <summary>
    /// Converts a length given at texel 8 into this look's texel and rounds it: at texel 8
    /// Close(60) is 60, at texel 16 it would be 30.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

    /// <summary>
    /// Lazily cached result of Sprite.Edge per wrapped frame, so edge scans happen once per frame
    /// index.
    /// </summary>
    private readonly Dictionary<int, (Vector2I Pixel, Vector2 Outward)[]> _edges = new();
    private (Vector2I Pixel, Vector2 Outward)[] EdgeOf(int frame)
    {
        // Wraps the frame so unbounded step counters share entries: with 12 frames, 13 maps to 1
        // and -1 maps to 11.
        frame = Mathf.PosMod(frame, Sprite.Count);
        if (!_edges.TryGetValue(frame, out var e)) _edges[frame] = e = Sprite.Edge(frame);
        return e;
    }

    protected override bool Load()
    {
        // Both the species lookup and both sheets must be present, or nothing is set and the scene
        // is skipped.
        if (!Looks.TryGetValue(Species, out var look)
            || LeerSheet.Sheet == null || StrikeSheet.Sheet == null)
            return false;
        _look = look;

        var whites = new HashSet<uint> { 0x00FFFFFF };
        // Patches of the listed colour over the whole sheet, read back per frame as eyes[f].
        var eyes = Sprite.Patches(whites, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y));
        _eyes = new Vector2[Sprite.Count];
        for (int f = 0; f < Sprite.Count; f++)
        {
            var b = Sprite.Bounds(f);
            // Used when no patch qualifies: a point 62% across and 45% down the frame's bounds.
            var fallback = new Vector2(b.Position.X + b.Size.X * 0.62f, b.Position.Y + b.Size.Y * 0.45f);
            float rightmost = -1;
            // Keeps the rightmost patch whose width plus height is at least 3 and whose centre
            // lies in the top 70% of the body, storing its floored centre.
            foreach (var p in eyes[f])
                if (p.Size.X + p.Size.Y >= 3 && p.GetCenter().Y <= b.Position.Y + b.Size.Y * 0.70f
                    && p.GetCenter().X > rightmost)
                { rightmost = p.GetCenter().X; fallback = p.GetCenter().Floor(); }
            _eyes[f] = fallback;
        }
        return true;
    }

    /// <summary>
    /// Rebuilt on each read and reads _look, so it is only valid after Load succeeds; the cue at
    /// Lunge depends on Thrashes.
    /// </summary>
    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.03f, "DUN_Tailwind", 0.3f),     // the breeze bed
        CutawayCue.Sound(0.12f, "DUN_Tile_Step", 0.35f),
        CutawayCue.Sound(Whirl, "DUN_Feint", 0.45f),
        CutawayCue.Sound(0.32f, "DUN_Leer", 0.7f),         // the leer
        CutawayCue.Sound(0.43f, "DUN_Rage", 0.85f),        // the rage
        CutawayCue.Cry(Fury + 0.06f, 0.9f),                // the war-chant
        CutawayCue.Sound(Jabs[0], "DUN_Punch", 0.55f),     // the jabs — two now
        CutawayCue.Sound(Jabs[1], "DUN_Punch", 0.55f),
        CutawayCue.Sound(Leap, "DUN_Fly", 0.4f),
        CutawayCue.Sound(1.49f, "DUN_Close_Combat", 0.8f),
        CutawayCue.Sound(1.55f, "DUN_Bounced", 0.5f),      // thudded prone
        CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.55f),
        CutawayCue.Sound(1.99f, "DUN_Hit_Neutral", 0.75f),
        CutawayCue.Sound(2.04f, "DUN_Bounced", 0.4f),
        CutawayCue.Sound(Stare, "DUN_Mean_Look", 0.6f),
        _look.Thrashes
            ? CutawayCue.Sound(Lunge, "DUN_Double_Kick", 0.55f)   // Mankey
            : CutawayCue.Sound(Lunge, "DUN_Rage", 0.5f),           // Primeape
        CutawayCue.Sound(ExitFrom, "DUN_Tailwind", 0.4f),
    };

    // ---------------------------------------------------------------- baking

    public override void Bake(Vector2I cells)
    {
        // Must run before any paint call, since it sets _v1, _o2, the sizes and the crest table.
        _v1 = CloseCells(cells);
        _o2 = CutawayScene.LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        // The extra two pixels give CloseView's rest offset of (1, 1) room on both sides, so a
        // jolt never exposes an edge.
        int w1 = _v1.X + 2;
        int h1 = _v1.Y + 2;

        var sky = new SignatureArt.Bake(w1, h1);
        sky.Gradient(0, h1, Dawn);
        _sky1 = sky.Texture();

        // Wider than the view so PaintClose can scroll it and wrap with PosMod over the width
        // minus the view.
        var sea = new SignatureArt.Bake(w1 * 2 + 40, h1);
        // Peaks stand with their feet 60% down and rise up to 30% of the height; the cloud is
        // painted afterwards from the same line, so it hides the peak bases.
        Peaks(sea, (int)(h1 * 0.6f), (int)(h1 * 0.3f), 3, 1);
        Sea(sea, (int)(h1 * 0.6f), 1, 5);
        _sea1 = sea.Texture();

        var crest = new SignatureArt.Bake(w1 * 3 + 60, h1);
        // Three times wider for the fastest scroll; the ground line sits at 84% of h1, the same
        // line PaintClose stands the sprite on, with two sine wobbles of Close(2) and Close(1).
        Ridge(crest, x => h1 * 0.84f + Close(2f) * Mathf.Sin(x * 0.05f) + Close(1f) * Mathf.Sin(x * 0.17f), Close(1f), 7);
        _crest1 = crest.Texture();

        var sky2 = new SignatureArt.Bake(_width2, _height2);
        // Dawn fills down to four pixels below the cloud top, then a blend from the last Dawn
        // colour to CloudLit fills the rest behind the cloud.
        sky2.Gradient(0, _o2.Y + CloudTop + 4, Dawn);
        sky2.Gradient(_o2.Y + CloudTop + 4, _height2, new[] { Dawn[^1], CloudLit });
        _sky2 = sky2.Texture();

        var sea2 = new SignatureArt.Bake(_width2 + 80, _height2);
        // Peaks end two pixels below the cloud top, so the cloud painted next covers their feet.
        Peaks(sea2, _o2.Y + CloudTop + 2, 30, 1, 11);
        Sea(sea2, _o2.Y + CloudTop, 1, 12);
        _sea2 = sea2.Texture();

        // Index i stands for stage x = i - 64 - _o2.X, leaving a 64-pixel margin on each side;
        // height starts near 124 and sinks 0.04 px per pixel rightward, e.g. x = 0 gives 124 +
        // 1.2·sin(1) ≈ 125.0.
        _crest = new float[_width2 + 128];
        for (int i = 0; i < _crest.Length; i++)
        {
            float x = i - 64 - _o2.X;
            _crest[i] = 124f - x * 0.04f + 2.5f * Mathf.Sin(x * 0.045f) + 1.2f * Mathf.Sin(x * 0.13f + 1f);
        }
        var ridge = new SignatureArt.Bake(_width2, _height2);
        // The ridge is baked in screen space, so screen x is shifted back by _o2.X before the
        // lookup and _o2.Y is added back.
        Ridge(ridge, x => _o2.Y + CrestAt(x - _o2.X), 1, 13);
        _ridge2 = ridge.Texture();
    }

    private float CrestAt(float x)
    {
        // Inverts the table mapping and clamps, so positions beyond the margins return the edge
        // heights rather than throwing.
        int i = Mathf.Clamp(Mathf.RoundToInt(x + 64f + _o2.X), 0, _crest.Length - 1);
        return _crest[i];
    }

    private static void Peaks(SignatureArt.Bake b, int foot, int rise, int scale, int seed)
    {
        // Seeded, so every bake with the same seed gives the same range.
        var rng = new Random(seed);
        // Starting up to 39 pixels left of zero lets the first peak be cut by the left edge.
        int x = -rng.Next(40);
        while (x < b.Width)
        {
            int width = (30 + rng.Next(50)) * scale;
            // Height runs from rise/3 to rise: with rise 30, between 10 and 30.
            int height = rise / 3 + rng.Next(rise * 2 / 3 + 1);
            // Tip lies near the middle, shifted by up to about a quarter width around it.
            int tip = x + width / 2 + rng.Next(width / 4 + 1) - width / 8;
            b.Polygon(new[] { new Vector2(x, foot), new Vector2(tip, foot - height), new Vector2(x + width, foot) }, Peak);
            // The lit face is the right flank from the tip down to just past its foot.
            b.Polygon(new[] { new Vector2(tip, foot - height), new Vector2(x + width, foot), new Vector2(tip + width * 0.12f, foot) }, PeakLit);
            // Only peaks taller than 60% of rise get a snow cap.
            if (height > rise * 0.6f)
                b.Polygon(new[] { new Vector2(tip - height * 0.2f, foot - height * 0.78f), new Vector2(tip, foot - height),
                                  new Vector2(tip + height * 0.24f, foot - height * 0.74f), new Vector2(tip + height * 0.05f, foot - height * 0.7f) },
                          PeakSnow);
            x += width + rng.Next(60) * scale;
        }
    }

    /// <summary>
    /// Builds a flat surface at top, raises it with overlapping half-ellipse puffs, then fills each
    /// column downward in banded colours.
    /// </summary>
    private static void Sea(SignatureArt.Bake b, int top, int scale, int seed)
    {
        var rng = new Random(seed);
        var surface = new float[b.Width];
        for (int x = 0; x < b.Width; x++) surface[x] = top;

        int puff = -10;
        while (puff < b.Width)
        {
            // Radius (6 to 14)·scale; the puff lifts by 0.55·r at its centre and by nothing at its
            // ends, e.g. r = 10 gives 5.5 pixels.
            float r = (6 + rng.Next(9)) * scale;
            for (int i = (int)(-r); i <= r; i++)
            {
                int x = puff + i;
                if (x >= 0 && x < b.Width)
                    surface[x] = Math.Min(surface[x], top - r * 0.55f * Mathf.Sqrt(1f - i * i / (r * r)));
            }
            puff += (10 + rng.Next(14)) * scale;
        }

        for (int x = 0; x < b.Width; x++)
        {
            int y0 = (int)surface[x];
            for (int y = y0; y < b.Height; y++)
            {
                int depth = y - y0;
                // Lit for scale rows, plain down to 4·scale, shaded to 10·scale below the flat
                // top, deep beyond; the next two lines add diagonal stripes to the shade bands.
                var col = depth < scale ? CloudLit : depth < 4 * scale ? Cloud : y < top + 10 * scale ? CloudShade : CloudDeep;
                if (depth >= 4 * scale && y < top + 10 * scale && (x / (3 * scale) + y / scale) % 9 == 0) col = Cloud;
                if (y >= top + 10 * scale && (x / (4 * scale) + y / (2 * scale)) % 7 == 0) col = CloudShade;
                b.Put(x, y, col);
            }
        }
    }

    /// <summary>
    /// Fills each column below crest(x) with turf for 3·scale rows and then slanted rock strata;
    /// the seed varies stripes and speckles so each baked ridge looks different.
    /// </summary>
    private static void Ridge(SignatureArt.Bake b, Func<float, float> crest, int scale, int seed)
    {
        for (int x = 0; x < b.Width; x++)
        {
            int top = (int)crest(x);
            for (int y = top; y < b.Height; y++)
            {
                int depth = y - top;
                var col = depth < scale ? TurfLit : depth < 3 * scale ? Turf : Rock;
                // Strata repeat every 12·scale pixels, slope with x·0.35 and are warped by two
                // sines; the fractional part picks the band inside each stratum.
                float k = (y + x * 0.35f + 9f * Mathf.Sin(x * 0.021f + seed) + 4f * Mathf.Sin(x * CloseFrom)) / (12f * scale);
                float band = k - Mathf.Floor(k);
                int row = (int)Mathf.Floor(k);
                // Breaks lit and mid stripes into runs 9·scale wide so strata look cracked rather
                // than continuous.
                bool broken = SpeedFx.Hash(x / (9 * scale) + row * 31, seed) < 0.35f;
                if (depth >= 3 * scale && band < 0.08f && !broken) col = RockLit;
                else if (depth >= 3 * scale && band < 0.22f && !broken) col = RockMid;
                else if (depth >= 3 * scale && band > 0.9f) col = RockDark;
                if (depth >= 3 * scale && SpeedFx.Hash(x / (2 * scale), y / (2 * scale) + seed) < 0.05f) col = RockDark;
                b.Put(x, y, col);
            }
            // Occasional one-pixel tufts above the surface roughen the edge of the turf.
            if (SpeedFx.Hash(x, seed) < 0.25f) b.Put(x, top - 1, Turf);
            if (SpeedFx.Hash(x + 1, seed) < 0.08f) b.Put(x, top - 2, TurfLit);
        }
    }

    // ------------------------------------------------------------- helpers

    private void Pose(CanvasItem c, BattleSprite s, int frame, Vector2 at, Color modulate, float angle,
                      Vector2 pivot, bool left, bool white = false)
    {
        // Near-zero angles draw directly with no transform; otherwise the canvas is rotated about
        // the floored pivot and the sprite drawn relative to it.
        if (Mathf.Abs(angle) < 0.01f)
        {
            s.Draw(c, frame, at.Floor(), modulate, white, 0, int.MaxValue, left);
            return;
        }
        var p = pivot.Floor();
        c.DrawSetTransform(p, angle, Vector2.One);
        s.Draw(c, frame, at.Floor() - p, modulate, white, 0, int.MaxValue, left);
        // Resets the transform so every later draw on this canvas is unrotated.
        c.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// <summary>
    /// Maps a sprite-local pixel to canvas the same way Pose draws it: mirrored across Size.X - 1
    /// when left (Size.X 40 maps x 30 to 9), then rotated about the pivot.
    /// </summary>
    private Vector2 Where(Vector2 p, Vector2 at, Vector2 pivot, float angle, bool left)
    {
        var q = at.Floor() + (left ? new Vector2(Sprite.Size.X - 1 - p.X, p.Y) : p);
        if (Mathf.Abs(angle) < 0.01f) return q;
        var d = q - pivot.Floor();
        float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
        return pivot.Floor() + new Vector2(d.X * cos - d.Y * sin, d.X * sin + d.Y * cos);
    }

    /// <summary>
    /// Draws short hair strokes outward from edge pixels in the top 72% of the body; the hash
    /// reseeds every step of 12 per second over three seeds, so the strokes flicker.
    /// </summary>
    private void Bristle(PixelPen pen, int frame, Vector2 at, Vector2 pivot, float angle, bool left, float k, float t, int size)
    {
        if (k <= 0f) return;
        var body = Sprite.Bounds(frame);
        int step = SignatureArt.Step(t, 12f);
        foreach (var (px, outward) in EdgeOf(frame))
        {
            if (px.Y > body.Position.Y + body.Size.Y * 0.72f || SpeedFx.Hash(px.X * 7 + px.Y, step % 3) > 0.45f) continue;
            var inside = px - (Vector2I)(outward * 2f).Round();
            // Takes the colour two pixels inward and skips transparent, dark (V < 0.6) or
            // saturated (S > 0.5) pixels.
            if (Sprite.ColorAt(frame, inside.X, inside.Y) is not Color col || col.V < 0.6f || col.S > 0.5f) continue;
            var from = Where(px, at, pivot, angle, left);
            // Mirrors and rotates the outward normal to match the pose drawn by Pose.
            var dir = (left ? new Vector2(-outward.X, outward.Y) : outward).Rotated(angle);
            // Length runs from size·k to twice that, so k = 0 draws nothing and the early return
            // covers it.
            float len = size * k * (1f + SpeedFx.Hash(px.X, px.Y + step));
            pen.Line(from.Floor(), (from + dir * len).Floor(), col, 1);
        }
    }

    /// <summary>
    /// Draws four L-shaped stroke pairs, one per quadrant, each twice: a dark copy offset by one
    /// pixel, then the bright vein over it; with size 3, throb in [-1, 1] gives arms of 2 to 4
    /// pixels.
    /// </summary>
    private static void AngerMark(PixelPen pen, Vector2 at, int size, float throb)
    {
        int arm = Math.Max(2, Mathf.RoundToInt(size * (1f + 0.3f * throb)));
        int gap = Math.Max(1, arm / 3);
        var mid = at.Floor();
        foreach (var (sx, sy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
        {
            var root = mid + new Vector2(sx * gap, sy * gap);
            var tipA = root + new Vector2(sx * arm, -sy * Math.Max(1, arm / 3));
            var tipB = root + new Vector2(-sx * Math.Max(1, arm / 3), sy * arm);
            foreach (var (off, col) in new[] { (new Vector2(1f, 1f), VeinEdge), (Vector2.Zero, Vein) })
            {
                pen.Line(root + off, tipA + off, col, Math.Max(1, arm / 2));
                pen.Line(root + off, tipB + off, col, Math.Max(1, arm / 2));
            }
        }
    }

    /// <summary>
    /// Builds a silhouette in a local frame, rotated by angle and scaled by s, drawn twice so a rim
    /// colour peeks out one pixel up and right; step alternates limbs and flail throws arms up.
    /// </summary>
    private static void DrawRival(PixelPen pen, Vector2 mid, float s, float angle, int step, bool flail)
    {
        float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
        foreach (var (off, col) in new[] { (new Vector2(1f, -1f), RivalRim), (Vector2.Zero, Rival) })
        {
            var m = mid + off;
            // Rotates the local point, scales it, adds the pass offset and floors it to the pixel
            // grid.
            Vector2 P(float x, float y) => (m + new Vector2(x * cos - y * sin, x * sin + y * cos) * s).Floor();
            pen.Polygon(new[] { P(-7f, -12f), P(0f, -16f), P(7f, -12f), P(8f, -2f), P(4f, 4f), P(-4f, 4f), P(-8f, -2f) }, col);
            pen.Disc(P(3f, -20f), 6f * s, col);
            pen.Polygon(new[] { P(-2f, -24f), P(-4f, -31f), P(1f, -25f) }, col);
            pen.Polygon(new[] { P(5f, -25f), P(7f, -32f), P(9f, -24f) }, col);
            int limb = Math.Max(1, (int)(2.5f * s));
            foreach (var (lx, phase) in new[] { (-3f, 0), (3f, 1) })
            {
                bool fwd = (phase + step) % 2 == 0;
                pen.Line(P(lx, 2f), flail ? P(lx + (fwd ? 6 : -6), 7f) : P(lx + (fwd ? 5 : -4), 11f), col, limb);
            }
            pen.Line(P(5f, -10f), flail ? P(13f, -18f) : P(11f, -6 + step * 2), col, limb);
            pen.Line(P(-5f, -10f), flail ? P(-12f, -18f) : P(-10f, -5 - step * 2), col, limb);
        }
        // A gold dot at local (6, -21), rotated and scaled like the body but drawn once, outside
        // the rim pass.
        pen.Dot((mid + new Vector2(6f * cos + 21f * sin, 6f * sin - 21f * cos) * s).Floor(), Gold, Math.Max(1, (int)s));
    }

    private static void SweatDrop(PixelPen pen, Vector2 at, float g, int s)
    {
        // g is the drop's progress; outside [0, 1) nothing draws, which is how callers hide it.
        if (g < 0f || g >= 1f) return;
        // Slides 4·s·g pixels, e.g. two pixels at g = 0.5 and s = 1.
        var p = (at + new Vector2(0f, 4 * s * g)).Floor();
        pen.Polygon(new[] { p + new Vector2(0f, -4 * s), p + new Vector2(2 * s, -s), p + new Vector2(2 * s, s),
                            p + new Vector2(-2 * s, s), p + new Vector2(-2 * s, -s) }, Sweat);
        pen.Dot(p + new Vector2(-s, -s), SweatLit, s);
    }

    /// <summary>
    /// Camera travel: Close(60) px per second until Whirl, then k - k²/0.24 has slope 1 - k/0.12,
    /// so it brakes to a stop after 0.12 s and holds; at speed 60 that is 18 px at Whirl and 21.6
    /// px from then on.
    /// </summary>
    private float Truck(float t)
    {
        float speed = Close(60f);
        if (t < Whirl) return speed * t;
        float k = Math.Min(t - Whirl, 0.12f);
        return speed * Whirl + speed * (k - k * k / 0.24f);
    }

    // ---------------------------------------------------------------- close

    public override Vector2I CloseView(float t)
    {
        // Rest offset (1, 1) before Fury; looks without Thrashes shake for only 0.18 s after it,
        // thrashing looks keep shaking on every third 10 Hz step.
        float h = t - Fury;
        if (h < 0f || h >= 0.18f && !_look.Thrashes) return new Vector2I(1, 1);
        int a = CutawayScene.Jolt(h < 0.18f || SignatureArt.Step(t, 10f) % 3 == 0 ? 1 : 0);
        // The x jolt flips sign on each 30 Hz step; y adds it on every third step.
        return new Vector2I(1 + (SignatureArt.Step(t, 30f) % 2 == 0 ? a : -a),
                            1 + (SignatureArt.Step(t, 30f) % 3 == 0 ? a : 0));
    }

    /// <summary>
    /// Foot point in stage space: drifts right at 6 px per second from 186, hops 26 px between 1.4
    /// and 1.64 s, and dips up to 9 px after 1.9 s; 1.4·tk saturates at 1 where sin(π) is zero, so
    /// the dip is over by tk ≈ 0.71.
    /// </summary>
    private (Vector2 At, bool Left, float Angle) Stance(float t)
    {
        float x = 186f + 6f * (t - StageFrom);
        float hop = 0f, crouch = 0f;
        float lp = (t - 1.4f) / 0.24f;
        if (lp >= 0f && lp < 1f) hop = 26f * Mathf.Sin(Mathf.Pi * lp);
        float tk = (t - 1.9f) / 0.36f;
        if (tk >= 0f && tk < 1f) crouch = 9f * Mathf.Sin(Mathf.Pi * Mathf.Min(1f, tk * 1.4f));
        // the lunge — Primeape only
        float lg = (t - Lunge) / Whirl;
        // Only looks without Thrashes lunge, pulling back 18 px over Whirl seconds from Lunge.
        if (!_look.Thrashes && lg >= 0f && lg < 1f) x -= 18f * Mathf.Sin(Mathf.Pi * lg);
        float shake = _look.Thrashes && t >= StageFrom ? 0.09f * Mathf.Sin(t * 37f) : 0f;
        // On exit the sprite faces right and accelerates away by 30h + 220h² px, still riding the
        // crest.
        if (t >= ExitFrom)
        {
            float h = t - ExitFrom;
            return (new Vector2(x + 30f * h + 220f * h * h, CrestAt(x + 30f * h + 220f * h * h)), false, 0f);
        }
        // Faces left while staged, and a thrashing look's shake becomes the pose angle.
        return (new Vector2(x, CrestAt(x) + crouch - hop), true, shake);
    }

    /// <summary>
    /// Horizontal shake only: Jolt(2) for 0.12 s from Punch, Jolt(1) for 0.08 s from 2.0 s, with
    /// the sign flipping every 30 Hz step.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        float jostle = t - Punch;
        float thud   = t - 2.0f;
        if ((jostle >= 0f && jostle < 0.12f) || (thud >= 0f && thud < 0.08f))
        {
            var jot = CutawayScene.Jolt(jostle >= 0f && jostle < 0.12f ? 2 : 1);
            return new Vector2I(SignatureArt.Step(t, 30f) % 2 == 0 ? jot : -jot, 0);
        }
        return Vector2I.Zero;
    }

    // -------------------------------------------------------------- painting

    public override void PaintClose(CanvasItem c, float t)
    {
        // a and h are the baked close texture size, the view plus its two-pixel margin.
        var a = _v1.X + 2; var h = _v1.Y + 2;
        var pen = CutawayScene.Pen(c);
        float truck = Truck(t);
        // Every rage effect below is gated on rage > 0 and ramps in over 0.1 s after Fury.
        float rage = SignatureArt.EaseOut((t - Fury) / 0.10f);
        c.DrawTexture(_sky1, Vector2.Zero);
        var sun = new Vector2(Mathf.Round(a * 0.78f), Mathf.Round(h * 0.60f));
        pen.Disc(sun, Close(16), SunRim with { A = 0.5f });
        pen.Disc(sun, Close(11), Sun);
        // far-away peaks and cloud
        c.DrawTexture(_sea1, new Vector2(-Mathf.Round(Mathf.PosMod(truck * 0.12f, _sea1.GetWidth() - a - 2)), 0));
        int top = (int)(h * 0.84f);
        bool crouching = t >= Whirl;
        // 20 fps while approaching, then 30 or 14 while raging depending on Thrashes, and 10
        // between Whirl and Fury.
        int frame = t < Whirl ? SignatureArt.Step(t, 20f)
            : rage > 0f ? SignatureArt.Step(t, _look.Thrashes ? 30 : 14) : SignatureArt.Step(t, 10f);
        var body = Sprite.Bounds(frame);
        // Anchor 52% across with the body's centre half its height above the ground line.
        var close = new Vector2(Mathf.Round(a * 0.52f), top - body.Size.Y * 0.5f);
        if (rage > 0f)
            for (int i = 0; i < 18; i++)          // the rage burst
            {
                // Eighteen wedges turning at 0.6 rad/s, each filling 55% of its slot in
                // alternating colours; their length of 1.2 view widths carries the tips off
                // screen.
                float r0 = t * 0.6f + i * Mathf.Pi * 2f / 18f, r1 = r0 + Mathf.Pi * 2f / 18f * 0.55f;
                float L = a * 1.2f;
                pen.Polygon(new[] { close, close + new Vector2(Mathf.Cos(r0), Mathf.Sin(r0)) * L,
                                    close + new Vector2(Mathf.Cos(r1), Mathf.Sin(r1)) * L },
                            (i % 2 == 0 ? Rage : RageHot) with { A = 0.8f * rage });
            }
        if (rage > 0f) pen.Box(new Rect2(0, 0, a, h), RageDeep with { A = 0.25f * rage });
        // the ground drifting past close up
        c.DrawTexture(_crest1, new Vector2(-Mathf.Round(Mathf.PosMod(truck, _crest1.GetWidth() - a - 2)), 0));

        // the recoil — once per jab
        float jab = 0f;
        // Each jab pushes the sprite back up to Close(5) in a 0.12 s sine; a later jab inside that
        // window overrides the earlier one.
        foreach (float jt in Jabs)
        {
            float k = (t - jt) / 0.12f;
            if (k >= 0f && k < 1f) jab = -Close(5f) * Mathf.Sin(Mathf.Pi * k);
        }
        // rage jitter (Mankey only), then the crouch
        float anger = rage > 0f && _look.Thrashes ? (SpeedFx.Hash(SignatureArt.Step(t, 30f), 3) * 2 - 1) * Close(2f) : 0f;
        float crouch = t < Whirl ? -Close(2f) * Mathf.Abs(Mathf.Sin(t * 22f)) : 0f;
        var at = new Vector2(Mathf.Round(close.X - body.GetCenter().X + jab + anger),
                             top - body.End.Y + Mathf.Round(crouch));
        // Once mirrored, the centre is measured from the other side, Size.X minus the centre x, so
        // the body stays on the anchor.
        if (crouching) at.X = Mathf.Round(close.X - (Sprite.Size.X - body.GetCenter().X) + jab + anger);
        // Pivot at the foot of the body's centre, mirrored the same way, so twist rotates around
        // the feet.
        var pivot = at + new Vector2(crouching ? Sprite.Size.X - body.GetCenter().X : body.GetCenter().X, body.End.Y);
        // the thrash twist, gated by the same rage ramp as the bristle
        float twist = rage > 0f && _look.Thrashes ? 0.10f * Mathf.Sin(t * 41f) : 0f;
        // Drawn before the sprite so the sprite covers the stroke roots.
        Bristle(pen, frame, at, pivot, twist, crouching, rage, t, Close(3));
        Pose(c, Sprite, frame, at, Colors.White, twist, pivot, crouching);

        // A second pass drawn flat white and tinted with Rage, pulsing and scaled by the ramp.
        if (rage > 0f) Pose(c, Sprite, frame, at, Rage with { A = (0.22f + 0.14f * Mathf.Sin(t * 26f)) * rage },
                             twist, pivot, crouching, white: true);
        // Mapped through Where so the leer follows the mirror and twist; it plays frames 1 to 3 at
        // 16 fps from Glare.
        var eye = Where(_eyes[Mathf.PosMod(frame, _eyes.Length)], at, pivot, twist, crouching);
        int leer = SignatureArt.Step(t - Glare, 16f);
        if (t >= Glare && leer < 3) LeerSheet.Draw(c, 1 + leer, eye.Floor(), 48);
        // The vein, while it burns — above the head, not drawn over the sprite.
        if (rage > 0f)
        {
            // A point 20% right of centre and 12% down the body, nudged up and left so the mark
            // sits above the head.
            var vein = Where(new Vector2(body.GetCenter().X + body.Size.X * 0.20f,
                                         body.Position.Y + body.Size.Y * 0.12f), at, pivot, twist, crouching);
            AngerMark(pen, vein + new Vector2(-Close(2f), -Close(3f)), Close(3), Mathf.Sin(t * 20f));
        }
        foreach (float jt in Jabs)
        {
            // Two strike frames, 3 and 4, at 20 fps, starting 0.05 s after each jab, placed just
            // ahead of the mirrored body's front.
            int snap = SignatureArt.Step(t - jt - 0.05f, 20f);
            if (t >= jt + 0.05f && snap < 2)
                StrikeSheet.Draw(c, 3 + snap, new Vector2(at.X + (Sprite.Size.X - body.End.X) - Close(6), close.Y - Close(4)).Floor(), 48);
        }

        // Rival: scaled so close reads the same height as the speed card.
        float unit = 13.6f / _look.Texel;
        // The rival eases in from off the left edge to stand just left of the sprite by Fury, then
        // backs away Close(40) over 0.5 s, tilting forward before Fury and back after.
        float rx = t < Fury ? Mathf.Lerp(-Close(30), close.X - body.Size.X * 0.5f - Close(18),
                                         SignatureArt.EaseOut(t / Fury))
                            : close.X - body.Size.X * 0.5f - Close(18) - Close(40) * SignatureArt.EaseOut((t - Fury) / 0.50f);
        // At texel 8, unit is 1.7, so the feet sit 6.8 pixels above the bottom edge; the sweat
        // drop then falls over 0.4 s from 0.08 s after Fury.
        var rival = new Vector2(rx, h - 4 * unit);
        DrawRival(pen, rival, unit, t < Fury ? 0.10f : -0.15f, SignatureArt.Step(t, 12f) % 2, false);
        // sweat drop, about to let go
        SweatDrop(pen, rival + new Vector2(11 * unit, -27 * unit), (t - Fury - 0.08f) / 0.40f, Mathf.Max(1, Close(1)));
    }

    /// <summary>
    /// Paints back to front: sky, sun and rays, scrolling cloud, ridge, the two riders, then the
    /// sprite with bristle, tint, veins, leer and strike effects on top.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var a = _o2;
        var pen = CutawayScene.Pen(c);
        c.DrawTexture(_sky2, Vector2.Zero);
        // the sun above the cloud bank, with its rays
        var ray = (a + new Vector2(252, CloudTop - 3 - 4f * (t - StageFrom))).Floor();
        for (int i = 0; i < 12; i++)
        {
            float aa = -Mathf.Pi + i * Mathf.Pi / 11f + 0.05f * Mathf.Sin(t * 0.7f + i);
            var d = new Vector2(Mathf.Cos(aa), Mathf.Sin(aa));
            pen.Polygon(new[] { ray, ray + d.Rotated(-0.04f) * 220f, ray + d.Rotated(0.04f) * 220f },
                        Ray with { A = 0.16f });
        }
        pen.Disc(ray, 18f, SunRim with { A = 0.45f });
        pen.Disc(ray, 13f, Sun);
        // Scrolls left 6 px per second from an 8 px offset; the extra 80 px of width keeps it
        // covering the view.
        c.DrawTexture(_sea2, new Vector2(-Mathf.Round(8f + 6f * (t - StageFrom)), 0));
        c.DrawTexture(_ridge2, Vector2.Zero);

        var (lt, left, shake) = Stance(t);
        int frame = t >= ExitFrom ? SignatureArt.Step(t, 24f)
            : SignatureArt.Step(t, _look.Thrashes ? 26f : 14f);
        var body = Sprite.Bounds(frame);
        float jit = _look.Thrashes && t < ExitFrom ? (SpeedFx.Hash(SignatureArt.Step(t, 30f), 5) * 2 - 1) * Punch : 0f;
        var at = a + lt + new Vector2(jit, 0);
        // Turns the foot point into the sprite's top-left, mirrored like PaintClose when facing
        // left.
        at = (left ? new Vector2(at.X - (Sprite.Size.X - body.GetCenter().X), at.Y - body.End.Y)
                   : new Vector2(at.X - body.GetCenter().X, at.Y - body.End.Y)).Floor();
        var pivot = at + new Vector2(left ? Sprite.Size.X - body.GetCenter().X : body.GetCenter().X, body.End.Y);

        // Rival: runs up, is launched, tumbles prone, then bounces to rest.
        float rx = 116f, ry = 152f, rotate = 0f;
        bool prone = false;
        // Runs from 116 to 152 on the crest until Leap, then is launched to 178 and 40 px above
        // the crest while tilting 0.4 rad.
        if (t < Leap) { rx = Mathf.Lerp(116f, 152f, (t - StageFrom) / (Leap - StageFrom)); ry = CrestAt(rx); }
        else if (t < Punch)
        {
            float u = (t - Leap) / (Punch - Leap);
            rx = Mathf.Lerp(152f, 178f, u);
            ry = Mathf.Lerp(CrestAt(152f), CrestAt(186f) - 40f, u) - 10f * Mathf.Sin(Mathf.Pi * u);
            rotate = 0.4f * u;
        }
        else if (t < 1.96f)
        {
            // Over 0.46 s from Punch, flung back to 66 along a 30 px arc with one full backward
            // spin, drawn flailing.
            float u = (t - Punch) / 0.46f;
            rx = Mathf.Lerp(178f, 66f, u);
            ry = Mathf.Lerp(CrestAt(186f) - 40f, CrestAt(66f), u) - 30f * Mathf.Sin(Mathf.Pi * u);
            rotate = -Mathf.Tau * u;
            prone = true;
        }
        else
        {
            rx = 66f;
            // Rests at 66 with a bounce of up to 2 px decaying at rate 8; at t = 1.96 the envelope
            // is exactly 1.
            ry = CrestAt(66f) - 2f * Mathf.Abs(Mathf.Sin((t - Punch) * 18f)) * Mathf.Exp(-(t - Punch - 0.46f) * 8f);
        }
        DrawRival(pen, a + new Vector2(rx, ry - 11), 1.10f, rotate, SignatureArt.Step(t, 12f) % 2, prone);
        // Three stars where he lands.
        if (t >= 1.96f)
            for (int i = 0; i < 3; i++)
            {
                // Three stars orbit the landing spot at 7 rad/s on an 8 by 2 pixel ellipse.
                float d = t * 7f + i * Mathf.Tau / 3f;
                pen.Sparkle((a + new Vector2(69f + Mathf.Cos(d) * 8f, CrestAt(66f) - 40f + Mathf.Sin(d) * 2f)).Floor(), 1, Gold);
            }
        // The second rider: closes in, then is knocked back and slumps.
        float dg = 84f;
        // Before 2 s the second rider moves from 84 toward 160 by 40% eased approach plus a 60%
        // push that starts 0.2 s before Slip and completes over 0.36 s; after 2 s it eases back to
        // 120 over 0.3 s.
        float dx = t < 2f ? Mathf.Lerp(dg, 160f, SignatureArt.EaseIn((t - StageFrom) / (2f - StageFrom)) * 0.4f
                                 + 0.6f * Mathf.Clamp((t - Slip + 0.2f) / 0.36f, 0f, 1f))
                          : Mathf.Lerp(160f, 120f, SignatureArt.EaseOut((t - 2f) / 0.30f));
        float dy = t < 2f ? CrestAt(dx) + 10
                          : CrestAt(dx) + 10 - 8f * Mathf.Sin(Mathf.Pi * Mathf.Min(1f, (t - 2f) / 0.30f));
        // Tilted and flailing from 2 s until Stare, when it straightens.
        DrawRival(pen, a + new Vector2(dx, dy - 11), 1.1f, t >= 2f && t < Stare ? -0.30f : 0f,
                  SignatureArt.Step(t, 12f) % 2, t >= 2f && t < Stare);
        // Repeats every 0.6 s: g runs 0 to 1 over the first 0.5 s and then reaches 1 or more, so
        // the drop shows for most of each cycle; before 2.1 s the factor -1 makes g negative and
        // SweatDrop skips it, except at instants where it is zero.
        SweatDrop(pen, a + new Vector2(dx + 12, dy - 34), Mathf.PosMod(t - 2f - 0.10f, 0.6f) / 0.50f * (t >= 2.1f ? 1 : -1), 1);

        float vein = 1f;
        // Bristle runs at half strength once the sprite exits.
        Bristle(pen, frame, at, pivot, shake, left, vein * (t >= ExitFrom ? 0.5f : 1f), t, 2);
        Pose(c, Sprite, frame, at, Colors.White, shake, pivot, left);
        // The tint pass gains 0.10 of alpha between Stare and the exit.
        Pose(c, Sprite, frame, at, Rage with { A = 0.2f + 0.12f * Mathf.Sin(t * 22f) + (t >= Stare && t < ExitFrom ? 0.10f : 0f) },
                                       shake, pivot, left, white: true);

        var crest = Where(new Vector2(body.GetCenter().X + body.Size.X * 0.2f, body.Position.Y + body.Size.Y * 0.10f),
                          at, pivot, shake, left);
        AngerMark(pen, crest + new Vector2(left ? 3 : -3, -4), 2, Mathf.Sin(t * 18f));
        // Looks without Thrashes gain a second mark from 2 s, offset to the other side and out of
        // phase.
        if (!_look.Thrashes && t >= 2f)              // Primeape's second vein
            AngerMark(pen, crest + new Vector2(left ? -6 : 6, 2), 2, Mathf.Sin(t * 18f + 2f));

        var eye = Where(_eyes[Mathf.PosMod(frame, _eyes.Length)], at, pivot, shake, left);
        int leer = SignatureArt.Step(t - Stare, 16f);
        if (t >= Stare && leer < 3) LeerSheet.Draw(c, 1 + leer, eye.Floor(), 48);

        // the hit, then the spark of the second impact
        int snap = SignatureArt.Step(t - Punch, 20f);
        // Strike frames 3 and 4 play at 20 fps from Punch near the launched rider; the spark then
        // shows for 0.12 s at 2 s near the second rider.
        if (t >= Punch && snap < 2)
            StrikeSheet.Draw(c, 3 + snap, (a + new Vector2(174, CrestAt(186) - 44)).Floor(), 48);
        if (t >= 2f && t < 2.12f) StrikeSheet.Draw(c, Spark, (a + new Vector2(166, CrestAt(186) - 6)).Floor(), 48);
        // sparks while he thrashes
        if (_look.Thrashes && t >= 2.1f && t < ExitFrom)
        {
            // Steps at 12 Hz; the offsets d·13 % 7 · 2 and (d·7 % 5)·6 scatter sparks up to 12 and
            // 24 pixels, and only even steps draw.
            int d = SignatureArt.Step(t, 12f);
            var sp = a + new Vector2(lt.X - 22 + d * 13 % 7 * 2, lt.Y - 20 - (d * 7 % 5) * 6);
            if (d % 2 == 0) StrikeSheet.Draw(c, Spark, sp.Floor(), 48);
        }
    }

    /// <summary>
    /// Short brightness pulses: 0.40 for 0.05 s at Fury and 0.35 for 0.04 s at Punch.
    /// </summary>
    public override float Flash(float t)
    {
        if (t >= Fury && t < Fury + 0.05f) return CutawayScene.Bright(0.40f);
        if (t >= Punch && t < Punch + 0.04f) return CutawayScene.Bright(0.35f);
        return 0f;
    }

    /// <summary>
    /// The card slides in from screen.X + 50 to rest over 0.2 s after CardFrom, jerks up to 12 px
    /// left in a 0.16 s sine at 2 s, and slides off right over 0.2 s after ExitFrom, snapped to
    /// whole pixels.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float r = (screen.X + 50f) * (1f - SignatureArt.EaseOut((t - CardFrom) / 0.20f));
        float d2 = t - 2f;
        if (d2 >= 0f && d2 < 0.16f) r -= 12f * Mathf.Sin(Mathf.Pi * d2 / 0.16f);
        return new Vector2(CutawayScene.Snap(r + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.20f)), 0);
    }
}
