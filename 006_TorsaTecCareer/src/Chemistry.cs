using System.Text.Json.Serialization;

namespace TorsaTec.Career;

using TorsaTec.Sim;

/// <summary>The rules behind the chemistry marks: the share each mark gives, the clicks each mark needs, how shared wins count, and the dex bounds of the regions.</summary>
public sealed record ChemistryRules(
    int[]? Share = null, int[]? Marks = null, int WinsPer = 1, int WinsMax = 0, int[]? Regions = null, string[]? RegionNames = null)
{
    /// <summary>
    /// Shared wins turn into clicks in whole steps, capped at WinsMax: with WinsPer 2 and WinsMax
    /// 1, five shared wins give 5/2 = 2, clamped to 1. A WinsMax of 0 turns wins off.
    /// </summary>
    public int WinClicks(int shared) => WinsPer < 1 ? 0 : Math.Clamp(shared / WinsPer, 0, Math.Max(0, WinsMax));

    /// <summary>
    /// Share is indexed by the mark's value, so it only holds while the marks map onto 0, 1 and 2;
    /// anything but three entries gives a flat 100.
    /// </summary>
    public int ShareOf(ChemistryMark m) => Share is { Length: 3 } share ? share[(int)m] : 100;

    public ChemistryMark MarkFor(int clicks) =>
        Marks is not { Length: 2 } marks ? default
        : clicks >= marks[1] ? ChemistryMark.Great
        : clicks >= marks[0] ? ChemistryMark.Good : default;

    /// <summary>The region a dex number falls in: the first bound it does not pass, the last name past them all. Null where the regions are not set up.</summary>
    public string? Region(int dex)
    {
        // Names must outnumber bounds by one, the last name catching every dex past the final
        // bound; e.g. bounds [151, 251] with three names put dex 200 in the second.
        if (Regions is not { Length: > 0 } bounds || RegionNames is not { } names || names.Length != bounds.Length + 1) return null;
        for (var i = 0; i < bounds.Length; i++)
            if (dex <= bounds[i]) return names[i];
        return names[^1];
    }

    public IReadOnlyList<string> Check()
    {
        var problems = new List<string>();
        // Rules with neither share nor marks mean chemistry is off, so nothing else is checked.
        if (Share == null && Marks == null) return problems;
        if (Share is not { Length: 3 } share || share.Any(v => v < 0)) problems.Add("chemistry.share needs three percents (△, ○, ◎)");
        if (Marks is not { Length: 2 } marks || marks[0] < 1 || marks[1] <= marks[0]) problems.Add("chemistry.marks is [○, ◎]: the clicks each needs, rising, from 1");
        if (WinsMax < 0) problems.Add("chemistry.winsMax is 0 or more");
        if (WinsPer < 1) problems.Add("chemistry.winsPer is 1 or more");
        if (Regions is { } regions)
        {
            // Equal neighbours count as a fault too, since the later region could never be
            // reached.
            for (var i = 1; i < regions.Length; i++)
                if (regions[i] <= regions[i - 1]) problems.Add("chemistry.regions must rise");
            if (RegionNames == null || RegionNames.Length != regions.Length + 1)
                problems.Add("chemistry.regionNames needs one name more than chemistry.regions has numbers");
        }
        return problems;
    }
}

/// <summary>What one coach is worth to one racer: the three parts lined up, with why each fell the way it did.</summary>
public sealed record CoachChemistry(
    int Place, ChemistryMark Mark, int Clicks, string? Type, bool Shape, string? Region, int SharedWins, int WinClicks)
{
    [JsonIgnore] public string Symbol => Chemistries.Symbol(Mark);

    /// <summary>One line for this coach: what lined up and what didn't, and the race wins shared with its mentor or mentors.</summary>
    public string Why(bool mentor)
    {
        var lined = new List<string>();
        if (Type != null) lined.Add(CareerText.Format("coaches.why.type", ("type", CareerText.Name("type", Type, CareerText.Cap(Type)))));
        if (Shape) lined.Add(CareerText.Get("coaches.why.shape"));
        if (Region != null) lined.Add(CareerText.Format("coaches.why.region", ("region", CareerShown.RegionShown(Region))));
        // Shared wins that gave no click are left out of the line.
        var wins = WinClicks == 0 ? ""
            : mentor ? CareerText.Format("coaches.why.wins-coach", SharedWins) : CareerText.Format("coaches.why.wins-coaches", SharedWins);
        if (lined.Count == 0)
            return wins.Length == 0 ? CareerText.Get("coaches.why.none") : CareerText.Cap(CareerText.Format("coaches.why.wins", ("wins", wins)));
        var kin = CareerText.List(lined, false);
        return CareerText.Cap(wins.Length == 0 ? CareerText.Format("coaches.why.kin", ("kin", kin))
            : CareerText.Format("coaches.why.kin-wins", ("kin", kin), ("wins", wins)));
    }
}

