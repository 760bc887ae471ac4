using System.Linq;

namespace TorsaTec.Online;

/// <summary>One lent racer, wrapped in a borrow code.</summary>
public sealed record CoachCodeRequest(
    ulong Seed,
    string Racer,
    string Stat,
    string? Aptitude = null,
    string? Favourite = null);

/// <summary>What a borrower gets back when their code turns up.</summary>
public sealed record CoachCodeInfo(string Code, ulong Seed, string Racer, string Card, int Lent);

/// <summary>A request to borrow the racer behind a code.</summary>
public sealed record CoachBorrowRequest(string Code);

/// <summary>One finished loan, seen from one side.</summary>
public sealed record CoachLoanReply(long Loan, string Code, string Owner, string Card);


public static class CoachCodes
{
	public const string Prefix = "CO-";
	public const int Letters = 4;

	/// <summary>What you typed, as the code it means, or null.</summary>
	public static string? Clean(string? typed)
	{
		if (typed == null) return null;
		// Only letters and digits are kept, upper-cased, so spaces and dashes anywhere are
		// dropped.
		string body = new([.. typed.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);
		// Six characters starting with "CO" is read as a code typed with its prefix, so "co-ab12"
		// and "COAB12" both become "CO-AB12". The dash is already gone by this point.
		if (body.Length == 6 && body.StartsWith(CoachCodes.Prefix[..2], System.StringComparison.Ordinal))
		{ body = body[CoachCodes.Prefix[..2].Length..]; }
		// The letter test is needed because char.IsLetterOrDigit also accepts accented and
		// non-Latin letters. Any body other than four A–Z or 0–9 characters gives null.
		return body.Length == CoachCodes.Letters && body.All(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
			? CoachCodes.Prefix + body : null;
	}

	/// <summary>The key the game saves under: the racer's seed and the racer.</summary>
	public static string Key(ulong seed, string racer) => $"{seed}/{racer}";
}
