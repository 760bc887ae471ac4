/*
 * Declares the rule sets that the Courses and Track plan tools read: each one names the content
 * file and list it edits, how entries are listed and found, the fields shown, and hooks run on
 * store, tidy, remove and usage queries. Course, section, obstacle and other-path sets work on
 * per-course files through CourseBook, while venue and region sets edit the shared tracks file
 * through TrackPlan and JsoncEdit. A field's Refuse returns a message to block a value or null to
 * accept it, and ShowWhen hides fields a section's kind does not use; TidySection then strips
 * fields a changed kind left behind. Lambdas cast each entry's Context to TrackInfo or
 * SectionPlace, so each must run only on entries of its own set. A venue weather change carries
 * into courses still on the old odds, and a venue that still has courses cannot be deleted.
 */
using System.Text.Json.Nodes;
using TorsaTec.Design.Jsonc;
using TorsaTec.Design.Rules;
using TorsaTec.Sim;

namespace TorsaTec.Design.Courses;

/// <summary>
/// The rule sets of the Courses tool (courses, sections, obstacles and other paths) and of the
/// Track plan tool (venues and regions), with a change refused when it would leave a course unplayable.
/// </summary>
public static class CourseSets
{
    /// <summary>
    /// Running styles offered by a course's favours field.
    /// </summary>
    static readonly string[] Styles = ["frontRunner", "paceChaser", "lateSurger", "endCloser"];
    /// <summary>
    /// Distance classes offered by a course's distance field, whose Read passes the track's
    /// distance through CourseBook.Camel before comparing it with these.
    /// </summary>
    static readonly string[] Distances = ["sprint", "mile", "medium", "long"];
    /// <summary>
    /// Weather keys for the odds fields of both courses and venues; the course placeholder and the
    /// venue default use only these keys.
    /// </summary>
    static readonly string[] WeatherNames =
        ["clear", "rain", "sun", "sandstorm", "snow"];
    /// <summary>
    /// Type names; BuildRequires turns each into a "type:" requirement with a capitalised label, so
    /// "fire" becomes key "type:fire", label "Fire types".
    /// </summary>
    static readonly string[] Types =
        ["normal", "fire", "water", "electric", "grass", "ice",
         "fighting", "poison", "ground", "flying", "psychic", "bug",
         "rock", "ghost", "dragon", "dark", "steel", "fairy"];
    /// <summary>
    /// Grades ordered from best to worst; BuildRequires makes one key per grade for each of fly,
    /// swim and climb, adding "or better" to every grade but S.
    /// </summary>
    static readonly string[] GradeNames = ["S", "A", "B", "C", "D", "E", "F", "G"];

