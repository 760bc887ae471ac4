using System;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// The career screens' look: skin colours, fonts, style boxes and the shared
/// Theme, plus the text and tap floors used when the window is phone-sized.
///
/// The COLOURS live on the active CareerSkin (CareerSkins), read here through one
/// accessor so every screen follows the skin without a call-site change.
public static class CareerTheme
{
    /// A window whose shorter side is under 600 points counts as a phone.
    public const float PhoneBelowPoints = 600f;

    /// The phone floors in points: text size and tap target height.
    public const float TextPoints = 11f;
    /// <summary>
    /// Tap targets get at least 44 points on a phone. TapFloor rounds up, so a target never lands
    /// below this.
    /// </summary>
    public const float TapPoints = 44f;

    /// <summary>
    /// Set only by UseWindow and Restore, so it describes the most recent screen passed to
    /// UseWindow.
    /// </summary>
    public static bool Phone { get; private set; }

    /// The phone floors in real pixels. Zero (not a phone) lifts nothing — the
    /// desktop numbers are never touched.
    public static int TextFloor { get; private set; }
    /// <summary>
    /// Both floors are whole pixels: TextFloor rounds to nearest, TapFloor rounds up.
    /// </summary>
    public static int TapFloor { get; private set; }

    /// Points per real pixel for the node's window right now.
    public static float PointsPerPixel(Node node)
    {
        // Combines the window's real pixel height, the visible viewport height and the device
        // pixel density to turn rendered pixels into points.
        Window window = node.GetWindow();
        float rendered = node.GetViewport().GetVisibleRect().Size.Y,
            device = PhoneScreen.DevicePixels(window);
        // A zero-height viewport would divide by zero, so it falls back to 1 point per pixel.
        return rendered > 0 ? window.Size.Y / device / rendered : 1f;
    }

    /// Sets the phone flag and floors from a screen's window and returns the
    /// previous values, to be handed back to Restore.
    public static (bool phone, int text, int tap) UseWindow(Node screen)
    {
        // Captured before the fields change so the caller can put back the outer screen's state.
        var before = (Phone, TextFloor, TapFloor);
        float perPixel = PointsPerPixel(screen);
        Vector2 window = screen.GetViewport().GetVisibleRect().Size;
        // Uses the shorter side, so a phone held either way counts. Example: at 0.5 points per
        // pixel, a 1000×2000 viewport gives 500 points, which is a phone.
        Phone = perPixel * Mathf.Min(window.X, window.Y) < PhoneBelowPoints;
        // At 0.5 points per pixel this gives 22 px text and an 88 px tap floor.
        TextFloor = Phone ? (int)Math.Round(TextPoints / perPixel) : 0;
        TapFloor = Phone ? (int)Math.Ceiling(TapPoints / perPixel) : 0;
        return before;
    }

    /// <summary>
    /// Takes the tuple UseWindow returned. Pair the two calls so floors from one screen do not leak
    /// into the next.
    /// </summary>
    public static void Restore((bool phone, int text, int tap) before) =>
        (Phone, TextFloor, TapFloor) = before;

    /// A font size, scaled by UiTheme and lifted to the career's text floor.
    public static int Size(int size) => Math.Max(UiTheme.Sized(size), TextFloor);

    /// A tap target height, lifted to the tap floor.
    public static int Tap(int height = 0) => Math.Max(height, TapFloor);

    /// Info glyph size floor: 24 points' worth of the tap floor on a phone, else 0.
    public static int InfoFloor =>
        Phone ? (int)Math.Ceiling(TapFloor * 24f / TapPoints) : 0;

    /// Picks the phone value on a phone, else the desktop one.
    public static T OnPhone<T>(T desktop, T phone) => Phone ? phone : desktop;

