using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// Pictures stood up as solid bodies: every opaque pixel becomes a column of voxels as deep as a depth
/// map says, with the picture on its front and back and the picture's (or a side picture's) colours down
/// its sides. A body's mesh is in unit space: x and y from -0.5 to 0.5 across the picture's width and
/// height (y up), z in units of the picture's width, so a placement scaled by (wide, tall, wide) keeps
/// the voxels cubic.
/// </summary>
public static class Hd2dVoxel
{
    /// <summary>Whether the scenery's props, houses and sets stand as voxel bodies.</summary>
    public static bool On = true;

    /// <summary>How a picture is given depth: <see cref="Puff"/> rounds it like a ball, <see cref="Lathe"/>
    /// turns each row round the upright axis like a pot.</summary>
    public enum Shape { Puff, Lathe }

    /// <summary>A round body's shading: a lathe or a sphere, and its depth map.</summary>
    public sealed record Rounding(bool Lathe, Texture2D Map);

    /// <summary>A tree's crown: its middle and radii in the picture's pixels, and the row its trunk leaves it.</summary>
    public sealed record Canopy(Vector3 Mid, Vector3 Radii, int Core);

    /// <summary>The cheap stand-in drawn far off: a box over the body, its depth map and its corners.</summary>
    public sealed record FarBox(Mesh Box, Texture2D Depth, Vector3 Lo, Vector3 Hi);

    /// <summary>One picture's solid body.</summary>
    public sealed class Body
    {
        public Mesh Mesh { get; init; }
        public Material Material { get; init; }
        public int Triangles { get; init; }
        /// <summary>The picture (front, then side when there is one) the mesh's UVs read.</summary>
        public Texture2D Atlas { get; init; }
        /// <summary>The picture's size in pixels.</summary>
        public int Width { get; init; }
        public int Height { get; init; }
        public Rounding Round { get; init; }
        public Canopy Leaves { get; init; }
        public FarBox Far { get; init; }
    }

    /// <summary>A picture given depth by <paramref name="shape"/>, a puff squashed front to back by
    /// <paramref name="squash"/> (a lathe is turned full round, whatever its callers' lift); null when
    /// nothing of it is opaque.</summary>
    public static Body Of(Texture2D picture, Shape shape, float squash = 1f)
    {
        var image = Pixels(picture);
        if (image == null || DepthOf(image, shape, squash) is not { } depth) return null;
        return Build(image, null, depth, new Rounding(shape == Shape.Lathe, DepthMap(depth)), null);
    }

    /// <summary>A picture with its own depth map, its sides coloured from the picture.</summary>
    public static Body Of(Image picture, int[,] depth) => Build(picture, null, depth, null, null);

    /// <summary>A front picture with its own depth map, its sides coloured from <paramref name="side"/>.</summary>
    public static Body Of(Image front, Image side, int[,] depth) => Build(front, side, depth, null, null);

    /// <summary>A tree: the picture puffed out, with its crown found for the leaves shader; mirrored
    /// left to right when asked.</summary>
    public static Body Tree(Texture2D picture, bool mirrored)
    {
        var image = Pixels(picture);
        if (image == null) return null;
        if (mirrored) image.FlipX();
        if (DepthOf(image, Shape.Puff, 1f) is not { } depth) return null;
        // The crown is the opaque part above the widest row of the lower third (the trunk's top).
        int w = image.GetWidth(), h = image.GetHeight();
        int top = h, bottom = -1, left = w, right = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (depth[x, y] > 0) { top = Math.Min(top, y); bottom = Math.Max(bottom, y); left = Math.Min(left, x); right = Math.Max(right, x); }
        int core = bottom;
        for (int y = bottom; y > top + (bottom - top) / 2; y--)
        {
            int across = 0;
            for (int x = 0; x < w; x++) if (depth[x, y] > 0) across++;
            if (across > (right - left + 1) / 2) { core = y; break; }
        }
        var leaves = new Canopy(new Vector3((left + right + 1) / 2f, (top + core + 1) / 2f, 0f),
            new Vector3((right - left + 1) / 2f, Math.Max(1, core - top + 1) / 2f, (right - left + 1) / 2f), core);
        return Build(image, null, depth, new Rounding(false, DepthMap(depth)), leaves);
    }

