namespace TorsaTec.Online;

/// <summary>Immutable result from a team trial.</summary>
public sealed record TeamRaceInfo(
    long Id,
    string Distance,
    string Course,
    string CourseName,
    string Species,
    int Placing,
    int Points);
