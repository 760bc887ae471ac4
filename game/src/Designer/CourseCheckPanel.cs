/*
 * A Godot panel that races the selected course through TrackCheck and shows the outcome. Start
 * takes workspace snapshots on the main thread, runs one or two checks on worker tasks, and counts
 * their progress ticks into _done. _Process copies that count to the bar each frame. When the work
 * ends, Finish is deferred back to the main thread, clears _cancel and calls Show, which builds
 * the verdict, the miss list and a comparison grid. _cancel doubles as the running flag, and the
 * two version fields decide whether a shown result is stale.
 */
namespace TorsaTec.Game.Designer;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Design;
using TorsaTec.Design.Courses;
using TorsaTec.Sim;

/// <summary>
/// Races a course many times on the saved files and on your version (same fields, same seeds) and
/// shows whether it's within its bands, and by how much this version differs from the saved version.
/// It runs on a worker thread and says so; the button turns into a stop.
/// </summary>
public partial class CourseCheckPanel : VBoxContainer
{
    /// <summary>
    /// Indexed by _races.Selected, so the item order in the OptionButton must match this array.
    /// </summary>
    private static readonly int[] RaceCounts = [60, 120, 240];

    private readonly DesignerApp _app;
    private readonly OptionButton _races;
    private readonly Button _run;
    private readonly Button _watch;
    private readonly ProgressBar _progress;
    private readonly Label _hint;
    private readonly Label _verdict;
    private readonly VBoxContainer _results;
    private readonly VBoxContainer _resultBox;

    /// <summary>
    /// Non-null exactly while a check runs: it is set in Start and cleared in Finish, and Running,
    /// Toggle, UpdateHint and _Process all read it.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Worker threads increment _done through Interlocked, and _Process reads it with Volatile.
    /// _total is the number of ticks the bar expects.
    /// </summary>
    private int _done, _total;
    private TrackInfo? _track;

    public Button RunButton => _run;
    public OptionButton RaceCount => _races;
    public bool Running => _cancel is not null;
    public Control ResultBox => _resultBox;

    public string Verdict => _verdict.Text;
    /// <summary>
    /// Replaced by Show with the misses of the newest result; it starts as an empty list.
    /// </summary>
    public IReadOnlyList<string> Misses { get; private set; } = new List<string>();

    /// <summary>Which content version the shown result is for.</summary>
    private int _checkedVersion = -1;

    /// <summary>Which content version the running check started on.</summary>
    private int _startedVersion = -1;

