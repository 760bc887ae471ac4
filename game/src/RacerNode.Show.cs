/*
 * Draws one racer at a point between two race frames. Show interpolates position and lane from
 * frame a to frame b, and takes discrete state from whichever frame is nearer. It places the node
 * through the track geometry and works out its facing. It checks each timed event list against the
 * play clock to set the effect fields, then runs the helper passes, ChooseAnimation and a tint
 * chain. ChooseAnimation writes the head and foot heights that PlaceTag reads, so it must run
 * first. Fields such as the tag lift, cheer clock, heading and facing carry over between calls, so
 * Show expects to run once per drawn frame.
 */
using System;
using Godot;
using TorsaTec.Art;
using TorsaTec.Design;
using TorsaTec.Game.Hd2d;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The HD-2D racer sprite with its shadow, name tag and effect layers.
/// Shows the *blended* position between two race frames so movement stays smooth at 60 fps.</summary>
public partial class RacerNode : Node2D
{
    /// <summary>
    /// blend is the fraction of the way from a to b; with a.Pos 100, b.Pos 120 and blend 0.25, x
    /// comes out as 105.
    /// </summary>
    public void Show(TrackGeometry g, SegmentLook look, RacerFrame a, RacerFrame b, float blend, double playSeconds)
    {
        var x = Mathf.Lerp(a.Pos.ToDouble(), b.Pos.ToDouble(), blend);
        // Lane holds the interpolated lane only until RacerSpot returns the depth that replaces it
        // below.
        var lane = Lane = Mathf.Lerp((float)a.Lane.ToDouble(), (float)b.Lane.ToDouble(), blend);
        // Frame a supplies the discrete state below 0.5 and frame b from 0.5 on, so state flips
        // exactly halfway between ticks.
        var f = blend < 0.5f ? a : b;
        _action = f.Action;
        _tired = _action == RacerAction.Exhausted;
        // A tired racer still swims, flies or climbs wherever the ground asks for it.
        if (_tired)
        {
            // On the alternate route the fork's kind decides; with no fork on the segment the
            // segment's own kind is used.
            var seg = g.Course.Segments[f.Segment];
            var fork = f.OnAlt ? seg.Fork : null;
            _action = (fork?.Kind ?? seg.Kind) switch
            {
                SegmentKind.Swim => RacerAction.Swim,
                SegmentKind.Fly => RacerAction.Fly,
                SegmentKind.Climb => RacerAction.Climb,
                _ => _action,
            };
        }
        _rank = f.Rank;
        _look = look;
        _onAlt = f.OnAlt;
        // Ground hazards apply only on the main route.
        _ground = f.OnAlt ? Hazard.None : g.Course.Segments[f.Segment].Hazard;
        // A stunned racer keeps swimming only while it stays in the water.
        if (_action != RacerAction.Stumble)
            _swimming = _action == RacerAction.Swim;
        else if (f.OnAlt || g.Course.Segments[f.Segment].Kind != SegmentKind.Swim)
            _swimming = false;
        // The effect windows below are all measured on this clock.
        _t = playSeconds;
        _speed = (float)f.Speed.ToDouble();
        // RacerSpot gives the screen point and a depth; the depth also sets draw order, so z 2.6
        // gives ZIndex 13.
        var (p, z) = g.RacerSpot(x, lane, f.OnAlt, f.Segment);
        Position = p;
        Lane = z;
        Depth = z;
        ZIndex = 10 + Mathf.RoundToInt(z);
        // Held up by an obstacle the racer is stunned; right against a boulder it also spins.
        var down = -1.0;
        // A racer is stunned only inside [on, off). down records the seconds since the hold began,
        // and only when the racer is level with an attached boulder, within 72 plus TagMargin
        // pixels past its X.
        foreach (var (on, off, obstacle) in Stuck)
            if (_t >= on && _t < off)
            {
                _action = RacerAction.Stumble;
                if (obstacle.Obstacle.Kind == ObstacleKind.Boulder && obstacle.At(_t).Attached != ""
                    && Position.X < obstacle.X + 34f + 38f + TagMargin)
                    down = _t - on;
            }
        // Both values are cleared each call, so they are non-zero only while a pass is under way;
        // a later matching pass overwrites an earlier one.
        _phase = _hop = 0f;
        foreach (var (when, entry, moment) in Passes)
        {
            var e = entry.Extent(moment);
            // reach is BodyHeight plus a margin of 36 for fliers or 16 otherwise.
            var reach = _sprites.BodyHeight * 2f * 0.5f + (Flier ? 36 : 16);
            // Maps the racer's X across the obstacle extent, widened by reach on each side; for
            // extent 100..140 with reach 30, X 120 gives (120 - 100 + 30) / 100 = 0.5.
            var progress = (Position.X - e.Item1 + reach) / (e.Item2 - e.Item1 + 2f * reach);
            if (progress <= 0f || progress >= 1f)
                continue;
            // sin stops at 0 and 1, so the skill's beat opens and closes at the obstacle's own ramp
            var tagged = MathF.Min(1f, SkillTagSeconds * MathF.Sin(MathF.PI * progress));
            // The skill ended mid-beat: close the aura out rather than dropping it.
            var (active, _, _, left) = entry.At(_t);
            // Once the skill is over, the beat shrinks linearly with left and reaches zero at 0.3;
            // left 0.15 halves it.
            if (!active)
                tagged *= MathF.Max(0f, 1f - left / 0.3f);
            if (Flier)
            {
                // Fliers clear it in the air, lower over a boulder than over anything else.
                _hop = tagged;
                _hopHeight = entry.Obstacle.Kind == ObstacleKind.Boulder ? 24 : 48;
            }
            else
                _phase = tagged;
        }
        // The heading uses the raw positions of the two frames, not the blended one, so it stays
        // the same for the whole tick.
        var ahead = g.RacerPosition(b.Pos.ToDouble(), (float)b.Lane.ToDouble(), b.OnAlt, b.Segment)
            - g.RacerPosition(a.Pos.ToDouble(), (float)a.Lane.ToDouble(), a.OnAlt, a.Segment);
        // Between ticks the facing follows the route ahead.
        if (ahead.X > 0.5f || ahead.Y < -0.5f)
        {
            // Heading and drift only update while the racer moves right, so moving straight up
            // keeps the last heading.
            if (ahead.X > 0.5f)
            {
                _heading = ahead.Normalized();
                // _drift is lane change per pixel of screen travel; ScreenFall uses it to project
                // a short step ahead.
                _drift = (float)(b.Lane - a.Lane).ToDouble() / ahead.Length();
            }
            // A purely upward step counts as a steep climb, a pitch of -1.
            var pitch = ahead.X > 0.5f ? ahead.Y / ahead.X : -1f;
            var grade = ScreenFall(ahead.Y);
            // The row tilts only when the flat slope and the projected fall agree, up for 1 and
            // down for -1; screen Y grows downward.
            var up = pitch < -0.3f && grade < 0f ? 1 : pitch > 0.3f && grade > 0f ? -1 : 0;
            // OwnTurn wins over Turn when set; turn 3 gives PosMod(-1, 8) = 7.
            _facing = Sloped(Mathf.PosMod(2 - (OwnTurn ?? Turn), 8), up, Back);
        }
        // At the gate the racer faces the plain Turn row, with no tilt.
        if (_action == RacerAction.Gate)
            _facing = Mathf.PosMod(2 - Turn, 8);
        if (down >= 0)
        {
            // The spin steps back one row every 0.1 s, offset by Info.Index: down 0.25 with index
            // 1 gives PosMod(-3, 8) = 5. The action then changes to Run, so the racer spins in a
            // run gait instead of stumbling.
            _facing = Mathf.PosMod(-(int)(down * 10) - Info.Index, 8);
            _action = RacerAction.Run;
        }
        if (_action == RacerAction.Finished && _speed < 3f)
            _facing = 0;
        // The shadow hides only for a flier on the alternate route; on the main route it drops to
        // the ground line, offset by 24 per unit of depth.
        _shadow = _action != RacerAction.Fly || !f.OnAlt;
        _shadowDy = _action == RacerAction.Fly && !f.OnAlt
            ? g.GroundY(Position.X) + z * 24f - Position.Y : 0f;
        _ghost = f.OnAlt && Info.Species.Route == RouteType.Phase;
        Modulate = _ghost ? new Color(1, 1, 1, TrailSeconds) : Colors.White;
        // _phase crossfades the sprite toward PhaseColor and fades the aura out by the same
        // amount.
        _sprite.Modulate = Colors.White.Lerp(PhaseColor, _phase);
        _aura.Modulate = new Color(1, 1, 1, 1 - _phase);
        // Which effects are live at this moment of the race.
        _flare = -1f;
        // Abilities less than 0.05 s after the previous one are skipped. The last one still within
        // 1.6 s wins. It counts as a repeat when the previous ability came at most 8 s earlier;
        // the first entry never does.
        for (var i = 0; i < AbilityTimes.Count; i++)
        {
            var gap = i > 0 ? AbilityTimes[i] - AbilityTimes[i - 1] : double.MaxValue;
            if (gap < 0.05 || _t < AbilityTimes[i] || _t - AbilityTimes[i] >= 1.6f)
                continue;
            _flare = (float)(_t - AbilityTimes[i]);
            _flareRepeat = gap <= 8;
        }
        _signature = null;
        // A later matching signature replaces an earlier one. Full scale and the star go to the
        // racer's own or the selected one, and the star also to any signature from 3 s on.
        foreach (var (at, type, own) in Signatures)
            if (_t >= at && _t - at < 1.6f)
            {
                _signature = type;
                _signatureAge = (float)(_t - at);
                _signatureScale = own || Selected ? 1f : 0.75f;
                _signatureStar = own || Selected || at >= 3;
            }
        _spell = null;
        foreach (var (start, end, type, own) in SignatureSpells)
        {
            if (_t < start || _t >= end)
                continue;
            var age = (float)(_t - start);
            var left = (float)(end - _t);
            // With overlapping spells the first live one keeps its type and scale, and later ones
            // only stretch the age and time left to the larger value.
            if (_spell == null)
            {
                _spell = type;
                _spellAge = age;
                _spellLeft = left;
                _spellScale = own || Selected ? 1f : 0.75f;
            }
            else
            {
                _spellAge = Mathf.Max(_spellAge, age);
                _spellLeft = Mathf.Max(_spellLeft, left);
            }
        }
        _move = null;
        foreach (var use in Moves)
            if (_t >= use.At && _t - use.At < 1)
            {
                _move = use;
                _moveAge = (float)(_t - use.At);
            }
        _hitType = null;
        _hazard = null;
        foreach (var (at, type) in Hits)
            if (_t >= at && _t - at < 0.5)
            {
                _hitType = type;
                _hitAge = (float)(_t - at);
            }
        // A hazard replaces a hit only if it is at least as recent: a hit 0.3 s ago loses to a
        // hazard 0.2 s ago.
        foreach (var (at, hazard) in Hazards)
            if (_t >= at && _t - at < 0.5 && (_hitType == null || _t - at <= _hitAge))
            {
                _hitType = hazard.Type;
                _hitAge = (float)(_t - at);
                _hazard = hazard;
            }
        _shrug = null;
        foreach (var shrug in Shrugs)
            if (_t >= shrug.Item1 && _t - shrug.Item1 < 0.5)
            {
                _shrug = shrug;
                _shrugAge = (float)(_t - shrug.Item1);
            }
        _status = RacerStatus.None;
        foreach (var (start, end, status) in Statuses)
            if (_t >= start && _t < end)
            {
                _status = status;
                _statusAge = (float)(_t - start);
            }
        _statUp = null;
        foreach (var (at, rising) in StatChanges)
            if (_t >= at && _t - at < 1)
            {
                _statUp = rising;
                _statAge = (float)(_t - at);
            }
        _fired = -1f;
        foreach (var (start, end) in FiredUp)
            if (_t >= start && _t < end + 0.3f)
            {
                _fired = (float)(_t - start);
                _calm = Mathf.Max(0f, (float)(_t - end) / 0.3f);
            }
        _spurt = -1f;
        foreach (var (start, end) in Spurts)
            if (_t >= start && _t < end)
                _spurt = (float)(_t - start);
        _glide = null;
        foreach (var glide in Glides)
            if (_t >= glide.Item1 && _t < glide.Item2)
                _glide = glide;
        _power = null;
        foreach (var (at, type) in Powers)
            if (_t >= at && _t - at < 0.8f)
            {
                _power = type;
                _powerAge = (float)(_t - at);
            }
        // These passes run after every effect field is set, since ChooseAnimation and the tint
        // below read them.
        ShowItems();
        ShowDuels();
        ShowShine();
        ShowTraverse();
        ShowPlans();
        ShowCasts();
        ChooseAnimation();
        ShowSkin();
        ShowSpeed();
        TraceGhost();
        // A fresh ability, signature, hit, move or power tints the sprite first; otherwise items,
        // skills, firing up, a spurt or the status do.
        _sprite.SelfModulate = _flare >= 0 && !_flareRepeat ? Flash(AbilityColor, _flare, _abilityKind == 0 ? FlareSeconds : 1.1f, DuelSeconds)
            : _signature != null ? Flash(TypeColor(_signature), _signatureAge, FlareSeconds, DuelSeconds)
            : _hitType != null ? Flash(TypeColor(_hitType), _hitAge, 0.5f, 4f)
            : _move != null && _moveAge < 0.5f ? Flash(TypeColor(_move.Move.Type), _moveAge, 0.5f, 2f)
            : _power != null ? Flash(TypeColor(_power), _powerAge, 0.8f, 3f)
            : ItemFlash() is { } itemFlash ? itemFlash
            : SkillFlash() is { } skillFlash ? skillFlash
            : _fired >= 0 && _fired < 0.8f ? Flash(FiredColor, _fired, 0.8f, 3f)
            : _spurt >= 0 && _spurt < 0.6f ? Flash(SpurtTint, _spurt, 0.6f, 3f)
            : StatusFlash();
        _tag.Visible = Selected;
        if (Selected) PlaceTag();
        ShowPixels();
        QueueRedraw();
        _front.QueueRedraw();
        _flareFront.QueueRedraw();
        _aura.QueueRedraw();
        _speedLines.QueueRedraw();
        _afterimages.QueueRedraw();
    }

