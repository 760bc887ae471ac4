using System.Numerics;

namespace TorsaTec.Art.Kit;

/// <summary>
/// The Sinnoh house styles and building recipes.
/// </summary>
public static class SinnohRecipes
{
    // ── House styles ──

    /// <summary>Weathered timber walls with wooden trim and posts.</summary>
    public static readonly BuildingStyle Timber = new()
    {
        Materials = new Dictionary<string, string>
        {
            ["wall"] = "timber_sinnoh",
            ["trim"] = "wood",
            ["post"] = "wood",
        },
    };

    /// <summary>The painted house.</summary>
    public static readonly BuildingStyle Painted = new()
    {
        Materials = new Dictionary<string, string>
        {
            ["wall"] = "wall_sinnoh",
            ["trim"] = "paint",
            ["post"] = "paint",
        },
    };

    /// <summary>Stone walls with painted trim.</summary>
    public static readonly BuildingStyle Stone = new()
    {
        Materials = new Dictionary<string, string>
        {
            ["wall"] = "stone_wall",
            ["trim"] = "paint",
            ["post"] = "stone_wall",
        },
    };

    /// <summary>Cream-walled modern blocks.</summary>
    public static readonly BuildingStyle Modern = new()
    {
        Materials = new Dictionary<string, string>
        {
            ["wall"] = "wall_cream",
        },
    };

    /// <summary>Model work-station brick.</summary>
    public static readonly BuildingStyle Works = new()
    {
        Materials = new Dictionary<string, string>
        {
            ["wall"] = "brick_grey",
        },
    };

    // ── The recipes: footing, walls, door leaves, posts, windows, step, roof, chimney(s). ──

    /// <summary>Sinnoh's standard house, in whichever style the site names.</summary>
    public static readonly BuildingRecipe House = new("timber house",
    [
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.55f),
        new Leaves("door", 1f, 1.6f, [0f], 0.5f, 0f, 0.02f, 0f, -0.14f),
        new Posts("post", 99f, 0.1f, 0.05f, 0.45f),
        new WindowRow(new Level(Base.Floor, OfWall: 0.62f), 0.6f, 1.9f, 0.35f, 1.17f, 0.58f, 0.75f, false),
        new Step(0.6f, 0.3f, 0.32f, 0.5f),
        new Gable("roof", 1.25f, 0.35f, 0.4f, "trim"),
        new Chimney(0.9f, 0.55f, 0.28f, 0.34f),
    ]);

    /// <summary>The house with the traditional cross at the gable end: the same parts, the
    /// chimney replaced by the cross.</summary>
    public static readonly BuildingRecipe CrossHouse = new("cross house",
        [.. House.Parts.Take(House.Parts.Count - 1), new GableCross(1.25f, "trim")]);

    /// <summary>The lodge: the house on a raised footing with a wider step, a roof and two
    /// chimneys.</summary>
    public static readonly BuildingRecipe Lodge = new("lodge",
    [
        new Footing(0.15f, 0.45f),
        new Walls("wall", 0.55f),
        new Leaves("door", 1.2f, 1.7f, [0f], 0.5f, 0f, 0.02f, 0f, 0.05f),
        new Posts("post", 2.2f, 0.12f, 0.05f, 0.45f),
        new WindowRow(new Level(Base.Floor, OfWall: 0.6f), 0.7f, 1.7f, 0.4f, 1.17f, 0.58f, 0.85f, false),
        new Step(0.8f, 0.35f, 0.36f, 0.5f),
        new Roof("roof", 0.95f, 0.55f, 0.3f),
        new Chimney(1.1f, 0.3f, 0.32f, 0.4f),
        new Chimney(4.2f, 0.3f, 0.3f, 0.38f),
    ]);

    /// <summary>The Pokémon Center: taller walls, two framed bays, a glass band, a red hood,
    /// the Poké Ball mark, a wide step and a sweeping roof.</summary>
    public static readonly BuildingRecipe Center = new("center",
    [
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.62f),
        new Leaves("frame", 1f, 1.9f, [-0.52f, 0.52f], 0.5f, 0.5f, 0.03f, 0f, 0f),
        new GlassBand(new Level(Base.Floor, OfWall: 0.52f), 0.28f, 0.4f, "glass_blue", "paint"),
        new Hood("roof_red", 1.95f, 1.3f, 0.9f, 0.45f),
        new PokeBallMark(0.86f, 0.42f, 0.95f),
        new Step(1.5f, 0.5f, 0.55f, 0.5f),
        new SweepRoof("roof", 0.7f, 0.3f, 0.8f, 0.5f, "glass_blue", "paint"),
    ]);

    /// <summary>The Pokémon Mart: a glass band, a broad awning below the eaves and a flat
    /// roof.</summary>
    public static readonly BuildingRecipe Mart = new("mart",
    [
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.62f),
        new Leaves("frame", 1f, 1.8f, [-0.5f, 0.5f], 0.5f, 0.5f, 0.03f, 0f, 0f),
        new GlassBand(new Level(Base.Floor, OfWall: 0.5f), 0.28f, 0.4f, "glass_blue", "paint"),
        new Awning(new Level(Base.Eaves, Offset: -0.3f), 1f, 0.45f, 0.15f, "awning_blue"),
        new Step(1.3f, 0.4f, 0.4f, 0.5f),
        new FlatRoof("roof_flat", 0.35f, 0.25f, "trim_orange"),
    ]);

    /// <summary>The Windworks: upper windows, a wall awning above the floor and a flat
    /// roof.</summary>
    public static readonly BuildingRecipe Windworks = new("windworks",
    [
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.55f),
        new Leaves("frame", 1f, 1.9f, [-0.5f, 0.5f], 0.5f, 0.5f, 0.03f, 0f, 0f),
        new WindowRow(new Level(Base.Floor, OfWall: 0.6f), 0.6f, 2.2f, 0.4f, 1.17f, 0.58f, 1.4f, false),
        new Awning(new Level(Base.Floor, Offset: 2.35f), 0.8f, 0.35f, 0.6f, "awning_blue"),
        new Step(1.3f, 0.4f, 0.4f, 0.5f),
        new FlatRoof("roof_flat", 0.3f, 0.2f, "paint"),
    ]);
}
