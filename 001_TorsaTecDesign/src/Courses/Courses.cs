using System.Runtime.CompilerServices;
using System.Text.Json;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Design.Courses;

/// <summary>The shared planned-tracks reader for the screens: every course file under
/// the workspace with its metadata, deserialised once per workspace and kept while the
/// files' texts stand.</summary>
public static class TrackPlan
{
    public const string PlanFile = "game/content/pokemon/tracks.json";
    public const string CoursesDir = "game/content/pokemon/courses";

    /// <summary>The catalog from its file's text -- for a document being edited rather than
    /// the one on disc.</summary>
    public static Catalog ReadCatalog(string json) => JsonSerializer.Deserialize<Catalog>(json, ContentJson.Options);

    public static Catalog Catalog(ContentWorkspace ws) => Cached(ws).Catalog(ws);

    /// The planned tracks, decoded from the course files on disc.
    public static IReadOnlyList<TrackInfo> Tracks(ContentWorkspace ws) => Cached(ws).Tracks(ws);

    /// The tracks the track files say. Each file says its own region and venue -- where it
    /// doesn't, the plan's row says them, and its distance too. `distance` and `favours` read
    /// as authored; a missing distance falls back to the course's own, a missing favours is none.
    public static List<TrackInfo> ReadTracks(IEnumerable<(string path, string text)> files, Catalog catalog)
    {
        var tracks = new List<TrackInfo>();
        foreach ((string path, string text) in files)
        {
            Course course = JsonSerializer.Deserialize<Course>(text, ContentJson.Options);
            using JsonDocument doc = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            // Only string values count; a missing key, a number or a JSON null all read as "".
            string text1(string name) => doc.RootElement.TryGetProperty(name, out JsonElement v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            string distance = text1("distance");
            // An unknown name throws from Enum.Parse; matching ignores case, so "long" and "Long"
            // both parse.
            DistanceClass distanceClass = distance is { Length: > 0 }
                ? Enum.Parse<DistanceClass>(distance, true)
                : course.DistanceClass;
            string region = text1("region"), venue = text1("venue");
            // The plan fills in only when the file gives no region, and then it overwrites the
            // venue and the file's distance too.
            if (region == "" && catalog.Planned(course.Key) is (var v1, var pc))
            {
                region = v1.Region; venue = v1.Key; distanceClass = pc.Distance;
            }
            // An empty or missing favours gives null, not a default style.
            string style = text1("favours");
            tracks.Add(new TrackInfo(course, region, venue, distanceClass, text,
                string.IsNullOrEmpty(style) ? null : Enum.Parse<RunningStyle>(style, true))
                {
                    File = path
                });
        }
        return tracks;
    }

    /// Where a track file lives for a region and key.
    public static string FileFor(string region, string key) => CoursesDir + "/" + region + "/" + key + ".json";

    /// One decode per workspace, kept while the texts read back are the very same strings:
    /// a write under a kept workspace makes a miss.
    private static readonly ConditionalWeakTable<ContentWorkspace, Cache> Caches = new();
    /// <summary>
    /// The cache lives only as long as the workspace object; a collected workspace takes its decode
    /// with it.
    /// </summary>
    private static Cache Cached(ContentWorkspace ws) => Caches.GetOrCreateValue(ws);

    private sealed class Cache
    {
        private string? _planText;
        private Catalog _catalog = null!;
        // The files as last decoded, by the very strings read.
        private List<string>? _texts;
        private IReadOnlyList<TrackInfo> _tracks = [];

        public Catalog Catalog(ContentWorkspace ws)
        {
            lock (this)
            {
                string text = ws.Read(PlanFile);
                // Reference equality, not string equality: the cache holds only while the
                // workspace hands back the very same string, so any write that yields a new string
                // forces a fresh decode.
                if (!ReferenceEquals(text, _planText))
                {
                    _catalog = ReadCatalog(text);
                    _planText = text;
                    // A new plan can move regions, venues and distances, so the decoded tracks are
                    // dropped too and rebuilt on the next Tracks call.
                    _texts = null;
                }
                return _catalog;
            }
        }

        public IReadOnlyList<TrackInfo> Tracks(ContentWorkspace ws)
        {
            // Taken before this method's own lock; the plan check may clear _texts, which then
            // forces the rebuild below.
            Catalog catalog = Catalog(ws);
            // The whole build, not only its recheck, so no caller sees a half-made list.
            lock (this)
            {
                var paths = ws.List(CoursesDir, "*.json", true);
                var texts = paths.Select(ws.Read).ToList();
                // A miss when the file count differs or any text is a different string instance,
                // including the same files listed in another order.
                if (_texts != null && _texts.Count == texts.Count
                    && _texts.Zip(texts).All(p => ReferenceEquals(p.First, p.Second)))
                    return _tracks;
                _tracks = ReadTracks(paths.Zip(texts), catalog);
                _texts = texts;
                return _tracks;
            }
        }
    }
}

public enum TrackType { Land, Water, Mountain, Sky, Rough, Mixed }
public enum CrossingKind { Crossing, Bridge, Shortcut }
