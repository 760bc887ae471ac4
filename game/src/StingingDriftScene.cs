using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

public sealed class StingingDriftScene : CutawayScene
{
	// The diver glides through night water trailing lit tentacles; two rivals close in
	// from behind, are stung in turn, and the diver darts up and away.

	/// <summary>The whole beat, from the dive to the drift away.</summary>
	private const float FullSeconds = 3.4f;
	/// <summary>When the light arrives.</summary>
	private const float Glow = 0.38f;
	/// <summary>When the tentacles start to reach.</summary>
	private const float Stretch = 0.5f;
	/// <summary>When the charge builds.</summary>
	private const float Charge = 0.66f;
	/// <summary>How far the tentacles fan out toward their tips.</summary>
	private const float TiltTo = 1.6f;
	/// <summary>The backdrop's margin above the set.</summary>
	private const int Rise = 56;
	/// <summary>The waterline below the set's top.</summary>
	private const int Surface = 22;
	/// <summary>The seabed's depth below the set's top.</summary>
	private const int Seabed = 168;
	/// <summary>The diver's height on the set.</summary>
	private const int Depth = 84;
	/// <summary>The diver's starting distance across the set.</summary>
	private const int Across = 184;
	private const float Drift = 26f;
	private const float Follow = 20f;
	private const float PanMost = 92f;
	private const int Bubble = 0;
	private const int CloudFrom = 7;
	private const int Clouds = 5;
	private const int Sparkle = 2;

	private sealed record Look(int Texel, Vector2[] Roots, float Length,
		Vector2I[] Tentacle, Vector2I[] Orb);

	// Per species: close-up texel, tentacle roots (body-local), length, and the sprite cells to sample.
	private static readonly Dictionary<string, Look> Looks = new()
	{
		["tentacool"] = new Look(8, [new(24, 44), new(36, 45)], 92f,
			[new(6, 54), new(8, 59), new(4, 54)], [new(20, 20), new(22, 20), new(19, 20)]),
		["tentacruel"] = new Look(6, [new(20, 50), new(26, 52), new(31, 51), new(36, 53),
			new(44, 52), new(48, 50), new(23, 53), new(40, 54)], 118,
			[new(10, 63), new(12, 63), new(14, 61)], [new(22, 27), new(28, 27), new(21, 27)]),
	};
	private Look _look;

	private static readonly float[] Stings = [1.72f, 2.3f];
	private static readonly MoveSheet PoisonSheet = new("PRAS-Poison");
	private static readonly MoveSheet JabSheet = new("PRAS-PoisonJab");

	// Tentacle colours, sampled from the sprite.
	private Color _tentLit, _tent, _tentDark;
	/// <summary>The orbs' colours, sampled from the sprite.</summary>
	private Color _orbLit, _orb, _orbDark;
	private BattleSprite? _orbs;

	// The scene's palette: night sky, deep water and seabed.
	private static readonly Color[] Night =
	[
		SignatureArt.Rgb(10, 12, 38), SignatureArt.Rgb(20, 24, 62),
		SignatureArt.Rgb(36, 40, 88), SignatureArt.Rgb(56, 58, 108),
	];
	private static readonly Color[] Water =
	[
		SignatureArt.Rgb(22, 70, 104), SignatureArt.Rgb(16, 52, 86),
		SignatureArt.Rgb(12, 36, 68), SignatureArt.Rgb(8, 22, 48),
		SignatureArt.Rgb(6, 14, 34),
	];
	private static readonly Color Star = SignatureArt.Rgb(230, 236, 255);
	private static readonly Color StarDim = SignatureArt.Rgb(130, 140, 190);
	private static readonly Color Moon = SignatureArt.Rgb(250, 248, 228);
	private static readonly Color MoonShade = SignatureArt.Rgb(220, 218, 200);
	private static readonly Color Headland = SignatureArt.Rgb(14, 16, 32);
	private static readonly Color Lamp = SignatureArt.Rgb(255, 210, 120);
	private static readonly Color Sheen = SignatureArt.Rgb(120, 170, 200);
	private static readonly Color SheenLit = SignatureArt.Rgb(220, 240, 250);
	private static readonly Color Sand = SignatureArt.Rgb(44, 54, 70);
	private static readonly Color SandLit = SignatureArt.Rgb(70, 82, 98);
	private static readonly Color Rock = SignatureArt.Rgb(26, 32, 46);
	private static readonly Color Weed = SignatureArt.Rgb(20, 58, 54);
	private static readonly Color WeedLit = SignatureArt.Rgb(36, 92, 80);
	private static readonly Color Plankton = SignatureArt.Rgb(44, 96, 120);
	/// <summary>The specks' glow near the tentacles.</summary>
	private static readonly Color Lit = SignatureArt.Rgb(120, 255, 226);
	private static readonly Color LitWhite = SignatureArt.Rgb(220, 255, 246);
	private static readonly Color Shaft = SignatureArt.Rgb(130, 190, 220);
	private static readonly Color Swimmer = SignatureArt.Rgb(26, 40, 64);
	private static readonly Color SwimmerRim = SignatureArt.Rgb(150, 190, 230);
	private static readonly Color Poison = SignatureArt.Rgb(168, 70, 200);