    /// <summary>The courses: name, region, venue, distance, favours, odds, description and sections.</summary>
    public static readonly RuleSet Courses = new()
    {
        Key = "courses",
        Title = "Courses",
        Singular = "course",
        Area = "Courses",
        File = "game/content/pokemon/courses",
        List = "", // courses are the files themselves
        Source = CourseBook.Courses,
        Lookup = CourseBook.FindCourse,
        Tidy = CourseBook.SyncPlan,
        Remove = CourseBook.DeleteCourse,
        UsedBy = (ws, e) => CourseBook.Users(ws, TrackOf(e)),
        Blurb =
            "Each course is a run of sections from the gate to the final straight. Its venue places it "
            + "in a region; the track plan lists it there with its distance and type, and the track check "
            + "races it.",
        Fields =
        [
            new RuleField("key", "Key", FieldKind.Key,
                "How the plan, the race calendar and saved careers name this course. " + "Set when it is made.")
            { Required = true, Group = "About" },
            new RuleField("name", "Name", FieldKind.Text, "What players see.") { Required = true, Default = "", Group = "About" },
            new RuleField("theme", "Ground", FieldKind.Choice, "What the course is about. " + "The plan's type follows it.")
            {
                Required = true, Default = "land", Group = "About", Column = "Ground",
                Choices = ["land", "water", "mountain", "sky", "rough", "mixed", "swim", "climb", "fly"],
                ChoiceHints = new()
                {
                    ["land"] = "Mostly running. The career grades racers on running here.",
                    ["water"] = "Lots of water. The career still grades racers on running here.",
                    ["mountain"] = "Lots of climbing. The career still grades racers on running here.",
                    ["sky"] = "Lots of flying. The career still grades racers on running here.",
                    ["rough"] = "Hazards most of the way. The career grades racers on running here.",
                    ["mixed"] = "A bit of everything. The career grades racers on running here.",
                    ["swim"] = "A water course the career grades racers on swimming for (the "
                        + "prototype's Cerulean Cape). The plan calls it water.",
                    ["climb"] = "A mountain course the career grades racers on climbing for (the "
                        + "prototype's Mt. Silver Ridge). The plan calls it mountain.",
                    ["fly"] = "A sky course the career grades racers on flying for. The plan calls "
                        + "it sky.",
                },
            },
            new RuleField("region", "Region", FieldKind.Info, "From its venue.")
            { Group = "About", Column = "Region",
              Read = (ws, e) => RegionName(ws, TrackOf(e).Region) },
            new RuleField("venue", "Venue", FieldKind.Ref,
                "Where it is raced. Moving it to a venue in another region moves its file to "
                + "that region's folder.")
            {
                RefTo = "venue", Required = true, Group = "About", Column = "Venue",
                Read = (ws, e) => TrackOf(e).Venue,
                Refuse = (e, v) => CourseBook.IsPrototype(TrackOf(e))
                    ? "The prototype's three courses stay at their venues. Duplicate one to make a "
                      + "course for another venue."
                    : null
            },
            new RuleField("distance", "Distance", FieldKind.Choice,
                "The class it is built as, by winning time (the track check measures it "
                + "against the class's band).")
            {
                Required = true, Default = "mile", Choices = Distances, Group = "About", Column = "Dist",
                Read = (ws, e) => CourseBook.Camel(TrackOf(e).Distance),
                Store = (ws, e, v) =>
                {
                    // The distance Store writes the plan first and the course file second, each as
                    // a separate workspace write.
                    var tr = TrackOf(e);
                    // Only courses that CourseBook.IsPrototype reports also get the new distance
                    // in their plan entry, keyed by course key; other courses keep it in their
                    // file alone.
                    if (CourseBook.IsPrototype(tr)) CourseBook.SetPlanField(ws, tr.Course.Key, "distance", v);
                    ws.Write(tr.File,
                        JsoncEdit.Set(ws.Read(tr.File), JPath.Of("distance"), v, pastField: "weather"));
                }
            },
            new RuleField("favours", "Favours", FieldKind.Choice,
                "A running style the course is built to favour: the track check lets that style "
                + "win up to 3 times its share.")
            { Choices = Styles, Unset = "None", Group = "About" },
            new RuleField("weather", "Weather", FieldKind.Odds,
                "The chance of each weather at the gate (weights; they usually add up to " + "100). A course's odds are usually its venue's.")
            {
                Choices = WeatherNames, Max = 100, Unset = "Default (50 clear, 20 rain, 10 each of the rest)",
                Placeholder = new JsonObject
                {
                    ["clear"] = 50, ["rain"] = 20, ["sun"] = 10, ["sandstorm"] = 10, ["snow"] = 10
                },
                Group = "Weather"
            },
            new RuleField("description", "Description", FieldKind.Text,
                "A line or two on what the course is like, for the career's race " + "list.")
            { Required = true, Default = "", Group = "About" },
            new RuleField("segments", "Sections", FieldKind.Info, "")
            { Required = true, Group = "Hidden",
              Read = (ws, e) => TrackOf(e).Course.Segments.Length },
            new RuleField("race", "Big race", FieldKind.Text,
                "The race the plan suggests for the career calendar here (a Badge Cup is " + "a G1). The track plan keeps it.")
            {
                Default = "", Group = "About",
                Read = (ws, e) => TrackPlan.Catalog(ws).Planned(TrackOf(e).Course.Key)
                    ?.Item2.Race ?? "",
                Store = (ws, e, v) => CourseBook.SetPlanField(ws, TrackOf(e).Course.Key, "race", v)
            },
        ]
    };

    /// <summary>
    /// Hints for the hazard field's choices; "none" has no entry, so it shows no hint.
    /// </summary>
    static readonly Dictionary<string, string> HazardHints = new()
    {
        ["sand"] = "Slows all but Rock, Ground and Steel types.",
        ["ice"] = "Slows all but Ice types and fliers; slower still in snow.",
        ["mud"] = "Slows all but Ground and Water types and fliers.",
        ["tallGrass"] = "Slows all but Grass and Bug types and fliers; Grass types get "
            + "faster.",
        ["embers"] = "Slows all but Fire types (fliers too).",
        ["toxicMarsh"] = "Slows all but Poison and Steel types and fliers.",
    };

