namespace TorsaTec.Art.Dressing;

/// <summary>
/// What is past the meadow's far edge: how much woodland, how many rocky shelves, how much scatter
/// a region runs. Zero of any of them is allowed: a grass country has no conifers or broadleaves at
/// all, not two fewer.
/// </summary>
public sealed record FarCountry
{
    /// <summary>
    /// Trees that belong to the woodland itself: lone prominent ones are scaled up by
    /// <see cref="Lone"/>. 0 means none.
    /// </summary>
    public float Woods { get; init; } = 2;

    /// <summary>
    /// Scale-up for lone woodland trees, as described on Woods.
    /// </summary>
    public float Lone { get; init; }
    public float Pines { get; init; }
    /// <summary>
    /// Default 5.5 applies when a region gives no size.
    /// </summary>
    public float Size { get; init; } = 5.5f;

    /// <summary>
    /// Rocky shelves default to 0.12; set 0 for none.
    /// </summary>
    public float Rocks { get; init; } = 0.12f;
    public float Bushes { get; init; }

    /// <summary>Flat around what is planted, or null for a sea: a wave has no edge to meet.</summary>
    public float? Shore { get; init; }

    /// <summary>Lava runs down through the scatter of a mountain and its foot.</summary>
    public bool LavaRivers { get; init; }
}
