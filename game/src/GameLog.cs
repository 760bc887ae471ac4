using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Keeps the lines the engine logs (messages and errors) in memory, so the
/// game can show or report the most recent ones.
///
/// • Messages can arrive from any thread, so the kept lines are guarded by
///   a lock. `Count` tells how many lines were logged in total, so a reader
///   can tell whether anything new has arrived.
/// </summary>
public partial class GameLog : Logger
{
    /// <summary>How many of the most recent lines are kept.</summary>
    public const int Kept = 300;

    private readonly Queue<string> _lines = new();
    private readonly object _lock = new();
    private long _count;

    public static GameLog? Instance { get; private set; }

    /// <summary>
    /// How many lines have been logged this session (every one of them, not
    /// only the last `Kept`).
    /// </summary>
    public static long Count => Instance is { } log ? Interlocked.Read(ref log._count) : 0;

    /// <summary>
    /// Begin keeping lines. Call before anything could fail, so that a
    /// failure there is in it.
    /// </summary>
    public static void Start()
    {
        if (Instance is not null) return;
        // Set before the logger is registered so that Count and Recent already see it when the
        // first line comes in.
        Instance = new GameLog();
        OS.AddLogger(Instance);
    }

    public static void Stop()
    {
        if (Instance is null) return;
        OS.RemoveLogger(Instance);
        Instance = null;
    }

    /// <summary>The kept lines, one to a line, oldest first.</summary>
    public static string Recent()
    {
        if (Instance is not { } log) return "";
        // Joined under the lock so that a line added from another thread cannot change the queue
        // during enumeration.
        lock (log._lock) return string.Join("\n", log._lines);
    }

    public override void _LogMessage(string message, bool error)
    {
        // A trailing newline is trimmed first so the message does not leave an empty kept line;
        // every remaining line gets its own timestamp and prefix.
        foreach (var line in message.TrimEnd('\n').Split('\n'))
            Add(error ? "ERROR: " + line : line);
    }

    public override void _LogError(string function, string file, int line,
        string code, string rationale, bool editorNotify, int errorType,
        Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
    {
        // Any type other than a warning, script errors included, is reported as ERROR.
        var kind = errorType == (int)ErrorType.Warning ? "WARNING" : "ERROR";
        // The detail is in `rationale` when there is one, otherwise in `code`;
        // it can span several lines.
        foreach (var detail in (rationale is { Length: > 0 } ? rationale : code).TrimEnd('\n').Split('\n'))
            Add($"{kind}: {detail}");
        // The location is added only when the engine supplied a file name.
        if (file is { Length: > 0 }) Add($"   at {function} ({file}:{line})");
    }

    private void Add(string line)
    {
        // Formatted outside the lock to keep the locked part short; the invariant culture keeps
        // the time readable as the same 24-hour form on any machine.
        var when = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        lock (_lock)
        {
            _lines.Enqueue($"[{when}] {line}");
            while (_lines.Count > Kept) _lines.Dequeue();
            // Counted inside the lock along with the queue; readers use Interlocked.Read so a
            // 64-bit value is never seen half-written.
            _count++;
        }
    }
}
