using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Microsoft.Win32;
using Velopack;
using Velopack.Locators;

namespace TorsaTec.Game
{
    /// <summary>
    /// <see cref="IGameUpdates"/> over Velopack for copies the installer put here, pointed at
    /// the given feed. A single delta is preferred when it costs no more than the full file;
    /// otherwise the full file is downloaded.
    /// </summary>
    public sealed class VelopackUpdates : IGameUpdates
    {
        // At most one delta before falling back to the full file.
        private const int MaxDeltas = 1;

        private readonly Manager _manager;

        // Downgrades are disabled; deltas are capped at MaxDeltas.
        public VelopackUpdates(string feed)
        {
            // If the Manager can't be built, _manager stays null; every member below checks for
            // that, treating the copy as not installed.
            try
            {
                _manager = new Manager(feed,
                    new UpdateOptions { AllowVersionDowngrade = false, MaximumDeltasBeforeFallback = MaxDeltas });
            }
            catch (Exception e) { GD.Print("Updates: none for this copy (" + e.GetType().Name + ")."); }
        }

        /// <summary>
        /// Velopack's own startup hook: handles its install/uninstall/hook invocations, without
        /// applying a staged update automatically on startup.
        /// </summary>
        public static void Start()
        {
            try
            {
                // Auto-apply is off, so a staged update is applied only through InstallAfterQuit.
                VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
            }
            catch (Exception e) { GD.Print($"Updates: Velopack didn't start ({e.GetType().Name}: {e.Message})."); }   // a problem of Velopack's own shouldn't keep the game from opening
        }

        public bool Installed => _manager?.IsInstalled == true;

        public async Task<FoundUpdate> Check()
        {
            Manager m = _manager;
            if (m is null || !m.IsInstalled)
                return null;
            UpdateInfo info = await m.CheckForUpdatesAsync();
            if (info is null)
                return null;
            VelopackAsset[] deltas = info.DeltasToTarget ?? Array.Empty<VelopackAsset>();
            long deltaBytes = deltas.Sum(d => d.Size);
            long fullBytes = info.TargetFullRelease.Size;
            // Deltas are counted only when the copy has a base release and there are no more than
            // MaxDeltas of them. With a 4 MB delta and a 38 MB full file the bar reports 4 MB;
            // with no base it reports 38 MB.
            long bytes = info.BaseRelease?.FileName != null && deltas.Length > 0 && deltas.Length <= MaxDeltas && deltaBytes <= fullBytes
                ? deltaBytes   // the copy has the base, and the delta is no bigger than the full file
                : fullBytes;   // no usable delta: the full file comes down
            return new FoundUpdate(info.TargetFullRelease.Version.ToString(), bytes, info);
        }

        public Task Download(FoundUpdate update, System.Action<DownloadProgress> progress, CancellationToken cancel)
        {
            var info = (UpdateInfo)update.Handle;
            long full = info.TargetFullRelease.Size;
            // Report has to be set before the download starts so the delta override below can
            // reach the HUD callback.
            _manager.Report = progress;
            // Full downloads report against the full size, while delta progress comes through
            // Report against the delta size.
            return Task.Run(() => _manager.DownloadUpdatesAsync(info,
                p => progress(new DownloadProgress(p, full)), cancel), cancel);
        }

        /// <summary>
        /// The handle must be the UpdateInfo from this class's Check; a handle from another surface
        /// fails the cast.
        /// </summary>
        public void InstallAfterQuit(FoundUpdate update) =>
            _manager.WaitExitThenApplyUpdates(((UpdateInfo)update.Handle).TargetFullRelease,
                silent: false, restart: true, restartArgs: Array.Empty<string>());

        public void LinkAppsEntry(string site, string help)
        {
            if (!OperatingSystem.IsWindows())
                return;
            Manager m = _manager;
            if (m is null || !m.IsInstalled || string.IsNullOrEmpty(m.AppId))
                return;   // no app id, no entry in the uninstall list to write to
            try
            {
                // Only the two links are added; each is written only when it differs.
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + m.AppId, writable: true);
                if (key is null)
                    return;   // no entry under this app id — nothing for this copy to link
                // Writing only on a change avoids registry writes on every launch once the links
                // are in place.
                foreach (var (name, want) in new[] { ("URLInfoAbout", site), ("HelpLink", help) })
                    if (key.GetValue(name) as string != want)
                        key.SetValue(name, want);
            }
            catch (Exception e) { GD.Print("Updates: couldn't add the links to Windows' Apps list (" + e.GetType().Name + ")."); }
        }

        /// <summary>Velopack's update manager, reporting a delta download's progress: below 70
        /// it is scaled to 0–100 of the delta size; from 70 on it is reported once as unpacking.</summary>
        private sealed class Manager : UpdateManager
        {
            public System.Action<DownloadProgress> Report;   // set by Download
            public Manager(string feed, UpdateOptions options) : base(feed, options) { }

            protected override Task DownloadAndApplyDeltaUpdates(UpdateInfo updates, string targetFile,
                System.Action<int> progress, CancellationToken cancelToken)
            {
                // The total is the delta size, not the full file, so the bar counts the bytes that
                // actually come down.
                long bytes = updates.DeltasToTarget.Sum(d => d.Size);
                bool unpacking = false;
                return base.DownloadAndApplyDeltaUpdates(updates, targetFile, p =>
                {
                    if (unpacking) return;   // unpacking is reported once
                    // Progress 0–69 is scaled to 0–100: for example 35 becomes 35*100/70 = 50.
                    if (p < 70)
                        Report?.Invoke(new DownloadProgress(p * 100 / 70, bytes));
                    else
                    {
                        unpacking = true;
                        Report?.Invoke(new DownloadProgress(100, bytes, Unpacking: true));
                    }
                }, cancelToken);
            }
        }
    }
}
