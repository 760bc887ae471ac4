/*
 * Checks the art kit's builders by running each into a fresh ArtMesh and measuring the result.
 * Drawable asserts that a mesh has triangles and uses only kit materials. Bounds takes the box
 * around all points, or around one material's points, and Has asks whether a material has a
 * non-empty surface. Tests compare these boxes with the sizes passed to buildings, towers, trees
 * and props, and also check merging, renaming and icosphere winding. Drawable is internal so the
 * terrain tests can put their own meshes through it.
 */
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
        // Empty surfaces are skipped, so a builder may leave an unused material behind without
        // failing. The material name is the failure message.
        Assert.All(m.Surfaces.Where(s => s.Count > 0), s => Assert.True(KitMaterials.All.ContainsKey(s.Material), s.Material));
    }

    /// <summary>
    /// Each check starts from an empty mesh, so nothing left by another builder can widen a box.
    /// </summary>
    static ArtMesh Made(Action<ArtMesh> make) { var m = new ArtMesh(); make(m); return m; }

    /// <summary>The lowest and highest corners of a mesh, or of its surfaces in one material.</summary>
    static (Vector3 Lo, Vector3 Hi) Bounds(ArtMesh m, string? material = null)
    {
        // Aggregate without a seed throws on an empty list, so asking for a material the mesh
        // lacks fails the test rather than giving a box.
        var ps = m.Surfaces.Where(s => material == null || s.Material == material).SelectMany(s => s.P).ToList();
        // Vector3.Min and Max work per component, so Lo and Hi are the corners of the box around
        // the points, not necessarily points of the mesh.
        return (ps.Aggregate(Vector3.Min), ps.Aggregate(Vector3.Max));
    }

    static bool Has(ArtMesh m, string material) => m.Surfaces.Any(s => s.Material == material && s.Count > 0);

    [Fact]
    public void TheTownsBuildingsBuildFromTheirRecipes()
    {
        // A house's walls stand its width across and its depth back from its front, up to the eaves.
        var house = Made(m => Buildings.House(m, new Vector3(10, 0, 0), 7, 5, 3, 2, "roof_red"));
        Drawable(house);
        // Placed at x 10 with width 7, the walls span 10 ± 3.5, that is 6.5 to 13.5. Depth 5 puts
        // the back at z -5 and the front at z 0. The asserted height runs from 0.25 to 3.25, which
        // is the 3 passed in, raised by 0.25.
        Assert.Equal(new Vector3(6.5f, 0.25f, -5), Bounds(house, "wall").Lo, new Vec3Close());
        Assert.Equal(new Vector3(13.5f, 3.25f, 0), Bounds(house, "wall").Hi, new Vec3Close());
        // The pitched roof must rise more than 1.25 above the 3.25 eaves.
        Assert.True(Bounds(house, "roof_red").Hi.Y > 4.5f);
        // A mart shows its glass band; a flat roof stands in place of the roof and chimney.
        var mart = Made(m => Buildings.House(m, Vector3.Zero, 7, 5, 3, 2, "roof_red", mart: true));
        Drawable(mart);
        // The plain house built above is the control: the glass material may appear only in the
        // mart.
        Assert.True(Has(mart, "glass_blue") && !Has(house, "glass_blue"));
        var flat = Made(m => Buildings.House(m, Vector3.Zero, 7, 5, 3, 2, "roof_red", roofFlat: true));
        Assert.False(Has(flat, "roof_red"));
        // Without the pitched roof, the top stays 0.5 to 1 above the height 3.
        Assert.InRange(Bounds(flat).Hi.Y, 3.5f, 4f);
        Drawable(Made(m => Buildings.Center(m, Vector3.Zero, 8, 5, 3, 2)));
        Drawable(Made(m => Buildings.Gym(m, Vector3.Zero, 12, 8, 6)));
        Drawable(Made(m => Buildings.Lab(m, Vector3.Zero, 8, 5, 3, 2)));
        Drawable(Made(m => Buildings.Shed(m, Vector3.Zero, 6, 4, 3, 1.5f)));
        // A town house's storeys raise its eaves.
        foreach (var design in KantoRecipes.Houses)
        {
            var town = Made(m => Buildings.TownHouse(m, Vector3.Zero, 7, 5, 5.4f, "roof_blue", design));
            Drawable(town);
            // Each storey is allowed 3.3 of height, so a three-storey design must top 9.9. The
            // design name labels a failure.
            Assert.True(Bounds(town).Hi.Y > 3.3f * design.Storeys, design.Name);
        }
        Drawable(Made(m => Towers.Lighthouse(m, Vector3.Zero, 22, 0.4f)));
        Drawable(Made(m => Towers.IndigoLeague(m, Vector3.Zero, 12, 9, 0.4f)));
    }

    [Fact]
    public void EachTowerStandsOnItsPlaceAsTallAndWideAsItsSizes()
    {
        // This sits off the origin, so a builder that ignored its position would fail the centring
        // check.
        var at = new Vector3(20, 0, -5);
        void Stands(Action<ArtMesh> make, float tall, float wide)
        {
            var m = Made(make);
            Drawable(m);
            var (lo, hi) = Bounds(m);
            // Height may fall 0.1 short of the expected value or overrun it by 0.5.
            Assert.InRange(hi.Y, tall - 0.1f, tall + 0.5f);
            // Width along x is allowed 90% to 130% of the expected value.
            Assert.InRange(hi.X - lo.X, wide * 0.9f, wide * 1.3f);
            // The box centre must lie within 0.5 of the placed x. Z is not checked.
            Assert.Equal(at.X, (lo.X + hi.X) / 2, 0.5f);
        }
        // For several towers, the expected width is a fraction of the height: here 0.3 × 31 = 9.3.
        Stands(m => Towers.PokemonTower(m, at, 31), 31, 31 * 0.3f);
        Stands(m => Towers.PowerStacks(m, at, 27, 4.6f), 27, 4.6f);
        Stands(m => Towers.DeptStore(m, at, 17.5f, 19.5f), 19.5f, 17.5f);
        Stands(m => Towers.Palace(m, at, 12, 7), 7, 12);
        Stands(m => Towers.Mirage(m, at, 16, new Rng(9), 0.8f), 16, 16 * 0.44f);
        Stands(m => Towers.Rocket(m, at, 14), 14, 14 * 0.36f);
        Stands(m => Towers.Lattice(m, at, 10, 2.2f, 0.3f), 10, 2.2f);
        // A pagoda's storeys stack to its spire; a burnt one is charred and broken off lower.
        Stands(m => Towers.Pagoda(m, at, 8, 9, 2.4f, new Rng(3), false, 0.4f), 10 * 2.4f, 8);
        var burnt = Made(m => Towers.Pagoda(m, at, 8, 2, 2.4f, new Rng(4), true, 0.4f));
        // The burnt pagoda, given 2 storeys, must top out between 4.8 and 7.2.
        Assert.InRange(Bounds(burnt).Hi.Y, 2 * 2.4f, 3 * 2.4f);
        // The burnt materials replace lacquer rather than being added beside it.
        Assert.True(Has(burnt, "burnt") && Has(burnt, "char") && !Has(burnt, "lacquer"));
        Assert.InRange(Bounds(TorsaTec.Art.Dressing.Meadow.BigTree(3, 30)).Hi.Y, 24f, 36f);
        // A turbine's mast reaches its hub; the rotor it hands back turns round its own origin.
        ArtMesh rotor = null!;
        // The mast is expected to reach 11.4, which is 0.4 above the 11 given. The width of 0.8
        // can only hold if the blades are kept out of m and returned apart.
        Stands(m => rotor = Towers.Turbine(m, at, 11, 0.3f), 11.4f, 0.8f);
        // Every rotor point lies within 4.95 (0.45 × 11) of the rotor's own origin, plus up to 0.3
        // more, so the rotor can be spun in place before it is moved to the hub.
        Assert.InRange(rotor.Surfaces.SelectMany(s => s.P).Max(p => p.Length()), 11 * 0.45f, 11 * 0.45f + 0.3f);
    }

    [Fact]
    public void EachRegionsRecipesBuildInTheirStyle()
    {
        // The style's palette stands in for the recipe's roles, and the roof is the one given.
        void InStyle(ArtMesh m, string roof, string[] shown, string[] replaced)
        {
            Drawable(m);
            // Palette materials listed as shown must appear, and the role names they stand for
            // must be absent, so the style's substitution really took place.
            Assert.True(Has(m, roof), roof);
            Assert.All(shown, mat => Assert.True(Has(m, mat), mat));
            Assert.All(replaced, role => Assert.False(Has(m, role), role));
        }
        // Each case builds one region's recipe with that region's style and a roof override. It
        // then names the palette materials expected and the role names that must not survive.
        InStyle(Made(m => HoennRecipes.LeagueHall.Build(m, Vector3.Zero, 11, 7, 3.2f, 2.6f, HoennRecipes.League, 0.3f, "tile_orange")),
            "tile_orange", ["wall_white", "lacquer_red"], ["wall", "post"]);
        InStyle(Made(m => JohtoRecipes.Townhouse.Build(m, Vector3.Zero, 7, 5, 3, 2, JohtoRecipes.Ecruteak, 0.3f, "roof_maroon")),
            "roof_maroon", ["lacquer"], ["post", "trim"]);
        InStyle(Made(m => SinnohRecipes.Lodge.Build(m, Vector3.Zero, 8, 4.2f, 2.4f, 1.8f, SinnohRecipes.Timber, 0.3f, "roof_snow")),
            "roof_snow", ["timber_sinnoh"], ["wall", "post"]);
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
        // The door is 0.25 of the width 8, which is 2, to the right of the building at x 10. So
        // the footing's mean x must be 12 to three places. The step comes after the door in the
        // recipe list.
        Assert.Equal(12f, foot.P.Average(p => p.X), 3);
    }

    [Fact]
    public void TreesAndGroundPropsAreDrawable()
    {
        // One seeded Rng is shared by every prop below in order, so results repeat from run to run
        // but depend on call order.
        var rng = new Rng(3);
        // A tree stands up from its root at the origin.
        foreach (var tree in new[] { Trees.Oak(1), Trees.Pine(1), Trees.Palm(1), Trees.Fir(1), Trees.TieredConifer(1),
                     Trees.Giant(1), Trees.HoneyTree(1), Trees.Bushy(1), Trees.BerryTree(1, "berry_oran") })
        {
            Drawable(tree);
            var (lo, hi) = Bounds(tree);
            // A root may sink up to 1 below the ground or start up to 0.3 above it.
            Assert.InRange(lo.Y, -1f, 0.3f);
            Assert.True(hi.Y > 1f);
            // The horizontal distance of the box centre from the origin, with height dropped, must
            // be under 2.
            Assert.InRange((((lo + hi) / 2) with { Y = 0 }).Length(), 0f, 2f);
        }
        // A ground prop stands where it is put, on the ground.
        var at = new Vector3(10, 0, -4);
        void Put(Action<ArtMesh> make)
        {
            var m = Made(make);
            Drawable(m);
            var (lo, hi) = Bounds(m);
            // The same rule applies as for trees, but measured from the placed point instead of
            // the origin.
            Assert.InRange(Vector3.Distance(at, ((lo + hi) / 2) with { Y = 0 }), 0f, 2f);
            Assert.InRange(lo.Y, -1f, 0.6f); // a bush's cards are drawn about their centres
        }
        Put(m => Plants.Reeds(m.Surf("reeds"), rng, at));
        Put(m => Rocks.Rock(m.Surf("stone"), at: at));
        Put(m => Bushes.Berry(m.Surf("bush_oran"), rng, at));
        Put(m => Crystals.Cluster(m.Surf("crystal"), rng, at));
        Put(m => Wilds.Stump(m, rng, at, 0.4f, 0.8f));
        // Every decor kind listed must pass the same placement checks.
        foreach (var kind in Decor.Kinds) Put(m => Decor.Place(kind, m, at, 0, rng));
        Put(m => Stalls.Stall(m, at, 3, 2, "awning_red", rng));
        Put(m => Lanterns.Post(m.Surf("wood"), m.Surf("glass"), at, rng));
        Put(m => Treehouses.Treehouse(m, at, 4, 1));
        Put(m => Furnishings.MineCart(m, at, rng));
        Put(m => Statues.HoOh(m.Surf("stone"), at));
        // A flat-topped rock is shaved lower than the whole one, and turned as it is told.
        var whole = Bounds(Made(m => Rocks.Rock(m.Surf("stone"), 4, yaw: 0.3f)));
        // A flat top of 0.5 must take at least 0.1 off the top of the same rock at the same yaw.
        Assert.True(Bounds(Made(m => Rocks.Rock(m.Surf("stone"), 4, roofFlat: 0.5f, yaw: 0.3f))).Hi.Y < whole.Hi.Y - 0.1f);
        // Only the yaw differs from the whole rock, so a changed box shows that the turn is
        // applied.
        Assert.NotEqual(whole, Bounds(Made(m => Rocks.Rock(m.Surf("stone"), 4, yaw: 1.3f))));
        Drawable(Made(m => Furniture.TownSign(m, 2, 2, 0.3f)));
        Drawable(Made(m => Banking.Wall(m, Banking.Style.Concrete, 0, 12, 0, -2, _ => 0f, _ => 1f)));
    }

    [Fact]
    public void EveryVenueHasAFinishGate()
    {
        foreach (var venue in FinishGates.Venues)
        {
            var m = new ArtMesh();
            var gate = FinishGates.Build(m, venue, 8, 4, 1);
            // gate?.Top > 4 is false when gate is null, so a venue without a gate fails with its
            // name. Top must clear the 4 passed in.
            Assert.True(gate?.Top > 4, venue);
            Drawable(m);
        }
        // An unknown venue name gives null rather than throwing.
        Assert.Null(FinishGates.Build(new ArtMesh(), "nowhere", 8, 4, 1));
    }

    [Fact]
    public void AMergeTurnsScalesAndMovesAndARenameRegroups()
    {
        var one = new ArtMesh();
        Shapes.Disc(one.Surf("leaves"), Vector3.UnitX, Vector3.UnitY, 0.5f, 4);
        // The expected (0,0,3) is 5 + 2 × (−1). A point at distance 1 along x turns onto z −1,
        // doubles to −2, then shifts by 5, so the move is applied after turning and scaling.
        var m = new ArtMesh().Merge(one, new Vector3(0, 0, 5), MathF.PI / 2, 2f);
        Assert.Equal(new Vector3(0, 0, 3), m.Surf("leaves").P[0], new Vec3Close());
        // A copy renamed to bark is merged beside the leaves, then the whole is renamed. This must
        // leave one bark surface holding both discs' triangles, so same-named surfaces are
        // regrouped.
        var renamed = m.Merge(one.Renamed(new Dictionary<string, string> { ["leaves"] = "bark" }), Vector3.Zero)
            .Renamed(new Dictionary<string, string> { ["leaves"] = "bark" });
        Assert.Equal(["bark"], renamed.Surfaces.Select(s => s.Material));
        Assert.Equal(2 * one.Triangles, renamed.Triangles);
    }

    /// <summary>
    /// Vectors count as equal within 1e-4. GetHashCode is constant so that close vectors never hash
    /// apart. Assert.Equal here only calls Equals.
    /// </summary>
    sealed class Vec3Close : IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 1e-4f;
        public int GetHashCode(Vector3 v) => 0;
    }

    [Fact]
    public void AnIcosphereFacesOutwardFlatOrSmooth()
    {
        foreach (bool flat in new[] { true, false })
        {
            var s = new Surface("stone");
            var c = new Vector3(2, 1, -3);
            Shapes.Icosphere(s, c, 1.5f, flat: flat);
            for (int t = 0; t < s.Idx.Count; t += 3)
            {
                Vector3 a = s.P[s.Idx[t]], b = s.P[s.Idx[t + 1]], d = s.P[s.Idx[t + 2]];
                // The edge cross product points outward for counter-clockwise winding. It must
                // point away from the centre c.
                var facing = Vector3.Cross(b - a, d - a);
                Assert.True(Vector3.Dot(facing, (a + b + d) / 3 - c) > 0, $"flat {flat}, triangle {t / 3}");
                // The stored normal at the first corner must face the same way as the triangle,
                // whether the normals are flat per face or shared and smooth.
                Assert.True(Vector3.Dot(facing, s.N[s.Idx[t]]) > 0, $"flat {flat}, normal {t / 3}");
            }
        }
    }
}
