using TorsaTec.Art.Dressing;

namespace TorsaTec.Art.Kit;

/// <summary>Name the base tile's pixels: Ground = grass, Floor = a named floor tile.
/// Eaves are card-only data until 2x2 chimneys have somewhere to go.</summary>
public enum Base
{
    /// <summary>
    /// Ground is the first member, so an unset Base field defaults to grass rather than to a floor
    /// tile.
    /// </summary>
    Ground,
    Floor,
    /// <summary>
    /// Eaves and Ridge carry no pixel rule of their own in this enum. Per the summary, eaves stay
    /// card-only data, so treat both as data until something reads them.
    /// </summary>
    Eaves,
    Ridge,
}

/// <summary>How the door crowns its arch: none, a flat hood, or the classical pediment — the
/// front wall's own <see cref="RoofForm"/> continued over the lintel at the same slope.</summary>
public enum DoorHood
{
    /// <summary>
    /// None is the first member, so a default or unassigned hood draws no crown over the door.
    /// </summary>
    None,
    Flat,
    /// <summary>
    /// Gable reuses the front wall's RoofForm at the same slope. A gable hood therefore follows
    /// whatever roof form the building was given.
    /// </summary>
    Gable,
}

/// <summary>
/// The one roof form on the menu today — Primary's House, named for its
/// <c>Theme.mask</c> — so every caller passes this and nothing else; owned here rather
/// than by Primary<c>Dressing</c>.<c>GableRoof</c> so Garden and the Hall reach the
/// same delegate without depending on a ground that may seam into their packet.
/// </summary>
public delegate void RoofForm(
    Geometry.Surface s, System.Numerics.Vector3 c, float w, float d, float rise, float overhang, float inset);

/// <summary>
/// The lit opening a building's front carries, dispatched on the same declared word
/// as <see cref="RoofForm"/> — owned here for the same reason, so the Hall and
/// Garden kits reach a form without depending on Primary<c>Dressing</c> seaming
/// into their packet first.
/// </summary>
public delegate void WindowForm(Site site, System.Numerics.Vector3 c, System.Numerics.Vector3 right);
