namespace TorsaTec.Design.Skins;

/// <summary>
/// A skin the gallery fences off until the player has earned it — its <see cref="Goal"/>
/// reached to <see cref="Tier"/>.
/// </summary>
public sealed record SkinUnlock(string Kind, string Text, SkinGoal? Goal = null)
{
    /// <summary>The tier the skin unlocks at.</summary>
    public int Tier { get; init; }

    /// <summary>The same skin on a fresh goal line — the gallery's career overlay.</summary>
    public SkinUnlock For(int[]? line) => this with { Goal = Goal is { } g ? g with { Line = line } : null };
}
