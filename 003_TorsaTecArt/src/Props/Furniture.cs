using TorsaTec.Art.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace TorsaTec.Art.Props;

/// <summary>
/// The standing furniture of the course: posts, signposts, village signs, rails and grandstands.
/// </summary>
public static class Furniture
{
    static readonly Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;

    internal static Vector2 PlankUv(Vector3 p) => new(p.X * 24 / 24, p.Y * 24 / 24);

    public const float PlankThick = 0.09f;
    public const float SignpostPost = 0.075f;
    public const float RailPost = 0.92f;
    public const float RailEvery = 1f;
    public const float RailTop = 0.96f;
    public const float RailRadius = 0.08f;

    /// <summary>A post, either square with a pointed cap or round with a flat top.</summary>
    public static void Post(ArtMesh m, string material, float x, float z, float bottom, float top, float size, bool round = false)
    {
        Surface s = m.Surf(material);
        float h = size / 2, shaft = 0;
        // Corner reads shaft when called, so the cap's corners sit at the top of the shaft only
        // after shaft is set below.
        Vector3 Corner(float dx, float dz) => new(x + dx * h, shaft, z + dz * h);
        if (round)
        {
            Shapes.Tube(s, new[] { new Vector3(x, bottom, z), new Vector3(x, top - 0.04f, z) },
                new[] { h, h }, 8);
            Shapes.Disc(s, new(x, top - 0.04f, z), Y, h * 1.1f, 8, 0.6f);
        }
        else
        {
            float cap = size * 0.6f;
            // The square post's shaft stops where the pyramid cap begins; the cap is 60% of the
            // post's width tall.
            shaft = top - cap;
            Shapes.Box(s, new(x, (bottom + shaft) / 2, z), X, Y, Z, h, (shaft - bottom) / 2, h, 0.5f);
            Vector3 tip = new(x, top, z);
            // The four cap faces share the tip and are ordered so each one looks outward.
            Shapes.Facet(s, new[] { Corner(-1, 1), Corner(1, 1), tip }, 0.58f);
            Shapes.Facet(s, new[] { Corner(1, -1), Corner(-1, -1), tip }, 0.58f);
            Shapes.Facet(s, new[] { Corner(1, 1), Corner(1, -1), tip }, 0.58f);
            Shapes.Facet(s, new[] { Corner(-1, -1), Corner(-1, 1), tip }, 0.58f);
        }
    }

    public static void Signpost(ArtMesh m, float width, float height, float sink)
    {
        Surface s = m.Surf("wood");
        // The two legs stand 28% of the width either side of the middle, inside the ends of both
        // arms.
        float gap = width * 0.28f;
        foreach (float x in new[] { -gap, gap })
        {
            Shapes.Tube(s, new[] { new Vector3(x, -sink, 0), new Vector3(x, height * 0.94f, 0) },
                new[] { SignpostPost, SignpostPost * 0.85f }, 6);
            Shapes.Disc(s, new(x, height * 0.94f, 0), Y, SignpostPost * 0.85f, 6, 0.6f);
        }
        float th = 0.045f;
        // The upper arm points left and the lower one right, each spanning most of the width.
        Plank(s, -width / 2.0f, width * 0.40f, height * 0.58f, height * 0.86f, th, -1);
        Plank(s, -width * 0.40f, width / 2.0f, height * 0.20f, height * 0.48f, th, +1);
    }

    /// <summary>The height of a village sign's board: 45% of the sign's height, at most a metre.</summary>
    public static float TownSignBoard(float height) => MathF.Min(1.0f, height * 0.45f);

