using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>The four-armed heave: the climber squares up on a wet floor, springs,
/// and hauls itself up a rain-soaked granite wall one heave at a time, then goes
/// over the lip and lands on the rim of a benched pit.</summary>
public sealed class FourArmHeaveScene : CutawayScene
{
	// One table, read together; see ShadowPunchScene's file comment for why these
	// are declared rather than computed.
	private const float Glint = 0.6f;      // First hold.
	private const float Spring = 0.84f;    // Off the floor.
	private const float Climb = 1.1f;      // Heaving begins.
	private const float Over = 2.5f;       // Top; the fist comes forward.
	private const float Land = 2.68f;      // Two feet on the rim.

	private sealed record Look(int Texel, int Heaves, bool Four, float Fps);

	private static readonly MoveSheet Power = new("PRAS-BulkUp");
	private static readonly MoveSheet Dust = new("PRAS-Revenge");    // Dust and grit.
	private static readonly MoveSheet Strike = new("PRAS-Strike");
	private static readonly System.Collections.Generic.Dictionary<string, Look> Looks = new()
	{
		// Texel = one sprite pixel in screen pixels; Heaves = heaves up the wall;
		// Four = a second ring of arms on each heave.
		["machop"] = new Look(9, 7, false, 18f),
		["machoke"] = new Look(7, 9, false, 14f),
		["machamp"] = new Look(7, 13, true, 16f),
	};

	public FourArmHeaveScene() { }

	// The wall's granite.
	private static readonly Godot.Color Stone = SignatureArt.Rgb(166, 136, 126);
	private static readonly Godot.Color StoneLit = SignatureArt.Rgb(200, 174, 162);
	private static readonly Godot.Color StoneDark = SignatureArt.Rgb(124, 98, 94);
	private static readonly Godot.Color Joint = SignatureArt.Rgb(78, 60, 64);
	private static readonly Godot.Color Speck = SignatureArt.Rgb(104, 80, 80);
	private static readonly Godot.Color Fleck = SignatureArt.Rgb(230, 210, 200);
	private static readonly Godot.Color Wet = SignatureArt.Rgb(96, 78, 84);
	private static readonly Godot.Color Moss = SignatureArt.Rgb(82, 108, 68);
	private static readonly Godot.Color MossLit = SignatureArt.Rgb(122, 146, 84);
	// The pit's benches and the haze over them.
	private static readonly Godot.Color PitFace = SignatureArt.Rgb(100, 110, 132);
	private static readonly Godot.Color PitLit = SignatureArt.Rgb(146, 156, 172);
	private static readonly Godot.Color PitDark = SignatureArt.Rgb(72, 80, 102);
	private static readonly Godot.Color Mist = SignatureArt.Rgb(144, 152, 170);
	private static readonly Godot.Color[] RainColors =
	[
		SignatureArt.Rgb(196, 206, 220) with { A = Glint },
		SignatureArt.Rgb(226, 232, 240) with { A = 0.45f },
		SignatureArt.Rgb(170, 182, 200) with { A = 0.55f },
	];
	private Look _look;
	private Vector2I _v1, _o2;           // Cell anchors, climber / pit scene.
	private int _width2, _height2;
	private int _ground1;                // Floor top, scene 1.
	private int _bottom1;                // The pack's bottom edge at rest.
	private int _tilt;                   // How far the bake sits low.
	private int _pond;                   // Scene 2's waterline row.
	// Scene 1: sky, wall and floor, drawn tilted.
	private ImageTexture? _back1, _face1, _floor1;
	// Scene 2: sky, the pit, and the climber's wall.
	private ImageTexture? _sky2, _far2, _face2;
	private SignatureArt.Rain? _rain1, _rain2;
	private (Vector2, float)[] _drops = [];
	private (Vector2, Vector2, int)[] _chips = [];
	private (Vector2, Vector2, int)[] _splash = [];
	private int[] _edge = [];
	private const int FaceX = 196;
	private const int FloorW = 300;
	private const int Above = 130;       // Sky over the wall.
	private const int Rim = 40;

	public override int CloseTexel => _look.Texel;
	public override Color NameEdge => SignatureArt.Rgb(40, 52, 84);    // Scenery: the night.
	public override CutawayCue[] Cues =>
	[
		CutawayCue.Sound(0, "DUN_Rain_Dance", 0.5f),
		CutawayCue.Sound(Glint - 0.02f, "DUN_Attack_Up", Glint),     // The set-up.
		CutawayCue.Cry(Glint + 0.04f, 0.9f),                          // The cry, over the squaring.
		CutawayCue.Sound(Spring - 0.02f, "DUN_Stomp", Glint),        // Springs at the wall.
		// The hauling, three heaves through the climb.
		CutawayCue.Sound(1.07f, "DUN_Rain_Dance", 0.4f),
		CutawayCue.Sound(Climb, "DUN_Rock_Climb", 0.8f),
		CutawayCue.Sound(1.5f, "DUN_Bullet_Punch", 0.5f),
		CutawayCue.Sound(1.8f, "DUN_Stat_Up", 0.5f),
		CutawayCue.Sound(2.05f, "DUN_Rock_Climb", 0.7f),
		// Top: the fist comes forward, then two down on the rim.
		CutawayCue.Sound(Over - 0.02f, "DUN_Close_Combat", 0.7f),
		CutawayCue.Sound(Land - 0.02f, "DUN_Rock_Smash", 0.85f),
		CutawayCue.Sound(Land + 0.12f, "DUN_Attack_Up", 0.5f),
		CutawayCue.Sound(Land + 0.25f, "DUN_Stomp", 0.5f),
	];

