using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>A venue's line in the bill. A Panel rather than a Button, the closed ones too; only an Open
/// row carries the FocusMode that lets ui_accept press it. Hot carries the whole focus treatment (an
/// accent border and shadow) since a Panel draws no focus ring of its own.</summary>
public partial class CampRaceRow : PanelContainer
{
    /// <summary>A venue still Open today: focusable and accepting presses. A closed row only reports
    /// hover.</summary>
    public bool Open = true;

    /// <summary>The left-edge colour while the row is not hot.</summary>
    public Color Edge = Colors.Gray;

    /// <summary>The control the pick points at, if any.</summary>
    public Control? PickSpot;

    private bool _hot;
    /// <summary>
    /// Setting the same value returns early, so repeated assignments do not rebuild the stylebox.
    /// </summary>
    public bool Hot { get => _hot; set { if (_hot == value) return; _hot = value; Restyle(); } }

    /// <summary>Mouse or keyboard found the row: hover needs no click.</summary>
    public event Action? Lit;

    /// <summary>A left click or ui_accept on an Open row.</summary>
    public event Action? Pressed;

    public override void _Ready()
    {
        // STOP, so the row consumes whatever lands on it.
        MouseFilter = MouseFilterEnum.Stop;

        // Open rows get the tap-size minimum height.
        if (Open) CustomMinimumSize = new Vector2(0, CareerTheme.Tap());
        // Only focusable rows can receive ui_accept through _GuiInput.
        FocusMode = Open ? FocusModeEnum.All : FocusModeEnum.None;
        MouseDefaultCursorShape = Open ? CursorShape.PointingHand : CursorShape.Arrow;
        // An Open row answers hover by taking focus, and FocusEntered then raises Lit, so hover
        // and keyboard focus share one path; Lit is invoked directly only when focus is already
        // held or the row is closed.
        MouseEntered += () => { if (!Open) Lit?.Invoke(); else if (!HasFocus()) GrabFocus(); else Lit?.Invoke(); };
        FocusEntered += () => Lit?.Invoke();
        Restyle();
    }

    public override void _GuiInput(InputEvent e)
    {
        if (!Open) return;
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left || e.IsActionPressed("ui_accept"))
        {
            // AcceptEvent stops the click or accept from reaching parent controls.
            AcceptEvent();
            Pressed?.Invoke();
        }
    }

    private void Restyle()
    {
        // Closed rows draw the inset colour at 0.55 alpha to look dimmed.
        var box = CareerTheme.Box(Open ? CareerTheme.Inset : new Color(CareerTheme.Inset, 0.55f), null, 12, 6, false, 8);
        // The left edge shows Edge, or the accent while the row is hot.
        box.BorderColor = _hot ? CareerTheme.Accent : Edge;
        box.BorderWidthLeft = 5;
        // SetBorderWidthAll also overwrites the left border, so the 5-pixel left edge has to be
        // set again after it.
        if (_hot) { box.SetBorderWidthAll(3); box.BorderWidthLeft = 5; box.ShadowColor = new Color(CareerTheme.Accent, 0.45f); box.ShadowSize = 6; }
        box.ContentMarginLeft = 16;
        AddThemeStyleboxOverride("panel", box);
    }
}
