using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// What the camera can see of the road round a bend. The terrain hands in its bent triangles as it is
/// built; each time the camera moves on the road, the road's centre line near it is tested against them
/// from the camera's eye, and the result is written, one texel per world unit of the straight course,
/// into a texture every projected shader reads through <see cref="ShaderPart"/>: shown below 0 means
/// hidden behind the hill, so the racers and marks drawn there are not drawn over it.
/// </summary>
public static class Hd2dSight
{
    /// <summary>The occluders are bucketed by this many world units of straight x.</summary>
    private const float Bucket = 4f;

    /// <summary>How far either side of the look point the road is tested.</summary>
    private const float Reach = 48f;

    /// <summary>How high over the road surface the tested point stands: a racer's middle.</summary>
    private const float Stand = 0.6f;

    /// <summary>The camera must move this far before the road is tested again.</summary>
    private const float Moved = 0.25f;

    /// <summary>
    /// The baked sight grid kept with a course's postcard: its origin and size in blocks, the kept window
    /// and the heights. It rides along with the baked scenery.
    /// </summary>
    public sealed record Grid(float X0, float Z0, int Bw, int Bh, int KeptX, int KeptZ, int KeptW, int KeptH,
        float[] Top, float[] BlockTop);

    private readonly record struct Occluder(Vector3 A, Vector3 B, Vector3 C, float Pad);

    /// <summary>One bucket's triangles and the highest point among them, so a line passing over the
    /// whole bucket skips it.</summary>
    private sealed class Pile
    {
        public readonly List<Occluder> Triangles = new();
        public float Top = float.MinValue;
    }

    private static readonly Dictionary<int, Pile> Occluders = new();
    private static TrackGeometry _geometry;
    private static Image _image;
    private static ImageTexture _texture;
    private static float _x0;
    private static int _n;
    private static Vector3 _eye = new(float.NaN, 0, 0);
    /// <summary>The occluders a postcard brought, which this build never handed in as triangles.</summary>
    private static Grid _grid;

    /// <summary>The uniforms and the test every projected shader carries.</summary>
    public const string ShaderPart = """
uniform sampler2D hd2d_sight : filter_linear;
uniform vec4 hd2d_sight_span = vec4(0.0, 1.0, 1.0, 0.0);
float hd2d_in_sight(float x, float lane, float y) {
    if (hd2d_sight_span.w < 0.5) return 1.0;
    float u = (x - hd2d_sight_span.x) / (hd2d_sight_span.y * hd2d_sight_span.z);
    if (u < 0.0 || u > 1.0) return 1.0;
    return texture(hd2d_sight, vec2(u, 0.5)).r;
}
""";

    /// <summary>A new course: the occluders are dropped and everything starts in sight.</summary>
    public static void Prepare(TrackGeometry g)
    {
        _geometry = g;
        Occluders.Clear();
        _grid = null;
        _eye = new Vector3(float.NaN, 0, 0);
        _x0 = -Reach;
        _n = Math.Clamp(Mathf.CeilToInt(g.TotalX / 24f + 2 * Reach), 1, 16384);
        _image = Image.CreateEmpty(_n, 1, false, Image.Format.Rf);
        _image.Fill(Colors.White);
        if (_texture == null) _texture = ImageTexture.CreateFromImage(_image);
        else _texture.SetImage(_image);
    }

    /// <summary>
    /// One bent triangle that may hide the road. A hit closer than <paramref name="pad"/> to the road
    /// point under test does not count, so the ground a racer stands on never hides it.
    /// </summary>
    public static void AddTriangle(Vector3 a, Vector3 b, Vector3 c, float pad)
    {
        float x = Hd2dCurve.Unwarp((a + b + c) / 3f).X;
        int key = Mathf.FloorToInt(x / Bucket);
        if (!Occluders.TryGetValue(key, out var bucket)) Occluders[key] = bucket = new Pile();
        bucket.Triangles.Add(new Occluder(a, b, c, pad));
        bucket.Top = Mathf.Max(bucket.Top, Mathf.Max(a.Y, Mathf.Max(b.Y, c.Y)));
    }

