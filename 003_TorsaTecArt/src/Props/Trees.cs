/*
 * Builds deterministic procedural tree meshes. Each public builder creates an ArtMesh, seeds an
 * Rng from its seed and adds geometry to named surfaces through the shared shape helpers. The oak
 * family grows a recursive list of branch segments and tips with Grow, then turns segments into
 * bark tubes and tips into leaf-card clumps. Bushy and Giant describe the canopy as ellipsoid
 * lobes that LayLobes covers with cards. Pine, Fir and HoneyTree place triangle facets around a
 * vertical axis, and TieredConifer stacks card shells. Every value comes from one generator in
 * call order, so adding, removing or reordering a draw changes everything after it for a given
 * seed.
 */
using System.Numerics;
using TorsaTec.Art.Geometry;
using static TorsaTec.Art.Geometry.Shapes;

namespace TorsaTec.Art.Props;

/// <summary>
/// Procedural tree props. Every builder is driven by a seeded <see cref="Rng"/>, so a
/// given seed always yields the same mesh.
/// </summary>
public static class Trees
{
    /// <summary>
    /// One branch as a polyline. Pts and Rads are index-aligned: Grow adds one radius per point,
    /// four of each. Depth is the recursion level, with 0 for the trunk.
    /// </summary>
    private readonly record struct Segment(List<Vector3> Pts, List<float> Rads, int Depth);
    /// <summary>
    /// End of a branch where a leaf clump goes: its position, the growth direction there, and the
    /// depth of the branch that produced it.
    /// </summary>
    private readonly record struct Tip(Vector3 P, Vector3 Dir, int Depth);
    /// <summary>
    /// Ellipsoid canopy volume with centre C, horizontal semi-axis R and vertical semi-axis H.
    /// LayLobes uses (R, H, R) both to place cards on the surface and to test occlusion.
    /// </summary>
    private readonly record struct Lobe(Vector3 C, float R, float H);

    // =========================================================================
    // Oak & chassis
    // =========================================================================
    private static void Grow(Rng rng, Vector3 start, Vector3 d, float length,
        float radius, int depth, int maxDepth, List<Segment> segs, List<Tip> tips,
        float tropism = 0.14f, float wobble = 0.20f)
    {
        // Grow draws each branch as three equal sub-steps. Each step bends dir by a random wobble
        // plus an upward tropism pull, so the branch curves rather than running straight. The
        // radius tapers linearly to 70% of the start. For a start radius of 0.26, the four radii
        // are 0.26, 0.234, 0.208 and 0.182.
        var pts = new List<Vector3> { start };
        var rads = new List<float> { radius };
        Vector3 p = start;
        Vector3 dir = Norm(d);
        for (int step = 0; step < 3; step++)
        {
            dir = Norm(dir + rng.Normal3(wobble) + new Vector3(0, tropism, 0));
            p += dir * length / 3f;
            pts.Add(p);
            rads.Add(radius * (1f - 0.30f * (step + 1) / 3f));
        }
        segs.Add(new Segment(pts, rads, depth));
        // At maxDepth the branch end becomes a tip and recursion stops. One level earlier, the
        // third point pts[2] is also recorded as a tip. With maxDepth 3, depth-2 branches add a
        // tip near their end and depth-3 branches add one at p, so clumps fill the penultimate
        // level as well.
        if (depth >= maxDepth) { tips.Add(new Tip(p, dir, depth)); return; }
        if (depth >= maxDepth - 1) tips.Add(new Tip(pts[2], dir, depth));
        // Children fan around the parent axis. The fan starts at a random spin and spaces children
        // evenly, and each child is jittered by a Normal(0, 0.30) angle. ph is the tilt away from
        // the parent direction, built from the two vectors Frame returns for dir. A child is
        // 62–78% as long as its parent. It starts at 72% of the parent's final radius, which is
        // 0.72 × 0.7 ≈ 0.5 of the parent's start radius.
        int n = rng.Int(2, 4);
        float spin = rng.Uniform(0, 2 * Math.PI);
        var (uEw, vEw) = Frame(dir);
        for (int k = 0; k < n; k++)
        {
            float a = spin + k * (2 * MathF.PI) / n + rng.Normal(0, 0.30);
            float ph = rng.Uniform(0.45, 0.85);
            var nd = Norm(dir * MathF.Cos(ph)
                + (uEw * MathF.Cos(a) + vEw * MathF.Sin(a)) * MathF.Sin(ph));
            Grow(rng, p, nd, length * rng.Uniform(0.62, 0.78),
                rads[^1] * 0.72f, depth + 1, maxDepth, segs, tips, tropism, wobble);
        }
    }

    /// <summary>
    /// Per-point bark shade for Tube. It rises from 0.42 at Y ≤ 0 to 0.54 at Y ≥ 0.8, so Y = 0.4
    /// gives 0.48.
    /// </summary>
    private static float BarkTone(Vector3 q) => 0.42f + 0.12f * Math.Clamp(q.Y / 0.8f, 0, 1);

    /// <summary>Flared buttress roots: short tapered lobes fanned around the heel,
    /// fading out below grade.</summary>
    private static void Roots(Rng rng, Surface bark)
    {
        // Draws three two-point tubes from a heel 0.25 above the origin. Each one heads outward
        // along angle a with a −0.35 downward component and reaches 0.45 along that unnormalised
        // vector. The end therefore sits at Y ≈ 0.25 − 0.1575 ≈ 0.09, and the radius narrows from
        // 0.13 to 0.05. Each root draws its own random angle on top of the k·2.1 rad offset, so
        // the spacing between roots varies.
        var heel = new Vector3(0, 0.25f, 0);
        for (int k = 0; k < 3; k++)
        {
            float a = rng.Uniform(0, 2 * Math.PI) + k * 2.1f;
            var dir = new Vector3(MathF.Cos(a), -0.35f, MathF.Sin(a));
            Tube(bark,
                [heel, heel + dir * 0.45f],
                [0.13f, 0.05f], 5, BarkTone);
        }
    }

    /// <summary>One leafy clump: cards scattered in a shell around the clump centre,
    /// darker and stiller toward the crown centre, with normals blended from the
    /// crown and clump centres.</summary>
    private static void Clump(Surface s, Rng rng,
        Vector3 c, float r,
        Vector3 cc, float cr, int cards, float size,
        int variants = 4, float tone = 0.5f, float wind = 1f, Func<float>? mat = null)
    {
        // Normal blended from the crown centre and the clump centre.
        Vector3 Mix(Vector3 p) => Norm((p - cc) / cr * 0.3f + (p - c) / r * 0.95f);

        // Places each card at a random direction from c, at r·√U(0.55, 1), which puts it between
        // about 0.74r and r: a shell rather than a filled ball. vary is the card's distance from
        // the crown centre as a fraction of cr. Cards deeper than 0.75 darken by 0.18·(0.75 −
        // vary); at vary 0.25 that is −0.09. Wind is scaled by vary clamped to [0.3, 1]. The mat
        // callback, when given, is called once per card.
        for (int k = 0; k < cards; k++)
        {
            var pos = c + rng.Direction() * r * MathF.Sqrt((float)rng.Uniform(0.55, 1));
            int v = rng.Int(0, variants);
            float vary = (pos - cc).Length() / cr;
            float tn = tone + (float)rng.Uniform(-0.06, 0.06) - 0.18f * MathF.Max(0, 0.75f - vary);
            BillboardCard(s, pos, size * (float)rng.Uniform(0.85, 1.15),
                (float)rng.Uniform(-0.4, 0.4), UvRect.Cell(v, variants),
                Mix(pos), tn, wind * Math.Clamp(vary, 0.3f, 1), mat != null ? mat() : 0f);
        }
    }

