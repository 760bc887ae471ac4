using System.Collections.Concurrent;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// The career's core tables (career.json, partners.json, scenario.json) and what the other
/// parts read off them.
/// </summary>
public sealed partial class CareerContent
{
    /// <summary>A region's own scenario beside the home scenario.json.</summary>
    public const string RegionScenarioPattern = "scenario-*.json";
    public const string CardsV6File = "partner-cards-v6.json";
    public const string CardsV9File = "partner-cards-v9.json";

    public CareerRules Rules { get; init; }
    public PartnerRules Partners { get; init; }
    public ScenarioRules Scenario { get; init; }
    public CardTable CardsV6 { get; init; }
    public CardTable CardsV9 { get; init; }

    /// <summary>The home content a region copy was cut from - null on the home content itself.</summary>
    public CareerContent Home { get; init; }

    private CareerContent _firstHourOff, _gridOff, _cardsV6, _cardsV9, _bondPaceBefore, _released;

    /// <summary>The track region this scenario runs in, or null.</summary>
    public TrackRegion? TrackRegion => Tracks.Region(Scenario.Region);

    public LevelRules Levels => Rules.Levels ?? LevelRules.None;
    public EvolutionRules Evolution => Rules.Evolution ?? new();
    public WildRules WildRules => Rules.Wild ?? WildRules.None;
    public HaulRules HaulRules => Rules.Haul ?? HaulRules.None;
    public IndividualRules Individual => Rules.Individual ?? IndividualRules.None;
    public LureRules Lures => Rules.Lures ?? LureRules.None;
    public ResearchTask[] Research => Rules.Research ?? [];
    public RankRules Ranks => Rules.Rank ?? RankRules.None;
    public MoveRules MoveRules => Rules.Moves ?? MoveRules.None;

    /// <summary>The wild region this scenario runs in, or null when wild.json has none.</summary>
    public WildRegion? WildRegion => Wild.File.Regions.Count == 0 ? null : Wild.Region(Scenario.Region);

    /// <summary>The copy for a region's scenario; the home content for null or the home region.</summary>
    public CareerContent ForRegion(string? region)
    {
        var home = Home ?? this;
        if (region is null || region == home.Scenario.Region) return home;
        if (!home.Regions.TryGetValue(region, out var scenario))
            throw new ArgumentException($"There's no career scenario for the region '{region}'.");
        return home._regions.GetOrAdd(region, _ => new CareerContent
        {
            Rules = home.Rules, Partners = home.Partners, Scenario = scenario,
            Evolutions = home.Evolutions, Events = home.Events, Wild = home.Wild, Tracks = home.Tracks,
            Courses = home.Courses, Cards = home.Cards, CardsV6 = home.CardsV6, CardsV9 = home.CardsV9,
            Titles = home.Titles, Coaches = home.Coaches, Regions = home.Regions, Home = home,
        });
    }

    /// <summary>This content with the collection rules of a release: the calendar keeps the races whose courses the pack has.</summary>
    public CareerContent ForRelease(ContentPack pack)
    {
        if (pack.Release is null) return this;
        var courses = CoursesWith(pack).Select(c => c.Key).ToHashSet();
        if (Scenario.Races.All(r => courses.Contains(r.Course))) return this;
        lock (_lines) return _released ??= WithScenario(Scenario with { Races = Scenario.Races.Where(r => courses.Contains(r.Course)).ToArray() });
    }

    /// <summary>Whether a course runs in this release: the pack holds it, or the career's own course list does.</summary>
    public bool Released(ContentPack pack, string course) => CoursesWith(pack).Any(c => c.Key == course);

    /// <summary>The pack's courses and the career's own, the pack's first; a key the pack has is not added twice.</summary>
    public IEnumerable<Course> CoursesWith(ContentPack pack) =>
        pack.Courses.Concat(Courses.Where(c => pack.Courses.All(p => p.Key != c.Key)));

    /// <summary>The pack carrying every course the career runs on.</summary>
    public ContentPack PackFor(ContentPack pack)
    {
        var all = CoursesWith(pack).ToList();
        return all.Count == pack.Courses.Count ? pack : pack.WithCourses(all);
    }

    /// <summary>The grades this content's race rules read off a pack.</summary>
    public GradeSource GradesFor(ContentPack pack) => new(pack, Scenario.Rules);

