using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Props;

namespace TorsaTec.Art.Kit;

/// <summary>
/// Openings and what crowns them: a gabled <see cref="Roof"/> (proto
/// <c>Gable</c>), glazed <see cref="Leaves"/> for a stripe of window, a
/// <see cref="RollingDoor"/>, a <see cref="Lintel"/> for every opening, and the
/// door's <see cref="Step"/>.
/// </summary>
public sealed record Roof(
    string Role = "roof",
    float RiseK = 1, float Overhang = 0.4f, float InsetK = 0.3f) : Part
{
    /// <summary>
    /// Builds the gable roof in the site's own roof surface when the role is
    /// the default <c>roof</c> and the site names one, otherwise in the surface
    /// named by <paramref name="Role"/>. Either way it spans the building, rises
    /// <paramref name="RiseK"/> times the site's rise, and sets in
    /// <paramref name="InsetK"/> of the depth.
    /// </summary>
    public override void Build(Site s)
    {
        var center = s.C;
        // Only the default role falls back to the site's own roof surface; any other role, even
        // when the site names a roof, is looked up by name.
        var material = Role == "roof" && s.Roof is not null ? s.Surf(s.Roof) : s.Surf(Role);
        // The ridge sits at the site's top over its centre, and the inset is a share of the depth:
        // a depth of 8 with InsetK 0.3 sets in 2.4.
        s.Style.Roof(material, new Vector3(center.X, s.Top, center.Z),
            s.W, s.D, s.Rise * RiseK, Overhang, s.D * InsetK);
    }
}

/// <summary>The proto's <c>dLeaves</c>: window panels set along the front at the given offsets.</summary>
/// <param name="Role">The surface the panels are merged into.</param>
/// <param name="Width">Each panel's face width in world units.</param>
/// <param name="Height">Each panel's height in world units.</param>
/// <param name="At">Each panel's offset from the wall's centre, in world units.</param>
/// <param name="Tone">The glass's tone.</param>
/// <param name="Mat">The glass's material blend.</param>
/// <param name="Inset">How far the glass is set off the wall's face.</param>
/// <param name="Offset">Extra shift of the group along the wall (the wall's centre is moved by it).</param>
/// <param name="OfWidth">Extra shift of the group as a fraction of the wall's width.</param>
/// <remarks>
/// Using this is a promise the building will leave the door where it is: it
/// files the door's span on the site — the group's shifted centre and the
/// panels' total width — so a <see cref="Step"/>, <see cref="Lintel"/> or
/// <see cref="RollingDoor"/> that follows can set the door. The panels land on
/// the front plane.
/// </remarks>
public sealed record Leaves(
    string Role, float Width, float Height, float[] At,
    float Tone = 0.5f, float Mat = 0, float Inset = 0.02f,
    float Offset = 0, float OfWidth = 0) : Part
{
    /// <summary>Merges the windows along the front at <see cref="At"/>, in order.</summary>
    /// <param name="s">The building being built.</param>
    public override void Build(Site s)
    {
        float left = s.C.X + Offset + s.W * OfWidth;
        foreach (float at in At)
            Buildings.Panel(s.Surf(Role), new Vector3(left + at, s.Y0, s.At.Z + Inset),
                Part.X, Width, Height, Tone, Mat);
        // DoorX is the group's shifted centre, not the first panel's position: with OfWidth 0.1 on
        // a wall 10 wide, centred at X 0 and Offset 0, it is 1, whatever the At offsets are.
        s.DoorX = left;
        // The span assumes the panels sit side by side without gaps; three panels 1.2 wide file a
        // width of 3.6 even if the At offsets spread them further apart. An empty At files a width
        // of zero.
        s.DoorW = Width * At.Length;
    }
}

