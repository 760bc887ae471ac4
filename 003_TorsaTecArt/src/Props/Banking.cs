using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Props;

/// <summary>Banking walls: a station pad retaining its own edge.</summary>
public static class Banking
{
    /// <summary>Coping height above the road edge — the pavement's lifted kerb.</summary>
    public const float Coping = 0.24f;

    /// <summary>How far the coping carries the road as a lip over the face below.</summary>
    public const float CopingDepth = 0.42f;

    /// <summary>How far the coping projects out past the road edge as a kerb nosing.</summary>
    public const float Overhang = 0.06f;

    /// <summary>Small recess between road edge and retained cutting — a shallow seam that carries the wall shadow.</summary>
    public const float Kerb = 0.3f;

    /// <summary>How far the retained face drops below the local verge, reading as compacted fill under the hardstanding.</summary>
    public const float Sink = 0.4f;

    /// <summary>Arc length represented by one wall panel segment; keeps civil wall proportions consistent across route span.</summary>
    public const float Section = 1f;

    /// <summary>Retaining wall from <paramref name="x0"/> to <paramref name="x1"/>: a coped masonry wall over a back face behind it, from recessed bottom to coped top.</summary>
    /// <param name="face">Face depth, on the side the pad sits.</param>
    /// <param name="back">Depth of the back of the wall, behind the cutting.</param>
    public static void Wall(ArtMesh m, Style style, float x0, float x1, float face, float back,
                            Func<float, float> land, Func<float, float> edge)
    {
        // The sign gives the face's side of the wall; face equal to back makes it zero, which
        // gives a zero normal.
        float s = MathF.Sign(face - back);                       // face-normal sign
        var fn = Vector3.UnitZ * s;
        var road = style == Style.Metal ? "shed_wall" : "footing";
        var sf = m.Surf(road);
        // At least one panel is made, even when x1 ≤ x0 or the span is shorter than one section.
        int kx = Math.Max(1, (int)MathF.Ceiling((x1 - x0) / Section));
        for (int k = 0; k < kx; k++)
        {
            float xa = x0 + (x1 - x0) * k / kx, xb = x0 + (x1 - x0) * (k + 1) / kx;
            float ya = edge(xa) + Kerb, yb = edge(xb) + Kerb;    // recessed bring-up level
            float ba = land(xa) - Sink, bb = land(xb) - Sink;    // retained-fill bottom
            float tone = 0.5f + (k % 2 == 0 ? 0.03f : -0.03f);   // dressed-stone drift, light whole-panel marks
            Side(sf, new(xa, ba, face), new(xb, bb, face), new(xb, yb, face), new(xa, ya, face), fn, tone);  // the member exposed below the coping
            Side(sf, new(xa, ya, face), new(xb, yb, face), new(xb, yb, back), new(xa, ya, back), Vector3.UnitY, tone + 0.08f);  // the coping's top surface
            // The back face drops 0.05 below the road edge so it meets the road surface without a
            // gap.
            Side(sf, new(xb, edge(xb) - 0.05f, back), new(xa, edge(xa) - 0.05f, back), new(xa, ya, back), new(xb, yb, back), -fn, tone - 0.05f);  // back face of the coping
            var cop = m.Surf(style switch  // the scored kerb: cast-stone courses set into the coping, alternating grey and marking so the masonry reads section by section
            {
                Style.Road => k % 2 == 0 ? "red" : "paint",
                Style.Metal => "hazard",
                _ => "paint",
            });
            float mx = (xa + xb) / 2, my = MathF.Max(ya, yb);
            // The block is set just under 0.15 in from the face toward the back, and its 0.21
            // half-depth carries it past the face as a nosing.
            Vector3 kc = new(mx, my + 0.12f - 0.02f, face + s * -0.14999999f);  // nosed past the coping top, dug in so no shear line shows
            // The half-height grows with the slope between panel ends, so tilted panels stay
            // covered.
            Shapes.Box(cop, kc, X, Y, Z, (xb - xa) / 2 - 0.02f, 0.12f + MathF.Abs(yb - ya) / 2, 0.21f, tone: 0.6f);
        }
        foreach (var (xe, side) in new[] { (x0, -1f), (x1, 1f) })  // the wall's ends close where it meets the level's
        {
            float yt = edge(xe) + Kerb, yc = land(xe) - Sink;
            Vector3 cb = new(xe, yc, back), cf = new(xe, yc, face), co = new(xe, yt, face), ci = new(xe, yt, back);
            // The corner order is flipped by face side so each end cap is wound facing outward
            // along ±X.
            if (side * s > 0) Side(sf, cb, cf, co, ci, X * side, 0.45f); else Side(sf, cf, cb, ci, co, X * side, 0.45f);
        }
    }

    static readonly Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;

    public enum Style
    {
        /// <summary>Dressed masonry, the default retaining edge.</summary>
        Concrete,
        /// <summary>Asphalt banking with kerb edging and clearance paint.</summary>
        Road,
        /// <summary>Steel sheet retaining.</summary>
        Metal,
    }

    static void Side(Surface s, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, float tone)
    {
        // Swapping b and d reverses the quad's winding so the triangles face along n whatever
        // order the caller gave.
        if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0) (b, d) = (d, b);   // wind the corners along the normal
        int p0 = s.AddVert(a, n, Uv(a), tone), p1 = s.AddVert(b, n, Uv(b), tone),
            p2 = s.AddVert(c, n, Uv(c), tone), p3 = s.AddVert(d, n, Uv(d), tone);
        s.Tri(p0, p1, p2); s.Tri(p0, p2, p3);

        // UVs are projected onto the plane of the dominant normal axis, so texels keep world scale
        // on every face.
        Vector2 Uv(Vector3 p) =>
            MathF.Abs(n.X) > .5f ? new(p.Z, p.Y) : MathF.Abs(n.Y) > .5f ? new(p.X, p.Z) : new(p.X, p.Y);
    }
}
