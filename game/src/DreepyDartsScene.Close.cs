/*
 * Paints the close-up shot for time t. The baked far and ground textures are drawn with a lift
 * that eases away, followed by lamps, windsock and mist, then the host sprite with its shadow.
 * Each dart then gets its glint, charge glow, peel-off, launch trail, shock ring and flight. All
 * dart timing is measured from Dart.Launch through Glint, Peel and PeelOff. DrawHost takes a
 * per-dart predicate that decides whether the host is drawn whole or with its cut-out parts
 * missing. All positions are close-view pixels produced by Close, so Load and Bake must have run
 * first.
 */
namespace TorsaTec.Game;

using System;
using System.Linq;
using Godot;
using TorsaTec.Sim;
using static SignatureArt;

public sealed partial class DreepyDartsScene
{
	/// <summary>
	/// Starts with Close(30) pixels of lift at CloseFrom and eases it to zero over .52 s.
	/// </summary>
	float Rise(float t) => Close(30) * (1 - SignatureArt.EaseBoth((t - CloseFrom) / .52f));
	public override Vector2I CloseView(float t)
	{
		// For .08 s after any launch, the view jolts sideways, switching direction with the parity
		// of SignatureArt.Step(t, 30). At all other times only a vertical offset of 1 is returned.
		foreach (var d in _darts) if (t - d.Launch is >= 0 and < .08f) return new Vector2I(CutawayScene.Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 1 : -1), 1);
		return new Vector2I(0, 1);
	}
	float Wind(float t)
	{
		// Follows the first dart only. Wind is zero before that dart launches, rises over .08 s,
		// then drops by up to 30% between .2 and .6 s after launch.
		var since = t - _darts[0].Launch;
		return since < 0 ? 0 : SignatureArt.EaseOut(since / .08f) * (1 - .3f * SignatureArt.EaseBoth((since - .2f) / .4f));
	}
	public override void PaintClose(CanvasItem c, float t)
	{
		var pen = CutawayScene.Pen(c);
		var rise = Rise(t);
		// Nearer layers (higher s) are lifted more, so while rise is non-zero the ground looks
		// tilted. For example, s = 0 gets 30% of rise and s = 1 gets 80%.
		float Far(float s) => Mathf.Round(rise * (.3f + .5f * s));
		// Quadratic flight path. For example, with texel 8 (where Close keeps values unchanged)
		// and v = .1 s, the dart is 3 + 9 = 12 pixels right of start and .8 pixels up.
		Vector2 Fly(Vector2 start, float v) => start + new Vector2(Close(30) * v + Close(900) * v * v, -Close(8) * v);
		var horizon = (int)Close(0, HorizonC).Y;
		var width = _v1.X + 2;
		var rows = _v1.Y + 2;
		c.DrawTexture(_far1, new Vector2(0, -Far(0)));
		var step = Close(30f);
		for (var y = 0; y < _rows1; y++)
		{
			var s = (y + .5f) / step;
			// Each source ground row is placed at its own lifted screen row, and the loop stops at
			// the first row that lands below the view.
			var lip = (int)(horizon + y - Far(s));
			if (lip >= rows) break;
			c.DrawTextureRectRegion(_ground1, new Rect2(0, lip, width, 1), new Rect2(0, y, width, 1));
		}
		// Draws lamp posts every Close(17) pixels, with one extra past the right edge. Every third
		// post blinks, each with its own phase offset.
		for (var i = 0; i * Close(17) < width + Close(17); i++)
		{
			var foot = new Vector2(i * Close(17) + 5, horizon + Close(3) - Far(.1f));
			pen.Box(new Rect2(foot, new Vector2(1, 2)), Post);
			var lit = i % 3 == 1 && SignatureArt.Step(t + i * .13f, 2.5f) % 2 == 0;
			pen.Dot(foot + new Vector2(0, -1), lit ? Lamp : LampDead);
			if (lit) { var glint = new Rect2(foot + new Vector2(-1, -1), new Vector2(3, 1)); var col1 = LampGlow; col1.A = .5f; pen.Box(glint, col1); }
		}
		Windsock(pen, new Vector2(Close(146, 0).X, horizon + Close(4) - Far(.13f)), Close(24), Math.Max(1, Close(2)), Wind(t), t);
		MistBank(pen, 0, width, horizon - Close(4) - Far(0), horizon + Close(9) - Far(.3f), t * 6, .5f, 1);
		var sheet = Sprite.Bounds();
		var ground = Close(0, GroundC).Y - Far(1);
		var feet = new Vector2(Close(50, 0).X, ground - _look.Float + Mathf.Round(Mathf.Sin(t * 5) * 1.2f));
		float recoil = 0;
		// Only real darts kick the host back: 2 pixels for the first .06 s after their launch,
		// then 1 pixel until .12 s.
		foreach (var d in _darts) { var e = t - d.Launch; if (!d.Ghost && e is >= 0 and < .12f) recoil = e < .06f ? 2 : 1; }
		var at = new Vector2(Mathf.Floor(feet.X - sheet.GetCenter().X) - recoil, feet.Y - sheet.End.Y);
		var shadowAt = new Vector2(feet.X, ground);
		var mat = new Vector2(sheet.Size.X * .3f, 2);
		var shade = Rgb(52, 50, 78);
		shade.A = .45f;
		pen.Oval(shadowAt, mat, shade);
		// A dart counts as home until it launches, so the host shows its cut-outs from the first
		// real launch onward.
		DrawHost(c, at, d => t < d.Launch);
		MistBank(pen, 0, width, ground - Close(5), ground + Close(6), -t * 9, .35f, 2);
		foreach (var d in _darts)
		{
			var glint = t - Glint(d);
			// Real darts sparkle at the eye from .3 s before launch, with the sparkle shrinking
			// one size per .05 s. From .2 s before launch they also glow, with alpha pulsing on
			// the step parity.
			if (!d.Ghost && glint >= 0 && t < d.Launch)
			{
				if (glint < .14f) pen.Sparkle((at + d.Eye).Floor(), 3 - (int)(glint / .05f), Colors.White, Lamp, GhostA);
				var charge = Mathf.Clamp((t - d.Launch + .2f) / .2f, 0, 1);
				if (charge > 0)
				{
					var glow = Vapour;
					glow.A = Bright(.5f * charge * (.6f + .4f * (SignatureArt.Step(t, 30) % 2)));
					d.Art.Draw(c, 0, at, glow, true, 0, int.MaxValue, false);
				}
			}
			// Ghost darts split from the host at Peel, slide out along PeelOff, bob up and down,
			// and fade in over .1 s.
			if (d.Ghost && t >= Peel(d) && t < d.Launch)
			{
				var off = PeelOff(d, t) + new Vector2(0, Mathf.Round(Mathf.Sin(t * 7 + d.Index * 2) * 1.5f));
				DrawGhost(c, at + off, Mathf.Clamp((t - Peel(d)) / .1f, 0, 1));
				if (t - Peel(d) < .1f) pen.Sparkle((at + d.Eye + off).Floor(), 2, Colors.White, GhostA, null);
			}
			var age = t - d.Launch;
			if (age < 0) continue;
			// Ghosts launch from where they peeled to, so their start position adds the peel
			// offset at launch time.
			var start = at + (d.Ghost ? PeelOff(d, d.Launch) : Vector2.Zero) + d.Mid;
			// Draws trail puffs sampled every .006 s, back to at most .24 s. Each puff joins two
			// consecutive flight positions.
			for (var back = .006f; back <= Math.Min(age, .24f); back += .006f)
				Puff(pen, Fly(start, age - back + .006f), Fly(start, age - back), back, d.Index);
			if (age < .2f)
			{
				var r = Close(4) + Close(70) * age;
				var ring = Vapour;
				ring.A = .8f * (1 - age / .2f);
				// Draws a shock ring for .2 s as an ellipse .4 times as wide as it is tall, fading
				// linearly.
				pen.Ring((start + new Vector2(6, 0)).Floor(), new Vector2(r * .4f, r), ring, 1, 0);
			}
			var pos = Fly(start, age);
			// Stops drawing a dart once its corner is four pixels past the right edge.
			if (pos.X - d.Mid.X < width + 4)
			{
				if (d.Ghost) DrawGhost(c, (pos - d.Mid).Floor(), 1);
				else d.Art.Draw(c, 0, (pos - d.Mid).Floor(), Colors.White, false, 0, int.MaxValue, false);
			}
		}
	}
	/// <summary>
	/// Draws rim copies offset right in RimSun and up in RimSky, then the tinted sprite. While any
	/// real dart is away (home returns false), the cut-out _empty art is used instead, and darts
	/// that are still home are drawn back on top. A positive flash adds a white overlay.
	/// </summary>
	void DrawHost(CanvasItem c, Vector2 at, Func<Dart, bool> home, float flash = 0)
	{
		var closed = _darts.All(d => d.Ghost || home(d));
		var art = closed ? Sprite : _empty;
		var rim = RimSun;
		rim.A = .9f;
		art.Draw(c, 0, at + new Vector2(1, 0), rim, true, 0, int.MaxValue, false);
		rim = RimSky;
		rim.A = .7f;
		art.Draw(c, 0, at + new Vector2(0, -1), rim, true, 0, int.MaxValue, false);
		art.Draw(c, 0, at, Rgb(236, 230, 240), false, 0, int.MaxValue, false);
		if (!closed)
			foreach (var d in _darts) if (!d.Ghost && home(d)) d.Art.Draw(c, 0, at, Rgb(236, 230, 240), false, 0, int.MaxValue, false);
		if (flash > 0)
		{
			var white = Colors.White;
			white.A = Bright(flash);
			art.Draw(c, 0, at, white, true, 0, int.MaxValue, false);
		}
	}
	/// <summary>
	/// Draws two colour fringes offset left and right, then a translucent pale copy, with all three
	/// scaled by alpha.
	/// </summary>
	void DrawGhost(CanvasItem c, Vector2 at, float alpha)
	{
		var col = GhostB;
		col.A = .5f * alpha;
		Sprite.Draw(c, 0, at + new Vector2(-1, 0), col, true, 0, int.MaxValue, false);
		col = GhostA;
		col.A = .5f * alpha;
		Sprite.Draw(c, 0, at + new Vector2(1, 0), col, true, 0, int.MaxValue, false);
		col = Rgb(214, 204, 255);
		col.A = .6f * alpha;
		Sprite.Draw(c, 0, at, col, false, 0, int.MaxValue, false);
	}
	/// <summary>
	/// The colour is Vapour for the first .035 s, then alternates between GhostA and GhostB by step
	/// and dart index. Alpha fades to zero at .26 s. Below age 1/14 s the puff is a 1-pixel line
	/// between the two samples; after that it becomes a disc at to, growing one pixel wider per
	/// 1/14 s.
	/// </summary>
	static void Puff(PixelPen pen, Vector2 from, Vector2 to, float age, int index)
	{
		var col = age < .035f ? Vapour : (SignatureArt.Step(age, 25) + index) % 2 == 0 ? GhostA : GhostB;
		col.A = .75f * (1 - age / .26f);
		var width = 1 + (int)(age * 14);
		if (width <= 1) pen.Line(from.Floor(), to.Floor(), col, 1);
		else pen.Disc(to.Floor(), width * .5f + .5f, col);
	}
	/// <summary>
	/// Draws the band in 2-pixel columns between two wavy edges. Each edge is a sum of sines of x +
	/// drift and dips inward by up to swell; seed shifts the phases. Columns thinner than a pixel
	/// are skipped. When a column's band is at least 2 pixels tall, a denser core half that height
	/// is layered in its middle.
	/// </summary>
	static void MistBank(PixelPen pen, float x0, float x1, float y0, float y1, float drift, float alpha, int seed)
	{
		var swell = (y1 - y0) * .35f;
		for (var x = (int)x0; x < x1; x += 2)
		{
			var wx = x + drift;
			var top = y0 + swell * (.5f + .3f * Mathf.Sin(wx * .05f + seed) + .2f * Mathf.Sin(wx * .13f + seed * 2));
			var bottom = y1 - swell * (.5f + .3f * Mathf.Sin(wx * CloseFrom + seed * 3) + .2f * Mathf.Sin(wx * .17f + seed));
			if (bottom - top < 1) continue;
			var mist = Mist;
			mist.A = alpha;
			pen.Box(new Rect2(x, Mathf.Round(top), 2, Mathf.Round(bottom - top)), mist);
			var middle = (top + bottom) / 2;
			var core = (bottom - top) * .25f;
			if (core >= .5f)
			{
				mist = Mist;
				mist.A = alpha * .8f;
				pen.Box(new Rect2(x, Mathf.Round(middle - core), 2, Mathf.Round(2 * core)), mist);
			}
		}
	}
	/// <summary>
	/// Draws a pole and cap, then five segments chained from the top, each 3 units long and
	/// tapering. With wind 0 the sock hangs at 1.3 radians (pointing down, since y grows downward)
	/// and curls more along its length. With wind 1 it stretches to .06 radians and flutters with
	/// sin(t * 34).
	/// </summary>
	static void Windsock(PixelPen pen, Vector2 foot, float height, int unit, float wind, float t)
	{
		var top = foot - new Vector2(0, height);
		pen.Box(new Rect2(foot.X, top.Y, unit, height), Post);
		pen.Box(new Rect2(foot.X - unit, top.Y - unit, unit * 3, unit), Post);
		var angle = Mathf.Lerp(1.3f, .06f, wind) + .14f * wind * Mathf.Sin(t * 34);
		var at = top + new Vector2(unit, 0);
		for (var i = 0; i < 5; i++)
		{
			var a = angle + (1 - wind) * .08f * i + wind * .1f * Mathf.Sin(t * 34 - i);
			var next = at + Vector2.FromAngle(a) * 3 * unit;
			pen.Line(at.Floor(), next.Floor(), i % 2 == 0 ? SockRed : SockWhite, Math.Max(1, (int)Mathf.Round((3 - i * .45f) * unit)));
			at = next;
		}
	}
	static float Glint(Dart d) => d.Launch - .3f;
	/// <summary>
	/// Dart 0 peels .32 s before its launch and dart 1 .28 s before. Over .16 s, PeelOff moves a
	/// dart Close(26 + 8 * Index) to the right, and Close(20) up for dart 0 or Close(12) down for
	/// any other.
	/// </summary>
	static float Peel(Dart d) => d.Launch - .32f + .04f * d.Index;
	Vector2 PeelOff(Dart d, float t) => SignatureArt.EaseOut((t - Peel(d)) / .16f) * new Vector2(Close(26 + 8 * d.Index), Close(d.Index == 0 ? -20 : 12));
}
