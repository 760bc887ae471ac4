/*
 * Shows the run's bag as a modal sheet: pocket tabs, a list of the items in the chosen pocket, and
 * a detail card for the one picked. _Ready builds the layout once, reads the items from Run.Bag,
 * and opens on a starting pocket. ShowPocket rebuilds the list and calls PickItem, which marks the
 * row and rebuilds the detail through ShowDetail. The detail card offers a use button only for a
 * ready item while CanUse is set; pressing it raises Use or Teach and then calls Close. Close
 * fades the sheet out, raises Closed and frees the node, and it acts only once.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// The bag, opened from the camp desk. Everything the trainer is carrying on one sheet: what each
/// piece IS, what it can do for <i>this</i> racer right now, and the button where it can be used.
/// </summary>
public partial class CampBagSheet : Control
{
    /// <summary>
    /// The order here sets the tab order and the order that left and right input cycles through,
    /// wrapping at both ends.
    /// </summary>
    static readonly BagPocket[] Pockets =
    [BagPocket.Evolution, BagPocket.Tms, BagPocket.Held, BagPocket.Balls];

    /// <summary>The run whose bag this shows. Set before the sheet is added.</summary>
    public required CareerRun Run;

    /// <summary>Go straight to the item with this key on open. Null opens at rest.</summary>
    public string Pick;

    /// <summary>False and no use button is offered.</summary>
    public bool CanUse = true;

    /// <summary>Every control the tutorial points at, by key.</summary>
    public readonly Dictionary<string, Control> Marks = new();

    /// <summary>
    /// Raised once, after the fade-out tween ends and just before the sheet frees itself.
    /// </summary>
    public event System.Action Closed;
    /// <summary>
    /// Raised by the detail button for an item with a stone offer, before the sheet starts to
    /// close.
    /// </summary>
    public event System.Action<StoneOffer> Use;
    public event System.Action<TmOffer> Teach;

    /// <summary>
    /// A copy of the reference to Run.Bag taken in _Ready; tab counts and lists are built from it
    /// and are not refreshed while the sheet is open.
    /// </summary>
    IReadOnlyList<BagItem> _items = System.Array.Empty<BagItem>();

    /// <summary>
    /// One tab per pocket, filled as Tab builds them; ShowPocket walks it to move the selected
    /// look.
    /// </summary>
    readonly Dictionary<BagPocket, BagPick> _tabs = new();
    /// <summary>
    /// The rows of the pocket on screen, in list order, each paired with its item; up and down
    /// input moves through this list by index.
    /// </summary>
    readonly List<(BagItem Item, BagPick Row)> _rows = new();
    VBoxContainer _list, _detail;
    ScrollContainer _listScroll;
    Button _button;
    BagPocket _pocket;
    /// <summary>
    /// The item whose detail is showing; row presses compare against it so picking the same row
    /// again does nothing.
    /// </summary>
    BagItem _picked;
    /// <summary>
    /// Set by the first Close so later input, button presses and Close calls are ignored while the
    /// fade runs.
    /// </summary>
    bool _closing;

    public override void _Ready()
    {
        // Fills the parent, and MouseFilter Stop keeps clicks from reaching whatever is under the
        // sheet.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, LayoutPresetMode.Minsize, 0);
        MouseFilter = MouseFilterEnum.Stop;
        AddChild(CampLayout.Bleed(new ColorRect { Color = new Color(0.03f, 0.05f, 0.14f, 0.62f), MouseFilter = MouseFilterEnum.Ignore }));

        _items = Run.Bag;
        var phone = CareerTheme.Phone;
        // The phone layout asks CampLayout for its sheet rect; otherwise the panel is a fixed 1232
        // by 692 rect placed at 24,14.
        var host = phone ? CampLayout.PhoneSheet(this) : new Rect2(24, 14, 1232, 692);
        var panel = new PanelContainer
        {
            Position = host.Position, Size = host.Size,
            MouseFilter = MouseFilterEnum.Stop,
        };
        panel.AddThemeStyleboxOverride("panel", CareerTheme.Window(phone ? 18 : 24, phone ? 12 : 16));
        AddChild(panel);

        var box = VBox(phone ? 8 : 12);
        panel.AddChild(box);
        box.AddChild(Head());

        var body = HBox(phone ? 14 : 22);
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        box.AddChild(body);

        // On a phone the tabs stack in a column at the left of the body; otherwise they sit in a
        // row above the list inside the right column.
        var tabs = phone ? (BoxContainer)VBox(8) : HBox(8);
        foreach (var p in Pockets) tabs.AddChild(Tab(p));
        var right = VBox(10);
        if (phone) { tabs.CustomMinimumSize = new Vector2(176, 0); body.AddChild(tabs); right.SizeFlagsHorizontal = SizeFlags.ExpandFill; right.SizeFlagsStretchRatio = 1.1f; }
        else { right.CustomMinimumSize = new Vector2(560, 0); right.AddChild(tabs); }
        body.AddChild(right);

        _listScroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,
        };
        right.AddChild(_listScroll);
        _list = VBox(6);
        _list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _listScroll.AddChild(_list);

        // The hairline between the list column and the detail column.
        body.AddChild(new ColorRect { Color = Hairline, CustomMinimumSize = new Vector2(2, 0), MouseFilter = MouseFilterEnum.Ignore });
        var detailScroll = new ScrollContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,
            SizeFlagsStretchRatio = 1f,
        };
        body.AddChild(detailScroll);
        _detail = VBox(phone ? 10 : 14);
        _detail.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _detail.SizeFlagsVertical = SizeFlags.ExpandFill;
        detailScroll.AddChild(_detail);

        var rules = Run.Content.HaulRules;
        // The foot line quotes the largest ball allowance in the haul rules, or 0 when that map is
        // null or empty; for example allowances of 3 and 5 show 5.
        var most = rules.Bag is { Count: > 0 } bag ? bag.Values.Max() : 0;
        box.AddChild(Wrap(
            GameText.Format("camp.bag.foot", CareerTheme.Args(
                ("items", rules.Items.ToString()), ("balls", most.ToString()))),
            14, CareerTheme.Muted));

        // A Pick key that no item has leaves pick null, so the sheet falls back as if no key had
        // been given.
        var pick = Pick is null ? null : _items.FirstOrDefault(i => i.Key == Pick);
        // The opening pocket is the picked item's pocket, else the first ready item's, else the
        // first non-ball item's, else Evolution. For example a bag holding only balls opens on
        // Evolution, not on Balls.
        _pocket = pick?.Pocket ?? _items.FirstOrDefault(i => i.Ready)?.Pocket
            ?? _items.FirstOrDefault(i => i.Pocket != BagPocket.Balls)?.Pocket ?? BagPocket.Evolution;
        ShowPocket(_pocket, pick);

        // Opening animation: alpha fades from 0 to 1 over 0.15 s while the panel grows from 97% to
        // full size over 0.18 s, both at once.
        Modulate = new Color(1, 1, 1, 0);
        // Scaling pivots on the panel's centre so it grows from the middle rather than from its
        // top-left corner.
        panel.PivotOffset = panel.Size / 2;
        panel.Scale = new Vector2(0.97f, 0.97f);
        var tw = CreateTween().SetParallel();
        tw.TweenProperty(this, "modulate:a", 1f, 0.15);
        tw.TweenProperty(panel, "scale", Vector2.One, 0.18).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    public void Close()
    {
        // A second Close while the fade is running returns here, so Closed is raised and QueueFree
        // is called only once.
        if (_closing) return;
        _closing = true;
        var tw = CreateTween();
        tw.TweenProperty(this, "modulate:a", 0f, 0.14);
        // Closed fires after the fade ends, then the node is freed.
        tw.TweenCallback(Callable.From(() => { Closed?.Invoke(); QueueFree(); }));
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (_closing) return;
        // Back, or a fresh B key press (key repeats ignored), closes the sheet.
        if (Controls.Back(e) || (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.B }))
        {
            Close();
        }
        else if (Controls.Pressed(e, "left") || Controls.Pressed(e, "right"))
        {
            // Steps one pocket through the Pockets order; adding the length before the modulo
            // wraps the ends. From index 0, left gives (−1+4)%4 = 3, the Balls pocket.
            var at = System.Array.IndexOf(Pockets, _pocket) + (Controls.Pressed(e, "left") ? -1 : 1);
            ShowPocket(Pockets[(at + Pockets.Length) % Pockets.Length]);
            CampSound.Sfx("Select", 1, -6, 0.03);
        }
        else if ((Controls.Pressed(e, "up") || Controls.Pressed(e, "down")) && _rows.Count > 0)
        {
            // Moves the pick one row up or down, clamped to the list. If the picked item is not
            // found the index is −1, and both directions clamp to the first row.
            var at = _rows.FindIndex(r => r.Item == _picked);
            var to = Mathf.Clamp(at + (Controls.Pressed(e, "up") ? -1 : 1), 0, _rows.Count - 1);
            // At either end of the list the clamped index does not change, so no pick and no
            // sound.
            if (to != at)
            {
                PickItem(_rows[to].Item);
                CampSound.Sfx("Select", 1, -6, 0.03);
            }
        }
        else if (Controls.Accept(e) && _button is not null)
        {
            // Accept presses the detail button, which exists only when ShowDetail built one for a
            // ready item with CanUse set.
            _button.EmitSignal(BaseButton.SignalName.Pressed);
        }
        else return;
        // Reached only for the handled cases above; any other input returned early and stays
        // unhandled.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Title and the way back.</summary>
    Control Head()
    {
        var box = HBox(18);
        var left = VBox(0);
        left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        left.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        box.AddChild(left);
        left.AddChild(CareerTheme.Text(GameText.Get("camp.bag.title"), CareerTheme.Display,
            CareerTheme.Phone ? 32 : 40));
        left.AddChild(CareerTheme.Text(
            GameText.Format("camp.bag.sub", CareerTheme.Args(("racer", GameText.Name(Run.Species)))),
            CareerTheme.LabelSemi, 16, CareerTheme.Muted));
        var back = new Button
        {
            Text = GameText.Get(CareerTheme.Phone ? "camp.picker.back" : "camp.sheet.back"),
            CustomMinimumSize = new Vector2(CareerTheme.Tap(0), CareerTheme.Tap(48)),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            FocusMode = FocusModeEnum.None,
        };
        // The back button goes through Close, so it shares the once-only guard with the keyboard
        // path.
        back.Pressed += Close;
        var right = VBox(4);
        right.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        right.AddChild(back);
        var keys = CareerTheme.Text(GameText.Get("camp.bag.keys"), CareerTheme.LabelSemi, 13, CareerTheme.Muted);
        keys.HorizontalAlignment = HorizontalAlignment.Center;
        // The key hint shows only off the phone layout and while PhoneScreen.KeysShown is set.
        keys.Visible = !CareerTheme.Phone && PhoneScreen.KeysShown;
        right.AddChild(keys);
        box.AddChild(right);
        return box;
    }

    /// <summary>A pocket's tab: its name, how many items it holds, and a chip when any is ready.</summary>
    BagPick Tab(BagPocket p)
    {
        // Counts are taken once, when the tab is built, from the items read in _Ready.
        var all = _items.Where(i => i.Pocket == p).ToList();
        var ready = all.Count(i => i.Ready);
        var tab = new BagPick
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, CareerTheme.Tap(52)),
        };
        tab.Pressed += () =>
        {
            // Pressing the tab of the pocket already shown does nothing, so the list is not
            // rebuilt and the pick is kept.
            if (p == _pocket) return;
            CampSound.Sfx("Select", 1, -4, 0.03);
            ShowPocket(p);
        };
        var text = VBox(2);
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        tab.AddChild(text);
        var nameLine = HBox(8);
        text.AddChild(nameLine);
        var name = CareerTheme.Text(GameText.Get("camp.bag.pocket." + PocketKey(p)), CareerTheme.Display, 18);
        // Fits the pocket name into a width of 118 on a phone or 96 otherwise, going from size 18
        // down to 13 at the smallest.
        CareerTheme.Fit(name, CareerTheme.Phone ? 118 : 96, 18, 13);
        nameLine.AddChild(name);
        // An empty pocket shows its 0 in the muted colour.
        var count = CareerTheme.Text(all.Count.ToString(), CareerTheme.Data, 16, all.Count is 0 ? CareerTheme.Muted : CareerTheme.Ink);
        count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        nameLine.AddChild(count);
        // The ready chip appears only when at least one item in the pocket is ready.
        if (ready > 0) text.AddChild(ReadyChip(GameText.Format("camp.bag.tab-ready", ready), 12));
        _tabs[p] = tab;
        // Tutorial marks use keys like "pocket-tms", built from PocketKey.
        Marks["pocket-" + PocketKey(p)] = tab;
        return tab;
    }

    /// <summary>
    /// Rebuilds the list for pocket p and picks pick when that item is in the pocket, otherwise the
    /// first item.
    /// </summary>
    void ShowPocket(BagPocket p, BagItem pick = null)
    {
        _pocket = p;
        foreach (var (pocket, tab) in _tabs) tab.Selected = pocket == p;
        // Old rows are queued for freeing, not removed at once, which is why PickItem checks that
        // a row is still valid before scrolling to it.
        foreach (var child in _list.GetChildren()) child.QueueFree();
        _rows.Clear();

        var stock = _items.Where(i => i.Pocket == p).ToList();
        // An empty pocket shows its own empty line and clears the detail, which also drops any use
        // button.
        if (stock.Count is 0)
        {
            _list.AddChild(Wrap(GameText.Get("camp.bag.empty." + PocketKey(p)), 16, CareerTheme.Muted));
            ShowDetail(null);
            return;
        }
        foreach (var item in stock)
        {
            var row = Row(item);
            _rows.Add((item, row));
            _list.AddChild(row);
        }
        // A pick from another pocket is ignored and the first item of this pocket is shown
        // instead.
        PickItem(pick is not null && stock.Contains(pick) ? pick : stock[0]);
    }

    void PickItem(BagItem item)
    {
        _picked = item;
        foreach (var (i, row) in _rows) row.Selected = i == item;
        // On a miss FirstOrDefault yields the default tuple, whose Row is null, so no scroll is
        // queued.
        var row0 = _rows.FirstOrDefault(r => r.Item == item).Row;
        if (row0 is not null)
            Callable.From(() =>
            {
                if (GodotObject.IsInstanceValid(row0)) _listScroll.EnsureControlVisible(row0);
            }).CallDeferred();
        ShowDetail(item);
    }

    /// <summary>One piece of kit: its art, its name, and the line under it.</summary>
    BagPick Row(BagItem i)
    {
        var row = new BagPick { CustomMinimumSize = new Vector2(0, CareerTheme.Tap(CareerTheme.Phone ? 56 : 60)) };
        row.Pressed += () =>
        {
            // Pressing the row already picked neither plays a sound nor rebuilds the detail.
            if (_picked == i) return;
            CampSound.Sfx("Select", 1, -6, 0.03);
            PickItem(i);
        };
        // Marks the row under the item's key for the tutorial, replacing any earlier row with that
        // key.
        Marks[i.Key] = row;

        var box = HBox(12);
        row.AddChild(box);
        box.AddChild(Icon(i, CareerTheme.Phone ? 34 : 38));
        var text = VBox(0);
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        box.AddChild(text);
        var name = CareerTheme.Text(ItemName(i), CareerTheme.LabelSemi, 18);
        text.AddChild(name);
        var line = CareerTheme.Text(RowLine(i), CareerTheme.Label, 14, CareerTheme.Muted);
        line.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        line.ClipText = true;
        text.AddChild(line);
        // A ready item shows the ready chip in place of a count. Otherwise a count shows only when
        // it is not 1: a negative count shows as ∞, and for example 3 goes through camp.bag.count.
        if (i.Ready) box.AddChild(ReadyChip(GameText.Get("camp.bag.ready"), 13));
        else if (i.Count != 1)
        {
            var count = i.Count < 0 ? CareerTheme.Text("∞", CareerTheme.Label, 20)
                : CareerTheme.Text(GameText.Format("camp.bag.count", CareerTheme.Args(("n", i.Count.ToString()))), CareerTheme.Data, 17);
            count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            box.AddChild(count);
        }
        return row;
    }

    /// <summary>Why it's on the list — said to this trainer about this racer, in a sentence.</summary>
    string RowLine(BagItem i)
    {
        // The args carry every field any row line might quote; "type" is empty for items that are
        // not TMs.
        var name = GameText.Name(Run.Species);
        var args = CareerTheme.Args(
            ("racer", name), ("to", To(i)), ("via", Via(i)),
            ("level", i.Level.ToString()), ("type", i.Tm is { } read ? GameText.TypeName(read.Type) : ""));
        // Once the run is over, items in pockets up to Tms in the BagPocket order get the single
        // over line, whatever their When says.
        if (Run.IsOver && i.Pocket <= BagPocket.Tms) return GameText.Get("camp.bag.row.over");
        // Cases are tried in order: the named When values first, then the guarded fallbacks, where
        // Via wins over a TM block and the everstone kind comes last before the default.
        return i.When switch
        {
            BagWhen.Now => i.Tm is not null
                ? GameText.Format("camp.bag.row.tm-now", args)
                : GameText.Format("camp.bag.row.evolves", args),
            BagWhen.Evolution => GameText.Format(i.Level > Run.State.Level
                ? "camp.bag.row.everstone" : "camp.bag.row.everstone-next", args),
            BagWhen.Held => GameText.Get("camp.bag.row.everstone-held"),
            BagWhen.Race => GameText.Get("camp.bag.row.race"),
            BagWhen.Catch => GameText.Get("camp.bag.row.catch"),
            _ when i.Via is not null => GameText.Format(i.Tm is not null ? "camp.bag.row.tm-via" : "camp.bag.row.via", args),
            _ when i.Tm is { } tm => GameText.Format(tm.Block switch
            {
                TmBlock.Knows => "camp.bag.row.tm-knows",
                TmBlock.NoMoves => "camp.bag.row.tm-no-moves",
                _ => "camp.bag.row.tm-cant",
            }, args),
            _ when i.Kind == "everstone" => GameText.Get("camp.bag.row.no-evolution"),
            _ => GameText.Format("camp.bag.row.not-racer", args),
        };
    }

    /// <summary>The big card for the picked item.</summary>
    void ShowDetail(BagItem i)
    {
        // Clears the old card and forgets its button and tutorial mark, so Accept input and the
        // tutorial never aim at a freed button.
        foreach (var c in _detail.GetChildren()) c.QueueFree();
        _button = null;
        Marks.Remove("button");
        // A null item, as from an empty pocket, leaves the detail blank.
        if (i is null) return;
        var phone = CareerTheme.Phone;
        var tint = Color(i);

        // The card itself: art, name, the chips that say what it is at a glance.
        var card = HBox(16);
        _detail.AddChild(card);
        var art = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        // The art panel is tinted with the item's colour from Color.
        art.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, tint, 8, 8, false, 12));
        art.AddChild(Icon(i, phone ? 48 : 60));
        card.AddChild(art);
        var words = VBox(4);
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        card.AddChild(words);
        var name = CareerTheme.Text(ItemName(i).ToUpperInvariant(), CareerTheme.Display, phone ? 26 : 32);
        // Fits the upper-case name into a width of 300 on a phone or 440 otherwise, sized down to
        // 18 at the smallest.
        CareerTheme.Fit(name, phone ? 300 : 440, phone ? 26 : 32, 18);
        words.AddChild(name);
        var chips = HBox(6);
        words.AddChild(chips);
        foreach (var (text, color) in Chips(i))
            chips.AddChild(CareerTheme.Chip(text, CareerTheme.FillFor(color, null), 13, Colors.White, 7));
        // The count chip shows for any positive count, 1 included; an unlimited (negative) count
        // gets no chip here.
        if (i.Count > 0)
            chips.AddChild(CareerTheme.Chip(GameText.Format("camp.bag.count", CareerTheme.Args(("n", i.Count.ToString()))),
                CareerTheme.Inset, 13, CareerTheme.Ink, 7));

        _detail.AddChild(Wrap(What(i), 17, CareerTheme.Ink));
        // The green "you can use it now" line shows only for a ready item while the run is not
        // over.
        if (i.Ready && !Run.IsOver)
        {
            var now = Wrap(i.Stone is not null
                ? GameText.Format("camp.bag.now.stone", CareerTheme.Args(("racer", GameText.Name(Run.Species)), ("to", To(i))))
                : GameText.Format("camp.bag.now.tm", CareerTheme.Args(("racer", GameText.Name(Run.Species)))),
                17, CareerTheme.GoodText);
            now.AddThemeFontOverride("font", CareerTheme.LabelSemi);
            _detail.AddChild(now);
        }
        _detail.AddChild(Block(GameText.Get("camp.bag.when"), When(i)));
        // The "then" block shows only for a ready item whose Then text is not null.
        if (i.Ready && Then(i) is { } then)
            _detail.AddChild(Block(GameText.Get("camp.bag.then"), then));

        // Without a ready item, or with CanUse false, the card ends here and no button is made.
        if (!i.Ready || !CanUse) return;
        // Pushes the button and the hint down to the foot of the panel.
        _detail.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        var foot = HBox(14);
        _detail.AddChild(foot);
        // TMs get a teach label with the move's name; everything else gets a use label with the
        // item's name, both in upper case.
        var label = i.Tm is { } tm
            ? GameText.Format("camp.bag.btn.teach", CareerTheme.Args(("move", tm.MoveName.ToUpperInvariant())))
            : GameText.Format("camp.bag.btn.use", CareerTheme.Args(("item", ItemName(i).ToUpperInvariant())));
        _button = BigButton(label);
        _button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _button.Pressed += () =>
        {
            // A press that arrives after closing has begun is dropped, so Use or Teach cannot be
            // raised twice.
            if (_closing) return;
            CampSound.Sfx("Confirm", 1, 0, 0.03);
            // The stone offer is checked first, so an item carrying both offers raises only Use.
            if (i.Stone is { } offer) Use?.Invoke(offer);
            else if (i.Tm is { } tmOffer) Teach?.Invoke(tmOffer);
            Close();
        };
        Marks["button"] = _button;
        foot.AddChild(_button);
        var keys = VBox(0);
        keys.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        foot.AddChild(keys);
        var chip = CareerTheme.Chip(GameText.Get("camp.bag.btn.keys"), CareerTheme.Inset, 12, CareerTheme.Muted, 5);
        // The key chip shows only off the phone layout and while PhoneScreen.KeysShown is set; the
        // ask line under it always shows.
        chip.Visible = !phone && PhoneScreen.KeysShown;
        chip.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        keys.AddChild(chip);
        keys.AddChild(CareerTheme.Text(GameText.Get("camp.bag.btn.asks"), CareerTheme.LabelSemi, 13, CareerTheme.Muted));
    }

    IEnumerable<(string, Color)> Chips(BagItem i)
    {
        if (i.Tm is { } tm)
        {
            // The TM number is padded to two digits with invariant digits, so 6 shows as "06".
            yield return (GameText.Format("camp.sheet.tm-no", CareerTheme.Args(("number", tm.Number.ToString("00", CultureInfo.InvariantCulture)))),
                CareerTheme.FrameMid.Darkened(0.35f));
            // The second TM chip names the move's type in that type's colour.
            yield return (GameText.TypeName(tm.Type).ToUpperInvariant(), CareerTheme.TypeColor(tm.Type));
        }
        else yield return (GameText.Get(i.Kind switch
        {
            "stone" => "camp.bag.kind.stone",
            "everstone" => "camp.bag.kind.everstone",
            "held" => "camp.bag.kind.held",
            _ => "camp.bag.kind.ball",
        }), CareerTheme.FrameMid.Darkened(0.35f));
    }

    /// <summary>What the item IS: a TM's move described, otherwise the line for its kind.</summary>
    string What(BagItem i)
    {
        if (i.Tm is { } tm)
        {
            // Describes the taught move through MoveWords, passing the racer's own types so the
            // text can speak to this racer.
            var move = Run.Pack.GetMove(tm.Move);
            return GameText.Format(MoveWords.AboutKey(move),
                MoveWords.Args(move, MoveWords.OwnType(move, Run.Species.Types), GameText.Find));
        }
        // Kinds not listed here fall through to the ball explanation, built from the item's key,
        // name and count.
        return i.Kind switch
        {
            "stone" => GameText.Get("camp.bag.what.stone"),
            "everstone" => GameText.Get("camp.tip.item.everstone"),
            "held" => GameText.Get(i.Key is "mental-herb" ? "camp.bag.what.mental-herb" : "camp.bag.what.held"),
            _ => CampExplain.Ball(Run, new BallCount(i.Key, i.Name, i.Count)).Body,
        };
    }

    /// <summary>When it works, for this racer at this point in the run.</summary>
    string When(BagItem i)
    {
        var name = GameText.Name(Run.Species);
        var args = CareerTheme.Args(("racer", name), ("to", To(i)), ("via", Via(i)),
            ("level", i.Level.ToString()), ("move", i.Tm?.MoveName ?? ""), ("button", GameText.Get("evolution.everstone.button")));
        // Over runs get the over line for pockets up to Tms, just as RowLine does, before any When
        // case is looked at.
        if (Run.IsOver && i.Pocket <= BagPocket.Tms) return GameText.Get("camp.bag.when.over");
        // Follows the same case order as RowLine, but each case gives the longer "when" text and
        // some add the everstone button's name.
        return i.When switch
        {
            BagWhen.Now => GameText.Get("camp.bag.when.now"),
            BagWhen.Evolution => GameText.Format(i.Level > Run.State.Level
                ? "camp.bag.when.everstone" : "camp.bag.when.everstone-next", args),
            BagWhen.Held => GameText.Format("camp.bag.when.everstone-held", args),
            BagWhen.Race => GameText.Get("camp.bag.when.race"),
            BagWhen.Catch => GameText.Get("camp.bag.when.catch"),
            _ when i.Via is not null => GameText.Format(i.Tm is not null ? "camp.bag.when.tm-via" : "camp.bag.when.stone-via", args),
            _ when i.Tm is { } tm => GameText.Format(tm.Block switch
            {
                TmBlock.Knows => "camp.bag.when.tm-knows",
                TmBlock.NoMoves => "camp.bag.when.tm-no-moves",
                _ => "camp.bag.when.tm-cant",
            }, args),
            _ when i.Kind == "everstone" => GameText.Format("camp.bag.when.no-evolution", args),
            _ => GameText.Format("camp.bag.when.stone-later", args),
        };
    }

    /// <summary>What using it does: a stone's stat jump, or where a taught move goes. Null for anything else.</summary>
    string Then(BagItem i)
    {
        var args = CareerTheme.Args(("racer", GameText.Name(Run.Species)), ("to", To(i)), ("move", i.Tm?.MoveName ?? ""));
        // A stone with a stat jump quotes the signed total of that jump; a stone without one gets
        // the plain line.
        if (i.Stone is { } offer)
            return offer.Jump is { } jump
                ? GameText.Format("camp.bag.then.stone", CareerTheme.Args(
                    ("racer", GameText.Name(Run.Species)), ("to", To(i)), ("jump", CareerTheme.Signed(CareerMoment.Total(jump)))))
                : GameText.Format("camp.bag.then.stone-plain", args);
        if (i.Tm is { } tm)
            return GameText.Format(tm.Equips ? "camp.bag.then.tm" : "camp.bag.then.tm-bench", args);
        return null;
    }

    /// <summary>The item's shown name: balls by their ball label, TMs as given, the rest looked up as items.</summary>
    static string ItemName(BagItem i) => i.Kind switch
    {
        "ball" => CareerWildLook.BallLabel(i.Name, i.Key),
        "tm" => i.Name,
        _ => GameText.Name("item", i.Key, i.Name),
    };
    /// <summary>
    /// Both give an empty string when the item names no species, so the format args always have a
    /// value.
    /// </summary>
    string To(BagItem i) => i.To is { } to ? GameText.SpeciesName(Run.Pack, to) : "";
    string Via(BagItem i) => i.Via is { } via ? GameText.SpeciesName(Run.Pack, via) : "";

    /// <summary>
    /// The tint for the detail art: balls share the frame colour, and other items take the colour
    /// CareerFindLook gives their key.
    /// </summary>
    static Color Color(BagItem i) => i.Kind switch
    {
        "ball" => CareerTheme.FrameMid,
        _ => CareerFindLook.Color(i.Key),
    };

    /// <summary>An item's picture: the ball art for balls, the item icon for everything else.</summary>
    static Control Icon(BagItem i, float size)
    {
        // Balls draw with a ball icon keyed by CareerWildLook.BallKey; every other kind draws an
        // item icon from its key and kind.
        Control icon = i.Kind == "ball"
            ? new CareerBallIcon { Ball = CareerWildLook.BallKey(i.Key) }
            : new CareerItemIcon { Item = i.Key, Kind = i.Kind };
        icon.CustomMinimumSize = new Vector2(size, size);
        icon.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return icon;
    }

    /// <summary>A small heading over a wrapped paragraph.</summary>
    static Control Block(string label, string text)
    {
        var box = VBox(2);
        box.AddChild(CareerTheme.Text(label, CareerTheme.Label, 14, CareerTheme.AccentText));
        box.AddChild(Wrap(text, 17, CareerTheme.Ink));
        return box;
    }

    static PanelContainer ReadyChip(string text, int size)
    {
        // A green chip that keeps its own size and sits at the start of its row.
        var chip = CareerTheme.Chip(text, CareerTheme.FillFor(CareerTheme.Good, null), size, Colors.White, 7);
        chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        chip.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        return chip;
    }

    static Button BigButton(string text)
    {
        // The accent fill of the primary action.
        var fill = CareerTheme.AccentFill;
        var button = new Button
        {
            Text = text,
            CustomMinimumSize = new Vector2(0, CareerTheme.Tap(54)),
            FocusMode = FocusModeEnum.None,
            ClipText = true,
        };
        button.AddThemeFontOverride("font", CareerTheme.Display);
        button.AddThemeFontSizeOverride("font_size", CareerTheme.Size(22));
        // Normal and disabled share the accent fill; hover is 7% darker and pressed 15% darker.
        foreach (var (state, color) in new[] {
            ("normal", fill), ("hover", fill.Darkened(0.07f)), ("pressed", fill.Darkened(0.15f)), ("disabled", fill) })
            button.AddThemeStyleboxOverride(state, CareerTheme.Box(color, null, 18, 6, true, 10));
        // Every text state uses the same on-accent colour, so the label does not change colour
        // with the button state.
        foreach (var c in new[] { "font_color", "font_hover_color",
            "font_focus_color", "font_pressed_color", "font_disabled_color" })
            button.AddThemeColorOverride(c, CareerTheme.OnAccent);
        return button;
    }

    /// <summary>
    /// Maps a pocket to its text-key part; any pocket not named here maps to "balls".
    /// </summary>
    static string PocketKey(BagPocket p) => p switch
    {
        BagPocket.Evolution => "evolution",
        BagPocket.Tms => "tms",
        BagPocket.Held => "held",
        _ => "balls",
    };

    /// <summary>The line between the list and the detail — darker on a dark skin so it still shows.</summary>
    static Color Hairline => CareerTheme.Skin.Light ? CareerTheme.FrameMid : CareerTheme.FrameMid.Darkened(0.2f);

    static Label Wrap(string text, int size, Color color)
    {
        var label = CareerTheme.Text(text, CareerTheme.Label, size, color);
        // Wraps at word boundaries and expands across the column so long text breaks to fit rather
        // than widening the layout.
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        return label;
    }

    static VBoxContainer VBox(int sep)
    {
        // The box ignores the mouse itself so presses fall to the buttons inside it; the same
        // holds in HBox.
        var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", sep);
        return box;
    }

    static HBoxContainer HBox(int sep)
    {
        var box = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", sep);
        return box;
    }
}
