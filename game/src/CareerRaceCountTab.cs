using Godot;

namespace TorsaTec.Game;

// A tiny beveled pill that sticks out ~9px above the top-right corner of whatever
// button it's placed on. It shows how many next-level races this race counts toward,
// plus a planned/closed marker when a plan state is given. It is mouse-passthrough,
// so it never changes what the button does.
public partial class CareerRaceCountTab : Control
{
    private HBoxContainer? _chip;

    public override void _Ready()
    {
        // Mouse-transparent and drawn above the button.
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 1;
        ItemRectChanged += Place; // re-place whenever this control's rect changes
    }

    public void Show(int races, bool? plan = null)
    {
        // The old pill is freed later, not now, so drop the reference at once and never re-place
        // it.
        _chip?.QueueFree();
        _chip = null;
        // With no races and no plan state, no pill is shown.
        if (races <= 0 && plan == null) return;
        _chip = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _chip.AddThemeConstantOverride("separation", 6);
        if (plan != null)
            _chip.AddChild(plan.Value ? CareerTheme.Chip(GameText.Get("calendar.tile.planned"), CareerTheme.Gem, 14)
                                       : CareerTheme.Chip(GameText.Get("flow.race-picker.plan-closed"), CareerTheme.Bad, 14));
        if (races > 0)
            _chip.AddChild(CareerTheme.Chip(GameText.Format("flow.race-picker.races", races), CareerTheme.Accent, 14, CareerTheme.OnAccent));
        // Re-place once the chips settle their size, since the first minimum size can be stale.
        _chip.Resized += Place;
        AddChild(_chip);
        Place();
    }

    private void Place()
    {
        // Placement is relative to the parent Control, so without one it is skipped.
        if (_chip is null || GetParent() is not Control host) return;
        var pill = _chip.GetCombinedMinimumSize();
        _chip.Size = pill;  // a plain child's rect isn't the pill's minimum size, so pin it
        // Converts host coordinates to local ones by subtracting this control's Position. The
        // pill's right edge sits 16px inside the host's right edge, and its bottom sits 9px below
        // the host's top. For a 24px-tall pill, its top lands at host y = -15.
        _chip.Position = new Vector2(host.Size.X - Position.X - 16 - pill.X, -Position.Y - pill.Y + 9);
    }
}
