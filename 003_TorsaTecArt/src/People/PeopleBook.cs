/*
 * Builds one shared, read-only description of how people are drawn by parsing a JSON sheet and a
 * separate parts text, then answers lookups against it. Parse fills every collection in one object
 * initializer. PartFor, MoodOf, LooksOf and PosesOf then resolve per-folk values, preferring the
 * folk's own entry over the general one and falling back by name. WithParts returns a shallow copy
 * that differs only in its parts table, so every other collection stays shared between the two
 * books.
 */
using System.Text.Json;
using TorsaTec.Art.Color;

namespace TorsaTec.Art.People;

/// <summary>The people sheet: registered parts, named poses, named colours, layer order. Shared by
/// every folk. It carries no face, size, or temperament of its own — those are per Folk.</summary>
public sealed class PeopleBook {
    public const string JsonFile = "people/people.json";
    public const string PartsFile = "people/parts.txt";

    /// <summary>People have two body plans. A part may be drawn per plan: <c>name@seated</c> takes the
    /// place of the plain name in that posture.</summary>
    public const string Seated = "seated", Standing = "standing";

    /// <summary>The canvas size, as the seated posture draws it.</summary>
    public int Width => Postures[Seated].Width;
    /// <summary>
    /// Both sizes read the "seated" posture, so a book whose JSON has no posture under that key
    /// throws KeyNotFoundException here.
    /// </summary>
    public int Height => Postures[Seated].Height;

    public PeopleBook WithParts(IReadOnlyDictionary<string, Part> parts) {
        // MemberwiseClone copies references only, so the clone shares every dictionary and array
        // with this book; Parts has a private setter rather than init so it can be swapped on the
        // copy.
        var copy = (PeopleBook)MemberwiseClone();
        copy.Parts = parts;
        return copy;
    }

