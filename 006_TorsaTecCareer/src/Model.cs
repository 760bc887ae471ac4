using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// One level of a facility's level table.
/// </summary>
/// <param name="Gains">Stat points trained per use.</param>
/// <param name="Energy">Energy spent per use.</param>
public sealed record FacilityLevel(StatBlock Gains, int Energy);

/// <summary>
/// A training facility: the trainable stat it targets, the stat value at which
/// run failure starts, the skill points taken per use, and its level table.
/// </summary>
/// <param name="Key">Stable identifier (JSON key).</param>
/// <param name="Name">Player-facing name.</param>
/// <param name="Stat">The trainable stat this trains and derives failure from.</param>
/// <param name="FailStart">
/// The trained stat at which the run-failure chance starts rising.
/// </param>
/// <param name="SkillPoints">Skill-point cost per use.</param>
/// <param name="Levels">Level table, indexed by the career's current level.</param>
public sealed record Facility(string Key, string Name, Stat Stat, int FailStart,
    int SkillPoints, FacilityLevel[] Levels)
{
    /// <summary>The backdrop its training stage shows; null for the plain training stage.</summary>
    public string? Arena { get; init; }
}

/// <summary>
/// How a new career's trainer is created: a base value plus a per-rank amount,
/// a random growth range, and a cap that rises per rank up to a maximum.
/// </summary>
public sealed record StartRules(int Base = 50, int PerRank = 125,
    int CapBase = 450, int CapPerRank = 850, int CapMax = 1200,
    int GrowthPerRank = 150, int GrowthMin = -10, int GrowthMax = 20);

/// <summary>
/// Run-failure parameters: the risk slope above the facility's threshold, the
/// cap on the risk, and the stat and mood lost on a failure.
/// </summary>
public sealed record FailureRules(int Slope = 180, int Max = 95, int StatLoss = 5, int MoodLoss = 1);

/// <summary>
/// Rest-stage parameters: possible energy outcomes and their weights.
/// </summary>
public sealed record RestRules(int[] Energy, int[] Weights);

/// <summary>
/// Picnic event: the energy gained and the chance of the bigger outcome.
/// </summary>
public sealed record PicnicRules(int Energy = 10, int BigChance = 25);

/// <summary>
/// The energy center: its name and the energy it restores.
/// </summary>
public sealed record CenterRules(string Name = "Pokemon Center", int Energy = 20);
