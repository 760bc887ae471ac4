using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Career;

public class CareerRunTests
{
    /// <summary>Rests until a race is on offer, then answers with it.</summary>
    static CareerAction ToFirstRace(CareerRun run)
    {
        while (true)
        {
            var race = run.Preview().Options.FirstOrDefault(o => o.Action.Kind == ActionKind.Race);
            if (race is not null) return race.Action;
            run.Play(CareerAction.Rest);
        }
    }

    [Fact]
    public void ACareerStartsAndPlaysATrainingTurn()
    {
        var run = Shipped.Begin();
        var train = run.Preview().Options.First(o => o.Action.Kind == ActionKind.Train).Action;
        var before = run.State.StatTotal;

        var report = run.Play(train);

        Assert.Equal(1, report.Turn);
        Assert.Equal(2, run.State.Turn);
        Assert.True(report.Failed || run.State.StatTotal > before);
    }

    [Fact]
    public void ARaceDayRunsTheRaceAndItsRetryRunsItAgainOnceFromTheSameState()
    {
        var run = Shipped.Begin();
        var day = CareerRaceDay.Play(run, ToFirstRace(run));
        Assert.Equal(day.Race.Turn, day.Report.Turn);
        Assert.Equal(day.Runners, day.Result.Placings.Length);
        Assert.Single(run.State.Races);

        var offer = run.RetryOffer;
        Assert.NotNull(offer);
        var again = CareerRaceDay.Retry(run, day);
        Assert.Equal(day.Report.Turn, again.Report.Turn);
        Assert.NotEqual(day.Result.Hash(), again.Result.Hash());
        Assert.Single(run.State.Races);
        Assert.Equal(CareerRun.RetryChoice, run.Choices[^1]);
        Assert.Null(run.RetryOffer);
        Assert.Throws<InvalidOperationException>(() => run.Retry());
    }

    [Fact]
    public void ASaveLoadsBackByReplayingItsChoicesAndATamperedOneIsNotVerified()
    {
        var run = Shipped.Begin(11);
        var day = CareerRaceDay.Play(run, ToFirstRace(run));
        CareerRaceDay.Retry(run, day);
        run.Play(CareerAction.Rest);
        var save = run.Save();

        var loaded = CareerRun.Load(Shipped.Content, Shipped.Pack, save);
        Assert.True(loaded.Verified);
        Assert.Equal(run.Hash(), loaded.Hash());
        Assert.Equal(run.Choices, loaded.Choices);

        var tampered = save.Replace("\"fans\": " + run.State.Fans, "\"fans\": " + (run.State.Fans + 9999));
        Assert.NotEqual(save, tampered);
        Assert.False(CareerRun.Load(Shipped.Content, Shipped.Pack, tampered).Verified);
    }

    [Fact]
    public void TheSteadyBotPlaysTheCareerToItsEnd()
    {
        var run = CareerPolicies.PlayOut(Shipped.Begin(3), CareerPolicies.Get("steady", 3));
        Assert.True(run.IsOver);
        Assert.NotEmpty(run.State.Races);
    }
}

public class CareerRuleTests
{
    [Fact]
    public void AStartOrATurnOutsideTheRulesIsRefused()
    {
        CareerRun Begin(params PartnerCard[] deck) => CareerRun.Begin(Shipped.Content, Shipped.Pack, new CareerStart("emberkit", 1, Deck: deck));
        Assert.Throws<ArgumentException>(() => Begin(new PartnerCard("emberkit")));
        Assert.Throws<ArgumentException>(() => Begin(new PartnerCard("rillfin"), new PartnerCard("rillfin")));
        Assert.Throws<ArgumentException>(() => Begin(new PartnerCard("rillfin"), new PartnerCard("mossback"), new PartnerCard("voltwick")));
        Assert.Throws<ArgumentException>(() => CareerRun.Begin(Shipped.Content, Shipped.Pack, new CareerStart("emberkit", 1, Stars: 9)));

        var run = Begin();
        Assert.Throws<ArgumentException>(() => run.Play(CareerAction.Race("meadow-final")));
        run.Play(CareerAction.Rest);
        Assert.Null(run.RetryOffer);
        Assert.Throws<InvalidOperationException>(() => run.Retry());
    }

    [Fact]
    public void CareerContentWithoutARequiredFileFailsToLoad()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in new[] { "career.json", "partners.json" })
            File.Copy(Path.Combine(Shipped.Dir, file), Path.Combine(dir, file));
        Assert.Throws<FileNotFoundException>(() => CareerContent.Load(dir));
        File.Copy(Path.Combine(Shipped.Dir, "scenario.json"), Path.Combine(dir, "scenario.json"));
        Assert.Equal(Shipped.Content.Scenario.Races.Length, CareerContent.Load(dir).Scenario.Races.Length);
    }
}
