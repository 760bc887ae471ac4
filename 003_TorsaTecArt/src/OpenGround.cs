using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Materials;

namespace TorsaTec.Art.Dressing;

/// <summary>The surfaces as bodies see them: heights and water of the dressed terrain, and overhead maps of the top of every solid mesh and the lowest foliage over each square (props, back dressing, sets).</summary>
public sealed class OpenGround {
	/// <summary>
	/// Side of one square in world units; a 10 by 10 map yields a 20 by 20 grid.
	/// </summary>
	public const float Cell = 0.5f;
	private readonly float _x0, _z0;
	private readonly int _nx, _nz;
	/// <summary>
	/// Row-major, indexed z times _nx plus x. _top holds the highest solid point per square and
	/// _crown the lowest foliage point.
	/// </summary>
	private readonly float[] _top, _crown;

	/// <summary>The ground height at a point.</summary>
	public Func<float, float, float> Height { get; }
	/// <summary>The water level at a point, or null where there is none.</summary>
	public Func<float, float, float?> Water { get; }

	/// <summary>Samples a map's dressing once, for all its faces.</summary>
	public OpenGround(Dressed dressed, float x0, float x1, float z0, float z1) {
		Height = dressed.Height; Water = dressed.Water;
		_x0 = x0; _z0 = z0;
		// Ceiling covers a partial last column, and at least one square is kept even for an empty
		// or reversed span: x0 0, x1 10.2 gives 21 columns.
		_nx = Math.Max(1, (int)Math.Ceiling((x1 - x0) / Cell));
		_nz = Math.Max(1, (int)Math.Ceiling((z1 - z0) / Cell));
		// Cells-first: walk every triangle once, write its cell span directly - no per-square triangle scan.
		_top = new float[_nx * _nz]; Array.Fill(_top, float.NegativeInfinity);
		// The infinities mark untouched squares, so the first Max or Min always takes the
		// triangle's value.
		_crown = new float[_nx * _nz]; Array.Fill(_crown, float.PositiveInfinity);
		// Only props, back dressing and sets are rasterized; the ground itself comes from Height.
		foreach (SortedDictionary<int, ArtMesh> layer in new[] { dressed.Props, dressed.Back, dressed.Sets })
			foreach (ArtMesh mesh in layer.Values) Add(mesh);
	}

	/// <summary>The rasterized overhead maps, so a session can be handed its grids without re-baking the dressing.</summary>
	public sealed record Grid(float X0, float Z0, int Nx, int Nz, float[] Top, float[] Crown);
	/// <summary>
	/// Both arrays are cloned so later changes to this ground and the saved grid never share
	/// storage.
	/// </summary>
	public Grid Saved => new(_x0, _z0, _nx, _nz, (float[])_top.Clone(), (float[])_crown.Clone());

	/// <summary>An open ground from saved grids, with the map's ground and water.</summary>
	public OpenGround(Grid saved, Func<float, float, float> height, Func<float, float, float?> water) {
		// Sizes are checked before cloning, so a grid whose arrays don't match its counts throws
		// instead of reading out of bounds later.
		if (saved.Nx < 1 || saved.Nz < 1 || saved.Top.Length != saved.Nx * saved.Nz || saved.Crown.Length != saved.Top.Length)
			throw new ArgumentException("an open-ground grid whose cells don't add up", nameof(saved));
		(_x0, _z0, _nx, _nz) = (saved.X0, saved.Z0, saved.Nx, saved.Nz);
		(_top, _crown) = ((float[])saved.Top.Clone(), (float[])saved.Crown.Clone());
		Height = height; Water = water;
	}

