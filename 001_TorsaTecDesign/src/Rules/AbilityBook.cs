using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

using TorsaTec.Design.Jsonc;
using TorsaTec.Design.Racers;
using TorsaTec.Sim;

namespace TorsaTec.Design.Rules;

/// <summary>
/// The species abilities as the designer sees them. <see cref="Table"/> tags each ability with its
/// <see cref="AbilityFamily"/> (and, where the family uses them, a weather or hazard),
/// <see cref="ReactionsFile"/> holds the handwritten reaction lists, and <c>species.json</c> says
/// which species own each ability. Edits to the table are carried back into the species' own
/// copies of the tags.
/// </summary>
public static class AbilityBook
{
    /// <summary>The ability tags: each key's <c>family</c> and, where the family uses them,
    /// <c>weather</c> and <c>hazard</c> — the file the <i>Abilities</i> tab edits.</summary>
    public const string Table = "content-src/pokemon/abilities.json";

    /// <summary>Where the handwritten reaction lists live, one list per ability under
    /// <c>"abilities"</c>.</summary>
    public const string ReactionsFile = "game/content/pokemon/reactions.json";

    /// <summary>The families whose behaviour depends on the weather.</summary>
    public static bool UsesWeather(AbilityFamily f) => f is AbilityFamily.WeatherRider or AbilityFamily.WeatherSetter;

    /// <summary>The family whose behaviour depends on the hazard.</summary>
    public static bool UsesHazard(AbilityFamily f) => f == AbilityFamily.HazardImmunity;

    // -------- reading -------------------------------------------------------

    /// <summary><c>species.json</c>, deserialized once per text read.</summary>
    private static SpeciesFile Species(ContentWorkspace ws)
    {
        var text = ws.Read("game/content/pokemon/species.json");
        var hit = Cache.GetOrCreateValue(ws);
        lock (hit)
        {
            // The cache check is by reference, not by content: it relies on the workspace handing
            // back the same string instance until the file is written. A fresh but equal string
            // only costs a re-parse; it never serves stale data.
            if (!ReferenceEquals(hit.Text, text)) { hit.File = JsonSerializer.Deserialize<SpeciesFile>(text, ContentJson.Options) ?? throw new FormatException("game/content/pokemon/species.json is empty"); hit.Text = text; }
            return hit.File;
        }
    }

    /// <summary>The ability catalogue — every ability the species carry, with the name they give it,
    /// plus the keys only the table or the reaction lists name, each with the racers that own it;
    /// sorted by name.</summary>
    public static IReadOnlyList<Ability> All(ContentWorkspace ws)
    {
        // All three files are read before the check, because any one of them changes the
        // catalogue: species add holders and names, and the table and the reaction lists add keys
        // that no species owns.
        var inputs = (Species: ws.Read("game/content/pokemon/species.json"), Table: ws.Read(Table), Reactions: ws.Read(ReactionsFile));
        var hit = Cache.GetOrCreateValue(ws);
        // The build runs outside the lock, so two callers can both miss and both build; the later
        // write wins, and both results come from the same inputs. Holding the lock across Build
        // would also nest it with the lock that Species takes on the same entry.
        lock (hit) { if (hit.All != null && Same(hit.AllFrom, inputs)) return hit.All; }
        var all = Build(ws);
        lock (hit) { hit.All = all; hit.AllFrom = inputs; }
        return all;
    }

    private static bool Same((string Species, string Table, string Reactions) a, (string Species, string Table, string Reactions) b)
        => ReferenceEquals(a.Species, b.Species) && ReferenceEquals(a.Table, b.Table) && ReferenceEquals(a.Reactions, b.Reactions);

