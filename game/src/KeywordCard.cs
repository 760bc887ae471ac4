using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The dictionary's entry card. It shows the name, the card's numbers line, one plain read,
/// the linked terms as pills, the back and close controls, and the guidebook line when one can
/// be reached (/keywords §9.4–§9.6).
/// </summary>
public partial class KeywordCard : PanelContainer
{
    public readonly string Id;

    /// <summary>The caller-assembled markup of a composed card (/torsatec-help §3.1); null for
    /// a single keyword's card.</summary>
    private readonly KeywordCardContent _content;
    private readonly KeywordArgs _args;
    private readonly bool _back;
    /// <summary>
    /// Font-size floor: TextSize raises any requested size to at least this, so a floor of 18 turns
    /// a 16-point line into 18.
    /// </summary>
    private readonly int _text;
    /// <summary>
    /// Tap-height floor: TapSize raises controls to at least this height, so a floor of 44 makes
    /// the 36-pixel buttons 44 tall.
    /// </summary>
    private readonly int _tap;

    /// <summary>Asks the pilot to go back; the flag tells whether the back control held focus
    /// when it was pressed (<see cref="ClosePressed"/> closes instead).</summary>
    public event Action<bool> BackPressed;

    public event Action ClosePressed;

    /// <summary>
    /// Filled during _Ready in the order inline links, pill links; back, close and the guidebook
    /// line are spliced in afterwards to make the focus circuit.
    /// </summary>
    private readonly List<Control> _focusables = new List<Control>();

    public KeywordCard(string id, KeywordArgs args, bool back, int textFloor, int tapFloor)
    {
        Id = id;
        _args = args;
        _back = back;
        _text = textFloor;
        _tap = tapFloor;
    }

    /// <summary>A composed card (a screen's contextual dictionary, /torsatec-help): the
    /// markup's own data, no keyword behind it, and no way onward, so
    /// <see cref="GuidebookLine"/> stays null.</summary>
    public KeywordCard(KeywordCardContent content, bool back, int textFloor, int tapFloor)
        : this("", content.Args, back, textFloor, tapFloor) => _content = content;

    /// <summary>
    /// Parameterless form with an empty id and null args. A keyword card still looks its entry up
    /// by Id in _Ready, so this form only renders correctly when that lookup succeeds.
    /// </summary>
    public KeywordCard() : this("", null, false, 0, 0)
    {
    }

    /// <summary>
    /// Read from the focus list, so it is empty until _Ready has run, and it also yields the inline
    /// links of a composed card.
    /// </summary>
    public IEnumerable<KeywordLink> Links => _focusables.OfType<KeywordLink>();

    public Button GuidebookLine { get; private set; }

    public bool HasFocusInside()
    {
        var owner = GetViewport()?.GuiGetFocusOwner();
        // True when the card itself or any descendant holds focus; false when the card has no
        // viewport yet.
        return owner != null && (owner == this || IsAncestorOf(owner));
    }

    private int TextSize(int size) => Math.Max(size, _text);

    private int TapSize(int height) => Math.Max(height, _tap);

    /// <summary>What the pilot focuses when the card appears over an interaction: the first
    /// term link, else whatever is focusable (the §11 item 11 guard, as a method so the pilot
    /// stays null-free).</summary>
    public void FocusFirst()
    {
        // Falls back to the back or close button when the card has no term links. It does nothing
        // before _Ready, because the list is still empty then.
        var first = _focusables.OfType<KeywordLink>().FirstOrDefault() ?? _focusables.FirstOrDefault();
        if (first != null) first.GrabFocus();
    }

    public override void _Ready()
    {
        var skin = KeywordLook.Skin;
        // entry is null for composed cards, so every later use of entry must sit behind a _content
        // check or a null-conditional.
        var entry = _content == null ? GameText.Keyword(Id) : null;
        var edge = _content?.Edge ?? KeywordLook.RoleColor(entry.Role);
        MouseFilter = MouseFilterEnum.Stop; // a tap on the panel is not a tap behind it
        // Width grows with the text floor above 15. A floor of 20 gives 330 * 1.333 = 440 pixels;
        // floors at or below 15 keep 330.
        int width = (int)(330f * Math.Max(1f, _text / 15f));
        CustomMinimumSize = new Vector2(width, 0);

        var box = KeywordLook.Box(skin.WindowFill, Math.Max(8, skin.Radius), 16, 12);
        box.BorderColor = edge;
        if (skin.Light)
        {
            box.BorderWidthLeft = 6; // the light track draws no edge stripe; this is the role's
            box.ContentMarginLeft += 6;
        }
        else
        {
            box.SetBorderWidthAll(2);
            box.BorderWidthTop = Math.Max(4, skin.StripeWidth);
        }
        box.ShadowColor = new Color(0.04f, 0.05f, 0.12f, skin.Light ? 0.32f : 0.6f);
        box.ShadowSize = 14;
        box.ShadowOffset = new Vector2(0, 6);
        AddThemeStyleboxOverride("panel", box);

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 6);
        AddChild(column);

