using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The race's play-by-play as a subtitle card over the bottom of the view. The card sizes
/// itself to the line, capped at the width of the subtitle row it is given, and sits centred
/// in that row by its bottom edge. It is hidden during a full-screen cutaway, while the field
/// is open, while the view's own results are up, and while a results panel covers the row.
///
/// Each line names its speaker in a chip beside the text. A shouted line is set in the
/// display face and pops in; the card fades in and out and, with full effects, lifts as well.
/// </summary>
public partial class AnnouncerSubtitles : CanvasLayer
{
    // Text size and card width at the base scale; the size follows the UI scale and, on a
    // phone, is raised to two above the screen's floor.
    public const int TextSize = 19;
    private readonly int _size = TextSize;
    private const float MaxWidth = 540f;

    /// <summary>Timings in seconds. The card fades in over Enter and out over Exit; a new
    /// line on a card already shown fades its row in over Swap; a shouted line shrinks back
    /// to size over Pop; after Done the line stays for Hold before it leaves.</summary>
    private const double Enter = 0.15, Exit = 0.20, Swap = 0.15, Pop = 0.20;
    public const double Hold = 0.5;

    private readonly RaceView _view;
    public bool Paused { get; set; }
    private Control _root;
    private PanelContainer _card, _chip;
    private HBoxContainer _row;
    private Label _who, _text;
    private string _line = "";
    private double _hide = -1;
    private bool _shown;
    private float _lift;
    private Tween _tween, _swap;

    public AnnouncerSubtitles(RaceView view)
    {
        _view = view;
        Layer = 14;
        _size = UiTheme.Sized(TextSize);
        // Without the tree the phone floor can't be read, so only the UI scale applies.
        if (!view.IsInsideTree()) return;
        (bool phone, int screen, _) = PhoneScreen.Floors(view);
        // On a phone, a screen floor of 18 gives a size of at least 20.
        if (phone) _size = System.Math.Max(_size, screen + 2);
    }

    /// <summary>
    /// With no view, _Process does nothing and Place finds no row, so the card is never laid out.
    /// </summary>
    public AnnouncerSubtitles()
    {
    }

    public override void _Ready()
    {
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);
        _card = new PanelContainer
            { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false, Modulate = Colors.Transparent };
        _root.AddChild(_card);
        _row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _row.AddThemeConstantOverride("separation", 10);
        _card.AddChild(_row);
        _chip = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        _row.AddChild(_chip);
        _who = new Label { HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        _who.AddThemeFontOverride("font", new FontVariation { BaseFont = UiTheme.Label, SpacingGlyph = 1 });
        // The chip's text is about 63% of the line's size, never below 11. At 19 it is 12.
        _who.AddThemeFontSizeOverride("font_size", System.Math.Max(11, (int)System.Math.Round(_size * 0.63)));
        _chip.AddChild(_who);
        _text = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        _text.AddThemeFontSizeOverride("font_size", _size);
        _row.AddChild(_text);
    }

