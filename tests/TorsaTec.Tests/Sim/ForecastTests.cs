using TorsaTec.Sim;

namespace TorsaTec.Tests.Sim;

public class ForecastTests
{
    [Fact]
    public void ThePreRaceForecastsReadTheSetup()
    {
        var pack = Shipped.Pack;
        // The rain caller at the front of a clear-weather field brings its rain to the gate.
        // With reactive abilities an entry may race its hidden ability, so the rain caller is handed its own.
        var built = FieldBuilder.Build(pack, Shipped.Course, 3, Weather.Clear, ["mirelurk"], RaceRules.Depth);
        var setup = built with { Entries = [built.Entries[0] with { Ability = "cloud-caller" }, .. built.Entries[1..]] };
        Assert.Equal((Weather.Rain, 0), RaceSimulator.GateWeather(pack, setup));

        // Entry 1 with a nature and a focus of its own.
        RaceSetup As(string nature, int focus) => setup with
        {
            Entries = [.. setup.Entries.Select((e, i) => i == 1 ? e with { Nature = nature, Stats = e.Stats with { Focus = focus } } : e)],
        };
        // Focus steadied or muddled by temper, never below one: relaxed leaves it, modest reads 300 more, adamant 120 less.
        int Judging(string nature, int focus) => RaceSimulator.JudgingFocus(pack, As(nature, focus), 1);
        Assert.Equal((550, 850, 430, 1), (Judging("relaxed", 550), Judging("modest", 550), Judging("adamant", 550), Judging("adamant", 50)));

        // Focus 550 reads halfway between the table's 145 and 133 per mille; a hot temper doubles the roll.
        var odds = RaceSimulator.FiredUpOdds(pack, As("relaxed", 550), 1);
        Assert.Equal((139, 139), (odds.PerMille, odds.Rolled));
        Assert.Equal(278, RaceSimulator.FiredUpOdds(pack, As("naughty", 550), 1).Rolled);
        Assert.Equal(66, odds.From);    // 1600 m / 24, floored
        Assert.Equal(533, odds.To);     // 1600 m * 8 / 24
        // With moves off there is no fired-up roll at all.
        Assert.Equal(0, RaceSimulator.FiredUpOdds(pack, setup with { Rules = RaceRules.Default }, 1).PerMille);

        var cost = RaceSimulator.StyleCost(pack, setup, 1, RunningStyle.EndCloser);
        Assert.Equal(RunningStyle.EndCloser, cost.Style);
        Assert.Equal(4, RaceSimulator.StyleCosts(pack, setup, 1).Length);
    }
}
