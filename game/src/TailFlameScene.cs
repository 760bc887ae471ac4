using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Charmander's line showing off where its flame comes from: the back turned, tail
/// high, the fire guttering, until it all goes up at once.
/// </summary>
public sealed class TailFlameScene : CutawayScene
{
	private sealed record Look(
		int Texel,
		Vector2I At,
		int CloseFrame,
		int StageFrame,
		float Flare,
		uint[] Flame,
		uint[] ShinyFlame,
		Rect2I Region,
		bool Patch,
		int Lift);

	private static readonly Dictionary<string, Look> Looks = new()
	{
		["charmander"] = new(12, new Vector2I(32, 16), 36, 0, 0.65f,
			[0xE63A00, 0xF7A500, 0xFFD608], [0xFF5A21, 0xFFB510, 0xFFDE10],
			new(26, 0, 16, 28), true, 24),
		["charmeleon"] = new(10, new Vector2I(40, 14), 16, 0, 0.8f,
			[0xFF4200, 0xFFA500, 0xFFDE29], [0xFF6321, 0xFFB510, 0xFFE631],
			new(28, 0, 41, 56), true, 16),
		["charizard"] = new(8, new Vector2I(52, 16), 86, 60, 1.0f,
			[0xFFD610, 0xF7A510, 0xE64210, 0xFFFFFF], [0xE6E610, 0xE6B510, 0xD65210, 0xFFFFFF],
			new(45, 0, 44, 50), false, 0),
	};

	/// <summary>The moment the cry sounds and the ring of fire goes up.</summary>
	private const float Roar = 1.35f;

	private Look _look = null!;
	private Rect2?[] _flames = [];
	private ImageTexture _back1 = null!, _back2 = null!;
	private Vector2I _o1, _o2;
	private SignatureArt.Embers _embers1 = null!, _embers2 = null!;
	private SignatureArt.Streaks _streaks2 = null!;

	protected override bool Load()
	{
		// Returning false when the species has no entry or the fire sheet is absent leaves _look
		// unset; nothing below may run after a failed Load.
		if (!Looks.TryGetValue(Species, out var look) || SignatureArt.Fire.Sheet == null) return false;
		_look = look;
		// The flame colours are matched exactly against the sheet, so the shiny palette must be
		// searched when Shiny is set or no flame cells are found.
		_flames = Sprite.Find(new HashSet<uint>(Shiny ? look.ShinyFlame : look.Flame), look.Region, look.Patch);
		return true;
	}
	public override int CloseTexel => _look.Texel;
	public override CutawayCue[] Cues =>
	[
		CutawayCue.Sound(0f, "DUN_Aerial_Ace", 0.9f),
		CutawayCue.Sound(0.15f, "DUN_Focus_Energy", 0.8f),
		CutawayCue.Sound(0.5f, "DUN_Ember", 0.7f),
		CutawayCue.Sound(1.33f, "DUN_Flare_Blitz", 0.9f),
		CutawayCue.Cry(Roar, 0.9f),
		CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
		CutawayCue.Sound(2.9f, "DUN_Tailwind", 0.8f),
	];

	/// <summary>The tail flame's region in a sprite frame, cycled over the cells found
	/// for it; null when none were found.</summary>
	private Rect2? Flame(int frame) => _flames.Length == 0
		? (Rect2?)null
		: _flames[Mathf.PosMod(frame, _flames.Length)];

	/// <summary>
	/// Converts a length in the 8-texel base scale to close-up cells, so art lines up whatever the
	/// species' texel; at texel 12, Close(160) is 107.
	/// </summary>
	private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

