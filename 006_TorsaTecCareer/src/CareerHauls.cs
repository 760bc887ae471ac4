/*
 * Turns a finished career run into its reward and commits that reward to the collection once. Haul
 * builds the reward. If a HaulRecord already matches the run's seed and racer, Haul replays that
 * record's hatch flag, new species, entry ids, egg id, research, bonds, lures and rank. Otherwise
 * it works them out from the run result and the current collection. Took tests for such a record.
 * Take demands a finished run, calls Haul, and writes everything plus a new record only if none
 * existed, so repeating Take returns the replay and adds nothing.
 */
using TorsaTec.Sim;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

public static class CareerHauls
{
    /// <summary>The haul this run won, with the collection's own reasons for each Pokémon.</summary>
    public static CareerHaul Haul(this CareerCollection collection, CareerRun run)
    {
        var start = run.Start;
        var result = run.Result();
        // Seed plus racer species is the key a record is stored and found under.
        var taken = collection.Hauls.FirstOrDefault(h => h.Seed == start.Seed && h.Racer == start.Species);
        var takenAway = start.Egg;
        // When fresh, a hatch counts only if the result has one and either no egg with a positive
        // Id was carried in or that egg is still among the collection's eggs; a dropped hatch is
        // flagged by the last constructor argument.
        var hatched =
            taken?.Hatched ?? (
                result.Hatched is not null
                && (takenAway is not { Id: > 0 } ||
                collection.Eggs.Any(x => x.Id == takenAway.Id)));

        // Order matters: the hatch first, then catches in result order, because entry ids are
        // matched to taken.Entries here and to ids in Take by index.
        var entries = new List<HaulPokemon>();
        if (hatched && result.Hatched is { } hatch)
            entries.Add(new HaulPokemon(hatch.Species, hatch.Shiny, EntryOrigin.Hatched, Hatch: hatch));
        entries.AddRange(result.Catches.Select(c => new HaulPokemon(
            c.Species, c.Shiny,
            c.How == "egg" ? EntryOrigin.InEgg : c.Source == "rival" ? EntryOrigin.Gift : EntryOrigin.Caught,
            Catch: c)));

        var held = collection.Species.ToHashSet();
        var seen = new HashSet<string>();
        var rareOdds = run.Content.WildRules.RareShinyOdds;
        // New holds only for a species' first entry in this haul, since seen.Add is false on
        // repeats; a taken haul reads newness from its record, because the collection by then
        // holds the species.
        var pokemon = entries.Select((p, i) => p with
        {
            New = seen.Add(p.Species) && (taken is not null ? taken.New.Contains(p.Species) : !held.Contains(p.Species)),
            Entry = taken is not null && i < taken.Entries.Length ? taken.Entries[i] : 0,
            RareShiny = p.Shiny && RareShinies.Roll(start.Seed, p.Turn, p.Species, rareOdds)
        }).ToArray();

        var egg = result.Egg;
        // A replayed haul reuses the egg id stored in the record.
        if (taken is not null && egg is not null) egg = egg with { Id = taken.Egg };

        var earn = taken is not null
            ? CareerResearch.Tasks(run.Content, taken.Research)
            : CareerResearch.Completes(run.Content, collection, pokemon);

        var gains = taken is not null ? taken.Bonds ?? [] : CareerBonds.Growth(collection, run, result);
        var stepped = taken?.Rank ?? TrainerRank.Gain(collection, run);
        return new CareerHaul(start.Seed, start.Species, pokemon, egg, result.Bag, result.Friends,
            taken is not null, takenAway, result.Hatched is not null && !hatched)
        {
            Lures = taken?.Lures ?? result.Lures,
            Research = earn,
            Items = result.Items,
            Bonds = gains,
            Rank = stepped
        };
    }

    /// <summary>Whether this run has already been hauled: the mark <see cref="Take"/> makes.</summary>
    public static bool Took(this CareerCollection collection, CareerRun run) =>
        collection.Hauls.Any(h => h.Seed == run.Start.Seed && h.Racer == run.Start.Species);

    /// <summary>Add the haul to the collection, once.</summary>
    public static CareerHaul Take(this CareerCollection collection, CareerRun run)
    {
        if (!run.IsOver) throw new InvalidOperationException("The career isn't over yet: its haul comes when it ends.");
        var haul = collection.Haul(run);
        // A replay returns before anything is written, so each run's haul is added once.
        if (haul.Taken) return haul;
        var maxStars = run.Content.Individual.MaxStars;

        var ids = haul.Pokemon.Select(p => collection.Add(p.Species, p.Origin, 1,
            p.Shiny, p.Traits, maxStars, p.RareShiny).Id).ToArray();

        // Friendship is replaced by this run's gauges, not merged.
        collection.Friendship = haul.Friends.ToDictionary(f => f.Species, f => f.Gauge);

        var carried = haul.Carried;
        if (carried is not null && carried.Id > 0) collection.Hatched(carried.Id);

        CareerEgg? sealed_ = null;
        IReadOnlyList<CareerEgg> overflow = Array.Empty<CareerEgg>();
        if (haul.Egg is not null)
        {
            // The egg takes the current NextId and the counter moves on, so the next egg gets a
            // fresh id.
            var egg = haul.Egg with { Id = collection.NextId++ };
            sealed_ = egg;
            overflow = collection.Keep(egg, run.Content.HaulRules.Eggs.Box);
        }

        // Balls become the bag's positive counts, then bonus balls add on top; a missing key
        // starts at 0.
        collection.Balls = haul.Bag.Where(b => b.Count > 0).ToDictionary(b => b.Key, b => b.Count);
        foreach (var (key, n) in haul.BonusBalls)
            collection.Balls[key] = collection.Balls.GetValueOrDefault(key) + n;
        collection.Items = haul.Items.Where(i => i.Count > 0).ToDictionary(i => i.Key, i => i.Count);
        collection.Lures += haul.AllLures;
        CareerBonds.Grow(collection, haul.Bonds);
        var newSpecies = haul.Pokemon.Where(p => p.New).Select(p => p.Species).ToArray();
        // Empty research and bonds are stored as null and no egg as 0; Haul later replays this
        // record.
        collection.Hauls.Add(new HaulRecord(haul.Seed, haul.Racer, ids, newSpecies,
            sealed_?.Id ?? 0, haul.Pokemon.Any(p => p.Hatch is not null), haul.Lures,
            haul.Research.Count > 0 ? [.. haul.Research.Select(t => t.Key)] : null,
            haul.Bonds.Count > 0 ? [.. haul.Bonds] : null,
            haul.Rank));
        HallOfFame.Enshrine(collection, run, sealed_);

        // Unlike Haul's result, the returned copy carries the real entry ids and the numbered egg.
        return haul with
        {
            Pokemon = [.. haul.Pokemon.Select((p, i) => p with { Entry = ids[i] })],
            Egg = sealed_,
            Taken = true,
            LeftBox = overflow
        };
    }
}