    /// <summary>One course's sections, one table at a time.</summary>
    public static readonly RuleSet Sections = new()
    {
        Key = "sections",
        Title = "Sections",
        Singular = "section",
        Area = "Courses",
        File = "game/content/pokemon/courses",
        List = "segments",
        Record = typeof(Segment),
        Source = (ws, set) => CourseBook.Parts(ws, set),
        Lookup = (ws, set, key) => CourseBook.FindPart(ws, set, key),
        Tidy = TidySection,
        Copy = (ws, key) =>
        {
            // A section key packs the course file and the section's index; both parts are split
            // back out so AddSection can place the copy in the same course.
            var (file, index) = CourseBook.SplitSectionKey(key);
            return CourseBook.AddSection(ws, file, index, true);
        },
        Remove = CourseBook.DeleteSection,
        Blurb = "A stretch of the course: running, swimming, flying, climbing, a hazard, " + "a berry tree, a puzzle stop or the final straight.",
        Fields =
        [
            new RuleField("kind", "Kind", FieldKind.Choice,
                "What racers do here.")
            {
                // A new section defaults to "run", which passes the Refuse below on any section
                // but the last.
                Required = true, Default = "run", Group = "Section",
                Choices = ["run", "swim", "fly", "climb", "hazard", "berry", "focus", "final"],
                ChoiceHints = new()
                {
                    ["run"] = "Running. Bends, terrains and obstacles go on running sections.",
                    ["swim"] = "Swimming, at each racer's Swim grade.",
                    ["fly"] = "Flying, at each racer's Fly grade.",
                    ["climb"] = "Climbing, at each racer's Climb grade.",
                    ["hazard"] = "Running through a hazard (sand, ice ...) that slows all but the " +
                        "types it spares.",
                    ["berry"] = "A berry tree: racers stop to shake down a berry and eat it " +
                        "(Power shakes it faster).",
                    ["focus"] = "A puzzle stop: Focus decides who reads it at once and who is " +
                        "stumped.",
                    ["final"] = "The final straight, where the race is won. Every course ends on one.",
                },
                Refuse = (e, v) =>
                {
                    // PlaceOf casts the entry's context to SectionPlace, whose IsLast tells
                    // whether this is the course's last section.
                    var place = PlaceOf(e);
                    var kind = Str(v);
                    // Together with the next check this keeps a single final straight at the end:
                    // on a three-section course, setting section 3 to "run" is refused here, and
                    // setting section 2 to "final" is refused below.
                    if (place.IsLast && kind != "final") return "The last section is the final straight: " +
                        "every course ends on one.";
                    if (!place.IsLast && kind == "final") return "Only the last section is the final " +
                        "straight.";
                    return null;
                }
            },
            new RuleField("hazard", "Hazard", FieldKind.Choice,
                "What slows the field here.")
            {
                Default = "none", Unset = "None", Group = "Section",
                Choices = ["none", "sand", "ice", "mud", "tallGrass", "embers", "toxicMarsh"],
                ChoiceHints = HazardHints,
                ShowWhen = e => Str(e.Get("kind")) == "hazard",
                Refuse = (e, v) =>
                {
                    // The kind is read from the entry's stored values, not from a pending change,
                    // so kind and hazard have to be changed in an order that never pairs them
                    // wrongly.
                    bool hazardSection = Str(e.Get("kind")) == "hazard";
                    // Str reads a missing or non-string hazard as "", so a hazard section with no
                    // hazard field is refused like one set to "none"; a run section given "ice" is
                    // refused by the next check.
                    if (hazardSection && Str(v) is "" or "none")
                        return "A hazard section needs a hazard. Change its kind to make it plain running.";
                    if (!hazardSection && Str(v) is not ("" or "none"))
                        return "Only hazard sections have a hazard: change the kind to hazard first.";
                    return null;
                }
            },
            new RuleField("length", "Length", FieldKind.Int, "Metres along the main path.")
            {
                Required = true, Default = 200, Min = 10, Max = 3000, Unit = " m", Group = "Section",
                Refuse = (e, v) =>
                {
                    // Checks the new length against the obstacle already stored on the section:
                    // with an obstacle 150 m in, 149 is refused while 150 is accepted, on top of
                    // the 10 to 3000 m limits.
                    var obstacle = PlaceOf(e).Segment.Obstacle;
                    return obstacle is not null && CourseSets.Int(v) < obstacle.At
                        ? $"Its obstacle sits {obstacle.At} m in: move the obstacle first, or keep the section " +
                          "at least that long."
                        : null;
                }
            },
            new RuleField("label", "Label", FieldKind.Text,
                "Its name: the race calls it out, and the race view draws its scene by " + "it.")
            { Default = "", Group = "Section" },
            new RuleField("bend", "Bend", FieldKind.Int,
                "How tight a bend it is: 0 straight, 1 gentle to 3 tight, 4 a hairpin. Above 0 it turns " +
                "left, below 0 right (-4 a hairpin right). Racers out wide run further; corner skills " +
                "fire on bends.")
            {
                Default = 0, Min = -4, Max = 4, Group = "Section",
                ShowWhen = e => CanBend(Str(e.Get("kind"))),
                Refuse = (e, v) => Int(v) != 0 && !CanBend(Str(e.Get("kind")))
                    ? "Only running, hazard and final sections bend."
                    : null
            },
            new RuleField("terrain", "Terrain", FieldKind.Choice,
                "A terrain zone over the main path (racers on the ground feel it), like the games' " +
                "Electric Terrain.")
            {
                Default = "none", Unset = "None", Group = "Section",
                Choices = ["none", "electric", "grassy", "psychic", "misty"],
                ChoiceHints = new()
                {
                    ["none"] = "No terrain zone.",
                    ["electric"] = "Electric Terrain: Electric moves hit harder; no falling asleep.",
                    ["grassy"] = "Grassy Terrain: heals racers on the ground; Grass moves hit harder.",
                    ["psychic"] = "Psychic Terrain: Psychic moves hit harder; no priority moves.",
                    ["misty"] = "Misty Terrain: keeps status conditions off; Dragon moves are weaker.",
                },
                ShowWhen = e => Grounded(Str(e.Get("kind"))),
                Refuse = (e, v) => Str(v) is not ("" or "none") && !Grounded(Str(e.Get("kind")))
                    ? "Terrains lie on the ground: not on swimming, flying or climbing sections."
                    : null
            },
            new RuleField("downhill", "Downhill", FieldKind.Bool,
                "The main path runs downhill. On a bend, weight costs more and a racer may drift wide " +
                "(tuning.json's \"downhill\"); the \"downhill\" word in a condition reads it too.")
            {
                Default = false, Group = "Section",
                ShowWhen = e => CanBend(Str(e.Get("kind"))),
                Refuse = (e, v) => Bool(v) && !CanBend(Str(e.Get("kind")))
                    ? "Only running, hazard and final sections run downhill."
                    : null
            },
            new RuleField("banked", "Banked", FieldKind.Bool,
                "The bend's track tilts up toward its outside: its outside lanes cost less extra " +
                "ground and the bend less speed (tuning.json's \"bank\").")
            {
                Default = false, Group = "Section",
                ShowWhen = e => CanBend(Str(e.Get("kind"))) && Int(e.Get("bend")) != 0,
                Refuse = (e, v) => Bool(v) && !(CanBend(Str(e.Get("kind"))) && Int(e.Get("bend")) != 0)
                    ? "Only bends are banked: give the section a bend first."
                    : null
            },
            new RuleField("obstacle", "Obstacle", FieldKind.Info, "") { Group = "Hidden" },
            new RuleField("fork", "Other path", FieldKind.Info, "") { Group = "Hidden" },
        ]
    };