    /// <summary>Broadleaf oak: recursive branching bark, buttress roots and leaf‑card
    /// clumps at the branch tips plus a few infill clumps.</summary>
    public static ArtMesh Oak(long seed = 1, float height = 1.0f, float crown = 1.0f,
        float clumpR = 0.85f, int cards = 14, float card = 1.25f, int barkDepth = 2)
    {
        // The draw order here must match BareOak up to the Grow call, so both produce the same
        // skeleton for a seed. lean tilts the trunk axis by Normal(0, 0.12) in X and Z before
        // normalising.
        var rng = new Rng(seed);
        var mesh = new ArtMesh();
        var segs = new List<Segment>();
        var tips = new List<Tip>();
        Vector3 lean = Norm(new Vector3((float)rng.Normal(0, 0.12), 1,
            (float)rng.Normal(0, 0.12)));
        // Grows the trunk and all branches to depth 3, starting with length 1.9·height and radius
        // 0.26. Every segment goes into segs and every tip into tips.
        Grow(rng, Vector3.Zero, lean, 1.9f * height, 0.26f, 0, 3, segs, tips);

        var bark = mesh.Surf("bark");
        // Only segments with depth up to barkDepth get bark. The default of 2 leaves the outermost
        // twigs to be covered by leaves. The trunk gets 6 tube sides and the other branches get 5.
        foreach (var sgm in segs)
            if (sgm.Depth <= barkDepth)
                Tube(bark, sgm.Pts, sgm.Rads, sgm.Depth == 0 ? 6 : 5, BarkTone);

        Roots(rng, bark);
        // The crown centre cc is the mean tip position raised by 0.15. The crown radius cr is the
        // farthest tip from cc plus 0.6·clumpR, so every tip lies inside it. Clump uses both
        // values to darken cards and damp their wind toward the interior.
        Vector3 rough = tips.Aggregate(Vector3.Zero, (a, t) => a + t.P) / tips.Count;
        Vector3 cc = rough + new Vector3(0, 0.15f, 0);
        float cr = tips.Max(t => (t.P - cc).Length()) + clumpR * 0.6f;
        var leaves = mesh.Surf("leaves");
        // Second-material share, decided once per tree: none (55%), every card (30%)
        // or about half the cards (15%).
        var hue = new Rng(seed * 7919 + 17);
        // hue is a second generator seeded from the tree seed. It owns the leaf tint, the material
        // roll and the per-card half-share draws, so those never consume draws from rng. For
        // example, roll 0.7 gives second = 1, and every card then gets material 1.
        float leafTone = (float)hue.Uniform(-.06, .06);
        double roll = hue.Next();
        float second = roll < .55 ? 0 : roll < .85 ? 1 : .5f;
        foreach (var tp in tips)
        {
            // Clumps on depth-3 tips get the full radius. Shallower tips, such as the pts[2] tips
            // of depth-2 branches, get 85%. Each clump centre is pushed 0.15 along the tip
            // direction so leaves overhang the branch end.
            float r = clumpR * crown * (float)rng.Uniform(0.8, 1.15)
                      * (tp.Depth >= 3 ? 1f : 0.85f);
            Clump(leaves, rng, tp.P + tp.Dir * 0.15f, r, cc, cr, cards, card, 4, 0.5f + leafTone,
                mat: () => second >= 1 || (second > 0 && hue.Next() < second) ? 1f : 0f);
        }

        // A few small infill clumps inside so the silhouette holds together
        for (int k = 0; k < 10; k++)
            Clump(leaves, rng, cc + rng.Direction() * cr * 0.35f, 0.5f, cc, cr, 3, card, 4, 0.25f + leafTone,
                mat: () => second >= 1 || (second > 0 && hue.Next() < second) ? 1f : 0f);

        return mesh;
    }

    /// <summary>Oak with berries among the canopy: the same leaf clumps plus a material
    /// named after the berry kind, holding small spheres on thin stalks.</summary>
    public static ArtMesh BerryTree(long seed, string berry, int count = 22)
    {
        // Builds the oak first and then measures its leaves. rough is the mean leaf vertex, and
        // maxR is the largest horizontal (XZ) distance of any leaf vertex from it. Math.Max(1, …)
        // keeps the division defined when the surface has no vertices.
        var mesh = Oak(seed, 1, 1.1f);
        var leaves = mesh.Surf("leaves");
        Vector3 rough = Vector3.Zero;
        for (int k = 0; k < leaves.Vertices; k++) rough += leaves.P[k];
        rough /= Math.Max(1, leaves.Vertices);
        float maxR = 0;
        for (int k = 0; k < leaves.Vertices; k++)
            maxR = MathF.Max(maxR, new Vector2(leaves.P[k].X - rough.X, leaves.P[k].Z - rough.Z).Length());

        // Berries use their own generator, seeded with seed·7 + 3, so their placement does not
        // depend on how many draws Oak consumed.
        var rng = new Rng(seed * 7 + 3);
        var berries = mesh.Surf(berry);
        for (int k = 0; k < count; k++)
        {
            var d = rng.Direction();
            // Vertical spread is compressed to 70%, and downward directions are floored at −0.35.
            // Every even-numbered berry has its Z forced non-negative, so at least half sit on the
            // +Z side. Each berry lands 0.78·maxR from the leaf centroid along the normalised
            // direction, with a stalk running 0.12–0.30 above its centre on the bark surface.
            d.Y = MathF.Max(d.Y * 0.7f, -0.35f);
            if (k % 2 == 0) d.Z = MathF.Abs(d.Z);
            Vector3 p = rough + Norm(d) * maxR * 0.78f;
            Icosphere(berries, p, 0.17f, 0.62f);
            // stalk
            Beam(mesh.Surf("bark"), p + Vector3.UnitY * 0.12f, p + Vector3.UnitY * 0.30f, 0.03f,
                0.03f, 0.4f, Vector3.UnitZ);
        }
        return mesh;
    }

    /// <summary>Leafless oak: the same branching, one level deeper by default, with
    /// every branch thickened so the bare silhouette holds up.</summary>
    public static ArtMesh BareOak(long seed = 1, float height = 1.0f, int depth = 4)
    {
        // Repeats Oak's lean draw and Grow call, so with depth 3 the skeleton matches Oak's for
        // the same seed. The default depth of 4 adds one more level of branching.
        var rng = new Rng(seed);
        var mesh = new ArtMesh();
        var segs = new List<Segment>();
        var tips = new List<Tip>();
        Vector3 lean = Norm(new Vector3((float)rng.Normal(0, 0.12), 1, (float)rng.Normal(0, 0.12)));
        Grow(rng, Vector3.Zero, lean, 1.9f * height, 0.26f, 0, depth, segs, tips);
        var bark = mesh.Surf("bark");
        // Every segment is drawn, with no barkDepth filter. Radii are scaled by 1.25 and floored
        // at 0.03, so 0.02 becomes 0.03 and 0.1 becomes 0.125. Sides drop from 6 for the trunk to
        // 5 below depth 3 and 4 beyond.
        foreach (var s in segs)
            Tube(bark, s.Pts, s.Rads.Select(r => MathF.Max(r * 1.25f, 0.03f)).ToList(),
                s.Depth == 0 ? 6 : s.Depth < 3 ? 5 : 4, BarkTone);
        Roots(rng, bark);
        return mesh;
    }

