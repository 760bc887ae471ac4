using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>A field's savvy tab, riding its top-left corner: the chip built by CareerSavvyLook
/// for the field. Called with what's known about the field, the tab shows or hides the chip.
/// The tab owns the chip's layout and its few pixels of breath off the board; the savvy
/// widget owns only the content.</summary>
public partial class CareerSavvyTab : Control
{
    /// <summary>Horizontal offset of the chip from the tab's left edge.</summary>
    public int Left = 16;
    /// <summary>How far down into the card the chip dips.</summary>
    public int Into = 9;

    MarginContainer _chip;

    /// <summary>The chip's instance.</summary>
    public Control Chip => _chip;

    public override void _Ready()
    {
        // Ignore lets clicks pass through to the card beneath.
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 1;                          // over the padded card, which draws in canvas order
        ItemRectChanged += Place;            // lands in the corner once the tree settles
    }

    /// <summary>Show the chip for this field, or hide it.</summary>
    public void Bind(CareerRun run, FieldSavvy savvy)
    {
        // One chip per tab: a fresh one replaces whatever was shown before.
        _chip?.QueueFree();
        // Cleared before the null check so a hidden tab never places a freed chip.
        _chip = null;
        if (run == null || savvy == null)
            return;
        _chip = CareerSavvyLook.Touch(run, savvy, 14);
        _chip.Resized += Place;              // re-place whenever the chip changes size
        AddChild(_chip);
        Place();
    }

    void Place()
    {
        if (_chip == null)
            return;
        // Size follows the content's minimum, so a longer label widens the chip.
        Vector2 s = _chip.GetCombinedMinimumSize();
        _chip.Size = s;                      // pinned until the next re-resolve
        // Subtracting the tab's own Position anchors the chip to the parent's frame, then lifts it
        // by its height so only Into pixels overlap the card; Left is shifted six pixels back.
        // Example: Position (10, 20), chip 30 tall, Into 9 gives y = -41.
        _chip.Position = new Vector2(Left - 6 - Position.X, -Position.Y - s.Y + Into);
    }
}
