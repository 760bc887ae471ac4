using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace TorsaTec.Sim;

/// <summary>
/// The race's English text table, loaded from the embedded data file <c>race-events.json</c>.
/// An entry is either a plain string or a set of plural forms keyed by category ("one",
/// "other"). A <c>{name}</c> in the text is a placeholder filled from the line's arguments:
/// numbers and words the line already carries, ordinals written as "3rd", and names
/// (<see cref="LineArgKind.Racer"/>, <see cref="LineArgKind.Move"/> …) looked up where
/// the argument is a key.
/// </summary>
public static class RaceText
{
    /// <summary>Whether the table has an entry for this key.</summary>
    public static bool Has(string key) => Table.Value.ContainsKey(key);
    /// <summary>
    /// This returns each placeholder name once, across every plural form of the entry.
    /// </summary>
    public static IReadOnlyList<string> ArgNames(string key) =>
        Lookup(key).All.SelectMany(p => p).Where(p => p.IsArg).Select(p => p.Text).Distinct().ToArray();

    /// <summary>Whether the entry has plural forms, chosen by its "n" argument, rather than
    /// a single string.</summary>
    public static bool IsCounted(string key) => Lookup(key).Forms != null;

    /// <summary>The English rendering, asking <paramref name="show"/> for each argument in the
    /// sentence's own order.</summary>
    public static string English(RaceLine line, Func<LineArg, string> show) =>
        Fill(Lookup(line.Key), line, show);

    /// <summary>One line rendered from another table, given as its JSON text.</summary>
    internal static string English(string table, RaceLine line, Func<LineArg, string> show) =>
        Fill(Parse(table).TryGetValue(line.Key, out var entry) ? entry : throw new KeyNotFoundException(line.Key), line, show);

    private static string Fill(Entry entry, RaceLine line, Func<LineArg, string> show)
    {
        var text  = entry.Plain;
        if (entry.Forms != null)
        {
            // "one" applies only where n is exactly 1; everything else takes "other".
            var one = line.Args.Any(a => a.Name == "n" && a.Value == "1");
            // A counted entry lacking a "one" form falls back to "other", and Parse has already
            // required "other", so this indexer always finds it.
            text = entry.Forms.TryGetValue(one ? "one" : "other", out var form) ? form : entry.Forms["other"];
        }
        var sb = new StringBuilder();
        foreach (var part in text)
        {
            if (!part.IsArg) { sb.Append(part.Text); continue; }
            LineArg? arg = null;
            foreach (var a in line.Args)
                if (a.Name == part.Text) { arg = a; break; }
            // Every placeholder in the chosen text must have a matching argument. If names are
            // repeated, the first argument with that name is used.
            if (arg is not { } found) throw new InvalidOperationException($"{line.Key}: no value for {{{part.Text}}}");
            sb.Append(show(found));
        }
        return sb.ToString();
    }

    /// <summary>English, with a pack to say names with ("Extreme Speed", not "extreme-speed")
    /// and a function that names a racer by number.</summary>
    public static string English(RaceLine line, ContentPack pack, Func<int, string> racer) =>
        English(line, arg => Show(arg, pack, racer));

    /// <summary>One argument's English form: a racer's name, a joined list of racers, a word
    /// from the table, an ordinal, a content name, or the value as it stands.</summary>
    private static string Show(LineArg arg, ContentPack pack, Func<int, string> racer) => arg.Kind switch
    {
        LineArgKind.Racer      => racer(int.Parse(arg.Value, CultureInfo.InvariantCulture)),
        LineArgKind.Racers     => Join(arg.Value.Split(',').Select(i => racer(int.Parse(i, CultureInfo.InvariantCulture))).ToArray()),
        LineArgKind.Weather    => Word("weather", arg.Value),
        LineArgKind.Hazard     => Word("hazard", arg.Value),
        LineArgKind.Obstacle   => Word("obstacle", arg.Value),
        LineArgKind.Ordinal    => Ordinal(int.Parse(arg.Value, CultureInfo.InvariantCulture)),
        _                      => ContentName(arg, pack) ?? arg.Value,
    };

