using System.Numerics;
using TorsaTec.Art.Geometry;
using VEC3 = System.Numerics.Vector3;

namespace TorsaTec.Art.Props;

/// <summary>
/// Dressing that came out of the earth: fallen trunks, stumps, ferns,
/// mushrooms, and limestone outcrops and piles.
/// </summary>
public static class Wilds
{
    private static VEC3 Flat(float a) => new(MathF.Cos(a), 0, MathF.Sin(a));

    /// <summary>A fallen trunk lying on its side: a gentle bend, cut rings
    /// at both ends, a few snapped branch stubs and moss on top.</summary>
    public static void Log(ArtMesh m, Rng rng, VEC3 at, float length, float r,
        string bark = "deadwood", bool? hollow = null, float? yaw = null)
    {
        // yaw2 is drawn even when yaw is supplied, keeping later draws identical whichever way the
        // log is aimed.
        float yaw2 = rng.Uniform(0, 2 * System.Math.PI);
        VEC3 d = Flat(yaw ?? yaw2);
        VEC3 side = Shapes.Norm(VEC3.Cross(Shapes.Up, d));
        float bend = rng.Uniform(-0.1, 0.1) * length;
        float lift = r * 0.68f;                     // it lies on its side
        // Centreline for t in 0..1: centred on at, bowed sideways by up to bend at t = 0.5 and
        // raised by lift; with length 4 and bend 0.3 the middle sits 0.3 off the straight line.
        VEC3 Line(float t) => at + d * (length * (t - 0.5f))
            + side * (bend * MathF.Sin(MathF.PI * t)) + Shapes.Up * lift;
        VEC3[] axis = [Line(0), Line(0.35f), Line(0.7f), Line(1)];
        float[] rad = [r * 1.06f, r, r * 0.94f, r * 0.84f];
        Surface log = m.Surf(bark);
        Shapes.Tube(log, axis, rad, 8, tone: t =>
            0.36f + 0.24f * System.Math.Clamp((t.Y - at.Y) / (1.7f * r), 0, 1));

        Surface cut = m.Surf("wood_cut");
        // About a third of logs are hollow at the root end: a dark mouth
        // instead of the inner rings.
        bool roll = rng.Next() < 0.35;
        // The roll is drawn even when hollow is given, so the caller's choice never shifts the
        // random sequence for the rest of the log.
        bool dark = hollow ?? roll;
        foreach (bool root in new[] { true, false })
        {
            VEC3 n = root ? axis[0] : axis[^1];
            // Each cap faces outward along the end segment, so the discs follow the bend instead
            // of the yaw.
            VEC3 nd = Shapes.Norm(root ? axis[0] - axis[1] : axis[^1] - axis[^2]);
            float r2 = (root ? rad[0] : rad[^1]) * 0.98f;
            Shapes.Disc(cut, n, nd, r2, 8, tone: 0.66f);
            if (root && dark)
            {
                // Nudged 0.01 along the face normal so the shade disc draws over the cut face
                // rather than fighting it for depth.
                Shapes.Disc(m.Surf("shade"), n + nd * 0.01f, nd, r2 * 0.62f, 8,
                    tone: 0.3f);                // the dark hollow
                // A hollow root end skips the inner rings; the far end always gets them.
                continue;
            }
            Shapes.Disc(cut, n + nd * 0.01f, nd, r2 * 0.64f, 8, tone: 0.48f);
            Shapes.Disc(cut, n + nd * 0.02f, nd, r2 * 0.26f, 6, tone: 0.34f);
        }

        // Snapped-off branch stubs along the sides.
        for (int k = rng.Int(1, 3); k > 0; k--)
        {
            float t = rng.Uniform(0.25, 0.8);
            int s = rng.Next() < 0.5 ? -1 : 1;
            // s picks the left or right flank; the up term keeps every stub pointing at least
            // partly skyward.
            VEC3 n = Shapes.Norm(side * (s * 0.8f) + Shapes.Up * rng.Uniform(0.4, 0.9)
                + d * rng.Uniform(-0.3, 0.3));
            // Started at 0.7 r from the centreline so the stub's base sits just inside the bark.
            VEC3 from = Line(t) + n * (r * 0.7f);
            Shapes.Tube(log, [from, from + n * (r * rng.Uniform(0.9, 1.8))],
                [r * 0.3f, r * 0.16f], 6, tone: _ => 0.48f);
        }

        var shrooms = m.Surf("moss");
        // The moss patches are flattened rocks laid along the top of the trunk at 0.78 r above the
        // centreline.
        for (int k = rng.Int(1, 4); k > 0; k--)
            Rocks.Rock(shrooms, rng.Int(0, 1 << 30), r * rng.Uniform(0.4, 0.6), 0.35f,
                cuts: (2, 4), moss: 0, sub: 0, at: Line(rng.Uniform(0.15, 0.85))
                    + Shapes.Up * (r * 0.78f), 0.3f, 1.7f);
    }

