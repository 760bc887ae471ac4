
namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        /// The cost of a bend: less for a sharp-witted racer, more for a heavy one. Banks, downhills
        /// and the S line each scale it.
        private Fix BendLoss(Racer r, Segment seg, int bend)
        {
            bool banked = BankedOn && seg.Banked;
            bool dense = DownhillOn && seg.Downhill;
            bool legs = SBendsOn && OnSLine(r);
            // Fast path with no scaling, giving the same result as the general path below. For
            // example, bend 10 comes to 0.12 - 0.08*SWits + 0.02*max(0,
            // WeightClass).
            if (!banked && !dense && !legs) return F(bend * 12, 1000) - F(bend * 8, 1000) * r.SWits + F(bend * 2, 1000) * Math.Max(0, r.WeightClass);

            Fix lose = F(bend * 12, 1000) - F(bend * 8, 1000) * r.SWits;
            Fix weight = F(bend * 2, 1000) * Math.Max(0, r.WeightClass);
            if (banked)
            {
                lose *= F(_tune.Bank.Loss, 100);
                weight *= F(_tune.Bank.Weight, 100);
            }
            // Downhill scales only the weight share, and the S line only the skill share, so a
            // heavy racer on a downhill S is hit by both factors.
            if (dense) weight *= F(_tune.Downhill.Weight, 100);
            if (legs) lose *= F(_tune.SBend.Loss, 100);
            return lose + weight;
        }

        /// A downhill bend may send a racer drifting wide, once per segment. A drift runs out, and
        /// while it lasts it costs pace.
        private void ApplyDownhill(Racer r, Segment seg, ref Fix speed)
        {
            DownhillTuning tune = _tune.Downhill;

            // An ongoing drift costs pace on every tick until DriftTicks reaches zero, even after
            // the racer has left the downhill segment.
            if (r.DriftTicks > 0)
            {
                r.DriftTicks--;
                speed *= F(100 - tune.Lose, 100);
            }

            // DownhillFor limits the roll to once per segment. It is set before the roll, so a
            // racer that holds still cannot roll again later in the same segment.
            if (!seg.Downhill || BendOf(r, seg) == 0 || r.DownhillFor == r.Segment || r.SegProgress < F(tune.At, 1)) return;

            r.DownhillFor = r.Segment;
            // The stream is keyed by racer and segment, so the same seed gives the same drift
            // outcome for each racer on each segment, whatever the order of events.
            Rng rng = Rng.Derive(_setup.Seed, DownhillStream + (ulong)r.Index * 64 + (ulong)r.Segment);
            // Wits raise the chance of holding and weight lowers it. The chance can fall below
            // zero or rise above one, and the clamping of the roll is left to Chance.
            Fix hold = F(tune.Hold, 100) + F(tune.HoldFocus, 100) * r.SWits - F(tune.Heavy * Math.Max(0, r.WeightClass), 100);

            // A racer already being shoved, or one holding its lane, never drifts from this roll.
            if (rng.Chance(hold) || r.PushLeft > Fix.Zero || HoldsLane(r)) return;

            int lose = r.WeightClass >= tune.HeavyClass ? tune.HeavyDrift : tune.Drift;
            r.PushLeft = F(lose, 1);
            // The drift pushes away from the bend's side, which means outward.
            r.PushDir = -Side(seg);
            r.PushHold = tune.Seconds * TicksPerSecond;
            r.DriftTicks = tune.Seconds * TicksPerSecond;
            AddEvent(RaceEventKind.Corner, r.Index, Line("event.downhill.drift", Who(r, "racer")), "downhill:drift");
        }

        /// Whether segment s is one half of an S: a flat bend paired with a neighbouring bend.
        private bool SHalf(int s)
        {
            Segment[] segs = _course.Segments;
            if (s < 0 || s >= segs.Length || segs[s].Bend == 0 || !Flat(segs[s])) return false;
            return (s > 0 && IsSBend(segs[s - 1], segs[s])) || (s + 1 < segs.Length && IsSBend(segs[s], segs[s + 1]));
        }

        /// On a half of an S and in the middle of the road.
        private bool OnSLine(Racer r) => !r.OnAlt && SHalf(r.Segment) && Middle(r.Lane);

        /// The S a racer has run the middle of, for as long as the line holds.
        ///
        /// Both halves read a watched one: the half you are on while you hold the line, and the half
        /// coming up while you are still finding it, a run-in of sixty metres.
        private bool HoldsSLine(Racer r)
        {
            if (!SBendsOn || r.OnAlt) return false;

            var seg = r.Segment;
            // The S line is checked at two points: 60 m before the first half of an S, or on
            // entering a first half directly. If it is reset at either point, it is taken from
            // whether the racer is in the middle at that moment.
            int look = SHalf(seg + 1) && !SHalf(seg) && _segStart[seg + 1] - r.Pos <= F(60, 1) ? seg + 1
                     : SHalf(seg) && !SHalf(seg - 1) ? seg
                     : -1;
            if (look >= 0 && r.SLineAt != look)
                (r.SLineAt, r.SLineHeld) = (look, Middle(r.Lane));
            // A racer more than one segment before the recorded S has not reached it yet.
            if (!r.SLineHeld || r.SLineAt < 0 || seg + 1 < r.SLineAt) return false;

            // Every segment from the S's start up to here must be an S half. Leaving the S ends
            // the hold.
            for (int i = r.SLineAt; i <= seg; i++)
                if (!SHalf(i)) return false;
            return true;
        }

        /// Whether a lane is within the S-bend band around the middle of the road.
        private bool Middle(Fix lane) =>
            Fix.Abs(lane - F(OuterLane, 2)) * 10 <= F(_tune.SBend.Band, 1);

        /// The berry tuning, and whether berries run in refuel mode.
        private BerryTuning Berry => _tune.Berry;
        private bool Refuels => Berry.Mode == "refuel";

        /// A racer reaching a berry. Outside refuel mode he stops to eat for a moment; in refuel
        /// mode the tree is judged, once.
        private void EnterBerry(Racer r)
        {
            if (!Refuels)
            {
                // A stronger racer stops for less time, and with SPower of 2 or more only the
                // chewing time remains. At least one tick is always spent.
                Fix stop = F(2, 1) - r.SPower;
                Fix chew = r.Ability.Family == AbilityFamily.Items ? F(6, 10) : F(12, 10);
                r.EatTicks = Math.Max(1, ((stop + chew) * TicksPerSecond).Floor);
                // Unburden's sprint runs for 240 ticks after eating ends.
                if (r.Ability.Key == "unburden") r.UnburdenTicks = r.EatTicks + 240;
                if (ItemAbilitiesOn) AtBerryTree(r);
                return;
            }

            // In refuel mode the tree is judged only if the approach has not judged it already.
            if (r.BerryTree != r.Segment) JudgeBerry(r, r.Segment);
            if (ItemAbilitiesOn) PickupAtTree(r);
        }

        /// Near a tree: judge it once inside the approach, then steer to the pit spot and brake for
        /// it, or keep clear of the pit lanes when skipping.
        private void BerryApproach(Racer r)
        {
            Segment[] segs = _course.Segments;
            int tree = segs[r.Segment].Kind == SegmentKind.Berry ? r.Segment
                     : r.Segment + 1 < segs.Length && segs[r.Segment + 1].Kind == SegmentKind.Berry ? r.Segment + 1
                     : -1;
            if (tree < 0) return;

            if (r.BerryTree != tree)
            {
                // The tree ahead is judged only once it comes within Berry.Approach metres. The
                // racer's own tree is judged at once.
                if (tree != r.Segment && _segStart[tree] - r.Pos > F(Berry.Approach, 1)) return;
                JudgeBerry(r, tree);
            }

            if (r.BerryPlan == 1)
            {
                if (r.EatTicks > 0) r.TargetLane = r.Lane;
                else
                {
                    r.TargetLane = r.BerryLane;
                    Fix brake = F(Berry.Brake, 100);
                    // The racer begins braking when the remaining distance is within the braking
                    // distance v²/2a plus one tick of travel. At that moment the gain is checked
                    // again, and the stop is dropped if it has fallen below the minimum.
                    if (!r.BerryBrake && r.BerrySpot - r.Pos <= r.Speed * r.Speed / (brake * 2) + r.Speed / TicksPerSecond)
                        if (BerryTarget(r, tree) - r.Stamina < r.StaminaMax * F(Berry.MinGain, 100))
                            r.BerryPlan = -1;
                        else
                            r.BerryBrake = true;
                }
            }
            else if (r.BerryPlan < 0 && r.TargetLane < F(Berry.PitLanes, 1))
                r.TargetLane = F(Berry.PitLanes, 1);
        }

        /// In the pit: a one-stop is in and has stopped, or found its tree.
        private bool InPit(Racer r) =>
            (r.BerryPlan == 1 && (r.BerryBrake || r.EatTicks > 0 || r.Segment == r.BerryTree)) ||
            (r.BerryPlan == 2 && r.Segment == r.BerryTree);

        /// The pit decision: the mode's judgement, where the eating goes, and the shout.
        private void JudgeBerry(Racer r, int tree)
        {
            r.BerryTree = tree;
            Fix perM = F(_tune.Styles.For(r.Style).Drain[PhaseOf(r.Pos)], 1000);
            // Stamina is projected to the tree's start at the current phase's drain rate. A racer
            // already past the start is not charged anything.
            Fix fuel = r.Stamina - Fix.Max(Fix.Zero, _segStart[tree] - r.Pos) * DrainPerMetre * perM;
            // Stop when the stamina missing on arrival is at least the minimum gain.
            Fix needed = BerryTarget(r, tree) - fuel;
            // In this rule the full missing stamina has to reach MinGain. StartEating later uses
            // half of it, so a racer who judged to stop can still eat.
            r.BerryPlan = needed >= r.StaminaMax * F(Berry.MinGain, 100) ? 1 : -1;
            if (r.BerryPlan > 0)
            {
                PitSpot(r, tree);
                AddEvent(RaceEventKind.Fork, r.Index, Line("event.berry.stop", Who(r, "racer")), "berry:stop");
            }
            else if (r.Rank < 3)
                AddEvent(RaceEventKind.Fork, r.Index, Line("event.berry.skip", Who(r, "racer")), "berry:skip");
        }

        /// Starting to eat at the tree: a gain too small is not worth the stop, otherwise the eating
        /// time grows with the gain.
        private void StartEating(Racer r)
        {
            BerryTuning tune = Berry;

            Fix want = Fix.Max(Fix.Zero, BerryTarget(r, r.BerryTree) - r.Stamina);

            // Plan 2 marks the stop as done without any eating, and the racer runs on.
            if (want * 2 < r.StaminaMax * F(tune.MinGain, 100)) { r.BerryPlan = 2; return; }

            Fix time = F(tune.Eat, 100)
                     + F(tune.EatPerGain, 100) * (want * 100 / r.StaminaMax);
            // Item abilities eat in half the time.
            if (r.Ability.Family == AbilityFamily.Items) time /= 2;
            r.EatTicks = Math.Max(1, (time * TicksPerSecond).Floor);
            // An Unnerved racer eats for 1.5 times as long. Integer division truncates the result.
            if (ItemAbilitiesOn && Unnerved(r)) r.EatTicks = r.EatTicks * 3 / 2;

            r.BerryGain = want;
            r.BerryEating = true;
        }

        /// The stamina a racer wants at the tree: the share of the race's drain still ahead of it,
        /// scaled by the mode's target and the style's, capped at full.
        private Fix BerryTarget(Racer r, int tree)
        {
            int[] drain = _tune.Styles.For(r.Style).Drain;
            Fix eaten = _segStart[tree], after = Fix.Zero, left = Fix.Zero;
            for (int ph = 0; ph < 3; ph++)
            {
                // The race is split into three equal phases, each with its own drain rate per
                // metre.
                Fix lo = _total * ph / 3, hi = _total * (ph + 1) / 3;
                Fix perM = F(drain[ph], 1000);
                left += (hi - lo) * perM;
                if (hi > eaten) after += (hi - Fix.Max(lo, eaten)) * perM;
            }
            // The ratio "after / left" is the share of whole-race drain still to come after the
            // tree. Target and style percentages scale it, and the result never exceeds
            // StaminaMax.
            return Fix.Min(r.StaminaMax, r.StaminaMax * after / left * F(Berry.Target, 100) * F(Berry.Styles[(int)r.Style], 100));
        }

        /// Where the racer pulls up at the tree: the pit lane with the most free spots before the
        /// first taken one, else the furthest free spot left.
        private void PitSpot(Racer r, int tree)
        {
            int lanes = Math.Max(1, Berry.PitLanes), spots = Math.Max(1, Berry.Spots);
            int best = 0, bestSpot = -1;

            var taken = new bool[lanes, spots];
            foreach (Racer o in _racers)
                if (o != r && o.BerryTree == tree && o.BerryPlan == 1)
                {
                    int l = o.BerryLane.Floor;
                    // Another racer's spot is recovered from its BerrySpot position, and clamped
                    // in case of rounding error.
                    if (l >= 0 && l < lanes) taken[l, Math.Clamp(SpotIndex(o, tree, spots), 0, spots - 1)] = true;
                }

            for (int l = 0; l < lanes; l++)
            {
                int far = spots - 1;
                // far is the last free spot in this lane before the first taken one, or -1 if spot
                // 0 is taken.
                for (int s = 0; s < spots; s++) if (taken[l, s]) { far = s - 1; break; }
                // Ties between lanes are settled by Nearer, and only when the tied lanes have a
                // usable spot.
                if (far > bestSpot || (far == bestSpot && far >= 0 && Nearer(l, best, r)))
                    (best, bestSpot) = (l, far);
            }
            if (bestSpot < 0)
                for (int far = spots - 1; far >= 0 && bestSpot < 0; far--)
                    for (int l = 0; l < lanes; l++)
                        if (!taken[l, far] && (bestSpot < 0 || Nearer(l, best, r)))
                            (best, bestSpot) = (l, far);

            r.BerryLane = F(best, 1);
            // Spots are spaced evenly inside the segment, with no spot on either end. For example,
            // with 3 spots on a 40 m tree they sit at 10, 20 and 30 m.
            r.BerrySpot = _segStart[tree] + F(_course.Segments[tree].Length, 1) * (Math.Max(0, bestSpot) + 1) / (spots + 1);
        }

        private int SpotIndex(Racer o, int tree, int spots) =>
            (((o.BerrySpot - _segStart[tree]) * (spots + 1) / _course.Segments[tree].Length) + Fix.Half).Floor - 1;

        /// Pickup finds a Sitrus at a berry tree, once, when the racer holds no unused item.
        private void PickupAtTree(Racer r)
        {
            // Pickup works only while the racer holds no item, or holds one that is spent.
            if (r.Ability.Key != "pickup" || r.PickedUp || r.Item is not null && !r.ItemUsed) return;
            ItemInfo? fruit = _pack.Items.FirstOrDefault(i => i.Effect == ItemEffect.Sitrus);
            if (fruit is null) return;
            r.PickedUp = true;
            r.Item = fruit;
            r.ItemUsed = false;
            // A racer who started with no item has no item stream yet, so one is derived from the
            // seed and the racer index.
            if (r.Entry.Item is null) r.ItemRng = Rng.Derive(_setup.Seed, 700UL + (ulong)r.Index);
            AddEvent(RaceEventKind.Ability, r.Index, Line("event.item-ability.pickup-tree",
                Who(r, "racer"), AbilityArg(r.Ability, "ability"), ItemArg(fruit, "item")), "ability:pickup");
        }

        /// The serving tipped in: capped at full, the pit over, and Unburden gets its sprint.
        private void BerryEatenAtTree(Racer r)
        {
            r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.BerryGain);
            // Eating any stamina back lifts exhaustion.
            if (r.Exhausted && r.Stamina > Fix.Zero) r.Exhausted = false;
            r.BerryGain = Fix.Zero;
            r.BerryPlan = 2;
            r.BerryQuick = 120;
            // The sprint is extended to at least 240 ticks and never shortened.
            if (r.Ability.Key == "unburden") r.UnburdenTicks = Math.Max(r.UnburdenTicks, 240);
        }

        private void ApplyBoxEscape(Racer r, int wall, Fix free, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool Alt, bool Retired)[] snap, ref Fix speed, ref Fix drain)
        {
            BoxTuning tune = _tune.Box;
            if (r.BoxCooldown > 0) r.BoxCooldown--;
            // In the last phase a blocked racer is slowed to the wall's speed. The slow is
            // softened toward the free speed by Hold, and never brings the racer above its own
            // current speed.
            if (wall >= 0 && PhaseOf(r.Pos) == 2)
                speed = BoxCost(r, speed, Fix.Min(speed, Fix.Max(snap[wall].Speed, free * F(100 - tune.Hold, 100))));

            if (r.SwingLane.HasValue && HoldsLane(r)) r.SwingLane = null;
            if (r.SwingLane is Fix swung)
            {
                // Extra drain applies while the racer is still moving between lanes.
                if (r.TargetLane != r.Lane) { drain *= Fix.One + F(tune.SwingDrain, 100) * r.ClauseBox; }
                else
                {
                    int ahead = Ahead(r, snap);
                    // The swing ends once the racer reaches the swing lane, when no one is ahead,
                    // or when the time runs out.
                    if ((r.Lane - swung) * r.SwingOut >= Fix.Zero || ahead < 0 || ++r.SwingTicks > tune.SwingSeconds * TicksPerSecond)
                        r.SwingLane = null;
                    else
                    {
                        // One lane further out, unless someone is alongside there.
                        Fix outer = r.Lane + Fix.FromInt(r.SwingOut);
                        if (!Alongside(r, outer, snap)) r.TargetLane = outer;
                        else speed = BoxCost(r, speed, Fix.Min(speed, snap[ahead].Speed) * F(100 - tune.Check, 100));
                    }
                }
                return;
            }

            // With no wall, or before the last phase, waiting is reset. If a wait was announced,
            // the gap is called even if the cooldown is still running.
            if (wall < 0 || PhaseOf(r.Pos) < 2) { if (r.WallWaited && wall < 0) { r.WallWaited = false; if (r.WaitCalled) Call(r, Line("event.box.gap", Who(r, "racer")), "box:gap", -1, always: true); } r.WallTicks = 0; return; }

            // A wait is announced once and then held until the wall clears.
            if (r.WallWaited) return; // said, still there

            // Patience is in thousandths of a second. Lower Wits lengthen the wait, and the box
            // clause scales it.
            int patience = tune.Patience * 1000 + tune.PatienceFocus * (1000 - Math.Clamp(r.Wits, 0, 1000));
            if (r.ClauseBox != Fix.One) patience = (Fix.FromInt(patience) * r.ClauseBox).Floor;
            patience += r.ReactGap * 1000 / TicksPerSecond;
            // Once the wait is long enough, the racer decides on every tick until it swings or
            // waits.
            if (++r.WallTicks < TicksPerSecond * patience / 1000) return;

            int way = WayRound(r, snap);
            bool door = GapComing(r, snap);
            bool fresh = r.Stamina * 100 >= r.StaminaMax * tune.SwingStamina;
            bool worth = snap[wall].Speed * (Fix.One + F(tune.Worth, 100)) < free;
            // A swing needs a lane with room, no gap about to open beside the racer, enough
            // stamina, and a wall slow enough that the free speed beats it by Worth percent.
            bool cross = way >= 0 && !door && fresh && worth;
            if (cross && RoadToSwing(r) && !HoldsLane(r))
            {
                r.SwingLane = Fix.FromInt(way);
                // The swing goes away from the rail.
                r.SwingOut = -RailDir(r.Segment);
                r.SwingTicks = 0;
                r.WallTicks = 0;
                Call(r, Line("event.box.wide", Who(r, "racer"), Who(_racers[wall], "target")), "box:wide", target: wall);
            }
            else
            {
                r.WallWaited = true;
                r.WaitCalled = Call(r, Line("event.box.wait", Who(r, "racer"), Who(_racers[wall], "target")), "box:wait", target: wall);
            }
        }

        /// Says a box line for a racer near the front, unless one was said too recently.
        private bool Call(Racer r, RaceLine line, string source, int target, bool always = false)
        {
            // Only racers within Places may call. The cooldown blocks calls unless always is set.
            if (r.Rank > _tune.Box.Places || r.BoxCooldown > 0 && !always) return false;
            // The cooldown restarts whenever a call is made, even on a forced call.
            r.BoxCooldown = 160;
            AddEvent(RaceEventKind.Box, r.Index, line, source, target);
            return true;
        }

        /// The nearest racer just ahead in the same lane and segment, or -1.
        private int Ahead(Racer r, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool Alt, bool Retired)[] snap)
        {
            int slow = -1;
            Fix gap = F(_tune.Box.Room, 1);
            for (int o = 0; o < snap.Length; o++)
            {
                if (o == r.Index || snap[o].Retired || snap[o].Segment != r.Segment || snap[o].Alt != r.OnAlt) continue;
                Fix d = snap[o].Pos - r.Pos;
                // A racer counts as ahead only if it is strictly in front, within Room metres, and
                // less than one lane across. The nearest such racer is chosen.
                if (d <= Fix.Zero || d >= gap || Fix.Abs(snap[o].Lane - r.Lane) >= Fix.One) continue;
                slow = o;
                gap = d;
            }
            return slow;
        }

        /// Whether a lane is off the road or has a racer beside the racer in it.
        private bool Alongside(Racer r, Fix lane, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool Alt, bool Retired)[] snap)
        {
            if (lane < Fix.Zero || lane > F(OuterLane, 1)) return true;
            for (int o = 0; o < snap.Length; o++)
            {
                if (o == r.Index || snap[o].Retired || snap[o].Segment != r.Segment || snap[o].Alt != r.OnAlt) continue;
                Fix gap = snap[o].Pos - r.Pos;
                // Alongside means from 1.5 m behind to 2 m ahead.
                if (gap > F(-15, 10) && gap < F(2, 1) && Fix.Abs(snap[o].Lane - lane) < Fix.One) return true;
            }
            return false;
        }

        /// The first lane, two or more out from the racer's own, with room to run in; -1 if none.
        private int WayRound(Racer r, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool Alt, bool Retired)[] snap)
        {
            int inward = RailDir(r.Segment);
            int head = FromRail(r.Lane, inward).Floor;
            // Lanes are counted from the rail. The search begins two lanes out, skipping the lane
            // right beside the racer, and never goes past OuterLane.
            int lo = head + 2, hi = Math.Min(OuterLane, head + _tune.Box.Reach);
            for (int o = lo; o <= hi; o++)
            {
                Fix lane = FromRail(Fix.FromInt(o), inward);
                if (Room(r, lane, snap) >= F(_tune.Box.Room, 1)) return lane.Floor;
            }
            return -1;
        }

        /// Whether there is road to swing wide: the last segment, a running segment next, or a
        /// speed's worth of metres before the next one.
        private bool RoadToSwing(Racer r)
        {
            if (r.Segment + 1 >= _course.Segments.Length) return true;
            switch (_course.Segments[r.Segment + 1].Kind)
            {
                case SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final: return true;
                // Before a non-running segment, the racer needs at least one second of travel at
                // its current speed.
                default: return _segStart[r.Segment + 1] - r.Pos >= r.Speed;
            }
        }

        /// A racer about a lane over, close by and pulling past faster, is about to open a gap.
        private bool GapComing(Racer r, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool Alt, bool Retired)[] snap)
        {
            for (int o = 0; o < snap.Length; o++)
            {
                if (o == r.Index || snap[o].Retired || snap[o].Segment != r.Segment || snap[o].Alt != r.OnAlt) continue;
                Fix across = Fix.Abs(snap[o].Lane - r.Lane);
                Fix gap = snap[o].Pos - r.Pos;
                // A gap is about to open when a racer half to one and a half lanes across, from
                // 1.5 m behind to 3 m ahead, is faster by more than the Pulling margin.
                if (across >= F(5, 10) && across < F(15, 10) && gap > F(-15, 10) && gap < F(3, 1) &&
                    snap[o].Speed > r.Speed + F(_tune.Box.Pulling, 100)) return true;
            }
            return false;
        }

        /// Two racers level and within half a lane are touching. A bump is the transition, so
        /// holding against another racer counts once until the two come apart.
        private void UpdateBumps((Fix Pos, Fix Lane, Fix Speed, int Segment, bool Alt, bool Retired)[] snap)
        {
            int n = snap.Length;
            // One flag per ordered pair, indexed i*n+j with i<j, so only the upper half is ever
            // written. It is sized once from the first snapshot, so the racer count must not
            // change within a race.
            _touching ??= new bool[n * n];
            foreach (Racer s in _racers) s.NewBumps = 0;

            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    bool touch = !snap[i].Retired && !snap[j].Retired && snap[i].Segment == snap[j].Segment
                        && snap[i].Alt == snap[j].Alt
                        && Fix.Abs(snap[i].Pos - snap[j].Pos) < F(3, 4)
                        && Fix.Abs(snap[i].Lane - snap[j].Lane) < F(1, 2)
                        && !(Refuels && InPit(_racers[i]) && InPit(_racers[j]));

                    int k = i * n + j;
                    bool was = _touching[k];
                    _touching[k] = touch;
                    if (!touch) continue;
                    _racers[i].LastBump = _racers[j].LastBump = _tick;
                    // A pair that was already touching last tick stops here: the slows, auras and
                    // shoves below fire only on the tick contact begins.
                    if (was) continue;

                    _racers[i].NewBumps++;
                    _racers[j].NewBumps++;

                    (bool hard, string from, string toB) = BumpKind(i, j, snap);
                    if (hard) _racers[i].LastHardBump = _racers[j].LastHardBump = _tick;
                    // One half of the pair can escape the bump clean, and everything downstream is
                    // said per side, because only the side that is hit pays.
                    bool missI = false, missJ = false;
                    if (_shields)
                    {
                        (missI, missJ) = BumpMisses(i, j, (hard, from, toB));
                    }
                    if (hard && _rules.Moves)
                    {
                        // A racer whose hard-bump move fires is spared the bump's cost, on top of
                        // any shield miss.
                        if (HardBumped(_racers[i], _racers[j])) missI = true;
                        if (HardBumped(_racers[j], _racers[i])) missJ = true;
                    }
                    // Each effect is dealt by one racer to the other, so the dealer's aura is
                    // skipped only when the receiver escaped the bump.
                    if (!missJ) AuraBump(_racers[i], _racers[j]);
                    if (!missI) AuraBump(_racers[j], _racers[i]);
                    if (!missJ) SapBump(_racers[i], j);
                    if (!missI) SapBump(_racers[j], i);

                    if (_rules.BumpEffects) BumpCost(i, j, snap, (hard, from, toB), missI, missJ);
                }

            if (!_rules.BumpEffects) return;
            foreach (Racer r in _racers)
            {
                if (r.BumpPush == Fix.Zero) continue;
                // The summed shoves from every bump this tick are capped at one lane either way,
                // and the result is kept on the road.
                Fix push = Fix.Clamp(r.Lane + Fix.Clamp(r.BumpPush, -Fix.One, Fix.One), Fix.Zero, F(OuterLane, 1));
                r.BumpPush = Fix.Zero;
                // TargetLane moves with the lane, so steering does not pull the racer straight
                // back to where it was shoved from.
                if (push != r.Lane) r.Lane = r.TargetLane = push;
            }
        }

        /// A signature aura slowing the racer it bumps for a second, double against a named rival,
        /// and not again until that second has passed.
        private void AuraBump(Racer from, Racer to)
        {
            if (!AuraBites(from, to)) return;
            SignatureInfo sig = from.Signature!;
            long tenth = sig.Tenths(SignatureField.AuraBump, sig.Aura.Bump);
            long hit = sig.Rivals is not null && Doubles(from, sig.Rivals, to.Index) ? tenth * 2 : tenth;
            to.SigEffects.Add(Logged(to, new TimedEffect(Fix.One - F(hit, 1000), Fix.One, 1 * TicksPerSecond), $"signature:{sig.Key}", from.Index, null, false));
            to.AuraHitAt = _tick + 1 * TicksPerSecond;
        }

        /// The aura lands: a live Aura with a positive Bump, the door open, the Rivals gate picking
        /// the racer, and the racer not immune to dazing.
        private bool AuraBites(Racer from, Racer to)
        {
            SignatureAura? aura = from.Signature?.Aura;
            return aura is not null && aura.Bump > 0 && AuraUp(from) && _tick >= to.AuraHitAt && Picks(from, from.Signature!.Rivals, to.Index) && !Immune(to, Immunities.Daze);
        }

        /// Whether a bump is hard, closing fast or steered into, and where it came from for each
        /// side: from the side, the front or behind.
        private (bool Hard, string From, string To) BumpKind(int a, int b, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool Alt, bool Retired)[] snap)
        {
            BumpTuning tune = _tune.Bumps;
            Fix ahead = snap[b].Pos - snap[a].Pos;
            // The closing speed is measured from the racer behind, so it is positive when the rear
            // racer is gaining.
            Fix faster = ahead >= Fix.Zero ? snap[a].Speed - snap[b].Speed : snap[b].Speed - snap[a].Speed;
            bool hard = faster >= F(tune.Closing, 100) || Steering(a, b, snap) || Steering(b, a, snap);
            bool side = Fix.Abs(ahead) < F(tune.Side, 100);
            string from = side ? "side" : ahead > Fix.Zero ? "front" : "behind";
            string toB = side ? "side" : ahead > Fix.Zero ? "behind" : "front";
            return (hard, from, toB);
        }

        private void BumpCost(int a, int b, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool Alt, bool Retired)[] snap, (bool Hard, string From, string To) kind, bool missA, bool missB)
        {
            (bool hard, string from, string toB) = kind;
            Fix ahead = snap[b].Pos - snap[a].Pos;
            int inward = -RailDir(snap[a].Segment);
            // Racers in different lanes are pushed apart. In the same lane the one behind goes one
            // way and the one ahead the other, so the pair always separates.
            int push = snap[a].Lane != snap[b].Lane
                ? (snap[a].Lane < snap[b].Lane ? -1 : 1)
                : ahead > Fix.Zero ? inward : -inward;

            if (!missA) Take(_racers[a], _racers[b], from, hard, push);
            // The second racer takes the mirrored direction, and with it the mirrored origin
            // (front for behind, behind for front).
            if (!missB) Take(_racers[b], _racers[a], toB, hard, -push);
        }

        private bool Steering(int i, int j, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool Alt, bool Retired)[] snap)
        {
            Fix toward = _racers[i].TargetLane - snap[i].Lane;
            // Steering counts only when the racer is moving toward the other's lane. Same-lane
            // pairs never count as steering.
            return toward != Fix.Zero && snap[j].Lane != snap[i].Lane &&
                   (toward > Fix.Zero) == (snap[j].Lane > snap[i].Lane);
        }

        /// A bump, dealt to one side of the pair: a timed slow and a shove sideways, both scaled by
        /// the signatures of either racer, a screen and immunities.
        private void Take(Racer r, Racer rival, string from, bool hard, int away)
        {
            if (Removed(r, MomentKind.Bump, hard ? "bump:hard" : "bump:soft", rival.Index)) return;
            BumpTuning tune = _tune.Bumps;
            Fix slow = F(hard ? tune.HardSlow : tune.SoftSlow, 1000);
            Fix push = F(hard ? tune.HardPush : tune.SoftPush, 100);

            if (r.Signature?.Always is { } mine)
                for (int i = 0; i < mine.Length; i++)
                {
                    if (!r.ClauseOn[i] || mine[i].Bumped is not { } bumped) continue;
                    if (bumped.From is not null && bumped.From != from) continue;
                    if (bumped.Hard is bool wantHard && wantHard != hard) continue;
                    slow *= F(r.Signature.Tenths(SignatureField.BumpedSlow, bumped.Slow), 1000);
                    push *= F(r.Signature.Tenths(SignatureField.BumpedPush, bumped.Push), 1000);
                }

            if (rival.Signature?.Always is { } theirs)
                for (int i = 0; i < theirs.Length; i++)
                    if (rival.ClauseOn[i] && theirs[i].Bumps is { } bumps)
                    {
                        slow *= F(rival.Signature.Tenths(SignatureField.BumpsSlow, bumps.Slow), 1000);
                        push *= F(rival.Signature.Tenths(SignatureField.BumpsPush, bumps.Push), 1000);
                    }

            if (r.ScreenUntil > _tick)
            {
                slow *= F(50, 100);
                push *= F(50, 100);
            }
            if (Immune(r, Immunities.Daze)) slow = Fix.Zero;
            if (Immune(r, Immunities.Push)) push = Fix.Zero;

            int ticks = Math.Max(1, (hard ? tune.HardMs : tune.SoftMs) * TicksPerSecond / 1000);
            // A bump slows a racer by at most half, however the multipliers stack.
            if (slow > Fix.Zero) r.BumpSlows.Add(Logged(r, new TimedEffect(Fix.One - Fix.Min(slow, Fix.Half), Fix.One, ticks), "bump", rival.Index, null, false));
            // A single shove is capped at one lane. The combined total is clamped again in
            // UpdateBumps.
            r.BumpPush += Fix.Min(push, Fix.One) * away;
        }

        /// Counts the bump slows down, dropping each as it runs out.
        private static void TickBumps(Racer r)
        {
            for (int i = r.BumpSlows.Count - 1; i >= 0; i--)
            {
                TimedEffect slow = r.BumpSlows[i];
                // An effect is removed on its last tick rather than counted down to zero.
                if (slow.Ticks <= 1) r.BumpSlows.RemoveAt(i);
                else
                {
                    slow.Ticks = slow.Ticks - 1;
                    r.BumpSlows[i] = slow;
                }
            }
        }

        /// How sharp a segment's bend is for a racer: only with corners on, off the alternate path,
        /// on running segments.
        private int BendOf(Racer r, Segment seg) =>
            (_rules.Corners && !r.OnAlt && seg.Kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final)
                ? Math.Abs(seg.Bend) : 0;

        /// The extra path a bend costs in the racer's lane, one where there is no bend.
        private Fix BendPathFactor(Racer r, Segment seg)
        {
            int bend = BendOf(r, seg);
            // The extra path grows with the distance from the bend's inner side, lane by lane.
            return bend == 0 ? Fix.One : Fix.One + FromRail(r.Lane, Side(seg)) * PerLane(seg, bend);
        }
    }
}
