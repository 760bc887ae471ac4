using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Fields;

namespace TorsaTec.Art.Props;

/// <summary>A standing lantern: a thin wood post with a short arm and a glass lamp box,
/// emissive so it reads as lit.</summary>
public static class Lanterns
{
    /// <summary>Post at <paramref name="at"/> (the ground point under it), arm reaching out toward
    /// <paramref name="armYaw"/>, lamp hanging under the arm end. Returns the lamp centre.</summary>
    public static Vector3 Post(Surface wood, Surface glass, Vector3 at, Rng rng,
                               float h = 2.1f, float armYaw = 0f)
    {
        var up = Vector3.UnitY;
        // The post starts 0.2 below the ground point so no gap shows where it meets uneven
        // terrain.
        Shapes.Beam(wood, at - up * 0.2f, at + up * h, 0.13f, 0.13f, 0.45f, Vector3.UnitZ, rng, tv: 0.03f);
        var r = new Vector3(MathF.Cos(armYaw), 0, MathF.Sin(armYaw));
        var tip = at + up * (h - 0.12f);
        // The arm starts 0.12 below the post top so its end is buried in the post.
        Shapes.Beam(wood, tip, tip + r * 0.55f, 0.07f, 0.09f, 0.5f, up, rng, tv: 0.02f);
        // A diagonal brace from 0.3 down the post out to 0.3 along the arm, under the arm.
        Shapes.Beam(wood, tip - up * 0.3f, tip + r * 0.3f, 0.05f, 0.05f, 0.4f, up, rng, tv: 0.02f);
        // Lamp centre is 0.48 along the arm (just short of the 0.55 arm end) and 0.32 below it, so
        // it hangs under the arm.
        var c = tip + r * 0.48f - up * 0.32f;
        var right = Vector3.UnitX; var fwd = Vector3.UnitZ;
        Shapes.Box(glass, c, right, up, fwd, 0.085f, 0.12f, 0.085f, 0.7f, mat: 1f);
        // little wire cage: four verticals and a hanging knob
        foreach (var sx in new[] { -1f, 1 }) foreach (var sz in new[] { -1f, 1 })
            Shapes.Beam(wood, c + new Vector3(sx * 0.095f, 0, sz * 0.095f) - up * 0.14f,
                        c + new Vector3(sx * 0.095f, 0, sz * 0.095f) + up * 0.14f, 0.03f, 0.03f, 0.25f);
        // Lid and base plates sit just outside the glass box's 0.12 half-height, and the short rod
        // above the lid is the hanger.
        Shapes.Box(wood, c + up * (0.16f), right, up, fwd, 0.12f, 0.03f, 0.12f, 0.3f);
        Shapes.Box(wood, c - up * 0.15f, right, up, fwd, 0.1f, 0.025f, 0.1f, 0.3f);
        Shapes.Beam(wood, c + up * 0.19f, c + up * 0.33f, 0.015f, 0.015f, 0.2f);
        return c;
    }
}
