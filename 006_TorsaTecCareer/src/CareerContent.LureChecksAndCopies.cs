using System.Collections.Concurrent;
using TorsaTec.Sim;

namespace TorsaTec.Career;

// ==========================================================
//  CareerContent : everything a career needs beyond the sim.
//
//  This part checks the individual and lure rules and cuts
//  the copies a career runs by: one per evolution line with
//  line or own goals, one per difficulty ease, one per card
//  table, and the copies without the first-hour races or
//  without the aptitude grid. Copies are cached, so records
//  can hold theirs by object reference.
// ==========================================================
/// <summary>Everything a career needs beyond the sim: its rules, its tables and the copies cut from them.</summary>
public sealed partial class CareerContent
{
    /// <summary>Problems in the individual rules (natures, stars, hidden ability) and the partners' nature lean; empty when there are none.</summary>
    public IReadOnlyList<string> CheckIndividual()
    {
        var errors = new List<string>();
        var individual = Individual;
        var natures = individual.NatureList;
        // Both checks run even on an empty list, so an empty nature list reports only the count
        // error, while the neutral check below is skipped for it.
        if (natures.Length != 25) errors.Add($"individual.natures: {natures.Length} natures, not the games' 25");
        if (natures.Select(n => n.Key).Distinct().Count() != natures.Length) errors.Add("individual.natures: a key is used twice");
        foreach (var nature in natures.Where(n => n.Up.HasValue && n.Up == n.Down))
            errors.Add($"individual.natures: {nature.Name} raises and lowers {nature.Up}");
        foreach (var nature in natures.Where(n => n.Up.HasValue != n.Down.HasValue))
            errors.Add("individual.natures: " + nature.Name + " needs both a raise and a lower, or neither");
        // Neutral natures are checked as exactly 5, matching the 5 stats that each pair with
        // themselves out of 25.
        if (natures.Length != 0 && natures.Count(n => n.Neutral) != 5)
            errors.Add($"individual.natures: {natures.Count(n => n.Neutral)} neutral natures, not 5");
        // Only non-neutral natures are grouped, since every neutral nature has the same empty
        // raise and lower and would always clash.
        foreach (var pair in natures.Where(n => !n.Neutral).GroupBy(n => (n.Up, n.Down)).Where(g => g.Count() > 1))
            errors.Add($"individual.natures: {string.Join(" and ", pair.Select(n => n.Name))} both raise {pair.Key.Up} and lower {pair.Key.Down}");
        if (individual.NatureStep < 0) errors.Add($"individual.natureStep {individual.NatureStep} is negative");

        var stars = individual.StarRule;
        // The three-star floor and the missing-tier check below apply only when individual rules
        // are set, so a career without them isn't flagged.
        if (Rules.Individual is not null && stars.Max < 3) errors.Add($"individual.stars.max {stars.Max}: a catch rolls up to three stars");
        if (stars.Start < 0 || stars.Caps < 0) errors.Add("individual.stars: start and caps can't be negative");
        var bondTop = stars.BondTop ?? Array.Empty<int>();
        // An empty bondTop is allowed; a non-empty one needs a level for every star up to Max,
        // e.g. Max 5 needs at least 5 levels.
        if (bondTop.Length != 0 && bondTop.Length < stars.Max) errors.Add($"individual.stars.bondTop: {bondTop.Length} levels for {stars.Max} stars");
        for (var i = 0; i < bondTop.Length; i++)
        {
            if (bondTop[i] < 1 || bondTop[i] > Partners.BondLevelMax)
                errors.Add($"individual.stars.bondTop: {bondTop[i]} at {i + 1} stars is outside 1-{Partners.BondLevelMax}");
            if (i > 0 && bondTop[i] < bondTop[i - 1]) errors.Add($"individual.stars.bondTop: falls at {i + 1} stars");
        }
        foreach (var (tier, odds) in stars.Odds ?? new Dictionary<string, int[]>())
        {
            if (odds.Length != 3 || odds.Any(o => o < 0) || odds.Sum() <= 0)
                errors.Add("individual.stars.odds." + tier + ": needs three odds (one, two, three stars) that aren't negative");
            // The egg tier is allowed in odds though it isn't a wild tier.
            if (tier != "egg" && WildRules.Tier(tier) is null) errors.Add("individual.stars.odds: no wild tier '" + tier + "'");
        }
        if (Rules.Individual is not null)
        {
            foreach (var tier in WildRules.TierList.Where(t => stars.Odds?.ContainsKey(t.Key) != true))
                errors.Add("individual.stars.odds: no odds for the " + tier.Name + " tier");
        }
        if (individual.HiddenAbility is < 0 or > 100) errors.Add($"individual.hiddenAbility {individual.HiddenAbility} is outside 0-100");

        // With no partner levels the upper bound is 0, so any natureLean above 0 is reported.
        var lowest = Partners.Levels.Length == 0 ? 0 : Partners.Levels.Min(l => l.Training);
        if (Partners.NatureLean < 0 || Partners.NatureLean > lowest)
            errors.Add($"partners.json natureLean {Partners.NatureLean} is outside 0-{lowest} (the lowest training bonus)");
        return errors;
    }

