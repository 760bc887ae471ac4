using System.Globalization;
using System.Text.Json.Nodes;
using TorsaTec.Design.Jsonc;
using TorsaTec.Sim;

namespace TorsaTec.Design.Racers;

/// <summary>
/// The content file content-src/pokemon/overrides.json, where design readings are entered by hand.
/// A grade (grades, distance) is a letter, S to G; a route is "ground", "air" or "phase"; a stat
/// (stats:) is the difference from the imported number, and can't say what it should be outright.
/// All of it sits under the top-level "species" object, keyed by the species' key -
/// "meta/pokemon/314-tropius", with its number. A species that doesn't appear just imports as is.
/// </summary>
public sealed class RacerOverrides {
    public const string File = "content-src/pokemon/overrides.json";

    /// <summary>
    /// Species keys passed to DeriveRoute as being in the phase list.
    /// </summary>
    public required IReadOnlySet<string> Phase { get; init; }

    /// <summary>One entry per species, keyed by the species' key.</summary>
    public required IReadOnlyDictionary<string, Entry> Species { get; init; }

    /// <summary>What one species redecides, written exactly how the overrides file writes it: grades as
    /// letters, a stat as the difference from the importer's number.</summary>
    public sealed record Entry(IReadOnlyDictionary<RacerField, int> Values) {
        public bool IsEmpty => Values.Count == 0;
    }

    public Entry? For(string key) => Species.GetValueOrDefault(key);

    public static RacerOverrides Parse(string text) {
        JsoncDocument doc = JsoncDocument.Parse(text);
        // A missing phase list counts as empty; a non-string item stops the whole parse.
        HashSet<string> phase = doc.Root["phase"]?.Items.Select(i => i.AsString() ?? throw new FormatException("overrides.json: the phase list holds a non-name")).ToHashSet() ?? new HashSet<string>();
        Dictionary<string, Entry> perSpecies = new();
        foreach (JProp sp in doc.Root["species"]?.Props ?? new List<JProp>()) {
            Dictionary<RacerField, int> entry = new();
            foreach (JProp setting in sp.Value.Props) {
                if (setting.Name == "route") {
                    string route = setting.Value.AsString() ?? "";
                    if (!Enum.TryParse(route, ignoreCase: true, out RouteType r)) throw new FormatException($"overrides.json, {sp.Name}: route '{route}' isn't ground, air or phase");
                    entry[RacerField.Route] = (int)r;
                    continue;
                }
                string group = setting.Name;
                if (group is not ("grades" or "distance" or "stats")) throw new FormatException($"overrides.json, {sp.Name}: unknown setting '{group}' (grades, distance, route or stats)");
                foreach (JProp v in setting.Value.Props) {
                    // The -1 fallback stands for a key with no matching field in this group,
                    // caught on the next line.
                    RacerField f = Enum.GetValues<RacerField>().FirstOrDefault(f => RacerFields.Group(f) == group && RacerFields.Key(f) == v.Name, (RacerField)(-1));
                    if (f < 0) throw new FormatException($"overrides.json, {sp.Name}: '{v.Name}' isn't one of the {group}");
                    if (group == "stats") {
                        string s = v.Value.AsString() ?? v.Value.Scalar ?? "";
                        // A stat needs an explicit sign, so "40" is rejected even though it
                        // parses; this keeps a shift from being mistaken for an absolute value.
                        if (!int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int by) || !(s.StartsWith('+') || s.StartsWith('-'))) throw new FormatException($"overrides.json, {sp.Name}: stats {v.Name} '{s}' should be a shift like \"+40\" or \"-25\"");
                        entry[f] = by;
                    } else {
                        string grade = v.Value.AsString() ?? "";
                        // The length check rejects numeric strings such as "3", which
                        // Enum.TryParse would otherwise accept as a Grade.
                        if (!Enum.TryParse(grade, ignoreCase: true, out Grade g) || grade.Length != 1) throw new FormatException($"overrides.json, {sp.Name}: {v.Name} grade '{grade}' isn't a letter S to G");
                        entry[f] = (int)g;
                    }
                }
            }
            // A species listed with no settings still gets an entry, only an empty one.
            perSpecies[sp.Name] = new Entry(entry);
        }
        return new RacerOverrides { Phase = phase, Species = perSpecies };
    }

    /// <summary>The imported species with its override folded over it: a grade or a route as the file
    /// sets it, a stat as the imported number plus its shift.</summary>
    public Species Apply(Species imported) {
        Species s = imported;
        Entry? ov = For(imported.Key);
        if (ov is null) return s;
        // Shifts are added to the imported number, not to the running result, so each stat is
        // shifted only once, e.g. imported 500 and "+40" gives 540.
        foreach (var (f, v) in ov.Values) s = RacerFields.With(s, f, RacerFields.IsStat(f) ? RacerFields.Get(imported, f) + v : v);
        return s;
    }

    /// <summary>The importer's reading of a species: grades, distance and route derived afresh, and
    /// every stat the override shifts taken back off the current number.</summary>
    public Species Imported(Species current) {
        Species s = current with {
            Grades = RacerRules.DeriveGrades(current.Shape, current.Types, current.WeightHg, current.Base),
            Distance = RacerRules.DeriveDistance(current.Base),
            Route = RacerRules.DeriveRoute(current.Types, current.Abilities.Select(a => (a.Key, a.Hidden)), Phase.Contains(current.Key)),
        };
        Entry? ov = For(current.Key);
        // This reverses Apply for stats: current 540 with "+40" gives back 500; grades and route
        // are derived afresh instead.
        if (ov is not null) foreach (RacerField f in RacerFields.Stats) if (ov.Values.TryGetValue(f, out int by)) s = RacerFields.With(s, f, RacerFields.Get(current, f) - by);
        return s;
    }

    /// <summary>An override entry the way the overrides file writes it: the route at the top of the
    /// entry, then grades, distance and stats each in its own group, a stat as a signed shift of the
    /// imported number.</summary>
    public static JsonObject ToJson(IReadOnlyDictionary<RacerField, int> values) {
        JsonObject o = new();
        if (values.TryGetValue(RacerField.Route, out int route)) o["route"] = ((RouteType)route).ToString().ToLowerInvariant();
        foreach (string group in new[] { "grades", "distance", "stats" }) {
            JsonObject g = new();
            // Fields are written in enum order so the file's key order stays stable between saves.
            foreach (var (f, v) in values.Where(kv => RacerFields.Group(kv.Key) == group).OrderBy(kv => kv.Key))
                g[RacerFields.Key(f)] = group == "stats" ? (v >= 0 ? "+" : "") + v.ToString(CultureInfo.InvariantCulture) : ((Grade)v).ToString();
            if (g.Count > 0) o[group] = g;
        }
        return o;
    }
}
