using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Game.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Node3D
{
	/// <summary>The far land behind the course, rising from a verge towards the horizon, with its
	/// trees, rocks and rivers.</summary>
	void AddFarLand(float x0, float x1, float mean, float far)
	{
		// Depths back from FarZ must rise strictly, since LandAt and LandY divide by neighbouring
		// gaps and walk rows in this order.
		var zs = new[]
		{
			0f, 2f, 5f, 9f, WidestNameBoard, SolidReach, 27f, 35f, 44f, 54f, 66f, TentTexels, 96f,
			114f, 134f, 156f, 180f, 210f, FarBack,
		};
		int nx = Mathf.CeilToInt((x1 - x0) / 2f);
		var pos = new Vector3[nx + 1, zs.Length];
		for (int i = 0; i <= nx; i++)
		{
			float x = x0 + (i * 2f);
			for (int j = 0; j < zs.Length; j++)
			{
				float back = zs[j];
				float z = FarZ - back;
				// A sea course levels out well short of where the land stages reach their far height.
				float horizon = Theme!.Horizon == "sea" ? FullTo : 140f;
				// s climbs from 0 at the verge to 1 at the horizon depth, blending the edge height
				// into the far height.
				float s = Smooth(0f, 1f, back / horizon);
				float hump = 0.25f * back;
				float tube = 0f;
				// Seven samples spread over ±hump soften the course edge more with depth. At back
				// 9, hump is 2.25, so EdgeY is read from x − 2.25 to x + 2.25 in 0.75 steps.
				for (int k = -3; k <= 3; k++) tube += EdgeY(x + (k * hump / 3f));
				tube /= 7f;
				// The last factor is 0 at back 0, so the first row meets the course edge exactly
				// with no noise.
				float relief = (Fbm(x * 0.025f, (back * 0.03f) + 3f, 3) - 0.45f)
					* 2f * (0.5f + (10f * s)) * Smooth(0f, 6f, back);
				// The sea stays nearly level.
				if (Theme.Horizon == "sea") relief *= 0.15f * (1f - s);
				pos[i, j] = new(x, Mathf.Lerp(tube, far, s) + relief, z);
			}
		}

		// A kit's far land if one is chosen, the painted land otherwise.
		if (KitFarLand(pos)) return;

		// The field's column step is 2 m; x0 = 0 and x1 = 11 give nx = 6, so the last column sits
		// at 12 and covers x1.
		using var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);
		for (int i = 0; i < nx; i++)
		{
			for (int j = 0; j + 1 < zs.Length; j++)
			{
				var a = pos[i, j];
				var b = pos[i + 1, j];
				var c = pos[i, j + 1];
				var d = pos[i + 1, j + 1];
				var q = b - a;
				// Both triangles of the quad share the normal of its a‑b‑c corner, which gives a
				// faceted look.
				var front = q.Cross(c - a);
				var n = front.Normalized();

				// This local function captures n by reference, so the upward flip below still
				// reaches every vertex it writes.
				void Vertex(Vector3 v)
				{
					float tone = Fbm(v.X * OuterRise, (v.Z * OuterRise) + 40, 3);
					st.SetColor(new Color(1, 1, 1, 1) * (0.82f + (0.4f * tone)));
					st.SetNormal(n);
					st.SetUV(new(v.X, v.Z));
					st.AddVertex(v);
				}

				// Flipping the normal keeps lighting from the top side whatever the quad's winding
				// gives.
				if (n.Y < 0) n = -n;
				// The split runs along the a–d diagonal, which LandAt reproduces so props sit on
				// the drawn surface.
				Vertex(a);
				Vertex(b);
				Vertex(d);
				Vertex(a);
				Vertex(d);
				Vertex(c);
			}
		}

		// A sea course's land past the grass gets the desert's floor.
		st.SetMaterial(Theme!.Horizon == "sea"
			? Mat(DungeonTileset.Get("NorthernDesert1"), TileKind.Floor, 7)
			: Mat(Theme.Far, TileKind.Floor, 7));

		var field = new MeshInstance3D { Mesh = st.Commit() };
		field.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
		AddChild(field);

		// Trees where they grow, rocks, walls and boulders where they don't.
		string look = Theme.Horizon;
		(var trees, float size, _, float rocks, Color rock) = Flora();
		float treeHeight = 5.5f * size;
		float wood;
		switch (look)
		{
			case "hills":
			{
				wood = 0.44f;
				break;
			}
			case "peaks":
			{
				wood = 0.56f;
				break;
			}
			case "snowfield":
			{
				wood = 0.6f;
				break;
			}
			default:
			{
				// For any other look the threshold is 2, so wherever the noise stays below it a
				// spot takes the rock branch, not a tree.
				wood = 2;
				break;
			}
		}

		var treeSpots = trees.ToDictionary(t => t, _ => new List<Transform3D>());
		// A fixed seed lays the far land out identically on every build.
		var placer = new RandomNumberGenerator { Seed = 23 };
		var wall = Theme.Walls.Lone();
		bool tents = look == "hills" || GreenLand;
		var stonesOf = rock;
		for (float x = x0; x < x1; x += placer.RandfRange(SlopeStones, KerbTurning))
		{
			// Multiplying by a second Randf crowds picks towards the front rows.
			float back = placer.RandfRange(3, BerryTreeAt) * placer.Randf();
			if (NearRiver(x, back)) continue;

			if (Fbm(x * 0.04f, (back * 0.04f) + 9f, 3) < wood)
			{
				float roll = placer.Randf();
				var spot = new Vector3(x, LandAt(x, back), FarZ - back);
				if (roll < rocks)
				{
					// A rock standing on the horizon like a tree, so a mountain isn't bare.
					Billboard(trees[placer.RandiRange(0, trees.Length - 1)], spot,
						treeHeight * placer.RandfRange(0.7f, 1), false);
				}
				else if (roll < TabletWallGlow && back < 120 && tents)
				{
					Billboard(wall, spot, placer.RandfRange(0.8f, 1.3f), false);
				}
				else if (roll < (tents ? 0.24f : WallFrom) && back < TentTexels)
				{
					Billboard(Boulder(stonesOf, placer.RandiRange(0, 3)), spot,
						placer.RandfRange(0.5f, 1), false);
				}
			}
			else
			{
				// Trees are batched per texture rather than a node each.
				float ground = LandAt(x, back);
				float t = treeHeight * placer.RandfRange(0.8f, 1.25f);
				var tree = trees[placer.RandiRange(0, trees.Length - 1)];
				// The quad is centred, so it is raised by half its height, then sunk by the
				// texture's Sink fraction.
				var where = new Vector3(x, ground + (t / 2) - (t * Sink(tree)), FarZ - back);
				treeSpots[tree].Add(new(
					Basis.Identity.Scaled(new(t * tree.GetWidth() / tree.GetHeight(), t, 1)), where));
			}
		}

		foreach ((var tex, var list) in treeSpots) Batch(tex, list, false);

		AddRivers(pos, zs, x0, dx: 2);

		float LandAt(float atX, float atBack)
		{
			// Clamping to nx − 1 keeps col + 1 in range; at least one column step is needed.
			int col = Mathf.Clamp((int) ((atX - x0) / 2f), 0, nx - 1);
			int row = 0;
			while (row + 2 < zs.Length && zs[row + 1] < atBack) row++;
			float u = Mathf.Clamp((atX - pos[col, row].X) / 2f, 0f, 1f);
			float w = Mathf.Clamp((atBack - zs[row]) / (zs[row + 1] - zs[row]), 0f, 1f);
			float y00 = pos[col, row].Y;
			float y10 = pos[col + 1, row].Y;
			float y01 = pos[col, row + 1].Y;
			float y11 = pos[col + 1, row + 1].Y;
			// On the same triangles the mesh is drawn with.
			return u >= w
				? y00 + (u * (y10 - y00)) + (w * (y11 - y10))
				: y00 + (w * (y01 - y00)) + (u * (y11 - y01));
		}
	}

	float RiverX(int v, float back)
	{
		(float valleyA, float valleyB) = _valleys[v];
		// Meandering, and drifting across the valley on a slower swing.
		return Mathf.Lerp(valleyA, valleyB, 0.4f)
			+ ((valleyB - valleyA) * 0.18f * Mathf.Sin((back * 0.035f) + v))
			+ (4f * Mathf.Sin(back * 0.11f));
	}

	bool NearRiver(float x, float back)
	{
		for (int v = 0; v < _valleys.Count; v++)
		{
			if (Mathf.Abs(x - RiverX(v, back)) < TentProngHalf) return true;
		}

		return false;
	}

	void AddRivers(Vector3[,] land, float[] zs, float x0, float dx)
	{
		if (_valleys.Count == 0) return;

		var water = new ShaderMaterial { Shader = GroundShader };
		// A volcano stage flows with lava instead of water.
		bool lava = Theme!.Horizon == "volcano";
		var flow = DungeonTileset.Get(lava ? "MtBlaze" : "LushPrairie");
		water.SetShaderParameter("tex", Tile(flow, TileKind.Secondary, 7));
		water.SetShaderParameter("second_tex", Tile(flow, TileKind.Secondary, 7));
		water.SetShaderParameter("cover", 1f);
		water.SetShaderParameter("flow", lava ? 0.08f : 0.25f);
		water.SetShaderParameter("glints", lava ? 0f : OuterRise);
		water.SetShaderParameter("glow", lava ? 0.9f : 0.1f);
		water.SetShaderParameter("tint", lava ? Vector3.One : new Vector3(0.85f, 0.92f, 1f));
		Flowing(water);

		int nx = land.GetLength(0) - 1;

		float LandY(float x, float back)
		{
			// This reads the same height field bilinearly across the whole cell.
			int i = Mathf.Clamp((int) ((x - x0) / dx), 0, nx - 1);
			int j = 0;
			while (j + 2 < zs.Length && zs[j + 1] < back) j++;
			float t = Mathf.Clamp((back - zs[j]) / (zs[j + 1] - zs[j]), 0f, 1f);
			float u = Mathf.Clamp((x - land[i, j].X) / dx, 0f, 1f);
			return Mathf.Lerp(Mathf.Lerp(land[i, j].Y, land[i + 1, j].Y, u),
				Mathf.Lerp(land[i, j + 1].Y, land[i + 1, j + 1].Y, u), t);
		}

		for (int v = 0; v < _valleys.Count; v++)
		{
			using var st = new SurfaceTool();
			st.Begin(Mesh.PrimitiveType.Triangles);
			var line = new List<Vector3>();
			// The line runs from deep in the far land forward past the verge towards the near
			// flank, in 2 m steps.
			for (float back = 240f; back > FarZ - FlankZ - 6; back -= 2f)
			{
				// In front of depth 0 the river runs straight at its depth 0 position.
				float x = RiverX(v, Mathf.Max(back, 0f));
				// In front of the far land there is no height field for LandY to read.
				float y = back >= 0 ? LandY(x, back) : HeightAt(x, FarZ - back);
				// The 0.06 lift keeps the ribbon from fighting the ground for depth.
				line.Add(new(x, y + 0.06f, FarZ - back));
			}

			float length = 0;
			for (int j = 0; j + 1 < line.Count; j++)
			{
				var p = line[j];
				var q = line[j + 1];
				// 1.6 m either side of the line, UVed to match.
				var side = new Vector3(1.6f, 0, 0);
				float step = (q - p).Length();
				void V(Vector3 vertex, float pu, float pv)
				{
					st.SetColor(Colors.White);
					st.SetNormal(Vector3.Up);
					st.SetUV(new(pu, pv));
					st.AddVertex(vertex);
				}

				// U is the running length, so the texture flows on without seams from one step to
				// the next. V spans 0 to 3.2, the ribbon's full width.
				V(p - side, length, 0);
				V(q - side, length + step, 0);
				V(q + side, length + step, 3.2f);
				V(p - side, length, 0);
				V(q + side, length + step, 3.2f);
				V(p + side, length, 3.2f);
				length += step;
			}

			st.SetMaterial(water);
			var ribbon = new MeshInstance3D { Mesh = st.Commit() };
			ribbon.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			AddChild(ribbon);
		}
	}

	/// <summary>
	/// Batched rather than a node each, so a thousand boards are one draw call.
	/// </summary>
	void Batch(Texture2D tex, List<Transform3D> spots, bool shadow, bool lively = false)
	{
		if (spots.Count == 0) return;

		// In the solid view the boards become solid pieces of their own; a lively batch keeps its card.
		if (Hd2dVoxel.On && !lively && (spots = Solid(tex, spots, shadow)).Count == 0) return;

		var form = new MultiMesh
		{
			TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
			Mesh = new QuadMesh { Size = Vector2.One },
			InstanceCount = spots.Count,
		};
		for (int i = 0; i < spots.Count; i++) form.SetInstanceTransform(i, spots[i]);

		var batch = new MultiMeshInstance3D { Multimesh = form };
		batch.MaterialOverride = lively ? CrowdMaterial(tex) : SceneryMaterial(tex);
		batch.CastShadow = shadow
			? GeometryInstance3D.ShadowCastingSetting.On
			: GeometryInstance3D.ShadowCastingSetting.Off;
		AddChild(batch);
	}

	/// <summary>Boulders, tufts and wall tiles along each climbing leg.</summary>
	void AddClimbDecor()
	{
		// A painted set dresses its own slopes.
		if (TorsaTec.Game.Art.ArtCourse.Dresses(Geometry!.Course)) return;

		var straight = Geometry!;
		var stone = Theme!.Looks.Length == 0 ? Colors.Gray : _rock.FloorTone;
		var tuft = Tuft(Theme.Far.FloorTone);
		for (int i = 0; i < straight.Course.Segments.Length; i++)
		{
			if (straight.Course.Segments[i].Kind is not SegmentKind.Climb) continue;
			float from = straight.StartX[i] * U;
			// StartX holds one more entry than there are segments, the end of the last leg.
			float to = straight.StartX[i + 1] * U;

			// Boulders and grass beside the lane.
			int count = (int)((to - from) * TierDepth);
			for (int k = 0; k < count; k++)
			{
				float x = _rng.RandfRange(from + 0.5f, to - 0.5f);
				float z = _rng.RandfRange(-1, FlankZ - 2);
				float pick = _rng.Randf();
				var spot = new Vector3(x, HeightAt(x, z), z);
				if (pick < 0.45f)
					Billboard(Boulder(stone, k, true), spot, _rng.RandfRange(TabletWallGlow, 0.32f));
				else if (pick < 0.8f && GreenLand)
					// A little grass over the rock.
					Billboard(tuft, spot, _rng.RandfRange(0.35f, 0.55f));
			}

			// The wall: the theme's wall tiles and boulders, along the lane's edge and out on the flank.
			var wall = Theme.Looks[i].Walls.Lone();
			for (float x = from + 0.5f; x < to - 0.5f; )
			{
				bool ledge = _rng.Randf() < 0.55f;
				float z = ledge ? _rng.RandfRange(-1.15f, -0.6f)
					: _rng.RandfRange(FlankZ - 5.6f, FlankZ - 4.6f);
				var spot = new Vector3(x, HeightAt(x, z), z);
				if (GreenLand && _rng.Randf() < 0.6f)
				{
					Billboard(wall, spot, _rng.RandfRange(0.6f, 1), true);
				}
				else
					Billboard(Boulder(_rock.WallTone, _rng.RandiRange(0, 3)), spot,
						_rng.RandfRange(0.5f, BoardFloor), true);

				x += _rng.RandfRange(0.8f, TierDepth);
			}

			// Big boulders here and there just behind the lane.
			for (float x = from + 2; x < to - 2; x += _rng.RandfRange(5, 10))
			{
				float back = _rng.RandfRange(-2.6f, -1.6f);
				Billboard(Boulder(_rock.WallTone, _rng.RandiRange(0, 3)), new(x, HeightAt(x, back), back),
					_rng.RandfRange(1.6f, 2.6f), true);
			}
		}
	}

	/// <summary>Stones and the odd ledge on the slopes between the legs of a switchback.</summary>
	void AddSlopeDecor()
	{
		if (!Hd2dCurve.Bent || TorsaTec.Game.Art.ArtCourse.Dresses(Geometry!.Course)) return;

		var rng = new RandomNumberGenerator { Seed = 59 };
		var floor = _rock.FloorTone;
		var wallTone = _rock.WallTone;
		float first = _profile[0].Item1;
		float last = _profile[_profile.Count - 1].Item1;
		for (float x = first; x < last; x++)
		{
			if (!Hd2dCurve.InSwitchback(x)) continue;
			foreach (bool near in new[] { false, true })
			{
				float crease = Hd2dCurve.CreaseAt(x, near, 0f);
				// An infinite crease means the slope has no crease at this x.
				if (float.IsPositiveInfinity(crease)) continue;
				float from = near ? Hd2dCurve.NearZ + 1f : FarZ - crease + 2f;
				float to = near ? Hd2dCurve.NearZ + crease - 2f : -3f;
				if (to <= from) continue;

				// Adding Randf before truncating makes the fractional part a chance of one more
				// stone, so the count is right on average.
				int count = (int)(((to - from) * SlopeStones) + rng.Randf());
				for (int k = 0; k < count; k++)
				{
					float sx = x + rng.Randf();
					float z = rng.RandfRange(from, to);
					var spot = new Vector3(sx, CountryY(sx, z), z);
					if (!Hd2dCurve.BetweenLegs(spot)) continue;
					float pick = rng.Randf();
					if (pick < 0.45f)
						Billboard(Boulder(floor, rng.RandiRange(0, 3), true), spot, rng.RandfRange(0.5f, 0.8f));
					else if (pick < 0.98f)
						Billboard(Boulder(wallTone, rng.RandiRange(0, 3)), spot, rng.RandfRange(0.9f, 1.9f));
					else
						Ledge(rng, wallTone, sx, z);
				}
			}
		}
	}

	/// <summary>A short row of boulders, biggest in the middle.</summary>
	void Ledge(RandomNumberGenerator rng, Color tone, float x, float z)
	{
		int count = rng.RandiRange(4, 7);
		float size = rng.RandfRange(Seat, TierDepth);
		for (int i = 0; i < count; i++)
		{
			// Across runs from −1 to 1, and scale falls off as its square. With five boulders, the
			// ends are 0.65 the size of the middle one.
			float across = count == 1 ? 0f : (i / (count - 1f) * 2f) - 1f;
			float scale = size * (1f - (0.35f * across * across)) * rng.RandfRange(TeamShare, 1.05f);
			float at = x + (i * KerbWidth * scale);
			float back = z + rng.RandfRange(LaneLimit, KerbTurning);
			Billboard(Boulder(tone, rng.RandiRange(0, 3)), new Vector3(at, CountryY(at, back), back), scale);
		}
	}

	/// <summary>Villages before the start and past the finish, and the fences along the course.</summary>
	void AddVenue()
	{
		var course = Geometry!;
		var house = GD.Load<Texture2D>("res://content/tiles/objects/House_Normal.png");
		var tent = GD.Load<Texture2D>("res://content/tiles/objects/Tent.png");
		var fence = GD.Load<Texture2D>("res://content/tiles/objects/Fence.png");
		var rng = new RandomNumberGenerator { Seed = 41 };

		void Village(float from, float to)
		{
			for (float x = from; x < to; x += rng.RandfRange(DuckNear, 8f))
			{
				float z = rng.RandfRange(WildFar, -5.5f);
				bool isHouse = rng.Randf() < 0.4f;
				Billboard(isHouse ? house : tent, new Vector3(x, HeightAt(x, z), z),
					isHouse ? rng.RandfRange(UnderDeck, 4f) : rng.RandfRange(2.4f, 3f), true);
			}
		}

		void Fence(float from, float to)
		{
			// Each board is as wide as its spacing, so the fence has no gaps.
			float step = BoardFloor;
			for (float x = from; x < to; x += step)
				Billboard(fence, new Vector3(x, HeightAt(x, TownFront), TownFront), step, true);
		}

		float start = 0f;
		float end = course.TotalX * U;
		Village(start - 40f, start - 3f);
		Village(end + 4f, end + 45f);
		Fence(-78.333336f, start - 1f);
		for (int i = 0; i < course.Course.Segments.Length; i++)
		{
			if (course.Course.Segments[i].Kind is SegmentKind.Final)
				Fence(course.StartX[i] * U, end + 120f);
		}
	}

	static float WallZ => Cross[Array.IndexOf(CrossBands, Band.BankFace)].Item1;

	/// <summary>Whether the course's own ledges are left out for this kind of leg.</summary>
	public static bool SkipLedges(SegmentKind kind) =>
		Hd2dVoxel.On && kind is SegmentKind.Fly;

	/// <summary>Builds the solid set pieces once, in the solid view only.</summary>
	internal void AddSetPieces()
	{
		// The flag is set before building, so a second call never builds again.
		if (_setsBuilt || !Hd2dVoxel.On) return;
		_setsBuilt = true;
		long t0 = Stopwatch.GetTimestamp();
		AddSets();
		double sets = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
		_solidMs += sets;
		WhenBuilt(() => GD.Print($"Solid props built in {_solidMs:0} ms (set pieces {sets:0} ms, {_setTriangles} triangles)"));
	}

	void AddSets()
	{
		var sets = new Node3D { Name = "Sets" };
		AddLadders(sets);
		AddStairs(sets);
		AddJumps(sets);
		AddVents(sets);
		AddTown(sets);
		AddHalls(sets);
		AddGatehouses(sets);
		AddRuins(sets);
		AddBerryTrees(sets);
		AddPonds(sets);
		AddTablets(sets);
		// The node joins the tree only once the build is done.
		WhenBuilt(() => AddChild(sets));
	}

	/// <summary>The ladders up the climbing legs of a ladder set: where each stands, its foot, its
	/// slope along the row and the top of the bank, found once.</summary>
	List<(float X, float Bottom, float Slope, float Roof)> Ladders()
	{
		// The result is cached even when empty, so later calls skip the search.
		if (_ladders is not null) return _ladders;

		var found = _ladders = [];
		var course = Geometry!;
		float wide = 4f / 3;
		float gap = 2f;
		for (int i = 0; i < course.Course.Segments.Length; i++)
		{
			if (Theme!.Looks[i].Set != "ladder" || course.Course.Segments[i].Kind is not SegmentKind.Climb) continue;
			float from = course.StartX[i] * U;
			float to = course.StartX[i + 1] * U;
			for (float x = from + 3 * gap; x + wide < to - gap / 2; x += 7 * gap)
			{
				// Moved off the course's distance marks.
				float leg = x;
				// The marks fall every 100 of course length, scaled by 10 × U. A ladder
				// overlapping one, with 0.4 either side, moves just past it.
				for (int j = 100; j < course.Course.Length; j += 100)
				{
					float mark = j * 10f * U;
					if (mark > leg - 0.4f && mark < leg + wide + 0.4f) leg = mark + 0.4f;
				}

				// A move may push the ladder past the leg's end, and then it is dropped.
				if (leg + wide > to - gap / 2) continue;
				float at = leg + wide - (2 * U);
				float bottom = HeightAt(leg, WallZ + KerbTurning);
				float slope = (HeightAt(leg + wide, WallZ + KerbTurning) - bottom) / wide;
				float top = HeightAt(at, WallZ - OuterRise);
				// Only where the bank is high enough to need one.
				if (top - HeightAt(at, WallZ + OuterRise) < SwimNear) continue;
				found.Add((leg, bottom, slope, top));
			}
		}

		return found;
	}

	void AddLadders(Node3D into)
	{
		float tilt = Mathf.DegToRad(8);
		float cos = Mathf.Cos(tilt), sin = Mathf.Sin(tilt);
		float wide = 4f / 3;
		// One MultiMesh per ladder body rather than one node per ladder.
		var pile = new Dictionary<Hd2dVoxel.Body, List<Transform3D>>();
		foreach ((float x, float bottom, float slope, float top) in Ladders())
		{
			// A ladder leaning by the tilt needs rise / cos of length to reach the top plus 0.5.
			int rungs = Mathf.CeilToInt((top + 0.5f - bottom) / U / cos);
			var ladder = Ladder(rungs, slope / cos);
			float height = rungs * U;
			// The foot is set forward by the lean so the top rests on the bank's face.
			float zn = WallZ + (2 * U / cos) + ((top - bottom) * sin / cos);
			var at = new Vector3(x, bottom - (U / 2), zn);
			var list = pile.GetValueOrDefault(ladder) ?? (pile[ladder] = new());
			// The body leans back against the bank and turns with the bent course.
			var tilted = Hd2dCurve.Warp(at + 0.5f * new Vector3(wide, 0, 0) + 0.5f * height * new Vector3(0, cos, -sin), out float yaw);
			list.Add(new(
				new Basis(Vector3.Up, yaw) * new Basis(
					new(wide, 0, 0), height * new Vector3(0, cos, -sin),
					wide * new Vector3(0, sin, cos)), tilted));
		}

		foreach ((var prop, var spots) in pile)
		{
			_setTriangles += prop.Triangles * spots.Count;
			into.AddChild(new MultiMeshInstance3D
			{
				Multimesh = Many(prop.Mesh, spots),
				MaterialOverride = PropMaterial(prop),
				CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
			});
		}
	}

	/// <summary>A ladder's body, two rails and its rungs, cut off at the foot along the slope.</summary>
	static Hd2dVoxel.Body Ladder(int rows, float rise)
	{
		// Rise is rounded to thousandths so near‑equal slopes share one cached body.
		var key = (rows, Mathf.RoundToInt(rise * 1000));
		if (LadderBodies.TryGetValue(key, out var body)) return body;
		int wide = LadderWide;
		int tall = rows;
		var img = Image.CreateEmpty(wide, tall, false, Image.Format.Rgba8);
		var depth = new int[wide, tall];

		// Foot gives the lowest row of each column, cut along the slope so the ladder stands flush
		// on sloping ground.
		int Foot(int x) => tall - 1 - Mathf.RoundToInt(rise * (x + 0.5f));

		void Put(int x, int y, Color color, int deep)
		{
			img.SetPixel(x, y, color);
			depth[x, y] = deep;
		}

		// The rungs, four rows thick, every sixteen rows.
		for (int foot = Foot(wide - 2), top = 6; top + 4 + 3 <= foot; top += 16)
		{
			for (int y = top; y < top + 4; y++)
			{
				for (int x = 4; x < wide - 4; x++)
					Put(x, y, y == top || y == top + 4 - 1 ? TimberDark
						: y == top + 1 ? TimberLight : Timber, 1);
			}
		}

		// The rails, standing in front of the rungs.
		foreach (int side in new[] { 0, wide - 4 })
		{
			for (int across = side; across < side + 4; across++)
			{
				int foot = Foot(across);
				int part = across - side;
				for (int y = 0; y <= foot; y++)
					Put(across, y, part is 0 or 3 || y == 0 || y == foot ? TimberDark
						: part == 1 ? TimberLight : Timber, 2);
			}
		}

		return LadderBodies[key] = Hd2dVoxel.Of(img, depth);
	}

	List<Transform3D> ClearOfSets(List<Transform3D> spots)
	{
		// Each filter takes the list left by the one before, so a spot goes if any set piece
		// claims it.
		spots = OnStairs(spots);
		spots = OffJumps(spots);
		spots = OffVents(spots);
		spots = OffTown(spots);
		spots = OffHalls(spots);
		spots = OffGates(spots);
		spots = OffRuins(spots);
		spots = OffBerryTrees(spots);
		spots = OffTablets(spots);
		var ladders = Ladders();
		if (ladders.Count == 0) return spots;
		float wide = 4f / 3;
		float grade = Mathf.Tan(Mathf.DegToRad(8));
		return spots.FindAll(spot =>
		{
			var at = spot.Origin;
			float size = spot.Basis.X.Length() / 2;
			// Well in front of the bank nothing can touch a ladder.
			if (at.Z + size < WallZ - 0.6f)
				return true;
			foreach ((float x, float bottom, _, float top) in ladders)
			{
				if (at.X + size > x - TabletWallGlow && at.X - size < x + wide + TabletWallGlow
					&& at.Z - size < WallZ + ((top - bottom) * grade) + 0.25f) return false;
			}

			return true;
		});
	}

	public IReadOnlyList<Aabb> FurnitureBoxes => _pieceBoxes;

	/// <summary>Sets how far each set piece is faded, by its index; those not named are shown whole.</summary>
	public void FadeFurniture(IReadOnlyDictionary<int, float> fades)
	{
		if (_fadeImage is null || _fadeTexture is null) return;

		bool changed = false;
		for (int i = 0; i < _fades.Length; i++)
		{
			// Pixel i's red channel holds piece i's fade. Pieces missing from the map are reset to
			// 0.
			float fade = fades.TryGetValue(i, out float wanted) ? Mathf.Clamp(wanted, 0f, 1f) : 0f;
			if (fade == _fades[i]) continue;
			_fades[i] = fade;
			changed = true;
			_fadeImage.SetPixel(i, 0, new Color(fade, 0f, 0f, 1f));
		}

		// The texture is only uploaded when some fade actually changed.
		if (changed) _fadeTexture.Update(_fadeImage);
	}

	// The stairs' and ladders' timber, as the flat track draws it.
	private static readonly Color Timber = new("8a5a35");
	private static readonly Color TimberDark = new("4f321f");
	private static readonly Color TimberLight = new("b98552");

	// Whether the country is green: the theme's walls are.
	private bool GreenLand => Green(Theme.Walls.WallTone);

	// Adds a board facing the camera where it stands: its foot on the spot, sunk by its picture's
	// empty foot, size tall and as wide as its picture; batched by picture when the build flushes.
	// Boards under the stands are left out outside the stands' own pass.
	void Billboard(Texture2D tex, Vector3 at, float size, bool fromWall = false, bool flip = false, bool lively = false)
	{
		if (tex == null || UnderStands(at)) return;
		float wide = size * tex.GetWidth() / tex.GetHeight();
		var where = new Vector3(at.X, at.Y + size / 2f - size * Sink(tex), at.Z);
		var key = (tex, fromWall, lively);
		if (!_billboards.TryGetValue(key, out var spots)) _billboards[key] = spots = new List<Transform3D>();
		spots.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(flip ? -wide : wide, size, 1f)), where));
	}

	// Every board added so far, one batch per picture; boards by the wall cast shadows.
	void FlushBillboards()
	{
		foreach (var ((tex, fromWall, lively), spots) in _billboards) Batch(tex, spots, fromWall, lively);
		_billboards.Clear();
	}

	// The share of a picture's height below its lowest solid row, so its visible foot stands on the ground.
	static readonly Dictionary<Texture2D, float> Sinks = new();
	static float Sink(Texture2D tex)
	{
		if (Sinks.TryGetValue(tex, out float sink)) return sink;
		var img = tex.GetImage();
		if (img.IsCompressed()) img.Decompress();
		int h = img.GetHeight(), w = img.GetWidth(), empty = 0;
		for (int y = h - 1; y >= 0; y--)
		{
			bool any = false;
			for (int x = 0; x < w && !any; x++) any = img.GetPixel(x, y).A > 0.5f;
			if (any) break;
			empty++;
		}
		return Sinks[tex] = (float)empty / h;
	}

	// A boulder picture in a tone, one of four shapes, or flat as a slab; drawn once and kept.
	static readonly Dictionary<(Color, int, bool), Texture2D> Boulders = new();
	static Texture2D Boulder(Color tone, int kind, bool flat = false)
	{
		if (Boulders.TryGetValue((tone, kind, flat), out var made)) return made;
		int w = flat ? 20 : 16, h = flat ? 8 : 12;
		var img = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
		float cx = (w - 1) / 2f, cy = h - 1, rx = w / 2f - 0.5f, ry = h - 0.5f;
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
			{
				// A dome over its foot, its outline bumped by the kind.
				float dx = (x - cx) / rx, dy = (y - cy) / ry;
				float bump = 0.08f * Mathf.Sin((x + kind * 3) * 1.3f);
				float d = dx * dx + dy * dy;
				if (d > 1f + bump) continue;
				var c = d > 0.8f + bump ? tone.Darkened(0.55f) : dx + dy < -0.6f ? tone.Lightened(0.25f) : dx > 0.3f ? tone.Darkened(0.2f) : tone;
				img.SetPixel(x, y, new Color(c, 1f));
			}
		return Boulders[(tone, kind, flat)] = ImageTexture.CreateFromImage(img);
	}

	// A grass tuft picture in the ground's tone: blades fanning up from a dark foot, made once a tone.
	static readonly Dictionary<Color, Texture2D> TuftsByTone = new();
	static Texture2D Tuft(Color tone)
	{
		if (TuftsByTone.TryGetValue(tone, out var made)) return made;
		const int w = 12, h = 10;
		var img = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
		var blade = tone.Lightened(0.1f);
		foreach (var (foot, lean, tall) in new[] { (3, -2, 7), (5, -1, 9), (6, 1, 10), (8, 2, 8), (10, 1, 6) })
			for (int y = 0; y < tall; y++)
			{
				int x = foot + lean * y / tall;
				if (x >= 0 && x < w) img.SetPixel(x, h - 1 - y, y < 2 ? tone.Darkened(0.4f) : y > tall - 3 ? blade.Lightened(0.2f) : blade);
			}
		return TuftsByTone[tone] = ImageTexture.CreateFromImage(img);
	}

	// The ladders' bodies, by rows and rounded slope, made once.
	static readonly Dictionary<(int, int), Hd2dVoxel.Body> LadderBodies = new();

	// The spots clear of every ruin's footprint, with the spot's own half size as margin.
	List<Transform3D> OffRuins(List<Transform3D> spots)
	{
		var ruins = Ruins();
		if (ruins.Count == 0) return spots;
		return spots.FindAll(spot =>
		{
			var o = spot.Origin;
			float half = spot.Basis.X.Length() / 2;
			foreach (var r in ruins)
				if (Mathf.Abs(o.X - r.X) < r.HalfX + half && Mathf.Abs(o.Z - r.Z) < r.HalfZ + half) return false;
			return true;
		});
	}

	// ── stairs: a flight up the bank every few sections along a stairs set's climbs ──

	private List<(float X0, float X1)> _flights;

	// Where the flights stand: a Section-texel-wide flight every eight units of each solid stairs
	// leg, clear of its ends.
	List<(float X0, float X1)> Flights()
	{
		if (_flights != null) return _flights;
		_flights = new();
		var g = Geometry;
		for (int i = 0; i < g.Course.Segments.Length; i++)
		{
			if (Theme.Looks[i].Set != "stairs" || !SolidStairs(g.Course.Segments[i].Kind)) continue;
			float from = g.StartX[i] * U + 3f, to = g.StartX[i + 1] * U - 3f;
			for (float x = from; x + Section * U * 2 < to; x += 8f)
				_flights.Add((x, x + Section * U * 2));
		}
		return _flights;
	}

	// The flights as solid steps of stone from the track's edge up the bank's face: treads
	// Tread texels deep, lit noses, dark risers, shaded ends.
	void AddStairs(Node3D into)
	{
		var flights = Flights();
		if (flights.Count == 0) return;
		var stone = _rock.WallTone;
		var paint = Image.CreateEmpty(5, 1, false, Image.Format.Rgba8);
		paint.SetPixel(0, 0, stone * TreadShade);
		paint.SetPixel(1, 0, (stone * NoseShade).Clamp());
		paint.SetPixel(2, 0, stone * RiserShade);
		paint.SetPixel(3, 0, stone * EndShade);
		paint.SetPixel(4, 0, stone * CreaseShade);
		var faces = new List<(Vector3, Vector3, Vector2)>();
		foreach (var (x0, x1) in flights)
		{
			float mid = (x0 + x1) / 2f;
			float foot = HeightAt(mid, WallZ + KerbTurning), top = HeightAt(mid, WallZ - 1f);
			int steps = Mathf.Max(1, Mathf.CeilToInt((top - foot) / (RungTall * U * 2)));
			float rise = (top - foot) / steps, run = Tread * U;
			for (int k = 0; k < steps; k++)
			{
				float y0 = foot + k * rise, y1 = y0 + rise;
				float zf = WallZ + KerbTurning - k * run, zb = zf - run;
				AddQuad(faces, (new Vector3(x0, y1, zf), new Vector2(0.5f, 0.5f)), (new Vector3(x1, y1, zf), new Vector2(0.5f, 0.5f)),
					(new Vector3(x1, y1, zb), new Vector2(0.5f, 0.5f)), (new Vector3(x0, y1, zb), new Vector2(0.5f, 0.5f)), Vector3.Up);
				AddQuad(faces, (new Vector3(x0, y0, zf), new Vector2(2.5f, 0.5f)), (new Vector3(x1, y0, zf), new Vector2(2.5f, 0.5f)),
					(new Vector3(x1, y1, zf), new Vector2(1.5f, 0.5f)), (new Vector3(x0, y1, zf), new Vector2(1.5f, 0.5f)), Vector3.Back);
				foreach (float x in new[] { x0, x1 })
					AddQuad(faces, (new Vector3(x, foot, zf), new Vector2(3.5f, 0.5f)), (new Vector3(x, foot, zb), new Vector2(3.5f, 0.5f)),
						(new Vector3(x, y1, zb), new Vector2(3.5f, 0.5f)), (new Vector3(x, y1, zf), new Vector2(3.5f, 0.5f)), x == x0 ? Vector3.Left : Vector3.Right);
			}
		}
		into.AddChild(PaintedMesh(faces, ImageTexture.CreateFromImage(paint), GeometryInstance3D.ShadowCastingSetting.On));
	}

	// The spots clear of every flight, a unit either side along the run, and in front of the bank.
	List<Transform3D> OnStairs(List<Transform3D> spots)
	{
		var flights = Flights();
		if (flights.Count == 0) return spots;
		return spots.FindAll(spot =>
		{
			var o = spot.Origin;
			if (o.Z < WallZ - 1.5f) return true;
			foreach (var (x0, x1) in flights)
				if (o.X > x0 - 1f && o.X < x1 + 1f) return false;
			return true;
		});
	}

	// ── tablets: the puzzle legs' block, solid, its mark glowing ──

	// The puzzle legs' tablets: leg, and the block's span along the run, from TabletLeft2d to
	// TabletRight past the leg's start as the flat track places the puzzle block.
	List<(int, float, float)> Tablets()
	{
		if (_tablets != null) return _tablets;
		_tablets = new();
		var g = Geometry;
		for (int i = 0; i < g.Course.Segments.Length; i++)
			if (g.Course.Segments[i].Kind == SegmentKind.Focus && SolidPuzzle(g.Course.Segments[i].Kind))
				_tablets.Add((i, (g.StartX[i] + TabletLeft2d) * U, (g.StartX[i] + TabletRight) * U));
		return _tablets;
	}

	// Each tablet a stone block TabletDeep texels deep against the bank, its face carrying a
	// glowing question mark.
	void AddTablets(Node3D into)
	{
		var tablets = Tablets();
		if (tablets.Count == 0) return;
		const int face = 48;
		var picture = Image.CreateEmpty(face + 1, face, false, Image.Format.Rgba8);
		var stone = _rock.WallTone;
		picture.Fill(stone);
		// The mark, a 3x5 "?" at eight texels a pixel, lit.
		const string mark = "111001011000010";
		var glow = new Color("faf089").Lerp(stone, TabletWallGlow);
		for (int gy = 0; gy < 5; gy++)
			for (int gx = 0; gx < 3; gx++)
				if (mark[gy * 3 + gx] == '1')
					for (int y = 0; y < 6; y++)
						for (int x = 0; x < 6; x++)
							picture.SetPixel(15 + gx * 6 + x, TabletGlyphY - 10 + gy * 6 + y, glow);
		for (int y = 0; y < face; y++) picture.SetPixel(face, y, stone.Darkened(0.3f));
		var faces = new List<(Vector3, Vector3, Vector2)>();
		foreach (var (_, x0, x1) in tablets)
		{
			float foot = HeightAt((x0 + x1) / 2f, WallZ) - TabletSink * U;
			float top = foot + TabletTall * TabletTexel * U, zf = WallZ + TabletDeep * U, zb = WallZ;
			var side = new Vector2(face + 0.5f, face / 2f);
			AddQuad(faces, (new Vector3(x0, foot, zf), new Vector2(0, face)), (new Vector3(x1, foot, zf), new Vector2(face, face)),
				(new Vector3(x1, top, zf), new Vector2(face, 0)), (new Vector3(x0, top, zf), new Vector2(0, 0)), Vector3.Back);
			AddQuad(faces, (new Vector3(x0, top, zf), side), (new Vector3(x1, top, zf), side), (new Vector3(x1, top, zb), side), (new Vector3(x0, top, zb), side), Vector3.Up);
			foreach (float x in new[] { x0, x1 })
				AddQuad(faces, (new Vector3(x, foot, zf), side), (new Vector3(x, foot, zb), side), (new Vector3(x, top, zb), side), (new Vector3(x, top, zf), side), x == x0 ? Vector3.Left : Vector3.Right);
		}
		into.AddChild(PaintedMesh(faces, ImageTexture.CreateFromImage(picture), GeometryInstance3D.ShadowCastingSetting.On));
	}

	// The spots clear of every tablet, half a unit either side, in front of the bank.
	List<Transform3D> OffTablets(List<Transform3D> spots)
	{
		var tablets = Tablets();
		if (tablets.Count == 0) return spots;
		return spots.FindAll(spot =>
		{
			var o = spot.Origin;
			if (o.Z < WallZ - 0.5f) return true;
			foreach (var (_, x0, x1) in tablets)
				if (o.X > x0 - 0.5f && o.X < x1 + 0.5f) return false;
			return true;
		});
	}
}
