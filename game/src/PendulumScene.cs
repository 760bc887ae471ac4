/*
 * Plays a two-shot cutaway for the "drowzee" and "hypno" species only: a close view in a small
 * hall, then a wider gallery the camera pans across. Load scans every sprite frame once for the
 * feet line, an eye point and, for hypno, a medal point whose sideways travel drives the sway.
 * Bake paints both halls into textures sized from the layout cells. PaintClose and PaintStage draw
 * over those textures at scene time t, so Load and Bake must both have run before either is
 * called. The timing constants, in seconds, keep the cue sounds in step with the drawn rings,
 * droop, lull, sleep, dream and eating.
 */
using Godot;

namespace TorsaTec.Game;

/// <summary>Drowzee's and Hypno's cutaway: the pendulum hall, the swinging and the hypnosis, the sleep and the eaten
/// dream. Both halls are baked once into textures.</summary>
public sealed class PendulumScene : CutawayScene
{
	private const float FullSeconds = 3.4f;
	/// <summary>
	/// Seconds per full sway of the drowzee sine in Swing, and per swing of the big bob in Great.
	/// </summary>
	private const float Period = 1f;
	/// <summary>
	/// The hypno sprite steps at this rate so its medal frames sweep quickly; drowzee steps at 12.
	/// </summary>
	private const int SwingFps = 18;
	/// <summary>
	/// Scene times in seconds: the rings start, the eye spiral appears, the head droops, the walk
	/// slows, sleep falls, the dream leaves, and the dream is eaten.
	/// </summary>
	private const float Rings = 0.26f;
	private const float Spiral = 0.5f;
	private const float Droop = 0.8f;
	private const float Lull = 1.45f;
	private const float Sleep = 1.9f;
	private const float Dream = 2.05f;
	private const float Eat = 2.6f;
	/// <summary>
	/// Load rejects the scene when either sheet has no texture, so the draw calls can assume both
	/// are present.
	/// </summary>
	static readonly MoveSheet RingSheet = new("PRAS-Psybeam");
	static readonly MoveSheet DreamSheet = new("PRAS-DreamEater");

	/// <summary>
	/// Half the medal's sideways travel across all frames, kept at 1 or more so Swing can divide by
	/// it.
	/// </summary>
	private float _coinHalf = 1f;
	/// <summary>
	/// True only for hypno: the sway then follows the medal found in the frames instead of a sine.
	/// </summary>
	private bool _swings;
	private float _coinMid;
	/// <summary>
	/// The lowest bounds edge over all frames; drawing a frame at floorY minus this puts the
	/// sprite's feet on the floor.
	/// </summary>
	private int _bottom;

	//The hall's colours.
	private static readonly Color Stone = SignatureArt.Rgb(190, 180, 202);
	private static readonly Color StoneDark = SignatureArt.Rgb(158, 148, 176);
	private static readonly Color StoneLit = SignatureArt.Rgb(226, 214, 212);
	private static readonly Color Pilaster = SignatureArt.Rgb(208, 198, 214);
	private static readonly Color Coffer = SignatureArt.Rgb(124, 112, 140);
	private static readonly Color CofferDark = SignatureArt.Rgb(84, 74, 102);
	private static readonly Color Cornice = SignatureArt.Rgb(234, 224, 220);
	private static readonly Color[] Sky = { SignatureArt.Rgb(146, 164, 204), SignatureArt.Rgb(200, 194, 214),
		SignatureArt.Rgb(246, 206, 170), SignatureArt.Rgb(255, 198, 124) };
	private static readonly Color Lead = SignatureArt.Rgb(66, 58, 78);
	private static readonly Color Sun = SignatureArt.Rgb(255, 240, 200);
	private static readonly Color Marble = SignatureArt.Rgb(60, 88, 80);
	private static readonly Color MarbleLit = SignatureArt.Rgb(92, 122, 108);
	private static readonly Color Brass = SignatureArt.Rgb(186, 142, 60);
	private static readonly Color BrassDark = SignatureArt.Rgb(108, 76, 28);
	private static readonly Color BrassLit = SignatureArt.Rgb(240, 208, 120);
	private static readonly Color BrassHot = SignatureArt.Rgb(255, 248, 210);
	private static readonly Color Cream = SignatureArt.Rgb(232, 222, 202);
	private static readonly Color Slate = SignatureArt.Rgb(170, 166, 186);
	private static readonly Color Glow = SignatureArt.Rgb(255, 212, 140);
	private static readonly Color Peg = SignatureArt.Rgb(178, 52, 42);
	private static readonly Color PegDark = SignatureArt.Rgb(108, 30, 26);
	private static readonly Color Rival = SignatureArt.Rgb(50, 42, 64);
	private static readonly Color RivalRim = SignatureArt.Rgb(255, 222, 160);
	private static readonly Color Spin = SignatureArt.Rgb(116, 46, 168);
	private static readonly Color Shade = SignatureArt.Rgb(40, 32, 52);
	/// <summary>
	/// Rows of the gallery measured from the stage origin's y. RoseX and the window spacing are
	/// columns from its x.
	/// </summary>
	const int CorniceY = 10;
	const int WindowTop = 22;
	const int Sill = 76;
	const int FloorY = 92;
	const int RoseY = 112;
	const int BobY = 98;
	const int FarFeet = 104;
	const int Feet = 124;
	const int PanMax = 150;
	const int WindowGap = 80;
	const int WindowW = 30;
	const int RoseX = 330;
	/// <summary>
	/// The left edge of the first gallery window, one spacing step left of the texture's edge,
	/// keeping the grid in line with _o2.X + WindowW. For _o2.X = 10 it gives 40 - 80 × 1 = -40.
	/// </summary>
	private int FirstWindow => _o2.X + WindowW - WindowGap * ((_o2.X + WindowW) / WindowGap + 1);
	/// <summary>
	/// _v1 holds the close view's cell size, and _o2 holds the stage origin that every gallery
	/// coordinate is offset by.
	/// </summary>
	private Vector2I _v1, _o2;
	private int _width2, _height2;
	/// <summary>
	/// Null until Bake runs; the paint methods dereference them without a check.
	/// </summary>
	private ImageTexture? _hall1, _hall2;
	private Vector2[] _eye = System.Array.Empty<Vector2>(), _coin = System.Array.Empty<Vector2>();

