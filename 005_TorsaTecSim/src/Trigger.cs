using System.Globalization;

namespace TorsaTec.Sim;

/// <summary>Conditions a hook waits for. Variables a course does not hold, and hazards a leg does not have, never fail a test: hooks are contextual rather than generic.</summary>
public sealed class Trigger
{
    /// <summary>
    /// The evaluation loops read these raw arrays. Alternatives wraps the same arrays read-only for
    /// callers.
    /// </summary>
    private readonly Condition[][] _alternatives;

    public string Text { get; }

    public IReadOnlyList<IReadOnlyList<Condition>> Alternatives { get; }

    private Trigger(string text, Condition[][] alternatives)
    {
        Text = text;
        _alternatives = alternatives;
        // Each inner array is wrapped rather than copied, so Alternatives and _alternatives always
        // describe the same conditions.
        Alternatives = Array.AsReadOnly(alternatives.Select<Condition[], IReadOnlyList<Condition>>(a => Array.AsReadOnly(a)).ToArray());
    }

    /// <summary>Every word a trigger may use. The editor checks against the same table the parser reads, so the two cannot agree and then diverge.</summary>
    public static readonly IReadOnlyDictionary<string, Var> Names = new Dictionary<string, Var>
    {
        ["start"] = Var.Start, ["phase"] = Var.Phase, ["progress"] = Var.Progress, ["remain"] = Var.Remain,
        ["entered"] = Var.Entered, ["seglen"] = Var.SegLen, ["segrun"] = Var.SegRun,
        ["run"] = Var.Run, ["swim"] = Var.Swim, ["fly"] = Var.Fly, ["climb"] = Var.Climb, ["hazard"] = Var.Hazard,
        ["final"] = Var.Final, ["order"] = Var.Order, ["order_rate"] = Var.OrderRate, ["behind"] = Var.Behind, ["challenged"] = Var.Challenged,
        ["pressed"] = Var.Pressed, ["blocked"] = Var.Blocked, ["near"] = Var.Near, ["overtaking"] = Var.Overtaking,
        ["overtaken"] = Var.Overtaken, ["bumped"] = Var.Bumped, ["stamina"] = Var.Stamina, ["status"] = Var.Status,
        ["fired_up"] = Var.FiredUp, ["bend"] = Var.Bend, ["lane"] = Var.Lane, ["dueling"] = Var.Dueling,
        ["clear"] = Var.Clear, ["rain"] = Var.Rain, ["sun"] = Var.Sun, ["sandstorm"] = Var.Sandstorm, ["snow"] = Var.Snow,
        ["sand"] = Var.Sand, ["ice"] = Var.Ice, ["mud"] = Var.Mud, ["tall_grass"] = Var.TallGrass,
        ["embers"] = Var.Embers, ["toxic_marsh"] = Var.ToxicMarsh, ["distance"] = Var.Distance, ["sprint"] = Var.Sprint,
        ["mile"] = Var.Mile, ["medium"] = Var.Medium, ["long"] = Var.Long,
        ["course_run"] = Var.CourseRun, ["course_swim"] = Var.CourseSwim, ["course_fly"] = Var.CourseFly,
        ["course_climb"] = Var.CourseClimb, ["course_hazard"] = Var.CourseHazard, ["course_sand"] = Var.CourseSand,
        ["course_ice"] = Var.CourseIce, ["course_mud"] = Var.CourseMud, ["course_tall_grass"] = Var.CourseTallGrass,
        ["course_embers"] = Var.CourseEmbers, ["course_toxic_marsh"] = Var.CourseToxicMarsh,
        ["segnum"] = Var.SegNum, ["segodd"] = Var.SegOdd,
        ["left_run"] = Var.LeftRun, ["left_swim"] = Var.LeftSwim, ["left_fly"] = Var.LeftFly,
        ["left_climb"] = Var.LeftClimb, ["left_hazard"] = Var.LeftHazard,
        ["since_run"] = Var.SinceRun, ["since_swim"] = Var.SinceSwim, ["since_fly"] = Var.SinceFly,
        ["since_climb"] = Var.SinceClimb, ["since_hazard"] = Var.SinceHazard,
        ["downhill"] = Var.Downhill, ["spurting"] = Var.Spurting, ["rival_spurt"] = Var.RivalSpurt,
        ["rival_fired_up"] = Var.RivalFiredUp, ["shield_down"] = Var.ShieldDown, ["bumped_hard"] = Var.BumpedHard,
        ["drafting"] = Var.Drafting, ["drafted"] = Var.Drafted,
        ["bursting"] = Var.Bursting,
        ["bend_left"] = Var.BendLeft, ["bend_right"] = Var.BendRight,
        ["banked"] = Var.Banked,
        ["left_handed"] = Var.LeftHanded, ["right_handed"] = Var.RightHanded,
    };

