/*
 * Full-screen overlay that plays a timed transition. Play resets the clock and starts blocking
 * mouse input, and _Process advances the clock each frame. At half of Duration, _Process invokes
 * the middle callback once; at the end it invokes the done callback and lets input pass through
 * again. An elapsed time of -1 marks the idle state, and both _Process and _Draw check it first.
 */
using System;

using Godot;

namespace TorsaTec.Game;

/// <summary>Two diagonal stripes sweep left→right, screen contents swap at the midpoint.
/// Overlay-only — clicks pass through except while a wipe is running.</summary>
public partial class MenuWipe : Control
{
    public double Duration = 0.6;
    /// <summary>
    /// Elapsed seconds of the current wipe; negative means idle.
    /// </summary>
    private double _t = -1;
    private Action _middle;
    private Action _done;
    /// <summary>
    /// Keeps the midpoint callback to one call, since every later frame also passes the halfway
    /// test.
    /// </summary>
    private bool _swapped;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    public bool Running => _t >= 0;
    public void Play(Action middle, Action done = null)
    {
        _t = 0; _middle = middle; _done = done; _swapped = false;
        MouseFilter = MouseFilterEnum.Stop;   // block input only while it's on screen
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (_t < 0) return;
        _t += delta;
        // A single long frame can cross both thresholds, so middle and done may fire in the same
        // call, middle first.
        if (!_swapped && _t >= Duration / 2) { _swapped = true; _middle?.Invoke(); }
        if (_t >= Duration)
        {
            // Reset before invoking done so that a done callback calling Play starts a new wipe
            // that is not immediately cancelled.
            _t = -1; MouseFilter = MouseFilterEnum.Ignore;
            _done?.Invoke();
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_t < 0) return;
        // Smoothstep: 0 and 1 map to themselves, and 0.5 maps to 0.5, with gentle starts and
        // stops.
        static float Ease(float x) => x * x * (3f - 2f * x);
        float b = (float)(_t / Duration);
        float w = Size.X, h = Size.Y, lean = h * 0.35f;
        // two diagonal stripes, second trailing the first
        void Band(float lead, float width, Color c)
        {
            // Lead 0 puts the band fully off the left edge, slanted top included; lead 1 puts it
            // fully off the right edge.
            float rightEdge = Mathf.Lerp(-lean - width, w + lean + width, lead);
            float leftEdge = rightEdge - width;
            DrawColoredPolygon(new[] { new Vector2(leftEdge + lean, 0), new Vector2(rightEdge + lean, 0),
                                       new Vector2(rightEdge, h), new Vector2(leftEdge, h) }, c);
        }
        // Scaling by 1.15 finishes the first band at about 87% of Duration; the 0.12 offset makes
        // the second trail and finish near 97%.
        Band(Ease(Mathf.Clamp(b * 1.15f, 0, 1)), w + 2 * lean, MenuStyle.Skin.Light ? MenuStyle.Accent : MenuStyle.Stripe);
        Band(Ease(Mathf.Clamp(b * 1.15f - 0.12f, 0, 1)), w + lean, MenuStyle.Navy);
    }
}
