/*
 * Declares positional records of settings whose parameters all have defaults, so each can be built
 * with no arguments, plus two string catalogues whose All arrays collect their constants.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TorsaTec.Sim;

public sealed record SignatureChase(bool Line = false, int Keep = 0, bool Only = false);

public static class SignatureLock
{
    public const string Passer = "passer";
    /// <summary>
    /// All lists each constant of the class, so a new constant must also be added here to be seen
    /// by code that walks All.
    /// </summary>
    public static readonly string[] All = { Passer };
}

public static class SignatureImmune
{
    public const string Daze = "daze";
    public const string Push = "push";
    public const string Unsettle = "unsettle";
    public static readonly string[] All = { Daze, Push, Unsettle };
}

public sealed record SignatureReact(int Gap = 0, int Spurt = 0);

/// <summary>
/// Hold is nullable, so an unset value stays distinct from an explicit false.
/// </summary>
public sealed record SignatureDuel(bool? Hold = null, int Cost = 0);

public sealed record SignatureStumble(int Every = 0, int Tenths = 10);

public sealed record SignatureGrab(int Lanes = 0, int Seek = 0, int Taste = 0);

public sealed record SignatureJump(int Past = 0, bool End = false, int? Metres = null, string Lane = null);

/// <summary>
/// Of and As default to null rather than empty, so readers must check for null.
/// </summary>
public sealed record SignatureGrades(int Shift = 0, string[] Of = null, Dictionary<string, string> As = null);

public sealed record SignatureHold(int Metres = 3);

public sealed record SignatureCopy(bool Grades = false, bool Style = false, string Of = null);
