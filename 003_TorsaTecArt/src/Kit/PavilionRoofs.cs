/*
 * Builds pavilion roof meshes by emitting facets, beams and boxes through Shapes onto the Surface
 * objects the caller passes in. Each public method stands alone: it takes a centre c whose Y is
 * the wall-top or eave height, a footprint w by d, and places every vertex in world space around
 * it. CurvedHip fills each slope with a grid of triangles. The two gable methods extend the roof
 * plane out over the overhang. Cushion stacks rounded-rectangle rings from Outline and joins them
 * with Band, and Vault sweeps a half-cylinder. Besides the Y axis constant, no state is shared
 * between calls.
 */
using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>Specialised pavilion roofs.</summary>
public static class Roofs
{
    private static readonly Vector3 Y = Vector3.UnitY;

    /// <summary>Curved hip roof: four slopes rising to a ridge bar, with the
    /// eaves lifting toward the corners. Facets are subdivided so the sag
    /// reads as a bowed surface; <paramref name="topW"/> and
    /// <paramref name="topD"/> give an explicit ridge rectangle.</summary>
    public static void CurvedHip(Surface s, Vector3 c, float w, float d, float rise, float overhang,
        float ridgeInset, float upturn = 0.25f, float sag = 0.12f, float topW = -1f, float topD = -1f,
        float tone = 0.55f)
    {
        // Lifts the eave by upturn·|2u−1|³: the full upturn at the corners (u=0 or 1), nothing at
        // mid-span, and at u=0.25 only 0.125·upturn, so the lift stays low until near the corners.
        Vector3 Eave(Vector2 p, float u) =>
            new(c.X + p.X, c.Y + upturn * MathF.Pow(MathF.Abs(2 * u - 1), 3), c.Z + p.Y);
        float half = w / 2 + overhang, depth = d / 2 + overhang;
        // The default topW/topD of −1 turn stepped mode off, so both must be given to get a ridge
        // rectangle instead of a single ridge line.
        bool stepped = topW >= 0 && topD >= 0;
        // For example w=4 and ridgeInset=1.5 give ridgeHalf=0.5. At 0 the ridge collapses to one
        // apex point and the hip becomes a pyramid.
        float ridgeHalf = stepped ? topW / 2 : MathF.Max(w / 2 - ridgeInset, 0);
        float ridgeDepth = stepped ? topD / 2 : 0;
        float top = c.Y + rise;
        (Vector2 lo0, Vector2 lo1, Vector2 hi0, Vector2 hi1, float tn)[] slopes =
        [
            (new(-half, depth), new(half, depth), new(-ridgeHalf, ridgeDepth), new(ridgeHalf, ridgeDepth), tone),
            (new(half, depth), new(half, -depth), new(ridgeHalf, ridgeDepth), new(ridgeHalf, -ridgeDepth), tone - 0.05f),
            (new(half, -depth), new(-half, -depth), new(ridgeHalf, -ridgeDepth), new(-ridgeHalf, -ridgeDepth), tone - 0.05f),
            (new(-half, -depth), new(-half, depth), new(-ridgeHalf, -ridgeDepth), new(-ridgeHalf, ridgeDepth),
                tone - 0.05f),
        ];
        // Each slope runs from its eave edge lo0→lo1 to its ridge edge hi0→hi1. Only the +Z slope
        // gets the full tone; the other three are 0.05 darker. A 6×3 grid gives 18 cells and 36
        // triangles per slope.
        const int SpanSegs = 6, SlopeSegs = 3;
        foreach ((Vector2 lo0, Vector2 lo1, Vector2 hi0, Vector2 hi1, float tn) in slopes)
        {
            // The unit eave direction gives the U texture coordinate in world metres along the
            // eave.
            var along = Vector2.Normalize(lo1 - lo0);
            var grid = new Vector3[SpanSegs + 1, SlopeSegs + 1];
            for (int i = 0; i <= SpanSegs; i++)
            {
                float u = i / (float)SpanSegs;
                var up = Eave(Vector2.Lerp(lo0, lo1, u), u);
                var apex = Vector2.Lerp(hi0, hi1, u);
                var rim = new Vector3(c.X + apex.X, top, c.Z + apex.Y);
                for (int j = 0; j <= SlopeSegs; j++)
                {
                    float v = j / (float)SlopeSegs;
                    // The sag term sin(πv) is zero at the eave and the ridge and 0.866·sag at both
                    // inner rows (v=1/3, 2/3). It is switched off when rise is not positive.
                    grid[i, j] = Vector3.Lerp(up, rim, v)
                        - Y * (sag * MathF.Sin(MathF.PI * v) * (rise > 0 ? 1 : 0));
                }
            }
            for (int i = 0; i < SpanSegs; i++)
                for (int j = 0; j < SlopeSegs; j++)
                {
                    // Each cell is split along its a–cc diagonal. V is the distance to that
                    // column's ridge point, so texture runs down-slope in metres.
                    var a = grid[i, j]; var b = grid[i + 1, j];
                    var cc = grid[i + 1, j + 1]; var e = grid[i, j + 1];
                    Tri(s, a, b, cc, tn, p => new(Vector2.Dot(new Vector2(p.X - c.X, p.Z - c.Z), along),
                        Vector3.Distance(p, grid[i, SlopeSegs])));
                    Tri(s, a, cc, e, tn, p => new(Vector2.Dot(new Vector2(p.X - c.X, p.Z - c.Z), along),
                        Vector3.Distance(p, grid[i, SlopeSegs])));
                }
        }
        // Corner ribs: a thin darker strip lying over each seam, subdivided
        // so the same upturn field reads as a curved ridge.
        for (int s0 = 0; s0 < 4; s0++)
        {
            // Only the eave edge of each slope is used here, so each strip follows the same
            // upturned curve as the slope grid.
            var (lo0, lo1, _, _, _) = slopes[s0];
            const int Seg = 6;
            for (int i = 0; i < Seg; i++)
            {
                float u0 = i / (float)Seg, u1 = (i + 1) / (float)Seg;
                var p0 = Eave(Vector2.Lerp(lo0, lo1, u0), u0);
                var p1 = Eave(Vector2.Lerp(lo0, lo1, u1), u1);
                // This dark triangle from each eave segment to the centre c fans out a closed
                // underside. The beam runs along the eave, 0.05 below it.
                Shapes.Facet(s, [p1, p0, c], 0.1f);
                Shapes.Beam(s, p0 - Y * 0.05f, p1 - Y * 0.05f, 0.09f, 0.12f, 0.2f);
            }
        }
        // Ridge bar with end blocks when no ridge rectangle is given.
        if (!stepped && ridgeHalf > 0.1f)
        {
            // The ridge line sits at c.Z, because ridgeDepth is 0 when not stepped.
            var e = new Vector3(c.X - ridgeHalf, top, c.Z);
            var e2 = new Vector3(c.X + ridgeHalf, top, c.Z);
            Shapes.Beam(s, e + Y * 0.06f, e2 + Y * 0.06f, 0.22f, 0.16f, tone + 0.15f);
            foreach (var end in new[] { e, e2 })
                Shapes.Box(s, end + Y * 0.22f, Vector3.UnitX, Y, Vector3.UnitZ, 0.12f, 0.16f, 0.12f, tone + 0.2f);
        }

        static void Tri(Surface s, Vector3 a, Vector3 b, Vector3 c, float tone, Func<Vector3, Vector2> uv)
        {
            // Skips near-zero-area triangles, such as the top row of a slope whose ridge edge
            // collapsed to one point when ridgeHalf is 0.
            if (Vector3.Cross(b - a, c - a).LengthSquared() < 1e-8f) return;
            Shapes.Facet(s, [a, b, c], tone, null, 0.55f, [uv(a), uv(b), uv(c)]);
        }
    }

