using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// Whether a career's recorded start could have happened from the collection it started
/// in: the racer, the deck and its coaches, the friendship and bag carried, the Egg
/// carried, and the Lure and rumor the start drew.
/// </summary>
public static class CareerStartCheck
{
    /// <summary>
    /// What is wrong with the start: one line per drift, plain English. Empty means the
    /// start could have happened from the collection. <paramref name="lent"/> and
    /// <paramref name="lentCoaches"/> are the partners and coaches the server lent this
    /// career; null means nothing was lent.
    /// </summary>
    public static IReadOnlyList<string> Problems(CareerContent content, ContentPack pack, CareerCollection owned, CareerStart start,
        IReadOnlyList<PartnerCard>? lent = null, IReadOnlyList<CoachCard>? lentCoaches = null)
    {
        // Every check adds to this list instead of stopping, so one call reports every drift at
        // once.
        var problems = new List<string>();
        if (start.Collection == null) problems.Add("The start doesn't name a collection.");
        // Fans must be exactly zero; any other count is reported.
        if (start.Fans != 0) problems.Add($"A career from the collection starts with no fans, not {start.Fans}.");

        // With NoDifficulty set, the difficulty is never checked against the collection.
        if (!start.NoDifficulty)
        {
            var why = CareerSetup.WhyNotDifficulty(content, start.Difficulty, owned);
            if (why != null) problems.Add(why);
        }

        // A start marked as the first career is only refused once the collection has a finished
        // haul.
        if (start.FirstCareer && owned.Hauls.Count > 0)
            problems.Add($"It isn't the collection's first career: it had finished {owned.Hauls.Count} before.");

        // Each step adds its own lines; a failure in one never stops the steps after it.
        Racer(content, pack, owned, start, problems);
        // A null lent list is taken as empty, so any borrowed partner is then reported.
        Deck(content, pack, owned, start, lent ?? [], problems);
        Coaches(pack, start, lentCoaches ?? [], problems);
        Carried(content, pack, owned, start, problems);
        Notices(content, pack, owned, start, problems);

        return problems;
    }

    // --- The racer, the deck, and the carried Friendship -------------------

    /// <summary>
    /// The start names the entry the career races: its species, whether it is shiny, its
    /// stars, nature and ability must be the entry's own, or what a merged entry allows.
    /// </summary>
    private static void Racer(CareerContent content, ContentPack pack, CareerCollection owned, CareerStart start, List<string> problems)
    {
        // An unknown species stops the racer checks, since every later check needs its data.
        var species = Find(pack, start.Species);
        if (species == null) { problems.Add($"There's no species '{start.Species}'."); return; }
        if (species.Legendary) problems.Add($"{species.Name} is legendary or mythical and can't race for now.");

        var entry = owned.Entry(start.Entry);
        // Without the entry, or with an entry of another species, none of the stars, nature or
        // ability checks can run.
        if (entry == null) { problems.Add($"The racer's entry {start.Entry} isn't in the collection."); return; }
        if (entry.Species != start.Species) { problems.Add($"Entry {entry.Id} is {Name(pack, entry.Species)}, not {species.Name}."); return; }

        var individual = content.Individual;
        // A merged entry is allowed to start with less than it holds: not shiny, fewer stars, no
        // nature, or no ability.
        bool merged = IsMerged(owned, start.Entry, entry);
        // Stars out of range are clamped before comparing; for example, 0 stars is read as 1.
        int stars = Math.Clamp(entry.Stars, 1, individual.MaxStars);
        // A stamped nature the content doesn't know counts as none.
        var nature = entry.Nature is { } stamped && individual.Nature(stamped) != null ? stamped : null;
        var ability = entry.Ability is { } auto && species.Abilities.Any(x => x.Key == auto) ? auto : null;

        bool shines = start.Shiny == entry.Shiny || (merged && !start.Shiny);
        // Even when merged, the stars must stay at least 1 and below the entry's own; equal is
        // covered by the first test.
        bool carries = start.Stars == stars || (merged && start.Stars >= 1 && start.Stars < stars);
        bool caught = start.Nature == nature || (start.Nature != null && individual.Nature(start.Nature) != null
            && entry.CanRaceWith(start.Nature)) || (merged && start.Nature == null);
        // The && binds tighter than ||, so within the merged branch either no ability, or one on
        // the entry's list that the species also has.
        bool aura = start.Ability == ability || (start.Ability != null
            && CareerSetup.AbilityChoices(species, entry).Contains(start.Ability))
            || (merged
                && (start.Ability == null || entry.AbilityList.Contains(start.Ability)
                    && species.Abilities.Any(x => x.Key == start.Ability)));

        if (!shines) problems.Add(entry.Shiny ? $"{species.Name} is shiny in the collection." : $"{species.Name} isn't shiny in the collection.");
        if (!carries) problems.Add($"{species.Name}'s {start.Stars} stars aren't the collection's {stars}.");
        if (!caught) problems.Add($"{species.Name}'s nature is {individual.Describe(nature)}, not {individual.Describe(start.Nature)}.");
        if (!aura) problems.Add($"{species.Name}'s ability {start.Ability ?? "the default"} isn't one caught for it ({string.Join(", ", CareerSetup.AbilityChoices(species, entry))}).");
    }