/// <summary>The chemistry game: the coaches measured against the racer, in line order.</summary>
public static class Chemistries
{
    public static string Symbol(ChemistryMark m) => m switch { ChemistryMark.Great => "◎", ChemistryMark.Good => "○", _ => "△" };

    public static string Word(ChemistryMark m) => m.ToString();

    /// <summary>One coach against the racer.</summary>
    public static CoachChemistry Of(CoachRules rules, ContentPack pack, Species racer, CoachMember m)
    {
        var cr = rules.ChemistryRule;
        var of = pack.FindSpecies(m.Card.Species);
        // The first of the racer's types that the coach also has, in the racer's order; an unknown
        // coach species lines up on nothing.
        var type = of == null ? null : racer.Types.FirstOrDefault(of.Types.Contains);
        // Two empty shapes are not a match.
        var shape = of is { Shape.Length: > 0 } && of.Shape == racer.Shape;
        // A region counts only when both dex numbers resolve to the same non-null region, so with
        // the regions not set up this part never adds a click.
        var region = of == null ? null : cr.Region(of.Id) is { } r && r == cr.Region(racer.Id) ? r : null;

        var shared = SharedWins(m);
        var wins = cr.WinClicks(shared);
        // Each of type, shape and region gives at most one click, with win clicks added on top, so
        // the total runs from 0 to 3 plus WinsMax.
        var clicks = (type == null ? 0 : 1) + (shape ? 1 : 0) + (region == null ? 0 : 1) + wins;
        return new CoachChemistry(m.Place, cr.MarkFor(clicks), clicks, type, shape, region, shared, wins);
    }

    public static IReadOnlyList<CoachChemistry> Of(CoachRules rules, ContentPack pack, Species racer, IReadOnlyList<CoachCard> coaches)
        => CoachLift.MembersOf(coaches).Select(m => Of(rules, pack, racer, m)).ToArray();

    /// <summary>How many of a coach's big races its mentors won too: the lineage's mentor where the coach has one, the card's mentor list otherwise.</summary>
    public static int SharedWins(CoachMember m)
    {
        // Sets keep a race won more than once from counting twice on either side.
        var mine = new HashSet<string>((m.Card.BigWins ?? Array.Empty<HallWin>()).Select(w => w.Race));
        // A lineage mentor replaces the card's list rather than adding to it.
        var mentors = m.Of is { } o ? new[] { o } : m.Card.MentorList.ToArray();
        var theirs = new HashSet<string>(mentors.SelectMany(o => o.BigWins ?? Array.Empty<HallWin>()).Select(w => w.Race));
        return mine.Count(theirs.Contains);
    }
}

/// <summary>What one coach's lesson gave the racer: stats, a grade moved from one to another, or levels of a hint.</summary>
public sealed record CoachLanded(
    int Place, CoachLessonKind Kind, string Key,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int[]? Stats = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Grade? From = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Grade? To = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Levels = null)
{
    /// <summary>
    /// A hint always lands at least one level, even with no levels stored or a stored 0.
    /// </summary>
    [JsonIgnore] public int HintLevels => Levels is { } levels && levels > 1 ? levels : 1;

    /// <summary>
    /// Stats of any length but five read as all zeros.
    /// </summary>
    [JsonIgnore] public StatBlock StatBlock =>
        Stats is { Length: 5 } s ? new StatBlock(s[0], s[1], s[2], s[3], s[4]) : new StatBlock(0, 0, 0, 0, 0);
}
