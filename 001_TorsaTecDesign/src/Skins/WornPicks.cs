namespace TorsaTec.Design.Skins;

/// <summary>
/// The looks a player wears, one a line, as the profile keeps them: <c>line=skin</c> pairs joined
/// by commas, in key order so the same picks always write the same text.
/// </summary>
public static class WornPicks
{
    /// <summary>The picks in a stored text; an empty or unreadable pair is skipped.</summary>
    public static Dictionary<string, string> Parse(string? text)
    {
        var picks = new Dictionary<string, string>();
        foreach (var pair in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (pair.Split('=', 2) is [var line, var skin] && line.Length > 0 && skin.Length > 0) picks[line] = skin;
        return picks;
    }

    /// <summary>The text that <see cref="Parse"/> reads back as these picks.</summary>
    public static string Write(IReadOnlyDictionary<string, string> picks) =>
        string.Join(',', picks.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}"));
}
