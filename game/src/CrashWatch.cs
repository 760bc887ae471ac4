using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Online;

namespace TorsaTec.Game;

/// <summary>
/// When a copy of the game is closed from the outside, nothing runs to say so. This keeps a mark
/// up while a run is going - a file on the desktop, the page's local storage on the web - and when
/// the next start still finds it, keeps what that run's log ended with for the player to send.
///
/// Desktop finds the run's log among the game's rotated logs by the run's start time; web saves the
/// tail of its log as it goes, under its own key in the same storage. Up to <see cref="KeepEarlier"/>
/// runs before the last one that weren't sent are carried along under the new mark.
///
/// A copy started with other arguments, or under a debugger, is not the game being played and
/// does not watch unless it is given <see cref="Arg"/>.
/// </summary>
public partial class CrashWatch : Node
{
    /// <summary>
    /// The command-line user argument that turns watching on whatever other arguments are given.
    /// </summary>
    public const string Arg = "--crash-watch";

    private const string MarkFile = "user://running.cfg";
    private const string WebMark = "torsaTecRunning";
    private const string WebLog = "torsaTecLog";
    private const string WebEarlier = "torsaTecEarlier";

    /// <summary>
    /// How many runs before the last one are kept, on each platform, for the player to send. The
    /// list a web player holds in its storage is capped by this same number.
    /// </summary>
    public const int KeepEarlier = 2;

    /// <summary>What was left behind when the last copy of the game didn't leave cleanly.</summary>
    public sealed record LastRun
    {
        public LastRun(string Started, string Version, string Log)
        {
            this.Started = Started;
            this.Version = Version;
            this.Log = Log;
        }

        /// <summary>
        /// When that copy was started, as its mark stamped it - the key its log is found by.
        /// </summary>
        public string Started { get; init; }
        /// <summary>What version it was running.</summary>
        public string Version { get; init; }
        /// <summary>
        /// The end of its log - on the desktop read from the rotated log file, on the web the tail
        /// saved while it ran.
        /// </summary>
        public string Log { get; init; }
        /// <summary>
        /// The started time with the separators a time reads with, for showing to a player.
        /// </summary>
        public string StartedShown => Started.Replace('T', ' ').Replace('.', ':');
        /// <summary>
        /// Older unsent runs than this one, newest first.
        /// </summary>
        public IReadOnlyList<LastRun> Earlier { get; init; } = Array.Empty<LastRun>();
        /// <summary>
        /// This run first, then the Earlier ones.
        /// </summary>
        public IEnumerable<LastRun> All => Earlier.Prepend(this);
    }

    /// <summary>
    /// The last running copy's reason, read before this run overwrites the file - null on the very
    /// first run, and on runs that ended cleanly.
    /// </summary>
    public static LastRun Last { get; private set; }

    /// <summary>
    /// Whether the offer went out this run.
    /// </summary>
    public static bool Offered { get; set; }

    /// <summary>
    /// The log count when the web log was last saved, so an unchanged log isn't saved again.
    /// </summary>
    private long _saved = -1;
    private static bool _hooked;
    private static CrashWatch _instance;

    public CrashWatch() { }

    public override void _EnterTree()
    {
        // Always keeps the heartbeat and the web log saving going while the game's tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        // Processing stays off until a start routine has put the mark up.
        SetProcess(false);
        // Sent is static and reaches the watcher through this.
        _instance = this;
        GameLog.Start();
        // Hook is idempotent, so a second CrashWatch entering the tree doesn't add another
        // handler.
        Hook();
        if (!Watched()) return;
        try
        {
            if (GameSettings.InBrowser) StartWeb();
            else StartDesktop();
        }
        catch (Exception ex)
        {
            GD.PushWarning($"Crash watch: couldn't start ({ex.GetType().Name}: {ex.Message}).");
        }
    }

    public override void _ExitTree()
    {
        // Only the desktop mark is removed here. On the web the page's visibility handlers put the
        // mark up and take it down.
        if (_watching && !GameSettings.InBrowser) DirAccess.RemoveAbsolute(MarkFile);
        _watching = false;
    }