    /// <summary>Lift the name tag above any track label it would overlap, easing it up over a short
    /// time and dropping it back at once.</summary>
    private void PlaceTag()
    {
        var w = _tag.Size.X;
        var h = _tag.Size.Y;
        // The tag sits at least 44 px above the head, or 54 px with a status, or higher still when
        // the item or plan stack plus spout is taller.
        var anchor = _headY - Mathf.Max(_status != RacerStatus.None ? 54f : 44f,
            Mathf.Max(ItemTop, PlanTop) + SpoutHeight);
        var rise = anchor;
        // Each pass checks a band somewhat wider than the tag. If labels overlap it, the tag moves
        // so its bottom sits 4 px above the topmost of them. At most four passes run, so stacked
        // labels can be cleared one after another.
        for (var pass = 0; pass < 4; pass++)
        {
            var band = new Rect2(Position.X - w / 2 - TagMargin, Position.Y + rise - 3, w + 40, h + 6);
            var pushed = float.MaxValue;
            foreach (var o in TrackLabels)
                if (o.Intersects(band))
                    pushed = MathF.Min(pushed, o.Position.Y);
            if (pushed == float.MaxValue)
                break;
            rise = pushed - Position.Y - h - 4;
        }
        var target = rise - anchor;
        var dt = (float)(_t - _tagAt);
        _tagAt = _t;
        // The lift eases at TagEase per second only when the target is greater than the current
        // lift and the last call was under 0.25 s ago; otherwise it jumps straight to the target.
        _tagLift = target > _tagLift && dt > 0 && dt < 0.25f
            ? Mathf.MoveToward(_tagLift, target, TagEase * dt) : target;
        _tag.Position = new Vector2(-w / 2, anchor + _tagLift);
    }

