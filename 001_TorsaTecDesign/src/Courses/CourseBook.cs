/*
 * Reads and edits course descriptor files held in a ContentWorkspace, along with the track plan
 * and the tile scene files that refer to courses. Every lookup starts from TrackPlan.Tracks. A
 * section is addressed by a key of the form course/n, where n counts from 1, and Place turns that
 * key back into a checked segment index. Most edits read a file's text, apply one or more
 * JsoncEdit changes to that string, and only then hand ws.Edit a label and a callback that writes
 * the result. The course-level operations prepare every changed text first, so the callback holds
 * nothing but writes and deletes.
 */
using System.Text.Json.Nodes;
using TorsaTec.Design.Jsonc;
using TorsaTec.Design.Rules;
using TorsaTec.Sim;

namespace TorsaTec.Design.Courses;

/// <summary>
/// Courses: sections, obstacles, other paths — and their race calendar, which is
/// somewhere they can be used rather than a rule of their own.
/// </summary>
public static partial class CourseBook
{
    /// <summary>
    /// The root of every segment path; Then(i) and Then(part) extend it down to one section or to
    /// that section's obstacle or fork.
    /// </summary>
    public static readonly JPath SegmentsPath = JPath.Of("segments");

    /// <summary>
    /// Region scene files live in this directory as region.json, which is the target name CopyScene
    /// builds.
    /// </summary>
    public const string ScenesDir = "game/content/tiles/themes";
    /// <summary>
    /// A single file beside the scenes directory, with the same name plus ".json"; SceneFiles
    /// yields it before any region file.
    /// </summary>
    public const string PrototypeScenes = ScenesDir + ".json";
    /// <summary>
    /// Users reads this through ReadOptional, so when the file is absent no calendar entries are
    /// reported.
    /// </summary>
    public const string ScenarioFile = "game/content/career/scenario.json";

    // ------------------------------------------------------------------ kinds

    public static readonly SegmentKind[] ObstacleKinds =
    {
        SegmentKind.Run,
        SegmentKind.Hazard,
        SegmentKind.Swim,
        SegmentKind.Climb,
    };

    /// <summary>The label a track's editor gives each kind of obstacle.</summary>
    public static readonly IReadOnlyDictionary<string, string> ObstacleLabels =
        new Dictionary<string, string>
        {
            ["rock"] = "stony outcrop",
            ["ditch"] = "ditch",
            ["gale"] = "headwind",
            ["ridge"] = "loose cliff",
            ["whirlpool"] = "rowdy eddy",
            ["wall"] = "sheer wall",
            ["boulder"] = "boulder",
            ["log"] = "fallen log",
        };

    /// <summary>Every track the workspace holds.</summary>
    public static IReadOnlyList<TrackInfo> All(ContentWorkspace ws) => TrackPlan.Tracks(ws);

    /// <summary>One track, by its key; null when there is none.</summary>
    public static TrackInfo? Find(ContentWorkspace ws, string key) =>
        All(ws).FirstOrDefault(t => t.Course.Key == key);

    /// <summary>One track, by its key.</summary>
    public static TrackInfo Get(ContentWorkspace ws, string key) =>
        Find(ws, key) ?? throw new KeyNotFoundException($"There is no course '{key}'.");

    /// <summary>
    /// Is this one of the prototype's own tracks? Those carry no region.
    /// </summary>
    public static bool IsPrototype(TrackInfo t) =>
        !JsoncDocument.Parse(t.Json).Root.Has("region");

    /// <summary>
    /// The plan's kind for a course's theme. Null for a theme the plan doesn't know.
    /// </summary>
    public static string? TypeFor(string theme) => theme switch
    {
        "land" or "water" or "mountain" or "sky" or "rough" or "mixed" => theme,
        "swim" => "water",
        "climb" => "mountain",
        "fly" => "sky",
        _ => null,
    };

    /// <summary>
    /// Its result is compared with the "distance" strings in the plan rows and written into them,
    /// so plan rows and descriptors share one spelling.
    /// </summary>
    public static string Camel(DistanceClass d) => RuleSets.Camel(d.ToString());

    /// <summary>
    /// Index 0 of course "oak" gives "oak/1"; SplitSectionKey reverses this.
    /// </summary>
    public static string SectionKey(string course, int index) => $"{course}/{index + 1}";

