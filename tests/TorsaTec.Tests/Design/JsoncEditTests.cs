/*
 * Edits a copy of the shipped skin file and checks that only the targeted text changes. Comments
 * and layout stay, a removal and a reverse rename give back the original bytes, and a missing
 * colon is reported at its line.
 */
using TorsaTec.Design.Jsonc;

namespace TorsaTec.Tests.Design;

public class JsoncEditTests
{
    [Fact]
    public void AnEditKeepsTheCommentsAndLayoutAndAMalformedFileSaysWhere()
    {
        using var repo = new RepoCopy();
        var text = File.ReadAllText(repo.PathOf("game/content/pokemon/skins.json"));

        var renamed = JsoncEdit.Set(text, JPath.Of("skins", 0, "name"), "Bare");
        // Renaming one value changes only that quoted string in the file text.
        Assert.Equal(text.Replace("\"Plain\"", "\"Bare\""), renamed);
        var added = JsoncEdit.Set(renamed, JPath.Of("palettes", "dawn"), new System.Text.Json.Nodes.JsonArray("#ffd0a0", "#a0d0ff"));
        // The file's opening comment is still first after an object is added.
        Assert.StartsWith("// The skin book", added);
        // Removing the added key and setting the name back gives the original text exactly.
        Assert.Equal(text, JsoncEdit.Set(JsoncEdit.Remove(added, JPath.Of("palettes", "dawn")), JPath.Of("skins", 0, "name"), "Plain"));

        var broken = Assert.Throws<JsoncException>(() => JsoncEdit.Set(text.Replace("\"skins\":", "\"skins\""), JPath.Of("skins"), null));
        Assert.Equal(7, broken.Line);
    }
}