	protected override bool Load()
	{
		// Any other species declines the scene, and the caller gets false before any scanning is
		// done.
		if (Species != "drowzee" && Species != "hypno") return false;
		if (RingSheet.Sheet is null || DreamSheet.Sheet is null) return false;
		_swings = Species == "hypno";
		var n = Sprite.Count;
		_bottom = 0;
		// Keeps the deepest bottom edge over all frames, so a frame that lifts off the ground
		// still shares one floor line.
		for (var f = 0; f < n; f++) _bottom = System.Math.Max(_bottom, (int)Sprite.Bounds(f).End.Y);
		_eye = new Vector2[n];
		for (var f = 0; f < n; f++)
		{
			var bounds = Sprite.Bounds(f);
			var sum = Vector2.Zero; int count = 0;
			// Looks for the eye in the top 32% of the frame's bounds and the right 65% of its
			// width. Only near-white pixels of low saturation count toward the average.
			for (var y = (int)bounds.Position.Y; y < (int)(bounds.Position.Y + bounds.Size.Y * 0.32f); y++)
				for (var x = (int)(bounds.Position.X + bounds.Size.X * 0.35f); x < (int)bounds.End.X; x++)
				{
					var c = Sprite.ColorAt(f, x, y);
					if (c is { } px && Luma(px) > 0.9f && px.S < 0.15f) { sum += new Vector2(x, y); count++; }
				}
			// The +0.5 moves the average to pixel centres. A frame with no bright pixel falls back
			// to a point 65% across and 25% down its bounds.
			_eye[f] = count > 0 ? sum / count + new Vector2(0.5f, 0.5f)
				: new Vector2(bounds.Position.X + bounds.Size.X * 0.65f, bounds.Position.Y + bounds.Size.Y * 0.25f);
		}
		_coin = new Vector2[n];
		// Hypno must yield a medal on at least one frame, or the scene is declined. Drowzee's
		// _coin stays all zeros and is never read.
		if (_swings && !FindCoin()) return false;
		if (_swings)
		{
			float low = float.MaxValue, high = float.MinValue;
			foreach (var c in _coin) { low = System.Math.Min(low, c.X); high = System.Math.Max(high, c.X); }
			// The midpoint and half-range of the medal's x. For x from 10 to 18, the mid is 14 and
			// the half is 4, so Swing maps a medal at x = 16 to 0.5.
			_coinMid = (low + high) / 2; _coinHalf = System.Math.Max(1f, (high - low) / 2f);
		}
		return true;
	}

	/// <summary>The medal on each frame: the largest connected blob of grey on the sprite's left half, counting only
	/// pixels that are grey on few frames, so the still parts of the body drop out. Its lowest rows give the medal's
	/// centre; a frame without a blob big enough holds the last one found.</summary>
	private bool FindCoin()
	{
		// Grey means a saturation under 0.3 and a luma over 0.2, which lets dark outline pixels
		// drop out.
		static bool Grey(Color c) => c.S < 0.3f && Luma(c) > 0.2f;
		int n = Sprite.Count, w = Sprite.Size.X, h = Sprite.Size.Y, half = w / 2;
		var often = new int[w * h];                          //on how many frames each pixel is grey
		for (var f = 0; f < n; f++)
		{
			var b = Sprite.Bounds(f);
			for (var y = (int)b.Position.Y; y < (int)b.End.Y; y++)
				for (var x = (int)b.Position.X; x < (int)b.End.X; x++)
					if (Sprite.ColorAt(f, x, y) is { } c && Grey(c)) often[y * w + x]++;
		}
		// A pixel is kept only where it is grey now and grey on fewer than 35% of frames. With 20
		// frames, that means it is grey on at most 6 of them, so a steady grey body drops out.
		bool Rare(int f, int x, int y) => Sprite.ColorAt(f, x, y) is { } c && Grey(c) && often[y * w + x] * 100 < n * 35;
		var made = new bool[n];
		var seen = new bool[w * h];
		var stack = new System.Collections.Generic.Stack<Vector2I>();
		for (var f = 0; f < n; f++)
		{
			// The visited map is per frame, so it is cleared before each frame's fill.
			System.Array.Clear(seen);
			var best = new System.Collections.Generic.List<Vector2I>();
			for (var y = 0; y < h; y++)
				for (var x = 0; x < half; x++)
				{
					// Each unvisited rare pixel starts an 8-connected flood fill that uses the
					// explicit stack, so a large blob cannot overflow the call stack.
					if (seen[y * w + x] || !Rare(f, x, y)) continue;
					var blob = new System.Collections.Generic.List<Vector2I>();
					seen[y * w + x] = true; stack.Push(new Vector2I(x, y));
					while (stack.Count > 0)
					{
						var p = stack.Pop(); blob.Add(p);
						for (var dy = -1; dy <= 1; dy++)
							for (var dx = -1; dx <= 1; dx++)
							{
								int nx = p.X + dx, ny = p.Y + dy;
								// The fill stays on the left half of the canvas, so a grey blob on
								// the right half is never joined in.
								if (nx < 0 || ny < 0 || nx >= half || ny >= h || seen[ny * w + nx] || !Rare(f, nx, ny)) continue;
								seen[ny * w + nx] = true; stack.Push(new Vector2I(nx, ny));
							}
					}
					// Only a strictly larger blob replaces the best one, so on a tie the blob
					// found first, scanning row by row, wins.
					if (blob.Count > best.Count) best = blob;
				}
			if (best.Count < 20) continue;                   //too small to be the medal
			// Finds the blob's lowest row, so the centre can be taken from the bottom rows of the
			// medal rather than from the chain above it.
			var low = 0; foreach (var p in best) low = System.Math.Max(low, p.Y);
			var coin = Vector2.Zero; var got = 0;
			foreach (var p in best)
				if (p.Y > low - 9) { coin += p; got++; }     //the lowest nine rows
			_coin[f] = coin / got + new Vector2(0.5f, 0.5f); made[f] = true;
		}
		// With no frame holding a large enough blob, Load fails instead of swaying from an empty
		// table.
		var first = System.Array.IndexOf(made, true);
		if (first < 0) return false;
		var last = _coin[first];
		// Frames before the first found medal take its position, because last starts there. Later
		// gaps repeat the most recent medal.
		for (var f = 0; f < n; f++)
		{
			if (made[f]) last = _coin[f];
			else _coin[f] = last;                              //a frame with no medal holds the last, it doesn't jump
		}
		return true;
	}
	/// <summary>
	/// A weighted brightness on the colour's 0..1 channels, with weights that sum to 1, so white
	/// gives 1.
	/// </summary>
	private static float Luma(Color c) => 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;