    /// <summary>A gable roof whose ridge runs along Z, with triangular gable
    /// ends and eave trim.</summary>
    public static void FrontGable(Surface roof, Surface gable, Surface trim, Vector3 c, float w, float d,
        float rise, float overhang, float front)
    {
        float half = w / 2 + overhang, depth = d / 2 + front;
        // Drops the eave so the roof plane keeps its slope past the wall. For example w=4, rise=1
        // and overhang=0.5 give eaveY = c.Y − 0.25.
        float eaveY = c.Y - rise * overhang / (w / 2);
        float topY = c.Y + rise;
        var rb = At(0, topY, depth); var rf = At(0, topY, -depth);
        var blf = At(-half, eaveY, depth); var brf = At(-half, eaveY, -depth);
        var bls = At(half, eaveY, depth); var brs = At(half, eaveY, -depth);
        // The slope length becomes the V extent of the UVs, keeping texture scale in metres.
        float v = Vector2.Distance(new Vector2(0, topY), new Vector2(half, eaveY));
        Shapes.Facet(roof, [blf, rb, rf, brf], 0.5f, null, 0.55f,
            [new(depth, v), new(depth, 0), new(-depth, 0), new(-depth, v)]);
        Shapes.Facet(roof, [bls, brs, rf, rb], 0.58f, null, 0.55f,
            [new(depth, v), new(-depth, v), new(-depth, 0), new(depth, 0)]);
        // A dark quad spanning the four eave corners closes the underside.
        Shapes.Facet(roof, [blf, brf, brs, bls], 0.1f);
        // Gable ends: triangles based at the wall top.
        foreach (float z in new[] { d / 2, -d / 2 })
        {
            // The gable triangles sit on the wall planes z=±d/2, not the overhang, with the apex
            // 0.05 below the ridge so it stays under the roof. Their winding is reversed between
            // the two ends so each faces outward.
            var apex = At(0, topY - 0.05f, z);
            var eL = At(-w / 2, c.Y, z); var eR = At(w / 2, c.Y, z);
            if (z > 0) Shapes.Facet(gable, [eL, eR, apex], 0.45f);
            else Shapes.Facet(gable, [eR, eL, apex], 0.40f);
        }
        foreach (float s in new[] { depth, -depth })
        {
            // Verge trims run up both sloped edges at each overhanging end, rising to 0.04 above
            // the ridge.
            Shapes.Beam(trim, At(-half, eaveY, s), At(0, topY + 0.04f, s), 0.12f, 0.16f, 0.55f);
            Shapes.Beam(trim, At(half, eaveY, s), At(0, topY + 0.04f, s), 0.12f, 0.16f, 0.55f);
        }
        Shapes.Beam(trim, rb + Y * 0.06f, rf + Y * 0.06f, 0.16f, 0.12f, 0.6f);

        // Offsets x and z from c, but takes y as an absolute height.
        Vector3 At(float x, float y, float z) => new(c.X + x, y, c.Z + z);
    }

