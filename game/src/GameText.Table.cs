using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorsaTec.Game;

/// <summary>
/// The game's words, as raw markup per language: the strings files every window draws its text from.
/// `strings` is one flat table keyed by name (`title`, `battle.score`). A value that is an object, not a
/// string, is plural-form variants, `other` the fallback every language has. `keywords` are the glossary
/// entries: a role, a term, a card line, an optional number text, and links to other keywords. The parser
/// ignores comments and trailing commas, and Problems() checks the shape.
/// </summary>
public sealed class GameTextTable
{
    /// <summary>The roles a keyword entry sorts under.</summary>
    public static readonly string[] Roles =
        ["speed", "stamina", "power", "guts", "focus", "race", "style", "grade", "course", "accent"];

    /// <summary>The form names the strings files may use -- the CLDR names; which forms a language keeps
    /// is the language's own list.</summary>
    public static readonly string[] FormNames = ["zero", "one", "two", "few", "many", "other"];

    /// <summary>
    /// Comments and trailing commas are accepted when reading every strings and keywords file.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public IReadOnlyDictionary<string, string> Strings { get; }
    public IReadOnlyDictionary<string, KeywordEntry> Keywords { get; }
    /// <summary>The keys whose value is a set of plural-form variants rather than one string.</summary>
    public IReadOnlySet<string> Counted { get; }

    private readonly List<string> _readProblems;

    private GameTextTable(
        Dictionary<string, string> strings,
        Dictionary<string, KeywordEntry> keywords,
        HashSet<string> counted,
        List<string> readProblems)
    {
        Strings = strings;
        Keywords = keywords;
        Counted = counted;
        _readProblems = readProblems;
    }

    /// <summary>One strings file, read as game-text.json.</summary>
    public static GameTextTable Parse(string json) => Parse([("game-text.json", json)]);

