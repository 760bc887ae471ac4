using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// What the setup screen shows and the validation it shares with the
/// start of a career. Pure data in and data out.
/// </summary>
public static class CareerSetup
{
    /// <summary>Pickables for the racer: every species that isn't legendary,
    /// in dex order.</summary>
    public static IReadOnlyList<Species> Racers(ContentPack pack)
        => pack.Species.Where(s => !s.Legendary).OrderBy(s => s.Id).ToArray();

    /// <summary>
    /// Pickables for a partner: the same pool as the racer's.
    /// </summary>
    public static IReadOnlyList<Species> Partners(ContentPack pack) => Racers(pack);

    /// <summary>The pack's species the collection owns, in dex order.</summary>
    public static IReadOnlyList<Species> Owned(ContentPack pack, CareerCollection collection)
    {
        // The set makes the ownership lookup constant time per species instead of a scan of the
        // collection.
        var owned = collection.Species.ToHashSet();
        return pack.Species.Where(s => owned.Contains(s.Key)).OrderBy(s => s.Id).ToArray();
    }

    public static PartnerCard? Card(CareerCollection collection, string species, string? nature = null)
        => collection.Best(species) is { } entry
            ? new PartnerCard(species, entry.BondLevel, nature is not null && entry.CanRaceWith(nature) ? nature : entry.Nature)
            : null;

    /// <summary>The family a species belongs to.</summary>
    public static string LineOf(CareerContent content, string species)
        => content.Evolutions.First(species);

    /// <summary>The deck card sharing this species' line, or null. The slot
    /// being edited never counts against itself.</summary>
    public static PartnerCard? SameLine(CareerContent content, IReadOnlyList<PartnerCard> deck, string species, int slot = -1)
    {
        var line = LineOf(content, species);
        for (var i = 0; i < deck.Count; i++)
            if (i != slot && LineOf(content, deck[i].Species) == line) return deck[i];
        return null;
    }

    /// <summary>A deck with no two partners in one line.</summary>
    public static PartnerCard[] OnePerLine(CareerContent content, IEnumerable<PartnerCard> deck)
    {
        var lines = new HashSet<string>();
        // HashSet.Add returns false for a line already seen, so the first card of each line is
        // kept and later ones are dropped. The deck's order is preserved.
        return deck.Where(c => lines.Add(LineOf(content, c.Species))).ToArray();
    }

    /// <summary>
    /// The natures the racer can race with, for the picker: its own first
    /// when the entry's list lacks it, then the list, keeping only what the
    /// content knows.
    /// </summary>
    public static IReadOnlyList<string> NatureChoices(CareerContent content, CollectionEntry entry)
    {
        var all = entry.NatureList.ToList();
        var own = entry.Nature;
        // The entry's own nature goes first only when its list lacks it. When the list already
        // holds it, the list's order stands.
        if (own is not null && !all.Contains(own)) all.Insert(0, own);
        // Distinct keeps the first occurrence, so the order built above survives the filter.
        return all.Where(n => content.Individual.Nature(n) is not null).Distinct().ToArray();
    }

    /// <summary>
    /// One racer's abilities, for the picker: its own first, then every
    /// ability of the entry's list that the species has.
    /// </summary>
    public static IReadOnlyList<string> AbilityChoices(Species species, CollectionEntry entry)
    {
        // The list is never empty: its first item is the entry's own ability when the species has
        // it, else the species' field ability. Duplicates from the entry's list are skipped.
        var all = new List<string> { OwnAbility(species, entry) ?? CareerField.Ability(species) };
        foreach (var key in entry.AbilityList)
            if (!all.Contains(key) && species.Abilities.Any(a => a.Key == key)) all.Add(key);
        return all;
    }

    /// <summary>
    /// The entry's own ability, as long as the species has it. Null when the
    /// entry carries none or the species doesn't know it.
    /// </summary>
    public static string? OwnAbility(Species? species, CollectionEntry? entry)
    {
        var key = entry?.Ability;
        return key is not null && (species is null || species.Abilities.Any(a => a.Key == key)) ? key : null;
    }

    /// <summary>
    /// The ability the racer races with: its own when nothing or the default
    /// was picked, the picked one when it is among <see cref="AbilityChoices"/>,
    /// else its own.
    /// </summary>
    public static string? RacedAbility(Species? species, CollectionEntry? entry, string? picked)
    {
        var own = OwnAbility(species, entry);
        // A pick equal to the default ability, meaning the entry's own or else the species' field
        // ability, resolves to the entry's own, which may be null. Missing species or entry also
        // give the own ability.
        if (picked is null || species is null || entry is null || picked == (own ?? CareerField.Ability(species))) return own;
        return AbilityChoices(species, entry).Contains(picked) ? picked : own;
    }

