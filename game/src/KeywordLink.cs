using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// Emphasised inline term that teaches on demand: drawn in its role colour with a
/// dotted bottom rule (or as a pill), and <see cref="Open"/> floats the definition
/// in a card anchored to the word.
public partial class KeywordLink : Control
{
    public string Id = "";
    public string Words;            // override label (default: the catalogue term)
    public bool Upper;
    public KeywordStyle Style;
    public Font Font;               // inherit
    public int FontSize = 17;
    public Color? Ink;              // uncontrasted site colour; null = its role's ink
    public KeywordContext Context;
    public float HitPad;            // widens the tap target per side; the visuals can't grow inside a sentence
    public int MinHeight;

    private bool _hot;
    private float _padY;
    private StyleBoxFlat _pill, _ring;

    public KeywordEntry Entry => GameText.Keyword(Id);
    /// <summary>
    /// Upper-casing is applied after choosing between the override and the catalogue term.
    /// </summary>
    public string Shown => (Words ?? GameText.Term(Id)) is var s && Upper ? s.ToUpperInvariant() : s;

    private Font TextFont => Font ?? (Style == KeywordStyle.Pill ? KeywordLook.Label : KeywordLook.LabelSemi);
    private Color TextColor => Ink ?? KeywordLook.RoleText(Entry?.Role ?? "accent");

    private Vector2 PillPad => new Vector2(10, 6);

    /// <summary>
    /// The baseline offset lets callers line this control up with neighbouring text. A pill adds
    /// its vertical centring offset, which is clamped at 0 when the control is shorter than the
    /// font.
    /// </summary>
    public float Ascent => (Style == KeywordStyle.Pill ? Mathf.Max(0, (Size.Y - TextFont.GetHeight(FontSize)) / 2f) : 0) + TextFont.GetAscent(FontSize);

    public override void _Ready()
    {
        FocusMode = FocusModeEnum.Click;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        MouseEntered += () => { _hot = true; QueueRedraw(); };
        MouseExited += () => { _hot = false; QueueRedraw(); KeywordCards.Leave(this); };  // unhover before leaving
        FocusEntered += QueueRedraw;
        FocusExited += QueueRedraw;
        TreeExiting += () => KeywordCards.Leave(this);  // a freed anchor would orphan its open card
        // Only inline words get the extra vertical tap padding; a pill already carries its own
        // padding. _padY is half of whatever the tap floor exceeds the font height. For example, a
        // tap floor of 88 and a height of 24 give 32 per side.
        if (Style != KeywordStyle.Pill && KeywordLook.Floors(this) is var (taps, _, tap) && taps)
            _padY = Mathf.Max(0, (tap - TextFont.GetHeight(FontSize)) / 2f);
    }

    public override Vector2 _GetMinimumSize()
    {
        var s = TextFont.GetStringSize(Shown, fontSize: FontSize);
        var h = TextFont.GetHeight(FontSize);
        return Style != KeywordStyle.Pill
            ? new Vector2(s.X + 2, Mathf.Max(MinHeight, h))
            : new Vector2(s.X + PillPad.X * 2, Mathf.Max(MinHeight, h + PillPad.Y * 2));
    }

    public void Changed() { UpdateMinimumSize(); QueueRedraw(); }

    /// <summary>Open the definition card anchored to this word (also runs on tap).</summary>
    public void Open(bool keys = false) => KeywordCards.Tap(this, keys);

    /// The hit rect is grown by HitPad on every side and by the touch-floor padding
    /// above and below.
    public override bool _HasPoint(Vector2 point)
    {
        // Only the hit test grows, so the link can meet the touch floor without moving the
        // surrounding line of text.
        return new Rect2(Vector2.Zero, Size).Grow(HitPad).GrowIndividual(0, _padY, 0, _padY).HasPoint(point);
    }

