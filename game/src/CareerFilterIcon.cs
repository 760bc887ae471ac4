/*
 * Draws a funnel-shaped polygon in the theme ink colour, scaled to the control's current size, and
 * lets mouse input pass through.
 */
using Godot;

namespace TorsaTec.Game
{
	/// <summary>Funnel glyph for the filter button.</summary>
	public partial class CareerFilterIcon : Control
	{
		public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }
		public override void _Draw()
		{
			float w = Size.X, h = Size.Y;
			// The spout lies between 40% and 60% of the width.
			DrawColoredPolygon(new Vector2[] { new(0, h * 0.1f), new(w, h * 0.1f), new(w * 0.6f, h * 0.55f), new(w * 0.6f, h * 0.95f), new(w * 0.4f, h * 0.8f), new(w * 0.4f, h * 0.55f) }, CareerTheme.Ink);
		}
	}
}
