using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>Tall one-off structures and their fittings.</summary>
public static class Towers
{
    /// <summary>A flagpole rising <paramref name="size"/> from <paramref name="at"/>, a pennant in
    /// <paramref name="role"/> flying from its top half toward +X.</summary>
    public static void Flag(ArtMesh m, Vector3 at, float size, string role)
    {
        Vector3 top = at + Vector3.UnitY * size;
        Shapes.Beam(m.Surf("metal"), at, top, 0.06f, 0.06f, 0.5f, Vector3.UnitZ);
        Vector3 hi = top - Vector3.UnitY * 0.05f, lo = top - Vector3.UnitY * (size * 0.45f),
            tip = (hi + lo) / 2 + Vector3.UnitX * (size * 0.6f);
        // Both windings, so the pennant shows from either side.
        Shapes.Facet(m.Surf(role), new[] { hi, tip, lo }, 0.6f, wind: 1f);
        Shapes.Facet(m.Surf(role), new[] { hi, lo, tip }, 0.5f, wind: 1f);
    }

    /// <summary>A lighthouse <paramref name="height"/> tall on a footing sunk <paramref name="sink"/>:
    /// a tapering white tower banded in red, a gallery, the lamp room and its cap.</summary>
    public static void Lighthouse(ArtMesh m, Vector3 at, float height, float sink = 0.3f)
    {
        float r = height * 0.11f, body = height * 0.8f;
        Shapes.Box(m.Surf("footing"), at + Vector3.UnitY * (0.2f - sink) / 2, Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ,
            r * 1.4f, (0.2f + sink) / 2, r * 1.4f, 0.5f);
        const int Bands = 5;
        for (int k = 0; k < Bands; k++)
        {
            float y0 = body * k / Bands, y1 = body * (k + 1) / Bands;
            Shapes.Tube(m.Surf(k % 2 == 0 ? "wall_white" : "red"), new[] { at + Vector3.UnitY * y0, at + Vector3.UnitY * y1 },
                new[] { r * (1 - 0.35f * y0 / body), r * (1 - 0.35f * y1 / body) }, 10);
        }
        Vector3 top = at + Vector3.UnitY * body;
        Shapes.Disc(m.Surf("metal"), top, Vector3.UnitY, r, 10);
        Shapes.Tube(m.Surf("glass"), new[] { top, top + Vector3.UnitY * height * 0.1f }, new[] { r * 0.5f, r * 0.5f }, 8);
        Shapes.Tube(m.Surf("roof_red"), new[] { top + Vector3.UnitY * height * 0.1f, at + Vector3.UnitY * height },
            new[] { r * 0.62f, 0.05f }, 8);
    }

    /// <summary>The league hall: a long white block <paramref name="w"/> wide on a footing sunk
    /// <paramref name="sink"/>, a hipped red roof, a row of columns along its front and a domed tower
    /// rising <paramref name="h"/> over its middle.</summary>
    public static void IndigoLeague(ArtMesh m, Vector3 at, float w, float h, float sink = 0.3f)
    {
        float d = w * 0.5f, wallH = h * 0.4f;
        Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;
        Shapes.Box(m.Surf("footing"), at + Y * (0.25f - sink) / 2, X, Y, Z, w / 2 + 0.3f, (0.25f + sink) / 2, d / 2 + 0.3f, 0.5f);
        Shapes.Box(m.Surf("wall_white"), at + Y * (0.25f + wallH / 2), X, Y, Z, w / 2, wallH / 2, d / 2, 0.6f);
        Props.Buildings.HipRoof(m.Surf("roof_red"), at + Y * (0.25f + wallH), w, d, h * 0.15f, 0.5f, d * 0.3f);
        for (int k = 0; k < 6; k++)
            Shapes.Tube(m.Surf("pillar_stone"), new[] { at + new Vector3(-w / 2 + w * (k + 0.5f) / 6, 0.25f, d / 2 + 0.4f),
                at + new Vector3(-w / 2 + w * (k + 0.5f) / 6, 0.25f + wallH, d / 2 + 0.4f) }, new[] { 0.22f, 0.2f }, 8);
        Vector3 tower = at + Y * (0.25f + wallH);
        Shapes.Tube(m.Surf("wall_white"), new[] { tower, tower + Y * (h * 0.75f - wallH) }, new[] { w * 0.12f, w * 0.1f }, 10);
        Shapes.Icosphere(m.Surf("roof_blue"), at + Y * (h * 0.75f), w * 0.11f, 0.6f, sub: 1, squash: 2.2f);
    }

