/*
 * Plays a two-part cutaway for a bone-throwing move. In the close shot the sprite winds up and
 * releases its bone in front of a baked moonlit sky. In the stage shot the bone flies along a
 * spline, strikes a running rival and comes back to be caught. Load picks a per-species pose table
 * and splits each sprite frame into a body sprite and a bone sprite by flood-filling light pixels.
 * Bake reads that table's texel size, so it runs after Load, and renders the sky, moon, hills,
 * mirror and crust into textures once. The paint, view, cue and flash methods are all keyed to
 * shared times (Windup, ReleaseAt, HitAt, CatchAt).
 */
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>The Bonemerang cutaway: a close-up throw under a moonlit sky,
/// then the bone's flight across the lane, the hit on a rival and the
/// catch. Marowak throws with the full wind-up; Cubone gets the softer
/// cut, catching the bone off his skull before it reaches his hand.</summary>
public sealed class BonemerangScene : CutawayScene
{
	// --- cutaway -------------------------------------------------------

	private const float Settle = 0.44f;
	/// <summary>
	/// Time at which the wind-up frames start. The idle loop plays before it, and ReleaseAt is
	/// derived from it.
	/// </summary>
	private const float Windup = 0.62f;
	/// <summary>
	/// Stage rows and columns are offsets from the layout origin. Horizon is where the sky meets
	/// the crust, Lane is the racer's feet row, RivalLane is the rival's feet row, and RacerX is
	/// the racer's resting x.
	/// </summary>
	private const int Horizon = 86;
	private const int Lane = 122;
	private const int RivalLane = 114;
	private const int RacerX = 96;
	/// <summary>
	/// Ground scroll in stage pixels per second, counted from StageFrom by Along.
	/// </summary>
	private const float Speed = 150f;
	/// <summary>
	/// Largest camera pan to the right. The sky and crust textures are baked at least this much
	/// wider than the view so the panned source rect stays inside them.
	/// </summary>
	private const float PanMax = 150f;

	/// <summary>
	/// Effect sheet whose frames 6 to 9 are drawn as the impact bursts on the rival's head and on
	/// Cubone's skull. Load fails when its Sheet is null.
	/// </summary>
	private static readonly MoveSheet Bone = new("PRAS-BoneMerang");

	/// <summary>
	/// Sky gradient from zenith (index 0) down to the horizon glow (last index). SkyAt walks it,
	/// while Crust and the close-shot reflection streaks borrow stops 4 and 3 as tints.
	/// </summary>
	private static readonly Color[] SkyStops =
	{
		SignatureArt.Rgb(14, 16, 46),
		SignatureArt.Rgb(28, 30, 78),
		SignatureArt.Rgb(60, 50, 112),
		SignatureArt.Rgb(122, 84, 142),
		SignatureArt.Rgb(198, 128, 146),
		SignatureArt.Rgb(246, 178, 150),
		SignatureArt.Rgb(255, 214, 168),
	};

	/// <summary>
	/// Body, RimWarm and RimTop are the rival's fill and rim lights. Tear is the falling tear bead;
	/// the rest colour the moon, hills and salt flat.
	/// </summary>
	private static readonly Color MoonLit = SignatureArt.Rgb(255, 246, 214);
	private static readonly Color Moon = SignatureArt.Rgb(250, 228, 172);
	private static readonly Color MoonShade = SignatureArt.Rgb(222, 190, 132);
	private static readonly Color Maria = SignatureArt.Rgb(226, 198, 146);
	private static readonly Color MoonGlow = SignatureArt.Rgb(176, 120, 132);
	private static readonly Color Hill = SignatureArt.Rgb(70, 54, 100);
	private static readonly Color HillDark = SignatureArt.Rgb(48, 38, 80);
	private static readonly Color HillLit = SignatureArt.Rgb(132, 92, 126);
	private static readonly Color Salt = SignatureArt.Rgb(232, 224, 238);
	private static readonly Color Ridge = SignatureArt.Rgb(252, 250, 255);
	private static readonly Color RidgeShade = SignatureArt.Rgb(186, 172, 206);
	private static readonly Color Glitter = SignatureArt.Rgb(255, 236, 190);
	private static readonly Color Body = SignatureArt.Rgb(18, 14, 34);
	private static readonly Color RimWarm = SignatureArt.Rgb(255, 196, 150);
	private static readonly Color RimTop = SignatureArt.Rgb(150, 132, 196);
	private static readonly Color Tear = SignatureArt.Rgb(170, 220, 255);

	/// <summary>
	/// Texel sets the close-shot scale, since Close multiplies by 8 over Texel. Skilled selects the
	/// full wind-up branch everywhere it is tested. Idle is the count of idle frames starting at
	/// index 0. Wind, Release and Follow are sprite frame indices. Eye is a sprite-local point and
	/// Spin is the bone's turn in radians per second.
	/// </summary>
	private sealed record Look(
		int Texel, bool Skilled, float Fps,
		int Idle, int[] Wind, int Release, int[] Follow,
		Vector2 Eye, float Spin);

	// Per species: idle frame count, wind-up frames, the release frame,
	// the follow-through frames, the eye position and the bone's spin.
	private static readonly Dictionary<string, Look> Looks = new()
	{
		["cubone"] = new(8, false, 22f, 112,
			new[] { 128, 129, 130, 131, 132, 133, 134, 135 }, 136, new[] { 137 },
			new Vector2(16, 14), 19f),
		["marowak"] = new(7, true, 22f, 50,
			new[] { 50, 51, 52, 53 }, 54, new[] { 55, 56, 57, 58, 59, 60, 61 },
			new Vector2(33, 26), 30f),
	};

	/// <summary>
	/// Set by Load from the species. Close, ReleaseAt and the paint methods all read it.
	/// </summary>
	private Look _look = default!;
	/// <summary>
	/// Close-shot size from CloseCells. The close canvas is two cells wider than this and two cells
	/// plus Up taller.
	/// </summary>
	private Vector2I _v1;
	/// <summary>
	/// Stage layout origin from LayoutAt. Horizon, Lane and the other stage constants are added to
	/// it.
	/// </summary>
	private Vector2I _o2;
	/// <summary>
	/// Stage view size: the given cell count plus four in each direction.
	/// </summary>
	private int _width2;
	private int _height2;
	/// <summary>
	/// Close-shot origin that centres the 160 by 90 design frame, after scaling by Close, on the
	/// canvas. Close(x, y) adds to it.
	/// </summary>
	private Vector2 _c0;
	private ImageTexture _close1 = default!;
	private ImageTexture _sky2 = default!;
	private ImageTexture _crust2 = default!;
	/// <summary>
	/// Stage row that the crust slab's row 0 lines up with. PaintStage maps stage row y to slab row
	/// y minus this.
	/// </summary>
	private float _crustTop;

	// Bone-white light pixels per frame, split off the body as the
	// separate groups forward of the largest one.
	private HashSet<Vector2I>[] _bone = System.Array.Empty<HashSet<Vector2I>>();
	/// <summary>
	/// Centre of each frame's light bone pixels, measured at pixel centres. It stays zero for
	/// frames with no bone.
	/// </summary>
	private Vector2[] _boneMid = System.Array.Empty<Vector2>();
	/// <summary>
	/// Light bone pixels per frame, counted before the dark outline is added. This is the number
	/// Clean tests.
	/// </summary>
	private int[] _boneSize = System.Array.Empty<int>();
	/// <summary>
	/// Idle frames whose bone splits cleanly. The stage loop cycles only these until the catch.
	/// </summary>
	private int[] _clean = System.Array.Empty<int>();
	/// <summary>
	/// Star positions for the close sky and the stage sky. Fixed seeds make each bake place them
	/// the same way, and they twinkle by hashing a stepped time.
	/// </summary>
	private Vector2[] _stars1 = System.Array.Empty<Vector2>();
	private Vector2[] _stars2 = System.Array.Empty<Vector2>();

