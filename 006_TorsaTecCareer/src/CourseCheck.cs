/*
 * Decides without running a race whether a skill's trigger condition can be met anywhere on a
 * course. Of parses the condition into alternatives, precomputes segment start offsets and
 * per-kind and per-hazard metre totals, then tries each alternative on every segment and its fork.
 * Clauses that don't depend on position are checked once at the segment start. The rest are swept
 * in 5 m steps and then at the segment's last metre. The local Value function turns each var into
 * a number for the current position, branch and course, and FeatureOf attaches a ground label and
 * a length to the result.
 */
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>Reachability of a skill against the course about to be entered,
/// read statically from the course and the race rules. Every segment (and
/// its fork, where it has one) is swept from its start in 5 m steps, with its
/// last metre tried as well.</summary>
public sealed record CourseCheck(bool Can, int Spots, string? Feature, int Metres, bool Elsewhere)
{
    /// <summary>The vars whose value depends on where in a segment the runner
    /// stands; the remaining clauses are read once per segment.</summary>
    static readonly HashSet<Trigger.Var> Positional =
        [Trigger.Var.AtStart, Trigger.Var.Phase, Trigger.Var.PosPct,
         Trigger.Var.DistLeft, Trigger.Var.LeadDistance, Trigger.Var.CornerAgo];

