using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// A racer's effect readout: the status icon with its countdown, or a green gain badge that pops in
/// larger for a moment when the racer gains.
/// </summary>
public partial class EffectSlot : Control
{
    public const float Width = 30;

    /// <summary>How long a fresh gain badge draws at the larger size.</summary>
    private const double PopSeconds = 0.3;

    private string _key;
    private float _left;
    private bool _timed;
    private int _gain;
    private double _time;
    /// <summary>
    /// Negative infinity keeps the first badge from popping until a gain is actually seen.
    /// </summary>
    private double _gainAt = double.NegativeInfinity;

    /// <summary>
    /// Show this racer's current effect.
    /// </summary>
    public void Show(RaceEffect e, double tick, int gain, double time)
    {
        // Only a strictly larger gain restarts the pop; an equal or smaller gain keeps the earlier
        // start time.
        if (gain > _gain) _gainAt = time; // a new gain restarts the pop
        _gain = gain;
        _time = time;
        if (e != null)
        {
            string key = e.Key;
            float left = EffectLook.Left(e, tick);
            bool timed = e.Ticks > 0;
            _key = key;
            _left = left;
            _timed = timed;
        }
        else
        {
            _key = null;
            _left = 0;
            _timed = false;
        }

        QueueRedraw();
    }

    private static readonly Color GainGreen = CareerTheme.FillFor(new("1f9a5a"), Colors.White, 4.55f);

    public override void _Draw()
    {
        // A positive gain always takes the place of the status icon, even when an effect is set.
        if (_gain > 0)
        {
            // Uses the time passed to Show, not the current clock, so the pop ends only after a
            // later Show call.
            bool fresh = _time - _gainAt < PopSeconds;
            string text = GameText.Format("race.gain", new KeywordArgs().Set("n", _gain.ToString(), Tone.Plain));
            int size = fresh ? 19 : 16;
            var font = UiTheme.Data;
            float w = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
            // The ground is padded 3 units on each side and 2 above and below the text height.
            var r = new Rect2((Size.X - w) / 2 - 3f, (Size.Y - size - 4f) / 2, w + 6f, size + 4);
            r.Position = r.Position.Round(); // text and its ground in one pixel frame
            DrawRect(r.Grow(1f), UiTheme.FrameDark, true);
            DrawRect(r, GainGreen);
            DrawString(font, new Vector2(r.Position.X + 3f, r.End.Y - 4f), text, fontSize: size, modulate: Colors.White);
            return;
        }

        if (_key == null) return;
        // The mini icon is drawn at scale 2, so its area is twice its native size.
        Vector2I area = EffectLook.MiniSize * 2;
        EffectLook.DrawMini(this, new Vector2((Size.X - area.X) / 2, (Size.Y - area.Y) / 2), 2f, _key, _left, _timed);
    }
}
