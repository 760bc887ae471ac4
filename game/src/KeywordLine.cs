using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>A card-ready paragraph: <see cref="GameTextMarkup"/> carries the text,
/// <see cref="KeywordArgs"/> its dynamic values. Values paint in their tone colour, wrap
/// the way the data string reads (data-wraps), and lead into a link at a wrapped line's
/// end. One connected paragraph rather than flowing text per link.</summary>
public partial class KeywordLine : Container
{
    /// <summary>False lays out one unbroken line instead — the account card titles,
    /// whose broken title names nothing.</summary>
    public bool Wrap = true;
    /// <summary>True sets each line in the middle of the width instead of at its left.</summary>
    public bool Centered;
    /// <summary>The card's leading.</summary>
    public int LineGap = 2;

    /// <param name="linkFont">Outline flags ride on the fonts here: hover marks the link,
    /// so a standing card's coloured ink keeps them off.</param>
    /// <param name="valueFont">Bodies give their values the tone colours; a caption's
    /// leaves its facts ink.</param>
    public static KeywordLine Of(string text, Font font, int size, Color ink,
        KeywordArgs? args = null, KeywordContext? context = null,
        Font? linkFont = null, Font? valueFont = null)
    {
        KeywordLine line = new() { MouseFilter = MouseFilterEnum.Ignore };
        line._space = font.GetStringSize(" ", fontSize: size).X;
        bool space = false;
        foreach (MarkupPiece piece in GameTextMarkup.Parse(text))
        {
            switch (piece.Kind)
            {
                case MarkupKind.Link:
                    Add(new KeywordLink
                    {
                        Id = piece.Value, Words = piece.Words, Font = linkFont ?? font,
                        FontSize = size, Context = context,
                    });
                    break;
                case MarkupKind.Arg:
                    if (args != null && args.TryGet(piece.Value, out var value))
                    {
                        if (args.Wraps(piece.Value))
                        {
                            string[] words = value.Item1.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < words.Length; i++)
                            {
                                // A data-wrapping value splits into one label per word, so the
                                // paragraph may break between its words; a space before the first
                                // word is kept only if the text before it had one.
                                if (i > 0) space = true;
                                Add(Word(words[i], KeywordLook.ToneColor(value.Item2), valueFont ?? font));
                            }
                        }
                        else
                        {
                            Add(Word(value.Item1, KeywordLook.ToneColor(value.Item2), valueFont ?? font));
                        }
                    }
                    else
                    {
                        // An arg with no value shows its own name in braces, in ink, so a missing
                        // value stays visible on the card.
                        Add(Word("{" + piece.Value + "}", ink, font));
                    }
                    break;
                default:
                    string s = piece.Value;
                    for (int i = 0; i < s.Length;)
                    {
                        if (char.IsWhiteSpace(s[i]))
                        {
                            space = true;
                            i++;
                            continue;
                        }
                        int end = i;
                        while (end < s.Length && !char.IsWhiteSpace(s[end])) end++;
                        // Each whitespace-free run is split further by LineBreaks; the units join
                        // with no space, so Layout keeps them on one line unless the run is longer
                        // than the whole width.
                        foreach (string unit in LineBreaks.Units(s[i..end]))
                            Add(Word(unit, ink, font));
                        i = end;
                    }
                    break;
            }
        }
        return line;

        void Add(Control c)
        {
            line.AddChild(c);
            // The first child never takes a leading space, so a paragraph that opens with
            // whitespace starts flush; Layout reads this list by child index, so every child must
            // come through Add.
            line._spaceBefore.Add(space && line._spaceBefore.Count > 0);
            space = false;
        }

