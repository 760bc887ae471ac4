using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dStage : Node3D
{
  /// <summary>A colour grade: lift and gain per channel, and saturation.</summary>
  private readonly partial record struct Grade(Vector3 Lift, Vector3 Gain, float Sat)
  {
    /// <summary>This grade with another laid over it: each term multiplied.</summary>
    public Grade Times(Grade other) => new(Lift * other.Lift, Gain * other.Gain, Sat * other.Sat);

    /// <summary>The way from this grade to <paramref name="to"/>, <paramref name="w"/> of it (0..1).</summary>
    public Grade Toward(Grade to, float w) => new(Lift.Lerp(to.Lift, w), Gain.Lerp(to.Gain, w), Mathf.Lerp(Sat, to.Sat, w));
  }

  private enum Fx
  {
    Arcs,
    Alarm,
    Waves,
    Ice,
    Lava,
    Gusts,
    Dark,
    Drips,
  }
}
