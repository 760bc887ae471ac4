namespace TorsaTec.Career;

using System.Text.Json;
using TorsaTec.Sim;

/// <summary>
/// What you own between runs: every Pokémon you've caught, how close you are to each of them, which ones
/// you merged, the eggs you carry and the balls and items you take into the next run. The run resets;
/// this doesn't.
/// </summary>
public sealed class CareerCollection
{
    public const int CurrentVersion = 2;

    /// <summary>The star cap a new collection's entries are added under.</summary>
    public const int LoadMaxStars = 5;

    /// <summary>Lures carried into the next run.</summary>
    public int Lures { get; set; }

    /// <summary>The egg in the incubator, or null when there is none. Always the last of <see cref="Eggs"/>.</summary>
    public CareerEgg Egg { get; set; }

    /// <summary>Every egg carried, oldest first.</summary>
    public List<CareerEgg> Eggs { get; set; } = new();

    /// <summary>The carried eggs whose species the pack still plays (all of them when there's no pack).</summary>
    public IReadOnlyList<CareerEgg> Carriable(ContentPack pack) =>
        Eggs.Where(e => pack is null || pack.Species.Any(s => s.Key == e.Species)).ToArray();

    /// <summary>The newest carriable egg, or null when none can be carried.</summary>
    public CareerEgg DefaultEgg(ContentPack pack) => Carriable(pack).LastOrDefault();

    /// <summary>Take <paramref name="egg"/> into the hatchery: it replaces an egg with the same id, joins the
    /// others otherwise, and the oldest over the cap go. Returns what was over it.</summary>
    public IReadOnlyList<CareerEgg> Keep(CareerEgg egg, int box)
    {
        // Removing the old copy before adding puts a replaced egg at the end, making it the
        // newest.
        Eggs.RemoveAll(e => e.Id == egg.Id);
        Eggs.Add(egg);
        var dropped = new List<CareerEgg>();
        // A box below 1 still keeps one egg, so the egg just added always stays.
        while (Eggs.Count > Math.Max(1, box))
        {
            dropped.Add(Eggs[0]);
            Eggs.RemoveAt(0);
        }
        // The slot always follows the list's last egg, and is null when the list is empty.
        Egg = Eggs.LastOrDefault();
        return dropped;
    }

    /// <summary>The egg with this id hatched: it's gone from the hatchery, and the slot moves to the newest
    /// egg left. True when there was such an egg.</summary>
    public bool Hatched(int id)
    {
        // The slot is recomputed even when nothing was removed.
        var hatched = Eggs.RemoveAll(e => e.Id == id) > 0;
        Egg = Eggs.LastOrDefault();
        return hatched;
    }

    /// <summary>A brand-new collection: your starter (one of <see cref="CollectionRules.StarterKeys"/>),
    /// plus the <see cref="CollectionRules.Commons"/> as gifts, all at the rules' starting bond.</summary>
    public static CareerCollection Start(CollectionRules rules, ContentPack pack, string starter)
    {
        if (!rules.IsStarter(starter))
            throw new ArgumentException($"'{starter}' isn't one of the starters ({string.Join(", ", rules.StarterKeys)}).", nameof(starter));
        if (pack.Species.All(s => s.Key != starter))
            throw new ArgumentException($"There's no species '{starter}'.", nameof(starter));

        var c = new CareerCollection();
        c.Add(starter, EntryOrigin.Starter, rules.BondLevel, traits: rules.StarterTraits, maxStars: LoadMaxStars);
        for (int i = 0; i < rules.Commons.Length; i++)
            c.Add(rules.Commons[i], EntryOrigin.Gift, rules.BondLevel, traits: rules.CommonTraits(i), maxStars: LoadMaxStars);
        return c;
    }

