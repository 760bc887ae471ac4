/*
 * Lays out one stat as a coloured caption, an expanding gauge, a spin box limited to 100..1200, a
 * note and a reset button. Edits raise Changed with the integer value, and the reset button raises
 * ResetPressed. The row stores no values of its own, so the owner applies the change and calls Set
 * to refresh every part.
 */
using Godot;
using System;

namespace TorsaTec.Game.Designer
{
	/// <summary>One editable stat: label, gauge, exact value, and the distance from
	/// the imported value.</summary>
	public partial class StatRow : HBoxContainer
	{
		public event Action<int>? Changed;
		public event Action? ResetPressed;

		private readonly SpinBox _spin;
		private readonly StatBar _bar;
		private readonly Label _note;
		private readonly Button _reset;

		public StatRow(string label, Color color)
		{
			AddThemeConstantOverride("separation", 8);

			var head = DesignerTheme.Text(label, DesignerTheme.Bold, 15, color.Darkened(0.1f));
			head.CustomMinimumSize = new Vector2(60f, 0f);
			head.VerticalAlignment = VerticalAlignment.Center;
			AddChild(head);

			_bar = new StatBar(color) { CustomMinimumSize = new Vector2(60f, 0f), SizeFlagsHorizontal = SizeFlags.ExpandFill };
			AddChild(_bar);

			_spin = new SpinBox
			{
				MinValue = 100, MaxValue = 1200, Step = 1, CustomArrowStep = 5,
				CustomMinimumSize = new Vector2(96f, 0f), Alignment = HorizontalAlignment.Right,
				SelectAllOnFocus = true,
			};
			// The (int) cast truncates, but Step 1 keeps the values whole.
			_spin.ValueChanged += v => Changed?.Invoke((int)v);
			AddChild(_spin);

			_note = DesignerTheme.Text("", DesignerTheme.Semi, 13, DesignerTheme.Muted);
			_note.CustomMinimumSize = new Vector2(84f, 0f);
			_note.VerticalAlignment = VerticalAlignment.Center;
			AddChild(_note);

			_reset = new Button
			{
				Text = "×", FocusMode = FocusModeEnum.None,
				CustomMinimumSize = new Vector2(28f, 0f),
				TooltipText = "Back to the imported value",
			};
			_reset.Pressed += () => ResetPressed?.Invoke();
			AddChild(_reset);
		}

		public SpinBox Spin => _spin;

		/// <summary>Show the stat. The delta is against the import, not against zero.</summary>
		public void Set(int value, int imported, bool hand)
		{
			// Using the no-signal setter stops a refresh from Set from raising Changed and looping
			// back to the owner.
			_spin.SetValueNoSignal(value);
			_bar.Set(value, imported);
			// The "+0;-0" format signs the delta: value 950 against imported 1000 gives "-50 on
			// 1000", and a zero delta uses the first section, giving "+0".
			_note.Text = hand ? $"{value - imported:+0;-0} on {imported}" : "as imported";
			_note.AddThemeColorOverride("font_color", hand ? DesignerTheme.AccentInk : DesignerTheme.Muted);
			// Making the button transparent and disabling it hides it while keeping its width, so
			// the row's columns don't shift.
			_reset.Modulate = hand ? Colors.White : Colors.Transparent;
			_reset.Disabled = !hand;
		}
	}
}