    /// <summary>Every strings file and the keywords file, flat; a key in two files is reported.</summary>
    public static GameTextTable Parse(IEnumerable<(string file, string json)> files)
    {
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        var keywords = new Dictionary<string, KeywordEntry>(StringComparer.Ordinal);
        var counted = new HashSet<string>(StringComparer.Ordinal);
        var problems = new List<string>();
        var from = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string name, string json) in files)
        {
            void Claim(string key)
            {
                // The first file to claim a key stays recorded, so every later duplicate is
                // reported against that first file. Reporting does not stop the later file's value
                // from being written into the tables below.
                if (from.TryGetValue(key, out string? other)) problems.Add($"{key}: in {other} and {name}");
                else from[key] = name;
            }
            // Each value is copied out as a string before the document is disposed at the end of
            // the loop body.
            using var doc = JsonDocument.Parse(json, Options);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("strings", out JsonElement s))
                foreach (JsonProperty fileProperty in s.EnumerateObject())
                {
                    Claim(fileProperty.Name);
                    if (fileProperty.Value.ValueKind == JsonValueKind.Object)
                    {
                        // A counted key is never stored bare in Strings, only as key#form entries.
                        // That is why Has also checks Counted.
                        counted.Add(fileProperty.Name);
                        foreach (JsonProperty variant in fileProperty.Value.EnumerateObject())
                        {
                            if (!FormNames.Contains(variant.Name))
                                problems.Add($"{fileProperty.Name}: \"{variant.Name}\" isn't a plural form ({string.Join(", ", FormNames)})");
                            // Each variant is stored flat under key#form, so Form can look it up
                            // and fall back to key#other.
                            strings[FormKey(fileProperty.Name, variant.Name)] = variant.Value.GetString() ?? "";
                        }
                        // This checks the merged table, so an "other" variant read from an earlier
                        // file under the same key also satisfies it.
                        if (!strings.ContainsKey(FormKey(fileProperty.Name, "other")))
                            problems.Add($"{fileProperty.Name}: no \"other\" form");
                    }
                    else strings[fileProperty.Name] = fileProperty.Value.GetString() ?? "";
                }
            if (root.TryGetProperty("keywords", out JsonElement k))
                foreach (JsonProperty property in k.EnumerateObject())
                {
                    // Keywords claim under a kw. prefix, so a keyword "x" and a strings key "kw.x"
                    // collide and get reported as a duplicate.
                    Claim("kw." + property.Name);
                    JsonElement entry = property.Value;
                    string[] links = entry.TryGetProperty("links", out JsonElement l) && l.ValueKind == JsonValueKind.Array
                        ? l.EnumerateArray().Select(x => x.GetString() ?? "").ToArray()
                        : [];
                    var keyword = new KeywordEntry(property.Name, Str(entry, "role") ?? "", links, Str(entry, "linksLabel"),
                        Str(entry, "guide"), Str(entry, "pic"));
                    keywords[property.Name] = keyword;
                    switch (Str(entry, "term"))            // optional
                    { case { } term: strings[keyword.TermKey] = term; break; }
                    switch (Str(entry, "line"))
                    { case { } line: strings[keyword.LineKey] = line; break; }
                    switch (Str(entry, "num"))             // optional
                    { case { } num: strings[keyword.NumKey] = num; break; }
                }
        }
        return new GameTextTable(strings, keywords, counted, problems);
    }

    /// <summary>A keyword entry's text field, null when it's missing or not a string.</summary>
    private static string? Str(JsonElement entry, string field) =>
        entry.TryGetProperty(field, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>Read a folder of strings + keywords files, in ordinal file-name order, leaving out the content file.</summary>
    public static GameTextTable ReadFolder(string dir) =>
        Parse([.. Directory.GetFiles(dir, "*.json")
            .Order(StringComparer.Ordinal)
            .Where(f => Path.GetFileName(f) != ContentFile)
            .Select(f => (Path.GetFileName(f), File.ReadAllText(f)))]);

    /// <summary>The single content file with its top-level "strings" and "keywords". Missing reads empty.</summary>
    public const string ContentFile = "content.json";

    public static GameTextTable ReadContent(string dir)
    {
        string path = Path.Combine(dir, ContentFile);
        // A folder without the content file reads as an empty table with no problems.
        return File.Exists(path) ? Parse([(ContentFile, File.ReadAllText(path))])
            : Parse(Array.Empty<(string file, string json)>());
    }

    /// <summary>Hand-built for tests and previews: no keywords, no guards.</summary>
    public static GameTextTable Of(IEnumerable<(string key, string value)> strings) =>
        new(strings.ToDictionary(s => s.key, s => s.value, StringComparer.Ordinal), [], new HashSet<string>(StringComparer.Ordinal), []);

    /// <summary>The strings-table key for one variant of a counted string: key#form.</summary>
    public static string FormKey(string key, string form) => key + "#" + form;

    /// <summary>The raw markup at <paramref name="key"/>, null if the key isn't in the table.</summary>
    public string? Text(string key) => Strings.TryGetValue(key, out string? s) ? s : null;

    /// <summary>The text for one form of a counted string. "other" every language has; a form that
    /// isn't there falls back to it. Null when the key isn't there.</summary>
    public string? Form(string key, string form) =>
        Strings.TryGetValue(FormKey(key, form), out string? s) || Strings.TryGetValue(FormKey(key, "other"), out s) ? s : null;

    /// <summary>Whether <paramref name="key"/> is a string here, plain or counted.</summary>
    public bool Has(string key) => Strings.ContainsKey(key) || Counted.Contains(key);

    /// <summary>The shape problems; Problems() tests assert empty. A keyword needs a term and a card line,
    /// a role that is one of the ten, and links only to other keywords, each once and under a label
    /// that is a kw.links.* string; a [[link]] in any string must name a keyword.</summary>
    public List<string> Problems()
    {
        // Problems found while reading, such as duplicate keys and bad forms, come first, ahead of
        // the shape checks.
        var problems = new List<string>(_readProblems);
        foreach (KeywordEntry k in Keywords.Values)
        {
            if (string.IsNullOrWhiteSpace(Text(k.TermKey))) problems.Add($"{k.Id}: no term");
            if (string.IsNullOrWhiteSpace(Text(k.LineKey))) problems.Add($"{k.Id}: no card line");
            if (!Roles.Contains(k.Role)) problems.Add($"{k.Id}: role \"{k.Role}\" isn't one of {string.Join(", ", Roles)}");
            foreach (string l in k.Links)
            {
                if (!Keywords.ContainsKey(l)) problems.Add($"{k.Id}: links to \"{l}\", which isn't a keyword");
                // A self-link passes the check above, because the keyword itself exists, so it is
                // reported here on its own.
                if (l == k.Id) problems.Add($"{k.Id}: links to itself");
            }
            // A repeated link is reported once per keyword, however many repeats there are.
            if (k.Links.Count != k.Links.Distinct().Count()) problems.Add($"{k.Id}: a link twice");
            // Any links need a label, and kw.links.{label} must exist as a string. With no links,
            // a label is never checked.
            if (k.Links.Count > 0 && (k.LinksLabel is null || Text(KeywordEntry.LinksLabelKey(k.LinksLabel)) is null))
                problems.Add($"{k.Id}: links label \"{k.LinksLabel}\" isn't a kw.links.* string");
        }
        foreach ((string key, string value) in Strings)
            foreach (MarkupPiece p in GameTextMarkup.Parse(value))
                switch (p.Kind)
                {
                    // Links in every string are checked, including keyword terms and lines, which
                    // were merged into Strings.
                    case MarkupKind.Link when !Keywords.ContainsKey(p.Value):
                        problems.Add($"{key}: [[{p.Value}]] isn't a keyword");
                        break;
                }
        return problems;
    }

    /// <summary>A language file's problems against the English table: keys English lacks, strings counted
    /// in one and plain in the other, plural forms the language doesn't use, and markup whose marks differ.</summary>
    public List<string> TranslationProblems(GameTextTable english, Language language)
    {
        // Read problems of this language's files are carried into the translation report too.
        var problems = new List<string>(_readProblems);
        foreach (string key in Counted)
        {
            // A counted key missing from English is told apart from one English has only as a
            // plain string.
            if (!english.Counted.Contains(key))
                problems.Add(english.Has(key) ? $"{key}: counted here, plain in English" : $"{key}: not in English");
            foreach (string form in FormNames)
                if (Strings.ContainsKey(FormKey(key, form)) && !language.Forms.Contains(form))
                    problems.Add($"{key}: \"{form}\" isn't a form {language.Code} uses ({string.Join(", ", language.Forms)})");
        }
        foreach ((string key, string value) in Strings)
        {
            // Only FormKey puts '#' into a key, so "battle.score#one" splits into bare
            // "battle.score" and a variant, while a key with no '#' is plain.
            int hash = key.IndexOf('#');
            string bare = hash < 0 ? key : key[..hash];
            if (hash < 0 && !english.Has(key)) problems.Add($"{key}: not in English");
            else if (hash < 0 && english.Counted.Contains(key)) problems.Add($"{key}: plain here, counted in English");
            else if (english.Strings.TryGetValue(hash < 0 ? key : FormKey(bare, "other"), out string? eng))
            {
                HashSet<string> englishMarks = Marks(eng);
                HashSet<string> marks = Marks(value);
                // A plural variant may leave {n} out or add it.
                if (hash >= 0) { englishMarks.Remove("{n}"); marks.Remove("{n}"); }
                if (!englishMarks.SetEquals(marks))
                    problems.Add($"{key}: marks {string.Join(" ", marks.Order())} but English has {string.Join(" ", englishMarks.Order())}");
            }
        }
        return problems;
    }

    /// <summary>
    /// Marks are a set, so order and repeats don't matter: "{a} {a} [[x]]" gives {a} and [[x]].
    /// </summary>
    private static HashSet<string> Marks(string text) => GameTextMarkup.Parse(text)
        .Where(p => p.Kind != MarkupKind.Text)
        .Select(p => p.Kind == MarkupKind.Arg ? "{" + p.Value + "}" : "[[" + p.Value + "]]").ToHashSet(StringComparer.Ordinal);

    /// <summary>The accent view (vowels doubled and accented, some consonants accented) this table's text
    /// becomes; keyword markup is preserved with its words stretched, and the view has no keywords.</summary>
    public GameTextTable Stretched()
    {
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string key, string value) in Strings) strings[key] = Stretch(value);
        // Counted is copied so Has and the counted checks still see counted keys in the stretched
        // view. Keywords are left empty, as the summary says.
        return new GameTextTable(strings, [], new HashSet<string>(Counted), []);
    }

    /// <summary>The accent view of one markup string, markers and arg placeholders kept apart.</summary>
    public static string Stretch(string text)
    {
        // An empty string stays empty rather than becoming the bare "«»".
        if (text.Length == 0) return "";
        var sb = new System.Text.StringBuilder("«");                       // the marks that bound every stretched string
        foreach (MarkupPiece p in GameTextMarkup.Parse(text))
            sb.Append(p.Kind == MarkupKind.Arg ? "{" + p.Value + "}"
                : p.Kind == MarkupKind.Link ? p.Words is null ? "[[" + p.Value + "]]" : "[[" + p.Value + "|" + StretchWords(p.Words) + "]]"
                : StretchWords(p.Value));
        return sb.Append('»').ToString();
    }

    private static string StretchWords(string words)
    {
        // This is a capacity guess of 1.5 times the input, since vowels double and other
        // characters stay one char. For 10 chars it reserves 15.
        var sb = new System.Text.StringBuilder(words.Length * 3 / 2);
        // For example, "can" becomes "çááñ": each vowel doubles and n and c take accents.
        foreach (char c in words) sb.Append(c switch
        {
            'a' => "áá", 'e' => "éé", 'i' => "íí", 'o' => "õõ", 'u' => "úú",
            'A' => "Áá", 'E' => "Éé", 'I' => "Íí", 'O' => "Õõ", 'U' => "Úú",
            'n' => "ñ", 'N' => "Ñ", 'c' => "ç", 'C' => "Ç",
            _ => c.ToString(),
        });
        return sb.ToString();
    }
}

