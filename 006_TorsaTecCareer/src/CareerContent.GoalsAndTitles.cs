/*
 * Validates a scenario's per-line goal overrides and its title rules, and answers which calendar
 * races count toward a title. CheckOwnGoals and CheckLineGoals check every entry of a line's goal
 * list against the base calendar. Only when a line has no entry-level problems do they build that
 * line's content, through ForRacer or ForLineContent, and check the resulting goal calendar,
 * including CheckTitles on it. CheckTitles runs static checks on each rule first, then uses
 * TitleRaces, which combines TitleCounts and Offered, to check the rule against the calendar. Goal
 * checks resolve through Base ?? this, so content derived by WithCards validates the same scenario
 * as its root.
 */
using TorsaTec.Sim;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TorsaTec.Career;

public sealed partial class CareerContent
{
    /// <summary>
    /// One shared empty map, so Regions is non-null when an initializer doesn't set it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ScenarioRules> NoRegions = new Dictionary<string, ScenarioRules>();

    public IReadOnlyDictionary<string, ScenarioRules> Regions { get; init; } = NoRegions;

    private readonly ConcurrentDictionary<string, CareerContent> _regions = [];

    /// <summary>
    /// Twelve localization keys in calendar order, with January at index 0.
    /// </summary>
    private static readonly string[] MonthKeys =
    [
        "scenario.month.january", "scenario.month.february", "scenario.month.march", "scenario.month.april", "scenario.month.may", "scenario.month.june", "scenario.month.july", "scenario.month.august",
        "scenario.month.september", "scenario.month.october", "scenario.month.november", "scenario.month.december",
    ];

