/*
 * Draws a padlock scaled to the control's size: a filled body over the lower 55%, a half-ring
 * shackle centred on the body's top edge, and a keyhole dot.
 */
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

// The hand-drawn padlock beside a locked tile's name: no blank
// square, and the same padlock for every locked reward.
public partial class CareerLockIcon : Control
{
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        Color ink = CareerTheme.Muted;
        float w = Size.X, h = Size.Y;
        var body = new Rect2(1, h * 0.45f, w - 2, h * 0.55f - 1);
        DrawRect(body, ink, true, -1, false);
        // The shackle's stroke width is outer minus inner; a 20-wide icon gives outer 5.76, inner
        // 3.6, stroke 2.16.
        float outer = (w - 2) * 0.32f, inner = outer * 0.625f;
        Vector2 c = new(w / 2, h * 0.45f);
        DrawArc(c, outer, Mathf.Pi, Mathf.Pi * 2, 16, ink, outer - inner, true);
        // One-pixel stubs at each end of the arc join the shackle to the body.
        DrawLine(c + new Vector2(-outer, 0), c + new Vector2(-outer, 1), ink, outer - inner, false);
        DrawLine(c + new Vector2(outer, 0), c + new Vector2(outer, 1), ink, outer - inner, false);
        DrawCircle(new Vector2(w / 2, h * 0.7f), 2, CareerTheme.Skin.Light ? Colors.White : CareerTheme.Inset);
    }
}
