using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

public readonly partial struct PixelPen
{
    /// <summary>
    /// Several ovals drawn as one shape: each row takes the union of the lobes' spans, so where lobes
    /// overlap no cell is drawn twice (a see-through blob has no darker seams).
    /// </summary>
    public void Blob(ReadOnlySpan<(Godot.Vector2 At, Godot.Vector2 Radii)> lobes, Godot.Color color)
    {
        if (lobes.Length == 0) return;
        int top = int.MaxValue, bottom = int.MinValue;
        var cells = new (Godot.Vector2 Center, Godot.Vector2 Span)[lobes.Length];
        for (var i = 0; i < lobes.Length; i++)
        {
            // Lobes under three quarters of a cell are kept a cell wide, as a Dot would draw them.
            var span = new Godot.Vector2(Math.Max(0.75f, lobes[i].Radii.X / Texel), Math.Max(0.75f, lobes[i].Radii.Y / Texel));
            cells[i] = ((lobes[i].At - Corner) / Texel, span);
            top = Math.Min(top, Mathf.FloorToInt(cells[i].Center.Y - span.Y));
            bottom = Math.Max(bottom, Mathf.CeilToInt(cells[i].Center.Y + span.Y));
        }
        var runs = new List<(int Left, int Right)>();
        for (var y = top; y <= bottom; y++)
        {
            runs.Clear();
            foreach (var (center, span) in cells)
            {
                var (left, right) = Span(center, span, y);
                if (right > left) runs.Add((left, right));
            }
            runs.Sort((a, b) => a.Left.CompareTo(b.Left));
            // Overlapping or touching spans merge into one run before they are drawn.
            for (var i = 0; i < runs.Count;)
            {
                var (left, right) = runs[i++];
                while (i < runs.Count && runs[i].Left <= right) right = Math.Max(right, runs[i++].Right);
                Row(left, y, right - left, color);
            }
        }
    }
}