	#region call
	public override int CloseTexel => 8;
	public override Color NameEdge => SignatureArt.Rgb(FloorY, 36, 120);
	/// <summary>
	/// Each cue pairs a time with a sound and volume. Several times reuse the beat constants, so
	/// moving a beat moves its sound with it.
	/// </summary>
	public override CutawayCue[] Cues => new[]
	{
		CutawayCue.Sound(0.05f, "DUN_Heal_Bell", 0.45f),
		CutawayCue.Sound(0.18f, "DUN_Identify", 0.45f),
		CutawayCue.Sound(Rings, "DUN_Confuse_Ray", 0.55f),
		CutawayCue.Sound(0.5f, "DUN_Confused", 0.5f),
		CutawayCue.Sound(0.66f, "DUN_Identify", 0.4f),
		CutawayCue.Cry(0.72f, 0.85f),
		CutawayCue.Sound(Droop, "DUN_Speed_Down", 0.5f),
		CutawayCue.Sound(1.11f, "DUN_Tile_Step", 0.4f),
		CutawayCue.Sound(1.30f, "DUN_Kinesis", 0.4f),
		CutawayCue.Sound(Lull, "DUN_Speed_Down", 0.45f),
		CutawayCue.Sound(Sleep, "DUN_Sleep", 0.5f),
		CutawayCue.Sound(Dream, "DUN_Mist", 0.4f),
		CutawayCue.Sound(Eat, "DUN_Absorb", 0.6f),
		CutawayCue.Sound(ExitFrom, "DUN_Speed_Up", 0.55f),
	};

	/// <summary>
	/// The close view is always one cell, whatever time is passed in.
	/// </summary>
	public override Vector2I CloseView(float t) => new(1, 1);
	#endregion

	#region bake
	public override void Bake(Vector2I cells)
	{
		// The stage canvas is the cell size plus 4. The close canvas is the close cell size plus
		// 2, matching what PaintClose recomputes.
		_v1 = CloseCells(cells); _o2 = LayoutAt(cells);
		_width2 = cells.X + 4; _height2 = cells.Y + 4;
		var o1 = _o2;
		var w1 = _v1.X + 2; var h1 = _v1.Y + 2;
		var middle = w1 / 2;
		var yard = h1 - 26;
		// The 8 spare columns keep the texture covering the frame when PaintClose shifts it left
		// by up to 4 pixels.
		var hall1 = new SignatureArt.Bake(w1 + 8, h1);
		// The wall above the floor band has three cornice rows, a fourth row dashed dark on every
		// third pixel, then stone with dark speckles on 2×3 blocks where the hash falls under
		// 0.08.
		for (var y = 0; y < yard; y++)
			for (var x = 0; x < hall1.Width; x++)
				hall1.Put(x, y, y < 3 ? Cornice
					: y == 3 ? (x % 3 == 0 ? StoneDark : Cornice)
					: SpeedFx.Hash(x / 2, y / 3) < 0.08f ? StoneDark : Stone);
		//The two windows, rounded at the top, each with the sun on its outer side.
		var windows = new int[] { middle - 52, middle + 26 };
		// Each window gets a pilaster strip on both sides, lit on the left and shaded on the
		// right.
		foreach (var wx in windows)
		{
			for (var y = 4; y < yard - 6; y++)
			{
				hall1.Put(wx - 6, y, Pilaster); hall1.Put(wx - 5, y, StoneLit);
				hall1.Put(wx + WindowW, y, Pilaster); hall1.Put(wx + 31, y, StoneDark);
			}
			// The sign puts the sun on the outer side: the right window's disc goes right and the
			// left one's goes left.
			Window(hall1, wx, 9, yard - 14, 26, wx > middle ? 1 : -1);
		}
		Wainscot(hall1, yard - 6, yard);
		Floor(hall1, yard, h1, middle + 4, windows, 26);
		Rose(hall1, new Vector2(middle + 4, yard + 11), new Vector2(50f, 6f));
		_hall1 = hall1.Texture();
		//The gallery, PanMax wider than the stage: the camera pans across it.
		var hall2 = new SignatureArt.Bake(_width2 + PanMax + 8, _height2);
		// Above the cornice row is a coffered ceiling of 16×9 cells: lines at offsets 0 and 1,
		// shadow on the last rows and columns of each cell, dark fill elsewhere. Below it sit four
		// cornice rows, then stone.
		for (var y = 0; y < o1.Y + FloorY - 8; y++)
			for (var x = 0; x < hall2.Width; x++)
			{
				// PosMod keeps the row offset between 0 and 8 for rows above the cornice, where
				// the raw difference is negative.
				var from = Godot.Mathf.PosMod(y - (o1.Y + CorniceY), 9);
				var f = Godot.Mathf.PosMod(x, 16);
				var c = y < o1.Y + CorniceY
					? (from == 0 || f == 0) ? Coffer
						: from == 1 || f == 1 ? SignatureArt.Mix(Coffer, Cornice, 0.3f)
						: from >= 7 || f >= 14 ? Shade : CofferDark
					: y < o1.Y + CorniceY + 4
						? (y == o1.Y + CorniceY + 3 ? (x % 3 == 0 ? StoneDark : Cornice)
							: y == o1.Y + CorniceY ? StoneLit : Cornice)
						: SpeedFx.Hash(x / 2, y / 3) < 0.08f ? StoneDark : Stone;
				hall2.Put(x, y, c);
			}
		var gallery = new System.Collections.Generic.List<int>();
		// Windows every WindowGap pixels from the first, which may start left of the texture, so
		// partly visible windows still get drawn.
		for (var wx = FirstWindow; wx < hall2.Width; wx += WindowGap) gallery.Add(wx);
		foreach (var wx in gallery)
		{
			// A pilaster strip runs from wx - 22 to wx - 15, with a lit left edge and a dark right
			// edge.
			for (var y = o1.Y + CorniceY + 4; y < o1.Y + FloorY - 8; y++)
				for (var x = wx - WindowTop; x < wx - 14; x++)
					hall2.Put(x, y, x == wx - WindowTop ? StoneLit : x == wx - 15 ? StoneDark : Pilaster);
			// Two capital rows, a little wider than the strip, sit on top of it.
			for (var x = wx - 24; x < wx - 12; x++)
			{
				hall2.Put(x, o1.Y + CorniceY + 4, Cornice);
				hall2.Put(x, o1.Y + CorniceY + 5, StoneLit);
			}
			//Only the window by the rose has the sun in it.
			Window(hall2, wx, o1.Y + WindowTop, o1.Y + Sill, WindowW,
				wx >= o1.X + RoseX - 20 && wx < o1.X + RoseX + WindowGap - 20 ? 1 : 0);
		}
		Wainscot(hall2, o1.Y + FloorY - 8, o1.Y + FloorY);
		// The floor's vanishing point sits 75 pixels right of the layout's centre.
		Floor(hall2, o1.Y + FloorY, _height2, o1.X + Layout.X / 2 + 75, gallery.ToArray(), WindowW);
		Rose(hall2, new Vector2(o1.X + RoseX, o1.Y + RoseY), new Vector2(84f, 11f));
		_hall2 = hall2.Texture();
	}
	private static void Window(SignatureArt.Bake b, int x0, int top, int sill, int width, int sun)
	{
		// r is half the width, so the arched head is a semicircle centred on the window's middle.
		var r = width / 2f; var cx = x0 + r;
		for (var y = top; y < sill; y++)
			for (var x = x0; x < x0 + width; x++)
			{
				// dy is positive only in the top r rows, the arch, where pixels outside the circle
				// are skipped.
				float dy = top + r - y - 0.5f, dx = x + 0.5f - cx;
				if (dy > 0 && dx * dx + dy * dy > r * r) continue;
				// In the arch, the frame is the outer 1.2 pixels of the circle; below the arch, it
				// is the two side columns.
				var on = dy > 0 ? dx * dx + dy * dy > (r - 1.2f) * (r - 1.2f) : (x == x0 || x == x0 + width - 1);
				// The glass is graded through the four sky colours over 0..0.4, 0.4..0.8 and
				// 0.8..1 of the height.
				var fade = (y - top) / (float)(sill - top);
				var c = fade < 0.4f ? SignatureArt.Mix(Sky[0], Sky[1], fade / 0.4f)
					: fade < 0.8f ? SignatureArt.Mix(Sky[1], Sky[2], (fade - 0.4f) / 0.4f)
					: SignatureArt.Mix(Sky[2], Sky[3], (fade - 0.8f) / 0.2f);
				if (sun != 0)
				{
					// The sun sits 7 rows above the sill, shifted sideways by 0.35 r. It is solid
					// within 3.5 pixels and half mixed out to 7.
					var disc = new Vector2(cx + sun * r * 0.35f, sill - 7);
					var gap = new Vector2(x + 0.5f, y + 0.5f).DistanceTo(disc);
					if (gap < 3.5f) c = Sun; else if (gap < 7f) c = SignatureArt.Mix(c, Sun, 0.5f);
				}
				// The lead covers the frame, a centre bar and a crossbar every 9 rows below the
				// arch.
				b.Put(x, y, on || Godot.Mathf.Abs(dx) < 0.6f || (y - top > r && (y - top - (int)r) % 9 == 0) ? Lead : c);
			}
		// The sill is two rows, lit over dark, and overhangs the opening by 2 pixels on each side.
		for (var x = x0 - 2; x < x0 + width + 2; x++) { b.Put(x, sill, StoneLit); b.Put(x, sill + 1, StoneDark); }
	}