    /// <summary>Adds a caught Pokémon. A species already owned joins the entry that's there instead of
    /// making a second one.</summary>
    public CollectionEntry Add(string species, EntryOrigin origin, int bondLevel = 1, bool shiny = false, Traits traits = null, int maxStars = 5, bool rareShiny = false)
    {
        var t = traits ?? Traits.Plain;
        var entry = new CollectionEntry(NextId, species, bondLevel, shiny || rareShiny, origin, Math.Max(1, t.Stars), t.Nature, t.Ability, null, null, rareShiny);
        int at = Entries.FindIndex(x => x.Species == species);
        // The species is already owned, so the new entry is folded into the existing one. That
        // entry keeps its id, and NextId isn't advanced because the candidate id is thrown away.
        if (at >= 0) return Entries[at] = Join(Entries[at], new[] { Entries[at], entry }, maxStars);
        NextId++;
        Entries.Add(entry);
        return entry;
    }

    public int Version { get; set; } = CurrentVersion;
    public int NextId { get; set; } = 1;
    public List<CollectionEntry> Entries { get; set; } = new();

    /// <summary>Merged entry id → the entry that absorbed it.</summary>
    public Dictionary<int, int> Merged { get; set; } = new();

    /// <summary>How close each species is to you, by species key.</summary>
    public Dictionary<string, int> Friendship { get; set; } = new();
    public List<HaulRecord> Hauls { get; set; } = new();
    public List<HallEntry> Hall { get; set; } = new();

    /// <summary>Balls carried into the next run, by ball key.</summary>
    public Dictionary<string, int> Balls { get; set; } = new();

    /// <summary>Inventory items carried into the next run, by key — same shape as <see cref="Balls"/>.</summary>
    public Dictionary<string, int> Items { get; set; } = new();

    public IReadOnlyList<CollectionEntry> Shown(ContentPack pack)
    {
        var plays = pack.Species.Select(s => s.Key).ToHashSet();
        return Entries.Where(e => plays.Contains(e.Species)).ToArray();
    }

    public CollectionEntry Entry(int id)
    {
        int at = Resolve(id);
        return Entries.FirstOrDefault(e => e.Id == at);
    }
    public CollectionEntry Best(string species) => BestFirst(Entries.Where(e => e.Species == species)).FirstOrDefault();
    public IReadOnlyList<CollectionEntry> Of(string species) => BestFirst(Entries.Where(e => e.Species == species)).ToArray();

    /// <summary>The entry you keep first: highest bond, then most stars, then lowest id.</summary>
    private static IEnumerable<CollectionEntry> BestFirst(IEnumerable<CollectionEntry> entries) =>
        entries.OrderByDescending(e => e.BondLevel).ThenByDescending(e => e.Stars).ThenBy(e => e.Id);

    public bool Owns(string species) => Entries.Any(e => e.Species == species);
    public int Resolve(int id)
    {
        // Merged.Count + 1 hops is as far as any chain without a cycle can go, so a loop in Merged
        // can't spin this forever. When the limit runs out, whatever id was reached is returned,
        // even if no entry has it.
        for (int hop = 0; hop <= Merged.Count; hop++)
        {
            if (Entries.Any(e => e.Id == id) || !Merged.TryGetValue(id, out int into)) return id;
            id = into;
        }
        return id;
    }

    /// <summary>The entry that wins: the highest bond, ties on the stars. Natures and abilities add.</summary>
    public static CollectionEntry Merge(IReadOnlyList<CollectionEntry> entries, int maxStars)
    {
        if (entries.Count == 0) throw new ArgumentException("There's nothing to merge.", nameof(entries));
        if (entries.Any(e => e.Species != entries[0].Species)) throw new ArgumentException("Only entries of one species merge.", nameof(entries));
        return Join(BestFirst(entries).First(), entries.OrderBy(e => e.Id).ToArray(), maxStars);
    }

