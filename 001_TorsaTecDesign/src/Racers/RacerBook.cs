using System.Text.Json;
using TorsaTec.Design.Jsonc;
using TorsaTec.Sim;

namespace TorsaTec.Design.Racers;

public sealed record Racer(Species Species, Species Imported, RacerOverrides.Entry? Override) {
    public string Key => Species.Key;
    public int Value(RacerField f) => RacerFields.Get(Species, f);
    public int ImportedValue(RacerField f) => RacerFields.Get(Imported, f);
    /// <summary>Whether the override file holds this one for this racer (a stat counts even when the
    /// number happens to match the plain value).</summary>
    public bool IsOverridden(RacerField f) => Override?.Values.ContainsKey(f) ?? false;
}

/// <summary>
/// Every racer in species.json, with its imported reading and its override.
/// </summary>
public sealed class RacerBook {
    public const string SpeciesFile = "game/content/pokemon/species.json";

    public IReadOnlyList<Racer> All { get; }
    public RacerOverrides Overrides { get; }

    readonly Dictionary<string, Racer> _byKey;

    private RacerBook(IReadOnlyList<Racer> all, RacerOverrides overrides) {
        All = all;
        Overrides = overrides;
        _byKey = all.ToDictionary(r => r.Key);
    }

    public Racer? Get(string key) => _byKey.GetValueOrDefault(key);

    public static RacerBook Load(ContentWorkspace ws) {
        RacerOverrides overrides = RacerOverrides.Parse(ws.Read(RacerOverrides.File));
        SpeciesFile file = JsonSerializer.Deserialize<SpeciesFile>(ws.Read(SpeciesFile), ContentJson.Options)!;
        // Each racer's imported reading is rebuilt from its current record, so the book depends on
        // the overrides being parsed first.
        var all = file.Species.Select(s => new Racer(s, overrides.Imported(s), overrides.For(s.Key))).ToList();
        return new RacerBook(all, overrides);
    }

    /// <summary>The fields where what species.json holds differs from the imported reading with the
    /// overrides folded over it, with both values.</summary>
    public IEnumerable<(Racer Racer, RacerField Field, int Have, int Want)> Stale() {
        foreach (Racer r in All) {
            Species should = Overrides.Apply(r.Imported);
            foreach (RacerField f in Enum.GetValues<RacerField>()) {
                int v = RacerFields.Get(should, f);
                // Each hit yields the current value first, then the value it should have.
                if (v != r.Value(f)) yield return (r, f, r.Value(f), v);
            }
        }
    }

    public static void Set(ContentWorkspace ws, string key, RacerField field, int value) => SetMany(ws, key, new Dictionary<RacerField, int> { [field] = value });

    /// <summary>Several changes as one undoable edit of the override entry and the species' own record:
    /// each value is checked against its field's range first, and is kept in the override only where it
    /// differs from the importer's reading, a stat as its distance from that reading.</summary>
    public static void SetMany(ContentWorkspace ws, string key, IReadOnlyDictionary<RacerField, int> values) {
        // The book is reloaded from disk so the edit builds on what the files hold now.
        RacerBook book = Load(ws);
        Racer racer = book.Get(key) ?? throw new KeyNotFoundException($"No racer '{key}' in species.json");
        foreach (var (f, v) in values) {
            var (lo, hi) = RacerFields.Range(f);
            // All values are checked before anything is written, so one bad value leaves both
            // files untouched.
            if (v < lo || v > hi) throw new ArgumentOutOfRangeException(nameof(values), $"{racer.Species.Name}: {RacerFields.Label(f)} {v} is outside {lo}-{hi}");
        }
        // Starts from the existing override so fields not being edited keep their entries.
        Dictionary<RacerField, int> entry = new(racer.Override?.Values ?? new Dictionary<RacerField, int>());
        foreach (var (f, v) in values) {
            int by = racer.ImportedValue(f);
            if (RacerFields.IsStat(f)) {
                // A stat equal to the imported number is dropped rather than stored as "+0";
                // anything else is stored as the shift, e.g. 560 over imported 500 gives +60.
                if (v == by) entry.Remove(f); else entry[f] = v - by;
            } else {
                if (v == by) entry.Remove(f); else entry[f] = v;
            }
        }
        string what = values.Count == 1
            ? $"{racer.Species.Name}: {RacerFields.Label(values.Keys.First())} {RacerFields.Show(values.Keys.First(), racer.Value(values.Keys.First()))} to {RacerFields.Show(values.Keys.First(), values.Values.First())}"
            : $"{racer.Species.Name}: {values.Count} changes";
        // The label reads the old value from the book before the edit runs.
        ws.Edit(what, () => WriteEntry(ws, book, racer, entry));
    }

