using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using TorsaTec.Art.Dressing;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// One place that says what a course's track looks like, read from content/tiles/themes.json.
/// Defaults under "defaults"; any course overrides under "courses"; a segment's look comes from "looks",
/// and its Label's from "labels" - "top" names its band's style, "set" bolts a set piece on and "wild"
/// gives that set piece's wild.
/// </summary>
public sealed class TrackTheme
{
    public required DungeonTileset Walls { get; init; }
    public required DungeonTileset Far { get; init; }
    public required string Horizon { get; init; }
    public string Time { get; init; } = "day";
    public required Texture2D Sky { get; init; }
    public string Ground { get; init; } = "wall";
    /// <summary>The theme's key "weather"; only with set pieces on.</summary>
    public string? Weather { get; init; }
    /// <summary>The course's venue; only with set pieces on.</summary>
    public string? Venue { get; init; }
    /// <summary>The theme's key "fx"; only with set pieces on.</summary>
    public string? Fx { get; init; }
    /// <summary>The course decking - the theme's "dress" key; null where the theme has none.</summary>
    public CourseDress? Dress { get; init; }
    /// <summary>Each segment's look, in course order.</summary>
    public required SegmentLook[] Looks { get; init; }
    /// <summary>An obstacle's art ("obstacles" in themes.json), the theme's over the defaults.</summary>
    public required Dictionary<ObstacleKind, DungeonTileset> Obstacles { get; init; }

    /// <summary>
    /// Cached per course key, and a null result is stored too, so a theme without "dress" is parsed
    /// only once. Reached from DressOf under a lock on this dictionary.
    /// </summary>
    private static readonly Dictionary<string, CourseDress?> CourseDresses = new();

    /// <summary>The parsed content/tiles/themes.json - the defaults, and the key's entry when it has one; undefined when the
    /// key has none of its own.</summary>
    private static (JsonElement Defaults, JsonElement Theme) Entry(string key)
    {
        // The catalog is parsed again on every call. Elements are cloned before returning because
        // they would not outlive the disposed document.
        using var catalog = JsonDocument.Parse(GameContent.ReadText("res://content/tiles/themes.json"));
        var defaults = catalog.RootElement.GetProperty("defaults").Clone();
        // Left as default (ValueKind Undefined) when no layer names the key, so every reader
        // checks for Object before touching it.
        JsonElement theme = default;
        if (catalog.RootElement.GetProperty("courses").TryGetProperty(key, out var mine))
        {
            theme = mine.Clone();
        }
        // Theme fragments (themes/*.json), read after themes.json in name order; a later file's
        // entry for the key replaces the earlier one. None present leaves the catalog's.
        var themesDir = "res://content/tiles/themes";
        if (DirAccess.DirExistsAbsolute(themesDir))
        {
            // Ordinal order makes the result independent of the platform's listing order. The last
            // file naming the key wins whole, with no merging into the earlier entry.
            foreach (var fileName in DirAccess.GetFilesAt(themesDir)
                         .Where(f => f.EndsWith(".json")).OrderBy(f => f, System.StringComparer.Ordinal))
            {
                using var fragment = JsonDocument.Parse(
                    GameContent.ReadText($"{themesDir}/{fileName}"));
                // Every fragment must have a "courses" object, or GetProperty throws.
                if (fragment.RootElement.GetProperty("courses").TryGetProperty(key, out var entry))
                {
                    theme = entry.Clone();
                }
            }
        }
        return (defaults, theme);
    }

    /// <summary>The course decking - the theme's key "dress", read once per course; null where nothing's dressed.</summary>
    public static CourseDress? DressOf(Course course)
    {
        lock (CourseDresses)
        {
            if (!CourseDresses.TryGetValue(course.Key, out var dress))
            {
                // Entry rereads themes.json and every fragment, which is why the result is cached.
                CourseDresses[course.Key] = dress = CourseDressOf(Entry(course.Key).Theme);
            }
            return dress;
        }
    }

    private static CourseDress? CourseDressOf(JsonElement theme) =>
        theme.ValueKind == JsonValueKind.Object && theme.TryGetProperty("dress", out var dress)
        && dress.ValueKind == JsonValueKind.Object
            ? new CourseDress(dress.GetProperty("look").GetString()!, dress.GetProperty("under").GetString()!)
            : null;