    // =========================================================================
    // Pine
    // =========================================================================
    /// <summary>Straight tapered trunk with stacked star‑shaped needle skirts; the top
    /// two tiers use 8 points, each skirt closed underneath back to the trunk.</summary>
    public static ArtMesh Pine(long seed = 3, int tiers = 6, float height = 4.8f,
        float baseR = 1.75f, int sides = 13)
    {
        // The trunk is five evenly spaced points up to 0.9·height, with fixed radii and a flat
        // 0.42 tone.
        var rng = new Rng(seed);
        var mesh = new ArtMesh();
        var pts = Enumerable.Range(0, 5)
            .Select(i => new Vector3(0, height * 0.9f * i / 4f, 0)).ToList();
        Tube(mesh.Surf("bark"), pts, [0.20f, 0.15f, 0.11f, 0.07f, 0.03f], 6, _ => 0.42f);

        var mat = mesh.Surf("needles");
        // f runs from 0 to 1 over the tiers. The tier level yt goes from 0.24h to 0.86h and the
        // radius rt shrinks from baseR + 0.3 to 0.3. drop is the apex height above yt. With the
        // defaults, tier 0 has yt ≈ 1.15, rt = 2.05 and apex ≈ 2.65; the last tier has yt ≈ 4.13,
        // rt = 0.3 and drop ≈ 1.21.
        for (int t = 0; t < tiers; t++)
        {
            float f = (float)t / (tiers - 1);
            float yt = height * (0.24f + 0.62f * f);
            float rt = baseR * MathF.Pow(1 - f, 0.8f) + 0.3f;
            float drop = height * (0.24f - 0.06f * f) + 0.35f;
            var apex = new Vector3((float)rng.Normal(0, 0.03), yt + drop, (float)rng.Normal(0, 0.03));
            // Each ring holds 2n vertices at π/n steps. Even k are far points at radius rt that
            // droop up to 0.42 below yt; odd k are near points at 0.7·rt that drop only 0.06. The
            // inner ring rin sits at 0.6·rt (0.54·rt for near points), at 42% of drop above yt.
            // This makes the star-shaped skirt.
            int n = t < tiers - 2 ? sides : 8;
            float rot = (float)rng.Uniform(0, 2 * Math.PI);
            var rim = new Vector3[2 * n]; // 0 = far, 1 = near + droop versions
            var rin = new Vector3[2 * n];
            for (int k = 0; k < 2 * n; k++)
            {
                float a = rot + MathF.PI * k / n + (float)rng.Normal(0, 0.06);
                bool far = k % 2 == 0;
                float rr = rt * (far ? 1f : 0.7f) * (float)rng.Uniform(0.92, 1.08);
                float h = -(far ? 0.42f : 0.06f) * (0.6f + 0.4f * (1 - f)) + (float)rng.Normal(0, 0.04);
                rim[k] = new Vector3(MathF.Cos(a) * rr, yt + h, MathF.Sin(a) * rr);
                float ri = rt * 0.6f * (far ? 1f : 0.9f);
                rin[k] = new Vector3(MathF.Cos(a) * ri, yt + drop * 0.42f, MathF.Sin(a) * ri);
            }
            var ax = new Vector3(0, yt, 0);
            // The shading normal is the horizontal offset from the tier axis divided by rt, plus
            // 0.75 up. Facets further out therefore shade as facing outward, and all of them lean
            // upward.
            Vector3 nrm(Vector3 q) => Norm((q - ax) * new Vector3(1, 0, 1) / rt + Up * 0.75f);
            float peri = 2 * MathF.PI * rt * 24 / 24f;
            // UV u runs along the tier's circumference, split evenly over the 2n edges. fromY and
            // toY are the v values for the inner ring and the rim.
            float fromY = drop * 0.6f, toY = drop * 0.6f + rt * 0.5f;
            // For each edge k→j (wrapping at 2n), the code draws a cap triangle from the apex to
            // the inner ring. It then draws the inner-to-rim quad as two triangles whose shared
            // diagonal always ends at the far rim vertex (rim[k] for even k, rim[j] for odd k).
            // Last comes an underside triangle to a point 0.12 above yt on the axis.
            for (int k = 0; k < 2 * n; k++)
            {
                int j = (k + 1) % (2 * n);
                float fx = (float)k / (2 * n) * peri, tx = (float)(k + 1) / (2 * n) * peri;
                float tn = 0.5f + (float)rng.Uniform(-0.05, 0.05);
                Facet(mat, [apex, rin[j], rin[k]],
                    tn - 0.04f, nrm, 0.72f,
                    [new Vector2((fx + tx) / 2, 0), new Vector2(tx, fromY), new Vector2(fx, fromY)]);
                if (k % 2 == 0)
                {
                    Facet(mat, [rin[k], rin[j], rim[k]],
                        tn + 0.05f, nrm, 0.72f,
                        [new Vector2(fx, fromY), new Vector2(tx, fromY), new Vector2(fx, toY)]);
                    Facet(mat, [rin[j], rim[j], rim[k]],
                        tn - 0.02f, nrm, 0.72f,
                        [new Vector2(tx, fromY), new Vector2(tx, toY), new Vector2(fx, toY)]);
                }
                else
                {
                    Facet(mat, [rin[k], rin[j], rim[j]],
                        tn + 0.05f, nrm, 0.72f,
                        [new Vector2(fx, fromY), new Vector2(tx, fromY), new Vector2(tx, toY)]);
                    Facet(mat, [rin[k], rim[j], rim[k]],
                        tn - 0.02f, nrm, 0.72f,
                        [new Vector2(fx, fromY), new Vector2(tx, toY), new Vector2(fx, toY)]);
                }
                // Underside: close each skirt edge back to the trunk just above the tier.
                Facet(mat, [rim[k], rim[j], new Vector3(0, yt + 0.12f, 0)], 0.08f, null, .55f);
            }
        }
        return mesh;
    }

    // =========================================================================
    // Bushy
    // =========================================================================
    /// <summary>Rounded shrub‑tree: a canopy of soft lobes (centre, radius, height)
    /// covered in leaf cards by <see cref="LayLobes"/>, on a short trunk with a few
    /// limbs for the full build.</summary>
    public static ArtMesh Bushy(long seed = 1, float height = 1.0f, float crown = 1.0f,
        int build = 0) // 0 full, 1 low, 2 tuft, 3+ carpet (no trunk)
    {
        // Draw order: squash sq, crown radius rc, crown height yc, lobe count n, tint and material
        // roll. Here the material roll comes from the main generator, unlike Oak.
        var rng = new Rng(seed);
        var mesh = new ArtMesh();
        float sq = (float)rng.Uniform(0.82, 1.12);
        float rc = 1.9f * crown * (float)rng.Uniform(0.9, 1.1);
        float yc = 1.25f * height * (float)rng.Uniform(0.85, 1.15);
        int n = rng.Int(4, 8);
        float tint = (float)rng.Uniform(-0.06, 0.06);
        double roll = rng.Next();
        // Second-material share: none (55%), every card (30%) or about half (15%).
        float second = roll < .55 ? 0 : roll < .85 ? 1 : .5f;
        var flockOrigin = new Vector3((float)rng.Normal(0, 0.1), 0, (float)rng.Normal(0, 0.1));
        // c0 is the crown core, shifted sideways by flockOrigin. The first lobe is a cap above c0.
        // Next come n ring lobes 0.56·rc out at small random elevations, then n/2 lower lobes
        // offset by half a step. With n = 5 the flock has 1 + 5 + 2 = 8 lobes, since n/2 is
        // integer division.
        Vector3 c0 = new Vector3(0, yc + rc * 0.8f * sq, 0) + flockOrigin;
        var flock = new List<Lobe> { new(c0 + new Vector3(0, rc * 0.42f * sq, 0), rc * 0.62f, rc * 0.55f * sq) };
        float yaw = (float)rng.Uniform(0, 2 * Math.PI);
        for (int k = 0; k < n; k++)
        {
            float a = yaw + 2 * MathF.PI * (k + rng.Uniform(-0.2, 0.2)) / n;
            float el = (float)rng.Uniform(-0.05, 0.3);
            float rr = rc * (float)rng.Uniform(0.46, 0.6);
            var c = c0 + new Vector3(MathF.Cos(a) * MathF.Cos(el),
                MathF.Sin(el) * sq, MathF.Sin(a) * MathF.Cos(el)) * rc * 0.56f;
            flock.Add(new Lobe(c, rr, rr * 0.8f * sq));
        }
        for (int k = 0; k < n / 2; k++)
        {
            float a = yaw + 2 * MathF.PI * (k + 0.5f + rng.Uniform(-0.2, 0.2)) / (n / 2);
            float rr = rc * (float)rng.Uniform(0.40, 0.5);
            flock.Add(new Lobe(c0 + new Vector3(MathF.Cos(a) * rc * 0.42f,
                -rc * 0.34f * sq, MathF.Sin(a) * rc * 0.42f), rr, rr * 0.7f * sq));
        }

        // Builds 0–2 get a three-point trunk from the ground to 0.3·rc below c0. Its middle point
        // partly follows flockOrigin so the trunk meets the shifted crown. Build 3 and above skips
        // all bark.
        if (build < 3)
        {
            var bark = mesh.Surf("bark");
            Tube(bark, [Vector3.Zero, new Vector3(0, yc * 0.55f, 0) + flockOrigin * 0.3f, c0 - new Vector3(0, rc * 0.3f, 0)],
                [0.30f, 0.22f, 0.15f], build == 0 ? 6 : 5, BarkTone);
            if (build == 0)
            {
                Roots(rng, bark);
                // flock[0] is the cap, so indices 1..min(3, n) are ring lobes. Each limb stops at
                // 75% of the way to its lobe's centre so it stays hidden in the leaves.
                for (int k = 1; k <= Math.Min(3, n); k++)
                {
                    var tw = flock[k];
                    Tube(bark, [c0 - new Vector3(0, rc * 0.32f, 0),
                        Vector3.Lerp(c0, tw.C, 0.75f)], [0.12f, 0.06f], 5, BarkTone);
                }
            }
        }

        // A higher build means fewer and larger cards. lumpsPer becomes LayLobes' density, and
        // card spacing is 1/√density.
        var (lumpsPer, card) = build switch
        {
            0 => (2.4f, 1.05f),    // full
            1 => (1.4f, 1.35f),    // low
            2 => (0.7f, 1.8f),     // tuft
            _ => (0.5f, 2.1f),     // carpet: few, large cards
        };
        // The canopy is shaded relative to c0 with an effective radius of 1.1·rc. The lower hem
        // droops by 0.12 and cards sway at wind 0.7.
        LayLobes(mesh.Surf("leaves"), rng, flock, c0, rc * 1.1f, lumpsPer, card, tint,
            second, 0.12f, 0.7f);
        return mesh;
    }

