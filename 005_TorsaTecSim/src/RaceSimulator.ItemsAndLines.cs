/*
 * Runs the race's held items, item-linked abilities, clause jumps, boxing and inside guarding, and
 * builds event lines. InitItems hands out starting items; each tick ApplyItemSpeed changes speed
 * and drain, and TickItems fires berries, Quick Claw, Leftovers and Power Herb. AfterHit, TrySash,
 * TryLum and TryMentalHerb fire when a hit, a knockout or a status happens. An item is spent by
 * setting ItemUsed, and ItemGone then runs hold cleanup and Unburden. InitJumps arms per-clause
 * flags, ClauseJumps tries each armed clause against a position snapshot, JumpSpot picks and
 * checks a landing, and Jump writes it. Every event goes through the Line, Who and *Arg helpers
 * into AddEvent, which renders English text.
 */
namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        /// <summary>The item's gone — consumed or knocked off. Run the hold check, once, at the site.</summary>
        private void ItemGone(Racer r)
        {
            // Hold cleanup runs whenever _grabs is set, even with item abilities off; only the
            // Unburden part below needs ItemAbilitiesOn.
            if (_grabs) LeaveItem(r);
            if (!ItemAbilitiesOn) return;
            if (r.Ability.Key == "unburden")
            {
                // Math.Max keeps a longer Unburden window already running, so losing a second item
                // never shortens it.
                r.UnburdenTicks = Math.Max(r.UnburdenTicks, UnburdenSeconds * TicksPerSecond);
                AddEvent(RaceEventKind.Ability, r.Index,
                    Line("event.item-ability.unburden", Who(r), AbilityArg(r.Ability), ItemArg(r.Item!)),
                    source: "ability:unburden");
            }
        }

        /// <summary>A berry was eaten: a nearby Pickup racer may take up the spent item.</summary>
        private void BerryEaten(Racer r)
        {
            // Stamps the tick the berry was eaten; this runs before the ability checks, so it is
            // recorded even with item abilities off.
            r.AteTick = _tick;
            // A racer with the BerryEarly reaction also gets a berry moment line.
            if (ReactAmount(r, ReactionEffect.BerryEarly) > 0)
                Moment(r, "berry", Line("event.moment.berry-early", Who(r), AbilityArg(r.Ability)), 30);
            // Pickup copies the eater's item, so there must be one to copy.
            if (!ItemAbilitiesOn || r.Item == null) return;
            foreach (var f in _racers)
            {
                // PickedUp is never cleared here, so each Pickup racer takes up at most one item
                // this way or at a berry tree.
                if (f == r || f.Finished || f.Ability.Key != "pickup" || f.PickedUp) continue;
                if (f.Item != null && !f.ItemUsed) continue; // a held item still pending in that hand
                // Reach is the same segment and no more than ItemAbilityRange metres apart along
                // the course.
                if (f.Segment != r.Segment || Fix.Abs(f.Pos - r.Pos) > ItemAbilityRange) continue;
                f.PickedUp = true;
                // The picker gets the eater's item as a fresh, unspent hold; the eater keeps its
                // reference with ItemUsed still set.
                f.Item = r.Item;
                f.ItemUsed = false;
                // Unburden ends because the picker's hand is full again.
                f.UnburdenTicks = 0;
                AddEvent(RaceEventKind.Ability, f.Index,
                    Line("event.item-ability.pickup", Who(f), AbilityArg(f.Ability), ItemArg(r.Item)),
                    source: "ability:pickup", target: r.Index);
                // Only the first qualifying racer in _racers order takes the item.
                break;
            }
        }

        /// <summary>
        /// Stopped at a berry tree: Unnerve slows the meal, and Pickup can take up a Sitrus Berry
        /// when the hand is empty or spent.
        /// </summary>
        private void AtBerryTree(Racer r)
        {
            // Unnerve stretches the meal by half with integer division: 10 ticks become 15, 7
            // become 10.
            if (Unnerved(r)) r.EatTicks = r.EatTicks * 3 / 2;
            // Takes the first Sitrus item in the pack, and only when the hand is empty or holds a
            // spent item.
            if (r.Ability.Key == "pickup" && !r.PickedUp
                && (r.Item == null || r.ItemUsed)
                && _pack.Items.FirstOrDefault(i => i.Effect == ItemEffect.Sitrus) is { } item)
            {
                r.PickedUp = true;
                r.Item = item;
                r.ItemUsed = false;
                // Racers with an entry item keep the stream set up in InitItems. Others get one
                // here from the same seed plus 700 plus index, the stream a starting item would
                // use.
                if (r.Entry.Item == null) r.ItemRng = Rng.Derive(_setup.Seed, 700UL + (uint)r.Index);
                AddEvent(RaceEventKind.Ability, r.Index,
                    Line("event.item-ability.pickup-tree", Who(r), AbilityArg(r.Ability), ItemArg(item)),
                    source: "ability:pickup");
            }
        }

        /// <summary>Whether an Unnerve rival is within item-ability reach.</summary>
        private bool Unnerved(Racer r)
        {
            // With item abilities off, or with Unsettle immunity, no rival can unnerve.
            if (!ItemAbilitiesOn || Immune(r, Immunities.Unsettle)) return false;
            foreach (var rival in _racers)
            {
                if (rival == r || rival.Finished || rival.Ability.Key != "unnerve") continue;
                if (rival.Segment != r.Segment || Fix.Abs(rival.Pos - r.Pos) > ItemAbilityRange) continue;
                // UnnerveShown is never reset here, so the Unnerve line shows once per racer for
                // the whole race. It is credited to the rival and targets the unnerved racer.
                if (!r.UnnerveShown)
                {
                    r.UnnerveShown = true;
                    AddEvent(RaceEventKind.Ability, rival.Index,
                        Line("event.item-ability.unnerve", Who(r), Who(rival, "rival")),
                        source: "ability:unnerve", target: r.Index, landed: true);
                }
                // The first rival in reach settles it; the rest are not scanned.
                return true;
            }
            return false;
        }

        /// <summary>Hand out held items, reporting those the item clause withholds.</summary>
        private void InitItems()
        {
            // GateItems gives one (item, withheld) pair per racer, read by racer index.
            var items = GateItems(_pack, _setup);
            foreach (var r in _racers)
            {
                if (r.Entry.Item == null) continue;
                // A withheld racer keeps no item, and the line names the entry's item key instead.
                if (items[r.Index].Item2)
                    AddEvent(RaceEventKind.Item, r.Index,
                        Line("event.item.withheld", Who(r), new LineArg("item", LineArgKind.Item, r.Entry.Item)),
                        source: "rule:item-clause");
                else
                {
                    r.Item = items[r.Index].Item1;
                    // Each racer gets its own stream from the setup seed, so item rolls such as
                    // Quick Claw and King's Rock repeat for a given seed.
                    r.ItemRng = Rng.Derive(_setup.Seed, 700UL + (uint)r.Index);
                    // An Air Balloon starts inflated; AfterHit pops it.
                    r.BalloonUp = r.Item?.Effect == ItemEffect.AirBalloon;
                }
            }
        }

        /// <summary>Whether a racer holds this effect and it hasn't been spent.</summary>
        private static bool Holds(Racer r, ItemEffect e) => r.Item != null && r.Item.Effect == e && !r.ItemUsed;

        /// <summary>Percent → fraction.</summary>
        private static Fix Pct(int n) => F(n, 100);

        /// <summary>An item event for the racer holding it.</summary>
        private void ItemSay(Racer r, string key, int target = -1, bool? landed = null)
            => AddEvent(RaceEventKind.Item, r.Index, Line(key, Who(r), ItemArg(r.Item!)),
                source: $"item:{r.Item!.Key}", target: target, landed: landed);

        /// <summary>The share of weather a racer sets — a matching Weather Rock overrides the tuned length.</summary>
        private Fix WeatherShare(Racer r, Weather w)
            => Holds(r, ItemEffect.WeatherRock) && r.Item!.Weather == w
                ? Pct(r.Item!.Amount)
                : F(_tune.Weather.SetterLength, 100);

        /// <summary>The item modifiers that don't depend on a rival.</summary>
        private void ApplyItemSpeed(Racer r, SegmentKind kind, int phase, ref Fix speed, ref Fix drain)
        {
            // No item leaves speed and drain untouched; the cases below switch on the effect alone
            // and do not check ItemUsed.
            if (r.Item == null) return;
            // per is the speed multiplier that the cases build up.
            Fix per = Fix.One;
            switch (r.Item.Effect)
            {
                // Amount is a percent, so an Amount of 20 gives a multiplier of 1.2.
                case ItemEffect.Scarf: per = Fix.One + Pct(r.Item.Amount); break;
                case ItemEffect.LifeOrb:
                    per = Fix.One + Pct(r.Item.Amount);
                    // Life Orb raises drain by Amount2 percent on top of its speed gain.
                    drain = drain * (Fix.One + Pct(r.Item.Amount2)); break;
                case ItemEffect.MuscleBand:
                    // Muscle Band counts only on Run and Final segments.
                    if (kind is SegmentKind.Run or SegmentKind.Final) per = Fix.One + Pct(r.Item.Amount);
                    break;
                case ItemEffect.Goggles:
                    // In a sandstorm, a racer with none of the rock, ground or steel types has its
                    // drain divided by 1.15, so 1.15 becomes 1.
                    if (_weather == Weather.Sandstorm && !HasType(r, "rock") && !HasType(r, "ground") && !HasType(r, "steel"))
                        drain = drain / F(115, 100);
                    break;
            }
            // A timed boost from StartItemSpeed stacks with the held item's own factor.
            if (r.ItemSpeedTicks > 0) per *= r.ItemSpeed;
            // With late pacing, phases 0 and 1 keep 40% of the deviation: 1.2 becomes 1.08, and
            // 0.9 becomes 0.96.
            if (_rules.LatePacing && phase < 2) per = Fix.One + (per - Fix.One) * F(4, 10);
            speed = speed * per;
        }

        /// <summary>A hazard's factor with Boots applied.</summary>
        private Fix HazardFactor(Racer r, Fix factor)
            => Holds(r, ItemEffect.Boots) ? Fix.One - (Fix.One - factor) * (Fix.One - Pct(r.Item!.Amount)) : factor;

        /// <summary>Per-tick held items: Quick Claw, Leftovers and Black Sludge, berries, Power Herb.</summary>
        private void TickItems(Racer r)
        {
            if (r.Item == null || r.Finished) return;
            // Countdowns run before the spent check, so a boost from an item already spent still
            // runs out.
            if (r.ItemSpeedTicks > 0) r.ItemSpeedTicks--;
            // Enduring wears off here only when moves are off.
            if (!_rules.Moves && r.EnduringTicks > 0) r.EnduringTicks--;
            if (r.ItemUsed) return; // spent: the per-tick items only act while unspent
            var item = r.Item;
            // Stamina as a whole percent, floored and clamped to 0 to 100: 37 of 80 gives 46.
            int pct = Math.Clamp((r.Stamina * 100 / r.StaminaMax).Floor, 0, 100);
            switch (item.Effect)
            {
                case ItemEffect.QuickClaw:
                    // Quick Claw is tried only on tick 1 and is spent whether or not the roll
                    // succeeds.
                    if (_tick != 1) break;
                    r.ItemUsed = true;
                    // Next(100) < Amount fires with Amount percent chance; a severed item still
                    // counts as spent.
                    if (r.ItemRng.Next(100) < item.Amount && !Removed(r, MomentKind.Item, $"item:{item.Key}"))
                    {
                        // Forty ticks each of burst and Quick Claw state.
                        r.BurstTicks = 40;
                        r.QuickClawTicks = 40;
                        ItemSay(r, "event.item.quick-claw");
                    }
                    break;
                case ItemEffect.Leftovers:
                case ItemEffect.BlackSludge:
                    // Acts only on ticks that are a multiple of Amount2 seconds.
                    if (_tick % (item.Amount2 * TicksPerSecond) != 0) break;
                    // Black Sludge on a non-poison racer drains half its Amount percent of max,
                    // floored at zero. Leftovers, or Sludge on a poison type, heal the full
                    // percent up to max and clear Exhaustion.
                    if (item.Effect == ItemEffect.BlackSludge && !HasType(r, "poison"))
                        r.Stamina = Fix.Max(Fix.Zero, r.Stamina - r.StaminaMax * Pct(item.Amount) / 2);
                    else if (r.Stamina < r.StaminaMax)
                    {
                        r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.StaminaMax * Pct(item.Amount));
                        if (r.Exhausted) r.Exhausted = false;
                    }
                    break;
                case ItemEffect.Sitrus:
                    // Eats once stamina is below Amount2 plus the BerryEarly amount: 50 and 25
                    // make it fire below 75%. An Unnerve rival in reach holds it back.
                    if (pct >= item.Amount2 + ReactAmount(r, ReactionEffect.BerryEarly) || Unnerved(r)) break;
                    r.ItemUsed = true;
                    Fix sSit = Pct(item.Amount);
                    // Late pacing cuts the heal to two thirds: 30% becomes 20%.
                    if (_rules.LatePacing) sSit *= F(2, 3);
                    // When severed, the berry is still spent and announced but heals nothing.
                    if (!Removed(r, MomentKind.Item, $"item:{item.Key}"))
                    {
                        r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + r.StaminaMax * sSit);
                        if (r.Exhausted) r.Exhausted = false;
                    }
                    ItemSay(r, "event.item.sitrus");
                    // BerryEaten may let a Pickup racer take the spent berry. ItemGone then runs
                    // only if the item is still spent after TryHarvest.
                    BerryEaten(r);
                    TryHarvest(r);
                    if (r.ItemUsed) ItemGone(r);
                    break;
                case ItemEffect.Salac:
                    if (pct >= item.Amount2 + ReactAmount(r, ReactionEffect.BerryEarly) || Unnerved(r)) break;
                    r.ItemUsed = true;
                    // Salac gives Amount percent extra speed for 8 seconds.
                    StartItemSpeed(r, item.Amount, 8);
                    ItemSay(r, "event.item.salac");
                    BerryEaten(r);
                    TryHarvest(r);
                    if (r.ItemUsed) ItemGone(r);
                    break;
                case ItemEffect.PowerHerb:
                    // Power Herb waits for the tick on which the racer enters a climb.
                    if (!r.JustEnteredClimb) break;
                    r.ItemUsed = true;
                    // Lasts one seventh of the segment length in seconds, at least 3: 35 gives 5,
                    // 14 gives 3.
                    StartItemSpeed(r, item.Amount, Math.Max(3, _course.Segments[r.Segment].Length / 7));
                    ItemSay(r, "event.item.power-herb");
                    ItemGone(r); // Power Herb is single-use
                    break;
            }
            // Cleared after the switch, so a climb entry counts for one tick. The early returns
            // above skip this line.
            r.JustEnteredClimb = false;
        }

        /// <summary>A timed speed item's rise — refused where the rising is severed.</summary>
        private void StartItemSpeed(Racer r, int percent, int seconds)
        {
            // Callers spend the item before this, so a refused boost still uses it up.
            if (Removed(r, MomentKind.Item, $"item:{r.Item!.Key}")) return;
            // A new boost replaces any running one rather than stacking.
            r.ItemSpeed = Fix.One + Pct(percent);
            r.ItemSpeedTicks = seconds * TicksPerSecond;
        }

        /// <summary>Focus Sash: at the knockout line, once.</summary>
        private bool TrySash(Racer r)
        {
            // Returns true whenever an unspent sash is held, so the knockout is taken as met even
            // if the enduring effect is severed.
            if (!Holds(r, ItemEffect.FocusSash)) return false;
            r.ItemUsed = true;
            if (!Removed(r, MomentKind.Item, $"item:{r.Item!.Key}"))
            {
                // Enduring lasts Amount seconds and is counted down in TickItems when moves are
                // off.
                r.EnduringTicks = r.Item.Amount * TicksPerSecond;
                Cause(r, "enduring", $"item:{r.Item.Key}", r.Index);
            }
            ItemSay(r, "event.item.focus-sash");
            ItemGone(r);
            return true;
        }

        /// <summary>Lum Berry and Mental Herb, at their status notes.</summary>
        private bool TryLum(Racer r, StatusCondition s)
        {
            // Needs an unspent Lum, a real status and no Unnerve rival in reach. Otherwise nothing
            // is spent and false comes back.
            if (!(Holds(r, ItemEffect.Lum) && s != StatusCondition.None) || Unnerved(r)) return false;
            r.ItemUsed = true;
            bool cured = !Removed(r, MomentKind.Item, $"item:{r.Item!.Key}");
            ItemSay(r, "event.item.lum");
            BerryEaten(r);
            ItemGone(r);
            return cured; // false: the berry went but the note stands
        }

        /// <summary>
        /// Like TryLum, but it is not a berry, so Unnerve doesn't stop it and no Pickup racer can
        /// take it.
        /// </summary>
        private bool TryMentalHerb(Racer r)
        {
            if (!Holds(r, ItemEffect.MentalHerb)) return false;
            r.ItemUsed = true;
            bool cured = !Removed(r, MomentKind.Item, $"item:{r.Item!.Key}");
            ItemSay(r, "event.item.mental-herb");
            ItemGone(r);
            return cured; // refused: the herb goes, the condition stands
        }

        /// <summary>Choice items: once a move is triggered, the others are out of reach.</summary>
        private static bool ChoiceLocked(Racer r, MoveInfo m) => r.Item?.Effect == ItemEffect.Scarf && r.LockedMove != null && r.LockedMove != m.Key;

        /// <summary>
        /// ??= keeps the first move used while holding the Scarf as the lock; later moves don't
        /// move it.
        /// </summary>
        private static void AfterMoveUsed(Racer r, MoveInfo m) { if (r.Item?.Effect == ItemEffect.Scarf) r.LockedMove ??= m.Key; }

        /// <summary>Type-boosting items.</summary>
        private static Fix ItemMoveMul(Racer r, MoveInfo m)
        {
            // Only a TypeBoost item whose Type matches the move adds Amount percent; anything else
            // gives one.
            var item = r.Item;
            return item != null && item.Effect == ItemEffect.TypeBoost && item.Type == m.Type
                ? Fix.One + Pct(item.Amount)
                : Fix.One;
        }

        /// <summary>Percentage-points margin from Wide Lens and Bright Powder.</summary>
        private static int ItemAccuracy(Racer user, Racer target)
            => (user.Item?.Effect == ItemEffect.WideLens ? user.Item.Amount : 0)
               - (target.Item?.Effect == ItemEffect.BrightPowder ? target.Item.Amount : 0);

        /// <summary>After a landed hit: Expert Belt, Weakness Policy, Balloon, King's Rock.</summary>
        private void AfterHit(Racer user, Racer target, MoveInfo m, ref Fix eff)
        {
            // hits means the effectiveness is above neutral; Expert Belt and Weakness Policy need
            // it.
            bool hits = eff > Fix.One;
            if (hits && user.Item?.Effect == ItemEffect.ExpertBelt)
                eff *= Fix.One + Pct(user.Item.Amount);
            if (hits && Holds(target, ItemEffect.WeaknessPolicy))
            {
                target.ItemUsed = true;
                // Weakness Policy gives the target Amount percent speed for Amount2 seconds,
                // announced against the user.
                StartItemSpeed(target, target.Item!.Amount, target.Item.Amount2);
                ItemSay(target, "event.item.weakness-policy", target: user.Index);
                ItemGone(target);
            }
            if (target.BalloonUp) // any hit pops it
            {
                target.BalloonUp = false;
                ItemSay(target, "event.item.balloon-pop", target: user.Index);
                // The balloon always deflates, but it counts as a spent, gone item only with item
                // abilities on.
                if (ItemAbilitiesOn) { target.ItemUsed = true; ItemGone(target); }
            }
            // King's Rock needs a damaging move (Power above zero) and an Amount percent roll on
            // the user's item stream.
            if (m.Power > 0 && user.Item?.Effect == ItemEffect.KingsRock && user.ItemRng.Next(100) < user.Item.Amount)
            {
                // A flinch reaction immunity shows its own moment instead of the flinch.
                if (ReactImmune(target, "flinch"))
                    ImmuneMoment(target, "flinch", user);
                else if (Immune(target, Immunities.Daze)) { /* body pulled clear: the flinch lost its object */ }
                else
                {
                    // Math.Max keeps a longer freeze already running.
                    target.FreezeTicks = Math.Max(target.FreezeTicks, FlinchFor);
                    AddEvent(RaceEventKind.Item, target.Index,
                        Line("event.item.flinch", Who(target)), source: $"item:{user.Item.Key}", target: user.Index);
                }
            }
        }

        /// <summary>Arms a racer's clause jumps when its signature has any.</summary>
        private void InitJumps(Racer r)
        {
            // Only the signature's Always clauses can carry jumps.
            var clauses = r.Signature.Always;
            if (clauses == null || clauses.All(c => c.Jump == null)) return;
            // One flag per clause, indexed like the clauses; racers without jumps keep null, which
            // ClauseJumps skips.
            r.ClauseJumped = new bool[clauses.Length];
            // Sets a race-wide switch that tells the simulation some racer has clause jumps.
            _clauseJumps = true;
        }

        /// <summary>
        /// A clause's jump spot, when it is clear of holds, obstacles and other bodies — else null.
        /// </summary>
        private (Fix Pos, Fix Lane)? JumpSpot(Racer r, SignatureJump jump,
            (Fix Pos, Fix Lane, Fix Speed, int Segment, bool OnAlt, bool Finished)[] snap)
        {
            Segment seg = _course.Segments[r.Segment];
            // The last usable spot is one metre short of the next segment's start.
            Fix end = _segStart[r.Segment + 1] - Fix.One;
            // rail is the signed lane step toward the rail, so "in" adds it and "out" subtracts
            // it.
            Fix rail = Fix.FromInt(RailDir(r.Segment));
            Fix pos, lane;
            if (jump.End)
            {
                pos = end;
                // An end jump goes to the segment's last metre, one lane in or out or in the same
                // lane.
                lane = r.Lane + (jump.Lane == "in" ? rail : jump.Lane == "out" ? -rail : Fix.Zero);
            }
            else
            {
                // The reach comes in tenths and is divided by ten into metres; the signature may
                // override the clause's Metres, or 10 when unset.
                Fix ahead = F(r.Signature.Tenths(SignatureField.JumpMetres, jump.Metres ?? 10), 10);
                // The bodies ahead in the same lane on the same run, in order.
                var ahead_ = new List<(Fix Pos, int Index)>();
                for (int i = 0; i < snap.Length; i++)
                {
                    if (i == r.Index || snap[i].Finished || snap[i].Segment != r.Segment || snap[i].OnAlt != r.OnAlt) continue;
                    var gap = snap[i].Pos - r.Pos;
                    // Counts only bodies strictly ahead, within reach, on the same segment and
                    // run, and less than one lane apart.
                    if (gap > Fix.Zero && gap <= ahead && Fix.Abs(snap[i].Lane - r.Lane) < Fix.One) ahead_.Add((gap, i));
                }
                // past picks which body to clear, limited to the first, second or third.
                int past = Math.Clamp(jump.Past, 1, 3);
                if (ahead_.Count < past) return null;
                // Sorted by gap, then index for ties. With past 2 and gaps 3, 5 and 8, it lands
                // past the body at 5.
                int landAt = ahead_.OrderBy(a => a.Pos).ThenBy(a => a.Index).ElementAt(past - 1).Index;
                // The landing keeps that body's lane, shifted one step in or out when asked.
                pos = snap[landAt].Pos + F(2); // two metres beyond the body it passes
                lane = jump.Lane switch { "in" => snap[landAt].Lane + rail, "out" => snap[landAt].Lane - rail, _ => r.Lane };
            }
            // The spot must be forward, inside the segment, and between lane 0 and OuterLane.
            if (pos <= r.Pos || pos > end || lane < Fix.Zero || lane > F(OuterLane)) return null;
            if (_holds && JumpsAHold(r, pos, snap)) return null;
            // A jump can't carry past an obstacle not yet cleared.
            if (_rules.FieldObstacles && seg.Obstacle is { } ob && !r.OnAlt && r.ObstacleDone != r.Segment
                && !_obstacleCleared[r.Segment] && pos - _segStart[r.Segment] >= Fix.FromInt(ob.At)) return null;
            // inside notes whether the racer is on the inside of a bend; inside guarding is
            // checked only then.
            bool inside = BendOf(r, seg) > 0;
            int dir = Side(seg);
            // Bodies on the same run or in the next segment block a landing that lies parallel to
            // them.
            for (int i = 0; i < snap.Length; i++)
            {
                if (i == r.Index || snap[i].Finished) continue;
                bool onRun = snap[i].Segment == r.Segment && snap[i].OnAlt == r.OnAlt;
                var other = _racers[i];
                // The landing spot is checked against both the snapshot and the live positions.
                                if ((onRun || snap[i].Segment == r.Segment + 1)
                    && (ParallelToRacer(snap[i].Pos, snap[i].Lane, pos, lane) || ParallelToRacer(other.Pos, other.Lane, pos, lane)))
                    return null;
                // A guarding body between the racer and the landing blocks the jump if the landing
                // sits 0.5 to 2.5 lanes from it, the band ApplyGuardedInside uses.
                var di = inside && other.ClauseInside && snap[i].Pos > r.Pos && snap[i].Pos < pos && onRun
                    ? FromRail(snap[i].Lane, dir) - FromRail(lane, dir) : Fix.Zero;
                if (di >= F(1, 2) && di <= F(5, 2)) return null;
            }
            return (pos, lane);
        }

        /// <summary>Moves a racer onto a jump's spot and clears its lane state.</summary>
        private void Jump(Racer r, (Fix Pos, Fix Lane) spot)
        {
            // Pos is in main-segment metres, while SegProgress runs along the run actually taken,
            // which may be the fork.
            Segment seg = _course.Segments[r.Segment];
            // The position is converted into progress along the run being taken.
            Fix runLen = Fix.FromInt(r.OnAlt && seg.Fork != null ? seg.Fork.Length : seg.Length);
            Fix total = Fix.FromInt(seg.Length);
            Fix within = spot.Pos - _segStart[r.Segment];
            // Scaled by the run's length: with a segment of 100, a fork of 120 and 50 metres in,
            // progress becomes 60.
            r.SegProgress = runLen == total ? within : within * runLen / total;
            // Pos is rebuilt from the progress so the two agree after fixed-point rounding.
            r.Pos = _segStart[r.Segment] + (runLen == total ? r.SegProgress : r.SegProgress * total / runLen);
            // Target is set with the lane so the racer doesn't steer back after landing.
            r.Lane = r.TargetLane = spot.Lane;
            // Swing, wall, wait and push state from the old spot no longer apply after the jump.
            r.SwingLane = null; r.WallTicks = 0; r.WallWaited = false; r.WaitCalled = false; r.PushLeft = Fix.Zero;
            // ClauseJumps reads JumpedAt so a racer jumps at most once per tick across all its
            // clauses.
            r.JumpedAt = _tick;
        }

        /// <summary>Fires each active clause's jump once while the clause stays on.</summary>
        private void ClauseJumps((Fix Pos, Fix Lane, Fix Speed, int Segment, bool OnAlt, bool Finished)[] snap)
        {
            foreach (var r in _racers)
            {
                var jumped = r.ClauseJumped;
                if (jumped == null || r.Finished) continue;
                var clauses = r.Signature.Always!;
                // A sleeping, eating or frozen racer can't jump; its flags stay as they are.
                bool falling = r.SleepTicks > 0 || r.EatTicks > 0 || r.FreezeTicks > 0;
                for (int c = 0; c < clauses.Length; c++)
                {
                    var jump = clauses[c].Jump;
                    if (jump == null) continue;
                    // Switching a clause off re-arms it, so it can fire again once it comes back
                    // on.
                    if (!r.ClauseOn[c]) { jumped[c] = false; continue; }
                    if (jumped[c] || falling || r.JumpedAt == _tick) continue;
                    // No clear spot this tick leaves the flag unset, so the jump is tried again on
                    // later ticks.
                    if (JumpSpot(r, jump, snap) is not { } spot) continue;
                    Jump(r, spot);
                    jumped[c] = true;
                }
            }
        }

        /// <summary>Whether a body holds its lane — no clause shift.</summary>
        private static bool HoldsLane(Racer r) => r.ClauseShift == Fix.Zero;

        /// <summary>Whether a boxed racer has been held long enough to slip past its blocker.</summary>
        private bool Slips(Racer r, int blocker, bool costs)
        {
            // A gap of a tick or more restarts the count, so held counts unbroken ticks boxed.
            if (r.SlipLast < _tick - 1) r.SlipFrom = _tick;
            r.SlipLast = _tick;
            int held = _tick - r.SlipFrom;
            // The slip line is called once, on the tick held reaches ClauseSlip. With ClauseSlip
            // 5, that is the sixth straight tick, which also returns true.
            if (held == r.ClauseSlip && costs)
                Call(r, Line("event.box.slip", Who(r), Who(_racers[blocker], "target")), "box:slip", blocker, true);
            return held >= r.ClauseSlip;
        }

        /// <summary>A speed loss from being boxed, scaled by the racer's box clause.</summary>
        private static Fix BoxCost(Racer r, Fix before, Fix after)
            => r.ClauseBox == Fix.One || after >= before
                ? after
                : Fix.Max(Fix.Zero, before - (before - after) * r.ClauseBox);

        /// <summary>Caps a racer's speed behind an inside-guarding rival on a bend.</summary>
        private void ApplyGuardedInside(Racer r, Segment seg,
            (Fix Pos, Fix Lane, Fix Speed, int Segment, bool OnAlt, bool Finished)[] snap, ref Fix speed)
        {
            // Guarded is rebuilt from scratch on each call.
            r.Guarded = false;
            int bend = BendOf(r, seg);
            Fix perLane = PerLane(seg, bend);
            for (int i = 0; i < snap.Length; i++)
            {
                // The last tick's guard flag for this rival is read and cleared; only pairs still
                // guarding are set again below.
                bool wasGuarded = r.GuardedBy?[i] ?? false;
                if (wasGuarded) r.GuardedBy![i] = false;
                if (bend == 0 || i == r.Index || !_racers[i].ClauseInside || snap[i].Finished
                    || snap[i].Segment != r.Segment || snap[i].OnAlt != r.OnAlt) continue;
                int dir = Side(seg);
                // Lateral offset between the two, measured from the rail side of the bend.
                Fix off = FromRail(snap[i].Lane, dir) - FromRail(r.Lane, dir);
                Fix gap = snap[i].Pos - r.Pos;
                // The rival's speed is scaled to this racer's lane by the per-lane factor. With a
                // factor of 0.01, lanes 2 and 0 and speed 10, the pace is 10.2.
                Fix pace = snap[i].Speed * (Fix.One + FromRail(r.Lane, dir) * perLane)
                    / (Fix.One + FromRail(snap[i].Lane, dir) * perLane);
                // Reach grows with the square of the closing speed over 16: closing at 4 gives 2 +
                // 1 = 3 metres.
                Fix reach = F(2) + (r.Speed > pace ? (r.Speed - pace) * (r.Speed - pace) / 16 : Fix.Zero);
                // A new guard needs at least half a metre of gap; a pair already guarded holds
                // closer than that.
                if (off < F(1, 2) || off > F(5, 2) || gap > reach || gap <= Fix.Zero
                    || (!wasGuarded && gap < F(1, 2))) continue;
                (r.GuardedBy ??= new bool[snap.Length])[i] = r.Guarded = true;
                // Several guards cap at the slowest pace among them.
                speed = Fix.Min(speed, pace);
            }
        }

        /// <summary>Called once when a signature's lock setting lands — arms the lock channel for the whole race.</summary>
        private void InitLocks(Racer r) => _locks |= r.Signature?.Lock != null;

        /// <summary>The nearest racer that passed this one since the lock snapshot, or -1.</summary>
        private int Passer(Racer r, (Fix Pos, Fix Lane, Fix Speed, int Segment, bool OnAlt, bool Finished)[] snap)
        {
            // With no lock snapshot yet, there can be no passer.
            var lockSnap = _lockSnap;
            if (lockSnap == null) return -1;
            int passer = -1;
            Fix best = Fix.Zero;
            for (int i = 0; i < snap.Length; i++)
            {
                if (!Passed(i, r.Index, lockSnap, snap)) continue;
                var gap = snap[i].Pos - snap[r.Index].Pos;
                // Takes the smallest gap to the racer; strict < keeps the lower index on ties.
                if (passer < 0 || gap < best) { best = gap; passer = i; }
            }
            return passer;
        }

        /// <summary>Whether a chase-only racer ignores anyone but its lock target.</summary>
        private bool Ignores(Racer r, int i) => r.ChaseOnly && i != r.LockTarget;

        /// <summary>
        /// Bundles a text key with its named arguments; every event line in this class is built
        /// this way.
        /// </summary>
        private static RaceLine Line(string key, params LineArg[] args) => new(key, args);

        /// <summary>Racer index as an invariant-culture string.</summary>
        private static string Index(int i) => i.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A racer arg for an event line.</summary>
        private static LineArg Who(Racer r, string name = "racer") => new(name, LineArgKind.Racer, Index(r.Index));

        /// <summary>A numbered list arg ("0,2,3") for several bodies on a line.</summary>
        private static LineArg Whos(IEnumerable<Racer> racers, string name = "racers")
            => new(name, LineArgKind.Racers, string.Join(",", racers.Select(r => Index(r.Index))));

        private static LineArg MoveArg(MoveInfo m, string name = "move") => new(name, LineArgKind.Move, m.Key);
        private static LineArg ItemArg(ItemInfo item, string name = "item") => new(name, LineArgKind.Item, item.Key);
        private static LineArg AbilityArg(AbilityInfo a, string name = "ability") => new(name, LineArgKind.Ability, a.Key);
        private static LineArg SignatureArg(SignatureInfo s, string name = "signature") => new(name, LineArgKind.Signature, s.Key);
        private static LineArg TerrainArg(Terrain t, string name = "terrain") => new(name, LineArgKind.Terrain, TerrainKey(t));
        private static LineArg NatureArg(Racer r) => new("nature", LineArgKind.Nature, r.NatureKey);
        private static LineArg WeatherArg(Weather w) => new("weather", LineArgKind.Weather, w.ToString());
        private static LineArg HazardArg(Hazard h) => new("hazard", LineArgKind.Hazard, h.ToString());
        /// <summary>
        /// An obstacle with a label is named by it; otherwise its Kind names it.
        /// </summary>
        private static LineArg ObstacleArg(Obstacle o) => string.IsNullOrEmpty(o.Label)
            ? new LineArg("obstacle", LineArgKind.Obstacle, o.Kind.ToString())
            : new LineArg("obstacle", LineArgKind.Label, o.Label);
        private static LineArg LabelArg(string label) => new("label", LineArgKind.Label, label);
        private static LineArg TerrainLayArg(Terrain t) => new("text", LineArgKind.TerrainLay, TerrainKey(t));
        private static LineArg TerrainZoneArg(Terrain t) => new("text", LineArgKind.TerrainZone, TerrainKey(t));
        /// <summary>
        /// The place goes out as a culture-invariant number, marked as an ordinal.
        /// </summary>
        private static LineArg PlaceArg(int place) => new("place", LineArgKind.Ordinal, Index(place));
        /// <summary>
        /// Racer arguments carry indexes, so names are looked up in _racers when the text is built.
        /// </summary>
        private string English(RaceLine line) => RaceText.English(line, _pack, i => Name(_racers[i]));

        /// <summary>An event with its English text built here and its line attached.</summary>
        private void AddEvent(RaceEventKind kind, int racer, RaceLine line, string source = "",
            int target = -1, bool? landed = null, int segment = -1)
            => _events.Add(new RaceEvent(_tick, kind, racer, English(line), source, target, landed, segment)
                { Line = line });

        /// <summary>An event carrying a content layer's own spelled body.</summary>
        private void ContentEvent(RaceEventKind kind, Racer? racer, string key, string text, string source,
            int target = -1, bool? landed = null, Racer? rival = null)
        {
            // Arguments are named "0" and "1" for the racer and rival, and each is left out when
            // null.
            var args = new List<LineArg>();
            if (racer != null) args.Add(Who(racer, "0"));
            if (rival != null) args.Add(Who(rival, "1"));
            // The supplied text is stored as given rather than built from the line; a missing
            // racer records index -1, and segment is always -1.
            _events.Add(new RaceEvent(_tick, kind, racer?.Index ?? -1, text, source, target, landed, -1)
                { Line = new RaceLine(key, args) });
        }
    }
}
