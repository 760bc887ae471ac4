namespace TorsaTec.Art.Dressing;

/// <summary>
/// What kind of meadow a region draws: its ground, grass, trees, rocks and decor,
/// with ready-made presets for the common regions.
/// </summary>
public sealed record MeadowStyle
{
    /// <summary>The track's surface brick, e.g. <c>course</c>, <c>course_forest</c> or
    /// <c>course_cave</c>.</summary>
    public string Ground { get; init; } = "course";

    /// <summary>Draw the worn version of <see cref="Ground"/>.</summary>
    public bool Worn { get; init; }

    /// <summary>The tall-grass tuft colour.</summary>
    public string Tuft { get; init; } = "tuft";

    /// <summary>Tall-grass density.</summary>
    public float TallGrass { get; init; } = 1f;

    /// <summary>
    /// Off by default; only Route1 sets it to true.
    /// </summary>
    public bool Leafy { get; init; }

    /// <summary>The off-path wild grass brick.</summary>
    public string? WildTuft { get; init; }

    /// <summary>Wild grass density.</summary>
    public float WildDensity { get; init; }
        = 3.2f;

    /// <summary>Standing-up tall-grass next to the wild grass, per chunk.</summary>
    public float TallPatches { get; init; }

    /// <summary>Wild grass spilled into empty chunks.</summary>
    public float WildSpill { get; init; }

    /// <summary>Flower clusters (0–1).</summary>
    public double Flowers { get; init; } = 0.12;

    /// <summary>Garden beds per chunk.</summary>
    public float FlowerBeds { get; init; }

    /// <summary>Garden hedges.</summary>
    public bool Hedges { get; init; }

    /// <summary>Leaf litter brick.</summary>
    public string? Leaves { get; init; }

    /// <summary>Empty noise classes beyond the top — open meadow patches.</summary>
    public float Clearings { get; init; } = 0.47f;

    /// <summary>Skip only the deepest of the noise classes beyond the top — scattered
    /// meadow patches among the trees.</summary>
    public float Clearing { get; init; } = 0.47f;

    /// <summary>The poisson pitch and each ring further out.</summary>
    public float Spacing { get; init; }
        = 3.1f;

    /// <summary>
    /// Used together with Spacing; its default is 0.12.
    /// </summary>
    public float SpacingGrowth { get; init; }
        = 0.12f;

    /// <summary>Poisson candidates per plot.</summary>
    public float Tries { get; init; } = 40f;

    /// <summary>Base tree size, in chunks.</summary>
    public float TreeSize { get; init; } = 1f;

    /// <summary>The round oaks' height against their roots.</summary>
    public float OakHeight { get; init; } = 1.1f;

    /// <summary>The elbow of the wood bank's taper, in chunks above it.</summary>
    public float CloseWoods { get; init; }
        = 7f;

    /// <summary>Its top edge (∞ = no cap at all).</summary>
    public float DeepWoods { get; init; } = float.PositiveInfinity;

    /// <summary>The round oaks' crown against their roots.</summary>
    public float OakCrown { get; init; } = 1f;

    /// <summary>The round oaks' share of the canopy.</summary>
    public float OaksBelow { get; init; }
        = 0.42f;

    /// <summary>Above it, that canopy's pink blossom oaks.</summary>
    public float BlossomsBelow { get; init; }
        = 0.55f;

    /// <summary>
    /// Another cutoff in the same canopy split as OaksBelow and BlossomsBelow; its default is 0.
    /// </summary>
    public float GiantsBelow { get; init; }

    /// <summary>
    /// Another canopy-split cutoff that defaults to 0.
    /// </summary>
    public float PalmsBelow { get; init; }

    /// <summary>
    /// Off by default; no preset turns it on.
    /// </summary>
    public bool Bushy { get; init; }

    /// <summary>Conifer height against their roots.</summary>
    public float ConiferHeight { get; init; }
        = 4.2f;

    /// <summary>And against their span.</summary>
    public float ConiferWidth { get; init; }
        = 3.4f;

    /// <summary>Tiered conifers.</summary>
    public bool Tiered { get; init; }

    /// <summary>The conifer's foliage colour.</summary>
    public string ConiferLeaves { get; init; } = "leaves_conifer";

    /// <summary>Snow-trimmed conifers (0–1).</summary>
    public float Snow { get; init; }

    /// <summary>Falls brick the chunk carries.</summary>
    public string? Falls { get; init; }

    /// <summary>Fall density.</summary>
    public float FallDensity { get; init; }
        = 3f;

    /// <summary>Surf whirlpools (0–1).</summary>
    public float Whirlpools { get; init; }

    /// <summary>Ruined stone blocks (0–1).</summary>
    public float RuinBlocks { get; init; }