    public override void _GuiInput(InputEvent e)
    {
        // Device -1 marks motion emulated from touch, so only real pointer motion counts as a
        // hover.
        if (e is InputEventMouseMotion { Device: not -1 })
            KeywordCards.Hover(this);
        else if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } b)
        {
            // The card opens on release, not press. The press is still consumed so it does not
            // reach controls underneath.
            if (!b.Pressed)
            {
                KeywordCards.Tap(this, false);
                CallDeferred(Control.MethodName.ReleaseFocus);  // a tapped link is not keyboard-navigable
            }

            AcceptEvent();
        }
        else if (e.IsActionPressed("ui_accept"))
        {
            KeywordCards.Tap(this, true);
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        var font = TextFont;
        var ink = TextColor;
        var h = font.GetHeight(FontSize);
        var oy = Style == KeywordStyle.Pill ? (Size.Y - h) / 2f : 0;
        var pillOx = Style == KeywordStyle.Pill ? PillPad.X : 1;

        if (Style == KeywordStyle.Pill)
        {
            // The pill box is created once and recoloured on each draw, so skin changes show
            // without rebuilding it.
            _pill ??= KeywordLook.Box(Colors.White, 0);
            _pill.BgColor = KeywordLook.Skin.Light ? KeywordLook.Skin.Inset : KeywordLook.Skin.FrameMid;
            if (_hot) _pill.BgColor = _pill.BgColor.Lerp(KeywordLook.RoleColor(Entry?.Role ?? "accent"), 0.16f);
            // The pill is centred vertically at its natural height, capped to Size.Y, so a taller
            // MinHeight does not stretch the capsule. The focus ring below repeats this same rect.
            var tall = new Rect2(0, Mathf.Max(0, (Size.Y - (h + PillPad.Y * 2)) / 2), Size.X, Mathf.Min(Size.Y, h + PillPad.Y * 2));
            // A radius of half the height makes fully round ends.
            _pill.SetCornerRadiusAll((int)(tall.Size.Y / 2));
            DrawStyleBox(_pill, tall);
        }
        else if (_hot)
        {
            DrawRect(new Rect2(-1, 0, Size.X + 2, Size.Y), new Color(ink, 0.12f));
        }

        var baseline = oy + font.GetAscent(FontSize);
        DrawString(font, new Vector2(pillOx, baseline), Shown, fontSize: FontSize, modulate: ink);

        if (Style != KeywordStyle.Pill)
        {
            // The dashed rule sits at least 2 px under the baseline, or 12% of the font size when
            // that is larger. It is clamped to Size.Y - 1 so it stays inside the control.
            var ruleAt = Mathf.Min(Size.Y - 1, baseline + Mathf.Max(2, FontSize * 0.12f));
            DrawDashedLine(new Vector2(1, ruleAt), new Vector2(Size.X - 1, ruleAt),
                new Color(ink, Style == KeywordStyle.OnChip ? 0.8f : 0.9f), 2, 2, true);
        }

        if (HasFocus())
        {
            _ring ??= new StyleBoxFlat { DrawCenter = false, AntiAliasing = true };
            _ring.BorderColor = KeywordLook.Skin.Accent;
            _ring.SetBorderWidthAll(2);
            var r = Style == KeywordStyle.Pill ? new Rect2(0, Mathf.Max(0, (Size.Y - (h + PillPad.Y * 2)) / 2), Size.X, Mathf.Min(Size.Y, h + PillPad.Y * 2)) : new Rect2(Vector2.Zero, Size);
            // The ring is grown by 3 px, so its radius is widened by 3 to stay concentric with the
            // pill.
            _ring.SetCornerRadiusAll(Style == KeywordStyle.Pill ? (int)(r.Size.Y / 2) + 3 : 5);
            DrawStyleBox(_ring, r.Grow(3));
        }
    }
}

/// Static helpers for keyword display (floors, etc).
public static class KeywordLook
{
    private const string Dir = "res://content/fonts";

    public static UiSkin Skin { get; private set; } = UiSkins.Default;

    public static void Use(UiSkin skin)
    {
        // Skipping an identical skin keeps the font cache and any open card intact.
        if (skin == Skin) return;
        Skin = skin;
        // Cached fonts carry the old skin's line trim, and open cards carry its colours, so both
        // are dropped.
        FontCache.Clear();
        KeywordCards.Close();
    }

    // Role accents - match training cars and theme.
    private static readonly Dictionary<string, Color> Roles = new()
    {
        ["speed"]   = new Color("2f7cf6"),
        ["stamina"] = new Color("e2484f"),
        ["power"]   = new Color("f08a1c"),
        ["guts"]    = new Color("e5559f"),
        ["focus"]   = new Color("2fae6b"),
        ["race"]    = new Color("7a4fd8"),
        ["style"]   = new Color("0f8fa8"),
        ["grade"]   = new Color("b8860b"),
        ["course"]  = new Color("5a6b8c"),
    };
    public static Color RoleColor(string role) => Roles.TryGetValue(role, out var c) ? c : Skin.Accent;

    /// The role colour run through the same readability guard as every other worn accent.
    public static Color RoleText(string role) => Readable(RoleColor(role));

    private static readonly Dictionary<string, Font> FontCache = new();

    public static Color Readable(Color c)
    {
        // The colour is pre-shifted toward the backdrop's opposite, then stepped until it meets
        // the contrast target.
        return Skin.Light ? Deepened(c.Darkened(0.25f)) : Lifted(c.Lightened(0.2f));
    }

