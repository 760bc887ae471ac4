using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Fields;

namespace TorsaTec.Art.Props;

public static class Stalls
{
    static readonly string[] Goods = { "berry_oran", "berry_pecha", "berry_sitrus", "berry_rawst", "red", "paint" };

    /// <summary>
    /// A stall <paramref name="w"/> wide x <paramref name="d"/> deep: a wood counter 0.9 high,
    /// goods spaced along it (a box, or a tray heaped with four shiny balls), 2 bundles behind,
    /// 4 wood posts and an `awning` plane sloping from 2.4 at the back down to 1.9 at the front,
    /// with a scalloped front edge. The origin is the ground point at the centre of the stall's front.
    /// </summary>
    public static void Stall(ArtMesh m, Vector3 at, float w, float d, string awning, Rng rng)
    {
        Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;
        var wood = m.Surf("wood");
        var c = at - Z * (d / 2);                      // stall centre
        float counterH = 0.9f, counterD = 0.7f, hFront = 1.9f, hBack = 2.3f;
        // The counter sits 0.4 behind the front line, and its 0.1 inset per side keeps it inside
        // the posts.
        Shapes.Box(wood, new Vector3(c.X, at.Y + counterH / 2, at.Z - 0.4f), X, Y, Z,
                   w / 2 - 0.1f, counterH / 2, counterD / 2, 0.5f, false, 0, 0, rng, 0.04f);
        // The random 0.55 to 0.8 stride means the item count varies. The end margins keep goods
        // off the counter edges.
        for (float x = c.X - w / 2 + 0.45f; x < c.X + w / 2 - 0.35f; x += rng.Uniform(0.55, 0.8))
        {
            var good = m.Surf(rng.Pick(Goods));
            var p = new Vector3(x, at.Y + counterH, at.Z - 0.4f + rng.Uniform(-0.12, 0.12));
            // An even split between a boxed item and a tray of four balls.
            if (rng.Next() < 0.5)
                Shapes.Box(good, p + Y * 0.14f, X, Y, Z, 0.2f, 0.14f, 0.18f, 0.55f);
            else
            {
                Shapes.Box(wood, p + Y * 0.05f, X, Y, Z, 0.24f, 0.05f, 0.2f, 0.45f);
                for (int i = 0; i < 4; i++)
                    Shapes.Icosphere(good, p + new Vector3(rng.Uniform(-0.12, 0.12), 0.16f + (i / 3) * 0.06f,
                                                           rng.Uniform(-0.1, 0.1)), 0.1f, 0.6f, sub: 0, squash: 1, jitter: 0, rng: null, flat: true);
            }
        }
        for (int i = 0; i < 2; i++)
            Shapes.Box(wood, new Vector3(c.X + rng.Uniform(-w / 3, w / 3), at.Y + 0.3f, c.Z - d * 0.2f), X, Y, Z,
                       0.35f, 0.3f, 0.3f, 0.42f, false, 0, 0, rng, 0.05f);
        // The front posts reach hFront and the back posts reach hBack, so their tops carry the
        // sloped awning.
        foreach (var sx in new[] { -1f, 1f })
            foreach (var (sz, hk) in new[] { (at.Z - 0.05f, hFront), (at.Z - d + 0.1f, hBack) })
                Shapes.Beam(wood, new Vector3(c.X + sx * (w / 2 - 0.08f), at.Y - 0.1f, sz),
                            new Vector3(c.X + sx * (w / 2 - 0.08f), at.Y + hk, sz), 0.1f, 0.1f, 0.45f,
                            Z, tv: 0.04f);
        var aw = m.Surf(awning);
        float aoh = w / 2 + 0.25f;
        var fl = new Vector3(c.X - aoh, at.Y + hFront, at.Z + 0.35f);
        var fr = new Vector3(c.X + aoh, at.Y + hFront, at.Z + 0.35f);
        // The back edge sits 0.1 above the back posts, and the front overhangs 0.35 past the stall
        // front.
        var bl = new Vector3(c.X - aoh, at.Y + hBack + 0.1f, at.Z - d);
        var br = new Vector3(c.X + aoh, at.Y + hBack + 0.1f, at.Z - d);
        // UV v runs along the sloped length and u along the width in world units, so the texture
        // does not stretch with stall size.
        float alen = Vector3.Distance(fl, bl);
        Shapes.Facet(aw, new[] { fl, fr, br, bl }, tone: 0.6f, k: 0.55f,
                     uvs: new[] { new Vector2(0, alen), new Vector2(2 * aoh, alen),
                                 new Vector2(2 * aoh, 0), new Vector2(0, 0) },
                     wind: 0, mat: 0.5f);
        // The front is divided into scallops of about 0.5 width each, with a minimum of 3.
        int scallops = Math.Max(3, (int)MathF.Round(2 * aoh / 0.5f));
        for (int i = 0; i < scallops; i++)            // cosmetic scallop dips along the front edge
        {
            float a = fl.X + 2 * aoh * i / scallops;
            float b2 = fl.X + 2 * aoh * (i + 1) / scallops;
            var p0 = new Vector3(a, fl.Y, fl.Z); var p1 = new Vector3(b2, fl.Y, fl.Z);
            var dip = new Vector3((a + b2) / 2, fl.Y - 0.28f, fl.Z + 0.02f);
            Shapes.Facet(aw, new[] { p0, dip, p1 }, tone: 0.5f, k: 0.55f,
                         uvs: new[] { new Vector2(a - fl.X, 0), new Vector2((a + b2) / 2 - fl.X, 0.3f),
                                     new Vector2(b2 - fl.X, 0) },
                         wind: 0, mat: 0.5f);
        }
    }
}
