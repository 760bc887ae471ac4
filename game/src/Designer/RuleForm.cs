/*
 * Shows one rule entry from a rule set for editing inside a vertical-only Godot scroll panel. Open
 * builds the layout only when the set or key changes: a header strip, one card per field group,
 * and the optional reactions, try-it and usage cards. Update then refills every label, chip,
 * editor and list from the entry's current values. Each editor sends its committed value to the
 * tool through SetField for whichever entry is open at commit time, and ShowField lets the tool
 * push an outside change back into one editor. Clear and Empty remove the children and null every
 * reference into them, so the nullable fields are only live between a Build and the next Empty.
 */
using System.Text.Json.Nodes;
using Godot;
using TorsaTec.Design.Rules;

namespace TorsaTec.Game.Designer;

/// <summary>
/// The live form for one entry: a title strip, the family's own sentence built from the values as the
/// designer types, and the fields grouped into cards, each editor changing its entry on the way out. It
/// scrolls up and down, never sideways.
/// </summary>
public partial class RuleForm : ScrollContainer
{
    private readonly RulesTool _tool;
    private readonly VBoxContainer _body;
    /// <summary>
    /// Editors keyed by field name; Update walks these to refresh values and visibility, and
    /// EditorFor and ShowField look them up here.
    /// </summary>
    private readonly Dictionary<string, FieldEditor> _editors = [];
    /// <summary>
    /// Cards keyed by title, including "Header". Update matches each title against field groups to
    /// decide whether the card shows.
    /// </summary>
    private readonly Dictionary<string, Control> _cards = [];
    /// <summary>
    /// Kept by reference so Open can tell whether a new call targets the same set object as the
    /// last one.
    /// </summary>
    private RuleSet? _set;
    private Label? _title;
    private Label? _subtitle;
    private Label? _when;
    private HFlowContainer? _chips;
    private VBoxContainer? _issues;
    private VBoxContainer? _usedBy;
    private VBoxContainer? _reactions;
    private Button? _ability;

    public RuleForm(RulesTool tool)
    {
        _tool = tool;
        HorizontalScrollMode = ScrollMode.Disabled;
        SizeFlagsVertical = SizeFlags.ExpandFill;

        var pad = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        pad.AddThemeConstantOverride("margin_right", 12);
        pad.AddThemeConstantOverride("margin_bottom", 8);
        pad.AddThemeConstantOverride("margin_left", 4);
        AddChild(pad);

        _body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _body.AddThemeConstantOverride("separation", 12);
        pad.AddChild(_body);
        Clear();
    }

    /// <summary>The editor for a field, by the field's name.</summary>
    public FieldEditor? EditorFor(string field) => _editors.GetValueOrDefault(field);

    /// <summary>A card by title.</summary>
    public Control? CardFor(string title) => _cards.GetValueOrDefault(title);

    public RuleEntry? Entry { get; private set; }

    /// <summary>The try-it panel for the draws this family feeds.</summary>
    public RuleTrial? Trial => _trial;
    private RuleTrial? _trial;

    private DesignerApp App => _tool.App;

    /// <summary>Closes the open entry and shows the hint to pick one.</summary>
    public void Clear()
    {
        // The trial is cancelled before Empty drops the only reference this form holds to it.
        _trial?.Cancel();
        Entry = null;
        _set = null;
        Empty();
        var hint = DesignerTheme.Text("Pick an entry from the table to see and change it.", DesignerTheme.Semi, 17, DesignerTheme.Muted);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        _body.AddChild(DesignerTheme.Gap(0, 120));
        _body.AddChild(hint);
    }

    /// <summary>
    /// Empty only tears down; callers add new content afterwards. Update returns early while Entry
    /// is null, so the nulled fields are not read after Clear.
    /// </summary>
    private void Empty()
    {
        foreach (var child in _body.GetChildren())
        {
            // Removing the child straight away takes it out of the layout now, while QueueFree
            // defers the actual freeing to the end of the frame.
            _body.RemoveChild(child);
            child.QueueFree();
        }
        _editors.Clear();
        _cards.Clear();
        _title = _subtitle = _when = null;
        _chips = null;
        _issues = _usedBy = _reactions = null;
        _ability = null;
        _trial = null;
    }