	private static void Wainscot(SignatureArt.Bake b, int y0, int y1)
	{
		for (var y = y0; y < y1; y++)
			for (var x = 0; x < b.Width; x++)
			{
				// The top two rows are brass, the bottom row is shade, and marble fills the rows
				// between.
				var c = y == y0 ? BrassLit
					: y == y0 + 1 ? Brass
					: y == y1 - 1 ? Shade
					: Marble;
				// The veins appear where two sines sum above 1.5, so they repeat as a fixed
				// pattern.
				if (y > y0 + 1 && y < y1 - 1 && Godot.Mathf.Sin(x * 0.31f + y * 1.7f) + Godot.Mathf.Sin(x * CloseFrom) > 1.5f)
					c = MarbleLit;
				b.Put(x, y, c);
			}
	}

	private static void Floor(SignatureArt.Bake b, int y0, int y1, float vp, int[] windows, int width)
	{
		// The horizon lies 24 rows above the floor's top, so d starts at 24.5 on the first row.
		var horizon = y0 - 24;
		for (var y = y0; y < y1; y++)
		{
			var d = y + 0.5f - horizon;
			// cell is the depth-row index. A row is a seam when its floor differs from the floor
			// at d - 1. On the first row, 192/24.5 = 7.84 and 192/23.5 = 8.17, so it is a seam. On
			// the next row, 7.53 and 7.84 share a floor of 7, so it is not.
			var cell = 192f / d;
			var seam = (int)Godot.Mathf.Floor(cell) != (int)Godot.Mathf.Floor(192f / (d - 1));
			int strip = int.MinValue;
			for (var x = 0; x < b.Width; x++)
			{
				// The distance from the vanishing point, scaled by 2.4/d, so tiles widen on the
				// nearer, lower rows.
				var across = (int)Godot.Mathf.Floor((x + 0.5f - vp) * 2.4f / d);
				// + binds tighter than &, so the parity of across plus the row index makes the
				// checkerboard.
				var c = (across + (int)Godot.Mathf.Floor(cell) & 1) == 1 ? Slate : Cream;
				// A seam row, or a column where across changes, is darkened slightly. strip starts
				// at MinValue so the first column never counts as a change.
				if (seam || (across != strip && strip != int.MinValue)) c = SignatureArt.Mix(c, Lead, 0.15f);
				strip = across;
				foreach (var wx in windows)
				{
					//A window's sky tints the floor's edge below it, and its light falls slanted across the floor.
					if (y < y0 + 6 && x >= wx + 2 && x < wx + width - 2)
						c = SignatureArt.Mix(c, Sky[2], 0.3f * (1f - (y - y0) / 6f));
					// The light band moves left by 0.75 pixels per row below the floor's top,
					// slanting away from the window.
					var skew = (y - y0) * 0.75f;
					if (x >= wx - skew && x < wx + width - skew) c = SignatureArt.Mix(c, Glow, 0.3f);
				}
				b.Put(x, y, c);
			}
		}
	}