/// <summary>A run of markup text: its kind, and for a link its pipe form.</summary>
/// <param name="Kind">What the run is: literal text, an arg, or a link.</param>
/// <param name="Value">The run's text: literal text, an arg's name, or a link's target.</param>
/// <param name="Words">For a link, the pipe form's visible words, when shown not the target.</param>
public readonly record struct MarkupPiece(MarkupKind Kind, string Value, string? Words = null);

/// <summary>One keyword's entry.</summary>
/// <param name="Id">The keyword's id; the entry's text is kw.{id}.term, .line, and .num.</param>
/// <param name="Role">What the entry sorts under, one of the ten roles.</param>
/// <param name="Links">The keywords this one links to.</param>
/// <param name="LinksLabel">The section label preceding the links (kw.links.{label}).</param>
/// <param name="Guide">The guide id this entry opens, if any.</param>
/// <param name="Picture">The picture name, if any.</param>
public sealed record KeywordEntry(string Id, string Role, IReadOnlyList<string> Links, string? LinksLabel,
    string? Guide, string? Picture = null)
{
    public string TermKey => "kw." + Id + ".term";
    public string LineKey => "kw." + Id + ".line";
    public string NumKey => "kw." + Id + ".num";

    /// <summary>kw.links.see, kw.links.driven_by -- the labels the shared table may give a link section.</summary>
    public static string LinksLabelKey(string label) => "kw.links." + label;
}

