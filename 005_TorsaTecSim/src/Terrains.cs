/*
 * Holds terrain data: a TerrainFile maps lowercase terrain names to TerrainInfo entries alongside
 * patch sizing values, and TerrainPatch records one placed terrain between two Fix points over a
 * tick range.
 */
using System.Collections.Generic;

namespace TorsaTec.Sim;

/// <summary>
/// The array members default to null rather than empty, so callers must null-check them.
/// </summary>
public sealed record TerrainInfo(
    string Name,
    string Type,
    int Speed = 0,
    int MoveBoost = 0,
    int Heal = 0,
    StatusCondition[] Blocks = null,
    MoveFamily[] BlockFamilies = null,
    string WeakenType = "",
    string[] WeakenMoves = null,
    int Weaken = 0,
    string Lay  = "",
    string Fade = "",
    string Zone = "");

public sealed record TerrainFile(
    string Source,
    int PatchLength,
    int PatchBehind,
    int PatchSeconds,
    Dictionary<string, TerrainInfo> Terrains)
{
    /// <summary>
    /// Gives null for Terrain.None or any unmatched key; keys must be lowercase enum names.
    /// </summary>
    public TerrainInfo For(Terrain t) =>
        t == Terrain.None
            ? null
            : Terrains.GetValueOrDefault(t.ToString().ToLowerInvariant());
}

public sealed record TerrainPatch(
    Terrain Kind,
    Fix     From,
    Fix     To,
    int     StartTick,
    int     EndTick,
    int     Owner,
    string  Move);
