namespace TorsaTec.Career;

using TorsaTec.Sim;

/// <summary>A named title: what it takes, how often, where and at which place, and what it pays per finishing place.</summary>
public sealed record TitleRule(
    string Key, string Name,
    string Takes = "",
    string[]? Races = null, string[]? Tiers = null, string[]? Ground = null, string[]? Distance = null,
    int Count = 0, string? Each = null,
    int Place = 1, int[]? Pays = null)
{
    /// <summary>Mirrors <see cref="TitleRule.Each"/>: one rule per track (a win at each).</summary>
    public const string EachVenue = "venue";
    /// <summary>Mirrors <see cref="TitleRule.Each"/>: one rule per distance a run was raced over (a win over each).</summary>
    public const string EachDistance = "distance";
    /// <summary>Mirrors <see cref="TitleRule.Each"/>: one rule per ground type a run faced it on (a win on each).</summary>
    public const string EachGround = "ground";

    /// <summary>The ground types a rule can name.</summary>
    public static readonly string[] Grounds = ["land", "water", "mountain", "sky", "rough", "mixed"];
    /// <summary>What a rule can enumerate <see cref="Each"/> over: the track the race was at, the distance it was run over, or the ground it faced it on.</summary>
    public static readonly string[] Kinds = [EachVenue, EachDistance, EachGround];

    /// <summary>One prize per finishing place, first through fifth; all zero unless exactly five are given.</summary>
    public IReadOnlyList<int> PayList => Pays is { Length: 5 } ps ? ps : [0, 0, 0, 0, 0];
    /// <summary>Empty when nothing is paid, so a display can leave the rule's text out of a list of other rules' stats.</summary>
    public string PaysText => TitleTexts.Stats(PayList);

    /// <summary>True when the rule neither counts wins nor enumerates over anything.</summary>
    public bool EveryRun => Count == 0 && Each is null;
}

/// <summary>A title a career once held, kept as what the rule paid rather than the race: the rule is part of the game's sources and can change, and what it paid is not.</summary>
public sealed record TitleRecord(string Key, int[] Paid);

/// <summary>A title as the game has one: its rule, and what the first to hold it was paid for holding it.</summary>
public sealed record CareerTitle(string Key, string Name, TitleRule Rule, StatBlock Paid)
{
    /// <summary>
    /// A zero total takes its own wording rather than going through Stats, and the five values are
    /// passed in the same order Stats pairs with StatBlock.Names.
    /// </summary>
    public string PaidText => Paid.Speed + Paid.Stamina + Paid.Power + Paid.Guts + Paid.Focus == 0 ? CareerText.Get("titles.paid-nothing") : TitleTexts.Stats([Paid.Speed, Paid.Stamina, Paid.Power, Paid.Guts, Paid.Focus]);
}

/// <summary>How far a player is from a title: what the rule asks, what the run has gone towards it, and what, if anything, is left of it.</summary>
public sealed record TitleStanding(TitleRule Rule, int Have, int Need, bool Earned, bool Open, IReadOnlyList<string> Left);

/// <summary>How a title's rule reads: the stats it pays as in the run report ("+4 Speed +3 Stamina"), a distance in the words the table uses.</summary>
public static class TitleTexts
{
    public static string Stats(IReadOnlyList<int> stats)
    {
        // Five equal positive values collapse into one phrase: [2,2,2,2,2] reads as a single "all
        // stats" text with n = 2. Equal zeros or negatives don't collapse and fall through below.
        if (stats.Count == 5 && stats[0] > 0 && stats.All(s => s == stats[0])) return CareerText.Format("titles.stats-all", ("n", stats[0]));
        // Only the first five entries are read, and index i is named by StatBlock.Names[i], so the
        // list must follow that array's order. Zero entries are dropped and negatives kept:
        // [4,3,0,0,0] gives two parts.
        var parts = Enumerable.Range(0, Math.Min(5, stats.Count)).Where(i => stats[i] != 0)
            .Select(i => CareerText.Format("titles.stat", ("n", stats[i]), ("stat", StatBlock.Names[i]))).ToArray();
        // An empty list or one of only zeros leaves no parts and reads as the "nothing" text.
        return parts.Length == 0 ? CareerText.Get("titles.nothing") : CareerText.List(parts, false);
    }
    /// <summary>
    /// Lowercasing with the invariant culture keeps the enum name the same whatever the player's
    /// culture is.
    /// </summary>
    public static string Distance(DistanceClass d) => d.ToString().ToLowerInvariant();
}
