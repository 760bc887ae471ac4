/*
 * Declares fourteen racer fields as a plain enum.
 */
using TorsaTec.Sim;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorsaTec.Design.Racers;

public enum RacerField
{
    Run, Swim, Fly, Climb, Sprint, Mile, Medium, Long, Route,
    /// <summary>
    /// These take values 9 through 13.
    /// </summary>
    Speed, Stamina, Power, Guts, Focus
}
