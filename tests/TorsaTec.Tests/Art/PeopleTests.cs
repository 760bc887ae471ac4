/*
 * Checks the shipped people content by loading the real content files, then running the checks,
 * the painter and the part-sheet parser on them. Shipped walks up from this source file's folder
 * until the relative path exists, and throws if no ancestor has it.
 */
using TorsaTec.Art;
using TorsaTec.Art.People;

namespace TorsaTec.Tests.Art;

public class PeopleTests
{
    static string Shipped(string rel, [System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        for (var d = new DirectoryInfo(Path.GetDirectoryName(here)!); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, rel))) return Path.Combine(d.FullName, rel);
        throw new FileNotFoundException(rel);
    }

    static PeopleBook Book() => PeopleBook.Parse(File.ReadAllText(Shipped("game/content/" + PeopleBook.JsonFile)),
        File.ReadAllText(Shipped("game/content/" + PeopleBook.PartsFile)));

    [Fact]
    public void TheShippedPeoplePassTheirChecks() => Assert.Empty(PeopleChecks.Run(Book()));

    [Fact]
    public void APickedPersonPaintsAStripOfTheirMoods()
    {
        var book = Book();
        var person = PeoplePainter.Pick(book, new Rng(7), "calm", "roar") with { Posture = PeopleBook.Standing };
        var strip = PeoplePainter.Strip(book, person);
        // Two moods give a 2 by 2 strip. Each cell is 11 by 15 pixels, so the picture is 22 by 30
        // at 4 bytes per pixel, which is 2640 bytes.
        Assert.Equal((2, 2), (strip.Columns, strip.Rows));
        Assert.Equal((2 * 11, 2 * 15), (strip.Picture.Width, strip.Picture.Height));
        Assert.Equal(strip.Picture.Width * strip.Picture.Height * 4, strip.Picture.Bytes.Length);
        // Row 20 lies in the lower row of cells, and some pixel on it must be fully opaque.
        Assert.Contains(Enumerable.Range(0, strip.Picture.Width), x => strip.Picture[x, 20].A == 255);
    }

    [Fact]
    public void ARedrawnPartReadsBackWithItsNewRows()
    {
        var text = File.ReadAllText(Shipped("game/content/" + PeopleBook.PartsFile));
        var parts = PartSheet.Parse(PartSheet.Redraw(text, "eyes/dot", ["e...e"]));
        Assert.Equal(["e...e"], parts["eyes/dot"].Rows);
        // The redraw changes only the named part. Other parts read back unchanged.
        Assert.Equal(PartSheet.Parse(text)["head/round"].Rows, parts["head/round"].Rows);
    }

    [Fact]
    public void AMirrorOfAPartNeverDrawnIsRefused() =>
        Assert.Throws<FormatException>(() => PartSheet.Parse("==arm/a.R mirror=arm/a.L\n"));
}
