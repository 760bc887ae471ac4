using System;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// A menu card that can be switched on: while on it paints an accent fill
/// inset by <see cref="Fill"/> over the card.
/// </summary>
public partial class FreeChip : MenuCard
{
    public int Fill = 4;    // inset of the on-fill, in px
    bool _on;

    public bool On
    {
        get => _on;
        // Setting the same value again skips the redraw.
        set { if (_on == value) return; _on = value; QueueRedraw(); }
    }

    public override void _Draw()
    {
        base._Draw();
        if (!_on) return;
        var fill = new StyleBoxFlat { BgColor = MenuStyle.AccentFill, AntiAliasing = true };
        // The card's corner radius less half the inset, never under 4.
        fill.SetCornerRadiusAll(Math.Max(4, MenuStyle.Radius - Fill / 2));
        // A negative Grow shrinks the rect by Fill on every side.
        DrawStyleBox(fill, new Rect2(Vector2.Zero, Size).Grow(-Fill));
    }
}