    /// <summary>Problems in the lure rules, the wild fame shifts and the research tasks; empty when there are none.</summary>
    public IReadOnlyList<string> CheckLures(ContentPack pack)
    {
        var errors = new List<string>();
        var lures = Lures;
        foreach (var w in lures.WindowList)
        {
            if (w.From < 1 || w.To < w.From || w.To > Rules.Turns)
                errors.Add($"lures.windows {w.Label}: turns {w.From}-{w.To} don't fit the career's 1-{Rules.Turns}");
            if (string.IsNullOrWhiteSpace(w.Name) || string.IsNullOrWhiteSpace(w.Label))
                errors.Add($"lures.windows {w.From}-{w.To}: no name or label");
            // A window of turns 4-6 is three turns; three or more goal races in it leave no free
            // turn for it to use.
            if (Scenario.Goals.Count(g => g.Turn >= w.From && g.Turn <= w.To) >= w.To - w.From + 1)
                errors.Add("lures.windows " + w.Label + ": every turn is a goal race");
        }
        if (lures.FeaturedList.Length != 0 && !lures.WindowList.Any(w => w.Lure))
            errors.Add("lures: featured Pokemon but no window a Lure can use");
        if (lures.Rumor?.Tier is {} rumorTier)
        {
            if (WildRules.Tier(rumorTier) is null) errors.Add("lures.rumor: no wild tier '" + rumorTier + "'");
            if (!lures.WindowList.Any(w => w.Rumor)) errors.Add("lures.rumor: no window a rumor can use");
        }

        var region = WildRegion;
        foreach (var featured in lures.FeaturedList)
        {
            if (Rules.Facilities.All(x => x.Key != featured.Facility))
                errors.Add($"lures.featured {featured.Species}: unknown facility '{featured.Facility}'");
            else if (region is not null && region.For(featured.Facility).All(e => e.Species != featured.Species))
                errors.Add($"lures.featured {featured.Species}: not in the {featured.Facility}'s wild list");
            var species = pack.Species.FirstOrDefault(s => s.Key == featured.Species);
            if (species is null || species.Legendary) errors.Add("lures.featured " + featured.Species + ": not a playable species");
        }
        if (lures.FeaturedList.GroupBy(f => f.Species).Any(g => g.Count() > 1)) errors.Add("lures.featured: a species is listed twice");
        if (lures.FeaturedList.Length != 0 && lures.Offer < 1) errors.Add($"lures.offer {lures.Offer}: offers none");
        if (lures.Stay < 1) errors.Add($"lures.stay {lures.Stay}: a Lure's Pokemon stays at least a turn");
        if (lures.Closeness < 0) errors.Add($"lures.closeness {lures.Closeness} is negative");
        if (lures.Catch is < 0 or > 100) errors.Add($"lures.catch {lures.Catch} is outside 0-100");
        if (lures.Earns.Completed < 0) errors.Add($"lures.earn.completed {lures.Earns.Completed} is negative");
        var grade = lures.Earns.Grade;
        if (grade is not null && Rules.Grades.All(g => g.Grade != grade)) errors.Add("lures.earn.grade: no grade '" + grade + "'");

        var fame = WildRules.FameRule;
        if (fame.Steps > 0)
        {
            if (fame.Fans < 1) errors.Add($"wild.fame.fans {fame.Fans}: a step needs at least one fan");
            if (WildRules.TierList.Sum(t => t.Fame) != 0) errors.Add("wild.tiers: the fame shifts don't add up to 0");
            // Each tier's odds must stay non-negative at full fame, e.g. odds 10 with a shift of
            // -3 over 4 steps reaches -2 and is flagged.
            if (WildRules.TierList.Any(t => t.Odds + t.Fame * fame.Steps < 0)) errors.Add("wild.tiers: fame pushes a tier's odds below 0");
        }

        var balls = WildRules.BallList;
        foreach (var task in Research)
        {
            if (string.IsNullOrWhiteSpace(task.Key) || string.IsNullOrWhiteSpace(task.Text))
                errors.Add("research '" + task.Key + "': no key or text");
            if (task.Species < 0 || task.Featured < 0 || task.Shiny < 0 || task.Count < 0)
                errors.Add("research " + task.Key + ": a count below zero");
            // A task with only a facility counts as work only with a count above 0.
            if (task.Species == 0 && task.Featured == 0 && task.Shiny == 0 && (task.Facility is null || task.Count == 0))
                errors.Add("research " + task.Key + ": nothing to do");
            if (task.Facility is not null && Rules.Facilities.All(f => f.Key != task.Facility))
                errors.Add($"research {task.Key}: unknown facility '{task.Facility}'");
            else if (task.Facility is not null && region is not null
                     && region.For(task.Facility).Select(e => e.Species).Distinct().Count() < task.Count)
                errors.Add($"research {task.Key}: the {task.Facility}'s wild list has fewer than {task.Count} species");
            if (task.Featured > lures.FeaturedList.Length) errors.Add($"research {task.Key}: only {lures.FeaturedList.Length} featured Pokemon");
            if (task.Lures < 0) errors.Add("research " + task.Key + ": Lures below zero");
            if (task.Lures == 0 && task.BallList.Count == 0) errors.Add("research " + task.Key + ": pays nothing");
            foreach (var (key, count) in task.BallList)
            {
                var ball = balls.FirstOrDefault(b => b.Key == key);
                // Unlimited balls are rejected as rewards as well as unknown keys, since paying
                // out an unlimited ball adds nothing to the bag.
                if (ball is null || ball.Unlimited) errors.Add($"research {task.Key}: '{key}' isn't a ball the bag holds");
                if (count < 1) errors.Add($"research {task.Key}: {count} {key} balls");
            }
        }
        if (Research.GroupBy(t => t.Key).Any(g => g.Count() > 1)) errors.Add("research: a key is listed twice");
        return errors;
    }

