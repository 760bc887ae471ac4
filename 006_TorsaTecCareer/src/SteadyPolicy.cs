using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// A steady career policy. It trains where the capped, weighted stat gain is best, runs the races it is
/// favoured in, and rests or picnics when the day is not worth the risk. Events, cards, stones and skills are
/// priced in the same units as a training turn.
/// </summary>
public sealed class SteadyPolicy : ICareerPolicy
{
    /// <summary>The stream offset the loadout seed is derived with, per turn.</summary>
    public const ulong LoadoutStream = 130000UL;

    /// <summary>How much each stat is worth, in stat order.</summary>
    public int[] Weights { get; init; } = { 100, 100, 100, 100, 100 };

    /// <summary>The highest failure chance a training option may carry and still be taken.</summary>
    public int MaxFail { get; init; } = 15;

    /// <summary>What a partner still below the bond training threshold is worth, over the whole career.</summary>
    public int BondValue { get; init; } = 1000;

    /// <summary>What one hint level is worth.</summary>
    public int HintValue { get; init; } = 200;

    /// <summary>The worst favourite rank a race may have and still be run.</summary>
    public int MaxFavourite { get; init; } = 3;

    /// <summary>The worth of a skill point.</summary>
    public int SkillPointValue { get; init; } = 10;

    /// <summary>
    /// The percentage of the best failure-free training value that the chosen training has to reach. Below it,
    /// she rests.
    /// </summary>
    public int RestUnder { get; init; } = 50;

    /// <summary>The worth of one point of healing in an active skill.</summary>
    public int HealWorth { get; init; } = 20;

    /// <summary>How many seconds a passive skill counts as running.</summary>
    public int PassiveSeconds { get; init; } = 100;

    /// <summary>The worth of each point of drain a passive stays under 100.</summary>
    public int SavedWorth { get; init; } = 40;

    /// <summary>
    /// How far under the cap a weighted stat has to be before staying in the current forme still leaves room
    /// to train it.
    /// </summary>
    public int CapRoom { get; init; } = 150;

    /// <summary>The percentage by which the evolved growth has to beat the current growth before staying is given up.</summary>
    public int GrowthEdge { get; init; } = 3;

    /// <summary>The worth of an energy point, in the same units as a stat.</summary>
    public int EnergyWorth { get; init; } = 80;

    /// <summary>The worth of a whole mood step over the career, scaled by the turns left.</summary>
    public int MoodWorth { get; init; } = 6000;

    /// <summary>The worth of a condition the scenario grades good.</summary>
    public int GoodCondition { get; init; } = 2500;

    /// <summary>The worth of a condition the scenario grades bad, and the cost of an event that gives one.</summary>
    public int BadCondition { get; init; } = 4000;

    /// <summary>The worth of an evolution that pays over staying. It is also the cost of one that does not.</summary>
    public int EvolveWorth { get; init; } = 6000;

    /// <summary>The worth of an evolution item from an event when no stone is on hand and staying pays.</summary>
    public int StoneWorth { get; init; } = 3000;

    /// <summary>
    /// The worth of a move an event teaches. It is a quarter of this when she already knows a move of the same
    /// family.
    /// </summary>
    public int TeachWorth { get; init; } = 4000;

    /// <summary>The worth of a catch, by rarity.</summary>
    public Dictionary<string, int> CatchWorth { get; init; } = new()
    {
        ["common"] = 600, ["uncommon"] = 1200, ["rare"] = 2500,
    };

    /// <summary>The worth of a shiny catch.</summary>
    public int ShinyWorth { get; init; } = 5000;

    /// <summary>The worth of a catch at a lure.</summary>
    public int LureWorth { get; init; } = 5000;

    /// <summary>
    /// The percentage of the best skill value in the shop that the best buyable skill has to reach. Below it,
    /// the points are saved.
    /// </summary>
    public int SaveFor { get; init; } = 75;

    /// <summary>How many turns a partner card's training effects are counted once in.</summary>
    public int CardSessionsEvery { get; init; } = 3;

    public string Name => "steady";

    /// <summary>Runs a race only when she is favoured enough and it puts her mood at no risk.</summary>
    public bool WouldRun(RacePreview r) => r.Favourite <= MaxFavourite && r.MoodRisk == 0;

