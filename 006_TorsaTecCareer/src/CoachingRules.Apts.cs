/*
 * Names the twelve aptitudes a career tracks, in three groups of four: distances, routes and
 * racing styles. It converts them to and from the simulation's running styles, segment kinds and
 * distance classes, and reads a species' grade for each. IsRoute, IsDistance and IsStyle test
 * ranges of the enum values, so each group must stay contiguous and in this order. Shown prefers
 * catalogue text under "coaches.apt.<key>" and otherwise uses Name.
 */
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>One word for a thing that may be a distance, a ground, or a racing
/// style.</summary>
public enum Apt
{
    // Distances, shortest first.
    Sprint,
    Mile,
    Medium,
    Long,

    // Routes.
    Run,
    Swim,
    Fly,
    Climb,

    // Racing styles.
    Front,
    Pace,
    Late,
    End,
}

public static class Apts
{
    /// <summary>
    /// Lists every member in declaration order.
    /// </summary>
    public static readonly Apt[] All =
        { Apt.Sprint, Apt.Mile, Apt.Medium, Apt.Long, Apt.Run, Apt.Swim, Apt.Fly, Apt.Climb, Apt.Front, Apt.Pace, Apt.Late, Apt.End };

    public static readonly Apt[] Routes = { Apt.Run, Apt.Swim, Apt.Fly, Apt.Climb };
    public static readonly Apt[] Distances = { Apt.Sprint, Apt.Mile, Apt.Medium, Apt.Long };
    public static readonly Apt[] Styles = { Apt.Front, Apt.Pace, Apt.Late, Apt.End };

    /// <summary>The key the catalogue files this one under.</summary>
    public static string Key(this Apt a) => a.ToString().ToLowerInvariant();

    /// <summary>
    /// Only the racing styles get longer English names; for example, Apt.Mile stays "Mile".
    /// </summary>
    public static string Name(this Apt a) => a switch
    {
        Apt.Front => "Front Runner",
        Apt.Pace => "Pace Chaser",
        Apt.Late => "Late Surger",
        Apt.End => "End Closer",
        _ => a.ToString(),
    };

    /// <summary>
    /// Matching ignores case. IsDefined rejects numeric strings such as "42" that TryParse would
    /// otherwise accept, and null or unknown text gives null.
    /// </summary>
    public static Apt? Parse(string? key) =>
        key is not null && Enum.TryParse<Apt>(key, ignoreCase: true, out var a) && Enum.IsDefined(a) ? a : null;

    /// <summary>What an aptitude is called where it is said.</summary>
    public static string Shown(this Apt a) =>
        CareerText.Has("coaches.apt." + a.Key()) ? CareerText.Get("coaches.apt." + a.Key()) : a.Name();

    /// <summary>
    /// Relies on Run through Climb being adjacent values.
    /// </summary>
    public static bool IsRoute(this Apt a) => a >= Apt.Run && a <= Apt.Climb;

    /// <summary>
    /// True for Sprint through Long, which come first in the enum.
    /// </summary>
    public static bool IsDistance(this Apt a) => a <= Apt.Long;

    /// <summary>How a horse likes to run.</summary>
    public static bool IsStyle(this Apt a) => a >= Apt.Front;

    public static RunningStyle? StyleOf(Apt a) => a switch
    {
        Apt.Front => RunningStyle.FrontRunner,
        Apt.Pace => RunningStyle.PaceChaser,
        Apt.Late => RunningStyle.LateSurger,
        Apt.End => RunningStyle.EndCloser,
        _ => null,
    };

    /// <summary>
    /// Any style not listed, EndCloser included, maps to End.
    /// </summary>
    public static Apt Of(RunningStyle style) => style switch
    {
        RunningStyle.FrontRunner => Apt.Front,
        RunningStyle.PaceChaser => Apt.Pace,
        RunningStyle.LateSurger => Apt.Late,
        _ => Apt.End,
    };

    /// <summary>
    /// Any segment kind other than Swim, Fly or Climb counts as Run.
    /// </summary>
    public static Apt Of(SegmentKind kind) => kind switch
    {
        SegmentKind.Swim => Apt.Swim,
        SegmentKind.Fly => Apt.Fly,
        SegmentKind.Climb => Apt.Climb,
        _ => Apt.Run,
    };

    public static Apt Of(DistanceClass d) => d switch
    {
        DistanceClass.Sprint => Apt.Sprint,
        DistanceClass.Mile => Apt.Mile,
        DistanceClass.Medium => Apt.Medium,
        _ => Apt.Long,
    };

    /// <summary>
    /// Any aptitude other than the first three distances, including routes and styles, maps to
    /// Long.
    /// </summary>
    public static DistanceClass ClassOf(Apt a) => a switch
    {
        Apt.Sprint => DistanceClass.Sprint,
        Apt.Mile => DistanceClass.Mile,
        Apt.Medium => DistanceClass.Medium,
        _ => DistanceClass.Long,
    };

    /// <summary>What a course asks to be run on, and how far it is.</summary>
    public static Apt RouteOf(Course course) => Of(CareerField.AptitudeKind(course));
    public static Apt DistanceOf(Course course) => Of(course.DistanceClass);

    /// <summary>
    /// Racing styles have no species grade here and get G.
    /// </summary>
    public static Grade Of(Species s, Apt a) => a switch
    {
        Apt.Sprint => s.Distance.Sprint,
        Apt.Mile => s.Distance.Mile,
        Apt.Medium => s.Distance.Medium,
        Apt.Long => s.Distance.Long,
        Apt.Run => s.Grades.Run,
        Apt.Swim => s.Grades.Swim,
        Apt.Fly => s.Grades.Fly,
        Apt.Climb => s.Grades.Climb,
        _ => Grade.G,
    };
}