    private static IReadOnlyList<Ability> Build(ContentWorkspace ws)
    {
        var owners = new Dictionary<string, string>();  // Key → Name; first spelling the pipeline gave it wins
        var holders = new Dictionary<string, List<Holder>>();
        foreach (var s in Species(ws).Species)
            foreach (var a in s.Abilities)
            {
                // A key owned by several species keeps the name from the first species in file
                // order. Later spellings are ignored, and keys from the table or the reaction
                // lists never replace a species-given name.
                owners.TryAdd(a.Key, a.Name);
                if (!holders.TryGetValue(a.Key, out var owns)) holders[a.Key] = owns = [];
                // A species that lists the same ability twice, say once as hidden, is counted
                // once, with the hidden flag of its first listing.
                if (owns.All(h => h.Racer != s.Key)) owns.Add(new Holder(s.Key, a.Hidden));
            }
        foreach (var name in Parse(ws.Read(Table)).Select(kv => kv.Key).Concat(ReactionKeys(ws)))
            owners.TryAdd(name, Humanize(name));
        return owners
            .Select(kv => new Ability(kv.Key, kv.Value, holders.TryGetValue(kv.Key, out var owns) ? owns : []))
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>One ability — by the <c>Key</c> its species carry.</summary>
    public static Ability? Find(ContentWorkspace ws, string key) => All(ws).FirstOrDefault(a => a.Key == key);

    /// <summary>The <b>Abilities</b> tab's rows: one <see cref="RuleEntry"/> per ability of
    /// <see cref="All"/>, in its order, holding that ability's object from <c>abilities.json</c>
    /// (an empty one where the table has none), keyed and named by the ability.</summary>
    public static IReadOnlyList<RuleEntry> Entries(ContentWorkspace ws, RuleSet set)
    {
        var doc = JsoncDocument.Parse(ws.Read(Table));
        if (doc.Root.Kind != JKind.Object) throw new FormatException($"{Path.GetFileName(Table)} isn't an object");
        return All(ws).Select((a, i) =>
            {
                var json = doc.Root[a.Key] is { } v ? doc.ToJson(v) as JsonObject ?? throw new FormatException($"{Path.GetFileName(Table)}: \"{a.Key}\" isn't an object") : new JsonObject();
                return new RuleEntry(set, i, json) { Path = JPath.Of(a.Key), KeyOverride = a.Key, NameOverride = a.Name };
            })
            .ToList();
    }

    /// <summary>"lightning-rod" → "Lightning Rod" — for the keys a table carries that no
    /// species does.</summary>
    public static string Humanize(string key) => string.Join(' ', key.Split('-', StringSplitOptions.RemoveEmptyEntries)
        .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    private static IEnumerable<string> ReactionKeys(ContentWorkspace ws)
        => ((Parse(ws.Read(ReactionsFile))["abilities"] as JsonObject)?.Select(kv => kv.Key)) ?? [];

    // -------- the table -----------------------------------------------------

    /// <summary>The tag <c>abilities.json</c> gives <paramref name="key"/> — its family, weather
    /// and hazard; all defaults where the table has no entry.</summary>
    public static (AbilityFamily Family, Weather Weather, Hazard Hazard) Tag(JsonObject table, string key)
        => TagOf(table[key] as JsonObject, key);

    /// <summary>Reads one tag object; a missing weather or hazard reads as none, a missing or
    /// unknown family fails.</summary>
    public static (AbilityFamily Family, Weather Weather, Hazard Hazard) TagOf(JsonObject? o, string key)
    {
        // With no object, the result is default: the enum's zero values. Code that treats this as
        // "no family, no weather, no hazard" assumes those zero values are None.
        if (o == null) return default;
        string? S(string k) => o[k]?.GetValue<string>();
        if (!Enum.TryParse(S("family"), ignoreCase: true, out AbilityFamily family))
            throw new FormatException($"{Table}: \"{key}\" has no family the race knows");
        // An unknown weather or hazard string throws from Enum.Parse, while a missing one reads as
        // None.
        return (family, S("weather") is { } w ? Enum.Parse<Weather>(w, ignoreCase: true) : Weather.Clear,
            S("hazard") is { } h ? Enum.Parse<Hazard>(h, ignoreCase: true) : Hazard.None);
    }

    /// <summary>Keeps <c>abilities.json</c> to what each family uses — an entry with no family is
    /// dropped, and a weather or hazard its family doesn't use is removed — then carries the tags
    /// over to the species.</summary>
    public static void AfterTableEdit(ContentWorkspace ws)
    {
        var text = ws.Read(Table);
        var doc = JsoncDocument.Parse(text);
        var drop = new List<JPath>();
        foreach (var row in doc.Root.Props)
        {
            string? raw = row.Value["family"]?.AsString();
            // A row whose family is missing or unreadable is left untouched, not dropped; TagOf
            // still fails on it when the table is read.
            if (!Enum.TryParse(raw, ignoreCase: true, out AbilityFamily family)) continue;
            // An explicit family of None drops the whole row. Tag then returns the default tuple
            // for that key, which should be the same as a row with no weather or hazard.
            if (family == AbilityFamily.Flavor) { drop.Add(JPath.Of(row.Name)); continue; }  // no family answers nothing
            if (!UsesWeather(family) && row.Value["weather"] != null) drop.Add(JPath.Of(row.Name, "weather"));
            if (!UsesHazard(family) && row.Value["hazard"] != null) drop.Add(JPath.Of(row.Name, "hazard"));
        }
        // Removals run from last to first so each path still names the node it was collected for.
        // Removing an entry's "weather" before the entry itself, or an earlier row before a later
        // one, would leave the later removals working on text whose offsets have moved.
        for (int i = drop.Count - 1; i >= 0; i--) text = JsoncEdit.Remove(text, drop[i]);
        // SyncRacers runs even when the table was not rewritten, so species that went stale
        // through an earlier edit are still brought into line.
        if (drop.Count > 0) ws.Write(Table, text);
        SyncRacers(ws);
    }

    /// <summary><c>species.json</c>'s abilities whose family, weather or hazard differ from the
    /// table's <see cref="Tag"/>, each with the owning species' key.</summary>
    public static IReadOnlyList<(string Species, string Ability)> Stale(ContentWorkspace ws)
    {
        var table = Parse(ws.Read(Table));
        var stale = new List<(string, string)>();
        foreach (var s in Species(ws).Species)
            foreach (var a in s.Abilities)
            {
                var (family, weather, hazard) = Tag(table, a.Key);
                // Every ability a species carries is checked, including keys the table lacks. For
                // those, Tag gives the default tuple, so a species tag that isn't all defaults is
                // reported as stale.
                if (!(family == a.Family && weather == a.Weather && hazard == a.Hazard)) stale.Add((s.Key, a.Key));
            }
        return stale;
    }

    /// <summary>Rewrites the abilities of every species with a stale one from the table and saves
    /// the species stream. Returns how many species changed.</summary>
    public static int SyncRacers(ContentWorkspace ws)
    {
        var stale = Stale(ws).Select(s => s.Species).ToHashSet();
        if (stale.Count == 0) return 0;
        var table = Parse(ws.Read(Table));
        RacerBook.WriteSpecies(ws, s => !stale.Contains(s.Key) ? s
            : s with { Abilities = s.Abilities.Select(a => { var (family, weather, hazard) = Tag(table, a.Key); return a with { Family = family, Weather = weather, Hazard = hazard }; }).ToArray() });
        return stale.Count;
    }

    private static JsonObject Parse(string text) => JsonNode.Parse(text, null, DocOptions) as JsonObject ?? throw new FormatException("not an object");
    private static readonly JsonDocumentOptions DocOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    private static readonly ConditionalWeakTable<ContentWorkspace, Entry> Cache = [];

    private sealed class Entry { public string? Text; public SpeciesFile? File; public (string, string, string) AllFrom; public IReadOnlyList<Ability>? All; public (string, string, RuleSet) ReactionsFrom; public IReadOnlyList<RuleEntry>? Reactions; }

    /// <summary>One species that owns an ability, and whether it's the species' hidden one.</summary>
    public sealed record Holder(string Racer, bool Hidden);

    /// <summary>One ability: its key, its display name and the racers that own it.</summary>
    public sealed record Ability(string Key, string Name, IReadOnlyList<Holder> Holders);

    /// <summary>A reaction's key: the ability and the reaction's 1-based place in that ability's
    /// list — "SPORE/1", "SPORE/2".</summary>
    public static string ReactionKey(string ability, int index) => $"{ability}/{index + 1}";

    /// <summary>The inverse of <see cref="ReactionKey"/> — fails on a key that names no list.</summary>
    public static (string Ability, int Index) SplitReactionKey(string key)
    {
        int at = key.LastIndexOf('/');
        // The split is at the last '/', so an ability key that itself contains '/' still
        // round-trips through ReactionKey. "SPORE/0", "SPORE/x" and a key with no '/' are all
        // rejected.
        if (!(at > 0 && int.TryParse(key[(at + 1)..], out int n) && n >= 1)) throw new KeyNotFoundException($"There is no reaction '{key}'.");
        return (key[..at], n - 1);
    }

    // -------- the reaction lists --------------------------------------------

    /// <summary>Every reaction in <see cref="ReactionsFile"/>, in file order: one
    /// <see cref="RuleEntry"/> per item of each ability's list under <c>"abilities"</c>, headed by
    /// the ability's name. Cached per workspace until the list, the species or the set
    /// changes.</summary>
    public static IReadOnlyList<RuleEntry> Reactions(ContentWorkspace ws, RuleSet set)
    {
        var inputs = (List: ws.Read(ReactionsFile), Sp: ws.Read("game/content/pokemon/species.json"), Set: set);
        var hit = Cache.GetOrCreateValue(ws);
        // The RuleSet is compared by reference, so a different set instance rebuilds the entries
        // even when the files are the same.
        lock (hit) { if (hit.Reactions != null && ReferenceEquals(hit.ReactionsFrom.Item1, inputs.List) && ReferenceEquals(hit.ReactionsFrom.Item2, inputs.Sp) && ReferenceEquals(hit.ReactionsFrom.Item3, inputs.Set)) return hit.Reactions; }
        var all = ReadReactions(ws, set);
        lock (hit) { hit.Reactions = all; hit.ReactionsFrom = inputs; }
        return all;
    }

    private static IReadOnlyList<RuleEntry> ReadReactions(ContentWorkspace ws, RuleSet set)
    {
        var doc = JsoncDocument.Parse(ws.Read(ReactionsFile));
        if (doc.Root["abilities"] is not { Kind: JKind.Object } obj) throw new FormatException($"{Path.GetFileName(ReactionsFile)} has no \"abilities\" object");
        // Headings use the first species spelling of each key, the same rule Build uses for names.
        // Lists whose key no species carries get the humanized key.
        var presets = Species(ws).Species.SelectMany(s => s.Abilities).GroupBy(a => a.Key).ToDictionary(g => g.Key, g => g.First().Name);
        var all = new List<RuleEntry>();
        foreach (var list in obj.Props)
        {
            if (list.Value.Kind != JKind.Array) throw new FormatException($"{Path.GetFileName(ReactionsFile)}: \"{list.Name}\" isn't a list");
            string heading = presets.GetValueOrDefault(list.Name) ?? Humanize(list.Name);
            for (int i = 0; i < list.Value.Items.Count; i++)
            {
                var node = doc.ToJson(list.Value.Items[i]) as JsonObject ?? throw new FormatException($"{Path.GetFileName(ReactionsFile)}: \"{list.Name}\" item {i + 1} isn't an object");
                // The entry index is its place across all lists, not within its own ability's
                // list; that in-list place lives in KeyOverride.
                all.Add(new RuleEntry(set, all.Count, node)
                {
                    Path = JPath.Of("abilities", list.Name, i),
                    KeyOverride = ReactionKey(list.Name, i),
                    NameOverride = list.Value.Items.Count == 1 ? heading : $"{heading} ({i + 1})",
                });
            }
        }
        return all;
    }

    // -------- the browser's writes ------------------------------------------

    /// <summary>The reactions one ability's list holds, in list order, one per
    /// <see cref="RuleEntry"/>.</summary>
    public static IReadOnlyList<RuleEntry> ReactionsOf(ContentWorkspace ws, RuleSet set, string ability)
        => Reactions(ws, set).Where(e => SplitReactionKey(e.Key).Ability == ability).ToList();

    /// <summary>Adds one reaction to the named ability's list, which is created on first use, and
    /// returns its key. A new reaction goes at the end: on <c>gate</c>, a <c>speedUp</c> of 2 for
    /// five seconds. <paramref name="copyOf"/> instead copies that reaction of the list and puts
    /// the copy right after it.</summary>
    public static string AddReaction(ContentWorkspace ws, RuleSet set, string ability, int? copyOf = null)
    {
        var found = Find(ws, ability) ?? throw new KeyNotFoundException($"There is no ability '{ability}'.");
        // Both the index and the choice to create a new list come from the cached reactions. The
        // insert path still assumes that the ability's list exists in the file.
        var existing = ReactionsOf(ws, set, ability);
        var text = ws.Read(ReactionsFile);
        JsonObject values; int index; string edit;
        // Index c + 1 puts the copy straight after its source. The source and every later reaction
        // keep their numbers only up to c, so later keys shift by one.
        if (copyOf is { } c) { if (c < 0 || c >= existing.Count) throw new KeyNotFoundException($"{found.Name} has no reaction {c + 1}."); values = (JsonObject)existing[c].Values.DeepClone(); index = c + 1; edit = $"{found.Name}: copy reaction {c + 1}"; }
        else { values = new JsonObject { ["on"] = "gate", ["effect"] = "speedUp", ["amount"] = 2, ["seconds"] = 5, ["text"] = "{0}'s " + found.Name + " kicks in!" }; index = existing.Count; edit = $"{found.Name}: new reaction"; }
        ws.Edit(edit, () =>
        {
            if (existing.Count == 0)
            {
                // The list, opened with the reaction in it — where JsoncEdit can put one, since a
                // list without one has nothing for the insert to sit beside.
                text = JsoncEdit.Set(text, JPath.Of("abilities", ability), new JsonArray());
                text = JsoncEdit.Insert(text, JPath.Of("abilities", ability), 0, values);
                text = OneReactionPerLine(text, ability);
            }
            else text = JsoncEdit.Insert(text, JPath.Of("abilities", ability), index, values);
            ws.Write(ReactionsFile, text);
        });
        return ReactionKey(ability, index);
    }

    /// <summary>Removes one reaction; removing an ability's last reaction removes its list.</summary>
    public static void DeleteReaction(ContentWorkspace ws, RuleSet set, string key)
    {
        (string ability, int index) = SplitReactionKey(key);
        var existing = ReactionsOf(ws, set, ability);
        if (index >= existing.Count) throw new KeyNotFoundException($"There is no reaction '{key}'.");
        var name = Find(ws, ability)?.Name ?? Humanize(ability);
        var text = ws.Read(ReactionsFile);
        // Removing an ability's only reaction removes the whole key, so no empty list is left
        // behind. This is the opposite of what AddReaction builds on first use.
        text = JsoncEdit.Remove(text, existing.Count == 1 ? JPath.Of("abilities", ability) : JPath.Of("abilities", ability, index));
        // The text is computed before ws.Edit, and the callback only writes it. Any write to the
        // file in between is overwritten.
        ws.Edit(existing.Count == 1 ? $"{name}: delete its reaction" : $"{name}: delete reaction {index + 1}", () => ws.Write(ReactionsFile, text));
    }

    /// <summary>Spreads a list written on one line over several: the "[" stays, its first reaction
    /// goes on a line of its own indented beneath it, and the "]" on the next line. A list that
    /// already spans lines is left as it is.</summary>
    private static string OneReactionPerLine(string text, string ability)
    {
        var doc = JsoncDocument.Parse(text);
        var array = doc.Find(JPath.Of("abilities", ability));
        // Only a list written on one line is reshaped; a list whose brackets already span lines is
        // returned unchanged.
        if (text.IndexOf('\n', array.Start, array.End - array.Start) >= 0) return text;
        var bracket = array.Items[0];
        // Indent is counted from the start of the line holding the "[", so the spread list lines
        // up under the key that opens it rather than under the bracket itself.
        string indent = new(' ', text[(text.LastIndexOf('\n', array.Start) + 1)..].TakeWhile(c => c == ' ').Count());
        string nl = doc.Newline;
        return text[..array.Start] + "[" + nl + indent + "  " + text[bracket.Start..bracket.End] + nl + indent + "]" + text[array.End..];
    }
}
