namespace TorsaTec.Career;

/// <summary>What a try at the career makes: the career it ends on, whether it matched the expected save, whether it's over, and its grade and score.
/// Save is null when the career can't be made at all on these rules, with Problem saying why.</summary>
public sealed record ReplayReply(string? Save = null, string? Problem = null, bool Verified = false, bool Over = false, string? Grade = null, int? Score = null);