    /// <summary>A gable roof whose ridge runs along X, with triangular gable
    /// ends on both sides.</summary>
    public static void SideGable(Surface roof, Surface gable, Surface trim, Vector3 c, float w, float d,
        float rise, float overhang, float ends)
    {
        // This mirrors FrontGable with the axes swapped: overhang now widens Z, ends widens X, and
        // the eave drop uses d/2 as the run.
        float half = w / 2 + ends, depth = d / 2 + overhang;
        float eaveY = c.Y - rise * overhang / (d / 2);
        float topY = c.Y + rise;
        var rW = At(-half, topY, 0); var rE = At(half, topY, 0);
        var ls = At(-half, eaveY, depth); var ld = At(half, eaveY, depth);
        var rs = At(-half, eaveY, -depth); var rd = At(half, eaveY, -depth);
        float v = Vector2.Distance(new Vector2(0, topY), new Vector2(depth, eaveY));
        Shapes.Facet(roof, [ls, ld, rE, rW], 0.58f, null, 0.55f,
            [new(-half, v), new(half, v), new(half, 0), new(-half, 0)]);
        Shapes.Facet(roof, [rd, rs, rW, rE], 0.50f, null, 0.55f,
            [new(half, v), new(-half, v), new(-half, 0), new(half, 0)]);
        foreach (int s in new[] { -1, 1 })
        {
            var apex = At(s * w / 2, topY - 0.05f, 0);
            var epN = At(s * w / 2, c.Y, d / 2); var epS = At(s * w / 2, c.Y, -d / 2);
            // The gables stand at x=±w/2, inside the extended roof ends, and are wound opposite
            // ways so both face outward.
            if (s > 0) Shapes.Facet(gable, [epN, epS, apex], 0.50f);
            else Shapes.Facet(gable, [epS, epN, apex], 0.45f);
        }
        // Eave battens, verge trims and ridge beam.
        Shapes.Beam(trim, ls - Y * 0.06f, ld - Y * 0.06f, 0.10f, 0.16f, 0.20f);
        Shapes.Beam(trim, rs - Y * 0.06f, rd - Y * 0.06f, 0.10f, 0.16f, 0.20f);
        foreach (float x in new[] { -half, half })
        {
            Shapes.Beam(trim, At(x, eaveY, depth), At(x, topY + 0.04f, 0), 0.12f, 0.16f, 0.55f);
            Shapes.Beam(trim, At(x, eaveY, -depth), At(x, topY + 0.04f, 0), 0.12f, 0.16f, 0.55f);
        }
        // This ridge beam goes on the roof surface, not on trim.
        Shapes.Beam(roof, rW + Y * 0.06f, rE + Y * 0.06f, 0.18f, 0.12f, 0.7f);

        Vector3 At(float x, float y, float z) => new(c.X + x, y, c.Z + z);
    }