    private static CollectionEntry Join(CollectionEntry kept, IReadOnlyList<CollectionEntry> all, int maxStars)
    {
        // OfType drops null natures, Distinct keeps the first occurrence, and ordering by id puts
        // the older entries' natures first.
        var natures = all.SelectMany(e => e.NatureList.Append(e.Nature)).OfType<string>().Where(n => n.Length > 0).Distinct().ToArray();
        var abilities = all.SelectMany(e => e.AbilityList.Append(e.Ability)).OfType<string>().Where(a => a.Length > 0).Distinct().ToArray();
        // Merged stars are the best of the group plus one for each extra entry, capped but never
        // below the best. Example: entries with 2, 1 and 1 stars and a cap of 5 give 4; three
        // entries with 5 stars give 5.
        int best = Math.Max(1, all.Max(e => e.Stars));
        return kept with
        {
            BondLevel = all.Max(e => e.BondLevel),
            Shiny = all.Any(e => e.Shiny),
            RareShiny = all.Any(e => e.RareShiny),
            // A Pokémon that was the starter stays the starter, whatever it's merged with
            Origin = all.Any(e => e.Origin == EntryOrigin.Starter) ? EntryOrigin.Starter : kept.Origin,
            // Each extra entry adds a star, up to the cap
            Stars = Math.Max(best, Math.Min(maxStars, best + all.Count - 1)),
            Nature = kept.Nature is { Length: > 0 } ? kept.Nature : natures.FirstOrDefault(),
            Natures = natures,
            Abilities = abilities,
        };
    }

    /// <summary>Why <paramref name="spare"/> can't be released into <paramref name="keep"/>, or null when it can.</summary>
    public string WhyNotRelease(int keep, int spare, IndividualRules rules)
    {
        var worth = Entry(keep);
        // Entry resolves merged ids, so two different ids can lead to the same entry. The check
        // after the same-id test catches that case.
        var used = worth is null ? null : Entry(spare);
        if (worth is null || used is null) return CareerText.Get("collection.release.missing");
        if (keep == spare) return CareerText.Get("collection.release.same");
        if (worth.Species != used.Species) return CareerText.Get("collection.release.species");
        if (worth.Id == used.Id) return CareerText.Get("collection.release.one-entry");
        // The starter is never the one released
        if (used.Origin == EntryOrigin.Starter) return CareerText.Get("collection.release.starter");
        // Nothing left to gain once the kept entry is at the cap
        if (worth.Stars >= rules.MaxStars) return
            CareerText.Format("collection.release.max-stars", rules.MaxStars);
        return null;
    }

    /// <summary>Releases the spare into the kept entry: one more star (up to the cap), and the spare's natures
    /// and abilities. The spare's id, and every id merged into it, now lead to the kept entry.</summary>
    public CollectionEntry Release(int keep, int spare, IndividualRules rules)
    {
        string why = WhyNotRelease(keep, spare, rules);
        if (why is not null) throw new InvalidOperationException(why);
        var worth = Entry(keep)!;
        var used = Entry(spare)!;
        // Join is used here only to pool natures and abilities. A release always adds exactly one
        // star, unlike Join's count-based stars.
        var range = Join(worth, new[] { worth, used }.OrderBy(e => e.Id).ToArray(), rules.MaxStars);
        int at = Entries.FindIndex(e => e.Id == worth.Id);
        var raised = worth with { Stars = Math.Min(rules.MaxStars, worth.Stars + 1), Natures = range.Natures, Abilities = range.Abilities };
        Entries[at] = raised;
        Entries.RemoveAll(e => e.Id == used.Id);
        // Ids that were already redirected to the spare are pointed straight at the kept entry, so
        // every redirect stays a single hop.
        foreach (int m in Merged.Where(m => m.Value == used.Id).Select(m => m.Key).ToArray()) Merged[m] = worth.Id;
        Merged[used.Id] = worth.Id;
        return raised;
    }

    /// <summary>The starter entry, or null when there isn't one.</summary>
    public CollectionEntry Starter => Entries.FirstOrDefault(e => e.Origin == EntryOrigin.Starter);

    /// <summary>Every species owned, once each.</summary>
    public IReadOnlyList<string> Species => Entries.Select(e => e.Species).Distinct().ToArray();

