/*
 * Defines a front-face Emblem part and a static table of building styles and recipes. Each style
 * maps role names to material names, and each recipe pairs a label with an ordered list of Part
 * records whose Build methods take a Site and emit geometry through Shapes. The Workshop recipe
 * reuses the House parts. The league hall's parts share inset and height values so that its upper
 * storey sits on the top of its skirt roof.
 */
namespace TorsaTec.Art.Kit;

using System.Linq;
using System.Numerics;
using TorsaTec.Art.Geometry;

/// <summary>
/// Draws a round badge of radius R at level At, offset 0.12 along Z from the site's At.Z, with the
/// disc faces pointing along Part.Z.
/// </summary>
public sealed record Emblem(Level At, float R = 0.55f, string Role = "gold") : Part
{
    public override void Build(Site s)
    {
        var c = new Vector3(s.C.X, s.Y(At), s.At.Z + 0.12f);
        Shapes.Disc(s.Surf(Role), c + Part.Z * 0.06f, Part.Z, R * 0.7f, sides: 12);
        // A 12-sided tube of radius R spanning ±0.06 around the centre forms the rim, and its
        // front end is level with the 0.7R disc.
        Shapes.Tube(s.Surf(Role), new[] { c - Part.Z * 0.06f, c + Part.Z * 0.06f }, new[] { R, R }, sides: 12, tone: _ => 0.5f);
        // The red centre sits at 0.07, 0.01 ahead of the role-coloured disc at 0.06, so the two
        // faces never share a plane. With the league hall's R of 0.6, the rim is 0.6, the disc
        // 0.42 and the red centre 0.168.
        Shapes.Disc(s.Surf("red"), c + Part.Z * 0.07f, Part.Z, R * 0.28f, sides: 10);
    }
}

/// <summary>Styles and recipes for the region's buildings.</summary>
public static class HoennRecipes
{
    public static readonly BuildingStyle Plank = new() { Materials = new Dictionary<string, string> { ["wall"] = "plank_wall", ["trim"] = "wood" } };
    /// <summary>
    /// The with expression copies Plank but swaps in a new dictionary, so Painted holds only the
    /// roles listed here and Plank's own map is left unchanged.
    /// </summary>
    public static readonly BuildingStyle Painted = Plank with { Materials = new Dictionary<string, string> { ["wall"] = "plank_green", ["trim"] = "wood" } };
    public static readonly BuildingStyle Modern = new() { Materials = new Dictionary<string, string> { ["wall"] = "wall_white" } };
    /// <summary>
    /// These post, trim and lantern roles match the role strings that the league hall's parts pass
    /// or default to, such as Posts and Band using post and UpperStorey defaulting its beam to post
    /// and its balls to lantern.
    /// </summary>
    public static readonly BuildingStyle League = new() { Materials = new Dictionary<string, string> { ["wall"] = "wall_white", ["post"] = "lacquer_red", ["trim"] = "lacquer_red", ["lantern"] = "gold" } };

    public static readonly BuildingRecipe House = new("timber house", new Part[]
    {
        new Footing(),
        new Walls(Tone: 0.55f),
        new Leaves("door", Width: 1f, Height: 1.6f, At: new[] { 0f }, 0.5f, 0f, 0.02f, 0f, -0.15f),
        new Logs(R: 0.15f),
        new WindowRow(new Level(Base.Floor, 0, 0.62f, 0), Start: 0.75f, Step: 1.9f, 0.4f, 1.17f, 0.58f, 0.8f),
        new Step(0.6f, 0.3f, 0.32f),
        new Roof(),
    });

