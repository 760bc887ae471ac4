/*
 * Draws the cursor in one of two ways, depending on PixelCanvas.On: as a grid of pixels from Map
 * through the camp pen, or as a smooth white polygon with an outline. Click gives a short visual
 * response and leaves a CampRing at the pointer's position in the parent.
 */
using Godot;
using System;

namespace TorsaTec.Game;

// The pixel-art cursor has a dark rim around its white body
public partial class CampPointer : Node2D
{
	private static readonly Vector2[] Arrow =
	{
		new(0, 0),
		new(0, 30),
		new(8, 23),
		new(14, 36),
		new(20, 33),
		new(14, 21),
		new(24, 21),
	};
	/// <summary>
	/// In Map, 'k' marks a rim pixel and 'w' a white body pixel, while '.' cells are skipped so
	/// they stay transparent.
	/// </summary>
	private static readonly string[] Map =
	{
	"k...........",
	"kk..........",
	"kwk.........",
	"kwwk........",
	"kwwwk.......",
	"kwwwwk......",
	"kwwwwwk.....",
	"kwwwwwwk....",
	"kwwwwwwwk...",
	"kwwwwwwwwk..",
	"kwwwwwwwwwk.",
	"kwwwwwwkkkkk",
	"kwwwkwwk....",
	"kwwk.kwwk...",
	"kwk..kwwk...",
	"kk....kwwk..",
	"k.....kwwk..",
	".......kk...",
	};
	/// <summary>
	/// While this is set, the pixel cursor is shifted one texel down and right.
	/// </summary>
	private bool _dip;
	public override void _Draw()
	{
		if (PixelCanvas.On)
		{
			var p = CampPixels.Pen(this);
			var o = _dip ? new Vector2(CampPixels.Texel, CampPixels.Texel) : Vector2.Zero;
			var ink = new Color("1f2a44");
			for (var row = 0; row < Map.Length; row++)
				for (var col = 0; col < Map[row].Length; col++)
				{
					if (Map[row][col] == '.')
						continue;
					// Each map cell maps to a 2-pixel grid cell, and the +1 puts the dot at the
					// centre of that cell.
					p.Dot(o + new Vector2(col * 2 + 1, row * 2 + 1), Map[row][col] == 'k' ? ink : Colors.White);
				}
			return;
		}
		// The polyline repeats the first point at the end so that the outline closes around the
		// arrow.
		var poly = new Vector2[Arrow.Length + 1];
		Arrow.CopyTo(poly, 0);
		poly[^1] = Arrow[0];
		DrawColoredPolygon(Arrow, Colors.White);
		DrawPolyline(poly, new Color("1f2a44"), 3, true);
	}
	// The tap feedback: a short dip or squash, and a ring spawned at the pointer (see CampRing)
	public void Click()
	{
		if (PixelCanvas.On)
		{
			_dip = true;
			QueueRedraw();
			GetTree().CreateTimer(0.16).Timeout += () =>
			{
				_dip = false;
				QueueRedraw();
			};
		}
		else
		{
			var squash = CreateTween();
			squash.TweenProperty(this, "scale", new Vector2(0.85f, 0.85f), 0.06);
			squash.TweenProperty(this, "scale", Vector2.One, 0.1);
		}
		var ring = new CampRing();
		// The ring is added to the parent rather than to the pointer, so it stays where the click
		// happened when the pointer moves.
		GetParent().AddChild(ring);
		ring.Position = Position;
	}
	public override void _Process(double delta)
	{
		// The pen's grid offset comes from the global position, so pixel mode redraws every frame
		// to keep the grid aligned.
		if (PixelCanvas.On)
			QueueRedraw();
	}
}
