using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Design;
using TorsaTec.Design.Courses;
using TorsaTec.Design.Rules;

namespace TorsaTec.Game.Designer;

/// <summary>The Designer: a work-in-progress editor for the files under data/ and
/// affixes/, which a person otherwise has to hand-write JSON for.
///
/// Every tool goes through here rather than holding files of their own, so the workspace,
/// the check, the save and the undo history each exist exactly once. Outside a checkout
/// there is no workspace, and the Designer says so instead of opening.</summary>
public partial class DesignerApp : Control
{
    // key, name, the group it sits under in the list, and how to build it. A tool is built the
    // first time it is opened and then kept, because rebuilding one would cost more than
    // keeping it.
    private sealed record ToolInfo(string Key, string Name, string Group, System.Func<DesignerTool> Make);

    // The list on the left, in order, under their group headings.
    // - Race is how the simulator decides a race: racers, abilities, moves, skills and items.
    // - Tracks is the courses and the track plan.
    // - Looks is what people look like: skins and people.
    private static readonly ToolInfo[] Tools =
    [
        new("racers", "Racers", "Race", () => new RacersTool()),
        new("abilities", "Abilities", "Race", () => new RulesTool("ABILITIES", RuleSets.AbilityTool)),
        new("moves", "Race moves", "Race", () => new RulesTool("RACE MOVES", RuleSets.MoveTool)),
        new("skills", "Skills", "Race", () => new RulesTool("SKILLS", RuleSets.SkillTool)),
        new("items", "Held items", "Race", () => new RulesTool("HELD ITEMS", RuleSets.ItemTool)),

        new("courses", "Courses", "Tracks", () => new CoursesTool()),
        new("plan", "Track plan", "Tracks", () => new RulesTool("TRACK PLAN", CourseSets.PlanTool)),

        new("skins", "Skins", "Looks", () => new SkinsTool()),
        new("people", "People", "Looks", () => new PeopleTool())
    ];

    private DesignerTool _tool;                   // the tool on show
    private Control _toolHost;                    // the tools sit stacked here, only one visible
    private readonly Dictionary<string, DesignerTool> _built = new();
    private readonly Dictionary<string, Button> _navButtons = new();
    private Button _undo, _redo, _save, _discard;
    private Label _unsaved, _toast;
    private double _toastUntil;
    private DesignerIssues _issues;               //-the check, shown at the foot of every tool
    private int _checkedVersion = -1;             //-the workspace version which was checked
    private bool _checking;                       //-a check is running off-thread
    private double _checkAt = 0.2;                //-when the next check is due; 0 is none

    public ContentWorkspace Workspace { get; private set; }
    public IReadOnlyList<Issue> Issues { get; private set; } = System.Array.Empty<Issue>();
    public DesignerTool CurrentTool => _tool;
    public Button SaveButton => _save;            //-the demo harness presses these
    public Button UndoButton => _undo;
    public DesignerIssues IssuesBar => _issues;

    public Button NavButton(string key) => _navButtons.GetValueOrDefault(key);

    public override void _Ready()
    {
        var args = OS.GetCmdlineUserArgs();
        DesignerTheme.Crisp = args.Contains("--demo");
        Theme = DesignerTheme.Build();
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Scaling is disabled so the editor draws at the window's real pixel size instead of
        // stretching with the game's content scale.
        GetTree().Root.ContentScaleMode = Window.ContentScaleModeEnum.Disabled;
        GetTree().AutoAcceptQuit = false;
        DisplayServer.WindowSetTitle("TorsaTec Designer");
        var projectPath = ProjectSettings.GlobalizePath("res://");
        try
        {
            Workspace = new ContentWorkspace(ContentWorkspace.FindRoot(projectPath));
        }
        catch (System.Exception x)
        {
            // Workspace stays null on this path. _Process, _Input, _UnhandledKeyInput and
            // RefreshBar each check for null first, because the bar and the tools below are never
            // built.
            AddChild(DesignerTheme.Text("The Designer edits the repository's content files, so it runs from the Godot project in a checkout.\n" + x.Message, DesignerTheme.Medium, 16, null));
            return;
        }
        Workspace.Changed += OnWorkspaceChanged;

        var backdrop = new ColorRect { Color = DesignerTheme.Backdrop, MouseFilter = MouseFilterEnum.Ignore };
        backdrop.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);

