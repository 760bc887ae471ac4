/*
 * Builds a fixed row in the constructor: portrait, place, then a column of name, stamina bar and
 * detail line. Show is called repeatedly and rewrites only what changed. Each _shown field holds
 * the last value written, so labels and theme overrides are touched only on a change. Setup clears
 * the racer, place, stamina, ownership and detail caches once per race and reserves the place
 * label's width.
 */
using System;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The player's own pill: the racer's portrait, their place, their name, their
/// stamina and what they are doing — or their status when something is wrong, and their
/// time once they have finished. The name turns gold when the racer is the player's own.</summary>
public partial class YouCard : PanelContainer
{
	private const float Face = 46, Column = 124;

	private readonly TextureRect _face;
	private readonly Label _place;
	private readonly Label _name, _detail;
	private readonly ProgressBar _stamina;
	private readonly StyleBoxFlat _fill;
	/// <summary>
	/// -1 and null never match real input, so the first Show after a reset writes every cached
	/// part.
	/// </summary>
	private int _racer = -1, _shownPlace = -1, _shownStamina = -1;
	private bool? _shownMine;
	private string _shownDetail;
	private Color? _shownDetailColor;

	public YouCard()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		AddThemeStyleboxOverride("panel", UiTheme.Window(0.93f, 8, 4));

		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 8);
		AddChild(row);

		_face = new TextureRect
		{
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			CustomMinimumSize = new Vector2(Face, Face),
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		row.AddChild(_face);

		_place = UiTheme.Text("", UiTheme.Display, 40, UiTheme.Ink);
		_place.VerticalAlignment = VerticalAlignment.Center;
		_place.HorizontalAlignment = HorizontalAlignment.Center;
		_place.MouseFilter = MouseFilterEnum.Ignore;
		row.AddChild(_place);

		var box = new VBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.Center,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		box.AddThemeConstantOverride("separation", 2);
		row.AddChild(box);

		_name = UiTheme.Text("", UiTheme.Label, 17, UiTheme.Ink);
		_name.ClipText = true;
		_name.CustomMinimumSize = new Vector2(Column, 0);
		_name.MouseFilter = MouseFilterEnum.Ignore;
		box.AddChild(_name);

		_stamina = new ProgressBar { MinValue = 0, MaxValue = 100, ShowPercentage = false };
		_stamina.CustomMinimumSize = new Vector2(Column, 9);
		_stamina.MouseFilter = MouseFilterEnum.Ignore;
		_fill = new StyleBoxFlat { BgColor = UiTheme.Good, BorderColor = UiTheme.FrameDark,
			BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1 };
		_stamina.AddThemeStyleboxOverride("fill", _fill);
		box.AddChild(_stamina);

		_detail = UiTheme.Text("", UiTheme.LabelSemi, 14, UiTheme.Muted);
		_detail.ClipText = true;
		_detail.CustomMinimumSize = new Vector2(Column, 0);
		_detail.MouseFilter = MouseFilterEnum.Ignore;
		box.AddChild(_detail);
	}

	/// <summary>Once per race: the widest ordinal word's width is reserved up front, so the
	/// pill doesn't grow each time the place ticks on to a wider word.</summary>
	public void Setup(RaceResult r)
	{
		// Cleared so a new race repaints the pill even when the same racer and values come round
		// again.
		_racer = _shownPlace = _shownStamina = -1;
		_shownMine = null;
		_shownDetail = null;
		var font = _place.GetThemeFont("font");
		var fontSize = _place.GetThemeFontSize("font_size");
		var widest = 0f;
		for (var p = 1; p <= r.Racers.Length; p++)
			widest = Math.Max(widest, font.GetStringSize(GameText.Ordinal(p).ToUpperInvariant(),
				fontSize: fontSize).X);
		_place.CustomMinimumSize = new Vector2(MathF.Ceiling(widest), 0);
	}

	public void Show(RacerInfo info, RacerFrame f, int place, bool finished, double finishTime, bool mine)
	{
		if (info.Index != _racer)
		{
			// A change of followed racer swaps portrait and name, and clearing _shownPlace forces
			// the place text and colour to be written for them.
			_racer = info.Index;
			_face.Texture = SpriteSet.For(info).Portrait;
			_name.Text = GameText.Name(info.Species).ToUpperInvariant();
			_shownPlace = -1;
		}
		if (mine != _shownMine)
		{
			_shownMine = mine;
			_name.AddThemeColorOverride("font_color", mine ? UiTheme.Readable(UiTheme.Gold) : UiTheme.Ink);
		}
		if (place != _shownPlace)
		{
			_shownPlace = place;
			// place is zero-based: 0 shows the first ordinal and takes the First colour, 1 and 2
			// Silver and Bronze, later places plain ink.
			_place.Text = GameText.Ordinal(place + 1).ToUpperInvariant();
			Color? c = place switch { 0 => UiTheme.First, 1 => UiTheme.Silver, 2 => UiTheme.Bronze, _ => null };
			_place.AddThemeColorOverride("font_color", c is { } k ? UiTheme.Readable(k) : UiTheme.Ink);
		}
		// A finished racer's gauge is forced to 0, which also sets the fill to Bad; the bar is
		// hidden just below anyway.
		var gauge = finished ? 0 : f.StaminaPercent;
		if (gauge != _shownStamina)
		{
			_shownStamina = gauge;
			_stamina.Value = gauge;
			// Above 30 is Good, 1 to 30 is Warn, 0 is Bad; for example 30 gives Warn and 31 gives
			// Good.
			_fill.BgColor = gauge > 30 ? UiTheme.Good : gauge > 0 ? UiTheme.Warn : UiTheme.Bad;
		}
		// Set on every call, not cached; alpha 0 hides the bar while it keeps its space in the
		// column.
		_stamina.Modulate = new Color(1, 1, 1, finished ? 0 : 1);
		// Any non-zero status counts as trouble, but only before the finish; after it the finish
		// time always wins.
		var troubled = !finished && f.Status != 0;
		var detail = finished
			? GameText.Format("race.row.finished", new KeywordArgs().Set("time", Hud.Clock(finishTime)))
			: troubled ? StandingRow.StatusText(f.Status, f.Action) : StandingRow.ActionText(f.Action);
		if (detail != _shownDetail)
		{
			_shownDetail = detail;
			_detail.Text = detail;
		}
		var ink = finished
			? UiTheme.Readable(UiTheme.Good)
			: troubled ? UiTheme.Readable(RacerNode.StatusColor(f.Status))
			: UiTheme.Muted;
		// A nullable Color compared with a Color, so the null start value differs from any colour
		// and the first call always writes it.
		if (ink != _shownDetailColor)
		{
			_shownDetailColor = ink;
			_detail.AddThemeColorOverride("font_color", ink);
		}
	}
}
