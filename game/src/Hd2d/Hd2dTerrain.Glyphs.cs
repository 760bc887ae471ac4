/*
 * Helpers for building terrain meshes and textures. Glyph masks are sorted into edge and halo
 * pixels and painted as 2x2 texel cells into RGBA buffers. Grid indices become world points lifted
 * above HeightAt. Quads are emitted as two triangles wound against a given normal, and rise and
 * done grids are probed for merging rows. GroundAt walks a camera ray through Hd2dCurve.Unwarp to
 * find ground height.
 */
using System.Collections.Generic;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Godot.Node3D {
	// A glyph pixel with at least one open side.
	static bool IsGlyphEdge(bool[,] glyph, int w, int h, int x, int y) {
		// Because InGlyph counts outside the box as open, every set pixel on the box border is an
		// edge.
		return InGlyph(glyph, w, h, x, y)
			&& (!InGlyph(glyph, w, h, x - 1, y) || !InGlyph(glyph, w, h, x + 1, y)
				|| !InGlyph(glyph, w, h, x, y - 1) || !InGlyph(glyph, w, h, x, y + 1));
	}

	// An empty pixel touching the glyph, diagonals included.
	static bool IsGlyphHalo(bool[,] glyph, int w, int h, int x, int y) {
		// Unlike IsGlyphEdge, this indexes directly, so x and y must lie inside the box.
		if (glyph[x, y]) {
			return false;
		}
		for (int dy = -1; dy <= 1; dy++) {
			for (int dx = -1; dx <= 1; dx++) {
				if (x + dx >= 0 && y + dy >= 0 && x + dx < w && y + dy < h && glyph[x + dx, y + dy]) {
					return true;
				}
			}
		}
		return false;
	}

	// Fills the 2x2 texel block of cell (x, y) in an RGBA buffer tw texels wide.
	static void PaintCell(byte[] to, int tw, int x, int y, Color c, float glow) {
		for (int py = y * 2; py < (y + 1) * 2; py++) {
			for (int px = x * 2; px < (x + 1) * 2; px++) {
				// Four bytes per texel, row-major: with tw = 8, cell (1, 0) starts at texel (2,
				// 0), byte 8.
				int at = (py * tw + px) * 4;
				to[at] = (byte)c.R8;
				to[at + 1] = (byte)c.G8;
				to[at + 2] = (byte)c.B8;
				// Alpha holds inverse glow: glow 0 gives 255, glow 1 gives 0.
				to[at + 3] = (byte)Mathf.RoundToInt(255f * (1f - glow));
			}
		}
	}

	internal static Vector3 Facing(float azimuth) {
		return new Vector3(Mathf.Sin(azimuth), 0f, Mathf.Cos(azimuth));
	}

	bool SkipPiece(TownPiece p) {
		// A piece is skipped if its span is empty or reversed, or if it touches the stands within
		// half a unit on either side.
		return p.X1 <= p.X0 || InStands(p.X0 * U - 0.5f, p.X1 * U + 0.5f);
	}

	Vector3 GridPoint(float x0, float z0, int i, int j, float h) {
		float x = x0 + i * U;
		float z = z0 + j * U;
		// A positive h raises the point h units; zero or less sinks it 0.05 below the ground.
		return new Vector3(x, HeightAt(x, z) + (h > 0f ? h * U : -0.05f), z);
	}

	int RiseOf(int[,] rise, int w, int i, int j) {
		// The grid is square, w by w; cells outside it read as rise 0.
		if (i >= 0 && j >= 0 && i < w && j < w) {
			return rise[i, j];
		}
		return 0;
	}

	void AddQuad(List<(Vector3, Vector3, Vector2)> to, (Vector3, Vector2) p, (Vector3, Vector2) q,
		(Vector3, Vector2) r, (Vector3, Vector2) s, Vector3 normal) {
		// Swapping q and s reverses both triangles, so (q - p) x (r - p) in the emitted order
		// never points along the normal.
		if ((q.Item1 - p.Item1).Cross(r.Item1 - p.Item1).Dot(normal) > 0f) {
			(q, s) = (s, q);
		}
		foreach ((Vector3, Vector2) v in new[] { p, q, r, p, r, s }) {
			to.Add((v.Item1, normal, v.Item2));
		}
	}

	(Vector3, Vector2) GridVertex(float x0, float z0, int i, int j, int h) {
		return (GridPoint(x0, z0, i, j, h), new Vector2(i, j));
	}

	bool RowFree(int[,] rise, bool[,] done, int i0, int i1, int h, int jj) {
		for (int i = i0; i <= i1; i++) {
			// A row only qualifies if every cell from i0 to i1 has exactly height h and is not yet
			// merged.
			if (rise[i, jj] != h || done[i, jj]) {
				return false;
			}
		}
		return true;
	}

	int FaceSide(int w, float di, float dj, int ii, int jj) {
		// Projects the cell centre's offset from the grid centre onto (di, dj). With w = 4, cell
		// (3, 0) has offset (1.5, -1.5).
		if ((ii + 0.5f - w / 2f) * di + (jj + 0.5f - w / 2f) * dj > 0f) {
			return 0;
		}
		return jj + 0.5f < w / 2f ? 1 : 2;
	}

	static (int, int) EdgeCell(bool alongJ, int e, int k) {
		return alongJ ? (e, k) : (k, e);
	}

	(Vector3, Vector2) WallVertex(float x0, float z0, int ii, int jj, int t, float col) {
		return (GridPoint(x0, z0, ii, jj, t), new Vector2(col, t));
	}

	// Pushes the ray's depth out until it lands past the track's far edge,
	// then reads the ground height on the given screen row at that depth.
	static (Vector3, float) GroundAt(Camera3D camera, Vector2 view, float row, float across, float depth) {
		Vector3 far = Vector3.Zero;
		for (int tries = 0; tries < 40; tries++) {
			far = Hd2dCurve.Unwarp(camera.ProjectPosition(new Vector2(across * view.X, view.Y / 2f), depth));
			// Each miss adds 2 to depth; if all 40 tries miss, the height is read 80 past the
			// starting depth.
			if (far.Z <= TrackFarZ - 6f) {
				break;
			}
			depth += 2f;
		}
		return (far, Hd2dCurve.Unwarp(camera.ProjectPosition(new Vector2(across * view.X, row * view.Y), depth)).Y);
	}

	private readonly record struct SceneLand(float Verge, float Rise, float RiseAt, float Close, float Hills, float Drop);
	private readonly record struct Hill(float X, float D, float Rx, float Rd, float H);
	private readonly record struct BerryTree(int Seg, float X, Texture2D Berry);
	internal readonly record struct Hall(int Seg, float X0, int Piers, float Foot) {
		public float Left => X0 - 10f;
		/// <summary>
		/// Piers are 192 apart, so X0 = 0 with 3 piers spans -10 to 394.
		/// </summary>
		public float Right => X0 + (Piers - 1) * 192 + 10f;
	}
	private readonly record struct PondReed(float X, bool Near, int Tall, bool Cattail, int K, int R);
	sealed class PondShape { public RuinPicture Pic; public float FootX; public Vector3[] At; public Vector3[] Normal; public Vector2[] Uv; }
	sealed class PondMeshData {
		public readonly Vector3[] At; public readonly Vector3[] Normal; public readonly Vector2[] Uv; public readonly Vector2[] Up;
		public int Count;
		public PondMeshData(int n) { At = new Vector3[n]; Normal = new Vector3[n]; Uv = new Vector2[n]; Up = new Vector2[n]; }
	}

	// Whether a pixel lies inside the glyph; outside its box counts as open.
	static bool InGlyph(bool[,] glyph, int w, int h, int x, int y) =>
		x >= 0 && y >= 0 && x < w && y < h && glyph[x, y];
}