    private bool _watching;
    private ulong _lastFrame;
    private ulong _nextSave;
    private ulong _nextBeat;
    /// <summary>Worst frame time since the last heartbeat, in seconds.</summary>
    private double _longest;
    private const ulong HeartbeatEvery = 60;

    public override void _Process(double delta)
    {
        var now = Time.GetTicksUsec();
        // The first frame has no previous time to measure against. It is skipped so the longest
        // frame isn't the whole time since startup.
        if (_lastFrame > 0) _longest = Math.Max(_longest, (now - _lastFrame) / 1e6);
        _lastFrame = now;
        if (now >= _nextBeat)
        {
            // The first beat only sets the clock off, a minute after the game started; every one
            // after says where the run is, in the same log everything else goes to.
            if (_nextBeat > 0) Heartbeat();
            // The interval is in microseconds, 60 × 1,000,000 = 60,000,000, so a beat comes about
            // once a minute.
            _nextBeat = now + HeartbeatEvery * 1_000_000;
        }
        if (GameSettings.InBrowser && now >= _nextSave)
        {
            // The web log is saved at most once a second. The most a sudden close can lose is
            // about a second of lines.
            _nextSave = now + 1_000_000;
            SaveWebLog();
        }
    }

    /// <summary>
    /// Writes to the log, once a minute, the frame rate, the longest frame since the last beat,
    /// and the memory and video memory in use.
    /// </summary>
    private void Heartbeat()
    {
        double memory, video;
        if (GameSettings.InBrowser)
        {
            // On the web there is no process working set, so static engine memory plus the managed
            // heap stands in. Bytes ÷ 1,048,576 gives MiB.
            memory = ((long)OS.GetStaticMemoryUsage() + GC.GetTotalMemory(false)) / 1048576.0;
        }
        else
        {
            using var process = Process.GetCurrentProcess();
            memory = process.WorkingSet64 / 1048576.0;
        }
        video = Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0;
        GD.Print($"Still running at {Time.GetTimeStringFromSystem()}: {Engine.GetFramesPerSecond():0} fps, longest frame {_longest:0.00} s, {memory:0} MB memory, {video:0} MB video memory.");
        // Resetting here makes each beat report only the frames since the one before.
        _longest = 0;
    }

    /// <summary>
    /// Forgets the last run once it has been sent, and clears the earlier runs kept under this
    /// run's mark, so they aren't offered again.
    /// </summary>
    public static void Sent()
    {
        Last = null;
        // Without an active watch there is no mark to edit, so only the in-memory run is
        // forgotten.
        if (_instance == null || !_instance._watching) return;
        try
        {
            if (GameSettings.InBrowser)
            {
                JavaScriptBridge.Eval(
$"(function () {{ try {{ window.localStorage.removeItem({Js(WebEarlier)}); }} catch (e) {{}} }})()");
            }
            else
            {
                var config = new ConfigFile();
                if (config.Load(MarkFile) == Error.Ok && config.HasSectionKey("run", "earlier"))
                {
                    // The file is saved only when the key existed, which leaves an untouched mark
                    // unwritten.
                    config.EraseSectionKey("run", "earlier");
                    config.Save(MarkFile);
                }
            }
        }
        catch (Exception ex) { GD.PushWarning($"Crash watch: couldn't clear the sent runs ({ex.GetType().Name}: {ex.Message})."); }
    }

    private static bool Watched()
    {
        var args = OS.GetCmdlineUserArgs();
        // The argument wins even under a debugger or with other arguments.
        if (args.Contains(Arg)) return true;
        // Without the argument, only a plain start outside the debugger is watched.
        return args.Length == 0 && !EngineDebugger.IsActive();
    }

