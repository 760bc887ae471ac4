using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>The single map between content entries and the keys the
/// career twin looks its English up under – so exporting a locale and
/// the interface can never drift apart.</summary>
public static class CareerKeys
{
    /// <summary>The instance's place names – the chosen center's name,
    /// the league's name and its championship round – are content like
    /// the events, so a translation may rename them
    /// (design/instances.md).</summary>
    public const string Center = "career.center.name";
    /// <summary>
    /// The league's name and finale are single keys, not per-scenario ones, so every scenario
    /// shares one translation of each.
    /// </summary>
    public const string LeagueName = "scenario.league.name";
    public const string LeagueFinale = "scenario.league.finale";
    public const string DexName = "dex.racing.name";

    public static string Event(string key, string field)
        => ContentKeys.Key("event", key, field);

    /// <summary>
    /// Evolving and EvolveChoice build the same key for the same field, so an event's evolve title
    /// and evolve label land under separate field names and must not collide.
    /// </summary>
    public static string Evolving(string key, string field)
        => "event." + key + ".evolve." + field;

    /// <summary>
    /// The choice index is the position in the choices array, so reordering an event's choices
    /// moves its translations to other keys.
    /// </summary>
    public static string Choice(string key, bool evolving, int choice, string field)
        => $"event.{key}.{(evolving ? "evolve." : "")}choice.{choice}.{field}";

    /// <summary>
    /// Example: key "x", evolving, choice 1, outcome 2 gives
    /// "event.x.evolve.choice.1.outcome.2.text".
    /// </summary>
    public static string Outcome(string key, bool evolving, int choice, int outcome)
        => $"event.{key}.{(evolving ? "evolve." : "")}choice.{choice}.outcome.{outcome}.text";

    public static string EvolveChoice(string key, string field)
        => "event." + key + ".evolve." + field;

    public static string Catch(string key)
        => "event." + key + ".catch.text";

    public static string Condition(string key, string field)
        => ContentKeys.Key("condition", key, field);

    /// <summary>
    /// Facilities, years, tiers, balls, windows and research fold their own key into the entry part
    /// of a "career" key.
    /// </summary>
    public static string Facility(string key)
        => ContentKeys.Key("career", "facility." + key, "name");

    /// <summary>
    /// Years are keyed by position, so inserting a year shifts every later year's translation.
    /// </summary>
    public static string Year(int index)
        => ContentKeys.Key("career", "year." + index, "name");

    public static string WildTier(string key)
        => ContentKeys.Key("career", "wild-tier." + key, "name");

    public static string Ball(string key)
        => ContentKeys.Key("career", "ball." + key, "name");

    /// <summary>
    /// Windows are keyed by their starting value, so two windows starting at the same value share
    /// keys.
    /// </summary>
    public static string Window(int from, string field)
        => ContentKeys.Key("career", "window." + from, field);

    public static string Research(string key)
        => ContentKeys.Key("career", "research." + key, "text");

    public static string Rank(int rank)
        => ContentKeys.Key("career", "rank." + rank, "title");

    /// <summary>
    /// The region name is lowercased with spaces turned to dashes, so "Far East" and "far-east"
    /// share one key.
    /// </summary>
    public static string Region(string name)
        => ContentKeys.Key("career", "region." + name.ToLowerInvariant().Replace(' ', '-'), "name");

    /// <summary>A scenario race, a mode or a band, a difficulty, a cup.</summary>
    public static string Race(string key)
        => ContentKeys.Key("scenario", "race." + key, "name");

    /// <summary>
    /// Race keys are also used for DexCup, HallWin and HallCup, so those show the race's translated
    /// name.
    /// </summary>
    public static string Tier(string key)
        => ContentKeys.Key("scenario", "tier." + key, "name");

    public static string Band(int from)
        => ContentKeys.Key("scenario", "band." + from, "name");

    /// <summary>One of the own goals' stories – <paramref name="line"/>
    /// is the card's field (said/wrong/right).</summary>
    public static string OwnGoal(string line, string key)
        => ContentKeys.Key("scenario", "own-goal." + line + "." + key, "text");

    public static string Difficulty(string key)
        => ContentKeys.Key("scenario", "difficulty." + key, "name");

