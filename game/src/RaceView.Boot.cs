using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Game.Art;
using TorsaTec.Game.Hd2d;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RaceView : Node2D
{
    // Build the scene for a seed and course, yielding between steps so a staged
    // build can spread its work over frames. Idempotent (clears first); called again on re-seed.
    private IEnumerable<object?> Boot(ulong seed, string courseKey, bool inSteps)
    {
        CourseKey = courseKey;
        Seed = seed;
        // If the current pack lacks this course, the pack is reloaded before anything reads the
        // course from it.
        if (!_pack.Courses.Any(course => course.Key == courseKey))
            _pack = GameContent.LoadPack(true);
        // A run computed ahead is only used when it is this seed on this course.
        RaceResult? ranAhead = _ranAhead is { } ahead && ahead.Setup.CourseKey == courseKey && ahead.Setup.Seed == seed
            ? ahead : null;
        // The ahead result is used at most once. It is cleared even when it did not match, so a
        // stale run never feeds a later boot.
        _ranAhead = null;
        yield return null;

        // A handover result wins over a run computed ahead. Only when neither exists is the race
        // simulated, which may take many frames.
        RaceResult? ready = Handover?.Result ?? ranAhead;
        if (ready != null)
            _result = ready;
        else
            foreach (RaceResult? step in RaceSimulator.RunInTicks(_pack, Handover?.Setup ?? BuildSetup(courseKey, seed)))
            {
                // A null step means the simulation is still going, so the loop yields a tick to
                // let a staged build spread the work over frames. A non-null step replaces the
                // result, and the last one becomes the race.
                if (step == null)
                {
                    yield return BuildSteps.Tick;
                    continue;
                }
                _result = step;
            }
        yield return null;

        _contenders = _result.Contenders();
        int yours = Handover != null ? Handover.Yours
            : _playerName != null ? _result.Racers.FirstOrDefault(r => r.Species.Key == _playerName)?.Index ?? -1
            : _playerArg;
        // An index outside the racers, including the -1 from an unknown name, means there is no
        // player racer.
        Yours = yours < 0 || yours >= _result.Racers.Length ? -1 : yours;
        if (!Attract)
            SkinWardrobe.Dress(_result, Yours, _pack);

        _geometry = new TrackGeometry(_result.Course);
        _theme = TrackTheme.Load(_result.Course, HourLook);
        _weather = WeatherShown();

        // HD-2D ground: one 3D scene composites the whole frame.
        Hd2dProjection.Active = _hd2d;
        if (_hd2d)
        {
            Hd2dCurve.Build(_geometry);
            Hd2dProjection.SetGround(_geometry);
            _ground = Hd2dProjection.Material(
                GD.Load<Shader>("res://shaders/ground_weather.gdshader"));
        }

        _ground.SetShaderParameter("clouds", GameContent.Texture("tiles/weather/Clouds_Overhead.png"));
        HideGhost();
        // Everything from an earlier build is freed before rebuilding. This is what lets Boot run
        // again on a re-seed without leaving duplicate nodes behind.
        foreach ((Node2D node, _) in _anchored) node.QueueFree();
        _anchored.Clear();
        _slots.Clear();
        _track?.QueueFree();
        _trackFront?.QueueFree();
        foreach (OverlayRow row in _world.GetChildren().OfType<OverlayRow>()) row.QueueFree();
        foreach (RacerNode node in _racers) node.QueueFree();
        _racers.Clear();
        foreach (ObstacleProp prop in _props) prop.QueueFree();
        _props.Clear();
        _terrain?.QueueFree();

        // A new race rebuilds the 3D stage and its post effects.
        if (_hd2d)
        {
            _stage?.QueueFree(); _postFx?.QueueFree();
            ArtCourse.Use(); // the field's own cast and palette: runner cells and markings per course
            int runners = _result.Racers.Length;
            // Team colors are taken for indexes 1 through the field size, with duplicates removed.
            Hd2dTerrain.Teams = Enumerable.Range(1, runners).Select(i => GateColors.Of(i, runners).Bg).Distinct().ToArray();
            _stage = new Hd2dStage
            {
                Geometry = _geometry,
                Theme = _theme,
                Bends = _result.Setup.EffectiveRules.Corners,
                InSteps = inSteps,
            };
            AddChild(_stage);
            // A staged build yields once for each piece of the stage. The camera projection and
            // post effects are only read after the stage has finished building.
            if (inSteps)
            {
                // The steps build their scene staged, one piece per frame.
                foreach (object? step in _stage.Build())
                    yield return step;
                yield return null;
            }
            SpeedFx.Project = _stage.Project; // the streaks ride the camera's own tilt
            _postFx = _stage.MakePostFx(3);
            AddChild(_postFx);
        }

        TrackRenderer.Ground = !_hd2d;
        TerrainRow.Soft = _hd2d;
        TrackRenderer.Props3d = _hd2d;
        _track = new TrackRenderer { Geometry = _geometry, Theme = _theme, ZIndex = 0, Material = _ground, Bends = _result.Setup.EffectiveRules.Corners };
        Place(_track, () => (OnGround(_camera.Position.X, 0f), 0f));
        _ambience = new Ambience { Track = _track };
        _track.AddChild(_ambience);
        // In 3D the plates and ambience follow the same camera tilt as the bands.
        if (_hd2d && Hd2dProjection.Following(0f) is { } following)
            foreach (Node child in _track.GetChildren())
                if (child is TrackPlates or Ambience)
                    ((CanvasItem)child).Material = following;
        foreach (RacerInfo info in _result.Racers)
        {
            RacerNode node = new() { TrackLabels = _track.Plates };
            node.Setup(info);
            Place(node, () => (node.Position, node.Lane));
            _racers.Add(node);
        }

        // Prepasses over the event log: ability uses and signature moves.
        foreach (RaceEvent e in _result.Events)
        {
            // Events with no racer, such as field-wide lines, carry a negative index and would
            // fault the _racers lookup.
            if (e.Racer < 0) continue;
            // Sim ticks run at 20 per second, so tick 90 becomes 4.5 s. Every pass over the event
            // log uses this same divisor.
            double t = e.Tick / 20.0;
            if (e.Source.StartsWith("ability:", StringComparison.Ordinal))
            {
                // An ability answering a move lands after the move's hit.
                if (e.Target >= 0 && UsedMove(e.Target, e.Tick)) t += 0.45f;
                _racers[e.Racer].AbilityTimes.Add(t);
                if (e.Target >= 0 && e.Landed == true)
                    _racers[e.Target].Hits.Add((t, _racers[e.Racer].Info.Species.Types[0]));
            }
            else
            {
                var sig = SignatureCutIns.Find(_pack, e.Source);
                if (sig != null)
                {
                    _racers[e.Racer].Signatures.Add((t, sig.Type, _contenders[e.Racer] || e.Racer == Yours));
                    // A landing signature is a hit: the struck flash (skipped where
                    // the attack's own look draws the impact).
                    if (e.Target >= 0 && e.Landed == true && SignatureLooks.For(sig.Key) == null)
                        _racers[e.Target].Hits.Add((t, sig.Type));
                }
            }
        }
        // Signature spells from the result's effect windows.
        foreach (var effect in _result.Effects ?? [])
        {
            // Only an effect a racer cast on itself is shown as a spell. Windows with no length,
            // or whose index falls outside the built racers, are skipped.
            if (effect.Racer < 0 || effect.Racer != effect.By || effect.Racer >= _racers.Count
                || effect.End <= effect.Start)
                continue;
            var sig = SignatureCutIns.Find(_pack, effect.Source);
            if (sig == null || SignatureLooks.For(sig.Key) != null) continue;
            _racers[effect.Racer].SignatureSpells.Add(
                (effect.Start / 20.0, effect.End / 20.0,
                    sig.Type, _contenders[effect.Racer] || effect.Racer == Yours));
        }

        RacerNode.LearnSignatures(_result, _pack, _racers, _geometry,
            i => _contenders[i] || i == Yours);
        RacerNode.LearnBlinks(_result, _pack, _racers, _geometry,
            i => _contenders[i] || i == Yours);
        Cutaway?.Setup(_result, _pack, Yours);

        // Stat changes from items and moves, hazards, and each move's targets.
        foreach (RaceEvent e in _result.Events)
        {
            if (e.Racer < 0) continue;
            double t = e.Tick / 20.0;
            if (RaceEventReading.ItemRaisedStat(e))
                _racers[e.Racer].StatChanges.Add((t, true));
            if (e.Source.StartsWith("move:", StringComparison.Ordinal))
            {
                var move = _pack.GetMove(e.Source["move:".Length..]);
                bool showsUse = e.Line?.Key == "event.move.unleash"
                    || RaceEventReading.Countered(e) || RaceEventReading.RageBurst(e);
                // A wind-up line only starts the charge. The move itself is filed from its later
                // line, so filing it here too would double the animation.
                if (e.Line?.Key == "event.move.wind-up")
                    continue; // the charge holds the clock
                // A line that does not show this move's own use is not drawn as a use, unless it
                // was an unleash, counter or rage burst. Such a line can still leave a landed
                // field hazard behind.
                if (RaceEventReading.UsedMove(e) != move.Key && !showsUse)
                {
                    // Only a landed field move files a hazard.
                    if (move.Family == MoveFamily.HazardLay && e.Landed == true)
                    {
                        _racers[e.Racer].Hazards.Add((t, move));
                        if (move.Key == "sticky-web")
                            _racers[e.Racer].StatChanges.Add((t, false));
                    }
                    continue;
                }
                MoveInfo? called = RaceEventReading.Called(e) is { } ck
                    ? _pack.Moves.FirstOrDefault(m => m.Key == ck)
                    : null;
                var use = new RacerNode.MoveUse(t, move, MoveTargets(e, move), called);
                _racers[e.Racer].Moves.Add(use);
                double landing = t + 0.45f;
                // Miss and Copy outcomes get no reaction. Any other outcome that is not a hit
                // shows as a shrug on the target, tied back to the user.
                foreach (var (target, outcome) in use.Targets)
                {
                    if (outcome == RacerNode.Outcome.Hit)
                    {
                        target.Hits.Add((landing, move.Type));
                        if (move.Family == MoveFamily.Finisher || move.Note == "one-hit")
                            target.StatChanges.Add((landing, false));
                    }
                    else if (outcome is not (RacerNode.Outcome.Miss or RacerNode.Outcome.Copy))
                        target.Shrugs.Add((landing, move.Type, outcome, _racers[e.Racer]));
                }
                if (move.Family == MoveFamily.Boost)
                    _racers[e.Racer].StatChanges.Add((t, true));
            }
        }
        // Statuses derive from the frames: each switch away from running ends its run.
        for (int i = 0; i < _racers.Count; i++)
        {
            RacerStatus prev = RacerStatus.None;
            int since = 0;
            // The loop runs one step past the last frame, treating that step as Running, so a
            // status still held at the end of the race is closed at the final frame rather than
            // dropped.
            for (int f = 0; f <= _result.Frames.Count; f++)
            {
                RacerStatus now = f < _result.Frames.Count
                    ? _result.Frames[f].Racers[i].Status : RacerStatus.None;
                if (now == prev) continue;
                if (prev != RacerStatus.None)
                    _racers[i].Statuses.Add((since / 20.0,
                        f / 20.0, prev));
                (prev, since) = (now, f);
            }
        }

        // The fired-up spans from the sim's status lines.
        foreach (RaceEvent e in _result.Events)
        {
            if (e.Kind != RaceEventKind.FiredUp || e.Racer < 0) continue;
            double t = e.Tick / 20.0;
            var on = _racers[e.Racer].FiredUp;
            // A fired-up span opens with Duration as its end. A later calming line closes only the
            // most recent span, and only when that span is still open, so a calming line with no
            // open span is ignored.
            if (RaceEventReading.IsFiredUp(e)) on.Add((t, Duration));
            else if (RaceEventReading.IsCalming(e) && on.Count > 0 && on[^1].Until >= Duration)
                on[^1] = (on[^1].T, t);
        }

        // A last spurt lasts until the racer finishes or is derailed.
        foreach (RaceEvent e in _result.Events)
        {
            if (e.Racer < 0 || !RaceEventReading.IsLastSpurt(e)) continue;
            int end = e.Tick;
            // The spurt ends at the first frame where the racer is Finished or Derailed. If
            // neither happens, it runs to the frame count.
            while (end < _result.Frames.Count && _result.Frames[end].Racers[e.Racer].Action
                is not (RacerAction.Finished or RacerAction.Exhausted))
                end += 1;
            _racers[e.Racer].Spurts.Add((e.Tick / 20.0, end / 20.0));
        }
        RacerNode.AddDuels(_result, _racers);
        RacerNode.AddHeldItems(_result, _racers);
        RacerNode.AddTraverses(_result, _pack, _racers);
        foreach (RacerNode r in _racers) r.AddGlides(_result);
        RacerNode.AddPlans(_result, _racers);

        // Overlay rows cover lanes -1 through 12 in the flat view only. Each row's ZIndex grows
        // with its lane, so nearer lanes draw over farther ones.
        for (int lane = -1; lane <= 12; lane++)
        {
            if (_hd2d) continue;
            int row = lane;
            var o = new OverlayRow { Track = _track, Lane = row, ZIndex = 10 + row, Material = _ground };
            Place(o, () => (OnGround(_camera.Position.X, row), row));
        }

        foreach (FieldObstacle o in Obstacles())
        {
            int first = o.FirstLane, last = o.LastLane;
            // A bar gets a single prop on lane -1, which sits just above the track. Other
            // obstacles get one prop for each lane from first to last, inclusive.
            IEnumerable<int> lanes = o.Obstacle.Kind == ObstacleKind.Boulder ? [-1] : Enumerable.Range(first, last - first + 1);
            foreach (int lane in lanes)
            {
                var p = new ObstacleProp { Track = _track, Obstacle = o, Lane = lane,
                    ZIndex = lane < 0 ? 1 : 10 + lane };
                // A bar across the field sits on the middle of the lanes.
                float at = lane < 0 ? 5.5f : lane;
                Place(p, () => (OnGround(o.X, at), at));
                _props.Add(p);
            }
            // The placed prop replaces the field tile it stood for.
            if (_theme.Obstacles.TryGetValue(o.Obstacle.Kind, out DungeonTileset? propSet))
                propSet.Lone();
        }

        _terrain = new TerrainLayer { Track = _track };
        _terrain.Setup(_result, _racers);
        Place(_terrain, () => (OnGround(_camera.Position.X, 0f), 0f));
        foreach (RacerNode node in _racers)
        {
            // Moves and hits are ordered by priority once, after every pass has added to them, so
            // later passes cannot break the order.
            node.Moves.Sort((a, b) => PriorityOf(a.Move).CompareTo(PriorityOf(b.Move)));
            node.Hits.Sort((a, b) => PriorityOf(a.Type).CompareTo(PriorityOf(b.Type)));
        }

        _trackFront = new TrackFront { Track = _track, ZIndex = FrontOver };
        if (_hd2d) _trackFront.Material = Hd2dProjection.Material(null, false, 12.5f);
        Place(_trackFront, () => (OnGround(_camera.Position.X, 0f), 0f));

        _backdrop.Theme = _theme;
        // Playback state is reset so the new race starts at time zero, unpaused, with the camera
        // snapped rather than easing in.
        _time = 0;
        _eventCursor = 0;
        _paused = false;
        _snapCamera = true;
        _planSeed = seed;
        Replan(_watchArg);
        _follow = _followName != null ? _result.Racers.FirstOrDefault(r => r.Species.Key == _followName)?.Index ?? -1
            : _followArg;

        _hud.OnNewRace(_result);

        GD.Print($"{_result.Course.Name} seed {seed}: winner {_result.Racers[_result.Placings[0]].Species.Name} " +
                 $"in {_result.WinnerTime}s, hash {_result.Hash():x16}");
        UpdateView(0);
    }

    // A racer draws the last of its moves or hits still showing, so the sort puts the one to show
    // last: a move that acts over a flavour move (MoveFamily's order), a hit by the type chart's order.
    private static int PriorityOf(MoveInfo move) => (int)move.Family;
    private int PriorityOf(string type) => Array.IndexOf(_pack.TypeChart.Types, type);
}
