/*
 * Judges whether a skill can trigger in one race setup by checking its running style, distance
 * class, course handedness, venue, trigger rule, course feature and weather against the course and
 * setup. Each check that applies adds a FitLine pairing what the skill needs with what the race
 * has. The overall mark is the worst mark present, in the order Never, Maybe, Good, Any. When a
 * Never line exists, the result keeps only the first one as the single reason.
 */
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>One condition's standing.</summary>
public sealed record FitLine(FitKind Kind, FitMark Mark, string? Need = null, string? Have = null,
    int N = 0, int M = 0);

public sealed record SkillFit(FitMark Mark, IReadOnlyList<FitLine> Lines)
{
    /// <summary>The first condition that can never be met, if any.</summary>
    public FitLine? Never => Lines.FirstOrDefault(l => l.Mark == FitMark.Never);

    public static SkillFit Of(ContentPack pack, SkillInfo s, RaceSetup setup, int entry = 0)
    {
        var rules = setup.EffectiveRules;
        var course = pack.GetCourse(setup.CourseKey);
        var style = SkillReady.RacedStyle(pack, setup, entry);

        var lines = new List<FitLine>();

        // Style.
        var styleKey = RaceSimulator.StyleKey(style);
        // A style line is added first on every path, which is why the later AnyCourse check skips
        // just one line.
        if (s.Style is null)
            lines.Add(new(FitKind.AnyStyle, FitMark.Any, null, styleKey));
        else if (StyleMatches(s, style))
            lines.Add(new(FitKind.YourStyle, FitMark.Good, styleKey, styleKey));
        else
            lines.Add(new(FitKind.OtherStyle, FitMark.Never, StyleKeyOf(s.Style), styleKey));

        // Distance.
        var dist = course.DistanceClass.ToString().ToLowerInvariant();
        if (s.Distance is not null)
            lines.Add(string.Equals(s.Distance, dist, StringComparison.OrdinalIgnoreCase)
                ? new(FitKind.Distance, FitMark.Good, dist, dist)
                : new(FitKind.OtherDistance, FitMark.Never, s.Distance.ToLowerInvariant(), dist));

        // Handedness.
        if (s.Handed is not null)
        {
            var want = s.Handed.ToLowerInvariant();
            // The sign of Handed picks the side: a course with Handed -1 gives "left", so a skill
            // needing "Left" lowers to "left" and gets Good.
            var handed = course.Handed < 0 ? "left" : course.Handed > 0 ? "right" : "even";
            lines.Add(want == handed
                ? new(FitKind.Handed, FitMark.Good, want, handed)
                : new(FitKind.OtherHanded, FitMark.Never, want, handed));
        }

        // The venue, and the bend.
        if (s.Venue is not null)
            lines.Add(s.ReadiesOn(course)
                ? new(FitKind.Venue, FitMark.Good, s.Venue, course.Venue)
                : new(FitKind.OtherVenue, FitMark.Never, s.Venue, course.Venue));

        // An unusable trigger rule is reported before any course check, as "duel" when When
        // mentions dueling and "bends" otherwise. Passive skills and skills with an empty When
        // skip the course check.
        if (!SkillTriggers.Usable(s, rules))
            lines.Add(new(FitKind.NoRule, FitMark.Never,
                s.When.Contains("dueling", StringComparison.Ordinal) ? "duel" : "bends"));
        else if (!s.Passive && s.When != "")
        {
            // A check that fails becomes FeatureElsewhere or NoFeature, naming "course" when no
            // feature is given. A check that passes with a feature stores its Spots and Metres in
            // N and M.
            var c = CourseCheck.Of(s.When, course, rules);
            if (!c.Can)
                lines.Add(new(c.Elsewhere ? FitKind.FeatureElsewhere : FitKind.NoFeature, FitMark.Never,
                    c.Feature ?? "course"));
            else if (c.Feature is not null)
                lines.Add(new(FitKind.Feature, FitMark.Good, c.Feature, null, c.Spots, c.Metres));
        }

        // Weather is never certain.
        var weather = setup.Weather.ToString().ToLowerInvariant();
        // The weather line is the only place a Maybe mark is added, so the overall mark can be
        // Maybe only through weather.
        if (s.Weather is not null)
            lines.Add(string.Equals(s.Weather, weather, StringComparison.OrdinalIgnoreCase)
                ? new(FitKind.Weather, FitMark.Good, s.Weather.ToLowerInvariant(), weather)
                : new(FitKind.OtherWeather, FitMark.Maybe, s.Weather.ToLowerInvariant(), weather));

        // Only the style was checked, so the skill fits any course.
        if (!lines.Skip(1).Any())
            lines.Add(new(FitKind.AnyCourse, FitMark.Any));

        // For example, lines marked Good, Good and Maybe give Maybe, and adding a single Never
        // line would give Never.
        var mark = lines.Any(l => l.Mark == FitMark.Never) ? FitMark.Never
            : lines.Any(l => l.Mark == FitMark.Maybe) ? FitMark.Maybe
            : lines.Any(l => l.Mark == FitMark.Good) ? FitMark.Good
            : FitMark.Any;
        var never = lines.FirstOrDefault(l => l.Mark == FitMark.Never);
        // A skill that can never fire shows one reason rather than the whole list.
        return new SkillFit(mark, never is null ? lines : [never]);
    }

    /// <summary>
    /// A skill without a style matches every running style.
    /// </summary>
    internal static bool StyleMatches(SkillInfo s, RunningStyle style)
        => s.Style is null || string.Equals(s.Style, style.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>A skill's style as a style key; a word that names no style is kept as it is.</summary>
    public static string StyleKeyOf(string style)
        => Enum.TryParse<RunningStyle>(style, ignoreCase: true, out var st)
            ? RaceSimulator.StyleKey(st) : style;
}
