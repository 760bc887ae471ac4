/*
 * Checks career features on the shipped content. Steady lazily plays ten careers, on seeds 1 to
 * 10, only once and shares them with three tests, each of which passes if at least one career
 * shows its feature. The race test drives its own run instead: it rests until a race is offered,
 * then checks that the chosen moves carry through the race and its retry.
 */
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Career;

/// <summary>The career features the shipped content turns on, each seen firing in careers played as the game plays them.</summary>
public class CareerFeatureTests
{
    /// <summary>Steady careers on the shipped content (an Emberkit with a Rillfin partner, carrying a Rillfin egg), played out once,
    /// with the moves each taught from a TM.</summary>
    static readonly Lazy<(CareerRun Run, int Taught)[]> Steady = new(() => Enumerable.Range(1, 10).Select(seed =>
    {
        // The egg is set with `with` after Start, so every run carries a rillfin egg whatever
        // Start gave it.
        var start = CareerSetup.Start("emberkit", (ulong)seed, [new PartnerCard("rillfin", 1)], pack: Shipped.Pack, content: Shipped.Content)
            with { Egg = new CareerEgg(0, "rillfin", null, "rillfin") };
        var run = CareerRun.Begin(Shipped.Content, Shipped.Pack, start);
        var policy = CareerPolicies.Get("steady", (ulong)seed);
        var taught = 0;
        while (!run.IsOver) taught += CareerPolicies.PlayTurn(run, policy).Taught.Count;
        return (CareerPolicies.PlayOut(run, policy), taught);
    }).ToArray());

    /// <summary>
    /// An item counts as a TM only when the find rules know it and its Kind is "tm"; an unknown
    /// item gives false.
    /// </summary>
    static bool IsTm(string item) => Shipped.Content.WildRules.FindRule.Item(item) is { Kind: "tm" };

    [Fact]
    public void ARaceRunWithAStyleAndMovesIsAcceptedAndItsRetryRunsThemAgain()
    {
        var run = Shipped.Begin();
        while (run.Preview().Options.All(o => o.Action.Kind != ActionKind.Race))
        {
            run.Play(CareerAction.Rest);
            // A pending event must be answered before the next turn, so the first choice is always
            // taken.
            if (run.PendingEvent is not null) run.ChooseEvent(0);
        }
        var key = run.Preview().Options.First(o => o.Action.Kind == ActionKind.Race).Action.RaceKey!;
        // Take(1) keeps at most one move; the NotEmpty check below makes sure there is exactly
        // one.
        var moves = run.EquippedMoves.Take(1).ToArray();
        Assert.NotEmpty(moves);

        var report = run.Play(CareerAction.Race(key, RunningStyle.FrontRunner, moves: moves));
        Assert.Equal(moves, report.Action.Moves);
        // After the race, the equipped moves are exactly the ones raced with.
        Assert.Equal(moves, run.EquippedMoves);
        Assert.Equal(moves, run.Retry().Action.Moves);
    }

    [Fact]
    public void ACareerFindsAnItemAndATmAndTeachesTheTm() =>
        Assert.Contains(Steady.Value, c => c.Run.State.Finds.Any(f => !IsTm(f.Item)) && c.Run.State.Finds.Any(f => IsTm(f.Item)) && c.Taught > 0);

    [Fact]
    public void ACareerThatPlacesInTheFinalEarnsItsTitle() =>
        Assert.Contains(Steady.Value, c => c.Run.State.Titles is { Length: > 0 } t && t[0].Key == Shipped.Content.Titles[0].Key);

    [Fact]
    public void ACareerRestsItsCarriedEggToHatching() =>
        Assert.Contains(Steady.Value, c => c.Run.State.Hatched is { Species: "rillfin" });
}
