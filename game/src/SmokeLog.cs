using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// A Godot <see cref="Logger"/> that records engine <b>errors</b> while a smoke test runs. This
/// covers script errors, <c>PushError</c>, unhandled C# exceptions and resource/file load
/// failures. Each error is stamped with the screen that was active when it happened. Warnings
/// and printed error lines are counted separately and are not treated as errors.
/// </summary>
public partial class SmokeLog : Logger
{
    /// <summary>
    /// Godot can call the logger from any thread, so every read and write of the fields below goes
    /// through this one lock.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<(string Screen, string Message)> _errors = new();
    private int _warnings;
    private int _printErrs;
    /// <summary>
    /// Errors logged before any stage is set are stamped "start".
    /// </summary>
    private string _screen = "start";
    private bool _stopped;

    /// <summary>The smoke-suite stage currently running, stamped onto each error recorded while it's set so a failure names the phase it happened in.</summary>
    public string Screen { get { lock (_lock) return _screen; } set { lock (_lock) _screen = value; } }

    /// <summary>Stop recording (call BEFORE intentionally provoking an error a test asserts on, so such an error counts as expected, not a watchdog failure).</summary>
    public void Stop() { lock (_lock) _stopped = true; }

    /// <summary>All errors recorded, as (screen, message) pairs in order.</summary>
    public (string Screen, string Message)[] Errors() { lock (_lock) return _errors.ToArray(); }

    /// <summary>Number of engine errors recorded (bad asset loads, null calls, unhandled C# exceptions, …). A nonzero count fails the enclosing smoke test.</summary>
    public int ErrorCount { get { lock (_lock) return _errors.Count; } }

    /// <summary>(warnings, printed error lines) counted so far, kept separately from <see cref="Errors"/>. Nothing more is counted after <see cref="Stop"/>.</summary>
    public (int Warnings, int PrintErrors) Counts() { lock (_lock) return (_warnings, _printErrs); }

    public override void _LogError(string function, string file, int line,
        string code, string rationale, bool editorNotify, int errorType,
        Godot.Collections.Array<Godot.ScriptBacktrace> scriptBacktraces)
    {
        // Build the message before taking the lock; it only reads the arguments.
        string message = string.IsNullOrWhiteSpace(rationale) ? code
                       : (string.IsNullOrWhiteSpace(code) ? rationale : $"{rationale} ({code})");
        // The location is added only when a file is known, which keeps errors without a source
        // location short.
        if (!string.IsNullOrEmpty(file))
            message += $" at {function} ({file}:{line})";
        lock (_lock)
        {
            // Once stopped, nothing is recorded or counted, so errors raised on purpose after Stop
            // never reach the list or the counters.
            if (_stopped) return;                      // stopped (e.g. after an expected provocation)
            // Godot error type 1 is a warning; it only raises the warning count and is never added
            // to the error list, so it cannot fail the test.
            if (errorType == 1) { _warnings++; return; } // warning — separate count, not a failure
            _errors.Add((_screen, message.Trim()));
        }
    }

    /// <summary>
    /// Printed lines are not kept, so a print error adds to the count but leaves Errors and
    /// ErrorCount unchanged.
    /// </summary>
    public override void _LogMessage(string message, bool error)
    {
        // Printed error lines are only counted.
        if (error) lock (_lock) { if (!_stopped) _printErrs++; }
    }
}