    /// <summary>A course's field-move obstacles, one at a time.</summary>
    public static readonly RuleSet Obstacles = new()
    {
        Key = "obstacles",
        Title = "Obstacles",
        Singular = "obstacle",
        Area = "Courses",
        File = "game/content/pokemon/courses",
        List = "segments",
        Record = typeof(Obstacle),
        CanAdd = false,
        CantAddReason = "Add an obstacle from its section.",
        Source = (ws, set) => CourseBook.Parts(ws, set, "obstacle"),
        Lookup = (ws, set, key) => CourseBook.FindPart(ws, set, key, "obstacle"),
        Remove = CourseBook.RemoveObstacle,
        Blurb = "A field-move obstacle across part of the track (with field obstacles on): racers that " +
            "know the move clear it, the rest bash through or steer round.",
        Fields =
        [
            new RuleField("kind", "Kind", FieldKind.Choice,
                "What it is, and so what clears it.")
            {
                // Kind changes go through CourseBook.SetObstacleKind rather than a plain write of
                // the field.
                Required = true, Default = "rock", Group = "Obstacle",
                Store = CourseBook.SetObstacleKind,
                Choices = ["tree", "boulder", "rock", "whirlpool"],
                ChoiceHints = new()
                {
                    ["tree"] = "A small tree: Cut clears it, and Fire types burn it down.",
                    ["boulder"] = "A boulder: Strength pushes it aside.",
                    ["rock"] = "Cracked rocks: Rock Smash, or a Fighting, Rock, Ground " +
                        "or Steel type.",
                    ["whirlpool"] = "A whirlpool: Surf, Waterfall or Whirlpool, or a Water type. " +
                        "Only fliers pass over it.",
                }
            },
            new RuleField("at", "Where", FieldKind.Int, "Metres into the section.")
            {
                Required = true, Default = 0, Max = 3000, Unit = " m", Group = "Obstacle",
                Refuse = (e, v) => CourseSets.Int(v) > PlaceOf(e).Segment.Length
                    ? $"The section is {PlaceOf(e).Segment.Length} m long."
                    : null
            },
            new RuleField("lanes", "Lanes", FieldKind.Range,
                "The lanes it covers, 0 (the rail) to 11. Racers in the open lanes run past it.")
            { Min = 0, Max = 11, Unset = "All lanes", Group = "Obstacle" },
            new RuleField("label", "Label", FieldKind.Text,
                "What the race calls it: \"runs into the LABEL!\".")
            { Default = "", Group = "Obstacle" },
            new RuleField("regrow", "Grows back", FieldKind.Int,
                "Seconds after it is cleared until it is back (0: never), with obstacle "
                + "regrowth on.")
            { Default = 0, Max = 120, Unit = " s", Group = "Obstacle" },
        ]
    };

