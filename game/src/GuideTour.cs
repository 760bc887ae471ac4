/*
 * Drives the game through a first career by itself, saving a PNG still at each beat, as a
 * per-frame state machine. Begin builds one tour node, subscribes it to the line, bubble and toast
 * events, and adds it to the root. Each frame, _Process runs the branch named by _step, and that
 * branch moves through numbered sub-stages in _stage. Those sub-stages are timed by _clock, which
 * restarts on every step or stage change. The handlers keep the latest line, bubble and toast, and
 * the step methods shoot them, tap past them and clear them. Every path ends in Done (exit code 0)
 * or Fail (exit code 1 after a failed-step still), and a run longer than 1500 seconds of _total
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/**
 * The scripted tour of a first career. It finds controls in the scene tree and presses the
 * buttons and keys that advance the campaign and Chansey's lines. At every beat it saves a
 * named still, so the guide can be filmed from exactly these screens.
 */
public partial class GuideTour : Node
{
    /// <summary>
    /// Set by Begin and cleared in _ExitTree only while it still holds that node. A non-null value
    /// makes any later Begin return at once, so only one tour runs.
    /// </summary>
    public static GuideTour Instance { get; private set; }

    /** Play the whole career through, with the bot at camp after the first race. */
    public bool Whole;

    /** End the tour shortly after the first race. */
    public bool Race;

    /// <summary>
    /// Folder for the stills and the kept save. Shot and CampStep append "/" and a name to it, so a
    /// trailing separator would be doubled.
    /// </summary>
    public string Dir = "";
    /// <summary>
    /// Key passed to CareerStarterScreen.Tile in the starter step; when no tile comes back for it,
    /// the tour fails.
    /// </summary>
    public string Racer = "charmander";
    /// <summary>
    /// Passed as the first argument of every TourBot call.
    /// </summary>
    public string Policy = "steady";
    /** Seconds between the bot's turns. */
    public double TurnDelay = 0.6;
    /// <summary>
    /// Refreshed on each frame the camp step sees a CareerCamp as the current scene.
    /// </summary>
    public CareerCamp Camp;

    /** Walk the Guidebook: from a setup card, then from the pause menu at camp. */
    public bool Book;

    /** Swap a move in the paddock on a later race day. */
    public bool Moves;

    /** Seconds a line stays up before the tour moves past it. */
    public double ReadWait = 1;

    /// <summary>
    /// The latest Guidebook toast, and the _total at which it showed. BookAtCamp waits until 0.55
    /// seconds after that time before shooting it.
    /// </summary>
    private GuidebookToast _toast;
    private double _toastAt;

