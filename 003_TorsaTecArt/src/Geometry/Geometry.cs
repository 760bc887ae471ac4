using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace TorsaTec.Art.Geometry;

/// <summary>Accumulates one material's geometry: per-vertex channels plus triangle indices.</summary>
public sealed class Surface
{
    /// <summary>
    /// The channel lists are parallel: index i in each one describes vertex i. Only AddVert keeps
    /// their lengths equal.
    /// </summary>
    public List<Vector3> P { get; } = new();
    public List<Vector3> N { get; } = new();
    public List<Vector2> Uv { get; } = new();
    public List<float> Tone { get; } = new();
    public List<float> Mat { get; } = new();
    public List<float> Wind { get; } = new();
    public List<int> Idx { get; } = new();
    /// <summary>Per-vertex offset channel. Stays null until some caller passes an offset.</summary>
    public List<Vector2>? Off { get; private set; }
    /// <summary>
    /// Count is the number of triangles, not vertices.
    /// </summary>
    public int Count => Idx.Count / 3;
    public int Vertices => P.Count;
    public Surface(string material) => Material = material;
    public string Material { get; set; }

    public int AddVert(Vector3 p, Vector3 n, Vector2 uv = default, float tone = .5f, float mat = 0, float wind = 0, Vector2? off = null)
    {
        // Offsets are lazy: the channel is created on the first offset and back-filled with zeros,
        // after which every vertex carries one.
        if (off != null || Off != null) { Off ??= new();
            // The back-fill runs before P.Add, so it pads exactly the existing vertices. Moving
            // P.Add above it would leave Off one entry too long.
            while (Off.Count < P.Count) Off.Add(Vector2.Zero); Off.Add(off ?? Vector2.Zero); }
        P.Add(p); N.Add(n); Uv.Add(uv); Tone.Add(tone); Mat.Add(mat); Wind.Add(wind);
        return P.Count - 1;
    }
    public void Tri(int a, int b, int c) { Idx.Add(a); Idx.Add(b); Idx.Add(c); }
    public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }
}

/// <summary>Shape constructors that append geometry to a <see cref="Surface"/>.</summary>
public static class Shapes
{
    public const float Tex = 24f;   // pixels per world unit
    public static readonly Vector3 Up = Vector3.UnitY;

    /// <summary>
    /// Vectors shorter than 1e-9 come back unchanged instead of being divided by a near-zero
    /// length.
    /// </summary>
    public static Vector3 Norm(Vector3 v) { float l = v.Length(); return l > 1e-9f ? v / l : v; }

    /// <summary>Orthonormal frame: returns (normal, binormal) perpendicular to d.</summary>
    public static (Vector3, Vector3) Frame(Vector3 d)
    {
        d = Norm(d);
        // Near the Y axis the helper switches to Z, so the cross product below doesn't collapse
        // toward zero.
        Vector3 a = MathF.Abs(d.Y) > .9f ? Vector3.UnitZ : Vector3.UnitY;
        Vector3 n = Norm(Vector3.Cross(d, a));
        return (n, Vector3.Cross(d, n));
    }

    /// <summary>Ring-section tube along a polyline. <paramref name="tone"/> maps a world point to
    /// 0..1 (default 0.5). V follows arc length starting at <paramref name="baseV"/>; U wraps the
    /// ring, scaled by the rounded circumference (at least 1).</summary>
    public static void Tube(Surface s, IReadOnlyList<Vector3> pts, IReadOnlyList<float> rads,
        int sides = 6, Func<Vector3, float>? tone = null, float baseV = 0)
    {
        var rings = new List<int[]>();
        float v = baseV;
        for (int i = 0; i < pts.Count; i++)
        {
            var c = pts[i]; float r = rads[i];
            // The ring axis is a central difference; end rings use their single neighbouring
            // segment. rads needs an entry for every point.
            Vector3 axis = pts[Math.Min(i + 1, pts.Count - 1)] - pts[Math.Max(i - 1, 0)];
            var (n, b) = Frame(axis);
            // Tex/32 is 0.75, so a 2-unit segment advances V by 1.5.
            if (i > 0) v += (pts[i] - pts[i - 1]).Length() * Tex / 32f;
            float circ  = 2 * MathF.PI * MathF.Max(r, .05f) * Tex / 16f;   // arc px at this radius
            // circ is 1.5·2π·r, so r 1 gives 9.42 and U wraps 9 times. Radii below 0.05 count as
            // 0.05, and a result that rounds to 0 is raised to 1.
            float uMax  = MathF.Max(1f, MathF.Round(circ, MidpointRounding.ToEven)); // ≥1 wrap
            // A ring has sides + 1 vertices: the last repeats the first position with U = uMax, so
            // the texture closes the seam instead of running back across it.
            var ring = new int[sides + 1];
            for (int k = 0; k <= sides; k++)
            {
                float a = 2 * MathF.PI * k / sides;
                Vector3 rd = MathF.Cos(a) * n + MathF.Sin(a) * b, p = c + rd * r;
                ring[k] = s.AddVert(p, rd, new(k / (float)sides * uMax, v), tone?.Invoke(p) ?? .5f);
            }
            rings.Add(ring);
        }
        // Fewer than two points leave vertices but no triangles.
        for (int i = 0; i + 1 < rings.Count; i++)
            for (int k = 0; k < sides; k++)
                s.Quad(rings[i][k], rings[i][k + 1], rings[i + 1][k + 1], rings[i + 1][k]);
    }