    public static (string Course, int Index) SplitSectionKey(string key)
    {
        // The split happens at the last slash, so any slash inside the course key stays part of
        // the course.
        var slash = key.LastIndexOf('/');
        // "oak/3" gives ("oak", 2), while "oak/0", "oak/x", "/3" and a key without a slash all
        // throw; the count of sections is not checked here, Place does that.
        if (!(slash > 0 && int.TryParse(key.Substring(slash + 1), out var number)) || number < 1)
            throw new KeyNotFoundException($"There is no section '{key}'.");
        return (key.Substring(0, slash), number - 1);
    }

    /// <summary>
    /// A missing label falls back to a 1-based name, so index 0 reads "Section 1".
    /// </summary>
    public static string SectionName(Segment s, int index) =>
        s.Label.Length > 0 ? s.Label : $"Section {index + 1}";

    // ----------------------------------------------------------------- lists

    /// <summary>The same catalogue in the rule screen's own words, one listing each.</summary>
    public static IReadOnlyList<RuleEntry> Courses(ContentWorkspace ws, RuleSet set) =>
        All(ws).Select((t, i) => CourseEntry(set, t, i)).ToList();

    /// <summary>
    /// The index passed on is the track's position in All, the same one Courses assigns, so both
    /// listings number a course alike.
    /// </summary>
    public static RuleEntry? FindCourse(ContentWorkspace ws, RuleSet set, string key)
    {
        var all = All(ws);
        for (var i = 0; i < all.Count; i++)
            if (all[i].Course.Key == key) return CourseEntry(set, all[i], i);
        return null;
    }

    private static RuleEntry CourseEntry(RuleSet set, TrackInfo t, int index)
    {
        var doc = JsoncDocument.Parse(t.Json);
        // The whole descriptor becomes the entry's object; a root that isn't an object throws
        // instead of yielding an empty entry.
        return new RuleEntry(set, index, doc.ToJson(doc.Root) as JsonObject
            ?? throw new FormatException($"{Path.GetFileName(t.File)} isn't an object"))
        { File = t.File, Context = t };
    }

    // ---------------------------------------------------------- sections etc.

    /// <summary>One part across the catalogue — every obstacle, every other path.</summary>
    public static IReadOnlyList<RuleEntry> Parts(ContentWorkspace ws, RuleSet set, string? part = null) =>
        All(ws).SelectMany(t => PartsOf(set, t, part))
            .Select((e, i) => e with { Index = i }).ToList();

