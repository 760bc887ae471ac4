using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>A round button that draws itself: a disc with an optional icon, a word and a smaller word
/// under it. It lifts when picked, hot or under the cursor.</summary>
public partial class CampRoundButton : Control
{
    public bool Big;
    public Color Ring = DockRing;
    /// <summary>Drawn above the word where the key has room for it.</summary>
    public CampIcon Icon;
    public int WordSize = 12, SubSize = 10;
    public float K = 1;

    private string _word = "", _sub = "";
    private bool _on = true, _picked, _hot, _cursor, _dot, _rainbow;
    private float _lift, _t;
    private int _floor, _wordSize, _subSize;

    public event Action Tapped;
    public event Action<bool> Hovered;

    public string Word { get => _word; set { _word = value; QueueRedraw(); } }
    public string Sub { get => _sub; set { _sub = value; QueueRedraw(); } }
    public bool On
    {
        get => _on;
        set
        {
            // Setting the same value skips the cursor change and the redraw.
            if (_on == value) return;
            _on = value;
            MouseDefaultCursorShape = value ? CursorShape.PointingHand : CursorShape.Arrow;
            QueueRedraw();
        }
    }
    public bool Picked
    {
        get => _picked;
        set { if (_picked != value) { _picked = value; QueueRedraw(); } }
    }
    public bool Hot
    {
        get => _hot;
        set { if (_hot != value) { _hot = value; QueueRedraw(); } }
    }
    public bool Cursor
    {
        get => _cursor;
        set { if (_cursor != value) { _cursor = value; QueueRedraw(); } }
    }
    public bool Dot
    {
        get => _dot;
        set { if (_dot != value) { _dot = value; QueueRedraw(); } }
    }
    public bool RainbowRing
    {
        get => _rainbow;
        set { if (_rainbow != value) { _rainbow = value; QueueRedraw(); } }
    }
    /// <summary>
    /// The setter rounds the position so the key lands on whole pixels.
    /// </summary>
    public Vector2 Center { get => Position + Size / 2; set => Position = (value - Size / 2).Round(); }

    public override void _Ready()
    {
        // Sizes are read once here. Changing WordSize or SubSize later does not change what is
        // drawn.
        _floor = CareerTheme.TextFloor;
        _wordSize = CareerTheme.Size(WordSize);
        _subSize = CareerTheme.Size(SubSize);
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = _on ? CursorShape.PointingHand : CursorShape.Arrow;
        TextureFilter = TextureFilterEnum.Linear;
        MouseEntered += () => Hovered?.Invoke(true);
        MouseExited += () => Hovered?.Invoke(false);
    }

