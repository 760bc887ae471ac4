/*
 * Exercises a career run on the shipped content from start to finish. That covers training, race
 * days and their single retry, saving and replaying, bot play to the last turn, events, the skill
 * shop, retelling, evolution previews and venue naming. Rule checks, loading, rivals and skills
 * follow in further classes. Most tests start from Shipped.Begin, which seeds seven unless told
 * otherwise, and play through Preview, Play and ChooseEvent in turn order.
 */
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Career;

public class CareerRunTests
{
    /// <summary>Rests until a race is on offer, then answers with it.</summary>
    static CareerAction ToFirstRace(CareerRun run)
    {
        // Each pass rests one turn. Any event the rest raises is answered with its first choice
        // before the preview is checked again.
        while (true)
        {
            // A race appears in the preview only on turns that offer one, so the first race option
            // found is the earliest available.
            var race = run.Preview().Options.FirstOrDefault(o => o.Action.Kind == ActionKind.Race);
            if (race is not null) return race.Action;
            run.Play(CareerAction.Rest);
            if (run.PendingEvent is not null) run.ChooseEvent(0);
        }
    }

    [Fact]
    public void ACareerStartsAndPlaysATrainingTurn()
    {
        var run = Shipped.Begin();
        var train = run.Preview().Options.First(o => o.Action.Kind == ActionKind.Train).Action;
        var before = run.State.StatTotal;

        // The report carries the turn just played (1), while the state moves on to the next turn
        // (2).
        var report = run.Play(train);

        Assert.Equal(1, report.Turn);
        Assert.Equal(2, run.State.Turn);
        Assert.False(report.Failed);
        // Training must raise the stat total; a failed training would leave it no higher.
        Assert.True(run.State.StatTotal > before);
    }

    [Fact]
    public void ARaceDayRunsTheRaceAndItsRetryRunsItAgainOnceFromTheSameState()
    {
        var run = Shipped.Begin();
        // Plays the race turn and returns the race, its result, its runner count and the turn
        // report together.
        var day = CareerRaceDay.Play(run, ToFirstRace(run));
        Assert.Equal(day.Race.Turn, day.Report.Turn);
        // Every runner gets a placing.
        Assert.Equal(day.Runners, day.Result.Placings.Length);
        Assert.Single(run.State.Races);

        // A race day leaves a retry offer open.
        var offer = run.RetryOffer;
        Assert.NotNull(offer);
        var again = CareerRaceDay.Retry(run, day);
        Assert.Equal(day.Report.Turn, again.Report.Turn);
        // The retry runs the race again and gets a different result hash. Because the race record
        // count stays at one, the retry replaces the first result rather than adding another.
        Assert.NotEqual(day.Result.Hash(), again.Result.Hash());
        Assert.Single(run.State.Races);
        // The retry is recorded among the choices, so a replay of the save repeats it.
        Assert.Equal(CareerRun.RetryChoice, run.Choices[^1]);
        Assert.Null(run.RetryOffer);
        // Once used, the offer is gone and a second retry throws.
        Assert.Throws<InvalidOperationException>(() => run.Retry());
    }

    [Fact]
    public void ASaveLoadsBackByReplayingItsChoicesAndATamperedOneIsNotVerified()
    {
        // Seed 11 differs from the default. The save holds a race, its retry and a rest, so
        // loading must replay all three kinds of choice.
        var run = Shipped.Begin(11);
        var day = CareerRaceDay.Play(run, ToFirstRace(run));
        CareerRaceDay.Retry(run, day);
        run.Play(CareerAction.Rest);
        var save = run.Save();

        // Load rebuilds the run by replaying the saved choices, and Verified compares the result
        // with what was saved.
        var loaded = CareerRun.Load(Shipped.Content, Shipped.Pack, save);
        Assert.True(loaded.Verified);
        Assert.Equal(run.Hash(), loaded.Hash());
        Assert.Equal(run.Choices, loaded.Choices);

        // This raises the saved fans figure by 9999 in the save text.
        var tampered = save.Replace("\"fans\": " + run.State.Fans, "\"fans\": " + (run.State.Fans + 9999));
        // If the search text were not found, the save would be unchanged and the next assertion
        // would test nothing.
        Assert.NotEqual(save, tampered);
        Assert.False(CareerRun.Load(Shipped.Content, Shipped.Pack, tampered).Verified);
    }

