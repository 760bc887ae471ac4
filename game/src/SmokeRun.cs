using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Game;

namespace TorsaTec.Game;

/// <summary>
/// The smoke test, kept out of Program.cs on purpose: it does nothing at all unless a debug build of
/// the game was launched with `--smoke`. It walks the game the way a first run does, through the real
/// input pipeline, and leaves behind a still of every screen it reaches and smoke.json: which screens
/// it walked, how long each took to get there, and the errors the game logged on the way, named as one
/// pass/fail.
///
/// The pauses between steps are the game's own pace; the only thing faster is the race itself,
/// through SetSpeed.
/// </summary>
public partial class SmokeRun : Node
{
    private const double Limit = 780;      // the whole walk
    private const double RaceLimit = 240;  // each race, and the wait for the first race day

    private sealed class SmokeFailed(string message) : Exception(message);

    private string _dir = "";
    private readonly List<(string Name, string File, double At)> _screens = [];
    private SmokeLog _log = null!;
    private ulong _start;
    private string _screen = "start";
    private bool _headless;
    private double _rivalAt = -10;

    /// <summary>The one run there is, if there is one.</summary>
    public static SmokeRun? Instance { get; private set; }

    /// <summary>`--smoke` behind a debug build, so a release build never sees it.</summary>
    public static bool Asked => OS.IsDebugBuild() && OS.GetCmdlineUserArgs().Contains("--smoke");