	protected override bool Load()
	{
		// A sprite cell that yields no colour falls back to the given one, so the palette is
		// always filled.
		Color Read(Vector2I p, Color fallback) => Sprite.ColorAt(0, p.X, p.Y) ?? fallback;
		// Packs a colour as 0xRRGGBB, matching the keys used to pick the orb pixels out of the
		// sprite.
		static uint Key(Color c) => (uint)((c.R8 << 16) | (c.G8 << 8) | c.B8);
		// Fails the load for a species without a Look or when either move sheet is missing; every
		// later draw relies on _look and both sheets.
		if (!Looks.TryGetValue(Species, out Look look) || PoisonSheet.Sheet is null
			|| JabSheet.Sheet is null) return false;
		_look = look;
		_tentLit = Read(look.Tentacle[0], Colors.White);
		_tent = Read(look.Tentacle[1], Colors.Gray);
		_tentDark = Read(look.Tentacle[2], Colors.DimGray);
		_orbLit = Read(look.Orb[0], Colors.Red);
		_orb = Read(look.Orb[1], Colors.Red);
		_orbDark = Read(look.Orb[2], Colors.DarkRed);
		// A sprite of only the three orb colours, used by Flare to glow over the body.
		_orbs = Sprite.Only([Key(_orbLit), Key(_orb), Key(_orbDark)]);

		// Fixed seeds keep the specks, stars and rocks the same on every run.
		var rng = new Random(41);
		// Each speck holds a position in 0..1 of the box it is drawn in and a speed in 0..1.
		_specks = new (Vector2 at, float speed)[260];
		for (int i = 0; i < _specks.Length; i++)
			_specks[i] = (new Vector2((float)rng.NextDouble(), (float)rng.NextDouble()),
				(float)rng.NextDouble());
		return true;
	}

	public override int CloseTexel => _look.Texel;
	public override Color NameEdge => SignatureArt.Rgb(72, Surface, 92);
	public override CutawayCue[] Cues =>
	[
		CutawayCue.Sound(0.02f, "DUN_Dive", 0.45f),
		CutawayCue.Sound(Glow, "DUN_Confuse_Ray", 0.45f),
		CutawayCue.Sound(0.50f, "DUN_Toxic", 0.5f), CutawayCue.Cry(0.70000005f, 0.8f),
		CutawayCue.Sound(1.0899999f, "DUN_Surf", 0.3f),
		CutawayCue.Sound(Stings[0], "DUN_Poison_Trap", 0.7f),
		CutawayCue.Sound(Stings[0] + 0.02f, "DUN_Hit_Neutral", 0.4f),
		CutawayCue.Sound(1.8f, "DUN_Stat_Up", 0.45f),
		CutawayCue.Sound(Stings[1], "DUN_Poison_Trap", 0.65f),
		CutawayCue.Sound(Stings[1] + 0.02f, "DUN_Hit_Neutral", 0.35f),
		CutawayCue.Sound(ExitFrom, "DUN_Aqua_Tail", 0.5f),
	];

	private Vector2I _v1, _o2;
	private int _w1, _h1, _width2, _height2;
	private ImageTexture? _back1, _back2;
	private (Vector2 at, float speed)[] _specks = [];

