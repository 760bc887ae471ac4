using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorsaTec.Career;

/// <summary>
/// One file of the Wild folder: where it was read from, its wild regions by key,
/// and the capture number of each species it names.
/// </summary>
public sealed record WildFile(
    string Source,
    Dictionary<string, WildRegion> Regions,
    Dictionary<string, int> Capture);

/// <summary>
/// What a table holds of the wild: its regions by key and the capture number of
/// each species.
/// </summary>
public sealed class WildTable
{
    /// <summary>The file the table holds.</summary>
    public WildFile File { get; }

    /// <summary>A table of the <paramref name="file"/>.</summary>
    public WildTable(WildFile file) => File = file;

    /// <summary>
    /// The wild region the <paramref name="key"/> names; the first region in the
    /// file with no key or one that is not in it.
    /// </summary>
    public WildRegion Region(string key) =>
        key is not null && File.Regions.TryGetValue(key, out var found)
            ? found
            : File.Regions.Values.FirstOrDefault()!;

    /// <summary>
    /// The capture number of the <paramref name="species"/>, 0 when the file names none.
    /// </summary>
    public int Capture(string species) => File.Capture.GetValueOrDefault(species);

    /// <summary>
    /// A table that names no regions and holds no species.
    /// </summary>
    public static readonly WildTable Empty = new(new WildFile(
        "", new Dictionary<string, WildRegion>(), new Dictionary<string, int>()));
}

/// <summary>
/// One wild tier of a region: its key, its name, its odds, how long it stays
/// (between StayMin and StayMax), the ball it throws (null when none) and the
/// fame it gives (0 when none).
/// </summary>
public sealed record WildTier(string Key, string Name, int Odds,
    int StayMin = 1, int StayMax = 1, string Ball = null, int Fame = 0);

/// <summary>
/// How a trainer's fans count into what his step is worth: a step for every Fans
/// a trainer has, capped at Steps.
/// </summary>
public sealed record FameRules(int Fans = 0, int Steps = 0)
{
    /// <summary>The step a trainer with the <paramref name="fans"/> is worth.</summary>
    public int Step(int fans) =>
        Fans <= 0 ? 0 : Math.Clamp(fans / Fans, 0, Math.Max(0, Steps));
}

/// <summary>
/// A cup's own ball: its key, its name, its rate, and whether it is unlimited.
/// </summary>
public sealed record BallInfo(string Key, string Name, int Rate, bool Unlimited = false);

/// <summary>
/// How a chase after a wild goes: the wild's stat by level, the mean rank that
/// stat stands for, and the closeness a catch is worth (Even at an even fight,
/// Per for the gap between racer and wild, the Beside and TypeHelp bonuses,
/// clamped between Min and Max).
/// </summary>
public sealed record ChaseRules(
    LevelStat[] Stat,
    int MeanRank = 600,
    int Even = 50, int Per = 50, int Min = 15, int Max = 100,
    int TypeHelp = 15, int Beside = 20)
{
    /// <summary>The stat a wild holds at a <paramref name="level"/>, interpolated between the table's levels.</summary>
    public int StatAt(int level)
    {
        // With no points the stat is 1, never 0, so WildStat and Closeness never divide by a zero
        // stat.
        if (Stat.Length == 0) return 1;
        // Levels at or below the first point take its stat as it stands. Nothing is extrapolated
        // downward.
        if (level <= Stat[0].Level) return Stat[0].Stat;
        // This scan assumes the points are sorted by rising level. It stops at the first point
        // whose level is at or above the asked level.
        for (var i = 1; i < Stat.Length; i++)
        {
            // The two neighbouring points that bracket the level.
            var (low, high) = (Stat[i - 1], Stat[i]);
            // Integer math truncates, so with points (10, 100) and (20, 200), level 13 gives 100 +
            // 100 * 3 / 10 = 130, and level 15 gives 150. The Math.Max keeps the divisor at 1 or
            // more when two points share a level.
            if (level <= high.Level)
                return low.Stat + (high.Stat - low.Stat) * (level - low.Level)
                    / Math.Max(1, high.Level - low.Level);
        }
        // Levels past the last point hold the last stat rather than extending the slope.
        return Stat[^1].Stat;
    }

    /// <summary>A wild's stat: the table's at its level, for its rank over the mean.</summary>
    public int WildStat(int rank, int level) =>
        Math.Max(1, StatAt(level) * rank / Math.Max(1, MeanRank));

    /// <summary>
    /// How close a catch is: Even plus Per times the racer's gap over the wild,
    /// plus Beside when <paramref name="beside"/>, TypeHelp when
    /// <paramref name="helped"/> and the <paramref name="bonus"/>, clamped between
    /// Min and Max.
    /// </summary>
    public int Closeness(int racer, int wild, bool beside, bool helped, int bonus = 0) =>
        Math.Clamp(Even + Per * (racer - wild) / Math.Max(1, wild)
                        + (beside ? Beside : 0) + (helped ? TypeHelp : 0) + bonus,
            Min, Max);
}