/// <summary>Per-interpolation arguments for one message: text plus an optional tone the span is colored by.</summary>
public sealed class KeywordArgs
{
    private readonly Dictionary<string, (string Text, Tone Tone)> _values = new(StringComparer.Ordinal);
    private HashSet<string>? _words;

    /// <summary>The key of the message's number text.</summary>
    public string? NumKey { get; private set; }

    public KeywordArgs Set(string name, string text, Tone tone = Tone.Plain)
    {
        _values[name] = (text, tone);
        return this;
    }

    /// <summary>A name the strings file wraps in brackets -- the pipe form.</summary>
    public KeywordArgs Words(string name, string text, Tone tone = Tone.Plain)
    {
        (_words ??= new HashSet<string>(StringComparer.Ordinal)).Add(name);
        return Set(name, text, tone);
    }

    /// <summary>
    /// The words set is made only on the first Words call, so a null set means no name wraps.
    /// </summary>
    public bool Wraps(string name) => _words?.Contains(name) == true;

    /// <summary>"+3" with Tone set to positive, "–3" with Tone set to negative, "+0" plain. A stamina change
    /// takes its suffix ("+4/s") from the caller, not from here.</summary>
    public KeywordArgs Change(string name, int n, string suffix = "") =>
        Set(name, (n >= 0 ? "+" : "–") + Math.Abs(n) + suffix, n > 0 ? Tone.Good : n < 0 ? Tone.Bad : Tone.Plain);

    public KeywordArgs Num(string key)
    {
        NumKey = key;
        return this;
    }

    public bool TryGet(string name, out (string Text, Tone Tone) value) => _values.TryGetValue(name, out value);
}
