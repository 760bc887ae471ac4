/*
 * Races one rule entry on both the saved content and the workspace's content in a background task,
 * then shows how often it goes off and how its users place on each side. SetEntry picks the entry
 * and works out whether it has unsaved changes. The run button either starts a trial or cancels
 * the one running. Start captures everything the worker needs on the main thread, and the worker
 * writes its progress into _done, which _Process copies to the bar. Finish is deferred back to the
 * main thread, where it clears the running state and shows the result only if the same entry is
 * still selected.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Design;
using TorsaTec.Design.Rules;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

/// Runs one rule entry (<see cref="SetEntry"/>) through a batch of races,
/// on one distance class or on all of them. The same races run first on the
/// saved files, then on the workspace's version. The panel then shows how
/// often the entry goes off and how the racers using it place.
public partial class RuleTrial : VBoxContainer
{
    private readonly DesignerApp _app;
    private readonly RulesTool _tool;
    private readonly OptionButton _scope;
    private readonly Button _run;
    private readonly ProgressBar _progress;
    private readonly Label _hint;
    private readonly Label _verdict;
    private readonly VBoxContainer _results;
    private readonly VBoxContainer _resultBox;
    /// <summary>
    /// A non-null _cancel means a trial is running. Running, OnRunPressed, UpdateHint and _Process
    /// all read it that way, and only Finish sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Number of races done so far. The worker writes it with Interlocked.Exchange and _Process
    /// reads it with Volatile.Read.
    /// </summary>
    private int _done;

    private RuleSet? _set;
    private RuleEntry? _entry;
    /// <summary>
    /// Cached result of Differs, refreshed on every SetEntry, which decides which hint text
    /// UpdateHint shows.
    /// </summary>
    private bool _differs;
    private const string RulesName = "Playtest rules";

    public Button RunButton => _run;

    public bool Running => _cancel != null;

    /// The last finished result for the current entry.
    public EntryTrialResult? Last { get; private set; }

    public Control ResultBox => _resultBox;

    public string Verdict { get; private set; } = "";

    /// <summary>
    /// Workspace version at the Start of the run whose result is now in Last.
    /// </summary>
    private int _trialVersion;

    public RuleTrial(DesignerApp app, RulesTool tool)
    {
        _app = app;
        _tool = tool;
        AddThemeConstantOverride("separation", 8);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);
        // Item 0 is every course; item n is DistanceClass n - 1, as Start reads it.
        _scope = new OptionButton { FocusMode = Control.FocusModeEnum.None };
        _scope.AddItem("All distances");
        foreach (var d in Enum.GetValues<DistanceClass>()) _scope.AddItem(d.ToString());
        row.AddChild(_scope);
        _run = new Button { Text = $"Run {240} races", FocusMode = Control.FocusModeEnum.None };
        _run.Pressed += OnRunPressed;
        row.AddChild(_run);
        (_progress, _hint, _resultBox, _verdict, _results) = DesignerTheme.ResultArea(this);
    }

    /// Point the panel at an entry. When the rule set and entry stay the
    /// same, the last result is kept; otherwise a running trial is stopped
    /// and the result is hidden.
    public void SetEntry(RuleSet set, RuleEntry entry)
    {
        // The set is compared by reference and the entry only by Key, so re-picking the same entry
        // after editing its values keeps the last result.
        var same = _set == set && _entry?.Key == entry.Key;
        _set = set;
        _entry = entry;
        if (!same)
        {
            // This only signals the token; _cancel stays set until the deferred Finish runs.
            // Finish then shows the stop or error message, or drops a result that belongs to the
            // old entry.
            Cancel();
            Last = null;
            _resultBox.Visible = false;
        }
        _differs = Differs(set, entry);
        UpdateHint();
    }

    /// True when the entry's file has unsaved changes and the saved entry
    /// is missing or has other values, or when the saved files don't load.
    /// False when the entry's file has no unsaved change.
    private bool Differs(RuleSet set, RuleEntry entry)
    {
        // A file with no unsaved change is equal on both sides, so the saved snapshot isn't loaded
        // at all.
        if (!_app.Workspace.Dirty.Contains(set.File)) return false;
        try
        {
            var saved = set.Find(_app.Workspace.Snapshot(saved: true), entry.Key);
            return saved == null || !JsonNode.DeepEquals(saved.Values, entry.Values);
        }
        catch (FormatException)
        {
            return true;
        }
    }

    /// "Who the simulation checks", for the hint.
    private string Who => _set?.Key switch
    {
        "skills" => "One racer per race holds it (and no other skill)",
        "items" => "One racer per race holds it",
        "signatures" => "A racer from its line runs in each race",
        _ => "The fields the races draw",
    };

    private void UpdateHint()
    {
        // While a trial runs the hint is left alone, because Start and Finish set its text.
        if (_entry == null || _cancel != null) return;
        // The workspace version the shown result's run started on is kept, so any edit made since
        // then marks the shown result as stale.
        var had = Last != null && _app.Workspace.Version != _trialVersion;
        // For example, Last came from a run started at version 5 and the workspace is now at 7, so
        // had is true and the hint reappears with the stale prefix.
        _hint.Visible = Last == null || had;
        _hint.Text = (had ? "The content changed since these races. " : "")
            + (_differs
                ? $"{Who}; against 11 random rivals, Playtest rules, on the saved files and on your version."
                : $"No unsaved change to {_entry.Name} yet, so both sides race the same: it shows how often it goes off now. Change a field to compare.");
    }

    public void Cancel() => _cancel?.Cancel();

    private void OnRunPressed()
    {
        if (_cancel != null)
        {
            Cancel();
            return;
        }
        Start();
    }

    private void Start()
    {
        if (_entry == null || _set == null) return;
        var set = _set;
        var entry = _entry;
        var scope = _scope.Selected;
        // The snapshots, scope, plan and version are captured here on the main thread. The task
        // uses these locals rather than the fields, which SetEntry may change during the run.
        var now = _app.Workspace.Snapshot();
        var saved = _app.Workspace.Snapshot(saved: true);
        var plan = RuleSets.TrialPlan(set, entry);
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        _done = 0;
        _progress.Value = 0;
        _progress.MaxValue = 240;
        _progress.Visible = true;
        _hint.Visible = true;
        // Passed on to Finish so that staleness is measured from the content that was raced, not
        // from the content when the run ended.
        var version = _app.Workspace.Version;
        _run.Text = "Stop";
        _hint.Text = $"Racing {entry.Name}…";
        // The worker thread writes reports straight into _done; the bar itself is only updated in
        // _Process.
        var progress = new Progress(n => System.Threading.Interlocked.Exchange(ref _done, n));
        Task.Run(() =>
        {
            EntryTrialResult? result = null;
            string? error = null;
            try
            {
                var pack = WorkspaceContent.Pack(now, regionCourses: true);
                var baseline = WorkspaceContent.Pack(saved, regionCourses: true);
                // Courses come from the workspace pack and are used for both sides. Scope 0 keeps
                // every course, while scope 2 keeps courses whose DistanceClass is 1, because of
                // the "All distances" item at index 0.
                var courses = pack.Courses
                    .Where(c => scope == 0 || (int)c.DistanceClass == scope - 1)
                    .Select(c => c.Key)
                    .ToList();
                result = Trial.Entry(baseline, pack, plan, 240, courses, progress, token);
            }
            catch (OperationCanceledException) { }
            catch (System.Exception e)
            {
                error = ContentCheck.Plain(e);
            }
            // CallDeferred runs Finish on the main thread, where the controls can be touched.
            Callable.From(() => Finish(set, entry, result, error, version)).CallDeferred();
        });
    }

    public override void _Process(double delta)
    {
        if (_cancel != null) _progress.Value = System.Threading.Volatile.Read(ref _done);
    }

    private void Finish(RuleSet set, RuleEntry entry, EntryTrialResult? result, string? error, int version)
    {
        // The panel may have been freed or queued for deletion while the task was running.
        if (!IsInstanceValid(this) || IsQueuedForDeletion()) return;
        _cancel = null;
        _progress.Visible = false;
        _run.Text = $"Run {240} races";
        // Called after _cancel is cleared, because UpdateHint returns early while a trial runs.
        UpdateHint();
        if (error != null)
        {
            _hint.Visible = true;
            _hint.Text = "The races couldn't run: " + error;
            return;
        }
        if (result == null)
        {
            _hint.Visible = true;
            _hint.Text = "Stopped.";
            return;
        }
        // Error and stop messages show whatever the selection is now; only a finished result is
        // dropped when a different entry has been picked.
        if (set != _set || entry.Key != _entry?.Key) return; // Re-picked meanwhile.
        Last = result;
        _trialVersion = version;
        ShowResult(entry, result);
        UpdateHint();
    }

    private void ShowResult(RuleEntry entry, EntryTrialResult t)
    {
        foreach (var child in _results.GetChildren()) child.QueueFree();
        _resultBox.Visible = true;
        // These are fractions of races. For example, 60 of 240 gives 0.25, which is shown as 25%.
        var before = (double)t.FiredBefore / t.Races;
        var after = (double)t.FiredAfter / t.Races;
        var who = t.Held ? "its holder" : "the racers who used it";
        // When the difference is under 0.005, the earlier figure is left out of the sentence.
        var firedLine = System.Math.Abs(after - before) < 0.005
            ? $"It goes off in {after:0%} of races"
            : $"It goes off in {after:0%} of races (was {before:0%})";
        // Only the size of the change is used here. The sign picks "higher" or "lower" in Changed:
        // a negative PlaceChange means a better place.
        var change = System.Math.Abs(t.PlaceChange);
        string placeLine;
        if (t.Before.Races == 0)
        {
            placeLine = "nobody used it, so there are no places to compare.";
        }
        else if (t.Clear)
        {
            placeLine = $"{who} finish{(t.Held ? "es" : "")} {Changed(change)} on average.";
        }
        else
        {
            placeLine = change < 0.005
                ? $"{who}'s places don't change ({t.After.AveragePlace:0.0} on average)."
                : $"no clear change in {who}'s places ({Changed(change)}, inside the noise of ±{2 * t.PlaceChangeError:0.0#}).";
        }
        _verdict.Text = $"{firedLine}; {placeLine}";
        // Colour is used only for a clear change: Good when places improve (negative change), Bad
        // when they get worse, and Ink otherwise.
        _verdict.AddThemeColorOverride("font_color", t.Clear
            ? (t.PlaceChange < 0 ? DesignerTheme.Good : DesignerTheme.Bad)
            : DesignerTheme.Ink);
        Verdict = _verdict.Text;
        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 22);
        grid.AddThemeConstantOverride("v_separation", 2);
        Row("", "SAVED", "YOUR VERSION", head: true);
        Row("Races it went off in", $"{before:0%}", $"{after:0%}");
        Row("Times it went off, all racers",
            $"{(double)t.UsesBefore / t.Races:0.00} a race", $"{(double)t.UsesAfter / t.Races:0.00} a race");
        if (t.Before.Races > 0)
        {
            Row(t.Held ? "Holder's average place" : "Users' average place", $"{t.Before.AveragePlace:0.0}", $"{t.After.AveragePlace:0.0}");
            Row(t.Held ? "Holder's wins" : "Users' wins", $"{t.Before.WinRate:0%}", $"{t.After.WinRate:0%}");
            Row("Top 3", $"{t.Before.Top3Rate:0%}", $"{t.After.Top3Rate:0%}");
        }
        _results.AddChild(grid);

        // The word is singular "place" only when n is within 0.005 of 1. For example, a
        // PlaceChange of -1.2 gives "1.2 places higher".
        string Changed(double n) => $"{n:0.0#} place{(n < 1.005 && n >= 0.995 ? "" : "s")} {(t.PlaceChange < 0 ? "higher" : "lower")}";

        // Each call adds three cells, which fills exactly one row of the three-column grid.
        void Row(string label, string before, string after, bool head = false)
        {
            var font = head ? DesignerTheme.Bold : DesignerTheme.Semi;
            var color = head ? DesignerTheme.Muted : DesignerTheme.Ink;
            grid.AddChild(DesignerTheme.Text(label, font, head ? 12 : 15, head ? color : DesignerTheme.Soft));
            grid.AddChild(DesignerTheme.Text(before, font, head ? 12 : 15, color));
            grid.AddChild(DesignerTheme.Text(after, font, head ? 12 : 15, head ? color : DesignerTheme.AccentInk));
        }
    }

    /// <summary>
    /// A minimal IProgress that calls the delegate directly on the reporting thread, unlike
    /// Progress&lt;T&gt;, which posts to a captured context.
    /// </summary>
    private sealed class Progress : System.IProgress<int>
    {
        private readonly System.Action<int> _report;
        public Progress(System.Action<int> report) => _report = report;
        public void Report(int value) => _report(value);
    }
}
