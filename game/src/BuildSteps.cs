using System.Diagnostics;
using System.Threading.Tasks;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Runs a list of build steps, spreading them across frames when the host asks.
/// </summary>
/// <remarks>
/// The list is an iterator whose steps are ordinary method calls that only create and
/// configure nodes. A yielded <see cref="Tick"/> means "a step is done; if the frame
/// budget is spent, let the engine draw before the next one".
///
/// One list describes what a scene is made of AND builds it both ways: a reporting scene
/// hands <see cref="RunAll"/> its list to build everything now, and the home screen
/// hands <see cref="Run"/> the same list to put up a skeleton first and finish behind
/// it. The steps don't know which is happening.
/// </remarks>
public static class BuildSteps
{
    /// <summary>A yield in the step list: a step is done.</summary>
    public static readonly object Tick = new();

    /// <summary>Run every step back to back, no yielding.</summary>
    public static void RunAll(System.Collections.Generic.IEnumerable<object> steps)
    {
        // Enumerating alone runs the steps; the yielded values are discarded.
        foreach (var _ in steps)
        {
        }
    }

    /// <summary>
    /// Run the steps, ceding a frame to the tree whenever the millisecond budget is
    /// spent at a <see cref="Tick"/> (or anything else is yielded). Stops early and returns
    /// false when the host leaves the tree mid-list, the way Godot stops processing.
    /// </summary>
    public static async Task<bool> Run(Node owner, System.Collections.Generic.IEnumerable<object> steps)
    {
        var tree = owner.GetTree();
        var clock = Stopwatch.StartNew();
        foreach (var step in steps)
        {
            // A ceiling, not a meter: once more than 40 ms have gone since the last frame,
            // the next tick hands back to the frame loop and measuring starts clean.
            if (step == Tick && clock.Elapsed.TotalMilliseconds < 40) continue;
            await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            // The await can resume after the owner is freed, so validity is checked before the
            // next step touches it.
            if (!GodotObject.IsInstanceValid(owner) || !owner.IsInsideTree()) return false;
            // Restarted only after a frame is ceded, so the budget counts from that frame.
            clock.Restart();
        }
        return true;
    }
}
