/*
 * Draws a round radio indicator from the public On flag and lets mouse input pass through. A
 * change to On shows only after the control is redrawn.
 */
using Godot;

namespace TorsaTec.Game
{
	/// <summary>Round radio control.</summary>
	public partial class NatureRadio : Control
	{
		public bool On;
		public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }
		public override void _Draw()
		{
			var center = Size / 2f;
			// The radius is half the shorter side less 1.5, so the 3-pixel ring reaches the bounds
			// without crossing them.
			var outerR = Mathf.Min(Size.X, Size.Y) / 2f - 1.5f;
			DrawCircle(center, outerR, CareerTheme.Skin.Light ? Colors.White : CareerTheme.Inset.Darkened(0.2f));
			DrawArc(center, outerR, 0f, Mathf.Tau, 32, On ? CareerTheme.Accent : CareerTheme.FrameMid.Darkened(CareerTheme.Skin.Light ? 0.1f : 0f), 3f, true);
			if (On) DrawCircle(center, outerR * 0.5f, CareerTheme.Accent);
		}
	}
}
