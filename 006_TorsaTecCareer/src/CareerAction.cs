/*
 * Models one turn-slot action as an immutable record and converts it to and from a colon-separated
 * command string. ToString writes "train:facility", a lowercased kind name, or
 * "race:key[:style][:moves=a,b][+item]". Parse splits off the kind, then the held item after '+',
 * and passes the remainder to ParseRace, which reads an optional style and then an optional moves
 * part, in that order. StyleKey and ParseStyle share the same hyphenated keys, so a style written
 * by ToString parses back.
 */
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>A turn slot's action. Facilities and races resolve by key — registry names, or catalogue names in a loaded career.</summary>
public sealed record CareerAction(ActionKind Kind, string? Facility = null, string? RaceKey = null,
    RunningStyle? Style = null, string? Item = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ValueList<string>? Moves = null) {
    public static readonly CareerAction Rest = new(ActionKind.Rest);
    public static readonly CareerAction Picnic = new(ActionKind.Picnic);
    public static readonly CareerAction Center = new(ActionKind.Center);
    public static CareerAction Train(string facility) => new(ActionKind.Train, Facility: facility);
    public static CareerAction Race(string key, RunningStyle? style = null, string? item = null,
        System.Collections.Generic.IReadOnlyList<string>? moves = null) => new(ActionKind.Race, RaceKey: key, Style: style, Item: item, Moves: moves is null ? null : new ValueList<string>(moves));
    public const string MovesPrefix = "moves=";

    /// <summary>The choice variant of this action — style, held item and move set cleared.</summary>
    public CareerAction Option => Style is not null || Item is not null || Moves is not null ? this with { Style = null, Item = null, Moves = null } : this;

    /// <summary>This action with the given held item.</summary>
    public CareerAction Holding(string item) => this with { Item = item };

    public override string ToString()
    {
        if (Kind == ActionKind.Train) return "train:" + Facility;
        if (Kind != ActionKind.Race) return Kind.ToString().ToLowerInvariant();
        string item = Item is { } i ? "+" + i : "";
        string style = Style is { } s ? ":" + StyleKey(s) : "";
        // The item goes last so Parse can cut it off at '+' before splitting on colons; for
        // example, key derby, front-runner, moves a and b, item band gives
        // "race:derby:front-runner:moves=a,b+band".
        return "race:" + RaceKey + style + (Moves is { } m ? ":moves=" + string.Join(",", m) : "") + item;
    }

    /// <summary>Parses a command around the registry names (train:speed, race:derby).</summary>
    public static CareerAction Parse(string s)
    {
        // A count of 2 keeps any later colons inside parts[1] for race parsing.
        string[] parts = s.Split(':', 2);
        ActionKind kind = Enum.Parse<ActionKind>(parts[0], ignoreCase: true);
        // For kinds other than race and train, anything after the colon is ignored.
        if (kind != ActionKind.Race) return kind == ActionKind.Train ? Train(parts[1]) : new CareerAction(kind);
        string[] raceParts = parts[1].Split('+', 2);
        // A trailing '+' with nothing after it yields no item.
        string? item = raceParts.Length > 1 && raceParts[1].Length > 0 ? raceParts[1] : null;
        return ParseRace(raceParts[0]) with { Item = item };
    }

    private static CareerAction ParseRace(string s)
    {
        string[] parts = s.Split(':');
        RunningStyle? style = null;
        string[]? moves = null;
        int part = 1;
        // A part that starts with the moves prefix is never read as a style, so
        // "race:derby:moves=x" has no style.
        if (part < parts.Length && !parts[part].StartsWith(MovesPrefix, StringComparison.Ordinal)) style = ParseStyle(parts[part++]);
        if (part < parts.Length)
        {
            string rest = parts[part++];
            if (!rest.StartsWith(MovesPrefix, StringComparison.Ordinal)) throw new FormatException($"Unknown race choice part '{rest}'.");
            rest = rest[MovesPrefix.Length..];
            // "moves=" alone gives an empty list, unlike a missing moves part, which leaves Moves
            // null.
            moves = rest.Length == 0 ? Array.Empty<string>() : rest.Split(',');
        }
        // Anything after the moves part is rejected.
        if (part < parts.Length) throw new FormatException($"Unknown race choice part '{parts[part]}'.");
        return Race(parts[0], style, null, moves);
    }

    /// <summary>
    /// The default arm writes any style not listed as end-closer.
    /// </summary>
    public static string StyleKey(RunningStyle style) => style switch
    {
        RunningStyle.FrontRunner => "front-runner",
        RunningStyle.PaceChaser => "pace-chaser",
        RunningStyle.LateSurger => "late-surger",
        _ => "end-closer",
    };

    public static RunningStyle ParseStyle(string key) => key switch
    {
        "front-runner" => RunningStyle.FrontRunner,
        "pace-chaser" => RunningStyle.PaceChaser,
        "late-surger" => RunningStyle.LateSurger,
        "end-closer" => RunningStyle.EndCloser,
        _ => throw new FormatException($"Unknown running style '{key}'."),
    };
}
