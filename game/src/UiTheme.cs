using System;
using System.Collections.Generic;
using TorsaTec.Career;
using TorsaTec.Art;
using Godot;

namespace TorsaTec.Game;

/// <summary>The game's designed UI toolkit: a chunky pixel-panel language drawn in code, so no
/// texture assets are needed. Every panel, button, tab, list, switch and caret comes from here, with
/// color words aliased onto the active skin's palette. Textures are 2px-per-cell pixel art.</summary>
public static class UiTheme
{
    /// <summary>UI pixel unit: 2 matches the chunky chrome alongside 20px+ type.</summary>
    public const int Px = 2;
    /// <summary>Alpha for "floating" overlays: modals, popouts, menus. One constant so every floating panel matches.</summary>
    public const float SoftAlpha = 0.93f;
    /// <summary>Alpha for dense reference surfaces, which must remain readable at every skin.</summary>
    public const float SolidAlpha = 0.94f;
    const string Dir = "res://content/fonts";

    /// <summary>Every skinnable surface resolves its palette and fonts through here; <see cref="Use"/> swaps it.</summary>
    public static UiSkin Skin { get; private set; } = UiSkins.Default;
    /// <summary>Shell presentation scale multiplying every registered base size. 1.0 is a no-op.</summary>
    public static float TextScale { get; private set; } = 1f;
    /// <summary>Scales a base size by the shell scale, with the growth capped at what a 24pt size would get.
    /// Markup's own sizes go through <see cref="Sized"/> too, so this is the whole pipeline.</summary>
    public static int Sized(int size) => TextScale == 1f || size <= 0 ? size : size + Mathf.RoundToInt(Math.Min(size, 24) * (TextScale - 1f));
    /// <summary>Swap the shell's presentation scale, dropping the cached theme so it is rebuilt at the new scale.</summary>
    public static void UseTextScale(float scale) { if (scale == TextScale) return; TextScale = scale; _theme = null; }
    /// <summary>Swap the shell's skin, dropping the cached theme, textures and fonts so they are rebuilt.
    /// No-op when the skin is already current.</summary>
    public static void Use(UiSkin skin) { if (skin == Skin) return; Skin = skin; _theme = null; Textures.Clear(); FontCache.Clear(); }

    // Every surface reads the active skin LIVE: these alias properties (never a snapshot) are what let
    // the theme rebuild recolour instantly.
    public static Color WindowFill => Skin.WindowFill;
    public static Color FrameDark => Skin.FrameDark;
    public static Color FrameLight => Skin.FrameLight;
    public static Color FrameMid => Skin.FrameMid;
    public static Color Inset => Skin.Inset;
    public static Color Ink => Skin.Ink;
    public static Color Muted => Skin.Muted;
    public static Color Gold => Skin.Accent;
    public static Color OnAccent => Skin.OnAccent;
    /// <summary>Semantic accents: podium places, traffic lights and the like. Distinct hues, never
    /// clamped; text use goes through <see cref="Readable"/>.</summary>
    public static Color First => Skin.First;
    public static Color Silver => Skin.Silver;
    public static Color Bronze => Skin.Bronze;
    public static Color Good => Skin.Good;
    public static Color Warn => Skin.Warn;
    public static Color Bad => Skin.Bad;
    /// <summary>A legible text-use version of an accent (4.5:1 on the window/inset faces), keeping its hue.</summary>
    public static Color Readable(Color c) => Legible(Skin.Light ? c.Darkened(0.4f) : c.Lightened(0.35f));
    /// <summary>The accent as a BACKGROUND carrying OnAccent text: the pill fill, not a text color.</summary>
    public static Color AccentFill => CareerTheme.FillFor(Gold, OnAccent, 4.55f);
    /// <summary>Legible over the active skin's real faces: lifted over its dark window, shaded over its light one.</summary>
    public static Color Legible(Color c, float ratio = 4.5f) => CareerTheme.LegibleOn(c, ratio, Skin.Light, Skin.WindowFill, Skin.Inset);

