using TorsaTec.Sim;
namespace TorsaTec.Career;

/// <summary>
/// A <see cref="RacePreview"/> at one choice of entry style — the place a run
/// builds the race it's about to run.
/// </summary>
public sealed record Paddock(
    RacePreview Race,
    RaceSetup Setup,
    IReadOnlyList<PaddockRunner> Runners,
    IReadOnlyList<PaddockStyle> Styles,
    RunningStyle Style,
    IReadOnlyList<string>? Moves = null)
{
    /// <summary>The item equipped — null when none was asked for or the run can't hold it.</summary>
    public string? Item { get; init; }

    /// <summary>
    /// What the run holds at this gate — every key here is one
    /// <see cref="Item"/> can be set to.
    /// </summary>
    public IReadOnlyList<string> Bag { get; init; } = Array.Empty<string>();

    /// <summary>Fired Up, as the race preview forecasts it for this lineup.</summary>
    public FiredUpForecast FiredUp { get; init; }

    /// <summary>The weather at this gate — forecast, since nothing has been rolled.</summary>
    public Weather GateWeather { get; init; }

    /// <summary>
    /// The weather setter the gate's weather draw reports, or <c>-1</c> when not set.
    /// </summary>
    public int WeatherSetter { get; init; } = -1;

    /// <summary>The held item Fired Up would fire on, else <c>null</c>.</summary>
    public string? Herb { get; init; }

    /// <summary>
    /// The moves the run has learned.
    /// </summary>
    public IReadOnlyList<string> Learned { get; init; } = Array.Empty<string>();

    /// <summary>The racer — the run's own Poké, never a rival.</summary>
    public PaddockRunner Racer => Runners.First(r => r.Racer);

    public Course Course => Race.Course;

    /// <summary>
    /// The style the run builds toward — the style card marked as its build.
    /// </summary>
    public RunningStyle BuildStyle => Styles.First(s => s.Build).Style;

    /// <summary>The card's ask for this choice.</summary>
    public CareerAction Action =>
        CareerAction.Race(Race.Race.Key, Style == BuildStyle ? null : Style,
            Item, Moves);
}

/// <summary>Builds <see cref="Paddock"/>s for a run.</summary>
public static class Paddocks
{
    /// <summary>
    /// The size of a drawn kit: up to 4 distinct normal-skill keys compatible
    /// with the entry's style and the course's distance.
    /// </summary>
    private const int KitSize = 4;

