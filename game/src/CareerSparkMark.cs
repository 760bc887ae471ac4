/*
 * Draws a non-interactive four-pointed star: a dark layer shifted down, the fill color inset on
 * top, and a translucent highlight toward the upper left.
 */
using System;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

public partial class CareerSparkMark : Control
{
    public Color Fill = Colors.White;
    public float Side = 16;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(Side, Side);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public override void _Draw()
    {
        Vector2 c = Size / 2;
        float r = Mathf.Min(Size.X, Size.Y) / 2;
        DrawColoredPolygon(Points(c + new Vector2(0, 0.8f), r), new Color("1f2a44"));
        DrawColoredPolygon(Points(c, r - 1.6f), Fill);
        DrawColoredPolygon(Points(c - new Vector2(r * 0.14f, r * 0.18f), r * 0.30f), new Color(1, 1, 1, 0.5f));
    }

    private static Vector2[] Points(Vector2 c, float r) =>
        Enumerable.Range(0, 8).Select(i =>
        {
            float angle = i * Mathf.Pi / 4 - Mathf.Pi / 2;
            // Even vertices are tips at full radius and odd ones are inner corners at 42%; i=0
            // gives angle -π/2, straight up, since Godot's y grows downward.
            float spoke = i % 2 == 0 ? r : r * 0.42f;
            return c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * spoke;
        }).ToArray();
}
