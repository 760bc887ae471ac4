using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RacerNode : Node2D
{
    // A frame's opaque silhouette, measured once and kept.
    static FrameShape ShapeOf(Texture2D texture, Rect2I region)
    {
        if (FrameShapes.TryGetValue((texture, region), out var found)) return found;
        var sheet = SheetOf(texture);
        var columns = new int[region.Size.X];
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        for (int x = 0; x < region.Size.X; x++)
        {
            // -1 marks a column with no opaque pixel. Otherwise the slot keeps the first opaque
            // row found from the top.
            columns[x] = -1;
            for (int y = 0; y < region.Size.Y; y++)
            {
                // Each pixel is four bytes with alpha at offset 3, so this assumes the sheet is
                // stored in an RGBA8 layout. An alpha below 128 counts as see-through.
                if (sheet.Data[((region.Position.Y + y) * sheet.Width + region.Position.X + x) * 4 + 3] < 128) continue;
                if (columns[x] < 0) columns[x] = y;
                left = Mathf.Min(left, x);
                right = Mathf.Max(right, x);
                top = Mathf.Min(top, y);
                bottom = Mathf.Max(bottom, y);
            }
        }

        // A frame with no opaque pixel is cached as null, so later calls return null without
        // scanning the sheet again.
        return FrameShapes[(texture, region)] = right < 0 ? null : new FrameShape(left, top, right, bottom, columns);
    }

    // The sprite's current region in whole pixels.
    Rect2I SpriteRegion => new((Vector2I)_sprite.RegionRect.Position, (Vector2I)_sprite.RegionRect.Size);

    // The four-pointed glint at `at`, `reach` pixels out along each axis.
    // `tip` colours it; without one it goes out in shiny gold.
    static void DrawTwinkle(CanvasItem canvas, Vector2I at, int reach, Color? tip = null)
    {
        if (!StarArt.TryGetValue((reach, tip), out var art))
        {
            var field = new Dictionary<Vector2I, Color> { [Vector2I.Zero] = Colors.White };
            var (ray, edge, end) = tip == null
                ? (new Color("fff0a0"), new Color("fff8c8"), Hud.ShinyGold)
                : (tip.Value, tip.Value.Lerp(Colors.White, .35f), tip.Value.Lerp(Colors.White, .75f));
            // The diagonal pixels appear only on twinkles reaching 3 or more.
            if (reach >= 3) foreach (var v in new Vector2I[] { new(1, 1), new(-1, 1), new(1, -1), new(-1, -1) }) field[v] = edge;
            for (int d = 1; d <= reach; d++)
                foreach (var v in Sides) field[v * d] = d <= reach / 2 ? Colors.White : d < reach ? ray : end;
            // The shadow is every empty four-way neighbour of the glint. It is drawn first so the
            // glint covers its inner edge.
            var shadow = new HashSet<Vector2I>();
            foreach (var v in field.Keys)
                foreach (var side in Sides)
                    if (!field.ContainsKey(v + side)) shadow.Add(v + side);
            var pixels = new List<(Vector2I at, Color color)>();
            foreach (var (v, color) in field) pixels.Add((v, color));
            art = StarArt[(reach, tip)] = (pixels.ToArray(), new List<Vector2I>(shadow).ToArray());
        }

        // The rim is drawn at 60% opacity.
        var rim = new Color(tip == null ? ShinyRim : tip.Value.Darkened(.2f), .6f);
        foreach (var v in art.Dots) canvas.DrawRect(new Rect2(at + v, Vector2.One), rim);
        foreach (var (v, color) in art.Art) canvas.DrawRect(new Rect2(at + v, Vector2.One), color);
    }

    // How far a twinkle reaches over a blink: rising to its most mid-way, then back down.
    static int TwinkleReach(int most, float p) => Mathf.Max(1, Mathf.RoundToInt(most * Mathf.Min(1f, 1.4f * Mathf.Sin(p * Mathf.Pi))));
#pragma warning disable format
    public static void LearnSignatures(RaceResult r, ContentPack pack, IReadOnlyList<RacerNode> racers, TrackGeometry g, Func<int, bool> full)
    {
        var frames = r.Frames;
        Vector2 Spot(RacerFrame q) => g.RacerPosition(q.Pos.ToDouble(), (float)q.Lane.ToDouble(), q.OnAlt, q.Segment);
        foreach (var e in r.Events)
        {
            // Clamping keeps tick - 1 and tick + 1 in range at the first and last frames.
            RacerFrame Frame(int tick) => frames[Math.Clamp(tick, 0, frames.Count - 1)].Racers[e.Racer];
            if (e.Racer < 0 || e.Racer >= racers.Count) continue;
            var skill = SignatureCutIns.Find(pack, e.Source);
            if (skill == null) continue;
            var look = SignatureLooks.For(skill.Key);
            if (look == null) continue;
            var self = racers[e.Racer];
            // Ticks run at 20 per second, so tick 50 is 2.5 s. The last argument is this racer's
            // 1-based count of casts of the same skill.
            var cast = new SignatureCast(e.Tick / 20.0, e.Tick, skill, look, full(e.Racer),
                1 + self.Casts.Count(c => c.Skill.Key == skill.Key));
            // A thrown skill aims at its target; one that didn't land still goes out, as a miss.
            if (skill.Throw != null && e.Target >= 0 && e.Target < racers.Count && e.Target != e.Racer)
                cast.Targets.Add((racers[e.Target], e.Landed is not false));
            if (skill.Blink || skill.Jump != null) cast.From = Spot(Frame(e.Tick - 1));
            if (skill.Blink || skill.Jump != null) cast.To = Spot(Frame(e.Tick + 1));
            // `is not false` treats a missing Landed value as a landing.
            if (skill.Hold != null && e.Target >= 0 && e.Target < racers.Count && e.Target != e.Racer) { cast.Rival = racers[e.Target]; cast.Landed = e.Landed is not false; }
            // A copy takes on whoever's beside the racer at the gates, until the racer
            // finishes (or the race ends).
            if (skill.Copy != null && RaceSimulator.Beside(RaceSimulator.Gates(r.Setup), e.Racer) is int j && j < racers.Count && j != e.Racer)
            {
                var finish = r.FinishTimes[e.Racer].ToDouble();
                cast.Rival = racers[j];
                // If the racer never finishes after the cast, the copy runs to the end of the
                // race.
                cast.Until = finish > cast.At ? finish : r.Frames.Count / 20.0;
                // The racer's own sprites are kept so the copy can be swapped back out when it
                // ends.
                self._ownSprites = self._sprites;
                self._copy = SpriteSet.For(racers[j].Info);
                self._copy["Hop"]?.Extent(0);
                self._copy["Sleep"]?.Extent(0);
            }
            // The last item taken in the cast's window is what the grab picked up.
            if (skill.After == "grab" && r.TrackItems?.LastOrDefault(k => k.TakenAt >= e.Tick && k.TakenAt <= e.Tick + skill.Seconds * 20) is { } found)
            {
                cast.Grab = found.TakenAt / 20.0;
                // This is the item's lane relative to the racer's lane on the tick it was taken.
                cast.GrabLanes = (float)(found.Lane - Frame(found.TakenAt).Lane).ToDouble();
                cast.Item = found.Item;
            }
            if (skill.Charge is { } chargeRule)
                LearnCharge(cast, r, e.Racer, chargeRule, self.Casts.LastOrDefault(c => c.Skill.Key == skill.Key)?.Tick ?? 0);
            self.Casts.Add(cast);
        }
        // Effects a signature left: on its caster, a burst or a trail; on a rival it
        // slowed, a throw landing or a wave rolling out.
        foreach (var e in r.Effects ?? Array.Empty<RaceEffect>())
        {
            if (e.By < 0 || e.By >= racers.Count || e.Racer < 0 || e.Racer >= racers.Count) continue;
            if (e.End <= e.Start) continue;
            var by = racers[e.By];
            // This matches the most recent cast of the same skill key that fired no later than the
            // effect began. Effects with no such cast are dropped.
            var cast = by.Casts.LastOrDefault(c => c.Tick <= e.Start && e.Source == "signature:" + c.Skill.Key);
            if (cast == null) continue;
            double a = e.Start / 20.0, b = e.End / 20.0;
            if (e.Racer == e.By)
            {
                // The order of these tests matters. A speed-up is always Rows, even for an
                // explosion or a throw. Spent and Thrown apply only to effects that start after
                // the cast's own tick.
                var mine = e.Key == "speed-up" ? Own.Rows
                    : e.Start > cast.Tick && cast.Look.Is("explosion") ? Own.Spent
                    : e.Start > cast.Tick && cast.Skill.Throw != null ? Own.Thrown
                    : Own.Back;
                if (mine == Own.Back) cast.Back = a;
                if (mine != Own.Back) cast.Rows = true;
                // A speed-up's burst runs to the effect's end, with its stacks read back
                // when the skill stacks.
                if (mine == Own.Rows) { cast.BurstEnd = b; if (cast.Skill.Stack is { } fall) LearnStacks(cast, r, e, fall); }
                by._castRows.Add((a, b, cast, mine));
            }
            else if (e.Key == "slowed")
            {
                var rival = racers[e.Racer];
                // A throw shows on this rival once it lands; a blast rolls a wave out first.
                float burn = 0.35f;
                if (cast.Skill.Throw != null)
                {
                    int n = cast.Targets.FindIndex(t => t.Item1 == rival);
                    // A slowed rival the event didn't name is added as a hit, so its throw still
                    // has a flight to draw.
                    if (n < 0) { n = cast.Targets.Count; cast.Targets.Add((rival, true)); }
                    var (arc, wind) = cast.Throw(n);
                    burn = arc + wind;
                }
                else by._waves.Add((a, cast, rival));

                // The catch starts once the throw has landed on this rival (arc plus wind). For a
                // wave it starts after the fixed 0.35 s roll-out.
                rival._caught.Add((a + burn, b, cast, by));
            }
        }

        // Everything's in: count the hits.
        foreach (var r2 in racers) foreach (var c in r2.Casts) for (int k = 0; k < c.Targets.Count; k++)
                if (c.Targets[k].Visible) { var (arc, wind) = c.Throw(k); c.Targets[k].Victim.Hits.Add((c.At + arc + wind, c.Skill.Type)); }

        // Passives and abilities last, once every cast is known.
        LearnPassives(r, pack, racers, full);
        LearnAbilities(pack, racers);
    }

    // A `charge` cast's ramp, read back off the race: each tick its `while` progress
    // rules hold, it climbs at the weather's rate, sampled every quarter second and
    // where it fills.
    static void LearnCharge(SignatureCast cast, RaceResult r, int racer, SignatureCharge charge, int since)
    {
        var rules = Regex.Matches(charge.While, @"progress\s*(>=|>|<=|<)\s*(\d+)");
        int from = since;
        int end = cast.Tick;
        // With no progress rules, charging covers only the last Seconds × 20 ticks before the
        // cast.
        if (rules.Count == 0) from = Math.Max(from, end - charge.Seconds * 20);
        float v = 0f;
        for (int tick = from; tick < end && tick < r.Frames.Count; tick++)
        {
            var frame = r.Frames[tick];
            // Progress in whole percent, rounded down.
            int pct = (int)Math.Clamp(Math.Floor(frame.Racers[racer].Pos.ToDouble() * 100 / Math.Max(1, r.Course.Length)), 0, 100);
            bool open = true;
            foreach (Match rule in rules)
            {
                int n = int.Parse(rule.Groups[2].Value);
                bool met = rule.Groups[1].Value switch { ">=" => pct >= n, ">" => pct > n, "<=" => pct <= n, _ => pct < n };
                // All rules must hold at once for the tick to charge.
                open &= met;
            }

            if (!open) continue;
            // A weather with no listed rate charges at 100. A negative rate is raised to 0.
            int rate = charge.Weather != null && charge.Weather.TryGetValue(frame.Weather.ToString().ToLowerInvariant(), out var pct0) ? Math.Max(0, pct0) : 100;
            float was = v;
            // Each open tick adds 100 / (rate × Seconds × 20). At rate 100 and 3 s that is 1/60,
            // full after 60 ticks; at rate 50 it fills in 30. A rate of 0 or no duration fills at
            // once.
            v = rate == 0 || charge.Seconds <= 0 ? 1f : Mathf.Min(1f, v + 100f / (rate * charge.Seconds * 20));
            // The first sample is always kept, then every 5th tick (a quarter second), plus the
            // tick where it first fills.
            if (cast.Charge.Count == 0 || tick % 5 == 0 || v >= 1f && was < 1f) cast.Charge.Add((tick / 20.0, v));
        }
    }

#pragma warning restore format

    // A `stack` cast's stacks: those already there when it fired, read off the ranks
    // passed or lost before it, and those it grows afterwards.
    static void LearnStacks(SignatureCast cast, RaceResult r, RaceEffect fx, SignatureStack stack)
    {
        // Each stack spans at least one second.
        double to = Math.Max(1, stack.Seconds);
        // Stacks already held come from how far the effect outlasts the skill's own duration. With
        // 160 ticks (8 s), a 4 s skill and 2 s per stack, that gives 2.
        int was = Math.Clamp((int)Math.Round((fx.Ticks / 20.0 - cast.Skill.Seconds) / to), 0, stack.Cap);
        // Growth is capped so held and grown stacks together never pass Cap.
        int rises = stack.Grow ? Math.Clamp((int)Math.Round((fx.End - fx.Start - fx.Ticks) / 20.0 / to), 0, stack.Cap - was) : 0;
        cast.Stacks.Clear();
        if (was > 0 && stack.On is "passed" or "passing")
        {
            var m = Regex.Match(stack.While, @"progress\s*>=?\s*(\d+)");
            double edge = m.Success ? int.Parse(m.Groups[1].Value) * r.Course.Length / 100.0 : 0;
            int below = -1;
            for (int t = 0; t < cast.Tick && t < r.Frames.Count && cast.Stacks.Count < was; t++)
            {
                var frame = r.Frames[t].Racers[fx.By];
                if (frame.Pos.ToDouble() < edge) continue;
                // The first frame past the progress edge only sets the baseline rank. A zero or
                // negative difference adds no stacks.
                int risen = below < 0 ? 0 : stack.On == "passed" ? frame.Rank - below : below - frame.Rank;
                for (int i = 0; i < risen && cast.Stacks.Count < was; i++) cast.Stacks.Add(t / 20.0);
                below = frame.Rank;
            }
        }

        // Any stacks not read off the race go in before the cast.
        for (int i = cast.Stacks.Count; i < was; i++) cast.Stacks.Insert(0, cast.At - (i + 1) * to);
        cast.Stacks.Sort();
        // Grown stacks follow the cast, one every `to` seconds.
        for (int i = 1; i <= rises; i++) cast.Stacks.Add(cast.At + i * to);
    }

    // Teleports read off the race's own blink events, each drawn as the teleport
    // signature's blink.
    public static void LearnBlinks(RaceResult r, ContentPack pack, IReadOnlyList<RacerNode> racers, TrackGeometry g, Func<int, bool> full)
    {
        if (SignatureCutIns.Find(pack, "signature:teleport") is not { } blink) return;
        if (SignatureLooks.For(blink.Key) is not { } look || !look.Is("blink")) return;
        var frames = r.Frames;
        Vector2 Spot(RacerFrame q) => g.RacerPosition(q.Pos.ToDouble(), (float)q.Lane.ToDouble(), q.OnAlt, q.Segment);
        foreach (var e in r.Events)
        {
            RacerFrame Frame(int tick) => frames[Math.Clamp(tick, 0, frames.Count - 1)].Racers[e.Racer];
            if (e.Racer < 0 || e.Racer >= racers.Count || !RaceEventReading.Blinked(e)) continue;

            var self = racers[e.Racer];
            var cast = new SignatureCast(e.Tick / 20.0, e.Tick, blink, look, full(e.Racer), 1);
            cast.From = Spot(Frame(e.Tick - 1));
            cast.To = Spot(Frame(e.Tick + 1));
            self.Casts.Add(cast);
        }

        // Blinks are appended after the signature casts, so each racer's list is re-sorted by
        // time.
        foreach (var self in racers) self.Casts.Sort((a, b) => a.At.CompareTo(b.At));
    }

    void ShowCasts()
    {
        _firing = null;
        _castShowing = _sigDig = false;
        float shine = 1f;
        bool cloned = false;
        foreach (var c in Casts)
        {
            var off = _t - c.At;
            if (off >= c.Begins && off < c.Lasts) _castShowing = true;
            if (off < 0)
            {
                // A psychic blink starts flickering a quarter second before it fires.
                if (off >= -.25 && c.Look.Is("blink") && c.Look.MotifName == "psychic") shine = Mathf.Min(shine, BlinkSeen((float)-off));
                if (off >= -.45f && c.Look.Is("jump") && c.Look.MotifName == "dig")
                {
                    // A dig starts sinking 0.45 s early and is fully under by 0.1 s before the
                    // cast.
                    float dug = Dug((float)(off + .45f) / .35f);
                    _under = Mathf.Max(_under, dug);
                    _sigDig = true;
                }

                continue;
            }

            if (off < 1.6f) _firing = c;
            if (off < .25 && c.Look.Is("blink") && c.Look.MotifName == "psychic") shine = Mathf.Min(shine, BlinkSeen((float)off));
            if (off < .45f && c.Look.Is("jump") && c.Look.MotifName == "dig")
            {
                float dug = Dug(1f - (float)off / .45f);
                _under = Mathf.Max(_under, dug);
                _sigDig = true;
            }

            // The copy's art only appears 0.16 s into the cast.
            if (c.Look.Is("copy") && c.Rival != null && off >= .16f && _t < c.Until) cloned = true;
        }

        if (ShowPassive()) _castShowing = true;
        // Only racers that have copied swap their sprite set here.
        if (_ownSprites != null) _sprites = cloned ? _copy : _ownSprites;
        if (cloned || shine < 1f)
        {
            // A copy wears the rival's art tinted; a psychic blink dims the sprite.
            var own = _sprite.Modulate;
            // The copy multiplies the tint into the current modulate rather than replacing it.
            _sprite.Modulate = cloned ? new Color(own.R * CopyTint.R, own.G * CopyTint.G, own.B * CopyTint.B, own.A * shine) : new Color(own, own.A * shine);
        }

        foreach (var (from, to, c, mine) in _castRows)
            if (mine != Own.Back && _t >= from && _t < to) _castShowing = true;

        foreach (var (from, to, c, by) in _caught)
            if (_t >= from && _t < to) _castShowing = true;

        foreach (var (from, w, by) in _waves)
            if (_t >= from && _t < from + .35f + .3f) _castShowing = true;
    }

    /// <summary>
    /// Casts of racers that are not full size and not selected draw at three-quarter scale.
    /// </summary>
    float CastScale(SignatureCast c) => c.Full || Selected ? 1 : .75f;

    // A psychic blink's flicker: fading in over a quarter second, dimmed on every
    // other step.
    static float BlinkSeen(float off)
    {
        float keen = Mathf.Clamp(off / .25f, 0f, 1f);
        // This alternates twelve times a second; odd steps drop to a quarter of the fade-in.
        return (int)(off * 12) % 2 != 0 ? .25f * keen : Mathf.Max(.1f, keen);
    }

    // Whether a signature effect has its own art on the racer it catches.
    public static bool ShowsOnCaught(string source)
        => source.StartsWith("signature:", StringComparison.Ordinal)
            && SignatureLooks.For(source["signature:".Length..]) is { } sig
            && (sig.Motif.CaughtOf != null || sig.Motif.Clamps);

    // How far the sprite's under the ground for a dig, eased in and out.
    static float Dug(float p)
    {
        p = Mathf.Clamp(p, 0f, 1f);
        // Smoothstep easing, so 0.5 maps to 0.5 and both ends are flat.
        return p * p * (3 - 2 * p);
    }

    // Drawn on the back pass (`front` false) and again on the front one.
    void DrawCasts(CanvasItem canvas, bool front)
    {
        // This relies on ShowCasts having already run this frame to set the flag.
        if (!_castShowing) return;
        DrawPassive(canvas, front);
        float height = Mathf.Max(16, _footY - _headY);
        float step = Mathf.Clamp(height * .5f, 14, 34);
        foreach (var (from, to, skill, mine) in _castRows)
        {
            if (_t < from || _t >= to || mine == Own.Back) continue;
            float p = Step((float)(_t - from));
            // Fades in at the start and out over its last half second.
            float o = Mathf.Min(1f, (float)(to - _t) / .5f) * Mathf.Min(1f, p / .25f + .2f);
            float scale = step * CastScale(skill);
            // Stacks grow the burst by up to 1.6× once Cap is reached.
            if (mine == Own.Rows && skill.Skill.Stack is { } fall) scale *= 1 + .6f * Mathf.Min(1f, skill.StacksAt(_t) / (float)Mathf.Max(1, fall.Cap));

            if (mine == Own.Spent) DrawSmoke(canvas, front, p, o, scale, height);
            else
            {
                var motif = mine == Own.Rows ? skill.Look.Motif.TrailOf : skill.Look.Motif;
                DrawFlow(canvas, front, motif, skill, p, o, scale, height, Info.Index * 31, 0, false);
                if (mine != Own.Rows) continue;

                DrawExtra(canvas, front, skill.Look.Motif.Extra == SignatureMotifs.Extra.Afterimage ? motif : skill.Look.Motif, skill, p, o, scale, height);
                if (skill.Look.Is("push")) DrawShove(canvas, front, skill, p, o, scale, height);
                // A sun burst goes behind the racer, on the back pass.
                if (skill.Look.Is("weather") && skill.Skill.Brings == "sun" && !front) DrawRays(canvas, skill, p, o * .8f, scale, height, .85f);
            }
        }

        foreach (var c in Casts)
        {
            float off = (float)(_t - c.At);
            if (off < c.Begins || off >= c.Lasts) continue;
            // Step is applied to the size of the offset, keeping the sign so pre-cast draws still
            // know they come early.
            off = off >= 0 ? Step(off) : -Step(-off);
            float scale = step * CastScale(c);
            if (c.Look.Is("blink")) DrawBlink(canvas, front, c, off, scale, height);
            if (c.Look.Is("jump")) DrawJump(canvas, front, c, off, scale, height);
            if (c.Look.Is("copy") && c.Rival != null) DrawCopy(canvas, front, c, off, scale, height);
            if (c.Look.Is("hold") && off >= 0) DrawHold(canvas, front, c, off, scale, height);
            if (c.Look.Is("grab")) DrawGrab(canvas, front, c, off, scale, height);
            // Sun rays behind the racer for the cast's first moments, fading out.
            if (c.Look.Is("weather") && c.Skill.Brings == "sun" && off >= 0 && off < 1.2f && !front)
                DrawRays(canvas, c, off, Mathf.Min(1f, (1.2f - off) / .4f), scale, height, 1 + .6f * SignatureArt.EaseOut(off / .3f));

            if (c.Charge.Count > 0) DrawCharge(canvas, front, c, off, scale, height);
            if (c.Stacks.Count > 0) DrawStacks(canvas, front, c, off, scale, height);
            if (off < 0) continue;
            if (c.Look.Is("heal") && off < 1.4f) DrawHeal(canvas, front, c, off, scale, height);
            if (c.Look.Is("explosion") && off < 1.1f) DrawBlast(canvas, front, c, off, scale, height);
            // Throws on the front pass, so they ride over the racers.
            if (c.Skill.Throw != null && front) DrawThrow(canvas, c, off, scale, height);
            // An area sweep, unless its rows already show it.
            if (c.Look.Is("area") && !c.Rows && off < c.Skill.Seconds) DrawSweep(canvas, front, c, off, Mathf.Min(1, (c.Skill.Seconds - off) / .5f), scale, height);
        }

        foreach (var (from, to, c, by) in _caught)
        {
            if (_t < from || _t >= to) continue;
            float off = Step((float)(_t - from));
            float o = Mathf.Min(1f, (float)(to - _t) / .3f);
            float scale = step * by.CastScale(c);
            if (c.Look.Motif.Clamps)
            {
                DrawClamp(canvas, front, c, off, o, scale, height);
                continue;
            }

            // A rival caught by the cast wears the caster's motif.
            var wave = c.Look.Motif.CaughtOf;
            if (wave != null) DrawFlow(canvas, front, wave, c, off, o, scale * .9f, height, Info.Index * 17 + 5, 3, true);
        }

        if (!front) return;
        foreach (var (at, skill, by) in _waves)
        {
            // On the front pass so the wave rolls over the body it's being fired at.
            float off = (float)(_t - at);
            // 0.65 s is the 0.35 roll-out plus 0.3, matching the window ShowCasts keeps open.
            if (off < 0 || off >= .65f) continue;
            DrawWave(canvas, skill, by, Step(off), step * CastScale(skill), height);
        }
    }
}
