using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>A clickable panel used for the nature rows and the subject
/// tiles. A left click or the accept action raises <see cref="Picked"/>.
/// The picked panel wears an accent border and a shadow. Any other panel
/// darkens on hover unless it is locked.</summary>
public partial class NatureRow : PanelContainer
{
    /// <summary>Whether this panel is the picked one.</summary>
    public bool On;

    /// <summary>Whether this panel is a grid tile; tiles use the smaller
    /// padding.</summary>
    public bool Tile;

    /// <summary>Whether this panel is locked. A locked panel shows the
    /// arrow cursor and gets no hover tint.</summary>
    public bool Locked;

    /// <summary>Raised on a left click or the accept action.</summary>
    public event Action Picked;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        // The cursor and the colors are fixed here once; a later change to On, Tile or Locked has
        // no effect until the panel is built again.
        MouseDefaultCursorShape = Locked
            ? CursorShape.Arrow : CursorShape.PointingHand;
        FocusMode = FocusModeEnum.All;
        // Every panel, row or tile, is at least one tap target tall.
        CustomMinimumSize = new Vector2(0, CareerTheme.Tap(64));
        // The picked panel is lifted and edged in the accent color.
        Color Ink = On
            ? CareerTheme.WindowFill : CareerTheme.Inset;
        Godot.Color? Bevel = On ? CareerTheme.Accent : null;
        StyleBoxFlat style = CareerTheme.Box(Ink, Bevel, Tile ? 8 : 12, 4, false,
            Math.Max(8, CareerTheme.Skin.Radius - 2));
        if (On)
        {
            style.SetBorderWidthAll(3);
            style.ShadowColor = new Color(CareerTheme.Accent,
                CareerTheme.Skin.Light ? 0.22f : 0.35f);
            style.ShadowSize = 6;
            style.ShadowOffset = new Vector2(0, 2);
        }
        else
        {
            // A transparent border of the same width, so picking a panel
            // does not shift its contents.
            style.BorderColor = new Color(0, 0, 0, 0);
            style.SetBorderWidthAll(3);
        }
        AddThemeStyleboxOverride("panel", style);
        // The hover look: an unpicked panel darkens slightly while the
        // pointer is over it.
        StyleBoxFlat hover = (StyleBoxFlat)style.Duplicate();
        if (!On) hover.BgColor = CareerTheme.Inset.Darkened(.05f);
        MouseEntered += delegate
        {
            // The check runs at each entry, but On is only ever read at ready, so a picked panel
            // never takes the hover look.
            if (!On && !Locked) AddThemeStyleboxOverride("panel", hover);
        };
        MouseExited += delegate
        {
            AddThemeStyleboxOverride("panel", style);
        };
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton m && m.Pressed
            && m.ButtonIndex == MouseButton.Left
            || e.IsActionPressed("ui_accept"))
        {
            // The event is accepted before the callback, so the click does not also reach the
            // containers below the panel.
            AcceptEvent();
            // A locked panel still raises Picked; the lock only changes the cursor and the hover
            // look.
            Picked?.Invoke();
        }
    }
}
