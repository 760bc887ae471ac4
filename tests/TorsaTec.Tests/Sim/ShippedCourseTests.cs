/*
 * Checks shipped content files against the game code. Each file is found by walking up from this
 * source file. The intro film's road must load as a Course that ends in a final, with a kit finish
 * gate and a theme dress. The shipped courses together must cover every segment feature the race
 * reads. The grade grid must give two species different style costs. Named species and items must
 * exist. The release list must keep the whole pack and its regions.
 */
using System.Text.Json;
using TorsaTec.Art.Dressing;
using TorsaTec.Art.Kit;
using TorsaTec.Career;
using TorsaTec.Sim;
using ShippedPack = TorsaTec.Tests.Sim.Shipped;

namespace TorsaTec.Tests.Sim;

public class ShippedCourseTests
{
    /// <summary>The repository's path of a shipped file, found above this source file.</summary>
    static string Shipped(string rel, [System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        // Climbs from this source file's folder toward the root, and the first ancestor holding
        // the relative path wins.
        for (var d = new DirectoryInfo(Path.GetDirectoryName(here)!); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, rel))) return Path.Combine(d.FullName, rel);
        // No ancestor has the file, so the test fails here rather than later on a bad path.
        throw new FileNotFoundException(rel);
    }

    [Fact]
    public void TheIntroFilmsRoadReadsAsACourse()
    {
        // The road is read with the content pack's own JSON options, so it parses the way shipped
        // courses do.
        var course = JsonSerializer.Deserialize<Course>(
            File.ReadAllText(Shipped("game/content/film/intro-film-road.json")), ContentJson.Options)!;
        Assert.Equal("intro-film-road", course.Key);
        Assert.Equal(800, course.Length);
        Assert.Equal(SegmentKind.Final, course.Segments[^1].Kind);
        // The intro film turns the kit on: its road's venue has a kit finish gate and its theme a dress.
        Assert.True(FinishGates.Has(course.Venue));
        using var themes = JsonDocument.Parse(File.ReadAllText(Shipped("game/content/tiles/themes/film.json")));
        // The dress sits under the theme's courses map, keyed by the road's course key.
        var dress = themes.RootElement.GetProperty("courses").GetProperty(course.Key).GetProperty("dress");
        var look = new CourseDress(dress.GetProperty("look").GetString()!, dress.GetProperty("under").GetString()!);
        // Both the open and the below parts must resolve from the two strings read out of the
        // theme.
        Assert.NotNull(look.Open);
        Assert.NotNull(look.Below);
    }

    [Fact]
    public void TheViewersDefaultCourseRacesFromTheTopLevelPack()
    {
        var setup = FieldBuilder.Build(ShippedPack.Pack, "indigo-grand-prix", 15, rules: RaceRules.Playtest);
        var result = RaceSimulator.Run(ShippedPack.Pack, setup);
        Assert.Equal(FieldBuilder.FieldSize, result.Placings.Length);
    }

    [Fact]
    public void TheShippedCoursesCarryEveryFeatureTheRaceReads()
    {
        // The race view's default, the title region's two and the career's: every shipped course is raced.
        var courses = ContentPack.Load(ShippedPack.Dir, regionCourses: true).Courses;
        var segments = courses.SelectMany(c => c.Segments).ToList();
        Assert.Contains(segments, s => s.Fork != null);
        Assert.Contains(segments, s => s.Obstacle != null);
        // A bend must combine with both downhill and banked segments somewhere, not merely appear
        // on its own.
        Assert.Contains(segments, s => s.Downhill && s.Bend != 0);
        Assert.Contains(segments, s => s.Banked && s.Bend != 0);
        Assert.Contains(segments, s => s.Kind == SegmentKind.Fly);
        // A hazard other than mud or none has to appear.
        Assert.Contains(segments, s => s.Kind == SegmentKind.Hazard && s.Hazard is not (Hazard.Mud or Hazard.None));
        // At least one course must count flying as its aptitude kind.
        Assert.Contains(courses, c => CareerField.AptitudeKind(c) == SegmentKind.Fly);
    }

    [Fact]
    public void TheGradeGridGivesTwoRacersDifferentStyleCosts()
    {
        var setup = FieldBuilder.Build(ShippedPack.Pack, ShippedPack.Course, 3, Weather.Clear, ["emberkit", "mossback"], RaceRules.Playtest);
        var quick = RaceSimulator.StyleCost(ShippedPack.Pack, setup, 0, RunningStyle.FrontRunner);
        var slow = RaceSimulator.StyleCost(ShippedPack.Pack, setup, 1, RunningStyle.FrontRunner);
        // The same front-runner style grades A for entry 0 and D for entry 1.
        Assert.Equal((Grade.A, Grade.D), (quick.Grade, slow.Grade));
        // The better grade keeps a larger share.
        Assert.True(quick.Keep > slow.Keep);
    }

    [Fact]
    public void TheSpeciesAndItemsTheGameNamesAreInThePack()
    {
        // The guide, the camp's shop keeper and the smoke run's starter; the recap's item tips.
        foreach (var key in new[] { "chansey", "kecleon", "charmander" })
            Assert.Contains(ShippedPack.Pack.AllSpecies, s => s.Key == key);
        // GetItem must return the item carrying the key that was asked for.
        foreach (var key in new[] { "mental-herb", "heavy-duty-boots", "wise-glasses", "clear-amulet", "lum-berry", "bright-powder" })
            Assert.Equal(key, ShippedPack.Pack.GetItem(key).Key);
    }

    [Fact]
    public void TheReleaseKeepsEveryShippedSpeciesAndItsRegion()
    {
        var release = ReleaseInfo.FromJson(File.ReadAllText(Shipped("game/content/pokemon/release.json")));
        // With release on, the pack loads under the release list.
        var pack = ContentPack.Load(Path.GetDirectoryName(Shipped("game/content/pokemon/species.json"))!, release: true);
        // The release check finds no problems with any species in the loaded pack.
        Assert.Empty(release.Check(pack.AllSpecies));
        // All species stay in play, since none are left out of the raced list.
        Assert.Equal(pack.AllSpecies.Count, pack.Species.Count);
        Assert.True(release.RacesIn("meadowland"));
        Assert.True(release.RacesIn("kanto"));
    }
}
