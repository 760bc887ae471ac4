/*
 * Draws a pill-shaped bar: a track in the style's inset colour, darkened slightly on light skins,
 * then a fill whose width follows Value over Max.
 */
using Godot;

namespace TorsaTec.Game;

/// <summary>A progress bar in a card's house, drawn from <see cref="MenuStyle"/>.</summary>
public partial class MenuBar : Control
{
    public float Max = 100f;
    public float Value;
    public Color Fill = Colors.White;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        float radius = Size.Y / 2f;
        var rect = new Rect2(Vector2.Zero, Size);
        DrawRoundRect(rect, MenuStyle.Inset.Darkened(MenuStyle.Skin.Light ? 0.04f : 0f), radius);

        // A Max of zero or less draws an empty bar, and Value over Max is clamped, so 150 of 100
        // fills fully.
        float fraction = Max <= 0f ? 0f : Mathf.Clamp(Value / Max, 0f, 1f);
        float width = fraction * Size.X;
        if (width > 0f)
        {
            // The width is raised to the height so the rounded ends never collapse: at 2% of 200
            // by 10, width 4 draws as 10.
            DrawRoundRect(new Rect2(0, 0, Mathf.Max(width, Size.Y), Size.Y), Fill, radius);
        }
    }

    private void DrawRoundRect(Rect2 rect, Color color, float radius)
    {
        var box = new StyleBoxFlat
        {
            BgColor = color,
            AntiAliasing = true,
        };
        box.SetCornerRadiusAll((int)radius);
        DrawStyleBox(box, rect);
    }
}
