using System.Numerics;

namespace TorsaTec.Art.Kit;

/// <summary>One step of a <see cref="BuildingRecipe"/>: builds itself onto the shared site. X, Y and
/// Z are the site's axes (Z toward the street).</summary>
public abstract record Part
{
    public static readonly Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;

    public abstract void Build(Site s);
}
