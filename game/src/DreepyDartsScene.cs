/*
 * Sets up the scene for one species. Load picks a Look by the species key and searches each hole
 * rectangle for dart-shaped groups of sprite pixels by colour. It builds a Dart for each group
 * with its own art, centre and eye, and makes _empty, the host sprite with those pixels removed.
 * Looks without holes use whole-sprite ghost copies instead. HorizonC and GroundC are close-view
 * design units, the other layout constants are stage field units, and the timing constants are
 * shared by cues, painting and paths.
 */
namespace TorsaTec.Game;

using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;
using static SignatureArt;

public sealed partial class DreepyDartsScene : CutawayScene {
	const int HorizonC = 58, GroundC = 88;
	const int RacerXC = 50;
	const int Up = 30,  Horizon = 84,  Lane = 124,  RacerX = 100;
	/// <summary>
	/// CamTotal is where Cam ends: the cruise distance at Vmax plus half of Vmax over the braking
	/// time.
	/// </summary>
	const float Cruise = 1.35f,  Stop = 1.8f,  Vmax = 380f,  CamTotal = (Cruise - StageFrom) * Vmax + (Stop - Cruise) * (Vmax / 2);
	const float HitA = 1.42f,  HitB = 1.6f,  Arrive = 1.9f;

	static readonly MoveSheet Darts = new("GEN8-DragonDarts");

	/// <summary>
	/// Texel sets the close-view scale through Close, and Float lifts the sprite's feet. Holed
	/// paints removed pixels Hollow instead of patching them. Launch gives one launch time per dart
	/// and needs at least one entry per hole. Pinball switches dart 0 to its bouncing path and adds
	/// a cue.
	/// </summary>
	sealed record Look(
		int Texel, int Float,
		Rect2I[] Holes,        // where the holes are cut out of the sprite
		bool Holed,
		float[] Launch,
		bool Pinball);
	/// <summary>
	/// Looks are keyed by species name, and Load fails for any key not listed.
	/// </summary>
	static readonly Dictionary<string, Look> Looks = new()
	{
		["dreepy"] = new Look(8, 9, [], false, [0.8f, 0.9f], false),
		["drakloak"] = new Look(7, 5, [new Rect2I(28, 0, 29, 19)], false, [0.76f], true),
		["dragapult"] = new Look(6, 3, [new Rect2I(50, 7, 16, 13), new Rect2I(20, 10, 14, 14)], true, [0.72f, 0.84f], false),
	};

	/// <summary>
	/// Exact 24-bit colours compared through Key. Body colours seed the search, eye colours grow
	/// it, and fin and edge colours each add one ring.
	/// </summary>
	static readonly HashSet<uint> DreepyBody = new() {
		0x48A9B0, 0x308B86,
		0x5F875A, 0xADDCBC, 0x822D44,
	};
	static readonly HashSet<uint> DreepyEye  = new() { 0xFFE322, 0xE6EA40 };
	static readonly HashSet<uint> DreepyFin  = new() { 0xEB4972, 0xFA5494, 0xFFDB4A };
	static readonly HashSet<uint> DreepyEdge = new() { 0x101010, 0x2C323F };

	static readonly Color[] SkyStops =
		{ Rgb(84, 92, 142), Rgb(118, 120, 168), Rgb(166, 152, 188), Rgb(216, 180, 192), Rgb(246, 206, 188), Rgb(255, 228, 202) };
	static readonly Color Mist      = Rgb(232, 226, 238);
	static readonly Color MistShade = Rgb(184, 178, 206);
	static readonly Color Trees     = Rgb(142, 136, 176);
	static readonly Color TreesFar  = Rgb(172, 162, 196);

	static readonly Color Shed     = Rgb(112, 110, 146);
	static readonly Color ShedDark = Rgb(84, 82, 116);
	static readonly Color ShedLit  = Rgb(236, 190, 172);
	static readonly Color Hole     = Rgb(60, 58, 86);
	static readonly Color Glass    = Rgb(70, 74, 110);
	static readonly Color GlassLit = Rgb(252, 214, 182);

	static readonly Color Asphalt      = Rgb(88, 86, 106);
	static readonly Color AsphaltDark  = Rgb(74, 72, 92);
	static readonly Color AsphaltLight = Rgb(104, 100, 120);
	static readonly Color Paint        = Rgb(214, 208, 204);
	static readonly Color Grass        = Rgb(96, 112, 110);
	static readonly Color GrassDark    = Rgb(78, 94, 96);
	static readonly Color Weed         = Rgb(118, 138, 112);
	static readonly Color Dew          = Rgb(226, 232, 244);

	static readonly Color Sun      = Rgb(255, 246, 218);
	static readonly Color SunGlow  = Rgb(255, 212, 172);
	static readonly Color Lamp     = Rgb(255, 184, 108);
	static readonly Color LampGlow = Rgb(255, 150, 90);
	static readonly Color LampDead = Rgb(66, 66, 88);
	static readonly Color Post     = Rgb(56, 56, 78);

