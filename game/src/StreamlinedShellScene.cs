using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game
{
    // A signature move along a stone wall. The Pokemon tucks into his
    // shell in the water, spins up and launches: Squirtle skips across,
    // Wartortle planes along, Blastoise rides his cannons' jet. The shell
    // is painted in his own colours, and the part that breaks off is the
    // cannon or the jets his artwork already draws.
    // Pixel-art rules: whole integer units, Bayer dither, no hue shifts.
    public sealed class StreamlinedShellScene : CutawayScene
	{
        // The way each one does it.
        private enum Way
        {
            Skip,
            Plane,
            Jet
        }
		// On the close: he tucks in, spins up, then launches.
		private const float Tuck = 0.36f;

		private const float Spin = 0.47f;

		private const float Launch = 0.72f;

		// His top speed along the wall, in stage pixels per second.
		private const float Cruise = 330f;

		// The battle stage's own rows - the horizon, the far channel, his
		// ride and the arch row - the width of one arch, and the splash
		// size on the close.
		private const int Horizon = 38;

		private const int FarTop = 56;

		private const int FarFoot = 76;

		private const int Ride = 102;

		private const int NearTop = 116;

		private const int ArchTop = 140;

		private const int ArchTile = 72;

		private const int CloseTile = 96;

		// Per-Pokemon: the texel size and his place on the close, where in
		// his art to take the back's colours, the belly's and the rim's,
		// the shell's size on the stage, the way he goes, and which part of
		// his art breaks off and where it sits.
		private sealed record Look(int Texel, float CloseX, Vector2I[] Back, Vector2I[] Belly, Vector2I Rim, Vector2I Size,
			Way Way, Rect2I Part, Vector2 PartAt);
		private static readonly Dictionary<string, Look> Looks = new Dictionary<string, Look>
		{
			["squirtle"] = new Look(12, 64f, new[] { new Vector2I(26, 25), new Vector2I(24, 27) },
				new[] { new Vector2I(9, 24), new Vector2I(19, 28), new Vector2I(13, 27) }, new Vector2I(22, 28), new Vector2I(28, 15),
				Way.Skip, default, Vector2.Zero),
			["wartortle"] = new Look(9, 62f, new[] { new Vector2I(33, 35), new Vector2I(36, 36) },
				new[] { new Vector2I(29, 35), new Vector2I(24, 34) }, new Vector2I(34, 38), new Vector2I(34, 17),
				Way.Plane, new Rect2I(41, 14, 17, 34), new Vector2(37f, 35f)),
			["blastoise"] = new Look(8, 62f, new[] { new Vector2I(56, 29), new Vector2I(42, 11) },
				new[] { new Vector2I(26, 25), new Vector2I(18, 25), new Vector2I(29, 21) }, new Vector2I(41, 15), new Vector2I(46, 24),
				Way.Jet, new Rect2I(50, 15, 16, 13), new Vector2(36f, 31f)),
		};

		private static readonly Color[] Sky = { SignatureArt.Rgb(132, 186, 238), SignatureArt.Rgb(170, 208, 244), SignatureArt.Rgb(206, 228, 246), SignatureArt.Rgb(236, 240, 236), SignatureArt.Rgb(248, 240, 220) };

		private static readonly Color Hill = SignatureArt.Rgb(140, 176, 170);

		private static readonly Color HillFar = SignatureArt.Rgb(170, 196, 200);

		private static readonly Color Cloud = SignatureArt.Rgb(250, 250, 248);

		private static readonly Color CloudShade = SignatureArt.Rgb(222, 230, 240);

		private static readonly Color Stone = SignatureArt.Rgb(222, 200, 156);

		private static readonly Color StoneLight = SignatureArt.Rgb(240, 222, 182);

		private static readonly Color StoneDark = SignatureArt.Rgb(184, 156, 112);

		private static readonly Color Mortar = SignatureArt.Rgb(150, 124, 88);

		private static readonly Color StoneShade = SignatureArt.Rgb(160, 134, 98);

		private static readonly Color Moss = SignatureArt.Rgb(108, 146, 70);

		private static readonly Color MossDark = SignatureArt.Rgb(76, 112, 54);

		private static readonly Color Ivy = SignatureArt.Rgb(64, 118, 60);

		private static readonly Color Water = SignatureArt.Rgb(78, 176, 196);

		private static readonly Color WaterDeep = SignatureArt.Rgb(46, 132, 164);

		private static readonly Color WaterLight = SignatureArt.Rgb(146, 214, 226);

		private static readonly Color Foam = SignatureArt.Rgb(240, 250, 252);

		private static readonly Color Spray = SignatureArt.Rgb(206, 238, 246);

		private static readonly Color[] Field = { SignatureArt.Rgb(120, 184, 84), SignatureArt.Rgb(150, 198, 92), SignatureArt.Rgb(236, 214, 82),
			SignatureArt.Rgb(98, 162, 76), SignatureArt.Rgb(176, 146, 100), SignatureArt.Rgb(134, 190, 110) };

		private static readonly Color Hedge = SignatureArt.Rgb(60, 110, 62);

		private static readonly Color River = SignatureArt.Rgb(150, 206, 226);

		private static readonly Color Roof = SignatureArt.Rgb(196, 86, 62);

		private static readonly Color Wall = SignatureArt.Rgb(238, 226, 204);

		private static readonly Color Blossom = SignatureArt.Rgb(250, 222, 232);

		private static readonly Color[] Flowers = { SignatureArt.Rgb(250, 230, 90), SignatureArt.Rgb(170, 120, 220), SignatureArt.Rgb(250, 250, 250) };

		private Look _look = null!;

		private Color[] _back = Array.Empty<Color>();

		private Color[] _belly = Array.Empty<Color>();

		private Color _rim, _line;

		// The part of his art that breaks off, for the two that have one.
		private BattleSprite? _part;

		private Rect2I _partBox;

		private MoveSheet _splash = null!;

		// The baked layers: the close shot's wall and stream, and the
		// stage's sky, valley, channel and arch row.
		private Vector2I _v1, _o2;

		private int _width2, _height2;

		private Vector2 _c0;

		private ImageTexture _close1 = null!, _sky2 = null!, _valley2 = null!, _arches2 = null!, _channel2 = null!;

		private static readonly int[] Bayer = {
			0, 8, 2, 10, 12, 4, 14, 6,
			3, 11, 1, 9, 15, 7, 13, 5
		};

		public StreamlinedShellScene() { }

		// The back and the belly colours taken from his own art, ordered
		// by how light they are.
		protected override bool Load()
		{
			if (!Looks.TryGetValue(Species, out Look? ic)) { return false; }

			_look = ic;
			// Art points are given as if the sprite faced the other way, so each x is mirrored
			// across the sprite's width before sampling; a transparent texel falls back to the
			// sprite's commonest colour.
			Color At(Vector2I p) => Sprite.ColorAt(0, Sprite.Size.X - 1 - p.X, p.Y) ?? Sprite.Commonest;
			var back = new List<Color>(Array.ConvertAll(ic.Back, At));
			var belly = new List<Color>(Array.ConvertAll(ic.Belly, At));
			back.Sort((a, b) => Luma(a).CompareTo(Luma(b)));
			belly.Sort((a, b) => Luma(a).CompareTo(Luma(b)));
			_rim = At(ic.Rim);
			// Darkest, lightest, and the lightest toward the rim so the
			// plates have levels rather than two bands.
			_back = new[] { back[0], back[back.Count - 1], SignatureArt.Mix(back[back.Count - 1], _rim, 0.45f) };
			// Sorted darkest first, so _belly[0] is the darkest belly tone, which the rim blend
			// and the belly plates both rely on.
			_belly = belly.ToArray();
			// The shell's own outline - the darkest pixel anywhere on him
			// - so the rim light and the drawn outline are one colour.
			_line = Colors.White;
			Rect2 box = Sprite.Bounds(0);
			for (int y = (int)box.Position.Y; y < box.End.Y; y++)
			{
				for (int x = (int)box.Position.X; x < box.End.X; x++)
				{
					if (Sprite.ColorAt(0, x, y) is Color c && Luma(c) < Luma(_line)) { _line = c; }
				}
			}
			// Only Wartortle and Blastoise have a part; Squirtle's default Rect2I has zero size
			// and leaves _part null.
			if (ic.Part.Size != Vector2I.Zero)
			{
				// Mirrored like the colour samples: the box's right edge becomes its left. For
				// Wartortle's 17-wide part at x 41, a sprite 80 wide gives x = 80 - 58 = 22.
				_partBox = new Rect2I(Sprite.Size.X - ic.Part.End.X, ic.Part.Position.Y, ic.Part.Size.X, ic.Part.Size.Y);
				Rect2I part = _partBox;
				// Copied to a local so the lambda captures a fixed rectangle rather than the
				// field.
				_part = Sprite.Where((_, p, _) => part.HasPoint(p));
			}

			_splash = new MoveSheet("PRAS-AquaJet").Recolored(c =>
			{
				// Stretches luma 0.3..0.9 onto 0..1 before banding into four water tones, so the
				// sheet's own hues never reach the screen.
				float l = Mathf.Clamp((Luma(c) - 0.3f) / 0.6f, 0f, 1f);
				return l < 0.34f ? Water : l < 0.6f ? WaterLight : l < 0.85f ? Spray : Foam;
			});
			// Checked after Recolored is called, so Recolored has to cope with a sheet that failed
			// to load.
			if (_splash.Sheet == null) { return false; }

			// The truck table depends only on constants and the base class's times, so it is built
			// once here rather than in Bake.
			BuildTruck();
			return true;
		}

		private static float Luma(Color c) => 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;

		public override int CloseTexel => _look.Texel;

		public override Color NameEdge => SignatureArt.Rgb(14, 62, 104);

		public override CutawayCue[] Cues
		{
			get
			{
				var cues = new List<CutawayCue>
				{
					CutawayCue.Sound(0f, "DUN_Surf", 0.45f),
					CutawayCue.Sound(0.34f, "DUN_Harden", 0.8f),
					CutawayCue.Sound(0.38f, "DUN_Dive", 0.6f),
					CutawayCue.Sound(0.47f, "DUN_Gyro_Ball", 0.6f),
					// The shell creaking under the spin, then the break.
					CutawayCue.Cry(0.58f + 0.06f, 0.85f),
					CutawayCue.Sound(0.72f, _look.Way == Way.Jet ? "DUN_Waterfall" : "DUN_Aqua_Tail", 0.85f),
					// The splash after the launch.
					CutawayCue.Sound(0.72f + 0.37f, "DUN_Surf", 0.7f),
					// The power-up, and the take-off.
					CutawayCue.Sound(1.78f, "DUN_Stat_Up", 0.5f),
					CutawayCue.Sound(2.91f, "DUN_Speed_Up", 0.6f),
				};
				// Squirtle's skips, one every 0.3 seconds.
				if (_look.Way == Way.Skip)
				{
					// With ExitFrom at or before 1.35 no skip sounds are added.
					for (float at = 1.35f; at < ExitFrom; at += 0.3f)
					{
						cues.Add(CutawayCue.Sound(at, "DUN_Bounced", 0.3f));
					}
				}
				if (_look.Way == Way.Jet)
				{
					cues.Add(CutawayCue.Sound(1.15f, "DUN_Hyper_Beam", 0.35f));
				}
				// Cues are built out of time order, and the Jet one is added last, so they are
				// sorted by time before being handed out.
				cues.Sort((a, b) => a.At.CompareTo(b.At));
				return cues.ToArray();
			}
		}

		/// <summary>
		/// Half an ellipse above and below: negative y, the part above the waterline row, uses the
		/// top radius and the rest uses the bottom one. Testing the texel centre keeps the outline
		/// symmetric.
		/// </summary>
		private static bool Inside(int x, int y, float a, float top, float bottom)
		{
			float ax = (x + 0.5f) / a;
			float by = (y + 0.5f) / (y < 0 ? top : bottom);
			return ax * ax + by * by <= 1f;
		}

		/// <summary>
		/// Returns how far the point lies from the nearest plate edge, scaled by cos(phi) so plates
		/// thin toward the sides, and whether it falls on the middle 44% of a plate, where the
		/// centre line is drawn.
		/// </summary>
		private static (float, bool) Plate(float phi, float roll, float width, float across)
		{
			// The plate's own edges and the hairline between them, laid
			// along a real sphere rather than flat across it - so the
			// sides narrow and the seams round off toward them instead of
			// marching straight across to the rim.
			float u = (phi + roll) / width;
			// f is the fraction across the current plate, in [0,1).
			float f = u - Mathf.Floor(u);
			// At phi 0, a plate width of pi/9 and across 14, the middle of a plate gives 0.5 *
			// 0.349 * 14, about 2.4 texels to the nearest seam.
			return (Mathf.Min(f, 1f - f) * width * across * Mathf.Cos(phi), Mathf.Abs(f - 0.5f) < 0.22f);
		}

		// The shell: an ellipse shaded as a turning ball in his own back
		// and belly colours, with plates that follow the curve as it
		// rolls, a rim between the two and an outline round it.
		// glint < 0 turns it off.
		private void Shell(CanvasItem c, Vector2 at, float roll, float clip = float.MaxValue, float glint = -1f)
		{
			// Flooring keeps every texel on whole units, so the shell never shimmers between
			// pixels.
			at = at.Floor();
			// Two thirds of the height sits above the waterline row and a third below: a 15-high
			// shell gives bottom = round(9.9) = 10 and top = 5.
			float a = _look.Size.X / 2f, bottom = Mathf.Round(_look.Size.Y * 0.66f), top = _look.Size.Y - bottom;
			// The rim band is about an eighth of the shell's height, never under one row: 15 high
			// gives 2 rows, 24 high gives 3.
			int margin = Math.Max(1, Mathf.RoundToInt(_look.Size.Y / 8f));
			Color outline = SignatureArt.Mix(_back[0], _line, 0.45f);
			// Rows run from the top of the shell down, so a water clip can break out of the loop;
			// every row after the first clipped one is also under water.
			for (int y = -(int)bottom; y < top; y++)
			{
				if (at.Y + y >= clip) { break; }
				for (int x = -(int)a; x < a; x++)
				{
					// bottom and top are passed here in the opposite order to the loop's own
					// names, matching Inside's (top, bottom) parameters as they are used: negative
					// y is measured against bottom.
					if (!Inside(x, y, a, bottom, top)) { continue; }
					// Any texel with a neighbour outside the ellipse belongs to the outline.
					bool edge = !Inside(x - 1, y, a, bottom, top) || !Inside(x + 1, y, a, bottom, top)
						|| !Inside(x, y - 1, a, bottom, top) || !Inside(x, y + 1, a, bottom, top);

					Color color;
					float py = (y + 0.5f) / bottom;
					// The ring's half-width at this row, never quite zero, so the clamp below
					// cannot divide by zero at the poles.
					float rz = a * Mathf.Sqrt(Math.Max(0.02f, 1f - py * py));
					float px = Mathf.Clamp((x + 0.5f) / rz, -1f, 1f);
					// How far round he is, in radians, and so which plate
					// that longitude lies in. The plates follow the curve,
					// so they narrow towards his sides as he turns.
					float phi = Mathf.Asin(px);
					if (edge) { color = _line; }
					else if (y >= -margin && y < 0)
					{
						// Rim seams use the pi/9 plate width, darkened where the distance to a
						// seam is under 0.6.
						bool dark = Plate(phi, roll, Mathf.Pi / 9f, a).Item1 < 0.6f;
						// The rim, darkened at the plate seams and blended
						// into the belly on its lowest row.
						color = dark ? SignatureArt.Mix(_rim, _line, 0.35f) : y == -1 ? SignatureArt.Mix(_rim, _belly[0], 0.35f) : _rim;
					}
					else if (y >= 0)
					{
						float r = (y + 0.5f) / top;
						// The belly runs from its lightest tone at the rim down to its darkest at
						// the bottom edge; the clamp keeps r = 0 from indexing past the end.
						color = _belly[Math.Clamp((int)((1f - r) * _belly.Length), 0, _belly.Length - 1)];
						// And the belly's own plates under them.
						if (Plate(phi, roll + 0.30f, Mathf.Pi / 5f, a).Item1 < 0.6f) { color = _belly[0]; }
					}
					else
					{
						float w = -py;
						// A light from the upper left: ripple rises toward the left and the top,
						// and drops a step at the outer 18% of the width.
						float ripple = 0.5f - 0.32f * px - 0.4f * (py + 0.45f) - (Mathf.Abs(px) > 0.82f ? 0.25f : 0f);
						// Three rings of plates by height, widest at the crown; the middle ring is
						// offset by pi/6 so its seams do not line up with the ones above and
						// below.
						var (d, line) = w > 0.7f ? Plate(phi, roll, Mathf.Pi / 2.5f, rz)
							: w > 0.28f ? Plate(phi, roll + Mathf.Pi / 6f, Mathf.Pi / 3f, rz)
							: Plate(phi, roll, Mathf.Pi / 7f, rz);
						// The lines between the plate rings hold their place
						// against his turn.
						bool cheek = Mathf.Abs(w - 0.7f) * bottom < 0.55f || Mathf.Abs(w - 0.28f) * bottom < 0.55f;
						if (line && !cheek && w > 0.28f) { ripple += 0.22f; }
						color = cheek || d < 0.55f ? outline
							: ripple > 0.62f ? _back[2] : ripple > 0.25f ? _back[1] : SignatureArt.Mix(_back[1], _back[0], 0.6f);
						// A glint sweeping across the plates.
						if (glint >= 0f && !cheek && d >= 0.55f && Mathf.Abs(px - Mathf.Lerp(-1.2f, 1.2f, glint)) < 0.12f && w > 0.25f)
						{ color = SignatureArt.Mix(color, Colors.White, 0.65f); }
					}
					c.DrawRect(new Rect2(at.X + x, at.Y + y, 1f, 1f), color, true, antialiased: false);
				}
			}
		}

		// The broken-off part, wherever his clock has put him, clipped at
		// the water.
		private void Part(CanvasItem c, Vector2 at, float lift, float water)
		{
			if (_part == null) { return; }
			// The part is drawn from its place in his art relative to PartAt, lifted by lift, and
			// clipped at the water line only; the huge rect leaves the other edges open.
			_part.DrawClipped(c, 0, (at - _look.PartAt + new Vector2(0f, -lift)).Floor(), Colors.White,
				new Rect2(-4000f, -4000f, 8000f, water + 4000f), false);
		}

		// Where the jet pipes out - the cannon's mouth for the one that
		// has them, the back of the shell otherwise.
		private Vector2 Nozzle(Vector2 at) => _look.Way == Way.Jet && _part != null
			? (at - _look.PartAt + new Vector2(_partBox.Position.X + 1, _partBox.Position.Y + _partBox.Size.Y * 0.45f)).Floor()
			: (at + new Vector2(-_look.Size.X / 2f, -1f)).Floor();

		// A worked jet, from whatever it's coming out of - a real taper:
		// the core white and short, the outer layers wider and longer.
		private static void Jet(PixelPen pen, Vector2 root, float length, float width, float t)
		{
			// Jets under two texels are skipped entirely.
			if (length < 2f) { return; }
			var tones = new[] { WaterDeep, Water, WaterLight, Foam };
			// Four layers, deepest first, each 15% shorter and 24% narrower, so the lighter ones
			// paint over the core of the darker ones.
			for (int l = 0; l < tones.Length; l++)
			{
				float len = length * (1f - 0.15f * l), wid = Math.Max(1f, width * (1f - 0.24f * l));
				// 17 points down each side, the bottom edge written in reverse, closing the
				// outline as one polygon.
				var pts = new Vector2[34];
				for (int i = 0; i <= 16; i++)
				{
					float u = i / 16f;
					float half = wid / 2f * (0.6f + 0.6f * u) * (1f + 0.2f * Mathf.Sin(t * 50f + u * 9f + l));
					float y = root.Y + Mathf.Sin(t * 30f + u * 6f) * u * 1.2f;
					pts[i] = new Vector2(root.X - len * u, y - half);
					pts[33 - i] = new Vector2(root.X - len * u, y + half);
				}
				pen.Polygon(pts, tones[l]);
			}
		}

		/// <summary>
		/// Converts close-shot units into texels at this species' scale: a texel of 8 is 1:1, so
		/// Squirtle's 12 makes 96 units 64 texels.
		/// </summary>
		private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

		private Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));

		private int Near(float y) => (int)Close(0f, y).Y;

		public override void Bake(Vector2I cells)
		{
			_v1 = CloseCells(cells);
			// Centres a 160x90 unit frame inside the close view, with 4 extra cells of margin.
			_c0 = new Vector2(Mathf.Floor((_v1.X + 4 - Close(160f)) / 2f), Mathf.Floor((_v1.Y + 4 - Close(90f)) / 2f));
			_o2 = LayoutAt(cells);
			_width2 = cells.X + 4;
			_height2 = cells.Y + 4;
			BakeClose();
			BakeStage();
		}

		// 4x4 Bayer thresholds: a texel at its own tone k of the time.
		private static bool Dither(int x, int y, float k) => k * 16f > Bayer[(y & 3) * 4 + (x & 3)];

		private static void Ashlar(SignatureArt.Bake b, int x0, int x1, int y0, int y1, int course, int seed, float shade = 0f)
		{
			for (int y = y0; y < y1; y++)
			{
				int row = (y - y0) / course;
				// The last row of each course is mortar, and every other course is shifted half a
				// stone so the joints are staggered.
				bool mortar = (y - y0) % course == course - 1, offset = row % 2 != 0;
				int period = course * 2 + 4;
				for (int x = x0; x < x1; x++)
				{
					int joint = Mathf.PosMod(x + (offset ? course + 2 : 0), period);
					// One hash per stone, not per texel, so whole stones come out dark, light or
					// plain.
					float seen = SpeedFx.Hash((x + (offset ? course + 2 : 0)) / period * 7 + seed, row * 13 + seed);
					Color fill = seen < 0.2f ? StoneDark : seen > 0.8f ? StoneLight : Stone;
					if (mortar || joint == 0) { fill = Mortar; }
					else if ((y - y0) % course == 0) { fill = SignatureArt.Mix(fill, StoneLight, 0.5f); }
					if (shade > 0f) { fill = SignatureArt.Mix(fill, StoneShade, shade); }
					b.Put(x, y, fill);
				}
			}
		}

		private void BakeClose()
		{
			// Wider than the view by one 96-unit water period, so the stream rows can scroll by a
			// full period without running off the texture.
			int w = _v1.X + 4 + Close(96f), h = _v1.Y + 4;
			var b = new SignatureArt.Bake(w, h);
			b.Gradient(0, Near(32f), new[] { Sky[0], Sky[1], Sky[2], Sky[3] });
			// The far hills, grass with a dither line under them.
			for (int x = 0; x < w; x++)
			{
				float top = Close(6f) + Close(4f) * Mathf.Sin(x * 0.05f * _look.Texel / 8f + 1f) + Close(2f) * Mathf.Sin(x * 0.13f * _look.Texel / 8f);
				for (int y = (int)(Near(32f) - top); y < Near(32f); y++)
				{
					b.Put(x, y, Dither(x, y, 0.5f) ? HillFar : Hill);
				}
			}
			// The wall itself: its coping, then the courses under it.
			Ashlar(b, 0, w, Near(32f), Near(36f), Math.Max(2, Close(4f)), 3);
			for (int x = 0; x < w; x++)
			{
				b.Put(x, Near(32f), StoneLight);
			}
			Ashlar(b, 0, w, Near(36f), Near(56f), Math.Max(3, Close(7f)), 5, 0.25f);
			for (int x = 0; x < w; x++)
			// Moss creeping up from the water's edge.
			{
				// CloseFrom is a time from the base class, used here only as a frequency for the
				// moss line's second wave.
				int grow = (int)(Close(3f) * (0.5f + 0.5f * Mathf.Sin(x * 0.3f) * Mathf.Sin(x * CloseFrom + 2f)));
				for (int y = Near(56f) - grow; y < Near(56f); y++)
				{
					if (Dither(x, y, 0.6f)) { b.Put(x, y, y > Near(56f) - 2 ? MossDark : Moss); }
				}
			}
			// And a few flowers along the wall.
			var seen = new Random(9);
			for (int i = 0; i < w / 6; i++)
			{
				int x = seen.Next(w), y = seen.Next(Near(36f), Near(54f));
				Color f = Flowers[seen.Next(Flowers.Length)];
				b.Put(x, y, f);
				b.Put(x + 1, y, SignatureArt.Mix(f, Moss, 0.3f));
				b.Put(x, y + 1, Moss);
			}
			// The water texture's repeat: PaintClose wraps its scroll at this same width.
			int period = Close(96f);
			for (int y = Near(56f); y < h; y++)
			// The water runs toward the eye, down the screen - its
			// textured surface, which is scrolled behind him so it really
			// flows past.
			{
				float away = (float)(y - Near(56f)) / (h - Near(56f));
				for (int x = 0; x < w; x++)
				{
					Color tone = SignatureArt.Mix(WaterDeep, Water, Mathf.Round(Mathf.Clamp(away * 2.2f, 0f, 1f) * 4f) / 4f);
					int run = 2 + (int)(away * Close(10f));
					// Glints every third row, their length growing toward the eye.
					if (Mathf.PosMod(x + y * 29 + (int)(SpeedFx.Hash(y, 3) * 50f), (int)(period / 3f)) < run && y % 3 == 0) { tone = WaterLight; }
					// The first water row is the bank's shadow line.
					if (y == Near(56f)) { tone = SignatureArt.Mix(WaterDeep, StoneShade, 0.5f); }
					b.Put(x, y, tone);
				}
			}
			_close1 = b.Texture();
		}

		private void BakeStage()
		{
			// Converts a row in battle-stage units to a row in the arch texture, whose top sits at
			// NearTop.
			int Row(int m) => m - NearTop;
			Vector2I origin = _o2;
			// Every layer wider than the battle's band, so the truck can
			// keep sliding along them.
			int w = _width2 + 200;

			// The sky, drifting cloud over the gradient.
			var sky = new SignatureArt.Bake(w, origin.Y + Horizon + 4);
			sky.Gradient(0, sky.Height, Sky);
			var seen = new Random(12);
			for (int i = 0; i < 9; i++)
			{
				int x = seen.Next(0, w), y = origin.Y + seen.Next(6, 40), span = seen.Next(24, 60);
				for (int p = 0; p < 4; p++)
				{
					int cx = x + p * span / 4, r = span / 5 + seen.Next(2, 6), bump = 2 + seen.Next(0, 3);
					sky.Oval(cx - r, y - bump + 1, cx + r, y + bump + 1, CloudShade);
					sky.Oval(cx - r, y - bump, cx + r - 1, y + bump - 1, Cloud);
				}
			}
			_sky2 = sky.Texture();

			// The hills of the valley, grass tuft by tuft, a dither line of
			// far grass under them.
			int h = _width2 + 160, total = _height2 - (origin.Y + Horizon - 14);
			var valley = new SignatureArt.Bake(h, total);
			int base1 = 14;
			for (int x = 0; x < h; x++)
			{
				float far = 9f + 5f * Mathf.Sin(x * 0.031f + 0.4f) + 3f * Mathf.Sin(x * 0.083f), near = 5f + 3f * Mathf.Sin(x * 0.047f + 2f);
				for (int y = 0; y < base1; y++)
				{
					if (y >= base1 - far) { valley.Put(x, y, Dither(x, y, 0.4f) ? HillFar : SignatureArt.Mix(HillFar, Hill, 0.5f)); }
				}
				// The near hill curve itself.
				for (int y = (int)(base1 - near); y < base1 + 2; y++)
				{
					if (y >= 0) { valley.Put(x, y, Hill); }
				}
			}
			// The meadow across the valley: hedges between fields, and the
			// river winding through by them.
			seen = new Random(21);
			// y advances by a band's thickness plus one hedge row at the end of each pass, not in
			// the for header.
			for (int y = base1 + 2; y < total;)
			// A hedge line every few rows, fields between.
			{
				// Bands thicken further down the valley, and each starts up to 20 columns left of
				// the edge so the hedge joints don't line up.
				int thick = 2 + (y - base1) / 5 + seen.Next(0, 2), gap = -seen.Next(0, 20);
				while (gap < h)
				{
					int field = 14 + (y - base1) + seen.Next(0, 30);
					Color tone = Field[seen.Next(Field.Length)];
					for (int yy = y; yy < Math.Min(total, y + thick); yy++)
					{
						for (int xx = Math.Max(0, gap); xx < Math.Min(h, gap + field); xx++)
						{
							valley.Put(xx, yy, (xx + yy * 3) % 7 == 0 ? SignatureArt.Mix(tone, Hedge, 0.25f) : tone);
						}
					}
					for (int yy = y; yy < Math.Min(total, y + thick); yy++)
					{
						if (gap >= 0) { valley.Put(gap, yy, Hedge); }
					}
					gap += field;
				}
				if (y + thick < total)
				{
					for (int x = 0; x < h; x++) { valley.Put(x, y + thick, Hedge); }
				}
				y += thick + 1;
			}
			for (int y = base1 + 2; y < total; y++)
			// The river, a gentle sway as it falls, with foam flecks along
			// it - so the valley really scrolls.
			{
				// The river drifts right as it runs down the valley, about 1.4 columns per row.
				float mid = h * 0.55f + 40f * Mathf.Sin(y * 0.09f) + (y - base1) * 1.4f;
				int half = 1 + (y - base1) / 14;
				for (int x = (int)mid - half; x <= mid + half; x++) { valley.Put(x, y, (x + y) % 9 == 0 ? Foam : River); }
			}
			// A handful of little houses along the way, and trees.
			var places = new Random(31);
			for (int i = 0; i < 14; i++)
			{
				int x = (int)(h * 0.28f) + places.Next(0, 40), y = base1 + 6 + places.Next(0, 12), wide = 3 + places.Next(0, 3);
				valley.Oval(x - 1, y - 2, x + wide, y + 2, Wall);
				for (int p = 0; p <= wide; p++) { valley.Put(x + p, y - 2, Roof); valley.Put(x + p, y - 3, p > 0 && p < wide ? Roof : Wall); }
			}
			for (int i = 0; i < 6; i++) { valley.Put((int)(h * 0.28f) + 20, base1 + 2 + i, i < 2 ? Roof : Wall); }
			for (int i = 0; i < 40; i++)
			{
				// Trees grow bigger lower down, one texel of radius more every 20 rows.
				int x = places.Next(0, h), y = base1 + 4 + places.Next(0, total - base1 - 4), r = 1 + (y - base1) / 20;
				valley.Oval(x - r, y - r, x + r, y + r, i % 3 == 0 ? Blossom : SignatureArt.Rgb(84, 140, 70));
				valley.Put(x, y - r, i % 3 == 0 ? Colors.White : SignatureArt.Rgb(120, 170, 90));
			}
			_valley2 = valley.Texture();

			// The far channel: a strip of wall with moss along its foot,
			// then the water under it - scrolled against him so it really
			// runs past.
			int cw = _width2 + ArchTile;
			const int ChannelTall = 62;
			var channel = new SignatureArt.Bake(cw, ChannelTall);
			Ashlar(channel, 0, cw, 0, 4, 2, 7);
			for (int x = 0; x < cw; x++) { channel.Put(x, 0, StoneLight); }
			Ashlar(channel, 0, cw, 4, 20, 4, 8, 0.35f);
			for (int x = 0; x < cw; x++)
			// Moss at the foot of the wall, and flowers here and there.
			{
				if (SpeedFx.Hash(x, 4) < 0.5f) { channel.Put(x, 19, MossDark); }
				if (SpeedFx.Hash(x, 5) < 0.08f) { channel.Put(x, 6 + (int)(SpeedFx.Hash(x, 6) * 11f), Flowers[x % 3]); }
				if (SpeedFx.Hash(x, 8) < 0.6f) { channel.Put(x, 18, Moss); }
			}
			for (int y = 20; y < ChannelTall; y++)
			{
				float away = (float)(y - 20) / (ChannelTall - 20);
				for (int x = 0; x < cw; x++)
				{
					Color tone = SignatureArt.Mix(WaterDeep, Water, Mathf.Round(Mathf.Clamp(away * 1.8f, 0f, 1f) * 3f) / 3f);
					if (Mathf.PosMod(x + (int)(SpeedFx.Hash(y, 9) * 72f), 36) < 2f + away * 5f && y % 2 == 1) { tone = WaterLight; }
					channel.Put(x, y, tone);
				}
			}
			_channel2 = channel.Texture();

			// The stone in front of him; vines down the pillars; the arch
			// holes cut to transparency so what lies behind shows through.
			int arches = _width2 + ArchTile, aRows = _height2 - origin.Y - NearTop + 2;
			var stone = new SignatureArt.Bake(arches, Math.Max(1, aRows));
			Ashlar(stone, 0, arches, 0, 5, 2, 11);
			for (int x = 0; x < arches; x++) { stone.Put(x, 0, StoneLight); stone.Put(x, 1, StoneLight); stone.Put(x, 4, StoneShade); }
			// The lip above the arches.
			int Lip = Row(136), ArchBase = Row(146);
			Ashlar(stone, 0, arches, 5, Lip, 4, 13, 0.1f);
			for (int x = 0; x < arches; x++)
			{
				for (int y = Lip; y < Row(139); y++) { stone.Put(x, y, y == Lip ? StoneLight : StoneDark); }
			}
			Ashlar(stone, 0, arches, Row(139), aRows, 5, 17, 0.15f);
			var dark = new List<Vector2I>();
			// One arch per 72 columns, centred 36 in, with a 24-unit radius and a round top above
			// row 170.
			for (int i = 0; i * ArchTile < arches; i++)
			{
				float cx = i * ArchTile + 36f;
				int sx = 170;
				for (int y = ArchBase - 3; y < aRows; y++)
				for (int x = (int)(cx - 24f - 4f); x <= cx + 24f + 4f; x++)
				{
					float fx = x + 0.5f - cx, fy = y + NearTop;
					float from = fy < sx ? Mathf.Sqrt(fx * fx + (fy - sx) * (fy - sx)) : Mathf.Abs(fx);
					// Opening texels are collected and cut after baking, because the ivy and edge
					// painting below may write over them.
					if (from < 24f) { dark.Add(new Vector2I(x, y)); }
					else if (from < 27f && fy < sx + 2) { stone.Put(x, y, ((int)(Mathf.Atan2(fy - sx, fx) * 9f) & 1) == 0 ? StoneLight : Stone); }
					else if (from < 25f) { stone.Put(x, y, StoneShade); }
				}
				// Ivy uses three seeds only, so every third arch repeats the same vine, tiling
				// along with them.
				var ivy = new Random(40 + i % 3);
				int ix = (int)(cx + 36f) + ivy.Next(-6, 6);
				for (int y = Row(138); y < Row(170 + ivy.Next(0, 30)); y++)
				{
					for (int d = -2; d <= 2; d++)
					{
						if (SpeedFx.Hash(ix + d, y + i) < 0.45f - Math.Abs(d) * 0.12f)
						{
							stone.Put(ix + d + (int)(2f * Mathf.Sin(y * 0.3f)), y, (y + d) % 3 == 0 ? MossDark : Ivy);
						}
					}
				}
			}
			// Holes are cut on the image; the bake is only put to pixels, so the alpha is set here
			// before the final texture is made.
			Image img = ((Texture2D)stone.Texture()).GetImage();
			foreach (var d in dark)
			{
				// Out-of-range points are skipped, since arch openings reach past the texture's
				// edges.
				if (d.X >= 0 && d.X < arches && d.Y >= 0 && d.Y < img.GetHeight()) { img.SetPixel(d.X, d.Y, new Color(0, 0, 0, 0)); }
			}
			_arches2 = ImageTexture.CreateFromImage(img);
		}

		// The shell's own screen spot at t, in close-core texels, shared by
		// him and by the bounce streaks.
		private Vector2 CloseShell(float t)
		{
			// Squirtle's CloseX of 64 and an x offset of 10 put his start at 74 units along, 76
			// down: the waterline.
			Vector2 origin = Close(_look.CloseX + 10f, 76f);
			float breakout = t - Launch;
			if (breakout <= 0f) { return origin; }
			// Speeds up quadratically after the launch; at 0.1 s past it the Jet has gone 26 + 4 =
			// 30 units, the others 21.
			float d = breakout * breakout * (_look.Way == Way.Jet ? 2600 : 1700) + breakout * 40f;
			// Squirtle's bumps repeat every 0.14 s, each up to 10 units high.
			float bump = _look.Way == Way.Skip ? -Mathf.Abs(Mathf.Sin(breakout * Mathf.Pi / 0.14f)) * Close(10f)
				: _look.Way == Way.Plane ? -Close(2f) : -Close(3f);
			return origin + new Vector2(Mathf.Round(d * 8f / _look.Texel), Mathf.Round(bump));
		}

		// A shake as he tucks in, and a harder one at the launch.
		public override Vector2I CloseView(float t)
		{
			// The tuck jolt lasts 0.08 s, from Tuck to 0.44.
			if (t >= Tuck && t < 0.44f)
			{
				return new Vector2I(2, 2 + Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1));
			}
			// Blastoise's jet shakes twice as long.
			if (t >= Launch && t < Launch + (_look.Way == Way.Jet ? 0.2f : 0.1f))
			{
				return new Vector2I(2 + Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 2 : -2), 2 + Jolt(SignatureArt.Step(t, 24f) % 2 == 0 ? 1 : -1));
			}
			return new Vector2I(2, 2);
		}

		// The close: he stands in the stream, sinks into his shell, spins
		// it up and shoots off along the water.
		public override void PaintClose(CanvasItem c, float t)
		{
			var pen = Pen(c);
			int w = _v1.X + 4, h = _v1.Y + 4;
			float bank = Close(0f, 56f).Y, water = Close(0f, 76f).Y;
			// The sky and the wall hold still; the stream under them runs
			// past, quicker down the screen.
			c.DrawTextureRectRegion(_close1, new Rect2(0f, 0f, w, bank), new Rect2(0f, 0f, w, bank));
			for (int y = (int)bank; y < h; y++)
			{
				float near = 0.5f + (y - bank) / (h - bank);
				// The bank row scrolls at half speed and the bottom row at 1.5 times, wrapped at
				// the 96-unit width baked into the texture.
				float from = Mathf.PosMod(Mathf.Round(-t * Close(46f) * near), Close(96f));
				c.DrawTextureRectRegion(_close1, new Rect2(0f, y, w, 1f), new Rect2(from, y, w, 1f));
			}

			int frame = SignatureArt.Step(t, 10f);
			Rect2 box = Sprite.Bounds(frame);
			Vector2 shell = CloseShell(t);
			var stand = new Vector2(Mathf.Floor(Close(0f, 0f).X + Close(_look.CloseX) - box.GetCenter().X),
				Mathf.Floor(water - (box.Position.Y + box.Size.Y * 0.62f)) + Mathf.Round(Mathf.Sin(t * 9f)));
			// The tuck takes 0.09 s.
			float tuck = Mathf.Clamp((t - Tuck) / 0.09f, 0f, 1f);
			if (tuck < 1f)
			{
				// He sinks into the water as he tucks in, cut off at the
				// shell's top once it's there.
				Vector2 at = stand + new Vector2(0f, Mathf.Round(tuck * box.Size.Y * 0.7f));
				// Before the tuck the cut is the water line; once sinking, he is cut at the
				// shell's crown so only the shell shows under it.
				float cut = tuck > 0f ? shell.Y - _look.Size.Y * 0.62f + tuck * 4f : water;
				// Rings spreading round his feet while he waits.
				for (int i = 0; i < 3 && t < Tuck; i++)
				{
					float r = Mathf.PosMod(t * 2f + i / 3f, 1f);
					pen.Ring(new Vector2(at.X + box.GetCenter().X, water + 1f), new Vector2(box.Size.X * (0.5f + 0.5f * r), 2f + r * Close(3f)),
						new Color(Foam, 0.6f * (1f - r)));
				}
				Sprite.DrawClipped(c, frame, at, Colors.White, new Rect2(0f, 0f, w, cut), false);
				if (tuck > 0f) { Sprite.DrawClipped(c, frame, at, new Color(1f, 1f, 1f, Bright(0.6f)), new Rect2(0f, 0f, w, cut), true); }
				for (int x = (int)(at.X + box.Position.X - Close(20f)); x < at.X + box.End.X && t < Tuck; x++)
				{
					if (SpeedFx.Hash(x, SignatureArt.Step(t, 12f)) > 0.55f) { c.DrawRect(new Rect2(x, water, 1f, 1f), Foam, true, antialiased: false); }
				}
			}
			// Nothing of the shell is drawn until the tuck starts.
			if (t < Tuck) { return; }

			// The shell rises out of a 6-unit dip over 0.08 s.
			float sink = Mathf.Round(Math.Max(0f, 1f - (t - Tuck) / 0.08f) * Close(6f));
			// Eased over the first 0.12 s of the spin; after Launch the roll stays where it
			// stopped at Launch.
			float roll = t < Spin ? 0f : t < Launch ? (t - Spin) * 26f * SignatureArt.EaseOut((t - Spin) / 0.12f) : (Launch - Spin) * 26f;
			// The glint sweeps only in the last 0.12 s before launch.
			float glint = t >= 0.6f && t < Launch ? (t - Launch + 0.12f) / 0.12f : -1f;
			Vector2 ped = shell + new Vector2(0f, sink);
			if (t >= Launch)
			{
				// The wake he leaves along the water behind him.
				for (float x = CloseShell(Launch).X - _look.Size.X / 2f; x < ped.X - _look.Size.X / 2f; x++)
				{
					float eased = (ped.X - x) / Close(200f);
					if (SpeedFx.Hash((int)x, SignatureArt.Step(t, 14f)) >= eased * 0.8f)
					{
						int splash = 1 + (int)(Close(4f) * (1f - Mathf.Clamp(eased, 0f, 1f)) * SpeedFx.Hash((int)x, 9));
						c.DrawRect(new Rect2(x, water - splash + 1, 1f, splash), x % 4f == 0f ? Spray : Foam, true, antialiased: false);
					}
				}
				float at = Mathf.Clamp((t - Launch) / 0.06f, 0f, 1f);
				// Skip and Jet draw a jet from the launch; the Plane draws his broken-off part
				// instead.
				if (_look.Way != Way.Plane) { Jet(pen, Nozzle(ped), (Close(30f) + (t - Launch) * Close(300f)) * at * (_look.Way == Way.Jet ? 1.4f : 0.8f), Math.Max(2f, _look.Size.Y * (_look.Way == Way.Jet ? 0.35f : 0.25f)), t); }
			}
			if (_look.Way == Way.Plane && t >= 0.68f) { Part(c, ped, 0f, water + 1f); }
			// The cannon drops 3 texels into place over the 0.06 s before launch.
			if (_look.Way == Way.Jet && t >= 0.66f) { Part(c, ped, Mathf.Round(Math.Max(0f, Launch - t) / 0.06f * 3f), water + 1f); }
			Shell(c, ped, roll, water + 1f, glint);
			for (int g = (int)(ped.X - _look.Size.X / 2f - 2f); g < ped.X + _look.Size.X / 2f + 2f; g++)
			{
				if (SpeedFx.Hash(g, SignatureArt.Step(t, 16f)) <= 0.35f) { continue; }
				c.DrawRect(new Rect2(g, water, 1f, 1 + (int)(SpeedFx.Hash(g, 2) * 2f)), Foam, true, antialiased: false);
			}
			int wake = SignatureArt.Step(t - Tuck, 16f);
			if (wake < 4)
			{
				for (int n = -1; n <= 1; n++)
				{
					// Three splash sprites, the right one mirrored, for the first four frames of
					// the sheet after the tuck.
					_splash.Draw(c, 1 + wake, new Vector2(shell.X + n * _look.Size.X * 0.4f, water + 2f), 50, n > 0, size: CloseTile);
				}
			}
			Droplets(c, new Vector2(shell.X, water), t - Tuck, 0.5f, 24, 1, Close(1f) * 0.6f + 0.6f);
			// Spray flung off both sides while he spins.
			if (t >= Spin && t < Launch + 0.05f)
			{
				for (int i = 0; i < 20; i++)
				{
					float f = Mathf.PosMod(t * 3f + SpeedFx.Hash(i, 7), 1f);
					float side = i % 2 == 0 ? 1 : -1;
					Vector2 q = shell + new Vector2(side * (_look.Size.X / 2f + f * Close(26f)), -1f - Mathf.Sin(f * Mathf.Pi) * Close(8f) * (0.4f + SpeedFx.Hash(i, 8)));
					c.DrawRect(new Rect2(q.Floor(), Vector2.One * (i % 5 == 0 ? 2 : 1)), new Color(Spray, 1f - f), true, antialiased: false);
				}
			}
			if (t >= Launch && t < 1.02f)
			{
				Droplets(c, CloseShell(Launch) + new Vector2(-_look.Size.X / 2f, 0f), t - Launch, 0.3f, 18, 4, 0.8f);
			}
		}

		// His distance along the wall through the stage shot, 240 samples
		// a second.
		private float[] _truck = Array.Empty<float>();

		private void BuildTruck()
		{
			// 566 samples at 240 a second cover about 2.36 s from StageFrom; later times hold the
			// last value.
			const int steps = 566;
			_truck = new float[steps];
			for (int i = 1; i < steps; i++)
			{
				float t = StageFrom + (i - 0.5f) / 240f;
				// Midpoint integration: speed ramps to Cruise from 1.1 s over 0.32 s, then eases
				// to 60% after ExitFrom.
				_truck[i] = _truck[i - 1] + Cruise * SignatureArt.EaseBoth((t - 1.1f) / 0.32f) * (1f - 0.4f * SignatureArt.EaseBoth((t - ExitFrom) / 0.3f)) / 240f;
			}
		}

		private float Truck(float t)
		{
			// Fractional sample index, clamped to the table, so times before StageFrom give zero.
			float f = Mathf.Clamp((t - StageFrom) * 240f, 0f, _truck.Length - 1);
			int i = (int)f, j = Math.Min(_truck.Length - 1, i + 1);
			return Mathf.Lerp(_truck[i], _truck[j], f - i);
		}

		// His place along the belt and the bob of his shell: sliding in at
		// his entrance, then the hops, the jet's hum or the squirm, and
		// racing away in the take-off's curve.
		private (float, float) StageShell(float t)
		{
			// Slides from -40 to 128 over 0.42 s, then accelerates away quadratically by up to 900
			// after ExitFrom.
			float d = Mathf.Lerp(-40f, 128f, SignatureArt.EaseOut((t - StageFrom) / 0.42f))
				+ 900f * Mathf.Pow(Mathf.Clamp((t - ExitFrom) / 0.42f, 0f, 1f), 2f);
			float bob = _look.Way switch
			{
				Way.Skip => Mathf.Abs(Mathf.Sin(Mathf.Pi * (t - StageFrom) / 0.3f)) * (9f - 3f * Mathf.Clamp((t - StageFrom) / 2f, 0f, 1f)),
				Way.Jet => 2f + Mathf.Round(Mathf.Sin(t * 30f) * 0.6f),
				// The squirm on the spot: the whole shell waggling down at
				// his base.
				_ => 1f + Mathf.Round(Mathf.Sin(t * 7f)),
			};
			return (Mathf.Round(d), Mathf.Round(bob));
		}

		public override Vector2I StageView(float t)
		{
			// A slight jolt while the jet fires up, and again at the
			// take-off.
			if (_look.Way == Way.Jet && t >= 1.15f && t < 1.35f)
			{
				return new Vector2I(0, Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1));
			}
			if (t >= ExitFrom && t < 3.07f)
			{
				return new Vector2I(Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1), 0);
			}
			return Vector2I.Zero;
		}

		public override Vector2 CardShift(float t, Vector2 screen) =>
			new Vector2(Snap(-(screen.X + 50f) * (1f - SignatureArt.EaseOut((t - CardFrom) / 0.3f))
				+ screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), 0f);

		public override void PaintStage(CanvasItem c, float t)
		{
			Vector2I o = _o2;
			var pen = Pen(c);
			float x = Truck(t);
			// The sky drifts on its own, and barely with him.
			float scroll = Mathf.Round(x * 0.02f + t * 3f);
			int skyH = o.Y + Horizon + 4;
			c.DrawTextureRectRegion(_sky2, new Rect2(0, 0, _width2, skyH), new Rect2(scroll, 0, _width2, skyH));
			int valleyTop = o.Y + Horizon - 14;
			c.DrawTextureRectRegion(_valley2, new Rect2(0, valleyTop, _width2, _height2 - valleyTop), new Rect2(Mathf.Round(x * 0.12f), 0, _width2, _height2 - valleyTop));
			// The channel scrolls at his own pace, so the surface and the
			// far bank really run past him - quicker down the screen, as
			// things near the eye do.
			float flow = t * 40f;
			// Wrapped at 72, the channel's repeat width.
			c.DrawTextureRectRegion(_channel2, new Rect2(0, o.Y + FarTop, _width2, 20), new Rect2(Mathf.PosMod(Mathf.Round(x), 72), 0, _width2, 20));
			// Rows further down run faster, from 60% of the flow at FarFoot.
			for (int y = FarFoot; y < 118; y++) { float f = Mathf.PosMod(Mathf.Round(x - flow * (0.6f + 0.4f * ((y - FarFoot) / 40f))), 72); c.DrawTextureRectRegion(_channel2, new Rect2(0, o.Y + y, _width2, 1), new Rect2(f, y - FarTop, _width2, 1)); }
			// Birds across the far channel - a little V each, flying the
			// other way to him, so you feel the speed.
			for (int i = 0; i < 3; i++)
			{
				float f = Mathf.PosMod(SpeedFx.Hash(i, 71) * 400 + t * (90 + 40 * i) - x * 0.6f, _width2 + 40) - 20, ay = o.Y + FarTop - 10 - 12 * SpeedFx.Hash(i, 72) + 5 * Mathf.Sin(t * (5 + i) + i);
				bool up = (SignatureArt.Step(t, 12f) + i) % 2 == 0;
				Color ink = SignatureArt.Rgb(34, 40, 66);
				pen.Line(new Vector2(f - 3, ay - (up ? 2 : 0)), new Vector2(f, ay), ink);
				pen.Line(new Vector2(f, ay), new Vector2(f + 3, ay - (up ? 2 : 0)), ink);
				c.DrawRect(new Rect2(f + 1, ay, 2, 1), ink, true, antialiased: false);
			}

			(float d, float r) = StageShell(t);
			var ped = new Vector2(o.X + d, o.Y + Ride - r);
			float waterH = o.Y + Ride;
			// spin is radians of roll; Squirtle turns more than twice as fast as the others.
			float spin = t * (_look.Way == Way.Skip ? 9 : 4);
			// The wake he leaves off his heels - it sits where the water
			// does at his speed.
			for (float xx = Mathf.Max(0, ped.X - 220); xx < ped.X - _look.Size.X / 2 + 2; xx++)
			{
				// age is the texel's place in the world, so the wake pattern stays put as the
				// stage scrolls.
				float a = (ped.X - xx) / 220, age = xx + x;
				if (SpeedFx.Hash((int)age, 17) >= a * 0.9f) { continue; }
				int splash = Math.Max(1, (int)(3f * (1f - a) * (0.6f + 0.4f * SpeedFx.Hash((int)age, SignatureArt.Step(t, 14f)))));
				c.DrawRect(new Rect2(xx, waterH - splash + 1, 1f, splash), SpeedFx.Hash((int)age, 3) > 0.75f ? Spray : Foam, true, antialiased: false);
				// The bounce - a little V under the crest as it slips
				// away.
				float s = (ped.X - xx) * 0.05f;
				if (s > 1f && SpeedFx.Hash((int)age, 5) > 0.35f + a * 0.6f)
				{
					c.DrawRect(new Rect2(xx, Mathf.Round(waterH + 1 + s), 1f, 1f), new Color(Foam, 0.8f), true, antialiased: false);
					c.DrawRect(new Rect2(xx, Mathf.Round(waterH - 1 - s * 0.6f), 1f, 1f), new Color(Spray, 0.7f), true, antialiased: false);
				}
			}
			switch (_look.Way)
			{
				case Way.Skip:
					// Each hop's own crest, left where he was that hop.
					float ago = Mathf.PosMod((t - StageFrom) / 0.3f, 1f), hop = t - ago * 0.3f;
					(float dx, _) = StageShell(hop);
					Vector2 crest = new Vector2(o.X + dx - (x - Truck(hop)), waterH), bump = new Vector2(6f + (t - hop) * 60f, 1f + (t - hop) * 8f);
					pen.Ring(crest + new Vector2(0f, 1f), bump, new Color(Foam, Mathf.Clamp(1f - (t - hop) / 0.3f, 0f, 1f)));
					// A little splash at each hop.
					int wake1 = SignatureArt.Step(t - hop, 20f);
					if (wake1 < 4) { _splash.Draw(c, 1 + wake1, crest + new Vector2(0f, 2f), 50, size: CloseTile); }
					// And a short squirt of his jet at each hop.
					if (t - hop < 0.14f) { Jet(pen, Nozzle(ped), (1f - (t - hop) / 0.14f) * 22f, 3f, t); }
					break;
				case Way.Jet:
					// His cannons, going full: a steady beam behind him.
					Jet(pen, Nozzle(ped), 70f + 10f * Mathf.Sin(t * 40f), 7f, t);
					// A worked spray out the back - a rush of droplets that
					// eases away.
					for (int i = 0; i < 70; i++)
					{
						float fe = Mathf.PosMod(t * 2.2f + SpeedFx.Hash(i, 81), 1f);
						Vector2 q = new Vector2(ped.X - _look.Size.X / 2 - 14 - fe * 130, waterH - 2
							- Mathf.Sin(Mathf.Min(1f, fe * 1.5f) * Mathf.Pi * 0.9f) * (14f + 16f * SpeedFx.Hash(i, 82)));
						c.DrawRect(new Rect2(q.Floor(), Vector2.One * (i % 3 == 0 ? 2 : 1)), new Color(i % 4 == 0 ? WaterLight : Foam, 1f - fe * 0.7f), true, antialiased: false);
					}
					break;
				default:
					for (int i = 0; i < 16; i++)
					{
						float fe = Mathf.PosMod(t * 2.6f + SpeedFx.Hash(i, 91), 1f);
						Vector2 q = new Vector2(ped.X + _look.Size.X / 2 - 4 - fe * 60, waterH - 1
							- Mathf.Sin(fe * Mathf.Pi) * (6f + 6 * SpeedFx.Hash(i, 92)));
						c.DrawRect(new Rect2(q.Floor(), Vector2.One), new Color(Foam, 1f - fe), true, antialiased: false);
					}
					break;
			}
			if (_look.Way != Way.Skip) { Part(c, ped, _look.Way == Way.Plane ? Mathf.Round(Mathf.Sin(t * 11f)) : 0f, waterH + 1); }
			// Unclipped while a hop lifts him over 2 texels clear of the water.
			Shell(c, ped, spin, r > 2f ? float.MaxValue : waterH + 1, Mathf.PosMod(t * 1.4f, 1.6f));
			// Low in the water, the stream closes round his edges.
			if (r <= 2f)
			{
				for (int s = (int)(ped.X - _look.Size.X / 2 - 1); s < ped.X + _look.Size.X / 2 + 3; s++)
				{
					if (SpeedFx.Hash(s, SignatureArt.Step(t, 16f)) <= 0.3f) { continue; }
					c.DrawRect(new Rect2(s, waterH - (s > ped.X + _look.Size.X / 2 - 2 ? 1 : 0), 1f, 2), Foam, true, antialiased: false);
				}
			}
			// The shell once more over it, clipped at the water, while he
			// first comes in.
			if (t >= StageFrom && t < 1.11f) { Shell(c, ped, spin, waterH + 1, 0.5f); }
			// The arch row in front of him, scrolling with him.
			c.DrawTextureRectRegion(_arches2, new Rect2(0, o.Y + NearTop, _width2, _height2 - o.Y - NearTop),
				new Rect2(Mathf.PosMod(Mathf.Round(x), 72), 0, _width2, _height2 - o.Y - NearTop));
			// Speed streaks across the stone while he's moving fast.
			float jet = Mathf.Clamp((x - Truck(t - 0.05f)) / 16.5f, 0f, 1f);
			for (int y = 0; y < 10 * jet; y++)
			{
				float ty = o.Y + NearTop + 8 + SpeedFx.Hash(y, 3) * 60f;
				float tx = Mathf.PosMod(SpeedFx.Hash(y, 4) * 800 - t * 900f, _width2 + 80) - 40;
				c.DrawRect(new Rect2(Mathf.Floor(tx), Mathf.Floor(ty), 10 + 14 * SpeedFx.Hash(y, 5), 1), new Color(StoneLight, 0.6f), true, antialiased: false);
			}
		}

		// A burst of drops thrown up and falling back, fading as they go.
		private static void Droplets(CanvasItem c, Vector2 from, float age, float life, int count, int seed, float size)
		{
			if (age < 0f || age > life) { return; }
			for (int i = 0; i < count; i++)
			{
				float range = (SpeedFx.Hash(i, seed * 31) - 0.5f) * 110f * size;
				float up = (50f + 60f * SpeedFx.Hash(i, seed * 31 + 1)) * size;
				float across = (SpeedFx.Hash(i, seed * 31 + 2) - 0.5f) * 16f * size;
				// Ballistic: a thrown start velocity and a downward pull of 260 * size.
				Vector2 drop = from + new Vector2(across, 0f) + new Vector2(range, -up) * age + new Vector2(0f, 260f * size * age * age);
				c.DrawRect(new Rect2(drop.Floor(), Vector2.One * (i % 4 == 0 ? 2 : 1)), new Color(i % 3 == 0 ? Spray : Foam, 1f - age / life * 0.6f), true, antialiased: false);
			}
		}
	}
}