	// Close
	public override void Bake(Vector2I cells)
	{
		var size = CloseCells(cells);
		// Centres the 160 by 90 base composition inside the close view; odd leftovers round toward
		// the top left.
		_o1 = new((size.X - Close(160)) / 2, (size.Y - Close(90)) / 2);
		_o2 = LayoutAt(cells);

		// Baked 8 cells taller than the close view so the rocking backdrop, drawn at -rock, never
		// shows an unpainted strip at the bottom.
		var b1 = new SignatureArt.Bake(size.X, size.Y + 8);
		Sky(b1, _o1.Y + Close(118), _o1 + new Vector2I(Close(122), Close(70)), Close(24));
		_back1 = b1.Texture();
		_embers1 = new(30, new(0, 0, size.X, size.Y), 12, 10f, 24f, [SignatureArt.Yellow, SignatureArt.Orange, Colors.White]);

		// The race line
		var b2 = new SignatureArt.Bake(cells.X + 4, cells.Y + 4);
		var horizon = _o2.Y + 112;
		Sky(b2, horizon, _o2 + new Vector2I(236, 70), 26);
		Ridge(b2, horizon, _o2.X);
		b2.Gradient(horizon, b2.Height, [SignatureArt.Rgb(84, 28, 26), SignatureArt.Rgb(44, 14, 18)]);
		Seams(b2, horizon);
		var stand = new Vector2I(_o2.X + 116, _o2.Y + 150 - _look.Lift);
		b2.Oval(stand.X - 74, stand.Y - 17, stand.X + 74, stand.Y + 17, SignatureArt.Rgb(30, 10, 14));
		b2.Oval(stand.X - 72, stand.Y - 16, stand.X + 72, stand.Y + 13, SignatureArt.Rgb(92, 34, 28));
		b2.Oval(stand.X - 64, stand.Y - 13, stand.X + 64, stand.Y + 9, SignatureArt.Rgb(120, 46, 34));
		_back2 = b2.Texture();
		_embers2 = new(60, new(0, 0, b2.Width, b2.Height), 13, 25f, 60f, [SignatureArt.Yellow, SignatureArt.Orange, Colors.White]);
		_streaks2 = new(26, new(0, _o2.Y + 40, b2.Width, 135), 21, 700f,
			[SignatureArt.Rgb(255, 210, 140), SignatureArt.Rgb(255, 170, 90)], 10f, 50f);
	}

	/// <summary>A sun and its halo, set behind whatever ridge is drawn over it.</summary>
	private static void Sky(SignatureArt.Bake b, int horizon, Vector2I sun, int r)
	{
		b.Gradient(0, horizon,
			[SignatureArt.Rgb(26, 8, 22), SignatureArt.Rgb(74, 16, 30), SignatureArt.Rgb(150, 40, 32),
			 SignatureArt.Rgb(230, 104, 40), SignatureArt.Rgb(252, 176, 72)]);
		b.Oval(sun.X - r - 2, sun.Y - r - 2, sun.X + r + 2, sun.Y + r + 2, SignatureArt.Rgb(252, 196, 96));
		b.Oval(sun.X - r, sun.Y - r, sun.X + r, sun.Y + r, SignatureArt.Rgb(255, 236, 170));
	}

	/// <summary>Jagged rock along the horizon with one summit standing out of it.</summary>
	private static void Ridge(SignatureArt.Bake b, int horizon, int left)
	{
		// A fixed seed keeps the ridge identical on every bake, so rebakes at a new size do not
		// reshuffle the skyline.
		var rng = new Random(4);
		var crest = new List<Vector2> { new(0, horizon) };
		for (float x = 0; x < b.Width + 8; x += 6 + 8 * (float)rng.NextDouble())
			crest.Add(new(x, horizon - (2 + 8 * (float)rng.NextDouble())));
		crest.Add(new(b.Width, horizon));
		crest.Add(new(b.Width, b.Height));
		crest.Add(new(0, b.Height));
		b.Polygon(crest, SignatureArt.Rgb(56, 18, 24));
		// One summit with a flat top, lit along its edge.
		var cx = left + 249; var peak = horizon - 34;
		b.Polygon([new(cx - 60, horizon), new(cx - 12, peak), new(cx + 10, peak), new(cx + 64, horizon)],
			SignatureArt.Rgb(44, 14, 20));
		for (var sx = cx - 11; sx <= cx + 9; sx++)
			for (var sy = peak; sy <= peak + 1; sy++) b.Put(sx, sy, SignatureArt.Rgb(250, 120, 40));
	}

