/*
 * A designer panel that races one racer 240 times under Playtest rules and compares its finishing
 * places on a baseline content pack with those on the workspace as edited. The baseline is either
 * the saved files or the current content with the racer's imported values. SetRacer picks the
 * racer and the default baseline. Start snapshots the workspace on the main thread and hands
 * packing and racing to a background task, which reports progress into an atomic counter that
 * _Process copies to the bar each frame. The task posts Finish back to the main thread, which
 * resets the run state and, if the racer is unchanged, shows the verdict and table through
 * ShowResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Design;
using TorsaTec.Design.Racers;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

/// <summary>
/// Runs a batch of Playtest races for one racer against random rivals, once with the saved values (or
/// the imported ones) and once with the racer as the editor has it, and compares the finishing places.
/// </summary>
public partial class RacerTrial : VBoxContainer
{
    private readonly DesignerApp _app;
    private readonly RacerDetail _detail;
    private readonly OptionButton _scope;
    private readonly OptionButton _baseline;
    private readonly Button _run;
    private readonly Button _watch;
    private readonly ProgressBar _progress;
    private readonly Label _hint;
    private readonly Label _verdict;
    private readonly VBoxContainer _results;
    private readonly VBoxContainer _resultBox;

    /// <summary>
    /// Non-null from Start until Finish. Running, UpdateHint and OnRunPressed read it as the
    /// in-flight flag, so the run button switches between starting and stopping.
    /// </summary>
    private CancellationTokenSource _cancel;
    /// <summary>
    /// Written by the worker through Interlocked and read by _Process through Volatile.Read,
    /// because the two run on different threads.
    /// </summary>
    private int _done;
    private int _total;
    /// <summary>
    /// The workspace version captured when the shown result's run started. UpdateHint compares it
    /// with the current version to mark that result as stale.
    /// </summary>
    private int _trialVersion;

    /// <summary>The button that starts and stops a run.</summary>
    public Button RunButton => _run;
    /// <summary>Whether a run is in flight.</summary>
    public bool Running => _cancel != null;
    /// <summary>The result shown last, or null.</summary>
    public TrialResult Last => _last;
    /// <summary>The box holding the verdict and the result table.</summary>
    public Control ResultBox => _resultBox;
    /// <summary>The verdict line of the result shown last.</summary>
    public string Verdict { get; private set; }

    private Racer _racer;
    private bool _differsFromSaved;
    private TrialResult _last;
    /// <summary>
    /// Cache key for DiffersFromSaved: a repeat call for the same workspace version and racer key
    /// skips reloading the saved species file.
    /// </summary>
    private int _savedCheckVersion = -1;
    private string _savedCheckKey;

    public RacerTrial(DesignerApp app, RacerDetail detail)
    {
        _app = app;
        _detail = detail;
        AddThemeConstantOverride("separation", 8);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);
        // Item 0 is every course; item n is DistanceClass n - 1, as Start reads it.
        _scope = new OptionButton { FocusMode = FocusModeEnum.None };
        _scope.AddItem("All courses");
        foreach (var d in Enum.GetValues<DistanceClass>()) _scope.AddItem(d.ToString());
        _scope.ItemSelected += OnOptionSelected;
        row.AddChild(_scope);
        // The items follow Baseline's order.
        _baseline = new OptionButton { FocusMode = FocusModeEnum.None };
        _baseline.AddItem("Against the saved files");
        _baseline.AddItem("Against the imported values");
        _baseline.ItemSelected += OnOptionSelected;
        row.AddChild(_baseline);
        _run = new Button { Text = "Run 240 races", FocusMode = FocusModeEnum.None };
        _run.Pressed += OnRunPressed;
        row.AddChild(_run);
        (_progress, _hint, _resultBox, _verdict, _results) = DesignerTheme.ResultArea(this);
        _watch = new Button { Text = "Watch a race", FocusMode = FocusModeEnum.None, Visible = false };
        _watch.Pressed += Watch;
        _resultBox.AddChild(_watch);
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this does not post to a synchronization context. The callback runs
    /// on whichever thread reports, which is why it only stores the count atomically.
    /// </summary>
    private sealed class Progress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }

    public void SetRacer(Racer racer)
    {
        // A first racer (null _racer) counts as a change, which clears any previous results.
        var changed = _racer?.Key != racer.Key;
        _racer = racer;
        // Recomputed on every call, even for the same racer, since the workspace may have changed;
        // the version cache keeps this cheap.
        _differsFromSaved = DiffersFromSaved(racer);
        if (changed)
        {
            _last = null;
            _resultBox.Visible = false;
            foreach (var child in _results.GetChildren(false)) child.QueueFree();
            // Default to the baseline that has a difference.
            _baseline.Selected = !_differsFromSaved && racer.Override is { IsEmpty: false } ? 1 : 0;
        }

        UpdateHint();
    }

    /// <summary>Whether the racer's species row on disk differs from the snapshot the dock was built
    /// from: the saved baseline only offers itself when there is a saved change to race.</summary>
    private bool DiffersFromSaved(Racer racer)
    {
        // A clean species file cannot hold a saved change, so loading is skipped.
        if (!_app.Workspace.Dirty.Contains("game/content/pokemon/species.json")) return false;
        // A cache hit returns the field that SetRacer stored after the last full check.
        if (_savedCheckVersion == _app.Workspace.Version && _savedCheckKey == racer.Key) return _differsFromSaved;
        _savedCheckVersion = _app.Workspace.Version;
        _savedCheckKey = racer.Key;
        try
        {
            // Every RacerField is compared with the saved copy; a racer missing from the saved
            // file counts as different.
            var saved = RacerBook.Load(_app.Workspace.Snapshot(saved: true)).Get(racer.Key);
            return saved == null || Enum.GetValues<RacerField>()
                .Any(field => saved.Value(field) != racer.Value(field));
        }
        catch (Exception)
        {
            // Saved content that cannot be loaded counts as a difference, so the run stays
            // available.
            return true;
        }
    }

    /// <summary>What the chosen baseline makes the racer, against what it is now.</summary>
    private bool HasDifference => _baseline.Selected == 0
        ? _differsFromSaved
        : Enum.GetValues<RacerField>().Any(f => _racer.Value(f) != _racer.ImportedValue(f));


    /// <summary>
    /// Sets the run button and hint from the racer, the chosen baseline and whether the shown
    /// result is stale.
    /// </summary>
    private void UpdateHint()
    {
        // Skipped during a run so the "Racing…" hint and the Stop button are not overwritten.
        if (_racer == null || _cancel != null) return;
        _run.Disabled = !HasDifference;
        // True when the workspace was edited after the shown result's run began.
        var changed = _last != null && _app.Workspace.Version != _trialVersion;
        _hint.Visible = _last == null || changed;
        _hint.Text = (changed ? "The content changed since these races. " : "")
            + (HasDifference
                ? $"{_racer.Species.Name} against 11 random rivals per race, Playtest rules, on the "
                    + (_baseline.Selected == 0 ? "saved files" : "imported values") + " and on your version."
                : _baseline.Selected == 0
                    ? $"No unsaved change to {_racer.Species.Name} yet. Change a grade or stat, or compare " +
                      "with the imported values."
                    : $"{_racer.Species.Name} is as imported. Change a grade or stat first.");
    }

    public void Cancel() => _cancel?.Cancel();

    private void OnOptionSelected(long index) => UpdateHint();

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
        if (_racer == null || !HasDifference) return;
        var racer = _racer;
        // This cast relies on the dropdown items following the Baseline enum order.
        var baseline = (Baseline)_baseline.Selected;
        var scope = _scope.Selected;
        // Snapshots are taken here on the main thread, so the worker races fixed content and later
        // edits cannot leak into the run.
        var now = _app.Workspace.Snapshot(saved: false);
        var saved = baseline == Baseline.Saved ? _app.Workspace.Snapshot(saved: true) : null;
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        _done = 0;
        _total = 240;
        _progress.Value = 0;
        _progress.MaxValue = _total;
        _progress.Visible = true;
        _hint.Visible = true;
        // Captured now, so the result is compared against the content it actually raced.
        var version = _app.Workspace.Version;
        _run.Text = "Stop";
        _hint.Text = $"Racing {racer.Species.Name}…";
        var reporter = new Progress(n => Interlocked.Exchange(ref _done, n));
        Task.Run(() =>
        {
            TrialResult result = null;
            string error = null;
            try
            {
                var has = WorkspaceContent.Pack(now, regionCourses: true);
                // For the imported baseline, the current pack is reused with only this racer's
                // imported values swapped in, so the racer is the sole difference.
                var hadBefore = saved != null
                    ? WorkspaceContent.Pack(saved, regionCourses: true)
                    : WorkspaceContent.WithRacer(has, racer.Imported);
                // Scope 0 keeps every course; for example, scope 2 keeps the courses whose
                // DistanceClass converts to 1.
                var courses = has.Courses
                    .Where(c => scope == 0 || (int)c.DistanceClass == scope - 1)
                    .Select(c => c.Key).ToList();
                result = Trial.Racer(
                    hadBefore, has, racer.Key, 240, RaceRules.Playtest, courses, reporter, token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { error = ContentCheck.Plain(ex); }
            // CallDeferred runs Finish on the main thread, since the worker must not touch UI
            // nodes.
            Callable.From(() => Finish(racer, result, error, version)).CallDeferred();
        });
    }

    public override void _Process(double delta)
    {
        if (_cancel != null) _progress.Value = Volatile.Read(ref _done);
    }

    private void Finish(Racer racer, TrialResult result, string error, int version)
    {
        // The screen was rebuilt under the runner (a reload, an import, the mode changing): the
        // runner this belongs to is gone, and pulling the progress bar out of a dead window is what
        // takes the whole dock down with it.
        if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion()) return;
        // Cleared first, so the UpdateHint call below no longer treats the run as in flight.
        _cancel = null;
        _progress.Visible = false;
        _run.Text = "Run 240 races";
        // Restores the button and hint before the early returns for an error or a stop.
        UpdateHint();
        if (error != null) { _hint.Text = "The races couldn't run: " + error; _hint.Visible = true; return; }
        if (result == null) { _hint.Text = "Stopped."; _hint.Visible = true; return; }
        // If the user switched racers during the run, the result is discarded and the new racer's
        // view stays as it is.
        if (racer.Key != _racer?.Key) return;
        _last = result;
        _trialVersion = version;
        ShowResult(racer, result);
        // Called again now that _last and _trialVersion are set, which hides the hint unless the
        // content changed mid-run.
        UpdateHint();
    }

    private void ShowResult(Racer racer, TrialResult t)
    {
        foreach (var child in _results.GetChildren(false)) child.QueueFree();
        var name = racer.Species.Name;
        // A negative change means a lower place number, that is better: -1.3 reads "1.3 places
        // higher".
        var move = t.PlaceChange;
        _resultBox.Visible = true;

        if (t.Clear)
        {
            var better = move < 0;
            // The plural starts at 1.05, so 1.04 reads "1.0 place" and 1.2 reads "1.2 places".
            _verdict.Text = $"{name} finishes {Math.Abs(move):0.0} place{(Math.Abs(move) >= 1.05 ? "s" : "")} " +
                            $"{(better ? "higher" : "lower")} on average with your version.";
            _verdict.AddThemeColorOverride("font_color", better ? DesignerTheme.Good : DesignerTheme.Bad);
        }
        else
        {
            // Negated so a gain shows as positive, for example move -0.4 gives "+0.4". The band
            // shown is twice the reported error.
            _verdict.Text = $"No clear change: {-move:+0.0;-0.0} places, inside the noise of {t.Before.Races} races " +
                            $"(±{2 * t.PlaceChangeError:0.0}).";
            _verdict.AddThemeColorOverride("font_color", DesignerTheme.Soft);
        }

        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 22);
        grid.AddThemeConstantOverride("v_separation", 2);
        Row("", "BEFORE", "YOUR VERSION", head: true);
        Row("Average place", $"{t.Before.AveragePlace:0.0}", $"{t.After.AveragePlace:0.0}");
        Row("Wins", $"{t.Before.WinRate:0%}", $"{t.After.WinRate:0%}");
        Row("Top 3", $"{t.Before.Top3Rate:0%}", $"{t.After.Top3Rate:0%}");
        // One row per distance in key order, each labelled with that distance's race count.
        foreach (var (distance, (b, aft)) in t.ByDistance.OrderBy(kv => kv.Key))
            Row($"{distance} ({b.Races})", $"{b.AveragePlace:0.0}", $"{aft.AveragePlace:0.0}");

        // The race behind the verdict, opened on it: the biggest swing is the one worth seeing.
        _results.AddChild(grid);
        // Picks the race whose place improved most (Before minus After), breaking ties by the
        // lowest seed.
        var example = t.Races.OrderByDescending(r => r.Before - r.After).ThenBy(r => r.Seed).First();
        // Hidden in exported builds, where the template feature is present.
        _watch.Visible = !OS.HasFeature("template");
        Verdict = _verdict.Text;
        _watch.Text = example.Before == example.After
            ? "Watch a race"
            : $"Watch its biggest change ({Ordinal(example.Before)} to {Ordinal(example.After)})";
        // Course and seed are stored on the button as strings, and Watch reads them back as
        // command-line arguments.
        _watch.SetMeta("course", example.Course);
        _watch.SetMeta("seed", example.Seed.ToString());
        _watch.TooltipText = $"Opens the race view on {example.Course}, seed {example.Seed}, following {name}. " +
                             "It reads the saved files, so save first to watch your version.";

        void Row(string label, string before, string after, bool head = false)
        {
            var font = head ? DesignerTheme.Bold : DesignerTheme.Semi;
            var color = head ? DesignerTheme.Muted : DesignerTheme.Ink;
            grid.AddChild(DesignerTheme.Text(label, font, head ? 12 : 15, head ? color : DesignerTheme.Soft));
            grid.AddChild(DesignerTheme.Text(before, font, head ? 12 : 15, color));
            grid.AddChild(DesignerTheme.Text(after, font, head ? 12 : 15,
                head ? color : DesignerTheme.AccentInk));
        }
    }

    private static string Ordinal(int n)
    {
        // The 11–13 check comes first: 112 gives "112th", while 22 gives "22nd" and 3 gives "3rd".
        var suffix = n % 100 is 11 or 12 or 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return n + suffix;
    }

    /// <summary>Opens the race view in a new instance of the game on the shown race's course and seed,
    /// following this racer under Playtest rules. It reads the saved files.</summary>
    private void Watch()
    {
        if (_racer == null || !_watch.HasMeta("course")) return;
        // Only warns and still launches, since the new process reads the saved files rather than
        // the editor's state.
        if (_app.Workspace.IsDirty)
            _app.Toast("The race view reads the saved files: save to watch your version.", bad: false);
        // The arguments after "--" are user arguments for the race scene; the racer is both placed
        // in the field and followed.
        var args = new List<string>
        {
            "--path", ProjectSettings.GlobalizePath("res://"),
            "res://scenes/Race.tscn", "--",
            "--course", _watch.GetMeta("course").AsString(),
            "--seed", _watch.GetMeta("seed").AsString(),
            "--field", _racer.Key,
            "--follow", _racer.Key,
            "--playtest",
        };
        // A negative process id means the launch failed.
        if (OS.CreateProcess(OS.GetExecutablePath(), args.ToArray()) < 0)
            _app.Toast("Couldn't open the race view.", bad: true);
    }

    /// <summary>
    /// The members follow the _baseline dropdown items, index for index.
    /// </summary>
    private enum Baseline { Saved, Imported }
}
