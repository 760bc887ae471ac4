using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A ring that follows the pointer, fuller while pressed. It never takes input - the control under
/// it does.
/// </summary>
public partial class CareerFinger : Control
{
    /// <summary>
    /// Whether the pointer is held; this decides how strong the drawn ring is.
    /// </summary>
    private bool _down;
    public override void _Ready()
    {
        // Ignoring the mouse lets presses reach the control beneath the ring.
        MouseFilter = MouseFilterEnum.Ignore;
        // Top level so the ring is placed in screen terms and is not clipped by its parent.
        TopLevel = true;
        Size = new Vector2(1, 1);
        // Hidden until the first move, so no ring sits at the origin before any input.
        Visible = false;
    }
    public void Move(Vector2 at)
    {
        Visible = true;
        Position = at;
        // The ring's look depends on state, so it is redrawn on every move.
        QueueRedraw();
    }
    public void Press(Vector2 at, bool down)
    {
        _down = down;
        Move(at);
    }
    public override void _Draw()
    {
        // The ring is larger on phones so it shows around a fingertip.
        float r = CareerTheme.Phone ? 34 : 22;
        DrawCircle(Vector2.Zero, r + 3, new Color(0.08f, 0.1f, 0.18f, _down ? 0.55f : 0.35f));
        DrawCircle(Vector2.Zero, r, new Color(1, 1, 1, _down ? 0.8f : 0.55f));
        if (_down) DrawCircle(Vector2.Zero, r * 0.45f, new Color(0.08f, 0.1f, 0.18f, 0.45f));
    }
}
