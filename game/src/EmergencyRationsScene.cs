using System;
using System.Collections.Generic;
using Godot;


namespace TorsaTec.Game;


/// <summary>Emergency Rations: Farfetch'd tosses a berry off the tip of her leek and eats it, her
/// stomach rumbles, and she dashes off along a harbour market - where a swipe of her leek sends
/// a berry from a stall's pile up into her mouth.</summary>
public sealed class EmergencyRationsScene : CutawayScene
{
	const float FullSeconds = 3.4f;
	const float Toss = 0.14f;                // the berry leaves the leek
	const float Chomp = 0.36f;               // "DUN_Berry", the bite
	const float Gulp = 0.42f;                // "DUN_Food", swallowed
	const float Rumble = 0.56f;              // "DUN_Hunger", her stomach
	const float Spot = Rumble + 0.1f;        // "DUN_Identify", her eye lights up
	const float Dash = 0.78f;                // "DUN_Aerial_Ace", and she's off
	const float Swipe = 2.12f;               // her leek sweeps at the stall
	const float Catch = 2.46f;               // "DUN_Berry", the berry lands in her mouth
	const int Horizon = 66;
	const int QuayTop = 96;                  // local y of the near quay only
	const int StallBase = QuayTop + 5;       // the stalls stand ON the quay - the ground itself, not a strip
	const int FarLane = QuayTop + 12;        // the gulls and the far rival
	const int Lane = QuayTop + 28;           // her track across that quay
	const int NearLane = QuayTop + 54;       // the near quay below, where the big rival runs
	const float Run = 150f;
	const float StartX = 30f;
	const int Pad = 48;                      // the stalls' art sits this far in from its cell
	const int WorldWidth = 720;              // the near quay, wider than the view

	// The stalls SIT ON the quay. Three, left to right - greens, the fruit she takes from, and fish.
	static readonly (int X, int W, int Kind)[] Stalls = [(64, 64, 0), (196, 68, 1), (468, 70, 2)];
	const int PileX = 229;                   // the berry pile on the fruit stall
	const int Heart = 20;

	// The gulls on the far lane, lifting off as she comes past.
	static readonly (float X, int Y)[] Gulls = [(146f, FarLane - 4), (300f, FarLane - 2), (318f, FarLane - 5), (372f, FarLane - 3)];

	static readonly MoveSheet StatusSheet = new("PRAS-Status");

	// Palettes. Hills with a hamlet of coloured gabled houses beyond the harbour, and a
	// waterfront of stalls on a real quay in front of the sea.
	static readonly Color[] SkyMay = [SignatureArt.Rgb(112, 170, 232), SignatureArt.Rgb(150, 198, 242), SignatureArt.Rgb(196, 224, 246), SignatureArt.Rgb(236, 236, 226)];
	static readonly Color Hill = SignatureArt.Rgb(140, 172, 156), HillFar = SignatureArt.Rgb(170, 194, 196);
	static readonly Color Roof = SignatureArt.Rgb(184, 104, 84), Slate = SignatureArt.Rgb(118, 126, 146);
	static readonly Color[] Facades = [SignatureArt.Rgb(240, 222, 184), SignatureArt.Rgb(234, 180, 160), SignatureArt.Rgb(180, 206, 228), SignatureArt.Rgb(246, 236, 210), SignatureArt.Rgb(214, 226, 180)];
	static readonly Color Lamp = SignatureArt.Rgb(244, 244, 238), LampBand = SignatureArt.Rgb(206, 58, 54), LampDark = SignatureArt.Rgb(70, 74, 84);
	static readonly Color Sea = SignatureArt.Rgb(48, 122, 170), SeaDeep = SignatureArt.Rgb(32, 94, 144), SeaLit = SignatureArt.Rgb(96, 164, 204), Glint = SignatureArt.Rgb(236, 246, 252);
	static readonly Color Coping = SignatureArt.Rgb(204, 194, 172), CopingShade = SignatureArt.Rgb(156, 146, 128), Weed = SignatureArt.Rgb(84, 104, 70);
	static readonly Color Cobble = SignatureArt.Rgb(152, 146, 136), CobbleLit = SignatureArt.Rgb(176, 170, 158), CobbleDark = SignatureArt.Rgb(128, 122, 116), Gap = SignatureArt.Rgb(98, 94, 92);
	static readonly Color Wood = SignatureArt.Rgb(150, 100, 60), WoodDark = SignatureArt.Rgb(104, 66, 40), WoodLit = SignatureArt.Rgb(190, 140, 90);
	static readonly Color Iron = SignatureArt.Rgb(50, 52, 60), IronLit = SignatureArt.Rgb(96, 100, 112);
	static readonly Color Rope = SignatureArt.Rgb(210, 186, 130), RopeDark = SignatureArt.Rgb(160, 136, 90);
	static readonly Color Cloud = SignatureArt.Rgb(252, 252, 255), CloudShade = SignatureArt.Rgb(222, 232, 246);
	// The awnings: each stall's own colour, with a light second colour for the stripes.
	static readonly (Color Top, Color Band)[] Awnings = [(SignatureArt.Rgb(56, 148, 88), SignatureArt.Rgb(244, 244, 236)), (SignatureArt.Rgb(58, 108, 196), SignatureArt.Rgb(244, 244, 236)), (SignatureArt.Rgb(232, 132, 52), SignatureArt.Rgb(252, 238, 210))];
	static readonly Color LeekWhite = SignatureArt.Rgb(240, 240, 228), LeekGreen = SignatureArt.Rgb(66, 158, 70), LeekDark = SignatureArt.Rgb(40, 110, 50);
	static readonly Color Ice = SignatureArt.Rgb(220, 240, 250), IceShade = SignatureArt.Rgb(176, 210, 230), Fish = SignatureArt.Rgb(170, 184, 200), FishLit = SignatureArt.Rgb(230, 238, 246);
	static readonly Color GullWhite = SignatureArt.Rgb(250, 250, 250), GullGrey = SignatureArt.Rgb(168, 178, 192), GullTip = SignatureArt.Rgb(40, 40, 48), GullBeak = SignatureArt.Rgb(246, 196, 60);
	static readonly Color Rival = SignatureArt.Rgb(62, 70, 96), RivalRim = SignatureArt.Rgb(255, 242, 214);
	static readonly Color Dust = SignatureArt.Rgb(200, 192, 176);
	static readonly Color HullRed = SignatureArt.Rgb(196, 64, 54), HullBlue = SignatureArt.Rgb(52, 92, 160), HullGreen = SignatureArt.Rgb(52, 120, 96), Hull = SignatureArt.Rgb(244, 242, 234), Cabin = SignatureArt.Rgb(236, 230, 214);
	static readonly (Color Fruit, Color Shade, Color Hi)[] Berries =
	[
		(SignatureArt.Rgb(72, 122, 232), SignatureArt.Rgb(40, 70, 162), SignatureArt.Rgb(164, 202, 255)),
		(SignatureArt.Rgb(246, 150, 190), SignatureArt.Rgb(198, 88, 140), SignatureArt.Rgb(255, 212, 230)),
		(SignatureArt.Rgb(228, 50, 60), SignatureArt.Rgb(156, 22, 42), SignatureArt.Rgb(255, 144, 144)),
		(SignatureArt.Rgb(246, 212, 70), SignatureArt.Rgb(198, 156, 32), SignatureArt.Rgb(255, 246, 172)),
	];
	static readonly Color Leaf = SignatureArt.Rgb(62, 150, 62), LeafDark = SignatureArt.Rgb(36, 100, 44);
	static readonly Color RumbleInk = SignatureArt.Rgb(58, 46, 40);
	static readonly Color Barrel = SignatureArt.Rgb(130, 82, 46), Hoop = SignatureArt.Rgb(70, 64, 64);
	static readonly Color Net = SignatureArt.Rgb(60, 90, 70), Pot = SignatureArt.Rgb(176, 120, 70);

