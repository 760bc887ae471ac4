using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// When a skill fires: its <c>when=</c> rules, read as alternatives split by <c>'|'</c>
/// whose clauses are joined by <c>'&amp;'</c>, matched against the race rules, the course,
/// the running style, the distance and the weather.
/// </summary>
public static class SkillTriggers
{
    /// <summary>
    /// The chance a ready skill fires when its phase comes round, in percent:
    /// <c>100 − 9000 / focus</c>, floored at 20 and capped at 100.
    /// </summary>
    public static int ReadyChance(int focus) => Math.Clamp(100 - 9000 / Math.Max(1, focus), 20, 100);

    // --- Clauses -----------------------------------------------------------

    /// <summary>One condition: a name, the operator it is tested with, and a number for the operators that need one. <c>!</c> holds at zero; no operator holds at anything but zero.</summary>
    private sealed record Clause(string Name, string Op, int Value)
    {
        /// <summary>
        /// With no operator the clause is a bare flag, true at any nonzero value.
        /// </summary>
        public bool HoldsAt(int v) => Op switch
        {
            "==" => v == Value,
            "!=" => v != Value,
            ">=" => v >= Value,
            "<=" => v <= Value,
            ">" => v > Value,
            "<" => v < Value,
            "!" => v == 0,
            _ => v != 0,
        };
    }

    /// <summary>
    /// A skill's rules, OR'd by <c>|</c> with each alternative's ANDs by <c>&amp;</c>.
    /// </summary>
    private static List<List<Clause>> Parse(string when) =>
        [.. when.Split('|').Select(alt => alt
            .Split('&').Select(c => c.Trim()).Where(c => c.Length > 0)
            .Select(c =>
            {
                // Ops lists two-character operators first, so "a>=3" splits at ">=" rather than at
                // ">" with "=3" left over.
                foreach (var op in Ops)
                {
                    int i = c.IndexOf(op, StringComparison.Ordinal);
                    // A clause with an operator must end in an integer; anything else makes
                    // int.Parse throw a FormatException out of Parse.
                    if (i >= 0) return new Clause(c[..i].Trim(), op, int.Parse(c[(i + op.Length)..].Trim()));
                }
                // A leading '!' is only read when no comparison operator appears anywhere in the
                // clause.
                return c.StartsWith('!') ? new Clause(c[1..].Trim(), "!", 0) : new Clause(c, "", 0);
            })
            .ToList())];

    // --- Translation -------------------------------------------------------

    /// <summary>
    /// Clause names that only fire when the race rules allow them.
    /// </summary>
    private static readonly Dictionary<string, Func<RaceRules, bool>> Gated = new()
    {
        ["bend"] = r => r.Corners,
        ["dueling"] = r => r.Struggles,
    };

    /// <summary>Clause names that ask the course for a kind of segment.</summary>
    private static readonly Dictionary<string, SegmentKind> Kinds = new()
    {
        ["run"] = SegmentKind.Run,
        ["swim"] = SegmentKind.Swim,
        ["fly"] = SegmentKind.Fly,
        ["climb"] = SegmentKind.Climb,
        ["hazard"] = SegmentKind.Hazard,
        ["final"] = SegmentKind.Final,
    };

    /// <summary>Two-character operators are tried before one-character ones.</summary>
    private static readonly string[] Ops = ["==", "!=", ">=", "<=", ">", "<"];

    /// <summary>
    /// May this skill fire under these race rules? Some alternative must have every clause
    /// either on a name the rules don't gate, on a gate the rules have on, or holding at zero.
    /// </summary>
    public static bool Usable(SkillInfo s, RaceRules rules)
    {
        // A passive skill, or one with no rules, fits every race.
        if (s.Passive || s.When == "") return true;
        // A clause on a gated name whose gate is off still passes when it holds at zero, so
        // "!bend" stays usable on a course without corners.
        return Parse(s.When).Any(alt => alt.All(c =>
            !Gated.TryGetValue(c.Name, out var off) || off(rules) || c.HoldsAt(0)));
    }

    /// <summary>
    /// May this skill fire on this course? A clause that asks for a kind of segment —
    /// with no operator, or with <c>==</c> or <c>&gt;=</c> at one or more — needs that
    /// kind among the course's segments or their forks.
    /// </summary>
    public static bool FitsCourse(SkillInfo s, Course course)
    {
        // A passive skill, or one with no rules, fits every course.
        if (s.Passive || s.When == "") return true;
        // Fork segments count too, so a kind reachable only through a fork still lets the skill
        // fit.
        var kinds = course.Segments.Select(g => g.Kind)
            .Concat(course.Segments.Where(g => g.Fork != null).Select(g => g.Fork!.Kind)).ToHashSet();
        // Only clauses that require the kind to be present are checked; "!swim", "swim==0" or
        // "climb<2" never rule a course out.
        return Parse(s.When).Any(alt => alt.All(c =>
            !Kinds.TryGetValue(c.Name, out var k)
            || !(c.Op == "" || (c.Op is ">=" or "==" && c.Value >= 1))
            || kinds.Contains(k)));
    }

    /// <summary>Does the skill fire on this style, distance, course, and weather?</summary>
    public static bool Fits(SkillInfo s, RunningStyle style, Course course, Weather? weather = null) =>
        (s.Style == null || string.Equals(s.Style, style.ToString(), StringComparison.OrdinalIgnoreCase))
        && (s.Distance == null || string.Equals(s.Distance, course.DistanceClass.ToString(), StringComparison.OrdinalIgnoreCase))
        && s.ReadiesOn(course)
        && (s.Weather == null || weather == null || string.Equals(s.Weather, weather.ToString(), StringComparison.OrdinalIgnoreCase))
        && FitsCourse(s, course);
}
