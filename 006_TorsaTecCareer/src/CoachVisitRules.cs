/*
 * Holds the settings for training visits as star-indexed tables for one, two and three stars, plus
 * flat values. The star tables are read through ByStars, and the accessors combine them with flat
 * fallbacks. Race sparks switch on only when RaceChance has exactly three entries. Then race
 * chance and points come from the star tables and RaceStarRules; otherwise the flat Win chance
 * applies and points are 0. Check gathers readable fault messages and inspects nothing when no
 * visit turns are set.
 */
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

/// <summary>
/// What a training visit hands over.
/// </summary>
public sealed record CoachVisitRules(
    int[]? Turns = null, int[]? Stat = null, int[]? StatMax = null, int[]? Aptitude = null,
    int AptitudeMax = 50, int Skill = 0, int Gold = 0, int SkillsMax = 0,
    int Win = 0, int[]? WinStats = null, int WinsMax = 0,
    Dictionary<string, Stat[]>? WinGround = null, int MentorShare = 50,
    int Favourite = 0,
    int[]? HintLevels = null, int[]? RaceChance = null, int[]? RacePoints = null,
    RaceStarRules? RaceStars = null, bool RaceHint = false)
{
    /// <summary>
    /// JsonIgnore keeps these derived views out of serialized output, so only the raw settings
    /// round-trip.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<int> TurnList => Turns ?? [];
    /// <summary>
    /// Stars above the table length clamp to the last entry. For example, [10,20,30] with 5 stars
    /// gives index min(5,3)-1=2, so 30. Zero or negative stars, or a null or empty table, give 0.
    /// </summary>
    private static int ByStars(int[]? table, int stars) =>
        table is { Length: > 0 } t && stars > 0 ? t[Math.Min(stars, t.Length) - 1] : 0;
    public int StatChance(int stars) => ByStars(Stat, stars);
    public int StatMost(int stars) => ByStars(StatMax, stars);
    public int AptitudeChance(int stars) => ByStars(Aptitude, stars);
    [JsonIgnore]
    public (int Least, int Most) WinPoints =>
        WinStats is { Length: 2 } w ? (w[0], w[1]) : (0, 0);
    /// <summary>
    /// The favourite tier applies only when Favourite is above 0, so with Favourite 0 a favourite
    /// gold skill still counts as 2 stars.
    /// </summary>
    public int SkillStars(bool gold, bool favourite) => favourite && Favourite > 0 ? 3 : gold ? 2 : 1;
    /// <summary>
    /// Any count of 3 or more reads Favourite, and anything below 2 reads Skill.
    /// </summary>
    public int SkillChance(int stars) => stars >= 3 ? Favourite : stars == 2 ? Gold : Skill;
    /// <summary>How many levels a target-seek assistance serves at a visit of its three.</summary>
    public int HintLevelsFor(int stars) =>
        HintLevels is { Length: > 0 } ? Math.Max(1, ByStars(HintLevels, stars)) : 1;
    [JsonIgnore]
    public bool RaceSparks => RaceChance is { Length: 3 };
    /// <summary>
    /// Falls back to 1 star when sparks are off or no RaceStars rules are set.
    /// </summary>
    public int RaceStarsOf(string race, string tier) =>
        RaceSparks ? RaceStars?.Of(race, tier) ?? 1 : 1;
    public int RaceChanceFor(int stars) => RaceSparks ? ByStars(RaceChance, stars) : Win;
    public int RacePointsFor(int stars) => RaceSparks ? ByStars(RacePoints, stars) : 0;
    /// <summary>
    /// A missing map or unknown route yields an empty list rather than null.
    /// </summary>
    public IReadOnlyList<Stat> WinStatsOn(Apt route) =>
        WinGround is not null && WinGround.TryGetValue(Apts.Key(route), out var s) ? s : [];
    public IReadOnlyList<string> Check()
    {
        List<string> faults = [];
        // With no turns, visits are treated as unused and no other field is validated.
        if (TurnList.Count > 0)
        {
            if (TurnList.Any(t => t < 2)) faults.Add("visits.turns: a visit comes as a turn begins, from turn 2");
            for (int i = 1; i < TurnList.Count; i++)
                if (TurnList[i] <= TurnList[i - 1]) faults.Add("visits.turns must rise");
            foreach (var (name, t) in new[] { ("stat", Stat), ("statMax", StatMax), ("aptitude", Aptitude) })
                if (t is not { Length: 3 } || t.Any(v => v < 0)) faults.Add($"visits.{name} needs {3} values of 0 or more (one, two and three stars)");
            if (StatMax is { Length: 3 } sm && sm.Any(v => v < 1)) faults.Add("visits.statMax: a landed stat lesson adds at least 1");
            if (AptitudeMax is < 0 or > 100) faults.Add("visits.aptitudeMax is a percent (0-100)");
            if (MentorShare is < 0 or > 100) faults.Add("visits.mentorShare is a percent (0-100)");
            if (Skill < 0 || Gold < 0 || Favourite < 0 || Win < 0 || SkillsMax < 0 || WinsMax < 0)
                faults.Add("visits' skill, gold, favourite, win, skillsMax and winsMax are 0 or more");
            if (HintLevels is not null && (HintLevels.Length != 3 || HintLevels.Any(v => v < 1)))
                faults.Add($"visits.hintLevels needs {3} values of 1 or more");
            // Supplying either race table switches validation to the race rules, and WinStats is
            // then not checked.
            if (RaceChance is not null || RacePoints is not null)
            {
                if (RaceChance is not { Length: 3 } rc || rc.Any(v => v is < 0 or > 100))
                    faults.Add($"visits.raceChance needs {3} percents");
                if (RacePoints is not { Length: 3 } rp || rp.Any(v => v < 1))
                    faults.Add($"visits.racePoints needs {3} values of 1 or more");
                foreach (var (name, stars) in (RaceStars?.Races ?? new Dictionary<string, int>()).Concat(RaceStars?.Tiers ?? new Dictionary<string, int>()))
                    if (stars is < 1 or > 3) faults.Add($"visits.raceStars.{name} {stars} is outside 1-{3}");
            }
            else if (WinStats is not { Length: 2 } wp || wp[0] < 0 || wp[1] < wp[0])
                faults.Add("visits.winStats is [least, most], 0 or more");
            foreach (var (g, stats) in WinGround ?? new Dictionary<string, Stat[]>())
            {
                if (Apts.Parse(g) is not { } r || !Apts.IsRoute(r)) faults.Add($"visits.winGround: '{g}' isn't a ground (run, swim, fly, climb)");
                if (stats is not { Length: 2 } || stats[0] == stats[1]) faults.Add($"visits.winGround.{g} names two different stats");
            }
        }
        return faults;
    }
}

public sealed record RaceStarRules(
    Dictionary<string, int>? Races = null, Dictionary<string, int>? Tiers = null)
{
    public int Of(string race, string? tier)
    {
        if (Races is not null && Races.TryGetValue(race, out var stars)) return stars;
        // Race names use the dictionary's own lookup, while tiers match ignoring case. With no
        // match, FirstOrDefault returns a pair with a null Key, which the pattern rejects, and a
        // null Tiers makes the whole expression null.
        if (tier is not null
            && Tiers?.FirstOrDefault(t => string.Equals(t.Key, tier, StringComparison.OrdinalIgnoreCase)) is { Key: not null } hit)
            return hit.Value;
        return 1;
    }
}
