/*
 * Builds the menu's title screen and its home in code. The title stacks a vignette wash, the logo,
 * the front layer and, on wide screens only, an identity card and a bottom-right start prompt. The
 * home lays three pages into an inset holder, with a top rail (trainer chip, lure count, buttons)
 * and tabs along the bottom, and ShowTab keeps exactly one page visible. Leaving the title runs a
 * wipe, ducks the audio buses, fades in a two-pass blur and shows the first tab. Modals share a
 * single `_modal` slot, and refresh requests are merged into one deferred RefreshHome that waits
 * until no modal is open.
 */
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Design.Skins;
using TorsaTec.Online;
using TorsaTec.Sim;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorsaTec.Game;

/// <summary>
/// The front door: a full-screen title with the logo, a vignette and "Click to Start",
/// then the home with its game tabs and soft-grey cards. Every sheet builds itself here in code.
/// </summary>
public partial class MenuScreen : Node
{
    // -- Title ---------------------------------------------------------------

    private Control BuildTitle()
    {
        // Ignoring the mouse lets clicks pass through this full-screen holder to whatever handles
        // the start press.
        Control root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        ColorRect wash = new ColorRect
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Material = new ShaderMaterial { Shader = new Shader { Code = VignetteShader } },
        };
        wash.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(wash);

