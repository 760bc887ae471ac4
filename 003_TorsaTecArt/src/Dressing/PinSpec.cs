using System.Numerics;

namespace TorsaTec.Art.Dressing;

/// <summary>One hand-set piece of a recipe, declared as an entry of its <c>pins</c> list.</summary>
/// <param name="What">The key of the piece, one of <see cref="Pieces"/>.</param>
/// <param name="At">The place, along the road and back.</param>
public readonly record struct PinSpec(string What, Vector2 At)
{
    /// <summary>The pieces a pin can name.</summary>
    public static readonly IReadOnlyList<string> Pieces = ["tree"];
}
