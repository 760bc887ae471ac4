using Godot;
using TorsaTec.Design;

namespace TorsaTec.Game;

/// <summary>Drawn over the camp backdrop: a glowing halo and an
/// animated flame over the bonfire pit, and lazy white dots gliding
/// over the chosen path.</summary>
public partial class CampOverlay : Node2D
{
    public Vector2[] Path = null;
    private double _t = 0;
    public override void _Process(double delta)
    {
        _t += delta;
        QueueRedraw();
    }
    public override void _Draw()
    {
        Vector2 fire = CampLayout.ToScreen(CampLayout.Fire);

        // Warm halo — six stacked translucent circles with a soft, slow pulse.
        float glow = PixelCanvas.Step((float)_t);
        // Largest circle first, so the smaller ones stack on top and the centre builds up the most
        // alpha.
        for (int i = 6; i >= 1; i--)
            DrawCircle(fire - new Vector2(0, 10),
                26 * i * (0.97f + 0.03f * Mathf.Sin(glow * 6)),
                new Color(1f, 0.67f, 0.3f, 0.045f));

        // Flame in three stacked warm layers, flickering between two heights.
        float bob = Mathf.Floor(glow * 8) % 2;
        // Outer layers go taller when inner ones go shorter, which makes the flicker read as
        // motion rather than a uniform scale.
        DrawFlame(fire, 20, 40 + bob * 4, new Color("ff6a1a"));
        DrawFlame(fire, 13, 28 - bob * 3, new Color("ffb02e"));
        DrawFlame(fire, 6, 15 + bob * 2, new Color("fff1a0"));

        // The path: white dots with a drop shadow, stepped along each
        // segment of the plotted route.
        if (Path != null && Path.Length > 1)
        {
            float step = 18f;
            // Wrapping the offset into one step keeps every segment's first dot within 18 pixels
            // of its start, so the dots creep forward and the pattern repeats seamlessly each
            // step.
            float glide = glow * 30f % step; // glides along the path
            for (int i = 1; i < Path.Length; i++)
            {
                Vector2 a = Path[i - 1], b = Path[i];
                float len = a.DistanceTo(b);
                // A segment shorter than the offset draws no dots this frame; a zero-length
                // segment draws none at all, so d / len never divides by zero.
                for (float d = glide; d < len; d += step)
                {
                    Vector2 p = a.Lerp(b, d / len);
                    DrawCircle(p + new Vector2(0, 2), 5, new Color(0, 0, 0, 0.25f));
                    DrawCircle(p, 5, Colors.White);
                }
            }
        }
    }
    private void DrawFlame(Vector2 at, float w, float h, Color c)
    {
        var pts = new Vector2[12];
        for (int i = 0; i < 12; i++)
        {
            // Eleven divisions give twelve points from angle 0 to pi inclusive, so the outline
            // runs edge to edge with both ends at the base.
            float a = Mathf.Pi * i / 11;
            float s = Mathf.Sin(a);
            pts[i] = at + new Vector2(-Mathf.Cos(a) * w, -s * s * h - 4);
        }
        DrawColoredPolygon(pts, c);
    }
}
