using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

/// <summary>
/// The look of the creator's tools — kept apart from the game's comic theme, because a
/// tool a creator stares at all afternoon must be quiet (ROADMAP §30.1).
/// </summary>
public static class DesignerTheme
{
    private static Theme _theme;

    public static readonly Color Backdrop = new("e9eef7");     // behind everything
    public static readonly Color Panel = new("ffffff");        // cards
    public static readonly Color Well = new("eef2f8");         // inputs, in-card areas
    public static readonly Color Line = new("d9e0ec");
    public static readonly Color Band = new("e4e9f2");         // alternating rows
    public static readonly Color Ink = new("1f2a44");
    public static readonly Color Soft = new("56658a");
    public static readonly Color Muted = new("8a94aa");
    public static readonly Color Accent = new("f0457a");       // the brand pink: actions, selection
    public static readonly Color AccentInk = new("c22a5c");    // the pink as text, where AA holds
    public static readonly Color Good = new("23a05a");
    public static readonly Color Warn = new("e07b10");
    public static readonly Color Bad = new("e0414f");
    public static readonly Color Gold = new("f2b600");

    public static Color GradeColor(Grade g) => g switch
    {
        Grade.S => new("e2484f"),
        Grade.A => new("f08a1c"),
        Grade.B => new("2fae6b"),
        Grade.C => new("2f7cf6"),
        Grade.D => new("7a6fd0"),
        Grade.E => new("8a94aa"),
        _ => new("b4bccb"),
    };

    /// <summary>A colour for each type; grey for any other.</summary>
    public static Color TypeColor(string type) => type switch
    {
        "normal" => new("a8a77a"), "fire" => new("ee8130"), "water" => new("6390f0"),
        "electric" => new("e5b800"), "grass" => new("7ac74c"), "ice" => new("6fc7c2"),
        "fighting" => new("c22e28"), "poison" => new("a33ea1"), "ground" => new("d4a74a"),
        "flying" => new("a98ff3"), "psychic" => new("f95587"), "bug" => new("a6b91a"),
        "rock" => new("b6a136"), "ghost" => new("735797"), "dragon" => new("6f35fc"),
        "dark" => new("705746"), "steel" => new("8f8fb0"), "fairy" => new("d685ad"),
        _ => new("8a94aa"),
    };

    /// <summary>
    /// Five stat colours, read by index; an index past 4 throws.
    /// </summary>
    public static readonly Color[] Stats =
    {
        new("2f7cf6"), new("e2484f"), new("f08a1c"), new("e5559f"), new("2fae6b"),
    };

    /// <summary>Dark text on a light chip, white on a dark one — the mascot chip's rule,
    /// now a one-liner (lessons §2.66).</summary>
    public static Color TextOn(Color c) => c.Luminance > 0.62f ? Ink : Colors.White;

    /// <summary>
    /// Off by default. When on, the fonts are loaded as MSDF vectors, so they stay crisp
    /// even when scaled up.
    /// </summary>
    public static bool Crisp { get; set; }

    private static readonly System.Collections.Generic.Dictionary<string, Font> Fonts = new();

    private static Font Load(string file)
    {
        // Fonts are cached by file name, so the first load fixes the Crisp choice for that file;
        // turning Crisp on later doesn't affect fonts already loaded.
        if (Fonts.TryGetValue(file, out var cached)) return cached;
        // A missing font file falls back to the engine's default font, so no text is ever drawn
        // without a font.
        var bitmap = GD.Load<Font>("res://content/fonts/" + file) ?? ThemeDB.FallbackFont;
        Font crisp;
        if (Crisp)
        {
            var vector = new FontFile { MultichannelSignedDistanceField = true, MsdfPixelRange = 14, MsdfSize = 64 };
            // If the MSDF load fails, the bitmap font is used instead.
            crisp = vector.LoadDynamicFont("res://content/fonts/" + file) == Error.Ok ? vector : bitmap;
        }
        else crisp = bitmap;
        // Trim the space above and below each line.
        var font = new FontVariation { BaseFont = crisp };
        // The spacing is set on the wrapper, so the cached base font is left as it is.
        font.SetSpacing(TextServer.SpacingType.Top, -3);
        font.SetSpacing(TextServer.SpacingType.Bottom, -3);
        // The trimmed wrapper is what gets cached and returned, so every caller shares one
        // FontVariation per file.
        return Fonts[file] = font;
    }

    /// <summary>The one theme every tool draws in, built once: the body font and ink, and flat
    /// boxes for buttons, inputs and popups.</summary>
    public static Theme Build()
    {
        if (_theme != null) return _theme;
        _theme = new Theme { DefaultFont = Medium, DefaultFontSize = 15 };
        foreach (var type in new[] { "Label", "Button", "LineEdit", "OptionButton", "CheckBox", "Tree", "ItemList", "PopupMenu" })
            _theme.SetColor("font_color", type, Ink);
        _theme.SetStylebox("normal", "Button", Box(Well, 6, 10, 5, Line));
        _theme.SetStylebox("hover", "Button", Box(Band, 6, 10, 5, Line));
        _theme.SetStylebox("pressed", "Button", Box(Line, 6, 10, 5, Accent));
        _theme.SetStylebox("normal", "LineEdit", Box(Well, 6, 8, 4, Line));
        _theme.SetStylebox("focus", "LineEdit", Box(Well, 6, 8, 4, Accent));
        _theme.SetStylebox("panel", "PopupMenu", Box(Panel, 8, 8, 6, Line));
        return _theme;
    }

