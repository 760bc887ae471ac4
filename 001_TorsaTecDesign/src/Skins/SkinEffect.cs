using System.Text.Json;
using static TorsaTec.Design.Skins.SkinColour;

namespace TorsaTec.Design.Skins;

/// <summary>
/// <para>One layer of a skin: a body layer tints the runner's sprite, a particle layer
/// draws a stamp (<see cref="SkinStamp"/>) over it.</para>
/// <para><c>"strength"</c> is clamped to 0–1. <c>"when"</c> scales a layer by one of the race
/// <see cref="SkinMoments"/>; <c>"boost"</c> raises it towards full and speeds it up by one.</para>
/// <para><c>"where"</c> limits a layer to the pictures it names (<see cref="SkinRecipe.Pictures"/>).
/// Unrecognised names fail.</para>
/// </summary>
public sealed record SkinEffect(string Kind, string[] From, uint? Color, uint[] Ramp,
    double Speed, double Wave, int Stops, double[] Hues,
    double Strength = 1, string Blend = "mix",
    string? When = null, string? Boost = null)
{
    /// <summary>The poses an effect may play during.</summary>
    public static readonly string[] Poses = ["run", "stand"];

    /// <summary>The kinds that tint the runner's body rather than laying a picture over it.</summary>
    public static readonly string[] BodyKinds = ["cycle", "aurora", "holo", "sheen", "shimmer", "ghost", "glitch"];

    /// <summary>The particle kinds — the stock ones, then the stamp kinds, then <c>"stamps"</c> for a skin's own (<see cref="Stamp"/>).</summary>
    public static readonly string[] ParticleKinds = ["embers", "wisps", "sparks", "stars",
        "bubbles", "petals", "hearts", "confetti", "snow", "aura", .. SkinStamp.Kinds, "stamps"];

    /// <summary>The hue blends a body layer may follow.</summary>
    public static readonly string[] Blends = ["cycle", "aurora", "holo", "sheen"];

    /// <summary>The blend modes a layer may name.</summary>
    public static readonly string[] BlendModes = ["mix", "add", "multiply", "screen"];

    /// <summary>The pictures the layer is limited to.</summary>
    public string[] Where { get; init; } = [];

    /// <summary>The pose the layer plays during, if any.</summary>
    public string? During { get; init; }

    /// <summary>Whether the layer follows the beat.</summary>
    public bool Beat { get; init; }

    /// <summary>Whether the layer keeps its rim.</summary>
    public bool Rim { get; init; } = true;

    /// <summary>A skin's own stamp frames, for <c>"stamps"</c>.</summary>
    public string[][]? Pixels { get; init; }

    /// <summary>The colours a particle layer draws in.</summary>
    public uint[] Colours { get; init; } = [];

    /// <summary>The stamp's motion, if named.</summary>
    public string? Motion { get; init; }

    /// <summary>
    /// The particle to draw: for <c>"stamps"</c> the skin's own pixels, motion and colour;
    /// otherwise the kind's preset under the layer's motion and colour; null where the kind has none.
    /// </summary>
    public SkinStamp? Stamp => Kind == "stamps"
        ? new SkinStamp(Pixels ?? [["1"]], Motion ?? "rise", "loop", Color ?? 0xFFFFFF)
        : SkinStamp.For(Kind) is { } preset ? preset with
        {
            Motion = Motion ?? preset.Motion,
            Colour = Color ?? preset.Colour,
        }
        : null;

    /// <summary>Whether it changes during the race (<c>"when"</c>, <c>"boost"</c>, <c>"during"</c> or <c>"beat"</c>).</summary>
    public bool Changes => When is not null || Boost is not null || During is not null || Beat;

    /// <summary>Every layer kind, body kinds first.</summary>
    public static IEnumerable<string> Kinds => BodyKinds.Concat(ParticleKinds);

    /// <summary>Whether it tints the runner's body rather than laying a picture over it.</summary>
    public bool Body => BodyKinds.Contains(Kind);

    /// <summary>How alive against the moments the engine hands it (1 where the layer doesn't brighten by one).</summary>
    public double Live(SkinMoments m)
    {
        // A "when" moment multiplies the clamped strength, so strength 0.8 under a moment of 0.5
        // gives 0.4. With no "when", the layer stays at its full strength.
        double a = Strength * (When is null ? 1 : m[When]);
        // Boost lifts the level the remaining way towards full: at a = 0.4 and a boost moment of
        // 0.5, the result is 0.4 + 0.6 × 0.5 = 0.7. When the moment is 1, the layer is always at
        // full strength, whatever its strength or "when" value.
        return Boost is null ? a : a + (1 - a) * m[Boost];
    }

    /// <summary>How fast a layer animates — faster while its <c>"boost"</c> moment runs.</summary>
    public double Rate(SkinMoments m) => Boost is null ? 1 : 1 + 2 * m[Boost];

    /// <summary>A layer's speed when its recipe names none: slower for <c>"cycle"</c>.</summary>
    public static double DefaultSpeed(string kind) => kind == "cycle" ? 0.45 : 1;

    /// <summary>Read one layer's settings off the recipe; named palettes resolve its ramps.</summary>
    public static SkinEffect FromJson(JsonElement e, IReadOnlyDictionary<string, SkinRamp>? palettes = null)
    {
        static string? Hex(JsonElement x, string n) => SkinRecipe.Str(x, n);
        // A missing kind becomes the empty string and is not checked against Kinds here. It simply
        // matches no body kind and no stamp preset.
        string kind = SkinRecipe.Str(e, "kind") ?? "";
        // "from" may be a single string or an array of strings, and both are stored as an array. A
        // missing "from" gives an empty array.
        string[] from = e.TryGetProperty("from", out var f)
            ? f.ValueKind == JsonValueKind.Array ? [.. f.EnumerateArray().Select(x => x.GetString()!)] : [f.GetString()!]
            : [];
        string blend = SkinRecipe.Str(e, "blend") ?? "mix";
        // The blend is checked before anything else is read, so a bad blend fails even if the rest
        // of the layer is also wrong.
        if (!BlendModes.Contains(blend)) throw new System.FormatException($"there is no blend \"{blend}\" (mix, add, multiply or screen)");
        string? when = SkinRecipe.Str(e, "when");
        string? boost = SkinRecipe.Str(e, "boost");
        // "when" and "boost" share one list of moment names, so both are checked the same way.
        // Leaving either one out is allowed.
        foreach (string? moment in new[] { when, boost })
            if (moment is not null && !SkinMoments.Names.Contains(moment))
                throw new System.FormatException($"there is no race moment \"{moment}\" ({string.Join(", ", SkinMoments.Names)})");
        string[] where = SkinPick.Names(e, "where");
        // The message names only the first unknown picture. Any later ones surface once it is
        // corrected.
        if (where.FirstOrDefault(w => !SkinRecipe.Pictures.Contains(w)) is { } bad)
            throw new System.FormatException($"there is no picture \"{bad}\" ({string.Join(", ", SkinRecipe.Pictures)})");
        string? during = SkinRecipe.Str(e, "during");
        if (during is not null && !Poses.Contains(during))
            throw new System.FormatException($"an effect plays during \"run\" or \"stand\", not \"{during}\"");
        string? motion = SkinRecipe.Str(e, "motion");
        if (motion is not null && !SkinStamp.Motions.Contains(motion))
            throw new System.FormatException($"a stamp's motion is one of {string.Join(", ", SkinStamp.Motions)}, not \"{motion}\"");
        // The motion is checked first against the known motions, then against the kind. A motion
        // on a non-stamp kind fails even when the motion name itself is valid.
        if (motion is not null && !SkinStamp.IsStamp(kind))
            throw new System.FormatException($"only a stamp has a \"motion\", not {kind}");
        // Only the property's presence is checked here. Its frames are read further down, and the
        // Stamp property falls back to a single "1" frame only when Pixels is null.
        if (kind == "stamps" && !e.TryGetProperty("pixels", out _))
            throw new System.FormatException("a skin's own stamps need their \"pixels\"");
        return new SkinEffect(
            kind, from,
            Hex(e, "color") is { } c ? Parse(c) : null,
            e.TryGetProperty("ramp", out var ramp) ? SkinRamp.Read(ramp, palettes).Colours : [],
            SkinRecipe.Num(e, "speed") ?? DefaultSpeed(kind), SkinRecipe.Num(e, "wave") ?? 0.05,
            (int)(SkinRecipe.Num(e, "stops") ?? 4), e.TryGetProperty("hues", out var hues)
                ? [.. hues.EnumerateArray().Select(h => h.GetDouble())] : [150, 300],
            Math.Clamp(SkinRecipe.Num(e, "strength") ?? 1, 0, 1), blend, when, boost)
        {
            // Pixels are kept only for "stamps". A "pixels" property on any other kind is ignored
            // rather than rejected.
            Where = where, During = during,
            Beat = e.TryGetProperty("beat", out var beat) && beat.ValueKind == JsonValueKind.True,
            Rim = !e.TryGetProperty("rim", out var rim) || rim.ValueKind != JsonValueKind.False,
            Pixels = kind == "stamps" && e.TryGetProperty("pixels", out var pixels) ? SkinStamp.ReadFrames(pixels) : null,
            Colours = e.TryGetProperty("colours", out var colours) ? SkinRamp.Read(colours, palettes).Colours : [],
            Motion = motion,
        };
    }
}
