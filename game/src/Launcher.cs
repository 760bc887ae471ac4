/*
 * Runs a launcher window that sizes and places itself, restoring a saved placement from a user
 * config file. It draws a backdrop, a row of pills and a right-hand card holding news, a status
 * line, a progress bar and two buttons. _Ready picks an update source, builds the screen, then
 * starts both the news download and the update check without awaiting them. A found update is
 * downloaded with progress posted back by deferred calls, and the _stage field drives ShowStage,
 * which rewrites the status text, bar and buttons. Once _leaving is set, later clicks and progress
 * reports do nothing, and the window quits, after the music's fade if it is playing.
 */
using System.Globalization;
using Godot;

namespace TorsaTec.Game;

/// <summary>The front door: news and one button that gets the game going.</summary>
public partial class Launcher : Control
{
    public const string ScenePath = "res://scenes/Launcher.tscn";
    /// <summary>
    /// OpenFromGame passes this after "--", so it lands among the user arguments that Asked reads
    /// in the new process.
    /// </summary>
    public const string Arg = "--launcher";
    /// <summary>
    /// When present, _Ready uses FakeUpdates and LoadNews reads the bundled fake news. The user
    /// argument right after it is handed to FakeUpdates, or "update" when none follows.
    /// </summary>
    private const string FakeArg = "--launcher-fake";
    public const string Discord = "https://discord.gg/example";

    /// <summary>
    /// The launcher's size at 96 DPI. UseWindow scales it by the screen's DPI, then shrinks it to
    /// fit the usable area.
    /// </summary>
    private static readonly Vector2I BaseSize = new(1280, 720);

    /// <summary>
    /// Backing field for Updates, so the update source is built only on first use.
    /// </summary>
    private static IGameUpdates? _shared;
    /// <summary>
    /// The source this instance talks to: the shared Updates or a FakeUpdates. _Ready sets it
    /// before CheckForUpdate or OpenMore read it.
    /// </summary>
    private IGameUpdates _updates = null!;

    public static bool Asked => Godot.OS.GetCmdlineUserArgs().Contains(Arg);
    private string _version = "";

    /// <summary>
    /// Returns the project setting as a string, or the fallback when the setting is missing or
    /// empty. A trailing slash is trimmed from a set value, so callers can append paths that begin
    /// with "/".
    /// </summary>
    private static string Setting(string key, string fallback)
    {
        var value = ProjectSettings.HasSetting(key) ? ProjectSettings.GetSetting(key).AsString() : null;
        return string.IsNullOrEmpty(value) ? fallback : value.TrimEnd('/');
    }
    public static string Site => Setting("torsatec/launcher/site_url", "https://launcher-home.example");
    /// <summary>
    /// A non-empty environment variable wins over the project setting, and the project setting
    /// falls back to a path under Site.
    /// </summary>
    public static string Feed => OS.GetEnvironment("TORSATEC_UPDATE_FEED") is { Length: > 0 } over
        ? over
        : Setting("torsatec/launcher/update_feed", Site + "/download/win");
    public static string NewsUrl => OS.GetEnvironment("TORSATEC_LAUNCHER_NEWS") is { Length: > 0 } over
        ? over
        : Setting("torsatec/launcher/news_url", Site + "/launcher/news.json");

    /// <summary>Made once per run and shared.</summary>
    public static IGameUpdates Updates => _shared ??= MakeUpdates();

    /// <summary>
    /// In the editor, on the web, or on any OS but Windows, a NoUpdates is returned and the real
    /// updater is never started.
    /// </summary>
    private static IGameUpdates MakeUpdates()
    {
        if (OS.HasFeature("editor") || OS.HasFeature("web") || OS.GetName() != "Windows")
            return new NoUpdates();
        return MakeVelopack();
    }

    private static IGameUpdates MakeVelopack()
    {
        // Start runs before the updater object is built with the feed address.
        VelopackUpdates.Start();
        return new VelopackUpdates(Feed);
    }

    /// <summary>True when this copy of the game can fetch its own updates.</summary>
    public static bool UpdatesHere => Updates.Installed;

    /// <summary>Give the player the launcher's choice and end this copy of the game.</summary>
    public static void OpenFromGame(SceneTree tree)
    {
        // The "--" separates engine arguments from user arguments, so the child sees Arg in
        // GetCmdlineUserArgs. The current game quits straight after starting it.
        OS.CreateProcess(OS.GetExecutablePath(), ["--", Arg]);
        tree.Quit();
    }

    /// <summary>
    /// Turns false once the launcher is leaving, even while the music setting stays on.
    /// </summary>
    public bool MusicWanted => AudioSettings.LauncherMusic && !_leaving;

    private void UseWindow()
    {
        // A headless display server has no window to size or place.
        if (DisplayServer.GetName() == "headless")
            return;
        var window = GetWindow();
        window.Title = "TorsaTec";
        // Size and position are only set on a windowed window, so any other mode is switched back
        // first.
        if (window.Mode != Window.ModeEnum.Windowed)
            window.Mode = Window.ModeEnum.Windowed;
        var screen = window.CurrentScreen;
        var usable = DisplayServer.ScreenGetUsableRect(screen);
        // DPI over 96 gives the scale, clamped to 1 through 3. For example, 144 DPI on a 1920x1040
        // usable area gives scale 1.5, a target of 1920x1080, and fit = min(1, 1920*0.86/1920,
        // 1040*0.86/1080) ≈ 0.828. The size then comes to about 1590x894.
        var scale = Mathf.Clamp(DisplayServer.ScreenGetDpi(screen) / 96f, 1f, 3f);
        var fit = Mathf.Min(1f,
            Mathf.Min(usable.Size.X * 0.86f / (BaseSize.X * scale), usable.Size.Y * 0.86f / (BaseSize.Y * scale)));
        var size = new Vector2I((int)(BaseSize.X * scale * fit), (int)(BaseSize.Y * scale * fit));
        // Half the fitted size is the floor for resizing, and also the smallest saved size that
        // will be accepted.
        window.MinSize = size / 2;
        window.Size = size;
        // Centres the fitted window in the usable area of the window's current screen.
        window.Position = usable.Position + (usable.Size - size) / 2;
        // A saved placement replaces the fitted one only when it is at least the minimum size and
        // its title strip lies on some screen.
        if (SavedWindow() is { } saved && saved.Size.X >= window.MinSize.X && saved.Size.Y >= window.MinSize.Y && OnAScreen(saved))
        {
            window.Size = saved.Size;
            window.Position = saved.Position;
        }
    }

