using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// A TM as it is offered: the catalogue item, its move and whether it can
/// still be used.
/// </summary>
/// <param name="Item">The catalogue key (the item's <c>key</c>, always
/// <c>tm-&lt;move&gt;</c>).</param>
/// <param name="Name">Its receipt name: "TM26 Mud Shot".</param>
/// <param name="Number">Its TM number.</param>
/// <param name="Move">Its move's key.</param>
/// <param name="MoveName">The move's name.</param>
/// <param name="Type">The move's own type.</param>
/// <param name="Family">Damage class.</param>
/// <param name="Count">The pool's size.</param>
/// <param name="Block">Why the offer is dead, or <see cref="TmBlock.None"/>.</param>
/// <param name="Equips">Anything else holding it.</param>
/// <param name="Use">Why the move can't be taught.</param>
public sealed record TmOffer(string Item, string Name, int Number, string Move,
    string MoveName, string Type, MoveFamily Family, int Count,
    TmBlock Block, bool Equips, string Use)
{
    /// <summary>Whether the TM is at all live: nothing blocks it.</summary>
    public bool CanUse => Block == TmBlock.None;
}

/// <summary>
/// The TM rules of the wild find stream: every TM item names a race move and
/// its learners, TMs stay out of the ordinary find tables, the TM tables only
/// list TMs, and every TM is paid by a chase, a venue or a race.
/// </summary>
public static class TmChecks
{
    /// <summary>
    /// Collects every TM rule broken in the wild find stream as a readable message and returns them
    /// all rather than stopping at the first. An empty list means every rule holds.
    /// </summary>
    public static IReadOnlyList<string> CheckTms(this CareerContent content, ContentPack pack)
    {
        List<string> problems = new();
        FindRules finds = content.WildRules.FindRule;
        List<FindItem> tms = finds.ItemList.Where(i => i.Kind == "tm").ToList();

        foreach (FindItem tm in tms)
        {
            string where = "wild.finds.items " + tm.Key;
            MoveInfo? move = tm.Move is null
                ? null
                : pack.Moves.FirstOrDefault(m => m.Key == tm.Move);

            if (move is null)
            {
                problems.Add(where + ": '" + tm.Move + "' isn't a race move");
                // Skips the key, number, name and learner checks, since the expected name needs
                // the move's name.
                continue;
            }

            // The key must follow the move, so "tm-mud-shot" goes with the move "mud-shot".
            if (tm.Key != "tm-" + tm.Move)
                problems.Add(where + ": a TM's key is \"tm-" + tm.Move + "\"");
            if (tm.Number < 1)
                problems.Add($"{where}: number {tm.Number} is under 1");

            // Pads the number to two digits, so number 26 with Mud Shot gives "TM26 Mud Shot" and
            // number 5 gives "TM05 ...".
            string name = $"TM{tm.Number:00} {move.Name}";
            if (tm.Name != name)
                problems.Add($"{where}: a TM's name is \"{name}\", not \"{tm.Name}\"");

            string[]? learners = tm.Learners;
            if (learners is not { Length: > 0 })
            {
                problems.Add(where + ": no species learns it");
            }
            else
            {
                // Distinct reports each unknown learner once, even if it is listed several times.
                foreach (string learner in learners.Where(s => pack.FindSpecies(s) == null).Distinct())
                    problems.Add(where + ": learner '" + learner + "' isn't a species");
            }
        }

        // Duplicate numbers are counted over every TM item, including those already reported as
        // naming no race move.
        foreach (IGrouping<int, FindItem> number in tms.GroupBy(t => t.Number).Where(g => g.Count() > 1))
            problems.Add($"wild.finds.items: TM{number.Key:00} is used {number.Count()} times");

        // Only a "tm" item may carry a move, learners or a non-zero number.
        foreach (FindItem item in finds.ItemList.Where(i =>
                     i.Kind != "tm" && (i.Move != null || i.Learners != null || i.Number != 0)))
            problems.Add("wild.finds.items " + item.Key + ": only a TM has a number, a move and learners");

        // TMs must stay out of the ordinary tables because they come from their own stream,
        // wild.finds.tms.
        foreach (var (table, entries) in finds.Tables ?? new Dictionary<string, FindEntry[]>())
        {
            foreach (FindEntry entry in entries.Where(e => IsTm(finds, e.Item)))
                problems.Add($"wild.finds.tables {table}: {entry.Item} is a TM (TMs turn up from wild.finds.tms on their own stream)");
        }

        TmFindRules rules = finds.TmRule;

        if (rules.Miss is < 0 or > 100)
            problems.Add($"wild.finds.tms.miss {rules.Miss} is outside 0-100");
        if (rules.Caught is < 0 or > 100)
            problems.Add($"wild.finds.tms.caught {rules.Caught} is outside 0-100");

        // A missing wins map is treated as empty, so there is nothing to check.
        foreach (var (tier, percent) in rules.Wins ?? new Dictionary<string, int>())
        {
            if (content.Scenario.Tiers.All(t => t.Key != tier))
                problems.Add("wild.finds.tms.wins: unknown tier '" + tier + "'");
            if (percent is < 0 or > 100)
                problems.Add($"wild.finds.tms.wins {tier} {percent} is outside 0-100");
        }

        foreach (var (facility, table) in rules.Tables ?? new Dictionary<string, FindEntry[]>())
        {
            // "camp" is always accepted as a facility, even though it is not in the rules'
            // facility list.
            if (facility != "camp" && content.Rules.Facilities.All(f => f.Key != facility))
                problems.Add("wild.finds.tms.tables: unknown facility '" + facility + "'");
            CheckTable(finds, problems, "wild.finds.tms.tables " + facility, table);
        }

        foreach (var (venue, table) in rules.Venues ?? new Dictionary<string, FindEntry[]>())
        {
            // When no venues are defined at all, venue keys go unchecked.
            if (content.Tracks.Venues.Length != 0 && content.Tracks.Venues.All(v => v.Key != venue))
                problems.Add("wild.finds.tms.venues: unknown venue '" + venue + "'");
            CheckTable(finds, problems, "wild.finds.tms.venues " + venue, table);
        }

        foreach (CalendarRace race in content.Scenario.Races.Where(r => r.Tm != null))
        {
            if (!IsTm(finds, race.Tm!))
                problems.Add(race.Name + ": tm '" + race.Tm + "' isn't a TM in wild.finds");
        }

        // A TM counts as paid if it appears in any chase table, any venue table or any calendar
        // race's tm.
        HashSet<string> paid = (rules.Tables?.Values ?? Enumerable.Empty<FindEntry[]>())
            .Concat(rules.Venues?.Values ?? Enumerable.Empty<FindEntry[]>())
            .SelectMany(t => t)
            .Select(e => e.Item)
            .Concat(content.Scenario.Races.Select(r => r.Tm).OfType<string>())
            .ToHashSet();

        foreach (FindItem tm in tms.Where(t => !paid.Contains(t.Key)))
            problems.Add("wild.finds.items " + tm.Key + ": no chase, venue or race pays it");

        return problems;
    }

    private static bool IsTm(FindRules finds, string item) => finds.Item(item) is { Kind: "tm" };

    /// <summary>
    /// Each entry must be a TM with a weight of at least 1, and each item may appear only once per
    /// table.
    /// </summary>
    private static void CheckTable(FindRules finds, List<string> problems, string where, FindEntry[] table)
    {
        foreach (FindEntry entry in table)
        {
            if (!IsTm(finds, entry.Item))
                problems.Add(where + ": '" + entry.Item + "' isn't a TM");
            if (entry.Weight < 1)
                problems.Add($"{where} {entry.Item}: weight {entry.Weight} is never drawn");
        }

        // Reports one message per table, however many items are repeated.
        if (table.GroupBy(e => e.Item).Any(g => g.Count() > 1))
            problems.Add(where + ": a TM is listed twice");
    }
}
