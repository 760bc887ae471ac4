/*
 * Shows a set of rule entries as a searchable, filterable, sortable Godot Tree beside a RuleForm,
 * with tabs when several sets share the tool. Entries are read from the workspace through the set
 * on show and cached against the workspace version and that set; Rebuild turns them into rows
 * through Filtered, Cell and Fill, while Refresh only refills cells when the row keys are
 * unchanged. Picking a row opens its entry in the form, and every add, copy, delete and field
 * write goes through the set's own methods inside App.Try. _Ready must run before the other
 * members, since the controls stay unset until it builds them and then calls ShowSet.
 */
using System.Text.Json.Nodes;
using Godot;
using Path = System.IO.Path;
using TorsaTec.Design;
using TorsaTec.Design.Rules;

namespace TorsaTec.Game.Designer;

/// <summary>
/// The list-and-form editor for one rules file, or for a set of them shown as tabs: a
/// searchable, sortable table of the entries beside a form for the one picked.
/// </summary>
public partial class RulesTool : DesignerTool
{
    private readonly string _title;
    /// <summary>
    /// Fixed at construction; tabs, Select, Handles and Focus all search this list.
    /// </summary>
    private readonly IReadOnlyList<RuleSet> _sets;
    /// <summary>
    /// The set on show, starting at the first in the list; the constructor indexes sets[0], so an
    /// empty list throws there.
    /// </summary>
    private RuleSet _set;

    /// <summary>
    /// Filled only when there is more than one set, so TabFor throws for a single-set tool.
    /// </summary>
    private readonly Dictionary<RuleSet, Button> _tabs = new();
    private Label _blurb = null!;
    private Label _count = null!;
    private LineEdit _search = null!;
    private OptionButton _filter = null!;
    /// <summary>
    /// Runs in step with the filter box's items by index: slot 0 is null for the "Any ..." item,
    /// and each later slot holds the raw value that item stands for, with "" for entries that have
    /// none.
    /// </summary>
    private readonly List<string?> _filterValues = new();
    /// <summary>
    /// The field the filter box works on; null hides the box and turns filtering off.
    /// </summary>
    private RuleField? _filterField;
    private Tree _tree = null!;
    private RuleForm _form = null!;
    private Button _new = null!;
    private Button _duplicate = null!;
    private Button _delete = null!;
    /// <summary>
    /// Entry key to its row, for the rows of the last Rebuild only, so a key filtered away by
    /// search or filter is absent.
    /// </summary>
    private readonly Dictionary<string, TreeItem> _items = new();
    /// <summary>
    /// The set's fields that have a Column; table column c+1 shows _columns[c], column 0 is the
    /// name and column _columns.Count+1 is the warning badge.
    /// </summary>
    private List<RuleField> _columns = new();
    /// <summary>
    /// Null keeps the set's own order, 0 sorts by name, and any c of 1 or more sorts by
    /// _columns[c-1].
    /// </summary>
    private int? _sort;
    private bool _sortDesc;
    /// <summary>
    /// True while Rebuild reselects the kept row, so the ItemSelected handler does not reopen the
    /// form for a selection the code made itself.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// The entry key last open in each set, read back by ShowSet when its tab is shown again.
    /// </summary>
    private readonly Dictionary<RuleSet, string?> _picked = new();
    /// <summary>
    /// The entries as last read by Reload; Entry, Filtered, OnIssues and the key preview all work
    /// from this list, not from a fresh read.
    /// </summary>
    private IReadOnlyList<RuleEntry> _entries = Array.Empty<RuleEntry>();
    /// <summary>
    /// Set when the set's file could not be read, and cleared on the next good read; Rebuild then
    /// shows one red row instead of entries.
    /// </summary>
    private string? _readError;
    /// <summary>
    /// Together with _loadedSet, the cache key Reload compares; starting at -1 keeps it from
    /// matching a real workspace version before the first read.
    /// </summary>
    private int _loadedVersion = -1;
    private RuleSet? _loadedSet;

    public RulesTool(string title, IReadOnlyList<RuleSet> sets)
    {
        _title = title;
        _sets = sets;
        // No controls exist yet; they are made in _Ready.
        _set = sets[0];
    }

    /// <summary>The set on show.</summary>
    public RuleSet Set => _set;
    public RuleForm Form => _form;
    public Tree Table => _tree;
    public LineEdit Search => _search;
    /// <summary>
    /// Null when the form has no entry open, which the Duplicate button and ConfirmDelete take as
    /// nothing picked.
    /// </summary>
    public string? Selected => _form.Entry?.Key;
    public Button NewButton => _new;
    public Button DuplicateButton => _duplicate;
    public Button DeleteButton => _delete;
    /// <summary>One of the tabs at the top, for tests that walk every set.</summary>
    public Button TabFor(RuleSet set) => _tabs[set];
    /// <summary>
    /// Dialog and DialogName point at the last dialog AskName or ConfirmDelete opened; the delete
    /// dialog has no name box, so it leaves DialogName null.
    /// </summary>
    public ConfirmationDialog? Dialog { get; private set; }
    public LineEdit? DialogName { get; private set; }

