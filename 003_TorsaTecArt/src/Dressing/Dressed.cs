using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Dressing;

/// <summary>
/// X0 and X1 run along the course; each span covers X0 up to but not including X1.
/// </summary>
public readonly record struct Span(float X0, float X1, SpanKind Kind, bool Dirt, bool Built,
    string? Set = null, MeadowStyle? Style = null);

public readonly record struct Piece(PieceKind Kind, float X0, float X1, float Tall = 0f,
    string Roof = "roof_red", float Z = 0f);

public readonly record struct Deck(float X0, float X1, DeckKind Kind);

/// <summary>What a course asks of the land around it.</summary>
public sealed class CourseLand
{
    public required Func<float, float, float> Height { get; init; }
    public required float X0 { get; init; }
    public required float X1 { get; init; }
    /// <summary>Water surface height. Null when the course has no distant sea.</summary>
    public float? Sea { get; init; }
    public bool Layered { get; init; }
    public required float FarZ { get; init; }
    public required float NearZ { get; init; }
    public required float TrackZ0 { get; init; }
    public required float TrackZ1 { get; init; }
    public required float LaneZ { get; init; }
    public required IReadOnlyList<Span> Spans { get; init; }
    public IReadOnlyList<Piece> Pieces { get; init; } = Array.Empty<Piece>();
    public IReadOnlyList<Deck> Decks { get; init; } = Array.Empty<Deck>();
    /// <summary>Spans a faller falls into: no piece may keep a foot on one of them.</summary>
    public bool ClearAt(float x)
    {
        // Ranges are half-open: a point exactly on a span's end belongs to the next span, not this
        // one.
        foreach (var (a, b) in Clear) if (x >= a && x < b) return true;
        return false;
    }
    /// <summary>Whether the course places its own scenery at this point.</summary>
    public bool PlacedAt(float x)
    {
        foreach (var (a, b) in Placed) if (x >= a && x < b) return true;
        return false;
    }
    public IReadOnlyList<float> Streams { get; init; } = Array.Empty<float>();
    public IReadOnlyList<float> Marks { get; init; } = Array.Empty<float>();
    public IReadOnlyList<(float X0, float X1)> Stands { get; init; } = Array.Empty<(float, float)>();
    /// <summary>`lava_streams`: the lava drains away to the left and right of the course. Anyone walking around the start or the finish must not find that the terrain simply stops there.</summary>
    public bool LavaStreams { get; init; }
    /// <summary>`walled`: how far behind the start and past the finish the walls are taken back, so the line is met straight rather than at an angle.</summary>
    public float StandsBack { get; init; }
    public Func<float, float, float>? Squeeze { get; init; }
    public IReadOnlyList<Group> Groups { get; init; } = Array.Empty<Group>();
    /// <summary>Versioned placements that the normal procedural walk cannot represent honestly.</summary>
    public IReadOnlyList<Pin> Pins { get; init; } = Array.Empty<Pin>();
    /// <summary>Scenery a built course places itself, as bounded spans along the length of the course, so that the places that would look wrong against it are never asked for it.</summary>
    public IReadOnlyList<(float X0, float X1)> Placed { get; init; } = Array.Empty<(float, float)>();
    public IReadOnlyList<(float X0, float X1)> Clear { get; init; } = Array.Empty<(float, float)>();
    /// <summary>The kinds of scenery a course earns, on top of what any course gets.</summary>
    public Landforms Land { get; init; } = Landforms.None;
    /// <summary>A place already taken, as one that arrives later can tell.</summary>
    public bool Near(float x, PieceKind kind, float pad = 0.5f)
    {
        // Unlike ClearAt, this test is open at both ends and widened by pad on each side, so a
        // piece from 4 to 6 with the default pad claims anything strictly between 3.5 and 6.5.
        foreach (var p in Pieces) if (p.Kind == kind && x > p.X0 - pad && x < p.X1 + pad) return true;
        return false;
    }
    public bool Marked(float x, float pad) => Marks.Any(m => MathF.Abs(m - x) < pad);
    public Deck? DeckAt(float x)
    {
        // The first deck covering x wins if decks overlap.
        foreach (var d in Decks) if (x >= d.X0 && x < d.X1) return d;
        return null;
    }
    /// <summary>How much of the plateau a wanderer may still mount.</summary>
    public float Kept(float x, float z)
        => Squeeze is null ? 1f : Math.Clamp(Squeeze(x, z), 0f, 1f);
    public Span SpanAt(float x)
    {
        // Spans are scanned in list order and the first whose end lies past x wins, so this
        // assumes Spans sorted by X0 and touching end to start. Past the last end it falls back to
        // the final span, and an empty list throws.
        foreach (var s in Spans) if (x < s.X1) return s;
        return Spans[^1];
    }
    public bool NearDrop(float x, float before = 3f, float after = 2.5f)
    {
        // Only the start of each drop matters: with the defaults a drop starting at 10 is near for
        // x strictly between 7 and 12.5, whatever its length.
        foreach (var s in Spans) if (s.Kind == SpanKind.Drop && x > s.X0 - before && x < s.X0 + after) return true;
        return false;
    }
}

