/*
 * Plays a two-part rain cutaway for one of three bug forms. Load maps Species to a form index and
 * fails without the weather sheet. Bake must run next: it sizes the close-up and the stage, bakes
 * every background texture, records the leaf's sheltered columns and seeds both rain layers with a
 * fixed-seed Random. PaintClose then draws the user sheltering, gathering beads and shrugging them
 * off, and PaintStage draws the user descending the terraces past a rival that slips. Both
 * painters work out every pose from t alone. The only state they fill in as they go is the cached
 * edge list (_tops) and the recoloured sheet (_weather).
 */
using System;
using Godot;

namespace TorsaTec.Game;

// Shelter from the rain: the bug-type user waits out the rain under a leaf, shrugs the
// water off, then heads down the rice terraces past a rival who slips. ASCII-only.

public sealed class RainProofWingsScene : CutawayScene
{
	const float FullSeconds = 3.4f;
	/// <summary>
	/// Times in seconds on the close-up clock. Out starts the walk and the truck, OutTo ends the
	/// hop or step bob, and Shrug starts the shake-off. BakeLeaf also uses Out as a fraction of the
	/// close-up width (the user's start x) and Shrug as a fraction of the sprite width (the leaf's
	/// half-span).
	/// </summary>
	const float Out = 0.26f, OutTo = 0.56f, Shrug = 0.72f;
	/// <summary>
	/// Terrace geometry: Rim(i) = Rim0 - i*Riser and WallX(i) = Wall0 + i*Tread. For example,
	/// terrace 3 has its wall at x = -40 + 240 = 200, and terrace 2 has its rim at y = 152 - 56 =
	/// 96.
	/// </summary>
	const int Tread = 80, Riser = 28, Rim0 = 152, Wall0 = -40, Steps = 8;
	/// <summary>
	/// The camera runs from x = -30 to 170, and its y follows the Riser/Tread slope so the terraces
	/// keep their place in frame. At x = 170 the y is 22 - 170*28/80 = -37.5.
	/// </summary>
	const float CamFrom = -30f, CamRun = 200f, CamY0 = 22f;
	/// <summary>
	/// Stage time of the rival's slip, shared by the miss cue, RivalPose and the splash and
	/// dazed-bead windows in PaintStage.
	/// </summary>
	const float Slip = 1.84f;
	/// <summary>
	/// The rival stands 10 px before WallX(3), at x = 190, and rests on the rim of the terrace
	/// before it, Rim(2) = 96.
	/// </summary>
	const int RivalWall = 3;

	// The stage: a descending terrace, a wet paddy, a rival who slips and falls,
	// the user walking down after.
	const int TerraceTop = -64, TerraceFrom = -2, TerraceW = 808, TerraceH = 330;

	/// <summary>
	/// Load returns false when this sheet's Sheet is null, so no painter runs without it.
	/// </summary>
	static readonly MoveSheet WeatherSheet = new("PRAS-Weather");
	static MoveSheet? _weather;
	/// <summary>
	/// Built on first use and kept in a static field, so every instance shares one recoloured
	/// sheet. Texels with value V at or below .6 take the blue-grey, those at 1.0 take the
	/// near-white, and V = .8 gives an even mix.
	/// </summary>
	static MoveSheet Weather => _weather ??= WeatherSheet.Recolored(c => SignatureArt.Mix(SignatureArt.Rgb(132, 150, 182), SignatureArt.Rgb(240, 246, 255), Mathf.Clamp((c.V - .6f) * 2.5f, 0f, 1f)));
	// Frames on the weather sheet.
	const int Splash = 3, Spray = 4, Glint = 6, Twinkle = 7;

	/// <summary>
	/// Gradient stops from top to bottom. Both bakes repeat Sky[4] as a flat fill below the
	/// gradient, overlapping it by one row so no seam shows.
	/// </summary>
	static readonly Godot.Color[] Sky =
	{
		SignatureArt.Rgb(58, 62, 86), SignatureArt.Rgb(84, 88, 110), SignatureArt.Rgb(126, 122, 136),
		SignatureArt.Rgb(198, 170, 138), SignatureArt.Rgb(236, 208, 156),
	};
	static readonly Godot.Color Trees = SignatureArt.Rgb(34, 48, 48);
	static readonly Godot.Color TreesLit = SignatureArt.Rgb(54, 72, 64);
	static readonly Godot.Color FarWall = SignatureArt.Rgb(46, 70, 58);
	static readonly Godot.Color FarBund = SignatureArt.Rgb(82, 110, 74);
	static readonly Godot.Color Gold = SignatureArt.Rgb(226, 202, 150);
	static readonly Godot.Color Silver = SignatureArt.Rgb(170, 176, 186);
	static readonly Godot.Color Water = SignatureArt.Rgb(116, 126, 140);
	static readonly Godot.Color WaterDark = SignatureArt.Rgb(84, 94, 110);
	static readonly Godot.Color Mist = SignatureArt.Rgb(188, 190, 198);
	static readonly Godot.Color Seedling = SignatureArt.Rgb(98, 160, 70);
	static readonly Godot.Color SeedlingLit = SignatureArt.Rgb(150, 204, 92);
	static readonly Godot.Color Grass = SignatureArt.Rgb(74, 124, 58);
	static readonly Godot.Color GrassLit = SignatureArt.Rgb(118, 168, 78);
	static readonly Godot.Color Earth = SignatureArt.Rgb(82, 64, 52);
	static readonly Godot.Color EarthDark = SignatureArt.Rgb(56, 44, 38);
	static readonly Godot.Color Mud = SignatureArt.Rgb(100, 82, 66);
	static readonly Godot.Color Stone = SignatureArt.Rgb(92, 90, 84);
	static readonly Godot.Color StoneB = SignatureArt.Rgb(104, 100, 90);
	static readonly Godot.Color StoneC = SignatureArt.Rgb(80, 80, 78);
	static readonly Godot.Color StoneLit = SignatureArt.Rgb(132, 128, 116);
	static readonly Godot.Color Mortar = SignatureArt.Rgb(44, 42, 42);
	static readonly Godot.Color StoneDeep = SignatureArt.Rgb(40, 42, 46);
	static readonly Godot.Color Moss = SignatureArt.Rgb(84, 118, 60);
	/// <summary>
	/// Mixed into random riser stones and mortar-free pixels to make them look wet.
	/// </summary>
	static readonly Godot.Color Wet = SignatureArt.Rgb(58, 58, 60);
	/// <summary>
	/// RainA is used for near streaks at .7 alpha, RainB for far streaks at .45 alpha.
	/// </summary>
	static readonly Godot.Color RainA = SignatureArt.Rgb(206, 214, 232);
	static readonly Godot.Color RainB = SignatureArt.Rgb(158, 170, 196);
	// Rain beads and the rival's silhouette.
	static readonly Godot.Color Bead = SignatureArt.Rgb(238, 246, 255);
	/// <summary>
	/// The rival is drawn twice: RivalRim first, one pixel higher, then RivalBody over it, so the
	/// rim colour shows only along the top outline.
	/// </summary>
	static readonly Godot.Color RivalBody = SignatureArt.Rgb(46, 52, 58);
	static readonly Godot.Color RivalRim = SignatureArt.Rgb(150, 168, 172);
	// The leaf the user shelters under.
	static readonly Godot.Color Leaf = SignatureArt.Rgb(66, 132, 74);
	/// <summary>
	/// The leaf is painted in layers: Leaf fills the whole outline, LeafDark the underside, LeafLit
	/// the upper band, then Vein and LeafEdge lines on top.
	/// </summary>
	static readonly Godot.Color LeafLit = SignatureArt.Rgb(108, 172, 96);
	static readonly Godot.Color LeafDark = SignatureArt.Rgb(40, 92, 56);
	static readonly Godot.Color LeafEdge = SignatureArt.Rgb(26, 60, 40);
	static readonly Godot.Color Vein = SignatureArt.Rgb(150, 204, 128);
	static readonly Godot.Color Stalk = SignatureArt.Rgb(84, 134, 72);

