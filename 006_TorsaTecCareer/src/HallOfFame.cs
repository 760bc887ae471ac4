using System.Globalization;
using System.Text.RegularExpressions;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// The Hall of Fame: finished careers enshrined as frozen copies of what each run did.
/// </summary>
public static class HallOfFame
{
    /// <summary>Build the Hall entry of a finished career from its result, build, wins, cups and grades.</summary>
    public static HallEntry Entry(CareerRun run)
    {
        var content = run.Content;
        var result = run.Result();
        var species = run.Species;
        var build = result.Entry;
        var scenario = content.Scenario;
        // Wins in goal races, named by their tier.
        var wins = run.State.Races.Where(r => r.Placing == 1)
            .Select(r => (r, race: scenario.RaceOf(r)))
            .Where(x => x.race is { Goal: true }).Select(x => new HallWin(
                x.r.Turn, x.r.Key, x.race.Name,
                scenario.Tiers.FirstOrDefault(t => t.Key == x.race.Tier)?.Name ?? x.race.Tier)).ToArray();
        // Cups count every win in a graded tier, goal race or not. Each cup is tagged with the
        // species the trainee ran as on that turn.
        var cups = run.State.Races.Where(r => r.Placing == 1)
            .Select(r => (r, race: scenario.RaceOf(r)))
            .Where(x => x.race is { Tier: var tier } &&
                scenario.Tiers.FirstOrDefault(t => t.Key == tier) is { Graded: true }).Select(x => new HallCup(
                x.r.Turn, x.r.Key, x.race.Name, SpeciesOn(run, x.r.Turn))).ToArray();
        // The ability counts as hidden only when the species lists it and marks it hidden; an
        // unlisted ability is not hidden.
        bool hidden = species.Abilities.FirstOrDefault(a => a.Key == build.Ability)?.Hidden == true;
        // Style aptitudes are included only when the run has style grades for this species. Other
        // aptitudes are always included.
        var apts = Apts.All.Where(a => !Apts.IsStyle(a) || run.StyleGradesOf(species) is not null).ToArray();
        var grades = apts.ToDictionary(a => a, a => run.GradeOf(species, a));
        // The steps are copied so later changes to the run state don't reach the saved entry. An
        // empty set is stored as null.
        var steps = run.State.Steps is { Count: > 0 } s ? new Dictionary<string, AptitudeSteps>(s) : null;
        // The default lessons this entry can teach, from its final and its own grades.
        CoachLessons? grants = CoachTeaching.Default(content.Coaches,
            [build.Stats.Speed, build.Stats.Stamina, build.Stats.Power, build.Stats.Guts, build.Stats.Focus],
            grades, apts.ToDictionary(a => a, a => run.Grades.Of(species, a)));
        // The favourite follows the racer's own skills when they point to one.
        if (grants is not null && CoachTeaching.DefaultFavourite(content.Coaches, build.Skills?.ToArray(), run.Pack) is { } own)
            grants = grants with { Favourite = own };
        // Stars are stored as at least 1, the same floor Clean applies when reading.
        return new(run.Start.Seed, run.Start.Species, result.Species, result.Shiny, Math.Max(1, run.Start.Stars),
            run.Start.Nature, build.Ability, hidden, run.Start.Entry, result.Grade, result.Score, result.StatTotal,
            [build.Stats.Speed, build.Stats.Stamina, build.Stats.Power, build.Stats.Guts, build.Stats.Focus],
            build.Style, build.Skills?.ToArray() ?? [], run.State.Level, result.GoalsCleared,
            result.Goals, result.Completed, result.Ending, result.LastTurn, result.Races, result.Wins, result.Fans, wins,
            result.Egg, Titles: result.Titles is { Count: > 0 } ts
                ? [.. ts.Select(t => new HallTitle(t.Key, t.Name,
                    [t.Paid.Speed, t.Paid.Stamina, t.Paid.Power, t.Paid.Guts, t.Paid.Focus]))] : null,
            Grades: grades.ToDictionary(g => Apts.Key(g.Key), g => g.Value), Steps: steps,
            Teaches: grants, Coaches: run.Coaches.Count == 0 ? null
                : [.. run.Coaches.Select(c => c with { Mentors = null })],
            Cups: cups,
            Streak: Streak(run.State.Races),
            Difficulty: run.Difficulty?.Key,
            Deck: run.Start.Deck is { Length: > 0 } d ? [.. d.Where(c => c?.Species is { Length: > 0 })] : null,
            SignatureLevel: run.SignatureLevelsOn ? run.SignatureLevel : null);
    }