    /// <summary>
    /// The opening racer without asking: the starter's species if it is
    /// pickable, else the first pickable species the collection holds, else
    /// empty. What the setup screen pre-selects.
    /// </summary>
    public static string DefaultRacer(ContentPack pack, CareerCollection collection)
    {
        bool Pickable(string key)
        {
            var s = Find(pack, key);
            return s is not null && !s.Legendary;
        }

        // The starter is used only when its species is in the pack and is not legendary. Otherwise
        // entries are tried in collection order.
        if (collection.Starter is { } starter && Pickable(starter.Species)) return starter.Species;
        // An empty string comes back when no entry is pickable.
        return collection.Entries.Select(e => e.Species).FirstOrDefault(Pickable) ?? "";
    }

    /// <summary>
    /// The deck filled from the collection: first one partner for each
    /// facility specialty the deck doesn't cover, highest bond first, then
    /// that facility's stat, then dex order; then the rest by bond, one per
    /// line, up to the deck's slots.
    /// </summary>
    public static PartnerCard[] FillDeck(CareerContent content, ContentPack pack, string racer,
                                         IReadOnlyList<PartnerCard> deck, CareerCollection collection)
    {
        var result = deck.ToList();
        var slots = DeckSlots(content, collection);
        // Owned candidates exclude the racer and any line already in the deck. They are ordered by
        // bond, highest first, then by the best entry's id.
        var owned = Owned(pack, collection)
            .Where(s => !s.Legendary && s.Key != racer && SameLine(content, result, s.Key) is null)
            .OrderByDescending(s => collection.Best(s.Key).BondLevel)
            .ThenBy(s => collection.Best(s.Key).Id)
            .ToList();
        // Specialties the passed deck already covers are not filled again. Deck species the pack
        // doesn't know cover nothing.
        var covered = deck.Select(c => Find(pack, c.Species))
                          .Where(s => s is not null)
                          .Select(s => content.Specialty(s!))
                          .ToHashSet();

        // Facilities are filled in index order and stop once the slots are used up, so with few
        // slots the later facilities may get no partner.
        for (var f = 0; f < content.Rules.Facilities.Length && result.Count < slots; f++)
        {
            if (covered.Contains(f)) continue;
            var stat = (int)content.Rules.Facilities[f].Stat;
            // Among owned species of this specialty the highest bond wins, then the higher stat
            // for this facility, then the lower dex number.
            if (owned.Where(s => content.Specialty(s) == f).OrderByDescending(s => collection.Best(s.Key).BondLevel).ThenByDescending(s => s.Stats[stat]).ThenBy(s => s.Id)
                     .FirstOrDefault() is not { } pick) continue;
            result.Add(Card(collection, pick.Key)!);
            // Drops every owned species in the picked partner's line, not just the pick. Without
            // this, the specialty loop and the fill loop below could both add two partners from
            // one family.
            owned.RemoveAll(s => LineOf(content, s.Key) == LineOf(content, pick.Key));
            covered.Add(f);
        }

        foreach (var pick in owned)
        {
            // The remaining partners fill the slots in the owned list's order: bond, then entry
            // id.
            if (result.Count >= slots) break;
            // Checks against the growing result, since two owned species could share a line not
            // seen in the passed deck.
            if (SameLine(content, result, pick.Key) is not null) continue;
            result.Add(Card(collection, pick.Key)!);
        }
        return result.ToArray();
    }

    /// <summary>
    /// The collection entry the racer rides on: the asked entry when it
    /// holds the racer, else the collection's best of the racer.
    /// </summary>
    public static CollectionEntry? RacerEntry(CareerCollection collection, string racer, int entry = 0)
    {
        var e = collection.Entry(entry);
        return e is not null && e.Species == racer ? e : collection.Best(racer);
    }

    /// <summary>The highest bond an entry's stars reach under the rules'
    /// maximum.</summary>
    public static int TopBond(CareerContent content, CollectionEntry e)
        => content.Individual.TopBond(e.Stars, content.Partners.BondLevelMax);

    /// <summary>
    /// The deck's capacity under the trainer's rank.
    /// </summary>
    public static int DeckSlots(CareerContent content, CareerCollection collection)
        => TrainerRank.DeckSlots(content, collection);

