using System.Numerics;
using TorsaTec.Art;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Kit;
using TorsaTec.Art.Materials;
using TorsaTec.Art.Props;

namespace TorsaTec.Tests.Art;

public class MeshTests
{
    /// <summary>The mesh has triangles, all of them under materials the kit knows.</summary>
    internal static void Drawable(ArtMesh m)
    {
        Assert.True(m.Triangles > 0);
        Assert.All(m.Surfaces.Where(s => s.Count > 0), s => Assert.True(KitMaterials.All.ContainsKey(s.Material), s.Material));
    }

    static ArtMesh Made(Action<ArtMesh> make) { var m = new ArtMesh(); make(m); return m; }

    [Fact]
    public void TheTownsBuildingsBuildFromTheirRecipes()
    {
        Drawable(Made(m => Buildings.House(m, Vector3.Zero, 7, 5, 3, 2, "roof_red", mart: false)));
        Drawable(Made(m => Buildings.House(m, Vector3.Zero, 7, 5, 3, 2, "roof_red", mart: true)));
        Drawable(Made(m => Buildings.Center(m, Vector3.Zero, 8, 5, 3, 2)));
        Drawable(Made(m => Buildings.Gym(m, Vector3.Zero, 12, 8, 6)));
        Drawable(Made(m => Buildings.Lab(m, Vector3.Zero, 8, 5, 3, 2)));
        Drawable(Made(m => Buildings.Shed(m, Vector3.Zero, 6, 4, 3, 1.5f)));
        foreach (var design in KantoRecipes.Houses)
            Drawable(Made(m => Buildings.TownHouse(m, Vector3.Zero, 7, 5, 5.4f, "roof_blue", design)));
        Drawable(Made(m => Towers.Lighthouse(m, Vector3.Zero, 22, 0.4f)));
        Drawable(Made(m => Towers.IndigoLeague(m, Vector3.Zero, 12, 9, 0.4f)));
    }

    [Fact]
    public void EachRegionsRecipesBuildInTheirStyle()
    {
        Drawable(Made(m => HoennRecipes.LeagueHall.Build(m, Vector3.Zero, 11, 7, 3.2f, 2.6f, HoennRecipes.League, 0.3f, "tile_orange")));
        Drawable(Made(m => JohtoRecipes.Townhouse.Build(m, Vector3.Zero, 7, 5, 3, 2, JohtoRecipes.Ecruteak, 0.3f, "roof_maroon")));
        Drawable(Made(m => SinnohRecipes.Lodge.Build(m, Vector3.Zero, 8, 4.2f, 2.4f, 1.8f, SinnohRecipes.Timber, 0.3f, "roof_snow")));
    }

    [Fact]
    public void ADoorFilesItsPlaceForTheStepAfterIt()
    {
        var at = new Vector3(10, 0, 0);
        var m = new ArtMesh();
        new BuildingRecipe("door and step", [new Leaves("door", 1f, 1.6f, [0f], OfWidth: 0.25f), new Step(0.6f, 0.3f, 0.32f)])
            .Build(m, at, 8, 5, 3, 2, BuildingStyle.Kanto);
        // The step's footing box is centred on the door, a quarter of the width right of the middle.
        var foot = m.Surf("footing");
        Assert.Equal(12f, foot.P.Average(p => p.X), 3);
    }

    [Fact]
    public void TreesAndGroundPropsAreDrawable()
    {
        var rng = new Rng(3);
        foreach (var tree in new[] { Trees.Oak(1), Trees.Pine(1), Trees.Palm(1), Trees.Fir(1), Trees.TieredConifer(1),
                     Trees.Giant(1), Trees.HoneyTree(1), Trees.Bushy(1), Trees.BerryTree(1, "berry_oran") })
            Drawable(tree);
        Drawable(Made(m => Plants.Reeds(m.Surf("reeds"), rng, Vector3.Zero)));
        Drawable(Made(m => Rocks.Rock(m.Surf("stone"))));
        Drawable(Made(m => Bushes.Berry(m.Surf("bush_oran"), rng, Vector3.Zero)));
        Drawable(Made(m => Crystals.Cluster(m.Surf("crystal"), rng, Vector3.Zero)));
        Drawable(Made(m => Wilds.Stump(m, rng, Vector3.Zero, 0.4f, 0.8f)));
        foreach (var kind in Decor.Kinds) Drawable(Made(m => Decor.Place(kind, m, Vector3.Zero, 0, rng)));
        Drawable(Made(m => Stalls.Stall(m, Vector3.Zero, 3, 2, "awning_red", rng)));
        Drawable(Made(m => Lanterns.Post(m.Surf("wood"), m.Surf("glass"), Vector3.Zero, rng)));
        Drawable(Made(m => Treehouses.Treehouse(m, Vector3.Zero, 4, 1)));
        Drawable(Made(m => Furniture.TownSign(m, 2, 2, 0.3f)));
        Drawable(Made(m => Banking.Wall(m, Banking.Style.Concrete, 0, 12, 0, -2, _ => 0f, _ => 1f)));
        Drawable(Made(m => Furnishings.MineCart(m, Vector3.Zero, rng)));
        Drawable(Made(m => Statues.HoOh(m.Surf("stone"), Vector3.Zero)));
    }

    [Fact]
    public void EveryVenueHasAFinishGate()
    {
        foreach (var venue in FinishGates.Venues)
        {
            var m = new ArtMesh();
            var gate = FinishGates.Build(m, venue, 8, 4, 1);
            Assert.True(gate?.Top > 4, venue);
            Drawable(m);
        }
        Assert.Null(FinishGates.Build(new ArtMesh(), "nowhere", 8, 4, 1));
    }

    [Fact]
    public void AMergeTurnsScalesAndMovesAndARenameRegroups()
    {
        var one = new ArtMesh();
        Shapes.Disc(one.Surf("leaves"), Vector3.UnitX, Vector3.UnitY, 0.5f, 4);
        var m = new ArtMesh().Merge(one, new Vector3(0, 0, 5), MathF.PI / 2, 2f);
        Assert.Equal(new Vector3(0, 0, 3), m.Surf("leaves").P[0], new Vec3Close());
        var renamed = m.Merge(one.Renamed(new Dictionary<string, string> { ["leaves"] = "bark" }), Vector3.Zero)
            .Renamed(new Dictionary<string, string> { ["leaves"] = "bark" });
        Assert.Equal(["bark"], renamed.Surfaces.Select(s => s.Material));
        Assert.Equal(2 * one.Triangles, renamed.Triangles);
    }

    sealed class Vec3Close : IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 1e-4f;
        public int GetHashCode(Vector3 v) => 0;
    }
}
