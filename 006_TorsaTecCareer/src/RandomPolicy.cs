using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// A baseline that makes every choice at random from what is offered. It is seeded, so a run repeats. Other
/// policies are measured against it.
/// </summary>
public sealed class RandomPolicy : ICareerPolicy
{
    private readonly Rng _rng;
    /// <summary>
    /// The seed is derived on stream 1, so this policy's draws do not share a sequence with other
    /// uses of the same seed.
    /// </summary>
    public RandomPolicy(ulong seed) => _rng = Rng.Derive(seed, 1);
    public string Name => "random";

    public CareerAction Choose(CareerRun run, TurnPreview preview)
        => preview.Options[_rng.Next(preview.Options.Count)].Action;

    /// <summary>A random loadout from the moves the girl knows.</summary>
    public IReadOnlyList<string> EquipsMoves(CareerRun run, RacePreview race)
    {
        var pool = run.LearnedMoves.ToArray();
        for (var i = 0; i < run.LoadoutSize; i++)
        {
            // This is a partial Fisher-Yates shuffle, so the first LoadoutSize slots are a uniform
            // random pick. It assumes LoadoutSize is no more than the number of moves known.
            var j = i + _rng.Next(pool.Length - i);
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        return pool.Take(run.LoadoutSize).ToArray();
    }

    /// <summary>Half the time a random held item, otherwise nothing.</summary>
    public string? HoldsItem(CareerRun run, RacePreview race)
    {
        var held = run.HeldItems;
        // The coin is drawn before the count check, so the number of draws taken does not depend
        // on whether any item is held.
        return _rng.Next(2) == 0 && held.Count > 0 ? held[_rng.Next(held.Count)] : null;
    }
    public bool CancelsEvolution(CareerRun run, EvolutionOffer offer) => _rng.Next(2) == 0;
    public bool Retries(CareerRun run, RetryOffer offer) => _rng.Next(2) == 0;
    public bool HoldsEverstone(CareerRun run, EvolutionOffer offer) => _rng.Next(2) == 0;
    public string? UsesStone(CareerRun run)
    {
        var stones = run.Stones;
        // With no stones, no random draw is taken at all, which shifts the later draws of the run.
        return stones.Count == 0 ? null : _rng.Next(2) == 0 ? stones[_rng.Next(stones.Count)].Item : null;
    }
    public string? UsesTm(CareerRun run)
    {
        var usable = run.Tms.Where(t => t.CanUse).ToList();
        return usable.Count == 0 ? null : _rng.Next(2) == 0 ? usable[_rng.Next(usable.Count)].Item : null;
    }
    public int AnswerEvent(CareerRun run, EventOffer offer) => _rng.Next(offer.Choices.Count);
    // One turn in four buys a random buyable skill.
    public string? NextBuy(CareerRun run, TurnPreview preview)
    {
        var buyable = run.Shop().Where(s => s.CanBuy).ToList();
        // When nothing is buyable, the short-circuit skips the draw. Otherwise one draw in four,
        // taken before the pick, leads to a buy.
        return buyable.Count == 0 || _rng.Next(4) != 0 ? null : buyable[_rng.Next(buyable.Count)].Key;
    }
}
