using System.Text.Json.Nodes;
using System.Text.Json;

namespace TorsaTec.Design.Skins;

// The edits the skin-editor tools make to a Pokémon's JSON entry, as plain
// functions. Everyone's skin is the entry's own recipe and effects; a racer,
// a variant or the shiny look keeps only the tweak it makes, so a save writes
// back just what changed.
public static class SkinEdits
{
    // The Pokémon's own recipe, or the shiny recipe when it has none.
    public static JsonObject BaseRecipe(JsonObject entry) =>
        entry["recipe"] is JsonObject own ? own.DeepClone().AsObject()
                                          : new JsonObject { ["kind"] = "shiny" };

    // Its stored flavour effects, or none.
    public static JsonArray BaseEffects(JsonObject entry) =>
        entry["effects"] is JsonArray own ? own.DeepClone().AsArray() : [];

    // The tweak the Pokémon wears for `t` (a racer's or variant's index patch,
    // or its shiny look), or null when it wears its own skin.
    public static JsonObject? Patch(JsonObject entry, SkinTarget t) => t.Kind switch
    {
        "racer" => entry["racers"]?[t.Id] is JsonObject p ? p.DeepClone().AsObject() : [],
        "variant" => Variants(entry).FirstOrDefault(v => (string?)v["key"] == t.Id)?.DeepClone().AsObject()
                     ?? new JsonObject { ["key"] = t.Id },
        "shiny" => entry["shiny"] switch
        {
            JsonObject so => so.DeepClone().AsObject(),
            // `false`: it shows its base skin, with no tweak.
            JsonValue flag when flag.TryGetValue(out bool b) && !b => [],
            // `true` or absent: the gate's default look.
            _ => Skin.DefaultShinyLook(),
        },
        _ => null,
    };

    // The recipe and effects the Pokémon wears for `who` (own, or a variant's /
    // racer's index patch where it has one).
    public static (JsonObject recipe, JsonArray effects) Shown(JsonObject entry, SkinTarget t)
    {
        JsonObject? p = Patch(entry, t);
        if (p == null) return (BaseRecipe(entry), BaseEffects(entry));
        // The patch is laid over the entry first so a base recipe or effects the tweak leaves out
        // still show through.
        JsonObject shown = Skin.Apply(entry, p);
        return (BaseRecipe(shown), BaseEffects(shown));
    }

    // The Pokémon's entry with `recipe` and `effects` written back for `who`: as
    // its own when it wears its own skin, or as only what its variant / racer /
    // shiny tweak differs by.
    public static JsonObject With(JsonObject entry, SkinTarget t, JsonObject recipe, JsonArray effects)
    {
        // Works on a copy, so the caller's entry is never changed.
        JsonObject e = entry.DeepClone().AsObject();
        if (t.IsEveryone)
        {
            e["recipe"] = recipe.DeepClone();
            // An empty list is only written when the entry already had an effects field, so an
            // entry without effects does not gain an empty one.
            if (effects.Count > 0 || e["effects"] != null) e["effects"] = effects.DeepClone();
            return e;
        }

        // Patch returns a fresh copy, so removing keys from it leaves the entry untouched; an
        // unknown kind gives null here.
        JsonObject p = Patch(entry, t);
        JsonObject? patchRecipe = p["recipe"] as JsonObject;
        // These three keys are rebuilt below from the new recipe and effects; when nothing differs
        // they stay out of the tweak.
        foreach (string k in new[] { "recipe", "effects", "moreEffects" }) p.Remove(k);

        // Whatever of the recipe now differs from the base, in the order the
        // tweak already kept its keys.
        JsonObject? diff = SkinPatch.Diff(BaseRecipe(entry), recipe);
        if (diff != null)
        {
            JsonObject draft = [];
            // Keys the tweak already had come first in their old order, then new ones; a key that
            // no longer differs from the base drops out.
            foreach (string k in (patchRecipe?.Select(pair => pair.Key) ?? [])
                     .Concat(diff.Select(p => p.Key)).Distinct().ToList())
                if (diff.ContainsKey(k)) draft[k] = diff[k]?.DeepClone();
            p["recipe"] = draft;
        }

        // The effects' change from the base list, when there is one.
        JsonArray baseEffects = BaseEffects(entry);
        if (!SkinPatch.Same(baseEffects, effects))
        {
            // What it shows beyond the base list on top are its own; what it
            // shows instead is its own list in full.
            bool addsOnBase = effects.Count > baseEffects.Count
                && baseEffects.Select((x, i) => SkinPatch.Same(x, effects[i])).All(x => x);
            // Example: base [A, B], shown [A, B, C] gives moreEffects [C]; shown [B, C] or [A]
            // stores the whole list as effects.
            if (addsOnBase)
                p["moreEffects"] = new JsonArray(effects.Skip(baseEffects.Count).Select(x => x?.DeepClone()).ToArray());
            else p["effects"] = effects.DeepClone();
        }

        switch (t.Kind)
        {
            case "racer":
                JsonObject racers = e["racers"] as JsonObject ?? [];
                // An empty tweak means the racer wears its own skin, so its index entry is dropped
                // rather than stored empty.
                if (p.Count == 0) racers.Remove(t.Id); else racers[t.Id] = p;
                if (racers.Count == 0) e.Remove("racers"); else e["racers"] = racers;
                break;
            case "variant":
                JsonArray variants = e["variants"] as JsonArray ?? [];
                int at = -1;
                // Only the first variant with the key is replaced; if none has it, the tweak is
                // appended.
                for (int i = 0; i < variants.Count && at < 0; i++) if ((string?)variants[i]?["key"] == t.Id) at = i;
                // An emptied variant tweak still keeps its key, so it stays in the list.
                if (at < 0) variants.Add(p); else variants[at] = p;
                e["variants"] = variants;
                break;
            case "shiny":
                // The gate look *is* the default when nothing differs.
                if (SkinPatch.Same(p, Skin.DefaultShinyLook())) e.Remove("shiny"); else e["shiny"] = p;
                break;
        }
        return e;
    }