	// The body without the bone, and the bone alone.
	private BattleSprite _rest = default!;
	/// <summary>
	/// Both sprites come from Sprite.Where, filtered by the per-frame _bone sets, so they use
	/// Sprite's frame numbering.
	/// </summary>
	private BattleSprite _thrown = default!;

	/// <summary>A frame holds the bone cleanly when the split-off bone is
	/// neither too small nor too large.</summary>
	private bool Clean(int f) => _boneSize[f] is >= 40 and <= 130;

	/// <summary>
	/// Returns false in any of these cases: the species has no Look, the effect sheet is null, the
	/// sprite lacks the highest frame any pose names, no idle frame splits cleanly, or the release
	/// frame does not. For Cubone the highest frame is max(136, 135, 137) = 137, so at least 138
	/// frames are needed.
	/// </summary>
	protected override bool Load()
	{
		if (!Looks.TryGetValue(Species, out Look look) || Bone.Sheet == null)
		{
			return false;
		}
		_look = look;
		int need = System.Math.Max(look.Release,
			System.Math.Max(look.Wind[^1], look.Follow[^1]));
		if (Sprite.Count <= need)
		{
			return false;
		}
		// Every frame is split, not only the named poses, because both shots index _bone by
		// whichever frame they draw.
		_bone = new HashSet<Vector2I>[Sprite.Count];
		_boneMid = new Vector2[Sprite.Count];
		_boneSize = new int[Sprite.Count];
		for (int f = 0; f < Sprite.Count; f++)
		{
			FindBone(f);
		}
		// The dark outline that FindBone adds to a bone set goes with the bone, not the body.
		_rest = Sprite.Where((f, p, _) => !_bone[f].Contains(p));
		_thrown = Sprite.Where((f, p, _) => _bone[f].Contains(p));
		var clean = new List<int>();
		// Only idle frames are candidates for the loop that holds the bone before the catch.
		for (int f = 0; f < look.Idle; f++)
		{
			if (Clean(f))
			{
				clean.Add(f);
			}
		}
		_clean = clean.ToArray();
		// Scales the rival to the racer's height. A 52-pixel sprite gives 1, a 26-pixel one is
		// clamped up to 0.6, and anything over about 57 pixels is clamped to 1.1.
		_k = Mathf.Clamp(Sprite.Bounds().Size.Y / 52f, 0.6f, 1.1f);
		// Measured on the release frame because DrawBone always draws that frame's bone.
		foreach (Vector2I p in _bone[look.Release])
		{
			_boneReach = Mathf.Max(_boneReach,
				(p + new Vector2(.5f, .5f) - _boneMid[look.Release]).Length());
		}
		// Passing Clean on the release frame also means it has bone pixels, which the close-shot
		// throw and DrawBone depend on.
		return _clean.Length != 0 && Clean(look.Release);
	}

	/// <summary>
	/// Treats the bone in frame f as the bright near-grey pixel groups lying forward of the largest
	/// such group, then thickens them with their dark outline.
	/// </summary>
	private void FindBone(int f)
	{
		// A colour counts as bone-white when every channel is at least 180 and the channels differ
		// by at most 30. For example, (200, 190, 185) passes and (255, 200, 150) does not.
		bool Light(Color c)
		{
			int lo = System.Math.Min(c.R8, System.Math.Min(c.G8, c.B8));
			int hi = System.Math.Max(c.R8, System.Math.Max(c.G8, c.B8));
			return lo >= 180 && hi - lo <= 30;
		}
		var light = new HashSet<Vector2I>();
		for (int y = 0; y < Sprite.Size.Y; y++)
		{
			for (int x = 0; x < Sprite.Size.X; x++)
			{
				if (Sprite.ColorAt(f, x, y) is Color c && Light(c))
				{
					light.Add(new Vector2I(x, y));
				}
			}
		}
		var groups = new List<List<Vector2I>>();
		var todo = new HashSet<Vector2I>(light);
		var stack = new Stack<Vector2I>();
		while (todo.Count > 0)
		{
			var start = System.Linq.Enumerable.First(todo);
			todo.Remove(start);
			var group = new List<Vector2I> { start };
			stack.Push(start);
			while (stack.Count > 0)
			{
				Vector2I at = stack.Pop();
				for (int dy = -1; dy <= 1; dy++)
				{
					for (int dx = -1; dx <= 1; dx++)
					{
						var q = at + new Vector2I(dx, dy);
						if (todo.Remove(q))
						{
							group.Add(q);
							stack.Push(q);
						}
					}
				}
			}
			groups.Add(group);
		}
		// Stored before the early returns, so every frame gets a non-null set even when no bone is
		// found.
		var bone = new HashSet<Vector2I>();
		_bone[f] = bone;
		if (groups.Count < 2)
		{
			// Nothing separate to be the bone: leave the frame whole.
			return;
		}
		// Sorted largest first. The largest group is taken as the body's own light area, and its
		// centre x is the reference for "forward".
		groups.Sort((a, b) => b.Count.CompareTo(a.Count));
		float tipX = Mid(groups[0]).X;
		foreach (List<Vector2I> g in groups.GetRange(1, groups.Count - 1))
		{
			Vector2 m = Mid(g);
			// Only sizeable groups forward of the body and clear of the
			// feet count.
			if (g.Count >= 6 && m.X > tipX + 4 && m.Y < Sprite.Size.Y - 8)
			{
				bone.UnionWith(g);
			}
		}
		// Taken before the outline is added, so Clean's 40 to 130 range counts light pixels only.
		_boneSize[f] = bone.Count;
		if (bone.Count == 0)
		{
			return;
		}
		_boneMid[f] = Mid(bone);
		// The outline is every 8-neighbour that is set, not light and darker than a channel sum of
		// 330. Neighbours are collected first and merged afterwards, so the outline stays one
		// pixel thick instead of spreading.
		var dark = new List<Vector2I>();
		foreach (Vector2I p in bone)
		{
			for (int dy = -1; dy <= 1; dy++)
			{
				for (int dx = -1; dx <= 1; dx++)
				{
					var q = p + new Vector2I(dx, dy);
					if (!bone.Contains(q) && Sprite.ColorAt(f, q.X, q.Y) is Color c
						&& !Light(c) && c.R8 + c.G8 + c.B8 < 330)
					{
						dark.Add(q);
					}
				}
			}
		}
		bone.UnionWith(dark);
	}

	/// <summary>
	/// Mean of the points shifted by half a pixel to their centres. An empty input gives (0, 0)
	/// with no shift.
	/// </summary>
	private static Vector2 Mid(IEnumerable<Vector2I> points)
	{
		Vector2 sum = Vector2.Zero;
		int n = 0;
		foreach (Vector2I p in points)
		{
			sum += p;
			n++;
		}
		return n == 0 ? Vector2.Zero : sum / n + new Vector2(.5f, .5f);
	}

	public override int CloseTexel => _look.Texel;

	public override Color NameEdge => SignatureArt.Rgb(72, 46, 20);

