namespace TorsaTec.Sim;

/// <summary>
/// The race: runners over a walked course, tick by tick. Everything is integer maths in
/// milli-units, settled in <c>Fix</c>.
/// </summary>
/// <remarks>
/// Shape and species stats are fixed at scout time; the knobs below (the weights, the anti-cruise
/// accelerations, the drain rates, the unsettle rates) come from the race tuning.
/// </remarks>
public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        private Fix TargetSpeed(Racer r, Segment seg, SegmentKind kind,
            (Fix Pos, Fix Speed, Fix Movement, int Segment, bool Alt, bool Done)[] snap,
            out Fix drainMul)
        {
            // The drain starts neutral. Each step below multiplies into it.
            drainMul = Fix.One;
            int phase = PhaseOf(r.Pos);
            // Mid-bite: the animation is a stop, with no speed and no drain.
            if (r.EatTicks > 0)
            {
                r.Action = RacerAction.Eat; r.Spurting = false;
                // A zero drain makes any multiplier applied later irrelevant, and the early return
                // skips them all anyway.
                drainMul = Fix.Zero;
                return Fix.Zero;
            }
            // Phases 0 and 1 both use stage 1, so only the final third doubles the stat term of
            // the base speed.
            int stage = phase == 2 ? 2 : 1;
            Fix baseSpeed; Grade grade;
            switch (kind)
            {
                case SegmentKind.Swim:
                    // Build 1.1.0 -- `Stamina.SwimShare` is the share of the swim speed that rides
                    // Stamina in place of Speed; 0 for the formula the 1.0.0 table was balanced against.
                    baseSpeed = F(9, 1) + Fix.FromInt(stage) * (_rules.LatePacing
                        ? (r.SSpeed * (100 - _tune.Stamina.SwimShare) + r.SStamina * _tune.Stamina.SwimShare) / 100
                        : r.SSpeed);
                    grade = r.Grades.Swim; drainMul = F(14, 10); r.Action = RacerAction.Swim; break;
                case SegmentKind.Fly:
                    baseSpeed = (F(13, 1) + Fix.FromInt(stage) * r.SFocus)
                        * Fix.Clamp(Fix.One - F(_tune.Weight.Fly, 1000) * r.WeightClass, F(90, 100), F(110, 100));
                    grade = r.Grades.Fly; drainMul = F(6, 10); r.Action = RacerAction.Fly; break;
                case SegmentKind.Climb:
                    baseSpeed = (F(6, 1) + Fix.FromInt(stage) * r.SPower)
                        * Fix.Clamp(Fix.One - F(_tune.Weight.Climb, 1000) * r.WeightClass, F(85, 100), F(110, 100));
                    grade = r.Grades.Climb; drainMul = F(13, 10);
                    // A clause's climb ruling (1.3.0): the climb speed blended toward the flat Run
                    // rate, at a drain raised with the ruling. No clause ruling, unchanged.
                    if (r.ClauseClimb != 1000)
                    {
                        Fix speedPart = F(15, 1) + Fix.FromInt(stage) * r.SSpeed;
                        // The blend only applies when the flat Run rate is faster than the climb.
                        // For example, a run pace of 20, a climb of 14 and a ruling of 500 give 20
                        // - 6*0.5 = 17.
                        if (speedPart > baseSpeed) baseSpeed = speedPart - (speedPart - baseSpeed) * F(r.ClauseClimb, 1000);
                        // This drain replaces the 1.3 climb drain. For example, a ruling of 500
                        // gives 1.15.
                        drainMul = Fix.One + F(3, 10) * F(r.ClauseClimb, 1000);
                    }
                    r.Action = RacerAction.Climb; break;
                default:
                    baseSpeed = F(15, 1) + Fix.FromInt(stage) * r.SSpeed;
                    // Airborne species run the better of their Run grade and their Fly grade
                    // three steps down.
                    grade = r.Species.Route == RouteType.Air
                        ? Grades.Better(r.Grades.Run, Grades.Shift(r.Grades.Fly, -3))
                        : r.Grades.Run;
                    r.Action = RacerAction.Run; break;
            }
            // Build 1.1.0's late-pacing eras read their own grade figures from the tuning tree,
            // scaled by the early and late shares.
            Fix gradeMul;
            if (_rules.LatePacing)
            {
                gradeMul = F(_tune.Grades.Speed[(int)grade], 100);
                // Only the departure from 1 is scaled. For example, a grade of 1.20 with Early at
                // 50 gives 1.10.
                if (phase < 2) gradeMul = Fix.One + (gradeMul - Fix.One) * F(_tune.Grades.Early, 100);
                else if (kind != SegmentKind.Final && _tune.Grades.Late != 100)
                    gradeMul = Fix.One + (gradeMul - Fix.One) * F(_tune.Grades.Late, 100);
                // Grade drain is only applied under late pacing. Without late pacing, grades touch
                // speed only.
                drainMul = drainMul * GradeDrain(grade);
            }
            else gradeMul = Grades.MovementMultiplier(grade);
            Fix speed = baseSpeed * gradeMul;
            if (kind == SegmentKind.Hazard)
            {
                // A wade is a runner who clears the hazard only through its airborne standing.
                // With the air count left out, it would still be caught.
                bool wade = _tune.Hazard.AirWade > 0 && IgnoresHazard(r, seg.Hazard, countAir: true)
                    && !IgnoresHazard(r, seg.Hazard, countAir: false);
                if (IgnoresHazard(r, seg.Hazard, countAir: true) && !wade)
                {
                    if (seg.Hazard == Hazard.TallGrass && HasType(r, "grass")) speed *= F(104, 100);
                    if (r.Ability.Family == AbilityFamily.HazardImmunity && r.Ability.Hazard == seg.Hazard)
                        speed *= F(_tune.Hazard.AbilityBonus, 100);
                }
                else if (wade)
                {
                    // Skimming the top (build 1.1.0): a flyer's floatier floor -- the share of the
                    // mire's speed penalty relaxed, the share of its stamina drain avoided
                    // (plan "Air-borne flyers").
                    Fix wadeMul = F(_tune.Hazard.Wade, 100) + F(_tune.Hazard.WadeGuts, 100) * r.SGuts;
                    // This applies a partial penalty. For example, with wadeMul at 0.8 and AirWade
                    // at 50, the felt factor is 1 - 0.2*0.5 = 0.9.
                    speed *= Felt(r, Fix.One - (Fix.One - wadeMul) * F(_tune.Hazard.AirWade, 100));
                    drainMul = drainMul * Felt(r, Fix.One + (F(_tune.Hazard.Drain, 100) - Fix.One) * F(_tune.Hazard.AirWade, 100));
                }
                else
                {
                    speed *= Felt(r, HazardFactor(r, F(_tune.Hazard.Wade, 100) + F(_tune.Hazard.WadeGuts, 100) * r.SGuts));
                    if (_weather == Weather.Snow && seg.Hazard == Hazard.Ice) speed *= Felt(r, F(95, 100));
                    drainMul = drainMul * Felt(r, F(_tune.Hazard.Drain, 100));
                    if (r.ClauseWade > 0) r.Action = RacerAction.Wade;
                }
            }
            // Mood 2 is neutral. For example, mood 4 with a MoodStep of 10 gives x1.02, and mood 0
            // gives x0.98.
            speed *= Fix.One + F(((int)r.Mood - 2) * _tune.MoodStep, 1000);
            if (_rules.HeldItems) ApplyItemSpeed(r, kind, phase, ref speed, ref drainMul);
            if (_reactive) ApplyReactSpeed(r, kind, phase, ref speed);
            StyleTuning curve = _tune.Styles.For(r.Style);
            speed *= F(curve.Speed[phase], 1000);
            drainMul = drainMul * F(curve.Drain[phase], 1000);
            // Fired up trades a 4% gain for 60% more drain.
            if (FiredUp(r)) { speed *= F(104, 100); drainMul = drainMul * F(16, 10); }
            if (phase == 2) speed *= F(_tune.Grades.Distance[(int)r.Distance.For(_distance)], 100);
            ApplyWeather(r, kind, ref speed, ref drainMul);
            if (_rules.Terrains) ApplyTerrain(r, phase, ref speed);
            ApplyAbility(r, kind, phase, snap, ref speed, ref drainMul);
            // Unsettle: auras near the target (docs/worldgen.md unsettle rule).
            for (int j = 0; j < snap.Length; j++)
            {
                // An immune runner leaves the loop at once, so no aura can touch it.
                if (Immune(r, Immunities.Unsettle)) break;
                if (j == r.Index || snap[j].Done) continue;
                Racer o = _racers[j];
                if (o.Ability.Family != AbilityFamily.Aura) continue;
                if (snap[j].Segment != r.Segment || snap[j].Alt != r.OnAlt) continue;
                Fix gap = snap[j].Pos - r.Pos;
                // Only an aura runner strictly ahead, on the same segment and fork, and within 8
                // units counts. The break keeps several auras from stacking past x1.10.
                if (gap > Fix.Zero && gap < F(8, 1)) { drainMul = drainMul * F(110, 100); break; }
            }
            // Cheering on the matching leg buys speed at a stamina cost; an exhausted runner gets none.
            if (!r.Exhausted) foreach (CheerPush cheer in r.Entry.Cheer)
            {
                if (cheer.Kind != kind) continue;
                if (cheer.Level >= 2) { speed *= F(107, 100); drainMul = drainMul * F(22, 10); }
                else if (cheer.Level == 1) { speed *= F(104, 100); drainMul = drainMul * F(15, 10); }
                // Only the first cheer entry that matches the leg is applied, even if more entries
                // match.
                break;
            }
            // Build 1.1.0: the late drain and the early pace saving (plan "Spurt conditions" /
            // "Distance").
            if (_rules.LatePacing)
            {
                SpurtTuning sp = _tune.Spurt;
                if (phase == 2 && sp.LateDrain != 0)
                    drainMul = drainMul * Fix.Max(F(1, 2), Fix.One + F(sp.LateDrain, 1000) - F(sp.LateDrainGuts, 1000) * r.SGuts);
                // A steady opening is a plan, not abstention: a focused runner saving pace early
                // holds stamina for the run.
                if (phase < 2 && _tune.Focus.PaceSave != 0)
                    drainMul = drainMul * Fix.Max(F(1, 2), Fix.One - F(_tune.Focus.PaceSave, 1000) * r.SFocus);
            }
            ApplyLine(r, phase, kind, ref speed);
            // A rookie's waste applies only before the final third.
            if (r.Savvy < 1000 && phase < 2) drainMul = drainMul * (Fix.One + F(_tune.Savvy.Waste, 1000) * r.Rookie);
            bool spurting = false;
            // The late-pacing spurt: in the final third, past `Spurt.From`, for a runner not held
            // back by the style hold.
            if (_rules.LatePacing && phase == 2 && !r.Exhausted
                && (_tune.Spurt.From == 0 || r.Pos * 100 >= _total * _tune.Spurt.From)
                && (!_rules.StyleHold || Charging(r)))
            {
                // The surge is sized against what the rest of the course will cost.
                Fix left = RemainingNeed(r) * drainMul;
                SpurtTuning sp = _tune.Spurt;
                Fix cap = F(sp.Cap, 1000) + F(sp.CapSpeed, 1000) * r.SSpeed + F(sp.CapGuts, 1000) * r.SGuts;
                // Build 1.1.0: the surge's safety margin, widened for a runner short of wits and
                // for a rookie short of savvy (plan "Spurt conditions" / "Race awareness").
                Fix margin = F(sp.Margin + _tune.Focus.SpurtMargin * System.Math.Max(0, 1000 - r.Wits) / 1000
                    + _tune.Savvy.SpurtMargin * (1000 - r.Savvy) / 1000, 100);
                // The clause and lull factors multiply. For example, 0.5 and 0.8 together leave
                // 40% of the cap.
                if (r.ClauseSpurt != Fix.One || r.LullSpurt != Fix.One) cap = cap * r.ClauseSpurt * r.LullSpurt;
                if (SpurtWaits(r)) cap = Fix.Zero;
                // A clause margin replaces the computed margin outright. The lull margin below can
                // only widen the result.
                if (r.ClauseMargin > 0) margin = F(r.ClauseMargin, 100);
                // A lull's overridden margin reaches further -- never shrinks (docs/build-1.2.0-plan.md)
                if (r.LullMargin > 0) margin = Fix.Max(margin, F(r.LullMargin, 100));
                // The cap shortens gradually (5 thousandths at a time) until the surge fits the budget
                Fix k = cap;
                while (k > Fix.Zero && left * (Fix.One + k * sp.Drain) * margin > r.Stamina) k -= F(5, 1000);
                if (k > Fix.Zero)
                {
                    speed *= Fix.One + k;
                    drainMul = drainMul * (Fix.One + k * sp.Drain);
                    // The spurt event only fires once per runner, and only for a surge at least
                    // half the cap. A runner trimmed down to a token surge spurts without an
                    // announcement.
                    if (!r.SpurtShown && k * 2 >= cap && (!_rules.StyleHold || !Charges(r)))
                    {
                        r.SpurtShown = true;
                        AddEvent(RaceEventKind.Ability, r.Index, Line("event.spurt.begins", [Who(r, "racer")]));
                    }
                }
                spurting = k > Fix.Zero;
                // This concentration boost only applies once stamina is below a quarter of the
                // tank.
                if (r.Stamina < r.StaminaMax * F(25, 100)) speed *= Fix.One + F(2, 100) * r.SGuts;    // late-run concentration when the tank is dry (undoc./unverified)
            }
            // Without the late-pacing spurt: a small surge for a runner with stamina to spare for
            // the rest of the course.
            else if (phase == 2 && !r.Exhausted)
            {
                Fix left = _total - r.Pos;
                // The 10% surcharge tests whether the runner could still finish while paying the
                // surge's extra drain.
                Fix surged = left * RaceSimulator.DrainPerMetre * drainMul * F(110, 100);
                if (r.Stamina > surged) { speed *= F(103, 100); drainMul = drainMul * F(110, 100); }
                if (r.Stamina < r.StaminaMax * F(25, 100)) speed *= Fix.One + F(2, 100) * r.SGuts;    // late-run concentration when the tank is dry (undoc./unverified)
            }
            if (_rules.StyleHold || _rules.OffStyleCost) ApplyCharge(r, phase, ref speed);
            // SpurtStart keeps the tick of the first spurt only, because it is set just while
            // still negative.
            if (spurting && r.SpurtStart < 0) r.SpurtStart = _tick;
            r.Spurting = spurting;
            if (r.Exhausted && r.EnduringTicks == 0)
            {
                // The speed is saved before the exhaustion cut, for the floor ruling below.
                Fix det = speed;
                // For example, a Guts of 1 leaves 88% of the pace, and a Guts of 0 leaves 80%.
                speed *= F(80, 100) + F(8, 100) * r.SGuts;
                if (r.Temper.Stamina != 0) speed *= Fix.One + F(r.Temper.Stamina * _tune.Temperament.Hold, 1000);
                // A clause's floor ruling rations the crawl (construction 1.3.0): the share of detached
                // pace the passer holds. No clause ruling, unchanged.
                if (r.ClauseFloor > 0) speed = Fix.Max(speed, det * F(r.ClauseFloor, 1000));
                r.Action = RacerAction.Exhausted;
            }
            // Position-keep runs before the final third and, under late pacing with `UntilFinal`,
            // on every leg but the final one.
            bool keep = phase < 2 || (_rules.LatePacing && _tune.PositionKeep.UntilFinal && kind != SegmentKind.Final);
            if (kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final)
            {
                if (_rules.Corners) ApplyCorner(r, seg, snap, ref speed);
                if (HairpinsOn) ApplyHairpin(r, snap, ref speed);
                if (DownhillOn) ApplyDownhill(r, seg, ref speed);
                if (CornerSkillsOn) ApplyCornerSkill(r, phase, ref speed);
                if (keep) ApplyPositionKeep(r, snap, ref speed, ref drainMul);
                // The racecraft rule (build 1.3.0).
                if (_rules.Racecraft) ApplyRacecraft(r, phase, snap, speed);
                ApplyPack(r, snap, ref speed, ref drainMul);
            }
            else if (_rules.LatePacing && keep && kind is SegmentKind.Swim or SegmentKind.Fly or SegmentKind.Climb)
                ApplyPositionKeep(r, snap, ref speed, ref drainMul);
            if (_rules.StyleHold) ApplyStyleHold(r, snap, ref speed, ref drainMul);
            if (_rules.RaceReading && phase < 2) ApplyRaceReading(r, phase, ref speed, ref drainMul);
            if (_rules.Defending && kind == SegmentKind.Final) ApplyDefending(r, snap, ref speed, ref drainMul);
            if (kind == SegmentKind.Final) ApplyDuel(r, snap, ref speed);
            if (_rules.Struggles) ApplyStruggle(r, ref speed, ref drainMul);
            if (_rules.Signatures) ApplySignature(r, phase, ref speed, ref drainMul);
            if (r.LockTarget >= 0 && (r.ChaseLine || r.ChaseKeep > 0)) ApplyChase(r, kind, snap, ref speed);
            if (_rules.Skills) ApplySkills(r, phase, ref speed, ref drainMul);
            if (_rules.RacePlans) ApplyPlan(r, kind, phase, snap, ref speed, ref drainMul);
            // Field obstacles: steered round on every leg but the fly and climb legs, and a runner
            // caught by one is slowed.
            if (_rules.FieldObstacles)
            {
                if (kind is not (SegmentKind.Fly or SegmentKind.Climb)) SteerAroundObstacle(r, seg, snap);
                if (r.ObstacleTicks > 0)
                {
                    // The obstacle slowdown applies only while ObstacleTicks is positive. Steering
                    // is still tried on the same tick.
                    speed *= r.ObstacleMul;
                    // Below half speed the mark says Stumble for the whole of it.
                    if (r.ObstacleMul < F(50, 100)) r.Action = RacerAction.Stumble;
                }
            }
            // Reach for the nearest grab worth taking inside the seeking window.
            if (_grabs && r.GrabSeek > 0) SeekItem(r, snap);
            // The move's mid-run effects (plan "Game-changing moves").
            if (_rules.Moves) ApplyMoveEffects(r, kind, ref speed, ref drainMul);
            // Every active bump multiplies in, so overlapping bumps compound.
            foreach (TimedEffect bump in r.BumpSlows) speed *= bump.Speed;          // bump-and-recover (undoc./unverified)
            // Item effects (build 1.2.0, plan "New item effects"): Burst and Stumble.
            if (r.BurstTicks > 0) { speed *= F(112, 100); r.Action = RacerAction.Burst; }
            // Stumble is applied after Burst, so both stack and the Stumble mark wins.
            if (r.StumbleTicks > 0) { speed *= F(35, 100); r.Action = RacerAction.Stumble; }
            // Inside rail (undoc./unverified): a held or guarded inside.
            if (_insideHeld || r.Guarded) ApplyGuardedInside(r, seg, snap, ref speed);
            return speed;
        }

        private Fix GradeDrain(Grade g) => F(_tune.Grades.Drain[(int)g], 100);

        /// <summary>
        /// What the rest of a runner's race will cost: the remainder of the current segment and every
        /// later one, on the fork the runner qualifies for, each weighed by its drain ratio against the
        /// current segment.
        /// </summary>
        private Fix RemainingNeed(Racer r)
        {
            Fix metres = Fix.Zero;
            for (int i = r.Segment; i < _course.Segments.Length; i++)
            {
                Segment seg = _course.Segments[i];
                // Later segments use the fork the runner qualifies for. The current segment keeps
                // the fork actually taken.
                bool alt = i == r.Segment ? r.OnAlt
                    : seg.Fork is not null && Qualifies(r, seg.Fork.Requires);
                Fix len = Fix.FromInt(alt ? seg.Fork!.Length : seg.Length);
                // Only the unfinished part of the current segment counts. The clamp keeps
                // overshoot from adding negative cost.
                if (i == r.Segment) len = Fix.Max(Fix.Zero, len - r.SegProgress);
                metres += len * SegmentDrainRatio(r, seg, alt, r.Segment);
            }
            return metres * DrainPerMetre;
        }

        /// <summary>One segment's drain ratio, relative to the runner's current segment.</summary>
        private Fix SegmentDrainRatio(Racer r, Segment seg, bool alt, int current)
        {
            Segment now = _course.Segments[current];
            Fix k = Ratio(now, r.OnAlt);
            // Each ratio is divided by the current segment's, so the current segment weighs
            // exactly 1 and the others are relative to it.
            return Ratio(seg, alt) / k;

            Fix Grade(Segment s, bool onAlt) => _rules.LatePacing
                ? GradeDrain(r.Grades.For(onAlt && s.Fork != null ? s.Fork.Kind : s.Kind)) * F(_tune.Styles.For(r.Style).Drain[1], 1000)
                : Fix.One;
            Fix FeltAt(Fix x) => r.Savvy >= 1000 || !Moment() ? x : Fix.One + (x - Fix.One) * F(r.Savvy, 1000);
            // This is true one second in five, staggered per runner by Index*7 so runners don't
            // share the same seconds.
            bool Moment() => (_tick / TicksPerSecond + r.Index * 7) % 5 == 0;
            // The felt value is kept only when it stays on the same side of 1 as the raw
            // multiplier. Otherwise the drain counts as neutral.
            Fix HazardDrain(Fix mul) => (mul < Fix.One) == (FeltAt(mul) < Fix.One) ? FeltAt(mul) : Fix.One;
            bool Immune(Hazard h) => IgnoresHazard(r, h, countAir: true);
            // A durable ability eases the drain on open ground and hazards alike.
            Fix Rhythm(Fix durable, bool air, bool climb) => r.Ability.Family == AbilityFamily.Durability && !air && !climb ? durable : Fix.One;

            Fix Ratio(Segment s, bool onAlt)
            {
                Fix rain = _weather == Weather.Rain && r.Ability.Weather == Weather.Rain ? F(115, 100) : Fix.One;
                if (onAlt) return Grade(s, onAlt) * rain * FeltAt(F(_tune.Speed.Track, 100))
                    * (HazardDrain(F(_tune.Hazard.Drain, 100)) * Rhythm(F(_tune.Abilities.Durability, 100), false, false));
                return s.Kind switch
                {
                    SegmentKind.Swim => Grade(s, onAlt) * F(14, 10) * rain * HazardDrain(F(_tune.Hazard.Drain, 100)),
                    SegmentKind.Fly => Grade(s, onAlt) * F(6, 10),
                    SegmentKind.Climb => Grade(s, onAlt) * F(13, 10),
                    SegmentKind.Hazard => Grade(s, onAlt) * rain * FeltAt(F(_tune.Speed.Track, 100))
                        * (Immune(s.Hazard) ? Fix.One : HazardDrain(F(_tune.Hazard.Drain, 100)))
                        * Rhythm(F(_tune.Abilities.Durability, 100), false, false),
                    _ => Grade(s, onAlt) * rain * FeltAt(F(_tune.Speed.Track, 100))
                };
            }
        }

        /// <summary>
        /// Integer thirds without division. For example, with a total of 900: position 299 gives
        /// phase 0, 300 gives phase 1, and 600 gives phase 2.
        /// </summary>
        private int PhaseOf(Fix pos) =>
            pos * 3 < _total ? 0 : pos * 3 < _total * 2 ? 1 : 2;

        private static bool HasType(Racer r, string type) => Array.IndexOf(r.Species.Types, type) >= 0;

        /// <summary>
        /// The one hazard resolver: a hazard-free stretch of the current segment, the Balloon's lift
        /// over the ground hazards, a hazard-immunity ability, and otherwise the species' own rules.
        /// <paramref name="countAir"/> false leaves an airborne species' standing out of the
        /// species check.
        /// </summary>
        private bool IgnoresHazard(Racer r, Hazard h, bool countAir = true)
        {
            // This needs a real segment index. A negative segment never grants the hazard-free
            // stretch.
            if (r.HazardFreeSegment == r.Segment && r.Segment >= 0) return true;
            if (r.BalloonUp && h is Hazard.Sand or Hazard.Mud or Hazard.TallGrass or Hazard.ToxicMarsh)
                return true;
            if (r.Ability.Family == AbilityFamily.HazardImmunity && r.Ability.Hazard == h) return true;
            return HazardRules.Ignores(r.Species, h, countAir);
        }

        private void ApplyWeather(Racer r, SegmentKind kind, ref Fix speed, ref Fix drain)
        {
            if (ReactImmune(r, "weather"))
            {
                // The immunity moment is raised at most once per whole second, and only when there
                // is weather at all.
                if (_weather != Weather.Clear && _tick % TicksPerSecond == 0)
                    ImmuneMoment(r, "weather");
                return;
            }
            switch (_weather)
            {
                case Weather.Rain:
                    if (kind == SegmentKind.Swim && HasType(r, "water")) speed *= F(104, 100);
                    if (HasType(r, "fire")) speed *= F(97, 100);
                    break;
                case Weather.Sun:
                    if (HasType(r, "fire") || HasType(r, "grass")) speed *= F(102, 100);
                    if (HasType(r, "water")) speed *= F(98, 100);
                    break;
                case Weather.Sandstorm:
                    // Only runners with none of the rock, ground or steel types take the sandstorm
                    // drain.
                    if (!HasType(r, "rock") && !HasType(r, "ground") && !HasType(r, "steel"))
                        drain *= F(115, 100);
                    break;
                case Weather.Snow:
                    if (HasType(r, "ice") && kind is SegmentKind.Run or SegmentKind.Final)
                        speed *= F(104, 100);
                    break;
            }
        }

        /// <summary>Per-ability race speed/drain.</summary>
        private void ApplyAbility(Racer r, SegmentKind kind, int phase,
            (Fix Pos, Fix Speed, Fix Movement, int Segment, bool Alt, bool Done)[] snap,
            ref Fix speed, ref Fix drain)
        {
            AbilityInfo ab = r.Ability;
            int second = _tick / TicksPerSecond;
            bool riderFired = false;

            switch (ab.Family)
            {
                case AbilityFamily.WeatherRider:
                    // Weather's rider: the rider's native weather, on the surface it turns.
                    if (_rules.LatePacing)
                    {
                        bool turned = ab.Weather switch
                        {
                            Weather.Rain => kind is SegmentKind.Swim,
                            // Sandstorm and Snow riders turn on the hazard legs.
                            Weather.Sandstorm => kind is SegmentKind.Hazard,
                            Weather.Snow => kind is SegmentKind.Hazard,
                            _ => kind is SegmentKind.Run or SegmentKind.Final,
                        };
                        if (_weather == ab.Weather && turned)
                        {
                            speed *= F(_tune.Weather.Rider, 100);
                            riderFired = true;
                        }
                    }
                    else if (_weather == ab.Weather
                        && kind is SegmentKind.Run or SegmentKind.Swim or SegmentKind.Hazard or SegmentKind.Final)
                    {
                        speed *= F(110, 100);
                        riderFired = true;
                    }
                    break;
                case AbilityFamily.Momentum:
                    // With splits on, the momentum steps come from the splits.
                    if (SplitsOn && SplitMomentum(r) is { } step)
                    {
                        speed *= Fix.One + F(5, 1000) * step;
                        // The weak-armor drain rises in step with the same momentum step as the
                        // speed.
                        if (ab.Key == "weak-armor") drain *= Fix.One + F(_tune.Abilities.WeakArmorDrain, 100) * step;
                        break;
                    }
                    // Moody's swing: a per-10s-block coin flip in [0.99, 1.01].
                    if (ab.Key == "moody")
                        speed *= F(99, 100) + F(2, 100) * Rng.Derive(_setup.Seed,
                            1000UL + (ulong)(r.Index * 1000 + second / 10)).NextFix();
                    else if (_rules.LatePacing)
                        speed *= Fix.One + F(5, 1000) * Math.Min(2, second / 30);   // capped at two steps
                    else
                        speed *= Fix.One + F(5, 1000) * Math.Min(4, second / 20);   // capped at four steps
                    break;
                case AbilityFamily.Comeback:
                    // Comeback: in the final third from seventh back, or once the tank is below 35%;
                    // with splits on, the splits decide.
                    int cb = SplitsOn
                        ? SplitComeback(r, kind, phase, snap)
                        : (phase == 2 && r.Rank >= 7) || r.Stamina < r.StaminaMax * F(35, 100)
                            ? _tune.Abilities.Comeback : 100;
                    // A value of 100 means no comeback. Only a changed value applies the speed and
                    // the one-time event.
                    if (cb != 100)
                    {
                        speed *= F(cb, 100);
                        if (!r.ComebackShown)
                        {
                            r.ComebackShown = true;
                            AddEvent(RaceEventKind.Ability, r.Index, Line(
                                "event.ability.kicks-in", [Who(r, "racer"), AbilityArg(ab, "ability")]),
                                "ability:" + ab.Key);
                        }
                    }
                    break;
                case AbilityFamily.Fade:
                    // Fade: once they're tired
                    if (r.Stamina < r.StaminaMax * F(50, 100)) speed *= F(_tune.Abilities.Fade, 100);
                    break;
                case AbilityFamily.Durability:
                    // Durability: slower tiring
                    drain *= F(_tune.Abilities.Durability, 100);
                    break;
                case AbilityFamily.Items:
                    // Unburden
                    if (r.UnburdenTicks > 0) speed *= F(106, 100);
                    break;
                case AbilityFamily.Rhythm:
                    // Rhythm: Truant fast for 5 seconds of every 8, slow for the other 3; Slow Start
                    // slow over the first fifth of the course.
                    if (ab.Key == "truant") speed *= (second % 8) < 5
                        ? F(_tune.Abilities.TruantFast, 100) : F(_tune.Abilities.TruantSlow, 100);
                    else if (ab.Key == "slow-start") speed *= r.Pos * 5 < _total ? F(92, 100) : F(103, 100);
                    break;
            }
            // This runs for every family, including when nothing fired.
            FamilyMoment(r, kind, phase, riderFired);
        }

        private void ApplyPositionKeep(Racer r,
            (Fix Pos, Fix Speed, Fix Movement, int Segment, bool Alt, bool Done)[] snap,
            ref Fix speed, ref Fix drain)
        {
            (Fix mid, Fix leader) = FieldSpread(snap);
            Fix offPace = r.Pos - mid;
            // A fired-up runner keeps as a front-runner, a settled reader as a pacer.
            RunningStyle kept = FiredUp(r) ? RunningStyle.FrontRunner
                : r.ReadSettled > 0 ? RunningStyle.PaceChaser : r.Style;
            PositionKeepTuning keep = _tune.PositionKeep;
            StyleTuning curve = _tune.Styles.For(kept);
            Fix allowance = F(curve.Allowance, 1);
            // The checks are tried in order and only the first match applies: pressing as a
            // front-runner, the leash to the leader, easing ahead of the mid, then chasing from
            // behind.
            if (kept == RunningStyle.FrontRunner && leader - r.Pos > F(3, 1))
            {
                speed *= Kept(r, F(keep.Press[0], 1000));
                drain *= Kept(r, F(keep.Press[1], 1000));
            }
            else if (curve.Leash > 0 && leader - r.Pos > F(curve.Leash, 1))
            {
                speed *= Kept(r, F(keep.Chase[0], 1000));
                drain *= Kept(r, F(keep.Chase[1], 1000));
            }
            else if (offPace > allowance)
            {
                speed *= Kept(r, F(keep.Ease[0], 1000));
                drain *= Kept(r, F(keep.Ease[1], 1000));
            }
            else if (offPace < -F(keep.ChaseBehind, 1))
            {
                speed *= Kept(r, F(keep.Chase[0], 1000));
                drain *= Kept(r, F(keep.Chase[1], 1000));
            }
        }

        /// <summary>
        /// The middle and the front of the live field, cached on the snapshot it was computed from,
        /// so every runner on the tick shares one sort.
        /// </summary>
        private (Fix Mid, Fix Leader) FieldSpread(
            (Fix Pos, Fix Speed, Fix Movement, int Segment, bool Alt, bool Done)[] snap)
        {
            // The cache is keyed on the snapshot's reference, not its contents. A snapshot must
            // not be changed in place during a tick, or later runners would get the spread of the
            // old positions.
            if (ReferenceEquals(snap, _spreadOf)) return _spread;
            // At least one runner must still be live, because the indexing below has nothing to
            // read from an empty array.
            Fix[] live = snap.Where(x => !x.Done).Select(x => x.Pos).OrderBy(p => p).ToArray();
            _spreadOf = snap;
            // The mid is the element at index Length/2, so with an even count it is the upper of
            // the two middle positions. For example, 4 live runners give index 2 and 5 live
            // runners give index 2.
            return _spread = (live[live.Length / 2], live[^1]);
        }

        // The furthest live position, or `none` when the whole field is through the line.
        private static Fix LeaderPos((Fix Pos, Fix Speed, Fix Movement, int Segment, bool Alt, bool Done)[] snap,
            Fix none)
        {
            bool has = false;
            Fix best = none;
            // When no runner is live, the caller's `none` value comes back unchanged.
            foreach (var s in snap) if (!s.Done && (!has || s.Pos > best)) { best = s.Pos; has = true; }
            return best;
        }
    }
}
