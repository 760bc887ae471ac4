namespace TorsaTec.Online;

/// <summary>One league table row (team).</summary>
/// <param name="Place">Rank in the table.</param>
/// <param name="Team">Team name.</param>
/// <param name="Points">Season total points.</param>
/// <param name="Wins">Race wins.</param>
/// <param name="Change">Rank change: + up, - down, 0 none.</param>
/// <param name="You">Marks this as your team row.</param>
public sealed record LeagueRow(int Place, string Team, int Points, int Wins, int Change, bool You = false);
