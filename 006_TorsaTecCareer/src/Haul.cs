using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

/// <summary>An offer to retry a finished race: the race, the turn, the placing, whether it was missed and how many retries are left.</summary>
public sealed record RetryOffer(CalendarRace Race, int Turn, int Placing, bool Missed, int Left)
{
    /// <summary>
    /// Always "retry", whatever the offer holds.
    /// </summary>
    public string Choice => "retry";
}

/// <summary>Rules for hatching the season's haul of eggs.</summary>
public sealed record EggRules(
    int Sessions = 10,
    int Hint = 3,
    EggInherit? Inherit = null,
    int Box = 3)
{
    /// <summary>
    /// A null Inherit reads as None, so callers never need a null check.
    /// </summary>
    public EggInherit Inheritance => Inherit ?? EggInherit.None;
}

/// <summary>What a hatched Pokemon carries into the box; <see cref="None"/> carries nothing.</summary>
public sealed record EggInherit(
    int Nature = 0,
    int Everstone = 0,
    int? StarsBelow = null,
    int Hidden = 0)
{
    public static readonly EggInherit None = new(0, 0, null, 0);
}

/// <summary>Rules for a haul: the egg rules (defaults when unset), the per-ball bag limits and the item count.</summary>
public sealed record HaulRules(EggRules? Egg = null, Dictionary<string, int>? Bag = null, int Items = 0)
{
    /// <summary>
    /// A null Egg yields a fresh EggRules with default values on every read, never a shared
    /// instance.
    /// </summary>
    public EggRules Eggs => Egg ?? new EggRules();
    /// <summary>
    /// A ball missing from Bag, or a null Bag, gives a limit of zero rather than failing.
    /// </summary>
    public int BagMax(string ball) => Bag?.GetValueOrDefault(ball) ?? 0;
    public static readonly HaulRules None = new();
}
