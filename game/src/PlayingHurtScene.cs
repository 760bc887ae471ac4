/*
 * Plays a two-part cutaway of a fox-like runner from a species sprite: a close-up of it shaking
 * off a nose plaster and catching fire, then a side-on stage where it leaps over a running pack.
 * Load must run before anything else. It reads the sprite once into a flame colour ramp and, for
 * each frame, an eye point, the cells and colours for a shut eye, and tail boxes. Bake then builds
 * parallax textures for the current cell size, and both paint methods rebuild every frame from the
 * time t alone. Cues, CardShift, StageView and Flash give the host the sounds, card motion, shake
 * and flashes on the same timeline.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>A cutaway of a fire fox running through an injury. In close-up it shakes, peels its plaster off, catches fire and leaps. On the stage it passes the pack with a flaming jump. Backdrops are baked once per size, and the body's eye, lid and tail spots are read from the species sprite.</summary>
public sealed class PlayingHurtScene : CutawayScene
{
	/// <summary>
	/// Per-species tuning. Texel sets the close-up scale (8 / Texel), Fps the frame rate, EyeBox
	/// the lid area relative to the eye point, and Plaster the patch offset from the eye. Wisps
	/// switches to the ring of tip flames, the extra cues and the sun shine. Leap is the stage jump
	/// height, and FacesRight mirrors the art.
	/// </summary>
	sealed record Kind(int Texel, float Fps, Rect2I EyeBox, Vector2 Plaster, bool Wisps, float Leap,
		bool FacesRight = false);

	/// <summary>
	/// Leaf frames recoloured to gold through Gilded, shared by Whirl.
	/// </summary>
	static readonly MoveSheet LeafSheet = new MoveSheet("PRAS-MagicalLeaf").Recolored(Gilded);
	static readonly MoveSheet StrikeSheet = new("PRAS-Strike");
	/// <summary>
	/// Load returns false for any species missing from this table, so only these two keys can play.
	/// </summary>
	static readonly Dictionary<string, Kind> Kinds = new()
	{
		["vulpix"] = new Kind(10, 16f, new Rect2I(-4, -2, 6, 5), new Vector2(-5f, -6f), false, 52f),
		["ninetales"] = new Kind(7, 10f, new Rect2I(-2, -1, 4, 3), new Vector2(-3f, -5f), true, 26f, true)
	};
	/// <summary>
	/// Exact 0xRRGGBB values compared against the sprite's cell colours to find tail cells and
	/// flame colours; used when Wisps is off.
	/// </summary>
	static readonly HashSet<uint> TailColors =
	[
		0x732100, 0xBD4A29, 0xDE7329, 0xFF945A,
		0x843A00, 0xD68419, 0xF7C500, 0xFFEF84
	];
	/// <summary>
	/// Keys used instead of TailColors when Wisps is on, both for the flame ramp and in place of
	/// tail boxes.
	/// </summary>
	static readonly HashSet<uint> TipColors =
	[
		0xEF8429, 0xFFA53A, 0x639CFF, 0x94ADE6
	];
	static readonly HashSet<uint> White = [0xFFFFFF];
	/// <summary>
	/// Used to locate the eye when no white highlight sits in the upper half of a frame.
	/// </summary>
	static readonly HashSet<uint> RedEye = [0xB51000, 0xDE2110, 0xFF6B29];
	/// <summary>
	/// Five stops spread by Bake.Gradient from the top row to the bottom; BakeSky also mixes stops
	/// 3 and 4 into the sun halo.
	/// </summary>
	static readonly Color[] SkyStops =
	[
		SignatureArt.Rgb(0x74, 0x9C, 0xCE), SignatureArt.Rgb(0x96, 0xB4, 0xD4),
		SignatureArt.Rgb(0xC4, 0xCC, 0xCE), SignatureArt.Rgb(0xF0, 0xDA, 0xA8),
		SignatureArt.Rgb(0xFF, 0xE6, 0xAA)
	];
	static readonly Color Gold = SignatureArt.Rgb(0xF4, 0xC0, 0x34);
	static readonly Color GoldLit = SignatureArt.Rgb(0xFF, 0xE6, 0x78);
	static readonly Color GoldShade = SignatureArt.Rgb(0xD6, 0x96, 0x24);
	static readonly Color GoldDeep = SignatureArt.Rgb(0xA8, 0x68, 0x1C);
	static readonly Color GoldGlow = SignatureArt.Rgb(0xFF, 0xF6, 0xC4);
	static readonly Color Trunk = SignatureArt.Rgb(0x4A, 0x3A, 0x36);
	static readonly Color TrunkDark = SignatureArt.Rgb(0x30, 0x26, 0x28);
	static readonly Color TrunkRim = SignatureArt.Rgb(0xFF, 0xD6, 0x78);
	static readonly Color Carpet = SignatureArt.Rgb(0xEC, 0xB8, 0x3E);
	static readonly Color CarpetLit = SignatureArt.Rgb(0xFC, 0xD6, 0x60);
	static readonly Color CarpetShade = SignatureArt.Rgb(0xCC, 0x8C, 0x34);
	static readonly Color CarpetDeep = SignatureArt.Rgb(0xB0, 0x70, 0x2C);
	static readonly Color Road = SignatureArt.Rgb(0x96, 0x84, 0x78);
	static readonly Color Rival = SignatureArt.Rgb(0x3A, 0x28, 0x32);
	static readonly Color Rim = SignatureArt.Rgb(0xFF, 0xD8, 0x82);
	static readonly Color RivalEye = SignatureArt.Rgb(0xFF, 0xF0, 0xD2);
	static readonly Color Sweat = SignatureArt.Rgb(0xAA, 0xD6, 0xFA);
	static readonly Color Tan = SignatureArt.Rgb(0xF0, 0xCC, 0x9C);
	static readonly Color TanEdge = SignatureArt.Rgb(0xC0, 0x92, 0x6C);
	static readonly Color Pad = SignatureArt.Rgb(0xFF, 0xF2, 0xDE);
	static readonly Color SunRay = SignatureArt.Rgb(0xFF, 0xEC, 0xAA);

	/// <summary>
	/// Set by Load and read with ! by nearly every member, so nothing may paint or bake before Load
	/// has succeeded.
	/// </summary>
	Kind? _kind;
	/// <summary>
	/// Close-up scale, 8 / Texel: 0.8 for vulpix (Texel 10) and about 1.143 for ninetales (Texel
	/// 7).
	/// </summary>
	float _k;
	/// <summary>
	/// Four flame colours from dark to lifted. It stays SignatureArt.Flame unless frame 0 yields at
	/// least two distinct key colours.
	/// </summary>
	Godot.Color[] _ramp = SignatureArt.Flame;
	MoveSheet? _fire;
	/// <summary>
	/// _eye holds one eye point per frame, and _wink holds per frame the lid cells, the colour
	/// painted over them and the lid line colour. Both are in shown (mirrored-when-FacesRight)
	/// sprite coordinates, and readers wrap the frame index with PosMod.
	/// </summary>
	Vector2[] _eye = [];
	(Vector2I[] Cells, Color Mouth, Color Edge)[] _wink = [];
	/// <summary>
	/// One tail box per frame in shown coordinates. Entries may be null, and the array is empty for
	/// Wisps, in which case Fires falls back to part of the body box.
	/// </summary>
	Rect2?[] _tail = [];
	/// <summary>
	/// Close-up canvas size in cells; the drawn area is _v1 + 2 on each axis.
	/// </summary>
	Vector2I _v1;

	/// <summary>A colour mapped onto the four gold tones by its brightness.</summary>
	static Color Gilded(Color c)
	{
		var l = 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;
		// The four literals equal GoldDeep, GoldShade, Gold and GoldLit. They are spelled out
		// because those fields are declared, and so initialised, after LeafSheet; if Gilded ran
		// while LeafSheet was being built, it would still see them at their default value.
		return l < 0.30f ? SignatureArt.Rgb(0xA8, 0x68, 0x1C)
			: l < 0.45f ? SignatureArt.Rgb(0xD6, 0x96, 0x24)
			: l < 0.62f ? SignatureArt.Rgb(0xF4, 0xC0, 0x34) : SignatureArt.Rgb(0xFF, 0xE6, 0x78);
	}
	/// <summary>
	/// Stage layout origin from LayoutAt, and ground sits FarSide cells below it.
	/// </summary>
	Vector2I _o2;
	/// <summary>
	/// Canvas position of close-up art point (0,0), set in Bake so that a 160×90 art field is
	/// centred.
	/// </summary>
	Vector2 _c0;
	int _width2, _height2, _roadRows;
	/// <summary>
	/// _tilt1 is the full vertical drop of the close-up ground once the leap has tilted the view,
	/// and _farRun1 is the extra texture width left for the close-up pan.
	/// </summary>
	float _farRun1, _tilt1;
	ImageTexture? _sky1, _far1, _near1;
	ImageTexture? _sky2, _far2, _road2;

	/// <summary>
	/// Close-up art units, scaled through C: the ground line, the runners' lane, the hero's lane
	/// and home x. The 1-suffixed times below are also close-up seconds.
	/// </summary>
	const float FarSide1 = 50f, FarLane1 = 64f, Lane1 = 83f, HomeX1 = 62f;
	const float Track1 = 12f, TiltUp1 = 64f;
	/// <summary>
	/// Close-up beats in seconds. Blaze (0.6) is also reused as a plain fraction in Load, Bake and
	/// the flame ramp.
	/// </summary>
	const float Wink = 0.40f, WinkTo = 0.58f, PeelOff = 0.54f, Blaze = 0.6f;
	const float Crouch = 0.7f, Spring1 = 0.8f;
	/// <summary>
	/// Stage ground rows in cells below _o2. Runners are sorted by these, so FarLane (112) draws
	/// first and Lane (122) last.
	/// </summary>
	const float FarSide = 98f, FarLane = 112f, NearLane = 118f, Lane = 122f;
	const float Pack = 100f, Pan = 96f;
	/// <summary>
	/// Stage times: the stage wink at 1.42 s, take-off at 1.6 s and landing at 2.1 s.
	/// </summary>
	const float Wink2 = 1.42f, Spring = 1.6f, Land = 2.1f;
	const float FullSeconds = 3.4f;
	/// <summary>
	/// Leaf is the default leaf size for FallingLeaves, and Star is the StrikeSheet frame shown
	/// over the passed pack.
	/// </summary>
	const int Leaf = 4, Leaves = 9, Star = 21;

	protected override bool Load()
	{
		// Fails early unless the species is known and all three move sheets loaded, leaving every
		// cached field unset.
		if (!Kinds.TryGetValue(Species, out var kind)
			|| SignatureArt.Fire.Sheet == null || LeafSheet.Sheet == null || StrikeSheet.Sheet == null)
		{
			return false;
		}
		_kind = kind; _k = 8f / kind.Texel;
		var frames = Sprite.Count;
		var frameCells = new Dictionary<Vector2I, uint>[frames];
		for (var f = 0; f < frames; f++)
		{
			frameCells[f] = new();
		}
		// The callback records every (frame, point, colour) it is handed into frameCells, giving a
		// per-frame colour lookup for the scans below.
		Sprite.Where((f, p, c) => { frameCells[f][p] = c; return false; });
		var keys = kind.Wisps ? TipColors : TailColors;
		var fill = new List<Color>();
		// Only frame 0 feeds the ramp. Each matching cell is re-read through ColorAt so that the
		// ramp holds the drawn colour rather than the key, with duplicates dropped.
		foreach (var (p, c) in frameCells[0])
		{
			if (!keys.Contains(c)) continue;
			var k = Sprite.ColorAt(0, p.X, p.Y);
			if (k is { } kc && !fill.Contains(kc)) fill.Add(kc);
		}
		if (fill.Count >= 2)
		{
			fill.Sort((a, b) => Luma(a).CompareTo(Luma(b)));
			// After a luma sort, e.g. five colours give the darkest, fill[2] as the middle, the
			// brightest, and the brightest mixed 0.6 toward white as the lift.
			_ramp = [fill[0], fill[fill.Count / 2], fill[^1], SignatureArt.Mix(fill[^1], Colors.White, Blaze)];
		}
		// Fire frames are mapped onto this species' ramp by brightness, so the bursts match the
		// tail flames.
		_fire = new MoveSheet("PRAS-Fire").Recolored(c => OnRamp(c, _ramp));
		_eye = new Vector2[frames];
		_wink = new (Vector2I[], Color, Color)[frames];
		for (var f = 0; f < frames; f++)
		{
			var box = Sprite.Bounds(f);
			Vector2? line = null;
			// Picks the topmost pure-white cell in the upper half of the frame bounds as the eye.
			foreach (var (p, c) in frameCells[f])
			{
				if (White.Contains(c) && p.Y <= box.Position.Y + box.Size.Y * 0.5f
					&& (line is not { } top || p.Y < top.Y))
				{
					line = (Vector2)p;
				}
			}
			// Fallback: the mean of the red-eye cells, floored and moved up one row.
			if (line == null)
			{
				var sum = Vector2.Zero; var n = 0;
				foreach (var (p, c) in frameCells[f])
				{
					if (RedEye.Contains(c)) { sum += (Vector2)p; n++; }
				}
				if (n > 0) line = (sum / n).Floor() + new Vector2(0f, -1f);
			}
			// Converts to shown coordinates. With no eye found, it reuses the previous frame's
			// point, or for frame 0 a guess 80% across and 35% down the bounds.
			_eye[f] = line is { } e ? Shown(e) : f > 0 ? _eye[f - 1]
				: new Vector2(Box(f).Position.X + box.Size.X * 0.8f, box.Position.Y + box.Size.Y * 0.35f).Floor();
			// Shown mirrors and is its own inverse, so applying it again turns the stored point
			// back into art coordinates for sampling. E.g. vulpix eye at (20,10) gives a box x
			// 16..21, y 8..12.
			var boxHere = new Rect2I((Vector2I)Shown(_eye[f]) + kind.EyeBox.Position, kind.EyeBox.Size);
			var outside = new Dictionary<Color, int>();
			var lidCells = new List<Vector2I>();
			var edge = Colors.Black;
			var darkest = 2f;
			// Scans the box plus a 4-cell margin. Cells inside become lid cells, and the darkest
			// of them becomes the lid line colour; colours in the margin are counted.
			for (var my = boxHere.Position.Y - 4; my < boxHere.End.Y + 4; my++)
			{
				for (var mx = boxHere.Position.X - 4; mx < boxHere.End.X + 4; mx++)
				{
					if (Sprite.ColorAt(f, mx, my) is not { } mc) continue;
					if (boxHere.HasPoint(new Vector2I(mx, my)))
					{
						lidCells.Add((Vector2I)Shown(new Vector2(mx, my)));
						if (Luma(mc) < darkest) { darkest = Luma(mc); edge = mc; }
					}
					else outside[mc] = outside.GetValueOrDefault(mc) + 1;
				}
			}
			// The cover colour is the most common margin colour with luma above 0.25, falling back
			// to the lid colour when none qualifies.
			var mouth = edge;
			var area = 0;
			foreach (var (c, n) in outside)
			{
				if (n > area && Luma(c) > 0.25f) { mouth = c; area = n; }
			}
			_wink[f] = (lidCells.ToArray(), mouth, edge);
		}
		// mid is 60% of the sprite width, e.g. 40 wide gives 24.
		var mid = (int)(Sprite.Size.X * Blaze);
		// Searches the back 60% of the sprite, which is its right side in art facing left (x
		// 16..39 in the 40-wide example) and its left side when FacesRight.
		_tail = kind.Wisps ? [] : Sprite.Find(TailColors, new Rect2I(kind.FacesRight ? 0 : Sprite.Size.X - mid, 0, mid, Sprite.Size.Y), true);
		// Mirrors found boxes into shown coordinates to match _eye and Box.
		if (kind.FacesRight)
		{
			_tail = Array.ConvertAll<Rect2?, Rect2?>(_tail, r => r is not { } a ? null
				: new Rect2(Sprite.Size.X - 1 - a.End.X, a.Position.Y, a.Size));
		}
		return true;
	}

	/// <summary>A sprite point as drawn: mirrored when the art faces right.</summary>
	Vector2 Shown(Vector2 p) => _kind!.FacesRight ? new Vector2(Sprite.Size.X - 1 - p.X, p.Y) : p;
	/// <summary>
	/// Horizontal sign for offsets written for left-facing art: +1 normally, -1 when mirrored.
	/// </summary>
	float Way => _kind!.FacesRight ? -1 : 1;

	Rect2 Box(int frame)
	{
		var r = Sprite.Bounds(frame);
		return _kind!.FacesRight ? new Rect2(Sprite.Size.X - r.End.X, r.Position.Y, r.Size) : r;
	}

	void Body(CanvasItem c, int frame, Vector2 at, Color modulate, bool white = false)
	{
		Sprite.Draw(c, frame, at, modulate, white, 0, int.MaxValue, _kind!.FacesRight);
	}

	void BodyTurned(CanvasItem c, int frame, Vector2 at, Color modulate, float angle, Vector2 pivot)
	{
		// Left-facing art can use the sprite's own rotated draw.
		if (!_kind!.FacesRight)
		{
			Sprite.DrawTurned(c, frame, at, modulate, angle, pivot);
			return;
		}
		var p = pivot.Floor();
		// Mirrored art is rotated by hand about the floored pivot. The transform is reset
		// afterwards, or every later draw on this canvas item would inherit the rotation.
		c.DrawSetTransform(p, angle);
		Body(c, frame, at.Floor() - p, modulate);
		c.DrawSetTransform(Vector2.Zero);
	}

	/// <summary>
	/// Weighted brightness with 0.3/0.59/0.11 channel weights, used for ramp sorting, eye colour
	/// choice and OnRamp.
	/// </summary>
	static float Luma(Color c) => 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;

	/// <summary>A colour fit to the flame ramp: dead dark, dark, fill or lift.</summary>
	static Color OnRamp(Color c, Color[] ramp)
	{
		var l = Luma(c);
		// Thresholds are 0.85, 0.62 and 0.40 (Wink's value), e.g. luma 0.5 maps to ramp[1].
		return l > 0.85f ? ramp[3] : l > 0.62f ? ramp[2] : l > Wink ? ramp[1] : ramp[0];
	}

	public override int CloseTexel => _kind!.Texel;
	public override Color NameEdge => SignatureArt.Rgb(0x70, 0x28, 0x0E);

	public override CutawayCue[] Cues
	{
		get
		{
			// Times are seconds from the cutaway start; the last argument is passed through as
			// each cue's level.
			var cues = new List<CutawayCue>
			{
				CutawayCue.Sound(0f, "DUN_Silver_Wind", 0.25f),
				CutawayCue.Sound(0.08f, "DUN_Aerial_Ace", 0.35f),
				CutawayCue.Sound(0.24f, "DUN_Aerial_Ace", 0.30f),
				CutawayCue.Sound(0.40f, "DUN_Feint", 0.55f),
				CutawayCue.Sound(0.54f, "DUN_Miss", 0.40f),
				CutawayCue.Sound(0.58f, "DUN_Ember", 0.8f),
				CutawayCue.Sound(0.64f, "DUN_Flame_Wheel", 0.55f),
				CutawayCue.Cry(0.76f, 0.9f),
				CutawayCue.Sound(0.8f, "DUN_Fly", 0.6f),
				CutawayCue.Sound(1.10f, "DUN_Silver_Wind", 0.3f),
				CutawayCue.Sound(1.42f, "DUN_Feint", 0.4f),
				CutawayCue.Sound(1.58f, "DUN_Flare_Blitz", 0.7f),
				CutawayCue.Sound(1.64f, "DUN_Speed_Up", 0.5f),
				CutawayCue.Sound(1.80f, "DUN_Stat_Up", 0.4f),
				CutawayCue.Sound(2.1f, "DUN_Stomp", 0.5f),
				CutawayCue.Sound(2.12f, "DUN_Ember", 0.5f),
				CutawayCue.Sound(2.92f, "DUN_Flame_Wheel", 0.6f)
			};
			// Wisps species add two cues whose times fall inside the list.
			if (_kind!.Wisps)
			{
				cues.AddRange(new[]
				{
					CutawayCue.Sound(0.70f, "DUN_Will-O-Wisp", 0.5f),
					CutawayCue.Sound(1.62f, "DUN_Sunny_Day", 0.7f)
				});
			}
			// The sort restores time order after the added cues, so consumers see At ascending.
			cues.Sort((a, b) => a.At.CompareTo(b.At));
			return cues.ToArray();
		}
	}

	/// <summary>
	/// C scales close-up art units to cells; the two-argument form also offsets by _c0.
	/// </summary>
	float C(float x) => x * _k;
	Vector2 C(float x, float y) => _c0 + new Vector2(x, y) * _k;

	public override void Bake(Vector2I cells)
	{
		// Bake has to follow Load, since C and every baked size depend on _k.
		_v1 = CloseCells(cells);
		// Centres 160×90 art units. E.g. _v1 = (200,120) with _k 0.8 gives ((202-128)/2,
		// (122-72)/2) = (37,25).
		_c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Mathf.Round(C(160f))) / 2f),
			Mathf.Floor((_v1.Y + 2 - Mathf.Round(C(90f))) / 2f));
		_o2 = LayoutAt(cells);
		_width2 = cells.X + 4; _height2 = cells.Y + 4;
		var width1 = _v1.X + 2;
		var height1 = _v1.Y + 2;
		_tilt1 = Mathf.Round(C(TiltUp1));
		// Leaves room for the close-up pan C(Track1·t) up to t ≈ 1.05, the end of the tilt ease.
		_farRun1 = Mathf.Ceil(C(Track1 * 1.05f));
		// Each close layer is taller and shifted down by the part of _tilt1 it moves (sky 0.3,
		// trees 0.6, near ground 1.0), matching the offsets in PaintClose.
		_sky1 = BakeSky(width1 + (int)_farRun1 + 4, height1 + (int)(_tilt1 * 0.3f) + 2,
			_c0 + new Vector2(0f, _tilt1 * 0.3f), _k, FarSide1);
		_far1 = BakeFar(width1 + (int)_farRun1 + 4, height1 + (int)(_tilt1 * Blaze) + 2,
			_c0 + new Vector2(0f, _tilt1 * Blaze), _k, FarSide1, 31);
		_near1 = BakeNear(width1 + (int)_farRun1 + 4, height1 + (int)_tilt1 + 2, _c0 + new Vector2(0f, _tilt1));
		// field is the furthest the stage camera pans. Each layer's width grows by its own
		// parallax share of it: 0.1 for the sky, 0.8 for the trees and Depth(rows) for the road.
		var field = Mathf.Ceil(CamStage(FullSeconds) + 4f);
		_sky2 = BakeSky(_width2 + (int)(field * 0.1f) + 4, (int)(_o2.Y + FarSide) + 4, _o2, 1f, FarSide);
		_far2 = BakeFar(_width2 + (int)(field * 0.8f) + 4, (int)(_o2.Y + FarSide) + 6, _o2, 1f, FarSide, 32);
		// Road rows run from the ground line to two rows past the stage canvas.
		_roadRows = _height2 - (int)(_o2.Y + FarSide) + 2;
		_road2 = BakeRoad(_width2 + (int)(field * Depth(_roadRows)) + 8, _roadRows, 33);
	}

	/// <summary>
	/// Per-row road scroll rate: row 0 moves 0.8 of the camera and row 40 moves 1.02, so lower rows
	/// slide faster.
	/// </summary>
	static float Depth(float r) => 0.8f + r * 0.0055f;

	/// <summary>A dusk sky with the round sun low, wide on the horizon.</summary>
	static ImageTexture BakeSky(int width, int height, Vector2 o, float s, float foot)
	{
		var bake = new SignatureArt.Bake(width, height);
		bake.Gradient(0, height, SkyStops);
		// The sun centre sits 44 units right and 26 above the foot line. Three nested ovals (26×18
		// halo, 14×10 glow, 6×6 white core) are scaled by s.
		var sun = o + new Vector2(44f, foot - 26f) * s;
		bake.Oval((int)(sun.X - 26f * s), (int)(sun.Y - 18f * s), (int)(sun.X + 26f * s),
			(int)(sun.Y + 18f * s), SignatureArt.Mix(SkyStops[3], GoldGlow, 0.5f));
		bake.Oval((int)(sun.X - 14f * s), (int)(sun.Y - 10f * s), (int)(sun.X + 14f * s),
			(int)(sun.Y + 10f * s), SignatureArt.Mix(SkyStops[4], GoldGlow, 0.8f));
		bake.Oval((int)(sun.X - 6f * s), (int)(sun.Y - 6f * s), (int)(sun.X + 6f * s),
			(int)(sun.Y + 6f * s), Colors.White);
		return bake.Texture();
	}

	/// <summary>A row of golden-leaved trees on dark trunks, with scattered glints.</summary>
	static ImageTexture BakeFar(int width, int height, Vector2 o, float s, float foot, int seed)
	{
		var bake = new SignatureArt.Bake(width, height);
		var rng = new Random(seed);
		// ground is the foot line in pixels, and trunks reach one row past it.
		var ground = (int)(o.Y + foot * s);
		const float pitch = 36f;
		var trees = new List<(Vector2 At, Vector2 Half)>();
		// Trees stand 36 to 45 units apart from a start of -20 to -11, in art units times s past
		// o.X. BakeRoad replays exactly this sequence of random draws.
		for (float x = -20 + rng.Next(10); o.X + x * s < width + 30f * s; x += pitch + rng.Next(10))
		{
			var at = o.X + x * s;
			var wide = (2.2f + (float)rng.NextDouble()) * s;
			bake.Polygon([new Vector2(at - wide * 0.6f, ground + 1),
				new Vector2(at - wide * 0.4f, o.Y - 40f * s), new Vector2(at + wide * 0.4f, o.Y - 40f * s),
				new Vector2(at + wide * 0.6f, ground + 1)], Trunk);
			bake.Polygon([new Vector2(at - wide * 0.6f, ground + 1),
				new Vector2(at - wide * 0.4f, o.Y - 40f * s), new Vector2(at - wide * 0.1f, o.Y - 40f * s),
				new Vector2(at - wide * 0.15f, ground + 1)], TrunkDark);
			for (var b = 0; b < 3; b++)
			{
				var bf = (foot - 30f - b * 12) * s;
				var side = b % 2 == 0 ? 1 : -1;
				bake.Line([new Vector2(at, o.Y + bf), new Vector2(at + side * (8 + rng.Next(6)) * s,
					o.Y + bf - (10 + rng.Next(6)) * s)], Trunk);
			}
			// Canopy blobs are stored rather than drawn so that they can be painted after every
			// trunk.
			for (var blob = 0; blob < 7; blob++)
			{
				trees.Add((new Vector2(x + (rng.Next(28) - 14), foot - 30f - rng.Next(70)),
					new Vector2(10 + rng.Next(9), 8 + rng.Next(7))));
			}
		}
		// All deep outlines go first, then the lighter layers, so a neighbour's dark ring never
		// paints over another tree's lit leaves.
		foreach (var tree in trees)
		{
			var at = o + tree.At * s;
			bake.Oval((int)(at.X - tree.Half.X * s), (int)(at.Y - tree.Half.Y * s),
				(int)(at.X + tree.Half.X * s), (int)(at.Y + tree.Half.Y * s), GoldDeep);
		}
		foreach (var tree in trees)
		{
			var at = o + tree.At * s;
			bake.Oval((int)(at.X - tree.Half.X * s * 0.92f), (int)(at.Y - tree.Half.Y * s),
				(int)(at.X + tree.Half.X * s * 0.85f), (int)(at.Y + tree.Half.Y * s * 0.7f), GoldShade);
			bake.Oval((int)(at.X - tree.Half.X * s * 0.8f), (int)(at.Y - tree.Half.Y * s),
				(int)(at.X + tree.Half.X * s * 0.55f), (int)(at.Y + tree.Half.Y * s * 0.35f), Gold);
			bake.Oval((int)(at.X - tree.Half.X * s * 0.7f), (int)(at.Y - tree.Half.Y * s),
				(int)(at.X + tree.Half.X * s * 0.1f), (int)(at.Y - tree.Half.Y * s * 0.3f), GoldLit);
		}
		// A hash above 0.985 marks about 1.5% of pixels as glints, coloured lit or shaded by a
		// second hash.
		var glints = new List<(int X, int Y)>();
		for (var y = 0; y < height; y++)
		{
			for (var x = 0; x < width; x++)
			{
				if (SpeedFx.Hash(x * 3 + y * 1031, seed) > 0.985f) glints.Add((x, y));
			}
		}
		foreach (var (x, y) in glints)
		{
			bake.Put(x, y, SpeedFx.Hash(x, y + seed) > 0.5f ? GoldLit : GoldShade);
		}
		return bake.Texture();
	}

	/// <summary>The ground strip under the stage: carpet noise with stray road patches, crossed by dark lines that replay the far trees' seeded layout so they line up with the trunks.</summary>
	static ImageTexture BakeRoad(int width, int rows, int seed)
	{
		var bake = new SignatureArt.Bake(width, rows);
		// Seeded with 32, the seed Bake gives the stage tree layer, and the draws below mirror
		// BakeFar's per-tree order (spacing, width, six branch draws, 28 blob draws). So each
		// stripe x equals a tree x offset. The seed parameter only feeds the hashes.
		var rng = new Random(32);
		var stripes = new List<float>();
		for (float x = -20 + rng.Next(10); x < width + 30f; x += 36 + rng.Next(10))
		{
			stripes.Add(x);
			rng.NextDouble();
			for (var b = 0; b < 3; b++)
			{
				rng.Next(6); rng.Next(6);
			}
			for (var blob = 0; blob < 7; blob++)
			{
				rng.Next(28); rng.Next(70); rng.Next(9); rng.Next(7);
			}
		}
		for (var y = 0; y < rows; y++)
		{
			// Deeper rows spread stripes apart in step with their faster scroll, e.g. row 40 by
			// 1.02 / 0.8 = 1.275.
			var scale = Depth(y) / Depth(0f);
			for (var x = 0; x < width; x++)
			{
				var n = SpeedFx.Hash(x * 7 + y * 977, seed);
				var m = SpeedFx.Hash(x / 2 + y * 313, seed + 1);
				var c = n > 0.9f ? CarpetLit : n < 0.08f ? CarpetDeep
					: m > 0.82f ? CarpetShade : Carpet;
				// Road patches come in 6×3 blocks, and only on cells whose n is above 0.3.
				if (SpeedFx.Hash(x / 6 + y / 3 * 101, seed + 2) > 0.94f && n > 0.3f) c = Road;
				foreach (var stripe in stripes)
				{
					// Stripes lean 0.9 cells right per row, and their half width grows from 1.6 by
					// 0.05 per row.
					var zx = stripe * scale + y * 0.9f;
					var half = Spring + y * 0.05f;
					if (Mathf.Abs(x - zx) < half)
					{
						// The first stripe hit darkens the cell: lit carpet to carpet, road to a
						// darker road and anything else to deep carpet.
						c = c == CarpetLit ? Carpet : c == Road ? SignatureArt.Rgb(0x6E, 0x60, 0x5C) : CarpetDeep;
						break;
					}
				}
				bake.Put(x, y, c);
			}
		}
		return bake.Texture();
	}

	ImageTexture BakeNear(int width, int height, Vector2 o)
	{
		var bake = new SignatureArt.Bake(width, height);
		// Ground starts at the close-up ground line; nothing above it is filled except the trunk
		// and leaves below.
		var ground = (int)(o.Y + FarSide1 * _k);
		for (var y = Math.Max(0, ground); y < height; y++)
		{
			var t = (float)(y - ground) / Math.Max(1, height - ground);
			// Noise blocks grow toward the bottom edge, from 1 cell to 1 + 3·_k (3 for _k 0.8), so
			// the ground looks nearer.
			var cell = Math.Max(1, (int)(1f + t * 3f * _k));
			for (var x = 0; x < width; x++)
			{
				var n = SpeedFx.Hash(x / cell * 7 + y / cell * 977, 41);
				var m = SpeedFx.Hash(x / (cell + 1) + y / cell * 313, 42);
				var c = n > 0.86f ? CarpetLit : n < 0.1f ? CarpetDeep
					: m > 0.78f ? CarpetShade : Carpet;
				// Converted back to art units and sheared 0.9 per row, so the dark lines repeat
				// every 40 units and widen from 2 to 6 units down the strip.
				var worldX = (x - o.X) / _k - (y - ground) / _k * 0.9f;
				if (Mathf.PosMod(worldX + 9f, 40f) < 2f + t * 4f) c = c == CarpetLit ? Carpet : CarpetDeep;
				bake.Put(x, y, c);
			}
		}
		// one near tree trunk in the corner, with a lit rim and golden leaves above
		var wx = o.X + 6f * _k; var ht = 10f * _k;
		bake.Polygon([new Vector2(wx - ht * 0.6f, height), new Vector2(wx - ht * 0.45f, 0),
			new Vector2(wx + ht * 0.45f, 0), new Vector2(wx + ht * 0.6f, height)], TrunkDark);
		bake.Polygon([new Vector2(wx + ht * 0.25f, height), new Vector2(wx + ht * 0.3f, 0),
			new Vector2(wx + ht * 0.45f, 0), new Vector2(wx + ht * 0.6f, height)], Trunk);
		bake.Line([new Vector2(wx + ht * 0.46f, 0), new Vector2(wx + ht * 0.61f, height)], TrunkRim);
		// Fixed seed, so the nine leaf blobs are the same at any size, only scaled by _k.
		var rng = new Random(43);
		for (var blob = 0; blob < 9; blob++)
		{
			var at = new Vector2(o.X + (rng.Next(60) - 10) * _k, o.Y + (-62f + rng.Next(26)) * _k);
			var half = new Vector2(14 + rng.Next(10), 8 + rng.Next(6)) * _k;
			bake.Oval((int)(at.X - half.X), (int)(at.Y - half.Y), (int)(at.X + half.X), (int)(at.Y + half.Y), GoldShade);
			bake.Oval((int)(at.X - half.X * 0.85f), (int)(at.Y - half.Y), (int)(at.X + half.X * 0.6f), (int)(at.Y + half.Y * 0.4f), Gold);
			bake.Oval((int)(at.X - half.X * 0.7f), (int)(at.Y - half.Y), (int)(at.X + half.X * 0.1f), (int)(at.Y - half.Y * 0.3f), GoldLit);
		}
		return bake.Texture();
	}

	/// <summary>A dark rival runner in silhouette with a lit rim: four swinging legs, body, tail and head. Kind picks the ear: 0 a short spike, 1 a tall ear, else a round bump. An aghast runner gets a wide eye and a sweat drop.</summary>
	static void Runner(PixelPen pen, Vector2 feet, float s, float t, int kind, bool back, bool up, bool aghast)
	{
		// Each rival kind gets its own stride phase, so the three do not step in unison.
		var stride = t * 13f + kind * 1.7f;
		var step = Math.Max(1, (int)Mathf.Round(2f * s));
		// Three passes of the same shape: two shifted up and left in Rim, then the body in Rival
		// on top, leaving a one-pixel lit edge above and on the left.
		foreach (var (shift, c) in new[] { (new Vector2(0f, -1f), Rim), (new Vector2(-1f, 0f), Rim), (Vector2.Zero, Rival) })
		{
			Vector2 P(float x, float y) => (feet + shift + new Vector2(x, y) * s).Floor();
			// Four legs with phase offsets of 0, 0.2, 0.5 and 0.7 of a cycle. Min(0, …) only ever
			// lifts a foot, so feet never sink below the ground line.
			foreach (var (shoulder, lift) in new[] { (-8f, 0f), (-6f, 0.2f), (7f, 0.5f), (9f, 0.7f) })
			{
				var cycle = stride + lift * Mathf.Tau;
				pen.Line(P(shoulder, -12f),
					P(shoulder + Mathf.Sin(cycle) * 5f, Mathf.Min(0f, -Mathf.Cos(cycle) * 3f)), c, step);
			}
			pen.Oval(P(0f, -15f), new Vector2(11f, 5.5f) * s, c);
			pen.Polygon([P(-10f, -17f), P(-19f, -22f + Mathf.Sin(t * 12f) * 2f), P(-17f, -16f), P(-10f, -13f)], c);
			// armX and armY place the neck, head disc, snout and ear. back pulls the head in and
			// points the snout left, and up raises the head 4 units.
			var armX = back ? 9 : 12;
			var armY = up ? -27 : -23;
			pen.Polygon([P(6f, -19f), P(armX, armY - 1f), P(armX + 2f, armY + 4f), P(8f, -12f)], c);
			pen.Disc(P(armX, armY), 4.5f * s, c);
			var hand = back ? -7 : 7;
			pen.Polygon([P(armX, armY - 1.5f), P(armX + hand, armY + (up ? -3 : 1)), P(armX, armY + 3f)], c);
			switch (kind)
			{
				case 0:
					pen.Polygon([P(armX - 3f, armY - 3f), P(armX - 2f, armY - 9f), P(armX + 1f, armY - 4f)], c);
					break;
				case 1:
					pen.Polygon([P(armX - 3f, armY - 3f), P(armX - 6f, armY - 13f), P(armX - 2f, armY - 13f),
						P(armX, armY - 4f)], c);
					break;
				default:
					pen.Disc(P(armX - 2f, armY - 4f), 2.4f * s, c);
					break;
			}
		}
		// The eye is drawn once after the passes, one dot larger when aghast.
		var eye = (feet + new Vector2(back ? 7 : 13, up ? -28 : -24) * s).Floor();
		var dot = Math.Max(1, (int)Mathf.Round(s));
		pen.Dot(eye, RivalEye, aghast ? dot + 1 : dot);
		if (!aghast) return;
		// The sweat drop bobs through 3 units at 8 cycles per second.
		var sweat = (feet + new Vector2(back ? 16 : 4, -34f - Mathf.PosMod(t * 24f, 3f)) * s).Floor();
		pen.Oval(sweat, new Vector2(1.4f, 2.1f) * s, Sweat);
	}

	/// <summary>Art coords to canvas, on a full cell: feet at the art's base centre.</summary>
	Vector2 At(int frame, Vector2 feet)
	{
		var b = Box(frame);
		// Moves the frame's box so its bottom centre lands on feet. E.g. box (10,4,20,28) puts the
		// art at feet - (20,32).
		return (feet - new Vector2(b.GetCenter().X, b.End.Y)).Floor();
	}

	/// <summary>The plaster on the nose, by turn: 0 crossed strips, 1 upright, 2 a steeper cross, 3 level.</summary>
	static void Plaster(PixelPen pen, Vector2 at, int turn)
	{
		at = at.Floor();
		Vector2[][] cross = [[new Vector2(-3, -2), new Vector2(3, 1)], [new Vector2(-3, 1), new Vector2(3, -2)]];
		Vector2[][] across = [[new Vector2(-1, -3), new Vector2(1, 3)]];
		Vector2[][] slash = [[new Vector2(-2, -3), new Vector2(2, 3)], [new Vector2(-2, 3), new Vector2(2, -3)]];
		Vector2[][] level = [[new Vector2(-3, 0), new Vector2(3, 0)]];
		// turn is reduced mod 4, so a stepped counter cycles the four poses and the patch looks
		// like it tumbles.
		var pose = (turn % 4) switch { 0 => cross, 1 => across, 2 => slash, _ => level };
		// Strips are drawn 3 wide in the edge colour first, then 2 wide in tan over them, leaving
		// an outline.
		foreach (var strip in pose) pen.Line(at + strip[0], at + strip[1], TanEdge, 3);
		foreach (var strip in pose) pen.Line(at + strip[0], at + strip[1], Tan, 2);
		// The pad dot shows on even turns only.
		if (turn % 2 == 0) pen.Dot(at + new Vector2(-1, -1), Pad, 2);
	}

	/// <summary>The eye shut: its cells painted over in the surrounding colour, then a dark lid line across the middle.</summary>
	void WinkAt(PixelPen pen, int frame, Vector2 at)
	{
		var (cells, mouth, edge) = _wink[Mathf.PosMod(frame, _wink.Length)];
		if (cells.Length == 0) return;
		var top = int.MaxValue; var bottom = int.MinValue; var left = int.MaxValue; var right = int.MinValue;
		foreach (var cell in cells)
		{
			pen.Dot(at + cell, mouth);
			left = Math.Min(left, cell.X); right = Math.Max(right, cell.X);
			top = Math.Min(top, cell.Y); bottom = Math.Max(bottom, cell.Y);
		}
		// Cells spanning rows 8..12 give a middle of 10. The two end columns drop to row 11, so
		// the lid curves down at its corners.
		var middle = (top + bottom + 1) / 2;
		for (var x = left; x <= right; x++)
		{
			var end = x == left || x == right;
			pen.Dot(at + new Vector2(x, end ? middle + 1 : middle), edge);
		}
	}

	/// <summary>Flames on the body: tongues off the tail, or for wisps a ring of nine circling behind and in front.</summary>
	void Fires(PixelPen pen, int frame, Vector2 at, float k, float t, float scale, bool front)
	{
		// k is the flame strength from 0 to 1, and nothing draws at 0.
		if (k <= 0f) return;
		var box = Box(frame);
		if (!_kind!.Wisps)
		{
			// Tail flames exist only in the front pass.
			if (!front) return;
			// Without a found tail box, the upper-left 40% × 50% of the frame box stands in as the
			// flame base.
			var spot = _tail.Length > 0 && _tail[Mathf.PosMod(frame, _tail.Length)] is { } tail
				? tail : new Rect2(box.Position, box.Size * new Vector2(0.4f, 0.5f));
			for (var b = 0; b < 3; b++)
			{
				// Three tongues at 20%, 50% and 80% along the spot, growing from 11 to 19 units
				// before scale, strength and flicker.
				var along = at.X + spot.Position.X + spot.Size.X * (0.2f + 0.3f * b);
				var root = at.Y + spot.Position.Y + 3f;
				SignatureArt.Tongue(pen, along, root, scale * k * (11 + 4 * b) * SignatureArt.Flicker(b + 3, t, 0.2f),
					scale * (6 + b), -scale * 6f, 1f, _ramp);
			}
			return;
		}
		var centre = at + box.GetCenter();
		for (var b = 0; b < 9; b++)
		{
			// Wisps ignite one after another as k rises. E.g. k 0.5 gives 4.5, so wisps 0–3 are
			// full, 4 is at half and 5–8 are hidden.
			var weight = Mathf.Clamp(k * 9f - b, 0f, 1f);
			if (weight <= 0f) continue;
			var ang = t * 3.2f + b * Mathf.Tau / 9f;
			// Wisps in the lower half of the orbit (positive sine) count as in front and the rest
			// draw in the back pass. Calling Fires with both front values covers all nine.
			if (Mathf.Sin(ang) > 0f != front) continue;
			var spot = centre + new Vector2(Mathf.Cos(ang) * box.Size.X * 0.62f,
				Mathf.Sin(ang) * box.Size.Y * 0.18f - box.Size.Y * 0.08f + Mathf.Sin(t * 7f + b) * 2f * scale);
			var glow = spot.Floor();
			pen.Disc(glow, 4f * scale * weight,
				_ramp[2] with { A = 0.35f });
			SignatureArt.Tongue(pen, spot.X, spot.Y + 2f * scale,
				scale * weight * 9f * SignatureArt.Flicker(b, t, 0.25f), scale * 5f, -scale * 2f, 0.5f, _ramp);
		}
	}

	/// <summary>Gold leaves drifting down and sideways across the view, scrolled by <paramref name="shift"/>.</summary>
	static void FallingLeaves(PixelPen pen, float t, int w, int h, float shift, int count, int seed, int size = Leaf)
	{
		for (var i = 0; i < count; i++)
		{
			// Each leaf falls at its own hashed speed of 14 to 30 cells per second.
			var speed = 14f + 16f * SpeedFx.Hash(i, seed);
			// x wraps over w + 20 and is offset by -10, so leaves enter and leave just off screen.
			// shift scrolls them against the camera.
			var x = Mathf.PosMod(SpeedFx.Hash(i, seed + 1) * (w + 20) - shift + Mathf.Sin(t * 3f + i) * 4f
				+ t * 8f, w + 20f) - 10f;
			var y = Mathf.PosMod(SpeedFx.Hash(i, seed + 2) * h + speed * t, h);
			var glint = i % 3 == 0 ? GoldLit : i % 3 == 1 ? Gold : GoldShade;
			var pos = new Vector2(x, y).Floor();
			// Width flickers by one cell with a per-leaf phase.
			pen.Box(new Rect2(pos, new Vector2(size + SignatureArt.Step(t + i * 0.1f, 6f) % 2, size)), glint);
		}
	}

	/// <summary>Leaves kicked up from a foot, wheeling up and away and fading out over 0.9 s.</summary>
	static void Whirl(CanvasItem c, Vector2 foot, float age, float t, float reach, float rise)
	{
		// Draws nothing outside 0 to 0.9 s of age, so callers can pass a negative age before the
		// event.
		if (age < 0f || age > 0.90f) return;
		for (var b = 0; b < 10; b++)
		{
			var angle = age * 9f + b * 0.63f;
			// Each of the ten leaves is 0.03 further along than the previous one, and alpha is 1 -
			// EaseIn(life).
			var life = Mathf.Clamp(age / 0.90f + b * 0.03f, 0f, 1f);
			var pos = foot + new Vector2(Mathf.Cos(angle) * reach * (0.3f + life),
				-rise * life + Mathf.Sin(angle) * reach * 0.2f);
			LeafSheet.Draw(c, 4 + (SignatureArt.Step(t, 16f) + b) % 9, pos.Floor(), 48, false, 0, 96,
				Colors.White with { A = 1f - SignatureArt.EaseIn(life) });
		}
	}

	/// <summary>The close view's ground tilts away as the leap starts.</summary>
	float TiltClose(float t) => Mathf.Round(_tilt1 * SignatureArt.EaseBoth((t - Spring1 + 0.02f) / 0.27f));

	public override void PaintClose(CanvasItem c, float t)
	{
		var pen = Pen(c);
		var width1 = _v1.X + 2;
		var height1 = _v1.Y + 2;
		// Pans by Track1 art units per second.
		var cam1 = Mathf.Round(C(Track1 * t));
		var tilt = TiltClose(t);
		// Layers scroll horizontally at 0.1, 0.7 and 1 of the pan. Vertically each starts raised
		// by its share of _tilt1 and slides down as tilt grows, so the ground drops away during
		// the leap.
		c.DrawTexture(_sky1!, new Vector2(-Mathf.Round(cam1 * 0.1f),
			-Mathf.Round(_tilt1 * 0.3f) + Mathf.Round(tilt * 0.3f)));
		c.DrawTexture(_far1!, new Vector2(-Mathf.Round(cam1 * 0.7f), -Mathf.Round(_tilt1 * 0.6f) + Mathf.Round(tilt * 0.6f)));
		c.DrawTexture(_near1!, new Vector2(-cam1, -_tilt1 + tilt));
		// three rivals running past behind
		for (var i = 0; i < 3; i++)
		{
			// Rival i starts at art x -30 at 0.04 + 0.13·i s and moves 300 units per second, drawn
			// only while between -40 and 200.
			var run = -30f + 300f * (t - 0.04f - i * 0.13f);
			if (run is < -40f or > 200f) continue;
			var pin = C(run, 64f + i % 2 * 3);
			var feet = pin.Floor() + new Vector2(0f, tilt);
			// The middle rival turns its head back once past x 72.
			Runner(pen, feet, C(0.9f), t + i * 0.3f, i, i == 1 && run > 72f, false, false);
		}
		// Frames advance at half rate until the blaze at 0.6 s.
		var shown = t < Blaze ? SignatureArt.Step(t, _kind!.Fps * 0.5f) : SignatureArt.Step(t, _kind.Fps);
		var blink = t < Wink ? Mathf.Abs(Mathf.Sin(t * 9f)) : 0f;
		// Rise in art units after the spring, e.g. 0.1 s in gives 30 + 26 = 56.
		var leap = t < Spring1 ? 0f : 300f * (t - Spring1) + 2600f * (t - Spring1) * (t - Spring1);
		// A 0.06 s crouch that starts at 0.7 s and lasts until the spring, pressing the body down
		// C(1.5).
		var throwing = t >= Crouch && t < Spring1 ? SignatureArt.EaseOut((t - Crouch) / 0.06f) : 0f;
		var pinned = C(HomeX1, Lane1 - leap);
		var anchor = pinned.Floor() + new Vector2(0f, tilt)
			+ new Vector2(0f, Mathf.Round(C(1.5f) * blink)) + new Vector2(0f, Mathf.Round(C(1.5f) * throwing));
		var at = At(shown, anchor);
		// Lean back while shaking before the wink, and forward while crouching.
		var lean = t < Wink ? -0.05f - 0.06f * blink : throwing > 0f ? 0.1f * throwing : 0f;
		var box = Box(shown);
		// The glow and flames wind up over 0.18 s from 0.6 s.
		var winding = Mathf.Clamp((t - 0.6f) / 0.18f, 0f, 1f);
		var scale = 8f / _kind.Texel;
		if (winding > 0f)
		{
			pen.Disc((at + box.GetCenter()).Floor(), box.Size.Y * 0.62f * winding,
				_ramp[2] with { A = 0.22f });
		}
		Fires(pen, shown, at, winding, t, scale, false);
		if (t >= Spring1)
		{
			// Three fading copies trail below the rising body, farthest and faintest first (alpha
			// 0.14, 0.26, 0.38).
			for (var b = 3; b >= 1; b--)
			{
				Body(c, shown, at + new Vector2(0, C(9f) * b),
					_ramp[1] with { A = 0.50f - b * 0.12f }, white: true);
			}
		}
		if (Mathf.Abs(lean) > 0.01f)
		{
			BodyTurned(c, shown, at, Colors.White, lean, anchor);
		}
		else
		{
			Body(c, shown, at, Colors.White);
		}
		// The wink is skipped while leaning, since the lid cells are unrotated and would not line
		// up.
		if (t is >= Wink and < WinkTo && Mathf.Abs(lean) <= 0.01f)
		{
			WinkAt(pen, shown, at);
			if (t < 0.5f)
			{
				var sparkle = at + _eye[Mathf.PosMod(shown, _eye.Length)] + new Vector2(Way * C(4), -C(3));
				pen.Sparkle(sparkle.Floor(), 3, Colors.White, GoldLit);
			}
		}
		Fires(pen, shown, at, winding, t, scale, true);
		// Four fire frames at 14 fps, about 0.29 s of burst from 0.6 s.
		var flick = SignatureArt.Step(t - 0.6f, 14f);
		if (t >= 0.6f && flick < 4)
		{
			_fire!.Draw(c, 40 + flick, (at + box.GetCenter() + new Vector2(-box.Size.X * 0.3f, 0)).Floor());
			_fire.Draw(c, 40 + flick, (at + box.GetCenter() + new Vector2(box.Size.X * 0.3f, -box.Size.Y * 0.20f)).Floor(),
				48, true, 0, 96);
		}
		var nose = at + _eye[Mathf.PosMod(shown, _eye.Length)];
		var patch = nose + _kind.Plaster * new Vector2(Way, 1f) * scale;
		// Before peeling, the plaster follows the lean's vertical shift; after, it flies up and
		// left on a parabola, tumbling 14 poses per second.
		if (t < PeelOff)
		{
			Plaster(pen, patch + (Mathf.Abs(lean) > 0.01f
				? new Vector2(0f, Mathf.Round(lean * 20f)) : Vector2.Zero), 0);
		}
		else
		{
			var fall = t - PeelOff;
			var drop = patch + new Vector2(-C(70f) * fall, -C(60f) * fall + C(70f) * fall * fall);
			Plaster(pen, drop, SignatureArt.Step(fall, 14f));
		}
		// Kicks leaves at the home spot from 0.04 s before the spring.
		Whirl(c, C(HomeX1, Lane1) + new Vector2(0f, tilt), t - Spring1 + 0.04f, t, C(18f), C(70f));
		FallingLeaves(pen, t, width1, height1, cam1 * 0.8f - tilt * 0.4f, 22, 44,
			Math.Max(1, (int)Mathf.Round(scale)));
	}

	/// <summary>The stage camera: a steady pan plus a surge around the leap.</summary>
	static float CamStage(float t) => Pan * (t - StageFrom) + 150f
		* SignatureArt.EaseBoth((t - Spring) / 1.1f);

	(Vector2 At, bool InAir) RacerAt(float t)
	{
		// e is the time since the stage started.
		var e = t - StageFrom;
		// The racer runs in at 44 cells per second, then crouches two cells lower at x 91.56 until
		// take-off.
		if (t < 1.54f) return (new Vector2(70f + 44f * e, Lane), false);
		var loose = 91.56f;
		if (t < Spring) return (new Vector2(loose, Lane + 2f), false);
		if (t < Land)
		{
			var k = (t - Spring) / (Land - Spring);
			// The jump eases from 91.56 to 330, and the ease input k·0.85 + 0.15k² still reaches 1
			// at landing. Height is Leap·sin(πk), e.g. a peak of 52 cells for vulpix at mid-jump.
			return (new Vector2(Mathf.Lerp(loose, 330f, SignatureArt.EaseBoth(k * 0.85f + 0.15f * k * k)),
				Lane - _kind!.Leap * Mathf.Sin(Mathf.Pi * k)), true);
		}
		var p = t - Land;
		var x = 330f + 230f * p;
		// After landing it runs at 230 cells per second, accelerating by 500(t - ExitFrom)² once
		// the exit starts.
		if (t > ExitFrom) x += 500f * (t - ExitFrom) * (t - ExitFrom);
		return (new Vector2(x, Lane), false);
	}

	static Vector2 PackAt(int i, float t)
	{
		var e = t - StageFrom;
		// The pack runs at Pack, a little faster than the camera's Pan, with a small sine bob per
		// member.
		var start = i == 0 ? 150f : i == 1 ? 196f : 124f;
		var x = start + Pack * e + Mathf.Sin(t * 3f + i) * 3f;
		// After the landing the pack drops back 30 cells over 0.4 s.
		if (t > Land) x -= 30f * SignatureArt.EaseOut((t - Land) / 0.4f);
		return new Vector2(x, i == 1 ? FarLane : NearLane);
	}

	public override Vector2I StageView(float t)
	{
		var landed = t - Land;
		// For 0.08 s after landing the view jolts up and down, switching every 1/30 s.
		return landed >= 0f && landed < 0.08f
			? new Vector2I(0, SignatureArt.Step(t, 30f) % 2 == 0 ? Jolt(1) : -Jolt(1))
			: Vector2I.Zero;
	}

	/// <summary>The name card: it steps in over four beats with a bounce, slides home with a dip, then leaves with the exit.</summary>
	public override Vector2 CardShift(float t, Vector2 screen)
	{
		var e = t - CardFrom;
		float along;
		var yard = 0f;
		if (e < 0.32f)
		{
			// The entry is four 0.08 s steps; each eases over its first 0.04 s, from 50 cells past
			// the right edge to 55% across.
			var block = (int)(e / 0.08f);
			var inside = Mathf.Min(1f, (e - block * 0.08f) / 0.04f);
			along = Mathf.Lerp(screen.X + 50f, screen.X * 0.55f, Mathf.Min(1f, (block + SignatureArt.EaseOut(inside)) / 4f));
			// Even steps also hop, starting Track1 (12) cells down and settling.
			yard = block % 2 == 0 ? Track1 * (1f - inside) : 0f;
		}
		else
		{
			// The card then slides to 0 over 0.14 s while rising up to 24 cells and back over 0.18
			// s.
			var k = SignatureArt.EaseOut((e - 0.32f) / 0.14f);
			along = Mathf.Lerp(screen.X * 0.55f, 0f, k);
			yard = -24f * Mathf.Sin(Mathf.Clamp((e - 0.32f) / 0.18f, 0f, 1f) * Mathf.Pi);
		}
		// The exit term adds up to a full screen width over 0.2 s from ExitFrom.
		return new Vector2(Snap(along + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), Snap(yard));
	}

	public override void PaintStage(CanvasItem c, float t)
	{
		var pen = Pen(c);
		Vector2 o = _o2;
		var cam = Mathf.Round(CamStage(t));
		Vector2 Screen(Vector2 p) => (o + p - new Vector2(cam, 0f)).Floor();
		var ground = (int)(o.Y + FarSide);
		c.DrawTexture(_sky2!, new Vector2(-Mathf.Round(cam * 0.1f), 0f));
		c.DrawTexture(_far2!, new Vector2(-Mathf.Round(cam * 0.8f), 0f));
		// The road is drawn one row at a time, each sampled at that row's Depth scroll, giving the
		// perspective shear.
		for (var row = 0; row < _roadRows; row++)
		{
			c.DrawTextureRectRegion(_road2!, new Rect2(0f, ground + row, _width2, 1f),
				new Rect2(Mathf.Round(cam * Depth(row)), row, _width2, 1f));
		}
		// Only Wisps species get the sun beams and the warm wash, fading in over 0.5 s after
		// take-off.
		var shine = _kind!.Wisps ? SignatureArt.EaseOut((t - Spring) / 0.5f) : 0f;
		if (shine > 0f)
		{
			var source = o + new Vector2(30f - cam * 0.1f, 40f);
			// Six narrow beams (±0.045 rad) fan from 0.25 to 1.10 rad out of a point that moves
			// with the sky.
			for (var b = 0; b < 6; b++)
			{
				var a = 0.25f + b * 0.17f;
				var w = 0.045f;
				Vector2 Beam(float ang) => new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 420f;
				pen.Polygon([source, source + Beam(a - w), source + Beam(a + w)],
					SunRay with { A = (0.16f + 0.04f * Mathf.Sin(t * 5f + b)) * shine });
			}
		}
		var starting = t - Spring;
		var racer = RacerAt(t);
		var feet = Screen(racer.At);
		var shown = SignatureArt.Step(t, starting < 0f ? _kind.Fps * 0.5f : _kind.Fps * 1.3f);
		var box = Box(shown);
		// the racer and the pack, drawn from the far lane forward
		var runners = new List<(float Ground, int Kind)> { (Lane, -1) };
		for (var i = 0; i < 3; i++) runners.Add((PackAt(i, t).Y, i));
		runners.Sort((a, b) => a.Ground.CompareTo(b.Ground));
		foreach (var (_, k) in runners)
		{
			if (k >= 0)
			{
				var back = Screen(PackAt(k, t));
				// Pack heads lift while the racer is in the air, plus 0.1 s.
				var up = starting > 0f && t < Land + 0.1f;
				// The last pack member looks back from 1.15 s until 0.1 s before take-off; all of
				// them look back after landing and look aghast after 1.7 s.
				var spin = k == 2 && t > 1.15f && starting < -0.1f;
				pen.Oval(back + new Vector2(4f, 1f), new Vector2(Track1, 2f), CarpetDeep with { A = 0.6f });
				Runner(pen, back, 1f, t + k * 0.37f, k, spin || t > Land, up, t > 1.7f);
				continue;
			}
			var shadedFeet = Screen(new Vector2(racer.At.X, Lane)) + new Vector2(3f, 1f);
			// The shadow stays on the lane while in the air, narrowed to 60%.
			var shadow = new Vector2(box.Size.X * 0.4f * (racer.InAir ? 0.6f : 1f), 2f);
			pen.Oval(shadedFeet, shadow, CarpetDeep with { A = 0.6f });
			DrawRacer(c, pen, shown, feet, t);
		}
		// leaves kicked up at take-off and at the landing
		Whirl(c, Screen(new Vector2(91.56f, Lane)), starting, t, 22f, 70f);
		Whirl(c, Screen(new Vector2(330f, Lane)), t - Land, t, 14f, 34f);
		// The star over the lead runner fades over 0.3 s starting 0.05 s after landing.
		var blowing = t - Land - 0.05f;
		if (blowing > 0f && blowing < 0.30f)
		{
			StrikeSheet.Draw(c, Star, Screen(PackAt(0, t) + new Vector2(10f, -38f)), 48, false, 0, 96,
				Colors.White with { A = Bright(1f - blowing / 0.3f) });
		}
		FallingLeaves(pen, t, _width2, _height2, cam * 1.1f, 30, 45, 2);
		// foreground trunks sweeping past
		for (var p = 0; p < 4; p++)
		{
			// Four trunks spaced 190 apart scroll at 1.45 times the camera, faster than the
			// ground, and are skipped once more than 30 cells off screen.
			var left = 120 + p * 190 - cam * 1.45f;
			if (left < -30f || left > _width2 + 30) continue;
			var x = o.X + left;
			pen.Polygon([new Vector2(x - 9f, _height2), new Vector2(x - 7f, 0f),
				new Vector2(x + 7f, 0f), new Vector2(x + 9f, _height2)], TrunkDark);
			pen.Line(new Vector2(x + 7f, 0f), new Vector2(x + 9f, _height2), TrunkRim with { A = 0.7f }, 1);
		}
		if (shine > 0f)
		{
			// The whole-stage warm wash follows the same shine fade as the beams.
			pen.Box(new Rect2(0f, 0f, _width2, _height2), SunRay with { A = 0.10f * shine });
		}
	}

	void DrawRacer(CanvasItem c, PixelPen pen, int frame, Vector2 feet, float t)
	{
		var starting = t - Spring;
		// The racer shakes until 0.24 s before take-off.
		var blink = starting < -0.24f ? Mathf.Abs(Mathf.Sin(t * 9f)) : 0f;
		var shake = new Vector2(0f, Mathf.Round(1.5f * blink));
		var at = At(frame, feet + shake);
		var box = Box(frame);
		// The flames ramp up over 0.15 s from 0.1 s before take-off.
		var winding = Mathf.Clamp((starting + 0.1f) / 0.15f, 0f, 1f);
		if (winding > 0f)
		{
			var centre = at + box.GetCenter();
			pen.Disc(centre.Floor(), box.Size.Y * 0.6f * winding,
				_ramp[2] with { A = 0.2f });
		}
		Fires(pen, frame, at, winding, t, 1f, false);
		if (starting > 0f)
		{
			for (var b = 3; b >= 1; b--)
			{
				// The afterimages trail 16 cells apart; Sign(Land - t) drops them below the body
				// before landing and above it after.
				Body(c, frame, at - new Vector2(b * 16, -b * 3 * Mathf.Sign(Land - t)),
					_ramp[1] with { A = (4 - b) / 9f }, white: true);
			}
		}
		// A lit copy one cell higher shows under the body as a rim along its top.
		Body(c, frame, at + new Vector2(0, -1), TrunkRim with { A = 0.6f }, white: true);
		// The lean swings from +0.12 at take-off through 0 to -0.12 at landing.
		var lean = blink > 0f ? -0.05f - 0.05f * blink
			: starting > 0f && t < Land ? 0.12f * Mathf.Cos(Mathf.Pi * (t - Spring) / (Land - Spring)) : 0f;
		if (Mathf.Abs(lean) > 0.01f)
		{
			BodyTurned(c, frame, at, Colors.White, lean, feet);
		}
		else
		{
			Body(c, frame, at, Colors.White);
		}
		// The stage wink runs from 1.42 to 1.56 s and is skipped while leaning.
		if (t >= Wink2 && t < 1.56f && Mathf.Abs(lean) <= 0.01f) WinkAt(pen, frame, at);
		Fires(pen, frame, at, winding, t, 1f, true);
		if (starting > -0.1f)
		{
			foreach (var spot in new[] { new Vector2(-box.Size.X * 0.5f, -2), new Vector2(-box.Size.X * 0.2f, -box.Size.Y * 0.3f) })
			{
				SignatureArt.Tongue(pen, at.X + box.GetCenter().X + spot.X,
					at.Y + box.GetCenter().Y + spot.Y + 4f,
					14f * winding * SignatureArt.Flicker((int)spot.X, t, 0.2f), 9f, -18f, 1f, _ramp);
			}
		}
		// A take-off burst of four frames; the landing burst below reuses the frames mirrored at
		// the feet.
		var flick = SignatureArt.Step(starting, 14f);
		if (starting >= 0f && flick < 4)
		{
			_fire!.Draw(c, 40 + flick, (at + box.GetCenter()).Floor());
		}
		if (t >= Land && t < Land + 0.3f)
		{
			var touch = SignatureArt.Step(t - Land, 14f);
			if (touch < 4)
			{
				_fire!.Draw(c, 40 + touch, (feet + new Vector2(-6f, -4f)).Floor(), 48, true, 0, 96);
			}
		}
		var nose = at + _eye[Mathf.PosMod(frame, _eye.Length)];
		var patch = nose + _kind!.Plaster * new Vector2(Way, 1f);
		// The plaster flies off from 1.52 s and is gone after 0.6 s.
		var spit = t - 1.52f;
		if (spit < 0f)
		{
			Plaster(pen, patch + (Mathf.Abs(lean) > 0.01f
				? new Vector2(0f, Mathf.Round(lean * 16f)) : Vector2.Zero), 0);
			return;
		}
		if (spit < 0.6f)
		{
			Plaster(pen, patch + new Vector2(-50f * spit, -60f * spit + 120f * spit * spit), SignatureArt.Step(spit, 14f));
		}
	}

	public override float Flash(float t)
	{
		// A brief flash at the blaze, then a stronger one through take-off, brighter for Wisps
		// species.
		if (t is >= 0.60f and < 0.64f) return Bright(0.3f);
		if (t is >= Spring and < 1.65f) return Bright(_kind!.Wisps ? 0.5f : 0.35f);
		return 0f;
	}
}