	private static void Rose(SignatureArt.Bake b, Vector2 at, Vector2 radii)
	{
		// The box is padded by one pixel so the whole ellipse is scanned.
		var x0 = (int)(at.X - radii.X - 1); var x1 = (int)(at.X + radii.X + 1);
		var y0 = (int)(at.Y - radii.Y - 1); var y1 = (int)(at.Y + radii.Y + 1);
		for (var y = y0; y <= y1; y++)
			for (var x = x0; x <= x1; x++)
			{
				float dx = (x + 0.5f - at.X) / radii.X, dy = (y + 0.5f - at.Y) / radii.Y;
				var rr = dx * dx + dy * dy;
				if (rr > 1) continue;
				Color c;
				if (rr > 0.82f) c = dy < 0f ? BrassLit : Brass;                   //a brass rim running round it
				else
				{
					var px = Godot.Mathf.Abs(dx); var py = Godot.Mathf.Abs(dy);
					// Two thin diamonds make the vertical and horizontal points, and a narrow band
					// where px ≈ py close to the centre makes the diagonals.
					var petal = px * 4 + py < 1 || py * 4 + px < 1 || (px + py < 0.55f && Godot.Mathf.Abs(px - py) < 0.12f);
					c = petal ? (dx < 0 ^ dy < 0 ? Cream : SignatureArt.Mix(Cream, Glow, 0.4f))
						: SpeedFx.Hash(x, y) < 0.1f ? MarbleLit : Marble;
				}
				b.Put(x, y, c);
			}
		for (var i = 0; i < 20; i++)                      //the pegs round it
		{
			// Twenty pegs at equal angles, turned by 0.1 so none sits exactly on an axis, set just
			// outside the rim.
			var a = i / 20f * Godot.Mathf.Pi * 2f + 0.1f;
			var px = (int)(at.X + Godot.Mathf.Cos(a) * (radii.X + 3));
			var py = (int)(at.Y + Godot.Mathf.Sin(a) * (radii.Y + 1.5f));
			// Near the left and right ends, except every third peg, a peg is two pixels across.
			// All others stand four pixels tall, ending at the computed point.
			if (Godot.Mathf.Abs(Godot.Mathf.Cos(a)) > 0.85f && i % 3 != 0)
			{
				b.Put(px, py, Peg); b.Put(px + 1, py, PegDark);
			}
			else
			{
				b.Put(px, py - 3, PegDark); b.Put(px, py - 2, Peg); b.Put(px, py - 1, Peg); b.Put(px, py, PegDark);
			}
		}
	}
	#endregion

	#region scene
	/// <summary>The sway, -1..1: a steady sine for Drowzee, the medal's place on the frame for Hypno.</summary>
	private float Swing(float t, int frame) =>
		_swings ? Godot.Mathf.Clamp((_coin[Godot.Mathf.PosMod(frame, _coin.Length)].X - _coinMid) / _coinHalf, -1f, 1f)
		: Godot.Mathf.Sin(t / Period * Godot.Mathf.Pi * 2);

	/// <summary>The big bob's swing, -1..1, a third of a period behind.</summary>
	private static float Great(float t) => Godot.Mathf.Cos((t - 1f / 3f) / Period * Godot.Mathf.Pi * 2);

	/// <summary>The bob: a brass disc with its shadow under it, hung by a line from the pivot above the top of the
	/// canvas.</summary>
	private static void DrawBob(PixelPen pen, Vector2 at, float r, float pivotX, float shadowY)
	{
		// Flooring first keeps every part of the bob on the same whole-pixel grid.
		at = at.Floor();
		// The shadow's height is never under one pixel, so a small bob still casts one.
		pen.Oval(new Vector2(at.X, shadowY), new Vector2(r + 1f, System.Math.Max(1f, r * 0.22f)), Shade with { A = 0.35f });
		// The line starts at y = -4, above the canvas, so the pivot is never seen.
		pen.Line(new Vector2(pivotX, -4f), at + new Vector2(0f, -r), Lead);
		pen.Disc(at, r, BrassDark); pen.Disc(at + new Vector2(-1f, -1f), r - 1f, Brass);
		pen.Disc(at + new Vector2(-r * 0.35f, -r * 0.35f), r * 0.45f, BrassLit);
		pen.Dot((at + new Vector2(-r * 0.45f, -r * 0.5f)).Floor(), BrassHot);
		pen.Polygon(new[] { at + new Vector2(-2f, r - 1), at + new Vector2(2f, r - 1), at + new Vector2(0f, r + 3) }, BrassDark);
	}

