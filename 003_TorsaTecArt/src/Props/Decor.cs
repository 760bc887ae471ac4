using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TorsaTec.Art.Geometry;
using static TorsaTec.Art.Geometry.Shapes;

namespace TorsaTec.Art.Props;

/// <summary>
/// The little dressings of a settlement's everyday life: post-boxes, benches and planters,
/// barrels and crates, wells and fountains, farm and camp kit, beach and harbour kit, lanterns
/// and snowmen.
///
/// Every piece stands on the ground in a local frame (x to the right, y up, z the direction the
/// piece faces), in metres.
/// </summary>
public static class Decor
{
	/// <summary>
	/// How much room a decoration needs around its anchor, so the town scatterer can ask it
	/// without each caller guessing.
	/// </summary>
	public static float Room(string kind) => kind switch
	{
		"mailbox" => 0.5f,
		"bench" => 1.2f,
		"planter" => 0.9f,
		"barrels" => 1.3f,
		"crates" => 1.2f,
		"well" => 1.4f,
		"fountain" => 2.4f,
		"bin" => 0.45f,
		"hay" => 1.7f,
		"picnic" => 1.4f,
		"campfire" => 2.2f,
		"scarecrow" => 1.0f,
		"umbrella" => 1.6f,
		"deckchair" => 0.8f,
		"lifebuoy" => 0.6f,
		"rowboat" => 2.3f,
		"buoys" => 3.2f,
		"lantern" => 0.5f,
		"surfboards" => 1.3f,
		"snowman" => 0.8f,
		_ => throw new ArgumentException($"no decoration called '{kind}'", nameof(kind)),
	};

	/// <summary>
	/// Must list exactly the kinds that Room and Place accept; a name here missing from either
	/// switch throws ArgumentException when it is used.
	/// </summary>
	public static readonly string[] Kinds =
	{
		"mailbox", "bench", "planter", "barrels", "crates", "well", "fountain", "bin", "hay", "picnic",
		"campfire", "scarecrow", "umbrella", "deckchair", "lifebuoy", "rowboat", "buoys", "lantern",
		"surfboards", "snowman",
	};

	/// <summary>
	/// Unknown kinds throw rather than draw nothing. An unknown region falls back to the default
	/// flavour instead, so a region typo still builds a piece.
	/// </summary>
	public static void Place(string kind, ArtMesh m, Vector3 at, float yaw, Rng rng, string region = "kanto")
	{
		var f = new Frame(at, yaw);
		var fl = Flavour.For(region);
		switch (kind)
		{
			case "mailbox": Mailbox(m, f, fl, rng); break;
			case "bench": Bench(m, f, fl, rng); break;
			case "planter": Planter(m, f, fl, rng); break;
			case "barrels": Barrels(m, f, fl, rng); break;
			case "crates": Crates(m, f, fl, rng); break;
			case "well": Well(m, f, fl, rng); break;
			case "fountain": Fountain(m, f, fl, rng); break;
			case "bin": Bin(m, f, fl); break;
			case "hay": Hay(m, f, rng); break;
			case "picnic": Picnic(m, f, fl, rng); break;
			case "campfire": Campfire(m, f, rng); break;
			case "scarecrow": Scarecrow(m, f, fl, rng); break;
			case "umbrella": Umbrella(m, f, fl, rng); break;
			case "deckchair": Deckchair(m, f, fl, rng); break;
			case "lifebuoy": Lifebuoy(m, f, fl); break;
			case "rowboat": Rowboat(m, f, fl, rng); break;
			case "buoys": Buoys(m, f, rng); break;
			case "lantern": Lantern(m, f, fl, rng); break;
			case "surfboards": Surfboards(m, f, fl, rng); break;
			case "snowman": Snowman(m, f, rng); break;
			default: throw new ArgumentException($"no decoration called '{kind}'", nameof(kind));
		}
	}

	/// <summary>A polygon face, wound so `outward` faces the viewer.</summary>
	static void Face(Surface s, Vector3 outward, float tone, IReadOnlyList<Vector3> pts,
		IReadOnlyList<Vector2> uvs = null, float mat = 0f)
	{
		// Drop repeated points, so a face that collapses at one end is still a clean polygon.
		var p = new List<Vector3>(4);
		var u = new List<Vector2>(4);
		for (int i = 0; i < pts.Count; i++)
		{
			// Consecutive points closer than 1e-4 m (squared distance 1e-8) are merged, so a quad
			// whose two keel points meet at the bow becomes a triangle.
			if (p.Count > 0 && Vector3.DistanceSquared(p[p.Count - 1], pts[i]) < 1e-8f) continue;
			p.Add(pts[i]);
			u.Add(uvs != null ? uvs[i] : Vector2.Zero);
		}
		// Also closes the loop: a last point equal to the first would give a zero-length edge.
		if (p.Count > 2 && Vector3.DistanceSquared(p[0], p[p.Count - 1]) < 1e-8f)
		{
			p.RemoveAt(p.Count - 1);
			u.RemoveAt(u.Count - 1);
		}
		// Fewer than three distinct points is no polygon, so the face is skipped silently rather
		// than emitting a degenerate facet.
		if (p.Count < 3) return;

		var nsum = Vector3.Zero;
		// Summing cross products of consecutive vertices gives twice the polygon's area vector
		// (Newell's method). Its direction is independent of where the vertices sit, so the
		// winding test works for faces far from the origin.
		for (int i = 0; i < p.Count; i++) nsum += Vector3.Cross(p[i], p[(i + 1) % p.Count]);
		// Points and UVs are reversed together so each vertex keeps its own UV.
		if (Vector3.Dot(nsum, outward) < 0) { p.Reverse(); u.Reverse(); }
		// UVs are passed on only if the caller gave them; otherwise the zero-filled list is
		// discarded.
		Facet(s, p, tone, null, 0.55f, uvs == null ? null : u, 0f, mat);
	}

	/// <summary>
	/// A capped cylinder between two points; either cap can be left off, and the caps can be
	/// given their own surface.
	/// </summary>
	static void Drum(Surface s, Vector3 a, Vector3 b, float ra, float rb, int sides,
		float tone = .5f, bool capA = true, bool capB = true, Surface caps = null)
	{
		Tube(s, new[] { a, b }, new[] { ra, rb }, sides, _ => tone);
		var axis = Norm(b - a);
		// The cap at a points back along the axis and the one at b forwards, each shaded slightly
		// darker or lighter than the side.
		if (capA) Disc(caps ?? s, a, -axis, ra, sides, tone - .06f);
		if (capB) Disc(caps ?? s, b, axis, rb, sides, tone + .08f);
	}

	// ---------------- post box ----------------