    static readonly Dictionary<string, Font> FontCache = new();
    public static Font Display => Load(Skin.Display);
    public static Font Label => Load(Skin.Label);
    public static Font LabelSemi => Load(Skin.LabelSemi);
    public static Font Data => Load(Skin.Data);
    public static Font DataMedium => Load(Skin.DataMedium);
    /// <summary>The interface's literal pixel face at every size.</summary>
    public static Font Message => Load("DotGothic16-Regular.ttf");

    /// <summary>Load a skin font spec: the file, an optional "@wght" weight pinned for a variable font,
    /// and the skin's negative vertical trim applied through a cached FontVariation (never mutating the
    /// shared loaded resource).</summary>
    static Font Load(string spec)
    {
        // The cache is keyed by the raw spec string. The trim baked into the cached font is
        // whatever the skin held on first load, which is why Use clears this cache.
        if (FontCache.TryGetValue(spec, out Font cached)) return cached;
        string[] parts = spec.Split('@');
        // A missing file falls back to the engine's default font instead of returning null. Trim
        // and weight then wrap that fallback.
        Font f = GD.Load<Font>("res://content/fonts/" + parts[0]) ?? ThemeDB.FallbackFont;
        // A plain font with no weight and zero trim is returned as loaded. A FontVariation wrapper
        // is built only when something has to change.
        if (parts.Length > 1 || Skin.LineTrim != 0)
        {
            var v = new FontVariation { BaseFont = f };
            if (parts.Length > 1)
            {
                Godot.Collections.Dictionary opentype = new();
                // The text after '@' must be an integer, for example "Face.ttf@600" pins weight
                // 600. A non-numeric suffix makes int.Parse throw.
                opentype[TextServerManager.GetPrimaryInterface().NameToTag("wght")] = int.Parse(parts[1]);
                v.VariationOpentype = opentype;
            }
            // The skin's vertical trim shrinks every glyph's own line box top and bottom.
            v.SetSpacing(TextServer.SpacingType.Top, -Skin.LineTrim);
            v.SetSpacing(TextServer.SpacingType.Bottom, -Skin.LineTrim);
            f = v;
        }
        return FontCache[spec] = f;
    }

    // ---------------------------------------------------------------- pixel art

    static readonly Dictionary<string, Texture2D> Textures = new();

    public static StyleBox Window(float alpha = SolidAlpha, int padX = 10, int padY = 6)
    {
        // The alpha is part of the cache key, so each distinct alpha gets its own texture. The
        // three-cell edge keeps the rounded corner pixels out of the stretched centre.
        if (Skin.Pixel) return Frame($"window{alpha}", new[]
        {
            "..DDDD..", ".DLLLLD.", "DLMMMMLD", "DLMFFMLD",
            "DLMFFMLD", "DLMMMMLD", ".DLLLLD.", "..DDDD..",
        }, new() { ['D'] = FrameDark, ['L'] = FrameLight, ['M'] = FrameMid, ['F'] = new Color(WindowFill, alpha) }, 3, padX, padY);
        return FlatWindow(alpha, padX, padY);
    }

    /// <summary>A bezel nine-slice; `top` > `fill` is the recessed-bottom used for tabs/buttons.</summary>
    public static StyleBox Box(Color fill, Color top, Color? outline = null, int padX = 8, int padY = 3, int border = 2)
    {
        // Fill, top and outline are all in the key, so every colour combination is cached as a
        // separate texture. A null outline adds nothing to the key and maps to FrameDark.
        if (Skin.Pixel) return Frame($"box{fill.ToHtml()}{top.ToHtml()}{outline?.ToHtml()}", new[]
        {
            ".DDDD.", "DTTTTD", "DFFFFD", "DFFFFD", "DSSSSD", ".DDDD.",
        }, new() { ['D'] = outline ?? FrameDark, ['T'] = top, ['F'] = fill, ['S'] = fill.Darkened(0.25f) }, 2, padX, padY);
        return FlatBox(fill, outline, padX, padY, border);
    }