    /// <summary>This content run on another scenario, everything else shared.</summary>
    public CareerContent WithScenario(ScenarioRules scenario) => new()
    {
        Rules = Rules, Partners = Partners, Scenario = scenario, Evolutions = Evolutions, Events = Events,
        Wild = Wild, Tracks = Tracks, Courses = Courses, Cards = Cards, CardsV6 = CardsV6, CardsV9 = CardsV9,
        Titles = Titles, Coaches = Coaches, Line = Line, LineList = LineList, Base = Base, CardsOf = CardsOf,
        Regions = Regions, Home = Home,
    };

    /// <summary>This content on the bond pace before the change (partners.json's before), made once; this content when there is none.</summary>
    public CareerContent WithBondPaceBefore()
    {
        if (Partners.Before is not { } before) return this;
        lock (_lines) return _bondPaceBefore ??= new CareerContent
        {
            Rules = Rules,
            Partners = Partners with { Levels = before.Levels, Bond = Partners.Bond with { PerSession = before.PerSession } },
            Scenario = Scenario, Evolutions = Evolutions, Events = Events,
            Wild = Wild, Tracks = Tracks, Courses = Courses, Cards = Cards, CardsV6 = CardsV6, CardsV9 = CardsV9,
            Titles = Titles, Coaches = Coaches, Line = Line, LineList = LineList, Base = Base, CardsOf = CardsOf,
            Regions = Regions, Home = Home,
        };
    }

    private List<string> BondPaceBeforeProblems()
    {
        List<string> problems = [];
        if (Partners.Before is not { } before) return problems;
        if (before.PerSession < 0 || before.Cheer < 0) problems.Add("partners.json before: a negative pace");
        if (before.Levels is null || before.Levels.Length != Partners.Levels.Length)
            problems.Add("partners.json before: its levels don't match the bond levels");
        return problems;
    }

    /// <summary>The card table a start deals from: the current one.</summary>
    private CardTable CardsFor(CareerStart start) => Cards;

    private CareerContent FromCardsOf(CardTable cards) => WithCards(cards);

    /// <summary>The facility a species is a partner for: the one its specialty in partners.json names, else the one training its best stat.</summary>
    public int Specialty(Species species)
    {
        if (Partners.Specialties?.GetValueOrDefault(species.Key) is { } key
            && Array.FindIndex(Rules.Facilities, f => f.Key == key) is var i and >= 0)
            return i;
        var best = Enumerable.Range(0, 5).MaxBy(s => species.Stats[s]);
        return Math.Max(0, Array.FindIndex(Rules.Facilities, f => (int)f.Stat == best));
    }

    /// <summary>How a partner of this nature leans its training: its raised stat up, its lowered one down, by the nature lean.</summary>
    public int[] PartnerLean(string? nature)
    {
        var lean = new int[5];
        if (Individual.Nature(nature) is { Neutral: false, Up: { } up, Down: { } down })
        {
            lean[(int)up] += Partners.NatureLean;
            lean[(int)down] -= Partners.NatureLean;
        }
        return lean;
    }

    /// <summary>A partner's card at a bond level: its sheet's numbers on the level's table, its effects switched on from their levels.</summary>
    public CardView Card(Species species, int bondLevel, CardCareer? career = null)
    {
        career ??= CardCareer.Picked;
        var start = career.Start ?? species;
        var sheet = Cards.For(species.Key) ?? Cards.For(start.Key) ?? new CardSheet("", "");
        var level = Partners.Levels[Math.Clamp(bondLevel, 1, Partners.Levels.Length) - 1];
        var rule = Partners.CardRule;
        var effects = sheet.EffectList
            .Select(e => new CardLine(e.Kind, rule.Scale(e.Value), e.From,
                e.Stat is { } s && Enum.TryParse<Stat>(s, true, out var stat) ? stat : null, bondLevel >= e.From))
            .ToList();
        var boost = career.Boost ? Partners.EvolveBoost * career.Evolutions : 0;
        return new CardView(species.Key, bondLevel, sheet.Role, sheet.Skills,
            sheet.TrainingPct, sheet.BondTrainingPct, sheet.StartGaugePlus,
            level.Training * sheet.TrainingPct * (100 + boost) / 100, level.BondTraining * sheet.BondTrainingPct,
            Math.Clamp(level.StartGauge + sheet.StartGaugePlus, 0, Partners.Bond.Max),
            effects, sheet.HintList, species.Key == start.Key, Rules.Facilities[Specialty(start)].Stat)
        {
            Story = career.LineStories ? StoryLines(sheet.Story, bondLevel, 1) : [],
            StoryStep = rule.StoryRule.Gold,
            Evolutions = career.Evolutions,
            EvolveBoost = boost,
            Next = career.Evolving && sheet.Evolves is { } ev && !career.Stayed ? new CardNext(ev.Into, ev.Step, 0) : null,
        };
    }