    private const string WindowFile = "user://launcher.cfg";
    private const string WindowKey = "place";

    /// <summary>
    /// Returns null when the file won't load, the key is absent, or the stored value is not a
    /// Rect2I.
    /// </summary>
    private static Rect2I? SavedWindow()
    {
        var config = new ConfigFile();
        if (config.Load(WindowFile) != Error.Ok || !config.HasSectionKey("window", WindowKey))
            return null;
        return config.GetValue("window", WindowKey).VariantType == Variant.Type.Rect2I
            ? config.GetValue("window", WindowKey).AsRect2I()
            : null;
    }

    /// <summary>The top of the frame has to land on a screen or it is gone for good.</summary>
    private static bool OnAScreen(Rect2I r)
    {
        // The strip is the top 40 pixels of the frame, or all of it when the frame is shorter.
        var title = new Rect2I(r.Position, new Vector2I(r.Size.X, Mathf.Min(r.Size.Y, 40)));
        // Each screen's usable rect is grown by 8 pixels on every side. A frame slightly past an
        // edge still counts: usable (0,0,1920,1040) becomes (-8,-8,1936,1056), which encloses a
        // strip at x = -5.
        foreach (var screen in Enumerable.Range(0, DisplayServer.GetScreenCount()))
            if (DisplayServer.ScreenGetUsableRect(screen).Grow(8) is { } usable && usable.Encloses(title))
                return true;
        return false;
    }

    /// <summary>
    /// Called on a close request and from Close. It skips headless runs and any non-windowed mode,
    /// so only a windowed placement is stored.
    /// </summary>
    private void SaveWindow()
    {
        if (DisplayServer.GetName() == "headless")
            return;
        var window = GetWindow();
        if (window.Mode != Window.ModeEnum.Windowed)
            return;
        var config = new ConfigFile();
        // Loading first keeps the file's other keys. A failed load leaves the config empty, and
        // saving then creates the file.
        config.Load(WindowFile);
        // Any "rect" key in the window section is dropped, so WindowKey is the only placement
        // stored.
        if (config.HasSectionKey("window", "rect"))
            config.EraseSectionKey("window", "rect");
        config.SetValue("window", WindowKey, new Rect2I(window.Position, window.Size));
        config.Save(WindowFile);
    }

    public override void _Notification(int what)
    {
        // Closing the window through the system also records where it was.
        if (what == NotificationWMCloseRequest)
            SaveWindow();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // ui_cancel closes an open popup first, and closes the launcher only when no popup is
        // open.
        if (!e.IsActionPressed("ui_cancel"))
            return;
        if (_langList != null)
            CloseLanguages();
        else
            Close();
        // Marked handled so no other node reacts to the same press.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Order matters here. _version, _updates and _feed are set before Build, because Build's
    /// ShowStage and FillNews read them. Build must run before CheckForUpdate, because Show does
    /// nothing until the card's controls exist.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        TextureFilter = TextureFilterEnum.Linear;
        GameSettings.UseLook(GameSettings.Look);
        UseWindow();
        // Nothing here needs drawing often.
        OS.LowProcessorUsageMode = true;
        Engine.MaxFps = 60;
        // Uses the build's version, else the newest local notes entry, else an empty string.
        _version = GameBuild.Version.Length > 0 ? GameBuild.Version : WhatsNew.Entries.FirstOrDefault()?.Version ?? "";
        var fake = Array.IndexOf(OS.GetCmdlineUserArgs(), FakeArg);
        // With "--launcher-fake X" the fake gets "X". When the flag is the last argument, it gets
        // "update".
        _updates = fake < 0 ? Updates : new FakeUpdates(fake + 1 < OS.GetCmdlineUserArgs().Length ? OS.GetCmdlineUserArgs()[fake + 1] : "update", GetTree());
        // Starts from this build's own notes, so the card has content before any network reply
        // arrives.
        _feed = LauncherFeed.Empty.With(LocalVersions());
        Build();
        _updates.LinkAppsEntry(Site, Discord);
        // Both tasks start here and continue on later frames after their awaits. _Ready returns
        // without waiting for them.
        LoadNews();
        CheckForUpdate();
    }

    // ----- screens ---------------------------------------------------------

    private Control? _front;
    private Label? _status;
    private Control? _bar;
    private Panel? _barFill;
    private FreeChip? _play;
    private Label? _playWord;
    private MenuCard? _second;
    private Label? _secondWord;
    private VBoxContainer? _newsList;
    /// <summary>
    /// Holds whichever popup is open, the language list or the More panel. Null means none is open.
    /// </summary>
    private Control? _langList;
    private MenuCard? _morePill;
    /// <summary>
    /// The tick time and bytes done at the first download progress report, used by TimeLeft as its
    /// baseline. _rateFrom of zero means no baseline yet.
    /// </summary>
    private long _rateFrom, _rateBytes;
    /// <summary>
    /// Posts and version notes for the card. It is replaced whole by LoadNews, ShowFakeNews and a
    /// language change.
    /// </summary>
    private LauncherFeed _feed = LauncherFeed.Empty;
    private MenuCard? _music;
    private Label? _musicWord;
    private Control? _musicStop;
    /// <summary>
    /// Versions whose change lists the player expanded. FillNews rebuilds every box, and this set
    /// keeps them open.
    /// </summary>
    private readonly HashSet<string> _opened = [];

    /// <summary>
    /// _stage starts at Checking, the first value, until CheckForUpdate calls Show.
    /// </summary>
    private enum Stage { Checking, Current, Getting, Unpacking, Installing, Offline, Failed, NotInstalled }
    private const int CardWidth = 560;

