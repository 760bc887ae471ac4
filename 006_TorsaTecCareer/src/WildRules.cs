/*
 * Records holding wild-encounter settings, where optional members left null are replaced by
 * defaults through read-only accessor properties. The key lookups and the odds calculation read
 * the resolved tier and ball lists, so they return empty results instead of failing when no tiers
 * or balls are configured.
 */
namespace TorsaTec.Career;

public sealed record WildFriendRules(int PerMiss = 25, int Max = 100, int Bonus = 50);

public sealed record FirstWildRules(int From = 0, int To = 0, string? Tier = null);

public sealed record WildRules(
  int Chance = 0, WildTier[]? Tiers = null, int ShinyOdds = 256, int LevelReach = 5, int LevelSpread = 10, int Training = 0,
  ChaseRules? Chase = null, BallInfo[]? Balls = null, WildFriendRules? Friendship = null, VisitRules? Visits = null, FameRules? Fame = null, FindRules? Finds = null, FirstWildRules? First = null, int RareShinyOdds = 16)
{
  public FindRules FindRule => Finds ?? FindRules.None;

  public FameRules FameRule => Fame ?? new(0, 0);

  /// <summary>
  /// Each entry is Odds plus Fame times step, floored at zero, in TierList order; Odds 10, Fame -3,
  /// step 4 gives max(0, -2) = 0.
  /// </summary>
  public IReadOnlyList<int> TierOdds(int step) => TierList.Select(t => Math.Max(0, t.Odds + t.Fame * step)).ToArray();

  public VisitRules Visit => Visits ?? VisitRules.None;

  public WildTier[] TierList => Tiers ?? [];

  public BallInfo[] BallList => Balls ?? [];

  public ChaseRules ChaseRule => Chase ?? new([], 600, 50, 50, 15, 100, 15, 20);

  public WildFriendRules Friends => Friendship ?? new();

  /// <summary>
  /// With duplicate keys the first tier wins.
  /// </summary>
  public WildTier? Tier(string key) => TierList.FirstOrDefault(t => t.Key == key);

  public BallInfo? Ball(string key) => key is null ? null : BallList.FirstOrDefault(b => b.Key == key);

  /// <summary>
  /// Falls back to the raw key when no ball matches or Shown yields null.
  /// </summary>
  public string BallName(string key) => (Ball(key) is { } ball ? CareerShown.Shown(ball) : null) ?? key;

  public static readonly WildRules None = new();
}

public sealed record VisitRule(int Chance = 0, int Placing = 0, string? Pool = null, int Closeness = 50, int Status = 100, bool Join = false, string? Rarity = null);
