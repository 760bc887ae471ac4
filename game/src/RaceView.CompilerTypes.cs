namespace TorsaTec.Game;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TorsaTec.Sim;
using Godot;

public partial class RaceView : Godot.Node2D
{
    private sealed partial class BootRun : IEnumerable<object>, IEnumerable, IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>Hands out this run itself when it is still fresh on the
        /// thread that made it, else a copy, carrying the course key, the seed
        /// and the step flag it was started with.</summary>
        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            BootRun run;
            // Only a run still in its fresh state (-2) on the thread that built it may serve as
            // its own enumerator; any other caller gets a copy so two loops never share one
            // position.
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                // Leaving -2 here makes a second GetEnumerator call on the same run take the copy
                // branch.
                state = 0;
                run = this;
            }
            else
            {
                run = new BootRun(0);
                run.view = view;
            }
            // Both branches set these afterwards, so the run and a copy start with the same course
            // key, seed and step flag.
            run.courseKey = courseKeyArg;
            run.seed = seedArg;
            run.inSteps = inStepsArg;
            return run;
        }

        /// <summary>
        /// The non-generic form hands back the same run or copy as the generic one.
        /// </summary>
        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<object>)this).GetEnumerator();
    }

    /// <summary>Where the track is looked at along x.</summary>
    [StructLayout(LayoutKind.Auto)]
    private struct LookState
    {
        public float lookX;
    }

    /// <summary>A result with its ticks per second and the winner's time.</summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ResultTiming
    {
        public RaceResult r;
        public double tps;
        public double winner;
    }
}
