using System.Numerics;
using TorsaTec.Art.Dressing;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Tests.Art;

public class TerrainTests
{
    static IEnumerable<ArtMesh> Meshes(Dressed d) =>
        d.Ground.Values.Concat(d.Deep.Values).Concat(d.Props.Values).Concat(d.Back.Values).Concat(d.Sets.Values);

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
        Assert.True(open.Open(10, 0, 0.5f));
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
        Assert.Equal((grid[1, 0].Y + grid[2, 0].Y + grid[1, 1].Y + grid[2, 1].Y) / 4, FarLand.LandAt(grid, 15, -45), 4);
        var far = FarLand.Build(grid, MeadowStyle.Forest, new FarCountry(), 5, (x, _) => x < 40, 1,
            [[new Vector2(0, -45), new Vector2(80, -50)]]);
        Assert.True(far.GroundTriangles > 0 && far.Back.Count > 0);
        // Nothing is planted by the river, which here is everything short of x 40.
        Assert.True(far.Back.Values.SelectMany(m => m.Surfaces).SelectMany(s => s.P).Min(p => p.X) > 30);
        foreach (var m in Meshes(far).Where(m => m.Triangles > 0)) MeshTests.Drawable(m);

        var back = FarLand.Back((x, b) => FarLand.LandAt(grid, x, -80 - b), (_, _) => 0f, 0, 80, -80, 5,
            MeadowStyle.Forest, new FarCountry(), new FarRelief(), 5, 1, out var rise);
        Assert.True(back.Deep.Count > 0 && rise(40, -400) > rise(40, -90));
        var isles = FarLand.Islands(0, 400, -80, -1, MeadowStyle.Route1, "course", new FarCountry(), 5);
        Assert.True(isles.GroundTriangles > 0 && isles.Back.Count > 0);
    }
}
