using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>How a species gets its stars.</summary>
public sealed record StarRules(int Max = 1, int Start = 0, int Caps = 0, int[] BondTop = null, Dictionary<string, int[]> Odds = null)
{
    /// <summary>The odds for a key, never empty. It gives the key's own row where <c>Odds</c> has a non-empty one, and
    /// otherwise a single 100.</summary>
    public int[] OddsFor(string key) => Odds is not null && Odds.TryGetValue(key, out var v) && v.Length > 0 ? v : [100];
}