	private static void DrawSleeper(PixelPen pen, Vector2 feet, float s, int step, bool walking, float sway, float droop,
		float arms, bool spiral, float t, Color body, float rim)
	{
		Vector2 R(float x, float y) => new Vector2(x, y) * s;
		var head = new Vector2(6f + sway * 2f + droop * 3f, -36f + droop * 4f);
		var evenStep = step % 2 == 0;
		// The figure is drawn three times: two rim passes offset up-left and up-right, then the
		// body on top. Only the edges of the rim passes stay visible.
		foreach (var (at, c) in new[] { (new Vector2(-1, -1), RivalRim with { A = rim }), (new Vector2(1, -1), RivalRim with { A = rim * 0.6f }), (Vector2.Zero, body) })
		{
			var m = feet + at;
			Vector2 P(Vector2 p) => (m + p * s).Floor();
			var legR = System.Math.Max(1, (int)(3.5f * s));
			// Walking swaps the near and far foot positions on each step parity. Standing keeps
			// them fixed.
			var near = walking ? (evenStep ? new Vector2(7f, -1f) : new Vector2(-6f, -1f)) : new Vector2(-4f, -1f);
			var far = walking ? (evenStep ? new Vector2(-5f, -1f) : new Vector2(8f, -1f)) : new Vector2(4f, -1f);
			foreach (var k in new[] { near, far })
			{
				pen.Line(P(new Vector2(k.X * 0.4f, -12f)), P(new Vector2(k.X, k.Y - 1)), c, legR);
				pen.Oval(P(new Vector2(k.X + 1, k.Y)), R(3.5f, 1.8f), c);   //the foot
			}
			pen.Line(P(new Vector2(-7f, -14f)), P(new Vector2(-13f, -20f)), c, System.Math.Max(1, (int)(2 * s)));
			// Drooping shifts the chest down and forward, twice the droop value.
			var crossed = droop * 2;
			pen.Blob(new[] { (P(new Vector2(crossed * 0.5f, -21f + crossed * 0.5f)), R(8f, 9f)), (P(new Vector2(2f, -13f)), R(7f, 5.5f)) },
				c);
			var pt = P(head);
			pen.Disc(pt, 7f * s, c);
			pen.Oval(pt + R(7f, 2f).Floor(), R(4.5f, 3f), c);               //the muzzle
			pen.Polygon(new[] { pt + R(-5f, -3f), pt + R(-7f, -13f), pt + R(0f, -6f) }, c);
			pen.Polygon(new[] { pt + R(2f, -5f), pt + R(5f, -13f), pt + R(6f, -3f) }, c);
			var stretch = walking ? (evenStep ? new Vector2(13f, -18f) : new Vector2(9f, -14f)) : new Vector2(8f + droop * 2f, -12f + droop * 2f);
			// arms pulls the front hand toward a raised pose: at 0 it keeps the walk or droop
			// pose, at 1 it is fully raised.
			stretch = stretch.Lerp(new Vector2(18f, -26f + droop * 2f), arms);
			pen.Line(P(new Vector2(4f + crossed, -24f + crossed)), P(stretch), c, System.Math.Max(1, (int)(3 * s)));
			pen.Disc(P(stretch), 2 * s, c);
		}
		// The eye is placed in the same scaled frame as the head, after all three passes, so it is
		// drawn only once.
		var eye = (feet + (head + new Vector2(3f, -1)) * s).Floor();
		var eyeR = s > 1 ? 3f : 1.5f;
		pen.Disc(eye, eyeR, Colors.White);
		// The spiral uses ten dots above scale 1 and five otherwise, turning at 14 radians per
		// second and widening with each dot.
		if (spiral)
			for (var i = 0; i < (s > 1 ? CorniceY : 5); i++)
			{
				var a = i * 0.9f + t * 14f;
				var rr = (0.15f + i * (s > 1 ? 0.1f : 0.2f)) * eyeR;
				pen.Dot((eye + new Vector2(Godot.Mathf.Cos(a), Godot.Mathf.Sin(a)) * rr).Floor(), Spin);
			}
		else pen.Dot((eye + new Vector2(Godot.Mathf.Round(sway * (eyeR - 1)), 0)).Floor(), Shade, s > 1 ? 2 : 1);
		// The lid is a body-coloured box from above the eye, growing with droop up to 1.3 × (eyeR
		// + 1). At scale 1.2 with droop 1, that is 4 × 1.3 = 5.2 rows.
		if (droop > 0.3f)
		{
			var lid = (eyeR + 1) * System.Math.Min(1.3f, droop * 1.5f);
			pen.Box(new Rect2(eye.X - eyeR - 1, eye.Y - eyeR - 1, eyeR * 2 + 3, lid), body);
		}
	}

	/// <summary>A sprite-frame point on the canvas, mirrored across the sprite when <paramref name="left"/>.</summary>
	private Vector2 OnCanvas(Vector2 at, Vector2 p, bool left) =>
		at.Floor() + (left ? new Vector2(Sprite.Size.X - p.X, p.Y) : p);

	private static void DrawRings(CanvasItem c, float t, float start, float stop, float every, float travel,
		Vector2 from, Vector2 to)
	{
		// Ring i is born at start + i × every. The loop ends at the first birth past stop or past
		// t.
		for (var i = 0; ; i++)
		{
			var s = start + i * every;
			if (s > stop || s > t) break;
			var p = (t - s) / travel;
			// A finished ring is skipped rather than ending the loop, since later-born rings may
			// still be in flight.
			if (p >= 1) continue;
			var at = from.Lerp(to, p);
			// Alpha ramps in over the first 15% of the path and fades out over the rest.
			var a = p < 0.15f ? p / 0.15f : 1f - (p - 0.15f) / 0.85f;
			// Four sheet frames are spread over the path. For example, start 0.26, every 0.10,
			// travel 0.38 at t = 0.5 draws p = 0.63 in frame 2, p = 0.37 in frame 1 and p = 0.11
			// in frame 0.
			RingSheet.Draw(c, System.Math.Min(3, (int)(p * 4)), at.Floor(), 48, false, 0, 96, new Color(1, 1, 1, a));
		}
	}

	/// <summary>Dust drifting down a window's light. Scene coordinates, a caller's shift away.</summary>
	private static void Motes(PixelPen pen, Vector2 top, float slant, float height, float width, float t, int seed)
	{
		for (var i = 0; i < 6; i++)
		{
			// Each mote falls at 4 px/s plus a hashed extra, from a hashed phase, and wraps back
			// to the top after height pixels.
			var age = Godot.Mathf.PosMod(SpeedFx.Hash(seed + i, 3) * height + t * (4f + 4f * SpeedFx.Hash(seed + i, 5)), height);
			// The mote drifts left by slant pixels per pixel it falls, so it follows the shaft,
			// with a small sine wobble.
			var x = top.X - slant * age + SpeedFx.Hash(seed + i, 7) * width + 1.5f * Godot.Mathf.Sin(t * 2f + i);
			pen.Dot(new Vector2(x, top.Y + age).Floor(), Glow with { A = 0.7f });
		}
	}