    // =========================================================================
    // Palm
    // =========================================================================
    /// <summary>Curved, ringed trunk with a crown of drooping fronds (8–10 for the full
    /// build, fewer otherwise) and a few coconuts on the full build.</summary>
    public static ArtMesh Palm(long seed = 1, float height = 5.0f, int build = 0)
    {
        var rng = new Rng(seed);
        var mesh = new ArtMesh();
        // dog is the horizontal lean direction and per is the horizontal perpendicular to it.
        // Together with lean and wob they shape the trunk curve below.
        height *= (float)rng.Uniform(0.85, 1.15);
        float az = (float)rng.Uniform(0, 2 * Math.PI);
        float lean = (float)rng.Uniform(0.12, 0.30);
        float wob = (float)rng.Uniform(-0.08, 0.08);
        var dog = new Vector3(MathF.Cos(az), 0, MathF.Sin(az));
        var per = new Vector3(-dog.Z, 0, dog.X);
        int an = build == 0 ? 9 : 6;
        var tPts = new Vector3[an];
        var tRads = new float[an];
        // The lean offset is lean·h·(1.4t − 0.6t²), and the sideways wobble grows as t². With lean
        // 0.2 and h 5, the top is displaced 0.8 along dog. The radius goes from 0.24 (plus 0.08 at
        // the base point, 0.32 in total) down to 0.15 at the top.
        for (int j = 0; j < an; j++)
        {
            float t = j / (float)(an - 1);
            tPts[j] = new Vector3(0, t * height, 0)
                      + dog * (lean * height * (1.4f * t - 0.6f * t * t))
                      + per * (wob * height * t * t);
            tRads[j] = 0.15f + 0.09f * (1 - t) * (1 - t) + (j == 0 ? 0.08f : 0);
        }
        // The tone alternates every 0.3 units of height (+0.08, then −0.04) to draw rings, plus a
        // 0.08 gradient from base to top.
        Tube(mesh.Surf("bark_palm"), tPts, tRads, build == 0 ? 7 : 5, _ => 0.42f + ((int)(_.Y / 0.3f) % 2 == 0 ? 0.08f : -0.04f) + 0.08f * Math.Clamp(_.Y / height, 0, 1));
        var top = tPts[^1];

        // dMean is the trunk's top direction. Adding 0.15 of it to each frond's start makes the
        // whole crown follow the trunk's tilt.
        var dMean = Norm(tPts[^1] - tPts[^2]);
        var leaves = mesh.Surf("fronds");
        int frondN = build switch { 0 => rng.Int(8, 11), 1 => 7, _ => 5 };
        float az0 = (float)rng.Uniform(0, 2 * Math.PI);
        float bb = (float)rng.Uniform(-0.05, 0.05);
        for (int j = 0; j < frondN; j++)
        {
            // Fronds are spaced evenly with ±0.25 step jitter. Even fronds start 0.5–0.9 rad above
            // horizontal and odd ones 0.15–0.5. On the full build, the last frond may instead hang
            // at −0.9 rad; it is then 65% as long, half as wide, darker (0.4 instead of 0.5), and
            // gets 1 in Facet's last argument.
            float az2 = az0 + 2 * MathF.PI * (j + rng.Uniform(-0.25, 0.25)) / frondN;
            float el = j % 2 == 0 ? (float)rng.Uniform(0.5, 0.9) : (float)rng.Uniform(0.15, 0.5);
            if (build == 0 && j == frondN - 1 && rng.Next() < 0.7)
                el = -0.9f; // one frond hangs down
            float an2 = height * (float)rng.Uniform(0.5, 0.62)
                        * (build == 0 && el < 0 ? 0.65f : 1);
            var d = Norm(new Vector3(MathF.Cos(az2) * MathF.Cos(el),
                MathF.Sin(el), MathF.Sin(az2) * MathF.Cos(el))
                         + dMean * 0.15f);
            // Each of the F steps adds −1.68/F to Y before normalising. The total downward pull is
            // therefore the same whatever F is, and each step advances an2/F.
            int F = build == 0 ? 10 : build == 1 ? 6 : 4;
            var spine = new Vector3[F + 1];
            spine[0] = top;
            for (int s = 1; s <= F; s++)
            {
                d = Norm(d + new Vector3(0, -1.68f / F, 0));
                spine[s] = spine[s - 1] + d * an2 / F;
            }
            // droopier: toward the tips the frond comes down past horizontal
            bool silhouette = build == 0 && el < 0;
            float tn = bb + (silhouette ? 0.4f : 0.5f);
            var rail = new Vector3[2, F + 1];
            for (int s = 0; s <= F; s++)
            {
                // dt is a central-difference tangent, clamped at the ends. uN is sideways, from
                // the cross product with Up. When uN comes back shorter than √0.5, as for a nearly
                // vertical tangent, per is used instead.
                var dt = Norm(spine[Math.Min(s + 1, F)] - spine[Math.Max(s - 1, 0)]);
                var uN = Norm(Vector3.Cross(dt, Up));
                if (uN.LengthSquared() < 0.5f) uN = per;
                var vN = Norm(Vector3.Cross(dt, uN));
                float u = s / (float)F;
                // The half-width follows sin(π·min(1, 0.15 + 0.95u))^0.8 × 0.58. That gives about
                // 0.31 at the base and 0.54 at mid-frond, and it reaches 0 from u ≈ 0.895 onward,
                // so the frond narrows to a point. Rail points are offset ±wd sideways, lifted
                // 0.5·wd along vN and pushed 0.2·wd forward.
                float wd = 0.58f * MathF.Pow(MathF.Max(0f,
                       MathF.Sin(MathF.PI * MathF.Min(1f, 0.15f + u * 0.95f))), 0.8f)
                       // alternate stations 0.78× as wide, so the edge reads as leaflets
                       * (s % 2 == 0 ? 1f : 0.78f)
                       * (silhouette ? 0.5f : 1f);
                for (int side = 0; side < 2; side++)
                    rail[side, s] = spine[s] + uN * ((side == 0 ? 1 : -1) * wd)
                                    + vN * (0.5f * wd) + dt * (0.2f * wd);
            }
            // Each spine segment gets one quad per side. The right side is 0.04 darker. Tone fades
            // slightly toward the tip, and the material value ramps from 0.3 + 0.7/F at the base
            // to 1 at the tip. Normals point away from the crown top, plus 0.9 up.
            for (int s = 0; s < F; s++)
            {
                float fl = tn + 0.06f * (1 - s / (float)F) + (float)rng.Uniform(-0.03, 0.03);
                float mat = 0.3f + 0.7f * (s + 1) / F;
                Facet(leaves, [spine[s], rail[0, s], rail[0, s + 1], spine[s + 1]],
                    fl, q => Norm(q - top + Up * 0.9f), 0.50f, null, mat, silhouette ? 1f : 0f);
                Facet(leaves, [spine[s], spine[s + 1], rail[1, s + 1], rail[1, s]],
                    fl - 0.04f, q => Norm(q - top + Up * 0.9f), 0.50f, null, mat, silhouette ? 1f : 0f);
            }
        }

        // Only the full build gets coconuts. rng.Int(2, 5) is called at every loop test, so the
        // bound is redrawn each time and each test consumes a draw. Each coconut hangs 0.22–0.32
        // below the top at radius 0.2.
        if (build == 0)
            for (int c = 0; c < rng.Int(2, 5); c++)
            {
                float a = (float)rng.Uniform(0, 2 * Math.PI);
                Icosphere(mesh.Surf("coconut"), top + new Vector3(MathF.Cos(a) * 0.2f,
                    -0.22f - (float)rng.Uniform(0, 0.1), MathF.Sin(a) * 0.2f), 0.14f, (float)rng.Uniform(0.45, 0.6));
            }

        return mesh;
    }