    public static string FindDefaultDir(string start = null) => Path.Combine(Path.GetDirectoryName(ContentPack.FindDefaultDir(start)), "career");

    /// <summary>The copy this eased copy was cut from - null for a copy that isn't eased.</summary>
    private CareerContent EasedFrom { get; init; }

    /// <summary>This copy eased for a difficulty level, one copy per ease, win ease and first-career steps. A level that doesn't ease returns this copy; an eased copy eases from the one it was cut from.</summary>
    public CareerContent Eased(DifficultyLevel level, int first = 0, int weak = 0)
    {
        // An eased copy never eases itself: it hands off to the copy it was cut from, so easing
        // twice never stacks and the cache key stays one per copy.
        if (EasedFrom is {} root) return root.Eased(level, first, weak);
        first = Math.Max(0, first);
        // Weak steps only count alongside first-career steps; with first at 0 the weak count is
        // forced to 0 so (level, 0, 5) and (level, 0, 0) share one cached copy.
        weak = first > 0 ? Math.Max(0, weak) : 0;
        // A null level or one whose gentler form doesn't ease returns this copy itself, so callers
        // may compare by reference to tell whether easing happened.
        if (level is null || !level.Gentler(first + weak).Eases) return this;
        // The key uses the win ease falling back to the plain ease, so a level with no win ease
        // shares its copy with one whose win ease equals its ease.
        return _eased.GetOrAdd((level.Ease, level.EaseWin ?? level.Ease, first, weak), _ => new CareerContent
        {
            Rules = Rules, Partners = Partners, Evolutions = Evolutions, Events = Events, Wild = Wild,
            Tracks = Tracks, Courses = Courses, Cards = Cards,
            CardsV6 = CardsV6, CardsV9 = CardsV9, Titles = Titles, Coaches = Coaches,
            Line = Line, LineList = LineList, Base = Base ?? this, CardsOf = CardsOf,
            EasedFrom = this,
            Regions = Regions, Home = Home,
            Scenario = Scenario.EasedFor(level, first, weak),
        });
    }