    /// <summary>Banked hot-spring pools where the rock meets the coast.</summary>
    public bool HotSprings { get; init; }

    /// <summary>Open mine entrances (0–1).</summary>
    public float Shafts { get; init; }

    /// <summary>Fenced animal pens (0–1).</summary>
    public float Pens { get; init; }

    /// <summary>Cave decor.</summary>
    public string? Boulder { get; init; }

    /// <summary>
    /// A size factor for the boulder decor, defaulting to 1.
    /// </summary>
    public float BoulderSize { get; init; }
        = 1f;

    /// <summary>Walked among trees, not along a corridor.</summary>
    public bool Woods { get; init; } = true;

    /// <summary>
    /// Null by default, so presets without their own cliff brick leave it unset.
    /// </summary>
    public string? Cliff { get; init; }

    /// <summary>Cliff wall size in chunks.</summary>
    public float CliffSlope { get; init; } = 1.1f;

    /// <summary>
    /// A density value, like Flowers, that defaults to 0.6; presets without bushes set it to 0.
    /// </summary>
    public double Bushes { get; init; }
        = 0.6;

    /// <summary>
    /// Rock defaults to "stone"; Moss and Grass default to 1; Boulders, Spires and Crystals default
    /// to 0. The cave and volcano presets override these together.
    /// </summary>
    public string? Rock { get; init; } = "stone";
    public float Moss { get; init; } = 1f;
    public float Grass { get; init; } = 1f;
    public float Boulders { get; init; }
    public float Spires { get; init; }
    public float Crystals { get; init; }

    /// <summary>What glows at night.</summary>
    public Glow Glows { get; init; }

    /// <summary>The night-lit decor's brick.</summary>
    public string Crystal { get; init; } = "crystal";

    /// <summary>Lit decor's size in chunks.</summary>
    public float GlowSize { get; init; } = 1f;
    /// <summary>
    /// A hex colour string of six characters with no leading '#', as in "9f8fff" or "ff8f3f".
    /// </summary>
    public string? Light { get; init; } = "9f8fff";
    /// <summary>
    /// True by default; every preset without water reeds turns it off explicitly.
    /// </summary>
    public bool Reeds { get; init; } = true;

    /// <summary>Graves (0–1).</summary>
    public float Graves { get; init; }

    /// <summary>Town posts and lanterns (0–1).</summary>
    public float Posts { get; init; }

    /// <summary>Stonework built into the rock.</summary>
    public string? Masonry { get; init; } = "ashlar";

    /// <summary>Plank platforms and benches built out over the water.</summary>
    public string? Piers { get; init; }

    /// <summary>The stained-glass panels ringing the underwater hall.</summary>
    public string? HallGlass { get; init; } = "glass_lilac";

    /// <summary>
    /// The static presets are initialised in textual order, so a preset built with "with" has to
    /// appear after the preset it copies; otherwise it would copy a null reference and fail during
    /// type initialisation.
    /// </summary>
    public static readonly MeadowStyle Route1 = new()
    {
        Leafy = true, WildTuft = "tall_kanto", TallGrass = 1.2f, WildDensity = 4.2f, WildSpill = 3.5f,
        FlowerBeds = 0.1f, Hedges = true,
        Logs = 0.05f, Stumps = 0.06f, Ferns = 0.05f, Mushrooms = 0.04f, Outcrops = 0.008f, Piles = 0.03f,
    };

    /// <summary>
    /// OaksBelow and BlossomsBelow are both 0.94 here, which leaves the band between them empty.
    /// </summary>
    public static readonly MeadowStyle Forest = new()
    {
        Ground = "course_forest", Worn = true, Tuft = "tuft_forest", TallGrass = 1.25f, Flowers = 0.04,
        Leaves = "leaves_forest", Clearings = 0.24f, Clearing = 0.62f,
        Spacing = 3f, SpacingGrowth = 0.03f, Tries = 40f, TreeSize = 1.3f,
        OakHeight = 0.85f, OakCrown = 1.3f, CloseWoods = 3.5f, DeepWoods = 9f,
        OaksBelow = 0.94f, BlossomsBelow = 0.94f,
        Logs = 0.12f, Stumps = 0.1f, Ferns = 0.22f, FernSize = 1.15f, Mushrooms = 0.12f,
        Outcrops = 0.01f, Piles = 0.012f,
        RestSpots = 0.01f, RestGroups = ["campfire", "picnic", "bench+bin", "picnic+bin"],
    };

