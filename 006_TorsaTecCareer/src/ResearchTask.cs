using System.Collections.Generic;

namespace TorsaTec.Career;

//A research task from the catalogue: each part asks for a count of held species, featured species, shinies or a
//Facility's species; the reward is its lures and balls.
public sealed record ResearchTask(string Key, string Text, int Species = 0, int Featured = 0, int Shiny = 0,
    string Facility = null, int Count = 0, int Lures = 0, Dictionary<string, int> Balls = null)
{
    /// <summary>
    /// A null Balls reads as an empty list, so callers can enumerate the reward without a null
    /// check.
    /// </summary>
    public IReadOnlyDictionary<string, int> BallList => Balls ?? new Dictionary<string, int>();
}

//Where a task stands on the board: Have capped at Need, and whether it has been paid.
public sealed record ResearchStatus(ResearchTask Task, int Have, int Need, bool Done);
