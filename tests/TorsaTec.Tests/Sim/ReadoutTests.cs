/*
 * Reads out a finished race. The last finisher is placed 12th, gets five stat rows and a verdict
 * other than "won", while the winner's verdict is "won". The winner's finish line must name it and
 * say "1st", and every "event." line's stored text must match a fresh English rendering. Signature
 * field paths are read with a trailing level number ignored.
 */
using TorsaTec.Sim;

namespace TorsaTec.Tests.Sim;

public class ReadoutTests
{
    [Fact]
    public void AFinishedRaceReadsOutItsStatsRecapAndText()
    {
        var pack = Shipped.Pack;
        var race = RaceSimulator.Run(pack, FieldBuilder.Build(pack, Shipped.Course, 11, rules: RaceRules.Depth));
        // The last index in placings is the racer that finished last.
        int last = race.Placings[^1];

        var stats = StatReport.For(race, last);
        Assert.Equal(12, stats.Place);
        Assert.Equal(5, stats.Rows.Count);
        Assert.NotEqual("won", stats.Verdict.Key);
        Assert.Equal("won", StatReport.For(race, race.Placings[0]).Verdict.Key);

        var recap = RaceRecap.For(pack, race, last);
        Assert.Equal(12, recap.Place);

        // Every line of the simulator's own log renders in English, names and all (the content's
        // own lines carry the pack's words).
        var finish = race.Events.First(e => e.Kind == RaceEventKind.Finish && e.Racer == race.Placings[0]);
        var text = RaceText.English(finish.Line!, pack, i => race.Racers[i].Species.Name);
        Assert.Contains(race.Racers[race.Placings[0]].Species.Name, text);
        Assert.Contains("1st", text);
        // Each "event." line's stored text must equal the text rendered again now, so the log and
        // the renderer agree.
        Assert.All(race.Events.Where(e => e.Line!.Key.StartsWith("event.")), e => Assert.Equal(e.Text, RaceText.English(e.Line!, pack, i => race.Racers[i].Species.Name)));
    }

    [Fact]
    public void AWeatherFieldIsReadWithItsTagAndLevelAroundIt()
    {
        Assert.Equal(SignatureField.WeatherSpeed, SignatureLevels.FieldOf(["weather", "rain", "speed"]));
        // A level number after the path still reads as the same field.
        Assert.Equal(SignatureField.WeatherSpeed, SignatureLevels.FieldOf(["weather", "rain", "speed", "3"]));
    }
}
