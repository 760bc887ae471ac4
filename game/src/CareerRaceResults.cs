using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>"How did it go?": packs the verdict, the finishing order, the prize and what was learned into one view. Built for a fresh race; the Moves handoff can reopen a saved race with the detailed record stripped, which only ever shows the result side.</summary>
public partial class CareerRaceResults : ColorRect
{
    /// <summary>What the tabs hold.</summary>
    public enum Page { Result, Moments, Stats, Field }

    public RaceDay Day;
    public CareerRun Run;

    /// <summary>The recorded race: its moments, its panel shots, and the resolved race the chase board is built from.
    /// Null when it has been stripped - then only the result side is shown.</summary>
    public RaceView View;

    /// <summary>Names the field's standing changes from the table they were recorded against.</summary>
    public Func<string, bool> Changes;

    /// <summary>Reads a runner's time in each stat for the Stats tab.</summary>
    public Func<int, string> TrainAt;

    private Control _window;

    private readonly Dictionary<Page, Button> _tabs = new();
    private readonly Dictionary<Page, Control> _pages = new();
    private bool _closing;
    private BoxContainer _foot;
    private BoxContainer _ask;
    private Button _again;
    private ScrollContainer _scroll;
    private RecapView _recap;
    private Page _shown;
    private PageStack _stack;
    private Button _watch;
    private Button _continue;
    private Tween _reveal;
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Closed, not replayed from the first turn.</summary>
    public event Action Closed;
    /// <summary>A missed Save and Run target replays the day.</summary>
    public event Action Retried;
    /// <summary>Watch the race again.</summary>
    public event Action WatchAgain;
    /// <summary>A moment picked on the Moments tab.</summary>
    public event Action<RecapMoment> WatchMoment;

    /// <summary>True when a retry is on offer and someone listens for it.</summary>
    public bool CanRetry => Run.RetryOffer != null && Retried != null;

    /// <summary>True after a miss offered a retry: Enter or Space picks it, anything else is the
    /// result being looked at and done with. The goal banner already says so on screen.</summary>
    public bool SavingRetry {
        get {
            var offer = Run.RetryOffer;
            // This checks that a retry is on offer and that the goal was missed. Only then does
            // Accept mean retry instead of close.
            return CanRetry && offer != null && offer.Missed;
        }
    }

    public override void _Ready()
    {
        var win = CareerTheme.UseWindow(this);
        // The theme window is restored in finally, so a throw partway through building cannot
        // leave later screens drawn with this screen's window skin.
        try {
            Build();
        } finally {
            CareerTheme.Restore(win);
        }
    }

    private void Build()
    {
        Color = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.3f : 0.55f); MouseFilter = MouseFilterEnum.Stop;
        // A stripped view keeps the theme it inherits; only a full view builds its own.
        if (View != null) Theme = CareerTheme.Build();
        CampLayout.Bleed(this);

        var dim = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var win = new PanelContainer {
            CustomMinimumSize = new Vector2(CareerTheme.OnPhone(880, 1180), 0),
        };
        win.AddThemeStyleboxOverride("panel", CareerTheme.Window(
            padX: CareerTheme.OnPhone(26, 22), padY: CareerTheme.OnPhone(18, 12)));
        dim.AddChild(win);
        _window = win;

