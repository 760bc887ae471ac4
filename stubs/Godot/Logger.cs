// Stand-in for Godot's Logger (engine 4.5 and later), which GodotSharp 4.4.1 lacks: a logger the
// game registers with OS.AddLogger to be handed the engine's messages and errors. Here it only
// lets the game compile against 4.4.1; the 4.4 engine calls neither method.
namespace Godot;

public partial class Logger : RefCounted
{
    /// <summary>The kinds of error the engine reports.</summary>
    public enum ErrorType { Error, Warning, Script, Shader }

    /// <summary>Called with each error the engine reports.</summary>
    public virtual void _LogError(string function, string file, int line, string code, string rationale,
        bool editorNotify, int errorType, Godot.Collections.Array<ScriptBacktrace> scriptBacktraces) { }

    /// <summary>Called with each message the engine prints.</summary>
    public virtual void _LogMessage(string message, bool error) { }
}