    /// <summary>
    /// The share of the races ahead, in thousandths, whose course the skill's conditions fit for this style.
    /// The share is scaled by how often the skill's weather comes up in the scenario.
    /// </summary>
    public static int FitShare(CareerRun run, SkillInfo s, RunningStyle style)
    {
        // Races are taken over the whole calendar once the run is over, and from this turn on
        // otherwise. With no race left the share is zero, so the skill is worth nothing.
        var races = RacesAhead(run, run.Species, run.IsOver);
        if (races.Length == 0)
        {
            return 0;
        }
        // The weather share is in thousandths of all weather weights. With weights 2, 1, 1 the
        // first weather gives 2 * 1000 / 4 = 500. A skill with no weather, or a weather name that
        // does not parse, counts as 1000.
        var w = run.Content.Scenario.Field.Weather;
        var when = s.Weather is not null && Enum.TryParse<Weather>(s.Weather, true, out var wx)
            ? w[(int)wx] * 1000 / Math.Max(1, w.Sum()) : 1000;
        var fits = races.Count(r => SkillTriggers.Fits(s, style, run.Pack.GetCourse(r.Course)));
        // The result stays in thousandths. With 3 fitting races out of 4 and a share of 500 it is
        // 3 * 500 / 4 = 375.
        return fits * when / races.Length;
    }

    /// <summary>
    /// The skill to buy this turn, if any. It is the affordable skill with the best value per point, fitted to
    /// the race this turn is for. Without a preview, it is fitted to the style of the final race. Nothing is
    /// bought while the best buyable skill is worth less than SaveFor percent of the best one in the shop.
    /// </summary>
    public string? NextBuy(CareerRun run, TurnPreview preview)
    {
        if (!run.Content.Scenario.Rules.Skills)
        {
            return null;
        }
        RacePreview? race = null;
        // Choose is run again here so the skill fits the action this turn will take. When a
        // preview exists and that action is not a race, nothing is bought this turn.
        if (preview is not null && (race = preview.For(Choose(run, preview)).Race) is null)
        {
            return null;
        }
        // The style of the race this turn carries, or of the final race when there is no preview.
        var style = race?.Style ?? run.FinalEntry(run.Content.Scenario.Races[^1].Course).Style;

        var shop = run.Shop();
        ShopSkill? best = null;
        // This starts at zero, so a skill whose value is zero or negative is never picked.
        var bestValue = 0L;
        var bestInHand = 0L;
        foreach (var s in shop.Where(i => i.Usable && !i.Learned))
        {
            // When there is a race, the skill has to fit it.
            if (race is not null && !SkillTriggers.Fits(s.Skill, style, race.Course, race.Weather))
            {
                continue;
            }
            // This is value per point of price in thousandths of fit. It is widened to long
            // because value times share can pass the int range. A price of zero is treated as one.
            var value = (long)SkillValue(run, s.Skill) * FitShare(run, s.Skill, style) / Math.Max(1, s.Price);
            // This tracks the best usable skill whether or not it is affordable, so saving up can
            // be weighed against buying now.
            bestInHand = Math.Max(bestInHand, value);
            if (s.CanBuy && value > bestValue)
            {
                (best, bestValue) = (s, value);
            }
        }
        // The save-up check applies only with a preview. With SaveFor 75, a best buyable of 70
        // against 100 in the shop saves the points, because 7000 < 7500.
        if (best is null || (preview is not null && bestValue * 100 < bestInHand * SaveFor))
        {
            return null;
        }
        return best.Key;
    }

    /// <summary>
    /// What adding the skill is worth. Active skills are discounted by her ready chance. Passives are always on.
    /// An upgrade counts only what it adds over the skill it replaces.
    /// </summary>
    public int SkillValue(CareerRun run, SkillInfo s)
    {
        // Stat index 4 sets the ready chance. It is taken as a percentage, since Raw divides by
        // 100.
        var ready = SkillTriggers.ReadyChance(run.State.Stats[4]);
        var value = Raw(s);
        // A rank there is instead of - the girl holds the unranked skill, not both.
        if (s.Upgrades is not null && run.State.Skills.Contains(s.Upgrades) && run.Pack.Skills.TryGetValue(s.Upgrades, out var under))
        {
            value -= Raw(under);
        }
        // An upgrade worth less than what it replaces is floored at zero rather than going
        // negative.
        return Math.Max(0, value);

        int Raw(SkillInfo x)
            // No ready factor - a passive is on, not ready.
            => x.Passive
                ? x.Speed * PassiveSeconds * x.PassiveThirds / 3 + (100 - x.Drain) * SavedWorth
                : ((x.Speed + x.Slow) * x.Seconds + x.Heal * HealWorth - Math.Max(0, x.Drain - 100) * x.Seconds)
                    * Math.Max(1, x.Uses) * ready / 100;
    }

