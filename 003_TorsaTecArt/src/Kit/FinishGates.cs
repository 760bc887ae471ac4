/*
 * Builds a decorative gate mesh for a finish or start line at each of ten named venues, sized
 * around a banner of given span, height and depth. Build packs the call's parameters and a
 * per-venue Rng into a Frame, then dispatches on the venue name to one builder, which adds
 * geometry to the shared ArtMesh through named surfaces. Every builder places a pair of posts just
 * outside the span, a lintel behind the banner and venue-specific ornament, then returns a Gate
 * with a top height and a front-face depth. The x axis runs across the span, y is up and the front
 * of the gate sits near z = 0, with most solids extending toward negative z.
 */
using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Props;

namespace TorsaTec.Art.Kit;

/// <summary>
/// One low one-off gate per ceremony roster venue, for its abreast-finish banner and the start
/// gate when that end is seen. <c>Banner</c> is where the sign hangs, <c>BannerH</c> how deep it
/// is, <c>Rng</c> is seeded per venue so the set is stable to the tool.
/// </summary>
public static class FinishGates
{
    /// <summary>
    /// Front-to-back thickness shared by most plinths and lintels; a few calls also pass it as a
    /// tone or a radius.
    /// </summary>
    public const float Depth = 0.42f;
    public const float Low = 3.6f;
    public const float Wing = 2f;
    /// <summary>
    /// Half the span plus Wing, so a span of 6 gives 3 + 2 = 5.
    /// </summary>
    public static float Reach(float span) => span / 2f + Wing;
    /// <summary>
    /// The null check returns false before the lookup; any name not in Venues also gives false.
    /// </summary>
    public static bool Has(string venue) => venue != null && Array.IndexOf(Venues, venue) >= 0;
    static readonly Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;

    /// <summary>
    /// Each venue's index feeds the Rng seed in Build, so reordering or inserting names changes the
    /// random detail of every gate after that point.
    /// </summary>
    public static readonly string[] Venues =
        { "route-1", "viridian-forest", "mt-moon", "cerulean-cape", "power-plant",
          "lavender-tower", "cycling-road", "seafoam-islands", "cinnabar-volcano", "indigo-plateau" };

    /// <summary>
    /// Builders fill Top with a height that covers their highest ornament. In most of them Face is
    /// the front z of the main lintel.
    /// </summary>
    public readonly record struct Gate(float Top, float Face);
    /// <summary>
    /// Per-call bundle shared by every builder. Sink is how far posts run below y = 0, and Banner
    /// is the vertical centre of the banner.
    /// </summary>
    sealed record Frame(ArtMesh M, float Span, float Banner, float BannerH, float Sink, Rng Rng)
    {
        public float Half => Span / 2f;
        public float Bottom => Banner - BannerH / 2f;
        public float TopOf => Banner + BannerH / 2f;
        public Surface S(string material) => M.Surf(material);
        /// <summary>
        /// Yields the centre x of the left and right post for width w, so each post's inner face
        /// lands exactly at ±Half. With span 6 and w 0.62 this gives -3.31 and 3.31.
        /// </summary>
        public IEnumerable<float> Posts(float w) { yield return -Half - w / 2f; yield return Half + w / 2f; }
    }

    /// <summary>Build the gate for a roster venue, or null where none is designed.</summary>
    public static Gate? Build(ArtMesh m, string venue, float span, float banner, float bannerH, float sink = 0.4f)
    {
        // An unknown or null venue gets index -1 and seed 30. The Frame is still built, but the
        // switch returns null and nothing is drawn.
        var g = new Frame(m, span, banner, bannerH, sink, new((Array.IndexOf(Venues, venue) + 31)));
        return venue switch
        {
            "route-1" => Pallet(g),
            "viridian-forest" => Forest(g),
            "mt-moon" => Moon(g),
            "cerulean-cape" => Nugget(g),
            "power-plant" => Gantry(g),
            "lavender-tower" => Lanterns(g),
            "cycling-road" => Truss(g),
            "seafoam-islands" => Ice(g),
            "cinnabar-volcano" => Braziers(g),
            "indigo-plateau" => League(g),
            _ => null
        };
    }

    /// <summary>
    /// Vertical box centred on x, spanning y0 to y1, with its front face at z = front and extending
    /// back by d. The Box extents are half-sizes, hence the halving of w, height and d.
    /// </summary>
    static void Post(Surface s, float x, float w, float d, float y0, float y1, float front = 0f, float tone = 0.5f) =>
        Shapes.Box(s, new Vector3(x, (y0 + y1) / 2f, front - d / 2f), X, Y, Z, w / 2f, (y1 - y0) / 2f, d / 2f, tone);

