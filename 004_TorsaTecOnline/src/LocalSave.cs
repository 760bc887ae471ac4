using System.Collections.Generic;
using System.Text.Json;

namespace TorsaTec.Online;

/// <summary>
/// <para>One cloud save as the racer's side knows it. <paramref name="SyncedHash"/>
/// is the hash of the body as it was last synced.</para>
/// </summary>
public sealed record LocalSave(string Kind, string Slot, string? Body, long BaseRevision = 0, string? SyncedHash = null)
{
    /// <summary>Null when there is no body.</summary>
    public string? Hash => Body is null ? null : CloudSaves.Hash(Body);

    /// <summary>True when there is a body and it differs from the last synced one.</summary>
    public bool Changed => Body is not null && Hash != SyncedHash;
}

/// <summary>
/// <para>Three-way sync, per kind and per slot.</para>
/// <para>A push that loses the revision race is a conflict and is never auto-pulled.</para>
/// </summary>
public static class CloudSync
{
    public static SyncMove Plan(LocalSave local, CloudSaveInfo? remote)
    {
        // With no local body there is nothing to push. Take the remote copy if one exists.
        if (local.Body is null) return remote is null ? SyncMove.Nothing : SyncMove.Pull;
        if (remote is null) return SyncMove.Push;
        // Identical bodies are still a conflict when the revision or synced hash disagrees,
        // because the bookkeeping can't be trusted.
        if (local.Hash == remote.Hash)
            return local.BaseRevision == remote.Revision && local.SyncedHash == remote.Hash ? SyncMove.Nothing : SyncMove.Conflict;

        var changed = local.Changed;
        // Someone else has pushed since this side last synced.
        var moved = remote.Revision != local.BaseRevision;
        // Both sides edited since the last sync, so neither may overwrite the other.
        if (changed && moved) return SyncMove.Conflict;
        // Reached when the hashes differ but the local body is unchanged, meaning only the remote
        // side moved.
        return changed ? SyncMove.Push : SyncMove.Pull;
    }

    /// <param name="careerTurns">The track length, to recognise a finished run - see
    /// <see cref="CareerSaveInfo.Read"/>.</param>
    public static SyncSide Resolve(string kind, string? localBody, string? remoteBody, int careerTurns = 0) => kind switch
    {
        CloudSaves.Career => ResolveCareer(CareerSaveInfo.Read(localBody, careerTurns), CareerSaveInfo.Read(remoteBody, careerTurns)),
        CloudSaves.Collection => More(CountEntries(localBody), CountEntries(remoteBody)),
        _ => SyncSide.Remote,
    };

    /// <summary>
    /// <para>Careers are append-only run records, so a run that extends the other
    /// one wins.</para>
    /// <para>An unreadable body yields to any readable side; with neither readable
    /// the remote wins.</para>
    /// </summary>
    private static SyncSide ResolveCareer(CareerSaveInfo? local, CareerSaveInfo? remote)
    {
        // This expression covers both null cases: only a lone readable local side wins.
        if (local is null || remote is null)
            return remote == null && local != null ? SyncSide.Local : SyncSide.Remote;

        if (local.SameCareer(remote))
        {
            if (remote.Extends(local)) return SyncSide.Remote;
            if (local.Extends(remote)) return SyncSide.Local;
            // Forked runs with neither a prefix of the other: more choices wins, and a tie goes to
            // remote.
            return More(local.Choices.Count, remote.Choices.Count);
        }

        // Different careers in the same slot - a new career over an old one, or a
        // finished run over a live one. The live run wins.
        if (local.Over != remote.Over) return local.Over ? SyncSide.Remote : SyncSide.Local;

        // Both runs are live or both are over, so the remote copy is kept.
        return SyncSide.Remote;
    }

    /// <summary>
    /// <para>Whether the server's settled collection copy should replace the local
    /// one. With no local body it always should; otherwise only when the two differ
    /// by more than line endings, also after <paramref name="normal"/> has been
    /// applied to the local body. The caller decides and the caller writes.</para>
    /// </summary>
    public static bool TakeServerCollection(string? localBody, CollectionReply? server, System.Func<string, string>? normal = null) =>
        server is { Settled: true }
        && (localBody is null
            || server.Hash != CloudSaves.Hash(localBody)
            && !Same(server.Body, localBody)
            && (normal is null || normal(localBody) is not string normalised || !Same(server.Body, normalised)));

    /// <summary>
    /// CRLF and LF bodies compare equal, so a platform line-ending change never triggers a replace.
    /// </summary>
    private static bool Same(string a, string b) => a.ReplaceLineEndings("\n") == b.ReplaceLineEndings("\n");

    /// <summary>
    /// Null loses to any count, and a tie goes to remote.
    /// </summary>
    private static SyncSide More(int? local, int? remote) => local is not null && (remote is null || local > remote) ? SyncSide.Local : SyncSide.Remote;

    /// <summary>
    /// <para>How many distinct species a collection body holds; null on an unknown
    /// shape.</para>
    /// </summary>
    public static int? CountEntries(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body!);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("entries", out var e)
                || e.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            // Distinct species, so a body with repeats does not look further along
            // than it is.
            var seen = new HashSet<string>();
            foreach (var it in e.EnumerateArray())
                if (it.ValueKind == JsonValueKind.Object
                    && it.TryGetProperty("species", out var sp)
                    && sp.ValueKind == JsonValueKind.String
                    && sp.GetString() is { Length: > 0 } s)
                {
                    // The set ignores repeated species, so a body with three copies of one species
                    // counts as 1.
                    seen.Add(s);
                }

            return seen.Count;
        }
        catch (JsonException) { return null; }
    }
}
