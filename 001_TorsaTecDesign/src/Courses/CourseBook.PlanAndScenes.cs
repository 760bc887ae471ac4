using System.Text.Json.Nodes;
using TorsaTec.Design.Jsonc;
using TorsaTec.Design.Rules;
using TorsaTec.Sim;

namespace TorsaTec.Design.Courses;

public static partial class CourseBook
{
    /// <summary>
    /// Brings the track plan and the course's file in line with the course: its row under
    /// its venue, its distance and kind, and the region its file lives under.
    /// </summary>
    public static void SyncPlan(ContentWorkspace ws, string key)
    {
        var t = Find(ws, key);
        if (t is null) return;
        var catalog = TrackPlan.Catalog(ws);
        var plan = ws.Read("game/content/pokemon/tracks.json");
        var text = plan;
        var kind = TypeFor(t.Course.Theme);
        // The prototype's courses have no region or venue of their own: only their kind follows.
        if (IsPrototype(t))
        {
            if (kind is not null && PlanEntry(text, key) is (var pv, var pc))
                text = JsoncEdit.Set(text, JPath.Of("venues", pv, "courses", pc, "type"), kind);
        }
        else
        {
            var place = catalog.Venue(t.Venue);
            if (place is null) return;
            var file = t.File;
            var body = ws.Read(file);
            var v = body;
            // The descriptor's region follows its venue's.
            if (t.Region != place.Region) v = JsoncEdit.Set(v, JPath.Of("region"), place.Region);
            var mv = Array.FindIndex(catalog.Venues, x => x.Key == place.Key);
            JPath path;
            JsonObject row;
            if (PlanEntry(text, key) is (var lifted, var ci))
            {
                path = JPath.Of("venues", lifted, "courses", ci);
                // The row is taken before any removal, so it carries over whole with every field
                // it had.
                row = (JsonObject)JsoncDocument.Parse(text).ToJson(JsoncDocument.Parse(text).Find(path))!;
                // A course that changed venue moves out of its old venue's list and onto the
                // end of the new one's.
                if (lifted != mv)
                {
                    text = JsoncEdit.Remove(text, path);
                    // int.MaxValue asks for the end of the new venue's list.
                    text = JsoncEdit.Insert(text, JPath.Of("venues", mv, "courses"), int.MaxValue, row);
                }
            }
            else
            {
                row = new JsonObject
                {
                    ["key"] = key,
                    ["distance"] = Camel(t.Distance),
                    ["type"] = kind ?? "land",
                };
                text = JsoncEdit.Insert(text, JPath.Of("venues", mv, "courses"), int.MaxValue, row);
            }
            // The row is looked up again after the possible move and insert, because its venue and
            // course indexes may have changed.
            path = JPath.Of("venues", PlanEntry(text, key)!.Value.Venue, "courses", PlanEntry(text, key)!.Value.Course);

            // Keep the plan's distance and kind in step with the course's.
            if (row["distance"]?.ToString() != Camel(t.Distance))
                text = JsoncEdit.Set(text, path.Then("distance"), Camel(t.Distance));
            if (kind != null && row["type"]?.ToString() != kind)
                text = JsoncEdit.Set(text, path.Then("type"), kind);
            var newFile = TrackPlan.FileFor(place.Region, key);
            // A region change moves the descriptor to the new region's file path. An existing file
            // at that path stops the whole sync before anything is written, the plan included.
            if (newFile != file)
            {
                if (ws.Exists(newFile))
                    throw new InvalidOperationException($"{newFile} is there already, so {t.Course.Name} can't move to {place.Region}.");
                ws.Delete(file);
                ws.Write(newFile, v);
            }
            else if (!ReferenceEquals(v, body) && v != body) ws.Write(file, v);
        }

        // The plan is written only when something in it changed, so a sync with nothing to do
        // writes no file.
        if (text != plan) ws.Write("game/content/pokemon/tracks.json", text);
    }

    /// <summary>
    /// Where the plan lists a course: its venue's index and the course's index within it;
    /// null when the plan doesn't list it.
    /// </summary>
    public static (int Venue, int Course)? PlanEntry(string plan, string key)
    {
        var venues = JsoncDocument.Parse(plan).Root["venues"]?.Items ?? new List<JNode>();
        for (var v = 0; v < venues.Count; v++)
        {
            var courses = venues[v]["courses"]?.Items ?? new List<JNode>();
            for (var c = 0; c < courses.Count; c++)
                if (courses[c]["key"]?.AsString() == key) return (v, c);
        }

        return null;
    }

    /// <summary>One field of a course's row in the plan file, set or (for null or an empty string) unset.</summary>
    public static void SetPlanField(ContentWorkspace ws, string key, string field, JsonNode? value)
    {
        var plan = ws.Read("game/content/pokemon/tracks.json");
        if (PlanEntry(plan, key) is not (var v, var c))
            throw new InvalidOperationException($"The track plan doesn't list '{key}'.");
        var path = JPath.Of("venues", v, "courses", c, field);
        var hadIt = JsoncDocument.Parse(plan).Find(path) is not null;
        // Null, or an empty string, removes the field. Removing a field that is not there writes
        // nothing.
        var unset = value is null || value is JsonValue s && s.TryGetValue<string>(out var word) && word.Length == 0;
        if (unset && !hadIt) return;
        // A newly set field is placed after "prototype".
        plan = unset ? JsoncEdit.Remove(plan, path) : JsoncEdit.Set(plan, path, value, "prototype");
        ws.Write("game/content/pokemon/tracks.json", plan);
    }

