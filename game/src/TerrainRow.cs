/*
 * Draws one lane's share of the terrain effects along a track, reading the shared TerrainLayer's
 * pieces, visible range and clock on every frame. Each frame first washes a tint over the ground,
 * then walks the visible part of each piece in 48-unit columns and places one hashed effect per
 * column by terrain kind. It then draws lightning strikes over everything and finishes with the
 * layer's rings. Every effect has a plain canvas path and, when PixelCanvas.On, a PixelPen path.
 * In pixel mode, full-size opaque grass tufts are blitted from TuftSheet, an atlas shared by all
 * rows and baked once by recording TuftPixels and packing each colour of each variant as a white
 * mask. Lane is read in _Ready, so it needs its value before the node enters the tree.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Game.Hd2d;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Draws one lane's slice of the active terrain pieces.
/// </summary>
public partial class TerrainRow : Node2D
{
    /// <summary>
    /// Supplies the pieces, the clock, the visible bounds Left and Right, the ground height and the
    /// track geometry used on every draw.
    /// </summary>
    public TerrainLayer Layer;
    /// <summary>
    /// Shifts everything down 24 units per lane, seeds the per-column hashes, goes into the
    /// material and picks which lightning strikes this row draws.
    /// </summary>
    public int Lane;

    static readonly Color Purple = new("b070e8");
    static readonly Color Halo = new("fff080");
    static readonly Color Amber = new("8c4c00");

    /// <summary>
    /// Each blade's offset from the tuft centre and its full height; tips lean outward to 1.4 times
    /// the offset.
    /// </summary>
    static readonly (float dx, float h)[] Blades = { (-5.0f, 11.0f), (0.0f, 16.0f), (5.0f, 10.0f) };

    /// <summary>
    /// Paints each fragment in its vertex colour and takes only alpha from the texture, so any
    /// texture drawn under it acts as a shape mask.
    /// </summary>
    static readonly Shader Flat = new()
    {
        Code = "shader_type canvas_item;\nvarying vec4 tint;\nvoid vertex() { tint = COLOR; }\nvoid fragment() { COLOR = vec4(tint.rgb, tint.a * texture(TEXTURE, UV).a); }",
    };

    /// <summary>
    /// Centre colour of the tuft flowers.
    /// </summary>
    static readonly Color Heart = new("f8a830");

    /// <summary>
    /// Column width: one effect per column per lane, and the grass tint is laid in cells of this
    /// width.
    /// </summary>
    public const float Cell = 48.0f;
    /// <summary>
    /// Shared by every row; when set, the grass tint is skipped, effects sit 2 below the lane line
    /// instead of 4 plus up to 14 more, and Tuft drops columns whose hash is under 0.35.
    /// </summary>
    public static bool Soft = false;

    public const int UnderRacers = 6;

    public override void _Ready()
    {
        Material = Hd2dProjection.Material(Flat, false, Lane);
        // Nearest filtering keeps texture pixels hard-edged when magnified.
        TextureFilter = TextureFilterEnum.Nearest;
        // Of builds the shared atlas on first call, so this moves the bake ahead of the first
        // draw.
        if (PixelCanvas.On)
        {
            _ = TuftSheet.Of(this);
        }
    }

    /// <summary>The per-pixel drawer for this row, wearing the same projection.</summary>
    PixelPen Pen =>
        PixelCanvas.On
            ? new PixelPen(this, 2.0f, default, dither: true, sheet: TuftSheet.Of(this).Texture, sheetDot: TuftSheet.Of(this).Dot)
            : new PixelPen(this, 2.0f, default, dither: true);

    public override void _Draw()
    {
        // The stepped time drives every animation and the strike lookup for the whole frame.
        float t = PixelCanvas.Step((float)Layer.Time);
        foreach (var p in Layer.Pieces)
        {
            // Item1 and Item2 are the two colours the effects below draw with; Item1 lightened
            // also feeds the tint.
            var look = TerrainLayer.Look(p.Kind);

            // Tinted before the grains so the blades keep their own colours on top of the wash.
            if (!Soft)
            {
                TintGrass(p, look.Item1.Lightened(0.3f), t);
            }

            const float cell = Cell;
            // Only the part of the piece inside the visible range is walked.
            float from = Math.Max(p.A, Layer.Left);
            float to = Math.Min(p.B, Layer.Right);
            // Snapping down to a column boundary keeps each column's position independent of
            // scrolling; from 130 gives start 96, then columns 96, 144 and so on.
            float start = Mathf.Floor(from / cell) * cell;
            for (float x = start; x < to; x += cell)
            {
                // col is a global column index, so a column keeps the same hashes from frame to
                // frame.
                int col = (int)Mathf.Floor(x / cell);

                // Hashed per column AND per lane, so neighbours never echo.
                float phase = TerrainLayer.Hash(col, Lane, 51);
                float droop = TerrainLayer.Hash(col, Lane, 53);
                // cx sits an eighth of a cell into the column plus phase times three quarters of a
                // cell; phase 0.5 in column 96 gives round(96 + 6 + 18) = 120.
                float cx = Mathf.Round(x + Cell * 0.125f + phase * Cell * 0.75f);
                // Rounding keeps positions on whole units, which TuftSheet needs to read pixel
                // parity from x and y.
                float cy = Mathf.Round(Layer.Ground(cx) + Lane * 24.0f + (Soft ? 2.0f : 4.0f + droop * 14.0f));
                // By position, droop lands in each drawer's phase parameter and phase in its h
                // parameter.
                switch (p.Kind)
                {
                    case Terrain.Electric:
                        Arc(p, look, cx, cy, t, droop, phase, col);
                        break;
                    case Terrain.Grassy:
                        Tuft(p, look, cx, cy, t, droop, phase, col);
                        break;
                    case Terrain.Psychic:
                        Mote(p, look, cx, cy, t, droop, phase);
                        break;
                    case Terrain.Misty:
                        Puff(p, look, cx, cy, t, droop, phase);
                        break;
                }
            }
        }

        // The flashes ride over everything.
        foreach (var p in Layer.Pieces)
        {
            // A second pass over all pieces, so bolts land after every piece's column effects.
            if (p.Kind != Terrain.Electric)
            {
                continue;
            }
            // Strikes are looked up per 280-unit column over the visible part of the piece.
            int from = (int)Mathf.Floor(Math.Max(p.A, Layer.Left) / 280.0f);
            float to = Math.Min(p.B, Layer.Right);
            for (int c = from; c * 280.0f < to; c++)
            {
                // Strike says whether column c has a live strike at t and gives its x, lane, age
                // and a seed for its shape; only the row whose lane matches draws it, and only if
                // x is inside the piece.
                if (!TerrainLayer.Strike(c, t, out float x, out int lane, out float depth, out int sign) || lane != Lane || !Inside(p, x, 0.0f))
                {
                    continue;
                }
                Bolt(p, TerrainLayer.Look(p.Kind), x, Mathf.Round(Layer.Ground(x) + Lane * 24.0f), depth, c, sign);
            }
        }
        Layer.DrawRings(this, Lane, 0.0f, Mathf.Pi);
    }

    /// <summary>
    /// Washes the ground between <paramref name="p"/>'s ends with each segment's wall art,
    /// one cell at a time, its weight rolling with a slow wave. Odd lanes are staggered by
    /// half a cell.
    /// </summary>
    void TintGrass(TerrainLayer.Piece p, Color wash, float t)
    {
        var geom = Layer.Track.Geometry;
        var looks = Layer.Track.Theme.Looks;
        // Segment i spans StartX[i] to StartX[i + 1], so StartX holds one more entry than there
        // are segments.
        for (int i = 0; i < geom.Course.Segments.Length; i++)
        {
            var overlay = looks[i].Overlay;
            float from = Math.Max(Math.Max(geom.StartX[i], p.A), Layer.Left);
            float to = Math.Min(Math.Min(geom.StartX[i + 1], p.B), Layer.Right);
            // The drawn range is the overlap of segment, piece and view; segments with no overlay,
            // or less than one unit of overlap, are skipped.
            if (overlay == null || to - from < 1.0f)
            {
                continue;
            }
            var wall = overlay.Region(TileKind.Wall, 1);
            float drop = Lane * 24.0f + 6.0f;
            // Odd lanes shift the cell grid left by half a cell (24 units) so neighbouring rows
            // don't line up.
            float stagger = Lane % 2 * Cell / 2.0f;
            // The grid is anchored at the segment start minus the stagger, and the loop begins at
            // the cell holding from; with StartX 100, stagger 24 and from 200, floor(124 / 48) = 2
            // gives a first cell at 172.
            for (float cell = geom.StartX[i] - stagger + Mathf.Floor((from - geom.StartX[i] + stagger) / Cell) * Cell; cell < to; cell += Cell)
            {
                float a = Mathf.Max(cell, from);
                float b = Mathf.Min(cell + Cell, to);
                // Each cell is clipped to the drawn range, and slivers under one unit are skipped.
                if (b - a < 1.0f)
                {
                    continue;
                }

                // The surface is sampled once at the clipped left edge, so each cell is a flat
                // 30-unit band ending at the surface plus the lane's drop.
                float top = geom.SurfaceY(a, right: true) + drop;
                // Weight runs from 0.2 to 0.5 because the sine's negative half is clamped away;
                // the crest travels with t and is offset per lane.
                float weight = 0.2f + 0.3f * Mathf.Max(0.0f, Mathf.Sin(cell / 160.0f - t * 4.0f + Lane * 0.5f));
                // The source rect is half the destination size, so the wall art is magnified
                // twice; offsetting by (a - cell) / 2 makes a clipped cell sample the same part of
                // the tile it would have shown unclipped.
                DrawTextureRectRegion(overlay.Texture,
                    new Rect2(a, top - 30.0f, b - a, 30.0f),
                    new Rect2(wall.Position.X + (a - cell) / 2.0f, wall.Position.Y, (b - a) / 2.0f, 15.0f),
                    new Color(wash, weight * p.Alpha));
            }
        }
    }

    /// <summary>Whether <paramref name="x"/> sits on this row of the piece.</summary>
    static bool Inside(TerrainLayer.Piece p, float x, float margin) =>
        x >= p.A + margin && x <= p.B - margin && x >= p.EndA + 24.0f && x <= p.EndB - 24.0f;

    /// <summary>How strongly <paramref name="x"/> feels the piece's ends: none on a spread piece, rising to full at either end.</summary>
    static float Wave(TerrainLayer.Piece p, float x) => p.Spread >= 1.0f
        ? 0.0f
        : Mathf.Clamp(1.0f - Math.Min(x - p.EndA, p.EndB - x) / 120.0f, 0.0f, 1.0f);

    /// <summary>
    /// A jittered arc of light between two sparkles, re-rolled twelve times a second;
    /// away from a piece's ends it only flickers on now and then.
    /// </summary>
    void Arc(TerrainLayer.Piece p, (Color, Color, Color, string) look, float x, float y, float t, float phase, float h, int col)
    {
        // Inside needs x within A..B shrunk by the margin and at least 24 units inside EndA..EndB.
        if (!Inside(p, x, 12.0f))
        {
            return;
        }
        // Wave is 1 at a piece end and falls linearly to 0 at 120 units in, and is 0 everywhere
        // once Spread reaches 1; 30 units from EndA gives 0.75.
        float glyph = Wave(p, x);
        // Where Wave is zero, the arc shows only in the first 12 percent of a cycle 1.2 long in t,
        // shifted per column; near the ends it shows every frame.
        if (glyph <= 0.0f && Mathf.PosMod(t / 1.2f + phase, 1.0f) > 0.12f)
        {
            return;
        }
        // tick seeds all the jitter, so the shape holds still between re-rolls.
        int tick = Mathf.FloorToInt(t * 12.0f);
        float wave = Wave(p, x);
        // span is a half-width: the arc runs from x - span to x + span.
        float span = 12.0f + 8.0f * h;
        // rise is the apex height, grown up to 2.5 times near a piece end; a hash of 0.5 and a
        // Wave of 0 give 18, reached at the middle point, where 4 * along * (1 - along) is 1.
        float rise = (12.0f + 12.0f * TerrainLayer.Hash(col, tick, 61)) * (1.0f + 1.5f * wave);
        var pts = new Vector2[7];
        for (int i = 0; i < pts.Length; i++)
        {
            float along = i / (float)(pts.Length - 1);
            pts[i] = new Vector2(x - span + 2.0f * span * along, y - rise * 4.0f * along * (1.0f - along));
            // The end points stay put so the sparkles sit on them; each interior point gets hashed
            // jitter plus a fixed 4 up on even i and down on odd i, giving the zigzag.
            if (i > 0 && i < pts.Length - 1)
            {
                pts[i] += new Vector2(
                    (TerrainLayer.Hash(col * 8 + i, tick, 62) - 0.5f) * 6.0f,
                    (i % 2 == 0 ? -4 : 4) + (TerrainLayer.Hash(col * 8 + i, tick, 63) - 0.5f) * 6.0f);
            }
        }
        var dot = new Color(Colors.White, p.Alpha);
        var star = new Color(look.Item1, p.Alpha);
        var haze = new Color(Halo, 0.5f * p.Alpha);
        if (PixelCanvas.On)
        {
            // Pixel art has no polyline, so each segment grows its own aura before the
            // white head lands on top of them, and the two ends throw sparkles.
            var pen = Pen;
            for (int i = 1; i < pts.Length; i++)
            {
                pen.Line(pts[i - 1], pts[i], haze, 5);
            }
            pen.Path(pts, dot, star);
            pen.Sparkle(pts[0], 1, star, dot);
            pen.Sparkle(pts[^1], 1, star, dot);
            return;
        }
        // The canvas path stacks a wide halo, the colour, then a thin white core.
        DrawPolyline(pts, haze, 7.0f);
        DrawPolyline(pts, star, 5.0f);
        DrawPolyline(pts, dot, 2.0f);
    }

    /// <summary>
    /// A lightning strike on the ground at <paramref name="x"/>: a jagged bolt from high above,
    /// fading over <see cref="TerrainLayer.StrikeSeconds"/>, its shape fixed by cell and strike.
    /// </summary>
    void Bolt(TerrainLayer.Piece p, (Color, Color, Color, string) look, float x, float y, float age, int cell, int strike)
    {
        // Fade falls from the piece's alpha at age 0 to zero at StrikeSeconds and stays zero
        // afterwards.
        float fade = p.Alpha * (1.0f - Mathf.Clamp(age / TerrainLayer.StrikeSeconds, 0.0f, 1.0f));
        var pts = new Vector2[8];
        for (int i = 0; i < pts.Length; i++)
        {
            float along = i / (float)(pts.Length - 1);
            // The bolt falls 160 above the ground, each joint kicked sideways by its own hash.
            float kick = i == 0 || i == pts.Length - 1 ? 0.0f : (TerrainLayer.Hash(cell * 8 + i, strike, 64) - 0.5f) * 18.0f;
            // The end joints get no kick, so the bolt starts straight above x and lands exactly on
            // it, and because the kicks are hashed on cell and strike, the shape holds while it
            // fades.
            pts[i] = new Vector2(x + kick, y - 160.0f * (1.0f - along));
        }
        var core = new Color(Colors.White, fade);
        var glow = new Color(look.Item1, fade);
        var haze = new Color(Halo, 0.5f * fade);
        if (PixelCanvas.On)
        {
            var pen = Pen;
            for (int i = 1; i < pts.Length; i++)
            {
                pen.Line(pts[i - 1], pts[i], haze, 5);
            }
            pen.Path(pts, core, glow);
            // The impact is marked by a size-2 sparkle in pixel mode and by a haze circle of
            // radius 6 on the canvas.
            pen.Sparkle(pts[^1], 2, glow, core);
            return;
        }
        DrawPolyline(pts, haze, 7.0f);
        DrawPolyline(pts, glow, 4.0f);
        DrawPolyline(pts, core, 2.0f);
        DrawCircle(pts[^1], 6.0f, haze);
    }

    /// <summary>
    /// Three blades swaying in the wind, shrinking toward a piece's ends, with a flower
    /// while the wilt is low and pollen over the thickest tufts.
    /// </summary>
    void Tuft(TerrainLayer.Piece p, (Color, Color, Color, string) look, float x, float y, float t, float phase, float h, int col)
    {
        if (!Inside(p, x, 8.0f))
        {
            return;
        }
        // In Soft mode the hash thins out some columns.
        if (Soft && TerrainLayer.Hash(col, Lane, 57) < 0.35f)
        {
            return;
        }
        // grow is 1 minus Wave, so tufts reach full size 120 or more units from both ends.
        float grow = 1.0f - Wave(p, x);
        if (grow < 0.15f)
        {
            return;
        }

        // Rounded, sway is a whole step from -2 to 2, the range of sways TuftSheet bakes.
        float sway = Mathf.Round(2.0f * grow * Mathf.Sin(t * 3.0f + phase * 6.0f));
        var pen = Pen;
        // The sheet was recorded at grow 1 and alpha 1, so only that case can use it.
        if (PixelCanvas.On && grow >= 1.0f && p.Alpha >= 1.0f)
        {
            // Full-size, opaque tufts are blitted from the baked sheet; anything else is
            // drawn by hand.
            TuftSheet.Of(this).Draw(this, pen, x, y, sway, h);
        }
        else if (PixelCanvas.On)
        {
            TuftPixels(pen, look, x, y, sway, grow, h, p.Alpha);
        }
        else
        {
            // Each blade is a darker, wider triangle under a narrow highlight triangle.
            var star = new Color(look.Item2, p.Alpha);
            var outline = new Color(look.Item1.Darkened(0.45f), p.Alpha);
            foreach (var (dx, blade) in Blades)
            {
                var baseAt = new Vector2(x + dx, y);
                var tip = new Vector2(x + dx * 1.4f + sway, y - blade * grow);
                DrawColoredPolygon(new[]
                {
                    baseAt + new Vector2(-3.0f, 1.0f), tip + new Vector2(0.0f, -2.0f), baseAt + new Vector2(3.0f, 1.0f),
                }, outline);
                DrawColoredPolygon(new[] { baseAt + new Vector2(-1.0f, 0.0f), tip, baseAt + new Vector2(1.0f, 0.0f) }, star);
            }
            // The flower shows only while h is under 0.4, the same threshold TuftPixels and
            // TuftSheet.Flower use.
            if (h < 0.4f)
            {
                var dot = new Vector2(x + 2.0f + sway, y - 19.0f * grow);
                DrawLine(new Vector2(x + 1.0f, y), dot, new Color(look.Item1.Darkened(0.3f), p.Alpha), 2.0f);
                DrawCircle(dot, 4.0f, outline);
                DrawCircle(dot, 3.0f, new Color(Petals(h), p.Alpha));
                DrawCircle(dot, 1.5f, new Color(Heart, p.Alpha));
            }
        }
        // Because && binds tighter than ||, pollen shows on any column with h over 0.8, and on
        // columns with h in (0.55, 0.8] only where a piece end is felt.
        if (h <= 0.8f && Wave(p, x) <= 0.0f || h <= 0.55f)
        {
            return;
        }

        // The mints' pollen: a mote with a one-pixel cross trail, rising out of a thick tuft.
        float rise = Mathf.PosMod(t / 2.2f + phase, 1.0f);
        // Over each cycle 2.2 long in t, the mote climbs 40 units from 12 above the base and
        // weaves up to 6 either side.
        var at = new Vector2(
            Mathf.Round(x + 6.0f * Mathf.Sin(rise * 8.0f + phase * 5.0f)),
            Mathf.Round(y - 12.0f - rise * 40.0f));
        // Alpha stays full until rise passes 0.75, then falls to zero at the top; rise 0.9 gives
        // 0.4 of the piece's alpha.
        float a = p.Alpha * Mathf.Min(1.0f, 4.0f * (1.0f - rise));
        // The trailing pixel flips between right and above six times per climb.
        var cross = Mathf.PosMod(rise * 6.0f, 1.0f) < 0.5f ? new Vector2(2.0f, 0.0f) : new Vector2(0.0f, -2.0f);
        if (PixelCanvas.On)
        {
            pen.Dot(at, new Color(look.Item2, a), 1);
            pen.Dot(at + cross, new Color(look.Item1, a), 1);
            return;
        }
        DrawRect(new Rect2(at, new Vector2(2.0f, 2.0f)), new Color(look.Item2, a));
        DrawRect(new Rect2(at + cross, new Vector2(2.0f, 2.0f)), new Color(look.Item1, a));
    }

    /// <summary>The flower's colour for its wilt: white when fresh, then pink, then yellow.</summary>
    static Color Petals(float h) => h < 0.13f ? Colors.White : h < 0.26f ? new Color("ffb8d0") : new Color("ffe870");

    /// <summary>
    /// <see cref="Tuft"/>'s blades and flower drawn pixel by pixel; also what the baked
    /// <see cref="TuftSheet"/> is recorded from.
    /// </summary>
    static void TuftPixels(PixelPen pen, (Color, Color, Color, string) look, float x, float y, float sway, float grow, float h, float alpha)
    {
        // This mirrors the canvas tuft with pen paths and discs, and because it only uses the pen
        // passed in, TuftSheet can run it through a recording pen.
        var star = new Color(look.Item2, alpha);
        var outline = new Color(look.Item1.Darkened(0.45f), alpha);
        foreach (var (dx, blade) in Blades)
        {
            var roots = new[] { new Vector2(x + dx, y), new Vector2(x + dx * 1.4f + sway, y - blade * grow) };
            pen.Path(roots, star, outline);
        }
        if (h >= 0.4f)
        {
            return;
        }
        var dot = new Vector2(x + 2.0f + sway, y - 19.0f * grow);
        pen.Line(new Vector2(x + 1.0f, y), dot, new Color(look.Item1.Darkened(0.3f), alpha));
        pen.Disc(dot, 4.4f, outline);
        pen.Disc(dot, 3.2f, new Color(Petals(h), alpha));
        pen.Dot(dot, new Color(Heart, alpha));
    }

    /// <summary>
    /// A rising mote with a purple bloom. Away from a piece's ends only some columns
    /// show one, and it rises more slowly there.
    /// </summary>
    void Mote(TerrainLayer.Piece p, (Color, Color, Color, string) look, float x, float y, float t, float phase, float h)
    {
        // sways marks columns that feel a piece end; away from the ends, only columns with h of at
        // most 0.5 get a mote.
        bool sways = Wave(p, x) > 0.0f;
        if (!Inside(p, x, 8.0f) || h > 0.5f && !sways)
        {
            return;
        }
        // A climb lasts 1.2 of t near the ends and 2.8 elsewhere.
        float rise = Mathf.PosMod(t / (sways ? 1.2f : 2.8f) + phase, 1.0f);
        var at = new Vector2(
            Mathf.Round(x + 4.0f * Mathf.Sin(rise * 7.0f + phase * 9.0f)),
            Mathf.Round(y - 3.0f - rise * 36.0f));
        // The mote fades in over the first fifth of the climb and out over the last third; rise
        // 0.1 gives 0.5 and rise 0.9 gives 0.3 of the piece's alpha.
        float alpha = p.Alpha * Mathf.Min(1.0f, 3.0f * (1.0f - rise)) * Mathf.Min(1.0f, 5.0f * rise);
        if (alpha <= 0.05f)
        {
            return;
        }
        var wisp = new Color(look.Item2, alpha);
        var bulb = new Color(Colors.White, alpha);
        var bloom = new Color(Purple, alpha);
        if (PixelCanvas.On)
        {
            var pen = Pen;

            // A fading trail along the mote's earlier positions: the first dot in its
            // own colour, the rest purple.
            for (int tail = 1; tail <= 3; tail++)
            {
                // Each echo retraces the path 0.04 earlier at alphas 0.75, 0.5 and 0.25, and the
                // loop stops instead of wrapping to the top of the previous climb.
                float back = rise - tail * 0.04f;
                if (back <= 0.0f)
                {
                    break;
                }
                var echo = new Vector2(
                    Mathf.Round(x + 4.0f * Mathf.Sin(back * 7.0f + phase * 9.0f)),
                    Mathf.Round(y - 3.0f - back * 36.0f));
                pen.Dot(echo, new Color(tail == 1 ? look.Item2 : Purple, alpha * (1.0f - tail * 0.25f)));
            }
            // A faint purple halo sits under the mote; columns with h below 0.12 get a sparkle in
            // place of the disc stack.
            pen.Disc(at, 6.4f, new Color(Purple, 0.35f * alpha));
            if (h < 0.12f)
            {
                pen.Sparkle(at, 3, wisp, bulb, bloom);
            }
            else
            {
                pen.Disc(at, 4.2f, bloom);
                pen.Disc(at, 3.0f, wisp);
                pen.Dot(at, bulb);
            }
            return;
        }
        DrawCircle(at, 4.0f, bloom);
        DrawCircle(at, 3.0f, wisp);
        DrawCircle(at, 1.5f, bulb);
    }

    /// <summary>A drifting steam cloud, or on a few columns a pulsing burst of sparks.</summary>
    void Puff(TerrainLayer.Piece p, (Color, Color, Color, string) look, float x, float y, float t, float phase, float h)
    {
        var warm = look.Item1.Lightened(0.4f);
        // Columns with h above 0.72 erupt instead of drifting steam.
        if (h > 0.72f)
        {
            // An eruption: a pulsing burst of sparks.
            float swell = 7.0f * Mathf.Max(0.0f, Mathf.Sin((t * 0.8f + phase) * Mathf.Pi * 2.0f));
            // swell is a clamped sine peaking at 7 with period 1.25 in t, and the burst is drawn
            // only while swell is at least 2.
            if (swell < 2.0f || !Inside(p, x, 8.0f))
            {
                return;
            }
            var at = new Vector2(x, y - 10.0f - 6.0f * phase);
            if (PixelCanvas.On)
            {
                var pen = Pen;
                // The sparkle size is roughly half the swell, never below 1.
                pen.Sparkle(at, Math.Max(1, Mathf.RoundToInt(swell / 2.0f)), new Color(warm, p.Alpha), new Color(Colors.White, p.Alpha));
                return;
            }
            RacerNode.DrawSparkle(this, at, swell, new Color(warm, p.Alpha));
            return;
        }
        // Away from piece ends, only columns with h up to 0.55 show steam.
        if (h > 0.55f && Wave(p, x) <= 0.0f)
        {
            return;
        }
        // drift slides the cloud right 14 units per unit of t and wraps it into [-24, 24) around
        // the column point.
        float drift = Mathf.PosMod(t * 14.0f + phase * Cell, Cell) - Cell * 0.5f;
        float cx = Mathf.Round(x + drift);
        float cy = Mathf.Round(y - 5.0f + 2.0f * Mathf.Sin(t * 1.5f + phase * 6.0f));
        // Inside is tested at the drifted centre with a 16 margin, so a cloud vanishes before
        // crossing a piece edge.
        if (!Inside(p, cx, 16.0f))
        {
            return;
        }
        if (PixelCanvas.On)
        {
            var pen = new PixelPen(this, 2.0f, default, dither: false, sheet: TuftSheet.Of(this).Texture, sheetDot: TuftSheet.Of(this).Dot);
            var body = new[]
            {
                (new Vector2(cx - 14.0f, cy + 1.0f), new Vector2(9.0f, 7.0f)),
                (new Vector2(cx + 14.0f, cy + 2.0f), new Vector2(8.0f, 6.0f)),
                (new Vector2(cx, cy - 4.0f), new Vector2(13.0f, 11.0f)),
                (new Vector2(cx, cy + 5.0f), new Vector2(20.0f, 4.0f)),
            };
            // Alphas are snapped to quarters; at full piece alpha, both 0.55 and 0.6 become 0.5.
            pen.Blob(body, new Color(warm, Mathf.Round(0.55f * p.Alpha * 4.0f) / 4.0f));
            var core = new Color(look.Item2, Mathf.Round(0.6f * p.Alpha * 4.0f) / 4.0f);
            pen.Blob(new[] { (new Vector2(cx - 3.0f, cy - 9.0f), new Vector2(8.0f, 5.0f)), (new Vector2(cx - 14.0f, cy - 2.0f), new Vector2(5.0f, 4.0f)) }, core);
            return;
        }
        // The canvas cloud is three circles and a base rectangle, plus a highlight circle.
        var steam = new Color(warm, 0.55f * p.Alpha);
        DrawCircle(new Vector2(cx - 11.0f, cy + 1.0f), 6.0f, steam);
        DrawCircle(new Vector2(cx + 11.0f, cy + 2.0f), 5.0f, steam);
        DrawCircle(new Vector2(cx, cy - 3.0f), 9.0f, steam);
        DrawRect(new Rect2(cx - 11.0f, cy + 1.0f, 22.0f, 6.0f), steam);
        DrawCircle(new Vector2(cx - 2.0f, cy - 7.0f), 4.0f, new Color(look.Item2, 0.6f * p.Alpha));
    }

    /// <summary>
    /// Every full-size tuft baked once into a white mask texture: one entry per sway,
    /// pixel parity and flower stage, each a list of single-colour stamps.
    /// </summary>
    sealed class TuftSheet
    {
        /// <summary>
        /// A white mask atlas; every stamp is drawn from it and tinted by its own colour.
        /// </summary>
        public ImageTexture Texture;
        /// <summary>
        /// Source rect of one white pixel in the reserved corner, handed to pixel pens as sheetDot.
        /// </summary>
        public Rect2 Dot;

        /// <summary>
        /// A single atlas shared by every TerrainRow, built by the first Of call with that caller's
        /// canvas.
        /// </summary>
        static TuftSheet _sheet;

        /// <summary>
        /// For each slot, that variant's stamps: offset from the base pixel and size in canvas
        /// units, atlas source rect, and modulate colour.
        /// </summary>
        readonly (Vector2 offset, Vector2 size, Rect2 source, Color color)[][] _tufts;

        public static TuftSheet Of(CanvasItem canvas) => _sheet ??= new TuftSheet(canvas);

        /// <summary>
        /// Packs sway -2..2, x parity, y parity and flower stage 0..3 into 0..79; sway 1, odd x,
        /// even y and stage 2 give (3 * 4 + 2 + 0) * 4 + 2 = 58.
        /// </summary>
        static int Index(int sway, int x, int y, int flower) => ((sway + 2) * 4 + (x & 1) * 2 + (y & 1)) * 4 + flower;

        /// <summary>
        /// Stage 0 means no flower; stages 1 to 3 follow Petals' white, pink and yellow bands.
        /// </summary>
        static int Flower(float h) => h >= 0.4f ? 0 : h < 0.13f ? 1 : h < 0.26f ? 2 : 3;

        TuftSheet(CanvasItem canvas)
        {
            // 80 slots: 5 sways times 2 x parities times 2 y parities times 4 stages.
            _tufts = new (Vector2, Vector2, Rect2, Color)[80][];
            var look = TerrainLayer.Look(Terrain.Grassy);
            const float scale = 2.0f;
            var rects = new List<(Rect2, Color)>();
            var cells = new Dictionary<Vector2I, Color>();
            var stamps = new List<(int slot, Vector2I min, Vector2I size, bool[] mask, Color color)>();
            for (int sway = -2; sway <= 2; sway++)
            {
                for (int px = 0; px < 2; px++)
                {
                    for (int py = 0; py < 2; py++)
                    {
                        for (int flower = 0; flower < 4; flower++)
                        {
                            // The chosen parity rides in the low bit of x and y.
                            float x = 1000 + px;
                            float y = 1000 + py;
                            // One h per stage, each inside Flower's band for that stage.
                            float h = flower switch
                            {
                                1 => 0.1f,
                                2 => 0.2f,
                                3 => 0.3f,
                                _ => 0.5f,
                            };

                            // Record the hand-drawn tuft rather than drawing it.
                            rects.Clear();
                            var pen = new PixelPen(canvas, scale, default, true, null, default, rects);
                            // Recorded at full grow and alpha, the only case in which Tuft uses
                            // the sheet.
                            TuftPixels(pen, look, x, y, sway, 1.0f, h, 1.0f);
                            // Cells are stored relative to the base pixel, so stamps can be placed
                            // at any position later.
                            var origin = pen.Cell(new Vector2(x, y));
                            cells.Clear();
                            foreach (var (rect, color) in rects)
                            {
                                // Recorded rects are in canvas units, and dividing by the scale
                                // gives pixel cells; a later rect overwrites an earlier one's
                                // colour on a shared cell.
                                var at = (Vector2I)(rect.Position / scale).Round();
                                var size = (Vector2I)(rect.Size / scale).Round();
                                for (int row = 0; row < size.Y; row++)
                                {
                                    for (int col = 0; col < size.X; col++)
                                    {
                                        cells[at + new Vector2I(col, row) - origin] = color;
                                    }
                                }
                            }

                            int slot = Index(sway, px, py, flower);
                            // Distinct colours in first-seen order; each one becomes a single
                            // stamp.
                            var colors = new List<Color>();
                            foreach (var color in cells.Values)
                            {
                                if (!colors.Contains(color))
                                {
                                    colors.Add(color);
                                }
                            }
                            foreach (var color in colors)
                            {
                                // Bounding box of this colour's cells, then a row-major mask of
                                // which cells it fills.
                                var min = new Vector2I(int.MaxValue, int.MaxValue);
                                var max = new Vector2I(int.MinValue, int.MinValue);
                                foreach (var (cell, shade) in cells)
                                {
                                    if (shade == color)
                                    {
                                        var low = new Vector2I(Math.Min(min.X, cell.X), Math.Min(min.Y, cell.Y));
                                        max = new Vector2I(Math.Max(max.X, cell.X), Math.Max(max.Y, cell.Y));
                                        min = low;
                                    }
                                }
                                var span = max - min + Vector2I.One;
                                var mask = new bool[span.X * span.Y];
                                foreach (var (cell, shade) in cells)
                                {
                                    if (shade == color)
                                    {
                                        mask[(cell.Y - min.Y) * span.X + cell.X - min.X] = true;
                                    }
                                }
                                stamps.Add((slot, min, span, mask, color));
                            }
                        }
                    }
                }
            }

            // Shelf-pack the masks into a 256-wide sheet, each with a one-pixel gutter,
            // leaving the top-left corner for the solid dot.
            var spots = new List<Vector2I>();
            // Starting at x 3 with a first shelf 3 high keeps the top-left 3×3 block free for the
            // dot.
            int penX = 3;
            int penY = 0;
            int rowHeight = 3;
            foreach (var stamp in stamps)
            {
                // A stamp needs its width plus a pixel of gutter on each side; past 256, a new
                // shelf starts below the tallest stamp of the current one.
                if (penX + stamp.size.X + 2 > 256)
                {
                    penY += rowHeight;
                    rowHeight = 0;
                    penX = 0;
                }
                spots.Add(new Vector2I(penX + 1, penY + 1));
                penX += stamp.size.X + 2;
                rowHeight = Math.Max(rowHeight, stamp.size.Y + 2);
            }
            // The height is rounded to a power of two, and the zeroed bytes leave every unset
            // pixel transparent.
            int height = Mathf.NearestPo2(penY + rowHeight);
            byte[] data = new byte[256 * height * 4];
            // The whole 3×3 corner is filled white and Dot is its centre, so its neighbours are
            // white too.
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    Set(col, row);
                }
            }
            Dot = new Rect2(1.0f, 1.0f, 1.0f, 1.0f);

            var lists = new List<(Vector2, Vector2, Rect2, Color)>[80];
            for (int i = 0; i < stamps.Count; i++)
            {
                var (slot, min, size, mask, color) = stamps[i];
                var spot = spots[i];
                for (int row = 0; row < size.Y; row++)
                {
                    for (int col = 0; col < size.X; col++)
                    {
                        if (mask[row * size.X + col])
                        {
                            Set(spot.X + col, spot.Y + row);
                        }
                    }
                }
                // Each placement includes the transparent one-pixel frame: offset and size in
                // canvas units (times the scale of 2), source in atlas pixels.
                var framed = size + 2 * Vector2I.One;
                (lists[slot] ??= new List<(Vector2, Vector2, Rect2, Color)>()).Add(
                    ((Vector2)(min - Vector2I.One) * scale, (Vector2)framed * scale, new Rect2((Vector2)(spot - Vector2I.One), (Vector2)framed), color));
            }
            // Slots with no stamps get an empty array, so Draw can iterate any index.
            for (int i = 0; i < 80; i++)
            {
                _tufts[i] = lists[i]?.ToArray() ?? Array.Empty<(Vector2, Vector2, Rect2, Color)>();
            }
            Texture = ImageTexture.CreateFromImage(Image.CreateFromData(256, height, false, Image.Format.Rgba8, data));

            // Writes 255 to all four channels, giving an opaque white pixel.
            void Set(int col, int row) => Array.Fill(data, (byte)255, (row * 256 + col) * 4, 4);
        }

        public void Draw(CanvasItem canvas, PixelPen pen, float x, float y, float sway, float h)
        {
            // origin is the pen's canvas position for the base point's cell, the same point the
            // cells were recorded against.
            var origin = pen.At(pen.Cell(new Vector2(x, y)));
            // The casts truncate, but sway and the x and y from _Draw are already whole, so they
            // pick the exact baked variant.
            foreach (var (offset, size, source, color) in _tufts[Index((int)sway, (int)x, (int)y, Flower(h))])
            {
                canvas.DrawTextureRectRegion(Texture, new Rect2(origin + offset, size), source, color);
            }
        }
    }
}
