/*
 * Maps each editable racer field onto a species record: reading it as an int, writing it back
 * through nested record copies, naming it for the overrides file, labelling it, formatting it and
 * bounding it. Grades and distances travel as Grade values cast to int, the route as a RouteType,
 * and stats as plain numbers. The enum's declaration order carries meaning, because range
 * comparisons on it decide grade versus stat and which overrides group a field belongs to.
 */
using System.Globalization;
using TorsaTec.Sim;

namespace TorsaTec.Design.Racers;

/// <summary>
/// Order matters: Run to Long are the grades, Route sits alone between them and the stats, and
/// Speed to Focus are the stats. IsGrade, IsStat and Group compare against these positions, so a
/// member added in the wrong place changes how fields are classed.
/// </summary>
public enum RacerField { Run, Swim, Fly, Climb, Sprint, Mile, Medium, Long, Route, Speed, Stamina, Power, Guts, Focus }

public static class RacerFields {
    public static readonly RacerField[] Movement = [RacerField.Run, RacerField.Swim, RacerField.Fly, RacerField.Climb];
    public static readonly RacerField[] Distance = [RacerField.Sprint, RacerField.Mile, RacerField.Medium, RacerField.Long];
    public static readonly RacerField[] Stats = [RacerField.Speed, RacerField.Stamina, RacerField.Power, RacerField.Guts, RacerField.Focus];

    /// <summary>
    /// Route fails both tests, so it is neither a grade nor a stat.
    /// </summary>
    public static bool IsGrade(RacerField f) => f <= RacerField.Long;
    public static bool IsStat(RacerField f) => f >= RacerField.Speed;

    /// <summary>The name the overrides file uses for this field inside its group
    /// (grades: run, swim, fly, climb; distance: sprint, mile, medium, long; route: just there;
    /// stats: speed, stamina, power, guts, focus).</summary>
    public static string Key(RacerField f) => f.ToString().ToLowerInvariant();
    /// <summary>
    /// Arms are tried in order, so the first takes Run to Climb and the second only Sprint to Long.
    /// Route gets null because the overrides file writes it at the top of the entry, outside any
    /// group.
    /// </summary>
    public static string? Group(RacerField f) => f switch {
        <= RacerField.Climb => "grades",
        <= RacerField.Long => "distance",
        RacerField.Route => null,
        _ => "stats",
    };
    /// <summary>
    /// The stats fall to the default arm and show their enum name, for example "Speed".
    /// </summary>
    public static string Label(RacerField f) => f switch {
        RacerField.Run => "Run", RacerField.Swim => "Swim", RacerField.Fly => "Fly", RacerField.Climb => "Climb",
        RacerField.Sprint => "Sprint", RacerField.Mile => "Mile", RacerField.Medium => "Medium", RacerField.Long => "Long",
        RacerField.Route => "Route",
        _ => f.ToString(),
    };
    /// <summary>How a value on this field is written: a grade by its letter, a route by its word,
    /// a stat as the plain number.</summary>
    public static string Show(RacerField f, int value) => IsGrade(f) ? ((Grade)value).ToString()
        : f == RacerField.Route ? ((RouteType)value).ToString().ToLowerInvariant()
        : value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Enum-valued fields come out as their underlying int, which the (Grade) or (RouteType) cast
    /// in With turns back into the same value.
    /// </summary>
    public static int Get(Species s, RacerField f) => f switch {
        RacerField.Run => (int)s.Grades.Run, RacerField.Swim => (int)s.Grades.Swim, RacerField.Fly => (int)s.Grades.Fly, RacerField.Climb => (int)s.Grades.Climb,
        RacerField.Sprint => (int)s.Distance.Sprint, RacerField.Mile => (int)s.Distance.Mile, RacerField.Medium => (int)s.Distance.Medium, RacerField.Long => (int)s.Distance.Long,
        RacerField.Route => (int)s.Route,
        RacerField.Speed => s.Stats.Speed, RacerField.Stamina => s.Stats.Stamina, RacerField.Power => s.Stats.Power, RacerField.Guts => s.Stats.Guts, _ => s.Stats.Focus,
    };

    /// <summary>
    /// Each arm copies the species and its nested group with one member replaced, leaving the input
    /// untouched, so Apply and Imported can fold several fields in turn.
    /// </summary>
    public static Species With(Species s, RacerField f, int v) => f switch {
        RacerField.Run => s with { Grades = s.Grades with { Run = (Grade)v } },
        RacerField.Swim => s with { Grades = s.Grades with { Swim = (Grade)v } },
        RacerField.Fly => s with { Grades = s.Grades with { Fly = (Grade)v } },
        RacerField.Climb => s with { Grades = s.Grades with { Climb = (Grade)v } },
        RacerField.Sprint => s with { Distance = s.Distance with { Sprint = (Grade)v } },
        RacerField.Mile => s with { Distance = s.Distance with { Mile = (Grade)v } },
        RacerField.Medium => s with { Distance = s.Distance with { Medium = (Grade)v } },
        RacerField.Long => s with { Distance = s.Distance with { Long = (Grade)v } },
        RacerField.Route => s with { Route = (RouteType)v },
        RacerField.Speed => s with { Stats = s.Stats with { Speed = v } },
        RacerField.Stamina => s with { Stats = s.Stats with { Stamina = v } },
        RacerField.Power => s with { Stats = s.Stats with { Power = v } },
        RacerField.Guts => s with { Stats = s.Stats with { Guts = v } },
        _ => s with { Stats = s.Stats with { Focus = v } },
    };

    /// <summary>What's allowed in the boxes: a grade S to G (0 to 7), a route 0 to 2,
    /// a stat 100 to 1200.</summary>
    public static (int Min, int Max) Range(RacerField f) => IsGrade(f) ? (0, 7) : f == RacerField.Route ? (0, 2) : (100, 1200);
}
