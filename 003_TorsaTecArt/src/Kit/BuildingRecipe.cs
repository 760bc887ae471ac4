using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>
/// A declarative building: an ordered list of parts (foundation, walls, roof, door, windows, extras), each
/// built in place on a shared <see cref="Site"/>.
/// </summary>
/// <remarks>
/// The site describes one footprint: mesh, origin (centre of the ground footprint), width <c>w</c> (local X),
/// depth <c>d</c> (local Z), wall-top height <c>wallH</c>, roof pitch <c>rise</c>, foundation overhang
/// <c>sink</c>, the design language (<see cref="BuildingStyle"/>), and an optional roof surface name
/// <c>roof</c>.
/// </remarks>
public sealed record BuildingRecipe(string Name, IReadOnlyList<Part> Parts)
{
    /// <summary>Build every part in order.</summary>
    public void Build(ArtMesh m, Vector3 at, float w, float d, float wallH, float rise, BuildingStyle style,
        float sink = 0.3f, string? roof = null)
    {
        // The site carries the building's design language, so the same recipe reskins by swapping the style.
        var site = new Site(m, at, w, d, wallH, rise, sink, style, roof);
        // Parts run strictly in list order against one shared site, so each part sees the
        // footprint exactly as earlier parts left it.
        foreach (var p in Parts) p.Build(site);
    }
}

/// <summary>
/// A building's design language: its material palette by ROLE and its character forms (roof, window).
/// The same recipe reskins by swapping the style.
/// </summary>
/// <remarks>
/// A language is immutable and defaults to Kanto: an empty palette, the generic hip roof and framed windows.
/// </remarks>
public sealed record BuildingStyle
{
    /// <summary>Kanto: empty palette, generic hip roof, framed windows.</summary>
    public static readonly BuildingStyle Kanto = new();

    /// <summary>
    /// An empty palette makes Material return every role unchanged, so roles act as literal texture
    /// names.
    /// </summary>
    public IReadOnlyDictionary<string, string> Materials { get; init; } = new Dictionary<string, string>();
    public RoofForm Roof { get; init; } = Props.Buildings.HipRoof;
    /// <summary>
    /// The method group converts to a WindowForm delegate, so a style can swap in any method with
    /// the same signature.
    /// </summary>
    public WindowForm Window { get; init; } = FramedWindow;

    /// <summary>A material role resolved through this palette, or the role itself when unmapped (so a literal
    /// texture name still works).</summary>
    public string Material(string role) => Materials.TryGetValue(role, out var id) ? id : role;

    /// <summary>Generic framed window panel.</summary>
    public static void FramedWindow(Site site, Vector3 c, Vector3 right)
    {
        Props.Buildings.Panel(site.Surf("frame"), c - Shapes.Up * 0.5f, right, w: 1.17f, h: 1.0f, tone: .5f, mat: .5f);
        // Outward normal from right × up; with right = +X and up = +Y this gives +Z.
        var outn = Vector3.Cross(right, Shapes.Up);
        // The strip sits 0.04 below the panel's centre and 0.05 out along the normal, so it stands
        // proud of the frame face.
        Shapes.Box(site.Surf("paint"), c - Shapes.Up * 0.54f + outn * 0.05f, right, Shapes.Up, outn,
            0.665f, 0.05f, 0.07f);
    }
}