    /// <summary>Longest run of consecutive 1st-places in finish order.</summary>
    public static int Streak(IEnumerable<RaceRecord> races)
    {
        int run = 0, best = 0;
        foreach (var r in races.OrderBy(r => r.Turn))
            best = Math.Max(best, run = r.Placing == 1 ? run + 1 : 0);
        return best;
    }

    /// <summary>The species the trainee ran as on a given turn: every evolution that wasn't cancelled
    /// and came before that turn, replayed in order.</summary>
    public static string SpeciesOn(CareerRun run, int turn)
    {
        string species = run.Start.Species;
        foreach (var e in run.State.Evolutions)
            if (!e.Cancelled && e.Turn < turn) species = e.To;
        return species;
    }

    /// <summary>Save a picked teaching programme against a Hall entry. `null` when there's no such entry
    /// or no lessons could be picked; otherwise the updated entry.</summary>
    public static HallEntry? Teach(this CareerCollection collection, CareerContent content,
        ContentPack pack, CoachKey key, Stat stat, Apt? aptitude, string? favourite = null)
    {
        int i = collection.Hall.FindIndex(key.Is);
        if (i < 0) return null;
        var entry = collection.Hall[i];
        var grades = content.GradesFor(pack);
        // Without a given favourite, keep the one the entry's lessons already carry.
        favourite ??= CoachPicks.Lessons(content, entry, pack)?.Favourite;
        var next = CoachTeaching.Pick(content.Coaches, entry.StatList, CoachPicks.FinalGrades(entry, grades),
            CoachPicks.OwnGrades(entry, grades), stat, aptitude, favourite, entry.SkillList, pack);
        // When no lessons can be picked, the stored entry is left untouched.
        if (next is null) return null;
        collection.Hall[i] = entry with { Teaches = next };
        return collection.Hall[i];
    }

    /// <summary>The saved Hall entry of THIS run, if it was joined.</summary>
    public static HallEntry? Joined(this CareerCollection collection, CareerRun run) =>
        collection.Hall.FirstOrDefault(h => h.Of(run));

    /// <summary>Enshrine a finished career (idempotent). The entry's Date is filled by the caller.</summary>
    public static HallEntry Enshrine(this CareerCollection collection, CareerRun run, CareerEgg egg)
    {
        if (!run.IsOver) throw new InvalidOperationException(
            "The career isn't over yet: its racer joins the Hall of Fame when it ends.");
        var joined = collection.Joined(run);
        // A run already joined returns its saved entry unchanged, and the egg passed in is
        // ignored.
        if (joined is not null) return joined;          // already joined
        var entry = HallOfFame.Entry(run) with
        { Egg = egg, Career = Math.Max(collection.Hauls.Count, collection.Hall.Count + 1),
          Entry = collection.Resolve(run.Start.Entry) };
        collection.Hall.Add(entry);
        return entry;
    }

    /// <summary>
    /// Date a joined racer's Hall entry. Returns false when the run isn't joined or its entry
    /// is already dated — the first date stays.
    /// </summary>
    public static bool Dated(this CareerCollection collection, CareerRun run, string date)
    {
        int i = collection.Hall.FindIndex(h => h.Of(run));
        // Only the first date is kept, so later calls never overwrite it.
        if (i < 0 || collection.Hall[i].Date != null) return false;
        collection.Hall[i] = collection.Hall[i] with { Date = date };
        return true;
    }