    /// <summary>
    /// Whether two sets of weather odds are the same, leaving out the empty weights and
    /// ignoring case.
    /// </summary>
    public static bool SameOdds(IReadOnlyDictionary<string, int>? a, IReadOnlyDictionary<string, int>? b)
    {
        var x = Forecastable(a);
        var y = Forecastable(b);
        // Keys are lowercased, so casing makes no difference to the comparison. Zero and negative
        // weights count as absent, so {"Rain":0} matches {}.
        return x.Count == y.Count && x.All(kv => y.TryGetValue(kv.Key, out var v) && v == kv.Value);
    }

    /// <summary>The odds as a JSON object, one weight per weather.</summary>
    public static JsonObject Odds(IReadOnlyDictionary<string, int> odds)
    {
        var o = new JsonObject();
        foreach (var (typing, weight) in odds) o[typing] = weight;
        return o;
    }

    /// <summary>
    /// Every scene file: the prototype's first, then every region's, in ordinal order.
    /// </summary>
    public static IEnumerable<string> SceneFiles(ContentWorkspace ws)
    {
        if (ws.Exists(PrototypeScenes)) yield return PrototypeScenes;
        // Ordinal sorting keeps the order the same on every machine, and SceneFile relies on that
        // order to pick the last match.
        foreach (var f in ws.List(ScenesDir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            yield return f;
    }

    /// <summary>
    /// The last scene file that holds tiles for this course; null when none does.
    /// </summary>
    public static string? SceneFile(ContentWorkspace ws, string course) =>
        SceneFiles(ws).LastOrDefault(f =>
            JsoncDocument.Parse(ws.Read(f)).Find(JPath.Of("courses", course)) is not null);

    /// <summary>
    /// The course's scene under the new key, in the region's own file; null when there is
    /// no scene to copy or no region file to copy it into.
    /// </summary>
    private static (string Path, string Text)? CopyScene(ContentWorkspace ws, string from, string to, string region)
    {
        var source = SceneFile(ws, from);
        var target = $"{ScenesDir}/{region}.json";
        if (source is null || !ws.Exists(target)) return null;
        var text = ws.Read(target);
        // When source and target are the same file, the property is copied within the file, so the
        // JSONC text around it stays as written.
        if (source == target)
            return (target, JsoncEdit.CopyProperty(text, JPath.Of("courses"), from, to));
        var doc = JsoncDocument.Parse(ws.Read(source));
        return (target, JsoncEdit.Set(text, JPath.Of("courses", to),
            doc.ToJson(doc.Find(JPath.Of("courses", from)))!));
    }

    internal static string Quote(string s) => JsoncEdit.Quote(s);

    private static string Template(ContentWorkspace ws, string key, string name, VenueInfo place)
    {
        // The template uses the plan file's newline style, so the files it writes match the line
        // endings already in the workspace.
        var nl = JsoncDocument.Parse(ws.Read("game/content/pokemon/tracks.json")).Newline;
        var odds = "{" + string.Join(", ", place.Weather.Select(kv => $"{Quote(kv.Key)}: {kv.Value}")) + "}";
        var inner = new[]
        {
            "{",
            $"  \"key\": {Quote(key)},",
            $"  \"name\": {Quote(name)},",
            "  \"theme\": \"land\",",
            $"  \"region\": {Quote(place.Region)},",
            $"  \"venue\": {Quote(place.Key)},",
            "  \"distance\": \"mile\",",
            $"  \"weather\": {odds},",
            "  \"description\": \"\",",
            "  \"segments\": [",
            "    {\"kind\": \"run\", \"length\": 360, \"label\": \"Starting gate\"},",
            "    {\"kind\": \"run\", \"length\": 300, \"label\": \"First turn\", \"bend\": 2},",
            "    {\"kind\": \"run\", \"length\": 400, \"label\": \"Back straight\"},",
            "    {\"kind\": \"run\", \"length\": 300, \"label\": \"Far turn\", \"bend\": 2},",
            "    {\"kind\": \"run\", \"length\": 300, \"label\": \"Home turn\", \"bend\": 1},",
            "    {\"kind\": \"final\", \"length\": 440, \"label\": \"Home straight\"}",
            "  ]",
            "}",
        };
        return string.Join(nl, inner) + nl;
    }

    /// <summary>
    /// The odds with the empty weights left out and the weathers in lowercase.
    /// </summary>
    internal static Dictionary<string, int> Forecastable(IReadOnlyDictionary<string, int>? d) =>
        (d ?? new Dictionary<string, int>())
            .Where(kv => kv.Value > 0)
            .ToDictionary(kv => kv.Key.ToLowerInvariant(), kv => kv.Value);
}
