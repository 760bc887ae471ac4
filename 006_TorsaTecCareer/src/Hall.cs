/*
 * Positional records for partner, missed-race, win, cup and title entries; titles also expose a
 * paid list that always has five slots.
 */
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

public sealed record HallPartner(string Species, int Bond, int? After = null, string? Nature = null);
public sealed record HallMiss(int Place, string Name, CalendarRace Race, int Need);
public sealed record HallWin(int Turn, string Race, string Name, string Tier);
public sealed record HallCup(int Turn, string Race, string Name, string Species);
public sealed record HallTitle(string Key, string Name, int[] Paid = null!)
{
    /// <summary>
    /// A null Paid, or one of any other length, gives a new zero-filled array of five. JsonIgnore
    /// keeps this derived view out of serialized JSON.
    /// </summary>
    [JsonIgnore] public int[] PaidList => Paid is { Length: 5 } ? Paid : new int[5];
}
