/*
 * Animates the wide stage shot. A camera cruises and then brakes, and two rivals drift into place
 * and recoil when struck at HitA and HitB. Darts follow keyed Hermite paths that end on the
 * racer's sprite, and the racer rides in at Arrive and then speeds off. PaintStage layers the
 * baked sky, far, mid and ground textures with parallax from Cam, then draws mist, lamp rows,
 * rivals, racer, darts and hit bursts from back to front, with speed streaks on top while the
 * camera moves. Positions are in stage field units and become screen pixels by adding _o2. Dart
 * paths are built lazily from _look, so Load must have run first.
 */
namespace TorsaTec.Game;

using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;
using static SignatureArt;

public sealed partial class DreepyDartsScene
{
	/// <summary>
	/// Per-rival tables: lane y, parallax factor against the camera, the x where it stands when the
	/// camera stops, and drawing scale.
	/// </summary>
	static readonly float[] RivalLane  = { 108, 117 };
	static readonly float[] RivalDepth = { .6f, .825f };
	static readonly float[] RivalEnd   = { 196, 240 };
	static readonly float[] RivalSize  = { .8f, .95f };

	// The camera runs at full speed from the start of the stage, then eases to a stop.
	static float Cam(float t)
	{
		var cruise = Mathf.Clamp(t - StageFrom, 0, Cruise - StageFrom);
		var stop = Mathf.Clamp((t - Cruise) / (Stop - Cruise), 0, 1);
		// The braking term integrates a speed falling linearly from Vmax to zero. At Stop it adds
		// (Stop - Cruise) * Vmax / 2 = .45 * 380 / 2 = 85.5, so the total equals CamTotal.
		return Vmax * cruise + (Stop - Cruise) * Vmax * (stop - stop * stop / 2);
	}
	/// <summary>
	/// Returns speed as a fraction of Vmax: 0 before StageFrom, 1 while cruising, then falling
	/// linearly to 0 at Stop.
	/// </summary>
	static float Pace(float t) => t < StageFrom ? 0 : 1 - Mathf.Clamp((t - Cruise) / (Stop - Cruise), 0, 1);
	static float HitAt(int i) => i == 0 ? HitA : HitB;
	static float RivalX(int i, float t)
	{
		// A rival starts right of its end spot by its share of the camera distance still to go. It
		// closes in as the camera moves and keeps drifting right at 12 units per second, so at
		// Stop, RivalX(0, Stop) is exactly 196. After its hit, it is pushed back by up to 12
		// units, eased over .25 s.
		var x = RivalEnd[i] + (CamTotal - Cam(t)) * RivalDepth[i] + 12 * (t - Stop);
		var hit = t - HitAt(i);
		return hit > 0 ? x - 12 * SignatureArt.EaseOut(hit / .25f) : x;
	}
	static Vector2 RivalFeet(int i, float t) => new(Mathf.Round(RivalX(i, t)), RivalLane[i]);
	/// <summary>
	/// The body centre sits above the feet by the scaled body height and bobs up to 2 units with
	/// |sin|. DrawRival computes the same value.
	/// </summary>
	static Vector2 RivalMid(int i, float t) =>
		RivalFeet(i, t) + new Vector2(0, -Mathf.Round(16 * RivalSize[i]) - Mathf.Round(Mathf.Abs(Mathf.Sin(t * 13 + i)) * 2));
	/// <summary>
	/// Gives the head position with no recoil applied. KeysFor uses it as an aim point, and
	/// PaintStage uses it for the hit burst.
	/// </summary>
	static Vector2 RivalHead(int i, float t) =>
		RivalMid(i, t) + (i == 0 ? new Vector2(11, -19) : new Vector2(21, -14)) * RivalSize[i];
	static Vector2 RacerAt(float t)
	{
		// The racer enters from -110 to 100, eased over .42 s after Arrive, then creeps on at 8
		// per second. From 2.75 s it accelerates away by 60 * late + 600 * late².
		var x = -110 + 210 * SignatureArt.EaseOut((t - Arrive) / .42f) + 8 * Mathf.Max(0, t - Arrive - .42f);
		var late = t - 2.75f;
		if (late > 0) x += 60 * late + 600 * late * late;
		return new Vector2(Mathf.Round(x), Lane);
	}
	Vector2 RacerCorner(float t)
	{
		var sheet = Sprite.Bounds();
		// Converts the feet position to the sprite's top-left corner, lifted by the look's Float
		// and bobbing up to 1.5.
		var feet = RacerAt(t) + new Vector2(0, -_look.Float + Mathf.Round(Mathf.Sin(t * 6) * 1.5f));
		return new Vector2(Mathf.Floor(feet.X - sheet.GetCenter().X), feet.Y - sheet.End.Y);
	}
	(float At, Vector2 Pos)[] KeysFor(Dart d)
	{
		// Builds times and field positions for one dart's path; DartAt expects them in ascending
		// time. Dart 0 strikes rival 0 at HitA and, in Pinball looks, bounces on to rival 1 at
		// HitB. Dart 1 passes by at HitA and strikes rival 1 at HitB.
		var keys = new List<(float At, Vector2 Pos)>();
		if (d.Index == 0)
		{
			keys.Add((.93f, new Vector2(-70, 56)));
			keys.Add((StageFrom, new Vector2(-24, 52)));
			keys.Add((1.18f, new Vector2(96, 44)));
			keys.Add((1.3f, new Vector2(156, 48)));
			keys.Add((HitA, RivalHead(0, HitA)));
			if (_look.Pinball)
			{
				keys.Add((1.51f, new Vector2(296, 36)));
				keys.Add((HitB, RivalHead(1, HitB)));
				keys.Add((1.72f, RivalHead(1, HitB) + new Vector2(-18, -36)));
				keys.Add((Arrive, new Vector2(190, 12)));
				keys.Add((2.08f, new Vector2(80, 30)));
			}
			else
			{
				keys.Add((1.52f, RivalHead(0, HitA) + new Vector2(16, -30)));
				keys.Add((1.66f, new Vector2(268, 22)));
				keys.Add((1.84f, new Vector2(176, 10)));
				keys.Add((2.04f, new Vector2(60, 30)));
			}
		}
		else
		{
			keys.Add((.99f, new Vector2(-70, 66)));
			keys.Add((1.11f, new Vector2(-24, 64)));
			keys.Add((1.24f, new Vector2(90, 58)));
			keys.Add((HitA, new Vector2(176, 50)));
			keys.Add((HitB, RivalHead(1, HitB)));
			keys.Add((1.7f, RivalHead(1, HitB) + new Vector2(14, -28)));
			keys.Add((1.86f, new Vector2(262, 18)));
			keys.Add((2.02f, new Vector2(170, 14)));
			keys.Add((2.18f, new Vector2(76, 44)));
		}
		// The last key is the dart's slot on the racer at its own Dock time; ghosts aim at the
		// sprite's centre instead of their Mid.
		keys.Add((d.Dock, Home(d, d.Dock)));
		return keys.ToArray();
	}
	Vector2 Home(Dart d, float t) => RacerCorner(t) + (d.Ghost ? Sprite.Bounds().GetCenter() : d.Mid);
	// Cubic Hermite through the keys, with tangents from the neighbouring keys.
	Vector2 DartAt(Dart d, float t)
	{
		// Keys are built on first use and cached on the dart.
		if (d.Keys.Length == 0) d.Keys = KeysFor(d);
		var keys = d.Keys;
		// Finds the segment that contains t, stopping at the last one. Because u is clamped, times
		// before the first key return its position, and times after the last key return the dock
		// position.
		var i = 0;
		while (i < keys.Length - 2 && t > keys[i + 1].At) i++;
		var (t0, p0) = keys[i];
		var (t1, p1) = keys[i + 1];
		// Tangents span the neighbouring keys and fall back to this segment's own end at either
		// end of the path. This makes the curve pass smoothly through every key.
		var v0 = (p1 - (i > 0 ? keys[i - 1].Pos : p0)) / (t1 - (i > 0 ? keys[i - 1].At : t0));
		var v1 = ((i + 2 < keys.Length ? keys[i + 2].Pos : p1) - p0) / ((i + 2 < keys.Length ? keys[i + 2].At : t1) - t0);
		var u = Mathf.Clamp((t - t0) / (t1 - t0), 0, 1);
		var span = t1 - t0;
		var h00 = 2 * u * u * u - 3 * u * u + 1;
		var h10 = u * u * u - 2 * u * u + u;
		var h01 = -2 * u * u * u + 3 * u * u;
		var h11 = u * u * u - u * u;
		// Hermite basis, with tangents scaled by the segment's length in time.
		var p = h00 * p0 + h10 * span * v0 + h01 * p1 + h11 * span * v1;
		// With more than one dart, the darts weave around each other between 1.08 and 1.36 s. They
		// use opposite sine phases per index inside an envelope that peaks at 8 units.
		if (_darts.Length > 1 && t > 1.08f && t < 1.36f)
			p.Y += 8 * Mathf.Sin((t - 1.08f) / .28f * Mathf.Pi) * Mathf.Sin((t - 1.08f) * 24 + d.Index * Mathf.Pi);
		return p;
	}
	public override Vector2I StageView(float t)
	{
		// Shakes for .1 s after each hit: 2 pixels sideways, and sometimes 1 down, chosen by the
		// step value.
		foreach (var hit in new[] { HitA, HitB })
			if (t - hit is >= 0 and < .1f)
				return new Vector2I(CutawayScene.Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 2 : -2), CutawayScene.Jolt(SignatureArt.Step(t, 30) % 3 == 0 ? 1 : 0));
		return Vector2I.Zero;
	}
	public override Vector2 CardShift(float t, Vector2 screen)
	{
		// Slides the name card from 50 pixels past the right edge to 45% of the screen, holds it
		// until .15 s, then eases it to 0. It jolts between .22 and .28 s. From ExitFrom it is
		// pushed off by a full screen width over .16 s.
		var k = t - CardFrom;
		var x = k < CloseFrom ? Mathf.Lerp(screen.X + 50, screen.X * .45f, SignatureArt.EaseOut(k / CloseFrom))
			: k < .15f ? screen.X * .45f
			: Mathf.Lerp(screen.X * .45f, 0, SignatureArt.EaseIn((k - .15f) / CloseFrom));
		if (k >= .22f && k < .28f) x += CutawayScene.Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 8 : -4);
		return new Vector2(CutawayScene.Snap(x + screen.X * SignatureArt.EaseIn((t - ExitFrom) / .16f)), 0);
	}
	public override void PaintStage(CanvasItem c, float t)
	{
		var pen = CutawayScene.Pen(c);
		var o = (Vector2)_o2;
		var cam = Cam(t);
		Vector2 On(Vector2 p) => o + p;
		// Returns the dart's position back seconds ago, moved left by the camera travel since
		// then, so older puffs stay put against the scrolling ground.
		Vector2 Trail(Dart d, float back) => On(DartAt(d, t - back)) - new Vector2(cam - Cam(t - back), 0);
		var horizon = _o2.Y + Horizon;
		c.DrawTexture(_sky2, Vector2.Zero);
		// The far and mid layers scroll at .12 and .35 of the camera distance.
		c.DrawTextureRectRegion(_far2, new Rect2(0, 0, _width2, horizon + 1), new Rect2(Mathf.Round(cam * .12f), 0, _width2, horizon + 1));
		c.DrawTextureRectRegion(_mid2, new Rect2(0, 0, _width2, horizon + 1), new Rect2(Mathf.Round(cam * .35f), 0, _width2, horizon + 1));
		var step = 40f;
		// Each ground row scrolls by cam times its own scale, so near rows slide faster.
		for (var y = horizon + 1; y < _height2; y++)
		{
			var row = y - horizon - 1;
			var s = (row + .5f) / step;
			c.DrawTextureRectRegion(_ground2, new Rect2(0, y, _width2, 1), new Rect2(Mathf.Round(cam * s), row, _width2, 1));
		}
		MistBank(pen, 0, _width2, horizon - 7, horizon + 9, cam * .2f + t * 8, .55f, 3);
		Lights(pen, t, cam, StageBands.Far + StageBands.Line * .5f, false);
		// Drawing order sets depth: rival 0 is drawn behind a mist band that rival 1 stands in
		// front of.
		DrawRival(pen, 0, t, On(RivalFeet(0, t)));
		MistBank(pen, 0, _width2, o.Y + 101, o.Y + 113, cam * .7f - t * 12, .4f, 4);
		DrawRival(pen, 1, t, On(RivalFeet(1, t)));
		// The racer appears from 1.85 s. The host flashes white for .06 s when a ghost docks, and
		// it shows cut-outs until each real dart's Dock.
		if (t >= 1.85f)
		{
			var corner = On(RacerCorner(t));
			var feet = On(RacerAt(t));
			var sheet = Sprite.Bounds();
			var shade = Rgb(52, 50, 78);
			shade.A = .4f;
			pen.Oval(feet.Floor(), new Vector2(sheet.Size.X * .3f, 2), shade);
			float flash = 0;
			foreach (var d in _darts) if (d.Ghost && t >= d.Dock && t < d.Dock + .06f) flash = .5f;
			DrawHost(c, corner, d => t >= d.Dock, flash);
			// Dust puffs trail behind the racer and fade out over .4 s after Arrive. Each of the 5
			// puffs cycles four times a second, drifting back and up as k grows.
			var dust = 1 - Mathf.Clamp((t - Arrive) / .4f, 0, 1);
			if (dust > 0)
				for (var i = 0; i < 5; i++)
				{
					var k = Mathf.PosMod(t * 4 + i / 5f, 1);
					var puff = Mist;
					puff.A = .6f * dust * (1 - k);
					pen.Disc((feet + new Vector2(-sheet.Size.X * .4f - k * 30, -6 - i % 3 * 7 - k * 4)).Floor(), 2 + k * 5, puff);
				}
		}
		foreach (var d in _darts)
		{
			// A dart stops being drawn .12 s after it docks.
			if (t >= d.Dock + .12f) continue;
			// Draws puffs every .005 s, back to .26 s, which is where Puff's alpha reaches zero.
			if (t < d.Dock)
				for (var back = .005f; back <= .26f; back += .005f)
					Puff(pen, Trail(d, back - .005f), Trail(d, back), back, d.Index);
			if (t >= d.Dock)
			{
				var since = t - d.Dock;
				// The dock sparkle starts at size 4 and shrinks one step per .04 s.
				pen.Sparkle(On(Home(d, t)).Floor(), 4 - (int)(since / .04f), Colors.White, d.Ghost ? GhostA : Lamp, GhostB);
			}
			else
			{
				var pos = On(DartAt(d, t));
				// Draws three afterimages .025 s apart with alternating tints. Their alpha is .42,
				// .29 and .16 from newest to oldest, and the newest is drawn last.
				for (var k = 3; k >= 1; k--)
				{
					var trail = Trail(d, k * .025f);
					var tint = k % 2 == 0 ? GhostA : GhostB;
					tint.A = .55f - .13f * k;
					d.Art.Draw(c, 0, (trail - d.Mid).Floor(), tint, true, 0, int.MaxValue, false);
				}
				if (d.Ghost) DrawGhost(c, (pos - d.Mid).Floor(), 1);
				else
				{
					var at = (pos - d.Mid).Floor();
					var edge = GhostB;
					edge.A = .7f;
					// Real darts get a GhostB fringe on the left and GhostA fringes above and
					// below before the white body is drawn.
					d.Art.Draw(c, 0, at + new Vector2(-1, 0), edge, true, 0, int.MaxValue, false);
					edge = GhostA;
					edge.A = .6f;
					d.Art.Draw(c, 0, at + new Vector2(0, -1), edge, true, 0, int.MaxValue, false);
					d.Art.Draw(c, 0, at + new Vector2(0, 1), edge, true, 0, int.MaxValue, false);
					d.Art.Draw(c, 0, at, Colors.White, false, 0, int.MaxValue, false);
				}
			}
		}
		// For .2 s after each hit, draws a burst at the rival's head as it was at impact. The
		// Darts sheet art shows for the first .12 s, while a flattened ring grows from radius 6 at
		// 120 per second and fades out.
		for (var i = 0; i < 2; i++)
		{
			var since = t - HitAt(i);
			if (since < 0 || since > .2f) continue;
			var head = On(RivalHead(i, HitAt(i))).Floor();
			if (since < .12f) Darts.Draw(c, 2, head, 48, false, 0, 96, null);
			var r = 6 + 120 * since;
			var ring = Vapour;
			ring.A = 1 - since / .2f;
			pen.Ring(head, new Vector2(r, r * .7f), ring, 1, 0);
		}
		Lights(pen, t, cam, StageBands.Near + StageBands.Line * .5f, true);
		MistBank(pen, 0, _width2, o.Y + 156, o.Y + 186, cam * 1.9f - t * 20, .25f, 5);
		var pace = Pace(t);
		// Speed streaks appear while pace is above .2. There are 18, each with a hashed row,
		// length and phase, moving left at 1300 * pace per second. Each wraps over the width plus
		// its length plus 40, so it leaves on the left and re-enters on the right.
		if (pace > .2f)
			for (var i = 0; i < 18; i++)
			{
				var y = o.Y + 6 + SpeedFx.Hash(i, 3) * 168;
				var len = 18 + 50 * SpeedFx.Hash(i, 4);
				var x = Mathf.PosMod(SpeedFx.Hash(i, 5) * 900 - t * 1300 * pace, _width2 + len + 40) - len - 20;
				var streak = Colors.White;
				streak.A = .35f * pace;
				pen.Box(new Rect2(Mathf.Round(x), Mathf.Round(y), Mathf.Round(len), 1), streak);
			}
	}
	/// <summary>
	/// Draws a row of lamp posts at row scale s, with y close to the ground row of that scale. Post
	/// i sits at along i * 52, so its screen x is x0 + (i * 52 - cam) * s; first and last are
	/// solved from this for x between -10 and width + 10. Posts whose index mod 3 is 1 blink, each
	/// with its own phase. Near rows get taller, wider posts and bigger lamps.
	/// </summary>
	void Lights(PixelPen pen, float t, float cam, float s, bool near)
	{
		var y = _o2.Y + Horizon + s * 40;
		float x0 = _o2.X + 160;
		var gap = 52f;
		var first = (int)Mathf.Floor((cam + (-x0 - 10) / s) / gap);
		var last = (int)Mathf.Ceil((cam + (_width2 - x0 + 10) / s) / gap);
		var w = near ? 2 : 1;
		for (var i = first; i <= last; i++)
		{
			var x = Mathf.Round(x0 + (i * gap - cam) * s);
			var h = near ? 5 : 2;
			pen.Box(new Rect2(x, y - h, w, h), Post);
			var lit = Mathf.PosMod(i, 3) == 1 && SignatureArt.Step(t + i * .17f, 2.5f) % 2 == 0;
			var lamp = new Rect2(x - (near ? 1 : 0), y - h - w, w + (near ? 2 : 0), w);
			pen.Box(lamp, lit ? Lamp : LampDead);
			if (lit)
			{
				var glow = LampGlow;
				glow.A = .4f;
				pen.Box(lamp.Grow(w), glow);
			}
		}
	}
	/// <summary>
	/// The rival turns white for .06 s after its hit. reel rises and falls as a half sine over .34
	/// s, pulling the head back. Legs switch poses at rate 14 until .2 s after the hit, then at
	/// rate 8. The figure is drawn three times: a sun rim offset right, a sky rim offset up, then
	/// the body mixed toward MistShade (more for rival 0). From .1 s after the hit, three sparkles
	/// circle above the head.
	/// </summary>
	static void DrawRival(PixelPen pen, int i, float t, Vector2 feet)
	{
		var since = t - HitAt(i);
		var flash = since >= 0 && since < .06f;
		var reel = since > 0 && since < .34f ? Mathf.Sin(since / .34f * Mathf.Pi) : 0;
		var step = SignatureArt.Step(t, since > .2f ? 8 : 14) % 2;
		var k = RivalSize[i];
		var mid = feet + new Vector2(0, -Mathf.Round(16 * k) - Mathf.Round(Mathf.Abs(Mathf.Sin(t * 13 + i)) * 2));
		var body = SignatureArt.Mix(RivalBody, MistShade, i == 0 ? .4f : .2f);
		foreach (var (off, col) in new[] { (new Vector2(1, 0), flash ? Colors.White : RimSun), (new Vector2(0, -1), flash ? Colors.White : RimSky), (Vector2.Zero, flash ? Colors.White : body) })
		{
			if (i == 0) Bird(pen, mid + off, k, step, reel, col);
			else Horse(pen, mid + off, k, step, reel, col);
		}
		var head = mid + (i == 0 ? new Vector2(11 - reel * 8, -19 + reel * 2) : new Vector2(20 - reel * 8, -14 + reel * 3)) * k;
		if (!flash) pen.Dot((head + new Vector2(1, -1)).Floor(), since > .06f ? Rgb(255, 230, 150) : Rgb(255, 246, 220));
		if (since > .1f)
			for (var n = 0; n < 3; n++)
			{
				var orbit = Vector2.FromAngle(t * 9 + n * Mathf.Tau / 3 + i) * new Vector2(9, 3) * k;
				pen.Sparkle((head + new Vector2(0, -8) * k + orbit).Floor(), 1, Rgb(255, 236, 140), null, null);
			}
	}
	/// <summary>
	/// Shape coordinates are in units scaled by k, and line widths are at least 1. reel swings the
	/// head back and down and tilts the line in front of it. step picks one of two leg poses.
	/// </summary>
	static void Bird(PixelPen pen, Vector2 mid, float k, int step, float reel, Color c)
	{
		Vector2 P(float x, float y) => mid + new Vector2(x, y) * k;
		int W(float w) => Math.Max(1, Mathf.RoundToInt(w * k));
		pen.Oval(mid, new Vector2(10, 7) * k, c);
		pen.Polygon([P(-7, -4), P(-17, -9), P(-15, -1), P(-7, 3)], c);
		var head = P(11 - reel * 8, -19 + reel * 2);
		pen.Line(P(6, -3), head + new Vector2(-1, 2) * k, c, W(3));
		pen.Disc(head, 4 * k, c);
		pen.Line(head + new Vector2(3, 0) * k, head + new Vector2(9 - reel * 2, 1 + reel * 3) * k, c, W(2));
		if (step == 0)
		{
			pen.Line(P(-2, 5), P(-7, 11), c, W(2));
			pen.Line(P(-7, 11), P(-12, 15), c, W(2));
			pen.Line(P(3, 5), P(7, 10), c, W(2));
			pen.Line(P(7, 10), P(8, 16), c, W(2));
			return;
		}
		pen.Line(P(-2, 5), P(1, 11), c, W(2));
		pen.Line(P(1, 11), P(4, 16), c, W(2));
		pen.Line(P(3, 5), P(-2, 11), c, W(2));
		pen.Line(P(-2, 11), P(-8, 14), c, W(2));
	}
	/// <summary>
	/// Draws a body oval and a polygon joining it to an oval head, plus strokes that move with reel
	/// and step. step also chooses one of two four-line leg poses.
	/// </summary>
	static void Horse(PixelPen pen, Vector2 mid, float k, int step, float reel, Color c)
	{
		Vector2 P(float x, float y) => mid + new Vector2(x, y) * k;
		int W(float w) => Math.Max(1, Mathf.RoundToInt(w * k));
		pen.Oval(mid, new Vector2(13, 7) * k, c);
		var head = P(20 - reel * 8, -14 + reel * 3);
		pen.Polygon([P(6, -5), P(13, -2), head + new Vector2(-1, 3) * k, head + new Vector2(-5, -2) * k], c);
		pen.Oval(head + new Vector2(2, 0) * k, new Vector2(6, 3.5f) * k, c);
		pen.Line(head + new Vector2(-3, -3) * k, head + new Vector2(-2 - reel * 3, -8) * k, c, W(2));
		pen.Line(head + new Vector2(-5, -2) * k, P(2, -9 - step), c, W(2));
		pen.Line(P(-12, -3), P(-21, 1 + step * 3), c, W(2));
		pen.Line(P(-21, 1 + step * 3), P(-24, 7), c, W(2));
		if (step == 0)
		{
			pen.Line(P(9, 4), P(16, 13), c, W(3));
			pen.Line(P(6, 4), P(5, 16), c, W(3));
			pen.Line(P(-9, 4), P(-15, 14), c, W(3));
			pen.Line(P(-6, 4), P(-3, 16), c, W(3));
			return;
		}
		pen.Line(P(9, 4), P(9, 16), c, W(3));
		pen.Line(P(6, 4), P(12, 12), c, W(3));
		pen.Line(P(-9, 4), P(-8, 16), c, W(3));
		pen.Line(P(-6, 4), P(-13, 12), c, W(3));
	}
}
