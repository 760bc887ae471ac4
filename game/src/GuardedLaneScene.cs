/*
 * Builds and paints a two-view cutaway from one clock `t`: a close view where the leader's barbs
 * rise and a rival runs into it and is thrown back, and a stage view where the leader and two
 * rivals run around an elliptical bend. `Bake` must run before any painting, because it fills the
 * five textures and the layout sizes that `PaintClose` and `PaintStage` draw from. The barb roots
 * come from `Barbs`, which scans the sprite outline once per frame and caches the result. Both
 * views then scale barb length and timing from the same `Look` record. The stage's paths come from
 * `Leader` and `RivalAt`, which place everyone on the bend through `Bend`. Fixed-seed random
 * generators keep every bake identical for a given size.
 */
using System;
using System.Collections.Generic;
using Godot;
using static Godot.Mathf;
using static TorsaTec.Game.SpeedFx;
using static TorsaTec.Game.SignatureArt;

namespace TorsaTec.Game;

// A lane scene for the Nidoran line guarding. Close up, the leader reads the rival
// (Detect), its barbs rise, and the guard shuts as the rival runs into it and is
// thrown off. On the stage the leader cuts to the inside of a walled bend through
// lavender rows and blocks the rival trying to pass there.
public sealed class GuardedLaneScene : CutawayScene
{
	// Stage clock. Senses: the Detect eye shows. Bristle: barbs rise. Shut: the rival
	// hits the guard. Tries: the leader moves to the inside line. Blocked: the rival
	// is thrown off on the stage.
	private const float Noses = 0.1f;
	/// <summary>
	/// Noses (0.1) also sets the downward shift of the barb center in Barbs and how early the
	/// Detect eye ends before Shut.
	/// </summary>
	private const float Senses = 0.32f;
	private const float Bristle = 0.44f;
	private const float Shut = 0.64f;
	private const float Tries = 1.42f;
	private const float Blocked = 1.56f;

	// The bend: an ellipse around (Cx, Cy), each lane widening it by (Wx, Wy).
	private const float Cx = 160f;
	/// <summary>
	/// Bend subtracts the sine term from Cy, so a larger angle moves a point up the screen.
	/// </summary>
	private const float Cy = 196f;
	private const float Rx = 170f;
	private const float Ry = 110f;
	private const float Wx = 52f;
	private const float Wy = 36f;

	private const int Fields = 24;
	private const int Pad = 84;
	private const float RidgeParallax = 0.45f;
	private const int Gleam = 1;
	private const int Burst = 3;

	// Colors
	private static readonly Color[] Haze = { Rgb(150, 196, 238), Rgb(186, 216, 242), Rgb(222, 234, 240) };
	private static readonly Color Ridge = Rgb(150, 160, 112);
	private static readonly Color RidgeLit = Rgb(180, 186, 130);
	private static readonly Color Cypress = Rgb(44, 72, 54);
	private static readonly Color Olive = Rgb(132, 152, 122);
	private static readonly Color OliveLit = Rgb(170, 186, 156);
	private static readonly Color Plaster = Rgb(228, 196, 148);
	private static readonly Color PlasterShade = Rgb(196, 160, 116);
	private static readonly Color Roof = Rgb(194, 98, 66);
	private static readonly Color Shutter = Rgb(90, 130, 140);
	private static readonly Color Lavender = Rgb(150, 112, 200);
	private static readonly Color LavenderDark = Rgb(108, 76, 160);
	private static readonly Color LavenderLit = Rgb(196, 168, 232);
	private static readonly Color Stems = Rgb(132, 146, 104);
	private static readonly Color Earth = Rgb(196, 166, 122);
	private static readonly Color Dust = Rgb(224, 200, 154);
	private static readonly Color DustLit = Rgb(242, 226, 188);
	private static readonly Color Rut = Rgb(196, 168, 122);
	private static readonly Color StoneC = Rgb(204, 188, 152);
	private static readonly Color StoneLit = Rgb(236, 224, 192);
	private static readonly Color StoneDark = Rgb(146, 128, 100);
	private static readonly Color Mortar = Rgb(104, 90, 72);
	private static readonly Color Hive = Rgb(240, 236, 222);
	private static readonly Color HiveRoof = Rgb(150, 150, 160);
	private static readonly Color Bee = Rgb(250, 210, 60);
	private static readonly Color RivalBody = Rgb(70, 60, 74);
	private static readonly Color RimSun = Rgb(255, 236, 190);
	private static readonly Color Spark = Rgb(255, 214, 90);
	private static readonly Color Venom = Rgb(206, 90, 220);
	private static readonly Color VenomLit = Rgb(250, 190, 255);
	private static readonly Color EyeShine = Rgb(255, 240, 200);

	// Sheets
	private static readonly MoveSheet DetectSheet = new("PRAS-Detect");
	private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");

	// Per species: close texel, Detect eye (as a fraction of the sprite bounds),
	// barb count, barb length and guard style.
	private sealed record Look(int Texel, Vector2 Eye, int Barbs, float Length, Way Way);

	/// <summary>
	/// Bulk gives a stomp sound, steadier and stronger shakes, a brighter flash, slower and bigger
	/// dust, and longer stage barbs.
	/// </summary>
	private enum Way { Bristle, Bulk }

	// Keyed by species.
	private static readonly Dictionary<string, Look> Looks = new()
	{
		["nidoran-f"] = new(11, new(0.30f, 0.30f), 7, 6f, Way.Bristle),
		["nidorina"] = new(9, new(0.30f, 0.55f), 8, 7f, Way.Bristle),
		["nidoqueen"] = new(6, new(0.47f, 0.17f), 9, 8f, Way.Bulk),
	};

	/// <summary>
	/// Set only by a successful Load, and read by nearly every other member.
	/// </summary>
	private Look _look;
	private ImageTexture _far;
	private ImageTexture _rows;
	private ImageTexture _near;
	private ImageTexture _ridge;
	private ImageTexture _bend;
	private Vector2I _closeCells;
	private Vector2I _origin;
	private int _stageWidth;
	private int _stageHeight;

