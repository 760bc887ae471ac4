/*
 * Describes wild encounters: weighted entries with level ranges and optional times, grouped per
 * region under facility names, with an optional camp list.
 */
namespace TorsaTec.Career;

using System.Collections.Generic;

/// <summary>A weighted wild encounter.</summary>
public sealed record WildEntry(
    string Species,
    int Weight,
    string Rarity,
    int Min,
    int Max,
    int[]? Times = null)
{
    /// <summary>
    /// Times is compared by content rather than by array reference; both null counts as equal, one
    /// null does not.
    /// </summary>
    public bool Equals(WildEntry? other) =>
        other is not null
        && Species == other.Species
        && Weight == other.Weight
        && Rarity == other.Rarity
        && Min == other.Min
        && Max == other.Max
        && (Times == null
            ? other.Times == null
            : other.Times != null && Times.AsSpan().SequenceEqual(other.Times));

    /// <summary>
    /// Only the length of Times (−1 when null) enters the hash, so entries with equal contents hash
    /// alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Species, Weight, Rarity, Min, Max, Times?.Length ?? -1);
}

/// <summary>A regional wild-encounter pool; <c>For</c> looks up a facility's
/// encounters.</summary>
public sealed record WildRegion(
    string Name,
    string[] Games,
    Dictionary<string, string[]> Places,
    Dictionary<string, WildEntry[]> Facilities,
    WildEntry[]? Camp = null,
    string[]? CampPlaces = null)
{
    /// <summary>
    /// An unknown facility gives an empty array, never null.
    /// </summary>
    public WildEntry[] For(string facility) =>
        Facilities.TryGetValue(facility, out var l) ? l : [];

    public WildEntry[] CampList => Camp ?? [];
}