    /// <summary>
    /// The occluders behind the road (those handed in with no pad) as a postcard keeps them: the
    /// highest of them over each cell of one world unit, x and z, and over each block of
    /// <see cref="Bucket"/> cells; the kept window is the cells they cover. Null with none.
    /// </summary>
    public static Grid Saved()
    {
        var kept = new List<Occluder>();
        foreach (var pile in Occluders.Values) kept.AddRange(pile.Triangles.FindAll(o => o.Pad == 0f));
        if (kept.Count == 0) return null;
        float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue;
        foreach (var o in kept)
            foreach (var p in new[] { o.A, o.B, o.C })
            {
                x0 = Mathf.Min(x0, p.X); z0 = Mathf.Min(z0, p.Z); x1 = Mathf.Max(x1, p.X); z1 = Mathf.Max(z1, p.Z);
            }
        x0 = Mathf.Floor(x0); z0 = Mathf.Floor(z0);
        int w = (int)(x1 - x0) + 1, h = (int)(z1 - z0) + 1, bw = (w + (int)Bucket - 1) / (int)Bucket, bh = (h + (int)Bucket - 1) / (int)Bucket;
        var top = new float[w * h];
        var blockTop = new float[bw * bh];
        Array.Fill(top, float.MinValue);
        Array.Fill(blockTop, float.MinValue);
        void Raise(int cx, int cz, float y)
        {
            if (cx < 0 || cz < 0 || cx >= w || cz >= h) return;
            top[cz * w + cx] = Mathf.Max(top[cz * w + cx], y);
            int b = cz / (int)Bucket * bw + cx / (int)Bucket;
            blockTop[b] = Mathf.Max(blockTop[b], y);
        }
        foreach (var o in kept)
        {
            // Each corner stands in its own cell, and every cell whose middle the triangle covers
            // (seen from above) takes the triangle's height there.
            foreach (var p in new[] { o.A, o.B, o.C }) Raise((int)(p.X - x0), (int)(p.Z - z0), p.Y);
            float d = (o.B.Z - o.C.Z) * (o.A.X - o.C.X) + (o.C.X - o.B.X) * (o.A.Z - o.C.Z);
            if (Mathf.Abs(d) < 1e-7f) continue;
            for (int cz = (int)(Mathf.Min(o.A.Z, Mathf.Min(o.B.Z, o.C.Z)) - z0); cz <= (int)(Mathf.Max(o.A.Z, Mathf.Max(o.B.Z, o.C.Z)) - z0); cz++)
                for (int cx = (int)(Mathf.Min(o.A.X, Mathf.Min(o.B.X, o.C.X)) - x0); cx <= (int)(Mathf.Max(o.A.X, Mathf.Max(o.B.X, o.C.X)) - x0); cx++)
                {
                    float px = x0 + cx + 0.5f, pz = z0 + cz + 0.5f;
                    float a = ((o.B.Z - o.C.Z) * (px - o.C.X) + (o.C.X - o.B.X) * (pz - o.C.Z)) / d;
                    float b = ((o.C.Z - o.A.Z) * (px - o.C.X) + (o.A.X - o.C.X) * (pz - o.C.Z)) / d;
                    if (a >= 0f && b >= 0f && a + b <= 1f) Raise(cx, cz, a * o.A.Y + b * o.B.Y + (1f - a - b) * o.C.Y);
                }
        }
        return new Grid(x0, z0, bw, bh, 0, 0, w, h, top, blockTop);
    }

    /// <summary>A postcard's occluders, tested beside the triangles this build hands in.</summary>
    public static void Take(Grid grid) => _grid = grid;

    /// <summary>Whether the line from the eye to the road point passes under the postcard's grid, read
    /// every half unit and the last half unit left out, as the triangles leave it.</summary>
    private static bool UnderGrid(Vector3 eye, Vector3 dir, float length)
    {
        var g = _grid;
        if (g == null) return false;
        for (float t = 0f; t < length - 0.5f; t += 0.5f)
        {
            var p = eye + dir * t;
            int cx = Mathf.FloorToInt(p.X - g.X0), cz = Mathf.FloorToInt(p.Z - g.Z0);
            if (cx < 0 || cz < 0 || cx >= g.Bw * (int)Bucket || cz >= g.Bh * (int)Bucket
                || p.Y > g.BlockTop[cz / (int)Bucket * g.Bw + cx / (int)Bucket]) continue;
            int kx = cx - g.KeptX, kz = cz - g.KeptZ;
            if (kx >= 0 && kz >= 0 && kx < g.KeptW && kz < g.KeptH && p.Y < g.Top[kz * g.KeptW + kx]) return true;
        }
        return false;
    }

