/*
 * Validates the career's loaded content and reports problems as readable messages. It covers the
 * event system, the wild outing rules, the haul (Eggs and bag) and the finds. Each public check
 * builds a fresh list of messages and returns it, so an empty list means that check found nothing.
 * The checks read shared CareerContent members such as Events, Rules, Partners, Cards, Evolutions,
 * WildRules, Wild, Scenario and HaulRules. Only CheckEvents and CheckWild take the ContentPack,
 * which they use to look up species. The checks don't depend on each other and can run in any
 * order.
 */
namespace TorsaTec.Career;

using TorsaTec.Sim;

public sealed partial class CareerContent
{
    /// <summary>
    /// Checks the event data in a fixed order: conditions, facility chains, line stories, timing
    /// settings, then lone events and their settings. Every event goes through the local
    /// CheckConditions. That function shares one problems list and one conditionKeys set across all
    /// calls, so anything EventCheck gathers in conditionKeys carries over from chains to line
    /// stories to lone events.
    /// </summary>
    public IReadOnlyList<string> CheckEvents(ContentPack pack)
    {
        // Declared up front because it is assigned inside the line story condition and then read
        // in that check's message.
        string? met;
        var problems = new List<string>();

        // The event system: the conditions, the actions, the chains and the line stories.
        var ev = Events;
        var conditionKeys = new HashSet<string>();
        // The set of known condition keys handed to EventCheck. A set drops duplicates, so the
        // duplicate-key check below compares against the array length instead.
        var conditions = ev.Conditions.Select(c => c.Key).ToHashSet();

        foreach (var c in ev.Conditions)
        {
            if (string.IsNullOrWhiteSpace(c.Name))
                problems.Add($"condition {c.Key}: no name");
            // All three values must fall within 0-100 inclusive. A condition with several bad
            // values still gets only one message.
            var badPct = c.WearOff is < 0 or > 100 || c.Loaf is < 0 or > 100 || c.EnergyChance is < 0 or > 100;
            if (badPct)
                problems.Add($"condition {c.Key}: a chance outside 0-100");
        }

        // For keys a, b, a there are 2 distinct keys against a length of 3, so one message is
        // added, without naming the key.
        if (ev.Conditions.Select(c => c.Key).Distinct().Count() != ev.Conditions.Length)
            problems.Add("a condition key is used twice");

        // The action names EventCheck accepts, passed in with every event check.
        string[] actions = ["train", "rest", "picnic", "race", "center"];

        // A facility chain: each step needs no less than the one before it and can be reached,
        // and only a line story step has an evolve version.
        foreach (var (facility, steps) in ev.Chains)
        {
            // An unknown facility is reported, but its steps are still checked.
            if (Rules.Facilities.All(f => f.Key != facility))
                problems.Add($"chains: unknown facility '{facility}'");
            for (var i = 0; i < steps.Length; i++)
            {
                CheckConditions(steps[i], true);
                // Neither Gauge nor BondLevel may drop from one step to the next. For example,
                // step 1 with gauge 40 followed by step 2 with gauge 30 is reported as "step 2
                // needs less than step 1", because messages number steps from 1.
                if (i > 0 && (steps[i].Gauge < steps[i - 1].Gauge || steps[i].BondLevel < steps[i - 1].BondLevel))
                    problems.Add($"chain {facility}: step {i + 1} needs less than step {i}");
                // A step asking for more than the partner maxima could never fire.
                if (steps[i].BondLevel > Partners.BondLevelMax || steps[i].Gauge > Partners.Bond.Max)
                    problems.Add($"chain {facility}: step {i + 1} can't be reached");
            }
            if (steps.Count(s => s.StoryChoice is not null) > 1)
                problems.Add($"chain {facility}: more than one story step");
            // Every facility chain step that has a Version gets its own message.
            foreach (var s in steps.Where(s => s.Version is not null))
                problems.Add($"chain {facility}: {s.Key}: only a line story step has an evolve version");
        }

        // The line stories: a species' own chain, shared by the forms of its line. Each evolve
        // version comes no earlier than the one before it or than its step's turn in lineTurns.
        foreach (var (line, steps) in ev.LineChains)
        {
            // An unknown species skips all further checks for that line, because `forms` and the
            // cards would be meaningless without it.
            if (pack.FindSpecies(line) is null)
            {
                problems.Add($"lineChains: unknown species '{line}'");
                continue;
            }
            // If an evolution leads into this species and its source form already belongs to a
            // line story, two stories would cover one line. `met` holds that other line's name for
            // the message.
            var earlier = Evolutions.Into(line);
            if (earlier is not null && (met = StoryLineOf(earlier.From)) is not null)
                problems.Add($"lineChains {line}: its line's earlier form {met} has the line story");
            // The line species plus every species whose story line is this line. These are the
            // only valid evolve targets and the only cards checked for branches.
            var forms = pack.Species.Where(s => s.Key == line || StoryLineOf(s.Key) == line).Select(s => s.Key).ToArray();

            // The largest FromTurn among earlier steps' versions, starting at 0.
            var turn = 0;
            for (var i = 0; i < steps.Length; i++)
            {
                CheckConditions(steps[i], true);
                if (i > 0 && (steps[i].Gauge < steps[i - 1].Gauge || steps[i].BondLevel < steps[i - 1].BondLevel))
                    problems.Add($"line story {line}: step {i + 1} needs less than step {i}");
                if (steps[i].BondLevel > Partners.BondLevelMax || steps[i].Gauge > Partners.Bond.Max)
                    problems.Add($"line story {line}: step {i + 1} can't be reached");

                var v = steps[i].Version;
                if (v is null) continue;
                // If step 1's version starts at turn 20 and step 3's at turn 15, step 3 is
                // reported.
                if (v.FromTurn < turn)
                    problems.Add($"line story {line}: step {i + 1}'s evolve version comes before the one before it");
                // A version also may not start before the configured turn for its 1-based step.
                if (v.FromTurn < ev.LineTurn(i + 1))
                    problems.Add($"line story {line}: step {i + 1}'s evolve version comes before lineTurns' turn {ev.LineTurn(i + 1)}");
                // Keeps the maximum, so a reported early version doesn't lower the bar for later
                // steps.
                turn = Math.Max(turn, v.FromTurn);

                // A choice that names a target outside the line's forms is reported. Choices
                // without a target are not checked here.
                foreach (var c in v.Choices.Where(c => c.Into is not null && !forms.Contains(c.Into)))
                    problems.Add($"line story {line}: {steps[i].Key}, '{c.Label}': '{c.Into}' isn't a next form of a form of the line");

                // A form whose card branches at this step needs exactly one choice into each of
                // the forms it branches into, and no choice that evolves without into.
                foreach (var form in forms)
                {
                    var card = Cards.For(form)?.Evolves;
                    // Only a card that branches into more than one form, at exactly this 1-based
                    // step, needs matching choices.
                    if (card is null || card.Into is null || card.Into.Length <= 1 || card.Step != i + 1) continue;
                    // If a card branches into A and B and the version has two choices into A and
                    // none into B, both A and B are reported.
                    foreach (var bad in card.Into.Where(f => v.Choices.Count(c => c.Into == f) != 1))
                        problems.Add($"line story {line}: {steps[i].Key}: {form}'s form {bad} needs exactly one choice");
                    // This check runs only when some form branches at this step.
                    if (v.Choices.Any(c => c.Evolves && c.Into is null))
                        problems.Add($"line story {line}: {steps[i].Key}: a branch's choice evolves without into");
                }
            }

            // A line story, like a chain, may hold at most one step with a StoryChoice.
            if (steps.Count(s => s.StoryChoice is not null) > 1)
                problems.Add($"line story {line}: more than one story step");
        }

        // The timing settings.
        for (var i = 0; i < ev.LineTurns.Length; i++)
            if (ev.LineTurns[i] < 0 || ev.LineTurns[i] > Rules.Turns || (i > 0 && ev.LineTurns[i] < ev.LineTurns[i - 1]))
                problems.Add($"lineTurns: step {i + 1}'s turn {ev.LineTurns[i]} is outside the career or before the step before it");
        // The story card rule: its levels can't be negative, its success chance must be 0-100, and
        // a second gold needs at least bond level 1.
        var storyRule = Partners.CardRule.StoryRule;
        if (storyRule.Gold < 0 || storyRule.White < 0 || storyRule.Fallback < 0 || storyRule.Success is < 0 or > 100 || storyRule.SecondGold < 1)
            problems.Add("partners.json cards.story: a negative level, a success chance outside 0-100 or a second gold before bond level 1");

        // The lone events, then the rates, the repeats and the friendship settings.
        foreach (var s in ev.Events)
            CheckConditions(s, false);
        // The partner and other event chances must each be 0-100.
        EventRates event_rates = ev.Rates;
        if (!(event_rates.Partner is >= 0 and <= 100) || !(event_rates.Other is >= 0 and <= 100))
            problems.Add("rates: a chance outside 0-100");
        if (ev.Repeats.Max < 0 || ev.Repeats.Cooldown < 0)
            problems.Add("repeats: a negative max or cooldown");
        // If Max is negative, every start fails this check.
        if (ev.Friendship.Start < 0 || ev.Friendship.Start > ev.Friendship.Max)
            problems.Add("friendship: the start is outside 0-max");

        return problems;

        // Builds a new EventCheck for each event, sharing the same list and sets. `chain` is true
        // for chain and line story steps and false for lone events.
        void CheckConditions(EventInfo e, bool chain) =>
            new EventCheck(this, pack, problems, conditionKeys, conditions, actions).CheckEvent(e, chain);
    }