    /// <summary>
    /// Called from the first scene's _Ready when the game was launched with `--smoke`. Carries its own
    /// log, so a plain game writes no log and a plain game's startup doesn't change at all. Under
    /// `--headless` the root is sized to 1280x720, because there is no window to size it.
    /// </summary>
    public static void Begin(Node from)
    {
        // A second call is ignored, so the first scene being readied again never starts a second
        // walk or adds a second logger.
        if (Instance is not null || !Asked) return;

        var args = OS.GetCmdlineUserArgs();
        var at = Array.IndexOf(args, "--smoke");
        var arg = at >= 0 && at + 1 < args.Length && !args[at + 1].StartsWith("--", StringComparison.Ordinal) ? args[at + 1] : "user://smoke";
        var run = new SmokeRun { _dir = ProjectSettings.GlobalizePath(arg), ProcessMode = ProcessModeEnum.Always, Name = "SmokeRun" };
        Instance = run;

        if (DisplayServer.GetName() == "headless")
        {
            from.GetTree().Root.Size = new Vector2I(1280, 720);
        }

        run._log = new SmokeLog();
        // The logger is added before the node enters the tree, so errors logged while the first
        // scene finishes its setup are already counted, filed under "start".
        OS.AddLogger(run._log);

        GD.Print($"Smoke: started ({DisplayServer.GetName()}, {RenderingServer.GetVideoAdapterName()}), stills in {run._dir}");
        // Deferred because Begin runs inside the first scene's _Ready, while the tree is still
        // busy setting up children; _Ready here, and with it the clock and the walk, only starts
        // once the node is in.
        from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, run);
    }

    public override void _Ready()
    {
        _start = Time.GetTicksMsec();
        _headless = DisplayServer.GetName() == "headless";
        DirAccess.MakeDirRecursiveAbsolute(_dir);
        _ = Guarded();
    }

    public override void _ExitTree()
    {
        // Only clears the static if it still points here, so a stale node leaving the tree cannot
        // drop a newer run.
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    //-- The walk
    // One walk, stopping where it goes wrong: a still and the log where the game stopped. Everything
    // the game logs is stamped with the screen the walk had open at the time.

    private async Task Guarded()
    {
        string? failed = null;
        int code;
        try
        {
            await Walk();
            // A walk that reached the end still fails with 1 if anything was logged as an error; 2
            // is kept for a walk that stopped, so the exit code tells the two apart.
            code = _log.ErrorCount > 0 ? 1 : 0;
        }
        catch (Exception ex)
        {
            // A SmokeFailed message is already worded for the report; anything else keeps its
            // stack trace.
            failed = ex is SmokeFailed ? ex.Message : ex.ToString();
            GD.PrintErr("Smoke: failed on " + _screen + ": " + failed);
            // Unnumbered, so the failure still is saved as failed.jpg but is not listed among the
            // screens walked.
            Still("failed", false);
            code = 2;
        }
        Finish(code, failed);
    }

    private async Task Walk()
    {
        var menu = await Menu("title", 60);       // the title, where the game opens
        // Passes as soon as there is no race or the race is no longer building; a null race counts
        // as done.
        await Until(() => menu.Race is not { Building: true }, 60, "the race behind the title");
        await Wait(2.5);
        Still("title");

        // What's New: opened off the title and closed again.
        Screen("whats-new");
        menu.OpenWhatsNew();
        await Wait(1.0);
        Still("whats-new");
        menu.CloseModal();
        await Wait(0.6);

        // The first launch's guide: the welcome card - ENTER brings her second line, SPACE her
        // third - then SKIP to the question, Esc onto I KNOW THE ROPES, and ENTER to answer it.
        Screen("first-question");
        Press(Key.Enter);                         // the title's guide: first launch, the welcome goes up
        var ask = await Until(() => Find<GuideStart>(Scene), 10, "the first launch's welcome");
        await Wait(1.4);
        Still("first-question");
        Press(Key.Enter);                         // her second line
        await Until(() => ask.Page == 1, 3, "Enter to bring her second line");
        await Wait(1.5);
        Press(Key.Space);                         // her third line
        await Until(() => ask.Page == 2, 3, "Space to bring her third line");
        // The welcome must still be up over the menu before SKIP is tapped.
        if (Scene is not MenuScreen || !GodotObject.IsInstanceValid(ask) || !ask.IsInsideTree())
            throw new SmokeFailed("Enter on the welcome left Home");
        Tap(ask.SkipButton);                      // SKIP: the question comes up
        await Until(() => ask.Asking, 5, "SKIP to bring the question");
        await Wait(0.6);
        Press(Key.Escape);                        // Esc: the cursor onto I KNOW THE ROPES
        await Until(() => GetViewport().GuiGetFocusOwner() == ask.OptionCard(false), 3, "Esc to move to I KNOW THE ROPES");
        await Wait(0.3);
        // Esc must only move focus; if it closed the question the Enter below would land on Home
        // instead.
        if (!GodotObject.IsInstanceValid(ask) || !ask.IsInsideTree())
            throw new SmokeFailed("Esc on the question answered it");
        Press(Key.Enter);                         // I KNOW THE ROPES - straight onto Home
        await Until(() => Find<GuideStart>(Scene) is null, 5, "the question to close");

        // Home, then the Race and Collection tabs, and back to Home.
        Screen("home");
        await Wait(1.2);
        Still("home");
        foreach (var tab in new[] { "race", "collection" })
        {
            Screen(tab + "-tab");
            menu.ShowTab(tab, true);
            await Wait(1.0);
            Still(tab + "-tab");
        }
        menu.ShowTab("home", true);
        await Wait(0.5);

    // One case per page of the settings sheet: each opened on its tab, grabbed, and closed again.
    var pages = new List<(string, string)> { ("race", "camera"), ("sound", "sound"), ("display", "graphics") };
    // The language page is only walked when the game offers a choice of language, so the number of
    // stills depends on GameText.Choosable.
    if (GameText.Choosable) pages.Add(("language", "language"));
    pages.Add(("guide", "guide"));
    pages.Add(("controls", "controls-reset"));
    foreach (var tab in pages)
    {
        Screen("settings-" + tab.Item1);
        menu.OpenSettings(tab.Item2);             // opens the settings sheet on the named tab
        var sheet = await Until(() => Find<SettingsSheet>(Scene), 5, "Settings");
        await Wait(0.8);
        Still("settings-" + tab.Item1);
        sheet.Close();
        await Until(() => Find<SettingsSheet>(Scene) is null, 5, "Settings to close");
    }

    // The Trainer sheet, the Dex and the Skins, each opened and closed.
    foreach (var open in new (string Name, Action Open)[] {
        ("trainer", menu.OpenTrainer),
        ("dex", () => menu.OpenDex(null, null)),
        ("skins", () => menu.OpenSkins(null, null))
    })
    {
        Screen(open.Name);
        open.Open();
        await Wait(1.2);
        Still(open.Name);
        menu.CloseModal();
        await Wait(0.6);
    }

        // Free Race: the featured race off the Race tab, sped up once it's running, and its results.
        Screen("free-race");
        // The cutaway level is saved and put back after the results, so the short cutaways used
        // for the free race do not carry into the career; a failure in between throws before the
        // restore, which is harmless as the run then quits.
        var cutaways = SignatureCutaway.Level;
        SignatureCutaway.SetLevel(SignatureCutaway.Cutaways.Short);
        menu.ShowTab("race", true);
        await Wait(0.6);
        menu.WatchFreeRace(menu.Featured);
        var free = await Until(() => Scene is FreeRaceScreen fr ? Find<RaceView>(fr) : null, 90, "Free Race");
        await Until(() => free is { Building: false } && free.IsInsideTree(), 60, "Free Race's race");
        await Wait(2.0);                          // the race's first strides
        Still("free-race");
        // 16x only shortens the race; every wait around it stays at the game's own pace.
        free.SetSpeed(16f);                       // the pass measures the screens, not the race
        Screen("free-race-results");
        await Until(() => Find<ResultsPanel>(Scene) is { } rp && rp.IsVisibleInTree(), RaceLimit, "Free Race's results");
        await Wait(1.2);
        Still("free-race-results");
        SignatureCutaway.SetLevel(cutaways);
        // Back to Home and on into the career from there.
        MenuLaunch.ToHome(Scene, "home");
        var home = await Menu("home-again", 60);
        await Wait(1.5);

        // The career's starter pick.
        Screen("starter");
        home.PlayCareer();
        var starter = await Until(() => Scene as CareerStarterScreen, 30, "the starter pick");
        await Wait(2.0);
        Tap(starter.Tile("charmander") ?? throw new SmokeFailed("no starter tile for Charmander"));
        await Wait(1.0);
        Still("starter");
        // Matches any CHOOSE label but the screen's own heading text, so the starter's name in the
        // label may change without breaking the walk.
        TapButton("CHOOSE (the starter)", t => t.StartsWith("CHOOSE ", StringComparison.Ordinal) && t != "CHOOSE A STARTER");
        await Wait(1.6);
        TapButton("TO CAREER SETUP", t => t == "TO CAREER SETUP");

        // The career's setup.
        Screen("setup");
        await Until(() => Scene as CareerSetupScreen, 30, "the career setup");
        await Wait(3.0);
        Still("setup");
        TapButton("START CAREER", t => t == "START CAREER");  // onto Base Camp, the whole tour built

        // Base Camp, once its tour is built.
        Screen("camp");
        // Base Camp is only taken once its TourRun exists, since the turn below reads it straight
        // away.
        var camp = await Until(() => Scene as CareerCamp is { TourRun: { } } c ? c : null, 60, "Base Camp");
        await Wait(2.5);
        Still("camp");

        // Pause: Esc opens the sheet, the Guidebook is opened over it and closed, and Esc closes the
        // sheet again.
        Screen("camp-pause");
        Press(Key.Escape);
        await Until(() => GetTree().Paused, 5, "the pause sheet");
        await Wait(1.0);
        Still("camp-pause");
        Screen("guidebook");
        var book = GuidebookScreen.Show(null, null) ?? throw new SmokeFailed("the Guidebook didn't open");
        await Wait(1.4);
        Still("guidebook");
        book.Close();
        await Until(() => !GuidebookScreen.Showing, 5, "the Guidebook to close");
        await Wait(0.4);
        Press(Key.Escape);
        await Until(() => !GetTree().Paused, 5, "the pause sheet to close");

        // One turn played by the tour bot at speed.
        Screen("camp-turn");
        // The current turn is captured first so the wait below can tell a played turn from the one
        // already shown.
        var turn = camp.TourRun!.State.Turn;
        camp.TourBot("steady", 0.4, 16f, turn);
        await Until(() => camp.TourRun.State.Turn > turn, 60, "a turn to be played");
        await Wait(1.0);
        Still("camp-turn");

        // The first race day: once the tour stops playing, its race tag leads to the paddock.
        Screen("race-day");
        await Until(() => camp.TourPlaying ? null : camp, RaceLimit, "the first race day");
        await Wait(1.0);
        Tap(camp.TourRaceTag);                        // onto the paddock
        Screen("paddock");
        var paddock = await Until(() => {
            // Enter is pressed at most once every 1.5 s while the rival is up, so each of its
            // lines has time to show before the next press; _rivalAt starts at -10 so the first
            // press is immediate.
            if (Find<CareerRival>(Scene) is not null && Elapsed - _rivalAt > 1.5) { Press(Key.Enter); _rivalAt = Elapsed; }
            return Find<CareerPaddock>(Scene);
        }, 20, "the paddock");                        // the rival's lines are answered until the paddock is up
        await Wait(1.6);
        Still("paddock");
        Tap(paddock.RaceButton);
        Screen("race");
        var race = await Until(() => Scene as CareerRaceScreen, 60, "the career race");
        // The race view is found again on every check because it may be replaced while the race
        // builds.
        await Until(() => Find<RaceView>(race) is { Building: false } && (Find<RaceView>(race))!.IsInsideTree(), 60, "the career race to build");
        await Wait(1.5);
        Still("race");
        Screen("race-results");
        await Until(() => race.Finished, RaceLimit, "the race's results");
        await Wait(1.2);
        Still("race-results");

        // Past the results and back to Base Camp.
        Press(Key.Enter);
        Screen("camp-results");
        // Must be a new CareerCamp, not the one left for the race, or the walk would pass before
        // the scene changed back.
        await Until(() => Scene as CareerCamp is { } c2 && c2 != camp, 60, "Base Camp after the race");
        await Wait(2.0);
        Still("camp-results");
    }

    private Node Scene => GetTree().CurrentScene;
    private double Elapsed => (Time.GetTicksMsec() - _start) / 1000.0;

    /// <summary>Marks a screen being walked: the log files what it says after this under it.</summary>
    private void Screen(string name)
    {
        _screen = name;
        _log.Screen = name;
        GD.Print($"Smoke: {name} ({Elapsed:0.0} s, {Engine.GetFramesPerSecond():0} fps)");
    }

    /// <summary>Waits for the menu to be the current scene, ready and not leaving.</summary>
    private async Task<MenuScreen> Menu(string screen, double timeout)
    {
        Screen(screen);
        return await Until(() => Scene is MenuScreen m && !m.IsLeaving && m.IsNodeReady() ? m : null, timeout, "the menu");
    }

    /// <summary>One frame, and the safety net on the whole run.</summary>
    private async Task Frame()
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Every wait goes through here, so the 780 s limit holds across the whole walk even if no
        // single Until times out.
        if (Elapsed > Limit)
            throw new SmokeFailed($"the run took over {Limit:0} s");
    }

    private async Task Wait(double seconds)
    {
        var end = Elapsed + seconds;
        while (Elapsed < end)
            await Frame();
    }

    private async Task Until(Func<bool> ok, double timeout, string what)
    {
        var end = Elapsed + timeout;
        while (!ok())
        {
            // The condition is tested before the deadline, so a condition already true never
            // fails, and each check sees at most one frame more than the timeout.
            if (Elapsed > end)
                throw new SmokeFailed($"{what} didn't come in {timeout:0} s");
            await Frame();
        }
    }

    private async Task<T> Until<T>(Func<T?> get, double timeout, string what) where T : class
    {
        T? found = null;
        // The value is kept from the same call that passed the check, so it cannot change between
        // the test and the return.
        await Until(() => (found = get()) is not null, timeout, what);
        return found!;
    }

    /// <summary>Presses a Control like a mouse: a move and a left click at its centre, pushed through
    /// the viewport's input pipeline, so what the click does is the game's own behaviour.</summary>
    private void Tap(Control c)
    {
        // The global canvas transform takes in scrolling and scaling of parents, so the click
        // lands on the control's centre as drawn; e.g. a 200x50 button at 100,300 is clicked at
        // 200,325.
        var centre = (c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size)).GetCenter();
        var vp = GetViewport();
        // The move comes first so hover state is set before the press, as with a real mouse.
        vp.PushInput(new InputEventMouseMotion { Position = centre, GlobalPosition = centre }, true);
        vp.PushInput(new InputEventMouseButton
        {
            Position = centre, GlobalPosition = centre, ButtonIndex = MouseButton.Left, Pressed = true,
            ButtonMask = MouseButtonMask.Left
        }, true);
        vp.PushInput(new InputEventMouseButton
        {
            Position = centre, GlobalPosition = centre, ButtonIndex = MouseButton.Left, Pressed = false
        }, true);
    }

    private void Press(Key key)
    {
        var vp = GetViewport();
        vp.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true }, true);
        vp.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false }, true);
    }

    /// <summary>
    /// Presses the visible button its text matches, through the pipeline: the button's own behaviour
    /// is the game's - the starter pick's choice, the career setup's start - so a re-ordering of the
    /// cards or a re-wording of a label shows up as a failure naming the buttons that were there.
    /// </summary>
    private void TapButton(string what, Func<string, bool> text)
    {
        // Only visible buttons count, so hidden buttons with the same text on the screen are never
        // pressed.
        var buttons = FindAll<Button>(Scene).Where(b => b.IsVisibleInTree()).ToList();
        var button = buttons.FirstOrDefault(b => text(b.Text))
            ?? throw new SmokeFailed($"no {what} button on the screen " +
                $"(its buttons: {string.Join(", ", buttons.Select(b => "\"" + b.Text + "\"").Distinct())})");
        Tap(button);
    }

    private static T? Find<T>(Node? root) where T : Node => FindAll<T>(root).FirstOrDefault();

    private static IEnumerable<T> FindAll<T>(Node? root) where T : Node
    {
        // Depth first from the scene root, parent before children, so Find returns the first match
        // in tree order.
        if (root is null) yield break;
        if (root is T t) yield return t;
        foreach (var child in root.GetChildren())
            foreach (var found in FindAll<T>(child))
                yield return found;
    }

    /// <summary>The viewport as one JPG.</summary>
    private void Still(string name, bool numbered = true)
    {
        // Recorded whether or not the grab lands: a null file is a screen the walk reached but had
        // no image of (headless).
        string? file = null;
        // Headless has no image to read, so the screen is still listed with a null file.
        if (!_headless)
        {
            var image = GetViewport().GetTexture().GetImage();
            if (image is not null && !image.IsEmpty())
            {
                // The number is the screen's place in the list, e.g. the third still becomes
                // 03-home.jpg.
                file = numbered ? $"{_screens.Count + 1:00}-{name}.jpg" : name + ".jpg";
                image.SaveJpg(_dir + "/" + file, 0.85f);
            }
        }
        if (numbered) _screens.Add((name, file, Math.Round(Elapsed, 1)));
    }

    private void Finish(int code, string? failed)
    {
        // Stopped before reading so lines logged while the report is built are not added halfway.
        _log.Stop();                              // stop collecting before the report is written
        OS.RemoveLogger(_log);
        var errors = _log.Errors();
        var (warnings, beyondCap) = _log.Counts();

        var result = new
        {
            passed = code == 0,
            window = DisplayServer.GetName(),
            seconds = Math.Round(Elapsed, 1),
            failed = failed is null ? null : new { screen = _screen, detail = failed },
            screens = _screens.Select(s => new { s.Name, s.File, s.At }),
            errors = errors.Select(e => new { e.Screen, e.Message }),
            warnings,
            beyondCap
        };
        File.WriteAllText(_dir + "/smoke.json", JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));

        foreach (var (screen, text) in errors)
            GD.Print("Smoke: error on " + screen + ": " + text);
        GD.Print($"Smoke: done, {_screens.Count} screens, {errors.Length} errors, {warnings} warnings in {Elapsed:0} s" +
            (failed is null ? "" : "; stopped on " + _screen));

        SetProcess(false);
        // Unpaused so the quit is not held up by a pause sheet left open by a failed walk.
        GetTree().Paused = false;
        GetTree().Quit(code);
    }
}
