/*
 * Draws a pill-shaped tab whose fill and text colours depend on On and on whether the light skin
 * is active, with its words in capitals. A left click raises Pressed.
 */
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A section tab: a rounded pill that draws its words in capitals and is
/// lit while it is on.
/// </summary>
public partial class SectionTab : Control {
    public string Words = "";
    public float Px = 1;

    bool _on;
    public bool On {
        get => _on;
        // Redraws only when the value actually changes.
        set { if (_on == value) return; _on = value; QueueRedraw(); }
    }

    public event System.Action Pressed;

    public override void _Ready() {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    public override void _GuiInput(InputEvent e) {
        if (e is InputEventMouseButton m && m.Pressed
            && m.ButtonIndex == MouseButton.Left) {
            // Accepting the click keeps it from reaching controls behind the tab.
            AcceptEvent();
            Pressed?.Invoke();
        }
    }

    public override void _Draw() {
        var inv = MenuStyle.Skin.Light;
        var lit = _on;
        var box = new StyleBoxFlat {
            BgColor = lit ? (inv ? MenuStyle.Navy : MenuStyle.Ink)
                          : MenuStyle.Inset,
            AntiAliasing = true,
        };
        box.SetCornerRadiusAll((int)System.Math.Round(10 * Px));
        DrawStyleBox(box, new Rect2(Vector2.Zero, Size));
        var font = MenuStyle.Display;
        var text = Words.ToUpperInvariant();
        // The text's width is limited to the tab's width less 12 scaled pixels of padding on each
        // side.
        int shrink = MenuStyle.FitSize(text, font, Size.X - 24 * Px,
            (int)System.Math.Round(15 * Px), (int)System.Math.Round(11 * Px));
        var col = lit ? (inv ? Colors.White : MenuStyle.Fill) : MenuStyle.Ink;
        // The baseline sits at (height + ascent − descent) / 2, which centres the glyphs
        // vertically. For example, with a height of 40, an ascent of 12 and a descent of 3, the
        // baseline is at 24.5.
        DrawString(font, new Vector2(12 * Px,
            (Size.Y + font.GetAscent(shrink) - font.GetDescent(shrink)) / 2),
            text, HorizontalAlignment.Left, Size.X - 20 * Px, shrink, col);
    }
}