    /// <summary>The depth <see cref="Of(Texture2D, Shape, float)"/> gives a picture, in voxels per pixel;
    /// null when nothing of it is opaque.</summary>
    public static int[,] DepthOf(Texture2D picture, Shape shape, float squash = 1f)
        => Pixels(picture) is { } image ? DepthOf(image, shape, squash) : null;

    private static int[,] DepthOf(Image image, Shape shape, float squash)
    {
        int w = image.GetWidth(), h = image.GetHeight();
        var depth = new int[w, h];
        int top = h, bottom = -1, left = w, right = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (image.GetPixel(x, y).A > 0.5f) { top = Math.Min(top, y); bottom = Math.Max(bottom, y); left = Math.Min(left, x); right = Math.Max(right, x); }
        if (bottom < 0) return null;
        float rx = (right - left + 1) / 2f, ry = (bottom - top + 1) / 2f, cx = left + rx, cy = top + ry;
        for (int y = top; y <= bottom; y++)
        {
            // A lathe turns each row about the picture's upright axis, so a row's own width sets its depth.
            int rowLeft = w, rowRight = -1;
            for (int x = left; x <= right; x++)
                if (image.GetPixel(x, y).A > 0.5f) { rowLeft = Math.Min(rowLeft, x); rowRight = Math.Max(rowRight, x); }
            float half = Math.Max(rowRight - cx + 1, cx - rowLeft);
            for (int x = rowLeft; x <= rowRight; x++)
            {
                if (image.GetPixel(x, y).A <= 0.5f) continue;
                float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                float k = shape == Shape.Lathe
                    ? 1f - dx * dx / (half * half)
                    : 1f - dx * dx / (rx * rx) - dy * dy / (ry * ry);
                float d = 2f * (shape == Shape.Lathe ? half : rx) * Mathf.Sqrt(Mathf.Max(k, 0f)) * (shape == Shape.Lathe ? 1f : squash);
                depth[x, y] = Math.Max(1, Mathf.RoundToInt(d));
            }
        }
        return depth;
    }

