using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Sim;

public static partial class RaceSimulator {
    private sealed partial class Simulation {
        /// <summary>Queues the bump half of <paramref name="from"/>'s
        /// signature saps against racer <paramref name="i"/>.</summary>
        private void SapBump(Racer from, int i) {
            if (!_saps) return;
            var always = from.Signature?.Always;
            if (always == null) return;
            for (int c = 0; c < always.Length; c++) {
                var sap = from.ClauseOn[c] ? always[c].Sap : null;
                if (sap?.By != "bump" || !Picks(from, always[c].Rivals, i)) continue;
                _sapHits.Add((i, from.Index, Doubles(from, always[c].Rivals, i) ? Twice(sap) : sap, c,
                    SapTicks(sap.Seconds, 100)));
            }
        }

        /// <summary>Queues pass-sap fires from the tick's snapshot pair
        /// (<paramref name="snap"/> against the previous one), lands every
        /// queued sap, and renews the held saps.</summary>
        private void UpdateSaps((Fix Distance, Fix Stamina, Fix Stumble, int HeldTicks,
            bool Aura, bool Daze)[] snap) {
            if (!_saps) return;
            // A pass needs two snapshots, so on the first tick, or when pass saps are off, no pass
            // can fire.
            var last = _sapPasses ? _lastSnap : null;
            if (last != null) {
                foreach (var r in _racers) {
                    var always = r.Signature?.Always;
                    if (always == null) continue;
                    for (int c = 0; c < always.Length; c++) {
                        var sap = r.ClauseOn[c] ? always[c].Sap : null;
                        if (sap?.By != "pass") continue;
                        var rivals = always[c].Rivals;
                        for (int i = 0; i < snap.Length; i++) {
                            // Passes are found by comparing this snapshot with the previous one,
                            // so only a crossing that happened between two consecutive ticks
                            // counts.
                            if (!Passed(r.Index, i, last, snap) || !Picks(r, rivals, i)) continue;
                            _sapHits.Add((i, r.Index, Doubles(r, rivals, i) ? Twice(sap) : sap, c,
                                SapTicks(sap.Seconds, 100)));
                        }
                    }
                }
            }
            // This must be stored after pass detection, or each snapshot would be compared with
            // itself.
            _lastSnap = snap;
            // Every queued landing: the instant stamina loss (credited to the
            // source when it steals), then any lasting burn.
            foreach (var (i, from, sap, key, ticks) in _sapHits) {
                var target = _racers[i];
                if (sap.Now > 0) {
                    // Takes the drain as tenths of a percent of the maximum, capped at the stamina
                    // left, so stamina never goes below zero. For example, 50 tenths of a 200
                    // maximum wants 10 stamina.
                    var want = Fix.Min(target.Stamina, target.StaminaMax * F(SapTenths(from, key, sap.Now, false), 1000));
                    target.Stamina -= want;
                    // A stealer is credited only what the target actually lost. The gain is held
                    // in SapGain until Refill, so a racer sapped in the same loop still loses from
                    // its pre-refill stamina.
                    if (sap.Steal) _racers[from].SapGain += want;
                }
                if (sap.Burn > 0) LastingBurn(target, from, key, sap, ticks);
            }
            // Each queued hit lands exactly once. Clearing here keeps the next tick from replaying
            // this tick's bumps and passes.
            _sapHits.Clear();
            // Refill runs after every landing, so gains stolen by several sources in one tick are
            // summed before the clamp to the maximum.
            foreach (var r in _racers) Refill(r);
            foreach (var r in _racers) {
                // A burn whose Until has been reached is dropped, so a burn ending at tick t has
                // no effect from tick t onward.
                r.SapBurns?.RemoveAll(b => _tick >= b.Until);
                // Held saps exist only while in reach. They are cleared each tick and rebuilt
                // below from the current snapshot.
                r.SapHeld?.Clear();
            }
            // Held saps (drafting, drafted or by proximity) are laid again on
            // every rival they reach this tick.
            foreach (var r in _racers) {
                var always = r.Signature?.Always;
                if (always == null || r.Finished) continue;
                for (int c = 0; c < always.Length; c++) {
                    var sap = r.ClauseOn[c] ? always[c].Sap : null;
                    if (sap == null || sap.Burn <= 0) continue;
                    // Bump and pass saps land only through the queue. Only reach-based kinds are
                    // renewed as held saps here.
                    if (sap.By == "bump" || sap.By == "pass") continue;
                    var rivals = always[c].Rivals;
                    for (int i = 0; i < snap.Length; i++) {
                        if (!SapReaches(r, sap, snap, i) || !Picks(r, rivals, i)) continue;
                        var o = _racers[i];
                        (o.SapHeld ??= []).Add((r.Index,
                            F(SapTenths(r.Index, c, sap.Burn, true) * (Doubles(r, rivals, i) ? 2 : 1), 1000),
                            sap.Steal));
                    }
                }
            }
        }