    public static PeopleBook Parse(string json, string parts) {
        // Comments and trailing commas in the JSON are accepted; any other syntax error throws
        // JsonException before any field is set.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        // "postures", "layers", "bodies", "poses", "moods", "colours", "hair", "skins" and "folks"
        // are required and GetProperty throws when one is missing. The `support` variable set
        // inside the TeamRoles expression is read by the next two initializers. When "support" is
        // absent it stays a default element whose ValueKind is Undefined, which is why those two
        // test for Object. Colours and folk roles are keyed by a name's first character, so two
        // names sharing it make ToDictionary throw.
        return new PeopleBook {
            Postures = root.GetProperty("postures").EnumerateObject()
                .ToDictionary(p => p.Name, p => new Posture(
                    p.Name, p.Value.GetProperty("canvas")[0].GetInt32(), p.Value.GetProperty("canvas")[1].GetInt32(),
                    Strings(p.Value.GetProperty("parts")))),
            TeamRoles = root.TryGetProperty("support", out var support) && support.TryGetProperty("team", out var team)
                ? team.GetString()!.ToCharArray() : ['a'],
            SupportLooks = support.ValueKind == JsonValueKind.Object && support.TryGetProperty("looks", out var looks)
                ? looks.EnumerateObject().ToDictionary(c => c.Name, c => c.Value.GetSingle())
                : new Dictionary<string, float>(),
            SupportMoods = support.ValueKind == JsonValueKind.Object && support.TryGetProperty("moods", out var moods)
                ? Overlay(moods) : new Dictionary<string, IReadOnlyDictionary<string, float>>(),
            Layers = Strings(root.GetProperty("layers")),
            Bodies = root.GetProperty("bodies").EnumerateObject()
                .ToDictionary(b => b.Name, b => new Body(b.Name, Strings(b.Value.GetProperty("parts")),
                    b.Value.GetProperty("joints").EnumerateObject().ToDictionary(j => j.Name, j => Pair(j.Value)))),
            Poses = root.GetProperty("poses").EnumerateObject()
                .ToDictionary(p => p.Name, p => new Pose(p.Name,
                    p.Value.TryGetProperty("fps", out var fps) ? fps.GetSingle() : 0,
                    p.Value.GetProperty("frames").EnumerateArray().Select(Strings).ToArray())),
            Moods = Overlay(root.GetProperty("moods")),
            Colours = root.GetProperty("colours").EnumerateObject()
                .ToDictionary(c => c.Name[0], c => Rgba.Hex(c.Value.GetString()!)),
            Hair = root.GetProperty("hair").EnumerateObject()
                .ToDictionary(c => c.Name, c => Rgba.Hex(c.Value.GetString()!)),
            Skins = Strings(root.GetProperty("skins")).Select(Rgba.Hex).ToArray(),
            Looks = root.TryGetProperty("looks", out var lk) ? Overlay(lk) : new Dictionary<string, IReadOnlyDictionary<string, float>>(),
            Expressions = root.TryGetProperty("expressions", out var exprs)
                ? exprs.EnumerateObject().ToDictionary(m => m.Name, m => (IReadOnlyList<Expression>)m.Value
                    .EnumerateArray().Select(e => new Expression(e.EnumerateObject().Where(k => k.Name != "weight")
                        .ToDictionary(k => k.Name, k => k.Value.GetString()!), e.TryGetProperty("weight", out var w) ? w.GetSingle() : 1f)).ToList())
                : new Dictionary<string, IReadOnlyList<Expression>>(),
            Folks = [.. root.GetProperty("folks").EnumerateArray().Select(f => {
                // A role's value may be one string or an array of strings; a lone string becomes a
                // one-element array, so consumers always see string[].
                var role = f.TryGetProperty("roles", out var rj)
                    ? rj.EnumerateObject().ToDictionary(r => r.Name[0], r => r.Value.ValueKind == JsonValueKind.Array
                        ? Strings(r.Value) : new[] { r.Value.GetString()! })
                    : new Dictionary<char, string[]>();
                // Missing folk fields default to body "slim", weight 1 and empty moods and looks;
                // Team stays null when absent, unlike the book-level TeamRoles, which falls back
                // to ['a'].
                return new Folk(f.GetProperty("name").GetString()!,
                    f.TryGetProperty("body", out var b) ? b.GetString()! : "slim", Strings(f.GetProperty("parts")), role,
                    f.TryGetProperty("weight", out var w) ? w.GetSingle() : 1f,
                    f.TryGetProperty("moods", out var m) ? Overlay(m) : new Dictionary<string, IReadOnlyDictionary<string, float>>(),
                    f.TryGetProperty("looks", out var lks) ? Overlay(lks) : new Dictionary<string, IReadOnlyDictionary<string, float>>())
                    { Team = f.TryGetProperty("team", out var tm) ? tm.GetString()!.ToCharArray() : null };
            })],
            Parts = PartSheet.Parse(parts),
        };
    }

