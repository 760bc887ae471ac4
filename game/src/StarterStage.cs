using System;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>One starter-pick cell: a creature standing on a drawn
/// type-coloured ellipse. Its art uses the biggest whole-pixel scale from 3
/// up to 8 that fits the cell, and it is re-made only when that scale
/// changes. A pick plays the Hop beat before it returns to Idle.</summary>
public partial class StarterStage : Control
{
    /// <summary>The body offered here.</summary>
    public Species Species;
    CampMon _mon;
    const float Floor = 0.8f;

    bool _picked;

    /// <summary>True once the player has chosen this creature. Setting it
    /// re-plays the matching beat.</summary>
    public bool Picked
    {
        get => _picked;
        set
        {
            // Setting the same value again does not restart the beat.
            if (_picked == value) return;
            _picked = value;
            Act();
        }
    }

    public override void _Ready()
    {
        // Decorative: the slot above owns the tap, not this.
        MouseFilter = MouseFilterEnum.Ignore;
        // Clip a body whose art reaches past the cell.
        ClipContents = true;
        Resized += Place;
        Place();
    }

    /// <summary>Picks a scale that fits this performer in its ground, re-making the art only at a different integer (a grow or a first layout), and re-seats it on the floor.</summary>
    void Place()
    {
        // A cell with no height yet is skipped; the first real resize lays it out.
        if (Size.Y <= 0f) return;
        // The biggest whole-pixel scale, from 3 up to 8, that keeps this
        // body inside the cell.
        var scale = 3;
        var probe = CampMon.Make(Species, false, 1);
        // Clamped to 1 so an empty probe cannot let the loop run straight to 8.
        var height = Math.Max(1f, probe.Height);
        probe.Free();
        // Example: at 100 by 200 pixels the limit is Math.Min(132, 62), so 62; a body 10 pixels
        // tall reaches scale 6, since 70 no longer fits. The scale never drops below 3, even when
        // 3 overflows.
        while (scale < 8 && height * (scale + 1) <= Math.Min(Size.Y * 0.66f,
                   Size.X * 0.62f)) scale++;
        if (_mon == null || _mon.PixelScale != scale)
        {
            // The old performer is freed before its replacement is added, so the cell never holds
            // two.
            _mon?.QueueFree();
            _mon = CampMon.Make(Species, false, scale);
            // Per-species phase, so the party does not move in lockstep;
            // it stays the same when the art is re-made during a run.
            _mon.Phase = Math.Abs(Species.Key.GetHashCode() % 40);
            AddChild(_mon);
            // A re-made performer must play the beat of its current state
            // again.
            Act();
        }
        _mon.Position = new Vector2(Size.X / 2f, Size.Y * Floor);
        QueueRedraw();
    }

    /// <summary>The one source of the performer's beat: a pick plays Hop
    /// then Idle at priority 2, otherwise it plays Idle at the default
    /// priority.</summary>
    void Act()
    {
        // Act can run before the first layout, when no performer exists yet.
        if (_mon == null) return;
        if (_picked) _mon.Beat(0, 2, "Hop", "Idle");
        else _mon.Beat(0, "Idle");
    }

    /// <summary>Draws a type-coloured glow ellipse on the floor under the
    /// performer.</summary>
    public override void _Draw()
    {
        var col = CareerTheme.TypeColor(Species.Types[0]);
        var c = new Vector2(Size.X / 2f, Size.Y * Floor);
        // The glow stops widening at a radius of 150 pixels, however wide the cell is.
        var rx = Math.Min(Size.X * 0.42f, 150f);
        var ry = rx * 0.22f;
        DrawColoredPolygon(CampMon.Ellipse(c, rx, ry, 40), new Color(col, 0.16f));
        DrawColoredPolygon(CampMon.Ellipse(c, rx * 0.62f, ry * 0.62f, 32),
            new Color(col, 0.22f));
    }
}
