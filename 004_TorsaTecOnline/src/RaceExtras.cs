using System;
using System.Text.Json;

namespace TorsaTec.Online;

/// <summary>A recorded team race run.</summary>
public sealed record TeamRaceReplay(
    long Id,
    string Week,
    int Night,
    string Distance,
    string Course,
    string CourseName,
    string Setup,
    string Hash,
    int Yours,
    DateTimeOffset Run);

/// <summary>One place in a cup's standings.</summary>
public sealed record CupStanding(
    int Place,
    string Trainer,
    string Species,
    bool You = false);

/// <summary>A finished cup run with its standings.</summary>
public sealed record CupResult(
    string Week,
    string Course,
    string CourseName,
    string Setup,
    string Hash,
    int Yours,
    CupStanding[] Standings,
    DateTimeOffset Run);

/// <summary>The upcoming cup: its course, start time, field size, your place and entry,
/// and the last finished run.</summary>
public sealed record CupNow(
    string Week,
    string Course,
    string CourseName,
    DateTimeOffset Runs,
    int Field,
    int? Place,
    bool Entered,
    CupResult Last,
    string Distance = null!);