    /// <summary>
    /// Reads the first two array items as ints, e.g. [12, 30] gives (12, 30); extra items are
    /// ignored.
    /// </summary>
    internal static (int X, int Y) Pair(JsonElement e) => (e[0].GetInt32(), e[1].GetInt32());
    internal static string[] Strings(JsonElement e) => [.. e.EnumerateArray().Select(s => s.GetString()!)];
    /// <summary>
    /// Turns an object of objects of numbers into nested maps, e.g. {"happy":{"smile":0.5}} maps
    /// "happy" to {smile: 0.5}.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyDictionary<string, float>> Overlay(JsonElement e)
        => e.EnumerateObject().ToDictionary(m => m.Name, m => (IReadOnlyDictionary<string, float>)m.Value
        .EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetSingle()));

    /// <summary>
    /// The defaults here give a book built without Parse empty collections in place of nulls.
    /// </summary>
    public IReadOnlyDictionary<string, Posture> Postures { get; private init; } = new Dictionary<string, Posture>();
    public char[] TeamRoles { get; private init; } = ['a'];
    public IReadOnlyDictionary<string, float> SupportLooks { get; private init; } = new Dictionary<string, float>();
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, float>> SupportMoods { get; private init; } = new Dictionary<string, IReadOnlyDictionary<string, float>>();
    public string[] Layers { get; private init; } = [];
    public IReadOnlyDictionary<string, Body> Bodies { get; private init; } = new Dictionary<string, Body>();
    public IReadOnlyDictionary<string, Pose> Poses { get; private init; } = new Dictionary<string, Pose>();
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, float>> Moods { get; private init; } = new Dictionary<string, IReadOnlyDictionary<string, float>>();
    public IReadOnlyDictionary<char, Rgba> Colours { get; private init; } = new Dictionary<char, Rgba>();
    public IReadOnlyDictionary<string, Rgba> Hair { get; private init; } = new Dictionary<string, Rgba>();
    public Rgba[] Skins { get; private init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, float>> Looks { get; private init; } = new Dictionary<string, IReadOnlyDictionary<string, float>>();
    public IReadOnlyDictionary<string, IReadOnlyList<Expression>> Expressions { get; private init; } = new Dictionary<string, IReadOnlyList<Expression>>();
    public IReadOnlyList<Folk> Folks { get; private init; } = [];
    /// <summary>
    /// The parts table is built by PartSheet.Parse from the parts text and can be replaced through
    /// WithParts.
    /// </summary>
    public IReadOnlyDictionary<string, Part> Parts { get; private set; } = new Dictionary<string, Part>();

    /// <summary>The part for a named piece at a plan: its own shape at that plan, else the standing one.</summary>
    public Part? PartFor(string name, string posture)
        => Parts.TryGetValue(name + "@" + posture, out var p) ? p : Parts.TryGetValue(name, out p) ? p : null;

    /// <summary>A mood's layer overlay: the folk's own, else the general one, else plain rest.</summary>
    public IReadOnlyDictionary<string, float> MoodOf(Folk folk, string mood)
        => folk.Moods.TryGetValue(mood, out var own) ? own
         : Moods.TryGetValue(mood, out var general) ? general
         : new Dictionary<string, float> { ["rest"] = 1f };

    /// <summary>A mood's overlay for a folk; when <paramref name="supporting"/> and the folk has no mood
    /// of its own by that name, the support lift is added on top.</summary>
    public IReadOnlyDictionary<string, float> MoodOf(Folk folk, string mood, bool supporting) {
        // A folk's own mood replaces the general one whole, and a mood found in neither falls back
        // to a fresh {rest: 1}.
        var settle = MoodOf(folk, mood);
        // The lift applies only when supporting, the folk has no mood of that name, and
        // SupportMoods has one; otherwise the overlay comes back unchanged.
        if (!supporting || folk.Moods.ContainsKey(mood) || !SupportMoods.TryGetValue(mood, out var lift)) return settle;
        // The overlay is copied before adding so the shared general mood dictionary is never
        // altered.
        var by = new Dictionary<string, float>(settle);
        // Lift values add to existing weights, and absent layers start at 0: {rest: 1} lifted by
        // {rest: -0.5, lean: 0.5} gives {rest: 0.5, lean: 0.5}.
        foreach (var (layer, v) in lift) by[layer] = by.GetValueOrDefault(layer) + v;
        return by;
    }

    /// <summary>Every look in play — the general sheet, overridden by the folk's own.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, float>> LooksOf(Folk folk) {
        // Starts from a copy of the general looks so the folk's overrides never write into the
        // shared sheet.
        var by = new Dictionary<string, IReadOnlyDictionary<string, float>>(Looks);
        // A folk look replaces the general look of the same name whole; their layers are not
        // merged.
        foreach (var (name, over) in folk.Looks) by[name] = over;
        return by;
    }

    /// <summary>
    /// Empty pieces are dropped, so "hat++cap" yields hat and cap, and an empty choice yields
    /// nothing.
    /// </summary>
    public static IEnumerable<string> PartsOf(string choice) => choice.Split('+', StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// Collects each mood name from the general and folk sheets, resolves its overlay with the
    /// folk's support flag, and returns the distinct layer names those overlays use. Every mood
    /// name comes from one of the two sheets, so the {rest: 1} fallback is never reached here.
    /// </summary>
    public IEnumerable<string> PosesOf(Folk folk) => Moods.Keys.Concat(folk.Moods.Keys).Distinct().SelectMany(m => MoodOf(folk, m, folk.Supports).Keys).Distinct();
}
