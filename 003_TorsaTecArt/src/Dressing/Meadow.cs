using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Kit;
using TorsaTec.Art.Props;

namespace TorsaTec.Art.Dressing;

/// <summary>
/// The near course's dressing, laid after <see cref="CourseGround"/>: the look's trees and props strewn
/// on the clear land off the track (<see cref="Dressed.Props"/>), and the pieces, decks, stands, groups
/// and pins the course gives, built as its sets (<see cref="Dressed.Sets"/>), with their lamps.
/// </summary>
public static class Meadow
{
    /// <summary>One of the giant old trees of the deep wood, <paramref name="tall"/> high to its crown's top.</summary>
    public static ArtMesh BigTree(long seed, float tall) => Trees.Giant(seed, tall * 0.55f, tall * 0.3f, girth: tall / 15f);

    /// <summary>Dresses <paramref name="land"/> in <paramref name="style"/> (a stretch's own look where it
    /// has one) into <paramref name="into"/>.</summary>
    public static void Dress(CourseLand land, MeadowStyle style, long seed, Dressed into)
    {
        var rng = new Rng(seed);
        var trees = new FarTrees(style, seed);
        int k = 0;
        ArtMesh Tree() => trees.Pick(rng.Next(), 1 - style.BlossomsBelow, k++, FarTrees.Near);

        // the strewn props, a cell of the look's spacing at a time, none on the track or by it,
        // on a stretch a faller falls into, where the course places its own scenery or a piece stands
        float cell = MathF.Max(1.5f, style.Spacing);
        for (float x = land.X0; x < land.X1; x += cell)
            for (float z = land.FarZ; z < land.NearZ; z += cell)
            {
                var at = new Vector3(x + rng.Uniform(0, cell), 0, z + rng.Uniform(0, cell));
                double roll = rng.Next(), sum = 0;
                bool Hit(double share) => roll < (sum += share);
                var span = land.SpanAt(at.X);
                if (at.Z > land.TrackZ0 - 1 && at.Z < land.TrackZ1 + 1 || at.Z >= land.NearZ || at.X >= land.X1
                    || span.Kind == SpanKind.Water || span.Built || land.ClearAt(at.X) || land.PlacedAt(at.X)
                    || land.DeckAt(at.X) != null || land.Stands.Any(s => at.X >= s.X0 && at.X < s.X1)
                    || land.Pieces.Any(p => land.Near(at.X, p.Kind, 1.5f)))
                    continue;
                var look = span.Style ?? style;
                at.Y = land.Height(at.X, at.Z);
                var props = into.PropsAt(at.X);
                if (at.Z < land.TrackZ0 && look.Woods && Hit(0.1 * look.TreeSize))
                    props.Merge(Tree(), at, rng.Uniform(0, 2 * Math.PI), look.TreeSize);
                else if (Hit(look.Bushes * 0.1))
                    Bushes.Berry(props.Surf("hedge"), rng, at, 0.6f, berries: false);
                else if (Hit(look.Boulders + look.Outcrops))
                    Rocks.Rock(props.Surf(look.Rock ?? "stone"), rng.Int(0, 1 << 30), 0.6f * look.BoulderSize, at: at);
                else if (Hit(look.Stumps + look.Logs))
                    Wilds.Stump(props, rng, at, 0.35f, 0.6f);
                else if (Hit(look.Ferns))
                    Wilds.Fern(props.Surf("fern"), rng, at, look.FernSize);
                else if (Hit(look.Flowers * 0.5))
                    Plants.Flowers(props.Surf("flowers_y"), rng, at);
                else if (Hit(look.Crystals))
                {
                    Crystals.Cluster(props.Surf(look.Crystal), rng, at, size: look.GlowSize);
                    if (look.Light != null) into.Lamps.Add(new Lamp(at + Vector3.UnitY, look.Light, 3f, 0.2f));
                }
                else if (Hit(look.Posts))
                    into.Lamps.Add(new Lamp(Lanterns.Post(props.Surf("wood"), props.Surf("glass"), at, rng), look.Light ?? "ffcf7f", 5f));
            }

        foreach (var p in land.Pieces) Piece(land, p, rng, into);
        foreach (var d in land.Decks) Deck(land, d, into);
        float mid = (land.TrackZ0 + land.TrackZ1) / 2;
        foreach (var (x0, x1) in land.Stands)
            Furniture.Grandstand(into.SetsAt((x0 + x1) / 2), x0, x1,
                new Furniture.Stand(land.TrackZ0 - 1, 1f, 0.6f, 1f, 4, land.TrackZ0 - 1.5f, 2.2f, 6f),
                x => land.Height(x, mid), x => land.Height(x, land.TrackZ0 - 7), Enumerable.Range(0, (int)((x1 - x0) / 6) + 1).Select(i => x0 + i * 6f));
        foreach (var g in land.Groups)
        {
            var spots = g.Shape == GroupShape.Line ? Along(g)
                : Enumerable.Range(0, Math.Max(1, g.Count)).Select(_ => g.Points[0] + new Vector2(rng.Uniform(-1, 1), rng.Uniform(-1, 1)) * g.Size);
            foreach (var s in spots.ToList())
            {
                var at = new Vector3(s.X, land.Height(s.X, s.Y), s.Y);
                if (g.What == "grass") Plants.Tuft(into.PropsAt(at.X).Surf(style.Tuft), rng, at);
                else into.PropsAt(at.X).Merge(Tree(), at, rng.Uniform(0, 2 * Math.PI), style.TreeSize);
            }
        }
        foreach (var pin in land.Pins)
            into.PropsAt(pin.At.X).Merge(Tree(), new Vector3(pin.At.X, land.Height(pin.At.X, pin.At.Y), pin.At.Y));
    }

