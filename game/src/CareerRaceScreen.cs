using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Watching your racer in the career: the race, with your racer the one you follow, the placing,
/// and the results card with what you won.
/// </summary>
public partial class CareerRaceScreen : Node
{
    public const double AutoLeave = 2.6;

    private CareerSession _s;
    private RaceView _view;
    private CareerRacePlate _plate;
    private double _resultsAt;
    private double _shownFor = -1.0;
    private readonly Queue<double> _shots = new();
    private bool _resultsShot, _left;
    private CareerRaceResults _card;
    public CareerRaceResults Card => _card is { Visible: true } c && GodotObject.IsInstanceValid(c) ? c : null;

    private void Skip()
    {
        // If the card is up, or a recap moment is playing, Enter does something else first. Only a
        // plain race gets seeked.
        if (_left || _view is null || _view.Building) return; //still building: wait a beat
        if (_card is { Visible: true }) return; //the results are up: their own buttons close them
        if (_view.HudShown.WatchingMoment) { _view.HudShown.BackFromMoment(); return; }
        if (_view.Holding || _view.Time >= _resultsAt) return; //held, or already at the results
        // Seeking while paused would leave the results frozen, so the race is unpaused first.
        if (_view.Paused) _view.TogglePause();
        _view.Seek(_resultsAt); //straight to the results, whether watching or waiting on a frame
    }

    /// <summary>
    /// The window theme is put back when the screen leaves the tree, whichever way it leaves.
    /// </summary>
    public override void _ExitTree() => CareerTheme.Restore(_window);

    private (bool, int, int) _window;

    public bool Finished => _plate is { Finished: true };
    public RaceView View => _view;
    public RaceDay Day => _s?.Day;
    public CareerRun Run => _s?.Run;

