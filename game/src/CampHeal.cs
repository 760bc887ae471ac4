using Godot;

namespace TorsaTec.Game;

// A glittering halo around the player's pet: a pink aura, a rippling ring and twinkles drifting up
public partial class CampHeal : Node2D
{
    public float Strength;
    private double _t;
    public override void _Process(double delta)
    {
        _t += delta;
        QueueRedraw();
    }
    public override void _Draw()
    {
        // Nothing is drawn while Strength is near zero, but time keeps advancing.
        if (Strength <= 0.01f)
            return;
        var p = CampPixels.Pen(this);
        var step = PixelCanvas.Step((float)_t);
        var aura = new Color(1, 0.6f, 0.75f);
        p.Disc(new(), 96, new Color(aura, 0.35f * Strength));
        p.Disc(new(), 56, new Color(1, 0.82f, 0.9f, 0.45f * Strength));
        // A ring ripples outward and fades as it grows
        var r = 40 + step * 90 % 60;
        p.Ring(new(), r, new Color(1, 1, 1, Strength * (1 - (r - 40) / 60)), 2);
        for (var i = 0; i < 8; i++)
        {
            // Sparkle columns spread over -60 to 59; for i = 3, 111 % 120 - 60 gives 51.
            var x = i * 37 % 120 - 60;
            // Each sparkle starts 23 higher than the last and wraps after rising 110.
            var rise = (step * 70 + i * 23) % 110;
            p.Sparkle(new(x, 40 - rise), i % 3 == 0 ? 3 : 2, new Color(1, 1, 1, Strength), aura);
        }
    }
}