    /// <summary>Cancels an evolution when staying in the current forme is the better path.</summary>
    public bool CancelsEvolution(CareerRun run, EvolutionOffer offer)
        => !run.IsOver && Stays(run, offer.From, offer.To, offer.CapsIfCancelled, offer.GrowthIfCancelled, offer.Growth);

    /// <summary>Retries whenever the race was missed.</summary>
    public bool Retries(CareerRun run, RetryOffer offer) => offer.Missed;

    /// <summary>
    /// The stone whose forme is worth most, leaving out any that staying is better than. The forme is weighed by
    /// its growth, or by its stat jump once the run is over.
    /// </summary>
    public string? UsesStone(CareerRun run)
    {
        string? stone = null;
        // This starts at the minimum, so any stone that is not ruled out by staying can win, even
        // one with a negative weighted score.
        var picked = long.MinValue;
        foreach (var o in run.Stones)
        {
            // The stats after using the stone.
            var stats = Enumerable.Range(0, 5).Select(i => run.State.Stats[i] + (o.Jump?[i] ?? 0)).ToArray();
            // The stay test uses the stats after the stone's jump, so a jump that eats up cap room
            // favours evolving.
            if (!run.IsOver && Stays(run, o.From, o.To, o.CapsNow, o.GrowthNow, o.Growth, stats))
            {
                continue;
            }
            var weighted = run.IsOver
                ? Enumerable.Range(0, 5).Sum(i => (long)Weights[i] * (o.Jump?[i] ?? 0))
                : Enumerable.Range(0, 5).Sum(i => (long)Weights[i] * (100 + o.Growth[i]));
            if (weighted > picked)
            {
                (stone, picked) = (o.Item, weighted);
            }
        }
        return stone;
    }

    /// <summary>Uses the first TM that can be used.</summary>
    public string? UsesTm(CareerRun run) => run.Tms.FirstOrDefault(t => t.CanUse)?.Item;

    /// <summary>
    /// Whether staying in the current forme is better. Every weighted stat must have room under the staying cap.
    /// The staying growth must be within GrowthEdge percent of the evolved growth. And the current forme must
    /// fit the races ahead at least as well.
    /// </summary>
    private bool Stays(CareerRun run, string from, string to, IReadOnlyList<int> capsIfStaying, IReadOnlyList<int> growthIfStaying, IReadOnlyList<int> growthIfEvolving, IReadOnlyList<int>? stats = null)
    {
        stats ??= run.State.Stats;
        for (var i = 0; i < 5; i++)
        {
            // A stat with zero weight never blocks staying. One weighted stat closer than CapRoom
            // to its cap means evolving.
            if (Weights[i] > 0 && capsIfStaying[i] - stats[i] < CapRoom)
            {
                return false;
            }
        }
        // Evolving needs at least the staying growth plus GrowthEdge percent. With GrowthEdge 3, a
        // weighted evolved growth of 102 against a staying 100 is not enough, since 10200 <
        // 10300.
        if (Weighted(growthIfEvolving) * 100L >= Weighted(growthIfStaying) * (100 + GrowthEdge))
        {
            return false;
        }
        // Ties in race fit go to staying.
        return RaceFit(run, from) >= RaceFit(run, to);
    }

    /// <summary>
    /// Each growth is a percent over base, so 100 + growth is the multiplier. A growth of 10 weighs
    /// 110.
    /// </summary>
    private long Weighted(IReadOnlyList<int> growth) => Enumerable.Range(0, 5).Sum(i => (long)Weights[i] * (100 + growth[i]));

    /// <summary>The choice whose outcomes, weighted by their chances, are worth most.</summary>
    public int AnswerEvent(CareerRun run, EventOffer offer)
    {
        var answer = 0;
        // This starts at the minimum, so some choice is always picked, even when every one loses.
        // With no choices, answer 0 is returned.
        var best = long.MinValue;
        foreach (var choice in offer.Choices)
        {
            // The chances are summed as raw weights and never divided, so only the order among
            // choices counts.
            var worth = choice.Outcomes.Sum(o => (long)o.Chance * OutcomeValue(run, offer, o));
            if (worth > best)
            {
                (answer, best) = (choice.Index, worth);
            }
        }
        return answer;
    }

