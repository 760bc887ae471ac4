
/*
 * Moves each unfinished racer's signature through its life on every call: charging, earning
 * stacks, deciding when it is ready, and waiting for any lane, spot or target it needs. Once it
 * fires, it lays speed, drain, heal and hit effects and starts the cooldown. The shared fields
 * _tRacer, _tSnap, _tSeg, _tKind and _tLeaderPos are set before any condition is tested through
 * _varOf, so each condition reads the racer now being handled. GrowBurst stretches a running burst
 * with stacks earned during it. InReach, Hit and Preferred spread the effects onto rivals, and
 * WeatherOf scales times and uses.
 */
namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        /// <summary>
        /// In each snap entry, Item1 is read as position, Item2 as lane, Item4 as segment index and
        /// Item5 as the alternate-path flag, and a true Item6 puts that racer out of reach. Entry
        /// indexes match racer Index and _racers.
        /// </summary>
        private void TrySignatures((Fix, Fix, Fix, int, bool, bool)[] snap)
        {
            // Holds are updated both before and after the loop, so a hold begun during this pass
            // is also processed in the same call.
            if (_holds) UpdateHolds();
            foreach (var r in _racers)
            {
            if (r.Signature is not { } sig || r.Finished || r.SignatureWhen == null) continue;
            if (r.SigUntil != null && _tick < r.BurstUntil) EndBurst(r, sig, snap);
            // Growth is checked before the cooldown gate below, because SigAgainAt always lies
            // past BurstUntil and the gate would otherwise skip it.
            if (sig.Stack is { Grow: true } gs && r.SignatureUsed && _tick < r.BurstUntil) GrowBurst(r, sig, gs, snap);
            // A used signature is skipped until its cooldown passes, and for good once SigFired
            // reaches the use count for the current weather.
            if (r.SignatureUsed && (r.SigFired >= UsesOf(sig) || _tick < r.SigAgainAt)) continue;
            // SigRank -1 marks that there is no earlier rank, so rank-based stacks only start
            // counting one pass after a reset.
            var rankWas = r.SigRank;
            r.SigRank = r.Rank;
            // The rank is recorded before this check, so places changed while asleep, eating or
            // frozen are never credited as stacks.
            if (r.SleepTicks > 0 || r.EatTicks > 0 || r.FreezeTicks > 0) continue;
            _tRacer = r;
            _tSnap = snap;
            _tSeg = _course.Segments[r.Segment];
            _tKind = CurrentKind(r, _tSeg);
            _tLeaderPos = LeaderPos(snap, r.Pos);

            // Charge — only while it is told to build; a fresh use starts from empty.
            if (sig.Charge is { } charge && r.SigChargeWhile.Holds(_varOf))
            {
                // Each pass adds 100 / (percent × Seconds × TicksPerSecond), so a full charge
                // takes Seconds × percent / 100 seconds. For example, Seconds 5 takes 5 seconds at
                // percent 100 and 10 seconds at percent 200. A zero percent or non-positive
                // Seconds fills the charge at once.
                var percent = WeatherPercent(charge.Weather);
                r.SigCharge = percent != 0 && charge.Seconds > 0
                    ? Fix.Min(Fix.One, r.SigCharge + F(100, (long)percent * charge.Seconds * TicksPerSecond))
                    : Fix.One;
            }

            // Stacks — arm, and if it is allowed this moment, climb.
            var stack = sig.Stack;
            // Stacks need an earlier rank unless they are earned per second, and stop at Cap.
            if (stack != null && (rankWas >= 0 || stack.On == "second")
                && r.SigStacks < stack.Cap && (r.SigStackWhile == null || r.SigStackWhile.Holds(_varOf)))
            {
                var earned = Stacked(r, stack, rankWas);
                // Negative earnings, such as places lost under "passing", are ignored rather than
                // taking stacks away.
                if (earned > 0) r.SigStacks = Math.Min(stack.Cap, r.SigStacks + earned);
            }

            // When may it go off — at once, on a trigger, or when it is forced on by a bump.
            bool ready;
            if (r.SigForced) ready = true;
            else if (sig.Release is { } release)
            {
                // SigBlocked counts the passes in which the trigger holds and the racer is boxed,
                // and it is not cleared between them. When it reaches Blocked seconds' worth of
                // ticks, a release tick up to Within seconds ahead is drawn with SigRng and stays
                // fixed until a reset.
                if (r.SigReleaseAt < 0 && r.SignatureWhen.Holds(_varOf) && Boxed(r, snap)
                    && ++r.SigBlocked >= release.Blocked * TicksPerSecond)
                    r.SigReleaseAt = _tick + r.SigRng.Next(release.Within * TicksPerSecond + 1);
                ready = r.SigReleaseAt >= 0 && _tick >= r.SigReleaseAt;
            }
            else if (sig.After == "berry")
                ready = r.AteTick >= 0 && _tick - r.AteTick <= TicksPerSecond && r.SignatureWhen.Holds(_varOf);
            else if (sig.After == "grab")
                ready = r.GrabbedAt >= 0 && _tick - r.GrabbedAt <= TicksPerSecond && r.SignatureWhen.Holds(_varOf);
            else ready = r.SignatureWhen.Holds(_varOf);
            // Even when ready, the move is held back while its SigUntil condition holds.
            if (!ready || r.SigUntil?.Holds(_varOf) == true) continue;

            // A move that needs a lane, a spot or a target waits until it has one.
            Fix? alt = null;
            // Each requirement both gates the move and keeps what it found for later use. When one
            // is missing, this pass is skipped and the check repeats on the next pass.
            if (sig.Blink && (alt = OpenLane(r, snap)) == null) continue;
            (Fix, Fix)? jump = null;
            if (sig.Jump is { } jumpTo && (jump = JumpSpot(r, jumpTo, snap)) == null) continue;
            var lockTarget = -1;
            if (sig.Lock != null && (lockTarget = Passer(r, snap)) < 0) continue;
            var hitOne = lockTarget;             // the passer, unless a throw or hold picks another
            if (sig.Throw is { } throwTo && (hitOne = ThrowTarget(r, snap, F(throwTo.Reach, 1))) < 0) continue;
            // A hold target replaces a throw target when both are set.
            if (sig.Hold is { } holdTo && (hitOne = HoldTarget(r, holdTo, snap)) < 0) continue;
            // Without a throw, a move that prefers species still racing waits until a preferred
            // racer is in reach.
            if (sig.Throw == null && PreferWaits(r, sig) && !Enumerable.Range(0, snap.Length).Any(i => r.Index switch
            {
                var me when i == me => false,
                _ => Preferred(r, sig, i) && InReach(r, sig, snap, i)
            })) continue;

            // SignatureUsed is set before the Removed check, so a removed use still counts as
            // used.
            r.SignatureUsed = true;
            var weather = WeatherOf(sig);
            int Ticks(int seconds) => seconds * TicksPerSecond * weather.Seconds / 100;
            // Each stack lengthens the burst. Seconds 4, stack Seconds 1 and 3 stacks give
            // Ticks(7), and weather Seconds 150 would turn that into 10.5 seconds of ticks.
            var ticks = Ticks(sig.Seconds + (sig.Stack?.Seconds ?? 0) * r.SigStacks);
            // When Removed reports true, the use is counted and the cooldown starts as usual, but
            // no effect or announcement follows.
            if (Removed(r, MomentKind.Signature, "signature:" + sig.Key, hitOne))
            {
                r.SigFired++;
                // The cooldown ends 60 ticks after the burst would end.
                r.SigAgainAt = _tick + ticks + 60;
                // Only weather-bound or multi-use moves clear their build-up, so each later use
                // starts from nothing.
                if (sig.Weather != null || sig.Uses > 1)
                {
                    r.SigCharge = Fix.Zero; r.SigStacks = 0; r.SigRank = -1; r.SigBlocked = 0; r.SigReleaseAt = -1; r.SigForced = false;
                    r.SigStackTicks = 0;
                }
                continue;
            }
            // Both speed parts are divided by 1000 and added to the factor 1. For example, Tenths
            // values of 100 and 20 with 3 stacks give 1.16.
            var boost = F(sig.Tenths(SignatureField.Speed, sig.Speed), 1000)
                + F(sig.Tenths(SignatureField.StackSpeed, sig.Stack?.Speed ?? 0) * r.SigStacks, 1000);
            // The charge scales the boost but never below a third, so an empty charge still gives
            // a third of it.
            if (sig.Charge != null) boost *= Fix.Max(F(1, 3), r.SigCharge);
            // The Burst flag is what lets GrowBurst find this effect again.
            if (boost != Fix.Zero || sig.Drain != 100)
                r.SigEffects.Add(Logged(r, new TimedEffect(Fix.One + boost, F(sig.Tenths(SignatureField.Drain, sig.Drain), 1000), ticks, Burst: true), "signature:" + sig.Key, r.Index, null));
            // A positive lift adds its own 120-tick speed effect beside the burst.
            var lift = SignatureLevels.LiftOf(sig);
            if (lift > 0)
                r.SigEffects.Add(Logged(r, new TimedEffect(Fix.One + F(lift, 1000), Fix.One, 120), "signature:" + sig.Key, r.Index, null));
            r.BurstUntil = _tick + ticks;
            if (sig.Stack is { Grow: true })
            {
                // These stacks and this rank become the baseline from which GrowBurst counts new
                // stacks.
                r.BurstStacks = r.SigStacks; r.BurstRank = r.Rank;
                r.SigStackTicks = 0;
            }

            if (sig.Heal != 0)
            {
                // Healing adds a thousandths share of StaminaMax, cut to two thirds under late
                // pacing and clamped to 0..StaminaMax.
                r.Stamina = Fix.Clamp(r.Stamina + r.StaminaMax * F(sig.Tenths(SignatureField.Heal, sig.Heal), 1000)
                    * (_rules.LatePacing ? F(2, 3) : Fix.One), Fix.Zero, r.StaminaMax);
                if (r.Exhausted && r.Stamina > Fix.Zero) r.Exhausted = false;
            }
            if (alt is { } lane)
            {
                r.TargetLane = r.Lane = lane;
                r.SwingLane = null;
            }

            // The fade is queued to begin when the burst ends, lasting MaxSeconds when
            // Spent.Seconds is zero or less.
            if (sig.Spent != null)
                r.SigLater.Add((_tick + ticks, Logged(r,
                    new TimedEffect(FadeOf(sig, sig.Spent), Fix.One, (sig.Spent.Seconds > 0 ? sig.Spent.Seconds : MaxSeconds) * TicksPerSecond),
                    "signature:" + sig.Key, r.Index, null, later: true)));
            if (sig.Aura != null)
                r.AuraUntil = sig.Aura.Seconds > 0 ? _tick + Ticks(sig.Aura.Seconds) : UntilUsed;
            if (sig.Push != null)
                r.PushUntil = _tick + Ticks(sig.Push.Seconds);
            if (sig.FiredUp)
                r.FiredHookTicks = ticks;
            if (lockTarget >= 0)
                r.LockTarget = lockTarget;

            // wasHit is reported only when a target index exists.
            var wasHit = true;
            if (sig.Throw is { } ti)
            {
                // Only a failed hit on the primary target hitOne marks the throw as a miss.
                var targets = ThrowTargets(r, snap, F(ti.Reach, 1), Math.Clamp(ti.Count, 1, 3));
                foreach (var i in targets)
                    if (!Hit(r, sig, i, Ticks(sig.Seconds)) && i == hitOne) wasHit = false;
                // The thrower's own slow starts when the base duration ends, leaving stack seconds
                // out.
                if (ti.Back > 0)
                    r.SigLater.Add((_tick + Ticks(sig.Seconds), Logged(r,
                        new TimedEffect(Fix.One - F(sig.Tenths(SignatureField.ThrowBack, ti.Back), 1000), Fix.One, ti.BackSeconds * TicksPerSecond),
                        "signature:" + sig.Key, r.Index, null, later: true)));
            }
            // Otherwise every racer in reach that it prefers and picks is hit.
            else if (sig.Slow > 0 || sig.Blind || sig.Flier is > 0 || sig.RivalSpurt != null || sig.Calm || sig.Sap != null)
                for (var i = 0; i < snap.Length; i++)
                    if (InReach(r, sig, snap, i) && Preferred(r, sig, i) && Picks(r, sig.Rivals, i))
                        Hit(r, sig, i, ticks);

            // hitOne is a valid index here, because a hold with no target skipped the pass
            // earlier.
            if (sig.Hold != null)
                if (Shielded(_racers[hitOne], r, null)) wasHit = false;
                else
                {
                    r.HoldRival = hitOne;
                    // This uses 20 ticks per ten Tenths units, scaled by the weather percent and
                    // truncated. For example, 30 at weather 100 gives 60 ticks.
                    r.HoldEnds = _tick + (int)(sig.Tenths(SignatureField.HoldSeconds, sig.Seconds) * 20L * weather.Seconds / 1000);
                }

            // Announce it, with whether the target was hit.
            ContentEvent(RaceEventKind.Signature, r, ContentKeys.Key("signature", sig.Key, "text"),
                string.Format(sig.Text, Name(r)), "signature:" + sig.Key, hitOne, hitOne >= 0 ? wasHit : null);
            if (jump != null) Jump(r, jump.Value);

            // This is the same bookkeeping as the removed branch: count the use, start the
            // cooldown, and reset weather-bound or multi-use moves.
            r.SigFired++;
            r.SigAgainAt = _tick + ticks + 60;
            if (sig.Weather != null || sig.Uses > 1)
            {
                r.SigCharge = Fix.Zero; r.SigStacks = 0; r.SigRank = -1; r.SigBlocked = 0; r.SigReleaseAt = -1; r.SigForced = false;
                r.SigStackTicks = 0;
            }
        }
        if (_holds) UpdateHolds();
        if (_locks) _lockSnap = snap;
        }

        /// <summary>How many stacks are earned this tick: one each second, the places gained, the new bumps, or the change in rank.</summary>
        private static int Stacked(Racer r, SignatureStack stack, int rankWas) => stack.On switch
        {
            "second" => ++r.SigStackTicks % TicksPerSecond == 0 ? 1 : 0,
            "passing" => rankWas - r.Rank,
            "bump" => r.NewBumps,
            _ => r.Rank - rankWas,
        };

        /// <summary>While a growing burst runs, newly earned stacks add their speed and stretch its time.</summary>
        private void GrowBurst(Racer r, SignatureInfo sig, SignatureStack stack, (Fix, Fix, Fix, int, bool, bool)[] snap)
        {
            // BurstRank is updated even on calls that return early, so the rank change is measured
            // between consecutive passes.
            var rankWas = r.BurstRank; r.BurstRank = r.Rank;
            if (r.BurstStacks >= stack.Cap || r.SleepTicks > 0 || r.EatTicks > 0 || r.FreezeTicks > 0) return;

            _tRacer = r; _tSnap = snap;
            _tSeg = _course.Segments[r.Segment];
            _tKind = CurrentKind(r, _tSeg);
            _tLeaderPos = LeaderPos(snap, r.Pos);
            // The shared fields must be set first, because SigStackWhile is evaluated through
            // _varOf.
            if (r.SigStackWhile?.Holds(_varOf) == false) return;
            var earned = Math.Min(stack.Cap - r.BurstStacks, Stacked(r, stack, rankWas));
            if (earned <= 0) return;

            r.BurstStacks += earned;
            var ticks = stack.Seconds * earned * TicksPerSecond * WeatherOf(sig).Seconds / 100;
            var boost = F(sig.Tenths(SignatureField.StackSpeed, stack.Speed) * earned, 1000);
            // The burst effect is widened in place. If it has already run out but the stretched
            // end still lies ahead, a new effect carrying only the new boost covers the remaining
            // ticks.
            var resp = r.SigEffects.FindIndex(e => e.Burst);
            if (resp >= 0)
                r.SigEffects[resp] = r.SigEffects[resp] with { Speed = r.SigEffects[resp].Speed + boost, Ticks = r.SigEffects[resp].Ticks + ticks };
            else if (r.BurstUntil + ticks > _tick)
                r.SigEffects.Add(Logged(r, new TimedEffect(Fix.One + boost,
                    F(sig.Tenths(SignatureField.Drain, sig.Drain), 1000), r.BurstUntil + ticks - _tick, Burst: true),
                    "signature:" + sig.Key, r.Index, null));
            // A queued fade ending at the old BurstUntil with the same factor is moved to the new
            // end, so it still starts when the burst stops.
            if (sig.Spent is { } spent)
                for (var i = 0; i < r.SigLater.Count; i++)
                    if (r.SigLater[i].Time == r.BurstUntil && r.SigLater[i].Effect.Speed == FadeOf(sig, spent))
                        r.SigLater[i] = (r.BurstUntil + ticks, r.SigLater[i].Effect);
            r.BurstUntil += ticks;
            // The cooldown moves by the same amount and keeps its 60-tick gap after the burst.
            r.SigAgainAt += ticks;
        }

        /// <summary>Whether racer i is in reach of the signature: on the same segment and path, within the metres,
        /// and, when a reach is set, within its lanes and on its side.</summary>
        private bool InReach(Racer r, SignatureInfo sig, (Fix, Fix, Fix, int, bool, bool)[] snap, int i, bool push = false)
        {
            if (i == r.Index || snap[i].Item6 || snap[i].Item4 != r.Segment || snap[i].Item5 != r.OnAlt) return false;
            var gap = snap[i].Item1 - r.Pos;
            // Reach defaults to 6 metres. The push form divides the ReachMetres Tenths value by
            // 10, while the plain form uses the metres unchanged.
            var reach = F(push ? sig.Tenths(SignatureField.ReachMetres, sig.Reach?.Metres ?? 6)
                : (sig.Reach?.Metres ?? 6) * 10, 10);
            // Lanes count within Lanes plus half a lane, and "ahead" or "behind" also accept a gap
            // of zero.
            return sig.Reach is { } to
                ? Fix.Abs(gap) <= reach && Fix.Abs(snap[i].Item2 - r.Lane) <= F(to.Lanes, 1) + F(1, 2)
                    && to.Side switch { "ahead" => gap >= Fix.Zero, "behind" => gap <= Fix.Zero, _ => true }
                : Fix.Abs(gap) <= reach;
        }

        /// <summary>Lays the signature on racer i; false when it has nothing to lay or is blocked.</summary>
        private bool Hit(Racer from, SignatureInfo sig, int i, int ticks)
        {
            // The flier amount applies only when the target is in the air and Flier is set.
            var amount = sig.Flier is { } flier && InAir(_racers[i]) ? flier : sig.Slow;
            // A flier caught in the air takes the flier slow.
            var slow = sig.Tenths(InAir(_racers[i]) && sig.Flier != null ? SignatureField.Flier : SignatureField.Slow, amount);
            // A positive slow against a daze-immune target lands with its slow zeroed, or not at
            // all if it has no other effect.
            var dazing = amount <= 0 || !Immune(_racers[i], Immunities.Daze);
            if (!dazing && sig.Sap == null && !sig.Blind && sig.RivalSpurt == null && !sig.Calm) return false;
            if (Shielded(_racers[i], from, null)) return false;
            if (Removed(_racers[i], MomentKind.Hit, "signature:" + sig.Key, from.Index)) return false;
            var two = sig.Rivals != null && Doubles(from, sig.Rivals, i);
            SapHit(from, sig, i, two);
            if (!dazing) slow = 0;
            // A doubled slow is capped at 1000, so the speed factor never drops below zero.
            if (two) slow = Math.Min(1000, slow * 2);
            if (slow != 0) _racers[i].SigEffects.Add(Logged(_racers[i],
                new TimedEffect(Fix.One - F(slow, 1000), Fix.One, ticks), "signature:" + sig.Key, from.Index, null));
            // Blind and calm end at the later of their current end and this hit's end.
            if (sig.Blind) { _racers[i].LineLostUntil = Math.Max(_racers[i].LineLostUntil, _tick + ticks); Cause(_racers[i], "line-lost", "signature:" + sig.Key, from.Index); }
            if (sig.RivalSpurt is { } spurt)
                (_racers[i].SpurtHits ??= []).Add((_tick + ticks, F(sig.Tenths(SignatureField.RivalSpurtCap, spurt.Cap), 1000), spurt.Margin));
            if (sig.Calm) { _racers[i].CalmUntil = Math.Max(_racers[i].CalmUntil, _tick + ticks); Cause(_racers[i], "calm", "signature:" + sig.Key, from.Index); }
            return true;
        }

        /// <summary>Whether he is off the ground — an air-route species, or on a fly segment.</summary>
        private bool InAir(Racer r) => r.Species.Route == RouteType.Air || CurrentKind(r, _course.Segments[r.Segment]) == SegmentKind.Fly;

        /// <summary>Whether the signature waits for a preferred rival: it names some, and one of them is still running.</summary>
        private bool PreferWaits(Racer r, SignatureInfo sig)
            => sig.Prefer is { Length: > 0 } prefer && _racers.Any(x => x != r && !x.Finished && prefer.Contains(x.Species.Key));
        /// <summary>
        /// Once no preferred rival is still running, every racer counts as preferred.
        /// </summary>
        private bool Preferred(Racer r, SignatureInfo sig, int i) => !PreferWaits(r, sig) || sig.Prefer!.Contains(_racers[i].Species.Key);

        /// <summary>Whether the signature's aura is still up and held.</summary>
        private bool AuraUp(Racer r) => _tick < r.AuraUntil && r.AuraHeld;

        /// <summary>The speed factor left once the burst is spent.</summary>
        private static Fix FadeOf(SignatureInfo sig, SignatureSpent spent) => Fix.One - F(sig.Tenths(SignatureField.SpentFade, spent.Fade), 1000);

        /// <summary>A bump may force an unused signature to go off, by its bump chance.</summary>
        private void SignatureHit(Racer r)
        {
            // Bump is a percent chance, rolled only for an unfinished racer whose signature is
            // unused and not yet forced.
            if (r.Signature?.Spent is not { Bump: > 0 } spent || r.SignatureUsed || r.SigForced || r.Finished) return;
            if (r.SigRng.Next(100) < spent.Bump) r.SigForced = true;
        }

        /// <summary>The weather's part of the signature, when it has one and the going is on it.</summary>
        private SignatureWeather WeatherOf(SignatureInfo sig)
            => sig.Weather != null && sig.Weather.TryGetValue(_weather.ToString().ToLowerInvariant(), out var w) ? w : AnyWeather;

        /// <summary>How many times the signature goes off, going by the weather it is loosed on.</summary>
        private int UsesOf(SignatureInfo sig) => WeatherOf(sig).Uses ?? sig.Uses;
    }
}