	public override void Bake(Vector2I cells)
	{
		_v1 = CloseCells(cells);
		_o2 = LayoutAt(cells);
		// Two spare cells each way so shakes and rounding never expose the canvas edge.
		_width2 = cells.X + 4;
		_height2 = cells.Y + 4;
		_w1 = _v1.X + 2;
		_h1 = _v1.Y + 2;

		// The close-up's backdrop: a lit surface band over deep water.
		var bake = new SignatureArt.Bake(_w1, _h1);
		int rim = System.Math.Max(3, _h1 / 14);
		bake.Gradient(0, rim, [SheenLit, Sheen]);
		bake.Gradient(rim, _h1, Water);
		_back1 = bake.Texture();

		// The set's backdrop: a starry sky, the moon and a lamp-lit headland, then
		// water down to a sandy, rocky seabed.
		int width = _width2 + (int)PanMost + 8, height = _height2 + Rise;
		// The sky ends at the waterline: Rise shifts set coordinates into the backdrop, which is
		// drawn Rise above the set so the tilt can slide it down.
		int night = Rise + _o2.Y + Surface;
		// Bottom of the water band; the sand and rocks are drawn around this row, with the water
		// gradient running 4 rows past it so the wavy sand edge never shows a gap.
		int line = Rise + _o2.Y + Seabed;
		var back = new SignatureArt.Bake(width, height);
		back.Gradient(0, night, Night);
		var rng = new Random(43);
		for (int i = 0; i < width / 5; i++)
		{
			int x = rng.Next(width);
			// Raising a 0..1 draw to the power 1.4 packs stars toward the top of the sky; the
			// 12-row gap keeps them off the headland.
			int y = (int)(System.Math.Pow(rng.NextDouble(), 1.4) * (night - 12));
			back.Put(x, y, rng.Next(4) == 0 ? Star : StarDim);
		}
		int moonX = _o2.X + 250, moonY = night - 44, moonR = 9;
		back.Oval(moonX - moonR, moonY - moonR, moonX + moonR, moonY + moonR, MoonShade);
		back.Oval(moonX - moonR, moonY - moonR - 1, moonX + moonR - 2, moonY + moonR - 2, Moon);
		for (int x = 0; x < width; x++)
		{
			float phase = x / 83f;
			// Only peaks above the baseline count: Max clamps the sine sum at zero, so the
			// headland is at least 3 rows tall and at most about 17.
			int page = night - 3 - (int)System.Math.Max(0f, 10f * Mathf.Sin(phase * 1.1f + 0.4f)
				+ 4f * Mathf.Sin(phase * 3.7f));
			for (int y = page; y < night; y++) back.Put(x, y, Headland);
			// A lamp every 23 columns, only where the hill stands more than 4 rows tall, at one of
			// three heights taken from the column.
			if (x % 23 == 7 && page < night - 4) back.Put(x, night - 2 - (x / 23) % 3, Lamp);
		}
		back.Gradient(night, line + 4, Water);
		for (int x = 0; x < width; x++)
		{
			float phase = x / 47f;
			int surface = line - (int)(4f + 3f * Mathf.Sin(phase * 1.7f)
				+ 2f * Mathf.Sin(phase * 4.1f + 1f));
			for (int y = surface; y < height; y++)
				back.Put(x, y, y == surface ? SandLit
					: ((x * 7 + y * 3) % 11 == 0 ? SandLit : Sand));
		}
		// Rocks start at a random column under 40 and are then spaced 50 to 109 apart.
		for (int x = rng.Next(40); x < width;)
		{
			int w = 6 + rng.Next(10), h = 4 + rng.Next(6);
			back.Oval(x - w, line - h, x + w, line + h, Rock);
			back.Oval(x - w + 2, line - h, x + w - 4, line - h + 2, SandLit);
			x += 50 + rng.Next(60);
		}
		_back2 = back.Texture();
	}

	private static Vector2 Turn(Vector2 p, Vector2 pivot, float angle)
	{
		Vector2 d = p - pivot;
		float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
		return pivot + new Vector2(d.X * cos - d.Y * sin, d.X * sin + d.Y * cos);
	}

