namespace TorsaTec.Career;

/// <summary>
/// The per-token column key the ward lookups share: <c>goals.{Line}.{RaceId}.{Turn}</c>,
/// or without the turn when the caller keyed per race rather than per column:
/// <c>BadStat</c>/<c>HighStatFilter</c> guard a wanted race on their own. One
/// builder so the MILESTONE/own/obstacle lookups (and their dotted-line
/// disambiguation, which peels the whole-race tail off THIS shape) agree on
/// every key instead of each holding its own literal form.
/// </summary>
public static class GoalWhy
{
    /// <summary>The whole-race key: <c>goals.race.{race}</c>, natural stock name or RaceId alike.</summary>
    public static string Race(string race)
        => "goals.race." + race;

    /// <summary>
    /// <paramref name="key"/> moved onto the <paramref name="form"/> line:
    /// <c>goals.{form}</c> followed by everything after the key's own line
    /// segment. Null when <paramref name="form"/> is empty, when the key is not a
    /// <c>goals.</c> key with a line segment, or when that segment is already
    /// <c>race</c> or the form itself.
    /// </summary>
    public static string? Form(string key, string form)
    {
        // An empty form would build "goals." plus the tail, and a key outside the goals namespace
        // has no line segment to swap, so both give null.
        if (string.IsNullOrEmpty(form) || !key.StartsWith("goals.", StringComparison.Ordinal))
            return null;
        // The search starts after "goals.", so the next dot ends the line segment; a key with no
        // further dot returns -1 and is rejected.
        var end = key.IndexOf('.', "goals.".Length);
        if (end <= 0)
            return null;
        // For "goals.miaow.jaw.2" this takes "miaow" as the line segment.
        var line = key.Substring("goals.".Length, end - "goals.".Length);
        // The "race" segment marks a whole-race key, and a key already on the form line would map
        // to itself, so neither is moved.
        if (line == "race" || line == form)
            return null;
        // The tail keeps its leading dot: "goals.miaow.jaw.2" with form "firemon" becomes
        // "goals.firemon.jaw.2".
        return "goals." + form + key.Substring(end);
    }

    /// <summary>
    /// The per-turn ward token <c>goals.{line}.{race}.{twiceTurn}</c> (turn-less
    /// when <c>twiceTurn</c> is 0: keyed per race). The whole-vs-dotted shape is
    /// "the last token is a number" on the BARE stock name (race ids define away
    /// being dotted), so the turn is APPENDED rather than spliced in: inserting
    /// it before the tail let a dotted stock name ("goals.miaow.jaw.zen") read
    /// back as a WHOLE-line key: the miaow/firemon fetch-dedupe gate that turns
    /// off when the RACE on the line is already carried (OFFICE_DESK), with the
    /// expand then contradicting it by expanding the exact key the gate refused:
    /// nothing fetched and nothing expanded, a straight dead end.
    /// </summary>
    public static string Line(string line, string race, int twiceTurn = 0)
        => twiceTurn > 0 ? $"goals.{line}.{race}.{twiceTurn}" : $"goals.{line}.{race}";
}