    // =========================================================================
    // Giant
    // =========================================================================
    /// <summary>Huge broadleaf: a thick tapered trunk on flared roots, limbs rising
    /// into a canopy of large lobes. A crown of zero or less gives the bare trunk.</summary>
    public static ArtMesh Giant(long seed = 1, float height = 9.0f, float crown = 5f,
        int build = 0, float girth = 1.0f)
    {
        var rng = new Rng(seed);
        var mesh = new ArtMesh();
        var bark = mesh.Surf("bark_giant");
        // The trunk has six points up to height. The lean grows with the square of the height
        // fraction. Radius tapers from 1.3·r0 to 0.8·r0 along a square root: the second point is
        // 1.3 − 0.5·√0.2 ≈ 1.08·r0.
        float r0 = 0.95f * (float)rng.Uniform(0.9, 1.1) * girth;
        var lean = new Vector3((float)rng.Normal(0, 0.15), 0, (float)rng.Normal(0, 0.15));
        int n = 6;
        var pts = Enumerable.Range(0, n)
            .Select(k => new Vector3(0, height * k / (n - 1f), 0)
                         + lean * MathF.Pow(k / (n - 1f), 2f)).ToArray();
        var rads = Enumerable.Range(0, n).Select(k => r0 * (1.3f - 0.5f * MathF.Sqrt(k / (n - 1f)))).ToArray();
        Tube(bark, pts, rads, build == 0 ? 10 : 7, _ => 0.4f + 0.12f * Math.Clamp(_.Y / height, 0, 1));
        int roots = build == 0 ? rng.Int(5, 8) : 4;
        float rotR = (float)rng.Uniform(0, 2 * Math.PI);
        for (int i = 0; i < roots; i++)
        {
            float a = rotR + 2 * MathF.PI * (i + rng.Uniform(-0.2, 0.2)) / roots;
            var dir = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            // Each root is a four-point tube. It starts on the trunk 2.4·r0 up and 0.7·r0 out,
            // then arcs down to r (2.2–3·r0) out and 0.2 below ground. Its radius goes from 0.5·r0
            // to 0.08·r0.
            float r = (float)rng.Uniform(2.2, 3.0) * r0;
            Tube(bark,
                [dir * (r0 * 0.7f) + Up * (r0 * 2.4f), dir * (r0 * 1.3f) + Up * (r0 * 0.9f),
                 dir * (r * 0.8f) + Up * (r0 * 0.15f), dir * r + Up * -0.2f],
                [r0 * 0.5f, r0 * 0.45f, r0 * 0.25f, r0 * 0.08f], 6, _ => 0.4f + 0.12f * Math.Clamp(_.Y / height, 0, 1));
        }

        // All trunk and root draws happen before this point, so a zero or negative crown gives the
        // same trunk as the full tree for a seed.
        if (crown <= 0) return mesh;
        var topS = pts[^1];
        // The crown centre is 0.5·crown above the trunk top. A cap lobe sits above it, and nl ring
        // lobes sit 0.62·crown out with vertical jitter between −0.25 and +0.15 crown. On builds 0
        // and 1, every even ring lobe also gets a limb arching from 0.6 below the top to 85% of
        // the way to the lobe.
        var rough = topS + new Vector3(0, crown * 0.5f, 0);
        var flock = new List<Lobe>
        {
            new(rough + new Vector3(0, crown * 0.35f, 0), crown * 0.6f, crown * 0.42f)
        };
        int nl = rng.Int(6, 9);
        float az = (float)rng.Uniform(0, 2 * Math.PI);
        for (int k = 0; k < nl; k++)
        {
            float a = az + 2 * MathF.PI * (k + rng.Uniform(-0.2, 0.2)) / nl;
            float rr = crown * (float)rng.Uniform(0.42, 0.55);
            var c = rough + new Vector3(MathF.Cos(a) * crown * 0.62f,
                (float)rng.Uniform(-0.25, 0.15) * crown, MathF.Sin(a) * crown * 0.62f);
            flock.Add(new Lobe(c, rr, rr * 0.62f));
            if (build < 2 && k % 2 == 0)
                Tube(bark, [topS - Up * 0.6f, Vector3.Lerp(topS, c, 0.5f) + Up * 0.3f,
                        Vector3.Lerp(topS, c, 0.85f)],
                    [r0 * 0.45f, r0 * 0.28f, r0 * 0.12f], 6, _ => 0.4f + 0.12f * Math.Clamp(_.Y / height, 0, 1));
        }

        var (lumpsPer, card) = build switch
        {
            0 => (1.3f, 1.6f),
            1 => (0.8f, 2.0f),
            _ => (0.4f, 2.8f),
        };
        // The tint is drawn before the fresh share, which is either every card or about half of
        // them. The hem droop is 0.1 and the wind 0.4.
        LayLobes(mesh.Surf("leaves"), rng, flock, rough, crown * 1.15f,
            lumpsPer, card, (float)rng.Uniform(-0.05, 0.05),
            rng.Next() < 0.5 ? 1 : 0.5f, 0.1f, 0.4f);
        return mesh;
    }

    /// <summary>Covers each lobe with a jittered grid of leaf cards, skipping cards
    /// buried inside another lobe, drooping the lower hem and shading by height; then
    /// scatters a few fill cards around the crown centre.</summary>
    private static void LayLobes(Surface leaves, Rng rng, IReadOnlyList<Lobe> lobes,
        Vector3 cc, float cr, float density, float card,
        float shade, float fresh, float droop, float wind)
    {
        // d1 is the target card spacing; density 2.4 gives about 0.645. placed counts surface
        // cards to size the fill pass at the end.
        float d1 = 1f / MathF.Sqrt(density);
        int placed = 0;
        // A point counts as occluded when it lies inside any other lobe's ellipsoid scaled to
        // √0.78 ≈ 0.88 of its size. The lobe being covered is excluded. Cards buried inside a
        // neighbour are skipped, so overlapping lobes are not double-covered.
        bool Occluded(Vector3 p, int self)
        {
            for (int k = 0; k < lobes.Count; k++)
            {
                if (k == self) continue;
                var c = lobes[k].C - p;
                if (c.X * c.X / (lobes[k].R * lobes[k].R)
                    + c.Y * c.Y / (lobes[k].H * lobes[k].H)
                    + c.Z * c.Z / (lobes[k].R * lobes[k].R) < 0.78f)
                    return true;
            }
            return false;
        }
        for (int i = 0; i < lobes.Count; i++)
        {
            var (c, r, h) = lobes[i];
            // nCol sets how many bulges (at least 5, about one per 0.8 of circumference) br
            // ripples around the lobe. nRow comes from 1.6 × the mean semi-axis over d1: r 1.2, h
            // 1.0 and d1 0.645 give 2.73, which rounds to 3 rows.
            int nCol = Math.Max(5, (int)MathF.Round(2 * MathF.PI * r / 0.8f));
            float rot = (float)rng.Uniform(0, 2 * Math.PI);
            int nRow = Math.Max(2, (int)MathF.Round(1.6f * (r + h) / 2f / d1));
            for (int j = 0; j < nRow; j++)
            {
                // Row centres span t from −0.5 to 1, so rows cover the whole cap but only the
                // upper half of the underside. Three rows sit at −0.25, 0.25 and 0.75. Each row's
                // card count scales with the ring circumference √(1 − t²), floored at 0.05.
                float t = -0.5f + 1.5f * (j + 0.5f) / nRow;
                int nc = Math.Max(1, (int)MathF.Round(2 * MathF.PI * r
                                          * MathF.Sqrt(MathF.Max(0.05f, 1 - t * t)) / d1));
                float rowOf = (float)rng.Uniform(0, 1);
                for (int k = 0; k < nc; k++)
                {
                    float tj = t + 1.5f / nRow * (float)rng.Uniform(-0.3, 0.3);
                    float pj = rot + 2 * MathF.PI * (k + rowOf + (float)rng.Uniform(-0.3, 0.3)) / nc;
                    // br is in [0, 1] and peaks nCol times around the lobe. It widens the ring by
                    // up to 7% on the lower half. Below tj = 0.1 it also pulls cards down by
                    // droop·h·br·(0.1 − tj), so the hem sags under each bulge.
                    float br = 0.5f + 0.5f * MathF.Cos(nCol * (pj - rot));
                    // Squash gradient so caps are flatter than waists and the
                    // underside arc droops at the hem...
                    float sT = MathF.Sqrt(MathF.Max(0, 1 - tj * tj))
                               * (1 + 0.07f * br * (1 - MathF.Max(tj, 0)));
                    float yT = h * tj - (tj > 0.1f ? 0 : droop * h * br * (0.1f - tj));
                    var p = c + new Vector3(MathF.Cos(pj) * r * sT, yT, MathF.Sin(pj) * r * sT);
                    if (Occluded(p, i)) continue;
                    // The normal blends the ellipsoid normal (0.8), the direction from the crown
                    // centre (0.35) and an up bias: 0.3 above the equator, 0.05 below. Cards on
                    // the lobe tops read brighter.
                    var nrm = Norm(Norm(new Vector3((p.X - c.X) / r,
                                  (p.Y - c.Y) / h, (p.Z - c.Z) / r)) * 0.8f
                              + Norm(p - cc) * 0.35f + Up * (tj < 0 ? 0.05f : 0.3f));
                    // Tone rises by up to 0.15 toward the top of the lobe and falls by up to 0.22
                    // at tj = −0.5. It also moves by ±0.1 with height within the whole crown, plus
                    // small noise.
                    float tn = shade + 0.38f + 0.15f * MathF.Max(tj, 0)
                               - 0.22f * MathF.Max(-tj, 0) / 0.5f
                               + 0.1f * Math.Clamp((p.Y - cc.Y) / cr, -1f, 1f)
                               + (float)rng.Uniform(-0.03, 0.03);
                    // fresh at 1 or above gives every card material 1. A value between 0 and 1
                    // gives each card that chance. Zero gives none.
                    BillboardCard(leaves, p, card * (float)rng.Uniform(0.85, 1.15), (float)rng.Uniform(-0.4, 0.4), UvRect.Cell(rng.Int(0, 4)), nrm, tn, wind,
                        (fresh >= 1 || (fresh > 0 && rng.Next() < fresh)) ? 1f : 0f);
                    placed++;
                }
            }
        }
        // Fill cards number max(3, placed/12), so 100 placed cards give 8. They scatter around the
        // crown centre as dark, upward-facing cards with 40% wind. They get material 1 only when
        // fresh is at least 1, so half-share trees leave them at 0.
        for (int j = 0; j < Math.Max(3, placed / 12); j++)
            BillboardCard(leaves,
                cc + new Vector3((float)rng.Normal(0, cr * 0.25f), (float)rng.Normal(0, cr * 0.18f),
                    (float)rng.Normal(0, cr * 0.25f)),
                card * 1.3f, (float)rng.Uniform(-0.4, 0.4), UvRect.Cell(rng.Int(0, 4)), Up, 0.15f, wind * 0.4f,
                fresh >= 1 ? 1f : 0f);
    }

