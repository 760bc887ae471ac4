/*
 * Builds race-entry pieces for a species. Rival scales the species' stat profile to a budget with
 * random noise, then picks a running style through Style with a possible random override, and adds
 * the ability and cheer suggestion. Aptitude maps a course theme to a segment kind and reads the
 * species grade for that kind.
 */
using TorsaTec.Sim;

namespace TorsaTec.Career;

public static class CareerField
{
    /// <summary>
    /// Integer division truncates. With Speed 60, Stamina 40, a total of 250 and styleLean 20, the
    /// bias is 400/250 = 1, giving PaceChaser. A nudge of +1 makes it FrontRunner, and any negative
    /// bias gives EndCloser.
    /// </summary>
    public static RunningStyle Style(StatBlock stats, int styleLean, int nudge = 0)
    {
        // The floor of 1 keeps the division defined when every stat is 0.
        var sum = Math.Max(
            1,
            stats.Speed + stats.Stamina + stats.Power + stats.Guts + stats.Focus
        );
        var bias = (stats.Speed - stats.Stamina) * styleLean / sum + nudge;
        return bias switch
        {
            >= 2 => RunningStyle.FrontRunner,
            1 => RunningStyle.PaceChaser,
            0 => RunningStyle.LateSurger,
            _ => RunningStyle.EndCloser,
        };
    }

    /// <summary>
    /// Prefers the first ability with a family and falls back to the first listed, so a species
    /// with no abilities throws.
    /// </summary>
    /// <summary>Whether a species may learn a skill under a cost cap: any skill when the cap is 0.</summary>
    public static bool CanLearn(ContentPack pack, Species s, SkillInfo skill, int cap) =>
        pack.Skills.ContainsKey(skill.Key) && (cap <= 0 || skill.Cost <= cap);

    public static string Ability(Species s) =>
        (s.Abilities.FirstOrDefault(a => a.Family != AbilityFamily.Flavor) ?? s.Abilities[0]).Key;

    public static RaceEntry Rival(
        Species s,
        Course course,
        int budget,
        FieldRules rules,
        Rng rng
    )
    {
        var sum =
            s.Stats.Speed + s.Stats.Stamina + s.Stats.Power + s.Stats.Guts + s.Stats.Focus;
        // Each stat gets a share of the budget in proportion to the species stat, then percent
        // noise. For example, budget 500, rank 120 and sum 400 give 150, noise +5 gives 157, and
        // the result is then clamped.
        var stat = (int rank) =>
            Math.Clamp(
                budget * rank / sum * (100 + rng.Range(-rules.Noise, rules.Noise)) / 100,
                rules.StatMin,
                rules.StatMax
            );
        var stats = new StatBlock(
            stat(s.Stats.Speed),
            stat(s.Stats.Stamina),
            stat(s.Stats.Power),
            stat(s.Stats.Guts),
            stat(s.Stats.Focus)
        );
        var style = Style(stats, rules.StyleLean, rng.Range(-1, 1));
        // Sometimes replaces the stat-based style with a random one, and rules.StyleRandom sets
        // how often.
        if (rng.Next(rules.StyleRandom) == 0)
            style = (RunningStyle)rng.Next(4);
        return new RaceEntry(s.Key, stats, style, Ability(s), CheerPlanner.Suggest(s, course));
    }

    /// <summary>
    /// The match is exact and case-sensitive, and any other theme counts as Run.
    /// </summary>
    public static SegmentKind AptitudeKind(Course course) =>
        course.Theme switch
        {
            "swim" or "water" => SegmentKind.Swim,
            "climb" or "mountain" => SegmentKind.Climb,
            "fly" or "sky" => SegmentKind.Fly,
            _ => SegmentKind.Run,
        };

    public static Grade Aptitude(Species s, Course course) =>
        s.Grades.For(AptitudeKind(course));
}