	static void Mailbox(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		var wood = m.Surf(fl.Wood);
		var paint = m.Surf(fl.Trim);
		// The lean offsets x at the top of the post only. Every part above the post reuses it, so
		// the box stays centred on the leaning post.
		var lean = rng.Uniform(-.03, .03);                    // Square, but not quite plumb
		f.Beam(wood, f.P(0, -.30f, 0), f.P(lean, 1.02f, 0), .13f, .13f, .45f);
		// Body with a half barrel lid on top, base set a plinth wider than the pipe so it reads as
		// a fitting rather than a pole through it.
		f.Box(wood, lean, 1.04f, 0, .20f, .025f, .36f, .42f);
		f.Box(paint, lean, 1.22f, 0, .17f, .16f, .32f, .55f);
		var e0 = f.P(lean, 1.38f, -.32f);
		var e1 = f.P(lean, 1.38f, .32f);
		Tube(paint, new[] { e0, e1 }, new float[] { .17f, .17f }, 8, _ => .6f);
		Disc(paint, e0, -f.F, .17f, 8, .45f);
		// The front disc is pushed .012 m forward so it does not z-fight with the door box set at
		// about the same depth.
		Disc(paint, e1 + f.F * .012f, f.F, .17f, 8, .5f);
		// The door and its slot.
		f.Box(paint, lean, 1.22f, .326f, .165f, .155f, .008f, .46f);
		f.Box(m.Surf("metal"), lean, 1.30f, .342f, .035f, .02f, .012f, .65f);
		// A flag on the side, either raised or lowered.
		var side = m.Surf("paint_yellow");
		var sx = lean + .185f;
		// The flag is either raised upright or lowered horizontal; both hang at the same side
		// offset sx, just outside the half-width .17 of the box.
		if (rng.Next() < .5f)
		{
			f.Beam(side, f.P(sx, 1.16f, -.10f), f.P(sx, 1.62f, -.10f), .030f, .030f, .55f);
			f.Box(side, sx, 1.55f, -.2f, .012f, .065f, .10f, .6f);
		}
		else
		{
			f.Beam(side, f.P(sx, 1.20f, -.12f), f.P(sx, 1.20f, .24f), .030f, .030f, .55f);
			f.Box(side, sx, 1.20f, .17f, .012f, .08f, .065f, .6f);
		}
	}

	// ---------------- bench ----------------

	static void Bench(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		var frame = m.Surf(fl.Frame);
		var wood = m.Surf(fl.Wood);
		// Two iron ends, each with legs, a seat rail and an arm, with a row of slats between.
		foreach (var x in new[] { -.86f, .86f })
		{
			f.Beam(frame, f.P(x, 0, .21f), f.P(x, .55f, .17f), .07f, .07f, .4f);
			f.Beam(frame, f.P(x, 0, -.18f), f.P(x, 1.06f, -.34f), .07f, .07f, .4f);
			f.Beam(frame, f.P(x, .50f, .23f), f.P(x, .50f, -.24f), .06f, .06f, .4f);
			f.Beam(frame, f.P(x, .80f, .23f), f.P(x, .80f, -.30f), .07f, .05f, .48f);
			f.Beam(frame, f.P(x, .55f, .20f), f.P(x, .80f, .21f), .05f, .05f, .4f);
		}
		foreach (var z in new[] { -.17f, 0f, .17f })
			f.Box(wood, 0, .57f, z, 1, .025f, .068f, .56f, rng);
		// Back slats lean back a little.
		var tilt = Norm(f.D(0, 1, -.15f));
		// Each back slat's z follows the back post, which runs from z -.18 at the ground to -.34
		// at 1.06 m, plus .06 to sit in front of it. At h .76 that gives -.18 - .16*.76/1.06 + .06
		// ≈ -.235.
		foreach (var h in new[] { .76f, .96f })
		{
			var z = -.18f - .16f * h / 1.06f + .06f;
			// The up vector tilted by -.15 in z turns the slat's flat face to match the lean of
			// the back.
			f.Beam(wood, f.P(-1, h, z), f.P(1, h, z), .04f, .14f, .5f, up: tilt);
		}
	}

	// ---------------- planter ----------------

	/// <summary>A planter with two hedge clumps and a few flowers.</summary>
	static void Planter(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		f.Box(m.Surf(fl.Planter), 0, .27f, 0, .72f, .30f, .30f, .50f);
		f.Box(m.Surf(fl.Ledge), 0, .585f, 0, .77f, .035f, .35f, .6f);
		f.Box(m.Surf("shade"), 0, .625f, 0, .66f, .01f, .25f, .45f);
		var hedge = m.Surf("hedge");
		foreach (var x in new[] { -.47f, .47f })
			Bushes.Berry(hedge, rng, f.P(x, .55f, rng.Uniform(-.04, .04)), .27f, 9, false);
		var bloom = m.Surf(rng.Pick(new[] { "flowers_p", "flowers_y", "flowers_w" }));
		for (int i = 0; i < 5; i++)
			Plants.Flowers(bloom, rng, f.P(rng.Uniform(-.30, .30), .60f, rng.Uniform(-.17, .17)), .44f, 3);
	}

	// ---------------- barrels ----------------

	static void Barrel(ArtMesh m, Vector3 foot, Vector3 axis, float r, float h)
	{
		var wood = m.Surf("wood");
		var metal = m.Surf("metal");
		var prof = new[] { 0f, .20f, .50f, .80f, 1f };
		// The multipliers run symmetrically about t .5, so the barrel is widest at mid-height and
		// narrows to .86 of r at both ends. The end discs use the same .86 so they meet the
		// staves.
		var coop = new[] { .86f, .97f, 1f, .97f, .86f };      // Coopered: widest belly mid-height
		Tube(wood, prof.Select(t => foot + axis * (h * t)).ToArray(),
			coop.Select(k => r * k).ToArray(), 8, _ => .5f);
		foreach (var t in new[] { .14f, .86f })
		{
			var p = foot + axis * (h * t);
			// The hoops use .97 of r, which is the stave radius at t .20 and .80. At t .14 and .86
			// that stays just proud of the narrower wood.
			Tube(metal, new[] { p - axis * .035f, p + axis * .035f }, new[] { r * .97f, r * .97f }, 8, _ => .45f);
		}
		Disc(wood, foot, -axis, r * .86f, 8, .38f);
		Disc(m.Surf("wood_cut"), foot + axis * h, axis, r * .86f, 8, .52f);
	}

	static void Barrels(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		var from = new[] { (0f, 0f), (.8f, .12f), (.36f, -.72f) };
		// Int(2, 4) is treated as an exclusive upper bound wherever it indexes the three-entry
		// position arrays, so upright is 2 or 3.
		int upright = rng.Int(2, 4);
		for (int i = 0; i < upright; i++)
			Barrel(m, f.P(from[i].Item1 - .35f + rng.Uniform(-.05, .05), -.04f,
				from[i].Item2 + rng.Uniform(-.05, .05)), Up, .40f, 1.1f);
		if (rng.Next() < .4f)
		{
			var axis = Norm(f.D(1, 0, rng.Uniform(-.4, .4)));
			// The lying barrel's centre sits at y .314 + .40 radius in the middle, and it is
			// offset back by half its 1.1 m length so it lies centred on that point.
			Barrel(m, f.P(-.20f, .314f, .95f) - axis * .55f, axis, .40f, 1.1f);
		}
	}

	// ---------------- crates ----------------

	static void Crate(ArtMesh m, Frame f, Vector3 c, float s, float turn, Rng rng)
	{
		var wood = m.Surf("wood");
		var axis = Norm(f.R * MathF.Cos(turn) + f.F * MathF.Sin(turn));
		// Despite its name this is the horizontal axis perpendicular to the turned x axis;
		// together with axis and Up it forms the crate's frame.
		var up = Vector3.Cross(axis, Up);
		Box(wood, c, axis, Up, up, s, s, s, .52f, rng: rng, tv: .05f);
		// Corner bracing strips.
		foreach (var sx in new[] { -1, 1 })
			foreach (var sz in new[] { -1, 1 })
				Box(wood, c + axis * (sx * (s - .03f)) + up * (sz * (s - .03f)), axis, Up, up,
					.05f, s + .005f, .05f, .36f);
	}

