using System.Numerics;

using TorsaTec.Art.Geometry;
using TorsaTec.Art.Kit;

using static TorsaTec.Art.Geometry.Shapes;

namespace TorsaTec.Art.Props;

/// <summary>
/// Houses, the gym, pylons, the gatehouse, ruins, huts and tents.
/// </summary>
public static class Buildings
{
    /// <summary>
    /// Footings rise this far above the ground. The Gym roof rise and the Transformer fin spacing
    /// also use this value, so changing it changes them too.
    /// </summary>
    public const float Foot = 0.25f; // height of a footing above the ground

    static readonly Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;

    /// <summary>
    /// A house in the Kanto style, or a mart when <paramref name="mart"/> is set; with
    /// <paramref name="roofFlat"/> a flat roof stands in place of its roof and chimney.
    /// </summary>
    public static void House(ArtMesh m, Vector3 at, float w, float d,
        float wallH, float rise, string roof, bool mart = false, float sink = 0.3f, bool roofFlat = false)
    {
        var recipe = mart ? KantoRecipes.Mart : KantoRecipes.House;
        if (roofFlat) recipe = new(recipe.Name, [.. recipe.Parts.Where(p => p is not Roof and not Chimney), new FlatRoof()]);
        recipe.Build(m, at, w, d, wallH, rise, BuildingStyle.Kanto, sink, roof);
    }

    /// <summary>
    /// One house from a <see cref="HouseDesign"/>. The eave height follows the
    /// storey count and the house's height, the rise follows the design's pitch,
    /// and the whole house is set back by the design's recess.
    /// </summary>
    public static void TownHouse(ArtMesh m, Vector3 at, float w, float d,
        float tall, string roof, HouseDesign design, float sink = 0.3f)
    {
        // about 3.3 m a storey, nudged by the height
        float eaves = 3.3f * design.Storeys + (tall - 5.4f) * 0.15f;
        // Moving the origin by -Z pushes the house back from the street line by the design's
        // recess. Example: 2 storeys at tall 5.4 give eaves of 6.6 and a rise of 2.43 * Pitch.
        design.Recipe.Build(m, at - Z * design.Recess, w, d, eaves,
            tall * 0.45f * design.Pitch, design.Style, sink, roof);
    }

    /// <summary>The Pokemon Center, from its kit recipe.</summary>
    public static void Center(ArtMesh m, Vector3 at, float w, float d,
        float wallH, float rise, float sink = 0.3f) =>
        KantoRecipes.Center.Build(m, at, w, d, wallH, rise, BuildingStyle.Kanto, sink, null);

    /// <summary>The gym, from its kit recipe. <paramref name="tall"/> sets the
    /// roof's rise.</summary>
    public static void Gym(ArtMesh m, Vector3 at, float w, float d,
        float tall, float sink = 0.3f, string roof = "roof_red") =>
        KantoRecipes.Gym.Build(m, at, w, d, 4.95f, tall * Foot, BuildingStyle.Kanto, sink, roof);

    /// <summary>The research centre, as a kit recipe.</summary>
    public static void Lab(ArtMesh m, Vector3 at, float w, float d,
        float wallH, float rise, float sink = 0.3f) =>
        KantoRecipes.Lab.Build(m, at, w, d, wallH, rise, BuildingStyle.Kanto, sink, null);

    /// <summary>A small work shed, as a kit recipe.</summary>
    public static void Shed(ArtMesh m, Vector3 at, float w, float d,
        float wallH, float rise, float sink = 0.3f) =>
        KantoRecipes.Shed.Build(m, at, w, d, wallH, rise, BuildingStyle.Kanto, sink, null);

    /// <summary>A lattice pylon: four tapering legs, X bracing and two cross-arms
    /// carrying insulators. Returns the four insulator tips, which the caller
    /// runs the overhead wires to.</summary>
    public static Vector3[] Pylon(ArtMesh m, Vector3 at, float h, Rng rng)
    {
        // The pylon's metal parts share one surface. Each insulator looks up "paint" as it is
        // drawn.
        Surface mt = m.Surf("metal");
        const float bot = 0.7f, top = 0.18f;
        float waist = h * 0.82f;
        // This is the half-width at height y. It runs linearly from 0.7 at y = 0 to 0.18 at the
        // waist, then narrows by 0.06 more to 0.12 at the top. Example: with h = 20 the waist is
        // at 16.4 and hw(8.2) = 0.44.
        float hw(float y) => y <= waist ? bot + (top - bot) * (y / waist)
            : top - (y - waist) / (h - waist) * 0.06f;

        // legs taper to the waist, then narrow a little more to the top
        int[][] legs = { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } };
        // sx and sz are ±1, which picks the corner, so every leg point stays on its tapering edge.
        Vector3 P(float y, int sx, int sz) => at + new Vector3(sx * hw(y), y, sz * hw(y));
        // Legs start at y = -0.2, where hw extrapolates a little past 0.7, so they sink into the
        // ground.
        foreach (var l in legs) Beam(mt, P(-0.2f, l[0], l[1]), P(h, l[0], l[1]), 0.1f, 0.1f, 0.5f, Z);

