using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The small button that stands in for a choice in the settings: the display mode's pill, and one
/// side of each controls-section readout. Off it takes the plain fill; on it is filled dark, so the
/// selected readout reads at a glance. An outline chip is a fixed readout that takes no clicks.
/// </summary>
public partial class SettingChip : PanelContainer
{
	public string Text = "";
	public float Width;
	public float Height = 31;
	public bool Outline;
	public int FontSize = 13;

	private bool _on;
	private Label _label;

	public event Action Clicked;

	public void SetText(string text)
	{
		Text = text;
		// Text set before _Ready is read by _Ready; after that the label must be updated here.
		if (_label is not null)
			_label.Text = text.ToUpperInvariant();
	}

	/// <summary>Filled in while selected; repainted at once when the chip is in the tree.</summary>
	public bool On
	{
		get => _on;
		set
		{
			_on = value;
			// Before _Ready the label doesn't exist yet, so _Ready paints once it is built.
			if (IsInsideTree()) Paint();
		}
	}

	public override void _Ready()
	{
		// An outline chip ignores the mouse, so it never raises Clicked.
		MouseFilter = Outline ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
		SizeFlagsVertical = SizeFlags.ShrinkCenter;
		CustomMinimumSize = new Vector2(Width, Height);

		_label = MenuStyle.Caps(Text, FontSize);
		_label.HorizontalAlignment = HorizontalAlignment.Center;
		_label.VerticalAlignment = VerticalAlignment.Center;
		AddChild(_label);
		Paint();
	}

	private void Paint()
	{
		// An outline chip looks the same whether on or off.
		if (Outline)
		{
			var o = MenuStyle.ChipBox(Colors.Transparent, 12, 5, 7);
			o.BorderColor = new Color(MenuStyle.Light, 0.55f);
			o.SetBorderWidthAll(2);
			AddThemeStyleboxOverride("panel", o);
			_label.AddThemeColorOverride("font_color", MenuStyle.Light);
			return;
		}
		// With a light skin the on fill is navy with white text; otherwise ink with fill-coloured
		// text.
		bool dark = MenuStyle.Skin.Light;
		var fill = _on ? (dark ? MenuStyle.Navy : MenuStyle.Ink) : MenuStyle.Fill;
		AddThemeStyleboxOverride("panel", MenuStyle.ChipBox(fill, 12, 5, 7));
		// What it speaks is that the chip is selected rather than that the pointer is over it, so
		// the selected state fills it.
		_label.AddThemeColorOverride("font_color",
			_on ? (dark ? Colors.White : MenuStyle.Fill) : MenuStyle.Light);
	}

	public override void _GuiInput(InputEvent e)
	{
		// Only a left press counts, accepted so the row under it doesn't also take the click.
		if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
		{
			AcceptEvent();
			Clicked?.Invoke();
		}
	}
}