	/// <summary>
	/// The tentacles, rooted at <paramref name="roots"/> and waving out along <paramref name="back"/>,
	/// with orbs up each strand as far as the charge reaches. Returns points along them for
	/// lighting specks.
	/// </summary>
	private List<Vector2> Tentacles(PixelPen pen, Vector2[] roots, float t, float reach,
		float charge, float s, Vector2 back)
	{
		var near = new List<Vector2>();
		back = back.Normalized();
		Vector2 side = new(-back.Y, back.X);
		for (int i = 0; i < roots.Length; i++)
		{
			float len = _look.Length * reach * s * (0.82f + 0.18f * SpeedFx.Hash(i, 17))
				* (i % 2 == 0 ? 1f : 0.9f);
			// About one segment per 3 scaled pixels, never fewer than 4; the span holds segs + 1
			// points.
			int segs = System.Math.Max(4, (int)(len / (3f * s)));
			Span<Vector2> strand = stackalloc Vector2[segs + 1];
			// Spreads the strands symmetrically about the middle root; with 2 roots the offsets
			// are -1.5 and +1.5 times 3s.
			float splay = (i - ((roots.Length - 1) / 2f)) * 3f * s;
			for (int k = 0; k <= segs; k++)
			{
				float phase = k / (float)segs;
				// Integer precedence makes this 5 + ((4 * i) % 3), so the amplitude cycles 5, 6, 7
				// by strand.
				float wave = (5 + 4 * i % 3) * s
					* Mathf.Sin(phase * 5.5f - t * (4.5f + 0.4f * i) + i * 1.7f) * phase;
				strand[k] = (roots[i] + back * len * phase + side * (wave + splay * phase * TiltTo))
					.Floor();
			}
			pen.Path(strand, _tent, _tentDark);
			// A highlight on every other segment.
			for (int k = 1; k < segs; k += 2)
				pen.Dot(strand[k] + new Vector2(0f, -1f), _tentLit, 1);
			for (int k = 2; k <= segs; k += 3)
			{
				float phase = k / (float)segs;
				near.Add(strand[k]);
				// Orbs up the strand, as far as the charge reaches.
				if (charge <= 0f || phase > charge) continue;
				// One orb in three is dim at any moment, the pattern stepping at 14 per second.
				bool lit = (SignatureArt.Step(t, 14f) + k + i) % 3 != 0;
				pen.Box(new Rect2(strand[k] - new Vector2(s > 1.5f ? 1 : 0, 0),
					new Vector2(s > 1.5f ? 2 : 1, s > 1.5f ? 2 : 1)), lit ? _orbLit : _orb);
			}
		}
		return near;
	}

	/// <summary>The sea's dust, lit near the tentacles.</summary>
	private void Specks(PixelPen pen, Rect2 box, float t, List<Vector2> near,
		float reachGlow, float pan)
	{
		foreach ((Vector2 spot, float speed) in _specks)
		{
			// PosMod wraps each speck inside the box, so drift and pan scroll them endlessly
			// without leaving it.
			Vector2 at = new Vector2(box.Position.X + Mathf.PosMod(
					spot.X * box.Size.X - pan - t * 4f, box.Size.X),
				box.Position.Y + Mathf.PosMod(spot.Y * box.Size.Y - t * 2f * speed, box.Size.Y))
				.Floor();
			float best = float.MaxValue;
			foreach (Vector2 n in near) best = System.Math.Min(best, (n - at).LengthSquared());
			// Glow falls linearly from 1 at a tentacle point to 0 at reachGlow; specks out of
			// reach draw as plankton, one in nine skipped for a twinkle.
			float glow = best < reachGlow * reachGlow ? 1f - Mathf.Sqrt(best) / reachGlow : 0f;
			if (glow > 0.55f) pen.Dot(at, LitWhite);
			else if (glow > 0f) pen.Dot(at, Lit);
			else if ((SignatureArt.Step(t, 6f) + (int)(speed * 9f)) % 9 != 0) pen.Dot(at, Plankton);
		}
	}

	/// <summary>The body's light, at full size or closed up.</summary>
	private void Flare(CanvasItem c, int frame, Vector2 at, float angle, Vector2 pivot, float k)
	{
		// No light while k is zero or negative; above 1 it is clamped so alpha never passes 0.55.
		if (k <= 0f) return;
		k = System.Math.Min(1f, k);
		// Four offset copies in orb colour make a halo, then a faint white copy sits on top.
		foreach (Vector2 off in new[] { Vector2.Left, Vector2.Right, Vector2.Up, Vector2.Down })
			_orbs!.DrawTurned(c, frame, at + off,
				_orbLit with { A = 0.55f * k }, angle, pivot + off, horizontal: true);
		_orbs!.DrawTurned(c, frame, at, Colors.White with { A = 0.4f * k }, angle,
			pivot, horizontal: true);
	}