	public override void PaintClose(CanvasItem c, float t)
	{
		// These sizes repeat Bake's, so the shafts and bob line up with the baked windows and
		// rose.
		var o1 = _v1;
		int w1 = o1.X + 2, h1 = o1.Y + 2, middle = w1 / 2, yard = h1 - 26, floorY = h1 - 8;
		var pen = Pen(c);
		// Over 0.98 s from CloseFrom, the hall slides up to 4 pixels left, and both figures move
		// up to 10 pixels left.
		var drift = SignatureArt.EaseBoth((t - CloseFrom) / 0.98f);
		var shift = -Godot.Mathf.Round(4f * drift);
		var rise = -Godot.Mathf.Round(10f * drift);
		// The texture moves by the whole-pixel shift, and every overlay adds the same shift.
		c.DrawTexture(_hall1!, new Vector2(shift, 0));
		foreach (var wx in new[] { middle - 52, middle + 26 })            //the windows' light and motes, riding the frame
		{
			var x = wx + shift;
			pen.Polygon(new[] { new Vector2(x + 2, yard - 14), new Vector2(x + 24, yard - 14),
				new Vector2(x + 24 - 20, h1), new Vector2(x + 2 - 28, h1) }, Glow with { A = 0.10f });
			Motes(pen, new Vector2(x + 2, yard - 12), 0.9f, h1 - yard + 10, 20f, t, wx);
		}
		// The bob hangs over the rose's centre. Its pivot moves 3 pixels against the bob's 34, so
		// the line tilts.
		var bob = Great(t); DrawBob(pen, new Vector2(middle + 4 + shift + 34f * bob, yard + 1), 6f, middle + 4 + shift + 3 * bob, yard + 11);
		// frame is stepped from t, so the same time always shows the same sprite frame.
		var frame = SignatureArt.Step(t, _swings ? SwingFps : 12f);
		// The sway fades in over 0.2 s, starting 0.08 s after the rings begin.
		var strength = Godot.Mathf.Clamp((t - Rings - 0.08f) / 0.2f, 0, 1);
		var swing = Swing(t, frame) * strength;
		// Most of the nod comes after Droop, plus an early 0.15 between 0.5 and 0.8 s. The sum can
		// pass 1, so it is capped where the sleeper is drawn.
		var nod = SignatureArt.EaseOut((t - Droop) / 0.16f) + 0.15f * Godot.Mathf.Clamp((t - 0.5f) / 0.3f, 0, 1);
		var feet = new Vector2(middle - 50 + rise, floorY);
		DrawSleeper(pen, feet, 1.2f, 0, false, swing, System.Math.Min(1f, nod), 0f, t >= Spiral, t, Rival, 0.85f);
		// Drowzee's sprite is mirrored to face the sleeper on the left, so its eye point must be
		// mirrored too. Hypno's medal point is used as found.
		var flip = !_swings;
		var at = new Vector2(middle + WindowW + rise - Sprite.Size.X / 2, floorY - _bottom);
		pen.Oval(new Vector2(middle + WindowW + rise, floorY), new Vector2(18f, 2f), Shade with { A = 0.35f });
		Sprite.Draw(c, frame, at, Colors.White, false, 0, int.MaxValue, flip);
		var f = Godot.Mathf.PosMod(frame, Sprite.Count);
		// The rings start at the medal for hypno and at the mirrored eye for drowzee.
		var sparks = _swings ? OnCanvas(at, _coin![f], false) : OnCanvas(at, _eye![f], true);
		// The ring target is built from the same head offsets DrawSleeper uses at scale 1.2,
		// landing on the sleeper's eye.
		var tip = (feet + new Vector2(6f + swing * 2f + nod * 3f + 3f, -37f + nod * 4f) * 1.2f).Floor();
		if (_swings)
		{
			// The medal glints only near the ends of its sway, where the unscaled value exceeds
			// 0.8.
			if (Godot.Mathf.Abs(Swing(t, frame)) > Droop && t > 0.12f)
				pen.Sparkle(sparks.Floor() + new Vector2(-1, -2), 2 + SignatureArt.Step(t, 20) % 2, Colors.White, BrassHot);
		}
		else if (t > 0.16f)
		{
			var pulse = 0.6f + 0.4f * Godot.Mathf.Sin(t * 30f);
			var fl = sparks.Floor();
			pen.Disc(fl, 2.5f, Spin with { A = 0.5f * pulse });
			pen.Dot(sparks.Floor(), Colors.White, 2);
		}
		// Rings are born every 0.1 s from 0.26 to 0.75 s, each taking 0.38 s to reach the sleeper.
		DrawRings(c, t, Rings, 0.75f, 0.10f, 0.38f, sparks, tip);
	}

	/// <summary>The stage camera's pan, up to PanMax.</summary>
	private static float Cam(float t) => Godot.Mathf.Round(PanMax * SignatureArt.EaseBoth((t - StageFrom) / 2.1f));

	/// <summary>The runner's x, stepped at 120 per second: a steady 120 px/s, speeding up from the exit.</summary>
	private static float RacerX(float t)
	{
		// Integrating in fixed steps from t = 1.1 gives the same x for the same t at any frame
		// rate. For example, t = 1.6 gives about 150 + 60 = 210.
		var x = 150f;
		for (var s = 1.1f; s < t; s += 1f / 120f)
			x += (s < ExitFrom ? 120f : 120f + 1600f * (s - ExitFrom)) / 120f;
		return x;
	}

	/// <summary>The sleeper's x, stepped at 120 per second: it slows from the lull to the sleep and nearly stops.</summary>
	private static float SleeperX(float t)
	{
		var x = 100f;
		// The sleeper walks at 120 px/s until Lull, slows linearly to 30 by Sleep, keeps 30 until
		// Eat, then 22. For example, SleeperX(1.45) is about 100 + 42 = 142.
		for (var s = 1.1f; s < t; s += 1f / 120f)
			x += (s < Lull ? 120f : s < Sleep ? Godot.Mathf.Lerp(120f, 30f, (s - Lull) / (Sleep - Lull)) : s < Eat ? 30f : 22f) / 120f;
		return x;
	}