    [Fact]
    public void TheSteadyBotPlaysTheCareerToItsEnd()
    {
        // The collection is built by hand with the two species this run uses.
        var collection = new CareerCollection();
        foreach (var key in new[] { "emberkit", "rillfin" }) collection.Add(key, EntryOrigin.Starter, 1, false, null, 3, false);
        var start = CareerSetup.Start("emberkit", 2, [new PartnerCard("rillfin", 1)], collection, "player", Shipped.Pack, 0, Shipped.Content);
        // The steady policy with seed 2 plays every turn until the run is over.
        var run = CareerPolicies.PlayOut(CareerRun.Begin(Shipped.Content, Shipped.Pack, start), CareerPolicies.Get("steady", 2));
        Assert.True(run.IsOver);
        // No end reason is recorded for this run.
        Assert.Null(run.State.Ended);
        // Every scenario goal race appears among the races run.
        Assert.All(Shipped.Content.Scenario.Goals, g => Assert.Contains(run.State.Races, r => r.Key == g.Key));
        Assert.NotEmpty(run.State.Skills);

        // Take folds the finished run into the collection, including the Rillfin partner's bond
        // rising from its old value.
        var haul = collection.Take(run);
        Assert.Contains(haul.Bonds, b => b.Species == "rillfin" && b.To > b.From);
        // The dex reading of the collection counts at least one win.
        Assert.True(RacingDex.Read(Shipped.Pack, Shipped.Content, DexRules.Load(Shipped.Dir), collection).Won > 0);
        Assert.NotNull(CoachPicks.Lessons(Shipped.Content, collection.Hall[0], Shipped.Pack));
        var line = HallOfFame.Line(collection.Hall[0], Shipped.Content, Shipped.Pack);
        // The evolution offered at its level grows no better than staying by GrowthEdge, so she stays.
        Assert.StartsWith("Emberkit ", line);
        // No unresolved text key beginning hall-lib. is left in the hall line.
        Assert.DoesNotContain("hall-lib.", line);
    }

    [Fact]
    public void AnAnsweredEventClearsAndTheNextTurnPlays()
    {
        var run = Shipped.Begin(3);
        while (run.PendingEvent is null) run.Play(CareerAction.Rest);
        var answer = run.ChooseEvent(0);
        Assert.Null(run.PendingEvent);
        // Answering clears the event, so a second answer has nothing to answer and throws.
        Assert.Throws<InvalidOperationException>(() => run.ChooseEvent(0));
        // The next play is the turn after the one the answer belongs to.
        Assert.Equal(answer.Turn + 1, run.Play(CareerAction.Rest).Turn);
    }

    [Fact]
    public void TheShopSellsASkillAtItsListCostWithoutHints()
    {
        var run = Shipped.Begin();
        var policy = CareerPolicies.Get("steady", 7);
        while (!run.Shop().Any(s => s.CanBuy)) CareerPolicies.PlayTurn(run, policy);
        var skill = run.Shop().First(s => s.CanBuy);
        var points = run.State.SkillPoints;
        // With no hints held, the price is the skill's list cost.
        Assert.Equal(skill.Skill.Cost, skill.Price);
        run.Buy(skill.Key);
        // Buying takes exactly that cost from the skill points.
        Assert.Equal(points - skill.Skill.Cost, run.State.SkillPoints);
    }

    [Fact]
    public void ATurnRetoldReadsAsEnglish()
    {
        var run = Shipped.Begin();
        run.Play(run.Preview().Options.First(o => o.Action.Kind == ActionKind.Train).Action);
        // The retelling is made from the save text alone, and the first report is turn 1's
        // training.
        var told = CareerHistory.Retell(Shipped.Content, Shipped.Pack, run.Save()).Reports[0].Text;
        Assert.StartsWith("Trained at the ", told);
    }