    // =========================================================================
    // Fir / Tiered conifer
    // =========================================================================
    /// <summary>Fir: stacked star‑shaped tiers of needle facets around an optional
    /// trunk. <paramref name="snow"/> above zero whitens the upper faces of each tier
    /// and random skirt faces; at 0.75 or more the tree is squatter, wider and has
    /// fewer tiers.</summary>
    public static ArtMesh Fir(long seed = 1, float height = 5.0f, float width = 2.8f,
        float snow = 0.0f, int build = 0, string leaves = "leaves_fir")
    {
        var rng = new Rng(seed);
        var mesh = new ArtMesh();
        // snow of 0.75 or more selects the squat form. It is 20% shorter, 20% wider and has fewer
        // tiers. It also skips the farR and rimDrop draws because only one ternary branch runs, so
        // its later random values differ from a snowless tree with the same seed.
        bool jungleFir = snow >= 0.75f;
        float s0 = (float)rng.Uniform(0.85, 1.2);
        height *= s0 * (float)rng.Uniform(0.9, 1.1) * (jungleFir ? .8f : 1f);
        width *= (float)rng.Uniform(0.9, 1.1) / MathF.Sqrt(s0) * (jungleFir ? 1.2f : 1f);
        int tiers = jungleFir ? rng.Int(3, 5) : rng.Int(5, 8);
        // Build 2 caps the tier count at 4, and builds 3 and above cap it at 3.
        if (build >= 2) tiers = Math.Min(tiers, build == 2 ? 4 : 3);
        float tint = (float)rng.Uniform(-0.06, 0.06);
        double roll = rng.Next();
        // The second material is used only on snowless trees whose roll is 0.6 or more. There it
        // applies to every face, with no half share as in Oak.
        float fresh = snow > 0 || roll < .6 ? 0 : 1;
        var lean = new Vector3((float)rng.Normal(0, 0.05), 0, (float)rng.Normal(0, 0.05));
        float farR = jungleFir ? 0.93f : (float)rng.Uniform(0.66, 0.74);
        float rimDrop = jungleFir ? 0.2f : (float)rng.Uniform(0.26, 0.36);
        float yBase = height * (float)rng.Uniform(0.2, 0.25);
        // Builds 0–2 get a trunk reaching 85% of the height, with the full lean at its top.
        if (build < 3)
        {
            // A leaning trunk up to 85% of the height, with root flare on the full build.
            Vector3[] spine = [Vector3.Zero, new Vector3(0, height * 0.45f, 0) + lean * 0.4f,
                new Vector3(0, height * 0.85f, 0) + lean];
            Tube(mesh.Surf("bark_fir"), spine, [0.26f, 0.16f, 0.06f], build == 0 ? 6 : 5, BarkTone);
            if (build == 0) Roots(rng, mesh.Surf("bark_fir"));
        }
        var leave = mesh.Surf(leaves);
        // r0 is the bottom tier radius, 0.55·width. tR is the top tier radius (0.3·r0, or 0.55·r0
        // for the squat form). yBase and yTop bound the tier levels.
        float r0 = width / 2 * 1.1f;
        float tR = r0 * (jungleFir ? 0.55f : 0.3f);
        float yTop = height * 0.86f;
        float ringRot = (float)rng.Uniform(0, 2 * Math.PI);
        for (int k = 0; k < tiers; k++)
        {
            // When there is one tier, f is set to 1 so the division by tiers − 1 is avoided. rt
            // moves from r0 to tR along f^0.85, and middle tiers get ±6% jitter. ht is the tier's
            // cone height; the top tier is taller (2.1·rt) in the normal form.
            float f = tiers == 1 ? 1 : k / (float)(tiers - 1);
            bool top = k == tiers - 1;
            float rt = (r0 + (tR - r0) * MathF.Pow(f, 0.85f))
                       * (top || k == 0 ? 1 : (float)rng.Uniform(0.94, 1.06));
            float yt = yBase + (yTop - yBase) * f;
            float ht = jungleFir ? rt * (top ? 1.1f : 0.9f)
                : top ? rt * 2.1f : rt * 1.25f;
            var lOff = lean * (yt / height);
            var axY = new Vector3(0, yt + ht, 0) + lOff + (top ? lean * 0.5f : Vector3.Zero);
            // The side count is the circumference over a spacing, scaled down for higher builds,
            // with a minimum of 5. For rt = 1.54 on the full normal build, 2π·1.54/0.62 ≈ 15.6,
            // which rounds to 16 sides.
            int nSides = Math.Max(5, (int)MathF.Round(2 * MathF.PI * rt
                                                      / (jungleFir ? 0.55f : 0.62f)
                                                      * (build == 0 ? 1 : build == 1 ? .75f : build == 2 ? .5f : .4f)));
            float a0 = ringRot + k * 0.9f + (float)rng.Uniform(-0.2, 0.2);
            var rim = new Vector3[nSides];
            var rin = new Vector3[nSides];
            var far = new Vector3[nSides];
            for (int j = 0; j < nSides; j++)
            {
                // rim[j] is the jittered skirt tip, dropped rimDrop·rt below yt. far[j] sits half
                // a step around, at farR·rt and slightly above yt. rin[j] is an inner ring point
                // higher up the cone. Each of the three rings is shifted by lOff, so tiers follow
                // the lean.
                float ap = a0 + 2 * MathF.PI * (j + rng.Uniform(-0.12, 0.12)) / nSides;
                float az = a0 + 2 * MathF.PI * (j + 0.5f) / nSides;
                float r = rt * (float)rng.Uniform(0.92, 1.08);
                rim[j] = lOff + new Vector3(MathF.Cos(ap) * r, yt - rimDrop * rt * (float)rng.Uniform(0.8, 1.15), MathF.Sin(ap) * r);
                far[j] = lOff + new Vector3(MathF.Cos(az) * rt * farR, yt + (0.04f) * rt,
                    MathF.Sin(az) * rt * farR);
                rin[j] = lOff + new Vector3(
                    MathF.Cos(ap) * rt * (jungleFir ? .72f : .42f),
                    yt + ht * (jungleFir ? .62f : .48f),
                    MathF.Sin(ap) * rt * (jungleFir ? .72f : .42f));
            }
            var ctr = new Vector3(0, yt + ht * 0.2f, 0) + lOff;
            float peri = 2 * MathF.PI * rt * 24 / 24f;
            for (int j = 0; j < nSides; j++)
            {
                // j0 and j1 are the neighbouring sides, wrapping at nSides. Each side gets six
                // faces: a cap from the apex over the inner ring, three skirt faces linking rin,
                // rim and the far points on both sides, and two dark underside faces closing to a
                // point just below ctr.
                int j1 = (j + 1) % nSides, j0 = (j + nSides - 1) % nSides;
                float fx = j / (float)nSides * peri, tx = (j + 1) / (float)nSides * peri;
                float mid = (fx + tx) / 2;
                float tn = tint + 0.52f + (float)rng.Uniform(-0.04, 0.04);
                float matA = jungleFir ? 0.3f : 0.6f;
                float matF = jungleFir ? 0.3f : 0.55f;
                Vector3 fnrm(Vector3 p) => Norm((p - ctr) * new Vector3(1, 0, 1) / rt + Up * 0.8f);
                // When snow is above zero, each side's skirt faces turn white with probability
                // snow·1.25, so snow of 0.8 or more whitens all of them. Otherwise they use fresh.
                // Cap faces instead whiten when their centroid is above half the tier height.
                float hu = snow > 0 && rng.Next() < snow * 1.25f ? 1 : fresh;
                // Snow on faces whose centre lies in the upper half of the tier.
                float rimMat(Vector3 a, Vector3 b, Vector3 c)
                    => snow > 0 && ((a.Y + b.Y + c.Y) / 3 - yt) / ht > 0.5f ? 1f : fresh;
                // Cap from the apex over the inner ring, then the skirt faces down to the
                // rim and the far points, and two underside faces closing back to the core.
                Facet(leave, [axY, rin[j1], rin[j]], tn + 0.10f, fnrm, matA,
                    [new Vector2(mid, 0), new Vector2(tx, ht * 0.5f), new Vector2(fx, ht * 0.5f)],
                    0.25f, rimMat(axY, rin[j1], rin[j]));
                Facet(leave, [rin[j], rim[j], far[j0]], tn + 0.02f, fnrm, matF,
                    [new Vector2(fx, ht * 0.5f), new Vector2(fx, ht + rt * 0.5f), new Vector2(fx - 0.3f, ht)],
                    0.5f, hu);
                Facet(leave, [rin[j], far[j], rim[j]], tn - 0.04f, fnrm, matF,
                    [new Vector2(fx, ht * 0.5f), new Vector2(fx + 0.3f, ht), new Vector2(fx, ht + rt * 0.5f)],
                    0.5f, hu);
                Facet(leave, [rin[j], rin[j1], far[j]], tn + 0.04f, fnrm, matF,
                    [new Vector2(fx, ht * 0.5f), new Vector2(tx, ht * 0.5f), new Vector2(mid, ht)],
                    0.4f, hu);
                Facet(leave, [far[j0], rim[j], ctr - Up * ht * 0.05f], 0.08f + tint, null, 0.55f, null, .3f, fresh);
                Facet(leave, [rim[j], far[j], ctr - Up * ht * 0.05f], 0.1f + tint, null, 0.55f, null, .3f, fresh);
            }
        }
        return mesh;
    }

