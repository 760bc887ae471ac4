using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>Race Mode's countdown as a chunky ring: the arc empties as the gap
/// runs out, the number sits big in the middle, and a line under it says what
/// the number means.</summary>
public partial class GateRing : Control
{
    /// <summary>Seconds left in the running gap.</summary>
    public Func<double> Left = () => 0;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Process(double delta)
    {
        // Redraws every frame, since the gap keeps changing.
        QueueRedraw();
    }

    public override void _Draw()
    {
        float radius = Mathf.Min(Size.X, Size.Y) / 2f - 8f;
        Vector2 center = Size / 2f;
        double gap = Left();

        // The ring: faint all the way round, emptying as the gap runs out.
        DrawArc(center, radius, 0, Mathf.Tau, 72, MenuStyle.Inset, 12, antialiased: true);
        // A full ring is a thirty-second gap; 15 seconds left draws half, and anything past 30
        // still draws full.
        float part = (float)System.Math.Clamp(gap / 30, 0, 1);
        // At zero the accent arc is skipped, leaving only the faint track.
        if (part > 0)
            DrawArc(center, radius, -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * part, 72,
                MenuStyle.Accent, 12, antialiased: true);

        // The number, with its label underneath.
        Font data = MenuStyle.Data;
        string shown = LiveSheet.Countdown(gap);
        // Text sizes follow the ring's radius, so a 200-pixel control (radius 92) draws the number
        // at 50.
        int big = (int)(radius * 0.55f);
        Vector2 at = data.GetStringSize(shown, HorizontalAlignment.Left, -1, big);
        DrawString(data, center + new Vector2(-at.X / 2, big * 0.25f), shown,
            HorizontalAlignment.Left, -1, big, MenuStyle.Ink);

        Font display = MenuStyle.Display;
        string label = GameText.Get("live.quick.starts-in").ToUpperInvariant();
        // The label never drops below 10 pixels, however small the ring gets.
        int small = System.Math.Max(10, (int)(radius * 0.16f));
        Vector2 label_size = display.GetStringSize(label, HorizontalAlignment.Left, -1, small);
        DrawString(display, center + new Vector2(-label_size.X / 2, big * 0.25f + small * 1.6f),
            label, HorizontalAlignment.Left, -1, small, MenuStyle.Light);
    }
}
