/*
 * Checks how a course and its far land are dressed. Land is a small shared course: x 0 to 80,
 * waved by a sine height, a run then grass. Meshes flattens every mesh bucket of a Dressed result
 * so each non-empty mesh can go through MeshTests.Drawable. The far-land tests share a fixed 9 by
 * 5 grid that steps 10 in x and back 10 in z.
 */
using System.Numerics;
using TorsaTec.Art.Dressing;
using TorsaTec.Art.Geometry;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Art;

public class TerrainTests
{
    static IEnumerable<ArtMesh> Meshes(Dressed d) =>
        d.Ground.Values.Concat(d.Deep.Values).Concat(d.Props.Values).Concat(d.Back.Values).Concat(d.Sets.Values);

    /// <summary>
    /// The height depends on x only and stays within ±0.5. At x 30 it is 0.5·sin 1.5, about 0.5,
    /// which is why the height check expects a non-zero value there.
    /// </summary>
    static readonly CourseLand Land = new()
    {
        Height = (x, z) => 0.5f * MathF.Sin(x * 0.05f),
        X0 = 0, X1 = 80, FarZ = -30, NearZ = 12, TrackZ0 = -3, TrackZ1 = 3, LaneZ = 1.5f,
        Spans = [new Span(0, 40, SpanKind.Run, false, false), new Span(40, 80, SpanKind.Grass, false, false)],
    };

    [Fact]
    public void ACourseIsDressedInItsLookAndTheOpenGroundReadsIt()
    {
        var dressed = new Dressed(40);
        var ground = new CourseGround(Land, 5, Looks.Get("kanto.forest"));
        ground.Build(dressed);
        Assert.True(dressed.GroundTriangles > 0);
        foreach (var m in Meshes(dressed).Where(m => m.Triangles > 0)) MeshTests.Drawable(m);
        var open = new OpenGround(dressed, 0, 80, -30, 12);
        // x 10 lies inside the 0 to 80 range and reads as open, while x -5 lies left of it.
        Assert.True(open.Open(10, 0, 0.5f));
        // OpenGround must read the same height that the course ground was built with.
        Assert.Equal(ground.Height(30, -20), open.Height(30, -20));
        Assert.NotEqual(0f, open.Height(30, -20));
        Assert.False(open.Open(-5, 0, 0.5f));
        Assert.Equal("kanto.forest", Looks.NameOf(Looks.Get("kanto.forest")));
        Assert.Throws<ArgumentException>(() => Looks.Get("kanto.nowhere"));
    }


    static Vector3[,] Grid()
    {
        var grid = new Vector3[9, 5];
        for (int i = 0; i < 9; i++)
            for (int j = 0; j < 5; j++)
                grid[i, j] = new Vector3(i * 10, j * 2f + i % 2, -40 - j * 10);
        return grid;
    }

    [Fact]
    public void TheFarLandIsLaidOnTheGridAndPlanted()
    {
        var grid = Grid();
        // x 15, z -45 is the middle of the cell between columns 1 and 2 and rows 0 and 1. The land
        // there is the mean of the four corners: (1 + 0 + 3 + 2) / 4 = 1.5.
        Assert.Equal((grid[1, 0].Y + grid[2, 0].Y + grid[1, 1].Y + grid[2, 1].Y) / 4, FarLand.LandAt(grid, 15, -45), 4);
        var far = FarLand.Build(grid, MeadowStyle.Forest, new FarCountry(), 5, (x, _) => x < 40, 1,
            [[new Vector2(0, -45), new Vector2(80, -50)]]);
        Assert.True(far.GroundTriangles > 0 && far.Back.Count > 0);
        // Nothing is planted by the river, which here is everything short of x 40.
        Assert.True(far.Back.Values.SelectMany(m => m.Surfaces).SelectMany(s => s.P).Min(p => p.X) > 30);
        foreach (var m in Meshes(far).Where(m => m.Triangles > 0)) MeshTests.Drawable(m);

        var back = FarLand.Back((x, b) => FarLand.LandAt(grid, x, -80 - b), (_, _) => 0f, 0, 80, -80, 5,
            MeadowStyle.Forest, new FarCountry(), new FarRelief(), 5, 1, out var rise);
        // The returned rise must grow with distance: higher at z -400 than at z -90.
        Assert.True(back.Deep.Count > 0 && rise(40, -400) > rise(40, -90));
        var isles = FarLand.Islands(0, 400, -80, -1, MeadowStyle.Route1, "course", new FarCountry(), 5);
        Assert.True(isles.GroundTriangles > 0 && isles.Back.Count > 0);
    }

