using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The Coach Flash: a white flash, then a slanted band with a headline and caption. Faces slide
/// in from both sides while sparkles twinkle over the band, and finally the band sweeps off to
/// the left. Tuneable constants first.
/// </summary>
public partial class CampCoachFlash : Control
{
    /// <summary>Default band colour.</summary>
    public static readonly Color Pink = new("ff4fa3");

    /// <summary>Headline text.</summary>
    public required string Title;

    /// <summary>Small caption under the headline (what happened).</summary>
    public string Sub = "";

    public Color Band = Pink;

    /// <summary>The coaches' faces, in squad order, each with which side they travelled from.</summary>
    public IReadOnlyList<CampCoachFace> Faces = Array.Empty<CampCoachFace>();

    /// <summary>Optional content placed under the caption and faded in late.</summary>
    public Control? Under;

    /// <summary>Tempo scale for every step, clamped to 0.4–1; 1 = full length.</summary>
    public double Pace = 1;

    private const float Slant = 120f;

    /// <summary>Band height.</summary>
    private const float BandH = 300f;

    /// <summary>Distance from the centre to the inner edge of the coach faces.</summary>
    private const float Gap = 300f;

    private float W = 1280, H = 720;
    private float _row = 210;

    /// <summary>Animation progress: white flash alpha, band grow-in, sweep-out.</summary>
    private float _flash, _band, _out;

    private Control _ribbon = null!;

    private readonly List<(Control Face, float Target, bool East)> _faces = new();
    /// <summary>
    /// The fixed seed lays the sparkles out the same way every time the flash plays.
    /// </summary>
    private readonly RandomNumberGenerator _rng = new() { Seed = 31 };
    private (Vector2 Pos, float Speed, float Size)[] _sparks = Array.Empty<(Vector2, float, float)>();

    /// <summary>Node on the pixel canvas that does the drawing, when a canvas is available.</summary>
    private Node2D? _layer;

    /// <summary>Where the drawing goes: the layer node, or this control.</summary>
    private CanvasItem Canvas => (CanvasItem?)_layer ?? this;

    private double _clock;

    /// <summary>Set once Finish has run, so the hand-off happens exactly once.</summary>
    private bool _finished;

    /// <summary>Fires once the Under content has faded in.</summary>
    public event Action? UnderIn;

    public event Action? Done;

    public override void _Ready()
    {
        // Fits this control to the screen area that CampLayout reports before any sizes are
        // derived from W and H.
        var sr = CampLayout.ScreenIn(this);
        Position += sr.Position;
        Size = sr.Size;
        W = Size.X;
        H = Size.Y;
        // Centres the band and raises it 10 px. For example, with H = 720 this gives (720 − 300) /
        // 2 − 10 = 200.
        _row = (H - BandH) / 2 - 10;
        MouseFilter = MouseFilterEnum.Ignore;

        // Draw through a pixel canvas when one is available; otherwise this control draws.
        var canvas = PixelCanvas.Make(this, z: 0, relative: true, reach: new Rect2(0, 0, W, H));
        if (canvas != null)
        {
            _layer = new Node2D();
            _layer.Draw += DrawLayer;
            canvas.Take(_layer);
        }

        _ribbon = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Position = new Vector2(0, _row),
            Size = new Vector2(W, BandH),
        };
        AddChild(_ribbon);

        // Faces start off-screen on their side: the coach nearest the centre, the others
        // stacked further out.
        float cx = W / 2f;
        int ri = 0, oi = 0;
        foreach (var f in Faces)
        {
            float side = f.Coach ? 186 : 104;
            var face = Face(f, side);
            float target;
            if (f.Coach)
            {
                // Keeps each coach's inner edge exactly Gap from the centre. An East face starts
                // there, and a West face ends there, so its own width is subtracted.
                target = f.East ? cx + Gap : cx - Gap - side;
            }
            else
            {
                // The post-increment gives each non-coach its own slot per side. At 130, oi - 1
                // and ri - 1 read back that same slot, so this line must run before the position
                // is set. For example, the first East non-coach gets slot 0: its target is cx +
                // 300 + 198 and it starts at y = 34. The second gets 30 px further out and y =
                // 152.
                int gap = f.East ? oi++ : ri++;
                target = f.East
                    ? cx + Gap + 186 + 12 + gap * 30
                    : cx - Gap - 186 - 12 - side - gap * 30;
            }
            face.Position = new Vector2(f.East ? W + 40 : -side - 40,
                f.Coach ? (BandH - side) / 2 + 6 : 34 + ((f.East ? oi - 1 : ri - 1) * 118));
            _ribbon.AddChild(face);
            // Index 0 draws first, so the non-coach faces sit under the coach cards.
            if (!f.Coach) _ribbon.MoveChild(face, 0);   // others behind the coaches
            _faces.Add((face, target, f.East));
        }

