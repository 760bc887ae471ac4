namespace TorsaTec.Art.Kit;

/// <summary>A named, reusable dwelling recipe:
/// one-storey and two-storey houses share the recipe, only the storey count, pitch
/// and recess change.</summary>
public sealed record HouseDesign(
    string Name,
    BuildingRecipe Recipe,
    BuildingStyle Style,
    int Storeys = 1,
    float Pitch = 1.00f,
    float Recess = 0f,
    string About = "");
