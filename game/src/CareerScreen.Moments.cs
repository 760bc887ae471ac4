/*
 * Runs the career screen's modal "moments" (bond cut-ins, chases, visits, hatches, events,
 * evolutions, coach forecasts, race picker, calendar) and the number pops that follow a turn. Play
 * runs a turn, stores the report's pending moments in fields, saves and pops; ShowMoment then
 * opens at most one of them into _moment, and each panel's Closed handler clears _moment and
 * refreshes so the next can follow. With a bot policy, BotMoment advances the open panel each
 * frame through steps 0, 1 and 2 on a clock paced by MomentDelay, and MomentShot schedules
 * screenshots. Turn-stamped fields (_shopSettled, _useSettled, _evolveSettled, _racesShotTurn)
 * keep each bot pass to once per turn.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerScreen
{
    /// <summary>
    /// Scripted calendar demo: once a listed turn in _calendarAt has been reached, it clicks the
    /// calendar button with synthesized input and hands the chosen race to the calendar panel.
    /// Returns true only when it acted; false with no demo argument, a finished run or nothing due.
    /// </summary>
    private bool CalendarDemo()
    {
        if (_calendarDemoArg == null || _run.IsOver)
        {
            return false;
        }

        // DefaultIfEmpty(-1) keeps Max from throwing on an empty set. Example: _calendarAt {3, 8},
        // turn 9, done {3} gives due 8.
        var due = _calendarAt.Where(
            t => t <= _run.State.Turn && !_calendarDemoDone.Contains(t)).DefaultIfEmpty(-1).Max();
        if (due < 0)
        {
            return false;
        }

        // Marks every listed turn up to now as done, not only due, so turns skipped over are never
        // replayed later.
        _calendarDemoDone.UnionWith(_calendarAt.Where(t => t <= _run.State.Turn));
        CalendarRace? pick = null;
        // The argument "none" opens the calendar with no pick.
        if (_calendarDemoArg != "none")
        {
            // The argument reads "turn:key"; splitting at the first colon only lets the key itself
            // hold colons, e.g. "12:a:b" gives turn 12 and key "a:b".
            var parts = _calendarDemoArg.Split(':', 2);
            if (parts.Length == 2 &&
                int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var turn))
            {
                pick = _run.Content.Scenario.Find(turn, parts[1]);
            }

            // A race that can't be planned, or is already the plan for its turn, leaves Demo with
            // null.
            if (pick != null && (!_run.CanPlan(pick) || _run.PlanFor(pick.Turn) == pick.Key))
            {
                pick = null;
            }
        }

        // A hover followed by a press and a release at the button's centre goes through the
        // viewport like a real click, so the button's own handlers run.
        var calendar = _calendarButton.GetGlobalRect().GetCenter();
        GetViewport().PushInput(new InputEventMouseMotion { Position = calendar, GlobalPosition = calendar }, true);
        foreach (bool pressed in new[] { true, false })
        {
            GetViewport().PushInput(
                new InputEventMouseButton
                {
                    Position = calendar,
                    GlobalPosition = calendar,
                    ButtonIndex = MouseButton.Left,
                    Pressed = pressed,
                    ButtonMask = pressed ? MouseButtonMask.Left : default,
                },
                true);
        }

        // Opens the calendar directly when the click did not leave it as the current moment.
        bool reopen = _moment is not CareerCalendarPanel;
        if (reopen)
        {
            OpenCalendar();
        }

        (_moment as CareerCalendarPanel)?.Demo(pick);
        return true;
    }

    /// <summary>
    /// Once per turn, and only when stills are wanted and the picker wants this preview, opens a
    /// non-interactive race picker that BotMoment lights, shoots and closes.
    /// </summary>
    private bool RacesShot()
    {
        if (!_shotRacesArg || _racesShotTurn == _run.State.Turn || !MomentShotsWanted ||
            !CareerRacePicker.Wanted(_preview))
        {
            return false;
        }

        _racesShotTurn = _run.State.Turn;
        var races = new CareerRacePicker
        {
            Run = _run,
            Preview = _preview!,
            Interactive = false,
            Planned = _run.PlanFor(_preview!.Turn),
        };
        races.Closed += () =>
        {
            _moment = null;
            Refresh();
        };
        Open(races);
        return true;
    }

    /// <summary>
    /// Once per turn, lets the policy teach and shop. Shop is the left operand of the condition, so
    /// it runs even when Teach already changed something; the save and refresh happen only if
    /// either did.
    /// </summary>
    private bool BotShops()
    {
        if (_policy == null || _shopSettled == _run.State.Turn)
        {
            return false;
        }

        _shopSettled = _run.State.Turn;
        bool taught = CareerPolicies.Teach(_run, _policy).Count > 0;
        if (CareerPolicies.Shop(_run, _policy, _preview!).Count == 0 && !taught)
        {
            return false;
        }

        CareerFiles.WriteSave(_slot, _run.Save());
        Refresh();
        return true;
    }

    /// <summary>
    /// After the run ends, gives the bot a last evolve, use and shop pass. Evolve and Use share the
    /// per-turn stamps with the regular paths, so neither repeats within a turn; Shop gets no
    /// preview.
    /// </summary>
    private void LastShop()
    {
        if (_policy == null || !_run.IsOver)
        {
            return;
        }

        if (_evolveSettled != _run.State.Turn)
        {
            _evolveSettled = _run.State.Turn;
            CareerPolicies.Evolve(_run, _policy);
        }

        if (_useSettled != _run.State.Turn)
        {
            _useSettled = _run.State.Turn;
            CareerPolicies.Use(_run, _policy);
        }

        CareerPolicies.Shop(_run, _policy, null);
    }

    /// <summary>
    /// Once per turn, asks the policy which owned stone to use and opens it in bot mode. The stamp
    /// is set before the empty check, so a turn with no stones still counts as settled.
    /// </summary>
    private bool BotUses()
    {
        if (_policy == null || _useSettled == _run.State.Turn)
        {
            return false;
        }

        _useSettled = _run.State.Turn;
        if (_run.Stones.Count == 0)
        {
            return false;
        }

        var item = _policy.UsesStone(_run);
        if (item == null)
        {
            return false;
        }

        OpenStone(_run.Stones.First(s => s.Item == item), true);
        return true;
    }

    /// <summary>
    /// Opens an evolution panel for a stone's use. The bot flag must match whether a policy exists
    /// (the check parses as (_policy != null) != bot): player calls work only without a policy, bot
    /// calls only with one.
    /// </summary>
    private void OpenStone(StoneOffer stone, bool bot = false)
    {
        if (_raceResults != null || _moment != null || _run.IsOver || _policy != null != bot)
        {
            return;
        }

        // A pending event or waiting evolution goes first; it is shown instead and this stone is
        // dropped.
        if (_run.PendingEvent != null || EvolutionWaits != null)
        {
            ShowMoment();
            return;
        }

        var panel = CareerEvolutionPanel.ForStone(_run, stone, _policy == null);
        // Only an accepted use is saved; a cancelled one leaves the save as it was.
        panel.Decided += cancelled =>
        {
            if (!cancelled)
            {
                CareerFiles.WriteSave(_slot, _run.Save());
            }
        };
        panel.Closed += () =>
        {
            _moment = null;
            Refresh();
            // Cancelled is compared with false, so jump pops appear only when the panel ended with
            // a known acceptance.
            if (panel.Cancelled == false && stone.Jump is { } jump)
            {
                Pops(jump, 0, _run.State.Mood, _run.State.Mood);
            }
        };
        Open(panel);
    }

    /// <summary>
    /// Opens at most one moment, in this priority: bond cut-in, chase, visit, hatch, event,
    /// evolution, coach forecast. Returns true while a moment is open, including one already
    /// showing. Queued fields are cleared before opening so nothing shows twice; the event and
    /// evolution come from the run's own state instead.
    /// </summary>
    private bool ShowMoment()
    {
        if (_moment != null)
        {
            return true;
        }

        if (_raceResults != null)
        {
            // Results stay on top of the theater; the moment waits its turn.
            return false;
        }

        if (_pendingBond is { } bond)
        {
            _pendingBond = null;
            var (report, option) = bond;
            // Strips the stat jump of an evolution still awaiting its decision, so that jump pops
            // when the evolution is accepted and not here as well.
            var gains = CareerMoment.WithoutJump(report.Change, PendingJump(report.Evolution));
            var cut = new CareerBondCutIn
            {
                Run = _run,
                Report = report,
                Option = option,
                Gains = gains,
                Interactive = _policy == null,
                Pace = MomentDelay,
            };
            // The number pops wait for the cut-in to close.
            cut.Closed += () =>
            {
                _moment = null;
                Refresh();
                if (!_run.IsOver)
                {
                    Pops(gains, report.EnergyChange, report.MoodBefore, report.MoodAfter, rainbow: true);
                }

                // A bonded training that never opened a moment still gets its
                // ceremony in the reel.
                if (MomentShotsWanted && _moment == null)
                {
                    // Arms the bond still with a 0.45 value when no other moment opened during the
                    // refresh.
                    _bondAfterShot = 0.45;
                }
            };
            Open(cut);
            return true;
        }

        if (_pendingChase is { } chase)
        {
            _pendingChase = null;
            var panel = new CareerChasePanel
            {
                Run = _run,
                Chase = chase,
                Interactive = _policy == null,
                Pace = MomentDelay,
            };
            panel.Closed += () =>
            {
                _moment = null;
                Refresh();
            };
            Open(panel);
            return true;
        }

        if (_pendingVisit is { } visit)
        {
            _pendingVisit = null;
            var panel = new CareerVisitPanel
            {
                Run = _run,
                Visit = visit,
                Interactive = _policy == null,
                Pace = MomentDelay,
            };
            panel.Closed += () =>
            {
                _moment = null;
                Refresh();
            };
            Open(panel);
            return true;
        }

        if (_pendingHatch is { } hatch)
        {
            _pendingHatch = null;
            var panel = new CareerHatchPanel
            {
                Run = _run,
                Hatch = hatch,
                Interactive = _policy == null,
                Pace = MomentDelay,
            };
            panel.Closed += () =>
            {
                _moment = null;
                Refresh();
            };
            Open(panel);
            return true;
        }

        if (_run.PendingEvent is { } offer)
        {
            var panel = new CareerEventPanel { Run = _run, Offer = offer, Interactive = _policy == null };
            // Records the answer, queues its catch as a visit for the next ShowMoment, and saves
            // at once, before the panel closes.
            panel.Answered += result =>
            {
                _answers.Add(result);
                _pendingVisit = result.Catch;
                CareerFiles.WriteSave(_slot, _run.Save());
                Refresh();
            };
            panel.Closed += () =>
            {
                _moment = null;
                Refresh();
                if (panel.Result is { } answered)
                {
                    Pops(
                        CareerMoment.WithoutJump(answered.Change, PendingJump(answered.Evolution)),
                        answered.EnergyChange,
                        answered.MoodBefore,
                        answered.MoodAfter);
                }
            };
            Open(panel);
            return true;
        }

        var evo = _run.PendingEvolution;
        // Once the evolution is decided this turn it is not offered again until the turn changes,
        // even if it is still pending.
        if (evo != null && _evolveSettled != _run.State.Turn)
        {
            var panel = new CareerEvolutionPanel { Run = _run, Offer = evo, Interactive = _policy == null };
            panel.Decided += cancelled =>
            {
                // Stamping here also makes PendingJump stop holding back the jump for this turn.
                _evolveSettled = _run.State.Turn;
                if (cancelled)
                {
                    CareerFiles.WriteSave(_slot, _run.Save());
                    Refresh();
                }
            };
            panel.Closed += () =>
            {
                _moment = null;
                Refresh();
                if (panel.Cancelled == false && evo.Jump is { } jump && !_run.IsOver)
                {
                    Pops(jump, 0, _run.State.Mood, _run.State.Mood);
                }
            };
            Open(panel);
            return true;
        }

        // The coach's forecast lands last, after the turn's own moments.
        if (_pendingCoachVisit is { } forecast && !_run.IsOver)
        {
            _pendingCoachVisit = null;
            var panel = new CareerCoachVisitPanel
            {
                Run = _run,
                Visit = forecast,
                Interactive = _policy == null,
                Pace = MomentDelay,
            };
            panel.Closed += () =>
            {
                _moment = null;
                Refresh();
                // Pops only when the forecast's five stats sum above zero.
                if (forecast.Stats.Speed + forecast.Stats.Stamina + forecast.Stats.Power
                    + forecast.Stats.Guts + forecast.Stats.Focus > 0)
                {
                    Pops(forecast.Stats, 0, _run.State.Mood, _run.State.Mood);
                }
            };
            Open(panel);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the report's jump only when the same evolution (matching target) still waits
    /// undecided this turn; otherwise null, and nothing is stripped.
    /// </summary>
    private TorsaTec.Sim.StatBlock? PendingJump(EvolutionReport? evolution) =>
        evolution != null && _run.PendingEvolution is { } wait &&
            wait.To == evolution.To && _evolveSettled != _run.State.Turn
            ? evolution.Jump
            : null;

    /// <summary>
    /// Resets bot pacing so every moment starts at step 0 with a fresh clock, no shot scheduled and
    /// no names taken; Hover(null) clears any hover first.
    /// </summary>
    private void Open(CareerMoment panel)
    {
        Hover(null);
        _moment = panel;
        _momentClock = 0;
        _momentStep = 0;
        _momentShotIn = -1;
        _momentShotsTaken.Clear();
        AddChild(panel);
    }

    /// <summary>
    /// A moment-delay argument overrides the turn delay when given.
    /// </summary>
    private double MomentDelay => _momentDelayArg ?? _turnDelay;

    /// <summary>
    /// True with moment shots on, a shot folder set, and either no turn filter or the current turn
    /// in it.
    /// </summary>
    private bool MomentShotsWanted =>
        _momentShots && _shotDir != null && (_shotTurns == null || _shotTurns.Contains(_run.State.Turn));

    /// <summary>
    /// Each name is shot at most once per moment (the set is cleared in Open). A true result
    /// schedules the capture and tells the caller to return and wait; false means carry on.
    /// </summary>
    private bool MomentShot(string name)
    {
        if (!MomentShotsWanted || !_momentShotsTaken.Add(name))
        {
            return false;
        }

        _momentShotName = name;
        // BotMoment counts this down, so the capture happens on the second call after this one.
        _momentShotIn = 2;
        return true;
    }

    /// <summary>
    /// Per-frame bot driver. While a shot is pending it only counts down and captures; otherwise it
    /// moves the open moment along by step and elapsed-clock thresholds.
    /// </summary>
    private void BotMoment(double delta)
    {
        _momentClock += delta;
        if (_momentShotIn > 0)
        {
            if (--_momentShotIn == 0)
            {
                // The turn is zero-padded to two digits, e.g. turn 7 gives "t07".
                var path = $"{_shotDir}/" +
                    $"career-{CareerTheme.Skin.Key}-t{_run.State.Turn:00}-{_momentShotName}.png";
                GetViewport().GetTexture().GetImage().SavePng(path);
                GD.Print("Saved " + path);
                CareerMeasure.Still(this, path);

                // The pacing restarts (the clock kept counting under the still).
                _momentClock = 0;
            }

            return;
        }

        double pace = MomentDelay;
        // How long a state is read before acting; with stills at least 0.5. Example: pace 1.0
        // gives 0.5, pace 2.0 gives 0.8; without stills pace 0.5 gives 0.2.
        double shown = MomentShotsWanted ? Math.Max(0.5, pace * 0.4) : pace * 0.4;
        // The first matching case wins, so the stone-use cases (Use set) must come before the
        // general evolution cases, which would match them too.
        switch (_moment)
        {
            case CareerEvolutionPanel usePanel when usePanel.Use != null && _momentStep == 0 && _momentClock >= shown:
                if (MomentShot("use"))
                {
                    return;
                }

                // A stone's use: shown a beat, then accepted.
                usePanel.Light(false, false);
                _momentStep = 1;
                _momentClock = 0;
                break;
            case CareerEvolutionPanel usePanel when usePanel.Use != null && _momentStep == 1 &&
                    _momentClock >= pace * 0.6:
                usePanel.Decide(false, false);
                _momentStep = 2;
                _momentClock = 0;
                break;
            case CareerEvolutionPanel usePanel when usePanel.Use != null && _momentStep == 2 && _momentClock >= shown:
                if (MomentShot("use-result"))
                {
                    return;
                }

                // Between shown and pace this case is entered each frame; MomentShot now returns
                // false because the name is taken, so the panel simply waits to close.
                if (_momentClock >= pace)
                {
                    usePanel.Close();
                }

                break;
            case CareerEvolutionPanel usePanel when _momentStep == 0 && _momentClock >= shown:
                if (MomentShot("evolution"))
                {
                    return;
                }

                // The policy decides whether to cancel; the everstone is held only when cancelling
                // and the offer has one.
                _botCancels = _policy!.CancelsEvolution(_run, usePanel.Offer);
                _botEverstone = _botCancels && usePanel.Offer.Everstone != null && _policy.HoldsEverstone(_run, usePanel.Offer);
                usePanel.Light(_botCancels, _botEverstone);
                _momentStep = 1;
                _momentClock = 0;
                break;
            case CareerEvolutionPanel usePanel when _momentStep == 1 && _momentClock >= pace * 0.6:
                usePanel.Decide(_botCancels, _botEverstone);
                _momentStep = 2;
                _momentClock = 0;
                break;
            case CareerEvolutionPanel usePanel when _momentStep == 2 && _momentClock >= shown:
                if (MomentShot("evolution-result"))
                {
                    return;
                }

                if (_momentClock >= pace)
                {
                    usePanel.Close();
                }

                break;
            case CareerEventPanel events:
                // The bot reads a beat first, lights its pick, then answers.
                if (_momentStep == 0 && _momentClock >= shown)
                {
                    if (MomentShot("event"))
                    {
                        return;
                    }

                    _botChoice = _policy!.AnswerEvent(_run, events.Offer);
                    events.Light(_botChoice);
                    _momentStep = 1;
                    _momentClock = 0;
                }
                else if (_momentStep == 1 && _momentClock >= pace * 0.6)
                {
                    events.Answer(_botChoice);
                    _momentStep = 2;
                    _momentClock = 0;
                }
                else if (_momentStep == 2 && _momentClock >= shown)
                {
                    if (MomentShot("event-result"))
                    {
                        return;
                    }

                    if (_momentClock >= pace)
                    {
                        events.Close();
                    }
                }

                break;
            // The cut-in's own Phase and Done flags move it along, not the clock.
            case CareerBondCutIn cut when _momentStep == 0 && cut.Phase >= 1:
                if (MomentShot("bond"))
                {
                    return;
                }

                _momentStep = 1;
                _momentClock = 0;
                break;
            case CareerBondCutIn cut when _momentStep == 1 && cut.Done:
                _momentStep = 2;
                _momentClock = 0;
                break;
            case CareerBondCutIn cut when _momentStep == 2 && _momentClock >= shown:
                // Shot as the gains read — readable before the auto-leave.
                if (MomentShot("bond-gains"))
                {
                    return;
                }

                // Example: pace 1.0 with stills gives shown 0.5, so the cut-in leaves at 0.7.
                if (_momentClock >= Math.Max(shown, pace * 0.7))
                {
                    cut.Leave();
                }

                break;
            // Chase, visit, hatch and coach panels hold no choice, so they jump from step 0 to 2
            // once their animation is done.
            case CareerChasePanel chase when _momentStep == 0 && chase.Done:
                _momentStep = 2;
                _momentClock = 0;
                break;
            case CareerChasePanel chase when _momentStep == 2 && _momentClock >= shown:
                if (MomentShot("chase"))
                {
                    return;
                }

                if (_momentClock >= pace)
                {
                    chase.Close();
                }

                break;
            case CareerVisitPanel visit when _momentStep == 0 && visit.Done:
                _momentStep = 2;
                _momentClock = 0;
                break;
            case CareerVisitPanel visit when _momentStep == 2 && _momentClock >= shown:
                if (MomentShot("visit"))
                {
                    return;
                }

                if (_momentClock >= pace)
                {
                    visit.Close();
                }

                break;
            case CareerCoachVisitPanel coachVisit when _momentStep == 0 && coachVisit.Done:
                _momentStep = 2;
                _momentClock = 0;
                break;
            case CareerCoachVisitPanel coachVisit when _momentStep == 2 && _momentClock >= shown:
                if (MomentShot("coach-visit"))
                {
                    return;
                }

                // Holds its read of the verdict a beat longer than the rest.
                if (_momentClock >= pace * 2)
                {
                    // Closes at twice the pace.
                    coachVisit.Close();
                }

                break;
            case CareerHatchPanel hatch when _momentStep == 0 && hatch.Done:
                _momentStep = 2;
                _momentClock = 0;
                break;
            case CareerHatchPanel hatch when _momentStep == 2 && _momentClock >= shown:
                if (MomentShot("hatch"))
                {
                    return;
                }

                if (_momentClock >= pace)
                {
                    hatch.Close();
                }

                break;
            // The calendar requests named stills through PendingShot. After a capture, the next
            // call asks for the same name again, gets false and clears the mark.
            case CareerCalendarPanel calendar when calendar.PendingShot is { } mark:
                // A mark clears once its still is taken or not wanted.
                if (!MomentShot(mark))
                {
                    calendar.PendingShot = null;
                }

                break;
            case CareerGoalsPanel progress when progress.PendingShot is { } mark:
                if (!MomentShot(mark))
                {
                    progress.PendingShot = null;
                }

                break;
            // Lights the bot's pick, takes the still at min(shown, 0.6 pace), then at 0.6 pace
            // enters the pick or closes. Example: pace 1.0 with stills: shot at 0.5, pick at 0.6.
            case CareerRacePicker races:
                if (_momentStep == 0 && _momentClock >= shown)
                {
                    races.Light(_pick);
                    _momentStep = 1;
                    _momentClock = 0;
                }
                else if (_momentStep == 1 && _momentClock >= Math.Min(shown, pace * 0.6))
                {
                    if (MomentShot("races"))
                    {
                        return;
                    }

                    if (_momentClock >= pace * 0.6 && _pick is { } entered)
                    {
                        races.Pick(entered);
                    }
                    else if (_momentClock >= pace * 0.6 && _pick == null)
                    {
                        races.Close();
                    }
                }

                break;
        }
    }

    /// <summary>
    /// True only when a preview exists and lists this action.
    /// </summary>
    private bool Offered(CareerAction action) => _preview?.Options.Any(o => o.Action == action) == true;

    /// <summary>
    /// Runs one turn for the player or the bot and queues whatever moments the report brings.
    /// </summary>
    private void Play(CareerAction action)
    {
        // Picks the card to flash: trains by facility, rest and picnic by field, others from the
        // extra cards, falling back to the race card when the kind's name is "Race".
        var source = action.Kind switch
        {
            ActionKind.Train => (CareerCard?)_cards.FirstOrDefault(c => c.Facility.Key == action.Facility),
            ActionKind.Rest => _rest,
            ActionKind.Picnic => _picnic,
            _ => _extraCards.FirstOrDefault(x => x.action == action).card
                ?? (action.Kind.ToString() == "Race" ? _race : null),
        };
        // An unanswered event blocks the turn; it is shown instead.
        if (_run.PendingEvent != null)
        {
            ShowMoment();
            return;
        }

        if (_policy != null && _preview != null)
        {
            // The policy may swap the action before it is played.
            action = CareerPolicies.Ready(_run, _policy, _preview, action);
        }

        // A race handed to the race scene ends here; otherwise it plays as a plain turn below.
        if (action.Kind == ActionKind.Race && PlayRace(action))
        {
            return;
        }

        // Looked up before the turn runs; the bond cut-in needs it.
        var option = _preview?.Options.FirstOrDefault(o => o.Action == action.Option);
        var report = _run.Play(action);
        // The policy may replace the report with a second attempt.
        if (_policy != null && CareerPolicies.Retry(_run, _policy) is { } second)
        {
            report = second;
        }

        _reports.Add(report);
        _pendingChase = report.Chase;
        _pendingHatch = report.Hatch;
        _pendingVisit = report.Visit;
        _pendingCoachVisit = report.CoachVisit;
        // A bond cut-in is queued only when bonds trained and the option was found.
        _pendingBond = report.BondTrainings > 0 && option != null ? (report, option) : null;
        bool heldForCutIn = _pendingBond != null;
        LastShop();
        CareerFiles.WriteSave(_slot, _run.Save());
        Refresh();
        source?.Flash();
        // With a cut-in held, the pops wait for it to close, where they show as rainbow.
        if (!_run.IsOver && !heldForCutIn)
        {
            Pops(report);
        }
    }

    /// <summary>
    /// Leaves for the race scene: plays the day, saves, stops this screen's processing and input,
    /// then launches a session carrying the run's reports and answers. Returns false for a bot that
    /// doesn't watch.
    /// </summary>
    private bool PlayRace(CareerAction action)
    {
        // A bot that doesn't watch its races plays them as a plain turn.
        if (_policy != null && !_watchRaces)
        {
            return false;
        }

        var day = CareerRaceDay.Play(_run, action);
        _reports.Add(day.Report);
        LastShop();

        CareerFiles.WriteSave(_slot, _run.Save());
        SetProcess(false);
        SetProcessUnhandledInput(false);

        // Race stills only with a shot folder, a non-empty shot list and a turn filter that
        // passes.
        bool shot = _shotDir != null && _raceShots.Length != 0 &&
            (_shotTurns == null || _shotTurns.Contains(day.Report.Turn));

        var session = new CareerSession
        {
            Run = _run,
            Reports = _reports,
            Answers = _answers,
            Policy = _policy,
            Slot = _slot,
            Day = day,
            Look = CareerTheme.Skin.Key,
            Speed = _raceSpeed,
            ShotDir = shot ? _shotDir : null,
            Shots = shot ? _raceShots : [],
        };
        CareerLaunch.ToRace(this, session);
        return true;
    }

    /// The race's exit: results first, pops once they close, then any held
    /// moment, or the end of the run.
    private void ShowRaceResults(RaceDay day)
    {
        // Resetting _resultsShot allows a new results still for this day.
        _resultsDay = day;
        _resultsShot = false;
        _clock = 0;
        _raceResults = new CareerRaceResults { Day = day, Run = _run };
        _raceResults.Closed += () =>
        {
            _raceResults = null;
            _clock = 0;
            if (!_run.IsOver)
            {
                Pops(day.Report);
            }

            // The end screen shows only when no moment is left to open and the run is over.
            if (!ShowMoment() && _run.IsOver)
            {
                ShowEnd();
            }
        };
        AddChild(_raceResults);
    }

    private void Pops(TurnReport report)
    {
        Pops(
            CareerMoment.WithoutJump(report.Change, PendingJump(report.Evolution)),
            report.EnergyChange,
            report.MoodBefore,
            report.MoodAfter);
    }

    /// <summary>
    /// Walks the five stats by index, skipping zeros: gains in the stat's colour, losses in Bad,
    /// rainbow only for gains. Energy pops to the left of its value; mood shows an arrow by the
    /// enum's order.
    /// </summary>
    private void Pops(StatBlock change, int energy, Mood before, Mood after, bool rainbow = false)
    {
        for (int i = 0; i < 5; i++)
        {
            if (change[i] == 0)
            {
                continue;
            }

            Pop(
                _stats[i].CapLabel,
                CareerTheme.Signed(change[i]),
                change[i] > 0 ? CareerTheme.StatColors[i] : CareerTheme.Bad,
                right: true,
                rainbow: rainbow && change[i] > 0);
        }

        if (energy != 0)
        {
            Pop(_energyValue, CareerTheme.Signed(energy), energy > 0 ? CareerTheme.Good : CareerTheme.Warn, right: false);
        }

        if (after != before)
        {
            Pop(_moodNote, after > before ? "▲" : "▼", CareerTheme.MoodColor(after), right: true, font: CareerTheme.Label);
        }
    }

    /// Number floats — the skin's Data font beside their stat row, the Label
    /// font (▲/▼) beside the mood. Several can be alive at once: each anchor
    /// keeps its own stack, left pops stack leftward, right ones rightward.
    /// A rainbow pop is larger and lingers longer; plain ones get an outline
    /// that follows the skin's light or dark frame.
    private void Pop(
        Control anchor, string text, Color color, bool right, Font? font = null, bool rainbow = false)
    {
        Control pop;
        if (rainbow)
        {
            pop = new CareerRainbowText
            {
                Text = text,
                Font = font ?? CareerTheme.Data,
                FontSize = 30,
                OutlineSize = 8,
                Step = 0.16f,
            };
        }
        else
        {
            var label = CareerTheme.Text(text, font ?? CareerTheme.Data, 24, CareerTheme.Readable(color));
            label.AddThemeColorOverride(
                "font_outline_color", CareerTheme.Skin.Light ? Colors.White : CareerTheme.FrameDark);
            label.AddThemeConstantOverride("outline_size", 8);
            pop = label;
        }

        _fx.AddChild(pop);

        // Each anchor keeps a list of its live pops; freed ones are pruned before measuring.
        var rect = anchor.GetGlobalRect();
        float width = pop.GetCombinedMinimumSize().X;
        ulong id = anchor.GetInstanceId();
        if (!_popsAt.TryGetValue(id, out var live))
        {
            _popsAt[id] = live = [];
        }

        live.RemoveAll(p => !GodotObject.IsInstanceValid(p));
        // Example: live pops 30 and 40 wide give offset 36 + 46 = 82, so a right pop starts at
        // rect.End.X + 90.
        float offset = live.Sum(p => p.GetCombinedMinimumSize().X + 6);
        // Vertically centred on the anchor, then made local to _fx by subtracting its global
        // position.
        var target = new Vector2(
            right ? rect.End.X + 8 + offset : rect.Position.X - width - 10 - offset,
            rect.Position.Y + rect.Size.Y / 2 - (rainbow ? 20 : 15)) -
            _fx.GetGlobalRect().Position;

        live.Add(pop);
        pop.Position = target;
        var tween = pop.CreateTween();
        // Rises 14 px over 0.9 s (rainbow 20 px over 1.5 s) while fading over 0.4 s from 0.5 s
        // (1.1 s); the callback follows the group, at 0.9 s or 1.5 s.
        tween.TweenProperty(pop, "position", target + new Vector2(0, rainbow ? -20 : -14), rainbow ? 1.5 : 0.9)
            .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        tween.Parallel().TweenProperty(pop, "modulate:a", 0f, 0.4).SetDelay(rainbow ? 1.1 : 0.5);
        tween.TweenCallback(Callable.From(() =>
        {
            // Drops the pop from its stack and the empty stack entry, so later pops start at
            // offset zero.
            live.Remove(pop);
            if (live.Count == 0)
            {
                _popsAt.Remove(id);
            }

            pop.QueueFree();
        }));
    }
}
