using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Sim;

// The move catalogue the JSON files read as: a record is the file's row,
// an old file reads with defaults.

public sealed record MoveInfo(
    string Key,
    string Name,
    string Type,
    MoveFamily Family,
    int Uses,
    int Accuracy = 0,
    int Power = 0,
    bool Recoil = false,
    int Bonus = 0,
    string Stat = "",
    int Stages = 0,
    StatusCondition Status = StatusCondition.None,
    // Clear while unwritten.
    Weather Weather = Weather.Clear,
    // The segment a move is gated to, or Run for the any-segment moves.
    SegmentKind Segment = SegmentKind.Run,
    Hazard Hazard = Hazard.None,
    string Note = "",
    // Empty means the move has no detect phrase of its own.
    string When = "",
    // The terrain a move's use sets.
    Terrain Terrain = Terrain.None,
    string Needs = null,
    // The move is teachable only by machine.
    bool TmOnly = false,
    // The percent a probabilistic secondary rolls.
    int Chance = 0
);

// How many uses a move's power points buy: two once the points reach the
// family's threshold, otherwise one.
public static class MoveUses
{
    /// <summary>
    /// A threshold of 0 means the family never reaches two uses.
    /// </summary>
    public static int TwoUsePp(MoveFamily family) => family switch
    {
        MoveFamily.Traverse or MoveFamily.Slow or MoveFamily.Dash => 15,
        MoveFamily.Strike => 20,
        _ => 0
    };

    public static int For(MoveFamily family, int pp)
    {
        var full = TwoUsePp(family);
        // Example: a Strike move with 20 or more PP gets two uses, and with 19 it gets one. A
        // family that maps to 0 always gets one use, whatever its PP.
        return full > 0 && pp >= full ? 2 : 1;
    }
}

public sealed record MoveFile(
    string Source,
    MoveInfo[] Moves,
    Dictionary<string, string[]> Learnsets);

// Which moves a build may actually be built with. TmOnly gates entry, not
// equipping, so it is not checked here.
public static class MoveLoadout
{
    public static string? Problem(ContentPack pack, IReadOnlyList<string> keys)
    {
        // An empty list passes, since the limit is a maximum with no minimum.
        if (keys is null) return "No moves given.";
        // The count is checked before any key is looked up, so a list of five known moves fails on
        // its size, not on its contents.
        if (keys.Count > 4) return $"{keys.Count} moves equipped; a racer carries at most 4.";
        for (var i = 0; i < keys.Count; i++)
        {
            var key = keys[i];
            if (string.IsNullOrEmpty(key) || pack.Moves.All(m => m.Key != key))
                return $"Unknown move '{key}'.";
            // The duplicate check compares each key only against the earlier ones, so the error
            // names the second occurrence.
            for (var j = 0; j < i; j++)
                if (keys[j] == key) return $"'{key}' is equipped twice.";
        }
        return null;
    }

    public static string[] Checked(ContentPack pack, IReadOnlyList<string> keys)
    {
        var problem = Problem(pack, keys);
        // This throws with the same message that Problem returns, so callers that catch it see
        // identical text.
        if (problem is not null) throw new ArgumentException(problem, nameof(keys));
        return keys.ToArray();
    }
}
