/*
 * Builds one album page per shown, non-legendary species entry, listing the careers that raised
 * its Bond. A first pass groups every haul's bond growths by resolved collection id, taking the
 * career number from the hall entry with the same seed and racer. A second pass walks the shown
 * entries and attaches that grouping plus the Bond caps for the current and next star count. The
 * grouping dictionary is the only state the two passes share.
 */
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record AlbumCareer(
    int Career,
    ulong Seed,
    string Racer,
    string EndedAs,
    string Date,
    int From,
    int To,
    int Top)
{
    public bool Grew => To > From;
}

public sealed record AlbumPage(
    CollectionEntry Entry,
    int Bond,
    int Top,
    int? NextTop,
    IReadOnlyList<AlbumCareer> Careers)
{
    public bool AtTop => Bond >= Top;
    /// <summary>
    /// Never negative, so Bond 12 against Top 10 gives 0.
    /// </summary>
    public int ToGo => Math.Max(0, Top - Bond);
}

/// <summary>
/// One page per shown Pokémon that is not legendary, and one line per
/// career that helped raise its Bond, latest career first.
///
/// The career lines come from HaulRecord.Bonds and HallEntry.Career
/// (which career that was).
/// </summary>
public static class BondAlbum
{
    public static IReadOnlyList<AlbumPage> Pages(
        CareerCollection collection, CareerContent content, ContentPack pack)
    {
        var work = new Dictionary<int, List<AlbumCareer>>();
        for (int i = 0; i < collection.Hauls.Count; i++)
        {
            HaulRecord haul = collection.Hauls[i];
            if (haul.Bonds is not { Length: > 0 }) continue;   // hauls that kept no bonds
            HallEntry? entry = collection.Hall.FirstOrDefault(h =>
                h.Seed == haul.Seed && h.Racer == haul.Racer);
            // Without a positive hall career number, the haul's 1-based list position stands in,
            // so the third haul becomes career 3.
            int career = entry is { Career: > 0 } ? entry.Career : i + 1;
            foreach (BondGrowth g in haul.Bonds!)
            {
                // Resolving first lets growths recorded under different entry references land on
                // one page.
                int id = collection.Resolve(g.Entry);
                if (!work.TryGetValue(id, out List<AlbumCareer>? made))
                    work[id] = made = new List<AlbumCareer>();
                // Keeps one line per seed and racer for an id, so the first haul listed wins and
                // later repeats are dropped.
                if (made.Any(c => c.Seed == haul.Seed && c.Racer == haul.Racer)) continue;
                made.Add(new AlbumCareer(career, haul.Seed, haul.Racer,
                    entry?.Species, entry?.Date, g.From, g.To, g.Top));
            }
        }

        IndividualRules rules = content.Individual;
        int bondCap = content.Partners.BondLevelMax;
        var pages = new List<AlbumPage>();
        foreach (CollectionEntry e in collection.Shown(pack))
        {
            Species? species = pack.FindSpecies(e.Species);
            if (species is null || species.Legendary) continue;
            // Clamping keeps TopBond inside its star range, so 0 stars reads as 1 and overflow
            // reads as MaxStars.
            int stars = Math.Clamp(e.Stars, 1, rules.MaxStars);
            int topNow = rules.TopBond(stars, bondCap);
            // At MaxStars there is no next tier, so NextTop stays null.
            int? next = stars >= rules.MaxStars ? null : rules.TopBond(stars + 1, bondCap);
            AlbumCareer[] careers = work.TryGetValue(e.Id, out List<AlbumCareer>? made)
                ? made.OrderByDescending(c => c.Career).ToArray()
                : Array.Empty<AlbumCareer>();
            pages.Add(new AlbumPage(e, e.BondLevel, topNow, next, careers));
        }
        return pages;
    }
}