        private static bool Passed(int r, int i,
            (Fix Distance, Fix Stamina, Fix Stumble, int HeldTicks,
                bool Aura, bool Daze)[] last,
            (Fix Distance, Fix Stamina, Fix Stumble, int HeldTicks,
                bool Aura, bool Daze)[] snap)
            => i != r && !snap[i].Daze && !snap[r].Daze
                && snap[i].HeldTicks == snap[r].HeldTicks && snap[i].Aura == snap[r].Aura
                && last[r].Distance < last[i].Distance && snap[r].Distance > snap[i].Distance;

        /// <summary>Whether <paramref name="sap"/> reaches racer
        /// <paramref name="i"/> from <paramref name="r"/>: by drafting, by
        /// being drafted, or else by proximity.</summary>
        private bool SapReaches(Racer r, SignatureSap sap,
            (Fix Distance, Fix Stamina, Fix Stumble, int HeldTicks,
                bool Aura, bool Daze)[] snap, int i)
            => sap.By switch {
                "drafting" => i != r.Index && !snap[i].Daze
                    && _slips[r.Index * snap.Length + i],
                "drafted" => i != r.Index && !snap[i].Daze
                    && _slips[i * snap.Length + r.Index],
                _ => InReach(r, r.Signature, snap, i, false),
            };

        /// <summary>Starts or merges a burn the victim keeps absorbing; a
        /// repeat from the same source and clause extends it to the later end.</summary>
        private void LastingBurn(Racer o, int from, int key, SignatureSap sap, int ticks) {
            var burns = o.SapBurns ??= [];
            // UntilUsed is kept as is rather than being offset by the tick, so adding it to _tick
            // cannot overflow.
            var until = ticks == UntilUsed ? UntilUsed : _tick + ticks;
            for (int i = 0; i < burns.Count; i++) {
                if (burns[i].From != from || burns[i].Key != key) continue;
                // A repeat does not stack. The burn keeps its first strength and only its end
                // moves later, never earlier.
                burns[i] = burns[i] with { Until = Math.Max(burns[i].Until, until) };
                return;
            }
            burns.Add(new SapBurn(until, F(SapTenths(from, key, sap.Burn, true), 1000), from, key,
                sap.Steal));
        }

        /// <summary>A ground drain worsened by sap burns: the extra part from
        /// every live burn and held sap, with stealers credited.</summary>
        private Fix Sapped(Racer r, Fix drain) {
            Fix burn = Fix.Zero;
            if (r.SapBurns != null) foreach (var b in r.SapBurns) burn += b.Burn;
            if (r.SapHeld != null) foreach (var h in r.SapHeld) burn += h.Burn;
            if (burn == Fix.Zero) return Fix.Zero;
            // All burns add before scaling. Two burns of 0.1 on a drain of 10 give an extra 2.
            var extra = drain * burn;
            // Only the part the racer can still lose is shared among stealers.
            var lost = Fix.Clamp(r.Stamina - drain, Fix.Zero, extra);
            // When nothing is left to lose, no stealer gains, though the full extra is still
            // returned.
            if (lost > Fix.Zero) {
                if (r.SapBurns != null)
                    foreach (var b in r.SapBurns) if (b.Steal) AddSapGain(b.From, drain * b.Burn, lost, extra);
                if (r.SapHeld != null)
                    foreach (var h in r.SapHeld) if (h.Steal) AddSapGain(h.From, drain * h.Burn, lost, extra);
            }
            return extra;
        }

