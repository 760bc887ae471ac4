/*
 * Runs the Designer's Courses panel: every course in the workspace appears in a sortable,
 * filterable Godot Tree, with the picked course in a detail pane and dialogs that create, copy or
 * delete courses. Reload fills _tracks from CourseBook.All, Filtered narrows and orders that list,
 * and Rebuild turns it into rows, recording each row by course key in _items. Refresh and the
 * issues signal repaint those rows in place when the course keys are unchanged, so the selection
 * and scroll survive. Code that selects a row sets _selecting so the tree's ItemSelected handler
 * doesn't open the course a second time. _Ready must run first: Rebuild and Refresh do nothing
 * until the node is ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Design;
using TorsaTec.Design.Courses;
using TorsaTec.Design.Rules;

namespace TorsaTec.Game.Designer;

/// The Courses table: the whole circuit at a glance (which venue, how far,
/// what ground, how long), searched and filtered, with the picked course's
/// detail beside it. Creating, duplicating and deleting courses lives here.
public partial class CoursesTool : DesignerTool
{
    /// <summary>
    /// Declared in column order, so a cast to int indexes ColTitle, ColWidth and the tree's cells.
    /// Issues comes last, which lets the header handler reject it with column &gt;= Issues and lets
    /// Rebuild centre every column from Metres to the end.
    /// </summary>
    enum Col { Course, Venue, Dist, Ground, Metres, Time, Issues }

    /// A message over the whole table (the files didn't read) rather than a thrown
    /// exception: the tool still opens.
    string _readError;

    /// <summary>
    /// Courses from the last successful read, or empty after a failed read. Every lookup by key
    /// (Track, Find) scans this list in order.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<TrackInfo> _tracks = System.Array.Empty<TrackInfo>();
    /// <summary>
    /// Workspace version _tracks was read at. Reload reads again only when this differs from the
    /// current version.
    /// </summary>
    int _loadedVersion = -1;
    /// <summary>
    /// Rows now in the table, by course key. Only courses that pass the filter have an entry, which
    /// is how Select tells a hidden course from a shown one.
    /// </summary>
    readonly Dictionary<string, TreeItem> _items = new();
    /// <summary>
    /// Region key for each _region item index. Index 0 holds null for All regions, so Filtered
    /// filters by region only when Selected &gt; 0.
    /// </summary>
    readonly List<string> _regionKeys = new();

    Tree _tree;
    LineEdit _search;
    OptionButton _region;
    OptionButton _distance;
    Label _count;
    Button _new;
    Button _duplicate;
    Button _delete;
    CourseDetail _detail;
    /// <summary>
    /// Column the table is sorted by, or null for the order CourseBook.All returned.
    /// </summary>
    Col? _sort;
    bool _sortDesc;
    /// <summary>
    /// True while code selects a row itself, so ItemSelected doesn't reopen the pane or open it
    /// without the wanted section.
    /// </summary>
    bool _selecting;

    // ---- scene: header / table / search row / detail on the right ----

    public Tree Table => _tree;
    public LineEdit Search => _search;
    public CourseDetail Detail => _detail;
    public Button NewButton => _new;
    public Button DuplicateButton => _duplicate;

    /// Key of the picked course.
    public string Selected => _detail.Track?.Course.Key;

    /// The New / Duplicate-at-venue dialog, open or not. Null the rest of the time.
    public ConfirmationDialog Dialog { get; private set; }
    /// <summary>
    /// Set only by the New/Duplicate dialog. The Delete dialog sets them back to null, so a caller
    /// can tell which dialog is up.
    /// </summary>
    public LineEdit DialogName { get; private set; }
    public OptionButton DialogVenue { get; private set; }

    /// <summary>
    /// Indexed by Col. The Issues title is empty, and this array's length sets the tree's column
    /// count.
    /// </summary>
    static readonly string[] ColTitle =
        ["Course", "Venue", "Dist", "Ground", "Metres", "Time", ""];

    // Minimum column widths: the two name columns are the widest.
    static readonly int[] ColWidth = [170, 130, 62, 70, 62, 52, 22];

    /// <summary>
    /// Builds the layout in code: a header with the course count, the blurb, then a split with the
    /// filter row, table and action buttons on the left and the detail pane on the right. It ends
    /// by reading the courses, filling the region filter, building the rows and picking the first
    /// row. That Pick runs with _selecting false, so the tree's own handler is what opens the first
    /// course in the pane.
    /// </summary>
    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 8);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 8);
        AddChild(header);
        header.AddChild(DesignerTheme.Text("COURSES", DesignerTheme.Display, 26));
        header.AddChild(DesignerTheme.Gap(6));
        _count = DesignerTheme.Text("", DesignerTheme.Semi, 15, DesignerTheme.Soft);
        _count.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _count.HorizontalAlignment = HorizontalAlignment.Right;
        header.AddChild(_count);

        AddChild(DesignerTheme.Wrap(CourseSets.Courses.Blurb, DesignerTheme.Medium, 14, DesignerTheme.Soft));

        var split = new HSplitContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        AddChild(split);

        var left = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        left.AddThemeConstantOverride("separation", 6);
        split.AddChild(left);

        var filters = new HBoxContainer();
        filters.AddThemeConstantOverride("separation", 8);
        left.AddChild(filters);
        _search = new LineEdit
        {
            PlaceholderText = "Search (Ctrl+F)",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClearButtonEnabled = true,
        };
        // Each keystroke rebuilds the rows. Reload skips the read unless the workspace version
        // moved.
        _search.TextChanged += _ => Rebuild();
        // Enter picks the first row left under the current filter and sort.
        _search.TextSubmitted += _ =>
        {
            var first = _tree.GetRoot()?.GetFirstChild();
            if (first != null) Pick(first);
        };
        filters.AddChild(_search);
        // FocusMode None on the filters and buttons keeps keyboard focus on the table or the
        // search box.
        _region = new OptionButton { FocusMode = Control.FocusModeEnum.None };
        _region.ItemSelected += _ => Rebuild();
        filters.AddChild(_region);
        _distance = new OptionButton { FocusMode = Control.FocusModeEnum.None };
        // Item index lines up with the distance enum, shifted by one for Any. Filtered compares
        // (int)t.Distance with Selected - 1, so Sprint (index 1) matches distance 0.
        foreach (var label in (ReadOnlySpan<string>)["Any distance", "Sprint", "Mile", "Medium", "Long"])
            _distance.AddItem(label);
        _distance.ItemSelected += _ => Rebuild();
        filters.AddChild(_distance);

        _tree = new Tree
        {
            HideRoot = true,
            SelectMode = Tree.SelectModeEnum.Row,
            ColumnTitlesVisible = true,
            Columns = ColTitle.Length,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(420, 0),
        };
        for (int c = 0; c < ColTitle.Length; c++)
        {
            _tree.SetColumnTitle(c, ColTitle[c]);
            // Only Course and Venue expand, in a 3:2 ratio. The rest stay at their ColWidth
            // minimum.
            _tree.SetColumnExpand(c, c <= 1);
            _tree.SetColumnExpandRatio(c, c == 0 ? 3 : 2);
            _tree.SetColumnClipContent(c, true);
            _tree.SetColumnCustomMinimumWidth(c, ColWidth[c]);
            // Titles from Metres (index 4) on are centred, to match the centred cells Rebuild
            // sets.
            _tree.SetColumnTitleAlignment(c, c >= 4 ? HorizontalAlignment.Center : HorizontalAlignment.Left);
        }
        _tree.SetColumnTitleTooltipText((int)Col.Time,
            "The winning time the course is built for, estimated from its sections (the track check races it)");
        _tree.SetColumnTitleTooltipText((int)Col.Issues, "Problems from the content check");
        // Column 0's metadata holds the course key, set in Rebuild.
        _tree.ItemSelected += () => { if (!_selecting && _tree.GetSelected() is { } it) Open(it.GetMetadata(0).AsString()); };
        _tree.ColumnTitleClicked += (column, button) =>
        {
            // Only a left click on a data column sorts. The Issues column has no sort key.
            if (button != (long)MouseButton.Left || column >= (long)Col.Issues) return;
            var c = (Col)column;
            // Metres and Time open descending: the longest and the slowest first.
            bool descDefault = c is Col.Metres or Col.Time;
            // Each column cycles through three states: its default direction, the reverse, then
            // unsorted. For Metres: descending, ascending, off. For Course: ascending, descending,
            // off.
            if (_sort != c) { _sort = c; _sortDesc = descDefault; }
            else if (_sortDesc != descDefault) { _sort = null; _sortDesc = false; }
            else _sortDesc = !_sortDesc;
            Rebuild();
        };
        left.AddChild(_tree);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        left.AddChild(actions);
        _new = new Button { Text = "New course", FocusMode = Control.FocusModeEnum.None,
            TooltipText = "A plain land mile at a venue, to build from" };
        _new.Pressed += () => AskName();
        actions.AddChild(_new);
        _duplicate = new Button { Text = "Duplicate", FocusMode = Control.FocusModeEnum.None,
            TooltipText = "A copy of the picked course (sections, weather and scene), at a venue you pick" };
        // With no course picked, Duplicate does nothing.
        _duplicate.Pressed += () => { if (Selected is { } key) AskName(copyOf: key); };
        actions.AddChild(_duplicate);
        actions.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        _delete = new Button { Text = "Delete", FocusMode = Control.FocusModeEnum.None };
        _delete.AddThemeColorOverride("font_color", DesignerTheme.Bad);
        _delete.Pressed += ConfirmDelete;
        actions.AddChild(_delete);

        _detail = new CourseDetail(this) { CustomMinimumSize = new Vector2(560, 0) };
        split.AddChild(_detail);

        // Removed again in _ExitTree, so a freed tool isn't called.
        App.IssuesChanged += OnIssues;

        Reload();
        FillRegions();
        Rebuild();
        if (_tree.GetRoot()?.GetFirstChild() is { } first) Pick(first);
    }

    public override void _ExitTree()
    {
        if (App != null) App.IssuesChanged -= OnIssues;
    }

    /// The content check re-ran: repaint the ⚠ column. Rows walked in place rather
    /// than rebuilt so the picked row and the filter box keep their place.
    void OnIssues()
    {
        foreach (var (key, item) in _items)
        {
            var t = Track(key);
            if (t != null) Fill(item, t);
        }
        _detail.ShowIssues();
    }

    /// The region filter's entries: All regions first, then the track plan's regions.
    void FillRegions()
    {
        // Clearing both lists together keeps each _region item index aligned with its key.
        _region.Clear();
        _regionKeys.Clear();
        _region.AddItem("All regions");
        _regionKeys.Add(null);
        try
        {
            // A plan that fails with either listed exception leaves only All regions. Any other
            // exception is thrown on.
            foreach (var r in TrackPlan.Catalog(App.Workspace).Regions)
            {
                _region.AddItem(r.Name);
                _regionKeys.Add(r.Key);
            }
        }
        catch (Exception e) when (e is System.FormatException or System.Text.Json.JsonException)
        {
            // No plan readable: the filter keeps its All-regions entry on its own.
        }
    }

    /// <summary>
    /// Reads every course, but only when the workspace version has changed. A read that fails with
    /// one of the listed exceptions leaves an empty list and a plain message, which Rebuild shows
    /// in place of rows. The version is recorded either way, so a failed read isn't tried again
    /// until the workspace changes.
    /// </summary>
    void Reload()
    {
        if (_loadedVersion == App.Workspace.Version) return;
        try
        {
            _tracks = CourseBook.All(App.Workspace);
            _readError = null;
        }
        catch (Exception e) when (e is System.FormatException or System.Text.Json.JsonException
                                    or System.ArgumentException or System.InvalidOperationException)
        {
            _tracks = [];
            _readError = ContentCheck.Plain(e);
        }
        _loadedVersion = App.Workspace.Version;
    }

    /// <summary>
    /// Linear scan; null when no course has the key.
    /// </summary>
    TrackInfo Track(string key) => _tracks.FirstOrDefault(t => t.Course.Key == key);

    public override void Refresh()
    {
        if (!IsNodeReady()) return;
        // While the same courses are there, their rows are walked in place so the
        // picked row, its scroll and the filter box keep their place; otherwise
        // the table is rebuilt.
        var before = _tracks.Select(t => t.Course.Key).ToList();
        Reload();
        if (before.SequenceEqual(_tracks.Select(t => t.Course.Key)))
        {
            foreach (var (key, item) in _items)
            {
                var t = Track(key);
                if (t != null) Fill(item, t);
            }
        }
        else Rebuild();

        // Re-open the picked course so the right pane shows the fresh TrackInfo.
        if (_detail.Track is { } before2)
        {
            var after = Track(before2.Course.Key);
            if (after != null)
                _detail.Open(after);
            else
            {
                // The course is gone: open the selected row, or clear the pane.
                if (_tree.GetSelected() is { } item)
                    Open(item.GetMetadata(0).AsString());
                else
                    _detail.Clear();
            }
        }
    }

    /// Raised: focus to the table, for the arrow keys.
    public override void Shown() => _tree.GrabFocus();

    /// Ctrl+F: the name filter, wherever focus was.
    public override void FocusSearch()
    {
        _search.GrabFocus();
        _search.SelectAll();
    }

    /// <summary>
    /// Venue display name from the track plan. It falls back to the raw venue key when the catalog
    /// has no such venue or can't be read. It calls TrackPlan.Catalog on every use, including once
    /// per comparison while sorting by Venue.
    /// </summary>
    string VenueName(TrackInfo t)
    {
        try { return TrackPlan.Catalog(App.Workspace).Venue(t.Venue)?.Name ?? t.Venue; }
        catch (Exception) { return t.Venue; }
    }

    IEnumerable<TrackInfo> Filtered()
    {
        IEnumerable<TrackInfo> tracks = _tracks;
        // The query is lowercased once. Name, venue and section labels are lowercased before
        // matching, but the key is matched as stored and the theme must equal the whole query. For
        // example, "route" finds "Route 1 Long" by name.
        string q = _search.Text.Trim().ToLowerInvariant();
        if (q.Length > 0)
            tracks = tracks.Where(t => t.Course.Name.ToLowerInvariant().Contains(q) ||
                                       t.Course.Key.Contains(q) ||
                                       VenueName(t).ToLowerInvariant().Contains(q) ||
                                       t.Course.Theme == q ||
                                       // Find by a section's label too.
                                       t.Course.Segments.Any(s => s.Label.ToLowerInvariant().Contains(q)));
        // The upper bound keeps an index past _regionKeys from being read.
        if (_region.Selected > 0 && _region.Selected < _regionKeys.Count)
            tracks = tracks.Where(t => t.Region == _regionKeys[_region.Selected]);
        if (_distance.Selected > 0)
            tracks = tracks.Where(t => (int)t.Distance == _distance.Selected - 1);
        if (_sort is not { } col) return tracks;
        // Time sorts by the same estimate the Time column shows as a clock. Ties on any key fall
        // back to name order.
        System.Func<TrackInfo, System.IComparable> key = col switch
        {
            Col.Venue => t => VenueName(t),
            Col.Dist => t => (int)t.Distance,
            Col.Ground => t => t.Course.Theme,
            Col.Metres => t => t.Course.Length,
            Col.Time => t => TrackCheck.EstimatedSeconds(t.Course),
            _ => t => t.Course.Name,
        };
        return _sortDesc
            ? tracks.OrderByDescending(key).ThenBy(t => t.Course.Name)
            : tracks.OrderBy(key).ThenBy(t => t.Course.Name);
    }

    /// <summary>
    /// Clears and recreates every row from Filtered. It keeps the picked key first and reselects
    /// that row afterwards if it is still shown. The sorted column's title gets ▲ or ▼. On a read
    /// error the table holds one red note row with no metadata, and the count is blank.
    /// </summary>
    void Rebuild()
    {
        if (!IsNodeReady()) return;
        Reload();
        string selected = Selected;
        _tree.Clear();
        _items.Clear();
        var root = _tree.CreateItem();
        for (int c = 0; c < ColTitle.Length; c++)
            _tree.SetColumnTitle(c, ColTitle[c] +
                (_sort == (Col)c ? (_sortDesc ? " ▼" : " ▲") : ""));
        if (_readError != null)
        {
            _count.Text = "";
            var note = _tree.CreateItem(root);
            note.SetText(0, "Can't read the courses: " + _readError);
            note.SetCustomColor(0, DesignerTheme.Bad);
            return;
        }
        var list = Filtered().ToList();
        foreach (var t in list)
        {
            var item = _tree.CreateItem(root);
            item.SetMetadata(0, t.Course.Key);
            for (int c = (int)Col.Metres; c < ColTitle.Length; c++)
                item.SetTextAlignment(c, HorizontalAlignment.Center);
            Fill(item, t);
            _items[t.Course.Key] = item;
        }
        // For example "12 courses" when nothing is filtered out, otherwise "3 of 12".
        _count.Text = list.Count == _tracks.Count
            ? $"{_tracks.Count} courses"
            : $"{list.Count} of {_tracks.Count}";
        if (selected != null && _items.TryGetValue(selected, out var keep))
        {
            // Reselecting the kept row must not reopen the pane.
            _selecting = true;
            keep.Select((int)Col.Course);
            _selecting = false;
            _tree.ScrollToItem(keep, true);
        }
    }

    /// <summary>
    /// Courses-area issues match on the course's file. Track-plan issues match on the course's name
    /// or key.
    /// </summary>
    public IEnumerable<Issue> IssuesFor(TrackInfo t) =>
        App.Issues.Where(i => (i.Area == "Courses" && i.File == t.File) ||
                              (i.Area == "Track plan" && (i.Where == t.Course.Name || i.Where == t.Course.Key)));

    /// One row's cells, with the badge from the content check.
    void Fill(TreeItem item, TrackInfo t)
    {
        item.SetText((int)Col.Course, t.Course.Name);
        item.SetTooltipText((int)Col.Course, $"{t.Course.Name} ({t.Course.Key})");
        item.SetText((int)Col.Venue, VenueName(t));
        item.SetText((int)Col.Dist, t.Distance.ToString());
        item.SetText((int)Col.Ground, t.Course.Theme);
        item.SetText((int)Col.Metres, t.Course.Length.ToString());
        item.SetText((int)Col.Time, TrackCheck.Clock(TrackCheck.EstimatedSeconds(t.Course)));
        var problems = IssuesFor(t).ToList();
        // A dot shows that the check found something. The colour is red if any issue is an error,
        // otherwise the warning colour, and it is set even when the cell is empty.
        item.SetText((int)Col.Issues, problems.Count == 0 ? "" : "●");
        item.SetCustomColor((int)Col.Issues, problems.Any(i => i.Severity == Severity.Error) ? DesignerTheme.Bad : DesignerTheme.Warn);
        item.SetTooltipText((int)Col.Issues, string.Join("\n", problems.Select(i => i.Message)));
    }

    void Pick(TreeItem item)
    {
        item.Select((int)Col.Course);
        _tree.ScrollToItem(item, true);
    }

    /// <summary>
    /// An unknown key leaves the pane as it was.
    /// </summary>
    void Open(string key, int? section = null)
    {
        if (Track(key) is { } t) _detail.Open(t, section);
    }

    /// Find in Courses: pick the named course's row and open its sheet. A key with
    /// a section after the slash opens that section too.
    public override void Select(string key)
    {
        // Tried in order: the string as a course key; then, if it has a slash, the key and section
        // from CourseBook.SplitSectionKey; then a case-insensitive course name. A
        // KeyNotFoundException from the split leaves key as given.
        int? section = null;
        if (Track(key) == null && key.Contains('/'))
        {
            try { (key, int section1) = CourseBook.SplitSectionKey(key);
                  section = section1; }
            catch (System.Collections.Generic.KeyNotFoundException) { }
        }
        var t = Track(key)
             ?? _tracks.FirstOrDefault(x => string.Equals(x.Course.Name, key, System.StringComparison.OrdinalIgnoreCase));
        // No match: a toast, and nothing else changes.
        if (t == null) { App.Toast($"No course called '{key}'.", true); return; }
        // A row the filters hide needs the search box cleared and the filters set
        // back, or the table can't pick it.
        if (!_items.ContainsKey(t.Course.Key))
        {
            _search.Text = "";
            _region.Selected = 0;
            _distance.Selected = 0;
            Rebuild();
        }
        // The guard keeps the tree's handler from opening the course without its section, since
        // Open below passes it.
        if (_items.TryGetValue(t.Course.Key, out var item))
        {
            _selecting = true;
            Pick(item);
            _selecting = false;
        }
        Open(t.Course.Key, section);
    }

    public override bool Handles(Issue issue) => Find(issue) != null;

    public override void Focus(Issue issue)
    {
        if (Find(issue) is { } t) Select(t.Course.Key);
    }

    /// <summary>
    /// Courses issues match by file first, then by course name. Track-plan issues match by name or
    /// key. Other areas give null, so Handles returns false for them.
    /// </summary>
    TrackInfo Find(Issue issue) => issue.Area switch
    {
        "Courses" => _tracks.FirstOrDefault(t => t.File == issue.File) ??
                     _tracks.FirstOrDefault(t => t.Course.Name == issue.Where),
        "Track plan" => _tracks.FirstOrDefault(t => t.Course.Name == issue.Where || t.Course.Key == issue.Where),
        _ => null,
    };

    // "New course" when copyOf is null, "Duplicate" otherwise: both create a
    // course (CourseBook.NewCourse), so they ask the same dialog and leave the new
    // course open.
    void AskName(string copyOf = null)
    {
        // Builds a new dialog on each call. The venue list groups the catalog's venues under its
        // regions, in region order. The default venue is the source's, else the picked course's,
        // else the first listed. A live note previews the key and path the new course would get.
        // The dialog and its two inputs go into the public properties so tests can drive them.
        TrackInfo source = copyOf != null ? Track(copyOf) : null;
        Catalog catalog;
        try { catalog = TrackPlan.Catalog(App.Workspace); }
        catch (Exception e)
        {
            App.Toast("Can't read the track plan: " + ContentCheck.Plain(e), true);
            return;
        }

        var dialog = new ConfirmationDialog
        {
            Title = source != null ? $"Duplicate {source.Course.Name}" : "New course",
            OkButtonText = source != null ? "Duplicate" : "Make it",
        };
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(420, 0) };
        box.AddThemeConstantOverride("separation", 6);
        box.AddChild(DesignerTheme.Text("Name", DesignerTheme.Semi));
        var name = new LineEdit
        {
            Text = source != null ? source.Course.Name + " 2" : "",
            PlaceholderText = "What players see, such as Route 1 Long",
        };
        box.AddChild(name);
        box.AddChild(DesignerTheme.Text("Venue", DesignerTheme.Semi));
        var venue = new OptionButton { FocusMode = Control.FocusModeEnum.None };
        var venueKeys = new List<string>();
        foreach (var region in catalog.Regions)
            foreach (var v in catalog.Venues.Where(v => v.Region == region.Key))
            {
                venue.AddItem($"{region.Name} · {v.Name}");
                venueKeys.Add(v.Key);
            }
        string current = source?.Venue ?? Track(Selected ?? "")?.Venue ?? venueKeys.FirstOrDefault() ?? "";
        // IndexOf gives -1 when the venue isn't listed, and Max turns that into the first entry.
        venue.Selected = System.Math.Max(0, venueKeys.IndexOf(current));
        box.AddChild(venue);
        var note = DesignerTheme.Wrap("", DesignerTheme.Mono, 13, DesignerTheme.Muted);
        box.AddChild(note);
        box.AddChild(DesignerTheme.Wrap(source != null
            ? "The copy keeps the sections, the weather (the new venue's, if it had its venue's odds) and the race view's scene. The track plan lists it after the original."
            : "It starts as a plain land mile of six sections with two bends, and the venue's weather. Change it from there.",
            DesignerTheme.Medium, 14, DesignerTheme.Soft));

        void Preview()
        {
            // Blank until there is a name and at least one venue.
            if (name.Text.Trim().Length == 0 || venueKeys.Count == 0) { note.Text = ""; return; }
            // Keys already claimed by read courses and by the plan's course entries both count, so
            // the preview avoids either.
            var claimed = _tracks.Select(t => t.Course.Key)
                .Concat(catalog.Venues.SelectMany(v => v.Courses.Select(c => c.Key)));
            string key = RuleSet.UniqueKey(claimed, name.Text);
            // The region folder comes from the chosen venue, or an empty string if the catalog
            // lacks it.
            string region = catalog.Venue(venueKeys[venue.Selected])?.Region ?? "";
            note.Text = $"key: {key}\nfile: courses/{region}/{key}.json";
        }
        name.TextChanged += _ => Preview();
        venue.ItemSelected += _ => Preview();
        Preview();

        dialog.AddChild(box);
        // Enter in the name box confirms the dialog.
        dialog.RegisterTextEnter(name);
        Dialog = dialog;
        DialogName = name;
        DialogVenue = venue;
        dialog.Confirmed += () =>
        {
            string key = null;
            // With no venues there is nothing to index, so confirming does nothing.
            if (venueKeys.Count == 0) return;
            // key stays null unless NewCourse returns one, and the table only changes when it
            // does.
            if (App.Try(() => key = CourseBook.NewCourse(App.Workspace, name.Text, venueKeys[venue.Selected], copyOf)) && key != null)
            {
                // The filters are cleared so the new course has a row to pick. Reload reads the
                // workspace's new version before Rebuild.
                _search.Text = "";
                _region.Selected = 0;
                _distance.Selected = 0;
                Reload();
                Rebuild();
                Select(key);
                App.Toast(source != null
                    ? $"Made {name.Text.Trim()} from {source.Course.Name}. Change what differs."
                    : $"Made {name.Text.Trim()}. Build its sections.", false);
            }
        };
        AddChild(dialog);
        dialog.PopupCentered();
        name.GrabFocus();
        name.SelectAll();
    }

    // Delete the picked course after a confirm that lists where it's still named.
    void ConfirmDelete()
    {
        // Works on the course in the detail pane, not the table's selection. With none open, it
        // does nothing.
        if (_detail.Track is not { } t) return;
        if (CourseBook.IsPrototype(t))
        {
            App.Toast("The prototype's three courses stay: the tests and the career's early races run on them.", true);
            return;
        }
        // Entries starting with "The plan's big race" are dropped from the list the dialog shows.
        var users = CourseBook.Users(App.Workspace, t).Where(u => !u.StartsWith("The plan's big race", System.StringComparison.Ordinal)).ToList();
        var dialog = new ConfirmationDialog { Title = $"Delete {t.Course.Name}" };
        // With no other users it names what goes with the course. Otherwise it lists each place
        // the course is still named. Both texts end with the undo note.
        dialog.DialogText = (users.Count == 0
            ? $"Delete {t.Course.Name}? Its file, its place in the track plan and its race-view scene go with it."
            : $"{t.Course.Name} is still named elsewhere:\n• {string.Join("\n• ", users)}\n\nDelete it anyway? The content check will list what breaks.")
            + "\nUndo (Ctrl+Z) brings it back until you close the Designer.";
        dialog.OkButtonText = "Delete";
        Dialog = dialog;
        DialogName = null;
        DialogVenue = null;
        dialog.Confirmed += () =>
        {
            if (App.Try(() => CourseBook.DeleteCourse(App.Workspace, t.Course.Key)))
                App.Toast($"Deleted {t.Course.Name}. Ctrl+Z brings it back.", false);
        };
        AddChild(dialog);
        dialog.PopupCentered();
    }

    // ---- headless hooks ----------------------------------------------------

    /// A column title's position on screen, for driving a click on the title: the
    /// table's left edge plus the widths before it, at the title row's height.
    public Vector2 TitleCentre(string column)
    {
        // Matches plain titles from ColTitle, so "Metres" still works after Rebuild adds an arrow
        // to the on-screen title. For example, if Course is 170 wide and Venue 130, Venue's centre
        // is at x 235, y 16.
        int index = System.Array.IndexOf(ColTitle, column);
        float left = 0;
        for (int c = 0; c < index; c++) left += _tree.GetColumnWidth(c);
        return new Vector2(left + _tree.GetColumnWidth(index) / 2, 16);
    }

    /// A column header's click handler, by name, the same way the table's own
    /// ColumnTitleClicked signal reaches it.
    public void SortBy(string column) =>
        _tree.EmitSignal(Tree.SignalName.ColumnTitleClicked,
            System.Array.IndexOf(ColTitle, column), (long)MouseButton.Left);

    /// <summary>
    /// Null for a course that has no row, whether filtered out or unknown.
    /// </summary>
    public TreeItem ItemFor(string key) => _items.GetValueOrDefault(key);
}