    /// <summary>
    /// Static initialisers run in textual order, so this map and the next must be declared before
    /// Forks, which reads them; BuildRequires in turn needs GradeNames and Types, declared above
    /// it.
    /// </summary>
    static readonly Dictionary<string, string> RequiresLabels
        = BuildRequires().ToDictionary(r => r.Key, r => r.Label);

    /// <summary>
    /// Each call to BuildRequires runs the iterator anew, yielding the same keys in the same order,
    /// and no key repeats, so ToDictionary does not throw on a duplicate.
    /// </summary>
    static readonly Dictionary<string, string> RequiresHints
        = BuildRequires().ToDictionary(r => r.Key, r => r.Hint);

    /// <summary>A course's alternate paths, one at a time.</summary>
    public static readonly RuleSet Forks = new()
    {
        Key = "forks",
        Title = "Other paths",
        Singular = "other path",
        Area = "Courses",
        File = "game/content/pokemon/courses",
        List = "segments",
        Record = typeof(ForkPath),
        CanAdd = false,
        CantAddReason = "Add another path from its section.",
        Source = (ws, set) => CourseBook.Parts(ws, set, "fork"),
        Lookup = (ws, set, key) => CourseBook.FindPart(ws, set, key, "fork"),
        Remove = CourseBook.RemoveFork,
        Blurb = "A second way past a section for the racers it suits: a glide over the water for "
            + "good fliers, a drift through the walls for ghosts.",
        Fields =
        [
            new RuleField("kind", "Kind", FieldKind.Choice,
                "What racers do on it.")
            {
                // The default "fly:B" on the requires field below is one of the keys BuildRequires
                // yields.
                Required = true, Default = "fly", Group = "Other path",
                Choices = ["run", "swim", "fly", "climb"]
            },
            new RuleField("length", "Length", FieldKind.Int,
                "Metres along it (often longer than the main path, but quicker for " + "the racers it suits).")
            { Required = true, Default = 200, Min = 10, Max = 3000, Unit = " m", Group = "Other path" },
            new RuleField("requires", "Who takes it", FieldKind.Choice,
                "Racers who fit take it; the rest stay on the main path.")
            {
                Required = true, Default = "fly:B", Group = "Other path",
                Choices = [.. BuildRequires().Select(r => r.Key)],
                ChoiceLabels = RequiresLabels, ChoiceHints = RequiresHints
            },
            new RuleField("label", "Label", FieldKind.Text,
                "What the race calls it: \"takes the LABEL!\".")
            { Default = "", Group = "Other path" },
        ]
    };

    /// <summary>The requirements a fork may ask of the racers: kind and grade, air, phase or type.</summary>
    static IEnumerable<(string Key, string Label, string Hint)> BuildRequires()
    {
        // Yields 44 requirements in all: 3 movement kinds times 8 grades, then 2 route keys, then
        // 18 type keys.
        foreach (var (kind, label, stat) in new[]
        {
            ("fly", "Fliers", "Fly"), ("swim", "Swimmers", "Swim"), ("climb", "Climbers", "Climb"),
        })
        {
            // For "climb" and "C" this gives key "climb:C", label "Climbers, C or better" and hint
            // "Racers with a Climb grade of C or better take it."; for "S" the label is just
            // "Fliers, S".
            foreach (var grade in GradeNames)
                yield return ($"{kind}:{grade}", $"{label}, {grade}" + (grade == "S" ? "" : " or better"),
                    $"Racers with a {stat} grade of {grade}{(grade == "S" ? "" : " or better")} take it.");
        }

        // Route keys are listed after the grade keys and before the type keys, and Forks' choice
        // list keeps that order.
        yield return ("route:air", "Air racers", "Racers that race in the air (most Flying types) take it.");
        yield return ("route:phase", "Phasing racers", "Racers that drift through walls (Ghosts) take it.");
        // The label capitalises only the first letter and slices the rest, which relies on every
        // name in Types being non-empty; "psychic" becomes "Psychic types".
        foreach (var type in Types)
            yield return ($"type:{type}", $"{char.ToUpperInvariant(type[0])}{type[1..]} types",
                $"{char.ToUpperInvariant(type[0])}{type[1..]} types take it.");
    }

