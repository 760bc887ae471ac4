using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// The whole world bent onto the course's arc, by the GPU. Better than warping each sprite: a tile can be
/// cut clean at its seams and laid back onto one rigid track, where a warped sprite only ever bends as a
/// whole. Everything that belongs to the step is drawn over this surface, so all of it bends with it.
/// </summary>
public static class Hd2dProjection
{
    /// <summary>Is the world projected: the camera angled, the course bent. The merge runs like it did.</summary>
    public static bool Active;

    // Shared with every bent shader. hd2d_view_proj is the view through the active camera, which is what
    // makes the projection agree with Camera3D on the bends (Hd2dCurve) and on the angle of the world.
    private const string ViewProj = "hd2d_view_proj";
    private const string View = "hd2d_view";

    private static bool _registered;

    /// <summary>
    /// The surface's height, sampled along its length: r is where the ground is (pixels down from the
    /// surface line), one texel every 8px, clamped either side. One texture for every sprite and tile, so
    /// the ground bends by data rather than by including it anywhere.
    /// </summary>
    private static ImageTexture _ground;

    /// <summary>
    /// The fragment's cull: behind the camera, or out of sight round a bend, it is not drawn.
    /// </summary>
    private const string Cull =
        "if (hd2d_behind > 0.0 || hd2d_shown < 0.0) discard;";

    private static Shader _plain;

    // The outputs and the uniforms every shader carries. On the world it reads hd2d_lane, which reads
    // INSTANCE_CUSTOM; on a pooled sprite that reads nothing, so the lane is set in code.
    private static string Code => $$"""
global uniform mat4 {{ViewProj}};
global uniform vec2 {{View}};
uniform float hd2d_lane = 0.0;
uniform bool hd2d_flat = false;
uniform sampler2D hd2d_ground : filter_linear;
uniform vec2 hd2d_span = vec2(0.0, 1.0);
varying float hd2d_behind;
varying float hd2d_shown;
{{Hd2dCurve.ShaderCode}}
{{Hd2dSight.ShaderPart}}
vec2 hd2d_project(vec2 p, out float shown) {
    float lane = hd2d_lane;
    float ground = texture(hd2d_ground, vec2((p.x - hd2d_span.x) / hd2d_span.y, 0.5)).r;
    if (hd2d_flat) lane = (p.y - ground) / {{F(24f)}};
    // The straight world's point (Hd2dStage.World), round the course's bends.
    vec3 s = vec3(p.x * {{F(1f / 24f)}}, -(p.y - lane * {{F(24f)}}) * {{F(1f / 24f)}}, lane * {{F(1f)}});
    vec3 w = hd2d_bend(s);
    // Out of sight round a bend (Hd2dSight), it is not drawn: shown < 0, edging across a triangle.
    shown = hd2d_in_sight(s.x, lane, s.y + ground * {{F(1f / 24f)}});
    vec4 c = {{ViewProj}} * vec4(w, 1.0);
    if (c.w < 0.05) return vec2(-100000.0);
    vec2 n = c.xy / c.w;
    return vec2((n.x * 0.5 + 0.5) * {{View}}.x, (0.5 - n.y * 0.5) * {{View}}.y);
}
""";

