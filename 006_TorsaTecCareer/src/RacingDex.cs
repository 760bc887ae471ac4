using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>What one racing cup is worth toward the dex: the content fact behind a
/// won race.</summary>
public sealed record DexCup(string Race, string Name, int Turn, string Season,
    int Career, string Date);

/// <summary>A racer in the racing dex.</summary>
public sealed record DexRacer(int Number, string Species, string Name,
    IReadOnlyList<DexCup> Cups)
{
    public bool Won => Cups.Count > 0;
    public DexCup? First => Cups.Count > 0 ? Cups[0] : null;
}

public sealed record DexMilestone(int Cups, string Title);

/// <summary>The racing dex's rules, from `racing-dex.json`.</summary>
public sealed record DexRules(string? Name = null, DexMilestone[]? Milestones = null)
{
    public static readonly DexRules None = new((string?)null);

    [JsonIgnore]
    public string Label => string.IsNullOrWhiteSpace(Name) ? CareerText.Get("dex.label")
        : CareerText.Content("dex.racing.name", Name);
    [JsonIgnore]
    public IReadOnlyList<DexMilestone> MilestoneList => Milestones ?? Array.Empty<DexMilestone>();

    public static DexRules FromJson(string json)
    {
        // A JSON "null" document deserializes to null and falls back to the empty rules.
        return JsonSerializer.Deserialize<DexRules>(json, ContentJson.Options) ?? None;
    }

    public static DexRules Load(string dir)
    {
        string file = Path.Combine(dir, "racing-dex.json");
        // A missing rules file means no name and no milestones rather than an error.
        return File.Exists(file) ? FromJson(File.ReadAllText(file)) : None;
    }

    /// <summary>What is wrong with these rules.</summary>
    public IReadOnlyList<string> Check(int racers)
    {
        var faults = new List<string>();
        IReadOnlyList<DexMilestone> list = MilestoneList;
        for (int i = 0; i < list.Count; i++)
        {
            var m = list[i];
            if (string.IsNullOrWhiteSpace(m.Title)) faults.Add($"milestone {i + 1} has no title");
            if (m.Cups < 1) faults.Add($"milestone '{m.Title}' takes {m.Cups} cups: at least 1");
            // Won counts species with a cup, so a milestone above the racer count could never be
            // reached.
            if (m.Cups > racers) faults.Add($"milestone '{m.Title}' takes {m.Cups} cups,"
                + $" over the {racers} racers");
            // Each milestone must take strictly more cups than the one before, in file order, e.g.
            // 3 then 3 is a fault.
            if (i > 0 && m.Cups <= list[i - 1].Cups)
                faults.Add($"milestone '{m.Title}' takes {m.Cups} cups, no more than"
                    + $" '{list[i - 1].Title}'");
        }
        // Duplicate titles are reported once per title, not once per extra copy.
        foreach (var twice in list.GroupBy(m => m.Title).Where(g => g.Count() > 1))
            faults.Add($"title '{twice.Key}' is in racing-dex.json twice");
        return faults;
    }
}

/// <summary>One climbable rung of the racing dex.</summary>
public sealed record DexTitle(int Cups, string Name, bool Got);

/// <summary>The racing dex — a notebook of who you have run, won and when.</summary>
public sealed class RacingDex
{
    public RacingDex(DexRules rules, IReadOnlyList<DexRacer> racers)
    {
        Rules = rules;
        Racers = racers;
        Won = racers.Count(r => r.Won);
        // Titles are sorted here regardless of file order, so Title and Next stay right even when
        // Check has reported unordered milestones.
        Titles = rules.MilestoneList.OrderBy(m => m.Cups)
            .Select(m => new DexTitle(m.Cups, m.Title, Won >= m.Cups)).ToArray();
    }

    public DexRules Rules { get; }
    public IReadOnlyList<DexRacer> Racers { get; }
    public int Won { get; }
    public int Total => Racers.Count;
    public int Cups => Racers.Sum(r => r.Cups.Count);

