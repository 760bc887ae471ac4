#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

/// <summary>
/// One step of the career's trainer-rank ladder ('Pokémon Trainer': Rookie → Elite). Your standing
/// is measured by <see cref="RankGain"/> points, earned at the END of a finished career (see
/// <see cref="RankPointRules"/>). Reaching rank <see cref="Rank"/> hands you a reward the next
/// career: a small purse of items and/or a candidate offer — every field optional. A
/// rank that pays nothing has <see cref="Opens"/> false.
/// </summary>
/// <param name="Rank">1-based order along the ladder.</param>
/// <param name="Title">"Rookie", "Elite", …</param>
/// <param name="Points">Rank points needed to reach it (cumulative).</param>
/// <param name="Lures">Lures in the purse once you hold this rank.</param>
/// <param name="Balls">Balls in the purse once you hold this rank.</param>
/// <param name="Offer">Candidates in the offer the first time you reach it.</param>
/// <param name="Slots">Extra candidate slots in <i>every</i> offer once you hold it.</param>
public sealed record TrainerRankRule(int Rank, string Title, int Points,
                                     int Lures = 0,
                                     Dictionary<string, int>? Balls = null,
                                     int Offer = 0, int Slots = 0)
{
    /// <summary>
    /// One shared empty map serves every rule whose Balls is null, so reading BallList doesn't
    /// allocate.
    /// </summary>
    static readonly IReadOnlyDictionary<string, int> NoBalls = new Dictionary<string, int>();

    /// <summary>
    /// This is a derived view, ignored by JSON so only Balls is saved. A null Balls reads as an
    /// empty map.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, int> BallList => Balls ?? NoBalls;

    /// <summary>True if holding this rank puts anything in the purse or opens an offer.</summary>
    [JsonIgnore]
    public bool Opens => Lures > 0 || BallList.Values.Any(n => n > 0) || Offer > 0 || Slots > 0;
}

/// <summary>
/// The career's trainer-rank ladder plus the rules that turn a finished career into
/// <see cref="RankGain"/> rank points. The default, <see cref="None"/>, has no ladder, so the
/// rank can't move.
/// </summary>
public sealed record RankRules(RankPointRules? Points = null, TrainerRankRule[]? Ladder = null)
{
    /// <summary>No ladder: no points, no tiers, no rewards — rank can't move.</summary>
    public static readonly RankRules None = new();

    /// <summary>
    /// A missing Points set reads as all-zero rules. Each read builds a new instance, so compare by
    /// value, not by reference.
    /// </summary>
    public RankPointRules PointRules => Points ?? new RankPointRules(0, 0, null);
    /// <summary>
    /// A missing ladder reads as empty, so On is false, MostSlots is 0 and At must not be called.
    /// </summary>
    public TrainerRankRule[] Ranks   => Ladder ?? [];

    /// <summary>True if this set drives a trainer rank.</summary>
    public bool On => Ranks.Length > 0;

    /// <summary>Extra candidate slots once you <i>reach</i> each rank, summed. Zero without a ladder.</summary>
    public int MostSlots => Ranks.Sum(r => Math.Max(0, r.Slots));

    /// <summary>The tier for these rank points: the highest one whose <see cref="TrainerRankRule.Points"/>
    /// threshold they reach.</summary>
    public TrainerRankRule At(int points)
    {
        // Ranks[0] throws on an empty ladder, so call this only when On is true. Points below the
        // first threshold still fall back to the first tier.
        var rule = Ranks[0];
        // A tier counts once points reach its threshold (>=). The last match in array order wins,
        // so the ladder must be listed in ascending Points order. With thresholds 0, 100 and 250,
        // 180 points gives the second tier, and exactly 100 also gives the second tier.
        foreach (var r in Ranks) if (!(r.Points > points)) rule = r;
        return rule;
    }

    /// <summary>The named tier from the save, or null if the ladder has no such tier.</summary>
    public TrainerRankRule? Find(int rank) => Ranks.FirstOrDefault(r => r.Rank == rank);

    /// <summary>The next tier up from <paramref name="rank"/>, or null at the top.</summary>
    public TrainerRankRule? After(int rank) => Ranks.FirstOrDefault(r => r.Rank == rank + 1);
}

/// <summary>
/// A finished career's rank points, by where they came from: the <b>career placing</b>, the
/// <b>goals</b> you scored, and the <b>grade placing</b>. The final standing is their
/// <see cref="Total"/>.
/// </summary>
public sealed record RankPoints(int Career, int Goals, int Grade)
{
    /// <summary>Points in this set together — what the career earned toward the trainer rank.</summary>
    public int Total => Career + Goals + Grade;
}

/// <summary>
/// Where the trainer stands right now: the tier you hold, its points, the tier above, how many
/// careers are banked, and the candidate-slot and offer tallies.
/// </summary>
public sealed record TrainerStanding(TrainerRankRule Rank, int Points, TrainerRankRule? Next,
                                     int Careers, int Slots, int Offer)
{
    /// <summary>Points still wanted to reach the next tier; zero at the top.</summary>
    public int ToNext => Next is null ? 0 : Math.Max(0, Next.Points - Points);

    /// <summary>True once there is no tier above.</summary>
    public bool Top => Next is null;
}

/// <summary>
/// The points a finished career adds, the points banked before it, the tiers before and after,
/// and the items reaching a new tier brings.
/// </summary>
/// <param name="Points">Rank points this career adds to the trainer rank.</param>
/// <param name="Before">Points already banked before this career.</param>
/// <param name="From">The tier you held before it.</param>
/// <param name="To">The tier it reaches.</param>
/// <param name="Lures">Lures added to the play purse on reaching the new tier.</param>
/// <param name="Balls">Balls added by name when a tier brings any.</param>
public sealed record RankGain(int Points, int Before, int From, int To,
                              int Lures = 0, Dictionary<string, int>? Balls = null)
{
    /// <summary>
    /// One shared empty map serves every gain whose Balls is null.
    /// </summary>
    static readonly IReadOnlyDictionary<string, int> NoBalls = new Dictionary<string, int>();

    /// <summary>Rank points once this career scores.</summary>
    [JsonIgnore]
    public int After => Before + Points;

    /// <summary>True if it reached a higher tier than the one held before it.</summary>
    [JsonIgnore]
    public bool Up => To > From;

    /// <summary>
    /// This is ignored by JSON so only Balls round-trips. A gain with no balls reads as an empty
    /// map, never null.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, int> BallList => Balls ?? NoBalls;
}
