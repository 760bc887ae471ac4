using System;
using System.Linq;

namespace TorsaTec.Sim;

// One signature special as loaded from JSON.

/// <summary>Signature Spurt: the team races ahead, held to Cap with the projected margin Margin.</summary>
public sealed record SignatureSpurt(int Cap = 100, int Margin = 0);

/// <summary>Signature Shield: up to Count (0 = all) companions join the protected cohort;
/// From trades to Of, Hard marks a hard shield, Breaks and Regrow name the sticky modes,
/// and Study is the mode's count.</summary>
public sealed record SignatureShield(string Of = null, int Count = 0, string From = null,
                                     bool? Hard = null, string Breaks = null, string Regrow = null,
                                     int Study = 0);

/// <summary>
/// Parse accepts names case-insensitively; an unknown name throws FormatException listing every
/// kind name after the first, plus all.
/// </summary>
public static class SignatureKindNames
{
    /// <summary>A comma-separated <c>--stats</c> spec ("spurt,shield"), as the names
    /// <see cref="SignatureKinds"/> spells, plus <c>all</c> = the <see cref="SignatureKinds.Moments"/>
    /// kinds. Anything else is an error.</summary>
    public static SignatureKinds Parse(string text)
    {
        // Kinds are OR-ed together, so repeating a name is harmless; "all" unions the Moments
        // kinds with any others listed.
        var kinds = SignatureKinds.None;
        // A null spec is treated as empty, and blank or whitespace-only entries are dropped, so
        // null, "" or ",," all yield None rather than an error.
        foreach (var name in (text ?? "").Split(',', StringSplitOptions.TrimEntries
                                                    | StringSplitOptions.RemoveEmptyEntries))
            kinds |= name.Equals("all", StringComparison.OrdinalIgnoreCase)
                ? SignatureKinds.Moments
                : Enum.TryParse(name, true, out SignatureKinds one)
                    ? one
                    : throw new FormatException($"Unknown signature kind '{name}' (one of "
                        + string.Join(", ", Enum.GetNames<SignatureKinds>().Skip(1)) + ", all)");
        // Returns None when the spec names nothing.
        return kinds;
    }
}

/// <summary>A SignatureData JSON file: the source, the per-move signatures, and
/// TypeDefaults, the per-type defaults used when a move's special isn't known.</summary>
public sealed record SignatureFile(string Source, SignatureInfo[] Signatures,
                                   SignatureInfo[] TypeDefaults = null);