        /// <summary>Credits <paramref name="r"/> the stamina it stole this
        /// tick, clamped at the stamina maximum; a finished racer's gain is
        /// dropped.</summary>
        private static void Refill(Racer r) {
            if (r.SapGain == Fix.Zero) return;
            if (!r.Finished) {
                r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.SapGain);
                // An exhausted racer recovers only once refilled to at least 1% of its maximum
                // stamina.
                if (r.Exhausted && r.Stamina >= r.StaminaMax * F(1, 100)) r.Exhausted = false;
            }
            // The gain is always reset, so a finished racer's stolen stamina is discarded rather
            // than carried over.
            r.SapGain = Fix.Zero;
        }

        /// <summary>Whether <paramref name="r"/>'s shield turns the hit off:
        /// a counted shield spends one charge, and its last charge marks the
        /// tick it broke.</summary>
        private bool Shielded(Racer r, Racer by, string from = null, bool hard = false) {
            if (!_shields || r.ShieldLeft.Length == 0 || r.Finished) return false;
            var always = r.Signature.Always;
            bool onTries = from != null;
            for (int c = 0; c < always.Length; c++) {
                var sh = always[c].Shield;
                if (sh == null || !r.ClauseOn[c]) continue;
                // A shield whose Of names the other hit kind is skipped. Throws are told apart
                // from bumps by a non-null source.
                if (sh.Of == (onTries ? "throws" : "bumps")) continue;
                if (onTries && (sh.From != null && sh.From != from || sh.Hard.HasValue && sh.Hard != hard))
                    continue;
                // A studying shield works only against a rival it has stayed in reach of for the
                // given number of seconds, counted in ticks in Beside.
                if (sh.Study > 0 && r.Beside[by.Index] < sh.Study * TicksPerSecond) continue;
                if (sh.Count > 0) {
                    if (r.ShieldLeft[c] == 0) continue;
                    // A shield with Breaks set spends charges only on hard throws. Otherwise every
                    // block spends one, and the tick of the last charge is recorded.
                    if ((sh.Breaks == null || onTries && hard) && --r.ShieldLeft[c] == 0)
                        r.ShieldDown[c] = _tick;
                }
                // The first matching clause decides, so at most one charge is spent per hit.
                return true;
            }
            return false;
        }

        /// <summary>For the <paramref name="a"/>-<paramref name="b"/> clash,
        /// whether each side is hit by something that affects it and its
        /// shield turns that hit off.</summary>
        private (bool A, bool B) BumpMisses(int a, int b,
            (bool Hard, string HitFromA, string HitFromB) kind) {
            var (hard, hitFromA, hitFromB) = kind;
            // A shield is consulted, and may spend a charge, only when the hit would affect this
            // side. The && short-circuit keeps charges from being spent on harmless hits.
            bool eatsA = (Knocks(_racers[a]) || AuraBites(_racers[b], _racers[a])
                || SapBites(_racers[b], _racers[a]))
                && Shielded(_racers[a], _racers[b], hitFromA, hard);
            bool eatsB = (Knocks(_racers[b]) || AuraBites(_racers[a], _racers[b])
                || SapBites(_racers[a], _racers[b]))
                && Shielded(_racers[b], _racers[a], hitFromB, hard);
            return (eatsA, eatsB);
        }

        // True when the kind's impact acts at all for this racer.
        private bool Knocks(Racer r) => _rules.BumpEffects
            && (!Immune(r, Immunities.Daze) || !Immune(r, Immunities.Push));

