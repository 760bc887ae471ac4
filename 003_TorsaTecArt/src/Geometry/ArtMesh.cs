using System.Numerics;

namespace TorsaTec.Art.Geometry;

/// <summary>A mesh as surfaces keyed by material, each made on first use.</summary>
public sealed class ArtMesh
{
    private readonly Dictionary<string, Surface> _byMaterial = new();
    private readonly List<Surface> _surfaces = new();

    public IReadOnlyList<Surface> Surfaces => _surfaces;

    public int Triangles => _surfaces.Sum(s => s.Count);

    /// <summary>The surface for <paramref name="material"/>, created empty the first time.</summary>
    public Surface Surf(string material)
    {
        if (!_byMaterial.TryGetValue(material, out var s))
        {
            s = _byMaterial[material] = new Surface(material);
            _surfaces.Add(s);
        }
        return s;
    }

    /// <summary>Appends <paramref name="other"/>, scaled, turned by <paramref name="yaw"/> about Y and
    /// moved to <paramref name="at"/>, into the surfaces of the same materials.</summary>
    public ArtMesh Merge(ArtMesh other, Vector3 at, float yaw = 0, float scale = 1)
    {
        var turn = Matrix4x4.CreateRotationY(yaw);
        foreach (var src in other.Surfaces) Append(Surf(src.Material), src, turn, at, scale);
        return this;
    }

    /// <summary>A copy whose surfaces take the materials <paramref name="map"/> names; unnamed ones keep theirs.</summary>
    public ArtMesh Renamed(IReadOnlyDictionary<string, string> map)
    {
        var m = new ArtMesh();
        foreach (var s in _surfaces)
            Append(m.Surf(map.TryGetValue(s.Material, out var to) ? to : s.Material), s, Matrix4x4.Identity, Vector3.Zero, 1);
        return m;
    }

    private static void Append(Surface dst, Surface src, Matrix4x4 turn, Vector3 at, float scale)
    {
        int b = dst.Vertices;
        for (int i = 0; i < src.Vertices; i++)
            dst.AddVert(Vector3.Transform(src.P[i] * scale, turn) + at, Vector3.TransformNormal(src.N[i], turn),
                src.Uv[i], src.Tone[i], src.Mat[i], src.Wind[i], src.Off is { } off ? off[i] * scale : null);
        foreach (int i in src.Idx) dst.Idx.Add(i + b);
    }
}

/// <summary>A rectangle of texture coordinates.</summary>
public readonly record struct UvRect(float U0, float U1, float V0, float V1)
{
    /// <summary>Cell <paramref name="i"/> of a row of <paramref name="n"/> equal cells across the texture.</summary>
    public static UvRect Cell(int i, int n = 4) => new(i / (float)n, (i + 1) / (float)n, 0, 1);
}