    /// <summary>Whether the collection records this entry as part of a merged partner.</summary>
    private static bool IsMerged(CareerCollection owned, int id, CollectionEntry entry) =>
        owned.Merged.ContainsKey(id) || owned.Merged.ContainsValue(entry.Id);

    /// <summary>
    /// The deck reconciles one to one against the collection: each partner's bond level
    /// and nature are its best entry's, and it is dealt from that entry. A borrowed
    /// partner is dealt from no entry and must be a card the server lent.
    /// </summary>
    private static void Deck(CareerContent content, ContentPack pack, CareerCollection owned, CareerStart start, IReadOnlyList<PartnerCard> lent, List<string> problems)
    {
        // A null deck or entry list is read as empty.
        var deck = start.Deck ?? [];
        var dealt = start.DeckEntries ?? [];
        // The trainer rank may add partner slots to the deck.
        int extra = TrainerRank.Standing(content, owned)?.Slots ?? 0;
        // The start's extra slots must equal what the trainer rank grants now, zero when it has no
        // standing.
        if (start.Slots != extra)
            problems.Add($"The start's extra partner slots are {start.Slots}, not the trainer rank's {extra}.");
        // For example, a DeckMax of 4 with a rank granting 1 slot allows 5 partners.
        int max = content.Partners.DeckMax + extra;
        if (deck.Length > max)
            problems.Add($"A career brings at most {max} partners, not {deck.Length}.");
        if (dealt.Length != deck.Length)
            problems.Add($"The deck has {deck.Length} partners but {dealt.Length} entries.");

        var individual = content.Individual;
        for (int i = 0; i < deck.Length; i++)
        {
            var card = deck[i];
            // A null card is reported and skipped; later duplicate checks ignore it through
            // c?.Species.
            if (card == null) { problems.Add($"Partner {i + 1} is missing."); continue; }
            var species = Find(pack, card.Species);
            if (species == null) { problems.Add($"There's no species '{card.Species}'."); continue; }
            if (species.Legendary) problems.Add($"{species.Name} is legendary or mythical and can't be a partner for now.");
            if (species.Key == start.Species) problems.Add($"{species.Name} is the racer; a racer can't partner itself.");
            // Only earlier cards are compared, so each repeat is reported once, at its later
            // position.
            if (deck.Take(i).Any(c => c?.Species == card.Species)) problems.Add($"{species.Name} is in the deck twice.");

            if (card.Loan is { } loan)
            {
                // Counts borrowed cards before this one; at least one means this is a second.
                if (deck.Take(i).Count(c => FriendSlot.Borrowed(c)) >= 1) problems.Add($"{species.Name} is a second borrowed partner; a deck brings {1}.");
                // The card must be exactly one the server lent: the same loan, species,
                // bond level, nature and stars.
                if (!lent.Any(l => l.Loan?.Id == loan.Id && l.Species == card.Species && l.BondLevel == card.BondLevel
                    && l.Nature == card.Nature && l.Loan!.Stars == loan.Stars))
                    problems.Add($"{species.Name} (bond level {card.BondLevel}, {loan.Stars} stars) isn't a partner the server lent you for this career (loan {loan.Id}).");
                // A borrowed partner is dealt from no entry.
                if (i < dealt.Length && dealt[i] != 0) problems.Add($"{species.Name} is borrowed but dealt from entry {dealt[i]}.");
                // A borrowed partner isn't checked against the collection's best entry.
                continue;
            }

            var mine = owned.Best(card.Species);
            if (mine == null) { problems.Add($"You don't have {species.Name}."); continue; }
            var stamped = mine.Nature is { } auto && individual.Nature(auto) != null ? auto : null;
            // When the deck has no entry for this slot, the best entry's own id is used for the
            // merged test.
            bool merged = IsMerged(owned, i < dealt.Length ? dealt[i] : mine.Id, mine);
            if (card.BondLevel != mine.BondLevel) problems.Add($"{species.Name}'s bond level {card.BondLevel} isn't the collection's {mine.BondLevel}.");
            // With no nature on the card, only a merged entry passes; with one, it must be known
            // and raceable with this entry.
            if (card.Nature != stamped && !(card.Nature == null
                    ? merged
                    : individual.Nature(card.Nature) != null && mine.CanRaceWith(card.Nature)))
                problems.Add($"{species.Name}'s nature is {individual.Describe(stamped)}, not {individual.Describe(card.Nature)}.");
            // When the entry list is short, the entry checks are skipped here; the length mismatch
            // is already reported above.
            if (i < dealt.Length)
            {
                int entryId = dealt[i];
                var entry = owned.Entry(entryId);
                if (entry == null) problems.Add($"{species.Name}'s entry {entryId} isn't in the collection.");
                else if (entry.Species != card.Species) problems.Add($"Entry {entryId} is {Name(pack, entry.Species)}, not {species.Name}.");
                else if (entry.Id != mine.Id) problems.Add($"{species.Name} is dealt from entry {entryId}, not its best entry {mine.Id}.");
            }
        }
    }

