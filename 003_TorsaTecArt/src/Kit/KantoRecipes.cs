using System.Numerics;

namespace TorsaTec.Art.Kit;

/// <summary>The first region's buildings: the house and its designs, the Mart, the Center, the gym,
/// the lab and the shed, all in <see cref="BuildingStyle.Kanto"/> unless a design names another.</summary>
public static class KantoRecipes
{
    public static readonly BuildingRecipe House = new("house",
    [
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.55f),
        new Leaves("door", 1f, 1.6f, [0f], 0.5f, 0f, 0.02f, 0f, -0.15f),
        new WindowRow(new Level(Base.Floor, OfWall: 0.6f), 0.6f, 1.9f, 0.35f, 1.17f, 0.58f, 0.75f, false),
        new Step(0.6f, 0.3f, 0.32f, 0.5f),
        new Roof("roof", 1f, 0.4f, 0.3f),
        new Chimney(1.33f, 0.2f, 0.3f, 0.36f),
    ]);

    public static readonly BuildingRecipe Mart = new("mart",
    [
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.62f),
        new Leaves("frame", 1f, 1.8f, [-0.5f, 0.5f], 0.5f, 0.5f, 0.03f, 0f, 0f),
        new GlassBand(new Level(Base.Floor, OfWall: 0.5f)),
        new Signboard("sign", new Level(Base.Eaves, -0.4f), new Vector3(1.2f, 0.3f, 0.1f),
            0.12f, new Vector3(0.75f, 0.07f, 0.02f), 0.23f),
        new Step(1.3f, 0.4f, 0.4f, 0.5f),
        new Roof("roof", 0.8f, 0.4f, 0.3f),
    ]);

    public static readonly BuildingRecipe Center = new("center",
    [
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.65f),
        new Leaves("frame", 1f, 1.9f, [-0.52f, 0.52f], 0.5f, 0.5f, 0.03f, 0f, 0f),
        new GlassBand(new Level(Base.Floor, OfWall: 0.52f)),
        new PokeBallMark(0.84f),
        new Step(1.5f, 0.5f, 0.55f, 0.5f),
        new SweepRoof("roof_center"),
    ]);

    public static readonly BuildingRecipe Gym = new("gym",
    [
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.6f),
        new GymFront(),
        new Roof("roof", 1f, 0.3f, 0.3f),
    ]);

    public static readonly BuildingRecipe Lab = new("lab",
    [
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.62f),
        new Leaves("frame", 1f, 1.9f, [-0.5f, 0.5f], 0.5f, 0.5f, 0.03f, 0f, 0f),
        new GlassBand(new Level(Base.Floor, OfWall: 0.42f)),
        new Step(1.3f, 0.4f, 0.4f, 0.5f),
        new FlatRoof(),
        new Radome(),
    ]);

    public static readonly BuildingRecipe Shed = new("shed",
    [
        new Footing(0.06f, 0.45f),
        new Walls("wall", 0.5f),
        new RollingDoor("metal", 0.5f, 2.6f, 0.5f, 0.7f),
        new Lintel("wood", new Level(Base.Floor, OfWall: 0.72f), new Vector3(1.4f, 0.07f, 0.07f), 0.06f),
        new Roof("roof_metal", 0.7f, 0.3f, 0.3f),
    ]);

    /// <summary>Timber trim and board decking, for the houses that carry a porch or dormers.</summary>
    public static readonly BuildingStyle Timber = new()
    {
        Materials = new Dictionary<string, string> { ["trim"] = "wood", ["deck"] = "boards" },
    };

    /// <summary>The town's house designs, in the order the street uses them.</summary>
    public static readonly IReadOnlyList<HouseDesign> Houses =
    [
        new("cottage", House, BuildingStyle.Kanto),
        new("two storeys", House, BuildingStyle.Kanto, Storeys: 2, Pitch: 0.8f),
        new("porch house", new("porch house", [.. House.Parts, new Porch()]), Timber, Recess: 1.5f),
        new("dormer house", new("dormer house", [.. House.Parts, new Dormer(0.25f)]), Timber, Pitch: 1.2f),
    ];

    /// <summary>A design for a house at <paramref name="x"/> along the street, other than the last two picked.</summary>
    public static int Pick(float x, int last, int lastLast)
    {
        int i = (int)((uint)((int)MathF.Floor(x) * 73856093) % (uint)Houses.Count);
        while (i == last || i == lastLast) i = (i + 1) % Houses.Count;
        return i;
    }
}
