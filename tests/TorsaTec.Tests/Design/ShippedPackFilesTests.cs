/*
 * Reads shipped files directly or through a temporary repository copy. It checks the track plan
 * catalogue, that each course wins inside its time band, that a venue added through the rule sets
 * passes the content check, the skin book and its parts, and the special skin a finished career
 * earns.
 */
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Design.Courses;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;
using ShippedCareer = TorsaTec.Tests.Career.Shipped;

namespace TorsaTec.Tests.Design;

public class ShippedPackFilesTests
{
    /// <summary>The repository's path of a shipped file, found above this source file.</summary>
    static string Shipped(string rel, [System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        // Walks up from this source file's folder to the first folder that holds the path.
        for (var d = new DirectoryInfo(Path.GetDirectoryName(here)!); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, rel))) return Path.Combine(d.FullName, rel);
        // Throws when no parent folder up to the root holds the file.
        throw new FileNotFoundException(rel);
    }

    [Fact]
    public void TheTrackPlanReadsWithItsBandsRegionsAndVenues()
    {
        // Parses the catalogue text directly, with no workspace.
        var plan = TrackPlan.ReadCatalog(File.ReadAllText(Shipped(TrackPlan.PlanFile)));
        // The plan has four time bands, and Brookside belongs to the first region.
        Assert.Equal(4, plan.TimeBands.Count);
        Assert.Equal(plan.Regions[0].Key, plan.Venue("brookside")!.Region);
    }

    [Fact]
    public void EveryShippedCourseWinsInsideItsTimeBand()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        var pack = WorkspaceContent.Pack(ws, true);
        var tracks = TrackPlan.Tracks(ws);
        // The title's region holds at least two courses of its own, in its folder.
        Assert.True(tracks.Count(t => t.Region == "kanto" && !CourseBook.IsPrototype(t) && t.File.Contains("/kanto/")) >= 2);
        foreach (var track in tracks)
        {
            // No progress reporter is given here.
            var r = TrackCheck.Run(pack, track, TrackPlan.Catalog(ws), RaceRules.Playtest, 3,
                TrackCheck.LeaderTarget(ws), null, null, CancellationToken.None);
            // On failure the message names the course, its median winning time and its band.
            Assert.True(r.InBand, $"{track.Course.Key} won in {r.Median:0.0} s, outside {r.BandLow}-{r.BandHigh}");
        }
    }

    [Fact]
    public void AVenueAddedThroughTheRuleSetsPassesTheContentCheck()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        // Checks run before and after adding the venue, so any error comes from the addition.
        Assert.DoesNotContain(ContentCheck.Run(ws), i => i.Severity == Severity.Error);
        var key = CourseSets.Venues.Add(ws, "Quiet Fen");
        // The test expects the new venue to land in the kanto region.
        Assert.Equal("kanto", TrackPlan.Catalog(ws).Venue(key)!.Region);
        Assert.DoesNotContain(ContentCheck.Run(ws), i => i.Severity == Severity.Error);
    }

    [Fact]
    public void TheSkinBookReadsWithItsLineDeckAndParts()
    {
        // The line deck file is passed with its bare file name.
        var deck = Shipped("game/content/pokemon/line-skins/0001.json");
        var book = SkinBook.FromJson(File.ReadAllText(Shipped("game/content/pokemon/skins.json")),
            [(Path.GetFileName(deck), File.ReadAllText(deck))]);
        Assert.Equal(Skin.RareShinySlot, book.Find("meadow-gleam")!.Slot);
        Assert.NotNull(book.Find("plain"));
        Assert.Equal("body", SkinParts.FromJson(File.ReadAllText(Shipped("game/content/pokemon/skins/0001.json")))!.Parts[0].Name);
    }

    [Fact]
    public void AFinishedCareerEarnsASpecialLookThatCarriesAnEffect()
    {
        // The skin book file sits three folders below the repository root, so its folder's third
        // parent is the root to load from.
        var book = SkinBook.Load(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Shipped(SkinBook.File))!, "../../..")));
        var collection = new CareerCollection();
        // Takes one finished steady career, seed 5, into an empty collection.
        collection.Take(CareerPolicies.PlayOut(ShippedCareer.Begin(5), CareerPolicies.Get("steady", 5)));
        // Maps a species key to its id, or 0 when the pack has no such species.
        int Dex(string key) => ShippedCareer.Pack.FindSpecies(key)?.Id ?? 0;
        // As the wardrobe reads it after the career: the earned skin the reveal opens on, and its look.
        var progress = SkinUnlocks.Read(book.Skins, collection.Hall, Dex);
        // Exactly one skin is earned by the run.
        var earned = Assert.Single(progress, p => p.Earned);
        Assert.NotEmpty(earned.Skin.Effects);
        var looks = RacerLooks.For([Dex("emberkit")], book, progress, collection.Entries, collection.Hall, Dex);
        // The earned skin appears as a special look that is already owned.
        Assert.Contains(looks, l => l is { Kind: LookKind.Special, Owned: true } && l.Skin == earned.Skin);
    }
}
