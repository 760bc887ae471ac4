using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// A career racer's move learning: the order a species learns its moves,
/// and the checks on a career's move rules.
public static class MoveLearning
{
    /// The order a species learns its moves: the learnset's moves the race
    /// rules allow, grouped by family in the rules' family order; within a
    /// family STAB first, then by power, then learnset order. Each step
    /// takes one move from every family that still has one.
    public static IReadOnlyList<string> Order(ContentPack pack, Species species, MoveRules rules, RaceRules race)
    {
        // A species with no learnset, or an empty one, learns nothing.
        if (!pack.Learnsets.TryGetValue(species.Key, out string[]? learnset) || learnset.Length == 0) return [];
        // Distinct: a learnset repeating a move is one move, not two.
        // TM-only rows are out.
        List<MoveInfo> candidates = [.. learnset.Distinct().Select(k => pack.Moves.FirstOrDefault(m => m.Key == k)).Where(m => m is not null && !m.TmOnly && Usable(m!, race))!];
        IReadOnlyList<MoveFamily> families = rules.Families;
        // Family groups in the rules' family order; an unlisted family goes
        // last. Within a group STAB first, then power, then learnset order.
        List<Queue<MoveInfo>> branches = [.. candidates.GroupBy(m => m.Family).OrderBy(g => IndexOf(families, g.Key))
            .Select(g => new Queue<MoveInfo>(g.OrderBy(m => species.Types.Contains(m.Type) ? 0 : 1).ThenBy(m => m.Power).ThenBy(m => Array.IndexOf(learnset, m.Key))))];
        List<string> order = new(candidates.Count);
        // Every candidate sits in exactly one queue, so this ends once all the queues are empty.
        // Queues of sizes 3, 1 and 2 give the order A B C A C A.
        while (order.Count < candidates.Count)
            // Every still-non-empty branch, in sorted branch order — one
            // move per branch per step.
            foreach (var qu in branches) if (qu.Count > 0) order.Add(qu.Dequeue().Key);
        return order;
    }

    /// Whether the race rules allow this move: terrain moves need Terrains
    /// on, and a move needing field moves needs FieldMoves and
    /// FieldObstacles; any other need rules it out.
    public static bool Usable(MoveInfo m, RaceRules race) => (m.Family != MoveFamily.Terrain || race.Terrains)
        && m.Needs switch
        {
            null or "" => true,
            "fieldMoves" => race.FieldMoves && race.FieldObstacles,
            _ => false,
        };

    public static IReadOnlyList<string> CheckMoves(this CareerContent content, ContentPack pack)
    {
        MoveRules rules = content.MoveRules;
        List<string> problems = [.. rules.Problems()];
        // When moves are off, Problems returned nothing, so an empty list comes back.
        if (rules.Off) return problems;
        // Every learn level must fall inside the career's levels.
        foreach (int step in rules.Levels.Where(l => l <= content.Levels.Start || l > content.Levels.Max))
            problems.Add($"moves.learnAt: level {step} is outside the career's levels {content.Levels.Start + 1}-{content.Levels.Max}");
        // A pack with moves needs a playable species that can learn them.
        if (content.Scenario.Rules.Moves && pack.Moves.Count > 0
            && !pack.Species.Any(s => !s.Legendary && pack.Learnsets.ContainsKey(s.Key)))
            problems.Add("no playable species has a learnset (moves.json)");
        return problems;
    }

    /// <summary>
    /// A family that isn't listed gets list.Count, so it sorts after every listed one.
    /// </summary>
    private static int IndexOf(IReadOnlyList<MoveFamily> list, MoveFamily f)
    {
        for (int i = 0; i < list.Count; i++)
            if (list[i] == f) return i;
        return list.Count;
    }
}

/// A move a racer learned: Equipped ones took a loadout slot at once, the
/// rest went to the bench. Racer carries the racer's display name.
public sealed record LearnedMove(string Key, string Name, bool Equipped, string Racer)
{
    public string Text => Equipped
        ? CareerText.Format("race-moves.learned", ("racer", Racer), ("move", CareerText.Name("move", Key, Name)))
        : CareerText.Format("race-moves.learned-bench", ("racer", Racer), ("move", CareerText.Name("move", Key, Name)));
}