	static void Crates(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		// n is 2 or 3, matching the three-entry position table.
		int n = rng.Int(2, 4);
		var at = new[] { (-.42f, 0f), (.42f, .04f), (.05f, -.82f) };
		for (int i = 0; i < n; i++)
			Crate(m, f, f.P(at[i].Item1, .36f, at[i].Item2), .38f, rng.Uniform(-.12, .12), rng);
		// The top crate sits at y 1.11, which is the lower crates' top (.36 + .38) plus its own
		// half-size .323 plus a .047 gap.
		Crate(m, f, f.P(rng.Uniform(-.15, .15), 1.11f, .02f), .323f, rng.Uniform(-.4, .4), rng);
	}

	// ---------------- well ----------------

	/// <summary>
	/// A village well with its gable over the roller: the kind of civic bone that fills a plaza in
	/// a way no amount of box furniture does.
	/// </summary>
	static void Well(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		var stone = m.Surf(fl.Stone);
		// The shaft, its lip, and the dark water inside
		Tube(stone, new[] { f.P(0, -.20f, 0), f.P(0, .83f, 0) }, new[] { .90f, .882f }, 12, _ => .5f);
		// Only the top of the lip is capped. The shade disc drawn just above it at radius .648 is
		// what reads as the opening.
		Drum(stone, f.P(0, .81f, 0), f.P(0, .95f, 0), .96f, .96f, 12, .56f, capA: false, capB: true);
		// The water isn't shiny here: in daylight this basin reads as a dark rim rather than a
		// reflection, and that's what makes the roller above it look like a frame.
		Disc(m.Surf("shade"), f.P(0, .96f, 0), Up, .648f, 12, .2f);

		// Two posts, the roller beam with its crank, and the ridge beam
		var wood = m.Surf(fl.Wood);
		foreach (var x in new[] { -.82f, .82f })
			f.Beam(wood, f.P(x, .65f, 0), f.P(x, 3.00f, 0), .14f, .14f, .45f);
		f.Beam(wood, f.P(-.94f, 2.15f, 0), f.P(.98f, 2.15f, 0), .11f, .11f, .50f);
		// The crank drops from the roller's right end and then turns outward. It sits .02 forward
		// so its beams do not coincide with the roller.
		f.Beam(wood, f.P(.98f, 2.15f, 0), f.P(.98f, 1.92f, .02f), .05f, .05f, .45f);
		f.Beam(wood, f.P(.98f, 1.92f, .02f), f.P(1.16f, 1.92f, .02f), .05f, .05f, .45f);
		f.Beam(wood, f.P(-.94f, 3.00f, 0), f.P(.94f, 3.00f, 0), .12f, .12f, .45f);

		// The rope and the bucket hanging from it
		var d = rng.Uniform(1.35, 1.6);
		f.Beam(m.Surf("rope"), f.P(0, 2.12f, 0), f.P(0, d + .3f, 0), .025f, .025f, .5f);
		// The bucket has only a bottom cap. The shade disc .05 below the rim stands for its
		// inside.
		Drum(m.Surf("wood"), f.P(0, d, 0), f.P(0, d + .30f, 0), .15f, .19f, 8, .5f, capA: true, capB: false);
		Disc(m.Surf("shade"), f.P(0, d + .25f, 0), Up, .17f, 8, .3f);

		// The gable roof: two sloped quads meeting at the ridge, each with its underside
		var roof = m.Surf(fl.Roof);
		foreach (int side in new[] { -1, 1 })
		{
			var q = new[] { f.P(-1.25f, 2.45f, side * .95f), f.P(1.25f, 2.45f, side * .95f),
				f.P(1.25f, 3.08f, 0), f.P(-1.25f, 3.08f, 0) };
			// V runs along the slope length, so roof texture keeps its scale whatever the pitch.
			float sl = Vector3.Distance(q[0], q[3]);
			var uv = new[] { new Vector2(0, sl), new Vector2(2.5f, sl), new Vector2(2.5f, 0), new Vector2(0, 0) };
			Face(roof, f.D(0, 1, side * .80f), .6f, q, uv);
			// The underside is the same quad dropped .06 m and facing the other way, so the roof
			// has thickness seen from below.
			Face(roof, f.D(0, -1, -side * .80f), .3f, q.Select(p => p - Up * .06f).ToArray(), uv);
		}
	}

	// ---------------- fountain ----------------

	/// <summary>
	/// A tiered stone fountain, the big-city square's centrepiece: three basins stepping up to a
	/// jet at the top, with streams arcing from the middle basin into the lower one.
	/// </summary>
	static void Fountain(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		var stone = m.Surf(fl.Ledge);
		var water = m.Surf("spring");

		// Foot pedestal and lower basin on a raised plinth
		Tube(stone, new[] { f.P(0, -.20f, 0), f.P(0, .52f, 0) }, new[] { 2.10f, 2.10f }, 16, _ => .48f);
		Drum(stone, f.P(0, .5f, 0), f.P(0, .64f, 0), 2.20f, 2.20f, 16, .56f, capA: false, capB: true);
		Disc(water, f.P(0, .65f, 0), Up, 1.94f, 16, .5f);

		// Tapering pedestal, then the mid basin and its column
		Tube(stone, new[] { f.P(0, .60f, 0), f.P(0, 1.20f, 0), f.P(0, 1.55f, 0) },
			new[] { .44f, .28f, .22f }, 10, _ => .5f);
		// This profile flares from the pedestal to the rim of the mid basin. The pedestal Tube
		// overlaps it between 1.50 and 1.55 so no gap shows.
		Tube(stone, new[] { f.P(0, 1.50f, 0), f.P(0, 1.62f, 0), f.P(0, 1.80f, 0) },
			new[] { .24f, .74f, .96f }, 12, _ => .52f);
		Disc(stone, f.P(0, 1.80f, 0), Up, .96f, 12, .58f);
		Disc(water, f.P(0, 1.81f, 0), Up, .86f, 12, .55f);

		// Column topping out in the floret basin
		Tube(stone, new[] { f.P(0, 1.80f, 0), f.P(0, 2.38f, 0) }, new[] { .13f, .10f }, 8, _ => .5f);
		Drum(stone, f.P(0, 2.34f, 0), f.P(0, 2.50f, 0), .12f, 0.32f, 8, .55f, capA: false, capB: true);
		Disc(water, f.P(0, 2.51f, 0), Up, .28f, 8, .6f);
		Icosphere(water, f.P(0, 2.62f, 0), .10f, .65f);       // The jet breaking at the top

		// The sheet falling from the top basin, and streams arcing out of the middle one
		Tube(water, new[] { f.P(0, 2.5f, 0), f.P(0, 2.2f, 0), f.P(0, 1.82f, 0) },
			new[] { .31f, .40f, .5f }, 8, _ => .55f);
		// Eight streams are spaced a quarter-pi apart. A random phase within one step is enough to
		// give every fountain a different rotation.
		float phase = rng.Uniform(0, MathF.PI / 4);
		for (int i = 0; i < 8; i++)
		{
			var az = phase + i * MathF.PI / 4;
			Vector3 P(float r, float y) => f.P(MathF.Cos(az) * r, y, MathF.Sin(az) * r);
			// Each stream starts just inside the mid basin's rim (.96) and ends at the lower
			// basin's water (y .65, radius 1.94), arcing outward as it falls.
			Tube(water, new[] { P(.95f, 1.78f), P(1.22f, 1.45f), P(1.42f, .66f) },
				new[] { .07f, .08f, .10f }, 5, _ => .6f);
		}
	}