        var title = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        title.AddThemeConstantOverride("separation", 6);
        column.AddChild(title);

        // The name leads, left-aligned.
        var name = Text(_content?.Term ?? GameText.Term(Id), KeywordLook.Display,
            Math.Max(26, (int)(_text * 1.45f)), KeywordLook.Readable(edge));
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        title.AddChild(name);

        Button back = null;
        if (_back)
        {
            // A word, not an arrow: "Back" names the destination.
            back = Button(GameText.Get("kw.card.back").ToUpperInvariant(), cross: false);
            back.Pressed += () => BackPressed?.Invoke(back.HasFocus());
            title.AddChild(back);
        }

        var close = Button("", cross: true);
        close.TooltipText = GameText.Get("kw.card.close");
        close.Pressed += () => ClosePressed?.Invoke();
        title.AddChild(close);

        // The card's own numbers (/torsatec-help §4.3): composed cards keep the one composed
        // line, single-token cards the carrier's; a keyword with no markup of its own shows no
        // line at all rather than the placeholder.
        string statsKey = null;
        if (_content != null) statsKey = _content.Num;
        else
        {
            string numKey = _args?.NumKey ?? entry.NumKey;
            // The placeholder case: a default NumKey with no table text. An overridden key from
            // the args is always looked up, even when it has no table entry.
            if (GameText.Table.Text(numKey) != null || numKey != entry.NumKey) statsKey = GameText.Get(numKey);
        }
        // A line whose markup cannot be filled from _args is dropped rather than shown
        // half-filled.
        if (statsKey != null && GameTextMarkup.Complete(statsKey, _args))
            column.AddChild(KeywordLine.Of(statsKey, KeywordLook.LabelSemi, TextSize(17), skin.Muted, _args,
                valueFont: KeywordLook.Data));

        // The plain read: a composed card's About, else the keyword's own line.
        if (_content == null || _content.About != null)
        {
            var about = Text(_content?.About ?? GameText.Get(entry.LineKey), KeywordLook.LabelSemi,
                TextSize(16), skin.Ink);
            about.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // 40 pixels narrower than the card, which leaves room for the box's content margins.
            // Without a minimum width, word wrap could collapse the label.
            about.CustomMinimumSize = new Vector2(width - 40, 0);
            column.AddChild(about);
        }

        if (_content?.Line != null)
        {
            var inline = KeywordLine.Of(_content.Line, KeywordLook.LabelSemi, TextSize(16),
                _content.About != null ? skin.Muted : skin.Ink, _args, valueFont: KeywordLook.Data);
            inline.CustomMinimumSize = new Vector2(width - 40, 0);
            column.AddChild(inline);
            foreach (var link in inline.Links)
            {
                link.FocusMode = FocusModeEnum.All; // the §7.6.1 four-way circuit
                _focusables.Add(link);
            }
        }

        // Only links that resolve to a keyword are shown.
        var links = (_content?.Links ?? entry.Links).Where(l => GameText.Keyword(l) != null).ToList();
        if (links.Count > 0)
        {
            column.AddChild(new Control { CustomMinimumSize = new Vector2(0, 2), MouseFilter = MouseFilterEnum.Ignore });
            var linkFont = FontFallback.Vary(KeywordLook.Label);
            linkFont.SpacingGlyph = 1;
            linkFont.SpacingSpace = 3; // the words between links must read as gaps (§11 item 7)
            // When neither source names a links label, "linked-to" is used.
            column.AddChild(Text(GameText.Get(KeywordEntry.LinksLabelKey((_content != null ? _content.LinksLabel : entry.LinksLabel) ?? "linked-to")).ToUpperInvariant(),
                linkFont, TextSize(13), skin.Muted));
            var links2 = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
            links2.AddThemeConstantOverride("h_separation", 6);
            links2.AddThemeConstantOverride("v_separation", 6);
            column.AddChild(links2);
            foreach (var id in links)
            {
                var link = new KeywordLink
                {
                    Id = id,
                    Style = KeywordStyle.Pill,
                    Font = KeywordLook.Label,
                    FontSize = TextSize(15),
                    MinHeight = TapSize(34),
                };
                links2.AddChild(link);
                _focusables.Add(link);
            }
        }

