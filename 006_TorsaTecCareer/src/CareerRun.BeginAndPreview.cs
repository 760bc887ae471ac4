using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed partial class CareerRun
{
    public static CareerRun Begin(CareerContent content, ContentPack pack, CareerStart start)
    {
        var species = pack.GetSpecies(start.Species);
        // A legendary species is refused as a racer, just as it is as a partner below.
        if (species.Legendary) throw new ArgumentException($"{species.Name} is legendary or mythical and can't race for now.");

        var individual = content.Individual;
        if (start.Stars < 1 || start.Stars > individual.MaxStars) throw new ArgumentException($"{start.Stars} stars is outside 1-{individual.MaxStars}.");
        // An empty nature list accepts any named nature.
        if (start.Nature != null && individual.NatureList.Length > 0 && individual.Nature(start.Nature) == null)
            throw new ArgumentException($"There's no nature '{start.Nature}'.");
        if (start.Ability != null && species.Abilities.All(a => a.Key != start.Ability))
            throw new ArgumentException($"{species.Name} can't have the ability '{start.Ability}' " +
                $"({string.Join(", ", species.Abilities.Select(a => a.Key))}).");

        // A named difficulty must be one of the region's scenario's; a scenario without difficulties accepts any.
        var scenario = content.ForRegion(start.Region).Scenario;
        // NoDifficulty or an unnamed difficulty skips this check entirely.
        if (!start.NoDifficulty && start.Difficulty != null && scenario.Difficulty is { } difficulty && difficulty.Get(start.Difficulty) == null)
            throw new ArgumentException(
                $"There's no difficulty '{start.Difficulty}' (scenario.json's difficulty: " +
                $"{string.Join(", ", difficulty.Levels.Select(l => l.Key))}).");

        var rules = content.Rules;
        var state = new CareerState
        {
            Species = species.Key,
            Energy = rules.EnergyMax,
            EnergyMax = rules.EnergyMax,
            Mood = Mood.Good,
            FacilityUses = new int[rules.Facilities.Length],
            Level = content.Levels.Start,
            Friendship = content.Events.Friendship.Start,
        };
        // The opening stat is Base plus the species stat scaled per 1000, plus the star bonus,
        // with integer division. With Base 100, a stat of 80 and PerRank 500, that is 100 + 40
        // plus the bonus. The head start and caps come later.
        for (var i = 0; i < 5; i++)
            state.Stats[i] = rules.Start.Base + species.Stats[i] * rules.Start.PerRank / 1000 + individual.StartBonus(start.Stars);

        // The deck is bounded here, before the loop that fills its bonds.
        var deck = start.Deck ?? [];
        var partners = content.Partners;
        // Extra slots widen the deck limit on top of DeckMax.
        if (start.Slots < 0 || start.Slots > content.Ranks.MostSlots)
            throw new ArgumentException($"A start can open 0-{content.Ranks.MostSlots} more partner slots (career.json's rank), not {start.Slots}.");
        var deckMax = partners.DeckMax + start.Slots;
        if (deck.Length > deckMax) throw new ArgumentException($"A career brings at most {deckMax} partners, not {deck.Length}.");
        // Bonds are sized to the deck, one slot for each card in order.
        state.Bonds = new int[deck.Length];
        // A friend past the cap means the file and the rule disagree; the cap wins.
        var friendCap = content.WildRules.Friends.Max;
        // A dictionary's key already isn't a duplicate, so a start can never overpay a neighbor by stating her twice.
        foreach (var (key, count) in start.Friends ?? new Dictionary<string, int>())
            if (count > 0) state.Friends[key] = Math.Min(count, friendCap);
        // A start's balls copy straight across: a zero or negative count equips nothing, and neither does an unlimited ball.
        foreach (var (ball, count) in start.Bag ?? new Dictionary<string, int>())
            if (count > 0 && content.WildRules.Ball(ball) is { Unlimited: false }) state.Balls[ball] = count;
        // The same for items: a key with no kept find rule reads as never having been carried.
        foreach (var (item, count) in start.Items ?? new Dictionary<string, int>())
            if (count > 0 && content.WildRules.FindRule.Item(item) is { } find && FindKinds.Kept(find.Kind)) state.Items[item] = count;

        // A starting Egg is checked at the start rather than the day it hatches --- a species that isn't in the pack
        // must not survive to then.
        if (start.Egg is { } egg && pack.FindSpecies(egg.Species) == null)
            throw new ArgumentException($"There's no species '{egg.Species}' to hatch from the Egg.");

        // A start's own fan bank. Below zero is nothing a career could hold.
        if (start.Fans < 0) throw new ArgumentException($"A career can't start with {start.Fans} fans.");
        state.Fans = start.Fans;

        // A start's Lure and rumor plans, checked against the pack and the career's facilities.
        foreach (var (what, plan) in new[] { ("Lure", start.Lure), ("rumor", start.Rumor) })
        {
            if (plan == null) continue;
            // A missing species and a legendary one are refused alike.
            if (pack.FindSpecies(plan.Species) is not { Legendary: false })
                throw new ArgumentException($"The {what}'s '{plan.Species}' isn't a playable species.");
            if (rules.Facilities.All(f => f.Key != plan.Facility)) throw new ArgumentException($"The {what}'s facility '{plan.Facility}' isn't one of the career's.");
            // Turns are inclusive and start at 1; a single-turn plan has From equal to To.
            if (plan.From < 1 || plan.To < plan.From) throw new ArgumentException($"The {what}'s turns {plan.From}-{plan.To} don't fit.");
        }

        for (var slot = 0; slot < deck.Length; slot++)
        {
            var card = deck[slot];
            var partner = pack.GetSpecies(card.Species);
            if (partner.Legendary) throw new ArgumentException($"{partner.Name} is legendary or mythical and can't be a partner for now.");
            if (partner.Key == species.Key) throw new ArgumentException($"{partner.Name} can't partner itself.");
            // Only earlier slots are compared, so each repeat is reported once, at its second
            // appearance.
            if (deck.Take(slot).Any(c => c.Species == card.Species)) throw new ArgumentException($"{partner.Name} is in the deck twice.");
            if (card.BondLevel < 1 || card.BondLevel > partners.BondLevelMax)
                throw new ArgumentException($"{partner.Name}'s bond level {card.BondLevel} is outside 1-{partners.BondLevelMax}.");
            if (card.Nature != null && individual.NatureList.Length > 0 && individual.Nature(card.Nature) == null)
                throw new ArgumentException($"{partner.Name}'s nature '{card.Nature}' isn't one of the natures.");
            // The card source depends only on the start; NoBondPace then swaps in the pre-pace
            // table.
            var cards = content.WithCardsOf(start);
            // Each slot's bond starts at its card's starting gauge for that bond level.
            state.Bonds[slot] = (start.NoBondPace ? cards.WithBondPaceBefore() : cards).Card(partner, card.BondLevel).StartGauge;
        }

        // The run is built before the head start because the caps it is held under come from the
        // constructed career.
        var career = new CareerRun(content, pack, start, state);

        // The head start lands last, capped at each stat's cap and never lowering a stat.
        var extra = career.HeadStart;
        // The head start raises a stat only up to its cap. Math.Max keeps a stat already above the
        // cap where it is rather than pulling it down.
        for (var i = 0; i < 5; i++)
            if (extra[i] > 0) state.Stats[i] = Math.Max(state.Stats[i], Math.Min(career._caps[i], state.Stats[i] + extra[i]));
        career.ApplyCoaches();
        career.ApplyGreenSparks();
        // The never-evolving racer's hints land at day 0, behind the coaches.
        career.NeverEvolvesHints();
        career.StartMoves();
        return career;
    }

    /// <summary>Day 0 — a racer that never evolves gets hints raised from her specialty facility's hint list, drawn on
    /// their own stream off the seed.</summary>
    private void NeverEvolvesHints()
    {
        // Only a species that never evolves gets these hints.
        if (!Content.Evolutions.NeverEvolves(State.Species)) return;
        var named = Content.Partners.Hint.For(Rules.Facilities[Content.Specialty(Species)].Key);
        // A facility with no hint list raises nothing.
        if (named.Length == 0) return;
        // A derived stream keeps these rolls from shifting the other rolls drawn off the same
        // seed.
        var rng = Rng.Derive(Start.Seed, EvolutionStream);
        for (var roll = 0; roll < Content.Evolution.NeverEvolvesHints; roll++)
            RaiseHint(named[rng.Next(named.Length)]);
    }

    /// <summary>Cap and growth for this racer's current species.</summary>
    private void Rerank() => (_caps, _growth) = Ranked(Species);

    /// <summary>Cap and growth for a racer, from its species.</summary>
    public (int[] Caps, int[] Growth) Ranked(Species species)
    {
        var start = Rules.Start;
        var evolution = Content.Evolution;
        var individual = Content.Individual;
        // An unevolved species and a never-evolving one each get their own modifier, and any other
        // species gets none.
        var modifier = Content.Evolutions.CanEvolve(species.Key) ? evolution.Unevolved :
            Content.Evolutions.NeverEvolves(species.Key) ? evolution.NeverEvolves : 0;
        // Her nature's whole-unit tweaks to growth — one per stat.
        var natural = individual.Growth(Start.Nature);
        // Average of the species' five stats; each stat's growth follows how far it sits from it.
        var ceiling = (species.Stats.Speed + species.Stats.Stamina + species.Stats.Power
                       + species.Stats.Guts + species.Stats.Focus) / 5;
        var caps = new int[5];
        var growth = new int[5];
        for (var s = 0; s < 5; s++)
        {
            // The cap is the base plus the species' stat per 1000, held at CapMax, and only then
            // shaped by stars.
            caps[s] = individual.Cap(Math.Min(start.CapMax, start.CapBase + species.Stats[s] * start.CapPerRank / 1000), Start.Stars);
            // Growth follows how far a stat sits from the species' five-stat average, scaled per
            // 1000 and clamped before the evolution modifier and nature are added. With a stat of
            // 90, an average of 70 and GrowthPerRank 500, that is (90 - 70) * 500 / 1000 = 10. The
            // modifier and nature lie outside the clamp, so growth can end up beyond
            // GrowthMin..GrowthMax.
            growth[s] = Math.Clamp((species.Stats[s] - ceiling) * start.GrowthPerRank / 1000, start.GrowthMin, start.GrowthMax) + modifier + natural[s];
        }
        return (caps, growth);
    }

    /// <summary>The ability a racer of this species has: the start's carried one if the species has it, else the one
    /// in the same place on the species' own list, else the species' default.</summary>
    public string AbilityFor(Species species)
    {
        var carried = Start.Ability;
        if (carried == null) return CareerField.Ability(species);
        if (species.Abilities.Any(a => a.Key == carried)) return carried;
        // The category the carried one sits in, read off the founder's own list.
        var founder = Pack.FindSpecies(Start.Species);
        var index = founder == null ? -1 : Array.FindIndex(founder.Abilities, a => a.Key == carried);
        // A carried ability with no place on the founder's list, or a founder missing from the
        // pack, falls back to the species default.
        if (index < 0) return CareerField.Ability(species);
        if (founder!.Abilities[index].Hidden)
            // Hidden for hidden.
            return species.Abilities.FirstOrDefault(a => a.Hidden)?.Key ?? CareerField.Ability(species);
        var mates = species.Abilities.Where(a => !a.Hidden).ToArray();
        if (mates.Length == 0) return CareerField.Ability(species);
        // Common for common, at the carried one's own rank among the founder's commons.
        var rank = founder.Abilities.Take(index + 1).Count(a => !a.Hidden) - 1;
        return mates[Math.Clamp(rank, 0, mates.Length - 1)].Key;
    }

    /// <summary>The ability this racer has now.</summary>
    public string Ability => AbilityFor(Species);

    public string Date(int turn) => Content.Date(turn);

    public bool IsCamp(int turn) => Rules.Camp.Contains(turn);

    public int FacilityLevel(int index)
    {
        if (IsCamp(State.Turn)) return Rules.FacilityLevels.Max;
        // The level climbs one step for every Every uses, from 1 up to Max. With 7 uses and Every
        // 4, that is 1 + 7 / 4 = 2. Camp turns skip the count and train at Max.
        return Math.Min(Rules.FacilityLevels.Max, 1 + State.FacilityUses[index] / Rules.FacilityLevels.Every);
    }

    public int FailPercent(Facility f)
    {
        // Failure rises by Slope/100 for each energy point under the facility's FailStart and is
        // zero at or above it. With FailStart 50, energy 30 and Slope 250, that is 20 * 250 / 100
        // = 50, before held items and the clamp to Rules.Failure.Max.
        var percent = Math.Max(0, (f.FailStart - State.Energy) * Rules.Failure.Slope / 100);
        foreach (var mod in Held) percent += mod.Failure;
        return Math.Clamp(percent, 0, Rules.Failure.Max);
    }

    /// <summary>One turn ahead — every option, what it gains and costs and which partners it lands with. Throws once
    /// the run is over.</summary>
    public TurnPreview Preview() => Preview(null);

    private TurnPreview Preview(string? onlyRace)
    {
        if (IsOver) throw new InvalidOperationException("The career is over.");

        var spots = Layout();
        var options = new List<OptionPreview>();
        var races = Content.RacesOn(State.Turn);
        // Any race that takes the turn makes the whole turn mandatory.
        var mandatory = races.Any(r => r.TakesTurn);
        var current = CurrentWild();
        WildSpot? wild = null;
        if (current is { } sighting)
        {
            var (meeting, fresh) = sighting;
            // The visitor is leaving on the last turn of her stay, or on or after the career's
            // last turn.
            var leaving = meeting.Turn + meeting.Stay - 1 <= State.Turn || State.Turn >= Rules.Turns;
            wild = Spot(meeting, fresh, null) with
            {
                Leaving = leaving ? Chase(meeting, Content.GetFacility(meeting.Facility), Zero, [], false) : null,
            };
        }

        // A mandatory race blocks other paths — nothing lists beside it.
        for (var i = 0; i < Rules.Facilities.Length && !mandatory; i++)
        {
            var facility = Rules.Facilities[i];
            var level = FacilityLevel(i);
            var trained = facility.Levels[level - 1];
            var picking = spots.Where(s => s.Facility == facility.Key).ToArray();
            var sp = facility.SkillPoints + picking.Count(s => s.Hint) * Content.Partners.Hint.SkillPoints +
                picking.Sum(s => _cards[s.Index].Sum("sp"));

            // Only the facility the current visitor sits at carries the wild bonus and chase.
            var here = current?.Item1.Facility == facility.Key;
            var gains = Gains(trained.Gains, picking, here);
            var failPercent = FailPercent(facility);
            var guarded = Guarded(failPercent, picking);
            var energy = Lighter(trained.Energy, picking);
            var option = WithLevel(new OptionPreview(CareerAction.Train(facility.Key), CareerShown.Shown(facility),
                gains, energy, guarded, sp, level, picking), Content.Levels.Gains.Train, gains);

            if (picking.Any(s => s.BondTraining))
            {
                // BondGains are what bond training adds over the same training without it.
                var plain = Gains(trained.Gains, picking, here, true, false);
                option = option with
                {
                    BondMultiplier = PartnerRules.MultiplierH(picking.Where(s => s.BondTraining).Select(s => s.BondBonusH)),
                    BondGains = new StatBlock(gains[0] - plain[0], gains[1] - plain[1], gains[2] - plain[2], gains[3] - plain[3], gains[4] - plain[4]),
                };
            }
            if (picking.Length > 0)
            {
                // A kick is a stat gain the decked cards set off without being trained.
                var kick = new int[5];
                foreach (var spot in picking) for (var s = 0; s < 5; s++) kick[s] += _cards[spot.Index].Sum("kick", (Stat)s);
                var mood = picking.Sum(s => _cards[s.Index].Sum("mood"));
                // The mood's training bonus is the difference to the same gains without it.
                var trainMood = mood != 0 ? Gains(trained.Gains, picking, here, moodBoost: false) : gains;
                var cards = new SessionCards(new StatBlock(kick[0], kick[1], kick[2], kick[3], kick[4]),
                    new StatBlock(gains[0] - trainMood[0], gains[1] - trainMood[1], gains[2] - trainMood[2], gains[3] - trainMood[3], gains[4] - trainMood[4]), mood,
                    failPercent - guarded, energy - trained.Energy,
                    picking.Sum(s => _cards[s.Index].Sum("sp")),
                    picking.Where(s => s.Hint).Sum(s => s.HintLevels - 1));
                // The card summary is kept only when it holds something.
                if (cards.Any) option = option with { Cards = cards };
            }
            if (picking.Any(s => s.Leans))
            {
                var plain = Gains(trained.Gains, picking, here, false);
                option = option with { Lean = new StatBlock(gains[0] - plain[0], gains[1] - plain[1], gains[2] - plain[2], gains[3] - plain[3], gains[4] - plain[4]) };
            }

            if (here)
            {
                // This relies on wild being set whenever a current sighting exists, and here is
                // only true in that case.
                wild = wild! with { Chase = Chase(current!.Value.Item1, facility, gains, picking, true) };
                option = option with { Wild = wild };
            }
            options.Add(option);
        }

        if (!mandatory)
        {
            // A day off, always on offer: rest and picnic.
            var r = Rules.Rest;
            // Rest shows the energy paired with the heaviest weight, the likeliest outcome. On a
            // tie, IndexOf takes the first one.
            var energy = r.Energy[Array.IndexOf(r.Weights, r.Weights.Max())];
            options.Add(WithLevel(new OptionPreview(CareerAction.Rest, CareerText.Get("turn.option.rest"),
                Zero, energy, 0, 0, 0, []), Content.Levels.Gains.Rest, Zero));

            options.Add(WithLevel(new OptionPreview(CareerAction.Picnic, CareerText.Get("turn.option.picnic"),
                Zero, Rules.Picnic.Energy, 0, 0, 0, []), Content.Levels.Gains.Picnic, Zero));

            // A clinic day, offered only while she wears a condition.
            var center = Rules.Center;
            // The clinic is offered only when a center exists and a condition is worn.
            if (center != null && WorstCondition() is { } worst)
                options.Add(WithLevel(new OptionPreview(CareerAction.Center, CareerShown.ShownCenter(Content),
                    Zero, center.Energy, 0, 0, 0, [], null, 0, 0, null, worst.Key), Content.Levels.Gains.Center, Zero));
        }

        // Every scheduled race that's on offer, or listed as closed with what opens it.
        var listed = new List<(OptionPreview, int)>();
        var closed = new List<ClosedRace>();
        for (var i = 0; i < races.Count; i++)
        {
            // A mandatory race removes the other paths — nothing lists beside it.
            if (mandatory && !races[i].TakesTurn) continue;
            // Lists is checked before Gate, so a maiden race already outgrown never shows as
            // closed either.
            if (!Lists(races[i])) continue; // the tier's maiden window: a life that's won one doesn't list it again
            if (Gate(races[i]) is { } gate)
            {
                closed.Add(Closed(races[i], gate));
                continue;
            }
            // This filter runs after the gate, so closed races still appear in Closed even while
            // one race is being answered.
            if (onlyRace != null && races[i].Key != onlyRace) continue; // answering one race: its options, nothing else's
            var day = BuildRace(State.Turn, i, style: null, held: null, moves: null).Item2;
            listed.Add((new OptionPreview(CareerAction.Race(races[i].Key), CareerShown.Shown(races[i]),
                Zero, Content.Scenario.Energy, 0, 0, 0, [], day, 0, State.Level), i));
        }
        // The races list in RaceOrder's order, not the file's.
        options.AddRange(listed.OrderBy(x => x, RaceOrder).Select(x => x.Item1));
        return new TurnPreview(State.Turn, Date(State.Turn), IsCamp(State.Turn), options, spots, PendingEvolution, Progress, PendingEvent)
            { Wild = wild, Closed = new ValueList<ClosedRace>(closed.ToArray()) };
    }

    /// <summary>Whether she has won any race this career.</summary>
    public bool HasWon => State.Races.Any(r => r.Placing == 1);

    /// <summary>A maiden tier's race lists only until she has won one; a race that takes the turn always lists.</summary>
    public bool Lists(CalendarRace race) => race.TakesTurn || !Content.Scenario.GetTier(race.Tier).Maiden || !HasWon;

    /// <summary>What keeps a race shut: a win still owed, or fans short of the race's (else its tier's) bar. Null when open.</summary>
    public RaceGate? Gate(CalendarRace race)
    {
        // A race that takes the turn is never gated.
        if (race.TakesTurn) return null;
        var gate = Content.Scenario.GetTier(race.Tier).Gate;
        // A race's own fan bar replaces its tier's, including an explicit zero.
        var fans = race.Fans ?? gate.Fans;
        // A missing win is reported before a fan shortfall, so a racer short on both sees only the
        // win. A fan bar of its own also demands a win first.
        if ((gate.Win || fans > 0) && !HasWon) return new RaceGate("win", 1, 0);
        if (fans > 0 && State.Fans < fans) return new RaceGate("fans", fans, State.Fans);
        return null;
    }

    private ClosedRace Closed(CalendarRace race, RaceGate gate)
    {
        var tier = Content.Scenario.GetTier(race.Tier);
        var course = Pack.GetCourse(race.Course);
        return new ClosedRace(race, tier, course, Content.Venue(course), TerrainOf(course), DistanceOf(course),
            CardEffects.Boost(tier.For(1).Fans, DeckEffect("fans") + PayPercent(race)), gate);
    }

    /// <summary>An option with the EXP it earns, the level that brings, and the evolution a level-up would make due.</summary>
    private OptionPreview WithLevel(OptionPreview option, int exp, StatBlock gains)
    {
        var level = Content.Levels.LevelFor(State.Exp + exp);
        string? evolves = null;
        if (level > State.Level)
        {
            var stats = new int[5];
            // Stats are taken after capping so the evolution check sees what the stats would
            // actually be after this option.
            for (var i = 0; i < 5; i++) stats[i] = Capped(i, gains[i]);
            evolves = Due(level, new StatBlock(stats[0], stats[1], stats[2], stats[3], stats[4]), State.Turn)?.Item1;
        }
        return option with { Exp = exp, RacerLevel = level, Evolves = evolves };
    }

    /// <summary>A stat after a gain, held under its cap and never below where it is.</summary>
    private int Capped(int i, int gain)
        => Math.Max(State.Stats[i], Math.Min(_caps[i], State.Stats[i] + gain));

    public RaceSetup BuildRaceSetup(string key, RunningStyle? style = null, string? item = null, IReadOnlyList<string>? moves = null)
        => BuildRace(State.Turn, RaceIndex(key), style, item, moves).Item1;

    public RacePreview PreviewRace(string key, RunningStyle? style = null, string? item = null, IReadOnlyList<string>? moves = null)
        => BuildRace(State.Turn, RaceIndex(key), style, item, moves).Item2;

    public RaceSetup BuildRaceSetup(CalendarRace race, RunningStyle? style = null)
    {
        // A past race is refused, while a future turn's race can be set up in advance.
        if (race.Turn < State.Turn) throw new ArgumentException($"{race.Name} was on turn {race.Turn}; this is turn {State.Turn}.", nameof(race));
        var races = Content.RacesOn(race.Turn);
        for (var i = 0; i < races.Count; i++)
            if (races[i].Key == race.Key) return BuildRace(race.Turn, i, style, null, null).Item1;
        throw new ArgumentException($"No race '{race.Key}' on turn {race.Turn}.", nameof(race));
    }
}