    /// <summary>
    /// Every child is torn down and rebuilt, which is how a language change re-reads all text.
    /// </summary>
    private void Build()
    {
        foreach (var child in GetChildren())
        {
            // Removed at once rather than only queued, so the old controls leave the layout before
            // the new ones are added this frame.
            RemoveChild(child);
            child.QueueFree();
        }
        // The popup lived under the old _front, which is now freed, so the reference is cleared.
        _langList = null;

        var backdrop = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://content/launcher/backdrop.jpg"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore,
            TextureFilter = TextureFilterEnum.Linear
        };
        backdrop.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);
        // A fade to navy on the left where the logo sits, and a fade up the bottom.
        AddShade();

        _front = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _front.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_front);

        _front.AddChild(new TitleLogo());

        // Anchored bottom-left and grown upward, so wrapped lines push up from 18 pixels above the
        // bottom. The width is 600 pixels, from 28 to 628.
        var legal = MenuStyle.Text(GameText.Get("menu.title.legal"), MenuStyle.DataMedium, 12, new Color(1, 1, 1, 0.92f));
        legal.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.6f));
        legal.AddThemeConstantOverride("shadow_offset_y", 1);
        legal.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        legal.SetAnchorsPreset(LayoutPreset.BottomLeft);
        legal.GrowVertical = Control.GrowDirection.Begin;
        legal.OffsetLeft = 28;
        legal.OffsetRight = 628;
        legal.OffsetBottom = -18;
        _front.AddChild(legal);

        var row = MenuStyle.HBox(10);
        row.Position = new Vector2(24, 20);
        _front.AddChild(row);
        // The language pill appears only when a language can be chosen.
        if (GameText.Choosable)
            row.AddChild(Pill("globe", GameText.Language.Name, OpenLanguages));
        row.AddChild(Pill("chat", GameText.Get("launcher.discord"), () => OS.ShellOpen(Discord)));
        row.AddChild(Pill("home", GameText.Get("launcher.site"), () => OS.ShellOpen(Site)));
        row.AddChild(MusicPill());
        _morePill = Pill("gear", GameText.Get("launcher.more"), OpenMore);
        row.AddChild(_morePill);

        _front.AddChild(BuildCard());

        ShowStage();
        // BuildCard has set _play by now. The focus request is deferred until after the current
        // call returns.
        _play!.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>
    /// Same pill, with its row and label thrown away.
    /// </summary>
    private static MenuCard Pill(string icon, string word, System.Action chosen) =>
        Pill(icon, word, chosen, out _, out _);

    /// <summary>
    /// A pill is a MenuCard holding a row of an accent icon and a title. Chosen runs the given
    /// action.
    /// </summary>
    private static MenuCard Pill(string icon, string word, System.Action chosen, out HBoxContainer row, out Label name)
    {
        var pill = new MenuCard { Alpha = 0.94f, Stripe = false, Cursor = false, PadX = 12, PadY = 4, CustomMinimumSize = new Vector2(0, 44) };
        row = MenuStyle.HBox(8);
        pill.AddChild(row);
        row.AddChild(MenuStyle.IconRect(icon, MenuStyle.Accent, 22));
        name = MenuStyle.Title(word, 16, color: MenuStyle.Ink);
        name.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(name);
        pill.Chosen += chosen;
        return pill;
    }

    private MenuCard MusicPill()
    {
        // The pill, its label and the stop icon are kept in fields so ShowMusic can update them
        // later.
        _music = Pill("music", "", ToggleMusic, out var row, out _musicWord);
        _musicStop = MenuStyle.IconRect("stop", MenuStyle.Muted, 18);
        row.AddChild(_musicStop);
        ShowMusic();
        return _music;
    }

    /// <summary>
    /// Ignored while leaving. Turning music on without --mute also passes values in the first and
    /// third slots of AudioSettings.Set. Turning it off, or any change under --mute, sets only the
    /// ninth slot, which both branches set to the new state.
    /// </summary>
    private void ToggleMusic()
    {
        if (_leaving)
            return;
        var on = !AudioSettings.LauncherMusic;
        if (on && !OS.GetCmdlineUserArgs().Contains("--mute"))
            AudioSettings.Set(false, null, true, null, null, null, null, null, true, null, null, null);
        else
            AudioSettings.Set(null, null, null, null, null, null, null, null, on, null, null, null);
        ShowMusic();
    }

    private void ShowMusic()
    {
        // Returns until MusicPill has built the pill.
        if (_music == null || _musicWord == null || _musicStop == null)
            return;
        var on = AudioSettings.LauncherMusic;
        // The label, stop icon and tooltip all follow the current launcher music setting.
        _musicWord.Text = GameText.Get(on ? "launcher.music-on" : "launcher.music").ToUpperInvariant();
        _musicStop.Visible = on;
        _music.TooltipText = GameText.Get(on ? "launcher.music-stop" : "launcher.music-play");
    }

    private void Close()
    {
        // _leaving goes first, so clicks made during the fade are ignored.
        _leaving = true;
        SaveWindow();
        if (!MenuSound.LauncherMusicPlaying)
        {
            GetTree().Quit();
            return;
        }
        // The window stays up for the music's fade, or it is cut off.
        GetTree().CreateTimer(0.65f).Timeout += () => GetTree().Quit();
    }

    /// <summary>
    /// Child 0 is a VBox with spacing 5, and callers cast GetChild(0) to reach it. A ringed box
    /// gets a 2-pixel accent border.
    /// </summary>
    private static PanelContainer NewsBox(bool ringed)
    {
        var box = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore }.Also(p =>
            p.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = MenuStyle.Inset, AntiAliasing = true }
                .Also(s => { s.ContentMarginLeft = 16; s.ContentMarginRight = 16; s.ContentMarginTop = 10; s.ContentMarginBottom = 12; })
                .Also(s => s.SetCornerRadiusAll(12))
                .Also(s => { if (ringed) { s.BorderColor = MenuStyle.Accent; s.SetBorderWidthAll(2); } })));
        box.AddChild(MenuStyle.VBox(5));
        return box;
    }

    private static Label Day(DateOnly day)
    {
        var l = MenuStyle.Caps(WhatsNew.DayText(day), 12);
        l.VerticalAlignment = VerticalAlignment.Center;
        return l;
    }

    /// <summary>
    /// Anchored to the right edge and full height. The offsets -604 and -44 make it 560 wide and 44
    /// in from the right, spanning from 84 below the top to 40 above the bottom.
    /// </summary>
    private Control BuildCard()
    {
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop }.Also(p =>
            p.AddThemeStyleboxOverride("panel", MenuStyle.Card(1f, 0, 0, false)));
        panel.CustomMinimumSize = new Vector2(CardWidth, 0);
        panel.SetAnchorsPreset(LayoutPreset.RightWide);
        panel.GrowHorizontal = Control.GrowDirection.Begin;
        panel.OffsetLeft = -(CardWidth + 44);
        panel.OffsetRight = -44;
        panel.OffsetTop = 84;
        panel.OffsetBottom = -40;

        var column = MenuStyle.VBox(0);
        panel.AddChild(column);

        // The card's title, on a strip of the accent colour.
        var head = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore }.Also(p =>
            p.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = MenuStyle.AccentFill, AntiAliasing = true }
                .Also(s => { s.ContentMarginLeft = 24; s.ContentMarginRight = 24; s.ContentMarginTop = 14; s.ContentMarginBottom = 14; })
                .Also(s => s.CornerRadiusTopLeft = s.CornerRadiusTopRight = MenuStyle.Radius)));
        head.AddChild(MenuStyle.Title(GameText.Get("menu.news.title"), 28, color: MenuStyle.OnAccent));
        column.AddChild(head);

        // Scrolls only vertically. FollowFocus is off, so focusing a toggle inside does not jump
        // the list.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = Control.SizeFlags.ExpandFill, FollowFocus = false };
        column.AddChild(scroll);
        var pad = MenuStyle.Pad(20, 16, 20, 12);
        pad.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(pad);
        _newsList = MenuStyle.VBox(10);
        _newsList.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        pad.AddChild(_newsList);
        // Needs _newsList assigned just above, or it returns without adding anything.
        FillNews();

        var rule = new ColorRect { Color = MenuStyle.Inset, CustomMinimumSize = new Vector2(0, 2), MouseFilter = MouseFilterEnum.Ignore };
        column.AddChild(rule);
        // Padded on all sides so the bar and the buttons keep off the card's edges.
        var status = MenuStyle.Pad(20, 14, 20, 18);
        column.AddChild(status);
        var lines = MenuStyle.VBox(10);
        status.AddChild(lines);

        _status = MenuStyle.Body("", 16, MenuStyle.Muted);
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        lines.AddChild(_status);

        // The bar is a rounded track with a plain Control inside. The fill Panel sits in that
        // Control, so no container overrides the fill's size and position.
        _bar = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(0, 10) }.Also(p =>
            p.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = MenuStyle.Inset }.Also(s => s.SetCornerRadiusAll(5))));
        _barFill = new Panel { MouseFilter = MouseFilterEnum.Ignore }.Also(p =>
            p.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = MenuStyle.Accent }.Also(s => s.SetCornerRadiusAll(5))));
        _bar.AddChild(new Control { MouseFilter = MouseFilterEnum.Ignore });
        _bar.GetChild<Control>(0).AddChild(_barFill);
        // When the track's width changes, PlaceBar recomputes the fill.
        _bar.GetChild<Control>(0).Resized += PlaceBar;
        lines.AddChild(_bar);

        _play = new FreeChip { Stripe = false, Cursor = false, PadX = 20, PadY = 6, Fill = 4, On = true, CustomMinimumSize = new Vector2(0, 76) };
        var playing = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        _playWord = MenuStyle.Title(GameText.Get("menu.welcome.play"), 36, color: MenuStyle.OnAccent);
        playing.AddChild(_playWord);
        _play.AddChild(playing);
        _play.Chosen += Play;
        lines.AddChild(_play);

        // Hidden or relabelled by ShowStage. Chosen runs Second, whose action depends on the
        // stage.
        _second = new MenuCard { Stripe = false, Cursor = false, PadX = 12, PadY = 4, CustomMinimumSize = new Vector2(0, 40) };
        var second = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        _secondWord = MenuStyle.Title("", 16, color: MenuStyle.AccentText);
        second.AddChild(_secondWord);
        _second.AddChild(second);
        _second.Chosen += Second;
        lines.AddChild(_second);
        return panel;
    }

    /// <summary>Size the bar's fill to the progress, or sweep it while unpacking.</summary>
    private void PlaceBar()
    {
        // Outside unpacking the fill grows from the left: a 400-pixel track at 25% gets a
        // 100-pixel fill.
        if (_bar == null || _barFill == null)
            return;
        var track = _bar.GetChild<Control>(0);
        if (_stage != Stage.Unpacking)
        {
            _barFill.Position = Vector2.Zero;
            _barFill.Size = new Vector2(track.Size.X * _percent / 100f, track.Size.Y);
            return;
        }
        // While unpacking, a chunk 30% of the track's width slides from fully off the left to
        // fully off the right, eased by SmoothStep and clipped to the track. With a 400-pixel
        // track and _sweep 0.5, x = lerp(-120, 400, 0.5) = 140, and the fill covers 140 to 260.
        var chunk = track.Size.X * 0.3f;
        var x = Mathf.Lerp(-chunk, track.Size.X, Mathf.SmoothStep(0, 1, _sweep));
        var from = Mathf.Max(0, x);
        var to = Mathf.Min(track.Size.X, x + chunk);
        _barFill.Position = new Vector2(from, 0);
        _barFill.Size = new Vector2(Mathf.Max(0, to - from), track.Size.Y);
    }

    /// <summary>
    /// The position of the unpacking sweep, from 0 to 1.
    /// </summary>
    private float _sweep;

    public override void _Process(double delta)
    {
        if (_stage != Stage.Unpacking)
            return;
        // One pass takes 1.4 seconds, and the modulo wraps it back to 0.
        _sweep = (_sweep + (float)delta / 1.4f) % 1f;
        PlaceBar();
    }

    /// <summary>The two newest notices, then up to three versions' changes.</summary>
    private void FillNews()
    {
        // Returns until BuildCard has made the list. Each call clears the list and rebuilds it
        // from _feed.
        if (_newsList == null)
            return;
        foreach (var child in _newsList.GetChildren())
        {
            _newsList.RemoveChild(child);
            child.QueueFree();
        }
        // The first two posts only. The date, body and read-more button are each added only when
        // the post has them.
        foreach (var post in _feed.Posts.Take(2))
        {
            var box = NewsBox(false);
            var content = (VBoxContainer)box.GetChild(0);
            var head = MenuStyle.HBox(10);
            content.AddChild(head);
            var title = MenuStyle.Title(post.Title, 18, color: MenuStyle.Ink);
            title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            head.AddChild(title);
            if (post.Date is { } day)
                head.AddChild(Day(day));
            if (post.Text.Length > 0)
                content.AddChild(MenuStyle.Para(post.Text, 15, MenuStyle.Ink));
            if (post.Link is { } web)
            {
                var read = new MenuCard { Stripe = false, Cursor = false, PadX = 10, PadY = 2, CustomMinimumSize = new Vector2(0, 34), SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
                read.AddChild(MenuStyle.Title(GameText.Get("launcher.read-more"), 14, color: MenuStyle.AccentText));
                read.Chosen += () => OS.ShellOpen(web);
                content.AddChild(read);
            }
            _newsList.AddChild(box);
        }
        // Once the game is known to be current, versions newer than this one are left out.
        var shown = _feed.Versions.Where(v => _stage != Stage.Current || !LauncherFeed.Newer(v.Version, _version)).Take(3).ToList();
        for (var index = 0; index < shown.Count; index++)
            _newsList.AddChild(VersionBox(shown[index], index == 0));
    }

    private PanelContainer VersionBox(LauncherVersion v, bool first)
    {
        // When an update is found, only its version counts as unseen. With none found, any newer
        // version counts, except when the stage is Current.
        var unseen = _found != null && v.Version == _found.Version
            || (_found == null && LauncherFeed.Newer(v.Version, _version) && _stage != Stage.Current);
        // This machine's build is ringed only while no update is on the way.
        var on = v.Version == _version;
        var box = NewsBox(unseen || (on && _found == null));
        var content = (VBoxContainer)box.GetChild(0);
        content.AddThemeConstantOverride("separation", 10);

        var bar = MenuStyle.HBox(10);
        content.AddChild(bar);
        bar.AddChild(MenuStyle.Title(WhatsNew.VersionText(v.Version), first ? 24 : 20, color: MenuStyle.Ink));
        // The New tag takes priority over the This tag when a version is both.
        if (unseen)
            bar.AddChild(MenuStyle.Tag(GameText.Get("launcher.new")));
        else if (on)
            bar.AddChild(MenuStyle.Chip(GameText.Get("menu.news.this"), MenuStyle.Accent, MenuStyle.OnAccent, 12));
        bar.AddChild(MenuStyle.Spacer(0, 0).Also(s => s.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill));
        if (v.Date is { } day)
            bar.AddChild(Day(day));

        var changes = MenuStyle.VBox(14);
        content.AddChild(changes);
        FillLines(changes, v);
        // The first box, and any box with no lines, shows its changes with no toggle.
        if (first || v.Lines.Count == 0)
            return box;
        // Restored from _opened, so an expanded list stays open across rebuilds.
        changes.Visible = _opened.Contains(v.Version);
        var toggle = new MenuCard { Stripe = false, Cursor = false, PadX = 10, PadY = 2, CustomMinimumSize = new Vector2(0, 34), SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        var word = MenuStyle.Title("", 14, color: MenuStyle.AccentText);
        toggle.AddChild(word);
        // Sets the toggle's label to match the list's state, with the line count in the "see"
        // text.
        void flip()
        {
            word.Text = (changes.Visible
                    ? GameText.Get("launcher.hide-changes")
                    : GameText.Format("launcher.see-changes", new KeywordArgs().Set("count", v.Lines.Count.ToString(CultureInfo.InvariantCulture)))).ToUpperInvariant();
        }
        void toggled()
        {
            changes.Visible = !changes.Visible;
            if (changes.Visible)
                _opened.Add(v.Version);
            else
                _opened.Remove(v.Version);
            flip();
        }
        flip();
        toggle.Chosen += toggled;
        content.AddChild(toggle);
        // Moves the toggle to index 1, between the header row and the change list.
        content.MoveChild(toggle, 1);
        return box;
    }

    /// <summary>A version's changes: in their own order, or printed a kind at a time.</summary>
    private static void FillLines(VBoxContainer into, LauncherVersion v)
    {
        // Unsorted: no kinds, just the lines in their own order.
        if (!v.Sorted)
        {
            var list = MenuStyle.VBox(8);
            foreach (var text in v.Lines)
                list.AddChild(Point(text, MenuStyle.Accent));
            into.AddChild(list);
            return;
        }
        foreach (var kind in LauncherVersion.KindOrder)
        {
            var part = v.Lines.Where((_, i) => v.Kinds[i] == kind).ToList();
            if (part.Count == 0)
                continue;
            var (key, tone) = KindLook(kind);
            var block = MenuStyle.VBox(8);
            var head = MenuStyle.HBox(10);
            // Light chips, with luminance over 0.55, get navy text. Darker chips get white text.
            head.AddChild(MenuStyle.Chip(GameText.Get(key), tone, tone.Luminance > 0.55f ? MenuStyle.Navy : Colors.White, 12));
            head.AddChild(new ColorRect { Color = MenuStyle.Mid, CustomMinimumSize = new Vector2(0, 2), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore });
            block.AddChild(head);
            foreach (var text in part)
                block.AddChild(Point(text, tone));
            into.AddChild(block);
        }
    }

    /// <summary>
    /// Any kind other than "new" and "better" gets the "fixed" label and colour.
    /// </summary>
    private static (string Key, Color Tone) KindLook(string kind) => kind switch
    {
        "new" => ("launcher.kind-new", MenuStyle.Accent),
        "better" => ("launcher.kind-better", MenuStyle.Light),
        _ => ("launcher.kind-fixed", UiTheme.Good)
    };

    /// <summary>One line in its block: a bullet sitting level with its first line.</summary>
    private static Control Point(string text, Color dot)
    {
        var row = MenuStyle.HBox(10);
        var line = MenuStyle.Semi.GetHeight(UiTheme.Sized(16));
        var bullet = new Panel { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(7, 7), SizeFlagsVertical = Control.SizeFlags.ShrinkBegin }
            .Also(p => p.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = dot, AntiAliasing = true }.Also(s => s.SetCornerRadiusAll(7))));
        var column = MenuStyle.VBox(0);
        column.AddChild(MenuStyle.Spacer(0, Mathf.Round((line - 7) / 2)));
        column.AddChild(bullet);
        row.AddChild(column);
        row.AddChild(MenuStyle.Para(text, 16, MenuStyle.Ink).Also(l => l.AddThemeConstantOverride("line_spacing", 2)));
        return row;
    }

    // ----- languages -------------------------------------------------------

    private void OpenLanguages()
    {
        // This shares _langList with the More panel. Whichever popup is open is closed and nothing
        // opens, so it takes another press to open the list.
        if (_langList != null)
        {
            CloseLanguages();
            return;
        }
        var panel = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Stop,
            Position = new Vector2(24, 72)
        }.Also(p => p.AddThemeStyleboxOverride("panel", MenuStyle.Card(1f, 10, 10, false)));
        var column = MenuStyle.VBox(6);
        panel.AddChild(column);
        MenuCard? picked = null;
        foreach (var tongue in GameText.Offered)
        {
            var tile = new FreeChip
            {
                Stripe = false,
                Cursor = false,
                PadX = 14,
                PadY = 4,
                Fill = 3,
                On = tongue == GameText.Language,
                CustomMinimumSize = new Vector2(260, 40)
            };
            tile.AddChild(MenuStyle.Title(tongue.Name, 16, color: tongue == GameText.Language ? MenuStyle.OnAccent : MenuStyle.Ink));
            var code = tongue.Code;
            // The code is copied to a local for the handler. The feed resets to local notes and
            // the news is fetched again in the new language. Build rebuilds everything and clears
            // _langList, which also removes this popup.
            tile.Chosen += () =>
            {
                GameSettings.SetLanguage(code);
                _feed = LauncherFeed.Empty.With(LocalVersions());
                Build();
                LoadNews();
            };
            if (tongue == GameText.Language)
                picked = tile;
            column.AddChild(tile);
        }
        _front!.AddChild(panel);
        _langList = panel;
        // Focus the chosen language, or the first one.
        (picked ?? (Control)column.GetChild(0)).CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>
    /// Closes either popup, the language list or the More panel, and puts focus back on Play.
    /// </summary>
    private void CloseLanguages()
    {
        _langList?.QueueFree();
        _langList = null;
        _play?.GrabFocus();
    }

    // ----- the rest of the launcher ------------------------------------------

    /// <summary>The game's folder, its logs and a repair, under one button.</summary>
    private void OpenMore()
    {
        // Same toggling as OpenLanguages: an open popup of either kind is closed instead.
        if (_langList != null)
        {
            CloseLanguages();
            return;
        }
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop }.Also(p =>
            p.AddThemeStyleboxOverride("panel", MenuStyle.Card(1f, 10, 10, false)));
        var column = MenuStyle.VBox(6);
        panel.AddChild(column);
        void line(string key, System.Action chosen)
        {
            var tile = new FreeChip { Stripe = false, Cursor = false, PadX = 14, PadY = 4, Fill = 3, CustomMinimumSize = new Vector2(280, 40) };
            tile.AddChild(MenuStyle.Title(GameText.Get(key), 16, color: MenuStyle.Ink));
            tile.Chosen += () =>
            {
                // Each entry closes this popup, through the shared _langList, before running its
                // action.
                CloseLanguages();
                chosen();
            };
            column.AddChild(tile);
        }
        line("launcher.open-folder", () => OS.ShellOpen(GameFolder()));
        line("launcher.open-logs", () =>
        {
            // Opens the logs folder, or the root of the user data folder when there is no logs
            // folder.
            var logs = ProjectSettings.GlobalizePath("user://logs");
            OS.ShellOpen(DirAccess.DirExistsAbsolute(logs) ? logs : ProjectSettings.GlobalizePath("user://"));
        });
        // Repair is offered only when the update source reports an installed copy.
        if (_updates.Installed)
            line("launcher.repair", Repair);
        _front!.AddChild(panel);
        // Placed 72 pixels down and lined up with the More pill's x within _front, or at 24 when
        // the pill is missing.
        panel.Position = new Vector2(_morePill != null ? _morePill.GlobalPosition.X - _front.GlobalPosition.X : 24, 72);
        _langList = panel;
        ((Control)column.GetChild(0)).CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>The folder the game is installed in.</summary>
    private string GameFolder()
    {
        // In the editor the answer is the project folder. For an installed copy whose executable
        // sits in a folder named "current", it is that folder's parent, so
        // ".../TorsaTec/current/game.exe" gives ".../TorsaTec". Otherwise it is the executable's
        // own folder.
        var launcher = OS.GetExecutablePath().GetBaseDir();
        if (OS.HasFeature("editor"))
            return ProjectSettings.GlobalizePath("res://");
        return _updates.Installed && launcher.GetFile().Equals("current", StringComparison.OrdinalIgnoreCase)
            ? launcher.GetBaseDir()
            : launcher;
    }

    /// <summary>Send the player to the installer on the site.</summary>
    private void Repair()
    {
        // Ignored once leaving. It opens the installer's address under Site and puts instructions
        // in the status line.
        if (_leaving)
            return;
        OS.ShellOpen(Site + "/download/TorsaTec-Setup.exe");
        if (_status != null)
            _status.Text = GameText.Get("launcher.repair-how");
    }

    /// <summary>This build's own version notes, in the shape the feed uses.</summary>
    private static IEnumerable<LauncherVersion> LocalVersions() =>
        WhatsNew.Entries.Select(e => new LauncherVersion(e.Version, e.Date, e.Lines, e.Kinds));

    /// <summary>The newest notices upstream, layered over what is written in here.</summary>
    private async Task LoadNews()
    {
        // With the fake flag, bundled news replaces the network request.
        if (Godot.OS.GetCmdlineUserArgs().Contains(FakeArg))
        {
            ShowFakeNews();
            return;
        }
        // A 10-second timeout. The request must be a child of the tree to be processed.
        var http = new HttpRequest { Timeout = 10 };
        AddChild(http);
        try
        {
            // A request that cannot start leaves the local notes in place. The finally block still
            // frees the node.
            if (http.Request(NewsUrl, ["Accept: application/json"]) != Error.Ok)
                return;
            var result = await ToSignal(http, HttpRequest.SignalName.RequestCompleted);
            // The signal's arguments are the result code, HTTP status, headers and body. Anything
            // but success with status 200 keeps the current news.
            if (result[0].AsInt64() != (long)HttpRequest.Result.Success || result[1].AsInt64() != 200)
                return;
            // Parsed as UTF-8 for the current language. A null from Parse keeps the current news.
            var feed = LauncherFeed.Parse(System.Text.Encoding.UTF8.GetString(result[3].AsByteArray()), GameText.Language.Code);
            if (feed == null)
                return;
            _feed = feed.With(LocalVersions());
            FillNews();
        }
        finally
        {
            // Freed on every path, including the early returns above.
            http.QueueFree();
        }
    }

    /// <summary>The news from a file that ships with the game, for testing the launcher without a feed.</summary>
    private void ShowFakeNews()
    {
        // Without the bundled file the news stays as it is.
        if (!FileAccess.FileExists("res://content/launcher/fake-news.json"))
            return;
        // {next} is the run the fake update (--launcher-fake update) gets
        // handed, which is what turns the ring on in testing.
        var feed = LauncherFeed.Parse(FileAccess.GetFileAsString("res://content/launcher/fake-news.json").Replace("{next}", FakeUpdates.NextVersion()), GameText.Language.Code);
        if (feed != null)
            _feed = feed.With(LocalVersions());
        // Runs even when parsing failed, redrawing the current feed.
        FillNews();
    }

    /// <summary>
    /// Also the retry action from Second after Offline or Failed. An uninstalled copy goes straight
    /// to NotInstalled without checking.
    /// </summary>
    private async Task CheckForUpdate()
    {
        if (!_updates.Installed)
        {
            Show(Stage.NotInstalled);
            return;
        }
        Show(Stage.Checking);
        try
        {
            _found = await _updates.Check();
        }
        catch (Exception error)
        {
            // Any exception from the check is logged and shown as Offline.
            GD.Print($"Updates: couldn't check ({error.GetType().Name}: {error.Message})");
            Show(Stage.Offline);
            return;
        }
        if (_found == null)
        {
            // Nothing newer was found. News is redrawn, which drops newer versions now that the
            // stage is Current.
            Show(Stage.Current);
            FillNews();
            return;
        }
        // Redrawn so the found version gets its ring and tag before the download starts.
        FillNews();
        await Download();
    }

    private async Task Download()
    {
        // Nothing happens without a found update, or once leaving.
        if (_found == null || _leaving)
            return;
        _percent = 0;
        _total = _found.Bytes;
        // Zero marks the rate baseline as unset, for Progress and TimeLeft.
        _rateFrom = 0;
        Show(Stage.Getting);
        _cancel = new CancellationTokenSource();
        try
        {
            // Each progress report is wrapped in a deferred call, so Progress touches controls
            // from the main loop.
            await _updates.Download(_found, p => Callable.From(() => Progress(p)).CallDeferred(), _cancel.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelling comes only from Second, which has already started the game, so nothing
            // more is shown.
            return;
        }
        catch (Exception error)
        {
            GD.Print($"Updates: the download stopped ({error.GetType().Name}: {error.Message})");
            Show(Stage.Failed);
            return;
        }
        // The launcher may have begun leaving while the download ran.
        if (_leaving)
            return;
        _percent = 100;
        Show(Stage.Installing);
        // A short pause so the Installing text is visible.
        await ToSignal(GetTree().CreateTimer(0.6), SceneTreeTimer.SignalName.Timeout);
        // A made-up update must never write over a real install, nor exit the
        // game that the fake feed is being tested with.
        if (_updates is FakeUpdates)
        {
            await ToSignal(GetTree().CreateTimer(1.4), SceneTreeTimer.SignalName.Timeout);
            _version = _found.Version;
            _found = null;
            Show(Stage.Current);
            FillNews();
            return;
        }
        _leaving = true;
        // The install is handed to the update source to run after this process quits, then the
        // launcher closes.
        _updates.InstallAfterQuit(_found);
        Close();
    }

    private void Progress(DownloadProgress p)
    {
        // Reports that arrive after leaving, or once the stage has moved past downloading, are
        // ignored.
        if (_leaving || (_stage is not Stage.Getting and not Stage.Unpacking))
            return;
        _percent = Mathf.Clamp(p.Percent, 0, 100);
        _total = p.Total;
        // The first non-unpacking report sets the baseline. For example, 200 MB total at 5% stores
        // 10 MB and the current tick.
        if (_rateFrom == 0 && !p.Unpacking)
        {
            _rateFrom = (long)Time.GetTicksMsec();
            _rateBytes = _total * _percent / 100;
        }
        // Restarts the sweep from the left when unpacking begins.
        if (p.Unpacking && _stage != Stage.Unpacking)
            _sweep = 0f;
        Show(p.Unpacking ? Stage.Unpacking : Stage.Getting);
    }

    /// <summary>
    /// The pending update, or null when none is found or after a fake install.
    /// </summary>
    private FoundUpdate? _found;
    /// <summary>
    /// Percent done, from 0 to 100, used for the bar, the Play label and the byte counts.
    /// </summary>
    private int _percent;
    /// <summary>
    /// Total bytes of the download. Zero switches the status to the short text with no sizes.
    /// </summary>
    private long _total;
    private Stage _stage;
    private bool _leaving;
    private CancellationTokenSource? _cancel;

    /// <summary>
    /// Every stage change goes through here, so the text and buttons always match _stage.
    /// </summary>
    private void Show(Stage stage)
    {
        _stage = stage;
        ShowStage();
    }

    private void ShowStage()
    {
        // Returns until BuildCard has made every control it writes to.
        if (_status == null || _play == null || _playWord == null || _second == null || _secondWord == null || _bar == null)
            return;
        var version = new KeywordArgs().Set("version", _version);
        var word = WhatsNew.VersionText(_version);
        var coming = _found?.Version;
        var next = new KeywordArgs().Set("version", coming ?? "");
        // While getting, the status shows megabytes done and total. At 40% of 250,000,000 bytes,
        // done is 100,000,000, shown as "100" of "250", followed by any TimeLeft text.
        _status.Text = _stage switch
        {
            Stage.Checking => word + " · " + GameText.Get("launcher.checking"),
            Stage.Current => word + " · " + GameText.Get("launcher.current"),
            Stage.Getting => _total > 0
                ? GameText.Format("launcher.getting", next.Set("done", Mb(_total * _percent / 100)).Set("total", Mb(_total))) + TimeLeft()
                : GameText.Format("launcher.getting-short", next),
            Stage.Unpacking => GameText.Format("launcher.unpacking", next),
            Stage.Installing => GameText.Format("launcher.installing", next),
            Stage.Offline => word + " · " + GameText.Get("launcher.offline"),
            Stage.Failed => GameText.Get("launcher.failed"),
            _ => word
        };
        // The bar shows, and Play is dimmed and switched off, while an update is being fetched,
        // unpacked or installed.
        var getting = _stage is Stage.Getting or Stage.Unpacking or Stage.Installing;
        _bar.Visible = getting;
        PlaceBar();
        // While an update comes down, Play shows its progress and waits.
        _playWord.Text = (_stage == Stage.Unpacking
            ? GameText.Get("launcher.updating-short")
            : getting
                ? GameText.Format("launcher.updating", new KeywordArgs().Set("percent", _percent.ToString(CultureInfo.InvariantCulture)))
                : GameText.Get("menu.welcome.play"))
            .ToUpperInvariant();
        _play.On = !getting;
        _playWord.AddThemeColorOverride("font_color", getting ? MenuStyle.Muted : MenuStyle.OnAccent);
        _play.Dim = getting;
        // During download, the second button offers to play the current version. After Offline or
        // Failed it offers a retry. Otherwise it is hidden.
        var (visible, label) = _stage switch
        {
            Stage.Getting or Stage.Unpacking => (true, GameText.Format("launcher.play-now", version)),
            Stage.Offline or Stage.Failed => (true, GameText.Get("live.try-again")),
            _ => (false, "")
        };
        _second.Visible = visible;
        _secondWord.Text = label.ToUpperInvariant();
    }

    /// <summary>How long the rest of the download ought to take, from what it did so far.</summary>
    private string TimeLeft()
    {
        // Returns nothing until a baseline exists, 3 seconds have passed since it, bytes have
        // moved past it, and the download is unfinished.
        var now = (long)Time.GetTicksMsec();
        var done = _total * _percent / 100;
        if (_rateFrom == 0 || now - _rateFrom < 3000 || done <= _rateBytes || _percent >= 100)
            return "";
        // Rate comes from bytes since the baseline. Take a 10 MB baseline, 50 MB done 8 seconds
        // later, and a 250 MB total. That is 5 MB/s with 200 MB left, or 40 seconds, so the "soon"
        // text shows. With 1,000 MB left it is 200 seconds, rounded up to 4 minutes.
        var bytesPerSecond = (done - _rateBytes) * 1000.0 / (now - _rateFrom);
        var seconds = (_total - done) / bytesPerSecond;
        var left = seconds < 60
            ? GameText.Get("launcher.left-soon")
            : GameText.Format("launcher.left", new KeywordArgs().Set("minutes", Math.Ceiling(seconds / 60).ToString(CultureInfo.InvariantCulture)));
        return " · " + left;
    }

    private static string Mb(long bytes)
    {
        // Decimal megabytes: 4,560,000 bytes shows "4.6", and 123,456,789 shows "123".
        var megabytes = bytes / 1_000_000.0;
        // Under 10 the tenths are what shows a download did anything at all.
        return megabytes.ToString(bytes < 10_000_000 ? "0.0" : "0", CultureInfo.InvariantCulture);
    }

    private void Play()
    {
        // Play does nothing during an update. The second button is the way to play then.
        if (_leaving || _stage is Stage.Getting or Stage.Unpacking or Stage.Installing)
            return;
        StartGame();
    }

    private void Second()
    {
        if (_leaving)
            return;
        switch (_stage)
        {
            case Stage.Getting or Stage.Unpacking:
                // Cancelling the download and launching the installed version. Download's cancel
                // handler then returns quietly.
                _cancel?.Cancel();
                StartGame();
                break;
            case Stage.Offline or Stage.Failed:
                CheckForUpdate();
                break;
        }
    }

    private void StartGame()
    {
        // Set first, so Close and any late callbacks see the launcher as leaving.
        _leaving = true;
        // A fake run starts no new process and only closes the launcher.
        if (_updates is not FakeUpdates)
        {
            var args = new List<string>();
            // From the editor, the child needs --path to find the project. --mute is passed on as
            // a user argument. Arg is never passed, so Asked is false in the child.
            if (OS.HasFeature("editor"))
                args.AddRange(["--path", ProjectSettings.GlobalizePath("res://")]);
            if (OS.GetCmdlineUserArgs().Contains("--mute"))
                args.AddRange(["--", "--mute"]);
            OS.CreateProcess(OS.GetExecutablePath(), [.. args]);
        }
        Close();
    }

    // ----- the backdrop's shade ----------------------------------------------

    private void AddShade()
    {
        // One shade fades left to right, from 0.72 to 0.12 opacity. The other starts 55% down and
        // darkens to 0.55 at the bottom.
        var navy = new Color("0c1226");
        AddChild(ShadeRect(navy, new Vector2(0, 0), new Vector2(1, 0), [0.72f, 0.42f, 0.12f]));
        AddChild(ShadeRect(navy, new Vector2(0, 0.55f), new Vector2(0, 1), [0f, 0.2f, 0.55f]));
    }

    /// <summary>
    /// The gradient has three stops at 0, 0.5 and 1, so alphas needs exactly three values. A
    /// 256-pixel texture is stretched over the full rect.
    /// </summary>
    private static TextureRect ShadeRect(Color color, Vector2 from, Vector2 to, float[] alphas)
    {
        var ramp = new Gradient { Offsets = [0, 0.5f, 1] };
        ramp.Colors = alphas.Select(a => new Color(color, a)).ToArray();
        var rect = new TextureRect
        {
            Texture = new GradientTexture2D { Gradient = ramp, FillFrom = from, FillTo = to, Width = 256, Height = 256 },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        rect.SetAnchorsPreset(LayoutPreset.FullRect);
        return rect;
    }
}