    /// <summary>The start a run begins from, validated. Player picks come
    /// in as strings.</summary>
    public static CareerStart Start(string racer, ulong seed,
                                    IReadOnlyList<PartnerCard> deck,
                                    CareerCollection? collection = null,
                                    string? collectionName = null,
                                    ContentPack? pack = null, int entry = 0,
                                    CareerContent? content = null,
                                    IReadOnlyList<HallEntry>? coaches = null,
                                    string? nature = null,
                                    string? difficulty = null,
                                    string? ability = null,
                                    // The Egg the trip carries by its box id: 0 carries none, null the box's default.
                                    int? egg = null,
                                    // A borrowed coach, its lesson slot and its card.
                                    (int Slot, CoachCard Card)? borrowed = null)
    {
        var member = StartWithout(racer, seed, deck, collection, collectionName, pack, entry, content, nature, ability, egg);

        // The difficulty the trip runs under: the one picked when the rules
        // know it, else the rules' default.
        var easiest = content?.Scenario.Difficulty;
        // An unknown or absent difficulty name falls back to the rules' default level. Without
        // difficulty rules the start is left unchanged.
        if (easiest is not null) member =
            member with { Difficulty = (easiest.Get(difficulty) ?? easiest.DefaultLevel).Key };
        // A first career is flagged on the start.
        if (IsFirstCareer(content, collection)) member = member with { FirstCareer = true };

        // Coaches come either as Hall picks alone or with one borrowed
        // coach in its own slot.
        var coach = coaches ?? [];
        if (borrowed is not { } loan)
        {
            var picks = coach.OfType<HallEntry>().ToArray();
            // With no Hall picks and no loan the start carries no coaches, and content and pack
            // are not needed.
            if (picks.Length == 0) return member;
            return content is null || pack is null
                ? throw new System.ArgumentException("Coaches need the career content and the race pack.")
                : member with { Coaches = picks.Select(h => CoachPicks.Card(content, h, pack, true)).ToArray() };
        }

        // The borrowed card in its slot, the Hall picks kept in the others.
        if (!CoachLoans.Borrowed(loan.Card))
            throw new System.ArgumentException("A borrowed coach carries its loan.");
        // Both the loan path and the Hall path need content and pack to build the coach cards.
        if (content is null || pack is null)
            throw new System.ArgumentException("Coaches need the career content and the race pack.");
        var cards = new List<CoachCard>();
        // Runs to whichever is larger, the Hall pick count or the loan slot plus one, so a loan
        // placed past the end of the picks still gets its turn. For example, with one Hall pick
        // and the loan in slot 1, the loop runs for slots 0 and 1. Empty Hall slots add nothing.
        for (var slot = 0; slot < System.Math.Max(coach.Count, loan.Slot + 1); slot++)
            if (slot == loan.Slot) cards.Add(loan.Card);
            else if (slot < coach.Count && coach[slot] is { } kept) cards.Add(CoachPicks.Card(content, kept, pack, true));
        return member with { Coaches = cards.ToArray() };
    }

