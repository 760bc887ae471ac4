/*
 * Covers the camp's paddock, guide and session-hook side: opening the paddock over the camp,
 * queuing guide pages for the first race, the moves tab, the rival card and the career end, and
 * offering the hook card after long play or on quit. Guide pages are built in deferred callables,
 * so they run after the current frame's screen work, and each one first checks that its target
 * node is still valid. The panels share the _busy flag and a set of nullable fields (_paddock,
 * _sheet, _hook and others) that mark what is on screen. Close handlers clear that field, drop
 * _busy, reset _clock and clear the hover. The demo half moves a scripted pointer with tweens and
 * timers and feeds made-up mouse and key events into the game's own input path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using TorsaTec.Online;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
    /// <summary>
    /// Returns true as soon as the race page is queued, even though it shows a frame later;
    /// OpenPaddock relies on this to skip the moves tip on that visit. Both a finished-guide turn
    /// and a due "race" entry are needed.
    /// </summary>
    private bool GuideFirstRace(CareerPaddock paddock)
    {
        if (_guideFinished is not {} turn || !CareerGuide.Now.Due("race", turn)) return false;
        // Meet runs before the deferred page, so "race" counts as met even if the deferred step
        // below bails out.
        CareerGuide.Meet("race");
        Callable.From(() =>
        {
            // Between queuing and the deferred run, the paddock can be freed or have no style row;
            // the page is then dropped silently.
            if (!GodotObject.IsInstanceValid(paddock) || paddock.StyleRow == null) return;
            var line = paddock.StyleRow;
            var values = new Dictionary<string, string>
            {
                ["racer"] = RacerName, ["race"] = ButtonWord(paddock.RaceButton.Text),
            };
            // The current _busy is captured so the page's close callback restores that same value
            // rather than forcing it off.
            bool busy = _busy;
            Button race = paddock.RaceButton;
            ShowGuideLine(
                "race",
                [Page(GameText.Get("guide.line.race"), "Inspired",
                    [line], values: values)],
                () => _busy = busy,
                true,
                keep: () => GodotObject.IsInstanceValid(race) && race.IsVisibleInTree()
                    ? race.GetGlobalRect() : null,
                onKeep: () =>
                {
                    // Next presses the race button itself.
                    if (GodotObject.IsInstanceValid(race) && !race.Disabled)
                        race.EmitSignal(BaseButton.SignalName.Pressed);
                });
        }).CallDeferred();
        return true;
    }

    private void GuideMovesTab(CareerPaddock paddock)
    {
        // Needs a finished-guide turn, a paddock that has moves, and the "pick-moves" tip being
        // due; otherwise the paddock opens untouched.
        if (_guideFinished is not {} t || !paddock.HasMoves || !CareerGuide.Now.TipDue("pick-moves", t))
            return;
        CareerGuide.Say("pick-moves");
        // The tab is opened at once; the guide itself waits for the deferred call, after the
        // frame's work on the newly opened tab.
        paddock.OpenMoves();
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(paddock)) MovesGuide();
        }).CallDeferred();
    }

    private void GuideEnd(CareerEndPanel end)
    {
        // Picks one of three end texts. Hall needs a kept haul, a hall collection for the run's
        // start collection, and the run found in the hall. So kept with egg and in the hall gives
        // "hall", kept with egg but not in the hall gives "egg", and anything else gives "done",
        // including a hall entry without an egg.
        if (_guideFinished is not {} turn || !CareerGuide.Now.TipDue("end", turn)) return;
        CareerGuide.Say("end");
        var haul = end.Paid;
        bool hall = haul is { Kept: true } &&
                    CareerHallLook.Collection(_run!.Start.Collection) is {} c &&
                    HallOfFame.Joined(c, _run) != null;
        bool withEgg = haul is { Kept: true, Haul.Egg: not null };
        string text = GameText.Get(hall && withEgg ? "guide.tip.end.hall"
            : withEgg ? "guide.tip.end.egg" : "guide.tip.end.done");
        var values = new Dictionary<string, string> { ["racer"] = RacerName };
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(end)) return;
            var pages = new List<ChanseyPage>
            {
                Page(text, "Joyous", [], values: values),
            };
            // The home page is only added with no bot policy, or while a tour runs, and then only
            // if the panel has a home button and the "home" tip is due. The run's finished turn is
            // used for that check, or 0 when there is none.
            if (_policy == null || GuideTour.Instance != null)
                if (end.HomeButton is {} home &&
                    CareerGuide.Now.TipDue("home", CareerGuide.FinishedFor(_run!) ?? 0))
                {
                    string where = ButtonWord(home.Text);
                    // A second afterglow and a ride aimed at the same button: from here the
                    // page's Next and the button are one and the same press.
                    end.BrightHome();
                    pages.Add(Page(GameText.Get("guide.tip.end.home"), "Happy", [home],
                        () => MenuLaunch.ToHome(end, "home"), Hint(where),
                        new() { ["home"] = where }));
                }
            // The end line has nothing of _busy to restore, so its close callback is empty.
            ShowGuideLine("end", pages, () => { }, false);
        }).CallDeferred();
    }

    /// <summary>The guide has gone quiet: the camp redraws.</summary>
    public void GuideHushed() => Refresh();

    /// <summary>
    /// A button's own words, without what rides along: a trailing "  (...)" part and the
    /// marks around the words.
    /// </summary>
    public static string ButtonWord(string label)
    {
        // Only a two-space "  (" split counts; "Race!  (2 left)" cuts at index 5 to "Race!" and
        // trims to "Race", while "Race (2)" keeps its brackets.
        int i = label.IndexOf("  (", StringComparison.Ordinal);
        if (i >= 0) label = label[..i];
        // The inner Trim strips the listed exclamation marks and spaces, including no-break
        // spaces, from both ends; the outer Trim catches any other whitespace left behind them.
        return label.Trim().Trim(['!', '¡', '！', ' ', '\u00A0']).Trim();
    }

    private void GuideRival(CareerRival card)
    {
        // GuideOn runs before any check, so it fires even when no rival tip follows.
        GuideOn(GuideSwitch.Rival);
        // Bot-driven careers never get the rival tip.
        if (_policy != null || _guideFinished is not {} turn || !CareerGuide.Now.TipDue("rival", turn)) return;
        if (card.Race.Rival is not { } r) return;
        CareerGuide.Say("rival");
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(card)) return;
            // If the card has no "card" spot, cardFace stays null and that null is what goes to
            // the page.
            card.Spots.TryGetValue("card", out var cardFace);
            var values = new Dictionary<string, string> { ["rival"] = r.Name };
            bool busy = _busy;
            ShowGuideLine(
                "rival",
                [Page(GameText.Get("guide.tip.rival"), "Surprised",
                    [cardFace], values: values)],
                () => _busy = busy,
                true);
        }).CallDeferred();
    }

    /// <summary>Whether this career counts as the first one for the session hook.</summary>
    private bool FirstCareer()
    {
        // Asking whether this is the first career also calls GuideOn for the rival switch, the
        // same as GuideRival does.
        GuideOn(GuideSwitch.Rival);
        return SessionHook.FirstCareer(_guideFinished, CareerGuide.Now.Mode);
    }

    /// <summary>An event, or an evolution not yet shown, waits for the camp view.</summary>
    private bool MomentWaiting => _run!.PendingEvent != null ||
        _run.PendingEvolution is { } ev && ev.Turn != _evolutionShown;

    /// <summary>
    /// The back half of the day, asked once the session has been open a while. The camp
    /// stays still until it's picked away.
    /// </summary>
    private bool HookCheck()
    {
        if (_hook != null) return true; // on screen: the camp holds still until it's picked away
        // Asked at most once per camp, and only when the preview exists and no other panel,
        // picker, result, guide line or rival card is up.
        if (_hookAsked || _busy || _run!.IsOver || _preview == null || _raceResults != null ||
            _paddock != null || _shop != null || _racePicker != null || _end != null || _demoHold || _guideLine != null || _rivalCard != null) return false;
        // 3000 seconds is 50 minutes of PlayClock time; before that, the check quietly retries on
        // later calls.
        if (PlayClock.Seconds < 3000) return false;
        // The flag is set before SessionHook answers, so a "not due" answer is final for this
        // camp, as is the policy refusal below.
        _hookAsked = true;
        if (!SessionHook.DueAfterPlay(_run!, PlayClock.Seconds, FirstCareer(), CampHook.Shown)) return false;
        if (_policy != null && GuideTour.Instance == null) return false;
        CampHook.MarkShown();
        CareerFiles.WriteSave(_slot!, _run!.Save()); // back on the shelf first: the lid may drop
        var card = new CampHook
        {
            Run = _run, Next = _preview, Date = _preview!.Date,
            AutoAfter = _policy == null ? null : Math.Max(2.4, _turnDelay * 2),
            Facts = SessionHook.Facts(_run, _preview, GuideOn(GuideSwitch.Catching), 3),
        };
        // The board's hover and clock restart from zero once the card closes.
        card.Closed += () => { _hook = null; _busy = false; _clock = 0; Hover(null); };
        card.Quit += () => { _hook = null; MenuLaunch.ToHome(this, "home"); };
        _hook = card;
        _busy = true; // the board hands off its seam to the hook
        _card!.Visible = false;
        // Seconds over 60 logs minutes to one decimal; 3120 s reads "52.0".
        GD.Print($"Hook: shown at turn {_run!.State.Turn} after {PlayClock.Seconds / 60:0.0} minutes of play: {card.Summary}");
        AddChild(card);
        if (_shotDir != null)
            GetTree().CreateTimer(0.9, processAlways: true).Timeout += () => Shot("hook");
        return true;
    }

    /// <summary>
    /// A quit on a healthy save (SessionHook.OnQuit): the same question, asked where the quit
    /// happens. The hook is added over the pause menu, whose own controls are hidden;
    /// "just quit" saves and leaves, anything else closes the panel and carries on.
    /// </summary>
    public bool AskQuit(Control over, Action quit, Action keepGoing)
    {
        // False means nothing happened and the caller keeps its own quit path; true means the card
        // now owns the choice between quit and keepGoing.
        if (_hook != null || !SessionHook.OnQuit(_run!, FirstCareer(), MomentWaiting)) return false;
        CareerFiles.WriteSave(_slot!, _run!.Save());
        // A fresh preview is built here instead of reading _preview, so the card gets a preview of
        // its own.
        var preview = _run!.Preview();
        var card = new CampHook
        {
            Run = _run, Next = preview, Date = preview.Date, AsQuit = true,
            Facts = SessionHook.Facts(_run, preview, GuideOn(GuideSwitch.Catching), 3),
        };
        card.Closed += keepGoing;
        card.Quit += quit;
        GD.Print($"Hook: asked on quitting at turn {_run.State.Turn}: {card.Summary}");
        // Every Control child of over is hidden except ColorRects, which stay visible; showing
        // them again is left to the caller's keepGoing.
        foreach (var child in over.GetChildren())
            if (child is Control cc and not ColorRect) cc.Visible = false;
        over.AddChild(card);
        return true;
    }

    private void OpenPaddock(CareerAction action)
    {
        // Only one paddock at a time; a second request while one is open is ignored.
        if (_paddock != null) return;
        _card!.Visible = false;
        var paddock = new CareerPaddock
        {
            Run = _run!, RaceKey = action.RaceKey, Pick = LastPick(),
            Moves = _paddockMoves.Item1 == _run!.State.Turn ? _paddockMoves.Item2 : null,
        };
        paddock.Back += () =>
        {
            // Leaving by Back stores (turn, moves) so a reopen this turn picks up the same moves.
            _paddockMoves = (_run!.State.Turn, paddock.Paddock.Moves);
            _paddock = null; GuidebookToast.AtCamp(); _busy = false; _clock = 0; Hover(null);
        };
        // Go hands straight to RunRace without clearing _busy or the hover here.
        paddock.Go += a => { _paddock = null; RunRace(a); };
        _paddock = paddock;
        _busy = true;
        CampSound.Sfx("Confirm", 1f, 0, 0.03);
        GuidePaddock(paddock);
        _fx!.AddChild(paddock);
        // The moves tip only runs when the first-race page was not queued, so both never stack on
        // one visit.
        if (!GuideFirstRace(paddock)) GuideMovesTab(paddock);
    }

    /// <summary>The running style of your last race pick: the paddock's starting pick.</summary>
    private RunningStyle? LastPick()
    {
        // The newest "race:" choice is the one parsed; with no race chosen yet, the paddock starts
        // with no style.
        string? c = _run!.Choices.LastOrDefault(c => c.StartsWith("race:", StringComparison.Ordinal));
        return c == null ? null : CareerAction.Parse(c).Style;
    }

    /// <summary>
    /// Runs a steady bot's turns, without drawing, until the board has dealt the next
    /// paddock. Verification only.
    /// </summary>
    private void PlayToPaddock()
    {
        // A negative _demoPaddock turns this off. Otherwise play stops at the first preview, on or
        // after that turn, that offers a race.
        if (_demoPaddock < 0) return;
        PlayDemoBot(p => _run!.State.Turn >= _demoPaddock &&
                         p.Options.Any(o => o.Action.Kind == ActionKind.Race));
    }

    private void PlayDemoBot(Func<TurnPreview, bool> wanted)
    {
        // The "steady" bot is seeded from the run's start seed.
        var bot = CareerPolicies.Get("steady", _run!.Start.Seed);
        while (!_run.IsOver)
        {
            CareerPolicies.Answer(_run, bot);
            CareerPolicies.Evolve(_run, bot);
            var p = _run.Preview();
            // The stop check runs after answering and evolving but before shopping or playing, so
            // the run halts right on the wanted preview.
            if (wanted(p)) break;
            CareerPolicies.Shop(_run, bot, p);
            // A second preview is taken after shopping, so the bot chooses from the state the shop
            // left.
            var q = _run.Preview();
            var r = _run.Play(CareerPolicies.Ready(_run, bot, q, bot.Choose(_run, q)));
            _reports.Add(CareerPolicies.Retry(_run, bot) ?? r); // a race's close, and the drift that re-draws it
        }
        _evolutionShown = _run.PendingEvolution?.Turn ?? -1; // the demo played past its stars
    }

    /// <summary>
    /// The camp lit and the race still unchosen: the pointer walks to the race control, then
    /// to the picker's first race.
    /// </summary>
    private void PlayPaddockDemo()
    {
        // Layer 100 draws the pointer above the camp, and Always keeps it moving while the tree is
        // paused.
        var layer = new CanvasLayer { Layer = 100, ProcessMode = ProcessModeEnum.Always };
        AddChild(layer);
        _pointer = new CampPointer { Position = new Vector2(640, 520) };
        layer.AddChild(_pointer);
        DemoClick(RaceControl, 1.6, () =>
        {
            // If the race control opened the picker with rows and no paddock, the first row gets
            // clicked; in every other case the demo goes straight to PlayWatch.
            if (_paddock == null && _racePicker is { Rows.Count: > 0 })
                DemoClick(_racePicker.Rows[0], 1.6, PlayWatch);
            else PlayWatch();
        });
    }

    private void BuildRacerBadge()
    {
        var row = HBox(8);
        // Both anchors sit at the right edge with equal offsets, so the row starts at zero size
        // near the top-right corner and grows leftward. The third and second items of Safe push it
        // in from the right and down from the top.
        row.AnchorLeft = row.AnchorRight = 1f;
        row.OffsetLeft = row.OffsetRight = -14f + EdgeGap - Safe.Item3;
        row.OffsetTop = row.OffsetBottom = 12 + Safe.Item2;
        _badgeRow = row;
        row.GrowHorizontal = GrowDirection.Begin;
        _hud!.AddChild(row);
        _infoButton = new CampHudButton();
        _infoButton.Pressed += OpenSheet;
        row.AddChild(_infoButton);
        var face = HBox(10);
        _infoButton.AddChild(face);
        _badgeFrame = new PanelContainer
        { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        face.AddChild(_badgeFrame);
        _badgeArt = new TextureRect
        {
            CustomMinimumSize = new Vector2(46, 46), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _badgeFrame.AddChild(_badgeArt);
        var text = VBox(0);
        text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        face.AddChild(text);
        // The name starts empty; RefreshBadge fills and fits it.
        _badgeName = CareerTheme.Text("", CareerTheme.Display, 22);
        text.AddChild(_badgeName);
        var chip = HBox(6);
        text.AddChild(chip);
        chip.AddChild(CareerTheme.Text(GameText.Get("camp.badge.info"), CareerTheme.Label, 14,
            CareerTheme.Readable(CareerTheme.Accent)));
        chip.AddChild(KeyChip("I"));
        // The bag sits between the info and menu buttons in the row.
        BuildBag(row);
        _menuButton = new CampHudButton { Visible = MenuLaunch.Active };
        _menuButton.Pressed += OpenGameMenu;
        row.AddChild(_menuButton);
        var menu = HBox(10);
        _menuButton.AddChild(menu);
        menu.AddChild(new CampMenuIcon { Color = CareerTheme.Ink });
        var menuText = VBox(0);
        menuText.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        menu.AddChild(menuText);
        menuText.AddChild(CareerTheme.Text(GameText.Get("camp.badge.menu"), CareerTheme.Display, 22));
        var key = KeyChip("ESC");
        key.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        menuText.AddChild(key);
    }

    /// <summary>The badge's key reads where the keyboard works on this surface.</summary>
    private static PanelContainer KeyChip(string key)
    {
        var chip = CareerTheme.Chip(key, CareerTheme.Inset, 12, CareerTheme.Muted, 5, null);
        chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        // The key chip is hidden on phones and whenever PhoneScreen.KeysShown is off.
        chip.Visible = !CareerTheme.Phone && PhoneScreen.KeysShown;
        return chip;
    }

    private void RefreshBadge()
    {
        // _racerSpecies, when set, takes the place of the run's own species on the badge.
        var s = _racerSpecies ?? _run!.Species;
        _badgeArt!.Texture = CareerArt.Portrait(s, _run!.Start.Shiny, null);
        _badgeFrame!.AddThemeStyleboxOverride("panel",
            CareerTheme.Box(CareerTheme.Inset, CareerTheme.TypeColor(s.Types[0]), 2, 2, false, 8));
        _badgeName!.Text = CareerSetupText.Name(s).ToUpperInvariant();
        CareerTheme.Fit(_badgeName, 170, 22, 14);
        // Menu visibility is read again on each refresh, since MenuLaunch.Active can change after
        // the badge is built.
        _menuButton!.Visible = MenuLaunch.Active;
        RefreshBag();
    }

    private void OpenSheet()
    {
        // The sheet refuses to open over busy states, an open sheet or bag, or race results.
        if (_busy || _sheet != null || _bag != null || _raceResults != null) return;
        _card!.Visible = false; // its card (and the rest under it) stays back until Close
        CampTip.Close(quiet: true);
        _sheet = new CampRacerSheet { Run = _run!, CanUse = _policy == null,
            SkillsOn = GuideOn(GuideSwitch.Shop), CatchingOn = GuideOn(GuideSwitch.Catching) };
        Action? then = null;
        // Asking for the bag only records the wish; the bag opens from the Closed handler below.
        _sheet.OpenBag += () => then = () => OpenBag(null);
        _sheet.Closed += () =>
        {
            CampSound.Sfx("Cancel", 1f, 0, 0.03);
            _sheet = null; _busy = false; _clock = 0; Hover(null);
            if (then != null) Callable.From(then).CallDeferred(); // bag: after this handler's screen work
        };
        _busy = true;
        CampSound.Sfx("Confirm", 1f, 0, 0.03);
        _fx!.AddChild(_sheet);
    }

    /// <summary>
    /// The same press Escape does in any scene, on the game's own input path, down and up.
    /// </summary>
    private void OpenGameMenu()
    {
        if (_busy || !MenuLaunch.Active) return;
        // A press and then a release, so listeners that wait for either side of the Escape key
        // both see it.
        foreach (bool pressed in new[] { true, false })
            Input.ParseInputEvent(new InputEventKey
            {
                Keycode = Key.Escape, PhysicalKeycode = Key.Escape, Pressed = pressed,
            });
    }

    private void PlayInfoDemo()
    {
        // The demo forces the game menu on so its button appears in the shot.
        MenuLaunch.Active = true;
        _menuButton!.Visible = true;
        var layer = new CanvasLayer { Layer = 100, ProcessMode = ProcessModeEnum.Always };
        AddChild(layer);
        _pointer = new CampPointer { Position = new Vector2(700, 470) };
        layer.AddChild(_pointer);
        var ab = _run!.Species.Abilities.FirstOrDefault(x => !x.Hidden);
        string style = Hud.StyleName(_run.BuildStyle).ToUpperInvariant() +
            (_run.StyleGradeOf(_run.BuildStyle) is {} sg ? $" · {sg}" : "");
        string? skill = _run.State.Skills.Select(k => CareerCardLook.SkillName(_run.Pack, k)).FirstOrDefault(n => n != null);
        string? partner = _run.Deck.Count > 1 ? _run.Partner(1).Name : null;
        var cards = new List<Func<Control?>>
        {
            () => ab == null ? null : PaddockRow(string.Empty, ab.Name, CampRacerSheet.AbilityWords(_run, ab), [],
                tip: CampExplain.Ability(_run, ab),
                cost: new CampBagRow.Chip(CampGuide.AbilityBadge, AbilityTip.AccentColor(_run, ab))),
            () => new TinyRow("♪", GameText.Get("camp.row.fives"), $"{_run.State.StatTotal}",
                CareerTheme.BandLabel, "star", tip: CampGuide.FivesTip(_run.State.StatTotal)),
        };
        // The two rows are shown from index 0 for 2.2 s each; afterwards the newest child of _fx
        // is freed before the sheet opens.
        ShowFor(cards, 0, 2.2, () =>
        {
            Hover(null); _fx!.GetChild(_fx.GetChildCount() - 1).QueueFree();
            _busy = false; OpenSheet();
            DemoAfter(0.8, PlayBagDemo);
        });
    }

    private static Vector2 Middle(Control c) => c.GetGlobalRect().GetCenter();

    private void PlayCardsDemo()
    {
        DemoPointer();
        if (_demoCardOnly >= 0) // one card, held and full size, no hover or press
        {
            Hover(null);
            _busy = false; // the till check sees a wide window and holds busy off
            OpenSheet();
            DemoAfter(0.8, PlaySnapshotDemo);
            return;
        }
        // The chosen training option is one that has cards first, then the one with the most
        // partners.
        var train = _preview?.Options
            .Where(o => o.Action.Kind == ActionKind.Train)
            .OrderByDescending(o => o.Cards?.Any == true ? 1 : 0)
            .ThenByDescending(o => o.Partners.Count)
            .FirstOrDefault();
        // The facility's index in Rules.Facilities doubles as the index into _spots. A missing
        // facility (-1) or an index past _spots falls back to the snapshot demo.
        int i = train == null ? -1 : Array.FindIndex(_content!.Rules.Facilities, f => f.Key == train.Action.Facility);
        var face = i < 0 || i >= _spots.Count ? null : _spots[i].FirstFace; // front row: the headline's
        if (face != null) PointTo(Middle(face), 0.4, () => DemoClick(face, 1.7, () => PlayBagDemo()));
        else PlaySnapshotDemo();
    }

    private void DemoPointer()
    {
        var layer = new CanvasLayer { Layer = 100, ProcessMode = ProcessModeEnum.Always };
        AddChild(layer);
        _pointer = new CampPointer { Position = new Vector2(700, 470) };
        layer.AddChild(_pointer);
    }

    private void DemoAfter(double s, Action a)
    {
        GetTree().CreateTimer(s, processAlways: true).Timeout += a;
    }

    private void DemoClick(Control c, double wait, Action then)
    {
        // A click takes 0.75 s of glide and a 0.3 s pause before the press, then waits `wait`
        // seconds before then runs.
        PointTo(Middle(c), 0.75, () => DemoAfter(0.3, () =>
        {
            ClickAt(Middle(c));
            DemoAfter(wait, then);
        }));
    }

    private void DemoHover(List<Func<Control?>> stops, double rest, Action then, int i = 0)
    {
        // The recursion walks stops in order; past the last one, then runs.
        if (i >= stops.Count) { then(); return; }
        var c = stops[i]();
        // A null or hidden stop is skipped with no delay.
        if (c == null || !c.IsVisibleInTree()) { DemoHover(stops, rest, then, i + 1); return; }
        // Climbs to the nearest ScrollContainer ancestor; when found, it scrolls the control into
        // view and waits 0.15 s so the pointer aims at the scrolled spot.
        var a = c.GetParent();
        while (a != null && a is not ScrollContainer) a = a.GetParent();
        if (a is ScrollContainer scroll) scroll.EnsureControlVisible(c);
        DemoAfter(a != null ? 0.15 : 0, () => PointTo(Middle(c), 0.6, () => DemoAfter(rest, () => DemoHover(stops, rest, then, i + 1))));
    }

    private void PointTo(Vector2 at, double seconds, Action then)
    {
        var t = _pointer!.CreateTween();
        // The glide eases in and out on a sine curve over the given seconds.
        t.TweenProperty(_pointer, "position", at, seconds)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        t.TweenCallback(Callable.From(() =>
        {
            var p = OnWindow(at);
            // A made-up motion event at the arrival point lets hover react as if a real mouse had
            // moved there.
            Input.ParseInputEvent(new InputEventMouseMotion
            {
                Position = p, GlobalPosition = p, Relative = new Vector2(3, 3),
            });
            then();
        }));
    }

    private void ClickAt(Vector2 at)
    {
        _pointer!.Click();
        var p = OnWindow(at);
        foreach (bool pressed in new[] { true, false })
        {
            // Left button down, then up, at the same spot: one full click.
            var ev = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = p, GlobalPosition = p };
            Input.ParseInputEvent(ev);
        }
    }

    /// <summary>
    /// The screen transform maps viewport coordinates to where they land on the window.
    /// </summary>
    private Vector2 OnWindow(Vector2 at) =>
        GetViewport().GetScreenTransform() * at;

    /// <summary>
    /// Searches every descendant, owned or not, for the first visible Label whose text matches
    /// exactly.
    /// </summary>
    private static Label? Labelled(Node root, string text) =>
        root.FindChildren("*", "Label", true, false).OfType<Label>()
            .FirstOrDefault(l => l.Text == text && l.IsVisibleInTree());

    private static Control? TipFor(Node root, string text)
    {
        Node? n = Labelled(root, text);
        while (n != null && !n.HasMeta("camp_tip")) n = n.GetParent();
        return n as Control;
    }
}
