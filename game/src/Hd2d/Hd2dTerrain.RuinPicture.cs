using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Node3D
{
	private readonly record struct RuinPiece(RuinKind Kind, int Seg, int N, float X, float Z, int Wide, int Tall, bool Whole, float Lean, float Turn, float HalfX, float HalfZ);

	/// A ruin drawn pixel by pixel: a front and a side RGBA picture plus a per-pixel depth, turned into a voxel body.
	private sealed class RuinPicture
	{
		public readonly int W;
		public readonly int H;
		public readonly byte[] Front;
		public readonly byte[] Side;
		public readonly int[,] Depth;

		public RuinPicture(int w, int h)
		{
			W = w;
			H = h;
			Front = new byte[w * h * 4];
			Side = new byte[w * h * 4];
			Depth = new int[w, h];
		}

		/// <summary>
		/// A pixel counts as solid whenever its front alpha is above zero, so rounded pixels stored
		/// at 128 count too; the side picture is never consulted.
		/// </summary>
		public bool Solid(int x, int y)
		{
			return Front[(y * W + x) * 4 + 3] > 0;
		}

		/// A rounded pixel is stored half-transparent.
		public static void Put(byte[] to, int w, int x, int y, Color c, bool round = false)
		{
			// Pixels are row-major with four bytes each: for w = 4, x = 2, y = 1 the red byte sits
			// at (1*4+2)*4 = 24 and alpha at 27.
			int at = (y * w + x) * 4;
			to[at] = (byte)c.R8;
			to[at + 1] = (byte)c.G8;
			to[at + 2] = (byte)c.B8;
			to[at + 3] = (byte)(round ? 128 : 255);
		}

		/// <summary>
		/// Only the front picture is painted, always opaque, and the loop bounds clip the rectangle
		/// to the picture: x0 = -2, w = 5 on W = 4 fills columns 0 to 2, while a zero or negative
		/// size draws nothing.
		/// </summary>
		public void Rect(int x0, int y0, int w, int h, Color c)
		{
			for (int y = Math.Max(0, y0); y < Math.Min(H, y0 + h); y++)
			{
				for (int x = Math.Max(0, x0); x < Math.Min(W, x0 + w); x++)
				{
					Put(Front, W, x, y, c);
				}
			}
		}

		/// <summary>
		/// Both buffers were sized W*H*4 in the constructor, which is the byte count an Rgba8 image
		/// of that size takes.
		/// </summary>
		public Hd2dVoxel.Body Body()
		{
			return Hd2dVoxel.Of(
				Image.CreateFromData(W, H, false, Image.Format.Rgba8, Front),
				Image.CreateFromData(W, H, false, Image.Format.Rgba8, Side),
				Depth);
		}
	}

	private readonly record struct Board(Image Front, Image Back, float Texel, int Depth, Transform3D Place, int Piece);

	private readonly record struct PostBox(Transform3D Place, Vector3 Centre, Vector3 Size, Color Colour, int Piece);

	/// Triangle faces gathered vertex by vertex and baked into one mesh surface.
	private sealed class Faces
	{
		public void Add(Vector3 at, Vector3 normal, Vector2 uv, Vector2 uv2)
		{
			_at.Add(at);
			_normal.Add(normal);
			_uv.Add(uv);
			_uv2.Add(uv2);
		}

		/// <summary>
		/// Vertices are read as consecutive triples forming triangles, so callers add them three at
		/// a time. The array slots for other attributes stay empty, and the material goes on
		/// surface 0, the only one added.
		/// </summary>
		public ArrayMesh Mesh(Material material)
		{
			var arrays = new Godot.Collections.Array();
			arrays.Resize((int)Godot.Mesh.ArrayType.Max);
			arrays[(int)Godot.Mesh.ArrayType.Vertex] = _at.ToArray();
			arrays[(int)Godot.Mesh.ArrayType.Normal] = _normal.ToArray();
			arrays[(int)Godot.Mesh.ArrayType.TexUV] = _uv.ToArray();
			arrays[(int)Godot.Mesh.ArrayType.TexUV2] = _uv2.ToArray();
			var mesh = new ArrayMesh();
			mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays);
			mesh.SurfaceSetMaterial(0, material);
			return mesh;
		}

		/// <summary>
		/// Add appends to all four lists together, which keeps them the same length so each index
		/// describes one vertex.
		/// </summary>
		private readonly List<Vector3> _at = new();
		private readonly List<Vector3> _normal = new();
		private readonly List<Vector2> _uv = new();
		private readonly List<Vector2> _uv2 = new();
	}

	private readonly record struct TownPiece(TownKind Kind, float X0, float X1, int Wide, int Tall, Color Roof, bool Mart);

	private sealed partial record HouseShape
	{
		private readonly int _wide;
		private readonly int _deep;
		private readonly int _wall;
		private readonly int _roof;
		private readonly int _door;
		private readonly int _doorWide;
		private readonly int _window;
		private readonly int _windowWide;
		private readonly int[] _rows;
		private readonly List<(int, int, int, int, int)> _parts;
	}
}