    /// <summary>The clock a cheer is measured on: consecutive cheering frames keep one running clock,
    /// so the choreography carries on instead of restarting; a jump back or a long gap starts it
    /// fresh.</summary>
    private double CheerClock()
    {
        var step = _t - _cheerAt;
        _cheerAt = _t;
        // The clock restarts on a backward step or a gap over 2 s. Otherwise each step counts for
        // no more than one process frame, so a 0.5 s step at 60 fps advances it by about 0.016 s.
        _cheer = step is < 0.0 or > 2.0 ? _t : _cheer + Mathf.Min(step, GetProcessDeltaTime());
        return _cheer;
    }

    private void ChooseAnimation()
    {
        // order lists candidate animation names for _sprites.First; when none is found the sprite
        // hides and the head and foot heights keep their old values.
        string[] order = ["Walk"];
        var clock = _t;
        var speed = 1f;
        float lift = 0, lean = 0;
        switch (_action)
        {
            case RacerAction.Gate:
                order = ["Idle", "Walk"];
                clock += Waited;
                break;
            case RacerAction.Swim: speed = 0.8f; break;
            case RacerAction.Fly:
                order = Flier ? GameContent.FlightAnimations(Info.Species.Sprite) : ["Hop", "Walk"];
                speed = Flier ? 1f : WaveSeconds;
                // A flier bobs gently in the air.
                lift = Flier ? -1.5f * Mathf.Sin((float)_t * 2 + Info.Index) : 0f;
                break;
            case RacerAction.Climb: speed = 0.9f; break;
            case RacerAction.Eat: order = ["Eat", "Charge", "Idle"]; break;
            case RacerAction.Stumble: order = ["Trip", "Hurt", "Idle"]; break;
            case RacerAction.Burst: speed = 2.6f; break;
            // A finisher still at 3 or more keeps walking; only a slower one celebrates on the
            // cheer clock.
            case RacerAction.Finished when _speed >= 3f: speed = 1.2f; break;
            case RacerAction.Finished:
                // The winner poses, the rest of the podium hops, everyone else idles.
                order = _rank == 0 ? ["Pose", "Hop", "Idle"] : _rank < 3 ? ["Hop", "Idle"] : ["Idle", "Walk"];
                clock = CheerClock();
                break;
            case RacerAction.Exhausted: speed = WaveSeconds; break;
            default:
                // Running speeds up the gait in steps: 1.2 below StepRate, 1.8 below 15.5,
                // DuelSeconds above.
                speed = _speed < StepRate ? 1.2f : _speed < 15.5f ? 1.8f : DuelSeconds;
                break;
        }
        if (_tired && _action is RacerAction.Swim or RacerAction.Climb)
            speed *= 0.75f;
        lift -= BalloonLift;
        lift += TraverseLift;
        lift -= PlanHop;
        // The gait quickens only while fully fired up and walking, not during the calm-down tail.
        if (_fired >= 0 && _calm == 0 && order[0] == "Walk")
            speed *= 1.4f;
        // Statuses take over the gait while the racer isn't celebrating.
        double? hold = null;
        if (_status == RacerStatus.Drowsy && _action != RacerAction.Finished)
            (speed, order) = (1f, new[] { "Sleep", "Idle" });
        else if (_status == RacerStatus.Sleep && _action != RacerAction.Finished)
            (order, hold) = (new[] { "Hurt", "Idle" }, 0);
        else if (_status == RacerStatus.Burn && _action == RacerAction.Stumble)
            (order, hold, lean) = (new[] { "Hurt", "Idle" }, 0, (int)(_t * 30) % 2 * 2 - 1);
        else if (_status == RacerStatus.Confused)
            lean = Mathf.Round(3 * Mathf.Sin(_statusAge * 5));
        // A fresh hit or move takes over for 0.35 s, except while flying or finished.
        if (_action is not (RacerAction.Fly or RacerAction.Finished))
            if (_hitType != null && _hitAge < 0.35f)
                (order, hold) = (new[] { "Hurt", "Idle" }, _hitAge);
            else if (_move != null && _moveAge < 0.35f)
                (order, hold) = (_move.Move.Family == MoveFamily.Strike ? new[] { "Hop", "Charge" } : new[] { "Charge", "Idle" },
                    _moveAge);
        // A pass hop overrides everything before it with the flight animations, raised by _hop
        // times _hopHeight.
        if (_hop > 0)
            (speed, order, lean, hold, lift) = (1f, GameContent.FlightAnimations(Info.Species.Sprite), 0, null, lift - _hop * _hopHeight);
        _wind = 0;
        _gust = 0;
        _sprite.Rotation = 0;
        var anim = _sprites.First(order);
        if (anim == null)
        {
            _sprite.Visible = false;
            return;
        }
        _sprite.Visible = true;
        _sprite.Texture = anim.Texture;
        _sprite.RegionEnabled = true;
        var motion = 0f;
        var strain = 0f;
        var pivot = 0f;
        if (GlideFrame(anim) is { } gliding)
        {
            _skinFrame = gliding.Frame;
            var row = anim.Rows == 1 ? 0 : _facing;
            float Middle(int b) => (anim.Extent(row, b).Item1 + anim.Extent(row, b).Item2) / 2;
            var (wind, gust) = Wind(_t);
            var plume = Mathf.Clamp(_motion.X, -1, 1);
            motion = (Middle(gliding.Top) - Middle(gliding.Frame)) * 2 - (1.2f * gust + ConfettiSeconds * wind) * gliding.Ride;
            lean -= FlareSeconds * wind * gliding.Ride * plume;
            strain = Mathf.DegToRad(2f * Mathf.Round((4 + gust - 3.5f * wind) * gliding.Ride * plume / 2));
            pivot = Middle(gliding.Frame);
            _wind = gliding.Wind;
            _gust = wind * gliding.Ride;
        }
        else
            _skinFrame = anim.FrameAt(hold * TagZ ?? clock * 60 * speed + Info.Index * 7);
        _skinStanding = anim == _sprites["Idle"] || anim == _sprites["Sleep"];
        var region = anim.Region(_skinFrame, _facing);
        // reach is the distance from the feet up to the top of the frame.
        var reach = anim.FrameHeight / 2f + _sprites.FeetBelowCentre;
        // Sleeping and hopping take the body's height from the frame itself.
        var body = anim == _sprites["Sleep"] || anim == _sprites["Hop"]
            ? MathF.Max(8, reach - anim.Extent(anim.Rows == 1 ? 0 : _facing).Item1)
            : _sprites.BodyHeight;
        _submerged = 0;
        if (_swimming || _action == RacerAction.Swim)
        {
            // A hop lifts the swimmer out of the water, and riding damps most of the bob.
            var level = (1 - Mathf.Min(1f, 2f * _hop)) * (1 - 0.75f * _ride);
            _submerged = Mathf.Max(4, body * 0.42f) * 2 * level;
            lift = 2 * Mathf.Sin((float)_t * 5 + Info.Index) * level - _hop * _hopHeight - RideLift;
        }
        // _under sinks the body further, up to twice its height, and the sprite hides once _under
        // reaches 0.99.
        if (_under > 0)
            _submerged = Mathf.Lerp(_submerged, body * 2, _under);
        _sprite.Visible = _under < 0.99f;
        var cut = _submerged / 2;
        _fullRegion = region;
        // Cropping the bottom by half the submersion, while the sprite is moved down by all of it,
        // makes the lower body vanish below the waterline.
        region.Size = new Vector2(region.Size.X, Mathf.Clamp(reach - cut, 1, anim.FrameHeight));
        _sprite.RegionRect = region;
        _sprite.Offset = new Vector2(-anim.FrameWidth / 2f, -reach);
        _sprite.Position = new Vector2(lean, lift + _submerged + motion);
        if (strain != 0)
        {
            // Moves the sprite so the rotation turns about the glide pivot instead of the sprite
            // origin.
            var slip = (pivot - reach) * 2;
            _sprite.Rotation = strain;
            _sprite.Position += new Vector2(slip * Mathf.Sin(strain), slip * (1 - Mathf.Cos(strain)));
        }
        // Where the racer's head and feet stand, for the tag and the effects drawn around it.
        _headY = lift + _submerged - body * 2;
        if (_under > 0)
            _headY = Mathf.Min(_headY, lift - (Digging ? MoundHeight : 4) * _under);
        _footY = lift;
    }