    /// <summary>Gold corners over bare bg: the keyboard/gamepad focus ring.</summary>
    public static StyleBox Focus()
    {
        if (Skin.Pixel) return Frame("focus", new[]
        {
            ".GGGG.", "GG..GG", "G....G", "G....G", "GG..GG", ".GGGG.",
        }, new() { ['G'] = Gold }, 2, 0, 0);
        // DrawCenter is false, so only the gold ring is drawn and the focused control shows
        // through. The corner radius is capped at 8 so large skin radii do not turn the ring into
        // a blob.
        return Flat(new Color(0, 0, 0, 0), 0, 0, Mathf.Min(Skin.Radius, 8), Gold, 2, center: false);
    }


    /// <summary>
    /// Every side shares the same border width, radius and padding. Callers needing one-sided
    /// borders adjust the result afterwards, as FlatWindow does.
    /// </summary>
    static StyleBoxFlat Flat(Color fill, int padX, int padY, int radius, Color border, int width, bool center = true) => new()
    {
        BgColor = fill, DrawCenter = center,
        BorderColor = border, BorderWidthLeft = width, BorderWidthRight = width, BorderWidthTop = width, BorderWidthBottom = width,
        CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius,
        ContentMarginLeft = padX, ContentMarginRight = padX, ContentMarginTop = padY, ContentMarginBottom = padY, AntiAliasing = true,
    };

    /// <summary>
    /// This is the non-pixel window. The extra 4/3 padding makes up for the pixel frame's edge
    /// margin, so content sits about the same on both paths.
    /// </summary>
    static StyleBox FlatWindow(float alpha, int padX, int padY)
    {
        // A floating panel stays solid on the light skins even at translucent call sites.
        if (Skin.Light && alpha < SolidAlpha) alpha = Mathf.Max(alpha, 0.8f);
        var s = Flat(new Color(WindowFill, alpha), padX + 4, padY + 3, Skin.Radius, FrameMid, Skin.Border);
        // A striped skin replaces the all-round border with one accent edge. The content margin on
        // that side grows by the stripe width so text never sits on the stripe.
        if (Skin.Stripe is { } side)
        {
            s.BorderColor = Skin.StripeColor;
            s.SetBorderWidthAll(0);
            s.SetBorderWidth(side, Skin.StripeWidth);
            s.SetContentMargin(side, s.GetContentMargin(side) + Skin.StripeWidth);
        }
        if (Skin.Shadow > 0)
        {
            s.ShadowColor = new Color(0, 0, 0, Skin.Light ? 0.22f : 0.4f);
            s.ShadowSize = Skin.Shadow;
            // The shadow is pushed down by half its size, which reads as light from above. With
            // Shadow 8 the offset is 4px.
            s.ShadowOffset = new Vector2(0, Skin.Shadow / 2f);
        }
        return s;
    }

    static StyleBox FlatBox(Color fill, Color? outline, int padX, int padY, int border)
    {
        // With no outline the border width is 0, and the border colour just mirrors the fill. The
        // radius is capped at 6 so small boxes stay box-shaped.
        var s = Flat(fill, padX + 2, padY + 1, Mathf.Min(Skin.Radius, 6), outline ?? fill, outline != null ? border : 0);
        s.Skew = new Vector2(Skin.Skew, 0);
        return s;
    }