    /// <summary>Variables written with an argument after them. The editor checks the argument and offers the arguments the course allows.</summary>
    public static readonly IReadOnlyDictionary<string, Var> Prefixes = new Dictionary<string, Var>
    {
        ["field_"] = Var.Field,
        ["near_"] = Var.NearOf,
    };

    /// <summary>What to write after a <see cref="Prefixes"/> variable when the name needs more than itself.</summary>
    public static readonly string[] Relative = ["bigger", "smaller", "stronger", "weaker"];

    /// <summary>
    /// One comparison. A bare variable is read as true, so <c>field_grass</c> needs no extra words, and as number not true, so <c>segrun==3</c> means the runner's third stretch, not the second.
    /// </summary>
    public readonly record struct Condition(Var Var, Op Op, int Value, string Key, string Text)
    {
        /// <summary>
        /// Ops has exactly six members, so the default arm can only be Lt.
        /// </summary>
        public bool Holds(int v) => Op switch
        {
            Op.Eq => v == Value, Op.Ne => v != Value, Op.Ge => v >= Value,
            Op.Le => v <= Value, Op.Gt => v > Value, _ => v < Value,
        };
    }

    /// <summary>
    /// Order here does not matter to parsing. The Ops table below decides which symbol is tried
    /// first.
    /// </summary>
    public enum Op { Eq, Ne, Ge, Le, Gt, Lt }

    /// <summary>
    /// Names and Prefixes map text onto these members. A member that no table maps to cannot be
    /// written in a trigger.
    /// </summary>
    public enum Var
    {
        Start, Phase, Progress, Remain, Entered, SegLen, SegRun,
        Run, Swim, Fly, Climb, Hazard, Final,
        Order, OrderRate, Behind, Challenged, Pressed, Blocked, Near,
        Overtaking, Overtaken, Bumped, Stamina, Status, FiredUp, Bend, Lane,
        Dueling, Clear, Rain, Sun, Sandstorm, Snow, Sand, Ice, Mud, TallGrass,
        Embers, ToxicMarsh, Distance, Sprint, Mile, Medium, Long,
        CourseRun, CourseSwim, CourseFly, CourseClimb, CourseHazard,
        CourseSand, CourseIce, CourseMud, CourseTallGrass, CourseEmbers, CourseToxicMarsh,
        SegNum, SegOdd, LeftRun, LeftSwim, LeftFly, LeftClimb, LeftHazard, SinceRun, SinceSwim, SinceFly,
        SinceClimb, SinceHazard, Downhill, Spurting, RivalSpurt, RivalFiredUp, ShieldDown, BumpedHard,
        Drafting, Drafted, Field, NearOf,
        Bursting, BendLeft, BendRight, Banked,
        LeftHanded, RightHanded,
        // Read by Career's course and skill checks.
        AtStart, Bends, Boosts, Charges, Chased, Chasing, ClimbMetres, ConstructionMetres, CornerAgo,
        Cornering, DirtMetres, DistLeft, DistLong, DistMedium, DistMile, DistSprint, DownhillAndNotDeep,
        Drafts, Duel, Elevation, Endurance, Entering, FinalStraight, Flight, FlightMetres, Frame, Gap,
        GapAhead, GapBehind, GateNumber, GateOdd, Hail, HandedLeft, HandedRight, HazardMetres, Held, Hits,
        InBendLeft, InBendRight, InLastStraight, InfirmaryMetres, IsClimb, IsFlight, IsHazard, IsRun,
        IsSwim, Lead, LeadDistance, LeftCorner, Mat, Metres, MetresBack, MetresForward, Metric, Middle,
        Mist, Pack, Passed, Peak, Place, PosPct, Rail, RightCorner, Rivals, River, Round, RunMetres,
        Section, SectionMetres, SkillTicks, Slipstream, Streak, StrongTailwindMetres, StrongWindMetres,
        SuiteConstruction, SuiteInfirmary, SuiteMudPuddle, SuiteSilence, SuiteWetSlope, SuiteWindy,
        SwimMetres, TotalDistance, Trace, Turn, WetSlopeMetres,
    }

    /// <summary>
    /// Two-character symbols must come before their one-character prefixes. If "&gt;" were tried
    /// first, "x&gt;=3" would split into "x" and "=3", and "=3" fails the number parse. Since "!="
    /// is matched here, a leading '!' only means negation when no operator is found.
    /// </summary>
    private static readonly (string Symbol, Op Op)[] Ops =
        [("==", Op.Eq), ("!=", Op.Ne), (">=", Op.Ge), ("<=", Op.Le), (">", Op.Gt), ("<", Op.Lt)];

