using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using TorsaTec.Design;
using TorsaTec.Design.Rules;

namespace TorsaTec.Game.Designer;

/// <summary>
/// One custom control per kind of field of an entry: a box with the field's limits, a toggle box,
/// a drop-down of the allowed values, and the others made by <see cref="For"/>. The words that
/// explain a field, or a reason a write is refused, stand under the control, not in a tooltip that
/// a mouse has to find.
/// </summary>
public abstract partial class FieldEditor : VBoxContainer
{
    public RuleField Field { get; }
    protected RuleEntry Entry;
    protected ContentWorkspace Ws;
    protected readonly HBoxContainer Row;
    protected readonly Label Note;

    /// <summary>Shows the field's value; <paramref name="inFile"/> says whether the entry holds it.</summary>
    protected abstract void ShowValue(JsonNode value, bool inFile);

    /// <summary>A new value for this field, made by an edit in the control.</summary>
    public event Action<JsonNode> Committed;

    protected FieldEditor(RuleField field)
    {
        Field = field;
        AddThemeConstantOverride("separation", 2);

        Row = new HBoxContainer();
        Row.AddThemeConstantOverride("separation", 8);
        AddChild(Row);

        var label = DesignerTheme.Text(field.Label, DesignerTheme.Semi, 15);
        label.CustomMinimumSize = new Vector2(128, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.MouseFilter = Control.MouseFilterEnum.Stop;
        label.TooltipText = field.Name + " in the file";
        Row.AddChild(label);

        Note = DesignerTheme.Wrap(field.Hint, DesignerTheme.Medium, 13, DesignerTheme.Muted);
        Note.CustomMinimumSize = new Vector2(80, 0);
        var under = new MarginContainer();
        // The left margin is 136, which is the 128 label width plus the row's 8 separation.
        under.AddThemeConstantOverride("margin_left", 136);   // level with the control, not the row
        under.AddChild(Note);
        AddChild(under);
    }

    /// <summary>The one way a control hands on its own edit — every one goes through it.</summary>
    protected void Commit(JsonNode value) => Committed?.Invoke(value);

    public void Show(RuleEntry entry, ContentWorkspace ws)
    {
        Entry = entry;
        Ws = ws;
        // Fields that are worked out from the workspace are read through the set. Info fields are
        // read the same way. All other fields come straight from the entry, and the second
        // argument says whether the entry holds the value at all.
        ShowValue(Field.Read != null || Field.Kind == FieldKind.Info ? entry.Set.ValueOf(ws, entry, Field)
                    : entry.Get(Field), entry.Has(Field));
    }

    protected void SetNote(string text, Color? color = null)
    {
        Note.Text = text;
        Note.AddThemeColorOverride("font_color", color ?? DesignerTheme.Muted);
    }

    /// <summary>A refused write, said under the control.</summary>
    public void Refuse(string reason) => SetNote("✗ " + reason, DesignerTheme.Bad);

    /// <summary>The same fields under the racers' editors reading the same way.</summary>
    public static string Humanize(string s) => RacerDetail.Humanize(s);

    public static FieldEditor For(RuleField f, RuleSet set) => f.Kind switch
    {
        FieldKind.Int => new IntEditor(f),
        FieldKind.Bool => new BoolEditor(f),
        FieldKind.Choice => new ChoiceEditor(f),
        FieldKind.Ref => new RefEditor(f),
        FieldKind.RefList => new RefListEditor(f),
        FieldKind.Condition => new ConditionEditor(f),
        FieldKind.Info => new InfoEditor(f),
        FieldKind.Odds => new OddsEditor(f),
        FieldKind.Range => new RangeEditor(f),
        _ => new TextEditor(f, set),
    };
}

/// <summary>A text field; a text the game formats is previewed with a racer's name in it.</summary>
public partial class TextEditor : FieldEditor
{
    public LineEdit Edit => _edit;
    private readonly LineEdit _edit;
    private readonly RuleSet _set;
    private string _shown = "";

    public TextEditor(RuleField f, RuleSet set) : base(f)
    {
        _set = set;
        _edit = new LineEdit { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SelectAllOnFocus = false,
            // A text the game formats has the racer's name at {0}.
            PlaceholderText = f.Kind == FieldKind.Line ? "{0} ..." : "" };
        _edit.TextSubmitted += _ => Done();
        _edit.FocusExited += Done;
        _edit.TextChanged += _ => Preview();
        Row.AddChild(_edit);
    }

