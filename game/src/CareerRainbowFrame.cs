using Godot;

namespace TorsaTec.Game;

/// <summary>An animated rainbow ring around its own rect, which fills its parent. It
/// ignores the mouse, so what lies beneath keeps its clicks. <see cref="Glow"/> sets how
/// many faint outer copies pulse around the stroke.</summary>
public partial class CareerRainbowFrame : Control
{
    /// <summary>Corner radius of the ring.</summary>
    public float Radius = 12f;
    public float Width = 5f;
    public float Glow = 12f;
    private float _t;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Fills the parent, so Size tracks the parent and the ring follows any resize.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    public override void _Process(double delta)
    {
        // Time is frozen while hidden, so the drift picks up where it stopped.
        if (!IsVisibleInTree()) return;
        _t += (float)delta; // slow drift; the hue is position + phase
        QueueRedraw();
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        // A breathing glow: the outer copies swell and fade with a pulse, while the ring
        // itself stays at full strength.
        float pulse = 0.75f + 0.25f * Mathf.Sin(_t * 3.2f);
        // The stroke's inner edge lands 1.5 px outside the rect, so the ring does not cover the
        // content it frames.
        float margin = 1.5f + Width / 2f; // the stroke sits just outside the rect edge
        // Unlike DrawRing, this truncates rather than rounds up: a glow of 12 gives four copies
        // and a glow of 2 gives none.
        for (int i = (int)(Glow / 3f); i >= 1; i--)
        {
            // Each ring starts just past the stroke's outer edge and steps 3 px further out; with
            // a width of 5, the first sits at 8 px. DrawRing is called with no glow here, so each
            // of these is a single thin ring.
            float o = margin + Width / 2f + i * 3 - 1.5f;
            CareerRainbowLook.DrawRing(this, r.Grow(o), Radius + o, 3.4f, -_t * 0.35f, pulse * 0.70f / i);
        }
        CareerRainbowLook.DrawRing(this, r.Grow(margin), Radius + margin, Width, -_t * 0.35f);
    }
}
