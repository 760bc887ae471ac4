using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Collects circles, rings and polygons into one triangle array, drawn as a single call over a shared
/// white disc texture, and stamps whole discs and rings as single textured rects.
/// </summary>
internal sealed partial class CircleBatch
{
    private const int Segments = 64;

    private const int DiscSize = 512;

    private static CanvasTexture _disc;

    /// <summary>White inside the unit disc, transparent outside.</summary>
    public static CanvasTexture Disc => _disc ??= MakeDisc();

    private static CanvasTexture MakeDisc()
    {
        var circle = new Vector2[Segments + 1];
        const float step = MathF.Tau / Segments;
        for (var i = 0; i <= Segments; i++) {
            var a = i * step;
            circle[i] = new Vector2(MathF.Cos(a), MathF.Sin(a));
        }

        var data = new byte[DiscSize * DiscSize * 4];
        var filled = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(new Span<byte>(data));
        // Fill every pixel with white at zero alpha first, so the nearest filtering never blends a
        // dark edge in; the word order depends on byte order so RGBA bytes come out as FF FF FF 00
        // either way.
        filled.Fill(BitConverter.IsLittleEndian ? 0x00FFFFFFu : 0xFFFFFF00u);
        for (var row = 0; row < DiscSize; row++) {
            var y = (row + 0.5f) / DiscSize * 2f - 1f;
            var widest = -1f;
            for (var i = 0; i < Segments; i++) {
                var a = circle[i];
                var b = circle[i + 1];
                // Segments lying wholly in the left half are skipped
                if (a.X < 0f && b.X < 0f) { continue; }
                if (y < Math.Min(a.Y, b.Y) || y > Math.Max(a.Y, b.Y) || a.Y == b.Y) { continue; }
                widest = Math.Max(widest, a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            // Cell j covers x from 2j/512 - 1 to 2(j + 1)/512 - 1
            var last = Math.Max(0, (int)MathF.Floor((1f - widest) * DiscSize / 2f - 0.5f) + 1);
            // Mirroring: the filled cells run from last up to but not including 512 - last.
            var first = DiscSize - last;
            if (first > last) { filled.Slice(row * DiscSize + last, first - last).Fill(0xFFFFFFFFu); }
        }

        var raster = Image.CreateFromData(DiscSize, DiscSize, false, Image.Format.Rgba8, data);
        return new CanvasTexture {
            DiffuseTexture = ImageTexture.CreateFromImage(raster),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            TextureRepeat = CanvasItem.TextureRepeatEnum.Disabled,
        };
    }

    /// <summary>One draw call for a solid round blob in the given colour.</summary>
    public static void Stamp(CanvasItem canvas, Vector2 centre, float radius, Color color)
    {
        if (radius <= 0f) { return; }
        canvas.DrawTextureRect(Disc, new Rect2(centre.X - radius, centre.Y - radius, 2 * radius, 2 * radius), false, color);
    }

    /// <summary>
    /// One draw call for a ring of the given width, using a cached ring texture; a ring as wide as its
    /// radius or wider is drawn as a plain arc instead.
    /// </summary>
    public static void StampRing(CanvasItem canvas, Vector2 centre, float radius, int points, float width, Color color)
    {
        if (radius <= 0f || width <= 0f) { return; }
        // The picture's inner loop would cross the centre at this width, so the engine's own arc
        // is used instead.
        if (width >= radius) {
            canvas.DrawArc(centre, radius, 0f, MathF.Tau, points, color, width);
            return;
        }
        var (picture, reach) = RingPicture(points, width / radius);
        // The texture spans reach radii on each side, so the rect is scaled by reach rather than
        // by radius.
        var extent = reach * radius;
        canvas.DrawTextureRect(picture, new Rect2(centre.X - extent, centre.Y - extent, 2 * extent, 2 * extent), false, color);
    }

    /// <summary>
    /// The ring texture for <paramref name="points"/> points and a width in radii: white between the outer
    /// and inner loops, transparent elsewhere, with how far the outer loop reaches in radii.
    /// </summary>
    private static (CanvasTexture Disc, float Reach) RingPicture(int points, float width)
    {
        // Cached by width in radii rounded to steps of one part in 512, so ratios closer than
        // that share one 512 by 512 texture and the cache stays bounded.
        width = Math.Max(1f, MathF.Round(width * DiscSize)) / DiscSize;
        if (RingPictures.TryGetValue((points, width), out var picture)) { return picture; }
        var (unit, normals) = RingOf(points);
        var outer = new Vector2[points];
        var inner = new Vector2[points];
        var reach = 0f;
        for (var i = 0; i < points; i++) {
            outer[i] = unit[i] + normals[i] * (width * 0.5f);
            inner[i] = unit[i] - normals[i] * (width * 0.5f);
            reach = Math.Max(reach, Math.Max(
                Math.Max(Math.Abs(outer[i].X), Math.Abs(outer[i].Y)),
                Math.Max(Math.Abs(inner[i].X), Math.Abs(inner[i].Y))));
        }
        // Which loop lies outside depends on the normals' direction, so the further one is made
        // the outer loop before filling.
        if (inner[0].LengthSquared() > outer[0].LengthSquared()) { (outer, inner) = (inner, outer); }

        var data = new byte[DiscSize * DiscSize * 4];
        var filled = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(new Span<byte>(data));
        filled.Fill(BitConverter.IsLittleEndian ? 0x00FFFFFFu : 0xFFFFFF00u);
        // The transparent pixel value, used to hollow out the inner loop after the outer one has
        // been filled white.
        var clear = filled[0];
        for (var row = 0; row < DiscSize; row++) {
            // Rows are spread over -reach to reach rather than -1 to 1, so that a ring whose outer
            // loop sticks out past the unit circle still fits the picture.
            var y = ((row + 0.5f) / DiscSize * 2f - 1f) * reach;
            var (outFrom, outTo) = Pixels(outer, y, reach);
            var (inFrom, inTo) = Pixels(inner, y, reach);
            if (outTo >= outFrom) { filled.Slice(row * DiscSize + outFrom, outTo - outFrom + 1).Fill(0xFFFFFFFFu); }
            if (inTo >= inFrom) { filled.Slice(row * DiscSize + inFrom, inTo - inFrom + 1).Fill(clear); }
        }

        var raster = Image.CreateFromData(DiscSize, DiscSize, false, Image.Format.Rgba8, data);
        var texture = new CanvasTexture {
            DiffuseTexture = ImageTexture.CreateFromImage(raster),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            TextureRepeat = CanvasItem.TextureRepeatEnum.Disabled,
        };
        return RingPictures[(points, width)] = (texture, reach);
    }

    /// <summary>
    /// The first and last pixel cells of a row that lie strictly inside <paramref name="loop"/>'s crossings
    /// at <paramref name="y"/>; an empty range when the row misses the loop.
    /// </summary>
    private static (int From, int To) Pixels(Vector2[] loop, float y, float reach)
    {
        var low = float.MaxValue;
        var high = float.MinValue;
        for (var i = 0; i + 1 < loop.Length; i++) {
            var a = loop[i];
            var b = loop[i + 1];
            if (y < Math.Min(a.Y, b.Y) || y > Math.Max(a.Y, b.Y) || a.Y == b.Y) { continue; }
            var x = a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X);
            low = Math.Min(low, x);
            high = Math.Max(high, x);
        }
        // No edge crossed this row, so the range is empty and callers fill nothing.
        if (high < low) { return (0, -1); }
        // Only cells whose centres lie strictly inside the crossings count, and both ends are
        // clamped to the 512 cells of a row.
        var from = Math.Max(0, (int)MathF.Floor((low / reach + 1f) * DiscSize / 2f - 0.5f) + 1);
        var to = Math.Min(DiscSize - 1, (int)MathF.Ceiling((high / reach + 1f) * DiscSize / 2f - 0.5f) - 1);
        return (from, to);
    }

    /// <summary>
    /// A ring as a triangle strip of <paramref name="width"/> around <paramref name="centre"/>,
    /// optionally transformed by <paramref name="by"/>.
    /// </summary>
    public void Ring(CanvasItem canvas, Vector2 centre, float radius, int points, Color color, float width,
        Transform2D? by = null)
    {
        var (unit, normals) = RingOf(points);
        // A strip of 2n vertices gives 2n - 2 triangles, three indices each.
        Room(2 * points, 3 * (2 * points - 2));
        var first = _vertices;
        var turn = by ?? Transform2D.Identity;
        var half = width * 0.5f;
        for (var i = 0; i < points; i++) {
            var on = centre + unit[i] * radius;
            var off = normals[i] * half;
            _points[first + 2 * i] = Apply(turn, on.X + off.X, on.Y + off.Y);
            _points[first + 2 * i + 1] = Apply(turn, on.X - off.X, on.Y - off.Y);
            _colors[first + 2 * i] = _colors[first + 2 * i + 1] = color;
            // Pointing the UV at the disc's white centre lets untextured shapes share the same
            // draw call as the circles.
            _uvs[first + 2 * i] = _uvs[first + 2 * i + 1] = Middle;
        }
        // Consecutive triples of the alternating outer and inner vertices build the strip; only
        // the winding differs between neighbouring triangles.
        for (var i = 0; i + 2 < 2 * points; i++) {
            _indices[_count++] = first + i;
            _indices[_count++] = first + i + 1;
            _indices[_count++] = first + i + 2;
        }
        _vertices += 2 * points;
    }

    /// <summary>
    /// An arc from <paramref name="from"/> to <paramref name="to"/> radians, drawn as a polyline of
    /// <paramref name="points"/> points; fewer than two points draw nothing.
    /// </summary>
    public void Arc(Vector2 centre, float radius, float from, float to, int points, Color color, float width)
    {
        if (points < 2) { return; }
        // Up to Segments points are kept on the stack; more go to the heap so a large count cannot
        // overflow the stack.
        Span<Vector2> line = points <= Segments ? stackalloc Vector2[points] : new Vector2[points];
        // The sweep is held to one full turn in either direction.
        var sweep = Math.Clamp(to - from, -MathF.Tau, MathF.Tau);
        for (var i = 0; i < points; i++) {
            var a = i / (points - 1f) * sweep + from;
            line[i] = centre + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
        }
        Polyline(line, color, width);
    }

    /// <summary>The disc's centre, where it is white: the texture coordinate for every vertex that is not part of a circle's quad.</summary>
    private static readonly Vector2 Middle = new(0.5f, 0.5f);

    /// <summary>Ring textures by point count and width in radii, each with how far it reaches in radii.</summary>
    private static readonly Dictionary<(int Points, float Width), (CanvasTexture Disc, float Reach)> RingPictures = [];

    /// <summary>Closed unit loops and their edge normals, by point count.</summary>
    private static readonly Dictionary<int, (Vector2[] Loop, Vector2[] Normals)> Rings = [];

    /// <summary>A closed unit loop of <paramref name="points"/> points and its edge normals, cached by count.</summary>
    private static (Vector2[] Loop, Vector2[] Normals) RingOf(int points)
    {
        if (Rings.TryGetValue(points, out var ring)) { return ring; }
        var unit = new Vector2[points];
        for (var i = 0; i < points; i++) {
            // Dividing by points - 1 makes the last point land back on the first, closing the
            // loop; one point divides by zero.
            var a = i / (points - 1f) * MathF.Tau;
            unit[i] = new Vector2(MathF.Cos(a), MathF.Sin(a));
        }
        var normals = new Vector2[points];
        EdgesOf(unit, normals);
        return Rings[points] = (unit, normals);
    }

    /// <summary>The mitred offset at a bend from <paramref name="prev"/> to <paramref name="dir"/>, its scale clamped to three.</summary>
    private static Vector2 EdgeOffset(Vector2 dir, Vector2 prev)
    {
        var squeeze = 1f;
        // The bisector of the two unit directions, built without normalising either one first.
        var step = (prev * dir.Length() - dir * prev.Length()).Normalized();
        var bend = MathF.Sin(MathF.Atan2(step.Cross(prev), step.Dot(prev)));
        if (!Mathf.IsZeroApprox(bend) && !dir.IsEqualApprox(prev)) {
            // Sharp bends would make the mitre very long, so its scale is held to three times the
            // width.
            squeeze = Math.Clamp(1f / bend, -3f, 3f);
        } else {
            // No usable bend: take the perpendicular of the direction
            step = dir.Orthogonal();
        }
        // Directions pointing straight back at each other cancel to zero; the perpendicular is
        // used in that case too.
        if (step.IsZeroApprox()) { step = dir.Orthogonal(); }
        return step * squeeze;
    }

    /// <summary>Vertex and index buffers of the batch in progress; they grow as needed.</summary>
    private Vector2[] _points = new Vector2[4 * 128];
    private Color[] _colors = new Color[4 * 128];
    private Vector2[] _uvs = new Vector2[4 * 128];
    private int[] _indices = new int[8 * 128];

    private int _vertices;
    private int _count;

    /// <summary>One batch shared by the places that draw round things.</summary>
    public static readonly CircleBatch Shared = new();

    /// <summary>A filled circle as one textured quad, optionally transformed by <paramref name="by"/>.</summary>
    public void Circle(CanvasItem canvas, Vector2 centre, float radius, Color color, Transform2D? by = null)
    {
        if (radius <= 0f) { return; }
        Room(4, 6);
        var first = _vertices;
        var turn = by ?? Transform2D.Identity;
        var (left, top) = (centre.X - radius, centre.Y - radius);
        var (right, bottom) = (centre.X + radius, centre.Y + radius);
        _points[first] = Apply(turn, left, top);
        _points[first + 1] = Apply(turn, right, top);
        _points[first + 2] = Apply(turn, right, bottom);
        _points[first + 3] = Apply(turn, left, bottom);
        _uvs[first] = Vector2.Zero;
        _uvs[first + 1] = Vector2.Right;
        // Corners map to the corners of the disc texture, so the quad shows a round blob and clear
        // corners.
        _uvs[first + 2] = Vector2.One;
        _uvs[first + 3] = Vector2.Down;
        _colors[first] = _colors[first + 1] = _colors[first + 2] = _colors[first + 3] = color;
        // Two triangles, a-b-c and a-c-d, share the diagonal from the first corner to the third.
        Quad(first, first + 1, first + 2, first + 3);
        _vertices += 4;
    }
    /// <summary>Whether anything waits to be flushed.</summary>
    public bool Pending => _count > 0;

    /// <summary>A filled polygon, triangulated; nothing is added when it cannot be triangulated.</summary>
    public void Polygon(Vector2[] points, Color color)
    {
        if (points.Length < 3) { return; }
        var cut = Geometry2D.TriangulatePolygon(points);
        if (cut.Length == 0) { return; }
        // Indices are given relative to the polygon's own points, so they are offset by first when
        // copied.
        Room(points.Length, cut.Length);
        var first = _vertices;
        for (var i = 0; i < points.Length; i++) {
            _points[first + i] = points[i];
            _colors[first + i] = color;
            _uvs[first + i] = Middle;
        }
        foreach (var i in cut) { _indices[_count++] = first + i; }
        _vertices += points.Length;
    }

    /// <summary>Everything drawn since the last <see cref="Flush"/> goes out as one call and the batch starts again from empty.</summary>
    public void Flush(CanvasItem canvas)
    {
        if (_count == 0) { return; }
        // Copies are taken because the buffers are reused after this call and are larger than what
        // was filled.
        RenderingServer.CanvasItemAddTriangleArray(canvas.GetCanvasItem(),
            _indices.AsSpan(0, _count).ToArray(), _points.AsSpan(0, _vertices).ToArray(), _colors.AsSpan(0, _vertices).ToArray(),
            _uvs.AsSpan(0, _vertices).ToArray(), null, null, Disc.GetRid());
        // Resetting the counts keeps the arrays, so later batches reuse them without allocating
        // again.
        _vertices = 0;
        _count = 0;
    }

    /// <summary>A transform's linear part then its translation, applied to one point.</summary>
    private static Vector2 Apply(in Transform2D xf, float x, float y) =>
        new(xf.X.X * x + xf.Y.X * y + xf.Origin.X, xf.X.Y * x + xf.Y.Y * y + xf.Origin.Y);

    /// <summary>
    /// The diagonal from a to c is shared by both triangles.
    /// </summary>
    private void Quad(int a, int b, int c, int d) =>
        (_indices[_count++], _indices[_count++], _indices[_count++], _indices[_count++], _indices[_count++], _indices[_count++]) =
        (a, b, c, a, c, d);

    private void Room(int vertices, int indices)
    {
        if (_vertices + vertices > _points.Length) {
            // Growing by at least double keeps appends cheap overall, and a single request larger
            // than that is still met in full.
            var size = Math.Max(_points.Length * 2, _vertices + vertices);
            Array.Resize(ref _points, size);
            Array.Resize(ref _colors, size);
            Array.Resize(ref _uvs, size);
        }
        if (_count + indices > _indices.Length) { Array.Resize(ref _indices, Math.Max(_indices.Length * 2, _count + indices)); }
    }
}