	protected override bool Load()
	{
		// The scene refuses to load when the species has no entry or either move sheet failed to
		// load.
		if (!Looks.TryGetValue(Species, out var look) || DetectSheet.Sheet is null || StrikeSheet.Sheet is null) return false;
		_look = look;
		return true;
	}

	public override int CloseTexel => _look.Texel;

	public override Color NameEdge => Rgb(70, 30, 110);
	/// <summary>
	/// Builds a new array on each read; the guard sound at Shut picks stomp for Bulk and protect
	/// otherwise.
	/// </summary>
	public override CutawayCue[] Cues => new[]
	{
		CutawayCue.Sound(0.00f, "DUN_Tile_Step", 0.4f),
		CutawayCue.Sound(0.14f, "DUN_Mean_Look", 0.35f),
		CutawayCue.Sound(Senses, "DUN_Leer", 0.6f),
		CutawayCue.Sound(Bristle, "DUN_Harden", 0.7f),
		CutawayCue.Sound(Shut - 0.01f, _look.Way == Way.Bulk ? "DUN_Stomp" : "DUN_Protect", 0.8f),
		CutawayCue.Cry(Shut + 0.05f, 0.9f),
		CutawayCue.Sound(Shut + 0.04f, "DUN_Hit_Immune", 0.5f),
		CutawayCue.Sound(1.50f - 0.42f, "DUN_Tile_Step", 0.4f),
		CutawayCue.Sound(1.55f, "DUN_Poison_Trap", 0.55f),
		CutawayCue.Sound(Blocked + 0.02f, "DUN_Protect", 0.5f),
		CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.5f),
		CutawayCue.Sound(2.93f, "DUN_Speed_Up", 0.5f),
	};

	// Barb roots and directions, found once per sprite frame.
	private readonly Dictionary<int, (Vector2 Base, Vector2 Out, Color Shadow, Color Lit)[]> _barbs = new();

	/// <summary>
	/// Converts a length given for an 8-pixel texel into close-view pixels. For Texel 11, Close(56)
	/// = round(448/11) = 41; for Texel 6 it is 75.
	/// </summary>
	private int Close(float x) => RoundToInt(x * 8f / _look.Texel);
	private int CloseTile => Close(56);
	private float CloseSpeed => Close(90);

	/// <summary>
	/// Returns one root, outward direction and colour pair per barb, cached by the wrapped frame
	/// index. When no outline pixel falls in the arc, it caches and returns an empty array.
	/// </summary>
	private (Vector2 Base, Vector2 Out, Color Shadow, Color Lit)[] Barbs(int frame)
	{
		// Wraps the frame so that Step values past the end reuse the same cache entries.
		frame = PosMod(frame, Sprite.Count);
		if (_barbs.TryGetValue(frame, out var c)) return c;
		var bounds = Sprite.Bounds(frame);
		// Moves the center down by a tenth of the bounds height, which tilts the rays toward the
		// upper back.
		var center = bounds.GetCenter() + new Vector2(0f, bounds.Size.Y * Noses);
		// OUTERMOST silhouette pixels only, ranked by angle from the center.
		var near = new List<(float A, Vector2 P)>();
		for (int y = (int)bounds.Position.Y; y < (int)bounds.End.Y; y++)
		{
			for (int x = (int)bounds.Position.X; x < (int)bounds.End.X; x++)
			{
				if (!Sprite.Solid(frame, x, y)) continue;
				// Keeps a solid pixel only if the pixel above it or to its left is empty, so just
				// upper and left edge pixels remain.
				if (Sprite.Solid(frame, x, y - 1) && Sprite.Solid(frame, x - 1, y)) continue;
				var v = new Vector2(x, y) - center;
				float ang = Atan2(v.Y, v.X);
				// With y pointing down, this keeps only angles between almost straight left
				// (-0.97π) and just past straight up (-0.42π): the upper-left arc.
				if (ang > -Pi * 0.97f && ang < -Pi * 0.42f) near.Add((ang, new(x, y)));
			}
		}
		// Sorting by angle lets evenly spaced indexes spread the barbs along the arc.
		near.Sort((a, b) => a.A.CompareTo(b.A));
		// Thrust direction: radially out from the center.
		var slots = new List<(Vector2, Vector2, Color, Color)>();
		for (int i = 0; i < _look.Barbs && near.Count > 0; i++)
		{
			// Takes the middle of each of Barbs equal slices. With 7 barbs and 70 candidates, i =
			// 0 picks index 5 and i = 6 picks index 65.
			var (ang, p) = near[Mathf.Clamp((int)((i + 0.5f) / _look.Barbs * near.Count), 0, near.Count - 1)];
			var dir = Vector2.FromAngle(ang);
			// The shadow colour is sampled two pixels inward along the ray. If that pixel has no
			// colour, the sprite's most common colour is used.
			var buried = (p - dir * 2f).Floor();
			var shadow = Sprite.ColorAt(frame, (int)buried.X, (int)buried.Y) ?? Sprite.Commonest;
			var lit = Sprite.ColorAt(frame, (int)p.X, (int)p.Y) ?? shadow;
			// The lit edge is the edge pixel's own colour mixed with the shadow at 0.25.
			slots.Add((p, dir, shadow, Mix(lit, shadow, 0.25f)));
		}
		return _barbs[frame] = slots.ToArray();
	}

	/// <summary>
	/// Does nothing until rise is positive. Below a rise of 0.8 the barbs show no venom tip.
	/// </summary>
	private void DrawBarbs(PixelPen pen, int frame, Vector2 at, float rise, float length, float t)
	{
		if (rise <= 0f) return;
		var barbs = Barbs(frame);
		for (int i = 0; i < barbs.Length; i++)
		{
			var (p, dir, shadow, lit) = barbs[i];
			// Roots were found on the unmirrored frame, so x is mirrored to match the way the
			// leader is drawn.
			var start = at + new Vector2(Sprite.Size.X - 1 - p.X, p.Y);
			// The direction's x is negated for the same mirroring.
			var normal = new Vector2(-dir.X, dir.Y);
			// A few pixels of motion at the tips while it waits.
			float quiver = 1f + 0.15f * Sin(t * 30f + i);
			// Quiver swings between 0.85 and 1.15, and each barb's phase is offset by its index.
			var tip = start + normal * length * rise * quiver;
			// The half-width of the base is 30% of the length, but never under 1.5 pixels, so
			// short barbs still show.
			var side = new Vector2(-normal.Y, normal.X) * Math.Max(1.5f, length * 0.30f);
			pen.Polygon(new[] { (start + side).Floor(), (start - side).Floor(), tip.Floor() }, shadow);
			pen.Line((start - side).Floor(), tip.Floor(), lit, 1);
			// The lighter venom dot moves to a different barb, one in every four, at each step of
			// a 12-per-second clock.
			if ((Step(t, 12f) + i) % 4 == 0 && rise > 0.8f) pen.Dot(tip.Floor(), VenomLit, 1);
			else if (rise > 0.8f) pen.Dot(tip.Floor(), Venom, 1);
		}
	}

	/// <summary>
	/// Layout fields are set before either bake, since both read them; the stage gets 4 extra cells
	/// each way.
	/// </summary>
	public override void Bake(Vector2I cells)
	{
		_closeCells = CloseCells(cells);
		_origin = LayoutAt(cells);
		_stageWidth = cells.X + 4;
		_stageHeight = cells.Y + 4;
		BakeClose();
		BakeStage();
	}

	// Rows of the close view: ridge line, top of the track, leader's feet, top of the wall.
	private (int Ridge, int Track, int Foot, int Wall) CloseRows()
	{
		// For h = 100 this gives rows 30, 60, 77 and 84, from top to bottom.
		int h = _closeCells.Y + 2;
		return ((int)(h * 0.3f), (int)(h * 0.6f), (int)(h * 0.77f), (int)(h * 0.84f));
	}

	private static void Farmhouse(SignatureArt.Bake b, int x, int foot, int size)
	{
		int w = size * 3;
		int h = size * 2;
		for (int y = foot - h; y < foot; y++)
			for (int i = 0; i < w; i++)
				b.Put(x + i, y, i > w * 2 / 3 ? PlasterShade : Plaster);
		// The roof overhangs the walls by 2 pixels on each side and peaks size pixels above the
		// wall top.
		b.Polygon(new[] { new Vector2(x - 2, foot - h), new Vector2(x + w / 2f, foot - h - size), new Vector2(x + w + 2, foot - h) }, Roof);
		// Three shutters sit size pixels apart, each at least 2 pixels tall. The right third of
		// the wall is shaded.
		for (int k = 0; k < 3; k++)
			for (int y = foot - h + 2; y < foot - h + 2 + Math.Max(2, size / 2); y++)
				b.Put(x + 2 + k * size, y, Shutter);
	}

	private static void Trees(SignatureArt.Bake b, int foot, int tall, int seed)
	{
		// A fixed seed makes the same trees on every bake for the same width.
		var rng = new System.Random(seed);
		int x = rng.Next(20);
		while (x < b.Width)
		{
			// About one tree in three is a cypress; the rest are olives.
			if (rng.Next(3) == 0)
			{
				// A cypress is between half and the full `tall` height, and at least 2 pixels wide
				// on each side.
				int h = tall / 2 + rng.Next(tall / 2 + 1);
				float half = Math.Max(2f, h / 6f);
				b.Polygon(new[]
				{
					new Vector2(x, foot - h), new Vector2(x + half, foot - h * 0.4f),
					new Vector2(x + 1, foot), new Vector2(x - 1, foot), new Vector2(x - half, foot - h * 0.4f),
				}, Cypress);
			}
			else
			{
				// An olive is two ovals, and the lit one covers only the upper-left quarter.
				int r = Math.Max(2, tall / 5 + rng.Next(Math.Max(1, tall / 5)));
				b.Oval(x - r, foot - r * 2, x + r, foot, Olive);
				b.Oval(x - r, foot - r * 2, x, foot - r, OliveLit);
			}
			// Trees are spaced 10 to 39 pixels apart.
			x += 10 + rng.Next(30);
		}
	}

	private void BakeClose()
	{
		int w = _closeCells.X + 2;
		int h = _closeCells.Y + 2;
		var (ridge, track, _, wall) = CloseRows();
		int tile = CloseTile;
		// The hill line rises and falls by 40% of Close(6) above the ridge row.
		int Hill(int x) => ridge - (int)(Close(6f) * (0.6f + 0.4f * Sin(x * 0.05f)));

		// The far layer ends at the track row; the rows and near layers cover the rest.
		var far = new SignatureArt.Bake(w, track);
		far.Gradient(0, ridge + 4, Haze);
		for (int x = 0; x < w; x++)
			for (int y = Hill(x); y < track; y++)
				far.Put(x, y, y == Hill(x) ? RidgeLit : Ridge);
		Farmhouse(far, (int)(w * 0.62f), ridge - Close(2f), Math.Max(3, Close(4f)));
		Trees(far, ridge, Close(18f), 3);
		_far = far.Texture();

		// Lavender rows, each band taller toward the viewer.
		var rows = new SignatureArt.Bake(w + tile, track - ridge);
		for (int band = 0; band < 6; band++)
		{
			float from = band / 6f;
			float to = (band + 1) / 6f;
			// Band edges grow with the square of their index. With 30 rows the edges are 0, 0, 3,
			// 7, 13, 20 and 30, so the first band is empty and the last is ten rows tall.
			int top = (int)((track - ridge) * from * from);
			int bottom = (int)((track - ridge) * to * to);
			for (int y = top; y < bottom; y++)
			{
				for (int x = 0; x < rows.Width; x++)
				{
					float f = (float)(y - top) / Math.Max(1, bottom - top);
					bool stems = f > 0.75f;
					// Hashing on x % tile makes the pattern repeat every tile, so the wrapped
					// scroll has no seam.
					bool lit = !stems && (y == top || f < 0.2f) && Hash(x % tile, y) < 0.5f;
					rows.Put(x, y, stems ? (f > 0.9f ? Earth : Stems) : lit ? LavenderLit : f < 0.5f ? Lavender : LavenderDark);
				}
			}
		}
		_rows = rows.Texture();

		// The near texture starts at the track row; its first row is y = 0.
		var near = new SignatureArt.Bake(w + tile, h - track);
		for (int y = 0; y < wall - track; y++)
		{
			for (int x = 0; x < near.Width; x++)
			{
				int u = x % tile;
				// Rut lines run at Close(3) and Close(7) and break up where the hash passes 0.7.
				// The threshold for lit dust is the CloseFrom value.
				near.Put(x, y, y == 0 ? Rut
					: (y == Close(3f) || y == Close(7f)) && Hash(u / 2, y) < 0.7f ? Rut
					: Hash(u, y * 3) < CloseFrom ? DustLit : Dust);
			}
		}
		// The wall fills from the wall row down to the bottom, using tile as its period so it
		// scrolls with the dust.
		Wall(near, wall - track, h - track, Close(10f), Close(5f), tile, 4);
		_near = near.Texture();
	}

	// Dry-stone courses, tiled every `period` pixels.
	private static void Wall(SignatureArt.Bake b, int top, int bottom, int len, int high, int period, int seed)
	{
		// Mortar is laid first, and the stones are drawn over it so the gaps show.
		var rng = new System.Random(seed);
		for (int y = top; y < bottom; y++)
			for (int x = 0; x < b.Width; x++)
				b.Put(x, y, Mortar);
		int course = 0;
		for (int y = top; y < bottom; y += high, course++)
		{
			// Odd courses start half a stone to the left, which staggers the joints.
			int x = -(course % 2) * len / 2;
			while (x < period)
			{
				// Stone widths run from len down to about three quarters of len. The step is
				// clamped so no stone goes past the period.
				int w = len - rng.Next(Math.Max(1, len / 4));
				int step = Math.Min(len + rng.Next(Math.Max(1, len / 3)), period - x);
				// The last stone in a period is trimmed to end before the period, so copies of it
				// do not overlap.
				if (x + step >= period - len / 3) w = Math.Min(w, period - x - 1);
				// Each stone is copied every period across the whole width, so any one period can
				// be scrolled as a tile.
				for (int sx = x; sx < b.Width; sx += period)
				{
					int right = sx + w - 1;
					int low = y + high - 1;
					b.Oval(sx, y, right, low, StoneDark);
					b.Oval(sx, y, right - 1, low - 1, StoneC);
					// The highlight is on the first row of the top course and on the second row of
					// the others.
					for (int i = sx + 1; i < right - 1; i++) b.Put(i, y + (y == top ? 0 : 1), StoneLit);
				}
				// Advancing at least 2 pixels ensures the loop ends even when the step is very
				// small.
				x += Math.Max(2, step);
			}
		}
	}

	/// <summary>
	/// Lane 0 is the inner edge of the track and lane 1 its outer edge; θ = π/2 at lane 0 is (160,
	/// 86).
	/// </summary>
	private static Vector2 Bend(float th, float lane) =>
		new(Cx + (Rx + Wx * lane) * Cos(th), Cy - (Ry + Wy * lane) * Sin(th));

	// Inverse of Bend: angle and lane of a stage point.
	private static (float Th, float Lane) Where(float lx, float ly)
	{
		// Dividing by the inner radii turns the inner edge into a unit circle, so r = 1 there.
		var v = new Vector2((lx - Cx) / Rx, (Cy - ly) / Ry);
		float th = Atan2(v.Y, v.X);
		float r = v.Length();
		// edge is the normalised radius of the lane-1 ellipse at this angle. At (Cx + Rx + Wx,
		// Cy), r = edge ≈ 1.306, which gives lane 1.
		float edge = new Vector2((Rx + Wx) * Cos(th) / Rx, (Ry + Wy) * Sin(th) / Ry).Length();
		// The denominator has a floor so it can never be zero. Points inside the inner edge give
		// negative lanes.
		return (th, (r - 1f) / Math.Max(0.01f, edge - 1f));
	}

	private void BakeStage()
	{
		var o = _origin;
		// The stage texture has Pad spare pixels on each side, so PaintStage can pan up to Pad
		// without showing an edge.
		int SY(float ly) => (int)(o.Y + ly);
		int SX(float lx) => (int)(Pad + o.X + lx);
		int w = _stageWidth + Pad * 2;
		int h = _stageHeight;

		// The ridge is Pad wider than the stage, which covers its reduced-parallax panning.
		var ridge = new SignatureArt.Bake(_stageWidth + Pad, SY(24f) + 2);
		ridge.Gradient(0, SY(14f), Haze);
		for (int x = 0; x < ridge.Width; x++)
		{
			// The ridge line moves between SY(8) and SY(14).
			int top = SY(14f - 6f * (0.5f + 0.5f * Sin(x * 0.03f + 1f)));
			for (int y = top; y < ridge.Height; y++) ridge.Put(x, y, y == top ? RidgeLit : Ridge);
		}
		Farmhouse(ridge, 42 + o.X + 200, SY(22f), 4);
		Trees(ridge, SY(24f), 14, 21);
		_ridge = ridge.Texture();

		var bend = new SignatureArt.Bake(w, h);
		for (int y = SY(24f); y < h; y++)
		{
			for (int x = 0; x < w; x++)
			{
				// Each pixel is turned back into an angle and lane to decide whether it is track
				// or field.
				var (th, lane) = Where(x - Pad - o.X, y - o.Y);
				Color col;
				if (lane >= 0f && lane < 1f)
				{
					float rut = lane * 9f;
					// Ruts fall where lane × 9 is within 0.12 of 1, 4 or 7, that is lanes near
					// 0.11, 0.44 and 0.78. The hash gaps about a fifth of them.
					col = Abs(rut - Round(rut)) < 0.12f && (int)Round(rut) % 3 == 1 && Hash((int)(th * 200f), (int)rut) < 0.8f ? Rut
						: Hash(x, y * 3) < 0.05f ? DustLit
						: lane < 0.12f && Hash(x * 3, y) < 0.3f ? Rut
						: Dust;
				}
				else
				{
					// Field rows repeat 3.2 times per lane width outside the bend and 3.6 times
					// inside it.
					float rows = lane >= 1f ? (lane - 1f) * 3.2f : -lane * 3.6f;
					float f = rows - Floor(rows);
					bool stems = f > 0.68f;
					bool lit = !stems && f < 0.18f && Hash(x, y) < 0.55f;
					col = stems ? (f > 0.86f ? Earth : Stems) : lit ? LavenderLit : f < 0.42f ? Lavender : LavenderDark;
				}
				bend.Put(x, y, col);
			}
		}

		// The wall along the inside of the bend.
		for (float th = -0.2f; th < Pi + 0.2f; th += 0.004f)
		{
			// The wall follows lane 0, one pixel lower, from slightly before θ = 0 to slightly
			// past π. The 0.004 step is fine enough to leave no gaps.
			var p = Bend(th, 0f) + new Vector2(0f, 1f);
			int x = SX(p.X);
			int y = SY(p.Y);
			// Each 0.045-rad block is one stone, and about a fifth of the blocks are dark.
			var stone = Hash((int)(th / 0.045f), 3) < 0.2f ? StoneDark : StoneC;
			// A vertical joint is drawn at the start of each block, with a second one at
			// mid-height half a block later.
			bool joint = PosMod(th, 0.045f) < 0.006f;
			for (int k = 0; k < 6; k++)
			{
				Color col;
				if (joint && k > 0) col = Mortar;
				else if (k == 5) col = StoneDark;
				else if (k == 0) col = StoneLit;
				else col = k == 3 && PosMod(th + 0.022f, 0.045f) < 0.006f ? Mortar : stone;
				bend.Put(x, y + k, col);
			}
			// Below the six stone rows come a mortar row and three rows of shadow on the field.
			bend.Put(x, y + 6, Mortar);
			for (int k = 7; k < 10; k++) bend.Put(x, y + k, Mix(LavenderDark, Mortar, 0.5f));
		}

		// Beehives.
		foreach (var (hx, hy) in new[] { (64f, 118f), (82f, 124f), (52f, 130f), (72f, 136f) })
		{
			// Each hive is an 8×6 box with its right two columns shaded, a two-row roof above, and
			// a dark door pixel.
			int x = SX(hx);
			int y = SY(hy);
			for (int k = 0; k < 6; k++)
				for (int i = 0; i < 8; i++)
					bend.Put(x + i, y + k, i > 5 ? PlasterShade : Hive);
			for (int i = -1; i < 9; i++)
			{
				bend.Put(x + i, y - 1, HiveRoof);
				bend.Put(x + i, y - 2, i == -1 || i == 8 ? HiveRoof : StoneLit);
			}
			bend.Put(x + 3, y + 5, Mortar);
		}

		// An olive tree inside the bend.
		int tx = SX(112f);
		int ty = SY(128f);
		// The olive's trunk rises 16 pixels, and its crown is an oval above with a lit upper-left
		// part.
		bend.Line(new[] { new Vector2(tx, ty), new Vector2(tx - 2, ty - 10), new Vector2(tx + 1, ty - 16) }, Mortar);
		bend.Oval(tx - 14, ty - 30, tx + 12, ty - 12, Olive);
		bend.Oval(tx - 12, ty - 30, tx + 2, ty - 20, OliveLit);
		_bend = bend.Texture();
	}

	// The rival: a dark four-legged silhouette with a sunlit rim, reeling back when hit.
	private static void Rival(PixelPen pen, Vector2 mid, float s, int step, float reel, bool dizzy, float t)
	{
		// The body is drawn first one pixel higher in the rim colour and then in the body colour,
		// so only a 1-pixel sunlit top edge shows.
		foreach (var (offset, col) in new[] { (new Vector2(0f, -1f), RimSun), (Vector2.Zero, RivalBody) })
		{
			var m = mid + offset;
			Vector2 P(float x, float y) => (m + new Vector2(x, y) * s).Floor();
			// reel moves the head back by 4 and up by 3 units of s.
			var head = P(-12f + reel * 4f, -6f - reel * 3f);
			pen.Oval(m, new Vector2(11f, 6f) * s, col);
			pen.Disc(head, 5f * s, col);
			pen.Polygon(new[] { head + new Vector2(-3f, -3f) * s, head + new Vector2(-6f, -12f) * s, head + new Vector2(0f, -4f) * s }, col);
			pen.Polygon(new[] { head + new Vector2(2f, -3f) * s, head + new Vector2(5f, -9f) * s, head + new Vector2(5f, -2f) * s }, col);
			// The tail tip moves by 2 between the two step phases.
			pen.Line(P(10f, -2f), P(16f, -5 + step * 2), col, Math.Max(1, (int)(2f * s)));
			foreach (var (lx, phase) in new[] { (-7f, 0), (-4f, 1), (5f, 1), (8f, 0) })
			{
				// The legs pair off diagonally, and step swaps which pair reaches forward.
				bool fore = (phase + step) % 2 == 0;
				pen.Line(P(lx, 3f), P(lx + (fore ? -4 : 3), 11f), col, Math.Max(1, (int)(2.5f * s)));
			}
		}
		// The eye follows the head's reel offset.
		var eye = (mid + new Vector2(-14f + reel * 4f, -7f - reel * 3f) * s).Floor();
		if (!dizzy)
		{
			pen.Dot(eye, EyeShine, Math.Max(1, (int)s));
			return;
		}
		// When dizzy, four dots circle the eye instead of showing one shine.
		for (int n = 0; n < 4; n++)
			pen.Dot((eye + Vector2.FromAngle(t * 24f + n * Pi / 2f) * 1.6f * s).Floor(), EyeShine, 1);
	}

	public override Vector2I CloseView(float t)
	{
		var span = t - Shut;
		// Shakes only during the 0.12 after Shut; the rest value is (1, 1).
		if (span < 0f || span >= 0.12f) return new(1, 1);
		// Bulk shakes on every 30-per-second step; the other style shakes on every third step.
		var shake = Jolt(_look.Way == Way.Bulk || Step(t, 30f) % 3 == 0 ? 1 : 0);
		return new(1 + (Step(t, 30f) % 2 == 0 ? shake : -shake), 1 + (Step(t, 30f) % 2 == 0 ? shake : 0));
	}

	public override void PaintClose(CanvasItem c, float t)
	{
		int w = _closeCells.X + 2;
		int h = _closeCells.Y + 2;
		var (ridge, track, foot, wall) = CloseRows();
		var pen = Pen(c);
		c.DrawTexture(_far, Vector2.Zero);
		// Ground scroll distance in close pixels; the rows layer moves at 0.35 of it for parallax.
		float run = t * CloseSpeed;
		// The source x counts down from one tile. With tile 41 and run 50, x = 41 − 9 = 32, and
		// the extra tile of width keeps the region inside the texture.
		void Ground(int from, int to) =>
			c.DrawTextureRectRegion(_near, new Rect2(0f, from, w, to - from),
				new Rect2(CloseTile - PosMod(Round(run), CloseTile), from - track, w, to - from), null, false, true);
		c.DrawTextureRectRegion(_rows, new Rect2(0f, ridge, w, track - ridge),
			new Rect2(CloseTile - PosMod(Round(run * 0.35f), CloseTile), 0f, w, track - ridge), null, false, true);
		Ground(track, h);

		// Speed lines.
		for (int i = 0; i < 4; i++)
		{
			int y = foot - Close(10f) - i * Close(5f);
			// The lines wrap over w + 40 with a −20 offset, so they enter and leave off screen.
			float x = PosMod(i * 37 + t * 20f, w + 40) - 20f;
			var a = new Vector2(x, y + Round(Sin(t * 9f + i)));
			var b = new Vector2(x + Close(16f), y + Round(Sin(t * 9f + i + 2f)));
			pen.Line(a, b, new Color(Colors.White, 0.3f), 1);
		}

		int frame = Step(t, 14f);
		var bounds = Sprite.Bounds(frame);
		// The leader steps forward Close(3) and down Close(4) over 0.1 after the guard shuts.
		float settle = EaseOut((t - Shut) / 0.1f);
		float cx = w * 0.42f + Close(3f) * settle;
		int bob = (int)Round(Abs(Sin(t * 16f)) * Close(1f));
		// The x is mirrored so that the bounds center lands on cx. The feet rest on the foot row,
		// less the bob.
		var at = new Vector2(Floor(cx - (Sprite.Size.X - 1 - bounds.GetCenter().X)), foot + Round(Close(4f) * settle) - bounds.End.Y - bob);
		// With mirroring, the source bounds' left edge becomes the rightmost screen column, the
		// side the rival comes from.
		float nose = at.X + Sprite.Size.X - 1f - bounds.Position.X;
		// s scales the rival and its effects at 2% of the sprite height, but never below 1.
		float s = Math.Max(1f, bounds.Size.Y * 0.02f);
		float approach = Clamp((t - Noses) / (Shut - Noses), 0f, 1f);
		float hit = t - Shut;
		float stop = cx + bounds.Size.X * 0.12f;
		// Before the hit, the rival eases in from w + 20s to stop. After it, the rival flies
		// right: at hit 0.1 it is 9 + 2s pixels past stop.
		float rx = hit < 0f
			? w + 20f * s - (w + 20f * s - stop) * EaseOut(approach)
			: stop + hit * hit * 900f + hit * 60f * s / 3f;
		// reel rises and falls once, as a half sine over 0.4.
		float reel = hit > 0f && hit < 0.4f ? Sin(hit / 0.4f * Pi) : 0f;
		// The rival's feet sit 4s above the wall row, and it lifts by 2s at the height of the
		// reel.
		var rival = new Vector2(rx + 12f * s, wall - 4f * s + reel * s * 2f).Floor();

		// Once thrown off, the rival passes behind the leader.
		if (hit >= 0f)
		{
			// The rival looks dizzy from 0.05 after the hit. Redrawing the ground from the wall
			// row down hides its legs behind the wall.
			Rival(pen, rival, s, Step(t, 12f) % 2, reel, hit > 0.05f, t);
			Ground(wall, h);
		}
		// Six dust puffs spread, rise and fade out over 0.4 from the hit.
		if (hit >= 0f && hit < 0.4f)
		{
			for (int k = 0; k < 6; k++)
			{
				float u = hit / 0.4f;
				var puff = new Vector2(nose - Close(6f) + k * Close(4f) * (0.5f + u), wall - Close(2f) - u * Close(8f) * (0.5f + 0.15f * k));
				pen.Disc(puff.Floor(), Close(2f) + u * Close(4f), new Color(DustLit, 0.8f * (1f - u)));
			}
		}
		// The leader is drawn after the thrown-off rival and before the approaching one, which
		// swaps their depth at Shut.
		Sprite.Draw(c, frame, at, Colors.White, false, 0, int.MaxValue, true);
		float rise = EaseOut((t - Bristle) / 0.12f);
		DrawBarbs(pen, frame, at, rise, Close(_look.Length), t);
		// While approaching, the rival and the wall over its legs are drawn in front of the
		// leader.
		if (hit < 0f)
		{
			Rival(pen, rival, s, Step(t, 12f) % 2, 0f, false, t);
			Ground(wall, h);
		}

		// Venom dripping from every other barb tip.
		if (rise > 0.5f)
		{
			// Odd-numbered barbs drip, each with its own phase. The drop falls with the square of
			// its 0–1 cycle and is taller after 0.3.
			var barbs = Barbs(frame);
			for (int k = 1; k < barbs.Length; k += 2)
			{
				var (p, dir, _, _) = barbs[k];
				var tip = at + new Vector2(Sprite.Size.X - 1 - p.X, p.Y) + new Vector2(-dir.X, dir.Y) * Close(_look.Length);
				float drip = PosMod(t * 2.2f + k * 0.37f, 1f);
				pen.Box(new Rect2((tip + new Vector2(0f, drip * drip * Close(14f))).Floor(), new Vector2(1f, drip < 0.3f ? 1 : 2)), drip < 0.3f ? VenomLit : Venom);
			}
		}

		// The eye shows from 0.32 to 0.54: fully for 0.14, then fading over 0.08, reaching zero
		// exactly at Shut − Noses.
		if (t >= Senses && t < Shut - Noses)
		{
			// The eye's fraction is measured from the left edge of the mirrored bounds.
			var eye = at + new Vector2(Sprite.Size.X - 1 - bounds.End.X + bounds.Size.X * _look.Eye.X, bounds.Position.Y + bounds.Size.Y * _look.Eye.Y);
			float fade = t < Senses + 0.14f ? 1f : 1f - (t - Senses - 0.14f) / 0.08f;
			DetectSheet.Draw(c, 1, eye.Floor(), 48, false, 0, 96, new Color(Colors.White, fade));
		}
		// The impact star lasts 0.12 and shrinks after the first 0.06.
		if (hit >= 0f && hit < 0.12f)
			pen.Star(new Vector2(stop + 2f * s, rival.Y - 8f * s).Floor(), Close(hit < 0.06f ? 7 : 5), Close(3f), 8, hit * 10f, Colors.White, Spark);
		// Three sparkles circle above the rival's head between 0.05 and 0.6 after the hit.
		for (int k = 0; k < 3 && hit > 0.05f && hit < 0.6f; k++)
			pen.Sparkle((rival + new Vector2(-12f * s, -16f * s) + Vector2.FromAngle(t * 9f + k * Tau / 3f) * new Vector2(7f, 3f) * s).Floor(), Math.Max(1, (int)s), EyeShine, null, null);
	}

	// The leader's angle on the bend and its lane; it moves to the inside at Tries.
	private static (float Th, float Lane) Leader(float t)
	{
		// The angle starts at 0.74, moves 0.84 rad per unit time from StageFrom, and speeds up
		// quadratically after ExitFrom.
		float th = 0.74f + 0.84f * (t - StageFrom) + 2.5f * Pow(Math.Max(0f, t - ExitFrom), 2f);
		// From lane 0.1 the leader eases to lane 0.02, hugging the wall, over 0.12 after Tries.
		float lane = t < Tries ? 0.1f : 0.1f - 0.08f * EaseOut((t - Tries) / 0.12f);
		return (th, lane);
	}

	private static (float Th, float Lane) RivalAt(int i, float t)
	{
		// Rivals measure from the leader's angle frozen at ExitFrom, so they fall behind as the
		// leader speeds away.
		float lead = Leader(Math.Min(t, ExitFrom)).Th;
		// The second rival keeps to lane 0.82, 0.36 rad behind, and drops back 0.06 per unit time
		// after t = 2.
		if (i == 1) return (lead - 0.36f - 0.06f * Math.Max(0f, t - 2f), 0.82f);
		float since = t - Blocked;
		// Before Blocked, the first rival closes from 0.13 to 0.10 behind over the 0.14 after
		// Tries, ending exactly at Blocked. After Blocked the gap grows from 0.1.
		float gap = since < 0f ? 0.13f - 0.03f * EaseOut((t - Tries) / 0.14f) : 0.1f + 0.2f * since + 0.1f * since * since;
		// Its lane eases from 0.3 to 0.08, just outside the leader's 0.02. After the block it is
		// pushed out to 0.68 over 0.7.
		float lane = since < 0f ? 0.3f - 0.22f * EaseOut((t - Tries) / 0.14f) : 0.08f + 0.6f * EaseBoth(since / 0.7f);
		return (lead - gap, lane);
	}

	/// <summary>
	/// The camera follows 0.55 of the leader's horizontal offset on the inner edge, held within
	/// ±Pad and frozen after t = 3.1.
	/// </summary>
	private static float Pan(float t) =>
		Round(Clamp((Bend(Leader(Math.Min(t, 3.1000001f)).Th, 0f).X - Cx) * 0.55f, -Pad, Pad));

	private Vector2 Place(int frame, Vector2 feet)
	{
		var bounds = Sprite.Bounds(frame);
		// The sprite is centered on the feet with mirroring, like the close view, and its bounds
		// bottom sits on the feet row.
		return new(Floor(feet.X - (Sprite.Size.X - 1 - bounds.GetCenter().X)), feet.Y - bounds.End.Y);
	}

	public override Vector2I StageView(float t)
	{
		float since = t - Blocked;
		// Shakes only in the 0.14 after Blocked, and only sideways; Bulk shakes twice as far.
		if (since < 0f || since >= 0.14f) return Vector2I.Zero;
		int jolt = Jolt(_look.Way == Way.Bulk ? 2 : 1);
		return new(Step(t, 24f) % 2 == 0 ? jolt : -jolt, 0);
	}

	// Only the name moves: it slides in, then out on exit.
	public override Vector2 CardShift(float t, Vector2 screen)
	{
		float kick = t - CardFrom;
		// The card slides in over 0.14 after CardFrom, starting 50 pixels past the left screen
		// edge, and slides off by one screen width after ExitFrom.
		return new(Snap(-(screen.X + 50f) * (1f - EaseIn(Clamp(kick / 0.14f, 0f, 1f))) - screen.X * EaseIn((t - ExitFrom) / 0.2f)), 0f);
	}

	public override void PaintStage(CanvasItem c, float t)
	{
		var o = _origin;
		float pan = Pan(t);
		Vector2 SX(Vector2 l) => new Vector2(o.X + l.X - pan, o.Y + l.Y).Floor();
		var pen = Pen(c);
		// The ridge moves at 0.45 of the pan and starts Pad/2 to the left, which its extra width
		// covers.
		c.DrawTexture(_ridge, new(-Pad / 2f - Round(pan * RidgeParallax), 0f));
		// The bend starts Pad to the left, so a pan within ±Pad stays on the texture.
		c.DrawTexture(_bend, new(-Pad - pan, 0f));
		// Bees over the hives.
		for (int i = 0; i < 8; i++)
		{
			// Bees wander within 26 × 12 of (70, 118), over the hives.
			var at = SX(new(70f + 26f * Sin(t * (2f + i * 0.3f) + i), 118f + 12f * Sin(t * (3f + i * 0.2f) + i * 2)));
			pen.Dot(at, Step(t * 2f + i, 12f) % 2 == 0 ? Bee : Mortar, 1);
		}
		// Painter's order: by ground Y on the bend, farther first.
		var order = new List<(float Z, int I)> { (Bend(Leader(t).Th, Leader(t).Lane).Y, -1) };
		// The leader uses index −1 so the loop below can tell it apart from the rivals.
		for (int i = 0; i < 2; i++) order.Add((Bend(RivalAt(i, t).Th, RivalAt(i, t).Lane).Y, i));
		// A smaller ground y is farther up the bend, so it is drawn first.
		order.Sort((a, b) => a.Z.CompareTo(b.Z));
		foreach (var (_, i) in order)
		{
			if (i < 0) { DrawLeader(c, pen, t, SX); continue; }
			var (th, lane) = RivalAt(i, t);
			var screen = SX(Bend(th, lane));
			float tt = t - Blocked;
			// Only the first rival heaves, sweeps dust and goes dizzy when blocked.
			float heave = i == 0 && tt > 0f && tt < 0.35f ? Sin(tt / 0.35f * Pi) : 0f;
			// Rivals scale with the leader's frame-0 height relative to 48, held between 1 and
			// 1.4.
			float s = Clamp(Sprite.Bounds(0).Size.Y / 48f, 1f, 1.4f);
			Rival(pen, (screen + new Vector2(0f, -11f * s)).Floor(), s, Step(t + i * 0.1f, 11f) % 2, heave, i == 0 && tt > 0.04f, t);
			if (i == 0 && tt >= 0f && tt < 0.35f) for (int k = 0; k < 4; k++)
			{
				float u = tt / 0.35f;
				pen.Disc((screen + new Vector2(-6 + k * 5, -2f - u * 8f)).Floor(), 2f + u * 4f, new Color(DustLit, 0.85f * (1f - u)));
			}
		}
	}

	// The leader, drawn at a chosen depth coordinate — the caller picks the painter's
	// order, so the leader crosses between the rivals by z rather than a fixed draw order.
	private void DrawLeader(CanvasItem c, PixelPen pen, float t, System.Func<Vector2, Vector2> S)
	{
		var (th, lane) = Leader(t);
		var foot = S(Bend(th, lane));
		int frame = Step(t, 16f);
		var at = Place(frame, foot) - new Vector2(0f, Round(Abs(Sin(t * 16f))));
		// On exit, three ghost copies trail behind at 0.05-rad steps, and the farthest is the
		// faintest, at 1/9 alpha.
		if (EaseIn((t - ExitFrom) / 0.3f) > 0f) for (int k = 3; k >= 1; k--)
			Sprite.Draw(c, frame,
				at + Bend(th - k * 0.05f, lane) - Bend(th, lane),
				new Color(Venom, (4 - k) / 9f), true, 0, int.MaxValue, true);
		for (int i = 0; i < 4; i++)
		{
			// Four puffs cycle behind the feet with staggered ages, rising and fading; Bulk puffs
			// cycle slower and grow larger.
			float age = PosMod(t * (_look.Way == Way.Bulk ? 3.5f : 5f) + i * 0.25f, 1f);
			var o = S(Bend(th - 0.02f - age * 0.08f, lane)) + new Vector2(0f, -1f - age * 5f);
			pen.Disc(o, 1f + age * (_look.Way == Way.Bulk ? 4f : 2.5f),
				new Color(DustLit, 0.7f * (1f - age)));
		}
		Sprite.Draw(c, frame, at, Colors.White, false, 0, int.MaxValue, true);
		// The barbs stay fully raised on the stage, and they reach 1.4 times as far for 0.3 after
		// Blocked.
		float reach = t >= Blocked && t < Blocked + 0.3f ? 1.4f : 1f;
		DrawBarbs(pen, frame, at, 1f, (_look.Way == Way.Bulk ? 3f : 2.5f) * reach, t);
		var tt = t - Blocked;
		// The strike frames alternate between 3 and 4 for 0.12, placed just behind and outside the
		// leader.
		if (tt >= 0f && tt < 0.12f)
			StrikeSheet.Draw(c, 3 + Step(tt, 20f) % 2, S(Bend(th - 0.06f, lane + 0.05f)) + new Vector2(0f, -12f), 48, false, 0, 96, null);
		if (tt >= 0f && tt < 0.4f)
		{
			// Eight sparkles spread on a ring flattened to 0.6 high, fading out over 0.4.
			var mid = foot + new Vector2(0f, -Sprite.Bounds(frame).Size.Y / 2f);
			for (int r = 0; r < 8; r++)
				pen.Sparkle((mid + Vector2.FromAngle(r * Tau / 8f + tt * 3f) * (14f + tt * 40f) * new Vector2(1f, 0.6f)).Floor(), 2,
					VenomLit, Colors.White, new Color(Venom, 1f - tt / 0.4f));
		}
	}

	public override float Flash(float t)
	{
		// A single brightness flash lasts 0.04 from Shut and is stronger for Bulk.
		if (t < Shut || t >= Shut + 0.04f) return 0f;
		return Bright(_look.Way == Way.Bulk ? 0.3f : 0.2f);
	}
}
