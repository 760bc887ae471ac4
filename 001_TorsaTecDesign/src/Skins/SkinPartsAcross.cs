namespace TorsaTec.Design.Skins;

/// <summary>
/// Part counts across several pictures, so a part that one picture never
/// shows can still be told apart from one that none shows.
/// </summary>
public static class SkinPartsAcross
{
    /// <summary>
    /// How many pixels each part's colour makes across these pictures.
    /// </summary>
    public static Dictionary<int, Dictionary<string, int>> Count(
        SkinParts parts, IEnumerable<(string ShortName, SkinPicture P)> pictures)
    {
        // Every part gets an entry even if no picture draws it.
        var count = parts.Parts.ToDictionary(p => p.Index, _ => new Dictionary<string, int>());
        foreach (var (name, p) in pictures)
        {
            // Each picture's name is zeroed for every part first, so a part it never draws still
            // shows as 0 for that name rather than being absent.
            foreach (var c in count.Values) c[name] = 0;
            foreach (var (colour, n) in SkinPainter.Count(p))
                if (parts.PartOf.TryGetValue(colour, out int i))
                    count[i][name] += n;
        }
        return count;
    }

    /// <summary>
    /// The parts some picture draws but others do not, each with the pictures
    /// that do not: advice, not an error.
    /// </summary>
    public static List<(SkinPart Part, string[] Missing)> Missing(SkinParts parts, Dictionary<int, Dictionary<string, int>> counts)
        => (from p in parts.Parts where p.Role != "line" && counts.TryGetValue(p.Index, out var c) && c.Values.Any(n => n > 0)
            select (p, counts[p.Index].Where(e => e.Value == 0).Select(e => e.Key).ToArray()))
          .Where(x => x.Item2.Length > 0).ToList();
}
