/*
 * Holds every setting of one skin as public fields with defaults, and FromJson fills them from a
 * JSON element, keeping each default where the file leaves a property out. Str and Num read a
 * property only when its JSON kind matches, so a value of the wrong type counts as absent. Every
 * ramp, including those inside parts, patterns, marks and markings, is read with the same
 * palettes, and top and bottom recurse with them too. StrengthFor then uses the picture's strength
 * that PictureOf picks for a surface.
 */
using System.Text.Json;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Design.Skins;

/// <summary>
/// Everything one skin is: where its colours come from, and the rules that repaint each of them.
/// Built from a JSON file by <see cref="FromJson"/>.
/// </summary>
public sealed class SkinRecipe
{
    /// <summary>The recipe's kind; "shiny" unless the file names another.</summary>
    public string Kind = "shiny";
    /// <summary>
    /// Keyed by part name; a name that appears twice in "parts" keeps its last entry, since the
    /// indexer overwrites.
    /// </summary>
    public Dictionary<string, PartPaint> Parts = new();

    public uint[] Levels = Array.Empty<uint>();

    public double[] Cuts = Array.Empty<double>();

    public SkinRamp Ramp = SkinRamp.Even(Array.Empty<uint>());

    /// <summary>The line colour, when the file gives one.</summary>
    public uint? Line;

    public double LineLift = 0.5;

    public double Gamma = 1.0;

    /// <summary>The hue pull; 0 when the file gives none.</summary>
    public double Hue;

    /// <summary>The point that <see cref="ChromaScale"/> and <see cref="LightScale"/> work around, when the file gives one.</summary>
    public double? Pivot;

    public double Spread = 0.25;

    public double ChromaScale = 0.7;

    public double ChromaAdd;

    public double LightScale = 1;

    public double LightLift;

    public double NeutralScale = 1;

    public double NeutralLift;

    public double NeutralChroma = 0.02;

    /// <summary>A single accent colour; a file whose accent is an array or a <c>@name</c> sets <see cref="AccentRamp"/> instead.</summary>
    public uint? Accent;
    public SkinRamp? AccentRamp;

    public SkinRamp[] Ramps = Array.Empty<SkinRamp>();

    public SkinRamp? Neutral;

    public (double Lo, double Hi) Span = (0.35, 0.75);

    public SkinPattern[] Patterns = Array.Empty<SkinPattern>();

    /// <summary>Hue bands that each repaint their own hues with a ramp of their own.</summary>
    public HueBand[]? ByHue;

    public SkinMark[] Marks = Array.Empty<SkinMark>();

    public SkinMarking[] Markings = Array.Empty<SkinMarking>();

    public string[] Keep = Array.Empty<string>();
    public List<(string Part, PartTune)> Tune = new();
    public Dictionary<string, double> Strength = new();      // strength[<picture>] : 0..1

    public SkinRecipe? Top;
    public SkinRecipe? Bottom;

    public bool PaintBackdrop;

    public double HueShift;

    public bool FromShiny;

    /// <summary>The picture names a file's <c>strength</c> may use.</summary>
    public static readonly string[] Pictures = { "race", "portrait", "cutaway" };

    /// <summary>
    /// Any surface other than Race or Battle falls to "portrait", so StrengthFor gives it the
    /// portrait strength.
    /// </summary>
    public static string PictureOf(SkinSurface surface) => surface switch
    {
        SkinSurface.Race => "race",
        SkinSurface.Battle => "cutaway",
        _ => "portrait",
    };

    /// <summary>How strongly a surface gets this recipe: its picture's <see cref="Strength"/>, else 1.</summary>
    public double StrengthFor(SkinSurface surface) =>
        Strength.TryGetValue(PictureOf(surface), out var s) ? s : 1.0;

