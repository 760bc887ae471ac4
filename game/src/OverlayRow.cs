using Godot;

namespace TorsaTec.Game;

/// One row of overlay tiles above the track surface, drawn from each segment's dungeon tileset
/// with its own lift and offset so the different rows braid rather than stacking.
public partial class OverlayRow : Node2D
{
    public TrackRenderer Track;
    public int Lane;

    public override void _Draw()
    {
        TrackGeometry g = Track.Geometry;
        for (int s = 0; s < g.Course.Segments.Length; s++)
        {
            DungeonTileset set = Track.Theme.Looks[s].Overlay;
            if (set is null) continue;
            Rect2 half = set.Region(TileKind.Wall, 1);
            half = new Rect2(half.Position, new Vector2(half.Size.X, 15));
            // Lane 0 sits 6 below the surface line, lane 1 at 30, lane 2 at 54.
            float lift = Lane * 24f + 6f;
            // Odd lanes shift left by 24, half of the 48-wide tile, so each tile's left part is
            // clipped at the segment start.
            float offset = (Lane % 2) * 48f / 2f;    // odd rows start half a tile along
            for (float x = g.StartX[s] - offset; x < g.StartX[s + 1]; x += 48f)
            {
                float from = Mathf.Max(x, g.StartX[s]);
                float to = Mathf.Min(x + 48f, g.StartX[s + 1]);
                // Slivers under one pixel after clipping at segment edges are skipped.
                if (to - from < 1f) continue;
                float ceiling = g.SurfaceY(from, right: true) + lift;
                // The source band is half the drawn width: a full 48 drawn span samples 24 texels,
                // drawing the region at double scale.
                Rect2 band = new Rect2(half.Position.X + (from - x) / 2f, half.Position.Y,
                    (to - from) / 2f, half.Size.Y);
                DrawTextureRectRegion(set.Texture, new Rect2(from, ceiling - 30, to - from, 30),
                    band);
            }
        }
    }
}