        var head = CareerTheme.Text(Title, CareerTheme.Display, 60, Colors.White);
        head.HorizontalAlignment = HorizontalAlignment.Center;
        head.Size = new Vector2(W, 90);
        head.Position = new Vector2(0, 80);
        head.AddThemeColorOverride("font_shadow_color", Band.Darkened(0.55f));
        head.AddThemeConstantOverride("shadow_offset_x", 4);
        head.AddThemeConstantOverride("shadow_offset_y", 4);
        // A centred pivot makes the 1.6× scale-in shrink toward the middle of the headline.
        head.PivotOffset = new Vector2(W / 2, 45);
        _ribbon.AddChild(head);

        var sub = CareerTheme.Text(Sub, CareerTheme.Label, 24, Colors.White);
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        sub.Size = new Vector2(W, 36);
        sub.Position = new Vector2(0, BandH - 128);
        _ribbon.AddChild(sub);

        // Text starts transparent and is revealed by the tween below.
        head.Modulate = sub.Modulate = new Color(1, 1, 1, 0);

        // Optional content under the caption, faded in later.
        if (Under is { } under)
        {
            under.MouseFilter = MouseFilterEnum.Ignore;
            under.Modulate = new Color(1, 1, 1, 0);
            _ribbon.AddChild(under);
            var us = under.GetCombinedMinimumSize();
            under.Size = us;
            // Placed 134 px below the headline's top, using its own minimum size.
            under.Position = new Vector2((W - us.X) / 2, head.Position.Y + 134);
        }

        // Sparkles scattered over the band.
        _sparks = new (Vector2, float, float)[18];
        for (int i = 0; i < _sparks.Length; i++)
            _sparks[i] = (new Vector2(_rng.RandfRange(40, W - 40), _row + _rng.RandfRange(14, BandH - 14)),
                          _rng.RandfRange(0f, 6.28f), _rng.RandfRange(5f, 11f));