    /// <summary>Flat square card in the plane of <paramref name="normal"/>; each vertex normal comes
    /// from <paramref name="nrm"/>. Lower corners get 60% of the wind weight.</summary>
    public static void QuadCard(Surface s, Vector3 center, Vector3 normal, Vector3 up,
        float size, UvRect uv, Func<Vector3, Vector3> nrm,
        float tone = .5f, float wind = 1f, float mat = 0)
    {
        // normal should be unit length and not parallel to up. b takes the length of normal, and a
        // parallel pair leaves right at zero.
        Vector3 right = Norm(Vector3.Cross(up, normal)), b = Vector3.Cross(normal, right);
        float h = size / 2;
        var vi = new int[4]; int t = 0;
        foreach (var (x, y, u, v) in Corners(h, uv))
        {
            var p = center + right * x + b * y;
            vi[t++] = s.AddVert(p, nrm(p), new(u, v), tone, mat, wind * (y > 0 ? 1 : .6f));
        }
        s.Quad(vi[0], vi[1], vi[2], vi[3]);
    }

    /// <summary>Billboard card: every corner sits at <paramref name="center"/> and carries its
    /// corner offset, rotated by <paramref name="angle"/>, in the offset channel.</summary>
    public static void BillboardCard(Surface s, Vector3 center, float size, float angle,
        UvRect uv, Vector3 normal, float tone = .5f, float wind = 1f, float mat = 0)
    {
        float h = size / 2, c = MathF.Cos(angle), sn = MathF.Sin(angle);
        var vi = new int[4]; int t = 0;
        foreach (var (x, y, u, v) in Corners(h, uv))
            vi[t++] = s.AddVert(center, normal, new(u, v), tone, mat, wind * (y > 0 ? 1 : .6f),
                new(x * c - y * sn, x * sn + y * c));
        s.Quad(vi[0], vi[1], vi[2], vi[3]);
    }

    // Corner order for a quad in its own plane: (-,-),(+,-),(+,+),(-,+). Callers map (x,y,u,v)
    // to whatever plane they need.
    private static (float, float, float, float)[] Corners(float h, UvRect r) => new[]
        { (-h, -h, r.U0, r.V1), (h, -h, r.U1, r.V1), (h, h, r.U1, r.V0), (-h, h, r.U0, r.V0) };

    /// <summary>One flat-shaded triangle (or quad) where every vertex gets the face normal, or a
    /// blend of it (weight <paramref name="k"/>) with a per-vertex direction from
    /// <paramref name="smooth"/>.</summary>
    public static void Facet(Surface s, IReadOnlyList<Vector3> pts, float tone,
        Func<Vector3, Vector3>? smooth = null, float k = .55f,
        IReadOnlyList<Vector2>? uvs = null, float wind = 0, float mat = 0)
    {
        // pts must hold 3 or 4 points. The face normal comes from the first three by the
        // right-hand rule, so a fourth point should lie in their plane.
        Vector3 n = Norm(Vector3.Cross(pts[1] - pts[0], pts[2] - pts[0]));
        Span<int> vi = stackalloc int[4];
        for (int i = 0; i < pts.Count; i++)
        {
            // k 1 gives the pure face normal; k 0 gives the pure smooth direction.
            Vector3 nn = smooth == null ? n : Norm(n * k + smooth(pts[i]) * (1 - k));
            vi[i] = s.AddVert(pts[i], nn, uvs != null ? uvs[i] : default, tone, mat, wind);
        }
        s.Tri(vi[0], vi[1], vi[2]);
        if (pts.Count == 4) s.Tri(vi[0], vi[2], vi[3]);
    }