    /// <summary>
    /// The stump a felled tree leaves: a splayed root collar, roots running
    /// into the earth, and a flat sawn top. About a third are snapped off
    /// instead — hollow, with splinters standing round the rim.
    /// </summary>
    public static void Stump(ArtMesh m, Rng rng, VEC3 at, float r, float h,
        string bark = "bark", bool? broken = null)
    {
        var b = m.Surf(bark);
        // Shading runs from 0.38 at the base to 0.58 at the top, clamped so roots below at stay at
        // 0.38.
        float T(VEC3 q) => 0.38f + 0.2f * System.Math.Clamp((q.Y - at.Y) / h, 0, 1);
        Shapes.Tube(b, [at - Shapes.Up * 0.2f, at + Shapes.Up * (h * 0.45f),
            at + Shapes.Up * h], [r * 1.2f, r * 1.03f, r], 9, tone: T);
        int few = rng.Int(3, 6);
        float yaw = rng.Uniform(0, 2 * System.Math.PI);
        for (int k = 0; k < few; k++)                // the roots
        {
            // Roots are spread evenly around the stump with up to 0.3 radians of jitter; with few
            // = 4 they sit roughly a quarter-turn apart.
            VEC3 dir = Flat(yaw + k * 2 * MathF.PI / few + rng.Uniform(-0.3, 0.3));
            float far = r * rng.Uniform(1.8, 2.5);
            Shapes.Tube(b, [at + dir * (r * 0.75f) + Shapes.Up * (h * 0.4f),
                at + dir * (r * 1.35f) + Shapes.Up * (h * 0.1f),
                at + dir * far - Shapes.Up * 0.12f], [r * 0.4f, r * 0.24f, r * 0.07f],
                6, tone: T);
        }

        // Drawn before broken is consulted so passing broken leaves every later draw unchanged.
        bool roll = rng.Next() < 0.33;
        bool dead = broken ?? roll;
        if (dead)                                    // snapped, not sawn
        {
            Shapes.Disc(m.Surf("shade"), at + Shapes.Up * (h * 0.85f), Shapes.Up,
                r * 0.9f, 9, tone: 0.3f);
            for (int k = 0; k < 7; k++)
            {
                // Seven splinters share the rim, each spanning one seventh of a turn between a1
                // and a2.
                float yaw3 = yaw + k * 2 * MathF.PI / 7f;
                var a1 = at + Shapes.Up * h + Flat(yaw3) * r;
                var a2 = at + Shapes.Up * h + Flat(yaw3 + 2 * MathF.PI / 7f) * r;
                var hub = at + Shapes.Up * (h + r * rng.Uniform(0.3, 1.3))
                    + Flat(yaw3 + MathF.PI / 7f) * (r * 0.82f);
                Shapes.Facet(b, [a2, a1, hub], tone: 0.55f, k: 0.55f);
                // The second facet's apex is pulled 0.25 r inward so each splinter shows a back
                // face toward the hollow.
                Shapes.Facet(b, [a1, a2, hub - Flat(yaw3 + MathF.PI / 7f) *
                    (r * 0.25f)], tone: 0.4f, k: 0.55f);
            }
        }
        else
        {
            var cut = m.Surf("wood_cut");
            // The three discs step up by 0.005 each so the smaller ring always draws on top of the
            // larger.
            Shapes.Disc(cut, at + Shapes.Up * (h + 0.005f), Shapes.Up, r * 0.99f,
                9, tone: 0.66f);                    // bark ring under the rings
            Shapes.Disc(cut, at + Shapes.Up * (h + 0.01f), Shapes.Up, r * 0.66f,
                9, tone: 0.5f);
            Shapes.Disc(cut, at + Shapes.Up * (h + 0.015f), Shapes.Up, r * 0.28f,
                7, tone: 0.36f);                    // the heart
        }
    }

