using System.Numerics;
using System.Text.Json;

namespace TorsaTec.Art.Dressing;

/// <summary>Scenery a recipe's look wants bunched together, such as trees in a line or grass in a patch. Groups are
/// read from a <c>groups</c> list of entries like <c>{ "trees": "line", "along": [[5,-30],[25,-30]], "rows": 1 }</c>
/// or <c>{ "trees": "clump", "at": [15,-30], "size": 5, "count": 6 }</c>.</summary>
/// <param name="What">The kind of scenery ("trees" or "grass").</param>
/// <param name="Shape">The shape of the group.</param>
/// <param name="Points">The points of a line, or the single place of a clump or patch.</param>
/// <param name="Size">The spread of a clump or the size of a patch; unused by a line.</param>
/// <param name="Rows">How many rows deep a line is; one for the other shapes.</param>
/// <param name="Count">How many pieces a clump or patch holds; zero for a line.</param>
public sealed record GroupSpec(string What, GroupShape Shape, IReadOnlyList<Vector2> Points,
    Vector2 Size, int Rows = 1, int Count = 0)
{
    /// <summary>The shapes each kind of scenery can be bunched in: trees in a line or a clump, grass in a
    /// patch.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Shapes =
        new Dictionary<string, IReadOnlyList<string>> { ["trees"] = ["line", "clump"], ["grass"] = ["patch"] };
}
