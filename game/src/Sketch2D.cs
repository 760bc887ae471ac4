using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A 2D node that draws whatever <see cref="Paint"/> says, each time it is redrawn: the pixel pictures the
/// films and cutaways paint into their small viewports. Setting Paint to null leaves it blank.
/// </summary>
public partial class Sketch2D : Node2D
{
    public Action<Sketch2D> Paint;

    public override void _Draw() => Paint?.Invoke(this);
}