    /// <summary>The spots of a line group: one each 4 along each leg, its rows 3 apart going back.</summary>
    private static IEnumerable<Vector2> Along(Group g)
    {
        for (int i = 0; i + 1 < g.Points.Count; i++)
        {
            int n = Math.Max(1, (int)(Vector2.Distance(g.Points[i], g.Points[i + 1]) / 4));
            for (int j = 0; j < n; j++)
                for (int r = 0; r < Math.Max(1, g.Rows); r++)
                    yield return Vector2.Lerp(g.Points[i], g.Points[i + 1], j / (float)n) - Vector2.UnitY * (r * 3);
        }
    }

    /// <summary>A piece the course gives, across its span and standing at its depth, in the sets; a
    /// lit front casts a lamp.</summary>
    private static void Piece(CourseLand land, Piece p, Rng rng, Dressed into)
    {
        float w = p.X1 - p.X0, tall = p.Tall > 0 ? p.Tall : 3f;
        var at = new Vector3((p.X0 + p.X1) / 2, land.Height((p.X0 + p.X1) / 2, p.Z), p.Z);
        var m = into.SetsAt(at.X);
        float Ground(float x) => land.Height(x, p.Z);
        switch (p.Kind)
        {
            case PieceKind.Mart: Buildings.House(m, at, w, 4.5f, tall, tall * 0.5f, p.Roof, mart: true); break;
            case PieceKind.Center: Buildings.Center(m, at, w, 5f, tall, tall * 0.5f); break;
            case PieceKind.Lab: Buildings.Lab(m, at, w, 5f, tall, tall * 0.5f); break;
            case PieceKind.Shed: Buildings.Shed(m, at, w, 4f, tall, tall * 0.4f); break;
            case PieceKind.Gym: Buildings.Gym(m, at, w, 8f, tall, roof: p.Roof); break;
            case PieceKind.Hut: Buildings.Hut(m, at, w / 2, rng); break;
            case PieceKind.Tent: Buildings.Tent(m, at, w / 2, rng); break;
            case PieceKind.Ruin: Buildings.Ruin(m, at, w, 4f, tall, rng); break;
            case PieceKind.Rubble: Buildings.Rubble(m, at, w / 2, rng); break;
            case PieceKind.Gate: Buildings.Gatehouse(m, at, w, tall, 4f); break;
            case PieceKind.Pylon: Buildings.Pylon(m, at, tall, rng); break;
            case PieceKind.Fence: Fences.Run(m.Surf("wood"), p.X0, p.X1, p.Z, Ground, rng); break;
            case PieceKind.WhiteFence: Fences.Run(m.Surf("paint"), p.X0, p.X1, p.Z, Ground, rng); break;
            case PieceKind.Chain: Fences.Chain(m.Surf("metal"), p.X0, p.X1, p.Z, Ground, rng); break;
            case PieceKind.Hedge: Fences.Hedge(m.Surf("hedge"), p.X0, p.X1, p.Z, Ground, rng); break;
            case PieceKind.BerryTree: m.Merge(Trees.BerryTree(rng.Int(0, 1 << 30), "berry_oran"), at); break;
            default: Buildings.House(m, at, w, 4.5f, tall, tall * 0.5f, p.Roof); break;
        }
        if (p.Kind is PieceKind.Center or PieceKind.Mart or PieceKind.Gate)
            into.Lamps.Add(new Lamp(at + new Vector3(0, 2f, 1f), "ffcf7f", 6f));
    }

    /// <summary>A deck across the track over its span, laid at the track's height in its kind's boards.</summary>
    private static void Deck(CourseLand land, Deck d, Dressed into)
    {
        string mat = d.Kind switch
        {
            DeckKind.Road or DeckKind.Cycling => "asphalt",
            DeckKind.Grid => "deck_grid",
            DeckKind.Solar => "solar",
            DeckKind.Rope => "rope",
            DeckKind.Roof => "roof_flat",
            DeckKind.Quay => "ashlar",
            _ => "boards",
        };
        float mid = (land.TrackZ0 + land.TrackZ1) / 2, half = (land.TrackZ1 - land.TrackZ0) / 2 + 0.5f;
        for (float x = d.X0; x < d.X1; x += 1)
        {
            float xn = MathF.Min(x + 1, d.X1), y = land.Height((x + xn) / 2, mid);
            var m = into.SetsAt(x);
            Shapes.Box(m.Surf(mat), new Vector3((x + xn) / 2, y - 0.1f, mid), Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ,
                (xn - x) / 2, 0.1f, half, 0.5f);
        }
        foreach (float x in new[] { d.X0, d.X1 })
            foreach (float z in new[] { mid - half, mid + half })
                Shapes.Beam(into.SetsAt(x).Surf("wood"), new Vector3(x, land.Height(x, mid) - CourseGround.RiverDepth - 1, z),
                    new Vector3(x, land.Height(x, mid) + 0.6f, z), 0.2f, 0.2f, 0.45f);
    }
}