    /// <summary>Clears the species' override, back to what species.json's importer would write, in one
    /// undoable edit, and rebuilds the record.</summary>
    public static void Reset(ContentWorkspace ws, string key) {
        RacerBook book = Load(ws);
        Racer racer = book.Get(key) ?? throw new KeyNotFoundException($"No racer '{key}' in species.json");
        ws.Edit($"{racer.Species.Name}: back to the imported values", () => WriteEntry(ws, book, racer, new Dictionary<RacerField, int>()));
    }

    /// <summary>Brings species.json back in line with the override table: every stale species is
    /// rewritten as the importer's reading with its override folded over it, in one undoable edit, and
    /// the rest are left as they are. Returns how many species were stale, 0 once in line.</summary>
    public static int Sync(ContentWorkspace ws) {
        RacerBook book = Load(ws);
        HashSet<string> stale = book.Stale().Select(s => s.Racer.Key).ToHashSet();
        if (stale.Count == 0) return 0;
        ws.Edit($"Bring {stale.Count} racer{(stale.Count == 1 ? "" : "s")} in line with overrides.json", () =>
            WriteSpecies(ws, s => stale.Contains(s.Key) ? book.Overrides.Apply(book.Get(s.Key)!.Imported) : s));
        return stale.Count;
    }

    static void WriteEntry(ContentWorkspace ws, RacerBook book, Racer racer, Dictionary<RacerField, int> entry) {
        JPath path = JPath.Of("species", racer.Key);
        string text = ws.Read(RacerOverrides.File);
        JsoncDocument doc = JsoncDocument.Parse(text);
        // An empty entry removes the species' key altogether; the lookup stops Remove being called
        // on a path the file doesn't have.
        if (entry.Count == 0) {
            if (doc.Find(path) != null) text = JsoncEdit.Remove(text, path);
        } else text = JsoncEdit.Set(text, path, RacerOverrides.ToJson(entry));
        ws.Write(RacerOverrides.File, text);
        // The written text is parsed again so the record is built from exactly what the file now
        // says.
        RacerOverrides overrides = RacerOverrides.Parse(text);
        Species updated = overrides.Apply(racer.Imported);
        WriteSpecies(ws, s => s.Key == racer.Key ? updated : s);
    }

    /// <summary>Maps over species.json's species and writes it back with the line endings it was in.</summary>
    internal static void WriteSpecies(ContentWorkspace ws, Func<Species, Species> map) {
        SpeciesFile file = JsonSerializer.Deserialize<SpeciesFile>(ws.Read(SpeciesFile), ContentJson.Options)!;
        // The text is read a second time only to find its line endings.
        string before = ws.Read(SpeciesFile);
        string newline = before.Contains("\r\n") ? "\r\n" : "\n";
        SpeciesFile updated = file with { Species = file.Species.Select(map).ToArray() };
        // Newlines are brought to "\n" first so the swap below can't double an existing "\r\n".
        string text = (JsonSerializer.Serialize(updated, ContentJson.Options) + "\n").Replace("\r\n", "\n");
        if (newline != "\n") text = text.Replace("\n", newline);
        ws.Write(SpeciesFile, text);
    }
}