    public override void _Ready()
    {
        _window = CareerTheme.UseWindow(this);
        var session = CareerLaunch.TakeRace();
        // With no race handed over there is nothing to show, so the screen goes back to camp. The
        // change is deferred because the scene can't be swapped while it is still readying.
        if (session is null) { GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://scenes/CareerCamp.tscn"); return; }
        _s = session;
        var day = _s.Day;
        var finals = day.Race.Key is "finals-qualifier" or "finals-semi-final" or "finals" ? day.Race.Key : null;
        _view = new RaceView
        {
            Handover = new RaceHandover(day.Setup, _s.Look, GameText.Get("career.results.continue"),
                Leave, day.Result, 0,
                Changes: Changes, TrainAt: TrainAt, Occasion: finals),
            //A race the bot plays opens straight on the replay; a watched one keeps the handover.
            Opening = _s.Policy is not null ? false : null,
        };
        AddChild(_view);
        if (_view.Building) _view.Built += () =>
        {
            // The view can still be building when Built fires. In that case the race can't be
            // shown, so the screen leaves instead of watching.
            if (_view.Building) Leave();
            else Watch(day);
        };
        else Watch(day);
    }

    //Whether a kind of choice changes anything: moves only once more are learned than the loadout holds, skills never.
    private bool Changes(string kind) =>
        kind == "move" ? _s.Run.LearnsMoves && _s.Run.LearnedMoves.Count > _s.Run.LoadoutSize
        : kind == "skill" ? false : true;
    //The facility that trains a stat, as it is shown.
    private string TrainAt(int stat) =>
        _s.Run.Content.Rules.Facilities.FirstOrDefault(f => (int)f.Stat == stat) is { } facility
            ? CareerShown.Shown(facility) : null;

    private void Watch(RaceDay day)
    {
        _view.SetSpeed(_s.Speed); //the speed kept across the career's races
        //The paddock's favourites from the ratings, where the view has a start to show them.
        if (_view.Start is { } start)
        {
            // Your rating comes first, so index 0 lines up with start.Racer = 0.
            var ratings = new[] { day.Preview.Rating }.Concat(day.Preview.Rivals.Select(r => r.Rating)).ToArray();
            start.Racer = 0;
            start.Yours = true;
            start.Favourites = ratings.Select((_, i) => Paddocks.Favourite(ratings, i)).ToArray();
        }

        //The named rival in the race (the one right after yours).
        var namedIndex = day.Preview.Rivals.ToList().FindIndex(r => r is { Named: not null, Regular: null });
        var named = namedIndex >= 0 ? day.Preview.Rivals[namedIndex].Named : null;
        // The rival is marked only when its shifted index exists among the race's racers.
        if (named != null && (namedIndex + 1) < _view.Result.Racers.Length)
        {
            if (_view.Start is { } rivalStart)
            {
                rivalStart.Rival = namedIndex + 1;
                rivalStart.RivalName = named;
            }
            _view.HudShown.MarkRival(namedIndex + 1, named);
        }

        GD.Print($"Career race: {day.Race.Name} (turn {day.Report.Turn}), {day.Racer.Species.Name} finishes {CareerRun.Ordinal(day.Placing)}");

        var result = _view.Result;
        // Results come four seconds after the third finisher, or the last one when fewer than
        // three race, but never past the end of the replay. For example, a third finish at 41.0 in
        // a 60.0 race gives 45.0, and a third finish at 58.0 gives 59.95.
        _resultsAt = Math.Min(result.FinishTimes[result.Placings[Math.Min(2, result.Placings.Length - 1)]].ToDouble() + 4.0,
            _view.Duration - 0.05);
        // Shots are taken in time order because only the head of the queue is checked each frame.
        foreach (var t in _s.Shots.OrderBy(t => t)) _shots.Enqueue(t);
        if (_s.ShotDir != null) DirAccess.MakeDirRecursiveAbsolute(_s.ShotDir);

        _plate = new CareerRacePlate { Day = day, View = _view, Run = _s.Run };
        _plate.Leave += Skip;
        AddChild(_plate);
        _view.OwnResults = ShowCard; //the card clears when the HUD is told to show

        if (CampSound.Current is null) AddChild(new CampSound());
    }

    private void ShowCard(bool show)
    {
        // After leaving, the HUD can still call in, and no card should be built or shown then.
        if (_left) return;
        _view.OwnResultsUp = show;
        if (!show) { _card?.Conceal(); return; }
        // The card is built once and then hidden or revealed, so its handlers and state carry
        // across rewatches.
        if (_card is not null) { _card.Reveal(); return; }
        CareerTheme.Use(CareerSkins.Get(UiTheme.Skin.Key));
        // Layer 15 keeps the card above the race view's own layers.
        var layer = new CanvasLayer { Layer = 15 };
        AddChild(layer);
        // The root ignores the mouse, so only the card itself catches clicks and the race
        // underneath still gets the rest.
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(root);
        var card = _card = new CareerRaceResults { Day = _s.Day, Run = _s.Run, View = _view, Changes = Changes, TrainAt = TrainAt };
        // Closing records that the results were seen before leaving, so the next screen can tell a
        // closed card from a skip.
        card.Closed += () => { _s.ResultsShown = true; Leave(); };
        card.Retried += () =>
        {
            _s.Retry = true;
            // Leave only runs once, so the curtain is dropped before it.
            LoadingCurtain.Drop(this, CareerShown.Shown(_s.Day.Race), null); //set the fight again on a covered screen
            Leave();
        };
        card.WatchAgain += () => _view.Restart(); //watch it again: back to the start
        card.WatchMoment += m => _view.HudShown.WatchMoment(m); //a recap moment plays back through the race HUD
        root.AddChild(card);
    }

    private void Leave()
    {
        // Closing, retrying, the bot and a failed build can all call Leave. Only the first call
        // hands the session on.
        if (_left) return;
        _left = true;
        //The look goes along, so the next screen matches this one.
        _s.Look = UiTheme.Skin.Key;
        CareerLaunch.FromRace(this, _s);
    }

    public override void _Process(double delta)
    {
        if (_view is null || _plate is null || _left) return;
        _plate.Finished = _view.Time >= _resultsAt;
        // The first finished frame starts the count at zero, so the delta of the frame that
        // crossed the line is not counted.
        if (_plate.Finished) _shownFor = _shownFor < 0 ? 0 : _shownFor + delta;
        GuideRace();

        if (_s.ShotDir != null)
        {
            // A shot timed past the end of the race is taken at the end. Otherwise it would never
            // fire, the queue would never empty, and the bot would never leave.
            if (_shots.Count > 0 && _view.Time >= Math.Min(_shots.Peek(), _view.Duration))
                Shot($"{_shots.Dequeue():000}s");
            else if (!_resultsShot && _shownFor >= 1.2)
            {
                _resultsShot = true;
                Shot("results");
            }
        }

        // The bot waits until the card has been up for AutoLeave seconds, every queued shot has
        // been taken, and the results still exists when shots are on. Leaving earlier would drop
        // those files.
        if (_s.Policy is not null && _shownFor >= AutoLeave && _shots.Count == 0 && (_s.ShotDir is null || _resultsShot))
            BotLeaves();
    }

    //The bot's choice at the card: take a retry on offer when its policy wants one, otherwise move on.
    private void BotLeaves()
    {
        var card = Card;
        // If the card never came up, the bot simply moves on.
        if (card is null) { Leave(); return; }
        if (card.CanRetry && _s.Run.RetryOffer is { } offer && _s.Policy.Retries(_s.Run, offer))
            card.Retry();
        else card.Close();
    }

    private void Shot(string what)
    {
        var file = $"{_s.ShotDir}/career-{UiTheme.Skin.Key}-race-t{_s.Day.Report.Turn:00}-{what}.png";
        GetViewport().GetTexture().GetImage().SavePng(file);
        GD.Print($"Saved {file}");
        CareerMeasure.Still(this, file);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Enter is left to the card while it is visible, so it can't seek a race that is already
        // over.
        if (e is InputEventKey { Pressed: true, Echo: false } and
            { Keycode: Key.Enter or Key.KpEnter } && _card is not { Visible: true }) Skip();
    }

    private int? _guideFinished;
    private bool _guideRead, _followTried, _resultsTried, _signatureTried, _signatureLooked;
    private (double At, SignatureInfo Info)? _signatureFired;
    //How long the results card has been up: a recap that never builds can't hold the tip back forever.
    private double _resultsUp;
    private bool GuideTipDue(string tip)
    {
        if (_s.Policy is not null) return false;
        // How far the guide has come is read once per race and then cached.
        if (!_guideRead) { _guideRead = true; _guideFinished = CareerGuide.FinishedFor(_s.Run); }
        return _guideFinished is { } finished && CareerGuide.Now.TipDue(tip, finished);
    }

    //The first race's tips: "follow" on the racer, then - once its signature's cut-in has played - a line on
    //that skill, and then the results. Each waits on time as well as the HUD.
    private void GuideRace()
    {
        // Each tip is tried only once. A tip that isn't due at that moment is not offered again in
        // this race.
        if (!_followTried && _view.Yours >= 0 && !_view.Holding && _view.Time > 2.5 && !_plate.Finished)
        {
            _followTried = true;
            if (GuideTipDue("follow") && _view.HudShown.Row(_view.Yours) is not null)
            {
                CareerGuide.Say("follow");
                var yours = _view.Yours;
                var hud = _view.HudShown;
                AddChild(new ChanseyBubble
                {
                    Chansey = _s.Run.Pack.GetSpecies("chansey"), Key = "follow", Text = GameText.Get("guide.tip.follow"),
                    Values = new() { ["racer"] = GameText.Name(_s.Run.Species) },
                    Target = () => ChanseyLine.At(hud.Row(yours)),
                    Done = () => _view.Follow == yours || _plate.Finished,
                });
                GD.Print("Guide: Chansey's bubble on follow in the first race");
            }
        }

        //Your racer's signature in this race, if it uses one, read once from the race's events.
        if (!_signatureLooked && _view.Yours >= 0)
        {
            _signatureLooked = true;
            var cutIn = _view.Result.Events.FirstOrDefault(e => e.Kind == RaceEventKind.Signature && e.Racer == _view.Yours);
            if (cutIn is not null && SignatureCutIns.Find(_s.Run.Pack, cutIn.Source) is { } info)
                _signatureFired = (cutIn.Tick / 20.0, info);
        }

        //Afterwards, once the cut-in has played (two seconds after it starts), what that skill does.
        if (!_signatureTried && _signatureFired is { } fired && !_view.Holding && _view.Time > fired.At + 2.0 + 0.3)
        {
            _signatureTried = true;
            if (!_plate.Finished && GuideTipDue("signature")
                && _view.HudShown.Row(_view.Yours) is not null)
            {
                CareerGuide.Say("signature");
                var yours = _view.Yours;
                var hud = _view.HudShown;
                AddChild(new ChanseyBubble
                {
                    Chansey = _s.Run.Pack.GetSpecies("chansey"), Key = "signature", Text = GameText.Get("guide.tip.signature"),
                    Values = new() { ["racer"] = GameText.Name(_s.Run.Species), ["skill"] = GameText.Name(fired.Info) },
                    Target = () => ChanseyLine.At(hud.Row(yours)),
                    Done = () => _plate.Finished,
                });
                GD.Print("Guide: Chansey's bubble on the racer's signature");
            }
        }

        //The results tip, once the card has been up a moment.
        if (!_resultsTried && _plate.Finished && Card is { } card)
        {
            // This counts only while the card is up and the tip hasn't yet been tried.
            _resultsUp += GetProcessDeltaTime();
            if (_resultsUp <= 1.6) return;
            //Hold until the recap has built, and past eight seconds without one move on.
            if (card.Recap?.Recap is null && _resultsUp <= 8.0) return;
            _resultsTried = true; //a result is shown exactly once, so the line goes then or not at all
            if (!GuideTipDue("results")) return;
            CareerGuide.Say("results");
            var pages = new List<ChanseyPage>();
            var bits = new Dictionary<string, string> { ["racer"] = GameText.Name(_s.Run.Species) };
            // The moments page is offered only when the recap has at least one top moment to point
            // at.
            if (card.Recap is { Recap: { Top: { Count: > 0 } } } && card.TabFor(CareerRaceResults.Page.Moments) is { } moments)
                pages.Add(new ChanseyPage(GameText.Get("guide.tip.results"), "Happy", () => ChanseyLine.At(moments),
                    () => card.ShowPage(CareerRaceResults.Page.Moments),
                    GameText.Get("guide.hint.tap").Replace("{thing}", moments.Text), bits, null));
            if (card.TabFor(CareerRaceResults.Page.Stats) is { } stats)
                pages.Add(new ChanseyPage(GameText.Get("guide.tip.results-stats"), "Normal", () => ChanseyLine.At(stats),
                    () => card.ShowPage(CareerRaceResults.Page.Stats),
                    GameText.Get("guide.hint.tap").Replace("{thing}", stats.Text),
                    new Dictionary<string, string>(bits) { ["tab"] = stats.Text }, null));
            // With no tabs to point at there is nothing to say, even though the tip has already
            // been spent.
            if (pages.Count == 0) return;
            AddChild(new ChanseyLine { Key = "results", Pages = pages, Chansey = _s.Run.Pack.GetSpecies("chansey") });
            GD.Print("Guide: Chansey's line on results in the first race");
        }
    }
}
