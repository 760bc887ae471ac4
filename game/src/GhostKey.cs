using Godot;

namespace TorsaTec.Game;

/// <summary>A key's mark: a white disc ringed in the ghost pink, or a ring broken into
/// eight segments for a racer that is run by its ghost.</summary>
public partial class GhostKey : Control
{
	/// <summary>The mark's side.</summary>
	public const float Side = 12;

	public bool Ghost;

	public GhostKey()
	{
		CustomMinimumSize = new Vector2(Side, Side);
		SizeFlagsVertical = SizeFlags.ShrinkCenter;
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Draw()
	{
		// The mark sits against the right edge, 6 px in, which is the radius plus the 1 px
		// half-width of the ring.
		var center = new Vector2(Size.X - 6, Size.Y / 2);
		const float radius = 5;
		if (!Ghost)
		{
			DrawCircle(center, radius, Colors.White);
			DrawArc(center, radius, 0, Mathf.Tau, 24, RacerNode.GhostPink, 2);
		}
		else
		{
			for (var i = 0; i < 8; i++)
			{
				// Each segment covers half of its eighth of the circle, giving eight dashes with
				// equal gaps.
				DrawArc(center, radius, i * Mathf.Tau / 8, (i + 0.5f) * Mathf.Tau / 8, 4, RacerNode.GhostPink, 2);
			}
		}
	}
}