    /// <summary>
    /// Each art character is one Px-sized cell. Characters missing from the colour map, such as
    /// '.', stay transparent.
    /// </summary>
    static StyleBoxTexture Frame(string key, string[] art, Dictionary<char, Color> colors, int edge, int padX, int padY)
    {
        if (!Textures.TryGetValue(key, out Texture2D tex))
        {
            int w = art[0].Length, h = art.Length;
            var img = Image.CreateEmpty(w * Px, h * Px, false, Image.Format.Rgba8);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (colors.TryGetValue(art[y][x], out Color c)) img.FillRect(new Rect2I(x * Px, y * Px, Px, Px), c);
            tex = Textures[key] = ImageTexture.CreateFromImage(img);
        }
        // With edge 3 and Px 2, the nine-slice margin is 6px and each content margin gains 3px.
        // Window's padX of 10 therefore gives 13px.
        int m = edge * Px;
        return new StyleBoxTexture
        {
            Texture = tex,
            TextureMarginLeft = m, TextureMarginRight = m, TextureMarginTop = m, TextureMarginBottom = m,
            ContentMarginLeft = padX + m / 2, ContentMarginRight = padX + m / 2,
            ContentMarginTop = padY + m / 2, ContentMarginBottom = padY + m / 2,
        };
    }

    /// <summary>2px pixel icons on transparent: the bar's play/pause/restart and the nav keys.
    /// White-on-clear so they can tint Gold/Muted.</summary>
    static readonly Dictionary<string, string[]> IconArt = new()
    {
        ["play"] = new[] { "WW......", "WWWW....", "WWWWWW..", "WWWWWWWW", "WWWWWWWW", "WWWWWW..", "WWWW....", "WW......" },
        ["pause"] = new[] { "WWW..WWW", "WWW..WWW", "WWW..WWW", "WWW..WWW", "WWW..WWW", "WWW..WWW", "WWW..WWW", "WWW..WWW" },
        ["restart"] = new[] { "..WWWW.W", ".W....WW", "W....WWW", "W.......", "W.......", "W......W", ".W....W.", "..WWWW.." },
        ["dice"] = new[] { "WWWWWWWW", "W.WWWW.W", "WWWWWWWW", "WWW..WWW", "WWW..WWW", "WWWWWWWW", "W.WWWW.W", "WWWWWWWW" },
        ["flag"] = new[] { "WWWWWWW.", "WW.WW.W.", "WWWWWWW.", "W.WW.WW.", "WWWWWWW.", "W.......", "W.......", "W......." },
        ["camera"] = new[] { "WW.WW...", "WW.WW...", "........", "WWWWW..W", "WWWWW.WW", "WWWWWWWW", "WWWWW.WW", "WWWWW..W" },
        ["follow"] = new[] { "..WWWW..", ".W....W.", "W..WW..W", "W.WWWW.W", "W.WWWW.W", "W..WW..W", ".W....W.", "..WWWW.." },
        ["close"] = new[] { "WW....WW", "WWW..WWW", ".WWWWWW.", "..WWWW..", "..WWWW..", ".WWWWWW.", "WWW..WWW", "WW....WW" },
    };

    public static Texture2D Icon(string name)
    {
        string key = "icon" + name;
        if (Textures.TryGetValue(key, out Texture2D t)) return t;
        // An unknown icon name throws KeyNotFoundException rather than returning a blank texture.
        string[] art = IconArt[name];
        var img = Image.CreateEmpty(art[0].Length * Px, art.Length * Px, false, Image.Format.Rgba8);
        for (int y = 0; y < art.Length; y++)
            for (int x = 0; x < art[0].Length; x++)
                if (art[y][x] == 'W') img.FillRect(new Rect2I(x * Px, y * Px, Px, Px), Colors.White);
        return Textures[key] = ImageTexture.CreateFromImage(img);
    }

