using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Career
{
    // What lands in the bag after one racer is picked — one race is money and
    // balls, not a named prize. The Pokémon is the entry (already wild, the server
    // made it from (race seed, racer id)); the egg is the racer's per-course clutch.
    public sealed record CareerHaul(
        ulong Seed,
        string Racer,
        IReadOnlyList<HaulPokemon> Pokemon,
        CareerEgg Egg,
        IReadOnlyList<BallCount> Bag,
        IReadOnlyList<FriendGauge> Friends,
        bool Taken,
        CareerEgg Carried = null,
        bool CarriedLost = false)
    {
        /// <summary>
        /// Counts only Pokémon flagged New, so repeats add nothing.
        /// </summary>
        public int NewCount => Pokemon.Count(p => p.New);

        public IReadOnlyList<CareerEgg> LeftBox { get; init; } = Array.Empty<CareerEgg>();

        public int Lures { get; init; }

        public IReadOnlyList<ResearchTask> Research { get; init; } = Array.Empty<ResearchTask>();

        public RankGain Rank { get; init; }

        /// <summary>
        /// Lures from this haul, every research task and the rank gain; a null rank adds 0.
        /// </summary>
        public int AllLures => Lures + Research.Sum(t => t.Lures) + (Rank?.Lures ?? 0);

        public IReadOnlyList<ItemCount> Items { get; init; } = Array.Empty<ItemCount>();

        public IReadOnlyList<BondGrowth> Bonds { get; init; } = Array.Empty<BondGrowth>();

        /// <summary>
        /// Research balls only, summed per ball key across all tasks; empty when there is no
        /// research.
        /// </summary>
        public IReadOnlyDictionary<string, int> ResearchBalls =>
            Research.SelectMany(t => t.BallList)
                .GroupBy(b => b.Key)
                .ToDictionary(g => g.Key, g => g.Sum(b => b.Value));

        /// <summary>
        /// Research balls plus rank balls, summed per ball key; a research task giving 2 of one
        /// ball with a rank giving 3 of it yields 5. Rank may be null, then only research counts.
        /// </summary>
        public IReadOnlyDictionary<string, int> BonusBalls =>
            Research.SelectMany(t => t.BallList)
                .Concat((IEnumerable<KeyValuePair<string, int>>)(Rank?.BallList ?? new Dictionary<string, int>()))
                .GroupBy(b => b.Key)
                .ToDictionary(g => g.Key, g => g.Sum(b => b.Value));
    }
}