    // The career ranking: one order for every listing of the Hall.

    /// <summary>Best-first: score, then goals, then wins, then the earlier career, then the seed.</summary>
    public static IReadOnlyList<HallEntry> Ranked(IEnumerable<HallEntry> entries) => [.. entries
        .OrderByDescending(h => h.Score).ThenByDescending(h => h.GoalsCleared)
        .ThenByDescending(h => h.Wins).ThenBy(h => h.Career).ThenBy(h => h.Seed)];

    /// <summary>The barn, best-first.</summary>
    public static IReadOnlyList<HallEntry> Best(this CareerCollection collection) => Ranked(collection.Hall);

    /// <summary>THIS entry's place in the ranking, 1-based. 0 when the entry isn't in the Hall.</summary>
    public static int Place(this CareerCollection collection, HallEntry entry)
    {
        var ranked = Best(collection);
        // Entries are identified by seed and racer, the same key Clean dedupes on. The passed
        // entry need not be the same instance.
        for (int i = 0; i < ranked.Count; i++) if (ranked[i].Seed == entry.Seed && ranked[i].Racer == entry.Racer) return i + 1;
        return 0;
    }

    /// <summary>
    /// Read a hall's rows. Deduped by (seed, racer); rows missing the species or racer are dropped,
    /// and the optional fields are tidied to their defaults so an older file loads unchanged.
    /// </summary>
    public static List<HallEntry> Clean(List<HallEntry>? hall)
    {
        var seen = new HashSet<(ulong, string)>();
        return [.. (hall ?? [])
            .Where(h => h is { Species.Length: > 0, Racer.Length: > 0 } && seen.Add((h.Seed, h.Racer)))
            .Select(h => h with
            {
                Stars = Math.Max(1, h.Stars),
                Stats = h.Stats is { Length: 5 } ? h.Stats : new int[5],
                Skills = h.Skills ?? [],
                BigWins = (h.BigWins ?? []).Where(w => w is { Name.Length: > 0 }).ToArray(),
                Egg = h.Egg?.Species is { Length: > 0 } ? h.Egg : null,
                Titles = h.Titles is { } ts
                    ? ts.Where(t => t is { Key.Length: > 0, Name.Length: > 0 }).ToArray() is { Length: > 0 } kept
                        ? kept : null : null,
                Teaches = h.Teaches is { Valid: true } ? h.Teaches : null,
                Coaches = h.Coaches is { } cs
                    ? cs.Where(c => c is { Species.Length: > 0, Racer.Length: > 0, Teaches.Valid: true })
                        .Take(2).Select(c => c with { Mentors = null }).ToArray() is { Length: > 0 } keptCoaches
                        ? keptCoaches : null : null,
                Cups = h.Cups?.Where(c => c is { Species.Length: > 0, Race.Length: > 0 })
                    .Select(c => c with { Name = c.Name ?? c.Race }).ToArray(),
                Grades = h.Grades is { Count: > 0 } ? h.Grades : null,
                Steps = h.Steps is { Count: > 0 } ? h.Steps : null,
                Grade = h.Grade ?? "", Ending = h.Ending ?? "",
                Deck = h.Deck?.Where(c => c?.Species is { Length: > 0 }).ToArray() is { Length: > 0 } d ? d : null,
            })];
    }

    /// <summary>THIS entry's partners: its deck, each with the bond it ended at from the matching haul's
    /// `Bonds`; without a deck, the haul's bonds alone.</summary>
    public static IReadOnlyList<HallPartner> Partners(this CareerCollection collection, HallEntry h)
    {
        // Without a matching haul there are no bonds, and a deckless entry then has no partners.
        var ended = collection.Hauls.FirstOrDefault(r => r.Seed == h.Seed && r.Racer == h.Racer)
            ?.Bonds ?? [];
        return h.Deck is { Length: > 0 } deck
            ? [.. deck.Select(c =>
            {
                var grown = ended.FirstOrDefault(b => b.Species == c.Species);
                // A deck card with no matching haul bond gets a null end bond. Its starting bond
                // comes from the card.
                return new HallPartner(c.Species, c.BondLevel, grown?.To, c.Nature);
            })]
            : [.. ended.Select(b => new HallPartner(b.Species, b.From, b.To))];
    }