	/// <summary>A rival's silhouette: shape 0 a long body with a finned tail, otherwise a
	/// round body with limbs.</summary>
	private static void Swim(PixelPen pen, Vector2 mid, int shape, int kick, float reel, Color c)
	{
		// P shifts with the reel; Q stays put.
		Vector2 P(float x, float y) => (mid + new Vector2(x - reel * 4f, y + reel * 2f)).Floor();
		Vector2 Q(float x, float y) => (mid + new Vector2(x, y)).Floor();
		if (shape == 0)
		{
			pen.Oval(mid, new Vector2(15, 5), c);
			pen.Disc(P(14, -1), 5, c);
			pen.Polygon([P(18, 0), P(23, 1), P(18, 3)], c);
			pen.Polygon([Q(-13, 0), Q(-22, kick == 0 ? -6 : -3), Q(-20, 0),
				Q(-22, kick == 0 ? 3 : 6)], c);
			pen.Polygon([Q(2, 3), Q(-4, kick == 0 ? 10 : 7), Q(6, 4)], c);
			return;
		}
		pen.Disc(mid, 9, c);
		pen.Disc(P(8, -4), 4, c);
		pen.Line(Q(-6, 4), Q(-16, kick == 0 ? 2 : 9), c, 3);
		pen.Line(Q(-16, kick == 0 ? 2 : 9), Q(-21, kick == 0 ? -1 : 11), c, 2);
		pen.Line(Q(-4, 6), Q(-13, kick == 0 ? 10 : 5), c, 3);
		pen.Line(Q(6, 5), Q(12, kick == 0 ? 9 : 7), c, 2);
	}

	/// <summary>The close-up's small bob.</summary>
	public override Vector2I CloseView(float t) => new(1,
		1 + (Mathf.Sin(t * 5f) > 0.3f ? 1 : Mathf.Sin(t * 5f) < -0.3f ? -1 : 0));

	/// <summary>The close-up: the body in deep water, its tentacles reaching out with orbs
	/// charging along them, the specks lit around them and the body's own glow.</summary>
	/// <param name="c">The canvas to draw on.</param>
	/// <param name="t">A time in seconds.</param>
	public override void PaintClose(CanvasItem c, float t)
	{
		PixelPen pen = Pen(c);
		// The close-up scales detail to the species' texel: 1 for a texel of 8, about 1.33 for 6.
		float texel = 8f / _look.Texel;
		c.DrawTexture(_back1!, Vector2.Zero);
		// Must match the surface band baked into _back1 so ripples and shafts start on it.
		int rim = System.Math.Max(3, _h1 / 14);

		// Ripples at the surface, then light shafts down from it.
		for (int i = 0; i < 7; i++)
		{
			float x = _w1 * 0.7f + (i - 3) * 6 * texel + 3f * texel * Mathf.Sin(t * 3f + i * 1.3f);
			float rise = 2f + Mathf.Abs(Mathf.Sin(t * 4f + i)) * 3f * texel;
			pen.Box(new Rect2(new Vector2(x, rim - 2).Floor(),
				new Vector2(Mathf.Round(rise), 2)), i % 2 == 0 ? Moon : SheenLit);
		}
		for (int i = 0; i < 4; i++)
		{
			float x = _w1 * (0.42f + 0.16f * i) + 4f * texel * Mathf.Sin(t * 1.4f + i);
			float w = (4 + 3 * (i % 2)) * texel;
			pen.Polygon([new Vector2(x, rim), new Vector2(x + w, rim),
				new Vector2(x - _h1 * 0.35f + w * 2, _h1), new Vector2(x - _h1 * 0.35f, _h1)],
				Shaft with { A = 0.1f });
		}

		// EaseOut over 0.3 s from Stretch; reach starts at Glow and grows by 0.62 as the tentacles
		// emerge.
		float emerge = SignatureArt.EaseOut((t - Stretch) / 0.3f);
		float throb = Mathf.Clamp((t - Charge) / 0.3f, 0f, 1f);
		int frame = SignatureArt.Step(t, 12f);
		Rect2 live = Sprite.Bounds(frame);
		// The body bobs and sways.
		Vector2 at = new(Mathf.Round(_w1 * 0.62f - live.GetCenter().X + 2f * texel * Mathf.Sin(t * 2f)),
			Mathf.Round(_h1 * 0.46f - live.GetCenter().Y + 3f * texel * Mathf.Sin(t * 3.4f)));
		Vector2 pivot = at + live.GetCenter();
		float angle = 0.42f + 0.06f * Mathf.Sin(t * 3.4f);
		// Roots are body-local, so they are moved with the body and turned by the same angle as
		// the sprite.
		Vector2[] roots = Array.ConvertAll(_look.Roots, p => Turn(at + p, pivot, angle));
		Vector2 back = new(-1f, 0.3f + 0.1f * Mathf.Sin(t * 2f));
		// The tentacles reach out as they emerge, the orbs filling in with the charge.
		var near = Tentacles(pen, roots, t, Glow + 0.62f * emerge, throb,
			System.Math.Max(1f, texel * 0.8f), back);
		Specks(pen, new Rect2(0, rim, _w1, _h1 - rim), t, near, (10f + 14f * emerge) * texel, 0f);
		Sprite.DrawTurned(c, frame, at, Colors.White, angle, pivot);
		// The body's own light, from the glow on.
		float k = t >= Glow ? 0.25f + 0.5f * SignatureArt.EaseOut((t - Glow) / 0.15f)
			* (0.7f + 0.3f * Mathf.Sin(t * 26f)) : 0f;
		Flare(c, frame, at, angle, pivot, k);

		// The close-up's jab-motes where the charge's tips are.
		if (throb > 0.6f)
		{
			foreach (Vector2 root in roots)
			{
				// Uses the same length and reach as Tentacles but without the per-strand
				// variation, so it marks roughly where the tips lie.
				Vector2 tip = (root + back.Normalized() * _look.Length * texel * 0.8f
					* (Glow + 0.62f * emerge)).Floor();
				if ((SignatureArt.Step(t, 12f) + (int)root.X) % 3 != 0) continue;
				JabSheet.Draw(c, 2 + SignatureArt.Step(t, 12f) % 3, tip);
			}
		}
	}