	/// <summary>
	/// The values are 0, 1 and 2 by species, and -1 until Load succeeds. This field picks the
	/// poses, frame rates, cue sounds and shrug flourish.
	/// </summary>
	int _kind = -1;
	/// <summary>
	/// _v1 is the close-up size from CloseCells, which every user pads by 4 and 2 texels. _o2 is
	/// the stage origin that Screen adds to every world point.
	/// </summary>
	Godot.Vector2I _v1, _o2;
	/// <summary>
	/// _width2 and _height2 are the padded stage size. _paddy1 and _ground1 are the close-up rows
	/// where the near paddy starts (48%) and the bank starts (82%). _truck1 is the close-up
	/// camera's full slide, 16% of the width.
	/// </summary>
	int _width2, _height2, _ground1, _paddy1, _truck1;
	/// <summary>
	/// The bottom row of frame 0's bounds. Both painters use it to stand the sprite's feet on the
	/// ground line rather than its box edge.
	/// </summary>
	int _foot;
	/// <summary>
	/// These textures are assigned only in Bake, so painting before Bake has nothing to draw.
	/// </summary>
	Godot.ImageTexture _back1 = null!, _near1 = null!, _sky2 = null!, _hill2 = null!, _terraces2 = null!;
	// Per column, the lowest edge of the leaf outline (-1 where there is none):
	// rain below it is held off.
	int[] _shelter = System.Array.Empty<int>();
	// The leaf's tip, where the rain runs off, and the user's lightest colour.
	Godot.Vector2 _tip;
	/// <summary>
	/// Used as the colour of the flying form's falling scales in both painters.
	/// </summary>
	Godot.Color _scales;
	// Per frame, the sprite's upward-facing edge pixels a rain drop can land on.
	readonly System.Collections.Generic.Dictionary<int, (Godot.Vector2I, Godot.Vector2)[]> _tops = new();
	// The two rain layers: the close-up's and the stage's.
	(float X, float Y, float Speed, int Len, bool Far)[] _rain1 = System.Array.Empty<(float, float, float, int, bool)>();
	(float X, float Y, float Speed, int Len, bool Far)[] _rain2 = System.Array.Empty<(float, float, float, int, bool)>();

	bool Flies => _kind == 2;

	(Godot.Vector2I, Godot.Vector2)[] Tops(int frame)
	{
		// Wrapping the frame index lets any step count, negative or past the end, share one cache
		// entry per real frame.
		frame = Mathf.PosMod(frame, Sprite.Count);
		if (_tops.TryGetValue(frame, out var have)) return have;
		var list = new System.Collections.Generic.List<(Godot.Vector2I, Godot.Vector2)>();
		foreach (var (dot, normal) in Sprite.Edge(frame))
			if (normal.Y < -.35f) list.Add((dot, normal));
		// Computed once per frame and kept for the scene's life.
		_tops[frame] = have = list.ToArray();
		return have;
	}

	// Rain that has landed wets the body: beads run along the resting frame's top
	// silhouette, each trailing a fainter pair as it slides off.
	void Bounces(PixelPen pen, int frame, Godot.Vector2 at, float t, int count)
	{
		var tops = Tops(frame);
		// A frame with no upward edges draws no beads, which also avoids indexing an empty array.
		if (tops.Length == 0) return;
		// Each trail looks back one step from this counter. Trails 1 and 2 therefore repeat the
		// picks of earlier steps, so the faint pair appears where a bead sat one or two steps
		// before.
		var stream = SignatureArt.Step(t, 20f);
		for (var trail = 0; trail < 3; trail++)
			for (var d = 0; d < count; d++)
			{
				var s = stream - trail;
				// The hash of s and d picks which top pixel a bead sits on, so the choice changes
				// each step and differs per bead.
				var (dot, vel) = tops[(int)(SpeedFx.Hash(s * 7 + d, 31) * tops.Length)];
				var p = at + dot;
				var along = SpeedFx.Hash(s, d) < .5f ? -1 : 1; // the side it slides off
				if (trail == 0)
					pen.Dot((p - new Godot.Vector2(0, 1)).Floor(), Bead with { A = 1f }, 1);
				else
				{
					// Alpha falls by .3 per trail: trail 1 draws .7 and .49, trail 2 draws .4 and
					// .28. Each step back also lifts the pair a pixel and spreads it sideways.
					pen.Dot((p + new Godot.Vector2(along * trail + vel.X, -trail - 1)).Floor(), Bead with { A = 1f - trail * .3f }, 1);
					pen.Dot((p + new Godot.Vector2(-along * (trail + 1), -trail)).Floor(), Bead with { A = (1f - trail * .3f) * .7f }, 1);
				}
			}
	}

	protected override bool Load()
	{
		// Any other species leaves _kind at -1, and Load reports failure.
		_kind = Species switch { "caterpie" => 0, "metapod" => 1, "butterfree" => 2, _ => -1 };
		if (_kind < 0 || WeatherSheet.Sheet == null) return false;
		// Measured on frame 0 only. The feet are assumed not to move between frames.
		_foot = (int)Sprite.Bounds(0).End.Y;
		_scales = Sprite.Lightest;
		return true;
	}

	public override int CloseTexel => Flies ? 7 : 8;
	public override Godot.Color NameEdge => SignatureArt.Rgb(40, 70, 60);

	// Sound cues: the rain, the user's step and move, its cry, the rival's slip and
	// splash, and the speed boost after.
	public override CutawayCue[] Cues => new[]
	{
		CutawayCue.Sound(.02f, "DUN_Rain_Dance", .5f),
		CutawayCue.Sound(.30f, Flies ? "DUN_Fly" : "DUN_Tile_Step", .3f),
		CutawayCue.Sound(.70f, _kind == 0 ? "DUN_String_Shot" : _kind == 1 ? "DUN_Harden" : "DUN_Silver_Wind", .5f),
		CutawayCue.Cry(.76f, .85f),
		CutawayCue.Sound(1.09f, "DUN_Rain_Dance", .3f),
		CutawayCue.Sound(Slip, "DUN_Miss", .4f),
		CutawayCue.Sound(1.98f, "DUN_Surf", .3f),
		CutawayCue.Sound(1.81f, "DUN_Stat_Up", .5f), CutawayCue.Sound(2.93f, Flies ? "DUN_Tailwind" : "DUN_Speed_Up", .5f),
	};

	public override void Bake(Godot.Vector2I cells)
	{
		// The sizes must be set before the two bakes read them. BakeClose also sets _truck1,
		// _ground1 and _paddy1, which PaintClose depends on.
		_v1 = CloseCells(cells);
		_o2 = LayoutAt(cells);
		_width2 = cells.X + 4;
		_height2 = cells.Y + 4;
		BakeClose();
		BakeStage();
		// A fixed seed gives the same rain layout on every bake.
		var rng = new Random(17);
		var w = _v1.X + 4;
		var h = _v1.Y + 2;
		// One close-up drop per 40 texels of area; for example, 124 by 72 gives 223 drops.
		// Positions span w+20 by h+10, the same ranges DrawRain wraps over. Speeds run 150-210,
		// lengths 3-5, and a third of the drops are far.
		_rain1 = new (float, float, float, int, bool)[w * h / 40];
		for (var i = 0; i < _rain1.Length; i++)
			_rain1[i] = ((float)rng.NextDouble() * (w + 20), (float)rng.NextDouble() * (h + 10), 150f + (float)rng.NextDouble() * 60f, 3 + rng.Next(3), rng.Next(3) == 0);
		// The stage is sparser, one drop per 75 texels, but faster (230-320) and longer (4-7),
		// with two in five far.
		_rain2 = new (float, float, float, int, bool)[_width2 * _height2 / 75];
		for (var i = 0; i < _rain2.Length; i++)
			_rain2[i] = ((float)rng.NextDouble() * (_width2 + 40), (float)rng.NextDouble() * (_height2 + 20), 230f + (float)rng.NextDouble() * 90f, 4 + rng.Next(4), rng.Next(5) < 2);
	}