    /// <summary>Each layer's "dress": how a stretch's look is dressed along the track. Earlier layers set the
    /// defaults; a later layer's own keys override those parts. Null where no layer dresses.</summary>
    private static StretchDress? StretchDressOf(IEnumerable<JsonElement> layers)
    {
        StretchDress? stretch = null;
        foreach (var layer in layers)
        {
            // A layer without an object "dress" neither starts nor changes the result, so the
            // result stays null until some layer has one.
            if (!layer.TryGetProperty("dress", out var d) || d.ValueKind != JsonValueKind.Object) continue;
            // The first dressing layer starts from StretchDress.None, then its own keys are
            // applied on top.
            stretch ??= StretchDress.None;
            string? Look(string k, string? was) => d.TryGetProperty(k, out var v) ? v.GetString() : was;
            IReadOnlyList<string> Names(string k, IReadOnlyList<string> was) =>
                d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
                    ? v.EnumerateArray().Select(w => w.GetString()!).ToArray() : was;
            // a field the layer doesn't name stays the earlier layers'
            stretch = stretch with
            {
                Look = Look("look", stretch.Look), Landmark = Look("landmark", stretch.Landmark),
                LandmarkAt = d.TryGetProperty("landmarkAt", out var at) ? at.GetSingle() : stretch.LandmarkAt,
                First = Look("first", stretch.First), Town = Look("town", stretch.Town),
                Deck = Look("deck", stretch.Deck),
                Row = Names("row", stretch.Row), Rest = Look("rest", stretch.Rest),
                Behind = Names("behind", stretch.Behind),
                Sign = d.TryGetProperty("sign", out var s) ? s.GetBoolean() : stretch.Sign,
                Land = d.TryGetProperty("land", out var l) ? LookShapes.Land(l) : stretch.Land,
                Groups = d.TryGetProperty("groups", out var g) ? LookShapes.Groups(g) : stretch.Groups,
                Pins = d.TryGetProperty("pins", out var p) ? LookShapes.Pins(p) : stretch.Pins,
                Clear = d.TryGetProperty("clear", out var c) ? LookShapes.Clear(c) : stretch.Clear,
                // the camera's names to avoid, lower-cased
                CameraAvoid = d.TryGetProperty("camera", out var cam) && cam.ValueKind == JsonValueKind.Object
                        && cam.TryGetProperty("avoid", out var av)
                    ? av.EnumerateArray().Select(k => k.GetString()!.ToLowerInvariant()).ToArray()
                    : stretch.CameraAvoid,
            };
        }
        return stretch;
    }