	/// <summary>Scene-1 lengths, given on an 8-texel grid, in this look's texels.</summary>
	private int Close(float x) => Mathf.RoundToInt(x * 8 / _look.Texel);
	private int Frame(float t) => SignatureArt.Step(t, _look.Fps);

	protected override bool Load()
	{
		if (!Looks.TryGetValue(Species, out Look look) || Power.Sheet is null || Dust.Sheet is null
		    || Strike.Sheet is null)
			return false;

		_look = look;
		return true;
	}

	/// <summary>A one-step jolt as the climber springs off the floor.</summary>
	public override Vector2I CloseView(float t)
		=> t >= Spring && t < Spring + 0.08f ? new(0, Jolt(1)) : Vector2I.Zero;

	public override void Bake(Vector2I cells)
	{
		_v1 = CloseCells(cells);
		// The bake is two cells wider and taller than the view; cx and cy must match what
		// PaintClose recomputes from _v1.
		int cx = _v1.X + 2, cy = _v1.Y + 2;    // The bake is two cells wider and taller.
		// Frame 0's bounds serve for every frame, so the layout does not shift as the animation
		// runs.
		Rect2 box = Sprite.Bounds(0);
		_ground1 = cy - Close(14);
		_bottom1 = _ground1 + (int)box.Size.Y + Close(6);
		// The figure's resting bottom edge, plus margin, can sit past the canvas height; _tilt is
		// that overshoot, so Tilt can slide the bake up to hide it. Never negative.
		_tilt = Math.Max(0, _bottom1 - cy);
		// The bake is one row taller than the bottom edge so that row is still inside the image.
		int h = _bottom1 + 1;

		// The sky, with a benched bowl under it.
		var back = new SignatureArt.Bake(cx, h);
		back.Gradient(0, h, [
			SignatureArt.Rgb(84, 94, 116), SignatureArt.Rgb(110, 118, 138)]);
		Benches(back, -Close(10), _ground1, Close(20), Close(4), 51, 0.12f, 0.3f);
		_back1 = back.Texture();

		// The wall, its edge at 8/10 of the width.
		var face = new SignatureArt.Bake(cx, h);
		int right = (int)(cx * 0.8f);
		int[] edge = new int[h];             // The wall edge, gently wavering.
		for (int y = 0; y < h; y++)
			edge[y] = right + (int)Math.Round(Math.Sin(y * 0.21) * 0.8 + Math.Sin(y * 0.047 + 1) * 1.6);
		Granite(face, y => edge[y], cx, 0, h, 52, Close(14));
		_face1 = face.Texture();

		// The floor: the wall's own stone, lit on the near edge.
		var floor = new SignatureArt.Bake(cx, h);
		for (int x = 0; x < cx; x++)
			for (int y = _ground1; y < h; y++)
			{
				// Running bond: each row of courses shifts its joints by Close(9), and they repeat
				// every Close(20) columns, with a horizontal joint every Close(6) rows.
				bool course = (x + (y - _ground1) / Close(6) * Close(9)) % Close(20) == 0
					|| (y - _ground1) % Close(6) == 0;
				floor.Put(x, y, course ? Joint : y == _ground1 ? StoneLit
					: SpeedFx.Hash(x, y) > 0.9f ? Speck : StoneDark);
			}
		// A puddle across the floor in front of the wall.
		int climbLeft = (int)(cx * 0.1f), climbRight = (int)(cx * 0.84f);
		for (int y = _ground1 + 1; y < h; y++)
		{
			// Depth runs 0 at the floor top to 1 at the bottom; Max(1, …) avoids a zero divisor
			// when the floor has no rows.
			float depth = (float)(y - _ground1) / Math.Max(1, h - _ground1);
			// The puddle narrows near the front edge and widens below; every third row steps in
			// one more pixel for a ragged outline.
			int narrow = (int)(Close(3) * (1 - Math.Sin(Math.Min(1, depth * 1.3) * Math.PI / 2)))
				+ (y % 3 == 0 ? 1 : 0);
			for (int x = climbLeft + narrow; x < climbRight - narrow; x++)
				floor.Put(x, y, SignatureArt.Mix(SignatureArt.Rgb(142, 150, 168),
					SignatureArt.Rgb(62, 70, 90), Mathf.Round(depth * 4) / 4));
			if (y == _ground1 + 1)
				for (int x = climbLeft + narrow; x < climbRight - narrow; x++)
					floor.Put(x, y, SignatureArt.Rgb(184, 190, 204));
		}
		_floor1 = floor.Texture();

		_rain1 = new SignatureArt.Rain(70, new Rect2(0, 0, cx, cy), 53, new Vector2(0.22f, 1f),
			Close(300), Close(420), Close(4), Close(9), RainColors);

		var rng = new Random(54);
		_drops = new (Vector2, float)[16];   // Where drops land in the puddle.
		for (int i = 0; i < _drops.Length; i++)
			_drops[i] = (new((int)(climbLeft + Close(4) + rng.Next(climbRight - climbLeft - Close(8))),
				(int)(_ground1 + Close(3) + rng.Next(Math.Max(1, h - _ground1 - Close(6))))), (float)rng.NextDouble());
		_splash = new (Vector2, Vector2, int)[14];
		for (int i = 0; i < _splash.Length; i++)
			_splash[i] = (new(rng.Next(-Close(14), Close(14)), 0),
				new(rng.Next(-Close(60), Close(60)), -Close(50 + rng.Next(80))), 1 + rng.Next(2));

		// Scene 2: the pit and the hauled figure's wall.
		_o2 = LayoutAt(cells);
		_width2 = cells.X + 4;
		_height2 = cells.Y + 4;
		// The sky, darkest at the top.
		var z = new SignatureArt.Bake(_width2, _height2);
		z.Gradient(0, _height2, [SignatureArt.Rgb(52, 60, 82), SignatureArt.Rgb(78, 88, 110),
			SignatureArt.Rgb(110, 120, 140), SignatureArt.Rgb(132, 140, 156)]);
		var zr = new Random(55);
		for (int i = 0; i < 14; i++)        // A few clouds.
		{
			int sx = zr.Next(_width2), sy = zr.Next(_height2 / 2), sr = Rim + zr.Next(90);
			z.Oval(sx, sy, sx + sr, sy + 3 + zr.Next(4), SignatureArt.Rgb(64, 72, 94));
			z.Oval(sx + 6, sy + 2, sx + sr - 6, sy + 4 + zr.Next(3), SignatureArt.Rgb(92, 102, 124));
		}
		_sky2 = z.Texture();

		// The pit: benches from the lip down to the waterline, water below it.
		int wall1 = _pond = 228;
		int waterline1 = wall1 + 34;
		var pit = new SignatureArt.Bake(_width2, waterline1);
		Benches(pit, Rim, wall1, 24, 3, 56, 0.22f, 0.6f);
		// Cloud clumps along the far lip.
		var haze = new Random(62);
		// Starts up to 20 columns left of the edge so the first clump can run off the left side;
		// the spacing of 10 to 35 columns always moves x forward.
		for (int x = -haze.Next(20); x < _width2; x += 10 + haze.Next(26))
		{
			int size = 8 + haze.Next(12), drift = 4 + haze.Next(5);
			Color cloud = SignatureArt.Mix(SignatureArt.Rgb(64, 84, 86), Mist, 0.3f);
			pit.Oval(x - drift, Rim - size, x + drift, Rim + 1, cloud);
			pit.Oval(x - drift + 2, Rim - size - 3, x + drift - 3, Rim - size + 5, cloud);
		}
		// Drawn after the clouds so the lip line sits on top of them.
		for (int x = 0; x < _width2; x++)    // The lip's own straight line, over the haze.
			pit.Put(x, Rim, SignatureArt.Mix(SignatureArt.Rgb(110, 130, 98), Mist, 0.25f));
		pit.Gradient(wall1, waterline1, [SignatureArt.Rgb(104, 116, 134), SignatureArt.Rgb(64, 76, 94)]);
		// The ripples over the water.
		var pr = new Random(57);
		for (int i = 0; i < 30; i++)
		{
			int rx = pr.Next(_width2), ry = wall1 + 2 + pr.Next(30);
			pit.Line([new(rx, ry), new(rx + 6 + pr.Next(10), ry)], SignatureArt.Rgb(150, 160, 178));
		}
		// The waterline.
		for (int x = 0; x < _width2; x++)
			pit.Put(x, wall1, SignatureArt.Rgb(170, 178, 192));
		_far2 = pit.Texture();

		// The climber's wall, its edge eight pixels in and shifting a little every
		// few dozen rows; the lip is at row Above.
		int h2 = 470;
		int faceX = _o2.X + FaceX - 8;
		const int Pitch = 46;                                    // Rows between shifts of the edge.
		_edge = new int[h2];
		var er = new Random(58);
		int slip = 0;
		// Rows above Above are never filled; the Granite callback below returns wall.Width for
		// those rows, so nothing is drawn there.
		for (int y = Above; y < h2; y++)
		{
			// The edge steps in or out a little at each pitch.
			if ((y - Above) % Pitch == 0) slip = er.Next(-3, 4);
			_edge[y] = 8 + slip + (int)Math.Round(Math.Sin(y * 0.19) * 0.8);
		}
		var wall = new SignatureArt.Bake(_width2 - faceX + 2, h2);
		// The ledges flag draws a lit step wherever the edge moves in by a row.
		Granite(wall, y => y < Above ? wall.Width : _edge[y], wall.Width, Above, h2, 59, 18, ledges: true);
		// The moss along the top of the wall, thinning to nothing near the edge.
		for (int x = 0; x < wall.Width; x++)
		{
			// The first 8 columns, where the stone edge sits, carry no moss.
			int mossy = x < 8 ? 0 : 1 + (int)(SpeedFx.Hash(x, 3) * 3);
			for (int y = Above - mossy; y < 132; y++)
				wall.Put(x, y,
					y < Above ? (x % 3 == 0 ? MossLit : Moss) : SignatureArt.Rgb(96, 112, 76));
		}
		// Two stone blocks on the top.
		Block(wall, 58, 129, 26, 15);
		Block(wall, 64, 114, 18, 12);
		// A post with cables off it.
		Color limb = SignatureArt.Rgb(62, 46, 44);
		wall.Polygon([new(104, 130), new(108, 20), new(111, 20), new(113, 130)], limb);
		wall.Line([new(109, 26), new(30, 66)], limb);
		wall.Line([new(109, 27), new(30, 67)], limb);
		wall.Line([new(109, 20), new(150, 130)], limb);
		// A lamp hung from the lower cable.
		wall.Line([new(30, 67), new(30, 94)], SignatureArt.Rgb(140, 112, 80));
		wall.Polygon([new(27, 94), new(33, 94), new(32, 98), new(28, 98)], SignatureArt.Rgb(60, 60, 70));
		_face2 = wall.Texture();

		_rain2 = new SignatureArt.Rain(110, new Rect2(0, 0, _width2, _height2), 60, new Vector2(0.22f, 1f),
			360, 480, 5, 10, RainColors);

		var pr2 = new Random(61);
		_chips = new (Vector2, Vector2, int)[8]; // Grit knocked off the wall at each heave.
		for (int i = 0; i < _chips.Length; i++)
			_chips[i] = (new(pr2.Next(-3, 4), pr2.Next(-4, 4)),
				new(-20 - pr2.Next(50), -20 - pr2.Next(40)), 1 + pr2.Next(2));
	}

