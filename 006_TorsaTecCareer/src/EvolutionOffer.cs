/*
 * Immutable record pairing the Caps and Growth lists with alternatives to use if the change is
 * cancelled, plus source and target names.
 */
using System.Collections.Generic;
using TorsaTec.Sim;

namespace TorsaTec.Career
{
    /// <summary>
    /// Record equality compares list fields by reference rather than by contents; the last three
    /// parameters default to null.
    /// </summary>
    public sealed record EvolutionOffer(
        int Turn,
        string From,
        string FromName,
        string To,
        string ToName,
        int Level,
        string Why,
        IReadOnlyList<int> Caps,
        IReadOnlyList<int> Growth,
        IReadOnlyList<int> CapsIfCancelled,
        IReadOnlyList<int> GrowthIfCancelled,
        string Cancel,
        StatBlock? Jump = null,
        string? Item = null,
        string? Everstone = null);
}