    /// <summary>A cushion roof: a rounded-rectangle slab that bevels up to a
    /// shallow apex, over an eave lip band.</summary>
    public static void Cushion(Surface s, Surface rim, Vector3 c, float w, float d, float thick,
        float overhang, float round, float bevel)
    {
        float half = w / 2 + overhang, depth = d / 2 + overhang;
        // The ring at c is the slab base. The ring at 55% of thick has the same size, so the side
        // rises straight, and the ring at full thickness is inset by bevel to make the slope. Its
        // corner radius is kept at least 0.05.
        var olo = Outline(c, half, depth, round);
        var ohi = Outline(c + Y * (thick * 0.55f), half, depth, round);
        var btm = Outline(c + Y * thick, half - bevel, depth - bevel, MathF.Max(round - bevel, 0.05f));
        // Eave lip: a small projecting band with its own thickness.
        var lip = Outline(c - Y * 0.14f, half + 0.04f, depth + 0.04f, round);
        var lip0 = Outline(c, half + 0.04f, depth + 0.04f, round);
        Band(rim, lip, lip0, 0.7f);
        Band(s, olo, ohi, 0.50f);
        Band(s, ohi, btm, 0.62f);
        // The apex sits at the same height as the top ring, so this fan is a flat cap.
        var apex = c + Y * thick;
        for (int i = 0; i < btm.Count; i++)
            Shapes.Facet(s, [btm[i], btm[(i + 1) % btm.Count], apex], 0.7f, null, 0.55f,
                [UV(btm[i]), UV(btm[(i + 1) % btm.Count]), UV(apex)]);
        // Underside closed.
        for (int i = 1; i + 1 < olo.Count; i++)
            Shapes.Facet(s, [olo[0], olo[i + 1], olo[i]], 0.1f);

        // These are planar XZ coordinates relative to the centre.
        Vector2 UV(Vector3 p) => new(p.X - c.X, p.Z - c.Z);
    }

