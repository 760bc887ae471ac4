using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Art;
using TorsaTec.Art.Dressing;
using TorsaTec.Sim;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Node3D
{
	/// <summary>The grandstands: stepped concrete tiers, back wall, roof and light posts, with the crowd seated on the tiers.</summary>
	private void AddStands(bool crowdOnly = false)
	{
		// Maps a depth to a tier index: 0 at the stand front, one more per TierDepth back, clamped
		// to the four tiers 0..3, so points in front or behind land on the first or last tier.
		int RowOf(float fy) => Mathf.Clamp((int)((StandFront - fy) / TierDepth), 0, 3);
		// Tier floors sit one unit apart starting one unit up, so tier 3's floor is at 4.
		float RowFloor(float go) => 1 + RowOf(go) * 1f;

		void Pillar(StandardMaterial3D gr, float hh, float yBottom, float yTop, float hi)
		{
			var p = new MeshInstance3D();
			p.Mesh = new BoxMesh { Size = new Vector3(0.4f, yTop - yBottom, 0.4f), Material = gr };
			p.Position = new Vector3(hh, (yBottom + yTop) / 2, hi);
			p.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
			AddChild(p);
		}

		// One quad, normal pointing out of the stand.
		void Quad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
		{
			// The two edges from a give the winding's normal; the sign is then forced toward +Y/+Z
			// so a reversed corner order still faces out of the stand and up.
			Vector3 n = (b - a).Cross(d - a).Normalized();
			if (n.Dot(new Vector3(0, 1, 1)) < 0) n = -n;
			foreach (var v in new[] { a, b, c, a, c, d })
			{
				st.SetNormal(n);
				st.AddVertex(v);
			}
		}
		var concrete = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.66f, RiserShade, 0.72f),
			Roughness = 0.9f,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
		};
		var steel = new StandardMaterial3D { AlbedoColor = new Color("4a5568"), Roughness = 0.9f, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
		var dark = new StandardMaterial3D { AlbedoColor = new Color("2d3748"), Roughness = 0.7f, CullMode = BaseMaterial3D.CullModeEnum.Disabled };

		// The flag is set for the whole stands pass and cleared at the end, so anything that reads
		// it sees true only while the stands are being built.
		_standsPass = true;
		// A fixed seed keeps the crowd's gaps, pictures and jitter the same on every build; the
		// draws from this generator must stay in the same order or the crowd changes.
		var rng = new RandomNumberGenerator { Seed = 41 };
		// The pictures the crowd are cut from: built once, shared by every run.
		var pictures = KeptCrowdPictures(rng);
		foreach (var (x0, x1) in Stands())
		{
			// A kitted venue dresses its own stands, so the stock shell is not added.
			bool kitted = !crowdOnly && KitStands(x0, x1);
			void Add(SurfaceTool st, Material mat)
			{
				// A kitted bay still runs the loop so the crowd is seated, but none of its shell
				// meshes are committed.
				if (kitted) return;
				st.SetMaterial(mat);
				var mi = new MeshInstance3D { Mesh = st.Commit() };
				mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
				AddChild(mi);
			}
			using var st = new SurfaceTool();
			st.Begin(Mesh.PrimitiveType.Triangles);
			using var stFloor = new SurfaceTool();
			stFloor.Begin(Mesh.PrimitiveType.Triangles);
			using var stRoof = new SurfaceTool();
			stRoof.Begin(Mesh.PrimitiveType.Triangles);
			// Crowd-only runs skip the shell entirely; the loop steps one unit at a time and the
			// last step is cut short at x1.
			for (float xs = x0; xs < x1 && !crowdOnly; xs++)
			{
				float x2 = Mathf.Min(xs + 1, x1);
				float ys = HeightAt(xs, 0), ye = HeightAt(x2, 0);

				Quad(stFloor, new Vector3(xs, ys, StandFront), new Vector3(x2, ye, StandFront), new Vector3(x2, ye + 1, StandFront), new Vector3(xs, ys + 1, StandFront));
				// Each tier: its tread, then the riser up to the next.
				for (int j = 0; j < 4; j++)
				{
					// Tier j's tread runs from fy back to go, one TierDepth deep; tier 0 starts at
					// StandFront.
					float fy = StandFront - j * TierDepth, go = fy - TierDepth;
					// Tread height gy and the next riser top gr: tier 0 spans 1..2, tier 3 spans
					// 4..5, which meets the back wall's height of 5.
					float gy = 1 + j * 1f, gr = gy + 1;
					Quad(st, new Vector3(xs, ys + gy, fy), new Vector3(x2, ye + gy, fy), new Vector3(x2, ye + gy, go), new Vector3(xs, ys + gy, go));
					Quad(stFloor, new Vector3(xs, ys + gy, go), new Vector3(x2, ye + gy, go), new Vector3(x2, ye + gr, go), new Vector3(xs, ys + gr, go));
				}
				float gh = 5;
				// The back wall drops from the top tier down to half a unit below the ground
				// behind the stand, so no gap shows at its foot.
				Quad(stFloor, new Vector3(xs, ys + gh, StandBack), new Vector3(x2, ye + gh, StandBack), new Vector3(x2, HeightAt(x2, -20) - 0.5f, StandBack), new Vector3(xs, HeightAt(xs, -20) - 0.5f, StandBack));
				// The roof, rising from its low front edge to the back, and its front fascia.
				float gf = gh + 2.6f;
				// The roof sits 2.6 above the top tier and climbs a further 0.6 toward the back.
				Quad(stRoof, new Vector3(xs, ys + gf, RoofFront), new Vector3(x2, ye + gf, RoofFront), new Vector3(x2, ye + gf + 0.6f, StandBack - 0.5f), new Vector3(xs, ys + gf + 0.6f, StandBack - 0.5f));
				Quad(stRoof, new Vector3(xs, ys + gf - KerbTurning, RoofFront), new Vector3(x2, ye + gf - KerbTurning, RoofFront), new Vector3(x2, ye + gf, RoofFront), new Vector3(xs, ys + gf, RoofFront));

				// A light post every eighth unit, up to the roof.
				if (!kitted && Mathf.PosMod(xs, 8) < 1)
				{
					float gt = -6.3f;
					// The post stands at depth -6.3 on that depth's tier floor, rising to the roof
					// underside.
					Pillar(steel, xs, ys + RowFloor(gt), ys + gf, gt);
				}
			}

			for (int tier = 0; tier < 4; tier++)
			{
				float fy = StandFront - tier * TierDepth, go = fy - TierDepth;
				float gy = 1 + tier * 1f;
				// The row the light posts stand on.
				bool row = RowOf(-6.3f) == tier;
				for (float seat = x0 + 0.7f; seat < x1 - KerbTurning; seat += Seat)
				{
					// About 15% of seats are left empty.
					if (rng.Randf() < 0.15f) continue;
					// On the posts' row, the seats beside each post stay empty.
					if (row && (Mathf.PosMod(seat, 8) < 0.7f || Mathf.PosMod(seat, 8) > 7.5f)) continue;
					var (tex, w) = SeatFor(pictures, seat, rng);
					var pos = new Vector3(seat + rng.RandfRange(-0.15f, 0.15f), HeightAt(seat, 0) + gy,
						fy - 1.21f + rng.RandfRange(-0.12f, 0.12f));
					Billboard(tex, pos, w, fromWall: true);
				}
			}
			// Crowd-only runs stop here, before end walls and meshes are added.
			if (crowdOnly) continue;
			// End walls closing the bay, low at the front and up to the back wall.
			foreach (float xEnd in new[] { x0, x1 })
			{
				float yl = HeightAt(xEnd, 0);
				const float endWall = 5;
				Quad(stFloor, new Vector3(xEnd, yl, StandFront), new Vector3(xEnd, yl + 1, StandFront), new Vector3(xEnd, yl + endWall, StandBack), new Vector3(xEnd, yl, StandBack));
			}

			Add(st, concrete);
			Add(stFloor, steel);
			Add(stRoof, dark);
		}
		_standsPass = false;
	}

	/// <summary>The venue's own turn style, or the plain one.</summary>
	private TurnStyle Turns =>
		Theme.Venue is { } v && TurnStyles.TryGetValue(v, out var ts) ? ts : PlainTurns;

	private Color KerbStripeColour(float x0, float x1) =>
		Mathf.PosMod(Mathf.Floor((x0 + x1) / 2 / 1), 2) == 0 ? Turns.KerbA : Turns.KerbB;

	/// <summary>Whether a piece of this kind carries solid vents: only with voxel ground on, and not on the start or finish straight.</summary>
	public static bool SolidVents(SegmentKind kind) =>
		Hd2d.Hd2dVoxel.On && kind is not SegmentKind.Final;

	private List<(Vector3 At, float Rot)> Vents()
	{
		// Computed once and cached; later calls return the same list.
		if (_vents != null) return _vents;
		_vents = [];
		var g = Geometry;
		for (int i = 0; i < g.Course.Segments.Length; i++)
		{
			if (Theme.Looks[i].Set != "vents" || !SolidVents(g.Course.Segments[i].Kind)) continue;
			foreach (var (p, rot) in TrackRenderer.VentSpots(g, g.StartX[i], g.StartX[i + 1]))
			{
				// Turns the vent's height above the track surface into a depth fraction of
				// RailBefore.
				float say = (p.Y - g.SurfaceY(p.X, true)) / RailBefore;
				// Snaps the vent to the voxel grid of size U on both x and z.
				var c = new Vector3(Mathf.Round(p.X) * U, 0, Mathf.Round(say * 1f / U) * U);
				_vents.Add((new Vector3(c.X, HeightAt(c.X, c.Z), c.Z), rot));
			}
		}
		return _vents;
	}

	private void AddVents(Node3D into)
	{
		var vents = Vents();
		// No vents: no crater mesh and no steam node are added.
		if (vents.Count == 0) return;
		var (rise, img) = VentPicture();
		var to = new List<(Vector3, Vector3, Vector2)>();
		foreach (var (at, _) in vents) Crater(to, at, rise);
		into.AddChild(PaintedMesh(to, ImageTexture.CreateFromImage(img), GeometryInstance3D.ShadowCastingSetting.On, true));
		// Steam off every vent, from the height of the hole.
		into.AddChild(Steam(vents, rise[20, 20]));
	}

	// The crater's height field round one vent, laid as voxel steps: each block of equal
	// height becomes one top quad, and every drop to a lower neighbour gets a wall.
	private void Crater(List<(Vector3, Vector3, Vector2)> to, Vector3 at, int[,] rise)
	{
		const int n = 40;
		// The field is centred on the vent: 20 cells of U either side.
		float x0 = at.X - n / 2 * U, z0 = at.Z - n / 2 * U;
		var done = new bool[n, n];
		for (int j = 0; j < n; j++)
		for (int i = 0; i < n; i++)
		{
			// Zero-height cells get no top; cells already covered by a merged block are skipped.
			if (rise[i, j] == 0 || done[i, j]) continue;
			int h = rise[i, j], i1 = i;
			while (i1 + 1 < n && rise[i1 + 1, j] == h && !done[i1 + 1, j]) i1++;
			int j1 = j;
			while (j1 + 1 < n && RowFree(rise, done, i, i1, h, j1 + 1)) j1++;
			// Claims the whole block so its cells are not emitted again.
			for (int y = j; y <= j1; y++) for (int x = i; x <= i1; x++) done[x, y] = true;
			AddQuad(to, GridVertex(x0, z0, i, j, h), GridVertex(x0, z0, i1 + 1, j, h), GridVertex(x0, z0, i1 + 1, j1 + 1, h), GridVertex(x0, z0, i, j1 + 1, h), Vector3.Up);
		}
		(int di, int dj)[] sides = [(1, 0), (-1, 0), (0, 1), (0, -1)];
		foreach (var (di, dj) in sides)
		{
			var n2 = new Vector3(di, 0, dj);
			// A wall facing along x runs along j, and the other way round.
			bool alongJ = di != 0;
			for (int s = 0; s < n; s++)
			for (int t = 0; t < n;)
			{
				int i = alongJ ? s : t, j = alongJ ? t : s;
				int h = RiseOf(rise, n, i, j), h2 = RiseOf(rise, n, i + di, j + dj);
				// Only a drop to a lower neighbour gets a wall; equal or rising steps are skipped
				// here and walled from the other side.
				if (h <= h2) { t++; continue; }
				int k = FaceSide(n, di, dj, i, j);
				// The longest run with the same heights and kind either side.
				int t2 = t;
				// Merges neighbouring cells into one wall while both heights and the kind match,
				// cutting wall quads.
				while (t2 + 1 < n)
				{
					int ni = alongJ ? s : t2 + 1, nj = alongJ ? t2 + 1 : s;
					if (RiseOf(rise, n, ni, nj) != h || RiseOf(rise, n, ni + di, nj + dj) != h2 || FaceSide(n, di, dj, ni, nj) != k) break;
					t2 = t2 + 1;
				}
				// The wall lies on the far cell boundary when facing the positive way, the near
				// one otherwise.
				int edge = alongJ
					? di > 0 ? s + 1 : s
					: dj > 0 ? s + 1 : s;
				var (a0, a1) = EdgeCell(alongJ, edge, t);
				var (b0, b1) = EdgeCell(alongJ, edge, t2 + 1);
				float col = n + k + 0.5f;
				AddQuad(to, WallVertex(x0, z0, a0, a1, h2, col), WallVertex(x0, z0, b0, b1, h2, col), WallVertex(x0, z0, b0, b1, h, col), WallVertex(x0, z0, a0, a1, h, col), n2);
				t = t2 + 1;
			}
		}
	}

	/// <summary>Steam rising off each vent: seven instanced quads per vent, each carrying the
	/// vent's turn and its own frame index for the steam shader.</summary>
	private MultiMeshInstance3D Steam(List<(Vector3 At, float Rot)> vents, int hole)
	{
		const int frames = 7;
		var mm = new MultiMesh
		{
			TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
			UseCustomData = true,
			Mesh = new QuadMesh { Size = Vector2.One },
			InstanceCount = vents.Count * frames
		};
		for (int v = 0; v < vents.Count; v++)
		{
			// Steam starts at the hole's height above the vent, then is bent by the course curve.
			var at = Hd2dCurve.Warp(vents[v].At + new Vector3(0, hole * U, 0));
			for (int k = 0; k < frames; k++)
			{
				// All seven quads share one transform; the shader tells them apart by the frame
				// index in the custom data.
				mm.SetInstanceTransform(v * frames + k, new Transform3D(Basis.Identity, at));
				mm.SetInstanceCustomData(v * frames + k,
					new Color(vents[v].Rot, k, 0, 0));
			}
		}
		// Two triangles per quad are counted toward the set's triangle total.
		_setTriangles += vents.Count * frames * 2;
		return new MultiMeshInstance3D
		{
			Multimesh = mm,
			MaterialOverride = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/hd2d_steam.gdshader") },
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			// The steam drifts well clear of its base point.
			ExtraCullMargin = 8
		};
	}

	/// <summary>The spots that keep clear of every vent.</summary>
	private List<Transform3D> OffVents(List<Transform3D> spots)
	{
		var vents = Vents();
		if (vents.Count == 0) return spots;
		// A spot is dropped if it lies within this distance of a vent on both x and z, a square
		// test.
		const float reach = 0.98333335f;
		return spots.FindAll(spot =>
		{
			var (x, _, z) = spot.Origin;
			foreach (var (v, _) in vents)
				if (Mathf.Abs(x - v.X) < reach && Mathf.Abs(z - v.Z) < reach) return false;
			return true;
		});
	}

	public void TakeOpenGround(Dressed dressed)
	{
		// Open ground is only tracked when some piece lists wild creatures.
		if (!Theme.Looks.Any(l => l.Wild != null)) return;
		_open = new OpenGround(dressed, -U, (Geometry.TotalX + 1) * U, WildFar - 1.5f, WildNear + 1);
	}

	/// <summary>Wild Pokémon in the pieces that list them.</summary>
	private void AddWild()
	{
		var pack = GameContent.LoadPack();
		var g = Geometry;

		// A fixed seed keeps the wild creatures' placement the same on every build.
		var rng = new RandomNumberGenerator { Seed = 59 };
		var taken = new List<Vector3>();
		var root = new Node3D { Name = "Wild" };
		AddChild(_wildRoot = root);
		var missed = new List<string>();
		for (int i = 0; i < g.Course.Segments.Length && i < Theme.Looks.Length; i++)
		{
			if (Theme.Looks[i].Wild is not { } wild) continue;
			bool exhibit = Theme.Looks[i].Set == "interior";
			// Piece bounds are scaled down by 24 into world units.
			float x0 = g.StartX[i] * 1f / 24, x1 = g.StartX[i + 1] * 1f / 24;
			foreach (string part in wild.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				var bits = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				// Each entry reads "species action [count]"; entries with too few words or an
				// unknown action are skipped.
				if (bits.Length < 2 || !Enum.TryParse<WildDoes>(bits[1], true, out var does)) continue;
				if (exhibit && does != WildDoes.High) continue; // the apparatus is not their range
				// A missing or unreadable count means one.
				int count = bits.Length > 2 && int.TryParse(bits[2], out int c) ? c : 1;
				string? sprite = pack.FindSpecies(bits[0])?.Sprite ?? Cameo(bits[0]);
				if (sprite == null) continue;
				var set = SpriteSet.Get(sprite);
				// A wild Pokémon flies with its own flight animations.
				var high = set.First(GameContent.FlightAnimations(sprite));
				var rest = does == WildDoes.High ? high : set.First("Idle", "Walk");
				if (rest == null) continue; // its sheet is absent: not a row to stand in
				var moving = does == WildDoes.Watch ? set.First("Walk")
					: does == WildDoes.Flock ? high : null;
				// One roost for the flock, so they stand together.
				var near = does == WildDoes.Flock ? Spot(rng, x0, x1, 0.5f, 1.2f, taken) : null;
				for (int n = 0; n < count; n++)
				{
					// Each of count creatures aims at its own slice of the piece, (n + 0.2..0.8) /
					// count along it.
					var ducks = does == WildDoes.Swim ? Water(rng, x0, x1, (n + rng.RandfRange(0.2f, 0.8f)) / count, IsLake(i), taken) : null;
					var home = does switch
					{
						WildDoes.High => new Vector3((x0 + x1) / 2, 0, 0),
						WildDoes.Flock => near is { } roost ? Huddle(rng, roost, taken) : null,
						WildDoes.Hang => Crown(rng, x0, x1, (n + rng.RandfRange(0.2f, 0.8f)) / count, taken),
						WildDoes.Swim => ducks.HasValue ? ducks.Value.Series : null,
						// Spaced along the piece.
						_ => Spot(rng, x0, x1, (n + rng.RandfRange(0.2f, 0.8f)) / count, 0.45f, taken),
					};
					// Creatures with no room are counted by species for the log line.
					if (home is not { } h) { missed.Add(bits[0]); continue; }
					if (does != WildDoes.High) taken.Add(h); // the exhibit is no crowd of its own
					var creature = new Sprite3D
					{
						Texture = rest.Texture,
						RegionEnabled = true,
						PixelSize = U,
						Billboard = BaseMaterial3D.BillboardModeEnum.FixedY,
						AlphaCut = SpriteBase3D.AlphaCutMode.Discard,
						TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
						Shaded = false,
						CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
						// Hanging carries the feet high, so the body's centre comes down instead.
						Offset = new Vector2(0, does == WildDoes.Hang ? rest.Extent(0).Item1 - rest.FrameHeight / 2f
							: set.FeetBelowCentre)
					};
					_wildRoot!.AddChild(creature);
					var me = new WildOne
					{
						Node = creature,
						Anim = rest,
						Moving = moving,
						Does = does,
						Home = h,
						Away = h,
						Phase = rng.RandfRange(0, 10),
						X0 = x0,
						X1 = x1,
						Ducks = ducks.HasValue ? ducks.Value.Ducks : false,
						Facing = Facings[rng.RandiRange(0, Facings.Length - 1)],
						Glance = Facings[rng.RandiRange(0, Facings.Length - 1)],
					};
					if (does == WildDoes.Watch && moving != null) me.Away = Stroll(rng, h, taken);
					// Swimmers and hoverers get a soft oval shadow under them.
					if (does is WildDoes.Swim or WildDoes.Hover)
					{
						_wildRoot!.AddChild(me.Shadow = WildShadow(
							set.HalfWidth * 2 * 2 * U * (does == WildDoes.Hover ? 0.45f : 0.6f),
							does == WildDoes.Hover ? 0.18f : 0.32f));
					}
					if (does == WildDoes.High)
					{
						// Sky-high: sized by its own frame height, with its own shadow;
						// both start hidden.
						(int refLo, int refHi) = high.Extent(2);
						// Sky-high sprites are scaled so the measured frame span fills 6.5 units;
						// the span is floored at 8 pixels to stop tiny frames from growing huge.
						creature.PixelSize = 6.5f / Mathf.Max(8, refHi - refLo);
						me.Span = set.HalfWidth * 2 * creature.PixelSize * 0.8f;
						_wildRoot!.AddChild(me.Shadow = WildShadow(1f, 0.3f));
						me.Node.Visible = me.Shadow.Visible = false;
					}
					if (does == WildDoes.Hang)
					{
						// Down from the roost on silk, never so far that the body reaches
						// the ground; the thread runs a little past the drop.
						float hangBody = set.BodyHeight * 2 * U;
						float floor = WildGround(h.X, h.Z);
						float drop = Mathf.Clamp(rng.RandfRange(0.3f, 0.9f),
							0.15f, Mathf.Max(0.15f, h.Y - floor - hangBody - 0.6f));
						me.Home = me.Away = h with { Y = h.Y - drop };
						_wildRoot!.AddChild(me.Thread = SilkThread(drop + 0.3f));
					}
					_wild.Add(me);
				}
			}
		}
		if (_wild.Count > 0 || missed.Count > 0)
			GD.Print($"wild: {_wild.Count} set out"
				+ (missed.Count > 0 ? $", no room for {string.Join(", ", missed.GroupBy(m => m).Select(m => $"{m.Key} {m.Count()}"))}" : ""));
	}

	/// <summary>Whether a creature can stand here: not under the stands, not where the track
	/// squeezes or between its legs, and clear of every other one.</summary>
	private bool Livable(float x, float z, float room, List<Vector3> taken)
	{
		var at = new Vector3(x, 0, z);
		// Squeeze below 0.75 counts as too tight for a creature.
		if (UnderStands(at) || Hd2dCurve.Squeeze(at) < 0.75f || Hd2dCurve.BetweenLegs(at)) return false;
		// Clear of the dressing and out of the water, where the venue has open ground.
		if (_open != null && (!_open.Open(x, z, room, 0.35f) || _open.Water(x, z) != null)) return false;
		foreach (var v in taken)
			if (new Vector2(v.X - x, v.Z - z).Length() < 1.5f) return false;
		return true;
	}

	/// <summary>The ground under a spot: the open ground's height where the venue has it,
	/// the terrain's otherwise.</summary>
	private float WildGround(float x, float z) => _open?.Height(x, z) ?? HeightAt(x, z);

	private Vector3? Spot(RandomNumberGenerator rng, float x0, float x1, float f, float room, List<Vector3> taken)
	{
		for (int tries = 0; tries < 30; tries++)
		{
			// Each retry widens the jitter around f; after 30 misses the spot is given up with
			// null. The fraction stays within 4%..96% of the piece.
			float x = Mathf.Lerp(x0, x1, Mathf.Clamp(f + rng.RandfRange(-0.1f, 0.1f) * (1 + tries / 6f), 0.04f, 0.96f));
			float z = Mathf.Lerp(WildNear, WildFar, rng.Randf());
			if (Livable(x, z, room, taken)) return new Vector3(x, WildGround(x, z), z);
		}
		return null;
	}

	private Vector3? Huddle(RandomNumberGenerator rng, Vector3 c, List<Vector3> taken)
	{
		for (int tries = 0; tries < 12; tries++)
		{
			float x = c.X + rng.RandfRange(-1.4f, 1.4f), z = c.Z + rng.RandfRange(-0.9f, 0.9f);
			var p = new Vector3(x, 0, z);
			if (_open?.Open(x, z, 0f, 0.35f) == false || _open?.Water(x, z) != null) continue;
			// Flock members may stand as close as 0.55 to each other; the roost point itself is
			// not counted against them.
			if (UnderStands(p) || taken.Any(t => t != c && new Vector2(t.X - x, t.Z - z).Length() < 0.55f)) continue;
			return new Vector3(x, WildGround(x, z), z);
		}
		return null;
	}

	// The venues' own turn styles; any other venue takes the plain red and white.
	private static readonly Dictionary<string, TurnStyle> TurnStyles = new();
	private static readonly TurnStyle PlainTurns = new(new Color("e53e3e"), Colors.White, new Color("1c2c5c"), new Color("f6e05e"));

	// The rows a wild creature may face or glance along its picture sheet.
	private static readonly int[] Facings = { 0, 1, 2, 3 };

	// A vent's crater: a VentWide-square field of heights in grid steps, a ring of rock about a
	// VentHole-wide mouth, and its picture, the tops at each cell's own pixel and, past the field,
	// one column of wall colour for each side a wall faces (FaceSide), a row a step.
	private (int[,] Rise, Image Picture) VentPicture()
	{
		const int n = VentWide;
		var rise = new int[n, n];
		int tallest = 0;
		for (int j = 0; j < n; j++)
			for (int i = 0; i < n; i++)
			{
				float r = new Vector2(i + 0.5f - n / 2f, j + 0.5f - n / 2f).Length();
				// The mouth sits one step up; the ring peaks five steps up at a third of the way out.
				int h = r < VentHole / 2f ? 1 : r > n / 2f - 1 ? 0 : Mathf.RoundToInt(5f * (1f - Mathf.Abs(r - 13f) / 7f));
				rise[i, j] = Mathf.Max(0, h);
				tallest = Mathf.Max(tallest, rise[i, j]);
			}
		var rock = _rock?.WallTone ?? new Color("6b5e55");
		var picture = Image.CreateEmpty(n + 3, Mathf.Max(n, tallest + 1), false, Image.Format.Rgba8);
		for (int j = 0; j < n; j++)
			for (int i = 0; i < n; i++)
			{
				float r = new Vector2(i + 0.5f - n / 2f, j + 0.5f - n / 2f).Length();
				picture.SetPixel(i, j, r < VentHole / 2f ? new Color("2a2320") : rock.Lightened(0.06f * rise[i, j]));
			}
		for (int t = 0; t < picture.GetHeight(); t++)
			for (int side = 0; side < 3; side++)
				picture.SetPixel(n + side, t, rock.Darkened(0.15f + 0.12f * side));
		return (rise, picture);
	}

	// A grandstand from the kit for a bay of the stands, where the kit dresses the course, with the
	// stock stand's tiers and roof; says whether it did.
	private bool KitStands(float x0, float x1)
	{
		if (!KitFurniture) return false;
		var stand = new TorsaTec.Art.Geometry.ArtMesh();
		var pillars = new List<float>();
		for (float p = x0 + PillarEvery / 2f; p < x1; p += PillarEvery) pillars.Add(p);
		TorsaTec.Art.Props.Furniture.Grandstand(stand, x0, x1,
			new TorsaTec.Art.Props.Furniture.Stand(StandFront, TierDepth, TierRise, WallTop, Tiers, RoofFront, StandRoofTop, PillarEvery),
			x => HeightAt(x, 0f), x => HeightAt(x, FarZ), pillars);
		AddChild(new MeshInstance3D { Mesh = TorsaTec.Game.Art.ArtMeshes.ToArrayMesh(stand, TorsaTec.Game.Art.ArtMaterials.For), Name = "KitStands" });
		return true;
	}
}
