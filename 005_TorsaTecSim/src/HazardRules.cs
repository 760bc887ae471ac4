namespace TorsaTec.Sim;

/// <summary>
/// The hazards that take a different horse: each hazard is passed at full speed by the
/// typings listed for it.
/// </summary>
public static class HazardRules
{
    /// <summary>True if <paramref name="s"/> passes through <paramref name="h"/> at full
    /// speed. Fliers pass most hazards, but not sand or embers.</summary>
    public static bool Ignores(Species s, Hazard h, bool countAir = true)
    {
        // Turning countAir off makes a flier meet every hazard by its types alone.
        var air = countAir && s.Route == RouteType.Air;
        return h switch
        {
            Hazard.Sand => Has(s, "rock") || Has(s, "ground") || Has(s, "steel"),
            Hazard.Ice => air || Has(s, "ice"),
            Hazard.Mud => air || Has(s, "ground") || Has(s, "water"),
            Hazard.TallGrass => air || Has(s, "grass") || Has(s, "bug"),
            Hazard.Embers => Has(s, "fire"),
            Hazard.ToxicMarsh => air || Has(s, "poison") || Has(s, "steel"),
            _ => true,
        };
    }

    /// <summary>
    /// Type names match exactly, case included, so "Rock" is not "rock".
    /// </summary>
    static bool Has(Species s, string type) => Array.IndexOf(s.Types, type) >= 0;
}
