using TorsaTec.Sim;

namespace TorsaTec.Tests.Sim;

public class ForecastTests
{
    [Fact]
    public void ThePreRaceForecastsReadTheSetup()
    {
        var pack = Shipped.Pack;
        // The rain caller at the front of a clear-weather field brings its rain to the gate.
        var setup = FieldBuilder.Build(pack, Shipped.Course, 3, Weather.Clear, ["mirelurk"], RaceRules.Depth);
        Assert.Equal((Weather.Rain, 0), RaceSimulator.GateWeather(pack, setup));

        // Focus steadied or muddled by temper, never below one.
        int focus = RaceSimulator.JudgingFocus(pack, setup, 1);
        Assert.InRange(focus, 1, RaceSimulator.RaceStats(setup)[1].Focus + 100);

        var odds = RaceSimulator.FiredUpOdds(pack, setup, 1);
        Assert.InRange(odds.Rolled, 1, 1000);
        Assert.Equal(66, odds.From);    // 1600 m / 24, floored
        Assert.Equal(533, odds.To);     // 1600 m * 8 / 24
        // With moves off there is no fired-up roll at all.
        Assert.Equal(0, RaceSimulator.FiredUpOdds(pack, setup with { Rules = RaceRules.Default }, 1).PerMille);

        var cost = RaceSimulator.StyleCost(pack, setup, 1, RunningStyle.EndCloser);
        Assert.Equal(RunningStyle.EndCloser, cost.Style);
        Assert.Equal(4, RaceSimulator.StyleCosts(pack, setup, 1).Length);
    }
}
