using System.Collections.Generic;
using Godot;
using TorsaTec.Art.Dressing;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Imaging;
using TorsaTec.Art.Materials;
using TorsaTec.Game.Hd2d;

namespace TorsaTec.Game.Art;

/// <summary>
/// One material per surface of the kit, owned once and shared by every mesh or sprite
/// that wears it. The kit drives them all through the global light and camera matrix
/// published by <see cref="ArtLight"/>.
/// </summary>
public static class ArtMaterials {
    /// <summary>
    /// Shaders and textures are cached by key for the whole run and never released.
    /// </summary>
    private static readonly Dictionary<string, Shader> Shaders = [];
    private static readonly Dictionary<string, ImageTexture> Textures = [];
    private static readonly Dictionary<string, ShaderMaterial> Kit = [];
    /// <summary>Every palette-shaded material this run has minted, handed to the kit's
    /// one lamp table.</summary>
    public static List<ShaderMaterial> Palette { get; } = [];
    public static IReadOnlyDictionary<string, ShaderMaterial> Made => Kit;
    private static bool _globals;

    /// <summary>The kit's material for a surface, from its model — one per run.</summary>
    public static ShaderMaterial? For(string surface) {
        if (Kit.TryGetValue(surface, out var m)) return m;
        // An unknown surface returns null and is not cached, so each later lookup checks the spec
        // table again.
        return !KitMaterials.All.TryGetValue(surface, out var matSpec) ? null : Kit[surface] = Make(matSpec);
    }

    /// <summary>A model's material, wired to the kit's shaders and its one light — every
    /// tint, tone, power and texture arriving as a shader uniform so one colour across
    /// the starter, the dawn and the interior dock are one colour everywhere.</summary>
    public static ShaderMaterial Make(ArtMaterial m) {
        // Loading the shader declares the global uniforms first, so the shader compiles against
        // declared globals.
        var sm = new ShaderMaterial { Shader = ShaderFor(m.Shader) };
        sm.SetShaderParameter("ramp0", Ramp(m.Ramp));
        sm.SetShaderParameter("steps0", m.Ramp.Length);
        if (m.Ramp1 is { } r1) { sm.SetShaderParameter("ramp1", Ramp(r1)); sm.SetShaderParameter("steps1", r1.Length); }
        // Water requires a texture; a null Tex fails here.
        if (m.Shader == "water") {
            // Water materials are recorded so the curve code can tilt them with the dock.
            Hd2dCurve.Level.Add(sm); // tilted with the dock, so the ground reads level
            sm.SetShaderParameter("ripple_tex", Texture(m.Tex!, false));
            if (m.Foam is { } f) { var fc = new Color("#" + f); sm.SetShaderParameter("foam_color", new Vector3(fc.R, fc.G, fc.B)); }
            sm.SetShaderParameter("step_dither", m.Dither);
        } else if (m.Shader == "shaft") {
            sm.SetShaderParameter("step_dither", m.Dither);
        } else if (m.Shader == "swirl") {
            sm.SetShaderParameter("step_dither", m.Dither);
        } else if (m.Shader == "fall") {
            if (m.Tex is { } tt) {
                sm.SetShaderParameter("tone_tex", Texture(tt, false));
                sm.SetShaderParameter("use_tone_tex", true);
            }
            sm.SetShaderParameter("alpha_cut", m.AlphaCut);
            sm.SetShaderParameter("speed", m.Fall);
            sm.SetShaderParameter("height", m.FallHeight);
            sm.SetShaderParameter("sway", m.Sway);
            sm.SetShaderParameter("spin", m.Spin);
            sm.SetShaderParameter("glow", m.Unlit);
            sm.SetShaderParameter("drift", m.Drift);
            sm.SetShaderParameter("drift_span", m.DriftSpan);
            sm.SetShaderParameter("weather", m.Weather);
            sm.SetShaderParameter("opacity", m.Opacity);
            sm.SetShaderParameter("step_dither", m.Dither);
        } else if (m.Shader == "palette") {
            sm.SetShaderParameter("step_dither", m.Dither);
            sm.SetShaderParameter("pools", m.Pools);
            if (m.Tex is { } tone) {
                sm.SetShaderParameter("tone_tex", Texture(tone, m.Mips));
                sm.SetShaderParameter("use_tone_tex", true);
            }
            if (m.Tex1 is { } tone1) {
                sm.SetShaderParameter("tone_tex1", Texture(tone1, m.Mips));
                sm.SetShaderParameter("use_tone_tex1", true);
            }
            sm.SetShaderParameter("tex_tone", m.TexTone);
            sm.SetShaderParameter("alpha_cut", m.AlphaCut);
            sm.SetShaderParameter("band_gain", m.BandGain);
            sm.SetShaderParameter("shade_floor", m.ShadeFloor);
            sm.SetShaderParameter("wind", m.Wind);
            sm.SetShaderParameter("rim", m.Rim);
            sm.SetShaderParameter("light_ref", m.LightRef);
            sm.SetShaderParameter("mat_noise", m.MatNoise);
            sm.SetShaderParameter("tex1_scale", m.Tex1Scale);
            sm.SetShaderParameter("lamp_gain", m.LampGain);
            sm.SetShaderParameter("foliage", m.Foliage);
            sm.SetShaderParameter("billboard", m.Billboard);
            sm.SetShaderParameter("steady_cards", m.SteadyCards);
            // Only palette materials are added to the lamp pool, and that happens once for each
            // Make call, even when the same spec is made twice.
            Palette.Add(sm);
        } else {
            // Other shaders take the dither under the name "dither" instead of "step_dither".
            sm.SetShaderParameter("dither", m.Dither);
        }
        return sm;
    }

