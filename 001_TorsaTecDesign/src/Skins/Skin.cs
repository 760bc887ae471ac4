using System.Text.Json.Nodes;

namespace TorsaTec.Design.Skins;

// A look a racer can wear. `Source` is the JSON the skin came from, so a
// worn look is just this object with a piece replaced; `File` is where it
// came from.
public sealed record Skin(
    // identity, pick
    string Key, string Name, int[] Line,
    // look: recipe, effects, unlock, blurb
    SkinRecipe Recipe, SkinEffect[] Effects, SkinUnlock Unlock,
    string Blurb,
    // shelf order
    int Show)
{
    //   "rare-shiny": the look a shiny spark lands in
    //   "special"   : a look set apart from the sparks
    public static readonly string[] Slots = [RareShinySlot, SpecialSlot];
    public const string RareShinySlot = "rare-shiny", SpecialSlot = "special";

    //   "racers": dex -> a patch laid on the skin for that racer
    //   "shinyLook": what a shiny spark in this skin looks like
    //   "variants": [{key,chance,name,patch}], rolled by chance
    public JsonObject Source                              { get; init; }
    public IReadOnlyDictionary<string, SkinRamp> Palettes { get; init; }
    public IReadOnlyDictionary<int, JsonObject> Racers    { get; init; } = new Dictionary<int, JsonObject>();
    public IReadOnlyList<SkinVariant> Variants            { get; init; } = Array.Empty<SkinVariant>();
    public JsonObject ShinyLook                           { get; init; }
    // is there a paint on disk for this look?
    public bool Ready { get; init; } = true;
    // which slot the look sits in: `rare-shiny` or `special`
    public string Slot { get; init; }
    // reading order in a slot
    public int Tier { get; init; }
    // where the skin came from
    public string File { get; init; } = "game/content/pokemon/skins.json";
    // a shiny look that takes its recipe from "shiny"
    public static JsonObject DefaultShinyLook() => new()
        { ["recipe"] = new JsonObject { ["from"] = "shiny" } };

    // does this skin fit a racer? An empty `Line` fits every dex
    public bool Fits(int dex) => Line.Length == 0 || Line.Contains(dex);

    // what this look comes out to on a racer, with a variant and, if shiny,
    // a shiny look laid on it. Each result is kept per key (`+variant`,
    // `#dex`, `*` for shiny), so the same request hands back the same skin.
    public Skin Wear(int dex, bool shiny = false, string variant = null)
    {
        var v = variant is null ? null : Variants.FirstOrDefault(x => x.Key == variant);
        var racer = Racers.TryGetValue(dex, out var r) ? r : null;
        // With shiny set, a variant's "shiny" entry decides the look: an object is used as is, any
        // plain value (such as false) turns the shiny look off, and a missing entry falls back to
        // the skin's own ShinyLook.
        var look  = shiny ? v?.Patch["shiny"] switch
        {
            JsonObject o => o,
            JsonValue => null,
            _ => ShinyLook,
        } : null;
        // Nothing to lay on, or no JSON to build from, so the skin itself is the worn look and
        // nothing is cached.
        if (Source is null || (v is null && racer is null && look is null)) return this;

        // For example, key "ember", variant "dusk", dex 25 and shiny give "ember+dusk#25*".
        var key = Key
            + (v is not null ? "+" + v.Key : "")
            + (racer is not null ? "#" + dex : "")
            + (look is not null ? "*" : "");
        // The cache is shared by every caller of this skin, so lookup and insert happen under one
        // lock.
        lock (_worn)
        {
            if (_worn.TryGetValue(key, out var w)) return w;

            var worn = Source.DeepClone().AsObject();
            // Order matters: the variant goes first, then the racer patch, then the shiny look, so
            // a later patch overrides an earlier one where they touch the same recipe or effects.
            foreach (var patch in new JsonObject[] { v?.Patch, racer, look })
                if (patch is not null) worn = Apply(worn, patch);

            var skin = SkinBook.Read(worn, Palettes) with
                { Key = key, ShinyLook = null, File = File };
            _worn[key] = skin;
            return skin;
        }
    }

    readonly Dictionary<string, Skin> _worn = [];

    // A skin with a patch laid on it: `racers`, `variants` and `shiny` are
    // dropped, the patch's `recipe` is merged in, its `effects` replace the
    // skin's and its `moreEffects` are appended.
    public static JsonObject Apply(JsonObject skin, JsonObject patch)
    {
        var look = skin.DeepClone().AsObject();
        foreach (var k in new[] { "racers", "variants", "shiny" }) look.Remove(k);
        if (patch["recipe"] is { } recipe)
            look["recipe"] = SkinPatch.Merge(look["recipe"], recipe);
        if (patch["effects"] is { } fx)
            look["effects"] = fx.DeepClone();
        if (patch["moreEffects"] is JsonArray more)
        {
            // When the skin has no effects array, a new one is started so moreEffects still land.
            var all = look["effects"] as JsonArray ?? [];
            foreach (var e in more) all.Add(e is null ? null : e.DeepClone());
            look["effects"] = all;
        }
        return look;
    }

    // Roll a variant: the first whose running chance total passes `u`, or none.
    public SkinVariant Roll(double u)
    {
        double acc = 0;
        foreach (var v in Variants)
        {
            acc += v.Chance;
            // Chances of 0.2 and 0.3 give the first variant for u below 0.2, the second for u from
            // 0.2 up to 0.5, and none above that.
            if (u < acc) return v;
        }
        return null;
    }
}
