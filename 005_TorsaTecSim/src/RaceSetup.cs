
namespace TorsaTec.Sim;

/// <summary>The complete immutable specification of one race — simulation input.</summary>
public sealed record RaceSetup(
    string CourseKey,
    ulong Seed,
    Weather Weather,
    RaceEntry[] Entries,
    /// <summary>The ruleset this race is played under. Null is the client default (same as absent).</summary>
    RaceRules? Rules = null
)
{
    /// <summary>Always a concrete answer — null and default are the same race everywhere below this line.</summary>
    public RaceRules EffectiveRules => Rules ?? RaceRules.Default;
}