    /// <summary>
    /// A village sign: two posts, a board with two battens across it, a cap along the top and a
    /// painted face on the board.
    /// </summary>
    public static void TownSign(ArtMesh m, float width, float height, float sink)
    {
        Surface timber = m.Surf("wood");
        float cornerX = width / 2 - 0.14f, bboardH = TownSignBoard(height), thick = PlankThick;
        foreach (float x in new[] { -cornerX, cornerX })
        {
            Shapes.Tube(timber, new[] { new Vector3(x, -sink, 0), new Vector3(x, height * 0.97f, 0) },
                new[] { SignpostPost, SignpostPost * 0.88f }, 6);
            Shapes.Disc(timber, new(x, height * 0.97f, 0), Y, SignpostPost * 0.88f, 6, 0.6f);
        }
        // The board's centre sits a rail radius plus half the board below the top of the sign, and
        // TownSignFace uses the same height, so the face stays centred on the board.
        float bottom = height - RailRadius - bboardH / 2, tilt = 0.045f;
        Shapes.Box(timber, new(0, bottom, thick), X, Y, Z, width / 2, bboardH / 2, tilt, 0.46f);
        for (int i = 1; i < 3; i++)
            Shapes.Box(timber, new(0, bottom - bboardH / 2 + bboardH * i / 3, thick + tilt + 0.005f), X, Y, Z, width / 2,
                0.012f, 0.006f, 0.32f);
        Shapes.Box(timber, new(0, height - 0.04f, thick), X, Y, Z, width / 2 + RailRadius, 0.05f, 0.095f, 0.6f);
        var (face, half, up) = TownSignFace(width, height);
        // The face is pulled 0.018 toward the posts from where TownSignFace places it.
        Shapes.Box(m.Surf("paint"), face - Z * 0.018f, X, Y, Z, half, up, 0.012f, 0.66f);
    }

    /// <summary>
    /// Where the painted face sits on a village sign's board: its centre, half its width and half its height.
    /// </summary>
    public static (Vector3 Center, float Half, float Up) TownSignFace(float width, float height)
    {
        float boardH = TownSignBoard(height);
        return (new(0, height - RailRadius - boardH / 2, 0.165f), width / 2 - 0.12f, boardH / 2 - 0.1f);
    }

    /// <summary>
    /// A signpost arm: a board with a pointed end on the side it points to, the point built from
    /// its two sides and the two slanted edges.
    /// </summary>
    static void Plank(Surface s, float x0, float x1, float y0, float y1, float z0, int way)
    {
        float sp = (y1 - y0) * 0.5f;
        float z1 = z0 + PlankThick;
        float mid = (y0 + y1) / 2;
        // The box body stops half the arm's height short of the pointed end, so the point's
        // slanted edges run at 45 degrees; e.g. an arm 0.28 tall has a point 0.14 long.
        float a = way > 0 ? x0 : x0 + sp, b = way > 0 ? x1 - sp : x1;
        float end = way > 0 ? x1 : x0;
        // The root is where the box body ends and the point begins, on the side the arm points to.
        float root = way > 0 ? b : a;
        Shapes.Box(s, new((a + b) / 2, mid, (z0 + z1) / 2), X, Y, Z, (b - a) / 2, (y1 - y0) / 2, 0.045f, 0.5f);

        Vector3 Low(float z) => new(root, y0, z);
        Vector3 High(float z) => new(root, y1, z);
        Vector3 Tip(float z) => new(end, mid, z);
        void Face(Vector3[] pts)
        {
            Vector3 c = new((root + end) / 2, mid, (z0 + z1) / 2);
            if (Vector3.Dot(Vector3.Cross(pts[1] - pts[0], pts[2] - pts[0]),
                (pts[0] + pts[1] + pts[2]) / 3 - c) < 0) Array.Reverse(pts);
            Shapes.Facet(s, pts, 0.5f, null, 0.55f, pts.Select(PlankUv).ToArray());
        }

        Face(new[] { Low(z1), Tip(z1), High(z1) });
        Face(new[] { Low(z0), Tip(z0), High(z0) });
        Face(new[] { High(z0), High(z1), Tip(z1), Tip(z0) });
        Face(new[] { Low(z0), Low(z1), Tip(z1), Tip(z0) });
    }

