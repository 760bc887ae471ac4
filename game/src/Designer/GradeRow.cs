/*
 * Builds a horizontal row with a caption, one fixed-width toggle button per grade name, a gap and
 * a note label. Clicking a button raises Picked with that button's index. The click does not
 * change the row's own look, so the owner must call Set to repaint the selection, the imported
 * outline and the note.
 */
using Godot;
using System;

namespace TorsaTec.Game.Designer
{
	/// <summary>A row of toggle buttons, one per grade, each in its own colour.</summary>
	public partial class GradeRow : HBoxContainer
	{
		public event Action<int>? Picked;

		private readonly Button[] _buttons;
		private readonly Label _note;
		private readonly string[] _names;
		private readonly Func<int, Color> _color;
		private readonly string _label;

		public GradeRow(string label, string[] names, Func<int, Color> color, int width)
		{
			_label = label;
			_names = names;
			_color = color;
			AddThemeConstantOverride("separation", 3);

			var head = DesignerTheme.Text(label, DesignerTheme.Semi, 15);
			head.CustomMinimumSize = new Vector2(54f, 0f);
			head.VerticalAlignment = VerticalAlignment.Center;
			AddChild(head);

			_buttons = new Button[names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				// Copy the loop index so each lambda captures its own value; capturing i directly
				// would make every button report names.Length.
				int v = i;
				var b = new Button
				{
					Text = names[i],
					CustomMinimumSize = new Vector2(width, 28f),
					FocusMode = FocusModeEnum.None,
				};
				b.AddThemeFontOverride("font", DesignerTheme.Bold);
				b.Pressed += () => Picked?.Invoke(v);
				_buttons[i] = b;
				AddChild(b);
			}

			AddChild(DesignerTheme.Gap(6));
			_note = DesignerTheme.Text("", DesignerTheme.Semi, 13, DesignerTheme.Muted);
			_note.VerticalAlignment = VerticalAlignment.Center;
			AddChild(_note);
		}

		/// <summary>
		/// There is no bounds check, so value must be from 0 to names.Length - 1.
		/// </summary>
		public Button ButtonFor(int value) => _buttons[value];

		/// <summary>Mark the selected grade, outline the imported one, and print
		/// the imported grade when the value was set by hand.</summary>
		public void Set(int value, int imported, bool hand)
		{
			for (int i = 0; i < _buttons.Length; i++)
			{
				var b = _buttons[i];
				Color c = _color(i);
				var on = i == value;
				var mark = i == imported;

				// Precedence: the selected grade is filled with its colour, otherwise the imported
				// grade gets a 2-pixel border in its colour, otherwise a plain well. When value
				// equals imported, the fill wins and the tooltip appends "(as imported)".
				var box = on ? DesignerTheme.Box(c, radius: 2, padX: 5)
					: mark ? DesignerTheme.Box(DesignerTheme.Panel, radius: 2, padX: 5, border: c, borderWidth: 2)
					: DesignerTheme.Box(DesignerTheme.Well, radius: 2, padX: 5);
				b.AddThemeStyleboxOverride("normal", box);
				// Hovering keeps the selected button unchanged but outlines any other button in
				// its grade colour before it is picked.
				b.AddThemeStyleboxOverride("hover", on ? box : DesignerTheme.Box(DesignerTheme.Panel, radius: 2, padX: 5, border: c, borderWidth: 2));
				b.AddThemeStyleboxOverride("pressed", DesignerTheme.Box(c, radius: 2, padX: 5));

				var ink = on ? DesignerTheme.TextOn(c) : mark ? c.Darkened(0.2f) : DesignerTheme.Muted;
				b.AddThemeColorOverride("font_color", ink);
				b.AddThemeColorOverride("font_hover_color", on ? ink : c.Darkened(0.2f));

				b.TooltipText = on ? $"{_label}: {_names[i]}{(mark ? " (as imported)" : "")}"
					: mark ? $"Back to {_names[i]}, the imported value"
					: $"Set {_label} to {_names[i]}";
			}

			// imported is used as an index into _names only when hand is true, so it must be in
			// range in that case.
			_note.Text = hand ? $"import {_names[imported]}" : "";
			_note.AddThemeColorOverride("font_color", DesignerTheme.AccentInk);
		}
	}
}
