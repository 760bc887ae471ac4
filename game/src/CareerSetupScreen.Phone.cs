using System;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerSetupScreen
{
    public override void _Process(double delta)
    {
        _clock += delta;
        if (_demoArg && _demoMore)
        {
            _demo ??= Demo().GetEnumerator();
            // Before the first MoveNext, Current is the default pair, whose action is null, so
            // this advances onto the first scripted step instead of running a null one.
            if (_demo.Current.Item2 == null) _demoMore = _demo.MoveNext();
            // Runs every step whose time has already passed, so several steps can fire in one slow
            // frame; the loop ends once the script is exhausted.
            while (_demoMore && _clock >= _demo.Current.Item1)
            {
                _demo.Current.Item2?.Invoke();
                _demoMore = _demo.MoveNext();
            }
        }
        // Only the screen shots call the mouse warp, and only once per hover.
        bool rankHover = _hoverArg == "rank" || _hoverArg == "rank-tap" || _hoverArg == "nature" || _hoverArg == "nature-tap";
        bool cardHover = _hoverArg?.StartsWith("card", StringComparison.Ordinal) == true;
        bool aptHover = _hoverArg?.StartsWith("apt", StringComparison.Ordinal) == true;
        bool chemHover = _hoverArg == "chem" || _hoverArg == "chem-tap";
        bool sixHover = _hoverArg == "six" || _hoverArg == "six-tap";
        // Opens the coach totals a little before the 0.4 s hover below, so the totals row exists
        // by the time the pointer is moved onto it.
        if (sixHover && !_hovered && _clock >= 0.25) _coachPicker?.ShowTotals();
        bool styleHover = _hoverArg?.StartsWith("style", StringComparison.Ordinal) == true;
        bool defHover = _hoverArg?.StartsWith("difficulty", StringComparison.Ordinal) == true;
        bool lockedHover = _hoverArg == "locked" || _hoverArg == "locked-tap";
        // Picks the control to point at from the hover argument; the part after ':' names a
        // difficulty, aptitude or style, and a missing or unknown name yields null so no hover
        // happens.
        Control hoverMe = _hoverArg == "nature" || _hoverArg == "nature-tap" ? (Control)_natureRow
            : lockedHover ? _lockedSlot
            : cardHover ? (Control)SheetRow()
            : defHover ? (_difficultyTiles.TryGetValue(_hoverArg.Split(':') is { Length: > 1 } diffParts ? diffParts[1] : "", out var dn) ? dn : null)
            : aptHover ? (Apts.Parse(_hoverArg.Split(':') is { Length: > 1 } aptParts ? aptParts[1] : null) is { } apt
                          && _aptTiles.TryGetValue(apt, out var aptTile) ? aptTile : null)
            : styleHover ? StyleTile(_hoverArg.Split(':') is { Length: > 1 } styleParts ? styleParts[1] : null)
            : (Control)(chemHover ? (Control)_coachPicker?.ChemistryChip : sixHover ? _coachPicker?.TotalsRow : _rankRow);
        // Fires at most once per run (_hovered), and only after 0.4 s so the layout has settled
        // and the target's rect is final.
        if ((rankHover || lockedHover || cardHover || aptHover || styleHover || defHover || chemHover || sixHover)
            && !_hovered && _clock >= 0.4 && hoverMe != null && GodotObject.IsInstanceValid(hoverMe))
        {
            _hovered = true;
            Vector2 spot = hoverMe.GetGlobalRect().GetCenter();
            GetViewport().WarpMouse(spot);
            // Feeds a motion event at the warped spot as well, so controls see the pointer there
            // through the input pipeline.
            InputEventMouseMotion motion = new() { Position = spot, GlobalPosition = spot };
            Input.ParseInputEvent(motion);
            // A difficulty card's keyword is a link nested in the card, and it opens its own popup.
            if (_hoverArg.StartsWith("difficulty-card", StringComparison.Ordinal) && FindLink(hoverMe) is { } link)
            {
                // The keyword popup is opened directly here, and the tap variants below are not
                // sent for it.
                link.Open(false);
            }
            else if (_hoverArg == "rank-tap" || _hoverArg == "nature-tap" || _hoverArg == "chem-tap"
                     || _hoverArg == "locked-tap" || _hoverArg == "six-tap"
                     || _hoverArg?.StartsWith("difficulty-tap", StringComparison.Ordinal) == true
                     || _hoverArg?.StartsWith("card-tap", StringComparison.Ordinal) == true
                     || _hoverArg?.StartsWith("apt-tap", StringComparison.Ordinal) == true
                     || _hoverArg?.StartsWith("style-tap", StringComparison.Ordinal) == true)
            {
                // Press and release at the same spot: a full click.
                foreach (bool pressed in new[] { true, false })
                {
                    InputEventMouseButton click = new() { Position = spot, GlobalPosition = spot, ButtonIndex = MouseButton.Left, Pressed = pressed };
                    Input.ParseInputEvent(click);
                }
            }
        }
        if (_keywordArg != null && _clock >= 0.4)
        {
            // The keyword demo starts at most once, since the argument is cleared right after; its
            // result lengthens the wait before the screenshot.
            _keywordShot = KeywordDemo.Run(this, _keywordArg);
            _keywordArg = null;
        }
        // The screenshot waits 2.0 s after a hover or keyword run so popups can open, otherwise
        // 1.2 s, and never while the keyword demo is still busy; _shotDone keeps it to one
        // capture.
        if (_shotDir == null || _shotDone || _clock < (_hoverArg != null || _keywordShot ? 2.0 : 1.2)
            || KeywordDemo.Busy) return;
        _shotDone = true;
        // An explicit name wins; otherwise the name follows what is open. For example, the partner
        // picker with the filter drawer showing gives "partners-filters", saved as setup-<skin
        // key>-partners-filters.png.
        string shot = _shotName ??
                      (_coachPicker != null ? "coaches"
                          : _pickArg is "lure" or "hall" ? _pickArg + "s"
                          : _mode == Mode.Deck ? (_goalsTab ? (_goalsAll ? "goals-all" : "goals")
                                : (_naturesTab ? "natures" : _abilitiesTab ? "abilities" : "deck"))
                          : (_mode == Mode.Racer ? "racers" : "partners") + (_drawer.Visible ? "-filters" : ""));
        string path = $"{_shotDir}/setup-{CareerTheme.Skin.Key}-{shot}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("Saved " + path);
        CareerMeasure.Still(this, path);
        // After the capture the run either carries on into the career or quits, so a screenshot
        // run never stays on this screen.
        if (_startArg) StartCareer();
        else GetTree().Quit();
    }

    /// <summary>The first keyword link in a node's subtree.</summary>
    private static KeywordLink FindLink(Node n)
    {
        if (n is KeywordLink link) return link;
        // Depth-first, so the first link in child order wins.
        foreach (Node child in n.GetChildren()) if (FindLink(child) is { } found) return found;
        return null;
    }

    /// <summary>The running-style tile whose word the key names, or the one marked as run, or the first.</summary>
    private Control StyleTile(string key)
    {
        // An empty set returns null here, since First below would throw.
        if (_styleTiles.Count == 0) return null;
        foreach (var (style, tile) in _styleTiles)
            if (key != null && PaddockText.StyleShort(style).StartsWith(key, StringComparison.OrdinalIgnoreCase))
                return tile;
        // With no key, or no style matching it, the tile marked "runs" is preferred, then the
        // first tile.
        return _styleTiles.Values.FirstOrDefault(c => c.HasMeta("runs")) ?? _styleTiles.Values.First();
    }

    /// <summary>Esc steps back one level: the filter drawer, then the picker, then the opened tab.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // Key repeats are ignored, so holding Esc steps back only one level.
        if (e is not InputEventKey key || !key.Pressed || key.Echo) return;
        if (key.Keycode != Key.Escape) return;
        // Only one level closes per press, and the press is marked handled only when something
        // closed, leaving Esc on the main screen free for others.
        if (_drawer.Visible)
        {
            ShowDrawer(false);
            GetViewport().SetInputAsHandled();
        }
        else if (_mode != Mode.Deck)
        {
            ClosePicker();
            GetViewport().SetInputAsHandled();
        }
        else if (_goalsTab || _naturesTab || _abilitiesTab)
        {
            ShowTab(false, false, false, false);
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>The coaches' tab shows when coaches are on and the guide doesn't lock them.</summary>
    bool CoachesTab => CoachesOn && !GuideLocked;

    /// <summary>Rounds a desk pixel measure onto the phone's point grid.</summary>
    float Pt(float points) => Mathf.Round(points / _ppp);
    /// <summary>A type size on the point grid -- text is measured in pixels.</summary>
    int Fs(float points) => (int)Mathf.Round(points / _ppp);

    /// <summary>Which page a phone shows (tests and screenshot runs read it back).</summary>
    public PhoneTab ShownTab => _phoneTab;

    /// <summary>Rebuilds for the new size once the frame settles.</summary>
    void OnViewportResized() => Callable.From(Refit).CallDeferred();

    void Refit()
    {
        // A window that reshapes several times in a frame would stack fresh pages one on another.
        if (!IsInsideTree() || _content == null) return;
        // _fitFor is set when the phone layout is built, so an unchanged size skips the rebuild;
        // deferred calls queued by several resize signals therefore rebuild once.
        if (GetViewportRect().Size == _fitFor) return;
        _hall = null;
        // Coaches live on their own page, and a pop-up belongs to the controls it was opened off.
        _coachPicker = null;
        _friendPanel = null;
        _coachBorrow = null;
        _eggBox = null;
        _sheet = null;
        BuildUi();
        RefreshAll();
    }

    // The setup screen on the phone: one page per tab, the foot tray under them, and the filter drawer above.

    void BuildPhone()
    {
        // The point scale has a small floor on a phone; the desk keeps its own.
        _ppp = CareerTheme.Phone ? Math.Max(0.05f, CareerTheme.PointsPerPixel(this)) : DeskPoints;
        // Recorded here so Refit can tell a real size change from a repeat.
        _fitFor = GetViewportRect().Size;
        // No coaches on this device? Fall back to the racer page rather than a tab that has nothing behind it.
        if (!CoachesTab && _phoneTab == PhoneTab.Coaches) _phoneTab = PhoneTab.Racer;
        Rect2 safe = PhoneScreen.SafeRect(this, 8f);
        _pageWide = safe.Size.X;
        VBoxContainer page = VBox((int)Pt(8));
        page.Position = safe.Position;
        page.Size = safe.Size;
        AddChild(page);
        page.AddChild(_topBar = PhoneHeader());
        VBoxContainer host = VBox();
        host.SizeFlagsVertical = SizeFlags.ExpandFill;
        page.AddChild(host);
        _deckView = host;

        // Page 1: the racer.
        _racerStrip = HBox((int)Pt(8));
        _racerStrip.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        host.AddChild(_racerStrip);
        _phoneBodies[PhoneTab.Racer] = _racerStrip;

        // Page 2: the partners.
        VBoxContainer partnersPage = VBox((int)Pt(6));
        partnersPage.SizeFlagsVertical = SizeFlags.ExpandFill;
        host.AddChild(partnersPage);
        _phoneBodies[PhoneTab.Partners] = partnersPage;
        // The coverage row heads the partners page.
        Control coverageFlow = Flow((int)Pt(6), (int)Pt(4));
        coverageFlow.CustomMinimumSize = new Vector2(0, TapH);
        partnersPage.AddChild(coverageFlow);
        _coverage = HBox((int)Pt(4));
        coverageFlow.AddChild(_coverage);
        _partnerHead.Clear();
        _partnerHead.Add(_coverage);
        // The note beside the coverage: two lines at most, its whole text on a tap.
        _noteLabel = CareerTheme.Text("", CareerTheme.LabelSemi, Fs(11), CareerTheme.Muted);
        _noteLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _noteLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _noteLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _noteLabel.MaxLinesVisible = 2;
        _noteLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _noteLabel.CustomMinimumSize = new Vector2(1, 0);
        _noteLabel.MouseFilter = Control.MouseFilterEnum.Pass;
        CareerRankLook.TapShows(_noteLabel);
        coverageFlow.AddChild(_noteLabel);
        _partnerHead.Add(_noteLabel);
        // The partner buttons close the head row.
        _headButtons = HBox((int)Pt(6));
        coverageFlow.AddChild(_headButtons);
        PartnerButtons(_headButtons);
        SlotRow(partnersPage);
        // Set after SlotRow builds the row, since this overrides its default height.
        _slotRow.MinHeight = (int)Pt(120);
        if (CoachesTab)
        {
            // Page 3: the coaches, where they are on.
            _phoneCoaches = VBox((int)Pt(8));
            _phoneCoaches.SizeFlagsVertical = SizeFlags.ExpandFill;
            host.AddChild(_phoneCoaches);
            _phoneBodies[PhoneTab.Coaches] = _phoneCoaches;
        }
        VBoxContainer morePage = VBox((int)Pt(6));
        morePage.SizeFlagsVertical = SizeFlags.ExpandFill;
        host.AddChild(morePage);
        _phoneBodies[PhoneTab.More] = morePage;
        // A locked guide says so above the tabs.
        if (GuideLocked && _collection != null) morePage.AddChild(GuideLockedLine());

        // The last page: the deck tabs, and the picks under them.
        HBoxContainer gearHead = HBox((int)Pt(6));
        gearHead.CustomMinimumSize = new Vector2(0, TapH);
        morePage.AddChild(gearHead);
        VBoxContainer pickBox = VBox();
        pickBox.SizeFlagsVertical = SizeFlags.ExpandFill;
        DeckTabs(gearHead);
        // The partners have their own page, so their deck tab stays hidden.
        _partnersTab.Visible = false;
        TabHeads(gearHead, pickBox);
        pickBox.AddChild(_trainerBody = PhoneMoreStrip());
        morePage.AddChild(pickBox);

        // The foot tray: difficulty, lures and start.
        page.AddChild(_phoneFoot = PhoneFooter());

        // An opened pick takes the whole page.
        _pickView = BuildPickView();
        _pickView.SizeFlagsVertical = SizeFlags.ExpandFill;
        page.AddChild(_pickView);

        // The filter drawer floats over the page at the right edge, inside the safe area.
        AddChild(_drawer = BuildDrawer());
        var (_, top, right, bottom) = PhoneScreen.SafeArea(this);
        Control drawerPanel = _drawer.GetChild<Control>(0);
        // Keeps the drawer's built width while moving its right edge inside the safe area: the
        // left offset is recomputed from the new right offset.
        float drawerWide = drawerPanel.OffsetRight - drawerPanel.OffsetLeft;
        drawerPanel.OffsetRight = -right - Pt(8);
        drawerPanel.OffsetLeft = drawerPanel.OffsetRight - drawerWide;
        // Growing toward the start keeps the right edge pinned if the content is wider than the
        // offsets.
        drawerPanel.GrowHorizontal = Control.GrowDirection.Begin;
        drawerPanel.OffsetTop = top + Pt(8);
        drawerPanel.OffsetBottom = -bottom - Pt(8);

        LightPhoneTabs();
    }

    /// <summary>The phone head: back, then the saved career or the new one's title, then the page tabs.</summary>
    Control PhoneHeader()
    {
        HBoxContainer head = HBox((int)Pt(8));
        head.CustomMinimumSize = new Vector2(0, TapH);
        // A back button, when the menu launched this screen.
        if (MenuLaunch.Active)
        {
            Button back = MakeButton("‹", false, Fs(26));
            // The back button is at least 44 points wide and never narrower than a tap's height.
            back.CustomMinimumSize = new Vector2(Math.Max(Pt(44), TapH), TapH);
            back.TooltipText = GameText.Get("menu.pause.home");
            back.Pressed += () => MenuLaunch.ToHome(this, "home");
            head.AddChild(back);
        }
        // A saved career shows its continue card; otherwise the new career's title.
        if ((_saved != null ? ContinueCard(_saved) : null) is { } continueCard) head.AddChild(continueCard);
        else
        {
            VBoxContainer titleBox = VBox(-(int)Pt(2));
            titleBox.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            head.AddChild(titleBox);
            titleBox.AddChild(CareerTheme.Text(GameText.Get("setup.screen.top.new-career"), CareerTheme.Label, Fs(11), CareerTheme.Readable(CareerTheme.Accent)));
            Label scenarioTitle = CareerTheme.Text(CareerShown.ShownName(_content.Scenario), CareerTheme.Display, Fs(20));
            scenarioTitle.MouseFilter = MouseFilterEnum.Pass;
            scenarioTitle.TooltipText = ScenarioWords();
            CareerRankLook.TapShows(scenarioTitle);
            titleBox.AddChild(scenarioTitle);
        }
        head.AddChild(Spacer());
        _phoneTabs.Clear();
        head.AddChild(PhoneTabButton(PhoneTab.Racer, GameText.Get("setup.screen.racer.caption")));
        head.AddChild(PhoneTabButton(PhoneTab.Partners, GameText.Get("career.goals.partners"), $"{_deck.Count}/{_slots}"));
        if (CoachesTab)
            head.AddChild(PhoneTabButton(PhoneTab.Coaches, GameText.Get("setup.screen.coaches.caption")));
        head.AddChild(PhoneTabButton(PhoneTab.More, GameText.Get("setup.screen.more")));
        return head;
    }

    /// <summary>One page tab: a word and, where given, its count.</summary>
    Button PhoneTabButton(PhoneTab tab, string word, string count = null)
    {
        Button button = new() { FocusMode = Control.FocusModeEnum.None, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
        HBoxContainer body = HBox((int)Pt(5));
        body.MouseFilter = Control.MouseFilterEnum.Ignore;
        body.Alignment = BoxContainer.AlignmentMode.Center;
        body.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        button.AddChild(body);
        // The words are measured at the labels' own font size.
        Font font = CareerTheme.Label;
        // The font size the label actually uses, so the measured widths below match the drawn
        // text.
        int fontSize = CareerTheme.Size(Fs(14));
        Label title = CareerTheme.Text(word.ToUpperInvariant(), font, Fs(14));
        title.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        body.AddChild(title);
        // Width is 28 points of padding plus the measured title; a count adds a 5-point gap and
        // its own width.
        float wide = Pt(28) + font.GetStringSize(title.Text, HorizontalAlignment.Left, -1, fontSize).X;
        if (count != null)
        {
            Label number = CareerTheme.Text(count, font, Fs(14), CareerTheme.Muted);
            number.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            number.Name = "Count";
            body.AddChild(number);
            wide += Pt(5) + font.GetStringSize(count, HorizontalAlignment.Left, -1, fontSize).X;
        }
        // Wide enough for its words, and a tap's height.
        button.CustomMinimumSize = new Vector2(wide, TapH);
        // The tab value is captured per button, so each button opens its own page.
        button.Pressed += () => ShowPhoneTab(tab);
        _phoneTabs[tab] = button;
        return button;
    }

    /// <summary>Opens a page.</summary>
    public void ShowPhoneTab(PhoneTab tab)
    {
        // Tabs that were not built, such as the coaches on a device without them, are ignored.
        if (!_phoneTabs.ContainsKey(tab)) return;
        bool openPick = _goalsTab || _naturesTab || _looksTab || _abilitiesTab || _trainerTab;
        // A repeat tap does nothing, except that on the partners page it puts away an open pick,
        // and on the last page it opens a pick when none is open.
        if (_phoneTab == tab && !(tab == PhoneTab.Partners && openPick) && !(tab == PhoneTab.More && !openPick)) return;
        CampSound.Sfx("Select", 1f, -8f, 0.03);
        _phoneTab = tab;
        // The partners page puts any pick away; the last page opens one when none is open.
        if (tab == PhoneTab.Partners)
            ShowTab(false, false, false, false);
        else if (tab == PhoneTab.More && !openPick)
            ShowTab(_collection == null, _collection != null, false, false);
        LightPhoneTabs();
    }

    /// <summary>Opens the trainer pick on the last page.</summary>
    void ShowTrainerTab()
    {
        ShowTab(false, false, false, false, true);
        // The pick is opened first, so ShowPhoneTab sees it as open and does not replace it with
        // the default pick.
        ShowPhoneTab(PhoneTab.More);
    }

    /// <summary>A filled tab for the page that's open, ringed ones for the others, and each body shown or
    /// hidden -- one page on the screen at a time.</summary>
    void LightPhoneTabs()
    {
        // Exactly one page body is visible; every other is hidden.
        foreach (var (tab, body) in _phoneBodies) body.Visible = tab == _phoneTab;
        foreach (var (tab, button) in _phoneTabs)
        {
            bool marked = tab == _phoneTab;
            CareerPaddock.Outline(button, marked ? TalkLook.Ink : TalkLook.Paper, marked ? TalkLook.Ink : TalkLook.Slate,
                (int)Pt(10), Pt(10), !marked);
            foreach (Label word in button.FindChildren("*", "Label", true, false).OfType<Label>())
                if (word.Name == "Count")
                {
                    // The count is refreshed on every lighting, since the deck size changes while
                    // tabs stay built.
                    word.Text = $"{_deck.Count}/{_slots}";
                    word.AddThemeColorOverride("font_color", marked ? TalkLook.TabInk : TalkLook.Muted);
                }
                else word.AddThemeColorOverride("font_color", marked ? Colors.White : TalkLook.Ink);
        }
    }

    /// <summary>The foot tray: the difficulty, the lure pick, and the start button at its right end.</summary>
    Control PhoneFooter()
    {
        HBoxContainer tray = HBox((int)Pt(10));
        tray.CustomMinimumSize = new Vector2(0, Math.Max(Pt(56), TapH));

        // The chosen difficulty; a tap opens the picks.
        NatureRow defaultRow = CareerDifficultyLook.SetupChosen(_content, _collection, DifficultyShown);
        if (defaultRow != null)
        {
            defaultRow.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            defaultRow.Picked += OpenDifficulty;
            // Registered under the shown difficulty so scripted hovers can find the tile.
            _difficultyTiles[DifficultyShown] = defaultRow;
            tray.AddChild(defaultRow);
        }
        // The lure pick needs featured Pokémon to offer and no guide switch behind it.
        if (_content.Lures.FeaturedList.Length != 0 && !GuideOff(GuideSwitch.Lures))
        {
            // Without a collection, zero lures are passed.
            CareerCard lureCard = CareerLureLook.SetupCard(_pack, _content, _collection?.Lures ?? 0,
                _collection == null, _lure);
            lureCard.CustomMinimumSize = new Vector2(0, TapH);
            lureCard.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            lureCard.TooltipText = _collection == null
                ? "Lures (dev): choose a featured Pokémon for this career; nothing is spent."
                : GameText.Format("setup.screen.top.lures-tip", _collection.Lures);
            lureCard.Chosen += OpenLures;
            tray.AddChild(lureCard);
            _lureCard = lureCard;
        }
        tray.AddChild(Spacer());
        // The start button's tooltip names the run.
        KeywordArgs scenarioWords = new KeywordArgs().Set("name", CareerShown.ShownName(_content.Scenario), Tone.Plain);
        Button start = TapButton(GameText.Get("setup.screen.top.start"),
            _saved != null ? GameText.Format("setup.screen.top.start-new-tip", scenarioWords)
                : GameText.Format("setup.screen.top.start-tip", scenarioWords),
            fontSize: Fs(20), main: true);
        start.CustomMinimumSize = new Vector2(Pt(200), Math.Max(Pt(56), TapH));
        start.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        start.Pressed += StartCareer;
        _startButton = start;
        tray.AddChild(start);
        return tray;
    }

    /// <summary>The difficulty picks on the phone, just above the foot tray.</summary>
    void OpenDifficulty()
    {
        // Only one difficulty popup at a time; a freed popup no longer blocks a new one.
        if (_difficultyPop != null && GodotObject.IsInstanceValid(_difficultyPop)) return;
        Control column = CareerDifficultyLook.SetupPick(_content, _collection, DifficultyShown, key =>
        {
            CloseDifficulty();
            PickDifficulty(key);
        }, null);
        // When there is nothing to pick, no cover is added, so taps still reach the page.
        if (column == null) return;
        // A tap outside the picks closes them.
        Control cover = new() { MouseFilter = Control.MouseFilterEnum.Stop };
        cover.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        cover.GuiInput += e =>
        {
            if (e is InputEventMouseButton tap && tap.Pressed && tap.ButtonIndex == MouseButton.Left) CloseDifficulty();
        };
        AddChild(cover);
        _difficultyPop = cover;
        PanelContainer mount = Window((int)Pt(12), (int)Pt(8));
        // Stops presses inside the column from reaching the cover and closing it.
        mount.MouseFilter = Control.MouseFilterEnum.Stop;
        mount.AddChild(column);
        cover.AddChild(mount);
        // The column stands at the foot of the page, above the tray.
        Rect2 safe = PhoneScreen.SafeRect(this, 8f);
        Vector2 mountSize = mount.GetCombinedMinimumSize();
        // Sits above the foot tray. For example, with a safe-area bottom at 800, a tray height of
        // 56, an 8-point gap and a column 300 high, the top is at 800 − 56 − 8 − 300 = 436.
        mount.Position = new Vector2(safe.Position.X, safe.End.Y - Math.Max(Pt(56), TapH) - Pt(8) - mountSize.Y);
        CampSound.Sfx("Select", 1f, -6f, 0.03);
    }

    void CloseDifficulty()
    {
        // The reference is cleared even when the node is already gone, so the next OpenDifficulty
        // is not blocked.
        if (_difficultyPop != null && GodotObject.IsInstanceValid(_difficultyPop)) _difficultyPop.QueueFree();
        _difficultyPop = null;
    }
}