    /// <summary>
    /// A world-space length in shader code, written invariant with up to six decimals, so the shader does
    /// not depend on the culture or on a shortened default formatting.
    /// </summary>
    private static string F(float v) => v.ToString("0.0#####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The scene folded into the world. skip_vertex_transform puts the scene's vertex where it would have
    /// gone (MODEL_MATRIX * VERTEX, after NODE_POSITION), which is where the world stays.
    /// </summary>
    public static Shader Projected(string code)
    {
        Register();
        int head = code.IndexOf("shader_type canvas_item;", System.StringComparison.Ordinal)
            + "shader_type canvas_item;".Length;
        // The injected uniforms and functions go right after the shader_type line, since Godot
        // requires that line first and render_mode must precede the body. If the line is absent,
        // head is just its length past -1, so the prefix is a few leading characters of the code.
        code = code[..head] + "\nrender_mode skip_vertex_transform;\n" + Code + code[head..];
        int vert = code.IndexOf("void vertex()", System.StringComparison.Ordinal);
        if (vert < 0)
            code += "\nvoid vertex() { " + Call("VERTEX") + " }\n";
        else
        {
            // b is the scene's own opening brace; Close counts braces from here so nested blocks
            // inside vertex() do not end the search early.
            int b = code.IndexOf('{', vert);
            // In place, at the end of the scene's own vertex(), so the world's bending applies to
            // whatever the scene moved onto (an attack's tilt, a spin, a slide) rather than replacing it.
            int close = Close(code, b);
            // The call is inserted before the hd2d_src capture below so that b, which lies before
            // close, still points at the same brace when the capture is spliced in.
            code = code[..close] + "\n\t" + Call("hd2d_src") + "\n" + code[close..];
            // The scene keeps writing VERTEX in world-space, exactly as it did before the projection,
            // so each shot is bent from the scene's own point rather than recovered afterwards.
            code = code[..(b + 1)] + "\n\tvec2 hd2d_src = VERTEX;\n" + code[(b + 1)..];
        }
        int frag = code.IndexOf("void fragment()", System.StringComparison.Ordinal);
        if (frag < 0)
            code += "\nvoid fragment() { if (hd2d_behind > 0.0 || hd2d_shown < 0.0) discard; }\n";
        else
        {
            int b = code.IndexOf('{', frag);
            // The cull goes first in the scene's fragment(), so a discarded fragment never runs
            // the scene's own colouring.
            code = code[..(b + 1)] + "\n\tif (hd2d_behind > 0.0 || hd2d_shown < 0.0) discard;\n" + code[(b + 1)..];
        }
        return new Shader { Code = code };
    }

    // VERTEX = bent point. -100000.0 is what hd2d_project returns behind the camera (Cull above reads the
    // same flag), which is how a vertex behind the camera gets taken out of the draw.
    private static string Call(string from) =>
        "float hd2d_s; VERTEX = hd2d_project(" + from + ", hd2d_s); "
        + "hd2d_shown = hd2d_s; hd2d_behind = VERTEX.x < -99999.0 ? 1.0 : 0.0;";

    /// <summary>
    /// Returns the index of the brace matching the one at open. Braces inside comments or strings
    /// are counted too. With no match it returns the code's length, so the call is appended at the
    /// end.
    /// </summary>
    private static int Close(string code, int open)
    {
        int depth = 0;
        for (int i = open; i < code.Length; i++)
        {
            if (code[i] == '{') depth++;
            else if (code[i] == '}' && --depth == 0) return i;
        }
        return code.Length;
    }

    /// <summary>
    /// The material for a sprite bent. flat rides the surface's height per x and ignores lane; lane stacks
    /// it in world steps above that surface (a marker, a trainer riding a hill). With neither, the layout's
    /// own projection runs as it always has: every place through the point under the camera.
    /// </summary>
    public static ShaderMaterial Material(Shader shader, bool flat = false, float lane = 0f)
    {
        // Off, the scene's shader is used unchanged and none of the hd2d parameters exist to be
        // set.
        if (!Active)
            return new ShaderMaterial { Shader = shader ?? (_plain ??= new Shader { Code = "shader_type canvas_item;\n" }) };
        shader ??= _plain ??= new Shader { Code = "shader_type canvas_item;\n" };
        // Each source shader is projected once and reused; keys compare by Shader reference, so
        // two shaders with identical code are projected separately and the cache is never cleared.
        if (!Cache.TryGetValue(shader, out Shader projected))
            Cache[shader] = projected = Projected(shader.Code);
        ShaderMaterial m = new() { Shader = projected };
        m.SetShaderParameter("hd2d_lane", lane);
        m.SetShaderParameter("hd2d_flat", flat);
        // Before SetGround the shader's own defaults stand: an unset sampler and a span of (0, 1).
        if (_ground != null)
        {
            m.SetShaderParameter("hd2d_ground", _ground);
            m.SetShaderParameter("hd2d_span", _span);
        }
        Hd2dCurve.Apply(m);
        Hd2dSight.Apply(m);
        return m;
    }

    private static Vector2 _span = new(0f, 1f);

    /// <summary>
    /// For a node that is still drawn on the flat plane, whose children are actors bent around it (ball,
    /// trail, aim): their shader places each child at the same (MODEL_MATRIX * VERTEX) the parent's own
    /// vertex got, and then bends it, so a node left on the plane pulls them right back.
    /// </summary>
    public static ShaderMaterial Following(float lane)
    {
        // Returns null when nothing is bent, so the caller keeps its ordinary material.
        if (!Active || !Hd2dCurve.Bent) return null;
        Register();
        _following ??= new Shader
        {
            Code =
                "shader_type canvas_item;\nrender_mode skip_vertex_transform;\n" + Code +
                "void vertex() {\n" +
                "    vec2 placed = (MODEL_MATRIX * vec4(VERTEX, 0.0, 1.0)).xy;\n" +
                "    vec2 at = vec2(VERTEX.x, texture(hd2d_ground, vec2((VERTEX.x - hd2d_span.x) / hd2d_span.y, 0.5)).r + hd2d_lane * " + F(24f) + ");\n" +
                "    float shown;\n" +
                "    vec2 bent = hd2d_project(at, shown);\n" +
                "    hd2d_shown = shown;\n" +
                "    hd2d_behind = 0.0;\n" +
                "    VERTEX = bent.x < -99999.0 ? placed : placed + bent - (MODEL_MATRIX * vec4(at, 0.0, 1.0)).xy;\n" +
                "}\nvoid fragment() { if (hd2d_shown < 0.0) discard; }",
        };
        // The shared shader is built once with the globals already registered; only the lane and
        // the textures differ per material.
        ShaderMaterial m = new() { Shader = _following };
        m.SetShaderParameter("hd2d_lane", lane);
        if (_ground != null)
        {
            m.SetShaderParameter("hd2d_ground", _ground);
            m.SetShaderParameter("hd2d_span", _span);
        }
        Hd2dCurve.Apply(m);
        Hd2dSight.Apply(m);
        return m;
    }
    private static Shader _following;

    /// <summary>One texel every 8px: the ground, turned into a picture every projected shader can sample.</summary>
    public static void SetGround(TrackGeometry g)
    {
        // The texture reaches 2000px either side of the course, so a point just off either end
        // still samples clamped ground rather than the texture's edge. For TotalX 1000, n = (1000
        // + 4000) / 8 + 1 = 626 texels.
        float x0 = -2000f;
        int n = (int)((g.TotalX + 2000f - x0) / 8f) + 1;
        // Rf keeps the height as a full float in r, so pixel values outside 0..1 survive
        // unclamped.
        Image im = Image.CreateEmpty(n, 1, false, Image.Format.Rf);
        for (int i = 0; i < n; i++)
            im.SetPixel(i, 0, new Color(g.SurfaceY(Mathf.Clamp(x0 + i * 8f, 0f, g.TotalX), true), 0f, 0f, 1f));
        _ground = ImageTexture.CreateFromImage(im);
        // The span starts half a texel early (4px) so a texel's centre lines up with its sample x:
        // x = -2000 maps to (4 / 5008), the middle of texel 0 when n = 626.
        _span = new Vector2(x0 - 4f, n * 8f);
    }

    private static readonly System.Collections.Generic.Dictionary<Shader, Shader> Cache = new();

    /// <summary>The camera's transform and view, set every frame so the shaders track it.</summary>
    public static void SetCamera(Camera3D camera, Vector2 view)
    {
        // Registering here too means the globals exist even if the camera is set before any shader
        // is built.
        Register();
        // The projection the camera renders through: its projection matrix times the inverse of its transform.
        Projection rendered = camera.GetCameraProjection()
            * new Projection(camera.GetCameraTransform().AffineInverse());
        RenderingServer.GlobalShaderParameterSet(ViewProj, rendered);
        RenderingServer.GlobalShaderParameterSet(View, view);
    }

    // Global shader uniforms are registered with the rendering server before any shader that declares one
    // is compiled (and never removed), so the projected shaders can be built the first time one is asked
    // for, rather than needing an autoload to register up front.
    private static void Register()
    {
        // Registration happens at most once per run; the rendering server would reject a second
        // add of the same name.
        if (_registered) return;
        _registered = true;
        RenderingServer.GlobalShaderParameterAdd(ViewProj,
            RenderingServer.GlobalShaderParameterType.Mat4, Projection.Identity);
        // 1280×720 is only the starting value; SetCamera overwrites it each frame.
        RenderingServer.GlobalShaderParameterAdd(View,
            RenderingServer.GlobalShaderParameterType.Vec2, new Vector2(1280, 720));
    }
}
