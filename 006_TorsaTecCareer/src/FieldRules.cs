namespace TorsaTec.Career;

public sealed record FieldRules(int Size, ParPoint[] Par, int SpreadMin, int SpreadMax,
    int Noise, int StatMin, int StatMax, int StyleLean, int StyleRandom, int[] Weather,
    int? KitSpreadMax = null)
{
    /// <summary>
    /// Runners with no items or plans never get the kit spread.
    /// </summary>
    public int TopFor(CareerStart start) => start.NoItemsOrPlans ? SpreadMax : KitSpreadMax ?? SpreadMax;

    public int ParAt(int turn)
    {
        // Turns before the first point clamp to its total; Par must hold at least one point.
        if (turn <= Par[0].Turn) return Par[0].Total;
        for (var i = 1; i < Par.Length; i++)
        {
            (ParPoint a, ParPoint b) = (Par[i - 1], Par[i]);
            // Linear interpolation between neighbouring par points, with integer division
            // truncating toward zero. Points at turn 10 total 100 and turn 20 total 150 give 125
            // at turn 15. Turns must strictly increase, or b.Turn - a.Turn can be zero.
            if (turn <= b.Turn) return a.Total + ((b.Total - a.Total) * (turn - a.Turn) / (b.Turn - a.Turn));
        }
        // Turns past the last point hold its total.
        return Par[^1].Total;
    }
}

public sealed record RaceReward(int UpTo, int Stats, int SkillPoints, int Fans,
    int Exp = 0, Dictionary<string, int>? Balls = null, Dictionary<string, int>? Items = null);

/// <summary>
/// A race's entry block. Gates *who may enter*. `Maiden` - no race of this difficulty or higher
/// won while still a maiden. `Win` - one such win first. `Fans` - fans gathered so far.
/// </summary>
public sealed record TierEntry(bool Maiden = false, bool Win = false, int Fans = 0)
{
    /// <summary>
    /// Shared default gate with no conditions set.
    /// </summary>
    public static readonly TierEntry Open = new();
}

public sealed record RaceTier(string Key, string Name, int Strength, RaceReward[] Rewards, int Savvy = 0,
    TierEntry? Entry = null, bool Graded = false, int SignatureLevel = 1)
{
    /// <summary>The first reward entry whose UpTo boundary the placing fits, else the last entry.</summary>
    public RaceReward For(int placing) =>
        Rewards.FirstOrDefault(r => placing <= r.UpTo) ?? Rewards[^1];

    // The entry gate; a race without one is open.
    public TierEntry Gate => Entry ?? TierEntry.Open;
    public bool Maiden => Gate.Maiden;
}