    // The colours below are read through the active skin.
    public static Color WindowFill => Skin.WindowFill;
    public static Color FrameDark => Skin.FrameDark;
    public static Color FrameLight => Skin.FrameLight;
    public static Color FrameMid => Skin.FrameMid;
    public static Color Inset => Skin.Inset;
    public static Color Ink => Skin.Ink;
    /// On a light skin the muted colour is darkened until it reads at 4.5:1 on the
    /// backdrop's bottom colour; memoised per skin because it is read every draw.
    private static CareerSkin _mutedSkin;
    private static Color _muted;
    public static Color Muted
    {
        get
        {
            if (!Skin.Light) return Skin.Muted;
            // The result is cached per skin instance, not per colour. A new skin object recomputes
            // it once, and dark skins skip the search entirely.
            if (!ReferenceEquals(_mutedSkin, Skin)) { _muted = LegibleOn(Skin.Muted, 4.5f, darken: true, LightBackdropBottom); _mutedSkin = Skin; }
            return _muted;
        }
    }
    public static Color Accent => Skin.Accent;
    public static Color OnAccent => Skin.OnAccent;
    public static Color Good => Skin.Good;
    public static Color Warn => Skin.Warn;
    public static Color Bad => Skin.Bad;
    /// The light skin's backdrop bottom, pale enough to take dark type.
    public static readonly Color LightBackdropBottom = new("cdd8ea");

    /// The page gradient behind a screen: pale blue-white on the light skin; on a
    /// dark skin the darkened window fill down to the dark frame colour.
    public static Color BackdropTop => Skin.Light
        ? new Color("e9eef7")
        : Skin.WindowFill.Darkened(0.28f);
    /// <summary>
    /// On a light skin this is the colour Muted and Legible test against, so changing it changes
    /// the stepped text colours.
    /// </summary>
    public static Color BackdropBottom => Skin.Light ? LightBackdropBottom : Skin.FrameDark;

    // The stat words.
    public static string StatWord(int i) => i switch
    {
        0 => GameText.Get("turn.stat.speed"),
        1 => GameText.Get("turn.stat.stamina"),
        2 => GameText.Get("turn.stat.power"),
        3 => GameText.Get("turn.stat.guts"),
        _ => GameText.Get("turn.stat.focus"),
    };
    /// <summary>
    /// Always five entries, indexed in the same order as StatWord and StatColors.
    /// </summary>
    public static string[] StatNames => Enumerable.Range(0, 5).Select(CareerScreenWords.StatName).ToArray();
    /// The short stat tags.
    public static string[] StatShort => Enumerable.Range(0, 5).Select(CareerScreenWords.StatShort).ToArray();
    /// <summary>
    /// Indexed by stat number 0–4, in the same order as StatWord.
    /// </summary>
    public static readonly Color[] StatColors =
    {
        new("2f7cf6"), // Speed  — blue
        new("e2484f"), // Stamina — red
        new("f08a1c"), // Power  — orange
        new("e5559f"), // Guts   — pink
        new("2fae6b"), // Focus  — green
    };

    /// <summary>
    /// Also the bond gauge colour when the gauge is full.
    /// </summary>
    public static readonly Color Gem = new("ffd23f");
    /// <summary>The colour of a small info row's label band.</summary>
    public static Color BandLabel => Accent;

    /// Named keyword values as KeywordArgs, each in the plain tone.
    public static KeywordArgs Args(params (string name, string text)[] values)
    {
        KeywordArgs args = new();
        // Later entries with the same name go to args.Set in order.
        foreach ((string name, string text) in values) args.Set(name, text, Tone.Plain);
        return args;
    }


    // Cast mood colours.
    public static Color MoodColor(TorsaTec.Sim.Mood m) => m switch
    {
        TorsaTec.Sim.Mood.Awful => new Color("8b5cf6"),
        TorsaTec.Sim.Mood.Bad => new Color("3b82f6"),
        TorsaTec.Sim.Mood.Normal => new Color("eab308"),
        TorsaTec.Sim.Mood.Good => new Color("f97316"),
        _ => new Color("ec4899"),
    };

    // Bond gauge colour: blue well below the training threshold, green within 20 of
    // it, orange at or over it, and the gem when the gauge is full.
    public static Color BondColor(int gauge, int bondTrainingAt, int max)
    {
        // Checked first, so a full gauge shows the gem even though it is also at or over the
        // training threshold.
        if (gauge >= max) return Gem;
        if (gauge >= bondTrainingAt) return new Color("ff8a1f");
        // With a threshold of 60, gauges 40–59 are green and anything under 40 is blue.
        return gauge >= bondTrainingAt - 20 ? new Color("5cc236") : new Color("3ba0f0");
    }