	static readonly Color GhostA  = Rgb(170, 120, 240);
	static readonly Color GhostB  = Rgb(110, 228, 214);
	static readonly Color Vapour  = Rgb(244, 242, 255);
	static readonly Color RivalBody = Rgb(54, 52, 82);
	static readonly Color RimSun = Rgb(255, 206, 168), RimSky = Rgb(168, 160, 212);
	static readonly Color Hollow  = Rgb( 26,  28,  42);
	static readonly Color SockRed = Rgb(226, 112, 80), SockWhite = Rgb(234, 224, 218);

	Look _look;

	/// <summary>
	/// Packs the 8-bit channels as 0xRRGGBB and drops alpha. For example, R8 1, G8 2, B8 3 gives
	/// 0x010203.
	/// </summary>
	static uint Key(Color c) => (uint)((c.R8 << 16) | (c.G8 << 8) | c.B8);

	protected override bool Load()
	{
		// Fails when the species has no Look or the move sheet has no art.
		if (!Looks.TryGetValue(Species, out var look) || Darts.Sheet is null) return false;
		_look = look;
		var darts = new List<Dart>();
		// Without holes, each launch gets a ghost dart that uses the full sprite and its centre.
		// _empty is then the whole sprite, so the host never appears with parts missing.
		if (look.Holes.Length == 0)
		{
			var all = Sprite.Bounds();
			var eye = EyeIn(null) ?? all.GetCenter();
			for (var i = 0; i < look.Launch.Length; i++)
				darts.Add(new Dart { Art = Sprite, Mid = all.GetCenter(), Eye = eye, Launch = look.Launch[i], Ghost = true, Index = i });
			_empty = Sprite;
		}
		else
		{
			var all = new HashSet<Vector2I>();
			for (var i = 0; i < look.Holes.Length; i++)
			{
				var set = FindDreepy(look.Holes[i]);
				// A hole that yields fewer than 12 pixels fails the whole load.
				if (set.Count < 12) return false;
				all.UnionWith(set);
				// Each dart's art keeps only its own pixels, and its launch time comes from the
				// matching Launch entry.
				darts.Add(new Dart { Art = Sprite.Where((_, p, _) => set.Contains(p)), Mid = Mid(set),
					Eye = EyeIn(set) ?? Mid(set), Launch = look.Launch[i], Index = i });
			}
			_empty = look.Holed ? Sprite.Painted((_, p, _) => all.Contains(p) ? Hollow : null) : Patched(all);
		}
		_darts = darts.ToArray();
		// Dock times are staggered .12 s apart and start later in Pinball looks.
		for (var i = 0; i < _darts.Length; i++)
			_darts[i].Dock = (look.Pinball ? 2.3f : 2.24f) + 0.12f * i;
		return true;
	}
	/// <summary>
	/// Grows a pixel set inside box only. Body-coloured pixels seed it. Eye-coloured pixels then
	/// join whenever they share an edge with the set, repeating until nothing changes. Finally, one
	/// ring each of fin and edge colours joins wherever a pixel touches the set within its 3 by 3
	/// neighbourhood. Each ring is collected before it is added, so it grows by one pixel rather
	/// than chaining outward.
	/// </summary>
	HashSet<Vector2I> FindDreepy(Rect2I box)
	{
		uint? At(Vector2I p) => box.HasPoint(p) && Sprite.ColorAt(0, p.X, p.Y) is { } c ? Key(c) : null;
		var inner = new HashSet<Vector2I>();
		for (var y = box.Position.Y; y < box.End.Y; y++)
			for (var x = box.Position.X; x < box.End.X; x++)
				if (At(new Vector2I(x, y)) is { } c0 && DreepyBody.Contains(c0)) inner.Add(new Vector2I(x, y));
		Vector2I[] four = [Vector2I.Left, Vector2I.Right, Vector2I.Up, Vector2I.Down];
		for (var grew = true; grew; )
		{
			grew = false;
			for (var y = box.Position.Y; y < box.End.Y; y++)
				for (var x = box.Position.X; x < box.End.X; x++)
					if (!inner.Contains(new Vector2I(x, y)) && At(new Vector2I(x, y)) is { } c
						&& DreepyEye.Contains(c) && four.Any(d => inner.Contains(new Vector2I(x, y) + d)))
					{
						inner.Add(new Vector2I(x, y)); grew = true;
					}
		}
		foreach (var palette in new HashSet<uint>[] { DreepyFin, DreepyEdge })
		{
			var edge = new List<Vector2I>();
			for (var y = box.Position.Y; y < box.End.Y; y++)
				for (var x = box.Position.X; x < box.End.X; x++)
					if (!inner.Contains(new Vector2I(x, y)) && At(new Vector2I(x, y)) is { } c
						&& palette.Contains(c)
						&& Enumerable.Range(-1, 3).SelectMany(dy => Enumerable.Range(-1, 3).Select(dx => new Vector2I(x + dx, y + dy)))
						   .Any(inner.Contains))
						edge.Add(new Vector2I(x, y));
			inner.UnionWith(edge);
		}
		return inner;
	}
	/// <summary>
	/// Collects eye-coloured pixels from set, or from the whole sprite when set is null, and splits
	/// them into 8-connected groups by flood fill. It returns the centre of the largest group, or
	/// null when there are no eye pixels; on a tie, the group found first is kept.
	/// </summary>
	Vector2? EyeIn(HashSet<Vector2I> set)
	{
		var whites = new HashSet<Vector2I>();
		for (var y = 0; y < Sprite.Size.Y; y++)
			for (var x = 0; x < Sprite.Size.X; x++)
			{
				var p = new Vector2I(x, y);
				if ((set is null || set.Contains(p)) && Sprite.ColorAt(0, x, y) is { } c && DreepyEye.Contains(Key(c))) whites.Add(p);
			}
		if (whites.Count == 0) return null;
		var parts = new List<Vector2I>();
		var stack = new Stack<Vector2I>();
		while (whites.Count > 0)
		{
			var seed = new Vector2I(); foreach (var p in whites) { seed = p; break; }
			whites.Remove(seed);
			var part = new List<Vector2I> { seed };
			stack.Push(seed);
			while (stack.Count > 0)
			{
				var p = stack.Pop();
				for (var dy = -1; dy <= 1; dy++) for (var dx = -1; dx <= 1; dx++)
					if (whites.Remove(p + new Vector2I(dx, dy))) { part.Add(p + new Vector2I(dx, dy)); stack.Push(p + new Vector2I(dx, dy)); }
			}
			if (part.Count > parts.Count) parts = part;
		}
		return Mid(parts);
	}
	// Fills the cut-out holes with the body colour found most often just below them; pixels not
	// enclosed by the body on both sides and from below are cleared instead.
	BattleSprite Patched(HashSet<Vector2I> gone)
	{
		// The pixels in gone are the removed pixels that need patching.
		var inside = new HashSet<Vector2I>();
		bool Solid(Vector2I q) => Sprite.Solid(0, q.X, q.Y) && !gone.Contains(q);
		var counts = new Dictionary<uint, int>();
		foreach (var p in gone)
		{
			Vector2I? below = null;
			for (var dy = 1; dy <= 4 && below is null; dy++)
				if (Solid(p + new Vector2I(0, dy))) below = p + new Vector2I(0, dy);
			var left = false;
			var right = false;
			for (var dx = 1; dx <= 8 && !left; dx++) left = Solid(p + new Vector2I(-dx, 0));
			for (var dx = 1; dx <= 8 && !right; dx++) right = Solid(p + new Vector2I(dx, 0));
			// A removed pixel is filled only when solid body lies below it within 4 pixels and on
			// both sides within 8. The colour below each filled pixel is tallied.
			if (below is { } b && left && right)
			{
				inside.Add(p);
				if (Sprite.ColorAt(0, b.X, b.Y) is { } c) counts[Key(c)] = counts.GetValueOrDefault(Key(c)) + 1;
			}
		}
		// Fallback fill colour used when nothing was tallied.
		uint fillKey = 0x566F89;
		var best = 0;
		foreach (var (key, n) in counts)
			if (n > best) { best = n; fillKey = key; }
		var fill = Color.Color8((byte)(fillKey >> 16), (byte)(fillKey >> 8 & 0xFF), (byte)(fillKey & 0xFF), 255);
		var edge = Rgb(16, 16, 16);
		return Sprite.Painted((_, p, _) =>
		{
			if (!gone.Contains(p)) return null;
			if (!inside.Contains(p)) return Colors.Transparent;
			var up = p + Vector2I.Up;
			// Filled pixels with open space above get the dark edge colour, which gives the patch
			// an outline along its top.
			return inside.Contains(up) || Solid(up) ? fill : edge;
		});
	}
	static Vector2 Mid(IEnumerable<Vector2I> points)
	{
		var sum = Vector2.Zero;
		var n = 0;
		foreach (var p in points) { sum += p; n++; }
		// Adds .5 to land on pixel centres. For example, (0,0) and (2,0) give (1.5, .5), and no
		// points give zero.
		return n == 0 ? Vector2.Zero : sum / n + new Vector2(.5f, .5f);
	}

	/// <summary>
	/// One launched piece of the host. Art is what gets drawn, Mid and Eye are in sprite pixels,
	/// and Launch and Dock are its times. Ghost marks a whole-sprite copy, Index selects path and
	/// timing variants, and DartAt caches the path in Keys.
	/// </summary>
	sealed class Dart
	{
		public BattleSprite Art;
		public Vector2 Mid, Eye;
		public float Launch, Dock;
		public bool Ghost;
		public int Index;
		public (float At, Vector2 Pos)[] Keys = [];
	}
}