    /// <summary>Subdivided unit icosahedron: 12 verts/20 faces, each subdivision level splits every
    /// face into four (sub=1 → 80 tris, sub=2 → 320).</summary>
    public static (List<Vector3> Verts, List<(int, int, int)> Faces) Ico(int sub)
    {
        float t = (1 + MathF.Sqrt(5)) / 2;
        var v = new List<Vector3>
        {
            new(-1,t,0), new(1,t,0), new(-1,-t,0), new(1,-t,0),
            new(0,-1,t), new(0,1,t), new(0,-1,-t), new(0,1,-t),
            new(t,0,-1), new(t,0,1), new(-t,0,-1), new(-t,0,1),
        };
        // The golden ratio t places the 12 corners at cyclic permutations of (±1, ±t, 0).
        // Normalizing moves them onto the unit sphere, and the midpoints below are normalized the
        // same way.
        for (int i = 0; i < v.Count; i++) v[i] = Norm(v[i]);
        var f = new List<(int, int, int)>
        {
            (0,11,5),(0,5,1),(0,1,7),(0,7,10),(0,10,11),
            (1,5,9),(5,11,4),(11,10,2),(10,7,6),(7,1,8),
            (3,9,4),(3,4,2),(3,2,6),(3,6,8),(3,8,9),
            (4,9,5),(2,4,11),(6,2,10),(8,6,7),(9,8,1),
        };
        for (int r = 0; r < sub; r++)
        {
            // The cache is per level and keyed by the ordered index pair, so an edge shared by two
            // faces gets one midpoint and the mesh stays closed. Vertex counts run 12, 42, 162.
            var cache = new Dictionary<(int, int), int>();
            int Mid(int i, int j)
            {
                var k = (Math.Min(i, j), Math.Max(i, j));
                if (!cache.TryGetValue(k, out int m)) { v.Add(Norm((v[i] + v[j]) / 2)); m = cache[k] = v.Count - 1; }
                return m;
            }
            var nf = new List<(int, int, int)>(f.Count * 4);
            foreach (var (a, b, c) in f)
            {
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                // Each child triangle keeps its parent's winding.
                nf.Add((a, ab, ca)); nf.Add((b, bc, ab)); nf.Add((c, ca, bc)); nf.Add((ab, bc, ca));
            }
            f = nf;
        }
        return (v, f);
    }

    /// <summary>Icosasphere baked into a surface, optionally squashed on Y and radially jittered.
    /// Flat: faceted normals blended toward the radial direction; otherwise radial normals.
    /// Returns the placed vertex positions.</summary>
    public static List<Vector3> Icosphere(Surface s, Vector3 c, float r, float tone = .5f,
        float mat = 0, int sub = 1, float squash = 1, float jitter = 0, Rng? rng = null, bool flat = true)
    {
        var (v, f) = Ico(sub);
        // Without an rng, jitter comes from a fixed seed, so the same shape repeats.
        rng ??= new Rng(0);
        // ToList runs the Select once, so each vertex draws exactly one jitter value. Shared
        // vertices keep jittered faces closed.
        var p = v.Select(x => c + x * r * new Vector3(1, squash, 1) * (1 + rng.Uniform(-jitter, jitter))).ToList();
        // Both branches add three new vertices per face, so sub 1 gives 240.
        foreach (var (a, b, ci) in f)
            if (flat) Facet(s, new[] { p[a], p[b], p[ci] }, tone,
                smooth: x => Norm(x - c), k: .6f, mat: mat);
            else { int ia = s.AddVert(p[a], Norm(p[a] - c), default, tone, mat: mat),
                       ib = s.AddVert(p[b], Norm(p[b] - c), default, tone, mat: mat),
                       ic = s.AddVert(p[ci], Norm(p[ci] - c), default, tone, mat: mat); s.Tri(ia, ib, ic); }
        return p;
    }