    /// <summary>Show a line: who speaks picks the colours, the tier "shouting" sets the line
    /// apart, and label is the name shown in the chip. The line stays until Done or Clear.</summary>
    public void Say(string who, string tier, string text, string label)
    {
        // The controls do not exist until _Ready has run, so a line given before then is dropped.
        if (_card == null) return;
        bool shouting = tier == "shouting";
        // The speaker's colour frames the card.
        Color speaker = Speaker(who);
        _card.AddThemeStyleboxOverride("panel", Card(speaker));
        // The chip's ink is white where it reads against the speaker's colour, otherwise
        // the theme's ink for that colour; the chip's fill is then chosen to carry it.
        Color opp = CareerTheme.Contrast(Colors.White, speaker) >= 3f ? Colors.White : CareerTheme.InkOn(speaker);
        _chip.AddThemeStyleboxOverride("panel", Chip(CareerTheme.FillFor(speaker, opp, 4.55f)));
        _who.Text = label;
        _who.AddThemeColorOverride("font_color", opp);
        _text.Text = text;
        _text.AddThemeFontOverride("font", shouting ? UiTheme.Display : UiTheme.LabelSemi);
        _text.AddThemeColorOverride("font_color", UiTheme.Ink);
        _line = text;
        // A new line cancels any countdown left from the previous one.
        _hide = -1;
        bool full = SpeedFx.Level == SpeedFx.Effects.Full;
        if (!_shown)
        {
            _shown = true;
            _card.Visible = true;
            _tween?.Kill();
            // The lift starts at 6 only with full effects. Otherwise the card appears in place.
            _lift = full ? 6 : 0;
            _tween = CreateTween().SetParallel();
            _tween.TweenProperty(_card, "modulate", Colors.White, Enter)
                .SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.Out);
            if (full) _tween.TweenMethod(Callable.From((float v) => { _lift = v; }), 6f, 0f, Enter)
                .SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.Out);
        }
        else
        {
            _swap?.Kill();
            // Only the row fades on a swap, so the card frame stays fully shown between lines.
            _row.Modulate = new Color(1, 1, 1, 0);
            _swap = CreateTween();
            _swap.TweenProperty(_row, "modulate", Colors.White, Swap)
                .SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.Out);
        }
        if (shouting && full)
        {
            // The pivot sits at the left middle, so the pop grows out from the start of the line
            // and not from its corner.
            _text.PivotOffset = new Vector2(0, _text.Size.Y / 2);
            _text.Scale = new Vector2(1.08f, 1.08f);
            CreateTween().TweenProperty(_text, "scale", Vector2.One, Pop)
                .SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.Out);
        }
        else _text.Scale = Vector2.One;
        Place();
    }

    /// <summary>The line is finished: keep it up for Hold, then let it leave. With no line
    /// shown, or one already counting down, there is nothing to do.</summary>
    public void Done()
    {
        // _hide is -1 while no countdown runs, so any value of 0 or more means Done was already
        // called.
        if (!_shown || _hide >= 0) return;
        _hide = Hold;
    }

    /// <summary>The line goes now.</summary>
    public void Clear()
    {
        if (_shown) Leave();
    }

    private void Leave()
    {
        _shown = false;
        _hide = -1;
        _tween?.Kill();
        bool full = SpeedFx.Level == SpeedFx.Effects.Full;
        _tween = CreateTween().SetParallel();
        _tween.TweenProperty(_card, "modulate", Colors.Transparent, Exit)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
        if (full) _tween.TweenMethod(Callable.From((float v) => { _lift = v; }), _lift, 6f, Exit)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
        // The card is hidden only if no new line has reshown it before the fade ends.
        _tween.Chain().TweenCallback(Callable.From(() => { if (!_shown) _card.Visible = false; }));
    }

    /// <summary>The speaker's colour: gold for "her"; for anyone else blue on a light
    /// theme and the frame's light colour on a dark one.</summary>
    public static Color Speaker(string who) => who == "her"
        ? UiTheme.Gold : UiTheme.Skin.Light ? new Color("2f7cf6") : UiTheme.FrameLight;

    /// <summary>The card: the theme's window box, its corners capped at 14. Where the skin
    /// draws its stripe on the left, the stripe takes the speaker's colour; the margins make
    /// room for the stripe on whichever side it sits.</summary>
    private static StyleBox Card(Color speaker)
    {
        StyleBox window = UiTheme.Window(1f, 12, 3);
        // A skin whose window isn't a flat box keeps its own look, with no stripe colour or
        // margins.
        if (window is not StyleBoxFlat s) return window;
        UiSkin k = UiTheme.Skin;
        if (k.Stripe == Side.Left) s.BorderColor = speaker;
        s.SetCornerRadiusAll(System.Math.Min(k.Radius, 14));
        // The margin clears the stripe plus 10 px of padding on the left.
        s.ContentMarginLeft = k.Stripe == Side.Left ? k.StripeWidth + 10 : 12;
        s.ContentMarginRight = 16;
        // When the stripe is on top, the top margin clears it plus 4 px of padding.
        s.ContentMarginTop = k.Stripe == Side.Top ? k.StripeWidth + 4 : 6;
        s.ContentMarginBottom = 6;
        return window;
    }

    /// <summary>The speaker's chip: a small slanted tab in the given colour, upright on a
    /// pixel skin.</summary>
    private static StyleBox Chip(Color speaker) => new StyleBoxFlat
    {
        BgColor = speaker, Skew = new Vector2(UiTheme.Skin.Pixel ? 0f : 0.18f, 0),
        CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
        ContentMarginLeft = 9, ContentMarginRight = 9, ContentMarginTop = 3, ContentMarginBottom = 2,
        AntiAliasing = true,
    };

    /// <summary>Show the layer only while the HUD or the race start is up, and not during a
    /// full-screen cutaway, with the field open, with the view's own results up, or while a
    /// results panel covers the subtitle row. Counts down a finished line and keeps the card
    /// in place.</summary>
    public override void _Process(double delta)
    {
        if (_card == null || _view == null) return;
        // The card shows during the start sequence only while the race is holding and the start
        // screen is visible.
        bool shown = (_view.HudShown?.Visible == true || (_view.Holding && _view.Start != null && _view.Start.Visible))
            && _view.Cutaway?.FullScene != true && _view.HudShown?.FieldOpen != true && !_view.OwnResultsUp
            && !(_view.HudShown?.Results is { Visible: true } card
                && _view.HudShown.SubtitleRow is { } r && card.GetGlobalRect().Intersects(r));
        Visible = shown;
        // The countdown stops while Paused, and it only runs down from a positive value.
        if (!Paused && _hide > 0 && (_hide -= delta) <= 0) Leave();
        if (_card.Visible) Place();
    }

    private void Place()
    {
        // While the start screen holds, its own subtitle row is used in place of the HUD's.
        Rect2 row = _view?.Holding == true && _view.Start != null && _view.Start.Visible
            ? _view.Start.SubtitleRow : _view?.HudShown?.SubtitleRow ?? default;
        // With no usable row there is nothing to size against, so the card keeps its last layout.
        if (row.Size.X <= 0) return;
        // The cap grows with the text size. At size 23 it is 540 × 23 / 19 ≈ 653.7, and then the
        // row's own width caps it.
        float width = System.Math.Min(row.Size.X, MaxWidth * _size / TextSize);
        // The text wraps only when the whole line, with the card's margins and the chip,
        // would not fit in the available width.
        float edge = _card.GetThemeStylebox("panel")?.GetMinimumSize().X ?? 0f;
        float chip = _chip.GetCombinedMinimumSize().X;
        float words = _text.GetThemeFont("font")?.GetStringSize(_line, HorizontalAlignment.Left,
            -1, _size).X ?? 0f;
        // The 10 matches the row's separation between chip and text, and the extra 2 leaves slack
        // for rounding. The result is rounded up so the card is never a fraction too narrow.
        float show = System.Math.Min(width, System.MathF.Ceiling(edge + chip + 10 + words + 2));
        _card.CustomMinimumSize = new Vector2(show, 0);
        // This uses the same sum as the card width, so wrapping turns on exactly when the card is
        // held at the cap.
        TextServer.AutowrapMode wrap = edge + chip + 10 + words + 2 > width
            ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
        if (_text.AutowrapMode != wrap) _text.AutowrapMode = wrap;
        // The text gets the card's width less its margins, the chip and the separation. It is kept
        // at least 1 so the width never goes to zero or below.
        _text.Size = new Vector2(System.Math.Max(1, show - edge - chip - 10), _text.Size.Y);
        // A height of 0 lets the container settle at its minimum height, so the bottom edge can
        // then be pinned to the row's bottom.
        _card.Size = new Vector2(show, 0);
        // The upper bound is raised to the row's left edge so that the clamp's range never inverts
        // when the card is as wide as the row. For example, with a 1280 px root, a 400 px card and
        // a row spanning 200 to 1080, x = 440.
        float x = System.Math.Clamp(_root.Size.X / 2 - show / 2, row.Position.X, System.Math.Max(row.Position.X, row.End.X - show));
        _card.Position = new Vector2(System.MathF.Round(x),
            System.MathF.Round(row.End.Y - _card.Size.Y + _lift));
    }
}
