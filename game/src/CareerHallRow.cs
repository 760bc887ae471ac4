using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A tappable PanelContainer row with skin-aware hover and focus outlines. The outline is drawn by the
/// row itself on its own command list rather than by a child control.
/// </summary>
public partial class CareerHallRow : PanelContainer
{
	public StyleBox Look = null!;
	private Vector2? _pressAt;
	private bool _hover;
	public event System.Action? Tapped;

	public override void _Ready()
	{
		// Look must be assigned before the row enters the tree; _Ready applies it once.
		AddThemeStyleboxOverride("panel", Look);
		MouseFilter = MouseFilterEnum.Pass;
		FocusMode = FocusModeEnum.All;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		FocusEntered += QueueRedraw;
		FocusExited += QueueRedraw;
		MouseEntered += () => { _hover = true; QueueRedraw(); };
		MouseExited += () => { _hover = false; QueueRedraw(); };
	}

	public override void _GuiInput(InputEvent e)
	{
		// Pointer taps fire on release, so the same press-drag distance guard every other activated button
		// uses lets a scroll gesture start on a row without it reading as a tap. The release only counts
		// over this widget: once a drag belongs to the scroll the control underneath is not necessarily
		// this one any more, which is what the guard's distance is for.
		if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } m)
		{
			if (m.Pressed)
				_pressAt = m.GlobalPosition;
			else if (_pressAt is { } pa)
			{
				// The press is cleared before the distance check, so a rejected drag cannot pair
				// with a later release.
				_pressAt = null;
				// A release counts as a tap only within 24 px of the press on phone layouts, 10 px
				// otherwise, and only if it lands inside the row's own box.
				if ((m.GlobalPosition - pa).Length() <= (CareerTheme.Phone ? 24 : 10)
					&& new Rect2(Vector2.Zero, Size).HasPoint(m.Position))
				{
					AcceptEvent();
					Tapped?.Invoke();
				}
			}
		}
		else if (e.IsActionPressed("ui_accept", allowEcho: false, exactMatch: false))
		{
			AcceptEvent();
			Tapped?.Invoke();
		}
	}

	public override void _Draw()
	{
		// With neither focus nor hover nothing is drawn, so the four handlers in _Ready must queue
		// a redraw or a stale outline stays up.
		if (!HasFocus() && !_hover) return;
		var ring = new StyleBoxFlat
		{
			DrawCenter = false, BorderColor = HasFocus() ? CareerTheme.Accent : new Color(CareerTheme.Accent, .5f), AntiAliasing = true,
		};
		ring.SetBorderWidthAll(3);
		ring.SetCornerRadiusAll(11);
		// One pixel beyond the row's own box so the ring clears the panel fill's antialiased corner.
		DrawStyleBox(ring, new Rect2(Vector2.Zero, Size).Grow(1));
	}
}
