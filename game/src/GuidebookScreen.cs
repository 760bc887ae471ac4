using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.Control;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// The Derby Guide's Guidebook: every keyword as a card on one scrollable page, grouped by
/// where it is talked about, with a search box and filters. Locked ones stay in the index but
/// show only a silhouette until Chansey teaches you them.
/// The tree is paused while it is open; Esc closes it.
public partial class GuidebookScreen : CanvasLayer
{
    /// Every open Guidebook, so a second Guide opens it rather than stacking another.
    public static GuidebookScreen Current { get; private set; }

    /// <summary>
    /// A screen that is fading out after Close still exists but has _closing set. It counts as not
    /// showing, so Show builds a fresh one instead of reselecting on a screen that is about to free
    /// itself.
    /// </summary>
    public static bool Showing => Current != null && GodotObject.IsInstanceValid(Current) && !Current._closing;

    /// The card to select when it opens. Null starts on NEW (else the last one read, else the
    /// first page) so it shows whatever is unread.
    public string Start;
    /// <summary>
    /// This is static, so the last card read outlives the screen. The next open falls back to it
    /// when nothing is NEW.
    /// </summary>
    private static string _lastRead;

    private Control _root;
    private PanelContainer _panel;
    private ScrollContainer _listScroll, _pageScroll;
    private VBoxContainer _page;
    private Label _count;
    private LineEdit _search;
    private Button _newChip;
    private Label _empty;
    private bool _newOnly;
    private Button _tipsButton;
    private string _current;
    private (bool Phone, int Text, int Tap) _floors;
    private Control _returnFocus;
    private bool _wasPaused, _closing;
    private bool _placed;
    /// The keywords that are open right now, live off CareerGuide.Now.Keywords, so a chip
    /// opening under the player's eye reads the same as one that was already open.
    private IReadOnlySet<string> _open = new HashSet<string>();
    private readonly Dictionary<string, GuidebookChip> _chips = new();
    private readonly List<(Control Spacer, Control Header, Control Flow, List<string> Ids)> _sections = new();

    /// The chip of one keyword, for the script finale to sit over.
    public Control Chip(string id) => _chips.TryGetValue(id, out var chip) ? chip : null;

    /// Where the index sits, for the guide's packet highlight.
    public Rect2 IndexRect => _listScroll.GetGlobalRect();

    /// Raised once, after the walk in finishes. The guide pulses the packet off it.
    public static event Action<GuidebookScreen> Opened;

    public Button TipsButton => _tipsButton;

    /// Shows Chansey's Derby Tips page. The Guide reaches it from its own NEW chip; the
    /// script finale points at that chip and the player opens the page themselves.
    public void ShowTips()
    {
        if (_current != null && _chips.TryGetValue(_current, out var was))
            was.Selected = false;
        _current = null;
        foreach (Node n in _page.GetChildren(false)) n.QueueFree();

        var skin = MenuStyle.Skin;
        _page.AddChild(MenuStyle.Text(GameText.Get("guide.book.tips"), MenuStyle.Display, TextSize(36),
            Readable(skin.Accent)));
        var lines = ChanseyTips.Lines;
        _page.AddChild(Para(GameText.Get(lines.Count > 0 ? "guide.book.tips-line" : "guide.book.tips-none"),
            MenuStyle.Semi, TextSize(17), skin.Muted));

        var happy = GameContent.Texture("guide/chansey/Happy.png");
        foreach (var line in lines)
        {
            var row = MenuStyle.HBox(10);
            if (happy != null)
                row.AddChild(new TextureRect
                {
                    Texture = happy, CustomMinimumSize = new Vector2(30, 30),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspect,
                    TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                    SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
                });
            var text = KeywordLine.Of(line, MenuStyle.Semi, TextSize(19), skin.Ink);
            text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(text);
            _page.AddChild(row);
        }
        _pageScroll.ScrollVertical = 0;
        MenuSound.Play("select");
    }

    public LineEdit SearchField => _search;
    public Button NewChip => _newChip;

    /// The id on screen now.
    public string Entry => _current;

