using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>A flat-topped chimney, body and cap, in <c>brick</c>. It sits <c>FromRight</c> in from the right
/// side and <c>Back · D</c> behind the centre, rising from the eaves.</summary>
public sealed record Chimney(float FromRight = 1.33f, float Back = 0.2f, float Half = 0.30f, float Cap = 0.36f) : Part
{
    /// <summary>The two brick boxes — the shaft, and the lipped cap over it.</summary>
    public override void Build(Site s)
    {
        Vector3 c = s.C;
        // Offsets are measured from the right edge and back from centre; with W 6 and FromRight
        // 1.33, the shaft sits 1.67 right of centre.
        Vector3 p = new(c.X + s.W / 2f - FromRight, 0f, c.Z - s.D * Back);
        float y0 = s.Y(new Level(Base.Eaves, 0f, 0f, 0.30f));
        float y1 = s.Y(new Level(Base.Eaves, 0.5f, 0f, 1f));
        // The shaft is centred halfway between y0 and y1, so its half-height is half their gap.
        Shapes.Box(s.Surf("brick"), p + Y * ((y0 + y1) / 2f), X, Y, Z, Half, (y1 - y0) / 2f, Half, 0.50f);
        // Cap centre sits 0.06 over y1 with half-height 0.08, so it overlaps the shaft top by
        // 0.02.
        Shapes.Box(s.Surf("brick"), p + Y * (y1 + 0.06f), X, Y, Z, Cap, 0.08f, Cap, 0.60f);
    }
}