    /// <summary>
    /// A task can fail with nobody to collect it; this at least puts a warning in the log.
    /// </summary>
    private static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        TaskScheduler.UnobservedTaskException += (_, e) =>
            GD.PushWarning($"A task failed and nothing looked at it: {e.Exception}");
    }

    private void StartDesktop()
    {
        var config = new ConfigFile();
        if (config.Load(MarkFile) == Error.Ok)
        {
            // The pid names the module it should be running under, not just that it's running -
            // a pid the OS has since handed to something else would otherwise keep the run
            // looking alive forever, and never ask the player about it.
            int pid = config.GetValue("run", "pid", 0).AsInt32();
            // Another live copy owns the mark, so this copy doesn't overwrite it and doesn't
            // watch.
            if (StillRunning(pid))
            {
                GD.Print("Crash watch: another copy of the game is running.");
                return;
            }
            var started = config.GetValue("run", "started", "").AsString();
            var version = config.GetValue("run", "version", "").AsString();
            string lastLog = null; string filename = null;
            if (started.Length > 0)
                (filename, lastLog) = KeptLog(started, Stamp());
            var earlier = new List<LastRun>();
            var startedAfter = started;
            // Only the first KeepEarlier stored entries are considered, newest first.
            foreach (var entry in config.GetValue("run", "earlier", Array.Empty<string>()).AsStringArray().Take(KeepEarlier))
            {
                var parts = entry.Split('\t');
                // The earlier runs form a chain. Each one's log is searched for between its own
                // start and the start of the run after it. A missing stamp or log breaks the
                // chain, and everything older is dropped with it.
                if (parts[0].Length == 0 || startedAfter.Length == 0) break;
                // The older run's log must be stamped after it started and no later than the next
                // run started. That keeps two runs from claiming the same file.
                var after = KeptLog(parts[0], startedAfter).Item2;
                if (after == null || after.Length == 0) break;
                earlier.Add(new LastRun(parts[0], parts.Length > 1 ? parts[1] : "", after));
                startedAfter = parts[0];
            }
            if (lastLog is { Length: > 0 })
                Last = new LastRun(started, version, lastLog) { Earlier = earlier };
            GD.Print($"Crash watch: the last run (started {started}) didn't quit cleanly; " +
                (Last != null ? $"its log is {filename}" : "its log wasn't found") + $"{(Last?.Earlier is { Count: > 0 } e ? $"; {earlier.Count} unsent before it too (started {string.Join(", ", e.Select(r => r.Started))})." : ".")}");
        }
        var mark = new ConfigFile();
        mark.SetValue("run", "pid", OS.GetProcessId());
        mark.SetValue("run", "started", Stamp());
        mark.SetValue("run", "version", ReportFacts.Version);
        // The unsent runs go under the new mark, newest first and no more than KeepEarlier of
        // them, so they can still be offered if this run doesn't end cleanly either.
        if (Last != null)
            mark.SetValue("run", "earlier", Last.All.Take(KeepEarlier).Select(r => r.Started + "\t" + r.Version).ToArray());
        // Watching is on only if the mark was written. Otherwise _ExitTree leaves the file alone,
        // and no heartbeat or frame timing runs.
        _watching = mark.Save(MarkFile) == Error.Ok;
        SetProcess(_watching);
    }

    /// <summary>
    /// Whether a process with this id is still running under the same process name as this copy.
    /// </summary>
    private static bool StillRunning(int pid)
    {
        // A mark holding this copy's own pid can't mean another copy is running. Zero or less
        // means the mark had no pid.
        if (pid <= 0 || pid == OS.GetProcessId()) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            using var me = Process.GetCurrentProcess();
            // Any failure to look the process up counts as not running, so the last run is still
            // reported.
            return !process.HasExited && process.ProcessName == me.ProcessName;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// A time such as 12:30:05 becomes 12.30.05. The same format lets stamps compare with log names
    /// ordinally.
    /// </summary>
    private static string Stamp()
    {
        // Colons aren't valid Windows filename characters, so dots go where a log's timestamp
        // puts them.
        return Time.GetDatetimeStringFromSystem().Replace(':', '.');
    }

    /// <summary>
    /// The rotated log whose stamp falls after <paramref name="started"/> and no later than
    /// <paramref name="next"/>, with the end of its text - or nulls when there is none.
    /// </summary>
    private static (string, string) KeptLog(string started, string next)
    {
        // The first rotated log stamped after this run started and no later than the one after
        // it is taken as this run's.
        var path = ProjectSettings.GetSetting("debug/file_logging/log_path", "user://logs/godot.log").AsString();
        var folder = path.GetBaseDir();
        var file = path.GetFile();
        var name = file.GetBaseName();
        var ext = "." + path.GetExtension();
        if (!DirAccess.DirExistsAbsolute(folder)) return (null, null);
        // The current log file and names with nothing between base name and extension are
        // excluded. What remains between them is the stamp compared below.
        var filename = DirAccess.GetFilesAt(folder)
            .Where(f => f != file && f.StartsWith(name, StringComparison.Ordinal) && f.EndsWith(ext, StringComparison.Ordinal) && f.Length > name.Length + ext.Length)
            .Select(f => (f, f.Substring(name.Length, f.Length - ext.Length - name.Length)))
            // ordinal, not culture: invariant culture sorts the separators and case together,
            // which jumbles the stamp out of order as often as it doesn't
            .Where(x => string.CompareOrdinal(x.Item2, started) > 0 && string.CompareOrdinal(x.Item2, next) <= 0)
            .OrderBy(x => x.Item2, StringComparer.Ordinal).Select(x => x.Item1)
            .FirstOrDefault();
        // A found log whose file can't be opened gives an empty text, which the callers treat as
        // no log.
        return filename == null ? (null, null) : (filename, Tail(folder + "/" + filename));
    }

    /// <summary>
    /// The last 128 KiB of the file's text, starting at a whole line, cut down to what a report's
    /// log may hold.
    /// </summary>
    private static string Tail(string path)
    {
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (file == null) return "";
        ulong size = file.GetLength(), cap = Math.Min(size, 128 * 1024);
        // The seek position never wraps, because cap is never more than size. For example, a 300
        // KiB log is read from 172 KiB onwards.
        file.Seek(size - cap);
        var text = Encoding.UTF8.GetString(file.GetBuffer((long)cap));
        // The partial first line is dropped only when the file was cut. A file of 128 KiB or less
        // is read whole from its first line.
        if (cap < size) { var cut = text.IndexOf('\n'); if (cut >= 0) text = text.Substring(cut + 1); }
        return ReportLimits.TailLog(text).TrimEnd();
    }

    private void StartWeb()
    {
        var stored = (string)JavaScriptBridge.Eval(
$"(function () {{\n    try {{\n        var s = window.localStorage;\n        return JSON.stringify({{ mark: s.getItem({Js(WebMark)}), log: s.getItem({Js(WebLog)}), earlier: s.getItem({Js(WebEarlier)}) }});\n    }} catch (e) {{\n        return '';\n    }}\n}})()");
        if (stored.Length == 0) return;
        // An empty string comes back when the page's storage can't be read. Watching then stays
        // off for this visit, because no mark is put up and no log is saved.
        using (var document = JsonDocument.Parse(stored))
        {
            var root = document.RootElement;
            if (root.GetProperty("mark").ValueKind == JsonValueKind.String)
            {
                string started = "", version = "";
                try
                {
                    // a mark that isn't readable JSON leaves both empty
                    using var mark = JsonDocument.Parse(root.GetProperty("mark").GetString());
                    // A missing or non-string field gives an empty string, so Started is never
                    // null.
                    started = mark.RootElement.TryGetProperty("started", out var s) ? s.GetString() ?? "" : "";
                    version = mark.RootElement.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
                }
                catch (JsonException) { }
                // A mark with no saved log still leaves Last null. The visit is reported only in
                // the print.
                var log = root.GetProperty("log").ValueKind == JsonValueKind.String ? root.GetProperty("log").GetString().TrimEnd() : "";
                // Earlier runs are only carried along with a last run whose log was saved
                if (log.Length > 0)
                    Last = new LastRun(started, version, log)
                    {
                        Earlier = root.TryGetProperty("earlier", out var e) ? WebRuns(e) : Array.Empty<LastRun>(),
                    };
                GD.Print($"Crash watch: the last visit (started {started}) didn't end cleanly" + (Last == null ? "; no log was kept" : "") + $"{(Last?.Earlier is { Count: > 0 } els ? $"; {els.Count} unsent before it too." : ".")}");
            }
        }
        // The array is serialized to JSON text first, and Js then makes that text a string
        // literal. The storage therefore holds the JSON as a string, which is what WebRuns parses.
        // The bare literal null removes the key instead of storing "null".
        var earlierSaved = Last == null ? "null" : Js("[" + string.Join(",", Last.All.Take(KeepEarlier).Select(r => $"{{\"started\":{Js(r.Started)},\"version\":{Js(r.Version)},\"log\":{Js(r.Log)}}}")) + "]");
        // This write happens before the new mark goes up. The earlier list then always matches the
        // run that is read next time.
        JavaScriptBridge.Eval(
$"(function () {{\n    try {{\n        var c = {earlierSaved};\n        if (c === null) window.localStorage.removeItem({Js(WebEarlier)}); else window.localStorage.setItem({Js(WebEarlier)}, c);\n    }} catch (e) {{}}\n}})()");
        var current = $"{{\"started\":{Js(Stamp())},\"version\":{Js(ReportFacts.Version)}}}";
        // The mark is up only while the page is visible: hiding or leaving the page takes it
        // down, showing it again puts it back.
        JavaScriptBridge.Eval(
$"(function () {{\n    var on = function () {{ try {{ window.localStorage.setItem({Js(WebMark)}, {Js(current)}); }} catch (e) {{}} }};\n    var off = function () {{ try {{ window.localStorage.removeItem({Js(WebMark)}); }} catch (e) {{}} }};\n    document.addEventListener('visibilitychange', function () {{ if (document.visibilityState === 'hidden') off(); else on(); }});\n    window.addEventListener('pagehide', off);\n    window.addEventListener('pageshow', on);\n    if (document.visibilityState !== 'hidden') on();\n}})()");
        _watching = true;
        SaveWebLog();
        SetProcess(true);
    }

    /// <summary>
    /// The earlier runs a web player holds (StartWeb keeps them as a JSON array in the page's
    /// storage, one run per element) - read back in the same order, and no more than
    /// <see cref="KeepEarlier"/> of them however long the stored list.
    /// </summary>
    private static IReadOnlyList<LastRun> WebRuns(JsonElement stored)
    {
        var runs = new List<LastRun>();
        if (stored.ValueKind != JsonValueKind.String) return runs;
        try
        {
            using var document = JsonDocument.Parse(stored.GetString());
            if (document.RootElement.ValueKind != JsonValueKind.Array) return runs;
            foreach (var run in document.RootElement.EnumerateArray())
            {
                string Text(string name) => run.ValueKind == JsonValueKind.Object && run.TryGetProperty(name, out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : "";
                var started = Text("started");
                var log = Text("log").TrimEnd();
                if (started.Length > 0 && log.Length > 0)
                    runs.Add(new LastRun(started, Text("version"), log));
                // However long the stored array is, no more than KeepEarlier runs are kept.
                // Elements without a start or a log are skipped and don't count.
                if (runs.Count == KeepEarlier) break;
            }
        }
        catch (JsonException) { }
        return runs;
    }

    private void SaveWebLog()
    {
        var count = GameLog.Count;
        // GameLog.Count only changes when something is logged. An idle game doesn't rewrite the
        // storage every second.
        if (count == _saved) return;
        _saved = count;
        // The tail only, cut down the way a report's log is.
        var last = ReportLimits.TailLog(GameLog.Recent());
        JavaScriptBridge.Eval(
$"(function () {{ try {{ window.localStorage.setItem({Js(WebLog)}, {Js(last)}); }} catch (e) {{}} }})()");
    }

    /// <summary>A JavaScript string literal holding `s` - quotes and anything else that would
    /// change what the eval parses.</summary>
    private static string Js(string s) => JsonSerializer.Serialize(s);
}
