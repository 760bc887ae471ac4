using System;

namespace TorsaTec.Online;

/// <summary>League (team) trials state.</summary>
/// <param name="Week">Week label of the trial.</param>
/// <param name="Number">Trial number.</param>
/// <param name="Table">League table rows.</param>
/// <param name="LastRaces">This team's results from recent race nights.</param>
public sealed record TeamTrialsNow(
    string Week,
    int Number,
    DateTimeOffset Ends,
    DateTimeOffset NextRace,
    TeamCourse[] Courses,
    TeamSlot[] Team,
    int Racers,
    int Teams,
    int? Place,
    int Points,
    int Change,
    LeagueRow[] Table,
    DateTimeOffset? LastNight,
    TeamRaceInfo[] LastRaces);