    /// <summary>6-face box whose face normals are the normalized <paramref name="ex"/>,
    /// <paramref name="ey"/>, <paramref name="ez"/> (both signs), with half-extents
    /// <paramref name="hx"/>, <paramref name="hy"/>, <paramref name="hz"/>.
    /// <para>
    /// <paramref name="faceUv"/> true: each face gets its own unit [0,1] UV square. False: UVs are
    /// continuous world coordinates along the face axes.
    /// </para>
    /// <para>
    /// <paramref name="mat"/>/<paramref name="wind"/> pass straight through to every vertex.
    /// </para>
    /// <para>
    /// <paramref name="rng"/>/<paramref name="tv"/>: per-face tone jitter U(−tv, +tv); with
    /// <c>tv</c> 0 or <c>rng</c> null nothing is drawn from the RNG. The +Y face always gets +0.04.
    /// </para>
    /// </summary>
    public static void Box(Surface s, Vector3 c, Vector3 ex, Vector3 ey, Vector3 ez,
        float hx, float hy, float hz, float tone = .5f, bool faceUv = false, float mat = 0, float wind = 0,
        Rng? rng = null, float tv = 0f)
    {
        Vector3 Ln = Norm(ex), Bn = Norm(ey), Fn = Norm(ez);
        var normals = new[] { Ln, Bn, Fn };
        var hs = new[] { hx, hy, hz };
        // Ties favour x, then y.
        int longAxis = hx >= hy && hx >= hz ? 0 : (hy >= hz ? 1 : 2);
        Span<int> gi = stackalloc int[4];
        for (int ax = 0; ax < 3; ax++)
        {
            int[] rest = Enumerable.Range(0, 3).Where(k => k != ax).ToArray();
            // On the four faces that contain the long axis, it becomes the v direction, so V runs
            // lengthwise.
            if (rest.Contains(longAxis) && rest[1] != longAxis) (rest[0], rest[1]) = (rest[1], rest[0]);
            // Faces run ax 0..2 with the +1 side before the -1 side. An rng therefore yields its
            // up to six tone draws in this order, and reordering changes tones for a given seed.
            foreach (int sgn in new[] { 1, -1 })
            {
                Vector3 n = normals[ax] * sgn; int u = rest[0], v = rest[1];
                Vector3 a = normals[u], vv = normals[v]; float hu = hs[u], hv = hs[v];
                // Flipping a makes a × vv point along the outward normal, so the corner loop below
                // winds the same way on all six faces. This holds when ex, ey and ez are mutually
                // perpendicular.
                if (Vector3.Dot(Vector3.Cross(a, vv), n) < 0) a = -a;
                // Per-face tone jitter plus +0.04 on the +Y face. tv 0 or rng null → nothing drawn.
                float ftone = tone
                    + (rng != null && tv != 0 ? rng.Uniform(-tv, tv) : 0)
                    + (ax == 1 && sgn == 1 ? .04f : 0);
                int k = 0;
                foreach (var (su, sv) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    Vector3 p = c + n * hs[ax] + a * hu * su + vv * hv * sv;
                    // With faceUv, su -1/1 maps U to 0/1 and V is flipped so the +sv edge sits at
                    // 0. Otherwise UVs are world positions along a and vv, so neighbouring boxes
                    // line up.
                    var uv = faceUv
                        ? new Vector2((su + 1) / 2f, (1 - sv) / 2f)   // unit UV square in plane coords
                        : new Vector2((su * hu + Vector3.Dot(c, a)) * Tex / Tex,
                                      (sv * hv + Vector3.Dot(c, vv)) * Tex / Tex);
                    gi[k++] = s.AddVert(p, n, uv, ftone, mat, wind);
                }
                s.Quad(gi[0], gi[1], gi[2], gi[3]);
            }
        }
    }

    /// <summary>Rectangular-section beam A→B built as a <see cref="Box"/> aligned to the segment.</summary>
    public static void Beam(Surface s, Vector3 a, Vector3 b, float w, float h,
        float tone = .5f, Vector3? up = null, Rng? rng = null, float tv = .04f, float mat = 0)
    {
        // a and b must differ, since len 0 turns f into NaN.
        Vector3 d = b - a; float len = d.Length(); Vector3 f = d / len;
        Vector3 u = up ?? Up;
        // When up lies within about 18° of the segment, X is used instead so side stays well
        // defined.
        Vector3 side = MathF.Abs(Vector3.Dot(Norm(u), f)) < .95f ? Norm(Vector3.Cross(u, f))
                                                                 : Norm(Vector3.Cross(Vector3.UnitX, f));
        Vector3 top = Vector3.Cross(f, side);
        // side, top and f become the box axes with half-extents w/2, h/2 and len/2. The default tv
        // only jitters when an rng is passed.
        Box(s, (a + b) / 2, side, top, f, w / 2, h / 2, len / 2, tone, mat: mat, rng: rng, tv: tv);
    }

    /// <summary>Triangle-fan disc of radius r facing n.</summary>
    public static void Disc(Surface s, Vector3 c, Vector3 n, float r, int sides = 10, float tone = .5f,
        float mat = 0, float uvR = 1)   // uvR scales the UV radius around (0.5, 0.5)
    {
        // t × b equals n, so the fan below winds counter-clockwise seen from the n side.
        n = Norm(n); var (t, b) = Frame(n);
        int ci = s.AddVert(c, n, new(.5f, .5f), tone, mat);
        // The extra ring entry repeats angle 0 to close the fan.
        var ring = new int[sides + 1];
        for (int i = 0; i <= sides; i++)
        {
            float a = 2 * MathF.PI * i / sides;
            // With uvR 1, the UV circle touches the edges of the unit square.
            ring[i] = s.AddVert(c + (MathF.Cos(a) * t + MathF.Sin(a) * b) * r, n,
                new(.5f + .5f * MathF.Cos(a) * uvR, .5f + .5f * MathF.Sin(a) * uvR), tone, mat);
        }
        for (int i = 0; i < sides; i++) s.Tri(ci, ring[i], ring[i + 1]);
    }
}
