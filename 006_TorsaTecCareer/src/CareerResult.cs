/*
 * Carries a finished career's outcome as an immutable record, with positional values set at
 * construction plus init-only extras such as catches, friends, bag and titles that callers fill
 * with an object initializer.
 */
using System.Collections.Generic;

namespace TorsaTec.Career;

/// <summary>The outcome of a finished career, surfaced once it ends.</summary>
public sealed record CareerResult(
    string Species,
    ulong Seed,
    bool Shiny,
    string Grade,
    int Score,
    int StatTotal,
    int GoalsCleared,
    int Goals,
    bool Completed,
    string Ending,
    int LastTurn,
    int Fans,
    int Races,
    int Wins,
    TorsaTec.Sim.RaceEntry Entry)
{
    /// <summary>
    /// List properties left unset default to ValueList&lt;T&gt;.Empty, so readers of a result built
    /// without them do not get null.
    /// </summary>
    public IReadOnlyList<WildCatch> Catches { get; init; } = ValueList<WildCatch>.Empty;

    public IReadOnlyList<FriendGauge> Friends { get; init; } = ValueList<FriendGauge>.Empty;

    public CareerEgg Egg { get; init; }

    public HatchRecord Hatched { get; init; }

    public IReadOnlyList<BallCount> Bag { get; init; } = ValueList<BallCount>.Empty;

    public int Met { get; init; }

    public int Lures { get; init; }

    public IReadOnlyList<ItemCount> Items { get; init; } = ValueList<ItemCount>.Empty;

    public IReadOnlyList<CareerTitle> Titles { get; init; } = ValueList<CareerTitle>.Empty;
}
