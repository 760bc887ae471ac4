using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Career;

/// <summary>
/// A partner placed at a training facility, with its bond, hint and stat-lean data.
/// </summary>
public sealed record PartnerSpot(int Index, string Species, string Name,
    string Facility, int Bond, bool BondTraining, bool Hint, string? HintSkill = null, string? Nature = null)
{
    /// <summary>Per-stat flat lean, one entry for each of the five stats.</summary>
    public IReadOnlyList<int> Lean { get; init; } = new ValueList<int>(new int[5]);
    /// <summary>Bond-own-facility bonus.</summary>
    public int BondBonus { get; init; }
    /// <summary>Bond-own-facility "with-hint" bonus.</summary>
    public int BondBonusH { get; init; }
    /// <summary>Levels this friend grants when it has the hint.</summary>
    public int HintLevels { get; init; }
    /// <summary>True when any stat lean is non-zero.</summary>
    public bool Leans => Lean.Any(x => x != 0);
    /// <summary>The partner's training gain, in hundredths of a percent.</summary>
    public int Gain { get; init; }
    /// <summary>The species the partner knows about: its own.</summary>
    public string AboutKey => Species;
}