	// ---------------- bin ----------------

	/// <summary>A litter bin: a tapered drum with a trim band, a lid and a knob on top.</summary>
	static void Bin(ArtMesh m, Frame f, Flavour fl)
	{
		var body = m.Surf(fl.Bin);
		Tube(body, new[] { f.P(0, -.05f, 0), f.P(0, .95f, 0) }, new[] { .30f, .34f }, 10, _ => .5f);
		Tube(m.Surf(fl.Trim), new[] { f.P(0, .6f, 0), f.P(0, .78f, 0) }, new[] { .33f, .345f }, 10, _ => .55f);
		// Lid and its knob
		Drum(m.Surf(fl.Lamp), f.P(0, .94f, 0), f.P(0, 1.02f, 0), .37f, .37f, 10, .55f);
		// The knob is left open at its bottom end, where it sits on the lid.
		Drum(m.Surf(fl.Lamp), f.P(0, 1.02f, 0), f.P(0, 1.10f, 0), .08f, .06f, 6, .6f, capA: false);
	}

	// ---------------- hay bale ----------------

	static void Hay(ArtMesh m, Frame f, Rng rng)
	{
		// The bale body uses the rope surface; the dark bands use wood.
		var hay = m.Surf("rope");
		var band = m.Surf("wood");
		if (rng.Next() < .5f)
		{
			// Round bales lying on their sides, with pale rings on the ends and two bands round them
			var ends = new[] { (-.95f, .45f), (.95f, .65f), (0f, -1.3f) };
			// The upper bound is exclusive, so n is 1 to 3 round bales, one per entry in ends.
			int n = rng.Int(1, 4);
			for (int i = 0; i < n; i++)
			{
				var yaw = rng.Uniform(-.2, .2);
				var axis = Norm(f.D(MathF.Cos(yaw), 0, MathF.Sin(yaw)));
				var c = f.P(ends[i].Item1, .80f, ends[i].Item2);
				// The body and both end faces are hay; only the two bands across the middle are
				// the dark twine that wraps the bale
				Drum(hay, c - axis * .68f, c + axis * .68f, .85f, .85f, 12, .52f);
				foreach (var s in new[] { -1, 1 })
				{
					Disc(hay, c + axis * (s * .69f), axis * s, .60f, 10, .44f);
					// The end discs step outward by .01 each so the concentric rings stay in front
					// of the drum cap without z-fighting.
					Disc(hay, c + axis * (s * .70f), axis * s, .32f, 8, .36f);
				}
				foreach (var o in new[] { -.30f, .30f })
					Tube(band, new[] { c + axis * (o - .02f), c + axis * (o + .02f) },
						new[] { .86f, .86f }, 12, _ => .4f);
			}
		}
		else
		{
			// Square bales stacked, the traditional field layout
			var layers = new[] { 3, 2, 1 };
			for (int y = 0; y < layers.Length; y++)
			{
				// The top bale is sometimes left off. Returning here is only correct because this
				// is the last layer of the last branch.
				if (y == 2 && rng.Next() < .4f) return;
				for (int i = 0; i < layers[y]; i++)
				{
					// Bales are centred on x 0 per layer: for three bales at 1.19 m spacing, x is
					// -1.19, 0 and 1.19, and a two-bale layer sits in the gaps at ±.595.
					var x = (i - (layers[y] - 1) / 2f) * 1.19f + rng.Uniform(-.05, .05);
					// Layers rise by .47, which is twice the .23 half-height plus a little. The
					// -.02 sinks the bottom layer slightly into the ground.
					var cy = .23f + y * .47f - .02f;
					var z = rng.Uniform(-.05, .05);
					f.Box(hay, x, cy, z, .58f, .23f, .30f, .52f, rng);
					foreach (var o in new[] { -.30f, .30f }) f.Box(band, x + o, cy, z, .012f, .235f, .305f, .4f);
				}
			}
		}
	}

	// ---------------- picnic set ----------------

	static void Picnic(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		var wood = m.Surf(fl.Wood);
		// Table-top boards and the two bench seats
		foreach (var x in new[] { -.29f, 0, .29f })
			f.Box(wood, 0, .88f, x, 1.10f, .040f, .135f, .56f, rng);
		foreach (var z in new[] { -.70f, .70f }) f.Box(wood, 0, .47f, z, 1.10f, .035f, .16f, .54f, rng);
		// Trestle legs at each table end
		foreach (var x in new[] { -.82f, .82f })
		{
			f.Beam(wood, f.P(x, 0, -.62f), f.P(x, .84f, -.05f), .08f, .08f, .42f);
			f.Beam(wood, f.P(x, 0, .62f), f.P(x, .84f, .05f), .08f, .08f, .42f);
			f.Beam(wood, f.P(x, .43f, -.86f), f.P(x, .43f, .86f), .08f, .07f, .40f);
			f.Beam(wood, f.P(x, .82f, -.40f), f.P(x, .82f, .40f), .08f, .06f, .40f);
		}
		var cloth = m.Surf(fl.Canvas);
		// The cloth sits .006 above the boards' top surface at .92, enough to avoid z-fighting.
		f.Box(cloth, 0, .925f, 0, .62f, .006f, .48f, .6f, mat: .5f);
		// A basket with its handle, now and then
		if (rng.Next() < .7f)
		{
			var x = rng.Uniform(-.30, .30);
			f.Box(m.Surf("rope"), x, 1.03f, .05f, .20f, .10f, .14f, .5f);
			f.Beam(m.Surf("rope"), f.P(x - .16f, 1.13f, .05f), f.P(x, 1.28f, .05f), .030f, .030f, .5f);
			f.Beam(m.Surf("rope"), f.P(x, 1.28f, .05f), f.P(x + .16f, 1.13f, .05f), .030f, .030f, .5f);
		}
	}

	// ---------------- campfire ----------------

