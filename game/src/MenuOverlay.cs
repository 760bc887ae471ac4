/*
 * Runs the overlay that sits above every scene: the pause menu, the settings sheet, the quit
 * confirm and the F8 report, plus a scripted demo mode for tours. On ready it installs several
 * app-wide services. It then listens for Esc, the "menu" control and F8, but only while the menu
 * carousel is active. Each pause card's Chosen event leads to Resume, OpenSettings, OpenReport,
 * GoHome or AskQuit, and _wasPaused carries the tree's earlier pause state so closing restores it.
 * With `--menu-demo`, queued timed key presses are replayed through Input.ParseInputEvent in
 * _Process and echoed in a fading keycap caption.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Pause menu, settings sheet, and the F8 report. Draws above everything.
/// </summary>
public partial class MenuOverlay : CanvasLayer
{
    /// <summary>
    /// Cards in the order Stop() added them; AskQuit refocuses the last one. OpenPause clears this
    /// list before it rebuilds the menu.
    /// </summary>
    private readonly List<MenuCard> _pauseCards = [];
    /// <summary>
    /// Root of the pause sheet, and non-null exactly while the pause menu is up. The settings sheet
    /// and quit modal are parented under it.
    /// </summary>
    private Control? _pause;
    private SettingsSheet? _settings;
    private ReportSheet? _report;
    /// <summary>
    /// Kept so focus can return to the report row once the report closes.
    /// </summary>
    private MenuCard? _reportRow;
    /// <summary>
    /// True while ReportSheet.Make is awaited, so a second F8 or a menu press during that gap is
    /// ignored.
    /// </summary>
    private bool _reportOpening;
    private ConfirmModal? _confirm;
    /// <summary>
    /// The tree's Paused value before this overlay paused it; Resume and report close restore it
    /// rather than forcing an unpause.
    /// </summary>
    private bool _wasPaused;

    public override void _Ready()
    {
        // Canvas layers draw in ascending Layer order, so 90 sits above layers with lower numbers.
        Layer = 90;
        // Always processes, because this node itself sets GetTree().Paused = true and must still
        // take input and run tweens afterwards.
        ProcessMode = ProcessModeEnum.Always;
        Controls.Load();
        Graphics.Install(GetTree(), GameSettings.Lighter);
        AddChild(new MenuSound());
        Guidebook.Install();
        PlayClock.Install(this);
        SmokeRun.Begin(this);
        // Only user args (after Godot's `--` separator) are read. The word after `--menu-demo`
        // names the script unless it is missing or another `--` flag. For example `--menu-demo
        // rename` queues "rename", while `--menu-demo --x` queues "tour", which falls to the
        // default arm.
        string[] args = OS.GetCmdlineUserArgs();
        int i = System.Array.IndexOf(args, "--menu-demo");
        if (i >= 0)
        {
            _demo = true;
            Script(i + 1 < args.Length && !args[i + 1].StartsWith("--", System.StringComparison.Ordinal) ? args[i + 1] : "tour");
        }
    }

    public override void _ExitTree()
    {
        // The browser build's runtime exits on its own. On desktop, pending
        // finalizers run before the process exits so native resources wind down
        // cleanly first.
        if (GameSettings.InBrowser) return;
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
    }

    private Node? Scene => GetTree().CurrentScene;
    /// <summary>
    /// Searches every descendant of the scene on each access, so the result always reflects the
    /// current scene.
    /// </summary>
    private RaceView? View => Scene?.FindChildren("*").OfType<RaceView>().FirstOrDefault();
    private bool CareerRace => Scene?.SceneFilePath == "res://scenes/CareerRace.tscn";
    private bool InCareer => Scene?.SceneFilePath is "res://scenes/CareerCamp.tscn" or "res://scenes/CareerRace.tscn";

    public override void _Input(InputEvent e)
    {
        // LengthSquared above 0.25 means the mouse moved more than half a pixel, so tiny jitter
        // does not count as motion.
        if (e is InputEventMouseMotion m && m.Relative.LengthSquared() > 0.25f) MenuInput.LastMotion = Time.GetTicksMsec();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // The overlay's own pause (Esc / Start) only while the rest of the app's
        // screen carousel is in charge; the races keep their own menu.
        if (!MenuLaunch.Active || Scene is null || Scene is MenuScreen || _settings is not null || _report is not null || _reportOpening || GuidebookScreen.Showing) return;
        // F8 opens the report from anywhere, even with the pause menu up.
        if (e is InputEventKey rk && rk.Pressed && !rk.Echo && rk.Keycode == Key.F8)
        {
            GetViewport().SetInputAsHandled();
            OpenReport();
            return;
        }
        bool escape = e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape;
        // ui_cancel only counts once the pause menu is up; Esc and the mapped "menu" control can
        // also open it.
        if (!(escape || Controls.Pressed(e, "menu") || (_pause is not null && e.IsActionPressed("ui_cancel")))) return;
        GetViewport().SetInputAsHandled();
        // An open confirm is dismissed first, so Esc backs out of the quit dialog instead of
        // closing the whole pause menu.
        if (_confirm is not null) { MenuSound.Play("back"); _confirm.QueueFree(); return; }
        if (_pause is not null) Resume(); else OpenPause();
    }

    private void OpenPause()
    {
        MenuSound.Play("select");
        // If the tree was already paused when the menu opened, it stays paused after Resume.
        _wasPaused = GetTree().Paused;
        GetTree().Paused = true;
        _pauseCards.Clear();
        // The root stops mouse events, so clicks never reach the scene behind the menu.
        Control root = new() { Theme = UiTheme.Build(), MouseFilter = Control.MouseFilterEnum.Stop };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);
        _pause = root;
        // The scrim ignores the mouse; the root behind it does the blocking.
        ColorRect scrim = new() { Color = new Color(MenuStyle.Navy, 0.74f), MouseFilter = Control.MouseFilterEnum.Ignore };
        scrim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(scrim);
        VBoxContainer cl = MenuStyle.VBox(12);
        // Anchored to the middle of the left edge and growing both ways, so the column stays
        // vertically centred as rows are added.
        cl.SetAnchorsPreset(Control.LayoutPreset.CenterLeft);
        cl.GrowVertical = Control.GrowDirection.Both;
        cl.OffsetLeft = 64f;
        cl.CustomMinimumSize = new Vector2(420f, 0f);
        root.AddChild(cl);
        VBoxContainer head = MenuStyle.VBox();
        Label pt = MenuStyle.Title(GameText.Get("menu.pause.title"), 64, Colors.White);
        pt.AddThemeColorOverride("font_shadow_color", MenuStyle.Stripe);
        pt.AddThemeConstantOverride("shadow_offset_x", 5);
        pt.AddThemeConstantOverride("shadow_offset_y", 5);
        head.AddChild(pt);
        head.AddChild(MenuStyle.Caps(Where(), 14, new Color(1f, 1f, 1f, 0.85f)));
        cl.AddChild(head);
        cl.AddChild(MenuStyle.Spacer(0f, 6f));
        MenuCard first = Stop("race", GameText.Get("menu.pause.resume"), GameText.Get("menu.pause.resume-sub"), Resume);
        // Declared before assignment so the callback below can refer to the card it belongs to.
        MenuCard book = null!;
        book = Stop("book", GameText.Get("guide.book.name"), Guidebook.RowLine(), () =>
        {
            // The guidebook opens over the pause root.
            Guidebook.Open?.Invoke(root, null);
            if (GuidebookScreen.Current is { } opened)
            {
                opened.Closed += () =>
                {
                    // The pause menu may have been freed before the guidebook closes, so the card
                    // is checked first. The second Label is the subtitle, because Stop() adds the
                    // title and then the body.
                    if (!Godot.GodotObject.IsInstanceValid(book)) return;
                    Godot.Collections.Array<Node> ls = book.FindChildren("*", "Label");
                    if (ls is not null && ls.Count > 1) ((Label)ls[1]).Text = Guidebook.RowLine();
                };
            }
        });
        // The row is dimmed while the guidebook is not ready.
        book.Dim = !Guidebook.Ready;
        // The hush toggle appears only while the career guide still has more to say.
        if (CareerGuide.Now.HasMore(CareerGuide.Finished()))
        {
            MenuCard? tips = null;
            tips = Stop("chat", GameText.Get("guide.quiet.name"), GameText.Get(CareerGuide.Now.Quiet ? "guide.quiet.off" : "guide.quiet.on"), () =>
            {
                // The new state is flipped and saved. The subtitle is then refreshed with the same
                // keys used when the row was built.
                bool quiet = !CareerGuide.Now.Quiet;
                CareerGuide.Hush(quiet);
                MenuSound.Play("select");
                if (Godot.GodotObject.IsInstanceValid(tips))
                {
                    Godot.Collections.Array<Node> ls = tips.FindChildren("*", "Label");
                    if (ls is not null && ls.Count > 1) ((Label)ls[1]).Text = GameText.Get(quiet ? "guide.quiet.off" : "guide.quiet.on");
                }
                if (Scene is CareerCamp c) c.GuideHushed();
            });
        }
        Stop("gear", GameText.Get("menu.pause.settings"), GameSettings.InBrowser ? GameText.Get("menu.pause.settings-sub-browser") : GameText.Get("menu.pause.settings-sub"), OpenSettings);
        _reportRow = Stop("report", GameText.Get("menu.pause.report"), GameText.Get("menu.pause.report-sub"), OpenReport);
        // No home row during a career race, and no quit row in the browser build.
        if (!CareerRace) Stop("home", GameText.Get("menu.pause.home"), HomeLine(), GoHome);
        if (!GameSettings.InBrowser) Stop("exit", GameText.Get("menu.quit.name"), InCareer ? GameText.Get("menu.quit.sub") : GameText.Get("menu.quit.sub-plain"), AskQuit);
        cl.AddChild(MenuStyle.Spacer(0f, 4f));
        HBoxContainer footer = MenuStyle.Hints(new Color(1f, 1f, 1f, 0.85f), [("↵", GameText.Get("menu.pause.hint-select")), ("Esc", GameText.Get("menu.pause.hint-resume"))]);
        cl.AddChild(footer);
        MenuSound.HushMoves(); // Don't click for the row the mouse is sitting over as this appears.
        // The card Stop() returned for "race" is this list's first row -
        // deferred so the frame's input has settled before focus moves to it.
        first.CallDeferred(Control.MethodName.GrabFocus);
        // The menu starts fully transparent and 30 px left, then fades in over 0.14 s while the
        // column slides back into place over 0.2 s in parallel.
        root.Modulate = new Color(1f, 1f, 1f, 0f);
        cl.Position += new Vector2(-30f, 0f);
        Tween t = root.CreateTween().SetParallel();
        t.TweenProperty(root, "modulate:a", 1f, 0.14);
        t.TweenProperty(cl, "position:x", cl.Position.X + 30f, 0.2).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);

        // A local helper closing over cl. Cards are appended in call order, so the first call,
        // "race", becomes the top row.
        MenuCard Stop(string icon, string name, string sub, System.Action go)
        {
            // Every card is 420 px wide, matching the column's minimum width.
            MenuCard card = new() { PadX = 18, PadY = 12, CustomMinimumSize = new Vector2(420f, 0f) };
            HBoxContainer row = MenuStyle.HBox(14);
            card.AddChild(row);
            row.AddChild(MenuStyle.IconRect(icon, MenuStyle.Accent, 26f));
            VBoxContainer text = MenuStyle.VBox(0);
            text.AddChild(MenuStyle.Title(name, 24));
            text.AddChild(MenuStyle.Body(sub, 14));
            row.AddChild(text);
            card.Chosen += go;
            cl.AddChild(card);
            _pauseCards.Add(card);
            return card;
        }
    }

    /// <summary>
    /// A localized subtitle for the pause header; unknown scenes give an empty string.
    /// </summary>
    private string Where() => Scene?.SceneFilePath switch
    {
        "res://scenes/CareerCamp.tscn" => GameText.Get("menu.pause.where-camp"),
        "res://scenes/CareerSetup.tscn" => GameText.Get("menu.pause.where-setup"),
        "res://scenes/CareerRace.tscn" => GameText.Get("menu.pause.where-career-race"),
        "res://scenes/FreeRace.tscn" => GameText.Get("menu.pause.where-free-race"),
        _ => "",
    };
    /// <summary>
    /// Fixed English place names for the report text, unlike the localized Where().
    /// </summary>
    private string ReportWhere() => Scene?.SceneFilePath switch
    {
        "res://scenes/CareerCamp.tscn" => "Base Camp",
        "res://scenes/CareerSetup.tscn" => "New career",
        "res://scenes/CareerRace.tscn" => "Career race",
        "res://scenes/FreeRace.tscn" => "Free race",
        _ => "",
    };

    /// <summary>
    /// Builds the place line for the report. For example, a free race on a view whose course is
    /// found gives "Free race · &lt;course name&gt; · seed &lt;seed&gt;". Unknown scenes fall back
    /// to the scene file's base name, and a missing course falls back to its key.
    /// </summary>
    private string Place()
    {
        string place = Scene?.SceneFilePath == "res://scenes/TrialRace.tscn" ? "Online race" : ReportWhere();
        if (place.Length == 0) place = Scene?.SceneFilePath.GetFile().GetBaseName() ?? "";
        if (View is { } v)
        {
            Course? course = v.Courses.FirstOrDefault(c => c.Key == v.CourseKey);
            place += $" · {course?.Name ?? v.CourseKey} · seed {v.Seed}";
        }
        return place;
    }

    /// <summary>
    /// Guarded against re-entry, because the async gap lets F8 or a menu press arrive again before
    /// the sheet exists.
    /// </summary>
    private async void OpenReport()
    {
        if (_report is not null || _reportOpening) return;
        _reportOpening = true;
        // Captured now to decide on close whether this call, rather than the pause menu, owns the
        // tree's pause state.
        bool fromPause = _pause is not null;
        // The pause menu hides rather than sitting behind the report; closing the
        // report shows it again.
        if (_pause is not null) _pause.Visible = false;
        else { _wasPaused = GetTree().Paused; GetTree().Paused = true; }
        // During this await, _reportOpening keeps _UnhandledInput returning early.
        ReportSheet r = await ReportSheet.Make(this, Place());
        _reportOpening = false;
        _report = r;
        r.Closed += () =>
        {
            _report = null;
            // If the pause menu still exists it reappears. A report opened straight from play
            // restores the earlier pause state instead. If the report came from a pause menu that
            // is now gone, the pause state is left as it is.
            if (_pause is not null && GodotObject.IsInstanceValid(_pause))
            {
                _pause.Visible = true;
                _reportRow?.GrabFocus(); // Put focus back on the row the player chose it from.
            }
            else if (!fromPause) GetTree().Paused = _wasPaused;
        };
        // Added only after the Closed handler is attached.
        AddChild(r);
    }

    private string HomeLine() => Scene?.SceneFilePath switch
    {
        "res://scenes/CareerCamp.tscn" => GameText.Get("menu.pause.home-career"),
        "res://scenes/CareerSetup.tscn" => GameText.Get("menu.pause.home-setup"),
        _ => GameText.Get("menu.pause.home-sub"),
    };

    /// <summary>
    /// _pause is cleared before the fade, so input treats the menu as closed at once and a quick
    /// second Esc builds a fresh one. The old root fades over 0.1 s and then frees itself, taking
    /// any child settings or modal with it.
    /// </summary>
    private void Resume()
    {
        if (_pause is null) return;
        MenuSound.Play("back");
        Control p = _pause;
        _pause = null;
        GetTree().Paused = _wasPaused;
        Tween t = p.CreateTween();
        t.TweenProperty(p, "modulate:a", 0f, 0.1);
        t.TweenCallback(Callable.From(p.QueueFree));
    }

    private void GoHome()
    {
        // Free and online trial races return to the "race" entry; everything else returns to
        // "home".
        string back = Scene?.SceneFilePath is "res://scenes/FreeRace.tscn" or "res://scenes/TrialRace.tscn" ? "race" : "home";
        // The pause root is freed and cleared before handing off to MenuLaunch.ToHome.
        _pause?.QueueFree();
        _pause = null;
        MenuLaunch.ToHome(this, back);
    }

    private void AskQuit()
    {
        // The camp gets to ask first; otherwise the plain confirm modal.
        if (Scene is CareerCamp camp && camp.AskQuit(_pause, () => GetTree().Quit(), Resume)) return;
        ConfirmModal m = new(GameText.Get("menu.quit.title"),
            InCareer ? GameText.Get("menu.quit.text-career")
            : GameText.Get("menu.quit.text-plain"),
            GameText.Get("menu.quit.stay"), GameText.Get("menu.quit.name"));
        // Quitting happens only on Confirmed; dismissing just frees the modal.
        m.Confirmed += () => GetTree().Quit();
        // TreeExited fires however the modal leaves, whether confirmed, dismissed or freed by an
        // Esc in _UnhandledInput. Clearing _confirm there lets the next Esc close the pause menu.
        m.TreeExited += () =>
        {
            _confirm = null;
            if (_pause is not null)
            {
                // Focus goes back to the last row of the pause menu.
                MenuCard? last = _pauseCards.LastOrDefault();
                if (last is not null && GodotObject.IsInstanceValid(last)) last.GrabFocus();
            }
        };
        _confirm = m;
        // Parented under the pause root so it goes away with the menu.
        _pause.AddChild(m);
    }

    private void OpenSettings()
    {
        RaceView? v = View; // look options only where there's a race view
        // Look options are shown only when the current scene has a race view.
        _settings = new SettingsSheet { ShowLook = v is not null };
        // Clearing the field on close lets _UnhandledInput take Esc again.
        _settings.Closed += () => _settings = null;
        // The chosen mode is shifted before it reaches the stage: ((int)mode + 2) % 3 maps 0→2,
        // 1→0 and 2→1. Then the view cycles its camera. Nothing happens without a race view.
        _settings.CameraChanged += mode => { if (View is { } view) { Hd2d.Hd2dStage.UseMode((Hd2d.CameraMode)(((int)mode + 2) % 3)); view.CycleCamera(); } };
        // The HUD rebuild happens first; the sheet restyles a frame later through a deferred call.
        _settings.LookChanged += _ => { View?.RebuildHud(); _settings?.CallDeferred(SettingsSheet.MethodName.Restyle); };
        _pause!.AddChild(_settings);
    }

    // ===== Debug =====
    private bool _demo;
    /// <summary>
    /// Seconds since the demo started, advanced in _Process.
    /// </summary>
    private double _clock;
    /// <summary>
    /// Steps are ordered by time; _Process only peeks at the head of the queue.
    /// </summary>
    private readonly Queue<(double at, string key)> _script = [];
    private Label? _osdKey;
    private PanelContainer? _osd;
    /// <summary>
    /// Seconds left before the keycap caption is fully hidden.
    /// </summary>
    private double _osdLeft;

    // Demo tours: `--menu-demo <name>` (default "tour") queues timed key presses.
    private void Script(string name)
    {
        (double at, string key)[] steps = name switch
        {
            "rename" => [(1, "Enter"), (1.6, "type:Ash"), (2.4, "Enter"), (3.4, "Enter"), (4, "type:Red"), (4.8, "Escape"), (5.6, "Escape"), (6.4, "quit")],
            "online-a" => [(2, "Enter"), (3.2, "Up"), (4.4, "Enter"), (6.4, "Tab"), (7, "Tab"), (8.2, "Enter"), (12, "Enter"), (20, "quit")],
            "online-b" => [(2, "Enter"), (3.2, "Up"), (4.4, "Enter"), (6.4, "Tab"), (7, "Tab"), (7.6, "Tab"), (8.6, "Enter"), (10, "type:$MENU_DEMO_CODE"), (11.6, "Enter"), (19, "Enter"), (25, "Key2"), (31, "Enter"), (32, "Enter"), (33, "Enter"), (36, "Escape"), (36.6, "Down"), (37.2, "Down"), (37.8, "Down"), (38.4, "Down"), (39, "Enter"), (45, "quit")],
            "online-a2" => [(3, "Enter"), (6, "Up"), (7.2, "Enter"), (12, "quit")],
            "report" => [(1.5, "F8"), .. Write(2.6, "The race froze on the last turn after Pikachu used a skill."), (5.6, "Tab"), (6.1, "Tab"), (6.6, "Enter"), (9, "Tab"), (9.5, "Tab"), (10.2, "Enter"), (12.6, "Enter"), (13.8, "E"), (16.6, "Enter"), (26, "Escape"), (26.8, "Down"), (27.2, "Down"), (27.6, "Down"), (28.4, "Enter"), .. Write(29.6, "Pikachu ran through the fence on the first bend."), (32.2, "Tab"), (32.6, "Tab"), (33, "Tab"), (33.4, "Tab"), (34, "Enter"), (36.4, "Enter"), (37.6, "Escape"), (41, "quit")],
            "crash" => [(2, "Left"), (2.6, "Left"), (3.2, "Enter"), .. Write(4.6, "It was loading a race on Route 1."), (7.4, "Tab"), (7.9, "Tab"), (8.4, "Tab"), (9, "Enter"), (12, "Tab"), (12.5, "Tab"), (13.2, "Enter"), (15.6, "Enter"), (18, "quit")],
            "controls" => [
                (1.5, "Enter"), (2.8, "Z"), (4, "Down"), (4.4, "Down"), (4.8, "Down"), (5.6, "Enter"),
                (6.8, "Q"), (8, "Down"), (8.4, "Down"), (8.8, "Down"), (9.6, "Right"), (10.4, "Enter"),
                (11.6, "pad:RightStick"), (12.8, "Down"), (14, "Enter"), (15.2, "Enter"), (17.4, "Escape"),
                (18.4, "Down"), (19.4, "Enter"),
                (20.6, "Up"), (20.9, "Up"), (21.2, "Up"), (21.5, "Up"), (21.8, "Up"), (22.1, "Up"), (22.4, "Up"), (22.7, "Up"), (23, "Up"),
                (25, "quit")],
            _ => [(3, "Enter"), (5.6, "E"), (8.8, "E"), (10.4, "Right"), (11.4, "Down"), (13.4, "Select"), (16, "Escape"),
                (17.2, "Q"), (18.2, "Q"), (19.6, "Enter"), (25, "Escape"), (26, "Down"), (26.6, "Down"), (27.2, "Down"), (27.8, "Down"), (28.4, "Enter"), (34, "quit")],
        };
        // Enqueued in listed order, so each script must keep non-decreasing times or later steps
        // would wait behind an earlier one.
        foreach ((double at, string key) step in steps) _script.Enqueue(step);
    }

    // One `write:` step per character, 40 ms apart.
    private static IEnumerable<(double at, string key)> Write(double at, string text) =>
        text.Select((ch, i) => (at + (i * 0.04), "write:" + ch));

    /// <summary>
    /// Turns one script step into synthetic input events. Each press is followed by its release,
    /// and the keycap caption shows what happened.
    /// </summary>
    private void Press(string name)
    {
        if (name.StartsWith("write:", System.StringComparison.Ordinal) || name.StartsWith("type:", System.StringComparison.Ordinal))
        {
            // Unicode as well as the keycode, so text boxes receive the typed characters.
            bool literal = name.StartsWith("write:", System.StringComparison.Ordinal);
            // The prefix lengths are 6 for "write:" and 5 for "type:". A `type:$NAME` step types
            // the value of the environment variable NAME.
            string text = name[(literal ? 6 : 5)..];
            if (!literal && text.StartsWith('$')) text = OS.GetEnvironment(text[1..]);
            foreach (char ch in text)
            {
                // The character is upper-cased to form the keycode, so 'a' and 'A' both give code
                // 65, Key.A. Unicode still carries the original case.
                Key k = (Key)char.ToUpperInvariant(ch);
                Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Unicode = ch, Pressed = true });
                Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Unicode = ch, Pressed = false });
            }
            // A `type:` step shows what it typed; a `write:` string is content, not an action.
            if (!literal) ShowKey(text);
            return;
        }
        if (name.StartsWith("pad:", System.StringComparison.Ordinal))
        {
            // The text after "pad:" must be a JoyButton member name such as RightStick; Enum.Parse
            // throws otherwise.
            JoyButton b = System.Enum.Parse<JoyButton>(name[4..]);
            Input.ParseInputEvent(new InputEventJoypadButton { ButtonIndex = b, Pressed = true });
            Input.ParseInputEvent(new InputEventJoypadButton { ButtonIndex = b, Pressed = false });
            ShowKey(Controls.PadName(b));
            return;
        }
        // "Select" is sent as the pad's Back button, not a key.
        if (name == "Select")
        {
            Input.ParseInputEvent(new InputEventJoypadButton { ButtonIndex = JoyButton.Back, Pressed = true });
            Input.ParseInputEvent(new InputEventJoypadButton { ButtonIndex = JoyButton.Back, Pressed = false });
            ShowKey(name);
            return;
        }
        // Other names are parsed case-insensitively as Key members, for example "F8" → Key.F8 and
        // "Key2" → Key.Key2.
        Key key = name switch { "Enter" => Key.Enter, "Escape" => Key.Escape, "Up" => Key.Up, "Down" => Key.Down, "Left" => Key.Left, "Right" => Key.Right, _ => (Key)System.Enum.Parse(typeof(Key), name, true) };
        // Physical keycode too, for bindings that match on it.
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
        // The printed key, not the constant's own name.
        string label = name switch { "Enter" => "↵", "Escape" => "Esc", "Up" => "↑", "Down" => "↓", "Left" => "←", "Right" => "→", _ => name.Length == 4 && name.StartsWith("Key", System.StringComparison.Ordinal) ? name[3..] : name };
        ShowKey(label);
    }

    /// <summary>
    /// The caption is built once on first use and reused. Every call replaces the label, resets the
    /// timer to 1 s and restores full opacity.
    /// </summary>
    private void ShowKey(string label)
    {
        if (_osd is null)
        {
            // A framed caption with a keycap beside it.
            _osd = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            StyleBoxFlat panel = new()
            {
                BgColor = new Color(0.07f, 0.09f, 0.16f, 0.88f),
                ContentMarginLeft = 16, ContentMarginRight = 16, ContentMarginTop = 6, ContentMarginBottom = 8,
                AntiAliasing = true,
            };
            panel.SetCornerRadiusAll(12);
            _osd.AddThemeStyleboxOverride("panel", panel);
            HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 10);
            _osd.AddChild(row);
            PanelContainer keycap = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
            // A near-white keycap, readable against the dark panel.
            StyleBoxFlat cap = new() { BgColor = new Color("e9ecf3"), BorderColor = new Color(0f, 0f, 0f, 0.4f), BorderWidthBottom = 4, ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 2, ContentMarginBottom = 2 };
            cap.SetCornerRadiusAll(7);
            keycap.AddThemeStyleboxOverride("panel", cap);
            _osdKey = UiTheme.Text("", UiTheme.Data, 24, new Color("1b1d24"));
            keycap.AddChild(_osdKey);
            row.AddChild(keycap);
            // The caption sits to the right of the keycap in the row.
            Label caption = UiTheme.Text("PRESSED", UiTheme.Label, 14, new Color(1f, 1f, 1f, 0.8f));
            caption.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(caption);
            // Docked to the top and centred horizontally: an anchored wrapper carries
            // the centring, and a Resized handler keeps the panel centred on it as its
            // width changes with every label.
            Control anchor = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
            anchor.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
            anchor.OffsetTop = 18f;
            AddChild(anchor);
            anchor.AddChild(_osd);
            // Keeps the panel centred on the anchor: a 200 px wide panel sits at x = -100.
            _osd.Resized += () => _osd.Position = new Vector2(-_osd.Size.X / 2f, 0f);
        }
        // Set after the build, so the first call also fills the label.
        _osdKey!.Text = label;
        _osdLeft = 1.0;
        _osd.Modulate = Colors.White;
    }

    public override void _Process(double delta)
    {
        // The caption fades only in its last 0.2 s. For example, _osdLeft = 0.1 gives alpha 0.5,
        // and anything from 0.2 up gives 1.
        if (_osd is not null && _osdLeft > 0)
        {
            _osdLeft -= delta;
            _osd.Modulate = new Color(1, 1, 1, Mathf.Clamp((float)_osdLeft / .2f, 0f, 1f));
        }
        if (!_demo) return;
        _clock += delta;
        // Every step whose time has passed fires this frame, so a long frame replays several in
        // order.
        while (_script.Count > 0 && _script.Peek().at <= _clock)
        {
            string key = _script.Dequeue().key;
            // Returns immediately, so no later step runs after quitting.
            if (key == "quit") { GetTree().Quit(); return; }
            Press(key);
        }
    }
}