	/// <summary>Rows of ledges from <paramref name="y0"/> down to <paramref name="y1"/>,
	/// each a wavy lit lip over a darkening face, some notched, with clumps of moss,
	/// all under a haze that runs from <paramref name="hazeTop"/> at the top to
	/// <paramref name="hazeBottom"/> at the bottom in eighths.</summary>
	private static void Benches(SignatureArt.Bake b, int y0, int y1, int step, int ledge, int seed, float hazeTop, float hazeBottom)
	{
		float Haze(int yy) => Mathf.Round((hazeTop + (hazeBottom - hazeTop) * Mathf.Clamp((yy - y0) / (float)Math.Max(1, y1 - y0), 0, 1)) * 8f) / 8f;
		var rng = new Random(seed);
		int c = y0;
		while (c < y1)
		{
			// rng.Next(628) / 100 gives 0 to 6.27, one full sine period.
			float phase = rng.Next(628) / 100f;                          // 0..2π
			// Spread over the width, drift adds between -12 and 12 pixels of slope from the left
			// side to the right.
			float drift = (float)(rng.Next(5) - 2) / b.Width * 6;        // total over the width
			int[] ridge = new int[b.Width];
			for (int r = 0; r < b.Width / 9; r++)
				ridge[rng.Next(b.Width)] = 1 + rng.Next(2);
			for (int x = 0; x < b.Width; x++)
			{
				// One slow sweep per band.
				int surface = c + (int)Math.Round(Math.Sin(x * 0.04 + phase) * 2 + drift * x);
				// Max(0, …) clips a ridge above the bake, so a negative y0 still starts drawing at
				// row 0.
				for (int y = Math.Max(0, surface); y < y1; y++)
				{
					int into = y - surface;
					Color col = into < ledge
						? (into == 0 ? PitLit : SignatureArt.Mix(PitLit, SignatureArt.Rgb(96, 124, 96), x % 4 == 0 ? 0.7f : 0.4f))
						: into == ledge ? PitDark
						: SignatureArt.Mix(PitFace, PitDark, Math.Min(1, (into - ledge) / (float)(step * 1.4f)));
					// A notch in the face below the ledge where the ridge marks it.
					if (into > ledge && ridge[x] > 0)
					{
						// Short notches run 0.6 of a step and deep ones a full step; Glint doubles
						// here as the 0.6 ratio.
						if (into < ledge + step * (ridge[x] == 1 ? Glint : 1f))
							col = SignatureArt.Mix(col, PitDark, Glint);
					}
					b.Put(x, y, SignatureArt.Mix(col, Mist, Haze(y)));
				}
			}
			for (int m = 0; m < b.Width / 40; m++)
			{
				int mx = rng.Next(b.Width);
				// The same surface curve as above, so the moss clumps sit on the lip.
				int my = c + (int)Math.Round(Math.Sin(mx * 0.04 + phase) * 2 + drift * mx);
				int r = 2 + rng.Next(Math.Max(2, step / 5));
				b.Oval(mx - r, my - r, mx + r, my + 1, SignatureArt.Mix(SignatureArt.Rgb(70, 96, 78), Mist, Haze(my)));
				b.Oval(mx - r + 1, my - r, mx + r - 2, my - r + 2, SignatureArt.Mix(SignatureArt.Rgb(104, 132, 96), Mist, Haze(my)));
			}
			// Bands step 1 to 1.5 step apart, always at least step, so the loop ends.
			c += step + rng.Next(step / 2 + 1);
		}
	}

