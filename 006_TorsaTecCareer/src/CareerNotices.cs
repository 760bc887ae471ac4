using TorsaTec.Sim;
namespace TorsaTec.Career;

/// <summary>A Lure, <c>docs/design/career.md</c> &sect;12: the Lure you carry brings one featured Pokemon in its window,
/// and the Pokeshop's rumor tells of another in a window of its own.</summary>
/// <param name="Windows"><c>lures.windows</c>; empty if none was set.</param>
/// <param name="Featured"><c>lures.featured</c>; empty if none was set.</param>
/// <param name="Offer">Featured Pokemon offered to pick from - standing adds on top; at least 1.</param>
/// <param name="Stay">Days a Lure lasts when held.</param>
/// <param name="Closeness">Positive lowers a window's chance (closer to the roll); negative raises it.</param>
/// <param name="Earn">Spare Lures a run hands out.</param>
/// <param name="Rumor">The rumor at the Pokeshop's counter.</param>
/// <param name="Catch">Lure catch setting; 0 if none was set.</param>
public sealed record LureRules(
    NoticeWindow[]? Windows = null,
    FeaturedPokemon[]? Featured = null,
    int Offer = 3,
    int Stay = 3,
    int Closeness = 0,
    LureEarnRules? Earn = null,
    RumorRules? Rumor = null,
    int Catch = 0)
{
    /// <summary>
    /// These accessors let callers treat unset lists and earn rules as empty or default instead of
    /// null.
    /// </summary>
    public NoticeWindow[] WindowList => this.Windows ?? System.Array.Empty<NoticeWindow>();
    public FeaturedPokemon[] FeaturedList => this.Featured ?? System.Array.Empty<FeaturedPokemon>();
    public LureEarnRules Earns => this.Earn ?? new LureEarnRules();

    /// <summary>One featured Pokemon by id, or <see langword="null"/> if it isn't a <c>lure</c>.</summary>
    public FeaturedPokemon? FeaturedFor(string species)
        => this.FeaturedList.FirstOrDefault(f => f.Species == species);

    /// <summary>
    /// This is a shared instance with every default, so it has no windows and nothing featured.
    /// </summary>
    public static readonly LureRules None = new();
}

/// <summary>A promise the player has been told to trust - a Pokemon at a facility within a window of hours.</summary>
/// <param name="Species">What's promised.</param>
/// <param name="Facility">Where.</param>
/// <param name="From"><c>[0, 24)</c>.</param>
/// <param name="To">The window's last hour.</param>
/// <param name="Window">Its window's name - how <c>{when}</c> shows it. <see langword="null"/> means the bare "at {from}".</param>
/// <param name="Label">Its window's <c>label</c> - how <c>{when}</c> shows its hour.</param>
public sealed record WildPromise(string Species, string Facility, int From, int To, string? Window = null,
    string? Label = null);

/// <summary>one notice-board line, how it currently stands.</summary>
/// <param name="Source"><c>"lure"</c> or <c>"rumor"</c>.</param>
/// <param name="Text">The line the board and the Pokeshop read.</param>
/// <param name="Sighting">The Pokemon, or <see langword="null"/> if it didn't turn up.</param>
/// <param name="Over"><see langword="true"/> once it's certain it won't.</param>
public sealed record NoticeStatus(string Source, WildPromise? Promise, string? Name, string? FacilityName,
    string? Text, WildSighting? Sighting, bool Over)
{
    public bool Came => this.Sighting != null;
    public bool Caught => this.Sighting?.Caught ?? false;
    /// <summary>
    /// Waiting means it has not turned up yet and is not yet certain not to.
    /// </summary>
    public bool Waiting => this.Sighting == null && !this.Over;
}

/// <summary>
/// A Lure, and the notice board it shares with the Pokeshop's rumor, decided the morning it's bought and sent along with
/// the run (<c>career.md</c> &sect;12, &sect;15). A Lure tells of one Pokemon in its window - the one you bought
/// the Lure for - and a rumor tells of another from the region's wild tables in a window that doesn't meet the Lure's.
/// </summary>
public static class CareerNotices
{
    /// <summary><c>career.md</c> &sect;7.9: the stream the Lure and rumor rolls are drawn from.</summary>
    public const ulong NoticeStream = 0x186A0UL;

    /// <summary>The featured Pokemon offered today: a window sliding along with the hauls, so none of them is always the one there.</summary>
    public static IReadOnlyList<FeaturedPokemon> Offer(CareerContent content, CareerCollection? collection)
    {
        var all = content.Lures.FeaturedList;
        // With nothing featured there is nothing to offer, and this also keeps the later modulo by
        // all.Length from dividing by zero.
        if (all.Length == 0) return System.Array.Empty<FeaturedPokemon>();
        // Standing can add to the base offer. The clamp keeps the count between 1 and the number
        // of featured, so no index repeats within one offer.
        var count = System.Math.Clamp(content.Lures.Offer + (TrainerRank.Standing(content, collection)?.Offer ?? 0),
            1, all.Length);
        // Each haul moves the offer on by one full offer's width, wrapping around the list. With 5
        // featured, count 3 and 2 hauls, start is 2*3 % 5 = 1, so the offer is indices 1, 2, 3.
        // The long product keeps a large haul count from overflowing before the modulo.
        var start = (int)((long)(collection?.Hauls.Count ?? 0) * count % all.Length);
        return Enumerable.Range(0, count).Select(i => all[(start + i) % all.Length]).ToArray();
    }

