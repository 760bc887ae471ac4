namespace TorsaTec.Art.Dressing;

using System.Numerics;

/// <summary>
/// Footprint of placed detail spots in (x,z), bucketed on a grid so "is there something here?" is
/// constant work regardless of how much has been placed.
/// </summary>
internal sealed class Spots
{
    private const float Cell = 4;

    private readonly Dictionary<(int, int), List<Vector2>> _cells = new();

    /// <summary>
    /// Floor rather than a cast so negative coordinates bucket correctly: x = -1 lands in cell -1,
    /// not 0.
    /// </summary>
    private static (int, int) Key(float x, float z)
        => ((int)MathF.Floor(x / Cell), (int)MathF.Floor(z / Cell));

    public void Add(Vector2 p)
    {
        var k = Key(p.X, p.Y);
        if (!_cells.TryGetValue(k, out var l)) _cells[k] = l = [];
        l.Add(p);
    }

    /// <summary>
    /// Strictly closer than sqrt(r2); a point exactly at that distance does not count.
    /// </summary>
    public bool Near(Vector2 p, float r2)
    {
        var (cx, cz) = Key(p.X, p.Y);
        // Cells to scan each way so every point within sqrt(r2) is covered, e.g. r2 = 25 gives
        // radius 5, 5/4 rounds up to reach 2, a 5x5 block of cells.
        int reach = (int)MathF.Ceiling(MathF.Sqrt(r2) / Cell);
        for (int x = cx - reach; x <= cx + reach; x++)
        for (int z = cz - reach; z <= cz + reach; z++)
        {
            if (!_cells.TryGetValue((x, z), out var l)) continue;
            foreach (var o in l)
                if (Vector2.DistanceSquared(p, o) < r2) return true;
        }
        return false;
    }
}
