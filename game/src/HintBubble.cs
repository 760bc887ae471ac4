using Godot;

namespace TorsaTec.Game;

/// <summary>A red "!" over a toolbar emblem, bobbing gently — the camp guide's page hint,
/// memoized by torsatec-game-ux.md v40.0.0: for the player's first few passes over the run
/// controls page with camp running as it is by default, the cursor flies to each emblem in
/// turn so the pointing has something to point at. The screen decides when and how long;
/// this node only bobs and contributes its Reach to the hit test, so every Control underneath
/// it earns the same focus burst and pill a real pointer would give it.</summary>
public partial class HintBubble : Control
{
    /// <summary>The patch of screen the bubble's pointer covers — generous like the real nav
    /// arrow's Reach.</summary>
    public Rect2 Reach => new(Position - new Vector2(17f, 21f), new Vector2(34f, 38f));

    private double _t;

    /// <summary>
    /// Ignores the mouse, so real pointer input reaches the emblem underneath.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>
    /// Redraws every frame because the bob depends on elapsed time.
    /// </summary>
    public override void _Process(double delta) { _t += delta; QueueRedraw(); }

    public override void _Draw()
    {
        // the robotic renderer: the same red "!" Discs and 4px-snapped bob, no font
        if (PixelCanvas.On)
        {
            var pp = CampPixels.Pen(this);
            // The absolute sine runs from 0 to 1; doubled and rounded it gives 0, 1 or 2, and
            // times -2 that is an offset of 0, -2 or -4 px. The bob only rises.
            float bob = -2f * Mathf.Round(2f * Mathf.Abs(Mathf.Sin(PixelCanvas.Step((float)_t) * 3f)));
            var center = new Vector2(0f, bob);
            pp.Disc(center, 17f, Colors.White);
            pp.Disc(center, 14f, Color.FromHtml("e8384f"));
            pp.Box(new Rect2(center + new Vector2(-2f, -10f), new Vector2(4f, 12f)), Colors.White); // the bar…
            pp.Box(new Rect2(center + new Vector2(-2f, 4f), new Vector2(4f, 4f)), Colors.White);   // …the dot
            return;
        }
        // Moves smoothly between 0 and 4 px up, with a period of π/3 s, about 1.05 s.
        float y = -4f * Mathf.Abs(Mathf.Sin((float)_t * 3f)); // soft bounce
        var p = new Vector2(0f, y);
        DrawCircle(p, 17f, Colors.White);
        DrawCircle(p, 14f, Color.FromHtml("e8384f"));
        var font = CareerTheme.Display; int size = 22;
        var sz = font.GetStringSize("!", HorizontalAlignment.Left, -1f, size);
        // The glyph is centered horizontally by its measured width, and its baseline is set 8 px
        // below the disc center.
        DrawString(font, p + new Vector2(-sz.X / 2f, 8f), "!", HorizontalAlignment.Left, -1f, size, Colors.White);
    }
}
