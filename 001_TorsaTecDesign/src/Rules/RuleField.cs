using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace TorsaTec.Design.Rules;

/// <summary>
/// One editable cell of a rule: its key, label, wire &amp; edit type, and
/// host hooks.
/// </summary>
public sealed record RuleField(string Name, string Label, FieldKind Kind, string Hint = "") {
    /// <summary>The JSON literal a fresh field takes when a row is added.</summary>
    public JsonNode Default { init; get; }

    /// <summary>Whether an add must supply a real value before it is stored.</summary>
    public bool Required { init; get; }

    /// <summary>Known values for a Text or Number field, so it reads as a choice list.</summary>
    public IReadOnlyList<string> Choices { init; get; }

    /// <summary>
    /// Tooltip text for each choice, keyed by the choice value.
    /// </summary>
    public Dictionary<string, string> ChoiceHints { init; get; }

    /// <summary>
    /// Display text for each choice, keyed by the choice value.
    /// </summary>
    public Dictionary<string, string> ChoiceLabels { init; get; }

    /// <summary>File a Reference points at.</summary>
    public string RefTo { init; get; }

    /// <summary>
    /// Lower bound for a Number field; with Max it gives the default range 0 to 1000.
    /// </summary>
    public int Min { init; get; } = 0;

    /// <summary>
    /// Upper bound for a Number field; pair with Min so that Min stays at or below Max.
    /// </summary>
    public int Max { init; get; } = 1000;

    /// <summary>
    /// Suffix shown after a Number field's value; empty shows none.
    /// </summary>
    public string Unit { init; get; } = "";

    /// <summary>Field the Table view reads for this column.</summary>
    public string Column { init; get; }

    /// <summary>Section title this field is grouped under.</summary>
    public string Group { init; get; } = "Effect";

    /// <summary>What to reset the field to.</summary>
    public string Unset { init; get; }

    /// <summary>
    /// JSON shown in an empty field, distinct from Default, which is what a fresh row stores.
    /// </summary>
    public JsonNode Placeholder { init; get; }

    /// <summary>Gather the value from a row; overrides the literal name.</summary>
    public Func<ContentWorkspace, RuleEntry, JsonNode> Read { init; get; }

    /// <summary>Write the field back.</summary>
    public Action<ContentWorkspace, RuleEntry, JsonNode> Store { init; get; }

    /// <summary>Whether the field applies to a given rule at all.</summary>
    public Func<RuleEntry, bool> ShowWhen { init; get; }

    /// <summary>Live choice list for a Text or Number field.</summary>
    public Func<RuleEntry, IReadOnlyList<string>> ChoicesFor { init; get; }

    /// <summary>Why saving the field would throw, phrased as an alert line, or null.</summary>
    public Func<RuleEntry, JsonNode, string> Refuse { init; get; }
}
