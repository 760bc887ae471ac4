/*
 * Immutable records hold the rules of a career run: small records carry their own default numbers,
 * and CareerRules gathers them with the turn counts, year names, energy cap, facilities and grade
 * steps into one object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record PlacementRules(
    int Own = 40,
    int Other = 12,
    int Absent = 12);

public sealed record FacilityLevelRules(int Every = 4, int Max = 5);

public sealed record GradeStep(string Grade, int Min);

/// <summary>
/// Every section from Levels onward defaults to null when not given, so code reading them must
/// check for null before use.
/// </summary>
public sealed record CareerRules(
    int Turns,
    int TurnsPerYear,
    string[] Years,
    int EnergyMax,
    int[] MoodPercent,
    StartRules Start,
    FailureRules Failure,
    RestRules Rest,
    PicnicRules Picnic,
    FacilityLevelRules FacilityLevels,
    int[] Camp,
    Facility[] Facilities,
    GradeStep[] Grades,
    LevelRules Levels = null,
    EvolutionRules Evolution = null,
    CenterRules Center = null,
    WildRules Wild = null,
    HaulRules Haul = null,
    IndividualRules Individual = null,
    LureRules Lures = null,
    ResearchTask[] Research = null,
    RankRules Rank = null,
    MoveRules Moves = null);
