namespace TorsaTec.Game.Hd2d;

using Godot;
using TorsaTec.Design;
using TorsaTec.Sim;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed partial class Hd2dTerrain : Node3D
{
	/// <summary>
	/// Binds a tileset's atlas to a tile material: the texture, how many variants
	/// it holds, and whether the shader may flip them.
	/// </summary>
	private static void UseTile(ShaderMaterial mat, DungeonTileset set, TileKind kind, int shape = 7)
	{
		var (tex, variants, plain) = Atlas(set, kind, shape, true);
		mat.SetShaderParameter("tex", tex);
		mat.SetShaderParameter("variants", variants);
		// A plain atlas never flips; floors may use flip mode 2, every other kind mode 1.
		mat.SetShaderParameter("flips", plain ? 0 : kind == TileKind.Floor ? 2 : 1);
	}

	/// <summary>The flank's material: the far set's floor, tinted, built once.</summary>
	private Material Flank()
	{
		if (_materials.TryGetValue("flank", out var saved))
			return saved;
		// Duplicate the cached floor material so the flank tint does not also change every floor
		// that shares it.
		var mat = (ShaderMaterial) (Mat(Theme.Far, TileKind.Floor, 7).Duplicate(false));
		mat.SetShaderParameter("tint", new Vector3(0.78f, 0.82f, 0.80f));
		_materials["flank"] = mat;
		return mat;
	}

	/// <summary>A tile material for one set, kind and shape, built once and shared.</summary>
	private Material Mat(DungeonTileset set, TileKind kind, int shape = 7)
	{
		var path = $"{set.Name}/{kind}/{shape}";
		if (_materials.TryGetValue(path, out var saved))
			return saved;
		var mat = new ShaderMaterial { Shader = TileShader };
		UseTile(mat, set, kind, shape);
		_materials[path] = mat;
		return mat;
	}

	/// <summary>The track's ground material: the floor set, blended with a secondary
	/// set where the look has one, and worn along the track band where it applies.</summary>
	private Material Ground(SegmentLook look, SegmentKind kind, bool valley)
	{
		var floor = valley ? Theme.Far : look.Floor;
		var secondary = valley ? null : look.Secondary;
		var cover = secondary == null ? 0f : look.Cover;
		var flow = secondary == null ? 0f : kind == SegmentKind.Climb ? 2.4f : WallFrom;
		var flag = !valley && cover < 0.8f && kind is not (SegmentKind.Swim or SegmentKind.Fly or SegmentKind.Climb);
		// The key holds every input that shapes the material, so segments with equal values share
		// one material.
		var path = $"ground/{floor.Name}/{secondary?.Name}/{cover}/{flow}/{flag}/{kind == SegmentKind.Climb}";
		if (_materials.TryGetValue(path, out var saved))
			return saved;
		var mat = new ShaderMaterial { Shader = GroundShader };
		UseTile(mat, floor, TileKind.Floor);
		mat.SetShaderParameter("second_tex", Tile(secondary ?? floor, secondary == null ? TileKind.Floor : TileKind.Wall));
		mat.SetShaderParameter("cover", cover);
		mat.SetShaderParameter("flow", flow);
		if (flag)
		{
			mat.SetShaderParameter("wear", 1.0f);
			mat.SetShaderParameter("worn", Worn(floor.FloorTone));
			mat.SetShaderParameter("track_v", TrackV);
		}
		if (kind == SegmentKind.Climb && !valley && cover < 0.8f)
			mat.SetShaderParameter("ledges", 1.6f);
		if (secondary != null)
		{
			var smooth = secondary.SecondaryTone;
			var algae = smooth.R > smooth.B * 1.4f && smooth.R > 0.45f;
			var mossy = smooth.B > smooth.R * 1.15f;
			mat.SetShaderParameter("glow", algae ? 0.55f : mossy ? SlopeStones : 0f);
			mat.SetShaderParameter("glints", mossy ? kind == SegmentKind.Climb ? 0.20f : 0.04f : 0f);
			mat.SetShaderParameter("streak", kind == SegmentKind.Climb ? 6f : 2f);
			if (mossy)
				mat.SetShaderParameter("tint", new Vector3(0.85f, 0.90f, 0.95f));
			if (flow > 0f)
				Flowing(mat);
		}
		// A green floor with no secondary set gets a tint of its own.
		if (secondary == null && floor.FloorTone.G > floor.FloorTone.B * 1.4f && floor.FloorTone.R > floor.FloorTone.B * 1.2f)
		{
			mat.SetShaderParameter("tint", new Vector3(0.85f, 0.92f, 0.78f));
		}
		_materials[path] = mat;
		return mat;
	}

	/// <summary>How far across the cross-section, along its surface, the track band begins.</summary>
	private static float TrackV
	{
		get
		{
			var v = 0f;
			var band = 0;
			// A Track band must exist in CrossBands, or the index runs past the end of the array.
			while (CrossBands[band] != Band.Track)
			{
				v += new Vector2(Cross[band + 1].Z - Cross[band].Z, Cross[band + 1].DY - Cross[band].DY).Length();
				band++;
			}
			// The sum is the surface length of every band before the track; the track band's own Z
			// is then taken off.
			return v - Cross[band].Z;
		}
	}

	/// <summary>The tone of the worn path on a floor: brown on a green floor, else the floor darkened.</summary>
	private static Vector3 Worn(Color floor)
	{
		if (Green(floor))
			return new Vector3(0.62f, 0.52f, 0.36f);
		var dimmed = floor.Darkened(0.22f);
		return new Vector3(dimmed.R, dimmed.G, dimmed.B * 0.95f);
	}

	/// <summary>Snaps a flowing blend to the pixel grid when the pixel canvas is on.</summary>
	private static void Flowing(ShaderMaterial mat)
	{
		if (PixelCanvas.On)
			mat.SetShaderParameter("snap", RailBefore);
	}

	private Material MaterialFor(int seg, Band band, bool steep)
	{
		var look = Theme.Looks[seg];
		var kind = Geometry.Course.Segments[seg].Kind;
		var rock = RockOf(seg);
		if (steep)
			return Mat(rock, TileKind.Wall);
		if (kind == SegmentKind.Climb)
			return band switch
			{
				Band.Track => Ground(look, kind, false),
				Band.Rim => Mat(rock, TileKind.Wall, 1),
				Band.Plateau or Band.Apron or Band.BankFace or Band.Lip or Band.NearFace or Band.Flank => Mat(rock, TileKind.Wall),
				_ => Mat(rock, TileKind.Floor),
			};
		// Wide wall atlases give their own floor here; narrower ones fall back to the far set.
		return band switch
		{
			Band.Plateau or Band.Apron => Green(look.Walls.WallTone) || Theme.Horizon is "peaks" or "hills"
				? Mat(look.Walls, TileKind.Wall)
				: Theme.Horizon == "sea"
					? Mat(DungeonTileset.Get("NorthernDesert1"), TileKind.Floor)
					: Theme.Horizon == "volcano"
						? Mat(Theme.Far, TileKind.Floor)
						: Mat(look.Walls.Texture.GetWidth() >= 432 ? look.Walls : Theme.Far, TileKind.Floor),
			Band.Rim => Mat(look.Walls, TileKind.Wall, 1),
			Band.BankFace => Mat(look.Walls, TileKind.Wall),
			Band.Track => Ground(look, kind, kind == SegmentKind.Fly),
			Band.Lip or Band.NearFace => Mat(rock, TileKind.Wall),
			Band.Flank => Flank(),
			_ => Mat(Theme.Far, TileKind.Floor),
		};
	}

	/// <summary>Whether a segment of this kind holds a pond that gets reeds and lily pads.</summary>
	public static bool SolidPond(SegmentKind kind) => Hd2dVoxel.On && kind == SegmentKind.Swim;

	/// <summary>The depth of the lip band in the cross-section.</summary>
	private static float PondLipZ => Cross[Array.IndexOf(CrossBands, Band.Lip)].Z;

	/// <summary>Rolls the reeds and lily pads of every pond segment, once per course.</summary>
	private void Ponds()
	{
		// A non-null reed list means the ponds were already rolled; they are rolled once per
		// course.
		if (_pondReeds != null)
			return;
		_pondReeds = new List<PondReed>();
		_pondPads = new List<(float X, float At, int Under)>();
		var course = Geometry;
		for (var seg = 0; seg < course.Course.Segments.Length; seg++)
		{
			if (Theme.Looks[seg].Set != "pond" || !SolidPond(course.Course.Segments[seg].Kind))
				continue;
			var near = course.StartX[seg];
			var far = course.StartX[seg + 1];
			// Places are 22 apart and kept SolidReach in from each end of the segment; a segment
			// shorter than twice SolidReach gets none.
			for (var x = near + SolidReach; x < far - SolidReach; x += 22f)
			{
				// The place index k seeds every roll, so the same course always gets the same
				// reeds and pads.
				var k = (int) (x / 22f);
				for (var r = 0; r < 3; r++)
				{
					// Three rows per place, 7 apart along the course, each with a far and a near
					// reed.
					var z = (x + r * 7) * U;
					// A far reed and a near one at each place; some near ones are cattails.
					_pondReeds.Add(new PondReed(z, false, Mathf.RoundToInt(18f + 16f * TerrainLayer.Hash(k, r, 31)), false, k, r));
					_pondReeds.Add(new PondReed(z, true, Mathf.RoundToInt(22f + 18f * TerrainLayer.Hash(k, r, 32)),
						r == 1 && TerrainLayer.Hash(k, r, 33) < 0.4f, k, r));
				}
				// A lily pad here or none.
				if (TerrainLayer.Hash(k, 0, 34) < 0.45f)
				{
					var lilypad = TerrainLayer.Hash(k, 1, 34) < 0.5f ? 0.6f : 5.8f;
					// The pad offset is -24 + 0.6 * 48 = 4.8 or -24 + 5.8 * 48 = 254.4, divided by
					// RailBefore.
					var ones = (-24f + lilypad * 48f) / RailBefore;
					_pondPads.Add((x * U, ones * 1f, k));
				}
			}
		}
		if (_pondReeds.Count == 0)
			return;
		// Far reeds that would stand in a kept-clear span, or in a stand, go.
		var kept = _pondKept = PondKept();
		// Only far reeds are dropped: inside a span widened by 0.15 on each side, a reed taller
		// than the span's Under goes, so Under 0 clears it entirely.
		_pondReeds.RemoveAll(r => !r.Near
			&& (kept.Any(clear => r.X > clear.Left - 0.15f && r.X < clear.Right + 0.15f && r.Tall > clear.Under)
				|| InStands(r.X - TabletWallGlow, r.X + TabletWallGlow)));
	}

	/// <summary>
	/// The spans along the course a far reed must keep clear of: the course's ends,
	/// every hundred-metre mark and its plate, and every segment's signpost. A reed
	/// taller than a span's height limit is dropped there.
	/// </summary>
	private List<(float Left, float Right, int Under)> PondKept()
	{
		var course = Geometry;
		var made = new List<(float Left, float Right, int Under)>();
		// The two ends of the course, at -3 and at TotalX * U.
		foreach (var x in new[] { -3f, course.TotalX * U })
			made.Add((x - KerbTurning, x + KerbTurning, 0));
		// One mark every 100 below the course length; mark m sits at m * 10 * U, so 200 is at 2000
		// * U.
		for (var m = 100; m < course.Course.Length; m += 100)
		{
			var seam = m * 10f * U;
			var half = DistancePlate(m).GetWidth() * U / 2f;
			made.Add((seam - KerbTurning, seam + KerbTurning, 0));
			// The plate span only stops reeds taller than PondUnderPlate.
			made.Add((seam - half, seam + half, PondUnderPlate));
		}
		var sign = Signpost();
		// With no signpost picture the post has no width and only the name-board span is kept.
		var post = (sign?.GetWidth() ?? 0) * (1f / 12f) / 2f;
		for (var seg = 0; seg < course.Course.Segments.Length; seg++)
		{
			// The signpost stands 30 past the start of each segment.
			var at = (Geometry.StartX[seg] + 30f) * U;
			made.Add((at - post, at + post, 0));
			made.Add((at - post - KerbTurning - WidestNameBoard, at + post + KerbTurning + WidestNameBoard, 0));
		}
		return made;
	}

	/// <summary>
	/// Builds the pond dressing: one atlas holding every reed picture and the lily
	/// pad frames, a mesh per cell and side of reeds, and one mesh of pads.
	/// </summary>
	private void AddPonds(Node3D into)
	{
		// Courses with their own art dressing get no pond dressing.
		if (Art.ArtCourse.Dresses(Geometry.Course))
			return;
		Ponds();
		if (_pondReeds.Count == 0 && _pondPads.Count == 0)
			return;

		// One picture per height, side and kind.
		var (pictures, shapes) = (new Dictionary<(int Tall, bool Near, bool Cattail), PondShape>(), new List<(PondReed Reed, PondShape Shape, int Blade)>());
		PondShape Shape(int tall, bool near, bool cattail)
		{
			if (pictures.TryGetValue((tall, near, cattail), out var found))
				return found;
			var pic = cattail ? PondCattailPicture(tall) : PondBlade(tall, near ? PondReedNear : PondReedFar);
			return pictures[(tall, near, cattail)] = new PondShape
			{
				Pic = pic,
				FootX = cattail ? 2.5f : 1.5f,
			};
		}
		foreach (var reed in _pondReeds)
		{
			shapes.Add((reed, Shape(reed.Tall, reed.Near, reed.Cattail), 0));
			// The second blade is 55 to 80 percent of the first and at least 10; a 30-tall reed
			// rolling 0.5 gets round(30 * 0.675) = 20.
			var other = Mathf.Max(10, Mathf.RoundToInt(reed.Tall * (0.55f + 0.25f * PondHash(reed, 0, 71))));
			shapes.Add((reed, Shape(other, reed.Near, false), 1));
		}

		var wide = pictures.Values.ToList();
		var sizes = new List<Vector2I>();
		foreach (var made in wide)
			sizes.Add(new Vector2I(2 * made.Pic.W, made.Pic.H));
		// The six 24 by 24 pad frames come after the reed pictures, so their origins start at
		// wide.Count.
		for (var frame = 0; frame < 6; frame++)
			sizes.Add(new Vector2I(24, 24));
		var (width, height, origins) = Pack(sizes);
		var atlas = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
		for (var i = 0; i < wide.Count; i++)
			PondFaces(wide[i], atlas, origins[i]);
		var plateAt = new bool[6][,];
		for (var i = 0; i < 6; i++)
			plateAt[i] = PondPadPicture(atlas, origins[wide.Count + i], i);

		var texture = ImageTexture.CreateFromImage(atlas);
		var mat = new ShaderMaterial
		{
			Shader = _propShader ?? (_propShader = GD.Load<Shader>("res://shaders/hd2d_prop.gdshader")),
		};
		mat.SetShaderParameter("atlas", texture);
		mat.SetShaderParameter("painted", true);
		mat.SetShaderParameter("vary", true);
		mat.SetShaderParameter("sway", 0.06f);
		mat.SetShaderParameter("stepped", PixelCanvas.On);

		var shapesByCell = new Dictionary<(int Cell, bool Near), List<(PondReed Reed, PondShape Shape, int Blade)>>();
		foreach (var (reed, found, blade) in shapes)
		{
			// Reeds are grouped by 12-wide cell and side, one mesh each; only far reeds cast
			// shadows.
			var cell = Mathf.FloorToInt(reed.X / 12f);
			if (!shapesByCell.TryGetValue((cell, reed.Near), out var queued))
				shapesByCell[(cell, reed.Near)] = queued = new List<(PondReed, PondShape, int)>();
			queued.Add((reed, found, blade));
		}

		foreach (var ((_, near), part) in shapesByCell)
		{
			var runs = 0;
			foreach (var (_, found, _) in part)
				runs += found.At.Length;
			var data = new PondMeshData(runs);
			foreach (var (reed, found, blade) in part)
				PondPlace(data, reed, found, blade);
			into.AddChild(PondMesh(data, mat, near ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.On), false, Node.InternalMode.Disabled);
		}

		if (_pondPads.Count == 0)
			return;
		var pads = new List<(float X, float At, int P, float Seed)>();
		var padRuns = 0;
		foreach (var (x, at, under) in _pondPads)
		{
			// The modulo keeps a roll of exactly 1 inside the six frames.
			var p = (int) (TerrainLayer.Hash(under, 2, 75) * 6) % 6;
			pads.Add((x, at, p, TerrainLayer.Hash(under, 3, 75)));
			// Each run is one quad of six vertices.
			padRuns += 6 * PondRuns(plateAt[p]);
		}
		var sheet = new PondMeshData(padRuns);
		foreach (var (x, at, p, seed) in pads)
			PondPad(sheet, x, at, plateAt[p], origins[wide.Count + p], seed);
		into.AddChild(PondMesh(sheet, mat, GeometryInstance3D.ShadowCastingSetting.Off), false, Node.InternalMode.Disabled);
	}

	private MeshInstance3D PondMesh(PondMeshData d, Material mat, GeometryInstance3D.ShadowCastingSetting cast)
	{
		using var arrays = MeshArrays.New();
		MeshArrays.Put(arrays, Mesh.ArrayType.Vertex, d.At);
		MeshArrays.Put(arrays, Mesh.ArrayType.Normal, d.Normal);
		MeshArrays.Put(arrays, Mesh.ArrayType.TexUV, d.Uv);
		MeshArrays.Put(arrays, Mesh.ArrayType.TexUV2, d.Up);
		var result = new ArrayMesh();
		result.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
		result.SurfaceSetMaterial(0, mat);
		// Every three vertices are one triangle.
		_setTriangles += d.Count / 3;
		return new MeshInstance3D { Mesh = result, CastShadow = cast };
	}

	/// <summary>
	/// Copies a reed picture's front and side into the atlas side by side, and turns
	/// its depth map into the shape's triangles, each with the atlas position of the
	/// face it shows.
	/// </summary>
	private static void PondFaces(PondShape shape, Image atlas, Vector2I at)
	{
		var made = shape.Pic;
		var w = made.W;
		var h = made.H;
		atlas.BlitRect(Image.CreateFromData(w, h, false, Image.Format.Rgba8, made.Front), new Rect2I(0, 0, w, h), at);
		atlas.BlitRect(Image.CreateFromData(w, h, false, Image.Format.Rgba8, made.Side), new Rect2I(0, 0, w, h), at + new Vector2I(w, 0));
		var hard = made.Depth;
		var (normals, edges) = Hd2dVoxel.DepthFaces(hard);
		var triangles = normals.Count;
		shape.At = new Vector3[triangles];
		shape.Normal = new Vector3[triangles];
		shape.Uv = new Vector2[triangles];
		// Each face is six vertices, two triangles; its normal is read from the first.
		for (var t = 0; t < triangles; t += 6)
		{
			// Faces along Z show the front picture, the rest the side picture.
			var normal = edges[t];
			var outer = Mathf.Abs(normal.Z) > 0.5f;
			var centre = Vector2.Zero;
			for (var i = t; i < t + 6; i++)
			{
				var c = normals[i];
				var p = new Vector3((c.X + 0.5f) * w, (c.Y + 0.5f) * h, c.Z * w);
				shape.At[i] = new Vector3(p.X - shape.FootX, p.Y - 2f, p.Z) * U;
				shape.Normal[i] = normal;
				// Front faces read the picture at the atlas origin, side faces the copy w to its
				// right; V counts down from the top.
				shape.Uv[i] = new Vector2(p.X - 0.5f * normal.X + (outer ? 0 : w) + at.X, h - p.Y + 0.5f * normal.Y + at.Y);
				centre += shape.Uv[i] / 6f;
			}
			for (var i = t; i < t + 6; i++)
				shape.Uv[i] = PondInside(shape.Uv[i], centre);
		}
	}

	/// <summary>The hundredth-pixel nudge that keeps a corner's UV over the pixel that owns it, always towards the quad's centre.</summary>
	private static Vector2 PondInside(Vector2 uv, Vector2 mid)
	{
		// Corners on a pixel seam would sample the neighbour; a 0.01 step towards the quad centre
		// keeps them on their own pixel.
		return uv + new Vector2(Mathf.Abs(mid.X - uv.X) > 0.01f ? 0.01f * Mathf.Sign(mid.X - uv.X) : 0f,
			Mathf.Abs(mid.Y - uv.Y) > 0.01f ? 0.01f * Mathf.Sign(mid.Y - uv.Y) : 0f);
	}

	/// <summary>A stable roll for one blade of one reed.</summary>
	private static float PondHash(PondReed reed, int blade, int salt)
	{
		// K * 3 + R is unique per place and row because there are only three rows.
		return TerrainLayer.Hash(reed.K * 3 + reed.R, (reed.Near ? 2 : 0) + blade, salt);
	}

	private void PondPlace(PondMeshData to, PondReed reed, PondShape shape, int blade)
	{
		float Roll(int salt) => PondHash(reed, blade, salt);

		// A little jitter along the course, and a depth inside the lip for a near
		// reed or in front of the wall for a far one.
		var x = reed.X + (Roll(72) - 0.5f) * 3f * U;
		// Near reeds stand behind the lip by KerbRise plus up to TabletWallGlow; far ones stand
		// one to two TabletWallGlow in front of the wall.
		var z = reed.Near
			? PondLipZ - KerbRise - TabletWallGlow * Roll(73)
			: WallZ + TabletWallGlow + TabletWallGlow * Roll(73);

		// The reed's lean; a second blade turns further from the first.
		var lean = Mathf.DegToRad(70f * PondHash(reed, 0, 74) - 35f) + (PondHash(reed, 0, 76) < 0.5f ? Mathf.Pi : 0f);
		if (blade == 1)
			lean += Mathf.DegToRad(65f + 50f * Roll(74)) + (Roll(76) < 0.5f ? Mathf.Pi : 0f);
		var sway = Mathf.DegToRad(blade == 0 ? 4f + 8f * Roll(77) : 8f + 10f * Roll(77));
		// How far the tip reaches after the blade tilts by sway.
		var tall = (1f + shape.Pic.H * Mathf.Sin(sway)) * U;

		// A blade that would cross the lip or the wall leans the other way.
		var curl = -Mathf.Sin(lean) * tall;
		// Turning half a circle sends the tip the other way, inside the lip or clear of the wall.
		if (reed.Near ? z + curl > PondLipZ - 0.04f : z + curl < WallZ + 0.06f)
			lean += Mathf.Pi;

		if (!reed.Near)
		{
			// A far blade that would reach into a kept-clear span from outside it
			// is mirrored away from it.
			var reach = x + Mathf.Cos(lean) * tall;
			foreach (var clear in _pondKept)
			{
				// Only spans with no height limit are checked, and only when the reed itself
				// stands outside the span.
				if (clear.Under == 0 && (x < clear.Left || x > clear.Right)
					&& reach > clear.Left - 0.1f && reach < clear.Right + 0.1f)
				{
					// Pi minus lean mirrors the blade along the course while keeping its depth
					// offset.
					lean = Mathf.Pi - lean;
					break;
				}
			}
		}
		var heave = HeightAt(x, z);
		var val = Hd2dCurve.Warp(new Vector3(x, heave, z), out var yaw);
		var arm = new Basis(Vector3.Up, yaw + lean) * new Basis(Vector3.Back, -sway);
		var pic = Roll(78);
		var drop0 = 0.083333336f;
		for (var i = 0; i < shape.At.Length; i++)
		{
			var pin = arm * shape.At[i];
			var wide = to.Count++;
			to.At[wide] = val + pin;
			to.Normal[wide] = arm * shape.Normal[i];
			to.Uv[wide] = shape.Uv[i];
			// UV2.x is height above a foot set 1/12 below the origin, clamped at zero, for the
			// shader; UV2.y picks a variation.
			to.Up[wide] = new Vector2(Mathf.Max(0f, pin.Y + drop0), pic);
		}
	}

	/// <summary>A pad's number of runs: maximal stretches of set pixels along a row,
	/// each drawn as one quad.</summary>
	private static int PondRuns(bool[,] pad)
	{
		var n = pad.GetLength(0);
		var runs = 0;
		for (var row = 0; row < n; row++)
		for (var col = 0; col < n; col++)
			if (pad[col, row] && (col == 0 || !pad[col - 1, row]))
				runs++;
		return runs;
	}

	private void PondPad(PondMeshData to, float x, float z, bool[,] pad, Vector2I at, float seed)
	{
		// Pads float 0.03 above the ground to stay off it.
		var mid = Hd2dCurve.Warp(new Vector3(x, HeightAt(x, z) + 0.03f, z), out var yaw);
		var arm = new Basis(Vector3.Up, yaw);
		var n = 24;
		for (var row = 0; row < n; row++)
		{
			var col = 0;
			while (col < n)
			{
				if (!pad[col, row])
				{
					col++;
					continue;
				}
				// A run along this row
				var wide = col + 1;
				while (wide < n && pad[wide, row])
					wide++;
				var middle = new Vector2(at.X + (col + wide) / 2f, at.Y + row + 0.5f);
				void Pin(int x, int y)
				{
					var pin = to.Count++;
					to.At[pin] = mid + arm * new Vector3((x - n / 2f) * U, 0f, (y - n / 2f) * U);
					to.Normal[pin] = Vector3.Up;
					to.Uv[pin] = PondInside(new Vector2(at.X + x, at.Y + y), middle);
					to.Up[pin] = new Vector2(0f, seed);
				}
				Pin(col, row);
				Pin(wide, row);
				Pin(wide, row + 1);
				Pin(col, row);
				Pin(wide, row + 1);
				Pin(col, row + 1);
				// The next search starts past the run just drawn.
				col = wide;
			}
		}
	}

	/// <summary>One reed blade's picture, three pixels wide: darker at its tip, lighter
	/// at its foot, and narrowing towards the top.</summary>
	private static RuinPicture PondBlade(int tall, Color green)
	{
		var pic = new RuinPicture(3, tall);
		for (var r = 0; r < tall; r++)
		{
			// Needs a height of at least 2; the shortest rolled height is 10.
			var top = (float) (tall - 1 - r) / (tall - 1);
			// The blade narrows in two steps towards its tip.
			var tip = top < 0.5f ? 0 : top < 0.82f ? 1 : 2;
			var crown = top < 0.15f ? green.Darkened(0.3f) : r == 0 ? green.Lightened(0.22f) : green;
			for (var col = tip; col < 3; col++)
			{
				// The inner edge is lit and the outer column shaded.
				var fin = col == tip && tip < 2
					? crown.Lightened(0.15f)
					: col == 2 && tip == 0
						? crown.Darkened(0.2f)
						: crown;
				RuinPicture.Put(pic.Front, 3, col, r, fin, false);
				RuinPicture.Put(pic.Side, 3, col, r, crown.Darkened(0.08f), false);
				pic.Depth[col, r] = 1;
			}
		}
		return pic;
	}

	// The reeds' greens: the near bank's lighter than the far one's.
	private static readonly Color PondReedNear = new("6fa23a");
	private static readonly Color PondReedFar = new("4f7f2e");

	/// <summary>A cattail's picture, five pixels wide: a blade up the middle carrying a brown
	/// head over its top third, with a bare spike above it.</summary>
	private static RuinPicture PondCattailPicture(int tall)
	{
		var pic = new RuinPicture(5, tall);
		var stalk = PondBlade(tall, PondReedNear);
		var head = new Color("7a4a26");
		for (var r = 0; r < tall; r++)
		{
			var top = (float) (tall - 1 - r) / (tall - 1);
			bool inHead = top >= 0.6f && top < 0.9f;
			for (var col = 0; col < 5; col++)
			{
				if (inHead && col >= 1 && col <= 3)
				{
					var c = col == 1 ? head.Lightened(0.15f) : col == 3 ? head.Darkened(0.2f) : head;
					RuinPicture.Put(pic.Front, 5, col, r, c, col != 2);
					RuinPicture.Put(pic.Side, 5, col, r, head.Darkened(0.1f), false);
					pic.Depth[col, r] = 2;
				}
				else if (col >= 1 && col <= 3 && stalk.Solid(col - 1, r))
				{
					int at = (r * 3 + col - 1) * 4;
					var c = new Color(stalk.Front[at] / 255f, stalk.Front[at + 1] / 255f, stalk.Front[at + 2] / 255f);
					RuinPicture.Put(pic.Front, 5, col, r, c, false);
					RuinPicture.Put(pic.Side, 5, col, r, c.Darkened(0.08f), false);
					pic.Depth[col, r] = 1;
				}
			}
		}
		return pic;
	}

	/// <summary>One of the six lily pad frames, painted into the atlas at its origin: a round pad
	/// with a notch turned by the frame, rimmed darker; returns which of its 24 by 24 pixels are pad.</summary>
	private static bool[,] PondPadPicture(Image atlas, Vector2I origin, int frame)
	{
		var pad = new bool[PondPadWide, PondPadWide];
		var green = new Color("3f8f3a");
		float c = (PondPadWide - 1) / 2f, radius = PondPadWide / 2f - 1f;
		float notch = frame * Mathf.Tau / PondPadKinds;
		for (int y = 0; y < PondPadWide; y++)
			for (int x = 0; x < PondPadWide; x++)
			{
				var d = new Vector2(x - c, y - c);
				if (d.Length() > radius) continue;
				// The notch is a wedge cut from the rim toward the middle.
				if (d.Length() > 2f && Mathf.Abs(Mathf.AngleDifference(d.Angle(), notch)) < 0.3f) continue;
				pad[x, y] = true;
				bool rim = d.Length() > radius - PondPadRim;
				atlas.SetPixel(origin.X + x, origin.Y + y, rim ? green.Darkened(0.3f) : (x + y) % 5 == 0 ? green.Lightened(0.12f) : green);
			}
		return pad;
	}
}