    /// <summary>The facing row turned one step towards or away from the camera when the racer
    /// climbs up or runs down the screen.</summary>
    private static int Sloped(int row, int up, bool back) => up > 0
        ? row switch { 0 => back ? 7 : 1, 1 or 2 => row + 1, 6 or 7 => row - 1, _ => row }
        : up < 0
            ? row switch { 2 or 3 => row - 1, 1 => 0, 5 or 6 => row + 1, 7 => 0, _ => row }
            : row;

    /// <summary>How far down the screen the racer moves over a short step along its heading, seen
    /// through the camera, or the flat fall when there is no camera to project through or the step
    /// lies behind it.</summary>
    private float ScreenFall(float flat)
    {
        // Without a projector or a 3D camera, the flat fall stands in.
        if (SpeedFx.Project == null || GetViewport().GetCamera3D() is not { } camera)
            return flat;
        // The step runs 8 px along the heading, and its lane moves on by eight pixels' worth of
        // drift.
        var ahead = Position + _heading * 8;
        return camera.IsPositionBehind(Hd2dStage.World(Position, Lane))
               || camera.IsPositionBehind(Hd2dStage.World(ahead, Lane + _drift * 8))
            ? flat
            : SpeedFx.Project(ahead, Lane + _drift * 8).Y - SpeedFx.Project(Position, Lane).Y;
    }
}