    // The 18 type colours.
    public static Color TypeColor(string type) => type switch
    {
        "fire" => new Color("f08030"),
        "water" => new Color("6890f0"),
        "grass" => new Color("78c850"),
        "electric" => new Color("f8d030"),
        "ice" => new Color("98d8d8"),
        "fighting" => new Color("c03028"),
        "poison" => new Color("a040a0"),
        "ground" => new Color("e0c068"),
        "flying" => new Color("a890f0"),
        "psychic" => new Color("f85888"),
        "bug" => new Color("a8b820"),
        "rock" => new Color("b8a038"),
        "ghost" => new Color("705898"),
        "dragon" => new Color("7038f8"),
        "dark" => new Color("705848"),
        "steel" => new Color("b8b8d0"),
        "fairy" => new Color("ee99ac"),
        _ => new Color("a8a878"),
    };

    // ══════════════════════════ legibility ══════════════════════════
    //
    // Colours used as TYPE rather than as a surface: each is stepped until it
    // reaches the wanted contrast ratio on the grounds it is painted over.

    /// A role colour as text: darkened on the light skin, lightened on a dark one,
    /// then made legible.
    public static Color Readable(Color c) =>
        Legible(Skin.Light ? c.Darkened(0.25f) : c.Lightened(0.2f));

    public static Color AccentText => Readable(Accent);
    /// <summary>
    /// Uses 4.55 rather than 4.5 so rounding in the stepped colour does not leave it just under the
    /// ratio.
    /// </summary>
    public static Color AccentFill => FillFor(Accent, OnAccent, 4.55f);
    public static Color GoodText => Readable(Good);
    public static Color WarnText => Readable(Warn);
    public static Color BadText => Readable(Bad);
    public static Color GoldText => Readable(Skin.First);

    /// A colour as text on the talk paper and its hover colour.
    public static Color OnPaper(Color c) =>
        LegibleOn(c.Darkened(0.25f), 4.5f, darken: true, TalkLook.Paper, TalkLook.Hover);

    /// A colour used as TYPE on a panel, stepped darker (light skin) or lighter
    /// (dark skin) until it reads at `ratio` (4.5:1 body text, 3:1 for large type)
    /// on the window fill, the inset and the backdrop or frame colour.
    public static Color Legible(Color c, float ratio = 4.5f) => Skin.Light
        ? LegibleOn(c, ratio, darken: true, Skin.WindowFill, Skin.Inset, LightBackdropBottom)
        : LegibleOn(c, ratio, false, Skin.WindowFill, Skin.Inset, Skin.FrameMid);

    /// A colour as text on a card, read only against the window fill and inset faces.
    public static Color LegibleOnCard(Color c, float ratio = 3f) =>
        LegibleOn(c, ratio, darken: Skin.Light, Skin.WindowFill, Skin.Inset);

    /// <summary>
    /// Steps c in 4% moves, at most 24 times, until it clears `ratio` plus 0.05 against every
    /// ground. If it still fails after 24 steps, the last colour is returned anyway. With no
    /// grounds, c is returned unchanged.
    /// </summary>
    public static Color LegibleOn(Color c, float ratio, bool darken, params Color[] on)
    {
        bool Reads(Color x)
        {
            // The 0.05 margin keeps a colour sitting exactly on the line from counting as
            // readable.
            foreach (Color g in on) if (Contrast(x, g) < ratio + 0.05f) return false;
            return true;
        }
        // Darkening is for pale grounds and lightening for dark ones. Passing the wrong direction
        // makes the contrast worse.
        for (int i = 0; i < 24 && !Reads(c); i++) c = darken ? c.Darkened(0.04f) : c.Lightened(0.04f);
        return c;
    }