    static Texture2D Switch(bool on, bool disabled)
    {
        // The key holds only the on/disabled state. Colours come from the skin, so this cache
        // relies on Use clearing Textures.
        string key = $"switch{on}{disabled}";
        if (Textures.TryGetValue(key, out Texture2D t)) return t;

        string[] art = on ? new[]
        {
            // 16x7: a filled gold body with the knob on the right as an inset mark.
            ".DDDDDDDDDDDDDD.",
            "DGGGGGGGGDWWWWWD",
            "DGGGGGGGGDWWWWWD",
            "DGGGGGGGGDWWWWWD",
            "DGGGGGGGGDWWWWWD",
            "DGGGGGGGGDSSSSSD",
            ".DDDDDDDDDDDDDD.",
        } : new[]
        {
            // Off: the knob on the left, the track an empty inset face.
            ".DDDDDDDDDDDDDD.",
            "DKKKKKDIIIIIIIID",
            "DKKKKKDIIIIIIIID",
            "DKKKKKDIIIIIIIID",
            "DKKKKKDIIIIIIIID",
            "DSSSSSDIIIIIIIID",
            ".DDDDDDDDDDDDDD.",
        };
        var colors = new Dictionary<char, Color>
        {
            ['D'] = FrameDark,
            ['G'] = Gold,
            ['W'] = on ? OnAccent : Ink, // the fill's crisp inner mark
            ['K'] = FrameLight,          // the knob highlight
            ['I'] = Inset,               // the empty track face
            ['S'] = on ? FrameLight : FrameMid, // one-notch shadow
        };
        // The keys are copied into a list first, because assigning to a Dictionary while
        // enumerating it throws. Disabled parts are blended 55% toward the window fill so they
        // recede without changing hue.
        if (disabled)
            foreach (char c in new List<char>(colors.Keys))
                colors[c] = colors[c].Lerp(WindowFill, .55f);

        // The smooth path reuses the already-dimmed colours, so disabled switches fade the same
        // way in both styles.
        if (!Skin.Pixel) return Textures[key] = SmoothSwitch(colors['G'], colors['K'], colors['I'], colors['W'], colors['D'], on);
        var img = Image.CreateEmpty(art[0].Length * Px, art.Length * Px, false, Image.Format.Rgba8);
        for (int y = 0; y < art.Length; y++)
            for (int x = 0; x < art[0].Length; x++)
                if (colors.TryGetValue(art[y][x], out Color c)) img.FillRect(new Rect2I(x * Px, y * Px, Px, Px), c);

        return Textures[key] = ImageTexture.CreateFromImage(img);
    }

