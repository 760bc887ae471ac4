namespace TorsaTec.Art.Dressing;

/// <summary>The kinds of town a road can hold, and the words a row of a town is written with: a row word,
/// optionally followed by a roof colour.</summary>
public static class TownKinds
{
    public const string Plant = "plant";
    public const string Mansion = "mansion";
    public const string Pallet = "pallet";
    public const string Lavender = "lavender";
    public const string SpaceCenter = "spacecenter";
    public const string Market = "market";

    /// <summary>Reads a row entry such as "house roof_red" into its row word and roof, or none when the entry
    /// is not one word or two, its row word is unknown, or its roof is unknown.</summary>
    public static (string, string?)? Entry(string entry)
    {
        // Empty entries are dropped, so "house  roof_red" with a double space still reads as two
        // words, and an all-blank entry yields no words and is refused.
        string[] words = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A lone roof such as "roof_red" is refused because the first word must be a row word,
        // even though it is listed among FirstHouses.
        if (words.Length is 0 or > 2 || !RowWords.Contains(words[0])
            || words.Length == 2 && !Roofs.Contains(words[1]))
            return null;
        // A one-word entry gives a null roof, so "garden" reads as ("garden", null).
        return (words[0], words.Length == 2 ? words[1] : null);
    }

    /// <summary>Every kind of town.</summary>
    public static readonly IReadOnlyList<string> All = [Plant, Mansion, Pallet, Lavender, SpaceCenter, Market];

    /// <summary>The first houses a town can start with.</summary>
    public static readonly IReadOnlyList<string> FirstHouses =
        ["institute", "workshop", "lodge", "windworks", "roof_red", "roof_blue", "roof_green"];

    /// <summary>The words a row of a town can start with.</summary>
    public static readonly IReadOnlyList<string> RowWords = ["lab", "center", "mart", "gym", "house", "garden"];

    /// <summary>The roof colours a row can be given.</summary>
    public static readonly IReadOnlyList<string> Roofs = ["roof_red", "roof_blue", "roof_green", "roof_orange", "roof_purple"];

    /// <summary>The sections a route's town can hold.</summary>
    public static readonly IReadOnlyList<string> Rests = ["town", "gardens", "houses"];
}