    /// The better of the two inks over a fill: navy Ink or White.
    public static Color InkOn(Color c)
    {
        Color navy = new("1f2a44");
        // On a tie, navy wins.
        return Contrast(navy, c) >= Contrast(Colors.White, c) ? navy : Colors.White;
    }

    // WCAG 2.1 relative luminance and contrast ratio.
    public static float Luminance(Color c)
    {
        // sRGB channel to linear light: the linear part below 0.04045, the 2.4 power curve above
        // it.
        static float Lin(float v) => v <= 0.04045f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
        return 0.2126f * Lin(c.R) + 0.7152f * Lin(c.G) + 0.0722f * Lin(c.B);
    }

    public static float Contrast(Color a, Color b)
    {
        float la = Luminance(a), lb = Luminance(b);
        // The ratio runs from 1 (identical) to 21 (black on white), whichever argument is lighter.
        return (Mathf.Max(la, lb) + 0.05f) / (Mathf.Min(la, lb) + 0.05f);
    }

    // A signed number, written with an en dash for the minus.
    public static string Signed(int n) => n < 0 ? $"–{-n}" : $"+{n}";

    /// Navy ink on a bright fill, white on anything darker.
    public static Color TextOn(Color c) => c.Luminance > 0.6f ? new Color("1f2a44") : Colors.White;

    // ══════════════════════════ fonts ══════════════════════════
    //
    // The skin names the font file for each role; faces load from Dir and are cached.
    private const string Dir = "res://content/fonts";
    /// <summary>
    /// Each face is read on every access but loaded once per file through FontCache.
    /// </summary>
    public static Font Display => Load(Skin.Display);
    public static Font Label => Load(Skin.Label);
    public static Font LabelSemi => Load(Skin.LabelSemi);
    public static Font Data => Load(Skin.Data);
    public static Font DataMedium => Load(Skin.DataMedium);
    /// <summary>
    /// Keyed by file name only. The trim depends on the skin's LineTrim, so Use clears this when
    /// the skin changes.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Font> FontCache = new();

    private static Font Load(string file)
    {
        // Cache hits skip the trim, so a cached face keeps the LineTrim of the skin it was loaded
        // under.
        if (FontCache.TryGetValue(file, out Font cached)) return cached;
        // A missing file falls back to Godot's built-in font instead of null.
        Font font = GD.Load<Font>($"{Dir}/{file}") ?? ThemeDB.FallbackFont;
        if (Skin.LineTrim != 0)
        {
            // Trim the line box: LineTrim pixels off the top and bottom spacing.
            FontVariation trimmed = new() { BaseFont = font };
            // Negative spacing pulls the lines tighter. With LineTrim 3, each line loses 6 px of
            // height.
            trimmed.SetSpacing(TextServer.SpacingType.Bottom, -Skin.LineTrim);
            trimmed.SetSpacing(TextServer.SpacingType.Top, -Skin.LineTrim);
            font = trimmed;
        }
        // Caches the trimmed variation, so later reads get the same object.
        return FontCache[file] = font;
    }

    // ══════════════════════════ builders ══════════════════════════

    private static StyleBoxFlat Flat(Color fill, int radius, int padX, int padY) => new()
    {
        BgColor = fill,
        CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius,
        CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius,
        ContentMarginLeft = padX, ContentMarginRight = padX,
        ContentMarginTop = padY, ContentMarginBottom = padY,
        AntiAliasing = true,
    };

    /// A panel box: the window fill at the skin's radius, the skin's edge stripe
    /// (which pushes content in by its own width) and the skin's drop shadow.
    public static StyleBoxFlat Window(int padX = 14, int padY = 10, bool stripe = true)
    {
        // Padding is the base. The stripe adds its width on its own side, so with the left stripe
        // of width 6 and padX 14, left padding becomes 20.
        StyleBoxFlat box = Flat(WindowFill, Skin.Radius, padX, padY);
        // Only a skin that sets Stripe gets an edge stripe, and the border colour applies only on
        // that one side.
        if (stripe && Skin.Stripe is Side edge)
        {
            box.BorderColor = Skin.StripeColor;
            box.SetBorderWidth(edge, Skin.StripeWidth);
            box.SetContentMargin(edge, box.GetContentMargin(edge) + Skin.StripeWidth);
        }
        if (Skin.Shadow > 0)
        {
            // The darker shadow on dark skins keeps it visible against dark backdrops.
            box.ShadowColor = new Color(0, 0, 0, Skin.Light ? 0.18f : 0.45f);
            box.ShadowSize = Skin.Shadow;
            // Offset by half the shadow size downward, so the panel appears lit from above.
            box.ShadowOffset = new Vector2(0, Skin.Shadow / 2f);
        }
        return box;
    }