    /// <summary>
    /// Builds the header, search bar, table, action buttons and form in that order, then hooks the
    /// content check and shows the first set. ShowSet must come last, because it reads and writes
    /// the search box, filter, table, buttons and form, all of which are made here.
    /// </summary>
    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 8);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 8);
        AddChild(header);
        // Title, then the tabs if there are several, then the count on the right.
        header.AddChild(DesignerTheme.Text(_title, DesignerTheme.Display, 26));
        header.AddChild(DesignerTheme.Gap(6));
        if (_sets.Count > 1)
        {
            var group = new ButtonGroup();
            foreach (var set in _sets)
            {
                var tab = new Button
                {
                    Text = set.Title,
                    ToggleMode = true,
                    ButtonGroup = group,
                    FocusMode = Control.FocusModeEnum.None
                };
                tab.AddThemeStyleboxOverride("pressed", DesignerTheme.Box(DesignerTheme.Ink, 6, 10, 4, borderWidth: 1));
                tab.AddThemeStyleboxOverride("hover_pressed", DesignerTheme.Box(DesignerTheme.Ink, 6, 10, 4, borderWidth: 1));
                // Each tab captures its own set from the loop, so pressing it shows that set and
                // remembers the entry left in the one before.
                tab.Pressed += () => ShowSet(set);
                _tabs[set] = tab;
                header.AddChild(tab);
            }
        }
        _count = DesignerTheme.Text("", DesignerTheme.Semi, 15, DesignerTheme.Soft);
        _count.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _count.HorizontalAlignment = HorizontalAlignment.Right;
        header.AddChild(_count);

        _blurb = DesignerTheme.Wrap("", DesignerTheme.Medium, 14, DesignerTheme.Soft);
        AddChild(_blurb);

        var split = new HSplitContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        AddChild(split);

        var left = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        left.AddThemeConstantOverride("separation", 6);
        split.AddChild(left);

        var bar = new HBoxContainer();
        bar.AddThemeConstantOverride("separation", 8);
        left.AddChild(bar);
        _search = new LineEdit
        {
            PlaceholderText = "Search (Ctrl+F)",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClearButtonEnabled = true
        };
        // Every keystroke rebuilds the table from the cached entries; Reload reads the file again
        // only if the workspace version has moved.
        _search.TextChanged += _ => Rebuild();
        // Enter picks the first row shown, so typing part of a name and pressing Enter selects the
        // best match in the current order.
        _search.TextSubmitted += _ =>
        {
            TreeItem? first = _tree.GetRoot()?.GetFirstChild();
            if (first != null)
            {
                Pick(first);
            }
        };
        bar.AddChild(_search);
        _filter = new OptionButton { FocusMode = Control.FocusModeEnum.None };
        _filter.ItemSelected += _ => Rebuild();
        bar.AddChild(_filter);

        _tree = new Tree
        {
            HideRoot = true,
            SelectMode = Tree.SelectModeEnum.Row,
            ColumnTitlesVisible = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(380, 0)
        };
        // A click on a row opens its entry; column 0's metadata holds the entry key that Rebuild
        // stored.
        _tree.ItemSelected += () =>
        {
            if (_selecting)
            {
                return;
            }
            TreeItem? item = _tree.GetSelected();
            if (item != null)
            {
                Open(item.GetMetadata(0).AsString());
            }
        };
        // Only a left click on a header sorts. Worked cycle for Name, starting unsorted: first
        // click gives _sort 0 ascending, second gives descending, third goes back to null. Any
        // other column starts descending when numeric (largest first) and ascending otherwise, and
        // later clicks on it just flip the direction; it never returns to the file's order by
        // itself.
        _tree.ColumnTitleClicked += (column, button) =>
        {
            if (button != (long)MouseButton.Left)
            {
                return;
            }
            int c = (int)column;
            if (c >= 1 + _columns.Count)
            {
                return; // the warning column sorts nothing
            }
            if (c == 0)
            {
                // The name cycles: one way, the other, then back to the set's own order.
                if (_sort != 0)
                {
                    _sort = 0;
                    _sortDesc = false;
                }
                else if (!_sortDesc)
                {
                    _sortDesc = true;
                }
                else
                {
                    _sort = null;
                    _sortDesc = false;
                }
            }
            else if (_sort == c)
            {
                _sortDesc = !_sortDesc;
            }
            else
            {
                _sort = c;
                _sortDesc = Numeric(_columns[c - 1]);
            }
            Rebuild();
        };
        left.AddChild(_tree);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        left.AddChild(actions);
        _new = new Button { Text = "New", FocusMode = Control.FocusModeEnum.None };
        _new.Pressed += () => AskName(null);
        actions.AddChild(_new);
        _duplicate = new Button
        {
            Text = "Duplicate",
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = "A copy of the picked entry, to change from there"
        };
        // Duplicate needs a picked entry. A set without Copy falls back to the naming dialog,
        // passing the picked key as the source; a set with Copy makes the copy at once and shows
        // it.
        _duplicate.Pressed += () =>
        {
            string? key = Selected;
            if (key == null)
            {
                return;
            }
            if (_set.Copy == null)
            {
                AskName(key);
                return;
            }
            string? made = null;
            // Read before the copy, because OpenIn then opens the new entry and the form's entry
            // changes.
            string name = _form.Entry!.Name;
            // The copy is shown only when App.Try reports success and Copy handed back a key for
            // the new entry.
            if (App.Try(() => made = _set.Copy(App.Workspace, key)) && made != null)
            {
                OpenIn(_set, made);
                App.Toast($"Copied {name}. Change what differs.");
            }
        };
        actions.AddChild(_duplicate);
        actions.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        _delete = new Button { Text = "Delete", FocusMode = Control.FocusModeEnum.None };
        _delete.AddThemeColorOverride("font_color", DesignerTheme.Bad);
        _delete.Pressed += ConfirmDelete;
        actions.AddChild(_delete);

        // Made after the table and buttons, but before ShowSet, which reads and clears the form.
        _form = new RuleForm(this) { CustomMinimumSize = new Vector2(500, 0) };
        split.AddChild(_form);

        // Dropped again in _ExitTree, so a removed tool stops refilling rows when the content
        // check runs.
        App.IssuesChanged += OnIssues;
        ShowSet(_set);
    }

    public override void _ExitTree()
    {
        if (App != null)
        {
            App.IssuesChanged -= OnIssues;
        }
    }

    /// <summary>The badges change with the content check.</summary>
    private void OnIssues()
    {
        // Refills every row built for a key still present in the cached entries, so the badges and
        // the rest of each row's cells follow the latest content check; rows without a matching
        // entry are left as they are.
        foreach ((string key, TreeItem item) in _items)
        {
            if (_entries.FirstOrDefault(e => e.Key == key) is { } entry)
            {
                Fill(item, entry);
            }
        }
        _form.ShowIssues();
    }

    /// <summary>
    /// Show one of the tool's sets. Moving between them remembers what was picked in each.
    /// </summary>
    public void ShowSet(RuleSet set)
    {
        if (_form.Entry != null)
        {
            _picked[_set] = _form.Entry.Key;
        }
        _set = set;
        if (_tabs.TryGetValue(set, out Button? tab))
        {
            tab.ButtonPressed = true;
        }
        _blurb.Text = set.Blurb;
        _sort = null;
        _sortDesc = false;
        _search.Text = "";

        // The table always has two more columns than fields with a Column: the name first, the
        // badge last.
        _columns = set.Fields.Where(f => f.Column != null).ToList();
        _tree.Columns = 2 + _columns.Count;
        _tree.SetColumnTitle(0, "Name");
        _tree.SetColumnExpand(0, true);
        _tree.SetColumnCustomMinimumWidth(0, 150);
        _tree.SetColumnTitleAlignment(0, HorizontalAlignment.Left);
        for (int c = 0; c < _columns.Count; c++)
        {
            RuleField f = _columns[c];
            int column = c + 1;
            _tree.SetColumnTitle(column, f.Column);
            _tree.SetColumnTitleTooltipText(column, $"{f.Label}: {f.Hint}");
            // References and conditions get the room, the rest the width they need.
            bool wide = f.Kind is FieldKind.RefList or FieldKind.Condition;
            _tree.SetColumnExpand(column, wide);
            _tree.SetColumnExpandRatio(column, wide ? 2 : 1);
            _tree.SetColumnClipContent(column, true);
            // Wide enough that each head fits across, so no clipped column reads as lost.
            _tree.SetColumnCustomMinimumWidth(column, f.Kind switch
            {
                FieldKind.Int => 48,
                FieldKind.Bool => 54,
                FieldKind.Condition => 160,
                FieldKind.RefList => 140,
                FieldKind.Choice => Math.Clamp(16 + 8 * (f.Choices ?? Array.Empty<string>())
                                                              .Select(x => FieldEditor.Humanize(x).Length)
                                                              .DefaultIfEmpty(10).Max(), 80, 136),
                FieldKind.Info => Numeric(f) ? 56 : 76,
                _ => 80
            });
            _tree.SetColumnTitleAlignment(column,
                Numeric(f) ? HorizontalAlignment.Center : HorizontalAlignment.Left);
        }
        int warning = _columns.Count + 1;
        _tree.SetColumnTitle(warning, "");
        _tree.SetColumnExpand(warning, false);
        _tree.SetColumnCustomMinimumWidth(warning, 22);
        _tree.SetColumnTitleTooltipText(warning, "Problems from the content check");

        // The filter box works on the first choice or reference column.
        _filterField = _columns.FirstOrDefault(f => f.Kind is FieldKind.Choice or FieldKind.Ref);
        _filter.Clear();
        _filterValues.Clear();
        _filter.Visible = _filterField != null;
        if (_filterField != null)
        {
            _filter.AddItem("Any " + _filterField.Label.ToLowerInvariant());
            _filterValues.Add(null);
        }

        // Read the entries afresh; the filter lists the values they hold.
        Reload(true);
        if (_filterField != null)
        {
            // Values come from the freshly read entries, so the list only offers what some entry
            // holds; an entry without a value adds "", which is shown as "None". References show
            // the referenced entry's name, and choices their humanized words.
            foreach (string v in _entries.Select(e => e.Get(_filterField!)?.ToString() ?? "").Distinct().OrderBy(v => v))
            {
                _filter.AddItem(v.Length == 0 ? "None"
                    : _filterField.Kind == FieldKind.Ref
                        ? RuleRefs.Name(App.Workspace, _filterField.RefTo, v)
                        : FieldEditor.Humanize(v));
                _filterValues.Add(v);
            }
        }

        _new.Text = "New " + set.Singular;
        // This set is matched by its key; all three buttons stay disabled for it and share the
        // one-per-type tooltip.
        bool fixedSet = set.Key == "type-signatures"; // every type has its own, none to add
        _new.Disabled = fixedSet || !set.CanAdd;
        _new.TooltipText = fixedSet ? "One per type: change the one there is"
            : set.CanAdd ? $"A new {set.Singular} with the defaults"
                         : set.CantAddReason ?? "";
        // Duplicate works if the set can add, or has its own Copy; Delete works if the set can
        // add, or has its own Remove. When disabled, both show the New button's reason.
        _duplicate.Disabled = fixedSet || (!set.CanAdd && set.Copy == null);
        _duplicate.TooltipText = _duplicate.Disabled ? _new.TooltipText
                                                     : "A copy of the picked entry, to change from there";
        _delete.Disabled = fixedSet || (!set.CanAdd && set.Remove == null);
        _delete.TooltipText = _delete.Disabled ? _new.TooltipText : "";

        Rebuild();
        // The remembered entry comes back only if it still has a row; otherwise the first row is
        // picked, and an empty table clears the form.
        if (_picked.GetValueOrDefault(set) is { } back && _items.ContainsKey(back))
        {
            Select(back);
        }
        else if (_tree.GetRoot()?.GetFirstChild() is { } first)
        {
            Pick(first);
        }
        else
        {
            _form.Clear();
        }
    }

    /// <summary>
    /// The set's entries, read once and kept until the workspace version or the set on show
    /// changes. A file that cannot be read leaves the list empty and keeps the reason.
    /// </summary>
    private void Reload(bool force = false)
    {
        // Skips the read only when the workspace version and the set on show both match the last
        // read; every other call reads the file again through the set.
        if (!force && _loadedVersion == App.Workspace.Version && ReferenceEquals(_loadedSet, _set))
        {
            return;
        }
        try
        {
            _entries = _set.Entries(App.Workspace);
            _readError = null;
        }
        catch (Exception error) when (error is FormatException or InvalidOperationException)
        {
            _entries = Array.Empty<RuleEntry>();
            _readError = error.Message;
        }
        // Stored after a failed read too, so a broken file is not read again until the workspace
        // version changes or a read is forced.
        _loadedVersion = App.Workspace.Version;
        _loadedSet = _set;
    }

    /// <summary>The entry for a key, from the entries last read.</summary>
    public RuleEntry? Entry(string key) => _entries.FirstOrDefault(e => e.Key == key);

    /// <summary>
    /// Redraws after the workspace has changed. Does nothing until _Ready has run.
    /// </summary>
    public override void Refresh()
    {
        if (!IsNodeReady())
        {
            return; // no table to redraw before the overlay is shown
        }
        // When the file kept the same rows in the same order, only the cells change;
        // otherwise the table is built again.
        List<string> before = _entries.Select(e => e.Key).ToList();
        // The key list above was taken before this read, so the comparison is old rows against new
        // ones.
        Reload(false);
        if (before.SequenceEqual(_entries.Select(e => e.Key)))
        {
            // Same keys in the same order: only cells are refilled, so selection and scroll stay
            // where they were.
            foreach ((string key, TreeItem item) in _items)
            {
                if (Entry(key) is { } e)
                {
                    Fill(item, e);
                }
            }
        }
        else
        {
            Rebuild();
        }

        // The form shows the entry as it now reads.
        if (_form.Entry is { } shown)
        {
            if (Entry(shown.Key) is { } current)
            {
                _form.Open(_set, current);
            }
            else if (_tree.GetSelected() is { } item)
            {
                Open(item.GetMetadata(0).AsString());
            }
            else
            {
                _form.Clear();
            }
        }
    }

    public override void Shown()
    {
        _tree.GrabFocus();
    }

    public override void FocusSearch()
    {
        _search.GrabFocus();
        _search.SelectAll();
    }

    // ---- The table ------------------------------------------------------------------

    private IEnumerable<RuleEntry> Filtered()
    {
        IEnumerable<RuleEntry> list = _entries;
        // Search worked example: "fire" keeps an entry whose name contains it in any case, whose
        // key contains it as typed, whose "text" contains it in any case, or whose "when" or
        // "species" entries contain it as typed. It also keeps an entry with any top-level string
        // value equal to "fire" ignoring case, such as a type of "Fire", or with an Info column
        // that reads exactly that.
        string text = _search.Text.Trim().ToLowerInvariant();
        if (text.Length > 0)
        {
            list = list.Where(e => e.Name.ToLowerInvariant().Contains(text)
                || e.Key.Contains(text)
                || (e.Values["text"]?.ToString() ?? "").ToLowerInvariant().Contains(text)
                || (e.Values["when"]?.ToString() ?? "").Contains(text)
                || e.Values["species"] is JsonArray forms && forms.Any(k => (k?.ToString() ?? "").Contains(text))
                || e.Values.Any(kv => kv.Value is JsonValue j && j.TryGetValue<string>(out string? v)
                                      && v.Equals(text, StringComparison.OrdinalIgnoreCase))
                || _columns.Any(f => f.Kind == FieldKind.Info
                                     && string.Equals(_set.ValueOf(App.Workspace, e, f)?.ToString(), text,
                                                      StringComparison.OrdinalIgnoreCase)));
        }
        // Index 0 is "Any ...", so only a real value filters; entries are turned into text the
        // same way as when the filter list was built, so an entry with no value matches "None".
        if (_filterField != null && _filter.Selected > 0 && _filter.Selected < _filterValues.Count)
        {
            string value = _filterValues[_filter.Selected]!;
            list = list.Where(e => (e.Get(_filterField)?.ToString() ?? "") == value);
        }
        if (_sort is not { } column)
        {
            return list;
        }
        if (column == 0)
        {
            // Name sorts ignore case, so "ash" and "Ash" sort together.
            return _sortDesc ? list.OrderByDescending(e => e.Name, StringComparer.OrdinalIgnoreCase)
                             : list.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase);
        }
        RuleField field = _columns[column - 1];
        // Numbers sort as numbers, not as the words the table shows: stats that sort as
        // text put 110 before 90. Ties go to the file's order.
        if (Numeric(field))
        {
            return _sortDesc
                ? list.OrderByDescending(e => Number(e, field)).ThenBy(e => e.Index)
                : list.OrderBy(e => Number(e, field)).ThenBy(e => e.Index);
        }
        // Text columns sort by the words the cell shows, not the stored value, so a reference
        // sorts by the referenced entry's display name.
        return _sortDesc ? list.OrderByDescending(e => Cell(e, field), StringComparer.OrdinalIgnoreCase)
                         : list.OrderBy(e => Cell(e, field), StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Index);
    }

    /// <summary>
    /// Clears and refills the table from the cached entries (read again if the version moved), then
    /// selects the entry the form has open if it still has a row.
    /// </summary>
    private void Rebuild()
    {
        if (!IsNodeReady())
        {
            return; // nothing to build into before the overlay is shown
        }
        Reload();
        // Taken before the tree is cleared, since the clear drops every row and the selection with
        // it.
        string? keep = _form.Entry?.Key;

        _tree.Clear();
        _items.Clear();
        TreeItem root = _tree.CreateItem();
        // Worked example: with _sort 2 and _sortDesc true, column 2's header reads "<its Column>
        // ▼"; the badge column's empty header is never touched here.
        for (int c = 0; c <= _columns.Count; c++)
        {
            string label = c == 0 ? "Name" : _columns[c - 1].Column!;
            _tree.SetColumnTitle(c, label + (_sort == c ? _sortDesc ? " ▼" : " ▲" : ""));
        }

        // An unreadable file gives one red row with the file name and the reason, an empty count,
        // and no entries in _items.
        if (_readError != null)
        {
            _count.Text = "";
            TreeItem bad = _tree.CreateItem(root);
            bad.SetText(0, $"Can't read {Path.GetFileName(_set.File)}: {_readError}");
            bad.SetCustomColor(0, DesignerTheme.Bad);
            return;
        }

        List<RuleEntry> shown = Filtered().ToList();
        foreach (RuleEntry entry in shown)
        {
            TreeItem item = _tree.CreateItem(root);
            item.SetMetadata(0, entry.Key);
            for (int c = 1; c <= _columns.Count; c++)
            {
                item.SetTextAlignment(c, Numeric(_columns[c - 1]) || _columns[c - 1].Kind == FieldKind.Bool
                    ? HorizontalAlignment.Center : HorizontalAlignment.Left);
            }
            item.SetTextAlignment(_columns.Count + 1, HorizontalAlignment.Center);
            Fill(item, entry);
            _items[entry.Key] = item;
        }
        // Worked example: all 12 of a "Moves" set shown reads "12 moves"; a search leaving 3 reads
        // "3 of 12".
        _count.Text = shown.Count == _entries.Count
            ? $"{_entries.Count} {_set.Title.ToLowerInvariant()}"
            : $"{shown.Count} of {_entries.Count}";

        if (keep != null && _items.TryGetValue(keep, out TreeItem? kept))
        {
            // Guarded so that putting the selection back does not run Open again for the same
            // entry.
            _selecting = true;
            kept.Select(0);
            _selecting = false;
            _tree.ScrollToItem(kept, true);
        }
    }

    /// <summary>One entry's cell, in the words people see.</summary>
    private string Cell(RuleEntry e, RuleField f)
    {
        JsonNode? raw = _set.ValueOf(App.Workspace, e, f);
        switch (f.Kind)
        {
            case FieldKind.Info:
                // A string Info value is humanized; a number is shown as it stands; nothing shows
                // as empty.
                return raw is JsonValue c && c.TryGetValue(out string? s) ? FieldEditor.Humanize(s)
                       : raw?.ToString() ?? "";
            case FieldKind.Int:
                return raw?.ToString() ?? "";
            case FieldKind.Bool:
                // A tick only for a stored true; false, missing or non-bool values give an empty
                // cell.
                return raw is JsonValue b && b.TryGetValue(out bool on) && on ? "✓" : "";
            case FieldKind.Choice:
                // A choice left at its default, or clear weather, shows nothing.
                if (raw == null || (JsonNode.DeepEquals(raw, f.Default) && f.Unset != null))
                {
                    return "";
                }
                return f.Name == "weather" && raw.ToString() == "clear"
                    ? ""
                    : FieldEditor.Humanize(raw.ToString());
            case FieldKind.Ref:
                string p = raw?.ToString() ?? "";
                return p.Length > 0 ? RuleRefs.Name(App.Workspace, f.RefTo!, p) : "";
            case FieldKind.RefList:
                // Each referenced key is shown by the name RuleRefs finds for it, joined with
                // commas.
                return string.Join(", ", e.List(f.Name).Select(r => RuleRefs.Name(App.Workspace, f.RefTo!, r)));
            case FieldKind.Range or FieldKind.Odds:
                return raw == null ? "" : RuleSet.Show(f, raw);
            default:
                return raw?.ToString() ?? "";
        }
    }

    /// <summary>
    /// Int fields, and Info fields other than name and type, are treated as numbers: they sort
    /// largest first on the first click and are centred.
    /// </summary>
    private bool Numeric(RuleField f) => f.Kind == FieldKind.Int
        || (f.Kind == FieldKind.Info && f.Name is not ("name" or "type"));

    /// <summary>A column's value as a number for sorting; anything that is no number sorts lowest.</summary>
    private double Number(RuleEntry e, RuleField f)
        => _set.ValueOf(App.Workspace, e, f) is JsonValue v
           && (v.TryGetValue(out int n) ? n : v.TryGetValue(out double d) ? d : double.MinValue) is var value
           ? value : double.MinValue;

    /// <summary>One row's cells, colours and tooltips, with the badge from the content check.</summary>
    private void Fill(TreeItem item, RuleEntry e)
    {
        // Column 0's tooltip adds the key, so two entries with the same name can be told apart.
        item.SetText(0, e.Name);
        item.SetTooltipText(0, $"{e.Name} ({e.Key})");
        item.SetCustomFont(0, DesignerTheme.Semi);
        for (int c = 0; c < _columns.Count; c++)
        {
            RuleField f = _columns[c];
            int column = c + 1;
            item.SetText(column, Cell(e, f));
            // An optional field the entry does not hold shows in the muted colour and adds
            // "(default)" to its tooltip; Info columns are computed and never count as unset.
            bool unset = !f.Required && f.Kind != FieldKind.Info && !e.Has(f);
            item.SetCustomColor(column,
                f.Kind == FieldKind.Ref && f.RefTo == "type" && e.Str(f.Name).Length > 0
                    ? DesignerTheme.TypeColor(e.Str(f.Name)).Darkened(0.15f)
                    : unset ? DesignerTheme.Muted : DesignerTheme.Ink);
            // Conditions are long; mono lets the eye match them across rows.
            if (f.Kind == FieldKind.Condition)
            {
                item.SetCustomFont(column, DesignerTheme.Mono);
            }
            // The tooltip shows the full value even when the cell is clipped, and for a condition
            // adds its description in words when Condition.Describe gives one.
            item.SetTooltipText(column, $"{f.Label}: {RuleSet.Show(f, _set.ValueOf(App.Workspace, e, f))}"
                + (unset ? " (default)" : "")
                + (f.Kind == FieldKind.Condition
                   ? Condition.Describe(e.Str(f.Name)) is { } words ? "\n" + words : "" : ""));
        }
        int warning = _columns.Count + 1;
        // One dot for any number of problems; it is red if any of them is an error, otherwise the
        // warning colour, and the tooltip lists every message.
        List<Issue> problems = IssuesFor(e).ToList();
        item.SetText(warning, problems.Count == 0 ? "" : "●");
        item.SetCustomColor(warning, problems.Any(i => i.Severity == Severity.Error) ? DesignerTheme.Bad : DesignerTheme.Warn);
        item.SetTooltipText(warning, string.Join("\n", problems.Select(i => i.Message)));

    }

    /// <summary>
    /// An issue belongs to an entry when its area and file match the set on show and it names the
    /// entry by either name or key.
    /// </summary>
    public IEnumerable<Issue> IssuesFor(RuleEntry e)
        => App.Issues.Where(i => i.Area == _set.Area && i.File == _set.File
                                 && (i.Where == e.Name || i.Where == e.Key));

    /// <summary>
    /// Selects the row and scrolls it to the middle of the view.
    /// </summary>
    private void Pick(TreeItem item)
    {
        item.Select(0);
        _tree.ScrollToItem(item, true);
    }

    /// <summary>
    /// Keys not among the cached entries are ignored, leaving the form as it is.
    /// </summary>
    private void Open(string key)
    {
        if (Entry(key) is { } entry)
        {
            _form.Open(_set, entry);
        }
    }

    /// <summary>
    /// Reads each set's file directly rather than from the cache, so a set not yet shown can still
    /// be searched; a set that cannot be read is skipped. Within one set, an exact key wins over a
    /// name matched ignoring case.
    /// </summary>
    public override void Select(string key)
    {
        // The set on show first, then the others, tabs switching to wherever the entry
        // lives. A key matches before a name.
        foreach (RuleSet set in new[] { _set }.Concat(_sets.Where(s => s != _set)))
        {
            IReadOnlyList<RuleEntry> entries;
            try
            {
                entries = set.Entries(App.Workspace);
            }
            catch (Exception error) when (error is FormatException or InvalidOperationException)
            {
                continue;
            }
            if ((entries.FirstOrDefault(e => e.Key == key)
                 ?? entries.FirstOrDefault(e => string.Equals(e.Name, key, StringComparison.OrdinalIgnoreCase)))
                is not { } entry)
            {
                continue;
            }
            if (set != _set)
            {
                ShowSet(set);
            }
            // ShowSet has already cleared the search, but a same-set match may still be hidden by
            // the search or filter.
            if (!_items.ContainsKey(entry.Key))
            {
                // Filtered away - show the whole list, then find it.
                _search.Text = "";
                _filter.Selected = 0;
                Rebuild();
            }
            if (_items.TryGetValue(entry.Key, out TreeItem? item))
            {
                Pick(item);
            }
            // The form is opened directly, not left to the row's selection, so it shows the entry
            // even if the row could not be found.
            if (Entry(entry.Key) is { } e)
            {
                _form.Open(_set, e);
            }
            return;
        }
        // Reached only when no set has the key or name.
        App.Toast($"No entry called '{key}' here.", true);
    }

    /// <summary>Show the set that holds <paramref name="key"/>, scrolled to its row and open in the form.</summary>
    public void OpenIn(RuleSet set, string key)
    {
        // The entry is opened whether or not its row can be shown, as long as it is in the fresh
        // read.
        if (set != _set)
        {
            ShowSet(set);
        }
        // Reread: the entry may have just been written.
        Reload(true);
        if (!_items.ContainsKey(key))
        {
            _search.Text = "";
            _filter.Selected = 0;
            Rebuild();
        }
        if (_items.TryGetValue(key, out TreeItem? item))
        {
            Pick(item);
        }
        if (Entry(key) is { } entry)
        {
            _form.Open(_set, entry);
        }
    }

    /// <summary>
    /// True when some set has the issue's area and file and an entry the issue names by name or
    /// key; the issue's Where is assumed to be set.
    /// </summary>
    public override bool Handles(Issue issue) => _sets.Any(s => s.Area == issue.Area && s.File == issue.File
                                                                && FindIn(s, issue.Where!) != null);

    public override void Focus(Issue issue)
    {
        // Uses First, so it throws unless Handles returned true for the same issue; the matching
        // set is shown before Select searches, so the search begins there.
        RuleSet set = _sets.First(s => s.Area == issue.Area && s.File == issue.File
                                       && FindIn(s, issue.Where!) != null);
        if (set != _set)
        {
            ShowSet(set);
        }
        Select(FindIn(set, issue.Where!)!.Key);
    }

    private RuleEntry? FindIn(RuleSet set, string where)
    {
        try
        {
            // Name and key are matched exactly and case-sensitively here, unlike Select's name
            // match; an unreadable file counts as no match.
            return set.Entries(App.Workspace).FirstOrDefault(e => e.Name == where || e.Key == where);
        }
        catch (Exception error) when (error is FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    // ---- Make one -------------------------------------------------------------------

    private void AskName(string? copyOf)
    {
        // With a key, the dialog duplicates that entry and suggests its name with " 2" added;
        // without one, it makes a new entry.
        RuleEntry? source = copyOf != null ? Entry(copyOf) : null;
        var dialog = new ConfirmationDialog
        {
            Title = source != null ? $"Duplicate {source.Name}" : $"New {_set.Singular}",
            OkButtonText = source != null ? "Duplicate" : "Make it"
        };
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(380, 0) };
        box.AddThemeConstantOverride("separation", 6);
        var label = DesignerTheme.Text("Name", DesignerTheme.Semi, 15);
        box.AddChild(label);
        var name = new LineEdit
        {
            Text = source != null ? $"{source.Name} 2" : "",
            PlaceholderText = "What players see"
        };
        box.AddChild(name);
        // The key the name will get, shown as it is typed.
        var keyNote = DesignerTheme.Text("", DesignerTheme.Mono, 14, DesignerTheme.Muted);
        // Blank when the name is only spaces; otherwise the key comes from RuleSet.UniqueKey over
        // the cached entries, so it is meant to differ from keys already there.
        void Preview() => keyNote.Text = name.Text.Trim().Length == 0
            ? ""
            : "key: " + RuleSet.UniqueKey(_entries, name.Text);
        name.TextChanged += _ => Preview();
        Preview();

        box.AddChild(keyNote);
        dialog.AddChild(box);
        // Enter in the name box confirms the dialog, just as the OK button does.
        dialog.RegisterTextEnter(name);
        Dialog = dialog;
        DialogName = name;
        dialog.Confirmed += () =>
        {
            string? key = null;
            // The untrimmed text is handed to Add; only when it succeeds and returns a key are the
            // search and filter cleared, the table rebuilt and the new entry selected.
            if (App.Try(() => key = _set.Add(App.Workspace, name.Text, copyOf)) && key != null)
            {
                _search.Text = "";
                _filter.Selected = 0;
                Rebuild();
                Select(key);
                App.Toast(source != null
                    ? $"Made {name.Text.Trim()} from {source.Name}. Change what differs."
                    : $"Made {name.Text.Trim()}. Fill in what it does.");
            }
        };
        AddChild(dialog);
        dialog.PopupCentered();
        name.GrabFocus();
        name.SelectAll();
    }

    // ---- Delete ---------------------------------------------------------------------

    private void ConfirmDelete()
    {
        // Deletes the entry open in the form, not the selected row; with nothing open, nothing
        // happens.
        RuleEntry? entry = _form.Entry;
        if (entry == null)
        {
            return;
        }
        // The places that still name this entry, for the dialog to list.
        List<string> wearers = _set.References(App.Workspace, entry)
            .Where(r => !r.StartsWith("Upgrades ", StringComparison.Ordinal)
                && !r.Contains("racers get it", StringComparison.Ordinal)
                && !r.Contains("use it", StringComparison.Ordinal))
            .ToList();
        string detail = wearers.Count == 0
            ? $"Delete the {_set.Singular} {entry.Name}?"
            : entry.Name + " is still named elsewhere:\n• " + string.Join("\n• ", wearers)
              + "\n\nDelete it anyway? The content check will list what breaks.";
        var dialog = new ConfirmationDialog
        {
            Title = $"Delete {entry.Name}",
            DialogText = detail + "\nUndo (Ctrl+Z) brings it back until you close the Designer.",
            OkButtonText = "Delete"
        };
        Dialog = dialog;
        DialogName = null;
        dialog.Confirmed += () =>
        {
            // The toast appears only when the delete succeeded.
            if (App.Try(() => _set.Delete(App.Workspace, entry.Key)))
            {
                App.Toast($"Deleted {entry.Name}. Ctrl+Z brings it back.");
            }
        };
        AddChild(dialog);
        dialog.PopupCentered();
    }

    // ---- Editing --------------------------------------------------------------------

    /// <summary>Write one field of a specific entry. It is the set's one write - the form, the table, undo and the tests all go through it.</summary>
    public void SetField(RuleEntry e, RuleField f, JsonNode? value)
    {
        // On refusal the form brings the field into view and, if it has an editor for that field
        // name, shows the set's reason there; nothing is written.
        if (!App.Try(() => _set.Set(App.Workspace, e.Key, f.Name, value), out string refusal))
        {
            // A value the set refused shows on its field, with the reason.
            _form.ShowField(f);
            _form.EditorFor(f.Name)?.Refuse(refusal);
        }
    }

    /// <summary>The position of a column's header - where tests click to sort.</summary>
    public Vector2 TitleCentre(string column)
    {
        // A name not among the columns gives FindIndex -1, so index 0, the Name header. Worked
        // example: column widths 150 and 48 put the second column's centre at 150 + 48 / 2 = 174,
        // at a fixed height of 16.
        int index = column == "Name" ? 0 : _columns.FindIndex(f => f.Column == column) + 1;
        float offset = 0;
        for (int i = 0; i < index; i++)
        {
            offset += _tree.GetColumnWidth(i);
        }
        return new Vector2(offset + _tree.GetColumnWidth(index) / 2, 16);
    }

    /// <summary>
    /// Sort by a named column - what a click on its header does, for a test that cannot aim
    /// at header text inside a tree.
    /// </summary>
    public void SortBy(string column)
    {
        int index = column == "Name" ? 0 : _columns.FindIndex(f => f.Column == column) + 1;
        // Emits the tree's own header signal as a left click, so the sort cycle in _Ready runs
        // unchanged; an unknown column name sorts by Name.
        _tree.EmitSignal(Tree.SignalName.ColumnTitleClicked, index, (long)MouseButton.Left);
    }

    /// <summary>The table's row for an entry, for a test that picks rows without pixel hunting.</summary>
    public TreeItem? ItemFor(string key) => _items.GetValueOrDefault(key);
}
