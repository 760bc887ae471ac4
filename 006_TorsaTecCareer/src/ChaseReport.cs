/*
 * Immutable records that carry one chase's outcome (species, stats, ball, chance, result,
 * friendship change and text), a per-species gauge and a per-ball count, plus the string keys for
 * find kinds.
 */
namespace TorsaTec.Career
{
    public sealed record ChaseReport(string Species, string Name, string Facility, int Level, string Rarity, bool Shiny, Stat Stat, int RacerStat, int WildStat, int Closeness, string Helper, string Ball, string BallName, int Chance, bool Caught, string How, int FriendshipBefore, int FriendshipAfter, bool Beside, string Text)
    {
        public Traits Traits { get; init; }

        public string Source { get; init; }

        public string Place { get; init; }

        /// <summary>
        /// Defaults to 100 when an initializer leaves it unset.
        /// </summary>
        public int Status { get; init; } = 100;

        public ChaseFind Find { get; init; }
    }

    public sealed record FriendGauge(string Species, int Gauge);

    public sealed record BallCount(string Key, string Name, int Count);

    public static class FindKinds
    {
        public const string Berry = "berry";

        public const string Stone = "stone";

        public const string Everstone = "everstone";

        public const string Tm = "tm";

        /// <summary>
        /// Holds all four kinds in this fixed order.
        /// </summary>
        public static readonly string[] All = [Berry, Stone, Everstone, Tm];

        /// <summary>
        /// Only stone, everstone and tm match; berry, any other string and null give false.
        /// </summary>
        public static bool Kept(string kind) => kind is Stone or Everstone or Tm;
    }
}