    /// <summary>
    /// Checks the wild rules in order: the scenario region, every region's tables, visits, capture
    /// rates, tiers, balls, shiny odds, the first-wild window, friendship, and finally the balls
    /// named in race rewards. The local Table check runs on each region's facility tables first,
    /// then on each region's camp list.
    /// </summary>
    public IReadOnlyList<string> CheckWild(ContentPack pack)
    {
        var problems = new List<string>();
        var wild = WildRules;
        // Legendary species never count as playable. This set gates both table entries and capture
        // rates.
        var playable = pack.Species.Where(s => !s.Legendary).Select(s => s.Key).ToHashSet();
        WildTier[] tiers = wild.TierList;
        BallInfo[] balls = wild.BallList;

        // A scenario with no region skips this check.
        if (Scenario.Region is not null && !Wild.File.Regions.ContainsKey(Scenario.Region))
            problems.Add($"scenario region '{Scenario.Region}' isn't in wild.json");

        // The tables of each region: every species is playable, drawn, has levels that fit, a
        // known tier and a capture rate, and a table lists one species once.
        void Table(string where, WildEntry[] table)
        {
            foreach (var e in table)
            {
                var ev = $"wild {where} {e.Species}";
                if (!playable.Contains(e.Species))
                    problems.Add($"{ev}: not a playable roster species");
                if (e.Weight <= 0)
                    problems.Add($"{ev}: weight {e.Weight} is never drawn");
                if (e.Min < 1 || e.Max < e.Min)
                    problems.Add($"{ev}: levels {e.Min}-{e.Max} don't fit");
                // When no tiers are defined at all, rarity isn't checked.
                if (tiers.Length > 0 && tiers.All(t => t.Key != e.Rarity))
                    problems.Add($"{ev}: no tier '{e.Rarity}'");
                // A species with no capture rate, or one outside 1-255, fails this pattern.
                if (Wild.Capture(e.Species) is not (>= 1 and <= 255))
                    problems.Add($"{ev}: no capture rate");
            }
            // Duplicates are counted within one table only, so a species may appear in several
            // tables.
            if (table.GroupBy(e => e.Species).Any(g => g.Count() > 1))
                problems.Add($"wild {where}: a species is listed twice");
        }
        foreach (var (region, rules) in Wild.File.Regions)
        {
            foreach (var (facility, table) in rules.Facilities)
            {
                // A table under an unknown facility is still checked entry by entry.
                if (Rules.Facilities.All(f => f.Key != facility))
                    problems.Add($"wild {region}: unknown facility '{facility}'");
                Table($"{region} {facility}", table);
            }
        }
        // Camp lists are checked in a second pass, so all facility table messages come before camp
        // messages.
        foreach (var (region, rules) in Wild.File.Regions)
            Table($"{region} camp", rules.CampList);

        // The visits: a chance, a closeness and a status that fit, and a pool and tier that exist.
        VisitRules visits = wild.Visit;
        // A visit kind left unset is skipped. The others each get their own ranges checked.
        foreach (var (name, rule) in new[] { ("crowd", visits.Crowd), ("spotlight", visits.Spotlight), ("picnic", visits.Picnic), ("rest", visits.Rest) })
        {
            if (rule is null) continue;
            if (rule.Chance is < 0 or > 100) problems.Add($"wild visits {name}: chance {rule.Chance} is outside 0-100");
            if (rule.Closeness is < 1 or > 100) problems.Add($"wild visits {name}: closeness {rule.Closeness} is outside 1-100");
            if (rule.Status < 1) problems.Add($"wild visits {name}: status {rule.Status} must be at least 1");
            if (rule.Pool is not null && Rules.Facilities.All(f => f.Key != rule.Pool))
                problems.Add($"wild visits {name}: unknown pool facility '{rule.Pool}'");
            if (rule.Rarity is not null && wild.Tier(rule.Rarity) is null)
                problems.Add($"wild visits {name}: no tier '{rule.Rarity}'");
        }
        // Only picnic and rest visits need a pool, and only when their chance is above 0.
        if (visits.Picnic is { Chance: > 0, Pool: null }) problems.Add("wild visits picnic: no pool");
        if (visits.Rest is { Chance: > 0, Pool: null }) problems.Add("wild visits rest: no pool");

        // Capture rates are 1-255, and only for playable roster species.
        foreach (var (species, rate) in Wild.File.Capture)
            if (!playable.Contains(species) || rate is not (>= 1 and <= 255))
                problems.Add($"capture {species}: {rate} for a species that isn't playable, or outside 1-255");

        // The outing.
        if (wild.Chance is < 0 or > 100)
            problems.Add($"wild chance {wild.Chance} is outside 0-100");
        // With the outing on, the tier odds must add up to something. Two tiers at odds 0 are
        // reported.
        if (wild.Chance > 0 && tiers.Sum(t => t.Odds) <= 0)
            problems.Add("wild tiers: no odds");
        foreach (var t in tiers)
        {
            if (t.Odds < 0 || t.StayMin < 1 || t.StayMax < t.StayMin)
                problems.Add($"wild tier {t.Key}: odds or stay don't fit");
            if (t.Ball is not null && wild.Ball(t.Ball) is null)
                problems.Add($"wild tier {t.Key}: unknown ball '{t.Ball}'");
        }

        // The balls: one is unlimited (the Poke Ball), and none is weaker than the one before it.
        if (wild.Chance > 0 && !balls.Any(b => b.Unlimited))
            problems.Add("wild balls: none is unlimited (the Poke Ball)");
        // In list order each ball's Rate must be at least the previous one's. Rates 10, 20, 15
        // report the third ball.
        for (var i = 1; i < balls.Length; i++)
            if (balls[i].Rate < balls[i - 1].Rate)
                problems.Add($"wild balls: {balls[i].Name} is weaker than the one before");
        if (wild.ShinyOdds < 1) problems.Add("wild shinyOdds must be at least 1");
        if (wild.RareShinyOdds < 1) problems.Add("wild rareShinyOdds must be at least 1");
        var first = wild.First;
        // The first-wild window must start at turn 1 or later, not end before it starts, end
        // within the career's turns, and name a known tier if it names one.
        if (first is not null && (first.From is < 1 || first.To < first.From || first.To > Rules.Turns || (first.Tier is not null && wild.Tier(first.Tier) is null)))
            problems.Add($"wild first: turns {first.From}-{first.To} or tier '{first.Tier}' don't fit");
        var friends = wild.Friends;
        // A max below 1 or a negative perMiss is reported as one message.
        if (friends.Max < 1 || friends.PerMiss < 0)
            problems.Add("wild friendship: max or perMiss don't fit");

        // The balls the scenario's race tiers give as rewards.
        foreach (var tier in Scenario.Tiers)
            foreach (var reward in tier.Rewards)
                foreach (var ball in reward.Balls?.Keys ?? Enumerable.Empty<string>())
                    if (wild.Ball(ball) is null)
                        problems.Add($"{tier.Name} rewards up to {reward.UpTo}: unknown ball '{ball}'");

        return problems;
    }