	// The far hills: a tree line, then rows of paddies stepping down, each a band of
	// water catching the light above its bund.
	static void Paddies(SignatureArt.Bake b, int top, float scale, int seed)
	{
		for (var x = 0; x < b.Width; x++)
		{
			// Dividing by scale stretches the sine pattern with the drawing, so the 1.6 stage
			// hills are a scaled-up version of the 1.0 close-up ones.
			var u = x / scale;
			// The ridge wobbles by up to 7*scale rows on two sines. The seed shifts both phases,
			// so each bake gets its own skyline.
			var ridge = top + (int)(scale * (4f * Mathf.Sin(u * .031f + seed) + 3f * Mathf.Sin(u * .077f + seed * 2)));
			// The crown is 2 to 5 rows times scale, hashed per block of 2*scale columns, so tree
			// tops rise and fall in small flat steps.
			var crown = (int)(scale * (2f + 3f * SpeedFx.Hash(x / Math.Max(1, (int)(2f * scale)), seed)));
			for (var y = ridge - crown; y < ridge + (int)(4f * scale); y++)
				b.Put(x, y, y < ridge - crown + 1 ? TreesLit : Trees);
			var row = ridge + 4f * scale;
			// Bands are added until the texture's bottom, and each is .7*scale deeper than the one
			// before, so lower rows read as nearer.
			for (var band = 0; row < b.Height; band++)
			{
				var depth = scale * (2.2f + .7f * band);
				var wave0 = scale * (1f + .6f * band) * Mathf.Sin(u * (.05f - .002f * band) + band * 1.7f + seed);
				// A band's bottom uses the wave of band+1, and the next band's top is the same
				// wave at the same row. Neighbouring bands therefore meet with no gap or overlap.
				var wave1 = scale * (1f + .6f * (band + 1)) * Mathf.Sin(u * (.05f - .002f * (band + 1)) + (band + 1) * 1.7f + seed);
				var y0 = (int)(row + wave0);
				var y1 = (int)(row + depth + wave1);
				// The bottom 30% of each band, at least one row, is the earth wall, with a single
				// FarBund row on top.
				var wall = Math.Max(1, (int)(depth * .3f));
				// The gold fades by .12 per band: band 8 keeps .04, and band 9 and beyond get
				// none.
				var glow = Mathf.Clamp(1f - band * .12f, 0f, 1f);
				for (var y = y0; y < y1; y++)
				{
					Godot.Color col;
					if (y >= y1 - wall)
						col = y == y1 - wall ? FarBund : FarWall;
					else
						col = SignatureArt.Mix(SignatureArt.Mix(Water, Silver, Mathf.Clamp((float)(y1 - wall - y) / Math.Max(1, y1 - wall - y0), 0f, 1f)), Gold, glow * (y < y0 + 2 ? .9f : .45f));
					b.Put(x, y, col);
				}
				row += depth;
			}
		}
	}

	// A dithered band of mist, thickest in its middle.
	static void MistBand(SignatureArt.Bake b, int y0, int y1, float most)
	{
		// A standard 4x4 ordered-dither threshold table with values 0 to 15.
		int[] bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
		for (var y = Math.Max(0, y0); y < Math.Min(b.Height, y1); y++)
		{
			// Density follows a half sine, zero at both edges and largest mid-band. With most =
			// .6, the middle rows fill cells whose threshold is below 9.1, which is 10 of every
			// 16.
			var d = Mathf.Sin(MathF.PI * (y - y0) / (y1 - y0)) * most;
			for (var x = 0; x < b.Width; x++)
				if (d * 16f > bayer[(y & 3) * 4 + (x & 3)] + .5f)
					b.Put(x, y, Mist);
		}
	}

	// The close-up: sky and far paddies behind, the near paddy, the bank and the leaf in front.
	void BakeClose()
	{
		var w = _v1.X + 4;
		var h = _v1.Y + 2;
		_truck1 = (int)(w * .16f);
		_ground1 = (int)(h * .82f);
		_paddy1 = (int)(h * .48f);
		// The back layer slides at half the truck, so it needs only half the truck's extra width.
		// The near layer below slides the full truck and gets all of it.
		var back = new SignatureArt.Bake(w + _truck1 / 2 + 4, h);
		back.Gradient(0, (int)(h * .24f), Sky);
		// Below 24% the sky is a flat Sky[4] that the paddies cover. It starts one row early so no
		// gap is left between the two fills.
		back.Gradient((int)(h * .24f) - 1, h, new[] { Sky[4], Sky[4] });
		Paddies(back, (int)(h * .22f), 1f, 3);
		MistBand(back, (int)(h * .3f), (int)(h * .42f), .6f);
		_back1 = back.Texture();

		var near = new SignatureArt.Bake(w + _truck1 + 4, h);
		for (var y = _paddy1; y < _ground1; y++)
		{
			var f = (float)(y - _paddy1) / (_ground1 - _paddy1);
			// The top 18% of the paddy turns from Gold to Silver, and the rest turns from Silver
			// to WaterDark toward the bank.
			var col = f < .18f ? SignatureArt.Mix(Gold, Silver, f / .18f) : SignatureArt.Mix(Silver, WaterDark, (f - .18f) / .82f);
			for (var x = 0; x < near.Width; x++)
				near.Put(x, y, col);
		}
		var row = 0;
		// Rows spread out toward the bank. The spacing grows from 4 to 10 rows, the column gap
		// from 6 to 14, and the height from 1 to 4. row*2 % gap staggers each row's columns.
		for (var y = _paddy1 + 2; y < _ground1 - 1; row++)
		{
			var f = (float)(y - _paddy1) / (_ground1 - _paddy1);
			var gap = 6 + (int)(8f * f);
			var tall = 1 + (int)(3f * f);
			for (var x = row * 2 % gap; x < near.Width; x += gap)
			{
				near.Line(new[] { new Godot.Vector2(x, y), new Godot.Vector2(x - 1, y - tall) }, Seedling);
				near.Line(new[] { new Godot.Vector2(x, y), new Godot.Vector2(x + 1, y - tall - 1) }, f > .5f ? SeedlingLit : Seedling);
			}
			// The step uses f from this row, so the spacing widens smoothly as f nears 1.
			y += 4 + (int)(6f * f);
		}
		for (var y = _ground1; y < h; y++)
			for (var x = 0; x < near.Width; x++)
			{
				var d = y - _ground1;
				// The top bank row is lit and the next one plain grass. Below that is earth with
				// about 8% mud specks, turning darker in the bottom 40%.
				var col = d == 0 ? GrassLit : d < 2 ? Grass : SpeedFx.Hash(x, y) < .08f ? Mud : d > (h - _ground1) * .6f ? EarthDark : Earth;
				// Rows 2-3 get a ragged grass fringe wherever a 2-column block hashes under .4.
				if (d >= 2 && d < 4 && SpeedFx.Hash(x / 2, 5) < .4f) col = Grass;
				near.Put(x, y, col);
			}
		// The leaf is painted into the near texture, so it slides with the truck along with the
		// bank.
		BakeLeaf(near);
		_near1 = near.Texture();
	}

