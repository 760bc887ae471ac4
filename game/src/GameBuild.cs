using System;
using System.Reflection;

namespace TorsaTec.Game;

public static class GameBuild
{
    // The assembly's informational version: the version, optionally followed
    // by '+' and the commit it was built from. Empty when the build sets none.
    private static readonly string Info = typeof(GameBuild).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>
    /// Up to eight characters of the commit after the '+', or null when the build carries none.
    /// </summary>
    public static string? Commit { get; } = Read();

    /// <summary>
    /// The informational version without the commit part.
    /// </summary>
    public static string Version { get; } = Info.IndexOf('+') is var plus and >= 0 ? Info[..plus] : Info;

    private static string? Read()
    {
        var plus = Info.IndexOf('+');
        // The part after the '+' is cut to at most eight characters: "1.4.0+a1b2c3d4e5f6" gives
        // "a1b2c3d4". A '+' with nothing after it gives null, not an empty string.
        return plus >= 0 && Info.Length > plus + 1 ? Info[(plus + 1)..Math.Min(Info.Length, plus + 9)] : null;
    }
}
