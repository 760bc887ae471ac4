/*
 * Builds a row of tappable tiles, one for each running style that has a choice, ordered back to
 * front by PaddockText.BackToFront, with a warning line for the picked style underneath. Callers
 * set Choices and the size fields, then call Show(style) to set Picked and rebuild; _Ready builds
 * once when the node enters the tree. Each rebuild frees all children and refills Tiles and
 * Warning. A tap on an unpicked tile raises Changed but leaves Picked alone, so the listener must
 * call Show to move the highlight. The static warning helpers derive the line's markup, tone and
 * figures from a choice's grade, fit, focus and places.
 */
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorsaTec.Game;

/// <summary>
/// The paddock style pick: one tile per running style, back to front, with the picked style's warning line underneath.
/// </summary>
public partial class StylePicker : VBoxContainer
{
	/// <summary>
	/// Read only inside Build, so changing it has no visible effect until the next Show or _Ready.
	/// </summary>
	public IReadOnlyList<StyleChoice> Choices = Array.Empty<StyleChoice>();
	public RunningStyle Picked;
	/// <summary>
	/// Raised to TapFloor when smaller, because the tile height is Math.Max(TileHeight, TapFloor).
	/// </summary>
	public int TileHeight = 86;
	/// <summary>Smallest font size any text here is drawn at.</summary>
	public int TextFloor;
	/// <summary>Smallest height a tile will have.</summary>
	public int TapFloor;
	/// <summary>The style name, the grade, and the small lines under them; 0 uses the default size.</summary>
	public int NameSize, GradeSize, FootSize;
	/// <summary>The warning line under the tiles; 0 uses the default size.</summary>
	public int LineSize;
	/// <summary>
	/// Rebuilt on every Build, and a style with no choice has no entry.
	/// </summary>
	public readonly Dictionary<RunningStyle, Control> Tiles = new();

