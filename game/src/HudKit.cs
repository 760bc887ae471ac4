using Godot;

namespace TorsaTec.Game;

/// <summary>The faces the race screen's small print is set in: labels and counting numbers.</summary>
public static class HudKit
{
    public static Font Small => UiTheme.LabelSemi;
    public static Font Number => UiTheme.Data;
}