	/// <summary>
	/// Each triangle is stamped over its whole bounding box of squares, not its exact shape, so
	/// sloped or thin triangles mark more squares than they cover.
	/// </summary>
	private void Add(ArtMesh mesh) {
		foreach (Surface s in mesh.Surfaces) {
			KitMaterials.All.TryGetValue(s.Material, out ArtMaterial? mat);
			// A material not found in the kit counts as solid; found materials are solid only when
			// they cast shadows.
			bool solid = mat == null || mat.Shadow;
			bool foliage = mat is { Foliage: true };
			// A material can be both solid and foliage, writing to both maps.
			if (!solid && !foliage) continue;
			// Reads whole triples only; a trailing one or two indices are ignored.
			for (int i = 0; i + 2 < s.Idx.Count; i += 3) {
				Vector3 a = s.P[s.Idx[i]], b = s.P[s.Idx[i + 1]], c = s.P[s.Idx[i + 2]];
				int cx0 = Math.Max(0, (int)MathF.Floor((MathF.Min(a.X, MathF.Min(b.X, c.X)) - _x0) / Cell));
				int cx1 = Math.Min(_nx - 1, (int)MathF.Floor((MathF.Max(a.X, MathF.Max(b.X, c.X)) - _x0) / Cell));
				int cz0 = Math.Max(0, (int)MathF.Floor((MathF.Min(a.Z, MathF.Min(b.Z, c.Z)) - _z0) / Cell));
				int cz1 = Math.Min(_nz - 1, (int)MathF.Floor((MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) - _z0) / Cell));
				// The span is empty when the triangle lies wholly off the map after clamping.
				if (cx0 > cx1 || cz0 > cz1) continue;
				float topY = MathF.Max(a.Y, MathF.Max(b.Y, c.Y));
				float crownY = MathF.Min(a.Y, MathF.Min(b.Y, c.Y));
				for (int r = cz0; r <= cz1; r++) for (int k = cx0; k <= cx1; k++) {
					int i2 = r * _nx + k;
					// The triangle's highest vertex stands for every square of its box, so the top
					// map runs high, never low.
					if (solid) _top[i2] = MathF.Max(_top[i2], topY);
					// Likewise the lowest vertex stands for the crown, so leaves read as hanging
					// lower than they may.
					if (foliage) _crown[i2] = MathF.Min(_crown[i2], crownY);
				}
			}
		}
	}
	private int At(float x, float z) {
		int cx = (int)MathF.Floor((x - _x0) / Cell), cz = (int)MathF.Floor((z - _z0) / Cell);
		// Floor, not truncation, so points just below x0 or z0 fall to -1 and read as outside.
		return cx < 0 || cz < 0 || cx >= _nx || cz >= _nz ? -1 : cz * _nx + cx;
	}

	/// <summary>The overhead top at a square; -inf where nothing stands or outside the map.</summary>
	public float Top(float x, float z) { int i = At(x, z); return i < 0 ? float.NegativeInfinity : _top[i]; }
	/// <summary>The overhead foliage crown at a square - the lowest leaf geometry over it - or null where nothing grows.</summary>
	public float? Crown(float x, float z) { int i = At(x, z); return i < 0 || !(_crown[i] < float.PositiveInfinity) ? null : _crown[i]; }
	/// <summary>Room for a body: inside the map, and nothing within the radius standing more than the clearance above the ground at the square.</summary>
	public bool Open(float x, float z, float radius, float clear = .35f) {
		// The centre square is checked first, so a point off the map is never open even with
		// radius zero.
		if (At(x, z) < 0) return false;
		float ground = Height(x, z);
		// Steps by Cell from -radius; the 1e-4 slack keeps the +radius row when float sums fall
		// just short. Radius 1 samples five offsets per axis.
		for (float dz = -radius; dz <= radius + 1e-4f; dz += Cell)
			for (float dx = -radius; dx <= radius + 1e-4f; dx += Cell) {
				int i = At(x + dx, z + dz);
				// A sample off the map closes the spot, so bodies keep their radius clear of the
				// edge. Foliage is never checked, only solid tops.
				if (i < 0 || _top[i] > ground + clear) return false;
			}
		return true;
	}
}