	/// <summary>The way the set settles into place.</summary>
	private static float Tilt(float t) => Rise * (1f - SignatureArt.EaseBoth((t - StageFrom) / 0.5500001f));

	/// <summary>The camera's pan: following the diver, speeding up as it leaves.</summary>
	private static float Pan(float t) => Follow * (t - StageFrom)
		+ (t > ExitFrom ? 40f * SignatureArt.EaseIn((t - ExitFrom) / 0.45f) : 0f);

	/// <summary>The diver's position on the set and its lean.</summary>
	private (Vector2 at, float lean) Course(float t)
	{
		float life = t - StageFrom;
		float sway = Mathf.Sin(t * 5.5f);
		var at = new Vector2(Across + Drift * life + 3f * sway, Depth + 4f * Mathf.Sin(t * 2.6f));
		float lean = 0.45f + 0.06f * sway;
		if (t > ExitFrom) // Up and away at the exit, leaning further.
		{
			float go = (t - ExitFrom) / 0.45f;
			at += new Vector2(220f * SignatureArt.EaseIn(go), -60f * SignatureArt.EaseIn(go));
			lean += 0.3f * SignatureArt.EaseOut(go);
		}
		return (at, lean);
	}

	/// <summary>A rival's place: closing in until its sting, then knocked back.</summary>
	private (Vector2 at, int shape, float reel, float kick) Rival(int i, float t)
	{
		float boot = Stings[i];
		float speed = 70 + 10 * i;
		float depth = Depth + (i == 0 ? 10 : -18);
		// The diver's own x at the sting, less most of a tentacle's length: the rival arrives at
		// the trailing tips just as it is stung.
		float strike = Across + Drift * (boot - StageFrom) - _look.Length * (0.62f + 0.12f * i) - 8f;
		// Before the sting the rival swims in at speed, reaching strike exactly at boot.
		float entry = strike - speed * (boot - t);
		float life = t - boot;
		// The shape index is the rival index: rival 0 is the long finned body, rival 1 the round
		// one.
		if (life < 0f) return (new Vector2(entry, depth + 3f * Mathf.Sin(t * 7f + i)), i, 0, 0);
		// The reel rises and falls once over the 0.35 s after the sting.
		float reel = Mathf.Sin(Mathf.Clamp(life / 0.35f, 0f, 1f) * Mathf.Pi);
		var at = new Vector2(strike, depth) + new Vector2(
			-30f * SignatureArt.EaseOut(life / 0.5f) - 10f * life,
			14f * life * life + 8f * SignatureArt.EaseOut(life / 0.4f));
		return (at, i, reel, Mathf.Clamp(life / 0.2f, 0f, 1f));
	}