    /// <summary>
    /// Horizontal counterpart of Post: spans x0 to x1 and y0 to y1, with its front face at z =
    /// front and depth d behind it.
    /// </summary>
    static void Across(Surface s, float x0, float x1, float y0, float y1, float front, float d, float tone = 0.5f) =>
        Shapes.Box(s, new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, front - d / 2f), X, Y, Z, (x1 - x0) / 2f,
            (y1 - y0) / 2f, d / 2f, tone);

    /// <summary>A flat gable over a span, with faceted gable ends so there is no hole left.</summary>
    static void Gable(Surface roof, Surface ends, float x0, float x1, float y, float rise,
        float zf, float zb)
    {
        // The ridge runs at the midpoint between the front and back eaves. For Pallet's zf 0.35
        // and zb -0.9 that is -0.275.
        float zm = (zf + zb) / 2f;
        Shapes.Facet(roof, new[] { new Vector3(x0, y, zf), new Vector3(x1, y, zf), new Vector3(x1, y + rise, zm), new Vector3(x0, y + rise, zm) }, 0.62f);
        // The back slope lists its corners in reverse x order so it faces away from the front
        // slope.
        Shapes.Facet(roof, new[] { new Vector3(x1, y, zb), new Vector3(x0, y, zb), new Vector3(x0, y + rise, zm), new Vector3(x1, y + rise, zm) }, 0.4f);
        const float inset = 0.25f;
        // End triangles are pulled in from the ends and shrunk slightly from the eaves and ridge,
        // so they sit just under the roof skin.
        Shapes.Facet(ends, new[] { new Vector3(x0 + inset, y, zb + 0.05f), new Vector3(x0 + inset, y, zf - 0.05f),
            new Vector3(x0 + inset, y + rise - 0.06f, zm) }, 0.45f);
        Shapes.Facet(ends, new[] { new Vector3(x1 - inset, y, zf - 0.05f), new Vector3(x1 - inset, y, zb + 0.05f),
            new Vector3(x1 - inset, y + rise - 0.06f, zm) }, 0.55f);
    }

    static void Ball(ArtMesh m, Vector3 c, float r)
    {
        // Two half-disc fans over complementary angle ranges split the ball into red and paint
        // halves.
        Buildings.Fan(m.Surf("red"), c, r, 0, MathF.PI, 10, 0.55f);
        Buildings.Fan(m.Surf("paint"), c, r, MathF.PI, 2 * MathF.PI, 10, 0.6f);
        // The band and the two centre rings are stepped forward by 0.01 each in z so each layer
        // draws in front of the one beneath it.
        Shapes.Box(m.Surf("door"), c + Z * 0.01f, X, Y, Z, r, r * 0.1f, 0.01f, 0.02f);
        Buildings.Fan(m.Surf("door"), c + Z * 0.02f, r * 0.32f, 0, 2 * MathF.PI, 8, 0.02f);
        Buildings.Fan(m.Surf("paint"), c + Z * 0.03f, r * 0.2f, 0, 2 * MathF.PI, 8, 0.7f);
    }

    static void Flame(Surface s, Rng rng, Vector3 foot, float h, float r)
    {
        // Three tongues spaced about 120 degrees apart, each with its angle jittered by up to 0.3
        // radians.
        for (int k = 0; k < 3; k++)
        {
            float a = k * 2 * MathF.PI / 3 + rng.Uniform(-0.3, 0.3);
            // The first tongue always reaches the full height h; the other two are scaled by a
            // draw between 0.55 and 0.8.
            float hh = h * (k == 0 ? 1f : (float)rng.Uniform(0.55, 0.8));
            Vector3 dir = new(MathF.Cos(a), 0, MathF.Sin(a));
            Vector3 off = dir * r * 0.5f;
            // The tip is pushed 1.4 times the base offset outward, so each tongue leans away from
            // the centre.
            Vector3 tip = foot + off * 1.4f + Y * hh;
            // The base triangle uses corners at ±2.1 radians around the tongue direction plus a
            // rear point. Its three faces close the pyramid up to the tip.
            Vector3 l = foot + off + new Vector3(MathF.Cos(a + 2.1f), 0, MathF.Sin(a + 2.1f)) * r,
                rr = foot + off + new Vector3(MathF.Cos(a - 2.1f), 0, MathF.Sin(a - 2.1f)) * r,
                rear = foot + off - dir * r * 0.6f;
            Shapes.Facet(s, new[] { l, rr, tip }, 0.8f);
            Shapes.Facet(s, new[] { rr, rear, tip }, 0.55f);
            Shapes.Facet(s, new[] { rear, l, tip }, 0.65f);
        }
    }

    static void Crescent(Surface s, Vector3 c, float r)
    {
        const int seg = 10;
        for (int k = 0; k < seg; k++)
        {
            // Angles sweep π/2 to 3π/2, so cosine is never positive and the shape opens toward +x.
            float a0 = MathF.PI / 2 + MathF.PI * k / seg, a1 = MathF.PI / 2 + MathF.PI * (k + 1) / seg;
            // Multiplying only x by w turns the inner edge (w = 0.4) into a squashed half-ellipse
            // inside the outer semicircle, which produces the crescent taper.
            Vector3 Out(float a, float w) => c + new Vector3(w * MathF.Cos(a), MathF.Sin(a), 0) * r;
            var quad = new[] { Out(a0, 1f), Out(a1, 1f), Out(a1, 0.4f), Out(a0, 0.4f) };
            Shapes.Facet(s, quad, 0.7f);
            // Each quad is emitted a second time with reversed winding so the flat crescent shows
            // from behind too.
            Shapes.Facet(s, Enumerable.Reverse(quad).ToArray(), 0.5f);
        }
    }

    static void Icicle(Surface s, Vector3 top, float len, float r)
    {
        Vector3 tip = top - Y * len;
        // Square of four points around top; each triangle pairs neighbours k+1 and k with the tip
        // below, closing a four-sided spike.
        var knot = new[] { top + X * r, top + Z * r, top - X * r, top - Z * r };
        for (int k = 0; k < 4; k++)
            Shapes.Facet(s, new[] { knot[(k + 1) % 4], knot[k], tip }, 0.4f + 0.15f * k);
    }

    static Gate Pallet(Frame g)
    {
        Surface white = g.S("wall_white"), green = g.S("roof_green"), boards = g.S("boards");
        // The posts rise 0.2 above the banner top, and the gable sits on that height.
        float top = g.TopOf + 0.2f;
        foreach (float x in g.Posts(0.62f))
        {
            Post(white, x, 0.62f, 0.38f, -g.Sink, top, 0, 0.5f);
            // Green collar slightly wider than the post, set 0.02 proud of the front face, between
            // heights 0.9 and 1.05.
            Post(green, x, 0.78f, Depth, 0.9f, 1.05f, 0.02f, 0.4f);
            float side = MathF.Sign(x);
            // Flower box sits outboard of each post: 0.31 half-post plus the box's 0.45 half-width
            // plus a small gap gives 0.81.
            Vector3 c = new(x + side * 0.81f, 0.28f, -0.19f);
            Shapes.Box(boards, c, X, Y, Z, 0.45f, 0.28f, 0.19f, 0.45f);
            // Three clumps 0.28 apart along the box top; the middle one uses the yellow surface.
            for (int k = 0; k < 3; k++)
                Plants.Flowers(g.S(k == 1 ? "flowers_y" : "flowers_p"), g.Rng,
                    new(c.X + (k - 1) * 0.28f, 0.56f, -0.21f), 0.3f, 3);
        }
        // The lintel reaches 0.1 past each post's outer face.
        float x0 = -g.Half - 0.62f - 0.1f, x1 = g.Half + 0.62f + 0.1f;
        Across(boards, x0, x1, g.Bottom - 0.2f, top, 0.04f, Depth, 0.5f);
        // The roof overhangs the lintel by 0.45 at each end and by 0.35 in front. The reported Top
        // of top + 0.9 is its ridge.
        Gable(green, white, x0 - 0.45f, x1 + 0.45f, top, 0.9f, 0.35f, -0.9f);
        return new(top + 0.9f, 0.04f);
    }

    static Gate Forest(Frame g)
    {
        Surface log = g.S("log");
        // The log lintel's centre sits 0.55 above the banner, and the post logs end one log radius
        // above it.
        float top = g.TopOf + 0.55f;
        foreach (float x in g.Posts(0.38f))
        {
            // Post logs taper from 1.1 times the radius at the foot to the plain radius at the
            // top.
            Shapes.Tube(log, new[] { new Vector3(x, -g.Sink, -0.2f), new Vector3(x, top + 0.19f, -0.2f) },
                new[] { 0.19f * 1.1f, 0.19f }, 8, _ => 0.5f);
            Shapes.Icosphere(g.S("leaf_solid"), new(x + MathF.Sign(x) * 0.15f, top + 0.35f, -0.35f), 0.55f, 0.55f,
                0, 1, 0.75f, 0.12f, g.Rng);
            foreach (int side in new[] { -1, 1 })
                Shapes.Beam(log, new(x, 0.45f, -0.19f), new(x + side * 0.45f, -0.1f, -0.14f), 0.16f, 0.16f, 0.45f);
        }
        float x0 = -g.Half - 0.75f, x1 = g.Half + 0.75f;
        Shapes.Tube(log, new[] { new Vector3(x0, top, -0.19f), new Vector3(x1, top + 0.06f, -0.19f) },
            new[] { 0.19f * 1.3f, 0.19f * 1.15f }, 8, _ => 0.55f);
        Shapes.Icosphere(g.S("leaf_solid"), new(0.6f, top + 0.4f, -0.4f), 0.5f, 0.6f, 0, 1, 0.6f, 0.12f, g.Rng);
        Surface leaf = g.S("leaf_solid"), rope = g.S("rope");
        // Two ropes run from the banner top up to the underside of the lintel log, 0.3 inside each
        // end of the span.
        foreach (float x in new[] { -g.Half + 0.3f, g.Half - 0.3f })
            Shapes.Beam(rope, new(x, g.TopOf, -0.05f), new(x, top - 0.19f, -0.1f), 0.05f, 0.05f);
        for (int k = 0; k < 5; k++)
        {
            // The Rng is drawn before the skip test, so skipped vines still advance the sequence.
            // Any change to draw count or order here shifts every later random value for this
            // venue.
            float x = g.Rng.Uniform(x0 + 0.2f, x1 - 0.2f);
            // The first two vines always hang. Later ones only hang over the posts or beyond, not
            // across the opening.
            if (MathF.Abs(x) < g.Half - 0.1f && k > 1) continue;
            Shapes.Beam(leaf, new(x, top - 0.19f, 0.02f),
                new(x + g.Rng.Uniform(-0.1, 0.1), top - 0.19f - g.Rng.Uniform(0.6, 1.6), 0.04f), 0.09f, 0.05f);
        }
        return new(top + 0.9f, -0.05f);
    }

    static Gate Moon(Frame g)
    {
        Surface stone = g.S("stone_cave");
        float top = g.TopOf + 0.25f;
        foreach (float x in g.Posts(0.86f))
        {
            // Three stacked stages per post: a wider plinth up to 1.2, a shaft up to 2.9, then a
            // narrower cap stepped 0.05 outward up to top.
            Post(stone, x, 0.86f + 0.2f, Depth, -g.Sink, 1.2f, 0, Depth);
            Post(stone, x, 0.86f, 0.38f, 1.2f, 2.9f, -0.02f, 0.5f);
            Post(stone, x + MathF.Sign(x) * 0.05f, 0.74f, 0.34f, 2.9f, top, -0.04f, 0.55f);
            Crystals.Cluster(g.S("crystal"), g.Rng, new(x, top + 0.2f, -0.3f), 5, 0.95f);
            Crystals.Cluster(g.S("crystal"), g.Rng, new(x - MathF.Sign(x) * 0.15f, 1.25f, 0.06f), 3, 0.5f);
        }
        Across(stone, -g.Half - 0.86f - 0.2f, g.Half + 0.86f + 0.2f, g.Bottom - 0.25f, top, 0.02f, Depth, 0.5f);
        // The crescent centre is 0.95 above the lintel top. Its 0.75 radius is why the reported
        // Top is top + 1.8.
        Vector3 moon = new(0, top + 0.95f, -0.2f);
        Crescent(g.S("wax"), moon, 0.75f);
        // Stone stand centred 0.6 below the moon centre, under the crescent.
        Shapes.Box(stone, moon - Y * 0.6f - Z * 0.05f, X, Y, Z, 0.45f, 0.3f, 0.15f, 0.45f);
        return new(top + 1.8f, 0.02f);
    }

    static Gate Nugget(Frame g)
    {
        float top = g.TopOf + 0.22f;
        foreach (float x in g.Posts(0.56f))
        {
            Post(g.S("boards_blue"), x, 0.56f, 0.38f, -g.Sink, top + 0.35f, 0, 0.5f);
            // Two white bands around each post, each 0.22 tall, with bases at 0.5 and 2.2.
            foreach (float y in new[] { 0.5f, 2.2f })
                Post(g.S("wall_white"), x, 0.62f, Depth, y, y + 0.22f, 0.02f, 0.6f);
            Vector3 hd = new(x, 1.55f, 0.12f);
            // A ring of four quarter-arc tubes, each sampled at five points over π/2, alternating
            // red and white around the ring centre at height 1.55.
            for (int k = 0; k < 4; k++)
            {
                var ring = new List<Vector3>();
                for (int i = 0; i <= 4; i++)
                {
                    float a = (k + i / 4f) * MathF.PI / 2f;
                    ring.Add(hd + new Vector3(MathF.Cos(a), MathF.Sin(a), 0) * 0.36f);
                }
                Shapes.Tube(g.S(k % 2 == 0 ? "red" : "wall_white"), ring,
                    ring.Select(_ => 0.1f).ToList(), 6, _ => 0.55f);
            }
        }
        float x0 = -g.Half - 0.56f - 0.15f, x1 = g.Half + 0.56f + 0.15f;
        Across(g.S("wall_white"), x0, x1, g.Bottom - 0.22f, top, 0.04f, Depth, 0.55f);
        Across(g.S("boards_blue"), x0, x1, g.Bottom - 0.22f, g.Bottom - 0.1f, 0.06f, 0.04f, 0.5f);
        var rope = new List<Vector3>();
        for (int i = 0; i <= 8; i++)
        {
            // Nine points from x0 to x1 sag by 0.25 times sin(πt). The ends sit at top + 0.32 and
            // the middle at top + 0.07.
            float t = i / 8f, x = x0 + (x1 - x0) * t;
            rope.Add(new(x, top + 0.32f - 0.25f * MathF.Sin(t * MathF.PI), 0.08f));
        }
        Shapes.Tube(g.S("rope"), rope, rope.Select(_ => 0.05f).ToList(), 5, _ => 0.5f);
        Shapes.Icosphere(g.S("gold"), new(0f, top + 0.4f, -0.15f), 0.42f, 0.65f, 0, 1, 0.8f, 0.18f, g.Rng);
        return new(top + 0.85f, 0.04f);
    }

    static Gate Gantry(Frame g)
    {
        Surface steel = g.S("metal");
        float top = g.TopOf + 0.22f;
        float deck = top + 0.5f;
        foreach (float x in g.Posts(0.8f))
        {
            // Hazard plinth from below ground up to height 1, where the steel legs begin.
            Post(g.S("hazard"), x, 1f, 0.4f, -g.Sink, 1f, 0, 0.5f);
            // Four leg positions inset 0.07 from the post's side faces, on a front plane at -0.07
            // and a back plane at -0.33.
            float l = x - 0.4f + 0.07f, r = x + 0.4f - 0.07f, zA = -0.07f, zB = -0.33f;
            foreach (var (cx, cz) in new[] { (l, zA), (r, zA), (l, zB), (r, zB) })
                Shapes.Beam(steel, new(cx, 1f, cz), new(cx, deck, cz), 0.14f, 0.14f);
            // Bays 0.9 tall start at 1. A bay is added while its bottom is below deck - 0.3, so
            // the last bay's top can rise past the deck.
            for (float yz = 1f; yz < deck - 0.3f; yz += 0.9f)
            {
                // Each bay gets two crossing diagonals and a horizontal at its bottom, all in the
                // front plane.
                Shapes.Beam(steel, new(l, yz, zA), new(r, yz + 0.9f, zA), 0.14f * 0.7f, 0.14f * 0.5f, 0.55f, Z);
                Shapes.Beam(steel, new(r, yz, zA), new(l, yz + 0.9f, zA), 0.14f * 0.7f, 0.14f * 0.5f, 0.55f, Z);
                Shapes.Beam(steel, new(l, yz, zA), new(r, yz, zA), 0.14f * 0.7f, 0.14f * 0.5f, 0.5f, Z);
            }
            Shapes.Box(steel, new(x, deck + 0.05f, -0.2f), X, Y, Z, 0.4f + 0.05f, 0.05f, 0.23f, 0.45f);
            Shapes.Box(g.S("crystal_volt"), new(x, deck + 0.22f, -0.2f), X, Y, Z, 0.13f, 0.12f, 0.13f, 0.8f);
            // A white tube stands 0.25 outboard of each post centre; the garland's ends are placed
            // at the same x.
            Shapes.Tube(g.S("wall_white"), new[] { new Vector3(x + MathF.Sign(x) * 0.25f, deck + 0.1f, -0.3f),
                new(x + MathF.Sign(x) * 0.25f, deck + 0.7f, -0.3f) }, new[] { 0.09f, 0.07f }, 6, _ => 0.6f);
        }
        float x0 = -g.Half - 0.8f, x1 = g.Half + 0.8f;
        Surface rail = g.S("steel_blue");
        // Lower and upper rails stand 0.08 proud, joined by a thinner web set back at -0.1.
        Across(rail, x0, x1, g.Bottom - 0.2f, g.Bottom - 0.08f, 0.08f, Depth + 0.06f, 0.5f);
        Across(rail, x0, x1, top - 0.12f, top, 0.08f, Depth + 0.06f, 0.6f);
        Across(rail, x0, x1, g.Bottom - 0.08f, top - 0.12f, -0.1f, 0.14f, 0.4f);
        Across(g.S("hazard"), x0 + 0.2f, x1 - 0.2f, top - 0.1f, top - 0.02f, 0.1f, 0.02f, 0.5f);
        var garland = new List<Vector3>();
        // Garland ends are 0.4 + 0.25 from the span edge, matching the white tubes. It sags 0.45
        // from deck + 0.68 to deck + 0.23 at the centre.
        float gx0 = -g.Half - 0.4f - 0.25f, gx1 = g.Half + 0.4f + 0.25f;
        const int gsegs = 10;
        for (int i = 0; i <= gsegs; i++)
        {
            float t = i / (float)gsegs;
            garland.Add(new(gx0 + (gx1 - gx0) * t, deck + 0.68f - 0.45f * MathF.Sin(t * MathF.PI), -0.3f));
        }
        Shapes.Tube(g.S("door"), garland, garland.Select(_ => 0.035f).ToList(), 4, _ => 0.3f);
        return new(deck + 0.75f, 0.08f);
    }

    static Gate Lanterns(Frame g)
    {
        Surface lacquer = g.S("lacquer"), rope = g.S("rope");
        float top = g.TopOf + 0.35f;
        foreach (float x in g.Posts(0.4f))
        {
            Shapes.Tube(lacquer, new[] { new Vector3(x, -g.Sink, -0.2f), new Vector3(x, top, -0.2f) },
                new[] { 0.22f, 0.19f }, 8, _ => 0.5f);
            Post(g.S("door"), x, 0.5f, 0.44f, -0.05f, 0.35f, 0.02f, 0.3f);
            float side = MathF.Sign(x);
            // Hanging lantern sits 0.65 inboard of each post, hung 0.2 below the lintel top.
            Vector3 hang = new(x - side * 0.65f, top - 0.2f, -0.15f);
            Shapes.Beam(rope, hang, hang - Y * 0.45f, 0.03f, 0.03f, 0.4f);
            // The candle body spans 0.48 to 1.12 below the hook. The lacquer caps at 0.45 and 1.14
            // below close it above and below.
            Shapes.Box(g.S("candle"), hang - Y * 0.8f, X, Y, Z, 0.2f, 0.32f, 0.17f, 0.8f);
            Shapes.Box(lacquer, hang - Y * 0.45f, X, Y, Z, 0.16f, 0.04f, 0.14f, 0.4f);
            Shapes.Box(lacquer, hang - Y * 1.14f, X, Y, Z, 0.16f, 0.04f, 0.14f, 0.4f);
            // A stone lantern stands 0.95 outboard of each post, built as a pillar, a cap slab, a
            // candle block and a two-faced pyramid roof.
            Vector3 bx = new(x + side * 0.95f, 0, -0.2f);
            Surface wall = g.S("stone_wall");
            Shapes.Box(wall, bx + Y * 0.3f, X, Y, Z, 0.15f, 0.35f, 0.15f, 0.5f);
            Shapes.Box(wall, bx + Y * 0.72f, X, Y, Z, 0.28f, 0.06f, 0.2f, 0.45f);
            Shapes.Box(g.S("candle"), bx + Y * 0.97f, X, Y, Z, 0.18f, 0.2f, 0.13f, 0.8f);
            // Front and back roof faces list their base corners in opposite order so each faces
            // outward. The sides are left open.
            Shapes.Facet(wall, new[] { bx + new Vector3(-0.38f, 1.17f, 0.22f), bx + new Vector3(0.38f, 1.17f, 0.22f),
                bx + Y * 1.5f }, 0.6f);
            Shapes.Facet(wall, new[] { bx + new Vector3(0.38f, 1.17f, -0.22f), bx + new Vector3(-0.38f, 1.17f, -0.22f),
                bx + Y * 1.5f }, 0.4f);
        }
        // Roof half-width: span half plus post width plus 0.75, so the roof reaches past the stone
        // lanterns' centres.
        float half = g.Half + 0.4f + 0.75f;
        Across(lacquer, -half + 0.35f, half - 0.35f, g.Bottom - 0.3f, g.Bottom - 0.1f, 0.02f, 0.35f, 0.45f);
        // A short central strut joins the banner top to the roof line.
        Across(lacquer, -0.25f, 0.25f, g.TopOf - 0.05f, top, -0.02f, 0.2f, 0.45f);
        Surface roof = g.S("roof_purple");
        // Two roof tiers; the upper one is wider and deeper. Upswept beams at each end form the
        // eaves.
        Across(roof, -half + 0.3f, half - 0.3f, top, top + 0.22f, 0.12f, 0.55f + 0.09f, 0.55f);
        Across(roof, -half, half, top + 0.22f, top + 0.36f, 0.16f, 0.55f + 0.17f, 0.6f);
        foreach (int s in new[] { -1, 1 })
            Shapes.Beam(roof, new(s * (half - 0.2f), top + 0.3f, -0.2f), new(s * (half + 0.25f), top + 0.55f, -0.2f),
                0.36f, 0.14f, 0.6f, Z);
        return new(top + 0.6f, 0.02f);
    }

    static Gate Truss(Frame g)
    {
        float top = g.TopOf + 0.25f;
        foreach (float x in g.Posts(0.56f))
        {
            int k = 0;
            // Segments of 0.55 alternate red and white from below ground, and the last one is
            // clipped at top. After the loop, k equals the number of segments.
            for (float z = -g.Sink; z < top; z += 0.55f, k++)
                Post(g.S(k % 2 == 0 ? "red" : "wall_white"), x, 0.56f, 0.4f, z, MathF.Min(z + 0.55f, top), 0f, 0.55f);
            // Since k counts the segments, the flag uses red when the top segment is white and
            // paint when it is red.
            Towers.Flag(g.M, new(x, top, -0.2f), 1.3f, k % 2 == 0 ? "red" : "paint");
        }
        float x0 = -g.Half - 0.56f, x1 = g.Half + 0.56f, y0 = g.Bottom - 0.22f, y1 = top;
        Surface steel = g.S("metal");
        foreach (float z in new[] { -0.05f, -0.35f })
        {
            Shapes.Beam(steel, new(x0, y0, z), new(x1, y0, z), 0.12f, 0.12f);
            Shapes.Beam(steel, new(x0, y1, z), new(x1, y1, z), 0.12f, 0.12f, 0.6f);
            // At least four panels; otherwise about one per 0.9. With span 6 and post width 0.56
            // the length is 7.12, giving round(7.91) = 8.
            int segs = Math.Max(4, (int)MathF.Round((x1 - x0) / 0.9f));
            for (int i = 0; i < segs; i++)
            {
                float a = x0 + (x1 - x0) * i / segs, b = x0 + (x1 - x0) * (i + 1) / segs;
                // Diagonals alternate direction each panel, giving a zigzag. A vertical is added
                // at each panel's right end but none at x0.
                Shapes.Beam(steel, new(a, i % 2 == 0 ? y0 : y1, z), new(b, i % 2 == 0 ? y1 : y0, z), 0.07f, 0.07f,
                    0.5f, Z);
                Shapes.Beam(steel, new(b, y0, z), new(b, y1, z), 0.06f, 0.06f, 0.45f);
            }
        }
        // Thin painted panel just behind the banner, 0.1 wider than the span and 0.08 taller at
        // each edge.
        Across(g.S("paint"), -g.Half - 0.1f, g.Half + 0.1f, g.Bottom - 0.08f, g.TopOf + 0.08f, 0.02f, 0.06f, 0.6f);
        return new(top + 1.4f, 0.02f);
    }

    static Gate Ice(Frame g)
    {
        Surface stone = g.S("stone_ice");
        float top = g.TopOf + 0.3f;
        foreach (float x in g.Posts(0.9f))
        {
            float z = -g.Sink;
            int seg = 0;
            // Blocks are stacked until they reach the lintel underside. The last height is clamped
            // so the stack ends exactly at Bottom - 0.3. If that is at or below -Sink, no blocks
            // are drawn.
            while (z < g.Bottom - 0.3f)
            {
                float h = MathF.Min((float)g.Rng.Uniform(0.7, 1.1), g.Bottom - 0.3f - z);
                float w = 0.9f * (float)g.Rng.Uniform(0.85, 1.05);
                // Each block gets a small random x shift. Its depth alternates between full and
                // 0.03 shallower, and its tone cycles through three steps.
                Shapes.Box(stone, new(x + (float)g.Rng.Uniform(-0.05, 0.05), z + h / 2, -0.21f), X, Y, Z,
                    w / 2, h / 2 - 0.02f, 0.21f - seg % 2 * 0.03f, 0.45f + 0.08f * (seg % 3));
                z += h;
                seg++;
            }
            Crystals.Cluster(g.S("crystal_ice"), g.Rng, new(x + MathF.Sign(x) * 0.2f, 1.3f, 0.06f), 3, 0.55f);
        }
        float x0 = -g.Half - 0.9f - 0.25f, x1 = g.Half + 0.9f + 0.25f;
        Across(stone, x0, x1, g.Bottom - 0.3f, top, 0.04f, Depth + 0.04f, 0.55f);
        Across(g.S("roof_snow"), x0 - 0.08f, x1 + 0.08f, top, top + 0.2f, 0.1f, 0.72f + 0.1f, 0.65f);
        foreach (float x in g.Posts(0.9f))
            Shapes.Box(g.S("roof_snow"), new(x, top + 0.3f, -0.21f), X, Y, Z, 0.35f, 0.12f, 0.25f, 0.6f);
        float z0 = g.Bottom - 0.3f;
        // The outer row of long icicles is spaced 0.32 apart and skips the opening. The inner row
        // below, 0.45 apart, fills the opening with shorter ones.
        for (float x = x0 + 0.15f; x < x1 - 0.1f; x += 0.32f)
        {
            if (MathF.Abs(x) < g.Half - 0.15f) continue;
            Icicle(g.S("crystal_ice"), new(x, z0, 0), (float)g.Rng.Uniform(0.25, 0.75), 0.07f);
        }
        for (float x = -g.Half + 0.2f; x < g.Half - 0.1f; x += 0.45f)
            Icicle(g.S("crystal_ice"), new(x, z0, 0), (float)g.Rng.Uniform(0.15, 0.4), 0.06f);
        return new(top + 0.45f, 0.04f);
    }

    static Gate Braziers(Frame g)
    {
        Surface basalt = g.S("stone_basalt");
        float top = g.TopOf + 0.25f;
        foreach (float x in g.Posts(0.9f))
        {
            Post(basalt, x, 1.15f, Depth, -g.Sink, 0.8f, 0, 0.4f);
            Post(basalt, x, 0.9f, 0.39f, 0.8f, top, -0.015f, 0.5f);
            float px = x + (float)g.Rng.Uniform(-0.15, 0.15), py = 0.9f;
            // An ember crack climbs each post in random jagged steps of 0.4 to 0.7 from height
            // 0.9. It stops once it reaches Bottom - 0.6, so the last step can overshoot that
            // height by up to 0.7.
            while (py < g.Bottom - 0.6f)
            {
                float nx = x + (float)g.Rng.Uniform(-0.25, 0.25), ny = py + (float)g.Rng.Uniform(0.4, 0.7);
                Shapes.Beam(g.S("ember"), new(px, py, 0.005f), new(nx, ny, 0.005f), 0.06f, 0.02f, 0.7f, Z);
                (px, py) = (nx, ny);
            }
            var head = new Vector3(x, top, -0.21f);
            // Bowl tube widens from 0.14 to 0.42 over 0.5 of height. The flame's foot is set 0.42
            // above the head, inside the bowl.
            Shapes.Tube(g.S("metal"), new[] { head, head + Y * 0.25f, head + Y * 0.5f },
                new[] { 0.14f, 0.2f, Depth }, 8, _ => 0.4f);
            Flame(g.S("ember"), g.Rng, head + Y * Depth, 1f, 0.3f);
        }
        Across(basalt, -g.Half - 0.9f - 0.15f, g.Half + 0.9f + 0.15f, g.Bottom - 0.3f, top, 0.02f, Depth, 0.5f);
        // Thin ember strip along the lintel underside, 0.1 wider than the span on each side.
        Across(g.S("ember"), -g.Half - 0.1f, g.Half + 0.1f, g.Bottom - 0.33f, g.Bottom - 0.27f, 0.03f, 0.05f, 0.7f);
        return new(top + 1.5f, 0.02f);
    }

    static Gate League(Frame g)
    {
        Surface ashlar = g.S("ashlar"), gold = g.S("gold");
        float top = g.TopOf + 0.3f;
        foreach (float x in g.Posts(1f))
        {
            Post(ashlar, x, 1f * 1.3f, Depth, -g.Sink, 0.5f, 0f, 0.45f);
            // The shaft ends at the lintel underside. The gold collar overlaps its top 0.25.
            Post(ashlar, x, 1f, 0.38f, 0.5f, g.Bottom - 0.35f, -0.02f, 0.55f);
            Post(gold, x, 1f * 1.2f, Depth, g.Bottom - 0.6f, g.Bottom - 0.35f, 0.01f, 0.6f);
            // A red pennant runs from 1.1 up to 0.75 below the banner, with a pointed tail 0.3
            // below its foot and a gold disc near its head.
            float yTop = g.Bottom - 0.75f, yBot = 1.1f;
            Shapes.Box(g.S("lacquer_red"), new(x, (yTop + yBot) / 2, 0.03f), X, Y, Z, 0.34f, (yTop - yBot) / 2, 0.02f, 0.55f);
            Shapes.Facet(g.S("lacquer_red"), new[] { new Vector3(x - 0.34f, yBot, 0.05f), new Vector3(x, yBot - 0.3f, 0.05f),
                new Vector3(x + 0.34f, yBot, 0.05f) }, 0.5f);
            Shapes.Disc(gold, new(x, yTop - 0.45f, 0.06f), Z, 0.2f, 10, 0.7f);
            // Finial: an ashlar block spanning top to top + 0.8, with a gold sphere 0.15 above it.
            Shapes.Icosphere(gold, new(x, top + 0.95f, -0.21f), 0.18f, 0.7f, 0, 0);
            Shapes.Box(ashlar, new(x, top + 0.4f, -0.21f), X, Y, Z, 0.4f, 0.4f, 0.17f, 0.55f);
        }
        float x0 = -g.Half - 1f - 0.2f, x1 = g.Half + 1f + 0.2f;
        // The pediment is only 0.3 wider than the span on each side, narrower than the lintel.
        float half = g.Half + 0.3f, rise = 1.25f;
        Across(ashlar, x0, x1, g.Bottom - 0.35f, top, 0.02f, 0.44f, 0.55f);
        Across(gold, x0, x1, g.Bottom - 0.35f, g.Bottom - 0.27f, 0.04f, 0.04f, 0.6f);
        Across(gold, x0, x1, top - 0.08f, top, 0.04f, 0.04f, 0.65f);
        // Front and back pediment triangles at z 0 and -0.42, wound oppositely. The gold quads
        // over each side slope act as its roof, with their ridge 0.1 above the stone apex.
        Shapes.Facet(ashlar, new[] { new Vector3(-half, top, 0), new Vector3(half, top, 0), new Vector3(0, top + rise, 0) }, 0.6f);
        Shapes.Facet(ashlar, new[] { new Vector3(half, top, -0.42f), new Vector3(-half, top, -0.42f), new Vector3(0, top + rise, -0.42f) }, 0.4f);
        foreach (int s in new[] { -1, 1 })
            Shapes.Facet(gold, new[] { new Vector3(s * (half + 0.12f), top, 0.03f), new Vector3(s * (half + 0.12f), top, -0.45f),
                new Vector3(0f, top + rise + 0.1f, -0.45f), new Vector3(0f, top + rise + 0.1f, 0.03f) }, 0.55f);
        // The emblem sits at the pediment centre, 0.02 in front of its face.
        Ball(g.M, new(0f, top + 0.48f, 0.02f), 0.36f);
        // The reported Top is 0.1 above the gold ridge at top + rise + 0.1.
        return new(top + rise + 0.2f, 0.02f);
    }
}
