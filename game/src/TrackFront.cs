using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The track's near edge, drawn over the racers: the front rail along every railed stretch, at the foot
/// of the band, so a runner on the near lane passes behind it. Under the 3D props the rails stand in 3D
/// and nothing is drawn here.
/// </summary>
public partial class TrackFront : Node2D
{
    public TrackRenderer Track;

    private static readonly Color Rail = new("f7fafc"), Shadow = new(0, 0, 0, 0.3f);

    public override void _Draw()
    {
        var g = Track?.Geometry;
        var theme = Track?.Theme;
        if (g == null || theme == null || TrackRenderer.Props3d) return;
        for (int i = 0; i < g.Course.Segments.Length && i < theme.Looks.Length; i++)
        {
            if (!theme.Looks[i].Rails) continue;
            float x0 = g.StartX[i], x1 = g.StartX[i + 1];
            for (float x = x0; x <= x1; x += TrackRenderer.Tile)
            {
                float y = g.SurfaceY(x, false) + TrackRenderer.BandBottom;
                DrawRect(new Rect2(x - 2, y - 22, 5, 24), Rail);
                DrawRect(new Rect2(x + 3, y - 20, 2, 22), Shadow);
            }
            var line = new List<Vector2>();
            for (float x = x0; x <= x1; x += 24)
                line.Add(new Vector2(x, g.SurfaceY(x, false) + TrackRenderer.BandBottom - 22));
            if (line.Count < 2) continue;
            DrawPolyline(line.ToArray(), Rail, 5);
            DrawPolyline(line.Select(p => p + new Vector2(0, 4)).ToArray(), Shadow, 2);
        }
    }
}
