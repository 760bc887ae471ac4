/*
 * Works out how much each partner in a finished career's starting deck gains in bond level, then
 * writes those gains into the saved collection and checks the growth settings for problems. Growth
 * only reads the collection and returns BondGrowth records holding the entry id, the old level,
 * the new level and the cap. Grow takes those records and raises the stored levels, so Growth must
 * run before Grow for From to show the level before the career.
 */
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>Grow the whole deck at once: adds, never shrinks, capped by the Pokemon's bond-levels rule.</summary>
public static class CareerBonds
{
	public static IReadOnlyList<BondGrowth> Growth(this CareerCollection collection, CareerRun run, CareerResult result)
	{
		CareerStart start = run.Start;
		// With no collection, an empty deck or an unfinished run, nothing grows.
		if (start.Collection == null || start.Deck == null || start.Deck.Length == 0 || !run.IsOver) return Array.Empty<BondGrowth>();
		CareerContent content = run.Content;
		int by = content.Partners.Grows.For(result);
		if (by <= 0) return Array.Empty<BondGrowth>();
		List<BondGrowth> growth = new();
		for (int slot = 0; slot < start.Deck.Length; slot++)
		{
			PartnerCard deck = start.Deck[slot];
			if (FriendSlot.Borrowed(deck)) continue; // borrowed from a friend
			// A pinned entry at the same slot is used only if its species still matches the deck
			// card; otherwise the best entry of that species is used.
			CollectionEntry? entry = start.DeckEntries != null && slot < start.DeckEntries.Length
				&& collection.Entry(start.DeckEntries[slot]) is { } pinned && pinned.Species == deck.Species
					? pinned : collection.Best(deck.Species);
			// If two slots resolve to the same entry, that entry grows only once.
			if (entry == null || growth.Any(b => b.Entry == entry.Id)) continue;
			int top = CareerSetup.TopBond(content, entry);
			// With level 3, a gain of 2 and a cap of 4, To is min(4, 5) = 4; with a cap of 2, the
			// Max keeps To at 3, so a level never drops.
			growth.Add(new BondGrowth(entry.Id, entry.Species, entry.BondLevel, Math.Max(entry.BondLevel, Math.Min(top, entry.BondLevel + by)), top));
		}
		return growth;
	}

	/// <summary>Write level bumps into the saved collection.</summary>
	public static void Grow(this CareerCollection collection, IEnumerable<BondGrowth> bonds)
	{
		foreach (BondGrowth bond in bonds)
		{
			int id = collection.Resolve(bond.Entry);
			int slot = collection.Entries.FindIndex(e => e.Id == id);
			// Levels are only raised, so applying the same growth twice changes nothing, and
			// entries that can't be found are skipped.
			if (slot >= 0 && collection.Entries[slot].BondLevel < bond.To)
				collection.Entries[slot] = collection.Entries[slot] with { BondLevel = bond.To };
		}
	}

	/// <summary>
	/// Returns a readable message for each broken setting, or an empty list when the settings are
	/// fine.
	/// </summary>
	public static IReadOnlyList<string> CheckBondGrowth(this CareerContent content)
	{
		List<string> problems = new();
		BondGrowthRules growth = content.Partners.Grows;
		if (growth.Career < 0 || growth.EveryGoal < 0)
			problems.Add($"partners.json growth: career {growth.Career} and everyGoal {growth.EveryGoal} can't be negative");
		if (growth.EveryGoal < growth.Career)
			problems.Add($"partners.json growth: everyGoal {growth.EveryGoal} is less than career {growth.Career}");
		if (growth.EveryGoal >= content.Partners.BondLevelMax)
			problems.Add($"partners.json growth: everyGoal {growth.EveryGoal} tops out a partner in one career (bond levels 1-{content.Partners.BondLevelMax})");
		return problems;
	}
}
