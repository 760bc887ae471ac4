using Godot;
using System.Linq;

namespace TorsaTec.Game.Designer;

/// <summary>
/// A big cursor, and a ripple where a click lands, drawn for the demo recording.
/// </summary>
public partial class DemoCursor : Control
{
    /// <summary>
    /// The ripple lasts 0.45 seconds; Ripple() restarts it at zero even mid-ripple.
    /// </summary>
    private double _ripple = -1;     // seconds into the current ripple; negative = none

    /// <summary>
    /// Ignoring the mouse keeps the overlay from taking clicks meant for the controls underneath.
    /// </summary>
    public DemoCursor() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>A ripple where the "click" lands.</summary>
    public void Ripple() => _ripple = 0;

    public override void _Process(double delta)
    {
        // With no ripple running, no redraw is queued, so the arrow is drawn once and stays put.
        if (_ripple < 0) return;
        _ripple += delta;
        if (_ripple > 0.45) _ripple = -1;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_ripple >= 0)
        {
            // Fraction of the ripple done, 0 to 1: at 0.225 s f is 0.5, giving radius 23 and a
            // fill alpha of about 0.23.
            var f = (float)(_ripple / 0.45);
            DrawCircle(Vector2.Zero, 10 + 26 * f, DesignerTheme.Accent with { A = 0.45f * (1 - f) });
            DrawArc(Vector2.Zero, 10 + 26 * f, 0, Mathf.Tau, 40,
                DesignerTheme.Accent with { A = 1 - f }, 3, true);
        }
        Vector2[] arrow =
        {
            new(0, 0), new(0, 30), new(8, 23), new(13.5f, 35), new(19, 32.5f),
            new(13.5f, 21), new(23, 21),
        };
        // Shadow first, offset 2 px down and right, so the white arrow and its outline paint over
        // it.
        DrawColoredPolygon(arrow.Select(v => v + new Vector2(2, 2)).ToArray(), new Color(0, 0, 0, 0.25f));
        DrawColoredPolygon(arrow, Colors.White);
        // The first point is appended so the outline closes back at the tip.
        DrawPolyline(arrow.Append(arrow[0]).ToArray(), DesignerTheme.Ink, 2.2f, true);
    }
}
