namespace TorsaTec.Career;

/// <summary>What looking at a career says. Verified is whether replaying its choices on the rules it was played on gives the game
/// it was played on; LastRules is which rules the last reply came from, MissingRules the rules we don't have if one of them is what stopped us from
/// checking it. Last is the last reply of the replay.</summary>
public sealed record ReplayCheck(bool Verified, string? Problem = null, ReplayReply? Last = null, string? LastRules = null, string? MissingRules = null);