    /// <summary>
    /// A run's paddock at its entry style in the chosen race — its gate, its
    /// kit, its odds.
    /// </summary>
    public static Paddock OpenPaddock(
        this CareerRun run,
        string raceKey,
        RunningStyle? style = null,
        string? item = null,
        IReadOnlyList<string>? moves = null)
    {
        // No style asked for means the run's build style.
        RunningStyle chosen = style ?? run.BuildStyle;

        // Only an item the run can actually hold is carried into the race.
        if (!run.CanHold(item)) item = null;

        // A learning career rides its equipped moves unless others were asked for.
        if (moves == null && run.LearnsMoves) moves = run.EquippedMoves;

        RacePreview raced = run.PreviewRace(raceKey, chosen, item, moves);
        RaceSetup setup = run.BuildRaceSetup(raceKey, chosen, item, moves);

        ContentPack pack = run.Pack;
        Course course = raced.Course;
        int[] gates = Gates(setup);
        IReadOnlyList<SkillInfo>[] kits = Kits(pack, setup);

        int[] ratings = new int[setup.Entries.Length];
        // Entry 0 is the racer, and Rivals[i - 1] lines up with entry i, so Rivals must hold one
        // rating per entry after the first.
        ratings[0] = raced.Rating;
        for (int i = 1; i < ratings.Length; i++) ratings[i] = raced.Rivals[i - 1].Rating;

        List<PaddockRunner> runners = [];
        for (int i = 0; i < setup.Entries.Length; i++)
        {
            RaceEntry entry = setup.Entries[i];
            Species species = pack.GetSpecies(entry.Species);
            // The rank is taken over entry order, before runners are re-sorted by gate, so
            // tie-breaking follows entry index rather than gate.
            int favourite = Favourite(ratings, i);
            RaceGrades grades = RaceSimulator.RaceGrades(pack, setup, i);
            runners.Add(new PaddockRunner(
                Index: i,
                Gate: gates[i] + 1,
                Entry: entry,
                Species: species,
                Rating: ratings[i],
                Favourite: favourite,
                Mark: MarkFor(favourite),
                Terrain: grades.Route.For(CareerField.AptitudeKind(course)),
                Distance: grades.Distance.For(course.DistanceClass),
                Skills: kits[i],
                Racer: i == 0));
        }

        // The racer's (entry 0) per-style grades: the race's own when it has
        // them, else the ones the run declares.
        StyleGrades? styleGrades = RaceSimulator.RaceGrades(pack, setup, 0).Styles;
        // Costs are indexed by the style's enum value, so this array must hold one forecast per
        // RunningStyle, in enum order.
        StyleCostForecast[] costs = RaceSimulator.StyleCosts(pack, setup, 0);
        IReadOnlyList<int> focus = pack.Tuning.Aptitude.Style;

        // Falls back from the race's grades to the run's declared grades, and finally to Grade.G,
        // so Min always has a value when at least one source exists.
        Grade Of(RunningStyle st) => styleGrades?.For(st) ?? run.StyleGradeOf(st) ?? Grade.G;

        // The best grade is the minimum enum value over all styles, so a lower Grade value counts
        // as better. When neither source has grades, best is null and no card gets a Fit.
        Grade? best = styleGrades != null || run.StyleGrades != null
            ? Enum.GetValues<RunningStyle>().Min(Of)
            : null;

        PaddockStyle[] cards = [.. Enum.GetValues<RunningStyle>().Select(st =>
        {
            // The chosen style reuses the preview already built; every other style costs a fresh
            // PreviewRace call.
            RacePreview raceAt = st == chosen ? raced
                : run.PreviewRace(raceKey, st, item, moves);
            Grade? grade = styleGrades?.For(st) ?? run.StyleGradeOf(st);
            // A style with no grade from either source keeps a null grade on its card and is given
            // a Focus of 100.
            return new PaddockStyle(st, raceAt.Rating, raceAt.Favourite, raceAt.Skills,
                st == run.BuildStyle, grade)
            {
                Cost = costs[(int)st],
                Fit = grade is { } g && best is { } b ? StyleFits.Of(g, b) : null,
                Focus = grade is { } gr ? focus[(int)gr] : 100
            };
        })];

        // What the run holds, and the weather the gate draw forecasts.
        IReadOnlyList<string> bag = run.HeldItems;
        (Weather weather, int setter) = RaceSimulator.GateWeather(pack, setup);

        return new Paddock(
            raced,
            setup,
            [.. runners.OrderBy(r => r.Gate)],
            cards,
            chosen,
            moves == null ? null : [.. moves])
        {
            GateWeather = weather,
            WeatherSetter = setter,
            Item = item,
            Bag = bag,
            FiredUp = raced.FiredUp,
            Herb = bag.FirstOrDefault(k => FiredUp.IsHerb(pack, k)),
            Learned = [.. run.LearnedMoves]
        };
    }

    /// <summary>One plus the number of runners with strictly better power (higher rating, ties to the lower entry).</summary>
    public static int Favourite(IReadOnlyList<int> ratings, int i) =>
        1 + ratings.Where((r, j) => r > ratings[i] || r == ratings[i] && j < i).Count();

    /// <summary>
    /// The "Favourite / 2nd / 3rd / outsiders" signal: rank 1/2/3 named,
    /// 4 and 5 outsiders, the rest unmarked.
    /// </summary>
    public static PaddockMark MarkFor(int favourite) => favourite switch
    {
        1 => PaddockMark.Favourite,
        2 => PaddockMark.Second,
        3 => PaddockMark.Third,
        4 or 5 => PaddockMark.Outsider,
        _ => PaddockMark.None
    };

    /// <summary>
    /// Entry order → gate, as the simulator draws it.
    /// </summary>
    public static int[] Gates(RaceSetup setup) => RaceSimulator.Gates(setup);