    /// <summary>
    /// With part null each entry is a whole section; otherwise it is that property of each section,
    /// and sections lacking it are skipped.
    /// </summary>
    public static IReadOnlyList<RuleEntry> PartsOf(RuleSet set, TrackInfo t, string? part)
    {
        var doc = JsoncDocument.Parse(t.Json);
        var list = doc.Root["segments"] is { Kind: JKind.Array } segments
            ? segments
            : throw new FormatException(Path.GetFileName(t.File) + " has no \"segments\" list");
        var entries = new List<RuleEntry>();
        // The loop stops at the shorter of the raw JSON list and the parsed segments, because each
        // entry needs both.
        for (var i = 0; i < list.Items.Count && i < t.Course.Segments.Length; i++)
        {
            var at = part is null ? list.Items[i] : list.Items[i][part];
            // Skipping keeps i equal to the segment index, so entry indexes can have gaps; Parts
            // renumbers them across the catalogue, but FindPart matches on these per-course
            // values.
            if (at is null) continue;
            var seg = t.Course.Segments[i];
            var name = SectionName(seg, i);
            if (part == "obstacle")
                name += ": " + (seg.Obstacle.Label.Length > 0
                    ? seg.Obstacle.Label
                    : RuleSets.Camel(seg.Obstacle.Kind.ToString()));
            if (part == "fork")
                name += ": " + (seg.Fork.Label.Length > 0 ? seg.Fork.Label : "other path");
            // Path points the entry's edits at the section itself or at its part, and KeyOverride
            // gives it the section key used by FindPart and Place.
            entries.Add(new RuleEntry(set, i, doc.ToJson(at) as JsonObject
                ?? throw new FormatException($"{Path.GetFileName(t.File)}: section {i + 1}{(part is null ? "" : "'s " + part)} isn't an object"))
            {
                Path = part is null ? SegmentsPath.Then(i) : SegmentsPath.Then(i).Then(part),
                KeyOverride = SectionKey(t.Course.Key, i),
                NameOverride = name,
                File = t.File,
                Context = new SectionPlace(t, i),
            });
        }

        return entries;
    }

    /// <summary>
    /// Returns null, rather than throwing, for a malformed key, an unknown course, an out-of-range
    /// section, or a section without the requested part.
    /// </summary>
    public static RuleEntry? FindPart(ContentWorkspace ws, RuleSet set, string key, string? part = null)
    {
        string course;
        int i;
        try { (course, i) = SplitSectionKey(key); }
        catch (KeyNotFoundException) { return null; }
        return Find(ws, course) is { } t
            ? PartsOf(set, t, part).FirstOrDefault(e => e.Index == i)
            : null;
    }

    /// <summary>
    /// Get throws for an unknown course, and the range check below throws for a section number past
    /// the end, so callers receive a valid segment.
    /// </summary>
    private static SectionPlace Place(ContentWorkspace ws, string key)
    {
        var (course, i) = SplitSectionKey(key);
        var t = Get(ws, course);
        if (i >= t.Course.Segments.Length)
            throw new KeyNotFoundException($"{t.Course.Name} has no section {i + 1}.");
        return new SectionPlace(t, i);
    }

    // --------------------------------------------------------------- section edits

    /// <summary>
    /// Adds a section after the given one — a blank run, or a copy of it — keeping the
    /// final straight last. Returns the new section's key.
    /// </summary>
    public static string AddSection(ContentWorkspace ws, string course, int after, bool copy = false)
    {
        var t = Get(ws, course);
        var count = t.Course.Segments.Length;
        // New sections are placed relative to an existing one; after = count or beyond is
        // rejected.
        if (after < 0 || after >= count)
            throw new KeyNotFoundException($"{t.Course.Name} has no section {after + 1}.");
        var at = t.Course.Segments[after];
        // The final straight has to end the course, so a new section can't outrun it.
        if (copy && at.Kind == SegmentKind.Final)
            throw new InvalidOperationException("The final straight can't be copied: a course has one, at the end.");
        var pos = after + 1;
        // A new section never lands after a trailing final straight. With 6 sections ending in a
        // final one and after = 5, pos is 6 and at2 is min(6, 5) = 5, so the run goes before the
        // final and its key is course/6. With after = 2, at2 is 3.
        var at2 = Math.Min(pos, t.Course.Segments[^1].Kind == SegmentKind.Final ? count - 1 : count);
        var text = ws.Read(t.File);
        // A copy duplicates the section at after into position at2; a blank one is a 200-long run.
        text = copy
            ? JsoncEdit.Duplicate(text, SegmentsPath, after, at2)
            : JsoncEdit.Insert(text, SegmentsPath, at2, new JsonObject
            {
                ["kind"] = "run",
                ["length"] = 200,
                ["label"] = "New section",
            });
        ws.Edit($"{t.Course.Name}: {(copy ? "copy " : "new section")}{(copy ? SectionName(at, after) : "")}",
            () => ws.Write(t.File, text));
        // The key comes from at2 rather than pos, so it names where the section actually went.
        return SectionKey(course, at2);
    }

    /// <summary>Removes a section; the final straight can't go: every course ends on one.</summary>
    public static void DeleteSection(ContentWorkspace ws, string key)
    {
        var p = Place(ws, key);
        if (p.Segment.Kind == SegmentKind.Final)
            throw new InvalidOperationException("The final straight stays: every course ends on one.");
        // The new text is computed before Edit, so the callback only writes.
        var text = JsoncEdit.Remove(ws.Read(p.Track.File), SegmentsPath.Then(p.Index));
        ws.Edit($"{p.Track.Course.Name}: delete {SectionName(p.Segment, p.Index)}",
            () => ws.Write(p.Track.File, text));
    }

    /// <summary>
    /// The final straight stays at the end: it's the stretch every race runs, whatever
    /// forked going in.
    /// </summary>
    public static string MoveSection(ContentWorkspace ws, string key, int to)
    {
        var p = Place(ws, key);
        if (p.Segment.Kind == SegmentKind.Final)
            throw new InvalidOperationException("The final straight stays at the end.");
        // The highest index a movable section may take: the one before a trailing final straight,
        // otherwise the last.
        var last = p.Track.Course.Segments[^1].Kind == SegmentKind.Final
            ? p.Count - 2 : p.Count - 1;
        // Out-of-range targets are clamped rather than rejected: with 6 sections ending in a final
        // one, to = 9 becomes 4 and to = -1 becomes 0.
        to = Math.Clamp(to, 0, last);
        // A move onto its own place writes nothing and keeps the key.
        if (to == p.Index)
            return key;
        var text = JsoncEdit.Move(ws.Read(p.Track.File), SegmentsPath, p.Index, to);
        ws.Edit($"{p.Track.Course.Name}: move {SectionName(p.Segment, p.Index)} " +
            $"{(to < p.Index ? "earlier" : "later")}", () => ws.Write(p.Track.File, text));
        // The returned key follows the moved section; the keys of the sections between its old and
        // new place shift by one.
        return SectionKey(p.Track.Course.Key, to);
    }

    public static void SetObstacleKind(ContentWorkspace ws, RuleEntry e, JsonNode kind)
    {
        // The file comes from the entry's rule set, so this works on any entry whose Path reaches
        // an object with a "kind".
        var file = e.Set.FileOf(e);
        var text = JsoncEdit.Set(ws.Read(file), e.Path.Then("kind"), kind);
        // This card's writer renames the stock label when the kind moves, unless the
        // designer wrote one of their own — "ditch" with "stony outcrop" would be wrong.
        var stock = !(e.Str("label") is { Length: > 0 } label) || ObstacleLabels.Values.Contains(label);
        // The label is replaced only when it is missing, empty or one of the stock labels, and
        // only when the new kind is a string with a stock label. So "stony outcrop" becomes
        // "ditch" when the kind turns to ditch, while a label the designer wrote stays as it is.
        if (stock && kind is JsonValue v && v.TryGetValue<string>(out var word)
            && ObstacleLabels.TryGetValue(word, out var named))
            text = JsoncEdit.Set(text, e.Path.Then("label"), named);
        ws.Write(file, text);
    }

    // ----------------------------------------------------------------- effects

    public static void AddObstacle(ContentWorkspace ws, string key)
    {
        var p = Place(ws, key);
        var seg = p.Segment;
        if (seg.Obstacle is not null)
            throw new InvalidOperationException($"{SectionName(seg, p.Index)} has an obstacle already.");
        // Only the four kinds listed in ObstacleKinds accept an obstacle.
        if (Array.IndexOf(ObstacleKinds, seg.Kind) < 0)
            throw new InvalidOperationException("Obstacles go on run, hazard, swim and climb sections.");
        // Hazard gets a boulder, swim a whirlpool, and run or climb a rock; all three are keys of
        // ObstacleLabels, so the lookup below finds a label.
        var kind = seg.Kind switch { SegmentKind.Hazard => "boulder", SegmentKind.Swim => "whirlpool", _ => "rock" };
        // The obstacle starts at half the section's length, with lanes 0 and 5.
        var obstacle = new JsonObject
        {
            ["kind"] = kind,
            ["at"] = seg.Length / 2,
            ["lanes"] = new JsonArray(0, 5),
            ["label"] = ObstacleLabels[kind],
        };
        var text = JsoncEdit.Set(ws.Read(p.Track.File), SegmentsPath.Then(p.Index).Then("obstacle"), obstacle);
        ws.Edit($"{p.Track.Course.Name}: an obstacle on {SectionName(seg, p.Index)}", () => ws.Write(p.Track.File, text));
    }

    /// <summary>
    /// Gives a section another path beside it: a flight over it, open to fliers.
    /// </summary>
    public static void AddFork(ContentWorkspace ws, string key)
    {
        var p = Place(ws, key);
        var seg = p.Segment;
        if (seg.Fork is not null)
            throw new InvalidOperationException($"{SectionName(seg, p.Index)} has another path already.");
        if (seg.Kind == SegmentKind.Final)
            throw new InvalidOperationException("The final straight has one path: everyone races it.");
        // A little longer than the section it runs beside, and gated on a flier.
        var length = Math.Max(10, (int)Math.Round(seg.Length * 1.2 / 10) * 10);
        // The rounding above works out as follows: a 360-long section gives 432, which rounds to
        // 430; a 7-long one gives 8.4, which rounds to 10; Math.Max keeps the result at 10 or
        // more.
        var fork = new JsonObject
        {
            ["kind"] = "fly",
            ["length"] = length,
            ["requires"] = "fly:B",
            ["label"] = "glide overhead",
        };
        var text = JsoncEdit.Set(ws.Read(p.Track.File), SegmentsPath.Then(p.Index).Then("fork"), fork);
        ws.Edit($"{p.Track.Course.Name}: another path beside {SectionName(seg, p.Index)}",
            () => ws.Write(p.Track.File, text));
    }

    /// <summary>
    /// The last argument is only the wording used in the edit's label.
    /// </summary>
    public static void RemoveObstacle(ContentWorkspace ws, string key) => RemovePart(ws, key, "obstacle", "its obstacle");
    public static void RemoveFork(ContentWorkspace ws, string key) => RemovePart(ws, key, "fork", "its other path");

    private static void RemovePart(ContentWorkspace ws, string key, string part, string what)
    {
        var p = Place(ws, key);
        var path = SegmentsPath.Then(p.Index).Then(part);
        var text = ws.Read(p.Track.File);
        // Removing a part that isn't there throws instead of quietly writing an unchanged file.
        if (JsoncDocument.Parse(text).Find(path) is null)
            throw new InvalidOperationException($"{SectionName(p.Segment, p.Index)} has no {(part == "fork" ? "other path" : part)}.");
        text = JsoncEdit.Remove(text, path);
        ws.Edit($"{p.Track.Course.Name}: take {what} off {SectionName(p.Segment, p.Index)}",
            () => ws.Write(p.Track.File, text));
    }

    // ------------------------------------------------------------------ courses

    /// <summary>
    /// A new course at a venue, from the stock template or copied section by section from
    /// another under a new name — with its plan entry and its tiles.
    /// </summary>
    public static string NewCourse(ContentWorkspace ws, string name, string venue, string? copyOf = null)
    {
        // Trimming comes first, so a name made only of spaces counts as empty.
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Give it a name.");
        var catalog = TrackPlan.Catalog(ws);
        var place = catalog.Venue(venue) ?? throw new ArgumentException($"There is no venue '{venue}'.");
        var tracks = All(ws);
        // Keys from descriptor files and from plan rows are both reserved, so a plan row without a
        // file still blocks its key.
        var key = RuleSet.UniqueKey(
            tracks.Select(t => t.Course.Key).Concat(catalog.Venues.SelectMany(x => x.Courses.Select(c => c.Key))),
            name);
        var file = TrackPlan.FileFor(place.Region, key);
        // The clash is found before anything is written.
        if (ws.Exists(file)) throw new InvalidOperationException($"{file} is there already.");
        // An unknown copyOf throws through Get.
        var source = copyOf is null ? null : Get(ws, copyOf);
        string text;
        if (source is not null)
        {
            text = ws.Read(source.File);
            text = JsoncEdit.Set(text, JPath.Of("key"), key);
            text = JsoncEdit.Set(text, JPath.Of("name"), name);
            // This picks the anchor handed to JsoncEdit.Set along with region, venue and distance:
            // "description" when the copy has one, otherwise "segments".
            var after = JsoncDocument.Parse(text).Root.Has("description") ? "description" : "segments";
            // This has to be read before venue is set below, because it records whether the source
            // itself carried a venue.
            var ran = JsoncDocument.Parse(text).Root.Has("venue");
            text = JsoncEdit.Set(text, JPath.Of("region"), place.Region, after);
            text = JsoncEdit.Set(text, JPath.Of("venue"), place.Key, after);
            text = JsoncEdit.Set(text, JPath.Of("distance"), Camel(source.Distance), after);
            // Weather that only repeats the old venue's board follows the copy to its new
            // venue; odds the course set for itself stay.
            var written = JsoncDocument.Parse(text).Root["weather"] is not null;
            var shared = catalog.Venue(source.Venue);
            // Written odds count as the venue's only when they match the source venue's board,
            // with zero weights dropped and case ignored. With no weather written, they count as
            // the venue's only when the source had no venue. Odds are swapped for the new venue's
            // board only when the venue changes.
            var belongs = written ? shared is not null && SameOdds(source.Course.Weather, shared.Weather) : !ran;
            if (place.Key != source.Venue && belongs)
                text = JsoncEdit.Set(text, JPath.Of("weather"), Odds(place.Weather), after);
        }
        else text = Template(ws, key, name, place);

        var plan = ws.Read("game/content/pokemon/tracks.json");
        // The plan row defaults to the mile distance and to "land" when there is no source or its
        // theme has no plan kind.
        var kind = new JsonObject
        {
            ["key"] = key,
            ["distance"] = Camel(source?.Distance ?? DistanceClass.Mile),
            ["type"] = TypeFor(source?.Course.Theme ?? "land") ?? "land",
        };
        var v = Array.FindIndex(catalog.Venues, x => x.Key == place.Key);
        var found = source is not null
            ? Array.FindIndex(place.Courses, c => c.Key == source.Course.Key)
            : -1;
        // A copy within the same venue goes right after its source; otherwise the row goes at the
        // end of the venue's list.
        var at = found >= 0 ? found + 1 : place.Courses.Length;
        plan = JsoncEdit.Insert(plan, JPath.Of("venues", v, "courses"), at, kind);
        // The result is null when the source has no tiles or the region has no scene file, and
        // then no scene is written.
        var scenes = source is null ? null : CopyScene(ws, source.Course.Key, key, place.Region);
        // Writes happen only here, after every text is built, so a failure while preparing leaves
        // the workspace as it was.
        ws.Edit(source is null ? $"New course: {name}" : $"Duplicate {source.Course.Name} as {name}", () =>
        {
            ws.Write(file, text);
            ws.Write("game/content/pokemon/tracks.json", plan);
            if (scenes is (var path, var body)) ws.Write(path, body);
        });
        return key;
    }

    public static void DeleteCourse(ContentWorkspace ws, string key)
    {
        var t = Get(ws, key);
        // Prototype courses are recognised as having no "region", and they are refused.
        if (IsPrototype(t))
            throw new InvalidOperationException("The prototype's three courses stay: the tests and the career's early races run on them.");
        var plan = ws.Read("game/content/pokemon/tracks.json");
        // A course the plan doesn't list is still deleted; only its missing row is skipped.
        if (PlanEntry(plan, key) is (var v, var c))
            plan = JsoncEdit.Remove(plan, JPath.Of("venues", v, "courses", c));
        var scenes = new List<(string Path, string Text)>();
        // Every scene file holding the key is cleared, not just the last one that SceneFile would
        // find.
        foreach (var s in SceneFiles(ws))
        {
            var body = ws.Read(s);
            if (JsoncDocument.Parse(body).Find(JPath.Of("courses", key)) is not null)
                scenes.Add((s, JsoncEdit.Remove(body, JPath.Of("courses", key))));
        }

        ws.Edit($"Delete course {t.Course.Name}", () =>
        {
            ws.Delete(t.File);
            ws.Write("game/content/pokemon/tracks.json", plan);
            foreach (var (path, body) in scenes) ws.Write(path, body);
        });
    }

    /// <summary>
    /// Where this course is used: the regions' crown races, the plan's big race and the
    /// race calendar's entries.
    /// </summary>
    public static IEnumerable<string> Users(ContentWorkspace ws, TrackInfo t)
    {
        var key = t.Course.Key;
        var catalog = TrackPlan.Catalog(ws);
        // Each region whose crown is this course counts as one use.
        foreach (var region in catalog.Regions.Where(r => r.Crown == key))
            yield return $"{region.Name}'s crown race (the track plan)";
        // Only a plan entry with a non-empty race name is reported.
        if (catalog.Planned(key) is (_, var entry) && entry?.Race is { Length: > 0 } race)
            yield return $"The plan's big race here: {race}";

        // A missing scenario file or a non-array "races" yields no entries; a race without a name
        // is shown by its key.
        if (ws.ReadOptional(ScenarioFile) is { } scenario
            && JsoncDocument.Parse(scenario).Root["races"] is { Kind: JKind.Array } races)
            foreach (var r in races.Items.Where(r => r["course"]?.AsString() == key))
                yield return $"Race calendar: {r["name"]?.AsString() ?? r["key"]?.AsString()} (turn {r["turn"]?.AsInt()})";
    }
}
