/*
 * Loads racer data from the workspace into a RacerBook, lists every racer in a sortable,
 * filterable Godot Tree, and opens the picked one in a RacerDetail pane beside it. _Ready builds
 * the filter row, the table and the detail pane, then runs Reload and Rebuild. Any search edit,
 * filter change or column-title click runs Rebuild. Rebuild re-reads the data only when the
 * workspace version has changed, recreates the rows through Filtered and Fill, and reselects the
 * previous racer by key. Refresh instead repaints the existing rows in place once a book has
 * loaded. Rows whose portrait isn't cached are queued, and _Process loads them in batches into the
 * static Icons cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Design;
using TorsaTec.Design.Racers;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game.Designer;

/// <summary>
/// The racers: every Pokémon's five race stats, one table to skim a route, and a detail
/// screen to set one right for that Pokémon in particular.
/// </summary>
public partial class RacersTool : DesignerTool
{
    /// <summary>
    /// Null while loading fails; _bookError then holds the message that Rebuild shows as a single
    /// red row.
    /// </summary>
    public RacerBook? Book { get; private set; }

    private string? _bookError;

    private Tree _tree = null!;
    private LineEdit _search = null!;
    private OptionButton _type = null!;
    private OptionButton _route = null!;
    private CheckBox _editedOnly = null!;
    private Label _count = null!;
    private RacerDetail _detail = null!;

    /// <summary>
    /// Each member's integer value is a column index, and ColField, ColTitle and ColWidth are
    /// indexed by it. All four must keep the same order and the same 18 entries. Fill also relies
    /// on Run through Focus being contiguous and all having a stat.
    /// </summary>
    private enum Col
    {
        Racer,
        Types,
        Run,
        Swim,
        Fly,
        Climb,
        Sprint,
        Mile,
        Medium,
        Long,
        Route,
        Speed,
        Stamina,
        Power,
        Guts,
        Focus,
        Total,
        Edited,
    }

    /// <summary>Each column's stat, or <c>null</c> where the column isn't one.</summary>
    private static readonly RacerField?[] ColField =
    [
        null, null,
        RacerField.Run, RacerField.Swim, RacerField.Fly, RacerField.Climb,
        RacerField.Sprint, RacerField.Mile, RacerField.Medium, RacerField.Long,
        RacerField.Route,
        RacerField.Speed, RacerField.Stamina, RacerField.Power, RacerField.Guts, RacerField.Focus,
        null, null,
    ];

    /// <summary>
    /// These titles are also what SortBy and TitleCentre look up with Array.IndexOf, so renaming
    /// one changes what those hooks accept. The Edited column's title is empty.
    /// </summary>
    private static readonly string[] ColTitle =
    [
        "Racer", "Types", "Run", "Swim", "Fly", "Clmb", "Spr", "Mile", "Med", "Long",
        "Route", "Spe", "Sta", "Pow", "Gut", "Foc", "Total", "",
    ];

    private static readonly int[] ColWidth =
        [160, 96, 34, 38, 32, 38, 32, 36, 36, 36, 58, 44, 44, 44, 44, 44, 50, 22];

    /// <summary>
    /// The type dropdown's item i+1 maps to Types[i] because item 0 is "Any type". Filtered matches
    /// these lowercase names exactly against species types.
    /// </summary>
    private static readonly string[] Types =
    [
        "normal", "fire", "water", "electric", "grass", "ice", "fighting", "poison", "ground",
        "flying", "psychic", "bug", "rock", "ghost", "dragon", "dark", "steel", "fairy",
    ];

    /// <summary>
    /// Static, so it is shared by every instance and by Portrait. A null entry records a missing
    /// portrait file, so each sprite is checked on disk only once.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> Icons = new();

    /// <summary>The racer the detail pane is on, as its pokedex key.</summary>
    public string? Selected => _detail.Racer?.Key;

    /// <summary>The table.</summary>
    public Tree Table => _tree;
    public RacerDetail Detail => _detail;
    public LineEdit Search => _search;

    /// <summary>
    /// Maps racer key to row for the rows currently shown only. It is cleared on every Rebuild, so
    /// Refresh repaints just these rows.
    /// </summary>
    private readonly Dictionary<string, TreeItem> _items = new();
    private bool _sortDesc;
    /// <summary>
    /// Null means no column sort, and rows keep the order Book.All yields.
    /// </summary>
    private Col? _sort;
    private readonly Queue<(TreeItem item, string sprite)> _iconQueue = new();
    /// <summary>
    /// -1 before any load. Reload skips only when this equals the workspace version and a book is
    /// held, so a failed load is retried on every call.
    /// </summary>
    private int _loadedVersion = -1;
    /// <summary>
    /// Raised while Rebuild reselects the kept row, so the tree's ItemSelected handler doesn't
    /// reopen the detail pane.
    /// </summary>
    private bool _selecting;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 10);
        AddChild(BuildFilters());

        var split = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        AddChild(split);
        _tree = BuildTree();
        split.AddChild(_tree);
        _detail = new RacerDetail(this) { CustomMinimumSize = new Vector2(470, 0) };
        split.AddChild(_detail);

        // Rebuild also calls Reload, but that second call returns at once because the version now
        // matches.
        Reload();
        Rebuild();
    }

    private Control BuildFilters()
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        row.AddChild(DesignerTheme.Text("RACERS", DesignerTheme.Display, 26));
        row.AddChild(DesignerTheme.Gap(6));

        _search = new LineEdit
        {
            PlaceholderText = "Search a name, type or ability (Ctrl+F)",
            CustomMinimumSize = new Vector2(300, 0),
            ClearButtonEnabled = true,
        };
        // Every keystroke rebuilds the whole table.
        _search.TextChanged += _ => Rebuild();
        _search.TextSubmitted += _ =>
        {
            // Enter selects the top visible row. That fires ItemSelected, which opens the row in
            // the detail pane.
            if (_tree.GetRoot()?.GetFirstChild() is { } first) Pick(first);
        };
        row.AddChild(_search);

        _type = new OptionButton { FocusMode = FocusModeEnum.None };
        _type.AddItem("Any type");
        foreach (var type in Types)
            _type.AddItem(Cap(type));
        _type.ItemSelected += _ => Rebuild();
        row.AddChild(_type);

        _route = new OptionButton { FocusMode = FocusModeEnum.None };
        // Filtered compares the selected index minus one with the species Route enum's integer
        // value, so these labels must follow that enum's order.
        foreach (var route in new[] { "Any route", "Ground", "Air", "Phase" })
            _route.AddItem(route);
        _route.ItemSelected += _ => Rebuild();
        row.AddChild(_route);

        _editedOnly = new CheckBox { Text = "Hand-edited only", FocusMode = FocusModeEnum.None };
        _editedOnly.Toggled += _ => Rebuild();
        _editedOnly.TooltipText = "Racers with a correction in content-src/pokemon/overrides.json";
        row.AddChild(_editedOnly);

        _count = DesignerTheme.Text("", DesignerTheme.Semi, 15, DesignerTheme.Soft);
        _count.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _count.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(_count);

        return row;
    }

    private Tree BuildTree()
    {
        var tree = new Tree
        {
            Columns = ColTitle.Length,
            ColumnTitlesVisible = true,
            HideRoot = true,
            SelectMode = Tree.SelectModeEnum.Row,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(420, 0),
        };

        for (var col = 0; col < ColTitle.Length; col++)
        {
            tree.SetColumnTitle(col, ColTitle[col]);
            // Only the name column grows to take spare width; the others stay at their ColWidth
            // minimum.
            tree.SetColumnExpand(col, col == 0);
            tree.SetColumnCustomMinimumWidth(col, ColWidth[col]);
            tree.SetColumnClipContent(col, true);
            tree.SetColumnTitleAlignment(col, col <= 1 ? HorizontalAlignment.Left : HorizontalAlignment.Center);
            // Stat columns get "Sort by" plus the field's label. Any other unnamed case falls back
            // to its short title.
            tree.SetColumnTitleTooltipText(col, (Col)col switch
            {
                Col.Racer => "Sort by name (click again: by Pokedex number)",
                Col.Types => "Sort by type",
                Col.Route => "Ground, air or phase: which segments the racer takes on foot, by air or through walls",
                Col.Total => "The five race stats added up",
                Col.Edited => "Hand-edited in overrides.json",
                _ => "Sort by " + (ColField[col] is { } field ? RacerFields.Label(field) : ColTitle[col]),
            });
        }

        tree.ColumnTitleClicked += (column, button) =>
        {
            // Only left clicks sort; other buttons do nothing.
            if (button != (long)MouseButton.Left) return;
            var clicked = (Col)(int)column;
            // Clicking the sorted column again flips the direction. A new column starts descending
            // for Speed through Total and for Edited, and ascending for the rest, so the strongest
            // or most-edited racers come first.
            if (_sort == clicked)
                _sortDesc = !_sortDesc;
            else
            {
                _sort = clicked;
                _sortDesc = clicked >= Col.Speed && clicked <= Col.Total || clicked == Col.Edited;
            }
            Rebuild();
        };

        tree.ItemSelected += () =>
        {
            // Column 0's metadata is the racer key that Rebuild stores.
            if (_selecting || tree.GetSelected() is not { } item) return;
            ShowRacer(item.GetMetadata(0).AsString());
        };

        return tree;
    }

    /// <summary>
    /// An empty string is returned as is; "fire" becomes "Fire".
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Re-read racers.json and overrides.json. Keeps the search, the filters, the selection.</summary>
    private void Reload()
    {
        // Skips the disk read when nothing in the workspace changed and a book is already held.
        if (_loadedVersion == App.Workspace.Version && Book != null) return;
        try
        {
            Book = RacerBook.Load(App.Workspace);
            _bookError = null;
        }
        catch (Exception e)
        {
            Book = null;
            _bookError = ContentCheck.Plain(e);
        }
        // Recorded even after a failure, but the Book check above still forces a retry.
        _loadedVersion = App.Workspace.Version;
    }

    public override void Refresh()
    {
        if (!IsNodeReady()) return;
        var hadBook = Book != null;
        Reload();
        // A failed load, or a first success after a failure, needs a full rebuild. Otherwise rows
        // are repainted in place, keeping scroll and order. Rows are not re-filtered or re-sorted,
        // so a repainted row can stop matching the filters.
        if (Book == null || !hadBook) { Rebuild(); return; }

        foreach (var (key, item) in _items)
        {
            if (Book.Get(key) is { } racer)
                Fill(item, racer);
        }
        _detail.Refresh();
    }

    public override void Shown() => _tree.GrabFocus();
    public override void FocusSearch()
    {
        _search.GrabFocus();
        _search.SelectAll();
    }

    // ------------------------------------------------------------- the list

    private IEnumerable<Racer> Filtered()
    {
        if (Book == null) return [];
        IEnumerable<Racer> racers = Book.All;

        // The name and ability names are compared lowercased and the key as typed. Types must
        // match a whole type name, and the number must match exactly, so "25" finds only #25.
        var q = _search.Text.Trim().ToLowerInvariant();
        if (q.Length > 0)
            racers = racers.Where(r => r.Species.Name.ToLowerInvariant().Contains(q)
                || r.Key.Contains(q)
                || r.Species.Types.Contains(q)
                || r.Species.Abilities.Any(a => a.Name.ToLowerInvariant().Contains(q))
                || r.Species.Id.ToString() == q);
        if (_type.Selected > 0)
            racers = racers.Where(r => r.Species.Types.Contains(Types[_type.Selected - 1]));
        if (_route.Selected > 0)
            racers = racers.Where(r => (int)r.Species.Route == _route.Selected - 1);
        // Only racers with a non-empty override count as hand-edited.
        if (_editedOnly.ButtonPressed)
            racers = racers.Where(r => r.Override is { IsEmpty: false });

        // Stable sorts, so a column click breaks a tie by the pokedex order the rows came in.
        if (_sort is not { } sort) return racers;
        // Each sort is built from the filtered racers, and LINQ ordering is stable, so ties keep
        // the incoming order.
        IOrderedEnumerable<Racer> sorted = sort switch
        {
            Col.Racer => racers.OrderBy(r => r.Species.Name, StringComparer.OrdinalIgnoreCase),
            Col.Types => racers.OrderBy(r => string.Join("/", r.Species.Types)),
            Col.Total => racers.OrderBy(Total),
            Col.Edited => racers.OrderBy(r => r.Override?.Values.Count ?? 0),
            _ => racers.OrderBy(r => r.Value(ColField[(int)sort]!.Value)),
        };
        // Descending is rebuilt from the unsorted racers rather than by reversing, so ties still
        // keep their incoming order.
        if (_sortDesc)
            sorted = sort switch
            {
                Col.Racer => racers.OrderByDescending(r => r.Species.Name, StringComparer.OrdinalIgnoreCase),
                Col.Types => racers.OrderByDescending(r => string.Join("/", r.Species.Types)),
                Col.Total => racers.OrderByDescending(Total),
                Col.Edited => racers.OrderByDescending(r => r.Override?.Values.Count ?? 0),
                _ => racers.OrderByDescending(r => r.Value(ColField[(int)sort]!.Value)),
            };
        // A second click on Racer switches to Pokédex number ascending rather than names Z to A;
        // Rebuild marks it " #". Every other sort breaks ties by Id.
        return (sort == Col.Racer && _sortDesc) ? racers.OrderBy(r => r.Species.Id) : sorted.ThenBy(r => r.Species.Id);
    }

    /// <summary>
    /// Sums Value over every field in RacerFields.Stats.
    /// </summary>
    private static int Total(Racer r) => RacerFields.Stats.Sum(r.Value);

    private void Rebuild()
    {
        if (!IsNodeReady()) return;
        Reload();
        // The selected key is taken before Clear frees the rows, so the same racer can be
        // reselected afterwards.
        var keep = Selected;

        _tree.Clear();
        _items.Clear();
        // Queued rows belong to the tree being cleared, so their icons must not be loaded into it.
        _iconQueue.Clear();
        var root = _tree.CreateItem();

        for (var col = 0; col < ColTitle.Length; col++)
        {
            // An arrow marks the sorted column: ▲ ascending, ▼ descending.
            var mark = _sort == (Col)col ? (_sortDesc ? " ▼" : " ▲") : "";
            if (_sort == Col.Racer && _sortDesc && col == 0) mark = " #";
            _tree.SetColumnTitle(col, ColTitle[col] + mark);
        }

        if (Book == null)
        {
            _count.Text = "";
            var line = _tree.CreateItem(root);
            line.SetText(0, "Can't read the racers: " + _bookError);
            line.SetCustomColor(0, DesignerTheme.Bad);
            return;
        }

        var rows = Filtered().ToList();
        foreach (var racer in rows)
        {
            var item = _tree.CreateItem(root);
            item.SetMetadata(0, racer.Key);
            item.SetIconMaxWidth(0, 26);
            for (var col = 1; col < ColTitle.Length; col++)
                item.SetTextAlignment(col, col == 1 ? HorizontalAlignment.Left : HorizontalAlignment.Center);
            Fill(item, racer);
            _items[racer.Key] = item;

            // A cached null means the portrait file is missing, so the row gets no icon and is not
            // queued again.
            if (Icons.TryGetValue(racer.Species.Sprite, out var cached))
            {
                if (cached != null) item.SetIcon(0, cached);
            }
            else
                _iconQueue.Enqueue((item, racer.Species.Sprite));
        }

        var edited = Book.All.Count(r => r.Override is { IsEmpty: false });
        // Shows the full count and the edited count when no filter removed anything; otherwise
        // shows shown-of-total, for example "12 of 400 racers".
        _count.Text = rows.Count == Book.All.Count
            ? $"{Book.All.Count} racers · {edited} hand-edited"
            : $"{rows.Count} of {Book.All.Count} racers";

        if (keep != null && _items.TryGetValue(keep, out var kept))
        {
            // Reselecting under the guard keeps the detail pane as it is, even if the user has
            // edits open there.
            _selecting = true;
            kept.Select(0);
            _selecting = false;
            _tree.ScrollToItem(kept, centerOnItem: true);
        }
    }

    private void Fill(TreeItem item, Racer r)
    {
        var species = r.Species;
        item.SetText(0, species.Name);
        item.SetTooltipText(0, $"#{species.Id} {species.Name} ({r.Key})");
        item.SetText(1, string.Join(" ", species.Types.Select(Cap)));
        // The colour comes from the first type only, so this expects every species to have at
        // least one type.
        item.SetCustomColor(1, DesignerTheme.TypeColor(species.Types[0]).Darkened(0.15f));
        item.SetTooltipText(1, string.Join(" / ", species.Types.Select(Cap)));

        for (var col = (int)Col.Run; col <= (int)Col.Focus; col++)
        {
            var field = ColField[col]!.Value;
            var value = r.Value(field);
            item.SetText(col, RacerFields.Show(field, value));
            var edited = r.IsOverridden(field);

            // Grade fields are coloured by their grade, with the value cast to Grade; other stats
            // use plain ink.
            var grade = RacerFields.IsGrade(field);
            item.SetCustomColor(col, grade ? DesignerTheme.GradeColor((Grade)value) : DesignerTheme.Ink);
            item.SetCustomFont(col, grade ? DesignerTheme.Bold : DesignerTheme.Medium);

            // Background colours are cleared explicitly because Refresh reuses rows that may have
            // been edited before.
            if (edited)
                item.SetCustomBgColor(col, DesignerTheme.Accent with { A = 0.16f });
            else
                item.ClearCustomBgColor(col);

            // Hand-set cells show the imported value beside the current one in their tooltip.
            item.SetTooltipText(col, edited
                ? $"{RacerFields.Label(field)} {RacerFields.Show(field, value)}, hand-set (imported: {RacerFields.Show(field, r.ImportedValue(field))})"
                : $"{RacerFields.Label(field)} {RacerFields.Show(field, value)}, as imported");
        }

        item.SetText((int)Col.Total, Total(r).ToString());
        item.SetCustomColor((int)Col.Total, DesignerTheme.Soft);

        // The number of override entries; any entry at all shows the dot.
        var edits = r.Override?.Values.Count ?? 0;
        item.SetText((int)Col.Edited, edits > 0 ? "●" : "");
        item.SetCustomColor((int)Col.Edited, DesignerTheme.Accent);
        item.SetTooltipText((int)Col.Edited, edits > 0
            ? "Hand-edited: " + string.Join(", ", r.Override!.Values.Keys.Select(f =>
                RacerFields.Label(f) + " " + RacerFields.Show(f, r.Value(f))))
            : "As imported from PokeAPI");
    }

    /// <summary>The portrait for a sprite file, fetching and caching it.</summary>
    public static Texture2D? Portrait(string sprite)
    {
        // Same cache and path as _Process, so a portrait loaded here is never read again there.
        if (Icons.TryGetValue(sprite, out var icon)) return icon;
        var path = "res://content/pokemon/portraits/" + sprite + ".png";
        return Icons[sprite] = Godot.ResourceLoader.Exists(path) ? Godot.GD.Load<Texture2D>(path) : null;
    }

    public override void _Process(double delta)
    {
        // Portraits in a few at a time, as the icon is read off disk; the table is already up
        // without them.
        for (var budget = 48; budget > 0 && _iconQueue.Count > 0; budget--)
        {
            var (item, sprite) = _iconQueue.Dequeue();
            if (!Icons.TryGetValue(sprite, out var icon))
            {
                var path = "res://content/pokemon/portraits/" + sprite + ".png";
                icon = Icons[sprite] = Godot.ResourceLoader.Exists(path) ? Godot.GD.Load<Texture2D>(path) : null;
            }
            // The row may have been freed since it was queued, so it is checked before setting the
            // icon.
            if (icon != null && GodotObject.IsInstanceValid(item))
                item.SetIcon(0, icon);
        }
    }

    // ------------------------------------------------------------- the detail

    private void Pick(TreeItem item)
    {
        // Selecting fires ItemSelected, which opens the racer in the detail pane.
        item.Select(0);
        _tree.ScrollToItem(item, centerOnItem: true);
    }

    private void ShowRacer(string key)
    {
        if (Book?.Get(key) is { } racer) _detail.Open(racer);
    }

    // ------------------------------------------------------------- navigation

    public override void Select(string key)
    {
        // The toast's second argument flags it as an error.
        if (Find(key) is not { } racer) { App.Toast($"No racer called '{key}'.", true); return; }
        // If the racer is filtered out, every filter is reset and the table is rebuilt. The sort
        // is kept.
        if (!_items.ContainsKey(racer.Key))
        {
            _search.Text = "";
            _type.Selected = 0;
            _route.Selected = 0;
            _editedOnly.ButtonPressed = false;
            Rebuild();
        }
        if (_items.TryGetValue(racer.Key, out var item)) Pick(item);
        // Opened directly as well, because the row may be missing, and Pick's selection is skipped
        // when the row is already selected.
        _detail.Open(racer);
    }

    /// <summary>By the api folder's name ('great-tusk'), or by where you'd look it up ('Great Tusk').</summary>
    public Racer? Find(string keyOrName) =>
        Book?.Get(keyOrName)
        ?? Book?.All.FirstOrDefault(r => string.Equals(r.Species.Name, keyOrName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null when the racer has no row under the current filters.
    /// </summary>
    public TreeItem? ItemFor(string key) => _items.GetValueOrDefault(key);

    /// <summary>
    /// Claims a Racers issue only when its Where names a racer that Find resolves, by key or by
    /// name.
    /// </summary>
    public override bool Handles(Issue issue) => issue.Area == "Racers" && Find(issue.Where) != null;
    public override void Focus(Issue issue) => Select(issue.Where);

    /// <summary>The tool's own test hook: sort by whatever column's title.</summary>
    public void SortBy(string title)
    {
        var col = Array.IndexOf(ColTitle, title);
        if (col < 0) return;
        // 1L is the left mouse button, so this runs the same handler as a click. Calling it twice
        // on one title flips the direction.
        _tree.EmitSignal(Tree.SignalName.ColumnTitleClicked, col, 1L);
    }

    public Vector2 TitleCentre(string title)
    {
        var col = Array.IndexOf(ColTitle, title);
        var x = 0f;
        // Sums the widths of the columns before this one, so x is measured from the tree's left
        // edge. For "Types", that is column 0's width plus half of column 1's. The y value is a
        // fixed 16.
        for (var i = 0; i < col; i++) x += _tree.GetColumnWidth(i);
        return new Vector2(x + _tree.GetColumnWidth(col) / 2f, 16);
    }
}
