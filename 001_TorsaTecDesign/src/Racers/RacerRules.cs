using TorsaTec.Sim;

namespace TorsaTec.Design.Racers;

/// <summary>
/// The importer's reading of a species: its movement grades from its shape, types, weight and
/// base stats, its distance grades from its base stats, and its route from its types and abilities.
/// </summary>
public static class RacerRules
{
    /// <summary>A grade from a score of 0 (worst, G) to 7 (best, S).</summary>
    static Grade Of(double score) => (Grade)(7 - (int)Math.Clamp(Math.Round(score), 0, 7));

    public static MovementGrades DeriveGrades(string shape, string[] types, int weightHg, BaseStats b)
    {
        bool Is(string type) => types.Contains(type, StringComparer.OrdinalIgnoreCase);
        // Speed sets the ground grade; a heavy body climbs worse, a strong one better.
        double run = b.Speed / 20.0 + (shape == "legs" ? 1 : 0);
        double swim = (Is("water") ? 5 : 1) + (shape == "fish" ? 2 : 0);
        double fly = (Is("flying") ? 5 : 0) + (shape == "wings" ? 2 : 0);
        double climb = b.Attack / 30.0 + (Is("rock") || Is("bug") ? 2 : 0) - weightHg / 1000.0;
        return new MovementGrades(Of(run), Of(swim), Of(fly), Of(climb));
    }

    /// <summary>Speed against staying power: fast ones suit the short races, sturdy ones the long.</summary>
    public static DistanceGrades DeriveDistance(BaseStats b)
    {
        double lean = (b.Speed - (b.Hp + b.Defense) / 2.0) / 20.0;
        return new DistanceGrades(Of(4 + lean), Of(5 + lean / 2), Of(5 - lean / 2), Of(4 - lean));
    }

    /// <summary>Phase for a species the phase list names; air for a flier or one that floats by a
    /// standing ability; else ground.</summary>
    public static RouteType DeriveRoute(string[] types, IEnumerable<(string Key, bool Hidden)> abilities, bool phase) =>
        phase ? RouteType.Phase
        : types.Contains("flying", StringComparer.OrdinalIgnoreCase) || abilities.Any(a => !a.Hidden && a.Key == "levitate") ? RouteType.Air
        : RouteType.Ground;
}
