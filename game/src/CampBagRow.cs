using Godot;

namespace TorsaTec.Game;

/// <summary>A row in the camp's bag and info cards.</summary>
public static class CampBagRow
{
    /// <summary>The small chip a row carries at its end: a word on a colour (a badge, a cost).</summary>
    public sealed record Chip(string Text, Color Color);
}