    static readonly Vector3 X = Vector3.UnitX, Y = Vector3.UnitY, Z = Vector3.UnitZ;

    /// <summary>Tapering storeys of one recipe, stacked from <paramref name="at"/>: storey k is
    /// <paramref name="width"/>(k) wide and <paramref name="storeyH"/> tall, the first on a footing.</summary>
    static void Storeys(ArtMesh m, Vector3 at, int count, float storeyH, Func<int, float> width, float sink,
        BuildingStyle style, string? roof, params Part[] parts)
    {
        for (int k = 0; k < count; k++)
        {
            float w = width(k), inset = (w - width(k + 1)) / 2;
            new BuildingRecipe("storey", [.. k == 0 ? new Part[] { new Footing() } : [], .. parts,
                    new Skirt(Rise: storeyH * 0.25f, Overhang: storeyH * 0.2f, Inset: inset)])
                .Build(m, at + Y * (k * storeyH) - Z * ((width(0) - w) / 2), w, w, storeyH - 0.25f, 0, style, k == 0 ? sink : 0, roof);
        }
    }

    /// <summary>A pagoda of <paramref name="storeys"/> storeys, each <paramref name="storeyH"/> tall, the
    /// lowest <paramref name="w"/> wide, in the pagoda style's lacquer under cushion roofs and a gold
    /// spire; a <paramref name="burnt"/> one is charred brick and timber, its top storey open to the sky
    /// with broken beams.</summary>
    public static void Pagoda(ArtMesh m, Vector3 at, float w, int storeys, float storeyH, Rng rng, bool burnt, float sink = 0.3f)
    {
        var style = burnt
            ? new BuildingStyle { Materials = new Dictionary<string, string> { ["wall"] = "burnt", ["post"] = "char" } }
            : JohtoRecipes.Ecruteak;
        float Width(int k) => w * (1 - 0.45f * k / storeys);
        Storeys(m, at, storeys, storeyH, Width, sink, style, burnt ? "char" : "roof_cushion", new Walls(), new Posts());
        Vector3 top = at + Y * (storeys * storeyH) - Z * (w / 2);
        if (!burnt)
        {
            Shapes.Tube(m.Surf("gold"), new[] { top, top + Y * storeyH }, new[] { 0.2f, 0.02f }, 6);
            return;
        }
        for (int k = 0; k < 4; k++)
            Shapes.Beam(m.Surf("char"), top + new Vector3(rng.Uniform(-1, 1), 0, rng.Uniform(-1, 1)) * Width(storeys) / 2,
                top + new Vector3(rng.Uniform(-1, 1), rng.Uniform(0.3, 1), rng.Uniform(-1, 1)) * Width(storeys) / 2, 0.2f, 0.2f, 0.3f);
    }

    /// <summary>The tower over the town of graves: seven storeys of wall narrowing to a purple hipped
    /// roof, <paramref name="tall"/> in all.</summary>
    public static void PokemonTower(ArtMesh m, Vector3 at, float tall, float sink = 0.3f)
    {
        const int Count = 7;
        float storeyH = tall * 0.85f / Count;
        float Width(int k) => tall * (0.3f - 0.1f * k / Count);
        Storeys(m, at, Count, storeyH, Width, sink, BuildingStyle.Kanto, "roof_purple", new Walls("wall_white"), new Band("paint", W: 0.15f));
        Props.Buildings.HipRoof(m.Surf("roof_purple"), at + Y * (Count * storeyH) - Z * (Width(0) / 2),
            Width(Count - 1), Width(Count - 1), tall * 0.15f, 0.3f, Width(Count - 1) / 2);
    }