        // Every step scales with Pace, clamped to 0.4–1.
        double k = Math.Clamp(Pace, 0.4, 1);
        CampSound.Sfx("EVT_Fade_White", 1.15f, -6, 0.03);
        var t = CreateTween();
        // The flash fades while the band grows in.
        t.TweenMethod(Callable.From<float>(v => { _flash = v; Redraw(); }), 0.85f, 0f, 0.35 * k);
        t.Parallel().TweenMethod(Callable.From<float>(v => { _band = v; Redraw(); }), 0f, 1f, 0.22 * k)
            .SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.Out);
        t.Parallel().TweenCallback(Callable.From(() =>
            CampSound.Sfx("_UNK_DUN_Twinkle", 1.1f, -4, 0.03))).SetDelay(0.12 * k);
        // The faces slide in.
        foreach (var (face, target, _) in _faces)
            t.Parallel().TweenProperty(face, "position:x", target, 0.32 * k)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out).SetDelay(0.08 * k);
        t.Parallel().TweenProperty(head, "modulate:a", 1f, 0.12 * k).SetDelay(0.14 * k);
        t.Parallel().TweenProperty(head, "scale", Vector2.One, 0.22 * k)
            .From(new Vector2(1.6f, 1.6f)).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out)
            .SetDelay(0.14 * k);
        t.Parallel().TweenProperty(sub, "modulate:a", 1f, 0.2 * k).SetDelay(0.3 * k);
        if (Under != null)
        {
            t.Parallel().TweenProperty(Under, "modulate:a", 1f, 0.15 * k).SetDelay(0.42 * k);
            t.Parallel().TweenCallback(Callable.From(() => UnderIn?.Invoke())).SetDelay(0.5 * k);
        }

        // Stomp as the faces arrive.
        t.Parallel().TweenCallback(Callable.From(() =>
            CampSound.Sfx("DUN_Stomp", 1.2f, -6, 0.03))).SetDelay(0.16 * k);
        // This interval is not scaled by Pace. The drift tweens below join it in parallel, so the
        // wind sound waits for the longest drift.
        t.TweenInterval(0.05);
        // Then the faces drift slowly inward before the band sweeps off to the left.
        foreach (var (face, target, isEast) in _faces)
            t.Parallel().TweenProperty(face, "position:x", target + (isEast ? -14 : 14), 0.9 * k);
        t.TweenCallback(Callable.From(() =>
            CampSound.Sfx("DUN_Wind", 1.5f, -8, 0.03)));
        // This offset must match the shift in DrawLayer, so the child controls and the drawn band
        // move together. W + 240 carries the band's left-leaning bottom edge (2 × Slant) fully
        // past the left side of the screen.
        t.TweenMethod(Callable.From<float>(v => { _out = v; _ribbon.Position = new Vector2(-v * (W + 240), _row); Redraw(); }),
            0f, 1f, 0.30 * k).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        t.TweenCallback(Callable.From(Finish));
    }

    /// <summary>Ends the flash: raises Done once and frees the node.</summary>
    public void Finish()
    {
        // Finish is public and is also called by the tween's last step, so the guard keeps Done
        // from firing twice.
        if (_finished) return;
        _finished = true;
        Done?.Invoke();
        QueueFree();
    }

    /// <summary>A framed portrait: white border for the coach, the type colour otherwise.</summary>
    private static Control Face(CampCoachFace f, float side)
    {
        var card = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(side, side),
            Size = new Vector2(side, side),
        };
        int bw = f.Coach ? 5 : 3;
        // The border colour reads the species' first type, so Types needs at least one entry for
        // non-coach faces.
        card.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("0b1236"),
            BorderColor = f.Coach ? Colors.White : CareerTheme.TypeColor(f.Species.Types[0]),
            BorderWidthLeft = bw, BorderWidthTop = bw, BorderWidthRight = bw, BorderWidthBottom = bw,
            CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8, CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
            ContentMarginLeft = bw, ContentMarginTop = bw, ContentMarginRight = bw, ContentMarginBottom = bw,
            ShadowColor = new Color(0, 0, 0, 0.35f), ShadowSize = 8, ShadowOffset = new Vector2(0, 4),
        });
        var art = CareerArt.Portrait(f.Species, f.Shiny);
        // A face with no portrait art still shows as an empty framed card.
        if (art != null)
            card.AddChild(new TextureRect
            {
                Texture = art,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                TextureFilter = TextureFilterEnum.Nearest,
                MouseFilter = MouseFilterEnum.Ignore,
                FlipH = f.East,                                       // sprite art faces right
            });
        return card;
    }

    public override void _Process(double delta)
    {
        // The clock only drives the sparkle twinkle, so a redraw is queued every frame.
        _clock += delta;
        Redraw();
    }

    private void Redraw()
    {
        // Only the node that actually draws is queued, so nothing is painted twice.
        if (_layer != null) _layer.QueueRedraw();
        else QueueRedraw();
    }

    /// <summary>Without a layer node, this control draws the flash, band and sparkles itself.</summary>
    public override void _Draw()
    {
        if (_layer == null) DrawLayer();
    }

    private void DrawLayer()
    {
        CanvasItem c = Canvas;
        if (_flash > 0)
            c.DrawRect(new Rect2(0, 0, W, H), new Color(1, 1, 1, _flash));
        // Nothing past the flash is drawn until the band tween has started.
        if (_band <= 0) return;
        // This is the same offset the sweep-out applies to _ribbon, so the drawn band and sparkles
        // stay in step with the faces and text.
        float shift = -_out * (W + 240);
        // The band grows open from its middle line.
        float halfH = BandH / 2 * _band;
        float cy = _row + BandH / 2;
        // Builds a parallelogram whose bottom edge is shifted Slant to the left of its top edge.
        // The pad lets the ends run past the screen edges.
        Vector2[] Shape(float top, float bottom, float pad) => new[]
        {
            new Vector2(-Slant - pad + shift, top), new Vector2(W + Slant + pad + shift, top),
            new Vector2(W + pad + shift, bottom), new Vector2(-2 * Slant - pad + shift, bottom),
        };
        // Dark outline under the band, then the band fill.
        c.DrawColoredPolygon(Shape(cy - halfH - 10, cy + halfH + 10, 40), new Color("1f2a44"));
        var shade = CareerTheme.FillFor(Band);
        c.DrawColoredPolygon(Shape(cy - halfH, cy + halfH, 40), shade);
        // Light bevel lines near the top and bottom edges, and a darker stripe through the middle.
        c.DrawColoredPolygon(Shape(cy - halfH + 8, cy - halfH + 16, 40), new Color(1, 1, 1, 0.55f));
        c.DrawColoredPolygon(Shape(cy + halfH - 16, cy + halfH - 8, 40), new Color(1, 1, 1, 0.55f));
        c.DrawColoredPolygon(Shape(cy - 40, cy + 54, 40), new Color(shade.Darkened(0.25f), 0.85f));

        // Sparkles appear only once the band is fully open, so they never hang outside a
        // half-grown band.
        if (_band < 1) return;
        foreach (var (pos, phase, size) in _sparks)
        {
            // The negative half of the sine is clamped to zero, so each sparkle stays dark for
            // about half of its roughly 0.9 s cycle.
            float p = Mathf.Max(0, Mathf.Sin((float)_clock * 7 + phase));   // twinkle wave
            // Near-zero sparkles are skipped rather than drawn as specks.
            if (p <= 0.05f) continue;
            var sp = pos + new Vector2(shift, 0);
            float s = size * p;
            var col = new Color(1, 1, 0.85f, 0.9f * p);
            c.DrawColoredPolygon(new[] { sp + new Vector2(0, -s), sp + new Vector2(s * 0.25f, 0), sp + new Vector2(0, s), sp + new Vector2(-s * 0.25f, 0) }, col);
            c.DrawColoredPolygon(new[] { sp + new Vector2(-s, 0), sp + new Vector2(0, s * 0.25f), sp + new Vector2(s, 0), sp + new Vector2(0, -s * 0.25f) }, col);
        }
    }
}
