using System;
using System.Threading.Tasks;
using Godot;

namespace TorsaTec.Game
{
    /// <summary>Stood up by the screenshot pipeline only, so the HUD's update row can be caught
    /// in the air each way: it says what's waiting; it downloads and then unpacks; it says what
    /// went wrong instead.</summary>
    public sealed class FakeUpdates : IGameUpdates
    {
        /// <summary>
        /// Any kind not in the list, including an empty string, takes the default branch and offers
        /// a plain update.
        /// </summary>
        private readonly string _kind;   // "slow", "offline", "current", "failed", "unpacking", or anything else for a plain update
        private readonly SceneTree _tree;   // used for the timers

        public FakeUpdates(string kind, SceneTree tree) { _kind = kind; _tree = tree; }

        public bool Installed => true;

        public async Task<FoundUpdate> Check()
        {
            // The 3600-second wait for "slow" is long enough that the screenshot catches the row
            // still checking.
            await Wait(_kind == "slow" ? 3600 : 1.4);   // "slow" holds on "checking…"; the others just take a beat
            return _kind switch
            {
                "offline" => throw new InvalidOperationException("fake: no feed"),
                "current" => null,
                _ => new FoundUpdate(NextVersion(), 38_400_000, _kind),
            };
        }

        /// <summary>
        /// Progress climbs in steps of 2 from 0 to 100, about 0.11 s apart, so a full run takes
        /// roughly 5.6 s before unpacking starts.
        /// </summary>
        public async Task Download(FoundUpdate update, System.Action<DownloadProgress> progress, System.Threading.CancellationToken cancel)
        {
            for (int p = 0; p <= 100; p += 2)
            {
                cancel.ThrowIfCancellationRequested();
                // Failing at 54 leaves the bar just over half full in the error shot; 54 is even,
                // so the loop does reach it.
                if (_kind == "failed" && p == 54)
                    throw new InvalidOperationException("fake: download stopped");
                progress(new DownloadProgress(p, update.Bytes));
                await Wait(0.11);
            }
            // The final report repeats 100 with Unpacking set, so the bar stays full while the
            // message changes.
            progress(new(100, update.Bytes, Unpacking: true));
            await Wait(_kind == "unpacking" ? 3600 : 2.4);   // "unpacking" holds on its message
        }

        public void InstallAfterQuit(FoundUpdate update) { }

        /// <summary>The number the build after this one carries: the middle part of the current
        /// three-part version goes up by one and the last part goes back to zero. Anything that
        /// isn't three parts with a numeric middle falls back to "1.5.0".</summary>
        public static string NextVersion()
        {
            // With GameBuild.Version "1.4.7" the parts are 1, 4 and 7, which gives "1.5.0".
            var v = GameBuild.Version.Split('.');
            if (v.Length != 3 || !int.TryParse(v[1], out int minor))
                return "1.5.0";
            return $"{v[0]}.{minor + 1}.0";
        }

        /// <summary>
        /// Timers are created on the scene tree, so these waits depend on the tree processing
        /// frames.
        /// </summary>
        private async Task Wait(double seconds) =>
            await _tree.ToSignal(_tree.CreateTimer(seconds, true, false, false), SceneTreeTimer.SignalName.Timeout);
    }
}