    /// A capsule box: role fill with an optional 2px outline, the skin radius capped
    /// at 6 unless overridden, and the skin's skew when `lean` is set; a `shadow` above 0 casts
    /// a shadow that many pixels wide, lit from above as the windows are.
    public static StyleBoxFlat Box(Color fill, Color? outline = null, int padX = 8, int padY = 2, bool lean = true, int? radius = null, int shadow = 0)
    {
        // Capsules use at most a 6 px radius. The 12 and 16 px panel radii would look round on
        // small chips.
        StyleBoxFlat box = Flat(fill, radius ?? Math.Min(Skin.Radius, 6), padX, padY);
        if (outline is Color o) { box.BorderColor = o; box.SetBorderWidthAll(2); }
        // A skin with Skew 0 gives no slant even when lean is set.
        if (lean) box.Skew = new Vector2(Skin.Skew, 0);
        if (shadow > 0) { box.ShadowColor = new Color(0, 0, 0, Skin.Light ? 0.18f : 0.45f); box.ShadowSize = shadow; box.ShadowOffset = new Vector2(0, shadow / 2f); }
        return box;
    }

    /// A mouse-transparent label with the given font, floored size and colour
    /// (Ink by default).
    public static Label Text(string text, Font font, int size, Color? color = null)
    {
        // Ignoring the mouse lets clicks reach the control underneath.
        Label l = new() { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", font);
        l.AddThemeFontSizeOverride("font_size", Size(size));
        l.AddThemeColorOverride("font_color", color ?? Ink);
        return l;
    }

    /// Shrinks the label's font size one pixel at a time until its text fits
    /// `width`, no lower than the floored `min`.
    public static void Fit(Label label, float width, int max, int min = 12)
    {
        // Reads the font already on the label, so set it before calling this.
        Font font = label.GetThemeFont("font");
        min = Size(min);
        // max is scaled and never below the floored min. If the text still overflows at min, it
        // stays at min.
        max = Math.Max(UiTheme.Sized(max), min);
        int size = max;
        // Width -1 measures the string unwrapped.
        while (size > min && font.GetStringSize(label.Text,
            width: -1f, fontSize: size).X > width) size--;
        label.AddThemeFontSizeOverride("font_size", size);
    }

    /// A role chip: a PanelContainer with a capsule fill that keeps its ink legible
    /// and a centred label, so the chip measures to its content.
    public static PanelContainer Chip(string text, Color fill, int size = 15, Color? ink = null, int padX = 8, Font font = null)
    {
        // An explicit ink is kept. The fill is stepped to suit the ink, not the other way round.
        Color chipInk = ink ?? TextOn(fill);
        PanelContainer chip = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        chip.AddThemeStyleboxOverride("panel", Box(FillFor(fill, chipInk, 4.55f), null, padX, 1));
        Label label = Text(text, font ?? Label, size, chipInk);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        chip.AddChild(label);
        return chip;
    }

    /// The Theme the career screens run on, cached per text floor and text scale:
    /// the label face as the default, panel, button and tooltip styles.
    public static Theme Build()
    {
        // The key leaves out the skin, so Use clears Themes on every skin change.
        if (Themes.TryGetValue((TextFloor, UiTheme.TextScale), out Theme cached)) return cached;
        Theme theme = new()
        {
            DefaultFont = LabelSemi,
            DefaultFontSize = Size(17),
        };
        // Colours and styles are read from the active skin when building, so the cached Theme
        // holds that skin's values.
        theme.SetColor("font_color", "Label", Ink);

        theme.SetStylebox("panel", "PanelContainer", Window());

        // Buttons: frame-mid capsules, an accent outline on hover, the accent fill
        // when pressed.
        StyleBoxFlat normal = Box(FrameMid, null, 14, 6);
        // On a light skin the hover darkens; on a dark skin it lightens, so hover stands out
        // either way.
        StyleBoxFlat hover = Box(Skin.Light ? FrameMid.Darkened(0.06f) : FrameMid.Lightened(0.15f), Accent, 14, 6);
        StyleBoxFlat pressed = Box(Accent, null, 14, 6);
        StyleBoxFlat disabled = Box(Skin.Light ? Inset : FrameMid.Darkened(0.4f), null, 14, 6);
        theme.SetStylebox("normal", "Button", normal);
        theme.SetStylebox("hover", "Button", hover);
        theme.SetStylebox("pressed", "Button", pressed);
        // Hover while pressed reuses the pressed box, so the accent fill does not flicker.
        theme.SetStylebox("hover_pressed", "Button", pressed);
        theme.SetStylebox("disabled", "Button", disabled);
        // An empty focus box hides the keyboard focus ring on buttons.
        theme.SetStylebox("focus", "Button", new StyleBoxEmpty());
        theme.SetFont("font", "Button", Label);
        theme.SetFontSize("font_size", "Button", Size(18));
        theme.SetColor("font_color", "Button", Ink);
        theme.SetColor("font_hover_color", "Button", Ink);
        theme.SetColor("font_focus_color", "Button", Ink);
        // Pressed text sits on the Accent fill, so it takes OnAccent rather than Ink.
        theme.SetColor("font_pressed_color", "Button", OnAccent);
        theme.SetColor("font_hover_pressed_color", "Button", OnAccent);
        theme.SetColor("font_disabled_color", "Button", Muted);

        // Tooltips: window fill outlined in the dark frame colour, Ink text.
        theme.SetStylebox("panel", "TooltipPanel", Box(WindowFill, FrameDark, 12, 8, false, 8));
        // Tooltip text uses Ink, the same ink as labels, over the WindowFill box.
        theme.SetColor("font_color", "TooltipLabel", Ink);
        theme.SetFont("font", "TooltipLabel", LabelSemi);
        theme.SetFontSize("font_size", "TooltipLabel", Size(15));

        // Stored under the floor and scale read at the start, so later changes build a new theme.
        Themes[(TextFloor, UiTheme.TextScale)] = theme;
        return theme;
    }

    /// The active skin (Broadcast by default).
    public static CareerSkin Skin { get; private set; } = CareerSkins.Default;

    // Built themes, keyed by text floor and text scale; cleared when the skin changes.
    private static readonly System.Collections.Generic.Dictionary<(int text, float scale), Theme> Themes = new();

    public static void Use(CareerSkin skin)
    {
        // Compared as records, so an equal skin counts as unchanged and keeps the caches.
        if (skin == Skin) return;
        Skin = skin;
        // Both caches depend on the skin: themes carry its colours, and fonts carry its files and
        // LineTrim.
        Themes.Clear();
        FontCache.Clear();
    }

    /// Steps a fill until `ink` (white by default) reads on it at `ratio`.
    public static Color FillFor(Color c, Color? ink = null, float ratio = 4.5f)
    {
        // Stepping direction comes from the ink: a light ink makes the fill darker and more
        // saturated, a dark ink lightens it. At most 40 steps; if still short, the last fill is
        // returned.
        Color fillInk = ink ?? Colors.White;
        // Uses 0.5 luminance as the split between light and dark ink, not the 0.6 used by TextOn.
        bool lift = Luminance(fillInk) > 0.5f;       // a light ink wants the colour darkened; a dark ink, lightened
        for (int i = 0; i < 40 && Contrast(fillInk, c) < ratio; i++)
            c = lift ? Color.FromHsv(c.H, Mathf.Min(1f, c.S + 0.05f), c.V * 0.97f, c.A)
                     : c.Lightened(0.04f);
        return c;
    }
}
