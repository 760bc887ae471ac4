using System.Reflection;
using System.Text;
using System.Text.Json;

namespace TorsaTec.Art.Dressing;

/// <summary>Every look the kit ships: the public static <see cref="MeadowStyle"/> fields of each region's class,
/// named by the region's prefix and the field's name in kebab-case.</summary>
public static class Looks
{
    public static IReadOnlyDictionary<string, MeadowStyle> Named => All.Value.Item1;

    /// <summary>The look a name stands for, or none.</summary>
    public static MeadowStyle? Find(string? name) =>
        name != null && All.Value.Item1.TryGetValue(name, out MeadowStyle? look) ? look : null;

    /// <summary>
    /// The error lists every known name so that a misspelt look is easy to correct.
    /// </summary>
    public static MeadowStyle Get(string name) => Find(name) ??
        throw new ArgumentException($"the art kit has no look \"{name}\" (it has {string.Join(", ", All.Value.Item1.Keys)})", nameof(name));

    /// <summary>The name of a look the kit ships, matched first by reference and then by equality, or none.</summary>
    public static string? NameOf(MeadowStyle? look)
    {
        if (look == null)
            return null;
        // A reference match is tried across the whole list first, so a field's own instance wins
        // over an earlier field that only compares equal.
        foreach ((MeadowStyle known, string spoken) in All.Value.Item2)
            if (ReferenceEquals(known, look))
                return spoken;
        foreach ((MeadowStyle known, string spoken) in All.Value.Item2)
            if (known == look)
                return spoken;
        return null;
    }

    /// <summary>
    /// Lazy builds the reflection tables once, on first use, in a thread-safe way.
    /// </summary>
    private static readonly Lazy<(Dictionary<string, MeadowStyle>, List<(MeadowStyle, string)>)> All = new(Build);

    private static (Dictionary<string, MeadowStyle>, List<(MeadowStyle, string)>) Build()
    {
        Dictionary<string, MeadowStyle> byName = new(StringComparer.Ordinal);
        List<(MeadowStyle, string)> named = new();
        // Plain looks come from MeadowStyle's own fields under "kanto".
        foreach ((Type region, string sheet) in new[] { (typeof(MeadowStyle), "kanto"), (typeof(Johto), "johto"), (typeof(Hoenn), "hoenn"), (typeof(Sinnoh), "sinnoh") })
        {
            foreach (FieldInfo look in region.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // Only fields typed exactly MeadowStyle are taken, and null ones are skipped.
                if (look.FieldType != typeof(MeadowStyle) || look.GetValue(null) is not MeadowStyle hue)
                    continue;
                string spoken = $"{sheet}.{Kebab(look.Name)}";
                // Field names differing only by case would give the same kebab name, and the later
                // one would overwrite the earlier in byName while both stay in named.
                byName[spoken] = hue;
                named.Add((hue, spoken));
            }
        }
        return (byName, named);
    }

    private static string Kebab(string pascal)
    {
        StringBuilder said = new();
        for (int at = 0; at < pascal.Length; at++)
        {
            char each = pascal[at];
            // Every capital letter starts a new word, so "DeepForest" becomes "deep-forest" and
            // "UIMix" becomes "u-i-mix".
            if (char.IsUpper(each) && at > 0)
                said.Append('-');
            said.Append(char.ToLowerInvariant(each));
        }
        return said.ToString();
    }
}