	static void Campfire(ArtMesh m, Frame f, Rng rng)
	{
		// The ring: river stones with the char showing between them
		var stone = m.Surf("stone");
		for (int i = 0; i < 8; i++)
		{
			var a = i * MathF.PI * 2 / 8 + rng.Uniform(-.12, .12);
			var r = .58f;
			Icosphere(stone, f.P(MathF.Cos(a) * r, .04f, MathF.Sin(a) * r),
				rng.Uniform(.13, .18), .5f, squash: .7f, jitter: .18f, rng: rng);
		}
		Disc(m.Surf("char"), f.P(0, .015f, 0), Up, .48f, 9, .30f);
		// The logs, leaning together into a cone
		var wood = m.Surf("log");
		var offset = rng.Uniform(0, MathF.PI * 2);
		for (int i = 0; i < 4; i++)
		{
			var a = offset + i * MathF.PI * 2 / 4;
			Tube(wood, new[] { f.P(MathF.Cos(a) * .40f, .02f, MathF.Sin(a) * .40f),
				f.P(MathF.Cos(a) * .06f, .56f, MathF.Sin(a) * .06f) }, new[] { .07f, .05f }, 6, _ => .4f);
		}
		// Five flame tongues, wider at the base, the middle one the tallest
		var fire = m.Surf("ember");
		for (int i = 0; i < 5; i++)
		{
			// The four outer tongues spread a quarter turn apart. The fifth (i == 4) sits at the
			// centre with r 0 and a fixed height of .62, so it is always the tallest.
			var a = i * MathF.PI * 2 / 4 + rng.Uniform(-.4, .4);
			var r = i == 4 ? 0f : rng.Uniform(.08, .18);
			var b0 = f.P(MathF.Cos(a) * r, .04f, MathF.Sin(a) * r);
			// The tip leans outward by a random amount before normalising, so the tongue length
			// stays independent of its lean.
			var b1 = b0 + Norm(Up + f.D(MathF.Cos(a), 0, MathF.Sin(a)) * rng.Uniform(.10, .35))
				* (i == 4 ? .62f : rng.Uniform(.30, .48f));
			Tube(fire, new[] { b0, Vector3.Lerp(b0, b1, .4f), b1 },
				new[] { .10f, .085f, .004f }, 5, _ => .7f);
		}
		// A log or two to sit on
		int sun = rng.Int(1, 3);
		bool ring = rng.Next() < .5f;
		for (int i = 0; i < sun; i++)
		{
			// Parses as (i == 0) == ring, so the random ring flag decides whether the first log
			// goes on the left or right side. With two logs they land on opposite sides.
			float a = i == 0 == ring ? MathF.PI + .65f + rng.Uniform(-.2, .2)
				: MathF.PI * 2 - .65f + rng.Uniform(-.2, .2);
			var foot = f.P(MathF.Cos(a) * 1.55f, 0, MathF.Sin(a) * 1.55f);
			// The log's axis is tangent to the circle about the fire, so it lies across the line
			// to the centre.
			var axis = Norm(Vector3.Cross(Up, foot - f.At));
			var r = rng.Uniform(.65, .85);
			var h = rng.Uniform(.19, .23);
			var p = foot + Up * (h * .8f);
			Drum(wood, p - axis * r, p + axis * r, h, h * .94f, 7, .45f,
				capA: true, capB: true, caps: m.Surf("wood_cut"));
			foreach (var s in new[] { -1, 1 })
				Disc(m.Surf("wood_cut"), p + axis * (s * (r + .01f)), axis * s, h * .55f, 6, .38f);
		}
	}

	// ---------------- scarecrow ----------------

	static void Scarecrow(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		var post = m.Surf("wood");
		var rope = m.Surf("rope");
		var shirt = m.Surf(rng.Pick(new[] { "sign", "red", "plank_green" }));
		// The post with a crossbar for the arms, and the shirt hung from it
		f.Beam(post, f.P(0, -.4f, 0), f.P(0, 2.20f, 0), .11f, .11f, .45f);
		f.Beam(post, f.P(-.86f, 1.60f, -.02f), f.P(.86f, 1.60f, -.02f), .08f, .08f, .45f);
		f.Box(shirt, 0, 1.34f, 0, .3f, .32f, .14f, .52f);
		// Sleeves with straw poking out of the cuffs
		foreach (var s in new[] { -1, 1 })
		{
			f.Beam(shirt, f.P(s * .26f, 1.60f, 0), f.P(s * .72f, 1.57f, 0), .17f, .17f, .5f);
			Tube(rope, new[] { f.P(s * .72f, 1.57f, 0), f.P(s * .88f, 1.50f, 0) },
				new[] { .07f, .13f }, 6, _ => .55f);
		}
		// Straw hanging out below the shirt
		Tube(rope, new[] { f.P(0, 1.03f, 0), f.P(0, .84f, 0) }, new[] { .20f, .30f }, 8, _ => .5f);
		// A sack head with two button eyes
		var top = f.P(0, 1.93f, 0);
		// The sack head is slightly stretched vertically and jittered through rng, so no two heads
		// are exactly round.
		Icosphere(rope, top, .24f, .55f, 0f, 1, 1.05f, .05f, rng);
		var coal = m.Surf("coal");
		foreach (var s in new[] { -1, 1 })
			Icosphere(coal, top + f.D(s * .085f, .04f, .215f), .035f, .4f);
		// A straw hat: a flat brim and a low crown
		var hat = m.Surf("hut_roof");
		var brim = top + Up * .17f;
		Disc(hat, brim, Up, .42f, 10, .6f);
		Disc(hat, brim - Up * .01f, -Up, .42f, 10, .32f);
		Drum(hat, brim, brim + Up * .22f, .22f, .17f, 8, .55f, capA: false);
	}

	// ---------------- parasol & deckchairs ----------------

	static void Umbrella(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		// A beach umbrella: its pole raked a little, a ball-tipped cone of panels over it, and a towel spread on the sand beside it
		var pole = m.Surf("paint");
		// The rake is biased backward, since z ranges only from -.16 to .04.
		var d = f.D(rng.Uniform(-.12, .12), 1, rng.Uniform(-.16, .04));
		var top = f.P(0, -.4f, 0) + Norm(d) * 2.95f;
		Tube(pole, new[] { f.P(0, -.4f, 0), top }, new[] { .045f, .040f }, 6, _ => .55f);
		var axis = Norm(d);
		var (u, v) = Shapes.Frame(axis);
		// The rim here is the apex point of the canopy, .12 above the pole top. Ring points sit
		// .42 below the top, 1.4 m out.
		var rim = top + axis * .12f;
		var canopy = m.Surf(rng.Pick(new[] { "red", "sign", "paint_yellow", fl.Trim }));
		float turn = rng.Uniform(0, MathF.PI / 4);
		Vector3 Ring(int k)
		{
			var az = turn + k * MathF.PI * 2 / 8;
			return top - axis * .42f + (u * MathF.Cos(az) + v * MathF.Sin(az)) * 1.4f;
		}
		for (int k = 0; k < 8; k++)
		{
			var a = Ring(k);
			var c = Ring(k + 1);
			var fo = Norm((a + c) / 2 - top) + axis;
			// Panels alternate between the pole surface and the canopy colour, giving a striped
			// parasol.
			Face(k % 2 == 0 ? pole : canopy, fo, .62f, new[] { a, c, rim });
			// The underside is offset down the axis, more at the apex (.05) than the rim (.03), so
			// the two skins stay apart near the tip.
			Face(k % 2 == 0 ? pole : canopy, -fo, .30f, new[] { a - axis * .03f, c - axis * .03f, rim - axis * .05f });
		}
		Icosphere(pole, rim + axis * .04f, .06f, .6f);
		var bag = m.Surf(fl.Canvas);
		var lean = rng.Uniform(-.4, .4);
		var u2 = Norm(f.R * MathF.Cos(lean) + f.F * MathF.Sin(lean));
		Box(bag, f.P(.25f, .015f, .95f), u2, Up, Vector3.Cross(u2, Up), .42f, .012f, .85f, .62f, mat: .5f);
	}