/// <summary>The proto's <c>dDoor</c>: a roller door on the front.</summary>
/// <param name="Role">The surface the metal is merged into.</param>
/// <param name="OfWidth">The door's width as a fraction of the wall's, before it is capped.</param>
/// <param name="Max">The widest the door may be, in world units.</param>
/// <param name="Margin">How far the door is set in from the wall's left edge.</param>
/// <param name="OfWall">The door's height as a fraction of the wall's.</param>
/// <param name="Tone">The door's tone.</param>
/// <remarks>
/// Files the same door span <see cref="Leaves"/> does, so a <see cref="Lintel"/>
/// or <see cref="Step"/> after it stands in the right place.
/// </remarks>
public sealed record RollingDoor(
    string Role, float OfWidth, float Max, float Margin, float OfWall, float Tone = 0.45f) : Part
{
    /// <summary>Stands the door in against the front, at the wall's height.</summary>
    /// <param name="s">The building being built.</param>
    public override void Build(Site s)
    {
        // The cap applies after scaling, so a wall 12 wide with OfWidth 0.5 and Max 4 gets a door
        // 4 wide, not 6.
        float width = MathF.Min(s.W * OfWidth, Max);
        // The door is measured from the wall's left edge, so its centre is half its width further
        // in: with a centre of 0, a wall 10 wide, Margin 1 and width 4, x is -5 + 1 + 2 = -2.
        float x = s.C.X - s.W / 2 + Margin + width / 2;
        Buildings.Panel(s.Surf(Role), new Vector3(x, s.Y0, s.At.Z + 0.02f),
            Part.X, width, s.WallH * OfWall, Tone, 0);
        // Filing the door's centre and width lets a following Lintel or Step line up with it; a
        // part that runs before this reads whatever span was filed earlier.
        s.DoorX = x;
        s.DoorW = width;
    }
}

/// <summary>The proto's <c>dLintel</c>: a beam over whatever opening was just cut.</summary>
/// <param name="Role">The surface the beam is merged into.</param>
/// <param name="At">The level the beam is set at.</param>
/// <param name="Half">The beam's half-width, half-height and half-depth in world units.</param>
/// <param name="Inset">How far the beam is set back from the wall's face.</param>
/// <param name="Tone">The beam's tone.</param>
/// <param name="WiderBy">
/// How much wider the beam runs than the door span filed on the site, on each
/// side. Left unset the beam keeps the half-width of <paramref name="Half"/>.
/// </param>
public sealed record Lintel(
    string Role, Level At, Vector3 Half, float Inset,
    float Tone = 0.55f, float WiderBy = float.NaN) : Part
{
    /// <summary>Places the beam over the door's centre on the stated level.</summary>
    /// <param name="s">The building being built.</param>
    public override void Build(Site s)
    {
        // NaN marks WiderBy as unset, since any real number, zero included, is a valid widening. A
        // door 4 wide with WiderBy 0.2 gives a half-width of 2.2.
        float halfX = float.IsNaN(WiderBy) ? Half.X : s.DoorW / 2 + WiderBy;
        Shapes.Box(s.Surf(Role), new Vector3(s.DoorX, s.Y(At), s.At.Z + Inset),
            Part.X, Part.Y, Part.Z, halfX, Half.Y, Half.Z, Tone);
    }
}

/// <summary>
/// The proto's <c>dStep</c>: a low footing under the door.
/// </summary>
/// <remarks>
/// The footing stands at the door's position filed on the site. Where the
/// wall's left edge is not the site's, name the door with <see cref="Leaves"/>
/// first: the step follows the door, not a guessed middle.
/// </remarks>
public sealed record Step(float HalfX, float HalfZ, float Inset, float Tone = 0.5f) : Part
{
    /// <summary>Stands the footing on the ground at the door's middle, against the front.</summary>
    /// <param name="s">The building being built.</param>
    public override void Build(Site s) => Shapes.Box(s.Surf("footing"),
        new Vector3(s.DoorX, s.At.Y + 0.125f, s.At.Z + Inset),
        Part.X, Part.Y, Part.Z, HalfX, 0.125f, HalfZ, Tone);
}
