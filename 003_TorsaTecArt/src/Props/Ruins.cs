using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Fields;

namespace TorsaTec.Art.Props;

public static class Ruins
{
    /// <summary>
    /// A stepped ruin plinth, <paramref name="w"/> wide x <paramref name="d"/> deep and
    /// <paramref name="h"/> tall, in at least two terraces of about 0.8 that each tuck in a little;
    /// the top carries a turf slab and grass tufts, and an optional dark doorway with a lintel
    /// and glyph sits on the front face.
    /// Surfaces `alph_stone`, `turf`, `tuft_johto`, `shade`, `glyph`; origin is the ground
    /// point at the centre of the front face.
    /// </summary>
    public static void Block(ArtMesh m, Vector3 at, float w, float d, float h, Rng rng,
                             bool door, float sink = 0.3f)
    {
        Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;
        var c = at - Z * (d / 2);
        // There are always at least two terraces, about 0.8 tall each. Example: h 2 gives 3
        // terraces of 0.667.
        int terraces = Math.Max(2, (int)MathF.Round(h / 0.8f));
        float th = h / terraces;
        var stone = m.Surf("alph_stone");
        for (int i = 0; i < terraces; i++)
        {
            float sh = 0.06f * i;                      // each step tucks in
            // Only the bottom terrace extends `sink` below the ground, so the plinth never floats
            // on slopes.
            float y = at.Y + th * i - (i == 0 ? sink : 0);
            float ht = th + (i == 0 ? sink : 0);
            // The half-height shrinks by 0.02 so neighbouring terraces leave a visible seam.
            Shapes.Box(stone, new Vector3(c.X, y + ht / 2, c.Z), X, Y, Z,
                       w / 2 - sh, ht / 2 - 0.02f, d / 2 - sh, 0.48f + 0.06f * (i % 2));
        }
        float topY = at.Y + h;
        // This matches the top terrace's inset (0.06 per step) plus a 0.08 overhang for the turf.
        float tw = w / 2 - 0.06f * (terraces - 1) + 0.08f;
        float td = d / 2 - 0.06f * (terraces - 1) + 0.08f;
        Shapes.Box(m.Surf("turf"), new Vector3(c.X, topY + 0.08f, c.Z), X, Y, Z, tw, 0.12f, td, 0.55f);
        // Tuft count scales with footprint, at 1.5 per square unit. Example: 3x2 gives 9, and tiny
        // blocks get none.
        int nTufts = (int)(w * d * 1.5f);
        for (int k = 0; k < nTufts; k++)
            Props.Plants.Tuft(m.Surf("tuft_johto"), rng,
                              new Vector3(c.X + rng.Uniform(-tw, tw), topY + 0.18f,
                                          c.Z + rng.Uniform(-td, td)),
                              size: rng.Uniform(0.3, 0.5), variants: 3);
        if (!door) return;
        float dw = MathF.Min(1.1f, w * 0.3f), dh = MathF.Min(1.7f, h * 0.65f);
        // The door sits 0.01 in front of the face at at.Z to avoid z-fighting with the stone. The
        // lintel and glyph step further out.
        Shapes.Box(m.Surf("shade"), new Vector3(c.X, at.Y + dh / 2, at.Z + 0.01f), X, Y, Z,
                   dw / 2, dh / 2, 0.05f, 0.1f);
        Shapes.Box(stone, new Vector3(c.X, at.Y + dh + 0.12f, at.Z + 0.06f), X, Y, Z,
                   dw / 2 + 0.25f, 0.12f, 0.1f, 0.62f);
        Shapes.Box(m.Surf("glyph"), new Vector3(c.X, at.Y + dh + 0.12f, at.Z + 0.17f), X, Y, Z,
                   0.12f, 0.08f, 0.02f, 0.7f);
    }
}