/// <summary>The art as drawable pieces, grouped into blocks along the course so frustum culling keeps the frame rate up. Same groups => same material => one batch apiece.</summary>
public sealed class Dressed
{
    public Func<float, float, float> Height { get; set; } = (_, _) => 0f;
    /// <summary>Where the world down in the valley falls most: the water, not a hole.</summary>
    public Func<float, float, float?> Water { get; set; } = (_, _) => null;
    public SortedDictionary<int, ArtMesh> Ground { get; } = [];
    public SortedDictionary<int, ArtMesh> Deep { get; } = [];
    public SortedDictionary<int, ArtMesh> Props { get; } = [];
    public SortedDictionary<int, ArtMesh> Back { get; } = [];
    public SortedDictionary<int, ArtMesh> Far { get; } = [];
    public SortedDictionary<int, ArtMesh> Sets { get; } = [];
    public List<Lamp> Lamps { get; } = [];
    public List<Spinner> Spinners { get; } = [];

    /// <summary>
    /// Block must be non-zero, or BlockOf divides by zero and casts the result to int.
    /// </summary>
    public Dressed(float block) => Block = block;
    public float Block { get; }
    /// <summary>
    /// Floor rather than a cast, so negative positions land in their own block: with Block 40, x =
    /// -5 gives block -1, where a cast would put it in block 0 beside x = 5.
    /// </summary>
    public int BlockOf(float x) => (int)MathF.Floor(x / Block);

    public ArtMesh GroundAt(float x) => At(Ground, x);
    public ArtMesh DeepAt(float x) => At(Deep, x);
    public ArtMesh PropsAt(float x) => At(Props, x);
    public ArtMesh BackAt(float x) => At(Back, x);
    public ArtMesh FarAt(float x) => At(Far, x);
    public ArtMesh SetsAt(float x) => At(Sets, x);

    private ArtMesh At(SortedDictionary<int, ArtMesh> blocks, float x)
    {
        var b = BlockOf(x);
        // A missing block is created and stored on first ask, so asking for a place always yields
        // a mesh that later additions land in. Merely asking leaves an empty mesh in the
        // dictionary.
        return blocks.TryGetValue(b, out var m) ? m : blocks[b] = new ArtMesh();
    }

    /// <summary>
    /// Deep counts as ground here, so Triangles takes it in through GroundTriangles.
    /// </summary>
    public int GroundTriangles => Ground.Values.Concat(Deep.Values).Sum(m => m.Triangles);
    /// <summary>
    /// Far is left out and counted apart by FarTriangles.
    /// </summary>
    public int Triangles => GroundTriangles + Props.Values.Sum(m => m.Triangles) + Back.Values.Sum(m => m.Triangles) + Sets.Values.Sum(m => m.Triangles);
    public int FarTriangles => Far.Values.Sum(m => m.Triangles);
}

public sealed record Spinner(ArtMesh Mesh, Vector3 At, float Turns);