    /// <summary>
    /// Problems with the scenario's own goals per line, one line each; none when the scenario has no own goals.
    /// </summary>
    public IReadOnlyList<string> CheckOwnGoals(ContentPack pack)
    {
        // Goal checks read the root content, so a card variant made by WithCards reports the same
        // problems as its base.
        CareerContent rules = Base ?? this, whole = rules;
        // With no own goals there is nothing to check, and an empty list means no problems.
        if(rules.Scenario.OwnGoals == null || rules.Scenario.OwnGoals.Count == 0) return Array.Empty<string>();
        List<string> problems = [];
        // A snapshot of the base calendar's goals, which replacement lookups and the final
        // goal-count comparison are measured against.
        CalendarRace[] goals = [.. rules.Scenario.Goals]; string topTier = rules.Scenario.Tiers.Length > 0 ? rules.Scenario.Tiers.MaxBy(t => t.Strength)!.Key : "";
        foreach(var (line, own) in rules.Scenario.OwnGoals)
        {
            string where = "own goals " + line;
            // A key present in AllSpecies but absent from this pack's Species is skipped silently,
            // not reported as unplayable.
            if(pack.Species.All(x => x.Key != line) && pack.AllSpecies.Any(x => x.Key == line)) continue;
            Species? species = pack.Species.FirstOrDefault(x => x.Key == line);
            // Own goals must sit on the first form of an evolution line, so Evolutions.First(line)
            // must give back the line key itself.
            if(species == null || species.Legendary) problems.Add(where + ": '" + line + "' isn't a playable species"); else if(whole.Evolutions.First(line) != line) problems.Add($"{where}: '{line}' isn't its line's first form ({whole.Evolutions.First(line)})");
            if(own.Length is < 1 or > 3) problems.Add($"{where}: {own.Length} own goals, not one to three");
            // Entries with no Replaces tighten an existing goal rather than swapping one in, and
            // only one such entry is allowed per line.
            if(own.Count(o => o.Replaces == null) > 1) problems.Add(where + ": more than one goal asked for more");
            foreach(var g in own.GroupBy(o => o.Replaces).Where(g => g.Key != null && g.Count() > 1)) problems.Add(where + ": " + g.Key + " is replaced twice");
            foreach(OwnGoal o in own)
            {
                string at = $"{where} {o.Key} (turn {o.Turn})";
                if(string.IsNullOrWhiteSpace(o.Text)) problems.Add(at + ": no text");
                // A goal entry must name a race that actually runs on that turn, matched by both
                // turn and key.
                CalendarRace? race = rules.Scenario.Find(o.Turn, o.Key);
                if(race == null) problems.Add(at + ": no such race on that turn"); else
                {
                    if(rules.Scenario.Tiers.FirstOrDefault(t => t.Key == race.Tier)?.Maiden == true) problems.Add(at + ": a Maiden race can't be a goal");
                    // Need is checked against the inclusive range 0 to the field size, so with a
                    // field of 18, a need of 18 passes and 19 fails.
                    if(o.Need < 0 || o.Need > rules.Scenario.Field.Size) problems.Add($"{at}: need {o.Need} is outside 0-{rules.Scenario.Field.Size}");
                    if(o.Replaces == null)
                    {
                        // A tightening entry must ask for a nonzero need that is also smaller than
                        // the goal's own need, unless the goal's need is 0. For a goal needing 3,
                        // an own need of 2 passes and 3 fails; for a goal needing 0, any positive
                        // own need passes.
                        if(!race.Goal) problems.Add(at + ": not a goal, and it replaces none"); else if(StaysFixed(race)) problems.Add(at + ": the debut, the Grand Prix and the Finals stay as they are for everyone"); else if(o.Need == 0 || (race.Need != 0 && !(o.Need < race.Need))) problems.Add(at + ": asks for no more than the goal's " + race.NeedText);
                    }
                    else
                    {
                        if(race.Goal) problems.Add(at + ": already a goal");
                        // The replaced key must match exactly one goal, so a key that appears zero
                        // times or twice on the calendar is rejected.
                        CalendarRace[] replaced = [.. goals.Where(g => g.Key == o.Replaces)];
                        // A swap must stay in the same year as the goal it replaces, as YearOf
                        // judges by turn.
                        if(replaced.Length != 1) problems.Add(at + ": '" + o.Replaces + "' isn't one goal on the calendar"); else if(StaysFixed(replaced[0])) problems.Add(at + ": the debut, the Grand Prix and the Finals stay as they are for everyone"); else if(rules.YearOf(replaced[0].Turn) != rules.YearOf(o.Turn)) problems.Add(at + ": runs in another year than " + replaced[0].Name);
                    }
                }
            }
            // Building the line's content from a list with known faults would only repeat them, so
            // the calendar-level checks run only for lines that reported nothing so far.
            if(problems.Any(p => p.StartsWith(where, StringComparison.Ordinal))) continue;
            CareerContent lineContent = rules.ForRacer(line);
            CalendarRace[] mine = [.. lineContent.Scenario.Goals];
            // Replacements swap goals one for one, so the line's calendar must end up with the
            // same goal count as the base.
            if(mine.Length != goals.Length) problems.Add($"{where}: {mine.Length} goals, not {goals.Length}");
            // Adjacent goals need a gap of at least two turns: turns 10 and 12 pass, while 10 and
            // 11 are reported.
            for(int box = 1; box < mine.Length; box++) if(mine[box].Turn - mine[box - 1].Turn < 2) problems.Add($"{where}: goals on turns {mine[box - 1].Turn} and {mine[box].Turn}");
            foreach(CalendarRace each in mine.Where(InSummerCamp)) problems.Add(where + ": " + each.Name + " is in summer camp");
            // Title rules are rechecked against the line's changed calendar, because a title may
            // lose every race that counts for it.
            foreach(string fit in lineContent.CheckTitles(pack)) problems.Add(where + ": " + fit);
        }
        return problems;
    }

