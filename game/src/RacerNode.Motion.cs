/*
 * Turns a racer's simulated race into glide timing and draws its motion effects. AddGlides scans
 * the race frames for continuous stretches on Fly ground and records them in Glides as start and
 * end seconds. GlideFrame reads a span from _glide and the clock _t to pick Hop animation frames.
 * _Draw paints the ground shadow and, unless _own is set, runs DrawOwn, which layers every active
 * effect onto _fx. The effects share _t, _headY, _footY, _motion, _spurt and _wind, and vary per
 * racer through SpeedFx.Hash seeded with Info.Index and distinct salts.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RacerNode : Node2D
{
    /// <summary>
    /// Builds a Hop pose while a racer that is not a Flier is inside a glide span. Take-off frames
    /// play from the span's start, landing frames play so the animation ends at the span's end, and
    /// in between the pose holds the highest frame, then ping-pongs near it. It returns null in
    /// every other case.
    /// </summary>
    private GlidePose? GlideFrame(SpriteAnim anim)
    {
        // _glide holds start and end seconds as Item1 and Item2, and anim must be the very Hop
        // instance from _sprites.
        if (_glide is not { } glide || _action != RacerAction.Fly || Flier || TraverseKey == "bounce"
            || !ReferenceEquals(anim, _sprites["Hop"]))
        {
            return null;
        }
        // Single-row sheets use row 0 for every facing.
        int row = anim.Rows == 1 ? 0 : _facing;
        int top = anim.Highest(row);
        // fade ramps in over the first 0.25 s and out over the last 0.25 s. For example, 0.1 s
        // into a 2 s glide it is 0.4.
        float fade = Mathf.Clamp((float)Mathf.Min(_t - glide.Item1, glide.Item2 - _t) / 0.25f, 0, 1);
        // rise counts 60ths of a second from the start, the unit StartOf and FrameAt take. fall
        // counts back from the span end, so with TotalDuration 90 and 0.5 s left, fall is 60.
        double rise = (_t - glide.Item1) * 60;
        double fall = anim.TotalDuration - (glide.Item2 - _t) * 60;
        if (rise < anim.StartOf(top))
        {
            return new GlidePose(anim.FrameAt(rise), top, 0, fade);
        }
        if (fall >= anim.StartOf(top + 1))
        {
            return new GlidePose(anim.FrameAt(fall), top, 0, fade);
        }
        // Seconds spent at the top so far and seconds left before landing starts. settle eases in
        // over 0.3 s after reaching the top and out over 0.3 s before leaving it.
        double sinceTop = (rise - anim.StartOf(top)) / 60;
        double untilFall = (anim.StartOf(top + 1) - fall) / 60;
        float settle = Mathf.SmoothStep(0, 1, (float)Mathf.Min(sinceTop, untilFall) / 0.3f);
        (int lo, int hi) = anim.NearTop(row);
        // While settling, or when there is no range around the top, the pose holds the top frame
        // and passes the blend weight.
        if (settle < 1 || lo == hi)
        {
            return new GlidePose(top, top, settle, fade);
        }
        int span = hi - lo;
        // The step rate is 5 plus twice a per-racer hash, in frames per second. The offset top -
        // lo makes the cycle start on the top frame, and wrapping over 2 * span lets it bounce.
        // sinceTop is at least 0.3 here, so step is never negative.
        int step = ((int)((sinceTop - 0.3f) * (5 + 2 * SpeedFx.Hash(Info.Index, 31))) + top - lo) % (2 * span);
        // The second half of each cycle is mirrored, so with lo 3 and hi 5 the frames run 3, 4, 5,
        // 4, 3.
        return new GlidePose(lo + (step <= span ? step : 2 * span - step), top, 1, fade);
    }
    /// <summary>
    /// Returns a sway in -1..1 and a gust strength for time t in seconds.
    /// </summary>
    private (float Gust, float Sway) Wind(double t)
    {
        float sway = Mathf.Sin((float)t * (1.6f + 0.6f * SpeedFx.Hash(Info.Index, 32)) + Info.Index * 1.3f);
        // Each racer gets one gust slot per period, and the period is 0.9 s plus half a hash.
        double period = 0.9 + 0.5 * SpeedFx.Hash(Info.Index, 33);
        int now = Mathf.FloorToInt(t / period);
        float gust = 0;
        // Sums the gusts of the current slot and the two before it, so decaying gusts keep adding
        // in. A gust starts 0.4 × hash periods into its slot. x is the time since that start in
        // 0.2 s units, and x·e^(1−x) peaks at 1 when x is 1, then decays. A gust that has not
        // started yet adds nothing.
        for (int n = now - 2; n <= now; n++)
        {
            int seed = Info.Index * 7919 + n;
            float x = (float)((t - (n + 0.4 * SpeedFx.Hash(seed, 34)) * period) / 0.2);
            if (x > 0)
            {
                gust += (0.55f + 0.45f * SpeedFx.Hash(seed, 35)) * x * Mathf.Exp(1 - x);
            }
        }
        return (gust, sway);
    }
    /// <summary>
    /// Adds one (start, end) pair to Glides for each continuous run of frames on a Fly segment or
    /// fork path. Frames are 1/20 s apart, so a run over frames 40 to 59 becomes (2.0, 3.0).
    /// </summary>
    public void AddGlides(RaceResult race)
    {
        IReadOnlyList<Frame> frames = race.Frames;
        Segment[] segs = race.Course.Segments;
        bool Gliding(int f)
        {
            RacerFrame r = frames[f].Racers[Info.Index];
            if (r.Action == RacerAction.Stumble)
            {
                return false;
            }
            // On the alternate path the fork's kind decides; with no fork, the segment's own kind
            // does.
            ForkPath fk = r.OnAlt ? segs[r.Segment].Fork : null;
            return (fk?.Kind ?? segs[r.Segment].Kind) == SegmentKind.Fly;
        }
        // A run also breaks when the segment or the OnAlt flag changes, even when both sides are
        // Fly.
        bool Along(int f) => frames[f].Racers[Info.Index].Segment == frames[f - 1].Racers[Info.Index].Segment
            && frames[f].Racers[Info.Index].OnAlt == frames[f - 1].Racers[Info.Index].OnAlt;
        int s;
        for (s = 0; s < frames.Count; s++)
        {
            // Frames that are not gliding, or that continue the previous frame's run, are skipped,
            // so each run is added once, at its first frame.
            if (!Gliding(s) || s > 0 && Gliding(s - 1) && Along(s))
            {
                continue;
            }
            int e = s;
            while (e + 1 < frames.Count && Gliding(e + 1) && Along(e + 1))
            {
                e++;
            }
            // Using e + 1 makes the end the moment the frame after the run begins.
            Glides.Add((s / 20.0, (e + 1) / 20.0));
        }
        if (Glides.Count > 0 && !Flier)
        {
            // NearTop is called only when glides exist and the racer is not a Flier, the cases
            // GlideFrame can serve. Its result is discarded here.
            _sprites["Hop"]?.NearTop(0);
        }
    }
    public override void _Draw()
    {
        // The ground shadow is a stack of flat discs — no gradient, so no closed-detail fringe, no banding.
        if (_shadow && _submerged == 0 && RoundShadow > 0)
        {
            // ShadowSize 0 gives 9 and 2 gives 17; anything else gives 13. The base is scaled by
            // 1.4 and shrunk by up to 30% by the larger of _hop and _ride. Size 1 with _hop 0.5
            // gives 13 × 1.4 × 0.85 ≈ 15.5.
            float rr = (_sprites.ShadowSize is 0 ? 9 : _sprites.ShadowSize is 2 ? 17 : 13) * 1.4f * (1 - 0.3f * Mathf.Max(_hop, _ride));
            DrawSetTransform(new Vector2(0, _shadowDy + 1), 0, new Vector2(1, 0.38f));
            for (int i = 0; i < 3; i++)
            {
                // Three discs at 100%, 80% and 60% of the radius with the same alpha, so the
                // overlap darkens toward the centre.
                CircleBatch.Stamp(this, Vector2.Zero, rr * (1 - 0.2f * i), new Color(0, 0, 0, 0.12f * RoundShadow));
            }
            // Resets the transform so the effects below draw unsquashed.
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
        // When _own is set, the effects are not drawn from here. Otherwise _fx must point at this
        // node before DrawOwn, because every effect draws onto _fx.
        if (_own is not null)
        {
            return;
        }
        _fx = this;
        DrawOwn();
    }
    /// <summary>
    /// Draws each active effect in a fixed order, and later ones paint over earlier ones, so
    /// reordering changes the layering.
    /// </summary>
    private void DrawOwn()
    {
        if (Digging)
        {
            DrawMound();
        }
        if (_pop is >= 0)
        {
            DrawPop();
        }
        if (_flare is >= 0)
        {
            DrawAbility(_fx, false);
        }
        if (_spell is not null)
        {
            DrawSpell(_fx, false);
        }
        if (_signature is not null)
        {
            DrawSignature(_fx, false);
        }
        DrawCasts(_fx, false);
        if (_hitType is not null)
        {
            DrawHit();
        }
        if (_shrug is not null)
        {
            DrawShrug();
        }
        if (_move is not null)
        {
            DrawMove(_fx, false);
        }
        if (_statUp is not null)
        {
            DrawStatChange();
        }
        if (_status != 0)
        {
            DrawStatus(_fx, false);
        }
        if (_spurt >= 0)
        {
            DrawSpurt();
        }
        if (_item is not null)
        {
            DrawItem(_fx, false);
        }
        DrawTrail();
        if (Info.Entry.Shiny && _t < 3)
        {
            // Gold sparkles twinkling around a shiny racer just after it appears, fading out.
            float fade = 1 - (float)_t / 3;
            // Six sparkles sit on a ring at least 18 px across, rotating at 2.2 rad/s. Each
            // twinkles between 0.2 and 1.0 of size 9 at its own phase.
            var center = new Vector2(0, _headY * 0.5f);
            float ring = Mathf.Max(18, -_headY * 0.55f);
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.Tau / 6 + (float)_t * 2.2f;
                float tw = 0.6f + 0.4f * Mathf.Sin((float)_t * 9f + i * 1.7f);
                DrawSparkle(_fx, center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * ring, 9 * tw, new Color(Hud.ShinyGold, fade));
            }
        }
        if (_tired)
        {
            // A droplet beside the head: a circle under an upward triangle.
            var pt = new Vector2(16, _headY + RideHeight);
            _fx.DrawCircle(pt, 5, new Color("90cdf4"));
            _fx.DrawColoredPolygon([pt + new Vector2(-5, 0), pt + new Vector2(0, -10), pt + new Vector2(5, 0)], new Color("90cdf4"));
        }
        if (_action == RacerAction.Eat && _item is null) // grabbing a berry
        {
            Texture2D berry = GameContent.Texture("tiles/items/Berry_Oran.png");
            if (berry is not null)
            {
                _fx.DrawTextureRect(berry, new Rect2(12, _headY + 4, 24, 24), false);
            }
        }
    }

    /// <summary>A four-point pixel starlet centered at <paramref name="at"/> (the game's ✦) for the shiny sparkle effects.</summary>
    public static void DrawSparkle(CanvasItem canvas, Vector2 at, float size, Color color)
    {
        // Sparkles smaller than half a pixel are skipped.
        if (size < 0.5f)
        {
            return;
        }
        // The outline has tips at full size on the axes and inner corners at 0.28 of size on the
        // diagonals. A white centre dot of radius n keeps the colour's alpha.
        float n = size * 0.28f;
        canvas.DrawColoredPolygon([at + new Vector2(0, -size), at + new Vector2(n, -n), at + new Vector2(size, 0), at + new Vector2(n, n),
            at + new Vector2(0, size), at + new Vector2(-n, n), at + new Vector2(-size, 0), at + new Vector2(-n, -n)], color);
        canvas.DrawCircle(at, n, new Color(1, 1, 1, color.A));
    }
    private void DrawTrail()
    {
        // In the air, wind streaks replace the plain trail whenever _wind is positive.
        if (_action == RacerAction.Fly || _hop > 0)
        {
            if (_wind > 0)
            {
                DrawWind(_fx, false);
                return;
            }
            for (int i = 0; i < 3; i++)
            {
                // Phases cycle 0..1 at 1.8 per second, a third of a cycle apart and offset per
                // racer. Each streak slides 40 px back and fades as its phase grows.
                float a = Mathf.PosMod((float)_t * 1.8f + i / 3f + Info.Index * 0.21f, 1);
                float ty = _headY * (0.25f + 0.25f * i);
                _fx.DrawLine(new Vector2(-18 - a * 40, ty), new Vector2(-34 - a * 40, ty), new Color(1, 1, 1, 0.6f * (1 - a)), 2, false);
            }
            return;
        }
        if (_look is null || _onAlt)
        {
            return;
        }
        // Climb counts as both slot and splash, so only Climb and Swim draw a trail, and only at
        // _speed 6 or more.
        bool slot = _action == RacerAction.Climb;
        bool splash = _action is RacerAction.Climb or RacerAction.Swim;
        if (!(slot || splash) || _speed < 6)
        {
            return;
        }
        Color sheen = slot ? Colors.White : _look.Floor.FloorTone;
        int n = 3;
        for (int i = 0; i < n; i++)
        {
            float a = Mathf.PosMod((float)_t * (slot ? FlareSeconds : ConfettiSeconds) + i / (float)n + Info.Index * 0.137f, 1);
            var at = new Vector2(-14 - a * 30, -2 - a * (slot ? 10 : 7) + i * 2);
            if (slot)
            {
                // Climbing queues upper half-circle arcs from π to 2π in the shared batch, which
                // is flushed once onto _fx after the loop.
                CircleBatch.Shared.Arc(at, 4 + a * 6, Mathf.Pi, Mathf.Tau, 8, new Color(sheen, WaveSeconds * (1 - a)), 2);
            }
            else
            {
                CircleBatch.Stamp(_fx, at, 3 + a * 5, new Color(sheen, TrailSeconds * (1 - a)));
            }
        }
        if (slot)
        {
            CircleBatch.Shared.Flush(_fx);
        }
        if (_action == RacerAction.Swim)
        {
            for (int i = 0; i < 3; i++)
            {
                // Swimming adds three yellow streaks, stepped down and back from the head.
                float y = _headY + 24 + i * 14;
                _fx.DrawLine(new Vector2(-30 - i * 6, y), new Vector2(-54 - i * 6, y), new Color("faf089", 0.8f), 2, false);
            }
        }
    }
    private bool SpurtMoving => _spurt >= 0 && _speed >= 6
        && _sprite.Visible && _sprite.Texture is not null;

    /// <summary>Wind streaks at the racer's sides, drawn in a behind pass and a fronted pass.</summary>
    private void DrawWind(CanvasItem canvas, bool front)
    {
        // reach is the head-to-foot height, at least 16. rise is half of it clamped to 14..34 and
        // scales every offset.
        float reach = Mathf.Max(16, _footY - _headY);
        float rise = Mathf.Clamp(reach * 0.5f, 14, 34);
        Vector2 wind = -_motion;
        float clock = Step((float)_t);
        for (int i = 0; i < 9; i++)
        {
            // Streaks 1, 4 and 7 are fronted and the other six are behind. Each pass draws only
            // its own set, so both passes are needed to draw all nine.
            bool fronted = i % 3 == 1;
            if (fronted != front)
            {
                continue;
            }
            float rnd = SpeedFx.Hash(Info.Index, 40 + i);
            float tr = SpeedFx.Hash(Info.Index, 60 + i);
            float t = Mathf.PosMod(clock * (1.5f + 0.7f * rnd) + tr, 1);
            // Fronted streaks sit at a hashed height on the body. The rest are spaced evenly from
            // 6 px below the feet upward over reach + 14.
            float y = fronted ? _footY - reach * (0.1f + 0.35f * rnd) : _footY + 6 - (reach + 14) * (i + 0.5f) / 9;
            Vector2 p = new Vector2(0, y) + _motion * rise * 1.3f + wind * t * rise * 4;
            // Each streak fades in over the first sixth of its cycle and out over the last third;
            // fronted ones are dimmed to 85%.
            float a = _wind * Mathf.Min(1, t * 6) * Mathf.Min(1, (1 - t) * 3) * (fronted ? 0.85f : 1);
            PixelLine(canvas, p, p + wind * (16f + 16 * tr + 14f * _gust), new Color(1, 1, 1, a),
                new Color(WindShade, 0.6f * a), i % 4 == 0);
        }
        // Mote 1 draws in the front pass, and motes 0 and 2 draw behind. Mote 2 is a white dot.
        // Motes 0 and 1 are green and gold boxes with a darker corner dot, switching between wide
        // and tall as a sine of the clock changes sign.
        for (int k = 0; k < 3; k++)
        {
            if (k % 2 != (front ? 1 : 0))
            {
                continue;
            }
            float rnd = SpeedFx.Hash(Info.Index, 80 + k);
            float t = Mathf.PosMod(clock * (0.8f + 0.3f * rnd) + k / 3f, 1);
            Vector2 p = new Vector2(0, _footY - reach * (0.15f + 0.7f * rnd) + 5 * Mathf.Sin(t * 9 + k * 2))
                + _motion * rise * 1.6f + wind * t * rise * 5;
            float a = _wind * Mathf.Min(1, (1 - t) * 4) * Mathf.Min(1, t * 6);
            PixelPen pen = new(canvas, 2, _sprite.Position + _sprite.Offset * _sprite.Scale, _own is null);
            if (k == 2)
            {
                pen.Dot(p, new Color(1, 1, 1, a));
            }
            else
            {
                Color sh = new(k == 0 ? "6fb04a" : "c9a33d", a);
                bool up = Mathf.Sin(clock * 13 + k * 2) > 0;
                pen.Box(new Rect2(p, new Vector2(up ? 6 : 4, up ? 4 : 6)), sh);
                pen.Dot(p + new Vector2(up ? 6 : 0, up ? 0 : 6), new Color(sh.Darkened(0.35f), a));
            }
        }
    }
    /// <summary>
    /// The first 0.6 s of a spurt: dust puffs kicked back from the feet and a fan of speed lines tinted with the spurt's colour.
    /// </summary>
    private void DrawSpurt()
    {
        // Nothing is drawn after 0.6 s, and t maps the first 0.6 s onto 0..1.
        if (_spurt >= 0.6f)
        {
            return;
        }
        float t = _spurt / 0.6f;
        float reach = Mathf.Max(16, _footY - _headY);
        float rise = Mathf.Clamp(reach * 0.5f, 14, 34);
        Color deep = SpurtTint.Darkened(0.7f);
        Color bright = Colors.White.Lerp(SpurtTint, 0.45f);
        Vector2 wind = -_motion;
        Color puff = (_swimming || _look is null ? Colors.White : _look.Floor.FloorTone).Lerp(Colors.White, 0.5f);
        for (int i = 0; i < 6; i++)
        {
            // Puffs start 0.06 apart and age 1.4 times faster than t. Puff 0 ends at t ≈ 0.71 and
            // puff 5 at t ≈ 0.93; at t 0.5, puff 5 has life 0.4.
            float life = Mathf.Clamp(t * 1.4f - i * 0.06f, 0, 1);
            if (life <= 0 || life >= 1)
            {
                continue;
            }
            Vector2 from = new Vector2(0, _footY - 4 - life * (5 + 6 * (i % 3))) + wind * (rise * 0.3f + life * (30 + 9 * i));
            // When PmdFx.Draw returns false, the circle fallback below draws instead.
            if (PixelCanvas.On && PmdFx.Draw(_fx, "Pfx_Stride_Dust", PmdFx.FrameAt("Pfx_Stride_Dust", 0.05f + 0.25f * life), from.Round(),
                new Color(puff.Lerp(Colors.White, 0.4f), 0.75f), 1, wind.X > 0, false, 2))
            {
                continue;
            }
            float pr = (7 + 3 * (i % 3)) * (0.6f + 0.9f * life);
            _fx.DrawCircle(from, pr + 2, new Color(puff.Darkened(0.65f), 0.7f * (1 - life)));
            _fx.DrawCircle(from, pr, new Color(puff, 1 - life));
        }
        Vector2 cloud = new Vector2(0, _footY - reach * 0.55f) + wind * rise * 0.5f;
        for (int k = 0; k < 3; k++)
        {
            // Three lines fan ±0.15 rad around the wind direction, lengthening and fading as t
            // rises.
            Vector2 dir = wind.Rotated((k - 1) * 0.15f);
            Vector2 a = cloud + dir * rise * (0.5f + 1.8f * t), b = cloud + dir * rise * (1.6f + 2.6f * t);
            if (PixelCanvas.On)
            {
                PixelLine(_fx, a, b, new Color(bright, 1f - t), deep with { A = 1f - t }, true);
            }
            else
            {
                _fx.DrawLine(a - dir, b + dir, new Color(deep, 0.7f * (1 - t)), 8, false);
                _fx.DrawLine(a, b, new Color(bright, 1 - t), 4, false);
            }
        }
    }
    /// <summary>
    /// Draws four looping speed lines behind the racer, tinted from SpurtTint. In head-on mode they
    /// stream out from points on either side of the body, at two heights.
    /// </summary>
    private void DrawSpeedLines(CanvasItem canvas)
    {
        float reach = Mathf.Max(16, _footY - _headY);
        float rise = Mathf.Clamp(reach * 0.5f, 14, 34);
        Color deep = SpurtTint.Darkened(0.7f);
        Color bright = Colors.White.Lerp(SpurtTint, 0.45f);
        Vector2 wind = -_motion;
        bool head = SpeedFx.HeadOn;
        for (int i = 0; i < 4; i++)
        {
            float t = Mathf.PosMod(Step((float)_t) * 2.2f + i * 0.37f + Info.Index * 0.19f, 1);
            Vector2 p = new Vector2(0, _footY - reach * (0.15f + 0.22f * i) + 2) + wind * (rise * 0.5f + t * (2 * SpurtGap + 20));
            if (head)
            {
                float side = i % 2 == 0 ? -1 : 1;
                Vector2 mouth = new Vector2(side * rise * 0.9f, _footY - reach * (i < 2 ? 0.75f : 0.4f));
                // Head-on lines point away from _from when it is more than 1 px from the mouth
                // point, and opposite _motion otherwise.
                wind = _from is { } f && f.DistanceTo(mouth) > 1 ? (f - mouth).Normalized() : -_motion;
                p = mouth + wind * t * (SpurtGap + 20);
            }
            // Alpha ramps in over the spurt's first 0.3 s and fades over the last 40% of each
            // cycle.
            float a = Mathf.Min(1, _spurt / 0.3f) * Mathf.Min(1, (1 - t) * 2.5f);
            if (PixelCanvas.On)
            {
                PixelLine(canvas, p, p + wind * (24 + 12 * SpeedFx.Hash(Info.Index, 70 + i)),
                    new Color(bright, a), deep with { A = a }, true);
            }
            else
            {
                canvas.DrawLine(p - wind, p + wind * 31, new Color(deep, 0.55f * a), 8, false);
                canvas.DrawLine(p, p + wind * 30, new Color(bright, a), 4, false);
            }
        }
    }
    /// <summary>
    /// The gap is rise × 1.5 + 6, clamped to 18..40 and grown in over the first 0.25 s of a spurt.
    /// With reach 40, rise is 20 and the gap is 36, or 18 at _spurt 0.125.
    /// </summary>
    private float SpurtGap => Mathf.Clamp(Mathf.Clamp(Mathf.Max(16, _footY - _headY) * 0.5f, 14, 34) * 1.5f + 6, 18, 40)
        * Mathf.Min(1, _spurt / 0.25f);

    /// <summary>The ability's identity colour and mote: the type starters and weather abilities keep their families, stat abilities
    /// go red with anger marks, and anything unmapped is white sparks.</summary>
    private static (Color Color, Mote Mote) AbilityLook(AbilityInfo a) => a.Key switch
    {
        "blaze" => (TypeColor("fire"), Mote.Flame),
        "overgrow" => (TypeColor("grass"), Mote.Leaf),
        "torrent" => (TypeColor("water"), Mote.Bubble),
        "swarm" => (TypeColor("bug"), Mote.Spark),
        "sturdy" => (TypeColor("steel"), Mote.Shield),
        _ when a.Family == AbilityFamily.WeatherSetter => a.Weather switch
        {
            Weather.Rain => (TypeColor("water"), Mote.Swirl),
            Weather.Sun => (TypeColor("fire"), Mote.Swirl),
            Weather.Snow => (TypeColor("ice"), Mote.Swirl),
            _ => (TypeColor("ground"), Mote.Swirl),
        },
        _ when a.Family == AbilityFamily.Momentum => (new Color("e83c3c"), Mote.Anger),
        _ => (Colors.White, Mote.Spark),
    };
    /// <summary>One colour per type; unknown types get the normal type's colour.</summary>
    public static Color TypeColor(string type) => new(type switch
    {
        "fire" => "f08030",
        "water" => "6890f0",
        "grass" => "78c850",
        "electric" => "f8d030",
        "ice" => "98d8d8",
        "fighting" => "c03028",
        "poison" => "a040a0",
        "ground" => "e0c068",
        "flying" => "a890f0",
        "psychic" => "f85888",
        "bug" => "a8b820",
        "rock" => "b8a038",
        "ghost" => "705898",
        "dragon" => "7038f8",
        "dark" => "705848",
        "steel" => "b8b8d0",
        "fairy" => "ee99ac",
        _ => "a8a878",
    });
    /// <summary>
    /// Pulses hz times per second, and the pulse shrinks linearly to nothing at age = seconds. k 0
    /// gives white, and k 1 gives 1 plus each channel, above the usual 0..1 range.
    /// </summary>
    private static Color Flash(Color c, float age, float seconds, float hz)
    {
        float k = Mathf.Max(0, Mathf.Cos(age * Mathf.Tau * hz)) * (1 - age / seconds);
        return Colors.White.Lerp(new Color(1 + c.R, 1 + c.G, 1 + c.B), k);
    }
    /// <summary>
    /// A signature move's look: its type colour plus the mote drawn with it.
    /// </summary>
    private static (Color Color, Mote Mote) SignatureLook(string type) => (TypeColor(type), type switch
    {
        "fire" => Mote.Flame,
        "grass" => Mote.Leaf,
        "water" or "poison" => Mote.Bubble,
        "fighting" or "dragon" => Mote.Anger,
        _ => Mote.Spark,
    });
}