    /// <summary>The line whose story a species plays: the line chain its own first form keys, else null.</summary>
    public string? StoryLineOf(string species)
    {
        var first = Evolutions.First(species);
        if (Events.LineChains.ContainsKey(species)) return species;
        return Events.LineChains.ContainsKey(first) ? first : null;
    }

    /// <summary>A training facility by its key.</summary>
    public Facility GetFacility(string key) =>
        Rules.Facilities.FirstOrDefault(f => f.Key == key) ?? throw new KeyNotFoundException($"There's no facility '{key}'.");

    public IReadOnlyList<CalendarRace> RacesOn(int turn) => Scenario.Races.Where(r => r.Turn == turn).ToArray();

    /// <summary>The region a race runs in only, when its course is another region's; null for the home region's own.</summary>
    public string? OnlyIn(CalendarRace race) =>
        Tracks.VenueOf(race.Course) is { } v && v.Region != Scenario.Region ? v.Region : null;

    public RaceVenue Venue(Course course)
    {
        var track = Tracks.Course(course.Key);
        return new RaceVenue(course, Tracks.VenueOf(course.Key), track?.Type ?? "", track?.Distance ?? course.DistanceClass);
    }

    /// <summary>The weather odds a course runs under, in weather order: its own, else its venue's; null when neither names any.</summary>
    public int[]? WeatherOdds(Course course) =>
        (course.Weather ?? Tracks.VenueOf(course.Key)?.Weather) is { Count: > 0 } w
            ? Enum.GetValues<Weather>().Select(x => w.GetValueOrDefault(x.ToString().ToLowerInvariant())).ToArray()
            : null;

    public int YearOf(int turn) => (turn - 1) / Math.Max(1, Rules.TurnsPerYear);

    public string YearName(int year) => this.YearShown(year);

    /// <summary>The date of a turn: its month and its year.</summary>
    public string Date(int turn)
    {
        var inYear = (turn - 1) % Math.Max(1, Rules.TurnsPerYear);
        var month = inYear * 12 / Math.Max(1, Rules.TurnsPerYear);
        return CareerText.Format("scenario.date", ("month", CareerText.Get(MonthKeys[month])), ("year", YearName(YearOf(turn))));
    }

    /// <summary>The half-month of a turn: the early or late half of its month, two turns to a month.</summary>
    public string HalfMonth(int turn)
    {
        var inYear = (turn - 1) % Math.Max(1, Rules.TurnsPerYear);
        return CareerText.Format(inYear % 2 == 0 ? "scenario.half.early" : "scenario.half.late", ("month", MonthName(inYear / 2 % 12 + 1)));
    }

    /// <summary>The name of a month, 1 to 12.</summary>
    public static string MonthName(int month) => CareerText.Get(MonthKeys[(month - 1) % 12]);

    public CareerTitle TitleOf(TitleRecord record)
    {
        var rule = Titles.First(t => t.Key == record.Key);
        var paid = record.Paid is { Length: 5 } p ? new StatBlock(p[0], p[1], p[2], p[3], p[4]) : new StatBlock(0, 0, 0, 0, 0);
        return new CareerTitle(rule.Key, rule.Name, rule, paid);
    }

    /// <summary>The first forms of the pack's playable lines.</summary>
    public IEnumerable<string> GenOneLines(ContentPack pack) =>
        pack.Species.Where(s => !s.Legendary).Select(s => Evolutions.First(s.Key)).Distinct();

    private bool HasNoList(string line) => (Base ?? this).Scenario.LineGoals?.ContainsKey(line) != true;

    private static bool NamedTwice<T>(IGrouping<string, T> group) => group.Count() > 1;

    private bool InSummerCamp(CalendarRace race) => Rules.Camp.Contains(race.Turn);

    /// <summary>The debut (the first goal), the Grand Prix (the last goal before the finale) and the Finals stay on every list.</summary>
    private bool StaysFixed(CalendarRace race)
    {
        var goals = (Base ?? this).Scenario.Goals.ToArray();
        if (goals.Length == 0) return false;
        return race.Key == goals[0].Key || race.Key == Scenario.Finale || race.Key == goals[^1].Key
            || goals.Length > 1 && goals[^1].Key == Scenario.Finale && race.Key == goals[^2].Key;
    }
}
