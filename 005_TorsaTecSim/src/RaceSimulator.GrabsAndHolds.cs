using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        /// <summary>
        /// Keeps one open span per racer and counter key in step with the counter's remaining
        /// ticks. A span is extended while the counter holds or shrinks, and closed and replaced
        /// when it grows or ends.
        /// </summary>
        private void WatchCounters(Racer r)
        {
            for (var k = 0; k < CounterKeys.Length; k++)
            {
                var si = r.CounterSpan[k];
                var left = r.Finished ? 0 : CounterLeft(r, k);
                if (si >= 0)
                {
                    var seg = _spans[si];
                    // Ticks == 0 marks a span that runs until used, with no fixed length.
                    var open = seg.Ticks == 0;
                    // An until-used span continues only while the counter still reports UntilUsed.
                    // A timed span continues only while the count has not risen above the last one
                    // seen, so a refresh opens a new span.
                    if (left > 0 && (open ? left == UntilUsed : left <= r.CounterLeft[k]))
                    {
                        // An until-used span is pushed one tick past now on each tick it lasts. A
                        // timed span ends left ticks after the next tick, e.g. left = 3 at tick
                        // 100 gives End = 104.
                        if (open) seg.End = _tick + 1; else seg.End = _tick + 1 + left;
                        r.CounterLeft[k] = left;
                        continue;
                    }

                    // Min keeps a span that was already cut short from being lengthened as it
                    // closes.
                    seg.End = Math.Min(seg.End, _tick + 1);
                    r.CounterSpan[k] = -1;
                }

                // A finished racer reads as zero left, so its spans close and no new ones open.
                if (left <= 0) continue;
                var (source, by) = CounterCause(r, k);
                // An until-used span starts one tick long and grows on later ticks. A timed span
                // gets its full end now and records left + 1 ticks.
                var cap = left == UntilUsed;
                _spans.Add(new Span
                {
                    Racer = r.Index, By = by, Start = _tick, Added = _tick, SeenAt = _tick,
                    End = _tick + 1 + (cap ? 0 : left),
                    Ticks = cap ? 0 : left + 1,
                    Key = CounterKeys[k], Source = source,
                });
                // The index is kept so later ticks can find and extend this same span.
                r.CounterSpan[k] = _spans.Count - 1;
                r.CounterLeft[k] = left;
            }
        }

        /// <summary>
        /// Drops spans that were cancelled, later spans never seen, and spans of zero length.
        /// Ordering by start, then by index of insertion, keeps the log stable for the same seed.
        /// </summary>
        private RaceEffect[] EffectLog() => _spans
            .Select((s, i) => (s, i))
            .Where(x => !x.s.Dropped && (!x.s.Later || x.s.SeenAt >= 0) && x.s.End > x.s.Start)
            .OrderBy(x => x.s.Start)
            .ThenBy(x => x.i)
            .Select(x => new RaceEffect(x.s.Racer, x.s.Key, x.s.Source, x.s.By, x.s.Start, x.s.End, x.s.Ticks))
            .ToArray();

        // -- End triggers ------------------------------------------------------------------------------

        private void InitEnds(Racer r)
        {
            var sig = r.Signature;
            // Parsed triggers are shared through the cache, so the same text is parsed once.
            if (sig.Until is { Length: > 0 } u) r.SigUntil = Triggers.GetOrAdd(u, Trigger.Parse);
            // Per-clause triggers are built only when some clause has one. Clauses without a
            // trigger get null at their own index.
            if (sig.Always is { } always &&
                always.Any(c => c.Until is { Length: > 0 }))
                r.ClauseUntil = always.Select(c => c.Until is { Length: > 0 } cu ? Triggers.GetOrAdd(cu, Trigger.Parse) : null).ToArray();
        }

        // -- The burst hook ----------------------------------------------------------------------------

        /// <summary>
        /// Ends a racer's burst early once its end condition holds, read against this tick's situation.
        /// </summary>
        private void EndBurst(Racer r, SignatureInfo sig, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            // The trigger variables read these fields, so they must be set before Holds is
            // evaluated.
            _tRacer = r; _tSnap = snap;
            _tSeg = _course.Segments[r.Segment];
            _tKind = CurrentKind(r, _tSeg);
            _tLeaderPos = LeaderPos(snap, r.Pos);
            // Without a matching condition the burst runs to its planned end.
            if (!r.SigUntil.Holds(_varOf)) return;

            // The planned end is kept so the queued fade tied to it can be found below.
            var until = r.BurstUntil;
            r.BurstUntil = _tick;
            r.SigEffects.RemoveAll(e => e.Burst);
            // Push ends the tick before, so it does not act on this tick.
            r.PushUntil = Math.Min(r.PushUntil, _tick - 1);
            r.AuraUntil = Math.Min(r.AuraUntil, _tick); // the sparkles stop now.
            r.BurstCutAt = _tick;
            // The fade that was queued for the burst's planned end lands now instead.
            r.SigAgainAt = Math.Min(r.SigAgainAt, _tick + 60);
            // Only a fade entry queued for the old end with the fade's speed is moved to now.
            // Other queued entries keep their ticks.
            if (sig.Spent is { } fade)
                for (var j = 0; j < r.SigLater.Count; j++)
                    if (r.SigLater[j].Item1 == until && r.SigLater[j].Item2.Speed == FadeOf(sig, fade))
                        r.SigLater[j] = (_tick, r.SigLater[j].Item2);
        }

        // -- Even-stats pacing stages (EvenStats AND LatePacing) ---------------------------------------

        private bool EvenStatsOn => _rules.EvenStats && _rules.LatePacing;

        /// <summary>Acceleration toward target. Under even stats the tuning's <c>power</c> block sets it,
        /// using its kick values in the last phase when they are set.</summary>
        private Fix Acceleration(Racer r)
        {
            // Outside even stats the base is 3 plus 3 × power.
            if (!EvenStatsOn) return F(3, 1) + F(3, 1) * r.SPower;
            var p = _tune.Power;
            // Kick values take over in phase 2 only when either one is non-zero.
            if ((p.Kick != 0 || p.KickPower != 0) && PhaseOf(r.Pos) == 2)
                return F(p.Kick, 100) + F(p.KickPower, 100) * r.SPower;
            return F(p.Accel, 100) + F(p.AccelPower, 100) * r.SPower;
        }

        /// <summary>Block hold chance: hold plus hold-power out of 1000, capped at one; 90% without even stats.</summary>
        private Fix BlockHold(Racer r) => EvenStatsOn
            ? Fix.Min(Fix.One, F(_tune.Power.Hold, 1000) + F(_tune.Power.HoldPower, 1000) * r.SPower)
            : F(90, 100);
        /// <summary>Race-sense scale on look damage: <c>look + lookfocus</c>, out of 100. Even stats only.</summary>
        private Fix LookScale(Racer r) => EvenStatsOn ? F(_tune.Focus.Look, 100) + F(_tune.Focus.LookFocus, 100) * r.SWits : Fix.One;

        /// <summary>The line race sense asks for in this stage. Lost for a while after a lose-line result.</summary>
        private void ApplyLine(Racer r, int phase, SegmentKind kind, ref Fix speed)
        {
            // A lost line applies even without even stats and uses the fixed even-stats line
            // damage.
            var lost = _tick < r.LineLostUntil;
            if (!EvenStatsOn && !lost) return;
            var damage = lost ? _pack.Tuning.Even.Focus.Line
                : phase < 2 ? _tune.Focus.Line
                : kind == SegmentKind.Final ? 0 : _tune.Focus.LineLate;
            if (damage == 0) return;
            // One roll per racer per second: the discount is stable, never per-tick noise.
            r.LineRng ??= Rng.Derive(_setup.Seed, 56_000ul + (uint)r.Index);
            // A negative roll marks one not yet drawn, so the first call rolls even off the second
            // boundary.
            if (_tick % TicksPerSecond == 0 || r.LineRoll < Fix.Zero)
                r.LineRoll = F(r.LineRng.Next(1000), 1000);
            // Wits at or above one cancel the damage, and a lost line ignores wits. For example,
            // damage 200, wits 0.5 and roll 0.4 give a speed × 0.96.
            speed = speed * (Fix.One - F(damage, 1000) * (Fix.One - (lost ? Fix.Zero : Fix.Min(Fix.One, r.SWits))) * r.LineRoll);
        }

        private int FieldCount(Racer r, string key)
        {
            // Field counts are worked out once per key per racer and cached for the rest of the
            // race.
            r.FieldCounts ??= [];
            if (!r.FieldCounts.TryGetValue(key, out var n))
            {
                foreach (var o in _racers)
                    if (!ReferenceEquals(o, r) && Is(r, o, key)) n++;
                r.FieldCounts[key] = n;
            }
            return n;
        }

        private int NearOf(Racer r, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap, string key)
        {
            var n = 0;
            for (var i = 0; i < snap.Length; i++)
                if (i != r.Index && !snap[i].Item6 && snap[i].Item4 == r.Segment && snap[i].Item5 == r.OnAlt
                    && Fix.Abs(snap[i].Item1 - r.Pos) <= F(3, 1) && Is(r, _racers[i], key)) n++;
            return n;
        }

        private static bool Is(Racer r, Racer o, string key) => key switch
        {
            "bigger" => o.Species.WeightHg > r.Species.WeightHg,
            "smaller" => o.Species.WeightHg < r.Species.WeightHg,
            "stronger" => StatTotal(o) > StatTotal(r),
            "weaker" => StatTotal(o) < StatTotal(r),
            _ => Array.IndexOf(o.Species.Types, key) >= 0 || o.Species.Key == key,
        };

        private static int StatTotal(Racer r) => r.Stats.Speed + r.Stats.Stamina + r.Stats.Power + r.Stats.Guts + r.Stats.Focus;

        private bool Picks(Racer r, SignatureRivals? rivals, int i)
        {
            // With no rival filter, everyone counts.
            if (rivals is null) return true;
            var o = _racers[i];
            if (rivals.Only is { Length: > 0 } only && !only.Any(k => Is(r, o, k))) return false;
            // Only limits the set first, then Skip removes from it. An empty list of either kind
            // is ignored.
            return rivals.Skip is not { Length: > 0 } skip || !skip.Any(k => Is(r, o, k));
        }

        private bool Doubles(Racer r, SignatureRivals? rivals, int i) =>
            rivals?.Double is { Length: > 0 } d && d.Any(k => Is(r, _racers[i], k));

        // The sap with its immediate and burn amounts doubled.
        private static SignatureSap Twice(SignatureSap sap) => sap with { Now = sap.Now * 2, Burn = sap.Burn * 2 };

        // -- Fired up ----------------------------------------------------------------------------------

        private bool FiredUp(Racer r) => r.FiredUpTicks > 0 || r.FiredHeld || _tick < r.FiredHookUntil;

        private void UpdateFiredUps(ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            // Fired-up work happens only when both fired-up states and skills are in the rules.
            if (!_fires || !_skills) return;
            foreach (var r in _racers)
            {
                if (r.Signature?.Always is not { } cs || r.Finished) continue;
                for (var k = 0; k < cs.Length; k++)
                {
                    if (!r.ClauseOn[k] || !cs[k].Calm) continue;
                    for (var i = 0; i < snap.Length; i++)
                        if (InReach(r, r.Signature, snap, i, false) && Picks(r, cs[k].Rivals, i))
                        { _racers[i].CalmUntil = Math.Max(_racers[i].CalmUntil, _tick + TicksPerSecond); Cause(_racers[i], "calm", "signature:" + r.Signature.Key, r.Index); }
                }
            }

            // Calm is settled for all racers before any fired-up state is read, so order in the
            // list does not matter.
            foreach (var r in _racers) r.KeptCalm = !r.Finished && _tick < r.CalmUntil;

            foreach (var r in _racers)
            {
                if (r.Finished) continue;
                var was = r.FiredUpTicks > 0 || r.HookFiredUp;
                // A delivered hook extends and never shortens the window.
                if (r.FiredHookTicks > 0) r.FiredHookUntil = Math.Max(r.FiredHookUntil, _tick + r.FiredHookTicks);
                r.FiredHookTicks = 0; // spends on deliver, like the swipe
                if (r.BurstCutAt == _tick) r.FiredHookUntil = Math.Min(r.FiredHookUntil, _tick); // a cut burst ends the hook
                r.NoFiredUp = r.KeptCalm || Holding(r, c => c.FiredUp == false);
                // Calm or a clause with no fired-up state clears both the timer and the hook.
                if (r.NoFiredUp) r.FiredUpTicks = r.FiredHookUntil = 0;
                r.FiredHeld = !r.NoFiredUp && Holding(r, c => c.FiredUp == true);
                r.HookFiredUp = r.FiredHeld || _tick < r.FiredHookUntil;
                var same = r.FiredUpTicks > 0 || r.HookFiredUp;
                // An event is raised only on a change, not on every fired-up tick.
                if (same != was)
                    AddEvent(RaceEventKind.FiredUp, r.Index, Line(same ? "event.fired-up.starts" : "event.fired-up.calms", Who(r, "racer")));
            }
        }

        /// <summary>True while one of the holder's currently-held clauses matches.</summary>
        private static bool Holding(Racer r, Func<SignatureClause, bool> like)
        {
            if (r.Signature?.Always is not { } cs) return false;
            for (var k = 0; k < cs.Length; k++) if (r.ClauseOn[k] && like(cs[k])) return true;
            return false;
        }

        private int FiredUpNear(Racer r, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            var n = 0;
            for (var i = 0; i < snap.Length; i++)
                if (i != r.Index && !snap[i].Item6 && snap[i].Item4 == r.Segment && snap[i].Item5 == r.OnAlt
                    && Fix.Abs(snap[i].Item1 - r.Pos) <= F(3, 1) && FiredUp(_racers[i])) n++;
            return n;
        }

        // -- Items (Item Grab) -------------------------------------------------------------------------

        private void InitGrabs(Racer r)
        {
            // Only a signature with a grab clause switches the picking on at all.
            if (_rules.HeldItems && r.Signature.Always is { } cs && cs.Any(c => c.Grab != null)) _grabs = true;
        }

        private void LeaveItem(Racer r) =>
            _drops.Add(new TrackItem(r.Item!.Key, r.Index, _tick, r.Segment, r.OnAlt, r.Pos, r.Lane, -1, -1));

        /// <summary>
        /// An item dropped this tick cannot be picked up until the next one.
        /// </summary>
        private bool Lying(TrackItem d) => d.TakenBy < 0 && d.Tick < _tick;

        /// <summary>
        /// Half a lane of slack on top of the lane count, e.g. 1 lane allows a gap of 1.5.
        /// </summary>
        private static bool InLanes(int lanes, Fix a, Fix b) => Fix.Abs(a - b) <= F(lanes, 1) + F(1, 2);

        private void SeekItem(Racer r, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            // A negative lane count means no grab ability. A racer holding a lane or being pushed
            // does not steer for items.
            if (r.GrabLanes < 0 || HoldsLane(r) || r.PushLeft > Fix.Zero) return;
            // The nearest lying item ahead within grab seek, on whatever path the racer is on.
            TrackItem? ahead = null;
            foreach (var d in _drops) if (Lying(d) && d.Segment == r.Segment && d.OnAlt == r.OnAlt)
            {
                var ahead0 = d.Pos - r.Pos;
                if (ahead0 > Fix.Zero && ahead0 <= F(r.GrabSeek, 10) && (ahead == null || ahead0 < ahead.Pos - r.Pos)) ahead = d;
            }
            if (ahead == null) return;
            if (InLanes(r.GrabLanes, ahead.Lane, r.Lane))
            { if (!InLanes(r.GrabLanes, ahead.Lane, r.TargetLane)) r.TargetLane = r.Lane; return; }
            var side = ahead.Lane > r.Lane ? 1 : -1;
            // A lane change already heading toward the item is left alone.
            if (r.TargetLane != r.Lane && (r.TargetLane > r.Lane ? 1 : -1) == side) return;
            var dir = RailDir(r.Segment);
            // Rounds to the nearest whole lane from the rail, then steps one lane toward the item.
            var step = FromRail(Fix.FromInt((FromRail(r.Lane, dir) + Fix.Half).Floor + (dir < 0 ? side : -side)), dir);
            if (LaneFree(r, step, snap)) r.TargetLane = step;
        }

        private void UpdateGrabs(ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            foreach (var r in _racers)
            {
                if (r.GrabLanes < 0 || r.Finished) continue;
                var got = false;
                for (var d = 0; d < _drops.Count; d++)
                {
                    var drop = _drops[d];
                    // The item must be crossed this tick: behind or level at the start, reached
                    // now.
                    if (!Lying(drop) || r.PrevPos >= drop.Pos || r.Pos < drop.Pos
                        || !InLanes(r.GrabLanes, drop.Lane, r.Lane)) continue;
                    // On the drop's path at the start of the tick or now.
                    if ((snap[r.Index].Item4 != drop.Segment || snap[r.Index].Item5 != drop.OnAlt)
                        && (r.Segment != drop.Segment || r.OnAlt != drop.OnAlt)) continue;
                    // Marked taken before Grab so no other racer can take it the same tick.
                    _drops[d] = drop with { TakenAt = _tick, TakenBy = r.Index };
                    got |= Grab(r, drop);
                }
                // Only eaten items set the eat tick, at the point the taste time finishes.
                if (got) r.AteTick = r.GrabbedAt;
            }
        }

        /// <summary>One racer has moved onto one item: dispose of it by the holder's rule. True when it eats.</summary>
        private bool Grab(Racer r, TrackItem d)
        {
            var item = _pack.Items.FirstOrDefault(i => i.Key == d.Item);
            if (item == null) return false;
            var had = r.Item != null;
            // A fresh stream is derived only when no item is held, so one already held keeps its
            // sequence.
            if (!had) r.ItemRng = Rng.Derive(_setup.Seed, 700 + (uint)r.Index);
            var eats = item.Effect is ItemEffect.Sitrus or ItemEffect.Salac;
            string line;
            if (eats)
            {
                // An eaten item fills an empty slot as used, and any item already held stays.
                if (!had) { r.Item = item; r.ItemUsed = true; }
                if (item.Effect == ItemEffect.Sitrus)
                {
                    var frac = Pct(item.Amount);
                    // With late pacing the refill is two thirds, e.g. 30% becomes 20%.
                    if (_rules.LatePacing) frac *= F(2, 3);
                    r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.StaminaMax * frac);
                    if (r.Exhausted) r.Exhausted = false;
                }
                else StartItemSpeed(r, item.Amount, 8);
                line = "event.grab.eats";
            }
            else if (!had || r.ItemUsed)
            {
                r.Item = item; r.ItemUsed = false;
                line = "event.grab.keeps";
            }
            else line = "event.grab.full";
            AddEvent(RaceEventKind.Item, r.Index, Line(line, Who(r, "racer"), ItemArg(item, "item"), Who(_racers[d.By], "target")), "item:" + item.Key, d.By);
            // Eating takes a taste time; it adds on only while the racer is idle or already tasting.
            if (r.GrabTaste > 0 && (r.EatTicks == 0 || r.Tasting))
            { r.EatTicks += r.GrabTaste * TicksPerSecond / 10; r.Tasting = true; }
            // Set on every pick, eaten or not, with any taste time added.
            r.GrabbedAt = _tick + r.EatTicks;
            return eats;
        }

        // -- Corners -----------------------------------------------------------------------------------

        private bool HairpinsOn => _rules.Corners && _rules.Hairpins;

        /// <summary>The sharp flat segment this racer is braking for, or -1.</summary>
        private int BrakingFor(Racer r)
        {
            var segs = _course.Segments;
            if (r.OnAlt || !Flat(segs[r.Segment])) return -1;
            // Early in a hairpin the racer brakes for this one, not the next.
            if (Hairpin(segs[r.Segment])) return r.SegProgress <= F(_tune.Hairpin.Into, 1) ? r.Segment : -1;
            var next = r.Segment + 1;
            // On a plain flat segment the racer brakes for a hairpin that starts within Before
            // metres.
            return next < segs.Length && Hairpin(segs[next]) && _segStart[next] - r.Pos <= F(_tune.Hairpin.Before, 1) ? next : -1;
        }

        /// <summary>
        /// A hairpin is a flat segment bent four or more.
        /// </summary>
        private static bool Hairpin(Segment seg) => Flat(seg) && Math.Abs(seg.Bend) >= 4;

        private void ApplyHairpin(Racer r, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap, ref Fix speed)
        {
            var h = _tune.Hairpin;
            if (r.WideTicks > 0) { r.WideTicks--; speed = speed * F(100 - h.Lose, 100); }
            if (r.YieldTicks > 0) { r.YieldTicks--; speed = speed * F(100 - h.Yield, 100); }
            var b = BrakingFor(r);
            if (b < 0) return;
            // The dive is tried once per hairpin, and DiveFor records that it was tried.
            if (r.DiveFor != b) TryDive(r, b, snap, speed);
            // Braking is skipped only after a dive made for this hairpin.
            if (r.DiveFor != b || !r.DiveMade) speed = speed * F(100 - h.Brake, 100);
        }

        private void TryDive(Racer r, int hairpin, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap, Fix speed)
        {
            var h = _tune.Hairpin;
            // Only a racer with no lane change under way and no hold, push or swing tries a dive.
            if (r.TargetLane != r.Lane || HoldsLane(r) || r.PushLeft > Fix.Zero || _tick < r.HeldUntil || r.SwingLane != null) return;
            // The rival set: someone AHEAD on this line within reach and within three quarters of a lane
            // that is SLOWER than the dive would. Nearest of them is the one being passed.
            var dir = RailDir(hairpin);
            var mine = FromRail(r.Lane, dir);
            var pick = -1;
            var far = F(h.Reach, 1);
            for (var i = 0; i < snap.Length; i++)
            {
                if (i == r.Index || snap[i].Item6 || snap[i].Item4 != r.Segment || snap[i].Item5) continue;
                var ahead0 = snap[i].Item1 - r.Pos;
                var their = FromRail(snap[i].Item2, dir);
                // The rival must be more than half a metre ahead, within reach, within three
                // quarters of a lane and slower. Reach then shrinks to the nearest one found.
                if (ahead0 <= F(1, 2) || ahead0 >= far || Fix.Abs(mine - their) > F(3, 4) || snap[i].Item3 >= speed) continue;
                far = ahead0; pick = i;
            }
            if (pick < 0) return;
            r.DiveFor = hairpin; r.DiveMade = false;
            // The stream is per racer and per hairpin, so each attempt rolls the same for the same
            // seed.
            var rng = Rng.Derive(_setup.Seed, HairpinStream + (uint)r.Index * 64UL + (uint)hairpin);
            // A failed try leaves DiveFor set and DiveMade false, so the racer brakes with no
            // further try.
            if (!rng.Chance(F(h.Try, 100) + F(h.TryPower, 100) * r.SPower)) return;
            var rival = _racers[pick];
            if (rng.Chance(F(h.Make, 100) + F(h.MakeFocus, 100) * r.SWits))
            {
                // Made: the racer takes the line inside the rival; the rival yields and is pushed aside.
                var to = FromRail(snap[pick].Item2, dir);
                r.DiveMade = true;
                rival.YieldTicks = TicksPerSecond;
                // One lane inside the rival, never past the rail.
                r.TargetLane = FromRail(Fix.Max(Fix.Zero, to - Fix.One), dir);
                if (rival.PushLeft == Fix.Zero && !HoldsLane(rival))
                {
                    rival.PushDir = -dir; rival.HeldUntil = _tick + TicksPerSecond;
                    // A rival within a lane of the rail is pushed out one lane.
                    if (to < Fix.One) { rival.PushLeft = Fix.One; rival.PushHold = TicksPerSecond; }
                }
                AddEvent(RaceEventKind.Corner, r.Index, Line("event.hairpin.dive", Who(r, "racer"), Who(rival, "target")), "hairpin:dive", pick);
            }
            else
            {
                // Not made: still out wide this turn.
                r.PushLeft = F(h.Wide, 1); r.PushDir = -dir; r.PushHold = h.WideSeconds * TicksPerSecond;
                r.WideTicks = h.WideSeconds * TicksPerSecond;
                AddEvent(RaceEventKind.Corner, r.Index, Line("event.hairpin.wide", Who(r, "racer")), "hairpin:wide");
            }
        }

        // -- Choice --------------------------------------------------------------------------------------

        /// <summary>The nearest rival behind this racer in its lane, within the hold's metres, or -1.</summary>
        private int HoldTarget(Racer r, SignatureHold hold, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            var window = F(hold.Metres, 1);
            var pick = -1;
            var best = Fix.Zero;
            for (var i = 0; i < snap.Length; i++)
            {
                if (i == r.Index || snap[i].Item6 || snap[i].Item4 != r.Segment
                    || snap[i].Item5 != r.OnAlt) continue;
                var ahead = r.Pos - snap[i].Item1;
                // Only rivals strictly behind and less than a lane across count.
                if (ahead <= Fix.Zero || ahead > window || Fix.Abs(snap[i].Item2 - r.Lane) >= Fix.One) continue;
                if (pick < 0 || ahead < best) { pick = i; best = ahead; }
            }
            return pick;
        }

        private void UpdateHolds()
        {
            foreach (var r in _racers)
                r.Holding = r.HoldRival >= 0 && _tick < r.HoldEnds && !r.Finished
                            && r.StumbleTicks == 0 && r.EatTicks == 0 && r.SleepTicks == 0 && r.FreezeTicks == 0;
        }

        /// <summary>Whether the rival is on the road this one reads, and ahead of it by then.</summary>
        private static bool AheadOnPath(Racer r, ValueTuple<Fix, Fix, Fix, int, bool, bool> h) =>
            (h.Item4 == r.Segment ? h.Item5 == r.OnAlt : h.Item4 == r.Segment + 1 && !h.Item5 && !r.OnAlt)
            && h.Item1 > r.Pos;

        /// <summary>The slowest pace any holder ahead on the path forces on this racer right now, or null.</summary>
        private Fix? HeldPace(Racer r, Segment seg, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            Fix? pace = null;
            foreach (var other in _racers)
            {
                // A holder counts only while it holds this racer and is still ahead on the same
                // road.
                if (!other.Holding || other.HoldRival != r.Index || !AheadOnPath(r, snap[other.Index])) continue;
                var (_, lane, h, seg2, alt, _) = snap[other.Index]; // h: this tick's effective speed
                // The holder's pace, taken off its own line and put on this racer's road.
                var f = h * BendPathFactor(r, seg) / LineFactor(seg2, alt, lane);
                pace = pace is { } x ? Fix.Min(x, f) : f;
            }
            return pace;
        }

        /// <summary>Would this position put the racer past a holder that is holding it, on the same path?</summary>
        private bool JumpsAHold(Racer r, Fix pos, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            foreach (var other in _racers)
                if (other.Holding && other.HoldRival == r.Index && AheadOnPath(r, snap[other.Index])
                    && pos > snap[other.Index].Item1) return true;
            return false;
        }

        /// <summary>Travelled speed over governing speed on a line: the outside cost, per distance in.</summary>
        private Fix LineFactor(int s, bool onAlt, Fix lane)
        {
            var seg = _course.Segments[s];
            // Only flat-kind segments on the main path have a cost for being out wide.
            if (!_rules.Corners || onAlt || seg.Kind is not (SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final)) return Fix.One;
            var b = Math.Abs(seg.Bend);
            // The cost grows by PerLane for each lane out from the rail.
            return b == 0 ? Fix.One : Fix.One + FromRail(lane, Side(seg)) * PerLane(seg, b);
        }

        // -- Signature immunities ----------------------------------------------------------------------

        private static void InitImmunities(Racer r)
        {
            if (r.Signature?.Always is not { } cs || !cs.Any(c => c.Immune != null)) return;
            r.ClauseImmune = cs.Select(c =>
            {
                var imm = Immunities.None;
                foreach (var o in c.Immune ?? Array.Empty<string>())
                    imm |= o switch { "daze" => Immunities.Daze, "push" => Immunities.Push, "unsettle" => Immunities.Unsettle, _ => Immunities.None };
                return imm;
            }).ToArray();
        }

        private static bool Immune(Racer r, Immunities what) =>
            (r.Immune & what) != 0 || (r.Braced && (what & (Immunities.Daze | Immunities.Push)) != 0);

        // -- Reaction delays ---------------------------------------------------------------------------

        /// <summary>True while this racer must still wait out its reaction gap since the encounter began.</summary>
        private bool GapWaits(Racer r)
        {
            if (r.ReactGap == 0) return false;
            // A gap of more than one tick between calls starts a new encounter.
            if (r.GapLast < _tick - 1) r.GapFrom = _tick; // a fresh encounter, not the last tick still held
            r.GapLast = _tick;
            return _tick - r.GapFrom < r.ReactGap;
        }

        private bool SpurtWaits(Racer r)
        {
            // The late start is fixed on the first call and never moves.
            if (r.LateFrom < 0) r.LateFrom = _tick;
            return r.ReactSpurt > 0 && _tick - r.LateFrom < r.ReactSpurt;
        }

        /// <summary>A duel costs duel_cost/1000 of a full tank of stamina, down to empty.</summary>
        private static void PayDuel(Racer r)
        {
            // For example, a cost of 250 takes a quarter of the full tank.
            if (r.DuelCost > 0)
                r.Stamina = Fix.Max(Fix.Zero, r.Stamina - r.StaminaMax * F(r.DuelCost, 1000));
        }

        // -- Held items (Item Abilities) ---------------------------------------------------------------

        private bool ItemAbilitiesOn => _rules.ItemAbilities && _rules.HeldItems;
    }
}