    /// The one already on screen when there is one, else starts a walk in.
    public static GuidebookScreen Show(Node over, string id)
    {
        if (Showing)
        {
            // A null id keeps the page already shown. focusChip is true so the chip takes focus as
            // if it had been picked.
            Current.Select(id ?? Current._current, true);
            return Current;
        }
        // With no SceneTree there is no root to attach to, so callers get null back and must check
        // for it.
        if ((Engine.GetMainLoop() as SceneTree)?.Root is not { } root) return null;
        // Any open keyword preview is closed first. Its own close would otherwise fight this
        // screen for focus and for Back.
        KeywordCards.Close();
        var screen = new GuidebookScreen { Start = id, Name = "Guidebook" };
        // Current is set before AddChild, because AddChild runs _Ready at once. Anything _Ready
        // raises then sees this screen as Current, and a second Show made in that window reuses it
        // instead of stacking a new one.
        Current = screen;
        root.AddChild(screen);
        return screen;
    }

    public override void _Ready()
    {
        Layer = 93;
        // The screen must keep processing while it pauses the tree. Without this, its tweens,
        // timer and input would freeze along with the game.
        ProcessMode = ProcessModeEnum.Always;
        // The prior pause state is kept so Close restores it instead of always unpausing. A guide
        // opened over an already paused menu leaves that menu paused.
        _wasPaused = GetTree().Paused;
        GetTree().Paused = true;
        // This is read before Build adds any controls, so it holds the control underneath that had
        // focus, and Close returns focus there.
        _returnFocus = GetViewport().GuiGetFocusOwner();
        _floors = KeywordLook.Floors(this);
        Guidebook.Refresh();
        GuidebookToast.Clear();
        _open = Guidebook.OpenNow;
        Build();
        MenuSound.Play("select");
        // The fallback order decides the first page. It uses Start when it names a real keyword.
        // Otherwise it takes the first NEW entry that is open, then the last one read if it is
        // still a keyword, then the first open keyword, then the first keyword of all. First()
        // throws when the keyword table is empty.
        var first = Start != null && GameText.Keyword(Start) != null
            ? Start
            : Guidebook.New.FirstOrDefault(_open.Contains)
              ?? (_lastRead != null && GameText.Keyword(_lastRead) != null
                  ? _lastRead
                  : (GameText.Table.Keywords.Keys.FirstOrDefault(_open.Contains)
                     ?? GameText.Table.Keywords.Keys.First()));
        Select(first, true);
        // The panel starts 18 px low and transparent. The tween below reads Position after that
        // shift, so it ends back at the place Build gave it.
        _root.Modulate = new Color(1, 1, 1, 0);
        _panel.Position += new Vector2(0, 18);
        var fade = CreateTween().SetParallel();
        fade.TweenProperty(_root, "modulate:a", 1f, 0.14);
        fade.TweenProperty(_panel, "position:y", _panel.Position.Y - 18, 0.2)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        // processAlways is true so the timer runs while the tree is paused. At 0.4 s it fires
        // after the 0.2 s slide has ended.
        GetTree().CreateTimer(0.4, true, false, false).Timeout += () =>
        {
            // A screen closed during the walk in never raises Opened, so the packet pulse never
            // lands on a dying screen.
            if (!_closing) Opened?.Invoke(this);
        };
        GD.Print($"Guidebook: opens at {first} ({_open.Count} of {GameText.Table.Keywords.Count} open)");
    }

    /// The platform floor, or the value itself when it's larger.
    private int TextSize(int size) => Math.Max(size, _floors.Text);
    private int TapSize(int height) => Math.Max(height, _floors.Tap);
    private bool Phone => _floors.Phone;

    private void Build()
    {
        var skin = MenuStyle.Skin;
        _root = new Control { Theme = UiTheme.Build(), MouseFilter = Control.MouseFilterEnum.Stop };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        // Darker than the notebook: this is a look-it-up surface, not a ledger, and the globe
        // still reads through. A MOUSE click outside the panel closes it; a focused click on
        // some other control underneath only moves focus (no gui_input) so it can't.
        var dim = new ColorRect { Color = new Color(MenuStyle.Navy, 0.55f), MouseFilter = Control.MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        dim.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) Close();
        };
        _root.AddChild(dim);