    /// <summary>
    /// A rail along the track: a post every metre on the ground beneath it and a round top rail
    /// following the ground, capped at both ends.
    /// </summary>
    public static void Rail(ArtMesh m, float x0, float x1, float z, Func<float, float> ground)
    {
        Surface paint = m.Surf("paint");
        List<Vector3> spine = new();
        // The step is clamped to x1 so the last post stands exactly at x1 even when the span isn't
        // a whole number of metres; the loop breaks only after that post has been placed.
        for (float x = x0; ; x = MathF.Min(x + RailEvery, x1))
        {
            float gy = ground(x);
            Shapes.Box(paint, new(x, gy + 0.385f, z), X, Y, Z, 0.055f, 0.535f, 0.055f, 0.5f);
            spine.Add(new(x, gy + RailTop, z));
            if (x >= x1) break;
        }
        // A span with x0 at or past x1 places a single post and no rail, since a tube needs at
        // least two points.
        if (spine.Count < 2) return;
        Shapes.Tube(paint, spine, spine.Select(_ => RailRadius).ToArray(), 6, _ => 0.6f);
        // Each end cap faces away from its neighbour on the spine, so both caps look outward along
        // the rail.
        foreach ((Vector3 p, Vector3 d) in new[] { (spine[0], spine[1]), (spine[^1], spine[^2]) })
            Shapes.Disc(paint, p, p - d, RailRadius, 6, 0.6f);
    }

    /// <summary>
    /// The shape of a track-side grandstand: a front wall, tiers of benches stepping up and back
    /// from it, a back wall, and a roof rising toward the back, carried on pillars.
    /// </summary>
    public readonly record struct Stand(float Front, float TierDepth, float TierRise, float WallTop, int Tiers,
        float RoofFront, float RoofRise, float PillarEvery) : IEquatable<Stand>
    {
        /// <summary>The depth of the stand's front edge.</summary>
        public float Front { get; init; } = Front;

        /// <summary>How deep each tier is.</summary>
        public float TierDepth { get; init; } = TierDepth;

        /// <summary>How much higher each successive tier's floor is than the one in front of it.</summary>
        public float TierRise { get; init; } = TierRise;

        /// <summary>The height of the front wall, which is also the floor of the first tier.</summary>
        public float WallTop { get; init; } = WallTop;

        /// <summary>How many rows of benches there are going back.</summary>
        public int Tiers { get; init; } = Tiers;

        /// <summary>The depth of the roof's front edge.</summary>
        public float RoofFront { get; init; } = RoofFront;

        /// <summary>How far the roof's front edge stands above the top of the last tier.</summary>
        public float RoofRise { get; init; } = RoofRise;

        /// <summary>Metres between the stand's pillars.</summary>
        public float PillarEvery { get; init; } = PillarEvery;

        /// <summary>The depth of the stand's back edge, behind the last tier.</summary>
        public float Back => Front - Tiers * TierDepth;
        /// <summary>
        /// Top is the height of the last tier's floor plus one rise, which is where the top
        /// platform behind the tiers sits.
        /// </summary>
        public float Top => WallTop + Tiers * TierRise;
        public float RoofH => Top + RoofRise;

        /// <summary>
        /// The floor height of the tier at a given depth, held to the first tier in front of the
        /// stand and to the last one behind it.
        /// </summary>
        public float FloorAt(float z) => WallTop + Math.Clamp((int)((Front - z) / TierDepth), 0, Tiers - 1) * TierRise;
    }

