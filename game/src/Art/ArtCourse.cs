using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using TorsaTec.Art.Dressing;
using TorsaTec.Game.Hd2d;
using TorsaTec.Sim;

namespace TorsaTec.Game.Art;

/// <summary>
/// The art kit's dressing of a course. Once <see cref="Use"/> turns it on, a course whose theme names a
/// "dress" is dressed by the kit: its near ground is built by the kit's <see cref="CourseGround"/> from
/// the course's own stretches instead of the terrain's tiles and props, and its far land takes the dress's
/// look. Courses without a dress keep the terrain's own build.
/// </summary>
public static class ArtCourse
{
    /// <summary>The kit's blocks along the course, in world units.</summary>
    private const float Block = 40f;

    /// <summary>Whether the kit dresses the courses (and draws the runners, see <see cref="ArtRacers"/>).</summary>
    public static bool On { get; private set; }

    /// <summary>Turns the kit on for the races that follow.</summary>
    public static void Use() => On = true;

    /// <summary>Whether the kit dresses this course: it is on, and the course's theme names a dress.</summary>
    public static bool Dresses(Course course) => On && TrackTheme.DressOf(course) != null;

    /// <summary>
    /// The look the far land wears: the dress's opening look, or, on a course with no dress, the kit's look
    /// for the horizon; null when the kit is off or has neither.
    /// </summary>
    public static MeadowStyle FarLook(Course course, string horizon)
        => !On ? null : TrackTheme.DressOf(course)?.Open ?? Looks.Find(horizon switch
        {
            "hills" => "kanto.route1",
            "peaks" => "kanto.mountain",
            "snowfield" => "sinnoh.snowfield",
            "dunes" => "hoenn.desert",
            "coast" => "kanto.coast",
            "sea" => "kanto.beach",
            "volcano" => "kanto.volcano",
            _ => null,
        });

    /// <summary>
    /// Dresses the terrain's near ground, a step at a time: the course's stretches are handed to the kit
    /// between the track's far edge <paramref name="trackZ0"/> and near edge <paramref name="trackZ1"/>,
    /// out to <paramref name="nearZ"/>, and the ground it builds is added to the terrain block by block.
    /// </summary>
    public static IEnumerable<object> Dress(Hd2dTerrain terrain, float trackZ0, float trackZ1, float nearZ)
    {
        var land = Land(terrain, trackZ0, trackZ1, nearZ);
        var look = TrackTheme.DressOf(terrain.Geometry.Course);
        yield return null;
        var dressed = new Dressed(Block);
        new CourseGround(land, Seed(terrain.Geometry.Course.Key), look?.Open).Build(dressed);
        Meadow.Dress(land, look?.Open ?? MeadowStyle.Route1, Seed(terrain.Geometry.Course.Key), dressed);
        terrain.TakeOpenGround(dressed);
        yield return null;
        foreach (var blocks in new[] { dressed.Ground, dressed.Deep, dressed.Props, dressed.Sets })
        {
            foreach (var mesh in blocks.Values.Where(m => m.Triangles > 0))
                terrain.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(mesh, ArtMaterials.For) });
            yield return null;
        }
    }

    /// <summary>The dressing a course gets, as JSON: its look and, stretch by stretch, what the kit is
    /// asked to lay.</summary>
    public static string Plan(Hd2dTerrain terrain)
    {
        var course = terrain.Geometry.Course;
        var look = TrackTheme.DressOf(course);
        var land = Land(terrain, Hd2dTerrain.TrackFarZ, Hd2dTerrain.TrackNearZ, Hd2dTerrain.TrackNearZ + 8f);
        return JsonSerializer.Serialize(new
        {
            course = course.Key,
            look = look?.Look,
            under = look?.Under,
            spans = land.Spans.Select(s => new { x0 = s.X0, x1 = s.X1, kind = s.Kind.ToString(), set = s.Set, style = Looks.NameOf(s.Style) }),
        });
    }

    /// <summary>What the course asks of the kit: its ground heights, its extent and its stretches, what the
    /// stretches' dressing lands on it, and the stands the terrain builds itself (no tree strewn in them).</summary>
    private static CourseLand Land(Hd2dTerrain terrain, float trackZ0, float trackZ1, float nearZ)
    {
        var g = terrain.Geometry;
        var spans = new List<Span>();
        var dressed = Enumerable.Range(0, System.Math.Min(g.Course.Segments.Length, terrain.Theme.Looks.Length))
            .Where(i => terrain.Theme.Looks[i].Dress != null)
            .Select(i => (Dress: terrain.Theme.Looks[i].Dress, X0: g.StartX[i] * Hd2dTerrain.U, X1: g.StartX[i + 1] * Hd2dTerrain.U)).ToList();
        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            var look = i < terrain.Theme.Looks.Length ? terrain.Theme.Looks[i] : null;
            spans.Add(new Span(g.StartX[i] * Hd2dTerrain.U, g.StartX[i + 1] * Hd2dTerrain.U, KindOf(g.Course.Segments[i]),
                Dirt: false, Built: look?.Set is "interior" or "town", Set: look?.Set, Style: Looks.Find(look?.Dress?.Look)));
        }
        return new CourseLand
        {
            Height = terrain.HeightAt,
            X0 = 0f,
            X1 = g.TotalX * Hd2dTerrain.U,
            FarZ = Hd2dTerrain.FarZ,
            NearZ = nearZ,
            TrackZ0 = trackZ0,
            TrackZ1 = trackZ1,
            LaneZ = Hd2dTerrain.LaneZ,
            Spans = spans,
            Land = terrain.Land,
            Groups = [.. dressed.SelectMany(d => d.Dress.GroupsOnCourse(d.X0, trackZ0))],
            Pins = [.. dressed.SelectMany(d => d.Dress.PinsOnCourse(d.X0, trackZ0))],
            Clear = [.. dressed.SelectMany(d => d.Dress.ClearOnCourse(d.X0))],
            Decks = [.. dressed.Where(d => d.Dress.Decking != null).Select(d => new Deck(d.X0, d.X1, d.Dress.Decking.Value))],
            Placed = terrain.Stands(),
        };
    }

    /// <summary>The kit's kind of stretch for a segment of the Sim: a swim is water, a glide the drop
    /// (as the terrain treats it), a tall-grass hazard tall grass.</summary>
    public static SpanKind KindOf(Segment segment) => segment switch
    {
        { Kind: SegmentKind.Swim } => SpanKind.Water,
        { Kind: SegmentKind.Climb } => SpanKind.Climb,
        { Kind: SegmentKind.Fly } => SpanKind.Drop,
        { Kind: SegmentKind.Hazard, Hazard: Hazard.TallGrass } => SpanKind.TallGrass,
        _ => SpanKind.Run,
    };

    /// <summary>A seed from the course key that is the same on every run (string hashes are not).</summary>
    private static long Seed(string key)
    {
        long seed = 17;
        foreach (char c in key) seed = seed * 31 + c;
        return seed;
    }
}
