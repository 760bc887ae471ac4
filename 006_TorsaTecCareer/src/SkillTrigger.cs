/*
 * Turns authored trigger text into a list of alternatives, each a list of clauses holding one
 * closed integer range per variable and key. Of returns an empty list for blank text and otherwise
 * caches the parsed result per string. Read groups each alternative's parsed conditions by
 * variable and key, and Clause folds each group into a single range. That range starts from the
 * bounds Range gives the variable and is narrowed by every comparison in the group.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using TorsaTec.Sim;
using static TorsaTec.Sim.Trigger;

namespace TorsaTec.Career;

public static class SkillTrigger
{
    /// <summary>
    /// Any variable not listed here gets (0, 1), so it is treated as an on/off flag.
    /// </summary>
    public static (int Lo, int Hi) Range(Var v) => v switch
    {
        Var.Phase => (0, 2),
        Var.Bends => (0, 4),
        Var.Place or Var.Round => (1, 99),
        Var.Progress or Var.Pack or Var.Stamina => (0, 100),
        Var.Frame => (0, 11),
        Var.Rivals or Var.Held or Var.Hits or Var.Chased or Var.Drafts or Var.Boosts => (0, 30),
        Var.Metres or Var.Section or Var.SectionMetres or Var.Metric or Var.Distance
            or Var.RunMetres or Var.SwimMetres or Var.FlightMetres or Var.ClimbMetres or Var.HazardMetres
            or Var.Trace or Var.Rail or Var.River or Var.Mat or Var.MetresForward or Var.MetresBack
            or Var.Lead or Var.Gap or Var.GapAhead or Var.GapBehind or Var.Elevation or Var.Slipstream => (0, 20000),
        _                                   => (0, 1),
    };

    public static IReadOnlyList<IReadOnlyList<TriggerClause>> Of(string when)
    {
        // Memoized on the (immutable) authored text. The result is read-only and
        // ordered, so it is safe to share across callers and calls.
        return string.IsNullOrWhiteSpace(when) ? Array.Empty<IReadOnlyList<TriggerClause>>() : Cache.GetOrAdd(when, Read);
    }

    private static readonly ConcurrentDictionary<string, IReadOnlyList<IReadOnlyList<TriggerClause>>> Cache = new();

    /// <summary>
    /// Conditions on the same variable and key merge into one clause, and groups keep the order in
    /// which they first appear.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<TriggerClause>> Read(string when)
        => Trigger.Parse(when).Alternatives
                  .Select(alt => (IReadOnlyList<TriggerClause>)alt.GroupBy(c => (c.Var, c.Key))
                                              .Select(g => Clause(g.ToArray())).ToArray())
                  .ToArray();

    private static TriggerClause Clause(Condition[] conditions)
    {
        Var v = conditions[0].Var;
        var (cmin, cmax) = Range(v);
        // Kept as long so that Value + 1 or Value - 1 cannot overflow int before clamping.
        long lo = cmin, hi = cmax;
        foreach (var c in conditions)
            switch (c.Op)
            {
                case Op.Eq:  lo = Math.Max(lo, c.Value); hi = Math.Min(hi, c.Value); break;
                case Op.Ne:  break;                                   // no range; excluded points checked below
                case Op.Ge:  lo = Math.Max(lo, c.Value); break;
                // Strict bounds become inclusive ones: `progress>40` gives lo = 41.
                case Op.Gt:  lo = Math.Max(lo, c.Value + 1L); break;
                case Op.Le:  hi = Math.Min(hi, c.Value); break;
                case Op.Lt:  hi = Math.Min(hi, c.Value - 1L); break;
            }
        // `!=` at the edges of the hull narrows it; inside the hull it leaves gaps
        // the clause doesn't express.
        var excluded = conditions.Where(c => c.Op == Op.Ne).Select(c => (long)c.Value).ToHashSet();
        while (lo <= hi && excluded.Contains(lo)) lo++;
        while (hi >= lo && excluded.Contains(hi)) hi--;
        // Reconstruct the clause text from its conditions.
        string text = string.Join(" & ", conditions.Select(c => c.Text));
        // An empty range, for example `phase==0 & phase==2` (lo 2, hi 0), is stored with Lo at
        // int.MaxValue and Hi at int.MinValue.
        if (lo > hi) return new TriggerClause(v, conditions[0].Key, int.MaxValue, int.MinValue, false, text) { Conditions = conditions };

        // For bends 0..4 with `!=2`, the range stays 0..4 and gaps is true. With `!=0`, lo moves
        // to 1 and there is no gap.
        bool gaps = excluded.Any(x => x > lo && x < hi);
        return new TriggerClause(v, conditions[0].Key, (int)lo, (int)hi, gaps, text) { Conditions = conditions };
    }
}
