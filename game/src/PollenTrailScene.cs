using System;
using System.Collections.Generic;
using Godot;
using TorsaTec;

namespace TorsaTec.Game;

/// <summary>
/// Signature cutaway for the Oddish line. A night glasshouse close-up: Oddish
/// rises out of the soil, Gloom drips nectar, Vileplume sways, and each breathes
/// out a pollen cloud. Then a stage run that leaves a pollen trail, which dazes
/// the two rivals behind her.
/// </summary>
public sealed class PollenTrailScene : CutawayScene
{
	private const float Up = 0.42f, Eyes = 0.24f, Shake = 0.44f, Pours = 0.52f,
		Wheeze = 0.78f;
	// Stage rows: the walk line, her feet and the foreground ledge.
	private const int Walk = 108, Feet = 124, Hold = 92, Front = 158;
	private const float Speed = 190f;
	private const float TrailEvery = 0.09f;
	private PollenTrailScene.Look _look;
	private Color[] _pollen = [];
	private MoveSheet _smog = SmogSheet, _powder = PowderSheet;
	private static readonly MoveSheet SmogSheet = new("PRAS-Smog");
	private static readonly MoveSheet PowderSheet = new("PRAS-Powder");
	private static readonly MoveSheet MoonSheet = new("PRAS-Moonlight");

	/// <summary>How the close-up moves each species.</summary>
	private enum Way { Rise, Drip, Droop }
	private static readonly Dictionary<string, PollenTrailScene.Look> Looks = new()
	{
		["oddish"] = new(10, PollenTrailScene.Way.Rise, new Vector2(0.50f, 0.70f)),
		["gloom"] = new(9, PollenTrailScene.Way.Drip, new Vector2(0.46f, 0.66f)),
		["vileplume"] = new(8, PollenTrailScene.Way.Droop, new Vector2(0.50f, 0.78f)),
	};

	/// <summary>Texel size, close-up motion, mouth position on the sprite.</summary>
	private sealed record Look(int Texel, PollenTrailScene.Way Way, Vector2 Mouth);

	protected override bool Load()
	{
		// The scene refuses to load for species without a Look entry or when any move sheet is
		// missing. Later code indexes _look and the sheets without further checks.
		if (!Looks.TryGetValue(Species, out PollenTrailScene.Look look)
			|| SmogSheet.Sheet == null || PowderSheet.Sheet == null || MoonSheet.Sheet == null)
			return false;
		_look = look;
		Color crown = this.Crown();
		Color glow = SignatureArt.Mix(crown, PollenYellow, 0.45f);
		// This is the pollen ramp, dark to gold to pale, blended from the sprite's crown hue. PollenShade
		// and every grain colour index it, so it must be set before the Recolored calls below.
		_pollen = [SignatureArt.Mix(glow, Night[2], 0.4f), glow,
			SignatureArt.Mix(glow, Colors.White, 0.4f)];
		// These recolours map each sheet pixel's luma onto the pollen ramp. Smog is brightened by
		// ×1.3, and powder is lifted by +0.30 so it sits mostly on the upper half.
		_smog = SmogSheet.Recolored(c => PollenShade(Luma(c) * 1.3f));
		_powder = PowderSheet.Recolored(c => PollenShade(0.30f + Luma(c)));
		return true;
	}

	/// <summary>The brightest saturated colour that is common in the top of
	/// the sprite, ignoring near-white. Mouth is known per sprite, so there's
	/// no eye-shape to find — just the hue.</summary>
	private Color Crown()
	{
		Rect2 box = Sprite.Bounds(0);
		Dictionary<Color, int> counts = [];
		// Only the top 45% of the first frame's bounds is scanned, so colours from the lower body
		// don't count.
		for (int y = (int)box.Position.Y; y < box.Position.Y + box.Size.Y * 0.45f; y++)
			for (int x = (int)box.Position.X; x < (int)box.End.X; x++)
				if (Sprite.ColorAt(0, x, y) is Color c)
					counts[c] = counts.GetValueOrDefault(c) + 1;
		Color best = Sprite.Commonest;
		float bestL = -1;
		foreach ((Color c, int n) in counts)
		{
			float l = 0.30f * c.R + 0.59f * c.G + 0.11f * c.B;
			float sat = Mathf.Max(c.R, Mathf.Max(c.G, c.B)) - Mathf.Min(c.R, Mathf.Min(c.G, c.B));
			// A colour needs at least 20 pixels and visible saturation, and must not be
			// near-white. Among those the brightest luma wins. If nothing qualifies, the sprite's
			// commonest colour stands.
			if (n < 20 || sat < 0.12f || l > 0.96f || l <= bestL) continue;
			best = c; bestL = l;
		}
		return best;
	}

	// --- staging ---------------------------------------------------------
	private const int Bay = 64, Period = 256;
	private const int FrontPeriod = 90;

	private const int Puff = 0, Billow = 5, Sprinkle = 0;
	private const int Moon = 0;

	private Vector2I _v1, _o2;
	private int _width2, _height2;
	private ImageTexture _back1, _sky2, _house2;
	private ImageTexture _front2;