	static void Deckchair(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		var wood = m.Surf("wood");
		// Two scissor frames cross-legged at the sides
		foreach (var s in new[] { -.30f, .30f })
		{
			f.Beam(wood, f.P(s, 0, .58f), f.P(s, .98f, -.46f), .050f, .040f, .45f);
			f.Beam(wood, f.P(s + Math.Sign(s) * .05f, 0, -.52f), f.P(s + Math.Sign(s) * .05f, .48f, .18f), .050f, .040f, .42f);
			f.Beam(wood, f.P(s + Math.Sign(s) * .05f, .42f, .10f), f.P(s + Math.Sign(s) * .05f, .42f, .55f), .040f, .040f, .42f);
		}
		f.Beam(wood, f.P(-.35f, .02f, .58f), f.P(.35f, .02f, .58f), .040f, .040f, .4f);
		f.Beam(wood, f.P(-.35f, .95f, -.43f), f.P(.35f, .95f, -.43f), .040f, .040f, .4f);
		f.Beam(wood, f.P(-.38f, .36f, .24f), f.P(.38f, .36f, .24f), .040f, .040f, .4f);
		// The canvas sling: a seat that runs out and down and a back that rakes back over it,
		// both of them as one panel thick with the hems bent square
		var canvas = m.Surf(fl.Canvas);
		// These arrays are passed to f.P as y and z respectively, despite their names: zs holds
		// heights and ys holds depths.
		var zs = new[] { .36f, .24f, .36f, .95f };
		var ys = new[] { .24f, -.04f, -.22f, -.43f };
		float s3 = 0;
		for (int i = 0; i + 1 < zs.Length; i++)
		{
			var a = f.P(-.28f, zs[i], ys[i]);
			var b = f.P(.28f, zs[i], ys[i]);
			var c = f.P(-.28f, zs[i + 1], ys[i + 1]);
			var dd = f.P(.28f, zs[i + 1], ys[i + 1]);
			float fw = Vector3.Distance(a, c);
			var uv = new[] { new Vector2(0, s3), new Vector2(.56f, s3), new Vector2(.56f, s3 + fw), new Vector2(0, s3 + fw) };
			var up = Vector3.Cross(c - a, f.R);
			// Normals are flipped to face upward and forward, so the top skin is always the seat's
			// visible side whichever way the segment slopes.
			if (Vector3.Dot(up, Up + f.F) < 0) up = -up;
			Face(canvas, up, .62f, new[] { a, b, dd, c }, uv, mat: .5f);
			Face(canvas, -up, .34f, new[] { a, b, dd, c }.Select(p => p - Norm(up) * .015f).ToArray(), uv, mat: .5f);
			// Accumulated strip length gives a continuous V across segments, so the canvas texture
			// does not restart at each bend.
			s3 += fw;
		}
	}

	// ---------------- lifebuoy ----------------

	static void Lifebuoy(ArtMesh m, Frame f, Flavour fl)
	{
		var wood = m.Surf(fl.Wood);
		// A post with a cap and a backboard, and the buoy hung as a ring of four segments in alternating colours, turned an eighth so the joins sit on the diagonals
		f.Beam(wood, f.P(0, -.4f, 0), f.P(0, 1.9f, 0), .12f, .12f, .45f);
		f.Box(wood, 0, 1.94f, .02f, .14f, .04f, .12f, .5f);
		f.Box(wood, 0, 1.30f, .08f, .5f, .52f, .02f, .46f);
		var c = f.P(0, 1.30f, .2f);
		var tones = new[] { "red", "paint" };
		for (int i = 0; i < 4; i++)
		{
			var a = new Vector3[4];
			for (int k = 0; k < 4; k++)
			{
				// k/3 spans a full quarter per segment, so each segment's last point equals the
				// next segment's first. The pi/4 offset puts the joins on the diagonals.
				float az = (i + k / 3f) * MathF.PI / 2 + MathF.PI / 4;
				a[k] = c + (f.R * MathF.Cos(az) + Up * MathF.Sin(az)) * .38f;
			}
			Tube(m.Surf(tones[i % 2]), a, new[] { .10f, .10f, .10f, .10f }, 6, _ => .58f);
		}
		f.Beam(m.Surf("metal"), f.P(0, 1.72f, .1f), f.P(0, 1.66f, .2f), .04f, .04f, .5f);
	}

	// ---------------- skiff ----------------

	static void Rowboat(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		var hull = m.Surf(fl.Hull);
		var strakes = m.Surf("wood");       // The inside of the hull is bare wood
		// Stations along the boat (t, stern to bow), with the half-width and height of the
		// gunwale (gw, gh) and of the keel line (kw, kh) at each
		var t = new[] { -1, -.6f, 0, .55f, 1 };
		var gw = new[] { .56f, .74f, .78f, .62f, 0 };
		var gh = new[] { .78f, .72f, .70f, .78f, 1 };
		var kw = new[] { .34f, .42f, .42f, .28f, 0 };
		var kh = new[] { .16f, .03f, 0, .06f, .5f };
		// A small roll. Positive list raises the +x side by w*list, so width-zero points at the
		// bow stay put.
		float list = rng.Uniform(-.04, .04);
		Vector3 P(int i, float side, bool keel, float inset = 0)
		{
			float w = (keel ? kw[i] : gw[i]) - inset;
			float h = keel ? kh[i] + inset : gh[i];
			// Clamping stops the inset from turning a width inside out near the bow, where widths
			// reach zero.
			w = MathF.Max(w, 0);
			// Stations span t -1 to 1 scaled by 2.05, so the boat is about 4.1 m long.
			return f.P(side * w, h + side * w * list, t[i] * 2.05f);
		}
		Vector2 UVof(Vector3 p) { var d = p - f.At; return new(Vector3.Dot(d, f.F), d.Y); }
		Vector2 UVofAcross(Vector3 p) { var d = p - f.At; return new(Vector3.Dot(d, f.F), Vector3.Dot(d, f.R)); }
		Vector2 UVofTransom(Vector3 p) { var d = p - f.At; return new(Vector3.Dot(d, f.R), p.Y - f.At.Y); }
		// Inward moves toward the bow only, which for the transom at the stern means toward the
		// middle.
		Vector3 Inward(Vector3 p) { return p + f.F * .05f; }
		// Hull: per station pair, a side quad from gunwale to keel on each side and a bottom
		// quad, each with an inner skin set in a little
		for (int i = 0; i + 1 < t.Length; i++)
		{
			int n = i + 1;
			foreach (int side in new[] { -1, 1 })
			{
				var outer = new[] { P(i, side, false), P(i, side, true), P(n, side, true), P(n, side, false) };
				Face(hull, f.R * side - Up * .3f, .52f, outer, outer.Select(UVof).ToArray());
				var inner = new[] { P(i, side, false, .05f), P(i, side, true, .05f), P(n, side, true, .05f), P(n, side, false, .05f) };
				Face(strakes, -f.R * side + Up * .3f, .42f, inner, inner.Select(UVof).ToArray());
			}
			var bottom = new[] { P(i, -1, true), P(i, 1, true), P(n, 1, true), P(n, -1, true) };
			Face(hull, -Up, .40f, bottom, bottom.Select(UVofAcross).ToArray());
			var floor = new[] { P(i, -1, true, .05f), P(i, 1, true, .05f), P(n, 1, true, .05f), P(n, -1, true, .05f) };
			Face(strakes, Up, .46f, floor, floor.Select(UVofAcross).ToArray());
		}
		// The transom at the stern, with its inner skin nudged towards the middle
		var back = new[] { P(0, -1, false), P(0, -1, true), P(0, 1, true), P(0, 1, false) };
		Face(hull, -f.F, .48f, back, back.Select(UVofTransom).ToArray());
		Face(strakes, f.F, .42f, back.Select(Inward).ToArray(), back.Select(UVofTransom).ToArray());
		// A painted rail along both gunwales and across the transom
		var paint = m.Surf("paint");
		for (int i = 0; i + 1 < t.Length; i++)
			foreach (int side in new[] { -1, 1 })
				f.Beam(paint, P(i, side, false) + Up * .02f, P(i + 1, side, false) + Up * .02f, .07f, .06f, .6f);
		f.Beam(paint, P(0, -1, false) + Up * .02f, P(0, 1, false) + Up * .02f, .07f, .06f, .6f);
		// Two thwarts across the boat
		foreach (var (z, half) in new[] { (-.75f, .7f), (.45f, .72f) })
			f.Box(strakes, 0, .50f, z, half, .025f, .12f, .55f);
		// Oars lying along the thwarts, each with a flat blade
		var tulip = m.Surf("wood");
		foreach (int s in new[] { -1, 1 })
		{
			var a = f.P(s * .30f, .54f, -1.55f);
			var b = f.P(s * .14f, .54f, 1f);
			f.Beam(tulip, a, b, .05f, .05f, .5f);
			var axis = Norm(b - a);
			// The R axis is projected off the oar direction, giving a blade axis perpendicular to
			// the shaft.
			var across = Norm(f.R - axis * Vector3.Dot(f.R, axis));
			Box(tulip, a + axis * .25f, across, Vector3.Cross(axis, across), axis, .10f, .015f, .32f, .55f);
		}
	}