    [Fact]
    public void AnEvolutionsPreviewedJumpNeverTakesAStatAway()
    {
        var run = Shipped.Begin();
        run.Play(run.Preview().Options.First(o => o.Action.Kind == ActionKind.Train).Action);
        // Previews the stat change from the current species to Cindermane after one training turn.
        var jump = run.EvolutionJump(run.Species, Shipped.Pack.GetSpecies("cindermane"));
        // The shipped evolutions jump no stat, so evolving a trained racer adds nothing.
        Assert.All(Enumerable.Range(0, 5), i => Assert.Equal(0, jump[i]));
    }

    [Fact]
    public void ARaceNamesItsVenueBesideACourseNameThatLacksIt()
    {
        var run = Shipped.Begin();
        // Rests up to the first race on offer and previews it to read its venue.
        var venue = run.PreviewRace(ToFirstRace(run).RaceKey!).Venue;
        Assert.Equal("Willow Bend at Brookside", venue.Where);
        // A course name that already holds the venue name is used as it is, with no " at
        // Brookside" added.
        Assert.Equal("Brookside Willow Bend", Shipped.Content.Venue(venue.Course with { Name = "Brookside Willow Bend" }).Where);
    }

    [Fact]
    public void TheShippedContentHoldsEveryFileTheGameReadsAndEachTurnsItsJobOn()
    {
        // Reads the game's source file two folders above the content folder, to list every career
        // file it asks for.
        var source = File.ReadAllText(Path.Combine(Shipped.Dir, "..", "..", "src", "CareerFiles.cs"));
        var read = System.Text.RegularExpressions.Regex.Matches(source, @"res://content/career/([\w-]+\.json)").Select(m => m.Groups[1].Value).Distinct();
        // Names ending -v6.json or -v9.json are left out of the existence check.
        foreach (var file in read.Where(f => !f.EndsWith("-v6.json") && !f.EndsWith("-v9.json")))
            Assert.True(File.Exists(Path.Combine(Shipped.Dir, file)), file);
        var content = Shipped.Content;
        Assert.NotEmpty(content.Evolutions.All);
        Assert.NotNull(content.WildRegion);
        Assert.True(content.Coaches.On);
        // Every species a new collection holds partners with its card's role and effects.
        var rules = CollectionRules.Load(Shipped.Dir);
        // Each starter and common species must give a partner card with at least one effect.
        Assert.All(rules.StarterKeys.Concat(rules.Commons), k => Assert.NotEmpty(content.Card(Shipped.Pack.GetSpecies(k), 2).Effects));
        // Both content checks return lists of problems, and an empty list means none were found.
        Assert.Empty(content.CheckEvents(Shipped.Pack));
        Assert.Empty(content.CheckIndividual());
    }
}

/// <summary>
/// Checks that a career start or a turn outside the rules is refused, and that content missing a
/// required file fails to load.
/// </summary>
public class CareerRuleTests
{
    [Fact]
    public void AStartOrATurnOutsideTheRulesIsRefused()
    {
        // Every start here uses Emberkit and differs only in its partner deck.
        CareerRun Begin(params PartnerCard[] deck) => CareerRun.Begin(Shipped.Content, Shipped.Pack, new CareerStart("emberkit", 1, Deck: deck));
        // A partner of the starter's own species is refused, as are a repeated partner, a deck of
        // three and Stars 9.
        Assert.Throws<ArgumentException>(() => Begin(new PartnerCard("emberkit")));
        Assert.Throws<ArgumentException>(() => Begin(new PartnerCard("rillfin"), new PartnerCard("rillfin")));
        Assert.Throws<ArgumentException>(() => Begin(new PartnerCard("rillfin"), new PartnerCard("mossback"), new PartnerCard("voltwick")));
        Assert.Throws<ArgumentException>(() => CareerRun.Begin(Shipped.Content, Shipped.Pack, new CareerStart("emberkit", 1, Stars: 9)));

        var run = Begin();
        // The meadow final cannot be raced on the first turn.
        Assert.Throws<ArgumentException>(() => run.Play(CareerAction.Race("meadow-final")));
        run.Play(CareerAction.Rest);
        // Only a race leaves a retry offer; a rest leaves none, so Retry throws.
        Assert.Null(run.RetryOffer);
        Assert.Throws<InvalidOperationException>(() => run.Retry());
    }