    private void Done()
    {
        // A focus loss that follows an Enter would otherwise commit the same text twice. The same
        // happens when the field is left without any edit.
        if (_edit.Text == _shown) return;
        Commit(_edit.Text);
    }

    protected override void ShowValue(JsonNode value, bool inFile)
    {
        string s = value?.GetValue<string>() ?? "";
        // Keeps the typed text while the control has focus and its own commit has not come back
        // yet. If the text being shown is unchanged, the redraw is an echo of some other edit, and
        // overwriting it would wipe what is being typed.
        if (_edit.HasFocus() && _edit.Text != _shown && s == _shown) return;   // don't fight the typist
        _shown = s;
        _edit.Text = s;
        Preview();
    }

    /// <summary>A text the game calls with a name in it, said with that name in it: the entry's first
    /// racer, a holder of the ability for a reaction, a stand-in name otherwise.</summary>
    private void Preview()
    {
        if (Field.Kind != FieldKind.Line || Entry == null) { SetNote(Field.Hint); return; }
        string t = _edit.Text;
        if (t.Length == 0) { SetNote(Field.Hint); return; }
        // Only sets that have a species field can name a racer from the entry. Reactions fall back
        // to the first holder of the ability, and everything else falls back to a fixed sample
        // name.
        string racer = Entry.Set.Fields.Any(x => x.Name == "species")
                           ? Entry.List("species").FirstOrDefault() : null;
        AbilityBook.Holder holder = racer == null && Entry.Set.Key == "reactions"
                            ? AbilityBook.Find(Ws, AbilityBook.SplitReactionKey(Entry.Key).Ability)
                                         ?.Holders.FirstOrDefault() : null;
        string sp = racer != null ? RuleRefs.Name(Ws, "species", racer)
                  : holder != null ? RuleRefs.Name(Ws, "species", holder.Racer) : "Pikachu";
        // Only as many sample names are passed as the set's texts take. An extra placeholder such
        // as {1} in a one-argument set then throws, and the note reports it.
        object[] args = new object[] { sp, "Eevee" }.Take(_set.TextArguments).ToArray();
        try
        {
            SetNote("Reads: “" + string.Format(t, args) + "”", DesignerTheme.Soft);
        }
        catch (FormatException)
        {
            SetNote(_set.TextArguments == 1
                ? "{0} is the racer; nothing else goes in { }."
                : "{0} is the holder, {1} the rival.", DesignerTheme.Bad);
        }
    }
}

/// <summary>A number field: the field's own limits, the unit shown, the default in force.</summary>
public partial class IntEditor : FieldEditor
{
    public SpinBox Spin => _spin;
    private readonly SpinBox _spin;
    private readonly Button _reset;

    public IntEditor(RuleField f) : base(f)
    {
        int span = f.Max - f.Min;
        _spin = new SpinBox { MinValue = f.Min, MaxValue = f.Max, Step = 1,
            CustomArrowStep = span > 200 ? 10 : 1,
            Suffix = f.Unit.Trim(),                 // units may end in a space; the box doesn't want it
            CustomMinimumSize = new Vector2(112, 0),
            Alignment = HorizontalAlignment.Right, SelectAllOnFocus = true };
        _spin.ValueChanged += v => Commit((int)v);
        Row.AddChild(_spin);

        // One field back to its default.
        _reset = new Button { Text = "×", FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(28, 0) };
        // The default is cloned because a JsonNode can have only one parent. Handing on the shared
        // default would tie it into the entry.
        _reset.Pressed += () => Commit(f.Default?.DeepClone());
        Row.AddChild(_reset);
        Row.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
    }

