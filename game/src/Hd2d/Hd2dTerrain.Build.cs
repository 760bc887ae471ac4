using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SimSeg = TorsaTec.Sim.Segment;
using SimSegKind = TorsaTec.Sim.SegmentKind;
using TorsaTec.Game.Art;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain
{
	// ══════════════════════════════════════════════════════════════
	//  PUBLIC API
	// ══════════════════════════════════════════════════════════════

	public IEnumerable<object> Build()
	{
		if (InSteps) _whenBuilt = new();
		Globals();
		// The climbs' banks are dressed in the first climb's wall art, else the mountain's.
		_rock = DungeonTileset.Get("MtHorn");
		// The first Climb segment in course order decides; with none the mountain tiles stay.
		for (int s = 0; s < Geometry.Course.Segments.Length; s++)
			if (Geometry.Course.Segments[s].Kind == SimSegKind.Climb)
			{
				_rock = Theme.Looks[s].Walls;
				break;
			}
		BuildProfile();
		PlanBackdrop();
		PlanLand();
		// Settled first: everything after it writes against the final ground, the scenery
		// included. The climb is the same upward lifts the draw makes good, once each.
		Hd2dCurve.Settle(CountryY);
		BakedScenery.Loaded pre = null;
		BuiltKey = BakeKey();
		if (BakedScenery.Wanted)
		{
			// The drawing the editor takes of this course, owned by no run. A ready one is
			// placed, anywhere in the world. An unbuilt course draws one, one batch of
			// work a frame, once and then for everyone — so the very first arrival at a
			// course waits here exactly as it would build, and every one after does not.
			if (InSteps)
				foreach (var step in BakedScenery.Arrive(Geometry.Course.Key, BuiltKey)) yield return step;
			pre = BakedScenery.Load(Geometry.Course.Key, BuiltKey);
			// A loaded scenery that TakeBaked refuses falls back to a live build.
			if (pre != null && !TakeBaked(pre)) pre = null;
		}

		IEnumerable<object> parts = pre != null ? BuildOnBaked(pre) : BuildLive();
		foreach (var step in parts) yield return step;

		if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--scenery-check") >= 0)
			WhenBuilt(() => GD.Print("scenery check (" +
				(pre != null ? "pre-built" : "live") + "): " + SceneryCheck()));

		// What a viewer may only ask of once the world is there: a camera not yet
		// u-turning when the backdrop appears never turns, which nothing then undoes.
		// Every request is in; from here the fields own their steps.
		if (_whenBuilt != null) foreach (var w in _whenBuilt) Callable.From(w).CallDeferred();
		// Cleared so any WhenBuilt after Build is deferred directly rather than queued.
		_whenBuilt = null;
	}

	/// <summary>The course being built, dressed in the picked drawing: the lane and niche
	/// shapes taken into the floor band by band, every field set off ground and off rail,
	/// the peak set in its place and its hood over the finish wall.</summary>
	IEnumerable<object> BuildLive()
	{
		// Dress wherever the drawing of this course has the fields, the peak and the finish: a
		// recorded look says where its fields sit, and the whole layout is taken off it — so a
		// dressed course is never placed by the untaken trees and miniature huts.
		if (ArtCourse.Dresses(Geometry.Course))
		{
			foreach (var step in ArtCourse.Dress(this, Cross[5].Z, Cross[6].Z, Cross[^1].Z)) yield return step;
			AddSetPieces();

		}
		else
		{BuildMesh();		
				AddProps();
		}
		yield return null; AddCliffs();
		AddHorizon();
		yield return null; AddFields();
		yield return null; AddDecor();
		AddTrackside();
		AddWild();
		yield return null; FlushBillboards();
		yield return null;
		// Bent last: every scatter above is already at its bent height, so
		// Bend lifts each item and each model the same amount and nothing
		// drifts. Every mesh in the floor, fields and hood cylinders.
		foreach (var step in BendMeshes()) yield return step;
		// Once the world is there, its pipelines are warmed through the stage's camera, so the
		// first frames of the race don't stall compiling them.
		WhenBuilt(() => { if (IsInsideTree() && GetViewport().GetCamera3D() is { } eye) AddChild(new Hd2dWarmUp { Camera = eye }); });
	}

	/// <summary>A viewer is only asked of once the world it frames is there: the backdrop
	/// appears at the first frame it has no work, which on a slow open of a complete
	/// course is later than the viewer's own wait gives up. The replies queue until Build
	/// ends and go out together, whatever the build decides to do.</summary>
	internal void WhenBuilt(Action then)
	{
		// While Build runs the list is non-null and requests wait; otherwise they go out on the
		// next idle call.
		if (_whenBuilt != null) _whenBuilt.Add(then);
		else Callable.From(then).CallDeferred();
	}

	private bool IsLake(int seg) =>
		Geometry.Course.Segments[seg].Kind == SimSegKind.Swim
		|| Theme.Looks[seg].Secondary != null
			&& Theme.Looks[seg].Cover >= 0.8f
			&& Geometry.Course.Segments[seg].Kind != SimSegKind.Climb;

	float GroundPx(float x, int seg)
	{
		var g = Geometry;
		if (g.Course.Segments[seg].Kind != SimSegKind.Fly)
			return g.MainY(Mathf.Clamp(x, 0f, g.TotalX));

		// The lower lane dips, and the gap widens with it.
		float t = Mathf.Clamp(
			(x - g.StartX[seg]) / (g.StartX[seg + 1] - g.StartX[seg]), 0f, 1f);
		// On a drop the height eases from 144 above the next segment's start down to it over the
		// last 30% of the segment: t = 0.85 gives Smooth = 0.5, so 72 above.
		return g.StartY[seg + 1] + 144f
			* (1f - Smooth(0.7f, 1f, t));
	}

	static float Smooth(float a, float b, float t)
	{
		t = Mathf.Clamp((t - a) / (b - a), 0f, 1f);
		// Smoothstep: t below a gives 0, above b gives 1, and the slope is zero at both ends so
		// joins show no crease.
		return t * t * (3f - 2f * t);
	}

	// ══════════════════════════════════════════════════════════════
	//  HEIGHT SAMPLING
	// ══════════════════════════════════════════════════════════════

	void BuildProfile()
	{
		var g = Geometry;
		int n = g.Course.Segments.Length;
		// The country runs past both ends, the track's width further
		// back: something alongside before the sign, and it stays for
		// some while after the fields fall behind.
		for (float x = -2000f; x < 0f; x += RailBefore) Sample(x, 0);
		for (int s = 0; s < n; s++)
		{
			float x0 = g.StartX[s], x1 = g.StartX[s + 1];
			// The field's own meter walk, so its end is sampled exactly:
			// the last position is the finish, at the platform's height.
			for (float x = x0; x < x1 - 1f; x += RailBefore) Sample(x, s);
			Sample(x1, s);
		}
		for (float x = g.TotalX + RailBefore; x < g.TotalX + 3000f; x += RailBefore)
			Sample(x, n - 1);

		// One sample of the profile: the ground under track x in world units, up positive, on
		// segment s; a glide's samples take the drop's sink across the live bands.
		void Sample(float x, int s) =>
			_profile.Add((x * U, -GroundPx(x, s) * U, g.Course.Segments[s].Kind == SimSegKind.Fly, s));

		float mean = 0f;
		foreach (var s in _profile) mean += s.Y;
		// An empty profile would make this a division by zero; the loops above always add at least
		// the segment ends when there are segments.
		_profileMean = mean / _profile.Count;
	}

	/// <summary>Height of the world at a point, for anything outside the
	/// floor mesh that has to stand on it: props, follow cameras,
	/// gimbal targets.</summary>
	public float HeightAt(float x, float z)
	{
		// Along it.
		int i = 0, j = _profile.Count - 1;
		// Binary search over _profile, which BuildProfile writes in rising X; a point outside the
		// samples clamps to the first or last span.
		while (j - i > 1)
		{
			int m = (i + j) / 2;
			if (_profile[m].X <= x) i = m; else j = m;
		}
		var a = _profile[i];
		var b = _profile[j];
		// Two samples at the same X, as at a drop's riser, count as the later one, so the lower
		// side wins instead of dividing by zero.
		float at = b.X - a.X < 1e-4f ? 1f : Mathf.Clamp((x - a.X) / (b.X - a.X), 0f, 1f);
		float along = Mathf.Lerp(a.Y, b.Y, at);
		// A drop sample's 0.35 sink across live bands is taken from whichever end is nearer,
		// matching the mesh's per-vertex sink.
		bool drop = at < 0.5f ? a.Drop : b.Drop;

		// Across it.
		for (int i2 = 0; i2 + 1 < Cross.Length; i2++)
		{
			var (z0, dy0, live0) = Cross[i2];
			var (z1, dy1, live1) = Cross[i2 + 1];
			// Zero-width cross spans are skipped so the fraction below never divides by zero; a z
			// past every span gets the along height alone.
			if (z < z0 || z > z1 || Mathf.Abs(z1 - z0) < 1e-4f) continue;
			float f = (z - z0) / (z1 - z0);
			float cross = Mathf.Lerp(dy0 - (live0 && drop ? 0.35f : 0f),
				dy1 - (live1 && drop ? 0.35f : 0f), f);
			if (_hills != null && z >= FarZ && z < TrackFarZ)
				cross = Backdrop(x, TrackFarZ - z, cross);
			if (Land.Any && z >= FarZ && z < TrackFarZ)
			{
				float full = along + cross;
				// Land's shape is blended in by up to 0.6 of distance inside TrackFarZ, so the
				// backdrop meets the track's own cross section without a step.
				cross += (Land.Shape(x, z, full) - full)
					* Smooth(0f, 0.6f, TrackFarZ - z);
			}
			return along + cross;
		}
		return along;
	}

	// ══════════════════════════════════════════════════════════════
	//  MESH
	// ══════════════════════════════════════════════════════════════

	void BuildMesh()
	{
		Vector3 P(int ai, int ci) => new(_profile[ai].X,
			_profile[ai].Y + Cross[ci].DY - (Cross[ci].Live && _profile[ai].Drop ? 0.35f : 0f),
			Cross[ci].Z);

		var sts = new Dictionary<Material, SurfaceTool>();
		var along = new float[_profile.Count];
		for (int i = 1; i < _profile.Count; i++)
			along[i] = along[i - 1] + new Vector2(
				_profile[i].X - _profile[i - 1].X,
				_profile[i].Y - _profile[i - 1].Y).Length();
		var cross = new float[Cross.Length];
		for (int i = 1; i < Cross.Length; i++)
			cross[i] = cross[i - 1] + new Vector2(
				Cross[i].Z - Cross[i - 1].Z, Cross[i].DY - Cross[i - 1].DY).Length();

		for (int ai = 0; ai + 1 < _profile.Count; ai++)
		{
			var a = _profile[ai];
			var b = _profile[ai + 1];
			float dz = b.X - a.X;
			float dy = b.Y - a.Y;
			// A span rising more than 1.2 times its run is a riser: it takes the lower segment's
			// material and gets no lane stripes.
			bool steep = Mathf.Abs(dy) > 1.2f * Mathf.Abs(dz) + 0.01f;
			// A drop's two step sections belong to the section on the
			// lower level: the riser between them is its face.
			int seg = steep ? b.Seg
				: a.Seg == b.Seg ? a.Seg : b.Seg;
			SimSegKind kind = Geometry.Course.Segments[seg].Kind;
			var pn = new Vector2(-dy, dz).Normalized();

			for (int ci = 0; ci + 1 < Cross.Length; ci++)
			{
				var band = CrossBands[ci];

				// Under the stands the track and its walls are left out.
				if (band is Band.WallIn or Band.Track or Band.WallOut
					&& InStands(a.X, b.X)) continue;

				var v00 = P(ai, ci);
				var v01 = P(ai + 1, ci);
				var v10 = P(ai, ci + 1);
				var v11 = P(ai + 1, ci + 1);

				// The winding normal is compared with the analytic one below and flipped to match,
				// so faces come out upward whatever the quad's order.
				var n = (v11 - v00).Cross(v10 - v01);
				// Degenerate quads, such as two samples at one X on a riser, are dropped before
				// normalising a zero vector.
				if (n.LengthSquared() < 1e-8f) continue;

				float cdz = Cross[ci + 1].Z - Cross[ci].Z;
				float cdy = Cross[ci + 1].DY - Cross[ci].DY;
				// Along and across slopes are combined into one normal; a vertical pair can leave
				// it zero, which falls back to Up.
				var pc = new Vector2(cdz, -cdy).Normalized();
				var nrm = new Vector3(pn.X * pc.X, pn.Y * pc.X, pc.Y);
				if (nrm.LengthSquared() < 1e-6f) nrm = Vector3.Up;
				n = n.Normalized();
				if (n.Dot(nrm) < 0f) n = -n;

				var mat = MaterialFor(seg, CrossBands[ci], steep);
				// One SurfaceTool per material, so the ground ends up as one surface per material
				// in a single ArrayMesh.
				if (!sts.TryGetValue(mat, out var st))
				{
					st = new SurfaceTool();
					st.Begin(Mesh.PrimitiveType.Triangles);
					sts[mat] = st;
				}

			bool stripe = CrossBands[ci] == Band.Track && !steep && !a.Drop
				&& kind is not (SimSegKind.Fly or SimSegKind.Climb);
			if (stripe)
			{
				// Lane markings: alternating tones a metre wide across
				// the track.
				const float K = 1.0f;
				// Stripes centre on whole metres from -1 to 12; each is clipped to the band's Z
				// range, and empty overlaps are skipped.
				for (int k = -1; k <= 12; k++)
				{
					float kx0 = Mathf.Max(Cross[ci].Z, (k - 0.5f) * K);
					float kx1 = Mathf.Min(Cross[ci + 1].Z, (k + 0.5f) * K);
					if (kx1 <= kx0) continue;
					var kc = k % 2 == 0 ? Colors.White
						: new Color(0.86f, 0.9f, 0.84f);
					void K2(Vector3 p, float u, float v, Color col)
					{
						st.SetColor(col); st.SetNormal(n); st.SetUV(new Vector2(u, v));
						st.AddVertex(p);
					}
					// The stripe edges are taken as fractions of the band so their vertices and
					// UVs lie on the band's own quad.
					float f0 = (kx0 - Cross[ci].Z) / (Cross[ci + 1].Z - Cross[ci].Z);
					float f1 = (kx1 - Cross[ci].Z) / (Cross[ci + 1].Z - Cross[ci].Z);
					var a0 = v00.Lerp(v10, f0);
					var a1 = v00.Lerp(v10, f1);
					var b0 = v01.Lerp(v11, f0);
					var b1 = v01.Lerp(v11, f1);
					float ky0 = Mathf.Lerp(cross[ci], cross[ci + 1], f0);
					float ky1 = Mathf.Lerp(cross[ci], cross[ci + 1], f1);
					K2(a0, along[ai], ky0, kc); K2(b0, along[ai + 1], ky0, kc); K2(b1, along[ai + 1], ky1, kc);
					K2(a0, along[ai], ky0, kc); K2(b1, along[ai + 1], ky1, kc); K2(a1, along[ai], ky1, kc);
				}
			}
			else
			{
				void V(Vector3 p, float u, float v, Color col)
				{
					st.SetColor(col);
					st.SetNormal(n);
					st.SetUV(new Vector2(u, v));
					st.AddVertex(p);
				}
				var white = Colors.White;
				V(v00, along[ai], cross[ci], white); V(v01, along[ai + 1], cross[ci], white); V(v11, along[ai + 1], cross[ci + 1], white);
				V(v00, along[ai], cross[ci], white); V(v11, along[ai + 1], cross[ci + 1], white); V(v10, along[ai], cross[ci + 1], white);
			}
			}
		}

		var mesh = new ArrayMesh();
		foreach (var (m, s) in sts)
		{
			s.SetMaterial(m);
			s.Commit(mesh);
			// The tools are disposed once committed; the mesh keeps the committed arrays.
			s.Dispose();
		}
		_ground = new MeshInstance3D { Mesh = mesh };
		_ground.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
		AddChild(_ground);
	}

	// ══════════════════════════════════════════════════════════════
	//  COUNTRY
	// ══════════════════════════════════════════════════════════════

	static bool Green(Color c) => c.G > c.R * 1.05f && c.G > c.B * 1.1f;

	void AddProps()
	{
		var g = Geometry;
		// A fixed seed places the props the same on every build, so a course looks the same each
		// visit.
		var rnd = new RandomNumberGenerator { Seed = 7 };
		var flora = Flora();
		Texture2D Tree() => flora.Flora[rnd.RandiRange(0, flora.Flora.Length - 1)];

		int SegAt(float x) =>
			g.SegmentAt(Mathf.Clamp(x / U, 0f, g.TotalX - 1f));
		bool NearDrop(float x)
		{
			for (int i = 0; i < g.Course.Segments.Length; i++)
				if (g.Course.Segments[i].Kind == SimSegKind.Fly
					&& x > g.StartX[i] * U - 3f
					&& x < g.StartX[i] * U + SwimNear)
					return true;
			return false;
		}
		bool Climb(float x) =>
			g.Course.Segments[SegAt(x)].Kind == SimSegKind.Climb;

		void Prop(Texture2D tex, float x, float z, float size)
		{
			// Nothing is placed from 3 units before a drop's start to SwimNear after it.
			if (NearDrop(x)) return;
			Billboard(tex, new Vector3(x,
				HeightAt(x, z) - size / tex.GetHeight(), z),
				size, true, false, false);
		}
		float TreeSize(float lo, float hi) => rnd.RandfRange(lo, hi) * flora.EraSize;

		// Each habitat keeps its own growth: where the country allows no
		// trees, only an occasional one stands and the rest are boulders.
		Texture2D Stand()
		{
			if (flora.AllowTrees || rnd.Randf() < flora.Chance * 6f)
				return Tree();
			return Boulder(flora.Green, rnd.RandiRange(0, 3), false);
		}
		float Spacing() => flora.AllowTrees ? 1f : 3f;

		// The same reach as the profile: from before the start to past the finish.
		float from = -2000f * U, to = (g.TotalX + 3000f) * U;
		float x;

		// A row just off the track's edge: boulders along the climbs,
		// growth elsewhere.
		for (x = from; x < to; x += rnd.RandfRange(2.2f, 4.5f) * Spacing())
		{
			if (Climb(x))
				Prop(Boulder(_rock.WallTone, rnd.RandiRange(0, 3), false),
					x, rnd.RandfRange(-3.0f, -1.8f), rnd.RandfRange(1.2f, 2.0f));
			else
			{
				var tex = Stand();
				Prop(tex, x, rnd.RandfRange(-4.0f, -2.2f),
					flora.Flora.Contains(tex)
						? TreeSize(4.2f, 5.6f) : rnd.RandfRange(0.9f, 1.6f));
			}
		}
		// Four rows further out, seven metres apart.
		for (int layer = 0; layer < 4; layer++)
			for (x = from; x < to; x += rnd.RandfRange(3f, 7f) * Spacing() * (flora.AllowTrees ? 1f : 1.5f))
			{
				var tex = Stand();
				Prop(tex, x, -7f - layer * 7f + rnd.RandfRange(-2.5f, 2.5f),
					flora.Flora.Contains(tex)
						? TreeSize(DuckNear, 7f) : rnd.RandfRange(1f, 2.2f));
			}

		// The course's own scenery, set off the track edge so a horse in a
		// gap always has a clear lane.
		for (x = from; x < to; x += rnd.RandfRange(6f, 14f))
		{
			var rockTone = Theme.Looks[SegAt(x)].Walls.WallTone;
			bool board = Green(rockTone);
			Prop(board ? Theme.Looks[SegAt(x)].Walls.Lone()
					: Boulder(flora.Green, rnd.RandiRange(0, 3), true),
				x, rnd.RandfRange(-1.9f, -1.4f), board ? 1.1f : 0.5f);
		}
		// Boulders down both banks, a small course's scale. Clear of the
		// gap for the same reason as the trees: a boulder there is in the
		// horse's lane.
		for (x = from; x < to; x += rnd.RandfRange(2f, 5f))
		{
			// Both banks of a climb, reaching all the way back to where the
			// lane rises off the track: a rise sits in the course, so
			// everything either side of it is that course.
			if (!Climb(x)) continue;
			Prop(Boulder(_rock.WallTone, rnd.RandiRange(0, 3), false), x,
				rnd.RandfRange(18.6f, 21.0f), rnd.RandfRange(0.5f, 0.9f));
		}
		for (x = from; x < to; x += rnd.RandfRange(3f, 6f))
		{
			// General country continues over both climbs: a sign or a boulder
			// on top of the rise, where the lane runs along a shoulder.
			if (Climb(x)) continue;
			Prop(rnd.Randf() < 0.5f
					&& Green(Theme.Looks[SegAt(x)].Walls.WallTone)
					? Theme.Looks[SegAt(x)].Walls.Lone()
					: Boulder(flora.Green, rnd.RandiRange(0, 3), false),
				x, rnd.RandfRange(18.6f, 21.0f), rnd.RandfRange(0.6f, 1.0f));
		}

		// Over each drop, growth scattered across both banks, clear of
		// its last stretch.
		for (int s = 0; s < g.Course.Segments.Length; s++)
			if (g.Course.Segments[s].Kind == SimSegKind.Fly)
				for (int i = (int)((g.StartX[s + 1] - g.StartX[s]) * U * 1.2f); i-- > 0;)
				{
					x = rnd.RandfRange(g.StartX[s] * U + 3f, g.StartX[s + 1] * U - 4f);
					if ((x / U - g.StartX[s])
						/ (g.StartX[s + 1] - g.StartX[s]) > 0.68f) continue;
					var tex = flora.AllowTrees ? Tree() : Stand();
					Prop(tex, x, rnd.RandfRange(-1f, 17f),
						flora.Flora.Contains(tex)
							? TreeSize(4f, 6f) : rnd.RandfRange(1f, 2f));
				}
	}

	// ══════════════════════════════════════════════════════════════
	//  FIELDS
	// ══════════════════════════════════════════════════════════════

	void AddFields()
	{
		float xt0 = _profile[0].X;
		float xt1 = _profile[^1].X;

		float xf0 = xt0 - EndReach;
		float xf1 = xt1 + EndReach;
		float zBack = FarZ - FarBack;
		float zFront = Cross[^1].Z;
		float zOut = zFront + NearRows[^1];

		// The lower edge of the country: the mesh keeps falling away,
		// so planes at the lowest terrain along either band. They
		// write only behind the terrain's depth, so above it they stay
		// clipped to the distant sky.
		float lo = float.MaxValue;
		float mean = 0f;
		foreach (var s in _profile) { lo = Mathf.Min(lo, s.Y); mean += s.Y; }
		// zCover is a height despite its name: the profile's mean plus 3.5, used as the plain's
		// level at the grid border and for open cells.
		float zCover = (mean / _profile.Count) + 3.5f;

		// The first open of a course draws its world in steps a frame apart, a drawing
		// the editor takes of each course for every open that comes after; the ground's
		// height one asks of may still be a plane, for that open only.
		FieldsUp();

		if (Theme.Horizon == "sea")
		{
			// A sea horizon gets water at lo - 0.8 instead of the grid, and returns before any
			// trees or mist.
			AddSea(xf0, xf1, zBack, zOut, lo - 0.8f);
			AddKitIslands(lo - 0.8f);
			return;
		}

		// The field's grid, one line every RailBefore either way.
		var xs = Axis(xf0, xf1, RailBefore);
		var zs = Axis(zBack, zOut, RailBefore);
		int nx = xs.Count, nz = zs.Count;
		Vector3[,] pos;

		bool Covered(float x, float z) => x >= xf0 && x <= xf1 && z >= zBack && z <= zOut;
		bool Inside(float x, float z) =>
			x > xf0 + 1f && x < xf1 - 1f && z > zBack + 1f && z < zOut - 1f;
		float Away(float x, float z) => Mathf.Max(
			Mathf.Max(xf0 - x, x - xf1), Mathf.Max(zBack - z, z - zOut));

		// The field's height at a point, between its grid lines.
		float HeightOn(float x, float z)
		{
			int a = xs.BinarySearch(x);
			// A missed BinarySearch gives the complement of the next index; one less is the cell
			// below, clamped so i + 1 stays in range.
			int i = Mathf.Clamp(a < 0 ? ~a - 1 : a, 0, nx - 2);
			int b = zs.BinarySearch(z);
			int j = Mathf.Clamp(b < 0 ? ~b - 1 : b, 0, nz - 2);
			float f = (x - xs[i]) / (xs[i + 1] - xs[i]);
			float t = (z - zs[j]) / (zs[j + 1] - zs[j]);
			return Mathf.Lerp(
				Mathf.Lerp(pos[i, j].Y, pos[i + 1, j].Y, f),
				Mathf.Lerp(pos[i, j + 1].Y, pos[i + 1, j + 1].Y, f), t);
		}

		// Covered cells take the country's own height and the border the
		// plain's; every other cell relaxes smoothly between them.
		var h = new float[nx, nz];
		var cov = new bool[nx, nz];
		for (int i = 0; i < nx; i++) for (int j = 0; j < nz; j++)
		{
			float x = xs[i], z = zs[j];
			if (i == 0 || j == 0 || i == nx - 1 || j == nz - 1)
			{ h[i, j] = zCover; cov[i, j] = true; }
			else if (Covered(x, z))
			{ h[i, j] = CountryY(x, z) - 0.6f; cov[i, j] = true; }
			else h[i, j] = zCover;
		}
		// 400 Jacobi-style passes relax open cells toward their four neighbours, so the plain
		// slopes smoothly from covered heights to the border level.
		for (int pass = 0; pass < 400; pass++)
			for (int i = 1; i < nx - 1; i++)
				for (int j = 1; j < nz - 1; j++)
					if (!cov[i, j])
						h[i, j] = 0.25f * (h[i - 1, j] + h[i + 1, j]
							+ h[i, j - 1] + h[i, j + 1]);

		// Only the plain rolls; the country carries its own relief.
		float relief = Theme.Horizon switch
		{
			"peaks" => 40f, "volcano" => 30f,
			"dunes" => 14f, "snowfield" => 12f, _ => 24f,
		};
		pos = new Vector3[nx, nz];
		for (int i = 0; i < nx; i++) for (int j = 0; j < nz; j++)
		{
			float x = xs[i], z = zs[j];
			float y = h[i, j];
			// The wild outskirt rolls on; the country never does.
			if (!cov[i, j] || i == 0 || j == 0 || i == nx - 1 || j == nz - 1)
				y += (Fbm(x * 0.005f + 71f, z * 0.005f + 13f, 4) - 0.45f)
					* 2f * relief * Smooth(SolidReach, 420f, Mathf.Max(0f, Away(x, z)));
			pos[i, j] = new Vector3(x, y, z);
		}

		using var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);
		for (int i = 0; i + 1 < nx; i++)
		for (int j = 0; j + 1 < nz; j++)
		{
			// The course's own land is a hole here: the ground mesh is
			// already there.
			if (Inside(xs[i], zs[j]) && Inside(xs[i + 1], zs[j + 1])) continue;

			// Columns wholly within the track's X range are always drawn; beyond it a cell is
			// drawn only where OnCourse, given the warped corners, says no.
			if (xs[i] > xt0 && xs[i + 1] < xt1 || !OnCourse(
				xs[i], xs[i + 1],
				Hd2dCurve.Warp(pos[i, j]), Hd2dCurve.Warp(pos[i + 1, j]),
				Hd2dCurve.Warp(pos[i, j + 1]), Hd2dCurve.Warp(pos[i + 1, j + 1])))
			{
				var v00 = pos[i, j];
				var v01 = pos[i + 1, j];
				var v10 = pos[i, j + 1];
				var v11 = pos[i + 1, j + 1];
				var n = (v10 - v00).Cross(v01 - v00);
				n = n.Normalized();
				void V(Vector3 p)
				{
					// A light noise varies the tone; alpha fades in with distance.
					float wob = Fbm(p.X * 0.05f, p.Z * 0.05f + 40f, 3);
					// Alpha is 0 close in and reaches 1 by 120 units outside the covered area or
					// 130 behind FarZ, whichever is further.
					float back = Mathf.Max(Smooth(30f, 120f, Away(p.X, p.Z)),
						Smooth(40f, 130f, FarZ - p.Z));
					float tn = 0.82f + 0.4f * wob;
					st.SetColor(new Color(tn, tn, tn, back));
					st.SetNormal(n);
					st.SetUV(new Vector2(p.X, p.Z));
					st.AddVertex(p);
				}
				// The normal is set before the V calls use it, so each cell is lit from above even
				// if its winding faces down.
				if (n.Y < 0) n = -n;
				V(v00); V(v01); V(v11);
				V(v00); V(v11); V(v10);
			}
		}
		// The material is duplicated so setting plains does not change the shared floor material.
		var sm = (ShaderMaterial)Mat(Theme.Far, TileKind.Floor, 7).Duplicate();
		sm.SetShaderParameter("plains", true);
		st.SetMaterial(sm);
		var land = new MeshInstance3D { Mesh = st.Commit() };
		land.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
		AddChild(land);

		AddKitBack(xs, zs, pos);

		// Haze over every part of the field below where anything stands at
		// it: it thins toward the covered band and ends before the country
		// does, so the haze reads as distance rather than as a wall.
		AddMist(xs, zs, pos, zCover, xt0, xt1, zFront);

		// Trees in the far fields: clumps kept off the covered field, on
		// the rolled ground.
		var flora = Flora();
		if (!flora.AllowTrees) return;
		var rng = new RandomNumberGenerator { Seed = 47 };
		float sz = 5.5f * flora.EraSize;
		// 260 clumps of 3 to 14 trees each, seeded 47; clumps centred within 8 units of the
		// covered area are skipped, and so is any single tree inside it.
		for (int i = 0; i < 260; i++)
		{
			float x = rng.RandfRange(xf0 - 700f, xf1 + 700f);
			float z = rng.RandfRange(zBack - 700f, zOut + 500f);
			if (Covered(x, z) || Away(x, z) < 8f) continue;
			int trees = rng.RandiRange(3, 14);
			for (int k = 0; k < trees; k++)
			{
				float tx = x + rng.RandfRange(-14f, 14f);
				float tz = z + rng.RandfRange(-9f, 9f);
				if (Covered(tx, tz)) continue;
				var tex = flora.Flora[rng.RandiRange(0, flora.Flora.Length - 1)];
				CopseTree(tex, new Vector3(tx, HeightOn(tx, tz) - 0.2f, tz),
					sz * rng.RandfRange(0.8f, 1.3f));
			}
		}
		// The copses this course's country carries over its hills and graveyards,
		// on the ground the floor actually stands up to there.
		AddKitCopses();
	}

	/// <summary>Haze hovering just off the ground across the wider field. Left
	/// out over dunes unless there is fog, and kept off the strip around the
	/// course.</summary>
	void AddMist(List<float> xs, List<float> zs, Vector3[,] ground,
		float mean, float xt0, float xt1, float zNear)
	{
		if (Theme.Horizon == "dunes" && Theme.Weather != "Fog") return;

		var sh = new ShaderMaterial
		{
			Shader = GD.Load<Shader>("res://shaders/hd2d_mist.gdshader")
		};
		sh.SetShaderParameter("thick", MistThickness());
		sh.SetShaderParameter("strip_far", FarZ - SolidReach);
		sh.SetShaderParameter("strip_near", zNear + 10f);
		sh.SetShaderParameter("strip_x0", xt0 - 10f);
		sh.SetShaderParameter("strip_x1", xt1 + 10f);
		var st = new SurfaceTool();

		// Mist sits 4.6 above the ground but never above mean - 2; the red channel carries the
		// remaining fraction of that 4.6 to the shader.
		Vector3 At(int xi, int zi) => new(xs[xi], Mathf.Min(ground[xi, zi].Y + 4.6f, mean - 2f), zs[zi]);
		bool OnStrip(int xi, int zi) =>
			xs[xi] >= xt0 && xs[xi] <= xt1 && zs[zi] >= FarZ && zs[zi] <= zNear;

		void V(int xi, int zi)
		{
			var p = At(xi, zi);
			st.SetNormal(Vector3.Up);
			st.SetUV(new Vector2(p.X, p.Z));
			st.SetColor(new Color(Mathf.Clamp((p.Y - ground[xi, zi].Y) / 4.6f, 0f, 1f), 0f, 0f, 1f));
			st.AddVertex(p);
		}

		try { st.Begin(Mesh.PrimitiveType.Triangles);
		for (int xi = 0; xi + 1 < xs.Count; xi++)
		for (int zi = 0; zi + 1 < zs.Count; zi++)
		{
			// Skip quads wholly inside the country strip: the country
			// draws its own haze there, and the ground there is the
			// track's, whose own height this plane would never match.
			if (OnStrip(xi, zi) && OnStrip(xi + 1, zi)
				&& OnStrip(xi, zi + 1) && OnStrip(xi + 1, zi + 1)) continue;
			V(xi, zi); V(xi + 1, zi); V(xi + 1, zi + 1);
			V(xi, zi); V(xi + 1, zi + 1); V(xi, zi + 1);
		}
		st.SetMaterial(sh);
		_mist = new MeshInstance3D
		{
			Mesh = st.Commit(), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			Name = "Mist",
		};
		AddChild(_mist);
		} finally { st?.Dispose(); }
	}

	float MistThickness()
	{
		float density = Theme.Time switch
		{
			"dawn" => 0.6f, "night" => 0.4f, "floodlit" => 0.4f, "haze" => 0.4f,
			"storm" => 0.4f, "dusk" => 0.35f, "cloudy" => 0.3f, "golden" => 0.2f,
			_ => 0.12f,
		};
		// Dunes zero the base density, so only fog's extra 0.3 shows there; the result is capped
		// at 1.
		density *= Theme.Horizon switch
		{
			"dunes" => 0f, "snowfield" => 1.3f, "sea" => 1.1f, _ => 1f,
		};
		if (Theme.Weather == "Fog") density += 0.3f;
		return Mathf.Min(1f, density);
	}

	// The growth the country allows: the trees it grows, their size, whether trees stand
	// freely, how often a lone tree or rock stands where they don't, and the stones' tone.
	private (Texture2D[] Flora, float EraSize, bool AllowTrees, float Chance, Color Green) Flora()
	{
		var trees = new[] { GD.Load<Texture2D>("res://content/tiles/objects/Tree_Town.png") };
		var stone = Theme.Walls.WallTone;
		return Theme.Horizon switch
		{
			"dunes" or "volcano" => (trees, 0.8f, false, 0.02f, stone),
			"peaks" or "snowfield" => (trees, 1.2f, true, 0.06f, stone),
			_ => (trees, 1f, true, 0.04f, stone),
		};
	}

	// The landforms the stretches' dressing asks for, landed on the course and settled on the
	// ground as it stands before them; none where no stretch asks.
	void PlanLand()
	{
		var g = Geometry;
		var all = new List<TorsaTec.Art.Dressing.Landform>();
		for (int i = 0; i < g.Course.Segments.Length && i < Theme.Looks.Length; i++)
			if (Theme.Looks[i].Dress is { } dress)
				all.AddRange(dress.LandOnCourse(g.StartX[i] * U, TrackFarZ));
		Land = all.Count == 0 ? TorsaTec.Art.Dressing.Landforms.None : new TorsaTec.Art.Dressing.Landforms(all).Settle(HeightAt);
	}

	// The hills behind the far bank on a hilly horizon, filed by HillCell-wide cell of x; none
	// elsewhere. A fixed seed keeps them the same every build.
	void PlanBackdrop()
	{
		_hills = null;
		if (Theme.Horizon is not ("hills" or "peaks")) return;
		_hills = new Dictionary<int, List<Hill>>();
		var rng = new RandomNumberGenerator { Seed = 29 };
		float from = _profile[0].X - EndReach, to = _profile[^1].X + EndReach;
		float tall = Theme.Horizon == "peaks" ? 14f : 6f;
		for (float x = from; x < to; x += rng.RandfRange(10f, 30f))
		{
			var hill = new Hill(x, rng.RandfRange(8f, 30f), rng.RandfRange(8f, 20f), rng.RandfRange(5f, 12f), tall * rng.RandfRange(0.4f, 1f));
			// Filed under every cell its reach touches, so a lookup needs only its own cell.
			for (int c = Mathf.FloorToInt((x - hill.Rx) / HillCell); c <= Mathf.FloorToInt((x + hill.Rx) / HillCell); c++)
			{
				if (!_hills.TryGetValue(c, out var list)) _hills[c] = list = new List<Hill>();
				list.Add(hill);
			}
		}
	}

	// The cross-section's height back behind the track, raised by the hills whose reach covers
	// the point: each a smooth dome over its ellipse.
	float Backdrop(float x, float back, float cross)
	{
		if (!_hills.TryGetValue(Mathf.FloorToInt(x / HillCell), out var near)) return cross;
		float lift = 0f;
		foreach (var hill in near)
		{
			float dx = (x - hill.X) / hill.Rx, dd = (back - hill.D) / hill.Rd;
			float r = dx * dx + dd * dd;
			if (r < 1f) lift = Mathf.Max(lift, hill.H * (1f - r) * (1f - r));
		}
		return cross + lift;
	}

	// ══════════════════════════════════════════════════════════════
	//  COUNTRY, DECOR AND THE BAKED POSTCARD
	// ══════════════════════════════════════════════════════════════

	// The country past the rim: below the near side, and on past both ends of the course.
	void AddCliffs()
	{
		AddNearCountry();
		AddEnds();
	}

	// The far land behind the course, out from the far bank to the horizon, blending from the
	// profile's edge to the horizon's own height.
	void AddHorizon()
	{
		float mean = 0f;
		foreach (var s in _profile) mean += s.Y;
		float far = _profileMean + Theme.Horizon switch
		{
			"peaks" => 30f,
			"hills" => 12f,
			"snowfield" => 16f,
			"sea" => -0.8f,
			_ => 6f,
		};
		AddFarLand(_profile[0].X - EndReach, _profile[^1].X + EndReach, mean, far);
	}

	// The scatter that dresses the course's own ground: the climbs' and the switchbacks' slopes,
	// and the villages and fences at its ends.
	void AddDecor()
	{
		AddClimbDecor();
		AddSlopeDecor();
		AddVenue();
	}

	// Bends every mesh built here onto the curved course, forty a step, leaving out what is
	// under skip (a postcard's scenery, bent when it was baked). The ground is also handed to
	// the sight test. Nothing is bent while the course lies straight.
	IEnumerable<object> BendMeshes(Node skip = null)
	{
		if (!Hd2dCurve.Bent || !Bends) yield break;
		int done = 0;
		foreach (var node in FindChildren("*", "MeshInstance3D", true, false))
		{
			if (node is not MeshInstance3D mesh || mesh.Mesh is null || (skip != null && skip.IsAncestorOf(mesh))) continue;
			var group = Transform3D.Identity;
			for (var up = mesh.GetParent(); up != null && up != this; up = up.GetParent())
				if (up is Node3D n) group = n.Transform * group;
			bool ground = mesh == _ground;
			Bend(mesh, group, ground, ground);
			if (++done % 40 == 0) yield return null;
		}
	}

	// The key a postcard of this course must carry: the scenery code, the course, its look and
	// the switches that shape what is built.
	public static string KeyFor(TorsaTec.Sim.Course course, TrackTheme theme, bool bends)
	{
		var key = SceneryInputs.AddTo(new TorsaTec.Art.Dressing.SceneryKey());
		key.Part("course").Add(course.Key).Add(course.Segments.Length);
		foreach (var s in course.Segments) key.Add(s.Kind.ToString()).Add(s.Length).Add(s.Bend).Add(s.Downhill);
		key.Part("theme").Add(theme.Horizon).Add(theme.Venue).Add(theme.Fx);
		foreach (var l in theme.Looks) key.Add(l.Set).Add(l.Top).Add(l.Floor?.Name).Add(l.Walls?.Name).Add(l.Cover);
		key.Part("view").Add(bends).Add(Crowd).Add(ArtCourse.On).Add(Hd2dVoxel.On);
		return key.ToString();
	}

	string BakeKey() => KeyFor(Geometry.Course, Theme, Bends);

	// A postcard of this course: refused without a root; else its open ground and its sight grid
	// are taken back.
	bool TakeBaked(BakedScenery.Loaded pre)
	{
		if (pre.Root is null) return false;
		if (pre.OpenGround() is { } grid)
			_open = new TorsaTec.Art.Dressing.OpenGround(grid, HeightAt, (x, z) => null);
		if (pre.Sight() is { } sight) Hd2dSight.Take(sight);
		return true;
	}

	// The course built on a postcard: the floor, the trackside and the wild built live, the
	// postcard's trees and props placed as they were baked.
	IEnumerable<object> BuildOnBaked(BakedScenery.Loaded pre)
	{
		BuildMesh();
		yield return null;
		AddChild(pre.Root);
		foreach (var (patch, parent) in pre.VisibilityParents()) patch.VisibilityParent = patch.GetPathTo(parent);
		AddTrackside();
		AddWild();
		yield return null;
		foreach (var step in BendMeshes(pre.Root)) yield return step;
		// The wheels turn through the curve themselves, so they go in once the bending is done.
		foreach (var (mesh, at, turns, reach) in pre.Spinners)
			AddChild(new ArtSpinner { Mesh = mesh, At = at, Turns = turns, Reach = reach });
	}

	// What a postcard keeps: every built node but the floor, the furniture, the head-on rail and
	// the wild (built live on loading), moved under one root; the patches' visibility parents, the
	// wheels (scripted, so not packed), the sight grid and the open ground.
	internal (Node3D Root, Godot.Collections.Dictionary Side) TakeForBake()
	{
		var root = new Node3D { Name = "Scenery" };
		foreach (var child in GetChildren())
		{
			if (child is not Node3D node || node == _ground || node == _furniture || node == _headOn || node == _wildRoot) continue;
			RemoveChild(node);
			root.AddChild(node);
		}
		var parents = new List<string>();
		foreach (var node in root.FindChildren("*", "GeometryInstance3D", true, false))
			if (node is GeometryInstance3D patch && !patch.VisibilityParent.IsEmpty && patch.GetNodeOrNull(patch.VisibilityParent) is { } parent)
				parents.AddRange([root.GetPathTo(patch), root.GetPathTo(parent)]);
		var spinners = new Godot.Collections.Array();
		foreach (var spin in GetChildren().OfType<ArtSpinner>())
			spinners.Add(new Godot.Collections.Dictionary { ["mesh"] = spin.Mesh, ["at"] = spin.At, ["turns"] = spin.Turns, ["reach"] = spin.Reach });
		var side = new Godot.Collections.Dictionary { ["spinners"] = spinners, ["visibility_parents"] = parents.ToArray() };
		if (Hd2dSight.Saved() is { } sight)
			side["sight"] = new Godot.Collections.Dictionary
			{
				["x0"] = sight.X0, ["z0"] = sight.Z0, ["bw"] = sight.Bw, ["bh"] = sight.Bh, ["kept_x"] = sight.KeptX,
				["kept_z"] = sight.KeptZ, ["kept_w"] = sight.KeptW, ["kept_h"] = sight.KeptH, ["top"] = sight.Top, ["block_top"] = sight.BlockTop,
			};
		if (_open is not null)
		{
			var g = _open.Saved;
			side["open"] = new Godot.Collections.Dictionary
			{
				["x0"] = g.X0, ["z0"] = g.Z0, ["nx"] = g.Nx, ["nz"] = g.Nz, ["top"] = g.Top, ["crown"] = g.Crown,
			};
		}
		return (root, side);
	}

	// A line on what was built: meshes, their triangles, and the batched boards.
	string SceneryCheck()
	{
		int meshes = 0, boards = 0;
		long triangles = 0;
		foreach (var node in FindChildren("*", "", true, false))
		{
			if (node is MeshInstance3D { Mesh: { } m })
			{
				meshes++;
				triangles += m.GetFaces().Length / 3;
			}
			else if (node is MultiMeshInstance3D { Multimesh: { } mm }) boards += mm.InstanceCount;
		}
		return $"{meshes} meshes, {triangles} triangles, {boards} boards";
	}
}
