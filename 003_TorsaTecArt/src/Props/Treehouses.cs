using System;
using System.Collections.Generic;
using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Props;

/// <summary>Treehouses built onto giant trees and the rope bridges between them —
/// a floor platform with a railing, a posted hut under a layered thatch roof, and a ladder
/// down the front.</summary>
public static class Treehouses
{
    private static readonly Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;

    /// <summary>
    /// A treehouse on a giant tree: at <paramref name="up"/> above the foot, a floor with
    /// supports underneath, a railing with an opening at the front, the hut with its thatch roof,
    /// and a ladder down its front to the ground. A <paramref name="build"/> of 0 gives the hut
    /// more posts.</summary>
    public static void Treehouse(ArtMesh m, Vector3 foot, float up, long seed, int build = 0)
    {
        var rng = new Rng(seed);
        // Tree height up - 0.3 tops out under the slab, which spans floorY - 0.24 to floorY.
        m.Merge(Trees.Giant(seed, up - 0.3f, 0f, build), foot, rng.Uniform(0, 2 * Math.PI));    // a tree topped out just under the floor's underside
        var wood = m.Surf("wood");
        float hw = 2.8f;                                        // floor half-width
        float floorY = foot.Y + up;
        var f = new Vector3(foot.X, floorY, foot.Z);
        // floor slab
        Shapes.Box(wood, f - Y * 0.12f, X, Y, Z, hw, 0.12f, hw, 0.55f);
        // underside support: a joist and a strut down to the tree on each side
        foreach (int side in new[] { -1, 1 })
        {
            Shapes.Beam(wood, f + new Vector3(-hw, -0.34f, side * (hw - 0.3f)), f + new Vector3(hw, -0.34f, side * (hw - 0.3f)), 0.22f, 0.22f, 0.40f);
            Shapes.Beam(wood, f + new Vector3(side * (hw - 0.4f), -0.3f, 0), f + new Vector3(side * 0.8f, -2.4f, 0), 0.18f, 0.18f, 0.38f, Z);
        }
        // railing round the edge, with an opening at the front, posts along each rail
        var rim = new List<(Vector3 A, Vector3 B)>
        {
            (f + new Vector3(-hw, 0, -hw), f + new Vector3(hw, 0, -hw)),   // back edge
            (f + new Vector3(-hw, 0, -hw), f + new Vector3(-hw, 0, hw)),   // side
            (f + new Vector3(hw, 0, -hw), f + new Vector3(hw, 0, hw)),     // side
            (f + new Vector3(-hw, 0, hw), f + new Vector3(-0.7f, 0, hw)),  // front (ladder opening in the middle)
            (f + new Vector3(0.7f, 0, hw), f + new Vector3(hw, 0, hw)),
        };
        foreach (var (A, B) in rim)
        {
            // Posts fall about 1.2 apart, with at least one segment so both ends get a post. A 5.6
            // edge gives 5 segments and 6 posts, and the 2.1 front pieces give 2 segments. Corner
            // posts are emitted once by each edge that meets there.
            int steps = Math.Max(1, (int)MathF.Round(Vector3.Distance(A, B) / 1.2f));
            for (int i = 0; i <= steps; i++)
            {
                var p = Vector3.Lerp(A, B, (float)i / steps);
                Shapes.Beam(wood, p, p + Y * 0.85f, 0.12f, 0.12f, 0.48f, Z);
            }
            foreach (var h in new[] { 0.45f, 0.85f })                // two rope rails along each side
                Shapes.Beam(m.Surf("rope"), A + Y * h, B + Y * h, 0.06f, 0.06f, 0.55f);
        }
        // the hut: a ring of posts on the floor, and a sloping three-tier thatch cap —
        // a broad eaves skirt, a narrower upper skirt, and a short apex dome, so the silhouette is more than a cone
        var ctr = f - Z * 0.3f;
        {
            float hutR = 1.5f, hutH = 1.7f;
            Shapes.Disc(m.Surf("shade"), ctr + Y * 0.02f, Y, hutR, 10, 0.1f);                // shade on the floor under the hut
            int hutPosts = build == 0 ? 16 : 10;                  // build 0 gets more posts
            for (int a = 0; a < hutPosts; a++)
            {
                // The half-step offset keeps any post from sitting exactly on the +Z doorway axis.
                float ang = 2 * MathF.PI * (a + 0.5f) / hutPosts;
                float off = ang - MathF.PI / 2;
                // Wraps the angle from +Z into -π..π and skips posts within 0.45 rad of it. With
                // 16 posts, the two at ±0.196 rad are dropped. With 10 posts, the two at ±0.314
                // rad are dropped.
                if (MathF.Abs(MathF.Atan2(MathF.Sin(off), MathF.Cos(off))) < 0.45f) continue;     // the doorway (faces +Z)
                var top = ctr + new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang)) * hutR;
                // The rng draws happen in loop order, so changing the post count or skip rule
                // changes every later random value for this seed.
                Shapes.Tube(m.Surf("log"), new[] { top, top + Y * (hutH + rng.Uniform(-0.05, 0.08)) }, new[] { 0.17f, 0.15f }, 6, _ => 0.5f + rng.Uniform(-0.05, 0.05));     // the hut posts
            }
            var thatch = m.Surf("roof_leaf");
            float topR = ctr.Y + hutH;
            // An outer radius of 1.95 (1.3 × hutR) reaches past the post ring at 1.5, so the skirt
            // hangs outside the posts.
            Buildings.Skirt(thatch, ctr, hutR * 0.78f, topR + hutR * 0.45f, hutR * 1.3f, topR - 0.2f, 14, 0.5f);   // undercut skirt (clears the posts — outer radius past their tops)
            // Rotated half a segment of 14 so its edges sit between those of the skirt below.
            Buildings.Skirt(thatch, ctr, hutR * 0.45f, topR + hutR * 0.80f, hutR * 0.95f, topR + hutR * 0.33f, 14, 0.55f, 3.14159265f / 14);   // upper skirt
            Buildings.Skirt(thatch, ctr, 0f, topR + hutR * 1.08f, hutR * 0.6f, topR + hutR * 0.70f, 14, 0.62f);  // the apex dome
            Buildings.Ring(thatch, ctr, hutR * 1.3f, hutR * 0.8f, topR - 0.2f, 14);              // the eaves brim
        }
        // ladder on the front
        float ladderZ = foot.Z + hw + 0.1f;
        foreach (float dx in new[] { -0.35f, 0.35f })
            Shapes.Beam(wood, new Vector3(foot.X + dx, foot.Y - 0.1f, ladderZ), new Vector3(foot.X + dx, floorY + 0.9f, ladderZ), 0.09f, 0.09f, 0.45f, Z);
        // Rungs sit every 0.45 from 0.35 above the foot and stop below the floor height.
        for (float y = foot.Y + 0.35f; y < floorY; y += 0.45f)
            Shapes.Beam(wood, new Vector3(foot.X - 0.35f, y, ladderZ), new Vector3(foot.X + 0.35f, y, ladderZ), 0.06f, 0.07f, 0.55f);
    }

    /// <summary>
    /// A rope bridge between two points: a slatted wood deck, a pair of posts at each end on
    /// either side, and two rope rails a side. <paramref name="sag"/> is how far the middle of the
    /// deck dips below the straight line between the two ends; the rails sag less.
    /// </summary>
    public static void RopeBridge(ArtMesh m, Vector3 a, Vector3 b, float w, float sag, Rng rng)
    {
        var wood = m.Surf("wood");
        var rope = m.Surf("rope");
        // world point at parameter t (0..1) along the bridge: straight line with a parabolic dip
        Vector3 P(float t) => Vector3.Lerp(a, b, t) - Y * (sag * 4 * t * (1 - t));
        var along = Vector3.Normalize(new Vector3(b.X - a.X, 0, b.Z - a.Z));   // plan direction a → b
        var across = new Vector3(-along.Z, 0, along.X);                         // its plan perpendicular
        float len = Vector3.Distance(a, b);
        // Slats fall about 0.42 apart, with at least 2. For example, a 5 m span gives 11 slats.
        int steps = Math.Max(2, (int)(len / 0.42f));
        for (int i = 0; i < steps; i++)
        {
            // Slat centres sit at segment midpoints, so none lands on an end post.
            float t = (i + 0.5f) / steps;
            var p = P(t);
            // the slat lies across the walk, tilted with the local slope of the deck
            var tangent = Vector3.Normalize(P(Math.Min(1f, t + 0.01f)) - P(Math.Max(0f, t - 0.01f)));
            Shapes.Box(wood, p, across, Vector3.Cross(tangent, across), tangent, w / 2, 0.05f, 0.16f, 0.52f, false, 0f, 0f, rng, 0.06f);
        }
        foreach (int side in new[] { -1, 1 })
        {
            // the posts at each end
            foreach (var end in new[] { a, b })
                Shapes.Beam(wood, end + across * (side * w / 2) - Y * 0.3f, end + across * (side * w / 2) + Y * 1.1f, 0.14f, 0.14f, 0.45f);
            // two rope rails, sagging less than the deck
            foreach (float h in new[] { 0.5f, 1.0f })
            {
                const int n = 10;
                for (int s = 0; s < n; s++)
                    Shapes.Beam(rope, P(s / (float)n) + across * (side * w / 2) + Y * (h + sag * 0.6f * 4 * (s / (float)n) * (1 - s / (float)n)),
                                P((s + 1) / (float)n) + across * (side * w / 2) + Y * (h + sag * 0.6f * 4 * ((s + 1) / (float)n) * (1 - (s + 1) / (float)n)),
                                0.05f, 0.05f, 0.5f);
            }
        }
    }
}
