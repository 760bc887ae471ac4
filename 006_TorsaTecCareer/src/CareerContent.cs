using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed partial class CareerContent
{
    /// <summary>
    /// The story lines one card plays from level `from` on, each at its own level, with whether
    /// `bondLevel` has reached that line already.
    /// </summary>
    private CardStoryLine[] StoryLines(CardStory? story, int bondLevel, int from)
    {
        // A card with no story has no lines at all, not an empty placeholder line.
        if (story == null) return [];
        var storyRule = Partners.CardRule.StoryRule;
        var lines = new List<CardStoryLine>();
        // The single White and the White list are merged, single first; either may be absent, and
        // both absent adds no White line.
        foreach (var line in (story.White != null ? new[] { story.White } : []).Concat(story.Whites ?? []))
            lines.Add(new(line, false, storyRule.White, from, bondLevel >= from));
        // The Gold line and its gate: only a success or choice gate carries a fallback.
        if (story.Gold != null)
        {
            // A story with no gate plays its Gold line unconditionally.
            var gate = story.Gate ?? "always";
            // Only these two gates can miss, so only they keep the fallback text and its levels;
            // any other gate, "always" included, passes 0 fallback levels and a 100 chance.
            var chance = gate == "success" || gate == "choice";
            lines.Add(new(
                story.Star ?? story.Gold, true, storyRule.Gold, from, bondLevel >= from,
                gate,
                chance ? story.Fallback : null, chance ? storyRule.Fallback : 0,
                gate == "success" ? Math.Clamp(storyRule.Success, 0, 100) : 100));
        }
        // A second Gold, choice-gated, from the second-Gold level on at the earliest.
        if (story.ChoiceGold != null)
        {
            // Math.Max keeps this line from starting before the card's own story does: with from =
            // 4 and SecondGold = 2 it opens at 4, with from = 1 it opens at 2.
            var choice = Math.Max(from, storyRule.SecondGold);
            lines.Add(new(story.ChoiceGold, true, storyRule.Gold, choice, bondLevel >= choice, "choice", null, 0, 100, true));
        }
        // A line worth no levels and no fallback levels plays nothing, so it is dropped rather
        // than shown; a rule with Gold = 0 and Fallback = 0 removes every Gold line here.
        return lines.Where(l => l.Levels > 0 || l.FallbackLevels > 0).ToArray();
    }

    /// <summary>
    /// A starting deck for `racer`: for each facility's specialty, the first keeper in the catalog, at `bondLevel`.
    /// </summary>
    public PartnerCard[] AutoDeck(ContentPack pack, string racer, int bondLevel)
    {
        // Facility order sets which specialties get a keeper first when DeckMax is smaller than
        // the facility count.
        List<PartnerCard> deck = [];
        // One keeper per facility's specialty, until the deck is full.
        for (var spot = 0; spot < Rules.Facilities.Length && deck.Count < Partners.DeckMax; spot++)
        {
            // The first keeper on that specialty, in the catalog's own order, skipping the racer
            // and any line the deck already holds.
            var pick = Partners.AutoDeck.FirstOrDefault(k =>
                k != racer && Specialty(pack.GetSpecies(k)) == spot
                && CareerSetup.SameLine(this, deck, k) is null);
            // A specialty with no eligible keeper leaves its spot empty, so the deck can end up
            // short of DeckMax.
            if (pick != null) deck.Add(new(pick, bondLevel));
        }
        // The deck is copied out, so later changes to the list can't reach the caller.
        return [.. deck];
    }

    /// <summary>
    /// Only the career, partner and scenario files are required; every other file falls back to an
    /// empty table when absent. The two versioned card tables are left null instead, so code
    /// reading them has to allow for that.
    /// </summary>
    public static CareerContent FromJson(string careerJson, string partnersJson, string scenarioJson,
        string? evolutionsJson = null, string? eventsJson = null, string? wildJson = null,
        string? tracksJson = null, IEnumerable<string>? courseJsons = null,
        string? cardsJson = null, string? titlesJson = null, string? coachesJson = null,
        string? cardsV6Json = null, string? cardsV9Json = null,
        IEnumerable<string>? regionScenarioJsons = null) => new()
        {
            Rules = JsonSerializer.Deserialize<CareerRules>(careerJson, ContentJson.Options)!,
            Partners = JsonSerializer.Deserialize<PartnerRules>(partnersJson, ContentJson.Options)!,
            Scenario = JsonSerializer.Deserialize<ScenarioRules>(scenarioJson, ContentJson.Options)!,
            Regions = RegionScenarios(scenarioJson, regionScenarioJsons),
            Evolutions = evolutionsJson == null ? EvolutionTable.Empty
                : new(JsonSerializer.Deserialize<EvolutionFile>(evolutionsJson, ContentJson.Options)!),
            Events = eventsJson == null ? EventRules.None
                : JsonSerializer.Deserialize<EventRules>(eventsJson, ContentJson.Options)!,
            Wild = wildJson == null ? WildTable.Empty
                : new(JsonSerializer.Deserialize<WildFile>(wildJson, ContentJson.Options)!),
            Tracks = tracksJson == null ? TrackMap.Empty : TrackMap.FromJson(tracksJson),
            Courses = courseJsons?.Select(j => JsonSerializer.Deserialize<Course>(j, ContentJson.Options)!).ToArray() ?? [],
            Cards = cardsJson == null ? CardTable.Empty : CardTable.FromJson(cardsJson),
            CardsV6 = cardsV6Json == null ? null! : CardTable.FromJson(cardsV6Json),
            CardsV9 = cardsV9Json == null ? null! : CardTable.FromJson(cardsV9Json),
            Titles = titlesJson == null ? [] : JsonSerializer.Deserialize<TitleFile>(titlesJson, ContentJson.Options)?.Titles ?? [],
            Coaches = coachesJson == null ? CoachRules.None : JsonSerializer.Deserialize<CoachRules>(coachesJson, ContentJson.Options) ?? CoachRules.None,
        };

    /// <summary>Every career scenario in <paramref name="jsons"/>, by its own region.</summary>
    /// <remarks>
    /// The home scenario has no entry: `Scenario` is that one. Two scenarios for one region
    /// is a mistake to surface, not a choice to make.
    /// </remarks>
    private static IReadOnlyDictionary<string, ScenarioRules> RegionScenarios(
        string homeJson, IEnumerable<string>? jsons)
    {
        // No scenario list means the home scenario alone, with the shared empty map.
        if (jsons == null) return NoRegions;
        // The home scenario is read a second time here only for its region, to keep every other
        // file off it.
        var home = JsonSerializer.Deserialize<ScenarioRules>(homeJson, ContentJson.Options)!.Region;
        var regions = new Dictionary<string, ScenarioRules>();
        foreach (var json in jsons)
        {
            var scenario = JsonSerializer.Deserialize<ScenarioRules>(json, ContentJson.Options)!;
            var region = scenario.Region;
            // A missing or empty region can't key the map, so it fails the load by name.
            if (region is null or { Length: 0 })
                throw new InvalidDataException($"The career scenario '{scenario.Name}' names no region.");
            // Testing the home region first keeps a home duplicate from entering the map; TryAdd
            // then catches two files for one region, and throwing here makes a mistake in
            // authoring fail the load instead of one file silently winning.
            if (region == home || !regions.TryAdd(region, scenario))
                throw new InvalidDataException($"Two career scenarios are for the region '{region}'.");
        }
        return regions;
    }

    public static CareerContent Load(string dir)
    {
        // Tracks and courses live beside the career directory, in a sibling "pokemon" directory,
        // not inside it.
        var pokemon = Path.Combine(dir, "..", "pokemon");
        var tracksJson = File.Exists(Path.Combine(pokemon, "tracks.json"))
            ? File.ReadAllText(Path.Combine(pokemon, "tracks.json")) : null;
        // Only JSON files one directory down are read; files sitting directly in the courses
        // directory are ignored.
        var coursesDir = Path.Combine(pokemon, "courses");
        // Every course JSON under every section, in a fixed order.
        var courseJsons = Directory.Exists(coursesDir)
            ? Directory.GetDirectories(coursesDir).SelectMany(d => Directory.GetFiles(d, "*.json"))
                .OrderBy(CoursePath, StringComparer.Ordinal).Select(File.ReadAllText).ToArray()
            : [];
        // Every career scenario version in the directory, in a fixed order, so two loads of
        // one tree register the same regions in the same order.
        var regionScenarios = Directory.GetFiles(dir, RegionScenarioPattern)
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).Select(File.ReadAllText).ToArray();
        // Missing required files make File.ReadAllText throw, so a load without career, partners
        // or scenario fails at once.
        return FromJson(
            File.ReadAllText(Path.Combine(dir, "career.json")),
            File.ReadAllText(Path.Combine(dir, "partners.json")),
            File.ReadAllText(Path.Combine(dir, "scenario.json")),
            Optional("evolutions.json"),
            Optional("events.json"),
            Optional("wild.json"),
            tracksJson,
            courseJsons,
            Optional("partner-cards.json"),
            Optional("titles.json"),
            Optional("coaches.json"),
            Optional(CardsV6File),
            Optional(CardsV9File),
            regionScenarios);

        // A course file's path under the courses directory, the key the courses load in.
        string CoursePath(string file) => Path.GetRelativePath(coursesDir, file);

        // A profile without the file is legal.
        string? Optional(string file)
        {
            // A file that vanishes between the check and the read still throws.
            var path = Path.Combine(dir, file);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    /// <summary>
    /// Everything wrong with the evolution table against `pack`'s playable roster, and with the level curve.
    /// </summary>
    public IReadOnlyList<string> CheckEvolutions(ContentPack pack)
    {
        List<string> problems = [];
        // Legendary species are left out, so an evolution into or out of one is reported.
        var roster = pack.Species.Where(s => !s.Legendary).Select(s => s.Key).ToHashSet();
        var levels = Levels;

        foreach (var info in Evolutions.All)
        {
            if (!roster.Contains(info.From)) problems.Add($"{info.From} -> {info.To}: {info.From} isn't a playable roster species");
            if (!roster.Contains(info.To)) problems.Add($"{info.From} -> {info.To}: {info.To} isn't a playable roster species");
            if (info.Conditions.Length == 0)
                problems.Add($"{info.From} -> {info.To}: no condition");
            // Only "level" conditions are checked against the top level; other kinds pass
            // untested.
            foreach (var c in info.Conditions.Where(c => c.Kind == "level" && c.Level > levels.Max))
                problems.Add($"{info.From} -> {info.To}: level {c.Level} is over the top level {levels.Max}");
        }

        // One line down to one: a species born from two would make "each species once" a lie.
        foreach (var g in Evolutions.All.GroupBy(e => e.To).Where(g => g.Count() > 1))
            problems.Add($"{g.Key} evolves from " + string.Join(" and ", g.Select(e => e.From)));

        // The curve starts at the start level with no exp and rises in both level and exp.
        var curve = levels.Curve ?? [];
        // An empty or missing curve is not reported here.
        if (curve.Length > 0 && (curve[0].Level != levels.Start || curve[0].Exp != 0))
            problems.Add($"the level curve doesn't start at level {levels.Start} with 0 exp");
        // Both columns must rise strictly: a repeated level, or a step with no more exp, is a
        // problem.
        for (var i = 1; i < curve.Length; i++)
            if (curve[i].Level <= curve[i - 1].Level || curve[i].Exp <= curve[i - 1].Exp)
                problems.Add($"the level curve doesn't rise at level {curve[i].Level}");
        return problems;
    }

    /// <summary>
    /// Everything the scenario file has to get right before the calendar plays.
    /// </summary>
    public IReadOnlyList<string> CheckScenario(ContentPack pack)
    {
        List<string> problems = [];
        var scenario = Scenario;
        var courses = CoursesWith(pack).Select(c => c.Key).ToHashSet();

        foreach (var r in scenario.Races)
        {
            if (scenario.Tiers.All(t => t.Key != r.Tier)) problems.Add($"{r.Name}: unknown tier '{r.Tier}'");
            if (!courses.Contains(r.Course)) problems.Add($"{r.Name}: unknown course '{r.Course}'");
            if (r.Turn < 1 || r.Turn > Rules.Turns) problems.Add($"{r.Name}: turn {r.Turn} is outside the career");
            if (Rules.Camp.Contains(r.Turn)) problems.Add($"{r.Name}: turn {r.Turn} is in summer camp");
            if (r.Need < 0 || r.Need > scenario.Field.Size) problems.Add($"{r.Name}: need {r.Need} is outside 0-{scenario.Field.Size}");
            if (!r.Goal && r.Need != 0) problems.Add($"{r.Name}: only a goal race has a need");
            if (r.Compulsory && r.Goal) problems.Add($"{r.Name}: a goal race is compulsory already");
            // A zero rivalOfYou means unset; any other value is allowed only off a goal race, and
            // only from 50 to 200.
            if (r.RivalOfYou != 0 && (r.Goal || r.RivalOfYou < 50 || r.RivalOfYou > 200))
                problems.Add($"{r.Name}: rivalOfYou {r.RivalOfYou} is for a race that isn't a goal, 50-200");
            if (r.Cheer < 0 || r.Cheer > Partners.Bond.Max) problems.Add($"{r.Name}: cheer {r.Cheer} is outside 0-{Partners.Bond.Max}");
            var crowd = scenario.CrowdOf(r);
            if (crowd is not null && Rules.Facilities.All(f => f.Key != crowd))
                problems.Add($"{r.Name}: unknown crowd facility '{crowd}'");
            if (r.Spotlight is { } showcased)
            {
                // A playable species, with a capture rate once the wild table has any.
                var species = pack.Species.FirstOrDefault(s => s.Key == showcased);
                // With an empty capture table every non-legendary species passes; once the table
                // has entries, a rate below 1 fails.
                if (species == null || species.Legendary
                    || (Wild.File.Capture.Count > 0 && Wild.Capture(showcased) < 1))
                    problems.Add($"{r.Name}: spotlight '{showcased}' isn't a playable species with a capture rate");
            }
        }
        foreach (var (course, crowd) in scenario.Crowds ?? new Dictionary<string, string>())
        {
            if (!courses.Contains(course)) problems.Add($"crowds: unknown course '{course}'");
            if (Rules.Facilities.All(f => f.Key != crowd)) problems.Add($"crowds {course}: unknown facility '{crowd}'");
        }
        // Two races at once, or two names for one race, would make "find the race here" ambiguous.
        foreach (var g in scenario.Races.GroupBy(r => (r.Turn, r.Key)).Where(g => g.Count() > 1))
            problems.Add($"{g.Key.Key} is on turn {g.Key.Turn} twice");
        // A compulsory race is flagged once for every race that shares its turn, itself included
        // in the count.
        foreach (var r in scenario.Races.Where(r => r.Compulsory && scenario.Races.Count(x => x.Turn == r.Turn) > 1))
            problems.Add($"{r.Name}: a compulsory race shares turn {r.Turn} with another race");
        foreach (var g in scenario.Races.GroupBy(r => r.Key).Where(g => g.Select(r => (r.Name, r.Tier, r.Course)).Distinct().Count() > 1))
            problems.Add($"{g.Key}: runs under more than one name, tier or course");

        // A Maiden race comes after the debut, the first goal race, and is never a goal itself.
        var firstGoal = scenario.Races.Where(r => r.Goal).Select(r => r.Turn).DefaultIfEmpty(0).Min();
        foreach (var r in scenario.Races.Where(r => scenario.Tiers.FirstOrDefault(t => t.Key == r.Tier)?.Maiden == true))
        {
            if (r.Goal) problems.Add($"{r.Name}: a Maiden race can't be a goal");
            if (r.Turn <= firstGoal) problems.Add($"{r.Name}: a Maiden race on turn {r.Turn} comes before the debut");
        }
        // Fan counts can't be negative.
        foreach (var r in scenario.Races.Where(r => r.Fans < 0))
            problems.Add($"{r.Name}: fans {r.Fans} is below 0");
        foreach (var tier in scenario.Tiers.Where(t => t.Gate.Fans < 0))
            problems.Add($"{tier.Name}: entry fans {tier.Gate.Fans} is below 0");

        // The last reward band's UpTo must cover the whole field: with 18 runners, a band ending
        // at 16 leaves placings 17 and 18 unpaid.
        foreach (var tier in scenario.Tiers)
            if (tier.Rewards.Length == 0 || tier.Rewards[^1].UpTo < scenario.Field.Size)
                problems.Add($"{tier.Name}: rewards don't reach placing {scenario.Field.Size}");
        if (scenario.Field.Par.Length == 0) problems.Add("the par curve is empty");
        if (scenario.Field.KitSpreadMax is { } cap && cap < scenario.Field.SpreadMin)
            problems.Add($"field kitSpreadMax {cap} is below spreadMin {scenario.Field.SpreadMin}");

        // A savvy rig reads the curve, so it has to exist.
        if (scenario.Rules.Savvy && scenario.Savvy is null)
            problems.Add("the race rules have savvy on but there's no savvy curve");
        if (scenario.Savvy is { } sm)
        {
            if (sm.Curve.Length == 0) problems.Add("the savvy curve is empty");
            for (var i = 0; i < sm.Curve.Length; i++)
            {
                if (sm.Curve[i].Savvy is < 0 or > 1000)
                    problems.Add($"savvy at turn {sm.Curve[i].Turn} is outside 0-{1000}");
                if (i > 0 && sm.Curve[i].Turn <= sm.Curve[i - 1].Turn)
                    problems.Add($"the savvy curve's turns don't rise at turn {sm.Curve[i].Turn}");
            }
            if (sm.Spread < 0) problems.Add("savvy spread is below 0");
            // An empty band list fails the same test, so it is reported once, not twice.
            if (sm.Bands.Length == 0 || sm.Bands[0].From != 0) problems.Add("savvy bands must start from 0");
            for (var i = 1; i < sm.Bands.Length; i++)
                if (sm.Bands[i].From <= sm.Bands[i - 1].From)
                    problems.Add($"savvy band {sm.Bands[i].Name} doesn't start above {sm.Bands[i - 1].Name}");
        }
        // One weight per Weather value, so adding a value to the enum invalidates every scenario
        // until its weights are extended.
        if (scenario.Field.Weather.Length != Enum.GetValues<Weather>().Length)
            problems.Add("field weather needs one weight per weather");

        // Every held item is one of the pack's items, and every reward item is a held one.
        foreach (var key in scenario.HeldItems ?? [])
        {
            if (pack.Items.All(i => i.Key != key)) problems.Add($"heldItems: '{key}' isn't a held item (items.json)");
        }
        foreach (var tier in scenario.Tiers)
            foreach (var reward in tier.Rewards)
                foreach (var (key, count) in reward.Items ?? new Dictionary<string, int>())
                {
                    // A reward item must appear in heldItems, so with no heldItems list every
                    // reward item is a problem.
                    if (scenario.HeldItems?.Contains(key) != true)
                        problems.Add($"{tier.Name} rewards up to {reward.UpTo}: '{key}' isn't in heldItems");
                    if (count < 1) problems.Add($"{tier.Name} rewards up to {reward.UpTo}: {count} {key}");
                }

        if (scenario.SignatureLevels is { } levels)
        {
            if (levels.Stars.Length != 5) problems.Add($"signatureLevels: {levels.Stars.Length} star levels, not 5");
            foreach (var l in levels.Stars.Where(l => l is < 1 or > 5))
                problems.Add($"signatureLevels: star level {l} isn't 1 to 5");
            for (var i = 0; i < levels.Checkpoints.Length; i++)
            {
                var cp = levels.Checkpoints[i];
                // Turn 1 is excluded, so the first checkpoint comes at turn 2 at the earliest.
                if (cp.Turn < 2 || cp.Turn > Rules.Turns)
                    problems.Add($"signatureLevels: checkpoint on turn {cp.Turn}, outside turns 2 to {Rules.Turns}");
                if (cp.Fans < 0) problems.Add($"signatureLevels: checkpoint on turn {cp.Turn} asks {cp.Fans} fans");
                // Checkpoint turns must rise strictly, so two checkpoints on one turn are
                // reported.
                if (i > 0 && cp.Turn <= levels.Checkpoints[i - 1].Turn)
                    problems.Add($"signatureLevels: checkpoint on turn {cp.Turn} isn't after turn {levels.Checkpoints[i - 1].Turn}");
            }
        }
        foreach (var tier in scenario.Tiers.Where(t => t.SignatureLevel is < 1 or > 5))
            problems.Add($"{tier.Name}: signatureLevel {tier.SignatureLevel} isn't 1 to 5");

        problems.AddRange(CheckCalendar());
        problems.AddRange(CheckOwnGoals(pack));
        problems.AddRange(CheckLineGoals(pack));
        problems.AddRange(RivalMatch.CheckRival(this, pack));

        // A difficulty ramp checks itself, and each level's ofYou shares need one entry per
        // rival growth step plus one.
        if (scenario.Difficulty is { } ramp)
        {
            problems.AddRange(ramp.Problems());
            // With Grows of length 3, each level needs 4 ofYou shares; a level with no shares is
            // not checked.
            if (scenario.Rival is { } rivalRules)
                foreach (var level in ramp.Levels.Where(l => l.OfYou is { } shares && shares.Length != rivalRules.Grows.Length + 1))
                    problems.Add($"difficulty {level.Key}: {level.OfYou!.Length} ofYou shares for {rivalRules.Grows.Length + 1} steps");
        }

        return problems;
    }

    /// <summary>What `CheckScenario` knows about the calendar alone.</summary>
    public IReadOnlyList<string> CheckCalendar()
    {
        // Without a track plan or a calendar there is nothing to check against, and no problem is
        // reported.
        if (Tracks.Regions.Length == 0 || Scenario.Races.Length == 0) return [];
        // Every later check needs the region's plan, so a missing region is the only problem
        // reported.
        if (TrackRegion is not { } region)
            return ["region '" + Scenario.Region + "' isn't in the track plan (tracks.json)"];

        List<string> problems = [];
        var planned = Tracks.CoursesIn(region.Key).ToDictionary(c => c.Key);
        foreach (var r in Scenario.Races.Where(r => !planned.ContainsKey(r.Course)))
            problems.Add($"{r.Name}: '{r.Course}' isn't one of {region.Name}'s courses in the track plan");

        var ordered = Scenario.Races.OrderBy(r => r.Turn).ToArray();
        // OrderBy is stable, so among races on the last turn the one listed last in the file is
        // taken as the calendar's end.
        if (ordered[^1].Course != region.Crown)
            problems.Add($"{ordered[^1].Name}: the calendar ends on '{ordered[^1].Course}', not {region.Name}'s crown course '{region.Crown}'");
        // The plan's debut course, if it has one: the first race and the first goal race run there.
        // A region with no debut course leaves the calendar free to start elsewhere.
        if (planned.Values.FirstOrDefault(c => c.Debut) is { } debut)
        {
            if (ordered[0].Course != debut.Key)
                problems.Add($"{ordered[0].Name}: the first race runs on '{ordered[0].Course}', not the plan's debut course '{debut.Key}'");
            var firstGoal = ordered.FirstOrDefault(r => r.Goal);
            // When the first race is itself the first goal, the check above has already covered
            // it, so it isn't reported twice.
            if (firstGoal != null && firstGoal != ordered[0] && firstGoal.Course != debut.Key)
                problems.Add($"{firstGoal.Name}: the debut runs on '{firstGoal.Course}', not the plan's debut course '{debut.Key}'");
        }
        // A big race counts only with both its course and its race name matching; the turn doesn't
        // matter.
        foreach (var big in planned.Values.Where(c => c.Big))
            if (!Scenario.Races.Any(r => r.Course == big.Key && r.Name == big.RaceName))
                problems.Add($"{big.RaceName}: the plan's big race on '{big.Key}' isn't on the calendar");
        return problems;
    }

}
