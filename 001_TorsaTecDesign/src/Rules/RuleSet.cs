using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorsaTec.Career;
using TorsaTec.Design.Jsonc;
using TorsaTec.Sim;

namespace TorsaTec.Design.Rules;

public sealed class RuleSet
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public required string Singular { get; init; }
    public required string Area { get; init; }

    public required string File { get; init; }
    public required string List { get; init; }
    /// <summary>A map with the entry's own id as each key, rather than a list.</summary>
    public bool Keyed { get; init; }
    /// <summary>A map of id to one plain value, rather than an object of fields.</summary>
    public string? Scalar { get; init; }
    public Func<ContentWorkspace, IReadOnlyDictionary<string, string>>? Names { get; init; }
    /// <summary>Runs after an edit is committed to disk; gives the view done.</summary>
    public Action<ContentWorkspace>? AfterEdit { get; init; }
    /// <summary>Why a new entry can't be made here, in the sentence Add raises.</summary>
    public string? CantAddReason { get; init; }

    /// <summary>Writes a copy under a new key and returns that key; null for sets that do no copying.</summary>
    public Func<ContentWorkspace, string, string>? Copy { get; init; }

    /// <summary>Removes an entry; null removes its own object from its file.</summary>
    public Action<ContentWorkspace, string>? Remove { get; init; }

    /// <summary>Where the entries are, when that isn't a file to open: the rival defaults
    /// inside every league that uses them.</summary>
    public Func<ContentWorkspace, RuleSet, IReadOnlyList<RuleEntry>>? Source { get; init; }
    public Func<ContentWorkspace, RuleSet, string, RuleEntry>? Lookup { get; init; }
    /// <summary>What editing the entry leaves tidy: a saved holder's registry behind a
    /// renamed specie, say.</summary>
    public Action<ContentWorkspace, string>? Tidy { get; init; }
    public required IReadOnlyList<RuleField> Fields { get; init; }
    public string? EventPrefix { get; init; }

    /// <summary>The form editor uses: who its entries are, and how to put them into code.</summary>
    public Type? Record { get; init; }
    /// <summary>Names the entry in one sentence, for the add and delete prompts.</summary>
    public Func<ContentWorkspace, RuleEntry, string>? Describe { get; init; }
    /// <summary>What names the entry elsewhere; read only when one is deleted.</summary>
    public Func<ContentWorkspace, RuleEntry, IEnumerable<string>>? UsedBy { get; init; }
    public bool CanAdd { get; init; } = true;
    public string Blurb { get; init; } = "";
    public RaceRules Rules { get; init; } = RaceRules.Playtest;
    /// <summary>How many arguments the game puts into a Line field's text alongside any
    /// tokens it names: one when broadcasting follows the race, two when it follows a
    /// result ("... over  of the Bug Catching Contest" takes the winner and the holder).</summary>
    public int TextArguments { get; init; } = 1;

    /// <summary>
    /// An unknown field name throws rather than returning null.
    /// </summary>
    public RuleField Field(string name) => Fields.FirstOrDefault(f => f.Name == name)
        ?? throw new KeyNotFoundException($"{Title} have no field '{name}'");

    public JPath ListPath => List.Length == 0 ? JPath.Root : JPath.Of(List);

    public IReadOnlyList<RuleEntry> Entries(ContentWorkspace ws)
    {
        // A Source replaces reading File altogether, and List and Keyed are not consulted.
        if (Source is not null) return Source(ws, this);
        var doc = JsoncDocument.Parse(ws.Read(File));
        var node = List.Length == 0 ? doc.Root : doc.Root[List];
        var where = List.Length == 0 ? Path.GetFileName(File) : $"{Path.GetFileName(File)}'s \"{List}\"";
        if (Keyed)
        {
            if (node?.Kind != JKind.Object) throw new FormatException($"{where} isn't an object");
            var names = Names?.Invoke(ws);
            // A scalar map is wrapped under the Scalar name, so its one value reads like a field
            // of an object.
            return node.Props.Select((p, i) => new RuleEntry(this, i, Scalar is null
                ? doc.ToJson(p.Value) as JsonObject
                    ?? throw new FormatException($"{where}: \"{p.Name}\" isn't an object")
                : new JsonObject { [Scalar] = doc.ToJson(p.Value) })
                { Path = ListPath.Then(p.Name), KeyOverride = p.Name, NameOverride = names?.GetValueOrDefault(p.Name) })
                          .ToList();
        }
        if (node?.Kind != JKind.Array) throw new FormatException($"{Path.GetFileName(File)} has no \"{List}\" list");
        return node.Items.Select((n, i) => new RuleEntry(this, i, doc.ToJson(n) as JsonObject
            ?? throw new FormatException($"{where}: item {i + 1} isn't an object"))
            { Path = ListPath.Then(i) }).ToList();
    }

    /// <summary>What the entry holds in the field, known or not: read off the file when
    /// that is where it lives, through the rules when it lives in code.</summary>
    public JsonNode? ValueOf(ContentWorkspace ws, RuleEntry e, RuleField f)
        => f.Read is not null ? f.Read(ws, e)
         : f.Kind == FieldKind.Info ? null
         : e.Get(f);

    /// <summary>Where an entry's fields are written.</summary>
    public string FileOf(RuleEntry e) => e.File ?? File;

    /// <summary>
    /// The write and its follow-up run inside one labelled edit. Tidy runs only when a key is
    /// given, so Add and Delete skip it.
    /// </summary>
    private void Commit(ContentWorkspace ws, string file, string text, string label, string? key = null)
        => ws.Edit(label, () => { ws.Write(file, text); After(ws, key); });

    private void After(ContentWorkspace ws, string? key)
    {
        // The entry is tidied before the view is told the edit is done.
        if (key is not null) Tidy?.Invoke(ws, key);
        AfterEdit?.Invoke(ws);
    }

    /// <summary>
    /// Lookup, when given, is relied on instead of listing every entry.
    /// </summary>
    public RuleEntry? Find(ContentWorkspace ws, string key)
        => Lookup is not null ? Lookup(ws, this, key) : Entries(ws).FirstOrDefault(e => e.Key == key);

    private RuleEntry Get(ContentWorkspace ws, string key)
        => Find(ws, key) ?? throw new KeyNotFoundException($"There is no {Singular} '{key}'.");

    /// <summary>Confirms the value before it is written; "" parses as a string (null omits a choice).</summary>
    public void Set(ContentWorkspace ws, string key, string field, JsonNode? value)
    {
        var f = Field(field);
        var e = Get(ws, key);
        // Keys stay fixed after creation. New keys come only from UniqueKey in Add.
        if (f.Kind == FieldKind.Key)
            throw new InvalidOperationException("A key can't change here: other files and saved careers name the entry by it.");
        value = Check(ws, f, value);
        // A field picks from what exists here, and what exists here changes with what is
        // picked: a prize class that is not run never earns, and one the display rule
        // cannot show is never shown.
        if (f.ChoicesFor?.Invoke(e) is { } allowed && value is JsonValue j
            && j.TryGetValue<string>(out var kind) && kind.Length > 0 && !allowed.Contains(kind))
            throw new ArgumentException(allowed.Count == 0
                ? $"{f.Label} means nothing here."
                : $"{f.Label} here is one of {string.Join(", ", allowed)}.");
        // Refuse sees the value after Check has tidied it, and returns a sentence to refuse or
        // null to allow.
        if (f.Refuse?.Invoke(e, value) is { } refusal)
            throw new ArgumentException(refusal);
        if (f.Store is not null)
        {
            // A field with no place in the file: what happens when it is edited is the
            // game's whole side of it.
            var was = ValueOf(ws, e, f);
            // Here an absent value counts as the default, so setting a never-stored field to its
            // default is no change and records no edit.
            if (JsonNode.DeepEquals(was, value) || (was is null && JsonNode.DeepEquals(value, f.Default))) return;
            ws.Edit($"{e.Name}: {f.Label} {Show(f, was)} to {Show(f, value)}", () =>
            {
                // The value is cloned before it is stored, so the node the caller passed is not
                // tied to whatever keeps it.
                f.Store(ws, e, value?.DeepClone());
                After(ws, e.Key);
            });
            return;
        }
        var current = e.Get(f);
        // A value the game fills in is left out of the file: writing it down would keep it
        // from following the game when that default moves, and put a line above one it would
        // not have wanted there.
        var unset = !f.Required && JsonNode.DeepEquals(value, f.Default);
        // With the value at its default on an optional field, there is only work when the file
        // still has the field, and removing it is that work. Otherwise there is only work when the
        // field is missing or holds something else. In both cases an edit that changes nothing
        // adds no undo step.
        if (unset ? !e.Has(f) : e.Has(f) && JsonNode.DeepEquals(current, value)) return;
        // A scalar set's entry path already points at the one value, so no field name is added to
        // it.
        var path = Scalar is not null ? e.Path : e.Path.Then(f.Name);
        var text = ws.Read(FileOf(e));
        text = unset
            ? JsoncEdit.Remove(text, path)
            : JsoncEdit.Set(text, path, value?.DeepClone(), Scalar is not null ? null : NextPresent(e, f));
        Commit(ws, FileOf(e), text, $"{e.Name}: {f.Label} {Show(f, current)} to {Show(f, value)}", e.Key);
    }

    /// <summary>The next field, in the order the editor writes one, this entry sets, so a
    /// field first typed in lands where the rest of the file has it.</summary>
    private string? NextPresent(RuleEntry e, RuleField f)
    {
        // If the field is not in Fields, IndexOf gives -1 and every field counts as later. For
        // fields a, b, c, d, editing b gives the later set {c, d}.
        var after = Fields.ToList().IndexOf(f) + 1;
        var later = Fields.Skip(after).Select(x => x.Name).ToHashSet();
        // This walks the entry's own keys in file order, not Fields order. An entry written d, c
        // puts a newly typed b before d. A null result means no later field is present.
        return e.Values.Select(kv => kv.Key).FirstOrDefault(later.Contains);
    }

    public string Add(ContentWorkspace ws, string name, string? copyOf = null)
    {
        // Add inserts by list position, so keyed maps are refused along with sets that forbid
        // adding.
        if (!CanAdd || Keyed)
            throw new InvalidOperationException(CantAddReason ?? $"New {Singular} entries can't be made here.");
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Give it a name.");
        var entries = Entries(ws);
        var key = UniqueKey(entries, name);
        JsonObject obj;
        int at;
        string title;
        if (copyOf is not null)
        {
            var old = entries.FirstOrDefault(e => e.Key == copyOf)
                ?? throw new KeyNotFoundException($"There is no {Singular} '{copyOf}'.");
            obj = [];
            foreach (var (k, v) in old.Values)
            {
                var f = Fields.FirstOrDefault(f => f.Name == k);
                if (f?.Kind == FieldKind.Info)
                {
                    // Copied as the default, which is what writes it when kept: one that is
                    // neither absent nor at its default would put a file the race was not
                    // written with.
                    if (f.Required) obj[k] = f.Default?.DeepClone();
                    continue;
                }
                // The copy takes the new key and name. Every other field is copied as is.
                obj[k] = k switch { "key" => key, "name" => name, _ => v?.DeepClone() };
            }
            // The copy is placed straight after the entry it came from. A new entry goes at the
            // end.
            at = old.Index + 1;
            title = "Duplicate " + old.Name + " as " + name;
        }
        else
        {
            obj = [];
            foreach (var f in Fields.Where(f => f.Required))
                obj[f.Name] = f.Kind switch { FieldKind.Key => key, FieldKind.Text when f.Name == "name" => name, _ => f.Default?.DeepClone() };
            at = entries.Count;
            title = $"New {Singular}: {name}";
        }
        Commit(ws, File, JsoncEdit.Insert(ws.Read(File), ListPath, at, obj), title);
        return key;
    }

    public void Delete(ContentWorkspace ws, string key)
    {
        // A set's own Remove runs before the CanAdd check, so it can delete even where adding is
        // refused.
        if (Remove is not null) { Remove(ws, key); return; }
        if (!CanAdd || Keyed) throw new InvalidOperationException(CantAddReason ?? $"{Title} can't be deleted here.");
        var e = Get(ws, key);
        Commit(ws, FileOf(e), JsoncEdit.Remove(ws.Read(FileOf(e)), e.Path), $"Delete {Singular} {e.Name}");
    }

    /// <summary>What the entry is named by elsewhere: a league that opens its rivals'
    /// rules, a career that has a rival's run underway. Read only when it is deleted.</summary>
    public IReadOnlyList<string> References(ContentWorkspace ws, RuleEntry e)
    {
        if (UsedBy is null) return [];
        // A file that can't be read just reports no references, so a delete prompt can still be
        // shown.
        try { return UsedBy(ws, e).ToList(); }
        catch (Exception x) when (x is FormatException or JsonException or InvalidDataException) { return []; }
    }

    /// <summary>A key made from a name: lower case letters, figures and dashes, free in the
    /// set; an accent is stroked off rather than dropped. The spelling of the name is the
    /// player's, so two names spelled alike get different keys.</summary>
    public static string UniqueKey(IEnumerable<RuleEntry> entries, string name)
        => UniqueKey(entries.Select(e => e.Key), name);

    /// <summary>UniqueKey for a set whose entries are read off no file: the keys are made
    /// from the names and descriptions already there.</summary>
    public static string UniqueKey(IEnumerable<string> keys, string name)
    {
        // The key comes from the name. "Café Racer!" decomposes to e plus a combining accent, the
        // accent is skipped, and the result is "cafe-racer". A run of other characters becomes a
        // single dash. If "cafe-racer" is taken, the key is "cafe-racer-2", then "-3", and so on.
        var keys0 = keys.ToHashSet();
        var sb = new StringBuilder();
        foreach (var ch in name.Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        // Trimming removes a trailing dash. A leading dash never forms, because a dash is only
        // added after a letter or figure.
        var slug = sb.ToString().Trim('-');
        // A name with no letters or figures at all, such as "!!!", still gets a key.
        if (slug.Length == 0) slug = "new";
        if (!keys0.Contains(slug)) return slug;
        for (var n = 2; ; n++)
            if (!keys0.Contains($"{slug}-{n}")) return $"{slug}-{n}";
    }

    /// <summary>The value the game would read, checked and tidied.</summary>
    public JsonNode? Check(ContentWorkspace ws, RuleField f, JsonNode? value)
    {
        return f.Kind switch
        {
            FieldKind.Text => Text(),
            FieldKind.Line => Line(),
            FieldKind.Int => Int(),
            FieldKind.Bool => value is JsonValue b && b.TryGetValue<bool>(out var v)
                ? v : throw new ArgumentException($"{f.Label} is yes or no."),
            FieldKind.Choice => Choice(),
            FieldKind.Ref => Ref(),
            FieldKind.RefList => RefList(),
            FieldKind.Condition => Cond(),
            FieldKind.Odds => Odds(),
            FieldKind.Range => Range(),
            _ => throw new InvalidOperationException($"{f.Label} can't be set here.")
        };

        string Raw() => value is JsonValue v && v.TryGetValue<string>(out var t)
            ? t.Trim()
            : value is null ? "" : throw new ArgumentException($"{f.Label} takes text.");

        string Text()
        {
            var s = Raw();
            if (s.Length == 0 && f.Required) throw new ArgumentException($"{f.Label} can't be empty.");
            return s;
        }

        string Line()
        {
            var s = Raw();
            // What the game puts into the text, after any tokens: the racer's own name and, in
            // the two places a result is called out, the rival holding the record.
            int fillable;
            try
            {
                // Each placeholder the game fills is stood in by "x", and string.Format throws
                // when the text names an argument beyond that count, as "{1}" does with one
                // argument, or when a brace is unmatched. Literal braces must be doubled. Only the
                // throw matters here, since a length is never below zero.
                var args = Enumerable.Range(0, TextArguments).Select(_ => (object)"x").ToArray();
                fillable = string.Format(s, args).Length;
            }
            catch (FormatException) { fillable = -1; }
            if (fillable < 0)
                throw new ArgumentException(TextArguments == 1
                    ? "The text has a { } the game can't fill: {0} is the racer."
                    : "The text has a { } the game can't fill: {0} is the holder and {1} the rival.");
            return s;
        }

        int Int()
        {
            // A whole-valued double such as 3.0 is taken as 3, while 3.5 is refused.
            var n = value is JsonValue i && i.TryGetValue<int>(out var k)
                ? k
                : value is JsonValue d && d.TryGetValue<double>(out var x) && x == Math.Floor(x)
                    ? (int)x
                    : throw new ArgumentException($"{f.Label} takes a whole number.");
            if (n < f.Min || n > f.Max) throw new ArgumentException($"{f.Label} goes from {f.Min} to {f.Max}{f.Unit}.");
            return n;
        }

        JsonNode? Choice()
        {
            var s = Raw();
            // An empty choice on an optional field falls back to its default rather than being
            // checked against Choices.
            if (s.Length == 0 && !f.Required) return f.Default?.DeepClone();
            if (f.Choices is not null && !f.Choices.Contains(s))
                throw new ArgumentException($"{f.Label} is one of {string.Join(", ", f.Choices)}.");
            return s;
        }

        JsonNode? Ref()
        {
            var s = Raw();
            if (s.Length == 0)
            {
                if (f.Required) throw new ArgumentException($"Pick a {RuleRefs.Noun(f.RefTo!)}.");
                return f.Default?.DeepClone();
            }
            var keys = RuleRefs.Keys(ws, f.RefTo!);
            if (!keys.Contains(s)) throw new ArgumentException($"There is no {RuleRefs.Noun(f.RefTo!)} '{s}'.");
            return s;
        }

        JsonNode? RefList()
        {
            if (value is not JsonArray arr) throw new ArgumentException($"{f.Label} takes a list.");
            var keys = RuleRefs.Keys(ws, f.RefTo!);
            var result = new JsonArray();
            foreach (var it in arr)
            {
                var s = it is JsonValue v && v.TryGetValue<string>(out var t) ? t.Trim() : "";
                if (!keys.Contains(s)) throw new ArgumentException($"There is no {RuleRefs.Noun(f.RefTo!)} '{s}'.");
                // A repeated key is skipped, so the first place it appears is the one kept.
                if (result.Any(x => x!.GetValue<string>() == s)) continue;     // once a list
                result.Add(s);
            }
            return result;
        }

        // A condition that does not read is refused here, with the race's own wording
        // shortened, rather than becoming an editing error when the race is set up.
        JsonNode? Cond()
        {
            var s = Raw();
            if (s.Length == 0)
            {
                if (f.Required) throw new ArgumentException(
                    "It needs a condition, such as \"phase == 2 & order >= 3\".");
                // An optional condition left empty is kept as "" without being parsed.
                return s;
            }
            try { Trigger.Parse(s); }
            catch (FormatException e) { throw new ArgumentException($"The condition doesn't read: {Condition.Plain(e.Message)}"); }
            return s;
        }

        JsonNode? Odds()
        {
            if (value is null || value is JsonObject e0 && e0.Count == 0)
            {
                if (f.Required) throw new ArgumentException($"{f.Label} needs at least one {Singular} with a chance.");
                return f.Default?.DeepClone();
            }
            if (value is not JsonObject o) throw new ArgumentException($"{f.Label} takes a chance for each choice.");
            var result = new JsonObject();
            foreach (var (k, v) in o)
            {
                if (f.Choices is not null && !f.Choices.Contains(k))
                    throw new ArgumentException($"{f.Label}: '{k}' isn't one of {string.Join(", ", f.Choices)}.");
                var n = v is JsonValue i && i.TryGetValue<int>(out var a) ? a
                    : v is JsonValue d && d.TryGetValue<double>(out var x) && x == Math.Floor(x) ? (int)x
                    : throw new ArgumentException($"{f.Label}: {k} takes a whole number.");
                if (n < 0 || n > f.Max) throw new ArgumentException($"{f.Label}: {k} goes from 0 to {f.Max}.");
                // A zero chance is dropped, so {a: 0, b: 3} is stored as {b: 3}. A map left empty
                // falls back to the default, or is refused when the field is required.
                if (n > 0) result[k] = n;
            }
            if (result.Count == 0)
            {
                if (f.Required) throw new ArgumentException($"{f.Label} needs at least one chance above 0.");
                return f.Default?.DeepClone();
            }
            return result;
        }

        // A span that covers the whole of what is allowed is left unwritten when the field
        // has no default of its own.
        JsonNode? Range()
        {
            // A cleared range takes the field's default.
            if (value is null) return f.Default?.DeepClone();
            if (value is not JsonArray a || a.Count != 2
                || a[0] is not JsonValue lo || !lo.TryGetValue<int>(out var low)
                || a[1] is not JsonValue hi || !hi.TryGetValue<int>(out var high))
                throw new ArgumentException($"{f.Label} takes two whole numbers, low first.");
            if (low < f.Min || high > f.Max) throw new ArgumentException($"{f.Label} go from {f.Min} to {f.Max}.");
            if (low > high) throw new ArgumentException($"{f.Label}: the first ({low}) can't be past the second ({high}).");
            // A span equal to Min..Max with no default becomes null. Set then treats null as the
            // default and removes the field from the file.
            return low == f.Min && high == f.Max && f.Default is null ? null : new JsonArray(low, high);
        }
    }

    /// <summary>The value as its editor shows it.</summary>
    public static string Show(RuleField f, JsonNode? v) => v switch
    {
        null => f.Unset?.ToLowerInvariant() ?? "none",
        JsonObject o when o.Count == 0 => "none",
        JsonObject o => string.Join(", ", o.Select(kv => $"{kv.Key} {kv.Value}")),
        JsonArray { Count: 0 } => "none",
        JsonArray a when f.Kind == FieldKind.Range && a.Count == 2 => $"{a[0]}-{a[1]}",
        JsonArray a => string.Join(", ", a.Select(x => x?.ToString())),
        JsonValue s when s.TryGetValue<string>(out var t) =>
            t.Length == 0 ? "none" : f.Kind is FieldKind.Text or FieldKind.Line or FieldKind.Condition ? $"\"{Clip(t)}\"" : t,
        JsonValue b when b.TryGetValue<bool>(out var p) => p ? "yes" : "no",
        _ => v.ToJsonString() + f.Unit
    };

    /// <summary>
    /// Text of up to 32 characters shows whole. Longer text shows 30 characters and an ellipsis.
    /// </summary>
    private static string Clip(string s) => s.Length <= 32 ? s : s[..30] + "…";
}
