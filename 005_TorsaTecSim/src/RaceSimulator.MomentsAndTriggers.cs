/*
 * Handles each racer's per-tick behaviour from a shared snapshot that holds, for every racer, its
 * position, lane, speed, segment, alternate-path flag and finished flag. This behaviour covers
 * chasing a locked rival, choosing a stalk target, emitting throttled ability moments, and setting
 * up and firing moves. InitMoves runs at race start to build move kits and, when skills are on,
 * roll move readiness and a fired-up or cool point; TickFiredUp then advances that state tick by
 * tick. TryTriggeredMoves stores the current racer, snapshot, segment, kind and leader position in
 * fields that VarOf reads, so those must be set before a trigger is evaluated. Legal then vets the
 * move and picks its target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        /// <summary>
        /// Chasing the locked-on rival: steer one lane toward it when the way is clear, and
        /// match its speed unless a slower racer is right ahead in the same lane.
        /// </summary>
        private void ApplyChase(Racer r, SegmentKind kind, (Fix, Fix, Fix, int, bool, bool)[] snap, ref Fix speed)
        {
            // The snapshot tuple is read as position, lane, speed, segment, alternate-path flag
            // and finished flag; later loops use the same order through Item1 to Item6.
            var (pos, lane, spd, segment, alt, done) = snap[r.LockTarget];
            // A finished target, or one on another segment or path, is ignored, so both the lane
            // nudge and the speed match need the rival on the same stretch.
            if (done || segment != r.Segment || alt != r.OnAlt) return;
            Fix ahead = pos - r.Pos;
            // A rival level with the racer or behind it gives no chase.
            if (ahead <= Fix.Zero) return;
            bool running = kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final;
            // The nudge needs five conditions. The racer must chase lines, be within
            // ChaseLineMetres, and have no lane change pending (TargetLane equals Lane). It must
            // not be holding its lane, and the rival must be at least one lane away.
            if (r.ChaseLine && ahead <= F(ChaseLineMetres, 1) && running && r.TargetLane == r.Lane && !HoldsLane(r) && Fix.Abs(lane - r.Lane) >= Fix.One)
            {
                // Moves a single lane toward the rival. For example, a racer in lane 2 chasing one
                // in lane 4.5 targets lane 3.
                Fix nudgeTo = r.Lane + (lane > r.Lane ? Fix.One : -Fix.One);
                // The new lane must lie between 0 and OuterLane inclusive.
                bool clear = nudgeTo >= Fix.Zero && nudgeTo <= F(OuterLane, 1);
                // The move is blocked if any other active racer on the same segment and path is
                // within one lane of the new lane. Both limits are strict: from 2 units behind to
                // 3 units ahead.
                for (int k = 0; clear && k < snap.Length; k++)
                    if (k != r.Index && k != r.LockTarget && !snap[k].Item6 && snap[k].Item4 == r.Segment && snap[k].Item5 == r.OnAlt
                        && snap[k].Item1 - r.Pos > F(-2, 1) && snap[k].Item1 - r.Pos < F(3, 1) && Fix.Abs(snap[k].Item2 - nudgeTo) < Fix.One)
                        clear = false;
                if (clear) r.TargetLane = nudgeTo;
            }
            // Speed matching needs a positive ChaseKeep and a racer that is not exhausted. It also
            // only applies when the racer is slower than the rival's snapshot speed.
            if (r.ChaseKeep <= 0 || r.Exhausted || speed >= spd) return;
            for (int k = 0; k < snap.Length; k++)
                if (k != r.Index && k != r.LockTarget && !snap[k].Item6 && snap[k].Item4 == r.Segment && snap[k].Item5 == r.OnAlt)
                {
                    Fix gap = snap[k].Item1 - r.Pos;
                    // A racer in the way is one within 2.5 units ahead, less than a lane from this
                    // racer and slower than the rival. When one is found, the racer's speed is
                    // left unchanged.
                    if (gap > Fix.Zero && gap < F(5, 2) && Fix.Abs(snap[k].Item2 - r.Lane) < Fix.One && snap[k].Item3 < spd) return;
                }
            // ChaseKeep acts as a fraction of a thousand, and the rival's speed caps the result.
            // For example, ChaseKeep 50 at speed 10 chasing 12 gives 10.5; starting at 11.8 the
            // racer would reach 12.39, which is capped to 12.
            speed = Fix.Min(spd, speed * (Fix.One + F(r.ChaseKeep, 1000)));
        }

        /// <summary>A recorded false sticks; otherwise the newer observation wins when there is one.</summary>
        private static bool? Settle(bool? was, bool? now) =>
            was == false || now == false ? false : now ?? was;

        /// <summary>
        /// A racer counts as unmarked when its mark is explicitly false, or when it carries an
        /// Unmarked signature aura while AuraUp holds. A null mark alone does not count.
        /// </summary>
        private bool Unmarked(int i) => _racers[i].ClauseMarked == false || _racers[i].Signature?.Aura is SignatureAura { Unmarked: true } && AuraUp(_racers[i]);

        /// <summary>
        /// The first marked rival still in the race, else the planned rival; -1 when neither applies.
        /// </summary>
        private int StalkTarget(Racer r, (Fix, Fix, Fix, int, bool, bool)[] snap)
        {
            // The racers are scanned in index order, so the lowest-index marked rival that is
            // still racing and not unmarked is chosen. The racer itself is skipped.
            for (int k = 0; k < snap.Length; k++)
                if (k != r.Index && _racers[k].ClauseMarked == true && !snap[k].Item6 && !Unmarked(k))
                    return k;
            // A negative PlanRival means there is no planned rival. A planned rival that has
            // finished or is unmarked also yields -1.
            return r.PlanRival is var pr && pr >= 0 && !snap[pr].Item6 && !Unmarked(pr) ? pr : -1;
        }

        // -- Ability moments ------------------------------------------------------------------

        private void Moment(Racer r, string what, RaceLine line, int cooldown = 20, int target = -1, bool? landed = null)
        {
            // Moments are off entirely unless the rules enable them, and a racer emits none after
            // finishing.
            if (!_rules.AbilityMoments || r.Finished) return;
            // The dictionary is created lazily and maps each moment key to the tick it last fired
            // for this racer.
            r.MomentAt ??= new Dictionary<string, int>();
            // The cooldown is given in seconds and counted per key. For example, with cooldown 20
            // a key that fired at tick 100 stays silent until the current tick minus 100 reaches
            // 20 seconds' worth of ticks.
            if (r.MomentAt.TryGetValue(what, out int last) && _tick - last < cooldown * TicksPerSecond) return;
            // The tick is stored before the event is added, so the cooldown starts from this
            // firing.
            r.MomentAt[what] = _tick;
            // The event tag uses the ability key, not the moment key, so different moments of one
            // ability share a tag.
            AddEvent(RaceEventKind.Ability, r.Index, line, "ability:" + r.Ability.Key, target, landed, -1);
        }

        /// <summary>
        /// A cooldown of 100000 seconds makes the moment fire once per race for each key.
        /// </summary>
        private void MomentOnce(Racer r, string what, RaceLine line) =>
            Moment(r, what, line, 100000, -1);

        /// <summary>
        /// Puts the racer and its ability first in every moment line's arguments.
        /// </summary>
        private static LineArg[] Own(Racer r) => [Who(r, "racer"), AbilityArg(r.Ability, "ability")];

        /// <summary>
        /// Any extra arguments go after the racer and ability arguments.
        /// </summary>
        private static RaceLine OwnLine(string key, Racer r, params LineArg[] more) =>
            new(key, [.. Own(r), .. more]);

        /// <summary>Weather's lower-case key, used inside line keys.</summary>
        private static string WeatherKey(Weather w) => w.ToString().ToLowerInvariant();

        /// <summary>
        /// At most one ability-family moment each second.
        /// </summary>
        private void FamilyMoment(Racer r, SegmentKind kind, int phase, bool boosted)
        {
            // Runs only on ticks that are whole multiples of TicksPerSecond, so family checks
            // happen once a second.
            if (!_rules.AbilityMoments || _tick % TicksPerSecond != 0) return;          // family moments ride the second beat
            var a = r.Ability;
            // Counts whole seconds elapsed, which the pacing steps and the loafing rhythm use.
            int second = _tick / TicksPerSecond;
            switch (a.Family)
            {
                case AbilityFamily.WeatherRider:
                    // Fires only while the weather boost applies. The line key includes the
                    // ability's own weather.
                    if (boosted) Moment(r, "rider", OwnLine("event.moment.rider." + WeatherKey(a.Weather), r), 25);
                    break;
                case AbilityFamily.Momentum:
                    // The moody ability is left out of pace moments even though it is in the
                    // Momentum family.
                    if (a.Key == "moody") break;
                    // With LatePacing a step comes every 30 seconds, up to 2; otherwise one comes
                    // every 20 seconds, up to 4. At second 65 this gives 2 with LatePacing and 3
                    // without.
                    int steps = _rules.LatePacing ? Math.Min(2, second / 30) : Math.Min(4, second / 20);
                    // Each step count has its own key, so every step fires once. The first step
                    // uses the pace line and later steps use pace-again.
                    if (steps > 0) MomentOnce(r, "step" + steps, OwnLine(steps == 1 ? "event.moment.pace" : "event.moment.pace-again", r));
                    break;
                case AbilityFamily.Fade:
                    // The fade moment needs stamina below half of its maximum.
                    if (r.Stamina >= r.StaminaMax * F(50, 100)) break;
                    MomentOnce(r, "fade", OwnLine("event.moment.fade", r));
                    break;
                case AbilityFamily.Durability:
                    // Fires only while the phase value passed in is 2.
                    if (phase != 2) break;
                    MomentOnce(r, "durable", OwnLine("event.moment.durable", r));
                    break;
                case AbilityFamily.HazardImmunity:
                    // The segment must be a hazard segment whose hazard matches the one the
                    // ability resists.
                    if (kind != SegmentKind.Hazard || _course.Segments[r.Segment].Hazard != a.Hazard) break;
                    Moment(r, "hazard", OwnLine("event.moment.hazard", r, HazardArg(a.Hazard)), 25);
                    break;
                case AbilityFamily.Rhythm:
                    // Truant loafs on seconds where the second modulo 8 is 5, with a 40-second
                    // cooldown. For example, it fires at 5, 45 and 85, skipping 13, 21 and 29.
                    if (a.Key == "truant" && second % 8 == 5) { Moment(r, "loaf", OwnLine("event.moment.loaf", r), 40); break; }
                    // Slow-start fires once the racer has covered a fifth of the course (Pos times
                    // 5 reaching the total).
                    if (a.Key != "slow-start" || r.Pos * 5 < _total) break;
                    MomentOnce(r, "start", OwnLine("event.moment.start", r));
                    break;
                default: break;
            }
        }

        /// <summary>
        /// An immunity moment: the racer's ability shrugs off weather, a slip, traps, a flinch,
        /// a slow or anything else, optionally naming the racer it came from.
        /// </summary>
        private void ImmuneMoment(Racer r, string what, Racer? from = null) => Moment(
                r, "immune:" + what,
                OwnLine(what switch
                {
                    "weather" => "event.moment.immune-weather." + WeatherKey(_weather),
                    "slip" => "event.moment.immune-slip",
                    "traps" => "event.moment.immune-traps",
                    "flinch" => "event.moment.immune-flinch",
                    "slow" => "event.moment.immune-slow",
                    _ => "event.moment.immune-safe",
                }, r), what == "weather" ? 60 : 15, from?.Index ?? -1, from != null ? false : null);

        // -- Moves ----------------------------------------------------------------------------

        private void InitMoves()
        {
            for (int i = 0; i < _racers.Length; i++)
            {
                var r = _racers[i];
                // Each racer gets its own move stream derived from the race seed and 400 plus its
                // index, so the same seed replays the same rolls.
                r.MoveRng = Rng.Derive(_setup.Seed, 400 + (ulong)r.Index);
                // Equipped moves take precedence over the entry's move list, and an entry with
                // neither gets an empty kit. Unknown keys are dropped, and fieldMoves moves are
                // dropped unless the rule is on. The first KitSize survivors keep their order and
                // start with full uses.
                r.Moves = (r.Entry.Equipped ?? r.Entry.Moves ?? [])
                    .Select(k => _pack.Moves.FirstOrDefault(m => m.Key == k))
                    .Where(m => m != null && (m.Needs != "fieldMoves" || _rules.FieldMoves))
                    .Take(KitSize).Select(m => new MoveSlot { Info = m!, UsesLeft = m!.Uses }).ToArray();
                // Skill rolls happen only when skills are enabled, after the kit is built, because
                // they iterate the kit.
                if (_skills) InitSkills(r);
            }
        }

        /// <summary>
        /// Focus and Wits, seeded at race start: Wits rolls whether each move is ready at all;
        /// Focus rolls whether the racer gets fired up, or cools, and where on the course.
        /// </summary>
        private void InitSkills(Racer r)
        {
            // Skills use a separate stream at 600 plus the index, kept apart from the move stream.
            r.SkillRng = Rng.Derive(_setup.Seed, 600 + (ulong)r.Index);
            // Focus is raised to at least 1 before it feeds the fired-up odds.
            int focus = Math.Max(1, r.Stats.Focus);
            int wits = ReadyChance(r.Wits);
            foreach (var m in r.Moves)
            {
                // Each move rolls its readiness independently against the Wits percentage. One
                // draw is taken per move, so the later fired-up roll depends on the kit size.
                m.Ready = r.SkillRng.Next(100) < wits;
                // Parsed triggers are cached by their text, so moves with the same trigger text
                // share one parse.
                m.When = Triggers.GetOrAdd(m.Info.When, Trigger.Parse);
            }
            // The single roll from 0 to 999 decides fired-up first, then cool.
            int roll = r.SkillRng.Next(1000);
            // Returns the fired-up threshold and sets calm to the upper bound of the cool band.
            int threshold = FiredUpRoll(focus, r.Temper, _tune, out int calm);
            int baseThreshold = threshold;
            // With a cost grade, both the fired-up and calm bounds are rescaled. The original
            // threshold is kept for the comparison below.
            if (CostGrade(r) is { } costTier)
            {
                int fired = CostedOdds(threshold, costTier, _tune);
                calm = CostedOdds(calm, costTier, _tune);
                threshold = fired;
            }
            // A roll that clears the base odds but falls inside the raised threshold gets a cost
            // stream. For example, with base 100, raised 150 and a roll of 120, the racer is fired
            // up only through the cost adjustment.
            if (roll >= baseThreshold && roll < threshold) r.CostRng = Rng.Derive(_setup.Seed, StyleStream + (ulong)r.Index);
            // The fired-up point is a position in 24ths of the course, drawn between FiredUpFirst
            // and FiredUpLast.
            if (roll < threshold) r.FiredUpAt = _total * F(FiredRng(r).Range(FiredUpFirst, FiredUpLast), 24);
            else if (roll < calm) r.CoolAt = _total * F(1 + roll % 8, 24);
        }

        private void TickFiredUp(Racer r)
        {
            // While fired up, the counter counts down each tick until it hits zero or the racer
            // calms early.
            if (r.FiredUpTicks > 0)
            {
                r.FiredUpTicks--;
                if (r.FiredUpTicks == 0)
                {
                    // On expiry, a racer with no status and without own-tempo is inflicted with
                    // confusion as fatigue.
                    if (r.Status == StatusCondition.None && r.Ability.Key != "own-tempo")
                    {
                        Inflict(r, StatusCondition.Confusion);
                        // Checks the status again because Inflict may not stick. If confusion
                        // failed, the calms line is shown instead, unless HookFiredUp suppresses
                        // it.
                        if (r.Status == StatusCondition.Confusion) AddEvent(RaceEventKind.FiredUp, r.Index, Line("event.fired-up.fatigue", Who(r, "racer")));
                        else if (!r.HookFiredUp) AddEvent(RaceEventKind.FiredUp, r.Index, Line("event.fired-up.calms", Who(r, "racer")));
                    }
                    else if (!r.HookFiredUp) AddEvent(RaceEventKind.FiredUp, r.Index, Line("event.fired-up.calms", Who(r, "racer")));
                }
                else if ((FiredUpMax - r.FiredUpTicks) % 60 == 0
                         && FiredRng(r).Next(100) < 55 + r.Temper.Guts * _tune.Temperament.Calm)
                { r.FiredUpTicks = 0; if (!r.HookFiredUp) AddEvent(RaceEventKind.FiredUp, r.Index, Line("event.fired-up.calms", Who(r, "racer"))); }
            }
            else if (r.CoolAt > Fix.Zero && !r.FiredUpDone && r.Pos >= r.CoolAt)
            {
                // Cool and fired-up share FiredUpDone, and the cool branch is checked first, so
                // this point fires only once.
                r.FiredUpDone = true;
                AddEvent(RaceEventKind.Temperament, r.Index, Line("event.temperament.cool", NatureArg(r), Who(r, "racer")), "temperament:cool");
            }
            else if (r.FiredUpAt > Fix.Zero && !r.FiredUpDone && r.Pos >= r.FiredUpAt)
            {
                // Marked done before the checks below, so a blocked fired-up is not retried on
                // later ticks.
                r.FiredUpDone = true;
                if (r.NoFiredUp)
                {
                    AddEvent(RaceEventKind.FiredUp, r.Index, Line("event.fired-up.stays-calm", Who(r, "racer")));
                    return;
                }
                // A mental herb is tried only when held items are in the rules. If it works, the
                // racer never gets fired up.
                if (_rules.HeldItems && TryMentalHerb(r)) return;
                if (ReactImmune(r, "firedUp"))
                {
                    AddEvent(RaceEventKind.Ability, r.Index, Line("event.fired-up.ability-calm", Who(r, "racer"), AbilityArg(r.Ability, "ability")), "ability:" + r.Ability.Key);
                    return;
                }
                // The removal check uses a different key for hot-tempered racers, which are those
                // with negative Guts.
                if (Removed(r, MomentKind.FiredUp, r.Temper.Guts < 0 ? "fired-up:hot" : "fired-up")) return;
                // Starts the full countdown, which the early-calm rolls then check every 60 ticks.
                r.FiredUpTicks = FiredUpMax;
                // With HookFiredUp set, no start message is added.
                if (r.HookFiredUp) return;
                if (r.Temper.Guts < 0) AddEvent(RaceEventKind.FiredUp, r.Index, Line("event.temperament.hot", NatureArg(r), Who(r, "racer")), "temperament:hot");
                else AddEvent(RaceEventKind.FiredUp, r.Index, Line("event.fired-up.starts", Who(r, "racer")));
            }
        }

        private void TryTriggeredMoves(Racer r, (Fix, Fix, Fix, int, bool, bool)[] snap)
        {
            // Fills the fields VarOf reads, because the trigger lookup takes only a variable and a
            // key.
            _tRacer = r;
            _tSnap = snap;
            _tSeg = _course.Segments[r.Segment];
            _tKind = CurrentKind(r, _tSeg);
            _tLeaderPos = LeaderPos(snap, r.Pos);
            foreach (var m in r.Moves)
            {
                // Skips moves that are spent, unready, have no trigger or are blocked by a choice
                // lock.
                if (m.UsesLeft <= 0 || !m.Ready || m.When is not { } c || ChoiceLocked(r, m.Info)) continue;
                // The trigger must hold before legality is checked; Legal also picks the target
                // passed to Use.
                if (!c.Holds(_varOf) || !Legal(r, m.Info, _tSeg, _tKind, snap, out int target)) continue;
                // Consumes a use and sets the shared cooldown before the bookkeeping, the pressure
                // hook and the move's effect run.
                m.UsesLeft--;
                r.MoveCooldown = Cooldown;
                AfterMoveUsed(r, m.Info);
                if (_rules.Pressure) PressureOnUse(r, m, snap);
                Use(r, m.Info, target, snap);
                // Kit order sets the priority: the first move that qualifies fires, and the rest
                // wait for a later tick.
                break;                                    // one move per tick
            }
        }

        private int VarOf(Trigger.Var v, string key)
        {
            var r = _tRacer;
            var seg = _tSeg;
            // Every variable is an int, with conditions as 1 or 0 and unknown variables as 0; key
            // matters only for Field and NearOf. For example, Progress at position 450 of 1200 is
            // 37, and OrderRate for first of 8 is 12. SegOdd is 1 for even indices, which are
            // odd-numbered segments counting from 1. Lane rounds to the nearest lane and clamps it
            // to the range 0 to OuterLane.
            return v switch
            {
                Trigger.Var.Start => _tick <= TicksPerSecond ? 1 : 0,
                Trigger.Var.Phase => PhaseOf(r.Pos),
                Trigger.Var.Progress => Math.Clamp((r.Pos * 100 / _total).Floor, 0, 100),
                Trigger.Var.Remain => Math.Max(0, (_total - r.Pos).Floor),
                Trigger.Var.Entered => r.JustEntered ? 1 : 0,
                Trigger.Var.SegLen => r.OnAlt && seg.Fork is not null ? seg.Fork.Length : seg.Length,
                Trigger.Var.SegRun => Math.Max(0, r.SegProgress.Floor),
                Trigger.Var.Run => _tKind == SegmentKind.Run ? 1 : 0,
                Trigger.Var.Swim => _tKind == SegmentKind.Swim ? 1 : 0,
                Trigger.Var.Fly => _tKind == SegmentKind.Fly ? 1 : 0,
                Trigger.Var.Climb => _tKind == SegmentKind.Climb ? 1 : 0,
                Trigger.Var.Hazard => _tKind == SegmentKind.Hazard ? 1 : 0,
                Trigger.Var.Final => _tKind == SegmentKind.Final ? 1 : 0,
                Trigger.Var.Order => r.Rank + 1,
                Trigger.Var.OrderRate => (r.Rank + 1) * 100 / _racers.Length,
                Trigger.Var.Behind => Math.Max(0, (_tLeaderPos - r.Pos).Floor),
                Trigger.Var.Challenged => _tLeaderPos - r.Pos <= F(1, 2) && Nearest(r, _tSnap, F(-3, 1), F(-1, 2), false) >= 0 ? 1 : 0,
                Trigger.Var.Pressed => Pressed(r, _tSnap) ? 1 : 0,
                Trigger.Var.Blocked => Boxed(r, _tSnap) ? 1 : 0,
                Trigger.Var.Near => NearCount(r, _tSnap),
                Trigger.Var.Overtaking => r.Rank < r.RankSecondAgo ? 1 : 0,
                Trigger.Var.Overtaken => r.Rank > r.RankSecondAgo ? 1 : 0,
                Trigger.Var.Bumped => r.LastBump < _tick - TicksPerSecond ? 0 : 1,
                Trigger.Var.Stamina => Math.Clamp((r.Stamina * 100 / r.StaminaMax).Floor, 0, 100),
                Trigger.Var.Status => r.Status != StatusCondition.None ? 1 : 0,
                Trigger.Var.FiredUp => FiredUp(r) ? 1 : 0,
                Trigger.Var.Bend => BendOf(r, seg),
                Trigger.Var.Lane => Math.Clamp((FromRail(r.Lane, RailDir(r.Segment)) + Fix.Half).Floor, 0, OuterLane),
                Trigger.Var.Dueling => r.SpotTicks <= 0 && r.DuelWith < 0 ? 0 : 1,
                Trigger.Var.Clear => _weather == Weather.Clear ? 1 : 0,
                Trigger.Var.Rain => _weather == Weather.Rain ? 1 : 0,
                Trigger.Var.Sun => _weather == Weather.Sun ? 1 : 0,
                Trigger.Var.Sandstorm => _weather == Weather.Sandstorm ? 1 : 0,
                Trigger.Var.Snow => _weather == Weather.Snow ? 1 : 0,
                Trigger.Var.Sand => OnHazardNow(Hazard.Sand, seg),
                Trigger.Var.Ice => OnHazardNow(Hazard.Ice, seg),
                Trigger.Var.Mud => OnHazardNow(Hazard.Mud, seg),
                Trigger.Var.TallGrass => OnHazardNow(Hazard.TallGrass, seg),
                Trigger.Var.Embers => OnHazardNow(Hazard.Embers, seg),
                Trigger.Var.ToxicMarsh => OnHazardNow(Hazard.ToxicMarsh, seg),
                Trigger.Var.Distance => _course.Length,
                Trigger.Var.Sprint => _distance == DistanceClass.Sprint ? 1 : 0,
                Trigger.Var.Mile => _distance == DistanceClass.Mile ? 1 : 0,
                Trigger.Var.Medium => _distance == DistanceClass.Medium ? 1 : 0,
                Trigger.Var.Long => _distance == DistanceClass.Long ? 1 : 0,
                Trigger.Var.CourseRun => _kindMetres[0],
                Trigger.Var.CourseSwim => _kindMetres[1],
                Trigger.Var.CourseFly => _kindMetres[2],
                Trigger.Var.CourseClimb => _kindMetres[3],
                Trigger.Var.CourseHazard => _kindMetres[4],
                Trigger.Var.CourseSand => _hazardMetres[1],
                Trigger.Var.CourseIce => _hazardMetres[2],
                Trigger.Var.CourseMud => _hazardMetres[3],
                Trigger.Var.CourseTallGrass => _hazardMetres[4],
                Trigger.Var.CourseEmbers => _hazardMetres[5],
                Trigger.Var.CourseToxicMarsh => _hazardMetres[6],
                Trigger.Var.SegNum => r.Segment + 1,
                Trigger.Var.SegOdd => r.Segment % 2 == 0 ? 1 : 0,
                Trigger.Var.LeftRun => r.LeftKind == SegmentKind.Run ? 1 : 0,
                Trigger.Var.LeftSwim => r.LeftKind == SegmentKind.Swim ? 1 : 0,
                Trigger.Var.LeftFly => r.LeftKind == SegmentKind.Fly ? 1 : 0,
                Trigger.Var.LeftClimb => r.LeftKind == SegmentKind.Climb ? 1 : 0,
                Trigger.Var.LeftHazard => r.LeftKind == SegmentKind.Hazard ? 1 : 0,
                Trigger.Var.SinceRun => DistanceSinceLeft(SegmentKind.Run, r),
                Trigger.Var.SinceSwim => DistanceSinceLeft(SegmentKind.Swim, r),
                Trigger.Var.SinceFly => DistanceSinceLeft(SegmentKind.Fly, r),
                Trigger.Var.SinceClimb => DistanceSinceLeft(SegmentKind.Climb, r),
                Trigger.Var.SinceHazard => DistanceSinceLeft(SegmentKind.Hazard, r),
                Trigger.Var.Downhill => seg.Downhill && !r.OnAlt ? 1 : 0,
                Trigger.Var.Spurting => r.Spurting ? 1 : 0,
                Trigger.Var.RivalSpurt => SpurtsNear(r, _tSnap),
                Trigger.Var.RivalFiredUp => FiredUpNear(r, _tSnap),
                Trigger.Var.ShieldDown => ShieldDownFor(r),
                Trigger.Var.BumpedHard => r.LastHardBump < _tick - TicksPerSecond ? 0 : 1,
                Trigger.Var.Drafting => r.Drafting ? 1 : 0,
                Trigger.Var.Drafted => r.Drafted,
                Trigger.Var.Field => FieldCount(r, key),
                Trigger.Var.NearOf => NearOf(r, _tSnap, key),
                Trigger.Var.Bursting => _tick < r.BurstUntil ? 1 : 0,
                Trigger.Var.BendLeft => BendOf(r, seg) > 0 && seg.Bend > 0 ? 1 : 0,
                Trigger.Var.BendRight => BendOf(r, seg) > 0 && seg.Bend < 0 ? 1 : 0,
                Trigger.Var.Banked => BendOf(r, seg) > 0 && seg.Banked ? 1 : 0,
                Trigger.Var.LeftHanded => _handed < 0 ? 1 : 0,
                Trigger.Var.RightHanded => _handed > 0 ? 1 : 0,
                _ => 0,
            };
        }

        /// <summary>A faster rival is closing in from up to three units behind on the same path.</summary>
        private bool Pressed(Racer r, (Fix, Fix, Fix, int, bool, bool)[] snap)
        {
            // Looks at active racers on the same segment and path.
            for (int k = 0; k < snap.Length; k++)
                if (k != r.Index && !snap[k].Item6 && snap[k].Item4 == r.Segment && snap[k].Item5 == r.OnAlt)
                {
                    Fix gap = snap[k].Item1 - r.Pos;
                    // The rival must be strictly behind, at most 3 units back, and faster by
                    // snapshot speed than this racer's current Speed.
                    if (gap < Fix.Zero && gap >= F(-3, 1) && snap[k].Item3 > r.Speed) return true;
                }
            return false;
        }

        /// <summary>How many rivals are within three units on the same path.</summary>
        private int NearCount(Racer r, (Fix, Fix, Fix, int, bool, bool)[] snap)
        {
            int n = 0;
            // Counts rivals in both directions, with the 3-unit limit inclusive; finished racers
            // and other paths are excluded.
            for (int k = 0; k < snap.Length; k++)
                if (k != r.Index && !snap[k].Item6 && snap[k].Item4 == r.Segment && snap[k].Item5 == r.OnAlt
                    && Fix.Abs(snap[k].Item1 - r.Pos) <= F(3, 1)) n++;
            return n;
        }

        /// <summary>
        /// How many close rivals started a spurt within the last second.
        /// </summary>
        private int SpurtsNear(Racer r, (Fix, Fix, Fix, int, bool, bool)[] snap)
        {
            int n = 0;
            // Uses the same closeness test as NearCount, but reads the spurt start from the live
            // racer rather than the snapshot.
            for (int k = 0; k < snap.Length; k++)
                if (k != r.Index && !snap[k].Item6 && snap[k].Item4 == r.Segment && snap[k].Item5 == r.OnAlt
                    && Fix.Abs(snap[k].Item1 - r.Pos) <= F(3, 1) && _racers[k].SpurtStart >= _tick - TicksPerSecond) n++;
            return n;
        }

        private bool Legal(Racer r, MoveInfo m, Segment seg, SegmentKind kind, (Fix, Fix, Fix, int, bool, bool)[] snap, out int target)
        {
            // Families that need no target leave it at -1.
            target = -1;
            switch (m.Family)
            {
                case MoveFamily.Weather:
                    // A weather move needs a weather that is not already active and that the racer
                    // likes.
                    if (_weather == m.Weather || !LikesWeather(r, m.Weather)) return false;
                    break;
                case MoveFamily.Drain:
                    // A sleeper note targets a sleeping rival; other drains take the nearest rival
                    // from 3 behind to 6 ahead.
                    if (m.Note == "sleeper") { target = Sleeper(r, snap); if (target < 0) return false; }
                    else { target = Nearest(r, snap, F(-3, 1), F(6, 1), false); if (target < 0) return false; }
                    break;
                case MoveFamily.Slow:
                    // The "blows away" note targets a racer on the tail. Other slows need the
                    // nearest rival 1 to 10 ahead, and the bind must fit it.
                    if (m.Note == "blows away") { target = OnTail(r, snap); if (target < 0) return false; }
                    else { target = Nearest(r, snap, F(1, 1), F(10, 1), false); if (target < 0 || !BindFits(m, target)) return false; }
                    break;
                case MoveFamily.Status:
                    target = Nearest(r, snap, F(1, 1), F(12, 1), true); if (target < 0) return false;
                    break;
                case MoveFamily.Strike:
                    target = StrikeTarget(r, m, snap); if (target < 0) return false;
                    break;
                case MoveFamily.Traverse:
                    // Traverse, Guard, Trick, Flavor and Terrain return their own check directly
                    // and never set a target.
                    return TraverseFits(r, m, seg, kind);
                case MoveFamily.Guard:
                    // New-style guards need a free slot, and endure needs no endure already armed.
                    // Other guards need zero charges left.
                    return PaybackMove.IsNewGuard(m) ? GuardFree(r, m)
                        : m.Note == "endure" ? !r.EndureArmed
                        : r.GuardCharges == 0;
                case MoveFamily.Comeback:
                    // Bide is legal only when no bide is running; other comeback moves fall
                    // through as legal.
                    if (m.Note == "bide") return r.Bide == null;
                    break;
                case MoveFamily.Dash:
                    // Blink needs an open lane; other dashes are always legal.
                    if (m.Note == "blink") return OpenLane(r, snap) != null;
                    break;
                case MoveFamily.Trick:
                    return r.Trick == null && Calls(r, m, snap) != null;
                case MoveFamily.Flavor:
                    // The flavour move is legal only until its splash has been shown.
                    return !r.SplashShown;
                case MoveFamily.Terrain:
                    return CanLay(r, m);
            }
            // Families not named above, and cases that break out of the switch, count as legal.
            return true;
        }
    }
}