        // The card's one way onward (§10.2), left-aligned at the foot of the card. The close
        // signal precedes the open.
        Button guideLine = null;
        var guide = KeywordCards.Guidebook; // an injected shell action; a null one shows nothing to reach
        if (guide != null && entry?.Guide != null)
        {
            guideLine = Button(GameText.Get("kw.card.guide").ToUpperInvariant() + "  ›", cross: false, flat: true);
            guideLine.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            guideLine.Pressed += () =>
            {
                // Closing comes first so the card is dismissed before the guidebook opens.
                // Reversing the order would fire close after the new view had opened.
                ClosePressed?.Invoke();
                // Id is the empty string on composed cards, but this line only exists when entry
                // is non-null, that is, on keyword cards.
                guide(Id);
            };
            column.AddChild(guideLine);
            GuidebookLine = guideLine;
        }

        // Focus order (§11 item 11): back, close, the links, then the guidebook line, as one
        // closed circuit built from the list.
        _focusables.Insert(0, close);
        // Inserted after close at index 0, so back ends up first and close second.
        if (back != null) _focusables.Insert(0, back);
        if (guideLine != null) _focusables.Add(guideLine);
        for (int i = 0; i < _focusables.Count; i++)
        {
            var c = _focusables[i];
            // Adding Count before the modulo keeps the index non-negative at i = 0, which wraps
            // focus to the last control. With a single control, every neighbour is itself.
            var previous = _focusables[(i + _focusables.Count - 1) % _focusables.Count];
            var next = _focusables[(i + 1) % _focusables.Count];
            c.FocusNeighborLeft = c.FocusNeighborTop =
                c.FocusPrevious = c.GetPathTo(previous);
            c.FocusNeighborRight = c.FocusNeighborBottom =
                c.FocusNext = c.GetPathTo(next);
        }
        // The card fades in.
        Modulate = new Color(1, 1, 1, 0);
        // The fade starts at alpha 0 and reaches full opacity in 0.08 seconds.
        CreateTween().TweenProperty(this, "modulate:a", 1f, 0.08);
    }

    private static Label Text(string text, Font font, int size, Color color)
    {
        var label = new Label { Text = text, MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// <summary>flat: the guidebook line — unframed and muted, in the same §7.6.1 focus
    /// circuit; the other buttons keep their framed look.</summary>
    private Button Button(string text, bool cross, bool flat = false)
    {
        var skin = KeywordLook.Skin;
        int tap = TapSize(36);
        // A cross button is square at the tap height. Other buttons size their width to their
        // text.
        var button = cross ? new KeywordCrossButton() : new Button();
        button.Text = text;
        button.FocusMode = FocusModeEnum.All;
        button.MouseDefaultCursorShape = CursorShape.PointingHand;
        button.CustomMinimumSize = new Vector2(cross ? tap : 0, tap);
        button.SizeFlagsVertical = SizeFlags.ShrinkBegin;

        // A transparent rest fill keeps the flat line unframed, and its hover reuses that same
        // transparent fill.
        var rest = flat ? new Color(0, 0, 0, 0) : (skin.Light ? skin.Inset : skin.FrameMid);
        var normal = KeywordLook.Box(rest, 8, flat ? 0 : 12, 0);
        var hover = KeywordLook.Box(flat ? rest : rest.Lerp(skin.Accent, 0.15f), 8, flat ? 0 : 12, 0);
        var pressed = KeywordLook.Box(
            CareerTheme.FillFor(skin.Accent, skin.OnAccent), 8, flat ? 0 : 12, 0);
        // The focus ring: an accent outline with rounded corners (§6.9.2)
        var ring = new StyleBoxFlat { DrawCenter = false, BorderColor = skin.Accent, AntiAliasing = true };
        ring.SetBorderWidthAll(2);
        ring.SetCornerRadiusAll(9);
        ring.SetExpandMarginAll(2);
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", pressed);
        // Without this override, holding the pointer on a pressed button would fall back to the
        // theme's default look.
        button.AddThemeStyleboxOverride("hover_pressed", pressed);
        button.AddThemeStyleboxOverride("focus", ring);
        button.AddThemeFontOverride("font", KeywordLook.Label);
        button.AddThemeFontSizeOverride("font_size", TextSize(flat ? 13 : 14));
        var textColor = flat ? skin.Muted : skin.Ink;
        foreach (var name in new[] { "font_color", "font_hover_color", "font_focus_color" })
            button.AddThemeColorOverride(name, textColor);
        button.AddThemeColorOverride("font_pressed_color", skin.OnAccent);
        button.AddThemeColorOverride("font_hover_pressed_color", skin.OnAccent);
        return button;
    }
}
