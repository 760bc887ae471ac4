using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// One race course, as it reads to a player: where it is, what kind of day it is, how it
/// reads on a map, and what it goes looking for in a team — no distances worth memorising,
/// no jargon, never a digit.
/// </summary>
/// <remarks>
/// Read from the shipped races (<c>content/pokemon/courses/</c>) — the same files the sims run —
/// along with <c>tracks.json</c>, which names the regions and where each course lives. Region-themed
/// courses sit in one folder per region under <c>content/pokemon/courses/</c>; the files directly
/// under it are the showcase. A course whose file can't be read is left out, with a warning.
/// </remarks>
public sealed record CourseInfo(string Key, string Name, string Region, string RegionLabel,
        string Theme, string Distance, int Length, string Description, string? Favours,
        (string Kind, int Length, string Label)[] Segments, (string Kind, int Weight)[] Weather)
{
    /// <summary>Showcase courses: the files directly under <c>courses/</c>, outside any region folder.</summary>
    public bool Showcase { get; init; }

    /// <summary>The region's display name ("Sinnoh"), or <c>GameText.Get("menu.race.showcase")</c> for the showcase courses.</summary>
    public string RegionName => Region == "showcase" ? GameText.Get("menu.race.showcase") : GameText.Content(ContentKeys.Key("region", Region, "name"), RegionLabel);

    /// <summary>The course's display name ("Old Chateau").</summary>
    public string Title => GameText.Content(ContentKeys.Key("course", Key, "name"), Name);

    /// <summary>The course's one-or-two-sentence pitch.</summary>
    public string About => GameText.Content(ContentKeys.Key("course", Key, "description"), Description);

    /// <summary>
    /// Whether this course is part of the shipped release (<c>release.json</c>). Stamped onto each
    /// course in <see cref="Load"/>; <see cref="Shown"/> is the list a player picks from.
    /// </summary>
    public bool Released { get; init; } = true;

    /// <summary>Every course we found: showcase first, then by region in tracks.json's order, by key within a region.</summary>
    public static IReadOnlyList<CourseInfo> All => _all ??= Load();

    /// <summary><see cref="All"/> minus the courses the release hasn't shipped yet — the list the menu picks from.</summary>
    public static IReadOnlyList<CourseInfo> Shown => _shown ??= All.Where(c => c.Released).ToList();

    /// <summary>
    /// Both lists are built lazily on first access and never rebuilt, so content changes after that
    /// point are not picked up. Shown is filtered from All and so also triggers Load.
    /// </summary>
    private static List<CourseInfo>? _all;
    private static List<CourseInfo>? _shown;

    /// <summary>The course with this key, or <c>null</c> if there isn't one.</summary>
    public static CourseInfo? Get(string key) => All.FirstOrDefault(c => c.Key == key);

    /// <summary><see cref="Get"/>, but only courses the release has shipped — the show race's "tonight's course" may only be one the player can reach in the normal menu.</summary>
    public static CourseInfo? GetShown(string key) => Shown.FirstOrDefault(c => c.Key == key);

    private static readonly JsonDocumentOptions Options = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    private const string Root = "res://content/pokemon/courses";

    private static List<CourseInfo> Load()
    {
        // The regions, in tracks.json's order, plus which region each course is filed under.
        List<(string Key, string Name)> regions = [];
        var regionOf = new Dictionary<string, string>();
        try
        {
            // Any failure here, including a missing "regions" or "venues" array, keeps whatever
            // regions were read before the throw. Courses then label and order by their folder
            // names.
            using var tracks = JsonDocument.Parse(GameContent.ReadText("res://content/pokemon/tracks.json"), Options);
            foreach (var r in tracks.RootElement.GetProperty("regions").EnumerateArray())
                regions.Add((r.GetProperty("key").GetString()!, r.GetProperty("name").GetString()!));
            foreach (var v in tracks.RootElement.GetProperty("venues").EnumerateArray())
                if (v.TryGetProperty("region", out var rk) && rk.GetString() is { } reg && v.TryGetProperty("courses", out var c))
                    foreach (var entry in c.EnumerateArray())
                        if (entry.TryGetProperty("key", out var k) && k.GetString() is { } t)
                            regionOf[t] = reg;
        }
        catch (Exception) { /* no tracks.json (a stripped build) — regions fall back to their folder names */ }

        var all = new List<CourseInfo>();

        // The showcase — the files directly under courses/, filed under a region if tracks.json names one.
        foreach (var file in DirAccess.GetFilesAt(Root).Where(f => f.EndsWith(".json")).Order(StringComparer.Ordinal))
        {
            // A showcase file keeps "showcase" unless it sets its own region or tracks.json files
            // its key under one; in that case Showcase stays true and the label comes from
            // tracks.json.
            var c = Parse(Root + "/" + file, region: "showcase", regionName: "");
            if (c is not null)
                all.Add(regionOf.TryGetValue(c.Key, out var r)
                    ? c with { Region = r, RegionLabel = RegionName(r), Showcase = true }
                    : c with { Showcase = true });
        }

        // Region folders are enumerated in the order Godot returns them. The final sort fixes the
        // order, so nothing depends on it.
        foreach (var dir in DirAccess.GetDirectoriesAt(Root))
            foreach (var file in DirAccess.GetFilesAt(Root + "/" + dir).Where(f => f.EndsWith(".json")).Order(StringComparer.Ordinal))
            {
                var c = Parse($"{Root}/{dir}/{file}", region: dir, regionName: RegionName(dir));
                if (c is not null)
                    all.Add(c);
            }

        // Which shipped course the release offers — release.json.
        var release = ReadRelease();
        // A course is offered unless release.json exists and excludes its region; showcase courses
        // are checked with a null region, so their answer comes from ReleaseInfo alone. The sort
        // runs after the release stamp, so All and Shown share one order.
        return all.Select(c => c with { Released = release?.RacesIn(c.Region == "showcase" ? null : c.Region) ?? true })
            .OrderBy(c => RegionOrder(c.Region)).ThenBy(c => c.Key, StringComparer.Ordinal).ToList();

        // The region's display name ("Sinnoh") — from tracks.json, or a tidied key.
        string RegionName(string region)
            => regions.FirstOrDefault(r => r.Key == region).Name ?? char.ToUpperInvariant(region[0]) + region[1..];

        // Regions in tracks.json's order, showcase first, regions tracks.json doesn't list last.
        int RegionOrder(string region)
        {
            // -1 sorts below every FindIndex result, so the showcase always leads. A showcase
            // course moved into a region by tracks.json no longer has the "showcase" region and
            // sorts with that region instead.
            if (region == "showcase")
                return -1;
            var index = regions.FindIndex(r => r.Key == region);
            // 99 puts regions that tracks.json doesn't list after every listed one, assuming fewer
            // than 99 regions are listed. Two such regions tie at 99 and then fall to key order.
            return index >= 0 ? index : 99;
        }
    }

    /// <summary>The shipped release's defaults (<c>content/pokemon/release.json</c>), or <c>null</c> if it isn't there / can't be read — every course is then offered.</summary>
    private static ReleaseInfo? ReadRelease()
    {
        const string path = "res://content/pokemon/release.json";
        try
        {
            // A missing file means every course is offered. A file that exists but fails to parse
            // also returns null, with a warning.
            return FileAccess.FileExists(path) ? ReleaseInfo.FromJson(GameContent.ReadText(path)) : null;
        }
        catch (Exception err)
        {
            GD.PushWarning($"Couldn't read {path} for the course list ({err.Message}): every course is offered.");
            return null;
        }
    }

    private static CourseInfo? Parse(string path, string region, string regionName)
    {
        try
        {
            using var doc = JsonDocument.Parse(GameContent.ReadText(path), Options);
            var r = doc.RootElement;

            var segments = r.GetProperty("segments").EnumerateArray()
                .Select(s => (
                    Kind: s.GetProperty("kind").GetString() ?? "run",
                    Length: s.GetProperty("length").GetInt32(),
                    Label: s.TryGetProperty("label", out var l) ? l.GetString() ?? "" : ""))
                .ToArray();

            // Weather is optional and must be an object mapping kind to an integer weight. Any
            // other shape gives an empty array, while a non-integer weight throws and drops the
            // course.
            var weather = r.TryGetProperty("weather", out var w) && w.ValueKind == JsonValueKind.Object
                ? w.EnumerateObject().Select(p => (Kind: p.Name, Weight: p.Value.GetInt32())).ToArray()
                : [];

            var total = segments.Sum(s => s.Length);
            // A course may declare its own read; otherwise guess one from the metres.
            string? S(string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

            return new CourseInfo(
                Key: S("key")!,
                Name: S("name") ?? S("key")!,
                Region: S("region") ?? region,
                RegionLabel: regionName,
                Theme: S("theme") ?? "",
                Distance: S("distance") ?? (total < 1600 ? "sprint" : total < 2100 ? "mile" : total < 2700 ? "medium" : "long"),
                Length: total,
                Description: S("description") ?? "",
                Favours: S("favours"),
                Segments: segments,
                Weather: weather);
        }
        catch (Exception err)
        {
            GD.PushWarning($"Couldn't read {path} for the course list ({err.Message}).");
            return null;
        }
    }

    // ---- Presentation: words, colours, and the few strings that aren't senses terms.

    /// <summary>A surface's colour: sand gold, water blue, climb grey, air sky, berry orange, focus violet.</summary>
    public static Color KindColor(string kind) => kind switch
    {
        "swim"   => new("3b8fe0"),
        "climb"  => new("8d93a8"),
        "fly"    => new("6fbbea"),
        "berry"  => new("f08a1c"),
        "focus"  => new("9b6bd6"),
        "hazard" => new("c9584a"),
        "final"  => new("e0b04a"),
        _        => new("cfa25e"),
    };

    /// <summary>An obstacle's name underfoot — the course map and its legend share it with the race screen.</summary>
    public static string KindName(string kind) => kind switch
    {
        "run"    => GameText.Get("menu.race.kind.run"),
        "swim"   => GameText.Get("menu.race.kind.swim"),
        "climb"  => GameText.Get("menu.race.kind.climb"),
        "fly"    => GameText.Get("menu.race.kind.fly"),
        "berry"  => GameText.Get("menu.race.kind.berry"),
        "focus"  => GameText.Get("menu.race.kind.focus"),
        "hazard" => GameText.Get("menu.race.kind.hazard"),
        "final"  => GameText.Get("menu.race.kind.final"),
        _        => Pretty(kind),
    };

    /// <summary>
    /// Unknown distance words fall back to Pretty, so a custom distance still displays.
    /// </summary>
    public static string DistanceName(string distance) => distance switch
    {
        "sprint" => GameText.Get("race.distance.sprint"),
        "mile"   => GameText.Get("race.distance.mile"),
        "medium" => GameText.Get("race.distance.medium"),
        "long"   => GameText.Get("race.distance.long"),
        _        => Pretty(distance),
    };

    /// <summary>
    /// Weather kinds without their own text are shown capitalised through Pretty.
    /// </summary>
    public static string WeatherName(string weather) => weather switch
    {
        "clear"      => GameText.Get("menu.race.weather.clear"),
        "rain"       => GameText.Get("menu.race.weather.rain"),
        "sun"        => GameText.Get("menu.race.weather.sun"),
        "snow"       => GameText.Get("menu.race.weather.snow"),
        "sandstorm"  => GameText.Get("menu.race.weather.sandstorm"),
        _            => Pretty(weather),
    };

    /// <summary>"kalos" → "Kalos": the fallback for a word that has no text of its own.</summary>
    public static string Pretty(string word) => word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];

    /// <summary>"landOnEarth" → "land on earth": just enough for a focus stat that has no sense term.</summary>
    public static string Words(string camel) => string.Concat(camel.Select(c => char.IsUpper(c) ? " " + char.ToLowerInvariant(c) : c.ToString()));
}