    /// <summary>The goal this entry's career missed, read from its ending, or `null` when it completed
    /// or the ending reports no miss.</summary>
    public static HallMiss? Miss(this HallEntry h, ScenarioRules scenario)
    {
        if (h.Completed) return null;
        var m = MissLine.Match(h.Ending);
        if (!m.Success) return null;
        string name = m.Groups[2].Value;
        // A "top N" goal wants N, "a win" wants 1, and "run it" wants 0, since only finishing was
        // asked.
        int want = m.Groups[4].Success ? int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture)
            : m.Groups[3].Value == "a win" ? 1 : 0;
        var races = scenario.Goals.Where(g => g.Name == name).ToList();
        // Several goals can share a name, so the one set on the entry's last turn is preferred.
        // Otherwise the first goal with that name is used, and the race is null when none matches.
        var race = races.FirstOrDefault(g => g.Turn == h.LastTurn) ?? races.FirstOrDefault();
        return new(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), name, race, want);
    }

    /// <summary>
    /// Group 1 is the placing, group 2 the race name and group 3 the goal phrase. Group 4 holds the
    /// number only for "top N" goals. For example, "Finished 5th in the Cup; the goal was top 3."
    /// gives placing 5 and want 3.
    /// </summary>
    static readonly Regex MissLine = new(@"^Finished (\d+)(?:st|nd|rd|th) in the (.+); the goal was (a win|run it|top (\d+))\.$",
        RegexOptions.CultureInvariant);

    /// <summary>One library row: the flat summary line of a Hall entry.</summary>
    public static string Line(HallEntry h, CareerContent content, ContentPack pack)
    {
        // The ability's name from the species, else its key.
        string ability = pack.FindSpecies(h.Species)?.Abilities.FirstOrDefault(a => a.Key == h.Ability)?.Name ?? h.Ability ?? "";
        // Only a found name is localised; an empty ability leaves the line without an ability
        // part.
        if (ability.Length > 0) ability = CareerText.Name("ability", h.Ability, ability);
        var c = CultureInfo.InvariantCulture;
        // A species' display name, falling back to its key.
        string nm(string key) => CareerText.Name("species", key, pack.FindSpecies(key)?.Name ?? key);
        string who = h.Shiny ? CareerText.Format("hall-lib.shiny", ("name", nm(h.Species))) : nm(h.Species);
        // When the entry evolved, the line names both the final species and the racer it started
        // as.
        if (h.Species != h.Racer) who = CareerText.Format("hall-lib.from", ("name", who), ("racer", nm(h.Racer)));
        string nat = content.Individual.Nature(h.Nature) is { } nv ? CareerText.Name("nature", nv.Key, nv.Name) : CareerText.Get("traits.no-nature");
        var wins = new List<(string, object)>
        {
            ("who", who), ("stars", CareerText.Format("hall-lib.stars", h.Stars)), ("nature", nat),
            ("grade", h.Grade),
            ("score", h.Score.ToString("N0", c)), ("cleared", h.GoalsCleared), ("goals", h.Goals),
            ("record", CareerText.Format("hall-lib.wins", h.Wins,
                ("races", CareerText.Format("hall-lib.races", h.Races)))),
        };
        // The ability variant is used only when an ability name exists, and a hidden ability gets
        // its own wording.
        return ability.Length == 0 ? CareerText.Format("hall-lib.line", [.. wins])
            : CareerText.Format("hall-lib.line-ability",
            [.. wins, ("ability", h.Hidden ? CareerText.Format("hall-lib.hidden", ("ability", ability)) : ability)]);
    }
}
