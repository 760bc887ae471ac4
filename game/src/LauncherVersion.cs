namespace TorsaTec.Game;

/// <summary>One version's changes, as the launcher's feed and this build's own notes give them.
/// Kinds, when given, holds one kind ("new", "better", "fixed") per line, read by the same index.</summary>
public sealed record LauncherVersion(string Version, DateOnly? Date, IReadOnlyList<string> Lines, IReadOnlyList<string> Kinds)
{
    /// <summary>The order the kinds are printed in.</summary>
    public static readonly string[] KindOrder = ["new", "better", "fixed"];

    /// <summary>Printed a kind at a time only when every line has its kind.</summary>
    public bool Sorted => Lines.Count > 0 && Kinds.Count == Lines.Count;
}
