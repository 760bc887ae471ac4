using System;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>The hand-drawn fit mark, the same language as <see cref="CareerRankMark"/>: a
/// triangle for no fit, one circle for a good fit and a circle with a second ring otherwise.
/// Draws in <see cref="CareerChemistryLook.Color"/>.</summary>
public partial class CareerChemistryMark : Control
{
    /// <summary>Whose fit this stamps.</summary>
    public ChemistryMark Mark;

    public float Side = 20.0f;

    /// <inheritdoc/>
    public override void _Ready()
    {
        // The mark never takes the mouse, so a tap falls through to the chip that owns the
        // tooltip.
        MouseFilter = MouseFilterEnum.Ignore;
        // Side is read here once; changing it after the node is ready does not resize it.
        CustomMinimumSize = new Vector2(Side, Side);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    /// <inheritdoc/>
    public override void _Draw()
    {
        Color color = CareerChemistryLook.Color(Mark);
        // The stroke grows with the side but never thins below 2 pixels; at a side of 20 it is
        // 2.22.
        float ring = Math.Max(2.0f, Side / 9.0f);
        Vector2 center = new Vector2(Side / 2.0f, Side / 2.0f);
        // Pulling the radius in by one stroke keeps the line inside the square; at 20 the radius
        // is 7.78.
        float outer = Side / 2.0f - ring;
        switch (Mark)
        {
            case ChemistryMark.Fair:
                // A closed triangle standing on its base.
                Vector2[] heart = {
                    new(Side / 2.0f, ring),
                    new(Side - ring, Side - ring * 1.3f),
                    new(ring, Side - ring * 1.3f),
                    new(Side / 2.0f, ring),
                };
                DrawPolyline(heart, color, ring, antialiased: true);
                break;
            case ChemistryMark.Good:
                DrawArc(center, outer, 0.0f, Mathf.Tau, 40, color, ring, antialiased: true);
                break;
            // Every mark other than None and Good, Vice included, draws the double ring.
            default:
                // A ring with a second one inside.
                DrawArc(center, outer, 0.0f, Mathf.Tau, 40, color, ring, antialiased: true);
                // The inner ring sits at half the outer radius with fewer segments, since its
                // curve is shorter.
                DrawArc(center, outer * 0.5f, 0.0f, Mathf.Tau, 32, color, ring, antialiased: true);
                break;
        }
    }
}
