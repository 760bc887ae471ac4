/*
 * Raises Tapped when Taps.Down matches input reaching this control through GUI input, or when
 * Controls.Accept matches input nothing else handled; each path consumes the event before raising.
 */
using System;
using Godot;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
    private enum RowInput
    {
        Tap,
        Keys,
        Pad,
    }
}

public partial class CampTapCatcher : Control
{
    public event Action Tapped;

    public override void _Ready()
    {
        CampLayout.Bleed(this);
        // Stop makes this control keep pointer events for _GuiInput instead of passing them to
        // controls behind it.
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (!Taps.Down(e))
        {
            return;
        }
        AcceptEvent();
        Tapped?.Invoke();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Controls.Accept(e))
        {
            return;
        }
        // Marking handled stops other unhandled-input listeners from acting on the same event.
        GetViewport().SetInputAsHandled();
        Tapped?.Invoke();
    }
}
