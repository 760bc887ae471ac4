using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Selectable bag slot: a hot PanelContainer that fires Pressed for a left-click over its whole
/// area. It builds its own "panel" style: a translucent inset fill normally, an Accent border on
/// hover, and a solid inset fill with a thicker Accent border when selected.
/// </summary>
public partial class BagPick : PanelContainer
{
    private bool _selected, _hot;
    public bool Selected
    {
        get => _selected;
        set
        {
            _selected = value;
            Restyle();
        }
    }

    public event System.Action? Pressed;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        MouseEntered += () =>
        {
            _hot = true;
            Restyle();
        };
        MouseExited += () =>
        {
            _hot = false;
            Restyle();
        };
        GuiInput += e =>
        {
            // Only a left-button press counts; releases, motion and other buttons fall through, so
            // Pressed fires once per click.
            if (e is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left)
                return;
            // Consumed so an enclosing control does not also react to the same click.
            AcceptEvent();
            Pressed?.Invoke();
        };
        Restyle();
    }

    private void Restyle()
    {
        var normal = _selected
            ? CareerTheme.Box(CareerTheme.Inset, CareerTheme.Accent, 12, 6, radius: 10)
            : CareerTheme.Box(
                CareerTheme.Skin.Light ? new Color(CareerTheme.Inset, 0.35f) : new Color(CareerTheme.Inset, 0.45f),
                _hot ? CareerTheme.Accent : null,
                12,
                6,
                radius: 10
            );
        // Border width carries the state: 3 when selected, 2 on hover, 0 otherwise, so a hover
        // border never shows over a selected slot.
        normal.SetBorderWidthAll(_selected ? 3 : _hot ? 2 : 0);
        // Rebuilt and replaced on every state change, so the slot never shares a style box with
        // anything else.
        AddThemeStyleboxOverride("panel", normal);
    }
}