        // Full-width up to 1400 px on desktop, centred, with an edge margin all round.
        var viewport = _root.GetViewportRect().Size;
        float edge = Phone ? 12 : 32;
        // Example: a 1920 px viewport gives (1920 - 1400) / 2 = 260, so the panel is 1400 wide. A
        // 1280 px viewport gives a negative value, so the floor of 40 holds and the panel is 1200
        // wide.
        float side = Math.Max(Phone ? 16f : 40f, (viewport.X - 1400f) / 2f);
        _panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        var box = MenuStyle.Card(1, Phone ? 22 : 28, Phone ? 14 : 20, true);
        _panel.AddThemeStyleboxOverride("panel", box);
        _panel.Position = new Vector2(side, edge);
        _panel.Size = new Vector2(viewport.X - side * 2, viewport.Y - edge * 2);
        _root.AddChild(_panel);
        var outer = MenuStyle.VBox(Phone ? 10 : 16);
        _panel.AddChild(outer);

        // The top bar is fixed; everything under it is one cell the two columns scroll within,
        // rather than each column rolling on its own: they read as a spread, not two lists.
        var bar = MenuStyle.HBox(14);
        outer.AddChild(bar);
        // The title floats in a recessed chip, the page's drawn top.
        var titleChip = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        titleChip.AddThemeStyleboxOverride("panel", MenuStyle.ChipBox(MenuStyle.AccentFill, 18, 6, 10));
        titleChip.AddChild(MenuStyle.Title(GameText.Get("guide.book.name"), TextSize(26), skin.OnAccent));
        bar.AddChild(titleChip);
        _tipsButton = Button(GameText.Get("guide.book.tips").ToUpperInvariant(), TextSize(15));
        _tipsButton.Pressed += ShowTips;
        bar.AddChild(_tipsButton);
        bar.AddChild(new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        _count = MenuStyle.Text(CountText(), MenuStyle.Tracked(MenuStyle.Label, 1), TextSize(17), skin.Muted);
        _count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bar.AddChild(_count);
        var back = Button(GameText.Get("guide.book.back").ToUpperInvariant(), TextSize(15));
        back.Pressed += Close;
        bar.AddChild(back);
        var page = MenuStyle.HBox(Phone ? 18 : 28);
        page.SizeFlagsVertical = SizeFlags.ExpandFill;
        outer.AddChild(page);

        // The shelf is a FIXED share of the page's inner width, clamped, not sized by its
        // contents. The page takes whatever is left.
        float inner = _panel.Size.X - box.ContentMarginLeft - box.ContentMarginRight;
        var shelf = MenuStyle.VBox(Phone ? 6 : 10);
        // Example on desktop: an inner width of 1000 gives 340. An inner width of 800 gives 272,
        // which the clamp raises to 300. An inner width of 2000 is capped at 560.
        shelf.CustomMinimumSize = new Vector2(Math.Clamp(inner * (Phone ? 0.40f : 0.34f), 300f, 560f), 0);
        page.AddChild(shelf);
        shelf.AddChild(SearchRow());
        _empty = MenuStyle.Text("", MenuStyle.Semi, TextSize(17), skin.Muted);
        _empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _empty.Visible = false;
        shelf.AddChild(_empty);
        _listScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            FollowFocus = true,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        shelf.AddChild(_listScroll);
        var list = MenuStyle.VBox(Phone ? 4 : 6);
        list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _listScroll.AddChild(list);
        foreach (var section in GuidebookIndex.Sections(GameText.Table))
        {
            // The spacer sits before every section but the first. Hiding it with a section whose
            // chips are all filtered out keeps a filtered list as tight as the full one.
            var spacer = MenuStyle.Spacer(0, list.GetChildCount(false) > 0 ? (Phone ? 4 : 6) : 0);
            list.AddChild(spacer);
            var header = MenuStyle.HBox(8);
            header.AddChild(MenuStyle.Caps(GameText.Get(GuidebookIndex.GroupKey(section.Key)),
                TextSize(14), Readable(skin.Accent)));
            // Read/total per section, so the number reads as the deck being filled in.
            if (!Guidebook.AllOpen)
                header.AddChild(MenuStyle.Text(
                    $"{section.Entries.Count(e => _open.Contains(e.Id))}/{section.Entries.Count}",
                    MenuStyle.Data, TextSize(13), skin.Muted));
            // A flow: every chip crams onto as few rows as the shelf allows, so the list's
            // width, not one chip per row, is what decides how long it runs.
            var flow = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            flow.AddThemeConstantOverride("h_separation", 6);
            flow.AddThemeConstantOverride("v_separation", Phone ? 0 : 6);
            list.AddChild(header);
            list.AddChild(flow);
            var ids = new List<string>();
            _sections.Add((spacer, header, flow, ids));
            var fresh = Guidebook.Fresh;
            foreach (var entry in GuidebookIndex.Listed(section, _open))
            {
                ids.Add(entry.Id);
                var chip = new GuidebookChip
                {
                    Id = entry.Id, Locked = !_open.Contains(entry.Id),
                    New = fresh.Contains(entry.Id), FontSize = TextSize(17),
                    Drawn = Math.Max(38, TextSize(17) + 20), Tall = TapSize(38),
                };
                // The guard stops a press on the card already shown from rebuilding the page and
                // scrolling it back to the top.
                chip.Pressed += () => { if (_current != chip.Id) Select(chip.Id, false); };
                // Reading a tag is reading it: focusing one opens it, so mouse, stick, and any
                // remapped input all select the same way. Select is skipped for the card
                // already open, so a later real press is the same card.
                chip.FocusEntered += () => { if (_current != chip.Id) Select(chip.Id, false); };
                flow.AddChild(chip);
                _chips[entry.Id] = chip;
            }
        }

        _pageScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            FollowFocus = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        page.AddChild(_pageScroll);
        _page = MenuStyle.VBox(Phone ? 12 : 14);
        _page.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _pageScroll.AddChild(_page);

        if (!Phone) outer.AddChild(MenuStyle.Hints(("Esc", GameText.Get("guide.book.back"))));
    }

