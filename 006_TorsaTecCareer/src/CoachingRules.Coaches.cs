using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>Everything that varies from one coach to the next.</summary>
public sealed record CoachStartRules(
    int[]? Stat = null, int[]? Steps = null, Grade Cap = Grade.A)
{
    /// <summary>
    /// Stars are 1-based and clamp to the last entry; zero or negative stars, or an empty table,
    /// give 0.
    /// </summary>
    public int StatFor(int stars) =>
        Stat is { Length: > 0 } t && stars > 0 ? t[Math.Min(stars, t.Length) - 1] : 0;

    /// <summary>
    /// Counts thresholds reached: with Steps {2, 4}, 3 stars give 1 step.
    /// </summary>
    public int StepsFor(int stars) => (Steps ?? []).Count(t => stars >= t);

    [JsonIgnore]
    public int MostSteps => Steps?.Length ?? 0;
}

/// <summary>What a stat value and an aptitude grade are worth, measured in stars.</summary>
public sealed record CoachLessonRules(
    int[]? StatStars = null,
    Dictionary<string, int>? AptitudeStars = null)
{
    /// <summary>
    /// Everyone starts at one star: with StatStars {300, 600}, a value of 600 gives 3.
    /// </summary>
    public int StarsForStat(int value) => 1 + (StatStars ?? []).Count(t => value >= t);

    /// <summary>
    /// Grades are looked up by lower-case name, so Grade.A needs the key "a"; an unlisted grade is
    /// worth 0.
    /// </summary>
    public int StarsForGrade(Grade g) =>
        AptitudeStars is not null && AptitudeStars.TryGetValue(g.ToString().ToLowerInvariant(), out var stars) ? stars : 0;
}
