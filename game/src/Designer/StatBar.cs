using Godot;

namespace TorsaTec.Game.Designer
{
	/// <summary>
	/// A stat's gauge against the 1200 the cap runs to.
	/// The tick marks the imported value when the stat differs from it.
	/// </summary>
	public partial class StatBar : Control
	{
		private const float Cap = 1200f;
		private readonly Color _color;
		private int _value;
		private int _imported;

		public StatBar(Color color)
		{
			_color = color;
			MouseFilter = MouseFilterEnum.Ignore;
		}

		public void Set(int value, int imported)
		{
			_value = value;
			_imported = imported;
			QueueRedraw();
		}

		public override void _Draw()
		{
			const float h = 12f;
			var y = (Size.Y - h) / 2f;

			DrawStyleBox(DesignerTheme.Box(DesignerTheme.Well, 6), new Rect2(0f, y, Size.X, h));

			// Clamped so values above the cap fill the full width, e.g. 600 fills half.
			var fill = Mathf.Clamp(_value / Cap, 0f, 1f) * Size.X;
			// Skips a fill under one pixel wide, where the rounded box would not draw cleanly.
			if (fill > 1f)
				DrawStyleBox(DesignerTheme.Box(_color, 6), new Rect2(0f, y, fill, h));

			// The tick appears only when the value has moved off the import.
			if (_imported != _value)
			{
				var x = Mathf.Clamp(_imported / Cap, 0f, 1f) * Size.X;
				DrawLine(new Vector2(x, y - 3f), new Vector2(x, y + h + 3f), DesignerTheme.Ink, 2f);
			}
		}
	}
}