	/// <summary>A block of stone worked out: faced front, shadowed edge, a light
	/// line along the top.</summary>
	private static void Block(SignatureArt.Bake b, int x, int y, int w, int h)
	{
		b.Polygon([new(x, y + 1), new(x, y - h), new(x + w, y - h), new(x + w, y + 1)], Stone);
		b.Polygon([new(x + w - 3, y + 1), new(x + w - 3, y - h), new(x + w, y - h), new(x + w, y + 1)], StoneDark);
		b.Line([new(x, y - h), new(x + w - 1, y - h)], StoneLit);
		for (int px = x + 3; px < x + w - 4; px += 5)
			b.Line([new(px, y - h + 2), new(px, y - 1)], Speck);
	}

	/// <summary>The wall's course pattern: rows of a height that drifts a little
	/// each way, each course's joints at their own spacing, mottled stones with
	/// specks, damp streaks and moss in the joints, and a lit ragged edge.
	/// <paramref name="edge"/> returns the column the stone starts at for a row;
	/// with <paramref name="ledges"/> a lit ledge is drawn where the edge steps in.</summary>
	private static void Granite(SignatureArt.Bake b, Func<int, int> edge, int width, int y0, int y1,
		int seed, int course, bool ledges = false)
	{
		var rng = new Random(seed);
		int[] c = new int[y1];                 // Where this row sits in its course; -1 on the joint.
		int[] courseNo = new int[y1];
		for (int y = y0, no = 0; y < y1;)
		{
			// Courses run course to 1.5 × course rows; the last row of each is marked -1 as the
			// joint.
			int height = course + rng.Next(course / 2 + 1);
			// The last course is cut off at y1 rather than running past the arrays.
			for (int i = 0; i < height && y + i < y1; i++)
				(c[y + i], courseNo[y + i]) = (i == height - 1 ? -1 : i, no);
			y += height;
			no++;
		}
		// Seepage: damp streaks down some columns.
		var wet = new float[width];
		for (int x = 0; x < width; x++)
			wet[x] = SpeedFx.Hash(x / 2 + seed, 7) > 0.8f ? 0.3f + SpeedFx.Hash(x, seed) * 0.3f : 0;
		for (int y = y0; y < y1; y++)
		{
			int sx = edge(y);
			int joint = c[y];
			int cur = courseNo[y];
			// Block width cycles over 2, 2.5 and 3 × course by course number, and skew offsets the
			// vertical joints course to course.
			int bw = course * 2 + (cur % 3) * course / 2;
			int skew = (cur * 37) % bw;
			for (int x = Math.Max(0, sx); x < width; x++)
			{
				int blk = (x + skew) % bw;
				int stone = (x + skew) / bw;
				float grain = SpeedFx.Hash(stone, cur + seed);
				// Roughhewn, not masonry ruled flat: mottled within the course,
				// the joints dark with a lit line under them, and grit and speckle
				// where nothing else has been said.
				Color col = grain > 0.66f ? SignatureArt.Mix(Stone, StoneLit, 0.4f)
					: grain > 0.33f ? Stone
					: SignatureArt.Mix(Stone, StoneDark, 0.5f);
				if (joint < 0 || blk == 0) col = Joint;
				else if (joint == 0 || blk == 1) col = StoneLit;
				else
				{
					if (SpeedFx.Hash(stone * 7, cur) > 0.55f && blk % 6 == 3)
						col = SignatureArt.Mix(col, StoneDark, 0.7f);
					else if (SpeedFx.Hash(stone * 7, cur) > 0.55f && blk % 6 == 4)
						col = SignatureArt.Mix(col, StoneLit, 0.5f);
					float speck = SpeedFx.Hash(x * 31 + y, seed);
					if (speck > 0.965f) col = Speck;
					else if (speck < 0.025f) col = Fleck;
				}
				// Damp fades down the course from its top; joints are left dark.
				if (wet[x] > 0 && joint >= 0) col = SignatureArt.Mix(col, Wet, wet[x] * (1 - (float)joint / (course * 2)));
				if (joint < 0 && SpeedFx.Hash(x, y) > 0.8f) col = Moss;
				if (x < sx + 2)         // The ragged exposed edge itself.
					col = SignatureArt.Mix(col, SignatureArt.Rgb(222, 214, 214), x == sx ? 0.55f : 0.25f);
				b.Put(x, y, col);
			}
			// Only where the edge moves left from the row above; a step right draws nothing.
			if (ledges && y > y0 && edge(y) < edge(y - 1))     // The ledge the cut ran along.
				for (int x = edge(y); x < edge(y - 1); x++)
				{
					b.Put(x, y, StoneLit);
					b.Put(x, y - 1, MossLit);
				}
		}
	}