    /// <summary>
    /// Problems with the scenario's goal lists per line, one line each.
    /// </summary>
    public IReadOnlyList<string> CheckLineGoals(ContentPack pack)
    {
        CareerContent rules = Base ?? this;
        ScenarioRules scenario = rules.Scenario;
        // A missing LineGoals map is treated as empty, so the per-line loop simply does nothing.
        Dictionary<string, LineGoal[]> lists = scenario.LineGoals ?? [];
        List<string> problems = [];
        // Missing-list reports apply only when the scenario uses line goals at all.
        if(scenario.LineGoals != null)
        {
            string[] checkingGoals = [.. rules.GenOneLines(pack).Where(HasNoList)];
            for(int i = 0; i < checkingGoals.Length; i++) problems.Add("line goals: no list for the " + checkingGoals[i] + " line");
        }
        // Each BigGoals key must name a race that is a goal on the base calendar.
        foreach(string key in scenario.BigGoals ?? [])  if(!scenario.Goals.Any(g => g.Key == key)) problems.Add("bigGoals: '" + key + "' isn't a goal race");
        CalendarRace[] goals = [.. scenario.Goals]; string topTier = scenario.Tiers.Length > 0 ? scenario.Tiers.MaxBy(t => t.Strength)!.Key : "";
        foreach(var (line, list) in lists)
        {
            string where = "line goals " + line;
            if(pack.Species.All(x => x.Key != line) && pack.AllSpecies.Any(x => x.Key == line)) continue;
            Species? species = pack.Species.FirstOrDefault(x => x.Key == line);
            if(species == null || species.Legendary)
            {
                problems.Add(where + ": '" + line + "' isn't a playable species");
                continue;
            }
            // Walks back through every earlier form. If C evolves from B and B from A, and A also
            // has a list, then C's entry reports A, so a chain can carry only one list.
            EvolutionInfo? into = rules.Evolutions.Into(line);
            while(into != null)
            {
                if(lists.ContainsKey(into.From)) problems.Add(where + ": " + into.From + ", a form it evolves from, has a list too");
                into = rules.Evolutions.Into(into.From);
            }
            if(list.Length is < 1 or > 12) problems.Add($"{where}: {list.Length} goals, not one to twelve");
            // Each list must mark exactly one weak spot; zero and two are both reported.
            if(list.Count(o => o.Weak) != 1) problems.Add($"{where}: {list.Count(o => o.Weak)} weak spots, not one");
            foreach(var group in list.GroupBy(o => o.Key).Where(NamedTwice)) problems.Add(where + ": " + group.Key + " is named twice");
            foreach(var group in list.GroupBy(o => o.Replaces).Where(g => g.Key != null && g.Count() > 1)) problems.Add(where + ": " + group.Key + " is replaced twice");
            foreach(LineGoal o in list)
            {
                string at = $"{where} {o.Key} (turn {o.Turn})";
                CalendarRace? race = scenario.Find(o.Turn, o.Key);
                if(race == null) problems.Add(at + ": no such race on that turn"); else
                {
                    if(scenario.Tiers.FirstOrDefault(t => t.Key == race.Tier)?.Maiden == true) problems.Add(at + ": a Maiden race can't be a goal");
                    if(o.Need < 0 || o.Need > scenario.Field.Size) problems.Add($"{at}: need {o.Need} is outside 0-{scenario.Field.Size}");
                    // Races that are goals already are kept or reweighted, never swapped in, so
                    // Replaces must stay empty for them.
                    if(race.Goal)
                    {
                        if(o.Replaces != null) problems.Add(at + ": a goal already, so it replaces none");
                        if(StaysFixed(race) && o.Weak) problems.Add(at + ": the debut, the Grand Prix and the Finals are no weak spot (they stay on every list)");
                        // A goal whose own need is 0 is run without a placing, so the list can't
                        // add a need to it.
                        if(race.Need == 0 && o.Need > 0) problems.Add(at + ": every racer just runs it, so it asks for no placing");
                    }
                    else
                    {
                        // A race promoted to a goal has no need of its own to inherit, so the
                        // entry must supply one.
                        if(o.Need == null) problems.Add(at + ": a race that becomes a goal needs a need");
                        CalendarRace[] replaced = [.. goals.Where(g => g.Key == o.Replaces)];
                        if(o.Replaces == null) problems.Add(at + ": not a goal, and it replaces none"); else if(replaced.Length != 1) problems.Add(at + ": '" + o.Replaces + "' isn't one goal on the calendar"); else
                        {
                            if(StaysFixed(replaced[0])) problems.Add(at + ": the debut, the Grand Prix and the Finals stay as they are for everyone");
                            else if(rules.YearOf(replaced[0].Turn) != rules.YearOf(o.Turn)) problems.Add(at + ": runs in another year than " + replaced[0].Name);
                        }
                    }
                }
            }
            if(problems.Any(p => p.StartsWith(where, StringComparison.Ordinal))) continue;
            // Unlike CheckOwnGoals, this uses ForLineContent, so a line that isn't its own first
            // form is checked against the base content.
            CareerContent lineContent = rules.ForLineContent(line);
            CalendarRace[] mine = [.. lineContent.Scenario.Goals];
            if(mine.Length != goals.Length) problems.Add($"{where}: {mine.Length} goals, not {goals.Length}");
            for(int i = 1; i < mine.Length; i++) if(mine[i].Turn - mine[i - 1].Turn < 2) problems.Add($"{where}: goals on turns {mine[i - 1].Turn} and {mine[i].Turn}");
            foreach(CalendarRace each in mine.Where(InSummerCamp)) problems.Add(where + ": " + each.Name + " is in summer camp");
            foreach(string fit in lineContent.CheckTitles(pack)) problems.Add(where + ": " + fit);
        }
        return problems;
    }