    /// <summary>A fern that has known weather: fronds climbing in step,
    /// and one in a dozen carrying a crozier straight out of the earth.
    /// </summary>
    public static void Fern(Surface s, Rng rng, VEC3 at, float size)
    {
        const int segs = 10, fronds = 10;
        // Between 7 and 10 fronds, since the upper bound is exclusive.
        int n = rng.Int(7, fronds + 1);
        float yaw = rng.Uniform(0, 2 * System.Math.PI);
        // The crozier flag covers the whole fern and is written into every vertex's lean value.
        bool croziers = rng.Next() < 0.08;
        for (int frond = 0; frond < n; frond++)
        {
            VEC3 d = Flat(yaw + frond * 2 * MathF.PI / n
                + rng.Uniform(-0.2, 0.2));
            VEC3 side = Shapes.Norm(VEC3.Cross(Shapes.Up, d));
            float len = size * rng.Uniform(0.75, 1.1);
            float rise = size * rng.Uniform(0.5, 0.8);
            VEC3 Spine(float t) => at + d * (len * t)
                + Shapes.Up * (-0.03f + rise * MathF.Sin(0.78f * MathF.PI * t));
            float wid = size * 0.17f;
            // The blade's own up, tilted a little toward the tip.
            VEC3 up = Shapes.Norm(Shapes.Up + d * 0.3f);
            for (int j = 0; j < segs; j++)           // leaflets hanging off it
            {
                float t0 = j / (float)segs, t1 = (j + 1f) / segs, tm = (t0 + t1) / 2;
                VEC3 from = Spine(t0), to = Spine(t1);
                // At tm = 0.05 the width is about 0.27 wid, near 1.0 wid in the middle, and about
                // 0.32 wid at the tip.
                float w = wid * MathF.Sin(MathF.PI * (0.2f + 0.8f * tm))
                    * (1.15f - 0.6f * tm);          // pinched at both ends
                VEC3 fall = (to - from) * 0.9f;      // the blade's own droop
                foreach (int side2 in new[] { -1, 1 })
                {
                    VEC3 tip = from + side * (side2 * w) + fall
                        - Shapes.Up * (w * 0.35f);   // leaflets tip downward
                    int va = s.AddVert(from, up, default, tone: 0.28f + 0.42f * t0, mat: croziers ? 1 : 0, t0);
                    int vb = s.AddVert(to, up, default, tone: 0.28f + 0.42f * t1, mat: croziers ? 1 : 0, t1);
                    int vt = s.AddVert(tip, up, default, tone: 0.4f + 0.42f * tm, mat: croziers ? 1 : 0, tm);
                    // Winding is reversed on the left side so both leaflets face the same way as
                    // the up normal.
                    if (side2 > 0) s.Tri(va, vb, vt);
                    else s.Tri(vb, va, vt);
                }
            }
        }
    }

    /// <summary>
    /// A little cluster of mushrooms, each a stem and a domed cap: brown
    /// caps, or red ones (<paramref name="red"/>) with white spots on the
    /// two biggest.
    /// </summary>
    public static void Mushrooms(ArtMesh m, Rng rng, VEC3 at, float size, bool red)
    {
        Surface cap = m.Surf(red ? "cap_red" : "cap_brown"),
            stem = m.Surf("stem");
        int n = rng.Int(2, 5);
        for (int k = 0; k < n; k++)
        {
            // The first mushroom stands at the centre at full size; the rest scatter around it
            // smaller.
            VEC3 c = at + (k == 0 ? VEC3.Zero
                : Flat(rng.Uniform(0, 2 * System.Math.PI)) * (size * rng.Uniform(0.25, 0.6)));
            float s = size * (k == 0 ? 1 : rng.Uniform(0.45, 0.8));
            float h = s * rng.Uniform(0.7, 1.0), cr = s * rng.Uniform(0.42, 0.58);
            var top = c + Shapes.Up * h
                + Flat(rng.Uniform(0, 2 * System.Math.PI)) * (h * rng.Uniform(0, 0.15));
            Shapes.Tube(stem, [c - Shapes.Up * 0.05f, top], [s * 0.13f, s * 0.1f],
                6, tone: _ => 0.55f);
            // The cap: one tube over the ring table, lighter toward the crown.
            Shapes.Tube(cap, CapYs.Select(y => top + Shapes.Up * (cr * y)).ToArray(),
                CapRs.Select(r => r * cr).ToArray(), 9,
                tone: q => 0.38f + 0.32f * System.Math.Clamp((q.Y - top.Y) / (cr * 0.58f), 0, 1));
            // Faces downward, just under the lowest cap ring, to close the cap's underside.
            Shapes.Disc(stem, top - Shapes.Up * (cr * 0.05f), -Shapes.Up,
                cr * 0.96f, 9, tone: 0.3f);            // the dark gill mouth

            // Only the first two mushrooms, which include the full-size centre one, get spots, and
            // only when red.
            if (!red || k > 1) continue;
            // White spots on the red cap.
            var ys = CapYs;
            var rs = CapRs;
            for (int spot = rng.Int(4, 7); spot > 0; spot--)
            {
                // s0 picks a table band: 1 is the dome between rings 1 and 2, 0 the brim between
                // rings 0 and 1.
                int s0 = rng.Next() < 0.55 ? 1 : 0;             // dome first
                float tt = rng.Uniform(s0 == 0 ? 0.45 : 0.1, 0.85);
                float y = ys[s0] + (ys[s0 + 1] - ys[s0]) * tt;
                float rr = rs[s0] + (rs[s0 + 1] - rs[s0]) * tt;
                float run = rs[s0 + 1] - rs[s0];
                float dy = ys[s0 + 1] - ys[s0];
                var dir = Flat(rng.Uniform(0, 2 * System.Math.PI));
                // The outward normal of the chosen band's slope, so spots lie flat on the cap.
                var nrm = Shapes.Norm(dir * dy - Shapes.Up * run);
                Shapes.Disc(stem, top + dir * (rr * cr) + Shapes.Up * (y * cr)
                    + nrm * 0.012f, nrm, cr * rng.Uniform(0.1, 0.15), 6, tone: 0.82f);
            }
        }
    }

