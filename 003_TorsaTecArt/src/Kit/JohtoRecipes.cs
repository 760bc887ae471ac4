using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Props;

namespace TorsaTec.Art.Kit;

/// <summary>
/// Region grammar: a townhouse, a farmhouse, the Center and the Poké Mart,
/// plus styles for a pagoda, a country house and a modern block. Same parts,
/// different words: the Center/Poké Mart/house sub-biome mosaic.
/// </summary>
public static class JohtoRecipes
{
    /// <summary>Pagoda round lattice: a framed disc, a twelve-segment rim and a cross of beams.</summary>
    public static void RoundLattice(Site site, Vector3 c, Vector3 right)
    {
        // Outward normal of the wall plane, used to lift each layer off the wall.
        var n = Vector3.Cross(right, Vector3.UnitY);
        var up = Vector3.UnitY;
        // rim(12) lands on the same point as rim(0), so the loop below closes without wrapping the
        // index.
        Vector3 rim(int k)
        {
            float a = 2 * MathF.PI * k / 12;
            return c + n * 0.03f + (right * MathF.Cos(a) + up * MathF.Sin(a)) * 0.42f;
        }
        // The disc sits at 0.01 and the beams at 0.03, so the layers stack in front of one another
        // instead of overlapping in one plane.
        Shapes.Disc(site.Surf("frame"), c + n * 0.01f, n, 0.42f, 12, 0.5f);
        // Twelve chords join neighbouring rim points into a twelve-sided ring of radius 0.42.
        for (int k = 0; k < 12; k++) Shapes.Beam(site.Surf("post"), rim(k), rim(k + 1), 0.08f, 0.06f, 0.45f, n);
        // The horizontal and vertical beams each span the full 0.84 diameter and cross at the
        // centre.
        Shapes.Beam(site.Surf("post"), c + n * 0.03f - right * 0.42f, c + n * 0.03f + right * 0.42f, 0.05f, 0.04f, 0.42f, n);
        Shapes.Beam(site.Surf("post"), c + n * 0.03f - up * 0.42f, c + n * 0.03f + up * 0.42f, 0.05f, 0.04f, 0.42f, n);
    }

    /// <summary>Pagoda tower: lacquered posts and trim, cushion-roofed lantern, round lattice windows.</summary>
    public static readonly BuildingStyle Ecruteak = new()
    {
        Materials = new Dictionary<string, string>
        {
            ["post"] = "lacquer", ["trim"] = "lacquer", ["lantern"] = "roof_cushion",
        },
        Window = new WindowForm(RoundLattice),
    };

    /// <summary>Country farmhouse: exposed wooden posts and trim.</summary>
    public static readonly BuildingStyle Country = new()
    {
        Materials = new Dictionary<string, string>
        {
            ["post"] = "wood", ["trim"] = "wood",
        },
    };

    /// <summary>Modern block: crisp white walls with cushion-coloured ribs.</summary>
    public static readonly BuildingStyle Modern = new()
    {
        Materials = new Dictionary<string, string>
        {
            ["wall"] = "wall_white", ["rib"] = "roof_cushion",
        },
    };

    /// <summary>Two-storey frontage: a skirt roof over the lower storey, an upper storey with its own roof.</summary>
    public static readonly BuildingRecipe Townhouse = new("townhouse", new Part[]
    {
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.6f),
        new Leaves("door", 1.1f, 1.6f, new[] { 0f }, 0.5f, 0f, 0.02f),
        new Posts("post", 1.6f, 0.1f, 0.05f, 0.45f),
        new Band("post", 1.0f, 0.09f, 0.07f, 0.5f),
        new WindowRow(new Level(Base.Floor, 0, 0.58f, 0), 0.8f, 1.8f, 0.6f,
            0.84f, 0.42f, 0.85f),
        new Step(0.6f, 0.3f, 0.32f, 0.5f),
        new Skirt("roof", 0.5f, 0.75f, 0.8f, 0.28f),
        new UpperStorey("wall", 0.8f, 0.75f, "post", "lantern"),
        new UpperRoof("roof", 0.8f, 0.75f, 0.75f, 0.55f, 0.25f),
    });

    /// <summary>Rustic farmhouse with a gable roof and a timber lintel over the door.</summary>
    public static readonly BuildingRecipe Farmhouse = new("farmhouse", new Part[]
    {
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.55f),
        new Leaves("door", 1.0f, 1.6f, new[] { 0f }, 0.5f, 0f, 0.02f, 0.5f),
        new Posts("post", 99f, 0.09f, 0.05f, 0.45f),
        new Lintel("trim", new Level(Base.Floor, 1.66f, 0, 0), new Vector3(0.62f, 0.07f, 0.07f), 0.06f, 0.55f),
        new Step(0.6f, 0.3f, 0.32f, 0.5f),
        new WindowRow(new Level(Base.Eaves, -1.5f, 0, 0), 0.58f, 1.92f, 0.33f,
            1.17f, 0.58f, 0.67f),
        new Gable("roof", 1.15f, 0.35f, 0.45f, "trim"),
    });

    /// <summary>Pokémon Center: glazed band, a cushion hood over the entrance, a ball mark on the hood and a cushion roof.</summary>
    public static readonly BuildingRecipe Center = new("center", new Part[]
    {
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.65f),
        new Leaves("frame", 1.0f, 1.9f, new[] { -0.52f, 0.52f }, 0.5f, 0.5f, 0.03f, 0f, 0f),
        new GlassBand(new Level(Base.Floor, 0, 0.5f, 0)),
        new Hood("roof_cushion", 1.95f, 1.35f, 1.0f, 0.5f),
        new PokeBallMark(0.82f, 0.42f, 1.05f),
        new Step(1.5f, 0.5f, 0.55f, 0.5f),
        new CushionRoof("roof", 0.6f, 0.35f, 0.7f, 0.3f, "paint"),
    });

    /// <summary>Poké Mart: glazed band, signboard and vault roof.</summary>
    public static readonly BuildingRecipe Mart = new("mart", new Part[]
    {
        new Footing(0.08f, 0.45f),
        new Walls("wall", 0.62f),
        new Leaves("frame", 1.0f, 1.8f, new[] { -0.5f, 0.5f }, 0.5f, 0.5f, 0.03f, 0f, 0f),
        new GlassBand(new Level(Base.Floor, 0, 0.5f, 0)),
        new Signboard("sign", new Level(Base.Eaves, -0.4f, 0, 0), new Vector3(1.2f, 0.3f, 0.1f),
            0.12f, new Vector3(0.75f, 0.07f, 0.02f), 0.23f, 0.5f, 0.7f),
        new Step(1.3f, 0.4f, 0.4f, 0.5f),
        new VaultRoof("roof", 0.9f, 0.3f, "wall", "rib", 3),
    });
}
