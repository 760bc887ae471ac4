/*
 * Maps a fixed set of material names to procedural texture builders and builds each texture
 * lazily, caching the result. Get looks in the cache first, falls back to the builder table on a
 * miss, stores what it builds and hands back that same instance on every later call for the name.
 */
using TorsaTec.Art.Imaging;
using TorsaTec.Art.Textures;

namespace TorsaTec.Art.Materials;

/// <summary>A pixmap keyed by material name, for agents to reference without weaving their own
/// codec. Procedural surface/nature textures, built on first request and cached; pass the result
/// anywhere a <see cref="Pixmap"/> goes.</summary>
public static class KitTextures
{
    /// <summary>
    /// Names are matched case-sensitively with the default comparer, so "Stone" misses. A repeated
    /// name in this indexer initializer would silently replace the earlier entry instead of
    /// throwing.
    /// </summary>
    static readonly Dictionary<string, Func<Pixmap>> Makers = new()
    {
        ["leaf"] = () => PlantTextures.ClumpAtlas(1, 32, 4, 16),
        ["bark"] = () => PlantTextures.Bark(2, 16, 32),
        ["needles"] = () => PlantTextures.Needles(12, 24, 24),
        ["tuft"] = () => PlantTextures.TuftAtlas(21, 3),
        ["leafy"] = () => PlantTextures.LeafyAtlas(23, 3),
        ["blades"] = () => PlantTextures.BladesAtlas(27, 3),
        ["flower"] = () => PlantTextures.FlowerAtlas(51, 3),
        ["stone"] = () => SurfaceTextures.Stone(31, 24, 24),
        ["wood"] = () => SurfaceTextures.Wood(61, 24, 24),
        ["grass"] = () => SurfaceTextures.Grass(10, 48),
        ["dirt"] = () => SurfaceTextures.Dirt(71, 48, 48),
        ["berry"] = () => PlantTextures.BerryAtlas(69, 32, 4),
        ["ripple"] = () => SurfaceTextures.Ripple(44, 32),
        ["reed"] = () => PlantTextures.ReedAtlas(81, 3),
        ["strata"] = () => SurfaceTextures.Strata(41, 24, 24),
        ["sand"] = () => SurfaceTextures.Sand(43, 24, 24),
        ["plate"] = () => SurfaceTextures.Plate(45, 48, 48),
        ["cobble"] = () => SurfaceTextures.Cobble(46, 48, 48),
        ["shingles"] = () => BuildingTextures.Shingles(81, 24, 24),
        ["plaster"] = () => BuildingTextures.Plaster(82, 24, 24),
        ["brick"] = () => BuildingTextures.Brick(83, 24, 24),
        ["pane"] = () => BuildingTextures.Pane(12, 16),
        ["door"] = () => BuildingTextures.Door(12, 24),
        ["stripes"] = () => BuildingTextures.Stripes(24, 8, 4),
        ["scallops"] = () => BuildingTextures.Scallops(85, 24, 24),
        ["ribs"] = () => BuildingTextures.Ribs(86, 24, 24),
        ["planks"] = () => BuildingTextures.Planks(88, 24, 24),
        ["boards"] = () => BuildingTextures.Boards(89, 24, 24),
        ["siding"] = () => BuildingTextures.Siding(90, 24, 24),
        ["mesh"] = () => BuildingTextures.Mesh(12, 12),
        ["ashlar"] = () => BuildingTextures.Ashlar(87, 24, 24),
        ["asphalt"] = () => SurfaceTextures.Asphalt(66, 24, 24),
        ["slabs"] = () => PavingTextures.Slabs(51, 48),
        ["flags"] = () => PavingTextures.Flags(53, 48, 5),
        ["puff"] = () => EffectTextures.Puff(61, 16),
    };

    /// <summary>
    /// Filled only by Get, under a lock on this dictionary itself.
    /// </summary>
    static readonly Dictionary<string, Pixmap> Made = new();

    /// <summary>
    /// Lists every name Get accepts, whether or not its texture has been built yet.
    /// </summary>
    public static IEnumerable<string> Keys => Makers.Keys;

    public static Pixmap Get(string key)
    {
        // Lookup, build and store share one lock, so each builder runs at most once even under
        // concurrent calls. A slow build also stalls callers asking for other names.
        lock (Made)
        {
            if (!Made.TryGetValue(key, out var pm))
            {
                // An unknown name throws here. A null name makes TryGetValue throw
                // ArgumentNullException.
                if (!Makers.TryGetValue(key, out var make))
                    throw new KeyNotFoundException($"art kit: no texture '{key}'");
                // If the builder throws, nothing is cached and the next call retries it.
                Made[key] = pm = make();
            }
            return pm;
        }
    }
}
