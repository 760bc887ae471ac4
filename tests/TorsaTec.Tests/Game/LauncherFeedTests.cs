/*
 * Tests the launcher feed reader. Posts read in the asked language and fall back to English,
 * versions sort newest first by their numbers, and local build notes are merged under the feed's.
 * Feeds that can't be read parse to null, and the shipped fake feed reads once its {next}
 * placeholder is filled.
 */
using TorsaTec.Game;

namespace TorsaTec.Tests.Game;

public class LauncherFeedTests
{
    /// <summary>
    /// The versions are listed oldest first, and 1.10.0 sorts above 1.9.2 only when compared by
    /// number. The first version's kinds cover its one line; the second's cover only one of two.
    /// </summary>
    const string Feed = """
        { "posts": [ { "title": { "en": "Cup opens", "fr": "La coupe" }, "text": "Soon.", "date": "2026-12-10", "link": "https://news.example/1" } ],
          "versions": [ { "version": "1.9.2", "lines": ["a"], "kinds": ["new"] },
                        { "version": "1.10.0", "date": "2026-12-12", "lines": ["b", "c"], "kinds": ["fixed"] } ] }
        """;

    [Fact]
    public void AFeedReadsInTheAskedLanguageNewestVersionFirst()
    {
        var feed = LauncherFeed.Parse(Feed, "fr")!;
        var post = Assert.Single(feed.Posts);
        Assert.Equal(("La coupe", "Soon.", new DateOnly(2026, 12, 10), "https://news.example/1"), (post.Title, post.Text, post.Date, post.Link));
        Assert.Equal("Cup opens", LauncherFeed.Parse(Feed, "de")!.Posts[0].Title);
        Assert.Equal(["1.10.0", "1.9.2"], feed.Versions.Select(v => v.Version));
        // Kinds that don't name every line leave the version unsorted, so its lines print in order.
        Assert.True(feed.Versions[1].Sorted);
        Assert.False(feed.Versions[0].Sorted);
    }

    [Fact]
    public void TheFeedsNotesWinOverThisBuildsAndTheRestAreLaidIn()
    {
        var local = new[]
        {
            new LauncherVersion("1.10.0", null, ["local"], []),
            new LauncherVersion("1.10.1", null, ["newest"], []),
        };
        // The local 1.10.0 collides with the feed's entry and loses, so lines b and c stay. The
        // local 1.10.1 is new and sorts to the top.
        var merged = LauncherFeed.Parse(Feed, "en")!.With(local);
        Assert.Equal(["1.10.1", "1.10.0", "1.9.2"], merged.Versions.Select(v => v.Version));
        Assert.Equal(["b", "c"], merged.Versions[1].Lines);
    }

    [Fact]
    public void VersionsCompareByTheirNumbersNotTheirText()
    {
        Assert.True(LauncherFeed.Newer("1.10.0", "1.9.2"));
        // "v1.4.0-beta" must not count as older than "1.4". Any real version counts as newer than
        // an empty string.
        Assert.False(LauncherFeed.Newer("1.4", "v1.4.0-beta"));
        Assert.True(LauncherFeed.Newer("0.1.0", ""));
    }

    [Fact]
    public void AFeedThatIsNotJsonOrNotAnObjectReadsAsNone()
    {
        Assert.Null(LauncherFeed.Parse("<html>offline</html>", "en"));
        Assert.Null(LauncherFeed.Parse("[1, 2]", "en"));
        // One version given as a number instead of a string makes the whole feed null.
        Assert.Null(LauncherFeed.Parse("""{ "versions": [ { "version": 2 } ] }""", "en"));
    }

    [Fact]
    public void TheShippedFakeNewsReads()
    {
        var path = Shipped("game/content/launcher/fake-news.json");
        var feed = LauncherFeed.Parse(File.ReadAllText(path).Replace("{next}", "1.5.0"), "en")!;
        Assert.NotEmpty(feed.Posts);
        Assert.Equal("1.5.0", feed.Versions[0].Version);
    }

    /// <summary>
    /// Walks up from this source file's folder until rel exists under a directory. This finds
    /// shipped files whatever the working directory is.
    /// </summary>
    static string Shipped(string rel, [System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        for (var d = new DirectoryInfo(Path.GetDirectoryName(here)!); d != null; d = d.Parent)
            if (Path.Exists(Path.Combine(d.FullName, rel))) return Path.Combine(d.FullName, rel);
        throw new FileNotFoundException(rel);
    }
}