	/// <summary>
	/// The bake is drawn _tilt pixels higher at the start and eases to rest between t = 0.12 and
	/// 0.54, going by the 0.42 span.
	/// </summary>
	private float Tilt(float t) => Mathf.Round(_tilt * (1 - SignatureArt.EaseBoth((t - 0.12f) / 0.42f)));

	/// <summary>Scene 1: the climber on the wet floor before the wall, mirrored
	/// in the puddle, flexing with Bulk Up at the shoulders, then springing up
	/// out of frame with a splash and a ring on the floor, all under rain.</summary>
	public override void PaintClose(CanvasItem c, float t)
	{
		int cx = _v1.X + 2;
		float tilt = Tilt(t);
		var pen = Pen(c);
		var down = new Vector2(0, -tilt);
		// Sky, wall and floor, the bake tilted low.
		c.DrawTexture(_back1!, down);
		c.DrawTexture(_face1!, down);
		c.DrawTexture(_floor1!, down);

		int frame = Frame(t);
		Rect2 box = Sprite.Bounds(0);
		float edge = (int)(cx * 0.8f);
		// Left of the wall by the body, standing on the floor; a dip just before
		// the spring, then up and away.
		float slide = Mathf.Floor(Mathf.Min(cx * 0.5f, edge - box.Size.X * 0.9f) - box.GetCenter().X);
		float hop = t - Spring;
		float drop = _ground1 - box.End.Y;
		// A Close(2) dip in the last 0.08 s before the spring.
		if (t > Spring - 0.08f && hop < 0)
			drop += Close(2f);                                      // Crouching,
		if (hop > 0)                                                // and up off the floor.
		{
			slide += Close(30) * hop;
			// Rising speed Close(60) with a Close(380) quadratic term, both upward; the figure
			// leaves the frame rather than falling back.
			drop -= Close(60) * hop + Close(380) * hop * hop;
		}
		Vector2 where = new Vector2(slide, drop - tilt).Floor();
		float bottom = _ground1 + 1 - tilt;

		// The reflection in the wet floor, rippling, until the climber is well up.
		if (hop < 0.25f)
		{
			// Zero while standing; once airborne, the distance the feet have lifted, so the
			// reflection sinks away in step.
			float away = _ground1 - (hop > 0 ? drop + box.End.Y : _ground1);
			// Scale -1 about y = 2 × bottom reflects the drawing across the floor line.
			c.DrawSetTransform(new(0, 2 * bottom), 0, new(1, -1));  // Mirrored about the floor.
			int y1 = (int)box.Position.Y;
			// Drawn in two-row strips, each shifted by its own sine, for the ripple.
			for (int y = y1, endY = (int)box.End.Y; y < endY; y += 2)
			{
				int glint = Mathf.RoundToInt(Mathf.Sin(y * 0.7f + t * 11) * (y % 4 == 0 ? 1 : Glint));
				Vector2 reach = new Vector2(slide + glint, bottom - box.End.Y - away).Floor();
				Sprite.Draw(c, frame, reach, SignatureArt.Rgb(140, 150, 178), false, y, y + 2);
			}
			c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
		}

		// Rings where the drops land in the puddle.
		foreach (var (home, phase) in _drops)
		{
			float ring = Mathf.PosMod(t * 2.2f + phase, 1);
			Vector2 anchor = (home - new Vector2(0, tilt)).Floor();
			pen.Ring(anchor,
				new Vector2(1 + Close(5) * ring, (1 + Close(5) * ring) * 0.35f),
				SignatureArt.Rgb(200, 210, 224) with { A = 0.8f * (1 - ring) });
		}

		// Faint puffs rising off the figure while it squares up.
		if (t > 0.4f && hop < 0)
			for (int i = 0; i < 6; i++)
			{
				float g = Mathf.PosMod(t * 1.3f + i * 0.17f, 1);
				Vector2 chip = where + new Vector2(box.Position.X + box.Size.X * (0.15f + 0.14f * i),
					box.Position.Y + box.Size.Y * 0.2f - Close(20) * g);
				pen.Blob([(chip.Floor(), new(Close(3) + Close(3) * g, Close(2) + Close(2) * g))],
					Colors.White with { A = 0.32f * (1 - g) * Mathf.Clamp((t - 0.4f) / 0.15f, 0, 1) });
			}
		Sprite.Draw(c, frame, where);
		if (t >= Glint && t < Glint + 0.05f)
			Sprite.Draw(c, frame, where, Colors.White with { A = Bright(0.5f) }, true);
		// Bulk Up flaring at both shoulders.
		if (t >= Glint && t < Spring)
		{
			int flare = SignatureArt.Step(t - Glint, 16);
			Vector2 left = where + new Vector2(box.Position.X + 2, box.Position.Y + box.Size.Y * 0.18f);
			Vector2 rightSide = where + new Vector2(box.End.X - 2, box.Position.Y + box.Size.Y * 0.18f);
			Power.Draw(c, flare % 4, left.Floor(), 48);
			Power.Draw(c, (flare + 2) % 4, rightSide.Floor(), 48, true);
		}
		// The spring: splashes thrown up and a ring where the feet left the floor.
		if (hop > 0 && hop < 0.35f)
		{
			Vector2 pit = new(slide + box.GetCenter().X, bottom);
			foreach (var (anchor, drift, dot) in _splash)
			{
				Vector2 chip = (pit + anchor + drift * hop + new Vector2(
					0, Close(260) * hop * hop)).Floor();            // And falling down.
				// Chips falling below the floor line are dropped.
				if (chip.Y < bottom + 2)
					pen.Box(new Rect2(chip, new Vector2(dot, dot + 1)),
						SignatureArt.Rgb(214, 222, 234));
			}
			Vector2 label = pit.Floor();
			pen.Ring(label, new Vector2(Close(8) + Close(40) * hop, (Close(8) + Close(40) * hop) * 0.3f),
				SignatureArt.Rgb(220, 228, 238) with { A = 1 - hop / 0.35f });
		}
		_rain1!.Draw(pen, t);
	}