	// Her stick of leek, and where its tip, her mouth and her eye sit - measured from her own art.
	Color[] _leek = [];                      // value-ordered
	Vector2[] _tip = [];                     // the leek's end, per animation frame
	Vector2[] _mouth = [];
	Vector2[] _eye = [];
	int _bottom;                             // where her body meets the quay, in sheet pixels
	Color _plume, _plumeDark, _light;

	// The card's and the stage's geometry, baked ONCE in Bake and held.
	Vector2I _v1, _o2;
	int _width2, _height2;
	ImageTexture _quay1;                     // the quay, inside the card
	ImageTexture _far2, _sea2, _quay2;       // far shore, sea, near quay (with the stalls), all on the stage

	// ============================================================================= DATA

	protected override bool Load()
	{
		if (Species != "farfetchd") return false;             // this scene is hers alone
		if (StatusSheet.Sheet == null) return false;          // the hearts she gives off
		int n = Sprite.Count;
		// _bottom is the lowest body edge over every frame, so one foot line serves all poses and
		// she doesn't bob as the frames change.
		for (int i = 0; i < n; i++) _bottom = Mathf.Max(_bottom, (int)Sprite.Bounds(i).End.Y);
		var body0 = Sprite.Bounds(0);
		// count the saturated colours over the top of her first frame, left side only - the
		// commonest of them is the leek.
		var tally = new Dictionary<Color, int>();
		// Only the top 30% of the height and the left 42% of the width are scanned, so the leek
		// has to be held up on her left for the commonest saturated colour to be the leek and not
		// her plumage.
		for (int y = (int)body0.Position.Y; y < body0.Position.Y + body0.Size.Y * 0.3f; y++)
			for (int x = (int)body0.Position.X; x < body0.Position.X + body0.Size.X * 0.42f; x++)
				if (Sprite.ColorAt(0, x, y) is Color c && c.S > 0.3f && c.V > 0.2f)
					tally[c] = tally.GetValueOrDefault(c) + 1;
		if (tally.Count == 0) return false;
		Color leek = default;
		int best = 0;
		// Ties keep the first colour met in dictionary order; only a strictly larger count
		// replaces the leader.
		foreach (var (c, v) in tally) if (v > best) { best = v; leek = c; }
		var leeks = new List<Color>();
		foreach (var (c, v) in tally)
			if (MathF.Min(MathF.Abs(c.H - leek.H), 1f - MathF.Abs(c.H - leek.H)) < 0.08f && v >= 3) leeks.Add(c);
		// Sorted darkest to lightest, so _leek[^1] is the brightest leek shade, the one the toss
		// sparkle and the swoosh's edge use.
		leeks.Sort((a, b) => Luma(a).CompareTo(Luma(b)));
		_leek = [.. leeks];

		// her beak: the saturated colours along the bottom of her body; her eye: near-white.
		var beakKeys = new HashSet<uint>(); var eyeKeys = new HashSet<uint>();
		// Only every fourth frame is scanned, so a colour that shows up only in the skipped frames
		// never enters the beak or eye sets.
		for (int i = 0; i < n; i += 4)               // one pose in four reads her whole palette
		{
			var body = Sprite.Bounds(i);
			for (int y = (int)body.Position.Y; y < (int)body.End.Y; y++)
				for (int x = (int)body.Position.X; x < (int)body.End.X; x++)
					if (Sprite.ColorAt(i, x, y) is Color c)
					{
						// Only the lowest 6 rows of each body box are read for the beak colours,
						// and only bright, saturated pixels among them.
						if (y >= body.End.Y - 6 && c.S > 0.4f && c.V > 0.4f) beakKeys.Add(Key(c));
						if (Luma(c) > 0.92f && c.S < 0.1f) eyeKeys.Add(Key(c));
					}
		}
		var whole = new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y);
		var leekKeys = new HashSet<uint>();
		foreach (var lc in _leek) leekKeys.Add(Key(lc));
		var leekBoxes = Sprite.Find(leekKeys, whole, true);
		// The beak is searched in the top 60% of the sheet and the eye in the top 50%, so that
		// matching colours lower on the body are ignored.
		var beaks = Sprite.Find(beakKeys, new Rect2I(0, 0, Sprite.Size.X, (int)(Sprite.Size.Y * 0.6f)), true);
		var eyes = Sprite.Find(eyeKeys, new Rect2I(0, 0, Sprite.Size.X, (int)(Sprite.Size.Y * 0.5f)), true);
		// Without a leek run or a beak run in frame 0 there is no fallback pose to borrow from, so
		// the scene declines to play; later frames that miss either one reuse frame 0's box.
		if (leekBoxes[0] is not Rect2 r0 || beaks[0] is not Rect2 c0) return false;
		_tip = new Vector2[n]; _mouth = new Vector2[n]; _eye = new Vector2[n];
		for (int i = 0; i < n; i++)
		{
			var l = leekBoxes[i] ?? r0; var g = beaks[i] ?? c0;
			// The tip is the top-centre of the leek's box in that frame.
			_tip[i] = new(l.Position.X + l.Size.X / 2, l.Position.Y);
			// The mouth point sits at 45% across and halfway down the beak's box.
			_mouth[i] = new(g.Position.X + g.Size.X * 0.45f, g.Position.Y + g.Size.Y * 0.5f);
			// With no eye found in a frame, the eye is placed 6 pixels left of and 3 above the
			// mouth.
			_eye[i] = eyes[i] is Rect2 e ? e.GetCenter() : _mouth[i] + new Vector2(-6, -3);
		}
		_plume = Sprite.Commonest; _plumeDark = SignatureArt.Mix(_plume, Colors.Black, 0.45f);
		_light = Sprite.Lightest;
		return true;
	}

	/// <summary>
	/// The pivot is floored before rotating, so every point turned about one centre shares the same
	/// whole-pixel origin and the leek tip, mouth and body stay in register.
	/// </summary>
	static Vector2 Turn(Vector2 p, Vector2 pivot, float angle) => pivot.Floor() + (p - pivot.Floor()).Rotated(angle);
	/// <summary>
	/// Packs the colour as 0xRRGGBB with alpha left out, so the same colour at any opacity gives
	/// the same key; the sets built in Load and passed to Sprite.Find rely on this.
	/// </summary>
	static uint Key(Color c) => (uint)(c.R8 << 16 | c.G8 << 8 | c.B8);
	/// <summary>
	/// A weighted brightness using the 0.3 / 0.59 / 0.11 channel weights.
	/// </summary>
	static float Luma(Color c) => 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;

	// ======================================================================= CONTEXT

	public override int CloseTexel => 8;
	public override Color NameEdge => SignatureArt.Rgb(28, 88, 44);

	/// <summary>
	/// The card is drawn 40 pixels left of where the base class puts it.
	/// </summary>
	public override Vector2 CardShift(float t, Vector2 screen) => base.CardShift(t, screen)
		- new Vector2(40f, 0f);

	// ========================================================================== CLOCK

	public override CutawayCue[] Cues =>
	[
		CutawayCue.Sound(0.04f, "DUN_Tailwind", 0.30f),
		CutawayCue.Sound(Toss, "DUN_Cut", 0.40f),                              // she lets go
		CutawayCue.Sound(Chomp, "DUN_Berry", 0.75f),                        // the bite
		CutawayCue.Sound(Gulp, "DUN_Food", 0.50f),                          // swallowed
		CutawayCue.Sound(Rumble, "DUN_Hunger", 0.60f),                      // the rumble
		CutawayCue.Sound(Spot, "DUN_Identify", 0.50f),                      // her eye lights up
		CutawayCue.Cry(Spot + 0.05f, 0.90f),
		CutawayCue.Sound(Dash, "DUN_Aerial_Ace", 0.50f),
		CutawayCue.Sound(1.1f, "DUN_Tile_Step", 0.35f),
		CutawayCue.Sound(1.42f, "DUN_Fly", 0.40f),
		CutawayCue.Sound(Swipe, "DUN_Cut", 0.55f),                                    // her leek sweeps
		CutawayCue.Sound(Swipe + 0.06f, "DUN_Bounced", 0.40f),
		CutawayCue.Sound(Catch, "DUN_Berry", 0.75f),                  // the berry lands
		CutawayCue.Sound(Catch + 0.1f, "DUN_Stat_Up", 0.45f),
		CutawayCue.Sound(ExitFrom, "DUN_Speed_Up", 0.55f),                                    // off she goes
	];

	// ================================================================== CLOSE: CARD-SIZE

	public override void Bake(Vector2I cells)
	{
		_v1 = CloseCells(cells);
		_o2 = LayoutAt(cells);
		// The stage is 4 cells wider and taller than the card, leaving a 2-cell rim on each side.
		_width2 = cells.X + 4; _height2 = cells.Y + 4;     // the stage rounds the card up and keeps a rim

		// The card texture gets a 2-pixel rim; her feet stand at local y=cy, the water line sits
		// 30 above them and the far quay edge 30 above that.
		int cw = _v1.X + 2, cy = _v1.Y + 2;                 // her feet down at local y=cy, a rim clear
		// For example, with cy = 100 the water line is at 70 and the far edge at 40.
		int wl = cy - 30, qe = wl - 30;
		// ----- the pier-quay inside the card -----
		var quay = new SignatureArt.Bake(cw, cy);
		quay.Gradient(0, qe, SkyMay);
		Cumulus(quay, cw * 0.12f, 10, 22, 1); Cumulus(quay, cw * 0.66f, 6, 16, 2);
		for (int x = (int)(cw * 0.55f); x < cw; x++) for (int y = qe - 3; y < qe; y++) quay.Put(x, y, y == qe - 3 ? Coping : CopingShade);
		Lighthouse(quay, (int)(cw * 0.86f), qe - 3, 5, 26);
		quay.Gradient(qe, wl, [SeaLit, Sea, SeaDeep]);
		Ripples(quay, qe, wl, 3);
		Boat(quay, -6, (int)(cw * 0.40f), wl - 6, 12, HullBlue, 1, 3);
		Quay(quay, wl, cy, 0, 3);
		Bollard(quay, (int)(cw * 0.84f), wl + 8, 6);        // one behind her shoulder, proud of the coping
		_quay1 = quay.Texture();

		// ----- the STAGE: sky, clouds, the town and a lighthouse on the far shore -----
		var far = new SignatureArt.Bake(_width2 + 40, _height2);
		far.Gradient(0, _o2.Y + Horizon, SkyMay);
		far.Gradient(_o2.Y + Horizon, _height2, [SkyMay[^1], SkyMay[^1]]);
		// A fixed seed, so the clouds sit in the same places on every bake.
		var rng = new System.Random(7);
		// Clouds are spaced 70 to 119 pixels apart and begin at x = -10, so the first one can
		// overhang the left edge.
		for (int x = -10; x < far.Width; x += 70 + rng.Next(50)) Cumulus(far, x, _o2.Y + 10 + rng.Next(22), 14 + rng.Next(14), x + 5);
		Town(far, _o2.Y + Horizon, 5);
		for (int x = (int)(far.Width * 0.62f); x < far.Width; x++) for (int y = _o2.Y + Horizon - 3; y < _o2.Y + Horizon; y++) far.Put(x, y, y == _o2.Y + Horizon - 3 ? Coping : CopingShade);
		Lighthouse(far, (int)(far.Width * 0.90f), _o2.Y + Horizon - 3, 4, 22);
		_far2 = far.Texture();

		// The sea strip is 64 pixels wider than the stage; PaintStage offsets it by the camera
		// modulo 64, so the ripple pattern, which repeats every 64 pixels, tiles with no visible
		// seam.
		var sea = new SignatureArt.Bake(_width2 + 64, 30);
		sea.Gradient(0, sea.Height, [SeaLit, Sea, Sea, SeaDeep]);
		Ripples(sea, 0, sea.Height, 9);
		_sea2 = sea.Texture();

		// ----- the NEAR quay and the stalls on it, wider than the card so the pan reveals more -----
		var q2 = new SignatureArt.Bake(WorldWidth, _height2);
		Quay(q2, _o2.Y + QuayTop, _height2, 1, 4);
		for (int x = 8; x < q2.Width; x += 168) Bollard(q2, x, _o2.Y + QuayTop + 3, 4);
		foreach (var (X, W, Kind) in Stalls) Stall(q2, X + Pad, W, _o2.Y + StallBase, Kind);
		_quay2 = q2.Texture();
	}

	// ===================================== painters -------------------------------------

	/// <summary>flat-bottomed cumulus, with a faint shaded line along its underside.</summary>
	static void Cumulus(SignatureArt.Bake b, float x, int top, float width, int seed)
	{
		for (int k = 0; k < 6; k++)
		{
			float cx = x + (k - 2.5f) * width / 6 + SpeedFx.Hash(seed, k) * 4;
			float r = width * (0.16f + 0.12f * Mathf.Sin(k / 5f * Mathf.Pi)) + SpeedFx.Hash(seed, k + 9) * 2;
			int baseY = top + (int)(width * 0.30f);
			b.Oval((int)(cx - width * 0.16f), (int)(baseY - r), (int)(cx + width * 0.16f), baseY + 1, Cloud);
		}
		for (int c = (int)(x - width * 0.55f); c < x + width * 0.55f; c++) b.Put(c, top + (int)(width * 0.30f) + 1, CloudShade);
	}

	static void Lighthouse(SignatureArt.Bake b, int x, int foot, int half, int height)
	{
		for (int y = foot - height; y < foot; y++)
		{
			int seg = (foot - y) / 5;
			int r = half - (foot - y) / 8;
			for (int dx = -r; dx <= r; dx++)
			{
				Color c = seg % 2 == 1 ? LampBand : Lamp;
				if (dx == r) c = SignatureArt.Mix(c, Colors.Black, 0.2f);
				b.Put(x + dx, y, c);
			}
		}
		int top = foot - height;
		for (int y = top - 4; y < top; y++)                // the lamp room
			for (int dx = -2; dx <= 2; dx++)
				b.Put(x + dx, y, Mathf.Abs(dx) == 2 ? LampDark : SignatureArt.Rgb(255, 236, 160));
		b.Polygon([new Vector2(x - 4, top - 4), new Vector2(x + 5, top - 4), new Vector2(x + 0.5f, top - 8)], LampBand);
	}

	/// <summary>scattered light and dark ripples, with glints near the top.</summary>
	static void Ripples(SignatureArt.Bake b, int y0, int y1, int seed)
	{
		for (int y = y0 + 1; y < y1; y++)
			for (int x = 0; x < b.Width; x++)
			{
				float h = SpeedFx.Hash(x / 5 + seed, y);
				// Ripples get longer further down: 2 pixels at the top, growing by 1 every 6 rows.
				int d = 2 + (y - y0) / 6;
				// The ripple spacing repeats every 64 pixels of x, which is what lets the sea
				// strip wrap at 64 in PaintStage.
				if (Mathf.PosMod(x, 64) % (6 + d) != 0) continue;
				if (h < 0.18f) for (int k = 0; k < d; k++) b.Put(x + k, y, SignatureArt.Mix(SeaLit, Colors.White, 0.2f));
				else if (h > 0.9f) for (int k = 0; k < d; k++) b.Put(x + k, y, SeaDeep);
				else if (h > 0.86f && y < y0 + 8) b.Put(x, y, Glint);
			}
	}

	/// <summary>a hamlet on the horizon - gabled houses in five colours in front of the hills</summary>
	static void Town(SignatureArt.Bake b, int water, int seed)
	{
		for (int x = 0; x < b.Width; x++)
		{
			// The hill line is two sines added together, giving a ragged skyline 26 pixels above
			// the water, give or take up to 13.
			int top = water - 26 - (int)(8 * Mathf.Sin(x * 0.021f + seed) + 5 * Mathf.Sin(x * 0.053f));
			for (int y = top; y < water; y++) b.Put(x, y, y < top + 2 ? HillFar : Hill);
		}
		var rng = new System.Random(seed);
		// Houses start at x = -4 so the first one runs off the left edge; each one advances x by
		// its own width plus 0 or 1 pixel.
		for (int x = -4; x < b.Width;)
		{
			int w = 9 + rng.Next(8), h = 8 + rng.Next(9);
			Color face = Facades[rng.Next(Facades.Length)];
			Color roof = rng.Next(3) == 0 ? Slate : Roof;
			Color sh = SignatureArt.Mix(face, SkyMay[^1], 0.25f), shg = SignatureArt.Mix(roof, SkyMay[^1], 0.25f);
			for (int y = water - h; y < water; y++)
				for (int dx = 0; dx < w; dx++)
				{
					Color c = dx == w - 1 ? SignatureArt.Mix(sh, Colors.Black, 0.15f) : sh;
					if ((dx - 2) % 4 == 0 && (water - y) % 5 == 2 && y < water - 1) c = SignatureArt.Mix(Slate, SkyMay[^1], 0.2f);
					b.Put(x + dx, y, c);
				}
			// the gable
			b.Polygon([new Vector2(x - 1, water - h), new Vector2(x + w + 1, water - h),
				new Vector2(x + w / 2f, water - h - 4 - rng.Next(3))], shg);
			x += w + rng.Next(2);
		}
	}

	static void Boat(SignatureArt.Bake b, int x, int w, int waterline, int h, Color hull, int seed, int mastTop)
	{
		// a fishing boat whose hull narrows towards the keel, with a cabin of its own
		for (int y = waterline - h; y < waterline + 2; y++)
		{
			// The hull narrows by 2 pixels for every 3 rows down, mostly from the left side, since
			// only half as much is taken off the right.
			int narrow = Mathf.Max(0, (y - (waterline - h)) * 2 / 3 - 1);
			for (int dx = narrow; dx < w - narrow / 2; dx++)
			{
				Color c = y < waterline - h + 2 ? Hull : hull;
				if (y >= waterline) c = SignatureArt.Mix(hull, SeaDeep, 0.6f);
				b.Put(x + dx, y, c);
			}
		}
		int cab = x + w / 8;
		for (int y = waterline - h - 9; y < waterline - h; y++)
			for (int dx = 0; dx < 12; dx++) b.Put(cab + dx, y, dx % 4 == 1 && y < waterline - h - 4 && y > waterline - h - 8 ? LampDark : Cabin);
		// a mast, and two guy ropes
		int mx = x + w * 2 / 3;
		b.Line([new Vector2(mx, waterline - h), new Vector2(mx, mastTop)], WoodDark);
		b.Line([new Vector2(mx, mastTop + 2), new Vector2(cab + 11, waterline - h - 9)], SignatureArt.Mix(WoodDark, SkyMay[2], 0.4f));
		b.Line([new Vector2(mx, mastTop + 2), new Vector2(x + w - 2, waterline - h)], SignatureArt.Mix(WoodDark, SkyMay[2], 0.4f));
	}

	/// <summary>a real QUAY: coping at the sea's edge, then cobbles in courses with
	/// alternating joints</summary>
	static void Quay(SignatureArt.Bake b, int edge, int bottom, int stage, int seed)
	{
		// Stage quays get 4 rows of coping and the card quay 5.
		int coping = stage == 1 ? 4 : 5;
		for (int y = edge; y < bottom; y++)
			for (int x = 0; x < b.Width; x++)
			{
				int row = y - edge;
				Color c;
				if (row < coping)
				{
					c = row == 0 ? SignatureArt.Mix(Coping, Colors.White, 0.3f) : row == coping - 1 ? CopingShade : Mathf.PosMod(x, 14) == 0 ? CopingShade : Coping;
					if (row == coping - 1 && SpeedFx.Hash(x, seed) < 0.2f) c = Weed;
				}
				else
				{
					// courses of setts, growing taller down the quay
					int course = 3 + (y - edge - coping) / 10;
					// the joint pattern alternates a course at a time - accumulated down the quay so a
					// course stays a course as the rows grow
					int gy = 0; int yy = edge + coping;
					// Walks down course by course, because courses change height and y can't
					// simply be divided by a fixed height to find which course it falls in.
					while (yy + course <= y) { yy += course; ++gy; course = 3 + (yy - edge - coping) / 10; }
					int period = course * 2 + 1;
					// Odd courses are shifted by half a period, so the vertical joints alternate
					// from one course to the next.
					int off = (gy % 2) * period / 2;
					int px = Mathf.PosMod(x + off, period);
					float h = SpeedFx.Hash((x + off) / period + seed * 31, gy);
					c = h < 0.30f ? CobbleDark : h > 0.75f ? CobbleLit : Cobble;
					if (px == 0 || y == yy) c = Gap;
					else if (y == yy + 1 && px < period - 1) c = SignatureArt.Mix(c, Colors.White, 0.18f);
				}
				b.Put(x, y, c);
			}
	}

	static void Bollard(SignatureArt.Bake b, int x, int foot, int half)
	{
		for (int y = foot - half * 2; y < foot; y++)
			for (int dx = -half; dx <= half; dx++)
			{
				// The top 2 rows are a full half wide and the rows below are one pixel narrower,
				// which gives the cap its lip.
				int rr = y < foot - half * 2 + 2 ? half : half - 1;        // rounded cap
				if (System.Math.Abs(dx) <= rr) b.Put(x + dx, y, dx == -rr + 1 ? IronLit : Iron);
			}
		// The rope runs from -half to 2*half, so it trails off to the right of the post.
		for (int dx = -half; dx <= half * 2; dx++) b.Put(x + dx, foot - half, dx % 2 == 0 ? Rope : RopeDark);
	}

	// ================================================================ THE STALLS

	/// <summary><c>kind</c>: 0 = the GREENS (crates of leeks), 1 = the FRUIT (crates of berries),
	/// 2 = FISH on ice. The awning is the stall's colour; the stripes are its second colour.</summary>
	static void Stall(SignatureArt.Bake b, int x, int w, int foot, int kind)
	{
		var (awnTop, awnBand) = Awnings[kind];
		// The board top is 13 above the foot and the posts rise 36; the awning sits in the 8 rows
		// above the post tops.
		int table = foot - 13, poleTop = foot - 36;
		// two posts, the awning, then the board
		foreach (int vx in new[] { x + 1, x + w - 2 })
			for (int y = poleTop; y < foot; y++) b.Put(vx, y, vx == x + 1 ? WoodLit : WoodDark);
		for (int y = poleTop - 8; y < poleTop; y++)                  // the striped awning, over both posts
			for (int dx = -3; dx < w + 3; dx++)
			{
				// Each pair of rows up trims one more pixel off each end, sloping the awning's
				// sides.
				int scallop = (poleTop - y) / 2;
				if (dx < -3 + scallop || dx >= w + 3 - scallop) continue;     // sloped at the ends, not a box
				// The stripes are 5 pixels wide.
				b.Put(x + dx, y, (dx + 4) / 5 % 2 == 0 ? awnTop : awnBand);
			}
		// the scalloped eave
		for (int dx = -3; dx < w + 3; dx++)
		{
			// The eave dips 2 to 3 pixels deep and repeats every 6 pixels.
			int dip = 2 + (int)(2 * Mathf.Sin(Mathf.PosMod(dx + 3, 6) / 6f * Mathf.Pi));
			for (int k = 0; k < dip; k++)
				b.Put(x + dx, poleTop + k, (dx + 4) / 5 % 2 == 0 ? awnTop : awnBand);
			b.Put(x + dx, poleTop + dip, SignatureArt.Mix(awnTop, Colors.Black, 0.3f));
		}
		for (int y = table; y < foot; y++)                          // the trading board
			for (int dx = 0; dx < w; dx++)
				b.Put(x + dx, y, y == table ? WoodLit : y < table + 2 ? Wood
					: y == foot - 1 ? SignatureArt.Mix(awnBand, Colors.Black, 0.25f)
					: dx % 9 == 0 ? SignatureArt.Mix(awnBand, Colors.Black, 0.12f) : awnBand);
		// a shadowed kerb under the board
		for (int dx = 2; dx < w - 1; dx++) b.Put(x + dx, foot, Gap);
		// the goods ON the board
		var rng = new System.Random(kind * 13 + 1);
		if (kind == 0)
		{
			// One crate per 10 pixels of stall width; a partial crate is dropped.
			for (int s = 0; s < w / 10; s++)                          // crates of leeks
			{
				int bx = x + 3 + s * 10; Crate(b, bx, table, 9);
				for (int k = 0; k < 4; k++) { int ly = table - 3 - k % 2;
					b.Line([new Vector2(bx + k, ly + 1), new Vector2(bx + 3 + k, ly - 1)], LeekWhite);
					b.Line([new Vector2(bx + 4 + k, ly - 1), new Vector2(bx + 8 + k, ly - 5 - rng.Next(3))], k % 2 == 0 ? LeekGreen : LeekDark); }
			}
			return;
		}
		if (kind == 1)
		{
			for (int s = 0; s < w / 10; s++)                          // crates of fruit, each its own
			{
				int bx = x + 2 + s * 10; Crate(b, bx, table, 9);
				// Each crate's berry colour cycles through the four berry palettes.
				var berry = Berries[s % Berries.Length];
				for (int k = 0; k < 4; k++) BakeBerry(b, bx + 1 + k * 2 + k % 2, table - 3 - k % 2, berry);
			}
			return;
		}
		// ON ICE: a tray, and the catch set on it
		for (int dx = 1; dx < w - 1; dx++) for (int y = table - 3; y < table; y++)
				b.Put(x + dx, y, SpeedFx.Hash(dx, y) < 0.3f ? IceShade : Ice);
		for (int f = 0; f < w / 9; f++)
		{
			int fx = x + 3 + f * 9, fy = table - 3 - f % 2;
			b.Oval(fx, fy - 1, fx + 6, fy + 1, Fish);
			b.Put(fx + 1, fy - 1, FishLit); b.Polygon([new Vector2(fx + 6, fy), new Vector2(fx + 9, fy - 2), new Vector2(fx + 9, fy + 2)], Fish);
			b.Put(fx + 1, fy, LampDark);
		}
	}

	/// <summary>A slatted CRATE, so the stock rests ON the counter rather than floating over it.</summary>
	static void Crate(SignatureArt.Bake b, int x, int table, int w)
	{
		for (int y = table - 5; y < table; y++)
			for (int dx = 0; dx < w; dx++)
				b.Put(x + dx, y, y == table - 5 ? WoodLit : (y - table) % 2 == 0 ? WoodDark : Wood);
	}

	static void BakeBerry(SignatureArt.Bake b, int x, int y, (Color Fruit, Color Shade, Color Hi) c)
	{
		// fruit, shade and highlight
		b.Put(x, y, c.Fruit); b.Put(x + 1, y, c.Shade);
		b.Put(x, y - 1, c.Hi); b.Put(x + 1, y - 1, c.Fruit);
		b.Put(x + 1, y - 2, Leaf);              // a sprig
	}

	// ================================ drawing THE MOMENT: the pen, screen-true sizes ======

	static void Berry(PixelPen pen, Vector2 at, float r, int kind, float spin = 0)
	{
		var (fruit, shade, hi) = Berries[kind];
		at = at.Floor();
		pen.Disc(at, r + 1, SignatureArt.Rgb(24, 24, 32));
		pen.Disc(at, r, fruit);
		pen.Oval((at + new Vector2(r * 0.3f, r * 0.35f)).Floor(), new Vector2(r * 0.6f, r * 0.5f), shade);
		pen.Disc((at + new Vector2(-r * 0.4f, -r * 0.4f)).Floor(), System.Math.Max(1, r * 0.35f), hi);
		var nub = at + new Vector2(Mathf.Sin(spin) * r * 0.5f, -r).Floor();
		pen.Dot(nub + new Vector2(-1, -1), Leaf, 2);          // a little STALK, not a square
		pen.Dot(nub + new Vector2(1, -2), LeafDark, 1);
	}

	static void Juice(PixelPen pen, Vector2 at, float g, int kind, float size)
	{
		// g is the effect's progress from 0 to 1; outside that range nothing is drawn, so callers
		// can pass unclamped times.
		if (g < 0 || g >= 1) return;
		var (fruit, shade, hi) = Berries[kind];
		for (int k = 0; k < 7; k++)
		{
			// Spray angles fall between 27 and 153 degrees above the horizontal, so the juice
			// always bursts upward; the g² term then pulls it back down.
			float ang = -Mathf.Pi * (0.15f + 0.7f * SpeedFx.Hash(k, 41));
			float r = size * (0.6f + 0.6f * SpeedFx.Hash(k, 43));
			var p = (at + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r * g + new Vector2(0, size * 1.6f * g * g)).Floor();
			pen.Dot(p, k % 3 == 0 ? hi : k % 3 == 1 ? fruit : shade, g < 0.6f && k % 2 == 0 ? 2 : 1);
		}
	}

	/// <summary>A feather shaken loose, drifting down in her own plume colours.</summary>
	void Feather(PixelPen pen, Vector2 from, float g, float fall, int seed)
	{
		if (g is < 0 or >= 1) return;
		var p = (from + new Vector2(8 * Mathf.Sin(g * 7 + seed) + seed % 3 * 4, fall * g)).Floor();
		bool left = Mathf.Sin(g * 7 + seed) > 0;
		pen.Line(p, p + new Vector2(left ? 3 : -3, 1), _plume);
		pen.Dot(p + new Vector2(left ? 1 : -1, 1), _plumeDark);
	}

	/// <summary>A gull, perched or flying off with its wings beating.</summary>
	static void Gull(PixelPen pen, Vector2 feet, float lift, float t, int seed, bool left)
	{
		int f = left ? -1 : 1;
		// Once lift is above zero the body moves away 60 pixels per unit of lift in the facing
		// direction and rises 70.
		var body = (feet + new Vector2(-lift * 60 * f, -3 - lift * 70)).Floor();
		if (lift <= 0)
		{
			pen.Line(feet + new Vector2(-1, 0), feet + new Vector2(-1, -2), GullBeak);
			pen.Oval(body, new Vector2(4, 2), GullWhite);
			pen.Oval(body + new Vector2(-f, -1), new Vector2(3, 1), GullGrey);
			pen.Dot(body + new Vector2(-4 * f, -1), GullTip);
			pen.Disc(body + new Vector2(4 * f, -3), 1.6f, GullWhite);
			pen.Dot(body + new Vector2(6 * f, -3), GullBeak);
			// one beat in four a dark eye
			if (SignatureArt.Step(t + seed * 0.13f, 3f) % 4 == 0) pen.Dot(body + new Vector2(5 * f, -4), GullTip);
			return;
		}
		// The wings beat at 14 steps a second; seed * CloseFrom puts each gull on a different
		// phase.
		bool down = SignatureArt.Step(t + seed * CloseFrom, 14f) % 2 == 0;
		pen.Oval(body, new Vector2(4, 1.5f), GullWhite);
		pen.Disc(body + new Vector2(4 * f, -1), 1.4f, GullWhite);
		pen.Dot(body + new Vector2(6 * f, -1), GullBeak);
		foreach (int side in new[] { -1, 1 })
		{
			var w = body + new Vector2(side * 2 - 2 * f, down ? -7 : 5);
			pen.Line(body + new Vector2(side, -1), w, GullGrey);
			pen.Dot(w, GullTip);
		}
	}

	static void DrawRival(PixelPen pen, Vector2 feet, float s, int step)
	{
		// a chunky four-legged rival with a rim light, scaled to `s`
		foreach (var (o, col) in new[] { (new Vector2(-1, -1), RivalRim), (new Vector2(0, 0), Rival) })
		{
			// The rim-coloured copy is drawn one pixel up and left and the body colour over it, so
			// only a one-pixel edge of rim shows.
			var f = feet + o - new Vector2(0, 12 * s);
			Vector2 P(float x, float y) => (f + new Vector2(x, y) * s).Floor();
			int lw = Mathf.Max(1, (int)(2 * s));
			pen.Oval(f, new Vector2(10, 5) * s, col);
			var h = P(11, -7); pen.Oval(h, new Vector2(5, 4) * s, col);                 // the head
			pen.Polygon([h + new Vector2(-3, -2) * s, h + new Vector2(-2, -9) * s, h + new Vector2(1, -3) * s], col);
			pen.Polygon([h + new Vector2(3, -1) * s, h + new Vector2(8, 1) * s, h + new Vector2(3, 3) * s], col);
			pen.Line(P(-9, -2), P(-16, -3 + step % 2 * 2), col, lw);                    // the tail
			foreach (var (fx, dir) in new[] { (-6f, 0), (-3f, 1), (5f, 1), (8f, 0) })   // four chunky legs
			{ bool fw = (dir + step) % 2 == 0; pen.Line(P(fx, 3), P(fx + (fw ? 5 : -4), 12), col, lw); }
		}
		pen.Dot((feet + new Vector2(13, -20) * s).Floor(), Colors.White, 1);           // the glint in his eye
	}

	/// <summary>A puff of dust kicked up at her feet.</summary>
	static void Puff(PixelPen pen, Vector2 at, float size, float g, int side)
	{
		if (g < 0 || g >= 1) return;
		var p = (at + new Vector2(side * size * 1.4f * SignatureArt.EaseOut(g), -size * 0.6f * g)).Floor();
		pen.Oval(p, new Vector2(size * (0.5f + g), size * (0.35f + 0.45f * g)), new Color(Dust, 0.85f * (1 - g)));
	}

	/// <summary>The sweep of her leek: an arc about <c>pivot</c>, thickening as it goes.</summary>
	void Swoosh(PixelPen pen, Vector2 pivot, float radius, float a0, float a1, float k)
	{
		if (k <= 0 || _leek.Length == 0) return;
		// About 1.5 steps per pixel of arc length, so the arc draws with no gaps.
		int steps = (int)(Mathf.Abs(a1 - a0) * radius * 1.5f) + 1;
		for (int i = 0; i <= steps; i++)
		{
			float u = (float)i / steps;
			float ang = Mathf.Lerp(a0, a1, u);
			var dir = new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang));
			// The arc thickens from 1 pixel at its start to 5 at its end; the inner 2 pixels are
			// white and the rest leek-coloured.
			float thick = 1 + 4 * u * u;
			for (int d = 0; d < thick; d++)
				pen.Dot((pivot + dir * (radius - d)).Floor(), new Color(d >= 2 ? _leek[^1] : Colors.White, k * (0.35f + 0.65f * u)));
		}
	}

	/// <summary>The foreground props along the quay: barrels, boxes of fish, crab pots and rope.</summary>
	static void Props(PixelPen pen, Vector2I o, float cam, int bottom)
	{
		// The props move at 1.45 times the camera, ahead of the quay, which gives them foreground
		// parallax.
		float sx = cam * 1.45f;
		// Only the props from 80 pixels left of the view to 420 pixels past it are drawn.
		for (int k = (int)Mathf.Floor((sx - 80) / 130); k * 130 < sx + 420; k++)
		{
			float L = Mathf.Round(o.X + k * 130 + 50 * SpeedFx.Hash(k, 81) - sx);
			int kind = Mathf.PosMod(k, 4);
			int row = bottom + 4;
			if (kind == 0)                                        // a barrel
			{
				pen.Box(new Rect2(L, row - 30, 22, 30), Barrel);
				pen.Box(new Rect2(L + 2, row - 30, 3, 30), SignatureArt.Mix(Barrel, Colors.White, 0.2f));
				pen.Box(new Rect2(L + 17, row - 30, 5, 30), SignatureArt.Mix(Barrel, Colors.Black, 0.25f));
				foreach (int hoop in new[] { 4, 14, 24 })
					pen.Box(new Rect2(L - 1, row - 30 + hoop, 24, 3), Hoop);
				pen.Box(new Rect2(L, row - 32, 22, 2), SignatureArt.Mix(Barrel, Colors.Black, 0.4f));
			}
			else if (kind == 1)                                   // stacked boxes
			{
				for (int i = 0; i < 2; i++)
				{
					float lx = L + i * 6, ty = row - 15 - i * 15;
					pen.Box(new Rect2(lx, ty, 34, 15), Wood);
					pen.Box(new Rect2(lx, ty, 34, 2), WoodLit);
					pen.Box(new Rect2(lx, ty + 7, 34, 2), WoodDark);
					pen.Box(new Rect2(lx + 32, ty, 2, 15), WoodDark);
				}
				for (int f = 0; f < 4; f++) pen.Oval(new Vector2(L + 13 + f * 7, row - 31), new Vector2(4, 2), f % 2 == 1 ? FishLit : Fish);
			}
			else if (kind == 2)                                   // a crab pot
			{
				pen.Oval(new Vector2(L + 15, row - 3), new Vector2(16, 14), Pot);
				for (int i = -3; i <= 3; i++) pen.Line(new Vector2(L + 15 + i * 4, row - 16 + Mathf.Abs(i)), new Vector2(L + 15 + i * 5, row - 2), Net);
				pen.Line(new Vector2(L, row - 9), new Vector2(L + 30, row - 9), Net);
				pen.Box(new Rect2(L - 2, row - 4, 34, 3), SignatureArt.Mix(Pot, Colors.Black, 0.35f));
			}
			else                                                  // an open coil of rope
				for (int i = 0; i < 4; i++) pen.Ring(new Vector2(L + 14, row - 5 - i * 3), new Vector2(14 - i, 4), i % 2 == 0 ? Rope : RopeDark, 2, 0);
		}
	}

	// ================================================================= THE CLOSE

	/// <summary>Where she stands in the card: a shiver at the rumble, a crouch before the dash,
	/// then gone at speed.</summary>
	static Vector2 Close(float t, int w1, int h1)
	{
		float x = w1 * 0.36f;
		float y = h1 - 9;
		// During the rumble, until 0.68 s, she shivers one pixel left and right 30 times a second.
		if (t >= Rumble && t < 0.68f) x += SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1;
		// A one-pixel crouch in the 0.05 s before the dash.
		if (t >= Dash - 0.05f && t < Dash) y++;
		if (t >= Dash)
		{
			float d = t - Dash;
			// Her speed builds fast after the dash: 0.1 s in she has moved 6 + 42 = 48 pixels.
			x += 60 * d + 4200 * d * d;
		}
		return new Vector2(x, y);
	}

	public override Vector2I CloseView(float t) => new(1, 1);

	public override void PaintClose(CanvasItem c, float t)
	{
		int w = _v1.X + 2, h = _v1.Y + 2;
		var pen = Pen(c);
		c.DrawTexture(_quay1, Vector2.Zero);
		// two gulls wheeling over the water
		for (int k = 0; k < 2; k++)
		{
			var gull = new Vector2(Mathf.PosMod(w * (0.3f + 0.45f * k) + 14 * t * (k == 0 ? 1 : -1), w), 14 + 6 * k + 2 * Mathf.Sin(t * 3 + k)).Floor();
			bool up = SignatureArt.Step(t + k * 0.2f, 6f) % 3 == 0;
			pen.Line(gull, gull + new Vector2(-4, up ? -2 : -1), GullGrey);
			pen.Line(gull, gull + new Vector2(4, up ? -2 : -1), GullGrey);
			pen.Dot(gull, GullWhite);
		}

		var at = Close(t, w, h);
		int frame = t < Dash ? SignatureArt.Step(t, 10f) % Sprite.Count : SignatureArt.Step(t, 18f) % Sprite.Count;
		// The frame from the moment of the toss is held from 0.1 s to 0.2 s, so the leek stays put
		// while the berry leaves it.
		if (t >= 0.1f && t < 0.2f) frame = SignatureArt.Step(Toss, 10f) % Sprite.Count;     // held for the toss
		var feet = new Vector2(Mathf.Round(at.X - Sprite.Size.X / 2f), at.Y - _bottom);
		if (t >= Toss && t < 0.2f) feet.Y--;

		// the dust and feathers she leaves behind at the dash
		var start = new Vector2(w * 0.36f, h - 9);
		for (int side = -1; side <= 1; side += 2) Puff(pen, start + new Vector2(side * 5, 0), 4f, (t - Dash) / 0.3f, side);
		for (int k = 0; k < 3; k++) Feather(pen, start + new Vector2(-6 + k * 7, -34 + k * 5), (t - Dash - 0.02f * k) / 0.5f, 28f, k + 1);
		pen.Oval(new Vector2(at.X, at.Y + 1).Floor(), new Vector2(14, 2), new Color(SignatureArt.Rgb(96, 92, 90), 0.6f));

		if (t >= Dash)
		{
			for (int k = 3; k >= 1; k--)                     // ghosts behind her as she goes
			{
				var sh = new Vector2(-k * 9, 0);
				Sprite.DrawTurned(c, frame, feet + sh, new Color(Colors.White, 0.13f * (4 - k)), 0.18f, feet + sh + new Vector2(Sprite.Size.X / 2f, _bottom), true);
			}
			Sprite.DrawTurned(c, frame, feet, Colors.White, 0.18f, feet + new Vector2(Sprite.Size.X / 2f, _bottom), false);
		}
		else Sprite.Draw(c, frame, feet, Colors.White, false, 0, int.MaxValue, false);

		var tip = feet + _tip[frame];
		var mouth = feet + _mouth[frame];
		// the berry on the leek's tip, then tossed up into her mouth
		if (t < Toss) Berry(pen, tip + new Vector2(0, -3), 3f, 0);
		else if (t < Chomp)
		{
			float g = (t - Toss) / (Chomp - Toss);
			// The launch point uses the toss-time frame, not the current one, so the berry's arc
			// starts from where the leek tip actually was.
			var from = feet + _tip[SignatureArt.Step(Toss, 10f) % Sprite.Count] + new Vector2(0, -3);
			// A parabola on top of the straight line, peaking 18 pixels above it at g = 0.5.
			var p = from.Lerp(mouth, g) + new Vector2(0, -72 * g * (1 - g));
			Berry(pen, p, 3f, 0, t * 20);
			if (g < 0.35f) pen.Sparkle(from + new Vector2(0, 2), 3, new Color(Colors.White, 1 - g / 0.35f), _leek.Length == 0 ? null : _leek[^1], null);
		}
		Juice(pen, mouth, (t - Chomp) / 0.3f, 0, 12f);
		if (t >= Chomp && t < Chomp + 0.06f) pen.Star(mouth.Floor() + new Vector2(2, 0), 5f, 2f, 6, 0.3f, Colors.White, Berries[0].Hi);
		// the swallow
		float gulp = (t - Gulp) / 0.12f;
		if (gulp >= 0 && gulp < 1) pen.Disc((mouth + new Vector2(-5, 4 + 6 * gulp)).Floor(), 1.6f, SignatureArt.Mix(_light, Colors.White, 0.35f));
		// three hearts rising
		for (int k = 0; k < 3 && t < Dash; k++)
		{
			// Each heart starts CloseFrom seconds after the one before.
			float g = (t - Gulp - 0.04f - k * CloseFrom) / 0.34f;
			if (g < 0 || g >= 1) continue;
			// Heart frames run from Heart to Heart + 3 across the rise, a new one every quarter of
			// it.
			StatusSheet.Draw(c, Heart + Math.Min(3, (int)(g * 4)), (mouth + new Vector2(-8 + k * 7 + 2 * Mathf.Sin(g * 9 + k), -10 - 16 * g)).Floor(),
				48, false, 0, 96, new Color(1, 1, 1, 1 - g * g));
		}
		// the rumble lines at her belly
		float rumble = (t - Rumble) / 0.16f;
		if (rumble >= 0 && rumble < 1)
		{
			var belly = feet + new Vector2(Sprite.Bounds(frame).End.X + 2, _bottom * 0.58f);
			var ink = new Color(RumbleInk, 1 - rumble * rumble);
			for (int k = -1; k <= 1; k++)
			{
				var p = belly + new Vector2(2 * rumble + Math.Abs(k), k * 4);
				pen.Line(p.Floor(), (p + new Vector2(2, k * 2)).Floor(), ink);
				pen.Dot((p + new Vector2(-1, 0)).Floor(), ink);
			}
		}
		// her eye lights up
		float spot = (t - Spot) / 0.14f;
		if (spot >= 0 && spot < 1 && t < Dash)
			pen.Sparkle((feet + _eye[frame] + new Vector2(1, -1)).Floor(), spot < 0.5f ? 4 : 2, Colors.White, Colors.White, null);
		// speed lines once she's gone
		float dash = (t - Dash) / 0.25f;
		if (dash > 0)
		{
			for (int k = 0; k < 10; k++)
			{
				float y = 30 + SpeedFx.Hash(k, 51) * (h - 40);
				float x = SpeedFx.Hash(k, 53) * w + 120 * (t - Dash);
				pen.Line(new Vector2(x, y).Floor(), new Vector2(x - 14 - 16 * SpeedFx.Hash(k, 55), y).Floor(),
					new Color(Colors.White, 0.5f * Math.Max(0f, 1 - dash * 0.6f)));
			}
		}
	}

	// ================================================================= THE STAGE

	static float RacerX(float t)
	{
		float tt = t - StageFrom;
		float x = StartX + Run * tt;
		// After the exit she accelerates quadratically: 0.1 s later she is 22 pixels further on
		// than her steady run would put her.
		if (t > ExitFrom) x += 2200 * (t - ExitFrom) * (t - ExitFrom);
		return x;
	}
	static float Cam(float t)                                // the camera: she holds, then goes
	{
		float tt = t - StageFrom;
		// Until the exit, the camera follows her but eases up to 90 pixels behind over the first
		// second, so she drifts from StartX to the right of the view.
		if (t <= ExitFrom) return RacerX(t) - StartX - 90 * SignatureArt.EaseBoth(tt / 1f);
		float d = t - ExitFrom;
		// Continues from the exit value, 90 behind, with Run and a gentle acceleration, so she
		// pulls ahead and leaves the view.
		return RacerX(ExitFrom) - StartX - 90 + Run * d + 60 * d * d;
	}

	public override void PaintStage(CanvasItem c, float t)
	{
		var o = _o2;
		var pen = Pen(c);
		float sx = Cam(t);
		c.DrawTexture(_far2, new Vector2(-Mathf.Round(sx * 0.06f), 0));
		c.DrawTexture(_sea2, new Vector2(-Mathf.PosMod(Mathf.Round(sx * 0.22f), 64), o.Y + Horizon));

		// ----- the boats in the harbour -----
		float asx = sx * 0.5f;
		for (int k = (int)Mathf.Floor((asx - 120) / 150); k * 150 < asx + _width2 + 40; k++)
		{
			float X = k * 150 + 30 * SpeedFx.Hash(k, 61) - asx;
			var hull = SpeedFx.Hash(k, 63) < 0.33f ? HullRed : SpeedFx.Hash(k, 63) < 0.66f ? HullGreen : HullBlue;
			BoatPen(pen, new Vector2(Mathf.Round(X), o.Y + QuayTop - 4 + SignatureArt.Step(t + k * 0.3f, 2f) % 2),
				64 + (int)(20 * SpeedFx.Hash(k, 65)), hull, o.Y + 18 + (int)(12 * SpeedFx.Hash(k, 67)));
		}

		// ----- the near quay (with the stalls painted on it) -----
		float qx = o.X - Pad - Mathf.Round(sx);                 // local x0 = -Pad: the stalls' own screen position
		c.DrawTexture(_quay2, new Vector2(qx, 0));

		// THE BERRY PILE on the fruit stall; its top berry goes at the swipe
		var pile = new Vector2(o.X + PileX - Mathf.Round(sx), o.Y + StallBase - 16);
		for (int f = 0; f < 3; f++) for (int g = 0; g < 3 - f; g++)
			if (!(f == 2 && t >= Swipe + 0.04f))
				Berry(pen, pile + new Vector2((g - (2 - f) / 2f) * 6, -f * 5), 2.5f, 0);

		// ----- the gulls, lifting off as she comes past -----
		float L = RacerX(t);
		for (int k = 0; k < Gulls.Length; k++)
		{
			var (gx, gy) = Gulls[k];
			// A gull starts to lift when she is 40 pixels short of it, reaching full flight 150
			// pixels later.
			var flight = (L + 40 - gx) / 150;
			Gull(pen, new Vector2(o.X + gx - Mathf.Round(sx), o.Y + gy),
				flight > 0 ? SignatureArt.EaseOut(flight * 1.2f) * 1.2f + flight * 0.4f : 0, t, k, k % 2 == 1);
		}

		int bs = SignatureArt.Step(t, 10f);
		// two rivals along the quay: a small one on the far lane, a big one on the near
		var farRival = new Vector2(o.X + 150 + 112f * (t - StageFrom) - Mathf.Round(sx), o.Y + FarLane);
		if (farRival.X > -30 && farRival.X < _width2 + 30) DrawRival(pen, farRival.Floor(), 0.85f, bs);
		var rival = new Vector2(o.X + 50 + 105f * (t - StageFrom) - Mathf.Round(sx), o.Y + NearLane);

		int frame = SignatureArt.Step(t, 18f) % Sprite.Count;
		float lx = o.X + L - Mathf.Round(sx);
		var body = new Vector2(Mathf.Round(lx), o.Y + Lane - SignatureArt.Step(t, 9f) % 2);
		var feet = new Vector2(body.X - Mathf.Round(Sprite.Size.X / 2f), body.Y - _bottom);
		// She leans further forward after the exit, 0.22 rad against 0.14.
		float lean = t > ExitFrom ? 0.22f : 0.14f;
		var center = feet + new Vector2(Sprite.Size.X / 2f, _bottom);
		pen.Oval(new Vector2(lx, o.Y + Lane + 1).Floor(), new Vector2(12, 2), new Color(Gap, 0.6f));
		// a puff at each stride she has passed
		for (int k = 0; k < 6; k++)
		{
			// The strides are timed 0.36 s apart and placed where RacerX puts her at that time
			// before the exit.
			float at = StageFrom + k * 0.36f + 0.1f;
			float px = StartX + Run * (at - StageFrom);
			Puff(pen, new Vector2(o.X + px - Mathf.Round(sx) - 6, o.Y + Lane), 3f, (t - at) / 0.4f, -1);
		}
		if (t >= ExitFrom)
			// three fading ghosts behind her at the exit
			for (int k = 3; k >= 1; k--)
			{
				var sh = new Vector2(-k * 14, 0);
				Sprite.DrawTurned(c, frame, feet + sh, new Color(Colors.White, 0.12f * (4 - k)), lean, center + sh, true);
			}
		Sprite.DrawTurned(c, frame, feet, Colors.White, lean, center);
		if (rival.X > -30 && rival.X < _width2 + 30) DrawRival(pen, rival.Floor(), 1.15f, bs + 1);   // his own off-beat
		Props(pen, o, sx, _height2);

		// ----- her leek sweeps at the stall -----
		float sw = (t - Swipe) / 0.12f;
		var tip = Turn(feet + _tip[frame] + new Vector2(2, 20), center, lean);
		if (sw is >= 0 and < 1.6f)
			Swoosh(pen, tip, 30, -0.6f, -0.6f + 2.4f * Mathf.Min(1, sw), Mathf.Min(1, 1.6f - sw));
		if (t >= Swipe + 0.04f && t < Catch)
		{
			// the berry flies off the pile, up and over, into her mouth
			float g = (t - Swipe - 0.04f) / (Catch - Swipe - 0.04f);
			var slot = pile + new Vector2(0, -10);                 // the top of the pile
			// Her mouth is taken from where she will be at Catch, not where she is now, so the
			// berry lands where her mouth will be at the catch.
			int who = SignatureArt.Step(Catch, 18f) % Sprite.Count; // her pose at the catch
			var catchAt = new Vector2(Mathf.Round(o.X + RacerX(Catch) - Mathf.Round(sx)) - Mathf.Round(Sprite.Size.X / 2f), o.Y + Lane - _bottom);
			var from = Turn(catchAt + _mouth[who], catchAt + new Vector2(Sprite.Size.X / 2f, _bottom), lean);
			// A higher arc than the card's, peaking 26 pixels above the straight line.
			var p = slot.Lerp(from, g) + new Vector2(0, -104 * g * (1 - g));
			Berry(pen, p, 2.5f, 0, t * 24);
			if (g < 0.3f) pen.Sparkle(slot + new Vector2(0, 3), 3, new Color(Colors.White, 1 - g / 0.3f), null, null);
		}
		var mouth = Turn(feet + _mouth[frame], center, lean);
		Juice(pen, mouth, (t - Catch) / 0.3f, 0, 7f);
		for (int k = 0; k < 2; k++)
		{
			float g = (t - Catch - 0.05f - k * 0.08f) / 0.36f;
			if (g is >= 0 and < 1) StatusSheet.Draw(c, Heart + Math.Min(3, (int)(g * 4)), (mouth + new Vector2(-6 + k * 8, -8 - 14 * g)).Floor(),
				48, false, 0, 96, new Color(1, 1, 1, 1 - g * g));
		}

		// ----- the exit: speed lines across the stage -----
		float ex = (t - ExitFrom) / 0.2f;
		if (ex > 0)
		{
			for (int k = 0; k < 16; k++)
			{
				float ay = o.Y + 40 + SpeedFx.Hash(k, 71) * 90, ax = Mathf.PosMod(SpeedFx.Hash(k, 73) * _width2 - 500 * (t - ExitFrom), _width2);
				pen.Line(new Vector2(ax, ay).Floor(), new Vector2(ax + 12 + 18 * SpeedFx.Hash(k, 75), ay).Floor(), new Color(Colors.White, 0.55f * Mathf.Min(1, ex)));
			}
		}
	}

	static void BoatPen(PixelPen pen, Vector2 waterline, int w, Color hull, int mastTop)
	{
		float x = waterline.X, y = waterline.Y;
		pen.Line(new Vector2(x + w / 3, y - 10), new Vector2(x + w / 3, mastTop), WoodDark);   // the mast and its stays
		pen.Line(new Vector2(x + w / 3, mastTop + 2), new Vector2(x + 2, y - 10), SignatureArt.Mix(WoodDark, SkyMay[2], 0.5f));
		pen.Line(new Vector2(x + w / 3, mastTop + 2), new Vector2(x + w - 4, y - 10), SignatureArt.Mix(WoodDark, SkyMay[2], 0.5f));
		pen.Box(new Rect2(x + w / 3 - 3, mastTop + 6, 7, 1), WoodDark);
		pen.Polygon([new Vector2(x, y - 10), new Vector2(x + w, y - 12), new Vector2(x + w - 6, y), new Vector2(x + 5, y)], hull);
		pen.Polygon([new Vector2(x, y - 10), new Vector2(x + w, y - 12), new Vector2(x + w - 0.5f, y - 10), new Vector2(x + 0.5f, y - 8)], Hull);
		pen.Box(new Rect2(x + w * 0.55f, y - 19, 12, 8), Cabin);
		pen.Box(new Rect2(x + w * 0.55f + 2, y - 17, 3, 3), LampDark);
		pen.Box(new Rect2(x + w * 0.55f + 7, y - 17, 3, 3), LampDark);
		pen.Box(new Rect2(x + w * 0.55f - 1, y - 20, 14, 1), hull);                            // the cabin roof
	}
}
