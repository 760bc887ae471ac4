/*
 * Builds the trackside dressing for the 3D terrain: the stand spans along the course, the rails,
 * and the checkered start and finish lines. AddTrackside calls the builders in a fixed order. It
 * adds a rail only for segments whose look asks for one, and uses the kit rail instead when
 * KitFurniture allows it. Stands() works out the stand spans along x once and caches them in
 * _stands. InStands, UnderStands and InGrandstand all test positions against that cached list.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;
using static TorsaTec.Game.TrackRenderer;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Node3D {
	private static float StandBack => -9.7f;

	public bool InGrandstand(Vector3 s) {
		// The point counts only if its z lies between StandBack - 0.5 and StandFront and its x
		// falls inside a stand span.
		if (s.Z > StandFront || s.Z < StandBack - 0.5f || !InStands(s.X, s.X)) return false;
		float gy = HeightAt(s.X, 0);
		// The height band is measured from the ground at z 0, not from the ground under the point.
		return s.Y > gy - KerbTurning && s.Y < gy + StandRoofTop;
	}

	private void AddTrackside() {
		AddStands(false);
		TrackGeometry geometry = Geometry;
		for (int i = 0; i < geometry.Course.Segments.Length; i++) {
			// StartX needs one more entry than there are segments, because segment i runs from
			// StartX[i] to StartX[i + 1].
			if (Theme.Looks[i].Rails && !KitRail(geometry.StartX[i], geometry.StartX[i + 1], EdgeZ, null))
				AddRail(geometry.StartX[i], geometry.StartX[i + 1], EdgeZ);
		}
		AddKerbs();
		AddBanking();
		AddLine(0);
		AddLine(geometry.TotalX * U);
		AddHeadOn();
		AddFurniture();
		AddRailCrowd();
	}

	/// <summary>A checkered line across the track at `x` (metres), two squares wide.</summary>
	private void AddLine(float x) {
		using SurfaceTool st = new();
		st.Begin(Mesh.PrimitiveType.Triangles);
		// The 0.03 lift keeps the squares just above the ground surface.
		float y = HeightAt(x, 0) + 0.03f;
		int row = 0;
		// Rows run from z -1.2 to 12.2 in 0.25 steps, which gives 54 rows. (row + col) % 2
		// alternates the two colours, so neighbouring squares never share a colour.
		for (float z = -1.2f; z < 12.2f; z += 0.25f, row++) {
			for (int col = 0; col < 2; col++) {
				Color colour = (row + col) % 2 == 0 ? Colors.White : new Color("1a202c");
				// The two columns span x - 0.25 to x + 0.25, centred on x.
				float cx = x - 0.25f + col * 0.25f;
				Vector3[] square = [
					new(cx, y, z), new(cx + 0.25f, y, z), new(cx + 0.25f, y, z + 0.25f),
					new(cx, y, z), new(cx + 0.25f, y, z + 0.25f), new(cx, y, z + 0.25f)];
				foreach (Vector3 v in square) {
					st.SetColor(colour);
					st.SetNormal(Vector3.Up);
					st.AddVertex(v);
				}
			}
		}
		st.SetMaterial(new StandardMaterial3D {
			VertexColorUseAsAlbedo = true, Roughness = 0.9f, CullMode = BaseMaterial3D.CullModeEnum.Disabled
		});
		AddChild(new MeshInstance3D { Mesh = st.Commit(), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
	}

	private void AddRail(float x0, float x1, float z = EdgeZ, string colour = "f7fafc", Node3D into = null) {
		using SurfaceTool st = new();
		// A box from `a` to `p`, `w` deep and `h` tall: its top, its two long sides and its two ends.
		void Box(Vector3 a, Vector3 p, float w, float h) {
			Vector3 half = new(0, 0, w / 2), up = new(0, h, 0);
			Vector3[] corners = [a - half, p - half, p + half, a + half, a - half + up, p - half + up, p + half + up, a + half + up];
			int[][] faces = [[7, 6, 5, 4], [3, 2, 6, 7], [4, 5, 1, 0], [0, 3, 7, 4], [5, 6, 2, 1]];
			foreach (int[] f in faces) {
				// An end face has zero length when w is zero, so the cross product is near zero
				// there and the normal falls back to Up.
				Vector3 normal = (corners[f[1]] - corners[f[0]]).Cross(corners[f[2]] - corners[f[0]]).Normalized();
				if (normal.LengthSquared() < 0.5f) normal = Vector3.Up;
				foreach (int i in new[] { f[0], f[1], f[2], f[0], f[2], f[3] }) {
					st.SetNormal(normal);
					st.AddVertex(corners[i]);
				}
			}
		}
		st.Begin(Mesh.PrimitiveType.Triangles);
		float whole = RailBefore; // the posts' pitch, in 2D pixels
		// x0 and x1 are in 2D pixels and are scaled to metres by U. When x0 > x1, no posts are
		// built.
		for (float x = x0; x <= x1; x += whole) {
			float y = HeightAt(x * U, z);
			// The post.
			Box(new Vector3(x * U - 0.06f, y, z), new Vector3(x * U + 0.06f, y, z), WallFrom, 1f);
			// The bar on to the next post.
			float next = Mathf.Min(x + whole, x1);
			if (next > x)
				Box(new Vector3(x * U, y + 0.88f, z), new Vector3(next * U, HeightAt(next * U, z) + 0.88f, z), 0.16f, 0.16f);
		}
		st.SetMaterial(new StandardMaterial3D {
			AlbedoColor = new Color(colour), Roughness = 0.6f, CullMode = BaseMaterial3D.CullModeEnum.Disabled
		});
		(into ?? this).AddChild(new MeshInstance3D { Mesh = st.Commit(), CastShadow = GeometryInstance3D.ShadowCastingSetting.On });
	}

	private bool UnderStands(Vector3 at) => !_standsPass && at.Z < -0.8f && at.Z > StandBack - 1.5f && InStands(at.X - 0.5f, at.X + 0.5f);

	internal List<(float, float)> Stands() {
		if (_stands != null) return _stands;
		_stands = [];
		TrackGeometry geometry = Geometry;
		int segments = geometry.Course.Segments.Length;
		for (int i = 0; i < segments; i++) {
			// A segment gets stands if its look's Top is "stands", or if it is the final segment
			// and FinishStands is set.
			if (Theme.Looks[i].Top != "stands" && !(TrackRenderer.FinishStands && geometry.Course.Segments[i].Kind == SegmentKind.Final)) continue;
			// The first run starts at -2000 and the last run ends at TotalX + 3000, so the stands
			// reach past both ends of the course.
			float runStart = (i == 0 ? -2000 : geometry.StartX[i]) * U;
			float runEnd = (i + 1 == segments ? geometry.TotalX + 3000 : geometry.StartX[i + 1]) * U;
			// Runs whose ends meet within 0.01 are merged into one.
			if (_stands.Count > 0 && Godot.Mathf.Abs(_stands[^1].Item2 - runStart) < 0.01f) _stands[^1] = (_stands[^1].Item1, runEnd);
			else _stands.Add((runStart, runEnd));
		}
		if (FinishGateGap is (float gs, float ge))
			_stands = _stands.SelectMany(s => s.Item2 <= gs || s.Item1 >= ge ? new[] { s } : new[] { (s.Item1, gs), (ge, s.Item2) })
				.Where(s => s.Item2 - s.Item1 > 1).ToList();
		return _stands;
	}

	private bool InStands(float a, float b) {
		foreach ((float, float) sb in Stands()) {
			float sa0 = sb.Item1, sb1 = sb.Item2;
			// This is an open overlap test, so with a equal to b it checks one point, and touching
			// an end does not count.
			if (b > sa0 && a < sb1) return true;
		}
		return false;
	}

	// A rail from the kit along a stretch, where the kit dresses the course; says whether it did.
	private bool KitRail(float x0, float x1, float z, Node3D into)
	{
		if (!KitFurniture) return false;
		var rail = new TorsaTec.Art.Geometry.ArtMesh();
		// x0 and x1 are passed in metres. The height callback samples the ground along the same z.
		TorsaTec.Art.Props.Furniture.Rail(rail, x0 * U, x1 * U, z, x => HeightAt(x, z));
		var node = new MeshInstance3D { Mesh = TorsaTec.Game.Art.ArtMeshes.ToArrayMesh(rail, TorsaTec.Game.Art.ArtMaterials.For), Name = "KitRail" };
		(into ?? this).AddChild(node);
		return true;
	}
}
