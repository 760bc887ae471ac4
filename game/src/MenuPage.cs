using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// One page inside a <see cref="MenuScreen"/>. A page holds a column of
/// <see cref="MenuCard"/>s; arrow keys move focus between them and the screen
/// scrolls the focused card into view. This is the unit of motion: a new page
/// slides into place, the title stays put.
/// </summary>
public abstract partial class MenuPage : Control
{
    /// <summary>The screen hosting this page; set by <see cref="MenuScreen.Show"/>.</summary>
    public MenuScreen Menu { get; set; }

    /// <summary>The page's cards in reading order; leftmost item in navigation.</summary>
    protected readonly List<MenuCard> Cards = new();

    private int _last;

    protected MenuPage()
    {
        // The page itself is only a layout surface; ignoring the mouse lets clicks reach the cards
        // and controls under it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public abstract void Build();

    /// <summary>
    /// Adopt change arriving mid-page. Pages pull fresh data here: a popup that
    /// commits state must repaint anything underneath that reads it.
    /// </summary>
    public virtual void OnShow() { }

    /// <summary>Restore change leaving the page: flags a child may set, etc.</summary>
    public virtual void OnHide() { }

    /// <summary>Handle a back action; return false to let the screen navigate back.</summary>
    public virtual bool Back() => false;

    /// <summary>
    /// Place focus on the card this page last had it on, else a sensible first
    /// card. Entering a page makes its card the remembered one and hushes the
    /// move sweep: none of this moved the mouse, so any of it would sound fake.
    /// </summary>
    public virtual void FocusDefault()
    {
        // Same guard as FocusCard: an empty page has no valid range for Math.Clamp.
        if (Cards.Count == 0)
        {
            return;
        }

        // Hush before grabbing focus, since GrabFocus fires the card's Focused handler at once and
        // that move should not sound like a player step.
        MenuSound.HushMoves();
        // _last can sit past the end after the page rebuilds with fewer cards; clamping means a
        // remembered 7 on a 3-card page focuses card 2 instead of throwing.
        Cards[Math.Clamp(_last, 0, Cards.Count - 1)].GrabFocus();
    }

    /// <summary>The index of the focused card, or -1 if none.</summary>
    public int FocusedCard() => Cards.FindIndex(static (c) => c.HasFocus());

    /// <summary>Where focus last landed; held without taking focus while on another page.</summary>
    public int LastCard
    {
        get => _last;
        // Only negatives are cut here; the upper bound is left to FocusDefault, because the page
        // may not have built its cards yet when this is set.
        set => _last = Math.Max(0, value);
    }

    /// <summary>Put focus on card <paramref name="i"/>, clamped to the page.</summary>
    public void FocusCard(int i)
    {
        // With no cards there is nothing to clamp into: Math.Clamp(i, 0, -1) would throw because
        // the minimum exceeds the maximum.
        if (Cards.Count == 0)
        {
            return;
        }

        // Clamping before storing keeps _last a real index, so FocusCard(99) on a 4-card page
        // remembers 3, not 99.
        _last = Math.Clamp(i, 0, Cards.Count - 1);
        FocusDefault();
    }

    /// <summary>
    /// Track a focusable card: remember where focus lands and let
    /// <see cref="OnFocused"/> refresh the page's preview.
    /// </summary>
    protected MenuCard Track(MenuCard card)
    {
        var i = Cards.Count;
        Cards.Add(card);
        card.Focused += () =>
        {
            // Each handler captures the index the card had when tracked, so removing or reordering
            // Cards without rebuilding the handlers leaves focus recorded against the wrong card.
            _last = i;
            OnFocused(card);
        };
        return card;
    }

    protected virtual void OnFocused(MenuCard card) { }

    /// <summary>Freeze a control at a fixed position and minimum size.</summary>
    protected static T Place<T>(T c, float x, float y, float w, float h)
        where T : Control
    {
        c.Position = new Vector2(x, y);
        c.CustomMinimumSize = new Vector2(w, h);
        // Size is set as well as the minimum because a control outside a container is not resized
        // to its minimum on its own.
        c.Size = new Vector2(w, h);
        return c;
    }

    /// <summary>
    /// Anchor a control to the viewport's right edge, so it stays inside the
    /// visible stage at any width rather than riding in the oversized client area.
    /// </summary>
    protected static T PlaceRight<T>(T c, float w, float top, float bottom)
        where T : Control
    {
        c.AnchorLeft = 1f;
        c.AnchorRight = 1f;
        c.AnchorTop = 0f;
        c.AnchorBottom = 1f;
        // With both horizontal anchors at the right edge, a negative left offset of w and a zero
        // right offset give a box exactly w wide, flush right.
        c.OffsetLeft = -w;
        c.OffsetRight = 0f;
        c.OffsetTop = top;
        // The bottom anchor is at 1, so a negative offset lifts the edge bottom pixels above the
        // viewport floor.
        c.OffsetBottom = -bottom;
        return c;
    }

    /// <summary>
    /// The inset rounded well behind a card's icon: the shape the game's HP and
    /// item plates use to give an icon its own surface.
    /// </summary>
    protected static Control Well(Control inner, float size = 56f)
    {
        var well = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(size, size), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        var box = new StyleBoxFlat { BgColor = MenuStyle.Inset, AntiAliasing = true };
        box.SetCornerRadiusAll(10);
        well.AddThemeStyleboxOverride("panel", box);
        var inset = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        inset.AddChild(inner);
        well.AddChild(inset);
        return well;
    }

    /// <summary>The standard primary-accent icon in an inset well.</summary>
    protected static Control IconWell(string icon)
        => Well(MenuStyle.IconRect(icon, MenuStyle.Accent, 30));

    /// <summary>
    /// A focusable slab row: an inset icon <paramref name="well"/> beside a
    /// title and subtitle, an optional trailing <paramref name="chip"/>, and
    /// whatever <paramref name="onActivate"/> does on Enter. Everything row-level
    /// goes through here, so the whole menu reads as one surface of one shape.
    /// Every slab is 452 wide.
    /// </summary>
    protected MenuCard Slab(int row, Control well, string title, string sub, bool dim = false, string chip = null)
    {
        var card = Track(new MenuCard { Dim = dim, PadX = 20, PadY = 18 });
        // Rows step 106 apart for a 96-high slab, leaving a 10-pixel gap; row 2 starts at 4 + 212
        // = 216.
        Place(card, 0, 4 + row * 106, 452, 96);

        var rowBox = MenuStyle.HBox(16);
        card.AddChild(rowBox);
        rowBox.AddChild(well);

        var col = MenuStyle.VBox();
        // The text column takes the spare width, which pushes an optional chip to the row's far
        // end.
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var name = MenuStyle.Title(title, 28);
        var detail = MenuStyle.Body(sub, 15);
        // The subtitle trims with an ellipsis rather than widening the fixed 452-wide slab.
        detail.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        detail.ClipText = true;
        col.AddChild(name);
        col.AddChild(detail);
        if (dim)
        {
            // Ownership greys the row the way empty plates grey the party:
            // flat, recessed, still legible, still a button.
            col.Modulate = new Color(1, 1, 1, 0.6f);
        }
        rowBox.AddChild(col);

        if (chip != null)
        {
            var soft = MenuStyle.Soft(chip);
            // The chip sits at the top of the row instead of centring against the title and
            // subtitle.
            soft.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            rowBox.AddChild(soft);
        }

        AddChild(card);
        return card;
    }

    /// <summary>The big accent card a page shows the focused card's subject in.</summary>
    protected static PanelContainer PreviewPanel()
    {
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", MenuStyle.Card(0.97f));
        return panel;
    }

    /// <summary>
    /// A centred action button. An action is a value on the page's current
    /// subject, not a place to go, so it carries no arrow. Width 0 sizes it to
    /// its label: the buttons that used to pad their text with spaces did so
    /// because they stretched to the card behind them.
    /// </summary>
    protected MenuCard Button(string text, bool accent, float width = 0)
    {
        // A zero width in the minimum size lets the card grow to its label while keeping a
        // 48-pixel height.
        var card = Track(new MenuCard { Stripe = false, PadX = 18, PadY = 8, Cursor = false, CustomMinimumSize = new Vector2(width, 48) });
        var row = MenuStyle.HBox(8);
        row.Alignment = BoxContainer.AlignmentMode.Center;
        card.AddChild(row);
        row.AddChild(MenuStyle.Title(text, 21, accent ? MenuStyle.AccentText : MenuStyle.Ink));
        return card;
    }

    /// <summary>An inset status line: small-caps label, then the text.</summary>
    protected static PanelContainer Strip(string label, string text, string accentText = null, float height = 44)
        => Strip(label, MenuStyle.Body(text, 16, MenuStyle.Ink), accentText, height);

    /// <summary>
    /// A status line around any content, for rows whose middle is not plain
    /// text: a caught party's member icons, say. The label keeps the left edge
    /// and an optional <paramref name="accentText"/> the right, so every strip
    /// in the game reads as one family.
    /// </summary>
    protected static PanelContainer Strip(string label, Control text, string accentText = null, float height = 44)
    {
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(0, height) };
        var box = new StyleBoxFlat { BgColor = MenuStyle.Inset, ContentMarginLeft = 14, ContentMarginRight = 14, AntiAliasing = true };
        box.SetCornerRadiusAll(8);
        panel.AddThemeStyleboxOverride("panel", box);

        var row = MenuStyle.HBox(10);
        row.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        panel.AddChild(row);
        row.AddChild(MenuStyle.Caps(label, 12));
        // Centring the caller's content lines it up with the label on one baseline row whatever
        // its own height.
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(text);
        if (accentText != null)
        {
            row.AddChild(MenuStyle.Number(accentText, 16, MenuStyle.AccentText));
        }
        return panel;
    }

