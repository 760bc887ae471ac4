/*
 * An immutable hook description whose NextTurn holds exactly when Turns is 0.
 */
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record HookFact(
    HookKind Kind,
    string Key,
    string Name,
    string Where,
    int Turns = 0,
    string? Rival = null,
    int Times = 100
)
{
    public bool NextTurn => Turns == 0;

    public string Window { get; init; }
}