    /// <summary>Grows and fades in, after a delay.</summary>
    public void Appear(double delay = 0)
    {
        Visible = true;
        // The pivot is set again because Size may have changed since the last animation, and the
        // scale must grow from the middle.
        PivotOffset = Size / 2;
        Scale = new Vector2(.7f, .7f);
        Modulate = Colors.White with { A = 0 };
        Tween tw = CreateTween();
        tw.TweenInterval(delay);
        tw.TweenProperty(this, "scale", Vector2.One, .22f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        tw.Parallel().TweenProperty(this, "modulate:a", 1.0, .14f);
    }

    /// <summary>Press it by hand: shrink a little, spring back, and be tapped.</summary>
    public void Press()
    {
        // A key that is off neither animates nor raises Tapped.
        if (!_on) return;
        PivotOffset = Size / 2;
        Tween tw = CreateTween();
        tw.TweenProperty(this, "scale", new Vector2(.92f, .92f), .05);
        tw.TweenProperty(this, "scale", Vector2.One, .14f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        Tapped?.Invoke();
    }

    /// <summary>
    /// The hit area is a circle a little larger than the disc, using the width only. For example,
    /// an 80-wide key at K = 1 takes points within 44 of its centre.
    /// </summary>
    public override bool _HasPoint(Vector2 point) =>
        point.DistanceTo(Size / 2) <= Size.X / 2 + 4 * K;

    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } b) return;
        // Both press and release are taken so no control underneath sees the click. The tap fires
        // on release.
        AcceptEvent();
        if (!b.Pressed) Press();
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        // The lift moves toward its target rather than cutting from one resting height to another.
        float target = !_on ? 0 : _picked ? 8 * K : (_hot || _cursor ? 3 * K : 0);
        // Moves at 70·K per second, so rising from 0 to 8 at K = 1 takes about 0.11 s. Within .05
        // it snaps to the target so redraws stop once the key has settled.
        if (Mathf.Abs(_lift - target) > .05f) { _lift = Mathf.MoveToward(_lift, target, (float)delta * 70 * K); QueueRedraw(); }
        else if (_lift != target) { _lift = target; QueueRedraw(); }
        // The rainbow turns with _t, so it needs a redraw every frame while it is shown.
        if (_rainbow) QueueRedraw();
    }

    public override void _Draw()
    {
        float d = Mathf.Min(Size.X, Size.Y), r = d / 2;
        Color fill;
        // The face rises by the rounded lift, while the drop shadow below stays at Size / 2, so
        // the gap between them widens as the key lifts.
        Vector2 c = Size / 2 - new Vector2(0, Mathf.Round(_lift));
        // Ink on what is on, grey on what is not.
        Color ink = CareerTheme.Skin.Light ? new Color("1f2a44") : CareerTheme.Ink;
        void Text(Font font, string text, int size, float top, Color color, float room)
        {
            float w = font.GetStringSize(text, default, -1, size).X, asc = font.GetAscent(size);
            // A word wider than its room on a small key gets a band behind it.
            if (!Big && w > room) DrawStyleBox(new StyleBoxFlat { BgColor = fill,
                BorderColor = _on ? Ring : new Color("c9d2e3"), AntiAliasing = true, CornerRadiusBottomLeft = (int)(new Rect2(new Vector2(c.X - w / 2 - 5 * K, top - 1),
                new Vector2(w + 10 * K, font.GetHeight(size) + 2)).Size.Y / 2), CornerRadiusBottomRight = (int)(new Rect2(new Vector2(c.X - w / 2 - 5 * K, top - 1),
                new Vector2(w + 10 * K, font.GetHeight(size) + 2)).Size.Y / 2), CornerRadiusTopLeft = (int)(new Rect2(new Vector2(c.X - w / 2 - 5 * K, top - 1),
                new Vector2(w + 10 * K, font.GetHeight(size) + 2)).Size.Y / 2), CornerRadiusTopRight = (int)(new Rect2(new Vector2(c.X - w / 2 - 5 * K, top - 1),
                new Vector2(w + 10 * K, font.GetHeight(size) + 2)).Size.Y / 2), BorderWidthBottom = Math.Max(1, (int)(2 * K)), BorderWidthLeft = Math.Max(1, (int)(2 * K)), BorderWidthRight = Math.Max(1, (int)(2 * K)), BorderWidthTop = Math.Max(1, (int)(2 * K))}, new Rect2(new Vector2(c.X - w / 2 - 5 * K, top - 1),
                new Vector2(w + 10 * K, font.GetHeight(size) + 2)));
            DrawString(font, new Vector2(c.X - w / 2, top + asc), text, default, -1, size, color);
        }
        Color onInk, done;
        if (Big)
        {
            // The big key is drawn as one stack, bottom up: the glow, the drop under it, the white
            // rim, the accent ring and the face.
            Color accent = CareerTheme.Accent;
            DrawCircle(Size / 2, r + 10 * K, new Color(accent, _on ? .22f : .10f));
            DrawCircle(Size / 2 + new Vector2(0, 6 * K), r, new Color(Shade, .28f));
            DrawCircle(c, r, Colors.White);
            fill = _on ? CareerTheme.FillFor(accent) : new Color("7a86a0");
            DrawCircle(c, r - 5 * K, _on ? accent : fill.Lightened(.15f));
            DrawCircle(c + new Vector2(0, 4 * K), r - 7 * K, fill);
            done = onInk = Colors.White;
        }
        else
        {
            DrawCircle(Size / 2 + new Vector2(0, 4 * K), r, new Color(Shade, _on ? .22f : .12f));
            DrawCircle(c, r + 1.5f * K, new Color(Shade, .5f));
            DrawCircle(c, r, _picked ? CareerTheme.Accent : _on ? Ring : new Color("c9d2e3"));
            fill = _on ? CareerTheme.WindowFill : CareerTheme.Skin.Light ? new Color("eef1f6") : CareerTheme.FrameMid.Darkened(.3f);
            DrawCircle(c, r - 4 * K, fill);
            onInk = _on ? ink : CareerTheme.Muted;
            done = _on ? ink : new Color("8d97ab");
        }
        // The hot key gets an accent ring.
        if (_hot && _on && !_picked)
            DrawArc(c, r + 2 * K, 0, Mathf.Tau, 64, new Color(CareerTheme.Accent, .9f), 3 * K, true);
        // The cursor: a white ring with an ink line inside it.
        if (_cursor)
        {
            DrawArc(c, r + (Big ? 15 : 8) * K, 0, Mathf.Tau, 72, Colors.White, 6 * K, true);
            DrawArc(c, r + (Big ? 15 : 8) * K, 0, Mathf.Tau, 72, ink, 3 * K, true);
        }
        if (_rainbow)
            for (int i = 0; i < CampRowLook.Bands.Length; i++)
            {
                // Each band covers an equal share of the circle, and the whole ring turns at 1.2
                // radians per second.
                float a0 = _t * 1.2f + i * Mathf.Tau / CampRowLook.Bands.Length;
                DrawArc(c, r + 6 * K, a0, a0 + Mathf.Tau / CampRowLook.Bands.Length, 16,
                    CampRowLook.Bands[i], 4 * K, true);
            }
        // The word in the display font, the sub in the body font, each shrunk to fit; a sub too
        // long for the circle is split over two lines.
        Font display = CareerTheme.Display, body = CareerTheme.LabelSemi;
        // The word never shrinks below 9 and the sub never below 10, whatever the theme floor is.
        int floor = System.Math.Max(9, _floor);
        bool hasSub = _sub != "";
        float iconD = d * (Big ? .27f : .33f);
        int wordSize = Fit(display, _word, _wordSize, floor, d * .8f);
        int subSize = Fit(body, _sub, _subSize, System.Math.Max(10, _floor), d * .8f);
        var lines = new List<string> { _sub };
        // The sub is split only when it is still too wide at its fitted size. The halves are
        // trimmed to a slightly narrower .74 of the disc.
        if (hasSub && body.GetStringSize(_sub, default, -1, subSize).X > d * .8f)
            lines = Split(body, _sub, subSize, d * .74f);
        // Lines are stacked at .92 of the font height to pack them tighter.
        float wordH = display.GetHeight(wordSize), subH = hasSub ? body.GetHeight(subSize) * .92f * lines.Count : 0;
        // The icon goes above the words, only where the key can hold it.
        bool drawIcon = Icon != CampIcon.None && wordH * .92f + subH + iconD <= d * (Big ? .8f : .82f);
        float gap = drawIcon ? iconD + d * .03f : 0;
        // Starts high enough that the icon, word and sub sit centred on the face as one block.
        float y = c.Y - (gap + wordH * .92f + subH) / 2;
        if (drawIcon)
        {
            CampIcons.Draw(this, Icon, new Vector2(c.X, y + iconD / 2), iconD, done, fill);
            y += gap;
        }
        if (_word != "") Text(display, _word, wordSize, y, onInk, d * .86f);
        // Advances even when the word is empty, so the sub keeps the same place under where the
        // word would be.
        y += wordH * .92f;
        if (hasSub)
            foreach (string l in lines)
            {
                Text(body, l, subSize, y, Big ? Colors.White : CareerTheme.Muted, d * .86f);
                y += body.GetHeight(subSize) * .92f;
            }
        // A dot at the top right, drawn last so it is seen.
        if (_dot)
        {
            // At .72·r on both axes the dot sits about on the rim, at the top right.
            Vector2 m = c + new Vector2(r * .72f, -r * .72f);
            DrawCircle(m, 8 * K, Colors.White);
            DrawCircle(m, 6 * K, CareerTheme.Accent);
        }
    }

    public static readonly Color DockRing = new("7a86a0");
    static readonly Color Shade = new(.12f, .16f, .27f);

    /// <summary>Splits a line at the space nearest the middle, or, without spaces, at a middle dot or
    /// wide character; each half that does not fit is cut short with an ellipsis.</summary>
    static List<string> Split(Font font, string text, int size, float width)
    {
        // Shortens the text one character at a time until it fits with an ellipsis, always keeping
        // at least one character. Trailing spaces are dropped before the ellipsis is added. Text
        // that already fits comes back unchanged.
        string Trim(string t) { if (font.GetStringSize(t, default, -1, size).X <= width) return t; while (t.Length > 1 && font.GetStringSize(t + "…", default, -1, size).X > width) t = t[..^1]; return t.TrimEnd() + "…"; }
        bool spaced = text.Contains(' ');
        int cut = -1;
        bool dropCut = false;
        // Starts at 1 and stops before the last character so neither half can be empty.
        for (int i = 1; i < text.Length - 1; i++)
            if (spaced ? text[i] == ' ' : text[i] == '・' || text[i] > 0x2e80)
                if (cut < 0 || System.Math.Abs(i - text.Length / 2) < System.Math.Abs(cut - text.Length / 2)) { cut = i; dropCut = text[i] == ' ' || text[i] == '・'; }
        // With no place to cut, the whole text stays on one line, trimmed.
        return cut < 0
            ? new List<string> { Trim(text) }
            : new List<string> { Trim(text[..cut]), Trim(text[(cut + (dropCut ? 1 : 0))..]) };
    }

    /// <summary>The largest size, down to min, at which the text fits the width.</summary>
    static int Fit(Font font, string text, int size, int min, float width)
    {
        // Empty text keeps the starting size, so an empty word or sub costs no measuring.
        if (text == "") return size;
        while (size > min && font.GetStringSize(text, default, -1, size).X > width) size--;
        // May still be too wide: the size never goes below min. A starting size already under min
        // is returned as is.
        return size;
    }
}