    public CourseCheckPanel(DesignerApp app)
    {
        _app = app;
        AddThemeConstantOverride("separation", 8);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);
        _races = new OptionButton { FocusMode = FocusModeEnum.None, TooltipText = "How many races of each kind" };
        foreach (int n in RaceCounts)
        {
            _races.AddItem($"{n} races");
        }
        // Index 1 makes 120 races the default.
        _races.Select(1);
        _races.ItemSelected += _ => UpdateHint();
        row.AddChild(_races);
        _run = new Button { Text = "Run the track check", FocusMode = FocusModeEnum.None };
        _run.Pressed += Toggle;
        row.AddChild(_run);
        _watch = new Button { Text = "Watch a race", FocusMode = FocusModeEnum.None };
        _watch.Pressed += Watch;
        row.AddChild(_watch);
        (_progress, _hint, _resultBox, _verdict, _results) = DesignerTheme.ResultArea(this);
    }

    public void SetCourse(TrackInfo t)
    {
        // For the same course only the TrackInfo and the hint are refreshed, so a shown result
        // survives. For a new course a running check is cancelled, and its Finish then shows
        // "Stopped." or drops the result because the key no longer matches.
        if (_track?.Course.Key != t.Course.Key)
        {
            // A different course: an old result doesn't stand, and the Watch button targets another.
            _cancel?.Cancel();
            _resultBox.Visible = false;
            foreach (Node c in _results.GetChildren(false))
            {
                c.QueueFree();
            }
            _checkedVersion = -1;
        }

        _track = t;
        // Exported builds have the "template" feature, so the Watch button only shows when running
        // from the editor build.
        _watch.Visible = !OS.HasFeature("template");
        _watch.TooltipText =
            $"Opens the race view on {t.Course.Name} in its own window (Playtest rules). " +
            "It reads the saved files, so save first to watch your version.";
        UpdateHint();
    }

    /// <summary>
    /// True only when the workspace is dirty and both the saved and current JSON exist and differ.
    /// A course that only exists in the current version counts as not unsaved, so it gets a single
    /// run.
    /// </summary>
    private bool Unsaved(string key)
    {
        if (!_app.Workspace.IsDirty)
        {
            return false;
        }
        string? saved = Saved(key);
        string? now = CourseBook.Find(_app.Workspace, key)?.Json;
        return saved is not null && now is not null && saved != now;
    }

    /// <summary>
    /// A snapshot that throws is treated as "no saved version" rather than an error.
    /// </summary>
    private string? Saved(string key)
    {
        try
        {
            return CourseBook.Find(_app.Workspace.Snapshot(saved: true), key)?.Json;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Explains what the button will do, before it does it.</summary>
    private void UpdateHint()
    {
        // While a check runs the hint carries "Racing…", so it is left untouched.
        if (_track is null || _cancel is not null)
        {
            return;
        }
        // Stale means a result is shown but the workspace version has moved on since that check
        // started.
        bool stale = _resultBox.Visible && _checkedVersion != _app.Workspace.Version;
        _hint.Visible = !_resultBox.Visible || stale;
        string scope = $"{RaceCounts[_races.Selected]} random fields and {RaceCounts[_races.Selected]} cup fields " +
            "of the racers that suit it, Playtest rules";
        _hint.Text = (stale ? "The content changed since this check. " : "") +
            (Unsaved(_track.Course.Key)
                ? "Races the saved course and your version on the same seeds: " + scope + "."
                : $"Races it {scope}, as `tracks check` does.");
    }

    /// <summary>Runs the check, or stops the one that is running.</summary>
    private void Toggle()
    {
        if (_cancel is not null)
        {
            _cancel.Cancel();
            return;
        }
        Start();
    }

    private void Start()
    {
        if (_track is null)
        {
            return;
        }
        string key = _track.Course.Key;
        int races = RaceCounts[_races.Selected];
        // Every report bumps the shared counter by one, whatever value TrackCheck passes.
        Progress progress = new(() => Interlocked.Increment(ref _done));
        // Both snapshots are taken here, before the task starts, so the worker never reads
        // _app.Workspace itself.
        ContentWorkspace now = _app.Workspace.Snapshot(saved: false);
        ContentWorkspace? saved = Unsaved(key) ? _app.Workspace.Snapshot(saved: true) : null;
        _cancel = new CancellationTokenSource();
        CancellationToken token = _cancel.Token;
        _done = 0;
        // Each run covers random and cup fields. For example, 120 races gives 240 ticks, doubled
        // to 480 when a saved version is also raced.
        _total = races * 2 * (saved is null ? 1 : 2);
        _progress.MaxValue = _total;
        _progress.Value = 0;
        _progress.Visible = true;
        _hint.Visible = true;
        _hint.Text = $"Racing {_track.Course.Name}…";
        _run.Text = "Stop";
        // Recorded at start so that edits made during the run leave the result marked stale.
        _startedVersion = _app.Workspace.Version;

        // Straight CPU work: keep it off the main thread or the window would sit dead for the duration.
        Task.Run(() =>
        {
            CourseReport? before = null, after = null;
            string? error = null;
            try
            {
                // Shared by both runs. A course missing from a snapshot throws here and ends up as
                // the shown error.
                CourseReport Race(ContentWorkspace ws)
                {
                    TrackInfo track = CourseBook.Find(ws, key)
                        ?? throw new InvalidOperationException($"There is no course '{key}'.");
                    return TrackCheck.Run(WorkspaceContent.Pack(ws, regionCourses: true), track,
                        TrackPlan.Catalog(ws), RaceRules.Playtest, races,
                        TrackCheck.LeaderTarget(ws), null, progress, token);
                }

                // Your version runs on its own task while this one races the saved course; both tick
                // the same progress counter, so the bar runs to the whole thing whether there are one
                // or two runs.
                Task<CourseReport> current = Task.Run(() => Race(now), token);
                // The saved course is raced on this worker while the current version runs on its
                // own task, so the two overlap.
                if (saved is not null)
                {
                    before = Race(saved);
                }
                // GetResult rethrows the task's own exception, not an AggregateException. A task
                // cancelled before it started throws TaskCanceledException, which the first catch
                // handles.
                after = current.GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
            }
            catch (AggregateException e) when (e.InnerExceptions.All(x => x is OperationCanceledException))
            {
            }
            catch (Exception e)
            {
                error = ContentCheck.Plain(e);
            }
            // Every outcome reaches Finish through CallDeferred, so UI nodes are only touched on
            // the main thread.
            Callable.From(() => Finish(key, before, after, error)).CallDeferred();
        });
    }

    public override void _Process(double delta)
    {
        if (_cancel is not null)
        {
            // Only polled while a check runs; the bar is hidden otherwise.
            _progress.Value = Volatile.Read(ref _done);
        }
    }

    private void Finish(string key, CourseReport? before, CourseReport? after, string? error)
    {
        // The panel can be freed while the worker is still running.
        if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion())
        {
            return;
        }
        // Cleared before UpdateHint, which returns early while _cancel is set.
        _cancel = null;
        _progress.Visible = false;
        _run.Text = "Run the track check";
        UpdateHint();
        if (error is not null)
        {
            _hint.Visible = true;
            _hint.Text = "The check couldn't run: " + error;
            return;
        }
        // No error and no result means the run was cancelled.
        if (after is null)
        {
            _hint.Visible = true;
            _hint.Text = "Stopped.";
            return;
        }
        // The course changed during the run; SetCourse has already cleared the old results.
        if (_track?.Course.Key != key)
        {
            return;
        }
        // Uses the start version, so edits made mid-run still show as stale.
        _checkedVersion = _startedVersion;
        Show(before, after);
        UpdateHint();
    }

    private void Show(CourseReport? before, CourseReport after)
    {
        foreach (Node c in _results.GetChildren(false))
        {
            c.QueueFree();
        }
        _resultBox.Visible = true;
        // For example, two misses now and none saved give "2 misses (the saved course: 0).".
        List<string> misses = MissesOf(after);
        Misses = misses;
        _verdict.Text = misses.Count > 0
            ? $"{misses.Count} miss{(misses.Count == 1 ? "" : "es")}{(before is null ? "" : $" (the saved course: {MissesOf(before).Count})")}."
            : $"Within its bands{(before is not null && MissesOf(before).Count > 0 ? ", which the saved course isn't" : "")}: "
                + $"{after.Track.Distance.ToString().ToLowerInvariant()}, {after.Type.ToString().ToLowerInvariant()}.";
        _verdict.AddThemeColorOverride("font_color", misses.Count == 0 ? DesignerTheme.Good : DesignerTheme.Bad);
        foreach (string m in misses)
        {
            _results.AddChild(DesignerTheme.Wrap("✗ " + m, DesignerTheme.Semi, 14, DesignerTheme.Bad));
        }
        // Label column plus either one value column, or saved and your-version columns.
        GridContainer grid = new() { Columns = before is null ? 2 : 3 };
        grid.AddThemeConstantOverride("h_separation", 18);
        grid.AddThemeConstantOverride("v_separation", 3);
        // Each call adds exactly one cell per column, which keeps the grid aligned. With head set,
        // header texts are used and value is not called.
        void Row(string label, Func<CourseReport, string> value, bool head = false)
        {
            Font f = head ? DesignerTheme.Bold : DesignerTheme.Semi;
            grid.AddChild(DesignerTheme.Text(label, f, head ? 12 : 14, head ? DesignerTheme.Muted : DesignerTheme.Soft));
            if (before is not null)
            {
                grid.AddChild(DesignerTheme.Text(head ? "SAVED" : value(before), f, head ? 12 : 14, head ? DesignerTheme.Muted : DesignerTheme.Ink));
            }
            // Without a saved column the header above the single value column stays blank.
            grid.AddChild(DesignerTheme.Text(head ? before is null ? "" : "YOUR VERSION" : value(after), f, head ? 12 : 14, head ? DesignerTheme.Muted : before is null ? DesignerTheme.Ink : DesignerTheme.AccentInk));
        }
        Row("", _ => "", true);
        Row("Winning time", r => $"{TrackCheck.Clock(r.Median)}  ({TrackCheck.Clock(r.BandLow)}–{TrackCheck.Clock(r.BandHigh)})");
        Row("Leader into the straight wins", r => $"{r.LeaderWins:0}%  ({r.LeaderMin:0}–{r.LeaderMax:0}%)");
        foreach (RunningStyle s in Enum.GetValues<RunningStyle>())
        {
            Row($"{StyleName(s)}, cup fields", r =>
            {
                // First requires every style to have an entry in CupStyles.
                StyleShare share = r.CupStyles.First(x => x.Style == s);
                return $"{share.Wins:0}% of wins ({share.Relative:0}% of share)";
            });
        }
        Row("Good vs poor runners", r => r.Rewards.TooFew ? "too few to tell" : $"place {r.Rewards.Good:0.0} vs {r.Rewards.Poor:0.0}");
        // The three largest shares, as percentages. For example, a value of 0.42 prints as "42%".
        Row("Where the time goes", r => string.Join(", ",
            r.Share.OrderByDescending(kv => kv.Value).Take(3).Select(kv => $"{kv.Key.ToString().ToLowerInvariant()} {100 * kv.Value:0}%")));
        Row("Most wins", r => string.Join(", ", r.TopWinners.Select(w => $"{w.Horse} {w.Wins}")));
        _results.AddChild(grid);
    }

    /// <summary>
    /// Any style not listed falls through to "End closers".
    /// </summary>
    private static string StyleName(RunningStyle s) => s switch
    {
        RunningStyle.FrontRunner => "Front runners",
        RunningStyle.PaceChaser => "Pace chasers",
        RunningStyle.LateSurger => "Late surgers",
        _ => "End closers",
    };

    /// <summary>Why a result is off, in the words to put it right.</summary>
    public static List<string> MissesOf(CourseReport r)
    {
        // Messages are added in a fixed order: winning time, then leader, then each style that
        // missed.
        List<string> m = [];
        string band = r.Track.Distance.ToString().ToLowerInvariant();
        if (!r.InBand)
        {
            // A median below BandLow means the race is too fast, so the advice is to lengthen or
            // slow it.
            m.Add($"Its winning time, {TrackCheck.Clock(r.Median)}, is outside the {band} band " +
                $"({TrackCheck.Clock(r.BandLow)}–{TrackCheck.Clock(r.BandHigh)}): " +
                (r.Median < r.BandLow ? "lengthen it or slow it down" : "shorten it or speed it up") + ".");
        }
        if (!r.LeaderOk)
        {
            // A leader winning more than LeaderMax points to the finish; otherwise LeaderWins is
            // below LeaderMin.
            m.Add($"The leader into the straight wins {r.LeaderWins:0}% of races (it should be {r.LeaderMin:0}–{r.LeaderMax:0}%): " +
                (r.LeaderWins > r.LeaderMax ? "a longer final straight or a late hazard gives closers a chance" : "a shorter final straight helps the leaders") + ".");
        }
        foreach (RunningStyle s in r.CupStyleMisses)
        {
            StyleShare x = r.CupStyles.First(c => c.Style == s);
            (double lo, double hi) = TrackCheck.StyleBand(r.Track, s);
            m.Add($"{StyleName(s)} win {x.Relative:0}% of their share in cup fields (allowed {lo:0}–{hi:0}%).");
        }
        return m;
    }

    private void Watch()
    {
        if (_track is null)
        {
            return;
        }
        if (_app.Workspace.IsDirty)
        {
            _app.Toast("The race view reads the saved files: save to watch your version.");
        }
        // Godot passes the arguments after "--" to the game. The fixed seed 1000 replays the same
        // race each time.
        List<string> args = ["--path", ProjectSettings.GlobalizePath("res://"), "res://scenes/Race.tscn", "--", "--course", _track.Course.Key, "--seed", "1000", "--playtest"];
        // CreateProcess returns a negative value when the process can't be started.
        if (OS.CreateProcess(OS.GetExecutablePath(), args.ToArray()) < 0)
        {
            _app.Toast("Couldn't open the race view.", true);
        }
    }

    /// <summary>
    /// Adapts TrackCheck's IProgress to the tick callback and ignores the reported number.
    /// </summary>
    private sealed class Progress(Action tick) : IProgress<int>
    {
        public void Report(int value) => tick();
    }
}
