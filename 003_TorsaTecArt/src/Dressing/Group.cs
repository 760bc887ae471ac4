using System.Numerics;

namespace TorsaTec.Art.Dressing;

/// <summary>
/// Props gathered into a pond's banks or a heap of debris on scree, so the spread thickens where
/// they make sense instead of scattering over it: <c>What</c> is the key into
/// <see cref="DressingProps"/>.
/// </summary>
public sealed record Group(
    string What,
    GroupShape Shape,
    IReadOnlyList<Vector2> Points,
    Vector2 Size,
    int Rows = 1,
    int Count = 0);