    /// <summary>A content reference's English name from the pack, falling back to the key
    /// itself where the pack has none, and <see langword="null"/> for an argument that is
    /// not a content reference.</summary>
    public static string? ContentName(LineArg arg, ContentPack pack) => arg.Kind switch
    {
        LineArgKind.Move      => pack.Moves.FirstOrDefault(m => m.Key == arg.Value)?.Name ?? arg.Value,
        LineArgKind.Item      => pack.Items.FirstOrDefault(i => i.Key == arg.Value)?.Name ?? arg.Value,
        LineArgKind.Ability   => Names.For(pack).Abilities.GetValueOrDefault(arg.Value, arg.Value),
        LineArgKind.Signature => Names.For(pack).Signatures.GetValueOrDefault(arg.Value, arg.Value),
        LineArgKind.Skill     => pack.Skills.GetValueOrDefault(arg.Value)?.Name ?? arg.Value,
        LineArgKind.Terrain   => pack.Terrains?.Terrains.GetValueOrDefault(arg.Value)?.Name ?? arg.Value,
        LineArgKind.TerrainLay => pack.Terrains?.Terrains.GetValueOrDefault(arg.Value)?.Lay ?? arg.Value,
        LineArgKind.TerrainZone => pack.Terrains?.Terrains.GetValueOrDefault(arg.Value)?.Zone ?? arg.Value,
        LineArgKind.Nature    => arg.Value == "" ? "" : Natures.Name(arg.Value),
        _                     => null,
    };

    /// <summary>An English list from its items: "a and b", or "a, b and c", joined with the
    /// table's "event.list.end" and "event.list.middle" entries.</summary>
    private static string Join(IReadOnlyList<string> items)
    {
        // An empty list renders as empty text, and a single item is returned without any table
        // lookup.
        if (items.Count == 0) return "";
        var rest = items[^1];
        // The list is built from the right. The last pair goes through "event.list.end" and every
        // earlier item wraps the result with "event.list.middle". Items [a, b, c] give middle(a,
        // end(b, c)), which is "a, b and c" when the table has the usual entries.
        for (var i = items.Count - 2; i >= 0; i--)
        {
            var key = i == items.Count - 2 ? "event.list.end" : "event.list.middle";
            // Both arguments are Text and are rendered with a => a.Value, so an already-joined
            // tail is inserted as it stands and is never looked up again.
            var line = new RaceLine(key, [new("a", LineArgKind.Text, items[i]), new("b", LineArgKind.Text, rest)]);
            rest = Fill(Lookup(key), line, a => a.Value);
        }
        return rest;
    }

    /// <summary>A timeline word's English form ("sunny day"), read from the table's
    /// "event.word.{kind}.{value}" entry.</summary>
    public static string Word(string kind, string value) =>
        string.Concat(Lookup($"event.word.{kind}.{value.ToLowerInvariant()}").Plain.Select(p => p.Text));

    /// <summary>"1" → "1st": English ordinal suffixes.</summary>
    private static string Ordinal(int n)
    {
        var s   = n % 100;
        // Remainders 11, 12 and 13 of 100 take "th" whatever their last digit: 11th, 112th, but
        // 21st and 102nd. A negative n has negative remainders and always gets "th".
        var suf = s is >= 11 and <= 13 ? "th"
            : n % 10 == 1 ? "st" : n % 10 == 2 ? "nd" : n % 10 == 3 ? "rd" : "th";
        return n + suf;
    }

    private static Entry Lookup(string key) => Table.Value.TryGetValue(key, out var e)
        ? e : throw new KeyNotFoundException($"race-events.json has no string \"{key}\"");

    /// <summary>The characters a {name} placeholder may be spelled with.</summary>
    private static readonly SearchValues<char> NameChars =
        SearchValues.Create("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_");

    /// <summary>The data file may hold comments and trailing commas.</summary>
    private static readonly JsonDocumentOptions Options =
        new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    private static readonly Lazy<Dictionary<string, Entry>> Table = new(Load);
    /// <summary>
    /// Reading Table.Value here forces the whole table to load when the class is first touched, so
    /// a missing or malformed data file surfaces as a type initializer failure rather than at the
    /// first lookup.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } = Table.Value.Keys.ToArray();

