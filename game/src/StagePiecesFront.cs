using System;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

public abstract partial class StagePiece
{
    /// <summary>The beat's shared effort (spec §36.6): a sound, a shake, a puff at each worker, and on the first beat a drop from the first three.</summary>
    public virtual void Effort(int beat)
    {
        // Pitch rises by 0.08 and the shake by 2 with each beat.
        CampSound.Sfx(BeatSound, 0.9f + 0.08f * beat);
        Host.Shake(4 + 2 * beat);
        foreach (var m in Workers) { Host.Puff(m.Position); }
        // Only the first beat drops, and from at most three workers.
        if (beat == 1) { foreach (var m in Workers.Take(3)) { Host.Drop(m); } }
    }

    /// <summary>Whether a confident run is the stage's to show now; the plain stage has none (spec §36.6).</summary>
    public virtual bool Payoff() => false;

    /// <summary>What the stage does when a rehearsal fails (spec §36.7).</summary>
    public virtual void Fail()
    {
    }

    /// <summary>Advances the stage's own motion each frame.</summary>
    public virtual void Process(float dt)
    {
    }

    /// <summary>Everything behind the racing mons (spec §36.6).</summary>
    public virtual void DrawBack(CanvasItem c)
    {
    }

    /// <summary>Everything in front of them, likewise (spec §36.6).</summary>
    public virtual void DrawFront(CanvasItem c)
    {
    }

    /// <summary>Dresses the stage up to a new level, each level once; nothing changes backwards (spec §36.6).</summary>
    public void Upgrade(int to)
    {
        // Only levels above those already dressed are applied; a lower target changes nothing.
        for (var level = Dress + 1; level <= to; level++) { Dressed(level); }
        Dress = Math.Max(Dress, to);
    }
}