    /// <summary>The venues, for the Track plan tool: names, weather, and which courses are raced where.</summary>
    public static readonly RuleSet Venues = new()
    {
        Key = "venues",
        Title = "Venues",
        Singular = "venue",
        Area = "Track plan",
        File = "game/content/pokemon/tracks.json",
        List = "venues",
        // Changing a venue brings the plan entries of the courses raced there back in step.
        Tidy = (ws, key) =>
        {
            // The matching courses are gathered into a list before any SyncPlan write, so the loop
            // does not enumerate CourseBook.All while the workspace changes.
            foreach (var t in CourseBook.All(ws).Where(t => t.Venue == key).ToList())
                CourseBook.SyncPlan(ws, t.Course.Key);
        },
        Remove = DeleteVenue,
        UsedBy = (ws, e) => CourseBook.All(ws)
            .Where(t => t.Venue == e.Key)
            .Select(t => $"{t.Course.Name} ({CourseBook.Camel(t.Distance)})"),
        Blurb = "The places courses are raced: a region's routes, towns and landmarks, "
            + "each with its own weather and a course for each distance it hosts.",
        // How many courses are raced at this venue, and its weather odds.
        Describe = (ws, e) =>
        {
            // Courses count as at this venue when their track's Venue equals the venue key.
            var courses = CourseBook.All(ws).Where(t => t.Venue == e.Key).ToList();
            // A missing or non-object weather value gives null here, which the next line turns
            // into a total of 0.
            var odds = e.Values["weather"] as JsonObject;
            // Weights that are not integers count as 0 through Int.
            int total = odds is not null ? odds.Sum(kv => CourseSets.Int(kv.Value)) : 0;
            // Each weight is shown as its share of the total, rounded to a whole percent: clear
            // 70, rain 20, sun 10 gives "clear 70%, rain 20%, sun 10%", and 1, 1, 1 gives 33%
            // each; with a total of 0 no division happens and the default odds are named.
            var mix = total > 0
                ? string.Join(", ", odds.Select(kv => $"{kv.Key} {100.0 * CourseSets.Int(kv.Value) / total:0}%"))
                : "the default odds";
            // One course reads "1 course (Name)"; two or more take the plural and list every name.
            return courses.Count > 0
                ? $"{courses.Count} course{(courses.Count == 1 ? "" : "s")} " +
                  $"({string.Join(", ", courses.Select(t => t.Course.Name))}). " +
                  $"Weather: {mix}."
                : $"No courses yet. Weather: {mix}.";
        },
        Fields =
        [
            new RuleField("key", "Key", FieldKind.Key, "How courses name their venue. Set when it is made.")
                { Required = true, Group = "About" },
            new RuleField("region", "Region", FieldKind.Ref, "The region it is in. Its courses' files " + "move with it.")
                { RefTo = "region", Required = true, Default = "kanto", Group = "About", Column = "Region" },
            new RuleField("name", "Name", FieldKind.Text, "What players see.") { Required = true, Default = "", Group = "About" },
            new RuleField("basis", "Based on", FieldKind.Text, "The places in the games it is " + "drawn from.")
                { Required = true, Default = "", Group = "About" },
            new RuleField("personality", "Personality", FieldKind.Text, "What racing here is like: " + "its twist, who it suits.")
                { Required = true, Default = "", Group = "About" },
            new RuleField("weather", "Weather", FieldKind.Odds,
                "The chance of each weather here (weights; they usually add up to 100). " + "Courses with the venue's old " +
                "odds take the new ones.")
            {
                Required = true, Default = new JsonObject { ["clear"] = 70, ["rain"] = 20, ["sun"] = 10, },
                Choices = WeatherNames, Max = 100, Group = "Weather",
                Store = SetVenueWeather
            },
            new RuleField("courses", "Courses", FieldKind.Info,
                "The courses raced here, from the Courses tool.")
            { Required = true, Default = new JsonArray(), Group = "Hidden", Column = "Courses",
              Read = (ws, e) => e.Values["courses"] is JsonArray a ? a.Count : 0 },
        ]
    };

