/*
 * Steers each racer's tactics and data-driven reactions during a race tick. ApplyRacecraft and
 * Room pick lane changes from a per-tick snapshot of all racers. ReadPace sets _pace and
 * _paceLeader, which ApplyRaceReading then reads to scale speed and drain by running style, so
 * ReadPace must run first. InitReactions sets _reactive, which every reaction method checks.
 * TickReactions counts down cooldowns and timed effects and fires triggers through React, which
 * checks each ReactionInfo and hands it to Effect. The remaining members count moments for probing
 * and set up signature saps.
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
        /// Picks a new TargetLane for one racer, either to pass a slower racer ahead or to move
        /// toward the rail. It looks for the nearest racer ahead in the same segment and path,
        /// within the look distance and less than one lane away. It moves out only if a side lane
        /// is free.
        /// </summary>
        private void ApplyRacecraft(Racer r, int phase, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool OnAlt, bool Done)[] snap, Fix desired)
        {
            // The cooldown counts down on every call, even when the method returns early below. It
            // limits only how often racecraft events are posted, not how often the racer changes
            // lanes.
            if (r.RacecraftCooldown > 0) r.RacecraftCooldown--;
            // A racer already moving between lanes, on a swing lane, or holding its lane is not
            // re-planned, so at most one lane change is pending at a time.
            if (r.TargetLane != r.Lane || r.SwingLane.HasValue || HoldsLane(r)) return;

            int blocker = -1;
            Fix look = F(LookAhead, 1) * LookScale(r);
            // Rookies see less far. With Savvy.Look at 70 and Rookie at 1, look is scaled by 1 -
            // 0.3 = 0.7.
            if (r.Savvy < 1000) look *= Fix.One - (Fix.One - F(_tune.Savvy.Look, 100)) * r.Rookie;
            if (r.Temper.Power != 0) look *= Fix.One + F(r.Temper.Power * _tune.Temperament.Look, 100);
            if (r.ClauseLook != Fix.One) look *= r.ClauseLook;

            for (int i = 0; i < snap.Length; i++)
            {
                // Only racers on the same segment and the same path can block; finished racers and
                // the racer itself are skipped.
                if (i == r.Index || snap[i].Done || snap[i].Segment != r.Segment || snap[i].OnAlt != r.OnAlt) continue;
                Fix gap = snap[i].Pos - r.Pos;
                // A racer less than half a unit ahead is alongside and does not count. Setting
                // look to the gap narrows the search, so when the loop ends blocker is the nearest
                // candidate.
                if (gap > F(1, 2) && gap < look && Fix.Abs(snap[i].Lane - r.Lane) < Fix.One)
                {
                    blocker = i;
                    look = gap;
                }
            }

            // A pass is tried only when the blocker, sped up by half a percent, is still slower
            // than desired. A blocker at 10 gives 10.05, so desired must be above 10.05.
            if (blocker >= 0 && snap[blocker].Speed * F(1005, 1000) < desired)
            {
                // The inside lane is one step in RailDir's direction; the outside lane is one step
                // the other way.
                Fix inside = r.Lane + Fix.FromInt(RailDir(r.Segment));
                Fix outside = r.Lane - Fix.FromInt(RailDir(r.Segment));
                Fix? gapScale = GapScale(r);
                // A clause gap multiplies the racer's gap scale. When GapScale gives null it
                // starts from One.
                if (r.ClauseGap != Fix.One) gapScale = (gapScale ?? Fix.One) * r.ClauseGap;
                Fix? sight = Sight(r);
                // -1 marks a lane that is taken or off the track. Room never returns less than
                // zero for a lane on the track, so any free lane beats a blocked one.
                Fix roomInside = LaneFree(r, inside, snap, gapScale) ? Room(r, inside, snap, sight) : F(-1, 1);
                Fix roomOutside = LaneFree(r, outside, snap, gapScale) ? Room(r, outside, snap, sight) : F(-1, 1);
                if (roomInside < Fix.Zero && roomOutside < Fix.Zero) return;
                if (GapWaits(r)) return;
                // When both lanes have equal room the racer goes inside.
                r.TargetLane = roomInside >= roomOutside ? inside : outside;
                // Only the top three racers post a pass event, and then not again for 160 ticks.
                if (r.Rank <= 3 && r.RacecraftCooldown == 0)
                {
                    r.RacecraftCooldown = 160;
                    AddEvent(RaceEventKind.Racecraft, r.Index,
                        Line(r.TargetLane == inside ? "event.racecraft.inside" : "event.racecraft.wide",
                            new LineArg[] { Who(r, "racer"), Who(_racers[blocker], "target") }),
                        "racecraft:pass", blocker, null, -1);
                }
            }
            else
            {
                int rail = RailDir(r.Segment);
                // With no pass to make, a racer drifts one lane toward the rail only when all of
                // these hold: it is off the rail, savvy enough, ranked first or second, and the
                // rail-side lane is free. Room in its own lane must also equal the full RoomRange,
                // which means nobody is within that range ahead.
                bool toRail = FromRail(r.Lane, rail) > Fix.Zero
                    && r.Savvy >= _tune.Savvy.Rail
                    && Room(r, r.Lane, snap) >= F(RoomRange, 1)
                    && r.Rank <= 2
                    && LaneFree(r, r.Lane + Fix.FromInt(rail), snap, null);
                if (toRail)
                {
                    // In phase 2, late surgers and end closers stay wide instead of tucking in.
                    bool holdsWide = phase == 2 && (r.Style is RunningStyle.LateSurger or RunningStyle.EndCloser);
                    if (!holdsWide) r.TargetLane = r.Lane + Fix.FromInt(rail);
                }
            }
        }

        /// <summary>
        /// Returns the distance to the nearest racer ahead in the given lane, capped at range, or
        /// RoomRange when range is null. It returns -1 if the lane is below 0 or past OuterLane.
        /// Unlike the blocker scan, any gap above zero counts here.
        /// </summary>
        private Fix Room(Racer r, Fix lane, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool OnAlt, bool Done)[] snap, Fix? range = default)
        {
            if (lane < Fix.Zero || lane > F(OuterLane, 1)) return F(-1, 1);

            Fix room = range ?? F(RoomRange, 1);
            for (int i = 0; i < snap.Length; i++)
            {
                if (i == r.Index || snap[i].Done || snap[i].Segment != r.Segment || snap[i].OnAlt != r.OnAlt) continue;
                Fix gap = snap[i].Pos - r.Pos;
                if (gap > Fix.Zero && gap < room && Fix.Abs(snap[i].Lane - lane) < Fix.One) room = gap;
            }
            return room;
        }

        /// <summary>
        /// Gives a sight range only when a clause changes the racer's look. Null lets Room fall
        /// back to RoomRange.
        /// </summary>
        private static Fix? Sight(Racer r)
        {
            if (r.ClauseLook != Fix.One) return F(RoomRange, 1) * r.ClauseLook;
            return null;
        }

        /// <summary>
        /// Sets the pace leader to the unfinished racer furthest along. On equal Pos the lower
        /// index stays leader. Pace is Hot when two or more racers are within PressRange behind the
        /// leader, or when struggles are on and any racer has SpotTicks. It is Even when one racer
        /// is that close, and Slow when none are.
        /// </summary>
        private void ReadPace((Fix Pos, Fix Lane, Fix Speed, int Segment, bool OnAlt, bool Done)[] snap)
        {
            int leader = -1;
            for (int i = 0; i < snap.Length; i++)
                if (!snap[i].Done && (leader < 0 || snap[i].Pos > snap[leader].Pos)) leader = i;
            _paceLeader = leader;
            // With every racer done there is no leader. _paceLeader stays -1, which makes
            // ApplyRaceReading do nothing.
            if (leader < 0)
            {
                _pace = Pace.Even;
                return;
            }

            int pressing = 0;
            for (int i = 0; i < snap.Length; i++)
            {
                if (i == leader || snap[i].Done) continue;
                Fix behind = snap[leader].Pos - snap[i].Pos;
                if (behind >= Fix.Zero && behind <= F(_tune.Reading.PressRange, 1)) pressing++;
            }
            bool struggling = _rules.Struggles && _racers.Any(x => x.SpotTicks > 0);
            _pace = pressing >= 2 || struggling ? Pace.Hot : pressing != 0 ? Pace.Even : Pace.Slow;
        }

        /// <summary>
        /// Changes speed and drain in place according to _pace and the racer's style. It does
        /// nothing for exhausted or fired-up racers, or when there is no leader.
        /// </summary>
        private void ApplyRaceReading(Racer r, int phase, ref Fix speed, ref Fix drain)
        {
            if (r.Exhausted || FiredUp(r) || _paceLeader < 0) return;

            // read runs from 0.5 up to 1.1, since SWits is capped at 1.2. With SWits 0.8 it is 0.5
            // + 0.4 = 0.9.
            Fix read = F(1, 2) + F(1, 2) * Fix.Min(r.SWits, F(12, 10));
            if (r.Savvy < 1000) read *= Fix.One - (Fix.One - F(_tune.Savvy.Read, 100)) * r.Rookie;
            ReadingTuning tuning = _tune.Reading;

            if (r.Index == _paceLeader)
            {
                // The leader eases off only in a slow pace. Both cuts scale with read, and the
                // ease event is shown once per racer.
                if (_pace != Pace.Slow) return;
                speed = speed * (Fix.One - F(tuning.EaseSpeed, 1000) * read);
                drain = drain * (Fix.One - F(tuning.EaseDrain, 1000) * read);
                if (!r.ReadEaseShown)
                {
                    r.ReadEaseShown = true;
                    AddEvent(RaceEventKind.Reading, r.Index,
                        Line("event.reading.ease", new LineArg[] { Who(r, "racer") }),
                        "reading:ease", -1, null, -1);
                }
            }
            else if (r.Style == RunningStyle.FrontRunner)
            {
                // A front runner decides once, in phase 1. ReadSettled is 0 while undecided, 1
                // once it settles and -1 if it does not.
                if (phase == 1 && r.ReadSettled == 0)
                {
                    bool settles = _pace != Pace.Slow
                        && Rng.Derive(_setup.Seed, 52000UL + (ulong)r.Index).Chance(Fix.Min(Fix.One, read));
                    r.ReadSettled = settles ? 1 : -1;
                    if (settles && r.Rank <= 6)
                        AddEvent(RaceEventKind.Reading, r.Index,
                            Line("event.reading.settle", new LineArg[] { Who(r, "racer"), Who(_racers[_paceLeader], "target") }),
                            "reading:settle", _paceLeader, null, -1);
                }
            }
            else if (r.Style is RunningStyle.LateSurger or RunningStyle.EndCloser)
            {
                // Closers save speed and drain when the pace is hot. When it is slow in phase 1
                // they go early, at a stamina cost.
                if (_pace == Pace.Hot)
                {
                    speed = speed * (Fix.One - F(tuning.HotSpeed, 1000) * read);
                    drain = drain * (Fix.One - F(tuning.HotDrain, 1000) * read);
                }
                else if (_pace == Pace.Slow && phase == 1)
                {
                    speed = speed * (Fix.One + F(tuning.EarlySpeed, 1000) * read);
                    // Unlike the speed gain, the extra drain is not scaled by read, so every
                    // closer who goes early pays the full EarlyDrain.
                    drain = drain * (Fix.One + F(tuning.EarlyDrain, 1000));
                    // At most two early-move calls are posted per race, and only for racers ranked
                    // eighth or better.
                    if (!r.ReadEarlyShown && r.Rank <= 8 && _earlyCalls < 2)
                    {
                        r.ReadEarlyShown = true;
                        _earlyCalls++;
                        AddEvent(RaceEventKind.Reading, r.Index,
                            Line("event.reading.early", new LineArg[] { Who(r, "racer") }),
                            "reading:early", _paceLeader, null, -1);
                    }
                }
            }
        }

        /// <summary>
        /// Turns reactions on and gives each racer the reactions listed for its ability key, or
        /// none. Each racer gets one cooldown slot per reaction index and its own seeded RNG.
        /// LastRank is set to -1 so the first rank recorded is not taken for an overtake.
        /// </summary>
        private void InitReactions()
        {
            _reactive = true;
            foreach (Racer racer in _racers)
            {
                racer.Reactions = _pack.Reactions.GetValueOrDefault(racer.Ability.Key) ?? Array.Empty<ReactionInfo>();
                racer.ReactCooldown = new int[racer.Reactions.Length];
                racer.ReactRng = Rng.Derive(_setup.Seed, 800UL + (ulong)racer.Index);
                racer.LastRank = -1;
            }
        }

        private bool ReactHas(Racer r, ReactionEffect e, string match = "") =>
            _reactive && AlwaysReacts(r.Reactions, e, match);

        /// <summary>
        /// Adds up Amount over every Always reaction with this effect. Entries of 10 and 5 give 15.
        /// Returns 0 while reactions are off.
        /// </summary>
        private int ReactAmount(Racer r, ReactionEffect e)
        {
            if (!_reactive) return 0;
            int total = 0;
            foreach (ReactionInfo x in r.Reactions)
                if (x.On == ReactionTrigger.Always && x.Effect == e) total += x.Amount;
            return total;
        }

        private bool ReactImmune(Racer r, string what) => ReactHas(r, ReactionEffect.Immune, what);

        /// <summary>
        /// Fires every ready reaction of r whose trigger is on and that passes the filters. Each
        /// one that fires starts its cooldown, may post its text, and applies its effect. Returns
        /// true if any fired reaction absorbed.
        /// </summary>
        private bool React(Racer r, ReactionTrigger on, Racer rival = null, MoveInfo move = null, bool? absorbOnly = default)
        {
            if (!_reactive || r.Finished) return false;

            bool absorbed = false;
            for (int i = 0; i < r.Reactions.Length; i++)
            {
                ReactionInfo x = r.Reactions[i];
                if (x.On != on || r.ReactCooldown[i] > 0) continue;
                if (on == ReactionTrigger.HitByType && (move == null || move.Type != x.Type)) continue;
                // absorbOnly true keeps only Absorb entries, false drops them, and null keeps all.
                if (absorbOnly.HasValue && (x.Effect == ReactionEffect.Absorb) != absorbOnly.Value) continue;
                if (on == ReactionTrigger.InWeather && _weather != x.Weather) continue;
                if (on == ReactionTrigger.HitByMove && x.Match != ""
                    && (move == null || !string.Equals(move.Family.ToString(), x.Match, StringComparison.OrdinalIgnoreCase))) continue;
                if (!Applies(r, x, rival, move)) continue;
                // The RNG is drawn only for entries below 100 percent chance, so which entries
                // reach this point changes the later draws of ReactRng.
                if (x.Chance < 100 && r.ReactRng.Next(100) >= x.Chance) continue;

                // The cooldown is set before the effect runs, so a reaction that triggers itself
                // again through Effect is skipped. A Cooldown of 0 still blocks it for one second.
                r.ReactCooldown[i] = Math.Max(1, x.Cooldown) * TicksPerSecond;
                if (!string.IsNullOrEmpty(x.Text))
                    ContentEvent(RaceEventKind.Ability, r, ContentKeys.Reaction(r.Ability.Key, i),
                        string.Format(x.Text, Name(r), rival == null ? "" : Name(rival)),
                        "ability:" + r.Ability.Key, rival != null ? rival.Index : -1,
                        rival != null ? ReactLands(x) : null, rival);
                absorbed |= Effect(r, x, rival, move);
            }
            return absorbed;
        }

        /// <summary>
        /// True for effects aimed at the rival, false for Absorb and null otherwise. React passes
        /// it only when there is a rival.
        /// </summary>
        private static bool? ReactLands(ReactionInfo x) => x.Effect switch
        {
            ReactionEffect.RivalStatus or ReactionEffect.RivalStamina or ReactionEffect.DisableMove => true,
            ReactionEffect.Absorb => false,
            _ => null,
        };

        /// <summary>
        /// Stops a reaction from firing, and starting its cooldown, when its effect would change
        /// nothing. Examples are curing a racer with no status, healing at full stamina, or
        /// disabling a move the rival no longer has uses of.
        /// </summary>
        private bool Applies(Racer r, ReactionInfo x, Racer rival, MoveInfo move)
        {
            switch (x.Effect)
            {
                case ReactionEffect.RivalStatus:
                    return rival != null && !rival.Finished && rival.Status == StatusCondition.None && !StatusBlocked(rival, x.Status);
                case ReactionEffect.RivalStamina:
                    return rival != null && !rival.Finished;
                case ReactionEffect.DisableMove:
                    return rival != null && move != null && rival.Moves.Any(s => s.Info.Key == move.Key && s.UsesLeft > 0);
                case ReactionEffect.Cure:
                    return r.Status != StatusCondition.None;
                case ReactionEffect.Heal:
                    return r.Stamina < r.StaminaMax;
                default:
                    return true;
            }
        }

        /// <summary>
        /// A status is blocked by a reaction immunity to "status" or to the status's lower-case
        /// name, such as "burn" for Burn. It is also blocked by the type or ability checks below.
        /// </summary>
        private bool StatusBlocked(Racer t, StatusCondition s)
        {
            if (ReactImmune(t, "status") || ReactImmune(t, s.ToString().ToLowerInvariant())) return true;

            switch (s)
            {
                case StatusCondition.Paralysis:
                    return HasType(t, "electric") || t.Ability.Key == "limber";
                case StatusCondition.Burn:
                    return HasType(t, "fire") || t.Ability.Key is "water-veil" or "water-bubble";
                case StatusCondition.Poison:
                    return HasType(t, "poison") || HasType(t, "steel") || t.Ability.Key == "immunity";
                case StatusCondition.Confusion:
                    return ReactImmune(t, "confusion") || t.Ability.Key == "own-tempo";
                case StatusCondition.Freeze:
                    return HasType(t, "ice") || t.Ability.Key == "magma-armor";
                default:
                    return false;
            }
        }

        /// <summary>
        /// Applies one reaction's effect. Returns true only for Absorb, which tells React that the
        /// incoming hit was taken in.
        /// </summary>
        private bool Effect(Racer r, ReactionInfo x, Racer rival, MoveInfo move)
        {
            switch (x.Effect)
            {
                case ReactionEffect.SpeedUp:
                    // A SpeedUp with Amount 20 and Seconds 3 multiplies speed by 1.2 for three
                    // seconds of ticks. TickReactions counts it down.
                    r.ReactEffects.Add(Logged(r,
                        new TimedEffect(Fix.One + F(x.Amount, 100), Fix.One, x.Seconds * TicksPerSecond, -1, null, false, -1, false),
                        "ability:" + r.Ability.Key, r.Index, null, false));
                    break;
                case ReactionEffect.RivalsSlow:
                    foreach (Racer other in _racers)
                    {
                        if (ReferenceEquals(other, r) || other.Finished || other.Segment != r.Segment) continue;
                        // Rivals are hit if they are on the same segment, within Range lanes, and
                        // within 10 units of position ahead or behind.
                        if (Fix.Abs(other.Lane - r.Lane) > Fix.FromInt(x.Range) || Fix.Abs(other.Pos - r.Pos) > F(10, 1)) continue;
                        if (other.KeptCalm || Immune(other, Immunities.Unsettle)) continue;
                        // A rival with an intimidate immunity gets an event instead of the
                        // slowdown.
                        if (ReactImmune(other, "intimidate"))
                        {
                            AddEvent(RaceEventKind.Ability, other.Index,
                                Line("event.reaction.intimidate-immune", new LineArg[] { Who(other, "racer"), AbilityArg(other.Ability, "ability") }),
                                "ability:" + other.Ability.Key, r.Index, false, -1);
                        }
                        else
                        {
                            other.ReactEffects.Add(Logged(other,
                                new TimedEffect(Fix.One - F(x.Amount, 100), Fix.One, x.Seconds * TicksPerSecond, -1, null, false, -1, false),
                                "ability:" + r.Ability.Key, r.Index, null, false));
                            // A slowed rival's own Intimidated reactions fire at once, with r as
                            // the rival, so reactions can chain.
                            React(other, ReactionTrigger.Intimidated, r);
                        }
                    }
                    break;
                case ReactionEffect.RivalStatus:
                    Inflict(rival, x.Status, "ability:" + r.Ability.Key, r.Index);
                    break;
                case ReactionEffect.RivalStamina:
                    // The rival loses Amount percent of its maximum stamina, never going below
                    // zero. With a maximum of 200 and Amount 15 it loses 30.
                    rival.Stamina = Fix.Max(Fix.Zero, rival.Stamina - rival.StaminaMax * F(x.Amount, 100));
                    break;
                case ReactionEffect.DisableMove:
                    foreach (MoveSlot slot in rival.Moves)
                        if (slot.Info.Key == move.Key) slot.UsesLeft = 0;
                    break;
                case ReactionEffect.Absorb:
                    // An Absorb with a duration turns into a timed speed boost; without one it
                    // restores stamina.
                    if (x.Seconds > 0)
                    {
                        r.ReactEffects.Add(Logged(r,
                            new TimedEffect(Fix.One + F(x.Amount, 100), Fix.One, x.Seconds * TicksPerSecond, -1, null, false, -1, false),
                            "ability:" + r.Ability.Key, r.Index, null, false));
                    }
                    else
                    {
                        r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.StaminaMax * F(x.Amount, 100));
                        // Exhaustion ends as soon as stamina is above zero again.
                        if (r.Exhausted && r.Stamina > Fix.Zero) r.Exhausted = false;
                    }
                    return true;
                case ReactionEffect.Heal:
                    r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.StaminaMax * F(x.Amount, 100));
                    if (r.Exhausted && r.Stamina > Fix.Zero) r.Exhausted = false;
                    break;
                case ReactionEffect.Cure:
                    // Curing a freeze also clears its timer before the status is reset.
                    if (r.Status == StatusCondition.Freeze) r.FreezeTicks = 0;
                    r.Status = StatusCondition.None;
                    r.StatusTicks = 0;
                    r.DrowsyTicks = 0;
                    break;
            }
            return false;
        }

        /// <summary>
        /// Runs once per tick. It counts down cooldowns and timed effects, fires Gate on tick 1,
        /// then checks each racer for contact and rank changes. On whole-second ticks it also fires
        /// the weather and per-second triggers.
        /// </summary>
        private void TickReactions()
        {
            if (!_reactive) return;

            // Returns the racer holding that rank, or null if none does.
            Racer RacerAt(int rank) => Array.Find(_racers, x => x.Rank == rank);

            foreach (Racer racer in _racers)
            {
                for (int i = 0; i < racer.ReactCooldown.Length; i++)
                    if (racer.ReactCooldown[i] > 0) racer.ReactCooldown[i]--;
                // Walking backward lets RemoveAt work without skipping entries. An effect is
                // dropped when its count is 1 or less; otherwise the lowered count is stored back
                // into the list.
                for (int i = racer.ReactEffects.Count - 1; i >= 0; i--)
                {
                    TimedEffect effect = racer.ReactEffects[i];
                    if (effect.Ticks <= 1)
                    {
                        racer.ReactEffects.RemoveAt(i);
                    }
                    else
                    {
                        effect.Ticks--;
                        racer.ReactEffects[i] = effect;
                    }
                }
            }

            if (_tick == 1)
            {
                foreach (Racer racer in _racers) React(racer, ReactionTrigger.Gate);
            }

            foreach (Racer racer in _racers)
            {
                // Finished racers and racers without reactions only have LastRank updated, so a
                // later rank change is measured from the right place.
                if (racer.Finished || racer.Reactions.Length == 0)
                {
                    racer.LastRank = racer.Rank;
                    continue;
                }

                // Contact fires against the first racer found less than 1.5 units behind, in the
                // same segment, path and lane band. The break limits it to one contact per tick.
                if (racer.Reactions.Any(x => x.On == ReactionTrigger.Contact))
                {
                    foreach (Racer other in _racers)
                    {
                        if (ReferenceEquals(other, racer) || other.Finished || other.Segment != racer.Segment || other.OnAlt != racer.OnAlt) continue;
                        Fix ahead = racer.Pos - other.Pos;
                        if (ahead > Fix.Zero && ahead < F(15, 10) && Fix.Abs(other.Lane - racer.Lane) < Fix.One)
                        {
                            React(racer, ReactionTrigger.Contact, other);
                            break;
                        }
                    }
                }

                // Rank changes in the first 60 ticks are ignored. A larger rank number is worse,
                // so a racer that dropped was overtaken by the racer now just ahead of it. A racer
                // that rose passed the racer now just behind it.
                if (_tick > 60 && racer.LastRank >= 0 && racer.Rank != racer.LastRank)
                {
                    if (racer.Rank > racer.LastRank) React(racer, ReactionTrigger.Overtaken, RacerAt(racer.Rank - 1));
                    else React(racer, ReactionTrigger.Overtaking, RacerAt(racer.Rank + 1));
                }
                racer.LastRank = racer.Rank;

                if (_tick % TicksPerSecond == 0)
                {
                    React(racer, ReactionTrigger.InWeather);
                    React(racer, ReactionTrigger.Tick);
                }
            }
        }

        /// <summary>
        /// Builds one speed factor from timed effects, the status bonus, weather and segment
        /// bonuses, caps it at MoveSpeedCap, and applies it to speed. Factors below One are not
        /// raised by the cap.
        /// </summary>
        private void ApplyReactSpeed(Racer r, SegmentKind kind, int phase, ref Fix speed)
        {
            Fix factor = Fix.One;
            foreach (TimedEffect effect in r.ReactEffects) factor *= effect.Speed;

            // The status bonus applies under any status except none and freeze.
            if (r.Status is not (StatusCondition.None or StatusCondition.Freeze))
            {
                int bonus = ReactAmount(r, ReactionEffect.StatusSpeed);
                factor *= Fix.One + F(bonus, 100);
                if (bonus > 0)
                    Moment(r, "status",
                        OwnLine("event.moment.status-speed." + r.Status.ToString().ToLowerInvariant(), r, Array.Empty<LineArg>()),
                        30, -1, null);
            }

            // Weather speed counts only on run, hazard and final segments.
            if (kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final)
            {
                foreach (ReactionInfo x in r.Reactions)
                {
                    if (x.On == ReactionTrigger.Always && x.Effect == ReactionEffect.WeatherSpeed && _weather == x.Weather)
                    {
                        factor *= Fix.One + F(x.Amount, 100);
                        Moment(r, "weatherSpeed",
                            OwnLine("event.moment.weather-speed." + WeatherKey(_weather), r, Array.Empty<LineArg>()),
                            30, -1, null);
                    }
                }
            }

            foreach (ReactionInfo x in r.Reactions)
            {
                if (x.On == ReactionTrigger.Always && x.Effect == ReactionEffect.SegmentSpeed
                    && string.Equals(x.Match, (kind == SegmentKind.Final ? SegmentKind.Run : kind).ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    factor *= Fix.One + F(x.Amount, 100);
                    Moment(r, "segment", OwnLine("event.moment.along", r, Array.Empty<LineArg>()), 60, -1, null);
                }
            }

            factor = Fix.Min(factor, MoveSpeedCap);
            // Under late pacing, before phase 2 only 40 percent of the change applies. A factor of
            // 1.3 becomes 1.12, and 0.8 becomes 0.92.
            if (_rules.LatePacing && phase < 2) factor = Fix.One + (factor - Fix.One) * F(4, 10);
            speed = speed * factor;
        }

        /// <summary>
        /// Net accuracy is the user's Accuracy total minus the target's Dodge total. For example,
        /// 10 - 15 gives -5.
        /// </summary>
        private int ReactAccuracy(Racer user, Racer target) =>
            ReactAmount(user, ReactionEffect.Accuracy) - ReactAmount(target, ReactionEffect.Dodge);

        /// <summary>
        /// Allows one harvest attempt per race, only for a racer holding an item. Harvested is set
        /// before the roll, so a failed roll also ends further attempts. A success makes the item
        /// usable again.
        /// </summary>
        private void TryHarvest(Racer r)
        {
            if (!_reactive || r.Harvested || r.Item == null) return;

            foreach (ReactionInfo x in r.Reactions)
            {
                if (x.On != ReactionTrigger.Always || x.Effect != ReactionEffect.Harvest) continue;
                r.Harvested = true;
                if (r.ReactRng.Next(100) >= x.Chance) return;
                r.ItemUsed = false;
                AddEvent(RaceEventKind.Ability, r.Index,
                    Line("event.reaction.harvest", new LineArg[] { Who(r, "racer"), ItemArg(r.Item, "item") }),
                    "ability:" + r.Ability.Key, -1, null, -1);
                break;
            }
        }

        /// <summary>
        /// Multiplies the bonuses of every BoostMoves entry whose match fits the move. Two 20
        /// percent entries give 1.44. "weak" means power from 1 to 60.
        /// </summary>
        private Fix ReactMoveMul(Racer r, MoveInfo m)
        {
            if (!_reactive) return Fix.One;

            Fix factor = Fix.One;
            foreach (ReactionInfo x in r.Reactions)
            {
                if (x.On != ReactionTrigger.Always || x.Effect != ReactionEffect.BoostMoves) continue;
                bool boosts = x.Match switch
                {
                    "punch" => m.Key.Contains("punch"),
                    "recoil" => m.Recoil,
                    "finisher" => m.Family == MoveFamily.Finisher,
                    "stab" => HasType(r, m.Type),
                    "all" => true,
                    "weak" => m.Power > 0 && m.Power <= 60,
                    "boost" => m.Family == MoveFamily.Boost,
                    _ => false,
                };
                if (boosts) factor *= Fix.One + F(x.Amount, 100);
            }
            if (factor > Fix.One)
                Moment(r, "boost", OwnLine("event.moment.power-up", r, new LineArg[] { MoveArg(m, "move") }), 10, -1, null);
            return factor;
        }

        /// <summary>
        /// Sets up moment probing. Empty collections count as null. The counters are allocated only
        /// when something is probed, with one slot per racer and moment kind.
        /// </summary>
        public void Probe(IReadOnlyCollection<MomentKey> skip, IReadOnlyCollection<MomentSource> without, List<RaceMoment> seen)
        {
            _skip = skip != null && skip.Count > 0 ? new HashSet<MomentKey>(skip) : null;
            _without = without != null && without.Count > 0 ? new HashSet<MomentSource>(without) : null;
            _seen = seen;
            _momentCount = _skip != null || _without != null || _seen != null ? new int[_racers.Length * MomentKinds] : null;
        }

        /// <summary>
        /// Returns the current occurrence number for this racer and kind, then bumps it. Without
        /// probing it returns -1, so nothing is recorded or skipped.
        /// </summary>
        private int NextMoment(int entry, MomentKind kind) =>
            _momentCount != null ? _momentCount[entry * MomentKinds + (int)kind]++ : -1;

        /// <summary>
        /// A moment is skipped if its exact occurrence is listed, or if its source is excluded for
        /// that racer and kind.
        /// </summary>
        private bool Skips(int entry, MomentKind kind, int occurrence, string source) =>
            occurrence >= 0
            && ((_skip != null && _skip.Contains(new MomentKey(entry, kind, occurrence)))
                || (_without != null && _without.Contains(new MomentSource(entry, kind, source))));

        private void Saw(int entry, MomentKind kind, int occurrence, string source, int by)
        {
            if (_seen != null && occurrence >= 0)
                _seen.Add(new RaceMoment(new MomentKey(entry, kind, occurrence), _tick, source, by));
        }

        /// <summary>
        /// Every call uses up an occurrence number, whether the moment is skipped or not. A
        /// MomentKey therefore names the n-th such moment in call order.
        /// </summary>
        private bool Removed(Racer r, MomentKind kind, string source, int by = -1)
        {
            int occurrence = NextMoment(r.Index, kind);
            if (occurrence < 0) return false;
            Saw(r.Index, kind, occurrence, source, by);
            return Skips(r.Index, kind, occurrence, source);
        }

        /// <summary>
        /// Turns a stumble event key into its source tag. Any other key becomes "stumble".
        /// </summary>
        private static string StumbleSource(string what) => what switch
        {
            "event.stumble.ice" => "stumble:ice",
            "event.stumble.mud" => "stumble:mud",
            "event.stumble.puzzle" => "stumble:puzzle",
            "event.stumble.spikes" => "move:spikes",
            "event.stumble.feet" => "stumble:signature",
            _ => "stumble",
        };

        /// <summary>
        /// A negative key selects the signature's own sap fields and any other key selects the
        /// clause fields. burn chooses between the burn and immediate field.
        /// </summary>
        private long SapTenths(int from, int key, int value, bool burn) =>
            _racers[from].Signature.Tenths(
                key < 0
                    ? (burn ? SignatureField.SapBurn : SignatureField.SapNow)
                    : (burn ? SignatureField.ClauseSapBurn : SignatureField.ClauseSapNow),
                value);

        /// <summary>
        /// Does nothing unless the signature or one of its always-clauses has a sap. Once any
        /// signature turns _sapPasses on, later calls leave it on. The racer-by-racer slipstream
        /// array is allocated only once.
        /// </summary>
        private void InitSaps(SignatureInfo sig)
        {
            SignatureClause[] clauses = sig.Always ?? Array.Empty<SignatureClause>();
            if (sig.Sap == null && clauses.All(c => c.Sap == null)) return;

            _saps = true;
            _sapPasses |= clauses.Any(c => c.Sap?.By == "pass");
            bool slipstream = clauses.Any(c => c.Sap?.By is "drafting" or "drafted");
            if (slipstream && _slips == null) _slips = new bool[_racers.Length * _racers.Length];
        }

        /// <summary>
        /// A duration of zero or less means the sap lasts until used. Otherwise pct scales it, so 4
        /// seconds at 50 gives 2 seconds of ticks. The multiplication happens before the integer
        /// division.
        /// </summary>
        private static int SapTicks(int seconds, int pct = 100) =>
            seconds <= 0 ? UntilUsed : seconds * TicksPerSecond * pct / 100;

        /// <summary>
        /// Queues a sap hit on racer i from the source, doubled through Twice when asked. Its
        /// duration is scaled by the weather's Seconds percentage.
        /// </summary>
        private void SapHit(Racer from, SignatureInfo sig, int i, bool twice)
        {
            SignatureSap sap = sig.Sap;
            if (sap is not null)
                _sapHits.Add((i, from.Index, twice ? Twice(sap) : sap, -1, SapTicks(sap.Seconds, WeatherOf(sig).Seconds)));
        }

        /// <summary>
        /// True when any active clause of the source's signature saps on "bump" and picks the
        /// target as one of its rivals.
        /// </summary>
        private bool SapBites(Racer from, Racer to)
        {
            if (!_saps) return false;
            SignatureClause[] clauses = from.Signature?.Always;
            if (clauses == null) return false;

            for (int i = 0; i < clauses.Length; i++)
            {
                if (from.ClauseOn[i] && clauses[i].Sap is { By: "bump" } && Picks(from, clauses[i].Rivals, to.Index))
                    return true;
            }
            return false;
        }
    }
}
