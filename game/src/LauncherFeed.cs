using System.Globalization;
using System.Text.Json;

namespace TorsaTec.Game;

/// <summary>One notice in the launcher's news.</summary>
public sealed record LauncherPost(string Title, string Text, DateOnly? Date, string? Link);

/// <summary>
/// The launcher's news: notices and versions' changes, as read from the news feed (or the fake one
/// that ships in res://content/launcher). The feed is one JSON object:
/// { "posts": [{ "title", "text", "date", "link" }], "versions": [{ "version", "date", "lines", "kinds" }] }.
/// A text may be a plain string or an object of language code to string; dates are yyyy-MM-dd.
/// </summary>
public sealed class LauncherFeed
{
    public static readonly LauncherFeed Empty = new([], []);

    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>Notices, in the feed's order.</summary>
    public IReadOnlyList<LauncherPost> Posts { get; }
    /// <summary>Versions, newest first.</summary>
    public IReadOnlyList<LauncherVersion> Versions { get; }

    private LauncherFeed(IReadOnlyList<LauncherPost> posts, IEnumerable<LauncherVersion> versions)
    {
        Posts = posts;
        Versions = versions.OrderByDescending(v => v.Version, Comparer<string>.Create(Compare)).ToList();
    }

    /// <summary>The feed with the given versions added where it has no version of that number;
    /// the feed's own notes win.</summary>
    public LauncherFeed With(IEnumerable<LauncherVersion> local) =>
        new(Posts, Versions.Concat(local.Where(l => Versions.All(v => v.Version != l.Version))));

    /// <summary>The feed read from its JSON in one language; null when it can't be read.</summary>
    public static LauncherFeed? Parse(string json, string lang)
    {
        try
        {
            using var doc = JsonDocument.Parse(json, Options);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            var posts = Items(root, "posts")
                .Select(p => new LauncherPost(Text(p, "title", lang) ?? "", Text(p, "text", lang) ?? "", Day(p), Text(p, "link", lang)))
                .Where(p => p.Title.Length > 0)
                .ToList();
            var versions = Items(root, "versions")
                .Where(v => Text(v, "version", lang) is { Length: > 0 })
                .Select(v => new LauncherVersion(Text(v, "version", lang)!, Day(v),
                    Items(v, "lines").Select(l => Line(l, lang)).ToList(),
                    Items(v, "kinds").Select(k => k.GetString() ?? "").ToList()))
                .ToList();
            return new LauncherFeed(posts, versions);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>True when version a is later than version b, part by part: "1.10.0" is newer than
    /// "1.9.2", and any version is newer than none.</summary>
    public static bool Newer(string a, string b) => Compare(a, b) > 0;

    private static int Compare(string a, string b)
    {
        var x = Parts(a);
        var y = Parts(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var step = (i < x.Length ? x[i] : -1).CompareTo(i < y.Length ? y[i] : -1);
            if (step != 0)
                return step;
        }
        return 0;
    }

    // "v1.4.7-beta" reads as 1, 4, 7: a leading v and anything after - or + are dropped.
    private static int[] Parts(string version) =>
        version.TrimStart('v', 'V').Split('-', '+')[0].Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .ToArray();

    private static IEnumerable<JsonElement> Items(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().ToList() : [];

    private static string? Text(JsonElement parent, string name, string lang) =>
        parent.TryGetProperty(name, out var value) ? Line(value, lang) : null;

    /// <summary>A string, or the language's entry of a translated one (English, then the first, when
    /// the language has none).</summary>
    private static string Line(JsonElement value, string lang)
    {
        if (value.ValueKind != JsonValueKind.Object)
            return value.GetString() ?? "";
        foreach (var code in new[] { lang, "en" })
            if (value.TryGetProperty(code, out var text))
                return text.GetString() ?? "";
        return value.EnumerateObject().Select(p => p.Value.GetString()).FirstOrDefault() ?? "";
    }

    private static DateOnly? Day(JsonElement parent) =>
        parent.TryGetProperty("date", out var d) && d.ValueKind == JsonValueKind.String
        && DateOnly.TryParseExact(d.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day
            : null;
}