    /// <summary>One string of the text is a run of literal characters and {name}
    /// placeholders — split once, at load, instead of scanned for on every line of a log.
    /// Braces only make a placeholder where the name between them uses nothing but
    /// <see cref="NameChars"/>; anything else stays literal text.</summary>
    private readonly record struct Piece(string Text, bool IsArg);

    private static Dictionary<string, Entry> Load()
    {
        // The resource name must match the embedded resource's logical name exactly, otherwise
        // this call returns null.
        using var stream = typeof(RaceText).Assembly.GetManifestResourceStream("race-events.json")
            ?? throw new InvalidOperationException("race-events.json isn't embedded in TorsaTec.Sim");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }

    private static Dictionary<string, Entry> Parse(string json)
    {
        // Keys are matched case-sensitively. A key that appears again later in the file replaces
        // the earlier entry.
        var entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        using var document = JsonDocument.Parse(json, Options);
        foreach (var property in document.RootElement.GetProperty("strings").EnumerateObject())
        {
            // Any entry that is not an object must be a JSON string or null. A number or array
            // makes GetString throw, and null reads as empty text.
            if (property.Value.ValueKind != JsonValueKind.Object)
                entries[property.Name] = new(Pieces(property.Value.GetString() ?? ""), null);
            else
            {
                var forms = property.Value.EnumerateObject()
                    .ToDictionary(f => f.Name, f => Pieces(f.Value.GetString() ?? ""), StringComparer.Ordinal);
                // An object entry must have an "other" form, or the indexer throws and the whole
                // table fails to load. Plain is set to "other" so ArgNames and the non-counted
                // path still have some text.
                entries[property.Name] = new(forms["other"], forms);
            }
        }
        return entries;
    }

    private static Piece[] Pieces(string text)
    {
        var pieces = new List<Piece>();
        var buffer = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var close = text[i] == '{' ? text.IndexOf('}', i + 1) : -1;
            // A brace only opens a placeholder when a later '}' exists, at least one character
            // lies between them and every one of those characters is in NameChars. So "{}", "{a
            // b}" and a lone "{" all stay literal text.
            if (close > i + 1 && text.AsSpan(i + 1, close - i - 1).IndexOfAnyExcept(NameChars) < 0)
            {
                if (buffer.Length > 0) pieces.Add(new(buffer.ToString(), false));
                buffer.Clear();
                pieces.Add(new(text[(i + 1)..close], true));
                // The loop's i++ then moves past the closing brace. For example "x {n} y" becomes
                // "x ", arg n, " y".
                i = close;
            }
            else buffer.Append(text[i]);
        }
        if (buffer.Length > 0) pieces.Add(new(buffer.ToString(), false));
        return pieces.ToArray();
    }

    private sealed record Entry(Piece[] Plain, Dictionary<string, Piece[]>? Forms)
    {
        /// <summary>Every shape of this entry's text: the plain string, or each plural form.</summary>
        public IEnumerable<Piece[]> All => Forms == null ? new[] { Plain } : Forms.Values;
    }

    /// <summary>A pack's names for abilities and signature moves, gathered from every species'
    /// abilities and from the species' and types' signature moves — built once per pack;
    /// a key the pack doesn't know is said as it stands.</summary>
    private sealed class Names
    {
        private static readonly ConditionalWeakTable<ContentPack, Names> Cache = new();
        /// <summary>
        /// The cache is keyed weakly on the pack, so each pack's names are built once and are
        /// dropped together with the pack.
        /// </summary>
        public static Names For(ContentPack pack) => Cache.GetValue(pack, p =>
        {
            var n = new Names();
            foreach (var s in p.AllSpecies)
                foreach (var a in s.Abilities) n.Abilities.TryAdd(a.Key, a.Name);
            foreach (var sig in p.Signatures.Concat(p.TypeSignatures)) n.Signatures.TryAdd(sig.Key, sig.Name);
            return n;
        });

        public readonly Dictionary<string, string> Abilities = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Signatures = new(StringComparer.Ordinal);
    }
}
