using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RaceView : Node2D
{
    private ulong _planSeed;

    /// <summary>
    /// Runs the race ahead behind the loading curtain, so that <see cref="StartRace"/> can take it as it stands;
    /// <paramref name="then"/> runs once it is done.
    /// </summary>
    public void RunAhead(Node owner, Action then)
    {
        _pack = GameContent.LoadPack();
        if (!_pack.Courses.Any(c => c.Key == CourseKey))
            _pack = GameContent.LoadPack(true);
        LoadingCurtain.Run(owner, RaceSimulator.RunInTicks(_pack, BuildSetup(CourseKey, Seed)), result =>
        {
            _ranAhead = result;
            then();
        });
    }

    /// <summary>Builds and shows the race for this course and seed, every step at once.</summary>
    public void StartRace(string courseKey, ulong seed) => BuildSteps.RunAll(Boot(seed, courseKey, false));

    /// <summary>
    /// The obstacles on this course, when the rules let them slow the race: one per segment that has one,
    /// carrying what the race log and the frames say happened at it.
    /// </summary>
    private List<FieldObstacle> Obstacles()
    {
        var list = new List<FieldObstacle>();
        if (!_result.Setup.EffectiveRules.FieldObstacles) return list;
        for (var s = 0; s < _result.Course.Segments.Length; s++)
            if (_result.Course.Segments[s].Obstacle is { } o)
                list.Add(new FieldObstacle
                {
                    Segment = s,
                    Obstacle = o,
                    // where a runner crosses it, which is where the overlay puts it
                    X = _geometry.StartX[s] + o.At * 10f,
                    FirstLane = o.Lanes is [var a, _] ? a : 0,
                    LastLane = o.Lanes is [_, var b] ? b : 11,
                });
        foreach (var e in _result.Events)
            if (e.Source.StartsWith("obstacle:", StringComparison.Ordinal) &&
                list.FirstOrDefault(o => o.Segment == e.Segment) is { } fo)
            {
                // Events are logged per tick and the race runs 20 ticks a second, so tick 30 lands
                // at 1.5 s; every tick-to-seconds conversion here divides by 20.
                double at = e.Tick / 20d;
                // An event with no racer is the obstacle itself changing, such as regrowing, and
                // is recorded as a change with no lane (-1).
                if (e.Racer < 0)
                    fo.Changes.Add((at, true, "", -1));
                else if (!RaceEventReading.RanInto(e))
                {
                    // The tick is clamped to the frame range so an event logged at or past the
                    // last frame still reads a frame; the lane is rounded to the nearest whole
                    // lane.
                    var lane = Mathf.RoundToInt((float)_result.Frames[Math.Clamp(e.Tick, 0, _result.Frames.Count - 1)].Racers[e.Racer].Lane.ToDouble());
                    var how = RaceEventReading.ObstacleCleared(e);
                    fo.Changes.Add((at, false, how, lane));
                    if (RaceEventReading.UsedMove(e) is { } move
                        && _pack.Moves.FirstOrDefault(m => m.Key == move) is { } used)
                        _racers[e.Racer].Moves.Add(new RacerNode.MoveUse(at, used, [], null));
                }
            }
        var frames = _result.Frames;
        for (var i = 0; i < _racers.Count; i++)
            for (var f = 0; f < frames.Count; f++)
                if (frames[f].Racers[i].Stuck && (f == 0 || !frames[f - 1].Racers[i].Stuck))
                {
                    // Scans forward to the last frame of this stuck run, so one continuous stretch
                    // becomes a single entry ending one tick after its last stuck frame.
                    var end = f;
                    while (end + 1 < frames.Count && frames[end + 1].Racers[i].Stuck) end++;
                    // A stuck stretch counts only when the racer's segment has an obstacle in the
                    // list; being stuck anywhere else is not recorded.
                    if (list.FirstOrDefault(o => o.Segment == frames[f].Racers[i].Segment) is { } fo)
                    {
                        (double From, double Until) = (f / 20d, (end + 1) / 20d);
                        fo.Stuck.Add((From, Until, _racers[i]));
                        _racers[i].Stuck.Add((From, Until, fo));
                        _racers[i].Hits.Add((From, fo.Obstacle.Kind switch
                        {
                            TorsaTec.Sim.ObstacleKind.Tree => "grass",
                            TorsaTec.Sim.ObstacleKind.Whirlpool => "water",
                            _ => "rock",
                        }));
                    }
                }
        for (var i = 0; i < _racers.Count; i++)
        {
            var route = _racers[i].Info.Species.Route;
            // Only land and track racers can pass over an obstacle; track racers also skip water,
            // so they never get a pass there.
            if (route is not (TorsaTec.Sim.RouteType.Air or TorsaTec.Sim.RouteType.Phase)) continue;
            foreach (FieldObstacle o in list)
                if (route != TorsaTec.Sim.RouteType.Phase || o.Obstacle.Kind != TorsaTec.Sim.ObstacleKind.Whirlpool)
                {
                    // Finds the first frame where the racer is on this segment, off the alternate
                    // path, and at or past the obstacle's crossing point; positions scale by 10,
                    // the same as X above.
                    int i2 = 0;
                    while (i2 < frames.Count && !(frames[i2].Racers[i].Segment == o.Segment
                        && !frames[i2].Racers[i].OnAlt
                        && frames[i2].Racers[i].Pos.ToDouble() * 10 >= o.X)) i2++;
                    // The racer never reached this obstacle on the main path, so there is nothing
                    // to pass.
                    if (i2 == frames.Count) continue;
                    double at = i2 / 20d;
                    int lane = Mathf.RoundToInt((float)frames[i2].Racers[i].Lane.ToDouble());
                    // A pass is kept only if the obstacle still stands at that moment and the
                    // racer's lane falls within its lane span, both ends included.
                    if (o.At(at).MouthOpen && lane >= o.FirstLane && lane <= o.LastLane)
                        _racers[i].Passes.Add((at, o, lane));
                }
        }
        return list;
    }

    /// <summary>Who each race move acts on, as the replay reads the race.</summary>
    private (RacerNode Target, RacerNode.Outcome Outcome)[] MoveTargets(RaceEvent e, MoveInfo move)
    {
        var list = new List<(RacerNode, RacerNode.Outcome)>();
        // Racers who blocked or reversed this move in the same tick.
        foreach (var h in _result.Events)
            if (h.Tick == e.Tick && h.Racer >= 0 && h.Racer != e.Racer && h.Target == e.Racer && h.Landed == false
                && (RaceEventReading.Outcome(h) == MoveOutcome.Blocked || (RaceEventReading.Countered(h) && h.Source == e.Source)))
                list.Add((_racers[h.Racer], RaceEventReading.Countered(h) ? RacerNode.Outcome.Absorb : RacerNode.Outcome.Protect));
        // A target is added unless it is the mover itself or is already listed as blocking or
        // reversing; Landed being null counts as felt, not as a miss.
        if (e.Target is var at && at >= 0 && at != e.Racer
            && !list.Any(r => r.Item1.Info.Index == e.Target))
            list.Add((_racers[e.Target], e.Landed != false ? RacerNode.Outcome.Hit
                : RaceEventReading.Avoided(e) ? RacerNode.Outcome.Block : RacerNode.Outcome.Miss));
        // The copy source is range-checked before indexing the racer list.
        if (RaceEventReading.CopiedFrom(e) is { } from && from >= 0 && from < _racers.Count && from != e.Racer)
            list.Add((_racers[from], RacerNode.Outcome.Copy));
        // Splash hits name only racers other than the mover and its main target, so no one appears
        // twice.
        if (e.Landed == true)
            foreach (int h in RaceEventReading.HitRacers(e))
                if (h != e.Racer && h != e.Target)
                    list.Add((_racers[h], RacerNode.Outcome.Hit));
        return list.Select(r => (r.Item1, r.Item2)).ToArray();
    }

    // Whether the racer played a move at this tick, read from the race's own log.
    private bool UsedMove(int racer, int tick) => _result.Events.Any(o => o.Tick == tick && o.Racer == racer
        && o.Source.StartsWith("move:", StringComparison.Ordinal) && RaceEventReading.UsedMove(o) != null);

    /// <summary>
    /// Plays the race again from the start; once it has been watched past the podium, with a new camera plan.
    /// </summary>
    public void Restart()
    {
        EndSharedClock();
        // Takes the finish time of the third placer, or of the last one when fewer than three
        // placed; with three finishers this is Placings[2].
        double end = _result.FinishTimes[_result.Placings[Math.Min(2, _result.Placings.Length - 1)]].ToDouble();
        // A new camera plan only comes once the viewer has got 4 s past the podium, or to just
        // short of the end if that comes first; an early restart keeps the current plan.
        if (_time >= Math.Min(end + 4, Duration - 0.05)) Replan(_viewing + 1);
        _time = 0;
        _eventCursor = 0;
        _paused = false;
        _hud.OnRestart();
    }

    /// <summary>The segments that get stands, or an interior hall, around them.</summary>
    private System.Collections.Generic.HashSet<int> Fenced()
    {
        var set = new System.Collections.Generic.HashSet<int>();
        // A dressed course's interior is a hall, not just when the voxel stage is on.
        bool hallByLook = Hd2d.Hd2dVoxel.On || Art.ArtCourse.Dresses(_result.Course);
        // Both bounds are checked because the course and the theme's looks may not have the same
        // length.
        for (var i = 0; i < _result.Course.Segments.Length && i < _theme.Looks.Length; i++)
            if (hallByLook && _theme.Looks[i].Set == "interior" && _result.Course.Segments[i].Kind
                    is not (SegmentKind.Run or SegmentKind.Climb))
                set.Add(i);
            else if (_theme.Looks[i].Top == "stands" || (TrackRenderer.FinishStands && _result.Course.Segments[i].Kind == SegmentKind.Final))
                set.Add(i);
        return set;
    }
    private System.Collections.Generic.HashSet<int> Vistas()
    {
        var vistas = new System.Collections.Generic.HashSet<int>();
        for (var i = 0; i < _result.Course.Segments.Length && i < _theme.Looks.Length; i++)
            if (_theme.Looks[i].Vista) vistas.Add(i);
        return vistas;
    }

    private System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlySet<RaceDirector.Kind>> Avoid()
    {
        var avoid = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlySet<RaceDirector.Kind>>();
        for (var i = 0; i < _result.Course.Segments.Length && i < _theme.Looks.Length; i++)
        {
            var given = _theme.Looks[i].Dress?.CameraAvoid;
            if (given == null || given.Count == 0) continue;
            var set = new System.Collections.Generic.HashSet<RaceDirector.Kind>();
            foreach (var name in given)
                if (System.Enum.TryParse<RaceDirector.Kind>(name, ignoreCase: true, out var kind))
                    set.Add(kind);
                else GD.PushError(_result.Course.Key + ": the look file's camera avoids \"" + name + "\", which isn't a kind of shot");
            // A segment is entered even when every name failed to parse, leaving an empty set.
            avoid[i] = set;
        }
        return avoid;
    }

    /// <summary>A new plan, to watch this race differently, without running it again.</summary>
    private void Replan(int viewing)
    {
        _viewing = viewing;
        _director = RaceDirector.Watch(
            _result,
            _planSeed,
            viewing,
            Yours,
            Fenced(),
            Vistas(), Avoid());
        // Plays the speed-adjusted plan while keeping the base one; the two may be the same
        // object, which is why the lines are only printed twice when they differ.
        var faster = _director.AtSpeed(_speed);
        (_playing, _playingSpeed) = (faster, _speed);
        // Clears the held and on-screen shots so nothing from the old plan carries over.
        _hold = null; _onScreen = null;
        if (_printShots)
        {
            if (viewing > 0) GD.Print($"viewing {viewing + 1}: director seed {RaceDirector.Rewatch(_planSeed, viewing)}");
            // The player's racer, told before the plan.
            if (Yours >= 0) GD.Print(RaceDirector.YoursLine(_result, Yours));
            foreach (var line in _director.Lines(_result))
                GD.Print(line);
            if (!ReferenceEquals(_playing, _director))
                foreach (var line in _playing.Lines(_result))
                    GD.Print(line);
        }
    }

    /// <summary>Go over this race again from a set moment, without running it again.</summary>
    public void WatchFrom(double seconds, int follow)
    {
        EndSharedClock();
        JumpTo(seconds, follow);
    }

    private void JumpTo(double seconds, int follow)
    {
        _time = Math.Clamp(seconds, 0, Duration);
        // The event cursor stops after the last event at or before this tick, so those events are
        // not replayed when play resumes.
        int tick = (int)(_time * 20d);
        _eventCursor = 0;
        while (_eventCursor < _result.Events.Count && _result.Events[_eventCursor].Tick <= tick)
            _eventCursor++;
        (_paused, _speed, _follow, _snapCamera) = (false, 1, follow, true);
    }

    /// <summary>
    /// Shows racer <paramref name="entry"/> a second time, as a ghost running the race <paramref name="without"/>,
    /// fading in from <paramref name="fromTick"/>.
    /// </summary>
    public void ShowGhost(RaceResult without, int entry, int fromTick)
    {
        HideGhost();
        // An out-of-range entry leaves no ghost, because the old one is already hidden.
        if (entry < 0 || entry >= _racers.Count) return;
        var ghost = new RacerNode { Ghost = true, TrackLabels = _track.Plates, Visible = false };
        ghost.Setup(_result.Racers[entry]);
        ghost.AddGlides(without);
        ghost.Tag(GameText.Get("recap.ghost.tag"), RacerNode.GhostPink);
        // The slot reads the ghost's own position and lane every time it is asked.
        Place(ghost, () => (ghost.Position, ghost.Lane));
        (_ghost, _ghostRace, _ghostOf, _ghostFrom) = (ghost, without, entry, fromTick / 20d);
    }

    /// <summary>Takes the ghost off the track, with its slot.</summary>
    public void HideGhost()
    {
        if (_ghost is null) return;
        var at = Slot(_ghost);
        // The anchor, the slot entry and the node all go together; otherwise a stale anchor would
        // point at a freed node.
        _anchored.RemoveAll(a => ReferenceEquals(a.Item1, at));
        _slots.Remove(_ghost);
        at.QueueFree();
        (_ghost, _ghostRace, _ghostOf) = (null, null, -1);
    }

    /// <summary>The ghost's place at one replay tick: between its frames, fading in over
    /// <see cref="GhostFadeIn"/> seconds.</summary>
    private void ShowGhostAt(double tick)
    {
        if (_ghost is null || _ghostRace is null) return;
        int last = _ghostRace.Frames.Count - 1;
        // The two frames are clamped to the ghost race's last frame, so ticks past its end hold
        // the ghost on that final frame.
        int i = Math.Clamp((int)tick, 0, last), next = Math.Min(i + 1, last);
        RacerFrame before = _ghostRace.Frames[i].Racers[_ghostOf], after = _ghostRace.Frames[next].Racers[_ghostOf];
        // For example, with a fade of 0.5 s, the ghost is 0.25 s past its start and shows at half
        // opacity.
        float appear = (float)Math.Clamp((_time - _ghostFrom) / GhostFadeIn, 0d, 1d);
        _ghost.Visible = appear > 0;
        if (appear <= 0) return;
        _ghost.Selected = true; _ghost.Waited = _waited; _ghost.OwnTurn = _racers[_ghostOf].OwnTurn; _ghost.Back = _racers[_ghostOf].Back;
        _ghost.Show(_geometry, _theme.Looks[Math.Clamp((int)before.Segment, 0, _theme.Looks.Length - 1)],
            before, after, (float)Math.Clamp(tick - i, 0d, 1d), _time);
        _ghost.Modulate *= new Color(1, 1, 1, appear);  // extends, never overrides, the racer's own modulate
    }

    /// <summary>The racers the camera follows: the followed one, and the ghost too while it shows and runs as
    /// the same racer.</summary>
    private List<int> Followed()
    {
        var ghost = _ghost;
        // The ghost counts as followed only when visible and when it is the same racer; the index
        // after the pack stands for it, as Runner reads it.
        if (ghost is null || !ghost.Visible || _ghostOf != _follow) return [_follow];
        return [_follow, _racers.Count];
    }

    /// <summary>RacerNode <paramref name="i"/>, or the ghost node for the index after the pack.</summary>
    private RacerNode Runner(int i) => i < _racers.Count ? _racers[i] : _ghost;

    private IEnumerable<RacerNode> RacersAndGhost() => _ghost is null ? _racers : _racers.Append(_ghost);

    public void TogglePause() { if (SharedClock == null) _paused = !_paused; }
    public void SetSpeed(float s) { if (SharedClock == null) _speed = s; }

    /// <summary>Race time from the shared live clock, never going back: the cutaway catches up with it, and
    /// reaching the end lets go of the clock.</summary>
    private double SharedTime(double delta)
    {
        double target = Math.Min(_liveClock.At(SharedClock()), (double)Duration);
        // The clock never runs backward: a target at or behind the current time keeps the current
        // time.
        if (target <= _time) return _time;
        SpeedFx.Rate(_time, delta, 1);
        Cutaway?.Advance(_time, target - _time);
        if (target >= Duration) EndSharedClock();
        return target;
    }

    private void EndSharedClock()
    {
        if (SharedClock == null) return;
        (SharedClock, _liveClock, SignatureCutaway.SharedClock, (_paused, _speed)) = (null, null, false, (false, 1));
    }
    /// <summary>
    /// Picking the racer already followed stops following (-1).
    /// </summary>
    public void SetFollow(int racer) => _follow = _follow == racer ? -1 : racer;

    public void SetTypeDuels(bool on) { TypeDuels = on; StartRace(CourseKey, Seed); }
    public void SetLatePacing(bool on) { LatePacing = on; StartRace(CourseKey, Seed); }
    /// <summary>
    /// Skill triggers need moves: turning moves off also turns triggers off, and turning triggers
    /// on turns moves on.
    /// </summary>
    public void SetMoves(bool on) { Moves = on; SkillTriggers &= on; StartRace(CourseKey, Seed); }
    public void SetSkillTriggers(bool on) { SkillTriggers = on; Moves |= on; StartRace(CourseKey, Seed); }
    public void SetHeldItems(bool on) { HeldItems = on; StartRace(CourseKey, Seed); }
    public void SetReactiveAbilities(bool on) { ReactiveAbilities = on; StartRace(CourseKey, Seed); }
    public void SetCorners(bool on) { Corners = on; StartRace(CourseKey, Seed); }
    public void SetStruggles(bool on) { Struggles = on; StartRace(CourseKey, Seed); }
    public void SetFieldObstacles(bool on) { FieldObstacles = on; StartRace(CourseKey, Seed); }
    public void SetSignatures(bool on) { Signatures = on; StartRace(CourseKey, Seed); }
    public void SetRacePlans(bool on) { RacePlans = on; StartRace(CourseKey, Seed); }
    public void SetTerrains(bool on) { Terrains = on; StartRace(CourseKey, Seed); }
    public void SetItemAbilities(bool on) { ItemAbilities = on; StartRace(CourseKey, Seed); }
    public void SetPressure(bool on) { Pressure = on; StartRace(CourseKey, Seed); }
    public void SetCornerSkills(bool on) { CornerSkills = on; StartRace(CourseKey, Seed); }
    public void SetFieldMoves(bool on) { FieldMoves = on; StartRace(CourseKey, Seed); }
    public void SetObstacleRegrowth(bool on) { ObstacleRegrowth = on; StartRace(CourseKey, Seed); }
    public void SetItemClause(bool on) { ItemClause = on; StartRace(CourseKey, Seed); }

    /// <summary>Picks a new seed so we can see differing race replays.</summary>
    public void NewRace(string courseKey = null)
    {
        courseKey ??= CourseKey;
        // The seed is never zero; it is at least 1 and below 1,000,000.
        var seed = (ulong)Random.Shared.NextInt64(1, 1_000_000);
        if (GameSettings.InBrowser)
        {
            // In the browser the race is built in steps, behind a curtain.
            LoadingCurtain.Drop(this, CourseInfo.Get(courseKey)?.Title ?? "");
            StartRaceInSteps(courseKey, seed, () => Start?.Begin());
            return;
        }
        StartRace(courseKey, seed);
        Start?.Begin();
    }

    /// <summary>Seconds of the race: every tick's one more frame when playing at full speed.</summary>
    public double Duration => _result.Frames.Count / 20d;

    public override void _Process(double delta)
    {
        if (!Attract) LoadingCurtain.Lift();
        // Consumed in order: a trigger lost to a slow frame still fires on the next one.
        while (_speedAt.Count > 0 && _time >= _speedAt.Peek().time) SetSpeed(_speedAt.Dequeue().speed);

        // While holding, only the waited time moves on and race time stands still.
        if (!_paused && Holding)
            _waited += delta;
        else if (SharedClock != null) _time = SharedTime(delta);
        else if (!_paused) _time = Math.Min(Cutaway.Advance(_time, delta * _speed * SpeedFx.Rate(_time, delta, _speed)), Duration);
        _hud.Visible = !Attract && !Holding && !Hides("hud");
        _hud.TitleCard = Start == null;
        // The orbit waits until the stage can turn.
        if (_orbit > 0 && Hd2d.Hd2dStage.Turned)
        {
            _orbitFrom ??= Hd2d.Hd2dStage.Yaw;
            // The stage swings on a sine with an 8 s period, around the yaw it had when the orbit
            // began.
            Hd2d.Hd2dStage.Yaw = _orbitFrom.Value + _orbit * Mathf.Sin(Mathf.Tau * (float)_time / 8);
            RacerNode.Turn = RaceDirector.Rows(Hd2d.Hd2dStage.Yaw);
        }
        UpdateView(delta);
        if (_frameStats) FrameStats();
        // Quitting happens at the set time, or at the end when the race is shorter, after the
        // camera and facing checks are closed.
        if (_quitAt > 0 && _time >= Math.Min(_quitAt, Duration)) { EndCameraCheck(); EndFacingCheck(); GetTree().Quit(); }

        while (_taps.Count > 0 && _time >= _taps.Peek().time) _hud.Tap(_taps.Dequeue().text);

        if (_shotDir != null && _shotTimes.Count > 0 && _time >= _shotTimes.Peek())
        {
            var at = _shotTimes.Dequeue();
            // The image comes from the viewport's current texture, so it is whatever was drawn
            // before this frame's update.
            var image = GetViewport().GetTexture().GetImage();
            // The file name carries the whole second, padded to three digits, so 12.7 s becomes
            // "012s".
            var path = $"{_shotDir}/race-{CourseKey}-{(int)at:000}s.png";
            image.SavePng(path);
            GD.Print($"Saved {path}");
            CareerMeasure.Still(this, path);
            // The program quits once the last screenshot is saved.
            if (_shotTimes.Count == 0) GetTree().Quit();
        }
    }
}
