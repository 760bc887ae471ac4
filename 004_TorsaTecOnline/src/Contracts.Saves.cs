/*
 * Declares immutable record types for cloud save exchanges: a full save, a write carrying a base
 * revision, its written and conflict replies, a collection reply with optional trainer records,
 * and a seed reply.
 */
namespace TorsaTec.Online;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record CloudSave(string Kind, string Slot, long Revision, string Hash,
    System.DateTimeOffset Updated, string Body);

public sealed record SavePut(long BaseRevision, string Body);
/// <summary>
/// Career defaults to null, so it can be omitted on construction.
/// </summary>
public sealed record SaveWritten(long Revision, string Hash, CareerInfo? Career = null);
public sealed record SaveConflict(CloudSave Current);

public sealed record CollectionReply(string? Body, string Hash, bool Settled, TrainerRecords? Records = null);
public sealed record TrainerRecords(int FriendWinCount, FriendWin[] FriendWins,
    // Left out of the JSON when null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<string, int>? Lent = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<string, int>? CoachLent = null)
{
    /// <summary>
    /// This is only a constant; the record itself does not trim FriendWins to it.
    /// </summary>
    public const int MaxFriendWins = 1000;
}
public sealed record FriendWin(long Race, ulong Seed, string Start, string Species);
public sealed record SeedReply(ulong Seed);