	/// <summary>How far up the wall the climber is, 0 to 1: one eased step per heave.</summary>
	private float Hauled(float t)
	{
		// Climb runs 1.4 s split evenly into Heaves; e.g. with 13 heaves each heave lasts about
		// 0.108 s, and at t = 1.8 the value is 0.5 × 13 = 6.5.
		float heave = Mathf.Clamp((t - Climb) / 1.4f, 0, 1) * _look.Heaves;
		// Clamped to Heaves − 1 so that at the end of the climb (heave equal to Heaves) the last
		// step stays complete instead of starting a step past the top; the result then reaches
		// exactly 1.
		int done = Math.Min(_look.Heaves - 1, (int)heave);
		// Each heave eases over its first 45% and holds for the rest, so the climber rises in
		// steps rather than sliding; with 6.5 heaves the sixth step is already fully set (0.5 /
		// 0.45 clamps to 1).
		return (done + SignatureArt.EaseOut(Mathf.Clamp((heave - done) / 0.45f, 0, 1))) / _look.Heaves;
	}

	/// <summary>How far the scene-2 wall has scrolled down past the climber.</summary>
	private static float Crane(float t)
		=> Mathf.Round(Mathf.Lerp(132, -82, SignatureArt.EaseBoth((t - StageFrom) / 1.7f)));

