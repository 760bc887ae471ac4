/*
 * Works out, for each racer on every tick, the speed and drain changes that come from signature
 * clauses, signature effects, skills and lulls. UpdateClauses folds every clause that holds into
 * fields on the racer, and ApplySignature then multiplies the stored values into speed and drain.
 * InitSkills fills r.Skills, which TrySkills, ApplySkills and TickSkills all read, so it has to
 * run before them. TrySkills fires each triggered skill through Fire, which adds timed effects;
 * ApplySkills folds those effects in, and TickSkills ages them. Before any condition is tested,
 * the _tRacer, _tSnap, _tSeg, _tKind and _tLeaderPos fields are set for the racer being checked.
 */
using System.Linq;

namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        /// <summary>
        /// Rebuilds every clause-driven racer field from scratch on each call, and clears
        /// _insideHeld so that it reflects only this pass.
        /// </summary>
        private void UpdateClauses(AuraFrame[] snap)
        {
            _insideHeld = false;
            foreach (var r in _racers)
            {
                var clauses = r.Signature?.Always;
                if (clauses is null || r.Finished) continue;
                // Sets the per-racer context before any clause condition is tested; TrySkills sets
                // the same fields before it checks its triggers.
                _tRacer = r; _tSnap = snap; _tSeg = _course.Segments[r.Segment];
                _tKind = CurrentKind(r, _tSeg); _tLeaderPos = LeaderPos(snap, r.Pos);
                // Every accumulator starts neutral: multipliers at one, the thousandths caps at
                // 1000, floor and the maxima at zero, and grabLanes at -1, so any clause lane
                // count of zero or more replaces it.
                var speed = Fix.One; var drainMul = Fix.One; var accel = Fix.One;
                var wade = 1000; var bend = 1000; var climb = 1000; var floor = 0;
                var shift = Fix.One; var gap = Fix.One; var box = Fix.One; var look = Fix.One;
                var inside = false; var slip = 0; var spurt = Fix.One; var margin = 0;
                var aura = false; var useless = false; bool? holdMark = null; bool? liftMark = null;
                var takes = false; bool? liftTake = null; bool? liftCover = null;
                var slow = Fix.One;
                var drain = Fix.One;
                var grabLanes = -1; var grabSeek = 0; var grabTaste = 0;
                var immune = Immunities.None;
                var react = 0; var spurtReact = 0;
                var duel = 0; var hold = false;
                var chaseKeep = 0; var chaseOnly = false; var line = false;
                for (var i = 0; i < clauses.Length; i++)
                {
                    // useless is set even for clauses that are skipped below, so naming the aura
                    // anywhere is enough; aura is set only by a clause that holds.
                    var c = clauses[i]; useless |= c.Aura;
                    // due keeps last pass's state before the flag is cleared, so only clauses that
                    // pass the checks below end up on again.
                    var due = r.ClauseOn[i]; r.ClauseOn[i] = false;
                    // Because && binds tighter than ||, a "before" clause applies only while the
                    // signature is unused and an "after" clause only once it has been used.
                    if (c.Phase == "before" && r.SignatureUsed || c.Phase == "after" && !r.SignatureUsed) continue;
                    // A clause with an end condition stays on once started, until that condition holds.
                    if (r.ClauseUntil?[i] is { } until
                            ? until.Holds(_varOf) || !due && r.ClauseWhen[i] is { } start && !start.Holds(_varOf)
                            : r.ClauseWhen[i] is { } now && !now.Holds(_varOf)) continue;
                    // A clause with an end condition gets here when that end doesn't hold and it
                    // was already on, has no start condition, or its start holds. A clause without
                    // one gets here when its start condition holds or is absent.
                    r.ClauseOn[i] = true;
                    var sig = r.Signature!;
                    // The Tenths value is read in thousandths: 50 gives a factor of 1.05, and two
                    // such clauses give 1.05 × 1.05 = 1.1025.
                    speed *= Fix.One + F(sig.Tenths(SignatureField.ClauseSpeed, c.Speed), 1000);
                    var move = Fix.One + F(sig.Tenths(SignatureField.ClauseDrain, c.Drain), 1000);
                    // A factor below zero only sets a flag; its size is multiplied in and the sign
                    // is applied once at the end. For example, a value of -1500 gives move = -0.5,
                    // drainMul is multiplied by 0.5, and ClauseDrain ends up at -0.5 even if
                    // several clauses are negative.
                    if (move < Fix.Zero) takes = true;
                    drainMul *= Fix.Abs(move);
                    accel *= Fix.One + F(sig.Tenths(SignatureField.ClauseAccel, c.Accel), 1000);
                    // The stricter answer wins for every key a clause sets.
                    wade = Math.Min(wade, sig.Tenths(SignatureField.ClauseWade, c.Wade));
                    bend = Math.Min(bend, sig.Tenths(SignatureField.ClauseBend, c.Bend));
                    climb = Math.Min(climb, sig.Tenths(SignatureField.ClauseClimb, c.Climb));
                    floor = Math.Max(floor, sig.Tenths(SignatureField.ClauseFloor, c.Floor));
                    if (c.Aura) aura = true;
                    if (c.Lanes is { } read)
                    {
                        // The lane factors multiply by the value over 1000 with no added one, so
                        // 1000 is neutral and 500 halves the factor.
                        shift *= F(sig.Tenths(SignatureField.LanesShift, read.Shift), 1000);
                        gap *= F(sig.Tenths(SignatureField.LanesGap, read.Gap), 1000);
                        box *= F(sig.Tenths(SignatureField.LanesBox, read.Box), 1000);
                        look *= F(sig.Tenths(SignatureField.LanesLook, read.Look), 1000);
                        inside |= read.Inside;
                        // Zero means no slip. The smallest positive slip among holding clauses
                        // wins, and a non-positive slip is ignored.
                        if (read.Slip > 0) slip = slip == 0 ? read.Slip : Math.Min(slip, read.Slip);
                    }
                    if (c.Spurt is { } kick)
                    {
                        // Clauses compose multiplicatively rather than taking
                        // one value.
                        spurt *= F(sig.Tenths(SignatureField.SpurtCap, kick.Cap), 1000);
                        // The margin keeps the largest value from any holding clause.
                        margin = Math.Max(margin, kick.Margin);
                    }
                    // These four results stay nullable, so an unset state can stay apart from
                    // false; Settle folds in each holding clause in order.
                    holdMark = Settle(holdMark, c.Marked); liftMark = Settle(liftMark, c.Covered);
                    liftCover = Settle(liftCover, c.Covers);
                    liftTake = Settle(liftTake, c.Drafts);
                    if (c.Drafted is { } staled)
                    {
                        // When the racer is drafted, a value of 200 gives slow 0.8 and drain 1.2,
                        // and further clauses multiply into both.
                        slow *= Fix.One - F(sig.Tenths(SignatureField.DraftedSlow, staled.Slow), 1000);
                        drain *= Fix.One + F(sig.Tenths(SignatureField.DraftedDrain, staled.Drain), 1000);
                    }
                    if (c.Grab is { } reach)
                    {
                        // The grab fields take the maximum across holding clauses; lanes uses the
                        // raw clause value, while seek and taste go through Tenths.
                        var clauseGrabLanes = Math.Max(grabLanes, reach.Lanes);
                        var clauseGrabSeek = Math.Max(grabSeek, sig.Tenths(SignatureField.GrabSeek, reach.Seek));
                        grabTaste = Math.Max(grabTaste, sig.Tenths(SignatureField.GrabTaste, reach.Taste));
                        grabSeek = clauseGrabSeek;
                        grabLanes = clauseGrabLanes;
                    }
                    // Immunities are indexed per clause and ORed in only for clauses that hold.
                    if (r.ClauseImmune is not null) immune |= r.ClauseImmune[i];
                    if (c.React is { } guard)
                    {
                        // The react gaps take the maximum and are in tenths of a second; they
                        // become ticks at 113.
                        var clauseReact = Math.Max(react, sig.Tenths(SignatureField.ReactGap, guard.Gap));
                        spurtReact = Math.Max(spurtReact, sig.Tenths(SignatureField.ReactSpurt, guard.Spurt));
                        react = clauseReact;
                    }
                    if (c.Duel is { } set)
                    {
                        // Hold is a nullable flag, so only an explicit true turns it on, and one
                        // such clause is enough.
                        var clauseHold = hold || set.Hold == true;
                        var clauseDuel = Math.Max(duel, sig.Tenths(SignatureField.DuelCost, set.Cost));
                        hold = clauseHold;
                        duel = clauseDuel;
                    }
                    if (c.Chase is { } seek)
                    {
                        // line and chaseOnly are on if any holding clause sets them; keep takes
                        // the maximum.
                        var clauseLine = line || seek.Line;
                        var clauseChaseKeep = Math.Max(chaseKeep, sig.Tenths(SignatureField.ChaseKeep, seek.Keep));
                        chaseOnly = chaseOnly || seek.Only;
                        chaseKeep = clauseChaseKeep;
                        line = clauseLine;
                    }
                }
                // Every field is written even when no clause holds, so last tick's values are
                // replaced by the neutral defaults.
                r.ChaseLine = line;
                r.ChaseKeep = chaseKeep;
                r.ChaseOnly = chaseOnly;
                r.Immune = immune;
                // Tenths of a second become ticks with integer division: a value of 15 gives 15 ×
                // TicksPerSecond / 10, with any remainder dropped.
                r.ReactGap = react * TicksPerSecond / 10;
                r.ReactSpurt = spurtReact * TicksPerSecond / 10;
                r.DuelHold = hold;
                r.DuelCost = duel;
                r.GrabLanes = grabLanes;
                r.GrabSeek = grabSeek;
                r.GrabTaste = grabTaste;
                r.ClauseSpeed = speed;
                r.ClauseDrain = takes ? -drainMul : drainMul;
                r.ClauseAccel = accel;
                r.ClauseWade = wade;
                r.ClauseBend = bend;
                r.ClauseClimb = climb;
                r.ClauseFloor = floor;
                // Inside is cancelled while the racer is stumbling, eating, sleeping or frozen,
                // and _insideHeld sees only this filtered value.
                inside &= r.StumbleTicks == 0 && r.EatTicks == 0 && r.SleepTicks == 0 && r.FreezeTicks == 0;
                r.ClauseShift = shift; r.ClauseGap = gap; r.ClauseBox = box; r.ClauseLook = look;
                r.ClauseInside = inside;
                r.ClauseSlip = slip * TicksPerSecond / 10;
                r.ClauseSpurt = spurt; r.ClauseMargin = margin;
                _insideHeld |= inside;
                // No clause names the aura, or one that holds does.
                r.AuraHeld = !useless || aura;
                r.ClauseMarked = holdMark; r.ClauseCovered = liftMark; r.ClauseCovers = liftCover;
                r.ClauseDrafts = liftTake; r.DraftedSpeed = slow; r.DraftedDrain = drain;
                // Shields update only here, after the clause fields are set, so racers with no
                // clauses or who have finished skip their shield update in this method.
                if (r.ShieldLeft.Length != 0) UpdateShields(r, snap);
            }
            // Jumps run after the loop, so they see the ClauseOn state of every racer for this
            // tick.
            if (_clauseJumps) ClauseJumps(snap);
        }

        // An effect's distance from one, scaled by the racer's clause wade in
        // thousandths.
        private static Fix Felt(Racer r, Fix effect) => r.ClauseWade == 1000 ? effect
            : Fix.One + (effect - Fix.One) * F(r.ClauseWade, 1000);

        /// <summary>
        /// The weather name is lowercased for the lookup. A missing map or key gives 100, and a
        /// negative entry is raised to 0.
        /// </summary>
        private int WeatherPercent(Dictionary<string, int>? weather)
            => weather is not null && weather.TryGetValue(_weather.ToString().ToLowerInvariant(), out var p)
                ? Math.Max(0, p) : 100;

        // The nearest free lane at least one lane away, or null when none is open.
        private Fix? OpenLane(Racer r, AuraFrame[] snap)
        {
            // bestDistance starts at 100 lanes, so any candidate nearer than that wins.
            Fix? best = null; var bestDistance = F(100, 1);
            var rail = RailDir(r.Segment);
            // Steps go outward from the rail, and a tie is skipped by >=, so at equal distance the
            // lane nearer the rail wins.
            for (var step = 0; step <= OuterLane; step++)
            {
                int lane = FromRail(F(step, 1), rail).Floor;
                var dist = Fix.Abs(F(lane, 1) - r.Lane);
                // A distance under one lane covers the racer's own lane, which never counts as
                // open.
                if (dist < Fix.One || dist >= bestDistance) continue;
                var free = true;
                for (var j = 0; j < snap.Length && free; j++)
                {
                    if (j == r.Index || snap[j].Finished || snap[j].Segment != r.Segment || snap[j].OnAlt != r.OnAlt) continue;
                    var gap = snap[j].Pos - r.Pos;
                    // A lane is blocked by any racer in the same segment and path whose position
                    // is from 1.5 lengths behind to 3 lengths ahead and who is within one lane of
                    // it.
                    if (gap > F(-15, 10) && gap < F(3, 1) && Fix.Abs(snap[j].Lane - F(lane, 1)) < Fix.One) free = false;
                }
                if (free) { best = F(lane, 1); bestDistance = dist; }
            }
            return best;
        }

        private int ThrowTarget(Racer r, AuraFrame[] snap, Fix reach)
        {
            // Returns -1 when no rival qualifies.
            var names = ThrowTargets(r, snap, reach, 1);
            return names.Count > 0 ? names[0] : -1;
        }

        private List<int> ThrowTargets(Racer r, AuraFrame[] snap, Fix reach, int count)
        {
            // Only rivals ahead and within reach count. A lane gap over 1.5 adds a full reach, so
            // with reach 10, a rival 8 ahead in lane scores 8 and beats a rival 2 ahead but 3
            // lanes off, who scores 12. Ties go to the lower index.
            var candidates = new List<(int Index, Fix Effective)>();
            for (var j = 0; j < snap.Length; j++)
            {
                if (j == r.Index || snap[j].Finished || snap[j].Segment != r.Segment || snap[j].OnAlt != r.OnAlt) continue;
                var sig = r.Signature;
                // With a signature, a rival must be both preferred and picked by the signature's
                // rival filter.
                if (sig is not null && (!Preferred(r, sig, j) || !Picks(r, sig.Rivals, j))) continue;
                var dist = snap[j].Pos - r.Pos;
                if (dist <= Fix.Zero || dist > reach) continue;
                candidates.Add((j, dist + (Fix.Abs(snap[j].Lane - r.Lane) > F(3, 2) ? reach : Fix.Zero)));
            }
            return candidates.OrderBy(x => x.Effective).ThenBy(x => x.Index).Take(count).Select(x => x.Index).ToList();
        }

        /// <summary>
        /// Applies, in order: the weather boost, the "before" effect while the signature is unused,
        /// the clause values stored by UpdateClauses, and then the timed signature effects.
        /// </summary>
        private void ApplySignature(Racer r, int phase, ref Fix speed, ref Fix drain)
        {
            // Weather never asks whether the signature was used.
            if (r.Signature?.Weather is { } forecast)
            {
                var percent = WeatherOf(r.Signature).Speed;
                if (percent != 0)
                    speed *= Fix.One + F(r.Signature.Tenths(SignatureField.WeatherSpeed, percent), 1000);
            }

            if (r.Signature?.Before is { } before && !r.SignatureUsed)
            {
                var e = Fix.One + F(r.Signature.Tenths(SignatureField.BeforeSpeed, before.Speed), 1000);
                speed *= e;
                // The "before" drain multiplies by the value over 1000 with no added one, so 1000
                // leaves drain unchanged.
                drain *= F(r.Signature.Tenths(SignatureField.BeforeDrain, before.Drain), 1000);
            }

            // The clauses that met their condition this tick compose after `before`.
            if (r.Signature?.Always != null)
            {
                speed *= r.ClauseSpeed;
                // ClauseDrain can be negative, which flips the sign of drain.
                drain *= r.ClauseDrain;
            }

            // With no timed effects the method returns here, so only timed effects can switch Run
            // to Burst.
            if (r.SigEffects.Count == 0) return;
            var signature = Fix.One;
            foreach (var effect in r.SigEffects)
            {
                signature *= effect.Speed;
                drain *= effect.Drain;
            }
            // Under late pacing in phases 0 and 1, only 60% of the deviation is kept: 1.2 becomes
            // 1.12 and 0.9 becomes 0.94.
            if (_rules.LatePacing && phase < 2)
                signature = Fix.One + (signature - Fix.One) * F(6, 10);
            speed *= signature;
            // Only a boost above one switches Run to Burst; other actions are left alone.
            if (signature > Fix.One && r.Action == RacerAction.Run)
                r.Action = RacerAction.Burst;
        }

        /// <summary>
        /// The loop walks backward so that RemoveAt doesn't skip entries. An effect with one tick
        /// or less left is dropped, and any other loses a tick.
        /// </summary>
        private void TickSignature(Racer r)
        {
            for (var i = r.SigEffects.Count - 1; i >= 0; i--)
                if (r.SigEffects[i].Ticks <= 1)
                    r.SigEffects.RemoveAt(i);
                else
                    r.SigEffects[i] = r.SigEffects[i] with { Ticks = r.SigEffects[i].Ticks - 1 };
            // Delayed effects move in once _tick reaches their time. Because they arrive after the
            // aging loop, each one keeps its full tick count for this call.
            for (var i = r.SigLater.Count - 1; i >= 0; i--)
                if (_tick >= r.SigLater[i].Time)
                {
                    r.SigEffects.Add(r.SigLater[i].Effect);
                    r.SigLater.RemoveAt(i);
                }
        }

        /// <summary>
        /// A null style or distance matches anything, and names are compared without regard to
        /// case.
        /// </summary>
        internal static bool SkillFits(RunningStyle style, DistanceClass distance, SkillInfo s)
            => (s.Style is null || string.Equals(s.Style, style.ToString(), StringComparison.OrdinalIgnoreCase))
               && (s.Distance is null || string.Equals(s.Distance, distance.ToString(), StringComparison.OrdinalIgnoreCase));

        // The ready roll's chance, in percentage points. Pulled out so the
        // shape of its curve can be checked without running a race.
        internal static int ReadyChance(int wits) => int.Clamp(100 - 9000 / Math.Max(1, wits), 20, 100);

        /// <summary>
        /// The pool is sorted by key in ordinal order, so seeded draws give the same picks whatever
        /// order the dictionary holds.
        /// </summary>
        private void InitSkills()
        {
            var skills = _pack.Skills.Values
                .Where(s => s.Tier == "normal" && !s.Inherited)
                .OrderBy(s => s.Key, StringComparer.Ordinal)
                .ToArray();
            foreach (var r in _racers)
            {
                IEnumerable<string> keys;
                if (r.Entry.Skills is not null)
                    keys = r.Entry.Skills;
                else
                {
                    // The draw stream is seeded at 51000 plus the index and the ready roll at
                    // 50000 plus the index, so the two sequences are independent.
                    var roll = Rng.Derive(_setup.Seed, 51000ul + (ulong)r.Index);
                    // Weather skills are never drawn, since the forecast decides
                    // whether they fire; course-conditioned skills stay keyed-only too.
                    var pool = skills.Where(s => SkillFits(r.Entry.Style, _distance, s)
                        && s.Weather is null && !s.CourseOnly).ToList();
                    var chosen = new List<string>();
                    // Draws up to four skills without replacement; a smaller pool gives fewer.
                    while (chosen.Count < 4 && pool.Count > 0)
                    {
                        var pick = roll.Next(pool.Count);
                        chosen.Add(pool[pick].Key);
                        pool.RemoveAt(pick);
                    }
                    keys = chosen;
                }
                // Listed keys lose duplicates, and an unknown key throws rather than being
                // skipped.
                var infos = keys.Distinct().Select(k =>
                    _pack.Skills.TryGetValue(k, out var i) ? i
                        : throw new KeyNotFoundException($"Unknown skill '{k}'")).ToList();
                // A skill that another fielded skill upgrades is dropped.
                infos.RemoveAll(s => infos.Any(g => g.Upgrades == s.Key));
                var ready = Rng.Derive(_setup.Seed, 50000ul + (ulong)r.Index);
                // For example, 300 wits give 100 − 30 = 70; 90 wits give 0, raised to the floor of
                // 20; and only wits above 9000 reach 100.
                var chance = ReadyChance(r.Wits);
                // The ready roll is drawn only for non-passive skills that fit and ready on this
                // course, so skills that don't qualify consume no draws. Triggers are parsed once
                // and cached in Triggers.
                r.Skills = infos.Select(s => new SkillSlot
                {
                    Info = s,
                    When = s is { Passive: false, When: not "" } ? Triggers.GetOrAdd(s.When, Trigger.Parse) : null,
                    Ready = SkillFits(r.Style, _distance, s) && s.ReadiesOn(_course)
                        && (s.Passive || ready.Next(100) < chance),
                    Phases = s is { Passive: true, When: not "" } p ? PassivePhases(Triggers.GetOrAdd(p.When, Trigger.Parse)) : null,
                }).ToArray();
            }
        }

        /// <summary>
        /// The trigger is tested once for each phase 0 to 2, with every other variable read as
        /// zero, so a passive condition on anything but phase is judged at zero.
        /// </summary>
        private static bool[] PassivePhases(Trigger when)
            => Enumerable.Range(0, 3).Select(p => when.Holds(v => v == Trigger.Var.Phase ? p : 0)).ToArray();

        /// <summary>
        /// A skill with no weather fires in any weather.
        /// </summary>
        private bool SkillWeather(SkillInfo s)
            => s.Weather is null || string.Equals(s.Weather, _weather.ToString(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A sleeping, eating or frozen racer tries no skills.
        /// </summary>
        private void TrySkills(AuraFrame[] snap)
        {
            foreach (var r in _racers)
            {
                if (r.Skills.Length == 0 || r.Finished) continue;
                if (r.SleepTicks > 0 || r.EatTicks > 0 || r.FreezeTicks > 0) continue;
                var evaluated = false;
                foreach (var k in r.Skills)
                {
                    var info = k.Info;
                    if (!k.Ready || info.Passive || k.When is null || k.Used >= info.Uses
                        || k.CooldownTicks > 0 || !SkillWeather(info)) continue;
                    // The context is set at most once per racer, and only when some skill is
                    // eligible, so racers with nothing to try do no lookups.
                    if (!evaluated)
                    {
                        _tRacer = r; _tSnap = snap; _tSeg = _course.Segments[r.Segment];
                        _tKind = CurrentKind(r, _tSeg); _tLeaderPos = LeaderPos(snap, r.Pos);
                        evaluated = true;
                    }
                    if (!k.When.Holds(_varOf)) continue;
                    // Every eligible skill whose trigger holds fires, so several can fire in the
                    // same tick.
                    Fire(r, k, snap);
                }
            }
        }

        private void Fire(Racer r, SkillSlot k, AuraFrame[] snap)
        {
            var info = k.Info;
            // The use and the cooldown are spent before the Removed check, so a removed skill
            // still costs a use and starts its cooldown.
            k.Used++;
            k.CooldownTicks = info.Cooldown * TicksPerSecond;
            if (Removed(r, MomentKind.Skill, $"skill:{info.Key}")) return;
            var seconds = info.Seconds * TicksPerSecond;
            // Speed and drain are in hundredths: a speed of 20 gives 1.2 and a drain of 100 is
            // neutral. The self effect lasts at least one tick.
            if (info.Speed != 0 || info.Drain != 100)
                r.SkillEffects.Add(Logged(r, new TimedEffect(Fix.One + F(info.Speed, 100),
                    F(info.Drain, 100), Math.Max(1, seconds)), $"skill:{info.Key}", r.Index));
            if (info.Heal > 0)
            {
                // Heal is a share of max stamina, scaled to two thirds under late pacing: 30
                // restores 0.3 of max, or 0.2. The result is capped at max.
                r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.StaminaMax * F(info.Heal, 100)
                    * (_rules.LatePacing ? F(2, 3) : Fix.One));
                if (r.Exhausted && r.Stamina > Fix.Zero) r.Exhausted = false;
            }

            var target = -1;
            if (info.Slow > 0)
                for (var j = 0; j < snap.Length; j++)
                {
                    if (j == r.Index || snap[j].Finished || snap[j].Segment != r.Segment
                        || snap[j].OnAlt != r.OnAlt) continue;
                    // Range is measured in lengths either way. Daze-immune, shielded and removed
                    // rivals are passed over.
                    if (Fix.Abs(snap[j].Pos - r.Pos) > F(info.Range, 1) || Immune(_racers[j], Immunities.Daze)
                        || Shielded(_racers[j], r)) continue;
                    if (Removed(_racers[j], MomentKind.Hit, $"skill:{info.Key}", r.Index)) continue;
                    _racers[j].SkillEffects.Add(Logged(_racers[j],
                        new TimedEffect(Fix.One - F(info.Slow, 100), Fix.One, seconds),
                        $"skill:{info.Key}", r.Index));
                    // The reported target is the nearest rival hit; on a tie the earlier index
                    // stays.
                    if (target < 0 || Fix.Abs(snap[j].Pos - r.Pos) < Fix.Abs(snap[target].Pos - r.Pos))
                        target = j;
                }

            // landed is true when any rival was hit, and otherwise null.
            SkillEvent(r, info, target, target < 0 ? null : true);
        }

        private void SkillEvent(Racer r, SkillInfo s, int target, bool? landed)
        {
            // Custom text gets the racer's name as its {0} argument; skills without text use the
            // generic skill line.
            if (s.Text != "")
                ContentEvent(RaceEventKind.Skill, r, ContentKeys.Key("skill", s.Key, "text"),
                    string.Format(s.Text, Name(r)), $"skill:{s.Key}", target, landed);
            else
                AddEvent(RaceEventKind.Skill, r.Index, Line("event.skill.uses", Who(r), new("skill", LineArgKind.Skill, s.Key)),
                    $"skill:{s.Key}", target, landed);
        }

        private void ApplySkills(Racer r, int phase, ref Fix speed, ref Fix drain)
        {
            var multiplier = Fix.One;
            // Timed effect speeds go into the multiplier, so they are capped below, while their
            // drains multiply into drain directly.
            foreach (var effect in r.SkillEffects)
            {
                multiplier *= effect.Speed;
                drain *= effect.Drain;
            }
            foreach (var k in r.Skills)
            {
                var s = k.Info;
                // A passive skill applies while it is ready and the weather fits, in every phase
                // unless its phase table excludes the current one.
                if (!s.Passive || !k.Ready || !SkillWeather(s) || (k.Phases is not null && !k.Phases[phase])) continue;
                multiplier *= Fix.One + F(s.Speed, 100);
                drain *= F(s.Drain, 100);
                // Each passive skill is announced once, on a tick that falls on a whole second.
                if (!k.Shown && _tick % TicksPerSecond == 0)
                {
                    k.Shown = true;
                    SkillEvent(r, s, -1, null);
                }
            }

            if (multiplier == Fix.One) return;
            // The cap applies before late pacing, so the paced value stays at or below it.
            multiplier = Fix.Min(multiplier, SkillSpeedCap);
            if (_rules.LatePacing && phase < 2) multiplier = Fix.One + (multiplier - Fix.One) * F(6, 10);
            speed *= multiplier;
            // A skill boost must be above 1.02 to switch Run to Burst.
            if (multiplier > F(102, 100) && r.Action == RacerAction.Run) r.Action = RacerAction.Burst;
        }

        private void TickSkills(Racer r)
        {
            foreach (var k in r.Skills)
                if (k.CooldownTicks > 0) k.CooldownTicks--;
            for (var i = r.SkillEffects.Count - 1; i >= 0; i--)
                if (r.SkillEffects[i].Ticks <= 1) r.SkillEffects.RemoveAt(i);
                else r.SkillEffects[i] = r.SkillEffects[i] with { Ticks = r.SkillEffects[i].Ticks - 1 };
        }

        private void UpdateSpurts(AuraFrame[] snap)
        {
            // When lulls are off, LullSpurt and LullMargin are not reset here.
            if (!_lulls) return;
            foreach (var r in _racers)
            {
                // Each tick starts neutral; hits whose end tick has passed are dropped, and the
                // rest are applied again.
                r.LullSpurt = Fix.One;
                r.LullMargin = 0;
                var hits = r.SpurtHits;
                if (hits is null) continue;
                hits.RemoveAll(h => _tick >= h.Item1);
                foreach (var hit in hits) Lull(r, hit.Item2, hit.Item3);
            }

            // Clauses that hold this tick cut the late sprint of the rivals in reach.
            foreach (var r in _racers)
            {
                var clauses = r.Signature?.Always;
                if (clauses is null || r.Finished) continue;
                var sig = r.Signature!;
                for (var i = 0; i < clauses.Length; i++)
                {
                    // This uses the ClauseOn flags from the latest UpdateClauses, so clauses that
                    // hold there also cut rivals here.
                    if (!r.ClauseOn[i] || clauses[i].RivalSpurt is not { } kick) continue;
                    for (var j = 0; j < snap.Length; j++)
                        if (InReach(r, sig, snap, j, false) && Picks(r, clauses[i].Rivals, j))
                            Lull(_racers[j], F(sig.Tenths(SignatureField.ClauseRivalSpurtCap, kick.Cap), 1000), kick.Margin);
                }
            }
        }

        private static void Lull(Racer racer, Fix cap, int margin)
        {
            // Caps compound and the margin takes the maximum: caps of 0.9 and 0.8 give 0.72.
            racer.LullSpurt *= cap;
            racer.LullMargin = Math.Max(racer.LullMargin, margin);
        }

        // The move's note picks the target: "alongside" takes the nearest within
        // three lengths either way, "hits everyone" the first the quake reaches,
        // and anything else the nearest ahead.
        private int StrikeTarget(Racer r, MoveInfo m, AuraFrame[] snap) => m.Note switch
        {
            "alongside" => Nearest(r, snap, F(-AlongsideReach, 1), F(AlongsideReach, 1)),
            "hits everyone" => QuakeReaches(r, snap) is { Count: > 0 } reached ? reached[0].Index : -1,
            _ => Nearest(r, snap, F(1, 1), F(StrikeReach, 1)),
        };
    }
}
