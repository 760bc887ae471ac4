/*
 * Builds the menu widgets and styleboxes from the active skin and font set. The color, radius and
 * font properties read through to UiTheme, CareerTheme and the skin on every access, so each
 * widget takes whatever look is current when it is created. The factories build on each other.
 * Text underlies every label helper, ChipBox underlies Chip and Key, and Key plus Caps make up
 * each Hints entry. Two static dictionaries cache derived resources: spaced faces keyed by (font,
 * spacing), and icon textures keyed by name. Every helper except Bar sets its controls' mouse
 * filter to Ignore, so this decoration passes input through to what lies beneath.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Design;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// One shared dialect for the menus, built on the game's UiTheme: every surface is a
/// base panel with a soft shadow, every control shares a corner radius, faces
/// flip between the dark and light skins, and status colors always mean the same thing.
/// </summary>
public static class MenuStyle
{
    /// <summary>
    /// Every color and shape property below is an expression-bodied getter through this, so nothing
    /// is captured: switching the skin changes the values returned by the next read.
    /// </summary>
    public static UiSkin Skin => UiTheme.Skin;

    /// <summary>
    /// These are plain pass-throughs to the current skin's frame, ink and accent colors, re-read on
    /// each access.
    /// </summary>
    public static Color Fill => Skin.WindowFill;
    public static Color Dark => Skin.FrameDark;
    public static Color Light => Skin.FrameLight;
    public static Color Mid => Skin.FrameMid;
    public static Color Inset => Skin.Inset;
    public static Color Ink => Skin.Ink;
    public static Color Muted => Skin.Muted;
    public static Color Accent => Skin.Accent;
    public static Color OnAccent => Skin.OnAccent;
    /// <summary>
    /// The accent fill comes from UiTheme, while the accent and status text colors below come from
    /// CareerTheme rather than the skin.
    /// </summary>
    public static Color AccentFill => UiTheme.AccentFill;
    public static Color AccentText => CareerTheme.AccentText;
    public static Color GoodText => CareerTheme.GoodText;
    public static Color WarnText => CareerTheme.WarnText;
    public static Color BadText => CareerTheme.BadText;
    public static Color Stripe => Skin.StripeColor;

    /// Mode navy: deep on light skins, the dark frame on dark ones.
    public static Color Navy => Skin.Light ? new Color("1f2a44") : Skin.FrameDark;

    /// Horizontal slant of the skin's chips; upright skins stay square.
    public static float Lean => Skin.Skew;

    /// <summary>
    /// Corners are floored at 8, so a skin radius of 4 still yields 8 here, while a skin radius of
    /// 12 passes through unchanged.
    /// </summary>
    public static int Radius => Math.Max(8, Skin.Radius);

    /// Faces of the current UiTheme.
    public static Font Display => UiTheme.Display;
    /// <summary>
    /// Like the colors, these faces are re-read from UiTheme on each access.
    /// </summary>
    public static Font Label => UiTheme.Label;
    public static Font Semi => UiTheme.LabelSemi;
    public static Font Data => UiTheme.Data;
    public static Font DataMedium => UiTheme.DataMedium;
    public static Font Message => UiTheme.Message;

    /// Glyph-spaced variations of a face, cached per (font, spacing) so each one is
    /// built only once.
    static readonly Dictionary<(Font, int), Font> Spaced = new();

    /// <summary>
    /// The cache lookup comes first, so repeated calls with the same face and spacing return the
    /// identical Font object instead of building a new variation each time.
    /// </summary>
    public static Font Tracked(Font font, int spacing = 1)
    {
        if (Spaced.TryGetValue((font, spacing), out var tracked)) return tracked;
        // The spacing is set on the variation from FontFallback.Vary, not on the font passed in.
        var face = FontFallback.Vary(font);
        face.SetSpacing(TextServer.SpacingType.Glyph, spacing);
        // The assignment expression both stores the new face under its key and returns it, so the
        // first call builds the face and later calls hit the lookup above.
        return (Spaced[(font, spacing)] = face);
    }

    /// Clears the cached spaced faces.
    public static void Reset() => Spaced.Clear();

    /// <summary>
    /// This is the root of every label helper here. A null color falls back to Ink, and the Ignore
    /// filter lets clicks reach whatever the label sits on.
    /// </summary>
    public static Label Text(string text, Font font, int size, Color? color = null)
    {
        var l = UiTheme.Text(text, font, size, color ?? Ink);
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        return l;
    }

    /// Largest size <= `max` whose text fits `width` in `font`, never below `min`.
    public static int FitSize(string text, Font font, float width, int max, int min)
    {
        // The search starts at the largest size and steps down one point at a time, measuring the
        // single-line width at each size. For example, with max 20 and min 12, a text that is too
        // wide at 20 and 19 but fits at 18 returns 18. If nothing fits, the loop stops at min and
        // returns min. If max is already at or below min, the loop never runs and max comes back
        // unchanged.
        int s = max;
        while (s > min && font.GetStringSize(text, HorizontalAlignment.Left, -1, s).X > width) s--;
        return s;
    }

    /// Clip-and-shrink: the label draws no wider than its container, stepping the
    /// font size down on resize; below the floor the text ends in an ellipsis.
    public static Label FitWidth(Label l, int min)
    {
        // Clipping plus the ellipsis overrun is what handles text that is still too wide at the
        // floor size.
        l.ClipText = true;
        l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // The ceiling size and the face are captured once, here. The override set on resize
        // therefore never lowers the ceiling, and a label that widens again can grow back up to
        // this size.
        int max = l.GetThemeFontSize("font_size");
        var font = l.GetThemeFont("font");
        // The handler runs on every resize and re-fits against the current text and width.
        l.Resized += () =>
        {
            // Before layout the width is 0. Fitting against 0 would drive the size straight to the
            // floor, so zero-width resizes are skipped.
            if (l.Size.X > 0)
                l.AddThemeFontSizeOverride("font_size", FitSize(l.Text, font, l.Size.X, max, Math.Min(min, max)));
        };
        return l;
    }

    /// Condensed face, uppercase, tight: the house headline (name bars, screen titles).
    public static Label Title(string text, int size, Color? color = null)
        => Text(text.ToUpperInvariant(), Display, size, color);

    /// All-caps interface label in the tracked label face.
    public static Label Caps(string text, int size = 13, Color? color = null)
        => Text(text.ToUpperInvariant(), Tracked(Label, 1), size, color ?? Light);

    /// <summary>
    /// The semibold label face defaults to Light, like Caps but without tracking or uppercasing.
    /// </summary>
    public static Label Body(string text, int size = 15, Color? color = null)
        => Text(text, Semi, size, color ?? Light);

    /// Readable sentence: body text that wraps by words and fills the width.
    public static Label Para(string text, int size = 15, Color? color = null)
    {
        // Para builds on Body and adds smart word wrap plus horizontal expand-fill. The fill gives
        // the wrap a width to break against.
        var l = Body(text, size, color);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return l;
    }

    /// <summary>
    /// The data face with no color of its own falls back to Ink via Text.
    /// </summary>
    public static Label Number(string text, int size = 15, Color? color = null)
        => Text(text, Data, size, color);

    /// Panel stylebox: fill, rounded corners, soft shadow, and one stripe border edge
    /// on the skin's stripe side when `stripe` is set; `alpha` lets a panel sit loose
    /// over its backdrop. `radius` overrides the skin's corners, `shadow` false casts none, and
    /// an `outer` stripe lies outside the box instead of inside its margin.
    public static StyleBoxFlat Card(float alpha = 1f, int padX = 16, int padY = 12, bool stripe = true,
        int? radius = null, bool shadow = true, bool outer = false)
    {
        // All four content margins start from the padding. The stripe step below may then widen
        // one of them.
        var sb = new StyleBoxFlat
        {
            BgColor = new Color(Fill, alpha),
            AntiAliasing = true,
            ContentMarginLeft = padX,
            ContentMarginRight = padX,
            ContentMarginTop = padY,
            ContentMarginBottom = padY,
        };
        // An explicit radius, including 0 for square corners, overrides the skin corner radius.
        sb.SetCornerRadiusAll(radius ?? Radius);
        // The skin's stripe side is nullable. A skin without one gets no border at all, even when
        // stripe is true.
        if (stripe && Skin.Stripe is { } edge)
        {
            // Only the stripe edge receives a border width, so the single border color draws as
            // one colored edge.
            sb.BorderColor = Stripe;
            sb.SetBorderWidth(edge, Skin.StripeWidth);
            // An outer stripe expands the drawn box outward by the stripe width. Otherwise the
            // content margin on that edge grows by the same amount, so children never overlap the
            // stripe. For example, with padX 16 and a 4-pixel stripe on the left, the inner case
            // gives a left content margin of 20.
            if (outer) sb.SetExpandMargin(edge, Skin.StripeWidth);
            else sb.SetContentMargin(edge, sb.GetContentMargin(edge) + Skin.StripeWidth);
        }
        // Returning early leaves the StyleBoxFlat's default, shadowless settings.
        if (!shadow) return sb;
        // Light skins get a softer, tinted shadow at 22% alpha. Dark skins get black at 45%,
        // because a pale tint would not read against a dark backdrop.
        sb.ShadowColor = Skin.Light ? new Color(0.12f, 0.16f, 0.27f, 0.22f) : new Color(0, 0, 0, 0.45f);
        // The size and downward offset are a little larger on light skins: 10 and 5 versus 8 and
        // 4.
        sb.ShadowSize = Skin.Light ? 10 : 8;
        sb.ShadowOffset = new Vector2(0, Skin.Light ? 5 : 4);
        return sb;
    }

    /// Small chip stylebox slanted by Lean (Lean 0 leaves an upright box). A chip
    /// without its own `radius` takes the skin radius, capped at 6.
    public static StyleBoxFlat ChipBox(Color fill, int padX = 9, int padY = 1, int? radius = null)
    {
        // The horizontal skew is taken from the skin on every call, so chips built under an
        // upright skin have zero skew.
        var sb = new StyleBoxFlat
        {
            BgColor = fill,
            AntiAliasing = true,
            Skew = new Vector2(Lean, 0),
            ContentMarginLeft = padX,
            ContentMarginRight = padX,
            ContentMarginTop = padY,
            ContentMarginBottom = padY,
        };
        // Radius is never below 8, so the default here always comes out at 6. Only an explicit
        // radius gives a chip other corners.
        sb.SetCornerRadiusAll(radius ?? Math.Min(Radius, 6));
        return sb;
    }

    /// Labelled chip over the chip stylebox above.
    public static PanelContainer Chip(string text, Color fill, Color ink, int size = 13, Font font = null)
    {
        // Only effectively opaque fills, with alpha of at least 0.99, are passed through
        // CareerTheme.FillFor with the ink color. Translucent fills are used as given.
        if (fill.A >= 0.99f) fill = CareerTheme.FillFor(fill, ink);
        // ShrinkBegin and ShrinkCenter keep the chip at its text's size rather than stretching
        // across its row.
        var chip = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        chip.AddThemeStyleboxOverride("panel", ChipBox(fill));
        // Chip text is always uppercased. Without an explicit font it uses the tracked label face
        // at spacing 1, which is the same cached face Caps uses.
        chip.AddChild(Text(text.ToUpperInvariant(), font ?? Tracked(Label), size, ink));
        return chip;
    }

    /// Accent tag chip (on-accent text on the accent fill).
    public static PanelContainer Tag(string text) => Chip(text, Accent, OnAccent, 12);

    /// Soft muted tag (light ink on the inset well).
    public static PanelContainer Soft(string text) => Chip(text, Inset, Light, 12);

    /// Keycap: navy on light skins, pale on dark ones, with a dark lower edge. Shown
    /// only when on-screen keys are enabled.
    public static PanelContainer Key(string key)
    {
        // The skin's line trim is added to the vertical padding below, so keycaps grow taller with
        // it.
        var rim = Skin.LineTrim;
        // Visibility is read from PhoneScreen.KeysShown once, when the keycap is built.
        var chip = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            Visible = PhoneScreen.KeysShown,
        };
        // On light skins the keycap is filled with Navy; on dark skins it uses a fixed pale fill.
        // Its padding is 7 across and 1 plus the trim vertically, and its radius is pinned at 6.
        var sb = ChipBox(Skin.Light ? Navy : new Color("e9ecf3"), 7, 1 + rim, 6);
        // Unlike other chips, the keycap's skew from ChipBox is cleared so it stays upright on
        // slanted skins.
        sb.Skew = Vector2.Zero;
        // The border color is 35% black but only the bottom edge gets width, which produces the
        // 3-pixel darker lower lip.
        sb.BorderColor = new Color(0, 0, 0, 0.35f);
        sb.BorderWidthBottom = 3;
        chip.AddThemeStyleboxOverride("panel", sb);
        // The key text color is white on the navy cap and near-black on the pale cap, so the label
        // always contrasts with its fill.
        var label = Text(key, Data, 13, Skin.Light ? Colors.White : new Color("1b1d24"));
        // Zeroing the outline drops any outline size coming from the theme, so the key glyph draws
        // without an outline.
        label.AddThemeConstantOverride("outline_size", 0);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        // A 12-pixel minimum width keeps single-character keys from collapsing into narrow
        // slivers.
        label.CustomMinimumSize = new Vector2(12, 0);
        chip.AddChild(label);
        return chip;
    }

    /// Key-hint footer: keycaps followed by a caps label per hint; the whole strip is
    /// hidden unless on-screen keys are enabled.
    public static HBoxContainer Hints(params (string, string)[] hints) => Hints(null, hints);

    /// Overload that keeps a bright tab's hints readable against its own fill.
    public static HBoxContainer Hints(Color? ink, params (string, string)[] hints)
    {
        // Like Key, the row samples KeysShown once at build time. Each keycap inside also carries
        // its own flag.
        var row = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = PhoneScreen.KeysShown,
        };
        row.AddThemeConstantOverride("separation", 18);
        // Each tuple is (keys, caption). For example, ("A D", "Move") produces two keycaps, a
        // 2-pixel spacer, and the caption MOVE, and each entry sits 18 pixels from the next.
        foreach (var (keys, what) in hints)
        {
            var item = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            item.AddThemeConstantOverride("separation", 4);
            // The key string is split on single spaces, and each piece becomes its own keycap.
            foreach (var k in keys.Split(' ')) item.AddChild(Key(k));
            // A null ink falls back to Light. The overload lets a caller pass a color that stays
            // readable on a bright fill.
            var l = Caps(what, 12, ink ?? Light);
            l.AddThemeConstantOverride("outline_size", 0);
            item.AddChild(Spacer(2));
            item.AddChild(l);
            row.AddChild(item);
        }
        return row;
    }

    /// <summary>
    /// With both sizes at 0, the spacer takes no fixed space and only the container's separation
    /// applies.
    /// </summary>
    public static Control Spacer(float w = 0, float h = 0)
        => new() { CustomMinimumSize = new Vector2(w, h), MouseFilter = Control.MouseFilterEnum.Ignore };

    /// <summary>
    /// These containers ignore the mouse and set their separation through a theme constant
    /// override.
    /// </summary>
    public static VBoxContainer VBox(int sep = 4)
    {
        var b = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        b.AddThemeConstantOverride("separation", sep);
        return b;
    }

    public static HBoxContainer HBox(int sep)
    {
        var b = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        b.AddThemeConstantOverride("separation", sep);
        return b;
    }

    /// <summary>
    /// The four margins are set as per-side theme constant overrides, given in left, top, right,
    /// bottom order.
    /// </summary>
    public static MarginContainer Pad(int left, int top, int right, int bottom)
    {
        var m = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        m.AddThemeConstantOverride("margin_left", left);
        m.AddThemeConstantOverride("margin_top", top);
        m.AddThemeConstantOverride("margin_right", right);
        m.AddThemeConstantOverride("margin_bottom", bottom);
        return m;
    }

    /// Portrait of a species in a framed inset well; the `skin` key picks which look
    /// the artwork shows.
    public static Control Portrait(Species species, int size, bool shiny = false, string skin = null)
    {
        // The frame's minimum size is square at the requested size. The shrink flags keep it from
        // stretching across a row.
        var frame = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(size, size),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        };
        // The border uses the Mid frame color, lightened by 12% on dark skins so the well's edge
        // shows against a dark fill.
        var sb = new StyleBoxFlat
        {
            BgColor = Inset,
            BorderColor = Skin.Light ? Mid : Mid.Lightened(0.12f),
            AntiAliasing = true,
        };
        sb.SetBorderWidthAll(2);
        sb.SetCornerRadiusAll(8);
        frame.AddThemeStyleboxOverride("panel", sb);
        // A null species, or a species with no artwork from CareerArt.Portrait, leaves the empty
        // framed well.
        if (species != null && CareerArt.Portrait(species, shiny, skin) is { } tex)
            frame.AddChild(new TextureRect
            {
                Texture = tex,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                CustomMinimumSize = new Vector2(size - 4, size - 4),
            });
        return frame;
    }

    /// The game icon (res://icon.png), scaled to `size` with nearest filtering.
    public static TextureRect Ball(float size)
        => new()
        {
            Texture = GD.Load<Texture2D>("res://icon.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Size = new Vector2(size, size),
            CustomMinimumSize = new Vector2(size, size),
        };

    /// <summary>
    /// A width of 0 makes the bar expand to fill its row. A positive width fixes it at that width
    /// with ShrinkBegin. The value, maximum and fill color are handed to MenuBar as they are.
    /// </summary>
    public static Control Bar(float value, float max, Color fill, float width = 0, float height = 8)
        => new MenuBar
        {
            Value = value,
            Max = max,
            Fill = fill,
            CustomMinimumSize = new Vector2(width, height),
            SizeFlagsHorizontal = width > 0 ? Control.SizeFlags.ShrinkBegin : Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };

    // ---- Pixel icons: each glyph is a bitmap grid drawn in pure white, which
    // Modulate tints by context, so every icon picks up its tab or caption color.

    static readonly Dictionary<string, string[]> IconArt = new()
    {
        ["home"] = new[]
        {
            ".....WW.....",
            "....WWWW....",
            "...WW..WW...",
            "..WW....WW..",
            ".WW......WW.",
            "WWWWWWWWWWWW",
            ".W........W.",
            ".W..WWWW..W.",
            ".W..W..W..W.",
            ".W..W..W..W.",
            ".W..W..W..W.",
            ".WWWWWWWWWW.",
        },
        ["career"] = new[]
        {
            "WWWWWWWWW...",
            "WWWWWWWWWW..",
            "WWWWWWWWWWW.",
            "WWWWWWWWWW..",
            "WWWWWWWWW...",
            "WW..........",
            "WW..........",
            "WW..........",
            "WW..........",
            "WW..........",
            "WW..........",
            "WW..........",
        },
        ["collection"] = new[]
        {
            "...WWWWWW...",
            "..W......W..",
            ".W........W.",
            "W..........W",
            "W....WW....W",
            "WWWWW..WWWWW",
            "WWWWW..WWWWW",
            "W....WW....W",
            "W..........W",
            ".W........W.",
            "..W......W..",
            "...WWWWWW...",
        },
        ["race"] = new[]
        {
            "WWWWWWWWWWWW",
            "WW..WW..WW.W",
            "WWWW..WW..WW",
            "WW..WW..WW.W",
            "WWWW..WW..WW",
            "WWWWWWWWWWWW",
            "WW..........",
            "WW..........",
            "WW..........",
            "WW..........",
            "WW..........",
            "WW..........",
        },
        ["trainer"] = new[]
        {
            "............",
            "WWWWWWWWWWWW",
            "W..........W",
            "W.WWW......W",
            "W.W.W.WWWW.W",
            "W.WWW......W",
            "W.....WWW..W",
            "W.WWW......W",
            "W..........W",
            "WWWWWWWWWWWW",
            "............",
            "............",
        },
        ["gear"] = new[]
        {
            ".....WW.....",
            "..W..WW..W..",
            ".WWWWWWWWWW.",
            "..WWW..WWW..",
            "..WW....WW..",
            "WWW......WWW",
            "WWW......WWW",
            "..WW....WW..",
            "..WWW..WWW..",
            ".WWWWWWWWWW.",
            "..W..WW..W..",
            ".....WW.....",
        },
        ["lock"] = new[]
        {
            "............",
            "....WWWW....",
            "...W....W...",
            "...W....W...",
            "...W....W...",
            "..WWWWWWWW..",
            "..WWWWWWWW..",
            "..WWW..WWW..",
            "..WWW..WWW..",
            "..WWWWWWWW..",
            "..WWWWWWWW..",
            "............",
        },
        ["plus"] = new[]
        {
            "............",
            ".....WW.....",
            ".....WW.....",
            ".....WW.....",
            ".....WW.....",
            ".WWWWWWWWWW.",
            ".WWWWWWWWWW.",
            ".....WW.....",
            ".....WW.....",
            ".....WW.....",
            ".....WW.....",
            "............",
        },
        ["trophy"] = new[]
        {
            "WWWWWWWWWWWW",
            "W.WWWWWWWW.W",
            "W.WWWWWWWW.W",
            ".WWWWWWWWWW.",
            "..WWWWWWWW..",
            "...WWWWWW...",
            ".....WW.....",
            ".....WW.....",
            "....WWWW....",
            "...WWWWWW...",
            "..WWWWWWWW..",
            "............",
        },
        ["globe"] = new[]
        {
            "...WWWWWW...",
            "..W..WW..W..",
            ".W..W..W..W.",
            "WWWWWWWWWWWW",
            "W..W....W..W",
            "W..W....W..W",
            "W..W....W..W",
            "W..W....W..W",
            "WWWWWWWWWWWW",
            ".W..W..W..W.",
            "..W..WW..W..",
            "...WWWWWW...",
        },
        ["eye"] = new[]
        {
            "............",
            "............",
            "...WWWWWW...",
            "..W......W..",
            ".W...WW...W.",
            "W...WWWW...W",
            "W...WWWW...W",
            ".W...WW...W.",
            "..W......W..",
            "...WWWWWW...",
            "............",
            "............",
        },
        ["exit"] = new[]
        {
            "WWWWWWW.....",
            "W.....W.....",
            "W.....W..W..",
            "W.....W..WW.",
            "W...WWWWWWWW",
            "W...WWWWWWWW",
            "W.....W..WW.",
            "W.....W..W..",
            "W.....W.....",
            "W.....W.....",
            "WWWWWWW.....",
            "............",
        },
        ["account"] = new[]
        {
            "....WWWW....",
            "...WWWWWW...",
            "...WWWWWW...",
            "...WWWWWW...",
            "...WWWWWW...",
            "....WWWW....",
            "............",
            "...WWWWWW...",
            ".WWWWWWWWWW.",
            "WWWWWWWWWWWW",
            "WWWWWWWWWWWW",
            "WWWWWWWWWWWW",
        },
        ["star"] = new[]
        {
            ".....WW.....",
            ".....WW.....",
            "....WWWW....",
            "WWWWWWWWWWWW",
            ".WWWWWWWWWW.",
            "..WWWWWWWW..",
            "...WWWWWW...",
            "..WWWWWWWW..",
            "..WWW..WWW..",
            ".WWW....WWW.",
            ".WW......WW.",
            "............",
        },
        ["report"] = new[]
        {
            ".WWWWWWWWWW.",
            "WWWWW..WWWWW",
            "WWWWW..WWWWW",
            "WWWWW..WWWWW",
            "WWWWW..WWWWW",
            "WWWWWWWWWWWW",
            "WWWWW..WWWWW",
            ".WWWWWWWWWW.",
            "..WWW.......",
            "..WW........",
            "..W.........",
            "............",
        },
        ["medal"] = new[]
        {
            ".WW......WW.",
            ".WW......WW.",
            "..WW....WW..",
            "...WW..WW...",
            "....WWWW....",
            "..WWWWWWWW..",
            ".WWW....WWW.",
            ".WW..WW..WW.",
            ".WW.WWWW.WW.",
            ".WW..WW..WW.",
            ".WWW....WWW.",
            "..WWWWWWWW..",
        },
        ["close"] = new[]
        {
            "............",
            ".WW......WW.",
            ".WWW....WWW.",
            "..WWW..WWW..",
            "...WWWWWW...",
            "....WWWW....",
            "....WWWW....",
            "...WWWWWW...",
            "..WWW..WWW..",
            ".WWW....WWW.",
            ".WW......WW.",
            "............",
        },
        ["swap"] = new[]
        {
            "............",
            "........W...",
            "........WW..",
            ".WWWWWWWWWW.",
            "........WW..",
            "........W...",
            "...W........",
            "..WW........",
            ".WWWWWWWWWW.",
            "..WW........",
            "...W........",
            "............",
        },
        ["book"] = new[]
        {
            "............",
            ".WWW....WWW.",
            "W...WWWW...W",
            "W.WW.WW.WW.W",
            "W....WW....W",
            "W.WW.WW.WW.W",
            "W....WW....W",
            "W.WW.WW.WW.W",
            "W....WW....W",
            "WWWWWWWWWWWW",
            ".....WW.....",
            "............",
        },
        ["check"] = new[]
        {
            "............",
            "..........WW",
            ".........WWW",
            "........WWW.",
            ".......WWW..",
            "WW....WWW...",
            "WWW..WWW....",
            ".WWWWWW.....",
            "..WWWW......",
            "...WW.......",
            "............",
            "............",
        },
        ["search"] = new[]
        {
            "............",
            "..WWWW......",
            ".WW..WW.....",
            "WW....WW....",
            "W......W....",
            "W......W....",
            "WW....WW....",
            ".WW..WWW....",
            "..WWWW.WW...",
            ".......WWW..",
            "........WWW.",
            ".........WW.",
        },
        ["film"] = new[]
        {
            "............",
            "WWWWWWWWWWWW",
            "W..........W",
            "W...W......W",
            "W...WWW....W",
            "W...WWWWW..W",
            "W...WWWWW..W",
            "W...WWW....W",
            "W...W......W",
            "W..........W",
            "WWWWWWWWWWWW",
            "............",
        },
        ["chat"] = new[]
        {
            "............",
            ".WWWWWWWWWW.",
            "WWWWWWWWWWWW",
            "WWW..WW..WWW",
            "WWW..WW..WWW",
            "WWWWWWWWWWWW",
            ".WWWWWWWWWW.",
            "...WWW......",
            "...WW.......",
            "...W........",
            "............",
            "............",
        },
        ["retry"] = new[]
        {
            "......W.....",
            "......WW....",
            "...WWWWWW...",
            "..WWWWWW....",
            ".WW...W.....",
            ".WW......WW.",
            ".WW......WW.",
            ".WW......WW.",
            ".WW......WW.",
            "..WW....WW..",
            "...WWWWWW...",
            "............",
        },
        ["music"] = new[]
        {
            "............",
            "...WWWWWWWWW",
            "...WWWWWWWWW",
            "...W.......W",
            "...W.......W",
            "...W.......W",
            "...W.......W",
            ".WWW.....WWW",
            "WWWW....WWWW",
            "WWWW....WWWW",
            ".WW......WW.",
            "............",
        },
        ["stop"] = new[]
        {
            "............",
            "............",
            "..WWWWWWWW..",
            "..WWWWWWWW..",
            "..WWWWWWWW..",
            "..WWWWWWWW..",
            "..WWWWWWWW..",
            "..WWWWWWWW..",
            "..WWWWWWWW..",
            "..WWWWWWWW..",
            "............",
            "............",
        },
    };

    /// <summary>
    /// Textures are built from IconArt once per name and kept here. Reset does not clear this
    /// cache.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Icons = new();

    /// Whether a glyph named `name` exists.
    public static bool HasIcon(string name) => IconArt.ContainsKey(name);

    /// <summary>
    /// The first request builds the texture from the glyph grid, and later requests return the
    /// cached one.
    /// </summary>
    public static Texture2D Icon(string name)
    {
        if (Icons.TryGetValue(name, out var t)) return t;
        // Indexing throws KeyNotFoundException for a name with no glyph.
        var g = IconArt[name];
        // The image is twice the grid in each direction, with its width taken from the first row.
        // A 12-by-12 grid therefore becomes a 24-by-24 texture.
        var img = Image.CreateEmpty(g[0].Length * 2, g.Length * 2, false, Image.Format.Rgba8);
        for (int y = 0; y < g.Length; y++)
            for (int x = 0; x < g[0].Length; x++)
                if (g[y][x] == 'W') img.FillRect(new Rect2I(x * 2, y * 2, 2, 2), Colors.White);
        // The assignment caches the new texture and returns it in the same expression.
        return (Icons[name] = ImageTexture.CreateFromImage(img));
    }

    /// <summary>
    /// The glyphs are pure white, so Modulate tints them straight to the given color. The 24-pixel
    /// default matches the 24-pixel texture, so at that size no scaling happens, and Nearest keeps
    /// edges crisp at other sizes.
    /// </summary>
    public static TextureRect IconRect(string name, Color color, float size = 24)
        => new()
        {
            Texture = Icon(name),
            Modulate = color,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(size, size),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };

    /// Stat key color by stat index.
    public static Color StatColor(int i) => CareerTheme.StatColors[i];

    /// <summary>
    /// The stat index selects a keyword id in CareerStatBlock.KeywordIds. GameText.Term resolves
    /// that id to display text, which is then uppercased.
    /// </summary>
    public static string StatName(int i) => GameText.Term(CareerStatBlock.KeywordIds[i]).ToUpperInvariant();

    /// <summary>
    /// The type's color is delegated to CareerTheme.
    /// </summary>
    public static Color TypeColor(string type) => CareerTheme.TypeColor(type);
}
