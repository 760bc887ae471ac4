using Godot;

namespace TorsaTec.Game;

/// <summary>The look of a square tile on the race screen's bands (the move callout's face):
/// its rim and fill tones from the current skin, how far it stands in from the band's corner,
/// and the gap between it and what is drawn beside it.</summary>
public static class TileKit
{
    public static Color Rim => UiTheme.FrameDark;
    public static Color Fill => UiTheme.WindowFill;
    public static Color Inset => UiTheme.Inset;
    public static readonly Vector2 Edge = new(6, 6);
    public const float Gap = 3;
}