    /// <summary>The goals a racer gets at one difficulty: its line's or own goals, eased for the named level (or the default one), with the first-career steps when <c>firstCareer</c> is set.</summary>
    public ScenarioRules GoalsFor(string species, string difficulty, bool firstCareer = false)
    {
        var content = ForRacer(species);
        var level = Scenario.Difficulty?.Get(difficulty) ?? Scenario.Difficulty?.DefaultLevel;
        return content.Eased(level, firstCareer ? Scenario.Difficulty?.FirstCareer ?? 0 : 0,
            firstCareer ? Scenario.Difficulty?.FirstCareerWeak ?? 0 : 0).Scenario;
    }

    private DifficultyLevel LevelOf(CareerStart start) => start.NoDifficulty ? null
        : Scenario.Difficulty?.Get(start.Difficulty) ?? (start.Difficulty is null ? Scenario.Difficulty?.DefaultLevel : null);

    // The first-career steps: 0 unless this is the first career and a difficulty applies.
    private (int, int) FirstOf(CareerStart start) => start.FirstCareer && !start.NoDifficulty && Scenario.Difficulty is {} d
        ? (d.FirstCareer, d.FirstCareerWeak) : (0, 0);

    /// <summary>The evolution line whose goals this copy carries - null on the root.</summary>
    public string Line { get; private init; }
    /// <summary>True for a copy carrying a line's line goals (rather than its own goals).</summary>
    public bool LineList { get; private init; }
    private CareerContent Base { get; init; }       // the root every copy hangs off - null on the root itself

    /// <summary>The copy a racer runs by: the root's data with its line's line goals, one copy per line, or else <see cref="ForOwnGoals"/>'s answer.</summary>
    public CareerContent ForRacer(string species)
    {
        // Copies always hang off the root, so calling this on a line or eased copy still cuts from
        // the root's data and lands in the root's cache.
        var root = Base ?? this;
        var line = root.LineOf(species);
        if (line is null) return root.ForOwnGoals(species);
        // GetOrAdd may run the factory more than once under contention, but only one copy is kept,
        // so every caller of a line gets the same object.
        return root._lines.GetOrAdd(line, l => new CareerContent
        {
            Rules = root.Rules, Partners = root.Partners, Line = l, LineList = true, Base = root,
            Regions = root.Regions, Home = root.Home,
            Scenario = root.Scenario.ForLineGoals(l),
            Evolutions = root.Evolutions,
            Events = root.Events, Wild = root.Wild, Tracks = root.Tracks,
            Courses = root.Courses, Cards = root.Cards,
            CardsV6 = root.CardsV6, CardsV9 = root.CardsV9, Titles = root.Titles, Coaches = root.Coaches,
        });
    }

    /// <summary>The root's data with the own goals of the species' line (resolved to its first stage by <see cref="EvolutionTable.First"/>), one copy per line; the root when that line has no own goals.</summary>
    public CareerContent ForOwnGoals(string species)
    {
        var root = Base ?? this;
        var line = root.Evolutions.First(species);
        // A line counts only when its own goal list is non-empty; an empty list falls back to the
        // root rather than cutting a copy with no goals.
        return root.Scenario.OwnGoals is {} goals && goals.TryGetValue(line, out var g) && g.Length > 0
            ? root._ownLines.GetOrAdd(line, l => new CareerContent
            {
                Rules = root.Rules, Partners = root.Partners, Line = l, Base = root,
                Regions = root.Regions, Home = root.Home,
                Scenario = root.Scenario.ForLine(l),
                Evolutions = root.Evolutions,
                Events = root.Events, Wild = root.Wild, Tracks = root.Tracks,
                Courses = root.Courses, Cards = root.Cards,
                CardsV6 = root.CardsV6, CardsV9 = root.CardsV9, Titles = root.Titles, Coaches = root.Coaches,
            }) : root;
    }

    /// <summary>The copy a career starts with: its region, its goals, the grid and first-hour options, its card table, its difficulty and its bond pace.</summary>
    public CareerContent ForStart(CareerStart start)
    {
        // The order matters: region first, then goals, then grid and first-hour cuts, then cards,
        // then easing last, since Eased hands back to its uncut source and would drop cuts made
        // after it.
        var content = ForRegion(start.Region);
        // ScenarioGoals keeps the region's shared goals; otherwise NoLineGoals skips the line
        // lookup and goes straight to own goals.
        var goals = start.ScenarioGoals ? content
            : start.NoLineGoals ? content.ForOwnGoals(start.Species) : content.ForRacer(start.Species);
        if (start.NoAptitudeGrid) goals = goals.WithoutGrid();
        if (start.NoFirstHour) goals = goals.WithoutFirstHour();
        var (first, weak) = FirstOf(start);
        var eased = goals.WithCardsOf(start).Eased(LevelOf(start), first, weak);
        return start.NoBondPace ? eased.WithBondPaceBefore() : eased;
    }