    public static readonly BuildingRecipe PaintedHouse = new("painted house", new Part[]
    {
        new Footing(),
        new Walls(Tone: 0.55f),
        new Leaves("door", Width: 1f, Height: 1.6f, At: new[] { 0f }, 0.5f, 0f, 0.02f, 0f, -0.2f),
        new Logs(R: 0.15f),
        new Porthole(new Level(Base.Floor, 0, 0.34f, 0), R: 0.18f, OfWidth: 0.36f),
        new WindowRow(new Level(Base.Floor, 0, 0.82f, 0), Start: 0.6f, Step: 2.4f, 0.4f, 1.17f, 0.58f, 0.6f),
        new Step(0.6f, 0.3f, 0.32f),
        new Roof(),
    });

    public static readonly BuildingRecipe Center = new("center", new Part[]
    {
        new Footing(),
        new Walls(Tone: 0.65f),
        new Leaves("frame", Width: 1f, Height: 1.9f, At: new[] { -0.52f, 0.52f }, 0.5f, 0.5f, 0.03f),
        new GlassBand(new Level(Base.Floor, 0, 0.52f, 0), Half: 0.28f),
        new PokeBallMark(0.84f),
        new Step(HalfX: 1.5f, 0.5f, Inset: 0.55f),
        new SweepRoof(),
    });

    public static readonly BuildingRecipe Mart = new("mart", new Part[]
    {
        new Footing(),
        new Walls(Tone: 0.62f),
        new Leaves("frame", Width: 1f, Height: 1.8f, At: new[] { -0.5f, 0.5f }, 0.5f, 0.5f, 0.03f),
        new GlassBand(new Level(Base.Floor, 0, 0.5f, 0), Half: 0.28f),
        new Signboard("sign", new Level(Base.Eaves, -0.4f, 0, 0), Half: new Vector3(1.2f, 0.3f, 0.1f), Inset: 0.12f, Bar: new Vector3(0.75f, 0.07f, 0.02f), BarInset: 0.23f),
        new Step(HalfX: 1.3f, 0.4f, Inset: 0.4f),
        new SweepRoof(),
    });

    public static readonly BuildingRecipe Institute = new("institute", new Part[]
    {
        new Footing(),
        new Walls(Tone: 0.62f),
        new Leaves("frame", Width: 1f, Height: 1.9f, At: new[] { -0.5f, 0.5f }, 0.5f, 0.5f, 0.03f),
        new GlassBand(new Level(Base.Floor, 0, 0.42f, 0), Half: 0.28f),
        new GlassBand(new Level(Base.Floor, 0, 0.8f, 0), Half: 0.28f, Margin: 0.3f),
        new Step(HalfX: 1.3f, 0.4f, Inset: 0.4f),
        new FlatRoof("footing", Thick: 0.3f, Overhang: 0.2f),
        new Radome(OfWidth: 0.22f, R: 0.9f, Thick: 0.3f),
    });

    // The timber house with a chimney added.
    public static readonly BuildingRecipe Workshop = new("workshop", House.Parts.Append(new Chimney(1.2f)).ToList());

    // A two-storey hall: deep footing, lacquer posts, an Emblem, a swept skirt roof,
    // then an inset second storey with a roof of its own.
    public static readonly BuildingRecipe LeagueHall = new("league", new Part[]
    {
        new Footing(0.3f),
        new Walls(Tone: 0.62f),
        new Leaves("lacquer_red", Width: 1.2f, Height: 2.2f, At: new[] { -0.6f, 0.6f }, 0.4f, 0f, 0.02f),
        new Posts("post", 1.5f, 0.16f, Out: 0.08f, Tone: 0.45f),
        new Band("post", Y: 1, W: 0.12f, Pro: 0.1f),
        new Emblem(new Level(Base.Floor, 0f, 0.86f, 0f), R: 0.6f),
        new Step(HalfX: 2.2f, 0.6f, Inset: 0.7f),
        new Skirt(Rise: 0.55f, Overhang: 0.9f, Inset: 1.1f, Upturn: 0.32f),
        new UpperStorey(Inset: 1.1f, Height: 0.8f),
        new UpperRoof(Inset: 1.1f, Height: 0.8f, RiseK: 0.65f, Overhang: 0.3f),
    });
}