    protected static void Clear(Node n)
    {
        // Each child is detached at once so its slot is free for a rebuild in the same frame; the
        // node itself is freed only at frame end.
        foreach (var c in n.GetChildren())
        {
            n.RemoveChild(c);
            c.QueueFree();
        }
    }

}

/// <summary>
/// A stage heading that is itself a focus trigger: the game's <c>stage-plate</c>
/// (dark translucent gradient, gold skew) that presses and holds with focus,
/// borderless until then. It holds the spot where the old summary strip sat, so
/// a page opens on one gold rim either way.
/// </summary>
public partial class StagePlate : MenuCard
{
    public StagePlate()
    {
        Stripe = false;
        Cursor = false;
        PadX = 16;
        PadY = 4;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    /// <summary>
    /// The plate is drawn in code rather than themed so its shadow can change with focus on every
    /// redraw.
    /// </summary>
    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        var plate = MenuStyle.ChipBox(new Color(MenuStyle.Fill, 0.96f), 16, 4, 10);
        // Lifted off the page: a low gold cast at rest (a panel on a light
        // cream page reads better warm than grey) on light themes, a deeper
        // dark on night themes; a held gold halo while focused.
        plate.ShadowColor = HasFocus()
            ? new Color(MenuStyle.Accent, 0.5f)
            : new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.18f : 0.4f);
        plate.ShadowSize = HasFocus() ? 14 : 8;
        // A focused halo is centred with no offset; at rest the shadow drops 4 pixels to read as
        // lifted.
        plate.ShadowOffset = HasFocus() ? Vector2.Zero : new Vector2(0, 4);
        DrawStyleBox(plate, rect);
        // Unfocused plates stop here: the plate stays borderless until it takes focus.
        if (!HasFocus())
        {
            return;
        }

        // The ring wraps the skewed quad rather than tracing the layout rect.
        var ring = new StyleBoxFlat
        {
            DrawCenter = false,
            BorderColor = MenuStyle.Accent,
            Skew = plate.Skew,
            AntiAliasing = true,
        };
        ring.SetBorderWidthAll(3);
        ring.SetCornerRadiusAll(11);
        // Growing the rect by one pixel draws the ring just outside the plate's edge rather than
        // over it.
        DrawStyleBox(ring, rect.Grow(1));
    }
}