	// The leaf: a blade on its stalk over where the user stands, its underside dark,
	// a lit band above the vein, side veins and a dark edge. Its outline also records
	// the sheltered columns.
	void BakeLeaf(SignatureArt.Bake near)
	{
		var w = _v1.X + 4;
		var h = _v1.Y + 2;
		// The leaf is laid out around the user's start. xOut is the same start x that CloseMid
		// uses, and the sprite size sets the blade's span.
		var size = Sprite.Bounds(0).Size;
		var xOut = Mathf.Round(w * Out);
		// The flyer's pose at t = .1 sets the leaf height for the flying form. Other forms take it
		// from the ground line minus the sprite height.
		var top = Flies ? CloseMid(.1f).Y - size.Y * .55f : _ground1 - size.Y;
		var tip = new Godot.Vector2(xOut + size.X * Shrug, top - 2f);
		// The tip sits Shrug*width to the right and 2 rows above the top. The stem sits the same
		// distance left and higher by up to 62% of the sprite height, capped at 30% of the view,
		// so the blade slopes down toward the tip.
		var stem = new Godot.Vector2(xOut - size.X * Shrug, top - Math.Min(size.Y * .62f, h * .3f));
		_tip = tip;
		var span = tip - stem;
		var len = span.Length();
		var width = len * .62f;
		// The half-width profile is zero at both ends, widest near the middle, and narrowed by up
		// to 30% toward the tip. At u = .5 it is width/2 * .85.
		float Half(float u) => width / 2f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(MathF.PI * u)), .75f) * (1f - .3f * u);
		var along = span / len;
		var side = new Godot.Vector2(along.Y, -along.X);
		// The perpendicular is flipped whenever it points down, so +side is always the blade's
		// upper edge.
		if (side.Y > 0f) side = -side;
		// The profile is measured from a root 20% of the length behind the stem, so the blade is
		// already wide where it meets the stalk.
		var root = stem - along * len * .2f;

		var outline = new System.Collections.Generic.List<Godot.Vector2>();
		// The outline runs along the upper edge from tip to root (points 0-24), then the stem
		// (point 25), then a lower edge at 32% of the half-width from root to tip (points 26-50).
		for (var s = 24; s >= 0; s--)
		{
			var u = s / 24f;
			outline.Add(root + (tip - root) * u + side * Half(u));
		}
		outline.Add(stem);
		for (var s = 0; s <= 24; s++)
		{
			var u = s / 24f;
			outline.Add(root + (tip - root) * u - side * Half(u) * .32f);
		}
		// The stalk rises from the ground 3 px right of the stem. A second, dark line a pixel
		// further right gives it a shadow side.
		near.Line(new[] { new Godot.Vector2(stem.X + 3f, _ground1), stem + along * 3f }, Stalk);
		near.Line(new[] { new Godot.Vector2(stem.X + 4f, _ground1), stem + along * 3f + new Godot.Vector2(1f, 0f) }, LeafDark);
		near.Polygon(outline, Leaf);

		// The underside polygon starts at the stem and takes the outline points that follow it
		// along the lower edge.
		var under = new System.Collections.Generic.List<Godot.Vector2> { stem };
		for (var s = 0; s <= 24; s++)
			under.Add(outline[25 + s]);
		near.Polygon(under, LeafDark);

		var lit = new System.Collections.Generic.List<Godot.Vector2>();
		for (var s = 0; s <= 24; s++)
		{
			var u = s / 24f;
			lit.Add(root + (tip - root) * u + side * Half(u) * .7f);
		}
		// The lit band is built from the upper edge and a line at 70% of the half-width.
		var upper = new System.Collections.Generic.List<Godot.Vector2>(outline.GetRange(0, 25));
		lit.Reverse();
		upper.AddRange(lit);
		near.Polygon(upper, LeafLit);

		near.Line(new[] { stem, tip }, Vein);
		// Five side veins at u = .27, .42, .57, .72 and .87. A long light vein runs toward the
		// upper edge and a short dark one toward the lower edge.
		for (var k = 1; k < 6; k++)
		{
			var u = .12f + k * .15f;
			var at = root + (tip - root) * u;
			var half = Half(u);
			near.Line(new[] { at, at + side * half * .85f + along * half * .5f }, Vein);
			near.Line(new[] { at, at - side * half * .28f + along * half * .3f }, LeafEdge);
		}
		// The first point is repeated so the edge line closes the outline.
		var edge = new System.Collections.Generic.List<Godot.Vector2>(outline) { outline[0] };
		near.Line(edge, LeafEdge);

		_shelter = new int[near.Width];
		Array.Fill(_shelter, -1);
		for (var k = 0; k + 1 < outline.Count; k++)
		{
			var a = outline[k];
			var b = outline[k + 1];
			// Each outline segment is sampled every .05 of its length, so steep segments still
			// mark every column they cross.
			for (var f = 0f; f <= 1f; f += .05f)
			{
				var p = a.Lerp(b, f);
				var col = (int)p.X;
				if (col >= 0 && col < _shelter.Length)
					_shelter[col] = Math.Max(_shelter[col], (int)p.Y);
			}
		}
	}

	// The stage: the sky, the far hills and the terraces, one bake each.
	void BakeStage()
	{
		var w = _width2;
		var h = _height2;
		// The texture is 12 rows taller than the stage to cover the sky's vertical parallax offset
		// in PaintStage.
		var sky = new SignatureArt.Bake(w, h + 12);
		sky.Gradient(0, _o2.Y + 40, Sky);
		sky.Gradient(_o2.Y + 40 - 1, sky.Height, new[] { Sky[4], Sky[4] });
		_sky2 = sky.Texture();
		// The extra 78 columns and 60 rows leave room for the hills' sideways and vertical
		// parallax slide.
		var hill = new SignatureArt.Bake(w + 70 + 8, h + 60);
		Paddies(hill, 36, 1.6f, 5);
		MistBand(hill, 96, 132, .55f);
		_hill2 = hill.Texture();
		var terraces = new SignatureArt.Bake(TerraceW, TerraceH);
		// Terraces -2 through 7 make ten treads of 80, or 800 columns, which fits the 808-wide
		// texture.
		for (var i = TerraceFrom; i < Steps; i++)
			Terrace(terraces, i);
		_terraces2 = terraces.Texture();
	}

	static float Rim(int i) => Rim0 - i * Riser;
	static float WallX(int i) => Wall0 + i * Tread;

	// The slope's own shader, shared by the bake and the stage tops the rain lands on.
	static (Godot.Color, bool) Slope(int x, int y)
	{
		// The row coordinate is warped by sines in x, with a y-scaled term that bends more lower
		// down, so the bands curve across the slope.
		var glob = y + 6f * Mathf.Sin(x * .016f + .4f) + 3f * Mathf.Sin(x * .041f + 1.3f) + y * .08f * Mathf.Sin(x * .009f);
		var band = (int)Mathf.Floor(glob / 24f);
		var k = Mathf.PosMod(glob, 24f);
		// Each 24-row band holds 13 rows of water, 2 of grass and 9 of stone. The bool is true
		// only on water, and PaintStage uses it to allow ripples.
		if (k < 13f)
		{
			var f = k / 13f;
			var c = f < .18f ? SignatureArt.Mix(WaterDark, Water, f / .18f) : SignatureArt.Mix(Silver, Gold, Mathf.Clamp((f - .18f) * 1.5f, 0f, 1f));
			// Seedlings stand every sixth column, shifted by 3 per band, on rows with k%4 == 2 (k
			// = 2, 6 or 10). Only the k = 10 row is lit.
			if (Mathf.PosMod(x + band * 3, 6) == 0 && ((int)k % 4) == 2) c = (int)k > 6 ? SeedlingLit : Seedling;
			return (c, true);
		}
		if (k < 15f) return (k < 14f ? GrassLit : Grass, false);
		var s = k - 15f;
		var row = (int)(s / 3f);
		// Stones are 7 columns wide and staggered by 5 per 3-row course and 11 per band.
		var seamX = (x + row * 5 + band * 11) / 7;
		var c2 = SpeedFx.Hash(seamX, row + band * 3) < .45f ? SignatureArt.Mix(StoneC, Moss, .55f) : SpeedFx.Hash(seamX, band) < .5f ? FarWall : SignatureArt.Mix(Stone, Moss, .3f);
		// Darkens every third row and each stone's seam column as mortar, and shades the bottom
		// row of the band.
		if ((int)s % 3 == 2 || (x + row * 5 + band * 11) % 7 == 0) c2 = SignatureArt.Mix(c2, StoneDeep, .45f);
		if (s >= 8f) c2 = SignatureArt.Mix(c2, StoneDeep, .5f);
		return (c2, false);
	}

	// The terrace's highest point under a screen column (rain, presumed straight down).
	static float Skyline(float x) => Rim((int)Mathf.Floor((x - Wall0) / Tread)) + 3f + Riser;

	// One terrace: its bund face, seedlings, grass crown, stone riser and the slope below.
	static void Terrace(SignatureArt.Bake b, int i)
	{
		// Texture x for terrace i. Terrace TerraceFrom starts at 0, so each later one sits Tread
		// further right.
		var x0 = (i - TerraceFrom) * Tread;
		var x1 = x0 + Tread;
		// Texture row of the rim. Terrace 0 gives 152 + 64 = 216, and terrace 7 gives 20, which
		// still leaves the 10 face rows above it inside the texture.
		var top = (int)Rim(i) - TerraceTop;
		var bot = top + 3 + Riser;
		// Texture column 0 is world x WallX(TerraceFrom). Adding xL and TerraceTop hands Slope
		// world coordinates, the same ones PaintStage tests ripples against.
		var xL = (int)WallX(TerraceFrom);
		void Line(int x, int y, Godot.Color c) => b.Put(x, y, c);
		// The nearer bund's face: light to shadow down its height, so the cut says
		// where the light comes from.
		var face = new[] { Gold, Gold,
			SignatureArt.Mix(Gold, Silver, .5f), Silver, Silver, SignatureArt.Mix(Silver, Water, .5f), Water, Water, WaterDark, WaterDark };
		for (var y = top - 10; y < top; y++)
			for (var x = x0 + 2; x < x1; x++) Line(x, y, face[y - top + 10]);
		// Seedlings in two rows along the crown.
		foreach (var (y, w, step) in new[] { (top - 7, 3, 4), (top - 2, 5, 5) })
			for (var x = x0 + 4 + (y + i) % step; x < x1 - 1; x += step)
			{
				// The darker stroke leans left, and the lit one leans right and rises one pixel
				// higher.
				b.Line(new[] { new Godot.Vector2(x, y), new Godot.Vector2(x - 1, y - w + 1) }, Seedling);
				b.Line(new[] { new Godot.Vector2(x, y), new Godot.Vector2(x + 1, y - w) }, SeedlingLit);
			}
		for (var y = top; y < top + 3; y++)
			for (var x = x0; x < x1; x++) Line(x, y, y == top ? GrassLit : Grass);
		// The riser's masonry, row by row.
		var y0 = top + 3;
		for (var row = 0; y0 < bot; row++)
		{
			// Courses are 4 to 6 rows tall, hashed per row and terrace, and clipped at the riser's
			// bottom.
			var y1 = Mathf.Min(bot, y0 + 4 + (int)(SpeedFx.Hash(row, i * 7 + 1) * 3f));
			// Each course starts up to 7 px left of the tread so the vertical joints stagger. The
			// xx loop clips the overhang.
			var x = x0 - (int)(SpeedFx.Hash(row, i) * 8f);
			for (var c = 0; x < x1; c++)
			{
				// Stones are 5 to 13 columns wide.
				var cw = 5 + (int)(SpeedFx.Hash(c + row * 31, i + 3) * 9f);
				var rnd = SpeedFx.Hash(c, row + i * 13);
				// About 30% Stone, 30% StoneB, 25% StoneC and 15% mossy.
				var stone = rnd < .3f ? Stone : rnd < .6f ? StoneB : rnd < .85f ? StoneC : SignatureArt.Mix(StoneC, Moss, .6f);
				// Half the stones in the top two courses, under the grass, are mossed over.
				if (row < 2 && SpeedFx.Hash(c + 5, row + i) < .5f) stone = SignatureArt.Mix(stone, Moss, .7f);
				for (var yy = y0; yy < y1; yy++)
					for (var xx = Math.Max(x, x0); xx < Math.Min(x + cw, x1); xx++)
					{
						var col = yy == y0 ? SignatureArt.Mix(stone, StoneLit, .6f) : stone;
						// Mortar fills the stone's bottom row, its right column and its top-left
						// corner pixel.
						if (yy == y1 - 1 || xx == x + cw - 1 || (xx == x && yy == y0)) col = Mortar;
						// About one 2-column strip in ten is darkened down the whole riser as a
						// wet streak, leaving mortar untouched.
						if (SpeedFx.Hash(xx / 2 + i * 13, 3) < .1f && col != Mortar) col = SignatureArt.Mix(col, Wet, .6f);
						// The two leftmost columns of each tread are lit as its edge, which
						// overrides everything above.
						if (xx < x0 + 2) col = xx == x0 ? StoneLit : SignatureArt.Mix(StoneLit, col, .5f);
						b.Put(xx, yy, col);
					}
				x += cw;
			}
			y0 = y1;
		}
		// Grass hanging over the riser, a few tufts, and the slope below, in shadow
		// at its top.
		for (var xx = x0; xx < x1; xx++)
			if (SpeedFx.Hash(xx / 2, i + 50) < .45f)
				for (var yy = top + 3; yy < top + 4 + (int)(SpeedFx.Hash(xx, i + 9) * 3f); yy++)
					b.Put(xx, yy, Grass);
		// Two small grass tufts per terrace, placed by hash on the slope below the riser.
		for (var k = 0; k < 2; k++)
		{
			var fx = x0 + 10 + (int)(SpeedFx.Hash(i, k + 20) * 60f);
			var fy = top + 12 + (int)(SpeedFx.Hash(k, i + 20) * 12f);
			b.Line(new[] { new Godot.Vector2(fx, fy), new Godot.Vector2(fx - 3, fy - 3) }, Grass);
			b.Line(new[] { new Godot.Vector2(fx, fy), new Godot.Vector2(fx + 3, fy - 2) }, GrassLit);
			b.Line(new[] { new Godot.Vector2(fx, fy), new Godot.Vector2(fx, fy - 4) }, Moss);
		}
		for (var yy = bot; yy < b.Height; yy++)
			for (var xx = x0; xx < x1; xx++)
			{
				// The slope below the riser is shaded the same way the ripples test it. Its top
				// two rows are half shadowed.
				var f = Slope(xx + xL, yy + TerraceTop).Item1;
				Line(xx, yy, yy < bot + 2 ? SignatureArt.Mix(f, StoneDeep, .5f) : f);
			}
	}

	// Slanted rain streaks, near and far, skipping those where dry says so.
	static void DrawRain(PixelPen pen, (float X, float Y, float Speed, int Len, bool Far)[] drops, int w, int h, float t, float shift, Func<Godot.Vector2, bool>? dry = null)
	{
		// Every streak leans 0.16 to the side per unit down.
		var dir = new Godot.Vector2(.16f, 1f).Normalized();
		foreach (var r in drops)
		{
			// x wraps over w+20 and y over h+10, offset by -10 and -5, so drops leave and re-enter
			// off screen. The camera shift moves far drops at 60% of the near rate, for depth.
			var x = Mathf.PosMod(r.X + dir.X * r.Speed * t - shift * (r.Far ? .6f : 1f), w + 20f) - 10f;
			var y = Mathf.PosMod(r.Y + dir.Y * r.Speed * t, h + 10f) - 5f;
			var head = new Godot.Vector2(Mathf.Floor(x), Mathf.Floor(y));
			// Only the head is tested, so a streak whose head is dry is drawn whole.
			if (dry != null && dry(head)) continue;
			// Far streaks are one texel shorter.
			var tail = head - dir * (r.Far ? r.Len - 1 : r.Len);
			pen.Line(tail, head, r.Far ? RainB with { A = .45f } : RainA with { A = .7f });
		}
	}

	// The close-up's camera truck, eased in as the user walks out.
	float Truck1(float t) => Mathf.Round(_truck1 * SignatureArt.EaseBoth((t - Out) / .44f));

	/// <summary>
	/// Returns the sprite's centre in close-up texture space at time t. PaintClose subtracts the
	/// truck, and BakeLeaf samples it once to place the leaf.
	/// </summary>
	Godot.Vector2 CloseMid(float t)
	{
		var w = _v1.X + 4;
		var h = _v1.Y + 2;
		var xOut = Mathf.Round(w * Out);
		var xMid = xOut + Mathf.Round(w * .30f);
		var u = SignatureArt.EaseBoth((t - Out) / .30f);
		// Centre y that puts the bottom of frame 0's bounds on the 82% ground line.
		var foot = h * .82f - _foot + Sprite.Size.Y / 2f;
		switch (_kind)
		{
			case 1:
			{
				// METAPOD: two hops in under the leaf, a small arc each.
				const float back = .41f;
				// Two hops: from Out to .41 to the halfway x, then from .41 to OutTo on to xMid,
				// each with its own 0-1 fraction.
				var fallF = t < back ? (t - Out) / (back - Out) : (t - back) / (OutTo - back);
				// Each arc is 24*f*(1-f), peaking 6 px up. At t = .335, f = .5 gives the full 6.
				var d = t > Out && t < OutTo ? 24f * fallF * (1f - fallF) : 0f;
				return new Godot.Vector2(Mathf.Round(t < back
					? Mathf.Lerp(xOut, (xOut + xMid) / 2f, Mathf.Clamp(fallF, 0f, 1f))
					: Mathf.Lerp((xOut + xMid) / 2f, xMid, Mathf.Clamp(fallF, 0f, 1f))),
					Mathf.Round(foot - d));
			}
			case 2:
				// The flyer hovers 29% of the height above the ground, rising 6 px as it moves and
				// bobbing 2 px on a sine.
				return new Godot.Vector2(Mathf.Round(Mathf.Lerp(xOut, xMid, u)), Mathf.Round(h * .82f - h * .29f - 6f * u + 2f * Mathf.Sin(t * 9f)));
			default:
				// The walker drops 1 px on every other step at rate 8, only while walking between
				// Out and OutTo.
				return new Godot.Vector2(Mathf.Round(Mathf.Lerp(xOut, xMid, u)), Mathf.Round(foot - (t > Out && t < OutTo && SignatureArt.Step(t, 8f) % 2 == 0 ? 1 : 0)));
		}
	}

	// The shrug's one-texel startle: a shudder under the leaf, then back at rest.
	public override Godot.Vector2I CloseView(float t)
	{
		// The rest offset (2,1) is half the 4 and 2 texels of padding on the close-up size. For
		// .12 s after Shrug the offset is jolted on steps at rate 30.
		return t >= Shrug && t < Shrug + .12f
			? new Godot.Vector2I(2 + Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1), 1 + Jolt(SignatureArt.Step(t, 30f) % 3 == 0 ? 1 : 0))
			: new Godot.Vector2I(2, 1);
	}

	public override void PaintClose(Godot.CanvasItem c, float t)
	{
		var w = _v1.X + 4;
		var h = _v1.Y + 2;
		var pen = Pen(c);
		var truck = Truck1(t);
		// The back layer slides at half the truck and the near layer at the full truck, which
		// gives the parallax.
		c.DrawTexture(_back1, new Godot.Vector2(-Mathf.Round(truck * .5f), 0f));
		c.DrawTexture(_near1, new Godot.Vector2(-truck, 0f));

		// Ripples on the paddy, one ring per drop.
		var n = w / 5;
		// Each ring's life restarts 2.2 times a second. armed counts restarts, and each new count
		// picks a fresh position. For example, t = 1 with a hash of .3 gives 2.5: life .5, armed
		// 2.
		for (var k = 0; k < n; k++)
		{
			var life = Mathf.PosMod(t * 2.2f + SpeedFx.Hash(k, 1), 1f);
			var armed = (int)(t * 2.2f + SpeedFx.Hash(k, 1));
			var x = SpeedFx.Hash(k, armed + 3) * (w + _truck1) - truck;
			var f = SpeedFx.Hash(armed, k + 5);
			var y = Mathf.Lerp(_paddy1 + 3, _ground1 - 2, f);
			// f places the ring from the paddy's top to the bank. Lower rings grow wider and
			// taller, so nearer ripples look larger.
			pen.Ring(new Godot.Vector2(Mathf.Round(x), Mathf.Round(y)), new Godot.Vector2(1f + (2f + 4f * f) * life, .5f + (1f + 1.5f * f) * life), Bead with { A = .7f * (1f - life) });
		}
		// Splashes on the bank, none under the leaf.
		for (var k = 0; k < 6; k++)
		{
			var x = SpeedFx.Hash(SignatureArt.Step(t, 9f) + k * 3, k) * (w + 10) - 5f;
			// Screen x plus the truck gives the near-texture column. Any column the leaf covers
			// gets no bank splash.
			if (_shelter.Length > 0 && x + truck >= 0 && x + truck < _shelter.Length && _shelter[(int)(x + truck)] >= 0) continue;
			Weather.Draw(c, (SignatureArt.Step(t, 18f) + k) % 2 == 0 ? Splash : Spray, new Godot.Vector2(Mathf.Round(x), _ground1 + 1), 46, false, color: Godot.Colors.White with { A = .7f });
		}

		var tip = _tip - new Godot.Vector2(truck, 0);

		// Water running off the leaf's tip and splashing below.
		for (var g = 0; g < 6; g++)
		{
			// Six drops, 9 px apart, fall at 110 px/s and wrap over the height from the tip to the
			// ground.
			var y = Mathf.PosMod(t * 110f + g * 9, _ground1 - tip.Y);
			var p = new Godot.Vector2(tip.X, tip.Y + y).Floor();
			pen.Line(p, new Godot.Vector2(tip.X, tip.Y + y + 2f).Floor(), Bead with { A = .85f });
		}
		Weather.Draw(c, SignatureArt.Step(t, 15f) % 2 == 0 ? Splash : Spray, new Godot.Vector2(tip.X, _ground1 + 1), 46, false);

		// Frame rate: 48 for the flyer during its shrug until 1.02, 12 for caterpie, and 24
		// otherwise.
		var frame = SignatureArt.Step(t, _kind == 2 && t >= Shrug && t < 1.02f ? 48 : _kind == 0 ? 12 : 24);
		var mid = CloseMid(t) - new Godot.Vector2(truck, 0f);
		// Caterpie's shudder alternates x by 1 px at rate 30 for .2 s after Shrug.
		if (_kind == 0 && t >= Shrug && t < 0.92f) mid.X += SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1; // the shudder
		// Top-left corner of the sprite. Top-edge offsets from Tops are added to it.
		var at = (mid - (Godot.Vector2)Sprite.Size / 2f).Floor();
		Sprite.Draw(c, frame, at, Godot.Colors.White);

		// Before the shrug, beads gather on her back and slide off.
		var tops = Tops(frame);
		if (t >= .38f && t < Shrug && tops.Length > 0)
		{
			// One more bead every .018 s from .38 (Out + .12), capped at 18. At t = .5, (.5 -
			// .38)/.018 = 6.7 gives 6 beads.
			var count = Math.Min(18, (int)((t - Out - .12f) / .018f));
			for (var k = 0; k < count; k++)
			{
				var (dot, vel) = tops[(int)(SpeedFx.Hash(k, 77) * tops.Length)];
				var life = Mathf.PosMod((t - Out) * 3f + SpeedFx.Hash(k, 78), 1f) * 2f;
				// Each bead starts half a normal inside the edge and slides up to 2 px down and
				// along the normal's x as life runs from 0 to 2.
				pen.Dot((at + dot - vel * .5f + new Godot.Vector2(vel.X * life, life)).Floor(), Bead with { A = 1f });
			}
		}

		// The shrug throws the beads off, then each form's own flourish.
		if (t >= Shrug)
		{
			var k2 = t - Shrug;
			for (var k = 0; k < 22 && tops.Length > 0; k++)
			{
				var (dot, vel) = tops[(int)(SpeedFx.Hash(k, 77) * tops.Length)];
				// Beads fly out along their normals and fall on a parabola, -24*k2 + 140*k2²,
				// which peaks about .086 s after the shrug. They fade out over .4 s.
				var p = at + dot + vel * (18f * k2 + 6f * SpeedFx.Hash(k, 3) * k2 * 10f) + new Godot.Vector2(0f, -24f * k2 + 140f * k2 * k2);
				if (k2 < .4f) pen.Dot(p.Floor(), Bead with { A = 1f - k2 / .4f }, 1);
			}
			// For the first .16 s, three top points burst: Splash before .08 s, Spray after.
			if (k2 < .16f)
				for (var k = 0; k < 3 && tops.Length > 0; k++)
					Weather.Draw(c, k2 < .08f ? Splash : Spray, (at + tops[(int)(SpeedFx.Hash(k, 90) * tops.Length)].Item1 - new Godot.Vector2(0f, 2f)).Floor(), 46, false);
			switch (_kind)
			{
				case 1:
				{
					// Two white flashes: one full at the shrug fading over .1 s, and a second at
					// 70% peaking .16 s in and .06 s wide.
					var flash = Mathf.Max(0f, 1f - k2 / .10f) + Mathf.Max(0f, 1f - Mathf.Abs(k2 - .16f) / .06f) * .7f;
					if (flash > 0f) Sprite.Draw(c, frame, at, Godot.Colors.White with { A = Mathf.Min(1f, flash) * .8f }, flash: true);
					// The glint sits a third of the way through the top list and switches to
					// Twinkle after .2 s.
					if (k2 < .4f && tops.Length > 0) Weather.Draw(c, k2 < .2f ? Glint : Twinkle, (at + tops[tops.Length / 3].Item1).Floor(), 48, false);
					break;
				}
				case 2:
					for (var k = 0; k < 16; k++)
					{
						var drop = k2 * (10f + 8f * SpeedFx.Hash(k, 5));
						// Scales start at random points across the body's upper half, fall 10-18
						// px per second and sway 2 px.
						var p = at + new Godot.Vector2(Sprite.Size.X * (.1f + .8f * SpeedFx.Hash(k, 6)), Sprite.Size.Y * (.15f + .4f * SpeedFx.Hash(k, 7)) + drop) + new Godot.Vector2(2f * Mathf.Sin(t * 8f + k), 0);
						// Each scale skips every third step of its own 15-18 rate, so they
						// flicker, and they fade over .8 s.
						if (k2 < .8f && SignatureArt.Step(t, 15 + k % 4) % 3 != 0)
							pen.Dot(p.Floor(), _scales with { A = 1f - k2 / .8f }, 1);
					}
					if (k2 < .3f)
						Weather.Draw(c, SignatureArt.Step(t, 10f) % 2 == 0 ? Glint : Twinkle, (at + new Godot.Vector2(Sprite.Size.X * .75f, Sprite.Size.Y * .2f)).Floor(), 48, false);
					break;
			}
		}
		// Beads running over her back, thicker after the shrug.
		if (t >= .82f) Bounces(pen, frame, at, t, 2);
		else if (t >= .38f) Bounces(pen, frame, at, t, 1);

		// The rain, held off below the leaf.
		DrawRain(pen, _rain1, w, h, t, truck, p => { var col = (int)(p.X + truck); return col >= 0 && col < _shelter.Length && _shelter[col] >= 0 && p.Y > _shelter[col]; });
	}

	// The stage camera runs down the slope.
	static Godot.Vector2 Camera(float t)
	{
		// Starts at StageFrom and reaches the end of its run 1.9 s later, clamped after.
		var u = Mathf.Clamp((t - StageFrom) / 1.9f, 0f, 1f);
		var x = CamFrom + CamRun * u;
		// y follows the slope so the camera tracks along the terraces.
		return new Godot.Vector2(x, CamY0 - x * Riser / Tread);
	}
	float Along(float t)
	{
		// Cruise speed per form in px/s. After ExitFrom it adds 420*a + 2000*a², so .1 s past exit
		// adds 42 + 20 = 62 px.
		var d = _kind switch { 0 => 180f, 1 => 130f, _ => 150f };
		var a = Math.Max(0f, t - ExitFrom);
		return d * (t - StageFrom) + 420f * a + 2000f * a * a;
	}
	// The user's foot and heading at time t: down the terraces after the move.
	(Godot.Vector2 Pos, float Rot, float Spray2) TerracePose(float t)
	{
		var a = Along(t);
		var r = Sprite.Size.Y / 2f;
		// Offset from the sprite's centre to its foot row. Poses give world foot points, and this
		// turns them into centres.
		var foot = _foot - r;
		switch (_kind)
		{
			case 0: // CATERPIE: along each tread, then down each riser.
			{
				var sx = 0f;
				var landed = 0f;
				// Alternates tread and riser up to 40 terraces, using up the distance a as it
				// goes. On a riser the sprite turns to -90° over the first 6 px of the climb, and
				// turns back over the first 6 px of the next tread.
				for (var i = 0; i < 40; i++)
				{
					var run = WallX(i + 1) - foot - sx;
					if (a <= run)
					{
						landed = i > 0 ? -MathF.PI / 2 * Mathf.Clamp(1f - a / 6f, 0f, 1f) : 0f;
						return (new Godot.Vector2(sx + a, Rim(i) - foot), landed, -1f);
					}
					a -= run;
					sx += run;
					if (a <= Riser)
						return (new Godot.Vector2(sx, Rim(i) - foot - a), -MathF.PI / 2 * Mathf.Clamp(a / 6f, 0f, 1f), -1f);
					a -= Riser;
				}
				return (new Godot.Vector2(sx, Rim(39)), 0f, -1f);
			}
			case 1: // METAPOD: hops from landing to landing, an arc each.
			{
				static (float X, int Terrace) Landing(int k) =>
					k == 0 ? (WallX(0) + 52f, 0) : (WallX((k + 1) / 2) + (k % 2 == 1 ? 16 : 52), (k + 1) / 2);
				// At most 80 hops are walked before the fallback pose.
				for (var i = 0; i < Tread; i++)
				{
					var (from, terraceA) = Landing(i);
					var (landing, terraceB) = Landing(i + 1);
					var run = landing - from;
					if (a <= run)
					{
						var f = a / run;
						var rimFrom = Rim(terraceA);
						var rimTo = Rim(terraceB);
						// Arcs rise 10 px plus 60% of any change in rim height. A hop between
						// terraces (28 px) peaks at 26.8, and the 4f(1-f) factor puts the peak at
						// mid-hop.
						var amp = 10f + Math.Max(0f, rimFrom - rimTo) * .6f;
						var y = Mathf.Lerp(rimFrom, rimTo, f) - amp * 4f * f * (1f - f);
						// The third value counts 0 to 1 over the first 20% of each hop after the
						// first, and PaintStage draws a landing splash from it. Any other time it
						// is -1, which means no splash.
						return (new Godot.Vector2(from + a, y - foot), .15f * Mathf.Sin(MathF.PI * f), f < .2f && i > 0 ? f / .2f : -1f);
					}
					a -= run;
				}
				return (new Godot.Vector2(0f, 0f), 0f, -1f);
			}
			default: // BUTTERFREE: flies down along the slope.
			{
				var drop = a;
				// The flyer's x is the distance travelled. y drops along the 28/Tread slope, 46 px
				// above the rim line, with a 4 px sine bob.
				return (new Godot.Vector2(drop, Rim0 - drop * 28f / Tread - 46f + 4f * Mathf.Sin(t * 5f)), 0f, -1f);
			}
		}
	}
	static (Godot.Vector2 Pos, float Rot) RivalPose(float t)
	{
		// The rival stands 10 px before its wall, on the rim of the terrace before it.
		var a = WallX(RivalWall) - 10f;
		var rim = Rim(RivalWall - 1);
		const float lift = 10f;
		// The rival bobs at the riser's edge, slips and falls, then lies still.
		if (t < Slip)
			return (new Godot.Vector2(a, rim - lift - 8f - 4f * Mathf.Abs(Mathf.Sin(t * 8f))), -MathF.PI / 2 + .15f * Mathf.Sin(t * 16f));
		// After the slip it drops from 12 px over .14 s on a squared curve while rotating upright.
		// It then slides 8 px left over .1 s and rocks gently, 7 px above the rim.
		var u = t - Slip;
		if (u < .14f)
			return (new Godot.Vector2(a, rim - lift - 12f * (1f - u / .14f) * (1f - u / .14f)), -MathF.PI / 2 * (1f - u / .14f));
		return (new Godot.Vector2(a - 8f * Math.Min(1f, (u - .14f) / .10f), rim - 7f), .10f * Mathf.Sin(t * 5f));
	}
	// The terrace's stage: the bakes, the camera and the loops drawn in the same
	// order every frame.
	public override void PaintStage(Godot.CanvasItem c, float t)
	{
		var o = _o2;
		var pen = Pen(c);
		var w = _width2;
		var h = _height2;
		var cam = Camera(t);
		// Maps world points to stage screen points: the origin plus the world point minus the
		// camera.
		Godot.Vector2 Screen(Godot.Vector2 world) => o + world - cam;

		// The sky and the far hills, each slid back its share of the camera's move.
		c.DrawTexture(_sky2, new Godot.Vector2(0f, Mathf.Round(-4f + (CamY0 - cam.Y) * .10f)));
		c.DrawTexture(_hill2, new Godot.Vector2(Mathf.Round(-(cam.X - CamFrom) * .35f) - 4f, Mathf.Round(o.Y + 8 - 14f + (CamY0 - cam.Y) * .35f)));

		// The mist under the bunds, drifting across the move.
		for (var k = 0; k < 3; k++)
		{
			// Three ovals drift at different speeds and wrap over w+160, so they leave fully
			// before coming back.
			var x = Mathf.PosMod(k * 140 + t * (6 + 3 * k) - (cam.X - CamFrom) * .5f, w + 160f) - 80f;
			pen.Oval(new Godot.Vector2(x, o.Y + 70 + 26 * k + (CamY0 - cam.Y) * .5f).Floor(), new Godot.Vector2(70, 5), Mist with { A = .3f });
		}
		// The terraces.
		c.DrawTexture(_terraces2, Screen(new Godot.Vector2(WallX(TerraceFrom), TerraceTop)).Floor());

		// Drops on each crown and a trickle down each riser.
		for (var i = 0; i < Steps; i++)
		{
			var at = Screen(new Godot.Vector2(WallX(i), Rim(i)));
			// Terraces well outside the view are skipped.
			if (at.Y < -10f || at.Y > h + 40 || at.X > w + 10 || at.X + Tread < -10f) continue;
			for (var k = 0; k < 5; k++)
			{
				// Five beads per crown jump to new hashed spots at rate 12. Each also blinks
				// between two rows on odd and even steps.
				var life = SignatureArt.Step(t, 12f) + k * 5;
				var x = at.X + 4 + SpeedFx.Hash(life + i * 31, k) * (Tread - 6);
				pen.Dot(new Godot.Vector2(x, at.Y - 4 - life % 2).Floor(), Bead with { A = .8f }, 1);
				pen.Dot(new Godot.Vector2(x + 1, at.Y - 5).Floor(), Bead with { A = .5f }, 1);
			}
			// One trickle per riser, at a hashed x: 3-pixel dashes with 3-pixel gaps moving down
			// at 90 px/s over 27 px, fading with depth.
			var bug = at.X + 14 + SpeedFx.Hash(i, 2) * (Tread - 34);
			for (float b = 3; b < 30; b++)
				if (Mathf.PosMod(b - t * 90f, 6f) < 3)
					pen.Dot(new Godot.Vector2(bug + (b > 4 ? 1 : 0), at.Y + b).Floor(), Bead with { A = .8f * (1f - b / 30f) }, 1);
		}
		// Ripples on the wet paddies.
		for (var k = 0; k < 26; k++)
		{
			var life = Mathf.PosMod(t * 2.4f + SpeedFx.Hash(k, 1), 1f);
			var armed = (int)(t * 2.4f + SpeedFx.Hash(k, 1));
			// Ripple points are hashed across the view in world space.
			var world = new Godot.Vector2(cam.X - o.X + SpeedFx.Hash(k, armed + 3) * w, cam.Y - o.Y + SpeedFx.Hash(armed, k + 5) * h).Floor();
			// Ripples just below the skyline or above it are skipped. Then only points whose slope
			// colour is water get one.
			if (world.Y < Skyline(world.X) + 2f) continue;
			if (!Slope((int)world.X, (int)world.Y).Item2) continue;
			var p = Screen(world);
			pen.Ring(p, new Godot.Vector2(1f + 4 * life, .5f + 1.2f * life), Bead with { A = .7f * (1f - life) });
		}

		// The rival: the slip's splash, the fall, then dazed beads circling his head.
		var (rivalPos, rivalRot) = RivalPose(t);
		var rp = Screen(rivalPos);
		var rival = rp.Floor();
		// Splash ring and sprite from .12 to .40 s after the slip, with u running 0 to 1 across
		// that window.
		if (t >= Slip + .12f && t < Slip + .40f)
		{
			var u = (t - Slip - .12f) / .28f;
			pen.Ring(rival + new Godot.Vector2(0f, 7), new Godot.Vector2(6f + 18f * u, 1f + 2f * u), Bead with { A = 1f - u });
			Weather.Draw(c, u < .5f ? Splash : Spray, rival + new Godot.Vector2(0, 8), 46, false);
		}
		c.DrawSetTransform(rival, rivalRot, Godot.Vector2.One);
		// The legs step at 14 before the slip and at 4 after it. The rim copy is drawn a pixel
		// higher.
		Critter(pen, new Godot.Vector2(0, -1), SignatureArt.Step(t, t < Slip ? 14 : 4) % 2, RivalRim);
		Critter(pen, Godot.Vector2.Zero, SignatureArt.Step(t, t < Slip ? 14 : 4) % 2, RivalBody);
		// Resets the transform so later drawing is not rotated.
		c.DrawSetTransform(Godot.Vector2.Zero, 0f, Godot.Vector2.One);
		// Three beads, 120° apart, circle 14 px above the rival until 2.74.
		if (t >= Slip + .20f && t < 2.74f)
			for (var k = 0; k < 3; k++)
			{
				var armed = t * 6f + k * Mathf.Tau / 3f;
				pen.Dot((rival + new Godot.Vector2(10f * Mathf.Cos(armed), -14f + 3f * Mathf.Sin(armed))).Floor(), Bead with { A = 1f }, 1);
			}

		// The user: walking down the terraces.
		var (pos, rot, peeked) = TerracePose(t);
		var screenAt = Screen(pos);
		var mid = screenAt.Floor();
		var frame = SignatureArt.Step(t, _kind == 0 ? 12 : 24);
		// A splash on each landing.
		if (peeked >= 0 && peeked < 1)
			Weather.Draw(c, peeked < .5f ? Splash : Spray, mid + new Godot.Vector2(0, _foot - Sprite.Size.Y / 2f), 46, false);
		if (_kind == 2)
			for (var k = 0; k < 10; k++) // scales trailing behind the flight
			{
				// Each scale samples the pose .04 s further back. It sits lower the older it is
				// and is jittered up to 15 px sideways.
				var back = .04f * (k + 1);
				var t2 = TerracePose(t - back).Item1;
				var p2 = Screen(t2) + new Godot.Vector2((SpeedFx.Hash(k, SignatureArt.Step(t, 8f)) - .5f) * 30, 8 + 40f * back);
				if (SignatureArt.Step(t, 12 + k % 3) % 3 != 0)
					pen.Dot(p2.Floor(), _scales with { A = 1f - k / 10f }, 1);
			}
		var half = (Godot.Vector2)Sprite.Size / 2f;
		var offset = -half.Floor();
		// Rotation is about the sprite's centre, so the sprite is drawn at minus half its size.
		// Beads share the transform, so they turn with it.
		c.DrawSetTransform(mid, rot, Godot.Vector2.One);
		Sprite.Draw(c, frame, offset, Godot.Colors.White);
		Bounces(pen, frame, offset, t, 2);
		c.DrawSetTransform(Godot.Vector2.Zero, 0f, Godot.Vector2.One);

		// The stage's rain, run with the layers' share of the camera's move.
		DrawRain(pen, _rain2, w, h, t, cam.X - CamFrom);
	}

	// The rival's silhouette: body, head, two ears, a tail and four legs.
	static void Critter(PixelPen pen, Godot.Vector2 mid, int step, Godot.Color c)
	{
		// Points relative to the centre, floored to whole texels. The head is at the right, and
		// the tail leans back to the left.
		Godot.Vector2 P(float x, float y) => (mid + new Godot.Vector2(x, y)).Floor();
		pen.Oval(mid, new Godot.Vector2(9, 5), c);
		pen.Disc(P(9, -4), 5, c);
		pen.Polygon(new[] { P(6, -7), P(7, -14), P(10, -8) }, c);
		pen.Polygon(new[] { P(10, -8), P(14, -13), P(13, -6) }, c);
		pen.Line(P(-8, -1), P(-14, -6), c, 2);
		foreach (var (x, len) in new[] { (-6f, 0), (-2f, 1), (4f, 1), (7f, 0) })
			pen.Line(P(x, 3), P(x + ((len + step) % 2 == 0 ? 3 : -2), 9), c, 2);
	}
}
