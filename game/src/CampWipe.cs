using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A pixel-art scene wipe: diagonal coloured slanted slam. The ribbon slides
/// off concealing the change, the new scene revealed behind as it slides away.
/// </summary>
public partial class CampWipe : Control
{
    public required string Title;
    public string Sub = "";
    public Color Color = CareerTheme.Accent;
    public double In = 0.28, Hold = 0.42, Out = 0.30;

    const float Slant = 260;

    /// <summary>
    /// Defaults only until _Ready replaces W and H with the screen rect; _row is recomputed there
    /// too, so 258 is the row on a frame-sized screen.
    /// </summary>
    float W = 1280, H = 720, _row = 258;

    public event Action Covered, Done;

    float _lead, _trail;
    Control _ribbon;
    Label _title, _sub;
    Node2D _layer;

    public override void _Ready()
    {
        var uv = CampLayout.ScreenIn(this);
        Position = Position + uv.Position; Size = uv.Size;
        W = Size.X; H = Size.Y;
        // Slam across this screen's own middle.
        _row = 258 + (H - CampLayout.FrameSize.Y) / 2;
        // Band x is its top edge and the bottom sits Slant further left, so the lead must start
        // past W + Slant to be fully off the right.
        float width = W + Slant + 40, tail = W + 520 + 400;
        // Lead and trail both start off the right; bands are clipped to end at _trail, so nothing
        // shows until the lead moves in.
        _lead = width;      // lead edge: off the right
        _trail = tail;      // trail edge: behind it
        MouseFilter = MouseFilterEnum.Stop;
        // The ribbon's labels stay vector children; the bands (and the ribbon panel) go on the
        // screen-local pixel canvas when there is one, otherwise the ribbon draws its own panel.
        _ribbon = new Control { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(0, _row),
                                 Size = new Vector2(W, 190) };
        // When a pixel canvas is returned, bands and ribbon panel draw on _layer; otherwise this
        // control draws the bands and the ribbon draws its own panel.
        var layer = PixelCanvas.Make(this, 0, true, -1, new Rect2(0, 0, W, H));
        if (layer != null)
        {
            _layer = new Node2D();
            _layer.Draw += DrawLayer;
            layer.Take(_layer);
        }
        else
        {
            _ribbon.Draw += DrawRibbon;
        }
        AddChild(_ribbon);
        _title = CareerTheme.Text(Title, CareerTheme.Display, 84, Godot.Colors.White);
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        _title.Size = new Vector2(W, 110); _title.Position = new Vector2(0, 0);
        _title.AddThemeColorOverride("font_shadow_color", Color.Darkened(0.5f));
        _title.AddThemeConstantOverride("shadow_offset_x", 5); _title.AddThemeConstantOverride("shadow_offset_y", 5);
        _title.PivotOffset = new Vector2(W / 2, 55);
        _ribbon.AddChild(_title);
        _sub = CareerTheme.Text(Sub, CareerTheme.Label, 26, Godot.Colors.White);
        _sub.HorizontalAlignment = HorizontalAlignment.Center;
        _sub.Size = new Vector2(W, 40); _sub.Position = new Vector2(0, 116);
        _ribbon.AddChild(_sub);
        // Hidden until the cover lands; DrawLayer also skips the panel while alpha is zero.
        _ribbon.Modulate = new Color(1, 1, 1, 0);

        CampSound.Sfx("EVT_Battle_Transition", 1.1f, -2, 0.03);
        var tw = CreateTween();
        // Lead runs to -300 so even the accent strip, whose top starts 70 left of the lead, has
        // cleared the left with the screen fully covered.
        tw.TweenMethod(Callable.From<float>(v => { _lead = v; Redraw(); }), _lead, -300f, In).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        tw.TweenCallback(Callable.From(() =>
        {
            // Pulling the trail to W + Slant + 200 switches DrawBands into the on-screen trail
            // look (dark tail, colour, accent edge) without showing it yet.
            _trail = W + Slant + 200;
            // Listeners swap the scene here while the bands cover everything.
            Covered?.Invoke();                                    // the scene behind changes now
            CampSound.Sfx("DUN_Stomp", 1.15f, -4, 0.03);
            _ribbon.Modulate = Godot.Colors.White;
            // The slam is the change landing: the ribbon punches in down the row and the
            // banner over-sizes and settles, instead of sitting still while bands fly.
            _ribbon.Position = new Vector2(220, _row);
            _title.Scale = new Vector2(1.7f, 1.7f);
            var slam = CreateTween();
            slam.TweenProperty(_ribbon, "position", new Vector2(0, _row), 0.16)
                .SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.Out);
            slam.Parallel().TweenProperty(_title, "scale", Vector2.One, 0.2)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            // The drift fills the rest of Hold after the 0.16 s punch-in, with a 0.05 s floor so a
            // short Hold still gives a positive duration.
            slam.TweenProperty(_ribbon, "position", new Vector2(-40, _row), Math.Max(0.05, Hold - 0.16));
        }));
        // This interval runs beside the slam tween, so the trail sweep starts after Hold whatever
        // the slam is doing.
        tw.TweenInterval(Hold);
        tw.TweenCallback(Callable.From(() => CampSound.Sfx("DUN_Wind", 1.5f, -8, 0.03)));
        // Starts from the same value set at cover time, so the trail moves without a jump.
        tw.TweenMethod(Callable.From<float>(v => { _trail = v; Redraw(); }), W + Slant + 200, -300f, Out).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        // The ribbon slides off alongside the trail edge, so its text leaves as the
        // new scene arrives behind it.
        tw.Parallel().TweenProperty(_ribbon, "position", new Vector2(-W, _row), Out).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        // Done fires before the node frees itself; handlers run while it is still in the tree.
        tw.TweenCallback(Callable.From(() => { Done?.Invoke(); QueueFree(); }));
    }

    void Redraw() { if (_layer != null) _layer.QueueRedraw(); else QueueRedraw(); }

    /// <summary>
    /// Layer redrawn every frame because the ribbon panel follows _ribbon.Position, which tweens
    /// without calling Redraw.
    /// </summary>
    public override void _Process(double delta) { _layer?.QueueRedraw(); }

    CanvasItem Canvas => _layer ?? (CanvasItem)this;

    void Band(float x0, float x1, Color c)
    {
        // Empty or reversed spans are skipped, so clipping to _trail can hide a band entirely.
        if (x1 <= x0) return;
        Canvas.DrawColoredPolygon(new[] { new Vector2(x0, 0), new Vector2(x1, 0),
            new Vector2(x1 - Slant, H), new Vector2(x0 - Slant, H) }, c);
    }

    void DrawLayer()
    {
        DrawBands();
        if (_ribbon.Modulate.A <= 0) return;
        var panel = Ribbon;
        var o = _ribbon.Position;
        _layer.DrawColoredPolygon(new[] {
            o + new Vector2(-40, 10), o + new Vector2(W + 80, -6),
            o + new Vector2(W + 80, 68 + 100), o + new Vector2(-40, 84 + 100) }, panel);
        _layer.DrawColoredPolygon(new[] {
            o + new Vector2(-40, 48 + 128), o + new Vector2(W + 80, 32 + 128),
            o + new Vector2(W + 80, 44 + 128), o + new Vector2(-40, 60 + 128) }, CareerTheme.Accent);
    }

    public override void _Draw() { if (_layer == null) DrawBands(); }

    void DrawBands()
    {
        var dark = new Color("1f2a44");
        // accent leads, colour band, dark tail, accent trail-edge
        Band(_lead - 70, Mathf.Min(_lead - 40, _trail), CareerTheme.Accent);
        Band(_lead, Mathf.Min(_lead + 150, _trail), Color);
        // Trail at W + Slant + 200 or less means the reveal has begun; before Covered it sits
        // further right at W + 520 + 400.
        bool part = _trail <= W + Slant + 200;     // trail edge still on screen: dark tail then accent inner edge
        float dark0 = part ? _trail - 120 : _trail;
        Band(_lead + 150, dark0, dark);
        if (part) { Band(Mathf.Max(dark0, _lead + 150), _trail, Color); Band(_trail + 30, _trail + 60, CareerTheme.Accent); }

        // little diagonal streaks trailing the side
        if (_trail > W + Slant)
            for (int i = 0; i < 7; i++)
            {
                // Streak offsets vary by row: for i = 2, (2 * 53) % 90 = 16, so the streak starts
                // 126 left of the lead.
                float y = 60 + i * 100, x = _lead - 110 - (i * 53) % 90;
                Canvas.DrawLine(new Vector2(x - Slant * y / H, y), new Vector2(x - Slant * y / H - 160, y),
                                new Color(Color, 0.7f), 6, false);
            }
    }

    Color Ribbon => CareerTheme.FillFor(Color, Godot.Colors.White);

    void DrawRibbon()
    {
        // The ribbon draws in its own local space, so it draws at the origin.
        var panel = Ribbon;
        _ribbon.DrawColoredPolygon(new[] {
            new Vector2(-40, 10), new Vector2(W + 80, -6),
            new Vector2(W + 80, 68 + 100), new Vector2(-40, 84 + 100) }, panel);
        // bright underline
        _ribbon.DrawColoredPolygon(new[] { new Vector2(-40, 48 + 128), new Vector2(W + 80, 32 + 128), new Vector2(W + 80, 44 + 128), new Vector2(-40, 60 + 128) }, CareerTheme.Accent);
    }
}
