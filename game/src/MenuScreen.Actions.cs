/*
 * Runs the menu screen's actions and frame loop. It routes input between the title, an open modal
 * and the tabbed pages, leaves for another screen behind a fade, and swaps the background race
 * when it ends or a course is asked for. It also builds the rail layout and the upright title
 * prompt. Leave sets _leaving, which blocks further input and the home tour, and it runs the next
 * screen's callback only once the fader is opaque. _wantCourse and _changingRace are shared by
 * ShowCourse, _Process and NextRace, so only one race change runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Sim;
using TorsaTec.Career;
using TorsaTec.Online;

namespace TorsaTec.Game;

public partial class MenuScreen : Node
{
    /// <summary>Opens a live race by its code after a short settle, signing in as a guest first
    /// when there's a server (up to three tries).</summary>
    async Task JoinLive(RacePage page, string code)
    {
        // Waits three seconds on a scene timer before any sign-in or opening.
        await ToSignal(GetTree().CreateTimer(3), SceneTreeTimer.SignalName.Timeout);
        var online = OnlineService.Instance;
        if (online != null && online.HasServer)
        {
            // The loop stops once signed in, after three tries, or as soon as the node has left
            // the tree, so no sign-in is retried for a screen that is gone.
            for (int attempt = 1; attempt <= 3 && !online.SignedIn && IsInsideTree(); attempt++)
            {
                var signing = online.PlayAsGuest();
                // Polls each frame instead of awaiting the task, so the wait also ends if sign-in
                // succeeds before the task completes.
                while (!signing.IsCompleted && !online.SignedIn)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (online.SignedIn) break;
                // Reaching here means SignedIn is false, so the wait above ended on IsCompleted
                // and reading Result cannot block.
                GD.PrintErr($"Live test: couldn't sign in as a guest (try {attempt} of 3): {signing.Result}");
                // The two-second pause also follows the third failed try, before the page opens.
                await ToSignal(GetTree().CreateTimer(2), SceneTreeTimer.SignalName.Timeout);
            }
        }
        // The page opens even when sign-in failed; it is skipped only if the node left the tree
        // during the waits.
        if (IsInsideTree()) page.OpenLive(false, false, null, code);
    }

    /// <summary>Asks before quitting, in stronger words while a career is under way. No-op in the
    /// browser build, which has no OS to be asked.</summary>
    public void AskQuit()
    {
        if (GameSettings.InBrowser) return;
        var career = Career;
        // The career wording applies only when a career exists and is not over; a null or finished
        // career gets the plain text.
        var modal = new ConfirmModal(GameText.Get("menu.quit.title"),
            career != null && !career.Over ? GameText.Get("menu.quit.text-career") : GameText.Get("menu.quit.text-plain"),
            GameText.Get("menu.quit.stay"), GameText.Get("menu.quit.name"));
        // Quitting happens only on confirm; dismissing the modal leaves the menu as it was.
        modal.Confirmed += () => GetTree().Quit();
        OpenModal(modal);
    }

    /// <summary>How the next screen replaces this one: each page's last card is remembered for the
    /// return, the fader comes up, and then <paramref name="go"/> runs. Only once.</summary>
    public void Leave(Action go, bool musicCarriesOn = false)
    {
        // _leaving is never cleared here, so a second call, such as a double press, is ignored and
        // go runs at most once.
        if (_leaving) return;
        _leaving = true;
        MusicCarriesOn = musicCarriesOn;
        // Index i must match tab i: BuildRailHome adds the pages in the same order as
        // MenuTabs.All, and each last card is stored under that tab's key.
        for (int i = 0; i < _pages.Count; i++)
            MenuLaunch.LastCards[MenuTabs.All[i].Item1] = _pages[i].LastCard;
        var t = CreateTween();
        // The fader's alpha reaches 1 over 0.22 s, and only then does the callback run, so the
        // switch happens behind an opaque cover.
        t.TweenProperty(_fade, "color:a", 1f, 0.22);
        t.TweenCallback(Callable.From(go));
    }

    /// <summary>Continues the running career, or starts a new one when there is none.</summary>
    public void PlayCareer()
    {
        // A finished career counts as none, so a fresh one starts without asking, since nothing
        // would be lost.
        if (Career == null || Career.Over)
        {
            NewCareer(null);
            return;
        }
        Leave(() => MenuLaunch.ToCareer(this));
    }

    public void NewCareer() => NewCareer(null);

    public void NewCareer(string racer)
    {
        // Music carries on unless the career setup screen opens next.
        Leave(() => MenuLaunch.ToNewCareer(this, racer), !CareerSetupScreen.OpeningNext);
    }

    public void AskNewCareer() => AskNewCareer(null);

    /// <summary>Starts a new career, asking first when one is still under way.</summary>
    public void AskNewCareer(string racer)
    {
        var career = Career;
        // Same rule as PlayCareer: with no running career there is nothing to confirm.
        if (career == null || career.Over)
        {
            NewCareer(racer);
            return;
        }
        // The text names the racer and shows progress, such as turn 4 of 12; "keep" is the cancel
        // label and "start" the confirm label.
        var modal = new ConfirmModal(GameText.Get("menu.career.confirm-title"),
            GameText.Format("menu.career.confirm-text", new KeywordArgs()
                .Set("racer", GameText.Name(career.Racer), Tone.Plain)
                .Set("turn", career.Turn.ToString(), Tone.Plain)
                .Set("turns", career.Turns.ToString(), Tone.Plain)),
            GameText.Get("menu.career.confirm-keep"), GameText.Get("menu.career.confirm-start"));
        // Confirming goes through NewCareer, so Leave's once-only guard still applies.
        modal.Confirmed += () => NewCareer(racer);
        OpenModal(modal);
    }

    public void WatchFreeRace(CourseInfo course)
    {
        // When there is no favourite species, a null species key is passed; a free race has no
        // hall lineup.
        Leave(() => MenuLaunch.ToFreeRace(this, course.Key, NewSeed(), course.Title, FavouriteSpecies()?.Key, null));
    }

    public void RaceHall(CourseInfo course, HallLineup lineup)
    {
        // A hall race uses the lineup racer's species and hands the lineup itself on.
        Leave(() => MenuLaunch.ToFreeRace(this, course.Key, NewSeed(), course.Title, lineup.Racer.Species, lineup));
    }

    /// <summary>Blurs the race behind the pages.</summary>
    public void Backdrop(float blur)
    {
        // The title keeps its race sharp.
        if (!_atTitle) SetBlur(blur, 0.35);
    }

    public void ShowCourse(string key)
    {
        // Ignored when there is no race, or when nothing is pending and the race already runs this
        // course; a pending different course can still be replaced by the current one.
        if (Race == null || (_wantCourse == null && Race.CourseKey == key)) return;
        _wantCourse = key;
        // NextRace consumes _wantCourse mid-dip, and its closing callback runs again if another
        // course was asked for meanwhile.
        if (!_changingRace) NextRace();   // otherwise after the current race finishes
    }

    /// <summary>
    /// Rebuilds the pages in place, keeping the focused card and a typed name.
    /// </summary>
    public void RefreshHome()
    {
        // Clearing the flag first means any queued refresh request is met by this rebuild.
        _refreshWanted = false;
        // Read before Build, because Build replaces the pages and the name field; -1 means the
        // current tab has no page yet.
        var focused = _pages.Count > _tab ? _pages[_tab].FocusedCard() : -1;
        // IsInstanceValid guards against a field that an earlier rebuild has already freed.
        var keepName = _nameField != null && GodotObject.IsInstanceValid(_nameField) ? _nameField.Text : null;
        Build();
        // Carry a typed name across the rebuild, so this is a repair and not a discard.
        if (keepName is { Length: > 0 } && _nameField != null && GodotObject.IsInstanceValid(_nameField))
            _nameField.Text = keepName;
        if (_atTitle) return;   // the prompt page has nothing to lose focus from
        ShowTab(_tab, false);
        // Focus comes back by card index, so it lands on the same position in the rebuilt page.
        if (focused >= 0) _pages[_tab].FocusCard(focused);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Nothing is handled before the menu opens, while leaving or wiping, or while settings or
        // the report own the screen.
        if (!_opened || _leaving || _wipe.Running || _settings != null || _report != null || _reportOpening) return;
        // F8 opens the report from any state that passed the guard, including the title and an
        // open modal.
        if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.F8 })
        {
            GetViewport().SetInputAsHandled();
            OpenReport();
            return;
        }
        // Back is either the ui_cancel action or a raw, non-echo Escape press.
        bool back = e.IsActionPressed("ui_cancel") || e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape };
        // While a modal is up, only back is acted on, and it closes the modal; other input is left
        // alone.
        if (_modal != null)
        {
            if (back)
            {
                GetViewport().SetInputAsHandled();
                MenuSound.Play("back");
                CloseModal();
            }
            return;
        }
        if (_atTitle)
        {
            if (back)
            {
                GetViewport().SetInputAsHandled();
                AskQuit();
                return;
            }
            // When the title has a play button, presses never start directly: a navigation or
            // accept press only focuses the button, and only when nothing holds focus.
            if (_play != null)
            {
                if (GetViewport().GuiGetFocusOwner() == null
                    && (e.IsActionPressed("ui_up") || e.IsActionPressed("ui_down") || e.IsActionPressed("ui_left")
                        || e.IsActionPressed("ui_right") || e.IsActionPressed("ui_accept")))
                {
                    GetViewport().SetInputAsHandled();
                    _play.GrabFocus();
                }
                return;
            }
            // Any press starts, bar the modifiers, the window keys and mute.
            bool start = e switch
            {
                InputEventKey { Pressed: true, Echo: false } key =>
                    key.Keycode is not (Key.Escape or Key.Shift or Key.Ctrl or Key.Meta or Key.Alt or Key.F11 or Key.F12)
                    && !Controls.Pressed(e, "mute"),
                InputEventMouseButton { Pressed: true } => true,
                InputEventJoypadButton { Pressed: true } => true,
                InputEventScreenTouch { Pressed: true } => true,
                _ => false,
            };
            // Echo is excluded so a held key does not start; Escape never reaches here as a start,
            // because back already asked to quit above.
            if (start)
            {
                GetViewport().SetInputAsHandled();
                StartFromTitle();
            }
            return;
        }
        if (back)
        {
            GetViewport().SetInputAsHandled();
            // The page's own Back gets the first chance; true means it consumed the press, so no
            // sound plays and the tab stays.
            if (_pages[_tab].Back()) return;
            MenuSound.Play("back");
            // Back from another tab returns to Home, and back from Home asks to quit.
            if (_tab != 0)
            {
                ShowTab(0, true);
                return;
            }
            AskQuit();
            return;
        }
        if (Controls.Pressed(e, "tab-prev"))
        {
            // The tab, menu and joypad Back branches do not return, so the focus checks below
            // still see the same event.
            GetViewport().SetInputAsHandled();
            StepTab(-1);
        }
        else if (Controls.Pressed(e, "tab-next"))
        {
            GetViewport().SetInputAsHandled();
            StepTab(1);
        }
        else if (Controls.Pressed(e, "menu"))
        {
            GetViewport().SetInputAsHandled();
            OpenSettings(null);
        }
        else if (e is InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.Back })
        {
            GetViewport().SetInputAsHandled();
            OpenTrainer();
        }
        // Up from the page's top reaches the trainer chip.
        if (e.IsActionPressed("ui_up") && GetViewport().GuiGetFocusOwner() is { } focus && _pageHolder.IsAncestorOf(focus))
        {
            // Any unhandled ui_up while focus sits inside the page holder sends focus to the
            // trainer chip.
            GetViewport().SetInputAsHandled();
            _chip.GrabFocus();
            return;
        }
        if (GetViewport().GuiGetFocusOwner() == null
            && (e.IsActionPressed("ui_up") || e.IsActionPressed("ui_down") || e.IsActionPressed("ui_left") || e.IsActionPressed("ui_right")))
        {
            // With nothing focused, the first arrow press gives focus to the page's default card
            // instead of moving.
            GetViewport().SetInputAsHandled();
            _pages[_tab].FocusDefault();
        }
    }

    /// <summary>Chansey's tour of Home, once per visit when the tip is due: the Collection stop
    /// only when the hall has a star to show, then Race, the trainer chip, Home and Start.</summary>
    void GuideHome()
    {
        // Runs only on the Home page with no modal open, and only until _guideHomeTried is set.
        if (_guideHomeTried || _atTitle || _leaving || _modal != null || !IsInsideTree()
            || _pages.Count == 0 || _pages[0] is not HomePage) return;
        var collection = CareerFiles.ReadCollection();
        // _guideHomeTried is set only after the tip is due, so a check that is not due can be made
        // again later.
        if (!CareerGuide.Now.TipDue("home", CareerGuide.Finished(collection))) return;
        _guideHomeTried = true;
        CareerGuide.Say("home");
        // The newest hall entry's species, by its name in the game.
        var entry = collection?.Hall.LastOrDefault();
        string star = null;
        // star stays null when no species in the pack has the entry's key, which also drops the
        // Collection stops.
        if (entry != null && Pack.AllSpecies.FirstOrDefault(s => s.Key == entry.Species) is { } species)
            star = GameText.Name(species);
        var chansey = Pack.AllSpecies.First(s => s.Key == "chansey");
        // Fills the tap hint's {thing} placeholder with the given label.
        string Hint(string thing) => GameText.Get("guide.hint.tap").Replace("{thing}", thing);
        var line = new ChanseyLine { Key = "home", Chansey = chansey };
        int collectionTab = MenuTabs.Index("collection"), raceTab = MenuTabs.Index("race");
        if (star != null) {
            // Anchored pages get a function that gives the tab's centre, instead of a fixed point.
            line.Pages.Add(new ChanseyPage(GameText.Get("guide.home.collection"), "Joyous", FeatureFrame,
                () => Anchor(_tabs.TabCenter(collectionTab)), Hint(TabLabel("collection")), Anchored("collection")));
            line.Pages.Add(new ChanseyPage(GameText.Get("guide.home.collection-in"), "Happy", FeatureFrame));
        }
        line.Pages.Add(new ChanseyPage(GameText.Get("guide.home.race"), "Inspired", FeatureFrame,
            () => Anchor(_tabs.TabCenter(raceTab)), Hint(TabLabel("race")), Anchored("race")));
        line.Pages.Add(new ChanseyPage(GameText.Get("guide.home.race-in"), "Happy", FeatureFrame));
        line.Pages.Add(new ChanseyPage(GameText.Get("guide.home.trainer"), "Normal", FeatureFrame));
        line.Pages.Add(new ChanseyPage(GameText.Get("guide.home.home"), "Normal", FeatureFrame,
            () => Anchor(_tabs.TabCenter(0)), Hint(TabLabel("home")), Anchored("home")));
        string start = GameText.Get("menu.home.new-title").ToUpperInvariant();
        // The final stop's action is PlayCareer, and the "start" key maps to the upper-cased
        // new-career title used in the hint.
        line.Pages.Add(new ChanseyPage(GameText.Get("guide.home.start"), "Joyous", FeatureFrame,
            PlayCareer, Hint(start), new Dictionary<string, string> { ["start"] = start }));
        AddChild(line);
        GD.Print("Guide: Chansey's Home tour after career 1");
    }

    /// <summary>Rail points in pixels, on the pages' own scale.</summary>
    float RailPt(float points) => points * PageScale.Px;

    /// <summary>
    /// Builds the home layout: the tab rail down the left, the trainer and lure chips along the
    /// top, the pages in a holder below them, and the settings gear at the rail's foot.
    /// </summary>
    Control BuildRailHome()
    {
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        var area = PhoneScreen.SafeArea(this);
        var e = RailPt(8f);
        // e adds an 8-point margin inside the safe area; r and b are later used as insets from the
        // right and bottom edges.
        float l = area.Left + e, t = area.Top + e, r = area.Right + e, b = area.Bottom + e;
        // body is where the page column starts: the rail's left edge plus the rail width plus a
        // 10-point gap.
        float g = RailPt(RailWidth), body = l + g + RailPt(10f), chip = PageScale.H(64), bandTop = RailPt(8f);
        var saved = CareerFiles.ReadCollection();
        _chip = TrainerChip(TrainerRank.Standing(Content, saved));
        _chip.Position = new Vector2(body, t);
        root.AddChild(_chip);
        var lureChip = LureChip(saved, false);
        lureChip.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        lureChip.GrowHorizontal = Control.GrowDirection.Begin;
        // Anchored top-right and growing leftward, the lure chip's right edge sits r in from the
        // edge, and it is as tall as the trainer chip.
        lureChip.OffsetRight = -r; lureChip.OffsetTop = t; lureChip.OffsetBottom = t + chip;
        root.AddChild(lureChip);
        _pageHolder = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };   // the page's own buttons take their own
        _pageHolder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The holder starts below the chip row plus bandTop and keeps r and b clear of the right
        // and bottom edges.
        _pageHolder.OffsetLeft = body; _pageHolder.OffsetTop = t + chip + bandTop; _pageHolder.OffsetRight = -r; _pageHolder.OffsetBottom = -b;
        root.AddChild(_pageHolder);
        foreach (MenuPage p in new MenuPage[] { new HomePage(), new RacePage(), new CollectionPage() })
        {
            p.Menu = this; p.SetAnchorsPreset(Control.LayoutPreset.FullRect); p.Visible = false;
            // Every page is built straight away but stays hidden until ShowTab makes one visible.
            _pageHolder.AddChild(p); p.Build(); _pages.Add(p);   // built at once, shown on Start
        }
        _tabs = new MenuTabs { Rail = true, RailTab = RailPt(RailTabHeight), RailGap = RailPt(6f), RailPx = PageScale.Px };
        _tabs.Position = new Vector2(l, t);
        _tabs.Size = new Vector2(g, _tabs.RailHeight);
        // Picking the tab already shown does nothing, not even a sound.
        _tabs.Picked += i => { if (i != _tab) { MenuSound.Play("tab"); ShowTab(i, true); } };
        _tabs.Select(_tab);
        root.AddChild(_tabs);
        var gear = new MenuIconButton { IconName = "gear", TooltipText = GameText.Get("menu.top.settings"), IconSize = RailPt(24f) };
        gear.CustomMinimumSize = new Vector2(RailPt(RailGear), RailPt(RailGear));
        gear.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        // The gear is centred in the rail's width and sits b above the bottom edge.
        gear.OffsetLeft = l + (g - RailPt(RailGear)) / 2; gear.OffsetRight = gear.OffsetLeft + RailPt(RailGear);
        gear.OffsetTop = -b - RailPt(RailGear); gear.OffsetBottom = -b;
        gear.Pressed += () => OpenSettings(null);
        root.AddChild(gear);
        return root;
    }

    /// <summary>
    /// True only when neither the profile config nor the collection file exists.
    /// </summary>
    internal static bool FirstLaunch =>
        !FileAccess.FileExists("user://profile.cfg") && !FileAccess.FileExists(CareerFiles.CollectionPath);

    public override void _Process(double delta)
    {
        if (!_opened) return;
        _clock += delta;
        // The next race begins 0.05 s before this one ends; _changingRace stops it from firing
        // again each frame during the dip.
        if (Race != null && !_changingRace && Race.Time >= Race.Duration - 0.05) NextRace();
        // The screenshot is taken once, after _clock passes _shotAt, and only when a directory is
        // set.
        if (_shotDir != null && !_shotTaken && _clock >= _shotAt) Shot();
        // A positive _quitAt schedules a quit; zero or less disables it.
        if (_quitAt > 0 && _clock >= _quitAt) GetTree().Quit();
    }

    void NextRace()
    {
        // The flag is set before the tween, so _Process and ShowCourse cannot start a second
        // change during it.
        _changingRace = true;
        var t = CreateTween();
        t.TweenProperty(_dip, "color:a", 1f, _wantCourse != null ? 0.2 : 0.5);   // a fast handoff to card: the dip hides it anyway
        t.TweenCallback(Callable.From(() =>
        {
            // A pending course wins; otherwise a random course in the title region is picked,
            // other than the one just run.
            string course = _wantCourse ?? this.Pick(CourseInfo.All.Where(
                c => c.Region == TitleRegion && c.Key != Race.CourseKey).ToList()).Key;
            _wantCourse = null;
            Race.StartRace(course, NewSeed());
            UpdateBug();
        }));
        // The dip fades back out over 0.5 s after the new race has started underneath it.
        t.TweenProperty(_dip, "color:a", 0f, 0.5);
        t.TweenCallback(Callable.From(() =>
        {
            _changingRace = false;
            // A course asked for while the dip faded out starts another change at once.
            if (_wantCourse != null) NextRace();
        }));
    }

    void Shot()
    {
        _shotTaken = true;
        // For example, the race tab with a modal open gives "race-modal"; settings take priority
        // over a modal in the name.
        string page = _atTitle ? "title" : MenuTabs.All[_tab].Item1 + (_settings != null ? "-settings" : _modal != null ? "-modal" : "");
        string path = $"{_shotDir}/menu-{UiTheme.Skin.Key}-{page}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"Saved {path}");
        // A negative _quitAt quits right after saving; a positive one leaves quitting to _Process.
        if (_quitAt < 0) GetTree().Quit();
    }

    /// <summary>A layer for points that glide across: full-rect when wide, otherwise the sheet's
    /// canvas scaled to its pixels.</summary>
    static Control PointsLayer(SheetScale s)
    {
        var layer = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        if (s.Wide)
        {
            layer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            return layer;
        }
        // When not wide, the layer is sized to the sheet's canvas and scaled by Px, so canvas
        // units map to screen pixels, with scaled oversampling on.
        layer.Size = s.Canvas;
        layer.Scale = new Vector2(s.Px, s.Px);
        layer.OversamplingWithScale = CanvasItem.OversamplingWithScaleEnum.Enabled;
        return layer;
    }

    /// <summary>Fits the title logo between the top band and <paramref name="below"/>, centred in
    /// the room left.</summary>
    static void PlaceLogo(TitleLogo logo, float side, float below)
    {
        float top = 72f;
        float room = below - top - 12f;
        // The logo is treated as 288 units tall. For example, below 500 gives room 416 and 416/288
        // ≈ 1.44, which clamps to 0.56, so the logo is about 161 tall.
        float scale = Math.Clamp(room / 288f, 0.3f, 0.56f);
        logo.Scale = new Vector2(scale, scale);
        // Centred in the leftover room: (416 − 161.28) / 2 ≈ 127.4, so y ≈ 199.4. Max keeps a logo
        // at minimum scale that is taller than the room pinned at the top.
        logo.Position = new Vector2(side + 4f, top + Math.Max(0f, (room - 288f * scale) / 2f));
    }

    /// <summary>The title on an upright screen: the logo up top, the press prompt and its hint
    /// below.</summary>
    static void BuildUprightPrompt(Control frame, SheetScale s, float side)
    {
        var logo = new TitleLogo { Anchored = false };
        frame.AddChild(logo);
        // The logo takes the space down to 37.6% of the canvas height; the prompt column starts
        // lower, at 65.5%.
        PlaceLogo(logo, side, s.Canvas.Y * 0.376f);
        float width = s.Canvas.X - 2f * side;
        var column = MenuStyle.VBox(8);
        column.CustomMinimumSize = new Vector2(width, 0f);
        column.Position = new Vector2(side, s.Canvas.Y * 0.655f);
        // The prompt's MaxWidth equals the column width, which keeps it inside the side margins;
        // ShrinkCenter centres it in the column.
        var prompt = new PressPrompt { FontSize = s.T(30), PadX = 28, PadY = 8, MaxWidth = width };
        prompt.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        column.AddChild(prompt);
        var hint = MenuStyle.Text(GameText.Get("menu.title.click"), MenuStyle.Tracked(MenuStyle.Semi, 2), s.T(14), Colors.White);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hint.AddThemeColorOverride("font_shadow_color", new Color(0.12f, 0.16f, 0.27f, 0.7f));
        hint.AddThemeConstantOverride("shadow_offset_y", 2);
        column.AddChild(hint);
        frame.AddChild(column);
    }
}
