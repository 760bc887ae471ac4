using System.Text.Json.Serialization;

namespace TorsaTec.Career;

/// <summary>One roster event the simulation needs an answer to. A
/// <see cref="Choice"/> of <c>-1</c> means it has not been answered.</summary>
public sealed record EventRecord(
    int Turn,
    string Key,
    int Partner = -1,
    string? Skill = null,
    string? Item = null,
    int Choice = -1,
    int Outcome = -1,
    string? Evolving = null,
    string? Teaches = null)
{
    /// <summary>
    /// Redeclared so the JSON attribute applies; a null evolving value is left out of the written
    /// object instead of written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Evolving { get; init; } = Evolving;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Teaches { get; init; } = Teaches;

    /// <summary>
    /// Any choice of zero or above counts as answered; only negatives, such as the default -1, mean
    /// unanswered.
    /// </summary>
    [JsonIgnore] public bool Answered => Choice >= 0;
}