    /// <summary>
    /// What one event outcome is worth, measured the way training is. It counts stats clamped at her caps,
    /// energy, mood, skill points and hints. It also counts bonds, conditions, evolutions, the partner's card,
    /// taught moves and evolution items.
    /// </summary>
    public int OutcomeValue(CareerRun run, EventOffer offer, EventOutcomeView o)
    {
        var state = run.State;
        var turns = run.Content.Rules.Turns;
        var left = Math.Max(0, turns - state.Turn);
        long before = 0;
        for (var i = 0; i < 5; i++)
        {
            var have = state.Stats[i];
            var gain = o.Stats[i] + o.PartnerBoost[i];
            // Gains are capped at the cap room, but losses count in full. Each point is worth more
            // at low stats: with weight 100 at stat 200 it is 100 * 1000 / 500 = 200.
            before += (gain > 0 ? Math.Min(gain, Math.Max(0, run.Caps[i] - have)) : gain) * Weights[i] * 1000 / (have + 300);
        }
        // Energy is clamped between empty and the maximum, so overflow or a loss below zero counts
        // nothing.
        before += (o.Energy > 0 ? Math.Min(o.Energy, state.EnergyMax - state.Energy) : Math.Max(o.Energy, -state.Energy)) * EnergyWorth;
        // Mood is kept in 0..4. Only the steps actually moved count, scaled by the share of turns
        // left.
        var mood = Math.Clamp((int)state.Mood + o.Mood, 0, 4) - (int)state.Mood;
        before += (long)mood * MoodWorth * left / turns;
        before += o.SkillPoints * SkillPointValue + o.Hint * HintValue;
        before += o.Story.Sum(h => h.Levels) * HintValue;
        // Bond counts only for partners still below the training threshold.
        var bond = run.Content.Partners.Bond;
        // Partner -1 means no partner and is worth nothing. A partner already at the threshold
        // adds nothing.
        long Bond(int gauge, int partner) => partner < 0 || state.Bonds[partner] >= bond.BondTrainingAt
            ? 0
            : (long)gauge * BondValue / bond.PerSession * left / turns;
        before += Bond(o.Bond, offer.Speaker.Partner);
        for (var i = 0; i < state.Bonds.Length; i++)
        {
            before += Bond(o.BondAll, i);
        }
        var events = run.Content.Events;
        // A condition key that is not found counts as bad. Adding it costs BadCondition, and
        // curing it gains BadCondition.
        before += o.Adds.Sum(k => events.Condition(k)?.Good == true ? GoodCondition : -BadCondition);
        before += o.Cures.Sum(k => events.Condition(k)?.Good == true ? -GoodCondition : BadCondition);
        if (o.Evolves is not null)
        {
            var (_, grown) = run.Ranked(run.Pack.GetSpecies(o.Evolves));
            // An evolution event is worth plus or minus EvolveWorth by the same stay test that
            // cancels evolutions.
            before += Stays(run, state.Species, o.Evolves, run.Caps, run.Growth, grown) ? -EvolveWorth : EvolveWorth;
        }
        if (o.PartnerEvolves is not null || o.PartnerStays)
        {
            // The partner's card changes with the answer, so the difference in what it is worth counts.
            var speaker = offer.Speaker.Partner;
            var keep = run.PartnerCard(speaker);
            var given = run.PartnerCardAs(speaker, o.PartnerEvolves ?? run.Partner(speaker).Key, o.PartnerStays);
            before += CardWorth(run, given) - CardWorth(run, keep);
        }
        if (o.Teaches is not null)
        {
            var taught = run.Pack.Moves.FirstOrDefault(m => m.Key == o.Teaches);
            if (taught is not null)
            {
                before += run.LearnedMoves.Any(k => run.Pack.GetMove(k).Family == taught.Family) ? TeachWorth / 4 : TeachWorth;
            }
        }
        // An item that evolves her is weighed with the same comparison as an evolution, at the stats after the jump.
        if (o.Item is not null && o.ItemEvolves is not null)
        {
            var grown = run.Pack.GetSpecies(o.ItemEvolves);
            var (_, hg) = run.Ranked(grown);
            var jump = run.EvolutionJump(run.Species, grown);
            var at = Enumerable.Range(0, 5).Select(i => state.Stats[i] + jump[i]).ToArray();
            var carry = run.IsOver || !Stays(run, state.Species, o.ItemEvolves, run.Caps, run.Growth, hg, at);
            // When staying pays, the item is worth StoneWorth only when no stone is on hand, and
            // zero otherwise.
            before += carry ? EvolveWorth : run.Stones.Count == 0 ? StoneWorth : 0;
        }
        // The sum is kept in long and clamped, so a large event cannot wrap the int result.
        return (int)Math.Clamp(before, int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// What a partner card is worth for the rest of the career. It counts stat kicks, training, light, skill
    /// points, hints and bond share on the sessions left. It also counts event, fan and race bonuses on every
    /// turn left.
    /// </summary>
    public long CardWorth(CareerRun run, CardView card)
    {
        var state = run.State;
        var left = Math.Max(0, run.Content.Rules.Turns - state.Turn);
        long mean = 0;
        long worth = 0;
        for (var i = 0; i < 5; i++)
        {
            // This uses the same diminishing per-stat worth as training. Its mean over the five
            // stats prices the card's general training bonus.
            var per = Weights[i] * 1000L / (state.Stats[i] + 300);
            mean += per;
            worth += card.Sum("kick", (Stat)i) * per;
        }
        mean /= 5;
        worth += mean * 12 * card.TrainingH / 10000;
        worth += card.Sum("light") * 20L / 100 * EnergyWorth;
        worth += (long)card.Sum("sp") * SkillPointValue;
        worth += (long)card.Sum("hintRate") * HintValue / 500 + (long)card.Sum("hintDepth") * HintValue / 5;
        worth += (long)card.Sum("bondShare") * BondValue / Math.Max(1, run.Content.Partners.Bond.PerSession) * left / Math.Max(1, run.Content.Rules.Turns);
        var perTurn = (card.Sum("evRec") + card.Sum("events") + card.Sum("fans") + card.Sum("race")) * 3L;
        // Session effects count once per CardSessionsEvery turns left. The per-turn bonuses count
        // on every turn left.
        return worth * left / Math.Max(1, CardSessionsEvery) + perTurn * left;
    }

    /// <summary>How well a species fits all the races of the scenario: 100 less its unfitness, per race.</summary>
    public static int RaceFit(CareerRun run, string species)
    {
        var s = run.Pack.GetSpecies(species);
        return RacesAhead(run, s).Sum(r => 100 - Unfit(run, s, r));
    }

    private static int Unfit(CareerRun run, Species s, CalendarRace r)
    {
        var rating = run.Content.Scenario.Rating;
        var course = run.Pack.GetCourse(r.Course);
        return rating.Terrain * (int)run.TerrainOf(s, course) + rating.Distance * (int)run.DistanceOf(s, course);
    }

    /// <summary>
    /// One race per turn, skipping maiden tiers. It covers the races from this turn on, or all of them. A race
    /// that takes the turn is chosen first, and otherwise the one the species fits best.
    /// </summary>
    public static CalendarRace[] RacesAhead(CareerRun run, Species s, bool all = false)
    {
        var scenario = run.Content.Scenario;
        return scenario.Races
            .Where(r => (all || r.Turn >= run.State.Turn) && !scenario.GetTier(r.Tier).Maiden)
            .GroupBy(r => r.Turn)
            .Select(turn => turn.FirstOrDefault(r => r.TakesTurn) ?? turn.OrderBy(r => Unfit(run, s, r)).First())
            .ToArray();
    }

    /// <summary>
    /// The action for the turn. A race that takes the turn is run. A bad condition goes to the center. A low
    /// mood is picnicked. Otherwise the best race or training is taken, unless the training is too far below
    /// what it would be without the failure risk.
    /// </summary>
    public CareerAction Choose(CareerRun run, TurnPreview preview)
    {
        var state = run.State;
        // A race that takes the turn overrides every other rule.
        var raw = preview.Options.FirstOrDefault(o => o.Race?.Race is { TakesTurn: true });
        if (raw is not null)
        {
            return raw.Action;
        }
        var center = preview.Options.Any(o => o.Action == CareerAction.Center);
        // The center is taken only when it is offered and a bad condition is active.
        if (center && run.Conditions.Any(c => !c.Good && c.Loaf > 0))
        {
            return CareerAction.Center;
        }
        if (state.Mood < Mood.Normal)
        {
            return CareerAction.Picnic;
        }
        OptionPreview? value = null;
        var bestValue = 0;
        var wouldBust = 0;
        foreach (var o in preview.Options)
        {
            if (o.Action.Kind != ActionKind.Train)
            {
                continue;
            }
            // The best value as if failure were free sets the bar for RestUnder. This counts even
            // options skipped for MaxFail.
            wouldBust = Math.Max(wouldBust, Value(run, o with { FailPercent = 0 }));
            if (o.FailPercent > MaxFail)
            {
                continue;
            }
            var v = Value(run, o);
            if (value is null || v > bestValue)
            {
                (value, bestValue) = (o, v);
            }
        }
        // A race she would run is taken when it is worth more than the best training.
        var race = preview.Options.Where(o => o.Race is { } r && WouldRun(r))
            .Select(o => (o, v: RaceValue(run, o.Race!))).OrderByDescending(t => t.v).FirstOrDefault();
        // A race must beat the best training strictly. With no safe training the bar is zero.
        if (race.o is not null && race.v > bestValue)
        {
            return race.o.Action;
        }
        // With RestUnder 50, a best training of 40 against a failure-free 100 is dropped for a
        // picnic, the center or a rest. The center is used whenever it is offered.
        return value is not null && !(bestValue * 100L < (long)wouldBust * RestUnder)
            ? value.Action
            : state.Mood < Mood.Normal
                ? CareerAction.Picnic
                : (center ? CareerAction.Center : CareerAction.Rest);
    }

    /// <summary>The course's moves, drawn from a seed derived from the run's start and the turn.</summary>
    public IReadOnlyList<string> EquipsMoves(CareerRun run, RacePreview race)
        => run.CourseMoves(race.Race.Key, null,
            Rng.Derive(run.Start.Seed, LoadoutStream + (ulong)run.State.Turn));

    /// <summary>
    /// The first herb she holds. She gets one only for a goal race whose fired-up forecast has rolled and has
    /// no ability.
    /// </summary>
    public string? HoldsItem(CareerRun run, RacePreview race)
    {
        var season = race.FiredUp;
        // A held item is given only for a goal race with a fired-up forecast that has rolled and
        // brings no ability.
        if (!race.Race.Goal || season is null || season.Rolled <= 0 || FiredUp.Ability(season) is not null)
        {
            return null;
        }
        return run.HeldItems.FirstOrDefault(k => FiredUp.IsHerb(run.Pack, k));
    }

    /// <summary>What the race pays at her favourite rank: skill points and stats clamped at her caps.</summary>
    public int RaceValue(CareerRun run, RacePreview race)
    {
        var reward = race.Reward(race.Favourite);
        var value = reward.SkillPoints * SkillPointValue;
        for (var i = 0; i < 5; i++)
        {
            var have = run.State.Stats[i];
            value += Math.Min(reward.Stats, Math.Max(0, run.Caps[i] - have)) * Weights[i] * 1000 / (have + 300);
        }
        return value;
    }

    /// <summary>
    /// What a training option is worth, discounted by its failure chance. It counts the stat gains clamped at
    /// her caps and the partners still below the bond training threshold. It also counts hints and the chance
    /// of a catch.
    /// </summary>
    public int Value(CareerRun run, OptionPreview o)
    {
        var before = 0;
        for (var i = 0; i < 5; i++)
        {
            var have = run.State.Stats[i];
            // A gain past the girl's cap is gone.
            before += Math.Min(o.Gains[i], Math.Max(0, run.Caps[i] - have)) * Weights[i] * 1000 / (have + 300);
        }
        var turns = run.Content.Rules.Turns;
        var left = Math.Max(0, turns - run.State.Turn);
        var bond = run.Content.Partners.Bond;
        before += o.Partners.Count(s => s.Bond < bond.BondTrainingAt) * BondValue * left / turns
            + o.Partners.Where(s => s.Hint).Sum(s => Math.Max(1, s.HintLevels)) * HintValue;
        if (o.Wild is { Chase: { } chase } wild)
        {
            // A catch is worth what it adds over the chance of the spot being left.
            var catching = wild.Shiny ? ShinyWorth : wild.Source == "lure" ? LureWorth : CatchWorth.GetValueOrDefault(wild.Rarity);
            before += catching * Math.Max(0, chase.Chance - (wild.Leaving?.Chance ?? 0)) / 100;
        }
        return before * (100 - o.FailPercent) / 100;
    }
}
