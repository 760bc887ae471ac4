using System.Text.Json;

namespace TorsaTec.Design.Skins;

// One stripe, spot or hoop a whole Pokémon wears over its own recipe: the kind
// of drawing, its colours and how strongly it is shaded.
public sealed record SkinMarking(string Kind, uint[] Colours, double Shade = 0.5)
{
    public static SkinMarking FromJson(JsonElement e, IReadOnlyDictionary<string, SkinRamp>? palettes = null)
    {
        // An empty or non-string kind is refused as well as a missing one; a non-string value
        // throws from GetString.
        if (!e.TryGetProperty("kind", out var k) || k.GetString() is not [_, ..] kind)
            throw new FormatException(
                "a marking needs a \"kind\": the drawings it wears (stripes, spots, star)");
        if (!SkinMarkings.KindOk(kind)) throw new FormatException(
            "a marking's kind is a word of letters, not \"" + kind + "\"");
        // Colours may name a palette, resolved through palettes when given.
        uint[] colours = e.TryGetProperty("colours", out var c)
            ? SkinRamp.Read(c, palettes).Colours : [];
        // One colour per layer of its drawings, one to three of them.
        if (colours.Length is 0 or > 3)
            throw new FormatException($"the {kind} marking needs one to {3} colours, one per layer of its drawings");
        // A shade outside 0 through 1 is clamped, so 1.4 becomes 1; a missing shade is 0.5.
        double shade = e.TryGetProperty("shade", out var s)
            ? Math.Clamp(s.GetDouble(), 0, 1) : 0.5;
        return new SkinMarking(kind, colours, shade);
    }
}
