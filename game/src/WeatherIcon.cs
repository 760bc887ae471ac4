/*
 * Paints a weather icon: first a disc in the colour PaddockText gives the Weather, then a white
 * glyph chosen by that value. Clear and Sun get a rayed sun, Rain gets a streaked cloud, Snow gets
 * a six-armed star, and every other value gets stacked arcs.
 */
using Godot;
using TorsaTec.Sim;
using System;

namespace TorsaTec.Game;

/// <summary>Weather glyph drawn in white over a disc in the weather's colour.</summary>
public partial class WeatherIcon : Control
{
	public Weather Weather;
	public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }
	public override void _Draw()
	{
		var c = Size / 2; float r = Math.Min(Size.X, Size.Y) / 2;
		DrawCircle(c, r, PaddockText.WeatherColor(Weather));
		var w = Colors.White;
		switch (Weather)
		{
			case Weather.Clear: case Weather.Sun:
				DrawCircle(c, r * 0.36f, w);
				// Eight rays, 45° apart, run from 0.5 to 0.72 of the radius, leaving a gap around
				// the 0.36 core.
				for (int i = 0; i < 8; i++) { var d = Vector2.Right.Rotated(i * Mathf.Tau / 8); DrawLine(c + d * r * .5f, c + d * r * .72f, w, 2.5f, true); }
				break;
			case Weather.Rain:
				Cloud(c + new Vector2(0, -r * .15f), r, w);
				for (int i = -1; i <= 1; i++) DrawLine(c + new Vector2(i * r * .3f, r * .2f), c + new Vector2(i * r * .3f - 3, r * .55f), w, 2.5f, true);
				break;
			case Weather.Snow:
				for (int k = 0; k < 3; k++) { var d = Vector2.Right.Rotated(k * Mathf.Pi / 3) * r * .62f; DrawLine(c - d, c + d, w, 2.5f, true); }
				break;
			default:
				// Each arc spans 1.1π to 1.9π radians, so it bulges upward because y grows
				// downward. Each lower arc shrinks by 0.1r.
				for (int k = 0; k < 3; k++) DrawArc(c + new Vector2(0, (k - 1) * r * .32f), r * (.55f - k * .1f), 3.4557521f, 5.969026f, 12, w, 2.5f, true);
				break;
		}
	}
	private void Cloud(Vector2 c, float r, Color w)
	{
		DrawCircle(c + new Vector2(-r * .22f, 0), r * .26f, w);
		DrawCircle(c + new Vector2(r * .18f, -r * .08f), r * .32f, w);
		DrawRect(new Rect2(c.X - r * .48f, c.Y, r * .96f, r * .24f), w);
	}
}
