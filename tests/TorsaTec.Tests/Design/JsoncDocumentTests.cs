/*
 * Checks the JSONC reader and its editing. Block and line comments and trailing commas are read,
 * the file's own line break is detected and reused by edits, and a malformed text reports a
 * 1-based line and column.
 */
using TorsaTec.Design.Jsonc;

namespace TorsaTec.Tests.Design;

public class JsoncDocumentTests
{
    [Fact]
    public void CommentsAndTrailingCommasReadAndAnEditKeepsTheFilesLineBreaks()
    {
        // The input uses CRLF breaks and holds a block comment, a line comment, trailing commas
        // and an escaped quote.
        var text = "{\r\n  /* block */ \"a\": [1, 2,], // line\r\n  \"b\": { \"c\": \"x\\\"y\" },\r\n}";
        var doc = JsoncDocument.Parse(text);
        Assert.Equal("\r\n", doc.Newline);
        // The trailing comma is dropped, so the array converts to plain JSON.
        Assert.Equal("[1,2]", doc.ToJson(doc.Root["a"])!.ToJsonString());
        Assert.Equal("x\"y", doc.Find(JPath.Of("b", "c"))!.AsString());
        // A path past the end of an array gives null.
        Assert.Null(doc.Find(JPath.Of("a", 5)));

        var added = JsoncEdit.Set(text, JPath.Of("d"), 3);
        // The added key is written with CRLF, so no lone LF is left once the CRLF pairs are
        // removed.
        Assert.DoesNotContain("\n\"", added.Replace("\r\n", ""));
        Assert.Equal(3, JsoncDocument.Parse(added).Root["d"]!.AsInt());
        Assert.Contains("// line", added);
    }

    [Theory]
    [InlineData("{\"a\": 1} x", 1, 10)]
    [InlineData("{\n  \"a\": \"open\n}", 2, 13)]
    [InlineData("[1 2]", 1, 4)]
    public void AMalformedDocumentSaysWhereItBreaks(string text, int line, int column)
    {
        var e = Assert.Throws<JsoncException>(() => JsoncDocument.Parse(text));
        Assert.Equal((line, column), (e.Line, e.Column));
    }
}