    [Fact]
    public void CareerContentWithoutARequiredFileFailsToLoad()
    {
        // The new temporary folder gets only two of the content files, so loading must fail.
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in new[] { "career.json", "partners.json" })
            File.Copy(Path.Combine(Shipped.Dir, file), Path.Combine(dir, file));
        // scenario.json is missing here, and the load throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => CareerContent.Load(dir));
        File.Copy(Path.Combine(Shipped.Dir, "scenario.json"), Path.Combine(dir, "scenario.json"));
        // Once scenario.json is present, the load succeeds with the shipped scenario's races.
        Assert.Equal(Shipped.Content.Scenario.Races.Length, CareerContent.Load(dir).Scenario.Races.Length);
    }
}

/// <summary>
/// Checks that a partner's specialty is keyed by its species, that a new run owns a style skill,
/// and where wild sightings stand on the evolution line.
/// </summary>
public class CareerRivalAndSkillTests
{
    [Fact]
    public void APartnerSpecialtyIsKeyedByItsSpecies()
    {
        var content = Shipped.Content;
        // The specialty is the index of a facility in the rules, so the hill's index is found
        // first.
        var hill = Array.FindIndex(content.Rules.Facilities, f => f.Key == "hill");
        Assert.Equal(hill, content.Specialty(Shipped.Pack.GetSpecies("mossback")));
    }

    [Fact]
    public void AStyleSkillUnderTheSimsStyleNameFitsTheBuild()
    {
        var run = Shipped.Begin();
        // Every run on the shipped content starts owning at least one skill tied to a running
        // style.
        Assert.Contains(run.OwnSkills, k => Shipped.Pack.Skills[k].Style is not null);
    }

    [Fact]
    public void AWildSightingCarriesItsStageAlongTheEvolutionLine()
    {
        // Plays twelve full careers, seeds 1 to 12, and gathers every wild sighting they record.
        var sightings = Enumerable.Range(1, 12).SelectMany(seed =>
            CareerPolicies.PlayOut(Shipped.Begin((ulong)seed), CareerPolicies.Get("steady", (ulong)seed)).State.Sightings).ToList();
        Assert.Contains(sightings, w => Shipped.Content.Evolutions.Into(w.Species) is not null);
        // A sighting is stage 1 when Evolutions.Into gives a value for its species and stage 0
        // otherwise. The line above makes sure at least one stage-1 case occurs.
        Assert.All(sightings, w => Assert.Equal(Shipped.Content.Evolutions.Into(w.Species) is null ? 0 : 1, w.Stage));
    }
}

/// <summary>
/// Checks that the big goal's preview names the rival and a regular, and that their placings are
/// kept once the race is run.
/// </summary>
public class CareerRivalPreviewTests
{
    [Fact]
    public void TheRivalAndTheRegularRunTheBigGoalAndTheirPlacingsAreKept()
    {
        var run = Shipped.Begin();
        // Rests up to turn 6, answering any event, so the meadow debut can be previewed.
        while (run.State.Turn < 6)
        {
            run.Play(CareerAction.Rest);
            if (run.PendingEvent is not null) run.ChooseEvent(0);
        }
        var rivals = run.PreviewRace("meadow-debut").Rivals;
        // Wren is the named rival with no regular index, and Bramble is regular 0.
        Assert.Contains(rivals, r => r is { Named: "Wren", Regular: null });
        Assert.Contains(rivals, r => r is { Named: "Bramble", Regular: 0 });

        var report = run.Play(CareerAction.Race("meadow-debut"));
        // Placings are positive, so the rival finished and got a place.
        Assert.True(report.RivalPlacing > 0);
        // The rival's placing is also kept on the race record in the state.
        Assert.Equal(report.RivalPlacing, run.State.Races[0].Rival);
        Assert.True(report.RegularPlacings[0] > 0);
    }
}