	// ---------------- buoys ----------------

	static void Buoys(ArtMesh m, Frame f, Rng rng)
	{
		int n = rng.Int(2, 4);
		for (int i = 0; i < n; i++)
		{
			// Buoys are centred on x 0, 2.6 m apart.
			var x = (i - (n - 1) / 2f) * 2.6f;
			var foot = f.P(x, 0, rng.Uniform(-.3, .3));
			var axis = Norm(Up + f.R * rng.Uniform(-.12, .12) + f.F * rng.Uniform(-.12, .12));
			var red = m.Surf(i % 2 == 0 ? "red" : "paint_yellow");
			// A keg float with a white band, a cone above it and a short mast with a lamp at the top
			Drum(red, foot - axis * .4f, foot + axis * .22f, .36f, .33f, 8, .55f, capA: false);
			Tube(m.Surf("paint"), new[] { foot + axis * .06f, foot + axis * .16f },
				new[] { .345f, .335f }, 8, _ => .6f);
			Tube(red, new[] { foot + axis * .22f, foot + axis * .62f }, new[] { .30f, .06f }, 8, _ => .55f);
			Tube(m.Surf("metal"), new[] { foot + axis * .6f, foot + axis * .82f },
				new[] { .025f, .025f }, 4, _ => .5f);
			Icosphere(m.Surf("glass"), foot + axis * .86f, .06f, .7f);
		}
	}

	// ---------------- lantern ----------------

	static void Lantern(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		// Wood-lamp regions use a separate lantern builder and skip the rest of this method.
		if (fl.Lamp == "wood")      // Regions with wooden lamps get a lacquered lantern post
		{
			Lanterns.Post(m.Surf("lacquer"), m.Surf("glass"), f.At, rng,
				h: 2.6f, armYaw: MathF.Atan2(f.F.Z, f.F.X));
			return;
		}
		var metal = m.Surf(fl.Lamp);
		var glass = m.Surf("glass");
		// A tapering post with a collar near the foot, and a glass lamp box on top caged at
		// its corners
		Tube(metal, new[] { f.P(0, -.30f, 0), f.P(0, .40f, 0), f.P(0, 3.15f, 0) },
			new[] { .13f, .10f, .06f }, 8, _ => .5f);
		Drum(metal, f.P(0, .30f, 0), f.P(0, .45f, 0), .15f, .13f, 8, .55f, capA: false);
		f.Box(glass, 0, 3.36f, 0, .15f, .21f, .15f, .7f);
		foreach (int sx in new[] { -1, 1 })
			foreach (int sz in new[] { -1, 1 })
				f.Box(metal, sx * .16f, 3.36f, sz * .16f, .022f, .22f, .022f, .4f);
		f.Box(metal, 0, 3.12f, 0, .19f, .03f, .19f, .45f);  // Base plate

		float stem = 3.57f;             // Top of the glass, where the roof starts
		float gable = .23f;             // Half the roof's width at the eaves
		var apex = f.P(0, stem + .24f, 0);
		Vector3 Eave(int sx, int sz) => f.P(sx * gable, stem, sz * gable);
		// Four roof panels rising to a point
		foreach (var (a0, b0, fwd) in new[] { (Eave(-1, 1), Eave(1, 1), f.F),
			(Eave(1, 1), Eave(1, -1), f.R), (Eave(1, -1), Eave(-1, -1), -f.F),
			(Eave(-1, -1), Eave(-1, 1), -f.R) })
		{
			var pts = new[] { a0, b0, apex };
			Face(metal, fwd + Up * .6f, .55f, pts);
		}
		// A thin plate under the roof
		f.Box(metal, 0, stem - .012f, 0, gable, .012f, gable, .35f);
		// The finial on the point
		Icosphere(metal, apex + Up * .04f, .05f, .6f);
	}

	// ---------------- surfboards ----------------

