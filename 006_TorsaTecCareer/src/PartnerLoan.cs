namespace TorsaTec.Career;

/// <summary>
/// A friend's card riding along for a spell: whose it is, its stars, and
/// whether it is shiny. It rides alongside the card instead of inside it.
/// </summary>
public sealed record PartnerLoan(long Id, string Owner, int Stars = 1, bool Shiny = false);
