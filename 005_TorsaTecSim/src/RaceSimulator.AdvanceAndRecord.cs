/*
 * Moves each racer along the course and records the race tick by tick. ApplyPack, ApplyDuel and
 * ApplyDefending change a racer's speed and stamina drain by reading a snapshot that holds each
 * racer's position, lane, speed, segment and fork flag. Advance then turns the resulting distance
 * into segment progress, lane drift, segment entries and finish times. TickTimers counts down
 * per-racer timers and rolls hazard slips, while UpdateRanks and UpdateWeather keep race-wide
 * state. Record writes a frame after WatchEffects has opened, extended or closed the logged spans
 * of timed effects, which Logged links to _spans by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Sim
{
    public static partial class RaceSimulator
    {

        private sealed partial class Simulation
        {
            /// <summary>
            /// Adjusts speed and drain for pack racing. The racer first drafts behind racers just
            /// ahead on the same segment and path. If the nearest racer straight in front is
            /// slower, speed is capped through BoxCost and the racer may steer round it. Any
            /// blocker still in the way goes to ApplyBoxEscape. Snapshot entries and _racers share
            /// one index, so snap must hold one entry per racer in _racers order.
            /// </summary>
            private void ApplyPack(Racer r, (Fix,Fix,Fix,int,bool,bool)[] snap,
                ref Fix speed, ref Fix drain)
            {
                int best = -1, foeAhead = -1;
                // bestGap starts at 1000 but only gaps under 2 are accepted, so it only seeds the
                // nearest search. slowest keeps the pre-draft speed unless a blocker is found.
                Fix bestGap = F(1000, 1), slowest = speed;
                bool inDraft = false, pulled = false;
                Fix paySpeed = Fix.One, payDrain = Fix.One;
                // The cooldown drops once per call here, so the 160 set below counts calls of this
                // method.
                if (r.TemperCooldown > 0) r.TemperCooldown--;
                for (int o = 0; o < snap.Length; o++)
                {
                    // A racer never drafts or blocks itself, and entries flagged in the sixth
                    // field are skipped.
                    if (o == r.Index || snap[o].Item6) continue;
                    bool sameLine = snap[o].Item4 == r.Segment && snap[o].Item5 == r.OnAlt;
                    if (!sameLine) continue;
                    Fix gap = snap[o].Item1 - r.Pos;
                    Fix laneGap = Fix.Abs(snap[o].Item2 - r.Lane);
                    // The draft window is more than 0.5 and less than DraftRange ahead, within 1.5
                    // lanes. Every leader in the window counts, so two leaders multiply both their
                    // DraftedSpeed and DraftedDrain into the pay factors.
                    if (gap > F(5, 10) && gap < F(_tune.Pack.DraftRange, 1)
                        && laneGap < F(15, 10) && !Unmarked(o))
                    {
                        inDraft = true;
                        // A chase-only racer is pulled only by its lock target. While BlownUntil
                        // is later than the tick, pulled is reset after every match, so the pull
                        // bonus is lost but the pay factors still apply.
                        pulled |= !r.ChaseOnly || o == r.LockTarget;
                        if (r.BlownUntil > _tick) pulled = false;
                        _racers[o].Drafted++;
                        // _slips is a flat square matrix with the follower as row and the leader
                        // as column. For example, with 8 racers, racer 2 behind racer 5 sets index
                        // 21.
                        if (_slips != null) _slips[r.Index * snap.Length + o] = true;
                        paySpeed *= _racers[o].DraftedSpeed;
                        payDrain *= _racers[o].DraftedDrain;
                    }
                    // Anyone on the same line close enough ahead to force a
                    // lane decision.
                    if (gap > Fix.Zero && gap < F(2, 1) && laneGap < Fix.One
                        && gap < bestGap) { best = o; bestGap = gap; }
                }
                // Drafting is applied before the blocker check, so the blocker is compared against
                // the drafted speed.
                Draft(r, inDraft, pulled, paySpeed, payDrain, ref speed, ref drain);
                // Only a strictly slower blocker matters. One at equal or higher speed leaves
                // speed and lane alone.
                if (best >= 0 && snap[best].Item3 < speed)
                {
                    slowest = speed;
                    // The cap is the higher of 0.1 above the blocker's speed and the BlockHold
                    // share of current speed. For example, blocker 10, speed 12 and BlockHold 0.9
                    // give max(10.1, 10.8) = 10.8.
                    Fix floor = Fix.Max(snap[best].Item3 + F(1, 10), speed * BlockHold(r));
                    // Slips is told whether the cap lies below the uncapped speed, and ClauseBox
                    // is zeroed before BoxCost runs.
                    if (r.ClauseSlip > 0 && Slips(r, best, floor < slowest))
                        r.ClauseBox = Fix.Zero;
                    speed = BoxCost(r, slowest, floor);
                    // A racer that holds its lane makes no move, and the blocker goes straight to
                    // box escape.
                    if (HoldsLane(r)) foeAhead = best;
                    else if (r.TargetLane == r.Lane)
                    {
                        // A new lane is sought only when no lane change is under way. The
                        // candidates are one lane either side, with inside taken in the RailDir
                        // direction.
                        Fix outside = r.Lane - Fix.FromInt(RailDir(r.Segment));
                        Fix inside = r.Lane + Fix.FromInt(RailDir(r.Segment));
                        var sight = Sight(r);
                        // With racecraft on, the side with at least as much Room wins, and ties go
                        // inside. Otherwise a coin flip from the racer's own generator decides.
                        bool preferInside = _rules.Racecraft
                            ? Room(r, inside, snap, sight) >= Room(r, outside, snap, sight)
                            : r.Rng.Next(2) == 0;
                        // PickLane gives the lane to move to, or null when it finds no gap at the
                        // GapScale scale (1 when GapScale gives null). Null leaves the racer
                        // boxed, and the blocker is passed on to box escape.
                        Fix? wait = PickLane(GapScale(r) ?? Fix.One, r, snap, preferInside, inside, outside);
                        if (wait != null)
                        {
                            // A found gap is taken only when GapWaits does not hold the racer
                            // back.
                            if (!GapWaits(r)) r.TargetLane = wait.Value;
                        }
                        else foeAhead = best;
                        // Ranks are zero-based, so these events fire only for the top six, at most
                        // once per 160 calls. room rechecks at scale 1, so a bold racer's dive is
                        // one into a gap that only its own scale found.
                        if (r.Temper.Power != 0 && r.TemperCooldown == 0 && r.Rank <= 5)
                        {
                            bool diving = wait != null;
                            bool room = PickLane(Fix.One, r, snap, preferInside, inside, outside) != null;
                            if (r.Temper.Power > 0 && diving && !room)
                            {
                                r.TemperCooldown = 160;
                                AddEvent(RaceEventKind.Temperament, r.Index,
                                    Line("event.temperament.dive", NatureArg(r),
                                         Who(r, "racer")),
                                    "temperament:dive", best);
                            }
                            // The cautious one holds the line even where a
                            // plain gap is there to take.
                            else if (r.Temper.Power < 0 && !diving && room)
                            {
                                r.TemperCooldown = 160;
                                AddEvent(RaceEventKind.Temperament, r.Index,
                                    Line("event.temperament.wait", NatureArg(r),
                                         Who(r, "racer")),
                                    "temperament:wait", best);
                            }
                        }
                    }
                }
                // foeAhead is set only when the racer holds its lane or found no gap. Otherwise it
                // stays -1.
                if (_rules.BoxEscape) ApplyBoxEscape(r, foeAhead, slowest, snap, ref speed, ref drain);
            }
            /// <summary>
            /// The nearest other racer on the same path within 3 units becomes the duel foe,
            /// whether ahead or behind and on any segment. With no foe, speed is unchanged.
            /// </summary>
            private void ApplyDuel(Racer r, (Fix, Fix, Fix, int, bool, bool)[] snap, ref Fix speed)
            {
                int foe = -1;
                Fix d = F(3, 1);
                for (int o = 0; o < snap.Length; o++)
                {
                    if (o == r.Index || snap[o].Item6 || snap[o].Item5 != r.OnAlt
                        || Ignores(r, o)) continue;
                    Fix gap = Fix.Abs(snap[o].Item1 - r.Pos);
                    if (gap < d) { d = gap; foe = o; }
                }
                if (foe < 0) return;
                // Guts shifts speed by up to 1.5% either way around 0.5: SGuts 1 gives ×1.015 and
                // SGuts 0 gives ×0.985.
                speed *= Fix.One + F(3, 100) * (r.SGuts - Fix.Half);
                // A positive temperament always applies, but a negative one only when DuelHold is
                // off. The factor is Power × Duel per mille; for example, Power 2 and Duel 10 give
                // ×1.02.
                if (r.Temper.Power != 0 && (r.Temper.Power >= 0 || !r.DuelHold))
                    speed *= Fix.One + F(r.Temper.Power * _tune.Temperament.Duel, 1000);
                if (_rules.TypeDuels)
                {
                    var other = _racers[foe];
                    // chart is the best factor among the racer's own types against the foe's
                    // types. 200 or more gives ×1.025, 50 or less gives ×0.975, and values between
                    // change nothing.
                    int chart = r.Species.Types.Max(t => _pack.TypeChart.Factor(t, other.Species.Types));
                    if (chart >= 200) speed *= F(1025, 1000);
                    else if (chart <= 50) speed *= F(975, 1000);
                }
            }
            /// <summary>
            /// Moves the racer along its segment and lane, crossing into later segments as needed,
            /// and maps segment progress onto course position. PrevPos must still hold the earlier
            /// position for the finish-time interpolation.
            /// </summary>
            private void Advance(Racer r, Fix advance)
            {
                r.SegProgress += advance;
                // An active shove takes over lane handling. Otherwise a target lane that HeldBack
                // refuses is cancelled.
                if (r.PushLeft > Fix.Zero) Shoved(r);
                else if (HeldBack(r, r.TargetLane)) r.TargetLane = r.Lane;
                // The lane moves at most 0.075 per call, scaled by ClauseShift. A ClauseShift of
                // zero freezes the lane by cancelling the target.
                Fix maxLaneStep = F(75, 1000);
                if (r.ClauseShift != Fix.One)
                {
                    if (r.ClauseShift == Fix.Zero) r.TargetLane = r.Lane;
                    maxLaneStep *= r.ClauseShift;
                }
                r.Lane += Fix.Clamp(r.TargetLane - r.Lane, -maxLaneStep, maxLaneStep);
                // Any lane gap left under 0.01 is closed at once.
                if (Fix.Abs(r.TargetLane - r.Lane) < F(1, 100)) r.Lane = r.TargetLane;
                // Loops because one advance can pass more than one segment. A segment's length
                // depends on whether the racer is on its fork.
                while (true)
                {
                    var seg = _course.Segments[r.Segment];
                    Fix length = Fix.FromInt(r.OnAlt && seg.Fork != null
                        ? seg.Fork.Length : seg.Length);
                    // The final segment is never left, so progress may run past its length and Pos
                    // past _total.
                    if (r.SegProgress < length || r.Segment == _course.Segments.Length - 1)
                    {
                        Fix segLength = Fix.FromInt(seg.Length);
                        // Fork progress is scaled onto the main segment length so Pos stays on one
                        // axis. For example, a fork of 80 beside a segment of 100 maps progress 40
                        // to 50 past the segment start.
                        r.Pos = _segStart[r.Segment]
                            + (length == segLength ? r.SegProgress : r.SegProgress * segLength / length);
                        break;
                    }
                    // The overflow carries into the next segment, so no distance is lost. Segment
                    // is incremented before EnterSegment because that method reads the segment
                    // just left at Segment - 1.
                    Fix carry = r.SegProgress - length;
                    r.Segment++;
                    r.SegProgress = carry;
                    EnterSegment(r, _course.Segments[r.Segment]);
                }
                if (!r.Finished && r.Pos >= _total)
                {
                    r.Finished = true;
                    Fix step = r.Pos - r.PrevPos;
                    Fix wanted = _total - r.PrevPos;
                    // The finish is interpolated within the tick. For example, PrevPos 995, Pos
                    // 1005 and _total 1000 give frac 0.5, so at tick 100 the time is 99.5 ticks
                    // over TicksPerSecond. A zero step counts the whole tick.
                    Fix frac = step > Fix.Zero ? wanted / step : Fix.One;
                    r.FinishTime = (Fix.FromInt(_tick - 1) + frac) / TicksPerSecond;
                    _crossed.Add(r);
                }
            }
            /// <summary>
            /// Runs on each segment entry. It records the kind of segment just left and where,
            /// decides the fork path, raises the announcements and corner skills the rules enable,
            /// and handles Berry and Focus segments.
            /// </summary>
            private void EnterSegment(Racer r, Segment seg)
            {
                var left = CurrentKind(r, _course.Segments[r.Segment - 1]);
                r.LeftKind = left;
                // LeftAt is indexed by segment kind and stores the index of the segment entered at
                // the moment that kind was left.
                r.LeftAt[(int)left] = r.Segment;
                r.JustEntered = true;
                // OnAlt is recomputed on every entry, so it is true only on a segment whose own
                // fork requirement the racer meets.
                r.OnAlt = seg.Fork != null && Qualifies(r, seg.Fork.Requires);
                if (CurrentKind(r, seg) == SegmentKind.Climb) r.JustEnteredClimb = true;
                if (_rules.Corners) AnnounceBend(r, seg);
                if (CornerSkillsOn) TryCornerSkill(r, seg);
                if (_rules.Terrains) AnnounceTerrain(r, seg);
                if (r.OnAlt)
                {
                    var path = seg.Fork!;
                    AddEvent(RaceEventKind.Fork, r.Index,
                        string.IsNullOrEmpty(path.Label)
                            ? Line("event.fork.takes-shortcut", Who(r, "racer"))
                            : Line("event.fork.takes", Who(r, "racer"), LabelArg(path.Label)));
                }
                switch (seg.Kind)
                {
                    case SegmentKind.Berry:
                        EnterBerry(r);
                        break;
                    case SegmentKind.Focus:
                        // Chance is 0.45 plus 0.45 × SFocus, plus 0.05 for psychic and the item
                        // Amount as a percent for WiseGlasses. For example, SFocus 0.5 with
                        // psychic and no item gives 0.725. A miss costs a 1.5-second stumble
                        // instead of a 40-tick burst.
                        var chance = F(45, 100) + F(45, 100) * r.SFocus
                            + (HasType(r, "psychic")
                                ? F(5, 100) : Fix.Zero)
                            + (_rules.HeldItems
                                && r.Item?.Effect == ItemEffect.WiseGlasses
                                    ? F(r.Item.Amount, 100) : Fix.Zero);
                        if (r.Rng.Chance(chance))
                        {
                            r.BurstTicks = 40;
                            AddEvent(RaceEventKind.Focus, r.Index,
                                Line("event.focus.reads-puzzle", Who(r, "racer")));
                        }
                        else Stumble(r, F(15, 10), "event.stumble.puzzle");
                        break;
                }
            }
            /// <summary>
            /// A stumble is escaped, in order, by a guard, a stumble shield (used up once) or
            /// Removed. StumbleTicks is set outright, so a new stumble replaces any time left
            /// rather than adding to it.
            /// </summary>
            private void Stumble(Racer r, Fix seconds, string what, int by = -1)
            {
                if (_rules.Moves && TryGuard(r, null)) return;
                if (r.StumbleShield)
                {
                    // A shrug replaces the trip.
                    r.StumbleShield = false;
                    AddEvent(RaceEventKind.Ability, r.Index,
                        Line("event.stumble.shrug", Who(r, "racer"),
                             AbilityArg(r.Ability, "ability")),
                        "ability:" + r.Ability.Key);
                    return;
                }
                if (Removed(r, MomentKind.Stumble, StumbleSource(what), by)) return;
                if (_reactive && ReactAmount(r, ReactionEffect.ShortStumble) > 0)
                {
                    // ShortStumble is a percent cut; for example, 1.5 s with 40 becomes 0.9 s
                    // before flooring to ticks.
                    seconds *= Fix.One - F(ReactAmount(r, ReactionEffect.ShortStumble), 100);
                    Moment(r, "stumble", Line("event.moment.straight-up",
                        Who(r, "racer"), AbilityArg(r.Ability, "ability")), 5);
                }
                r.StumbleTicks = (seconds * TicksPerSecond).Floor;
                AddEvent(RaceEventKind.Stumble, r.Index, Line(what, Who(r, "racer")));
                React(r, ReactionTrigger.Stumble);
            }
            /// <summary>
            /// Takes one tick off each racer timer and runs the per-rule timer hooks. Once per
            /// simulated second it may roll a hazard slip, and it ends with Trip when a trip
            /// generator exists.
            /// </summary>
            private void TickTimers(Racer r)
            {
                if (r.StumbleTicks > 0) r.StumbleTicks--;
                if (r.BurstTicks > 0) r.BurstTicks--;
                if (r.QuickClawTicks > 0) r.QuickClawTicks--;
                // When the eat timer runs out, a tasting just ends without stamping AteTick. A
                // real meal stamps AteTick, and a berry eaten at a tree is then settled by
                // BerryEatenAtTree.
                if (r.EatTicks > 0 && --r.EatTicks == 0)
                {
                    if (r.Tasting) r.Tasting = false;
                    else r.AteTick = _tick;
                    if (r.BerryEating)
                    {
                        r.BerryEating = false;
                        BerryEatenAtTree(r);
                    }
                }
                if (r.BerryQuick > 0) r.BerryQuick--;
                if (r.ObstacleTicks > 0) r.ObstacleTicks--;
                if (r.BumpSlows.Count > 0) TickBumps(r);
                if (_rules.Signatures) TickSignature(r);
                if (_rules.Skills) TickSkills(r);
                if (r.UnburdenTicks > 0) r.UnburdenTicks--;
                if (_rules.Moves) TickMoveTimers(r);
                if (_rules.HeldItems) TickItems(r);
                if (_rules.Terrains) TickTerrain(r);
                if (CornerSkillsOn) TickCornerSkill(r);
                // The slip roll happens only on whole-second ticks, and not for a finished or
                // already stumbling racer.
                if (_tick % TicksPerSecond == 0 && !r.Finished && r.StumbleTicks == 0)
                {
                    var seg = _course.Segments[r.Segment];
                    if (seg.Kind == SegmentKind.Hazard
                        && seg.Hazard is Hazard.Ice or Hazard.Mud
                        && !IgnoresHazard(r, seg.Hazard, true))
                    {
                        // The base chance is 0.06 × (1.2 − SFocus): SFocus 0 gives 7.2% and SFocus
                        // 1 gives 1.2%. Corners add half of BendOf as a factor, and ClauseWade
                        // scales per mille, with 1000 meaning unchanged.
                        Fix chance = F(6, 100) * (F(12, 10) - r.SFocus);
                        if (_rules.Corners) chance *= Fix.One + F(BendOf(r, seg), 2);
                        if (r.ClauseWade != 1000) chance *= F(r.ClauseWade, 1000);
                        // An immune racer logs the immunity instead of rolling.
                        if (ReactImmune(r, "slip"))
                            ImmuneMoment(r, "slip", null);
                        else if (r.Rng.Chance(chance))
                            Stumble(r, Fix.One, seg.Hazard == Hazard.Ice
                                ? "event.stumble.ice" : "event.stumble.mud");
                    }
                }
                if (r.TripRng is not null) Trip(r);
            }
            /// <summary>
            /// Reads a fork requirement written as kind:value. Grade kinds pass when the racer's
            /// grade is at most the parsed one. route accepts only air or phase, type checks the
            /// racer's types, and any other kind fails.
            /// </summary>
            private bool Qualifies(Racer r, string requires)
            {
                var part = requires.Split(':');
                return part[0] switch
                {
                    "fly" => r.Grades.Fly <= Grades.Parse(part[1]),
                    "swim" => r.Grades.Swim <= Grades.Parse(part[1]),
                    "climb" => r.Grades.Climb <= Grades.Parse(part[1]),
                    "route" => part[1] switch
                    {
                        "air" => r.Species.Route == RouteType.Air,
                        "phase" => r.Species.Route == RouteType.Phase,
                        _ => false,
                    },
                    "type" => HasType(r, part[1]),
                    _ => false
                };
            }
            /// <summary>
            /// Weather triggers go by the leading racer's position, and a zero threshold switches a
            /// trigger off. Setter weather reverts to _baseWeather past _setterUntil, and the
            /// one-time shift to _shiftTo fires past _shiftAt. If both happen in one call the shift
            /// wins, and a single event is raised only when the result differs.
            /// </summary>
            private void UpdateWeather()
            {
                Fix lead = _racers.Max(r => r.Pos);
                var before = _weather;
                if (_setterUntil > Fix.Zero && lead >= _setterUntil)
                {
                    _setterUntil = Fix.Zero;
                    _weather = _baseWeather;
                }
                if (!_shifted && _shiftAt > Fix.Zero && lead >= _shiftAt)
                {
                    _shifted = true;
                    _weather = _shiftTo;
                }
                if (_weather != before)
                    AddEvent(RaceEventKind.WeatherChange, -1,
                        Line("event.weather.turns", WeatherArg(_weather)));
            }
            /// <summary>
            /// Finished racers come before unfinished ones and are ordered by earlier time.
            /// Unfinished racers are ordered by greater position, negated so smaller is better, and
            /// ties go to the lower index. No two racers compare equal, so ranks are deterministic.
            /// </summary>
            private static bool Ahead(Racer a, Racer b)
            {
                if (a.Finished != b.Finished) return a.Finished;
                Fix fa = a.Finished ? a.FinishTime : -a.Pos;
                Fix fb = b.Finished ? b.FinishTime : -b.Pos;
                return fa != fb ? fa < fb : a.Index < b.Index;
            }
            private void UpdateRanks()
            {
                // The order array persists across ticks and starts from last tick's ordering, so
                // insertion sort usually moves few entries. Ranks are zero-based.
                var order = _order ?? (_order = (Racer[])_racers.Clone());
                for (int i = 1; i < order.Length; i++)
                {
                    var key = order[i];
                    int j = i - 1;
                    while (j >= 0 && Ahead(key, order[j])) { order[j + 1] = order[j]; j--; }
                    order[j + 1] = key;
                }
                for (int i = 0; i < order.Length; i++) order[i].Rank = i;
                // RankHistory is a ring of TicksPerSecond slots indexed by tick modulo
                // TicksPerSecond. Reading a slot before overwriting it gives the rank exactly one
                // second earlier, and during the first second the current rank stands in.
                int second = _tick % TicksPerSecond;
                foreach (var r in _racers)
                {
                    r.RankSecondAgo = _tick <= TicksPerSecond ? r.Rank : r.RankHistory[second];
                    r.RankHistory[second] = r.Rank;
                }
                int candidate = order[0].Index;
                if (candidate == _leaderCandidate) _leaderHold++;
                else { _leaderCandidate = candidate; _leaderHold = 0; }
                // A new leader is declared only after the same racer has topped the order for
                // 10 ticks running, so brief swaps at the front raise no event. The
                // first leader is set silently, since _leader starts below zero.
                if (_leaderHold == 10 && candidate != _leader && !order[0].Finished)
                {
                    // Because the check is for equality with 10, a declaration fires once per
                    // streak.
                    if (_leader >= 0)
                        AddEvent(RaceEventKind.LeadChange, candidate,
                            Line("event.lead.taken", Who(_racers[candidate], "racer")));
                    _leader = candidate;
                }
            }
            /// <summary>
            /// Updates effect spans first, then appends one frame holding every racer's state for
            /// this tick.
            /// </summary>
            private void Record()
            {
                WatchEffects();
                var racers = new RacerFrame[_racers.Length];
                for (int i = 0; i < _racers.Length; i++)
                {
                    var r = _racers[i];
                    // Stamina is stored as a whole percent clamped to 0 to 100; for example, 37.5
                    // of 50 becomes 75. The obstacle flag is set only while an obstacle timer runs
                    // with a multiplier under 0.5.
                    racers[i] = new RacerFrame(
                        r.Pos,
                        r.Lane,
                        r.Speed,
                        (short)r.Segment,
                        r.OnAlt,
                        r.Action,
                        (byte)Math.Clamp((r.Stamina * 100 / r.StaminaMax).Floor, 0, 100),
                        (byte)r.Rank,
                        r.ObstacleTicks > 0 && r.ObstacleMul < F(50, 100),
                        FrameStatus(r));
                }
                _frames.Add(new Frame(_tick, _weather, racers));
            }

            /// <summary>
            /// The condition a racer shows, sleep first, then drowsiness,
            /// then its status.
            /// </summary>
            private static RacerStatus FrameStatus(Racer r)
            {
                if (r.SleepTicks > 0) return RacerStatus.Sleep;
                if (r.DrowsyTicks > 0) return RacerStatus.Drowsy;
                return r.Status switch
                {
                    StatusCondition.Poison => RacerStatus.Poison,
                    StatusCondition.Burn => RacerStatus.Burn,
                    StatusCondition.Paralysis => RacerStatus.Paralysis,
                    StatusCondition.Confusion => RacerStatus.Confused,
                    StatusCondition.Freeze => RacerStatus.Frozen,
                    _ => RacerStatus.None,
                };
            }
            private static string Name(Racer r) => r.Species.Name;

            /// <summary>
            /// Handles lane covering. A racer being checked loses Check per mille of speed while
            /// its timer runs. A covering racer gains speed and drain and makes no new attempt.
            /// Otherwise a racer may try to cover a faster chaser closing on an adjacent lane.
            /// </summary>
            private void ApplyDefending(Racer r,
                (Fix, Fix, Fix, int, bool, bool)[] snap,
                ref Fix speed, ref Fix drain)
            {
                DefendingTuning a = _tune.Defending;
                if (r.CheckedTicks > 0)
                {
                    r.CheckedTicks--;
                    speed *= Fix.One - F(a.Check, 1000);
                }
                if (r.DefendTicks > 0)
                {
                    r.DefendTicks--;
                    speed *= Fix.One + F(a.Speed, 1000) + F(a.SpeedGuts, 1000) * r.SGuts;
                    drain *= Fix.One + F(a.Drain, 1000);
                    return;
                }
                // ClauseCovers true forces eligibility and false forbids it. When unset, a racer
                // qualifies only while ranked under Places and before its first read, since
                // DefendRead is set below and never cleared here.
                if (!(r.ClauseCovers == true
                    || (r.ClauseCovers != false
                        && !r.DefendRead
                        && r.Rank < a.Places))) return;
                // No attempt is made while exhausted, mid lane change or holding lane.
                if (r.Exhausted || r.TargetLane != r.Lane) return;
                if (HoldsLane(r)) return;
                int foe = -1;
                Fix best = F(a.Range, 1);
                for (int o = 0; o < snap.Length; o++)
                {
                    if (o == r.Index || snap[o].Item6) continue;
                    if (snap[o].Item4 != r.Segment || snap[o].Item5 != r.OnAlt
                        || _racers[o].ClauseCovered == false)
                        continue;
                    if (Ignores(r, o)) continue;
                    Fix gap = r.Pos - snap[o].Item1;
                    Fix side = Fix.Abs(snap[o].Item2 - r.Lane);
                    // A foe must be more than 1 and under Range behind, between half a lane and
                    // one and a half lanes aside, and faster in the snapshot. The closest such
                    // racer wins.
                    if (gap > Fix.One && gap < best && side >= F(1, 2) && side <= F(3, 2)
                        && snap[o].Item3 > snap[r.Index].Item3) { foe = o; best = gap; }
                }
                if (foe < 0) return;
                r.DefendRead = true;
                // Cover moves one lane toward the foe's side, and a cover lane outside 0 to
                // OuterLane is dropped.
                Fix cover = snap[foe].Item2 > r.Lane ? r.Lane + Fix.One
                    : snap[foe].Item2 < r.Lane ? r.Lane - Fix.One
                    : r.Lane + Fix.FromInt(RailDir(r.Segment));
                if (cover < Fix.Zero || cover > F(OuterLane, 1)) return;
                // Any other racer from 1.5 behind to 3 ahead and within a lane of the cover lane
                // stops the move.
                for (int o = 0; o < snap.Length; o++)
                {
                    if (o == r.Index || o == foe || snap[o].Item6
                        || snap[o].Item4 != r.Segment || snap[o].Item5 != r.OnAlt) continue;
                    Fix gap = snap[o].Item1 - r.Pos;
                    if (gap > F(-3, 2) && gap < F(3, 1)
                        && Fix.Abs(snap[o].Item2 - cover) < Fix.One) return;
                }
                // Odds are Chance plus ChanceGuts × SGuts, per mille and capped at 1; for example,
                // 300 and 200 with SGuts 0.5 give 0.4. Rookies below 1000 savvy lose a share by
                // Rookie, and temperament stamina scales the result, again capped at 1.
                Fix odds = Fix.Min(Fix.One, F(a.Chance, 1000) + F(a.ChanceGuts, 1000) * r.SGuts);
                if (r.Savvy < 1000) odds *= Fix.One - (Fix.One - F(_tune.Savvy.Cover, 100)) * r.Rookie;
                if (r.Temper.Stamina != 0)
                    odds = Fix.Min(Fix.One, odds * (Fix.One + F(r.Temper.Stamina * _tune.Temperament.Cover, 100)));
                bool mustBlock = r.ClauseCovers == true;
                // The roll uses a generator derived from the setup seed and racer index, not
                // r.Rng, so it takes none of the racer's own draws. No roll is made when the
                // clause forces cover. DefendRead was already set, so a failed roll still spends
                // the read.
                if (!mustBlock && !Rng.Derive(_setup.Seed, HairpinStream + (ulong)r.Index).Chance(odds))
                    return;
                r.TargetLane = cover;
                r.DefendTicks = a.Seconds * TicksPerSecond;
                _racers[foe].CheckedTicks = a.CheckSeconds * TicksPerSecond;
                AddEvent(RaceEventKind.Defending, r.Index,
                    Line("event.defending.cover", Who(r, "racer"), Who(_racers[foe], "target")),
                    "defending:cover", foe);
            }
            /// <summary>
            /// Drafting records the draft window even when the pull bonus is denied. The percent
            /// pull bonus needs pulled and a clause that does not forbid it, while the leaders' pay
            /// factors apply either way.
            /// </summary>
            private void Draft(Racer r, bool drafting, bool pulled,
                Fix paySpeed, Fix payDrain, ref Fix speed, ref Fix drain)
            {
                r.Drafting = drafting;
                if (pulled && r.ClauseDrafts != false)
                {
                    drain *= F(_tune.Pack.DraftDrain, 100);
                    speed *= F(_tune.Pack.DraftSpeed, 100);
                }
                if (paySpeed != Fix.One) speed *= paySpeed;
                if (payDrain != Fix.One) drain *= payDrain;
            }

            /// <summary>
            /// Appends one span for a timed effect and sets it there, so the
            /// record names what the effect did rather than that it did one.
            /// </summary>
            private TimedEffect Logged(Racer on, TimedEffect e, string source,
                int by, string key = null, bool later = false)
            {
                // The span index is stored both in the racer's open list and on the effect, so See
                // and WatchTimed can find it each tick. End starts Ticks after now and is revised
                // by See.
                _spans.Add(new Span
                {
                    Racer = on.Index, By = by, Start = _tick,
                    Added = _tick, End = _tick + e.Ticks, Ticks = e.Ticks,
                    Key = key ?? KeyOf(e), Source = source, Later = later
                });
                on.OpenSpans.Add(_spans.Count - 1);
                e.Span = _spans.Count - 1;
                return e;
            }

            /// <summary>
            /// The move whose speed is being picked, or nothing outside move
            /// selection.
            /// </summary>
            private string MoveSource => _usingMove == null ? "" : "move:" + _usingMove;

            /// <summary>
            /// What an effect comes to, read off what it changes: the speed it
            /// adds or cuts first, then the stamina it saves or drains.
            /// </summary>
            private static string KeyOf(TimedEffect e) =>
                e.Speed > Fix.One ? "speed-up"
                : e.Speed < Fix.One ? "slowed"
                : e.Drain < Fix.One ? "saving"
                : e.Drain > Fix.One ? "draining" : "speed-up";

            /// <summary>What set a counter on a racer, and who.</summary>
            private static void Cause(Racer r, string key, string source, int by)
            {
                (r.Causes ??= new()) [key] = (source, by);
            }

            /// <summary>
            /// Gives null when the racer has no cause map or nothing is stored under key.
            /// </summary>
            private static (string, int)? CauseOf(Racer r, string key) =>
                r.Causes != null && r.Causes.TryGetValue(key, out var c) ? c : null;

            /// <summary>
            /// How much a counter still says: its seconds for whatever runs one,
            /// its charges for what holds up to so many, zero when clear.
            /// </summary>
            private int CounterLeft(Racer r, int c) => c switch
            {
                0 => r.Status == StatusCondition.Poison ? r.StatusTicks : 0,
                1 => r.Status == StatusCondition.Burn ? r.StatusTicks : 0,
                2 => r.Status == StatusCondition.Paralysis ? r.StatusTicks : 0,
                3 => r.Status == StatusCondition.Confusion ? r.StatusTicks : 0,
                4 => r.DrowsyTicks,
                5 => r.SleepTicks,
                6 => r.FiredUpTicks,
                7 => r.GuardCharges > 0 ? UntilUsed : 0,
                8 => r.EndureArmed ? UntilUsed : 0,
                9 => r.EnduringTicks,
                10 => r.Item != null ? r.ItemSpeedTicks : 0,
                11 => r.QuickClawTicks,
                12 => r.UnburdenTicks,
                13 => Math.Max(0, r.LineLostUntil - _tick),
                14 => Math.Max(0, r.CalmUntil - _tick),
                15 => Math.Max(0, r.HeldUntil - _tick),
                16 => r.BalloonUp ? UntilUsed : 0,
                17 => r.Status == StatusCondition.Freeze ? r.StatusTicks : 0,
                18 => Math.Max(0, r.ScreenUntil - _tick),
                19 => Math.Max(0, r.EvasiveUntil - _tick),
                20 => r.DecoyCharges > 0 ? UntilUsed : 0,
                21 => r.CounterArmed ? UntilUsed : 0,
                22 => r.RageLeft > 0 ? UntilUsed : 0,
                23 => r.Bide != null ? Math.Max(0, r.BideUntil - _tick) : 0,
                _ => 0,
            };

            /// <summary>
            /// The cause stored against a standing counter: the held item's and
            /// the ability's own counters name them directly, and a counter
            /// with nothing logged gives none.
            /// </summary>
            private (string, int) CounterCause(Racer r, int c)
            {
                string key = CounterKeys[c];
                // The item's counters, 10, 11 and 16, and 12 name their cause directly.
                // The rest come from the Causes map, or from an empty source with by set to -1.
                if (c is 10 or 11 or 16)
                    return ("item:" + r.Item?.Key, r.Index);
                if (c == 12) return ("ability:" + r.Ability.Key, r.Index);
                return CauseOf(r, key) ?? ("", -1);
            }

            /// <summary>Reads every racer's effects and counters for this tick.</summary>
            private void WatchEffects()
            {
                foreach (var r in _racers)
                {
                    if (r.OpenSpans.Count > 0) WatchTimed(r);
                    WatchCounters(r);
                }
            }

            /// <summary>
            /// Marks each span whose effect is still listed, then closes every open span not seen
            /// this tick, ending it by the next tick. A Later span never seen stays open until the
            /// racer finishes, then closes flagged Dropped. Finished racers' lists are not read, so
            /// their other spans close.
            /// </summary>
            private void WatchTimed(Racer r)
            {
                if (!r.Finished)
                {
                    See(r, r.Effects);
                    See(r, r.ReactEffects);
                    See(r, r.BumpSlows);
                    See(r, r.SkillEffects);
                    See(r, r.SigEffects);
                    See(r, r.CornerEffects);
                }
                // Walks backwards so RemoveAt does not skip entries.
                for (int i = r.OpenSpans.Count - 1; i >= 0; i--)
                {
                    var s = _spans[r.OpenSpans[i]];
                    if (s.SeenAt == _tick) continue;
                    if (s.Later && s.SeenAt < 0)
                    {
                        if (!r.Finished) continue;
                        s.Dropped = true;
                    }
                    s.End = Math.Min(s.End, _tick + 1);
                    s.Closed = true;
                    r.OpenSpans.RemoveAt(i);
                }
            }

            /// <summary>
            /// Reads lists in order, a later one over an earlier one, so what
            /// the last lasts to is what the span says and not what a stale
            /// earlier reading would have carried it to.
            /// </summary>
            private void See(Racer r, List<TimedEffect> list)
            {
                foreach (var e in list)
                {
                    if (e.Span < 0) continue;
                    // A segment-bound effect is not marked while off its segment, so its span
                    // closes.
                    if (e.OnlySegment >= 0 && e.OnlySegment != r.Segment) continue;
                    var s = _spans[e.Span];
                    if (s.Closed) continue;
                    // until is the next tick plus the ticks left. On first sighting Start is
                    // back-dated by the span's full length, and a non-Later span never starts
                    // before Added. For example, added at tick 100 for 50 ticks and first seen
                    // then with 50 left gives until 151 and Start 101.
                    int until = _tick + 1 + e.Ticks;
                    if (s.SeenAt < 0) s.Start = s.Later
                        ? until - s.Ticks : Math.Max(s.Added, until - s.Ticks);
                    s.End = until;
                    s.SeenAt = _tick;
                }
            }
        }
    }
}