    /// <summary>Opens an entry for editing.</summary>
    public void Open(RuleSet set, RuleEntry entry)
    {
        // The same set object and the same key mean the built layout still fits. Only the values
        // are refreshed, keeping the editors and the scroll position. Another entry, or the same
        // key in a different set, rebuilds everything.
        var same = ReferenceEquals(_set, set) && Entry?.Key == entry.Key;
        Entry = entry;
        if (!same)
        {
            _trial?.Cancel();
            _set = set;
            Empty();
            Build(set, entry);
            // The scroll resets only on a rebuild, so refreshing the same entry does not jump the
            // view.
            ScrollVertical = 0;
        }
        Update();
    }

    private VBoxContainer Card(string title, string? note = null)
    {
        var panel = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", DesignerTheme.Card(14, true));
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 8);
        panel.AddChild(column);
        // A later card with the same title replaces the earlier one in the map, although both stay
        // on screen.
        _cards[title] = panel;
        // The heading is always the card's first child, and a note, when given, is its second. The
        // usage and reactions lists rely on this when they skip those rows during a refresh.
        column.AddChild(DesignerTheme.Heading(title));
        if (note != null)
        {
            column.AddChild(DesignerTheme.Wrap(note, DesignerTheme.Medium, 14, DesignerTheme.Soft));
        }
        _body.AddChild(panel);
        return column;
    }

    private void Build(RuleSet set, RuleEntry e)
    {
        // The strip: the name, the highlight chips and the family's sentence.
        var strip = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        strip.AddThemeStyleboxOverride("panel", DesignerTheme.Card(14, true));
        _body.AddChild(strip);
        _cards["Header"] = strip;
        var head = new VBoxContainer();
        head.AddThemeConstantOverride("separation", 6);
        strip.AddChild(head);
        _title = DesignerTheme.Text("", DesignerTheme.Display, 30);
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _title.CustomMinimumSize = new Vector2(60, 0);
        head.AddChild(_title);
        _subtitle = DesignerTheme.Text("", DesignerTheme.Mono, 14, DesignerTheme.Muted);
        head.AddChild(_subtitle);
        _chips = DesignerTheme.Flow(5);
        head.AddChild(_chips);
        _when = DesignerTheme.Wrap("", DesignerTheme.Semi, 15, DesignerTheme.Ink);
        head.AddChild(_when);
        _issues = new VBoxContainer();
        _issues.AddThemeConstantOverride("separation", 2);
        head.AddChild(_issues);
        // Only the reactions set gets the button back to the reaction's owning ability. Its text
        // is filled in by Update.
        if (set.Key == "reactions")
        {
            _ability = new Button { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
            _ability.Pressed += () =>
            {
                if (Entry != null)
                {
                    // Reads Entry when pressed rather than at build time, since Open can swap in a
                    // new entry object without a rebuild. The first part of the split reaction key
                    // is the ability key that Update also looks up.
                    _tool.OpenIn(RuleSets.Abilities, AbilityBook.SplitReactionKey(Entry.Key).Item1);
                }
            };
            head.AddChild(_ability);
        }

        // The fields, each in its family's group, grouped into a card apiece.
        foreach (var group in set.Fields.Where(f => f.Kind != FieldKind.Key).Select(f => f.Group).Distinct().Where(g => g != "Hidden"))
        {
            var card = Card(group);
            foreach (var f in set.Fields.Where(f => f.Group == group && f.Kind != FieldKind.Key))
            {
                var editor = FieldEditor.For(f, set);
                // The foreach variable is fresh on each pass, so each handler writes to its own
                // field. The handler reads Entry at commit time, so an entry swapped in by Open
                // without a rebuild receives the edit.
                editor.Committed += value =>
                {
                    if (Entry != null)
                    {
                        _tool.SetField(Entry, f, value);
                    }
                };
                _editors[f.Name] = editor;
                card.AddChild(editor);
            }
        }

        if (set.Key == "abilities")
        {
            _reactions = Card("Reactions", "What it does with reactive abilities on (the playtest build has them), on top of its family. Each goes off on its own.");
        }

        // Only families with an event prefix get the try-it panel, so _trial stays null for the
        // others.
        if (set.EventPrefix != null)
        {
            _trial = new RuleTrial(App, _tool);
            Card("Try it", TrialNote(set)).AddChild(_trial);
        }
        // This card has no note, so its heading is its only fixed child.
        _usedBy = Card("Where it's used");
    }

    /// <summary>The content check's problems with the open entry, listed under its name.</summary>
    public void ShowIssues()
    {
        if (_issues == null || Entry == null) return;
        // The old rows are dropped first, so repeated calls list each current issue once instead
        // of piling them up.
        foreach (var node in _issues.GetChildren()) { _issues.RemoveChild(node); node.QueueFree(); }
        foreach (var issue in _tool.IssuesFor(Entry))
        {
            var error = issue.Severity == TorsaTec.Design.Severity.Error;
            _issues.AddChild(DesignerTheme.Wrap((error ? "✗ " : "⚠ ") + issue.Message, DesignerTheme.Semi, 14, error ? DesignerTheme.Bad : DesignerTheme.Warn));
        }
    }

    /// <summary>
    /// The note differs only in which racer each field carries; any set key not listed falls back
    /// to the plain sentence.
    /// </summary>
    private static string TrialNote(RuleSet set) => set.Key switch
    {
        "skills" => "Race the edit: the same races before and after it, with one racer in each field holding this skill.",
        "items" => "Race the edit: the same races before and after it, with one racer in each field holding this item.",
        "signatures" => "Race the edit: the same races before and after it, with a racer from this line in each field.",
        "moves" => "Race the edit: the same races before and after it, with a racer that can learn this move in each field, carrying it.",
        "abilities" => "Race the edit: the same races before and after it, with a racer that has this ability in each field, racing with it.",
        "reactions" => "Race the edit: the same races before and after it, with a racer that has this ability in each field, racing with it.",
        _ => "Race the edit: the same races before and after it, with the fields the races draw.",
    };

    private void Update()
    {
        var e = Entry;
        if (e == null || _set == null)
        {
            return;
        }
        _title.Text = e.Name.ToUpperInvariant();
        // The subtitle is built from the key and the set's file name without its directory.
        _subtitle.Text = $"{e.Key} · {System.IO.Path.GetFileName(_set.File)}";
        foreach (var node in _chips.GetChildren())
        {
            _chips.RemoveChild(node);
            node.QueueFree();
        }
        // The "is ... or" pattern binds before &&, so this keeps choice and reference fields in
        // the "About" group only.
        foreach (var f in _set.Fields.Where(f => f.Kind is FieldKind.Choice or FieldKind.Ref && f.Group == "About"))
        {
            var value = e.Get(f)?.ToString();
            // Empty values, "none" and "clear" produce no chip.
            if (string.IsNullOrEmpty(value) || value is "none" or "clear")
            {
                continue;
            }
            // Type references take their type's colour, the value "gold" takes gold, and
            // everything else takes ink.
            var color = f.RefTo == "type" ? DesignerTheme.TypeColor(value) : value == "gold" ? DesignerTheme.Gold : DesignerTheme.Ink;
            var text = f.Kind == FieldKind.Ref ? RuleRefs.Name(App.Workspace, f.RefTo, value) : FieldEditor.Humanize(value);
            _chips.AddChild(DesignerTheme.Chip(text.ToUpperInvariant(), color, 12, null, 7));
        }
        // With no chips the row is hidden rather than leaving an empty gap.
        _chips.Visible = _chips.GetChildCount() > 0;
        _when.Text = Summary(e);
        _when.Visible = _when.Text.Length > 0;
        foreach (var editor in _editors.Values)
        {
            editor.Show(e, App.Workspace);
            // A field with a condition stays visible whenever the entry already holds a value for
            // it, so a stored setting is never hidden just because the condition is off.
            editor.Visible = editor.Field.ShowWhen == null || editor.Field.ShowWhen(e) || e.Has(editor.Field);
        }
        foreach (var (title, card) in _cards)
        {
            var fields = _editors.Values.Where(x => x.Field.Group == title).ToList();
            // Cards with no field editors, such as the header, reactions, try-it and usage cards,
            // are skipped here and keep their visibility.
            if (fields.Count > 0)
            {
                card.Visible = fields.Any(x => x.Visible);
            }
        }

        ShowIssues();
        if (_ability != null)
        {
            _ability.Text = $"◂  {AbilityBook.Find(App.Workspace, AbilityBook.SplitReactionKey(e.Key).Item1)?.Name ?? AbilityBook.SplitReactionKey(e.Key).Item1}: its family and other reactions";
        }
        if (_reactions != null)
        {
            ShowReactions(e);
        }
        // Skip(1) keeps the card's heading and drops the previous list.
        foreach (var node in _usedBy.GetChildren().Skip(1))
        {
            _usedBy.RemoveChild(node);
            node.QueueFree();
        }
        // Example: with no references, the loop adds nothing and the muted "Nothing else names
        // it." line appears alone under the heading.
        var uses = _set.References(App.Workspace, e);
        foreach (var use in uses)
        {
            _usedBy.AddChild(DesignerTheme.Wrap($"• {use}", DesignerTheme.Medium, 14));
        }
        if (uses.Count == 0)
        {
            _usedBy.AddChild(DesignerTheme.Wrap("Nothing else names it.", DesignerTheme.Medium, 14, DesignerTheme.Muted));
        }
        _trial?.SetEntry(_set, e);
    }

    /// <summary>The family's sentence, built from the values as they stand.</summary>
    private string Summary(RuleEntry e)
    {
        // The sentence is chosen in order: the set's own Describe, then an item's "text", then a
        // spec sentence, then one assembled from the numeric fields below.
        var set = _set!;
        if (set.Describe != null)
        {
            return set.Describe(App.Workspace, e);
        }
        if (set.Key == "items")
        {
            return e.Str("text");
        }
        // A spec's own sentence, when it has one.
        var spec = RuleSets.Sentence(App.Workspace, e);
        if (spec != null)
        {
            return spec;
        }
        // A field the family lacks counts as zero.
        int Value(string field) => set.Fields.Any(f => f.Name == field) ? e.Int(field) : 0;
        // The pieces of the racer sentence.
        var parts = new List<string>();
        if (Value("speed") > 0)
        {
            parts.Add($"+{Value("speed")}% speed");
        }
        if (Value("slow") > 0)
        {
            parts.Add($"rivals {Value("slow")}% slower");
        }
        // The duration attaches to whichever clause came last. With speed 20 and seconds 3 that
        // gives "+20% speed for 3 s"; with no speed or slow clause, the seconds are dropped.
        if (Value("seconds") > 0 && parts.Count > 0)
        {
            parts[^1] += $" for {Value("seconds")} s";
        }
        if (Value("heal") > 0)
        {
            parts.Add($"{Value("heal")}% stamina back");
        }
        // The drain, only once the family uses one, and not while it stays even: a number read with no
        // change to say is just noise.
        if (set.Fields.Any(f => f.Name == "drain") && e.Int("drain") != 100)
        {
            parts.Add($"{e.Int("drain")}% stamina use");
        }
        var action = parts.Count == 0 ? "does nothing yet" : string.Join(", ", parts);
        if (set.Key == "corner-skills")
        {
            // The bend this one keys on.
            var bend = e.Int("bend") switch { >= 3 => "tightest bend", 2 => "medium or tight bend", _ => "bend" };
            // Within its reach of the rail, unless it reaches every lane.
            var near = e.Int("maxLane") >= 11 ? "" : $" within {e.Int("maxLane")} lane{(e.Int("maxLane") == 1 ? "" : "s")} of the rail";
            return $"For racers with {Cap(e.Str("stat"))} {e.Int("min")}+ (the corner skill they beat by most). On the first {bend}{near}: {action}.";
        }
        if (set.Fields.Any(f => f.Name == "kind") && e.Str("kind") == "passive")
        {
            return "Always on: " + action + ".";
        }
        // The condition it waits for, when it has one.
        var this_ = Condition.Describe(e.Str("when"));
        // Without a condition the action stands alone, capitalised; for example, an entry with no
        // values reads "Does nothing yet.".
        return this_ != null ? $"{this_}: {action}." : Cap(action) + ".";
    }

    /// <summary>
    /// An ability's reactions, a row apiece with a button to open it, and a button to make a new one.
    /// </summary>
    private void ShowReactions(RuleEntry ability)
    {
        // Skip(2) keeps the card's heading and note, which Build always gives this card, and
        // replaces the rows beneath them.
        foreach (var node in _reactions!.GetChildren().Skip(2))
        {
            _reactions.RemoveChild(node);
            node.QueueFree();
        }
        var all = AbilityBook.ReactionsOf(App.Workspace, RuleSets.Reactions, ability.Key);
        foreach (var other in all)
        {
            // Each reaction as its sentence, or its name when it has none.
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            var label = DesignerTheme.Wrap(RuleSets.Sentence(App.Workspace, other) ?? other.Name, DesignerTheme.Medium, 14);
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(label);
            var open = new Button { Text = "Open", FocusMode = FocusModeEnum.None, SizeFlagsVertical = SizeFlags.ShrinkBegin };
            // The key is copied into a local so each Open button's handler holds its own
            // reaction's key.
            var key = other.Key;
            open.Pressed += () => _tool.OpenIn(RuleSets.Reactions, key);
            row.AddChild(open);
            _reactions.AddChild(row);
        }
        if (all.Count == 0)
        {
            _reactions.AddChild(DesignerTheme.Wrap("None: its family is all it does.", DesignerTheme.Medium, 14, DesignerTheme.Muted));
        }
        var add = new Button { Text = "Add a reaction", FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        add.Pressed += () =>
        {
            string? made = null;
            // The tool switches to the new reaction only when the App.Try call reports success and
            // AddReaction returned a key.
            if (App.Try(() => made = AbilityBook.AddReaction(App.Workspace, RuleSets.Reactions, ability.Key)) && made != null)
            {
                App.Toast($"Added a reaction to {ability.Name}: a small burst at the gate. Change it to what it should do.");
                _tool.OpenIn(RuleSets.Reactions, made);
            }
        };
        _reactions.AddChild(add);
        // The property is reassigned on every refresh and always points to the button currently on
        // screen.
        AddReactionButton = add;
    }

    /// <summary>The add button of the reactions card.</summary>
    public Button? AddReactionButton { get; private set; }

    /// <summary>
    /// An empty string comes back unchanged; otherwise only the first character is upper-cased, so
    /// "speed" becomes "Speed".
    /// </summary>
    private static string Cap(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Shows a field's editor fresh, when something else changed it.</summary>
    public void ShowField(RuleField f)
    {
        // The tool's current entry for the key is fetched, not the Entry object held here, so the
        // editor shows the value as it now stands. Nothing happens when the field has no editor or
        // the tool has no entry under that key.
        if (Entry != null && _editors.TryGetValue(f.Name, out var editor) && _tool.Entry(Entry.Key) is { } current)
        {
            editor.Show(current, App.Workspace);
        }
    }
}