    /// <summary>The four regions: name, identity, crown race, status.</summary>
    public static readonly RuleSet Regions = new()
    {
        Key = "regions",
        Title = "Regions",
        Singular = "region",
        Area = "Track plan",
        File = "game/content/pokemon/tracks.json",
        List = "regions",
        CanAdd = false,
        CantAddReason = "The four regions come with the plan's design (docs/tracks/PLAN.md).",
        UsedBy = (ws, e) => TrackPlan.Catalog(ws).Venues
            .Where(v => v.Region == e.Key)
            .Select(v => $"{v.Name}: {v.Courses.Length} course{(v.Courses.Length == 1 ? "" : "s")}"),
        Blurb = "The four regions, each with its own identity and a crown race at the end of its " + "circuit.",
        Describe = (ws, e) =>
        {
            // Planned courses come from the plan's venue entries, while built courses come from
            // course files whose track region matches, so the two counts can differ.
            var venues = TrackPlan.Catalog(ws).Venues.Where(v => v.Region == e.Key).ToList();
            int built = CourseBook.All(ws).Count(t => t.Region == e.Key);
            // If CourseBook.Find finds no course for the crown key, the raw key is shown instead
            // of a name.
            string crown = CourseBook.Find(ws, e.Str("crown"))?.Course.Name ?? e.Str("crown");
            // With venues planning 2, 2 and 1 courses and 4 course files built this reads "3
            // venues, 4 of 5 planned courses built."; the venue count is not singularised.
            return $"{venues.Count} venues, {built} of {venues.Sum(v => v.Courses.Length)} " +
                   $"planned courses built. Its crown race is on {crown}.";
        },
        Fields =
        [
            new RuleField("key", "Key", FieldKind.Key, "How venues name their region.") { Required = true, Group = "About" },
            new RuleField("name", "Name", FieldKind.Text, "What players see.") { Required = true, Default = "", Group = "About" },
            new RuleField("status", "Status", FieldKind.Choice, "How far its courses are.")
                { Required = true, Default = "planned", Choices = ["building", "planned"], Group = "About", Column = "Status",
                  ChoiceHints = new()
                  {
                      ["building"] = "Being built and raced now.",
                      ["planned"] = "Planned: its courses are drafts.",
                  } },
            new RuleField("identity", "Identity", FieldKind.Text, "What sets its courses apart from the other " + "regions'.")
                { Required = true, Default = "", Group = "About" },
            new RuleField("crown", "Crown race", FieldKind.Ref, "The course its championship is raced on, " + "at the end of the circuit.")
                { RefTo = "course", Required = true, Group = "About", Column = "Crown" },
        ]
    };

    /// <summary>The Courses tool: building courses and their sections.</summary>
    public static readonly IReadOnlyList<RuleSet> CourseTool = [Courses, Sections, Obstacles, Forks];

    /// <summary>The Track plan tool: the regions and venues the courses are raced on.</summary>
    public static readonly IReadOnlyList<RuleSet> PlanTool = [Venues, Regions];

    /// <summary>Every set of the two tools.</summary>
    public static readonly IReadOnlyList<RuleSet> All = [.. CourseTool, .. PlanTool];

    // ------------------------------------------------------------------ helpers

    static TrackInfo TrackOf(RuleEntry e) => (TrackInfo)e.Context;
    /// <summary>
    /// Both casts throw if the entry's context is another type, so TrackOf serves only course
    /// entries and PlaceOf only section and obstacle entries.
    /// </summary>
    static SectionPlace PlaceOf(RuleEntry e) => (SectionPlace)e.Context;

    /// <summary>
    /// These readers fall back to "", 0 or false for null, an object, an array or a value of
    /// another JSON type, which the Refuse checks and ShowWhen conditions treat as unset.
    /// </summary>
    static string Str(JsonNode v) => v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : "";
    /// <summary>
    /// A number that does not fit an int, such as 2.5, also reads as 0.
    /// </summary>
    static int Int(JsonNode v) => v is JsonValue jv && jv.TryGetValue<int>(out var n) ? n : 0;
    /// <summary>
    /// Reads true only for a JSON true; every other value, including the string "true", reads
    /// false.
    /// </summary>
    static bool Bool(JsonNode v) => v is JsonValue jv && jv.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Falls back to the raw key when the plan has no region with that key.
    /// </summary>
    static string RegionName(ContentWorkspace ws, string key)
        => TrackPlan.Catalog(ws).Regions.FirstOrDefault(r => r.Key == key)?.Name ?? key;

    /// <summary>
    /// Decides where bend and downhill may be set, and banked only when the bend is not 0, in
    /// ShowWhen, Refuse and TidySection alike.
    /// </summary>
    static bool CanBend(string kind) => kind is "run" or "hazard" or "final";
    /// <summary>
    /// Any kind other than swim, fly and climb counts as grounded, including "" and unknown kinds.
    /// </summary>
    static bool Grounded(string kind) => kind is not ("swim" or "fly" or "climb");

