/*
 * Decides whether a move lands and how hard it hits, which statuses a racer resists or takes, how
 * timed effects, statuses and traps bend speed and drain each tick, and when cleared obstacles
 * come back and which move clears them. Lands runs a fixed chain of checks (accuracy roll,
 * evasion, hit moments, guard, decoy, counter, reactions, type immunity, type factor) and leaves a
 * multiplier plus a HitNote that SayHit turns into a line key. Inflict sets a status and its tick
 * counts, TickMoveTimers counts them down, and ApplyMoveEffects reads them to scale speed and
 * drain. Obstacle state lives in three per-segment arrays that InitObstacles must allocate before
 * ClearObstacle or UpdateObstacles run.
 */
using System;
using System.Collections.Generic;

namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        // the line a move hit writes: super or weak, and softened by a terrain when one took the edge off
        private void SayHit(Racer r, MoveInfo m, Racer t, HitNote note, string did)
        {
            // The key is the verb plus optional suffixes, e.g. did "hit" with a Super note
            // softened by a terrain gives "event.move.hit-super-soft", while a plain neutral hit
            // stays "event.move.hit".
            var key = "event.move." + did
                + note.Kind switch
                {
                    NoteKind.Super => "-super",
                    NoteKind.Weak => "-weak",
                    _ => "",
                }
                + (note.Softened != Terrain.None ? "-soft" : "");
            var args = new List<LineArg> { Who(r, "racer"), MoveArg(m, "move"), Who(t, "target") };
            // The terrain argument is only added for the "-soft" keys, so each key gets exactly
            // the arguments its line expects.
            if (note.Softened != Terrain.None) args.Add(TerrainArg(note.Softened, "terrain"));
            Say(r, Line(key, args.ToArray()), t.Index, true);
        }

        private bool LikesWeather(Racer r, Weather w)
        {
            // A weather-rider ability tuned to this weather counts before any type check; weathers
            // not listed below give false.
            if (r.Ability.Family == AbilityFamily.WeatherRider && r.Ability.Weather == w) return true;
            return w switch
            {
                Weather.Rain => HasType(r, "water"),
                Weather.Sun => HasType(r, "fire") || HasType(r, "grass"),
                Weather.Sandstorm => HasType(r, "rock") || HasType(r, "ground") || HasType(r, "steel"),
                Weather.Snow => HasType(r, "ice"),
                _ => false,
            };
        }

        /// <summary>
        /// Only a move whose Note is exactly "binds a swimmer" is restricted, and it fits only when
        /// the target's current stretch reads as Swim; every other move always fits.
        /// </summary>
        private bool BindFits(MoveInfo m, int target)
            => m.Note != "binds a swimmer"
                || CurrentKind(_racers[target], _course.Segments[_racers[target].Segment]) == SegmentKind.Swim;

        // someone slower close ahead in the same lane
        private bool Boxed(Racer r, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool OnAlt, bool Gone)[] snap)
        {
            // snap is indexed by racer index, the same as r.Index, so the racer skips itself and
            // anyone gone, on another segment or on the other route.
            for (var i = 0; i < snap.Length; i++)
            {
                if (i == r.Index || snap[i].Gone || snap[i].Segment != r.Segment || snap[i].OnAlt != r.OnAlt) continue;
                var gap = snap[i].Pos - r.Pos;
                // Only a racer strictly ahead by less than 2.5, within one lane and moving slower
                // counts, so someone level or behind never boxes this one in.
                if (gap > Fix.Zero && gap < F(25, 10)
                    && Fix.Abs(snap[i].Lane - r.Lane) < Fix.One && snap[i].Speed < r.Speed)
                    return true;
            }
            return false;
        }

        // the closest rival on the same stretch within [min, max] of this one; -1 when none
        private int Nearest(Racer r, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool OnAlt, bool Gone)[] snap,
            Fix min, Fix max, bool needsNoStatus = false)
        {
            var best = -1;
            // Starts far beyond any real gap so the first rival in range wins; gaps are signed, so
            // a negative min lets racers behind count, and the closest by absolute distance is
            // kept.
            var bestGap = F(1000, 1);
            for (var i = 0; i < snap.Length; i++)
            {
                if (i == r.Index || snap[i].Gone || snap[i].OnAlt != r.OnAlt || snap[i].Segment != r.Segment) continue;
                // With needsNoStatus, anyone carrying a status or still asleep is passed over.
                if (needsNoStatus && (_racers[i].Status != StatusCondition.None || _racers[i].SleepTicks > 0)) continue;
                var gap = snap[i].Pos - r.Pos;
                if (gap < min || gap > max) continue;
                // Strict less-than keeps the lower index when two rivals are equally close.
                if (Fix.Abs(gap) < bestGap)
                {
                    bestGap = Fix.Abs(gap);
                    best = i;
                }
            }
            return best;
        }

        private bool TraverseFits(Racer r, MoveInfo m, Segment seg, SegmentKind kind)
        {
            // Hazard moves need the stretch to be a hazard this racer does not ignore; a move
            // naming no hazard (default) fits any hazard, otherwise the names must match.
            if (m.Segment == SegmentKind.Hazard)
                return seg.Kind == SegmentKind.Hazard && !IgnoresHazard(r, seg.Hazard, true)
                    && (m.Hazard == default || m.Hazard == seg.Hazard);
            // Other moves need the matching stretch kind and at least 100 of length, measured on
            // the fork when the racer is on the alternate route.
            return kind == m.Segment && (r.OnAlt ? seg.Fork.Length : seg.Length) >= 100;
        }

        private bool Lands(Racer user, Racer target, MoveInfo m, out Fix eff, out HitNote note)
        {
            eff = Fix.One;
            // These defaults are what guard, decoy, counter and reaction blocks return: no
            // multiplier change and no note.
            note = default;
            // A move rolls only with positive accuracy, except a strike tied to a weather that is
            // currently active, which cannot miss.
            var rolls = m.Accuracy > 0
                && !(m.Family == MoveFamily.Strike && m.Weather != default && _weather == m.Weather);
            if (rolls && !ReactHas(user, ReactionEffect.NeverMiss, "") && !ReactHas(target, ReactionEffect.NeverMiss, ""))
            {
                // Hit chance is the summed accuracy over 100 shifted by focus, e.g. accuracy 90
                // with no bonuses and SFocus 1 gives 0.9 + 0.5/5 = 1.0, while SFocus 0 gives 0.8.
                var chance = F(m.Accuracy + ItemAccuracy(user, target) + ReactAccuracy(user, target), 100)
                    + (user.SFocus - Fix.Half) / 5;
                if (!user.MoveRng.Chance(chance))
                {
                    note = new HitNote(NoteKind.Avoided, Terrain.None);
                    // The dodge moment is only told when the target has a Dodge reaction; a plain
                    // miss is silent.
                    if (ReactAmount(target, ReactionEffect.Dodge) > 0)
                        Moment(target, "dodge",
                            OwnLine("event.moment.dodge", target, new[] { Who(user, "rival"), MoveArg(m, "move") }),
                            10, user.Index, false);
                    return false;
                }
                // Evasion gets its own chance only after the accuracy roll has passed.
                if (Evades(target, user))
                {
                    note = new HitNote(NoteKind.Avoided, Terrain.None);
                    return false;
                }
                // The aim moment credits the user's Accuracy reaction only for a roll that went
                // through.
                if (ReactAmount(user, ReactionEffect.Accuracy) > 0)
                    Moment(user, "aim", OwnLine("event.moment.aim", user, new[] { MoveArg(m, "move") }),
                        15, target.Index, true);
            }
            else if (rolls && m.Accuracy < 100)
            {
                // Reached when NeverMiss skipped the roll of a move that could miss; the user is
                // credited if it holds NeverMiss, otherwise the target's NeverMiss is.
                if (ReactHas(user, ReactionEffect.NeverMiss, ""))
                    Moment(user, "noGuard", OwnLine("event.moment.no-guard-user", user, new[] { MoveArg(m, "move") }),
                        15, target.Index, true);
                else
                    Moment(target, "noGuard", OwnLine("event.moment.no-guard-target", target, Array.Empty<LineArg>()),
                        15, user.Index, true);
            }

            var moment = NextMoment(target.Index, MomentKind.Hit);
            // && binds tighter than ||, so _dud alone makes the move fail, and otherwise a pending
            // hit moment that Skips this move makes it avoided.
            if (_dud || moment >= 0 && Skips(target.Index, MomentKind.Hit, moment, "move:" + m.Key))
            {
                note = new HitNote(NoteKind.Avoided, Terrain.None);
                return false;
            }
            // The bypass is only announced when there is a guard or decoy charge to get past.
            if (ReactHas(user, ReactionEffect.BypassGuard, "") && (target.GuardCharges > 0 || target.DecoyCharges > 0))
                Moment(user, "bypass", OwnLine("event.moment.bypass", user, new[] { Who(target, "rival") }),
                    10, target.Index, true);
            // Guard is tried before decoy, so one guard charge is spent before any decoy is
            // touched; both checks are skipped entirely under BypassGuard.
            if (!ReactHas(user, ReactionEffect.BypassGuard, "") && TryGuard(target, user))
            {
                note = default;
                return false;
            }
            if (!ReactHas(user, ReactionEffect.BypassGuard, "") && TryDecoy(target, user))
            {
                note = default;
                return false;
            }
            // A counter applies even when the user bypasses guards.
            if (TryCounter(target, user))
            {
                note = default;
                return false;
            }

            // With abilities ignored, the target's reactions cannot block the hit; the moment is
            // only told if the target has reactions to ignore.
            var mold = ReactHas(user, ReactionEffect.IgnoreAbilities, "");
            if (mold && target.Reactions.Length != 0)
                Moment(user, "mold",
                    OwnLine("event.moment.mold", user,
                        new[] { Who(target, "rival"), AbilityArg(target.Ability, "rival-ability") }),
                    15, target.Index, true);
            // This HitByType call (last argument true) can stop the hit; the later call with false
            // runs after the hit has landed.
            if (!mold && React(target, ReactionTrigger.HitByType, user, m, true))
            {
                note = default;
                return false;
            }
            // Ground moves never reach an air-route racer or one with its balloon up.
            if (m.Type == "ground" && (target.Species.Route == RouteType.Air || target.BalloonUp))
            {
                note = new HitNote(NoteKind.Unaffected, Terrain.None);
                return false;
            }
            // Slowing moves are stopped in this order: a slow immunity reaction (skipped when
            // abilities are ignored), then the amulet item, then a daze immunity.
            if (m.Family == MoveFamily.Slow && !mold && ReactImmune(target, "slow"))
            {
                ImmuneMoment(target, "slow", user);
                note = new HitNote(NoteKind.SlowBlocked, Terrain.None);
                return false;
            }
            if (m.Family == MoveFamily.Slow && target.Item?.Effect == ItemEffect.ClearAmulet)
            {
                note = new HitNote(NoteKind.Amulet, Terrain.None);
                return false;
            }
            if (m.Family == MoveFamily.Slow && Immune(target, Immunities.Daze))
            {
                // The daze block reads as a signature shield when the target has a signature,
                // otherwise as plain unaffected.
                note = new HitNote(target.Signature == null ? NoteKind.Unaffected : NoteKind.SigShield, Terrain.None);
                return false;
            }

            // Non-damaging moves use factor 100, so they never consult the type chart and cannot
            // be stopped by a type immunity.
            var damaging = m.Power > 0 || m.Family == MoveFamily.Strike;
            var factor = damaging ? _pack.TypeChart.Factor(m.Type, target.Species.Types) : 100;
            if (factor == 0)
            {
                note = new HitNote(NoteKind.Unaffected, Terrain.None);
                return false;
            }
            if (Shielded(target, user, null, false))
            {
                note = new HitNote(NoteKind.SigShield, Terrain.None);
                return false;
            }
            // This reset comes after the zero check, so it only lifts the super and weak bands
            // below.
            if (StrikeShape.IgnoresTypes(m)) factor = 100;
            if (damaging)
            {
                // Factor 200 or more gives 1.6 and Super, 50 or less gives 0.5 and Weak, and
                // anything between, such as 100, leaves eff at one with the default note.
                if (factor >= 200)
                {
                    eff = F(16, 10);
                    note = new HitNote(NoteKind.Super, Terrain.None);
                }
                else if (factor <= 50)
                {
                    eff = Fix.Half;
                    note = new HitNote(NoteKind.Weak, Terrain.None);
                }
                if (_reactive && !mold)
                {
                    // This immunity blocks every damaging hit that is not super effective, neutral
                    // ones included.
                    if (factor < 200 && ReactImmune(target, "notSuper"))
                    {
                        note = new HitNote(NoteKind.AbilityShield, Terrain.None);
                        Moment(target, "wonder",
                            OwnLine("event.moment.wonder", target, new[] { Who(user, "rival"), MoveArg(m, "move") }),
                            5, user.Index, false);
                        return false;
                    }
                    if (factor >= 200 && ReactAmount(target, ReactionEffect.Resist) > 0)
                    {
                        // Resist is a percent off the super multiplier, e.g. 1.6 × (1 − 25/100) =
                        // 1.2; the note stays Super.
                        eff = eff * (Fix.One - F(ReactAmount(target, ReactionEffect.Resist), 100));
                        Moment(target, "resist", OwnLine("event.moment.resist", target, Array.Empty<LineArg>()),
                            10, user.Index, true);
                    }
                }
            }
            if (_rules.Terrains && damaging) TerrainWeaken(target, m, ref eff, ref note);
            // An active screen halves whatever multiplier is left after terrain.
            if (target.ScreenUntil > _tick) eff = eff * F(50, 100);
            if (_rules.HeldItems) AfterHit(user, target, m, ref eff);
            if (_reactive)
            {
                React(target, ReactionTrigger.HitByMove, user, m, null);
                React(target, ReactionTrigger.HitByType, user, m, false);
                // HitSuper only fires if the multiplier is still above one after terrain, screen
                // and items, e.g. a super hit halved by a screen to 0.8 does not fire it.
                if (eff > Fix.One) React(target, ReactionTrigger.HitSuper, user, m, null);
            }
            if (_rules.Signatures && damaging) SignatureHit(target);
            // Recording the hit and calling TookHit happen only on this one path, where the move
            // has landed.
            Saw(target.Index, MomentKind.Hit, moment, "move:" + m.Key, user.Index);
            TookHit(target);
            return true;
        }

        /// <summary>
        /// Unlike StatusImmune this ignores types, items and any existing status, using only
        /// reactions (for all statuses or the lowercased status name, e.g. "paralysis") and a fixed
        /// list of ability keys.
        /// </summary>
        private bool AbilityBlocksStatus(Racer t, StatusCondition s)
            => ReactImmune(t, "status") || ReactImmune(t, s.ToString().ToLowerInvariant())
                || s switch
                {
                    StatusCondition.Paralysis => t.Ability.Key == "limber",
                    StatusCondition.Burn => t.Ability.Key is "water-veil" or "water-bubble",
                    StatusCondition.Poison => t.Ability.Key == "immunity",
                    StatusCondition.Sleep => t.Ability.Key is "insomnia" or "vital-spirit" or "sweet-veil",
                    StatusCondition.Confusion => t.Ability.Key == "own-tempo",
                    StatusCondition.Freeze => t.Ability.Key == "magma-armor",
                    _ => false,
                };

        // a racer already carrying a status takes no other
        private bool StatusImmune(Racer t, MoveInfo m)
        {
            bool immune;
            // Goggles only count under the held-items rule, and only for move keys ending in
            // "spore" or containing "powder".
            if (ReactImmune(t, "status") || ReactImmune(t, m.Status.ToString().ToLowerInvariant()))
                immune = true;
            else if (_rules.HeldItems && t.Item?.Effect == ItemEffect.Goggles
                     && (m.Key.EndsWith("spore") || m.Key.Contains("powder")))
                immune = true;
            else
                immune = m.Status switch
                {
                    StatusCondition.Paralysis => HasType(t, "electric")
                        || (m.Key == "thunder-wave" && HasType(t, "ground"))
                        || (m.Key == "stun-spore" && HasType(t, "grass"))
                        || t.Ability.Key == "limber",
                    StatusCondition.Burn => HasType(t, "fire") || t.Ability.Key is "water-veil" or "water-bubble",
                    StatusCondition.Poison => HasType(t, "poison") || HasType(t, "steel") || t.Ability.Key == "immunity",
                    StatusCondition.Sleep => t.Ability.Key is "insomnia" or "vital-spirit" or "sweet-veil",
                    StatusCondition.Confusion => t.Ability.Key == "own-tempo",
                    StatusCondition.Freeze => HasType(t, "ice") || t.Ability.Key == "magma-armor",
                    _ => false,
                };
            // A racer already carrying a status is immune whatever the checks above found.
            return immune || t.Status != StatusCondition.None;
        }

        private void Inflict(Racer t, StatusCondition s, string source = "", int by = -1)
        {
            // Blocks are checked in order: terrain, a confusion reaction, a general or named
            // status reaction, then a lum item, and the first that applies ends the call.
            if (TerrainBlocksStatus(t, s))
            {
                SayTerrainBlock(t, s);
                return;
            }
            if (s == StatusCondition.Confusion && ReactImmune(t, "confusion"))
            {
                ImmuneMoment(t, "confusion", null);
                return;
            }
            if (s != StatusCondition.None && (ReactImmune(t, "status") || ReactImmune(t, s.ToString().ToLowerInvariant())))
            {
                ImmuneMoment(t, "status", null);
                return;
            }
            if (_rules.HeldItems && TryLum(t, s)) return;

            t.Status = s;
            // Poison lasts 20 seconds.
            // For Sleep, StatusTicks only clears the status. The actual sleep starts once
            // DrowsyTicks runs out, 60 ticks later.
            var seconds = s switch
            {
                StatusCondition.Paralysis => 12,
                StatusCondition.Burn => 15,
                StatusCondition.Poison => 20,
                StatusCondition.Sleep => 5,
                StatusCondition.Confusion => 6,
                _ => 0,
            };
            // Durations are in seconds scaled to ticks, e.g. Burn runs 15 × TicksPerSecond ticks;
            // Freeze maps to zero here and is set just below.
            t.StatusTicks = seconds * TicksPerSecond;
            if (s == StatusCondition.Sleep) t.DrowsyTicks = 60;
            if (s == StatusCondition.Freeze)
            {
                t.StatusTicks = FrozenFor;
                // FreezeTicks keeps the longer of the current freeze and the new one, so a fresh
                // freeze never shortens one in progress.
                t.FreezeTicks = Math.Max(t.FreezeTicks, FrozenFor);
            }
            Cause(t,
                s switch
                {
                    StatusCondition.Paralysis => "paralyzed",
                    StatusCondition.Burn => "burned",
                    StatusCondition.Poison => "poisoned",
                    StatusCondition.Confusion => "confused",
                    StatusCondition.Freeze => "frozen",
                    _ => "asleep",
                },
                source, by);
            // Sleep logs two causes, asleep and drowsy, both credited to the same source.
            if (s == StatusCondition.Sleep) Cause(t, "drowsy", source, by);
        }

        private bool TryGuard(Racer r, Racer? from = null)
        {
            // With no charges nothing is said and the hit goes on; each successful guard uses one
            // charge.
            if (r.GuardCharges <= 0) return false;
            r.GuardCharges--;
            // The landed flag is false when the attacker is known and left null otherwise.
            Say(r, Line("event.move.protected", new[] { Who(r, "racer") }),
                from != null ? from.Index : -1,
                from != null ? false : null);
            return true;
        }

        private void Endure(Racer r)
        {
            r.EndureArmed = false;
            r.EnduringTicks = 100;
            // The enduring cause is credited to whatever source set the braced cause, or to none
            // when there is no braced cause.
            Cause(r, "enduring", CauseOf(r, "braced")?.Item1 ?? "", r.Index);
            Say(r, Line("event.move.endured", new[] { Who(r, "racer") }));
        }

        // timed effects, status and the traps on this stretch, folded into speed and drain
        private void ApplyMoveEffects(Racer r, SegmentKind kind, ref Fix speed, ref Fix drain)
        {
            // Effects fold into two products: capped ones are limited together by MoveSpeedCap,
            // uncapped ones are not.
            var capped = Fix.One;
            var uncapped = Fix.One;
            foreach (var e in r.Effects)
            {
                // OnlySegment below zero and a null OnlyKind mean the effect applies everywhere;
                // drain is multiplied by every effect that applies, capped or not.
                if (e.OnlySegment >= 0 && e.OnlySegment != r.Segment) continue;
                if (e.OnlyKind is { } only && only != kind) continue;
                if (e.Uncapped) uncapped *= e.Speed;
                else capped *= e.Speed;
                drain = drain * e.Drain;
            }
            // The cap limits the combined product, not each effect alone.
            capped = Fix.Min(capped, MoveSpeedCap);
            // In the early phases only 40% of the change is kept, e.g. capped 1.5 becomes 1.2 and
            // a 0.8 slowdown becomes 0.92.
            if (_rules.LatePacing && PhaseOf(r.Pos) < 2) capped = Fix.One + (capped - Fix.One) * F(4, 10);
            speed = speed * capped * uncapped;

            switch (r.Status)
            {
                case StatusCondition.Paralysis:
                    speed = speed * F(94, 100);
                    break;
                case StatusCondition.Burn:
                    drain = drain * F(125, 100);
                    break;
                case StatusCondition.Poison:
                    drain = drain * F(115, 100);
                    break;
                case StatusCondition.Confusion:
                    speed = speed * F(97, 100);
                    break;
            }
            // Sleep or freeze overrides everything above: no speed, no drain, and the racer is
            // shown stumbling.
            if (r.SleepTicks > 0 || r.FreezeTicks > 0)
            {
                speed = Fix.Zero;
                drain = Fix.Zero;
                r.Action = RacerAction.Stumble;
            }

            foreach (var trap in _traps)
            {
                // A trap never hits its owner and covers From to To inclusive on its own segment.
                if (trap.Owner == r.Index || trap.Segment != r.Segment || r.Pos < trap.From || r.Pos > trap.To) continue;
                // The Hit set lets each trap act once per racer; the racer is added before the
                // boots and immunity checks, so those use up the trap too.
                if (!trap.Hit.Add(r.Index)) continue;
                if (_rules.HeldItems && r.Item?.Effect == ItemEffect.Boots) continue;
                if (ReactImmune(r, "traps"))
                {
                    ImmuneMoment(r, "traps", null);
                    continue;
                }
                var grounded = r.Species.Route != RouteType.Air && !r.BalloonUp;
                var source = "move:" + trap.Move.Key;
                switch (trap.Move.Key)
                {
                    case "stealth-rock":
                        if (Removed(r, MomentKind.Hit, source, trap.Owner)) break;
                        var rockFactor = _pack.TypeChart.Factor("rock", r.Species.Types);
                        // Stealth rock takes 3% of max stamina scaled by the rock factor, e.g.
                        // factor 200 takes 6%, floored at zero; it is only announced when super
                        // effective.
                        r.Stamina = Fix.Max(Fix.Zero, r.Stamina - r.StaminaMax * F(3, 100) * F(rockFactor, 100));
                        if (rockFactor >= 200)
                            TrapSay(r, trap, Line("event.move.caught.stealth-rock", new[] { Who(r, "racer") }));
                        break;
                    case "spikes":
                        if (grounded && r.MoveRng.Chance(F(40, 100)))
                            Stumble(r, F(75, 100), "event.stumble.spikes", trap.Owner);
                        break;
                    case "toxic-spikes":
                        // Toxic spikes miss air routes, balloons, poison or steel types and anyone
                        // already statused.
                        if (!grounded || HasType(r, "poison") || HasType(r, "steel") || r.Status != StatusCondition.None)
                            break;
                        if (Removed(r, MomentKind.Hit, source, trap.Owner)) break;
                        Inflict(r, StatusCondition.Poison, source, trap.Owner);
                        // Inflict can still be blocked, so the line is only said when poison
                        // actually took.
                        if (r.Status == StatusCondition.Poison)
                            TrapSay(r, trap, Line("event.move.caught.toxic-spikes", new[] { Who(r, "racer") }));
                        break;
                    case "sticky-web":
                        if (!grounded || Removed(r, MomentKind.Hit, source, trap.Owner)) break;
                        // Sticky web adds a 0.94 speed effect lasting 80 ticks.
                        r.Effects.Add(Logged(r,
                            new TimedEffect(F(94, 100), Fix.One, 80, -1, null, false, -1, false),
                            source, trap.Owner, null, false));
                        TrapSay(r, trap, Line("event.move.caught.sticky-web", new[] { Who(r, "racer") }));
                        break;
                }
            }
        }

        private void TrapSay(Racer r, Trap t, RaceLine line)
            => AddEvent(RaceEventKind.Move, r.Index, line, "move:" + t.Move.Key, t.Owner, true, -1);

        private void TickMoveTimers(Racer r)
        {
            if (_skills) TickFiredUp(r);
            // The loop runs backwards so RemoveAt never shifts an entry that is still to be
            // visited; an effect on its last tick is dropped rather than counted down to zero.
            for (var i = r.Effects.Count - 1; i >= 0; i--)
            {
                var e = r.Effects[i];
                if (e.Ticks <= 1)
                {
                    r.Effects.RemoveAt(i);
                }
                else
                {
                    e.Ticks--;
                    // The decremented copy is written back so the list holds the new count.
                    r.Effects[i] = e;
                }
            }
            if (r.SleepTicks > 0) r.SleepTicks--;
            if (r.FreezeTicks > 0) r.FreezeTicks--;
            if (r.EnduringTicks > 0) r.EnduringTicks--;
            // When drowsiness runs out this tick, sleep starts unless the terrain blocks it, in
            // which case the whole status is cleared.
            if (r.DrowsyTicks > 0 && --r.DrowsyTicks == 0)
            {
                if (TerrainBlocksStatus(r, StatusCondition.Sleep))
                {
                    r.Status = StatusCondition.None;
                    r.StatusTicks = 0;
                    SayTerrainBlock(r, StatusCondition.Sleep);
                }
                else
                {
                    // The sleep length is 30 ticks.
                    r.SleepTicks = 30;
                    Say(r, Line("event.move.asleep", new[] { Who(r, "racer") }));
                }
            }
            // Reaching zero clears any status, so a sleeper's status can end while SleepTicks
            // still counts down separately.
            if (r.StatusTicks > 0 && --r.StatusTicks == 0) r.Status = StatusCondition.None;
            // Once per second a paralysed racer has a 15% chance to be frozen in place for 10
            // ticks.
            if (r.Status == StatusCondition.Paralysis && _tick % TicksPerSecond == 0 && r.MoveRng.Chance(F(15, 100)))
            {
                r.FreezeTicks = 10;
                Say(r, Line("event.move.cant-move", new[] { Who(r, "racer") }));
            }
            // Once per second confusion shifts the target lane by a random whole-lane step
            // measured from the rail, clamped between zero and the outer lane.
            if (r.Status == StatusCondition.Confusion && _tick % TicksPerSecond == 0)
                r.TargetLane = FromRail(
                    Fix.Clamp(FromRail(r.Lane, RailDir(r.Segment)) + Fix.FromInt(r.MoveRng.Range(-2, 2)),
                        Fix.Zero, F(OuterLane, 1)),
                    RailDir(r.Segment));
        }

        private void Say(Racer r, RaceLine line, int target = -1, bool? landed = null)
            => AddEvent(RaceEventKind.Move, r.Index, line, _usingMove == null ? "" : "move:" + _usingMove,
                target, landed, -1);

        private void InitObstacles()
        {
            // These three arrays must exist before ClearObstacle or UpdateObstacles run, which
            // both assume they do.
            _obstacleCleared = new bool[_course.Segments.Length];
            _obstacleWear = new int[_course.Segments.Length];
            _obstacleClearedAt = new int[_course.Segments.Length];
        }

        private void ClearObstacle(int segment)
        {
            _obstacleCleared![segment] = true;
            _obstacleClearedAt![segment] = _tick;
        }

        // a cleared snag with a regrow time is back in the way once that time has passed
        private void UpdateObstacles()
        {
            // A cleared obstacle comes back once the regrow time has passed, e.g. regrow 10
            // returns it 10 × TicksPerSecond ticks after clearing; an obstacle with no positive
            // regrow stays cleared.
            for (var s = 0; s < _course.Segments.Length; s++)
            {
                if (!_obstacleCleared![s]) continue;
                var ob = _course.Segments[s].Obstacle;
                if (ob == null || ob.Regrow <= 0) continue;
                if (_tick - _obstacleClearedAt![s] < ob.Regrow * TicksPerSecond) continue;
                _obstacleCleared[s] = false;
                // Wear starts over when the obstacle returns.
                _obstacleWear![s] = 0;
                AddEvent(
                    RaceEventKind.Obstacle,
                    -1,
                    Line(
                        ob.Kind switch
                        {
                            ObstacleKind.Tree => "event.obstacle.grows-back",
                            ObstacleKind.Whirlpool => "event.obstacle.churns-back",
                            _ => "event.obstacle.back-in-the-way",
                        },
                        new[] { ObstacleArg(ob) }),
                    "obstacle:" + ob.Kind.ToString().ToLowerInvariant(),
                    -1,
                    null,
                    s);
            }
        }

        // whether this one can learn a move
        private bool Learns(Racer r, string move)
            => _pack.Learnsets.TryGetValue(r.Species.Key, out var set) && Array.IndexOf(set, move) >= 0;

        // the field move that takes a snag down — a learned move before a type; null when this
        // one has none
        private string? ClearsWith(Racer r, ObstacleKind kind)
        {
            // Each obstacle kind has its own checks in order, and the first that passes names the
            // move; only the ones shown clear anything.
            switch (kind)
            {
                case ObstacleKind.Tree:
                    if (Learns(r, "cut")) return "cut";
                    if (HasType(r, "fire")) return "fire";
                    break;
                case ObstacleKind.Boulder:
                    if (Learns(r, "strength")) return "strength";
                    break;
                case ObstacleKind.Rock:
                    // A learned rock smash counts only under the field-moves rule, but a fighting,
                    // rock, ground or steel type clears rocks by the same name anyway.
                    if (_rules.FieldMoves && Learns(r, "rock-smash"))
                        return "rock-smash";
                    if (HasType(r, "fighting") || HasType(r, "rock")
                        || HasType(r, "ground") || HasType(r, "steel"))
                        return "rock-smash";
                    break;
                case ObstacleKind.Whirlpool:
                    if (Learns(r, "surf")) return "surf";
                    if (Learns(r, "waterfall")) return "waterfall";
                    if (_rules.FieldMoves && Learns(r, "whirlpool")) return "whirlpool";
                    // Water types clear whirlpools with "water" only when none of the learned
                    // moves apply.
                    if (HasType(r, "water")) return "water";
                    break;
            }
            return null;
        }

        private bool PassesOver(Racer r, ObstacleKind kind)
            => r.Species.Route == RouteType.Air
                || (r.Species.Route == RouteType.Phase && kind != ObstacleKind.Whirlpool);

        // the spout's every lane, or just some of them; null reads as every lane
        private bool InBlockedLanes(Obstacle o, Racer r)
        {
            // Anything but exactly two lane bounds blocks every lane; otherwise the racer's whole
            // lane, measured from the rail, must lie within the inclusive range.
            if (o.Lanes is not { Length: 2 }) return true;
            var wl = WholeLane(r.Lane, RailDir(r.Segment));
            return wl >= o.Lanes[0] && wl <= o.Lanes[1];
        }
    }
}
