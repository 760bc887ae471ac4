using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using TorsaTec.Design.Jsonc;

namespace TorsaTec.Design.Rules;

/// <summary>
/// One rule, viewed through its object's editable fields. Entries alias
/// the parsed document.
/// </summary>
public sealed record RuleEntry(RuleSet Set, int Index, JsonObject Values) {
    /// <summary>
    /// Where the entry lives in its document. Defaults to root, standing for
    /// the whole document.
    /// </summary>
    public JPath Path { init; get; } = JPath.Root;

    /// <summary>A key shown instead of the entry's own.</summary>
    public string KeyOverride { init; get; }

    /// <summary>
    /// Label shown instead of the entry's own name, and taking precedence over the Key fallback.
    /// </summary>
    public string NameOverride { init; get; }

    /// <summary>Repo-relative path of the .jsonc file the entry lives in.</summary>
    public string File { init; get; }

    /// <summary>Host-owned inspection handle passed through to field Read hooks.</summary>
    public object Context { init; get; }

    /// <summary>The rule's id.</summary>
    public string Key {
        // KeyOverride wins even when empty; otherwise a missing or null "key" reads as "", and a
        // non-string "key" throws from GetValue.
        get => KeyOverride ?? Values["key"]?.GetValue<string>() ?? "";
    }

    public string Name {
        // An empty or missing "name" falls back to Key, so the label is never blank unless the key
        // is too; a non-string "name" throws.
        get => NameOverride ?? (Values["name"]?.GetValue<string>() is { Length: > 0 } n ? n : Key);
    }

    /// <summary>
    /// The value of a field on this rule, falling back to the field's default
    /// when the rule does not state one.
    /// </summary>
    public JsonNode Get(RuleField f) {
        // A property present with a JSON null returns null rather than Default, since
        // TryGetPropertyValue still reports it as found.
        return Values.TryGetPropertyValue(f.Name, out JsonNode v) ? v : f.Default;
    }

    /// <summary>
    /// Looks the field up on the set first, so the name must be one the set defines.
    /// </summary>
    public JsonNode Get(string field) => Get(Set.Field(field));

    /// <summary>True when the rule states the field rather than inheriting Default.</summary>
    public bool Has(RuleField f) => Values.ContainsKey(f.Name);

    // ---- Typed accessors, for the host's own rendering -------------------

    public int Int(string field) => Get(field) is JsonValue v && v.TryGetValue(out int i) ? i : 0;

    /// <summary>
    /// A number or flag stored here reads as "" rather than being converted to text.
    /// </summary>
    public string Str(string field) => Get(field) is JsonValue v && v.TryGetValue(out string s) ? s : "";

    /// <summary>
    /// Anything but a stated true, including text "true", reads as false.
    /// </summary>
    public bool Bool(string field) => Get(field) is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>A string list, with null items read as empty strings.</summary>
    public IReadOnlyList<string> List(string field) {
        // A non-array value reads as an empty list; a non-string item inside the array throws from
        // GetValue.
        return Get(field) is not JsonArray a
            ? Array.Empty<string>()
            : a.Select(n => n?.GetValue<string>() ?? "").ToList();
    }
}
