/*
 * Builds a full-screen album that lists the album pages from BondAlbum.Pages as a scrolling,
 * centred grid of postcards under a top bar with counts and a back button, or shows a message when
 * there are no pages. Open sets the content fields before attaching the screen, because _Ready
 * reads them as soon as the screen enters the tree. _Ready saves the window state returned by
 * CareerTheme.UseWindow, and _ExitTree hands it back to CareerTheme.Restore. The back button and
 * Escape/ui_cancel both go through Close, which raises Closed once and frees the node.
 */
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Bond album: one surface of photographed Pokemon the trainer has bonded
/// with. Dense grids stay on this screen; the big flip is earned detail.
/// </summary>
public partial class CareerBondAlbum : Control
{
    /// <summary>
    /// Raised at most once, by Close, just before the node is queued for freeing.
    /// </summary>
    public event System.Action Closed;

    public ContentPack Pack;
    public CareerContent Content;
    public CareerCollection Collection;
    /// <summary>
    /// Compared with each card's entry species to pick the card that starts focused; with no match,
    /// the first card is used.
    /// </summary>
    public string Start;
    /// <summary>
    /// Read only in the deferred focus callback, so it takes effect after layout.
    /// </summary>
    public bool FlipStart;

    readonly List<CareerPostcard> _cards = new();
    (bool All, int Min, int Max) _floorsBefore;
    /// <summary>
    /// Guards Close so Escape and the back button cannot both raise Closed before the node is
    /// freed.
    /// </summary>
    bool _closing;

    public static CareerBondAlbum Open(Node parent, ContentPack pack,
                                       CareerContent content,
                                       CareerCollection collection)
    {
        // Fields are set in the initializer, before AddChild. If the parent is already in the
        // tree, _Ready runs during AddChild.
        var a = new CareerBondAlbum { Pack = pack, Content = content, Collection = collection };
        parent.AddChild(a);

        return a;
    }

    public override void _Ready()
    {
        // Taken first so the earlier window state can be restored on exit.
        _floorsBefore = CareerTheme.UseWindow(this);
        Theme = CareerTheme.Build();
        // Stop keeps clicks from reaching controls beneath this full-screen overlay.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(new CareerBackdrop());
        var m = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        m.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        foreach (var s in new[] {"left","right","top","bottom"})
        {
            m.AddThemeConstantOverride("margin_" + s, 12);
        }

        AddChild(m);

        var col = CareerSetupScreen.VBox(10);
        m.AddChild(col);

        var pages = BondAlbum.Pages(Collection, Content, Pack);
        col.AddChild(TopBar(pages));

        var frame = CareerSetupScreen.Window(14, 12);
        frame.SizeFlagsVertical = SizeFlags.ExpandFill;
        col.AddChild(frame);

        // This early return also skips the focus code below, which indexes _cards[0] and needs at
        // least one card.
        if (pages.Count == 0)
        {
            var none = CareerTheme.Text(GameText.Get("album.none"), CareerTheme.Display, 30, CareerTheme.Muted);
            none.HorizontalAlignment = HorizontalAlignment.Center;
            none.VerticalAlignment = VerticalAlignment.Center;
            frame.AddChild(none);

            return;
        }

        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,
            FollowFocus = true,
        };
        frame.AddChild(scroll);

        var flow = new HFlowContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = FlowContainer.AlignmentMode.Center,
        };
        var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        foreach (var s in new[] {"left","right","top","bottom"})
        {
            pad.AddThemeConstantOverride("margin_" + s, 8);
        }

        flow.AddThemeConstantOverride("h_separation", 18);
        flow.AddThemeConstantOverride("v_separation", 18);
        scroll.AddChild(pad);
        pad.AddChild(flow);

        for (int i = 0; i < pages.Count; i++)
        {
            // i % 3 cycles 0,1,2, so tilts repeat -1.2, 0, 1.2. Phase grows by 23 per card: 0, 23,
            // 46.
            var c = new CareerPostcard
            {
                Pack = Pack,
                Content = Content,
                Page = pages[i],
                Tilt = ((i % 3) - 1) * 1.2f,
                Phase = i * 23,
            };
            flow.AddChild(c);
            _cards.Add(c);
        }

        // Start focused on the photo just earned, if it's in the grid.
        var first = _cards.FirstOrDefault(c => c.Page.Entry.Species == Start) ?? _cards[0];
        // Deferred so focus and flip happen after the cards have been added and laid out. The tree
        // check covers the album being closed before the call runs.
        Callable.From(() =>
        {
            if (!IsInsideTree())
            {
                return;
            }

            first.GrabFocus();
            if (FlipStart)
            {
                first.Flip();
            }
        }).CallDeferred();
    }

    Control TopBar(IReadOnlyList<AlbumPage> pages)
    {
        var frame = CareerSetupScreen.Window(18, 8);
        var row = CareerSetupScreen.HBox(14);
        frame.AddChild(row);
        var titles = CareerSetupScreen.VBox(0);
        titles.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        titles.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(titles);
        titles.AddChild(CareerTheme.Text(GameText.Get("album.title"), CareerTheme.Display, 32));
        // Number of pages with AtTop set, shown inside the facts line through the "top" keyword.
        int top = pages.Count(p => p.AtTop);
        titles.AddChild(CareerTheme.Text(
            GameText.Format("album.facts", pages.Count,
                new KeywordArgs().Set("top", GameText.Format("album.facts-top", top),
                                      Tone.Plain)),
            CareerTheme.Label, 16, CareerTheme.Readable(CareerTheme.Accent)));

        // The hint appears only when there are cards to act on.
        if (pages.Count > 0)
        {
            var hint = CareerTheme.Text(GameText.Get("album.hint"), CareerTheme.LabelSemi, 14, CareerTheme.Muted);
            hint.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(hint);
        }

        var back = CareerSetupScreen.MakeButton(GameText.Get("career.hall.back"));
        back.CustomMinimumSize = new Vector2(150, CareerTheme.Tap(64));
        back.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        back.Pressed += Close;
        row.AddChild(back);

        return frame;
    }

    public override void _ExitTree()
    {
        CareerTheme.Restore(_floorsBefore);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Matches a fresh Escape press (echoes from a held key are ignored) or the ui_cancel
        // action. The input is marked handled so no other node reacts to it.
        if ((e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
            || e.IsActionPressed("ui_cancel"))
        {
            GetViewport().SetInputAsHandled();
            Close();
        }
    }

    void Close()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        Closed?.Invoke();
        QueueFree();
    }

    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