    /// <summary>
    /// Reads one recipe out of a JSON file. <paramref name="palettes"/> is what a <c>@ramp</c> resolves against.
    /// </summary>
    public static SkinRecipe FromJson(JsonElement e, IReadOnlyDictionary<string, SkinRamp>? palettes = null)
    {
        // Kind is read with Str, so a kind that is not a string also leaves "shiny".
        var r = new SkinRecipe { Kind = Str(e, "kind") ?? "shiny" };

        // In each part, "to" and "ramp" stay null when absent; contrast defaults to 1 and
        // chromaFollow to 0.6.
        if (e.TryGetProperty("parts", out JsonElement parts))
            foreach (var p in parts.EnumerateObject())
                r.Parts[p.Name] = new PartPaint(p.Value.TryGetProperty("to", out var to) ? SkinColour.Parse(to.GetString()!) : null,
                    p.Value.TryGetProperty("ramp", out var ramp) ? SkinRamp.Read(ramp, palettes) : null, Num(p.Value, "contrast") ?? 1.0,
                    Num(p.Value, "chromaFollow") ?? 0.6);
        // Only the colours of the ramp read here are kept as levels.
        if (e.TryGetProperty("levels", out var levels)) r.Levels = SkinRamp.Read(levels, palettes).Colours;
        if (e.TryGetProperty("cuts", out var cuts)) r.Cuts = cuts.EnumerateArray().Select(c => c.GetDouble()).ToArray();
        if (e.TryGetProperty("ramp", out var rmp)) r.Ramp = SkinRamp.Read(rmp, palettes);
        if (Str(e, "line") is { } line) r.Line = SkinColour.Parse(line);
        // Each of these lines restates its field's initial value as the fallback, so changing a
        // default means changing both places.
        r.LineLift = Num(e, "lineLift") ?? 0.5;
        r.Gamma = Num(e, "gamma") ?? 1.0;
        r.Hue = Num(e, "hue") ?? 0;
        r.Pivot = Num(e, "pivot");
        r.Spread = Num(e, "spread") ?? 0.25;
        r.ChromaScale = Num(e, "chromaScale") ?? 0.7;
        r.ChromaAdd = Num(e, "chromaAdd") ?? 0;
        r.LightScale = Num(e, "lightScale") ?? 1.0;
        r.LightLift = Num(e, "lightLift") ?? 0;
        r.NeutralScale = Num(e, "neutralScale") ?? 1;
        r.NeutralLift = Num(e, "neutralLift") ?? 0;
        r.NeutralChroma = Num(e, "neutralChroma") ?? 0.02;
        if (e.TryGetProperty("accent", out var accent))
        {
            // An array or a string starting with '@' is read as a ramp; any other string is a
            // single colour. A value that is neither string nor array makes GetString throw.
            if (accent.ValueKind == JsonValueKind.Array || accent.GetString()!.StartsWith('@')) r.AccentRamp = SkinRamp.Read(accent, palettes);
            else r.Accent = SkinColour.Parse(accent.GetString()!);
        }
        if (e.TryGetProperty("ramps", out var ramps)) r.Ramps = ramps.EnumerateArray().Select(v => SkinRamp.Read(v, palettes)).ToArray();
        if (e.TryGetProperty("neutral", out var neutral)) r.Neutral = SkinRamp.Read(neutral, palettes);
        // Each band needs a "hues" array with at least two numbers and a "ramp", or GetProperty
        // and the indexer throw; minChroma falls back to 0.
        if (e.TryGetProperty("byHue", out var byHue)) r.ByHue = byHue.EnumerateArray().Select(b =>
        {
            var h = b.GetProperty("hues");
            return new HueBand(h[0].GetDouble(), h[1].GetDouble(), Num(b, "minChroma") ?? 0, SkinRamp.Read(b.GetProperty("ramp"), palettes));
        }).ToArray();
        // Top and bottom are whole recipes with their own defaults; they inherit nothing from this
        // one.
        if (e.TryGetProperty("top", out var top)) r.Top = FromJson(top, palettes);
        if (e.TryGetProperty("bottom", out var bottom)) r.Bottom = FromJson(bottom, palettes);
        // Only the first two numbers of span are read.
        if (e.TryGetProperty("span", out var span)) r.Span = (span[0].GetDouble(), span[1].GetDouble());
        // Only a JSON true turns this on; a missing value, false or the string "true" leaves it
        // off.
        r.PaintBackdrop = e.TryGetProperty("paintBackdrop", out var bd) && bd.ValueKind == JsonValueKind.True;
        if (e.TryGetProperty("patterns", out var patterns)) r.Patterns = patterns.EnumerateArray().Select(x => SkinPattern.FromJson(x, palettes)).ToArray();
        if (e.TryGetProperty("marks", out var marks)) r.Marks = marks.EnumerateArray().Select(x => SkinMark.FromJson(x, palettes)).ToArray();
        if (e.TryGetProperty("markings", out var markings)) r.Markings = markings.EnumerateArray().Select(x => SkinMarking.FromJson(x, palettes)).ToArray();
        r.Keep = SkinPick.Names(e, "keep");
        if (e.TryGetProperty("tune", out var tune))
            foreach (var t in tune.EnumerateObject())
                r.Tune.Add((t.Name, new PartTune(double.Clamp(Num(t.Value, "contrast") ?? 1, 0, 2), double.Clamp(Num(t.Value, "light") ?? 0, -0.5, 0.5),
                    double.Clamp(Num(t.Value, "chroma") ?? 1, 0, 2))));
        r.HueShift = Num(e, "hueShift") ?? 0;
        // A missing or non-string "from" counts as "normal"; any other string stops the whole read
        // with FormatException.
        r.FromShiny = Str(e, "from") switch { null or "normal" => false, "shiny" => true,
            var f => throw new FormatException($"a recipe paints from \"normal\" or \"shiny\" colours, not \"{f}\"") };
        if (e.TryGetProperty("strength", out var strength))
            foreach (var a in strength.EnumerateObject())
            {
                // A picture name outside Pictures fails the read; a value such as 1.4 is clamped
                // to 1, and a non-number makes GetDouble throw.
                if (!Pictures.Contains(a.Name)) throw new FormatException($"there is no picture \"{a.Name}\" ({string.Join(", ", Pictures)})");
                r.Strength[a.Name] = double.Clamp(a.Value.GetDouble(), 0, 1);
            }

        return r;
    }

    /// <summary>
    /// Both helpers return null for a missing property or one of another JSON kind, which lets
    /// callers write "?? default".
    /// </summary>
    internal static string? Str(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    internal static double? Num(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}
