using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using TorsaTec.Design.Rules;
using Godot;

namespace TorsaTec.Game.Designer;

/// <summary>
/// Read-only value — the structural-link field. A has_one's id is minted at create time and owned by `generate_ids`
/// afterwards; anything else integrity derives from (skill = the row's key) — edit that row's Key rather than this.
/// Showing it beats a hollow "—" that reads as an ordinary empty string field.
/// </summary>
public partial class InfoEditor : FieldEditor
{
    private readonly Label _value;

    public InfoEditor(RuleField f) : base(f)
    {
        _value = DesignerTheme.Text("", DesignerTheme.Semi, 15, DesignerTheme.Soft);
        _value.VerticalAlignment = VerticalAlignment.Center;
        Row.AddChild(_value);
    }

    protected override void ShowValue(JsonNode value, bool inFile) =>
        _value.Text = value == null ? "—"
            : value is JsonValue v && v.TryGetValue<string>(out var s)
            ? s.Length == 0 ? "—" : Field.Name == "name" ? s : Humanize(s)
            : value.ToJsonString() + Field.Unit;
}

/// <summary>A reference to another entry's key: a control built from the references the rest of the world has.</summary>
public partial class RefEditor : FieldEditor
{
    private readonly OptionButton _pick;
    private readonly List<string> _keys = new();
    private int _version = -1;

    public RefEditor(RuleField f) : base(f)
    {
        _pick = new OptionButton { FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(170, 0) };
        // _keys runs parallel to the dropdown items, so the selected index is also the index into
        // _keys.
        _pick.ItemSelected += i => Commit(_keys[(int)i].Length == 0 ? null : _keys[(int)i]);
        Row.AddChild(_pick);
        Row.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
    }

    protected override void ShowValue(JsonNode value, bool inFile)
    {
        // The option list is rebuilt only when the world's version moves, so re-showing the same
        // value doesn't clear and refill the dropdown each time.
        if (_version != Ws.Version)
        {
            _version = Ws.Version;
            _pick.Clear();
            _keys.Clear();
            // Index 0 maps to an empty key for optional fields, and the selection handler turns an
            // empty key into null. Choosing "None" clears the reference instead of writing "".
            if (!Field.Required) { _pick.AddItem("None"); _keys.Add(""); }
            // The entry that owns this skill doesn't list itself — naming yourself as a reference is a mistake no
            // log line can catch, so the dropdown won't offer it.
            foreach (var (key, label) in RuleRefs.Options(Ws, Field.RefTo))
            {
                // The self-exclusion applies only to skill references. Other reference kinds may
                // still list the owning entry.
                if (key == Entry?.Key && Field.RefTo == "skill") continue;
                _pick.AddItem(label.Length > 0 ? label : key);
                _keys.Add(key);
            }
        }
        var current = value?.GetValue<string>() ?? "";
        var i = _keys.IndexOf(current);
        // The missing entry is appended after the rebuilt list without bumping _version. It stays
        // in the dropdown until the world's version next changes.
        if (i < 0 && current.Length > 0)
        {
            // The file names something that's gone (a rename, or a typo that already existed) — keep it on offer so
            // choosing anything else is a visible, deliberate change rather than a silent loss.
            _pick.AddItem(current + " (missing)");
            _keys.Add(current);
            i = _keys.Count - 1;
        }
        // When the value is empty on a required field, i stays -1, and Select(-1) leaves nothing
        // chosen.
        _pick.Select(i);
    }
}

/// <summary>
/// A list of references: the ids (1005, 1006) those entries carry in the file. Shown as the entries' names with
/// × per value, and an add box that autocompletes across every entry the world has.
/// </summary>
public partial class RefListEditor : FieldEditor
{
    private readonly HFlowContainer _chips;
    private readonly LineEdit _add;
    private readonly PopupMenu _matches;
    private readonly List<string> _matchKeys = new();
    private List<string> _list = new();

