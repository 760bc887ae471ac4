using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A control that draws whatever <see cref="Paint"/> says, each time it is redrawn: the words and cards
/// laid over the films and the cutaways. Setting Paint to null leaves it blank.
/// </summary>
public partial class Sketch : Control
{
    public Action<Sketch> Paint;

    public override void _Draw() => Paint?.Invoke(this);
}