	private static readonly Color[] Night =
	[
		SignatureArt.Rgb(10, 14, 40), SignatureArt.Rgb(22, 26, 66),
		SignatureArt.Rgb(40, 42, 100), SignatureArt.Rgb(74, 66, 134),
		SignatureArt.Rgb(110, 92, 156),
	];
	private static readonly Color
		Star = SignatureArt.Rgb(220, 226, 255),
		Iron = SignatureArt.Rgb(30, 36, 64),
		IronLight = SignatureArt.Rgb(84, 100, 150),
		Glass = SignatureArt.Rgb(150, 180, 230),
		Beam = SignatureArt.Rgb(190, 210, 255),
		Frond = SignatureArt.Rgb(18, 44, 40),
		FrondMid = SignatureArt.Rgb(30, 70, 56),
		FrondLit = SignatureArt.Rgb(84, 140, 140),
		Trunk = SignatureArt.Rgb(46, 38, 40),
		TrunkLit = SignatureArt.Rgb(92, 86, 110),
		Soil = SignatureArt.Rgb(38, 28, 30),
		SoilLit = SignatureArt.Rgb(70, 56, 60),
		Brick = SignatureArt.Rgb(96, 46, 46),
		BrickDark = SignatureArt.Rgb(62, 30, 34),
		BrickLit = SignatureArt.Rgb(140, 92, 100),
		TileA = SignatureArt.Rgb(110, 62, 58),
		TileB = SignatureArt.Rgb(150, 140, 140),
		TileC = SignatureArt.Rgb(44, 40, 62),
		Pot = SignatureArt.Rgb(120, 62, 46),
		PotLit = SignatureArt.Rgb(170, 110, 100);
	private static readonly Color Shape = SignatureArt.Rgb(22, 22, 40),
		ShapeRim = SignatureArt.Rgb(130, 150, 200),
		EyeGlow = SignatureArt.Rgb(255, 222, 120),
		Stink = SignatureArt.Rgb(150, 170, 90),
		Nectar = SignatureArt.Rgb(230, 200, 120),
		PollenYellow = SignatureArt.Rgb(255, 226, 80);

	/// <summary>The 4×4 Bayer matrix, as ints.</summary>
	private static readonly int[] Bayer = [0, 8, 2, 10, 12, 4, 14, 6,
		3, 11, 1, 9, 15, 7, 13, 5];

	/// <summary>A colour's luma.</summary>
	internal static float Luma(Color c) => 0.30f * c.R + 0.59f * c.G + 0.11f * c.B;

	/// <summary>A luma mapped onto the pollen ramp in quarter steps: dark → gold → pale.</summary>
	private Color PollenShade(float k) =>
		k < 0.5f
			? SignatureArt.Mix(_pollen[0], _pollen[1], Mathf.Round(Mathf.Clamp(k / 0.5f, 0, 1) * 4) / 4)
			: SignatureArt.Mix(_pollen[1], _pollen[2], Mathf.Round(Mathf.Clamp((k - 0.5f) / 0.5f, 0, 1) * 4) / 4);