    /// <summary>
    /// Checks the haul settings: Egg sessions, hint, box size, inherit chances, then the kept ball
    /// bag. It needs no ContentPack.
    /// </summary>
    public IReadOnlyList<string> CheckHaul()
    {
        var problems = new List<string>();
        var haul = HaulRules;

        // Eggs: an Egg needs at least one session to hatch, the hint isn't negative and the Egg
        // box keeps at least one; each inherit chance is 0-100.
        if (haul.Eggs.Sessions < 1)
            problems.Add($"haul.egg.sessions {haul.Eggs.Sessions}: an Egg needs at least one session to hatch");
        if (haul.Eggs.Hint < 0)
            problems.Add($"haul.egg.hint {haul.Eggs.Hint} is negative");
        if (haul.Eggs.Box < 1)
            problems.Add($"haul.egg.box {haul.Eggs.Box}: the Egg box keeps at least the Egg the last career left");
        EggInherit inherit = haul.Eggs.Inheritance;
        // Each inherit chance is checked on its own and named in its message.
        foreach (var (name, chance) in new[] { ("nature", inherit.Nature), ("everstone", inherit.Everstone), ("hidden", inherit.Hidden) })
            if (chance is not (>= 0 and <= 100))
                problems.Add($"haul.egg.inherit.{name} {chance} is outside 0-100");
        if (inherit.StarsBelow is < 0)
            problems.Add($"haul.egg.inherit.starsBelow {inherit.StarsBelow} is negative: a hatchling can't start above its parent");

        // The bag: the balls kept, each known and none of them unlimited.
        foreach (var (ball, quantity) in haul.Bag ?? new())
        {
            // An unknown ball and an unlimited ball are mutually exclusive reports. The quantity
            // is checked either way.
            BallInfo? found = WildRules.Ball(ball);
            if (found is null) problems.Add($"haul.bag: unknown ball '{ball}'");
            else if (found.Unlimited) problems.Add($"haul.bag: the {found.Name} is unlimited and needs no keeping");
            if (quantity < 0) problems.Add($"haul.bag: {ball} {quantity} is negative");
        }

        return problems;
    }

