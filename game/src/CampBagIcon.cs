/*
 * Draws a bag icon by hand with vector shapes, scaled to the largest square centered in the
 * control, and lets mouse input pass through to whatever lies beneath.
 */
using System;
using Godot;

namespace TorsaTec.Game;

public partial class CampBagIcon : Control
{
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Falls back to 30x30 only when no minimum size was set beforehand.
        if (CustomMinimumSize == Vector2.Zero)
            CustomMinimumSize = new Vector2(30, 30);
    }

    public override void _Draw()
    {
        float s = Math.Min(Size.X, Size.Y);
        // Centers the square: a 40x30 control gives s = 30 and o = (5, 0).
        var o = (Size - new Vector2(s, s)) / 2f;
        Vector2 P(float x, float y) => o + new Vector2(x, y) * s;
        var outline = new Color("1b1d24");
        var gold = new Color("e8a33a");
        var goldDeep = new Color("c46f22");
        // On dark skins, a translucent white backing 1.5 px wider on each side keeps the outline
        // visible.
        if (!CareerTheme.Skin.Light)
            DrawRect(new Rect2(P(0.08f, 0.26f) - Vector2.One * 1.5f, new Vector2(0.84f * s + 3, 0.68f * s + 3)), new Color(1, 1, 1, 0.7f), true);
        // Angles Pi to Tau run through straight up, since y grows downward, so the handle is the
        // upper half-circle.
        DrawArc(P(0.5f, 0.3f), 0.2f * s, Mathf.Pi, Mathf.Tau, 16, outline, MathF.Max(2.5f, 0.11f * s), true);
        DrawArc(P(0.5f, 0.3f), 0.2f * s, Mathf.Pi, Mathf.Tau, 16, goldDeep, MathF.Max(1.2f, 0.05f * s), true);
        DrawRect(new Rect2(P(0.08f, 0.26f), new Vector2(0.84f * s, 0.68f * s)), outline, true);
        // Insetting by 1.5 px leaves the outline rect showing as a border.
        DrawRect(new Rect2(P(0.08f, 0.26f) + Vector2.One * 1.5f, new Vector2(0.84f * s - 3, 0.68f * s - 3)), gold, true);
        DrawColoredPolygon([P(0.08f, 0.26f), P(0.92f, 0.26f), P(0.92f, 0.5f), P(0.5f, 0.6f), P(0.08f, 0.5f)], outline);
        DrawColoredPolygon([P(0.1f, 0.28f), P(0.9f, 0.28f), P(0.9f, 0.48f), P(0.5f, 0.57f), P(0.1f, 0.48f)], goldDeep);
        DrawRect(new Rect2(P(0.42f, 0.52f), new Vector2(0.16f * s, 0.14f * s)), outline, true);
        DrawRect(new Rect2(P(0.42f, 0.52f) + Vector2.One, new Vector2(0.16f * s - 2, 0.14f * s - 2)), new Color("f6e7b4"), true);
        DrawRect(new Rect2(P(0.15f, 0.66f), new Vector2(0.08f * s, 0.18f * s)), new Color(1, 1, 1, 0.35f), true);
    }
}
