using TorsaTec.Sim;

namespace TorsaTec.Career;

/// A career's move rules (moves.json): the moves a racer starts with, the
/// levels it learns at, the family order, and Pay Day's skill points.
public sealed record MoveRules(int Start = 4, int[]? LearnAt = null, string[]? Order = null, int PayDay = 0)
{
    /// <summary>
    /// Set only on None, so Problems and CheckMoves skip every check.
    /// </summary>
    public bool Off { get; init; }

    /// <summary>
    /// Null LearnAt means no learn levels.
    /// </summary>
    public IReadOnlyList<int> Levels => LearnAt ?? Array.Empty<int>();

    /// The listed families in order, then every unlisted one.
    public IReadOnlyList<MoveFamily> Families
    {
        get
        {
            // Unknown or repeated names are dropped, so a typo changes nothing here and is
            // reported by Problems instead.
            List<MoveFamily> listed = (Order ?? Array.Empty<string>()).Select(Family).Where(f => f.HasValue).Select(f => f!.Value).Distinct().ToList();
            return listed.Concat(Enum.GetValues<MoveFamily>().Where(f => !listed.Contains(f))).ToArray();
        }
    }

    /// <summary>
    /// IsDefined rejects numeric strings such as "99", which TryParse would accept.
    /// </summary>
    public static MoveFamily? Family(string name) => Enum.TryParse(name, true, out MoveFamily family) && Enum.IsDefined(family) ? family : null;

    public IReadOnlyList<string> Problems()
    {
        List<string> problems = [];
        if (Off) return problems;
        if (Start < 0 || Start > 4) problems.Add($"moves.start {Start} is outside 0-4");
        // Learn levels must rise strictly, so [5, 5] is reported once at 5.
        for (int i = 1; i < Levels.Count; i++)
            if (Levels[i] <= Levels[i - 1]) problems.Add($"moves.learnAt doesn't rise at {Levels[i]}");
        if (PayDay < 0) problems.Add($"moves.payDay is {PayDay}: it can't take skill points away");
        foreach (string m in Order ?? Array.Empty<string>())
            if (Family(m) is null) problems.Add("moves.order: '" + m + "' isn't a move family");
        return problems;
    }

    /// <summary>
    /// Turns moves off entirely, starting with 0 moves and no learn levels.
    /// </summary>
    public static readonly MoveRules None = new(0, null, null, 0) { Off = true };
}
