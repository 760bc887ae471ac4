/*
 * Defines the fixed grade names, grouped into route, distance and style families, with lookups
 * from a name to its family. Also declares immutable option records whose unset members fall back
 * to the defaults in their constructors.
 */
namespace TorsaTec.Sim;

using System;
using System.Linq;

public static class GradeNames
{
    public static readonly string[] Route = ["run", "swim", "fly", "climb"];
    public static readonly string[] Distance = ["sprint", "mile", "medium", "long"];
    public static readonly string[] Style = ["front", "pace", "late", "end"];
    /// <summary>
    /// Collection spreads keep source order, so All holds the four route names, then the four
    /// distance names, then the four style names (twelve in all). Default leaves out the style
    /// family (eight names).
    /// </summary>
    public static readonly string[] All = [.. Route, .. Distance, .. Style];
    public static readonly string[] Default = [.. Route, .. Distance];

    /// <summary>
    /// Matching is exact and case-sensitive, so "late" gives "style" but "Late" gives null. The
    /// twelve names are all distinct, so the order of the checks never changes the result.
    /// </summary>
    public static string? FamilyOf(string name) =>
        Route.Contains(name) ? "route" :
        Distance.Contains(name) ? "distance" :
        Style.Contains(name) ? "style" : null;

    /// <summary>Whether a name is a route or distance grade, never a style.</summary>
    public static bool MovementOrDistance(string name) => FamilyOf(name) is "route" or "distance";
}

public sealed record SignatureRivals(string[]? Only = null, string[]? Skip = null, string[]? Double = null);
public sealed record SignatureSap(int Now = 0, int Burn = 0, int Seconds = 0, string? By = null, bool Steal = false);
public sealed record SignatureDrafted(int Slow = 0, int Drain = 0);
/// <summary>
/// Hard is a nullable bool, so leaving it unset (null) can be told apart from an explicit false.
/// </summary>
public sealed record SignatureBumped(int Slow = 100, int Push = 100, string? From = null, bool? Hard = null);
public sealed record SignatureBumps(int Slow = 100, int Push = 100);
public sealed record SignatureLanes(int Shift = 100, int Gap = 100, int Box = 100, bool Inside = false, int Look = 100, int Slip = 0);
public sealed record SignaturePush(int Lanes = 0, string Way = "away", int Hold = 0, int Seconds = 0);
