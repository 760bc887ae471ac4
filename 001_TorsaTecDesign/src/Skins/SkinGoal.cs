using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Design.Skins;

/// <summary>One goal behind a skin, read from the <c>unlock</c> array.</summary>
public sealed record SkinGoal(string Count, int Need = 1, int[] Line = null,
    RunningStyle? Style = null, bool Shiny = false, string Event = null)
{
    /// <summary>
    /// These strings are the values the count field accepts in a recipe's unlock array.
    /// </summary>
    public const string Wins = "wins", Careers = "careers", RareShiny = "rare-shiny",
        Dex = "dex", Streak = "streak", Comeback = "comeback", FriendWins = "friend-wins",
        TrialsSeasons = "trials-seasons", EventRaces = "event-races", EventWins = "event-wins";

    public static readonly string[] Counts =
        [Wins, Careers, RareShiny, Dex, Streak, Comeback, FriendWins, TrialsSeasons,
            EventRaces, EventWins];

    /// <summary>The counts a record can say something on.</summary>
    public static readonly string[] Counted =
        [Wins, Careers, RareShiny, Dex, Streak, FriendWins, EventRaces, EventWins];

    /// <summary>Whether this goal's count can be taken from a record at all.</summary>
    public bool IsCounted => Counted.Contains(Count);

    /// <summary>True when the recipe marks the goal as already complete.</summary>
    public bool Complete { get; init; }

    /// <summary>The difficulty named on the goal, if any.</summary>
    public string Difficulty { get; init; }

    /// <summary>
    /// An entry without a count reads as null rather than an error. An unknown count, or an unknown
    /// style, throws with the list of accepted values.
    /// </summary>
    public static SkinGoal Read(JsonElement e) => SkinRecipe.Str(e, "count") is not { } count ? null :
        !Counts.Contains(count) ? throw new FormatException(
            $"unlock count \"{count}\" is one of {string.Join(", ", Counts)}") :
        new SkinGoal(count, (int)(SkinRecipe.Num(e, "need") ?? (count == Dex ? 0 : 1)),
            e.TryGetProperty("line", out var line)
                ? [.. line.EnumerateArray().Select(x => x.GetInt32())] : null,
            SkinRecipe.Str(e, "style") is not { } style ? null :
                Enum.TryParse(style, true, out RunningStyle parsed) ? parsed :
                    throw new FormatException(
                        $"unlock style \"{style}\" is one of {string.Join(", ", Enum.GetNames<RunningStyle>())}"),
            e.TryGetProperty("shiny", out var shiny) && shiny.ValueKind == JsonValueKind.True,
            SkinRecipe.Str(e, "event"))
        {
            // Complete follows the same rule: it is true only for a literal JSON true.
            Complete = e.TryGetProperty("complete", out var done) && done.ValueKind == JsonValueKind.True,
            Difficulty = SkinRecipe.Str(e, "difficulty"),
        };
}

/// <summary>How far one skin is through its unlock. <c>Earned</c> once it is counted and the
/// count has reached what it needs.</summary>
public sealed record SkinProgress(Skin Skin, int Have, int Need, bool Counted,
    TorsaTec.Career.HallEntry By)
{
    /// <summary>
    /// A goal that cannot be counted is never earned, however high Have is.
    /// </summary>
    public bool Earned => Counted && Have >= Need;

    /// <summary>What the progress line says, or null when there is nothing counted.</summary>
    public string Text => Counted ? $"{Math.Min(Have, Need)} / {Need}" : null;

    /// <summary>The variant the earned skin rolls for the entry behind it, null when the skin
    /// has no variants or is not earned.</summary>
    public SkinVariant Variant => Earned && By != null && Skin.Variants.Count > 0
        ? Skin.Roll(SkinUnlocks.Roll(Skin.Key, By)) : null;

    /// <summary>The file stem this progress points at: the skin, with its variant attached when
    /// one is rolled.</summary>
    public string Wear => Earned
        ? Variant is { } v ? $"{Skin.Key}+{v.Key}" : Skin.Key : null;
}
