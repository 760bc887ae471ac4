/*
 * Each tick this decides whether a racer uses a move and then applies it. TryMoves first releases
 * any delayed effects that have come due (wind-up, recharge, held hit, trick). It then counts down
 * the move cooldown and skips racers who are asleep, eating or frozen. Otherwise it walks the
 * racer's move slots in order and uses the first one whose family condition holds. Use records the
 * move and hands it to UseMove, which builds a power multiplier and applies the family's effect.
 * Burst, StartRecharge and ReleaseWindUp share the WindUp and Recharge fields, and each of them
 * sets _usingMove around its work and clears it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Sim;

/// <summary>
/// Simulates a race tick by tick.
/// </summary>
public static partial class RaceSimulator {
    private sealed partial class Simulation {

        // Each tick: releases that are due come first, then at most one move is chosen.
        private void TryMoves(Racer r, (Fix, Fix, Fix, int, bool, bool)[] snap) {

            // The wind-up lands on its own clock, not the user's move cadence: a charge released a
            // tick late would miss the turn it was built for entirely.
            if (r.WindUp != null && _tick >= r.WindUpAt) ReleaseWindUp(r);
            // RechargeAt is set by Burst to the burst's end tick, so the recharge slow begins just
            // as the burst runs out.
            if (r.Recharge != null && _tick >= r.RechargeAt) StartRecharge(r);

            // A held hit is consulted before cooldown: holding is the point of it, not a move
            // chosen this tick, and the tick it expires is when the damage comes.
            if (r.Bide != null && _tick >= r.BideUntil) ReleaseBide(r);

            // A trick resolves on the tick it was set, not when the next choice should be made.
            if (r.Trick != null && _tick >= r.TrickAt) ReleaseTrick(r, snap);

            // Cooldown runs down one per tick before any choice is made. With a Cooldown of, say,
            // 30 set at tick t, ticks t+1 to t+30 only count it down, and the next choice comes at
            // t+31.
            if (r.MoveCooldown > 0) { r.MoveCooldown--; return; }
            // Sleep, eating and freezing block a new choice, but the cooldown keeps counting down
            // and the releases above still fire.
            if (r.SleepTicks > 0 || r.EatTicks > 0 || r.FreezeTicks > 0) return;
            // With _skills on, triggered moves replace this whole selection loop.
            if (_skills) { TryTriggeredMoves(r, snap); return; }

            int phase = PhaseOf(r.Pos);
            var seg = _course.Segments[r.Segment];
            var kind = CurrentKind(r, seg);
            // Gaps to the leader below are measured as leaderPos - r.Pos, so a positive gap means
            // the leader is ahead of her.
            var leaderPos = LeaderPos(snap, r.Pos);
            // Slots are tried in list order and the first one whose condition holds wins, so an
            // earlier slot shadows later ones that would also fit. Slots with no uses left or
            // blocked by ChoiceLocked are passed over.
            foreach (MoveSlot slot in r.Moves) {
                if (slot.UsesLeft <= 0) continue;
                if (ChoiceLocked(r, slot.Info)) continue;
                MoveInfo m = slot.Info;
                // Target stays -1 for untargeted families. Targeted arms assign it inside the
                // condition with (target = ...) >= 0, so a finder returning a negative both fails
                // the condition and leaves no target. It is declared per slot, so a target found
                // for a slot that then fails does not carry over to the next slot.
                int target = -1;
                // Switch arms are matched in order, so each when-guarded arm must sit above its
                // family's general arm. Finisher example: on a Final segment with the leader at
                // 108 and her at 100, the gap of 8 is above 0.5 and at most 15, so a plain
                // finisher fires.
                bool go = m.Family switch {

                    // A new guard once the race is on and a crowd is near; any other guard on the first tick.
                    MoveFamily.Guard when PaybackMove.IsNewGuard(m) => phase >= 1 && NearCount(r, snap) >= 3 && GuardFree(r, m),
                    MoveFamily.Guard => _tick == 1,
                    MoveFamily.Weather => _tick == 1 && _weather != m.Weather && LikesWeather(r, m.Weather),

                    // Blink only when she is boxed in and there is an open lane to jump to.
                    MoveFamily.Dash when m.Note == "blink" => phase >= 1 && Boxed(r, snap) && OpenLane(r, snap) != null,

                    // At the start, or when boxed in later on; Fake Out only at the start.
                    MoveFamily.Dash => _tick <= TicksPerSecond && r.Speed > Fix.Zero
                        || m.Key != "fake-out" && phase >= 1 && Boxed(r, snap),

                    // All in only on the final stretch, close to the line.
                    MoveFamily.Finisher when m.Note == "all in" => kind == SegmentKind.Final && _total - r.Pos <= F(40, 1),
                    MoveFamily.Finisher => kind == SegmentKind.Final
                        && ((leaderPos - r.Pos > F(1, 2) && leaderPos - r.Pos <= F(15, 1))
                            || (leaderPos - r.Pos <= F(1, 2) && Nearest(r, snap, F(-3, 1), F(-1, 2)) >= 0)
                            || _total - r.Pos <= F(60, 1)),

                    // Speed in the closing phase; power on entering a long climb or hazard.
                    MoveFamily.Boost => m.Stat == "speed"
                        ? phase == 2
                        : r.JustEntered && seg.Kind is SegmentKind.Climb or SegmentKind.Hazard && seg.Length >= 120,

                    // Mid-race, off the final stretch, once stamina runs low.
                    MoveFamily.Recover => phase >= 1 && kind != SegmentKind.Final && r.Stamina < r.StaminaMax * F(40, 100),

                    // The sleeper goes for a sleeping racer; other drains for a close rival once she has spent some stamina.
                    MoveFamily.Drain => m.Note == "sleeper"
                        ? phase >= 1 && (target = Sleeper(r, snap)) >= 0
                        : phase >= 1 && r.Stamina < r.StaminaMax * F(85, 100)
                            && (target = Nearest(r, snap, F(-3, 1), F(6, 1))) >= 0,

                    // Blowing away hits whoever is on her tail; other slows a racer just ahead that the move fits.
                    MoveFamily.Slow when m.Note == "blows away" => phase >= 1 && (target = OnTail(r, snap)) >= 0,
                    MoveFamily.Slow => phase >= 1 && (target = Nearest(r, snap, Fix.One, F(10, 1))) >= 0 && BindFits(m, target),

                    // In the middle phase, on a racer just ahead who has arrived.
                    MoveFamily.Status => phase == 1 && (target = Nearest(r, snap, Fix.One, F(12, 1), needsNoStatus: true)) >= 0,

                    MoveFamily.Strike => phase >= 1 && (target = StrikeTarget(r, m, snap)) >= 0,

                    // Far enough from the end to be felt, on a kind where it lands.
                    MoveFamily.Tailwind => phase == 1
                        && kind is SegmentKind.Run or SegmentKind.Fly,

                    MoveFamily.Traverse => r.JustEntered && TraverseFits(r, m, seg, kind),
                    MoveFamily.HazardLay => phase == 1 && r.Rank <= 2
                        && kind is SegmentKind.Run or SegmentKind.Hazard,
                    MoveFamily.Comeback => m.Note == "rage" ? phase >= 1
                        : m.Note == "bide" ? kind == SegmentKind.Final && r.Bide == null && (leaderPos - r.Pos <= F(10, 1) || _total - r.Pos <= F(60, 1))
                        : phase == 2 && (r.Stamina < r.StaminaMax * F(25, 100) || r.Rank >= 7),

                    // Once, in the closing phase.
                    MoveFamily.Flavor => phase == 2 && !r.SplashShown,

                    MoveFamily.Terrain => phase >= 1
                        && kind is SegmentKind.Run or SegmentKind.Final
                        && CanLay(r, m),

                    MoveFamily.Trick => (m.Note == "random move" ? phase == 2 : phase >= 1) && r.Trick == null && Calls(r, m, snap) != null,

                    _ => false,
                };
                if (!go) continue;
                // The use and the cooldown are spent before the effect runs, so a move that
                // whiffs, misses or is refused as a dud still costs a use and a cooldown.
                slot.UsesLeft--;
                r.MoveCooldown = Cooldown;
                AfterMoveUsed(r, m);
                // Pressure is charged only when that rule is on, and before the move takes effect.
                if (_rules.Pressure) PressureOnUse(r, slot, snap);

                Use(r, m, target, snap);
                // Breaking here keeps it to at most one move per tick.
                break;
            }
        }



        /// <summary>
        /// Removed decides whether the race refuses the move. _dud then tells UseMove to drop every
        /// family except the targeted ones, and _usingMove names the move while its effects are
        /// logged.
        /// </summary>
        private void Use(Racer r, MoveInfo m, int target, (Fix, Fix, Fix, int, bool, bool)[] snap) {
            _usingMove = m.Key;
            _dud = Removed(r, MomentKind.Move, "move:" + m.Key, target);

            // A trick or a move the race refused is not recorded as her last move.
            if (!TrickMove.IsTrick(m) && !_dud) { r.LastMove = m; r.LastMoveAt = _tick; }

            // The finally block clears _usingMove and _dud even if UseMove throws, so a later
            // release or move starts from a clean state. AfterMove runs only when UseMove returns
            // normally.
            try { UseMove(r, m, target, snap); }
            finally { _usingMove = null; _dud = false; }
            AfterMove();
        }

        // A hit that did not land still gets its own line, naming what stopped it.
        private void SayStopped(Racer r, MoveInfo m, Racer t, HitNote note) {
            var who = Who(t, "target");
            // Each note kind picks its own line. Kinds caused by something the target holds also
            // name that ability, item or signature. Any other kind falls back to the plain used
            // line.
            var line = note.Kind switch {
                NoteKind.Avoided => Line("event.move.avoided", Who(r), MoveArg(m), who),
                NoteKind.Unaffected => Line("event.move.unaffected", Who(r), MoveArg(m), who),
                NoteKind.SlowBlocked => Line("event.move.slow-blocked", Who(r), MoveArg(m), who, AbilityArg(t.Ability)),
                NoteKind.Amulet => Line("event.move.amulet", Who(r), MoveArg(m), who, ItemArg(t.Item)),
                NoteKind.Daze => Line("event.move.daze", Who(r), MoveArg(m), who, SignatureArg(t.Signature)),
                NoteKind.SigShield => Line("event.move.sig-shield", Who(r), MoveArg(m), who, SignatureArg(t.Signature)),
                NoteKind.AbilityShield => Line("event.move.ability-shield", Who(r), MoveArg(m), who, AbilityArg(t.Ability)),
                _ => Line("event.move.used", Who(r), MoveArg(m)),
            };
            Say(r, line, t.Index, false);
        }

        private bool Burst(Racer r, MoveInfo m, Fix stabMul) {
            // Burst strength is 0.06 + Power/4000 + Bonus/100. For example, Power 80 and Bonus 0
            // give 0.08, and with a stabMul of 1.25 the first multiplier is 1 + 0.08 × 1.25 =
            // 1.10.
            Fix power = F(6, 100) + F(m.Power, 4000) + F(m.Bonus, 100);
            bool allIn = m.Note == "all in";
            // The burst lasts three seconds of ticks, or four for a move that winds up.
            int ticks = (m.Note == "winds up" ? 4 : 3) * TicksPerSecond;
            // All in uses 3.00 instead of 1.40 as the second factor and sets the effect's last
            // flag.
            r.Effects.Add(Logged(r, new TimedEffect(Fix.One + power * stabMul, allIn ? F(300, 100) : F(140, 100), ticks, -1, null, false, -1, allIn), MoveSource, r.Index));
            bool recoiled = false;
            // Recoil costs 6% of max stamina, floored at zero, unless her ability is rock-head.
            // The return value reports whether it happened so the caller can pick the recoil line.
            if (m.Recoil && r.Ability.Key != "rock-head") {
                r.Stamina = Fix.Max(Fix.Zero, r.Stamina - r.StaminaMax * F(6, 100));
                recoiled = true;
            }
            // Shell Bell here restores Amount2 percent of max stamina, capped at the maximum.
            if (r.Item?.Effect == ItemEffect.ShellBell)
                r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.StaminaMax * F(r.Item.Amount2, 100));
            // This schedules StartRecharge for the tick the burst runs out.
            if (m.Note == "must recharge") { r.Recharge = m; r.RechargeAt = _tick + ticks; }
            return recoiled;
        }

        // Once a move that must recharge has run its burst, she is slowed for a while.
        private void StartRecharge(Racer r) {
            // Recharge and RechargeAt are cleared first so the due check in TryMoves fires only
            // once per burst.
            var m = r.Recharge;
            r.Recharge = null;
            r.RechargeAt = 0;
            _usingMove = m.Key;
            // Recharging means a 0.60 multiplier for 90 ticks, logged under the move that caused
            // it.
            try { r.Effects.Add(Logged(r, new TimedEffect(F(60, 100), Fix.One, 90, -1, null, false, -1, false), MoveSource, r.Index)); }
            finally { _usingMove = null; }
        }

        /// <summary>
        /// The charge fields are cleared before bursting so TryMoves cannot release the same charge
        /// twice. Braced, which is set only for skull-bash while charging, ends with the charge.
        /// </summary>
        private void ReleaseWindUp(Racer r) {
            var m = r.WindUp;
            r.WindUp = null;
            r.WindUpAt = 0;
            r.Braced = false;

            // The burst reads the racer's types as of now, not as of when she started charging.
            _usingMove = m.Key;
            try {
                var power = (HasType(r, m.Type) ? F(125, 100) : Fix.One)
                    * ItemMoveMul(r, m) * ReactMoveMul(r, m) * TerrainMoveMul(r, m);
                // The full multiplier (type, item, reaction, terrain) is passed as stabMul. The
                // recoil result is ignored, so the unleash line is the same either way. A "must
                // recharge" move released here still schedules its recharge inside Burst.
                Burst(r, m, power);
                Say(r, Line("event.move.unleash", Who(r), MoveArg(m)));
            }
            finally { _usingMove = null; }
        }

        private void UseMove(Racer r, MoveInfo m, int target, (Fix, Fix, Fix, int, bool, bool)[] snap) {
            // With STAB and every other multiplier at 1, power is 1.25; without STAB it is 1.
            bool stab = HasType(r, m.Type);
            // STAB, item, reaction and terrain multipliers make up the move's power.
            var power = (stab ? F(125, 100) : Fix.One)
                * ItemMoveMul(r, m) * ReactMoveMul(r, m) * TerrainMoveMul(r, m);

            // A move blocked by terrain does nothing here, after its use and cooldown have already
            // been spent.
            if (TerrainBlocksMove(r, m)) return;
            // A dud ends here for every family except Drain, Strike, Slow and Status, which go on
            // to their own per-target handling.
            if (_dud && m.Family is not (MoveFamily.Drain or MoveFamily.Strike or MoveFamily.Slow or MoveFamily.Status)) return;
            switch (m.Family) {
                case MoveFamily.Guard when PaybackMove.IsNewGuard(m): UseNewGuard(r, m); break;
                case MoveFamily.Guard:
                    Cause(r, m.Note == "endure" ? "braced" : "shielded", MoveSource, r.Index);
                    // Endure arms EndureArmed, while any other guard sets exactly one charge, so
                    // using it again does not stack charges.
                    if (m.Note == "endure") r.EndureArmed = true; else r.GuardCharges = 1;
                    Say(r, Line("event.move.guard", Who(r), MoveArg(m)));
                    break;
                case MoveFamily.Weather:
                    _setterWeather = m.Weather;
                    // The setter's weather holds until a distance equal to WeatherShare of the
                    // course's total length.
                    _setterUntil = _total * WeatherShare(r, m.Weather);
                    _weather = m.Weather;
                    // Clear weather has no weather line of its own and uses the plain used line.
                    Say(r, Line(m.Weather == Weather.Clear ? "event.move.used" : $"event.move.weather.{WeatherKey(m.Weather)}", Who(r), MoveArg(m)));
                    break;
                case MoveFamily.Dash:
                    // A dash gives 1.10 and 1.30 for (5 or 4) × TicksPerSecond / 2 ticks, rounded
                    // down by integer division. At 20 ticks a second that is 50 ticks with STAB
                    // and 40 without.
                    r.Effects.Add(Logged(r, new TimedEffect(Fix.One + F(10, 100), F(130, 100),
                        ((stab ? 5 : 4) * TicksPerSecond) / 2, -1, null, false, -1, false), MoveSource, r.Index));
                    // OpenLane is asked again here, so a blink whose lane has closed since the
                    // choice falls through to the ordinary sidestep.
                    if (m.Note == "blink" && OpenLane(r, snap) is { } lane) {
                        r.Lane = lane; r.TargetLane = lane; r.SwingLane = null;
                        Say(r, Line("event.move.teleport", Who(r), MoveArg(m)));
                    } else
                    {
                        // The lane is measured from the rail. Beyond 5 she steps one lane toward
                        // the rail, otherwise one lane outward, clamped to 0 through OuterLane.
                        // For example, 6 becomes 5 and 2 becomes 3.
                        Fix railed = FromRail(r.Lane, RailDir(r.Segment));
                        r.TargetLane = FromRail(Fix.Clamp(railed + (railed > F(5, 1) ? -Fix.One : Fix.One), Fix.Zero, F(OuterLane, 1)), RailDir(r.Segment));
                        Say(r, Line("event.move.used", Who(r), MoveArg(m)));
                    }
                    break;
                case MoveFamily.Finisher:
                    // The accuracy roll uses the racer's own MoveRng.
                    if (m.Note == "can miss" && !r.MoveRng.Chance(F(m.Accuracy, 100)))
                        Say(r, Line("event.move.whiffed", Who(r), MoveArg(m)));
                    else if (m.Note == "winds up" && (m.Weather == Weather.Clear || _weather != m.Weather))
                    {
                        r.WindUp = m;
                        // The charge releases one second later through ReleaseWindUp, called at
                        // the top of TryMoves.
                        r.WindUpAt = _tick + TicksPerSecond;
                        r.Braced = m.Key == "skull-bash";
                        // She runs at 0.97 for the second she spends charging, and the effect is
                        // tagged winding-up.
                        r.Effects.Add(Logged(r, new TimedEffect(F(97, 100), Fix.One, TicksPerSecond, -1, null, false, -1, false), MoveSource, r.Index, "winding-up"));
                        Say(r, Line("event.move.wind-up", Who(r), MoveArg(m)));
                    }
                    else
                    {
                        bool recoiled = Burst(r, m, power);
                        Say(r, Line(m.Note == "all in" ? "event.move.all-in" : recoiled ? "event.move.recoil" : "event.move.used", Who(r), MoveArg(m)));
                    }
                    break;
                case MoveFamily.Boost:
                    // Every boost first costs 2% of max stamina, floored at zero.
                    r.Stamina = Fix.Max(Fix.Zero, r.Stamina - r.StaminaMax * F(2, 100));
                    if (m.Stat == "speed") {
                        // A sharp speed boost (two or more stages) gives 1.04 and a single stage
                        // gives 1.025, either one for 400 ticks.
                        r.Effects.Add(Logged(r, new TimedEffect(Fix.One + F(m.Stages >= 2 ? 4 : 25, m.Stages >= 2 ? 100 : 1000), Fix.One, 400, -1, null, false, -1, false), MoveSource, r.Index));
                        Say(r, Line(m.Stages >= 2 ? "event.move.boost-speed-sharply" : "event.move.boost-speed", Who(r), MoveArg(m)));
                    } else
                    {
                        // A power boost gives 1.06 or 1.03 for 500 ticks. It is added twice, once
                        // bound to Climb segments and once to Hazard segments.
                        Fix mul = Fix.One + F(m.Stages >= 2 ? 6 : 3, 100);
                        r.Effects.Add(Logged(r, new TimedEffect(mul, Fix.One, 500, -1, SegmentKind.Climb, false, -1, false), MoveSource, r.Index));
                        r.Effects.Add(Logged(r, new TimedEffect(mul, Fix.One, 500, -1, SegmentKind.Hazard, false, -1, false), MoveSource, r.Index));
                        Say(r, Line(m.Stages >= 2 ? "event.move.boost-power-sharply" : "event.move.boost-power", Who(r), MoveArg(m)));
                    }
                    break;
                case MoveFamily.Recover:
                    Fix frac = F(18, 100);
                    // A weather-tied recovery heals 24% in its own weather, 18% in clear weather
                    // and 9% in any other weather.
                    if (m.Weather != Weather.Clear) frac = _weather == m.Weather ? F(24, 100) : _weather == Weather.Clear ? F(18, 100) : F(9, 100);
                    // Rest overrides this with 40% and puts her to sleep for 50 ticks, which
                    // blocks her next choices at the top of TryMoves.
                    if (m.Note == "falls asleep") { frac = F(40, 100); r.SleepTicks = 50; Cause(r, "asleep", MoveSource, r.Index); }
                    // Late pacing scales the share after it is chosen: 18% becomes 12% and 40%
                    // becomes about 26.7%.
                    if (_rules.LatePacing) frac *= F(2, 3);
                    r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.StaminaMax * frac);
                    // Any stamina above zero lifts exhaustion.
                    if (r.Exhausted && r.Stamina > Fix.Zero) r.Exhausted = false;
                    Say(r, Line(m.Note == "falls asleep" ? "event.move.rest" : "event.move.recover", Who(r), MoveArg(m)));
                    break;
                case MoveFamily.Drain:
                    var dt = _racers[target];
                    if (Lands(r, dt, m, out Fix dammul, out HitNote dnote))
                    {
                        // The sleeper takes DreamShare percent. Other drains take 5% scaled by
                        // Power clamped to 1 through 75 and divided by 75. Power 60 gives 0.05 ×
                        // 0.8 = 0.04, and with a power multiplier of 1.25 that is 5% of the
                        // target's max.
                        Fix share = m.Note == "sleeper" ? F(PaybackMove.DreamShare, 100) : F(5, 100) * F(Math.Clamp(m.Power, 1, 75), 75);
                        // The amount is capped at the target's current stamina, so it never drives
                        // her below zero.
                        Fix stolen = Fix.Min(dt.Stamina, dt.StaminaMax * share * dammul * power);
                        dt.Stamina -= stolen;
                        // Shell Bell applies to a drain's healed portion too, not just attack damage.
                        if (r.Item?.Effect == ItemEffect.ShellBell)
                            stolen *= Fix.One + F(r.Item.Amount, 100);
                        // Because Shell Bell is applied after the target has paid, she can gain
                        // more than was taken, and the gain is capped at her own max.
                        r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + stolen);
                        SayHit(r, m, dt, dnote, "drain");
                    }
                    else
                        SayStopped(r, m, dt, dnote);
                    break;
                case MoveFamily.Slow:
                    // The quake checks every other racer in the snapshot who is not flagged in
                    // Item6, is on her segment and track, and is within 10 either way. With a
                    // multiplier of 1 and power 1.25, each racer it lands on runs at 1 - 0.04 ×
                    // 1.25 = 0.95 for 80 ticks.
                    if (m.Note.StartsWith("hits everyone"))
                    {
                        var hit = new List<Racer>();
                        int add = -1;
                        for (int i = 0; i < _racers.Length; i++)
                            if (i != r.Index && !snap[i].Item6 && snap[i].Item4 == r.Segment && snap[i].Item5 == r.OnAlt && Fix.Abs(snap[i].Item1 - r.Pos) <= F(10, 1))
                            {
                                var o = _racers[i];
                                // A racer the quake fails to land on is silently skipped, with no
                                // line of her own.
                                if (!Lands(r, o, m, out Fix omul, out HitNote onote)) continue;
                                o.Effects.Add(Logged(o, new TimedEffect(Fix.One - F(4, 100) * omul * power, Fix.One, 80, -1, null, false, -1, false), MoveSource, r.Index));
                                hit.Add(o);
                                if (add < 0) add = o.Index;
                            }
                        // The line is tied to the first racer hit, and a quake that hit nobody
                        // reports failure with a null outcome flag.
                        Say(r, hit.Count == 0 ? Line("event.move.failed", Who(r), MoveArg(m)) : Line("event.move.quake", Who(r), MoveArg(m), Whos(hit, "racers")), add, hit.Count > 0 ? true : (bool?)null);
                    }
                    else if (m.Note == "blows away")
                    {
                        var to = _racers[target];
                        if (!Lands(r, to, m, out Fix bmul, out HitNote bnote)) { SayStopped(r, m, to, bnote); break; }
                        to.Effects.Add(Logged(to, new TimedEffect(Fix.One - F(5, 100) * bmul * power, Fix.One, 80, -1, null, false, -1, false), MoveSource, r.Index));
                        // BlownUntil matches the 80-tick slow it comes with.
                        to.BlownUntil = _tick + 80;
                        SayHit(r, m, to, bnote, "slow");
                    }
                    else if (m.Note == "binds a swimmer")
                    {
                        var to = _racers[target];
                        if (!Lands(r, to, m, out Fix vmul, out HitNote vnote)) { SayStopped(r, m, to, vnote); break; }
                        // Binding a swimmer is the harshest single slow: 8% scaled, for 100 ticks.
                        to.Effects.Add(Logged(to, new TimedEffect(Fix.One - F(8, 100) * vmul * power, Fix.One, 100, -1, null, false, -1, false), MoveSource, r.Index));
                        SayHit(r, m, to, vnote, "vortex");
                    }
                    else
                    {
                        var o = _racers[target];
                        if (!Lands(r, o, m, out Fix dmul, out HitNote knote)) { SayStopped(r, m, o, knote); break; }
                        o.Effects.Add(Logged(o, new TimedEffect(Fix.One - F(5, 100) * dmul * power, Fix.One, 80, -1, null, false, -1, false), MoveSource, r.Index));
                        SayHit(r, m, o, knote, "slow");
                    }
                    break;
                case MoveFamily.Status:
                    var st = _racers[target];
                    // The hit multiplier is discarded here, because a status only lands or fails.
                    if (Lands(r, st, m, out _, out HitNote snote))
                    {
                        // Terrain and type or ability immunities each get their own line.
                        if (TerrainBlocksStatus(st, m.Status))
                        {
                            Say(r, Line("event.move.failed", Who(r), MoveArg(m)), st.Index, false);
                            SayTerrainBlock(st, m.Status);
                        }
                        else if (StatusImmune(st, m))
                        {
                            Say(r, Line("event.move.unaffected", Who(r), MoveArg(m), Who(st, "target")), st.Index, false);
                            // The ability's immunity moment is shown only when the target has no
                            // status yet and her ability is what blocks it.
                            if (st.Status == StatusCondition.None && AbilityBlocksStatus(st, m.Status))
                                ImmuneMoment(st, "status", r);
                        }
                        else
                        {
                            Say(r, Line("event.move.status." + m.Status.ToString().ToLowerInvariant(), Who(r), MoveArg(m), Who(st, "target")), st.Index, true);
                            Inflict(st, m.Status, MoveSource, r.Index);
                        }
                    }
                    else
                        SayStopped(r, m, st, snote);
                    break;
                case MoveFamily.Strike:
                    Strike(r, m, target, power, snap);
                    break;
                case MoveFamily.Tailwind:
                    // She gets 1.05 for 160 ticks. Racers on her segment and track who are between
                    // 0 and 6 behind her get 1.03 for the same time.
                    r.Effects.Add(Logged(r, new TimedEffect(F(105, 100), Fix.One, 160, -1, null, false, -1, false), MoveSource, r.Index));
                    for (int i = 0; i < _racers.Length; i++)
                        if (i != r.Index && !snap[i].Item6 && snap[i].Item4 == r.Segment && snap[i].Item5 == r.OnAlt && r.Pos - snap[i].Item1 > Fix.Zero && r.Pos - snap[i].Item1 < F(6, 1))
                            _racers[i].Effects.Add(Logged(_racers[i], new TimedEffect(F(103, 100), Fix.One, 160, -1, null, false, -1, false), MoveSource, r.Index));
                    Say(r, Line("event.move.tailwind", Who(r), MoveArg(m)));
                    break;
                case MoveFamily.Traverse:
                    if (m.Segment == SegmentKind.Hazard)
                    {
                        // This clears hazards for the current segment only.
                        r.HazardFreeSegment = r.Segment;
                        Say(r, m.Key == "dig" ? Line("event.move.dig", Who(r), MoveArg(m), HazardArg(_course.Segments[r.Segment].Hazard)) : Line("event.move.clear-path", Who(r), MoveArg(m)));
                    } else
                    {
                        // Any other traversal gives a bonus bound to this segment, with a
                        // 12000-tick duration.
                        r.Effects.Add(Logged(r, new TimedEffect(Fix.One + F(3, 100) * power, F(90, 100), 12000, r.Segment, null, false, -1, false), MoveSource, r.Index));
                        Say(r, Line("event.move.used", Who(r), MoveArg(m)));
                    }
                    break;
                case MoveFamily.HazardLay:
                    Fix layFrom = r.Pos - F(5, 1);
                    // The trap spans from 5 behind her to 30 ahead, cut at the start of the next
                    // segment, so _segStart needs an entry past the current segment.
                    Fix layTo = Fix.Min(_segStart[r.Segment + 1], r.Pos + F(30, 1));
                    _traps.Add(new Trap(m, r.Index, r.Segment, layFrom, layTo));
                    // A move with its own lay line in RaceText uses it, and any other move uses
                    // the plain used line.
                    Say(r, RaceText.Has("event.move.lay." + m.Key) ? Line("event.move.lay." + m.Key, Who(r), MoveArg(m)) : Line("event.move.used", Who(r), MoveArg(m)));
                    break;
                case MoveFamily.Comeback:
                    // Rage and bide go to UsePayback instead of the generic comeback burst.
                    if (m.Note is "rage" or "bide") { UsePayback(r, m); break; }
                    // The plain comeback gives 1.08 for 80 ticks, or 1.08 × 1.02 = 1.1016 with
                    // STAB. This uses the STAB factor alone rather than the full power multiplier.
                    r.Effects.Add(Logged(r, new TimedEffect(F(108, 100) * (stab ? F(102, 100) : Fix.One),
                        F(120, 100), 80, -1, null, false, -1, false), MoveSource, r.Index));
                    Say(r, Line("event.move.used", Who(r), MoveArg(m)));
                    break;
                case MoveFamily.Terrain:
                    LayTerrain(r, m);
                    break;
                case MoveFamily.Trick:
                    UseTrick(r, m, snap);
                    break;
                case MoveFamily.Flavor:
                    // Setting SplashShown stops the Flavor condition from firing again, so the
                    // splash happens once per race.
                    r.SplashShown = true;
                    Say(r, Line("event.move.nothing", Who(r), MoveArg(m)));
                    break;
            }
        }


    }
}