    /// <summary>Check every alternative of the condition. The first one that
    /// can be met on the course is the result, else the first one checked.</summary>
    public static CourseCheck Of(string when, Course course, RaceRules rules)
    {
        // Each alternative is a list of clauses that must all hold; an empty list means the skill
        // has no condition.
        var alts = SkillTrigger.Of(when);
        // With no condition the skill counts as usable everywhere, but it reports zero spots and
        // no feature.
        if (alts.Count == 0) return new CourseCheck(true, 0, null, 0, false);

        var total = course.Length;
        // Prefix sums of segment lengths: for lengths 100 and 250, starts becomes 0, 100, 350.
        // Fork lengths are not included, so a fork is swept over its main segment's window.
        var starts = new int[course.Segments.Length + 1];
        for (var i = 0; i < course.Segments.Length; i++)
            starts[i + 1] = starts[i] + course.Segments[i].Length;
        // Both tables are indexed by the enums' integer values and count only main segments, never
        // forks.
        var kindMetres = new int[Enum.GetValues<SegmentKind>().Length];
        var hazardMetres = new int[Enum.GetValues<Hazard>().Length];
        foreach (var g in course.Segments)
        {
            kindMetres[(int)g.Kind] += g.Length;
            if (g.Kind == SegmentKind.Hazard) hazardMetres[(int)g.Hazard] += g.Length;
        }

        CourseCheck? fallback = null;
        foreach (var alt in alts)
        {
            // Clauses on vars outside Known are dropped, so they can never block an alternative;
            // an alternative made only of such clauses passes on every segment.
            var known = alt.Where(c => Known(c.Var)).ToList();
            var feature = FeatureOf(alt);
            var spots = 0;
            var fits = false;                  // some segment passes the position-free clauses

            // Spots counts segments, not positions. A segment counts once even when both its main
            // path and its fork would open.
            for (var i = 0; i < course.Segments.Length; i++)
            {
                var seg = course.Segments[i];
                // False means the main path and true means the fork. The fork is only tried when
                // the main path did not open, because of the break below.
                var forks = seg.Fork is null ? new[] { false } : new[] { false, true };
                foreach (var alt2 in forks)
                {
                    var kind = alt2 ? seg.Fork!.Kind : seg.Kind;
                    var len = alt2 ? seg.Fork!.Length : seg.Length;

                    // The course clauses are exact and independent of
                    // position: one failing rules the whole window out.
                    if (!known.Where(c => !Positional.Contains(c.Var)).All(c => c.Holds(Value(c.Var, starts[i], false))))
                        continue;
                    // Set when the position-free clauses passed somewhere, even if no position
                    // did; it feeds Elsewhere.
                    fits = true;

                    var opened = false;
                    // At the segment start both values of entered are tried, so LeadDistance can
                    // be 1 only there. For a segment spanning 100–112 the sweep tries 100 twice,
                    // then 105 and 110.
                    for (var pos = starts[i]; pos < starts[i + 1] && !opened; pos += 5)
                        foreach (var entered in pos == starts[i] ? new[] { true, false } : new[] { false })
                            if (known.All(c => c.Holds(Value(c.Var, pos, entered))))
                            { opened = true; break; }

                    // The last metre catches windows that the 5 m grid skips; in the 100–112
                    // example this tries 111, for instance for a tight DistLeft clause.
                    if (!opened && known.All(c => c.Holds(Value(c.Var, starts[i + 1] - 1, false))))
                        opened = true;
                    if (opened)
                    {
                        spots++;
                        break;
                    }

                    /// <summary>What a var is at position `pos` on the course
                    /// for a runner in this segment (or its fork).</summary>
                    int Value(Trigger.Var v, int pos, bool entered) => v switch
                    {
                        Trigger.Var.AtStart => pos < 20 ? 1 : 0,
                        Trigger.Var.Phase => pos * 3 < total ? 0 : pos * 3 < total * 2 ? 1 : 2,
                        Trigger.Var.PosPct => Math.Clamp(pos * 100 / Math.Max(1, total), 0, 100),
                        Trigger.Var.DistLeft => Math.Max(0, total - pos),
                        Trigger.Var.LeadDistance => entered ? 1 : 0,
                        Trigger.Var.Metres => len,
                        Trigger.Var.CornerAgo => pos - starts[i],
                        Trigger.Var.IsRun => kind == SegmentKind.Run ? 1 : 0,
                        Trigger.Var.IsSwim => kind == SegmentKind.Swim ? 1 : 0,
                        Trigger.Var.IsFlight => kind == SegmentKind.Fly ? 1 : 0,
                        Trigger.Var.IsClimb => kind == SegmentKind.Climb ? 1 : 0,
                        Trigger.Var.IsHazard => kind == SegmentKind.Hazard ? 1 : 0,
                        Trigger.Var.InLastStraight => kind == SegmentKind.Final ? 1 : 0,
                        Trigger.Var.Cornering => Cornering(),
                        Trigger.Var.InBendLeft => Cornering() > 0 && seg.Bend > 0 ? 1 : 0,
                        Trigger.Var.InBendRight => Cornering() > 0 && seg.Bend < 0 ? 1 : 0,
                        Trigger.Var.Banked => Cornering() > 0 && seg.Banked ? 1 : 0,
                        Trigger.Var.RightCorner => course.Handed < 0 ? 1 : 0,
                        Trigger.Var.LeftCorner => course.Handed > 0 ? 1 : 0,
                        Trigger.Var.SuiteWetSlope => Hz(Hazard.Ice),
                        Trigger.Var.SuiteMudPuddle => Hz(Hazard.Mud),
                        Trigger.Var.SuiteInfirmary => Hz(Hazard.ToxicMarsh),
                        Trigger.Var.SuiteConstruction => Hz(Hazard.Sand),
                        Trigger.Var.SuiteWindy => Hz(Hazard.TallGrass),
                        Trigger.Var.SuiteSilence => Hz(Hazard.Embers),
                        Trigger.Var.TotalDistance => total,
                        Trigger.Var.DistSprint => course.DistanceClass == DistanceClass.Sprint ? 1 : 0,
                        Trigger.Var.DistMile => course.DistanceClass == DistanceClass.Mile ? 1 : 0,
                        Trigger.Var.DistMedium => course.DistanceClass == DistanceClass.Medium ? 1 : 0,
                        Trigger.Var.DistLong => course.DistanceClass == DistanceClass.Long ? 1 : 0,
                        Trigger.Var.RunMetres => kindMetres[0],
                        Trigger.Var.SwimMetres => kindMetres[1],
                        Trigger.Var.FlightMetres => kindMetres[2],
                        Trigger.Var.ClimbMetres => kindMetres[3],
                        Trigger.Var.HazardMetres => kindMetres[4],
                        Trigger.Var.WetSlopeMetres => hazardMetres[(int)Hazard.Ice],
                        Trigger.Var.DirtMetres => hazardMetres[(int)Hazard.Mud],
                        Trigger.Var.InfirmaryMetres => hazardMetres[(int)Hazard.ToxicMarsh],
                        Trigger.Var.ConstructionMetres => hazardMetres[(int)Hazard.Sand],
                        Trigger.Var.StrongWindMetres => hazardMetres[(int)Hazard.TallGrass],
                        Trigger.Var.StrongTailwindMetres => hazardMetres[(int)Hazard.Embers],
                        Trigger.Var.GateNumber => i + 1,
                        Trigger.Var.GateOdd => i % 2 == 0 ? 1 : 0,
                        Trigger.Var.DownhillAndNotDeep => seg.Downhill && !alt2 ? 1 : 0,
                        _ => 0,
                    };

                    // The kind comes from the current branch, but the hazard type is always read
                    // from the main segment.
                    int Hz(Hazard h) => kind == SegmentKind.Hazard && seg.Hazard == h ? 1 : 0;

                    int Cornering()
                    {
                        // Corners count only when the race rules enable them and never on a fork.
                        var live = rules.Corners && !alt2;
                        // Only run, hazard and final ground can bend. The value is the bend's
                        // magnitude, so the left and right vars read the sign of seg.Bend
                        // separately.
                        return live && kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final
                            ? Math.Abs(seg.Bend) : 0;
                    }
                }
            }

            // The length reported with the label is the total of all final segments for
            // "final-straight" and the minimum a Metres clause demands for "run"; otherwise it is
            // 0.
            var metres = feature switch
            {
                "final-straight" => course.Segments.Where(g => g.Kind == SegmentKind.Final).Sum(g => g.Length),
                "run" => alt.FirstOrDefault(c => c.Var == Trigger.Var.Metres && c.Lo > 0)?.Lo ?? 0,
                _ => 0,
            };
            // Elsewhere means the ground suited the skill but no position met the positional
            // clauses. The bitwise & on bools gives the same result as &&.
            var check = new CourseCheck(spots > 0, spots, feature, metres, spots == 0 & fits);
            // The first alternative that can be met wins, so the order of alternatives in the
            // condition matters.
            if (check.Can) return check;
            // Otherwise the first alternative checked is kept, which carries its own feature and
            // Elsewhere.
            fallback ??= check;
        }
        // Not null here, because alts is non-empty and every pass through the loop either returns
        // or sets fallback.
        return fallback!;
    }