	/// <summary>Cracks in the glowing floor: short jagged runs, longer toward the front.</summary>
	private static void Seams(SignatureArt.Bake b, int horizon)
	{
		// Fixed seed for the same reason as the ridge; the crack count scales with width, 14 at
		// 320 cells wide.
		var rng = new Random(7);
		for (var i = (int)(14 * b.Width / 320f); i-- > 0;)
		{
			var cx = (float)rng.NextDouble() * b.Width;
			var y = horizon + 3 + (float)rng.NextDouble() * (b.Height - horizon - 3);
			// Cracks lengthen from 4 at the horizon to 18 at the bottom edge; Math.Max guards
			// against a zero-height floor.
			var len = 4 + 14 * (y - horizon) / Math.Max(1, b.Height - horizon);
			var pts = new List<Vector2> { new(cx, y) };
			for (var s = 0; s < 3; s++) pts.Add(pts[^1] + new Vector2(len / 3, rng.Next(-1, 2)));
			b.Line(pts, rng.NextDouble() < 0.5 ? SignatureArt.Rgb(200, 70, 30) : SignatureArt.Rgb(120, 40, 30));
		}
	}

	// The tail lick
	public override void PaintClose(CanvasItem c, float t)
	{
		// Steps at 24 per second divided by 4 give a slow vertical rock of one unit per four
		// frames; the backdrop moves opposite to the sprite.
		var rock = SignatureArt.Step(t, 24f) / 4;
		var flare = _look.Flare;
		c.DrawTexture(_back1, new(0, -rock));
		var frame = _look.CloseFrame + SignatureArt.Step(t, 8f);
		var at = _o1 + new Vector2(_look.At.X, _look.At.Y + rock);
		Sprite.Draw(c, frame, at);
		if (Flame(frame) is Rect2 flame)
		{
			// From the tip of the tail, three tongues fanning out as the fire takes.
			var base_ = at + new Vector2(flame.Position.X + flame.Size.X / 2f, flame.End.Y - 1);
			// Fire begins at 0.25 seconds and fans fully over the next 0.6; before then the ease
			// is expected to stay at zero.
			var fan = SignatureArt.EaseOut((t - 0.25f) / 0.6f);
			var spark = SignatureArt.Step(t - 0.25f, 12f);
			// A burst at the flame for its first few frames once the fire starts.
			if (t >= 0.25f && spark < 4) SignatureArt.Fire.Draw(c, 40 + spark, at + flame.GetCenter(), 47);
			var pen = Pen(c);
			SignatureArt.Tongue(pen, base_.X - 3f * fan * flare, base_.Y,
				flare * (6 + 28 * fan) * 0.55f * SignatureArt.Flicker(0, t, 0.12f), flare * (5 + 9 * fan) * 0.7f, -5, 1);
			SignatureArt.Tongue(pen, base_.X + 3f * fan * flare, base_.Y,
				flare * (6 + 28 * fan) * 0.6f * SignatureArt.Flicker(1, t, 0.12f), flare * (5 + 9 * fan) * 0.7f, 2, 1);
			SignatureArt.Tongue(pen, base_.X, base_.Y,
				flare * (6 + 28 * fan) * SignatureArt.Flicker(2, t, 0.12f), flare * (5 + 9 * fan), -2, 1);
		}
		_embers1.Draw(c, t);
	}

	public override Vector2I StageView(float t) =>
		new(t >= Roar && t < 1.7f ? -Jolt(SignatureArt.Step(t, 24f) % 2 == 1 ? 2 : -2) : 0, 0);

