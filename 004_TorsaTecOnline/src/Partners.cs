using System.Linq;

namespace TorsaTec.Online;

/// <summary>One lent partner, wrapped in a borrow code.</summary>
public sealed record PartnerCodeRequest(string Species);

/// <summary>The code made for a partner, with what a borrower will get.</summary>
public sealed record PartnerCodeInfo(string Code, string Species, int BondLevel, int Stars, string? Nature, int Lent);

/// <summary>A request to borrow the partner behind a code.</summary>
public sealed record PartnerBorrowRequest(string Code);

/// <summary>The partner a code lends, with its loan number and owner.</summary>
public sealed record PartnerLoanReply(long Loan, string Code, string Owner, string Species, int BondLevel, int Stars,
    string? Nature = null, bool Shiny = false);

public static class PartnerCodes
{
    public const string Prefix = "PA-";
    public const int Letters = 4;

    /// <summary>What you typed, as the code it means, or null: separators dropped, upper-cased,
    /// a leading "PA" accepted, then four letters A–Z or digits.</summary>
    public static string? Clean(string? typed)
    {
        if (typed == null) return null;
        string body = new(typed.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (body.Length == Letters + 2 && body.StartsWith(Prefix[..2], System.StringComparison.Ordinal)) body = body[2..];
        return body.Length == Letters && body.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9') ? Prefix + body : null;
    }
}
