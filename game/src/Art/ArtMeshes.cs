using System;
using Godot;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Materials;
using TorsaTec.Game.Hd2d;

namespace TorsaTec.Game.Art;

/// <summary>Art-kit meshes rendered through the game's drawers: positions and normals
/// carried over as they are, triangle winding reversed, and the per-vertex tone,
/// material and wind read back as a vertex colour for the shader.</summary>
public static class ArtMeshes {
    public static ArrayMesh ToArrayMesh(this ArtMesh m, Func<string, Material?> material, Func<string, bool>? only = null) {
        var mesh = new ArrayMesh();
        foreach (var s in m.Surfaces) {
            // Surfaces with no indices are skipped, so the surface numbers in the mesh can differ
            // from those in the kit.
            if (s.Idx.Count == 0) continue;
            // When a filter is given, it keeps only the surfaces whose material name it accepts.
            if (only is not null && !only(s.Material)) continue;
            // The vertex count comes from the surface; the P, N, Uv, Tone, Mat and Wind lists must
            // each hold at least this many entries.
            int n = s.Vertices;
            var pos = new Vector3[n]; var nrm = new Vector3[n]; var uv = new Vector2[n]; var col = new Color[n];
            for (int i = 0; i < n; i++) {
                pos[i] = V(s.P[i]); nrm[i] = V(s.N[i]);
                uv[i] = new Vector2(s.Uv[i].X, s.Uv[i].Y);
                col[i] = new Color(s.Tone[i], s.Mat[i], s.Wind[i], 1f); // r = light band, g = material, b = wind
            }
            var idx = s.Idx.ToArray();
            // This swaps the second and third index of every triangle, which assumes the index
            // count is a multiple of three.
            for (int i = 0; i < idx.Length; i += 3) (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]); // mirrored space flips winding
            using var arrays = MeshArrays.New();
            MeshArrays.Put(arrays, Mesh.ArrayType.Vertex, pos);
            MeshArrays.Put(arrays, Mesh.ArrayType.Normal, nrm);
            MeshArrays.Put(arrays, Mesh.ArrayType.TexUV, uv);
            MeshArrays.Put(arrays, Mesh.ArrayType.Color, col);
            MeshArrays.Put(arrays, Mesh.ArrayType.Index, idx);
            // The offset list must be as long as the vertex count.
            if (s.Off is { } off) { // second UV set — the quad offsets
                var o0 = new Vector2[n];
                for (int i = 0; i < n; i++) o0[i] = new Vector2(off[i].X, off[i].Y);
                MeshArrays.Put(arrays, Mesh.ArrayType.TexUV2, o0);
            }
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            // No material — warn and leave the surface undressed.
            var mat = material(s.Material);
            if (mat is null) {
                GD.PushWarning("art kit: no material " + s.Material);
            } else {
                // The surface just added is always the last one, so its index is the count minus
                // one.
                mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, mat);
            }
        }
        return mesh;
    }

    public static Vector3 V(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
}