    /// <summary>
    /// The flags are made exclusive: book beats whole, and whole beats race. For example,
    /// whole=true with book=true gives Whole=false, Race=false and Book=true. Moves can be set only
    /// when none of the three is.
    /// </summary>
    public static void Begin(Node from, string dir, bool whole, bool race = false, bool book = false)
    {
        if (Instance != null)
        {
            return;
        }
        // These are the user arguments, the ones given after the `--` separator on the command
        // line.
        string[] args = OS.GetCmdlineUserArgs();
        // With --guide-tour-clock, FirstHourClock runs instead and no tour node is made. It gets
        // the argument that follows the flag, or an empty string when the flag comes last.
        int i = Array.IndexOf(args, "--guide-tour-clock");
        if (i >= 0)
        {
            FirstHourClock.Begin(from, dir, i + 1 < args.Length ? args[i + 1] : "");
            return;
        }
        // Made before any Shot or save copy writes into it.
        DirAccess.MakeDirRecursiveAbsolute(dir);
        // ProcessMode Always keeps _Process running while the tree is paused. Without it, the tour
        // would stop as soon as BookAtCamp opens the pause sheet.
        GuideTour tour = new()
        {
            Dir = dir,
            Whole = whole && !book,
            Race = race && !whole && !book,
            Book = book,
            ProcessMode = ProcessModeEnum.Always,
            Name = nameof(GuideTour),
        };
        // --guide-tour-read N is parsed with the invariant culture, so "1.5" reads the same under
        // any locale. Values below 0.5 clamp to 0.5 (0.2 gives 0.5), and an unparsable value
        // leaves the default of 1.
        int r = Array.IndexOf(args, "--guide-tour-read");
        if (
            r >= 0
            && r + 1 < args.Length
            && double.TryParse(
                args[r + 1],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var wait
            )
        )
        {
            tour.ReadWait = Math.Max(0.5, wait);
        }
        tour.Moves = !tour.Whole && !tour.Book && !tour.Race && Array.IndexOf(args, "--guide-tour-moves") >= 0;
        // The static handlers are attached before the node is in the tree, and _ExitTree detaches
        // them.
        Instance = tour;
        ChanseyLine.Shown += tour.OnLine;
        ChanseyBubble.Shown += tour.OnBubble;
        GuidebookToast.Showing += tour.OnToast;
        // The add is deferred to idle time, because Begin may run while the root is busy changing
        // its children.
        from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, tour);
        GD.Print("Tour: begins, stills in " + dir);
    }

    public override void _ExitTree()
    {
        // Unsubscribing stops the static events from calling a tour that has left the tree.
        ChanseyLine.Shown -= OnLine;
        ChanseyBubble.Shown -= OnBubble;
        GuidebookToast.Showing -= OnToast;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private ChanseyLine _line;
    private ChanseyBubble _bubble;

    /// <summary>
    /// Each handler only records the newest instance. A step consumes it by setting the field back
    /// to null once it has been shot and tapped.
    /// </summary>
    private void OnLine(ChanseyLine line) => _line = line;

    private void OnBubble(ChanseyBubble bubble) => _bubble = bubble;

    private void OnToast(GuidebookToast toast)
    {
        _toast = toast;
        _toastAt = _total;
    }

    /// <summary>
    /// Id of the keyword link tapped in BookCard; the Guidebook entry its card opens must equal it.
    /// </summary>
    private string _bookWord = "";
    /// <summary>
    /// Names the current case of _Process's switch; the tour starts on the title screen.
    /// </summary>
    private string _step = "title";
    /// <summary>
    /// _stage is the sub-step within a step. _clock counts seconds since the last Go or stage
    /// change, though many branches also reset or preset it. _total is never reset.
    /// </summary>
    private int _stage;
    private double _clock;
    private double _total;
    /// <summary>
    /// One-shot latches for CampStep and FirstRace. Each is set once and never cleared, so the
    /// action it guards happens at most once per run.
    /// </summary>
    private bool _fast;
    private bool _raced;
    private bool _followShot;
    private bool _handedBack;
    private bool _ended;
    private bool _movesDay;

    /// <summary>
    /// Switching the step also zeroes the stage and clock, so every step's timings count from its
    /// own start.
    /// </summary>
    private void Go(string step)
    {
        GD.Print("Tour: " + step);
        _step = step;
        _stage = 0;
        _clock = 0;
    }

    /// <summary>
    /// One-shot gate: fires only at the given stage once the given seconds have passed, then
    /// advances the stage and restarts the clock. Chained else-if calls therefore run in order;
    /// At(0, 1.2) then At(1, 0.4) fire 1.2 seconds in and 0.4 seconds after that.
    /// </summary>
    private bool At(int stage, double after)
    {
        if (_stage == stage && _clock >= after)
        {
            _stage++;
            _clock = 0;
            return true;
        }
        return false;
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        _total += delta;
        // Overall limit: after 1500 seconds in total, the tour fails wherever it is.
        if (_total > 1500)
        {
            Fail("ran out of time");
            return;
        }
        // Read fresh each frame, since pressed buttons swap the current scene.
        Node scene = GetTree().CurrentScene;
        switch (_step)
        {
            case "title":
                // On the menu, Enter is pressed 3 seconds in.
                if (scene is MenuScreen && At(0, 3))
                {
                    Press(Key.Enter);
                    Go("ask");
                }
                break;
            case "ask":
                // The prompt is searched for anywhere under the scene. If none appears within 6
                // seconds, the tour fails.
                GuideStart ask = Find<GuideStart>(scene);
                if (ask == null)
                {
                    if (_clock > 6)
                    {
                        Fail("the first launch asked nothing");
                    }
                    break;
                }
                // Each page is shot 1.4 seconds in. A page that is not yet asking is turned by a
                // tap on its face, and the clock is preset to 0.4, so the next page's shot comes
                // 1.0 seconds later.
                if (_stage == 0 && _clock > 1.4)
                {
                    Shot($"welcome-{ask.Page + 1}");
                    if (ask.Asking)
                    {
                        _stage = 1;
                        _clock = 0;
                    }
                    else
                    {
                        TapAt(Face(ask.Box));
                        _clock = 0.4;
                    }
                }
                else if (_stage == 1 && At(1, 0.3))
                {
                    // Taps the card OptionCard returns for true, 0.3 seconds after the asking page
                    // is shot.
                    Tap(ask.OptionCard(true));
                    Go("home");
                }
                break;
            case "home":
                if (!(scene is MenuScreen))
                {
                    break;
                }
                // Shoots the menu at 1.2 seconds, then presses Enter 0.4 seconds later.
                if (At(0, 1.2))
                {
                    Shot("home");
                }
                else if (At(1, 0.4))
                {
                    Press(Key.Enter);
                    Go("starter");
                }
                break;
            case "starter":
                // TipLine steps past any line first. While a line is up it keeps zeroing _clock,
                // so the stage timings below restart after the last line closes.
                if (!(scene is CareerStarterScreen pick) || TipLine(scene))
                {
                    break;
                }
                if (At(0, 2))
                {
                    // The tile is tapped at 2 seconds. One second later the still is taken and a
                    // CHOOSE button is tapped, and 1.6 seconds after that the tour moves on to
                    // setup.
                    Control tile = pick.Tile(Racer);
                    if (tile != null)
                    {
                        Tap(tile);
                    }
                    else
                    {
                        Fail("no starter tile for " + Racer);
                    }
                }
                else if (At(1, 1))
                {
                    Shot("starter");
                    // Any label starting "CHOOSE " matches, except exactly "CHOOSE A STARTER".
                    TapButton(scene, t => t.StartsWith("CHOOSE ", StringComparison.Ordinal) && t != "CHOOSE A STARTER");
                }
                else if (At(2, 1.6))
                {
                    TapButton(scene, t => t == "TO CAREER SETUP");
                    Go("setup");
                }
                break;
            case "setup":
                // A camp already current skips straight on. With Book, TipLine dismisses lines
                // with Esc instead of tapping them.
                if (scene is CareerCamp)
                {
                    Go("camp");
                }
                else if (!(scene is CareerSetupScreen) || TipLine(scene, Book))
                {
                    break;
                }
                else if (At(0, 3))
                {
                    // With Book, BookCard presses START CAREER itself, so the At(1, ...) branch
                    // below is never reached.
                    Shot("setup-locked");
                    if (Book)
                    {
                        Go("book-card");
                    }
                }
                else if (At(1, 0.5))
                {
                    TapButton(scene, t => t == "START CAREER");
                    Go("camp");
                }
                break;
            case "book-card":
                BookCard(scene);
                break;
            case "book":
                BookAtCamp(scene);
                break;
            case "camp":
                // Reaching the menu after the career has ended hands over to the Home tour's
                // lines.
                if (_ended && scene is MenuScreen)
                {
                    Go("home-tour");
                    break;
                }
                if (!(scene is CareerCamp camp))
                {
                    break;
                }
                Camp = camp;
                CampStep(camp);
                break;
            case "race":
                FirstRace(scene);
                break;
            case "moves":
                MovesTab(scene);
                break;
            case "shop":
                // Stage 0 waits up to 4 seconds for the shop. It is shot 1.4 seconds after it
                // appears, then Esc is pressed.
                CampShop shop = Find<CampShop>(scene);
                if (_stage == 0 && shop == null)
                {
                    if (_clock > 4)
                    {
                        Fail("the shop didn't open");
                    }
                }
                else if (At(0, 1.4))
                {
                    Shot("shop");
                    Press(Key.Escape);
                }
                else if (_stage == 1 && shop == null && _clock > 0.8)
                {
                    // Esc closed the shop: a line still up hands the beat back to camp,
                    // otherwise a second Esc opens the pause menu.
                    if (IsInstanceValid(_line))
                    {
                        Go("camp");
                    }
                    else
                    {
                        _stage = 2;
                        _clock = 0;
                        Press(Key.Escape);
                    }
                }
                else if (At(2, 1.2))
                {
                    // The Guidebook is opened directly rather than through the pause sheet.
                    // ShowTips is deferred to idle time, after the screen has been set up this
                    // frame.
                    Shot("pause");
                    GuidebookScreen book = GuidebookScreen.Show(null, null);
                    if (book == null)
                    {
                        Fail("the Guidebook didn't open");
                        break;
                    }
                    Callable.From(book.ShowTips).CallDeferred();
                }
                else if (At(3, 1.4))
                {
                    // Two Esc presses 0.6 seconds apart, then a return to camp 0.8 seconds later.
                    Shot("book-tips");
                    Press(Key.Escape);
                }
                else if (At(4, 0.6))
                {
                    Press(Key.Escape);
                }
                else if (At(5, 0.8))
                {
                    Go("camp");
                }
                break;
            case "home-tour":
                // Lines on the menu are shot and tapped once each has been up ReadWait seconds on
                // its own clock. A tap resets _clock, so the 15-second failure counts from the
                // last tap, not from the start of the step.
                if (scene is CareerSetupScreen)
                {
                    Go("after");
                }
                else if (!(scene is MenuScreen))
                {
                    break;
                }
                else if (IsInstanceValid(_line) && _line.IsInsideTree())
                {
                    if (_line.Clock < ReadWait)
                    {
                        break;
                    }
                    ChanseyLine step = _line;
                    _line = null;
                    Shot($"home-{step.Page + 1}");
                    // A waiting line with a Hole is tapped at the Hole's centre; any other line is
                    // tapped on its face.
                    if (step.Waiting && step.Hole is { } pointed)
                    {
                        TapAt(pointed.GetCenter());
                    }
                    else
                    {
                        TapBox(step);
                    }
                    _clock = 0;
                }
                else if (_clock > 15)
                {
                    Fail("no Home tour after career 1");
                }
                break;
            case "after":
                if (scene is not CareerSetupScreen)
                {
                    break;
                }
                // Stage 0 shows each line for at least 1.2 seconds, or ReadWait if longer. It ends
                // once no line is found, 1.6 seconds have passed, and "after" is in CareerGuide's
                // Met set.
                if (_stage == 0)
                {
                    if (IsInstanceValid(_line) && _line.IsInsideTree())
                    {
                        if (_line.Clock >= Math.Max(1.2, ReadWait))
                        {
                            ChanseyLine step = _line;
                            _line = null;
                            Shot($"setup-after-{step.Page + 1}");
                            TapBox(step);
                            _clock = 0;
                        }
                    }
                    else if (Find<ChanseyLine>(scene) == null && _clock > 1.6
                             && CareerGuide.Now.Met.Contains("after"))
                    {
                        _stage = 1;
                        _clock = 0;
                    }
                    else if (_clock > 8)
                    {
                        Fail("no line at the setup after career 1");
                    }
                }
                else if (At(1, 0.4))
                {
                    // 0.4 seconds later, the setup screen is shot and the tour ends with success.
                    Shot("setup-open");
                    Done();
                }
                break;
        }
    }

    /**
     * Step past the current page of a live line: tap where it points, tap its box, or Esc.
     * True while a line is up.
     */
    private bool TipLine(Node scene, bool escape = false)
    {
        // Returns false only when no ChanseyLine is under the scene. While one is, _clock is held
        // at 0 every frame.
        if (Find<ChanseyLine>(scene) == null)
        {
            return false;
        }
        _clock = 0;
        // Waits until the line from the event is in the tree and has been up 1 second on its own
        // clock. Until then the call still reports a line as up.
        if (!IsInstanceValid(_line) || !_line.IsInsideTree() || _line.Clock < 1)
        {
            return true;
        }
        ChanseyLine step = _line;
        _line = null;
        // Named by the line's key and its 1-based page, for example tip-key-2 for the second page.
        Shot($"tip-{step.Key}-{step.Page + 1}");
        if (escape)
        {
            Press(Key.Escape);
        }
        else if (step.Waiting && step.Hole is { } pointed)
        {
            TapAt(pointed.GetCenter());
        }
        else
        {
            TapBox(step);
        }
        return true;
    }

    /** Tap a line's box at its face area. */
    private void TapBox(ChanseyLine line)
    {
        TapAt(Face(line.Box));
    }

    /**
     * The campaign at camp: step past Chansey's lines, take the first race day on the
     * player's feet, hand the rest to the bot, and start over when the career is over.
     */
    private void CampStep(CareerCamp camp)
    {
        // When the run is over, its save is kept beside the stills.
        if (camp.TourRun.IsOver && !_ended)
        {
            _ended = true;
            string save = CareerFiles.ReadSave(CareerLaunch.Slot);
            if (save != null)
            {
                File.WriteAllText(Dir + "/guided-career.json", save);
            }
            GD.Print($"Tour: the career is over at turn {camp.TourRun.State.Turn}"
                     + $"; its save is {Dir}/guided-career.json");
        }
        if (IsInstanceValid(_line) && _line.IsInsideTree())
        {
            // A line needs 1 second on the step clock and ReadWait on its own clock before it is
            // shot.
            if (_clock < 1 || _line.Clock < ReadWait)
            {
                return;
            }
            ChanseyLine step = _line;
            _line = null;
            // Single-page lines are saved as guide-key; multi-page lines get -N for each page.
            Shot(step.PageCount > 1 ? $"guide-{step.Key}-{step.Page + 1}" : "guide-" + step.Key);
            // With Book, the training line diverts to the Guidebook walk. The player gets control,
            // Esc is pressed, and _toast is cleared, so only a toast shown after this point is
            // counted.
            if (Book && step.Key == "training")
            {
                camp.TourPlayer();
                Press(Key.Escape);
                _toast = null;
                Go("book");
                return;
            }
            if (step.Key == "training" && step.Page == 0 && !_raced)
            {
                // Training's first page: the player plays the first day by hand.
                camp.TourPlayer();
            }
            if (step.Key == "race-day" && !_raced)
            {
                // The run's first race is the tour's to play on the player's feet, not the bot's.
                camp.TourPlayer();
            }
            // Here a line with a Hole is tapped there whether or not it is Waiting, unlike in
            // TipLine and FirstRace.
            if (step.Hole is { } pointed)
            {
                TapAt(pointed.GetCenter());
            }
            else
            {
                TapBox(step);
            }
            if (step.Key == "shop")
            {
                Go("shop");
            }
            else if (step.Key == "race-day" && !_raced)
            {
                GD.Print($"Tour: the first race day, turn {camp.TourRun.State.Turn}: RACE from Chansey's line");
                Go("race");
                _stage = 1;
            }
            else
            {
                // Other lines only restart the clock, so the next line also gets its full second.
                _clock = 0;
            }
            return;
        }
        // Once turn 1 is trained and no line is up, the bot plays on to the first race day;
        // when that day comes, the player takes the race.
        if (!_raced && !_handedBack && !camp.TourPlaying && camp.TourRun.State.Turn >= 2
            && !camp.TourRaceDay && Find<ChanseyLine>(camp) == null)
        {
            _handedBack = true;
            GD.Print("Tour: turn 1 trained; the bot plays to the first race day");
            camp.TourBot(Policy, TurnDelay, 2, 1);
        }
        else if (!_raced && !camp.TourPlaying && camp.TourRaceDay
                 && Find<ChanseyLine>(camp) == null && _clock > 1)
        {
            GD.Print($"Tour: the first race day, turn {camp.TourRun.State.Turn}: the player takes it");
            Go("race");
            return;
        }
        // Nothing below runs while any line is under the camp.
        if (Find<ChanseyLine>(camp) != null)
        {
            return;
        }
        IReadOnlySet<string> met = CareerGuide.Now.Met;
        // With Moves, the bot plays on to the next race day, where the tour swaps a move in the paddock.
        if (Moves && _raced && met.Contains("moves"))
        {
            if (!_movesDay)
            {
                _movesDay = true;
                camp.TourBot(Policy, TurnDelay, 2, camp.TourRun.State.Turn);
            }
            else if (!camp.TourPlaying && camp.TourRaceDay && _clock > 1)
            {
                Go("moves");
            }
            return;
        }
        // Latched once the moves, catch and shop meetings are all in Met. Without Whole the tour
        // ends here; with Whole, TourPace(0.05) is set and the bot plays on.
        if (!_fast && met.Contains("moves") && met.Contains("catch") && met.Contains("shop"))
        {
            _fast = true;
            GD.Print($"Tour: the first meetings are past at turn {camp.TourRun.State.Turn}");
            if (!Whole)
            {
                Done();
                return;
            }
            camp.TourPace(0.05);
        }
        // Once the run is over and a visible NEW CAREER button is found, the end is shot and the
        // button tapped 3 seconds later. The stage is moved by hand here rather than through At.
        if (camp.TourRun.IsOver)
        {
            Button again = FindButton(GetTree().CurrentScene, t => t == "NEW CAREER");
            if (again != null)
            {
                if (_stage == 0)
                {
                    _stage = 1;
                    _clock = 0;
                }
                if (_stage == 1 && _clock > 3)
                {
                    Shot("end");
                    Tap(again);
                    Go("after");
                }
            }
        }
    }

    /**
     * The first race: the race tag at camp, Enter through the rivals and the paddock, a tap
     * on the player's row when the race bubble shows, the results, and back to camp for the bot.
     */
    private void FirstRace(Node scene)
    {
        // Same line handling as camp, but with a 1.2-second floor on the step clock and race-
        // still names.
        if (IsInstanceValid(_line) && _line.IsInsideTree())
        {
            if (_clock < 1.2 || _line.Clock < ReadWait)
            {
                return;
            }
            ChanseyLine step = _line;
            _line = null;
            Shot(step.PageCount > 1 ? $"race-{step.Key}-{step.Page + 1}" : "race-" + step.Key);
            if (step.Waiting && step.Hole is { } pointed)
            {
                TapAt(pointed.GetCenter());
            }
            else
            {
                TapBox(step);
            }
            _clock = 0;
            return;
        }
        if (Find<ChanseyLine>(scene) != null)
        {
            return;
        }
        switch (_stage)
        {
            case 0:
                // At camp, the race tag is tapped after 1 second.
                if (scene is CareerCamp camp && _clock > 1)
                {
                    Tap(camp.TourRaceTag);
                    _stage = 1;
                    _clock = 0;
                }
                break;
            case 1:
                // Enter is pressed once per second through each rival screen. The paddock is shot,
                // then Enter is pressed. Each press restarts the clock, so the 12-second failure
                // counts from the last press.
                if (Find<CareerRival>(scene) != null && _clock > 1)
                {
                    Press(Key.Enter);
                    _clock = 0;
                }
                else if (Find<CareerPaddock>(scene) != null && _clock > 1)
                {
                    Shot("race-paddock");
                    Press(Key.Enter);
                    _stage = 2;
                    _clock = 0;
                }
                else if (_clock > 12)
                {
                    Fail("the paddock didn't open");
                }
                break;
            case 2:
                // The race screen must appear within 20 seconds of leaving the paddock.
                if (scene is not CareerRaceScreen race)
                {
                    if (_clock > 20)
                    {
                        Fail("the race didn't start");
                    }
                    break;
                }
                // The bubble is shot after 0.8 seconds, or 0.8 × ReadWait when that is longer
                // (ReadWait 2 gives 1.6 seconds). Then the player's HUD row is tapped, if the view
                // and row exist.
                if (IsInstanceValid(_bubble) && _clock > Math.Max(0.8, ReadWait * 0.8))
                {
                    Shot("race-follow");
                    Control mine = race.View?.HudShown.Row(race.View.Yours);
                    if (mine != null)
                    {
                        Tap(mine);
                    }
                    _bubble = null;
                    _stage = 3;
                    _clock = 0;
                }
                else if (race.Finished && _clock > 3)
                {
                    _stage = 3;
                    _clock = 0;
                }
                break;
            case 3:
                if (scene is not CareerRaceScreen done)
                {
                    break;
                }
                // One still, taken 1.5 seconds into stage 3. After it, the clock is held at 0
                // until the race finishes, so the waits below count from the finish.
                if (!_followShot && _clock > 1.5)
                {
                    _followShot = true;
                    Shot("race-following");
                }
                if (!done.Finished)
                {
                    if (_followShot)
                    {
                        _clock = 0;
                    }
                    break;
                }
                // The results are shot 2.5 seconds after the finish once "results" is in Said.
                // With Moves, Enter comes after 8 seconds without that line; otherwise the tour
                // fails at 40 seconds.
                if (done.Finished && _clock > 2.5 && CareerGuide.Now.Said.Contains("results"))
                {
                    Shot("race-results-stats");
                    Press(Key.Enter);
                    _stage = 4;
                    _clock = 0;
                }
                else if (done.Finished && Moves && _clock > 8)
                {
                    // The tour's move beat comes later, in the paddock: move on from the
                    // results without waiting for their line.
                    Press(Key.Enter);
                    _stage = 4;
                    _clock = 0;
                }
                else if (done.Finished && _clock > 40)
                {
                    Fail("no line on the first race's results");
                }
                break;
            case 4:
                // At camp, waits 1.4 seconds, shoots the results, and presses Enter only when
                // ClockResults is set.
                if (scene is not CareerCamp after || _clock < 1.4)
                {
                    break;
                }
                Shot("race-results-camp");
                if (after.ClockResults != null)
                {
                    Press(Key.Enter);
                }
                // Marks the first race done; from here CampStep no longer gives the player control
                // for race lines.
                _raced = true;
                GD.Print($"Tour: the first race is over at turn {after.TourRun.State.Turn}; the bot takes camp");
                after.TourBot(Policy, TurnDelay, 2, -1);
                if (Race)
                {
                    _stage = 5;
                    _clock = 0;
                }
                else
                {
                    Go("camp");
                }
                break;
            // With Race, the tour ends shortly after the first race, the bot now at camp.
            case 5:
                // With Race, the tour exits 2 seconds after the bot is handed camp.
                if (_clock > 2)
                {
                    Done();
                }
                break;
        }
    }

    /**
     * The move beat: the race tag opens the paddock, the second slot row of its MOVES tab is
     * tapped, and a tap on the right edge of the first learned move swaps it in.
     */
    private void MovesTab(Node scene)
    {
        // Lines during the move beat are always tapped on their box face, even when they point at
        // a Hole.
        if (IsInstanceValid(_line) && _line.IsInsideTree())
        {
            if (_clock < 1 || _line.Clock < ReadWait)
            {
                return;
            }
            ChanseyLine step = _line;
            _line = null;
            Shot(step.PageCount > 1 ? $"moves-{step.Key}-{step.Page + 1}" : "moves-" + step.Key);
            TapBox(step);
            _clock = 0;
            return;
        }
        if (Find<ChanseyLine>(scene) != null)
        {
            return;
        }
        CareerPaddock pad = Find<CareerPaddock>(scene);
        switch (_stage)
        {
            case 0:
                if (scene is CareerCamp camp && _clock > 1)
                {
                    Tap(camp.TourRaceTag);
                    _stage = 1;
                    _clock = 0;
                }
                break;
            case 1:
                // Stage 1 waits 2 seconds once the paddock is found. Until then it taps the first
                // race-picker row, or presses Enter on a rival screen, once per second, and fails
                // after 12 seconds without progress.
                if (pad != null)
                {
                    if (_clock > 2)
                    {
                        _stage = 2;
                        _clock = 0;
                    }
                }
                else
                {
                    // The property pattern matches only a picker whose Rows list holds at least
                    // one row.
                    if (Find<CampRacePicker>(scene) is { Rows: { Count: > 0 } rows } && _clock > 1)
                    {
                        Tap(rows[0]);
                        _clock = 0;
                    }
                    else if (Find<CareerRival>(scene) != null && _clock > 1)
                    {
                        Press(Key.Enter);
                        _clock = 0;
                    }
                    else if (_clock > 12)
                    {
                        Fail("the paddock didn't open");
                    }
                }
                break;
            case 2:
                if (_clock <= 1)
                {
                    break;
                }
                // The paddock's MOVES walkthrough must already have been said; otherwise the tour
                // fails.
                if (!CareerGuide.Now.Said.Contains("pick-moves"))
                {
                    Fail("no walk through the MOVES tab");
                    break;
                }
                LoadoutPicker picker = pad?.Picker;
                if (picker == null || picker.SlotRows.Count < 2)
                {
                    Fail("the paddock has no MOVES tab");
                    break;
                }
                // When the second slot row needed a scroll, the clock is set to 0.7, so the check
                // reruns 0.3 seconds later once the scroll has settled.
                if (Reveal(picker.SlotRows[1]))
                {
                    _clock = 0.7;
                    break;
                }
                Shot("moves-tab");
                Tap(picker.SlotRows[1]);
                _stage = 3;
                _clock = 0;
                break;
            case 3:
                // The wait is 1.2 seconds, or 0.6 × ReadWait when longer: ReadWait 1 gives 1.2
                // seconds, and ReadWait 3 gives 1.8.
                if (_clock <= Math.Max(1.2, ReadWait * 0.6))
                {
                    break;
                }
                LoadoutPicker pickMove = pad?.Picker;
                if (pickMove == null || pickMove.Tiles.Count == 0)
                {
                    Fail("no learned move to swap in");
                    break;
                }
                // After a scroll, the clock is set 0.3 seconds short of the wait, so the tile is
                // checked again 0.3 seconds later.
                if (Reveal(pickMove.Tiles.Values.First()))
                {
                    _clock = Math.Max(1.2, ReadWait * 0.6) - 0.3;
                    break;
                }
                Shot("moves-picked");
                // The right-hand swatch is the Enter hint: a press there swaps the move in;
                // the rest of the tile inspects it.
                Control move = pickMove.Tiles.Values.First();
                // The tile's rect in viewport coordinates; the tap lands 5 pixels in from its
                // right edge, at mid height.
                Rect2 rect = move.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, move.Size);
                TapAt(new Vector2(rect.End.X - 5, rect.GetCenter().Y));
                _stage = 4;
                _clock = 0;
                break;
            case 4:
                // The swap is shot after the same wait, and the tour exits 1.5 seconds later.
                if (_clock > Math.Max(1.2, ReadWait * 0.6))
                {
                    Shot("moves-swapped");
                    _stage = 5;
                    _clock = 0;
                }
                break;
            case 5:
                if (_clock > 1.5)
                {
                    Done();
                }
                break;
        }
    }

    /**
     * The Guidebook from the setup: a keyword card, its Guidebook line, Esc back out of the
     * book, then the career starts.
     */
    private void BookCard(Node scene)
    {
        // Only links visible in the tree are candidates. The first one with id "focus" wins, then
        // the first whose id is in StatArgs, then the first link at all.
        if (At(0, 0.6))
        {
            // Focus first, then a stat, then any visible link.
            List<KeywordLink> links = FindAll<KeywordLink>(scene).Where(l => l.IsVisibleInTree()).ToList();
            KeywordLink link = links.FirstOrDefault(l => l.Id == "focus")
                               ?? links.FirstOrDefault(l => GuidebookIndex.StatArgs.Contains(l.Id))
                               ?? links.FirstOrDefault();
            if (link == null)
            {
                Fail("no keyword link on the setup");
                return;
            }
            _bookWord = link.Id;
            GD.Print("Tour: the setup's " + link.Id + " card");
            Tap(link);
        }
        else if (At(1, 1))
        {
            // One second later, the open card's Guidebook line is shot and tapped; a missing card
            // or line fails the tour.
            Button line = KeywordCards.Card?.GuidebookLine;
            if (line == null)
            {
                Fail("the card has no Guidebook line");
                return;
            }
            Shot("book-card");
            Tap(line);
        }
        else if (At(2, 1.4))
        {
            // The card's Guidebook line must open the book at the card's own word.
            if (GuidebookScreen.Current?.Entry != _bookWord)
            {
                Fail("the card's Guidebook line opened "
                     + (GuidebookScreen.Current?.Entry ?? "nothing") + ", not " + _bookWord);
                return;
            }
            GD.Print("Tour: the card's Guidebook line opened the book at " + _bookWord);
            Shot("book-from-card");
            Press(Key.Escape);
        }
        else if (At(3, 0.8))
        {
            // Esc closed the book: the tour starts the career.
            if (GuidebookScreen.Showing)
            {
                Fail("Esc didn't close the book");
                return;
            }
            TapButton(scene, t => t == "START CAREER");
            Go("camp");
        }
    }

    /**
     * The Guidebook from camp: the toast that names a new page, Esc to the pause sheet, Down
     * and Enter on its Guidebook row, two chips in the index, Down to turn the page, and Esc
     * back out.
     */
    private void BookAtCamp(Node scene)
    {
        // Only in stages 0 and 1, a line is shot after 1 second and tapped at the centre of its
        // Box, not at its face.
        if ((_stage == 0 || _stage == 1) && IsInstanceValid(_line) && _line.IsInsideTree())
        {
            if (_clock >= 1)
            {
                Shot("guide-" + _line.Key);
                Tap(_line.Box);
                _line = null;
                _clock = 0;
            }
            return;
        }
        switch (_stage)
        {
            case 0:
                // The toast is shot once 0.55 seconds of _total have passed since it showed. If no
                // toast arrives within 12 seconds, the tour fails.
                if (IsInstanceValid(_toast) && _total - _toastAt > 0.55)
                {
                    Shot("book-new");
                    GD.Print("Tour: the toast names " + _toast.First);
                    _stage = 1;
                    _clock = 0;
                }
                else if (_clock > 12)
                {
                    Fail("no New in the Guidebook card after turn 1's line");
                }
                break;
            case 1:
                if (_clock > 1.6)
                {
                    Press(Key.Escape);
                    _stage = 2;
                    _clock = 0;
                }
                break;
            case 2:
                if (_clock > 1.2)
                {
                    // Esc must have paused the tree. Otherwise the pause sheet is taken as not
                    // open, and the tour fails.
                    if (!GetTree().Paused)
                    {
                        Fail("Esc didn't open the pause sheet");
                        break;
                    }
                    Shot("book-pause");
                    // Down then Enter, 0.5 seconds apart, pick the sheet's row. 1.4 seconds later,
                    // the book must be open.
                    Press(Key.Down);
                    _stage = 3;
                    _clock = 0;
                }
                break;
            case 3:
                if (_clock > 0.5)
                {
                    Press(Key.Enter);
                    _stage = 4;
                    _clock = 0;
                }
                break;
            case 4:
                if (_clock > 1.4)
                {
                    GuidebookScreen book = GuidebookScreen.Current;
                    if (book == null)
                    {
                        Fail("the pause sheet's row didn't open the book");
                        break;
                    }
                    GD.Print("Tour: the book opens at " + book.Entry);
                    Shot("book-index");
                    // Two chips are tapped 0.9 seconds apart, each shot on the following stage.
                    TapChip(book, "energy");
                    _stage = 5;
                    _clock = 0;
                }
                break;
            case 5:
                if (_clock > 0.9)
                {
                    Shot("book-entry");
                    if (GuidebookScreen.Current is { } page1)
                    {
                        TapChip(page1, "running-style");
                    }
                    _stage = 6;
                    _clock = 0;
                }
                break;
            case 6:
                if (_clock > 0.9)
                {
                    Shot("book-locked");
                    // Down, 0.7 seconds later Esc, then the book must be closed before a last Esc.
                    Press(Key.Down);
                    _stage = 7;
                    _clock = 0;
                }
                break;
            case 7:
                if (_clock > 0.7)
                {
                    GD.Print("Tour: Down turned the page to " + GuidebookScreen.Current?.Entry);
                    Shot("book-keys");
                    Press(Key.Escape);
                    _stage = 8;
                    _clock = 0;
                }
                break;
            case 8:
                if (_clock > 0.9)
                {
                    if (GuidebookScreen.Showing)
                    {
                        Fail("Esc didn't close the book");
                        break;
                    }
                    Shot("book-back");
                    Press(Key.Escape);
                    _stage = 9;
                    _clock = 0;
                }
                break;
            case 9:
                if (_clock > 1)
                {
                    Done();
                }
                break;
        }
    }

    /** Tap a link chip on its page, paging the index over if the chip is below the fold. */
    private void TapChip(GuidebookScreen book, string id)
    {
        Control chip = book.Chip(id);
        if (chip == null)
        {
            Fail("no " + id + " in the index");
            return;
        }
        // A chip not wholly inside the index area is selected with Select(id, true) instead of
        // tapped. That call returns without a tap, and the caller moves on regardless.
        if (!book.IndexRect.Encloses(chip.GetGlobalRect()))
        {
            book.Select(id, true);
            return;
        }
        Tap(chip);
    }

    /** Every control of one kind reachable from the root, in tree order. */
    private static List<T> FindAll<T>(Node root) where T : Node
    {
        // Depth-first in pre-order, including the root itself; a null root gives an empty list.
        List<T> found = [];
        if (root == null)
        {
            return found;
        }
        if (root is T hit)
        {
            found.Add(hit);
        }
        foreach (Node child in root.GetChildren())
        {
            found.AddRange(FindAll<T>(child));
        }
        return found;
    }

    /**
     * Scroll a control into view in its nearest ScrollContainer, or say it did not need to.
     */
    private static bool Reveal(Control c)
    {
        // Walks up to the nearest ScrollContainer ancestor; without one, no scroll is possible and
        // false is returned.
        Node parent = c.GetParent();
        while (parent != null && parent is not ScrollContainer)
        {
            parent = parent.GetParent();
        }
        if (parent is not ScrollContainer scroll)
        {
            return false;
        }
        // A control that fits in the box needs no scroll; one at least as tall as the box can
        // never fit, so its middle on screen is enough.
        Rect2 view = scroll.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, scroll.Size);
        Rect2 rect = c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size);
        // For example, a 300-pixel row in a 200-pixel box counts as shown when its centre is
        // inside the box. A true return means a scroll was requested, and the caller waits a frame
        // or more before using the control.
        if (view.Encloses(rect) || (rect.Size.Y >= view.Size.Y && view.HasPoint(rect.GetCenter())))
        {
            return false;
        }
        scroll.EnsureControlVisible(c);
        return true;
    }

    private void Tap(Control c)
    {
        // Taps the centre of the control's rect, mapped to viewport coordinates by its canvas
        // transform.
        TapAt((c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size)).GetCenter());
    }

    /** The face area of a line: 40 pixels in from its left edge, halfway down. */
    private static Vector2 Face(Control box)
    {
        Rect2 rect = box.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, box.Size);
        // The box's rect mapped to viewport coordinates; the point is 40 pixels right of its left
        // edge, at mid height.
        return new(rect.Position.X + 40, rect.GetCenter().Y);
    }

    /** A real click: move the pointer (so hover states settle), then press and release. */
    private void TapAt(Vector2 at)
    {
        Viewport viewport = GetViewport();
        // The true argument marks the positions as already in the viewport's own coordinates, so
        // no window-to-viewport transform is applied.
        viewport.PushInput(new InputEventMouseMotion { Position = at, GlobalPosition = at }, true);
        viewport.PushInput(new InputEventMouseButton
        {
            Position = at,
            GlobalPosition = at,
            ButtonIndex = MouseButton.Left,
            Pressed = true,
            ButtonMask = MouseButtonMask.Left,
        }, true);
        // The release has no button mask, since no button is still held.
        viewport.PushInput(new InputEventMouseButton
        {
            Position = at,
            GlobalPosition = at,
            ButtonIndex = MouseButton.Left,
            Pressed = false,
        }, true);
    }

    private void Press(Key key)
    {
        Viewport viewport = GetViewport();
        // Both the logical and physical keycodes are set, so handlers reading either one match.
        viewport.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true }, true);
        viewport.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false }, true);
    }

    private void TapButton(Node root, Func<string, bool> text)
    {
        // A missing button fails the whole tour; FindButton alone returns null instead.
        Button button = FindButton(root, text);
        if (button != null)
        {
            Tap(button);
        }
        else
        {
            Fail("a button wasn't on the screen");
        }
    }

    /// <summary>
    /// Returns the first visible button in depth-first order whose Text passes the predicate. A
    /// hidden or non-matching button is skipped, but its children are still searched.
    /// </summary>
    private static Button FindButton(Node root, Func<string, bool> text)
    {
        if (root == null)
        {
            return null;
        }
        if (root is Button button && button.IsVisibleInTree() && text(button.Text))
        {
            return button;
        }
        foreach (Node child in root.GetChildren())
        {
            Button hit = FindButton(child, text);
            if (hit != null)
            {
                return hit;
            }
        }
        return null;
    }

    /// <summary>
    /// First node of the type, depth-first in pre-order; the root itself counts, and a null root
    /// gives null.
    /// </summary>
    private static T Find<T>(Node root) where T : Node
    {
        if (root == null)
        {
            return null;
        }
        if (root is T hit)
        {
            return hit;
        }
        foreach (Node child in root.GetChildren())
        {
            T found = Find<T>(child);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /** Save the stage's picture under the tour's own name, so the still is the caption. */
    private void Shot(string name)
    {
        // The skin key is part of the file name, so tours under different skins keep separate
        // stills.
        string path = $"{Dir}/tour-{CareerTheme.Skin.Key}-{name}.png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("Saved " + path);
    }

    private void Done()
    {
        GD.Print("Tour: done");
        // Processing stops at once, so no further step runs before the quit takes effect; the exit
        // code is 0.
        SetProcess(false);
        GetTree().Quit(0);
    }

    private void Fail(string why)
    {
        // The failure is logged with the step and reason, shot as failed-<step>, and the game
        // exits with code 1.
        GD.PrintErr($"Tour: failed at {_step} ({why})");
        Shot("failed-" + _step);
        SetProcess(false);
        GetTree().Quit(1);
    }
}