    /// <summary>One entry per species: duplicates are merged into the best one and go to <see cref="Merged"/>,
    /// so anything that named them (a hall row among them) still finds the one that's here.</summary>
    private void OnePerSpecies()
    {
        // Existing redirects are copied in first, so ids merged in earlier saves still reach an
        // entry after this pass.
        var into = new Dictionary<int, int>(Merged);
        var kept = new List<CollectionEntry>();
        foreach (var same in Entries.GroupBy(e => e.Species))
        {
            var several = same.DistinctBy(e => e.Id).ToArray();
            // Duplicates found on load merge under a cap of 5 stars, whatever the rules say.
            var best = Merge(several, maxStars: 5);
            foreach (var gone in several.Where(e => e.Id != best.Id)) into[gone.Id] = best.Id;
            kept.Add(best);
        }
        Entries = kept;
        var alive = kept.Select(e => e.Id).ToHashSet();
        Merged = new Dictionary<int, int>();
        foreach (var (id, at) in into.OrderBy(m => m.Key))
        {
            int now = at, hops = 0;
            // Follows a redirect chain until it reaches a surviving entry. The hop limit stops a
            // loop.
            while (!alive.Contains(now) && into.TryGetValue(now, out int further) && hops <= into.Count) { now = further; hops++; }
            // A redirect is kept only for an id that no longer exists and whose chain ends at a
            // live entry. Dead ends, ids of 0 or less, and ids that are still present are dropped.
            if (id > 0 && !alive.Contains(id) && alive.Contains(now)) Merged[id] = now;
        }
        // Hall rows are rewritten only after Merged is rebuilt, so each one points at an entry
        // that exists.
        Hall = Hall.Select(h => Merged.TryGetValue(h.Entry, out int over) ? h with { Entry = over } : h).ToList();
    }

    public string ToJson() => JsonSerializer.Serialize(this, CareerRun.SaveOptions);

    /// <summary>Null on anything that isn't a collection file — empty or unreadable. Whatever loads is
    /// cleaned up: broken rows dropped, missing parts filled in, one entry per species.</summary>
    public static CareerCollection FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        CareerCollection c;
        try { c = JsonSerializer.Deserialize<CareerCollection>(json, CareerRun.SaveOptions); }
        catch (JsonException) { return null; }
        if (c is null) return null;
        // Rows with no species are dropped, and stars are raised to at least 1 so the merge
        // arithmetic starts from a real star.
        c.Entries = (c.Entries ?? new()).Where(e => e is not null && e.Species?.Length > 0).Select(e => e.Stars >= 1 ? e : e with { Stars = 1 }).ToList();
        c.Merged ??= new();
        c.Friendship ??= new();
        // Balls and items a file doesn't name read as none
        c.Balls ??= new();
        c.Items ??= new();
        c.Hauls = (c.Hauls ?? new()).Where(h => h is not null && h.Racer?.Length > 0).Select(h => h with
        {
            Entries = h.Entries ?? Array.Empty<int>(),
            New = h.New ?? Array.Empty<string>(),
            Bonds = h.Bonds?.Where(b => b is not null && b.Species?.Length > 0).ToArray(),
        }).ToList();
        c.Hall = HallOfFame.Clean(c.Hall);
        // An egg with no species goes, both out of the slot and out of the list
        if (c.Egg is { Species: null or "" }) c.Egg = null;
        // Duplicate egg ids keep only their first occurrence.
        c.Eggs = (c.Eggs ?? new()).Where(e => e is not null && e.Species?.Length > 0).DistinctBy(e => e.Id).ToList();
        // The slot's egg belongs in the list; the slot then holds the newest egg there
        var only = c.Egg;
        // The slot's egg is added to the list before the slot is reset from it. Reversed, a slot
        // egg missing from the list would be lost.
        if (only is not null && c.Eggs.All(e => e.Id != only.Id)) c.Eggs.Add(only);
        c.Egg = c.Eggs.LastOrDefault();
        // This runs after Entries and Hall are cleaned, so it only works with non-null rows.
        c.OnePerSpecies();
        // NextId ends above every entry id, every egg id and every merged-away id, so a new entry
        // never takes an id that Resolve would send elsewhere. Example: entries 1–4, egg 7 and
        // merged key 9 give at least 10.
        c.NextId = Math.Max(c.NextId, Math.Max(c.Entries.Count == 0 ? 1 : c.Entries.Max(e => e.Id) + 1, Math.Max((c.Eggs.Count == 0 ? 0 : c.Eggs.Max(e => e.Id)) + 1,
            c.Merged.Count == 0 ? 1 : c.Merged.Keys.Max() + 1)));
        // Older saves are raised to the current version. A newer version number is left as it is.
        if (c.Version < CurrentVersion) c.Version = CurrentVersion;
        return c;
    }

}