	public override int CloseTexel => _look.Texel;
	public override Color NameEdge => SignatureArt.Rgb(40, 30, 90);
	public override CutawayCue[] Cues => [
		CutawayCue.Sound(0f, "DUN_Moonlight", 0.50f),
		_look.Way switch
		{
			Way.Rise => CutawayCue.Sound(0.08f, "DUN_Growth", 0.60f),
			Way.Drip => CutawayCue.Sound(0.16f, "DUN_Sludge", 0.55f),
			_ => CutawayCue.Sound(0.12f, "DUN_Synthesis", 0.50f),
		},
		CutawayCue.Sound(Eyes, "DUN_Mean_Look", 0.45f),
		CutawayCue.Cry(0.40f, 0.85f),
		CutawayCue.Sound(Pours, "DUN_Stun_Spore", 0.80f),
		CutawayCue.Sound(Wheeze, "DUN_Poison_Trap", 0.50f),
		CutawayCue.Sound(1.0899999f, "DUN_Aromatherapy", 0.5f),
		CutawayCue.Sound(Rivals[0].Hit, "DUN_Speed_Down", 0.50f),
		CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.5f),
		CutawayCue.Sound(Rivals[1].Hit, "DUN_Toxic", 0.45f),
		CutawayCue.Sound(2.93f, "DUN_Stun_Spore", 0.5f),
	];

	public override void Bake(Vector2I cells)
	{
		_v1 = this.CloseCells(cells);
		_o2 = CutawayScene.LayoutAt(cells);
		_width2 = cells.X + 4;
		_height2 = cells.Y + 4;
		this.BakeClose();
		this.BakeStage();
	}

	/// <summary>Ordered-dither test: `k·16 > Bayer`, cell by cell.</summary>
	private static bool Dither(int x, int y, float k)
		=> k * 16f > Bayer[(y & 3) * 4 + (x & 3)];

	/// <summary>
	/// Close-up sizes are written for texel 8 and rescaled by the species' texel. For example, at
	/// texel 10, Close(12) rounds 9.6 to 10.
	/// </summary>
	private int Close(float x) => Mathf.RoundToInt(x * 8 / _look.Texel);

	/// <summary>Sky and bed, in canvas rows.</summary>
	private (int sky, int bed) CloseRows()
	{
		int by = _v1.Y + 2;
		return (by - this.Close(12), by - this.Close(7));
	}

	/// <summary>Scatters stars over the top rows; every fifth one bright.</summary>
	private static void Stars(SignatureArt.Bake b, int y1, int seed)
	{
		Random rng = new(seed);
		// The star count scales with area: width·rows/90.
		for (int i = 0; i < b.Width * y1 / FrontPeriod; i++)
		{
			int x = rng.Next(b.Width), y = rng.Next(y1);
			b.Put(x, y, i % 5 == 0 ? Star : SignatureArt.Mix(Star, Night[1], 0.5f));
		}
	}

	/// <summary>A fern frond: a drooping midrib with side-shoots either way,
	/// one side's tips lit.</summary>
	private static void Frondlet(SignatureArt.Bake b, Vector2 from, float angle,
		float length, float droop, int width, Color body)
	{
		List<Vector2> rib = [];
		const int steps = 16;
		for (int i = 0; i <= steps; i++)
		{
			float t = i / (float)steps, a = angle + droop * t * t;
			// Each rib point steps length/steps along a direction that bends quadratically with t.
			// This makes the droop strongest toward the tip.
			rib.Add(i == 0 ? from : rib[^1]
				+ new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (length / steps));
		}
		for (int i = 1; i < rib.Count; i++)
		{
			Vector2 p = rib[i];
			float t = i / (float)steps;
			float a = angle + droop * t * t;
			// Side shoots swell to full width just before the tip, then taper again through sin.
			float w = width * Mathf.Sin(Mathf.Pi * Mathf.Min(1f, t * 1.15f));
			Vector2 k = new Vector2(Mathf.Cos(a + 1.9f), Mathf.Sin(a + 1.9f)) * w,
				l = new Vector2(Mathf.Cos(a - 1.9f), Mathf.Sin(a - 1.9f)) * w;
			b.Line([p.Floor(), (p + k).Floor()], body);
			b.Line([p.Floor(), (p + l).Floor()], body);
			b.Put((int)(p + l).X, (int)(p + l).Y, FrondLit);
		}
		b.Line(rib.ConvertAll(p => p.Floor()), FrondMid);
	}

	private void BakeClose()
	{
		int w = _v1.X + 2, h = _v1.Y + 2;
		(int sky, int bed) = this.CloseRows();
		SignatureArt.Bake b = new(w, h);
		b.Gradient(0, sky, Night);
		Stars(b, sky, 3);
		// The iron framework of the glasshouse: pillars and ties.
		int pitch = this.Close(18), cross = this.Close(22);
		for (int x = 0; x < w; x++)
			for (int y = 0; y < sky; y++)
				if (x % pitch == 0 || y % cross == 0)
					b.Put(x, y, (x + y) % 9 == 0 ? IronLight : Iron);
		// Vine-ferns hanging in from both sides over the glass.
		Random r = new(8);
		for (int f = 0; f < 7; f++)
		{
			bool left = f % 2 == 0;
			Vector2 root = new Vector2(left ? -this.Close(4) : w + this.Close(4),
				sky - this.Close(8) - r.Next(this.Close(30)));
			float angle = left ? -0.5f + (float)r.NextDouble() * 0.6f
				: Mathf.Pi + 0.5f - (float)r.NextDouble() * 0.6f;
			Frondlet(b, root, angle, this.Close(40 + r.Next(20)),
				left ? 0.9f : -0.9f, this.Close(6), f % 3 == 0 ? FrondMid : Frond);
		}
		// The terrace: soil, then brick.
		for (int y = sky; y < h; y++)
			for (int x = 0; x < w; x++)
			{
				Color c;
				if (y < bed)
					c = SpeedFx.Hash(x * 3 + y, 7) < 0.2f ? SoilLit : Soil;
				else
				{
					// Brick rows are offset by Close(4) per row, so the vertical seams stagger
					// like a running bond.
					int row = (y - bed) / this.Close(3);
					int block = (x + row * this.Close(4)) / this.Close(8);
					bool seam = (y - bed) % this.Close(3) == 0
						|| (x + row * this.Close(4)) % this.Close(8) == 0;
					c = seam ? BrickDark : (y == bed + 1 ? BrickLit
						: SpeedFx.Hash(block, row) < 0.3f ? BrickDark : Brick);
				}
				b.Put(x, y, c);
			}
		_back1 = b.Texture();
	}

	private void BakeStage()
	{
		Vector2I o = _o2;
		int w = _width2, h = _height2;
		SignatureArt.Bake house, front;
		int At(float ly) => (int)(o.Y + ly);
		void Put(int x, int y, Color c) => Tile(house, Period, x, y, c);
		void PutFront(int x, int y, Color c) => Tile(front, FrontPeriod, x, y, c);
		void Line(Vector2 a, Vector2 z, Color c)
		{
			int n = (int)Mathf.Max(Mathf.Abs(z.X - a.X), Mathf.Abs(z.Y - a.Y)) + 1;
			for (int i = 0; i <= n; i++)
			{
				Vector2 p = a.Lerp(z, i / (float)n);
				Put((int)p.X, (int)p.Y, c);
			}
		}
		SignatureArt.Bake sky = new(w, At(Walk));
		sky.Gradient(0, At(Walk), Night);
		Stars(sky, At(Walk), 11);
		_sky2 = sky.Texture();

		// The house bake spans whole periods. All drawing goes through Tile, so anything drawn in
		// the first period repeats across the bake.
		house = new SignatureArt.Bake(Period * Copies(Period, w), h);
		for (int bay = 0; bay < 4; bay++)
		{
			int b = bay * Bay;
			for (int y = At(20); y < At(108); y++)
			{
				Put(b, y, Iron);
				Put(b + 1, y, IronLight);
				Put(b + 2, y, Iron);
			}
			// Arch, sprung at 20.
			for (int i = 0; i <= 40; i++)
			{
				float a = Mathf.Pi * i / 40;
				Vector2 p = new Vector2(b + 32 - 32 * Mathf.Cos(a), At(20) - 22 * Mathf.Sin(a));
				Put((int)p.X, (int)p.Y, Iron); Put((int)p.X, (int)p.Y + 1, IronLight);
			}
			// Glazing bars: three to the bay.
			for (int k = 1; k < 4; k++)
				Line(new Vector2(b + k * Bay / 4, At(-4)), new Vector2(b + k * Bay / 4, At(108)), Iron);
		}
		// Transoms.
		for (int y = At(26); y < At(108); y += 18)
			Line(new Vector2(0, y), new Vector2(Period - 1, y), Iron);
		// The rear garden: trees rising off the terrace — trunk, then a crown
		// of overlapping fronds in the same greens as the near bed.
		Random rng = new(19);
		// The trees are spaced 60 to 89 px apart by the seeded rng. Because the rng is seeded,
		// every bake lays out the same garden.
		for (int tree = 20; tree < Period; tree += 60 + rng.Next(30))
		{
			int height = (40 + rng.Next(30)), foot = At(108) - 2;
			for (int y = foot - height; y < foot; y++)
			{
				Put(tree, y, Trunk);
				Put(tree + 1, y, y / 3 % 2 == 0 ? TrunkLit : Trunk);
				Put(tree + 2, y, Trunk);
			}
			Vector2 crown = new Vector2(tree + 1, foot - height);
			// A widening cloud of fronds: each one fans out from the crown and
			// droops off toward its tip.
			for (int k = 0; k < 7; k++)
			{
				float angle = -Mathf.Pi + k * Mathf.Pi / 6 + (float)(rng.NextDouble() * 0.3);
				Vector2 prev = crown;
				for (int s = 1; s <= 14; s++)
				{
					float t = s / 14f;
					Vector2 p = crown + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.6f) * (26 * t)
						+ new Vector2(0, 14 * t * t);
					Line(prev, p, FrondMid);
					Line(p, p + new Vector2(0, 3 + 2 * Mathf.Sin(Mathf.Pi * t)), Frond);
					Put((int)p.X, (int)p.Y - 1, FrondLit);
					prev = p;
				}
			}
		}
		// Grass: tufts clumped along the soil line, not evenly spaced.
		for (int x = 0; x < Period;)
		{
			int height = 8 + rng.Next(14);
			int baseY = At(108);
			float lean = (float)(rng.NextDouble() * 10 - 5);
			for (int k = 0; k < height; k++)
			{
				float t = (float)k / height;
				int x2 = x + (int)(lean * t * t);
				int y2 = baseY - k;
				Put(x2, y2, FrondMid);
				if (k % 2 == 0)
				{
					Put(x2 - 1 - (int)(3 * Mathf.Sin(Mathf.Pi * t)), y2 + 1, Frond);
					Put(x2 + 1 + (int)(3 * Mathf.Sin(Mathf.Pi * t)), y2 + 1, Frond);
				}
			}
			Put(x + (int)lean, baseY - height, FrondLit);
			x += 5 + rng.Next(6);
		}
		// Chequered tile floor, less dimmed toward the front.
		for (int y = At(108); y < house.Height; y++)
		{
			// depth runs from 0 at the walk line to 1 at the bottom. The chequer blocks grow from
			// 4 to 12 pixels, and the night tint drops from 0.66 to 0.50.
			float depth = (float)(y - At(108)) / (house.Height - At(108));
			int block = 4 + (int)(depth * 8);
			for (int x = 0; x < Period; x++)
			{
				int i = Mathf.PosMod(x + y, block * 2), j = Mathf.PosMod(x - y, block * 2);
				Color c = (i < block) != (j < block) ? TileA : TileB;
				if (i == 0 || j == 0) c = TileC;
				Put(x, y, SignatureArt.Mix(c, Night[1], 0.66f - 0.16f * depth));
			}
		}
		_house2 = house.Texture();
		// The foreground ledge has its own period, so it has its own bake.
		front = new SignatureArt.Bake(FrontPeriod * Copies(FrontPeriod, w), h - At(Front));
		for (int x = 0; x < FrontPeriod; x++)
			for (int y = 10; y < front.Height; y++)
				PutFront(x, y, y == 10 ? BrickLit
					: (y - 10) % 4 == 0 || (x + (y - 10) / 4 * 4) % 9 == 0 ? BrickDark : Brick);
		for (int tree = 4; tree < FrontPeriod; tree += 9 + rng.Next(10))
		{
			int height = 10 + rng.Next(10);
			for (int k = 0; k < height; k++)
			{
				float t = (float)k / height;
				int x = tree + (int)(4 * t * t), y = 11 - k;
				PutFront(x, y, FrondMid);
				if (k % 2 == 0)
				{
					PutFront(tree - 2 - (int)(3 * Mathf.Sin(Mathf.Pi * t)), y + 1, Frond);
					PutFront(tree + 2 + (int)(3 * Mathf.Sin(Mathf.Pi * t)), y + 1, Frond);
				}
			}
		}
		// One planter on the ledge: terracotta with a lit side.
		int ox = 45;
		for (int y = 2; y < 12; y++)
			for (int x = ox - 6 + (y - 2) / 3; x <= ox + 6 - (y - 2) / 3; x++)
				PutFront(x, y, x < ox - 3 ? PotLit : Pot);
		_front2 = front.Texture();
	}

	/// <summary>
	/// Enough whole periods to cover the view width plus one extra period of slack. For example,
	/// period 256 and width 300 gives (556/256)+1 = 3 copies, 768 pixels. The texture region is
	/// sampled from an offset in [0, period), so it needs at least period + w pixels.
	/// </summary>
	private static int Copies(int period, int w) => (period + w) / period + 1;

	public override Vector2I CloseView(float t)
		=> t >= Pours && t < Pours + 0.08f ? new Vector2I(1 + CutawayScene.Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1), 1)
			: new Vector2I(1, 1);

	public override void PaintClose(CanvasItem c, float t)
	{
		int w = _v1.X + 2, h = _v1.Y + 2;
		int bedRow = this.CloseRows().sky;
		PixelPen d = CutawayScene.Pen(c);
		c.DrawTexture(_back1, Vector2.Zero);
		MoonSheet.Draw(c, Moon, new Vector2(Mathf.Floor(w * 0.76f), Mathf.Floor(h * 0.30f)),
			48, false, 0, 96);
		for (int i = 0; i < 3; i++)
		{
			float x0 = w * (0.66f - 0.20f * i), at = this.Close(10 + 4 * i);
			d.Polygon([new Vector2(x0, 0), new Vector2(x0 + at, 0),
				new Vector2(x0 + at - w * 0.40f, bedRow), new Vector2(x0 - w * 0.40f, bedRow)],
				Beam with { A = 0.08f });
		}
		// A faint glaze over the glasshouse.
		d.Box(new Rect2(0, 0, w, bedRow), Glass with { A = 0.06f });
		// She stands by the door: Oddish rises out of the soil, Vileplume sways.
		int step = SignatureArt.Step(t, 10f);
		Rect2 box = Sprite.Bounds(step);
		float doorX = w * 0.40f;
		// The x position mirrors the sprite's box centre through Sprite.Size.X - 1, which matches
		// a sprite drawn flipped horizontally. mouth, cup and the stage anchors use the same
		// mirroring.
		Vector2 at2 = new Vector2(Mathf.Floor(doorX - (Sprite.Size.X - 1 - box.GetCenter().X)),
			bedRow + this.Close(2) - box.End.Y);
		int clip = int.MaxValue;
		if (_look.Way == Way.Rise)
		{
			// She rises out of the bed over 0.35 s from CloseFrom. The clip row is reset each
			// frame to the bed line in sprite space, so the part still below the soil is not
			// drawn.
			float k = SignatureArt.EaseBoth(Mathf.Clamp((t - CloseFrom) / 0.35f, 0, 1));
			at2.Y += Mathf.Round((1 - k) * box.Size.Y);
			clip = bedRow + this.Close(2) - (int)at2.Y;
		}
		if (_look.Way == Way.Droop) at2.Y += Mathf.Round(this.Close(2) * Mathf.Sin(t * 5));
		// A one-pixel left-right shake alternates with the 30-per-second step from Shake until
		// just after Pours.
		if (t >= Shake && t < Pours + 0.1f) at2.X += SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1;
		Sprite.Draw(c, step, at2, Colors.White, false, 0, clip, true);
		if (_look.Way == Way.Rise && t < Pours)
		{
			// Soil falling back as she pulls up out of it.
			for (int i = 0; i < 10; i++)
			{
				// Each soil fleck loops on a 1/3 s cycle, phase-shifted by i, along a
				// rise-then-fall parabola.
				float k = Mathf.PosMod(t * 3f + i * 0.10f, 1f);
				Vector2 p = new Vector2(doorX + (i - 4.5f) * this.Close(4) + k * (i - 4.5f) * 2,
					bedRow - k * this.Close(12) + k * k * this.Close(14));
				d.Box(new Rect2(p.Floor(), new Vector2(1, 1)),
					i % 2 == 0 ? SoilLit : Soil);
			}
		}
		// --- what she does near the end --------------------------------------
		Vector2 mouth = at2 + new Vector2(Sprite.Size.X - 1
			- (box.Position.X + box.Size.X * _look.Mouth.X),
			box.Position.Y + box.Size.Y * _look.Mouth.Y);
		Vector2 cup = at2 + new Vector2(Sprite.Size.X - 1 - box.GetCenter().X,
			box.Position.Y + box.Size.Y * 0.2f); // under the chin/collar
		if (_look.Way == Way.Drip)
		{
			float k = Mathf.PosMod(t, 0.5f) / 0.5f;
			Vector2 drop = mouth + new Vector2(0, k < 0.6f ? k * this.Close(3)
				: this.Close(2) + (k - 0.6f) * (k - 0.6f) * this.Close(60));
			d.Box(new Rect2(drop.Floor(), new Vector2(1, k < 0.6f ? 1 + (int)(k * 3) : 2)), Nectar);
			for (int e = 0; e < 3; e++) // three veils off her cupped fronds
			{
				float j = Mathf.PosMod(t * 0.9f + e * 0.33f, 1f);
				Vector2[] stink = new Vector2[5];
				Vector2 v = cup + new Vector2((e - 1) * this.Close(10), -j * this.Close(24));
				for (int n = 0; n < 5; n++)
					stink[n] = (v + new Vector2(2 * Mathf.Sin(n * 1.4f + t * 8 + e), -n * this.Close(2))).Floor();
				if (j < 0.9f) d.Path(stink, Stink with { A = 0.8f * (1 - j) });
			}
		}
		// A pair of eyes watching from the dark, squinting once the spore lands.
		if (t >= Eyes)
		{
			Vector2 row = new Vector2(Mathf.Floor(w * 0.84f),
				Mathf.Floor(bedRow - this.Close(26)));
			bool blink = SignatureArt.Step(t, 6f) % 9 == 0;
			for (int e = 0; e < 2; e++)
			{
				Vector2 bulb = row + new Vector2(e * this.Close(7), 0);
				if (t < Wheeze)
				{
					if (!blink)
					{
						d.Box(new Rect2(bulb, new Vector2(this.Close(3), this.Close(2))), EyeGlow);
						d.Dot(bulb + new Vector2(this.Close(1), 0), Colors.White, 1);
					}
				}
				else
				{
					int slant = e == 0 ? 1 : -1;
					d.Line(bulb + new Vector2(0, -1),
						bulb + new Vector2(this.Close(3) / 2f + slant, this.Close(1)), EyeGlow);
					d.Line(bulb + new Vector2(this.Close(3), -1),
						bulb + new Vector2(this.Close(3) / 2f + slant, this.Close(1)), EyeGlow);
				}
			}
			if (t >= Wheeze) // wheeze: puffs leave one after another
				for (int n = 0; n < 3; n++)
				{
					// The puffs are staggered by n·CloseFrom, and each one is shown for 0.25 s,
					// while k lies in [0, 1).
					float k = (t - Wheeze - n * CloseFrom) / 0.25f;
					if (k < 0 || k >= 1) continue;
					Vector2 p = row + new Vector2(this.Close(2) - k * this.Close(10) - n * this.Close(4),
						this.Close(8) - k * this.Close(4));
					d.Disc(p.Floor(), 1 + k * this.Close(3), Colors.White with { A = 0.8f * (1 - k) });
				}
		}
		if (t >= Pours)
		{
			float rise = t - Pours;
			// The pollen cloud rolls from her cupped fronds toward the eyes.
			Vector2 reach = new Vector2(w * 0.84f + this.Close(5), bedRow - this.Close(26)) - cup;
			Vector2 side = new Vector2(-reach.Y, reach.X).Normalized();
			for (int n = 0; n < 5; n++)
			{
				float age = rise - n * 0.06f;
				if (age < 0) continue;
				float k = SignatureArt.EaseOut(Mathf.Clamp(age / 0.55f, 0f, 1f))
					* (0.35f + 0.17f * n);
				Vector2 ball = cup + reach * k + side * ((n % 3 - 1) * this.Close(7))
					+ new Vector2(0, -age * this.Close(10));
				Cloud(c, ball, age, n, 1.1f, 0.62f, true);
			}
			for (int n = 0; n < 30; n++) // loose grains riding along with it
			{
				float k = Mathf.PosMod(rise * 0.9f + n / 30f, 1f);
				float spread = SpeedFx.Hash(n, 71) - 0.5f;
				// Early on, grains ahead of the cloud's growing front (k > 2.5·rise) are hidden.
				// This makes the cloud grow outward instead of appearing full. After the first
				// wrap, every grain shows.
				if (rise * 0.9f + n / 30f < 1f && k > rise * 2.5f) continue;
				Vector2 spot = cup + reach * (k * 1.25f) + side * (spread * this.Close(36))
					+ new Vector2(this.Close(3) * Mathf.Sin(n * 2.3f + t * 6), k * k * this.Close(10));
				Color grain = n % 5 == 0 ? Colors.White : n % 2 == 0 ? _pollen[2] : _pollen[1];
				d.Dot(spot.Floor(), grain with { A = 1 - k * 0.6f }, 1);
			}
			int step2 = SignatureArt.Step(rise, 14f);
			for (int n = 0; n < 3; n++)
				if ((step2 + n) % 3 != 0)
					d.Sparkle((cup + reach * (0.25f + 0.28f * n)
						+ side * (((step2 * 7 + n * 5) % 9 - 4) * this.Close(2))).Floor(),
						1 + (step2 + n) % 2, Colors.White, Colors.White, _pollen[2]);
		}
	}

	/// <summary>One smoke puff from the recoloured smog sheet, fading out over
	/// the second half of its life; billowing puffs end on one of the sheet's
	/// later frames.</summary>
	private void Cloud(CanvasItem c, Vector2 at, float age, int seed, float life,
		float alpha, bool billows)
	{
		// Puffs that are not yet born or are past their life draw nothing, so callers can pass any
		// age.
		if (age < 0 || age > life) return;
		// The frame advances every CloseFrom seconds, capped at 3. Once capped, billowing puffs
		// jump to one of frames 5 to 8 chosen by seed, and non-billowing ones use frame 1 or 2 at
		// most.
		int frame = Math.Min(3, (int)(age / CloseFrom)),
			last = frame < 3 || !billows ? (billows ? frame : Math.Min(frame, 1 + seed % 2))
				: 5 + seed % 4;
		// The puff holds full alpha for the first half of its life, then fades linearly to 0 at
		// `life`. With life 1.7, age 1.275 gives a fade of 0.5.
		float fade = age < life * 0.5f ? 1f : 1 - (age - life * 0.5f) / (life * 0.5f);
		_smog.Draw(c, last, at.Floor(), 48, false, 0, 96,
			new Color(1, 1, 1, alpha * fade));
	}

	// --- stage -----------------------------------------------------------

	/// <summary>Puts a pixel at x, wrapped into the period, and at every period
	/// after it across the bake.</summary>
	private static void Tile(SignatureArt.Bake b, int period, int x, int y, Color c)
	{
		// Starting at x wrapped into [0, period) and stepping by period writes the pixel into
		// every copy across the bake. A pixel drawn at x = -3 with period 90 lands at 87, 177, and
		// so on, so strokes that run past either edge wrap seamlessly.
		for (int k = Mathf.PosMod(x, period); k < b.Width; k += period) b.Put(k, y, c);
	}

	/// <summary>Her run in stage x: steady at Speed, then speeding off once
	/// the exit begins.</summary>
	private static float RunX(float t)
		=> (900f - Speed * (t - StageFrom))
			- 900f * Mathf.Pow(Math.Max(0f, t - ExitFrom), 2f);

	/// <summary>The stage's pan — easing to a stop once the exit begins.</summary>
	private static float Pan(float t)
	{
		// The walk time is clamped at ExitFrom so the steady part of the pan stops growing once
		// the exit begins. Only the eased tail below moves it after that.
		float walk = Math.Min(t, ExitFrom) - StageFrom;
		float fade = Mathf.Clamp(t - ExitFrom, 0f, 0.25f);
		// Before ExitFrom this tracks the run at Speed. After it, the term fade - fade²/0.5 eases
		// the velocity linearly to zero over 0.25 s. At fade = 0.25 the extra shift is
		// Speed·0.125, so the pan holds still from then on while RunX keeps accelerating her off
		// screen.
		return Mathf.Round(808f - Speed * walk - Speed * (fade - fade * fade / 0.5f));
	}

	/// <summary>The name card slides in from the left with a bounce, and off
	/// again on the exit.</summary>
	public override Vector2 CardShift(float t, Vector2 screen)
	{
		float k = t - CardFrom;
		return new Vector2(CutawayScene.Snap(-(screen.X + 50) * (1 - SignatureArt.EaseOut(k / 0.3f))
			- screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)),
			CutawayScene.Snap(-30 * (1 - SignatureArt.EaseOut(k / 0.45f)) * Mathf.Cos(k * 9)));
	}

	/// <summary>The two rivals behind her: their lead in x, their ground row,
	/// their shape (0 Pikachu, 1 Rattata) and when the spore reaches them.</summary>
	private static readonly (float Lead, int Ground, int Shape, float Hit)[] Rivals =
	[
		(46f, 120, 1, 1.5f),
		(96f, 116, 0, 1.92f),
	];

	public override void PaintStage(CanvasItem c, float t)
	{
		Vector2I o = _o2;
		PixelPen d = CutawayScene.Pen(c);
		int w = _width2, h = _height2;
		float pan = Pan(t);
		c.DrawTexture(_sky2, Vector2.Zero);
		MoonSheet.Draw(c, Moon,
			new Vector2(o.X + 240 + Mathf.Round(pan * 0.04f) - 36, o.Y + 26),
			48, false, 0, 96);
		int bed = o.Y + Walk;
		d.Box(new Rect2(0, bed, w, h - bed), Night[0]);
		c.DrawTextureRectRegion(_house2, new Rect2(0, 0, w, h),
			new Rect2(Mathf.PosMod(pan - o.X, Period), 0, w, h));
		Rect2 room = new(0, 0, w, bed);
		d.Box(room, Glass with { A = 0.06f });
		// Shafts of moonlight through the room, panning with the floor.
		for (int i = 0; i < 6; i++)
		{
			float at = Mathf.PosMod(i * 110 - pan, 110 * 6) - 160 + o.X;
			d.Polygon([new Vector2(at, 0), new Vector2(at + 26, 0),
				new Vector2(at - 34, h), new Vector2(at - 70, h)],
				Beam with { A = CloseFrom });
		}

		float x = RunX(t);
		int gallop = SignatureArt.Step(t, 16f);
		Rect2 box = Sprite.Bounds(gallop);
		// Stage-local → canvas: the room's own pan applies to her too.
		Vector2 Px(float lx, float ly)
			=> new Vector2(o.X + lx - pan, o.Y + ly).Floor();
		// Her trail: one puff every `TrailEvery`, about a third of them drawn
		// in front of her.
		void Trail(bool front)
		{
			// Puff n is born at -0.15 + n·TrailEvery. The loop runs only over puffs already born
			// by t, so the count grows with time and never depends on a stored list.
			for (int n = 0; -0.1500001f + n * TrailEvery < t; n++)
			{
				// The hash splits puffs deterministically, about 30% front and 70% back. Each puff
				// is drawn on exactly one of the two passes, and stays on the same side every
				// frame.
				if (!(SpeedFx.Hash(n, 9) < 0.30f == front)) continue;
				float age = t - (-0.1500001f + n * TrailEvery),
					across = SpeedFx.Hash(n, 5), drift = SpeedFx.Hash(n, 3);
				// Front puffs stay hidden for their first 0.3 s so they don't cover her sprite at
				// the spot where they are emitted.
				if (front && age < 0.3f) continue;
				// Each puff is anchored to where she was at its birth time, RunX(birth), not where
				// she is now. As a result the trail stays behind her in the room.
				Vector2 at = Px(RunX(-0.1500001f + n * TrailEvery) + 4 + age * 16 + across * 8,
					Feet - box.Size.Y * 0.75f + age * 11 + (drift - 0.5f) * (6 + age * 24));
				// This skips puffs more than 60 px off either edge. Cloud still bounds them by
				// age, so this only saves draw calls.
				if (at.X > -60 && at.X < w + 60)
					Cloud(c, at, age, n, 1.7f, front ? 0.40f : 0.55f, false);
			}
		}
		Vector2 at0 = Px(x - (Sprite.Size.X - 1 - box.GetCenter().X),
			Feet - box.End.Y);
		Vector2 mouth = new(Sprite.Size.X - 1 - box.GetCenter().X,
			box.Position.Y + box.Size.Y * 0.25f); // her cupped hands: the mouth/blossom
		Trail(front: false);
		// Pollen drifting off behind her run.
		for (int n = 0; n < 70; n++)
		{
			float k = Mathf.PosMod(t * 0.5f + n / 70f, 1f),
				y = SpeedFx.Hash(n, 81);
			Vector2 p = Px(x + 8 + k * 300 + 6 * Mathf.Sin(n * 3.1f + t * 2),
				60 + y * 50 + k * k * 30);
			Color grain = n % 6 == 0 ? Colors.White : n % 2 == 0 ? _pollen[2] : _pollen[1];
			d.Dot(p, grain with { A = 0.95f * (1 - k) }, 1);
		}
		for (int n = 0; n < 4; n++)
		{
			float k = Mathf.PosMod(t * 0.7f + n / 4f, 1f);
			int twinkle = SignatureArt.Step(t + n * 0.11f, 10f) % 3;
			if (twinkle != 0)
				d.Sparkle(Px(x + 20 + k * 200 + n * 13 % 40,
					66 + n * 17 % 34 + k * 10),
					twinkle, Colors.White, Colors.White, _pollen[2] with { A = 0.8f });
		}
		for (int i = Rivals.Length - 1; i >= 0; i--)
			this.Rival(d, c, t, i, Px(RivalAt(i, t).X, RivalAt(i, t).Y));
		// Golden after-images once she speeds off.
		if (SignatureArt.EaseIn((t - ExitFrom) / 0.3f) > 0f)
			for (int s = 3; s >= 1; s--)
				Sprite.Draw(c, gallop, at0 + new Vector2(s * 14, 0),
					_pollen[2] with { A = (4 - s) / 9f }, true, 0, int.MaxValue, true);
		Sprite.Draw(c, gallop, at0, Colors.White, false, 0, int.MaxValue, true);
		// Powder sparkling off her blossom.
		Vector2 hands = at0 + mouth;
		for (int n = 0; n < 4; n++)
		{
			int i = Mathf.PosMod(SignatureArt.Step(t, 16f) + n * 3, 8);
			_powder.Draw(c, i,
				(hands + new Vector2(10 + n * 10, -10 + n % 3 * 6)).Floor(), 44, false, 0, 96);
		}
		Trail(front: true);
		int fy = o.Y + Front;
		// The foreground ledge, on its own period and a faster pan than the room's.
		c.DrawTextureRectRegion(_front2, new Rect2(0, fy, w, h - fy),
			new Rect2(Mathf.PosMod(pan * 1.4f, FrontPeriod), 0, w, h - fy));
	}

	/// <summary>Rival `i`'s stage position: running with the field, then
	/// thrown back ever faster once the spore reaches him.</summary>
	private static Vector2 RivalAt(int i, float t)
	{
		(float lead, int ground, int shape, float hit) = Rivals[i];
		// The knock-back is zero until `hit` and then grows as since^1.4, so the push accelerates.
		// For example, one second after the hit k = 46·1·2.2 ≈ 101 stage pixels.
		float k = 46 * Mathf.Pow(Math.Max(0f, t - hit), 1.4f) * 2.2f;
		// Rivals share her Speed term, so with k = 0 they hold a fixed lead behind her plus a
		// small bob. Both shapes lift by 13 rows as things stand.
		return new Vector2(900 - Speed * (t - StageFrom) + lead + k
			+ 3 * Mathf.Sin(t * 7 + i), ground - (shape == 0 ? 13 : 13));
	}

	/// <summary>A rival's silhouette, its head pulled back by `reel`.</summary>
	private static void Silhouette(PixelPen pen, Vector2 mid, int shape, int step,
		float reel, Color color)
	{
		Vector2 head = new Vector2(reel * 10, 0);
		if (shape == 0) // Pikachu: body, neck, head with two ears, tail
		{
			pen.Oval(mid, new Vector2(12, 6), color);
			pen.Line(mid + new Vector2(-8, -3), mid + new Vector2(-14, -11) + head, color, width: 3);
			pen.Oval(mid + new Vector2(-16, -12) + head, new Vector2(5, 3), color);
			pen.Line(mid + new Vector2(-15, -14) + head, mid + new Vector2(-11, -21) + head, color);
			pen.Line(mid + new Vector2(-17, -14) + head, mid + new Vector2(-16, -21) + head, color);
			pen.Line(mid + new Vector2(11, -2), mid + new Vector2(17, -6), color, width: 2);
			// Four legs, alternating stride by step.
			foreach ((float x, int sign) in new[] { (8f, 0), (4f, 1), (-6f, 1), (-9f, 0) })
			{
				bool a = (sign + step) % 2 == 0;
				pen.Line(mid + new Vector2(x, 4), mid + new Vector2(x + (a ? -4 : 3), 13), color, width: 2);
			}
		}
		else // Rattata: round body, ears, two legs, tail
		{
			pen.Disc(mid, 9, color);
			pen.Polygon([mid + new Vector2(6, -6), mid + new Vector2(8, -16) + head,
				mid + new Vector2(2, -8)], color);
			pen.Polygon([mid + new Vector2(-2, -8), mid + new Vector2(-5, -17) + head,
				mid + new Vector2(-7, -5)], color); // ears
			pen.Line(mid + new Vector2(3, 7), mid + new Vector2(step == 0 ? 6 : 0, 13), color, width: 3);
			pen.Line(mid + new Vector2(-3, 7), mid + new Vector2(step == 0 ? -5 : -1, 13), color, width: 3);
			pen.Line(mid + new Vector2(-7, 0), mid + new Vector2(-12, step == 0 ? -2 : 3), color, width: 2); // tail
		}
	}

	/// <summary>Draws rival `i`: a rim and a body silhouette, then, once the
	/// spore has reached him, squinting eyes, spore puffs and a ring of
	/// pollen.</summary>
	private void Rival(PixelPen pen, CanvasItem c, float t, int i, Vector2 mid)
	{
		if (mid.X < -60 || mid.X > _width2 + 60) return;
		(_, _, int shape, float hit) = Rivals[i];
		float since = t - hit;
		int step = SignatureArt.Step(t + i * 0.13f, since > 0 ? 7 : 12) % 2;
		// The head jerks back just after the hit.
		float reel = since > 0 && since < 0.5f ? 0.25f * Mathf.Sin(since / 0.5f * Mathf.Pi) : 0f;
		Silhouette(pen, mid + new Vector2(0, -1), shape, step, reel, ShapeRim);
		Silhouette(pen, mid, shape, step, reel, since > 0 ? SignatureArt.Mix(Shape, _pollen[0], 0.35f) : Shape);
		Vector2 eye = mid + (shape == 0 ? new Vector2(-16, -13) : new Vector2(-5, -6));
		if (since <= 0) { pen.Dot(eye, EyeGlow); return; }
		pen.Line(eye + new Vector2(-1, -1), eye + new Vector2(1, 0), EyeGlow);
		pen.Line(eye + new Vector2(-1, 1), eye + new Vector2(1, 0), EyeGlow);
		// Stun Spore rising off his face.
		for (int n = 0; n < 3; n++)
		{
			float k = Mathf.PosMod(since * 2.4f + n / 3f, 1f);
			Vector2 p = eye + new Vector2(-4 - k * 12, 2 - k * 6);
			pen.Disc(p, 1 + k * 3, Colors.White with { A = 0.7f * (1 - k) });
		}
		// A ring of pollen circling his head.
		for (int n = 0; n < 8; n++)
		{
			Vector2 b = Vector2.FromAngle(t * 4 + n * Mathf.Tau / 8) * new Vector2(10, 5);
			pen.Dot((eye + new Vector2(4, -4) + b).Floor(), _pollen[2] with { A = 0.8f });
		}
	}

	/// <summary>
	/// A brief flash lasting 0.04 s marks the moment the pollen pours.
	/// </summary>
	public override float Flash(float t) => t >= Pours && t < Pours + 0.04f ? CutawayScene.Bright(0.25f) : 0;
}
