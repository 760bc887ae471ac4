/*
 * Lists the recipe kinds and ambient effect kinds a skin can use, gives each recipe kind its
 * editable fields in reading order, and builds a starting recipe as a JSON object. The string keys
 * of Kinds are the values that Fields and Start switch on. Start also carries the palettes and
 * outline over from an earlier recipe. For "gradient" it nests one fresh "ramps" recipe and one
 * fresh "theme" recipe. Every call returns a new object that the caller owns.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace TorsaTec.Design.Skins;

/// <summary>How a skin is built, and the one file format for it: the <c>pd-skin</c> JSON the game reads.</summary>
public static class SkinRecipeSpec
{
    /// <summary>
    /// The keys here match the switch arms in Fields and Start. "shiny" has no arm in Fields, so it
    /// falls to the default and gets an empty field list. In Start, "shiny" and any unrecognised
    /// kind both fall to the last arm, which gives just {"kind":"shiny"}.
    /// </summary>
    public static readonly SkinKind[] Kinds =
    {
        new("parts", "Hand-made", "Each part of the line gets its own colour or palette. For a skin made for one line."),
        new("ramps", "Palettes", "Every part walks a palette from its darkest shade to its lightest: the biggest part the first palette, the next part the second, or by hue."),
        new("theme", "Theme", "Every hue leans toward one, so the parts stay apart but share a mood."),
        new("levels", "Few colours", "A few colours picked by lightness, like the Game Boy."),
        new("metal", "Metal", "Every colour turns to one metal palette by its lightness."),
        new("gradient", "Top and bottom", "Two recipes, one for the top of the body and one for the bottom, dithered between."),
        new("shiny", "Shiny", "The shiny colours, as drawn."),
    };

    /// <summary>The ambient skin effects.</summary>
    public static readonly SkinEffectKind[] EffectKinds =
    {
        new("cycle", "Flowing colours", "Colours flow through the parts named, like running lava.", NamesParts: true, ShiftsParts: true, WantsSizeNormalising: true),
        new("aurora", "Northern lights", "Bands of colour drift across the parts named.", NamesParts: true, TravelsFurther: true),
        new("holo", "Rainbow sheen", "A rainbow shine runs across the body."),
        new("sheen", "Shine", "A shine sweeps across the body now and then.", WantsBody: true),
        new("shimmer", "Heat haze", "Rows of the sprite waver like air over a fire."),
        new("ghost", "Ghostly flicker", "The body fades in and out in a dither. Off on the Reduced setting."),
        new("glitch", "Glitch", "Rows tear sideways now and then. Off on the Reduced setting."),
        new("embers", "Embers", "Embers rise from the parts named.", NamesParts: true, WantsBody: true),
        new("wisps", "Wisps", "Ghost fire flickers up from the small bright parts.", WantsBody: true),
        new("sparks", "Sparks", "Sparks jump from the parts named.", NamesParts: true, WantsBody: true),
        new("stars", "Stars", "Stars twinkle on the parts named (the whole body when none are).", NamesParts: true, WantsBody: true),
        new("bubbles", "Bubbles", "Bubbles drift up from the body.", WantsBody: true),
        new("petals", "Petals", "Petals drift past."),
        new("hearts", "Hearts", "Hearts float up."),
        new("confetti", "Confetti", "Confetti falls past."),
        new("snow", "Snow", "Snow falls past.", WantsBody: true),
        new("aura", "Aura", "A ring pulses round the body.", WantsBody: true),
        new("leaves", "Leaves", "Leaves drift down past it (from the parts named, when it names some).", NamesParts: true, WantsBody: true),
        new("notes", "Music notes", "Notes float up from the parts named.", NamesParts: true, WantsBody: true),
        new("drops", "Drops", "Water drops flick off the parts named and fall.", NamesParts: true, WantsBody: true),
        new("motes", "Motes", "Small lights float slowly up off the parts named, blinking.", NamesParts: true, WantsBody: true),
        new("flames", "Flames", "Little flames lick up from the parts named.", NamesParts: true, WantsBody: true),
        new("shards", "Shards", "Crystal shards glint and fly off the parts named.", NamesParts: true, WantsBody: true),
        new("feathers", "Feathers", "Feathers drift down past it.", WantsBody: true),
        new("smoke", "Smoke", "Puffs of smoke rise off the parts named, growing and breaking up.", NamesParts: true, WantsBody: true),
        new("stamps", "Own pixel art", "Small pixel pictures of its own (\"pixels\" and \"colours\" in the JSON), moving as \"motion\" says: rise, fall, drift, pop or float.", NamesParts: true, WantsBody: true),
    };

    /// <summary>
    /// This is a linear search using ordinal string equality, so "Cycle" does not match "cycle".
    /// When no entry's key matches, FirstOrDefault gives the type's default.
    /// </summary>
    public static SkinEffectKind? EffectKind(string key) =>
        EffectKinds.FirstOrDefault(k => k.Key == key);

    /// <summary>
    /// One instance is shared by the ramps, theme and metal field lists, so changing it here
    /// changes all three.
    /// </summary>
    private static readonly SkinField Line = new("line", "Outline", SkinFieldType.OptionalColour,
        "The outline's colour. Off keeps the outline as drawn.");
    /// <summary>
    /// Only the ramps and theme lists include this field. Metal takes the outline colour but not
    /// the lift.
    /// </summary>
    private static readonly SkinField LineLift = new("lineLift", "Outline lift", SkinFieldType.Number,
        "How much of each outline pixel's own lightness shows over the outline colour. Lower keeps outlines darker.", 0, 1, 0.01, 0.5);
    /// <summary>
    /// The ramps, theme, levels and metal lists share this field. The parts and gradient lists
    /// don't offer it.
    /// </summary>
    private static readonly SkinField Backdrop = new("paintBackdrop", "Paint portrait backdrops", SkinFieldType.Toggle,
        "Recolour the portrait's backdrop too, not just the racer.");

    /// <summary>The fields a kind lets you set, in the order a person would read them.</summary>
    public static IReadOnlyList<SkinField> Fields(string kind) => kind switch
    {
        "parts" => new SkinField[]
        {
            new("parts", "Parts", SkinFieldType.PartOverrides, "Each part keeps its colours, takes one new colour (its shades keep their place), or walks a palette."),
        },
        "ramps" => new SkinField[]
        {
            new("ramps", "Palettes", SkinFieldType.Ramps, "The biggest colour part takes the first palette, the next part the second, and so on."),
            new("byHue", "By hue", SkinFieldType.HueBands, "Parts whose colour falls in a hue band take that band's palette instead, like leaves and petals."),
            new("accent", "Accents", SkinFieldType.OptionalRamp, "The palette for small bright parts: cheeks, eyes, flames."),
            new("neutral", "Whites and greys", SkinFieldType.OptionalRamp, "The palette for whites, greys and blacks inside the outline."),
            Line, LineLift, Backdrop,
        },
        "theme" => new SkinField[]
        {
            new("hue", "Hue", SkinFieldType.Number, "The hue every colour leans toward.", 0, 360, 1, 0),
            new("spread", "Spread", SkinFieldType.Number, "How much of each colour's own hue it keeps, so parts stay apart.", 0, 1, 0.01, 0.25),
            new("pivot", "Pivot hue", SkinFieldType.OptionalNumber, "The original hue that lands right on the theme's hue; the others spread round it.", 0, 360, 1, 0),
            new("chromaScale", "Colour strength", SkinFieldType.Number, "How strong the colours are, against the original.", 0, 1.5, 0.01, 0.7),
            new("chromaAdd", "Extra colour", SkinFieldType.Number, "Colour added to every shade, so pale ones still take the theme.", 0, 0.15, 0.005, 0),
            new("lightScale", "Lightness", SkinFieldType.Number, "How light the colours are, against the original.", 0, 1.5, 0.01, 1),
            new("lightLift", "Lift", SkinFieldType.Number, "Lightness added to every shade.", -0.3, 0.5, 0.01, 0),
            new("neutralScale", "Whites: lightness", SkinFieldType.Number, "How light whites and greys are, against the original.", 0, 1.5, 0.01, 1),
            new("neutralLift", "Whites: lift", SkinFieldType.Number, "Lightness added to whites and greys.", -0.3, 0.5, 0.01, 0),
            new("neutralChroma", "Whites: tint", SkinFieldType.Number, "How much of the theme's hue whites and greys take.", 0, 0.15, 0.005, 0.02),
            new("accent", "Accent", SkinFieldType.OptionalColour, "Small bright parts (cheeks, eyes, flames) glow in this colour."),
            Line, LineLift, Backdrop,
        },
        "levels" => new SkinField[]
        {
            new("levels", "Colours", SkinFieldType.Levels, "Dark to light. The outline takes the darkest."),
            new("cuts", "Cuts", SkinFieldType.Cuts, "The lightness where each next colour starts."),
            Backdrop,
        },
        "metal" => new SkinField[]
        {
            new("ramp", "Metal", SkinFieldType.SmoothSteps, "Dark to light. Each shade takes the step its lightness falls in."),
            new("gamma", "Contrast curve", SkinFieldType.Number, "Below 1 pushes shades to the light steps, above 1 to the dark ones.", 0.3, 2.0, 0.01, 1),
            Line, Backdrop,
        },
        "gradient" => new SkinField[]
        {
            new("top", "Top", SkinFieldType.Nested, "The recipe for the top of the body."),
            new("bottom", "Bottom", SkinFieldType.Nested, "The recipe for the bottom of the body."),
            new("span", "Blend", SkinFieldType.Span, "Where the top gives way to the bottom, down each frame's body (0 the top, 1 the foot).", 0, 1, 0.01, 0),
        },
        _ => Array.Empty<SkinField>(),
    };

    /// <summary>A recipe to start from: colours worth recolouring, kind by kind, not an empty file.</summary>
    /// <param name="from">A recipe to carry its palettes and outline over from, where the kind has a place for them.</param>
    public static JsonObject Start(string kind, JsonObject? from = null)
    {
        // Each arm builds a fresh object, so no two recipes share nodes. In the levels recipe, the
        // three cuts sit between four colours, one fewer cut than colours. Going by the cuts
        // field's own description, a lightness of 0.5 lies past 0.42 but before 0.62, so it would
        // take the second colour, "#306230". The gradient arm calls Start without `from`, so both
        // halves always begin with their default palettes, whatever recipe is being carried over.
        var recipe = kind switch
        {
            "parts" => new JsonObject { ["kind"] = "parts", ["parts"] = new JsonObject() },
            "ramps" => new JsonObject
            {
                ["kind"] = "ramps",
                ["ramps"] = new JsonArray(new JsonNode[] { Colours("#2a1a4a", "#5a3a8a", "#9a72d0", "#d8c4ff", "#fbf6ff") }),
                ["neutral"] = Colours("#3a3450", "#a8a0c8", "#ffffff"),
                ["line"] = "#1a1630",
            },
            "theme" => new JsonObject
            {
                ["kind"] = "theme", ["hue"] = 220, ["spread"] = 0.2, ["chromaScale"] = 0.6, ["chromaAdd"] = 0.02, ["lightScale"] = 0.9, ["lightLift"] = 0.05,
                ["line"] = "#10203a",
            },
            "levels" => new JsonObject
            {
                ["kind"] = "levels",
                ["levels"] = Colours("#0f380f", "#306230", "#8bac0f", "#9bbc0f"),
                ["cuts"] = new JsonArray(new JsonNode[] { 0.42, 0.62, 0.85 }),
            },
            "metal" => new JsonObject
            {
                ["kind"] = "metal", ["ramp"] = Colours("#4a4a52", "#7a7a86", "#a8a8b4", "#d0d0da", "#f4f4fa"), ["gamma"] = 1.0, ["line"] = "#202028",
            },
            "gradient" => new JsonObject
            {
                ["kind"] = "gradient", ["span"] = new JsonArray(new JsonNode[] { 0.35, 0.75 }),
                ["top"] = Start("ramps"), ["bottom"] = Start("theme"),
            },
            _ => new JsonObject { ["kind"] = "shiny" },
        };
        // The palettes and the outline carry over from the old recipe where the new kind has a place for them.
        if (from != null)
        {
            // Only the ramps palette list is carried over, and only when the old value is a JSON
            // array. In every other case the default palette stays. The old "neutral" palette is
            // never carried over.
            if (kind == "ramps" && from["ramps"] is JsonArray ramps)
            {
                // The node is cloned because a JsonNode can have only one parent, and attaching
                // the old recipe's array to this object as well would throw. The clone also keeps
                // later edits to the new recipe away from the old one.
                recipe["ramps"] = ramps.DeepClone();
            }
            // Only the kinds that have an outline take one over, and then only when the old recipe has one.
            if (kind is "ramps" or "theme" or "metal" && from["line"] is { } line)
            {
                // A missing "line", or one set to JSON null, reads as null here, so the new kind's
                // default outline stays. Any other node is copied over as it is, whether it is a
                // string or not. For a gradient neither copy applies, so the nested recipes keep
                // their own outlines.
                recipe["line"] = line.DeepClone();
            }
        }
        // The returned object is new on every call, so the caller may change it freely.
        return recipe;
    }

    /// <summary>
    /// Each hex string becomes its own JsonValue. The cast to JsonNode? picks the JsonArray
    /// constructor that takes a params array of nodes. Called with no strings, this gives an empty
    /// array.
    /// </summary>
    private static JsonArray Colours(params string[] hex) =>
        new(hex.Select(h => (JsonNode?)JsonValue.Create(h)).ToArray());
}
