using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Runtime overlay that renders terrain decorations (grass alternation,
/// rickets, lane dashes, etc.) produced by <see cref="TerrainLayer"/>.
///
/// Decorations live here rather than on the BackgroundTiles TileMapLayer
/// because they overlay existing tiles and are most cleanly expressed as
/// runtime CanvasItem draws. A TileMapLayer can only hold one tile per cell;
/// the grass layer needs two grass sets that alternate per column, and the
/// track layer needs floating rickets at arbitrary Y positions on a single
/// cell. Tile-set approaches would render but fight Godot's autotile
/// reference-frame rules.
/// </summary>
public partial class TerrainMarks : Node2D
{
    /// <summary>
    /// Plain field (not exported). TerrainLayer stays a non-Node RefCounted;
    /// no scene-time wiring needed.
    /// </summary>
    public TerrainLayer? Layer;

    /// <summary>
    /// Godot calls this only when the canvas item is redrawn, so changes in Layer appear only after
    /// QueueRedraw is called on this node.
    /// </summary>
    public override void _Draw()
    {
        // Layer must be assigned before the first draw; the null-forgiving operator only silences
        // the warning, so a null Layer throws here.
        Layer!.DrawMarks(this);
    }
}
