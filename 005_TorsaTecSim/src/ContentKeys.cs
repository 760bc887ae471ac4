namespace TorsaTec.Sim;

/// <summary>
/// Keys of content text looked up by name: a field of a keyed thing, a reaction's text,
/// a part of a course's segment, a skin variant's name.
/// </summary>
public static class ContentKeys
{
    /// <summary>
    /// Key("move", "x", "name") gives "move.x.name". The parts are joined with dots and are not
    /// escaped.
    /// </summary>
    public static string Key(string kind, string key, string field) => $"{kind}.{key}.{field}";

    /// <summary>The text of an ability's reaction at the given index.</summary>
    public static string Reaction(string ability, int index) => $"reaction.{ability}.{index}.text";

    /// <summary>A part of a course's segment at the given index.</summary>
    public static string Segment(string course, int index, string part) => $"course.{course}.segment.{index}.{part}";

    /// <summary>A player appearance variant's display name.</summary>
    public static string Variant(string skin, string variant) => $"skin.{skin}.variant.{variant}.name";
}