	public event Action<RunningStyle>? Changed;
	/// <summary>
	/// Assigned only when Picked matches one of the Choices.
	/// </summary>
	public Control? Warning { get; private set; }
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		AddThemeConstantOverride("separation", 9);
		Build();
	}

	public void Show(RunningStyle style)
	{
		Picked = style;
		// Outside the tree only Picked is stored, and _Ready builds later with it.
		if (IsInsideTree()) Build();
	}

	/// <summary>
	/// Clamps upward only: size 14 with TextFloor 18 gives 18, and size 20 stays 20.
	/// </summary>
	private int TextSize(int size) => Math.Max(size, TextFloor);

	private void Build()
	{
		// QueueFree defers deletion to the end of the frame, so Tiles is cleared by hand here
		// rather than relying on freed nodes.
		foreach (var child in GetChildren()) child.QueueFree();
		Tiles.Clear();
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 10);
		AddChild(row);
		// Always in the paddock's order, back to front, whatever order the choices came in; a style without a choice gets no tile.
		foreach (var style in PaddockText.BackToFront)
		{
			// If two choices share a style, the first one wins.
			var choice = Choices.FirstOrDefault(c => c.Style == style);
			if (choice is null) continue;
			var tile = Tile(choice);
			row.AddChild(tile);
			Tiles[style] = tile;
		}
		var now = Choices.FirstOrDefault(c => c.Style == Picked);
		if (now is not null) AddChild(Warning = Line(now));
	}

	private Control Tile(StyleChoice c)
	{
		var skin = KeywordLook.Skin;
		// Fixed when the tile is built, so the hover handlers never restyle the picked tile; a new
		// pick needs a rebuild.
		var on = c.Style == Picked;
		var box = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = Control.CursorShape.PointingHand, SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, Math.Max(TileHeight, TapFloor)) };
		var light = skin.Light;
		var fill = light ? TalkLook.Paper : skin.FrameMid;
		var normal = TileStyle(fill, on, light, skin);
		var hover = TileStyle(light ? TalkLook.Hover : skin.FrameMid.Lightened(0.08f), on, light, skin);
		box.AddThemeStyleboxOverride("panel", normal);
		box.MouseEntered += () => { if (!on) box.AddThemeStyleboxOverride("panel", hover); };
		box.MouseExited += () => { if (!on) box.AddThemeStyleboxOverride("panel", normal); };
		var stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		stack.AddThemeConstantOverride("separation", 0);
		box.AddChild(stack);
		// Only the upper-cased term up to its first space is shown, so a two-word term shows only
		// its first word.
		var name = Text(GameText.Term(StyleKey(c.Style)).ToUpperInvariant().Split(' ', 2)[0], KeywordLook.Display, TextSize(NameSize > 0 ? NameSize : 19), light ? TalkLook.Ink : skin.Ink);
		name.ClipText = true;
		name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		// A minimum width of 1 lets the label shrink below its text width, so the ellipsis trims
		// it instead of widening the tile.
		name.CustomMinimumSize = new Vector2(1, 0);
		stack.AddChild(name);
		var foot = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
		foot.AddThemeConstantOverride("separation", 2);
		stack.AddChild(foot);
		if (c.Grade is { } letter)
		{
			// The earlier grade appears only when a grade exists as well, and it is drawn at half
			// of GradeSize, or 18 by default; a GradeSize of 46 gives 23.
			if (c.Was is { } @was)
			{
				// The grade before the change comes first, then the one it becomes.
				var drop = Text($"{@was}▶", KeywordLook.Display, TextSize(GradeSize > 0 ? GradeSize / 2 : 18), light ? CareerTheme.Readable(new Color("d0247c")) : new Color("ff4fa3"));
				drop.SizeFlagsVertical = SizeFlags.ShrinkCenter;
				foot.AddChild(drop);
			}
			// On light skins the grade colour is passed through CareerTheme.Readable first.
			var grade = Text(letter.ToString(), KeywordLook.Display, Math.Max(GradeSize > 0 ? GradeSize : 46, TextFloor), light ? CareerTheme.Readable(PaddockText.GradeColor(letter)) : PaddockText.GradeColor(letter));
			grade.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			foot.AddChild(grade);
		}
		if (c.Odds)
		{
			// A calm choice shows 0 whatever its FiredUp value, and it is also drawn in the good
			// colour.
			var pct = c.Calm ? 0 : FiredUp.Percent(c.FiredUp);
			var odds = Text(GameText.Format("paddock.calm.fired", new KeywordArgs().Set("pct", pct.ToString(Inv), Tone.Plain)), KeywordLook.LabelSemi, TextSize(FootSize > 0 ? FootSize : 14), c.Calm ? CareerTheme.GoodText : light ? TalkLook.Muted : skin.Muted);
			odds.ClipText = true;
			odds.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
			odds.CustomMinimumSize = new Vector2(1, 0);
			stack.AddChild(odds);
		}
		var style = c.Style;
		// Picked is compared at tap time, so tapping the tile that is already picked raises
		// nothing.
		Tap(box, () => { if (style != Picked) Changed?.Invoke(style); });
		return box;
	}

	private Control Line(StyleChoice c)
	{
		var skin = KeywordLook.Skin;
		var tone = WarningTone(c);
		Color color = tone switch
		{
			Tone.Bad => skin.Light ? new Color("a8222c") : skin.Bad.Lightened(0.35f),
			Tone.Good => skin.Light ? new Color("17663f") : skin.Good.Lightened(0.35f),
			Tone.Dim => skin.Light ? new Color("244f9e") : new Color("9cc0ff"),
			_ => skin.Light ? TalkLook.Ink : skin.Ink,
		};
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 7);
		// Only the bad tone gets the warning sign in front of the line.
		if (tone == Tone.Bad)
			row.AddChild(new WarnSign { Color = color, CustomMinimumSize = new Vector2(TextSize(15), TextSize(15)), SizeFlagsVertical = SizeFlags.ShrinkCenter });
		// Places is counted in tenths, so 23 prints as "2.3"; a focus under 100 is tinted bad and
		// one over 100 good.
		var line = KeywordLine.Of(WarningMarkup(c), KeywordLook.LabelSemi, TextSize(LineSize > 0 ? LineSize : 14), color, WarningArgs(c), null, null, KeywordLook.Data);
		line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		line.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		line.LineGap = 0;
		row.AddChild(line);
		return row;
	}

	/// <summary>The warning line's markup: the style's keyword, then its own line when ungraded, else the cost line or the line for how well the style fits.</summary>
	public static string WarningMarkup(StyleChoice c) => $"[[{StyleKey(c.Style)}]] · " + (c.Grade is null
		? GameText.Get("kw." + StyleKey(c.Style) + ".line")
		: (c.Places > 0 ? GameText.Get("styles.fit.cost") : (c.Fit switch
		{
			StyleFit.Fits => GameText.Get("styles.fit.best"),
			StyleFit.Short => GameText.Get("styles.fit.good"),
			_ => GameText.Get("styles.fit.focus"),
		})));

	/// <summary>The figures the warning line fills in: the grade, the focus and the places it costs.</summary>
	public static KeywordArgs WarningArgs(StyleChoice c) => new KeywordArgs().Set("grade", c.Grade?.ToString() ?? "", Tone.Plain).Set("focus", c.Focus.ToString(Inv) + "%", c.Focus < 100 ? Tone.Bad : c.Focus > 100 ? Tone.Good : Tone.Plain).Set("places", (c.Places / 10).ToString(Inv) + "." + (c.Places % 10).ToString(Inv), Tone.Bad);
	public static string StyleKey(RunningStyle s) => RaceSimulator.StyleKey(s);

	/// <summary>
	/// Ungraded is plain; any places cost or Fit Above is bad; FarShort is dim; Fits and Short are
	/// good. For example, a Fits choice with Places 5 is bad.
	/// </summary>
	public static Tone WarningTone(StyleChoice c) => c.Grade is null ? Tone.Plain
		: (c.Places > 0 || c.Fit == StyleFit.Above) ? Tone.Bad
		: c.Fit == StyleFit.FarShort ? Tone.Dim : Tone.Good;

	private static string Percent(int perMille) => $"{FiredUp.Percent(perMille).ToString(Inv)}%";

	private static StyleBoxFlat TileStyle(Color fill, bool picked, bool light, UiSkin skin)
	{
		var s = new StyleBoxFlat { BgColor = fill };
		s.BorderColor = picked ? (light ? TalkLook.Ink : skin.Accent) : (light ? TalkLook.Slate : skin.FrameLight);
		s.AntiAliasing = true;
		s.ShadowColor = light ? TalkLook.Lip : new Color(0f, 0f, 0f, 0.35f);
		s.ShadowOffset = new Vector2(0, 3);
		s.ShadowSize = 1;
		s.ContentMarginLeft = 10;
		s.ContentMarginRight = 8;
		s.ContentMarginTop = 5;
		s.ContentMarginBottom = 6;
		// The picked tile draws a 4-pixel border and the others a 2-pixel one.
		s.SetBorderWidthAll(picked ? 4 : 2);
		s.SetCornerRadiusAll(12);
		return s;
	}

	/// <summary>A tap by mouse or the accept action: the release has to land near the press.</summary>
	private static void Tap(Control box, Action act)
	{
		// Holds each tile's own press position, so a release with no recorded press is ignored.
		Vector2? down = null;
		box.GuiInput += e =>
		{
			if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } m)
			{
				if (m.Pressed)
				{
					down = m.Position;
					box.AcceptEvent();
				}
				else if (down is { } d)
				{
					down = null;
					// A release within 16 pixels of the press counts as a tap; a longer drag does
					// nothing, though the event is still accepted.
					if (d.DistanceTo(m.Position) < 16f) act();
					box.AcceptEvent();
				}
			}
			else if (e.IsActionPressed("ui_accept"))
			{
				// The accept action fires on its press alone, with no distance check.
				act();
				box.AcceptEvent();
			}
		};
	}

	/// <summary>
	/// Labels ignore the mouse, so clicks on the text reach the tile's panel.
	/// </summary>
	private static Label Text(string text, Font font, int size, Color color)
	{
		var l = new Label { Text = text, MouseFilter = MouseFilterEnum.Ignore };
		l.AddThemeFontOverride("font", font);
		l.AddThemeFontSizeOverride("font_size", size);
		l.AddThemeColorOverride("font_color", color);
		l.AddThemeConstantOverride("line_spacing", 0);
		return l;
	}
}
