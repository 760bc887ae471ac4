/*
 * Flies orbs from a scattered start to a shared target along curved paths. Send queues orbs with
 * jittered start points, bends, staggered start times and durations. _Process advances the shared
 * clock _t, chimes and removes each orb whose time is up, then requests a redraw. _Draw places
 * each started orb on its eased curve.
 */
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>Orbs that sail home along an arcing path, each with a short
/// trail and a soft chime when it lands.</summary>
public partial class CampOrbs : Node2D
{
    private sealed class Orb { public Vector2 From, To, Bend; public double Start, Length; public Color Color; }
    private readonly List<Orb> _orbs = new();
    private double _t;
    public void Send(Vector2 from, Vector2 to, Color color, int n, double delay, double seconds)
    {
        // The seed comes from the current orb count, so identical calls at the same count repeat
        // the same scatter.
        RandomNumberGenerator rng = new() { Seed = (ulong)(_orbs.Count * 7919 + 13) };
        // Each orb starts 0.045s after the previous one. For example, n=3 gives offsets 0, 0.045
        // and 0.09 after delay.
        for (int i = 0; i < n; i++)
            _orbs.Add(new Orb
            {
                From = from + new Vector2(rng.RandfRange(-60, 60), rng.RandfRange(-30, 30)),
                To = to,
                Bend = new Vector2(rng.RandfRange(-220, 220), rng.RandfRange(-260, -80)),
                Start = _t + delay + i * 0.045,
                Length = seconds * rng.RandfRange(0.85f, 1.15f),
                Color = color
            });
    }
    public override void _Process(double delta)
    {
        _t += delta;
        // Iterating backwards keeps RemoveAt from skipping the next orb.
        for (int i = _orbs.Count - 1; i >= 0; i--)
            if (_t >= _orbs[i].Start + _orbs[i].Length)
            {
                // Pitch climbs 0.02 per index modulo 8, so index 9 plays at 1.62.
                CampSound.Sfx("Select", 1.6f + 0.02f * (i % 8), -10, 0.03);
                _orbs.RemoveAt(i);
            }
        QueueRedraw();
    }
    public override void _Draw()
    {
        foreach (Orb o in _orbs)
        {
            if (_t < o.Start) continue;
            float f = (float)((_t - o.Start) / o.Length);
            float s = f * f * (3 - 2 * f); // smoothstep
            Vector2 ctrl = (o.From + o.To) / 2 + o.Bend;
            // Nested lerps evaluate the quadratic Bézier From→ctrl→To at eased progress s.
            Vector2 p = o.From.Lerp(ctrl, s).Lerp(ctrl.Lerp(o.To, s), s);
            // The trail's tail sits at 90% of that progress.
            Vector2 q = o.From.Lerp(ctrl, s * 0.9f).Lerp(ctrl.Lerp(o.To, s * 0.9f), s * 0.9f);
            DrawLine(q, p, new Color(o.Color, 0.5f), 6);
            DrawCircle(p, 10, new Color(o.Color, 0.35f));   // glow
            DrawCircle(p, 6, o.Color.Lightened(0.4f));      // ball
            DrawCircle(p, 3, Colors.White);                 // highlight
        }
    }
}