	/// <summary>The set's small shake at each sting.</summary>
	public override Vector2I StageView(float t)
	{
		// A 0.1 s horizontal shake after each sting, flipping direction 30 times per second.
		foreach (float local in Stings)
			if (t >= local && t < local + 0.1f)
				return new Vector2I(Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1), 0);
		return Vector2I.Zero;
	}

	/// <summary>The cards rise into place as the stage comes in and drop away at the exit.</summary>
	public override Vector2 CardShift(float t, Vector2 screen)
	{
		// Cards start 0.4 of the screen height plus 60 below and rise in over 0.4 s from CardFrom,
		// then drop a full screen height over 0.25 s from ExitFrom.
		float panned = (screen.Y * 0.4f + 60f) * (1f - SignatureArt.EaseOut((t - CardFrom) / 0.4f))
			+ screen.Y * SignatureArt.EaseIn((t - ExitFrom) / 0.25f);
		return new Vector2(0, CutawayScene.Snap(panned));
	}

	/// <summary>A flash at each sting, and a faint one as the glow arrives.</summary>
	public override float Flash(float t)
	{
		foreach (float local in Stings)
			if (t >= local && t < local + 0.04f) return Bright(0.22f);
		// The faint flash lasts from Glow at 0.38 s until 0.41 s.
		if (t >= Glow && t < 0.41f) return Bright(0.1f);
		return 0f;
	}

	/// <summary>
	/// The set: the night sea and seabed, panning with the diver as it drifts along,
	/// its tentacles trailing; the two rivals close in from behind, are stung in turn
	/// and fall back, and the diver darts up and away.
	/// </summary>
	/// <param name="c">The canvas to draw on.</param>
	/// <param name="t">A time in seconds.</param>
	public override void PaintStage(CanvasItem c, float t)
	{
		PixelPen pen = Pen(c);
		float pan = Pan(t), tilt = Mathf.Round(Tilt(t));
		var origin = new Vector2(_o2.X - Mathf.Round(pan), _o2.Y + tilt);
		// The backdrop is drawn Rise above the set, matching the offset used when baking it.
		c.DrawTexture(_back2!, new Vector2(-Mathf.Round(pan), tilt - Rise));
		float seafloor = origin.Y + Surface;

		// The waterline's sheen.
		for (int x = 0; x < _width2; x += 2)
		{
			float wave = Mathf.Sin(x * 0.21f + t * 5f) + Mathf.Sin(x * 9f - t * 3f);
			pen.Dot(new Vector2(x, seafloor + (wave > 0.6f ? 1 : 0)),
				wave > 1.2f ? SheenLit : Sheen);
		}

		// Light shafts down from the moon.
		for (int i = 0; i < 5; i++)
		{
			float x = _o2.X + 250 - pan * 0.3f + (i - 2) * 26 + 6 * Mathf.Sin(t * 1.3f + i);
			float w = 6 + 4 * (i % 2);
			pen.Polygon([new Vector2(x, seafloor + 1), new Vector2(x + w, seafloor + 1),
				new Vector2(x - 70 + w * 2, origin.Y + 168), new Vector2(x - 70, origin.Y + 168)],
				Shaft with { A = 0.08f });
			if (Mathf.Sin(t * 6f + i * 2) > 0) // Glints at the surface.
				pen.Box(new Rect2(new Vector2(x, seafloor - 1).Floor(), new Vector2(w, 1)), Moon);
		}
		// Enough weed stalks, 23 apart, to span the set plus the furthest pan.
		for (int i = 0; i < (_width2 + PanMost) / 23f + 2; i++) // Weed rising from the seabed.
		{
			float x = origin.X + i * 23 + SpeedFx.Hash(i, 3) * 7 * 3;
			var bottom = new Vector2(x, origin.Y + 168 - 3);
			float height = 10f + 10f * SpeedFx.Hash(i, 5);
			var sway = bottom + new Vector2(4f * Mathf.Sin(t * 1.8f + i), -height);
			pen.Line(bottom.Floor(), sway.Floor(), (i % 3 == 0 ? WeedLit : Weed));
			pen.Line((bottom + new Vector2(2, 0)).Floor(), (sway + new Vector2(3, 4)).Floor(), Weed);
		}

		(Vector2 at, float lean) = Course(t);
		Vector2 mid = at + origin;
		int frame = SignatureArt.Step(t, 12f);
		Rect2 live = Sprite.Bounds(frame);
		Vector2 anchor = (mid - live.GetCenter()).Floor();
		Vector2[] roots = Array.ConvertAll(_look.Roots, p => Turn(anchor + p, mid, lean));
		// The tentacles draw in to 60% of their reach over 0.2 s as the diver leaves.
		float closing = t > ExitFrom ? 1f - 0.4f * SignatureArt.EaseOut((t - ExitFrom) / 0.2f) : 1f;
		var near = Tentacles(pen, roots, t, 0.62f * closing, 1f, 1f,
			new Vector2(-1f, 0.42f));

		// A copy, so the rival points added below don't change the tentacle list.
		var points = new List<Vector2>(near);
		for (int i = 0; i < Stings.Length; i++)
		{
			(Vector2 place, int shape, float reel, float kick) = Rival(i, t);
			Vector2 spot = (origin + place).Floor();
			points.Add(spot); // The rivals light the specks around them too.
			points.Add(spot + new Vector2(-16, 4));
			// Rivals well off screen still light specks but are not drawn.
			if (spot.X < -40 || spot.X > _width2 + 40) continue;
			int beat = SignatureArt.Step(t, kick > 0 ? 5 : 10) % 2;
			bool aglow = t >= Stings[i] && t < Stings[i] + 0.06f; // White on the sting's first frames.
			Color body = aglow ? Colors.White : kick > 0
				? SignatureArt.Mix(Swimmer, Poison, 0.45f * kick * (SignatureArt.Step(t, 8f) % 2 == 0 ? 1f : 0.6f))
				: Swimmer; // The poison's flicker.
			// A glowing outline, then the rim and the body.
			foreach (Vector2 off in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, 1) })
				Swim(pen, spot + off, shape, beat, reel, aglow ? Colors.White : Lit with { A = 0.55f });
			Swim(pen, spot + new Vector2(0, -1), shape, beat, reel,
				aglow ? Colors.White : SwimmerRim);
			Swim(pen, spot, shape, beat, reel, body);
			if (t >= Stings[i]) // The sting: a jab at the mouth and poison gas rising.
			{
				float life = t - Stings[i];
				Vector2 mouth = spot + new Vector2(16 + reel * 4f, -2);
				if (life < 0.16f)
					JabSheet.Draw(c, 2 + SignatureArt.Step(life, 18f) % 3, mouth);
				if (life < 0.42f)
					PoisonSheet.Draw(c, 7 + System.Math.Min(4, SignatureArt.Step(life, 12f)), mouth + new Vector2(-6, 2),
						tint: Colors.White with { A = 0.85f });
				for (int g = 0; g < 3; g++) // Gas leaving the top.
				{
					float li = Mathf.PosMod(life * 1.4f + g * 0.33f, 1f);
					// Gas starts 0.2 s after the sting; each puff loops upward, fading as it
					// rises.
					if (life < 0.2f) continue;
					PoisonSheet.Draw(c, g % 2, (spot + new Vector2(-6 + g * 6 + 2 * Mathf.Sin(li * 9f + g),
						-6 - li * Drift)).Floor(), tint: Colors.White with { A = 1f - li });
				}
			}
		}

		// The specks, the diver and its glow.
		Specks(pen, new Rect2(0, seafloor + 2, _width2, _height2 - seafloor), t, points, 14f, pan);
		Sprite.DrawTurned(c, frame, anchor, Colors.White, lean, mid);
		float flame = 0.3f;
		foreach (float local in Stings)
			if (t >= local - 0.08f) flame = System.Math.Max(flame, 1f - (t - local) / 0.4f);
		Flare(c, frame, anchor, lean, mid, flame * (0.8f + 0.2f * Mathf.Sin(t * 30f)));

		// Rings trailing the diver as it leaves.
		if (t > ExitFrom)
			for (int i = 1; i <= 3; i++)
			{
				// Rings sit on the diver's path 0.05, 0.1 and 0.15 s back, growing and fading the
				// older they are.
				Vector2 dot = (Course(t - 0.05f * i).at + origin).Floor();
				pen.Ring(dot, 4 + i * 3, Lit with { A = 0.7f - 0.2f * i });
			}
	}
}