    /// <summary>
    /// The content for one line: the racer's own when the line is its own first form, the base content's otherwise.
    /// </summary>
    public CareerContent ForLineContent(string line) => (Base ?? this).LineOf(line) != line ? Base ?? this : ForRacer(line);

    private readonly ConcurrentDictionary<string, CareerContent> _lines = [];

    /// <summary>
    /// Copies every field except Cards. Base points at the root rather than at this, so repeated
    /// copies never chain more than one level deep; CardsOf records the instance the copy came
    /// from.
    /// </summary>
    private CareerContent WithCards(CardTable cards) => new()
    {
        Rules = Rules, Partners = Partners, Scenario = Scenario, Evolutions = Evolutions, Events = Events, Wild = Wild, Tracks = Tracks, Courses = Courses, Cards = cards, CardsV6 = CardsV6,
        CardsV9 = CardsV9, Titles = Titles, Coaches = Coaches, Line = Line, LineList = LineList, Base = Base ?? this, CardsOf = this, Regions = Regions, Home = Home
    };

    private readonly ConcurrentDictionary<string, CareerContent> _ownLines = [];

    /// <summary>
    /// The races on the calendar one title can be earned at, in calendar order: those its rule counts and that are offered.
    /// </summary>
    public List<CalendarRace> TitleRaces(TitleRule rule, ContentPack pack) => [.. Scenario.Races.Where(r => TitleCounts(rule, r, pack) && Offered(r))];

    /// <summary>
    /// A race is offered if it takes its turn, or if nothing on its turn does. On a turn with A
    /// (takes the turn) and B (doesn't), only A is offered; if neither takes the turn, both are
    /// offered.
    /// </summary>
    public bool Offered(CalendarRace race) => race.TakesTurn || !Scenario.Races.Any(r => r.Turn == race.Turn && r.TakesTurn);

    /// <summary>
    /// Whether a race counts under a rule: its races, tiers, grounds and distances, each where the rule lists some.
    /// </summary>
    public bool TitleCounts(TitleRule rule, CalendarRace race, ContentPack pack)
    {
        // A null or empty list in the rule sets no limit; only a non-empty list filters races.
        if(rule.Races is { Length: > 0 } races && !races.Contains(race.Key)) return false;
        if(rule.Tiers is { Length: > 0 } tiers && !tiers.Contains(race.Tier)) return false;
        // The course lookup is skipped when neither ground nor distance is limited, so rules keyed
        // only on races or tiers never touch the pack.
        if(rule.Ground is not { Length: > 0 } && rule.Distance is not { Length: > 0 }) return true;
        var venue = RaceWhere(race, pack);
        if(rule.Ground is { Length: > 0 } grounds && !grounds.Contains(venue.Ground)) return false;
        // Distances are compared as TitleTexts.Distance text, the same form CheckTitles validates
        // rule entries against.
        return rule.Distance is not { Length: > 0 } dists || dists.Contains(TitleTexts.Distance(venue.Distance));
    }

    /// <summary>
    /// The thing one title groups its results by: the race's venue, distance or ground.
    /// </summary>
    public string TitleValue(string each, CalendarRace race, ContentPack pack)
    {
        var venue = RaceWhere(race, pack);
        // For "venue", a course with no venue falls back to the race's course key. Any value other
        // than "venue" or "distance" groups by ground.
        return each switch { "venue" => venue.Venue?.Key ?? race.Course, "distance" => TitleTexts.Distance(venue.Distance), _ => venue.Ground };
    }

    /// <summary>
    /// The readable name of a venue key: the track's or the course's own, which the facts fall back to rather than showing the key.
    /// </summary>
    public string TitleValueName(string each, string value) => each == "venue" ? Tracks.Venues.FirstOrDefault(v => v.Key == value)?.Name ?? Courses.FirstOrDefault(c => c.Key == value)?.Name ?? value : value;

    /// <summary>
    /// The course is fetched from PackFor(pack), not from the pack passed in.
    /// </summary>
    private RaceVenue RaceWhere(CalendarRace race, ContentPack pack) => Venue(PackFor(pack).GetCourse(race.Course));

