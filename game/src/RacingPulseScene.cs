/*
 * Draws a night cutaway in two shots, a close-up and a wider stage view, in which a sprite charges
 * up on a fixed list of beat times while sparks run along pylon cables, then at a peak time the
 * town lights go out, a drawn rival bird is struck and the sprite races off. Load inspects the
 * sprite once to find stripe colours and per-frame antenna and chest points, and Bake pre-renders
 * sky, valley and ground textures for both shots. PaintClose and PaintStage build each frame from
 * those textures plus shapes driven by the time t. BeatAt and VoltAt turn t into a beat count and
 * a charge level that the drawing steps and the sound cue list read. Painting uses the fields Load
 * and Bake fill, so both must have run first.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>Racing Pulse: the racer charges on every beat while current runs along the pylon cables over a night valley. At the peak the town lights blow and the rival in the far lane is struck, then the racer surges off down the lane.</summary>
public sealed class RacingPulseScene : CutawayScene
{
	/// <summary>Texel and frame rate of each species that has this cutaway.</summary>
	private static readonly Dictionary<string, Kind> Kinds = new()
	{
		["electabuzz"] = new Kind(6, 24f)
	};

	/// <summary>Horizon of the close-up, in world units.</summary>
	private const float Horizon1 = 38f;

	/// <summary>Near edge of the valley in the close-up.</summary>
	private const float Edge1 = 54f;
	/// <summary>The rival's lane in the close-up.</summary>
	private const float FarLane1 = 76f;
	/// <summary>
	/// The racer's lane row in the close-up. PaintClose also passes it to Night as the lane row, so
	/// the ground at this row scrolls at exactly the camera speed.
	/// </summary>
	private const float Lane1 = 86f;
	/// <summary>
	/// The racer's x in the close-up, in world units; C(HomeX1, Lane1) gives its feet on screen.
	/// </summary>
	private const float HomeX1 = 100f;
	/// <summary>Distance the close-up's camera covers per second.</summary>
	private const float Track1 = 150f;

	/// <summary>Horizon / edge / lanes / racer position and camera speed on the stage.</summary>
	private const float Horizon = 64f, Edge = 92f, FarLane = 120f, Lane = 132f, HomeX = 160f, Speed = 170f;
	/// <summary>Pylon head height above the road.</summary>
	private const float PylonHigh = 90f;
	/// <summary>How far the stage view starts tilted up.</summary>
	private const float Up = 64f;
	/// <summary>When the stage view tilts down to the course.</summary>
	private const float TiltFrom = 1.05f, TiltTo = 1.42f;
	/// <summary>The discharge: the town lights blow and the rival is struck.</summary>
	private const float Peak = 2.14f;
	/// <summary>When the racer tears off down the lane.</summary>
	private const float Surge = 2.22f;
	/// <summary>Length of the cutaway.</summary>
	private const float FullSeconds = 3.4f;
	/// <summary>Distance between pylons.</summary>
	private const float PylonGap = 230f;

	/// <summary>
	/// Load returns false when any of these three sheets has no Sheet, so painting can draw from
	/// them without checks.
	/// </summary>
	private static readonly MoveSheet ElectricSheet = new("PRAS-Electric");
	private static readonly MoveSheet DischargeSheet = new("PRAS-Discharge");
	private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");

	/// <summary>Ordered-dither thresholds for the milky way.</summary>
	private static readonly int[] Dither = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

	// Night sky, top down to the horizon.
	private static readonly Color[] SkyStops =
	{
		SignatureArt.Rgb(6, 10, 30), SignatureArt.Rgb(12, 20, 50), SignatureArt.Rgb(20, 36, 72),
		SignatureArt.Rgb(32, 58, 92), SignatureArt.Rgb(46, 84, 104)
	};
	private static readonly Color StarLit = SignatureArt.Rgb(236, 240, 255), StarDim = SignatureArt.Rgb(120, 136, 186);
	private static readonly Color Milky = SignatureArt.Rgb(40, 52, 92);
	private static readonly Color Hills = SignatureArt.Rgb(16, 24, 44), HillsRim = SignatureArt.Rgb(40, 60, 86);
	private static readonly Color Valley = SignatureArt.Rgb(14, 22, 34), Field = SignatureArt.Rgb(20, 32, 40),
		FieldDark = SignatureArt.Rgb(10, 16, 26), Hedge = SignatureArt.Rgb(8, 12, 20), River = SignatureArt.Rgb(36, 56, 84);
	private static readonly Color Grass = SignatureArt.Rgb(30, 46, 40), GrassLit = SignatureArt.Rgb(46, 66, 52),
		GrassDark = SignatureArt.Rgb(18, 30, 30), Road = SignatureArt.Rgb(44, 46, 54), RoadLit = SignatureArt.Rgb(64, 66, 74),
		Line = SignatureArt.Rgb(150, 146, 120);
	private static readonly Color Steel = SignatureArt.Rgb(28, 34, 52), SteelLit = SignatureArt.Rgb(70, 84, 112),
		Cable = SignatureArt.Rgb(54, 62, 86), Insulator = SignatureArt.Rgb(120, 140, 170);
	/// <summary>Town lights; the last, cool one lines the road up the valley.</summary>
	private static readonly Color[] TownLight =
	{
		SignatureArt.Rgb(255, 196, 110), SignatureArt.Rgb(255, 226, 150), SignatureArt.Rgb(250, 170, 90), SignatureArt.Rgb(220, 236, 255)
	};
	/// <summary>
	/// Spark and Volt are alternated along bolt segments and paired as core and offset glow lines.
	/// </summary>
	private static readonly Color Spark = SignatureArt.Rgb(255, 250, 200), Volt = SignatureArt.Rgb(255, 236, 90),
		Smoke = SignatureArt.Rgb(110, 110, 120);
	/// <summary>The rival in silhouette.</summary>
	private static readonly Color RivalBody = SignatureArt.Rgb(16, 18, 32), RimNight = SignatureArt.Rgb(96, 120, 176),
		EyeShine = SignatureArt.Rgb(255, 240, 210);

	/// <summary>Frames in the move sheets.</summary>
	private const int Crackle = 9, Wiggle = 30, Ring = 36, Burst = 60;
	/// <summary>
	/// Frame indices: Spread in the discharge sheet and Star in the strike sheet.
	/// </summary>
	private const int Spread = 1, Star = 21;

	/// <summary>
	/// Set by Load from Kinds; its Fps sets the sprite frame rate in both shots.
	/// </summary>
	private Kind _kind;
	/// <summary>The sprite's stripe colours alone, lit with the charge.</summary>
	private BattleSprite _stripes;

	/// <summary>Per frame, the topmost solid pixel near the centre column.</summary>
	private Vector2[] _antenna = System.Array.Empty<Vector2>();
	/// <summary>Per frame, the chest point the pulse rings start from.</summary>
	private Vector2[] _chest = System.Array.Empty<Vector2>();

	/// <summary>The sprite's lightest colour, whitened: the charge glow.</summary>
	private Color _glow;

	/// <summary>Picks the species, finds the stripe colours and the antenna and chest points of every frame.</summary>
	protected override bool Load()
	{
		// Only species listed in Kinds get this cutaway; any other species makes Load refuse.
		if (!Kinds.TryGetValue(Species, out Kind kind)) return false;
		if (ElectricSheet.Sheet == null || DischargeSheet.Sheet == null || StrikeSheet.Sheet == null) return false;
		_kind = kind;
		// Close-up scale: a texel of 6 gives 8 / 6 ≈ 1.333 pixels per world unit.
		_k = 8f / kind.Texel;

		// The most common colour along the outline is the ink.
		Dictionary<uint, int> tally = new();
		// Counts how often each colour appears on frame 0's outline cells, keyed by packed RGB.
		foreach ((Vector2I cell, Vector2 _) in Sprite.Edge(0))
		{
			if (Sprite.ColorAt(0, cell.X, cell.Y) is Color c) tally[Key(c)] = tally.GetValueOrDefault(Key(c)) + 1;
		}

		// The strict ">" keeps the first colour met on a tie; with no outline colours, picked
		// stays 0.
		uint picked = 0;
		int most = -1;
		foreach ((uint key, int n) in tally)
		{
			if (n > most)
			{
				picked = key;
				most = n;
			}
		}

		// Large, dark, muted colours other than the ink are the stripes.
		Dictionary<uint, int> px = new();
		// Counts every coloured pixel of frame 0 within its bounds, so a colour needs a large area
		// to pass the 40-pixel test below.
		Rect2 all = Sprite.Bounds(0);
		for (int y = (int)all.Position.Y; y < (int)all.End.Y; y++)
		for (int x = (int)all.Position.X; x < (int)all.End.X; x++)
		{
			if (Sprite.ColorAt(0, x, y) is Color c) px[Key(c)] = px.GetValueOrDefault(Key(c)) + 1;
		}

		HashSet<uint> stripeKeys = new();
		foreach ((uint key, int n) in px)
		{
			// Unpacks the key from Key back into 8-bit channels so hue, saturation and value can
			// be tested.
			Color c = Color.Color8((byte)(key >> 16), (byte)((key >> 8) & 255), (byte)(key & 255));
			// A stripe colour is anything other than the ink that covers at least 40 pixels, has
			// value under 0.4 and saturation under 0.45.
			if (key != picked && n >= 40 && c.V < 0.4f && c.S < 0.45f)
			{
				stripeKeys.Add(key);
			}
		}

		// With no stripe colours, _stripes stays null and DrawRacer skips the stripe layer through
		// its null check.
		if (stripeKeys.Count > 0) _stripes = Sprite.Only(stripeKeys);

		// The topmost solid pixel near the centre column of each frame is the antenna tip.
		_antenna = new Vector2[Sprite.Count];
		// Both arrays hold points in each frame's own pixel space; Antenna and the chest lookups
		// add them to the frame's drawn top-left.
		_chest = new Vector2[Sprite.Count];

		for (int i = 0; i < Sprite.Count; i++)
		{
			Rect2 body = Sprite.Bounds(i);
			// The search looks 6 pixels to each side of the bounds' centre column, so a tip
			// further off-centre falls back to the point 20% down.
			int col = (int)body.GetCenter().X;
			_antenna[i] = new Vector2(col, body.Position.Y + body.Size.Y * 0.2f); // the centred fallback

			// Scans rows top-down and, within each row, columns left to right, so the first solid
			// pixel found is the highest one and the leftmost on its row.
			for (int y = (int)body.Position.Y; y < (int)body.End.Y; y++)
			{
				bool found = false;
				for (int x = col - 6; x <= col + 6 && !found; x++)
				{
					if (Sprite.Solid(i, x, y))
					{
						_antenna[i] = new Vector2(x, y);
						found = true;
					}
				}

				if (found) break;
			}

			// The chest point sits at 55% of the frame's height on the centre column; the beat
			// rings and discharge sprite are centred there.
			_chest[i] = new Vector2(col, body.Position.Y + body.Size.Y * 0.55f);
		}

		// The lightest sprite colour, moved 40% toward white, tints the halo, stripes, beat rings
		// and rival glow.
		_glow = SignatureArt.Mix(Sprite.Lightest, Colors.White, 0.4f);
		return true;
	}

	/// <summary>
	/// Packs 8-bit RGB into one key, dropping alpha: (255, 196, 110) becomes 0xFFC46E.
	/// </summary>
	private static uint Key(Color c) => (uint)((c.R8 << 16) | (c.G8 << 8) | c.B8);

	/// <summary>
	/// The close-up texel comes from the species entry in Kinds.
	/// </summary>
	public override int CloseTexel => _kind.Texel;
	public override Color NameEdge => SignatureArt.Rgb(Wiggle, 50, 120);

	public override CutawayCue[] Cues
	{
		get
		{
			// A rising stomp on every beat, a shock on every other one and on all of the last run, then the discharge.
			List<CutawayCue> cues = new()
			{
				CutawayCue.Sound(0.0f, "DUN_Charge", 0.4f),
				CutawayCue.Sound(0.04f, "DUN_Tailwind", 0.25f)
			};
			// With 20 beats the stomp volume climbs from 0.30 at the first beat to 0.55 at the
			// last.
			for (int i = 0; i < Beats.Length; i++)
			{
				float v = 0.30f + 0.25f * i / (Beats.Length - 1);
				cues.Add(CutawayCue.Sound(Beats[i], "DUN_Stomp", v));
				// The shock plays on even-numbered beats and on every beat from index 13 on, so
				// the last seven beats all have one.
				if (i % 2 == 0 || i > 12)
				{
					// Each shock trails its stomp by 0.02 s, and its volume rises the same way,
					// from 0.15 to 0.35.
					cues.Add(CutawayCue.Sound(Beats[i] + 0.02f, "DUN_Thunder_Shock", 0.15f + 0.20f * i / (Beats.Length - 1)));
				}
			}

			// TiltFrom + 0.04 = 1.09 s falls between beats, so the list is out of time order until
			// the sort below.
			cues.Add(CutawayCue.Sound(TiltFrom + 0.04f, "DUN_Lock-On", 0.35f));
			cues.Add(CutawayCue.Sound(1.81f, "DUN_Stat_Up", 0.4f));
			cues.Add(CutawayCue.Sound(Peak - 0.02f, "DUN_Discharge", 0.6f));
			cues.Add(CutawayCue.Sound(Peak, "DUN_Lightning_Rod", 0.5f));
			cues.Add(CutawayCue.Cry(Peak + 0.04f, 0.85f));
			cues.Add(CutawayCue.Sound(Surge, "DUN_Volt_Tackle", 0.55f));
			cues.Add(CutawayCue.Sound(Surge + 0.3f, "DUN_Paralyzed", 0.3f));
			// Sorted by start time because the fixed cues and the shock offsets interleave with
			// the beat cues.
			cues.Sort((a, b) => a.At.CompareTo(b.At));
			return cues.ToArray();
		}
	}

	/// <summary>How many beats have played by <paramref name="t"/> and how long ago the last one was.</summary>
	private static (int Count, float Age) BeatAt(float t)
	{
		// Beats is ascending, so count is the number of beats at or before t and age is the time
		// since the latest one; e.g. t = 0.5 gives count 2, age 0.06.
		int count = 0;
		// Before the first beat, age stays 99, far above every age window the callers test, so no
		// beat effect shows.
		float age = 99f;
		for (int i = 0; i < Beats.Length; i++)
		{
			if (t >= Beats[i])
			{
				count++;
				age = t - Beats[i];
			}
		}

		return (count, age);
	}

	/// <summary>0..1 and rising with every beat &#8212; how charged the course is.</summary>
	private static float VoltAt(float t) => Mathf.Clamp((float)BeatAt(t).Count / Beats.Length, 0f, 1f);

	/// <summary>World to the close-up.</summary>
	private float C(float x) => x * _k;
	/// <summary>
	/// Maps world units to close-up pixels around the centring origin _c0 that Bake computes.
	/// </summary>
	private Vector2 C(float x, float y) => _c0 + new Vector2(x, y) * _k;

	/// <summary>Close-up size.</summary>
	private Vector2I _v1;

	/// <summary>Stage layout origin.</summary>
	private Vector2I _o2;

	/// <summary>Close-up origin.</summary>
	private Vector2 _c0;
	/// <summary>
	/// Stage texture size: the layout cells plus a 4-pixel margin.
	/// </summary>
	private int _width2, _height2;

	/// <summary>Close-up scale: world units to pixels.</summary>
	private float _k;
	/// <summary>
	/// Baked once in Bake and only read by Night, so Bake must run again if the cell size changes.
	/// </summary>
	private ImageTexture _sky1, _valley1, _ground1;
	private ImageTexture _sky2, _valley2, _ground2;

	/// <summary>The beats of the charge-up, in seconds.</summary>
	private static readonly float[] Beats =
	{
		0.16f, 0.44f, 0.64f, 0.79f, 0.9f, 0.99f, 1.07f, 1.2f,
		1.34f, 1.46f, 1.56f, 1.65f, 1.73f, 1.8f, 1.86f, 1.92f,
		1.97f, 2.02f, 2.06f, 2.1f
	};
	/// <summary>Town lights of each valley: position, brightness and colour index.</summary>
	private (Vector2, float, int)[] _town1 = System.Array.Empty<(Vector2, float, int)>();

	/// <summary>
	/// Stage town lights, built by BakeValley at scale 1.
	/// </summary>
	private (Vector2, float, int)[] _town2 = System.Array.Empty<(Vector2, float, int)>();

	public override void Bake(Vector2I cells)
	{
		// The close-up works in a view 2 pixels larger than _v1 each way; CloseView's resting (1,
		// 1) sits inside that margin.
		_v1 = CloseCells(cells);
		// Centres the world span from 0 to HomeX across the close-up and the span from 0 to
		// PylonHigh down it, flooring to whole pixels.
		_c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Mathf.Round(C(HomeX))) / 2f), Mathf.Floor((_v1.Y + 2 - Mathf.Round(C(PylonHigh))) / 2f));
		_o2 = LayoutAt(cells);
		_width2 = cells.X + 4;
		_height2 = cells.Y + 4;

		// The close-up.
		int width = _v1.X + 2, height = _v1.Y + 2;
		int horizon = (int)C(0, Horizon1).Y, edge = (int)C(0, Edge1).Y, lane = (int)C(0, Lane1).Y;
		// Camera travel allowed for the close-up, 15% over one second of Track1; each layer is
		// baked that much wider times its own scroll factor.
		float travel = C(Track1) * 1.15f;
		// The sky scrolls at 0.02 of the camera and the valley at 0.12, matching the factors Night
		// uses, so each texture only needs that share of the travel as extra width.
		_sky1 = BakeSky(width + (int)(travel * 0.02f) + 8, horizon + 2, 0, C(1), 61);
		(_valley1, _town1) = BakeValley(width + (int)(travel * 0.12f) + 8, horizon, edge + 1, C(1), 62);
		int eye = (int)C(0, 32).Y;
		// The deepest ground row scrolls faster than the camera, so the ground width scales the
		// travel by the ratio (height - edge) / (lane - edge) with 8 pixels of slack.
		_ground1 = BakeGround(width + (int)(travel * (height - edge) / (lane - edge)) + 8, height - edge, edge - eye, lane - eye, C(1), _c0.X + C(HomeX1), 63);

		// The stage.
		int up = 64;
		// These offsets equal Horizon, Edge and Lane, and the eye line sits 6 pixels above the
		// horizon; PaintStage repeats the same numbers, so they must change together.
		int horizon2 = _o2.Y + 64, edge2 = _o2.Y + 92, lane2 = _o2.Y + 132, eye2 = _o2.Y + 64 - 6;
		float travel2 = 416.5f;
		_sky2 = BakeSky(_width2 + (int)(travel2 * 0.02f) + 8, horizon2 + up + 2, up, 1f, 64);
		(_valley2, _town2) = BakeValley(_width2 + (int)(travel2 * 0.12f) + 8, horizon2, edge2 + 1, 1f, 65);
		_ground2 = BakeGround(_width2 + (int)(travel2 * (_height2 - edge2) / (lane2 - edge2)) + 8, _height2 - edge2, edge2 - eye2, lane2 - eye2, 1f, _o2.X + HomeX, 66);
	}

	/// <summary>Night sky with a dithered milky way, stars and a hill line along the bottom.</summary>
	private static ImageTexture BakeSky(int width, int height, int up, float s, int seed)
	{
		SignatureArt.Bake bake = new(width, height);
		bake.Gradient(0, height, SkyStops);
		System.Random random = new(seed);
		// The milky way is a diagonal band: band is the distance from a wavy line, scaled so 1 is
		// the band edge, and the bottom 6s rows are left for the hills.
		for (int y = 0; y < height - (int)(6f * s); y++)
		for (int x = 0; x < width; x++)
		{
			float band = Mathf.Abs(x * 0.35f + y - (height * 0.75f + Mathf.Sin(x * 0.01f) * 10f * s)) / (18f * s);
			if (band > 1f) continue;
			float n = SpeedFx.Hash(x / 2 + seed, y / 2);
			// Ordered dither: the 4x4 table is indexed by the pixel's position mod 4, so denser
			// noise near the band centre crosses more thresholds and fills more pixels.
			if ((1f - band) * 10f * n > Dither[(y & 3) * 4 + (x & 3)]) bake.Put(x, y, Milky);
			if (n > 0.97f && band < 0.7f) bake.Put(x, y, StarDim);
		}

		// Scatters about one star per 140 pixels, one in five bright, kept out of the bottom 8s
		// rows where the hills stand.
		for (int i = 0; i < width * height / 140; i++)
		{
			int x = random.Next(width);
			int y = random.Next(Math.Max(1, height - (int)(8f * s)));
			bake.Put(x, y, random.Next(5) == 0 ? StarLit : StarDim);
		}

		for (int x = 0; x < width; x++)
		{
			float wx = x / s;
			// Hill height is three summed sines in world x, so the line keeps its shape at any
			// scale; the seed shifts the lowest wave between bakes.
			float top = height - 2 - (4f + 3f * Mathf.Sin(wx * 0.02f + seed) + 2f * Mathf.Sin(wx * 0.057f + 1f) + Mathf.Sin(wx * 0.13f)) * s;
			for (int y = Math.Max(0, (int)top); y < height; y++)
			{
				// Pixels within one row of the hill top get the rim colour and the rest the plain
				// hill colour.
				bake.Put(x, y, y < top + 1f ? HillsRim : Hills);
			}
		}

		return bake.Texture();
	}

	/// <summary>Fields, hedges and a river between horizon and edge, and the town lights along the river.</summary>
	private static (ImageTexture, (Vector2, float, int)[]) BakeValley(int width, int horizon, int edge, float s, int seed)
	{
		// The river centreline wanders around 45% of the way from horizon to edge, by up to 20% of
		// that span.
		float river(float x) => horizon + (edge - horizon) * 0.45f + Mathf.Sin(x / s * 0.012f + seed) * (edge - horizon) * 0.2f;

		// The texture is edge rows tall, but only rows from horizon down are painted, and Night
		// reads only that band.
		SignatureArt.Bake bake = new(width, edge);
		System.Random random = new(seed);
		List<(Vector2, float, int)> town = new();
		for (int y = horizon; y < edge; y++)
		{
			// depth runs from about 0 at the horizon to 1 at the edge, and widens the field
			// patches and hedge spacing toward the viewer.
			float depth = (y - horizon + 1f) / (edge - horizon);
			for (int x = 0; x < width; x++)
			{
				float n = SpeedFx.Hash((int)(x / (10f * s * (0.4f + depth))) + seed, (int)((y - horizon) / (2f * s * (0.3f + depth))));
				Color ink = n > 0.6f ? Field : n < 0.25f ? FieldDark : Valley;
				if (Mathf.PosMod(x / s + y * 0.7f / s, 23f * (0.4f + depth)) < 0.8f) ink = Hedge;
				// The river is at least one pixel thick and widens with depth; about one pixel in
				// five along it picks up a warm town-light tint.
				if (Mathf.Abs(y - river(x)) < Math.Max(1f, s * depth))
				{
					ink = SpeedFx.Hash(x / 3, y) > 0.8f ? SignatureArt.Mix(River, TownLight[1], 0.3f) : River;
				}

				bake.Put(x, y, ink);
			}
		}

		// Clusters of town lights are placed along x: the first starts within 40 units, then each
		// next one is 110 to 199 units further on.
		float cluster = random.Next(40) * s;
		while (cluster < width)
		{
			// Each cluster draws 60 to 99 lights within 40 units either side of its centre.
			int lights = 60 + random.Next(40);
			for (int i = 0; i < lights; i++)
			{
				float x = cluster + (float)(random.NextDouble() - 0.5) * 80f * s;
				// The offset runs from -0.6 to 0.4 of the band and is scaled again by a random
				// factor, so most lights fall above the river, further away, and bunch near it.
				float y = river(x) + (float)(random.NextDouble() - 0.6) * (edge - horizon) * 0.5f * (float)random.NextDouble();
				// Lights that would land on the first or last valley row are dropped.
				if (y < horizon + 1 || y >= edge - 1) continue;
				town.Add((new Vector2(Mathf.Floor(x), Mathf.Floor(y)), 0.6f + 0.4f * (float)random.NextDouble(), random.Next(TownLight.Length)));
			}

			// a road of cool lights climbing away from the town
			float roadX = cluster + 20f * s, roadY = river(cluster);
			// Nine cool lights of colour index 3 step 7 units right and 0.9 units up each, so the
			// road climbs toward the horizon; steps at or above horizon + 1 are skipped.
			for (int i = 0; i < 9; i++)
			{
				roadX += 7f * s;
				roadY -= 0.9f * s;
				if (roadY > horizon + 1) town.Add((new Vector2(Mathf.Floor(roadX), Mathf.Floor(roadY)), 0.9f, 3));
			}

			cluster += (110 + random.Next(90)) * s;
		}

		return (bake.Texture(), town.ToArray());
	}

	/// <summary>The ground in perspective, one row per depth: grass with the road band and its centre line.</summary>
	private static ImageTexture BakeGround(int width, int height, int fromEye, int lane, float s, float centre, int seed)
	{
		SignatureArt.Bake bake = new(width, height);
		for (int y = 0; y < height; y++)
		{
			// depth is the row's distance below the eye line over the lane's distance, so the lane
			// row comes out at about 1. On the stage, fromEye 34 and lane 74 put depth 1 at row
			// 40, which is screen row Lane.
			float depth = (y + fromEye + 0.5f) / lane;
			float scale = depth * s;
			float far = HomeX1 / depth;
			for (int x = 0; x < width; x++)
			{
				// wx is the world x relative to the racer column, divided by the depth scale, so
				// grass patches shrink with distance.
				float wx = (x + 0.5f - centre) / scale;
				float n = SpeedFx.Hash((int)Mathf.Floor(wx / 2.4f) + seed, (int)Mathf.Floor(far / 2.2f));
				Color ink = n > 0.78f ? GrassLit : n < 0.3f ? GrassDark : Grass;
				// The road covers depths 0.76 to 1.12; on the stage that is rows 22 to 48 below
				// the edge, which takes in both FarLane and Lane.
				if (depth > 0.76f && depth < 1.12f)
				{
					ink = n > 0.7f ? RoadLit : Road;
					// The centre line sits at depth 0.95 ± 0.008, dashed 10 world units on and 8
					// off.
					if (Mathf.Abs(depth - 0.95f) < 0.008f && Mathf.PosMod(wx, 18f) < 10f) ink = Line;
					// The outermost 0.015 of depth on each side of the road is drawn as a dark
					// shoulder.
					if (depth < 0.775f || depth > 1.105f) ink = GrassDark;
				}

				bake.Put(x, y, ink);
			}
		}

		return bake.Texture();
	}

	/// <summary>Sky, valley with its town lights, and the ground scrolled row by row; the lights blow outward from the racer at the peak.</summary>
	private static void Night(CanvasItem c, PixelPen pen, ImageTexture sky, ImageTexture valley, ImageTexture ground, (Vector2, float, int)[] town,
		int width, int height, int horizon, int edge, int eye, int lane, float cam, float tilt, int up, float t, float racerX, float s)
	{
		float skyX = Mathf.Round(cam * 0.02f);
		float valleyX = Mathf.Round(cam * 0.12f);
		// tilt pushes the whole scene down; the sky texture begins up rows higher, so at full tilt
		// its top reaches the screen top and at zero tilt those rows sit above it.
		int lift = (int)tilt;
		c.DrawTextureRectRegion(sky, new Rect2(0, lift - up, width, horizon + up + 2), new Rect2(skyX, 0, width, horizon + up + 2));
		c.DrawTextureRectRegion(valley, new Rect2(0, horizon + lift, width, edge - horizon), new Rect2(valleyX, horizon, width, edge - horizon));

		float age = BeatAt(t).Age;
		// pulse is 1 at each beat and falls linearly to 0 over 0.08 s.
		float pulse = age < 0.08f ? 1f - age / 0.08f : 0f;
		float volt = VoltAt(t);
		foreach ((Vector2 at, float bright, int tint) in town)
		{
			Vector2 p = at - new Vector2(valleyX, 0f);
			if (p.X < -2f || p.X > width + 2) continue;
			// Lights blow outward from the racer: at scale 1, a light 180 pixels away goes white
			// at Peak + 0.2 s, and each is shown white for 0.04 s, then no longer drawn.
			float blown = Peak + Mathf.Abs(p.X - racerX) / (900f * s);
			if (t >= blown && t < blown + 0.04f)
			{
				pen.Dot(p + new Vector2(0, lift), Colors.White, 1);
			}
			else if (t < blown)
			{
				// Each light flickers to 40% when its hash, reseeded 12 times a second, falls
				// below a threshold that climbs from 0.08 at no charge to 0.4 at full charge.
				float glow = bright * (0.8f + 0.2f * pulse) * (SpeedFx.Hash((int)at.X, SignatureArt.Step(t, 12f)) > 0.08f * (1f + 4f * volt) ? 1f : 0.4f);
				Vector2 spot = p + new Vector2(0, lift);
				// Only lights brighter than 0.85 get a faint 3x3 halo, which swells on each beat.
				if (bright > 0.85f)
				{
					pen.Box(new Rect2(spot - Vector2.One, new Vector2(3, 3)), TownLight[tint] with { A = 0.22f * glow + 0.25f * pulse });
				}

				pen.Dot(spot, TownLight[tint] with { A = Math.Min(1f, glow + 0.2f) }, 1);
			}
		}

		int span = lane - eye;
		// Draws the ground one row at a time, stopping at the screen bottom or the last baked row,
		// whichever comes first.
		for (int row = 0; row + edge + lift < height && row < height - edge; row++)
		{
			// Each row scrolls by cam * depth, so nearer rows slide faster and the lane row, at
			// depth about 1, moves with the camera.
			float depth = (row + edge - eye + 0.5f) / span;
			c.DrawTextureRectRegion(ground, new Rect2(0, edge + lift + row, width, 1), new Rect2(Mathf.Round(cam * depth), row, width, 1));
		}
	}

	/// <summary>A row of pylons with sagging cables; sparks run along the cables on each beat and the cables glow near the racer.</summary>
	private static void Pylons(PixelPen pen, int width, float foot, float high, float cam, float s, float t, float racerX, float glowTo)
	{
		float gap = PylonGap * s;
		// Towers sit on a fixed world grid of PylonGap; starting one gap left of cam - 60s keeps a
		// tower off the left edge so the first cable span is never cut short.
		float first = Mathf.Floor((cam - 60f * s) / gap) * gap;
		List<(float X, Vector2[] Arms)> towers = new();
		for (float x = first; x < cam + width + gap; x += gap)
		{
			float screenX = Mathf.Floor(x - cam + 40f * s);
			// Tower draws each pylon and returns its cable points in the same order every time, so
			// index j links matching points on neighbouring towers.
			towers.Add((screenX, Tower(pen, new Vector2(screenX, foot), high, s)));
		}

		(int count, float age) = BeatAt(t);
		for (int i = 0; i + 1 < towers.Count; i++)
		{
			Vector2[] near = towers[i].Arms, far = towers[i + 1].Arms;
			for (int j = 0; j < near.Length; j++)
			{
				Vector2 from = near[j], to = far[j];
				// Along adds a parabolic sag, 4k(1 - k), that peaks at mid-span: 10s for the top
				// cable and 16s for the others.
				float sag = (j == 0 ? 10 : 16) * s;
				Vector2 Along(float k) => from.Lerp(to, k) + new Vector2(0f, sag * 4f * k * (1f - k));

				Vector2 last = Along(0f);
				// Each span is drawn as 24 straight segments.
				for (int m = 1; m <= 24; m++)
				{
					Vector2 next = Along(m / 24f);
					pen.Line(last.Floor(), next.Floor(), Cable, 1);
					last = next;
				}

				// For 0.22 s after a beat, two sparks run in from both ends of every cable and
				// meet at mid-span when run reaches 1.
				if (age < 0.22f && count > 0)
				{
					float run = age / 0.22f;
					foreach (float end in new[] { 0f, 1f })
					{
						Vector2 p = Along(end == 0f ? run * 0.5f : 1f - run * 0.5f);
						// Sparks more than 260s from the racer's x are not drawn, so the current
						// looks local to the racer.
						if (Mathf.Abs(p.X - racerX) > 260f * s) continue;
						pen.Dot(p.Floor() - new Vector2(1f, 0f), Volt with { A = 0.7f }, Math.Max(1, (int)Mathf.Round(s)));
						pen.Dot(p.Floor(), Spark, Math.Max(1, (int)Mathf.Round(s)));
					}
				}

				if (glowTo > 0f)
				{
					for (int v = 0; v < 24; v++)
					{
						Vector2 p = Along(v / 24f);
						// The glow lights cable points within 40s * glowTo of the racer; a hash
						// that changes 20 times a second picks which ones, with more chosen as
						// glowTo rises.
						if (Mathf.Abs(p.X - racerX) < 40f * s * glowTo && SpeedFx.Hash(v + j * 31, SignatureArt.Step(t, 20f)) < glowTo * 0.7f)
						{
							pen.Dot(p.Floor(), Volt with { A = 0.8f }, 1);
						}
					}
				}
			}
		}
	}

	/// <summary>A lattice pylon; returns the cable points, top first.</summary>
	private static Vector2[] Tower(PixelPen pen, Vector2 foot, float high, float s)
	{
		float baseHalf = 10f * s;
		float waistHalf = 3f * s;
		// Half-width narrows from the base to the waist over the lower 75% of the height, with a
		// 0.8 power, and stays at waist width above that.
		float Half(float y) => Mathf.Lerp(baseHalf, waistHalf, Mathf.Pow(Mathf.Clamp((foot.Y - y) / (high * 0.75f), 0f, 1f), 0.8f));

		float top = foot.Y - high;
		Color ink = Steel;
		pen.Line(new Vector2(foot.X - baseHalf, foot.Y).Floor(), new Vector2(foot.X - waistHalf, top).Floor(), ink, Math.Max(1, (int)Mathf.Round(s)));
		pen.Line(new Vector2(foot.X + baseHalf, foot.Y).Floor(), new Vector2(foot.X + waistHalf, top).Floor(), ink, Math.Max(1, (int)Mathf.Round(s)));

		// cross bracing up to the waist
		for (float y = foot.Y; y > top + 4f * s;)
		{
			float step = Math.Max(4f * s, Half(y) * 1.3f);
			float next = y - step;
			pen.Line(new Vector2(foot.X - Half(y), y).Floor(), new Vector2(foot.X + Half(next), next).Floor(), ink, 1);
			pen.Line(new Vector2(foot.X + Half(y), y).Floor(), new Vector2(foot.X - Half(next), next).Floor(), ink, 1);
			pen.Line(new Vector2(foot.X - Half(next), next).Floor(), new Vector2(foot.X + Half(next), next).Floor(), ink, 1);
			y = next;
		}

		// The first cable point is the peak, 5s above the leg tops.
		List<Vector2> arms = new() { new Vector2(foot.X, top - 5f * s) };
		pen.Line(new Vector2(foot.X - waistHalf, top).Floor(), new Vector2(foot.X, top - 5f * s).Floor(), ink, 1);
		pen.Line(new Vector2(foot.X + waistHalf, top).Floor(), new Vector2(foot.X, top - 5f * s).Floor(), ink, 1);
		// Two crossarms: the upper one 2s below the top, reaching 16s, and the lower one 13s
		// below, reaching 13s.
		foreach (float y in new[] { top + 2f * s, top + 13f * s })
		{
			float reach = (y < top + 5f * s ? 16 : 13) * s;
			pen.Line(new Vector2(foot.X - reach, y).Floor(), new Vector2(foot.X + reach, y).Floor(), ink, Math.Max(1, (int)Mathf.Round(s)));
			pen.Line(new Vector2(foot.X - reach, y).Floor(), new Vector2(foot.X - Half(y + 4f * s), y + 4f * s).Floor(), ink, 1);
			pen.Line(new Vector2(foot.X + reach, y).Floor(), new Vector2(foot.X + Half(y + 4f * s), y + 4f * s).Floor(), ink, 1);
			foreach (float side in new[] { -1f, 1f })
			{
				Vector2 hang = new(foot.X + side * (reach - 1f * s), y);
				pen.Line(hang.Floor(), (hang + new Vector2(0f, 4f * s)).Floor(), Insulator, 1);
				// Cable points are the lower ends of the 4s insulators, giving five in all: peak,
				// upper left, upper right, lower left, lower right.
				arms.Add(hang + new Vector2(0f, 4f * s));
			}
		}

		pen.Dot(new Vector2(foot.X, top - 5f * s).Floor(), SteelLit, 1);
		return arms.ToArray();
	}

	/// <summary>
	/// Texel size of the close-up sprite, and the frame rate used to step through it.
	/// </summary>
	private sealed record Kind(int Texel, float Fps);

	/// <summary>The rival bird in silhouette, wings flapping and crest feathers bristling with the charge.</summary>
	private void Rival(PixelPen pen, Vector2 feet, float s, float t, float charge, float lit, bool frazzled)
	{
		// Rim light above, the charge glow to the right, then the body over both.
		float kick = t * 13f;
		// The wings flap at 13 radians a second, with the two sides half a turn apart.
		int wing = Math.Max(1, (int)Mathf.Round(2.6f * s)), feather = Math.Max(1, (int)Mathf.Round(2f * s));
		Color glow = SignatureArt.Mix(RimNight, _glow, lit);
		// The same bird is drawn three times: rim colour one pixel up, glow one pixel right, then
		// the body at zero offset, so only thin coloured fringes show around the body.
		foreach ((Vector2 shift, Color ink) in new[] { (new Vector2(0f, -1f), RimNight), (new Vector2(1f, 0f), glow), (Vector2.Zero, RivalBody) })
		{
			Vector2 P(float x, float y) => (feet + shift + new Vector2(x, y) * s).Floor();

			Color c = ink;
			for (int side = 0; side < 2; side++)
			{
				float a = kick + side * Mathf.Pi;
				// The wing tip's y is held at or above the feet line, so the downstroke flattens
				// instead of going below the feet.
				pen.Line(P(-1 + side * 3, -14), P(Mathf.Sin(a) * 9, Mathf.Min(0f, -Mathf.Cos(a) * 4)), c, wing);
			}

			pen.Oval(P(0, -20), new Vector2(7, 9) * s, c);
			pen.Disc(P(4, -33), 6 * s, c);
			pen.Polygon(new[] { P(8, -36), P(15, -32), P(8, -29) }, c);
			pen.Polygon(new[] { P(1, -37), P(2, -45), P(5, -38) }, c);
			for (int side = 0; side < 2; side++)
			{
				float a = kick + side * Mathf.Pi + 0.5f;
				pen.Line(P(side == 0 ? -3 : 3, -26), P((side == 0 ? -6 : 8) + Mathf.Sin(a) * 4, -16 + Mathf.Cos(a) * 2), c, feather);
			}

			// The crest: nine feathers that swing from lying back to standing out from the head as the charge builds.
			for (int i = 0; i < 9; i++)
			{
				Vector2 start = new Vector2(3 - i * 1.6f, -38 + i * 2.2f);
				// The resting crest angle wobbles by ±0.1 radians at 20 radians a second, with
				// each feather out of phase.
				float at = 3.4915926f + Mathf.Sin(t * 20f + i) * 0.1f;
				// The raised angle points away from the head centre at (4, -30); when frazzled it
				// is jittered by up to ±0.4 radians, reseeded 10 times a second.
				float toward = (start - new Vector2(4, -30)).Angle() + (frazzled ? (((SpeedFx.Hash(i, SignatureArt.Step(t, 10f)) - 0.5f) * 0.8f)) : 0f);
				float a = Mathf.LerpAngle(at, toward, Mathf.Clamp(charge, 0f, 1f));
				// Feathers lengthen from 7 to 10 units with the charge, and odd ones are 2 units
				// longer.
				float reach = 7f + 3f * Mathf.Clamp(charge, 0f, 1f) + (i % 2 == 0 ? 0f : 2f);
				pen.Line(P(start.X, start.Y), P(start.X + Mathf.Cos(a) * reach, start.Y + Mathf.Sin(a) * reach), c, Math.Max(1, (int)Mathf.Round(1.4f * s)));
			}
		}

		// P exists only inside the loop, so the eye uses P0 with the same rounding and no shift.
		pen.Dot(P0(feet, s, 8f, -34f), EyeShine, Math.Max(1, (int)Mathf.Round(s)));
	}

	private static Vector2 P0(Vector2 feet, float s, float x, float y) => (feet + new Vector2(x, y) * s).Floor();

	/// <summary>Top-left at which a frame stands centred on the feet point.</summary>
	private Vector2 At(int frame, Vector2 feet)
	{
		Rect2 bounds = Sprite.Bounds(frame);
		// Puts the bottom centre of the frame's bounds on the feet point and floors to whole
		// pixels.
		return (feet - new Vector2(bounds.GetCenter().X, bounds.End.Y)).Floor();
	}

	/// <summary>The racer with its charge halo, lit stripes and beat flash.</summary>
	private void DrawRacer(CanvasItem c, PixelPen pen, int frame, Vector2 at, float t, float blaze)
	{
		float age = BeatAt(t).Age;
		float volt = VoltAt(t);
		// The beat flash fades from 1 to 0 over CloseFrom seconds after each beat.
		float charge = age < CloseFrom ? 1f - age / CloseFrom : 0f;
		if (volt > 0.2f || charge > 0f)
		{
			// Four tinted copies shifted one pixel in each direction make the halo outline; it
			// shows once charge passes 0.2 or during a beat flash.
			foreach (Vector2 step in new[] { new Vector2(-1f, 0f), new Vector2(1f, 0f), new Vector2(0f, -1f), new Vector2(0f, 1f) })
			{
				Sprite.Draw(c, frame, at + step, _glow with { A = Mathf.Clamp(0.20f * volt + 0.45f * charge + blaze, 0f, 1f) }, true);
			}
		}

		Sprite.Draw(c, frame, at, Colors.White, false);
		// The stripe tint pulses with sin(40t) and is capped at 0.7 alpha.
		_stripes?.Draw(c, frame, at, _glow with { A = Mathf.Clamp(0.4f * volt * (0.6f + 0.4f * Mathf.Sin(t * 40f)) + 0.35f * charge, 0f, 0.7f) }, true);
		if (charge > 0f)
		{
			Sprite.Draw(c, frame, at, Colors.White with { A = Bright(0.22f * charge) }, true);
		}

		// blaze adds a white overlay on top of everything, as well as adding to the halo alpha.
		if (blaze > 0f) Sprite.Draw(c, frame, at, Colors.White with { A = Bright(blaze) }, true);
	}

	/// <summary>Antenna tip of a frame drawn at <paramref name="at"/>.</summary>
	private Vector2 Antenna(int frame, Vector2 at) => at + _antenna[Mathf.PosMod(frame, _antenna.Length)];

	/// <summary>A crackle at the antenna tip on each beat, and small bolts off it, more as the course charges.</summary>
	private void Crackles(CanvasItem c, PixelPen pen, Vector2 tip, float t, float scale)
	{
		int count = BeatAt(t).Count;
		float age = BeatAt(t).Age;
		float volt = VoltAt(t);
		if (age < 0.12f && count > 0)
		{
			// Right after each beat the crackle frame moves through 11 frames starting at Crackle,
			// shifted by the beat count and stepped 20 times a second.
			ElectricSheet.Draw(c, Crackle + (count * 3 + SignatureArt.Step(t, 20f)) % 11, tip.Floor(), 48, false, 0, 96, null);
		}

		// The candidate bolts are volt * 4, plus 2 during the first 0.08 s after a beat; e.g. volt
		// 0.5 right after a beat gives 4, each skipped when its hash is under 0.4.
		for (int i = (int)(volt * 4f) + (age < 0.08f ? 2 : 0), k = 0; k < i; k++)
		{
			int seed = SignatureArt.Step(t, 20f) * 13 + k;
			if (SpeedFx.Hash(seed, 7) < 0.4f) continue;
			// Bolts fan upward, straight up ±1.2 radians, and run 6 to 14 units times the scale.
			float a = -Mathf.Pi / 2f + (SpeedFx.Hash(seed, 3) - 0.5f) * 2.4f;
			Vector2 end = tip + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (6f + 8f * SpeedFx.Hash(seed, 5)) * scale;
			Vector2[] pts = SignatureArt.Bolt(tip, end, 2f * scale, 3f * scale, seed);
			for (int j = 1; j < pts.Length; j++)
			{
				pen.Line(pts[j - 1], pts[j], j % 2 == 0 ? Spark : Volt, 1);
			}
		}
	}

	// ---------------------------------------------------------------------
	// The close-up.
	// ---------------------------------------------------------------------

	public override Vector2I CloseView(float t)
	{
		(int count, float age) = BeatAt(t);
		// For 0.05 s after each beat the close-up jolts down by Jolt(1) from its resting offset of
		// one pixel each way.
		return count > 0 && age < 0.05f ? new Vector2I(1, 1 + Jolt(1)) : new Vector2I(1, 1);
	}

	public override void PaintClose(CanvasItem c, float t)
	{
		PixelPen pen = Pen(c);
		int width = _v1.X + 2, height = _v1.Y + 2;
		int horizon = (int)C(0, Horizon1).Y, edge = (int)C(0, Edge1).Y, eye = (int)C(0, Lane1).Y;
		// The close-up camera moves C(Track1) pixels a second.
		float melt = C(Track1) * t;
		Vector2 home = C(HomeX1, Lane1).Floor();
		Night(c, pen, _sky1, _valley1, _ground1, _town1, width, height, horizon, edge, (int)C(0, 32).Y, eye, melt, 0f, 0, t, home.X, _k);
		// Pylons scroll at 0.8 of the camera speed and glow with the current charge.
		Pylons(pen, width, edge - C(2), C(56), melt * 0.8f, _k, t, home.X, VoltAt(t));

		float volt = VoltAt(t);
		// The rival sways ±1.5 units and bobs a pixel at 9 steps a second; FarLane1 sets both its
		// x and its row.
		Vector2 rival1 = (C(FarLane1 + Mathf.Sin(t * 5f) * 1.5f, FarLane1).Floor() - new Vector2(0, SignatureArt.Step(t, 9f) % 2));
		Rival(pen, rival1, C(1.2f), t, volt * 1.2f, volt, false);

		int count = SignatureArt.Step(t, _kind.Fps);
		// The racer bobs one pixel at 8 steps a second, and its frames advance at the species
		// frame rate.
		Vector2 feet = home - new Vector2(0, SignatureArt.Step(t, 8f) % 2);
		Vector2 at = At(count, feet);
		DrawRacer(c, pen, count, at, t, 0f);
		Crackles(c, pen, Antenna(count, at), t, _k);
		(int count2, float age) = BeatAt(t);
		if (count2 > 0 && age < 0.16f)
		{
			Vector2 origin = (at + _chest[Mathf.PosMod(count, _chest.Length)]).Floor();
			// The ring starts at C(6) and grows by C(FarLane) a second, fading out over 0.16 s
			// after each beat.
			float r = C(6) + age * C(FarLane);

			pen.Ring(origin, r, _glow with { A = Bright(0.8f * (1f - age / 0.16f)) }, Math.Max(1, (int)C(1f)));
		}

		// Up to volt * 10 sparks, about half skipped by hash, crackle across a spread of C(60)
		// behind the racer's feet.
		for (int i = 0; i < (int)(volt * 10); i++)
		{
			int seed = SignatureArt.Step(t, 15f) + i * 5;
			if (SpeedFx.Hash(seed, i) < 0.5f) continue;
			Vector2 start = new Vector2(Mathf.Floor(feet.X - C(40) + SpeedFx.Hash(i, seed) * C(60)), Mathf.Floor(feet.Y - SpeedFx.Hash(seed, 2) * C(6)));
			pen.Dot(start, i % 2 == 0 ? Spark : Volt, Math.Max(1, (int)C(1f)));
		}
	}

	// ---------------------------------------------------------------------
	// The stage.
	// ---------------------------------------------------------------------

	public override Vector2I StageView(float t)
	{
		(int count, float age) = BeatAt(t);
		// For 0.12 s from the peak the stage shakes diagonally, switching sign 30 times a second.
		if (t >= Peak && t < Peak + 0.12f) return new Vector2I(SignatureArt.Step(t, 30f) % 2 == 0 ? Jolt(2) : -Jolt(2), SignatureArt.Step(t, 30f) % 2 == 0 ? -Jolt(1) : Jolt(1));
		// Before the peak, each beat jolts the stage down for 0.04 s.
		return count > 0 && age < 0.04f && t < Peak ? new Vector2I(0, Jolt(1)) : Vector2I.Zero;
	}

	/// <summary>
	/// A half-strength white flash lasts 0.06 s from the peak.
	/// </summary>
	public override float Flash(float t) => t >= Peak && t < Peak + 0.06f ? Bright(0.5f) : 0f;

	public override Vector2 CardShift(float t, Vector2 screen)
	{
		float from = t - CardFrom;
		// The card's slide-in progress is floored to fifths, so it moves in five steps over 0.2 s.
		float at = Mathf.Floor(Mathf.Clamp(from / 0.2f, 0f, 1f) * 5f) / 5f;
		float ease = Mathf.Lerp(screen.X + 50f, 0f, SignatureArt.EaseOut(at));
		// From 0.2 to 0.3 s after the card starts it jitters +12 and -8 pixels, 30 steps a second.
		if (from > 0.2f && from < 0.3f) ease += SignatureArt.Step(t, 30f) % 2 == 0 ? 12 : -8;
		if (t >= Peak && t < Peak + 0.12f) ease += SignatureArt.Step(t, 30f) % 2 == 0 ? 16 : -16;
		// After ExitFrom, EaseIn pushes the card off by up to a full screen width over 0.2 s.
		return new Vector2(Snap(ease + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), 0f);
	}

	/// <summary>How far the stage view is still tilted up.</summary>
	private static float TiltAt(float t) => Mathf.Round(64f * (1f - SignatureArt.EaseBoth(Mathf.Clamp((t - TiltFrom) / 0.37f, 0f, 1f))));

	public override void PaintStage(CanvasItem c, float t)
	{
		PixelPen pen = Pen(c);
		Vector2 home = _o2;
		int horizon = _o2.Y + 64, edge = _o2.Y + 92, eye = _o2.Y + 64 - 6, lane = _o2.Y + 132;
		float age = t - TiltFrom;
		// The stage camera is measured from TiltFrom, so it is negative, and scrolls the other
		// way, before the tilt begins.
		float melt = Speed * age;
		float tilt = TiltAt(t);
		float surge = HomeX;
		// 0.3 s after Surge the racer is 260 * 0.09 + 30 * 0.3 = 32.4 units past HomeX.
		if (t >= Surge) surge += 260f * (t - Surge) * (t - Surge) + 30f * (t - Surge); // the racer accelerates away
		// Adding tilt to the row keeps the racer on the ground, which is pushed down by the same
		// amount.
		Vector2 feet = home + new Vector2(surge, Lane + tilt);
		Vector2 home1 = feet.Floor() - new Vector2(0, SignatureArt.Step(t, 8f) % 2);

		Night(c, pen, _sky2, _valley2, _ground2, _town2, _width2, _height2, horizon, edge, eye, lane, melt, tilt, 64, t, home1.X, 1f);

		float volt = VoltAt(t);
		// The cable glow follows the charge until 0.3 s after the peak and then turns off.
		Pylons(pen, _width2, edge + tilt - 2f, PylonHigh, melt * 0.8f, 1f, t, home1.X, t < Peak + 0.3f ? volt : 0f);

		// The rival in the far lane: struck at the peak, it slides back and smokes.
		float burst = t - Peak;
		// After the peak the rival slides back by 40b² + 10b; half a second after, that is 15
		// units.
		Vector2 rivalAt = home + new Vector2(130f + Mathf.Sin(t * 5f) * 1.5f - (burst > 0f ? 40f * burst * burst + 10f * burst : 0f), FarLane + tilt);
		Vector2 rival = rivalAt.Floor() - new Vector2(0, SignatureArt.Step(t, 9f) % 2);
		// After the strike the crest is forced fully up and jittering, while the glow fades from
		// full to nothing over 0.5 s.
		Rival(pen, rival, 1.05f * 1f, t, burst > 0f ? 1.2f : (volt * 1.1f), burst > 0f ? Mathf.Max(0f, 1f - burst * 2f) : volt, burst > 0f);
		if (burst > 0.1f)
		{
			for (int i = 0; i < 4; i++)
			{
				// Four smoke puffs repeat on a 0.5 s cycle, 0.12 s apart; each rises 22 units,
				// drifts 14 left and grows while fading.
				float d = Mathf.PosMod(burst + i * 0.12f, 0.5f);
				Vector2 puff = rival + new Vector2(-2 - i * 3 - d * 14f, -44 - d * 22f);

				pen.Disc(puff.Floor(), 1.5f + d * 4f, Smoke with { A = 0.6f * (1f - d / 0.5f) });
			}
		}

		// The struck star blinks at 8 steps a second from 0.05 s to 0.6 s after the peak.
		if (burst > 0.05f && burst < 0.6f && SignatureArt.Step(t, 8f) % 2 == 0) StrikeSheet.Draw(c, Star, rival + new Vector2(6, -46), 48, false, 0, 96, null);

		int count = SignatureArt.Step(t, _kind.Fps);
		Vector2 at = At(count, home1);

		if (t >= Surge)
		{
			for (int i = 0; i < 2; i++)
			{
				// Two trailing bolts reach back from behind the racer by the distance it has
				// surged plus 30, capped at 200.
				Vector2[] pts = SignatureArt.Bolt(home1 + new Vector2(-14, (-28 + i * 10)), home1 + new Vector2(-14 - Mathf.Min(200f, surge - HomeX + 30f), (-26 + i * 10)), 4f, 7f, SignatureArt.Step(t, 20f) * 3 + i);

				for (int j = 1; j < pts.Length; j++)
				{
					pen.Line(pts[j - 1] + new Vector2(0, 1), pts[j] + new Vector2(0, 1), Volt with { A = 0.6f }, 1);
					pen.Line(pts[j - 1], pts[j], Spark, 1);
				}
			}

			ElectricSheet.Draw(c, Wiggle + SignatureArt.Step(t, 15f) % 3, (home1 + new Vector2(-30, -20)).Floor(), 48, false, 0, 96, null);
		}

		// blaze is 1 at the peak and falls to 0 over 0.3 s.
		float blaze = burst >= 0f ? Mathf.Clamp(1f - burst / 0.3f, 0f, 1f) : 0f;
		DrawRacer(c, pen, count, at, t, blaze);
		Vector2 tip = Antenna(count, at);
		Crackles(c, pen, tip, t, 1f);
		// From 0.06 s before the peak until 0.22 s after, three bolts run from just below the
		// pylon heads, spread about the antenna's x, down into the antenna tip.
		if (burst >= -0.06f && burst < 0.22f) // bolts from the pylon heads into the antenna
		{
			for (int i = 0; i < 3; i++)
			{
				Vector2[] pts = SignatureArt.Bolt(new Vector2(tip.X - 30f + i * Wiggle + (SpeedFx.Hash(i, SignatureArt.Step(t, 30f)) - 0.5f) * 10f, edge + tilt - PylonHigh + 18 + i % 2 * 10), tip, 5f, 6f, SignatureArt.Step(t, 30f) * 7 + i);

				for (int j = 1; j < pts.Length; j++)
				{
					pen.Line(pts[j - 1] + new Vector2(1, 0), pts[j] + new Vector2(1, 0), Volt with { A = 0.7f }, 1);
					pen.Line(pts[j - 1], pts[j], Colors.White, 1);
				}
			}

			// Once the peak is reached, the discharge sprite sits on the chest point and fades
			// over 0.22 s.
			if (burst >= 0f) DischargeSheet.Draw(c, Spread, (at + _chest[Mathf.PosMod(count, _chest.Length)]).Floor(), 48, false, 0, 96, Colors.White with { A = Bright(1f - burst / 0.22f) });
		}

		// The burst at the antenna starts 0.04 s after the peak and fades over 0.26 s.
		if (burst >= 0.04f && burst < 0.3f) ElectricSheet.Draw(c, Burst, tip.Floor(), 48, false, 0, 96, Colors.White with { A = Bright(1f - (burst - 0.04f) / 0.26f) });

		(int count2, float beatAge) = BeatAt(t);
		// Beat rings stop at the peak; each grows from 5 to about 18 pixels over its 0.12 s.
		if (count2 > 0 && beatAge < 0.12f && t < Peak)
		{
			Vector2 origin = (at + _chest[Mathf.PosMod(count, _chest.Length)]).Floor();
			float r = 5f + beatAge * 110f;

			pen.Ring(origin, r, _glow with { A = Bright(0.7f * (1f - beatAge / 0.12f)) }, Math.Max(1, (int)Mathf.Round(1f)));
		}
	}
}
