/*
 * Round icon button drawn entirely in code: focus sets a highlight flag, and _Draw uses that flag
 * to swap a dark drop shadow for an accent glow with a border. A left click or the accept action
 * plays a select sound and then raises Pressed. Hovering takes focus only when
 * MenuInput.PointerMoved is true.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>A round chip button with an icon and focus ring.</summary>
public partial class MenuIconButton : Control
{
    public event Action Pressed;

    public string IconName = "gear";
    public float IconSize = 24f;
    /// <summary>
    /// True while focused; read only by _Draw to choose the highlighted style.
    /// </summary>
    private bool _hot;

    public MenuIconButton()
    {
        FocusMode = FocusModeEnum.All;
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(48, 48);
        TouchTargets.Grow(this);
    }

    public override void _Ready()
    {
        // Godot caches _Draw output, so each focus change must call QueueRedraw or the glow would
        // not update.
        FocusEntered += () => { _hot = true; MenuSound.Play("move"); QueueRedraw(); };
        FocusExited += () => { _hot = false; QueueRedraw(); };
        // Hover grabs focus instead of setting _hot directly, so mouse and keyboard share one
        // highlight path and the move sound comes from FocusEntered.
        MouseEntered += () => { if (!HasFocus() && MenuInput.PointerMoved) GrabFocus(); };
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only the press counts, not the release; AcceptEvent keeps parent controls from also
        // handling it.
        if ((e is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left) ||
            e.IsActionPressed("ui_accept"))
        {
            AcceptEvent();
            MenuSound.Play("select");
            Pressed?.Invoke();
        }
    }

    public override void _Draw()
    {
        var c = Size / 2f;
        // Half the shorter side as corner radius gives a circle on a square button, e.g. 24 on the
        // default 48x48.
        float r = Mathf.Min(Size.X, Size.Y) / 2f;
        var sb = new StyleBoxFlat
        {
            BgColor = new Color(MenuStyle.Fill, 0.94f), AntiAliasing = true,
            ShadowColor = _hot ? new Color(MenuStyle.Accent, 0.55f)
                               : new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.22f : 0.45f),
            ShadowSize = _hot ? 14 : 8,
            ShadowOffset = _hot ? Vector2.Zero : new Vector2(0, 4),
        };
        sb.SetCornerRadiusAll((int)r);
        if (_hot) { sb.BorderColor = MenuStyle.Accent; sb.SetBorderWidthAll(3); }
        DrawStyleBox(sb, new Rect2(Vector2.Zero, Size));
        // Centers the icon: IconSize 24 on a 48x48 button gives a rect at (12,12). The false
        // disables tiling, and Ink tints the texture.
        DrawTextureRect(MenuStyle.Icon(IconName), new Rect2(c - new Vector2(IconSize, IconSize) / 2f,
            new Vector2(IconSize, IconSize)), false, MenuStyle.Ink);
    }
}