    private static Shader ShaderFor(string kind) {
        if (!Shaders.TryGetValue(kind, out var s)) {
            Globals();
            Shaders[kind] = s = GD.Load<Shader>($"res://shaders/art_{kind}.gdshader");
        }
        return s;
    }

    /// <summary>The kit's light lives in three global uniforms, declared once and
    /// updated by <see cref="ArtLight"/> — cheaper than sixty materials each pulling
    /// the sun and reasoning about it separately. Declared on first use, not at
    /// startup.</summary>
    private static void Globals() {
        // The flag prevents a second declaration, which the rendering server would reject as a
        // duplicate; every entry point calls this first.
        if (_globals) return;
        _globals = true;
        RenderingServer.GlobalShaderParameterAdd("art_sun", RenderingServer.GlobalShaderParameterType.Vec3, ArtLight.SunDay);
        RenderingServer.GlobalShaderParameterAdd("art_air", RenderingServer.GlobalShaderParameterType.Vec3, ArtLight.AirDay);
        RenderingServer.GlobalShaderParameterAdd("art_sky", RenderingServer.GlobalShaderParameterType.Vec3, ArtLight.SkyDay);
        // Until the driver brings the sheet in, one empty texel reads as no fade.
        var empty = Image.CreateEmpty(1, 1, false, Image.Format.R8);
        // An R8 texel is created zeroed, so the fade sheet reads black until Fades supplies a real
        // one.
        RenderingServer.GlobalShaderParameterAdd("art_fades", RenderingServer.GlobalShaderParameterType.Sampler2D, ImageTexture.CreateFromImage(empty));
        // The view vectors start at zero and are filled once a camera is seen.
        RenderingServer.GlobalShaderParameterAdd("art_view_right", RenderingServer.GlobalShaderParameterType.Vec3, Vector3.Zero);
        RenderingServer.GlobalShaderParameterAdd("art_view_up", RenderingServer.GlobalShaderParameterType.Vec3, Vector3.Zero);
    }

    /// <summary>The live camera's basis — both the watercolour fade's per-pixel view
    /// vector and the foliage's billboard, which must use the camera matrix and must
    /// never be cancelled by node transforms: published each frame by ArtLight.</summary>
    public static void View(Camera3D cam) {
        Globals();
        var b = cam.GlobalTransform.Basis;
        // The basis is normalised because a scaled camera transform would otherwise stretch the
        // billboards and the fade.
        RenderingServer.GlobalShaderParameterSet("art_view_right", b.X.Normalized());
        RenderingServer.GlobalShaderParameterSet("art_view_up", b.Y.Normalized());
    }

    /// <summary>The shade-fade ramp sheet, handed in by the driver.</summary>
    public static void Fades(Texture2D fades) {
        Globals();
        RenderingServer.GlobalShaderParameterSet("art_fades", fades);
    }

    /// <summary>The hex bands as a one-row texture, darkest index 0 to lightest last —
    /// how the shader samples the ramp instead of carrying seven colours as uniforms.</summary>
    public static ImageTexture Ramp(string[] hexes) {
        // The texture is one texel wide for each band; five hexes give a 5×1 texture. An empty
        // array makes a zero-width image.
        var img = Image.CreateEmpty(hexes.Length, 1, false, Image.Format.Rgba8);
        for (int i = 0; i < hexes.Length; i++) img.SetPixel(i, 0, new Color("#" + hexes[i]));
        return ImageTexture.CreateFromImage(img);
    }

    /// Godot-free — pixels are bytes; the conversion is this one line at the seam.
    public static Image ImageOf(Pixmap p) => Image.CreateFromData(p.Width, p.Height, false, Image.Format.Rgba8, p.Bytes!);
    private static ImageTexture Texture(string key, bool mips) {
        // The same texture with and without mipmaps is cached as two separate entries.
        string mipKey = mips ? key + "+mips" : key;
        if (Textures.TryGetValue(mipKey, out var t)) return t;
        var img = ImageOf(KitTextures.Get(key));
        if (mips) img.GenerateMipmaps();
        return Textures[mipKey] = ImageTexture.CreateFromImage(img);
    }
}