    protected override void ShowValue(JsonNode value, bool inFile)
    {
        // A value that is missing or is not a number shows as 0. SpinBox clamps it into Min..Max,
        // so it could show a bound instead.
        int v = value is JsonValue jv && jv.TryGetValue<int>(out int i) ? i : 0;
        // This is set without the signal. A redraw must not commit the value it is showing.
        _spin.SetValueNoSignal(v);
        // Required fields never count as defaulted. Their reset stays hidden and disabled, so they
        // cannot be dropped from the file.
        bool setToDefault = !Field.Required && JsonNode.DeepEquals(value, Field.Default);
        _spin.GetLineEdit().AddThemeColorOverride("font_color", setToDefault ? DesignerTheme.Muted : DesignerTheme.Ink);
        // The reset is made transparent as well as disabled. It keeps its width in the row, so the
        // row does not shift when it appears.
        _reset.Modulate = setToDefault || Field.Required ? Colors.Transparent : Colors.White;
        _reset.Disabled = setToDefault || Field.Required;
        _reset.TooltipText = $"Back to {RuleSet.Show(Field, Field.Default)}, the default " +
                             "(leaves the file)";
        SetNote(setToDefault ? $"{Field.Hint} Default {RuleSet.Show(Field, Field.Default)}." : Field.Hint);
    }
}

/// <summary>A toggle field.</summary>
public partial class BoolEditor : FieldEditor
{
    private readonly CheckBox _box;
    public BoolEditor(RuleField f) : base(f)
    {
        _box = new CheckBox { FocusMode = Control.FocusModeEnum.None, Text = "yes" };
        _box.Toggled += on => Commit(on);
        Row.AddChild(_box);
    }
    protected override void ShowValue(JsonNode value, bool inFile)
        => _box.SetPressedNoSignal(value is JsonValue jv && jv.TryGetValue<bool>(out bool b) && b);
}

/// <summary>One of the field's own list of values; nothing it isn't.</summary>
public partial class ChoiceEditor : FieldEditor
{
    public OptionButton Pick => _pick;
    private readonly OptionButton _pick;
    private readonly List<string> _values = new();

    public ChoiceEditor(RuleField f) : base(f)
    {
        _pick = new OptionButton { FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(170, 0) };
        Fill(f.Choices ?? Array.Empty<string>());
        // The index goes through _values, which Fill keeps in step with the items. Labels can
        // differ from the stored strings.
        _pick.ItemSelected += i => Commit(_values[(int)i]);
        Row.AddChild(_pick);
        Row.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
    }

    /// <summary>The drop-down's items: an unset item when the field may be left out, the choices, and
    /// a kept value that is not among them.</summary>
    private void Fill(IEnumerable<string> choices, string keep = null)
    {
        _pick.Clear();
        _values.Clear();
        var f = Field;
        string def = f.Default?.GetValue<string>();
        // An optional field gets an item of its own for the default, unless the default is one of the choices.
        if (!f.Required && (def == null || f.Choices == null || !f.Choices.Contains(def)))
        {
            _pick.AddItem(f.Unset ?? (def == null ? "Any" : "None"));
            _values.Add(def);
        }
        var shown = choices.ToList();
        // A value that isn't among the choices is kept and shown rather than replaced without asking.
        if (keep != null && keep != def && !shown.Contains(keep)) shown.Add(keep);
        foreach (string c in shown)
        {
            // The "doesn't fit" mark only applies to fields whose choices depend on the entry. It
            // is measured against that entry's choices, not against the kept value.
            _pick.AddItem(Label(c) + (keep == c && f.ChoicesFor != null && !choices.Contains(c)
                                          ? " (doesn't fit)" : ""));
            _values.Add(c);
        }
    }

    private string Label(string c) => Field.ChoiceLabels?.TryGetValue(c, out var l) == true ? l
        : Field.Unset != null && Field.Default?.GetValue<string>() == c ? Field.Unset
        : Field.Name switch
        {
            "weather" when c == "clear" => "Any (clear)",
            "effect" when c == "none"   => "None",
            _ => Humanize(c),
        };

    protected override void ShowValue(JsonNode value, bool inFile)
    {
        string v = value?.GetValue<string>();
        // Choices that depend on the entry are rebuilt on every show, and the current value is
        // passed in so it stays selectable.
        if (Field.ChoicesFor != null && Entry != null)
            Fill(Field.ChoicesFor(Entry) ?? Field.Choices ?? Array.Empty<string>(), v);
        // The index is -1 when the value is in no item, for example null on a required field. The
        // drop-down then shows nothing selected.
        int i = _values.IndexOf(v);
        _pick.Select(i);
        SetNote(v != null && Field.ChoiceHints?.TryGetValue(v, out var h) == true ? h : Field.Hint,
            v != null && Field.ChoiceHints?.ContainsKey(v) == true ? DesignerTheme.Soft : null);
    }
}