    /// <summary>
    /// The faces of a depth map's voxels, six vertices (two triangles) a face: each vertex's place, in the
    /// body's unit space, and each vertex's face normal. Every pixel of depth d is a column from -d/2 to
    /// d/2; only faces open to the air are made.
    /// </summary>
    public static (List<Vector3> At, List<Vector3> Normal) DepthFaces(int[,] depth)
    {
        int w = depth.GetLength(0), h = depth.GetLength(1);
        var at = new List<Vector3>();
        var normal = new List<Vector3>();
        int D(int x, int y) => x < 0 || y < 0 || x >= w || y >= h ? 0 : depth[x, y];
        // A quad from four corners in pixel space (x right, y down, z toward the viewer, all in pixels).
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
        {
            foreach (var p in new[] { a, b, c, a, c, d })
            {
                at.Add(new Vector3(p.X / w - 0.5f, 0.5f - p.Y / h, p.Z / w));
                normal.Add(n);
            }
        }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int d = depth[x, y];
                if (d <= 0) continue;
                float z1 = d / 2f, z0 = -z1;
                Quad(new(x, y + 1, z1), new(x + 1, y + 1, z1), new(x + 1, y, z1), new(x, y, z1), Vector3.Back);
                Quad(new(x + 1, y + 1, z0), new(x, y + 1, z0), new(x, y, z0), new(x + 1, y, z0), Vector3.Forward);
                // A side shows where the neighbour is shallower: a band at the front and one at the back.
                foreach (var (nx, ny, n) in new[] { (x - 1, y, Vector3.Left), (x + 1, y, Vector3.Right), (x, y - 1, Vector3.Up), (x, y + 1, Vector3.Down) })
                {
                    float open = D(nx, ny) / 2f;
                    if (open >= z1) continue;
                    foreach (var (from, to) in open <= 0 ? new[] { (z0, z1) } : new[] { (z0, -open), (open, z1) })
                    {
                        if (n == Vector3.Left) Quad(new(x, y + 1, from), new(x, y + 1, to), new(x, y, to), new(x, y, from), n);
                        else if (n == Vector3.Right) Quad(new(x + 1, y + 1, to), new(x + 1, y + 1, from), new(x + 1, y, from), new(x + 1, y, to), n);
                        else if (n == Vector3.Up) Quad(new(x, y, to), new(x + 1, y, to), new(x + 1, y, from), new(x, y, from), n);
                        else Quad(new(x, y + 1, from), new(x + 1, y + 1, from), new(x + 1, y + 1, to), new(x, y + 1, to), n);
                    }
                }
            }
        return (at, normal);
    }

    /// <summary>The mesh, its material and its far box from a picture and its depth map.</summary>
    private static Body Build(Image front, Image side, int[,] depth, Rounding round, Canopy leaves)
    {
        int w = front.GetWidth(), h = front.GetHeight();
        var atlasImage = front;
        if (side != null)
        {
            // The side picture sits right of the front in one atlas, the same size as the front.
            atlasImage = Image.CreateEmpty(w * 2, h, false, Image.Format.Rgba8);
            front.Convert(Image.Format.Rgba8);
            side.Convert(Image.Format.Rgba8);
            atlasImage.BlitRect(front, new Rect2I(0, 0, w, h), Vector2I.Zero);
            atlasImage.BlitRect(side, new Rect2I(0, 0, w, h), new Vector2I(w, 0));
        }
        int across = atlasImage.GetWidth();
        var (at, normal) = DepthFaces(depth);
        var uv = new Vector2[at.Count];
        for (int i = 0; i < at.Count; i += 6)
        {
            // Each face reads the colour of the pixel it belongs to: the middle of its six corners.
            var mid = Vector3.Zero;
            for (int k = i; k < i + 6; k++) mid += at[k];
            mid /= 6f;
            var n = normal[i];
            // The middle sits half a pixel outside the column on a side face, so it is pulled back in.
            var pixel = new Vector2((mid.X + 0.5f) * w - n.X * 0.5f, (0.5f - mid.Y) * h + n.Y * 0.5f);
            float px = Mathf.Clamp(Mathf.Floor(pixel.X), 0, w - 1) + 0.5f, py = Mathf.Clamp(Mathf.Floor(pixel.Y), 0, h - 1) + 0.5f;
            if (side != null && Mathf.Abs(n.Z) < 0.5f) px += w;
            for (int k = i; k < i + 6; k++) uv[k] = new Vector2(px / across, py / h);
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = at.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normal.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uv;
        var mesh = new ArrayMesh();
        if (at.Count > 0) mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        var atlas = ImageTexture.CreateFromImage(atlasImage);
        var material = new StandardMaterial3D
        {
            AlbedoTexture = atlas,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
            Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        int deepest = 1;
        foreach (int d in depth) deepest = Math.Max(deepest, d);
        var lo = new Vector3(-0.5f, -0.5f, -deepest / 2f / w);
        var hi = -lo;
        var far = new FarBox(new BoxMesh { Size = hi - lo }, DepthMap(depth), lo, hi);
        return new Body
        {
            Mesh = mesh, Material = material, Triangles = at.Count / 3, Atlas = atlas, Width = w, Height = h,
            Round = round, Leaves = leaves, Far = far,
        };
    }

    /// <summary>A depth map as a texture, each pixel its depth over the deepest.</summary>
    private static Texture2D DepthMap(int[,] depth)
    {
        int w = depth.GetLength(0), h = depth.GetLength(1), deepest = 1;
        foreach (int d in depth) deepest = Math.Max(deepest, d);
        var image = Image.CreateEmpty(w, h, false, Image.Format.Rf);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                image.SetPixel(x, y, new Color(depth[x, y] / (float)deepest, 0, 0));
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>A texture's pixels, ready to read; null for no texture.</summary>
    private static Image Pixels(Texture2D picture)
    {
        if (picture?.GetImage() is not { } image) return null;
        if (image.IsCompressed()) image.Decompress();
        image.Convert(Image.Format.Rgba8);
        return image;
    }
}