    /// <summary>The skin's switch as a smooth, anti-aliased capsule knob: geometry is 4x-supersampled
    /// with premultiplied alpha so edges blend cleanly. The pixel skins keep their art above; both
    /// paths share the same colors.</summary>
    static Texture2D SmoothSwitch(Color onFill, Color offKnob, Color offFill, Color onKnob, Color outline, bool on)
    {
        // The texture is 32×16. The capsule's spine runs from x=8 to x=24 at y=8, and the knob
        // centre sits at either end of that spine.
        const int W = 32, H = 16;
        var img = Image.CreateEmpty(W, H, false, Image.Format.Rgba8);
        float r = 7f, cx = on ? 24f : 8f;
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                Color acc = new(0, 0, 0, 0);
                for (int sy = 0; sy < 4; sy++)
                    for (int sx = 0; sx < 4; sx++)
                    {
                        float px = x + (sx + .5f) / 4f, py = y + (sy + .5f) / 4f;
                        // The distance is measured to the nearest spine point, which gives a
                        // stadium shape. The bands are: knob under 5px from its own centre, fill
                        // under 6, rim under 7.5, and clear beyond that.
                        float clx = Mathf.Clamp(px, 8f, 24f), d = new Vector2(px - clx, py - 8f).Length();
                        Color c = new Vector2(px - cx, py - 8f).Length() < r - 2f ? on ? onKnob : offKnob
                            : d < r - 1f ? on ? onFill : offFill
                            : d < r + .5f ? on ? onFill.Darkened(.2f) : outline
                            : new Color(0, 0, 0, 0);
                        // Colour is weighted by alpha before summing. Otherwise transparent
                        // samples would darken the edge toward black.
                        acc += new Color(c.R * c.A, c.G * c.A, c.B * c.A, c.A); // premultiply per sample
                    }
                // There are 16 samples per pixel, so coverage is the summed alpha divided by 16.
                // Dividing colour by acc.A undoes the premultiply, and the a > 0 check avoids
                // dividing by zero.
                float a = acc.A / 16f;
                if (a > 0) img.SetPixel(x, y, new Color(acc.R / acc.A, acc.G / acc.A, acc.B / acc.A, a));
            }
        return ImageTexture.CreateFromImage(img);
    }

    // ---------------------------------------------------------------- theme

    static Theme _theme;

    /// <summary>One styling program for the whole app: designed chrome + skin fonts + palette colors.</summary>
    public static Theme Build()
    {
        if (_theme != null) return _theme;
        // The theme is cached before it is filled in. Only UseTextScale and Use reset it, so
        // palette reads here are frozen until one of those runs.
        var t = _theme = new Theme { DefaultFont = LabelSemi, DefaultFontSize = Sized(17) };

        t.SetColor("font_color", "Label", Ink);
        t.SetStylebox("panel", "PanelContainer", Window());
        // Pressed buttons use the accent pill, which is why their text colours switch to OnAccent
        // below.
        StyleBox btn = Box(FrameMid, FrameMid.Lightened(.25f)), hover = Box(FrameMid.Lightened(.15f), FrameMid.Lightened(.4f)),
            press = Box(AccentFill, AccentFill.Lightened(.5f)), disabled = Box(FrameMid.Darkened(.4f), FrameMid.Darkened(.2f));
        foreach (string cls in new[] { "Button", "OptionButton" })
        {
            t.SetStylebox("normal", cls, btn);
            t.SetStylebox("hover", cls, hover);
            t.SetStylebox("pressed", cls, press);
            t.SetStylebox("hover_pressed", cls, press);
            t.SetStylebox("disabled", cls, disabled);
            t.SetStylebox("focus", cls, Focus());
            t.SetFont("font", cls, Label);
            t.SetFontSize("font_size", cls, Sized(17));
            t.SetColor("font_color", cls, Ink);
            t.SetColor("font_hover_color", cls, Ink);
            t.SetColor("font_focus_color", cls, Ink);
            // On the accent fill (every pressed/toggled button) the text inverts to OnAccent.
            t.SetColor("font_pressed_color", cls, OnAccent);
            t.SetColor("font_hover_pressed_color", cls, OnAccent);
            t.SetColor("font_disabled_color", cls, Muted);
            // An icon button's glyph follows the text color.
            t.SetColor("icon_normal_color", cls, Ink);
            t.SetColor("icon_pressed_color", cls, OnAccent);
            t.SetColor("icon_hover_pressed_color", cls, OnAccent);
        }

        // CheckBox is its own widget: "<switch> <caption>" with pad-free clear boxes, state read
        // through the switch icon, and a faint highlight on hover.
        var flat = new StyleBoxEmpty { ContentMarginLeft = 4, ContentMarginRight = 4, ContentMarginTop = 2, ContentMarginBottom = 2 };
        var hov = new StyleBoxFlat { BgColor = new Color(FrameLight, .12f), ContentMarginLeft = 4, ContentMarginRight = 4, ContentMarginTop = 2, ContentMarginBottom = 2 };
        t.SetStylebox("normal", "CheckBox", flat);
        t.SetStylebox("hover", "CheckBox", hov);
        t.SetStylebox("pressed", "CheckBox", flat);
        t.SetStylebox("hover_pressed", "CheckBox", hov);
        t.SetStylebox("disabled", "CheckBox", flat);
        t.SetStylebox("focus", "CheckBox", Focus());
        // The switch textures serve as the CheckBox icons, so the check state is shown by the
        // switch itself, not by a tick mark.
        t.SetIcon("checked", "CheckBox", Switch(true, false));
        t.SetIcon("unchecked", "CheckBox", Switch(false, false));
        t.SetIcon("checked_disabled", "CheckBox", Switch(true, true));
        t.SetIcon("unchecked_disabled", "CheckBox", Switch(false, true));
        t.SetConstant("h_separation", "CheckBox", 8);
        t.SetFont("font", "CheckBox", Label);
        t.SetFontSize("font_size", "CheckBox", Sized(17));
        // Unchecked captions use the lighter FrameLight colour and checked ones use Ink, so the
        // caption's contrast also follows the state.
        foreach (string c in new[] { "font_color", "font_hover_color", "font_focus_color" }) t.SetColor(c, "CheckBox", FrameLight);
        foreach (string c in new[] { "font_pressed_color", "font_hover_pressed_color" }) t.SetColor(c, "CheckBox", Ink);
        t.SetColor("font_disabled_color", "CheckBox", Muted);

        // The menu panel is solid and uses a tighter 4px pad, so item rows fit close to the frame.
        t.SetStylebox("panel", "PopupMenu", Window(SolidAlpha, 4, 4));
        t.SetStylebox("hover", "PopupMenu", Box(FrameMid.Lightened(.15f), FrameMid.Lightened(.4f), null, 4, 2));
        t.SetFont("font", "PopupMenu", Label);
        t.SetFontSize("font_size", "PopupMenu", Sized(17));
        t.SetColor("font_color", "PopupMenu", FrameLight);
        t.SetColor("font_hover_color", "PopupMenu", Ink);

        t.SetStylebox("normal", "LineEdit", Box(Inset, Inset.Darkened(.3f), FrameMid));
        t.SetStylebox("focus", "LineEdit", Focus());
        t.SetFont("font", "LineEdit", Data);
        t.SetFontSize("font_size", "LineEdit", Sized(15));
        t.SetColor("font_color", "LineEdit", Ink);
        t.SetColor("caret_color", "LineEdit", Gold);
        t.SetColor("selection_color", "LineEdit", new Color(Gold, .35f));

        t.SetStylebox("panel", "TooltipPanel", Window(SolidAlpha, 8, 4));
        t.SetFont("font", "TooltipLabel", DataMedium);
        t.SetFontSize("font_size", "TooltipLabel", Sized(13));
        t.SetColor("font_color", "TooltipLabel", Ink);

        t.SetStylebox("separator", "VSeparator", new StyleBoxLine { Color = FrameMid, Thickness = 2, Vertical = true });
        t.SetConstant("separation", "VSeparator", 12);

        t.SetStylebox("background", "ProgressBar", new StyleBoxFlat { BgColor = Inset, BorderColor = FrameDark, BorderWidthBottom = 1, BorderWidthTop = 1, BorderWidthLeft = 1, BorderWidthRight = 1 });
        return t;
    }

    /// <summary>The committal filled pill: accent fill over the window, OnAccent text.
    /// Hover = slightly darker fill with a stronger highlight rim.</summary>
    public static void Accent(Button b)
    {
        // Pressed reuses the normal box, so the pill does not flash when clicked. Only hover
        // changes it, with a darker fill and a brighter rim.
        var n = Box(AccentFill, AccentFill.Lightened(.5f));
        var h = Box(AccentFill.Darkened(.07f), AccentFill.Lightened(.6f));
        b.AddThemeStyleboxOverride("normal", n);
        b.AddThemeStyleboxOverride("hover", h);
        b.AddThemeStyleboxOverride("pressed", n);
        b.AddThemeStyleboxOverride("hover_pressed", h);
        foreach (string c in new[] { "font_color", "font_hover_color", "font_focus_color", "font_pressed_color", "font_hover_pressed_color" })
            b.AddThemeColorOverride(c, OnAccent);
        foreach (string c in new[] { "icon_normal_color", "icon_hover_color", "icon_pressed_color", "icon_hover_pressed_color" })
            b.AddThemeColorOverride(c, OnAccent);
    }

    /// <summary>
    /// The size given here is a base size and always goes through Sized. Callers must not pre-scale
    /// it, or the scale would be applied twice.
    /// </summary>
    public static Label Text(string text, Font font, int size, Color? color = null)
    {
        var l = new Label { Text = text };
        l.AddThemeFontOverride("font", font);
        l.AddThemeFontSizeOverride("font_size", Sized(size));
        l.AddThemeColorOverride("font_color", color ?? Ink);
        return l;
    }
}