    /// The dark recessed bar on the menu family's idiom: a recessed fill with an accent ring
    /// and no frame art, since a TextureRect can't hold a ring to width or the focus bleeds.
    private Control SearchRow()
    {
        var skin = MenuStyle.Skin;
        var row = MenuStyle.HBox(8);
        var recess = skin.Light ? skin.Inset : skin.FrameMid;
        _search = new LineEdit
        {
            PlaceholderText = GameText.Get("guide.book.search"),
            ClearButtonEnabled = true, CaretBlink = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, TapSize(40)),
            RightIcon = MenuStyle.Icon("search"),
        };
        _search.AddThemeStyleboxOverride("normal", KeywordLook.Box(recess, 10, 12, 4));
        var ring = KeywordLook.Box(recess, 10, 12, 4);
        ring.BorderColor = skin.Accent;
        ring.SetBorderWidthAll(2);
        _search.AddThemeStyleboxOverride("focus", ring);
        _search.AddThemeFontOverride("font", MenuStyle.Semi);
        _search.AddThemeFontSizeOverride("font_size", TextSize(17));
        _search.AddThemeColorOverride("font_color", skin.Ink);
        _search.AddThemeColorOverride("font_placeholder_color", skin.Muted);
        _search.AddThemeColorOverride("caret_color", skin.Accent);
        _search.AddThemeColorOverride("clear_button_color", skin.Muted);
        _search.AddThemeColorOverride("clear_button_color_pressed", skin.Accent);
        _search.TextChanged += _ => Filter();
        _search.TextSubmitted += _ =>
        {
            // Enter in the search box opens the first match and moves focus onto its chip. It does
            // nothing when there is no match.
            if (Found().FirstOrDefault() is { } id) Select(id, true);
        };
        row.AddChild(_search);
        _newChip = new Button
        {
            ToggleMode = true, FocusMode = Control.FocusModeEnum.All,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            CustomMinimumSize = new Vector2(0, TapSize(40)),
        };
        _newChip.AddThemeFontOverride("font", MenuStyle.Tracked(MenuStyle.Label, 1));
        _newChip.AddThemeFontSizeOverride("font_size", TextSize(15));
        _newChip.AddThemeStyleboxOverride("normal", KeywordLook.Box(recess, 10, 14, 4));
        _newChip.AddThemeStyleboxOverride("hover", KeywordLook.Box(recess.Lerp(skin.Accent, 0.16f), 10, 14, 4));
        foreach (var have in new[] { "pressed", "hover_pressed" })
            _newChip.AddThemeStyleboxOverride(have, KeywordLook.Box(MenuStyle.AccentFill, 10, 14, 4));
        var focusRing = new StyleBoxFlat { DrawCenter = false, BorderColor = skin.Accent, AntiAliasing = true };
        focusRing.SetBorderWidthAll(2);
        focusRing.SetCornerRadiusAll(12);
        focusRing.SetExpandMarginAll(3);
        _newChip.AddThemeStyleboxOverride("focus", focusRing);
        foreach (var have in new[] { "font_color", "font_hover_color", "font_focus_color" })
            _newChip.AddThemeColorOverride(have, skin.Ink);
        _newChip.AddThemeColorOverride("font_pressed_color", skin.OnAccent);
        _newChip.AddThemeColorOverride("font_hover_pressed_color", skin.OnAccent);
        _newChip.Toggled += on =>
        {
            _newOnly = on;
            MenuSound.Play("select");
            Filter();
        };
        row.AddChild(_newChip);
        NewCount();
        return row;
    }

    /// Sets the search text and the NEW filter together, then filters once.
    public void Find(string query, bool newOnly)
    {
        _search.Text = query;
        _newOnly = newOnly;
        _newChip.SetPressedNoSignal(newOnly);
        Filter();
    }

    private void NewCount()
    {
        var left = Guidebook.Fresh.Count;
        _newChip.Text = GameText.Get("guide.book.filter-new").ToUpperInvariant()
                        + (left > 0 ? $" {left}" : "");
    }

    /// The ids the search and the NEW filter leave, best match first; null when neither is on.
    private IReadOnlyList<string> Found()
    {
        bool query = GuidebookIndex.Fold(_search.Text).Length > 0;
        if (!query && !_newOnly) return null;
        var found = query
            ? GuidebookIndex.Search(GameText.Table.Keywords.Values, _search.Text, GameText.Find, _open.Contains)
            : GameText.Table.Keywords.Keys.ToList();
        return _newOnly ? found.Where(Guidebook.Fresh.Contains).ToList() : found;
    }

    private void Filter()
    {
        var matches = Found();
        // A null result from Found means no filter is active, so every chip is shown. An empty set
        // means a filter is active and nothing matched.
        var found = matches is { } list ? list.ToHashSet() : null;
        foreach (var (spacer, header, flow, ids) in _sections)
        {
            bool showing = false;
            foreach (var id in ids)
            {
                if (!_chips.TryGetValue(id, out var chip)) continue;
                chip.Visible = found == null || found.Contains(id);
                showing |= chip.Visible;
            }
            // A section with no visible chip hides its spacer and header too, so no empty headings
            // are left behind.
            spacer.Visible = header.Visible = flow.Visible = showing;
        }
        // The empty note shows only for an active filter with zero matches, never for the
        // unfiltered list.
        _empty.Visible = found is { Count: 0 };
        // With NEW on and a query that folds to nothing, the note says nothing is new. Any other
        // empty result gets the plain "none" text.
        _empty.Text = GameText.Get(_newOnly && GuidebookIndex.Fold(_search.Text).Length == 0
            ? "guide.book.new-none"
            : "guide.book.none");
        // The list jumps back to the top on each change, since the old offset may point into
        // hidden rows.
        _listScroll.ScrollVertical = 0;
    }

    /// A keyword's role colour made readable: darkened on light themes, lightened on dark
    /// ones, then raised until it holds a readable contrast on every surface it lands on.
    public static Color Readable(Color c)
    {
        var skin = MenuStyle.Skin;
        // The window fill, the inset it reads off, and the frame: the three surfaces a
        // keyword tile actually lands on.
        return CareerTheme.LegibleOn(skin.Light ? c.Darkened(0.25f) : c.Lightened(0.2f), 4.5f,
            skin.Light, skin.WindowFill, skin.Inset, skin.FrameMid);
    }

    private string CountText()
    {
        int total = GameText.Table.Keywords.Count;
        return (Guidebook.AllOpen
            ? GameText.Format("guide.book.count-all",
                new KeywordArgs().Set("total", total.ToString()))
            : GameText.Format("guide.book.count",
                new KeywordArgs().Set("met", _open.Count.ToString()).Set("total", total.ToString())))
            .ToUpperInvariant();
    }

    /// Opens a card on the keyword page. An open one records itself as read, which clears its
    /// NEW badge including any that were already on screen.
    public void Select(string id, bool focusChip)
    {
        // Unknown or null ids are ignored, and the current page stays as it is.
        if (id == null || GameText.Keyword(id) == null) return;
        if (_current != null && _chips.TryGetValue(_current, out var was)) was.Selected = false;
        _current = id;
        if (_chips.TryGetValue(id, out var chip))
        {
            chip.Selected = true;
            // Focus is grabbed deferred. Its FocusEntered then finds _current already equal to id
            // and does not select a second time.
            if (focusChip && !chip.HasFocus()) chip.CallDeferred(Control.MethodName.GrabFocus);
            ScrollTo(chip);
        }
        // Only an open card is recorded as read and stored as _lastRead. A locked card keeps its
        // NEW state and never becomes the fallback page.
        bool open = _open.Contains(id);
        if (open)
        {
            _lastRead = id;
            Guidebook.Read(id);
            if (chip != null) chip.New = false;
            NewCount();
        }
        ShowPage(GameText.Keyword(id), open);
        _pageScroll.ScrollVertical = 0;
    }

    /// Bring a chip into view, both ways. This will overflow a small window, so a
    /// selected chip three rows down should be dragged back up to meet your eye.
    private async void ScrollTo(GuidebookChip chip)
    {
        // The row flows one frame after read and selection, and a row moved by the new arrival
        // one frame after the click. Two frames out, never one.
        for (int i = 0; i < 2; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The screen may have closed during the wait, so both controls are checked before they are
        // used.
        if (!GodotObject.IsInstanceValid(chip) || !GodotObject.IsInstanceValid(_listScroll)) return;
        // This converts the chip's top into content coordinates by adding the current scroll
        // offset back.
        float top = chip.GetGlobalRect().Position.Y - _listScroll.GetGlobalRect().Position.Y
                    + _listScroll.ScrollVertical;
        float bottom = top + chip.Size.Y;
        float height = _listScroll.Size.Y;
        // Clearance enough that a chip ABOVE peeks through the fade: without it the row being
        // reached for sits ON the fade, reading as cut off rather than as a list to scroll.
        float clearance = chip.Size.Y * 0.6f;
        // Place once on the first scroll; later arrivals adjust only as much as holds them,
        // or not at all when they're already readable.
        if (!_placed)
        {
            _placed = true;
            if (bottom + clearance > height)
                _listScroll.ScrollVertical = (int)Math.Max(0, top - chip.Size.Y * 1.5f);
            return;
        }
        // Later scrolls move only as far as needed to give the chip its clearance above or below.
        // A chip already clear of both edges leaves the scroll untouched.
        if (top - clearance < _listScroll.ScrollVertical)
            _listScroll.ScrollVertical = (int)Math.Max(0, top - clearance);
        else if (bottom + clearance > _listScroll.ScrollVertical + height)
            _listScroll.ScrollVertical = (int)(bottom + clearance - height);
    }

    private void ShowPage(KeywordEntry k, bool open)
    {
        foreach (Node n in _page.GetChildren(false)) n.QueueFree();

        var skin = MenuStyle.Skin;
        var edge = KeywordLook.RoleColor(k.Role);

        // The page's own header: the name, with its derby term so the actual race word reads
        // too, and the room it belongs to at the margin.
        var head = MenuStyle.HBox(14);
        var name = MenuStyle.Text(GameText.Term(k.Id), MenuStyle.Display, TextSize(40),
            open ? Readable(edge) : skin.Muted);
        head.AddChild(name);
        // A keyword whose group is not listed is shown under the last group.
        string group = GuidebookIndex.Groups.Contains(GuidebookIndex.GroupOf(k))
            ? GuidebookIndex.GroupOf(k) : GuidebookIndex.Groups[^1];
        var placement = MenuStyle.Caps(GameText.Get(GuidebookIndex.GroupKey(group)), TextSize(15),
            skin.Muted);
        placement.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        head.AddChild(placement);
        _page.AddChild(head);

        // A locked card always shows its picture as a silhouette beside the caption; an open
        // one shows its picture only when it has one. The prose sits in a column beside it.
        var body = MenuStyle.HBox(Phone ? 18 : 22);
        _page.AddChild(body);
        var layers = GuidebookIndex.Picture(k);
        // A locked card always gets a picture, even one with no layers, so it has a silhouette. An
        // open card without layers gets no picture.
        if (!open || layers.Count > 0)
            body.AddChild(new GuidebookPicture
            {
                Layers = layers, Edge = edge, Locked = !open, Side = Phone ? 168 : 128,
            });
        var prose = MenuStyle.VBox(Phone ? 8 : 10);
        prose.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        body.AddChild(prose);
        if (open)
        {
            // Left-aligned: the column reads as one block with the caption and links, and the
            // picture beside it carries its own heart.
            prose.AddChild(Para(GameText.Get(k.LineKey), MenuStyle.Semi, TextSize(22), skin.Ink));
            if (GameText.Find(GuidebookIndex.MoreKey(k.Id)) is { } more)
                prose.AddChild(Para(more, MenuStyle.Semi, TextSize(19), skin.Muted));
        }
        // Stat bars are shown as their own picture under the prose.
        if (open && k.Id == "stats")
            foreach (var look in new Control[] { StatGuide.Legend(StatGuideLook.Menu, 860),
                                                 StatGuide.Ribbon(StatGuideLook.Menu, 860) })
            {
                var fit = new ScaledFit { SizeFlagsHorizontal = SizeFlags.ExpandFill,
                                            MouseFilter = Control.MouseFilterEnum.Ignore };
                fit.AddChild(look);
                _page.AddChild(fit);
            }

        // One caption where the prose was: a title over what meeting them teaches, so "locked"
        // reads as a goal rather than as missing text.
        if (!open)
        {
            prose.AddChild(MenuStyle.Text(GameText.Get("guide.book.locked.title").ToUpperInvariant(),
                MenuStyle.Display, TextSize(22), skin.Muted));
            var meeting = GuidebookIndex.MeetingOf(k.Id);
            prose.AddChild(Para(GameText.Get(meeting != null ? GuidebookIndex.LockedKey(meeting.Key) : "guide.book.locked.line"),
                MenuStyle.Semi, TextSize(19), skin.Muted));
        }

        // Open only: a locked card's links would otherwise spoil the words it stands in for.
        var links = k.Links.Where(l => GameText.Keyword(l) != null).ToList();
        if (open && links.Count > 0)
        {
            var related = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            related.AddThemeConstantOverride("h_separation", 8);
            related.AddThemeConstantOverride("v_separation", Phone ? 0 : 8);
            var label = MenuStyle.Caps(GameText.Get(KeywordEntry.LinksLabelKey(k.LinksLabel ?? "linked-to")),
                TextSize(14), skin.Muted);
            label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            label.CustomMinimumSize = new Vector2(0, TapSize(36));
            label.VerticalAlignment = VerticalAlignment.Center;
            related.AddChild(label);
            foreach (var link in links)
            {
                var pill = new GuidebookChip
                {
                    Id = link, Locked = !_open.Contains(link), Pill = true,
                    FontSize = TextSize(16), Drawn = Math.Max(34, TextSize(16) + 16),
                    Tall = TapSize(34), Ink = Readable(KeywordLook.RoleColor(GameText.Keyword(link).Role)),
                };

                // Focus moves to the target chip only when the pill itself had focus, so a mouse
                // press does not steal focus but keyboard and pad users stay on the list.
                pill.Pressed += () => Select(pill.Id, pill.HasFocus());
                related.AddChild(pill);
            }
            _page.AddChild(related);
        }

        // Open only: the met note goes after the link row.
        if (open && GuidebookIndex.MeetingOf(k.Id) is { } metAt
            && CareerGuide.Now.Met.Contains(metAt.Key))
            _page.AddChild(MenuStyle.Caps(GameText.Get(GuidebookIndex.MetKey(metAt.Key)),
                TextSize(13), skin.Muted));
    }

    /// A left-aligned block of prose. It wraps BY its column, but keeps a readable floor so a
    /// narrow window never squeezes it down to a sliver of a word per line.
    private static Label Para(string text, Font font, int size, Color color)
    {
        var label = MenuStyle.Text(text, font, size, color);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        label.CustomMinimumSize = new Vector2(120, 0);
        return label;
    }

    /// A chip control with the menu family's dressing, on the idiom every tag shares.
    private Button Button(string text, int size)
    {
        var skin = MenuStyle.Skin;
        var button = new Button
        {
            Text = text, FocusMode = Control.FocusModeEnum.All,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        button.CustomMinimumSize = new Vector2(0, TapSize(40));
        button.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var recess = skin.Light ? skin.Inset : skin.FrameMid;
        button.AddThemeStyleboxOverride("normal", KeywordLook.Box(recess, 10, 16, 4));
        button.AddThemeStyleboxOverride("hover", KeywordLook.Box(recess.Lerp(skin.Accent, 0.15f), 10, 16, 4));
        button.AddThemeStyleboxOverride("pressed", KeywordLook.Box(MenuStyle.AccentFill, 10, 16, 4));
        button.AddThemeStyleboxOverride("hover_pressed", KeywordLook.Box(MenuStyle.AccentFill, 10, 16, 4));
        var focusRing = new StyleBoxFlat { DrawCenter = false, BorderColor = skin.Accent, AntiAliasing = true };
        focusRing.SetBorderWidthAll(2);
        focusRing.SetCornerRadiusAll(12);
        focusRing.SetExpandMarginAll(2);
        button.AddThemeStyleboxOverride("focus", focusRing);
        button.AddThemeFontOverride("font", MenuStyle.Tracked(MenuStyle.Label, 1));
        button.AddThemeFontSizeOverride("font_size", size);
        foreach (var have in new[] { "font_color", "font_hover_color", "font_focus_color" })
            button.AddThemeColorOverride(have, skin.Ink);
        button.AddThemeColorOverride("font_pressed_color", skin.OnAccent);
        button.AddThemeColorOverride("font_hover_pressed_color", skin.OnAccent);
        return button;
    }

    public override void _Input(InputEvent e)
    {
        // A keyword preview owns its own close, which re-seats focus on the exact tag that
        // opened it. Without this the player's Back would dismiss the preview and the guide
        // along with it.
        if (_closing || KeywordCards.IsOpen) return;
        // Back covers ui_cancel, a raw Escape press that is not an echo, and the mapped "menu"
        // control.
        bool back = e.IsActionPressed("ui_cancel") || (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
                    || Controls.Pressed(e, "menu");
        if (!back) return;
        // The event is consumed before the branch below, so one Back never reaches the screen
        // underneath as well.
        GetViewport().SetInputAsHandled();
        // A first Back with text in a focused search box only clears the search, and a second Back
        // closes the screen.
        if (_search.HasFocus() && _search.Text.Length > 0)
        {
            _search.Text = "";
            Filter();
            return;
        }
        Close();
    }

    public void Close()
    {
        if (_closing) return;
        // _closing is set first so a repeated Back, a click on the dimmer, or the Opened timer all
        // stop here.
        _closing = true;
        Guidebook.Keep();
        MenuSound.Play("back");
        // Current is cleared at once, not on free, so a Show during the fade builds a new screen.
        if (Current == this) Current = null;
        // The pause is restored before focus returns, so the control underneath takes focus with
        // its tree running as before.
        GetTree().Paused = _wasPaused;
        if (_returnFocus != null && GodotObject.IsInstanceValid(_returnFocus) && _returnFocus.IsVisibleInTree())
            _returnFocus.GrabFocus();
        var tween = CreateTween();
        tween.TweenProperty(_root, "modulate:a", 0f, 0.1);
        // The screen frees itself only after the fade ends. Closed is raised at once, before that.
        tween.TweenCallback(Callable.From(QueueFree));
        Closed?.Invoke();
        GD.Print("Guidebook: closed");
    }

    public event Action Closed;

    public override void _ExitTree()
    {
        // If the screen leaves the tree without Close, the static reference is still cleared so
        // Showing cannot point at a freed node.
        if (Current == this) Current = null;
    }
}