    // The rare picks, in the order the JSON keeps them; entries that aren't
    // objects are skipped.
    public static IEnumerable<JsonObject> Variants(JsonObject entry) =>
        (entry["variants"] as JsonArray ?? []).OfType<JsonObject>();

    // Joins the rare picks under a key nobody is using yet, with a small chance
    // and a hue shift.
    public static JsonObject AddVariant(JsonObject entry, out string key)
    {
        var taken = Variants(entry).Select(v => (string?)v["key"]).ToHashSet();
        // Takes the lowest free number: with variant-1 and variant-3 taken, the new key is
        // variant-2.
        int n = 1; while (taken.Contains($"variant-{n}")) n++;
        key = $"variant-{n}";
        JsonObject e = entry.DeepClone().AsObject();
        JsonArray vs = e["variants"] as JsonArray ?? [];
        vs.Add(new JsonObject
        {
            ["key"] = key, ["name"] = $"Rare {n}", ["chance"] = 0.05,
            ["recipe"] = new JsonObject { ["hueShift"] = 60 },
        });
        e["variants"] = vs;
        return e;
    }

    /// <summary>
    /// Changes every variant with the key; an unknown key returns an unchanged copy.
    /// </summary>
    public static JsonObject SetVariant(JsonObject entry, string key, string? name = null, double? chance = null)
    {
        JsonObject e = entry.DeepClone().AsObject();
        foreach (JsonObject v in Variants(e).Where(v => (string?)v["key"] == key))
        {
            if (name != null) v["name"] = name;
            // The chance is held to 0 through 1 and four decimals: 1.23456 becomes 1, 0.123456
            // becomes 0.1235.
            if (chance.HasValue) v["chance"] = Math.Round(Math.Clamp(chance.Value, 0, 1), 4);
        }
        return e;
    }

    public static JsonObject RemoveVariant(JsonObject entry, string key)
    {
        JsonObject e = entry.DeepClone().AsObject();
        if (e["variants"] is not JsonArray vs) return e;
        // Walks backwards so RemoveAt does not shift entries still to be checked; all matches go.
        for (int i = vs.Count - 1; i >= 0; i--) if ((string?)vs[i]?["key"] == key) vs.RemoveAt(i);
        if (vs.Count == 0) e.Remove("variants");
        return e;
    }

    // A choosy racer given back its default skin: its index entry out, the whole
    // `racers` field with it when nothing chooses any more.
    public static JsonObject RemoveRacer(JsonObject entry, int dex)
    {
        JsonObject e = entry.DeepClone().AsObject();
        if (e["racers"] is not JsonObject racers) return e;
        // Invariant digits match how racer indexes are written as keys.
        racers.Remove(dex.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (racers.Count == 0) e.Remove("racers");
        return e;
    }

    // How `shiny` reads and is written back: `false` when the Pokémon shows its
    // base skin instead; absent or `true` when it wears a skin, its own as an
    // object.
    public static bool ShinySame(JsonObject entry) =>
        entry["shiny"] is JsonValue flag && flag.TryGetValue(out bool b) && !b;
    /// <summary>
    /// A shiny object equal to the default look counts as not its own.
    /// </summary>
    public static bool ShinyOwn(JsonObject entry) =>
        entry["shiny"] is JsonObject so && !SkinPatch.Same(so, Skin.DefaultShinyLook());

    public static JsonObject SetShinySame(JsonObject entry, bool same)
    {
        JsonObject e = entry.DeepClone().AsObject();
        // Not same removes the field, which falls back to the default look rather than to a stored
        // object.
        if (same) e["shiny"] = false; else e.Remove("shiny");
        return e;
    }

    // What a patch *is* in words.
    public static string Describe(JsonObject patch)
    {
        List<string> parts = [];
        if (patch["recipe"] is JsonObject r)
        {
            int edits = 0;
            foreach (var (k, v) in r)
                switch (k)
                {
                    case "keep":
                        // keep may be one pick or a list of picks; both are named.
                        parts.Add("keeps " + string.Join(", ", (v as JsonArray)?.Select(x => PickName((string?)x))
                                                              ?? [PickName((string?)v)]));
                        break;
                    case "tune":
                        parts.Add("tunes " + string.Join(", ", (v as JsonObject)?.Select(x => PickName(x.Key)) ?? []));
                        break;
                    case "hueShift": parts.Add($"hue turned {v}°"); break;
                    case "from":
                        parts.Add((string?)v == "shiny" ? "from its shiny colours" : "from its own colours");
                        break;
                    case "strength": parts.Add("softer on some pictures"); break;
                    default: edits++; break;
                }
            // Keys with no wording of their own are only counted.
            if (edits > 0) parts.Add(edits == 1 ? "1 recipe change" : $"{edits} recipe changes");
        }
        if (patch["effects"] is JsonArray effects)
            parts.Add(effects.Count == 0 ? "no effects" : "its own effects");
        if (patch["moreEffects"] is JsonArray more)
            parts.Add(more.Count == 1 ? "1 more effect" : $"{more.Count} more effects");
        // Parts are kept in recipe key order, then effects, then more effects.
        return parts.Count == 0 ? "no changes yet" : string.Join(" · ", parts);
    }

    // The words for the stable keys a recipe picks by.
    internal static string PickName(string? pick) => pick switch
    {
        "lines" => "outlines",
        "biggest" => "biggest part",
        "second" => "2nd part",
        "third" => "3rd part",
        null => "",
        _ => pick,
    };
}
