using System.Globalization;

namespace TorsaTec.Design.Skins;

/// <summary>
/// Which racers a skin picture or a rule is about: a dex number, a variant,
/// shiny, or everyone.
/// </summary>
public readonly record struct SkinTarget(string Kind, string? Id = null)
{
    /// <summary>A racer by dex number.</summary>
    public static SkinTarget Racer(int dex) => new("racer", dex.ToString(CultureInfo.InvariantCulture));

    /// <summary>A variant by its key.</summary>
    public static SkinTarget Variant(string key) => new("variant", key);

    /// <summary>Every racer.</summary>
    public static readonly SkinTarget Everyone = new("all");

    /// <summary>Every shiny racer.</summary>
    public static readonly SkinTarget ShinyRacers = new("shiny");

    /// <summary>
    /// Only the kind is compared; the id plays no part.
    /// </summary>
    public bool IsEveryone => Kind == "all";
}
