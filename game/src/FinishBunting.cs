using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The bunting strung over the finish: a sagging line of pennants from post to post across the line,
/// fluttering, drawn only while the finish is on screen. Where a 3D finish gate stands, its gap
/// (<see cref="Clear"/>) is left free of pennants.
/// </summary>
public partial class FinishBunting : Node2D
{
    public TrackRenderer Track;

    /// <summary>The span of course x, in pixels, the finish gate keeps clear; null when there is none.</summary>
    public static (float From, float To)? Clear;

    /// <summary>How far either side of the line the bunting reaches, and how high it hangs over the band.</summary>
    private const float Reach = 84f, High = 118f, Sag = 16f, Pennant = 12f;

    private static readonly Color[] Colours = { new("e53e3e"), new("f6e05e"), new("3182ce"), new("f7fafc"), new("38a169") };
    private static readonly Color Cord = new("2d3748");

    private double _time;
    private bool _shown;

    /// <summary>Called every frame with the visible span of the course.</summary>
    public void Show(double time, float left, float right)
    {
        var g = Track?.Geometry;
        bool shown = g != null && g.TotalX + Reach > left && g.TotalX - Reach < right;
        if (!shown && !_shown) return;
        _shown = shown;
        _time = time;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var g = Track?.Geometry;
        if (!_shown || g == null) return;
        float t = PixelCanvas.Step((float)_time);
        float x0 = g.TotalX - Reach, x1 = g.TotalX + Reach;
        float top = g.SurfaceY(g.TotalX, false) + TrackRenderer.BandTop - High;
        Vector2 At(float x)
        {
            float k = (x - x0) / (x1 - x0);
            return new Vector2(x, top + Sag * 4f * k * (1f - k));
        }
        var cord = new Vector2[17];
        for (int i = 0; i < cord.Length; i++) cord[i] = At(Mathf.Lerp(x0, x1, i / 16f));
        DrawPolyline(cord, Cord, 2);
        int n = 0;
        for (float x = x0 + Pennant; x < x1 - Pennant / 2; x += Pennant * 1.5f, n++)
        {
            if (Clear is var (from, to) && x > from && x < to) continue;
            var a = At(x - Pennant / 2);
            var b = At(x + Pennant / 2);
            // Each pennant's tip swings on its own phase in the wind.
            var tip = At(x) + new Vector2(2.5f * Mathf.Sin(t * 6f + n * 1.7f), Pennant * 1.3f);
            DrawColoredPolygon(new[] { a.Floor(), b.Floor(), tip.Floor() }, Colours[n % Colours.Length]);
        }
    }
}