    public static TrackTheme Load(Course course, string? time = null)
    {
        var (defaults, theme) = Entry(course.Key);

        // A key missing from both the theme and the defaults throws, so "walls", "far", "horizon",
        // "sky" and "ground" must exist under "defaults".
        string Pick(string key) =>
            theme.ValueKind == JsonValueKind.Object && theme.TryGetProperty(key, out var v) ? v.GetString()! : defaults.GetProperty(key).GetString()!;

        var walls = DungeonTileset.Get(Pick("walls"));
        var far = DungeonTileset.Get(Pick("far"));
        var horizon = Pick("horizon");
        var sky = GD.Load<Texture2D>("res://content/tiles/sky/" + Pick("sky") + ".png");
        // An explicit time argument wins, then the theme's "time", then a guess from the sky name.
        // Any sky not listed gives "day".
        time ??= theme.ValueKind == JsonValueKind.Object && theme.TryGetProperty("time", out var tv) ? tv.GetString()! : Pick("sky") switch
        {
            "Dawn" => "dawn",
            "Haze" => "haze",
            "Cloudy_Sky" => "cloudy",
            _ => "day",
        };
        // Weather, venue and fx stay null whenever set pieces are off, even if the theme names
        // them.
        var weather = TrackRenderer.SetPieces && theme.ValueKind == JsonValueKind.Object && theme.TryGetProperty("weather", out var wv)
            ? wv.GetString() : null;
        var venue = TrackRenderer.SetPieces ? course.Venue : null;
        var fx = TrackRenderer.SetPieces && theme.ValueKind == JsonValueKind.Object && theme.TryGetProperty("fx", out var fv)
            ? fv.GetString() : null;

        // per segment: the "run" look under the floor, then the look named for the segment and its label's
        var looks = new SegmentLook[course.Segments.Length];
        for (var i = 0; i < looks.Length; i++)
        {
            var seg = course.Segments[i];
            // a fork is named by its hazard, every other segment by its kind
            var lookName = seg.Kind != SegmentKind.Hazard ? seg.Kind.ToString().ToLowerInvariant()
                : System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(seg.Hazard.ToString());
            // There are two layer lists. The chain holds only the "run" looks, while the title
            // holds kind-or-hazard looks and then the label entry, so later entries win in Picked.
            var chain = new List<JsonElement>();
            var title = new List<JsonElement>();
            EntryInto(chain, defaults, "looks", "run");
            EntryInto(chain, theme, "looks", "run");
            EntryInto(title, defaults, "looks", lookName);
            EntryInto(title, theme, "looks", lookName);
            EntryInto(title, theme, "labels", seg.Label);
            // Only the title layers can give a secondary floor, because the "run" look never adds
            // one.
            var under = TilesetIn(title, "secondary");
            // the band's style: the segment's, else the theme's, else the renderer's
            var top = !TrackRenderer.StyleForced && TrackRenderer.SetPieces
                ? StrIn(title, "top") ?? (theme.ValueKind == JsonValueKind.Object && theme.TryGetProperty("top", out var topValue) ? topValue.GetString() : TrackRenderer.Style)
                : TrackRenderer.Style;
            // The floor is the only key that can come from "run". The title layers follow in the
            // sequence, so they override it.
            var floor = TilesetIn(chain.Concat(title), "floor");
            // a secondary floor covers the whole segment unless it says otherwise
            var cover = under != null ? (Picked(title, "cover") is { } c ? c.GetSingle() : 1f) : 0f;
            var segWalls = TilesetIn(title, "walls") ?? walls;
            var overlay = TilesetIn(title, "overlay");
            var rails = Picked(title, "rails") is { } rl && rl.GetBoolean();
            var set = TrackRenderer.SetPieces ? StrIn(title, "set") : null;
            var wild = TrackRenderer.SetPieces ? StrIn(title, "wild") : null;
            looks[i] = new SegmentLook(
                floor, under, cover,
                segWalls, overlay, rails, top,
                set, wild, TrackRenderer.SetPieces && Picked(title, "vista") is { } v && v.GetBoolean(),
                TrackRenderer.SetPieces ? StrIn(title, "fx") : null, StretchDressOf(title));
        }

        var obstacles = new Dictionary<ObstacleKind, DungeonTileset>();
        foreach (var kind in System.Enum.GetValues<ObstacleKind>())
        {
            var name = kind.ToString().ToLowerInvariant();
            JsonElement art = default;
            // The theme's own "obstacles" entry wins over the defaults. A kind found in neither is
            // left out of the dictionary, so lookups must allow for missing kinds.
            if (!(theme.ValueKind == JsonValueKind.Object && theme.TryGetProperty("obstacles", out var obs) && obs.TryGetProperty(name, out art))
                && !defaults.GetProperty("obstacles").TryGetProperty(name, out art))
                continue;
            obstacles[kind] = DungeonTileset.Get(art.GetString())!;
        }

        return new TrackTheme
        {
            Walls = walls,
            Far = far,
            Horizon = horizon,
            Time = time,
            Sky = sky,
            Ground = TrackRenderer.GroundForced ?? (TrackRenderer.SetPieces ? Pick("ground") : "wall"),
            Weather = weather,
            Venue = venue,
            Fx = fx,
            Dress = CourseDressOf(theme),
            Looks = looks,
            Obstacles = obstacles,
        };
    }

    private static void EntryInto(List<JsonElement> to, JsonElement t, string group, string name)
    {
        // A missing group, a missing name or a non-object layer adds nothing, so lists can be
        // empty.
        if (t.ValueKind == JsonValueKind.Object && t.TryGetProperty(group, out var g) && g.TryGetProperty(name, out var v))
            to.Add(v);
    }

    /// <summary>The key's value in the last layer that has it - a later layer's over an earlier one's.</summary>
    private static JsonElement? Picked(IEnumerable<JsonElement> layers, string k)
    {
        JsonElement? v = null;
        foreach (var t in layers)
            if (t.TryGetProperty(k, out var x)) v = x;
        return v;
    }

    private static DungeonTileset? TilesetIn(IEnumerable<JsonElement> layers, string k) =>
        Picked(layers, k) is { } v ? DungeonTileset.Get(v.GetString()) : null;

    /// <summary>The key's string in the last layer that has it.</summary>
    private static string? StrIn(IEnumerable<JsonElement> layers, string k) =>
        Picked(layers, k) is { } v ? v.GetString() : null;
}
