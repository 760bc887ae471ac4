using System.Collections.Generic;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// One roster regular's stat line - card stats, form, leans, moves, and its
/// win/loss record.
/// </summary>
public sealed record RegularCard(
    int Slot,
    string Name,
    string Species,
    string SpeciesName,
    int Level,
    bool Shiny,
    RegularGrowth Growth,
    IReadOnlyList<int> Leans,
    bool Evolved,
    StatBlock Stats,
    int Total,
    IReadOnlyList<string> Moves,
    IReadOnlyList<string> NewMoves,
    int Index,
    int Wins,
    int Losses);

/// <summary>
/// One year's rival-ladder standing: the form reached by that year, level gained
/// over the year, any evolution, total stats, and the debut race with its record,
/// if any.
/// </summary>
public sealed record RivalYear(
    int Year,
    string YearName,
    string Species,
    string SpeciesName,
    bool Reached,
    int Grew,
    bool Evolved,
    int Total,
    CalendarRace? Debut = null,
    RaceRecord? DebutRecord = null);