    /// <summary>A trunk title, and what the trainer must do for one.</summary>
    public static string Title(string key, string field)
        => ContentKeys.Key("title", key, field);

    /// <summary>
    /// Dex milestones and dex titles share the key for a cup count, so both show the same
    /// translation.
    /// </summary>
    public static string DexMilestone(int cups)
        => ContentKeys.Key("dex", "milestone." + cups, "title");
}

/// <summary>The shown English of the twin's content: the translated entry
/// where there is one, and the content's own name or line as the
/// fallback – so a game that ships no entries is unchanged.</summary>
public static class CareerShown
{
    // Facility

    public static string Shown(this Facility f) => CareerText.Content(CareerKeys.Facility(f.Key), f.Name);

    // ConditionInfo

    public static string Shown(this ConditionInfo c) => CareerText.Content(CareerKeys.Condition(c.Key, "name"), c.Name);

    /// <summary>
    /// Each Shown method falls back to the content's own text when no translated entry exists.
    /// </summary>
    public static string ShownText(this ConditionInfo c) => CareerText.Content(CareerKeys.Condition(c.Key, "text"), c.Text);

    // CalendarRace

    public static string Shown(this CalendarRace r) => CareerText.Content(CareerKeys.Race(r.Key), r.Name);

    // RaceTier

    public static string Shown(this RaceTier t) => CareerText.Content(CareerKeys.Tier(t.Key), t.Name);

    // DifficultyLevel

    public static string Shown(this DifficultyLevel d) => CareerText.Content(CareerKeys.Difficulty(d.Key), d.Name);

    // TitleRule

    public static string Shown(this TitleRule t) => CareerText.Content(CareerKeys.Title(t.Key, "name"), t.Name);

    /// <summary>
    /// Title keys are shared by TitleRule, HallTitle and CareerTitle, so all three show one
    /// translation.
    /// </summary>
    public static string ShownTakes(this TitleRule t) => CareerText.Content(CareerKeys.Title(t.Key, "takes"), t.Takes);

    // TrainerRankRule

    public static string Shown(this TrainerRankRule r) => CareerText.Content(CareerKeys.Rank(r.Rank), r.Title);

    // ResearchTask

    public static string Shown(this ResearchTask t) => CareerText.Content(CareerKeys.Research(t.Key), t.Text);

    // WildTier

    public static string Shown(this WildTier t) => CareerText.Content(CareerKeys.WildTier(t.Key), t.Name);

    // BallInfo

    public static string Shown(this BallInfo b) => CareerText.Content(CareerKeys.Ball(b.Key), b.Name);

    // DexMilestone

    public static string Shown(this DexMilestone m) => CareerText.Content(CareerKeys.DexMilestone(m.Cups), m.Title);

    // DexTitle

    public static string Shown(this DexTitle t) => CareerText.Content(CareerKeys.DexMilestone(t.Cups), t.Name);

    /// <summary>
    /// Region names have no separate key field; the display name itself is turned into the key.
    /// </summary>
    public static string RegionShown(string name) => CareerText.Content(CareerKeys.Region(name), name);

    // ScenarioRules

    public static string ShownName(this ScenarioRules s) => CareerText.Content(CareerKeys.LeagueName, s.Name);

    /// <summary>
    /// YearShown uses this for any year outside the list.
    /// </summary>
    public static string ShownFinale(this ScenarioRules s) => CareerText.Content(CareerKeys.LeagueFinale, s.Finale);

    // SavvyBand

    public static string Shown(this SavvyBand b) => CareerText.Content(CareerKeys.Band(b.From), b.Name);

    // DexCup

    public static string Shown(this DexCup c) => CareerText.Content(CareerKeys.Race(c.Race), c.Name);

    // HallWin

    public static string Shown(this HallWin w) => CareerText.Content(CareerKeys.Race(w.Race), w.Name);

    // HallCup

    public static string Shown(this HallCup c) => CareerText.Content(CareerKeys.Race(c.Race), c.Name);

    // HallTitle

    public static string Shown(this HallTitle t) => CareerText.Content(CareerKeys.Title(t.Key, "name"), t.Name);

    // StarterRegion

    public static string Shown(this StarterRegion r) => RegionShown(r.Region);