    public static Font Display => Load("Kanit-BlackItalic.ttf");   // brand headings
    public static Font Bold => Load("Kanit-Bold.ttf");            // headings, buttons
    public static Font Semi => Load("Kanit-SemiBold.ttf");
    public static Font Medium => Load("Kanit-Medium.ttf");
    public static Font Mono => Load("ShareTechMono-Regular.ttf"); // numbers: rows must line up

    /// <summary>A flat card/pill/button look, built in code (the theme is one theme).</summary>
    public static StyleBoxFlat Box(Color fill, int radius = 8, int padX = 10, int padY = 6,
        Color? border = null, int borderWidth = 1)
    {
        var s = new StyleBoxFlat
        {
            BgColor = fill,
            CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius,
            ContentMarginLeft = padX, ContentMarginRight = padX,
            ContentMarginTop = padY, ContentMarginBottom = padY,
            AntiAliasing = true,
        };
        // The border applies only when a colour is passed; borderWidth is ignored without one.
        if (border is { } b) { s.BorderColor = b; s.SetBorderWidthAll(borderWidth); }
        return s;
    }

    /// <summary>An elevated card with the brand stripe down its edge.</summary>
    public static StyleBoxFlat Card(int pad = 14, bool stripe = true)
    {
        // Vertical padding is two less than horizontal: the default 14 gives 14 by 12.
        var s = Box(Panel, radius: 10, padX: pad, padY: pad - 2);
        if (stripe)
        {
            s.BorderColor = Accent;
            s.BorderWidthLeft = 5;
            // The margin is widened by the stripe's 5 px, so the content keeps the same gap from
            // the stripe that it has on the right.
            s.ContentMarginLeft = pad + 5;
        }
        // A faint shadow, moved 2 px down, lifts the card off the backdrop.
        s.ShadowColor = new Color(0.12f, 0.16f, 0.27f, 0.10f);
        s.ShadowSize = 4;
        s.ShadowOffset = new Vector2(0, 2);
        return s;
    }

    public static Label Text(string text, Font font, int size = 14, Color? color = null)
    {
        var label = new Label
        {
            Text = text,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color ?? Ink);
        return label;
    }

    /// <summary>
    /// Headings are always upper-case, 13 px, bold and in AccentInk, whatever case the text is
    /// passed in.
    /// </summary>
    public static Label Heading(string text) => Text(text.ToUpperInvariant(), Bold, 13, AccentInk);

    /// <summary>A small colour-filled pill with dark ink — the mascot chip's shape.</summary>
    public static PanelContainer Chip(string text, Color fill, int size = 13, Color? ink = null, int padX = 7)
    {
        // The chip ignores the mouse, so it takes no clicks or hover.
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", Box(fill, radius: 5, padX: padX, padY: 1));
        // Without an explicit ink, the text colour follows the fill's luminance through TextOn.
        var label = Text(text, Bold, size, ink ?? TextOn(fill));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(label);
        return panel;
    }

    /// <summary>The foot a check or trial panel shows its run in: a progress bar, a hint, and a box
    /// (hidden until a result) holding the verdict and the result rows, added to <paramref name="into"/>.</summary>
    public static (ProgressBar Progress, Label Hint, VBoxContainer Box, Label Verdict, VBoxContainer Results) ResultArea(Control into)
    {
        var progress = new ProgressBar { Visible = false, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 8) };
        into.AddChild(progress);
        var hint = Wrap("", Medium, 14, Soft);
        into.AddChild(hint);
        var box = new VBoxContainer { Visible = false };
        box.AddThemeConstantOverride("separation", 6);
        into.AddChild(box);
        var verdict = Wrap("", Semi, 16, Ink);
        box.AddChild(verdict);
        var results = new VBoxContainer();
        results.AddThemeConstantOverride("separation", 4);
        box.AddChild(results);
        return (progress, hint, box, verdict, results);
    }

    /// <summary>A wrapping left-aligned label the flow layout may break.</summary>
    public static Label Wrap(string text, Font font, int size, Color? color = null)
    {
        var label = Text(text, font, size, color);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // An 80 px minimum width keeps an autowrapping label from shrinking to nothing inside a
        // flow.
        label.CustomMinimumSize = new Vector2(80, 0);
        return label;
    }

    public static HFlowContainer Flow(int gap = 6)
    {
        var flow = new HFlowContainer();
        flow.AddThemeConstantOverride("h_separation", gap);
        flow.AddThemeConstantOverride("v_separation", gap);
        return flow;
    }

    /// <summary>An empty spacing shim for block rhythm.</summary>
    public static Control Gap(int w, int h = 0) =>
        new Control { CustomMinimumSize = new Vector2(w, h), MouseFilter = Control.MouseFilterEnum.Ignore };
}