    /// <summary>
    /// The coaches: at most one borrowed coach, and it must be one the server lent for
    /// this career, to the exact loan.
    /// </summary>
    private static void Coaches(ContentPack pack, CareerStart start, IReadOnlyList<CoachCard> lent, List<string> problems)
    {
        int borrowed = 0;
        // Cards without a loan are owned coaches and aren't checked.
        foreach (var card in start.Coaches ?? [])
        {
            if (card?.Loan is not { } loan) continue;
            string name = Name(pack, card.Species);
            // Every borrowed coach after the first gets its own line.
            if (++borrowed > 1) problems.Add($"{name} is a second borrowed coach; a career brings {1}.");
            if (!lent.Any(l => l.Loan?.Id == loan.Id && CoachLoans.Same(l, card)))
                problems.Add($"{name} isn't a coach the server lent you for this career (loan {loan.Id}).");
        }
    }

    /// <summary>
    /// What the start carries: the friendship gauges, the bag's balls and items, and the
    /// Egg. Each must be what the collection holds.
    /// </summary>
    private static void Carried(CareerContent content, ContentPack pack, CareerCollection owned, CareerStart start, List<string> problems)
    {
        // Keys missing on either side count as zero, so an extra key with a zero count isn't
        // reported.
        Same(start.Friends, owned.Friendship,
            (key, have, want) => $"{Name(pack, key)}'s friendship gauge is {have}, not the collection's {want}.", problems);
        Same(start.Bag, owned.Balls,
            (key, have, want) => $"The bag has {have} {content.WildRules.BallName(key)}, not the collection's {want}.", problems);
        Same(start.Items, owned.Items,
            (key, have, want) => $"The bag has {have} {content.WildRules.FindRule.Item(key)?.Name ?? key}, not the collection's {want}.", problems);

        var egg = start.Egg;
        // Carrying no Egg is always allowed.
        if (egg == null) return;
        var eggs = owned.Carriable(pack);
        if (eggs.Count == 0) problems.Add("The collection has no Egg to carry.");
        else if (!eggs.Contains(egg)) problems.Add($"The Egg ({Name(pack, egg.Species)}, {egg.Id}) isn't one in the collection's Egg box ({string.Join(", ", eggs.Select(e => $"{Name(pack, e.Species)}, {e.Id}"))}).");
    }