    // CareerTitle

    public static string Shown(this CareerTitle t) => CareerText.Content(CareerKeys.Title(t.Key, "name"), t.Name);

    // WildPromise

    public static string WindowShown(this WildPromise p) => p.Window == null ? null : CareerText.Content(CareerKeys.Window(p.From, "name"), p.Window);

    /// <summary>
    /// A missing label or window returns null rather than the empty string, so callers must handle
    /// null.
    /// </summary>
    public static string LabelShown(this WildPromise p) => p.Label == null ? null : CareerText.Content(CareerKeys.Window(p.From, "label"), p.Label);

    /// <summary>The year's name (pocket-derby.md) – a season of yours,
    /// the closing one called the league's own "finale". Out of range
    /// (nothing runs to) reads as the finale too.</summary>
    public static string YearShown(this CareerContent c, int year)
        => year < 0 || year >= c.Rules.Years.Length
            ? c.Scenario.ShownFinale()
            : CareerText.Content(CareerKeys.Year(year), c.Rules.Years[year]);

    /// <summary>The run's chosen center (design/instances.md) – the
    /// trainer's own down to the name, the carrying code's "Pokemon
    /// Center" when none is named.</summary>
    public static string ShownCenter(this CareerContent c)
        => CareerText.Content(CareerKeys.Center, c.Rules.Center?.Name ?? new CenterRules("Pokemon Center", 20).Name);

    // Continuous-value seams: the facility and condition lists read from
    // authored rules; keep stable keys at the boundary and look up display text.
    public static string FacilityShown(this CareerContent c, string key)
        => c.Rules.Facilities.FirstOrDefault(f => f.Key == key)?.Shown() ?? key;

    /// <summary>
    /// An unknown facility or condition key shows as the raw key itself.
    /// </summary>
    public static string ConditionShown(this EventRules e, string key)
        => e.Condition(key)?.Shown() ?? key;
}

