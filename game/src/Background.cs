using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Runs work without blocking a scene's main loop.
///
/// On desktop and android the WORK MOVES OFF THE MAIN THREAD (Task.Run).
///
/// On the web worker threads aren't available, so there the WORK STAYS ON THE MAIN THREAD,
/// run from the scene tree's process-frame signal: a single call in the next frame, or a lazy
/// enumeration stepped in budgeted slices frame by frame.
/// </summary>
public static class Background
{
    /// <summary>Frame budgets in milliseconds: modest while the world plays, more while the
    /// player watches, nearly all of the frame behind the fade.</summary>
    public const double WhilePlaying = 8, WhileWatched = 20, BehindCurtain = 40;

    /// <summary>Runs <paramref name="work"/> off the main thread (desktop/android) or in the
    /// next frame on it (web).</summary>
    public static Task<T> Run<T>(Func<T> work)
    {
        // On the web, Task.Run would still land on the single main thread and block it.
        if (!GameSettings.InBrowser) return Task.Run(work);

        var done = new TaskCompletionSource<T>();
        var tree = (SceneTree)Engine.GetMainLoop();
        void Step()
        {
            // Unsubscribed before running the work, so a throw still leaves the handler detached
            // and it runs exactly once.
            tree.ProcessFrame -= Step;
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        }
        tree.ProcessFrame += Step;
        return done.Task;
    }

    /// <summary>Runs a lazy enumeration — one that does a little work per MoveNext() — without
    /// blocking: off the main thread on desktop/android (to its LAST yielded item), and on
    /// the web on the main thread, spending at most <paramref name="msPerFrame"/> per engine
    /// frame and finishing at the first non-null item. <paramref name="owner"/> must be inside
    /// the tree; on the web its death cancels the work.</summary>
    public static Task<T> RunInTicks<T>(Node owner, System.Collections.Generic.IEnumerable<T> ticks, double msPerFrame) where T : class
        => RunInTicks(owner, ticks, () => msPerFrame);

    /// <summary>As above, but the frame budget is asked for at every frame.</summary>
    public static Task<T> RunInTicks<T>(Node owner, System.Collections.Generic.IEnumerable<T> ticks, Func<double> msPerFrame) where T : class
    {
        // Off the web the items are drained to the end and the last one is returned, even if an
        // earlier one was non-null.
        if (!GameSettings.InBrowser) return Task.Run(() => ticks.Last());

        var done = new TaskCompletionSource<T>();
        var tree = (SceneTree)Engine.GetMainLoop();
        // One enumerator kept across frames so each frame resumes where the last stopped.
        var each = ticks.GetEnumerator();
        var clock = new Stopwatch();
        void Step()
        {
            // Checked before any work each frame, so a freed or removed owner cancels rather than
            // running on.
            if (!GodotObject.IsInstanceValid(owner) || !owner.IsInsideTree())
            {
                Stop();
                done.SetCanceled();
                return;
            }
            clock.Restart();
            var budget = msPerFrame();
            try
            {
                while (clock.Elapsed.TotalMilliseconds < budget)
                {
                    // An exhausted enumeration without a non-null item fails the task instead of
                    // waiting forever.
                    if (!each.MoveNext()) throw new InvalidOperationException("The work ended without a result.");
                    // Null items only mean "keep going"; the first non-null item is the result.
                    if (each.Current is { } result)
                    {
                        Stop();
                        done.SetResult(result);
                        return;
                    }
                }
                // Budget spent; the next frame resumes exactly here.
            }
            catch (Exception e)
            {
                Stop();
                done.SetException(e);
            }

            // Disposing the enumerator runs the iterator's finally blocks on every exit path.
            void Stop() { tree.ProcessFrame -= Step; each.Dispose(); }
        }
        tree.ProcessFrame += Step;
        return done.Task;
    }
}
