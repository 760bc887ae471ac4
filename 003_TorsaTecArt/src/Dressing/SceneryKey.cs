namespace TorsaTec.Art.Dressing;

/// <summary>A version stamp for baked scenery: a set of named parts. Each part holds the FNV-1a hash of every
/// value recorded under it, in order. It is written as "v3 part:hash part:hash …", with single spaces between
/// the entries.</summary>
public sealed class SceneryKey
{
    /// <summary>The key format. A key with another format number never compares as equal.</summary>
    public const int Format = 3;

    /// <summary>Each part's name with its running FNV-1a hash.</summary>
    private readonly List<(string name, ulong h)> _parts = new();

    /// <summary>
    /// The 64-bit FNV offset basis and prime; changing either changes every stored key, so stale
    /// bakes would all read as different.
    /// </summary>
    private const ulong Offset = 14695981039346656037UL;
    private const ulong Hash = 1099511628211UL;

    /// <summary>Open a new part at the FNV-1a offset basis. A name can't be empty or hold a space or a colon.</summary>
    public SceneryKey Part(string name)
    {
        if (name.Length == 0 || name.Any(c => c is ' ' or ':')) throw new ArgumentException($"a key part's name can't be \"{name}\"", nameof(name));
        _parts.Add((name, Offset));
        return this;
    }

    /// <summary>Hash a value into the current part: its UTF-8 bytes and an end marker, or one marker for null.</summary>
    public SceneryKey Add(string value)
    {
        if (_parts.Count == 0) throw new InvalidOperationException("a value added before any part");
        (var name, var h) = _parts[^1];
        // Null and empty differ: null mixes a single 0xFF, empty mixes only the 0xFE end marker.
        // Neither byte occurs in valid UTF-8.
        if (value is null) h = Mix(h, 0xFF);
        else
        {
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(value)) h = Mix(h, b);
            h = Mix(h, 0xFE); // the value's end — "ab"+"c" and "a"+"bc" differ
        }

        _parts[^1] = (name, h);
        return this;
    }

    /// <summary>Record a number into the current part, as invariant text.</summary>
    public SceneryKey Add(long value) => Add(value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public SceneryKey Add(bool value) => Add(value ? "1" : "0");

    /// <summary>
    /// "R" keeps the digits needed to round-trip the float, so two values that differ only in a low
    /// bit give different keys.
    /// </summary>
    public SceneryKey Add(float value) => Add(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Parts are written in the order they were opened; a key with no parts is just "v3 ".
    /// </summary>
    public override string ToString() => $"v{Format} " + string.Join(" ", _parts.Select(p => $"{p.name}:{p.h:x16}"));

    /// <summary>A short stable tag for a key: the first 16 hex digits of its SHA-256, in lower case.</summary>
    public static string Tag(string key) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))).Substring(0, 16).ToLowerInvariant();

    /// <summary>Where two keys differ: null when they are equal, else the name of the first part that differs or
    /// is missing, or "format" when the keys can't be compared part by part.</summary>
    public static string Differs(string baked, string wanted)
    {
        // Equal strings short-circuit before parsing, so two unreadable but identical keys count
        // as equal.
        if (baked == wanted) return null;
        var a = Read(baked);
        var b = Read(wanted);
        // Either key failing to parse, or the version words differing, gives "format".
        if (a is null || b is null || a.Value.Item1 != b.Value.Item1) return "format";
        // Parts the wanted key has are checked first, in its order, so a changed part is named
        // ahead of one that only the bake has.
        foreach (var (name, h) in b.Value.Item2) if (!(a.Value.Item2.TryGetValue(name, out var old) && old == h)) return name;
        foreach (var name in a.Value.Item2.Keys) if (!b.Value.Item2.ContainsKey(name)) return name;
        // Reached when the keys hold the same parts and hashes but differ as strings, such as
        // parts in another order or extra spaces.
        return "format";
    }

    private static (string, Dictionary<string, string>)? Read(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        var words = key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !words[0].StartsWith('v')) return null;
        var parts = new Dictionary<string, string>();
        foreach (var w in words.Skip(1))
        {
            var i = w.IndexOf(':');
            // A word without a colon, with an empty name, or repeating a name makes the whole key
            // unreadable.
            if (i <= 0 || !parts.TryAdd(w[..i], w[(i + 1)..])) return null;
        }

        return (words[0], parts);
    }

    private static ulong Mix(ulong h, byte b) => (h ^ b) * Hash;
}
