using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Sim;

using Vals   = System.Collections.Generic.IReadOnlyDictionary<string, int>;


/// <summary>One stat's values for one Pokémon, its rank among all Pokémon, the lowest, middle and
/// highest values with the winner count, and the shared fact.</summary>
public sealed record StatRow(int Stat, int Value, int Rank, int Lowest, int Middle, int Highest, int Winner, StatFact Fact);


/// <summary>A verdict on one stat under its <paramref name="Key"/>: the <paramref name="Values"/> it
/// reads and its <paramref name="Text"/>.</summary>
public sealed record StatVerdict(string Key, int Stat, Vals Values, string Text);


/// <summary>Where ONE stat's distribution falls: the position <paramref name="At"/> and the
/// <paramref name="Place"/> under its <paramref name="Key"/>.</summary>
public sealed record StatMark(string Key, double At, int Place);
