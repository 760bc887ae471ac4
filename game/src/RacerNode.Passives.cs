/*
 * Turns a finished race result into the timing of each racer's passive signature look, and draws
 * that look around the racer each frame. It also keeps the racer's pixel canvases, plan bubble and
 * shiny shine. LearnPassives runs once and scans the recorded frames to store a PassiveLook of
 * time spans and bounce moments on each racer. ShowPassive then reads the current time `_t` into
 * `_passiveAge`, `_passiveFade` and `_passiveOnset`, and DrawPassive and its helpers read those
 * for the back and front canvases. AddPlans and ShowPlans work the same way for plan events,
 * feeding PlanHop, PlanTop and DrawEmote. The bubble texture and sheet pixel data are built once
 * and cached in statics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Art;
using TorsaTec.Online;
using TorsaTec.Sim;
using Godot;
using Math = System.Math;
using FileAccess = Godot.FileAccess;

namespace TorsaTec.Game
{
    public partial class RacerNode
    {
        /// <summary>
        /// Walks racers only up to the shorter of `racers` and `r.Racers`, and does nothing when
        /// the rules turn signatures off. `full` is asked once per racer that has a passive look,
        /// with that racer's index.
        /// </summary>
        private static void LearnPassives(RaceResult r, ContentPack pack, IReadOnlyList<RacerNode> racers,
            Func<int, bool> full)
        {
            var rules = r.Setup.EffectiveRules;
            if (!rules.Signatures)
                return;
            // Built lazily when the first racer with a passive look turns up, then shared by every
            // later racer in the loop.
            PassiveTrack track = null;
            for (var i = 0; i < racers.Count && i < r.Racers.Length; i++)
            {
                var sig = pack.SignatureFor(r.Racers[i].Species, rules.SignatureKinds);
                if (sig == null) continue;
                var look = SignatureLooks.For(sig.Key);
                if (look == null || !look.Passive) continue;
                track ??= new PassiveTrack(r, pack, racers.Count);
                // The first event from this racer whose source names its signature key marks the
                // cast; with no such event, tick is -1.
                var cast = r.Events.FirstOrDefault(e =>
                    e.Racer == i && e.Source == "signature:" + sig.Key);
                var tick = cast?.Tick ?? -1;
                // With no cast event the time clamps to 0, so the cast record still exists and the
                // phase tests below decide what shows.
                var passive = new PassiveLook(new SignatureCast(Math.Max(0, tick) / 20d, Math.Max(0, tick),
                    sig, look, full(i)));
                // A lock target is only taken when the signature has a Lock and the cast event
                // names a racer index inside the list.
                if (sig.Lock is not null && cast is { Target: >= 0 } && cast.Target < racers.Count)
                    passive.Locked = racers[cast.Target];
                // Bounces are only gathered when at least one of the signature's Always clauses
                // has a Bumped part.
                var mark = sig.Always != null && sig.Always.Any(c => c.Bumped != null);
                var open = -1;
                // Samples every second frame and runs one step past the last frame, where holds is
                // false, so a span still open at the end gets closed. Example: Count 10, span
                // opened at frame 4, closed at f = 10 as (0.2, 0.5) seconds.
                for (var f = 0; f <= r.Frames.Count; f += 2)
                {
                    // A frame holds while the racer hasn't finished. A "before" phase holds only
                    // before the cast tick, or throughout when there was no cast. An "after" phase
                    // holds only from the cast tick on, and never without a cast. Any While
                    // condition must also pass on the track's values at this frame.
                    var holds = f < r.Frames.Count
                        && r.Frames[f].Racers[i].Action != RacerAction.Finished
                        && (look.Phase != "before" || tick < 0 || f < tick)
                        && (look.Phase != "after" || tick >= 0 && f >= tick)
                        && (look.While is null
                            || look.While.Holds(v => track.Of(f, i, v)));
                    if (holds && open < 0) open = f;
                    // Frame numbers become seconds by dividing by 20. A new span starting less
                    // than 0.4 s after the previous one ends is merged into it. Example: (1.0,
                    // 1.5) and then (1.8, 2.4) becomes (1.0, 2.4).
                    if (!holds && open >= 0)
                    {
                        var span = (open / 20d, f / 20d);
                        open = -1;
                        // A blip's off-frame between two on-frames reads as one twinkle, not two.
                        if (passive.Spans.Count > 0 && span.Item1 - passive.Spans[^1].Item2 < 0.4f)
                            passive.Spans[^1] = (passive.Spans[^1].Item1, span.Item2);
                        else passive.Spans.Add(span);
                    }
                }
                // Stretches too short to show are dropped.
                passive.Spans.RemoveAll(s => s.Item2 - s.Item1 < 0.4f);
                // Each touch pairs a tick with another racer's index, stored as seconds and that
                // racer's node.
                if (mark)
                    foreach (var (t, c) in track.Touches(i))
                        passive.Bounces.Add((t / 20d, racers[c]));
                // A racer with no spans and no bounces is left untouched, so `_passive` keeps
                // whatever it held before.
                if (passive.Spans.Count > 0 || passive.Bounces.Count > 0)
                    racers[i]._passive = passive;
            }
        }

        /// <summary>
        /// Reset to -1 on every call, so any time outside all spans reads as not showing. Spans are
        /// built in order and merged, so at most one matches.
        /// </summary>
        private bool ShowPassive()
        {
            _passiveAge = -1f;
            if (_passive == null) return false;
            for (var s = 0; s < _passive.Spans.Count; s++)
            {
                var (from, to) = _passive.Spans[s];
                if (_t < from || _t >= to) continue;
                _passiveAge = (float)(_t - from);
                // Fades in over the first 0.3 s and out over the last 0.3 s, capped at 1. Example:
                // span (2, 5) at _t = 2.15 gives min(0.15, 2.85) / 0.3 = 0.5.
                _passiveFade = Mathf.Min(1f, Mathf.Min(_passiveAge, (float)(to - _t)) / 0.3f);
                // The first span, or one starting at least 3 s after the previous ends, counts as
                // an onset, and DrawPassive plays DrawOnset for it.
                _passiveOnset = s == 0 || from - _passive.Spans[s - 1].Item2 >= 3d;
            }
            // A bounce is a ring and a flash that leave at once, so only a short window shows it.
            var bouncing = _passive.Bounces.Exists(b =>
                _t >= b.Item1 && _t < b.Item1 + 0.5);
            // Non-short-circuit `|`, so both tests are evaluated. True inside a span or within 0.5
            // s after any bounce, even with no span showing.
            return _passiveAge >= 0f | bouncing;
        }

        /// <summary>Draws the racer's passive signature look on the back or front canvas; the front
        /// one also carries the bounces that are under way.</summary>
        private void DrawPassive(CanvasItem canvas, bool front)
        {
            if (_passive is not { } passive) return;
            var cast = passive.Cast;
            // Body height is at least 16. The motif size is half of it clamped to 14–34, then
            // scaled by the cast and by 0.9. Example: body 40 gives 20 × scale × 0.9.
            var body = Mathf.Max(16f, _footY - _headY);
            var full = Mathf.Clamp(body * 0.5f, 14f, 34f) * CastScale(cast) * 0.9f;
            var (centre, stand, facing) = CastFrame(full, body);

            var motif = cast.Look.Motif;
            var colour = TypeColor(cast.Skill.Type);
            // Derived from the racer's index, so motif variation differs between racers but stays
            // the same from frame to frame.
            var seed = Info.Index * 29;

            // Bounces are drawn on the front canvas only, and before the span check, so they show
            // even when no span is live.
            if (front)
                foreach (var (from, victim) in passive.Bounces)
                {
                    var age = (float)(_t - from);
                    if (age >= 0f && age < 0.5f) DrawBounce(canvas, cast, victim, Step(age), full, body);
                }

            // Past this point only the span-driven look draws.
            if (_passiveAge < 0f) return;
            var at = Step(_passiveAge);
            var fade = _passiveFade * 0.9f;
            // Passing full / 0.9 undoes the 0.9 applied above, so the onset uses the unscaled
            // size. It plays for the first 0.6 of the stepped age.
            if (_passiveOnset && at < 0.6f)
                DrawOnset(canvas, front, cast, at, full / 0.9f, body);
            var glow = motif.Fill.GetValueOrDefault(colour).Luminance > WaveSeconds;
            // Most kinds draw on only one canvas and return early on the other. Feet splits its
            // ring across both, and the default hands either canvas to DrawFlow.
            switch (motif.Passive)
            {
                case SignatureMotifs.Passive.Mark:
                {
                    if (!front) return;
                    var headAt = new Vector2(facing.X * stand * 0.75f, _headY + body * 0.05f);
                    var markSize = full * WaveSeconds;
                    var turn = 0f;
                    // The motif name adjusts position, rotation and size for the mark over the
                    // head; any other name uses the defaults above.
                    switch (cast.Look.MotifName)
                    {
                        case "anger":
                            markSize *= 1f + 0.2f * Mathf.Max(0f, Mathf.Sin(at * 9f));
                            break;
                        case "daze":
                            turn = 0.3f * Mathf.Sin(at * 6f);
                            headAt += Vector2.Up * 3f * Mathf.Sin(at * 3f);
                            break;
                        case "eyes":
                            headAt = new Vector2(-facing.X * stand * 0.2f, _headY - full * 0.5f);
                            turn = Mathf.Sin(at * DuelSeconds) * 1.2f;
                            markSize = full * 0.65f;
                            break;
                        case "fist":
                            headAt += Vector2.Up * Mathf.Abs(Mathf.Sin(at * 4f)) * full * 0.4f;
                            break;
                        case "glare":
                            headAt = new Vector2(0f, _headY - full * 0.5f);
                            markSize = full * 0.65f;
                            break;
                    }
                    SignatureMotifs.Draw(canvas, motif, headAt, markSize,
                        turn, seed, colour, fade, glow);
                    // Sparkles only near the low point of the fist's bob, where |sin(at·4)| is
                    // small.
                    if (cast.Look.MotifName == "fist" && Mathf.PosMod(at * 4f, Mathf.Pi) < 0.6f)
                        DrawSparkle(canvas, headAt + Vector2.Up * markSize * 1.1f, full * 0.35f,
                            new Color(motif.Light, fade));
                    // The sight is drawn only while the locked node still exists and stands within
                    // 900 units of this racer.
                    if (passive.Locked is { } locked
                        && GodotObject.IsInstanceValid(locked)
                        && (locked.Position - Position).Length() < 900f)
                        DrawLock(canvas, locked, motif, at, full, fade);
                    break;
                }
                case SignatureMotifs.Passive.Cloud:
                {
                    if (front) return;
                    // Three motes staggered by a third of a 1.8 s cycle. Each phase runs 0→1,
                    // carrying its mote forward and up. The fade ramps in over the first sixth and
                    // out toward the end.
                    for (var k = 0; k < 3; k++)
                    {
                        var cycle = at / 1.8f + k / 3f;
                        var phase = cycle - Mathf.Floor(cycle);
                        var moteAt = centre + facing * (stand * 0.6f + phase * full * 2.2f)
                                     + Vector2.Up * phase * full * 1.2f
                                     + Vector2.Down * (k - 1) * 4f;
                        var moteFade = 0.6f * fade * Mathf.Min(1f, (1f - phase) * DuelSeconds)
                                       * Mathf.Min(1f, phase * 6f);
                        SignatureMotifs.Draw(canvas, motif, moteAt,
                            full * (0.35f + 0.3f * phase), phase, seed + k, colour, moteFade, false);
                    }

                    break;
                }
                case SignatureMotifs.Passive.Trail:
                {
                    if (!front) return;
                    // Jelly keeps two motes at a fixed phase, stacked above the feet and swaying.
                    // Other trails run four motes on a 1.4 s cycle. Adding (int)cycle to the seed
                    // picks a fresh variant on each pass.
                    var jelly = cast.Look.MotifName == "jelly";
                    var motes = jelly ? 2 : 4;
                    for (var k = 0; k < motes; k++)
                    {
                        var cycle = at / 1.4f + (float)k / motes;
                        var phase = jelly ? 0.3f : cycle - Mathf.Floor(cycle);
                        Vector2 moteAt;
                        float turn;
                        if (jelly)
                        {
                            moteAt = new Vector2(facing.X * stand * 0.3f, _footY - 5f - 6 * k)
                                     + facing * full * 0.9f;
                            turn = facing.Angle() + 0.2f * Mathf.Sin(at * 3f + k * 2);
                        }
                        else
                        {
                            moteAt = new Vector2(0f, _headY + body * 0.3f) + facing * (stand * 0.5f + phase * full * ConfettiSeconds)
                                     + Vector2.Down * (Mathf.Sin(phase * 5f + k) * 4f + phase * 4f);
                            turn = phase * 4f + k;
                        }
                        SignatureMotifs.Draw(canvas, motif, moteAt,
                            full * (jelly ? 1.1f : 1.05f),
                            turn, seed + k + (int)cycle, colour,
                            fade * (jelly ? 0.9f : Mathf.Min(1f, (1f - phase) * 3f)
                                 * Mathf.Min(1f, phase * 6f)), true);
                    }

                    break;
                }
                case SignatureMotifs.Passive.Feet:
                {
                    // The ring's half-width pulses. With y pointing down, angles 0 to π are the
                    // lower half, drawn in front, and π to 2π the upper half, drawn behind, so the
                    // ring wraps round the feet. A wider ink stroke goes under the coloured one as
                    // an outline.
                    var half = stand * (1.1f + 0.1f * Mathf.Sin(at * 4f));
                    var side = front ? 0f : Mathf.Pi;
                    DrawEllipse(canvas, new Vector2(0f, _footY), half, half * 0.38f,
                        new Color(SignatureMotifs.Ink, 0.5f * fade), 5f, side, side + Mathf.Pi);
                    DrawEllipse(canvas, new Vector2(0f, _footY), half, half * 0.38f,
                        new Color(motif.Fill.GetValueOrDefault(colour), 0.75f * fade), 3f, side, side + Mathf.Pi);
                    for (var k = 0; k < 3; k++)
                    {
                        if ((k == 1) != front) continue;  // the middle spark in front, the others behind
                        var cycle = at / 0.9f + k / 3f;
                        var phase = cycle - Mathf.Floor(cycle);
                        // The horizontal start comes from a hash of the seed and cycle number, so
                        // each rise begins at a new spot across the stance width.
                        var sparkAt = new Vector2((SpeedFx.Hash(seed + k, (int)cycle) * 2f - 1f) * stand,
                            _footY - 4f - phase * full * FlareSeconds) + facing * phase * full;
                        SignatureMotifs.Draw(canvas, motif, sparkAt,
                            full * 0.9f * Mathf.Sin(Mathf.Pi * phase), at * 2f + k,
                            seed + k + (int)cycle, colour, fade, glow);
                    }

                    break;
                }
                case SignatureMotifs.Passive.Glow:
                {
                    if (!front) return;
                    // A translucent disc and the motif share one centre halfway up the body, both
                    // breathing with the same bloom factor.
                    var centre2 = new Vector2(0f, _footY - body * 0.5f);
                    var bloom = 1f + 0.12f * Mathf.Sin(at * 6f);
                    canvas.DrawCircle(centre2, full * 0.75f * bloom,
                        new Color(motif.Fill.GetValueOrDefault(colour), 0.3f * fade));
                    SignatureMotifs.Draw(canvas, motif, centre2, full * TrailSeconds * bloom, 0f,
                        seed, colour, Mathf.Min(1f, fade * 1.2f), false);
                    break;
                }
                case SignatureMotifs.Passive.Flicker:
                {
                    // Shown for a slice of each beat, then dark until the next.
                    if (!front || Mathf.PosMod(at + Info.Index * 0.37f, 2.2f) > 0.3f) return;
                    // The blip number changes StepRate times per second; the offset is hashed from
                    // it, so the motif jumps instead of sliding.
                    var blip = (int)(at * StepRate);
                    SignatureMotifs.Draw(canvas, motif,
                        centre + new Vector2((SpeedFx.Hash(seed, blip) - 0.5f) * stand, (SpeedFx.Hash(seed + 1, blip) - 0.5f) * body * 0.6f),
                        full * 1.1f, 0f, blip, colour, fade, false);
                    break;
                }
                case SignatureMotifs.Passive.Spines:
                {
                    if (front) return;
                    // Quills grow to full size over the first 0.25 s and then hold.
                    var grown = Mathf.Min(1f, at / 0.25f);
                    for (var k = 0; k < 3; k++)
                    {
                        var quillAt = new Vector2(facing.X * stand * (0.2f + 0.3f * k), _headY + body * (0.15f + 0.12f * k));
                        SignatureMotifs.Draw(canvas, motif, quillAt,
                            full * 0.65f * grown, (facing + Vector2.Up * 1.4f).Angle(), seed + k, colour, fade, true);
                    }

                    break;
                }
                case SignatureMotifs.Passive.Rise:
                {
                    if (front) return;
                    // Two motes, half a 2 s cycle apart, rise on opposite sides from the feet
                    // through a body height plus one motif size. They fade in and out with
                    // sin(π·phase).
                    for (var k = 0; k < 2; k++)
                    {
                        var cycle = at / 2f + k / 2f;
                        var phase = cycle - Mathf.Floor(cycle);
                        var soulAt = new Vector2((k == 0 ? 1 : -1) * stand * 0.9f, _footY - 4f - phase * (body + full));
                        SignatureMotifs.Draw(canvas, motif, soulAt, full * 0.45f, at,
                            seed + k, colour, fade * Mathf.Min(1f, 2f * Mathf.Sin(Mathf.Pi * phase)), glow);
                    }

                    break;
                }
                default:
                    DrawFlow(canvas, front, motif, cast, at, fade * WaveSeconds, full, body,
                        seed, 3, false);
                    break;
            }
        }

        /// <summary>What a look plays as its passive first shows: a ring at the feet on the back
        /// canvas; on the front, the motif swelling over the head and motes drifting out.</summary>
        private void DrawOnset(CanvasItem canvas, bool front, SignatureCast cast,
            float age, float full, float body)
        {
            var motif = cast.Look.Motif;
            var colour = TypeColor(cast.Skill.Type);
            var (centre, stand, _) = CastFrame(full, body);
            // u runs 0→1 over the onset's 0.6 s. The fade holds at 1 until u = 2/3, then drops to
            // 0 at u = 1.
            var u = age / 0.6f;
            var fade = Mathf.Min(1f, (1f - u) * 3f);
            var seed = Info.Index * 29;
            if (!front)
            {
                var size = stand * (0.8f + 1.2f * u);
                DrawEllipse(canvas, new Vector2(0f, _footY), size, size * 0.38f,
                    new Color(SignatureMotifs.Ink, 0.6f * (1f - u)), 6f, 0f, Mathf.Tau);
                DrawEllipse(canvas, new Vector2(0f, _footY), size, size * 0.38f,
                    new Color(motif.Fill ?? colour, 1f - u), 3f, 0f, Mathf.Tau);
                return;
            }
            // Flicker looks open with the same hashed jumping blip as their passive, drawn larger.
            if (motif.Passive == SignatureMotifs.Passive.Flicker)
            {
                var blip = (int)(age * StepRate);
                SignatureMotifs.Draw(canvas, motif,
                    centre + new Vector2((SpeedFx.Hash(seed, blip) - 0.5f) * stand,
                        (SpeedFx.Hash(seed + 1, blip) - 0.5f) * body * 0.6f),
                    full * 1.3f, 0f, blip, colour, fade, false);
                return;
            }
            // The mark swells in first, then settles back to its size.
            var scale = u < 0.2f ? WaveSeconds + 3f * u : 1.3f - 0.3f * Mathf.Min(1f, (u - 0.2f) / 0.2f);
            // Aligned motifs and jelly are stood upright at −π/2, and their motes point outward
            // along their drift direction.
            var rotate = motif.Aligned || cast.Look.MotifName == "jelly";
            SignatureMotifs.Draw(canvas, motif, new Vector2(0f, _headY - full * WaveSeconds),
                full * 0.8f * scale, rotate ? -Mathf.Pi / 2f : 0f, seed, colour, fade, true);
            // Mark and Glow stop after the swelling mark; the other kinds also send out motes.
            if (motif.Passive is SignatureMotifs.Passive.Mark or SignatureMotifs.Passive.Glow)
                return;
            // motes drift a body-length out and settle
            for (var k = 0; k < 4; k++)
            {
                // The four motes leave along the diagonals at 45°, 135°, 225° and 315°.
                var dir = Vector2.Right.Rotated(k * Mathf.Tau / 4f + Mathf.Pi / 4);
                var drift = Mathf.Min(1f, u * DuelSeconds);
                SignatureMotifs.Draw(canvas, motif, centre + dir * (stand * 0.6f + drift * full * 1.1f),
                    full * TrailSeconds, rotate ? dir.Angle() : k, seed + k, colour, fade, false);
            }
        }

        /// <summary>A hit carried over to a rival: motes fan out halfway between the two racers
        /// while a ring opens there and fades.</summary>
        private void DrawBounce(CanvasItem canvas, SignatureCast cast, RacerNode rival, float age, float full, float body)
        {
            // Returns when the rival node has been freed.
            if (!GodotObject.IsInstanceValid(rival)) return;
            var from = CastFrame(full, body).Item1;
            // The target is the rival's position relative to this racer, raised from the rival's
            // feet by half of this racer's body height.
            var to = rival.Position - Position + new Vector2(0f, rival._footY - body * 0.5f);
            var head = from.Lerp(to, 0.5f);
            var u = age / 0.5f;
            var motif = cast.Look.Motif;
            var colour = TypeColor(cast.Skill.Type);
            var along = (to - from).Normalized();
            // When the two points coincide, Normalized yields zero; falling back to Down keeps the
            // fan pointing somewhere.
            if (along == Vector2.Zero) along = Vector2.Down;
            for (var k = 0; k < 3; k++)
            {
                // Three motes spread at −0.6, 0 and 0.6 radians around the line between the
                // racers, shrinking and fading over the 0.5 s.
                var dir = along.Rotated((k - 1) * 0.6f);
                SignatureMotifs.Draw(canvas, motif, head + dir * full * (0.3f + FlareSeconds * u),
                    full * 0.45f * (1f - 0.4f * u), k + u * 3f, k, colour, 1f - u * u, false);
            }

            // A width-4 ink ring goes under a width-2 light ring of the same radius, so the light
            // ring carries a dark outline.
            canvas.DrawArc(head, full * (0.3f + 0.9f * u), 0f, Mathf.Tau, 16,
                new Color(SignatureMotifs.Ink, 1f - u), 4f);
            canvas.DrawArc(head, full * (0.3f + 0.9f * u), 0f, Mathf.Tau, 16,
                new Color(motif.Light, 1f - u), 2f);
        }

        /// <summary>The sight over the locked-on rider: a pulsing ring with four ticks.</summary>
        private void DrawLock(CanvasItem canvas, RacerNode locked, SignatureMotifs.Motif motif,
            float age, float full, float fade)
        {
            // Centred above the locked racer's head, in this racer's local space, since the canvas
            // draws relative to this node.
            var centre = locked.Position - Position + new Vector2(0f, locked._headY - full * 0.6f);
            var ring = full * (0.45f + 0.12f * Mathf.Abs(Mathf.Sin(age * 2f)));
            var lit = new Color(motif.Light, fade);
            canvas.DrawArc(centre, ring, 0f, Mathf.Tau, 16, new Color(SignatureMotifs.Ink, fade), 5f);
            canvas.DrawArc(centre, ring, 0f, Mathf.Tau, 16, lit, DuelSeconds);
            foreach (var dir in new[] { Vector2.Up, Vector2.Down, Vector2.Left, Vector2.Right })
                canvas.DrawLine(centre + dir * ring * 0.6f, centre + dir * ring * 1.35f, lit, DuelSeconds);
        }

        /// <summary>
        /// One always-present layer plus one for each optional layer that exists. Canvases are only
        /// reassigned when this count changes from the last call.
        /// </summary>
        private void Pixelate()
        {
            if (!PixelCanvas.On)
                return;
            var layers = 1 + (_skillLayer != null ? 1 : 0) + (_kickLayer != null ? 1 : 0)
                           + (_markLayer != null ? 1 : 0) + (_shine != null ? 1 : 0)
                           + (_duelLayer != null ? 1 : 0) + (_clashLayer != null ? 1 : 0)
                           + (_balloonLayer != null ? 1 : 0) + (_diveLayer != null ? 1 : 0)
                           + (_wakeLayer != null ? 1 : 0) + (_skinLayer != null ? 1 : 0);
            if (layers == _pixelLayers)
                return;
            _pixelLayers = layers;
            // On the first run, creates the own and front-effect layers, the five pixel canvases
            // and the list ShowPixels aligns. It also clears `_front`'s Fx flag, with `_frontFx`
            // going onto the front pixel canvas below.
            if (_own == null)
            {
                _own = new OwnLayer { Racer = this };
                _frontFx = new FrontLayer { Racer = this, Badge = false };
                _front.Fx = false;
                _pxUnder = PixelCanvas.Make(this, 9, false);
                _pxBack = PixelCanvas.Make(this, -1, true);
                _pxBody = PixelCanvas.Make(this, 0, true, 0);
                _pxFront = PixelCanvas.Make(this, 0, true, _front.GetIndex());
                _pxOver = PixelCanvas.Make(this, 20, true, -1, OverReach);
                _canvases = new[] { _pxUnder, _pxBack, _pxBody, _pxFront, _pxOver };
                QueueRedraw();
            }
            // Each canvas is handed its set of layers, which decides where each effect is drawn in
            // the pixel pass.
            _pxUnder.Take(_speedLines, _afterimages, _burst, _clashLayer, _balloonLayer, _wakeLayer);
            _pxBack.Take(_skillLayer, _kickLayer);
            _pxBody.Take(_own, _aura, _duelLayer, _diveLayer);
            _pxFront.Take(_shine, _glint, _skinLayer, _frontFx);
            _pxOver.Take(_flareFront, _markLayer);
        }

        /// <summary>Shows only the pixel canvases that have something to draw and lines them up
        /// with the sprite.</summary>
        private void ShowPixels()
        {
            // Pixelate runs first so the canvases exist. When pixel mode has never been switched
            // on, there is nothing to show.
            Pixelate();
            if (_own == null)
                return;
            // A shiny counts as resting from 3 s on, the same time the glint sweep starts.
            var resting = Info.Entry.Shiny && _t >= 3;
            _pxUnder.Visible = SpurtMoving || _duel is { Item4: true } || _balloon || resting || _wakeLayer != null && (TraverseKey is "surf" or "waterfall" or "fly" or "bounce");
            _pxFront.Visible = resting || _status != RacerStatus.None
                               || _item != null || _hazard != null
                               || _submerged > 0f && !Digging
                               || _skinParticles?.Showing == true || _wind > 0f;
            _pxOver.Visible = _flare >= 0f || _signature != null || _spell != null
                                || _move != null || _plan >= 0f || _angry >= 0f
                                || _gap >= 0f || ShockShowing || _castShowing;
            // The sprite's drawn origin; only visible canvases are lined up with it.
            var body = _sprite.Position + _sprite.Offset * _sprite.Scale;
            foreach (var c in _canvases)
                if (c.Visible)
                    c.Align(body);
            _own.QueueRedraw();
            _frontFx.QueueRedraw();
        }

        /// <summary>
        /// The plan bubble, the passive look and bounces all take their ages through this shared
        /// stepping.
        /// </summary>
        private static float Step(float age) => PixelCanvas.Step(age);

        // One-pixel strokes on whatever `canvas` it's handed.
        private void PixelLine(CanvasItem canvas, Vector2 from, Vector2 to, Color color, Color? shade = null,
            bool thick = false)
            => PixelCanvas.Line(canvas, from, to, color, shade, thick,
                _sprite.Position + _sprite.Offset * _sprite.Scale);

        /// <summary>
        /// Each plan event's tick is divided by 20 into the seconds `_t` uses. The racer index is
        /// used directly, so it must fall within the list.
        /// </summary>
        public static void AddPlans(RaceResult result, IReadOnlyList<RacerNode> racers)
        {
            foreach (var e in result.Events)
                if (e.Kind == RaceEventKind.Plan && e.Racer >= 0)
                    racers[e.Racer].Plans.Add(e.Tick / 20d);
        }

        /// <summary>The age of the latest plan still showing, or -1 when none is.</summary>
        private void ShowPlans()
        {
            // A plan shows for 1.3 s. When several overlap, the last one in list order sets the
            // age.
            _plan = -1f;
            foreach (var t in Plans)
                if (_t >= t && _t - t < 1.3f)
                    _plan = (float)(_t - t);
        }

        /// <summary>The single hop a plan starts with.</summary>
        private float PlanHop => _plan is >= 0f and < 0.25f
            ? Mathf.Round(RideHeight * Mathf.Sin(_plan / 0.25f * Mathf.Pi))
            : 0f;

        /// <summary>How far the bubble is raised so it clears a status or the held item.</summary>
        private float EmoteRaise =>
            Mathf.Max(_status != RacerStatus.None ? 26f : 0f, ItemTop - 6f);

        /// <summary>The top of the bubble while a plan shows, or of the marks above the head.</summary>
        private float PlanTop => Mathf.Max(_plan >= 0f ? EmoteRaise + EmoteTop : 0, MarkTop);

        /// <summary>The bubble's texture, built once from the `EmoteArt` rows.</summary>
        private static ImageTexture EmoteTexture()
        {
            // Built once and kept in a static. The width comes from the first row, and any
            // unmapped character becomes transparent.
            if (_emoteTexture != null) return _emoteTexture;
            var image = Image.CreateEmpty(EmoteArt[0].Length, EmoteArt.Length, false, Image.Format.Rgba8);
            for (var y = 0; y < EmoteArt.Length; y++)
                for (var x = 0; x < EmoteArt[y].Length; x++)
                    image.SetPixel(x, y, EmoteArt[y][x] switch
                    {
                        '#' => EmoteDark,
                        'w' => new Color("f8f8f8"),
                        's' => new Color("c8d0e0"),
                        'r' => new Color("f03830"),
                        'd' => new Color("a81820"),
                        _ => Colors.Transparent,
                    });
            return _emoteTexture = ImageTexture.CreateFromImage(image);
        }

        /// <summary>The plan bubble over the head: it doubles in size after a moment, bobs once,
        /// sends three short strokes out while it grows and fades near the end.</summary>
        private void DrawEmote(CanvasItem canvas)
        {
            // Anchors the bubble's tail point EmoteTail at `tail`. The bubble draws at 1× for the
            // first 0.05 of stepped age and 2× after, with one bob over the first 0.3. The
            // position is rounded to whole pixels.
            var u = Step(_plan);
            var tail = new Vector2(6, _headY - 2 - EmoteRaise);
            var texture = EmoteTexture();
            var scale = u < 0.05f ? 1f : 2f;
            var bob = u < 0.3f ? Mathf.Round(4 * Mathf.Sin(u / 0.3f * Mathf.Pi)) : 0;
            var at = (tail - (EmoteTail + new Vector2(0.5f, 1)) * scale - new Vector2(0, bob)).Round();
            var size = new Vector2(texture.GetWidth(), texture.GetHeight()) * scale;
            // Full until u = 1.1, then fading to 0 at 1.3, where ShowPlans stops showing the plan.
            var fade = Mathf.Min(1f, (1.3f - u) / 0.2f);
            // The three strokes run only while the bubble grows, between 0.05 and 0.4, moving out
            // and fading as `rise` goes 0→1. A wider dark line sits under each white one.
            if (u > 0.05f && u < 0.4f)
            {
                var rise = (u - 0.05f) / 0.35f;
                var from = at + new Vector2(size.X * 0.5f, size.Y * 0.375f);
                foreach (var along in new float[] { -0.75f, -0.3f, 0.15f })
                {
                    var dir = Vector2.Right.Rotated(along);
                    var near = from + dir * (17 + 6 * rise);
                    var far = from + dir * (26 + RideHeight * rise);
                    canvas.DrawLine(near - dir * 2, far + dir * 2,
                        new Color(EmoteDark, 0.8f * (1f - rise)), 8);
                    canvas.DrawLine(near, far, new Color(Colors.White, 1f - rise), 4);
                }
            }
            canvas.DrawTextureRect(texture, new Rect2(at, size), false,
                new Color(1, 1, 1, fade));
        }

        private void AddShine()
        {
            // Reads every animation's sheet into the pixel cache ahead of use.
            foreach (var anim in _sprites.Anims)
                SheetOf(anim.Texture);
            _rare = SkinArt.Worn(Info)?.Slot == "rare-shiny";
            _shine = new ShineLayer { Racer = this };
            AddChild(_shine);
            // The shine goes right above the sprite and the glint right above the shine. The burst
            // uses an absolute z of 9.
            MoveChild(_shine, _sprite.GetIndex() + 1);
            _glint = new GlintLayer { Racer = this };
            AddChild(_glint);
            MoveChild(_glint, _shine.GetIndex() + 1);
            _burst = new BurstLayer { Racer = this, ZAsRelative = false, ZIndex = 9 };
            AddChild(_burst);
        }

        /// <summary>Where the glint is in its 1.2-second sweep and which sweep it is, or (-1, 0)
        /// during the first three seconds.</summary>
        private (float Along, int Blink) Glint
        {
            get
            {
                // The same per-index 0.37 s offset the flicker uses keeps racers' sweeps out of
                // step.
                var at = (float)_t + Info.Index * 0.37f;
                return _t < 3
                    ? (-1f, 0)
                    : (Mathf.PosMod(at, 1.2f), (int)(at / 1.2f));
            }
        }

        private void ShowShine()
        {
            // Each layer may not exist yet, hence the null checks.
            _shine?.QueueRedraw();
            _glint?.QueueRedraw();
            _burst?.QueueRedraw();
        }

        /// <summary>Reads each sheet texture's pixels once as raw RGBA, four bytes per pixel.</summary>
        private static (byte[] Data, int Width) SheetOf(Texture2D texture)
        {
            // Cached per texture, so each sheet is read at most once. Compressed images are
            // decompressed before converting to RGBA8.
            if (SheetPixels.TryGetValue(texture, out var cached)) return cached;
            var image = texture.GetImage();
            if (image.IsCompressed()) image.Decompress();
            image.Convert(Image.Format.Rgba8);
            return SheetPixels[texture] = (image.GetData(), image.GetWidth());
        }
    }
}
