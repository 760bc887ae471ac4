using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed partial class CareerRun
{
    // One turn's rolls, in the fixed order a run always makes them, so asking again for a
    // turn that was already asked gives the same answer.
    readonly record struct WildRolls(int Appear, ulong Facility, ulong Species, ulong Level,
        ulong Morph, int Shiny, ulong Stay, ulong Tier, int Throw);

    // What the held species evolves into now, and the condition that fired. Null when nothing
    // is due, or when an Everstone or a cancelled step holds it back. When more than one
    // condition is met, the step is drawn by weight on the evolution stream at this turn.
    (string To, EvolutionCondition Met)? Due(int level, StatBlock stats, int turn)
    {
        if (EverstoneHeld || StoppedUntilRace) return null;
        var chosen = Content.Evolutions.From(State.Species)
            .Select(e => (e.To, Met: e.Conditions.FirstOrDefault(c => c.Met(level, stats))))
            .Where(x => x.Met is not null)
            .Select(x => (x.To, Met: x.Met!))
            .ToList();
        if (chosen.Count > 1)
        {
            // Each turn has its own evolution stream, so the same turn always picks the same step.
            // The roll lies in [0, sum of weights).
            int roll = Rng.Derive(Start.Seed, EvolutionStream + (ulong)turn)
                .Next(chosen.Sum(x => ConditionWeight(x.Met)));
            foreach (var x in chosen)
                if ((roll -= ConditionWeight(x.Met)) < 0) return x;
            // Reached only when the weights sum to zero or less, so the last met step wins.
            return chosen[^1];
        }
        // With one step met, no roll is made and the stream is left untouched.
        return chosen.Count == 0 ? null : chosen[0];
    }

    // The evolutions of a species that an item of kind "stone" triggers, as (target,
    // condition, item key), in evolution order.
    IEnumerable<(string To, EvolutionCondition Condition, string Key)> StoneEvolutions(string species) => Content.Evolutions.From(species)
        .SelectMany(e => e.Conditions
            .Select(c => (Condition: c,
                Key: c.Kind == "item" ? c.Item : c.Kind == "held-item" ? c.HeldItem : null))
            .Where(x => x.Key is { } k && Content.WildRules.FindRule.Item(k) is { Kind: "stone" })
            .Select(x => (e.To, x.Condition, x.Key!)));

    // The species the given stone would evolve the held one into, or null.
    public string? EvolvesWith(string item) => StoneEvolutions(State.Species).FirstOrDefault(x => x.Key == item).To;

    public bool EverstoneHeld => State.Evolutions.Any(e => e.Everstone);

    // The last evolution was cancelled (not by an Everstone) and no race has been run since.
    public bool StoppedUntilRace => State.Evolutions is { Length: > 0 } e && e[^1] is { Cancelled: true, Everstone: false } c
        && State.Races.All(r => r.Turn <= c.Turn);

    public IReadOnlyList<StoneOffer> Stones => Content.WildRules.FindRule.ItemList
        .Where(i => i.Kind == "stone" && State.Items.GetValueOrDefault(i.Key) > 0)
        .Select(i => StoneFor(i.Key))
        .OfType<StoneOffer>()
        .ToArray();

    // What a stone in the bag would evolve the held species into. Null when the bag holds
    // none, the item is no stone, or nothing evolves with it from here.
    public StoneOffer? StoneFor(string item)
    {
        if (State.Items.GetValueOrDefault(item) <= 0 || Content.WildRules.FindRule.Item(item) is not { Kind: "stone" } def) return null;
        var to = StoneEvolutions(State.Species).FirstOrDefault(x => x.Key == item).To;
        if (to is null) return null;
        var target = Pack.GetSpecies(to);
        var (caps, growth) = Ranked(target);
        // A jump whose five stats sum to zero or less is offered as null.
        var jump = EvolutionJump(Species, target);
        return new StoneOffer(item, ItemName(item, def.Name), State.Species, Species.Name,
            target.Key, target.Name, caps, growth,
            _caps.ToArray(),
            _growth.ToArray(),
            jump.Speed + jump.Stamina + jump.Power + jump.Guts + jump.Focus > 0 ? jump : null,
            UsePrefix + item);
    }

    // Use a stone from the bag to evolve the held species right now. The use is remembered
    // as a choice.
    public EvolutionReport UseStone(string item)
    {
        if (PendingRecord is { } pending) throw new InvalidOperationException($"Answer the event '{pending.Key}' from turn {pending.Turn} first (ChooseEvent).");
        var stone = StoneFor(item) ?? throw new ArgumentException(
            State.Items.GetValueOrDefault(item) > 0
                ? Species.Name + " can't evolve with the " + Content.WildRules.FindRule.Name(item) + "."
                : "The bag holds no '" + item + "' to use.");
        // StoneFor succeeded, so a matching stone evolution exists and First cannot throw.
        var condition = StoneEvolutions(State.Species).First(x => x.Key == item).Condition;
        var trade = condition.Kind == "item" ? Content.Evolutions.Text(condition) : stone.Name;
        // The step is dated a turn behind the current one, floored at zero for the first turn.
        var report = Evolve(stone.To, trade, Math.Max(0, State.Turn - 1), null, item);
        // The choice is added only after the evolution succeeds, so a failing Evolve leaves no
        // record of it.
        _choices.Add(stone.Use);
        return report;
    }

    string? EverstoneKey => Content.WildRules.FindRule.ItemList.FirstOrDefault(i => i.Kind == "everstone")?.Key;

    // Remove one from the bag; the key goes once its count reaches zero.
    void TakeItem(string key)
    {
        // A missing key reads as 0, so taking from an empty bag just removes the key.
        var held = State.Items.GetValueOrDefault(key) - 1;
        if (held > 0) State.Items[key] = held; else State.Items.Remove(key);
    }

    void GiveItem(string key) => State.Items[key] = State.Items.GetValueOrDefault(key) + 1;

    // Where the trainer stands: level, exp into it, and what the next costs (0 at the cap).
    public LevelProgress Progress
    {
        get
        {
            LevelRules rules = Content.Levels;
            // At the cap no next level is asked for; an ExpAt of int.MaxValue is also shown as 0.
            int next = State.Level >= rules.Max ? 0 : rules.ExpAt(State.Level + 1);
            return new(State.Level, State.Exp, rules.ExpAt(State.Level),
                next == int.MaxValue ? 0 : next, rules.Max);
        }
    }

    // A standing evolution awaiting its answer: the last step just fired (its record dated a
    // turn behind the current one), not cancelled or answered, and still naming this species.
    public EvolutionOffer? PendingEvolution
    {
        get
        {
            if (State.Evolutions.Length == 0) return null;
            var jump = State.Evolutions[^1];
            // Only the step from the turn just past that was neither cancelled, tied to an event
            // nor made with an item counts; anything older has already been accepted.
            if (jump.Cancelled || jump.Event is not null || jump.Item is not null || jump.Turn != State.Turn - 1 || jump.To != State.Species) return null;
            var from = Pack.GetSpecies(jump.From);
            var target = Pack.GetSpecies(jump.To);
            var (caps, growth) = Ranked(from);
            string cause;
            if (jump.Item is null)
            {
                // A level step reads as its condition; the fallback covers steps without one.
                var link = Content.Evolutions.From(jump.From).FirstOrDefault(x => x.To == jump.To)?.Conditions.FirstOrDefault(c => c.FiresOnLevel);
                cause = link is not null ? Content.Evolutions.Text(link) : EvolutionCondition.LevelText(jump.Level);
            }
            else cause = Content.Evolutions.Name(jump.Item);
            string? ride = EverstoneKey is { } key && State.Items.GetValueOrDefault(key) > 0 ? EverstonePrefix + jump.To : null;
            return new(jump.Turn, from.Key, from.Name, target.Key, target.Name, jump.Level, cause,
                _caps.ToArray(),
                _growth.ToArray(),
                caps, growth, CancelPrefix + jump.To, jump.Jump, jump.Item, ride);
        }
    }

    // Move the standing evolution aside: the species reverts and its jump is paid back.
    // The move is remembered as a choice.
    public EvolutionRecord CancelEvolution()
    {
        var standing = PendingEvolution ?? throw new InvalidOperationException("There's no evolution to cancel.");
        var jump = Undo(false);
        _choices.Add(standing.Cancel);
        return jump;
    }

    // Hold an Everstone against the standing evolution: the species is kept and the step's
    // jump is paid back just the same. Remembered as a choice.
    public EvolutionRecord HoldEverstone()
    {
        if (PendingEvolution is not { Everstone: { } stone }) throw new InvalidOperationException("There's no evolution to hold an Everstone against.");
        var jump = Undo(true);
        _choices.Add(stone);
        return jump;
    }

    EvolutionRecord Undo(bool everstone)
    {
        // The record is kept and marked rather than removed, so StoppedUntilRace and EverstoneHeld
        // can read it afterwards.
        var jump = State.Evolutions[^1] with { Cancelled = true, Everstone = everstone };
        State.Evolutions = [.. State.Evolutions[..^1], jump];
        if (jump.Jump is { } undone)
            // Floor at zero: current stats below the jump's must not go negative.
            for (int s = 0; s < 5; s++) State.Stats[s] = Math.Max(0, State.Stats[s] - undone[s]);
        // An item the step used returns to the bag.
        if (jump.Item is { } paid) GiveItem(paid);
        // Rerank must run after the species is restored, since it ranks against the current
        // species.
        State.Species = jump.From;
        Rerank();
        return jump;
    }

    WildRolls WildDraws(int turn) => WildDraws(Rng.Derive(Start.Seed, WildStream + (ulong)turn));

    // One turn's draws in the fixed order a run always makes them.
    WildRolls WildDraws(Rng rng)
    {
        var file = Content.WildRules;
        return new(
            Appear: rng.Next(100),
            Facility: rng.NextULong(),
            Species: rng.NextULong(),
            Level: rng.NextULong(),
            Morph: rng.NextULong(),
            Shiny: rng.Next(Math.Max(1, file.ShinyOdds)),
            Stay: rng.NextULong(),
            Tier: rng.NextULong(),
            Throw: rng.Next(100));
    }

    // Re-derive a wild catch's traits from its turn's stream, drawn after that turn's rolls.
    Traits? CatchTraits(int turn, string species, string rarity)
    {
        var rng = Rng.Derive(Start.Seed, WildStream + (ulong)turn);
        // The traits stream continues after the turn's rolls; calling WildDraws first advances the
        // generator past them so traits never reuse a sighting's numbers.
        WildDraws(rng);
        return Content.Individual.Roll(Pack.GetSpecies(species), rarity, rng);
    }

    // Fill in the traits of a catch that has none recorded. Recorded traits are kept.
    WildCatch WithTraits(WildCatch c)
    {
        if (c.Traits is not null) return c;
        // A rival's catch takes the rival's traits for that turn.
        if (c.Source == "rival" && RivalOn(c.Turn) is { } rival) return c with { Traits = rival.Traits };
        // A visit's catch takes its rarity from the matching caught visit (eggs read as "egg").
        if (WildSource.IsVisit(c.Source))
        {
            var hit = State.Visits.LastOrDefault(x =>
                x.Turn == c.Turn && x.Source == c.Source && x.Species == c.Species && x.Caught);
            return c with
            {
                Traits = VisitTraits(c.Turn, c.Source == "event" ? 1 : 0, c.Species,
                    c.How == "egg" ? "egg" : hit?.Rarity ?? "common")
            };
        }
        var rarity = State.Sightings.LastOrDefault(w => w.Chased == c.Turn && w.Species == c.Species)?.Rarity
            ?? Content.WildRegion?.For(c.Facility).FirstOrDefault(e => e.Species == c.Species)?.Rarity
            ?? "common";
        return c with { Traits = CatchTraits(c.Turn, c.Species, rarity) };
    }

    // The step the run is standing in: one already waiting, else a promised one that has
    // come, else a fresh roll (chance -> facility -> species -> level -> shiny -> stay).
    // The second value is whether this call just spawned the step.
    (WildSighting Step, bool Fresh)? CurrentWild()
    {
        if (IsOver) return null;
        var turn = State.Turn;
        // A sighting that still stands on this turn is returned as not fresh, so asking again
        // never spawns a second step.
        if (State.Sightings.LastOrDefault() is { } w && w.StandsOn(turn))
            return (w, false);
        var file = Content.WildRules;
        var region = Content.WildRegion;
        var tiers = file.TierList;
        // A race that takes the turn leaves no room for a wild step.
        if (file.Chance <= 0 || region is null || tiers.Length == 0 || Content.RacesOn(turn).Any(r => r.TakesTurn)) return null;

        // All draws come from this turn's stream before any branch, so a promised or first-hour
        // step consumes the same rolls as a random one and repeated asks agree.
        var draws = WildDraws(turn);
        // Promises outrank the random roll.
        if (Promised(turn, draws) is { } waiting)
            return (waiting, true);
        // A first-hour wild appears whatever the spawn chance says.
        var trainer = FirstWild(turn);
        // The spawn chance is a percent compared against Appear in 0..99; Chance 30 spawns on
        // draws 0..29.
        if (trainer == null && draws.Appear >= file.Chance) return null;
        var reach = State.Level + file.LevelReach;
        // Camp: on a camp turn the run may draw from the camp table instead.
        var camp = file.Visit.Camp && IsCamp(turn) && region.CampList.Any(e => e.Min <= reach)
            ? region.CampList : null;
        // A facility is only drawn when it has something within reach.
        var draw = camp != null ? Rules.Facilities.ToList() : Rules.Facilities.Where(f => region.For(f.Key).Any(e => e.Min <= reach)).ToList();
        // A first-hour wild names its tier: prefer facilities that hold it.
        var want = trainer?.Tier;
        // The preference only narrows the list when some facility within reach holds the wanted
        // tier; otherwise every reachable facility stays in the draw.
        if (want != null && camp == null && draw.Where(f => region.For(f.Key).Any(e => e.Min <= reach && e.Rarity == want)).ToList() is { Count: > 0 } raised)
            draw = raised;
        if (draw.Count == 0) return null;
        // The facility draw is taken modulo the list size, so the list must be non-empty, which
        // the check above ensures.
        var facility = draw[(int)(draws.Facility % (ulong)draw.Count)];
        var eligible = (camp ?? region.For(facility.Key)).Where(e => e.Min <= reach).ToList();
        var entry = PickWild(eligible, draws.Tier, draws.Species, draws.Level, trainer?.Tier);
        var chosen = entry.Entry;
        // A rarity key missing from the tier list falls back to the first tier for its stay range.
        var rarity = file.Tier(chosen.Rarity) ?? tiers[0];
        // The span counts both ends: StayMin 2 and StayMax 4 give 3 values, so a draw of 7 yields
        // 2 + 1 = 3. Max(1, ...) keeps the modulus from being zero when StayMax is below StayMin.
        var stay = rarity.StayMin + (int)(draws.Stay % (ulong)Math.Max(1, rarity.StayMax - rarity.StayMin + 1));
        return (new WildSighting(turn, facility.Key, chosen.Species, entry.Level, chosen.Rarity,
            draws.Shiny == 0, stay, 0, false) { Source = camp != null ? "camp" : null, Stage = StageOf(chosen.Species) }, true);
    }

    // A promised wild whose window covers this turn and that hasn't spawned yet. Its level
    // is drawn within the entry's range and the run's reach; a lure's wild stays the lure's
    // time, others their tier's.
    WildSighting? Promised(int turn, WildRolls d)
    {
        foreach (var (source, pick) in Promises)
        {
            if (turn < pick.From || turn > pick.To) continue;
            // A promise holds at most one step.
            if (State.Sightings.Any(w => w.Source == source)) continue;
            var file = Content.WildRules;
            var entry = Content.WildRegion?.For(pick.Facility).FirstOrDefault(e => e.Species == pick.Species);
            var reach = State.Level + file.LevelReach;
            var minLevel = Math.Max(entry?.Min ?? 1, State.Level - file.LevelSpread);
            var ceiling = Math.Min(entry?.Max ?? 100, reach);
            // Same floor and ceiling rule as PickWild, then clamped to 1..100 because a missing
            // table entry leaves only the run's own bounds.
            var level = Math.Clamp(minLevel > ceiling ? ceiling : minLevel + (int)(d.Level % (ulong)(ceiling - minLevel + 1)), 1, 100);
            // A species missing from the table takes the last tier.
            var rarity = entry is not null ? file.Tier(entry.Rarity) : null;
            rarity ??= file.TierList[^1];
            var stay = source == "lure" ? Math.Max(1, Content.Lures.Stay)
                : rarity.StayMin + (int)(d.Stay % (ulong)Math.Max(1, rarity.StayMax - rarity.StayMin + 1));
            return new WildSighting(turn, pick.Facility, pick.Species, level,
                rarity.Key, d.Shiny == 0, stay, 0, false) { Source = source, Stage = StageOf(pick.Species) };
        }
        return null;
    }

    // The first-hour rule for this turn; null once the run has caught anything, outside its
    // window, or when the start skips the first hour.
    FirstWildRules? FirstWild(int turn)
    {
        var rule = Content.WildRules.First;
        // A From of zero or less turns the first-hour rule off.
        if (!Start.NoFirstHour && rule is { From: > 0 } && turn >= rule.From && turn <= rule.To && State.Catches.Length == 0)
            return rule;
        return null;
    }

    // Pick the species for one step: a tier by popularity odds (or the named tier), falling
    // back to lower tiers when it holds nothing, then a species by weight inside it, then a
    // level between the entry's floor and what the run can reach.
    (WildEntry Entry, int Level) PickWild(List<WildEntry> entries, ulong tierDraw, ulong speciesDraw, ulong levelDraw, string? tierKey = null)
    {
        var file  = Content.WildRules;
        var tiers = file.TierList;
        var reach = State.Level + file.LevelReach;
        var ti    = tiers.Length == 0 ? 0 : PickIndex(file.TierOdds(FameStep), tierDraw);
        // A named tier overrides the odds only when it exists in the tier list; an unknown key
        // keeps the rolled index.
        if (tierKey is not null && Array.FindIndex(tiers, t => t.Key == tierKey) is { } forced and >= 0) ti = forced;
        var tier  = entries;
        if (tiers.Length != 0)
        {
            while ((tier = entries.Where(e => e.Rarity == tiers[ti].Key).ToList()).Count == 0 && ti > 0) ti--;
            if (tier.Count == 0) tier = entries;
        }
        var chosen = tier[PickIndex(tier.Select(e => e.Weight).ToList(), speciesDraw)];

        var minLevel = Math.Max(chosen.Min, State.Level - file.LevelSpread);
        var ceiling  = Math.Min(chosen.Max, reach);
        // When the floor rises above the ceiling the ceiling wins, so the level never exceeds
        // reach. With floor 12 and ceiling 15 the span is 4, and a draw of 10 gives 12 + 2 = 14.
        int level = minLevel > ceiling ? ceiling : minLevel + (int)(levelDraw % (ulong)(ceiling - minLevel + 1));
        return (chosen, level);
    }

    // Draw by weight: one roll, walked down the list. Negative weights count as zero.
    static int PickIndex(IReadOnlyList<int> weights, ulong draw)
    {
        long total = weights.Sum(w => (long)w);
        // With no positive total there is nothing to weigh, so the first entry is taken; callers
        // must not pass an empty list.
        if (total <= 0) return 0;
        // The roll is draw mod total, so it lies in [0, total). Weights 3,0,5 with draw 14 give
        // roll 6; subtracting 3 leaves 3, then 0 leaves 3, then 5 goes negative and index 2 is
        // picked. A zero or negative weight can never be chosen.
        var roll = (long)(draw % (ulong)total);
        for (int i = 0; i < weights.Count; i++)
            if ((roll -= Math.Max(0, weights[i])) < 0) return i;
        // Reached only when negative weights pull the sum below what the walk subtracts, since the
        // walk floors each weight at zero.
        return weights.Count - 1;
    }

    public IReadOnlyList<NoticeStatus> Notices => Promises
        .Select(x =>
        {
            var name = Pack.FindSpecies(x.Pick.Species)?.Name ?? x.Pick.Species;
            var facility = CareerShown.FacilityShown(Content, x.Pick.Facility);
            var step = State.Sightings.FirstOrDefault(w => w.Source == x.Source)
                ?? (CurrentWild() is ({ } open, true) && open.Source == x.Source ? open : null);
            return new NoticeStatus(x.Source, x.Pick, name, facility, CareerNotices.Text(x.Source, x.Pick, name, facility), step,
                step == null && (IsOver || State.Turn > x.Pick.To));
        })
        .ToArray();

    public int FameStep => Content.WildRules.FameRule.Step(State.Fans);

    WildSpot Spot(WildSighting w, bool isNew, ChasePreview? chase) => new(
        w.Species,
        Pack.GetSpecies(w.Species).Name,
        w.Facility,
        CareerShown.Shown(Content.GetFacility(w.Facility)),
        w.Level,
        w.Rarity,
        (Content.WildRules.Tier(w.Rarity) is { } tier ? CareerShown.Shown(tier) : null) ?? w.Rarity,
        w.Shiny,
        w.Turn + w.Stay - State.Turn,
        isNew,
        State.Friends.GetValueOrDefault(w.Species),
        chase)
    { Source = w.Source };
}