    /// <summary>`|` joins alternatives and `&` joins conditions. The parse happens at load, so a bad hook names its text instead of silently never firing.</summary>
    public static Trigger Parse(string text)
    {
        // Null, empty and all-whitespace text are all rejected up front, so a Trigger always has
        // at least one condition.
        if (string.IsNullOrWhiteSpace(text)) throw new FormatException("Empty trigger");
        // Splitting on '|' first makes '&' bind tighter: "a&b|c" means (a and b) or c. An empty
        // piece such as "a||b" or "a&" reaches ParseCondition as an empty string and throws.
        var alternatives = text.Split('|').Select(alt => alt.Split('&').Select(c => ParseCondition(c.Trim(), text)).ToArray()).ToArray();
        return new Trigger(text, alternatives);
    }

    private static Condition ParseCondition(string c, string text)
    {
        // The whole trigger text is included so the message points at the faulty hook, not just
        // the fragment.
        if (c.Length == 0) throw new FormatException($"Empty condition in trigger '{text}'");
        foreach (var (symbol, op) in Ops)
        {
            // Only the first occurrence of the first matching symbol splits the condition.
            // Anything after it must parse as a single integer.
            var i = c.IndexOf(symbol, StringComparison.Ordinal);
            if (i < 0) continue;
            var left = c[..i].Trim();
            var right = c[(i + symbol.Length)..].Trim();
            // Only a leading sign is allowed, in the invariant culture. "-2" parses, but "1,000",
            // "3.5" and values outside int range throw rather than wrap.
            if (!int.TryParse(right, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
                throw new FormatException($"'{right}' is not a whole number in trigger '{text}'");
            // The number is checked before the name, so a condition bad in both places reports the
            // number.
            var (var, key) = Lookup(left, text);
            return new Condition(var, op, value, key, c);
        }
        // Bare, the condition is being true. That is the shortest way to write a variable, so `field_grass` works without `==1`.
        var (v, k) = Lookup(c.StartsWith('!') ? c[1..].Trim() : c, text);
        // A bare name means "not zero" and "!name" means "equals zero". "field_grass" becomes
        // Field != 0, and "!rain" becomes Rain == 0.
        return c.StartsWith('!') ? new Condition(v, Op.Eq, 0, k, c) : new Condition(v, Op.Ne, 0, k, c);
    }

    private static (Var Var, string? Key) Lookup(string name, string text)
    {
        // Exact names win over prefixes. "near" is the plain variable, while "near_…" takes the
        // prefix path.
        if (Names.TryGetValue(name, out var word)) return (word, null);
        foreach (var (prefix, var) in Prefixes)
        {
            // Prefix matching is ordinal and case-sensitive, so "Field_grass" is an unknown name.
            if (!name.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var arg = name[prefix.Length..];
            // The argument must be non-empty and use only lowercase ASCII letters, digits and '-'.
            // "field_grass" yields (Field, "grass"), while "field_Grass" and "near_" throw.
            if (arg.Length == 0 || !arg.All(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
                throw new FormatException($"'{name}' needs a type, a species or {string.Join(", ", Relative[..^1])} or {Relative[^1]} after {prefix} in trigger '{text}'");
            return (var, arg);
        }
        throw new FormatException($"Unknown name '{name}' in trigger '{text}'");
    }

    /// <summary>The hazards it names, for replacing the word with what is actually there.</summary>
    public IEnumerable<string> Keys => _alternatives.SelectMany(a => a).Where(c => c.Key != null).Select(c => c.Key!).Distinct();

    /// <summary>Whether some alternative reads <paramref name="v"/>. Lets the simulator know which of the collectives it is worth assembling for a leg.</summary>
    public bool Reads(Var v) => _alternatives.Any(a => a.Any(c => c.Var == v));

    /// <summary>What <paramref name="value"/> says each variable is right now.</summary>
    public bool Holds(Func<Var, int> value) => Holds((v, _) => value(v));
    /// <summary>
    /// This is an OR of ANDs. The first alternative whose conditions all hold returns true, and
    /// later alternatives are never evaluated. The callback can be called several times for the
    /// same variable. Its key is null for plain names and the argument for prefixed ones.
    /// </summary>
    public bool Holds(Func<Var, string?, int> value)
    {
        foreach (var alt in _alternatives)
        {
            var all = true;
            // The first failing condition abandons this alternative without reading the rest.
            foreach (var c in alt) if (!c.Holds(value(c.Var, c.Key))) { all = false; break; }
            if (all) return true;
        }
        return false;
    }

    public override string ToString() => Text;
}