	// The stage, and everything the tail flame can do at once.
	public override void PaintStage(CanvasItem c, float t)
	{
		c.DrawTexture(_back2, Vector2.Zero);
		var pen = Pen(c);
		var mul = _look.Flare;
		var glow = SignatureArt.EaseOut((t - Roar) / 0.25f);
		var leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
		var rush = SignatureArt.EaseOut((t - 2.2f) / 0.4f);
		var platform = _o2 + new Vector2(116, 150 - _look.Lift);
		// Pillars in a ring round the platform, fire breaking out up the whole line.
		Vector2 Ring(float turns) => platform + new Vector2(70 * Mathf.Cos(Mathf.Pi * turns), 15 * Mathf.Sin(Mathf.Pi * turns));
		// 99 stands for "not started": every burst check below needs start under 4, so nothing
		// bursts before the cry.
		var start = t >= Roar ? SignatureArt.Step(t - Roar, 12f) : 99;
		for (var i = 0; i < 11; i++)
		{
			// The back half of the ring runs from 0.95 to 1.95 turns of pi, the far side of the
			// oval, and is drawn before the runner so it sits behind.
			var at = Ring(0.95f + 0.1f * i);
			// Posts 1, 5 and 9 carry pillars, staggered by late 0, 1 and 2; the other odd posts
			// only burst once.
			if (i % 4 == 1) Pillar(c, at, t, i / 4 % 3, i % 8 == 1);
			else if (i % 2 == 1 && start < 4)
				SignatureArt.Fire.Draw(c, 51 + start, at, 48, i % 4 == 3);
			// A tongue of fire at every post, growing with the glow.
			SignatureArt.Tongue(pen, at.X, at.Y,
				(5 + (22 + i * 37 % 14) * glow) * SignatureArt.Flicker(30 + i, t, 0.3f), 9 + 9 * glow, -4, 1.5f);
		}
		// Streaks rushing past once the dash begins.
		if (rush > 0) _streaks2.Draw(c, t, Vector2.Zero, (int)(26 * rush));
		// The runner slides 300 cells right as leave eases in; Lift raises both platform and
		// sprite for the smaller species.
		var at4 = _o2 + new Vector2(116 - Sprite.Size.X / 2 + (int)(leave * 300), 153 - _look.Lift - Sprite.Size.Y);
		var frame = _look.StageFrame + SignatureArt.Step(t, 20f);
		// Afterimages trail 22, 44 and 66 cells behind, fading from half to one sixth alpha, only
		// once the exit has begun.
		for (var i = 3; i >= 1 && leave > 0; i--)
			Sprite.Draw(c, frame, at4 - new Vector2(i * 22, 0), new(1, 1, 1, (4 - i) / 6f));
		Sprite.Draw(c, frame, at4);
		// A white flash over the sprite for the first frames of the cry, ending at 1.42.
		if (t >= Roar && t < 1.42f) Sprite.Draw(c, frame, at4, new(1, 1, 1, Bright(0.6f)), true);
		if (Flame(frame) is Rect2 flame)
		{
			var base_ = at4 + new Vector2(flame.Position.X + flame.Size.X / 2f, flame.End.Y - 2);
			var leap = mul * (12 + 16 * glow) * SignatureArt.Flicker(31, t, 0.12f);
			SignatureArt.Tongue(pen, base_.X - 3 * mul, base_.Y, leap * 0.6f,
				mul * (7 + 4 * glow), -6 - 10 * leave, 0f);
			SignatureArt.Tongue(pen, base_.X + 3 * mul, base_.Y, leap * 0.55f,
				mul * (7 + 4 * glow), -2 - 10 * leave, 0f);
			SignatureArt.Tongue(pen, base_.X, base_.Y, leap, mul * (9 + 7 * glow), -4 - 12 * leave, 1.5f);
		}
		// And the ring's front half, drawn over the runner.
		for (var i = 0; i < 10; i++)
		{
			// The front half, 0.05 to 0.95 turns, is drawn after the runner so these posts overlap
			// it; the 2-cell drop sets it slightly forward.
			var at = Ring(0.05f + 0.1f * i) + new Vector2(0, 2);
			var facing = i is 0 or 9;
			if (facing) Pillar(c, at, t, i % 2, i == 9);
			else if (i % 2 == 0 && start < 4)
				SignatureArt.Fire.Draw(c, 51 + start, at, 48, i % 4 == 2);
			SignatureArt.Tongue(pen, at.X, at.Y,
				(4 + (16 + i * 29 % 12) * glow) * SignatureArt.Flicker(60 + i, t, 0.3f), 9 + 9 * glow, -4, 1.5f);
		}
		_embers2.Draw(c, t, Vector2.Zero, 40 * rush);
	}

	/// <summary>A pillar of fire that erupts at the cry, held back a few frames by
	/// <paramref name="late"/>.</summary>
	private static void Pillar(CanvasItem c, Vector2 at, float t, int late, bool mirror)
	{
		// Before the cry, or while held back by late, frame is negative and nothing is drawn; the
		// eruption lasts eight frames and then ends.
		var frame = t >= Roar ? SignatureArt.Step(t - Roar, 12f) - late : -1;
		if (frame is >= 0 and < 8)
			SignatureArt.Fire.Draw(c, 6 + frame, at, 62, mirror);
	}
}