    /// <summary>Whether this reader can evaluate a var; clauses on any other
    /// var are left out of the check.</summary>
    static bool Known(Trigger.Var v) => v
        is Trigger.Var.AtStart or Trigger.Var.Phase or Trigger.Var.PosPct
        or Trigger.Var.DistLeft or Trigger.Var.LeadDistance or Trigger.Var.Metres
        or Trigger.Var.CornerAgo or Trigger.Var.IsRun or Trigger.Var.IsSwim
        or Trigger.Var.IsFlight or Trigger.Var.IsClimb or Trigger.Var.IsHazard
        or Trigger.Var.InLastStraight or Trigger.Var.Cornering
        or Trigger.Var.SuiteWetSlope or Trigger.Var.SuiteMudPuddle or Trigger.Var.SuiteInfirmary
        or Trigger.Var.SuiteConstruction or Trigger.Var.SuiteWindy or Trigger.Var.SuiteSilence
        or Trigger.Var.TotalDistance or Trigger.Var.DistSprint or Trigger.Var.DistMile
        or Trigger.Var.DistMedium or Trigger.Var.DistLong
        or Trigger.Var.RunMetres or Trigger.Var.SwimMetres or Trigger.Var.FlightMetres
        or Trigger.Var.ClimbMetres or Trigger.Var.HazardMetres
        or Trigger.Var.WetSlopeMetres or Trigger.Var.DirtMetres or Trigger.Var.InfirmaryMetres
        or Trigger.Var.ConstructionMetres or Trigger.Var.StrongWindMetres or Trigger.Var.StrongTailwindMetres
        or Trigger.Var.GateNumber or Trigger.Var.GateOdd or Trigger.Var.DownhillAndNotDeep
        or Trigger.Var.InBendLeft or Trigger.Var.InBendRight or Trigger.Var.Banked
        or Trigger.Var.RightCorner or Trigger.Var.LeftCorner;

    /// <summary>What an alternative needs from the ground, as one label — the
    /// characteristic trigger in it — or null when it needs nothing special.</summary>
    static string? FeatureOf(IReadOnlyList<TriggerClause> alt)
    {
        // The checks run in a fixed order, so an alternative needing both swim and flight is
        // labelled "swim".
        if (Has(Trigger.Var.IsSwim)) return "swim";
        if (Has(Trigger.Var.IsFlight)) return "flight";
        if (Has(Trigger.Var.IsClimb)) return "climb";
        // A suite var counts only with a lower bound of at least 1. The && applies to the whole
        // or-pattern, so this holds for all six suite vars.
        if (Has(Trigger.Var.IsHazard) || alt.Any(c => c.Var is Trigger.Var.SuiteWetSlope or Trigger.Var.SuiteMudPuddle
            or Trigger.Var.SuiteInfirmary or Trigger.Var.SuiteConstruction or Trigger.Var.SuiteWindy
            or Trigger.Var.SuiteSilence && c.Lo >= 1)) return "hazard";
        // Any of the four corner-related vars required as true labels the alternative "bends".
        if (Has(Trigger.Var.Cornering) || Has(Trigger.Var.InBendLeft) || Has(Trigger.Var.InBendRight) || Has(Trigger.Var.Banked)) return "bends";
        // The last straight counts as a feature only when a DistLeft clause caps the distance
        // below that var's full range. Otherwise the method returns null here and the IsRun check
        // is never reached.
        if (Has(Trigger.Var.InLastStraight)) return alt.Any(c => c.Var == Trigger.Var.DistLeft && c.Hi < SkillTrigger.Range(Trigger.Var.DistLeft).Hi) ? "final-straight" : null;
        // Run ground is a feature only with a positive minimum Metres clause, whose bound becomes
        // the reported length.
        if (Has(Trigger.Var.IsRun)) return alt.Any(c => c.Var == Trigger.Var.Metres && c.Lo > 0) ? "run" : null;
        // Nothing characteristic was required, so the result carries no label and a length of 0.
        return null;

        // A clause counts only when its lower bound is at least 1, so a clause that also allows 0
        // does not make a var required.
        bool Has(Trigger.Var v) => alt.Any(c => c.Var == v && c.Lo >= 1);
    }
}
