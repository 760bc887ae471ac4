using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>Shared chrome for the minigame conversations (pal training,
/// go-fish), in the rounded vocabulary of the new trainer card: pink frame,
/// pill tabs, a round face, bond-lavender rims, word-by-word typing.</summary>
public static class TalkLook {
    // Colours match the trainer card and CareerTheme.
    public static readonly Color Paper = Godot.Colors.White;          // pane fill
    public static readonly Color Ink = new("1f2a44");                 // text / frame
    public static readonly Color Muted = new("5b6680");               // small captions
    public static readonly Color Edge = new("f0457a");                // frame + shadow
    public static readonly Color Slate = new("5b6680");               // big buttons
    public static readonly Color Lip = new("cfd5e3");                 // button shadow
    public static readonly Color KeyRim = new("c3c9d8");              // dim-key rims
    public static readonly Color Hover = new("eef2f8");
    public static readonly Color Gold = new("ffd23f");
    public static readonly Color GoldLip = new("b8901a");
    public static readonly Color Bond = new("6b2fa8");
    public static readonly Color BondRim = new("d9c7f0");
    public static readonly Color TabInk = new("c9d2ea");

    public const string BodyFile = "MPLUSRounded1c-Medium.ttf";
    public const string LabelFile = "MPLUSRounded1c-ExtraBold.ttf";
    public const string NameFile = "LilitaOne-Regular.ttf";
    public const int Face = 108;
    /// <summary>The talk chrome is rounded like the trainer card, but these
    /// candid cuts hold up at the card's 13px where the geometric ones smear.
    /// The tab line settles down in its own lighter grey face.</summary>
    public static Font Body => Cut(BodyFile);
    public static Font LabelFont => Cut(LabelFile);
    public static Font Name => GD.Load<Font>("res://content/fonts/LilitaOne-Regular.ttf");
    /// <summary>A readable grotesque for the named tallies and pills - the
    /// candid rounded faces turn to two-tone smear under their weight.</summary>
    public static Font PillFont => GD.Load<Font>("res://content/fonts/Kanit-Bold.ttf");

    /// <summary>A shipped Japanese build of this face wins outright, with the
    /// roman cut as its fallback; with none the roman cut stays the answer.</summary>
    private const string JapaneseDir = "res://content/fonts/talk-ja";
    /// <summary>
    /// Returns the roman face unless the language is Japanese and a matching "-ja.woff2" build
    /// exists under JapaneseDir.
    /// </summary>
    private static Font Cut(string file) {
        Font roman = GD.Load<Font>("res://content/fonts/" + file);
        if (GameText.Language.Code != "ja") return roman;
        string stroked = JapaneseDir + "/" + file.Replace(".ttf", "-ja.woff2");
        Font kana = ResourceLoader.Exists(stroked)
            ? GD.Load<Font>(stroked) : null;
        if (kana == null) return roman;
        // Loaded resources are cached and shared, so the fallback is set once and not appended
        // again on later calls; any other fallbacks already on the face are replaced.
        if (!kana.Fallbacks.Contains(roman)) kana.Fallbacks = [roman];
        return kana;
    }

    /// <summary>The card's type scale, so the talk never renders smaller than
    /// the cards that triggered it. Larger on a phone, like everything else.</summary>
    public static int BodySize => CareerTheme.Size(CareerTheme.OnPhone(24, 27));
    public static int NameSize => CareerTheme.Size(CareerTheme.OnPhone(26, 30));
    public static int LabelSize => CareerTheme.Size(CareerTheme.OnPhone(21, 25)); // .RankName
    public static int SmallSize => CareerTheme.Size(CareerTheme.OnPhone(15, 20));
    public static int PillSize => CareerTheme.Size(CareerTheme.OnPhone(17, 21));  // .card-chip
    public static int ButtonHeight => CareerTheme.Tap(CareerTheme.OnPhone(52, 88));

    /// <summary>How long a line takes to type out: scaled by its length,
    /// never a crawl.</summary>
    public static double TypeSeconds(string line) => Math.Clamp(line.Length * 0.022, 0.25, 1.4);

    /// <summary>Centered column on desktop; the safe area of the phone screen on mobile.</summary>
    public static Rect2 Place(Control c) {
        if (CareerTheme.Phone) return PhoneScreen.SafeRect(c, 6f);
        // Before layout a control's size can be zero, so the viewport stands in.
        Vector2 vp = c.Size is { X: > 0, Y: > 0 } s ? s : c.GetViewportRect().Size;
        // A 980px column with at least a 24px margin each side; 18px is left free at the bottom.
        float w = Math.Min(980f, vp.X - 48f);
        return new Rect2((vp.X - w) / 2f, 0f, w, vp.Y - 18f);
    }

    public static StyleBoxFlat Panel() {
        bool phone = CareerTheme.Phone;
        // The left border is the thick pink one.
        StyleBoxFlat s = new() {
            BgColor = Paper, BorderColor = Edge,
            BorderWidthLeft = phone ? 6 : 7, AntiAliasing = true,
            ContentMarginLeft = phone ? 16 : 18, ContentMarginRight = phone ? 16 : 18,
            ContentMarginTop = 18, ContentMarginBottom = phone ? 12 : 14,
            ShadowColor = new Color(0.0392f, 0.0627f, 0.1569f, 0.22f),
            ShadowSize = 3, ShadowOffset = new Vector2(0, 5),
        };
        // A large radius against one thick border gives the card's swept left edge.
        s.SetCornerRadiusAll(16);
        return s;
    }

    /// <summary>The wrapping body text of a conversation line.</summary>
    public static Label BodyLabel() {
        Label l = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(160, 0) };
        l.AddThemeFontOverride("font", Body);
        l.AddThemeFontSizeOverride("font_size", BodySize);
        l.AddThemeColorOverride("font_color", Ink);
        // Line spacing scales with the type, e.g. BodySize 24 gives 5.
        l.AddThemeConstantOverride("line_spacing",
            Mathf.RoundToInt(BodySize * 0.20f));
        return l;
    }

    public static Label Text(string text, Font font, int size, Color color) {
        Label l = new() { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", font);
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    /// <summary>The top tab: an ink key holding a round face (on a phone), the
    /// name, an optional gold role chip and, off the phone, a title.</summary>
    public static PanelContainer Tab(string name, Texture2D face, Color faceBack,
            string role, string title) {
        PanelContainer pc = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        StyleBoxFlat s = new() {
            BgColor = Ink, AntiAliasing = true,
            ContentMarginLeft = face != null && CareerTheme.Phone ? 5 : 14,
            ContentMarginRight = 14, ContentMarginTop = 5, ContentMarginBottom = 5,
        };
        s.CornerRadiusTopLeft = s.CornerRadiusTopRight = 10;
        s.CornerRadiusBottomLeft = s.CornerRadiusBottomRight = 4;
        pc.AddThemeStyleboxOverride("panel", s);

        HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        pc.AddChild(row);

        if (face != null && CareerTheme.Phone) {
            TalkRoundFace pip = new() { Texture = face, Back = faceBack,
                CustomMinimumSize = new Vector2(46, 46),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            row.AddChild(pip);
        }

        // An empty name adds no label, so the tab does not carry a blank gap.
        if (name != "") {
            Label l = Text(name, Name, NameSize, Paper);
            l.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(l);
        }
        // The role is uppercased here; pass null, not an empty string, to omit the chip.
        if (role != null) {
            row.AddChild(GoldChip(role.ToUpperInvariant(), CareerTheme.Size(CareerTheme.OnPhone(14, 20))));
        }
        if (title != null && !CareerTheme.Phone) { // the title row turns off on narrow
            Label l = Text(title, Body, SmallSize, TabInk);
            l.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(l);
        }
        return pc;
    }

    /// <summary>The soft ground behind a speaker's face: the speaker's colour washed into the paper.</summary>
    public static Color FaceBack(Color speaker) => Paper.Lerp(speaker, 0.35f);

    /// <summary>The conversation's still face in a rounded frame: an ink rim,
    /// or a gold rim with a soft gold glow.</summary>
    public static Control Portrait(Texture2D face, Color back, bool gold = false) {
        // ShrinkBegin keeps the portrait at its own height, top-aligned, instead of stretching
        // with the row.
        Control wrap = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        StyleBoxFlat s = new() { BgColor = back,
            BorderColor = gold ? CareerCardLook.Gold : Ink, AntiAliasing = true,
            ShadowColor = gold ? new Color(CareerCardLook.Gold, 0.7f)
                               : Godot.Colors.Transparent,
            ShadowSize = gold ? 6 : 0 };
        s.SetBorderWidthAll(3);
        s.SetCornerRadiusAll(12);
        wrap.AddThemeStyleboxOverride("panel", s);
        wrap.AddChild(new TextureRect { Texture = face, CustomMinimumSize = new Vector2(102, 102),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore });
        return wrap;
    }

    private static StyleBoxFlat Round(Color fill, Color? rim = null, int padX = 10, int padY = 3) {
        StyleBoxFlat s = new() { BgColor = fill, AntiAliasing = true,
            ContentMarginLeft = padX, ContentMarginRight = padX,
            ContentMarginTop = padY, ContentMarginBottom = padY };
        // A radius of 99 exceeds half any pill's height, so the ends are fully round.
        s.SetCornerRadiusAll(99);
        if (rim is Color c) { s.BorderColor = c; s.SetBorderWidthAll(2); }
        return s;
    }

    /// <summary>The gold chip: ink text on a gold pill with a solid darker
    /// gold lip underneath.</summary>
    public static PanelContainer GoldChip(string text, int size, Font font = null) {
        PanelContainer c = new() { MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        StyleBoxFlat s = Round(Gold, null, 9, 2); // .chip: padding 2px 9px
        // Shadow offset down with size 1 draws a solid lip rather than a blur.
        s.ShadowColor = GoldLip;
        s.ShadowOffset = new Vector2(0, 2);
        s.ShadowSize = 1;
        c.AddThemeStyleboxOverride("panel", s);
        c.AddChild(Text(text, font ?? PillFont, size, Ink));
        return c;
    }

    /// <summary>A top chip's pill: gold, a soft pill on white with a rim, or
    /// white text on the chip's colour.</summary>
    public static PanelContainer Pill(CampChip chip, int? size = null) {
        int s = size ?? PillSize;
        // The Gold flag wins over Soft and ignores Color and Rim.
        if (chip.Gold) return GoldChip(chip.Text, s);
        PanelContainer c = new() { MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        if (chip.Soft) {
            c.AddThemeStyleboxOverride("panel",
                Round(Paper, chip.Rim ?? BondRim, 9, 2));
            c.AddChild(Text(chip.Text, PillFont, s, chip.Color));
        } else {
            c.AddThemeStyleboxOverride("panel",
                Round(CareerTheme.FillFor(chip.Color), null, 9, 2));
            c.AddChild(Text(chip.Text, PillFont, s, Godot.Colors.White));
        }
        return c;
    }

    /// <summary>A terminal's top: a label and a row of pills on a white
    /// frame with a lavender rim.</summary>
    public static Control Tops(string label, System.Collections.Generic.IEnumerable<CampChip> chips) {
        PanelContainer frame = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        StyleBoxFlat b = Round(Paper, BondRim, 6, 4);
        b.ShadowColor = new Color(0.0392f, 0.0627f, 0.1569f, 0.18f);
        b.ShadowOffset = new Vector2(0, 2); b.ShadowSize = 2;
        frame.AddThemeStyleboxOverride("panel", b);

        HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        frame.AddChild(row);

        // The label and every pill share one size so the row lines up on a baseline.
        int sz = CareerTheme.Size(CareerTheme.OnPhone(15, 20));
        Label title = Text(label, PillFont, sz, Muted);
        title.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        MarginContainer cell = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        cell.AddThemeConstantOverride("margin_left", 6); // declared .rank margin
        cell.AddChild(title);
        row.AddChild(cell);

        foreach (CampChip c in chips)
            row.AddChild(Pill(c, sz));
        return frame;
    }

    /// <summary>The button look: slate frame, 14px radius, solid lip, Hover
    /// face and an ink focus ring. Shared across the camp and the talks so the
    /// keys read alike.</summary>
    public static void Style(Button b) {
        // Disabled shares the normal fill, so the look does not change on its own.
        foreach ((string state, Color fill) in new[] {
            ("normal", Paper), ("hover", Hover), ("pressed", Lip), ("disabled", Paper) }) {
            StyleBoxFlat s = new() { BgColor = fill, BorderColor = Slate,
                AntiAliasing = true, ShadowColor = Lip, ShadowOffset = new Vector2(0, 3),
                ShadowSize = 1 };
            s.SetBorderWidthAll(2);
            s.SetCornerRadiusAll(14);
            b.AddThemeStyleboxOverride(state, s);
        }
        StyleBoxFlat focus = new() { DrawCenter = false, BorderColor = Ink,
            AntiAliasing = true };
        focus.SetBorderWidthAll(3);
        focus.SetCornerRadiusAll(18);
        // The ring sits 5px outside the button and its radius is 4 more than the 14px face, so it
        // follows the corners.
        focus.SetExpandMarginAll(5);
        b.AddThemeStyleboxOverride("focus", focus);
    }

    /// <summary>Types the line out one word at a time: each word surfaces when
    /// the line reaches it, already at the line's own size.</summary>
    public static Tween TypeWords(Control line, string text) {
        // Each child is one word; children that are not CanvasItems are never hidden.
        var words = line.GetChildren();
        void reveal(float t) {
            // Ceil shows the first word as soon as t is above zero; e.g. t = 0.5 with 5 words
            // reveals 3.
            int reached = Mathf.CeilToInt(t * words.Count);
            for (int i = 0; i < words.Count; i++)
                if (words[i] is CanvasItem w)
                    w.SelfModulate = new Color(1, 1, 1, i < reached ? 1 : 0);
        }
        // Hides every word immediately so nothing flashes at full opacity before the tween's first
        // step.
        reveal(0f);
        Tween tw = line.CreateTween(); // bound to the line's lifetime
        // Duration depends on the text length, not the child count, so word pacing varies with
        // word length.
        tw.TweenMethod(Callable.From<float>(reveal), 0f, 1f, TypeSeconds(text));
        return tw;
    }
}
