/*
 * Handles what happens to racers mid-race: obstacles on a segment, guard and payback moves
 * (screen, evasive, decoy, counter, rage, bide), looking up drafting chasers and sleeping racers,
 * race plans and their one-time switch, the pressure ability, and signature lane shoves. Most
 * methods read a per-racer snapshot tuple: Item1 is compared with positions, Item2 with lanes,
 * Item4 with segments, Item5 with the alternate-line flag, and any racer whose Item6 is set is
 * skipped. Hits landed during a move are not answered straight away. TookHit and TryCounter queue
 * closures on _afterMove, and AfterMove runs them once the move has resolved. As sets _usingMove
 * around a body so that effects added inside it carry that source label.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        /// <summary>Meet a segment's obstacle: a racer with a clearing move gets through it, anyone else
        /// bumps into it and is slowed, and the third bump smashes it.</summary>
        private void CheckObstacle(Racer r)
        {
            // Nothing happens with no obstacle, on the alternate line, once this segment's
            // obstacle was already met, or before SegProgress reaches the obstacle's At mark.
            var seg = _course.Segments[r.Segment];
            var ob = seg.Obstacle;
            if (ob is null || r.OnAlt || r.ObstacleDone == r.Segment || r.SegProgress < Fix.FromInt(ob.At)) return;
            // The segment is marked as met before the remaining checks. A racer that passes over
            // it, is outside the blocked lanes or arrives after it was cleared is therefore
            // checked only once per segment.
            r.ObstacleDone = r.Segment;
            if (_obstacleCleared[r.Segment] || PassesOver(r, ob.Kind) || !InBlockedLanes(ob, r)) return;
            // The rule tag is the obstacle kind's enum name lowercased after "obstacle:".
            var rule = $"obstacle:{ob.Kind.ToString().ToLowerInvariant()}";
            // ClearsWith returns null when the racer cannot clear the obstacle. The strings "fire"
            // and "water" get their own lines, and any other string is shown as the clearing move.
            var clearer = ClearsWith(r, ob.Kind);
            if (clearer is not null)
            {
                ClearObstacle(r.Segment);
                // A clearing racer is only briefly slowed, to 70% for 10 ticks, while
                // a bump slows it to 30%.
                r.ObstacleTicks = 10;
                r.ObstacleMul = F(70, 100);
                AddEvent(RaceEventKind.Obstacle, r.Index,
                         clearer switch {
                             "fire" => Line("event.obstacle.burn", [Who(r), ObstacleArg(ob)]),
                             "water" => Line("event.obstacle.swim", [Who(r), ObstacleArg(ob)]),
                             _ => Line("event.obstacle.cleared", [Who(r), new LineArg("move", LineArgKind.Move, clearer), ObstacleArg(ob)])
                         }, rule, segment: r.Segment);
                return;
            }
            // Bump slowdown lasts 1 + 2 × max(0, 1.2 − SPower) seconds, floored to whole ticks.
            // For example, SPower 0.7 gives 1 + 2 × 0.5 = 2 seconds, and SPower of 1.2 or more
            // gives 1 second.
            r.ObstacleTicks = ((F(1, 1) + F(2, 1) * Fix.Max(Fix.Zero, F(12, 10) - r.SPower)) * TicksPerSecond).Floor;
            r.ObstacleMul = F(30, 100);
            // Wear is counted per segment. The bump that reaches ObstacleToughness still slows the
            // racer, but it also clears the obstacle for everyone after it.
            if (++_obstacleWear[r.Segment] >= ObstacleToughness)
            {
                ClearObstacle(r.Segment);
                AddEvent(RaceEventKind.Obstacle, r.Index, Line("event.obstacle.smash", [Who(r), ObstacleArg(ob)]), rule, segment: r.Segment);
            }
            else AddEvent(RaceEventKind.Obstacle, r.Index, Line("event.obstacle.bump", [Who(r), ObstacleArg(ob)]), rule, segment: r.Segment);
        }

        /// <summary>Aim down the blocked segment's free lane — once, when it sits within the search distance.</summary>
        private void SteerAroundObstacle(Racer r, Segment seg, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            // Only obstacles whose Lanes array has exactly two entries are steered around, with
            // lanes[0] and lanes[1] used as the low and high ends of the block.
            if (seg.Obstacle is not { Lanes: { Length: 2 } lanes } ob || r.OnAlt || _obstacleCleared[r.Segment] || r.ObstacleDone == r.Segment) return;
            var to = Fix.FromInt(ob.At) - r.SegProgress;
            // Steering starts only when the obstacle is ahead by more than 0 and at most 40, and
            // the racer is not already moving toward another lane.
            if (to <= Fix.Zero || to > F(40, 1) || r.TargetLane != r.Lane) return;
            if (PassesOver(r, ob.Kind) || ClearsWith(r, ob.Kind) is not null || !InBlockedLanes(ob, r)) return;
            var rail = RailDir(r.Segment);
            var home = WholeLane(r.Lane, rail);
            // The candidate escape lanes sit just outside the block, one below its low end and one
            // above its high end.
            var left = lanes[0] - 1; var right = lanes[1] + 1;
            var hasLeft = left >= 0; var hasRight = right <= OuterLane;
            if (!hasLeft && !hasRight) return;
            // The nearer escape side wins; on a tie the lower side is taken when rail is negative.
            // Example: home 3, block [2,5] gives left 1 and right 6, distances 2 and 3, so pick is
            // −1. Only one lane step is aimed per call.
            var pick = hasLeft && (!hasRight || home - left < right - home || (home - left == right - home && rail < 0)) ? -1 : 1;
            var lane = r.Lane + Fix.FromInt(pick);
            // If that lane is occupied nothing changes, and the check runs again on a later call
            // while the obstacle is still ahead.
            if (LaneFree(r, lane, snap)) r.TargetLane = lane;
        }

        /// <summary>
        /// A hard bump feeds bide and rage at once rather than through the after-move queue. It
        /// returns true only when bump effects are on and an armed counter fired back.
        /// </summary>
        private bool HardBumped(Racer r, Racer rival)
        {
            if (r.Bide is not null) r.BideHits++;
            if (r.RageLeft > 0 && _tick >= r.RageUntil) RageBurst(r);
            if (!_rules.BumpEffects || !r.CounterArmed) return false;
            Countered(r, rival);
            return true;
        }

        /// <summary>Rage and bide pay back blows landed on their user — after the whole move resolves.</summary>
        private void TookHit(Racer t)
        {
            if (t.Bide is null && t.RageLeft <= 0) return;
            // The closure captures the target, so PaidBack sees its state as it is when AfterMove
            // runs, not as it was when hit.
            _afterMove.Add(() => PaidBack(t));
        }

        private void PaidBack(Racer t)
        {
            if (t.Bide is not null) t.BideHits++;
            // A rage burst needs bursts left and the 40-tick cooldown set by the previous burst to
            // have passed.
            if (t.RageLeft > 0 && _tick >= t.RageUntil) RageBurst(t);
        }

        /// <summary>Whether a guard move would take effect now: its own guard is not still up
        /// (a decoy also needs stamina to spare).</summary>
        private bool GuardFree(Racer r, MoveInfo m) => m.Note switch
        {
            "half as hard" => r.ScreenUntil <= _tick,
            "evasive" => r.EvasiveUntil <= _tick,
            "decoy" => r.DecoyCharges == 0 && r.Stamina > r.StaminaMax * F(10, 100),
            "counter" => !r.CounterArmed,
            _ => true
        };

        /// <summary>
        /// Screen and evasive guards last 400 ticks from now. A decoy costs DecoyCost percent of
        /// maximum stamina, floored at zero, and loads DecoyHits charges. A counter stays armed
        /// until spent. Notes not listed do nothing.
        /// </summary>
        private void UseNewGuard(Racer r, MoveInfo m)
        {
            switch (m.Note)
            {
                case "half as hard": r.ScreenUntil = _tick + 400; Cause(r, "screened", MoveSource, r.Index); Say(r, Told("event.move.reflect")); break;
                case "evasive": r.EvasiveUntil = _tick + 400; Cause(r, "evasive", MoveSource, r.Index); Say(r, Told("event.move.double-team")); break;
                case "decoy": r.Stamina = Fix.Max(Fix.Zero, r.Stamina - r.StaminaMax * F(PaybackMove.DecoyCost, 100)); r.DecoyCharges = PaybackMove.DecoyHits; Cause(r, "decoy", MoveSource, r.Index); Say(r, Told("event.move.substitute")); break;
                case "counter": r.CounterArmed = true; Cause(r, "countering", MoveSource, r.Index); Say(r, Told("event.move.counter")); break;
            }

            RaceLine Told(string key) => Line(key, [Who(r), MoveArg(m)]);
        }

        private void UsePayback(Racer r, MoveInfo m)
        {
            // Any payback note other than "rage" is treated as bide.
            if (m.Note == "rage")
            {
                // RageUntil is left as it was, so the first hit after using rage can burst at once
                // if no earlier cooldown is still running.
                r.RageLeft = PaybackMove.RageBursts; r.RageMove = m;
                Cause(r, "raging", MoveSource, r.Index);
                Say(r, Line("event.move.rage", [Who(r), MoveArg(m)]));
            }
            else
            {
                // Bide opens a 60-tick window with a fresh hit count. ReleaseBide needs Bide to be
                // set.
                r.Bide = m; r.BideUntil = _tick + 60; r.BideHits = 0;
                Cause(r, "biding", MoveSource, r.Index);
                Say(r, Line("event.move.bide", [Who(r), MoveArg(m)]));
            }
        }

        private void ReleaseBide(Racer r)
        {
            // Hits beyond BideMostHits add nothing. The state is cleared before the effect is
            // built, so a later release starts from zero.
            var b = r.Bide!; var hits = Math.Min(r.BideHits, PaybackMove.BideMostHits);
            r.Bide = null; r.BideUntil = 0; r.BideHits = 0;
            As(b.Key, () =>
            {
                // A move whose type matches one of the racer's types scales the bonus by 1.25.
                var same = HasType(r, b.Type) ? F(125, 100) : Fix.One;
                // The bonus percent grows linearly with stored hits. Example: a 20% total with a
                // matching type gives a multiplier of 1 + 0.20 × 1.25 = 1.25 for 60 ticks.
                var pct = F(PaybackMove.BideSpeed + PaybackMove.BideHitSpeed * hits, 100);
                r.Effects.Add(Logged(r, new TimedEffect(Fix.One + pct * same, F(130, 100), 60), MoveSource, r.Index));
                Say(r, Line("event.move.unleash", [Who(r), MoveArg(b)]));
            });
        }

        /// <summary>Whether an evasive target slips the user's move — a one-in-three roll.</summary>
        private bool Evades(Racer t, Racer user) => t.EvasiveUntil > _tick && user.MoveRng.Next(PaybackMove.EvadeOdds) == 0;

        /// <summary>A decoy takes the hit in its user's place, one charge at a time.</summary>
        private bool TryDecoy(Racer t, Racer user)
        {
            // Each absorbed hit spends one charge. At zero charges the hit goes through.
            if (t.DecoyCharges <= 0) return false;
            t.DecoyCharges--;
            Say(t, Line("event.move.decoy", [Who(t)]), user.Index, false);
            return true;
        }

        /// <summary>An armed counter is spent on the hit and strikes back once the move has resolved.</summary>
        private bool TryCounter(Racer t, Racer user)
        {
            if (!t.CounterArmed) return false;
            // The counter is disarmed immediately, so a second hit within the same move cannot
            // trigger it again; only the strike back is deferred.
            t.CounterArmed = false;
            _afterMove.Add(() => Countered(t, user));
            return true;
        }

        private void AfterMove()
        {
            // Count is re-read on each pass, so an action appended while the queue runs is also
            // run before the clear.
            for (var i = 0; i < _afterMove.Count; i++) _afterMove[i]();
            _afterMove.Clear();
        }

        private void Countered(Racer c, Racer rival)
        {
            c.CounterArmed = false;
            // The rival loses 6% of its maximum stamina, but never more than it has left.
            rival.Stamina -= Fix.Min(rival.Stamina, rival.StaminaMax * F(6, 100));
            // The "counter" label tags anything landed by this line as coming from the counter.
            As("counter", () => Say(c, Line("event.move.countered", [Who(c), Who(rival, "target")]), rival.Index, true));
        }

        /// <summary>One burst of rage: a short boost, while bursts remain and the cooldown has passed.</summary>
        private void RageBurst(Racer r)
        {
            var move = r.RageMove;
            if (move is null) return;
            // Each burst spends one use and starts a 40-tick cooldown. The boost also lasts 40
            // ticks, at 1 + RageSpeed% (×1.25 for a matching type).
            r.RageLeft--;
            r.RageUntil = _tick + 40;
            As(move.Key, () =>
            {
                var same = HasType(r, move.Type) ? F(125, 100) : Fix.One;
                r.Effects.Add(Logged(r, new TimedEffect(Fix.One + F(PaybackMove.RageSpeed, 100) * same, F(120, 100), 40), MoveSource, r.Index));
                Say(r, Line("event.move.rage-burst", [Who(r)]));
            });
        }

        /// <summary>The nearest racer drafting close behind on the same line and lane, or -1.</summary>
        private int OnTail(Racer r, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            // 1000 serves as a distance larger than any gap the filter lets through.
            var chaser = -1; var nearest = F(1000, 1);
            for (var i = 0; i < snap.Length; i++)
            {
                if (i == r.Index || snap[i].Item6 || snap[i].Item4 != r.Segment || snap[i].Item5 != r.OnAlt) continue;
                // A positive gap means the other racer is behind. Only gaps above 0.5 and below
                // DraftRange, with lanes less than 1.5 apart, count.
                var gap = r.Pos - snap[i].Item1;
                if (gap <= F(5, 10) || gap >= F(_tune.Pack.DraftRange, 1) || Fix.Abs(snap[i].Item2 - r.Lane) >= F(15, 10)) continue;
                if (gap < nearest) { chaser = i; nearest = gap; }
            }
            return chaser;
        }

        /// <summary>The nearest sleeping racer on the same line within 12 metres, or -1.</summary>
        private int Sleeper(Racer r, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            var best = -1;
            var bestDist = F(1000, 1);
            for (var i = 0; i < snap.Length; i++)
            {
                if (i == r.Index || snap[i].Item6 || snap[i].Item4 != r.Segment || snap[i].Item5 != r.OnAlt) continue;
                var other = _racers[i];
                // A racer counts as asleep either from a running sleep timer or from the Sleep
                // status.
                if (other.SleepTicks <= 0 && other.Status != StatusCondition.Sleep) continue;
                // Distance is absolute, so a sleeper behind counts as much as one ahead. On equal
                // distance the lower index is kept.
                var dist = Fix.Abs(snap[i].Item1 - r.Pos);
                if (dist > F(12, 1) || dist >= bestDist) continue;
                best = i; bestDist = dist;
            }
            return best;
        }

        /// <summary>Run a body with a source label on every effect it lands.</summary>
        private void As(string key, Action what)
        {
            var was = _usingMove;
            _usingMove = key;
            // The earlier label is restored even if the body throws, so nested As calls unwind
            // correctly.
            try { what(); } finally { _usingMove = was; }
        }

        private void InitPlans()
        {
            // Racers are ranked by StatTotal of their stats, with ties broken by index,
            // so the rival is always the same for the same field. A stalker targets the top racer,
            // or the second when it is the top itself; this needs at least two racers.
            var ordered = _racers.OrderByDescending(r => StatTotal(r.Stats)).ThenBy(r => r.Index).ToArray();
            foreach (var r in _racers)
            {
                r.Plan = r.Entry.Plan;
                r.PlanRival = r.Entry.Plan == RacePlan.StalkRival ? (ordered[0] == r ? ordered[1] : ordered[0]).Index : -1;
            }
        }

        /// <summary>
        /// For example, StalkRival gives "plan:stalk-rival"; any unlisted plan gives "plan:none".
        /// </summary>
        private static string PlanSource(RacePlan p) => $"plan:{p switch
        {
            RacePlan.HugRail => "hug-rail",
            RacePlan.SaveForSpurt => "save-for-spurt",
            RacePlan.StalkRival => "stalk-rival",
            RacePlan.GoWide => "go-wide",
            RacePlan.PushPace => "push-pace",
            _ => "none"
        }}";

        /// <summary>
        /// Speed and drain are scaled multiplicatively through ref. Lane changes happen only on
        /// Run, Hazard and Final segments and only while the racer is not already changing lane.
        /// </summary>
        private void ApplyPlan(Racer r, SegmentKind k, int phase, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap, ref Fix speed, ref Fix drain)
        {
            bool racing = k is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final;
            // The switch check runs first, so a plan changed there, such as PushPace becoming
            // StalkRival, applies in this same call.
            if (_rules.PlanSwitching && !r.PlanSwitched) CheckPlanSwitch(r, phase, snap);
            switch (r.Plan)
            {
                case RacePlan.HugRail:
                    // Before phase 2, a rail hugger steps one lane toward the rail while it is not
                    // yet on it and the next lane is free.
                    if (racing && phase < 2 && r.TargetLane == r.Lane && FromRail(r.Lane, RailDir(r.Segment)) > Fix.Zero && LaneFree(r, r.Lane + Fix.FromInt(RailDir(r.Segment)), snap))
                        r.TargetLane = r.Lane + Fix.FromInt(RailDir(r.Segment));
                    break;
                case RacePlan.GoWide:
                    // Before phase 2, a wide runner steps one lane away from the rail while it is
                    // less than 8 from the rail.
                    if (racing && phase < 2 && r.TargetLane == r.Lane && FromRail(r.Lane, RailDir(r.Segment)) < F(8, 1) && LaneFree(r, r.Lane - Fix.FromInt(RailDir(r.Segment)), snap))
                        r.TargetLane = r.Lane - Fix.FromInt(RailDir(r.Segment));
                    break;
                case RacePlan.PushPace:
                    // Pushing the pace means 1.5% more speed for 10% more drain before phase 2.
                    if (phase < 2) { speed = speed * F(1015, 1000); drain = drain * F(110, 100); }
                    break;
                case RacePlan.SaveForSpurt:
                    // Before phase 2 the saver runs 1% slower on 7% less drain. From phase 2, or
                    // earlier once PlanEarly is set, it gains 1% while not exhausted and announces
                    // this once.
                    if (phase < 2 && !r.PlanEarly) { speed = speed * F(99, 100); drain = drain * F(93, 100); }
                    else if (!r.Exhausted)
                    {
                        speed = speed * F(101, 100);
                        if (!r.PlanShown)
                        {
                            r.PlanShown = true;
                            AddEvent(RaceEventKind.Plan, r.Index, Line("event.plan.unleash", [Who(r)]), PlanSource(r.Plan));
                        }
                    }
                    break;
                case RacePlan.StalkRival:
                    var rival = StalkTarget(r, snap);
                    if (rival < 0) break;
                    var foe = snap[rival];
                    var gap = foe.Item1 - r.Pos;
                    var sameLine = foe.Item4 == r.Segment && foe.Item5 == r.OnAlt;
                    // Drafting applies only with the rival 1 to 8 ahead on the same segment and
                    // line.
                    if (sameLine && gap > F(1, 1) && gap <= F(8, 1))
                    {
                        // Slip onto the rival's lane to draft off it.
                        if (racing && r.TargetLane == r.Lane && Fix.Abs(foe.Item2 - r.Lane) >= Fix.One)
                        {
                            var dl = r.Lane + (foe.Item2 > r.Lane ? Fix.One : -Fix.One);
                            if (LaneFree(r, dl, snap)) r.TargetLane = dl;
                        }
                        drain = drain * F(97, 100);
                        if (k == SegmentKind.Final)
                        {
                            // On the final segment the stalker gains 2% and announces the pounce
                            // once. The line used depends on whether the plan came from a switch.
                            speed = speed * F(102, 100);
                            if (!r.PlanShown)
                            {
                                r.PlanShown = true;
                                AddEvent(RaceEventKind.Plan, r.Index, Line(r.PlanSwitched ? "event.plan.pounce" : "event.plan.pounce-shadow", [Who(r), Who(_racers[rival], "target")]), PlanSource(r.Plan), rival);
                            }
                        }
                    }
                    else if (gap > F(8, 1) && phase >= 1) { speed = speed * F(101, 100); drain = drain * F(105, 100); }
                    break;
            }
        }

        /// <summary>When the rule allows it, a plan that keeps failing for longer than the racer's patience
        /// (set by the tuning, the racer's wits and savvy) is switched, once per race.</summary>
        private void CheckPlanSwitch(Racer r, int phase, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            var sw = _tune.PlanSwitch;
            var front = Fix.Zero;
            // The front is the furthest snapshot position among counted racers, starting from
            // zero.
            foreach (var s in snap) if (!s.Item6 && s.Item1 > front) front = s.Item1;
            // Whether the plan is failing right now.
            var failing = r.Plan switch
            {
                RacePlan.StalkRival => phase == 1 && r.PlanRival >= 0 && !snap[r.PlanRival].Item6 &&
                                       (_racers[r.PlanRival].Exhausted || r.Pos - snap[r.PlanRival].Item1 > F(sw.StalkDropped, 1)),
                RacePlan.SaveForSpurt => phase == 1 && front - r.Pos > F(sw.SaveBehind, 1),
                RacePlan.PushPace => phase < 2 && !r.Exhausted && (r.Rank > 0 && front - r.Pos > F(sw.PushBehind, 1) || r.Stamina * 100 < r.StaminaMax * sw.PushStamina),
                _ => false
            };
            // Any moment the plan is not failing resets the count, so only an unbroken run of
            // failing calls leads to a switch.
            if (!failing) { r.PlanFailing = 0; return; }
            var wits = Math.Clamp(r.Wits, 0, 1000);
            // Patience in milliseconds shrinks with wits (clamped to 0–1000) and savvy. Example:
            // Seconds 2, FocusSeconds 3, wits 500, SwitchSeconds 1, Savvy 800 gives 2000 + 1500 +
            // 200 = 3700 ms.
            var patienceMs = sw.Seconds * 1000 + sw.FocusSeconds * (1000 - wits) + _tune.Savvy.SwitchSeconds * (1000 - r.Savvy);
            // Converted to ticks with integer division. At 60 ticks per second, 3700 ms needs 222
            // failing calls.
            if (++r.PlanFailing < TicksPerSecond * patienceMs / 1000) return;
            switch (r.Plan)
            {
                case RacePlan.StalkRival:
                    // Drop the rival for the nearest racer ahead within reach.
                    var pick = -1;
                    var reach = F(sw.StalkReach, 1);
                    for (var i = 0; i < snap.Length; i++)
                    {
                        // The new target must be another counted, unexhausted racer that Unmarked
                        // does not exclude, on the same segment and line.
                        if (i == r.Index || i == r.PlanRival || snap[i].Item6 || _racers[i].Exhausted || Unmarked(i)) continue;
                        if (snap[i].Item4 != r.Segment || snap[i].Item5 != r.OnAlt) continue;
                        var d = snap[i].Item1 - r.Pos;
                        // The nearest racer more than 1 ahead and within StalkReach wins.
                        if (d > Fix.One && d < reach) { reach = d; pick = i; }
                    }
                    // With no candidate, PlanSwitched stays false and the count stays past its
                    // threshold, so another pick is tried on each later failing call.
                    if (pick < 0) return;
                    var old = r.PlanRival; r.PlanRival = pick;
                    AddEvent(RaceEventKind.Plan, r.Index, Line("event.plan.drop-rival", [Who(r), Who(_racers[old], "old"), Who(_racers[pick], "target")]), "plan:switch", pick);
                    break;
                case RacePlan.SaveForSpurt:
                    // Start the spurt early.
                    r.PlanShown = r.PlanEarly = true;
                    AddEvent(RaceEventKind.Plan, r.Index, Line("event.plan.go-early", [Who(r)]), "plan:switch");
                    break;
                case RacePlan.PushPace:
                    // Tuck behind the leader and stalk it for the rest of the race.
                    var lead = -1;
                    for (var i = 0; i < snap.Length; i++)
                        if (i != r.Index && !snap[i].Item6 && (lead < 0 || snap[i].Item1 > snap[lead].Item1)) lead = i;
                    // The leader must be another counted racer that is actually ahead; otherwise
                    // the switch is retried later.
                    if (lead < 0 || snap[lead].Item1 <= r.Pos) return;
                    r.Plan = RacePlan.StalkRival; r.PlanRival = lead;
                    AddEvent(RaceEventKind.Plan, r.Index, Line("event.plan.tuck-in", [Who(r), Who(_racers[lead], "target")]), "plan:switch", lead);
                    break;
            }
            // The switch happens once. ApplyPlan stops calling this check after it is set.
            r.PlanSwitched = true;
        }

        /// <summary>Using a move close behind a foe with pressure costs stamina and, if any are left, a use of the move.</summary>
        private void PressureOnUse(Racer r, MoveSlot slot, ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            if (Immune(r, Immunities.Unsettle)) return;
            foreach (var p in _racers)
            {
                // Only the first matching pressure holder in racer order applies, because of the
                // break below.
                if (p == r || snap[p.Index].Item6 || p.Ability.Key != "pressure") continue;
                if (snap[p.Index].Item4 != snap[r.Index].Item4 || snap[p.Index].Item5 != snap[r.Index].Item5) continue;
                var gap = snap[p.Index].Item1 - snap[r.Index].Item1;
                // The presser must be ahead on the same segment and line, by more than zero and at
                // most PressureRange.
                if (gap <= Fix.Zero || gap > PressureRange) continue;
                // A use is spent only when one is left. The stamina cost applies either way and is
                // floored at zero.
                var spent = slot.UsesLeft > 0;
                if (spent) slot.UsesLeft--;
                r.Stamina = Fix.Max(Fix.Zero, r.Stamina - r.StaminaMax * PressureStamina);
                AddEvent(RaceEventKind.Ability, p.Index, spent
                    ? Line("event.pressure.weighs-spent", [Who(p), AbilityArg(p.Ability), Who(r, "target"), MoveArg(slot.Info)])
                    : Line("event.pressure.weighs", [Who(p), AbilityArg(p.Ability), Who(r, "target")]), "ability:pressure", r.Index, true);
                break;
            }
        }

        /// <summary>Lane shoves: a signature push slides foes aside and they hold the new lane.</summary>
        private void UpdatePushes(ValueTuple<Fix, Fix, Fix, int, bool, bool>[] snap)
        {
            // With pushes off, no shove is started here.
            if (!_pushes)
            {
                return;
            }
            foreach (var r in _racers)
            {
                // A racer that is immune to pushes has any shove or hold already on it cancelled.
                if (Immune(r, Immunities.Push) && (r.PushLeft > Fix.Zero || _tick < r.HeldUntil))
                {
                    r.PushLeft = Fix.Zero; r.HeldUntil = _tick;
                }
            }
            foreach (var user in _racers)
            {
                if (!Pushing(user)) continue;
                for (var i = 0; i < snap.Length; i++)
                {
                    var foe = _racers[i];
                    // A foe already sliding or held, one that jumped this tick, or one that is
                    // immune is left alone.
                    if (foe.PushLeft > Fix.Zero || _tick < foe.HeldUntil || foe.JumpedAt == _tick || Immune(foe, Immunities.Push)) continue;
                    if (!InReach(user, user.Signature, snap, i, true)) continue;
                    var push = PushOn(user, i);
                    if (push is null) continue;
                    // Which way the shove goes: out, in, toward the user, or by default away from the user.
                    var d = snap[i].Item2 - snap[user.Index].Item2;
                    var rail = RailDir(snap[i].Item4);
                    // "out" moves away from the rail and "in" toward it. "to" moves toward the
                    // user. The default moves away from the user, and on an equal lane moves away
                    // from the rail when within 11 of it, else toward it.
                    var away = push.Way switch { "out" => -rail, "in" => rail, "to" => d > Fix.Zero ? -1 : d < Fix.Zero ? 1 : -rail, _ => d > Fix.Zero ? 1 : d < Fix.Zero ? -1 : (FromRail(snap[i].Item2, rail) < F(11, 1)) ? -rail : rail };
                    // The slide is capped by room to the edge. Example: 3 lanes downward from lane
                    // 1.5 becomes 1.5.
                    var lanes = Fix.Min(F(push.Lanes, 1), away > 0 ? F(OuterLane, 1) - snap[i].Item2 : snap[i].Item2);
                    // A "to" shove cannot carry the foe past the user's lane.
                    if (push.Way == "to") lanes = Fix.Min(lanes, Fix.Abs(d));
                    if (lanes <= Fix.Zero) continue;
                    // Hold is converted from seconds to ticks and starts only when the slide ends.
                    foe.PushLeft = lanes; foe.PushDir = away; foe.PushHold = push.Hold * TicksPerSecond;
                    Cause(foe, "held", $"signature:{user.Signature!.Key}", user.Index);
                    foe.SwingLane = null;
                }
            }
        }

        /// <summary>Whether a racer's signature pushes foes aside now — trained or pumped through a clause.</summary>
        private bool Pushing(Racer r)
        {
            var sig = r.Signature;
            if (sig is null || r.Finished || r.StumbleTicks > 0 || r.EatTicks > 0 || r.SleepTicks > 0 || r.FreezeTicks > 0) return false;
            // A trained push is active through PushUntil inclusive. ClauseOn is indexed in step
            // with sig.Always.
            if (sig.Push is not null && _tick <= r.PushUntil) return true;
            for (var c = 0; c < r.ClauseOn.Length; c++)
                if (r.ClauseOn[c] && sig.Always[c].Push is not null) return true;
            return false;
        }

        /// <summary>The one shove a racer will use on this foe: its trained push if the foe is among its rivals,
        /// else the first active clause's, else none.</summary>
        private SignaturePush? PushOn(Racer r, int i)
        {
            var sig = r.Signature!;
            // The trained push applies only to foes that Picks selects from its rivals. Otherwise
            // clauses are tried in order, and the first active one with a push that picks this foe
            // wins.
            if (sig.Push is not null && _tick <= r.PushUntil && Picks(r, sig.Rivals, i)) return sig.Push;
            for (var c = 0; c < r.ClauseOn.Length; c++)
                if (r.ClauseOn[c] && sig.Always[c].Push is { } p && Picks(r, sig.Always[c].Rivals, i)) return p;
            return null;
        }

        /// <summary>One stride of a lane shove; the track's edge brings it to a halt, and the lane is then held.</summary>
        private void Shoved(Racer r)
        {
            // Each stride moves at most PushStep, so the last stride covers only what remains.
            var step = Fix.Min(PushStep, r.PushLeft);
            r.PushLeft -= step;
            r.Lane = Fix.Clamp(r.Lane + step * r.PushDir, Fix.Zero, F(OuterLane, 1));
            // Reaching lane 0 or OuterLane ends the slide early, and the hold starts then.
            if (r.Lane == Fix.Zero || r.Lane == F(OuterLane, 1))
            {
                r.PushLeft = Fix.Zero;
            }
            if (r.PushLeft == Fix.Zero) r.HeldUntil = _tick + r.PushHold;
            // The target lane is pinned to the new lane so that lane steering does not pull the
            // racer straight back.
            r.TargetLane = r.Lane;
        }

        /// <summary>Whether a shoved racer is being held off this lane.</summary>
        private bool HeldBack(Racer r, Fix lane) => _tick < r.HeldUntil && (r.PushDir > 0 ? lane < r.Lane : lane > r.Lane);
    }
}