        // X bracing on three bays below the waist
        for (int i = 0; i < 4; i++)
        {
            // The legs are listed in order round the square, so leg i and leg i+1 (wrapping with %
            // 4) always share one face.
            int[] a = legs[i], b = legs[(i + 1) % 4];
            for (int bay = 0; bay < 3; bay++)
            {
                // The bracing stops at the waist. Each face gets three equal bays: with a waist of
                // 16.4 they break at 0, 5.47, 10.93 and 16.4.
                float a0 = waist * bay / 3, a1 = waist * (bay + 1) / 3;
                // These two beams cross corner to corner inside one bay to form the X.
                Beam(mt, P(a0, a[0], a[1]), P(a1, b[0], b[1]), 0.05f, 0.05f, 0.45f);
                Beam(mt, P(a0, b[0], b[1]), P(a1, a[0], a[1]), 0.05f, 0.05f, 0.45f);
            }
        }

        // two cross-arms, each end with a stay and an insulator
        var tips = new List<Vector3>();
        // The lower arm comes first, then the upper one. With the negative side first in each, the
        // returned tips come out as lower -x, lower +x, upper -x, upper +x.
        foreach (float y in new[] { h * 0.70f, h * 0.90f })
        {
            Beam(mt, at + new Vector3(-1.7f, y, 0), at + new Vector3(1.7f, y, 0), 0.12f, 0.16f, 0.55f);
            foreach (int s in new[] { -1, 1 })
            {
                // The stay runs from the arm end up 0.7 to a point offset by the top half-width
                // from the axis.
                Beam(mt, at + new Vector3(s * 1.7f, y, 0), at + new Vector3(s * top, y + 0.7f, 0), 0.06f, 0.06f, 0.45f);
                Vector3 tip = at + new Vector3(s * 1.58f, y - 0.25f, 0);
                Box(m.Surf("paint"), tip, X, Y, Z, 0.07f, 0.22f, 0.07f); // insulator
                // The wire point sits 0.24 below the insulator centre, which is just under its
                // 0.22 half-height, so the wires hang from the insulator's bottom.
                tips.Add(tip - Y * 0.24f);
            }
        }
        return tips.ToArray();
    }

    /// <summary>
    /// The gatehouse: a stone block on a footing, an arched panel on the south
    /// face under a plaque, a lantern either side, lit windows on the faces and
    /// a framed sign across the top.
    /// </summary>
    public static void Gatehouse(ArtMesh m, Vector3 at, float w, float h, float d, float sink = 0.3f)
    {
        // origin = south edge of the footprint, ground level
        Vector3 o = at - Z * (d / 2);

        // footing
        Box(m.Surf("footing"), o + Y * ((Foot - sink) / 2), X, Y, Z, w / 2 + 0.1f, (Foot + sink) / 2, d / 2 + 0.1f, 0.45f);

        // the stone body
        float gy = at.Y + Foot;        // ground level
        // ttop = at.Y + h, so h is the full height including the footing.
        float ttop = gy + h - Foot;    // body top
        float cz = at.Z;
        // The body is centred on o with a half-depth of d/2, so it spans at.Z - d to at.Z. The
        // south face is therefore at cz = at.Z, and the details below sit a few centimetres in
        // front of it.
        Box(m.Surf("ashlar"), new Vector3(o.X, (gy + ttop) / 2f, o.Z), X, Y, Z, w / 2, (ttop - gy) / 2, d / 2, 0.6f);

        // The jambs and voussoirs reuse the footing stone.
        var fs = m.Surf("footing");
        // arched panel on the south face: a shaded doorway and fan, two jambs
        // and a ring of voussoirs with a keystone
        Vector3 pc = new Vector3(o.X, gy + 2.9f, cz + 0.02f);
        // The doorway is 2.3 wide and 2.9 tall. The fan radius of 1.15 is half that width, so the
        // fan caps the opening exactly at its top, pc.
        Panel(m.Surf("shade"), new Vector3(o.X, gy, cz + 0.02f), X, 2.3f, 2.9f, 0.1f);
        Fan(m.Surf("shade"), pc, 1.15f, 0, MathF.PI, 10, 0.10f);
        // The jambs at ±1.28 sit on the same radius as the voussoir ring, so the arch lands on
        // them.
        foreach (int sx in new[] { -1, 1 }) Box(fs, new Vector3(o.X + sx * 1.28f, gy + 1.45f, cz + 0.06f),
            X, Y, Z, 0.13f, 1.45f, 0.06f, 0.6f);
        // There are nine voussoirs across the half circle. Because T is odd, the block at index T
        // / 2 = 4 is centred at the crown and is drawn larger as the keystone.
        const int T = 9;
        for (int i = 0; i < T; i++)
        {
            // This is the centre angle of slice i. With T = 9 each slice spans 20°, so the first
            // block is centred at 10°.
            float a = MathF.PI * (i + 0.5f) / T;
            float tw = 0.20340216f;
            // r points out from the arch centre and tg runs along the ring. The box is built on
            // these so each block turns with the curve.
            Vector3 r = new(MathF.Cos(a), MathF.Sin(a), 0), tg = new(-MathF.Sin(a), MathF.Cos(a), 0);
            bool c = i == T / 2;
            Box(fs, pc + Z * 0.04f + r * (1.28f + (c ? 0.05f : 0)), r, tg,
                Z, 0.13f + (c ? 0.06f : 0), tw + (c ? 0.04f : 0), c ? 0.09f : 0.06f, c ? 0.68f : 0.6f);
        }
        // plaque
        float py = gy + 2.9f + 1.15f + 0.75f;
        // py clears the arch top (gy + 4.05) by 0.75. The inner paint panel sits 0.04 further out
        // than the sign board.
        Box(m.Surf("sign"), new Vector3(o.X, py, cz + 0.05f), X, Y, Z, 1.25f, 0.36f, 0.05f, 0.5f);
        Box(m.Surf("paint"), new Vector3(o.X, py, cz + 0.09f), X, Y, Z, 1.1f, 0.24f, 0.03f, 0.66f);
        // lanterns either side - bracket, cap, glass, base
        foreach (int sx in new[] { -1, 1 })
        {
            Vector3 bc = new Vector3(o.X + sx * 2.1f, gy + 2.4f, cz + 0.32f);
            // The bracket runs straight back from the lantern to the wall face at cz.
            Beam(m.Surf("metal"), new Vector3(bc.X, bc.Y + 0.32f, cz), new Vector3(bc.X, bc.Y + 0.32f, bc.Z), 0.06f, 0.06f, 0.45f);
            Box(m.Surf("metal"), bc + Y * 0.27f, X, Y, Z, 0.16f, 0.05f, 0.16f, 0.55f);
            Box(m.Surf("glass"), bc + Y * 0.06f, X, Y, Z, 0.11f, 0.16f, 0.11f, 0.8f);
            Box(m.Surf("metal"), bc - Y * 0.13f, X, Y, Z, 0.13f, 0.04f, 0.13f, 0.5f);
        }

        // a lit window each side on the south face, and one on each end face
        float wy = ttop - 1.35f;
        // For the south windows, right = X gives a normal of Cross(X, Y) = +Z, pointing out.
        foreach (int sx in new[] { -1, 1 })
        {
            Window(m, new Vector3(o.X + sx * (w / 2 - 1.15f), wy, cz + 0.03f), X);
            // The end windows sit 0.03 beyond each end face. Passing Z on the west end and -Z on
            // the east end makes Cross(right, Y) point outward on both sides.
            Window(m, new Vector3(o.X + sx * (w / 2 + 0.03f), wy, o.Z + 0.4f), sx < 0 ? Z : -Z);
        }

        // sign across the top with a cornice frame
        Box(m.Surf("sign"), new Vector3(o.X, ttop + 0.45f - 0.15f, o.Z), X, Y, Z, w / 2 + 0.42f, 0.45f, d / 2 + 0.42f, 0.5f);
        // The sign board's top is at ttop + 0.75, and the frame's half-height is 0.06, so fy lays
        // the frame on top of the board. fw and fd pull the rails 0.1 inside the board's edge.
        float fy = ttop + 0.90f - 0.15f + 0.06f, fw = w / 2 + 0.42f - 0.1f, fd = d / 2 + 0.42f - 0.1f;
        var fr = m.Surf("paint");
        // The south and north rails run full length plus their half-thickness, so they cover the
        // corners.
        foreach (int fz in new[] { -1, 1 }) Box(fr, new Vector3(o.X, fy, o.Z + fz * fd), X, Y, Z, fw + 0.14f, 0.06f, 0.14f, 0.64f);
        // The end rails are shortened by 0.14 to butt against the long rails instead of
        // overlapping them.
        foreach (int fx in new[] { -1, 1 }) Box(fr, new Vector3(o.X + fx * fw, fy, o.Z), X, Y, Z, 0.14f, 0.06f, fd - 0.14f, 0.64f);
    }

    /// <summary>
    /// A transformer: a can on a pad by the tower foot, with a hazard band,
    /// cooling fins on both sides and a lid.
    /// </summary>
    public static void Transformer(ArtMesh m, Vector3 at)
    {
        // The transformer is centred 0.5 north of at.
        Vector3 c = at - Z * 0.5f;
        Box(m.Surf("footing"), c + Y * 0.05f, X, Y, Z, 0.8f, 0.2f, 0.6f, 0.5f);
        Box(m.Surf("shed_wall"), c + Y * 0.9f, X, Y, Z, 0.65f, 0.65f, 0.45f);
        Box(m.Surf("hazard"), c + Y * 1.35f, X, Y, Z, 0.67f, 0.1f, 0.47f, 0.5f);
        // The fins sit at ±0.72, just outside the can's 0.65 half-width. They are spaced by Foot
        // along z, giving -0.25, 0 and 0.25.
        foreach (int s in new[] { -1, 1 })
            for (int i = 0; i < 3; i++)
                Box(m.Surf("metal"), c + new Vector3(s * 0.72f, 0.85f, -0.25f + i * Foot), X, Y, Z, 0.07f, 0.5f, 0.04f, 0.5f);
        // The lid overhangs the can on every side.
        Box(m.Surf("metal"), c + Y * 1.6f, X, Y, Z, 0.7f, 0.05f, 0.5f, 0.6f);
    }

    /// <summary>
    /// A burnt-out building: a footing, four ragged brick walls of uneven
    /// height, a chimney stack and charred beams fallen across the floor.
    /// </summary>
    public static void Ruin(ArtMesh m, Vector3 at, float w, float d, float wallH, Rng rng, float sink = 0.3f)
    {
        // origin = south edge of footprint, ground level
        Vector3 o = at - Z * (d / 2);

        // footing
        Box(m.Surf("footing"), o + Y * ((Foot - sink) / 2),
            X, Y, Z, w / 2 + 0.08f, (Foot + sink) / 2, d / 2 + 0.08f, 0.4f);

        // The ruin is centred on o, not on at. Walls, chimney and beams are all placed from o.
        float y0 = at.Y + Foot;            // top of footing
        Surface brick = m.Surf("burnt");

        // 0.175 is half the brick thickness, so the outer faces of the walls come out flush with
        // ±w/2 and ±d/2.
        float hx = w / 2 - 0.175f;        // brick-centre plane half-width
        float hz = d / 2 - 0.175f;

        // --- brick walls, run along the brick-centre plane ---
        Vector3 BpE(float sx, float sz) => new(o.X + sx * hx, 0, o.Z + sz * hz);
        // Only the +z wall gets window drops. Each wall's end order sets its direction, and that
        // direction sets the orientation its boxes are built on.
        Wall(BpE(-1, 1), BpE(1, 1), true);    // +z
        Wall(BpE(1, -1), BpE(-1, -1), false); // -z
        Wall(BpE(-1, -1), BpE(-1, 1), false); // -x
        Wall(BpE(1, 1), BpE(1, -1), false);   // +x

        // --- a chimney stack near the east end, with its coping ---
        Vector3 rs0 = new(o.X + w / 2 - 1.2f, 0, o.Z - d / 2 + 0.5f);
        // The stack is centred at 0.65 wallH with a half-height of 0.65 wallH, so it stands 1.3
        // wallH, taller than any wall column.
        Box(brick, rs0 + Y * (y0 + wallH * 0.65f), X, Y, Z,
            0.4f, wallH * 0.65f, 0.4f, 0.5f);                       // the stack
        // The coping's centre is 0.08 above the stack top and its half-height is 0.1, so it
        // overlaps the stack by 0.02 and leaves no gap.
        Box(brick, rs0 + Y * (y0 + wallH * 1.3f + 0.08f), X, Y, Z,
            0.48f, 0.1f, 0.48f, 0.6f);                              // coping

        // --- charred beams fallen from the walls ---
        Surface timber = m.Surf("char");
        for (int i = 0; i < 4; i++)
        {
            float sx = rng.Uniform(-w / 2 + 0.6f, w / 2 - 0.6f);
            // Even-numbered beams start on the +z wall and odd-numbered ones on the -z wall. Each
            // beam falls from 30–60% of wall height to the floor.
            Vector3 p0 = new(o.X + sx, y0 + wallH * rng.Uniform(0.3, 0.6), o.Z + (i % 2 == 0 ? hz : -hz));
            Vector3 p1 = new(o.X + sx + rng.Uniform(-1.5, 1.5), y0 + 0.1f,
                             o.Z + rng.Uniform(-hz * 0.5f, hz * 0.5f));
            Beam(timber, p0, p1, 0.2f, 0.2f, 0.45f, null, rng, 0.06f);
        }

        // one wall of brick columns whose tops wander; on a windowed wall
        // every third inner column drops to sill height
        void Wall(Vector3 a, Vector3 b, bool windows)
        {
            Vector3 dir = b - a;
            float len = dir.Length();
            Vector3 right = dir / len, nrm = Vector3.Cross(right, Y);
            // The column count comes from rounding the wall length to 0.6 m pieces, with at least
            // one. Example: a 3.3 m wall gets 6 columns, each 0.55 wide.
            int n = Math.Max(1, (int)MathF.Round(len / 0.6f));
            float hgt = rng.Uniform(0.4, 0.9);
            for (int i = 0; i < n; i++)
            {
                // Heights follow a random walk clamped to 15–100% of wallH, so neighbouring
                // columns stay close and the wall edge looks ragged instead of noisy.
                hgt = Math.Clamp(hgt + rng.Normal(0, 0.18), 0.15f, 1f);
                float wh = wallH * hgt;
                float f = (i + 0.5f) / n;
                // On a windowed wall of more than four columns, inner columns 1, 4, 7, … are
                // capped at 1 m and read as window gaps.
                if (windows && n > 4 && i % 3 == 1 && i > 0 && i < n - 1) wh = MathF.Min(wh, 1f);
                Vector3 ctr = a + dir * f;
                // Each column is widened by 0.01 so neighbours overlap and no seam shows.
                Box(brick, new Vector3(ctr.X, y0 + wh / 2, ctr.Z), right, Y, nrm,
                    len / n / 2 + 0.01f, wh / 2, 0.175f, 0.5f + rng.Uniform(-0.05, 0.05));
            }
        }
    }

    /// <summary>Charred rubble and broken beams in a loose mound.</summary>
    public static void Rubble(ArtMesh m, Vector3 at, float r, Rng rng)
    {
        for (int i = 0; i < 7; i++)
        {
            // The stones sink 0.05 into the ground and scatter a little wider in x than in z.
            Vector3 p = at + new Vector3(rng.Normal(0, r * 0.35f), -0.05f, rng.Normal(0, r * 0.3f));
            // Each stone gets its own seed drawn from rng, so the whole mound repeats for a given
            // rng.
            Rocks.Rock(m.Surf("stone"), rng.Int(0, 1 << 30), rng.Uniform(0.25, 0.55), rng.Uniform(0.5, 0.8),
                null, 0.15f, 1, p, 0.12f);
        }
        for (int i = 0; i < 2; i++)
        {
            Vector3 a = at + new Vector3(rng.Uniform(-r * 0.5f, r * 0.5f), 0.05f, rng.Uniform(-r * 0.3f, r * 0.3f));
            Beam(m.Surf("char"), a, a + new Vector3(rng.Uniform(-1.2, 1.2), rng.Uniform(0.2, 0.6), rng.Uniform(-0.5, 0.5)),
                0.18f, 0.18f, 0.45f, null, rng, 0.06f);
        }
    }

    /// <summary>A flat fan of triangles in the XY plane with its pivot at
    /// <paramref name="c"/>.</summary>
    internal static void Fan(Surface s, Vector3 c, float r, float a0, float a1, int n, float tone)
    {
        for (int i = 0; i < n; i++)
        {
            // Slice i runs from i/n to (i+1)/n of the span. With n = 10 over π, each slice is 18°.
            float A = a0 + (a1 - a0) * i / n, B = a0 + (a1 - a0) * (i + 1) / n;
            Facet(s, new[] { c, c + new Vector3(MathF.Cos(A), MathF.Sin(A), 0) * r,
                c + new Vector3(MathF.Cos(B), MathF.Sin(B), 0) * r }, tone);
        }
    }

    /// <summary>A hip roof: four planes rising from the eave ring to a ridge,
    /// with an underside, beams round the eaves, a ridge cap and hip beams.</summary>
    public static void HipRoof(Surface s, Vector3 c, float w, float d,
        float rise, float o, float inset)
    {
        float hw = w / 2 + o, hd = d / 2 + o;
        // The ridge half-length is clamped at zero. When inset reaches w/2 the roof closes to a
        // pyramid, and the ridge cap below is skipped once the half-length is 0.1 or less.
        float ridge = Math.Max(w / 2 - inset, 0), ry = c.Y + rise;
        // ring at eave level, ridge ends above it
        Vector3 P(float x, float y, float z) => new(c.X + x, y, c.Z + z);
        // The eave ring is pushed out by the overhang o on all four sides.
        Vector3 sw = P(-hw, c.Y, hd), se = P(hw, c.Y, hd);
        Vector3 nw = P(-hw, c.Y, -hd), ne = P(hw, c.Y, -hd);
        Vector3 rw = P(-ridge, ry, 0), re = P(ridge, ry, 0);
        // slope lengths along the fall
        float sl = MathF.Sqrt(hd * hd + rise * rise);
        // The long slopes fall across hd, and the end triangles fall across hw - ridge. Each uses
        // its own length so the metre UVs do not stretch.
        float sl2 = MathF.Sqrt((hw - ridge) * (hw - ridge) + rise * rise);
        // UVs in metres, across and down the slope
        Facet(s, new[] { sw, se, re, rw }, 0.55f, null, 0.55f,
            new[] { new Vector2(-hw, sl), new Vector2(hw, sl),
                    new Vector2(ridge, 0), new Vector2(-ridge, 0) });
        // The north plane lists its corners in the reverse order from the south plane, so both
        // faces point outward.
        Facet(s, new[] { ne, nw, rw, re }, 0.5f, null, 0.55f,
            new[] { new Vector2(hw, sl), new Vector2(-hw, sl),
                    new Vector2(-ridge, 0), new Vector2(ridge, 0) });
        Facet(s, new[] { nw, sw, rw }, 0.5f, null, 0.55f,
            new[] { new Vector2(-hd, sl2), new Vector2(hd, sl2), new Vector2(0, 0) });
        Facet(s, new[] { se, ne, re }, 0.5f, null, 0.55f,
            new[] { new Vector2(hd, sl2), new Vector2(-hd, sl2), new Vector2(0, 0) });
        // the underside at eave level
        Facet(s, new[] { sw, nw, ne, se }, 0.1f);
        // beams round the eaves, just below the edge
        Vector3 k = -Y * 0.06f;
        // The eave beams sit 0.06 below the edge so the roof planes hide their top faces.
        Beam(s, sw + k, se + k, 0.1f, 0.16f, 0.15f);
        Beam(s, nw + k, ne + k, 0.1f, 0.16f, 0.15f);
        Beam(s, nw + k, sw + k, 0.1f, 0.16f, 0.15f);
        Beam(s, ne + k, se + k, 0.1f, 0.16f, 0.15f);
        // ridge cap, and a beam along each hip
        if (ridge > 0.1f) Beam(s, rw + Y * 0.05f, re + Y * 0.05f, 0.2f, 0.12f, 0.72f);
        foreach (var (eave, peak) in new[] { (sw, rw), (nw, rw), (se, re), (ne, re) })
            Beam(s, eave + Y * 0.04f, peak + Y * 0.04f, 0.12f, 0.08f, 0.66f);
    }

    static void Window(ArtMesh m, Vector3 c, Vector3 right)
    {
        // The panel's bottom edge is 0.5 below c. The sill box sits 0.04 lower and 0.05 out along
        // the normal.
        Panel(m.Surf("frame"), c - Y * 0.5f, right, 1.17f, 1.0f, 0.5f, 0.5f);
        // This normal points away from the wall when right is chosen as in Gatehouse.
        Vector3 n = Vector3.Cross(right, Y);
        Box(m.Surf("paint"), c - Y * 0.54f + n * 0.05f, right, Y, n,
            0.665f, 0.05f, 0.07f, 0.6f);
    }

    /// <summary>A doorway panel standing on <paramref name="at"/>, facing out.</summary>
    public static void Panel(Surface s, Vector3 at, Vector3 right, float w, float h, float tone,
        float mat = 0f)
    {
        // The panel is centred on at, and its UVs map the whole panel to 0–1.
        Vector3 a = at - right * (w / 2), bb = at + right * (w / 2);
        Facet(s, new[] { a, bb, bb + Y * h, a + Y * h }, tone,
            null, 0.55f,
            new[] { new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0) },
            0f, mat);
    }

    /// <summary>
    /// A round hut: a plastered drum under a stepped conical thatch, a leaf
    /// crown and a curled stalk at the peak, and a framed door on the south side.
    /// </summary>
    public static void Hut(ArtMesh m, Vector3 at, float r, Rng rng, float sink = 0.3f)
    {
        // drum - a plastered cylinder from below ground to the eaves
        float dh = r * 0.8f;
        // The drum starts sink below ground and bulges slightly at mid-height.
        Shapes.Tube(m.Surf("hut_wall"),
            new[] { at - Y * sink, at + Y * (dh * 0.5f), at + Y * dh },
            new[] { r * 0.97f, r, r * 0.95f }, 14, _ => 0.55f);

        // thatch - three stepped skirts and the eave's underside ring
        Surface th = m.Surf("hut_roof");
        float cy = at.Y + dh;
        // The bottom skirt reaches out to 1.16 r and drops 0.12 below the drum top, so it
        // overhangs the wall.
        Buildings.Skirt(th, at, r * 0.82f, cy + r * 0.42f, r * 1.16f, cy - 0.12f, 14, 0.5f);
        // The middle skirt is turned by half a side (π/14 with 14 sides) so its edges fall between
        // those of the skirts above and below.
        Buildings.Skirt(th, at, r * 0.5f, cy + r * 0.76f, r * 0.92f, cy + r * 0.32f, 14, 0.55f, MathF.PI / 14);
        Buildings.Skirt(th, at, 0, cy + r * 1.02f, r * 0.6f, cy + r * 0.66f, 14, 0.6f);
        // The underside ring matches the bottom skirt's 1.16 r hem and its height, which closes
        // the overhang from below.
        Ring(th, at, r * 1.16f, r * 0.9f, cy - 0.12f, 14);

        // a leaf crown over the peak and a curled stalk rising from it
        Vector3 top = at + Y * (dh + r * 1.0f);
        // The crown sits at dh + r, just under the thatch peak at dh + 1.02 r, so the leaves cover
        // the tip.
        Crown(m.Surf("leaf_solid"), top, r * 0.62f, rng);
        Shapes.Tube(m.Surf("leaf_solid"),
            new[] { top, top + new Vector3(0.02f, r * 0.22f, 0), top + new Vector3(r * 0.10f, r * 0.38f, 0.02f), top + new Vector3(r * 0.22f, r * 0.42f, 0f) },
            new[] { r * 0.07f, r * 0.06f, r * 0.05f, r * 0.04f }, 6, _ => 0.5f);

        // door on the south face, with two jambs and a lintel
        float dw = r * 0.62f, dh0 = dh * 0.82f;
        // The door stands 0.02 outside the drum radius so it does not fight with the wall surface.
        float dz = at.Z + r + 0.02f;               // face depth
        Panel(m.Surf("door"), new Vector3(at.X, at.Y, dz), Vector3.UnitX, dw, dh0, 0.05f);
        Surface dm = m.Surf("hut_wall");
        foreach (float s in new[] { -1f, 1f })
            Shapes.Beam(dm, new Vector3(at.X + s * dw / 2, at.Y - 0.1f, dz + 0.04f),
                new Vector3(at.X + s * dw / 2, at.Y + dh0 + 0.08f, dz + 0.04f), 0.14f, 0.12f, 0.4f,
                Vector3.UnitZ, rng, 0.04f);
        Shapes.Beam(dm, new Vector3(at.X - dw / 2 - 0.1f, at.Y + dh0 + 0.06f, dz + 0.05f),
            new Vector3(at.X + dw / 2 + 0.1f, at.Y + dh0 + 0.06f, dz + 0.05f), 0.14f, 0.14f, 0.45f,
            Vector3.UnitY, rng, 0.04f);
    }

    /// <summary>A tent at <paramref name="at"/>: a hexagonal cone stepped in
    /// rings, with alternate bands striped, guy stakes round the hem, a door
    /// flap and a leaf crown at the peak.</summary>
    public static void Tent(ArtMesh m, Vector3 at, float r, Rng rng)
    {
        Surface cn = m.Surf("tent");
        // Each entry is (radius factor, height factor) times r, listed from the hem to the peak.
        // The last radius of 0 closes the cone to a point.
        var prof = new[] { (1.08f, 0.02f), (0.95f, 0.22f), (0.8f, 0.48f), (0.58f, 0.8f), (0.3f, 1.1f), (0f, 1.3f) };
        // which rings carry the stripe material
        bool[] banded = { false, true, false, true, false };
        // Six sides turned by π/6 puts the hexagon's corners at 30°, 90°, and so on.
        float rot = MathF.PI / 6;
        for (int i = 0; i + 1 < prof.Length; i++)
            Buildings.Skirt(cn, at, prof[i + 1].Item1 * r, at.Y + prof[i + 1].Item2 * r,
                prof[i].Item1 * r, at.Y + prof[i].Item2 * r, 6, 0.5f, rot, banded[i] ? 1 : 0);
        Buildings.Ring(cn, at, prof[0].Item1 * r, 0f, at.Y + prof[0].Item2 * r, 6, rot);

        // guy stakes in a ring round the hem
        Surface rope = m.Surf("wood");
        for (int g = 0; g < 6; g++)
        {
            // The stakes line up with the corners, 0.12 beyond the hem.
            float ga = rot + MathF.PI * 2 * g / 6;
            var gd = new Vector3(MathF.Cos(ga), 0, MathF.Sin(ga));
            Vector3 peg = at + gd * (prof[0].Item1 * r + 0.12f);
            Shapes.Beam(rope, peg - Y * 0.15f, peg + Y * (r * 0.32f) + gd * 0.06f,
                0.1f, 0.1f, 0.5f, null, rng, 0.04f);
        }

        // the door flap
        float ad = rot + MathF.PI / 6;
        // The door flap is placed at rot + π/6 = 60°, halfway between two corners, which is the
        // middle of a flat face.
        var dd = new Vector3(MathF.Cos(ad), 0, MathF.Sin(ad));
        var td = new Vector3(-dd.Z, 0, dd.X);
        // cos(π/6) turns the corner radius into the distance to the flat face. Example: a 1.08 r
        // hem gives 0.935 r, and the flap sits 0.03 in front of that.
        Vector3 dc = at + dd * (prof[0].Item1 * r * MathF.Cos(MathF.PI / 6) + 0.03f);
        Shapes.Facet(m.Surf("door"),
            new[] { dc + td * (r * 0.32f), dc - td * (r * 0.32f),
                    at + dd * (prof[2].Item1 * r * 0.92f) + Y * (prof[2].Item2 * r + 0.1f) }, 0.05f);
        Crown(m.Surf("leaf_solid"), at + Y * (prof[^1].Item2 * r - 0.05f), r * 0.55f, rng);
    }

    /// <summary>A conical frustum around <paramref name="at"/>, from radius
    /// <paramref name="r1"/> at <paramref name="y1"/> up to <paramref name="r0"/>
    /// at <paramref name="y0"/>, turned by <paramref name="rot"/>. A zero top
    /// radius closes it to a point.</summary>
    internal static void Skirt(Surface s, Vector3 at, float r0, float y0, float r1, float y1,
        int sides, float tone, float rot = 0f, float mat = 0f)
    {
        // Step i sits at angle rot + 2π·i/sides.
        float A(float a) => rot + MathF.PI * 2 * a / sides;
        Vector3 Q(float a, float r) => new(MathF.Cos(a) * r, 0, MathF.Sin(a) * r);
        float slant = MathF.Sqrt((r1 - r0) * (r1 - r0) + (y0 - y1) * (y0 - y1));
        float circ = MathF.PI * 2 * r1;   // panels stay square: width is the circumference
        for (int i = 0; i < sides; i++)
        {
            float a0 = A(i), a1 = A(i + 1);
            // The bottom edge is listed with bu before bt. This order sets which way the facet
            // faces.
            Vector3 bt = new Vector3(at.X, y1, at.Z) + Q(a0, r1), bu = new Vector3(at.X, y1, at.Z) + Q(a1, r1);
            // U runs round the circumference, V down the slant
            float u0 = circ * i / sides, u1 = circ * (i + 1) / sides;
            // A top radius of zero or less closes the panel to a triangle at the peak. A quad
            // there would have two coincident top vertices.
            if (r0 <= 0)
            {
                // closes on the axis: a triangle to the peak
                Vector3 ptop = new(at.X, y0, at.Z);
                // The normals point outward with a fixed upward bias. MathF.Max stops a zero r1
                // from dividing by zero.
                Facet(s, new[] { bu, bt, ptop }, tone,
                      p => Norm(new Vector3(p.X - at.X, 0, p.Z - at.Z) / MathF.Max(r1, 0.01f) + Y * 0.7f), 0.6f,
                      new[] { new Vector2(u1, slant), new Vector2(u0, slant),
                              new Vector2((u0 + u1) / 2, 0) }, 0f, mat);
            }
            else
            {
                Vector3 tb = new Vector3(at.X, y0, at.Z) + Q(a0, r0), tu = new Vector3(at.X, y0, at.Z) + Q(a1, r0);
                Facet(s, new[] { bu, bt, tb, tu }, tone,
                      p => Norm(new Vector3(p.X - at.X, 0, p.Z - at.Z) / MathF.Max(r1, 0.01f) + Y * 0.7f), 0.6f,
                      new[] { new Vector2(u1, slant), new Vector2(u0, slant),
                              new Vector2(u0, 0), new Vector2(u1, 0) }, 0f, mat);
            }
        }
    }

    /// <summary>A flat ring at height <paramref name="y"/> between radii
    /// <paramref name="r1"/> and <paramref name="r0"/>; a zero inner radius
    /// fills it to the centre.</summary>
    internal static void Ring(Surface s, Vector3 at, float r1, float r0, float y, int sides, float rot = 0f)
    {
        float A(float a) => rot + MathF.PI * 2 * a / sides;
        Vector3 Q(float a, float r) => new(at.X + MathF.Cos(a) * r, y, at.Z + MathF.Sin(a) * r);
        for (int i = 0; i < sides; i++)
        {
            float a0 = A(i), a1 = A(i + 1);
            // An inner radius of zero or less fills the centre with triangles.
            if (r0 <= 0)
                Facet(s, new[] { Q(a0, r1), Q(a1, r1), new Vector3(at.X, y, at.Z) }, 0.1f);
            else
                Facet(s, new[] { Q(a0, r1), Q(a1, r1), Q(a1, r0), Q(a0, r0) }, 0.1f);
        }
    }

    static void Crown(Surface s, Vector3 top, float len, Rng rng)
    {
        // A random start angle keeps crowns from lining up from one building to the next.
        float baseAng = (float)rng.Uniform(0, Math.PI * 2);
        for (int i = 0; i < 5; i++)
        {
            // Five leaves are spaced 72° apart, each with a small random jitter.
            float a = baseAng + MathF.PI * 2 * i / 5 + (float)rng.Normal(0, 0.12);
            var d = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
            var t = new Vector3(-d.Z, 0, d.X);
            // each leaf starts a little out from the peak, widens halfway and
            // droops to its tip
            Vector3 apex = top + d * (len * 0.08f) + Y * 0.04f;
            Vector3 outer = top + d * len - Y * (len * 0.35f);
            Vector3 inner = top + d * (len * 0.5f) + Y * (len * 0.06f);
            float leaf = len * 0.24f;
            Vector3 l = inner + t * leaf - Y * (len * 0.06f);
            Vector3 rr = inner - t * leaf - Y * (len * 0.06f);
            // The two upper faces have their counterparts listed in reverse order below, which
            // makes each leaf visible from both sides.
            Facet(s, new[] { apex, l, outer }, 0.55f);
            Facet(s, new[] { apex, outer, rr }, 0.48f);
            Facet(s, new[] { apex, outer, l }, 0.30f);  // underside, in shadow
            Facet(s, new[] { apex, rr, outer }, 0.30f);
        }
    }
}
