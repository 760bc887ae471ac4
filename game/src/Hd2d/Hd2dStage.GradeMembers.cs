/*
 * Gives the stage's colour grade exact, term-by-term equality and lets it be split into lift, gain
 * and saturation.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dStage : Node3D
{
  private readonly partial struct Grade : IEquatable<Grade>
  {
    public bool Equals(Grade other)
    {
      // No tolerance is allowed, so grades that differ only by float rounding compare unequal.
      return EqualityComparer<Vector3>.Default.Equals(Lift, other.Lift)
          && EqualityComparer<Vector3>.Default.Equals(Gain, other.Gain)
          && EqualityComparer<float>.Default.Equals(Sat, other.Sat);
    }

    public void Deconstruct(out Vector3 lift, out Vector3 gain, out float sat)
    {
      lift = Lift;
      gain = Gain;
      sat = Sat;
    }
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
