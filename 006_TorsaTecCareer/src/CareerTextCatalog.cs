/*
 * Loads English text from embedded resources whose names start with "text/" into plain and counted
 * tables. CareerText serves every lookup from the words chosen for the current async flow, or from
 * a settable default. If those words lack a key it falls back to English, and then to the key
 * itself. Speak sets words for a scope and restores the earlier choice on Dispose. Format fills
 * {name} placeholders, writing formattable values in the invariant culture.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace TorsaTec.Career;

/// <summary>The words, bundled as data in text/*.json and drawn by CareerText.</summary>
public sealed class EnglishCareerWords : ICareerWords
{
    /// <summary>
    /// Built once on first use; the constructor reads and parses all matching resources.
    /// </summary>
    public static readonly EnglishCareerWords Instance = new();

    readonly Dictionary<string, string> _strings = new();
    /// <summary>
    /// Holds keys whose JSON value is an object, mapping each form name, such as "one" or "other",
    /// to its text.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, string>> _counted = new();

    EnglishCareerWords()
    {
        var assembly = typeof(EnglishCareerWords).Assembly;
        var options = new JsonDocumentOptions
            { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        // Resources are read in sorted name order, so when two files define the same key, the file
        // that sorts later overwrites the earlier entry.
        foreach (var resourceName in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith("text/", StringComparison.Ordinal))
                     .Order())
        {
            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            using var document = JsonDocument.Parse(stream, options);
            // A resource without a top-level "strings" object adds nothing.
            if (!document.RootElement.TryGetProperty("strings", out var section)) continue;

            // A JSON null, as a whole entry or as one form, is stored as an empty string.
            foreach (var entry in section.EnumerateObject())
                if (entry.Value.ValueKind == JsonValueKind.Object)
                    _counted[entry.Name] = entry.Value.EnumerateObject()
                        .ToDictionary(f => f.Name, f => f.Value.GetString() ?? "");
                else
                    _strings[entry.Name] = entry.Value.GetString() ?? "";
        }
    }

    public IEnumerable<string> Keys => _strings.Keys.Concat(_counted.Keys);
    public bool Has(string key) => _strings.ContainsKey(key) || _counted.ContainsKey(key);

    public string? Find(string key) => _strings.TryGetValue(key, out var text) ? text : null;

    /// <summary>
    /// The "one" form is chosen only when n is exactly 1; every other n, including 0, uses "other".
    /// If "one" is missing, "other" is used, and a key with neither form gives null.
    /// </summary>
    public string? Find(string key, long n) =>
        _counted.TryGetValue(key, out var forms)
            ? forms.GetValueOrDefault(n == 1 ? "one" : "other") ?? forms.GetValueOrDefault("other")
            : null;

    public string Ordinal(long n)
    {
        // The teens take "th" whatever their last digit: 112 gives 12 mod 100, so "112th", while
        // 21 gives "21st" and 103 gives "103rd".
        string suffix = (n % 100) is 11 or 12 or 13 ? "th" : (n % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th",
        };
        return n + suffix;
    }

    /// <summary>
    /// There is no comma before the final word, so ["a", "b", "c"] becomes "a, b and c", or "a, b
    /// or c" when or is set.
    /// </summary>
    public string List(IReadOnlyList<string> items, bool or) =>
        items.Count == 0 ? "" :
        items.Count == 1 ? items[0] :
        new System.Text.StringBuilder(string.Join(", ", items.Take(items.Count - 1)))
            .Append(or ? " or " : " and ").Append(items[^1]).ToString();

    /// <summary>
    /// English text is returned as given; kind and key are not consulted.
    /// </summary>
    public string Name(string kind, string key, string english) => english;
    public string Content(string key, string english) => english;
}

/// <summary>The words the page is said to be using. English unless something has
/// said otherwise.</summary>
public static class CareerText
{
    /// <summary>
    /// The async-local choice set by Speak takes precedence, so assigning Words changes only the
    /// default used outside any Speak scope.
    /// </summary>
    public static ICareerWords Words
    {
        get => Spoken.Value ?? _words;
        set => _words = value;
    }

    /// <summary>Reads the rest of the page in a set of words.</summary>
    public static IDisposable Speak(ICareerWords words)
    {
        // The previous value is kept so that nested scopes unwind to their enclosing choice when
        // disposed.
        var before = Spoken.Value;
        Spoken.Value = words;
        return new Scope(() => Spoken.Value = before);
    }

    /// <summary>What is not in the words said is still said, in English.</summary>
    public static EnglishCareerWords English => EnglishCareerWords.Instance;

    /// <summary>
    /// A key found nowhere comes back unchanged as its own text.
    /// </summary>
    public static string Get(string key) =>
        Words.Find(key) ?? English.Find(key) ?? key;

    public static string Get(string key, long n) =>
        Words.Find(key, n) ?? English.Find(key, n) ?? key;

    /// <summary>
    /// Checks only the English catalogue, not the words currently in effect.
    /// </summary>
    public static bool Has(string key) => English.Has(key);

    /// <summary>Fills the {names} in a key's words.</summary>
    public static string Format(string key, params (string Name, object? Value)[] values) =>
        Fill(Get(key), values);

    /// <summary>Fills a counted key with a number, and also in {n}.</summary>
    public static string Format(string key, long n, params (string Name, object? Value)[] values) =>
        Fill(Get(key, n).Replace("{n}", n.ToString(CultureInfo.InvariantCulture)), values);

    public static string Ordinal(long n) => Words.Ordinal(n);
    public static string List(IReadOnlyList<string> items, bool or = false) => Words.List(items, or);

    public static string Name(string kind, string key, string english) =>
        Words.Name(kind, key, english);

    public static string Content(string key, string english) => Words.Content(key, english);

    /// <summary>Capitalises the first letter.</summary>
    public static string Cap(string s) =>
        s.Length == 0 ? s : char.ToUpper(s[0], CultureInfo.InvariantCulture) + s[1..];

    /// <summary>
    /// Pairs are applied in the order given; a null value becomes an empty string, and 1.5 is
    /// written "1.5" in any culture.
    /// </summary>
    static string Fill(string text, (string Name, object? Value)[] values)
    {
        foreach (var (name, value) in values)
            text = text.Replace("{" + name + "}",
                value is IFormattable f
                    ? f.ToString(null, CultureInfo.InvariantCulture)
                    : value?.ToString() ?? "");
        return text;
    }

    static ICareerWords _words = English;

    /// <summary>Carried across the threads another task's work may come back on, and
    /// restored when that work ends.</summary>
    static readonly System.Threading.AsyncLocal<ICareerWords> Spoken = new();

    /// <summary>
    /// Each Dispose call runs the restoring action.
    /// </summary>
    sealed class Scope(Action close) : IDisposable
    {
        public void Dispose() => close();
    }
}