    /// <summary>
    /// OaksBelow and BlossomsBelow are both 0, so this preset leaves neither band for oaks or
    /// blossom oaks.
    /// </summary>
    public static readonly MeadowStyle Mountain = new()
    {
        Ground = "course_alpine", Cliff = "cliff", CliffSlope = 0.9f, Tuft = "tuft_alpine", Flowers = 0.03,
        Grass = 0.7f, OaksBelow = 0f, BlossomsBelow = 0f, Clearings = 0.56f, Clearing = 0.7f, Spacing = 3.4f,
        Bushes = 0.15, Moss = 0.6f, Boulders = 0.12f,
        Logs = 0.03f, Stumps = 0.05f, Ferns = 0.03f, Mushrooms = 0.01f, Outcrops = 0.06f, Piles = 0.08f,
    };

    /// <summary>
    /// Cave is the base for DarkCave, IceCave and ThunderCave, so changing it also changes those
    /// three.
    /// </summary>
    public static readonly MeadowStyle Cave = new()
    {
        Ground = "course_cave", Cliff = "cliff_cave", CliffSlope = 0.6f, Woods = false, Grass = 0f, Bushes = 0d,
        Rock = "stone_cave", Moss = 0f, Boulders = 0.2f, Spires = 0.3f, Crystals = 0.05f, Reeds = false,
        Masonry = "stone_cave", Outcrops = 0.025f, Piles = 0.1f,
    };

    /// <summary>
    /// A with-copy of Cave that only swaps the ground brick; every other Cave setting, including
    /// Woods = false and Grass = 0, carries over unchanged.
    /// </summary>
    public static readonly MeadowStyle DarkCave = Cave with { Ground = "course_cave_dark" };

    public static readonly MeadowStyle Coast = new()
    {
        Cliff = "cliff_coast", CliffSlope = 1f, Tuft = "tuft_dune", Flowers = 0.05, Grass = 0.8f, Reeds = false,
        OaksBelow = 0.2f, BlossomsBelow = 0.2f, Clearings = 0.6f, Spacing = 3.4f,
        Bushes = 0.3, Moss = 0.3f, Boulders = 0.08f,
        Logs = 0.04f, LogBark = "deadwood", Stumps = 0.01f, Outcrops = 0.04f, Piles = 0.06f,
    };

    public static readonly MeadowStyle Beach = new()
    {
        Ground = "course_beach", Cliff = "cliff_coast", CliffSlope = 1f, Tuft = "tuft_dune", Flowers = 0d,
        Grass = 0.35f, Reeds = false, OaksBelow = 0f, BlossomsBelow = 0f, Clearings = 0.72f, Clearing = 0.8f,
        Spacing = 4f, Bushes = 0d, Moss = 0f, Boulders = 0.1f,
        Logs = 0.05f, LogBark = "deadwood", Outcrops = 0.015f, Piles = 0.04f,
        RestSpots = 0.015f,
        RestGroups =
        [
            "umbrella+deckchair+deckchair", "umbrella+deckchair", "surfboards", "rowboat", "lifebuoy",
            "umbrella+surfboards",
        ],
    };

    /// <summary>
    /// A with-copy of Cave: the ice bricks replace the cave ones, Boulders drops from 0.2 to 0.15,
    /// and Spires, Crystals and Woods = false stay as Cave set them.
    /// </summary>
    public static readonly MeadowStyle IceCave = Cave with
    {
        Ground = "course_ice", Cliff = "cliff_ice", Rock = "stone_ice", Boulders = 0.15f,
        Crystal = "crystal_ice", Light = "afefff", Masonry = "stone_ice",
    };

    /// <summary>
    /// Glows = Glow.Rocks together with Crystal = "ember" is the glowing-decor setup here; Tower
    /// sets Glow.Candles, and other presets keep the enum default.
    /// </summary>
    public static readonly MeadowStyle Volcano = new()
    {
        Ground = "course_ash", Cliff = "cliff_basalt", CliffSlope = 0.8f, Woods = false, Tuft = "tuft_dry",
        Grass = 0.12f, Flowers = 0d, Bushes = 0d, Reeds = false, Rock = "stone_basalt", Moss = 0f,
        Boulders = 0.2f, Spires = 0.08f, Crystals = 0.04f, Glows = Glow.Rocks, Crystal = "ember", Light = "ff8f3f",
        Masonry = "stone_basalt", Falls = "fall_ash", FallDensity = 1.2f, Outcrops = 0.03f, Piles = 0.08f,
    };

    /// <summary>
    /// A with-copy of Volcano: only the ground brick and the grass change, so the glowing embers,
    /// ash falls and basalt cliffs carry over.
    /// </summary>
    public static readonly MeadowStyle LavaFlats = Volcano with { Ground = "course_lava", Grass = 0f };

    /// <summary>
    /// A with-copy of Volcano with a steeper cliff scale (0.6 instead of 0.8), more spires (0.3
    /// instead of 0.08) and more embers (0.08 instead of 0.04).
    /// </summary>
    public static readonly MeadowStyle MagmaCave = Volcano with
    {
        CliffSlope = 0.6f, Grass = 0f, Spires = 0.3f, Crystals = 0.08f,
    };

