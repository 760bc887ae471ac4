using Godot;

namespace TorsaTec.Game;

/// The postcard's own palette and box.
public static class CareerPostcardLook
{
    /// <summary>
    /// Fixed colours that do not follow the game's theme or skin.
    /// </summary>
    public static readonly Color Paper = new("f7f1e2");
    public static readonly Color PaperEdge = new("e2d6ba");
    public static readonly Color Ink = new("2b2f45");
    public static readonly Color Muted = new("7d7563");
    public static readonly Color Photo = new("ffffff");
    /// A rubber stamp's ink, meant to read like an ink pad rather than the
    /// game's theme.
    public static readonly Color Stamp = new("c8364a");
    public static readonly Color Gold = new("d99a12");
    public static readonly Color Pin = new("e0457b");

    /// A flat postcard box with even padding and an optional border.
    public static StyleBoxFlat Box(Color fill, int radius, int pad,
        Color? border = null, int borderWidth = 1)
    {
        var box = new StyleBoxFlat
        {
            BgColor = fill,
            AntiAliasing = true,
            ContentMarginLeft = pad,
            ContentMarginRight = pad,
            ContentMarginTop = pad,
            ContentMarginBottom = pad,
        };
        // AntiAliasing is on so rounded corners stay smooth.
        box.SetCornerRadiusAll(radius);
        // Without a border colour, borderWidth is ignored and the box has no border.
        if (border.HasValue)
        {
            box.BorderColor = border.Value;
            box.SetBorderWidthAll(borderWidth);
        }
        return box;
    }
}