    /// <summary>Honey tree: a short trunk carrying a tall honey body covered in rings of
    /// bulging scales, closed by a low cone cap.</summary>
    public static ArtMesh HoneyTree(long seed = 1, float height = 3.6f, int build = 0)
    {
        var rng = new Rng(seed);
        var mesh = new ArtMesh();
        height *= (float)rng.Uniform(0.92, 1.08);
        // R is the body radius scale and foot is the height where the body starts. The bark is
        // only a short stub from the ground to foot + 0.3.
        float R = height * (float)rng.Uniform(0.30, 0.34);
        var foot = height * 0.16f;

        var bark = mesh.Surf("bark_fir");
        Tube(bark, [Vector3.Zero, new Vector3(0, foot + 0.3f, 0)],
            [.30f, .24f], build == 0 ? 6 : 5, BarkTone);
        if (build == 0) Roots(rng, bark);
        var skirt = mesh.Surf("honey");
        // Seven axis points from Y(0) = foot to Y(1) = height. The inner tube uses 90% of T, so
        // the scales added below sit just outside it.
        var ring = Enumerable.Range(0, 7).Select(k
            => new Vector3(0, Y(k / 6f), 0)).ToArray();
        // The honey body: a tube swelling from the foot up to the crown, so no side is bare.
        float T(float t) => R * MathF.Pow(MathF.Max(0, MathF.Sin(MathF.PI * (0.16f + 0.84f * t))), 0.75f) * (1 - .3f * t) + .04f;
        // Y maps the body fraction t linearly from foot to height. T(t) is the body radius. T(0) ≈
        // 0.58R + 0.04, it peaks near t ≈ 0.4 at about 0.88R + 0.04, and T(1) = 0.04.
        float Y(float t) => foot + (height - foot) * t;
        Tube(skirt, ring,
            Enumerable.Range(0, 7).Select(k => T(k / 6f) * .9f).ToArray(), 8, _ => .3f);
        // Point at angle a, radius r and height fraction t (clamped just below the foot).
        Vector3 P(float a, float r, float t)
            => new(MathF.Cos(a) * r, Y(MathF.Max(-.05f, t)), MathF.Sin(a) * r);
        int nSides = build == 0 ? 10 : build == 1 ? 7 : 5;
        float tint = (float)rng.Uniform(-0.05, 0.05);
        float rot0 = (float)rng.Uniform(0, 2 * Math.PI);
        // Builds scale rows from the top down. Each row spans t0 = (i − 0.75)/n to t1 = (i + 1)/n,
        // so it overlaps the row below by most of a step. Its lower corners are pushed out 8–10%.
        // For n = 10 and i = 0, t1 = 0.1 and t0 = −0.075; the radius uses t clamped to 0, and P
        // clamps the height at −0.05.
        for (int i = nSides - 1; i >= 0; i--)
        {
            float t1 = (i + 1f) / nSides, t0 = (i - .75f) / nSides, t00 = (i - .2f) / nSides;
            float r1 = T(t1), r0 = T(MathF.Max(0, t0)) * 1.1f, r00 = T(MathF.Max(0, t00)) * 1.08f;
            // Lobes per row come from the circumference over 0.6, with a minimum of 5. Odd rows
            // rotate by half a lobe, so the scales stagger.
            int lobes = Math.Max(5, (int)MathF.Round(2 * MathF.PI * T((i + .5f) / nSides) / .6f * (build == 0 ? 1 : .75f)));
            float rot = rot0 + i % 2 * MathF.PI / lobes;
            for (int s = 0; s < lobes; s++)
            {
                float a = rot + 2 * MathF.PI * s / lobes, a1 = rot + 2 * MathF.PI * (s + 1) / lobes;
                float at = (a + a1) / 2, ains = (a1 - a) * .12f;
                // p1 and p2 are the scale's upper corners. p3 and p00 are side points pulled 12%
                // of the lobe angle inward, and p0 is the bottom tip. pm is the centre, at
                // 0.58·(r1 + r0); since that is more than the midpoint, the centre bulges outward.
                var p1 = P(a, r1, t1); var p2 = P(a1, r1, t1);
                var p3 = P(a1 - ains, r00, t00); var p0 = P(at, r0, t0);
                var p00 = P(a + ains, r00, t00); var pm = P(at, (r1 + r0) * .58f, (t1 + t0) / 2);
                float ril = tint + 0.5f + 0.10f * t1 + (float)rng.Uniform(-0.02, 0.02);
                // Five facets fanned around a centre point, lit by a rounded normal, so
                // each scale reads as a bulge.
                Vector3 dome(Vector3 q) => Norm(new Vector3(q.X, (q.Y - Y(0.35f)) * 0.5f, q.Z) / R + Up * 0.25f);
                Facet(skirt, [p1, p2, pm], ril + 0.06f, dome, 0.3f);
                Facet(skirt, [p2, p3, pm], ril + 0.01f, dome, 0.3f);
                Facet(skirt, [p3, p0, pm], ril - 0.04f, dome, 0.3f);
                Facet(skirt, [p0, p00, pm], ril - 0.05f, dome, 0.3f);
                Facet(skirt, [p00, p1, pm], ril, dome, 0.3f);
            }
        }
        // A low cone closes the top.
        var cap = new Vector3(0, Y(1) + .12f, 0);
        // Eight triangles rise from a point 0.12 above Y(1) to a circle of radius T(1) = 0.04,
        // which closes the narrow top of the body.
        int nd = 8;
        for (int i = 0; i < nd; i++)
        {
            float a1 = 2 * MathF.PI * i / nd, a2 = 2 * MathF.PI * (i + 1) / nd;
            float r = T(1); // meets the apex circle of the tiers below
            Facet(skirt, [cap, new Vector3(MathF.Cos(a2) * r, Y(1), MathF.Sin(a2) * r),
                new Vector3(MathF.Cos(a1) * r, Y(1), MathF.Sin(a1) * r)],
                tint + 0.6f, null, .55f);
        }
        return mesh;
    }

