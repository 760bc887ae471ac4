using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>
/// Where the output goes and the heights a building is measured in: the target mesh, the
/// footprint position and size, wall height, roof rise, footing sink and the building style.
/// </summary>
public sealed class Site(ArtMesh mesh, Vector3 at, float w, float d, float wallH, float rise,
                         float sink, BuildingStyle style, string? roof = null)
{
    public ArtMesh Mesh { get; } = mesh;
    public Vector3 At { get; } = at;
    /// <summary>
    /// Width runs along X; the beam and arms of the gable cross span it about C.X.
    /// </summary>
    public float W { get; } = w;
    /// <summary>
    /// Depth runs along Z. C lies D/2 toward -Z from At, so At marks the footprint's middle.
    /// </summary>
    public float D { get; } = d;
    /// <summary>Visible-wall height.</summary>
    public float WallH { get; } = wallH;
    /// <summary>The gable's height above the eaves.</summary>
    public float Rise { get; } = rise;
    /// <summary>How far the footing sinks into the terrain.</summary>
    public float Sink { get; } = sink;
    /// <summary>
    /// Roles resolve through this style before the mesh, so a recipe's roles must exist in every
    /// style it is built with.
    /// </summary>
    public BuildingStyle Style { get; } = style;
    /// <summary>The roof's name, if any.</summary>
    public string? Roof { get; } = roof;

    /// <summary>The façade line's centre.</summary>
    public Vector3 C => At - Vector3.UnitZ * (D / 2f);
    /// <summary>The footing's top.</summary>
    public float Y0 => At.Y + 0.25f;
    /// <summary>The eave line (Y0 + WallH).</summary>
    public float Top => Y0 + WallH;
    /// <summary>The door opening's width.</summary>
    public float DoorW { get; set; }
    /// <summary>The window columns' positions along the façade (metres from the centreline).</summary>
    public List<float> Columns { get; } = [];
    /// <summary>
    /// NaN until a part sets it. NaN compares false with everything, so test it with float.IsNaN.
    /// Example for Y(Level): Floor with OfWall 0.62 and WallH 3 gives Y0 + 1.86.
    /// </summary>
    public float DoorX { get; set; } = float.NaN;

    /// <summary>The material the building's style packs under the named role.</summary>
    public Surface Surf(string role) => this.Mesh.Surf(this.Style.Material(role));

    /// <summary>Resolves a named wall level to its world height.</summary>
    public float Y(Level l) => (l.From switch
    {
        Base.Ground => this.At.Y,           // the terrain at the spot
        Base.Floor  => this.Y0,             // the footing's top
        Base.Eaves  => this.Top,            // the eaves
        _           => this.Top + this.Rise, // the roof's ridge
    }) + this.WallH * l.OfWall + this.Rise * l.OfRise + l.Offset;
}

/// <summary>A world level a kit element sits at: a named base plus an offset and fractions of wall/rise.</summary>
public readonly record struct Level(Base From, float Offset = 0f, float OfWall = 0f, float OfRise = 0f);
