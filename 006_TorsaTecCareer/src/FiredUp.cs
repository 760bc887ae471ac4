using System;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// Saving Power and what got in its way, in the words the simulator put them in.
/// </summary>
public static class FiredUp
{
    private const string ItemMark = "item:";
    private const string AbilityMark = "ability:";

    /// <summary>
    /// The odds before the start, or null when the rules leave moves or skill
    /// triggers off.
    /// </summary>
    public static TorsaTec.Sim.FiredUpForecast? Of(ContentPack pack, RaceSetup setup, int entry = 0)
    {
        RaceRules rules = setup.EffectiveRules;
        // Odds only exist when both moves and skill triggers are on.
        return rules.Moves && rules.SkillTriggers ? RaceSimulator.FiredUpOdds(pack, setup, entry) : null;
    }

    public static bool IsHerb(ContentPack pack, string item)
        => RaceKit.Item(pack, item) is { Effect: ItemEffect.PowerHerb };

    /// <summary>Rounded like every other number on this screen.</summary>
    public static int Percent(int perMille) => (perMille + 5) / 10;

    public static bool Calmed(FiredUpForecast odds) => odds.CalmedBy is not null;

    public static string? Herb(FiredUpForecast odds)
    {
        string? by = odds.CalmedBy;
        // CalmedBy holds a marker prefix followed by a key. Only an item prefix yields the herb
        // key; any other prefix yields null.
        return by is not null && by.StartsWith(ItemMark, StringComparison.Ordinal)
            ? by[ItemMark.Length..] : null;
    }

    public static string? Ability(FiredUpForecast odds)
    {
        string? by = odds.CalmedBy;
        return by is not null && by.StartsWith(AbilityMark, StringComparison.Ordinal)
            ? by[AbilityMark.Length..] : null;
    }

    public static string? AbilityName(ContentPack pack, FiredUpForecast odds)
    {
        string? key = Ability(odds);
        return key is null ? null
            : pack.Species.SelectMany(s => s.Abilities).FirstOrDefault(a => a.Key == key)?.Name ?? key;
    }
}
