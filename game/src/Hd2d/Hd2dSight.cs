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

    /// <summary>Hands the sight texture and its span to a material.</summary>
    public static void Apply(ShaderMaterial m)
    {
        if (_texture != null) m.SetShaderParameter("hd2d_sight", _texture);
        m.SetShaderParameter("hd2d_sight_span", new Vector4(_x0, 1f, _n, Hd2dCurve.Bent && Occluders.Count > 0 ? 1 : 0));
    }

    /// <summary>
    /// The camera moved: the road from <see cref="Reach"/> before to <see cref="Reach"/> past the look
    /// point <paramref name="x"/> (straight world units) is tested again from the eye.
    /// </summary>
    public static void Update(Camera3D camera, Vector2 view, float x)
    {
        if (_geometry == null || _image == null || !Hd2dCurve.Bent || Occluders.Count == 0) return;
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