/// <summary>The catalogue: gather every piece of English the twin
/// carries, each under its key.</summary>
public static class CareerContentText
{
    /// <summary>
    /// Only non-empty English is gathered, so absent or empty fields yield no key. Duplicate keys
    /// are not removed here, except among races.
    /// </summary>
    public static IReadOnlyList<(string Key, string English)> Of(CareerContent content,
        DexRules dex = null, CollectionRules collection = null)
    {
        var all = new List<(string, string)>();
        // A null or empty string is skipped, so the list never carries a key whose English is
        // empty.
        void Add(string key, string english) { if (!string.IsNullOrEmpty(english)) all.Add((key, english)); }

        // A choice with outcomes exports each outcome's text and not its own text; one without
        // outcomes exports its own text. This matches the keys the game reads for each case.
        void Choices(string key, bool evolving, EventChoiceInfo[] choices)
        {
            for (int i = 0; i < choices.Length; i++)
            {
                Add(CareerKeys.Choice(key, evolving, i, "label"), choices[i].Label);
                var outcomes = choices[i].Outcomes;
                if (outcomes != null && outcomes.Length > 0)
                    for (int o = 0; o < outcomes.Length; o++)
                        Add(CareerKeys.Outcome(key, evolving, i, o), outcomes[o].Text);
                else
                    Add(CareerKeys.Choice(key, evolving, i, "text"), choices[i].Text);
            }
        }

        // The events – text, speakers, choices (and each outcome's own
        // story), the catchable.
        var events = content.Events;
        foreach (var e in events.All)
        {
            Add(CareerKeys.Event(e.Key, "title"), e.Title);
            Add(CareerKeys.Event(e.Key, "text"), e.Text);
            Add(CareerKeys.Event(e.Key, "speaker"), e.SpeakerName);
            Choices(e.Key, false, e.Choices);
            // A version-type evolution carries a whole retitled event with its own choices.
            // Otherwise it is a single extra choice with label and outcomes.
            if (e.Evolve is { } ev)
            {
                if (ev.IsVersion)
                {
                    Add(CareerKeys.Evolving(e.Key, "title"), ev.Title);
                    Add(CareerKeys.Evolving(e.Key, "text"), ev.Text);
                    Choices(e.Key, true, ev.Choices);
                }
                else
                {
                    Add(CareerKeys.EvolveChoice(e.Key, "label"), ev.Label);
                    var outcomes = ev.Outcomes;
                    if (outcomes != null && outcomes.Length > 0)
                        for (int o = 0; o < outcomes.Length; o++)
                            Add(CareerKeys.EvolveChoice(e.Key, $"outcome.{o}.text"), outcomes[o].Text);
                    else Add(CareerKeys.EvolveChoice(e.Key, "text"), ev.Text);
                }
            }
            Add(CareerKeys.Catch(e.Key), e.Catch?.Text);
        }

        foreach (var c in events.Conditions)
        {
            Add(CareerKeys.Condition(c.Key, "name"), c.Name);
            Add(CareerKeys.Condition(c.Key, "text"), c.Text);
        }

        // Career rules – facilities, years, the center.
        var career = content.Rules;
        foreach (var f in career.Facilities) Add(CareerKeys.Facility(f.Key), f.Name);
        for (int i = 0; i < career.Years.Length; i++) Add(CareerKeys.Year(i), career.Years[i]);
        // This is the same string as CareerKeys.Center, so the exported key matches the one
        // ShownCenter looks up.
        Add("career.center.name", career.Center?.Name);

        // The wilds – their tiers and balls.
        foreach (var t in content.WildRules.TierList) Add(CareerKeys.WildTier(t.Key), t.Name);
        foreach (var b in content.WildRules.BallList) Add(CareerKeys.Ball(b.Key), b.Name);

        // The lures' windows and their labels.
        foreach (var w in content.Lures.WindowList)
        {
            Add(CareerKeys.Window(w.From, "name"), w.Name);
            Add(CareerKeys.Window(w.From, "label"), w.Label);
        }

        // Career tasks (the research) – their lines.
        foreach (var task in content.Research) Add(CareerKeys.Research(task.Key), task.Text);

        // The trainer's ranks.
        foreach (var rk in content.Ranks.Ranks) Add(CareerKeys.Rank(rk.Rank), rk.Title);

        // The scenario – the league, its races and tiers, the bands,
        // the own goals, the difficulties.
        var scenario = content.Scenario;
        Add(CareerKeys.LeagueName, scenario.Name);
        Add(CareerKeys.LeagueFinale, scenario.Finale);
        // Each race key once: races may share entries.
        foreach (var r in scenario.Races.DistinctBy(r => r.Key)) Add(CareerKeys.Race(r.Key), r.Name);
        foreach (var t in scenario.Tiers) Add(CareerKeys.Tier(t.Key), t.Name);
        // Optional scenario parts that are null export nothing instead of failing.
        foreach (var b in scenario.Savvy?.Bands ?? Array.Empty<SavvyBand>())
            Add(CareerKeys.Band(b.From), b.Name);
        foreach (var (line, goals) in scenario.OwnGoals ?? new Dictionary<string, OwnGoal[]>())
            foreach (var g in goals) Add(CareerKeys.OwnGoal(line, g.Key), g.Text);
        foreach (var d in scenario.Difficulty?.Levels ?? Array.Empty<DifficultyLevel>())
            Add(CareerKeys.Difficulty(d.Key), d.Name);

        // The titles and what each takes.
        foreach (var t in content.Titles)
        {
            Add(CareerKeys.Title(t.Key, "name"), t.Name);
            Add(CareerKeys.Title(t.Key, "takes"), t.Takes);
        }

        // The dex's own words – its name, its milestones.
        if (dex != null)
        {
            Add(CareerKeys.DexName, dex.Name);
            foreach (var m in dex.MilestoneList) Add(CareerKeys.DexMilestone(m.Cups), m.Title);
        }

        // Regions outlive the wilds (the starter's region, its chemistry) –
        // every name the game could meet can carry a translation.
        var regions = (content.Coaches.ChemistryRule.RegionNames ?? Array.Empty<string>())
            .Concat(collection?.Starters.Select(r => r.Region) ?? Array.Empty<string>())
            .Distinct();
        // Regions come from both chemistry and starters. Distinct drops duplicate names, but two
        // names that only differ in case or spaces still produce the same key twice.
        foreach (var name in regions) Add(CareerKeys.Region(name), name);

        return all;
    }
}
