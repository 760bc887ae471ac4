using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

public readonly partial struct PixelPen
{
    /// <summary>
    /// A closed polygon's cells, even-odd, each cell taken when its centre is inside. With
    /// <paramref name="into"/> the cells are only marked in the shared grid of that patch (already
    /// cleared by <see cref="Grid"/>), for a rim to be drawn round them; without it they are drawn.
    /// </summary>
    private void Fill(ReadOnlySpan<Godot.Vector2> points, Godot.Color color, Area? into)
    {
        if (points.Length < 3) return;
        float top = float.MaxValue, bottom = float.MinValue;
        var cells = new Godot.Vector2[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            cells[i] = (points[i] - Corner) / Texel;
            top = Math.Min(top, cells[i].Y);
            bottom = Math.Max(bottom, cells[i].Y);
        }
        var cross = new List<float>();
        for (var y = Mathf.FloorToInt(top); y <= Mathf.CeilToInt(bottom); y++)
        {
            var sy = y + 0.5f;
            cross.Clear();
            for (int i = 0, j = cells.Length - 1; i < cells.Length; j = i++)
            {
                Godot.Vector2 a = cells[i], b = cells[j];
                if ((a.Y <= sy) != (b.Y <= sy)) cross.Add(a.X + (sy - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            cross.Sort();
            for (var k = 0; k + 1 < cross.Count; k += 2)
            {
                // Cells whose centres fall between the two crossings: [left, right).
                int left = Mathf.CeilToInt(cross[k] - 0.5f), right = Mathf.CeilToInt(cross[k + 1] - 0.5f);
                if (into is not { } area)
                {
                    Row(left, y, right - left, color);
                    continue;
                }
                if (y < area.Y || y >= area.Y + area.H) continue;
                for (var x = Math.Max(left, area.X); x < Math.Min(right, area.X + area.W); x++)
                    _grid[area.At(x, y)] = Shape;
            }
        }
    }
}