    /// <summary>Every <see cref="DexRules.Milestones"/> rung, ascending, with whether it
    /// is won.</summary>
    public IReadOnlyList<DexTitle> Titles { get; }
    /// <summary>The highest rung won, or none.</summary>
    public DexTitle? Title => Titles.LastOrDefault(t => t.Got);
    /// <summary>The next rung up, or none.</summary>
    public DexTitle? Next => Titles.FirstOrDefault(t => !t.Got);
    /// <summary>
    /// With 4 species won and the next rung at 10 cups, this formats won 4 and cups 10; null once
    /// every rung is got.
    /// </summary>
    public string? NextText => Next is { } next
        ? CareerText.Format("dex.progress", ("won", Won), ("cups", next.Cups)) : null;

    /// <summary>The racer a species stands for, or none.</summary>
    public DexRacer? Find(string species) => Racers.FirstOrDefault(r => r.Species == species);

    /// <summary>Reads the dex: every species but the legendary ones, against every cup
    /// the collection's hall kept.</summary>
    public static RacingDex Read(ContentPack pack, CareerContent content, DexRules rules,
        CareerCollection? collection)
    {
        return Read(pack, content, rules, collection?.Hall ?? new List<HallEntry>());
    }

    /// <summary>As <see cref="Read(ContentPack, CareerContent, DexRules, CareerCollection?)"/>,
    /// over any hall.</summary>
    public static RacingDex Read(ContentPack pack, CareerContent content, DexRules rules,
        IEnumerable<HallEntry> hall)
    {
        // Legendary species never enter the dex; ordering by id, then key, keeps the racer order
        // stable when ids repeat.
        TorsaTec.Sim.Species[] species = pack.Species.Where(s => !s.Legendary)
            .OrderBy(s => s.Id).ThenBy(s => s.Key, StringComparer.Ordinal).ToArray();
        // Keyed by species key, so a hall cup for a legendary or unknown species finds no list and
        // is ignored; duplicate keys would throw here.
        var won = species.ToDictionary(s => s.Key, _ => new List<DexCup>());
        foreach (var h in hall)
        foreach (var (key, cup) in CupsOf(h, content))
            if (won.TryGetValue(key, out var cups)) cups.Add(cup);
        var racers = species.Select(s => new DexRacer(s.Id, s.Key, s.Name,
            won[s.Key].OrderBy(c => c.Career <= 0 ? int.MaxValue : c.Career)
                .ThenBy(c => c.Turn).ToArray())).ToArray();
        return new RacingDex(rules, racers);
    }

    /// <summary>The racing-dex cups one hall keeps: its kept cups (<see cref="HallCup"/>)
    /// when it has them, else each graded win (<see cref="HallWin"/>).</summary>
    public static IEnumerable<(string Species, DexCup Cup)> CupsOf(HallEntry h,
        CareerContent content)
    {
        // A hall with kept cups uses only those and never falls back to its win list, even when
        // the kept list is empty.
        if (h.Cups is not null)
        {
            foreach (var c in h.Cups)
                if (c?.Species is { Length: > 0 })
                    yield return (c.Species, new DexCup(c.Race, c.Name, c.Turn,
                        Season(content, c.Turn), h.Career, h.Date));
            yield break;
        }
        foreach (var w in h.WinList)
            if (Graded(content, w.Tier))
                yield return (h.Species, new DexCup(w.Race, w.Name, w.Turn,
                    Season(content, w.Turn), h.Career, h.Date));
    }

    /// <summary>Whether a tier, by key or name, is one of the scenario's graded tiers.</summary>
    public static bool Graded(CareerContent content, string? tier)
    {
        // Key or name match ignores case, and only tiers marked graded count.
        return tier is not null && content.Scenario.Tiers
            .Any(t => t.Graded && (string.Equals(t.Key, tier, StringComparison.OrdinalIgnoreCase)
                || string.Equals(t.Name, tier, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Which shown year a cup is won in, or the finale for a turn outside the
    /// years.</summary>
    public static string Season(CareerContent content, int turn)
    {
        int year = content.YearOf(turn);
        // A year index below zero or past the rules' years is shown as the finale.
        return year is >= 0 && year < content.Rules.Years.Length
            ? CareerText.Format("dex.season",
                ("year", CareerShown.YearShown(content, year)))
            : CareerShown.ShownFinale(content.Scenario);
    }
}
