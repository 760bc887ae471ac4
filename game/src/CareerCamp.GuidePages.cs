/*
 * Runs the guide character's tips at camp and the hooks a guided tour uses to drive the camp.
 * GuideCheck asks GuideFacts which tip is due and records it with CareerGuide. CampPages turns the
 * tip into pages that point at camp controls, and ShowGuideLine shows them as a ChanseyLine
 * overlay. When the overlay closes, a deferred step restores the camp and chains to the next check
 * or hook. The fields _busy, _clock, _guideLine, _guideTurn, _guideFinished and _demoHold are
 * shared with the rest of the camp, and they gate when a tip or window may open.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using Array = System.Array;
using Math = System.Math;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
    /// <summary>
    /// Opens the goal check window only when the camp is idle, no goal window is open, the goal
    /// card has a check, and no race results are showing. Closing the window clears _busy and
    /// resets _clock.
    /// </summary>
    private void OpenGoalCheck()
    {
        GoalCheck check;
        // The assignment to check runs only after the two earlier conditions are false, so check
        // is set whenever the method gets past this line.
        if (_busy || _goalWindow != null || (check = _goalCard?.Check) == null || _raceResults != null)
            return;
        _goalWindow = new CampGoalWindow
        {
            Check = check,
            Stamina = _goalCard.Stamina,
            StaminaChecking = _goalCard.Checking,
            Racer = RacerName,
            TrainAt = stat =>
            {
                // Maps a stat index to the first facility that trains that stat. It gives null
                // when no facility does.
                var facility = _content.Rules.Facilities.FirstOrDefault(f => (int)f.Stat == stat);
                return facility == null ? null : CareerShown.Shown(facility);
            },
        };
        _goalWindow.Closed += () =>
        {
            CampSound.Sfx("Cancel", 1);
            _goalWindow = null;
            _busy = false;
            _clock = 0;
        };
        _busy = true;
        CampSound.Sfx("Confirm", 1);
        _fx.AddChild(_goalWindow);
    }

    /// <summary>
    /// Reads the finished-guide record once per camp and caches it behind _guideRead. With no
    /// record the switch counts as on; otherwise CareerGuide.Now decides.
    /// </summary>
    private bool GuideOn(GuideSwitch switched)
    {
        if (!_guideRead)
        {
            _guideRead = true;
            _guideFinished = CareerGuide.FinishedFor(_run);
        }
        return _guideFinished is not { } finished || CareerGuide.Now.IsOn(switched, finished);
    }

    /// <summary>
    /// Stays quiet while any overlay, window, race result, end screen or the post-close _demoHold
    /// is active, so tips never stack on other UI.
    /// </summary>
    private void GuideCheck()
    {
        if (_guideLine != null || _busy || _run.IsOver || _raceResults != null || _paddock != null
            || _shop != null || _racePicker != null || _end != null || _demoHold)
            return;
        // Called for its side effect of loading _guideFinished. With no record the camp shows no
        // tips at all.
        GuideOn(GuideSwitch.Tips);
        if (_guideFinished is not { } finished)
            return;
        var tip = GuideFacts.AtCamp(CareerGuide.Now, finished, _run, _preview);
        // Shows at most one tip per turn, except race-day, which may follow another tip on the
        // same turn.
        if (_guideTurn == _run.State.Turn && tip != "race-day")
            tip = null;
        if (tip == null)
        {
            HookCheck();
            return;
        }
        // Tips with a GuideMeetings entry are recorded through Meet, and the rest through Say.
        if (GuideMeetings.Get(tip) != null)
            CareerGuide.Meet(tip);
        else
            CareerGuide.Say(tip);
        _guideTurn = _run.State.Turn;
        Refresh();
        var pages = CampPages(tip);
        // If nothing is shown, this checks again. Because _guideTurn now matches the turn, a
        // repeated non-race-day tip is filtered out and the check falls through to HookCheck.
        if (pages.Count == 0)
        {
            GuideCheck();
            return;
        }
        // On close, the next check is deferred so that one tip can lead into another after the
        // overlay is gone.
        ShowGuideLine(tip, pages, () =>
        {
            _busy = false;
            _clock = 0;
            Callable.From(GuideCheck).CallDeferred();
        });
    }

    /// <summary>
    /// Builds a page whose highlight box is measured when the page is shown, not when it is built,
    /// so layout changes in between are picked up.
    /// </summary>
    private static ChanseyPage Page(
        string text, string mood, Control[] targets, System.Action onTarget = null,
        string hint = null,
        Dictionary<string, string> values = null, System.Func<Control> card = null)
        => new(text, mood, () => Around(targets), onTarget, hint, values, card);

    /// <summary>
    /// Like Page, but before measuring it can switch the training view (when training is not null)
    /// and unfold the card (when card is set and Folded). This makes sure the targets are visible
    /// first.
    /// </summary>
    private ChanseyPage Shown(
        string text, string mood, Control[] targets, bool? training, bool card = false,
        System.Action onTarget = null, string hint = null,
        Dictionary<string, string> values = null)
        => new(text, mood, () =>
        {
            if (training is { } on) ShowTrainView(on, false);
            if (card && Folded) OpenFold(true);
            return Around(targets);
        }, onTarget, hint, values, null);

    /// <summary>
    /// Fills the {thing} placeholder of the shared tap hint.
    /// </summary>
    private static string Hint(string thing) => GameText.Get("guide.hint.tap").Replace("{thing}", thing);
    private string RacerName => GameText.Name(_run.Species);

    // A camp tip's words and where they point: empty for one that has nothing to show.
    private List<ChanseyPage> CampPages(string key)
    {
        var pages = new List<ChanseyPage>();
        var values = new Dictionary<string, string> { ["racer"] = RacerName };
        var facilities = _content.Rules.Facilities;
        switch (key)
        {
            case "tired":
                pages.Add(Shown(GameText.Get("guide.tip.tired"), "Worried", [_restTile], false,
                    values: values));
                break;
            case "mood":
            {
                // Mood values of 2 or below count as low. In that case the page also points at the
                // picnic tile as the remedy.
                bool low = (int)_run.State.Mood <= 2;
                values["picnic"] = GameText.Get("camp.row.picnic");
                pages.Add(low
                    ? Shown(GameText.Get("guide.tip.mood-down"), "Worried",
                        [_mood, _picnicTile], false, true, values: values)
                    : Shown(GameText.Get("guide.tip.mood-up"), "Happy",
                        [_mood], false, true, values: values));
                break;
            }
            case "goal":
                // Only a goal falling due on this very turn is announced here.
                if (_run.NextGoal is not { Turn: { } turn } goal || turn != _run.State.Turn)
                    break;
                values["goal"] = CareerShown.Shown(goal);
                values["need"] = goal.NeedText;
                // A goal with a positive Need uses the goal text, and any other goal uses the
                // goal-run text.
                pages.Add(goal.Need > 0
                    ? Shown(GameText.Get("guide.tip.goal"), "Inspired",
                        [RaceControl], false, values: values)
                    : Shown(GameText.Get("guide.tip.goal-run"), "Inspired",
                        [RaceControl], false, values: values));
                break;
            case "partner":
            {
                // Takes the first layout spot that has a partner at a facility. The facility's
                // index must also be a valid index into _spots, because the page points at that
                // spot.
                var spot = _preview?.Layout.FirstOrDefault(s => s.Facility != null);
                int on = spot == null ? -1 : Array.FindIndex(facilities, f => f.Key == spot.Facility);
                if (spot == null || on < 0 || on >= _spots.Count) break;
                values["partner"] = SpeciesOrNull(spot.Species) is { } met
                    ? GameText.Name(met) : spot.Name;
                values["facility"] = CareerShown.Shown(facilities[on]);
                pages.Add(Shown(GameText.Get("guide.tip.partner"), "Happy",
                    [_spots[on].FirstFace ?? (Control)_spots[on]],
                    true, false, values: values));
                break;
            }
            case "condition":
            {
                // The condition tip needs a rest option that cures something. The cure key is
                // shown by name when the events know it, and as the raw key otherwise.
                string cure = _preview?.Options
                    .FirstOrDefault(x => x.Action.Kind == ActionKind.Rest)?.Cures;
                if (cure == null) break;
                values["condition"] = _content.Events.Condition(cure) is { } it
                    ? CareerShown.Shown(it) : cure;
                values["center"] = GameText.Get("camp.row.center");
                pages.Add(Shown(GameText.Get("guide.tip.condition"), "Worried",
                    [_centerTile, _conditions], false, true, values: values));
                break;
            }
            case "rainbow":
            {
                // Picks the training option with the highest bond multiplier above 100. With
                // multipliers 100, 120 and 150 it picks 150, and tapping the target chooses that
                // action.
                var meet = _preview?.Options
                    .Where(x => x.Action.Kind == ActionKind.Train && x.BondMultiplier > 100)
                    .MaxBy(x => x.BondMultiplier);
                int on = meet == null ? -1 : Array.FindIndex(facilities, f => f.Key == meet.Action.Facility);
                var spot = on < 0 ? null : meet.Bonded.FirstOrDefault();
                // A negative index already leaves spot null, so only the upper bound of _spots is
                // checked here.
                if (spot == null || on >= _spots.Count) break;
                values["partner"] = SpeciesOrNull(spot.Species) is { } met
                    ? GameText.Name(met)
                    : spot.Name;
                values["facility"] = CareerShown.Shown(facilities[on]);
                pages.Add(Shown(GameText.Get("guide.tip.rainbow"), "Joyous",
                    [_spots[on]], true, false, () => Choose(meet.Action), values: values));
                break;
            }
            case "shop":
                PrefetchShopWorth();
                values["shop"] = GameText.Get("camp.row.shop");
                pages.Add(Shown(GameText.Get("guide.line.shop"), "Happy",
                    [_shopTile], false, false, OpenShop, Hint(GameText.Get("camp.dock.skills")),
                    values));
                break;
            case "place-level":
            {
                // The level is drawn from the run, while the step size and top level come from the
                // rules.
                int place = GuideFacts.LeveledPlace(_run);
                if (place < 0 || place >= _spots.Count || place >= facilities.Length) break;
                values["facility"] = CareerShown.Shown(facilities[place]);
                values["level"] = GuideFacts.PlaceLevelOf(_run, place)
                    .ToString(CultureInfo.InvariantCulture);
                values["every"] = _content.Rules.FacilityLevels.Every
                    .ToString(CultureInfo.InvariantCulture);
                values["top"] = _content.Rules.FacilityLevels.Max
                    .ToString(CultureInfo.InvariantCulture);
                pages.Add(Shown(GameText.Get("guide.tip.place-level"), "Happy",
                    [_spots[place].LevelLabel], true, values: values));
                break;
            }
            case "catch":
            {
                var tag = _preview.Wild;
                int on = Array.FindIndex(facilities, f => f.Key == tag.Facility);
                // Points at the badge on the wild creature's facility spot when there is one, and
                // otherwise at the wild tag and its hit area.
                var targets = on >= 0 && on < _spots.Count
                    && _spots[on].Badge is { } badge
                    ? new Control[] { badge } : new Control[] { _wildTag, _wildHit };
                var train = CareerAction.Train(tag.Facility);
                values["wild"] = SpeciesOrNull(tag.Species) is { } seen
                    ? GameText.Name(seen) : tag.Species;
                values["facility"] = CareerShown.Shown(_content.GetFacility(tag.Facility));
                // Only the single-badge case opens the training view. Null leaves the view as it
                // is, since the fallback targets sit outside it.
                bool? seeWild = targets.Length == 1 ? true : null;
                pages.Add(Shown(
                    GameText.Get("guide.line.catch"), "Surprised", targets, seeWild,
                    false, () => Hover(train), values: values));
                pages.Add(Shown(GameText.Get("guide.line.catch-joins"), "Happy", targets,
                    seeWild));
                break;
            }
            case "race-day":
                // Race-day needs a race among the offered actions.
                if (RaceOption()?.Race is not { } race) break;
                string racing = GameText.Get("camp.dock.race");
                string text = GameText.Get("guide.tip.race-day");
                // When the race is the goal race due this turn and the goal tip is still due, the
                // goal text replaces the race-day text. The goal tip is marked as said so it is
                // not repeated.
                if (race.Race.Goal && _run.NextGoal is { } due && due.Turn == _run.State.Turn
                    && _guideFinished is { } finished && CareerGuide.Now.TipDue("goal", finished))
                {
                    CareerGuide.Say("goal");
                    text = GameText.Get(due.Need > 0 ? "guide.tip.goal" : "guide.tip.goal-run");
                    values["goal"] = CareerShown.Shown(due);
                    values["need"] = due.NeedText;
                }
                values["race"] = racing;
                values["name"] = CareerShown.Shown(race.Race);
                pages.Add(Shown(text, "Inspired", [RaceControl],
                    false, false, OpenRaces, Hint(racing), values));
                break;
            case "training":
            {
                var first = _spots.FirstOrDefault();
                // The calendar page appears only for a goal still ahead. A goal on turn 12 seen on
                // turn 9 gives n = 3.
                if (_run.NextGoal is { } coming && coming.Turn > _run.State.Turn)
                {
                    pages.Add(Page(
                        GameText.Get("guide.turn.calendar", coming.Turn - _run.State.Turn),
                        "Normal", [DateTarget],
                        values: new Dictionary<string, string>
                        {
                            ["goal"] = CareerShown.Shown(coming),
                            ["n"] = (coming.Turn - _run.State.Turn).ToString(
                                CultureInfo.InvariantCulture),
                        }));
                }
                pages.Add(Page(GameText.Get("guide.line.stats"), "Normal", [_statStrip],
                    values: values, card: () => StatGuide.Legend(StatGuideLook.Career, 860f)));
                pages.Add(Page(GameText.Get("guide.line.stats-count"), "Happy", [],
                    card: () => StatGuide.Ribbon(StatGuideLook.Career, 960f)));
                // Without facilities or facility spots, only the two stat pages are shown.
                if (facilities.Length == 0 || first == null) break;
                var facility = facilities[0];
                var action = CareerAction.Train(facility.Key);
                // Looks for the preview offer of training at the first facility. Without it, the
                // worked-gain page below is skipped.
                var offer = _preview?.Options
                    .FirstOrDefault(x => x.Action == action);
                values["facility"] = CareerShown.Shown(facility);
                pages.Add(Shown(
                    GameText.Get("guide.line.training"), "Happy", [first], true,
                    false, () => Hover(action),
                    Hint(CareerShown.Shown(facility)), values));
                if (offer == null) break;
                // The facility's stat index selects both the gain and the keyword id. The energy
                // cost is shown as a magnitude, so -20 reads as "20".
                int stat = (int)facility.Stat;
                var turnValues = new Dictionary<string, string>
                {
                    ["gain"] = CareerTheme.Signed(offer.Gains[stat]),
                    ["stat"] = "[[" + CareerStatBlock.KeywordIds[stat] + "]]",
                };
                turnValues["energy"] = Math.Abs(offer.Energy)
                    .ToString(CultureInfo.InvariantCulture);
                pages.Add(Shown(
                    GameText.Get("guide.turn.train"), "Inspired", [first], true, false,
                    () => Choose(action), Hint(CareerShown.Shown(facility)), turnValues));
                break;
            }
            case "moves":
                // Names the most recently learned move, or an empty string when none has been
                // learned.
                string move = _run.LearnedMoves.Count > 0
                    ? GameText.Name(_run.Pack.GetMove(
                        _run.LearnedMoves[^1])) : "";
                values["move"] = move;
                values["tab"] = GameText.Get("moves.tab.moves");
                pages.Add(Shown(GameText.Get("guide.line.moves"), "Joyous", [_level, _exp],
                    null, true, values: values));
                break;
            case "energy":
                pages.Add(Page(GameText.Get("guide.tip.energy"), "Normal", [EnergyTarget]));
                break;
            case "book":
                values["book"] = GameText.Get("guide.book.name");
                pages.Add(Page(GameText.Get("guide.tip.book"),
                    "Inspired", [], values: values));
                break;
        }
        return pages;
    }

    /// <summary>
    /// hold decides whether the line marks the camp busy. The stat card is hidden while Chansey
    /// talks.
    /// </summary>
    private void ShowGuideLine(
        string key, List<ChanseyPage> pages, System.Action closed, bool hold = true,
        System.Func<Rect2?> keep = null, System.Action onKeep = null)
    {
        if (hold) _busy = true;
        _card.Visible = false;
        // AutoAfter advances pages by itself only when a bot policy plays and no tour is running.
        // A turn delay of 0.5 gives 1.6 seconds, and a delay of 1.2 gives 2.4 seconds.
        _guideLine = new ChanseyLine
        {
            Key = key, Pages = pages,
            Chansey = _pack.GetSpecies("chansey"),
            AutoAfter = _policy != null && GuideTour.Instance == null
                ? System.Math.Max(1.6, _turnDelay * 2) : null,
            Keep = keep, OnKeep = onKeep,
        };
        _guideLine.Closed += () =>
        {
            _guideLine = null;
            // _demoHold blocks GuideCheck until the deferred restore runs. Without it, a check in
            // the same frame could open a second line.
            _demoHold = true;
            Callable.From(() =>
            {
                _demoHold = false;
                // Restores the camp only if the run is still live and not ended. RunAndGone can
                // stop the chain before the closed callback or HookCheck runs.
                if (_run != null && _end == null && _card != null)
                {
                    _busy = false;
                    _clock = 0;
                    _card.Visible = true;
                    Refresh();
                    if (RunAndGone()) return;
                    if (closed != null) closed.Invoke();
                    else HookCheck();
                }
            }).CallDeferred();
        };
        GD.Print($"Guide: Chansey's line on {key} at turn {_run.State.Turn}");
        // With a screenshot folder set, each page shown is saved as guide-key-page.png. The page
        // number is clamped into range and counted from 1.
        if (_shotDir != null) ChanseyLine.Shown += line =>
        {
            var page = System.Math.Clamp(line.Page, 0, line.Pages.Count - 1);
            if (!GodotObject.IsInstanceValid(_guideLine))
            {
                VerboseLogger.Line($"chansey showed {key} page {page + 1}");
                CampLog.Out($"Chansey showed {key} page {page + 1}");
            }
            ShotIfOpen(Path.Combine(_shotDir, $"guide-{key}-{page + 1}.png"));
        };
        AddChild(_guideLine);
    }

    /// <summary>
    /// Shows the tip only when it is due and no line is already open; otherwise the continuation
    /// runs at once. Pages are built only when needed, and because the line does not hold the camp,
    /// the flow around it keeps its own busy state.
    /// </summary>
    private void GuideMoment(string tip, System.Func<List<ChanseyPage>> pages, System.Action then)
    {
        GuideOn(GuideSwitch.Tips);
        if (_guideLine != null || _guideFinished is not { } finished
            || !CareerGuide.Now.TipDue(tip, finished))
        {
            then();
            return;
        }
        var page = pages();
        if (page.Count == 0)
        {
            then();
            return;
        }
        CareerGuide.Say(tip);
        _guideTurn = _run.State.Turn;
        ShowGuideLine(tip, page, then, false);
    }

    /// <summary>
    /// Merges the on-screen rectangles of every valid, visible target. It gives null when none
    /// qualify, for example an empty array.
    /// </summary>
    private static Rect2? Around(params Control[] targets)
    {
        Rect2? union = null;
        foreach (var target in targets)
        {
            if (target == null || !GodotObject.IsInstanceValid(target) || !target.IsVisibleInTree())
                continue;
            var box = target.GetGlobalTransformWithCanvas()
                * new Rect2(Vector2.Zero, target.Size);
            union = union is { } u ? u.Merge(box) : box;
        }
        return union;
    }

    /// <summary>
    /// Copies the tour's policy and pace into the camp and registers this camp with the tour. With
    /// no tour it does nothing.
    /// </summary>
    private void TourArgs()
    {
        var tour = GuideTour.Instance;
        if (tour == null) return;
        _autoplayArg = tour.Policy;
        _turnDelay = tour.TurnDelay;
        tour.Camp = this;
    }

    /// <summary>
    /// Turn delays are floored at 0.05 seconds.
    /// </summary>
    public void TourPace(double turnDelay) => _turnDelay = System.Math.Max(0.05, turnDelay);

    public CareerRun TourRun => _run;

    /// <summary>
    /// True only when the camp is idle, no pick or paddock is open, and the preview offers a race.
    /// </summary>
    public bool TourRaceDay => !_busy && _pick == null && _paddock == null && _preview != null
        && _preview.Options.Any(o => o.Action.Kind == ActionKind.Race);

    public Control TourRaceTag => RaceControl;

    /// <summary>
    /// Clearing the policy hands the turns back to the player.
    /// </summary>
    public void TourPlayer() => _policy = null;

    public void TourBot(string policy, double turnDelay, float raceSpeed, int raceAfter)
    {
        // The bot policy is seeded from the run's start seed.
        _policy = CareerPolicies.Get(policy, _run.Start.Seed);
        TourPace(turnDelay);
        _raceSpeed = raceSpeed;
        _tourRaceAfter = raceAfter;
    }

    public bool TourPlaying => _policy != null;

    /// <summary>
    /// Fires once: with _tourRaceAfter at 10, the first race day after turn 10 returns true, resets
    /// the limit to -1 and gives control to the player.
    /// </summary>
    private bool TourStopsHere()
    {
        if (_tourRaceAfter < 0 || _run.State.Turn <= _tourRaceAfter || !TourRaceDay) return false;
        _tourRaceAfter = -1;
        TourPlayer();
        return true;
    }

    /// <summary>
    /// Copies the four guide switches into the paddock so it shows or hides those sections to
    /// match.
    /// </summary>
    private void GuidePaddock(CareerPaddock paddock)
    {
        paddock.MovesOn = GuideOn(GuideSwitch.Moves);
        paddock.ItemsOn = GuideOn(GuideSwitch.Items);
        paddock.SkillsOn = GuideOn(GuideSwitch.Shop);
        paddock.CatchingOn = GuideOn(GuideSwitch.Catching);
    }
}