	/// <summary>Where the climber stands and whether its two feet are down. Climbing: at
	/// the wall's face, lifting heave by heave; at the top: up over the lip, and away
	/// to the right on the exit.</summary>
	private (Vector2 At, bool Feet) Climber(float t)
	{
		Rect2 box = Sprite.Bounds(0);
		float climbed = box.Size.Y * 0.55f;           // The height at the top of the climb.
		float height = Mathf.Lerp(270, climbed, Hauled(t));
		float left = 196 - box.Size.X * 0.5f + 3;     // At the wall.
		if (t < Over)
			return (new Vector2(left, height), false);
		// The arc spans Over to Land (0.18 s): it eases right to x 226, drops from the top height
		// to 0, and bows up 26 pixels at the middle.
		float arc = Mathf.Clamp((t - Over) / (Land - Over), 0, 1);  // Up over the lip.
		Vector2 atTop = new(Mathf.Lerp(left, 226, SignatureArt.EaseOut(arc)),
			Mathf.Lerp(climbed, 0, arc) - 26 * Mathf.Sin(arc * Mathf.Pi));
		if (t >= ExitFrom)
			atTop.X += 420 * SignatureArt.EaseIn((t - ExitFrom) / 0.32f);
		return (atTop, t >= Land);
	}

	public override Vector2I StageView(float t)
	{
		float land = t - Land;                         // Two feet on the lip.
		if (land >= 0 && land < 0.24f)
		{
			int r = Jolt(land < 0.12f ? 2 : 1);
			return new((SignatureArt.Step(t, 24) % 2 == 0 ? 1 : -1) * r,
				(SignatureArt.Step(t, 24) % 2 == 0 ? -1 : 1) * r);
		}
		// The same heave count as Hauled and PaintStage use; the jolt lands in the first 12% of
		// each heave, when the step starts to move.
		float heave = (t - Climb) / 1.4f * _look.Heaves;
		return heave > 0 && heave < _look.Heaves && heave - (int)heave < 0.12f
			? new(0, Jolt(1)) : Vector2I.Zero;
	}

