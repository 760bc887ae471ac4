using System.Threading.Tasks;

namespace TorsaTec.Game
{
    /// <summary>
    /// One update found for the game copy you're playing. The parts the game knows are on
    /// every surface; whatever one needs rides along in its <see cref="Handle"/>.
    /// </summary>
    /// <param name="Version">The version this copy becomes, e.g. "1.5.2".</param>
    /// <param name="Bytes">How big the download is, so the bar can say a number and not just grow.</param>
    /// <param name="Handle">What this surface keeps between finding the update and applying it;
    /// it is only ever handed back to the surface it came from.</param>
    public sealed record FoundUpdate(string Version, long Bytes, object Handle);

    /// <summary>How far a download has got — 0–100 of <see cref="Total"/>, and whether it has moved on to unpacking.</summary>
    public readonly record struct DownloadProgress(int Percent, long Total, bool Unpacking = false);

    /// <summary>
    /// Where a game copy gets its updates, for the HUD menu to ask — the same tiny question on
    /// every surface, and the one the screenshot pipeline swaps for faked ones. The shipped
    /// surface is <see cref="VelopackUpdates"/>; <see cref="FakeUpdates"/> stands in for screenshots.
    /// </summary>
    public interface IGameUpdates
    {
        /// <summary>Whether <see cref="Check"/> will do anything on this copy — the menu says nothing when this says no.</summary>
        bool Installed { get; }

        /// <summary>What update, if any, is waiting for this copy; <c>null</c> when it's current.</summary>
        Task<FoundUpdate> Check();

        /// <summary>Bring this found update down to disk — reporting as it goes — ready to
        /// <see cref="InstallAfterQuit"/>. Throws when it doesn't make it.</summary>
        Task Download(FoundUpdate update, System.Action<DownloadProgress> progress, System.Threading.CancellationToken cancel);

        /// <summary>Swap the download in once the game closes, and the new one comes up — for a downloaded update.</summary>
        void InstallAfterQuit(FoundUpdate update);

        /// <summary>Add the site and help links to this copy's entry in the OS's apps list; does nothing by default.</summary>
        void LinkAppsEntry(string site, string help) { }
    }

    /// <summary>The route for a copy that can't be updated from here, such as the headless host.</summary>
    public sealed class NoUpdates : IGameUpdates
    {
        /// <summary>
        /// Reporting false here is what keeps the HUD menu silent on copies like the headless host.
        /// </summary>
        public bool Installed => false;
        /// <summary>
        /// A null result reads as "already current", so callers that skip the Installed check still
        /// see no update.
        /// </summary>
        public Task<FoundUpdate> Check() => Task.FromResult<FoundUpdate>(null);
        /// <summary>
        /// Nothing is ever found here, so no handle from this surface reaches Download; completing
        /// at once keeps the call harmless.
        /// </summary>
        public Task Download(FoundUpdate update, System.Action<DownloadProgress> progress, System.Threading.CancellationToken cancel) => Task.CompletedTask;
        public void InstallAfterQuit(FoundUpdate update) { }
    }
}