    private static CareerStart StartWithout(string racer, ulong seed,
                                            IReadOnlyList<PartnerCard> deck,
                                            CareerCollection? collection,
                                            string? collectionName, ContentPack? pack, int entry,
                                            CareerContent? content, string? picked, string? pickedAbility,
                                            int? eggPick)
    {
        // A nature the content no longer holds empties the card's nature.
        if (content is not null)
            deck = deck.Select(c => c.Nature is null || content.Individual.Nature(c.Nature) is not null ? c : c with { Nature = null }).ToArray();

        // Without a collection, the start holds only racer, seed and deck: not shiny, no egg, no
        // entry and no items.
        if (collection is null) return new CareerStart(racer, seed, false, deck.ToArray());
        // The egg the trip carries: the box's default when none was picked,
        // none for 0, else the picked one, which the box must hold.
        var egg = eggPick is null ? collection.DefaultEgg(pack)
            : eggPick == 0 ? null
            : (collection.Carriable(pack).FirstOrDefault(e => e.Id == eggPick)
                ?? throw new System.ArgumentException($"The Egg box has no Egg {eggPick} to carry."));

        // The asked entry applies only when it holds the racer; otherwise the racer's best entry
        // is used, or null when none.
        var entryAsked = RacerEntry(collection, racer, entry);
        var species = pack is null ? null : pack.Species.FirstOrDefault(s => s.Key == racer);
        // The picked nature when the entry can race with it, else the
        // entry's own.
        var nature = picked is not null && entryAsked is not null && entryAsked.CanRaceWith(picked) ? picked : entryAsked?.Nature;
        // A nature the content doesn't know is dropped; the ability is the
        // one the racer races with.
        nature = nature is not null && (content is null || content.Individual.Nature(nature) is not null) ? nature : null;
        var ability = RacedAbility(species, entryAsked, pickedAbility);
        // A missing entry counts as 1 star. Stars are held between 1 and the content's MaxStars,
        // and without content there is no upper bound.
        var level = System.Math.Clamp(entryAsked?.Stars ?? 1, 1, content?.Individual.MaxStars ?? int.MaxValue);
        return new CareerStart(racer, seed, entryAsked?.Shiny ?? false, deck.ToArray(),
                               collection.Friendship.Count == 0 ? null
                               : collection.Friendship.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value),
                               egg,
                               collection.Balls.Count == 0 ? null
                               : collection.Balls.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value),
                               collectionName,
                               level,
                               nature,
                               ability,
                               entryAsked?.Id ?? 0,
                               Items: (Dictionary<string, int>?)(collection.Items.Count == 0 ? null
                               : collection.Items.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value)),
                               // The deck's entries by id, 0 for a borrowed friend or
                               // a species the collection lacks.
                               DeckEntries: deck.Count == 0 ? null
                               : deck.Select(c => FriendSlot.Borrowed(c) ? 0 : collection.Best(c.Species)?.Id ?? 0).ToArray(),
                               Slots: content is null ? 0 : TrainerRank.Standing(content, collection)?.Slots ?? 0);
    }

    /// <summary>The strongest stat a species has, first by index on ties.</summary>
    public static Stat BestStat(Species s)
    {
        var best = 0;
        // Five stats, indexes 0 to 4. The strict comparison keeps the lower index on a tie, so
        // equal stats at 1 and 3 give 1.
        for (var i = 1; i < 5; i++)
            if (s.Stats[i] > s.Stats[best]) best = i;
        return (Stat)best;
    }

    /// <summary>The stat that earns a partner's bonus in this scenario.</summary>
    public static Stat PartnerStat(CareerContent content, Species s)
        => content.Rules.Facilities[content.Specialty(s)].Stat;

    /// <summary>
    /// Why a species doesn't fit a slot, or null if it does. Shared by the
    /// setup screen's picker and <see cref="Check"/> so the two can't drift.
    /// </summary>
    public static string? WhyNotPartner(CareerContent content, string racer,
                                        IReadOnlyList<PartnerCard> deck, Species candidate, int slot,
                                        CareerCollection? collection = null, ContentPack? pack = null)
    {
        if (collection is not null && !collection.Owns(candidate.Key))
            return CareerText.Format("setup.not-owned", ("name", NameOf(candidate)));
        if (candidate.Legendary) return CareerText.Format("setup.partner.legendary", ("name", NameOf(candidate)));
        if (candidate.Key == racer) return CareerText.Format("setup.partner.is-racer", ("name", NameOf(candidate)));
        // The same exclusion applies, so re-picking the species already in the slot is allowed.
        for (var i = 0; i < deck.Count; i++)
            if (i != slot && deck[i].Species == candidate.Key) return CareerText.Format("setup.partner.in-deck", ("name", NameOf(candidate)));
        // The edited slot is excluded, so swapping a card for another of the same line in that
        // slot passes.
        if (SameLine(content, deck, candidate.Key, slot) is { } dup)
            return CareerText.Format("setup.partner.same-line",
                ("name", NameOf(candidate)), ("other", pack?.FindSpecies(dup.Species) is { } s ? NameOf(s)
                    : CareerText.Name("species", dup.Species, dup.Species)));
        var slots = DeckSlots(content, collection);
        // A slot at or past the deck's end means adding a new card, which is refused once the deck
        // is at capacity. Replacing an existing slot is never refused for capacity.
        if (slot >= deck.Count && deck.Count >= slots) return CareerText.Format("setup.partner.full", slots);
        return null;
    }

    /// <summary>
    /// Lines for everything the setup would reject. Empty means the career
    /// starts.
    /// </summary>
    public static IReadOnlyList<string> Check(CareerContent content, ContentPack pack, string racer,
                                              IReadOnlyList<PartnerCard> deck,
                                              CareerCollection? collection = null, string? nature = null,
                                              int racerEntry = 0, string? difficulty = null, string? ability = null)
    {
        var lines = new List<string>();
        if (WhyNotDifficulty(content, difficulty, collection) is { } diff) lines.Add(diff);
        var racerSpecies = Find(pack, racer);
        if (racerSpecies is null) lines.Add(CareerText.Format("setup.check.no-species", ("species", racer)));
        else if (racerSpecies.Legendary) lines.Add(CareerText.Format("setup.check.racer-legendary", ("name", NameOf(racerSpecies))));
        // The nature is checked only when the racer is owned, so an unowned racer yields a single
        // "not owned" line.
        if (racerSpecies is not null && collection is not null && !collection.Owns(racer))
            lines.Add(CareerText.Format("setup.not-owned", ("name", NameOf(racerSpecies))));
        else if (racerSpecies is not null && collection is not null && nature is not null
                 && RacerEntry(collection, racer, racerEntry) is { } racerEntry2 && !racerEntry2.CanRaceWith(nature))
            lines.Add(NotCaught(content, racerSpecies, nature));
        // Checked only for an owned racer whose entry resolves. Otherwise the ability is not
        // judged here.
        if (racerSpecies is not null && collection is not null && ability is not null && collection.Owns(racer)
            && RacerEntry(collection, racer, racerEntry) is { } asked && !AbilityChoices(racerSpecies, asked).Contains(ability))
            // The picked ability is none the racer's entry offers.
            lines.Add(CareerText.Format("setup.check.ability-not-caught",
                ("name", NameOf(racerSpecies)), ("ability", CareerText.Name("ability", ability, racerSpecies.Abilities.FirstOrDefault(a => a.Key == ability)?.Name ?? ability))));

        var rules = content.Partners;
        var slots = DeckSlots(content, collection);
        // Too many partners is reported once here, and each card is still checked below.
        if (deck.Count > slots) lines.Add(CareerText.Format("setup.check.too-many", slots, ("count", deck.Count)));

        for (var i = 0; i < deck.Count; i++)
        {
            var card = deck[i];
            var s = Find(pack, card.Species);
            if (s is null) { lines.Add(CareerText.Format("setup.check.no-species", ("species", card.Species))); continue; }
            if (s.Legendary) lines.Add(CareerText.Format("setup.partner.legendary", ("name", NameOf(s))));
            if (s.Key == racer) lines.Add(CareerText.Format("setup.check.partner-itself", ("name", NameOf(s))));
            // Take(i) looks only at earlier cards, so a repeat is reported once, at its later
            // position.
            if (deck.Take(i).Any(c => c.Species == card.Species)) lines.Add(CareerText.Format("setup.check.twice", ("name", NameOf(s))));
            if (card.BondLevel < 1 || card.BondLevel > rules.BondLevelMax) lines.Add(CareerText.Format("setup.check.bond-range", ("name", NameOf(s)), ("level", card.BondLevel), ("max", rules.BondLevelMax)));
            // A borrowed friend is not in the collection, so only the bond
            // range is asked of it, and the deck holds at most one.
            if (collection is null) continue;
            if (FriendSlot.Borrowed(card))
            {
                // Only the second and later borrowed friends are reported, so a deck with three
                // friends yields two lines.
                if (deck.Take(i).Count(FriendSlot.Borrowed) >= 1)
                    lines.Add(CareerText.Format("setup.check.one-friend", ("name", NameOf(s))));
                continue;
            }
            if (collection.Best(card.Species) is not { } have)
                lines.Add(CareerText.Format("setup.not-owned", ("name", NameOf(s))));
            else if (have.BondLevel != card.BondLevel)
                lines.Add(CareerText.Format("setup.check.bond-differs",
                    ("name", NameOf(s)), ("have", have.BondLevel), ("asked", card.BondLevel)));
            else if (!have.CanRaceWith(card.Nature))
                lines.Add(card.Nature is null
                    ? CareerText.Format("setup.check.nature-differs", ("name", NameOf(s)), ("have", content.Individual.Describe(have.Nature)), ("asked", content.Individual.Describe(card.Nature)))
                    : NotCaught(content, s, card.Nature));
        }
        return lines;
    }

    /// <summary>
    /// Whether this is a first career under difficulty rules that ease the
    /// first trip. False without content or without difficulty rules.
    /// </summary>
    public static bool IsFirstCareer(CareerContent? content, CareerCollection? collection)
        => content is not null && content.Scenario.Difficulty?.EasesFirst(collection) is true;

    /// <summary>
    /// The difficulties the scenario holds: whether each is open, how many
    /// hauls off one that isn't is, its pays and whether it is the default.
    /// Empty when the rules name none.
    /// </summary>
    public static IReadOnlyList<DifficultyChoice> Difficulties(CareerContent content, CareerCollection collection)
    {
        var rules = content.Scenario.Difficulty;
        if (rules is null) return System.Array.Empty<DifficultyChoice>();
        return rules.Levels.Select(l => new DifficultyChoice(
            l, rules.IsOpen(l, collection),
            rules.IsOpen(l, collection) ? 0 : System.Math.Max(0, l.Unlock - (collection?.Hauls.Count ?? 0)),
            rules.OptionalPay(l), rules.GoalPay(l), l == rules.DefaultLevel)).ToArray();
    }

    /// <summary>
    /// Why a named difficulty won't start, or null when it does or none was
    /// named. Unknown ones and ones the collection hasn't opened are refused.
    /// </summary>
    public static string? WhyNotDifficulty(CareerContent content, string? difficulty, CareerCollection? collection)
    {
        if (difficulty is null) return null;
        var rules = content.Scenario.Difficulty;
        if (rules is null) return null;
        var level = rules.Get(difficulty);
        if (level is null) return CareerText.Format("setup.difficulty.unknown", ("difficulty", difficulty));
        if (rules.IsOpen(level, collection)) return null;
        // The count shown is never below 1, even when the hauls already reach Unlock but the level
        // is still closed. For example, Unlock 3 with 1 haul gives 2, and Unlock 3 with 5 hauls
        // gives 1.
        var need = System.Math.Max(1, level.Unlock - (collection?.Hauls.Count ?? 0));
        // The "opens once" text is used only for a level that needs exactly one haul in total. A
        // level with a higher Unlock that is one haul away gets the counted text.
        return need == 1 && level.Unlock == 1
            ? CareerText.Format("setup.difficulty.opens-once", ("difficulty", CareerShown.Shown(level)))
            : CareerText.Format("setup.difficulty.opens-after", need, ("difficulty", CareerShown.Shown(level)));
    }

    /// <summary>The line for a nature the collection hasn't caught, with a
    /// nature's own text where one exists.</summary>
    private static string NotCaught(CareerContent content, Species species, string nature)
    {
        // A nature with its own text key uses that line; every other nature uses the shared one.
        var key = CareerText.Has($"setup.check.not-caught.{nature}") ? $"setup.check.not-caught.{nature}" : "setup.check.not-caught";
        return CareerText.Format(key, ("nature", CareerText.Name("nature", nature, content.Individual.Nature(nature)?.Name ?? nature)), ("name", NameOf(species)));
    }

    private static string NameOf(Species species) => CareerText.Name("species", species.Key, species.Name);

    /// <summary>
    /// The setup screen's search box. A number finds its dex number; other
    /// text finds names starting with it first, then names or keys holding
    /// it. The type and stat filters narrow the same list. Ordered by match,
    /// then by the filtered stat, highest first, when one is set, then by
    /// dex number.
    /// </summary>
    public static IReadOnlyList<Species> Search(IEnumerable<Species> pool, RosterQuery query,
                                                System.Func<Species, Stat>? statOf = null)
    {
        statOf ??= BestStat;
        var text = query.Text.Trim().TrimStart('#');
        // Only a string made entirely of ASCII digits is read as a dex number. NumberStyles.None
        // refuses signs and spaces. "#25" becomes 25, but a run of digits too long for an int
        // fails TryParse, leaves dexNo null, and is then matched as name text.
        int? dexNo = text.Length > 0 && text.All(char.IsAsciiDigit) && int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d : null;
        var needle = Fold(text);
        var hits = new List<(Species Species, int Rank)>();

        foreach (var species in pool)
        {
            if (!string.IsNullOrEmpty(query.Type) && !species.Types.Contains(query.Type, System.StringComparer.OrdinalIgnoreCase)) continue;
            if (query.Stat is { } stat && statOf(species) != stat) continue;
            // No text, everything passes at the same rank.
            int rank;
            // With empty text, type and stat filters alone decide, and every hit ranks 0, so the
            // order falls to the stat and dex number.
            if (needle.Length == 0) rank = 0;
            else if (dexNo is { } n) { if (species.Id != n) continue; rank = 0; }
            else
            {
                var name = Fold(species.Name);
                // A name starting with the text ranks 0 and a name or key containing it ranks 1,
                // so prefix matches come first.
                if (name.StartsWith(needle, System.StringComparison.Ordinal)) rank = 0;
                else if (name.Contains(needle, System.StringComparison.Ordinal) || Fold(species.Key).Contains(needle, System.StringComparison.Ordinal)) rank = 1;
                else continue;
            }
            hits.Add((species, rank));
        }

        // Rank first, then the filtered stat highest first when one is set, with the dex number
        // breaking the remaining ties.
        var sorted = hits.OrderBy(h => h.Rank);
        var ordered = query.Stat is { } st
            ? sorted.ThenByDescending(h => h.Species.Stats[(int)st]).ThenBy(h => h.Species.Id)
            : sorted.ThenBy(h => h.Species.Id);
        return ordered.Select(h => h.Species).ToArray();
    }

    /// <summary>
    /// Lower-cased ASCII letters and digits with the marks removed, for
    /// matching a typed query against names.
    /// </summary>
    public static string Fold(string s)
    {
        var b = new System.Text.StringBuilder(s.Length);
        // The female and male signs come out as the letters f and m so a
        // search can find them.
        var decomposed = s.Normalize(System.Text.NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var c = decomposed[i];
            // These signs are not letters and would otherwise vanish, making names that differ
            // only by them indistinguishable.
            if (c == '\u2640') b.Append('f');
            else if (c == '\u2642') b.Append('m');
            else if (char.IsAsciiLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c));
        }
        return b.ToString();
    }

    /// <summary>
    /// The deck topped up from the content's automatic deck, at most one
    /// partner per specialty and per line, never past the rules' deck
    /// maximum.
    /// </summary>
    public static PartnerCard[] FillGaps(CareerContent content, ContentPack pack, string racer,
                                         IReadOnlyList<PartnerCard> deck, int bondLevel)
    {
        var result = deck.ToList();
        // Specialties already in the deck block another partner of the same specialty. Unknown
        // species contribute none.
        var families = deck.Select(c => Find(pack, c.Species)).Where(s => s is not null)
                           .Select(s => content.Specialty(s!)).ToHashSet();
        foreach (var card in content.AutoDeck(pack, racer, bondLevel))
        {
            // Bounded by the rules' deck maximum, not by the trainer's deck slots.
            if (result.Count >= content.Partners.DeckMax) break;
            // One per specialty and one per line.
            var s = pack.GetSpecies(card.Species);
            // Skips an auto card whose specialty or line is already present, so the result holds
            // at most one of each among added cards.
            if (families.Contains(content.Specialty(s)) || SameLine(content, result, card.Species) is not null) continue;
            result.Add(card);
            families.Add(content.Specialty(s));
        }
        return result.ToArray();
    }

    /// <summary>A setup as the JSON a save keeps: the racer, the deck, the
    /// collection's name, the racer's entry, the Hall coaches, the picked
    /// nature, difficulty and ability, and a borrowed coach whose card
    /// carries its loan.
    /// </summary>
    public static string Remember(string racer, IReadOnlyList<PartnerCard> deck,
                                  string? collection = null, int entry = 0,
                                  IReadOnlyList<CoachKey>? coaches = null,
                                  string? nature = null,
                                  string? difficulty = null,
                                  string? ability = null,
                                  CoachBorrowed? borrowed = null)
        => System.Text.Json.JsonSerializer.Serialize(new SetupMemory(
            racer, deck.ToArray(), collection, entry,
            coaches is { } picked && picked.Any(c => c is not null)
                ? picked.Select(c => c ?? new CoachKey(0, "")).ToArray() : null,
            nature, difficulty, ability,
            borrowed?.Card is { Loan: not null } ? borrowed : null), CareerRun.SaveOptions);

    /// <summary>
    /// A remembered setup read back and checked against the pack, the
    /// content and the collection: a racer that can't race is dropped, as
    /// are unknown, legendary and repeated partners, and each kept partner
    /// is the collection's own card. Null when nothing readable is there.
    /// </summary>
    public static SetupMemory? Recall(CareerContent content, ContentPack pack, string? json, CareerCollection? collection = null)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        SetupMemory? record;
        // Only JSON errors are turned into null. Any other exception from deserializing
        // propagates.
        try { record = System.Text.Json.JsonSerializer.Deserialize<SetupMemory>(json, CareerRun.SaveOptions); }
        catch (System.Text.Json.JsonException) { return null; }
        if (record is null) return null;

        var r = Find(pack, record.Racer ?? "");
        var racer = r is not null && !r.Legendary && (collection is null || collection.Owns(r.Key)) ? r.Key : null;
        var rules = content.Partners;
        var slots = DeckSlots(content, collection);
        var deck = new List<PartnerCard>();
        foreach (var c in record.Deck ?? System.Array.Empty<PartnerCard>())
        {
            // Uses continue rather than break, so the rest of the saved deck is still read, but
            // nothing more is added once the slots are full.
            if (c is null || deck.Count >= slots) continue;
            var s = Find(pack, c.Species);
            // The racer, unknown and legendary species, and a repeated species are skipped. The
            // first copy of a species wins.
            if (s is null || s.Legendary || s.Key == racer || deck.Any(x => x.Species == s.Key)) continue;
            // A borrowed friend is kept as saved, once, when a collection is
            // checked and its bond is in range.
            if (FriendSlot.Borrowed(c))
            {
                // At most one borrowed friend is kept, and only when a collection is checked.
                // Without a collection a borrowed card is dropped entirely.
                if (collection is not null && FriendSlot.Friend(deck) is null && c.BondLevel >= 1 && c.BondLevel <= rules.BondLevelMax)
                    deck.Add(c with { Nature = content.Individual.Nature(c.Nature) is not null ? c.Nature : null });
                continue;
            }
            // Without a collection the saved bond is clamped to the rules.
            if (collection is null) { deck.Add(new PartnerCard(s.Key, System.Math.Clamp(c.BondLevel, 1, rules.BondLevelMax), content.Individual.Nature(c.Nature) is not null ? c.Nature : null)); continue; }
            // Otherwise the collection's own card of the species.
            {
                // The collection's bond replaces the saved one. A species the collection lacks
                // gives null here and is dropped.
                if (Card(collection, s.Key, content.Individual.Nature(c.Nature) is not null ? c.Nature : null) is { } have) deck.Add(have);
            }
        }
        // The saved entry counts only when it holds the racer; the nature
        // and ability only when the racer's entry can race with them.
        var entryNo = racer is not null ? collection?.Entry(record.Entry)?.Species == racer ? collection.Entry(record.Entry)!.Id : 0 : 0;
        var nature = record.Nature is not null && racer is not null && collection is not null
            && content.Individual.Nature(record.Nature) is not null
            && RacerEntry(collection, racer, entryNo) is { } asked && asked.CanRaceWith(record.Nature)
            ? record.Nature : null;
        var ability = record.Ability is not null && racer is not null && collection is not null
            && RacedAbility(Find(pack, racer), RacerEntry(collection, racer, entryNo), record.Ability) == record.Ability
            && record.Ability != OwnAbility(Find(pack, racer), RacerEntry(collection, racer, entryNo))
            ? record.Ability : null;

        // Hall coaches are kept only where the Hall would still offer them.
        CoachKey[]? coaches = null;
        if (collection is not null && racer is not null && content.Coaches.On && record.Coaches is { Length: > 0 } keys)
        {
            var on = RacerEntry(collection, racer, entryNo)?.Id ?? 0;
            // Two Hall coach slots. Each candidate is checked against the picks already placed in
            // the earlier slots, so a conflict drops the later one.
            var at = new HallEntry?[2];
            for (var i = 0; i < System.Math.Min(keys.Length, 2); i++)
                if (keys[i] is { Racer.Length: > 0 } key && collection.Hall.FirstOrDefault(key.Is) is { } saved
                    && CoachPicks.WhyNot(content, saved, on, at, i, pack) is null) at[i] = saved;
            // Cleared slots are written as CoachKey(0, "") so each kept pick stays at its slot
            // index.
            if (at.Any(x => x is not null)) coaches = at.Select(x => x?.Key ?? new CoachKey(0, "")).ToArray();
        }
        // A borrowed coach is kept only with its loan, a valid lesson, a slot
        // in range and a species the pack knows; its slot clears the Hall
        // pick there, and no Hall pick left clears them all.
        CoachBorrowed? loan = null;
        if (collection is not null && racer is not null && content.Coaches.On && record.Borrowed is { } lent
            && lent.Slot is >= 0 and < 2 && lent.Card is { Loan: not null } card && card.Teaches is { Valid: true }
            && Find(pack, card.Species) is not null)
        {
            loan = lent;
            // The borrowed coach takes its slot, so the Hall pick saved there is blanked.
            if (coaches is not null && lent.Slot < coaches.Length) coaches[lent.Slot] = new CoachKey(0, "");
            // When blanking leaves no Hall pick at all, the coach list becomes null, matching what
            // Remember writes for no picks.
            if (coaches is not null && coaches.All(k => k.Racer.Length == 0)) coaches = null;
        }
        // A saved difficulty is kept only while it may still be started.
        var difficulty = record.Difficulty is { } pick && WhyNotDifficulty(content, pick, collection) is null ? pick : null;
        return new SetupMemory(racer ?? "", deck.ToArray(), record.Collection, entryNo, coaches, nature, difficulty, ability, loan);
    }

    /// <summary>
    /// A species by its key, or null when the pack doesn't know it.
    /// </summary>
    private static Species? Find(ContentPack pack, string key) => pack.Species.FirstOrDefault(s => s.Key == key);
}
