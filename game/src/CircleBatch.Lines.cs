using System;
using Godot;

namespace TorsaTec.Game;

internal sealed partial class CircleBatch
{
    /// <summary>
    /// Each point's offset to the edge of a line through <paramref name="line"/>: the perpendicular at
    /// the ends and the mitred bend between. A line that ends where it starts is a loop, and its ends
    /// bend into each other.
    /// </summary>
    private static void EdgesOf(ReadOnlySpan<Vector2> line, Span<Vector2> normals)
    {
        var n = line.Length;
        if (n < 2) { if (n == 1) { normals[0] = Vector2.Zero; } return; }
        var loop = n > 2 && line[0].IsEqualApprox(line[n - 1]);
        for (var i = 0; i < n; i++) {
            Vector2 prev, dir;
            if (i == 0) {
                dir = line[1] - line[0];
                prev = loop ? line[0] - line[n - 2] : dir;
            } else if (i == n - 1) {
                prev = line[i] - line[i - 1];
                dir = loop ? line[1] - line[0] : prev;
            } else {
                prev = line[i] - line[i - 1];
                dir = line[i + 1] - line[i];
            }
            normals[i] = prev.IsEqualApprox(dir) || prev.IsZeroApprox() ? dir.Normalized().Orthogonal() : EdgeOffset(dir, prev);
        }
    }

    /// <summary>A line <paramref name="width"/> wide through the points, as a triangle strip; fewer than
    /// two points draw nothing.</summary>
    public void Polyline(ReadOnlySpan<Vector2> points, Color color, float width)
    {
        var n = points.Length;
        if (n < 2) { return; }
        Span<Vector2> normals = n <= Segments ? stackalloc Vector2[n] : new Vector2[n];
        EdgesOf(points, normals);
        Room(2 * n, 3 * (2 * n - 2));
        var first = _vertices;
        var half = width * 0.5f;
        for (var i = 0; i < n; i++) {
            var off = normals[i] * half;
            _points[first + 2 * i] = points[i] + off;
            _points[first + 2 * i + 1] = points[i] - off;
            _colors[first + 2 * i] = _colors[first + 2 * i + 1] = color;
            _uvs[first + 2 * i] = _uvs[first + 2 * i + 1] = Middle;
        }
        for (var i = 0; i + 2 < 2 * n; i++) {
            _indices[_count++] = first + i;
            _indices[_count++] = first + i + 1;
            _indices[_count++] = first + i + 2;
        }
        _vertices += 2 * n;
    }
}
