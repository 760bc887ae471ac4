using TorsaTec.Sim;

namespace TorsaTec.Tests.Sim;

public class RaceTests
{
    [Fact]
    public void ABuiltFieldRacesToTheLineAndTheSameSeedRunsTheSameRace()
    {
        var setup = FieldBuilder.Build(Shipped.Pack, Shipped.Course, 7, rules: RaceRules.Depth);
        Assert.Equal(FieldBuilder.FieldSize, setup.Entries.Length);

        var race = RaceSimulator.Run(Shipped.Pack, setup);
        Assert.Equal(Enumerable.Range(0, 12), race.Placings.Order());
        Assert.All(race.FinishTimes, t => Assert.True(t > Fix.Zero));
        // Placings run by finish time.
        Assert.True(race.Placings.Zip(race.Placings.Skip(1)).All(p => race.FinishTimes[p.First] <= race.FinishTimes[p.Second]));

        var again = RaceSimulator.RunInTicks(Shipped.Pack, FieldBuilder.Build(Shipped.Pack, Shipped.Course, 7, rules: RaceRules.Depth)).Last(r => r != null);
        Assert.Equal(race.Hash(), again.Hash());
        Assert.NotEqual(race.Hash(), RaceSimulator.Run(Shipped.Pack, FieldBuilder.Build(Shipped.Pack, Shipped.Course, 8, rules: RaceRules.Depth)).Hash());
    }
}