    /// <summary>Hands the sight texture and its span to a material.</summary>
    public static void Apply(ShaderMaterial m)
    {
        if (_texture != null) m.SetShaderParameter("hd2d_sight", _texture);
        m.SetShaderParameter("hd2d_sight_span", new Vector4(_x0, 1f, _n, Hd2dCurve.Bent && (Occluders.Count > 0 || _grid != null) ? 1 : 0));
    }

    /// <summary>
    /// The camera moved: the road from <see cref="Reach"/> before to <see cref="Reach"/> past the look
    /// point <paramref name="x"/> (straight world units) is tested again from the eye.
    /// </summary>
    public static void Update(Camera3D camera, Vector2 view, float x)
    {
        if (_geometry == null || _image == null || !Hd2dCurve.Bent || Occluders.Count == 0 && _grid == null) return;
        var eye = camera.GlobalPosition;
        if (eye.DistanceTo(_eye) < Moved) return;
        _eye = eye;
        int from = Math.Max(0, Mathf.FloorToInt(x - Reach - _x0)), to = Math.Min(_n - 1, Mathf.CeilToInt(x + Reach - _x0));
        for (int i = from; i <= to; i++)
        {
            float sx = _x0 + i;
            float ground = -_geometry.MainY(Mathf.Clamp(sx * 24f, 0f, _geometry.TotalX)) / 24f;
            var target = Hd2dCurve.Warp(new Vector3(sx, ground + Stand, 0f));
            _image.SetPixel(i, 0, new Color(Hidden(eye, target, sx) ? -1f : 1f, 0, 0));
        }
        _texture.Update(_image);
    }

    /// <summary>Whether a triangle lies across the line from the eye to the road point.</summary>
    private static bool Hidden(Vector3 eye, Vector3 target, float sx)
    {
        float ex = Hd2dCurve.Unwarp(eye).X;
        int lo = Mathf.FloorToInt(Mathf.Min(ex, sx) / Bucket) - 1, hi = Mathf.FloorToInt(Mathf.Max(ex, sx) / Bucket) + 1;
        var way = target - eye;
        float length = way.Length();
        if (length < 1e-4f) return false;
        var dir = way / length;
        if (UnderGrid(eye, dir, length)) return true;
        for (int k = lo; k <= hi; k++)
        {
            if (!Occluders.TryGetValue(k, out var bucket)) continue;
            // The line's lowest point over this bucket, read along the straight course.
            float from = Mathf.Clamp((k * Bucket - ex) / (sx - ex + 1e-4f), 0f, 1f), to = Mathf.Clamp(((k + 1) * Bucket - ex) / (sx - ex + 1e-4f), 0f, 1f);
            if (Mathf.Min(Mathf.Lerp(eye.Y, target.Y, from), Mathf.Lerp(eye.Y, target.Y, to)) > bucket.Top) continue;
            foreach (var o in bucket.Triangles)
                if (Crosses(eye, dir, o) is float hit && hit < length - Mathf.Max(o.Pad, 0.5f)) return true;
        }
        return false;
    }

    /// <summary>How far along the ray the triangle is met (Moller-Trumbore), or null when it is missed.</summary>
    private static float? Crosses(Vector3 from, Vector3 dir, Occluder o)
    {
        Vector3 e1 = o.B - o.A, e2 = o.C - o.A, p = dir.Cross(e2);
        float det = e1.Dot(p);
        if (Mathf.Abs(det) < 1e-7f) return null;
        float inv = 1f / det;
        Vector3 s = from - o.A;
        float u = s.Dot(p) * inv;
        if (u < 0f || u > 1f) return null;
        Vector3 q = s.Cross(e1);
        float v = dir.Dot(q) * inv;
        if (v < 0f || u + v > 1f) return null;
        float t = e2.Dot(q) * inv;
        return t > 0f ? t : null;
    }
}
