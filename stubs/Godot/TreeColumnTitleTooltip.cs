// Stand-in for Tree.SetColumnTitleTooltipText (engines newer than 4.4.1), which GodotSharp 4.4.1
// lacks: the tooltip over a column's title. Here the text is kept as the tree's metadata; the 4.4
// engine shows no title tooltips.
namespace Godot;

public static class TreeColumnTitleTooltip
{
    /// <summary>Sets the tooltip of a column's title.</summary>
    public static void SetColumnTitleTooltipText(this Tree tree, int column, string text) =>
        tree.SetMeta($"column_title_tooltip_{column}", text);
}
