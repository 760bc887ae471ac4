using System.Text.Json;

namespace TorsaTec.Design.Skins;

/// <summary>Picks the parts a recipe's details land on, the same for the
/// editor's preview, the owner's sprite, and every opponent you meet.</summary>
public static class SkinPick
{
    /// <summary>Words a recipe can use for picking parts.</summary>
    public static readonly string[] Words = ["biggest", "second", "third", "whites", "accents", "lines"];

    /// <summary>The parts a recipe's details land on; empty means the biggest.</summary>
    public static HashSet<int> Parts(SkinParts parts, IReadOnlyList<string> names)
    {
        // Only non-accent colour parts are ranked, largest share first, so "biggest", "second" and
        // "third" index into this list.
        var colours = parts.Parts
            .Where(q => q.Role == "colour" && !q.Accent)
            .OrderByDescending(q => q.Share)
            .ToList();
        var chosen = new HashSet<int>();

        // An empty list behaves as if "biggest" alone were given.
        foreach (var name in names.Count == 0 ? ["biggest"] : names)
        {
            switch (name)
            {
                case "biggest":
                case "second":
                case "third":
                    // The three rank words sit first in Words, so their position doubles as the
                    // rank: "third" gives 2.
                    int rank = Array.IndexOf(Words, name);
                    // A rank past the number of colour parts adds nothing rather than failing.
                    if (rank < colours.Count) chosen.Add(colours[rank].Index);
                    break;
                case "whites":
                    chosen.UnionWith(parts.Parts.Where(q => q.Role == "neutral").Select(q => q.Index));
                    break;
                case "accents":
                    chosen.UnionWith(parts.Parts.Where(q => q.Accent).Select(q => q.Index));
                    break;
                case "lines":
                    chosen.UnionWith(parts.Parts.Where(q => q.Role == "line").Select(q => q.Index));
                    break;
                default:
                    // Any word that isn't one of the picking words is taken as a part's own name;
                    // a name with no match adds nothing.
                    var exact = parts.Named(name);
                    if (exact != null) chosen.Add(exact.Index);
                    break;
            }
        }
        // A set, so a part picked by two words appears once.
        return chosen;
    }

    /// <summary>How much larger soft artwork renders its recipe's patterns, and
    /// its edges, so they keep their size on it: exactly 2 or 3 on the two big
    /// faces, 1 in the world.</summary>
    public static int Scale(SkinSurface surface) =>
        surface == SkinSurface.Race ? 1 : surface == SkinSurface.Battle ? 2 : 3;

    /// <summary>The words a recipe uses for picking parts, whether it gave one
    /// or listed several.</summary>
    internal static string[] Names(JsonElement e, string name) =>
        !e.TryGetProperty(name, out var o) ? []
        : o.ValueKind == JsonValueKind.Array ? [.. o.EnumerateArray().Select(x => x.GetString()!)]
        : [o.GetString()!];
}
