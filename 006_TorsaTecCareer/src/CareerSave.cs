using TorsaTec.Sim;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

/// <summary>
/// A saved career: the start (or rules span), the choices you've made, and the race settings.
/// Designer save files are the same shape — v0 is one; v1 adds Plans and PlayedOn.
/// </summary>
public sealed record CareerSave(int Version, CareerStart Start, string[] Choices, CareerState State)
{
    /// <summary>
    /// A v1 save that moved on to new rules records each prior block here — its start, its
    /// choices, its plan, and the rules span of its games. Ignored by builds that predate this.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public RacePlan[]? Plans { get; init; }
    /// <summary>
    /// Left out of the JSON when null, as Plans is, so a save with no prior rule blocks writes
    /// neither key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public RulesSpan[]? PlayedOn { get; init; }

    /// <summary>The start these choices are measured against — a v0 save predates goals, so its rivals were fixed.</summary>
    [JsonIgnore]
    public CareerStart Begins
        => Version >= CareerRun.OwnGoalsVersion || Start.ScenarioGoals ? Start : Start with { ScenarioGoals = true };
}

/// <summary>What the roster screens remember between visits.</summary>
public sealed record RosterQuery(string Text = "", string? Type = null, Stat? Stat = null);

/// <summary>What the course-setup screen remembers — the racer, the deck, the cards you'd used before.</summary>
public sealed record SetupMemory(string Racer, PartnerCard[] Deck, string? Collection = null, int Entry = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CoachKey[]? Coaches = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Nature = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Difficulty = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Ability = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CoachBorrowed? Borrowed = null);

/// <summary>One more notch down — the open notch instead adds races, the level after it free picks.</summary>
public sealed record DifficultyChoice(DifficultyLevel Level, bool Open, int Needs, int Pay, int GoalPay,
    bool Default)
{
    /// <summary>
    /// Forwards the level's key rather than storing its own copy. As a public getter it is still
    /// written to JSON as "Key", but on reading it is skipped: it has no setter and no constructor
    /// parameter, so it always comes back from Level.
    /// </summary>
    public string Key => Level.Key;
}