    static bool Shows(IEnumerable<ArtMesh> meshes, string material) =>
        meshes.SelectMany(m => m.Surfaces).Any(s => s.Material == material && s.Count > 0);

    [Fact]
    public void TheFarLandHonoursItsBushesShoreLavaAndHamlets()
    {
        var grid = Grid();
        var plain = new FarCountry();
        Dressed Far(FarCountry country) => FarLand.Build(grid, MeadowStyle.Forest, country, 5);
        int Planted(Dressed d) => d.Back.Values.Sum(m => m.Triangles);
        // Each FarCountry option is switched on alone against the plain country, so a material
        // that appears only then comes from that option.
        Assert.True(Shows(Far(plain with { Bushes = 3 }).Back.Values, "hedge") && !Shows(Far(plain).Back.Values, "hedge"));
        Assert.True(Planted(Far(plain)) > 0);
        // A shore of 100 leaves nothing planted on this grid.
        Assert.Equal(0, Planted(Far(plain with { Shore = 100 })));
        Assert.True(Shows(Far(plain with { LavaRivers = true }).Ground.Values, CourseGround.Lava) && !Shows(Far(plain).Ground.Values, CourseGround.Lava));
        Dressed Back(float hamlets) => FarLand.Back((x, b) => FarLand.LandAt(grid, x, -80 - b), (_, _) => 0f, 0, 400, -80, 5,
            MeadowStyle.Forest, plain, new FarRelief { Hamlets = hamlets }, 5, 1, out _);
        // Hamlets at 2 bring red roofs, and hamlets at 0 bring none.
        Assert.True(Shows(Back(2).Back.Values, "roof_red") && !Shows(Back(0).Back.Values, "roof_red"));
    }

    [Fact]
    public void TheMeadowStrewsClearLandAndBuildsThePiecesDecksAndStandsItIsGiven()
    {
        var land = new CourseLand
        {
            Height = Land.Height, X0 = 0, X1 = 80, FarZ = -30, NearZ = 12, TrackZ0 = -3, TrackZ1 = 3, LaneZ = 1.5f, Spans = Land.Spans,
            Pieces = [new Piece(PieceKind.Center, 8, 16, 3, Z: -8)], Decks = [new Deck(20, 26, DeckKind.Planks)],
            Stands = [(42, 52)], Clear = [(40, 80)],
        };
        var dressed = new Dressed(40);
        Meadow.Dress(land, MeadowStyle.Forest, 5, dressed);
        foreach (var m in Meshes(dressed).Where(m => m.Triangles > 0)) MeshTests.Drawable(m);
        // The clear half gets nothing strewn; the pieces, deck and stand are built in the sets.
        Assert.Equal([0], dressed.Props.Where(b => b.Value.Triangles > 0).Select(b => b.Key));
        // Set 0 must show the centre's roof and the deck's boards. Set 1, where the stand at x 42
        // to 52 falls, must not be empty.
        Assert.True(Shows([dressed.Sets[0]], "roof_center") && Shows([dressed.Sets[0]], "boards"));
        Assert.True(dressed.Sets[1].Triangles > 0);
        Assert.NotEmpty(dressed.Lamps);
        // Nothing is strewn on the track.
        var low = dressed.Props[0].Surfaces.Where(s => s.Material is "hedge" or "stone" or "fern" or "flowers_y").SelectMany(s => s.P);
        // Low props must keep out of z -2 to 2, which is inside the track's -3 to 3.
        Assert.DoesNotContain(low, p => p.Z > -2 && p.Z < 2);
    }

    [Fact]
    public void ArtCourseReadsTheSimsSegmentKinds()
    {
        // Flying maps to a drop and swimming to water. A hazard maps by its kind, with sand drawn
        // as a plain run.
        Assert.Equal(SpanKind.Drop, TorsaTec.Game.Art.ArtCourse.KindOf(new Segment(SegmentKind.Fly, 100)));
        Assert.Equal(SpanKind.TallGrass, TorsaTec.Game.Art.ArtCourse.KindOf(new Segment(SegmentKind.Hazard, 100, Hazard.TallGrass)));
        Assert.Equal(SpanKind.Run, TorsaTec.Game.Art.ArtCourse.KindOf(new Segment(SegmentKind.Hazard, 100, Hazard.Sand)));
        Assert.Equal(SpanKind.Water, TorsaTec.Game.Art.ArtCourse.KindOf(new Segment(SegmentKind.Swim, 100)));
    }
}
