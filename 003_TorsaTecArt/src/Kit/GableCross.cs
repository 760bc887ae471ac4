using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>
/// The cross on the gable face of a traditional frame house: a horizontal beam across the face
/// plus two diagonal arms rising from either side toward the ridge.
/// </summary>
public sealed record GableCross(float RiseK = 1f, string Role = "trim") : Part
{
    /// <summary>
    /// Arms run from just above the beam up to 80% of the attic height, each stopping 0.12 short of
    /// the centreline so the two tips don't overlap.
    /// </summary>
    public override void Build(Site s)
    {
        // RiseK scales the site's rise. The recipes pass 1.25, so the arms follow a taller slope
        // than Rise alone.
        float attic   = s.Rise * this.RiseK;            // the gable's slope height this cross sits on
        float faceZ   = s.At.Z + 0.05f;                 // a hair proud of the gable face
        // For example, W = 6 gives a half-span of 3 × 0.62 = 1.86 either side of centre.
        float arm     = (s.W / 2f) * 0.62f;             // the half-span of the crossed arms
        Surface w     = s.Surf(this.Role);

        // The horizontal beam of the cross, high across the face.
        Shapes.Beam(w, new Vector3(s.C.X - s.W / 2f + 0.1f, s.Top + 0.06f, faceZ),
                       new Vector3(s.C.X + s.W / 2f - 0.1f, s.Top + 0.06f, faceZ), 0.14f, 0.12f, 0.5f, Part.Z);
        // The two diagonal arms (either side up toward the ridge).
        foreach (int sign in new[] { -1, 1 })
            Shapes.Beam(w, new Vector3(s.C.X + sign * arm, s.Top + 0.1f, faceZ),
                           new Vector3(s.C.X + sign * 0.12f, s.Top + attic * 0.8f, faceZ), 0.10f, 0.08f, 0.5f, Part.Z);
    }
}