    public RefListEditor(RuleField f) : base(f)
    {
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 4);
        Row.AddChild(box);
        _chips = DesignerTheme.Flow();
        box.AddChild(_chips);
        _add = new LineEdit { PlaceholderText = "Add a " + RuleRefs.Noun(f.RefTo) + "…", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _add.TextChanged += Suggest;
        // Enter takes the first suggestion. With no suggestions it does nothing.
        _add.TextSubmitted += _ => { if (_matchKeys.Count > 0) Add(_matchKeys[0]); };
        box.AddChild(_add);
        _matches = new PopupMenu();
        _matches.IdPressed += id => Add(_matchKeys[(int)id]);
        AddChild(_matches);
    }

    /// <summary>Names to offer as someone types — prefix matches first, in list order.</summary>
    private void Suggest(string text)
    {
        _matchKeys.Clear();
        _matches.Clear();
        var q = text.Trim().ToLowerInvariant();
        if (q.Length == 0) { _matches.Hide(); return; }
        var all = RuleRefs.Options(Ws, Field.RefTo);
        // Key matching uses the raw typed text lowercased against the key as stored, while labels
        // are lowercased first. Prefix hits come first, then Contains hits. Distinct drops the
        // prefix hits that the Contains pass finds a second time, and Take(8) caps the popup at
        // eight.
        foreach (var (key, label) in all.Where(o => o.Label.ToLowerInvariant().StartsWith(q) || o.Key.StartsWith(q))
                     .Concat(all.Where(o => o.Label.ToLowerInvariant().Contains(q)))
                     .Where(o => !_list.Contains(o.Key)).Distinct().Take(8))
        {
            // Each item's id is its index in _matchKeys, which is what IdPressed looks up.
            _matches.AddItem(label, _matchKeys.Count);
            _matchKeys.Add(key);
        }
        if (_matchKeys.Count == 0) { _matches.Hide(); return; }
        _matches.Popup(new Rect2I((Vector2I)(_add.GetScreenPosition() + new Vector2(0, _add.Size.Y + 2)), new Vector2I((int)_add.Size.X, 0)));
        // Popping the menu takes focus from the box. Grabbing it back on the next frame lets
        // typing continue.
        _add.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void Add(string key)
    {
        _add.Text = "";
        _matches.Hide();
        // A new array is committed rather than changing _list. _list is only replaced when
        // ShowValue runs with the stored result.
        Commit(new JsonArray(_list.Append(key).Select(k => (JsonNode)k).ToArray()));
    }

    protected override void ShowValue(JsonNode value, bool inFile)
    {
        // Null array elements become "" so the chip loop still gets one string per slot.
        _list = value is JsonArray a ? a.Select(n => n?.GetValue<string>() ?? "").ToList() : new List<string>();
        // Children are detached before QueueFree so the new chips aren't laid out beside old ones
        // still waiting to be freed.
        foreach (var child in _chips.GetChildren()) { _chips.RemoveChild(child); child.QueueFree(); }
        foreach (var key in _list)
        {
            var chip = new Button
            {
                // The entry's own name, and the value beside it doubles as the way out (set index 0, bulbasaur, × to
                // take it out) — no tiny ✕ target, and nothing to crop when the list is a form's whole width.
                Text = RuleRefs.Name(Ws, Field.RefTo, key) + "  ×", FocusMode = FocusModeEnum.None,
                TooltipText = "Take " + key + " out",
            };
            chip.AddThemeFontSizeOverride("font_size", 14);
            // The chip removes every occurrence of its key, not just this slot.
            chip.Pressed += () => Commit(new JsonArray(_list.Where(k => k != key).Select(k => (JsonNode)k).ToArray()));
            _chips.AddChild(chip);
        }
        if (_list.Count == 0) _chips.AddChild(DesignerTheme.Text("None yet", DesignerTheme.Medium, 14, DesignerTheme.Muted));
    }
}

/// <summary>
/// A battle condition: one expression. Shows its Words — beside the box, readable while it's being typed, covering
/// the editor rather than squeezed into the form's narrow column. Parts join with & (all hold), alternatives with |;
/// a bare word holds when it isn't 0, !word when it is.
/// </summary>
public partial class ConditionEditor : FieldEditor
{
    private readonly LineEdit _edit;
    private readonly PopupPanel _words;

    /// <summary>Tests reach the control by its invariant name (the designer's contract), whatever the UI language.</summary>
    public LineEdit Edit => _edit;