    /// <summary>
    /// Checks the finds rules: the miss and caught chances, the item list, the per-facility tables,
    /// table coverage when finds are on, and the haul item count.
    /// </summary>
    public IReadOnlyList<string> CheckFinds()
    {
        var problems = new List<string>();
        FindRules finds = WildRules.FindRule;

        if (finds.Miss is not (>= 0 and <= 100))
            problems.Add($"wild.finds.miss {finds.Miss} is outside 0-100");
        if (finds.Caught is not (>= 0 and <= 100))
            problems.Add($"wild.finds.caught {finds.Caught} is outside 0-100");

        FindItem[] itemList = finds.ItemList;
        // Only reports that some key repeats, without naming which one.
        if (itemList.Select(i => i.Key).Distinct().Count() != itemList.Length)
            problems.Add("wild.finds.items: a key is used twice");
        // Collects every item name that evolution conditions use, through the "item" and
        // "held-item" kinds. Other kinds give null, which OfType drops.
        HashSet<string> evolutionUses = Evolutions.All.SelectMany(e => e.Conditions).Select(c => c.Kind switch
        {
            "item" => c.Item,
            "held-item" => c.HeldItem,
            _ => null,
        }).OfType<string>().ToHashSet();
        foreach (FindItem item in itemList)
        {
            var where = $"wild.finds.items {item.Key}";
            if (!FindKinds.All.Contains(item.Kind))
                problems.Add($"{where}: unknown kind '{item.Kind}'");
            // An item helps if any of its three effects is nonzero. A berry must help and have no
            // negative effect, so Energy 10 with Mood -5 is reported.
            var helps = item.Energy != 0 || item.Mood != 0 || item.Friendship != 0;
            if (item.Kind == "berry" && !(helps && item.Energy >= 0 && item.Mood >= 0 && item.Friendship >= 0))
                problems.Add($"{where}: a berry must give energy, mood or friendship, and take none");
            if (FindKinds.Kept(item.Kind) && helps)
                problems.Add($"{where}: only a berry gives energy, mood or friendship");
            // A stone that no evolution in evolutions.json uses; skipped when there are no
            // evolutions at all.
            if (item.Kind == "stone" && Evolutions.All.Count > 0 && !evolutionUses.Contains(item.Key))
                problems.Add($"{where}: no evolution in evolutions.json uses it");
        }
        // At most one item of kind everstone may exist.
        if (itemList.Count(i => i.Kind == "everstone") > 1)
            problems.Add("wild.finds.items: more than one Everstone");

        // A missing Tables map counts as empty. The key "camp" is allowed besides facility keys.
        foreach (var (key, table) in finds.Tables ?? new Dictionary<string, FindEntry[]>())
        {
            if (key != "camp" && Rules.Facilities.All(f => f.Key != key))
                problems.Add($"wild.finds.tables: unknown facility '{key}'");
            foreach (FindEntry e in table)
            {
                if (finds.Item(e.Item) is null) problems.Add($"wild.finds.tables {key}: unknown item '{e.Item}'");
                // A weight below 1 could never be drawn.
                if (e.Weight < 1) problems.Add($"wild.finds.tables {key} {e.Item}: weight {e.Weight} is never drawn");
            }
            if (table.GroupBy(e => e.Item).Any(g => g.Count() > 1))
                problems.Add($"wild.finds.tables {key}: an item is listed twice");
        }
        // With finds on, every facility has a table.
        if (finds.On && Rules.Facilities.Any(f => finds.Table(f.Key).Length == 0))
            problems.Add("wild.finds.tables: a facility has no table");

        // The haul item count is checked here, alongside the finds.
        if (HaulRules.Items < 0) problems.Add($"haul.items {HaulRules.Items} is negative");
        return problems;
    }

}
