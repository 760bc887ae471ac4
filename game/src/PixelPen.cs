using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A pixel-art drawing kit. Every shape lands as flat runs of <see cref="Texel"/>-sized cells on one
/// grid seeded at <see cref="Corner"/>. Partial alphas dither with an ordered Bayer matrix. Runs are
/// recorded into <see cref="Into"/> when it is set, else drawn with <see cref="Sheet"/> or straight
/// onto <see cref="Canvas"/>.
/// </summary>
public readonly partial struct PixelPen
{
    /// <summary>What a shape marks in the grid.</summary>
    private const byte Shape = 1;

    /// <summary>What a rim marks in the grid.</summary>
    private const byte Edge = 2;

    /// <summary>Bayer 4x4 thresholds, 0..15, as four rows.</summary>
    private static readonly int[] Bayer = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

    /// <summary>
    /// Scratch marks shared by every pen, since the struct holds no state of its own; it only grows
    /// and is reused, so drawing is not reentrant or thread-safe.
    /// </summary>
    private static byte[] _grid = new byte[1024];

    /// <summary>
    /// Hands back the first W*H bytes zeroed; growth at least doubles, so a run of slightly larger
    /// areas does not reallocate each time.
    /// </summary>
    private static Span<byte> Grid(Area area)
    {
        var count = area.W * area.H;
        if (_grid.Length < count) _grid = new byte[Math.Max(count, 2 * _grid.Length)];
        var tiles = _grid.AsSpan(0, count);
        tiles.Clear();
        return tiles;
    }

    public readonly Godot.CanvasItem Canvas;

    /// <summary>One grid cell's size.</summary>
    public readonly float Texel;

    /// <summary>The grid's origin.</summary>
    public readonly Godot.Vector2 Corner;

    /// <summary>Whether partial alphas dither with the Bayer matrix, or draw as they are.</summary>
    public readonly bool Dither;

    /// <summary>The texture each run is drawn with, or null to draw plain rects.</summary>
    public readonly Godot.Texture2D Sheet;

    /// <summary>The region of <see cref="Sheet"/> each run samples.</summary>
    public readonly Godot.Rect2 SheetDot;

    /// <summary>The runs a piece records. Null draws them instead.</summary>
    public readonly List<(Godot.Rect2 Rect, Godot.Color Color)> Into;

    public PixelPen(Godot.CanvasItem canvas, float texel = 1f, Godot.Vector2 corner = default,
        bool dither = true, Godot.Texture2D sheet = null, Godot.Rect2 sheetDot = default,
        List<(Godot.Rect2 Rect, Godot.Color Color)> into = null)
    {
        Canvas = canvas;
        Texel = texel;
        Corner = corner;
        Dither = dither;
        Sheet = sheet;
        SheetDot = sheetDot;
        Into = into;
    }

    /// <summary>Where the pen lands: the recording run if there is one, else the sheet or the canvas.</summary>
    private void Put(Godot.Rect2 rect, Godot.Color color)
    {
        if (Into != null)
        {
            Into.Add((rect, color));
        }
        else if (Sheet != null)
        {
            Canvas.DrawTextureRectRegion(Sheet, rect, SheetDot, color);
        }
        else
        {
            Canvas.DrawRect(rect, color);
        }
    }

    /// <summary>The grid cell a world point rests in.</summary>
    public Godot.Vector2I Cell(Godot.Vector2 at)
    {
        return (Godot.Vector2I)((at - Corner) / Texel).Floor();
    }

    /// <summary>A cell's corner, in world space.</summary>
    public Godot.Vector2 At(Godot.Vector2I cell)
    {
        return Corner + (Godot.Vector2)cell * Texel;
    }

    /// <summary>The alpha a cell draws at.</summary>
    public float Alpha(int x, int y, float alpha)
    {
        // Opaque colours, and any colour when dithering is off, skip the pattern entirely.
        if (!Dither || alpha >= 1f) return alpha;
        // The alpha snaps to a half step, the cell's own Bayer threshold deciding which.
        var pattern = (Bayer[(y & 3) * 4 + (x & 3)] + 0.5f) / 16f;
        // The result is always 0, 0.5 or 1: with alpha 0.3, cells whose threshold is below 0.4
        // draw at 0.5 and the rest vanish.
        return Math.Min(1f, Mathf.Floor(alpha * 2f + pattern) / 2f);
    }

    /// <summary>One band of cells, as runs.</summary>
    public void Row(int x, int y, int count, Godot.Color color)
    {
        // Empty or fully transparent bands put nothing, so recorders never see zero-size or
        // invisible rects.
        if (count <= 0 || color.A <= 0f) return;
        // A band with one alpha for every cell goes out as a single rect.
        if (!Dither || color.A >= 1f)
        {
            Put(new Godot.Rect2(At(new Vector2I(x, y)), new Godot.Vector2(count * Texel, Texel)), color);
            return;
        }
        var start = x;
        var current = Alpha(x, y, color.A);
        // The loop runs one past the last cell so the final run is flushed by the sentinel below.
        for (var i = x + 1; i <= x + count; i++)
        {
            // The run's end counts as a new alpha, which closes it.
            var next = i < x + count ? Alpha(i, y, color.A) : -1f;
            if (next == current) continue;
            // Cells that dither down to zero alpha leave a gap rather than a transparent rect.
            if (current > 0f)
            {
                Put(new Godot.Rect2(At(new Vector2I(start, y)), new Godot.Vector2((i - start) * Texel, Texel)),
                    new Godot.Color(color, current));
            }

            start = i;
            current = next;
        }
    }

    /// <summary>A square of <paramref name="size"/> cells a side around the cell holding
    /// <paramref name="at"/>.</summary>
    public void Dot(Godot.Vector2 at, Godot.Color color, int size = 1)
    {
        // Even sizes lean to the upper left: size 2 covers the held cell and the ones right and
        // below.
        var corner = Cell(at) - new Vector2I((size - 1) / 2, (size - 1) / 2);
        for (var i = 0; i < size; i++) Row(corner.X, corner.Y + i, size, color);
    }

    /// <summary>An axis-aligned rectangle, its edges landing on its own cells.</summary>
    public void Box(Godot.Rect2 rect, Godot.Color color)
    {
        // The far corner is nudged inward so a rect ending exactly on a cell boundary does not
        // claim the next cell.
        Godot.Vector2I corner = Cell(rect.Position), far = Cell(rect.End - new Godot.Vector2(0.001f, 0.001f));
        for (var y = corner.Y; y <= far.Y; y++) Row(corner.X, y, far.X - corner.X + 1, color);
    }

    public void Oval(Godot.Vector2 at, Godot.Vector2 radii, Godot.Color color)
    {
        Godot.Vector2 center = (at - Corner) / Texel, span = radii / Texel;
        // Under three quarters of a cell in either radius the ellipse would round to nothing or a
        // sliver, so it draws as one cell.
        if (span.X < 0.75f || span.Y < 0.75f)
        {
            Dot(at, color);
            return;
        }

        // Floor and ceiling bound every row that could touch the ellipse; rows outside it come
        // back empty from Span.
        var top = Mathf.FloorToInt(center.Y - span.Y);
        var bottom = Mathf.CeilToInt(center.Y + span.Y);
        for (var y = top; y <= bottom; y++)
        {
            (var left, var right) = Span(center, span, y);
            // Empty spans give a count of zero or less, which Row ignores.
            Row(left, y, right - left, color);
        }
    }

    /// <summary>The cells an ellipse's row holds: x in [left, right).</summary>
    private static (int Left, int Right) Span(Godot.Vector2 center, Godot.Vector2 radii, int y)
    {
        // A row's half-width at its centre line.
        var offset = (y + 0.5f - center.Y) / radii.Y;
        // Rows whose centre line lies outside the ellipse hold no cells.
        if (offset * offset > 1f) return (0, 0);
        var reach = radii.X * Mathf.Sqrt(1f - offset * offset);
        // A cell is kept when its centre lies within reach: centre 5, reach 2 gives cells 3 and 4
        // through 6, i.e. [3, 7).
        return (Mathf.FloorToInt(center.X - reach - 0.5f) + 1, Mathf.CeilToInt(center.X + reach - 0.5f));
    }

    public void Disc(Godot.Vector2 at, float radius, Godot.Color color)
    {
        Oval(at, new Godot.Vector2(radius, radius), color);
    }

    /// <summary>A ring <paramref name="width"/> cells thick: whole, or with <paramref name="half"/> only
    /// the rows on that side of its centre.</summary>
    public void Ring(Godot.Vector2 at, Godot.Vector2 radii, Godot.Color color, int width = 1, int half = 0)
    {
        Godot.Vector2 center = (at - Corner) / Texel, outer = radii / Texel;
        // Below one cell of radius there is no room for a wall and hole, so it draws as one cell.
        if (outer.X < 1f || outer.Y < 1f)
        {
            Dot(at, color);
            return;
        }

        var inner = new Godot.Vector2(outer.X - width, outer.Y - width);
        var top = Mathf.FloorToInt(center.Y - outer.Y);
        var bottom = Mathf.CeilToInt(center.Y + outer.Y);
        for (var y = top; y <= bottom; y++)
        {
            // Half is compared with the sign of the row's centre offset, so 1 keeps rows below the
            // centre and -1 rows above.
            if (half != 0 && Math.Sign(y + 0.5f - center.Y) != half) continue;
            (var left, var right) = Span(center, outer, y);
            if (right <= left) continue;
            int holeLeft, holeRight;
            // A width at least the radius leaves no hole, and the ring fills solid.
            if (inner.X > 0f && inner.Y > 0f)
                (holeLeft, holeRight) = Span(center, inner, y);
            else
                holeLeft = holeRight = 0;
            if (holeRight <= holeLeft)
            {
                Row(left, y, right - left, color);
                continue;
            }

            // At least one cell of wall stays on each side of the hole.
            holeLeft = Math.Max(holeLeft, left + 1);
            holeRight = Math.Min(holeRight, right - 1);
            Row(left, y, holeLeft - left, color);
            Row(holeRight, y, right - holeRight, color);
        }
    }

    /// <summary>A circular ring.</summary>
    public void Ring(Godot.Vector2 at, float radius, Godot.Color color, int width = 1)
    {
        Ring(at, new Godot.Vector2(radius, radius), color, width);
    }

    /// <summary>A straight line, Bresenham over the grid, painting every cell it steps onto. Width is a
    /// whole number of cells, laid across the line's main axis.</summary>
    public void Line(Godot.Vector2 from, Godot.Vector2 to, Godot.Color color, int width = 1)
    {
        Godot.Vector2I cell = Cell(from), last = Cell(to);
        var dx = Math.Abs(last.X - cell.X);
        var dy = -Math.Abs(last.Y - cell.Y);
        var sx = cell.X < last.X ? 1 : -1;
        var sy = cell.Y < last.Y ? 1 : -1;
        var error = dx + dy;
        var x = cell.X;
        var y = cell.Y;
        // Caps any loop at 4096 steps, so an endpoint far off the grid cannot hang drawing.
        var steps = 4096; // The step count caps a runaway endpoint.

        // A 1px line draws as folded runs.
        if (width == 1)
        {
            Runs(cell, last, color);
            return;
        }

        // Steep lines draw one widened row per step; flat lines need the grid, since their steps
        // would overlap horizontally.
        var vertical = -dy > dx;
        // Centres the width on the line, leaning up or left when it is even: width 4 spans offsets
        // -1 to 2.
        var half = -(width - 1) / 2;

        if (vertical)
        {
            while (steps-- > 0)
            {
                Row(x + half, y, width, color);
                if (x == last.X && y == last.Y) break;
                var doubled = 2 * error;
                if (doubled >= dy)
                {
                    error += dy;
                    x += sx;
                }

                if (doubled <= dx)
                {
                    error += dx;
                    y += sy;
                }
            }

            return;
        }

        // A flatter line marks its columns in a grid, then draws it as runs.
        var area = new Area(Math.Min(cell.X, last.X), Math.Min(cell.Y, last.Y) + half, dx + 1, -dy + width);
        var lit = Grid(area);
        while (steps-- > 0)
        {
            for (var i = 0; i < width; i++) lit[area.At(x, y + half + i)] = Shape;
            if (x == last.X && y == last.Y) break;
            var doubled = 2 * error;
            if (doubled >= dy)
            {
                error += dy;
                x += sx;
            }

            if (doubled <= dx)
            {
                error += dx;
                y += sy;
            }
        }

        // The grid merges overlapping steps so each cell is drawn once, which keeps translucent
        // colour from stacking.
        Mask(lit, area, Shape, color);
    }

    /// <summary>A line's 1px runs: consecutive Bresenham steps along one row fold into one run and,
    /// when the colour draws without dithering, steps down one column too.</summary>
    private void Runs(Godot.Vector2I start, Godot.Vector2I end, Godot.Color color)
    {
        if (color.A <= 0f) return;
        var dx = Math.Abs(end.X - start.X);
        var dy = -Math.Abs(end.Y - start.Y);
        var sx = start.X < end.X ? 1 : -1;
        var sy = start.Y < end.Y ? 1 : -1;
        var error = dx + dy;
        var x = start.X;
        var y = start.Y;
        var steps = 4096; // The step count caps a runaway endpoint.
        // Despite its name, this is true when the colour draws uniformly, and only then may
        // vertical steps merge into one rect.
        var dither = !Dither || color.A >= 1f;
        var runX = x;
        var runY = y;
        var endX = x;
        var endY = y;
        var axis = 0;
        while (steps-- > 0)
        {
            // The start cell is already the open run, so the loop steps before testing for a
            // merge.
            if (x == end.X && y == end.Y) break;
            var doubled = 2 * error;
            if (doubled >= dy)
            {
                error += dy;
                x += sx;
            }

            if (doubled <= dx)
            {
                error += dx;
                y += sy;
            }

            // A run grows along one axis only; axis records which, and a step along the other
            // closes it.
            if (axis != 2 && y == endY && x == endX + sx)
            {
                endX = x;
                axis = 1;
            }
            else if (dither && axis != 1 && x == endX && y == endY + sy)
            {
                endY = y;
                axis = 2;
            }
            else
            {
                Run(runX, runY, endX, endY, color);
                var newX = x;
                var newY = y;
                var startX = x;
                var startY = y;
                axis = 0;
                endY = startY;
                endX = startX;
                runY = newY;
                runX = newX;
            }
        }

        // The last open run is never closed inside the loop, so it is flushed here.
        Run(runX, runY, endX, endY, color);
    }

    /// <summary>One folded 1px run: a row of cells, or a single column drawn as one rect.</summary>
    private void Run(int x0, int y0, int x1, int y1, Godot.Color color)
    {
        // Rows go through Row so their cells still dither; columns only arise for uniform colours.
        if (y0 == y1)
        {
            Row(Math.Min(x0, x1), y0, Math.Abs(x1 - x0) + 1, color);
            return;
        }

        Put(new Godot.Rect2(At(new Vector2I(x0, Math.Min(y0, y1))), new Godot.Vector2(Texel, (Math.Abs(y1 - y0) + 1) * Texel)), color);
    }

    /// <summary>An open polyline through <paramref name="points"/>: every segment's Bresenham cells,
    /// each drawn once, and with <paramref name="edge"/> a rim around them drawn first.</summary>
    public void Path(ReadOnlySpan<Godot.Vector2> points, Godot.Color color, Godot.Color? edge = null)
    {
        if (points.Length == 0) return;
        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = int.MinValue;
        var maxY = int.MinValue;
        foreach (var point in points)
        {
            var cell = Cell(point);
            minX = Math.Min(minX, cell.X);
            minY = Math.Min(minY, cell.Y);
            maxX = Math.Max(maxX, cell.X);
            maxY = Math.Max(maxY, cell.Y);
        }

        // Without the margin, rim marks beside edge cells would fall outside the patch.
        var margin = edge.HasValue ? 1 : 0; // A rim reaches a cell past the path.
        var area = new Area(minX - margin, minY - margin, maxX - minX + 1 + 2 * margin,
            maxY - minY + 1 + 2 * margin);
        var lit = Grid(area);

        for (var i = 1; i < points.Length; i++)
        {
            var a = Cell(points[i - 1]);
            var b = Cell(points[i]);
            var dx = Math.Abs(b.X - a.X);
            var dy = -Math.Abs(b.Y - a.Y);
            var sx = a.X < b.X ? 1 : -1;
            var sy = a.Y < b.Y ? 1 : -1;
            var error = dx + dy;
            var steps = 4096;
            while (steps-- > 0)
            {
                lit[area.At(a.X, a.Y)] = Shape;
                // Every segment re-marks its start cell, harmless since marks are just set.
                if (a == b) break;
                var doubled = 2 * error;
                if (doubled >= dy)
                {
                    error += dy;
                    a.X += sx;
                }

                if (doubled <= dx)
                {
                    error += dx;
                    a.Y += sy;
                }
            }
        }

        // A single point has no segment, so its cell is marked here.
        if (points.Length == 1) lit[area.At(Cell(points[0]).X, Cell(points[0]).Y)] = Shape;

        // The rim is drawn before the shape so the shape lands on top.
        if (edge.HasValue)
        {
            Rim(lit, area, edge.Value);
        }

        Mask(lit, area, Shape, color);
    }

    /// <summary>Marks every free cell beside a shape cell as rim, then draws the rim.</summary>
    private void Rim(Span<byte> grid, Area area, Godot.Color color)
    {
        var width = area.W;
        // Skips the first and last rows so the vertical neighbours stay in bounds; side neighbours
        // of edge cells wrap to the adjoining row, which callers avoid by leaving a free margin.
        for (var i = width; i < grid.Length - width; i++)
        {
            if (grid[i] != Shape) continue;
            if (grid[i - 1] == 0) grid[i - 1] = Edge;
            if (grid[i + 1] == 0) grid[i + 1] = Edge;
            if (grid[i - width] == 0) grid[i - width] = Edge;
            if (grid[i + width] == 0) grid[i + width] = Edge;
        }

        Mask(grid, area, Edge, color);
    }

    /// <summary>Draws every cell of the grid holding <paramref name="mark"/>, as rows, or as columns when
    /// an undithered colour needs fewer runs that way.</summary>
    private void Mask(ReadOnlySpan<byte> grid, Area area, byte mark, Godot.Color color)
    {
        if (color.A <= 0f) return;
        var width = area.W;
        var height = area.H;
        var columns = false;
        // Dithered colours always go by rows, since a column rect would give its cells one alpha.
        if (!Dither || color.A >= 1f)
        {
            var rowRuns = 0;
            var columnRuns = 0;
            for (var i = 0; i < grid.Length; i++)
            {
                if (grid[i] != mark) continue;
                // A cell opens a row run at the row start or after a different mark; likewise a
                // column run below.
                if (i % width == 0 || grid[i - 1] != mark) rowRuns++;
                if (i < width || grid[i - width] != mark) columnRuns++;
            }

            // Ties keep rows.
            columns = columnRuns < rowRuns;
        }

        if (columns)
        {
            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < height; y++)
                {
                    if (grid[y * width + x] != mark) continue;
                    var end = y;
                    while (end + 1 < height && grid[(end + 1) * width + x] == mark) end++;
                    Put(new Godot.Rect2(At(new Vector2I(area.X + x, area.Y + y)), new Godot.Vector2(Texel, (end - y + 1) * Texel)), color);
                    y = end;
                }
            }

            return;
        }

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (grid[y * width + x] != mark) continue;
                var end = x;
                while (end + 1 < width && grid[y * width + end + 1] == mark) end++;
                Row(area.X + x, area.Y + y, end - x + 1, color);
                x = end;
            }
        }
    }

    /// <summary>A closed polygon through <paramref name="points"/>, filled.</summary>
    public void Polygon(ReadOnlySpan<Godot.Vector2> points, Godot.Color color)
    {
        Fill(points, color, null);
    }

    /// <summary>A star: <paramref name="points"/> rays alternating <paramref name="outer"/> and
    /// <paramref name="inner"/> reach about <paramref name="at"/>, the first ray at angle
    /// <paramref name="turn"/>; filled with <paramref name="fill"/>, and with <paramref name="edge"/> a rim
    /// around its silhouette drawn first.</summary>
    public void Star(Godot.Vector2 at, float outer, float inner, int points, float turn, Godot.Color fill, Godot.Color? edge = null)
    {
        // Under two points there is no star to draw.
        if (outer <= 0f || points < 2) return;
        Span<Godot.Vector2> corners = stackalloc Godot.Vector2[2 * points];
        for (var i = 0; i < corners.Length; i++)
            corners[i] = at + Godot.Vector2.Right.Rotated(turn + i * Mathf.Pi / points) * (i % 2 == 0 ? outer : inner);

        if (edge.HasValue)
        {
            // Two cells of slack beyond the outer radius leave room for the rim and keep it clear
            // of the patch border.
            var side = Mathf.CeilToInt(outer / Texel) + 2;
            Godot.Vector2I cell = Cell(at);
            var area = new Area(cell.X - side, cell.Y - side, 2 * side + 1, 2 * side + 1);
            var lit = Grid(area);
            // With an area, Fill presumably marks the silhouette into the grid rather than drawing
            // it; the fill proper follows after the rim.
            Fill(corners, fill, area);
            Rim(lit, area, edge.Value);
        }

        Fill(corners, fill, null);
    }

    /// <summary>A four-armed sparkle: each row's half-width shrinks with the square of its distance from
    /// the centre. <paramref name="edge"/> draws an outline a cell around it first, and
    /// <paramref name="core"/> a centre cell on top.</summary>
    public void Sparkle(Godot.Vector2 at, int arm, Godot.Color color, Godot.Color? core = null, Godot.Color? edge = null)
    {
        if (arm < 1) return;
        Godot.Vector2I cell = Cell(at);

        if (edge.HasValue)
        {
            for (var row = -arm - 1; row <= arm + 1; row++)
            {
                var reach = Half(Math.Abs(row));
                // The outline row covers this row's arm plus one and its neighbours' arms, so
                // diagonal steps in the silhouette stay enclosed.
                var bevel = Math.Max(reach < 0 ? -1 : reach + 1, Math.Max(Half(Math.Abs(row - 1)), Half(Math.Abs(row + 1))));
                if (bevel >= 0) Row(cell.X - bevel, cell.Y + row, 2 * bevel + 1, edge.Value);
            }
        }

        for (var row = -arm; row <= arm; row++)
        {
            var reach = Half(Math.Abs(row));
            Row(cell.X - reach, cell.Y + row, 2 * reach + 1, color);
        }

        if (core.HasValue) Row(cell.X, cell.Y, 1, core.Value);

        // Half-width falls with the square of distance: arm 4 gives 4, 2, 1, 0, 0 for steps 0 to
        // 4, and -1 past the tip.
        int Half(int step) => step > arm ? -1 : step == 0 ? arm : (int)(arm * Mathf.Pow((float)(arm - step) / arm, 2f));
    }

    /// <summary>A patch of grid cells: its corner cell and its size.</summary>
    private readonly record struct Area(int X, int Y, int W, int H)
    {
        /// <summary>A cell's index in the patch's grid.</summary>
        public int At(int x, int y)
        {
            // Row-major; callers must keep x and y inside the patch.
            return (y - Y) * W + (x - X);
        }
    }
}