    /// <summary>Run after a section changes: give a hazard section a hazard and clear the fields its kind no longer uses.</summary>
    static void TidySection(ContentWorkspace ws, string key)
    {
        // Reloads the section by key so it works on the stored values; a key that no longer
        // resolves, as after a delete, does nothing.
        var e = Sections.Find(ws, key);
        if (e is null) return;
        var kind = e.Str("kind");
        // Every removal is applied in turn to one text, so a single write covers all of them.
        var text = ws.Read(e.File);
        // Comparing the final text with this copy means the file is written only if some edit
        // changed it.
        var before = text;
        // A section turned into a hazard that has no hazard yet gets "sand", so it passes the
        // hazard field's Refuse check.
        if (kind == "hazard" && !e.Has(Sections.Field("hazard")))
            text = JsoncEdit.Set(text, e.Path.Then("hazard"), "sand", pastField: "length");
        // A section that left the hazard kind loses its hazard, so the hazard field's Refuse check
        // does not then block edits to it.
        if (kind != "hazard" && e.Has(Sections.Field("hazard")))
            text = JsoncEdit.Remove(text, e.Path.Then("hazard"));
        if (!CanBend(kind) && e.Has(Sections.Field("bend")))
            text = JsoncEdit.Remove(text, e.Path.Then("bend"));
        // Changing a banked run with bend 2 to swim removes bend, downhill and banked through the
        // CanBend checks, and terrain here.
        if (!Grounded(kind) && e.Has(Sections.Field("terrain")))
            text = JsoncEdit.Remove(text, e.Path.Then("terrain"));
        if (!CanBend(kind) && e.Has(Sections.Field("downhill")))
            text = JsoncEdit.Remove(text, e.Path.Then("downhill"));
        // Banked goes when the kind cannot bend or the stored bend is 0; the bend value is read
        // from the entry loaded before this pass, but a kind that cannot bend removes banked
        // through the first test anyway.
        if ((!CanBend(kind) || e.Int("bend") == 0) && e.Has(Sections.Field("banked")))
            text = JsoncEdit.Remove(text, e.Path.Then("banked"));
        // Writes the file once with every removal in place.
        if (text != before) ws.Write(e.File, text);
    }

    /// <summary>
    /// Changing a venue's weather odds moves every course raced there still on the old odds
    /// (courses with their own odds keep them).
    /// </summary>
    static void SetVenueWeather(ContentWorkspace ws, RuleEntry venue, JsonNode odds)
    {
        // The old odds are copied out before the venue is rewritten, since they are the test for
        // which courses follow; weights that are not integers become 0 and a missing weather gives
        // an empty map.
        var old = venue.Values["weather"] is JsonObject vo
            ? vo.ToDictionary(kv => kv.Key, kv => Int(kv.Value))
            : new Dictionary<string, int>();
        // The venue's own odds are written first, then each course that follows them.
        ws.Write(Venues.File,
            JsoncEdit.Set(ws.Read(Venues.File), venue.Path.Then("weather"), odds));
        // A course follows only if it is at this venue and CourseBook.SameOdds matches its weather
        // to the old odds; the list is built before any write.
        foreach (var track in CourseBook.All(ws)
                     .Where(t => t.Venue == venue.Key && CourseBook.SameOdds(t.Course.Weather, old))
                     .ToList())
            ws.Write(track.File,
                JsoncEdit.Set(ws.Read(track.File), JPath.Of("weather"), odds?.DeepClone(),
                    pastField: "description"));
    }

    /// <summary>Deleting a venue is refused while it still has courses in it.</summary>
    static void DeleteVenue(ContentWorkspace ws, string key)
    {
        // An unknown key throws KeyNotFoundException rather than deleting nothing.
        var e = Venues.Find(ws, key)
                ?? throw new KeyNotFoundException($"There is no venue '{key}'.");
        // Counts both course files that name this venue and entries in the venue's own courses
        // list, so either one is enough to block the delete.
        int courses = CourseBook.All(ws).Count(t => t.Venue == key)
            + ((e.Values["courses"] as JsonArray)?.Count ?? 0);
        // The message names the venue and the two ways to clear it.
        if (courses > 0)
            throw new InvalidOperationException(
                e.Name + " still has courses. Move them to another venue or delete them first.");
        // The removal of the venue entry runs inside ws.Edit, under a label that names the venue.
        ws.Edit("Delete venue " + e.Name, () =>
            ws.Write(Venues.File, JsoncEdit.Remove(ws.Read(Venues.File), e.Path)));
    }
}