        Label Word(string w, Color color, Font f)
        {
            Label label = new() { Text = w, MouseFilter = MouseFilterEnum.Ignore };
            label.AddThemeFontOverride("font", f);
            label.AddThemeFontSizeOverride("font_size", size);
            label.AddThemeColorOverride("font_color", color);
            label.AddThemeConstantOverride("line_spacing", 0);
            return label;
        }
    }

    public IEnumerable<KeywordLink> Links
    {
        get
        {
            foreach (Node child in GetChildren()) if (child is KeywordLink l) yield return l;
        }
    }

    private float _space;
    /// <summary>Set by <see cref="Layout"/>, by the width it wraps to: a parent cannot ask
    /// a flow to shrink below its longest unbreakable line, so the height stays where the
    /// draw put it.</summary>
    private float _height;
    private readonly List<bool> _spaceBefore = new();

    public override Vector2 _GetMinimumSize()
    {
        float widest = 0f, width = 0f;
        int n = 0;
        foreach (Node child in GetChildren())
        {
            if (child is not Control c) continue;
            float min = c.GetCombinedMinimumSize().X;
            widest = Mathf.Max(widest, min);
            // The unwrapped width counts the same spaces Layout adds, so an unbroken title
            // measures exactly as it draws.
            width += min + (n < _spaceBefore.Count && _spaceBefore[n] ? _space : 0f);
            n++;
        }
        // Wrapping may narrow the card to its widest single piece; until a sorting pass has
        // recorded a height, it is measured as one unbroken line.
        return new Vector2(Wrap ? widest : width, _height > 0f ? _height : Layout(float.MaxValue, false));
    }

    public override void _Notification(int what)
    {
        if (what != NotificationSortChildren) return;
        // Layout draws in the sorting pass, which is allowed to reposition but not resize,
        // so a draw that would change the height only asks to be measured again.
        float height = Layout(Wrap ? Size.X : float.MaxValue, true);
        // The half-pixel tolerance stops rounding jitter from asking for a new measure on every
        // sort.
        if (Mathf.Abs(height - _height) > 0.5f)
        {
            _height = height;
            UpdateMinimumSize();
        }
    }

    /// <summary>A control's ink, measured as the draw draws it: a link's own, a label's
    /// font's. A control's minimum is the box, not the glyph baked into it.</summary>
    private static float AscentOf(Control c) =>
        c is KeywordLink link ? link.Ascent
        : c is Label label ? label.GetThemeFont("font").GetAscent(label.GetThemeFontSize("font_size"))
        : c.GetCombinedMinimumSize().Y;

    /// <summary>Flows at <paramref name="width"/>, and draws only <paramref name="place"/>s.
    /// Every line's ink lands on one shared baseline: fonts carry different line space, so
    /// lines laid from each one's own top stair-step, and controls are top-left with the
    /// ink's start inside each.</summary>
    private float Layout(float width, bool place)
    {
        List<Control> controls = new();
        foreach (Node child in GetChildren())
            if (child is Control c) controls.Add(c);

        float y = 0f;
        for (int i = 0; i < controls.Count;)
        {
            // Greedy: a control joins unless its measured width would cross the card's
            // right edge.
            float width_used = 0f;
            int j = i;
            while (j < controls.Count)
            {
                float gap = j > i && _spaceBefore[j] ? _space : 0f;
                float need = controls[j].GetCombinedMinimumSize().X;
                // The first control on a line always joins, even when wider than the card, so the
                // loop always moves forward.
                if (j > i && width_used + gap + need > width) break;
                width_used += gap + need;
                j++;
            }
            // A line breaks only at a space: pieces joined without one move to the next
            // line together.
            if (j < controls.Count)
            {
                int at = j;
                while (at > i + 1 && !_spaceBefore[at]) at--;
                if (_spaceBefore[at] && at > i) j = at;
            }

            // One ascent to the line - the tallest control's - and the descent to its
            // deepest.
            float ascent = 0f, below = 0f;
            for (int k = i; k < j; k++)
            {
                float a = AscentOf(controls[k]);
                ascent = Mathf.Max(ascent, a);
                below = Mathf.Max(below, controls[k].GetCombinedMinimumSize().Y - a);
            }
            if (place)
            {
                float x = 0f;
                if (Centered)
                    for (int k = i; k < j; k++) x += (k > i && _spaceBefore[k] ? _space : 0f) + controls[k].GetCombinedMinimumSize().X;
                x = Centered ? Mathf.Max(0f, (Size.X - x) / 2f) : 0f;
                for (int k = i; k < j; k++)
                {
                    if (k > i && _spaceBefore[k]) x += _space;
                    Vector2 min = controls[k].GetCombinedMinimumSize();
                    // Each control drops by its ascent shortfall: with ascents 14 and 10, the
                    // smaller one sits 4 lower so both baselines meet at y + 14.
                    FitChildInRect(controls[k], new Rect2(x, y + ascent - AscentOf(controls[k]), min));
                    x += min.X;
                }
            }
            y += ascent + below + LineGap;
            i = j;
        }
        // The trailing LineGap after the last line is removed; no children gives 0.
        return Mathf.Max(0f, y - LineGap);
    }
}
