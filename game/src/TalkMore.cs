using Godot;

namespace TorsaTec.Game;

/// <summary>"More…" indicator — a downward triangle that blinks on and off.
/// Defaults to a 20×14 minimum size unless one was set.</summary>
public partial class TalkMore : Control
{
    /// <summary>
    /// Seconds since the control entered processing; only its remainder mod 1 matters, so it can
    /// grow without reset.
    /// </summary>
    private double _t;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // A zero size would leave the triangle with no area to draw in.
        if (CustomMinimumSize == Vector2.Zero) CustomMinimumSize = new Vector2(20, 14);
    }

    public override void _Process(double delta)
    {
        _t += delta;
        // Redraw every frame, since the blink phase changes with time even when nothing else does.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Blinks on a 1 s cycle: shown for the first 0.6 s, hidden for the rest.
        if (_t % 1.0 > 0.6) return;
        DrawColoredPolygon(new[]
        {
            new Vector2(0, 0), new Vector2(Size.X, 0), new Vector2(Size.X / 2, Size.Y),
        }, TalkLook.Ink);
    }
}
