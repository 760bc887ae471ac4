using Godot;
using System.Linq;

namespace TorsaTec.Game;

/// <summary>
/// Five diamonds, <see cref="Level"/> of them lit - the at-a-glance reading of a signature
/// move's 1-5 power: a lit diamond is filled with <see cref="Lit"/>, a slot not yet earned
/// with the faded <see cref="Dim"/>.
/// </summary>
public partial class SignaturePips : Control
{
    private int _level = 1;
    public int Level
    {
        get => _level;
        // Clamped through the shared level rules, so the lit count stays within what the sim
        // allows.
        set { _level = TorsaTec.Sim.SignatureLevels.Clamp(value); QueueRedraw(); }
    }

    private float _pip = 10;
    public float Pip
    {
        get => _pip;
        // Kept at least 4 so the inset gem, and the rim width, stay drawable.
        set { _pip = Mathf.Max(4, value); UpdateMinimumSize(); QueueRedraw(); }
    }

    private float _flash;
    /// <summary>A white lift on the last lit diamond, 0..1 - for when a move levels up.</summary>
    public float Flash
    {
        get => _flash;
        set { _flash = Mathf.Clamp(value, 0, 1); QueueRedraw(); }
    }

    public Color Lit = new("e8a800");
    public Color Dim = new(0.5f, 0.55f, 0.65f, 0.45f);
    public Color Rim = new("1f2a44");

    public SignaturePips() => MouseFilter = Control.MouseFilterEnum.Ignore;

    public override Vector2 _GetMinimumSize() =>
        new(5 * _pip + 4 * _pip / 2, _pip);

    public override void _Draw()
    {
        // Centred vertically when the control is taller than one diamond.
        float top = (Size.Y - _pip) / 2;
        float r = _pip / 2;
        for (int i = 0; i < 5; i++)
        {
            // The middle of the diamond's own box - the spacing is 1.5 diamonds a step.
            Vector2 c = new(i * _pip * 1.5f + r, top + r);
            bool lit = i < _level;

            // The rim first, then the gem inset within it, and a highlight on a lit one.
            DrawColoredPolygon(Diamond(r, c), lit ? Rim : Rim with { A = 0.35f });
            Color fill = lit ? Lit : Dim;
            // Only the highest lit diamond flashes, and at most 80% towards white.
            if (lit && i == _level - 1 && _flash > 0)
                fill = fill.Lerp(Colors.White, _flash * 0.8f);
            // The rim shows as a band at least 1 pixel wide, a sixth of Pip when larger.
            DrawColoredPolygon(Diamond(r - Mathf.Max(1f, _pip / 6), c), fill);
            if (lit)
                DrawColoredPolygon(new[]
                    {
                        c + new Vector2(0, -r * 0.55f), c + new Vector2(r * 0.3f, -r * 0.2f),
                        c + new Vector2(-r * 0.3f, -r * 0.2f),
                    }, new Color(1, 1, 1, 0.45f));
        }
    }

    private static Vector2[] Diamond(float r, Vector2 c) => new[]
    {
        c + new Vector2(0, -r), c + new Vector2(r, 0), c + new Vector2(0, r), c + new Vector2(-r, 0),
    };
}
