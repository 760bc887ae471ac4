/*
 * Drives a first Career hour by itself and logs when each screen is reached. Begin parses the
 * options, builds the policy and the log, and adds the node under the tree root. Each frame,
 * _Process moves a string step (title, ask, home, starter, setup, camp, quit) forward, using a
 * stage counter and a seconds-since timer that Go and At reset. In the camp, Career first answers
 * a Chansey line, then lets Waiting answer any overlay, and only then asks the policy for an
 * action; Race handles race screens. Every answer is pushed input, every event becomes a JSON line
 * in clock.jsonl, and Fail screenshots and exits with code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

// A head for reading a first Career hour on the clock.
//
//   --gd-args="dir=/tmp/derby-clock,until=30,played=3"
//
// `until` ends the run once that turn is passed. `seed` pins the run, which
// then reads twice. `played` puts the machine in the shape of one that already
// knows the game.
//
// Every tap on the screens is a real mouse event pushed into the viewport, and
// every key a real key event; the policy's answers are read back the way the
// screens answer them.
public partial class FirstHourClock : Node
{
    /// <summary>
    /// Set in Begin and cleared in _ExitTree; while one clock is alive, a further Begin does
    /// nothing.
    /// </summary>
    public static FirstHourClock Instance { get; private set; }
    /// <summary>
    /// Null unless the options carry seed; the policy then gets 0.
    /// </summary>
    public static ulong? Seed { get; private set; }

    /// <summary>
    /// _t counts seconds since the clock started processing and stamps every log line and line
    /// time.
    /// </summary>
    double _t;
    /// <summary>
    /// Seconds in the current stage, or since Track saw a new overlay; most delays compare against
    /// it.
    /// </summary>
    double _since;
    /// <summary>
    /// How long the camp has stayed quiet, with no line, no overlay and an idle clock, before the
    /// policy gets a tick.
    /// </summary>
    double _idle;
    string _dir = "";
    string _racer = "charmander";
    int _until = 16;

    /// <summary>
    /// The step names the screen being worked; _stage counts progress inside it, and Go resets both
    /// it and _since.
    /// </summary>
    string _step = "title";
    int _stage;
    /// <summary>
    /// The newest line reported by ChanseyLine.Shown and the _t when it came; a line is answered
    /// only 0.4 s after that.
    /// </summary>
    ChanseyLine _line;
    double _lineAt;
    /// <summary>
    /// The overlay now being waited on; when Track sees a different node, _since restarts, so each
    /// overlay gets its own delay.
    /// </summary>
    Node _waitingOn;
    /// <summary>
    /// Per-race flags, reset when a race screen is first seen.
    /// </summary>
    bool _inRace, _raceShot, _raceLeft;
    double _raceFinished = -1;
    int _races;
    /// <summary>
    /// One-shot flags so each marked screenshot is taken once per run.
    /// </summary>
    bool _caught, _moved, _debutShot, _resultsShot;
    int _quitTurn;
    readonly HashSet<ulong> _seen = new();
    ICareerPolicy _bot;
    StreamWriter _log;

    // The only entry point. It's a node, not a card: it has to live through
    // every scene to set a clock down across all of them, and a child of the
    // viewport is the only thing that 's not itself one of the scenes.
    public static void Begin( Node from, string dir, string options )
    {
        if ( Instance != null ) return;
        DirAccess.MakeDirRecursiveAbsolute( dir );
        var clock = new FirstHourClock { _dir = dir, ProcessMode = ProcessModeEnum.Always, Name = "FirstHourClock" };

        // For example, "until=30,played=3" gives two pairs. Entries without '=' and keys not in
        // the switch are skipped, and a bad number throws from Parse.
        var parts = options.Split( ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries );
        foreach ( var part in parts )
        {
            // Splitting into at most two pieces keeps any later '=' inside the value.
            var kv = part.Split( '=', 2 );
            if ( kv.Length != 2 ) continue;
            switch ( kv[0] )
            {
                case "until": clock._until = int.Parse( kv[1], CultureInfo.InvariantCulture ); break;
                case "seed": Seed = ulong.Parse( kv[1], CultureInfo.InvariantCulture ); break;
                case "racer": clock._racer = kv[1]; break;
                case "played": PlayClock.Set( double.Parse( kv[1], CultureInfo.InvariantCulture ) ); break;
            }
        }

        Instance = clock;
        // The handler is removed again in _ExitTree, so a freed clock is not called.
        ChanseyLine.Shown += clock.OnLine;

        clock._bot = CareerPolicies.Get( "steady", Seed ?? 0 );
        // Overwrites any earlier log; AutoFlush puts each line on disk even if the process quits
        // right after.
        clock._log = new StreamWriter( dir + "/clock.jsonl", append: false ) { AutoFlush = true };
        // The add is deferred, so _Process first runs once the node is in the tree.
        from.GetTree().Root.CallDeferred( Node.MethodName.AddChild, clock );
        GD.Print( $"Clock: begins, until turn {clock._until}, seed {Seed?.ToString( CultureInfo.InvariantCulture ) ?? "new"}, log in {dir}" );
    }

    public override void _ExitTree()
    {
        ChanseyLine.Shown -= OnLine;
        _log?.Dispose();
        if ( ReferenceEquals( Instance, this ) ) Instance = null;
    }

    void OnLine( ChanseyLine line )
    {
        _line = line;
        _lineAt = _t;
    }

    void Log( string kind, string what = "", int turn = -1, int chars = 0 )
    {
        // Writes one JSON object per line with invariant formatting, so 12.5 s reads "12.500".
        // Only backslash and quote are escaped in what, so a"b becomes a\"b; kind is written as it
        // is.
        var rec = string.Create( CultureInfo.InvariantCulture,
            $"{{\"t\":{_t:0.000},\"kind\":\"{kind}\",\"turn\":{turn},\"chars\":{chars}," +
            $"\"what\":\"{what.Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" )}\"}}" );
        _log?.WriteLine( rec );
        GD.Print( $"Clock: {_t:0.0} {kind} {turn} {what}" );
    }

    void Go( string step ) { _step = step; _stage = 0; _since = 0; }
    /// <summary>
    /// Fires once per stage, when the stage matches and at least after seconds have passed. It then
    /// advances the stage and restarts the timer, so At(0,0.8) and then At(1,0.3) need 0.8 s and
    /// another 0.3 s.
    /// </summary>
    bool At( int stage, double after ) { if ( _stage != stage || _since < after ) return false; _stage++; _since = 0; return true; }

    public override void _Process( double delta )
    {
        _t += delta;
        _since += delta;
        // A hard cap, so a run that is stuck cannot go on past two hours.
        if ( _t > 7200 ) { Fail( "ran past two hours" ); return; }

        var scene = GetTree().CurrentScene;
        switch ( _step )
        {
            case "title":
                if ( scene is MenuScreen && At( 0, 0.5 ) )
                {
                    Log( "title", "title" );
                    Press( Key.Enter );
                    Go( "ask" );
                }
                break;
            case "ask":
            {
                var ask = Find<GuideStart>( scene );
                // If no GuideStart appears within 8 s of the title's Enter, the run fails.
                if ( ask == null ) { if ( _since > 8 ) Fail( "the first launch asked nothing" ); return; }
                // After 2 s, a card that is not yet asking has its box tapped near the left edge,
                // and the 2 s wait starts again until the question is up.
                if ( _stage == 0 && _since > 2 )
                {
                    if ( ask.Asking )
                    {
                        Log( "ask", "the first launch's welcome and question" );
                        _stage = 1;
                    }
                    else
                    {
                        TapAt( Face( ask.Box ) );
                        _since = 0;
                    }
                    return;
                }
                if ( !At( 1, 0.5 ) ) return;
                Tap( ask.OptionCard( true ) );
                Go( "home" );
                break;
            }
            case "home":
                // The card frees itself after the fade, so this is where the
                // menu is actually back: waiting on the terms alone would type
                // the title's Enter into a card that is about to be gone.
                if ( scene is MenuScreen && Find<GuideStart>( scene ) == null && At( 0, 0.6 ) )
                {
                    Log( "home", "Home" );
                    Press( Key.Enter );
                    Go( "starter" );
                }
                break;
            case "starter":
            {
                // Any Chansey line is answered before the starter stages run, and each stage's
                // delay counts from when the line closes.
                if ( scene is not CareerStarterScreen starter || LineUp( scene ) ) return;
                if ( At( 0, 0.8 ) )
                {
                    Log( "starter", "the starter pick" );
                    // At has already moved the stage on, so the next frames go to the CHOOSE
                    // button; a missing tile fails the run instead.
                    var tile = starter.Tile( _racer );
                    if ( tile != null ) { Tap( tile ); break; }
                    Fail( "no starter tile for " + _racer );
                }
                else if ( At( 1, 0.3 ) )
                {
                    // Taps the confirming CHOOSE button and skips the heading, which also starts
                    // with CHOOSE.
                    TapButton( scene, t => t.StartsWith( "CHOOSE ", StringComparison.Ordinal ) && t != "CHOOSE A STARTER" );
                }
                else if ( _stage == 2 )
                {
                    var after = FindButton( scene, t => t == "TO CAREER SETUP" );
                    if ( after == null || _since <= 0.3 ) return;
                    Tap( after );
                    Go( "setup" );
                }
                break;
            }
            case "setup":
                // If the camp comes up without a setup screen, the step moves on at once.
                if ( scene is CareerCamp ) { Go( "camp" ); break; }
                if ( scene is not CareerSetupScreen || LineUp( scene ) || !At( 0, 0.8 ) ) return;
                Log( "setup", "the setup" );
                TapButton( scene, t => t == "START CAREER" );
                Go( "camp" );
                break;
            case "camp":
                Career( scene );
                break;
            case "quit":
                Quit();
                break;
        }
    }

    // A Chansey line winds in or out: it waits, and it gets pressed once.
    bool LineUp( Node scene )
    {
        // While any line is present, _since stays at 0. Enter is pressed once for each line
        // announced through OnLine, 0.4 s after it came, and clearing _line keeps the press from
        // repeating.
        if ( Find<ChanseyLine>( scene ) == null ) return false;
        _since = 0;
        if ( _line == null || !GodotObject.IsInstanceValid( _line ) || !_line.IsInsideTree() || _t - _lineAt < 0.4 ) return true;
        var said = _line;
        _line = null;
        // The page is logged counting from 1.
        Log( "chansey", $"{said.Key}-{said.Page + 1}", chars: said.Current.Text.Length );
        Press( Key.Enter );
        return true;
    }

    void Career( Node scene )
    {
        if ( scene is CareerRaceScreen race ) { Race( race ); return; }
        // Leaving the race screen re-arms _inRace, so the next race screen counts as a new race.
        _inRace = false;

        if ( scene is not CareerCamp camp ) return;
        var run = camp.TourRun;

        // While a line is up the evening stops.
        if ( _line != null && GodotObject.IsInstanceValid( _line ) && _line.IsInsideTree() )
        {
            if ( _t - _lineAt < 0.4 ) return;
            var said = _line;
            _line = null;
            Log( "chansey", said.Key, turn: run.State.Turn, chars: said.Current.Text.Length );
            // The first "moves" line marks and screenshots first-move.
            if ( said.Key == "moves" && !_moved )
            {
                _moved = true;
                Log( "mark", "first-move", run.State.Turn );
                Shot( "first-move" );
            }
            Press( Key.Enter );
            _idle = 0;
            return;
        }

        // Any overlay or a busy camp clock resets _idle, so the policy only acts after 0.25 s of
        // quiet in a row.
        if ( Waiting( camp, run ) ) { _idle = 0; return; }
        if ( !camp.ClockIdle ) { _idle = 0; return; }

        // Settled for a real stretch: this is the camp, and the policy has
        // a tick.
        _idle += GetProcessDeltaTime();
        if ( _idle < 0.25 ) return;
        _idle = 0;

        // The run ends at the first quiet camp whose turn is past until; with until=16, that is
        // turn 17.
        if ( run.State.Turn > _until ) { Log( "end", $"turn {run.State.Turn}", run.State.Turn ); _quitTurn = run.State.Turn; Go( "quit" ); return; }

        // Purchases happen before the choice, so the preview already reflects them.
        var bought = camp.ClockBuy( _bot );
        if ( bought.Count > 0 ) Log( "shop", string.Join( " ", bought.Select( b => b.Key ) ), run.State.Turn );

        var preview = camp.ClockPreview;
        var choice = _bot.Choose( run, preview );
        // For example, options holding one race and nothing else give race-turn; two races, or
        // training plus a race, give race-pick; anything that is not a race gives choice.
        var label = choice.Kind != ActionKind.Race
            ? "choice"
            : preview.Options.Count( o => o.Action.Kind == ActionKind.Race ) <= 1 && !preview.Options.Any( o => o.Action.Kind != ActionKind.Race )
                ? "race-turn"
                : "race-pick";
        Log( label, choice.ToString(), run.State.Turn );
        camp.ClockPlay( choice );
    }

    // What the camp is on and which of its face the guide answers.
    bool Waiting( CareerCamp camp, CareerRun run )
    {
        // Overlays are checked in a fixed order, and the first one found is answered. Returning
        // true holds back the policy for this frame.
        if ( Find<CampShop>( camp ) is { } shop )
        {
            Track( shop );
            // The shop stays up for 1 s and is then left with Escape.
            if ( _since < 1.0 ) return true;
            Log( "shop-look", turn: run.State.Turn );
            Press( Key.Escape );
            _waitingOn = null;
            return true;
        }

        // FindAll walks the tree depth-first, so this takes the last visible dialogue in tree
        // order.
        if ( FindAll<CampDialogue>( camp ).LastOrDefault( d => d.IsInsideTree() && d.IsVisibleInTree() ) is { } dialogue )
        {
            Track( dialogue );
            if ( _since < 0.05 ) return true;
            if ( dialogue.WaitingForChoice )
            {
                var offer = run.PendingEvent;
                // The answer is clamped into range, so 5 with three choices becomes 2 and presses
                // Key3; with no pending event, Key1 is pressed.
                var answer = offer != null ? Math.Clamp( _bot.AnswerEvent( run, offer ), 0, offer.Choices.Count - 1 ) : 0;
                // Events, evolutions, catches and results are logged against the turn before the
                // current one.
                Log( "event-ask", run.PendingEvent?.Key ?? "", run.State.Turn - 1, run.PendingEvent?.Text.Length ?? 0 );
                Press( Key.Key1 + answer );
                _waitingOn = null;
            }
            else if ( dialogue.WaitingToClose )
            {
                Log( Find<EvolutionScene>( camp ) != null ? "evolve" : "event-say", "", run.State.Turn - 1 );
                Press( Key.Enter );
                _waitingOn = null;
            }
            return true;
        }

        // An evolution with no dialogue showing is only waited out.
        if ( Find<EvolutionScene>( camp ) != null ) { Track(Find<EvolutionScene>( camp ) ); return true; }

        if ( Find<CampCatch>( camp ) is { } caught )
        {
            Track( caught );
            if ( !caught.CanClose ) return true;
            if ( caught.Caught && !_caught ) { _caught = true; Log( "mark", "first-catch", run.State.Turn - 1 ); Shot( "first-catch" ); }
            Log( "catch", caught.Caught ? "caught" : "missed", run.State.Turn - 1 );
            Press( Key.Enter );
            _waitingOn = null;
            return true;
        }

        if ( camp.ClockResults is { } results )
        {
            Track( results );
            if ( _since < 0.6 ) return true;
            // Only the first race's results get a screenshot.
            if ( _races == 1 && !_resultsShot ) { _resultsShot = true; Shot( "first-race-results" ); }
            Log( "results", turn: run.State.Turn - 1 );
            var offer = run.RetryOffer;
            // Retry is only considered when the run offers one and the policy agrees; otherwise
            // Enter moves on.
            if ( offer != null && _bot.Retries( run, offer ) ) results.Retry();
            else Press( Key.Enter );
            _waitingOn = null;
            return true;
        }

        if ( Find<CareerRival>( camp ) is { } rival )
        {
            Track( rival );
            if ( _since < 0.6 ) return true;
            Log( "rival-card", turn: run.State.Turn );
            Press( Key.Enter );
            _waitingOn = null;
            return true;
        }

        if ( Find<CareerPaddock>( camp ) is { } paddock )
        {
            Track( paddock );
            if ( _since < 0.6 ) return true;
            Log( "paddock", paddock.RaceKey, run.State.Turn );
            // The debut mark is for the first paddock whose race is a goal race on this turn.
            if ( !_debutShot && run.Content.RacesOn( run.State.Turn ).Any( r => r.Goal && r.Key == paddock.RaceKey ) )
            {
                _debutShot = true;
                Log( "mark", "debut-paddock", run.State.Turn );
                Shot( "debut-paddock" );
            }
            Press( Key.Enter );
            _waitingOn = null;
            return true;
        }

        if ( Find<CampHook>( camp ) is { } hook )
        {
            Track( hook );
            if ( _since < 0.9 ) return true; // readable before it's left
            Log( "mark", "hook-timed", run.State.Turn );
            Shot( "hook-timed" );
            Log( "hook-timed", hook.Summary, run.State.Turn );
            Press( Key.Enter );
            _waitingOn = null;
            return true;
        }

        return false;
    }

    // The pause sheet is reached by Escape and has a real Quit game.
    void Quit()
    {
        // Stage 0 presses Escape after 0.3 s. Stage 1 taps the visible Quit game card after 0.6 s.
        // Stage 2 waits 1.2 s for the hook, screenshots it and taps its quit button. Stage 3 fails
        // if the game is still running after 3 s.
        var menu = Find<MenuOverlay>( GetTree().Root );
        if ( At( 0, 0.3 ) ) { Press( Key.Escape ); return; }
        if ( _stage == 1 )
        {
            var quit = FindAll<MenuCard>( menu ).FirstOrDefault( c => c.IsVisibleInTree() && FindAll<Label>( c ).Any( l => string.Equals( l.Text, "Quit game", StringComparison.OrdinalIgnoreCase ) ) );
            if ( quit == null ) { if ( _since > 5 ) Fail( "the pause sheet has no Quit game" ); return; }
            if ( _since < 0.6 ) return;
            Log( "quit", "the pause menu's Quit game", _quitTurn );
            Tap( quit );
            _stage++;
            _since = 0;
            return;
        }
        if ( _stage == 3 )
        {
            if ( _since > 3.0 ) Fail( "QUIT didn't quit the game" );
            return;
        }
        // Reached only in stage 2; the hook has to appear inside the menu overlay within 5 s.
        if ( Find<CampHook>( menu ) is not { } hook ) { if ( _since > 5 ) Fail( "the quit asked without the hook" ); return; }
        if ( _since < 1.2 ) return;
        _stage++;
        _since = 0;
        Log( "mark", "hook", _quitTurn );
        Shot( "hook" );
        Log( "hook", hook.Summary, _quitTurn );
        GD.Print( "Clock: done" );
        _log?.Flush();
        // The button is matched against the upper-cased "hook.quit" text.
        TapButton( hook, t => t == GameText.Get( "hook.quit" ).ToUpperInvariant() );
    }

    // A race runs to its end on the game's own clock, then its result sheet
    // is answered.
    void Race( CareerRaceScreen race )
    {
        // Lines over a race are answered the same way as in the camp.
        if ( _line != null && GodotObject.IsInstanceValid( _line ) && _line.IsInsideTree() )
        {
            if ( _t - _lineAt < 0.4 ) return;
            var said = _line;
            _line = null;
            Log( "chansey", said.Key, race.Day?.Report.Turn ?? -1, said.Current.Text.Length );
            Press( Key.Enter );
            return;
        }
        // Nothing else happens while any line is still in the race screen, even one already
        // pressed.
        if ( Find<ChanseyLine>( race ) != null ) return;

        // Runs on the first frame of each race screen; it counts the race and resets its flags.
        if ( !_inRace )
        {
            _inRace = true;
            _raceShot = _raceLeft = false;
            _raceFinished = -1;
            _races++;
            var day = race.Day;
            Log( "race-start", day?.Race.Name ?? "", day?.Report.Turn ?? -1 );
        }
        if ( !race.Finished || _raceLeft ) return;

        if ( _raceFinished < 0 )
        {
            _raceFinished = _t;
            var day = race.Day;
            var rival = day.Preview.Rival;
            // Placings are searched for rival.Index + 1, and the position found is turned into a
            // 1-based rank. With index 2 and placings [3,1,2], the rank is 1; with no rival or no
            // match, it is 0 and left out.
            var rank = rival == null ? 0 : Array.IndexOf( day.Result.Placings, rival.Index + 1 ) + 1;
            Log( "race-end", $"{day.Race.Name}: {day.Placing}{( rank > 0 ? $", rival {rank}" : "" )}", day.Report.Turn );
            if ( _races == 1 ) Log( "mark", "first-race", day.Report.Turn );
        }
        // The first race's result is captured at 1.2 s, and the sheet is left at 1.4 s.
        if ( _races == 1 && !_raceShot && _t - _raceFinished >= 1.2 ) { _raceShot = true; Shot( "first-race-result" ); }
        if ( _t - _raceFinished < 1.4 ) return;

        _raceLeft = true;
        Log( "race-result", "", race.Day.Report.Turn );
        // A retry needs the card to allow it, an offer on the run, and the policy's consent.
        if ( race.Card is { CanRetry: true } card && race.Run is { } run && run.RetryOffer is { } offer && _bot.Retries( run, offer ) )
        {
            card.Retry();
        }
        // When the bot declines an open retry, the sheet is closed directly.
        else if ( race.Card is { SavingRetry: true } card2 ) card2.Close();
        else Press( Key.Enter );
    }

    // -- taps ------------------------------------------------------------------
    void Track( Node n ) { if ( !ReferenceEquals( _waitingOn, n ) ) { _waitingOn = n; _since = 0; } }

    void Tap( Control c )
    {
        // The control's rect is taken in canvas coordinates so its center matches the pushed mouse
        // position.
        var rect = c.GetGlobalTransformWithCanvas() * new Rect2( Vector2.Zero, c.Size );
        TapAt( rect.GetCenter() );
    }

    // A point on the box's face, a little in from its left edge.
    static Vector2 Face( Control box )
    {
        var rect = box.GetGlobalTransformWithCanvas() * new Rect2( Vector2.Zero, box.Size );
        // 40 px in from the left edge, at the vertical middle.
        return new Vector2( rect.Position.X + 40, rect.GetCenter().Y );
    }

    void TapAt( Vector2 at )
    {
        var vp = GetViewport();
        // Motion comes before the press so hover is set first, then press and release follow in
        // the same frame.
        vp.PushInput( new InputEventMouseMotion { Position = at, GlobalPosition = at }, true );
        vp.PushInput( new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = MouseButton.Left, Pressed = true, ButtonMask = MouseButtonMask.Left }, true );
        vp.PushInput( new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = MouseButton.Left, Pressed = false }, true );
    }

    void Press( Key key )
    {
        var vp = GetViewport();
        // Press and release go in together, so each key counts as one tap.
        vp.PushInput( new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true }, true );
        vp.PushInput( new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false }, true );
    }

    void TapButton( Node root, Func<string, bool> text )
    {
        // A missing button ends the whole run through Fail.
        if ( FindButton( root, text ) is { } b ) Tap( b ); else Fail( "a button wasn't on the screen" );
    }

    static Button FindButton( Node root, Func<string, bool> text )
    {
        if ( root == null ) return null;
        // Depth-first, returning the first visible button whose text passes the test.
        if ( root is Button b && b.IsVisibleInTree() && text( b.Text ) ) return b;
        foreach ( var child in root.GetChildren() ) { var f = FindButton( child, text ); if ( f != null ) return f; }
        return null;
    }

    static T Find<T>( Node root ) where T : Node
    {
        if ( root == null ) return null;
        // The root itself counts, and the search is pre-order depth-first, so the shallowest match
        // on the leftmost branch wins.
        if ( root is T t ) return t;
        foreach ( var child in root.GetChildren() ) { var f = Find<T>( child ); if ( f != null ) return f; }
        return null;
    }

    static List<T> FindAll<T>( Node root ) where T : Node
    {
        var list = new List<T>();
        if ( root == null ) return list;
        if ( root is T t ) list.Add( t );
        foreach ( var child in root.GetChildren() ) list.AddRange( FindAll<T>( child ) );
        return list;
    }

    void Shot( string name )
    {
        // The file name carries the current skin's key, so runs with different skins keep separate
        // pictures.
        var path = $"{_dir}/clock-{CareerTheme.Skin.Key}-{name}.png";
        GetViewport().GetTexture().GetImage().SavePng( path );
        GD.Print( "Saved " + path );
    }

    void Fail( string why )
    {
        GD.PrintErr( $"Clock: failed at {_step} ({why})" );
        Log( "failed", why );
        Shot( "failed-" + _step );
        // Processing stops, so no step runs again before the tree quits with exit code 1.
        SetProcess( false );
        GetTree().Quit( 1 );
    }
}