    /// <summary>This copy with the first-hour races taken off the calendar, made once; this copy when there are none.</summary>
    public CareerContent WithoutFirstHour()
    {
        // Nothing to remove returns this copy, so no extra cached copy is made for calendars
        // without first-hour races.
        if (!Scenario.Races.Any(r => r.FirstHour)) return this;
        // The cut copy is built once per copy under the _lines lock, so two starts asking at once
        // get the same object reference.
        lock (_lines) return _firstHourOff ??= new CareerContent
        {
            Rules = Rules, Partners = Partners,
            Scenario = Scenario with { Races = Scenario.Races.Where(r => !r.FirstHour).ToArray() },
            Evolutions = Evolutions, Events = Events,
            Wild = Wild, Tracks = Tracks, Courses = Courses, Cards = Cards,
            CardsV6 = CardsV6, CardsV9 = CardsV9, Titles = Titles, Coaches = Coaches,
            Line = Line, LineList = LineList, Base = Base, CardsOf = CardsOf,
            Regions = Regions, Home = Home,
        };
    }

    /// <summary>This copy with the aptitude grid turned off, made once; this copy when the grid is off already.</summary>
    public CareerContent WithoutGrid()
    {
        // A copy whose grid is already off is returned as is, so WithoutGrid on its own result is
        // a no-op.
        if (!Scenario.Rules.AptitudeGrid) return this;
        lock (_lines) return _gridOff ??= new CareerContent
        {
            Rules = Rules, Partners = Partners,
            Scenario = Scenario with { Rules = Scenario.Rules with { AptitudeGrid = false } },
            Evolutions = Evolutions, Events = Events,
            Wild = Wild, Tracks = Tracks, Courses = Courses, Cards = Cards,
            CardsV6 = CardsV6, CardsV9 = CardsV9, Titles = Titles, Coaches = Coaches,
            Line = Line, LineList = LineList, Base = Base, CardsOf = CardsOf,
            Regions = Regions, Home = Home,
        };
    }

    /// <summary>The copy whose card table a career deals from, when that isn't this copy's own.</summary>
    private CareerContent CardsOf { get; init; }

    /// <summary>This copy dealt the card table the start calls for - this copy when it already deals that table, otherwise one cached copy per table.</summary>
    public CareerContent WithCardsOf(CareerStart start)
    {
        // A copy already dealing another table hands back to the copy it was cut from, so asking
        // for a second table never layers one card copy on another.
        if (CardsOf is {} via) return via.WithCardsOf(start);
        var cards = CardsFor(start);
        // Reference comparison: the start's table matching this copy's own needs no new copy.
        if (cards == Cards) return this;
        // Any table other than CardsV6 is cached as the V9 copy, so only these two alternate
        // tables ever get a copy.
        lock (_lines) return cards == CardsV6 ? _cardsV6 ??= FromCardsOf(cards) : _cardsV9 ??= FromCardsOf(cards);
    }

    /// <summary>The line goal table's key this species resolves to, walking back its evolutions up to eight steps - null when no line goals answer for it.</summary>
    public string LineOf(string species)
    {
        var table = (Base ?? this).Scenario.LineGoals;
        if (table is null) return null;
        // The walk stops after eight steps back, so a looping evolution table can't hang this; a
        // line deeper than eight stages resolves to null.
        for (var step = 0; step < 8; step++)
        {
            // A key with an empty goal list is passed over and the walk keeps going to earlier
            // stages.
            if (table.TryGetValue(species, out var g) && g.Length > 0) return species;
            var into = Evolutions.Into(species);
            if (into is null) return null;
            // Moving to the species it evolves from; for example a third stage checks itself, then
            // its middle stage, then the first stage.
            species = into.From;
        }
        return null;
    }

    /// <summary>The lines the own goal and line goal tables name - empty when the table is missing.</summary>
    public IReadOnlyList<string> OwnGoalLines => (Base ?? this).Scenario.OwnGoals?.Keys.ToArray() ?? Array.Empty<string>();
    public IReadOnlyList<string> LineGoalLines => (Base ?? this).Scenario.LineGoals?.Keys.ToArray() ?? Array.Empty<string>();
}