        var column = new VBoxContainer();
        column.SetAnchorsPreset(LayoutPreset.FullRect);
        column.AddThemeConstantOverride("separation", 0);
        AddChild(column);
        column.AddChild(BuildTopBar());

        var body = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 0);
        column.AddChild(body);
        body.AddChild(BuildNav());

        var margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        foreach (var side in new[] { "left", "right", "top", "bottom" })
        {
            margin.AddThemeConstantOverride("margin_" + side, 14);
        }
        // The left margin is narrowed after the loop sets all four sides to 14. The tool then sits
        // 4 px from the nav panel and 14 px from the other edges.
        margin.AddThemeConstantOverride("margin_left", 4);
        body.AddChild(margin);
        _toolHost = margin;

        _issues = new DesignerIssues(this);
        column.AddChild(_issues);

        // --tool <key> opens a tool, --select <name> picks a row in it, and --demo [key] runs
        // the demo harness on a tool.
        var openKey = "racers";
        string select = null, demo = null;
        for (var n = 0; n < args.Length; n++)
        {
            switch (args[n])
            {
                case "--tool" when n + 1 < args.Length:
                    openKey = args[++n];
                    break;
                case "--select" when n + 1 < args.Length:
                    select = args[++n];
                    break;
                case "--demo":
                    // A value after --demo is taken as the tool key only if it does not start with
                    // "--", so "--demo --tool x" still demos racers.
                    demo = n + 1 < args.Length && !args[n + 1].StartsWith("--") ? args[++n] : "racers";
                    break;
            }
        }
        Open(openKey);
        // Select goes to whichever tool Open actually showed, which may be the fallback if the key
        // was unknown.
        if (select != null) _tool?.Select(select);
        if (demo != null) AddChild(new DesignerDemo(this, demo));
        RefreshBar();
    }

    private static Button Small(string text, System.Action action)
    {
        var button = new Button { Text = text, FocusMode = FocusModeEnum.None };
        button.Pressed += action;
        return button;
    }

    // The bar along the top: the name, undo and redo, the unsaved count, the toast line, and
    // discard and save.
    private Control BuildTopBar()
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", DesignerTheme.Box(DesignerTheme.Panel, 0, 14, 8));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        panel.AddChild(row);
        row.AddChild(DesignerTheme.Text("DESIGNER", DesignerTheme.Display, 22));
        row.AddChild(_undo = Small("Undo", () => { if (Workspace.Undo()) Toast($"Undid: {Workspace.RedoLabel}"); }));
        row.AddChild(_redo = Small("Redo", () => { if (Workspace.Redo()) Toast($"Redid: {Workspace.UndoLabel}"); }));
        row.AddChild(_unsaved = DesignerTheme.Text("", DesignerTheme.Semi, 14, DesignerTheme.Muted));
        _unsaved.MouseFilter = MouseFilterEnum.Pass;
        row.AddChild(_toast = DesignerTheme.Text("", DesignerTheme.Medium, 14, DesignerTheme.Soft));
        _toast.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _toast.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(_discard = Small("Discard", ConfirmDiscard));
        row.AddChild(_save = Small("Save", () => Save()));
        return panel;
    }

    private Control BuildNav()
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(196, 0) };
        panel.AddThemeStyleboxOverride("panel", DesignerTheme.Box(DesignerTheme.Backdrop, 0, 12, 14, null, 1));
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        panel.AddChild(scroll);
        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 2);
        scroll.AddChild(list);

        string group = null;
        foreach (var t in Tools)
        {
            // Headings are emitted whenever the group changes, so Tools must keep each group's
            // entries together or a heading repeats.
            if (t.Group != group)
            {
                group = t.Group;
                // The gap goes only between groups, never above the first heading.
                if (list.GetChildCount() > 0) list.AddChild(DesignerTheme.Gap(0, 10));
                list.AddChild(DesignerTheme.Heading(t.Group));
            }
            var button = new Button
            {
                Text = t.Name,
                Alignment = HorizontalAlignment.Left,
                ToggleMode = true,
                FocusMode = FocusModeEnum.None,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                TooltipText = t.Name
            };
            button.AddThemeStyleboxOverride("normal", DesignerTheme.Box(Colors.Transparent, 6, 10, 5, null, 1));
            button.AddThemeStyleboxOverride("hover", DesignerTheme.Box(DesignerTheme.Band, 6, 10, 5, null, 1));
            button.AddThemeStyleboxOverride("pressed", DesignerTheme.Box(DesignerTheme.Panel, 6, 10, 5, DesignerTheme.Accent, 1));
            button.AddThemeColorOverride("font_pressed_color", DesignerTheme.Ink);
            button.AddThemeColorOverride("font_hover_pressed_color", DesignerTheme.Ink);
            button.AddThemeFontOverride("font", DesignerTheme.Semi);
            button.Pressed += () => Open(t.Key);
            list.AddChild(button);
            _navButtons[t.Key] = button;
        }
        return panel;
    }

    /// <summary>-A problem named a file. Open the tool which edits that file and let it find the
    /// row; a file no tool here edits is named in a toast.</summary>
    public void Jump(Issue issue)
    {
        foreach (var info in Tools)
        {
            // Handles is asked of every tool, so a jump may build tools that have never been
            // shown. Open also makes each one visible for a moment; the matching tool is opened
            // again below so it ends up on show.
            if (!_built.ContainsKey(info.Key)) Open(info.Key);
            if (_built[info.Key].Handles(issue))
            {
                Open(info.Key);
                _built[info.Key].Focus(issue);
                return;
            }
        }
        Toast($"{issue.Where}: open {issue.File} to fix this; no tool here edits it.");
    }
    public event System.Action IssuesChanged;

    /// <summary>-Shows a tool, building it first if that is the first time. The old one stays
    /// built (it keeps its selection and its scroll) and is simply hidden.</summary>
    public void Open(string key)
    {
        // An unknown key, including a mistyped --tool argument, falls back to the first entry, so
        // Open always shows some tool.
        var info = Tools.FirstOrDefault(t => t.Key == key) ?? Tools[0];
        if (!_built.TryGetValue(info.Key, out var tool))
        {
            tool = info.Make();
            tool.App = this;
            tool.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            tool.SizeFlagsVertical = SizeFlags.ExpandFill;
            _built[info.Key] = tool;
            _toolHost.AddChild(tool);
        }
        foreach (var (k, t) in _built)
        {
            t.Visible = k == info.Key;
        }
        foreach (var (k, button) in _navButtons)
        {
            // SetPressedNoSignal lights the active tool's button without firing Pressed, which
            // would call Open again.
            button.SetPressedNoSignal(k == info.Key);
        }
        _tool = tool;
        tool.Shown();
    }

    // Every edit goes through here, so a bad gesture (a range that does not fit its stat, a
    // duplicate name, a character the format cannot hold) refuses in one voice instead of
    // throwing into the tool.
    public bool Try(System.Action edit)
        => Try(edit, out _);
    public bool Try(System.Action edit, out string reason)
    {
        try
        {
            edit();
            reason = null;
            return true;
        }
        catch (System.Exception x) when (x is System.ArgumentException or System.FormatException or System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
        {
            // ArgumentException appends " (Parameter 'name')" to its message. Only the text before
            // that suffix is shown, e.g. "Name taken (Parameter 'name')" becomes "Name taken".
            reason = x.Message.Split(" (Parameter", System.StringSplitOptions.None)[0];
            Toast(reason, bad: true);
            return false;
        }
    }

    public void Toast(string text, bool bad = false)
    {
        _toast.Text = text;
        _toast.AddThemeColorOverride("font_color", bad ? DesignerTheme.Bad : DesignerTheme.Soft);
        // The toast clears six seconds after the latest call; a new toast replaces the old one and
        // restarts the timer.
        _toastUntil = Time.GetTicksMsec() / 1000.0 + 6;
    }

    public IReadOnlyList<string> Save()
    {
        var stale = Workspace.ChangedOnDisk();
        if (stale.Count > 0)
        {
            // A git pull (or another tool) wrote a file the workbench has open, and saving
            // would write what was loaded over it, quietly. Say so first.
            var dialog = new ConfirmationDialog { Title = "Changed on disk" };
            dialog.DialogText = $"{string.Join(", ", stale.Select(System.IO.Path.GetFileName))} changed on disk since the Designer read {(stale.Count == 1 ? "it" : "them")} (a git pull or another tool).\nSaving writes your version over it.";
            dialog.OkButtonText = "Save mine";
            dialog.Confirmed += () =>
            {
                var names = Workspace.Save();
                Toast($"Saved {Describe(names)}.");
            };
            AddChild(dialog);
            dialog.PopupCentered();
            // Nothing has been written yet; the save happens only if the dialog is confirmed. The
            // caller gets an empty list either way.
            return System.Array.Empty<string>();
        }
        var saved = Workspace.Save();
        // An empty result means no file was dirty, and the toast says so instead of "Saved ."
        Toast(saved.Count == 0 ? "Nothing to save." : $"Saved {Describe(saved)}.");
        return saved;
    }

    private static string Describe(IReadOnlyList<string> files)
        => files.Count > 3 ? $"{files.Count} files" : string.Join(", ", files.Select(System.IO.Path.GetFileName));

    private void ConfirmDiscard()
    {
        if (!Workspace.IsDirty) return;
        var dialog = new ConfirmationDialog { Title = "Discard changes" };
        dialog.DialogText = $"Throw away the unsaved changes to {Describe(Workspace.Dirty)}?";
        dialog.OkButtonText = "Discard";
        dialog.Confirmed += () =>
        {
            Workspace.Revert();
            Toast("Discarded the unsaved changes.");
        };
        AddChild(dialog);
        dialog.PopupCentered();
    }

    private void OnWorkspaceChanged()
    {
        RefreshBar();
        foreach (var tool in _built.Values)
        {
            tool.Refresh();
        }
        // Edits arriving close together keep pushing this 0.4 s ahead, so one check runs after a
        // burst rather than one per keystroke.
        _checkAt = Time.GetTicksMsec() / 1000.0 + 0.4;
    }

    private void RefreshBar()
    {
        if (Workspace == null) return;
        _undo.Disabled = !Workspace.CanUndo;
        _redo.Disabled = !Workspace.CanRedo;
        _undo.TooltipText = Workspace.UndoLabel is { } u ? $"Undo: {u} (Ctrl+Z)" : "Nothing to undo";
        _redo.TooltipText = Workspace.RedoLabel is { } r ? $"Redo: {r} (Ctrl+Y)" : "Nothing to redo";
        var dirty = Workspace.Dirty;
        _unsaved.Text = dirty.Count == 0 ? "All saved" : $"● {dirty.Count} unsaved file{(dirty.Count == 1 ? "" : "s")}";
        _unsaved.AddThemeColorOverride("font_color", dirty.Count == 0 ? DesignerTheme.Muted : DesignerTheme.AccentInk);
        _unsaved.TooltipText = dirty.Count == 0 ? "" : string.Join("\n", dirty);
        _save.Disabled = dirty.Count == 0;
        _discard.Visible = dirty.Count > 0;
    }

    public override void _Process(double delta)
    {
        if (Workspace == null) return;
        var now = Time.GetTicksMsec() / 1000.0;
        if (_toastUntil > 0 && now > _toastUntil)
        {
            _toast.Text = "";
            _toastUntil = 0;
        }
        // While a check is running the due time stays set, so a check that falls due during it
        // starts on the first frame after it finishes.
        if (_checkAt > 0 && now >= _checkAt && !_checking)
        {
            _checkAt = 0;
            RunCheck();
        }
    }

    // Edits can land while a check is working, so the check runs off a snapshot of the
    // workspace, off the main thread. Results come back through CallDeferred on the main
    // loop. An edit while it works checks again afterwards, against the newest workspace.
    private void RunCheck()
    {
        // Nothing has changed since the last finished check, so there is nothing new to report and
        // the bar keeps its current list.
        if (_checkedVersion == Workspace.Version) return;
        _checking = true;
        // The version is read before the snapshot so the result is labelled with the state it was
        // taken from. If an edit lands after this, the numbers differ and the callback schedules
        // another check.
        var version = Workspace.Version;
        var snapshot = Workspace.Snapshot(false);
        _issues.SetChecking();
        Task.Run(() =>
        {
            IReadOnlyList<Issue> found;
            try
            {
                found = ContentCheck.Run(snapshot);
            }
            catch (System.Exception x)
            {
                // A check that throws becomes one Error issue instead of an exception on a pool
                // thread. Issues is still replaced and _checking still cleared, so checks keep
                // running.
                found = new[] { new Issue(Severity.Error, "Designer", "", "Content check", x.Message) };
            }
            // Issues, IssuesChanged and the bar are touched only on the main loop. The lambda runs
            // on a pool thread, so nothing in the tree is changed until this deferred call.
            Callable.From(() =>
            {
                _checking = false;
                _checkedVersion = version;
                Issues = found;
                IssuesChanged?.Invoke();
                // The workspace moved on while the check ran, so the result is already out of
                // date. Another check is due 0.2 s from now.
                if (Workspace.Version != version) _checkAt = Time.GetTicksMsec() / 1000.0 + 0.2;
            }).CallDeferred();
        });
    }

    // Ctrl+S has to win before a focused control (the search box) keeps it, hence _Input.
    // Text editing in the box is not affected.
    public override void _Input(InputEvent e)
    {
        // Echo is excluded, so holding Ctrl+S saves once rather than on every key repeat.
        if (Workspace == null || e is not InputEventKey { Pressed: true, Echo: false } k || !k.CtrlPressed) return;
        if (k.Keycode == Key.S)
        {
            Save();
            AcceptEvent();
        }
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        // Echo is allowed here, so holding Ctrl+Z keeps undoing.
        if (Workspace == null || e is not InputEventKey { Pressed: true } k || !k.CtrlPressed) return;
        if (k.Keycode == Key.Z && !k.ShiftPressed)
        {
            // After an undo, the step just undone is now the top of the redo stack, so RedoLabel
            // names it. The redo branch uses UndoLabel for the same reason.
            if (Workspace.Undo()) Toast($"Undid: {Workspace.RedoLabel}");
            AcceptEvent();
        }
        else if (k.Keycode == Key.Y || (k.Keycode == Key.Z && k.ShiftPressed))
        {
            if (Workspace.Redo()) Toast($"Redid: {Workspace.UndoLabel}");
            AcceptEvent();
        }
        else if (k.Keycode == Key.F)
        {
            _tool?.FocusSearch();
            AcceptEvent();
        }
    }

    // Closing the window with unsaved work in it asks first, and names what is unsaved so
    // the answer is "yes, save" or "no, lose exactly that".
    public override void _Notification(int what)
    {
        // AutoAcceptQuit is switched off in _Ready, so the window closes only through the Quit
        // calls here.
        if (what != NotificationWMCloseRequest) return;
        if (Workspace == null || !Workspace.IsDirty)
        {
            GetTree().Quit();
            return;
        }
        var dialog = new ConfirmationDialog { Title = "Unsaved changes" };
        dialog.DialogText = $"Save the changes to {Describe(Workspace.Dirty)} before closing?";
        dialog.OkButtonText = "Save and close";
        dialog.CancelButtonText = "Keep editing";
        dialog.AddButton("Close without saving", true, "discard");
        dialog.Confirmed += () =>
        {
            // Files changed on disk keep the window open: Save asks about them first.
            if (Workspace.ChangedOnDisk().Count == 0)
            {
                // This path saves without going through Save(), so no stale-file dialog appears
                // and quitting right after is fine.
                Workspace.Save();
                GetTree().Quit();
            }
            else Save();
        };
        dialog.CustomAction += action =>
        {
            // The discard button was added with the action name "discard". Its press arrives here
            // through CustomAction, not through Confirmed.
            if (action == (StringName)"discard") GetTree().Quit();
        };
        AddChild(dialog);
        dialog.PopupCentered();
    }
}