    /// <summary>A run's notices - deterministic from the race's own <c>Seed</c> - a Lure, a rumor, or neither, and whose
    /// hours hold each (<c>career.md</c> &sect;12). A rumor keeps out of the window a Lure took, and its species is a
    /// different one. <paramref name="lure"/> is the species a held Lure was bought for.</summary>
    public static CareerStart Post(CareerStart start, CareerContent content, ContentPack pack,
        CareerCollection? collection = null, string? lure = null, bool rumor = true)
    {
        var rules = content.Lures;
        var region = content.WildRegion;
        // With no wild region or a non-positive chance, the start comes back untouched, with no
        // Lure or rumor set, even if a lure was asked for.
        if (region == null || content.WildRules.Chance <= 0) return start;

        // Every roll is drawn up front from the one branched stream, so changing how one is decided changes nothing
        // about the others.
        var rng = Rng.Derive(start.Seed, NoticeStream);
        // All four seeds are always drawn in this fixed order, even when a seed goes unused.
        // Reordering them or drawing them conditionally would shift every later roll for the same
        // race seed.
        var windowSeed = rng.NextULong();
        var pickSeed = rng.NextULong();
        var minuteSeed = rng.NextULong();
        var entrySeed = rng.NextULong();

        WildPromise? lured = null;
        if (lure != null)
        {
            // A lure species that is not featured throws instead of being quietly dropped.
            var featured = rules.FeaturedFor(lure)
               ?? throw new System.ArgumentException($"'{lure}' isn't a featured Pokemon a Lure can bring " +
                    $"({string.Join(", ", rules.FeaturedList.Select(f => f.Species))}).");
            // A lure window is a window flagged for it, and of those, the one the seed picks.
            var day = rules.WindowList.Where(w => w.Lure).ToArray();
            if (day.Length == 0) throw new System.ArgumentException("career.json's lures has no window a Lure can use.");
            // The modulo keeps the pick inside the flagged windows. The same seed always picks the
            // same window.
            var on = day[(int)(windowSeed % (ulong)day.Length)];
            lured = new WildPromise(featured.Species, featured.Facility, on.From, on.To, on.Name, on.Label);
        }

        WildPromise? rumorWas = null;
        var tier = rules.Rumor?.Tier;
        if (rumor && tier != null)
        {
            // The rumor's windows are those whose hours don't meet the lure's.
            var pool = rules.WindowList.Where(w => w.Rumor &&
                (lured == null || w.To < lured.From || w.From > lured.To)).ToArray();
            // Candidates are every facility's wild entries at the rumor's tier, bar the lured species; with an
            // "unowned" rule, species the collection already holds are passed over while anything else is left.
            var owned = collection != null && rules.Rumor!.Unowned ? collection.Species.ToHashSet() : new HashSet<string>();
            var tiered = content.Rules.Facilities
                .Select(f => (Key: f.Key, Entries: region.For(f.Key).Where(e => e.Rarity == tier && e.Species != lured?.Species).ToList()))
                .Where(x => x.Entries.Count > 0).ToList();
            var filtered = tiered.Select(x => (x.Key, Entries: x.Entries.Where(e => !owned.Contains(e.Species)).ToList()))
                .Where(x => x.Entries.Count > 0).ToList();
            // Owned species are passed over only if that still leaves a candidate. Otherwise the
            // unfiltered tier list stands, so a full collection still gets a rumor.
            if (filtered.Count > 0) tiered = filtered;
            // No eligible window or no candidate facility means no rumor. Neither case is an
            // error.
            if (pool.Length > 0 && tiered.Count > 0)
            {
                var on = pool[(int)(pickSeed % (ulong)pool.Length)];
                // The facility is picked first and then the entry within it. Each facility with
                // candidates is equally likely, whatever its number of entries.
                var add = tiered[(int)(minuteSeed % (ulong)tiered.Count)];
                var et = add.Entries[(int)(entrySeed % (ulong)add.Entries.Count)];
                rumorWas = new WildPromise(et.Species, add.Key, on.From, on.To, on.Name, on.Label);
            }
        }

        return start with { Lure = lured, Rumor = rumorWas };
    }

    /// <summary>Spare Lures a run hands back: the completed amount if every goal was cleared, plus one per grade step
    /// reached at or past the rule's grade.</summary>
    public static int Earned(CareerContent content, CareerResult result)
    {
        var rule = content.Lures.Earns;
        // The completed amount needs both a completed run and every goal cleared.
        var earned = result.Completed && result.GoalsCleared >= result.Goals ? rule.Completed : 0;
        if (rule.Grade != null)
        {
            var steps = content.Rules.Grades.Select(g => g.Grade).ToList();
            var asked = steps.IndexOf(rule.Grade);
            var achieved = steps.IndexOf(result.Grade);
            // A grade step counts for each place past the asked grade, plus one for the asked
            // grade itself. With steps C, B, A, S, an asked grade of B and an achieved grade of S
            // give 3 - 1 + 1 = 3. A grade missing from the list earns nothing from this rule.
            if (asked >= 0 && achieved >= asked) earned += achieved - asked + 1;
        }
        return earned;
    }

    /// <summary>The line for one source, in the pack's words: <c>lures.text.lure</c> or <c>lures.text.rumor</c>, with the
    /// Pokemon's name, the facility and the window's hours.</summary>
    public static string Text(string source, WildPromise p, string name, string facility)
    {
        // A window with nothing shown by its name falls back to the bare hours text.
        var shown = CareerShown.WindowShown(p) ?? CareerText.Format("lures.window",
            ("from", p.From), ("to", p.To));
        name = CareerText.Name("species", p.Species, name);
        return source == "lure"
            ? CareerText.Format("lures.text.lure", ("name", name), ("facility", facility), ("when", shown))
            : CareerText.Format("lures.text.rumor", ("name", name), ("facility", facility), ("when", shown));
    }
}