    /// <summary>A barrel vault: a half-cylinder along X with half-ellipse
    /// end caps and rib strips over it.</summary>
    public static void Vault(Surface s, Surface ends, Surface ribs, Vector3 c, float w, float d,
        float rise, float overhang, int bays = 3)
    {
        // Z uses radius R while rise is the vertical semi-axis, so the cross-section is an
        // ellipse. The barrel extends along X by only half the overhang.
        float half = w / 2 + overhang * 0.5f, R = d / 2 + overhang;
        const int Segs = 8;
        for (int i = 0; i < Segs; i++)
        {
            // Angle 0 lies at the +Z eave and π at the −Z eave. V uses the circular arc length
            // R·a.
            float a0 = MathF.PI * i / Segs, a1 = MathF.PI * (i + 1) / Segs;
            float v0 = R * a0, v1 = R * a1;
            // Tone follows the sine of the angle, so panels near the crown are lighter.
            Shapes.Facet(s, [Pt(-half, a0), Pt(half, a0), Pt(half, a1), Pt(-half, a1)],
                0.45f + 0.15f * MathF.Sin(a0 + MathF.PI / 8), null, 0.55f,
                [new(-half, v0), new(half, v0), new(half, v1), new(-half, v1)]);
        }
        // Gable ends: flat half-ellipse fans, slightly below the barrel.
        foreach (float x in new[] { -w / 2, w / 2 })
            for (int i = 0; i < Segs; i++)
            {
                float a0 = MathF.PI * i / Segs, a1 = MathF.PI * (i + 1) / Segs;
                // The end fans use radius d/2 and 96% of rise, so they sit inside the barrel at
                // the wall planes.
                var p0 = new Vector3(c.X + x, c.Y + rise * 0.96f * MathF.Sin(a0), c.Z + d / 2 * MathF.Cos(a0));
                var p1 = new Vector3(c.X + x, c.Y + rise * 0.96f * MathF.Sin(a1), c.Z + d / 2 * MathF.Cos(a1));
                if (x > 0) Shapes.Facet(ends, [new(c.X + x, c.Y, c.Z), p1, p0], 0.50f);
                else Shapes.Facet(ends, [new(c.X + x, c.Y, c.Z), p0, p1], 0.45f);
            }
        // Rib strips over the barrel.
        for (int b = 0; b <= bays; b++)
        {
            // Ribs are spread evenly. bays=3 gives four ribs, at −half, −half/3, half/3 and half.
            float x = -half + 2 * half * b / bays;
            for (int i = 0; i < Segs; i++)
                Shapes.Beam(ribs, Pt(x, MathF.PI * i / Segs) + Y * 0.04f,
                    Pt(x, MathF.PI * (i + 1) / Segs) + Y * 0.04f, 0.18f, 0.1f, 0.55f);
        }

        Vector3 Pt(float x, float a) => new(c.X + x, c.Y + rise * MathF.Sin(a), c.Z + R * MathF.Cos(a));
    }

    /// <summary>The rounded-rectangle outline: four quarter-circle corner
    /// arcs of four points each.</summary>
    private static List<Vector3> Outline(Vector3 c, float w, float d, float r)
    {
        // Clamps the radius to 90% of the smaller half-extent so opposite arcs cannot cross.
        r = MathF.Min(r, MathF.Min(w, d) * 0.9f);
        (float X, float Z)[] corner = [(w - r, d - r), (w - r, -(d - r)), (-(w - r), -(d - r)), (-(w - r), d - r)];
        var pts = new List<Vector3>();
        for (int i = 0; i < 4; i++)
            for (int j = 0; j <= 3; j++)
            {
                // Corner i sweeps from π/2·(1−i) down by π/2 over four points. Corner 0 runs from
                // (w−r, d) to (w, d−r), and corner 1 starts at (w, −(d−r)), so the 16 points form
                // one continuous ring.
                float a = MathF.PI / 2 * (1 - i) - MathF.PI / 2 * j / 3;
                pts.Add(c + new Vector3(corner[i].X + r * MathF.Cos(a), 0, corner[i].Z + r * MathF.Sin(a)));
            }
        return pts;
    }

    /// <summary>
    /// lo and hi must have equal counts with matching indices, as the Outline rings always do.
    /// </summary>
    private static void Band(Surface s, List<Vector3> lo, List<Vector3> hi, float tone)
    {
        for (int i = 0; i < lo.Count; i++)
        {
            // Wraps the last index to 0 to close the band.
            int j = (i + 1) % lo.Count;
            Shapes.Facet(s, [lo[i], lo[j], hi[j], hi[i]], tone, null, 0.55f);
        }
    }
}
