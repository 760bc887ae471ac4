/*
 * Drives the race overlay each frame and runs the post-race replay of a single turning point.
 * UpdateRace refreshes the controls, clock, weather, standings rows and the layered overlays, and
 * opens the results once the top finishers are in. It also calls Watching every frame while a
 * moment is being replayed. Watch starts a background ghost run and seeks the view to the moment.
 * Watching polls that run, tags the racer, speeds toward the finish and then sets _heldFor to 0;
 * _Process counts that hold up to two seconds before BackToResults, and EndWatch resets all the
 * shared watch state. Flags that ParseRecapArgs reads from the command line drive the scripted
 * screenshot runs in _Process.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using RacePlan = TorsaTec.Sim.RacePlan;

namespace TorsaTec.Game;

/// <summary>The race overlay: the timer, the expandable track, the live standings.</summary>
public partial class Hud : CanvasLayer
{
        /// <summary>One line of the call feed : stamp, a coloured tag, the line.</summary>
    private void AddLine(double at, string tag, Color color, string text)
    {
        // The line sits in a MarginContainer so its left margin can be tweened for the slide-in
        // below. Ignoring the mouse keeps the feed from taking clicks meant for the race.
        MarginContainer line = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        line.AddChild(row);

        // The fixed minimum width plus right alignment keeps every stamp ending at the same x, so
        // the tags after it line up in a column.
        Label stamp = MakeLabel(Clock(at), _phone ? 13 : 12, UiTheme.Muted, UiTheme.DataMedium);
        stamp.CustomMinimumSize = new Vector2(_phone ? 46 : 40, 0);
        stamp.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(stamp);

        // the tag is the event's colour carried onto the feed — the readable shade
        PanelContainer tagBox = new()
        {
            CustomMinimumSize = new Vector2(_phone ? 58 : 52, 0),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The fill is the event colour darkened by 15%, the glyph colour is picked against that
        // fill, and the border is the colour lightened by 35%.
        Color fillC = color.Darkened(0.15f);
        Color ink = CareerTheme.InkOn(fillC);              // dark glyphs on a bright chip — contrast-checked
        tagBox.AddThemeStyleboxOverride("panel", UiTheme.Box(
            CareerTheme.FillFor(fillC, ink), color.Lightened(0.35f), null, 3));
        Label chip = MakeLabel(tag, _phone ? 12 : 11, ink, UiTheme.Label);
        chip.HorizontalAlignment = HorizontalAlignment.Center;
        tagBox.AddChild(chip);
        row.AddChild(tagBox);

        Label what = MakeLabel(text, _phone ? 17 : 15, UiTheme.Ink);
        // Long text is cut with an ellipsis rather than widening the row, and ExpandFill lets it
        // take whatever width the stamp and tag leave.
        what.ClipText = true;
        what.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        what.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(what);

        _feed.AddChild(line);
        // Oldest lines are dropped from the front until only the newest remains. Free is used
        // rather than QueueFree because QueueFree would leave the child count unchanged until the
        // frame ends, and this loop would never exit.
        while (_feed.GetChildCount() > 1)                  // only the lines in view
        {
            _feed.GetChild(0).Free();
        }

        line.AddThemeConstantOverride("margin_left", 24);  // easing out, back to the column
        // Starting at a 24 px margin and alpha 0, both are tweened in parallel to 0 and 1 over
        // 0.22 s, so the line slides left while fading in.
        line.Modulate = new Color(1, 1, 1, 0);
        Tween tw = line.CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        tw.TweenMethod(Callable.From((int m) => line.AddThemeConstantOverride("margin_left", m)), 24, 0, 0.22);
        tw.TweenProperty(line, "modulate:a", 1.0, 0.22);
    }

        /// <summary>Called every frame while racing.</summary>
    public void UpdateRace(Frame frame, double time)
    {
        // With no shared clock the race is played solo, so only then are restart, pause and the
        // speed controls offered.
        bool alone = _view.SharedClock == null;            // a joint board has one pace
        _restart.Visible = _pause.Visible = alone;
        _speeds.Visible = alone && !_phone;                // on a phone they live on the gate row below
        if (_speedStep != null)
        {
            _speedStep.Visible = alone;
        }
        // The clock stops 30 s after the winner's time, e.g. a winner at 95.0 s freezes the
        // readout at 2:05.0 however long the view keeps running.
        _clock.Text = Clock(Math.Min(time, _result.WinnerTime.ToDouble() + 30));

        string terrain = LeaderTerrain(frame);
        // With no terrain, the readout is the weather alone; otherwise weather and terrain are
        // formatted together.
        string weather = terrain == ""
            ? RaceSimulatorWeather(frame.Weather)
            : GameText.Format("race.hud.weather-terrain", new KeywordArgs().Set("weather",
                RaceSimulatorWeather(frame.Weather)).Set("terrain", terrain));
        // FitWeather measures the text repeatedly, so it is run only when the text actually
        // changes.
        if (_weather.Text != weather)
        {
            _weather.Text = weather;
            FitWeather();
        }

        _followYours.SetPressedNoSignal(_view.Yours >= 0 && _view.Follow == _view.Yours);
        _pause.Icon = UiTheme.Icon(_view.Paused ? "play" : "pause");
        _pause.TooltipText = Controls.Tip(GameText.Get(_view.Paused ? "race.hud.play" : "race.hud.pause"), "race-pause");
        for (int k = 0; k < _speedButtons.Count; k++)
        {
            // Speeds are floats, so a button counts as pressed when it is within 0.01 of the
            // playback speed.
            _speedButtons[k].SetPressedNoSignal(Math.Abs(_view.PlaybackSpeed - Speeds[k]) < 0.01f);
        }

        ShowSpeed();
        // Without a view mark, the race leader (rank 0) is used; if no racer has rank 0, FindIndex
        // gives -1 and Math.Max turns it into 0.
        int marked = _view.Marked >= 0 ? _view.Marked : Math.Max(0, Array.FindIndex(frame.Racers, x => x.Rank == 0));
        double myMetres = frame.Racers[marked].Pos.ToDouble();
        // Elapsed time scaled by BadgeMetres, the same factor that converts ticks into the time
        // scale in Watch and Watching.
        double pace = time * BadgeMetres;
        // Places gained are only worked out for a racer the view has marked; the leader fallback
        // gets 0.
        int gained = _view.Marked >= 0 ? Gain(marked, frame) : 0;
        int[] board = Board(frame);
        // Rows are matched to racers by index, so _rows must not outnumber frame.Racers, _near or
        // _result.FinishTimes.
        for (int k = 0; k < _rows.Count; k++)
        {
            RacerFrame r = frame.Racers[k];
            double dist = Math.Abs(r.Pos.ToDouble() - myMetres);
            // A racer is near when it is within BadgeMetres of the marked racer. It is seen when
            // it is within StaminaMetres and at most two ranks away, e.g. with the mark in rank 3,
            // ranks 1 to 5 qualify.
            _near[k] = k == marked || dist <= BadgeMetres;
            bool seen = k == marked || (dist <= StaminaMetres && Math.Abs(r.Rank - frame.Racers[marked].Rank) <= 2);
            // A row counts as finished on the Finished action or once time passes that racer's
            // recorded finish time, whichever comes first.
            bool finished = r.Action == RacerAction.Finished || time >= _result.FinishTimes[k].ToDouble();
            RaceEffect where = EffectLook.Strongest(_badges.On(k, frame.Tick));
            int place = board[k];
            // the row catches up a few ticks late, like the track, so the moment of a lead
            // change lands on its own; `time` rides along to tell a just-earned #1 from
            // one held all race
            _rows[k].UpdateRow(r with { Rank = (byte)place }, k == _view.Marked, _result.FinishTimes[k], finished,
                seen, where, pace, k == marked ? gained : 0, time);
            // _view.Racers can be shorter than _rows, so skins only step for racers that exist in
            // the view.
            if (k < _view.Racers.Count)
            {
                _rows[k].StepSkin(time, _view.Racers[k].SkinMoments, _view.Racers[k].SkinPose);
            }
        }

        if (_phone)
            {
                UpdatePhone(frame, marked, board, time);
            }
            else
            {
                UpdateDesk(marked, board);
            }

        // The feed gives way whenever the rules panel is showing.
        _feedPanel.Visible = FeedOn && !_rulesPanel.Visible;
        if (!_phone)
        {
            PlaceFeed();
        }

        if (_phone)
        {
            PlacePhone();
        }
        else
        {
            _standingsPanel.Position = new Vector2(8, _topBar.GetRect().End.Y + 4);
        }

        // Badges read the _near flags filled in the loop above, so this must follow it.
        _badges.UpdateFrame(time, marked, _near, _view.Cutaway?.Playing ?? false, StandingsRect,
            _topBar.GetGlobalRect());
        _map.UpdateFrame(frame, _view.Marked);
        // On a phone the layout is scaled by _grow, so rects handed to the overlays are divided
        // back into unscaled units; on a desk the factor is 1.
        float grow = _phone ? _grow : 1f;
        _intro.UpdateFrame(time, RaceSimulatorWeather(frame.Weather),
            ((_phone ? _miniRect : _standingsPanel.GetRect()).End.X) / grow);
        // Cut-ins, move, callouts and charge are laid out only when Covered produces its tuple;
        // its second item is the top edge and its third is the standings rect.
        if (Covered is (_, float top, Rect2 standings, _))
        {
            _cutIns.UpdateFrame(frame, time, top / grow, standings.End.X / grow,
                i => _view.ShowsSignature(i) && _view.Cutaway?.Takes(i) != true, _view.Marked);
            // The move panel sits on top of the feed if it is visible, else on top of the rules
            // panel, else on the top edge from Covered.
            float feedTop = _feedPanel.Visible ? _feedPanel.GetGlobalRect().Position.Y
                : _rulesPanel.Visible ? _rulesPanel.GetGlobalRect().Position.Y : top;
            _move.UpdateFrame(time, _view.Marked, feedTop / grow, _move.Size.X - 8f,
                _view.Cutaway?.Takes(_view.Marked) ?? false);
            // Callouts are placed against _move.Top, so they must update after the move panel.
            _callouts.UpdateFrame(frame, time, _move.Top);
            Rect2 charge = ChargeSpot;
            _charge.UpdateFrame(time, _view.Marked,
                new Rect2(charge.Position / grow, charge.Size), _view.Cutaway?.Playing ?? false);
        }
        // the chip pins to the screen's corner even when the watch row above grows past it
        _watchChip.Position = _phone
            ? new Vector2(_root.Size.X - _safe.Right - _watchChip.Size.X * _watchChip.Scale.X - 8,
                _topBar.GetGlobalRect().End.Y + 8)
            : new Vector2(_root.Size.X - _watchChip.Size.X * _watchChip.Scale.X - 8,
                _topBar.GetRect().End.Y + 8);
        if (_watching != null)
        {
            Watching(time);
        }

        // The third placing's finish time, or the last placing's when fewer than three racers ran;
        // e.g. with two racers, Placings[1] is used.
        double done = _result.FinishTimes[_result.Placings[Math.Min(2, _result.Placings.Length - 1)]].ToDouble();
        // Results open once, latched by _resultsShown, either 4 s after that finish or 0.05 s
        // before the view's end, whichever comes first.
        if (!_resultsShown && (time >= done + 4 || time >= _view.Duration - 0.05))
        {
            _resultsShown = true;
            ShowResults();
        }
    }

        /// <summary>The race is over : whatever was in the way steps aside for the results.</summary>
    private void ShowResults()
    {
        // On a phone the field view is closed first so it does not sit over the results.
        if (_phone)
        {
            CloseField();
        }

        if (_view.OwnResults != null)                      // the join raises its own board
        {
            _view.OwnResults(true);
        }
        else
        {
            _results.Open(_result, _view.Pack, _view.Yours, _view.OnlyWatched);
        }
    }

        /// <summary>Watch one turning point : the race runs again with two more tracks — the
    /// racer without that move, and where it ends.</summary>
    private void Watch(RecapMoment m)
    {
        // The follow target is saved only when entering from the board, so moving from one moment
        // to another still restores the original follow.
        if (_watching == null)
        {
            _followBefore = _view.Follow;                  // remembered once for the whole session
        }

        // Clearing the previous moment first resets its tag, ghost, hold and speed-up flag before
        // the new one starts.
        EndWatch();
        _watching = m;
        // The ghost race runs in the background; Watching polls the task and shows the ghost when
        // it is done.
        _ghostTask = Background.RunInTicks(this, RaceRecap.WithoutInTicks(_view.Pack, _result, m), BadgeMetres);
        _results.Visible = false;                          // the race takes the screen, the board steps aside
        _view.OwnResults?.Invoke(false);
        // Setting the latch stops UpdateRace from reopening the results while the replay plays
        // past the finish.
        _resultsShown = true;

        // RemoveChild detaches at once, so the new header and tag are not mixed with the old
        // children that QueueFree would leave in place until the frame ends.
        foreach (Node n in _watchWhat.GetChildren())       // the chip asks again each moment
        {
            _watchWhat.RemoveChild(n);
            n.QueueFree();
        }

        Label header = MakeLabel(GameText.Get("recap.watching").ToUpperInvariant(), 13, UiTheme.Muted, UiTheme.Label);
        header.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _watchWhat.AddChild(header);
        PanelContainer tag = new()
        {
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // A delta of zero or below takes the loss colour.
        Color c = m.Delta > 0 ? RecapView.Gain : RecapView.Loss;
        tag.AddThemeStyleboxOverride("panel", UiTheme.Box(c, c.Lightened(0.3f), UiTheme.FrameDark, 5));
        tag.AddChild(MakeLabel(RecapWords.Delta(m.Delta), 18, Colors.White, UiTheme.Display));
        _watchWhat.AddChild(tag);
        (string fmt, KeywordArgs args) = RecapWords.What(_result, m);
        KeywordLine what = KeywordLine.Of(fmt, UiTheme.Label, 17, UiTheme.Ink, args, null, null, null);
        what.Wrap = false;
        what.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _watchWhat.AddChild(what);

        // The key pairs a solid swatch labelled as yours with a ghost swatch and the ghost's
        // explanation.
        _watchKey.AddChild(new GhostKey());
        _watchKey.AddChild(MakeLabel(GameText.Get("recap.ghost.you").ToUpperInvariant(), 13, UiTheme.Muted, UiTheme.Label));
        _watchKey.AddChild(new GhostKey { Ghost = true, CustomMinimumSize = new Vector2(22, 12) });
        KeywordLine key = KeywordLine.Of(GameText.Get("recap.ghost.key"), UiTheme.Label, 13, UiTheme.Muted);
        key.Wrap = false;
        key.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _watchKey.AddChild(key);

        _watchChip.Visible = true;
        // ResetSize shrinks the chip to its new content rather than keeping an earlier, wider
        // size.
        _watchChip.ResetSize();
        // The moment's WatchFrom is converted with BadgeMetres into the view's time scale, and the
        // view follows your racer.
        _view.WatchFrom(m.WatchFrom / BadgeMetres, _view.Yours);
    }

        /// <summary>While a turning point is on : the ghost runs, then both settle into their
    /// placings, and the finishes come together for one look at how it ended.</summary>
    private void Watching(double time)
    {
        // Only called from UpdateRace while _watching is set, which is what the null-forgiving
        // operator relies on.
        RecapMoment m = _watching!;
        int mine = m.Key.Entry;
        Task<RaceResult>? pending = _ghostTask;
        // A finished task is cleared so it is handled once. On success the ghost appears from the
        // moment's tick; on failure only a warning is logged and the replay continues with
        // _without left null.
        if (pending != null && pending.IsCompleted)        // the ghost is run ahead of time
        {
            _ghostTask = null;
            if (pending.IsCompletedSuccessfully)
            {
                _view.ShowGhost(_without = pending.Result, mine, m.Tick);
            }
            else
            {
                GD.PushWarning($"Recap replay failed: {pending.Exception?.GetBaseException().Message}");
            }
        }

        // A hold of 0 or more means the finish look is already on and _Process is counting it
        // down.
        if (_heldFor >= 0 || mine >= _view.Racers.Count)
        {
            return;                                        // they are holding where they finished
        }

        // The move's tag is shown for four seconds from the moment and cleared (null) outside that
        // window, e.g. a stamp of 10 shows it from 10 to 14.
        double stamp = m.Tick / BadgeMetres;
        _view.Racers[mine].Tag(time >= stamp && time < stamp + 4 ? RecapWords.Tag(m) : null,
            time >= stamp && time < stamp + 4 ? (m.Delta > 0 ? RecapView.Gain : RecapView.Loss) : null);
        // Until the ghost result arrives there is no finish time to aim for, so nothing further is
        // done.
        if (_ghostTask != null)
        {
            return;
        }

        // The later of the real and ghost finish for this racer (the ghost counts as 0 when
        // absent), capped just short of the view's end; e.g. 92 and 95 with a 120 s view gives 95.
        double think = Math.Min(Math.Max(_result.FinishTimes[mine].ToDouble(),
            _without?.FinishTimes[mine].ToDouble() ?? 0), _view.Duration - 0.05);
        if (time >= think)
        {
            // Starting the hold at 0 tells _Process to count two unpaused seconds before returning
            // to the board.
            _heldFor = 0;
            _view.SetSpeed(1f);                            // the look is real-time
            _view.Racers[mine].Tag(RecapWords.Placed(false, RaceRecap.PlaceOf(_result, mine)), UiTheme.FrameDark);
            if (_without != null)
            {
                _view.Ghost?.Tag(RecapWords.Placed(true, RaceRecap.PlaceOf(_without, mine)), RacerNode.GhostPink);
            }

            // The ghost key is replaced by a line stating the outcome without the move.
            foreach (Node n in _watchKey.GetChildren())
            {
                _watchKey.RemoveChild(n);
                n.QueueFree();
            }

            KeywordLine outcome = KeywordLine.Of(RecapWords.Outcome(m.PlaceWithout), UiTheme.Label, 15, RacerNode.GhostPink);
            outcome.Wrap = false;
            _watchKey.AddChild(outcome);
            _watchChip.ResetSize();
            return;
        }
        // Six seconds after the moment, once only, the cutaway is quieted and playback is sped up
        // so the rest reaches the finish in about six seconds. E.g. think 95 at time 40 gives 55/6
        // ≈ 9.2x, and the speed is clamped between 1x and 16x.
        if (time >= stamp + 6 && !_toTheLine)
        {
            _toTheLine = true;
            if (_view.Cutaway != null)
            {
                _view.Cutaway.Quiet = true;
            }

            _view.SetSpeed((float)Math.Clamp((think - time) / 6, 1, 16));
        }
    }

        /// <summary>Back to the board from a turning point.</summary>
    private void BackToResults()
    {
        // Returning does nothing unless a moment is being watched.
        if (_watching == null)
        {
            return;
        }

        EndWatch();
        _view.Follow = _followBefore;
        _view.SetSpeed(1f);
        // The view is left paused under the board rather than running on behind it.
        if (!_view.Paused)
        {
            _view.TogglePause();
        }

        ShowResults();
    }

    private void EndWatch()
    {
        // The pattern reads the watched racer's entry so its tag can be cleared when that racer is
        // still in the view.
        if (_watching is { Key.Entry: var mine })
        {
            if (mine < _view.Racers.Count)
            {
                _view.Racers[mine].Tag(null);
            }
        }

        _watching = null;
        _ghostTask = null;
        _without = null;
        _toTheLine = false;
        // -1 means no finish hold is running, which both Watching and _Process check.
        _heldFor = -1;
        if (_view.Cutaway != null)
        {
            _view.Cutaway.Quiet = false;
        }

        _view.HideGhost();
        _watchChip.Visible = false;
        foreach (Node n in _watchKey.GetChildren())
        {
            _watchKey.RemoveChild(n);
            n.QueueFree();
        }
    }

    private void ParseRecapArgs()
    {
        // --results-stats is a bare flag. --recap-tap and --screenshot each take the following
        // argument, so they are read only when one exists, and a non-numeric tap value is ignored.
        string[] args = OS.GetCmdlineUserArgs();
        for (int k = 0; k < args.Length; k++)
        {
            if (args[k] == "--results-stats")
            {
                _statsArg = true;
            }
            if (k + 1 < args.Length)
            {
                if (args[k] == "--recap-tap" && int.TryParse(args[k + 1], out int n))
                {
                    _tapArg = n;
                }
                if (args[k] == "--screenshot")
                {
                    _tapShots = args[k + 1];
                }
            }
        }
    }

        /// <summary>A scripted run through the results board and its stats tab, for screenshots.</summary>
    private void StatsDemo(double delta)
    {
        // Each step waits on its condition, and Next resets the timer so every delay counts from
        // the previous step. It waits for a board with cards or a recap, a shot after 1.5 s, a
        // stats tab press after 1 s, a shot after 1.5 s, then quits after 1 s.
        _tapFor += delta;
        switch (_tapStep)
        {
            case 0 when _results.Visible && (_results.Recap?.Cards.Count > 0
                || _results.Recap?.Recap != null):
                Next();
                break;
            case 1 when _tapFor >= 1.5:
                TapShot("results");
                Next();
                break;
            case 2 when _tapFor >= 1.0:
                MenuSound.Play("pop");
                _results.StatsTab.EmitSignal(Godot.BaseButton.SignalName.Pressed);
                Next();
                break;
            case 3 when _tapFor >= 1.5:
                TapShot("stats");
                Next();
                break;
            case 4 when _tapFor >= 1.0:
                GetTree().Quit(0);
                break;
        }

        void Next()
        {
            _tapStep++;
            _tapFor = 0;
        }
    }

    public override void _Process(double delta)
    {
        // On a phone, any change in the root size from the one last fitted triggers a full refit.
        if (_phone && _root.Size != _fitFor)
        {
            Refit();                                       // a rotation or a resize moves every control
        }

        // Thanks to short-circuiting, the hold only advances while a finish look is on and the
        // view is running, so a paused view holds indefinitely. Two seconds of play returns to the
        // board.
        if (_watching != null && _heldFor >= 0 && !_view.Paused
            && (_heldFor += delta) >= 2)
        {
            BackToResults();
        }

        if (_statsArg)
        {
            StatsDemo(delta);
        }

        // A negative tap index means no scripted recap run.
        if (_tapArg < 0)
        {
            return;
        }
        _tapFor += delta;
        switch (_tapStep)
        {
            case 0 when _results.Visible && _results.Recap?.Cards.Count > 0:
                Next();                                       // the results drop in, then a card is chosen for you
                break;
            case 1 when _tapFor >= 1.5:
                TapShot("results");
                Next();
                break;
            case 2 when _tapFor >= 1.0:
                // The index from --recap-tap is clamped to the last card. If that card is not a
                // MomentCard nothing is tapped, but the run still moves on.
                MomentCard? card = _results.Recap!.Cards[Math.Min(_tapArg, _results.Recap.Cards.Count - 1)] as MomentCard;
                card?.Tap();                                   // one pick only
                Next();
                break;
            // The watching shot waits for the finish hold, or for the ghost and the racer to be at
            // least 56 px apart on screen so both tracks are visible.
            case 3 when _heldFor >= 0
                || (_view.Ghost is { Visible: true } g && _watching != null
                    && (g.ScreenBody - _view.Racers[_watching.Key.Entry].ScreenBody).Length() >= 56):
                TapShot("watching");                          // the race again, two tracks, the chip
                Next();
                break;
            case 4 when _heldFor >= 0.6:
                TapShot("finish");
                Next();
                break;
            case 5 when _watching == null && _results.Visible:
                Next();
                break;
            case 6 when _tapFor >= 1.5:
                TapShot("back");
                GetTree().Quit(0);
                break;
        }

        void Next()
        {
            _tapStep++;
            _tapFor = 0;
        }
    }

    private void TapShot(string what)
    {
        // Without a --screenshot folder the shots are skipped but the run still steps through.
        if (_tapShots == null)
        {
            return;
        }

        // Files are named by step, e.g. "results" saves recap-results.png inside that folder.
        string path = _tapShots + "/recap-" + what + ".png";
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"Saved {path}");
    }

    private int Gain(int me, Frame frame)
    {
        // Returns the most places won through any one effect still in play: one that helps this
        // racer, or one that hurts others and was caused by them, ignoring bumps. An effect counts
        // from its start until 60 ticks past its end.
        int best = 0;
        int tick = frame.Tick;
        int last = _result.Frames.Count - 1;
        foreach (RaceEffect e in _effects)
        {
            if (e.Source != "bump" && (e.Racer == me ? Helps(e.Key) : e.By == me && Hurts(e.Key))
                                   && tick >= e.Start && tick < e.End + 60)
            {
                // Rank before is read the tick before the effect began, and rank after at the
                // current tick or the effect's end if sooner, both clamped to the recorded frames.
                // Lower rank is better, so 5 before and 3 after gives 2.
                int before = _result.Frames[Math.Clamp(e.Start - 1, 0, last)].Racers[me].Rank;
                int after = _result.Frames[Math.Clamp(Math.Min(tick, e.End), 0, last)].Racers[me].Rank;
                best = Math.Max(best, before - after);
            }
        }

        return best;
    }

    /// <summary>
    /// Only these effect keys count as helping the racer they are on.
    /// </summary>
    private static bool Helps(string key) => key is "speed-up" or "saving" or "fired-up" or "enduring" or "charging";

    /// <summary>
    /// Only these effect keys count as hurting, and they are credited to the racer that caused
    /// them.
    /// </summary>
    private static bool Hurts(string key) => key is "slowed" or "burned" or "drowsy" or "asleep" or "draining"
        or "poisoned" or "confused" or "paralyzed" or "line-lost" or "held";

    /// <summary>The plan a racer called, for the HUD.</summary>
    public static string PlanName(RacePlan p)
        => p switch
        {
            RacePlan.HugRail => GameText.Get("race.plan.hug-rail"),
            RacePlan.SaveForSpurt => GameText.Get("race.plan.save-for-spurt"),
            RacePlan.StalkRival => GameText.Get("race.plan.stalk-rival"),
            RacePlan.GoWide => GameText.Get("race.plan.go-wide"),
            RacePlan.PushPace => GameText.Get("race.plan.push-pace"),
            _ => GameText.Get("race.plan.none"),
        };

    /// <summary>The styles as the game names them.</summary>
    public static string StyleName(RunningStyle s)
        => s switch
        {
            RunningStyle.FrontRunner => GameText.Get("kw.front-runner.term"),
            RunningStyle.PaceChaser => GameText.Get("kw.pace-chaser.term"),
            RunningStyle.LateSurger => GameText.Get("kw.late-surger.term"),
            _ => GameText.Get("kw.end-closer.term"),
        };

        /// <summary>A word each for how a racer ran the race.</summary>
    public static string MoodName(Mood m)
        => m switch
        {
            Mood.Awful => GameText.Get("race.mood.awful"),
            Mood.Bad => GameText.Get("race.mood.bad"),
            Mood.Good => GameText.Get("race.mood.good"),
            Mood.Great => GameText.Get("race.mood.great"),
            _ => GameText.Get("race.mood.normal"),
        };

        /// <summary>The route a racer takes, as the game names it.</summary>
    public static string RouteName(RouteType r)
        => r switch
        {
            RouteType.Air => GameText.Get("race.route.air"),
            RouteType.Phase => GameText.Get("race.route.phase"),
            _ => GameText.Get("race.route.ground"),
        };

        /// <summary>The word for the kind of course a plan was laid on.</summary>
    public static string GroundName(Course c)
        => c.Theme == "mixed" ? GameText.Get("paddock.screen.mixed-title")
            : GameText.Format("paddock.screen.kind-title", new KeywordArgs().Set("kind",
                    PaddockText.KindWord(CareerField.AptitudeKind(c)), Tone.Plain)
                .Set("lower", PaddockText.KindWord(CareerField.AptitudeKind(c)).ToLowerInvariant(), Tone.Plain));

        /// <summary>The distance classes, as the game names them.</summary>
    public static string DistanceName(DistanceClass d)
        => d switch
        {
            DistanceClass.Sprint => GameText.Get("race.distance.sprint"),
            DistanceClass.Mile => GameText.Get("race.distance.mile"),
            DistanceClass.Medium => GameText.Get("race.distance.medium"),
            _ => GameText.Get("race.distance.long"),
        };

    /// <summary>The weather chip may wrap to two lines ; its font shrinks only while the text
    /// still runs onto a third.</summary>
    private void FitWeather()
    {
        // The width is the larger of the label's own width and its parent's minimum. The size
        // steps down from Sized(15) toward Sized(11) while the wrapped height exceeds 2.5 line
        // heights, i.e. while it needs a third line.
        Font font = _weather.GetThemeFont("font");
        float width = Math.Max(_weather.Size.X, (_weather.GetParent() as Control)?.CustomMinimumSize.X ?? 0);
        int fit = UiTheme.Sized(15);
        // Taking the minimum keeps the floor from ever exceeding the starting size, which would
        // skip the loop.
        int floor = Math.Min(fit, UiTheme.Sized(11));
        while (fit > floor && font.GetMultilineStringSize(_weather.Text, HorizontalAlignment.Left,
                width, fit).Y > 2.5f * font.GetHeight(fit))
        {
            fit--;
        }

        _weather.AddThemeFontSizeOverride("font_size", fit);
    }

    /// <summary>The terrain under the race leader, for the weather readout.</summary>
    private string LeaderTerrain(Frame frame)
    {
        // With terrains off in the effective rules, the readout is weather alone.
        if (!_result.Setup.EffectiveRules.Terrains)
        {
            return "";
        }

        // The leader is the racer with the lowest rank; First needs at least one racer in the
        // frame.
        RacerFrame lead = frame.Racers.OrderBy(r => r.Rank).First();
        return _result.TerrainAt(frame.Tick, lead.Pos, lead.Segment, lead.OnAlt) switch
        {
            Terrain.Electric => GameText.Get("race.terrain.electric"),
            Terrain.Grassy => GameText.Get("race.terrain.grassy"),
            Terrain.Psychic => GameText.Get("race.terrain.psychic"),
            Terrain.Misty => GameText.Get("race.terrain.misty"),
            _ => "",
        };
    }

    /// <summary>
    /// Any weather not listed reads as clear.
    /// </summary>
    private static string RaceSimulatorWeather(Weather w)
        => w switch
        {
            Weather.Rain => GameText.Get("race.weather.rain"),
            Weather.Sun => GameText.Get("race.weather.sun"),
            Weather.Sandstorm => GameText.Get("race.weather.sandstorm"),
            Weather.Snow => GameText.Get("race.weather.snow"),
            _ => GameText.Get("race.weather.clear"),
        };

        /// <summary>An elapsed time, to a tenth.</summary>
    public static string Clock(double s) => $"{(int)(s / 60)}:{s % 60:00.0}";

    public bool DeskFieldOpen => _deskOpen;
}