	public override void PaintStage(CanvasItem c, float t)
	{
		var o1 = _o2;
		var pen = Pen(c);
		// The whole-pixel pan is subtracted from every scene x below, so overlays stay fixed to
		// the gallery.
		var cam = Cam(t);
		c.DrawTexture(_hall2!, new Vector2(-cam, 0));
		//The windows' light and motes, from the first window to past the frame's right edge.
		for (var wx = FirstWindow; wx - cam < _width2 + 70; wx += WindowGap)
		{
			// Windows more than 80 pixels off the left edge draw nothing.
			var x = wx - cam;
			if (x < -80) continue;
			pen.Polygon(new[] { new Vector2(x + 2, o1.Y + Sill), new Vector2(x + 30 - 2, o1.Y + Sill),
				new Vector2(x + 30 - 2 - 50, o1.Y + Feet + WindowW), new Vector2(x + 2 - 62, o1.Y + Feet + WindowW) },
				Glow with { A = 0.08f });
			Motes(pen, new Vector2(x + 2, o1.Y + Sill + 2), 0.9f, 68f, 26f, t, wx);
		}
		//A sleeper walks along the far platform the whole time.
		float WallX(float tt) => 40 + 165 * (tt - StageFrom);
		// The far walker is smaller, tinted toward the stone, and given a fainter rim so it reads
		// as distant.
		DrawSleeper(pen, new Vector2(o1.X + WallX(t) - cam, o1.Y + FarFeet), 0.72f, SignatureArt.Step(t, 12f), true,
			0f, 0, 0f, false, t, SignatureArt.Mix(Rival, Stone, 0.35f), 0.5f);
		// The gallery bob swings 66 pixels over the rose, with its shadow on the rose's row.
		var bob = Great(t); DrawBob(pen, new Vector2(o1.X + RoseX - cam + 66f * bob, o1.Y + BobY), 8f, o1.X + RoseX - cam + 6 * bob, o1.Y + RoseY + 1);
		var sleeper = o1.X + SleeperX(t) - cam;
		var frame = SignatureArt.Step(t, _swings ? SwingFps : 12f);
		// The sway fades in over 0.3 s, starting 0.15 s before Lull.
		var strength = Godot.Mathf.Clamp((t - Lull + 0.15f) / 0.3f, 0, 1);
		var nod = SignatureArt.EaseOut((t - Sleep + 0.1f) / 0.3f);
		var swing = Swing(t, frame) * strength;
		var feet = new Vector2(sleeper, o1.Y + Feet - 2);
		const float scale = 1f;
		// The walk cycle slows from 12 to 8 to 4 steps per second as the sleeper drowses, and nod
		// raises its arms.
		DrawSleeper(pen, feet, scale, SignatureArt.Step(t, t < Lull ? 12f : t < Sleep ? 8f : 4f), true, swing, 0.5f * nod, nod,
			t >= Lull + 0.1f, t, Rival, Droop);
		// The tip follows the sleeper's head, so the rings and dream track it as it drifts.
		var tip = (feet + new Vector2(9f + swing * 2f + nod * 1.5f, -37f + nod * 2f) * scale).Floor();
		var racer = RacerX(t);
		// The runner bobs one pixel on alternate steps of an 8 fps count.
		var at = new Vector2(o1.X + racer - cam - Sprite.Size.X / 2, o1.Y + Feet - _bottom + SignatureArt.Step(t, 8f) % 2);
		pen.Oval(new Vector2(o1.X + racer - cam, o1.Y + Feet), new Vector2(16f, 2f), Shade with { A = 0.35f });
		// From the exit, two tinted copies trail 24 and 12 pixels behind at alpha 0.16 and 0.32.
		if (t >= ExitFrom)
			for (var i = 2; i >= 1; i--)
				Sprite.Draw(c, frame, at - new Vector2(i * 12, 0), Spin with { A = 0.16f * (3 - i) }, true, 0, int.MaxValue, false);
		Sprite.Draw(c, frame, at, Colors.White, false, 0, int.MaxValue, false);
		var f = Godot.Mathf.PosMod(frame, Sprite.Count);
		// The stage sprite is not mirrored, so the eye point is used as found.
		var spark = OnCanvas(at, _eye![f], false);
		if (_swings)
		{
			var coin = OnCanvas(at, _coin![f], false);
			if (Godot.Mathf.Abs(Swing(t, frame)) > Droop && t < ExitFrom)
				pen.Sparkle(coin.Floor() + new Vector2(-1, -2), 2 + SignatureArt.Step(t, 20f) % 2,
					Colors.White, BrassHot);
			// Hypno sends rings every 0.3 s from 1.15 until Sleep, each taking 0.32 s.
			DrawRings(c, t, 1.15f, Sleep, 0.30f, 0.32f, coin, tip);
		}
		else
			for (var i = 0; i < 4; i++)
			{
				// Drowzee's eye pulses four rings, at 1.2, 1.6, 2.0 and 2.4 s. Each grows from
				// radius 2 to 11 over 0.35 s while fading.
				var p = (t - (1.2f + i * 0.4f)) / 0.35f;
				if (p < 0 || p >= 1) continue;
				pen.Ring(spark.Floor(), 2 + 9 * p, Spin with { A = Droop * (1 - p) });
			}
		//The dream drifts from the sleeper to the mouth and is eaten.
		var land = (t - Dream) / (Eat - Dream);
		if (land >= 0)
		{
			// The dream starts at the sleeper's position at Dream time, not its current one, so
			// the start stays fixed in the gallery while the sleeper walks on.
			var origin = (new Vector2(o1.X + SleeperX(Dream) - cam, o1.Y + Feet - 2) + new Vector2(6, -50)).Floor();
			var mouth = spark + new Vector2(8, 4);
			if (land < 1)
			{
				// The dream eases from the start to the mouth, lifted on an arc that peaks 16
				// pixels up halfway. It fades in over the first fifth of the flight.
				var at2 = origin.Lerp(mouth, SignatureArt.EaseBoth(land)) - new Vector2(0, 16 * Godot.Mathf.Sin(Godot.Mathf.Pi * land));
				DreamSheet.Draw(c, SignatureArt.Step(t, 6f) % 2, at2.Floor(), 48, false, 0, 96, new Color(1, 1, 1, System.Math.Min(1f, land * 5)));
				// Returning here skips the eaten frames while the dream is still in flight.
				return;
			}
			// After Eat, sheet frames 2, 3 and 4 show for 0.08 s each; from 0.24 s on, nothing is
			// drawn.
			var eaten = 2 + (int)((t - Eat) / 0.08f);
			if (eaten <= 4) DreamSheet.Draw(c, eaten, mouth.Floor(), 48, false, 0, 96);  //held briefly, then gone
		}
	}

	#endregion

	/// <summary>The name card swings in with a damped wobble and slides off at the exit.</summary>
	public override Vector2 CardShift(float t, Vector2 screen)
	{
		// Before CardFrom the wobble time is 0, so the card holds its starting offset.
		var wobble = System.Math.Max(0f, t - CardFrom);
		// The offset starts at screen.X + 50, swings on a 0.5 s cosine and decays by e^-10 per
		// second. At 0.25 s it is -(screen.X + 50) × 0.082. From the exit, it slides a further
		// screen width right over 0.2 s.
		return new Vector2(Snap((screen.X + 50f) * Godot.Mathf.Exp(-10f * wobble) * Godot.Mathf.Cos(wobble / 0.5f * Godot.Mathf.Pi * 2) + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), 0);
	}
}
