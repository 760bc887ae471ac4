using System.Numerics;

namespace TorsaTec.Art.Dressing;

/// <summary>A ledge or a pond the world steps down into.</summary>
public sealed record Landform(LandKind Kind, IReadOnlyList<Vector2> Line, float Up, Vector2 Size = default);

/// <summary>What is about to be built: where the land steps down. Nothing set, the level green.</summary>
public sealed class Landforms
{
    /// <summary>Across which a ledge rises from the low ground to its top.</summary>
    public const float LedgeRamp = 1.4f;

    /// <summary>Across which a rise climbs from the low ground to its top.</summary>
    public const float RiseRamp = 5;

    /// <summary>Over which a ledge fades out past its first and last points.</summary>
    public const float EndFade = 7;

    /// <summary>How much of a pond's own <see cref="Landform.Up"/> is water.</summary>
    public const float PondBelow = 0.25f;

    public IReadOnlyList<Landform> All { get; }

    /// <summary>
    /// Where each pond's water stands: the lowest level around it, found once
    /// (<see cref="Settle"/>), not at every point that draws it.
    /// </summary>
    private readonly Dictionary<Landform, float> _shelves = new();

    /// <summary>What <see cref="Shape"/> eases a ground up to the water by, near a pond.</summary>
    public const float ShelfEase = 6;

    public Landforms(IReadOnlyList<Landform> all)
    {
        foreach (var f in all)
        {
            if (f.Line.Count == 0)
                throw new ArgumentException($"A {f.Kind} has no points");
            // LineZ interpolates by X, so a step's points must increase strictly along X.
            if (f.Kind is LandKind.Ledge or LandKind.Rise)
                for (var i = 1; i < f.Line.Count; i++)
                    if (f.Line[i].X <= f.Line[i - 1].X)
                        throw new ArgumentException($"A {f.Kind}'s points must run along the course");
            // Reach divides by Size, so a pond, dip or scree needs both sizes above zero.
            if (f.Kind is LandKind.Pond or LandKind.Dip or LandKind.Scree && (f.Size.X <= 0 || f.Size.Y <= 0))
                throw new ArgumentException($"A {f.Kind} needs a size");
        }

        All = all;
    }

    public bool Any => All.Count > 0;

    /// <summary>The height above level there, ledges and wells together, rounded off at the ends.</summary>
    public float Lift(float x, float z)
    {
        var up = 0f;
        foreach (var f in All)
            up += (f.Kind is LandKind.Ledge or LandKind.Rise) ? Step(f, x, z) : -Hollow(f, x, z);

        return up;
    }

    /// <summary>
    /// Finds, once, the lowest level around each pond on the ground given, the steps over it
    /// included: the level <see cref="Shape"/> carries the ground to near that pond.
    /// </summary>
    public Landforms Settle(Func<float, float, float> ground)
    {
        foreach (var pond in Ponds)
        {
            var shelf = float.MaxValue;
            // Sixteen samples are taken once per pond; Shape then reads the cached shelf instead
            // of probing the ground at every point.
            for (var k = 0; k < 16; k++)
            {
                var a = k * MathF.PI * 2 / 16;
                var x = pond.Line[0].X + MathF.Cos(a) * pond.Size.X;
                var z = pond.Line[0].Y + MathF.Sin(a) * pond.Size.Y;
                // Sixteen points around the ellipse rim, steps included; the lowest becomes the
                // water level, so the water never stands above its lowest bank.
                shelf = MathF.Min(shelf, ground(x, z) + Steps(x, z));
            }

            _shelves[pond] = shelf;
        }

        return this;
    }

    /// <summary>
    /// <paramref name="h"/> raised by the steps over it, carried near a pond to the level it
    /// settled to (<see cref="Settle"/>) over <see cref="ShelfEase"/>, less what the hollows take out.
    /// </summary>
    public float Shape(float x, float z, float h)
    {
        var raised = h + Steps(x, z);

        var wide = 0f;
        foreach (var land in All)
        {
            if (land.Kind is LandKind.Ledge or LandKind.Rise)
                continue;

            if (land.Kind == LandKind.Pond && _shelves.TryGetValue(land, out var shelf))
                raised += (shelf - raised) * Level(land, x, z);
            wide += Hollow(land, x, z);
        }

        return raised - wide;
    }