    /// <summary>
    /// The Skill draw for every entry, drawn once: an entry's own skills are
    /// taken verbatim; otherwise up to <see cref="KitSize"/> distinct normal
    /// skills compatible with its style and the course's distance are drawn
    /// from the race seed. Empty for every entry when the race denies skills.
    /// </summary>
    public static IReadOnlyList<SkillInfo>[] Kits(ContentPack pack, RaceSetup setup)
    {
        IReadOnlyList<SkillInfo>[] kits = new IReadOnlyList<SkillInfo>[setup.Entries.Length];
        // With skills denied, every entry still gets an empty list rather than null, so callers
        // can index any entry.
        if (!setup.EffectiveRules.Skills)
        {
            Array.Fill(kits, Array.Empty<SkillInfo>());
            return kits;
        }

        DistanceClass distance = pack.GetCourse(setup.CourseKey).DistanceClass;
        // Normal skills are sorted by key with ordinal comparison, so a given seed always draws
        // the same kit whatever order the pack's dictionary yields.
        SkillInfo[] normals = [.. pack.Skills.Values
            .Where(s => s.Tier == "normal" && !s.Inherited)
            .OrderBy(s => s.Key, StringComparer.Ordinal)];

        // A null Style or Distance on a skill matches any entry. Names are compared to the enum's
        // ToString without regard to case.
        bool Compatible(RaceEntry e, SkillInfo s) =>
            (s.Style == null || string.Equals(s.Style, e.Style.ToString(), StringComparison.OrdinalIgnoreCase))
            && (s.Distance == null || string.Equals(s.Distance, distance.ToString(), StringComparison.OrdinalIgnoreCase));

        for (int i = 0; i < setup.Entries.Length; i++)
        {
            RaceEntry e = setup.Entries[i];
            IEnumerable<string> keys;
            if (e.Skills != null)
                keys = e.Skills;
            else
            {
                // Each entry draws from its own stream of the race seed.
                Rng rng = Rng.Derive(setup.Seed, 51000UL + (ulong)i);
                List<SkillInfo> pool = normals
                    .Where(s => Compatible(e, s) && s.Weather == null && !s.CourseOnly)
                    .ToList();
                List<string> drawn = [];
                while (drawn.Count < KitSize && pool.Count > 0)
                {
                    // Each pick is removed from the pool, so a drawn kit never repeats a key; when
                    // the pool holds fewer than KitSize skills, the kit is simply shorter.
                    int pick = rng.Next(pool.Count);
                    drawn.Add(pool[pick].Key);
                    pool.RemoveAt(pick);
                }
                keys = drawn;
            }
            // Own skills may repeat keys and are deduplicated here. Every key must exist in
            // pack.Skills, or the indexer throws.
            List<SkillInfo> infos = [.. keys.Distinct()
                .Select(k => pack.Skills[k])];

            // A skill gives way to one in the same kit that upgrades it.
            infos.RemoveAll(s => infos.Any(g => g.Upgrades == s.Key));

            kits[i] = infos;
        }

        return kits;
    }

}
/// <summary>
/// The career callbacks — every place a strategy's answer is asked for.
/// </summary>
public interface ICareerPolicy
{
    string Name { get; }

    /// <summary>The action for this turn.</summary>
    CareerAction Choose(CareerRun run, TurnPreview preview);

    /// <summary>The shop key this turn buys before the choice, or null.</summary>
    string? NextBuy(CareerRun run, TurnPreview preview) => null;

    /// <summary>Break a gated evolution instead.</summary>
    bool CancelsEvolution(CareerRun run, EvolutionOffer offer) => false;

    /// <summary>Hold the Everstone through an evolution this turn instead.</summary>
    bool HoldsEverstone(CareerRun run, EvolutionOffer offer) => false;

    /// <summary>The held stone's key to spend now, or null to save it.</summary>
    string? UsesStone(CareerRun run) => null;

    /// <summary>The TM key to spend now, or null to hold it.</summary>
    string? UsesTm(CareerRun run) => null;

    /// <summary>The event's answer; the default takes option 0.</summary>
    int AnswerEvent(CareerRun run, EventOffer offer) => 0;

    /// <summary>The held-item key to equip in this race, or null for none. The default never equips.</summary>
    string? HoldsItem(CareerRun run, RacePreview race) => null;

    /// <summary>The moves in the run's kit to ride in this race, or <see langword="null"/> to keep the equipped selection.</summary>
    IReadOnlyList<string>? EquipsMoves(CareerRun run, RacePreview race) => null;

    /// <summary>Race the duel again rather than accept its outcome.</summary>
    bool Retries(CareerRun run, RetryOffer offer) => false;
}
