/*
 * Records for eggs, hatches and haul entries from a career run, plus a deterministic rare-shiny
 * roll; a haul entry takes its traits and turn from its catch, else its hatch.
 */
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record HatchRecord(int Turn, string Species, bool Shiny, string? Skill = null, bool AtEnd = false)
{
    /// <summary>
    /// Left out of JSON, so a deserialized record has default Traits.
    /// </summary>
    [JsonIgnore]
    public Traits Traits { get; init; }
}

public sealed record EggStatus(
    CareerEgg Egg, string Name, string ParentName, string SkillName, int Hint, int Steps, int Needed,
    HatchRecord Hatched)
{
    public bool IsHatched => Hatched != null;
    /// <summary>
    /// Example: Needed 10, Steps 7 gives 3; overshooting steps clamp to 0.
    /// </summary>
    public int ToGo => IsHatched ? 0 : Math.Max(0, Needed - Steps);
}

public sealed record EggHatch(
    string Species, string Name, bool Shiny,
    string Skill, string SkillName, int HintLevel, int Steps, string Text)
{
    public Traits Traits { get; init; }
}

public sealed record HaulPokemon(
    string Species, bool Shiny, EntryOrigin Origin, bool New = false,
    WildCatch? Catch = null, HatchRecord? Hatch = null, int Entry = 0)
{
    public Traits Traits => Catch?.Traits ?? Hatch?.Traits ?? Traits.Plain;
    public int Turn => Catch?.Turn ?? Hatch?.Turn ?? 0;
    public bool RareShiny { get; init; }
}

public static class RareShinies
{
    public static bool Roll(ulong seed, int turn, string species, int odds)
    {
        // Odds of 1, zero or below always succeed, which also avoids a modulo by zero.
        if (odds <= 1)
            return true;
        // A xor-then-multiply hash over each character makes the same seed, turn and species
        // always give the same result.
        ulong h = 14695981039346656037ul;
        string s = $"rare-shiny|{seed}|{turn}|{species}";
        foreach (char c in s)
        { h ^= c; h *= 1099511628211ul; }
        // The low 11 bits are dropped, and the roll succeeds on a zero remainder, so about one in
        // odds.
        return (h >> 11) % (ulong)odds == 0;
    }
}