    /// <summary>Conifer of stacked rounded tiers, each a shell of leaf cards; each tier
    /// darkens the cards it overhangs and snow whitens the tops of the tiers. A tier
    /// count of zero or less picks one from the height.</summary>
    public static ArtMesh TieredConifer(long seed = 1, float height = 4.2f, float width = 3.4f,
        int tiers = 0, float snow = 0f, int build = 0)
    {
        var rng = new Rng(seed);
        var mesh = new ArtMesh();
        // play stretches the height and divides the width by its square root. A high play gives a
        // slim spire and a low one a squat dwarf.
        float play = (float)rng.Uniform(0.82, 1.25);            // slim spire ↔ bowling-ball dwarf
        height *= play * (float)rng.Uniform(0.9, 1.1);
        width *= (float)rng.Uniform(0.88, 1.1) / MathF.Sqrt(play);
        // A non-positive tier count is chosen from the jittered height. Below 3.7 the tree gets 2
        // or 3 tiers, above 4.9 it gets 4 or 5, and otherwise 3 or 4.
        if (tiers <= 0)
            tiers = height < 3.7f ? (rng.Next() < 0.55 ? 2 : 3)   // bowling-ball dwarf
                : height > 4.9f ? (rng.Next() < 0.5 ? 4 : 5)
                : (rng.Next() < 0.6 ? 3 : 4);
        float taper = (float)rng.Uniform(0.75, 1.2);
        float topFrac = (float)rng.Uniform(0.22, 0.36);
        float capH = (float)rng.Uniform(1.1, 1.5);
        float flare = (float)rng.Uniform(0.12, 0.28);
        float droop = (float)rng.Uniform(0.10, 0.22);
        float lobeW = (float)rng.Uniform(0.7, 0.95);
        float lop = (float)rng.Uniform(0.0, 0.1);
        float lopTo = (float)rng.Uniform(0, 2 * Math.PI);
        float shade = (float)rng.Uniform(-0.07, 0.07);
        double roll = rng.Next();
        // The second-material share is none, all or half as in Oak, but any snow forces it to
        // none.
        float fresh = snow > 0 || roll < .55 ? 0 : roll < .85 ? 1 : .5f;
        var lean = new Vector3((float)rng.Normal(0, 0.06), 0, (float)rng.Normal(0, 0.06));
        var (density, card) = build switch
        {
            0 => (2.6f, 1f), 1 => (1.5f, 1.3f), 2 => (0.7f, 1.8f), _ => (0.5f, 2.1f),
        };
        // r0 and r1 are the bottom and top tier radii. yTop leaves room for the top cap of height
        // r1·capH. Math.Max keeps dy finite when there is one tier.
        float r0 = width / 2;
        float r1 = r0 * topFrac;
        float yMid = height * (float)rng.Uniform(0.27, 0.35);
        float yTop = height - r1 * capH;
        float dy = (yTop - yMid) / Math.Max(1, tiers - 1);
        var tier = new (Vector3 C, float R, float H)[tiers];
        // Tier centres interpolate from yMid to yTop and lean further with height. Middle tiers
        // are jittered in radius and position. The half-height H is 0.5·rt, except for the top
        // tier, which uses rt·capH.
        for (int k = 0; k < tiers; k++)
        {
            float f = tiers == 1 ? 1 : k / (float)(tiers - 1);
            bool top = k == tiers - 1;
            float rt = (r0 + (r1 - r0) * MathF.Pow(f, taper))
                       * (top || k == 0 ? 1 : (float)rng.Uniform(0.92, 1.08));
            var dc = top || k == 0 ? Vector3.Zero
                : new Vector3((float)rng.Normal(0, 0.05) * rt,
                    (float)rng.Uniform(-0.08, 0.08) * dy,
                    (float)rng.Normal(0, 0.05) * rt);
            tier[k] = (new Vector3(0, yMid + (yTop - yMid) * f, 0) + dc + lean * f * height,
                rt, top ? rt * capH : rt * 0.5f);
        }
        // Stretch a lower tier upward where the next tier's skirt would leave a gap above it.
        for (int k = tiers - 2; k >= 0; k--)
        {
            // The loop runs top-down so a tier already stretched raises nothing below it wrongly.
            // Its larger H lowers its skirt and shrinks the gap under it. For example, if the next
            // tier has C.Y = 3.0 and H = 0.8, its skirt bottom is 2.76. A tier below at C.Y 2.0
            // with H 0.5 then has a gap of 0.76 > 0.35, so its H becomes 0.76/0.7 ≈ 1.09.
            float gap = tier[k + 1].C.Y - 0.3f * tier[k + 1].H - tier[k].C.Y;
            if (gap > 0.7f * tier[k].H) tier[k].H = gap / 0.7f;
        }
        if (build < 3)
        {
            var bark = mesh.Surf("bark");
            // The trunk rises to the centre of the second tier, or of the first when there is only
            // one.
            float y1 = tier[Math.Min(1, tiers - 1)].C.Y;
            var spine = new[] { Vector3.Zero, new Vector3(0, y1 * 0.5f, 0) + lean * 0.2f,
                new Vector3(0, y1, 0) + lean * 0.5f };
            Tube(bark, spine, [0.22f, 0.16f, 0.10f], build == 0 ? 6 : 5, BarkTone);
            if (build == 0) Roots(rng, bark);
        }
        var leaves = mesh.Surf("leaves");
        // Cards whose tj is above snowLine are snowed. snow 0.5 gives 0.4, and snow 1 gives 0,
        // which covers the whole upper half.
        float snowLine = 0.8f - snow * 0.8f;
        for (int k = 0; k < tiers; k++)
        {
            var (dc, dr, dh) = tier[k];
            bool top = k == tiers - 1;
            // For the top tier, shadeY is infinity, so the cast test below is false there.
            var above = top ? default : tier[k + 1];
            float shadeY = top ? float.PositiveInfinity : above.C.Y - above.H * 0.6f;
            int lobes = Math.Max(5, (int)MathF.Round(2 * MathF.PI * dr / lobeW));
            float rot = (float)rng.Uniform(0, 2 * Math.PI);
            float dH = 1f / MathF.Sqrt(density);
            int nr = Math.Max(2, (int)MathF.Round(1.97f * (dr + dh) / 2 / dH));
            int placed = 0;
            for (int j = 0; j < nr; j++)
            {
                // Rows span t from −0.4 to 1. The top tier narrows upward by 0.45·tj into a cap.
                // Lower tiers flare out below tj = 0.35. lop swells one side by up to 10% toward
                // lopTo.
                float t = -0.4f + 1.4f * (j + 0.5f) / nr;
                int nc = Math.Max(1, (int)MathF.Round(2 * MathF.PI * dr
                                          * MathF.Sqrt(MathF.Max(0.05f, 1 - t * t)) / dH));
                float rowOf = (float)rng.Uniform(0, 1);
                for (int kk = 0; kk < nc; kk++, placed++)
                {
                    float tj = t + 1.4f / nr * (float)rng.Uniform(-0.3, 0.3);
                    float pj = rot + 2 * MathF.PI * (kk + rowOf + (float)rng.Uniform(-0.3, 0.3)) / nc;
                    float sT = MathF.Sqrt(MathF.Max(0, 1 - tj * tj))
                               * (top && tj > 0 ? 1 - 0.45f * tj : 1)
                               * (top ? 1 : 1 + flare * MathF.Max(0, 0.35f - tj));
                    sT *= 1 + lop * MathF.Cos(pj - lopTo);
                    float bro = 0.5f + 0.5f * MathF.Cos(lobes * (pj - rot));
                    float rr = dr * sT
                        * (top ? 1 : 1 + 0.08f * bro * (1 - MathF.Max(tj, 0))) // arc out at the waist
                        * (float)rng.Uniform(0.97, 1.0);
                    // On lower tiers, cards below tj = 0.15 sag by droop·dh·bro·(0.15 − tj) under
                    // each bulge. The top tier never sags.
                    float yT = dh * tj - (top || tj > 0.15f ? 0
                        : droop * dh * bro * (0.15f - tj));
                    var p = dc + new Vector3(MathF.Cos(pj) * rr, yT, MathF.Sin(pj) * rr);
                    var nrm = Norm(Norm(new Vector3((p.X - dc.X) / dr,
                                  (p.Y - dc.Y) / dh, (p.Z - dc.Z) / dr))
                              + Up * (tj < 0 ? 0.05f : 0.35f));
                    float tn = shade + 0.36f + 0.16f * MathF.Max(tj, 0)
                               - 0.24f * MathF.Max(-tj, 0) / 0.4f
                               + (float)rng.Uniform(-0.03, 0.03);
                    // A card counts as shadowed when it is above shadeY and within 1.12 times the
                    // radius of the tier above, measured horizontally. It is then 0.2 darker and
                    // cannot be snowed.
                    bool cast = p.Y > shadeY && new Vector2(p.X - above.C.X, p.Z - above.C.Z).Length() < above.R * 1.12f;
                    if (cast) tn -= 0.2f;
                    bool snowed = snow > 0f && !cast
                                  && tj > snowLine;
                    // Snowed cards take material 1, grow 20% larger and brighten by 0.12. Other
                    // cards follow the fresh share.
                    float mat = snowed || fresh >= 1 || (fresh > 0 && rng.Next() < fresh)
                            ? 1f : 0f;
                    BillboardCard(leaves, p, card * (float)rng.Uniform(0.85, 1.15)
                        * (snowed ? 1.2f : 1),
                        (float)rng.Uniform(-0.4, 0.4), UvRect.Cell(rng.Int(0, 4)), nrm,
                        snowed ? tn + 0.12f : tn, 0.7f, mat);
                }
            }
            // A few hub cards inside the tier, so it reads as overlapping fluff rather
            // than a hollow shell.
            for (int jj = 0; jj < Math.Max(2, placed / 10); jj++)
            {
                // Hub cards number max(2, placed/10). They scatter near the tier centre as dark,
                // upward-facing cards with low wind.
                var p = dc + new Vector3((float)rng.Normal(0, dr * 0.2f), (float)rng.Normal(0, dh * 0.15f),
                    (float)rng.Normal(0, dr * 0.2f));
                BillboardCard(leaves, p, card * 1.2f, (float)rng.Uniform(-0.4, 0.4), UvRect.Cell(rng.Int(0, 4)), Up, 0.16f, 0.3f,
                    fresh >= 1 ? 1 : 0);
            }
        }
        return mesh;
    }
}