    /// <summary>
    /// Problems with the title rules, one line each.
    /// </summary>
    public IReadOnlyList<string> CheckTitles(ContentPack pack)
    {
        List<string> problems = [];
        HashSet<string> races = [.. Scenario.Races.Select(r => r.Key)];
        // The valid distance words are the texts of every DistanceClass value, so rules must use
        // that exact spelling.
        string[] distances = [.. Enum.GetValues<DistanceClass>().Select(TitleTexts.Distance)];
        foreach(var group in Titles.GroupBy(t => t.Key).Where(g => g.Count() > 1)) problems.Add("title '" + group.Key + "' is in titles.json twice");
        foreach(TitleRule rule in Titles)
        {
            string where = "title " + rule.Key;
            if(string.IsNullOrWhiteSpace(rule.Key) || string.IsNullOrWhiteSpace(rule.Name)) problems.Add(where + ": no key or name");
            if(string.IsNullOrWhiteSpace(rule.Takes)) problems.Add(where + ": no words for what it takes (takes)");
            foreach(string name in rule.Races ?? []) if(!races.Contains(name)) problems.Add(where + ": no race '" + name + "' on the calendar");
            foreach(string name in rule.Tiers ?? []) if(Scenario.Tiers.All(x => x.Key != name)) problems.Add(where + ": unknown tier '" + name + "'");
            foreach(string name in rule.Ground ?? []) if(!TitleRule.Grounds.Contains(name)) problems.Add(where + ": unknown ground '" + name + "'");
            foreach(string name in rule.Distance ?? []) if(!distances.Contains(name)) problems.Add(where + ": unknown distance '" + name + "'");
            if(rule.Each != null && !TitleRule.Kinds.Contains(rule.Each)) problems.Add(where + ": each '" + rule.Each + "' isn't venue, distance or ground");
            // Place shares the field size as its upper bound and must be at least 1, since first
            // is the best placing.
            if(rule.Place < 1 || rule.Place > Scenario.Field.Size) problems.Add($"{where}: place {rule.Place} is outside 1-{Scenario.Field.Size}");
            if(rule.Count < 0) problems.Add($"{where}: count {rule.Count} is below 0");
            // Count and Each are exclusive ways of tallying results.
            if(rule.Count > 0 && rule.Each != null) problems.Add(where + ": both a count and each");
            if(rule.EveryRun && rule.Races is not { Length: > 0 }) problems.Add(where + ": no count, no each and no races");
            // When present, pays must hold exactly five values, none below 0.
            if(rule.Pays is { } pays && (pays.Length != 5 || pays.Any(p => p < 0))) problems.Add(where + ": pays must be five stats from 0");
            // The colon keeps this rule's prefix from matching a rule whose key merely starts with
            // the same text. Rules with static faults skip the calendar checks below.
            if(problems.Any(p => p.StartsWith(where + ":", StringComparison.Ordinal))) continue;
            List<CalendarRace> counting = TitleRaces(rule, pack);
            // Only one result is possible per turn, so distinct turns bound how many results a
            // rule can collect.
            int turns = counting.Select(r => r.Turn).Distinct().Count();
            // A count of 3 over races on turns 5, 5 and 9 sees only 2 turns and is reported. For
            // EveryRun, fewer turns than counted races means two of them collide; the last branch
            // reports a listed race that no offered turn carries.
            if(counting.Count == 0) problems.Add(where + ": no race on the calendar counts"); else if(rule.Count > turns) problems.Add($"{where}: needs {rule.Count} results but its races run on {turns} turns"); else if(rule.EveryRun && turns < counting.Count) problems.Add(where + ": two of its races run on one turn"); else if(rule.EveryRun && rule.Races is { Length: > 0 } keys && keys.Any(k => counting.All(r => r.Key != k))) problems.Add(where + ": a race it lists never runs on a turn that offers it");
        }
        return problems;
    }

    private readonly ConcurrentDictionary<(int E, int G, int S, int P), CareerContent> _eased = [];

    /// <summary>
    /// Each table defaults to its empty value, so content built with a partial initializer still
    /// answers lookups.
    /// </summary>
    public CardTable Cards { get; init; } = CardTable.Empty;

    public EvolutionTable Evolutions { get; init; } = EvolutionTable.Empty;

    public EventRules Events { get; init; } = EventRules.None;

    public WildTable Wild { get; init; } = WildTable.Empty;

    public TrackMap Tracks { get; init; } = TrackMap.Empty;

    public IReadOnlyList<Course> Courses { get; init; } = Array.Empty<Course>();

    public IReadOnlyList<TitleRule> Titles { get; init; } = Array.Empty<TitleRule>();

    public CoachRules Coaches { get; init; } = CoachRules.None;

    /// <summary>
    /// Entries here don't keep a ContentPack key alive; an entry goes away once its key is
    /// collected.
    /// </summary>
    private readonly ConditionalWeakTable<ContentPack, ContentPack> _packs = [];
}