    /// <summary>
    /// A grandstand between two positions along the track, following the track's height, its back
    /// wall carried down to the bank and its roof carried on pillars at the given positions.
    /// </summary>
    public static void Grandstand(ArtMesh m, float x0, float x1, Stand st,
        Func<float, float> track, Func<float, float> bank, IEnumerable<float> pillars)
    {
        Surface concrete = m.Surf("footing");
        Surface paint = m.Surf("paint"), sign = m.Surf("sign"), roof = m.Surf("roof_metal");
        Vector3 up = Y, outward = Z;

        void Quad(Surface s, float x, float xn, (float Depth, float Up) a, (float Depth, float Up) b,
            Vector3 toward, float tone = 0.5f)
        {
            // Every height in a quad is measured from the track at that end, so the stand follows
            // the track's height segment by segment.
            float y0 = track(x), y1 = track(xn);
            Vector3[] fc = { new(x, y0 + a.Up, a.Depth), new(xn, y1 + a.Up, a.Depth),
                new(xn, y1 + b.Up, b.Depth), new(x, y0 + b.Up, b.Depth) };
            // Wound so that the face looks the given way.
            if (Vector3.Dot(Vector3.Cross(fc[1] - fc[0], fc[3] - fc[0]), toward) < 0) Array.Reverse(fc);
            // Faces looking up or down take their texture from X and Z, upright faces from X and
            // Y, so planks and concrete aren't stretched on floors.
            bool flat = MathF.Abs(toward.Y) > 0.5f;
            Shapes.Facet(s, fc, tone, null, 0.55f, fc.Select(p => new Vector2(p.X, flat ? p.Z : p.Y) * 1).ToArray());
        }

        // Segments are one metre long, the last one clamped to x1; the small margin avoids a
        // sliver segment when floating-point steps land just short of x1.
        for (float x = x0; x < x1 - 1e-3f; x += 1)
        {
            float xn = MathF.Min(x + 1, x1);
            // The front wall, from below the ground up to the capping.
            Quad(concrete, x, xn, (st.Front, -0.3f), (st.Front, st.WallTop - 0.16f), outward, 0.46f);
            // The painted capping on the front wall, its face and its top.
            Quad(paint, x, xn, (st.Front + RailRadius, st.WallTop - 0.16f), (st.Front + RailRadius, st.WallTop), outward, 0.5f);
            Quad(paint, x, xn, (st.Front + RailRadius, st.WallTop), (st.Front - 0.2f, st.WallTop), up, 0.6f);
            for (int tier = 0; tier < st.Tiers; tier++)
            {
                float far = st.Front - tier * st.TierDepth, near = far - st.TierDepth;
                float sy = st.WallTop + tier * st.TierRise, by = sy + st.TierRise;
                // The tier's floor; the first one reaches forward under the capping.
                Quad(concrete, x, xn, (tier == 0 ? far - 0.2f : far, sy), (near, sy), up, 0.56f);
                // The bench: its seat, the front of the seat down to the floor, and a back leaning away.
                float face = near + 0.25f, ts = sy + 0.42f;
                Quad(sign, x, xn, (face + 0.45f, ts), (face, ts), up, 0.6f);
                Quad(sign, x, xn, (face + 0.45f, sy), (face + 0.45f, ts), outward, 0.5f);
                Quad(sign, x, xn, (face, ts), (face - 0.12f, ts + 0.5f), outward, 0.42f);
                // The riser up to the next tier.
                Quad(concrete, x, xn, (near, sy), (near, by), outward, 0.44f);
            }
            float topY = st.Top;
            Quad(concrete, x, xn, (st.Back, topY), (st.Back - 0.4f, topY), up, 0.56f);
            // The back wall runs from the top platform's height above the track down to the bank,
            // so it closes the gap however far the bank sits below or above the track.
            Vector3[] strid = {
                new Vector3(x, track(x) + topY, st.Back - 0.4f), new(x, bank(x), st.Back - 0.4f),
                new(xn, bank(xn), st.Back - 0.4f), new(xn, track(xn) + topY, st.Back - 0.4f) };
            Shapes.Facet(concrete, strid, 0.4f, null, 0.55f, strid.Select(p => new Vector2(p.X, p.Y) * 1).ToArray());
            // The roof rising toward the back, its underside, and the fascia along its front edge.
            var (a, b) = (st.RoofFront, st.RoofH);
            // The roof's back edge sits half a metre behind the stand and 0.6 higher than its
            // front, giving the rise toward the back.
            var (rf, rt) = (st.Back - 0.5f, st.RoofH + 0.6f);
            Quad(roof, x, xn, (a, b), (rf, rt), up, 0.55f);
            // The underside sits 0.12 below the roof and faces down, giving the roof its thickness
            // seen from beneath.
            Quad(roof, x, xn, (a, b - 0.12f), (rf, rt - 0.12f), -up, 0.35f);
            Quad(paint, x, xn, (st.RoofFront + 0.04f, st.RoofH - 0.42f), (st.RoofFront + 0.04f, st.RoofH + 0.06f), outward, 0.55f);
            Quad(paint, x, xn, (st.RoofFront + 0.04f, st.RoofH - 0.42f), (st.RoofFront - 0.25f, st.RoofH - 0.42f), -up, 0.4f);
        }
        foreach ((float x, float side) in new[] { (x0, -1f), (x1, 1f) })
        {
            // The end walls are pushed 0.02 outward so they don't lie in the same plane as the
            // edges of the segment faces.
            float gy = track(x), ex = x + side * 0.02f;
            Vector3 endOut = side * X;
            void EndQuad(Vector3[] pts)
            {
                if (Vector3.Dot(Vector3.Cross(pts[1] - pts[0], pts[2] - pts[0]), endOut) < 0) Array.Reverse(pts);
                Shapes.Facet(concrete, pts, 0.42f, null, 0.55f, pts.Select(p => new Vector2(p.Z, p.Y) * 1).ToArray());
            }
            // Each end closed off: the front wall, then the side of each tier.
            EndQuad(new Vector3[] { new(ex, gy - 0.3f, st.Front), new(ex, gy + st.WallTop, st.Front),
                new(ex, gy + st.WallTop, st.Front - st.TierDepth),
                new(ex, gy - 0.3f, st.Front - st.TierDepth) });
            for (int tier = 0; tier < st.Tiers; tier++)
            {
                float far = st.Front - tier * st.TierDepth, near = far - st.TierDepth;
                float sy = st.WallTop + (tier + 1) * st.TierRise;
                // Each tier's side reaches back to the next tier, and the last one to the rear
                // edge of the top platform, 0.4 behind the back.
                float back = near - (tier + 1 < st.Tiers ? st.TierDepth : 0.4f);
                EndQuad(new Vector3[] { new(ex, gy - 0.3f, near), new(ex, gy + sy, near),
                    new(ex, gy + sy, back), new(ex, gy - 0.3f, back) });
            }
            // The roof's end.
            EndQuad(new Vector3[] { new(ex, gy + st.RoofH - 0.12f, st.RoofFront),
                new(ex, gy + st.RoofH, st.RoofFront),
                new(ex, gy + st.RoofH + 0.6f, st.Back - 0.5f),
                new(ex, gy + st.RoofH + 0.48f, st.Back - 0.5f) });
        }
        // The pillars under the roof's front edge, each standing on the floor of the tier beneath it.
        Surface steel = m.Surf("metal");
        // The pillars stand 0.1 behind the roof's front edge, so they sit under the roof rather
        // than at its fascia.
        float pillarZ = st.RoofFront - 0.1f;
        foreach (float px in pillars)
        {
            // Each pillar stands on the floor of whichever tier lies under the roof's front edge,
            // and stops at the roof's underside.
            float py = track(px), foot = py + st.FloorAt(pillarZ), eave = py + st.RoofH - 0.12f;
            Shapes.Tube(steel, new[] { new Vector3(px, foot, pillarZ), new(px, eave, pillarZ) },
                new[] { 0.16f, 0.16f }, 8);
            Shapes.Box(steel, new(px, foot + 0.05f, pillarZ), X, Y, Z, 0.26f, 0.05f, 0.26f, 0.45f);
        }
    }
}
