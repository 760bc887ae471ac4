/*
 * Checks that palette edits in the skin book survive a write, save and reload in a repository
 * copy. Also checks that moving a colour pair into a part rewrites the parts file's pair list.
 */
using TorsaTec.Design.Skins;

namespace TorsaTec.Tests.Design;

public class SkinBookTests
{
    [Fact]
    public void APaletteSetAndRenamedIsWrittenBackAndRead()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        var text = SkinPaletteEdit.Set(ws.Read(SkinBook.File), "dawn", SkinRamp.Parse(["#ffd0a0", "#a0d0ff"]));
        // Both edits work on the text, so the rename sees the palette that Set just added, and the
        // workspace is written once with both changes.
        text = SkinPaletteEdit.Rename(text, "dusk", "evening");
        ws.Write(SkinBook.File, text);
        ws.Save();

        var book = SkinBook.Load(repo.Root);
        Assert.Equal(2, book.Palettes["dawn"].Length);
        // The rename carries dusk's three colours over to evening, and the old name disappears.
        Assert.Equal(3, book.Palettes["evening"].Length);
        Assert.False(book.Palettes.ContainsKey("dusk"));
        Assert.NotNull(book.Find("meadow-gleam"));
        // The name "Dawn!" must be refused with a FormatException rather than written.
        Assert.Throws<FormatException>(() => SkinPaletteEdit.Set(text, "Dawn!", SkinRamp.Parse(["#000000"])));
    }

    [Fact]
    public void APairMovedIntoTheSecondPartHoldingItIsListedThereOnce()
    {
        // Each pairs entry is a string of 12-hex-digit pairs, one entry for each part in order.
        // The c02020 pair starts in body's entry, and cheek already holds it.
        const string baked = """
            { "parts": [
                { "name": "body", "role": "colour", "share": 0.5, "shift": 0.0, "chroma": 0.0, "accent": false, "race": null },
                { "name": "cheek", "role": "colour", "share": 0.5, "shift": 0.0, "chroma": 0.0, "accent": false, "race": null } ],
              "pairs": [ "c02020c02020e06060e06060", "c02020c02020" ] }
            """;
        // Moving the pair into cheek removes it from body's entry. Because cheek already lists it,
        // it is not added a second time.
        var moved = System.Text.Json.Nodes.JsonNode.Parse(SkinPartsEdit.Move(baked, SkinPainter.Pair(0xc02020, 0xc02020), "cheek",
            new Dictionary<ulong, int>()))!["pairs"]!.AsArray().Select(p => (string)p!);
        Assert.Equal(["e06060e06060", "c02020c02020"], moved);
    }
}