	/// <summary>
	/// A rack of surfboards leaning against a rail, each board a different colour from the set.
	/// </summary>
	static void Surfboards(ArtMesh m, Frame f, Flavour fl, Rng rng)
	{
		var wood = m.Surf("wood");
		foreach (float x in new[] { -1f, 1f }) f.Beam(wood, f.P(x, -.30f, -.30f),
			f.P(x, 1.42f, -.30f), .10f, .10f, .45f);
		f.Beam(wood, f.P(-1.12f, 1.30f, -.30f), f.P(1.12f, 1.30f, -.30f), .08f, .08f, .5f);

		var shells = new[] { "paint_yellow", "red", "sign", "paint", "trim_orange" };
		// The upper bound is exclusive, so there are 2 to 4 boards and the starting colour is any
		// of the five. Consecutive boards then cycle colours, so boards in one rack never repeat.
		int n = rng.Int(2, 5);
		int pick = rng.Int(0, shells.Length);
		// Each board's outline: half-widths at stations from the tail (0) to the nose (1)
		var stations = new[] { 0f, .08f, .25f, .50f, .75f, .90f, 1f };
		var half = new[] { .10f, .22f, .29f, .30f, .26f, .16f, 0f };

		for (int k = 0; k < n; k++)
		{
			float x = (k - (n - 1) / 2f) * .62f + rng.Uniform(-.06, .06);
			var foot = f.P(x, -.15f, .42f);
			var nose = f.P(x + rng.Uniform(-.10, .10), 2.35f, -.58f);
			var d = Norm(nose - foot);
			float len = Vector3.Distance(foot, nose);
			// Most boards stand square to the front; a few are turned a little
			var side = Norm(f.R + f.F * rng.Uniform(-.15, .15));
			// Removing the component along the board axis keeps side perpendicular to d, so the
			// board's cross-section stays square.
			side = Norm(side - d * Vector3.Dot(side, d));
			var n0 = Norm(Vector3.Cross(side, d)); if (Vector3.Dot(n0, f.F) < 0) n0 = -n0;  // Deck side the way the rack faces
			var paint = m.Surf(shells[(pick + k) % shells.Length]);
			// The stripe contrasts with the shell: white-painted boards get sign, all others get
			// paint.
			var inner = m.Surf(shells[(pick + k) % shells.Length] == "paint" ? "sign" : "paint");
			Vector3 P(int i, int s, float face)
				=> foot + d * (stations[i] * len) + side * (s * half[i]) + n0 * (face * .035f);
			for (int i = 0; i + 1 < stations.Length; i++)
			{
				// Deck and underside, then the two rails
				Face(paint, n0, .6f, new[] { P(i, -1, 1f), P(i, 1, 1f), P(i + 1, 1, 1f), P(i + 1, -1, 1f) });
				Face(paint, -n0, .42f, new[] { P(i, -1, -1f), P(i, 1, -1f), P(i + 1, 1, -1f), P(i + 1, -1, -1f) });
				foreach (var s in new[] { -1, 1 })
					Face(paint, side * s, .48f,
						new[] { P(i, s, 1f), P(i + 1, s, 1f), P(i + 1, s, -1f), P(i, s, -1f) });
			}
			// The square tail
			Face(paint, -d, .45f, new[] { P(0, -1, 1f), P(0, 1, 1f), P(0, 1, -1f), P(0, -1, -1f) });
			// A stripe down the deck
			f.Beam(inner, foot + d * (len * .10f) + n0 * .04f, foot + d * (len * .86f) + n0 * .04f,
				.06f, .008f, .6f, up: n0);
		}
	}

	// ---------------- snowman ----------------

	static void Snowman(ArtMesh m, Frame f, Rng rng)
	{
		var snow = m.Surf("snow");
		var feet = f.P(0, .44f, 0);
		// Ball centres are stacked so each overlaps the one below: the middle sits .739 above the
		// bottom ball.
		var r0 = feet + Up * .739f;
		var head0 = r0 + Up * .5384f;
		Icosphere(snow, feet, .55f, .55f, 0f, 1, .9f, .03f, rng);
		Icosphere(snow, r0, .40f, .58f, 0f, 1, .93f, .03f, rng);
		Icosphere(snow, head0, .28f, .60f, 0f, 1, .96f, .02f, rng);
		var coal = m.Surf("coal");
		// The eyes sit at .616 of .4 forward, just under the head's .28 surface radius plus
		// jitter.
		foreach (int sg in new[] { -1, 1 }) Icosphere(coal, head0 + f.D(sg * .10f, .06f, .4f * .616f), .035f, .4f);
		for (int i = 0; i < 3; i++) Icosphere(coal, r0 + f.D(0, .2f - i * .17f, .4f * (.95f - MathF.Abs(i - 1) * .05f)), .04f, .4f);
		Tube(m.Surf("trim_orange"), new[] { head0 + f.D(0, -.02f, .252f), head0 + f.D(0, -.05f, .54f) }, new[] { .05f, .006f }, 6, _ => .6f);
		// Stick arms out of the middle, each with a twig branching off it
		var twig = m.Surf("deadwood");
		foreach (int sg in new[] { -1, 1 })
		{
			var s0 = r0 + f.D(sg * .34f, .05f, 0);
			var s1 = r0 + f.D(sg * .95f, .36f, .05f);
			Tube(twig, new[] { s0, s1 }, new[] { .035f, .020f }, 5, _ => .45f);
			var k = Vector3.Lerp(s0, s1, .7f);
			Tube(twig, new[] { k, k + f.D(sg * .1f, .16f, 0) }, new[] { .018f, .010f }, 4, _ => .45f);
		}
		// A red scarf round the neck, with one end hanging down the front
		var hat0 = r0 + Up * .312f;
		var red = m.Surf("red");
		// The scarf radii are set slightly inside the balls where they meet, so the scarf hugs the
		// neck.
		Tube(red, new[] { hat0 - Up * .07f, hat0 + Up * .05f }, new[] { .34f * .84f, .32f * .805f }, 10, _ => .55f);
		f.Beam(red, hat0 + f.D(.1f, -.02f, .238f), hat0 + f.D(.14f, -.36f, .328f), .12f, .035f, .5f, up: f.F);
		// A tin bucket on the head, now and then
		if (rng.Next() < .5f)
		{
			// The bucket sits close to the head's top, allowing for its .96 vertical squash.
			var c0 = head0 + Up * .21839999f;
			Drum(m.Surf("metal"), c0, c0 + Up * .28f, .22f, .18f, 8, capA: false);
		}
	}

	/// <summary>The surfaces a region dresses its decorations in.</summary>
	sealed record Flavour(string Wood, string Trim, string Frame, string Stone, string Planter, string Ledge,
		string Canvas, string Roof, string Hull, string Bin, string Lamp)
	{
		public static Flavour For(string region) => region switch
		{
			"johto" => new Flavour("lacquer", "lacquer_red", "lacquer", "stone_wall", "wood", "lacquer",
				"awning_red", "tile_blue", "boards_red", "wood", "wood"),
			"hoenn" => new Flavour("wood", "sign", "metal", "footing", "wall_white", "footing",
				"awning_blue", "roof_blue", "boards_red", "paint", "metal"),
			"sinnoh" => new Flavour("chateau_wood", "trim_orange", "steel_blue", "stone_wall", "stone_wall", "footing",
				"roof_bdsp", "roof_slate", "boards_green", "steel_blue", "steel_blue"),
			_ => new Flavour("wood", "red", "metal", "stone_wall", "brick", "footing",
				"awning_red", "roof_red", "boards_blue", "metal", "metal"),
		};
	}

	/// <summary>A piece's local frame: its anchor, its right and its forward direction.</summary>
	readonly struct Frame
	{
		public readonly Vector3 At;
		public readonly Vector3 R;
		public readonly Vector3 F;

		public Frame(Vector3 at, float yaw)
		{
			At = at;
			F = new Vector3(MathF.Sin(yaw), 0, MathF.Cos(yaw));
			// With F = (sin, 0, cos), yaw 0 faces +z and R is Up × F, which is +x at yaw 0.
			R = Vector3.Cross(Up, F);
		}

		public Vector3 P(float x, float y, float z) => At + R * x + Up * y + F * z;

		public Vector3 D(float x, float y, float z) => R * x + Up * y + F * z;

		public void Box(Surface s, float x, float y, float z, float hx, float hy, float hz,
			float tone = .5f, Rng rng = null, float mat = 0f)
			=> Shapes.Box(s, P(x, y, z), R, Up, F, hx, hy, hz, tone, false, mat, 0f, rng, rng == null ? 0f : .04f);

		public void Beam(Surface s, Vector3 a, Vector3 b, float w, float h, float tone = .5f, Vector3? up = null)
		{
			var dir = Norm(b - a);
			// For near-vertical beams Up is too close to the direction to define a cross-section,
			// so F is used instead.
			Shapes.Beam(s, a, b, w, h, tone, up ?? (MathF.Abs(dir.Y) > .9f ? F : Up));
		}
	}
}
