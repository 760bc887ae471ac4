using System;
using System.Linq;

namespace TorsaTec.Online;

/// <summary>Friend codes: the prefix "PD-" followed by four letters or
/// digits.</summary>
public static class FriendCodes
{
    /// <summary>The text every cleaned code starts with.</summary>
    public const string Prefix = "PD-";
    /// <summary>
    /// The number of letters or digits after the prefix, so a cleaned code is seven characters
    /// long. For example, " pd ab-12" cleans to "PD-AB12". A leading "PD" is dropped only when six
    /// letters or digits remain after separators are removed, so "pdab" becomes "PD-PDAB". Six
    /// letters or digits that do not start with "PD" give null.
    /// </summary>
    public const int Letters = 4;

    /// <summary>Brings a typed or pasted code into its standard form.
    /// Separators are dropped, letters are upper-cased, and a leading "PD"
    /// is accepted. Returns null when the rest is not four letters or
    /// digits.</summary>
    public static string Clean(string typed) =>
        typed == null ? null
        : new string(typed.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray())
            is { } raw && (raw.Length == 6 && raw.StartsWith("PD", StringComparison.Ordinal) ? raw[2..] : raw) is { } body
            && body.Length == 4 && body.All(part => (part >= 'A' && part <= 'Z') || (part >= '0' && part <= '9')) ? Prefix + body
            : null;
}

/// <summary>What the hub keeps of one friend code: the seed, the start,
/// the party and the course of the run behind it.</summary>
public sealed record FriendCodeInfo(string Code, ulong Seed, string Start, string Species, string[] Moves, string Style, string Course, DateTimeOffset Updated);

/// <summary>A request to race against the run behind a friend code.</summary>
public sealed record FriendRaceRequest(string Code, ulong Seed, string Start, string[] Moves, string Style);

/// <summary>One race against a known trainer, with both finishing
/// places.</summary>
public sealed record FriendRaceInfo(long Id, string Opponent, string Species,
    string OpponentSpecies, int Place, int OpponentPlace, string Margin,
    string Course, bool Maker, DateTimeOffset Run)
{
    /// <summary>Your finish beat theirs.</summary>
    public bool Won => Place < OpponentPlace;
}

/// <summary>What the hub answers a race request with.</summary>
public sealed record FriendRaceReply(FriendRaceInfo Race, string Setup, string Hash, int Yours);