    // --- The Lure and the rumour -------------------------------------------

    /// <summary>
    /// The Lure must be paid for and on the collection's Lure offer; then the notices are
    /// posted again from the start's own seed, and the Lure and rumor it drew must be the
    /// ones the start carries.
    /// </summary>
    private static void Notices(CareerContent content, ContentPack pack, CareerCollection owned, CareerStart start, List<string> problems)
    {
        string? lured = start.Lure?.Species;
        // A Lure costs one from the collection's stock and must be on its current offer.
        if (start.Lure is { } promise)
        {
            if (owned.Lures < 1) problems.Add($"The collection has no Lure to spend on {Name(pack, promise.Species)}.");
            if (CareerNotices.Offer(content, owned).All(f => f.Species != promise.Species))
                problems.Add($"{Name(pack, promise.Species)} isn't on the Lure offer.");
            // A species that isn't featured isn't drawn from the seed, so its draw isn't compared.
            if (content.Lures.FeaturedFor(promise.Species) == null) lured = null;
        }

        CareerStart rebuilt;
        // The Lure and rumor are cleared so the notices are drawn again from the seed alone.
        try { rebuilt = CareerNotices.Post(start with { Lure = null, Rumor = null }, content, pack, owned,
            lured, true); }
        catch (ArgumentException e) { problems.Add(e.Message); return; }

        // Only a featured Lure is compared with the draw.
        if (start.Lure is { } chosen && lured != null && chosen != rebuilt.Lure)
            problems.Add($"The Lure brings {Describe(pack, chosen)}; the seed draws {Describe(pack, rebuilt.Lure)}.");
        if (start.Rumor != rebuilt.Rumor) problems.Add($"The rumor is {Describe(pack, start.Rumor)}; the seed draws {Describe(pack, rebuilt.Rumor)}.");
    }

    // --- Helpers ------------------------------------------------------------

    /// <summary>The stock the start carries and the collection's: the same count for every key either has.</summary>
    private static void Same(IReadOnlyDictionary<string, int>? have, IReadOnlyDictionary<string, int> owned, Func<string, int, int, string> say, List<string> problems)
    {
        have ??= new Dictionary<string, int>();
        // Sorted by ordinal order so the lines come out the same on every run.
        foreach (var key in have.Keys.Concat(owned.Keys).Distinct().Order(StringComparer.Ordinal))
        {
            int got = have.GetValueOrDefault(key);
            // A negative stock in the collection counts as zero.
            int stock = Math.Max(0, owned.GetValueOrDefault(key));
            if (got != stock) problems.Add(say(key, got, stock));
        }
    }

    private static string Describe(ContentPack pack, WildPromise? p) =>
        p is null ? "none" : $"{Name(pack, p.Species)} at the {p.Facility}, turns {p.From}-{p.To}{(p.Window is null ? "" : $" ({p.Window})")}";

    private static string Name(ContentPack pack, string key) => Find(pack, key)?.Name ?? key;

    private static Species? Find(ContentPack pack, string key) => pack.Species.FirstOrDefault(s => s.Key == key);
}
