/*
 * Immutable positional records carry request and reply data for email, password, recovery-code and
 * cloud-save exchanges. A CloudSaveInfo can nest a CareerInfo.
 */
using System;

namespace TorsaTec.Online
{
    public sealed record EmailRequest(string Email, string Language = null);
    public sealed record EmailConfirmRequest(string Code);
    public sealed record EmailSent(string To, DateTimeOffset Expires);
    public sealed record PasswordChangeRequest(string Password);
    public sealed record RecoveryCodeReply(string RecoveryCode);

    /// <summary>
    /// Only the first six values are required. Grade, Score, Problem and Owned default to null, and
    /// Rewound defaults to false.
    /// </summary>
    public sealed record CareerInfo(ulong Seed, string Species, int Turn,
        bool Over, bool ServerSeed, CareerCheckStatus Check,
        string Grade = null, int? Score = null,
        string Problem = null, string Owned = null,
        bool Rewound = false);

    public sealed record CloudSaveInfo(string Kind, string Slot,
        long Revision, string Hash, int Size, DateTimeOffset Updated,
        CareerInfo Career = null);
}