	/// <summary>The card rises in three eased steps after it comes in, and slides
	/// out to the right on the exit.</summary>
	public override Vector2 CardShift(float t, Vector2 screen)
	{
		// Three steps over 0.3 s; min(2, …) keeps the last step complete when climb reaches 3, the
		// same scheme Hauled uses for heaves.
		float climb = Mathf.Clamp((t - CardFrom) / 0.3f, 0, 1) * 3;
		int move = Math.Min(2, (int)climb);
		// Each step eases over 60% of its share; e.g. climb = 1.3 gives move 1 and (1 +
		// EaseOut(0.5)) / 3.
		float current = (move + SignatureArt.EaseOut(Mathf.Clamp((climb - move) / 0.6f, 0, 1))) / 3;
		return new(Snap(screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)),
			Snap(screen.Y * 0.45f * (1 - current)));
	}

	/// <summary>Scene 2: the climber hauling itself up the granite wall as the wall
	/// scrolls down, grit falling at each heave, then over the lip with a blur,
	/// the landing dust and strike, Bulk Up at the shoulders, and away.</summary>
	public override void PaintStage(CanvasItem c, float t)
	{
		var pen = Pen(c);
		Vector2I o = _o2;
		float crane = Crane(t);
		// The sky, then the far pit, sinking slower than the wall.
		c.DrawTexture(_sky2!, Vector2.Zero);
		// The pit moves a third as far as the wall, for parallax; at crane = -82 the shift is
		// zero.
		float farY = o.Y + 68 - Rim - Mathf.Round((crane + 82) / 3);
		c.DrawTexture(_far2!, new(0, farY));
		float edgeX = o.X + FaceX - 8;
		// Water streaming down into the pit.
		for (int i = 0; i < 9; i++)
		{
			float kind = Mathf.PosMod(i * 21 + 140 * t, 188);
			Vector2 top = new(o.X + 64 + i % 2, farY + 40 + kind);
			Vector2 bottom2 = new(o.X + 64 + i % 2, farY + 40 + kind + 9);
			pen.Line(top, bottom2, SignatureArt.Rgb(196, 206, 222) with { A = 0.7f }, 1);
		}

		// The climber's wall.
		c.DrawTexture(_face2!, new(edgeX, o.Y - Above - crane));
		var (rest, feet) = Climber(t);
		int frame = Frame(t);
		Rect2 box = Sprite.Bounds(0);
		// rest is a foot position; subtracting the bounds' bottom stands the sprite on it.
		Vector2 where = new Vector2(o.X + rest.X - box.GetCenter().X, o.Y + rest.Y - crane - box.End.Y).Floor();
		Vector2 pivot = where + box.GetCenter();
		// The start of each heave: a ghost below and the arms reaching up.
		float group = (t - Climb) / 1.4f * _look.Heaves;
		float arm = group - Mathf.Floor(group);
		if (t >= Climb && t < Over && arm < 0.4f)
		{
			Sprite.DrawTurned(c, frame, where + new Vector2(0, 10), Colors.White with { A = 0.28f }, 0.1f, pivot + new Vector2(0, 10), true);
			Arms(pen, t, pivot, box, arm, (int)group);
		}
		// Grit knocked off the wall at each heave, falling away.
		for (int heave = 0; heave < _look.Heaves; heave++)
		{
			// Heave n begins at Climb + n × 1.4 / Heaves, the moment Hauled starts that step; grit
			// shows for 0.9 s after it.
			float dust = t - (Climb + heave * 1.4f / _look.Heaves);
			if (dust >= 0 && dust <= 0.9f)
			{
				// Halfway through the heave's rise, to match the Lerp from 270 to the top height
				// in Climber, lifted by 0.8 of the sprite's height so the grit falls from around
				// the hands.
				Vector2 anchor = new(o.X + FaceX - 1, o.Y + Mathf.Lerp(270, box.Size.Y * 0.55f, (heave + 0.5f) / _look.Heaves) - box.Size.Y * 0.8f - crane);
				// Odd heaves take every second chip, so neighbouring heaves do not throw identical
				// grit.
				for (int i = 0; i < _chips.Length; i += 1 + heave % 2)
				{
					var (place, drift, dot) = _chips[i];
					Vector2 chip = (anchor + place + drift * dust + new Vector2(
						0, 340 * dust * dust)).Floor();             // And falling down.
					pen.Box(new Rect2(chip, new Vector2(dot + 1, dot + 1)),
						i % 3 == 0 ? StoneLit : StoneDark);
				}
			}
		}

		if (t >= Over && t < Land)
			for (int i = 3; i >= 1; i--)                 // The blur, over the lip.
				Sprite.Draw(c, frame, where + new Vector2(-i * 6, i * 12), Colors.White with { A = (4 - i) / 10f }, true);
		// Turned toward the wall while climbing, straightening over the lip.
		float turn = t < Over ? 0.1f : 0.1f * (1 - SignatureArt.EaseOut((t - Over) / 0.15f));
		Sprite.DrawTurned(c, frame, where, Colors.White, turn, pivot);
		if (t >= Over && t < 2.55f)
			Sprite.DrawTurned(c, frame, where, Colors.White with { A = Bright(0.55f) }, turn, pivot, true);

		// Two feet on the lip: the dust and the strike.
		float lp = t - Land;
		if (lp >= 0 && lp < 0.4f)
		{
			Vector2 foot = new Vector2(Mathf.Floor(o.X + rest.X), o.Y - crane).Floor();
			// At 14 fps the four dust frames cover about 0.29 s.
			int dustFrame = SignatureArt.Step(lp, 14f);
			if (dustFrame < 4)
			{
				Dust.Draw(c, dustFrame, foot + new Vector2(-18, 4), 62, false, 0, 96, SignatureArt.Rgb(200, 210, 222));
				Dust.Draw(c, dustFrame, foot + new Vector2(18, 4), 62, true, 0, 96, SignatureArt.Rgb(220, 226, 236));
			}
			// And the shudder of the two feet going in on the lip.
			if (lp < 0.1f)
				Strike.Draw(c, 0, foot + new Vector2(0, -box.Size.Y * 0.4f), 48, false, 0, 96, Colors.White with { A = 0.85f });
		}
		if (feet && t < 3.05f)
		{
			// Bulk Up at both shoulders, just after the landing.
			int build = SignatureArt.Step(lp, 16);
			if (lp > 0.1f && lp < 0.3f)
			{
				Power.Draw(c, build % 4, (where + new Vector2(box.Position.X + 2, box.Position.Y + box.Size.Y * 0.2f)).Floor(), 48);
				Power.Draw(c, (build + 2) % 4, (where + new Vector2(box.End.X - 2, box.Position.Y + box.Size.Y * 0.2f)).Floor(), 48, true);
			}
			// Faint puffs rising off the figure.
			for (int i = 0; i < 5; i++)
			{
				float live = Mathf.PosMod(t * 1.2f + i * 0.2f, 1);
				Vector2 anchor = where + new Vector2(box.Position.X + box.Size.X * (0.2f + 0.15f * i),
					box.Position.Y + 4 - 26 * live);
				pen.Blob([(anchor.Floor(), new Vector2(2 + 3 * live, 1 + 2 * live))],
					Colors.White with { A = 0.22f * (1 - live) });
			}
		}
		if (t >= ExitFrom)
			for (int i = 3; i >= 1; i--)               // The trail on the way out.
				Sprite.Draw(c, frame, where - new Vector2(i * 14, 0), Colors.White with { A = (4 - i) / 10f }, true);
		_rain2!.Draw(pen, t);
	}

	/// <summary>A ring of reaching arms around the climber at the start of a heave,
	/// fading and settling as the heave sets; the four-armed look adds a second,
	/// smaller ring that sways side to side from heave to heave.</summary>
	private void Arms(PixelPen pen, float t, Vector2 centre, Rect2 box, float into, int heave)
	{
		// Callers pass into < 0.4, so eased stays within 0 to 1.
		float eased = into / 0.4f;
		float alpha = 0.85f * (1 - eased);
		Vector2 span = new(box.Size.X * 0.55f, box.Size.Y * (0.35f + 0.15f * eased));
		Vector2 raise = centre + new Vector2(0, -box.Size.Y * 0.1f + 8 * eased);
		pen.Ring(raise, span, Colors.White with { A = alpha }, 2, -1);
		if (_look.Four)                                  // The second pair of arms.
			pen.Ring(centre + new Vector2(heave % 2 == 0 ? 2 : -2, box.Size.Y * 0.12f + 6 * eased),
				span * 0.8f, SignatureArt.Rgb(220, 226, 236) with { A = alpha * 0.8f }, 2, -1);
	}

	public override float Flash(float t) => t >= Glint && t < Glint + 0.04f ? Bright(0.15f)   // Squaring up.
		: t >= Land && t < Land + 0.05f ? Bright(0.3f) : 0;            // On the lip.
}
