/*
 * Builds the film overlay's stacked nodes once, then restyles them every frame from one shot, the
 * shot before it, the time into the shot and the time left. Show drives everything: ShowComp
 * frames the comp pictures from the cached Picture loads, a second sprite carries the outgoing
 * comp during slides, and fade, flash, whip, tear, haze, streak and label values are all
 * recomputed from scratch each call, so nothing carries over between frames. _Ready must run
 * before Show, and the order in which it adds children sets which layers cover or distort which.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace TorsaTec.Game.Film;

/// <summary>Overlay for film shots: comp sprites, the title card, flashes, fades,
/// wipes and the drawn figure, all driven by the time into the shot.</summary>
public sealed partial class FilmOverlay : CanvasLayer
{
    /// <summary>Root of the comp pictures, one png per comp named by its id. Null or
    /// missing leaves a shot without a picture.</summary>
    public string? CompsDir;

    /// <summary>Draw each shot's id and beat in the corner (dev only).</summary>
    public bool Labels;

    /// <summary>What has been drawn so far; the rest stays hidden so the draw reads.</summary>
    public FilmDrawn.Part Draws;

    /// <summary>A dissolving shot that is this one does not fade to black.</summary>
    public FilmShot? Holds;

    // Two comp sprites so a slide carries the outgoing comp under the incoming one.
    private Sprite2D _comp = null!, _under = null!;
    private Control _card = null!;
    private Polygon2D _cardBar = null!, _cardLine = null!;
    private Label _cardText = null!;
    private Label _label = null!;
    private ColorRect _white = null!, _black = null!;
    private ColorRect _smear = null!, _haze = null!;
    private ShaderMaterial _smearMat = null!, _hazeMat = null!;
    private Polygon2D _tear = null!;
    private Lines _lines = null!;
    private FilmDrawn _drawn = null!;
    /// <summary>
    /// Keyed by comp id; a null value remembers that a picture could not be loaded so the disk is
    /// not tried again.
    /// </summary>
    private readonly Dictionary<string, Texture2D?> _pictures = new();

    /// <summary>
    /// Averages 25 screen samples spread horizontally by amount * 0.006 of the screen width per
    /// step, so at amount 1 the blur spans from -0.072 to +0.072 of the width; output alpha is 1,
    /// so it replaces what lies beneath.
    /// </summary>
    const string SmearShader = """
        shader_type canvas_item;
        uniform sampler2D screen : hint_screen_texture, filter_linear;
        uniform float amount = 0.0;
        void fragment() {
            vec3 sum = vec3(0.0);
            for (int i = -12; i <= 12; i++) sum += texture(screen, SCREEN_UV + vec2(float(i) * amount * 0.006, 0.0)).rgb;
            COLOR = vec4(sum / 25.0, 1.0);
        }
        """;

    /// <summary>The stepped heat haze, strongest near the bottom of the screen.</summary>
    const string HazeShader = """
        shader_type canvas_item;
        uniform sampler2D screen : hint_screen_texture, filter_nearest;
        uniform float amount = 0.0;
        uniform float t = 0.0;
        void fragment() {
            vec2 px = SCREEN_PIXEL_SIZE;
            float row = floor(SCREEN_UV.y / (px.y * 3.0));
            float low = smoothstep(0.3, 0.95, SCREEN_UV.y);
            float w = sin(row * 0.9 + t * 7.0) + 0.6 * sin(row * 0.37 - t * 4.3);
            float off = floor(w * amount * low * 2.6 + 0.5) * px.x;
            COLOR = vec4(texture(screen, SCREEN_UV + vec2(off, 0.0)).rgb, 1.0);
        }
        """;

    /// <summary>
    /// Length of the slide-in and of each half of the tear wipe, in the same units as dt and left.
    /// </summary>
    const double Slide = 0.22;

    /// <summary>
    /// Children draw in the order added, so the screen-reading shaders only see what was added
    /// before them: haze distorts just the comps, while smear blurs the comps, streaks, figure and
    /// card; white, black and the label come last.
    /// </summary>
    public override void _Ready()
    {
        // Above the track and under the UI.
        Layer = 5;

        _under = new Sprite2D { Centered = true, Visible = false,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        AddChild(_under);
        _comp = new Sprite2D { Centered = true, Visible = false,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        AddChild(_comp);
        _hazeMat = new ShaderMaterial { Shader = new Shader { Code = HazeShader } };
        _haze = new ColorRect { Material = _hazeMat, Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        _haze.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_haze);

        // Speed streaks, over the comp
        _lines = new Lines { Visible = false };
        _lines.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_lines);

        // Draws is read only here, so assigning a new value after the node is ready does not reach
        // the figure.
        _drawn = new FilmDrawn { Draws = Draws };
        AddChild(_drawn);

        // Comp title card: a red bar with a thin yellow rule under it, racing in
        // from the left with the comp's word in yellow.
        _card = new Control { Visible = false };
        AddChild(_card);
        _cardBar = new Polygon2D { Color = new Color("#c81d27") };
        _card.AddChild(_cardBar);
        _cardLine = new Polygon2D { Color = new Color("#ffd640") };
        _card.AddChild(_cardLine);
        // This position is overwritten by Show whenever the card is visible.
        _cardText = new Label { Position = new Vector2(70, 0) };
        _cardText.AddThemeFontOverride("font", GD.Load<Font>("res://content/fonts/Kanit-BlackItalic.ttf"));
        _cardText.AddThemeFontSizeOverride("font_size", 64);
        _cardText.AddThemeColorOverride("font_color", new Color("#ffd640"));
        _cardText.AddThemeColorOverride("font_shadow_color", new Color(0.3f, 0.02f, 0.05f, 1));
        _cardText.AddThemeConstantOverride("shadow_offset_x", 4);
        _cardText.AddThemeConstantOverride("shadow_offset_y", 4);
        _card.AddChild(_cardText);

        _smearMat = new ShaderMaterial { Shader = new Shader { Code = SmearShader } };
        _smear = new ColorRect { Material = _smearMat, Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        _smear.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_smear);
        _tear = new Polygon2D { Color = Colors.White, Visible = false };
        AddChild(_tear);
        // Both fades start fully transparent; Show sets their alpha on every call.
        _white = new ColorRect { Color = new Color(1, 1, 1, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _white.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_white);
        _black = new ColorRect { Color = new Color(0, 0, 0, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _black.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_black);

        _label = new Label { Position = new Vector2(16, 0), Visible = false };
        _label.AddThemeFontOverride("font", GD.Load<Font>("res://content/fonts/BarlowCondensed-Bold.ttf"));
        _label.AddThemeFontSizeOverride("font_size", 26);
        _label.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.8f));
        _label.AddThemeConstantOverride("shadow_offset_x", 2);
        _label.AddThemeConstantOverride("shadow_offset_y", 2);
        AddChild(_label);
    }

    /// <summary>
    /// Loads a comp on the first request for its id; a null CompsDir or an empty or failed image
    /// caches null.
    /// </summary>
    Texture2D? Picture(string id)
    {
        if (_pictures.TryGetValue(id, out var t)) return t;
        t = null;
        if (CompsDir != null)
        {
            var img = Image.LoadFromFile($"{CompsDir}/{id}.png");
            if (img != null && !img.IsEmpty()) t = ImageTexture.CreateFromImage(img);
        }
        return _pictures[id] = t;   // a missing comp is cached too
    }

    /// <summary>
    /// dt is the time into s and left the time remaining; project is passed through untouched to
    /// the drawn figure.
    /// </summary>
    public void Show(FilmShot s, FilmShot? prev, double dt, double left,
        Vector2 view, string beat, Func<float, float, float, Vector2?>? project = null)
    {
        // Progress through the shot, 0 to 1; the 1e-6 floor keeps a zero Duration from dividing by
        // zero and clamps it straight to 1. Example: dt 1.5 with Duration 3 gives 0.5.
        float u = (float)Math.Clamp(dt / Math.Max(1e-6, s.Duration), 0, 1);

        ShowComp(_comp, s, u, dt, view);
        // Hidden every frame so the outgoing comp only shows while a slide is running.
        _under.Visible = false;
        if (s.Slide != null && dt < Slide && prev?.Comp != null && s.Comp != null)
        {
            // The previous shot is framed at its final state (u 1, dt at its Duration), matching
            // its last frame; MoveChild puts it beneath every other child.
            ShowComp(_under, prev, 1, prev.Duration, view);
            MoveChild(_under, 0);
        }

        // Slides push the comps in from off-screen, like a camera move along the glass
        if (s.Slide != null && dt < Slide && _comp.Visible)
        {
            // The offset shrinks as k eases to 1. Example: dt 0.11 gives k = Smooth(0.5) = 0.5, so
            // "left" shifts the comp by half the view width; any value besides left and right
            // pushes it up from below.
            float k = Smooth((float)(dt / Slide));
            _comp.Position += s.Slide switch
            {
                "left" => new Vector2(-view.X * (1 - k), 0),
                "right" => new Vector2(view.X * (1 - k), 0),
                _ => new Vector2(0, view.Y * (1 - k))
            };
        }
        // Once shown at CardAt, the card stays up for the rest of the shot.
        _card.Visible = s.Card != null && dt >= s.CardAt;
        if (_card.Visible)
        {
            float t = Smooth(Mathf.Clamp((float)(dt - s.CardAt) / 0.25f, 0, 1));
            _cardText.Text = FilmTimeline.Word(s.Card!);
            // Bar width is the text width plus 140 px of padding; the bar's lower right corner
            // sits 40 px back, slanting its edge.
            float tw = _cardText.GetMinimumSize().X + 140;
            float barH = 96, y = view.Y * 0.36f;
            _cardBar.Polygon = new[]
            {
                new Vector2(0, 0), new(tw, 0), new(tw - 40, barH), new(0, barH)
            };
            _cardLine.Polygon = new[]
            {
                new Vector2(0, barH + 6), new(tw - 12, barH + 6), new(tw - 16, barH + 13), new(0, barH + 13)
            };
            // Starts a full bar width off the left edge and reaches x 0 after 0.25.
            _card.Position = new Vector2(-tw + tw * t, y);
            _cardText.Position = new Vector2(40, 2);
        }

        // White flash: the outgoing cut leaving, or the incoming cut arriving
        float white = 0, black = 0, whip = 0;
        // Every white source is a 0 to 1 alpha combined with Max, so overlaps never exceed full
        // white. The incoming flash fades over 0.4; a Flare ramps linearly, e.g. [2, 4] at dt 3
        // gives 0.5, and holds full after its second time.
        if (prev != null && prev.Out == "white" && dt < 0.4)
            white = (float)(1 - dt / 0.4);
        if (s.Out == "white" && left < 0.25)
            white = Mathf.Max(white, (float)(1 - left / 0.25));

        // FX[Flare]: bloom rising between its two times
        if (s.Fx?.Flare is float[] fl && fl.Length == 2 && dt >= fl[0])
            white = Mathf.Max(white, Mathf.Clamp((float)((dt - fl[0]) / Math.Max(0.01, fl[1] - fl[0])), 0, 1));
        // FX[Lightning]: brief bright pops at the cracks
        if (s.Fx?.Lightning is float[] lt)
            foreach (var at in lt)
                if (dt >= at && dt < at + 0.06)
                    white = Mathf.Max(white, 0.18f * (float)(1 - (dt - at) / 0.06));
        // FX[Flash]: camera flashes
        if (s.Fx?.Flash is float[] fk)
            foreach (var at in fk)
                if (dt >= at && dt < at + 0.15)
                    white = Mathf.Max(white, 0.55f * (float)(1 - (dt - at) / 0.15));

        // A black or dissolve exit darkens over the last 0.6; a dissolve into the shot held in
        // Holds skips it.
        if (s.Out == "black" && left < 0.6)
            black = (float)(1 - left / 0.6);
        if (s.Out == "dissolve" && left < 0.6 && !ReferenceEquals(s, Holds))
            black = (float)(1 - left / 0.6);
        // Coming in from black, the shot fades up over 0.4.
        if (prev != null && prev.Out == "black" && dt < 0.4)
            black = Mathf.Max(black, (float)(1 - dt / 0.4));

        // Shot 1A fades up from black.
        if (s.Id == "1A" && dt < 1.2)
            black = Mathf.Max(black, (float)(1 - dt / 1.2));

        // Whip peaks at the cut: it rises over the last 0.14 of one shot and falls over the first
        // 0.14 of the next. Example: left 0.07 gives 0.5.
        if (s.Out == "whip" && left < 0.14)
            whip = (float)(1 - left / 0.14);
        if (prev != null && prev.Out == "whip" && dt < 0.14)
            whip = Mathf.Max(whip, (float)(1 - dt / 0.14));
        _white.Color = new Color(1, 1, 1, white);
        _black.Color = new Color(0, 0, 0, black);

        // Below 0.01 the smear is hidden, because while visible it redraws the whole screen.
        _smear.Visible = whip > 0.01f;
        _smearMat.SetShaderParameter("amount", whip);

        _tear.Visible = false;
        // k runs 0 to 1 over the last Slide of the outgoing shot and 1 to 2 over the first Slide
        // of the next; Tear maps both back to 0 to 1, so the strip crosses once and again from the
        // left.
        if (s.Out == "tear" && left < Slide)
            Tear((float)(1 - left / Slide), view);
        else if (prev?.Out == "tear" && dt < Slide)
            Tear(1 + (float)(dt / Slide), view);

        // FX[Haze]: rolling heat distortion, strongest near the bottom of the glass
        float haze = s.Space == "comp" ? 0 : s.Fx?.Haze ?? 0;
        // Shots whose Space is "comp" get no haze whatever Fx says.
        _haze.Visible = haze > 0;
        if (_haze.Visible)
        {
            _hazeMat.SetShaderParameter("amount", haze);
            // t animates the rows, so the ripple follows dt rather than wall time.
            _hazeMat.SetShaderParameter("t", (float)dt);
        }

        _drawn.Show(s, dt, view, project);

        // FX[Speed]: white streaks fly past
        _lines.Visible = s.Fx?.Speed ?? false;
        // Streaks move with dt, so the same moment in a shot shows the same streaks.
        if (_lines.Visible) _lines.At = (float)dt;

        _label.Visible = Labels;
        if (Labels)
        {
            _label.Text = $"{s.Id}  {beat}";
            _label.Position = new Vector2(16, view.Y - 44);
        }
    }

    /// <summary>
    /// Move holds start scale, end scale, start offset x and y, and end offset x and y as fractions
    /// of the view; any other length falls back to the default.
    /// </summary>
    void ShowComp(Sprite2D sprite, FilmShot s, float u, double dt, Vector2 view)
    {
        var tex = s.Comp != null ? Picture(s.Comp) : null;
        sprite.Visible = tex != null;
        if (tex == null) return;
        sprite.Texture = tex;
        float[] mv = s.Move is { Length: 6 } ? s.Move :
            new float[] { 1, 1.04f, 0, 0, 0, 0 };   // default hold: a slow push-in
        // Shot 11A stamps in fast, then eases.
        float k = s.Id == "11A" ? 1 - Mathf.Pow(1 - Mathf.Min(1, u * 6), 3) : Smooth(u);
        float sc = Mathf.Lerp(mv[0], mv[1], k);
        var off = new Vector2(Mathf.Lerp(mv[2], mv[4], k) * view.X, Mathf.Lerp(mv[3], mv[5], k) * view.Y);
        // Filled at the authored scale so the frame never shows black
        float fill = Mathf.Max(view.X / tex.GetWidth(), view.Y / tex.GetHeight());
        sprite.Scale = Vector2.One * fill * sc;
        var half = new Vector2(tex.GetWidth(), tex.GetHeight()) * fill * sc / 2;
        // Offset is scaled with the picture, then the clamp keeps the sprite's edges past the
        // view's. Example: view width 1920 and half.X 1000 allow pos.X from 920 to 1000.
        var pos = view / 2 - off * sc;
        pos.X = Mathf.Clamp(pos.X, view.X - half.X, half.X);
        pos.Y = Mathf.Clamp(pos.Y, view.Y - half.Y, half.Y);
        if (s.Shake > 0)
        {
            // Seeded from dt, the shake changes about 30 times per unit of dt and repeats exactly
            // at the same dt; it reaches up to 8 by 6 px times Shake.
            var rng = new RandomNumberGenerator { Seed = (ulong)(dt * 30) };
            pos += new Vector2(rng.RandfRange(-8, 8), rng.RandfRange(-6, 6)) * s.Shake;
        }
        sprite.Position = pos;
    }

    /// <summary>
    /// k 0 to 1 moves the strip from 300 px left of the view to 300 px past its right edge.
    /// </summary>
    void Tear(float k, Vector2 view)
    {
        _tear.Visible = true;
        float x = -300 + (view.X + 600) * (k <= 1 ? k : k - 1);
        var top = new List<Vector2>();
        // Points every 40 px down past the bottom, alternating 30 px either side, with higher
        // points pushed further right by 0.35 per pixel.
        for (int i = 0; i * 40 <= view.Y + 40; i++)
        {
            float y = i * 40;
            top.Add(new Vector2(x + ((i & 1) == 1 ? 30 : -30) + (view.Y - y) * 0.35f, y));
        }
        var pts = new List<Vector2>();
        foreach (var p in top) pts.Add(p + new Vector2(-28, 0));
        // The right edge is added bottom-up so the outline closes without crossing itself, giving
        // a 56 px wide jagged band.
        for (int i = top.Count - 1; i >= 0; i--) pts.Add(top[i] + new Vector2(28, 0));
        _tear.Polygon = pts.ToArray();
    }

    /// <summary>
    /// Smoothstep: 0, 0.5 and 1 map to themselves, with the slope flat at both ends.
    /// </summary>
    static float Smooth(float k) => k * k * (3 - 2 * k);

    private sealed partial class Lines : Control
    {
        public float At;

        /// <summary>
        /// Redraws every frame because _Draw depends on At.
        /// </summary>
        public override void _Process(double delta) => QueueRedraw();

        public override void _Draw()
        {
            var view = GetViewportRect().Size;
            // The fixed seed yields the same 26 streaks each draw; changing the count or the order
            // of RandfRange calls changes every streak.
            var rng = new RandomNumberGenerator { Seed = 5 };
            for (int i = 0; i < 26; i++)
            {
                float y = rng.RandfRange(0.05f, 0.95f) * view.Y;
                float len = rng.RandfRange(120, 380);
                float speed = rng.RandfRange(1800, 3200);
                // Each streak travels leftward from the right edge and wraps after 1.6 view
                // widths; the random term staggers their phase.
                float x = view.X - (At * speed + rng.RandfRange(0, view.X * 2)) % (view.X * 1.6f);
                DrawLine(new Vector2(x, y), new Vector2(x + len, y),
                    new Color(1, 1, 1, 0.55f), rng.RandfRange(2, 5));
            }
        }
    }
}