        /// <summary>Tick upkeep for a racer's clauses: regrown shields fill
        /// up, and each rival within reach banks a tick of study.</summary>
        private void UpdateShields(Racer r,
            (Fix Distance, Fix Stamina, Fix Stumble, int HeldTicks,
                bool Aura, bool Daze)[] snap) {
            var always = r.Signature.Always;
            for (int c = 0; c < always.Length; c++) {
                var regrow = r.ShieldRegrow[c];
                // Regrowth fully refills the charges and clears the broken mark whenever its
                // trigger holds, on every tick it holds.
                if (regrow != null && regrow.Holds(_varOf)) {
                    r.ShieldLeft[c] = always[c].Shield.Count;
                    r.ShieldDown[c] = -1;
                }
            }
            var beside = r.Beside;
            if (beside != null) {
                for (int i = 0; i < snap.Length; i++)
                    if (InReach(r, r.Signature, snap, i, false)) beside[i]++;
            }
        }

        /// <summary>How long since the earliest shield broke, in seconds
        /// counting the current one (0 when none has).</summary>
        private int ShieldDownFor(Racer r) {
            int downAt = -1;
            foreach (int d in r.ShieldDown)
                if (d >= 0 && (downAt < 0 || d < downAt)) downAt = d;
            // The count is in whole seconds including the current one. A shield broken 0 to
            // TicksPerSecond-1 ticks ago gives 1.
            return downAt < 0 ? 0 : (_tick - downAt) / TicksPerSecond + 1;
        }

        /// <summary>Resolves each entry's effective signature clause and
        /// starts its rank at unlocked, in joined-entry order.</summary>
        private void InitSignatures() {
            foreach (var r in _racers) {
                r.Signature = _pack.SignatureFor(r.Species, _rules.SignatureKinds)
                    ?.AtLevel(r.Entry.SignatureLevel);
                if (r.Signature == null) continue;
                r.SignatureWhen = Triggers.GetOrAdd(r.Signature.When, Trigger.Parse);
                var active = r.Signature.Charge;
                if (active != null)
                    r.SigChargeWhile = Triggers.GetOrAdd(active.While, Trigger.Parse);
                var step = r.Signature.Stack;
                if (step?.While is { Length: > 0 } sTrigger)
                    r.SigStackWhile = Triggers.GetOrAdd(sTrigger, Trigger.Parse);
                if (r.Signature.Release != null || r.Signature.Spent?.Bump > 0)
                    r.SigRng = Rng.Derive(_setup.Seed, 55000ul + (ulong)r.Index);
                // A rank of -1 marks the signature as not yet ranked.
                r.SigRank = -1;
                var clauses = r.Signature.Always;
                if (clauses != null) {
                    r.ClauseWhen = clauses.Select(c =>
                        c.When is { Length: > 0 } w ? Triggers.GetOrAdd(w, Trigger.Parse) : null).ToArray();
                    // A racer with no aura clauses counts as already holding its aura.
                    r.AuraHeld = !clauses.Any(c => c.Aura);
                    r.ClauseOn = new bool[clauses.Length];
                    if (clauses.Any(c => c.Shield != null)) {
                        r.ShieldLeft = clauses.Select(c => c.Shield?.Count ?? 0).ToArray();
                        // -1 marks a shield that has not broken, which ShieldDownFor relies on.
                        r.ShieldDown = clauses.Select(_ => -1).ToArray();
                        r.ShieldRegrow = clauses.Select(c =>
                            c.Shield?.Regrow is { Length: > 0 } w ? Triggers.GetOrAdd(w, Trigger.Parse) : null).ToArray();
                        if (clauses.Any(c => c.Shield is { Study: > 0 }))
                            r.Beside = new int[_racers.Length];
                        // These flags are only ever set, never cleared, so a feature stays on for
                        // the race if any racer needs it.
                        _shields = true;
                    }
                }
                _pushes |= r.Signature.Push != null || r.Signature.Always is { } p && p.Any(c => c.Push != null);
                _lulls |= r.Signature.RivalSpurt != null || r.Signature.Always is { } u
                    && u.Any(c => c.RivalSpurt != null);
                _fires |= r.Signature.FiredUp || r.Signature.Calm
                    || r.Signature.Always is { } q && q.Any(c => c.FiredUp.HasValue || c.Calm);
                InitSaps(r.Signature);
                InitEnds(r);
                InitJumps(r);
                InitGrabs(r);
                InitImmunities(r);
                InitStumbles(r);
                _holds |= r.Signature.Hold != null;
                InitLocks(r);
            }
        }
    }
}
