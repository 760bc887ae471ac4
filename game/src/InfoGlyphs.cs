/*
 * Draws two non-interactive glyphs: a dot filling the control's smaller side, and a chevron that
 * points according to Open. Both ignore the mouse, so input passes to the controls beneath.
 */
using Godot;
using TorsaTec.Sim;
using System;
using System.Linq;

namespace TorsaTec.Game;

/// <summary>A solid dot (status pips).</summary>
public partial class Dot : Control
{
	public Color Color = new("1f2a44");
	public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }
	public override void _Draw() { DrawCircle(Size / 2, Math.Min(Size.X, Size.Y) / 2, Color); }
}

/// <summary>A ^/v chevron for collapsible sections.</summary>
public partial class Chevron : Control
{
	public bool Open;
	public Color Color = new("1f2a44");
	public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }
	public override void _Draw()
	{
		float w = Size.X, h = Size.Y;
		// When Open, the chevron peaks at top centre (^); when closed, it dips to bottom centre
		// (v).
		var pts = Open
			? new[] { new Vector2(0, h), new Vector2(w / 2, 0), new Vector2(w, h) }
			: new[] { new Vector2(0, 0), new Vector2(w / 2, h), new Vector2(w, 0) };
		DrawPolyline(pts, Color, 2.2f, true);
	}
}