    /// <summary>The steps only, ledges and rises: how far up they bring the ground at a point.</summary>
    private float Steps(float x, float z)
    {
        var up = 0f;
        foreach (var f in All)
            if (f.Kind is LandKind.Ledge or LandKind.Rise)
                up += Step(f, x, z);

        return up;
    }

    /// <summary>
    /// Carries a ground to the water's shelf across <see cref="ShelfEase"/> of the edge, then
    /// fades back to its own out there, so the pond meets a bank instead of standing on it.
    /// </summary>
    private static float Level(Landform f, float x, float z)
    {
        var inside = Reach(f, x, z);
        if (inside <= 1)
            return 1;

        var dx = (x - f.Line[0].X) / (f.Size.X + ShelfEase);
        var dz = (z - f.Line[0].Y) / (f.Size.Y + ShelfEase);
        var reach = MathF.Sqrt(dx * dx + dz * dz);
        // Inside the bowl the ground sits fully at the shelf; from the edge out to the eased
        // ellipse the weight falls smoothly to 0, since inside - reach grows with distance.
        return reach >= 1 ? 0 : 1 - Smooth((inside - 1) / (inside - reach));
    }

    /// <summary>
    /// How far up a step stands at a point: faded out over <see cref="EndFade"/> past its ends, and
    /// across its line over its ramp.
    /// </summary>
    private static float Step(Landform f, float x, float z)
    {
        var line = f.Line;
        var last = line[^1].X;
        var first = line[0].X;
        if (x <= first - EndFade || x >= last + EndFade)
            return 0;

        // Both ends fade together: with first 0 and last 10, x = -3.5 gives Smooth(0.5) = 0.5 of
        // the height.
        var along = Smooth((x - first + EndFade) / EndFade) * Smooth((last + EndFade - x) / EndFade);
        var ramp = f.Kind == LandKind.Ledge ? LedgeRamp : RiseRamp;
        var across = LineZ(line, x) - z;
        // Across is positive on the low-z side, so that side sits at Up and the far side at 0; at
        // the line itself it stands at half height.
        return f.Up * along * Smooth(across / ramp + .5f);
    }

    /// <summary>
    /// How far down a pond has taken the ground at a point: its bowl, over the same outer ramp.
    /// </summary>
    private static float Hollow(Landform f, float x, float z)
    {
        var inside = Reach(f, x, z);
        // Flat bottom across the inner half: at reach 0.5 or less the hollow is the full Up,
        // easing to 0 at reach 1.
        return inside >= 1 ? 0 : f.Up * (1 - Smooth((inside - .5f) / .5f));
    }

    public static float Reach(Landform f, float x, float z)
    {
        var dx = (x - f.Line[0].X) / f.Size.X;
        var dz = (z - f.Line[0].Y) / f.Size.Y;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// The height of a course at a point along it: flat before its first point and after its last,
    /// interpolated between.
    /// </summary>
    public static float LineZ(IReadOnlyList<Vector2> line, float x)
    {
        if (line.Count == 1 || x <= line[0].X)
            return line[0].Y;
        for (var i = 1; i < line.Count; i++)
            if (x <= line[i].X)
            {
                // Safe from zero division because ledges and rises need strictly increasing X,
                // checked in the constructor.
                var p = (x - line[i - 1].X) / (line[i].X - line[i - 1].X);
                return line[i - 1].Y + (line[i].Y - line[i - 1].Y) * p;
            }

        return line[^1].Y;
    }

    public IEnumerable<Landform> Ponds => All.Where(f => f.Kind == LandKind.Pond);

    public IEnumerable<Landform> Ledges => All.Where(f => f.Kind == LandKind.Ledge);

    /// <summary>The pond a point would be standing in, or null: what the spread stays out of.</summary>
    public Landform? PondAt(float x, float z)
    {
        foreach (var f in All)
            if (f.Kind == LandKind.Pond && Reach(f, x, z) < 1)
                return f;
        return null;
    }

    public static readonly Landforms None = new(Array.Empty<Landform>());

    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0, 1);
        return t * t * (3 - 2 * t);
    }
}