    /// <summary>The Words popup's opener, exposed for the same reason.</summary>
    public Button WordsButton { get; }

    /// <summary>The Words popup itself (tests read its contents as it tracks the chosen phase).</summary>
    public PopupPanel WordsPanel => _words;

    private string _shown = "";

    public ConditionEditor(RuleField f) : base(f)
    {
        _edit = new LineEdit { SizeFlagsHorizontal = SizeFlags.ExpandFill, PlaceholderText = "phase == 2 & order >= 3" };
        _edit.AddThemeFontOverride("font", DesignerTheme.Mono);
        _edit.AddThemeFontSizeOverride("font_size", 16);
        _edit.TextSubmitted += _ => Done();
        _edit.FocusExited += Done;
        _edit.TextChanged += _ => Explain();
        Row.AddChild(_edit);

        var words = WordsButton = new Button { Text = "Words", FocusMode = FocusModeEnum.None, TooltipText = "What a condition can look at; click one to put it in" };
        Row.AddChild(words);
        _words = BuildWords();
        AddChild(_words);
        words.Pressed += () =>
        {
            // The popup's right edge lines up with the button's right edge, since the x offset is
            // button width minus the 520 popup width.
            _words.Popup(new Rect2I((Vector2I)(words.GetScreenPosition() + new Vector2(words.Size.X - 520, words.Size.Y + 4)), new Vector2I(520, 440)));
        };
    }

    private PopupPanel BuildWords()
    {
        var popup = new PopupPanel();
        popup.AddThemeStyleboxOverride("panel", DesignerTheme.Box(DesignerTheme.Panel, 8, 10, 8, DesignerTheme.Line));

        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, CustomMinimumSize = new Vector2(500, 420) };
        popup.AddChild(scroll);
        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 2);
        scroll.AddChild(list);
        list.AddChild(DesignerTheme.Wrap("Join parts with & (all must hold) and alternatives with |. A bare word holds when it isn't 0; !word when it is.",
            DesignerTheme.Medium, 13, DesignerTheme.Soft));
        foreach (var w in Condition.Words)
        {
            var row = new Button
            {
                Alignment = HorizontalAlignment.Left, FocusMode = FocusModeEnum.None,
                Text = w.Example + "   " + w.Meaning, ClipText = true,
            };
            row.AddThemeFontSizeOverride("font_size", 14);
            row.AddThemeStyleboxOverride("normal", DesignerTheme.Box(Colors.Transparent, 4, 6, 2));
            row.Pressed += () =>
            {
                var had = _edit.Text.TrimEnd();
                // A clicked word is appended with " & " so an existing expression stays intact and
                // gains another part that must hold. Into an empty box, the word goes in alone.
                _edit.Text = had.Length == 0 ? w.Example : had + " & " + w.Example;
                _edit.CaretColumn = _edit.Text.Length;
                _popupClosed();
                Explain();
                _edit.GrabFocus();
            };
            list.AddChild(row);
        }
        return popup;
    }

    private void _popupClosed() => _words.Hide();

    /// <summary>Says the typed condition back in words under the box, or that it doesn't read.</summary>
    private void Explain()
    {
        var text = _edit.Text.Trim();
        if (text.Length == 0) { SetNote(Field.Hint); return; }
        if (Condition.Describe(text) is { } words) SetNote(words, DesignerTheme.Soft);
        else SetNote("✗ It doesn't read as a condition (see the words list).", DesignerTheme.Bad);
    }

    private void Done()
    {
        // Comparing against the last shown value keeps focus loss and Enter from both committing
        // the same text. Leaving the box without a change writes nothing.
        if (_edit.Text.Trim() == _shown) return;
        Commit(_edit.Text.Trim());
    }

    protected override void ShowValue(JsonNode value, bool inFile)
    {
        var now = value?.GetValue<string>() ?? "";
        // Skip the refresh only while the box has focus, holds unsaved edits, and the stored value
        // hasn't moved. This covers a re-show mid-typing, which would otherwise wipe the draft. If
        // the stored value did change underneath, it wins and replaces the text.
        if (_edit.HasFocus() && _edit.Text.Trim() != _shown && now == _shown) return;
        _shown = now;
        _edit.Text = now;
        Explain();
    }
}
