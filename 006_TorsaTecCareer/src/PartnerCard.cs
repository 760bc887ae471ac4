using System.Text.Json.Serialization;

namespace TorsaTec.Career;

/// <summary>A partner card and its bond level, with an optional nature.</summary>
public sealed record PartnerCard(string Species, int BondLevel = 1, string? Nature = null)
{
    /// <summary>Species:BondLevel[:Nature].</summary>
    public override string ToString() => Nature is null ? $"{Species}:{BondLevel}" : $"{Species}:{BondLevel}:{Nature}";

    /// <summary>Species[:BondLevel[:Nature]]; bondLevel applies when the level is missing.</summary>
    public static PartnerCard Parse(string s, int bondLevel = 1)
    {
        // The limit of 3 keeps any further colons inside the nature text.
        string[] p = s.Split(':', 3);
        // An empty level field, as in "x::n", falls back to bondLevel; a non-numeric one throws
        // from int.Parse.
        return new PartnerCard(p[0], p.Length > 1 && p[1].Length > 0 ? int.Parse(p[1]) : bondLevel, p.Length > 2 && p[2].Length > 0 ? p[2] : null);
    }

    /// <summary>A partner lent for this career.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PartnerLoan? Loan { get; init; }
}
