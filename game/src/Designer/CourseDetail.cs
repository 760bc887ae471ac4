/*
 * Builds and fills the designer's right-hand panel for one open course out of Godot controls. The
 * constructor creates every card once and keeps the content hidden. Open sets Track and Section,
 * and Refresh reads the course again from the workspace and rewrites each card. Field edits arrive
 * through FieldEditor.Committed into Commit, which writes them back through the rule sets.
 * Transformation buttons call CourseBook through App.Try, and those routed through Edit then
 * refresh. Track and Section are the state every handler shares: SectionKey is built from them, so
 * the handlers assume a course is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using TorsaTec.Design.Courses;
using TorsaTec.Design.Rules;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

/// <summary>The right panel when a course is open: identity, the from-above view, the whole shape, the segment's fields, and the transformations.</summary>
public partial class CourseDetail : ScrollContainer {
    /// <summary>
    /// The owning tool; App and the content check's issues are reached through it.
    /// </summary>
    readonly CoursesTool _tool;
    readonly VBoxContainer _body;
    readonly Label _title;
    readonly Label _subtitle;
    readonly Label _summary;
    readonly Label _estimate;
    readonly Label _sectionTitle;
    readonly Label _obstacleNote;
    readonly Label _forkNote;
    readonly HFlowContainer _chips;
    readonly VBoxContainer _issues;
    readonly VBoxContainer _sectionRows;
    readonly VBoxContainer _usedBy;
    readonly VBoxContainer _obstacleBox;
    readonly VBoxContainer _forkBox;
    readonly VBoxContainer _crossingLines;
    /// <summary>
    /// Editors keyed by rule set, then by field name, filled only by AddEditors during
    /// construction. Refresh indexes the obstacle and fork sets directly, so both must have been
    /// added here.
    /// </summary>
    readonly Dictionary<RuleSet, Dictionary<string, FieldEditor>> _editors = new();
    readonly Button _addAfter, _copy, _earlier, _later, _deleteSection, _addObstacle, _removeObstacle, _addFork, _removeFork;
    readonly Control _empty;
    readonly VBoxContainer _content;

    public CourseProfile Profile { get; }
    public CourseFromAbove Above { get; }
    public CourseCheckPanel Check { get; }
    public TrackInfo? Track { get; private set; }
    /// <summary>
    /// Zero-based index of the picked segment; Open, Refresh and Pick keep it clamped to the
    /// course's segments.
    /// </summary>
    public int Section { get; private set; }
    /// <summary>
    /// Null while no course is open; the handlers that use SectionKey! rely on Track being set.
    /// </summary>
    public string? SectionKey => Track is null ? null : CourseBook.SectionKey(Track.Course.Key, Section);
    public Button AddSectionButton => _addAfter;
    public Button CopySectionButton => _copy;
    public Button EarlierButton => _earlier;
    public Button AddObstacleButton => _addObstacle;
    public Button AddForkButton => _addFork;
    public Control SectionsCard { get; }
    public Control SectionCard { get; }
    public Control AboveCard { get; }
    public Control AboutCard { get; }
    public Control WeatherCard { get; }
    public Control CheckCard { get; }
    public Control ObstacleBox => _obstacleBox;
    DesignerApp App => _tool.App;

    /// <summary>One of the segment's fields' editors.</summary>
    public FieldEditor? EditorFor(RuleSet set, string field) =>
        _editors.GetValueOrDefault(set)?.GetValueOrDefault(field);

    /// <summary>The list row of one section.</summary>
    public Control? RowFor(int section) =>
        section < _sectionRows.GetChildCount() ? _sectionRows.GetChild<Control>(section) : null;

    /// <summary>
    /// Everything is built once here and reused; _content stays hidden until Open shows it.
    /// </summary>
    public CourseDetail(CoursesTool tool) {
        _tool = tool;
        HorizontalScrollMode = ScrollMode.Disabled;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        var margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        margin.AddThemeConstantOverride("margin_left", 4);
        AddChild(margin);
        _body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _body.AddThemeConstantOverride("separation", 12);
        margin.AddChild(_body);

        var hint = DesignerTheme.Text("Pick a course from the table to see and change it.",
            DesignerTheme.Semi, 17, DesignerTheme.Muted);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        var empty = new VBoxContainer();
        empty.AddChild(DesignerTheme.Gap(0, 120)); empty.AddChild(hint);
        _empty = empty;
        _body.AddChild(_empty);

        _content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Visible = false };
        _content.AddThemeConstantOverride("separation", 12);
        _body.AddChild(_content);

        // Identity.
        var header = Card(_content, null, out _);
        _title = DesignerTheme.Text("", DesignerTheme.Display, 30);
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // A small minimum width lets a long name be trimmed with an ellipsis instead of widening
        // the panel.
        _title.CustomMinimumSize = new Vector2(60, 0);
        header.AddChild(_title);
        _subtitle = DesignerTheme.Text("", DesignerTheme.Mono, 14, DesignerTheme.Muted);
        header.AddChild(_subtitle);
        _chips = DesignerTheme.Flow(5);
        header.AddChild(_chips);
        _summary = DesignerTheme.Wrap("", DesignerTheme.Semi, 15, DesignerTheme.Ink);
        header.AddChild(_summary);
        _issues = new VBoxContainer();
        _issues.AddThemeConstantOverride("separation", 2);
        header.AddChild(_issues);

        // The shape: numbers, a picture, the hill, the list, and the way they are put together.
        var shape = Card(_content, "Sections", out var fromCard);
        SectionsCard = fromCard;
        Profile = new CourseProfile();
        // Clicks on the profile, the from-above view and the rows all go through Pick, so
        // selection and redraw follow one path.
        Profile.SectionClicked += i => Pick(i);
        shape.AddChild(Profile);
        _estimate = DesignerTheme.Wrap("", DesignerTheme.Medium, 14, DesignerTheme.Soft);
        shape.AddChild(_estimate);
        _sectionRows = new VBoxContainer();
        _sectionRows.AddThemeConstantOverride("separation", 2);
        shape.AddChild(_sectionRows);
        var transforms = DesignerTheme.Flow(8);
        shape.AddChild(transforms);
        // The lambda ignores the section key it is given and passes the course key and Section;
        // the key it returns picks the new section.
        _addAfter = Small(transforms, "Add a section after", "A plain 200 m run after the picked section (before the final straight)",
            () => Edit(k => CourseBook.AddSection(App.Workspace, Track!.Course.Key, Section, copy: false), "Added a 200 m run. Change it to what it should be."));
        _copy = Small(transforms, "Copy", "A copy of the picked section, right after it",
            () => Edit(k => CourseBook.AddSection(App.Workspace, Track!.Course.Key, Section, copy: true), "Copied the section."));
        // Section - 1 would be -1 on the first section, but Refresh disables this button there.
        _earlier = Small(transforms, "Move earlier", "Swap it with the section before",
            () => Edit(k => CourseBook.MoveSection(App.Workspace, k, Section - 1)));
        _later = Small(transforms, "Move later", "Swap it with the section after (the final straight stays last)",
            () => Edit(k => CourseBook.MoveSection(App.Workspace, k, Section + 1)));
        transforms.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        _deleteSection = Small(transforms, "Delete section", "Take the picked section out (Ctrl+Z brings it back)", () => {
            // The name is read before deleting because the segment is gone afterwards; on success
            // the previous section is picked, or section 0.
            var name = CourseBook.SectionName(Track!.Course.Segments[Section], Section);
            if (App.Try(() => CourseBook.DeleteSection(App.Workspace, SectionKey!))) {
                Section = Math.Max(0, Section - 1);
                App.Toast($"Deleted {name}. Ctrl+Z brings it back.");
            }
        });
        _deleteSection.AddThemeColorOverride("font_color", DesignerTheme.Bad);

        // From above: how tracks cross, and how places nearby are kept apart.
        var above = Card(_content, "From above", out var aboveCard);
        AboveCard = aboveCard;
        above.AddChild(DesignerTheme.Wrap("The course seen from above as races lay it out (the race map and the 3D world bend the same way), at the track's real width. "
            + "Where the track runs over itself it turns red: the race can't draw that. A bridge (a section with the bridge set in its scene) or a shortcut's flight may pass over the track.",
            DesignerTheme.Medium, 14, DesignerTheme.Soft));
        Above = new CourseFromAbove();
        Above.SectionClicked += i => Pick(i);
        above.AddChild(Above);
        _crossingLines = new VBoxContainer();
        _crossingLines.AddThemeConstantOverride("separation", 2);
        above.AddChild(_crossingLines);

        // The picked section.
        var section = Card(_content, "Section", out var sectionCard);
        SectionCard = sectionCard;
        // Card puts the heading first when a title is given, so child 0 is that heading label.
        _sectionTitle = (Label)section.GetChild(0);
        // Hidden fields (the obstacle and the other path) are left out of the section editors;
        // they have their own boxes below.
        AddEditors(section, CourseSets.Sections, CourseSets.Sections.Fields.Where(f => f.Group != "Hidden"));
        // SubBox hands back its note label, which Refresh fills with the obstacle's state.
        _obstacleBox = SubBox(section, "Obstacle", out _obstacleNote);
        AddEditors(_obstacleBox, CourseSets.Obstacles, CourseSets.Obstacles.Fields);
        var obstacleButtons = DesignerTheme.Flow(8);
        _obstacleBox.AddChild(obstacleButtons);
        _addObstacle = Small(obstacleButtons, "Add an obstacle", "A field-move obstacle halfway along, over the inside six lanes",
            () => { if (App.Try(() => CourseBook.AddObstacle(App.Workspace, SectionKey!))) App.Toast("Added an obstacle. Pick what it is and where it sits."); });
        // Removing gives no toast; the button is shown only while an obstacle exists.
        _removeObstacle = Small(obstacleButtons, "Remove the obstacle", "", () => App.Try(() => CourseBook.RemoveObstacle(App.Workspace, SectionKey!)));
        _forkBox = SubBox(section, "Other path", out _forkNote);
        AddEditors(_forkBox, CourseSets.Forks, CourseSets.Forks.Fields);
        var forkButtons = DesignerTheme.Flow(8);
        _forkBox.AddChild(forkButtons);
        _addFork = Small(forkButtons, "Add another path", "A second way past this section for the racers it suits: a glide overhead for good fliers, to start with",
            () => { if (App.Try(() => CourseBook.AddFork(App.Workspace, SectionKey!))) App.Toast("Added another path: a glide for fliers of grade B or better. Change who takes it."); });
        _removeFork = Small(forkButtons, "Remove the other path", "", () => App.Try(() => CourseBook.RemoveFork(App.Workspace, SectionKey!)));

        // The course's own fields.
        var about = Card(_content, "About", out var aboutCard);
        AboutCard = aboutCard;
        // The names fix the order of the About editors; each name is looked up as a field of the
        // course set.
        AddEditors(about, CourseSets.Courses, new[] { "name", "description", "venue", "region", "distance", "theme", "favours", "race" }.Select(CourseSets.Courses.Field));
        var weather = Card(_content, "Weather", out var weatherCard);
        WeatherCard = weatherCard;
        // Weather uses the same rule set as About, so its editor joins the same inner dictionary.
        AddEditors(weather, CourseSets.Courses, new[] { CourseSets.Courses.Field("weather") });

        // The track check, on this page too.
        var check = Card(_content, "Track check", out var checkCard);
        CheckCard = checkCard;
        check.AddChild(DesignerTheme.Wrap("Races the course and measures it against its distance band, the leader-wins target and the running-style limits, like `tracks check`.",
            DesignerTheme.Medium, 14, DesignerTheme.Soft));
        Check = new CourseCheckPanel(_tool.App);
        check.AddChild(Check);

        // Where it is used.
        _usedBy = Card(_content, "Where it's used", out _);
    }

    /// <summary>
    /// FocusMode None keeps these buttons from taking keyboard focus when pressed.
    /// </summary>
    static Button Small(Container parent, string text, string tip, Action press) {
        var b = new Button { Text = text, FocusMode = FocusModeEnum.None, TooltipText = tip };
        b.Pressed += press;
        parent.AddChild(b);
        return b;
    }

    /// <summary>
    /// Returns the inner box that content goes into and hands out the outer panel as the card
    /// itself.
    /// </summary>
    VBoxContainer Card(VBoxContainer parent, string? title, out Control card) {
        var panel = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", DesignerTheme.Card(14));
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 8);
        panel.AddChild(vbox);
        if (title is not null) vbox.AddChild(DesignerTheme.Heading(title));
        parent.AddChild(panel);
        card = panel;
        return vbox;
    }

    /// <summary>
    /// A separator, a heading and an empty note label, in that order.
    /// </summary>
    static VBoxContainer SubBox(VBoxContainer parent, string title, out Label note) {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        box.AddChild(new HSeparator());
        box.AddChild(DesignerTheme.Heading(title));
        note = DesignerTheme.Wrap("", DesignerTheme.Medium, 14, DesignerTheme.Muted);
        box.AddChild(note);
        parent.AddChild(box);
        return box;
    }

    /// <summary>Adds one editor per field and remembers it, in the order given.</summary>
    void AddEditors(VBoxContainer box, RuleSet set, IEnumerable<RuleField> fields) {
        // A second call for the same set adds to its existing dictionary; a repeated field name
        // would replace the earlier entry.
        if (!_editors.TryGetValue(set, out var dict)) _editors[set] = dict = new();
        foreach (var f in fields.Where(f => f.Group != "Hidden")) {
            var e = FieldEditor.For(f, set);
            // The handler captures this set and field, so a commit knows where to write without
            // asking the editor.
            e.Committed += v => Commit(set, f, v);
            dict[f.Name] = e;
            box.AddChild(e);
        }
    }

    /// <summary>
    /// Course fields are written against the course key and every other set against the picked
    /// section's key. On failure the entry is read again, and the editor shows its stored value and
    /// then the error.
    /// </summary>
    void Commit(RuleSet set, RuleField f, JsonNode? value) {
        if (Track is null) return;
        var key = ReferenceEquals(set, CourseSets.Courses) ? Track.Course.Key : SectionKey!;
        if (App.Try(() => set.Set(App.Workspace, key, f.Name, value), out var error)) return;
        var e = set.Find(App.Workspace, key);
        if (e is not null) {
            var ed = EditorFor(set, f.Name);
            if (ed is not null) {
                ed.Show(e, App.Workspace);
                ed.Refuse(error);
            }
        }
    }

    /// <summary>Runs a transformation on the picked section and keeps a section picked.</summary>
    void Edit(Func<string, string> edit, string? toast = null) {
        if (Track is null) return;
        string? made = null;
        // The assignment sits inside the lambda because App.Try takes an action; made stays null
        // if the edit throws.
        if (!App.Try(() => made = edit(SectionKey!)) || made is null) return;
        // The new index comes from the returned key, so a move or insert follows its section to
        // its new place.
        Section = CourseBook.SplitSectionKey(made).Index;
        if (toast is not null) App.Toast(toast);
        Refresh();
    }

    /// <summary>
    /// Only hides the content; the controls keep their old values until the next Open refreshes
    /// them.
    /// </summary>
    public void Clear() {
        Track = null;
        _content.Visible = false;
        _empty.Visible = true;
    }

    /// <summary>Opens one route for editing. Opening a different route scrolls to the top; reopening the same one stays put and remembers the picked section.</summary>
    public void Open(TrackInfo t, int? section = null) {
        // True also when nothing was open, because a null key differs from any course key.
        var toTop = Track?.Course.Key != t.Course.Key;
        Track = t;
        if (toTop) {
            Section = 0;
            ScrollVertical = 0;
        }
        if (section is { } s) Section = s;
        // Math.Max keeps the upper bound at least 0, since Math.Clamp throws when min exceeds max.
        // A picked 5 on a 3-segment course becomes 2; an empty course gives 0.
        Section = Math.Clamp(Section, 0, Math.Max(0, t.Course.Segments.Length - 1));
        _empty.Visible = false;
        _content.Visible = true;
        Refresh();
    }

    /// <summary>The content check's problems with the open course, under its name.</summary>
    public void ShowIssues() {
        // RemoveChild takes the old labels out of the container at once; QueueFree only frees them
        // later.
        foreach (var node in _issues.GetChildren()) { _issues.RemoveChild(node); node.QueueFree(); }
        if (Track is null) return;
        foreach (var issue in _tool.IssuesFor(Track)) {
            // Only Error severity gets the cross and the bad colour; every other severity is shown
            // as a warning.
            var error = issue.Severity == TorsaTec.Design.Severity.Error;
            _issues.AddChild(DesignerTheme.Wrap((error ? "✗ " : "⚠ ") + issue.Message, DesignerTheme.Semi, 14, error ? DesignerTheme.Bad : DesignerTheme.Warn));
        }
    }

    /// <summary>Shows the open course as the workspace has it now: the header, the shape, the
    /// picked section and its obstacle and other path, the course's fields, the check and where
    /// it is used.</summary>
    public void Refresh() {
        if (Track is null) return;
        // An edit may have changed the course, so it is read again; a course gone from the files closes.
        if (CourseBook.Find(App.Workspace, Track.Course.Key) is not { } t) { Clear(); return; }
        Track = t;
        var c = t.Course;
        Section = Math.Clamp(Section, 0, Math.Max(0, c.Segments.Length - 1));
        _title.Text = c.Name;
        _subtitle.Text = $"{c.Key} · {System.IO.Path.GetFileName(t.File)}";
        foreach (var node in _chips.GetChildren()) { _chips.RemoveChild(node); node.QueueFree(); }
        _chips.AddChild(DesignerTheme.Chip(t.Distance.ToString().ToUpperInvariant(), DesignerTheme.Band));
        // The theme is turned into a segment kind, wrapped in a 1 m segment, only to borrow that
        // kind's map colour.
        _chips.AddChild(DesignerTheme.Chip(c.Theme.ToUpperInvariant(), CourseMap.KindColor(new Segment(CourseKind(c.Theme), 1))));
        if (t.IsRegion) _chips.AddChild(DesignerTheme.Chip(t.Region.ToUpperInvariant(), DesignerTheme.Band));
        _summary.Text = c.Description;
        ShowIssues();

        _estimate.Text = $"{c.Length} m in {c.Segments.Length} sections; a winning time of about {TrackCheck.Clock(TrackCheck.EstimatedSeconds(c))}.";
        Profile.Show(c, Section);
        // One layout is built and shared by the crossing search and the from-above view so both
        // agree.
        var layout = new CourseLayout(c);
        // Bridges named in the workspace for this course are passed in so crossings over them can
        // count as allowed.
        var crossings = CourseCrossings.Find(layout, CourseCrossings.Bridges(App.Workspace, c.Key));
        Above.Show(layout, crossings, Section);
        foreach (var node in _crossingLines.GetChildren()) { _crossingLines.RemoveChild(node); node.QueueFree(); }
        // Only crossings that are not allowed are listed, numbered from 1: ASection 0 and BSection
        // 3 read "Section 1 runs over section 4".
        foreach (var x in crossings.Where(x => !x.Allowed))
            _crossingLines.AddChild(DesignerTheme.Wrap($"✗ Section {x.ASection + 1} runs over section {x.BSection + 1}.", DesignerTheme.Semi, 14, DesignerTheme.Bad));
        ShowRows(c);

        // With no segments, s is null and Section is already clamped to 0.
        var s = c.Segments.Length > 0 ? c.Segments[Section] : null;
        _sectionTitle.Text = s is null ? "SECTION" : $"{Section + 1}. {CourseBook.SectionName(s, Section)}".ToUpperInvariant();
        if (CourseSets.Sections.Find(App.Workspace, SectionKey!) is { } se) ShowEditors(CourseSets.Sections, se);
        if (CourseSets.Courses.Find(App.Workspace, c.Key) is { } ce) ShowEditors(CourseSets.Courses, ce);
        // Obstacle editors are loaded only when the segment has an obstacle and its entry is
        // found.
        var obstacle = s?.Obstacle is not null ? CourseSets.Obstacles.Find(App.Workspace, SectionKey!) : null;
        if (obstacle is not null) ShowEditors(CourseSets.Obstacles, obstacle);
        // Without an obstacle, every obstacle editor is hidden so only the note and the add button
        // remain.
        foreach (var ed in _editors[CourseSets.Obstacles].Values) ed.Visible = obstacle is not null;
        _obstacleNote.Text = obstacle is null ? "None: the way is clear." : "Only racers with the field move for it get past without slowing.";
        _addObstacle.Visible = obstacle is null;
        _removeObstacle.Visible = obstacle is not null;
        var fork = s?.Fork is not null ? CourseSets.Forks.Find(App.Workspace, SectionKey!) : null;
        if (fork is not null) ShowEditors(CourseSets.Forks, fork);
        foreach (var ed in _editors[CourseSets.Forks].Values) ed.Visible = fork is not null;
        _forkNote.Text = fork is null ? "None: everyone takes this section." : "The racers it suits take this way instead.";
        _addFork.Visible = fork is null;
        _removeFork.Visible = fork is not null;
        _earlier.Disabled = Section == 0;
        // The last two sections cannot move later, which keeps the final straight last: with 5
        // segments, sections 3 and 4 are blocked and section 2 may swap with 3.
        _later.Disabled = Section >= c.Segments.Length - 2;
        // A course is never left without a section.
        _deleteSection.Disabled = c.Segments.Length <= 1;

        Check.SetCourse(t);
        // Skip(1) keeps the card's heading.
        foreach (var node in _usedBy.GetChildren().Skip(1)) { _usedBy.RemoveChild(node); node.QueueFree(); }
        var users = CourseBook.Users(App.Workspace, t).ToList();
        if (users.Count == 0) users.Add("Nothing names it yet.");
        foreach (var u in users) _usedBy.AddChild(DesignerTheme.Wrap(u, DesignerTheme.Medium, 14, DesignerTheme.Ink));
    }

    /// <summary>Picks one section of the route.</summary>
    public void Pick(int section) {
        if (Track is null) return;
        // A click outside the range picks the nearest end.
        Section = Math.Clamp(section, 0, Track.Course.Segments.Length - 1);
        Refresh();
    }

    /// <summary>
    /// Maps a course theme to the segment kind whose colour its chip takes; null or any other theme
    /// gives Run.
    /// </summary>
    static SegmentKind CourseKind(string? theme) => theme switch {
        "water" or "swim" => SegmentKind.Swim,
        "climb" or "mountain" => SegmentKind.Climb,
        "sky" or "fly" => SegmentKind.Fly,
        "rough" => SegmentKind.Hazard,
        _ => SegmentKind.Run
    };

    /// <summary>
    /// An editor shows when its field has no condition, when the condition holds for this entry, or
    /// when the entry already has a value for it, so a set value is not hidden.
    /// </summary>
    void ShowEditors(RuleSet set, RuleEntry e) {
        foreach (var ed in _editors[set].Values) {
            ed.Show(e, App.Workspace);
            ed.Visible = ed.Field.ShowWhen is null || ed.Field.ShowWhen(e) || e.Has(ed.Field);
        }
    }

    // The rows of the shape, kept between refreshes so the pointer stays on them while a field is edited.
    void ShowRows(Course c) {
        // Extra rows are trimmed from the end and missing ones added, so row i always stands for
        // segment i.
        while (_sectionRows.GetChildCount() > c.Segments.Length) {
            var last = _sectionRows.GetChild(_sectionRows.GetChildCount() - 1);
            _sectionRows.RemoveChild(last);
            last.QueueFree();
        }
        while (_sectionRows.GetChildCount() < c.Segments.Length)
            _sectionRows.AddChild(NewRow(_sectionRows.GetChildCount()));
        for (var i = 0; i < c.Segments.Length; i++) {
            var row = _sectionRows.GetChild<PanelContainer>(i);
            var s = c.Segments[i];
            // The picked row gets the well background and a 2-pixel accent border; the others are
            // transparent with a 1-pixel border.
            row.AddThemeStyleboxOverride("panel", i == Section
                ? DesignerTheme.Box(DesignerTheme.Well, 6, 8, 3, DesignerTheme.Accent, 2)
                : DesignerTheme.Box(Colors.Transparent, 6, 8, 3, null, 1));
            // The children come in NewRow's order: swatch, number, name, details.
            var h = row.GetChild<HBoxContainer>(0);
            h.GetChild<ColorRect>(0).Color = CourseMap.KindColor(s);
            h.GetChild<Label>(1).Text = (i + 1).ToString();
            h.GetChild<Label>(2).Text = CourseBook.SectionName(s, i);
            // A hazard shows its hazard type made readable; any other segment shows its kind.
            var details = new List<string> { s.Kind == SegmentKind.Hazard ? RacerDetail.Humanize(s.Hazard.ToString()).ToLowerInvariant() : s.Kind.ToString().ToLowerInvariant(), $"{s.Length} m" };
            // A negative bend is shown by size with "right": a Bend of -30 reads "bend 30 right",
            // and 30 reads "bend 30".
            if (s.Bend != 0) details.Add(s.Bend > 0 ? $"bend {s.Bend}" : $"bend {-s.Bend} right");
            if (s.Terrain != Terrain.None) details.Add(s.Terrain.ToString().ToLowerInvariant());
            if (s.Obstacle is not null) details.Add($"▲ {s.Obstacle.Kind.ToString().ToLowerInvariant()}");
            if (s.Fork is not null) details.Add($"⌥ {s.Fork.Kind.ToString().ToLowerInvariant()} path");
            h.GetChild<Label>(3).Text = string.Join(" · ", details);
            row.TooltipText = CourseProfile.Describe(s, i);
        }
    }

    /// <summary>
    /// The child order built here is the one ShowRows reads by index.
    /// </summary>
    PanelContainer NewRow(int index) {
        var row = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand };
        // The children ignore the mouse so clicks land on the row panel.
        var h = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        h.AddThemeConstantOverride("separation", 8);
        row.AddChild(h);
        h.AddChild(new ColorRect { CustomMinimumSize = new Vector2(14, 14), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore });
        var n = DesignerTheme.Text("", DesignerTheme.Mono, 14, DesignerTheme.Muted);
        n.CustomMinimumSize = new Vector2(20, 0);
        n.HorizontalAlignment = HorizontalAlignment.Right;
        h.AddChild(n);
        var name = DesignerTheme.Text("", DesignerTheme.Semi, 15);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.ClipText = true;
        h.AddChild(name);
        h.AddChild(DesignerTheme.Text("", DesignerTheme.Medium, 14, DesignerTheme.Soft));
        row.GuiInput += e => {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                Pick(row.GetIndex());
        };
        return row;
    }
}