        var col = Box(false, CareerTheme.OnPhone(12, 8));
        win.AddChild(col);
        col.AddChild(Header());
        // Where the goal banner stood is where the first run's banner goes, so
        // the opening choice is announced where every choice from then on is.
        if (Day.Race.Goal)
            col.AddChild(GoalLine());
        else {
            Control banner = CareerFirstRaceLook.Banner(Run, Day);
            if (banner != null)
                col.AddChild(banner);
        }
        if (View != null) {
            col.AddChild(Tabs());
            _scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                SizeFlagsHorizontal = SizeFlags.ExpandFill };
            col.AddChild(_scroll);
            var stack = new PageStack {
                SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill,
                MouseFilter = MouseFilterEnum.Pass,
            };
            _scroll.AddChild(stack);
            _stack = stack;
            _pages[Page.Result] = ResultPage();
            _pages[Page.Moments] = RacePage(MomentsPage());
            _pages[Page.Stats] = RacePage(StatsPage());
            _pages[Page.Field] = RacePage(ResultsPanel.Field(View.Result));
            foreach (var page in _pages.Values) stack.AddChild(page);
            ShowPage(Page.Result, quiet: true);
        } else {
            col.AddChild(ResultPage());
        }
        col.AddChild(Foot());

        // The pivot follows the size, so the 0.94-to-1 scale-in grows from the centre rather than
        // from the top-left corner.
        win.Resized += () => win.PivotOffset = win.Size / 2;
        win.Scale = new Vector2(0.94f, 0.94f);
        win.Modulate = new Color(1, 1, 1, 0);
        var tween = win.CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Back);
        tween.TweenProperty(win, "scale", Vector2.One, 0.3);
        tween.TweenProperty(win, "modulate:a", 1.0, 0.18);
        // A missed goal takes priority over placing, so a first place that missed its goal still
        // plays the failure sting.
        CampSound.Fanfare(Day.Race.Goal && Day.Report.Goal == GoalOutcome.Missed ? "MissionFail"
            : Day.Placing == 1 ? "MissionClear" : "RankUp", 0f);
    }

    private Control ResultPage()
    {
        var page = Box(false, CareerTheme.OnPhone(12, 10));
        page.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var main = Box(true, 28);
        page.AddChild(main);
        main.AddChild(Placing());
        main.AddChild(Podium());
        page.AddChild(Rewards());
        // One actual chase opportunity: what pursuing cost if it failed, what the runner brought back
        // if it paid out, or why today's visit was not worth the wait.
        var visit = Day.Report.Visit;
        if (visit != null) page.AddChild(CareerVisitLook.ResultRow(Run, visit));
        return page;
    }

    /// <summary>One highlighted, filled button.</summary>
    private static Button Bright(string text, string tip)
    {
        var b = CareerSetupScreen.MakeButton(text, main: true, 19);
        b.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(220, 240), CareerTheme.Tap(52));
        b.TooltipText = tip;
        b.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return b;
    }

    public bool AskingEnd => _ask != null && _ask.Visible;

    private void AskEnd()
    {
        if (_closing || _foot == null || _ask == null) return;
        CampSound.Sfx("Select", db: -8, gap: 0.03);
        _foot.Visible = false;
        _ask.Visible = true;
    }

    private bool Unask()
    {
        if (_ask is not { Visible: true } || _foot == null) return false;
        _ask.Visible = false;
        _foot.Visible = true;
        return true;
    }

    /// <summary>One of the plain, calm buttons - outlined, never filled except when it is the page being
    /// looked at.</summary>
    private static Button Quiet(string text, string tip)
    {
        var b = new Button {
            Text = text,
            TooltipText = tip,
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            CustomMinimumSize = new Vector2(CareerTheme.OnPhone(170, 200), CareerTheme.Tap(52)),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        b.AddThemeFontOverride("font", CareerTheme.Label);
        b.AddThemeFontSizeOverride("font_size", CareerTheme.Size(17));
        CalmLook(b, on: false);
        return b;
    }

    private static void CalmLook(Button b, bool on)
    {
        var ink = on ? CareerTheme.Ink : CareerTheme.WindowFill;
        CareerPaddock.Outline(b, ink, on ? ink : CareerTheme.Muted, 10,
            CareerTheme.OnPhone(14, 18), !on, lipColor: CareerTheme.Skin.Light ? TalkLook.Lip : CareerTheme.FrameDark);
    }

    public void Close()
    {
        // _closing is set before the listeners run, so Close, Retry and further input are ignored
        // while the node waits to be freed.
        if (_closing) return;
        _closing = true;
        Closed?.Invoke();
        QueueFree();
    }

    /// <summary>Replays the day from its first input instead of closing, when a retry is on offer.</summary>
    public void Retry()
    {
        // Retry sets the same flag, so closing and retrying are mutually exclusive: whichever
        // comes first wins.
        if (_closing || !CanRetry) return;
        _closing = true;
        CampSound.Sfx("Confirm");
        Retried?.Invoke();
        QueueFree();
    }

    /// <summary>The retry button. Named so a test can point at it instead of
    /// knowing where this draw buried it.</summary>
    public Control RetryButton => _again;

    /// <summary>Which tab is on show.</summary>
    public Page Shown => _shown;

    /// <summary>The tab's own button, named so a test can point at it instead of knowing where this draw put the row.</summary>
    public Button TabFor(Page page) => _tabs.GetValueOrDefault(page);

    /// <summary>The Moments tab's recap. Named so a test can point at it instead of reading the order the draw put it in.</summary>
    public RecapView Recap => _recap;

    public Control ContinueButton => _continue;

    /// <summary>The row of page tabs.</summary>
    private Control Tabs()
    {
        var row = Box(true, 8);
        void tab(Page page, string text) {
            var b = new Button {
                Text = text.ToUpperInvariant(), FocusMode = FocusModeEnum.None,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
                CustomMinimumSize = new Vector2(CareerTheme.OnPhone(120, 150), CareerTheme.Tap(38)),
            };
            b.AddThemeFontOverride("font", CareerTheme.Label);
            b.AddThemeFontSizeOverride("font_size", CareerTheme.Size(15));
            b.Pressed += () => ShowPage(page);
            row.AddChild(b);
            _tabs[page] = b;
        }
        tab(Page.Result, GameText.Get("results.title"));
        tab(Page.Moments, GameText.Get("results.moments"));
        tab(Page.Stats, GameText.Get("results.stats.tab"));
        tab(Page.Field, GameText.Format("results.all", new KeywordArgs().Set("n", View.Result.Placings.Length.ToString(), Tone.Plain)));
        return row;
    }

    /// <summary>Who ran it and by what: the record read back through the shared `RecapView`.</summary>
    private Control MomentsPage()
    {
        _recap = new RecapView {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Changes = Changes,
            // The column already has its own heading.
            ShowHeading = false,
            ShowNotes = false,
            // Two per row.
            Columns = 2,
        };
        // Picks made while the window is closing or hidden are dropped, so a moment cannot start a
        // replay behind a results screen that is going away.
        _recap.Watch += m => { if (!_closing && Visible) WatchMoment?.Invoke(m); };
        // A negative Yours falls back to racer 0, the player's own index in the result. The same
        // fallback is used in StatsPage.
        _recap.Run(View.Pack, View.Result, View.Yours >= 0 ? View.Yours : 0);
        return _recap;
    }

    /// <summary>Everyone's training, for whichever of you is looked at.</summary>
    private Control StatsPage()
    {
        var stats = new StatsView { SizeFlagsHorizontal = SizeFlags.ExpandFill, TrainAt = TrainAt };
        stats.Show(View.Result, View.Yours >= 0 ? View.Yours : 0);
        return stats;
    }

    /// <summary>A tab's content under the factor a phone's race tabs are scaled by (`ScaledPage`) - 1 off a phone,
    /// so the desktop's every control, margin and inset stays as the design drew it.</summary>
    private static Control RacePage(Control content)
    {
        // On a phone, the race tabs are scaled up so a size-15 control reaches the text floor. The
        // factor is clamped between 1 and 1.6, so the scaling never shrinks a control and never
        // grows one by more than 60%.
        float k = CareerTheme.Phone
            ? Math.Clamp(CareerTheme.TextFloor / (float)UiTheme.Sized(15), 1f, 1.6f)
            : 1f;
        var page = new ScaledPage { K = k, Theme = UiTheme.Build(),
            SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        page.AddChild(content);
        return page;
    }

    public void ShowPage(Page page, bool quiet = false)
    {
        // A stripped view builds no pages or tabs, so there is nothing to switch between.
        if (_pages.Count == 0) return;
        if (!quiet && page != _shown) CampSound.Sfx("Select", db: -8, gap: 0.03);
        _shown = page;
        if (_stack != null)
            _stack.Shown = _pages[page];
        // The active tab takes the filled ink look and every other tab the outlined one, which
        // keeps exactly one tab highlighted.
        foreach (var (tab, button) in _tabs) CalmLook(button, tab == page);
        if (_scroll != null)
            _scroll.ScrollVertical = 0;
    }

    /// <summary>Hidden until the race's end is revealed: the screen is built before the run truly ends.</summary>
    public void Conceal()
    {
        // Any running fade is killed first, so it cannot keep animating a window that has just
        // been hidden.
        _reveal?.Kill();
        Visible = false;
    }

    public void Reveal()
    {
        // Showing an already visible screen is a no-op, so the fade is not restarted midway.
        if (_closing || Visible) return;
        Visible = true;
        Modulate = new Color(1, 1, 1, 0);
        _reveal?.Kill();
        _reveal = CreateTween();
        _reveal.TweenProperty(this, "modulate:a", 1.0, 0.18);
    }

    /// <summary>Sizes the page's scroll to what is left of the screen after this window's own margins and foot, then lets
    /// the scroll show when that still is not enough.</summary>
    public override void _Process(double delta)
    {
        if (_scroll == null || !Visible) return;
        var (_, top, _, bottom) = PhoneScreen.SafeArea(this);
        float margins = top + bottom + CareerTheme.OnPhone(32, 16);
        float available = GetViewportRect().Size.Y - margins;
        // This is the window's height without the scroll's current forced height, meaning the
        // header, banner, tabs and foot. Subtracting it leaves the room the scroll may take.
        float rowHeight = _window.GetCombinedMinimumSize().Y - _scroll.CustomMinimumSize.Y;
        // The height is never below 120 and never taller than the tallest page needs. It is
        // floored to whole pixels so that the threshold below stops it resizing every frame.
        float height = Mathf.Floor(Math.Max(120, Math.Min(_stack.Tallest, available - rowHeight)));
        // A change under a pixel is skipped, because setting the minimum size re-lays out the
        // window, and that would feed back into the next frame's reading.
        if (Math.Abs(height - _scroll.CustomMinimumSize.Y) >= 1f)
            _scroll.CustomMinimumSize = new Vector2(0, height);
        // A page that fits its own room is not offered a scrollbar it has nothing to do with.
        var mode = _stack.GetCombinedMinimumSize().Y - _scroll.Size.Y < 24
            ? ScrollContainer.ScrollMode.ShowNever : ScrollContainer.ScrollMode.Auto;
        if (_scroll.VerticalScrollMode != mode) _scroll.VerticalScrollMode = mode;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Visible || _closing) return;
        // Accept takes the retry after a missed goal and closes otherwise; Left/Right browse the tabs.
        if (Controls.Accept(e)) {
            GetViewport().SetInputAsHandled();
            if (SavingRetry)
                Retry();
            else
                Close();
            return;
        }
        // Back is handled only when it actually hid the end prompt. Otherwise it falls through
        // unhandled, so other listeners still get it.
        if (Controls.Back(e) && Unask()) {
            GetViewport().SetInputAsHandled();
            return;
        }
        // R retries whenever a retry is on offer, even when the goal was not missed. Accept offers
        // the retry only after a miss.
        if (e is InputEventKey ek && ek.Pressed && !ek.Echo && ek.Keycode == Key.R && CanRetry) {
            GetViewport().SetInputAsHandled();
            Retry();
            return;
        }
        if (_tabs.Count > 0 && e is InputEventKey key && key.Pressed && !key.Echo
            && (key.Keycode == Key.Left || key.Keycode == Key.Right)) {
            GetViewport().SetInputAsHandled();
            // This assumes every Page value has a tab and a page. That only holds when View is
            // non-null, which the _tabs.Count check guards.
            int count = Enum.GetValues<Page>().Length;
            // Adding count - 1 before the modulo steps back one without going negative. From
            // Result (0) with four pages, Left gives (0 + 3) % 4 = 3, which is Field, and Right
            // from Field wraps to Result.
            ShowPage((Page)(((int)_shown + (key.Keycode == Key.Right ? 1 : count - 1)) % count));
        }
    }

    private static BoxContainer Box(bool horizontal, int separation)
    {
        BoxContainer b = horizontal ? new HBoxContainer() : new VBoxContainer();
        b.MouseFilter = MouseFilterEnum.Ignore;
        b.AddThemeConstantOverride("separation", separation);
        return b;
    }

    private static Color PlaceColor(int placing) => placing switch {
        1 => CareerTheme.Skin.First, 2 => CareerTheme.Skin.Silver, 3 => CareerTheme.Skin.Bronze, _ => CareerTheme.Ink,
    };

    // Head, result label and who was in it.

    private Control Header()
    {
        var row = Box(true, 12);
        var heading = CareerTheme.Chip(CareerShown.Shown(Day.Preview.Tier).ToUpperInvariant(), CareerTheme.FrameMid, 16, CareerTheme.Ink, 10, null);
        heading.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(heading);

        var course = CareerTheme.Text(CareerShown.Shown(Day.Race).ToUpperInvariant(), CareerTheme.Display, 34, null);
        course.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(course);

        var c = Day.Preview.Course;
        var length = CareerTheme.Text(GameText.Format("career.results.length", new KeywordArgs().Set("course", GameText.Name(c)).Set("length", c.Length.ToString("N0", Inv))),
            CareerTheme.LabelSemi, 17, CareerTheme.Muted);
        length.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(length);
        return row;
    }

    /// <summary>The goal's verdict, closing what opening it read out: what was needed, and whether the
    /// whole thing was met. A miss offers the day over when a retry is on offer.</summary>
    private Control GoalLine()
    {
        bool cleared = Day.Report.Goal != GoalOutcome.Missed;
        var line = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        line.AddThemeStyleboxOverride("panel", CalmBand(cleared ? CareerTheme.Good : CareerTheme.Bad));
        var row = Box(true, 14);
        line.AddChild(row);

        var verdict = CareerTheme.Text(cleared ? GameText.Get("career.results.cleared") : GameText.Get("career.results.missed"),
            CareerTheme.Display, 22, cleared ? CareerTheme.GoodText : CareerTheme.BadText);
        verdict.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(verdict);

        var need = Day.Race.NeedText;
        // A miss reads differently depending on whether a retry is on offer, so it tells the
        // player whether the day can be replayed or the run ends here.
        var text = CareerTheme.Text(cleared
                ? GameText.Format("career.results.goal", new KeywordArgs().Set("need", need)) : CanRetry
                ? GameText.Format("career.retry.missed", new KeywordArgs().Set("need", need))
                : GameText.Format("career.results.goal-ends", new KeywordArgs().Set("need", need)),
            CareerTheme.LabelSemi, 17, CareerTheme.Ink);
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        row.AddChild(text);
        return line;
    }

    // A filled verdict band: a bold left edge in the tone over a light wash of it.

    public static StyleBoxFlat CalmBand(Color tone)
    {
        var s = new StyleBoxFlat {
            BgColor = new Color(tone, CareerTheme.Skin.Light ? 0.1f : 0.16f), BorderColor = tone, AntiAliasing = true,
        };
        s.ContentMarginLeft = 18; s.ContentMarginRight = 14; s.ContentMarginTop = 5; s.ContentMarginBottom = 5;
        s.BorderWidthLeft = 6;
        s.SetCornerRadiusAll(8);
        return s;
    }

    // The placing, the runner and the time behind.

    private Control Placing()
    {
        var row = Box(true, 16);
        row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Color accent = PlaceColor(Day.Placing);

        // The species raced as, before any evolution this race brought.
        var ev = Day.Report.Evolution;
        // After an evolution, the portrait and name show the species that ran, looked up by
        // ev.From. If that lookup fails, the current species is used.
        Species who = (ev != null ? Run.Pack.FindSpecies(ev.From) : null) ?? Run.Species;

        var portrait = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        portrait.AddThemeStyleboxOverride("panel",
            CareerTheme.Box(CareerTheme.Inset, Day.Placing <= 3 ? accent : CareerTheme.FrameMid, 3, 3, radius: 10));
        portrait.AddChild(new TextureRect {
            Texture = CareerArt.Portrait(who, Run.Start.Shiny),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(120, 120),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        row.AddChild(portrait);

        var stack = Box(false, 0);
        stack.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(stack);
        stack.AddChild(CareerTheme.Text(GameText.Name(who).ToUpperInvariant(), CareerTheme.Label, 18, CareerTheme.Muted));

        var line = Box(true, 8);
        stack.AddChild(line);
        var placingLabel = CareerTheme.Text(GameText.Ordinal(Day.Placing).ToUpperInvariant(), CareerTheme.Display, 72, CareerTheme.Readable(accent));
        // The podium colours are forced to at least a 3:1 contrast on the card. In light skins the
        // colour is darkened slightly first.
        if (Day.Placing <= 3) placingLabel.AddThemeColorOverride("font_color", CareerTheme.LegibleOnCard(CareerTheme.Skin.Light ? accent.Darkened(0.12f) : accent, 3f));
        line.AddChild(placingLabel);
        var of = CareerTheme.Text(GameText.Format("career.results.of", new KeywordArgs().Set("runners", Day.Runners.ToString())), CareerTheme.Label, 22, CareerTheme.Muted);
        of.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        line.AddChild(of);

        var result = Day.Result;
        double time = result.FinishTimes[0].ToDouble();
        // FinishTimes is indexed by racer, not by place: racer 0 is always the player, and
        // Placings[0] is the winning racer, so time - lead is how far the player finished behind
        // the winner.
        double lead = result.FinishTimes[result.Placings[0]].ToDouble();
        // Gaps under 0.005 would print as 0.00 with two decimals, so they read as a nose instead.
        // For example, 61.234 against 61.231 is 0.003 and reads as a nose, while 61.240 against
        // 61.231 reads as 0.01 behind.
        string detail = Day.Placing == 1 ? WonBy(result, Hud.Clock(time))
            : (time - lead) < 0.005 ? GameText.Format("career.results.behind-nose", new KeywordArgs().Set("time", Hud.Clock(time)))
            : GameText.Format("career.results.behind", new KeywordArgs().Set("time", Hud.Clock(time)).Set("behind", $"{time - lead:0.00}"));
        stack.AddChild(CareerTheme.Text(detail, CareerTheme.DataMedium, 18, null));
        return row;
    }

    /// <summary>The winning margin, which only a finish has one for - it is the line that tells a nose apart from a long day.</summary>
    private static string WonBy(RaceResult result, string time)
    {
        // A one-runner field has no runner-up to measure against, so the win is reported without a
        // margin.
        if (result.Placings.Length < 2) return GameText.Format("career.results.won-clear", new KeywordArgs().Set("time", time));
        // Placings[1] is the runner-up's racer index, so this is the runner-up's time minus the
        // winner's time, never negative when times are in finishing order.
        double gap = (result.FinishTimes[result.Placings[1]] - result.FinishTimes[result.Placings[0]]).ToDouble();
        return gap < 0.005 ? GameText.Format("career.results.won-by-nose", new KeywordArgs().Set("time", time))
            : GameText.Format("career.results.won-by", new KeywordArgs().Set("time", time).Set("gap", $"{gap:0.00}"));
    }

    /// <summary>The top three in finishing order, with the runner's own row set apart once they are down in it.</summary>
    private Control Podium()
    {
        var box = Box(false, 6);
        box.CustomMinimumSize = new Vector2(360, 0);
        box.AddChild(CareerTheme.Text(GameText.Get("career.results.podium"), CareerTheme.Label, 15, CareerTheme.Muted));

        var result = Day.Result;
        int shown = Math.Min(3, result.Placings.Length);
        for (int i = 0; i < shown; i++)
            box.AddChild(Row(result, i));
        // A runner outside the top three is added below an ellipsis. Placing is 1-based, so its
        // row index is Placing - 1.
        if (Day.Placing > 3) {
            box.AddChild(CareerTheme.Text("· · ·", CareerTheme.Label, 14, CareerTheme.Muted));
            box.AddChild(Row(result, Day.Placing - 1));
        }
        return box;
    }

    private Control Row(RaceResult result, int place)
    {
        int racer = result.Placings[place];
        var info = result.Racers[racer];
        // Racer index 0 is the player, which is why that row gets the accent band.
        bool you = racer == 0;

        var band = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        band.AddThemeStyleboxOverride("panel", you
            ? CareerTheme.Box(CareerTheme.Accent with { A = CareerTheme.Skin.Light ? 0.14f : 0.22f }, CareerTheme.Accent, 8, 2)
            : CareerTheme.Box(CareerTheme.Inset, null, 8, 2));

        var cells = Box(true, 10);
        band.AddChild(cells);

        Color accent = PlaceColor(place + 1);
        var badge = CareerTheme.Chip((place + 1).ToString(), place < 3 ? accent : CareerTheme.FrameMid, 16,
            place < 3 ? CareerTheme.InkOn(accent) : CareerTheme.Ink, 6, CareerTheme.Data);
        badge.CustomMinimumSize = new Vector2(34, 0); badge.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        cells.AddChild(badge);

        cells.AddChild(new TextureRect {
            Texture = CareerArt.Portrait(info.Species, info.Entry.Shiny, info.Entry.Skin),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(40, 40),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        });

        var name = CareerTheme.Text(GameText.Name(info.Species), CareerTheme.Label, 19, CareerTheme.Ink);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        cells.AddChild(name);

        var time = CareerTheme.Text(Hud.Clock(result.FinishTimes[racer].ToDouble()), CareerTheme.DataMedium, 17, CareerTheme.Muted);
        time.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        cells.AddChild(time);
        return band;
    }

    // What the run came to.

    private Control Rewards()
    {
        var box = Box(false, 8);
        var head = Box(true, 14);
        box.AddChild(head);
        head.AddChild(CareerTheme.Text(GameText.Get("career.results.rewards"), CareerTheme.Label, 15, CareerTheme.Muted));
        // The handicap paid for what is shown below, and says so here too: the change that was not gained and the coins that came with it.
        var paid = CareerDifficultyLook.PaidNote(Run, Day.Report);
        if (paid != null) head.AddChild(paid);
        var grid = Box(true, 8);
        box.AddChild(grid);
        // One cell per stat, five wide, each with its own coloured stripe.
        var r = Day.Report;
        // Five is the stat count that Change, Jump and StatColors are all read at. A shorter array
        // in any of them throws here.
        for (int i = 0; i < 5; i++) {
            int change = r.Change[i];
            // Change includes any jump an evolution brought, so that jump is taken off to leave
            // only what the race itself gained. A change of 12 with an evolution jump of 10 shows
            // +2. Zero or less shows the max word instead of a number.
            int gained = change - (r.Evolution?.Jump?[i] ?? 0);
            Color stat = CareerTheme.StatColors[i];
            var cell = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            var chip = new StyleBoxFlat { BgColor = CareerTheme.Inset, BorderColor = stat, AntiAliasing = true };
            chip.ContentMarginLeft = 14; chip.ContentMarginRight = 10; chip.ContentMarginTop = 3; chip.ContentMarginBottom = 3;
            chip.BorderWidthLeft = 4;
            chip.SetCornerRadiusAll(6);
            cell.AddThemeStyleboxOverride("panel", chip);
            var line = Box(true, 8);
            line.Alignment = BoxContainer.AlignmentMode.Center;
            cell.AddChild(line);
            var statLabel = CareerTheme.Text(CareerScreenWords.StatShort(i), CareerTheme.Label, 16, CareerTheme.Readable(stat));
            statLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(statLabel);
            line.AddChild(CareerTheme.Text(gained > 0 ? CareerTheme.Signed(gained) : GameText.Get("career.results.max"),
                CareerTheme.Data, 21, gained > 0 ? CareerTheme.Ink : CareerTheme.Muted));
            grid.AddChild(cell);
            // The stat cells fade in first, from 0.25 s, and 0.06 s apart. The lines below them
            // start at 0.55 s, after the cells.
            Stagger(cell, 0.25f + i * 0.06f);
        }
        var more = Box(true, 22);
        box.AddChild(more);
        void AddLine(string caption, string value, Color color) {
            var line = Box(true, 6);
            var key = CareerTheme.Text(caption, CareerTheme.Label, 15, CareerTheme.Muted);
            key.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(key);
            line.AddChild(CareerTheme.Text(value, CareerTheme.Data, 22, color));
            more.AddChild(line);
            // The delay counts the rows already in the strip, so each line fades in 0.06 s after
            // the one before it. This delay and the ones below share the same count, so the order
            // stays consistent.
            Stagger(line, 0.55f + more.GetChildCount() * 0.06f);
        }
        // What the career paid it: the skill points, the fans this race earned
        // and the total the run is now worth, so there is one number to watch.
        AddLine(GameText.Get("career.results.skill-points"), CareerTheme.Signed(r.SkillPoints), CareerTheme.Ink);
        AddLine(GameText.Get("career.screen.fans"), "+" + r.Fans.ToString("N0", Inv), CareerTheme.Ink);
        AddLine(GameText.Get("career.results.total-fans"), Run.State.Fans.ToString("N0", Inv), CareerTheme.Muted);
        AddLine(GameText.Get("career.results.energy"), CareerTheme.Signed(r.EnergyChange),
            r.EnergyChange < 0 ? CareerTheme.Readable(CareerTheme.Warn) : CareerTheme.GoodText);
        if (r.Cheered.Count > 0)
            AddLine(GameText.Get("career.results.cheer"), CareerTheme.Signed(Day.Race.Cheer), CareerTheme.GoodText);

        foreach (var ball in r.Balls) {
            // Key-branded ball icon with the ball's display name.
            var line = Box(true, 6);
            line.AddChild(new CareerBallIcon { Ball = ball.Key, CustomMinimumSize = new Vector2(24, 24), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            var ballLabel = CareerTheme.Text(CareerWildLook.BallName(ball.Name, ball.Key), CareerTheme.Label, 15, CareerTheme.Muted);
            ballLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(ballLabel);
            line.AddChild(CareerTheme.Text("+" + ball.Count, CareerTheme.Data, 22, CareerTheme.GoodText));
            more.AddChild(line);
            Stagger(line, 0.55f + more.GetChildCount() * 0.06f);
        }
        var tm = r.TmWon;
        if (tm != null) {
            var line = Box(true, 6);
            line.AddChild(new CareerItemIcon { Item = tm.Key, Kind = "tm", CustomMinimumSize = new Vector2(24, 24), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            var tmLabel = CareerTheme.Text(tm.Name, CareerTheme.Label, 15, CareerTheme.Readable(CareerFindLook.Color(tm.Key)));
            tmLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(tmLabel);
            line.AddChild(CareerTheme.Text("+1", CareerTheme.Data, 22, CareerTheme.GoodText));
            more.AddChild(line);
            Stagger(line, 0.55f + more.GetChildCount() * 0.06f);
        }
        foreach (var won in r.ItemsWon) {
            var line = Box(true, 6);
            line.AddChild(new CareerItemIcon { Item = won.Key, Kind = won.Kind, CustomMinimumSize = new Vector2(24, 24), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            var itemName = CareerTheme.Text(GameText.Name("item", won.Key, won.Name), CareerTheme.Label, 15, CareerTheme.Muted);
            itemName.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(itemName);
            line.AddChild(CareerTheme.Text("+" + won.Count, CareerTheme.Data, 22, CareerTheme.GoodText));
            more.AddChild(line);
            Stagger(line, 0.55f + more.GetChildCount() * 0.06f);
        }
        // The mood row appears only when the mood changed. The arrow points down when the mood
        // fell.
        if (r.MoodAfter != r.MoodBefore) {
            var line = Box(true, 6);
            var moodLabel = CareerTheme.Text(GameText.Get("career.results.mood"), CareerTheme.Label, 15, CareerTheme.Muted);
            moodLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(moodLabel);
            Color tone = CareerTheme.MoodColor(r.MoodAfter);
            line.AddChild(CareerTheme.Chip((r.MoodAfter < r.MoodBefore ? "▼" : "▲") + " " + Hud.MoodName(r.MoodAfter).ToUpperInvariant(),
                CareerTheme.FillFor(tone, CareerTheme.TextOn(tone), 4.5f), 16, CareerTheme.TextOn(tone), 8, null));
            more.AddChild(line);
        }

        return box;
    }

    /// <summary>Fades a reveal element in after the dialog has opened, so not everything lands at once.</summary>
    private static void Stagger(Control c, float delay)
    {
        c.Modulate = new Color(1, 1, 1, 0);
        c.CreateTween().TweenProperty(c, "modulate:a", 1.0, 0.2).SetDelay(delay);
    }

    private void WatchRaceAgain()
    {
        if (_closing) return;
        CampSound.Sfx("Select", db: -8, gap: 0.03);
        WatchAgain?.Invoke();
    }
}