    /// Dark skin: lighten until the colour clears 4.5:1 over Frame.Mid (at most 16 steps).
    private static Color Lifted(Color c)
    {
        // Each step lightens by a further 4%. After 16 steps the colour is returned even if it
        // still falls short of 4.5:1.
        for (int i = 0; i < 16 && CareerTheme.Contrast(c, Skin.FrameMid) < 4.5f; c = c.Lightened(0.04f), i++) {}
        return c;
    }

    /// Light skin: darken until the colour clears 4.55:1 over the darker of Frame.Mid
    /// and the light backdrop (at most 16 steps).
    private static Color Deepened(Color c)
    {
        // The guard checks against whichever of the two light backgrounds is darker, the harder
        // case for dark text. Because of the step cap, the result may still miss the target.
        var house = CareerTheme.Luminance(Skin.FrameMid) < CareerTheme.Luminance(CareerTheme.LightBackdropBottom)
            ? Skin.FrameMid : CareerTheme.LightBackdropBottom;
        for (int i = 0; i < 16 && CareerTheme.Contrast(c, house) < 4.55f; c = c.Darkened(0.04f), i++) {}
        return c;
    }

    public static Color ToneColor(Tone tone) => tone switch
    {
        Tone.Good => Readable(Skin.Good),
        Tone.Bad  => Readable(Skin.Bad),
        Tone.Dim  => Skin.Muted,
        _          => Skin.Ink,
    };

    // Fonts: the skin names a file or "file@wght" (a variable-font instance) for each
    // of its four roles; each is loaded once and cached until the next Use.
    public static Font Display => Load(Skin.Display);
    public static Font Label => Load(Skin.Label);
    public static Font LabelSemi => Load(Skin.LabelSemi);
    public static Font Data => Load(Skin.Data);

    private static Font Load(string spec)
    {
        // The cache is keyed by the full spec, so "file" and "file@wght" are separate entries.
        if (FontCache.TryGetValue(spec, out var f)) return f;
        var parts = spec.Split('@');
        // A missing file falls back to the engine's default font rather than null, so callers
        // always get a Font.
        f = GD.Load<Font>("res://content/fonts/" + parts[0])
            ?? ThemeDB.FallbackFont;
        // A weight or the skin's line trim wraps the font in a variation; the trim is
        // applied as negative top and bottom spacing.
        if (parts.Length > 1 || Skin.LineTrim != 0)
        {
            var fv = new FontVariation { BaseFont = f };
            if (parts.Length > 1)
                fv.VariationOpentype = new Godot.Collections.Dictionary { [TextServerManager.GetPrimaryInterface().NameToTag("wght")] = int.Parse(parts[1]) };
            // Negative top and bottom spacing trims the line box by LineTrim on each side.
            fv.SetSpacing(TextServer.SpacingType.Top, -Skin.LineTrim);
            fv.SetSpacing(TextServer.SpacingType.Bottom, -Skin.LineTrim);
            f = fv;
        }
        return FontCache[spec] = f;
    }

    /// (taps, shown, tap): on a phone-sized screen, the legible text floor and the touch
    /// floor expressed in this scene's pixels; (false, 0, 0) elsewhere.
    public static (bool Taps, int Shown, int Tap) Floors(Node node)
    {
        var window = node.GetWindow();
        var visible = node.GetViewport().GetVisibleRect().Size.Y;
        var dp = PhoneScreen.DevicePixels(window);
        // scale converts this scene's pixels to device-independent points: window height in device
        // pixels over the visible height. A zero visible height falls back to 1 so the division
        // can't blow up.
        var scale = visible > 0 ? window.Size.Y / dp / visible : 1f;
        // The screen height in points decides phone-ness. For example, a visible height of 720 at
        // scale 0.5 gives 360 points, which is below 600, so it counts as a phone.
        if (scale * visible >= PhoneBelowPoints)
            return (false, 0, 0);
        // The floors are divided by scale to turn points into scene pixels. At scale 0.5 the text
        // floor becomes 22 px and the tap floor 88 px. The tap floor is rounded up so the target
        // never falls short.
        var shown = (int)System.Math.Round(TextPoints / scale);
        var tap = (int)System.Math.Ceiling(TapPoints / scale);
        return (true, shown, tap);
    }

    public static StyleBoxFlat Box(Color fill, int radius, int padX = 0, int padY = 0)
    {
        var b = new StyleBoxFlat { BgColor = fill, AntiAliasing = true };
        b.SetCornerRadiusAll(radius);
        b.ContentMarginLeft = b.ContentMarginRight = padX;
        b.ContentMarginTop = b.ContentMarginBottom = padY;
        return b;
    }

    public const float PhoneBelowPoints = 600f;      // screens shorter than this count as phones
    public const float TextPoints = 11f;             // the floor no text goes below
    public const float TapPoints = 44f;              // the touch floor
}