    /// <summary>The power plant: a hall <paramref name="w"/> wide under a flat metal roof and two brick
    /// stacks on it rising to <paramref name="tall"/>.</summary>
    public static void PowerStacks(ArtMesh m, Vector3 at, float tall, float w, float sink = 0.3f)
    {
        new BuildingRecipe("plant", [new Footing(), new Walls("shed_wall"), new FlatRoof("roof_metal")])
            .Build(m, at, w, w * 0.6f, tall * 0.3f, 0, BuildingStyle.Kanto, sink);
        foreach (int side in new[] { -1, 1 })
        {
            Vector3 foot = at + new Vector3(side * w / 4, 0.25f + tall * 0.3f, -w * 0.3f);
            Shapes.Tube(m.Surf("brick_grey"), new[] { foot, at with { X = foot.X, Z = foot.Z } + Y * tall },
                new[] { w * 0.12f, w * 0.09f }, 10);
            Shapes.Tube(m.Surf("red"), new[] { at with { X = foot.X, Z = foot.Z } + Y * (tall * 0.9f), at with { X = foot.X, Z = foot.Z } + Y * (tall * 0.95f) },
                new[] { w * 0.095f, w * 0.095f }, 10);
        }
    }

    /// <summary>The department store: <paramref name="h"/> high and <paramref name="w"/> wide, five floors
    /// of glass bands, its name board over the door and a flat roof.</summary>
    public static void DeptStore(ArtMesh m, Vector3 at, float w, float h, float sink = 0.3f)
    {
        float wallH = h - 0.25f - 0.3f, floor = wallH / 5;
        new BuildingRecipe("store", [new Footing(), new Walls("wall_cream"),
                .. Enumerable.Range(0, 5).Select(k => (Part)new GlassBand(new Level(Base.Floor, floor * (k + 0.55f)), Half: floor * 0.25f)),
                new Signboard("sign", new Level(Base.Floor, floor * 0.95f), new Vector3(w * 0.2f, floor * 0.1f, 0.1f), 0.12f,
                    new Vector3(w * 0.15f, floor * 0.03f, 0.02f), 0.23f),
                new FlatRoof("roof_flat")])
            .Build(m, at, w, w * 0.6f, wallH, 0, BuildingStyle.Kanto, sink);
    }

    /// <summary>A wind turbine: a white mast to its hub at <paramref name="hub"/> and the nacelle. Returns
    /// the rotor, three blades round its own origin facing +Z, for the caller to place at the hub and spin.</summary>
    public static ArtMesh Turbine(ArtMesh m, Vector3 at, float hub, float sink = 0.3f)
    {
        Shapes.Tube(m.Surf("wall_white"), new[] { at - Y * sink, at + Y * hub }, new[] { hub * 0.035f, hub * 0.02f }, 8);
        Shapes.Box(m.Surf("wall_white"), at + Y * hub, X, Y, Z, hub * 0.03f, hub * 0.03f, 0.5f, 0.55f);
        var rotor = new ArtMesh();
        Shapes.Icosphere(rotor.Surf("wall_white"), Vector3.Zero, hub * 0.035f, sub: 1);
        for (int k = 0; k < 3; k++)
        {
            float a = 2 * MathF.PI * k / 3;
            Shapes.Beam(rotor.Surf("wall_white"), Vector3.Zero, new Vector3(MathF.Cos(a), MathF.Sin(a), 0) * hub * 0.45f,
                hub * 0.04f, 0.08f, 0.6f, Z);
        }
        return rotor;
    }

