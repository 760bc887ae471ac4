using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>One face shown on a camp bottom-bar spot.</summary>
public sealed record CampFace(int Index, string Species, string Name, int Bond,
    bool Rainbow, bool Hint, string Home, bool AtHome);

/// <summary>Everything one spot needs to put itself on camp's bottom bar,
/// already worked out.</summary>
public sealed record CampSpot(int Index, string Facility, string Name,
    Stat Stat, CareerAction Action, bool Offered, int Level, int Energy, int Fail,
    IReadOnlyList<CampFace> Faces, WildSpot Wild, int? Catch, int Multiplier)
{
    /// <summary>
    /// True when at least one face is rainbow; an empty face list gives false.
    /// </summary>
    public bool Rainbow => Faces.Any(f => f.Rainbow);
}

/// <summary>The rainbow arcs and rings drawn over camp's spots.</summary>
public partial class CampRainbowSky : Node2D
{
    /// <summary>One arc: its ends at the sprite's feet, its crown over it.</summary>
    public readonly record struct Arc(Vector2 Center, float Radius, bool Picked);

    public readonly List<Arc> Arcs = new();
    /// <summary>Centres of the dotted rainbow ellipses.</summary>
    public readonly List<Vector2> Rings = new();

    private float _t;
    public void Clear() { Arcs.Clear(); Rings.Clear(); QueueRedraw(); }

    public override void _Process(double delta)
    {
        // With nothing to draw, time stops advancing and no redraw is queued.
        if (Arcs.Count == 0 && Rings.Count == 0) return;
        _t += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var pen = CampPixels.Pen(this);
        float phase = PixelCanvas.Step(_t);
        foreach (var c in Rings)
        {
            // A dotted rainbow ellipse, with a dimmer copy two pixels below it.
            var radii = new Vector2(42f, 13f);
            for (int steps = 128, i = 0; i < steps; i++)
            {
                float ang = Mathf.Tau * i / steps;
                var p = c + new Vector2(Mathf.Cos(ang) * radii.X, Mathf.Sin(ang) * radii.Y);
                float hue = (float)i / steps + phase * 0.4f;
                pen.Dot(p, CareerRainbowLook.At(hue, 1f), 1);
                pen.Dot(p + new Vector2(0, 2), CareerRainbowLook.At(hue, 0.55f), 1);
            }
        }
        foreach (var (c, r, hasPick) in Arcs)
        {
            // Alpha swings between 0.70 and 0.94; an unpicked arc is scaled by 0.85 on top of
            // that.
            float fade = 0.82f + 0.12f * Mathf.Sin(phase * 2.4f);
            float a = (hasPick ? 1f : 0.85f) * fade;
            for (int band = 0; band < CampRowLook.Bands.Length; band++)
            {
                // Each band sits 4 px inside the last, so the radius must exceed 4 times the band
                // count or the inner bands shrink to zero or below.
                float rr = r - 4 * band;                 // 4 px between bands
                pen.Ring(c, new Vector2(rr, rr * 0.86f), new Color(CampRowLook.Bands[band], a), 2, -1);
            }
            // The ball at each foot, with the usual two-phase twinkle; the crown
            // one drifts past so it doesn't sit there being a third ball.
            float rx = r - 4 * 2.5f;
            var foot = new Vector2(rx, 0);
            // Cycles 0,1,2 four times per phase unit: at 0 only the right foot shows, at 1 only
            // the left, at 2 both.
            int blink = (int)(phase * 4) % 3;
            if (blink != 0) pen.Sparkle(c - foot + new Vector2(0, -2), 3, Colors.White);
            if (blink != 1) pen.Sparkle(c + foot + new Vector2(0, -2), 3, Colors.White);
            // The crown sparkle sweeps from angle pi to 2pi, the upper half where y is negative,
            // once per 1/0.6 units of phase; PosMod keeps it looping.
            float ang = Mathf.Pi + Mathf.PosMod(phase * 0.6f, 1f) * Mathf.Pi;
            pen.Sparkle(c + new Vector2(Mathf.Cos(ang) * rx, Mathf.Sin(ang) * rx * 0.86f), hasPick ? 4 : 3, Colors.White);
        }
    }
}
