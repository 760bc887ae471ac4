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
        text = SkinPaletteEdit.Rename(text, "dusk", "evening");
        ws.Write(SkinBook.File, text);
        ws.Save();

        var book = SkinBook.Load(repo.Root);
        Assert.Equal(2, book.Palettes["dawn"].Length);
        Assert.Equal(3, book.Palettes["evening"].Length);
        Assert.False(book.Palettes.ContainsKey("dusk"));
        Assert.NotNull(book.Find("meadow-gleam"));
        Assert.Throws<FormatException>(() => SkinPaletteEdit.Set(text, "Dawn!", SkinRamp.Parse(["#000000"])));
    }
}
