namespace TorsaTec.Game;

using System.Text;

/// <summary>Text marked up <c>[[like this]]</c>, <c>[[term|as written]]</c> and <c>{this}</c>.</summary>
public static class GameTextMarkup
{
    /// <summary>Reads markup into runs of words, {placeholders} and [[term|as written]] links; a
    /// marker that is not closed or not a valid name stays plain text.</summary>
    public static List<MarkupPiece> Parse(
        string text)
    {
        // Pieces come out in text order. Plain characters between markers collect into one Text
        // piece, which is flushed before each marker and at the end.
        var pieces = new List<MarkupPiece>();
        var plain = new StringBuilder();
        void Flush()
        {
            if (plain.Length > 0)
                pieces.Add(new MarkupPiece(MarkupKind.Text, plain.ToString(), null));

            // Clearing after each flush keeps text from before a marker out of the run that
            // follows it.
            plain.Clear();
        }
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '[' && i + 1 < text.Length && text[i + 1] == '[')
            {
                // The search starts after the opening "[[", so "[[]]" gives an empty link rather
                // than matching its own brackets. With no "]]" at all, the "[[" stays plain text.
                var end = text.IndexOf("]]", i + 2, StringComparison.Ordinal);
                if (end > 0)
                {
                    Flush();
                    var inside = text.Substring(i + 2, end - i - 2);
                    // Only the first '|' divides. The term is trimmed but the written words keep
                    // their spaces, so "[[Speed| fast ]]" is shown as " fast ".
                    var divider = inside.IndexOf('|');
                    pieces.Add(divider < 0
                        ? new MarkupPiece(MarkupKind.Link, inside.Trim(), null)
                        : new MarkupPiece(
                            MarkupKind.Link,
                            inside.Substring(0, divider).Trim(),
                            inside.Substring(divider + 1)));
                    // This moves to the second ']', and the loop's increment steps past it.
                    i = end + 1;
                    continue;
                }
            }
            if (text[i] == '{')
            {
                var end = text.IndexOf('}', i + 1);
                // Braces need at least one character between them, and every character must be a
                // letter, digit, '-' or '_'. "{}" and "{a b}" stay literal.
                if (end > 0 && end - i > 1 && IsName(text, i + 1, end))
                {
                    Flush();
                    pieces.Add(new MarkupPiece(MarkupKind.Arg, text.Substring(i + 1, end - i - 1), null));
                    // This lands on '}', and the loop's increment moves past it.
                    i = end;
                    continue;
                }
            }
            plain.Append(text[i]);
        }
        // Any plain text left after the last marker still becomes a piece.
        Flush();

        return pieces;
    }

    private static bool IsName(
        string s,
        int from,
        int to)
    {
        for (var i = from; i < to; i++)
        {
            if (!char.IsLetterOrDigit(s[i]) && s[i] != '-' && s[i] != '_')
                return false;
        }

        return true;
    }

    /// <summary>Plain text from markup: each {placeholder} its filled string, each [[Term]] its term
    /// (or what <paramref name="term"/> gives for it), each [[term|as written]] what is written. A
    /// placeholder without an argument stays literal.</summary>
    public static string Fill(
        string text,
        KeywordArgs? args,
        Func<string, string>? term = null)
    {
        var result = new StringBuilder();
        foreach (var piece in Parse(text))
        {
            // For a link, written words win over the term function. A null function, or a null
            // result from it, falls back to the term itself.
            result.Append(piece.Kind switch
            {
                MarkupKind.Arg => args is not null && args.TryGet(piece.Value, out var filled)
                    ? filled.Text : "{" + piece.Value + "}",
                MarkupKind.Link => piece.Words ?? term?.Invoke(piece.Value) ?? piece.Value,
                _ => piece.Value,
            });
        }

        return result.ToString();
    }

    /// <summary>A serial list: 1 item is that, 2 join with {end}, three or more join with {middle}
    /// and the last two with {end}, {a} the item and {b} the rest of the list -- folded from the end.</summary>
    public static string List(
        IReadOnlyList<string> items,
        string middle,
        string end)
    {
        // An empty list gives an empty string, so items[^1] is never read on it.
        if (items.Count == 0)
            return "";

        // Folding starts from the last item. For [A, B, C] with end "{a} and {b}" and middle "{a},
        // {b}", i=1 gives "B and C" and i=0 gives "A, B and C".
        var result = items[^1];
        for (var i = items.Count - 2; i >= 0; i--)
        {
            result = (i == items.Count - 2 ? end : middle)
                .Replace("{b}", "\x01")        // sentinel, so {a}'s items never read as placeholders
                .Replace("{a}", items[i])
                .Replace("\x01", result);
        }

        return result;
    }

    /// <summary>Whether every {placeholder} has an argument -- the mirror of <see cref="Fill"/>.</summary>
    public static bool Complete(
        string text,
        KeywordArgs? args) =>
        Parse(text).All(p => p.Kind != MarkupKind.Arg
            || args is not null && args.TryGet(p.Value, out _));
}
