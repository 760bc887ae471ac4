using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>
/// Clerestory glazing: a continuous horizontal run of blue glass around a wall,
/// broken only by a FrontDoor's footprint so it never looks like a cut awning.
/// The Pokémon Center's signature mood.
/// </summary>
public sealed record GlassBand(Level At, float Half = 0.28f, float Margin = 0.40f,
                               string Glass = "glass_blue", string Sill = "paint") : Part
{
    public override void Build(Site s)
    {
        float y = s.Y(At);
        float x0 = s.C.X - s.W / 2 + Margin, x1 = s.C.X + s.W / 2 - Margin;
        // With no door the first run spans the whole wall and the second collapses to zero length,
        // so the length check drops it.
        float kx0 = float.IsNaN(s.DoorX) ? x1 : s.DoorX - s.DoorW / 2 - 0.25f;
        float kx1 = float.IsNaN(s.DoorX) ? x1 : s.DoorX + s.DoorW / 2 + 0.25f;

        // Two runs, either side of the door; the 0.25 gap beyond each door edge clears the side
        // frames, which reach 0.14 out.
        foreach (var (a, b) in new[] { (x0, kx0), (kx1, x1) })
        {
            // Skips slivers under 0.30 wide, for example when the door sits close to a margin.
            if (b - a < 0.30f) continue;
            Shapes.Box(s.Surf(Glass), new Vector3((a + b) / 2, y, s.At.Z + 0.03f),
                X, Y, Z, (b - a) / 2, Half, 0.03f, 0.6f);
            // The sill sits just under the glass and is 0.05 wider at each end, so it reads as a
            // ledge.
            Shapes.Box(s.Surf(Sill), new Vector3((a + b) / 2, y - Half - 0.05f, s.At.Z + 0.06f),
                X, Y, Z, (b - a) / 2 + 0.05f, 0.05f, 0.06f, 0.6f);
        }
    }
}