    /// <summary>The league palace: a hall <paramref name="w"/> wide of white walls and columns under a
    /// blue hipped roof, its middle tower topped with a pyramid roof at <paramref name="h"/>.</summary>
    public static void Palace(ArtMesh m, Vector3 at, float w, float h, float sink = 0.3f)
    {
        float d = w * 0.5f, wallH = h * 0.45f;
        new BuildingRecipe("palace", [new Footing(0.3f), new Walls("wall_white"), new Posts("pillar_stone", Bay: 1.4f)])
            .Build(m, at, w, d, wallH, 0, BuildingStyle.Kanto, sink);
        Props.Buildings.HipRoof(m.Surf("roof_blue"), at + Y * (0.25f + wallH) - Z * (d / 2), w, d, h * 0.12f, 0.4f, d * 0.3f);
        float tw = w * 0.25f, towerTop = h * 0.85f;
        new BuildingRecipe("tower", [new Walls("wall_white"), new Band("gold", W: 0.12f)])
            .Build(m, at - Z * (d / 2 - tw / 2), tw, tw, towerTop - 0.25f, 0, BuildingStyle.Kanto, 0);
        Props.Buildings.HipRoof(m.Surf("roof_blue"), at + Y * towerTop - Z * (d / 2), tw, tw, h - towerTop, 0.2f, tw / 2);
    }

    /// <summary>The desert tower: sandstone tiers stepping in to <paramref name="h"/>, each set off its
    /// neighbour by the wind.</summary>
    public static void Mirage(ArtMesh m, Vector3 at, float h, Rng rng, float sink = 0.3f)
    {
        const int Tiers = 5;
        for (int k = 0; k < Tiers; k++)
        {
            float r = h * (0.22f - 0.03f * k), y0 = k == 0 ? -sink : h * k / Tiers, y1 = h * (k + 1) / Tiers;
            var c = at + new Vector3(k == 0 ? 0 : rng.Uniform(-0.1, 0.1) * r, (y0 + y1) / 2, k == 0 ? 0 : rng.Uniform(-0.1, 0.1) * r);
            Shapes.Box(m.Surf("sandstone"), c, X, Y, Z, r, (y1 - y0) / 2, r, 0.55f);
        }
    }

    /// <summary>A rocket on its pad: a white body, a red nose to <paramref name="h"/> and four red fins.</summary>
    public static void Rocket(ArtMesh m, Vector3 at, float h)
    {
        float r = h * 0.06f, body = h * 0.8f;
        Shapes.Box(m.Surf("footing"), at + Y * 0.1f, X, Y, Z, r * 3, 0.2f, r * 3, 0.45f);
        Shapes.Tube(m.Surf("wall_white"), new[] { at + Y * 0.3f, at + Y * body }, new[] { r, r }, 10);
        Shapes.Tube(m.Surf("red"), new[] { at + Y * body, at + Y * h }, new[] { r, 0.02f }, 10);
        foreach (var dir in new[] { X, -X, Z, -Z })
            Shapes.Box(m.Surf("red"), at + Y * (0.3f + h * 0.08f) + dir * (r * 1.5f), dir, Y, Vector3.Cross(dir, Y),
                r * 0.5f, h * 0.08f, 0.05f, 0.5f);
    }

    /// <summary>A lattice tower <paramref name="h"/> tall on a square <paramref name="w"/> across: the
    /// pylon's four tapering legs and their X bracing, bay by bay.</summary>
    public static void Lattice(ArtMesh m, Vector3 at, float h, float w, float sink = 0.3f)
    {
        var mt = m.Surf("metal");
        float Half(float y) => w / 2 + (w * 0.15f - w / 2) * (y / h);
        int[][] legs = { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } };
        Vector3 P(float y, int[] l) => at + new Vector3(l[0] * Half(y), y, l[1] * Half(y));
        foreach (var l in legs) Shapes.Beam(mt, P(-sink, l), P(h, l), 0.12f, 0.12f, 0.5f, Z);
        const int Bays = 5;
        for (int i = 0; i < 4; i++)
            for (int bay = 0; bay < Bays; bay++)
            {
                float a0 = h * bay / Bays, a1 = h * (bay + 1) / Bays;
                Shapes.Beam(mt, P(a0, legs[i]), P(a1, legs[(i + 1) % 4]), 0.06f, 0.06f, 0.45f);
                Shapes.Beam(mt, P(a0, legs[(i + 1) % 4]), P(a1, legs[i]), 0.06f, 0.06f, 0.45f);
            }
    }
}