    /// <summary>The cap's tube rings, low to high — ys on the height,
    /// rs the matching fraction of the cap's radius, both in units of
    /// the cap radius.</summary>
    private static readonly float[] CapYs = [-0.06f, 0.22f, 0.46f, 0.58f];
    /// <summary>
    /// The two tables must stay the same length and in step; the spot code reads rings 0 to 2.
    /// </summary>
    private static readonly float[] CapRs = [1f, 0.86f, 0.5f, 0.04f];

    /// <summary>A proper run of limestone — teeth stepping up the slope,
    /// with lesser slabs tumbled around them.</summary>
    public static void Outcrop(Surface s, Rng rng, VEC3 at, float w, float h,
        float moss)
    {
        int teeth = rng.Int(2, 5);
        float yaw = rng.Uniform(0, 2 * System.Math.PI);
        for (int k = 0; k < teeth; k++)
        {
            // t runs 0 to (teeth-1)/teeth, raising each tooth by up to 0.8 h.
            float t = (float)k / teeth;                    // each tooth a step higher
            // Each later tooth is 20% narrower; with 4 teeth the last span is 0.2 w.
            float span = w * 0.5f * (1 - 0.2f * k);
            // Height share per tooth over its span, held to 0.25..0.65; h = 2, teeth = 2, span = 1
            // gives 1.5, clamped to 0.65.
            float squat = System.Math.Clamp(h / teeth * 1.5f / span, 0.25f, 0.65f);
            var off = at + Shapes.Up * (h * t * 0.8f)
                + Flat(yaw + rng.Uniform(-0.6, 0.6)) * (w * 0.1f * k);
            Rocks.Rock(s, rng.Int(0, 1 << 30), span, squat, cuts: (6, 10), moss: moss,
                sub: 1, at: off, 0.12f, 1.6f);
        }

        for (int k = rng.Int(3, 6); k > 0; k--)            // lesser slabs
            Rocks.Rock(s, rng.Int(0, 1 << 30), w * rng.Uniform(0.07, 0.15),
                rng.Uniform(0.5, 0.75), cuts: (3, 6), moss: moss * 0.5f, sub: 0,
                at: at + Flat(rng.Uniform(0, 2 * System.Math.PI))
                    * (w * rng.Uniform(0.5, 0.8)), 0.1f, 1f);
    }

    /// <summary>A loose pile of limestone — one big slab, heavier ones
    /// around it, and gravel trampled in.</summary>
    public static void Pile(Surface s, Rng rng, VEC3 at, float r, float moss)
    {
        Rocks.Rock(s, rng.Int(0, 1 << 30), r * 0.48f, rng.Uniform(0.6, 0.8), cuts: null, moss: moss,
            sub: 1, at: at, 0.12f, 1f);
        for (int k = rng.Int(3, 7); k > 0; k--)       // the heavy slabs around it
            Rocks.Rock(s, rng.Int(0, 1 << 30), r * rng.Uniform(0.17, 0.32),
                rng.Uniform(0.5, 0.8), cuts: (4, 7), moss: moss * 0.6f, sub: 0,
                at: at + Flat(rng.Uniform(0, 2 * System.Math.PI)) * (r * rng.Uniform(0.4, 0.8)),
                0.12f, 1f);
        for (int k = rng.Int(4, 9); k > 0; k--)        // gravel trampled in
            Rocks.Rock(s, rng.Int(0, 1 << 30), r * rng.Uniform(0.05, 0.1),
                rng.Uniform(0.45, 0.7), cuts: (2, 4), moss: 0, sub: 0,
                at: at + Flat(rng.Uniform(0, 2 * System.Math.PI))
                    * (r * rng.Uniform(0.6, 1.2)), 0.1f, 1f);
    }
}