        // Only the wide layout gets the identity card and the start prompt; otherwise the title is
        // just the wash and the front layer.
        SheetScale scale = SheetScale.For(this).InPoints();
        if (scale.Wide)
        {
            PanelContainer card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Position = new Vector2(28, 20) };
            StyleBoxFlat box = MenuStyle.Card(0.94f, 10, 6);
            box.SetContentMargin(Side.Right, 18);
            card.AddThemeStyleboxOverride("panel", box);
            HBoxContainer row = MenuStyle.HBox(12);
            card.AddChild(row);
            // The portrait comes from FavouriteSpecies, so it follows the same fallback chain as
            // the home's trainer chip.
            row.AddChild(MenuStyle.Portrait(FavouriteSpecies(), 40));
            VBoxContainer text = MenuStyle.VBox(0);
            text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            text.AddChild(MenuStyle.Title(Profile.Shown, 20));
            text.AddChild(MenuStyle.Caps(OnlineService.AccountLine, 11));
            row.AddChild(text);
            // The card is built either way, but it joins the title only when `_welcome` is false.
            if (!_welcome)
            {
                root.AddChild(card);
            }
            root.AddChild(new TitleLogo());
            VBoxContainer back = MenuStyle.VBox(10);
            // Anchored bottom-right and growing toward Begin, the box extends up and to the left
            // from 64 points in and 100 up from the corner.
            back.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
            back.GrowHorizontal = Control.GrowDirection.Begin;
            back.GrowVertical = Control.GrowDirection.Begin;
            back.OffsetRight = -64;
            back.OffsetBottom = -100;
            PressPrompt ready = new PressPrompt();
            back.AddChild(ready);
            Label label = MenuStyle.Text(
                GameText.Get("menu.title.click"),
                MenuStyle.Tracked(MenuStyle.Semi, 2), 14, Colors.White);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.AddThemeColorOverride("font_shadow_color", new Color(0.12f, 0.16f, 0.27f, 0.7f));
            label.AddThemeConstantOverride("shadow_offset_y", 2);
            back.AddChild(label);
            if (!_welcome)
            {
                root.AddChild(back);
            }
        }
        // Added last, so the front layer draws above the wash, card, logo and prompt.
        root.AddChild(BuildTitleFront());
        return root;
    }

    // -- Home ----------------------------------------------------------------

    private Control BuildHome()
    {
        // LureChip and TrainerChip read PageScale below, so it must be set before they run.
        PageScale = SheetScale.For(this).InPoints();
        if (Rail)
        {
            return BuildRailHome();
        }
        bool upright = Upright;
        Control root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        // The upright sheet is laid out on a fixed canvas in points and scaled up by Px as a
        // whole, with oversampling so scaled text stays sharp; the other layouts simply fill the
        // screen.
        if (upright)
        {
            root.Size = PageScale.Canvas;
            root.Scale = new Vector2(PageScale.Px, PageScale.Px);
            root.OversamplingWithScale = CanvasItem.OversamplingWithScaleEnum.EnabledIn2D;
        }
        else
        {
            root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        }
        // The margins are 12/12/86 points on the upright sheet and 24/16/100 otherwise.
        float side = upright ? 12 : 24;
        float top = upright ? 12 : 16;
        float bottomBar = upright ? 86 : 100;

        // A bare region for the pages, inset from the top rail and the tab bar.
        _pageHolder = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _pageHolder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _pageHolder.OffsetLeft = side;
        // Upright pages start below the chip row (top + RailTabHeight + 12); otherwise they start
        // at a fixed 96.
        _pageHolder.OffsetTop = upright ? top + RailTabHeight + 12 : 96;
        _pageHolder.OffsetRight = -side;
        _pageHolder.OffsetBottom = -bottomBar;
        root.AddChild(_pageHolder);
        // Page order is tab order: 0 is home, 1 race, 2 collection. ShowTab(0) and OpenModal's
        // check for `_pages[0] is HomePage` rely on this.
        IEnumerable<MenuPage> pages = new MenuPage[]
        {
            new HomePage { Menu = this },
            new RacePage { Menu = this },
            new CollectionPage { Menu = this },
        };
        foreach (MenuPage page in pages)
        {
            page.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            // Every page starts hidden; ShowTab is what makes one visible.
            page.Visible = false;
            _pageHolder.AddChild(page);
            page.Build();
            _pages.Add(page);
        }

        // One read of the collection feeds both the rank on the chip and the lure count.
        CareerCollection collection = CareerFiles.ReadCollection();

        // Top rail: identity and balances at once.
        _chip = TrainerChip(TrainerRank.Standing(Content, collection));
        _chip.Position = new Vector2(side, top);
        root.AddChild(_chip);
        // Right-anchored and growing leftward, this row fills a 48-point band starting 8 below the
        // top margin.
        HBoxContainer top2 = MenuStyle.HBox(upright ? 8 : 16);
        top2.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        top2.GrowHorizontal = Control.GrowDirection.Begin;
        top2.OffsetRight = -side;
        top2.OffsetTop = top + 8;
        top2.OffsetBottom = top + 8 + 48;
        root.AddChild(top2);
        // On the sheet the card SHRINKS to what the rail leaves of the same row;
        // off the sheet this is a no-op and the card keeps its floor.
        if (upright)
        {
            // For example, with a canvas 400 wide, a side of 12 and a rail 150 wide, the chip gets
            // 400 - 24 - 8 - 150 = 218. Max keeps it from going negative. The lambda reads `_chip`
            // each time it fires, so it also sizes a chip swapped in by RefreshChip.
            top2.Resized += () => _chip.CustomMinimumSize = new Vector2(
                Mathf.Max(0, PageScale.Canvas.X - 2 * side - 8 - top2.Size.X), RailTabHeight);
        }

        // Folded away where nothing presses the keys.
        if (!PageScale.Phone && !upright && !Godot.DisplayServer.IsTouchscreenAvailable())
        {
            PanelContainer hints = new PanelContainer
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            StyleBoxFlat box = MenuStyle.ChipBox(new Color(MenuStyle.Fill, 0.9f), 14, 6, 10);
            // Skew is reset so the hint box sits square whatever ChipBox set.
            box.Skew = Vector2.Zero;
            hints.AddThemeStyleboxOverride("panel", box);
            hints.AddChild(MenuStyle.Hints(("↵", GameText.Get("menu.top.hint-select")), ("Esc", GameText.Get("menu.hint.back"))));
            top2.AddChild(hints);
        }

        top2.AddChild(LureChip(collection, upright));
        // The report button exists only off the upright sheet; the gear is always added.
        if (!upright)
        {
            MenuIconButton report = new MenuIconButton { IconName = "report", TooltipText = GameText.Get("menu.top.report") };
            report.Pressed += () => OpenReport();
            top2.AddChild(report);
        }
        MenuIconButton gear = new MenuIconButton { IconName = "gear", TooltipText = GameText.Get("menu.top.settings") };
        gear.Pressed += () => OpenSettings();
        top2.AddChild(gear);

        // The game's tabs, pinned along the bottom.
        _tabs = new MenuTabs { Upright = upright };
        _tabs.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
        _tabs.OffsetLeft = side;
        _tabs.OffsetRight = -side;
        _tabs.OffsetTop = upright ? -74 : -84;
        _tabs.OffsetBottom = upright ? -12 : -14;
        // Picking the tab that is already open does nothing, so there is no sound and no slide.
        _tabs.Picked += i => { if (i != _tab) { MenuSound.Play("tab"); ShowTab(i); } };
        // Marks the current `_tab` without animation, so a rebuild keeps the tab that was
        // selected.
        _tabs.Select(_tab, false);
        root.AddChild(_tabs);
        return root;
    }

    private PanelContainer LureChip(CareerCollection collection, bool stacked)
    {
        // Shown when there is at least one lure or at least one finished guide step. A null
        // collection counts as zero lures.
        PanelContainer card = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = (collection?.Lures ?? 0) > 0 || CareerGuide.Finished(collection) > 0,
        };
        card.AddThemeStyleboxOverride("panel", MenuStyle.Card(0.94f, stacked ? 10 : 16, 0));
        // Stacked puts the caption above the number; otherwise they sit side by side.
        BoxContainer row = stacked ? MenuStyle.VBox(0) : MenuStyle.HBox(8);
        row.Alignment = BoxContainer.AlignmentMode.Center;
        card.AddChild(row);
        Label caption = MenuStyle.Caps(GameText.Get("menu.top.lures"), PageScale.T(11));
        // "N0" with the invariant culture groups thousands with commas and drops decimals, so
        // 12345 reads "12,345".
        Label number = MenuStyle.Number((collection?.Lures ?? 0).ToString("N0", CultureInfo.InvariantCulture), stacked ? 18 : PageScale.T(22), MenuStyle.Ink);
        foreach (Label l in new[] { caption, number })
        {
            l.VerticalAlignment = VerticalAlignment.Center;
            l.HorizontalAlignment = HorizontalAlignment.Center;
            row.AddChild(l);
        }
        return card;
    }

    private void RefreshChip()
    {
        // Quietly does nothing if the chip was freed or never placed.
        if (_chip == null || !GodotObject.IsInstanceValid(_chip))
        {
            return;
        }
        Node parent = _chip.GetParent();
        if (parent == null)
        {
            return;
        }
        // Re-reads the collection from disk, then swaps in a new chip with the same position,
        // minimum width and sibling index, so layout and draw order are kept.
        MenuCard fresh = TrainerChip(TrainerRank.Standing(Content, CareerFiles.ReadCollection()));
        fresh.Position = _chip.Position;
        fresh.CustomMinimumSize = _chip.CustomMinimumSize;
        parent.AddChild(fresh);
        parent.MoveChild(fresh, _chip.GetIndex());
        _chip.QueueFree();
        _chip = fresh;
    }

    private MenuCard TrainerChip(TrainerStanding rank)
    {
        MenuCard card = new MenuCard { Alpha = 0.94f, PadX = 14, PadY = 7, Cursor = false };
        // Fixed width (RailPt(300) on the rail, 330 otherwise) and a height scaled from 64 points.
        // On the sheet, the Resized handler later replaces this width.
        card.CustomMinimumSize = new Vector2(Rail ? RailPt(300) : 330, PageScale.H(64));
        HBoxContainer row = MenuStyle.HBox(12);
        card.AddChild(row);
        row.AddChild(MenuStyle.Portrait(FavouriteSpecies(), Rail ? (int)RailPt(32) : 48));
        VBoxContainer text = MenuStyle.VBox(1);
        text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // A long name yields rather than pushing the balances off the row.
        Label name = MenuStyle.FitWidth(MenuStyle.Title(Profile.Shown, Upright ? 20 : 24), 14);
        text.AddChild(name);
        OnlineService online = OnlineService.Instance;
        // Counts as signed in only when a service exists, it has a server and the player is signed
        // in.
        bool held = online != null && online.HasServer && online.SignedIn;
        // No rank shows the account line. Signed in, or on the upright sheet, shows the bare rank
        // name. Otherwise the rank is wrapped in the guest wording.
        string rankLine = rank == null
            ? OnlineService.AccountLine
            : held || Upright
                ? CareerShown.Shown(rank.Rank)
                : GameText.Format("menu.top.rank-guest", new KeywordArgs().Set("title", CareerShown.Shown(rank.Rank), Tone.Plain));
        Label rankLabel = MenuStyle.Caps(rankLine, PageScale.T(11));
        // Clipping with an ellipsis keeps a long rank line inside the text column.
        rankLabel.ClipText = true;
        rankLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(rankLabel);
        row.AddChild(text);
        // The badge appears only when a rank was found.
        if (rank != null)
        {
            row.AddChild(new CareerRankBadge { Rank = rank.Rank.Rank, CustomMinimumSize = new Vector2(34, 40), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        }
        card.Chosen += OpenTrainer;
        return card;
    }

    /// <summary>
    /// Resolution order: the profile's favourite if the pack has it, then the career racer if its
    /// key is in the pack, then the "pikachu" entry, then the pack's first species. Returns null
    /// only if the pack has no species.
    /// </summary>
    public Species FavouriteSpecies()
    {
        string key = Profile.Favourite;
        Species chosen = key == null ? null : Pack.Species.FirstOrDefault(s => s.Key == key);
        if (chosen is not null)
        {
            return chosen;
        }
        Species racer = Career?.Racer;
        return racer is not null && Pack.Species.Any(s => s.Key == racer.Key)
            ? racer
            : Pack.Species.FirstOrDefault(s => s.Key == "pikachu") ?? Pack.Species.FirstOrDefault();
    }

    private void UpdateBug()
    {
        if (_bug == null)
        {
            return;
        }
        // During a race the course comes from its result; otherwise it is looked up from the
        // still's course key. A race with no result yet yields no course, so the method returns
        // before Result.Racers is touched.
        Course course = Race != null
            ? Race.Result?.Course
            : Pack.Courses.FirstOrDefault(k => k.Key == _still?.CourseKey);
        if (course == null)
        {
            return;
        }
        // With no race the racer count defaults to 12. The finished line is upper-cased with
        // invariant rules.
        _bug.Text = GameText.Format("menu.title.bug", Race?.Result.Racers.Count() ?? 12,
            new KeywordArgs()
                .Set("course", GameText.Name(course), Tone.Plain)
                .Set("distance", MenuWords.DistanceName(course.DistanceClass), Tone.Plain))
            .ToUpperInvariant();
        // Once laid into the key: first text size is not settled in the same pass.
        Callable.From(FitBug).CallDeferred();
    }


    // -- Blur and modals -----------------------------------------------------

    private void BuildBlur()
    {
        // Layer 20 puts the blur over the menu's default layer. It starts hidden until ApplyBlur
        // gives it a non-zero amount.
        _blurLayer = new CanvasLayer { Layer = 20, Visible = false };
        AddChild(_blurLayer);
        Shader shader = new Shader { Code = BlurShader };
        // Each pass gets its own material on the shared shader, so "dir", "wash" and "amount" are
        // set per pass. The rects are added in call order, which sets the draw order.
        ShaderMaterial Pass(Vector2 dir, bool wash)
        {
            ShaderMaterial material = new ShaderMaterial { Shader = shader };
            material.SetShaderParameter("dir", dir);
            material.SetShaderParameter("wash", wash);
            ColorRect rect = new ColorRect { Material = material, MouseFilter = Control.MouseFilterEnum.Ignore };
            rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _blurLayer.AddChild(rect);
            return material;
        }
        // Horizontal into the screen texture, then a backbuffer copy captures the
        // softened frame and the vertical pass (with the wash) reads it back.
        _blurH = Pass(new Vector2(1, 0), false);
        _blurLayer.AddChild(new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport });
        _blurV = Pass(new Vector2(0, 1), true);
    }

    private void SetBlur(float to, double seconds)
    {
        // Any running blur tween is stopped first so two tweens never write the amount at once.
        _blurTween?.Kill();
        // Zero or negative durations apply at once; otherwise the amount eases from its current
        // value with a cubic ease-out.
        if (seconds <= 0)
        {
            ApplyBlur(to);
            return;
        }
        _blurTween = CreateTween();
        _blurTween.TweenMethod(Callable.From<float>(ApplyBlur), (float)_blur, to, seconds)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    private void ApplyBlur(float v)
    {
        _blur = v;
        // Below 0.001 the layer is hidden, so neither shader pass is drawn when there is nothing
        // to blur.
        _blurLayer.Visible = v > 0.001f;
        _blurH.SetShaderParameter("amount", v);
        _blurV.SetShaderParameter("amount", v);
    }

    /// <summary>
    /// Levels are set relative to the saved `_bank` levels for music, sfx and cries. Ducking lowers
    /// music by 3 dB and the other two by 12 dB, so a music level of -6 becomes -9; turning it off
    /// restores the saved levels. A bus that does not exist (index -1) is skipped.
    /// </summary>
    private void Duck(bool on)
    {
        void Bus(string name, float db)
        {
            int i = AudioServer.GetBusIndex(name);
            if (i >= 0)
            {
                AudioServer.SetBusVolumeDb(i, db);
            }
        }
        Bus("Music", _bank.Item1 - (on ? 3 : 0));
        Bus("Sfx", _bank.Item2 - (on ? 12 : 0));
        Bus("Cries", _bank.Item3 - (on ? 12 : 0));
    }

    public override void _ExitTree()
    {
        // Bus levels are restored only if this menu ducked them.
        if (_opened)
        {
            Duck(false);
        }
        // Detaches from the online service's events so it no longer calls back into a menu that
        // has left the tree.
        OnlineService online = OnlineService.Instance;
        if (online != null)
        {
            online.Pulled -= OnPulled;
            online.Changed -= OnOnlineChanged;
        }
    }

    public bool IsLeaving => _leaving;

    public bool MusicCarriesOn { get; private set; }

    private void OnPulled(CloudFile file)
    {
        // Only a pulled career file reloads the current career summary; every pull schedules a
        // refresh.
        if (file.Kind == "career")
        {
            Career = CareerSummary.Read(Pack, Content, "current");
        }
        RefreshSoon();
    }

    private void OnOnlineChanged()
    {
        bool signedIn = OnlineService.Instance?.SignedIn ?? false;
        bool newVersion = OnlineService.Instance?.NewVersion ?? false;
        // Refreshes only when sign-in or the new-version flag differs from the values stored in
        // `_signedIn` and `_newVersion`.
        if (signedIn != _signedIn || newVersion != _newVersion)
        {
            RefreshSoon();
        }
        // The signed-in welcome is tried only when no modal is open.
        if (_modal == null)
        {
            WelcomeSignedIn();
        }
    }

    /// <summary>
    /// Merges refresh requests: while one is pending, later calls return at once. If the deferred
    /// run finds a modal open, `_refreshWanted` stays true and OpenModal's exit handler performs
    /// the refresh when the modal closes.
    /// </summary>
    public void RefreshSoon()
    {
        if (_refreshWanted)
        {
            return;
        }
        _refreshWanted = true;
        Callable.From(() =>
        {
            if (_modal != null || _leaving || !IsInsideTree() || !_refreshWanted)
            {
                return;
            }
            _refreshWanted = false;
            RefreshHome();
        }).CallDeferred();
    }

    private void AnnounceTitle()
    {
        // The menu may be freed or leaving by the time the timer fires, hence the checks before
        // announcing.
        GetTree().CreateTimer(CalloutDelay).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(this) && IsInsideTree() && !_leaving)
            {
                MenuSound.Announce();
            }
        };
    }

    private void StartFromTitle()
    {
        // Ignores a start while already off the title or while the wipe is still running, so a
        // double click starts only once.
        if (!_atTitle || _wipe.Running)
        {
            return;
        }
        MenuSound.Play("start");
        // Under the wipe, the title is swapped for the home, audio is ducked, the blur eases in
        // over 0.5 s and the first tab appears without a slide. The guide and reveals are deferred
        // to the next idle step; Reveal itself returns if a modal is open by then.
        _wipe.Play(() =>
        {
            _atTitle = false;
            _title.Visible = false;
            _home.Visible = true;
            Duck(true);
            SetBlur(1, 0.5);
            ShowTab(0, false);
            Callable.From(() =>
            {
                if (!_leaving && IsInsideTree())
                {
                    GuideStart.Ask(this, false);
                }
                Reveal(false);
            }).CallDeferred();
        }, null);
    }

    public void ShowTab(int i, bool animate = true)
    {
        int previous = _tab;
        // The index is clamped, so with three pages 5 becomes 2 and -1 becomes 0.
        _tab = Math.Clamp(i, 0, _pages.Count - 1);
        _tabs.Select(_tab, animate);
        for (int p = 0; p < _pages.Count; p++)
        {
            // Only pages that are visible get OnHide. The chosen page gets OnShow even if it was
            // already showing.
            if (p != _tab && _pages[p].Visible)
            {
                _pages[p].Visible = false;
                _pages[p].OnHide();
            }
        }
        MenuPage page = _pages[_tab];
        page.Visible = true;
        page.OnShow();
        if (animate)
        {
            // Slide in from the side the tab lies on.
            float from = _tab >= previous ? 40 : -40;
            page.Position = new Vector2(from, 0);
            page.Modulate = new Color(1, 1, 1, 0);
            Tween tween = page.CreateTween().SetParallel(true);
            tween.TweenProperty(page, "position", Vector2.Zero, 0.2)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            tween.TweenProperty(page, "modulate:a", 1f, 0.16);
        }
        page.FocusDefault();
    }

    public void ShowTab(string key, bool animate = true)
    {
        ShowTab(MenuTabs.Index(key), animate);
    }

    private void StepTab(int d)
    {
        // Stepping stops at the first and last tab instead of wrapping; at an edge there is no
        // sound.
        int next = Math.Clamp(_tab + d, 0, _pages.Count - 1);
        if (next == _tab)
        {
            return;
        }
        MenuSound.Play("tab");
        ShowTab(next);
    }

    public void OpenSettings(string row = null)
    {
        // Only one settings sheet at a time; the Closed handler clears the slot.
        if (_settings != null)
        {
            return;
        }
        _settings = new SettingsSheet { FocusRow = row };
        _settings.Closed += () => _settings = null;
        // Relook is deferred so the rebuild happens after the sheet's signal has returned, not
        // while it is still being handled.
        _settings.LookChanged += _ => CallDeferred(MethodName.Relook);
        _root.GetParent().AddChild(_settings);
    }

    public void OpenReport()
    {
        OpenReport(false);
    }

    public async void OpenReport(bool crash)
    {
        // `_reportOpening` blocks a second open while the sheet is still being made across the
        // await.
        if (_report != null || _reportOpening || _settings != null || _leaving)
        {
            return;
        }
        _reportOpening = true;
        // The location label names the title or the current tab's display name.
        string where = _atTitle ? "Title screen" : "Menu · " + MenuTabs.All[_tab].Item2;
        ReportSheet sheet = await ReportSheet.Make(this, where, crash);
        _reportOpening = false;
        // The menu may have left or started leaving during the await; the finished sheet is then
        // freed instead of shown.
        if (!IsInsideTree() || _leaving)
        {
            sheet.Free();
            return;
        }
        _report = sheet;
        sheet.Closed += () => _report = null;
        _uiLayer.AddChild(sheet);
    }

    // A new look rebuilds the whole menu, then puts back what was open.
    private void Relook()
    {
        // Before the rebuild, the focused settings row, whether the trainer sheet was open and the
        // typed name are captured, and the open sheets are freed; each is put back afterwards.
        string row = _settings?.FocusedRowName();
        _settings?.QueueFree();
        _settings = null;
        // The slot is cleared before Build, so the old modal's exit handler no longer owns the
        // slot once a new modal takes it.
        bool trainerOpen = _modal is TrainerSheet;
        _modal?.QueueFree();
        _modal = null;
        string typed = _nameField != null && GodotObject.IsInstanceValid(_nameField) ? _nameField.Text : null;
        Build();
        if (typed != null && _nameField != null && GodotObject.IsInstanceValid(_nameField))
        {
            _nameField.Text = typed;
        }
        if (!_atTitle)
        {
            ShowTab(_tab, false);
        }
        if (trainerOpen)
        {
            OpenTrainer();
        }
        // Settings is always reopened, since only a settings change triggers a relook, and it
        // focuses the row that had focus before.
        _settings = new SettingsSheet { FocusRow = row };
        _settings.Closed += () => _settings = null;
        _settings.LookChanged += _ => CallDeferred(MethodName.Relook);
        _uiLayer.AddChild(_settings);
    }

    public void OpenAccount()
    {
        OpenModal(new AccountModal(this, null));
    }

    public void OpenTrainer()
    {
        OpenTrainer(false);
    }

    public void OpenTrainer(bool signIn)
    {
        // A trainer sheet already open, or a menu that is leaving, is left alone.
        if (_modal is TrainerSheet || _leaving)
        {
            return;
        }
        OpenModal(new TrainerSheet(this) { SignIn = signIn });
    }

    public void OpenHomePick()
    {
        if (_modal is HomePickSheet || _leaving)
        {
            return;
        }
        OpenModal(new HomePickSheet(this));
    }

    public void OpenSkins(string pick = null, string tab = null)
    {
        SkinWardrobeSheet sheet = new SkinWardrobeSheet(this) { OpenSkin = pick, OpenTab = tab };
        // Changes ask for a refresh, which RefreshSoon holds back until this sheet closes.
        sheet.Changed += RefreshSoon;
        OpenModal(sheet);
    }

    public void OpenRacer(string species, string look = null)
    {
        // An unknown species key opens nothing.
        Species racer = Pack.FindSpecies(species);
        if (racer is null)
        {
            return;
        }
        RacerLooksSheet sheet = new RacerLooksSheet(this, racer) { OpenLook = look };
        sheet.Changed += RefreshSoon;
        OpenModal(sheet);
    }

    public void Reveal(bool always = false)
    {
        if (_modal != null || _leaving || !IsInsideTree())
        {
            return;
        }
        // When forced, every earned skin is revealed if there are any. Otherwise reveals are
        // skipped whenever user command-line arguments were passed.
        if (always)
        {
            SkinProgress[] earned = SkinWardrobe.Earned(Pack).ToArray();
            if (earned.Length != 0)
            {
                OpenModal(new SkinReveal(this, earned));
            }
            return;
        }
        if (OS.GetCmdlineUserArgs().Length != 0)
        {
            return;
        }
        SkinReveal.OpenIfAny(this);
    }

    public void OpenDex(string pick = null, string filter = null)
    {
        // The dex is read fresh from disk each time it opens.
        OpenModal(new CareerDexScreen
        {
            Pack = Pack,
            Content = Content,
            Dex = CareerFiles.ReadDex(Pack, Content, CareerFiles.ReadCollection()),
            Pick = pick,
            Filter = filter,
        });
    }

    public bool OnMenu(Control c)
    {
        // False once the root has been freed, as well as for controls outside it.
        return GodotObject.IsInstanceValid(_root) && _root.IsAncestorOf(c);
    }

    public void OpenModal(Control modal)
    {
        // One modal slot: a new modal queues the old one for freeing. The old one's exit handler
        // then sees a different modal in the slot and returns early.
        _modal?.QueueFree();
        _modal = modal;
        modal.TreeExited += () =>
        {
            if (_modal != null && _modal != modal)
            {
                return;
            }
            _modal = null;
            // After a modal closes, in order: the signed-in welcome may take over; otherwise a
            // held-back refresh runs; otherwise the home tray is refreshed and the guide is
            // deferred. Focus is restored only if nothing else has it.
            if (WelcomeSignedIn())
            {
                return;
            }
            if (_refreshWanted && !_leaving && IsInsideTree())
            {
                _refreshWanted = false;
                Callable.From(RefreshHome).CallDeferred();
                return;
            }
            if (!_atTitle && !_leaving && _pages.Count > 0 && _pages[0] is HomePage home)
            {
                home.RefreshTray();
            }
            Callable.From(GuideHome).CallDeferred();
            if (!_leaving && IsInsideTree() && GetViewport().GuiGetFocusOwner() == null)
            {
                if (!_atTitle)
                {
                    _pages[_tab].FocusDefault();
                    return;
                }
                _play?.GrabFocus();
            }
        };
        _uiLayer.AddChild(modal);
    }

    public void CloseModal()
    {
        if (_modal == null)
        {
            return;
        }
        // The slot is cleared right away, so when the dismissed modal exits the tree its handler
        // still runs its full close path.
        MenuSheet.Dismiss(_modal);
        _modal = null;
        // Focus returns to the current page's default, or to the play button on the title.
        if (!_atTitle)
        {
            _pages[_tab].FocusDefault();
            return;
        }
        _play?.GrabFocus();
    }
}
