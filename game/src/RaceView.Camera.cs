/*
 * Plays back a race replay each frame, reading the simulation at 20 ticks per second of view time
 * and blending each racer between the two frames around that point. It then picks the racers to
 * frame: a spotlight shot, a director shot, the followed racers, or the leading four. It zooms and
 * pans the 2D camera toward them, snapping on a hard cut and easing otherwise. When a 3D stage
 * exists, it writes the shot's yaw, tilt, nearness, lens and stand into the static Hd2dStage
 * settings, blending the shot being eased out of. It then sets draw depths and drives terrain,
 * weather, backdrop, light and event announcements. Fields such as _onScreen, _rider, _settle and
 * _yawOffSwitchback carry state from one call to the next.
 */
using Godot;
using TorsaTec.Design;
using TorsaTec.Game.Hd2d;
using System;
using System.Collections.Generic;
using System.Linq;
using Sim = TorsaTec.Sim;

namespace TorsaTec.Game
{
    /// <summary>
    /// Draws a replay through a 3D-feeling camera: the 2D racers are
    /// orthographic sprites on one shared track plane, viewed through a
    /// camera that follows them along it (section 4.6). On flat straights it
    /// is pure sidescroller; through switchbacks it tilts into an
    /// over-the-shoulder chase.
    /// </summary>
    public partial class RaceView : Node2D
    {
        /// <summary>
        /// delta is the frame time in seconds; a delta of zero or less makes the camera jump
        /// straight to its target instead of easing.
        /// </summary>
        private void UpdateView(double delta)
        {
            // Distance between two points on the ground plane only (X and Z), so height
            // differences do not change depth order.
            float Across(Vector3 th, Vector3 ty) =>
                new Vector2(th.X - ty.X, th.Z - ty.Z).Length();

            // Example: _time 1.525 s gives simTime 30.5, so frames 30 and 31 are blended with
            // alpha 0.5. At the last frame i1 equals i0, so both ends of the blend are the same
            // frame.
            double simTime = _time * 20.0;
            int i0 = Math.Clamp((int)simTime, 0, _result.Frames.Count - 1);
            int i1 = Math.Min(i0 + 1, _result.Frames.Count - 1);
            float alpha = (float)(simTime - i0);
            Sim.Frame fa = _result.Frames[i0], fb = _result.Frames[i1];

            for (int i = 0; i < _racers.Count; i++)
            {
                _racers[i].Selected = i == Marked; _racers[i].Waited = _waited;
                // Segment indices beyond the theme's looks fall back to the last look rather than
                // throwing.
                int segment = Math.Clamp(fa.Racers[i].Segment, 0, _theme.Looks.Length - 1);
                _racers[i].Show(_geometry, _theme.Looks[segment], fa.Racers[i], fb.Racers[i], alpha, _time);
            }
            ShowGhostAt(simTime);
            foreach (var prop in _props) { prop.Time = _time; prop.QueueRedraw(); }

            Rect2 vp = GetViewportRect();
            Vector2 viewport = vp.Size;

            // Keeps racers still running or still moving after finishing, and sorts them by rank.
            // Rank 0 is mapped to 255, so unranked racers sort last.
            var order = Enumerable.Range(0, _racers.Count)
                .Where(i => fa.Racers[i].Action != Sim.RacerAction.Finished || fa.Racers[i].Speed.ToDouble() > 0)
                .OrderBy(i => fa.Racers[i].Rank == 0 ? (byte)255 : fa.Racers[i].Rank)
                .ToList();
            // Once every racer has finished and stopped, the winner is framed, so the subject list
            // is never empty.
            if (order.Count == 0) order = new List<int> { _result.Placings[0] };

            // ---- The director's shot and, while it is easing in, the shot it
            //      eases out of. A change of shot without an ease counts as a cut.
            RaceDirector.Shot spot = null;
            RaceDirector.Shot easing = null;
            float share = 1f;
            // A spotlight takes priority over the director. The director only chooses shots in
            // dynamic mode while no racer is being followed.
            if (_stage != null && _spotlight != null)
            {
                spot = _spotlight;
                _onScreenIn = null;
            }
            else if (_stage != null && Hd2dStage.Mode == CameraMode.Dynamic && _follow < 0)
            {
                var (shot, found) = DirectorShot();
                spot = shot;
                // EaseInto returns the shot being eased out of, if any, and share, the weight of
                // the new shot: 0 shows the old shot and 1 the new one.
                var (spare, blend) = found.EaseInto(shot, _time);
                easing = spare;
                share = blend;
                _onScreenIn = found;
            }
            // Any change of shot resets the on-screen timer. It counts as a hard cut only when
            // there is no shot to ease from or that shot is not the one shown last frame; only
            // hard cuts increment Cuts and snap the camera.
            bool cuts = spot != null && (_onScreen == null || !RaceDirector.Same(spot, _onScreen));
            bool easesIn = cuts && (easing == null || _onScreen == null || !RaceDirector.Same(easing, _onScreen));
            _onScreenFor += delta;
            if (cuts)
            {
                if (easesIn) Hd2d.Hd2dStage.Cuts++;
                if (_printShots)
                    GD.Print($"{(easesIn ? "cut" : "ease")} {_time,6:0.00}s {spot.Kind,-8} at {_speed:0.##}x, after {_onScreenFor:0.00} s of {_onScreen?.Kind.ToString() ?? "-"}");
                _onScreenFor = 0;
            }
            _onScreen = spot;
            // subjects[0] is treated as the lead subject for the rest of the method: rider
            // tracking, curvature, aiming and depth all key off it.
            var subjects = spot != null ? Subjects(spot, order, fa) : _follow >= 0 ? Followed() : order.Take(4).ToList();

            // Within RunIn of the course end the minimum zoom passed to Shot rises from MinZoom to
            // 1, keeping the finish tight.
            bool inFinal = _result.Course.Length - fa.Racers[subjects[0]].Pos.ToDouble() < RunIn;
            bool both = spot != null && Both(spot, subjects, fa);
            float targetZoom = spot != null
                ? ZoomOf(spot, subjects, viewport, fa)
                : Shot(subjects, viewport, _follow >= 0 || inFinal ? 1f : MinZoom) * (_follow >= 0 ? _followZoom : 1f);

            var subjectsIn = easing != null ? Subjects(easing, order, fa) : null;
            bool bothIn = subjectsIn != null && Both(easing, subjectsIn, fa);
            // targetZoomIn holds the new shot's own zoom before targetZoom is overwritten with the
            // blend. Example: old zoom 2, new zoom 1, share 0.25 gives 1.75.
            float targetZoomIn = targetZoom;
            float zoomIn = subjectsIn != null ? ZoomOf(easing, subjectsIn, viewport, fa) : targetZoom;
            if (subjectsIn != null) targetZoom = Mathf.Lerp(zoomIn, targetZoomIn, share);

            // Zoom and position jump straight to the shot on a cut, then settle.
            bool snap = (delta <= 0 || _snapCamera) || easesIn;
            // _snapCamera is only cleared on a real frame during attract mode or while the HUD is
            // covered; otherwise it keeps snapping.
            if (delta > 0 && (Attract || _hud.Covered != null)) _snapCamera = false;
            // The ease rate scales with replay speed and is capped at 1. Example: delta 1/60 at 4x
            // speed moves 10% of the way each frame.
            float viewZoom = Mathf.Lerp(_camera.Zoom.X, targetZoom, snap ? 1f : (float)Math.Min(1, delta * 1.5 * Math.Max(1f, _speed)));
            _camera.Zoom = new Vector2(viewZoom, viewZoom);

            // While the same racer leads the shot, the camera moves with it.
            if (subjects[0] == _rider && !snap)
                _camera.Position += _racers[_rider].Position - _riderAt;
            _rider = subjects[0]; _riderAt = _racers[subjects[0]].Position;

            // A Front shot frames only the lead subject.
            Frame(spot?.Kind == RaceDirector.Kind.Front ? subjects.Take(1).ToList() : subjects, viewZoom, viewport, out Vector2 wanted);
            if (subjectsIn != null)
            {
                Frame(subjectsIn, viewZoom, viewport, out Vector2 wantedIn);
                wanted = wantedIn.Lerp(wanted, share);
            }
            // Panning eases twice as fast as zooming. The same factor is passed to the stage's
            // Look.
            float pan = snap ? 1f : (float)Math.Min(1, delta * 3 * Math.Max(1f, _speed));
            _camera.Position = _camera.Position.Lerp(wanted, pan);

            // ---- The 3D stage: each shot sets yaw, pitch, nearness, pull and
            //      lens, and while easing the two shots are blended.
            if (_stage != null)
            {
                // Restores the yaw saved last frame before the switchback stand overrode it, so
                // shot easing starts from the shot's own yaw.
                if (_yawOffSwitchback is float spun)
                {
                    Hd2dStage.Yaw = spun;
                    _yawOffSwitchback = null;
                }
                // Without HUD cover the defaults are: midY 0, the full viewport height as span, an
                // empty text frame, and a zero-size rect at the bottom-right corner as the area
                // below.
                var (midY, halfSpan, textFrame, below) = Covered ?? (0f, vp.Size.Y, new Rect2(), new Rect2(vp.Size.X, vp.Size.Y, 0, 0));
                // World X is scaled by 1/24 for the curve. Curvature is negated, normalised by
                // 1/45 and clamped to 0..1, so only one direction of bend raises the aim by up to
                // AimIn.
                float bend = Mathf.Clamp(-Hd2dCurve.SignedCurvature(Runner(subjects[0]).Position.X * (1f / 24f)) / (1f / 45f), 0f, 1f);
                Vector2 aimAt = new Vector2((textFrame.End.X + below.Position.X) / 2,
                                            Mathf.Lerp(midY, halfSpan, 0.7f - AimIn * bend));
                // Each subject's aim point sits 0.72 of its body height above its position, in its
                // own lane.
                var pick = subjects.Select(
                    i => Hd2dStage.World(_racers[i].Position - new Vector2(0, 0.72f * Body(i)), _racers[i].Lane)).ToList();

                // The framings of the shot eased out of and of the shot eased into.
                Hd2dStage.Framing? leftFrame = null, rightFrame = null;
                if (spot != null)
                {
                    var look = RaceDirector.LookAt(spot, _time);
                    if (_hd2d && spot.Kind == RaceDirector.Kind.Sky && Hd2dStage.BigMoon)
                        look = look with { Lens = MoonLens };
                    var held = Scale(spot, subjects);
                    if (easing != null)
                    {
                        // The shot being eased out of is evaluated at the start time of the new
                        // shot, so it stays frozen while the blend runs.
                        var shotIn = RaceDirector.LookAt(easing, spot.Start);
                        Frame(subjectsIn, zoomIn, viewport, out Vector2 centreIn);
                        Frame(subjects, targetZoomIn, viewport, out Vector2 centre);
                        var spentIn = Scale(easing, subjectsIn);
                        // Both complete framings go to the stage alongside share, so the stage can
                        // blend them itself as well as receiving the blended look.
                        leftFrame = new Hd2dStage.Framing(centreIn, zoomIn, shotIn.Yaw, shotIn.Pitch, shotIn.Near * spentIn.Item1,
                            bothIn ? 1 : shotIn.MaxPull, subjectsIn.Select(i => Hd2dStage.World(_racers[i].Position - new Vector2(0, 0.72f * Body(i)), _racers[i].Lane)).ToList(), Widen(shotIn.Lens, spentIn.Item2));
                        rightFrame = new Hd2dStage.Framing(centre, targetZoomIn, look.Yaw, look.Pitch, look.Near * held.Item1,
                            both ? 1 : look.MaxPull, pick, Widen(look.Lens, held.Item2));
                        look = RaceDirector.Blend(shotIn, look, share);
                        held = (Mathf.Lerp(spentIn.Item1, held.Item1, share), Mathf.Lerp(spentIn.Item2, held.Item2, share));
                    }
                    // A hard cut discards any settle. Otherwise the turned look fades into the
                    // shot's look over 0.5 s with a smoothstep. Example: 0.25 s left gives cool
                    // 0.5 and weight 0.5.
                    if (easesIn) _settle = null;
                    if (_settle is (var turned, var left))
                    {
                        float cool = (float)Mathf.Clamp(1 - left / 0.5, 0, 1);
                        look = RaceDirector.Blend(turned, look, cool * cool * (3 - 2 * cool));
                        _settle = left > delta ? (turned, left - delta) : null;
                    }
                    _look = look;
                    float near = look.Near * held.Item1;
                    float lens = Widen(look.Lens, held.Item2);
                    if (spot.Kind == RaceDirector.Kind.Push)
                    {
                        int row = subjects[0];
                        pick[0] = Hd2dStage.World(_racers[row].Position - new Vector2(0, 0.72f * Body(row)), _racers[row].Lane);
                        aimAt.Y = Mathf.Lerp(midY, halfSpan, FaceAt);
                    }
                    else if (spot.Kind == RaceDirector.Kind.Winner)
                    {
                        int leader = subjects[0];
                        // The winner is aimed at half its celebration height. The vertical aim
                        // sits halfway between midY and the nearer of halfSpan and the top of the
                        // area below.
                        pick[0] = Hd2dStage.World(_racers[leader].Position - new Vector2(0, Celebration(leader) / 2), _racers[leader].Lane);
                        aimAt.Y = Mathf.Lerp(midY, Mathf.Min(halfSpan, below.Position.Y), 0.5f);
                    }
                    else if (spot.Kind == RaceDirector.Kind.Sky)
                    {
                        aimAt.Y = Mathf.Lerp(midY, halfSpan, 0.72f);
                    }
                    else if (spot.Kind == RaceDirector.Kind.Swimmers && spot.Subjects.Length == 1)
                    {
                        // Aim a little below the racer's footing.
                        int row = subjects[0];
                        // 8.4 equals 0.35 world units times 24, the same depth by which swimmers
                        // are lowered further down.
                        pick[0] = Hd2dStage.World(_racers[row].Position + new Vector2(0, 8.4f), _racers[row].Lane);
                        aimAt.Y = Mathf.Lerp(midY, halfSpan, SwimAt);
                    }
                    Hd2dStage.Yaw = look.Yaw;
                    Hd2dStage.Tilt = look.Pitch;
                    Hd2dStage.Nearness = near;
                    Hd2dStage.PullLimit = both ? 1 : look.MaxPull;
                    Hd2dStage.Lens = lens;
                    // Only a Finish shot holds the view at the finish line; NaN means no line is
                    // held.
                    Hd2dStage.HoldLineX = spot.Kind == RaceDirector.Kind.Finish ? _geometry.TotalX : float.NaN;
                    Hd2dStage.AboveFeed = both || bothIn;
                    // A stand point exists only for Bend shots that carry a position. Its presence
                    // also sets the aside sweep and the sweeping flag, and stops racers turning.
                    Hd2dStage.Stand = spot.Kind == RaceDirector.Kind.Bend && spot.At is double bendAt ? StandAt(bendAt) : (Vector3?)null;
                    Hd2dStage.Aside = Hd2dStage.Stand != null ? SweepAside : 0f;
                    Hd2dStage.Sweeping = Hd2dStage.Stand != null;
                    Hd2dStage.SkyShot = spot.Kind == RaceDirector.Kind.Sky;
                    RacerNode.Turn = Hd2dStage.Stand != null ? 0 : RaceDirector.Rows(Hd2dStage.Yaw);
                }
                else
                {
                    // Neutral settings when there is no shot. Yaw is left untouched here and set
                    // by the block below.
                    float tilt = Hd2dStage.Pitch, near = 1, lens = 36, horizon = float.NaN;
                    Hd2dStage.Tilt = tilt;
                    Hd2dStage.Nearness = near;
                    Hd2dStage.PullLimit = 0;
                    Hd2dStage.HoldLineX = horizon;
                    Hd2dStage.Lens = lens;
                    Hd2dStage.AboveFeed = false;
                    Hd2dStage.Stand = null;
                    Hd2dStage.Aside = 0f;
                    Hd2dStage.SkyShot = false;
                    Hd2dStage.Sweeping = false;
                }

                // Without a director's shot the yaw eases between head-on and
                // turned, depending on how near the field is to the finish.
                if (spot == null && (Hd2dStage.Hybrid || Hd2dStage.Mode == CameraMode.Dynamic))
                {
                    // cam approximates the right edge of the view in world X, taking the lead as
                    // centred. If the last subject, the lead or that edge is within RunIn of the
                    // end, yaw heads to 0 (head-on); otherwise it heads to 30 degrees.
                    float cam = _racers[subjects[0]].Position.X + 0.5f * vp.Size.X / viewZoom;
                    bool up = new[] { Runner(subjects[^1]).Position.X, _racers[subjects[0]].Position.X, cam }
                              .Any(x => x >= _geometry.TotalX - RunIn);
                    // Yaw turns at 15 degrees per second times replay speed. Racers face turned
                    // once past the halfway point of 15 degrees.
                    Hd2dStage.Yaw = snap ? up ? 0 : 30
                                         : Mathf.MoveToward(Hd2dStage.Yaw, up ? 0 : 30,
                                                            (float)delta * 15f * Math.Max(1f, _speed));
                    RacerNode.Turn = Hd2dStage.Yaw > 15f ? 1 : 0;
                }

                // Through a switchback the view moves to a stand beside the
                // curve. The yaw of this frame is kept aside and restored at the
                // start of the next one.
                float bend0 = Mathf.Clamp(((Node2D)_camera).Position.X, 0f, _geometry.TotalX);
                Hd2dStage.StandShare = 1f;
                if (Hd2dCurve.SwitchbackStand(bend0 * (1f / 24f),
                        Hd2dStage.World(new Vector2(bend0, _geometry.MainY(bend0)), 5.5f)) is (var ok, var on))
                {
                    _yawOffSwitchback = Hd2dStage.Yaw;
                    if (Hd2dStage.Stand != null) Hd2dStage.Stand = ((Vector3)Hd2dStage.Stand).Lerp(ok, on);
                    else (Hd2dStage.Stand, Hd2dStage.StandShare) = (ok, on);
                    // The stand already carries this much of the turn, so the
                    // sweep away yields to it.
                    Hd2dStage.Aside *= 1 - on;
                    // The nearness is pulled toward SwitchbackNearness in proportion to how far
                    // the stand has taken over.
                    Hd2dStage.Nearness = Mathf.Lerp(Hd2dStage.Nearness, SwitchbackNearness, on);
                    // Past halfway into the stand, racers stop turning.
                    if (on > 0.5f) RacerNode.Turn = 0;
                }

                // The track is hidden once the view yaws too far without a stand.
                bool stepsback = Hd2dStage.Yaw > 67.5f && Hd2dStage.Stand == null;
                _track.Visible = _trackFront.Visible = !stepsback;
                _stage.Look(_camera.Position, viewZoom, viewport, pick, aimAt, pan,
                    textFrame, below, new(midY, halfSpan), leftFrame, rightFrame, share);

                CheckCamera(spot, subjects, order, fa, pick,
                    Hd2dStage.World(Runner(order[0]).Position, Runner(order[0]).Lane) + Vector3.Up, viewport, midY, halfSpan);
                ClearFaces(spot, easing, share, subjects);

                // Sprites anchored to the stage are projected onto it.
                foreach (var (sprite, place) in _anchored)
                {
                    // A sprite is hidden when its point is not visible, or when it projects more
                    // than one viewport beyond any edge of the screen.
                    var (at, height) = place();
                    Vector2 seen = _stage.Visible(at, height) ? _stage.Project(at, height) : new Vector2(float.NaN, 0);
                    bool shows = !float.IsNaN(seen.X) && seen.X > -vp.Size.X && seen.X < 2 * vp.Size.X && seen.Y > -vp.Size.Y && seen.Y < 2 * vp.Size.Y;
                    sprite.Visible = shows;
                    if (shows) sprite.Transform = _stage.Affine(at, height).TranslatedLocal(-at);
                }

                LeanRacers(fa, fb, alpha);
                CheckFacing(spot, fa, vp.Size);

                // The swimmers shot lowers the racers on those segments.
                float ahead = (spot?.Kind == RaceDirector.Kind.Swimmers ? easing != null ? share : 1f : 0)
                            + (easing?.Kind == RaceDirector.Kind.Swimmers ? 1f - share : 0);
                for (int i = 0; i < _racers.Count; i++)
                {
                    var racer = _racers[i];
                    // Only racers on a Swim segment and not on the alternate route are lowered, by
                    // up to 0.35 world units (8.4 screen units).
                    var ease = ahead > 0f && !fa.Racers[i].OnAlt
                        && _result.Course.Segments[Math.Clamp(fa.Racers[i].Segment, 0, _result.Course.Segments.Length - 1)].Kind == Sim.SegmentKind.Swim
                            ? new Vector2(0f, ahead * 0.35f / (1f / 24f)) : Vector2.Zero;
                    var sprite = Slot(racer);
                    if (ease != Vector2.Zero && sprite.Visible)
                    {
                        var s = sprite.Transform;
                        // The sprite's origin is shifted by the projected offset rather than
                        // moving racer.Position, so the racer's place in the simulation view is
                        // unchanged.
                        s.Origin += _stage.Project(racer.Position + ease, racer.Lane) - _stage.Project(racer.Position, racer.Lane);
                        sprite.Transform = s;
                    }
                    // Each shadow follows the lowered point when a racer is lowered.
                    _stage.Shadow(i, racer.Body, Hd2dStage.World(racer.Position + ease, racer.Lane), racer.Visible);
                }

                _trackFront.ZIndex = FrontOver;
                if (Hd2dStage.Stand is Vector3 lookAt)
                {
                    // Each racer's depth is how much nearer the stand it is than
                    // the track under the camera, so the order follows what is drawn.
                    float lookX = Mathf.Clamp(_camera.Position.X, 0, _geometry.TotalX);
                    // With a stand, depth is how much nearer the stand a racer is than lane 0
                    // under the camera. Z-indices land in 7..24 after clamping depth to -3..14.
                    Vector3 Edge(float lane) => Hd2dStage.World(new Vector2(lookX, _geometry.MainY(lookX)), lane);
                    float across = Across(lookAt, Edge(0f));
                    foreach (var node in RacersAndGhost())
                    {
                        node.Depth = across - Across(lookAt, Hd2dStage.World(node.Position, node.Lane));
                        node.ZIndex = 10 + Mathf.RoundToInt(Mathf.Clamp(node.Depth, -3, 14));
                    }
                    // If the far track edge (lane 12.5) lies farther from the stand than lane 0,
                    // the front track layer drops behind the racers.
                    if (Across(lookAt, Edge(12.5f)) > across) _trackFront.ZIndex = 5;
                }
                else if (Hd2dStage.Yaw != 0f)
                {
                    // Yawed views add tan(yaw)/24 of depth per unit ahead of the camera. Example:
                    // at 45 degrees, a racer 48 units ahead gains 2.
                    float rowing = Mathf.Tan(Mathf.DegToRad(Hd2dStage.Yaw)) * (1f / 24f);
                    foreach (var node in RacersAndGhost())
                    {
                        node.Depth = node.Lane + (node.Position.X - _camera.Position.X) * rowing;
                        node.ZIndex = 10 + Mathf.RoundToInt(Mathf.Clamp(node.Depth, -3, 14));
                    }
                    // The winner owns the front of the line.
                    if (spot?.Kind == RaceDirector.Kind.Winner) _racers[subjects[0]].ZIndex = 25;
                }
            }

            PlaceInDrawOrder();

            // The racer the ghost echoes stands in front of it, and where their
            // name tags overlap the ghost's tag is lifted.
            if (_ghost != null)
            {
                // The ghost's tag is lifted by the overlap plus 3 pixels.
                _racers[_ghostOf].ZIndex = 25;
                _ghost.ZIndex = 24;
                if (_ghost.ScreenTag is Rect2 behind && _racers[_ghostOf].ScreenTag is Rect2 ahead
                    && behind.Intersects(ahead))
                    _ghost.LiftTag(behind.End.Y - ahead.Position.Y + 3f);
            }

            // Terrain and ambience cover the span the camera sees, widened when
            // the stage is shown.
            float halfView = viewport.X / 2 / viewZoom * (_hd2d ? Hd2dStage.Yaw != 0f ? 4f : WinnerSpan : 1f);
            _terrain?.Show(_time, _camera.Position.X - halfView, _camera.Position.X + halfView);

            // The weather, once for the whole stage.
            WeatherMix weather = _weather.At(_time);
            double animated = _time + _waited;
            _stage?.Animate(animated, weather, _weather.SnowCover(_time));
            // Seconds since the winner finished; this is negative before the win.
            if (_stage != null) Hd2dTerrain.Roar(_time - _result.WinnerTime.ToDouble());
            Hd2dStage.SinceWin = _time - _result.WinnerTime.ToDouble();
            _ambience.Show(animated, _camera.Position.X - halfView, _camera.Position.X + halfView, weather);
            _stage?.AnimateHeadOn(animated);
            _backdrop.CameraPosition = _camera.Position;

            // The scenery behind the track: its height and the share of fields
            // are averaged over columns across the view.
            float fields = 0;
            float rise = 0;
            const int columns = 9;
            for (int j = 0; j < columns; j++)
            {
                // Nine columns centred on the camera, spaced 1/24 of the view's world width apart.
                // Example: 1920 px at zoom 1 gives 80-unit spacing, covering ±320.
                float x = Mathf.Clamp(_camera.Position.X + (j - columns / 2) * viewport.X / viewZoom / 24f, 0f, _geometry.TotalX - 1);
                string looks = _theme.Looks[_geometry.SegmentAt(x)].Top;
                fields += looks == "fields" ? 1f / columns : 0f;
                rise += TrackRenderer.SceneryTop(looks) / columns;
            }
            float bankY = _geometry.MainY(Mathf.Clamp(_camera.Position.X, 0, _geometry.TotalX)) + rise;
            // World Y is converted to screen Y as (y - cameraY) * zoom + half the viewport height.
            // The same conversion is applied to X for canopies.
            _backdrop.BankTop = (bankY - _camera.Position.Y) * viewZoom + viewport.Y / 2;
            _backdrop.Fields = fields;
            _backdrop.Canopy.Clear();
            for (int i = 0; i < _theme.Looks.Length; i++)
                if (_theme.Looks[i].Top == "canopy")
                {
                    // The first and last canopy segments are extended well past the track ends, so
                    // no gap shows beyond the course.
                    float from = i == 0 ? -2000f : _geometry.StartX[i];
                    float to = i + 1 == _theme.Looks.Length ? _geometry.TotalX + 3000f : _geometry.StartX[i + 1];
                    _backdrop.Canopy.Add(((from - _camera.Position.X) * viewZoom + viewport.X / 2,
                                          (to - _camera.Position.X) * viewZoom + viewport.X / 2));
                }
            _backdrop.Zoom = viewZoom;

            if (_tiltMaterial != null)
                ShowBends(viewport, viewZoom);

            // The shader's horizon sits 24 units above the main track line, in screen space.
            _tiltMaterial?.SetShaderParameter("horizon_y",
                (_geometry.MainY(Mathf.Clamp(_camera.Position.X, 0, _geometry.TotalX)) - 24
                 - _camera.Position.Y) * viewZoom + viewport.Y / 2);
            _backdrop.Ground = _theme.Far;
            _backdrop.Mix = weather;
            _backdrop.Time = animated;
            _backdrop.QueueRedraw();

            // The light, the weather effects and the ground shader all follow
            // the weather.
            _light.Color = weather.Blend(
                new Color(1f, 1f, 1f, 1f), new Color(0.72f, 0.76f, 0.86f), new Color(1f, 0.97f, 0.88f),
                new Color(0.98f, 0.85f, 0.66f), new Color(0.9f, 0.93f, 1f)) * (_stage?.DayTint ?? Colors.White);
            _weatherFx.Mix = weather;
            _weatherFx.Time = animated;
            _weatherFx.Overlay = _theme.Weather;
            // The speed lines take the rain and the snow too.
            float snow = _weather.SnowCover(_time);
            SpeedFx.Wet = weather.Rain;
            SpeedFx.Snow = snow;
            _ground.SetShaderParameter("rain", weather.Rain);
            _ground.SetShaderParameter("snow", _weather.SnowCover(_time));
            _ground.SetShaderParameter("sand", weather.Sand);
            _ground.SetShaderParameter("sun", weather.Sun);
            _ground.SetShaderParameter("time", (float)animated);
            _ground.SetShaderParameter("shadows", weather.Clear + SwitchbackNearness * weather.Sun);

            // Without a stage, racers always get round shadows; with a stage, round shadows scale
            // with overcast, up to 1.
            foreach (RacerNode racer in _racers) racer.RoundShadow = _stage == null ? 1f : Mathf.Min(1, weather.Overcast);
            _weatherFx.CameraX = _camera.Position.X;

            // Announce events whose tick has been reached.
            while (_eventCursor < _result.Events.Count &&
                   _result.Events[_eventCursor].Tick <= simTime)
                _hud.PushEvent(_result.Events[_eventCursor++], fa);

            _hud.UpdateRace(fa, _time);
        }
    }
}
