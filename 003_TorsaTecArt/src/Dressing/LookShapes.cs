using System.Numerics;
using System.Text.Json;

namespace TorsaTec.Art.Dressing;

/// <summary>A look's own shapes read from its JSON: land, grouped scenery, stretches kept clear and hand-set
/// pins.</summary>
public static partial class LookShapes
{
    /// <summary>The land a look's <c>land</c> list declares. Kinds laid along the road take a list of points
    /// running along it and an <c>up</c>; the others take a single place, a <c>down</c> and a <c>size</c>.</summary>
    public static IReadOnlyList<LandSpec> Land(JsonElement list)
    {
        List<LandSpec> more = new();
        foreach (JsonElement each in Items(list, "land"))
        {
            string pumped = Key(each, LandSpec.Kinds, "land");
            // Key has already matched the name against LandSpec.Kinds, so the parse is expected to
            // succeed; ignoreCase lets the lower-case JSON key match the enum name.
            LandKind kind = Enum.Parse<LandKind>(pumped, ignoreCase: true);
            if (kind is LandKind.Lake or LandKind.River)
            {
                List<Vector2> bank = Points(each.GetProperty(pumped), $"a {pumped}");
                if (bank.Count < 2)
                    throw new FormatException($"A {pumped} needs two points or more");
                // Each point must lie strictly further along than the one before, so [[0,1],[0,2]]
                // is refused and a lake or river bank never folds back on itself.
                for (int after = 1; after < bank.Count; after++)
                    if (bank[after].X <= bank[after - 1].X)
                        throw new FormatException($"A {pumped}'s points must run along the stretch, each further along than the last");
                // A lake or river takes no size; its up defaults to 1.2.
                more.Add(new(kind, bank, Num(each, "up", 1.2f), default));
            }
            else
                more.Add(new(kind,
                    [Point(each.GetProperty(pumped), $"a {pumped}")],
                    Num(each, "down", kind == LandKind.Pond ? 0.8f : 0.6f),
                    Size(each, $"a {pumped}")));
        }
        return more;
    }

    /// <summary>The groups a look's <c>groups</c> list declares, each in one of the shapes
    /// <see cref="GroupSpec.Shapes"/> allows for its kind.</summary>
    public static IReadOnlyList<GroupSpec> Groups(JsonElement list)
    {
        List<GroupSpec> more = new();
        foreach (JsonElement each in Items(list, "groups"))
        {
            // The group's kind is whichever key of GroupSpec.Shapes the entry carries, and that
            // key's value names the shape.
            string body = Key(each, GroupSpec.Shapes.Keys.ToList(), "groups");
            // A null shape string becomes empty and then fails the shape check below with a
            // readable message.
            string pumped = each.GetProperty(body).GetString() ?? "";
            if (!GroupSpec.Shapes[body].Contains(pumped))
                throw new FormatException($"A group of {body} can't be a \"{pumped}\" (it can be: {string.Join(", ", GroupSpec.Shapes[body])})");
            GroupShape shape = Enum.Parse<GroupShape>(pumped, ignoreCase: true);
            if (shape == GroupShape.Line)
            {
                if (!each.TryGetProperty("along", out JsonElement stretch))
                    throw new FormatException($"A line of {body} needs \"along\"");
                List<Vector2> along = Points(stretch, $"a line of {body}");
                if (along.Count < 2)
                    throw new FormatException($"A line of {body} needs two points or more");
                // The rows value is truncated toward zero, so 2.7 becomes 2; a line always records
                // a count of zero.
                more.Add(new(body, shape, along, default, (int)Num(each, "rows", 1), 0));
                continue;
            }
            if (!each.TryGetProperty("at", out JsonElement place))
                throw new FormatException($"A {pumped} of {body} needs \"at\"");
            // A clump's size is one number spread on both axes, so "size": 5 becomes (5, 5); a
            // patch needs a positive [along, across].
            Vector2 size = shape == GroupShape.Clump
                ? new Vector2(Num(each, "size", 5))
                : Size(each, $"a {pumped} of {body}");
            // The count is truncated like rows and defaults to 6.
            more.Add(new(body, shape, [Point(place, $"a {pumped} of {body}")], size, 1, (int)Num(each, "count", 6)));
        }
        return more;
    }

    /// <summary>The stretches of road a look's <c>clear</c> list keeps bare, each a <c>[from, to]</c> along the
    /// road.</summary>
    public static IReadOnlyList<Vector2> Clear(JsonElement list)
    {
        if (list.ValueKind != JsonValueKind.Array)
            throw new FormatException("\"clear\" is a list of [from, to]");
        // Each stretch is stored as a Vector2 with X as from and Y as to.
        List<Vector2> runs = list.EnumerateArray().Select(v => Point(v, "a stretch kept clear")).ToList();
        // Equal ends are refused as well, so every clear stretch has a positive length.
        if (runs.Any(c => c.Y <= c.X))
            throw new FormatException("A stretch kept clear runs [from, to], to further along than from");
        return runs;
    }

    /// <summary>The pieces hand-set on a recipe's road, a <c>pins</c> list of entries like
    /// <c>{ "tree": [along, back] }</c>.</summary>
    public static IReadOnlyList<PinSpec> Pins(JsonElement list)
    {
        List<PinSpec> more = new();
        foreach (JsonElement each in Items(list, "pins"))
        {
            string what = Key(each, PinSpec.Pieces, "pins");
            more.Add(new(what, Point(each.GetProperty(what), $"a pinned {what}")));
        }
        return more;
    }

    /// <summary>
    /// This is lazy, so a non-array list only throws when enumeration starts, and a bad item only
    /// throws when it is reached.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement list, string field)
    {
        if (list.ValueKind != JsonValueKind.Array)
            throw new FormatException($"\"{field}\" is a list");
        foreach (JsonElement each in list.EnumerateArray())
        {
            if (each.ValueKind != JsonValueKind.Object)
                throw new FormatException($"Each of \"{field}\" is an object");
            yield return each;
        }
    }

    /// <summary>
    /// GetSingle throws when the property is present but is not a number; only a missing key falls
    /// back to the default.
    /// </summary>
    private static float Num(JsonElement each, string key, float or) =>
        each.TryGetProperty(key, out JsonElement value) ? value.GetSingle() : or;

    private static Vector2 Point(JsonElement value, string what)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2)
            throw new FormatException($"A point of {what} is [along, back]");
        return new(value[0].GetSingle(), value[1].GetSingle());
    }

    private static List<Vector2> Points(JsonElement value, string what)
    {
        if (value.ValueKind != JsonValueKind.Array)
            throw new FormatException($"The points of {what} are a list of [along, back]");
        return value.EnumerateArray().Select(point => Point(point, what)).ToList();
    }

    /// <summary>The one key of <paramref name="each"/> that <paramref name="names"/> holds; none or
    /// more than one is refused.</summary>
    private static string Key(JsonElement each, IReadOnlyList<string> names, string field)
    {
        List<string> keys = each.EnumerateObject().Select(p => p.Name).Where(names.Contains).ToList();
        if (keys.Count != 1)
            throw new FormatException($"Each of \"{field}\" names one of: {string.Join(", ", names)}");
        return keys[0];
    }

    private static Vector2 Size(JsonElement each, string what)
    {
        if (!each.TryGetProperty("size", out JsonElement dims))
            throw new FormatException($"{what} needs a \"size\": [along, across]");
        Vector2 size = Point(dims, what);
        // Both sides must be strictly positive, so a zero width is refused.
        if (size.X <= 0 || size.Y <= 0)
            throw new FormatException($"{what}'s size is more than nothing both ways");
        return size;
    }
}
