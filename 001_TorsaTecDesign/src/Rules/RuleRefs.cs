using System.Runtime.CompilerServices;
using System.Text.Json;
using TorsaTec.Design.Jsonc;

namespace TorsaTec.Design.Rules;

/// <summary>The Rules editor's references: the game's own data, made choosable. A choice carries a key
/// (an engine identifier) and shows a name, so the author picks a racer and never touches an id.
/// Read from the game's content files, and read again once a file's text changes.</summary>
public static class RuleRefs
{
    /// <summary>The noun a finding names a choice by.</summary>
    public static string Noun(string refTo) => refTo switch
    {
        "type" => "type",
        "species" => "racer",
        "skill" => "skill",
        _ => refTo,
    };

    /// <summary>The choices a reference offers, as (key, label). Empty when the file can't be found.</summary>
    public static IReadOnlyList<(string Key, string Label)> Options(ContentWorkspace ws, string refTo)
    {
        switch (refTo)
        {
            case "type":
                // Types are bare strings, so the label is the key with its first letter
                // capitalized, for example "fire" becomes "Fire".
                return Cached(ws, "game/content/pokemon/types.json", text =>
                    [.. (JsoncDocument.Parse(text).Root["types"]?.Items ?? []).Select(n => n.AsString() ?? "").Select(t => (t, Cap(t)))]);
            case "species":
                return Cached(ws, "game/content/pokemon/species.json", text =>
                    [.. (JsoncDocument.Parse(text).Root["species"]?.Items ?? []).Select(n => (n["key"]?.AsString() ?? "", n["name"]?.AsString() ?? ""))]);
            case "skill":
                return Cached(ws, "game/content/pokemon/skills.json", text =>
                    [.. (JsoncDocument.Parse(text).Root["skills"]?.Items ?? []).Select(n => (n["key"]?.AsString() ?? "", n["name"]?.AsString() ?? ""))]);
            // Venues and regions both come from tracks.json, each cached under its own id.
            case "venue":
                // An explicit id keeps venues and regions in separate cache slots; keyed by path
                // alone, one parse would overwrite the other's options.
                return Cached(ws, "game/content/pokemon/tracks.json", text =>
                    [.. (JsoncDocument.Parse(text).Root["venues"]?.Items ?? []).Select(n => (n["key"]?.AsString() ?? "", n["name"]?.AsString() ?? ""))], "venues");
            case "region":
                return Cached(ws, "game/content/pokemon/tracks.json", text =>
                    [.. (JsoncDocument.Parse(text).Root["regions"]?.Items ?? []).Select(n => (n["key"]?.AsString() ?? "", n["name"]?.AsString() ?? ""))], "regions");
            case "course":
                // A course's own key and name, from the track plan.
                return [.. Courses.TrackPlan.Tracks(ws).Select(t => (t.Course.Key, t.Course.Name))];
            default:
                // An unknown reference throws; only a missing file gives an empty list.
                throw new ArgumentException($"Unknown reference '{refTo}'");
        }
    }

    /// <summary>The keys a reference offers.</summary>
    public static IReadOnlySet<string> Keys(ContentWorkspace ws, string refTo) => Options(ws, refTo).Select(o => o.Key).ToHashSet();

    /// <summary>One choice's label, or the key itself when not offered.</summary>
    public static string Name(ContentWorkspace ws, string refTo, string key)
    {
        var match = Options(ws, refTo).FirstOrDefault(o => o.Key == key);
        // A missed FirstOrDefault gives a default tuple whose key is null. That null, or an
        // offered empty key, falls back to showing the key itself.
        return match.Key is { Length: > 0 } ? match.Label : key;
    }

    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // Cached per workspace and per id (the file path unless one is given), each entry re-read only
    // when its file's text changes, so two references sharing a file don't disturb each other.
    private static readonly ConditionalWeakTable<ContentWorkspace, Dictionary<string, Entry>> Cache = new();
    private sealed class Entry
    {
        public string? Text;
        public IReadOnlyList<(string Key, string Label)> Options = [];
    }

    private static IReadOnlyList<(string Key, string Label)> Cached(
        ContentWorkspace ws, string rel, Func<string, IReadOnlyList<(string, string)>> read, string? id = null)
    {
        var text = ws.ReadOptional(rel);
        // A missing file gives an empty list and never touches the cache.
        if (text == null) return [];
        var perRef = Cache.GetOrCreateValue(ws);
        lock (perRef)
        {
            if (!perRef.TryGetValue(id ?? rel, out var e)) perRef[id ?? rel] = e = new();
            // Re-read only when the workspace returns a different string instance, as in
            // MoveBook.Read.
            if (!ReferenceEquals(e.Text, text)) { e.Options = read(text); e.Text = text; }
            return e.Options;
        }
    }
}
