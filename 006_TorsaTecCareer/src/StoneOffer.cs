/*
 * Immutable record pairing current and resulting stat lists for one item.
 */
using System.Collections.Generic;
using TorsaTec.Sim;

namespace TorsaTec.Career
{
    /// <summary>
    /// Unlike EvolutionOffer, Jump is required, and Use is nullable but has no default.
    /// </summary>
    public sealed record StoneOffer(
        string Item,
        string Name,
        string From,
        string FromName,
        string To,
        string ToName,
        IReadOnlyList<int> Caps,
        IReadOnlyList<int> Growth,
        IReadOnlyList<int> CapsNow,
        IReadOnlyList<int> GrowthNow,
        StatBlock Jump,
        string? Use);
}