	/// <summary>
	/// Cues are listed out of order and sorted by time before returning. The branches differ in the
	/// flourish after the wind-up and in the catch, where Cubone gets a skull hit, a cry and a
	/// later equip sound.
	/// </summary>
	public override CutawayCue[] Cues
	{
		get
		{
			var cues = new List<CutawayCue>
			{
				CutawayCue.Sound(0f, "DUN_Moonlight", 0.45f),
				CutawayCue.Cry(_look.Skilled ? 0.42f : 0.30f,
					_look.Skilled ? 0.9f : 0.6f),
				CutawayCue.Sound(Windup, "DUN_Focus_Energy", 0.45f),
				CutawayCue.Sound(ReleaseAt - 0.02f, "DUN_Throw_Spike", 0.9f),
				CutawayCue.Sound(1.07f, "DUN_Gyro_Ball", 0.4f),
				CutawayCue.Sound(1.4f, "DUN_Bounced", 0.85f),
				CutawayCue.Sound(1.44f, "DUN_Hit_Neutral", 0.6f),
				CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.45f),
				CutawayCue.Sound(1.78f, "DUN_Rollout", 0.35f),
				CutawayCue.Sound(2.85f, "DUN_Speed_Up", 0.6f),
			};
			if (_look.Skilled)
			{
				cues.Add(CutawayCue.Sound(0.4f, "DUN_Swords_Dance_2", 0.4f));
				cues.Add(CutawayCue.Sound(2.13f, "DUN_Equip", 0.85f));
			}
			else
			{
				// The bone lands on Cubone's skull before he catches it.
				cues.Add(CutawayCue.Sound(2.13f, "DUN_Head_Smash", 0.6f));
				cues.Add(CutawayCue.Cry(2.22f, 0.6f));
				cues.Add(CutawayCue.Sound(2.31f, "DUN_Equip", 0.6f));
			}
			cues.Sort((a, b) => a.At.CompareTo(b.At));
			return cues.ToArray();
		}
	}

	/// <summary>
	/// Adds 0.05 s per wind-up frame for the skilled look and 0.03 s otherwise. Marowak releases at
	/// 0.62 + 4 × 0.05 = 0.82 and Cubone at 0.62 + 8 × 0.03 = 0.86.
	/// </summary>
	private float ReleaseAt => Windup + _look.Wind.Length * (_look.Skilled ? .05f : .03f);

	/// <summary>
	/// Rise distance in canvas pixels. The close canvas is baked this much taller, and Rise slides
	/// it up through that distance.
	/// </summary>
	private int Up => Close(46f);

	/// <summary>
	/// Converts design units to canvas pixels at 8 over Texel. With Texel 8, Close(46) stays 46;
	/// with Texel 7, 52.57 rounds to 53.
	/// </summary>
	private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);
	private Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));

	// --- baked scenery -------------------------------------------------

	private static Color SkyAt(float up, float east, int x, int y)
	{
		// up runs from 0 at the horizon to 1 at the top, so t runs the other way. A larger east
		// stretches the ramp, reaching later stops sooner.
		float t = 1f - Mathf.Clamp(up, 0f, 1f);
		// r is a fractional index into SkyStops. For example, up 0.5 and east 0 give t 0.5 and r =
		// 0.5 × 6 × 0.8 = 2.4.
		float r = Mathf.Clamp(t * (SkyStops.Length - 1) * (0.8f + 0.2f * east)
			+ east * 0.8f * t * t, 0f, SkyStops.Length - 1);
		// Capped at Length minus 2 so that i + 1 stays valid when r lands exactly on the last
		// stop.
		int i = System.Math.Min(SkyStops.Length - 2, (int)r);
		// Quantises to quarter steps and lets the Bayer dither choose between neighbouring
		// quarters. For r 2.4: i is 2, f is 1.6 and q is 1, so a pixel mixes 2/4 toward stop 3
		// where the 0.6 threshold passes (10 of 16 cells) and 1/4 elsewhere.
		float f = (r - i) * 4f;
		int q = (int)f;
		return SignatureArt.Mix(SkyStops[i], SkyStops[i + 1],
			System.Math.Min(4, Pic.Dither(x, y, f - q) ? q + 1 : q) / 4f);
	}

	/// <summary>The hex cell of the salt crust a warped ground point
	/// falls in.</summary>
	private static (int, int) Plate(float x, float z, float r)
	{
		// Sine warps bend the regular hex grid into irregular plates before the cell lookup.
		x += 2.6f * Mathf.Sin(z * 0.09f) + 1.6f * Mathf.Sin(z * 0.23f + x * 0.05f);
		z += 2.2f * Mathf.Sin(x * CloseFrom);
		// Fractional axial hex coordinates for cells of size r (0.57735 is 1 over root 3). All
		// three cube coordinates are rounded, and the one with the largest rounding error is
		// rebuilt from the other two so they sum to zero.
		float qf = (0.57735026f * x - z / 3f) / r;
		float rf = (2f / 3f) * z / r;
		float sf = -qf - rf;
		float q = Mathf.Round(qf);
		float s = Mathf.Round(sf);
		float rr = Mathf.Round(rf);
		float dq = Mathf.Abs(q - qf);
		float ds = Mathf.Abs(s - sf);
		float dr = Mathf.Abs(rr - rf);
		if (dq > ds && dq > dr)
		{
			q = -s - rr;
		}
		else if (ds > dr)
		{
			s = -q - rr;
		}
		else
		{
			rr = -q - s;
		}
		// q and r alone name the cell; s follows from them.
		return ((int)q, (int)rr);
	}

	/// <summary>The salt crust below the horizon: the ridges between
	/// hex plates in perspective, hazed toward the sky near the horizon,
	/// with a shaded row under each ridge.</summary>
	private static void Crust(Pic p, int horizon, int feet, float mid, float r, float depth, int seed)
	{
		float dFeet = feet - horizon;
		(int, int) Cell(int x, int y)
		{
			// Projects a screen pixel onto the ground. Ground z is depth over the distance below
			// the horizon, and x is divided by the row's nearness so plates widen toward the
			// viewer; at the feet row nearness is 1.
			float dy = y - horizon + .5f;
			return Plate((x - mid) / (dy / dFeet), depth / dy, r);
		}
		// A pixel is a ridge when the cell changes within reach pixels to its right or below it.
		bool Edge(int x, int y, int reach)
		{
			var here = Cell(x, y);
			for (int k = 1; k <= reach; k++)
			{
				if (Cell(x + k, y) != here || Cell(x, y + k) != here)
				{
					return true;
				}
			}
			return false;
		}
		for (int y = System.Math.Max(0, horizon + 1); y < p.H; y++)
		{
			float dy = y - horizon + .5f;
			float near = dy / dFeet;
			// Rows more than 1.5 times the feet distance below the horizon test two pixels out, so
			// ridges thicken up close.
			int reach = near > 1.5f ? 2 : 1;
			// haze is 1 at the horizon and falls to 0 at 80 percent of the way to the feet row.
			float haze = Mathf.Clamp(1f - dy / (dFeet * 0.8f), 0f, 1f);
			for (int x = 0; x < p.W; x++)
			{
				bool ridge = Edge(x, y, reach);
				// A shade pixel is the one directly beneath a ridge pixel that is not itself a
				// ridge.
				bool shade = !ridge && y > horizon + 1 && Edge(x, y - 1, reach);
				if (!ridge && !shade)
				{
					continue;
				}
				// Rows nearer than 0.7 of the feet distance are thinned by dither at density near
				// squared over 0.49. At near 0.35 about a quarter of ridge pixels survive, and at
				// 0.7 all of them do.
				if (near < 0.7f && !Pic.Dither(x, y, near * near / 0.49f))
				{
					continue;
				}
				Color c = shade ? RidgeShade : Ridge;
				// Hashing x / 3 dims runs of three ridge pixels together wherever the hash exceeds
				// 0.9.
				if (!shade && SpeedFx.Hash(x / 3 + seed, y) > 0.9f)
				{
					c = SignatureArt.Mix(c, RidgeShade, 0.5f);
				}
				if (haze > 0f)
				{
					// Haze is quantised to quarters and mixes at most 80 percent toward a
					// salt-tinted horizon stop.
					c = SignatureArt.Mix(c, SignatureArt.Mix(SkyStops[4], Salt, 0.3f),
						Mathf.Round(haze * 4f) / 4f * 0.8f);
				}
				// Shade blends 60 percent over whatever is already painted, while ridges overwrite
				// it.
				p.Put(x, y, shade && p.Get(x, y) is Color under ? SignatureArt.Mix(under, c, 0.6f) : c);
			}
		}
	}

	/// <summary>The moon: a dithered glow, the disc with its lit side,
	/// noise-shaped maria and a shaded rim on the lower left.</summary>
	private static void MoonDisc(Pic p, float cx, float cy, float r, int seed)
	{
		// Three glow rings at 1.42, 1.28 and 1.14 times r, widest first. Their dither shares are
		// 3, 5 and 7 of 16 cells, so the glow thickens toward the disc. Only pixels already set
		// are tinted.
		for (int k = 3; k >= 1; k--)
		{
			float rk = r * (1f + 0.14f * k);
			for (int y = (int)(cy - rk); y <= (int)(cy + rk); y++)
			{
				for (int x = (int)(cx - rk); x <= (int)(cx + rk); x++)
				{
					float dx = x + .5f - cx;
					float dy = y + .5f - cy;
					if (dx * dx + dy * dy > rk * rk)
					{
						continue;
					}
					if (p.Get(x, y) is Color c && Pic.Dither(x, y, .5f - .12f * k))
					{
						p.Put(x, y, SignatureArt.Mix(c, MoonGlow, .35f));
					}
				}
			}
		}
		p.Oval(cx, cy, r, r, Moon);
		// The lit side, a touch over and a touch smaller.
		p.Oval(cx + r * 0.08f, cy - r * 0.04f, r * 0.9f, r * 0.92f, MoonLit);
		// The seed shifts one noise term, so different seeds give different maria on the same
		// disc.
		float s = seed * 0.37f;
		for (int y = (int)(cy - r); y <= (int)(cy + r); y++)
		{
			for (int x = (int)(cx - r); x <= (int)(cx + r); x++)
			{
				float nx = (x + .5f - cx) / r;
				float ny = (y + .5f - cy) / r;
				// Maria stay inside about 93 percent of the radius (the square root of 0.86),
				// leaving a clear limb.
				if (nx * nx + ny * ny > 0.86f)
				{
					continue;
				}
				// The last term subtracts more toward the right and bottom, so the maria gather
				// toward the upper left.
				float n = 0.42f * Mathf.Sin(3.1f * nx + 1.3f + s) * Mathf.Sin(2.7f * ny + 0.4f)
					+ 0.30f * Mathf.Sin(5.3f * nx - 2.1f * ny + 0.7f)
					+ 0.22f * Mathf.Sin(7.9f * ny + 3.3f * nx + 2f)
					- 0.32f * (nx + ny * 0.6f);
				// Above 0.26 the maria are solid. The band from 0.18 to 0.26 is half-dithered,
				// which softens their edge.
				if (n > 0.26f)
				{
					p.Put(x, y, Maria);
				}
				else if (n > 0.18f)
				{
					p.Put(x, y, Pic.Dither(x, y, .5f) ? Maria : MoonLit);
				}
			}
		}
		for (int y = (int)(cy - r); y <= (int)(cy + r); y++)
		{
			for (int x = (int)(cx - r); x <= (int)(cx + r); x++)
			{
				float dx = x + .5f - cx;
				float dy = y + .5f - cy;
				float d = Mathf.Sqrt(dx * dx + dy * dy);
				// A ring at least one pixel or a tenth of r thick. The slanted test keeps only the
				// left side, reaching further around the bottom than the top.
				if (d <= r && d >= r - System.Math.Max(1f, r * 0.1f)
					&& dx - dy * 0.4f < -(r * 0.3f))
				{
					p.Put(x, y, MoonShade);
				}
			}
		}
	}

	/// <summary>Two ridges of rolling hills, the top edge lit toward the
	/// east.</summary>
	private static void Hills(Pic p, int horizon, float height, float x0, int seed)
	{
		for (int ridge = 0; ridge < 2; ridge++)
		{
			// The far ridge uses full height and the near one 0.6 of it, painted afterwards so it
			// overlaps. x0 offsets the noise by a world x.
			float scale = height * (ridge == 0 ? 1f : 0.6f);
			for (int x = 0; x < p.W; x++)
			{
				float gx = x + x0;
				int top = (int)Mathf.Round(horizon - scale * (0.45f
					+ 0.30f * Mathf.Sin(gx * 0.021f + ridge * 2f + seed)
					+ 0.18f * Mathf.Sin(gx * 0.067f + seed)
					+ CloseFrom * Mathf.Sin(gx * 0.19f)));
				// Each column is filled from its ridge top down to the horizon row itself.
				for (int y = top; y <= horizon; y++)
				{
					Color c = ridge == 0 ? Hill : HillDark;
					// Only the top pixel of each column right of 45 percent of the width blends
					// toward HillLit, reaching full strength at 85 percent.
					if (y == top && (float)x / p.W > .45f)
					{
						c = SignatureArt.Mix(c, HillLit,
							Mathf.Clamp(((float)x / p.W - .45f) * 2.5f, 0f, 1f));
					}
					p.Put(x, y, c);
				}
			}
		}
	}

	/// <summary>The salt flat mirrors the sky below the horizon, with a
	/// glittering column under the moon that widens toward the viewer.</summary>
	private static void Mirror(Pic p, int horizon, float moonX, float moonR,
		float skyTop, float eastFrom, int seed)
	{
		for (int y = horizon + 1; y < p.H; y++)
		{
			float below = y - horizon;
			// up is the distance below the horizon over the sky's height above it, so the
			// reflection reads the sky gradient mirrored about the horizon.
			float up = below / (horizon - skyTop);
			for (int x = 0; x < p.W; x++)
			{
				Color c = SignatureArt.Mix(
					SkyAt(up, Mathf.Clamp((x - eastFrom) / (p.W - eastFrom), 0f, 1f), x, y),
					Salt, .32f);
				// The glitter column is 0.55 moon radii wide at the horizon and 1.45 radii at the
				// bottom row.
				float spread = moonR * (0.55f + below / (p.H - horizon) * 0.9f);
				if (Mathf.Abs(x + .5f - moonX) < spread)
				{
					// x is grouped into cells about 0.18 moon radii wide before hashing, so
					// neighbouring columns share one noise value.
					float noise = SpeedFx.Hash((int)(x / System.Math.Max(1f, moonR * 0.18f)) + seed, y);
					float str = 1f - Mathf.Abs(x + .5f - moonX) / spread;
					// str falls from 1 at the column centre to 0 at its edge. A glint needs noise
					// below 0.75 str, and noise below 0.3 str makes it strong.
					if (noise < str * 0.75f)
					{
						// Clustered glints rather than a dusting picked
						// one cell at a time.
						c = SignatureArt.Mix(c, Glitter, noise < str * 0.3f ? 0.9f : 0.5f);
					}
				}
				p.Put(x, y, c);
			}
		}
	}

	/// <summary>
	/// Sizes and bakes the close canvas first, because _c0 depends on _v1, then the stage layout
	/// and its textures.
	/// </summary>
	public override void Bake(Vector2I cells)
	{
		_v1 = CloseCells(cells);
		// Centres the design frame. A canvas with _v1.X 198 and Close(160) = 160 gives _c0.X =
		// (200 − 160) / 2 = 20.
		_c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Close(160f)) / 2f),
			Mathf.Floor((_v1.Y + 2 - Close(90f)) / 2f));
		BakeClose();
		_o2 = LayoutAt(cells);
		_width2 = cells.X + 4;
		_height2 = cells.Y + 4;
		BakeStage();
	}

	private void BakeClose()
	{
		// Every design y is offset by Up because the canvas is Up rows taller than the view.
		int w = _v1.X + 2;
		int top = _v1.Y + 2 + Up;
		var p = new Pic(w, top);
		// skyTopY is the horizon row at design y 60, and botY is design y −46, above it. The
		// gradient reaches its top stop at botY and is clamped there further up.
		int skyTopY = (int)Close(0f, 60f).Y + Up;
		int botY = (int)Close(0f, -46f).Y + Up;
		for (int y = 0; y <= skyTopY; y++)
		{
			for (int x = 0; x < w; x++)
			{
				// east is 0 across the left half and rises to 0.6 at the right edge.
				p.Put(x, y, SkyAt((float)(skyTopY - y) / System.Math.Max(1, skyTopY - botY),
					Mathf.Clamp((x - w * 0.5f) / (w * 0.5f), 0f, 1f) * 0.6f, x, y));
			}
		}
		Vector2 moon = Close(48f, 52f) + new Vector2(0f, Up);
		MoonDisc(p, moon.X, moon.Y, Close(33f), 31);
		Hills(p, skyTopY, Close(9f), 0f, 3);
		Mirror(p, skyTopY, moon.X, Close(33f), botY, w * 0.5f, 33);
		// The crust's feet row (design y 82) and centre x (74) match the feet point PaintClose
		// stands the sprite on, so the plates converge under it.
		Crust(p, skyTopY, (int)Close(0f, 82f).Y + Up, Close(74f, 0f).X, Close(18f),
			3f * Close(22f) * Close(22f), 35);
		_close1 = p.Texture();
		// Stars fall above design y 30, shifted down by Up like the rest of the canvas.
		var rng = new System.Random(37);
		_stars1 = new Vector2[34];
		for (int k = 0; k < _stars1.Length; k++)
		{
			_stars1[k] = new Vector2(rng.Next(w), rng.Next(
				System.Math.Max(1, (int)(Close(0f, 30f).Y + Up))));
		}
	}

	private void BakeStage()
	{
		Vector2I o = _o2;
		int horizon = o.Y + Horizon;
		// PanMax plus four columns wider than the view, so the panned sky region never leaves the
		// texture.
		int cols = _width2 + (int)PanMax + 4;
		int rows = _height2;
		var p = new Pic(cols, rows);
		// The warm, eastern part of the sky starts 120 columns right of the origin.
		float skyW = o.X + 120;
		for (int y = 0; y <= horizon; y++)
		{
			for (int x = 0; x < cols; x++)
			{
				p.Put(x, y, SkyAt((float)(horizon - y) / System.Math.Max(1, horizon),
					Mathf.Clamp((x - skyW) / (cols - skyW), 0f, 1f), x, y));
			}
		}
		Vector2 moon = new(o.X + 40, horizon - 6);
		MoonDisc(p, moon.X, moon.Y, 11, 41);
		Hills(p, horizon, 9f, -o.X, 7);
		Mirror(p, horizon, moon.X, 11, 0f, skyW, 43);
		_sky2 = p.Texture();
		// The crust is wider than the view by however far the ground
		// scrolls at the bottom row.
		float carry = 360f;
		float down = (rows - horizon) / (float)(o.Y + Lane - horizon);
		var slab = new Pic(_width2 + (int)PanMax + (int)(carry * down) + 8,
			rows - horizon);
		_crustTop = horizon;
		// The slab's horizon is its row 0 and its feet row is the lane, with plates converging on
		// the racer's x.
		Crust(slab, 0, o.Y + Lane - horizon, o.X + RacerX, 13f, 3600f, 45);
		_crust2 = slab.Texture();
		var rng = new System.Random(47);
		_stars2 = new Vector2[22];
		for (int k = 0; k < _stars2.Length; k++)
		{
			// Stars fill only the top two fifths of the sky.
			_stars2[k] = new Vector2(rng.Next(cols), rng.Next(System.Math.Max(1, horizon * 2 / 5)));
		}
	}

	// --- the close beat ------------------------------------------------

	private float Rise(float t)
		=> Mathf.Round(Up * (1f - SignatureArt.EaseBoth((t - CloseFrom) / .37f)));

	/// <summary>
	/// Outside the first 0.1 s after release the offset is (0, 1). Inside it, a Jolt alternates +1
	/// and −1 horizontally at 30 steps.
	/// </summary>
	public override Vector2I CloseView(float t)
	{
		float since = t - ReleaseAt;
		if (since < 0f || since >= .1f)
		{
			return new Vector2I(0, 1);
		}
		// A small horizontal hit-stop at the release.
		return new Vector2I(Jolt((SignatureArt.Step(t, 30) % 2 == 0) ? 1 : -1), 1);
	}

	/// <summary>
	/// Paints back to front: the rising sky, twinkling stars, the pose's reflection and streaks,
	/// the rim-lit body, the per-look flourish, then the thrown bone after release.
	/// </summary>
	public override void PaintClose(CanvasItem c, float t)
	{
		var pen = Pen(c);
		// Everything is offset by rise, which eases from Up down to 0 over 0.37 s from CloseFrom,
		// so the scene slides up into place.
		float rise = Rise(t);
		var up = new Vector2(0f, rise);
		c.DrawTexture(_close1, up - new Vector2(0f, Up));
		foreach (Vector2 s in _stars1)
		{
			if (SpeedFx.Hash((int)s.X, SignatureArt.Step(t, 6) + (int)s.Y) > .2f)
			{
				Vector2 at = (s + up - new Vector2(0f, Up)).Floor();
				pen.Dot(at, new Color(1, 1, 1, 0.6f));
			}
		}
		(int f, bool cast, bool arms) = ClosePose(t);
		Rect2 b = Sprite.Bounds();
		Vector2 feet = Close(74, 82) + up;
		// Puts the bounding-box centre x on feet.X and the bounding-box bottom on feet.Y.
		Vector2 spot = new Vector2(Mathf.Floor(feet.X - b.GetCenter().X), feet.Y - b.End.Y);
		// Maps a sprite-local point to canvas space, mirroring x across the sprite width when the
		// pose is flipped.
		Vector2 Px(Vector2 q) => spot + (arms ? new Vector2(Sprite.Size.X - 1 - q.X, q.Y) : q);
		// After release the bone is drawn on its own, so the body uses the bone-free split.
		var body = cast ? _rest : Sprite;
		// The reflection in the salt, flipped about the feet.
		c.DrawSetTransform(new Vector2(0, 2 * feet.Y), 0, new Vector2(1, -1));
		body.Draw(c, f, spot, SignatureArt.Rgb(150, 132, 186) with { A = .55f }, arms: arms);
		c.DrawSetTransform(Vector2.Zero);
		// Drifting streaks over the reflection.
		for (int k = 0; k < 4; k++)
		{
			float ry = feet.Y + 3 + k * Close(4f) + Mathf.PosMod(t * 14f, Close(4f));
			pen.Line((new Vector2(spot.X - 4, ry)).Floor(),
				(new Vector2(spot.X + Sprite.Size.X + 4, ry)).Floor(),
				SignatureArt.Mix(SkyStops[3], Salt, .3f) with { A = .6f });
		}
		// Two sheen passes offset left and up make the moonlit rim before the body fill covers
		// their centre.
		body.Draw(c, f, spot + new Vector2(-1, 0), MoonLit, sheen: true, arms: arms);
		body.Draw(c, f, spot + new Vector2(0, -1), Moon with { A = .8f }, sheen: true, arms: arms);
		body.Draw(c, f, spot, SignatureArt.Rgb(204, 194, 226), arms: arms);
		if (!_look.Skilled)
		{
			// The tear shows from 0.36 to 0.70 s, falling 30 pixels per second and stopping 7
			// pixels below the eye.
			float e = t - .36f;
			if (e > 0 && e < .34f)
			{
				// A tear bead falling from the eye.
				var drip = (Px(_look.Eye) + new Vector2(0, 2) + new Vector2(0, Mathf.Min(7f, e * 30f))).Floor();
				pen.Dot(drip, Tear);
				pen.Dot(drip + new Vector2(0, -1), Colors.White with { A = .8f });
			}
		}
		else
		{
			// Over 0.34 to 0.54 s the glint moves from 7 pixels before the bone centre to 7 past
			// it, along the line from the frame centre through the bone centre.
			float held = (t - .34f) / .2f;
			if (held > 0 && held < 1 && _bone[f].Count > 0)
			{
				// A glint running along the held bone.
				Vector2 r = _boneMid[f] - Sprite.Bounds(f).GetCenter();
				Vector2 u = r.Normalized();
				pen.Sparkle(Px(_boneMid[f] + u * (held - .5f) * 14).Floor(),
					3 + SignatureArt.Step(t, 16) % 2, Colors.White, MoonLit, Moon);
			}
			float lift = t - 0.56f;
			if (lift > 0 && lift < .12f)
			{
				pen.Sparkle(Px(_look.Eye).Floor(), 2, SignatureArt.Rgb(255, 120, 90), Colors.White);
			}
		}
		// The bone leaves from the release-frame bone centre, moving right at Close(150) per
		// second with extra acceleration and rising Close(60) per second.
		float since = t - ReleaseAt;
		if (since >= 0)
		{
			Vector2 at = spot + _boneMid[_look.Release]
				+ new Vector2(Close(150f) * since + Close(40f) * since * since, -Close(60f) * since);
			DrawBone(c, pen, at, since * _look.Spin, 1f);
		}
	}

	/// <summary>
	/// After release it returns follow-through frames, during the wind-up the Wind frames spread
	/// evenly up to ReleaseAt, and before that the idle loop. cast means the bone is gone from the
	/// hand, and arms flips the sprite.
	/// </summary>
	private (int f, bool cast, bool arms) ClosePose(float t)
	{
		if (t >= ReleaseAt)
		{
			// Follow-through frames that don't split cleanly fall back on
			// the release frame.
			int i = System.Math.Min(_look.Follow.Length - 1,
				SignatureArt.Step(t - ReleaseAt, 20));
			int f = _look.Follow[i];
			return Clean(f) ? (f, true, false) : (_look.Release, true, false);
		}
		if (t >= Windup)
		{
			// Marowak's period is 0.2 / 4 = 0.05 s per frame. Min keeps the last frame if rounding
			// runs past the end.
			float period = (ReleaseAt - Windup) / _look.Wind.Length;
			return (_look.Wind[System.Math.Min(_look.Wind.Length - 1,
				(int)((t - Windup) / period))], false, false);
		}
		// PosMod keeps the idle index in range even for negative steps.
		int idle = Mathf.PosMod(SignatureArt.Step(t, _look.Fps), _look.Idle);
		// Cubone looks the other way while the tear falls.
		bool sparkle = !_look.Skilled && t > .26f && t < .58f;
		return (idle, false, sparkle);
	}

	/// <summary>The thrown bone, turned about its middle, with streak
	/// ticks trailing both ends.</summary>
	private void DrawBone(CanvasItem c, PixelPen pen, Vector2 at, float angle,
		float alpha)
	{
		// Always draws the release frame's bone, turned by angle about its centre so the centre
		// lands on at.
		int f = _look.Release;
		Vector2 mid = _boneMid[f];
		// Streak ticks just past the bone's reach, so they stand off its
		// ends rather than run into them.
		float reach = _boneReach + 1f;
		// Two fans at opposite ends, each of six dots trailing back 0.22 rad apart and fading from
		// 0.7 to 0.2 of alpha.
		foreach (float phase in new[] { angle, angle + Mathf.Pi })
		{
			for (int k = 0; k < 6; k++)
			{
				Vector2 length = Vector2.FromAngle(phase - k * 0.22f) * reach;
				pen.Dot((at + length).Floor(),
					new Color(1, 1, 1, alpha * (0.7f - k * .1f)));
			}
		}
		_thrown.DrawTurned(c, f, (at - mid).Floor(), new Color(1, 1, 1, alpha), angle, at.Floor());
	}

	// --- the fact card -------------------------------------------------

	private const float HitAt = 1.42f;
	/// <summary>
	/// Cubone's catch runs on 0.17 s past CatchAt: skull, bounce, then hand.
	/// </summary>
	private const float CatchAt = 2.14f;

	/// <summary>
	/// The rival drifts left at 8 pixels per second, then accelerates away after the hit. Half a
	/// second after HitAt it is a further 15 + 6.5 = 21.5 pixels back.
	/// </summary>
	private static float RivalX(float t)
	{
		float pre = 252 - 8 * (t - StageFrom);
		float post = Mathf.Max(0f, t - HitAt);
		return pre - 30 * post - 26 * post * post;
	}

	private Vector2 BoneAt(float t)
	{
		// Key points of the flight, joined by a Hermite spline: out over
		// the lane, onto the rival's head, up and back, then the catch.
		var ps = new List<(float, Vector2)>
		{
			(.85f, new Vector2(86, 78)),
			(StageFrom, new Vector2(140, 76)),
			(HitAt, RivalHead(HitAt)),
			(1.66f, RivalHead(1.66f) + new Vector2(-22, _look.Skilled ? -40 : -54)),
			(1.84f, new Vector2(170, Lane - (_look.Skilled ? 64 : 80))),
		};
		if (_look.Skilled)
		{
			ps.Add((CatchAt, Hand(CatchAt)));
		}
		else
		{
			ps.Add((CatchAt, Skull(CatchAt)));
			ps.Add((CatchAt + .09f, Skull(CatchAt) + new Vector2(10, -16)));
			ps.Add((CatchAt + .17f, Hand(CatchAt + .17f)));
		}
		// A copy of the last key 0.2 s later holds the bone still there and gives the final
		// segment an end tangent.
		ps.Add((ps[^1].Item1 + .2f, ps[^1].Item2));
		int i = 0;
		// Before the first key segment 0 is used, and past the last key the final segment is used,
		// with u clamped.
		while (i < ps.Count - 2 && t > ps[i + 1].Item1)
		{
			i++;
		}
		(float t1, Vector2 p1) = ps[i];
		(float t2, Vector2 p2) = ps[i + 1];
		// Each tangent is the slope between the neighbouring keys on either side, falling back to
		// the segment's own end at the ends of the list.
		Vector2 m1 = (p2 - (i > 0 ? ps[i - 1].Item2 : p1)) / (t2 - (i > 0 ? ps[i - 1].Item1 : t1));
		Vector2 m2 = ((i + 2 < ps.Count ? ps[i + 2].Item2 : p2) - p1)
			/ ((i + 2 < ps.Count ? ps[i + 2].Item1 : t2) - t1);
		float u = Mathf.Clamp((t - t1) / (t2 - t1), 0f, 1f);
		float span = t2 - t1;
		// Cubic Hermite basis: u 0 gives p1 and u 1 gives p2. The per-second tangents are scaled
		// by span.
		float h00 = 2 * u * u * u - 3 * u * u + 1;
		float h10 = u * u * u - 2 * u * u + u;
		float h01 = -2 * u * u * u + 3 * u * u;
		float h11 = u * u * u - u * u;
		return h00 * p1 + h10 * span * m1 + h01 * p2 + h11 * span * m2;
	}

	/// <summary>
	/// Until the catch ends it loops clean idle frames, drawn without the bone while the bone
	/// flies. After that it loops every idle frame with the bone in hand.
	/// </summary>
	private (int f, bool clean) StagePose(float t)
	{
		if (t < CatchAt + (_look.Skilled ? 0f : .17f))
		{
			return (_clean[Mathf.PosMod(SignatureArt.Step(t, _look.Fps), _clean.Length)], true);
		}
		return (Mathf.PosMod(SignatureArt.Step(t, _look.Fps), _look.Idle), false);
	}

	private Vector2 Hand(float t)
	{
		(int f, _) = StagePose(t);
		// Falls back to the first clean frame so _boneMid is always a real bone centre.
		int g = Clean(f) ? f : _clean[0];
		return RacerAt(t) - new Vector2(Sprite.Bounds().GetCenter().X, Sprite.Bounds().End.Y)
			+ _boneMid[g];
	}

	/// <summary>
	/// A point 42 percent across the sprite's bounding box on its top row, placed in stage space
	/// around the racer's feet.
	/// </summary>
	private Vector2 Skull(float t)
	{
		Rect2 b = Sprite.Bounds();
		return RacerAt(t) - new Vector2(b.GetCenter().X, b.End.Y)
			+ new Vector2(b.Position.X + b.Size.X * 0.42f, b.Position.Y + 1);
	}

	private float _k = 1f;
	// Farthest reach of any bone pixel from the bone's centre on the
	// release frame.
	private float _boneReach;

	/// <summary>
	/// Pans right to PanMax between 1.08 and 1.42 s and back between 1.62 and 2.02 s. The two eases
	/// cancel outside those spans.
	/// </summary>
	private static float Pan(float t)
		=> Mathf.Round(PanMax * (SignatureArt.EaseBoth((t - 1.08f) / .34f)
			- SignatureArt.EaseBoth((t - 1.62f) / .4f)));

	/// <summary>
	/// The head sits 12·_k right of and 34·_k above the rival's feet.
	/// </summary>
	private Vector2 RivalHead(float t) => new(RivalX(t) + 12 * _k, RivalLane - 34 * _k);

	/// <summary>
	/// After 2.7 s the racer leaves. Half a second later it is 30 + 130 = 160 pixels on, bobbing 0
	/// to 2 pixels throughout.
	/// </summary>
	private static Vector2 RacerAt(float t)
	{
		// Steady in the lane, then away at speed once the catch is done.
		float xw = RacerX;
		float since = t - 2.7f;
		if (since > 0)
		{
			xw += 60 * since + 520 * since * since;
		}
		float bob = Mathf.Round(Mathf.Abs(Mathf.Sin(t * 12f)) * 2f);
		return new Vector2(xw, Lane - bob);
	}

	/// <summary>How far the ground has scrolled by this time.</summary>
	private static float Along(float t) => (t - StageFrom) * Speed;

	public override Vector2I StageView(float t)
	{
		// One jolt on the hit, and a small vertical nick as Cubone's bone
		// lands; the rest of the time the camera is level.
		float at = t - HitAt;
		float caught = t - CatchAt;
		// For 0.12 s after the hit, the jolt alternates ±2 horizontally and adds 1 vertically on
		// every third step.
		if (at >= 0 && at < .12f)
		{
			return new Vector2I(Jolt((SignatureArt.Step(t, 30) % 2) == 0 ? 2 : -2),
				Jolt((SignatureArt.Step(t, 30) % 3) == 0 ? 1 : 0));
		}
		if (!_look.Skilled && caught >= 0 && caught < .1f)
		{
			return new Vector2I(0, Jolt((SignatureArt.Step(t, 30) % 2) == 0 ? 1 : -1));
		}
		return Vector2I.Zero;
	}

	/// <summary>
	/// The card slides in from off screen left over 0.16 s and bulges 36 pixels right between 0.1
	/// and 0.34 s. From ExitFrom it slides right by a screen width over 0.2 s, and the sum passes
	/// through Snap.
	/// </summary>
	public override Vector2 CardShift(float t, Vector2 screen)
	{
		float since = t - CardFrom;
		return new Vector2(Snap(-(screen.X + 60f) * (1f - SignatureArt.EaseOut(since / .16f))
			+ 36f * Mathf.Sin(Mathf.Clamp((since - .1f) / .24f, 0f, 1f) * Mathf.Pi) * (since > .1f ? 1 : 0)
			+ screen.X * SignatureArt.EaseIn((t - ExitFrom) / .2f)), 0f);
	}

	/// <summary>
	/// Paints the sky, stars and row-scrolled crust, then the racer and rival reflections, the
	/// rival, the racer, the bone in flight, the hit and catch effects, and the salt kicked up on
	/// the exit.
	/// </summary>
	public override void PaintStage(CanvasItem c, float t)
	{
		var pen = Pen(c);
		Vector2 o = _o2;
		float pan = Pan(t);
		Vector2 Screen(Vector2 q) => o + q - new Vector2(pan, 0f);
		float along = Along(t);
		// Shifting the source region by pan scrolls the scene left as the camera pans right.
		c.DrawTextureRectRegion(_sky2, new Rect2(0, 0, _width2, _height2),
			new Rect2(pan, 0, _width2, _height2));
		foreach (Vector2 s in _stars2)
		{
			if (SpeedFx.Hash((int)s.X, SignatureArt.Step(t, 5) + (int)s.Y) > .35f)
			{
				pen.Dot((s - new Vector2(pan, 0f)).Floor(), Colors.White with { A = .5f });
			}
		}
		// The crust scrolls row by row, faster the nearer the row.
		int top = (int)_crustTop;
		float toLane = o.Y + Lane - top;
		// near is 1 at the lane, so that row moves at Speed; a row halfway down from the horizon
		// moves at half Speed.
		for (int y = top + 1; y < _height2; y++)
		{
			int row = y - top;
			float near = (row + .5f) / toLane;
			float x = Mathf.Round(along * near + pan);
			c.DrawTextureRectRegion(_crust2, new Rect2(0, y, _width2, 1),
				new Rect2(x, row, _width2, 1));
		}
		Vector2 rival = Screen(new Vector2(RivalX(t), RivalLane));
		(int f, bool clean) = StagePose(t);
		Rect2 b = Sprite.Bounds();
		Vector2 racer = Screen(RacerAt(t));
		Vector2 spot = (racer - new Vector2(b.GetCenter().X, b.End.Y)).Floor();
		var body = clean ? _rest : Sprite;
		// The racer reflects about the lane row and the rival about its own feet row.
		c.DrawSetTransform(new Vector2(0, 2 * (o.Y + Lane)), 0, new Vector2(1, -1));
		body.Draw(c, f, spot, SignatureArt.Rgb(150, 132, 186) with { A = .5f });
		c.DrawSetTransform(new Vector2(0, 2 * rival.Y), 0, new Vector2(1, -1));
		Rival(pen, t, rival, true);
		c.DrawSetTransform(Vector2.Zero);
		Rival(pen, t, rival, false);
		body.Draw(c, f, spot + new Vector2(1, 0), RimWarm with { A = .9f }, sheen: true);
		body.Draw(c, f, spot, SignatureArt.Rgb(232, 220, 236));
		// The skull flash shows from 2.14 to 2.26 s.
		if (!_look.Skilled && t >= CatchAt && t < 2.26f)
		{
			Sprite.Draw(c, f, spot, Colors.White with { A = Bright(.4f) }, sheen: true);
		}
		// The bone flies until the catch ends. Cubone's wobbles by up to half a radian on top of
		// the spin.
		if (t < CatchAt + (_look.Skilled ? 0f : .17f))
		{
			Vector2 at = Screen(BoneAt(t));
			float angle = t * _look.Spin + (_look.Skilled ? 0f : .5f * Mathf.Sin(t * 9f));
			DrawBone(c, pen, at, angle, 1f);
		}
		float hit = t - HitAt;
		if (hit >= 0 && hit < .36f)
		{
			// Burst frame 6 at the hit, advancing every 0.09 s and held at frame 9.
			Bone.Draw(c, 6 + System.Math.Min(3, (int)(hit / .09f)),
				Screen(RivalHead(HitAt)).Floor(), 48, false, 0, RacerX);
		}
		if (!_look.Skilled)
		{
			float caught = t - CatchAt;
			if (caught >= 0 && caught < .3f)
			{
				Bone.Draw(c, 6 + System.Math.Min(3, (int)(caught / .075f)),
					Screen(Skull(CatchAt)).Floor(), 48, false, 0, RacerX);
				for (int k = 0; k < 3; k++)
				{
					Vector2 ring = Vector2.FromAngle(t * 10 + k * Mathf.Tau / 3) * new Vector2(9, 3);
					pen.Sparkle((Screen(Skull(t)) + new Vector2(0, -6) + ring).Floor(), 1,
						SignatureArt.Rgb(255, 236, 140));
				}
			}
		}
		else
		{
			float caught = t - CatchAt;
			if (caught >= 0 && caught < .14f)
			{
				pen.Sparkle(Screen(Hand(t)).Floor(), 4 - (int)(caught / .05f), Colors.White, Glitter);
			}
		}
		// Salt kicked up behind the racer as she leaves.
		float away = t - 2.7f;
		if (away > 0)
		{
			for (int k = 0; k < 6; k++)
			{
				// Six puffs cycle over a third of a second, staggered by a sixth, growing from 2
				// to 5 pixels as they fade.
				float u = Mathf.PosMod(away * 3f + k / 6f, 1f);
				Vector2 drop = (racer + new Vector2(-10 - u * 40, -u * 8 - k % 2 * 3)).Floor();
				float r = 2f + u * 3f;
				pen.Disc(drop, r, Salt with { A = 0.7f * (1f - u) });
			}
		}
	}

	/// <summary>
	/// Skips drawing once the feet are more than 60 pixels off the left edge.
	/// </summary>
	private void Rival(PixelPen pen, float t, Vector2 feet, bool mirrored)
	{
		if (feet.X < -60)
		{
			return;
		}
		float since = t - HitAt;
		bool flinch = since >= 0 && since < .06f;
		// dip rises and falls once over 0.32 s after the hit. The stride step drops from 14 to 8
		// after 0.1 s.
		float dip = since > 0 && since < .32f ? Mathf.Sin(since / .32f * Mathf.Pi) : 0f;
		int step = SignatureArt.Step(t, since > .1f ? 8 : 14) % 2;
		Vector2 mid = feet + new Vector2(0, -Mathf.Round(19 * _k)
			- Mathf.Round(Mathf.Abs(Mathf.Sin(t * 13f + 1f)) * 2f));
		if (mirrored)
		{
			// The reflection is the runner's own silhouette.
			Runner(pen, mid, step, dip, SignatureArt.Rgb(70, 58, 100) with { A = .55f });
			return;
		}
		// Three passes: a warm rim offset right, a cool rim offset up, then the body. A flinch
		// turns all three white for 0.06 s.
		foreach ((Vector2 d, Color c) in new (Vector2, Color)[]
		{
			(new Vector2(1, 0), flinch ? Colors.White : RimWarm),
			(new Vector2(0, -1), flinch ? Colors.White : RimTop),
			(Vector2.Zero, flinch ? Colors.White : Body),
		})
		{
			Runner(pen, mid + d, step, dip, c);
		}
		if (!flinch)
		{
			// The eye is white just before the hit and gold after it, and two pixels wide when _k
			// is over 0.8.
			pen.Dot((mid + new Vector2(16, -16 - dip * 4) * _k).Floor(),
				since > .06f ? SignatureArt.Rgb(255, 220, 120) : Colors.White,
				_k > .8f ? 2 : 1);
		}
		if (since > .08f && since < .9f)
		{
			for (int k = 0; k < 3; k++)
			{
				Vector2 ring = Vector2.FromAngle(t * 9 + k * Mathf.Tau / 3) * new Vector2(10, 3);
				pen.Sparkle((mid + new Vector2(12, -30f) * _k + ring).Floor(), 1, SignatureArt.Rgb(255, 236, 140));
			}
		}
	}

	/// <summary>
	/// reel tips the head and ears back. Offsets scale by _k, and line widths never drop below 1.
	/// </summary>
	private void Runner(PixelPen pen, Vector2 mid, int step, float reel, Color color)
	{
		float k = _k;
		Vector2 P(float x, float y) => mid + new Vector2(x, y) * k;
		int W(int w) => System.Math.Max(1, Mathf.RoundToInt(w * k));
		Vector2 head = P(13 - reel * 7, -14 - reel * 3);
		// Body and head, then the two ears.
		pen.Oval(mid, new Vector2(12, 10) * k, color);
		pen.Disc(head, 8f * k, color);
		pen.Line(head + new Vector2(-3, -5) * k, head + new Vector2(-9 - reel * 4, -21) * k, color, W(3));
		pen.Line(head + new Vector2(2, -6) * k, head + new Vector2(2 - reel * 6, -22) * k, color, W(3));
		// Tail behind, fore arm swinging with the step.
		pen.Line(P(-10, 0), P(-21, 4), color, W(3));
		pen.Line(P(8, 0), P(15, step == 0 ? 6 : -3), color, W(3));
		// Hind leg behind, fore leg in front.
		pen.Line(P(-4, 7), P(step == 0 ? -12 : 2, 19f), color, W(4));
		pen.Line(P(4, 7), P(step == 0 ? 9 : 0, 19f), color, W(4));
	}

	/// <summary>
	/// Brief brightness pulses at the release (0.03 s), the hit (0.04 s) and, for Cubone, the skull
	/// catch (0.03 s).
	/// </summary>
	public override float Flash(float t)
	{
		if (t >= ReleaseAt && t < ReleaseAt + .03f)
		{
			return Bright(.15f);
		}
		if (t >= HitAt && t < HitAt + .04f)
		{
			return Bright(.3f);
		}
		// The caught bone off the skull: lighter for the softer cut.
		if (!_look.Skilled && t >= CatchAt && t < CatchAt + .03f)
		{
			return Bright(.15f);
		}
		return 0f;
	}

	/// <summary>A small off-screen canvas for baking scenery; unset
	/// cells stay transparent.</summary>
	private sealed class Pic
	{
		public readonly int W;
		public readonly int H;
		private readonly Color[] _px;
		private readonly bool[] _set;

		/// <summary>
		/// 4×4 ordered-dither matrix. Dither passes about k of the cells in each tile; for example,
		/// k 0.5 passes the 8 cells valued 0 to 7.
		/// </summary>
		private static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

		public Pic(int w, int h)
		{
			W = w;
			H = h;
			_px = new Color[w * h];
			_set = new bool[w * h];
		}

		/// <summary>
		/// Writes outside the canvas are dropped, so shapes may hang off the edges.
		/// </summary>
		public void Put(int x, int y, Color c)
		{
			if (x < 0 || y < 0 || x >= W || y >= H)
			{
				return;
			}
			_px[y * W + x] = c;
			_set[y * W + x] = true;
		}

		/// <summary>
		/// Returns null both outside the canvas and for unset cells.
		/// </summary>
		public Color? Get(int x, int y)
		{
			if (x >= 0 && y >= 0 && x < W && y < H && _set[y * W + x])
			{
				return _px[y * W + x];
			}
			return null;
		}

		public static bool Dither(int x, int y, float k) => k * 16f > Bayer[(y & 3) * 4 + (x & 3)];

		/// <summary>
		/// Fills cells whose centres fall inside the ellipse.
		/// </summary>
		public void Oval(float cx, float cy, float rx, float ry, Color c)
		{
			for (int y = (int)Mathf.Floor(cy - ry); y <= (int)Mathf.Ceil(cy + ry); y++)
			{
				for (int x = (int)Mathf.Floor(cx - rx); x <= (int)Mathf.Ceil(cx + rx); x++)
				{
					float nx = (x + .5f - cx) / rx;
					float ny = (y + .5f - cy) / ry;
					if (nx * nx + ny * ny <= 1f)
					{
						Put(x, y, c);
					}
				}
			}
		}

		/// <summary>
		/// Copies only the set cells into the bake.
		/// </summary>
		public ImageTexture Texture()
		{
			var bake = new SignatureArt.Bake(W, H);
			for (int y = 0; y < H; y++)
			{
				for (int x = 0; x < W; x++)
				{
					if (_set[y * W + x])
					{
						bake.Put(x, y, _px[y * W + x]);
					}
				}
			}
			return bake.Texture();
		}
	}
}