    public static readonly MeadowStyle Tower = new()
    {
        Ground = "course_ruin", Cliff = "cliff_ruin", CliffSlope = 0.5f, Woods = false, Grass = 0f, Bushes = 0d,
        Moss = 0f, Boulders = 0f, Reeds = false, Graves = 0.3f, Crystals = 0.08f, Glows = Glow.Candles,
        Crystal = "candle", Light = "ffbf5f", GlowSize = 0.6f,
    };

    public static readonly MeadowStyle Town = new()
    {
        Ground = "course_town", Grass = 0.5f, Flowers = 0.3, Posts = 0.12f, Light = "ffcf7f",
    };

    /// <summary>
    /// A with-copy of Town that adds ruin cliffs at a low size of 0.45 chunks; Posts and Light come
    /// from Town.
    /// </summary>
    public static readonly MeadowStyle WalledTown = Town with { Cliff = "cliff_ruin", CliffSlope = 0.45f };

    public static readonly MeadowStyle Plant = new()
    {
        Ground = "course_plant", Cliff = "cliff_plant", CliffSlope = 0.5f, Woods = false, Grass = 0f,
        Flowers = 0d, Bushes = 0d, Moss = 0f, Boulders = 0f, Reeds = false, Crystals = 0.06f,
        Crystal = "crystal_volt", Light = "ffe75f", GlowSize = 0.6f, Masonry = "shed_wall",
    };

    /// <summary>
    /// A with-copy of Cave that borrows the power plant's volt crystal, light colour and shed wall,
    /// and raises Crystals from 0.05 to 0.06.
    /// </summary>
    public static readonly MeadowStyle ThunderCave = Cave with
    {
        Ground = "course_thunder", Cliff = "cliff_thunder", Rock = "stone_thunder", Crystals = 0.06f,
        Crystal = "crystal_volt", Light = "ffe75f", Masonry = "shed_wall",
    };

    /// <summary>Rest spots per chunk (0–1); each draws one of <see cref="RestGroups"/>,
    /// its items joined by "+".</summary>
    public float RestSpots { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so presets that set no rest groups leave it
    /// empty; a preset with RestSpots above zero should also list groups here.
    /// </summary>
    public string[] RestGroups { get; init; } = [];

    /// <summary>Fallen logs, per chunk.</summary>
    public float Logs { get; init; }

    /// <summary>Cut trunk tops, per chunk.</summary>
    public float Stumps { get; init; }

    /// <summary>Fern-frond clusters, per chunk.</summary>
    public float Ferns { get; init; }

    /// <summary>Mushroom toadstools and shelf-conks, per chunk.</summary>
    public float Mushrooms { get; init; }

    /// <summary>
    /// A density per chunk that defaults to 0 and is set by most of the outdoor and cave presets.
    /// </summary>
    public float Outcrops { get; init; }

    /// <summary>A boulder jumbled onto, beside or under a building's supports (0–1).</summary>
    public float Piles { get; init; }

    /// <summary>The fallen logs' bark brick.</summary>
    public string? LogBark { get; init; }

    /// <summary>Fern-frond size.</summary>
    public float FernSize { get; init; } = 1f;

    /// <summary>The region whose building kit is drawn.</summary>
    public string? Region { get; init; } = "kanto";

    /// <summary>The buildings' recolour.</summary>
    public string? Buildings { get; init; } = "kanto";

    /// <summary>
    /// Off by default; the fir settings that follow default to 0 snow and the "leaves_fir" brick.
    /// </summary>
    public bool Firs { get; init; }

    public float FirSnow { get; init; }

    public string? FirLeaves { get; init; } = "leaves_fir";

    /// <summary>Honey balls under a chunk's firs, drop heights 0–1.</summary>
    public float HoneyBelow { get; init; }

    /// <summary>Column clusters, tier heights 0–1.</summary>
    public float Columns { get; init; }

    /// <summary>The columns' brick.</summary>
    public string? ColumnStone { get; init; } = "pillar_stone";

    /// <summary>Broken stone clusters among the columns (0–1).</summary>
    public double Broken { get; init; }

    /// <summary>Bookcase and desk clusters.</summary>
    public string? Furniture { get; init; }

    /// <summary>Mine-rail track.</summary>
    public bool Rails { get; init; }

    /// <summary>Minecart tracks with stops.</summary>
    public bool Tram { get; init; }

    /// <summary>Minecarts.</summary>
    public bool Carts { get; init; }

    /// <summary>Conveyor belts, per chunk.</summary>
    public float Conveyors { get; init; }

    /// <summary>Hall-wall panels.</summary>
    public string? HouseWalls { get; init; } = "timber";

    /// <summary>House-side roof.</summary>
    public string? HouseRoof { get; init; }
}
