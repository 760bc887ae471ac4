namespace TorsaTec.Game;

using TorsaTec.Art.Dressing;

/// <summary>
/// What a segment looks like, as data.
/// </summary>
public sealed partial record SegmentLook(DungeonTileset Floor, DungeonTileset Secondary,
    float Cover, DungeonTileset Walls, DungeonTileset Overlay, bool Rails,
    string Top = "ledge", string Set = null, string Wild = null, bool Vista = false,
    string Fx = null, StretchDress Dress = null)
{
    /// <summary>The colour the segment's ground throws up as dust: its floor's tone.</summary>
    public Godot.Color Dust => Floor.FloorTone;
}
