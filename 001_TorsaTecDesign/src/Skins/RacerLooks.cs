using TorsaTec.Career;

namespace TorsaTec.Design.Skins;

/// <summary>
/// A racer's look: its key, its kind, the skin behind it (none for the two per-species looks), the progress toward it
/// and whether it is owned.
/// </summary>
public sealed record RacerLook(string Key, LookKind Kind, Skin? Skin, SkinProgress? Progress, bool Owned)
{
    /// <summary>
    /// The wear key: <c>null</c> on the two per-species looks; otherwise the progress's wear, falling back to the
    /// skin's own key.
    /// </summary>
    public string? Wear => Skin is null ? null : Progress?.Wear ?? Skin.Key;

    /// <summary>
    /// Whether this look wears shiny: the shiny card and the rare shiny.
    /// </summary>
    public bool Shiny => Kind is LookKind.Shiny or LookKind.RareShiny;

    /// <summary>
    /// The special's tier, <c>0</c> for every other kind of look.
    /// </summary>
    public int Tier => Kind == LookKind.Special ? Skin!.Tier : 0;
}

/// <summary>
/// The racer's looks for a table.
/// </summary>
public static class RacerLooks
{
    /// <summary>
    /// The two per-species keys, which have no skin behind them.
    /// </summary>
    public const string Normal = "normal", Shiny = "shiny";
    /// <summary>
    /// The goal counts a career can advance; CountsToward skips looks whose goal count is not
    /// listed here.
    /// </summary>
    private static readonly string[] CareerCounts = ["wins", "careers", "streak", "dex", "event-races", "event-wins"];

    /// <summary>
    /// The racer's looks of <paramref name="line"/> (the species the table may put on it), read from the
    /// <paramref name="book"/> and the <paramref name="progress"/> the caller computed: the two per-species ones first,
    /// then the rare shiny, then one special per tier, then the shared crafts.
    /// </summary>
    public static IReadOnlyList<RacerLook> For(
        IReadOnlyCollection<int> line, SkinBook book, IEnumerable<SkinProgress> progress,
        IEnumerable<CollectionEntry> entries, IEnumerable<HallEntry> hall, Func<string, int> dex)
    {
        // Progress may list a skin key more than once; only the first entry per key is kept, so a
        // duplicate never throws in ToDictionary.
        var byKey = progress.GroupBy(p => p.Skin.Key).ToDictionary(g => g.Key, g => g.First());
        // A look with no progress is never owned, even for a skin that needs no unlock.
        RacerLook Of(Skin skin, LookKind kind) =>
            byKey.GetValueOrDefault(skin.Key) is { } progress
                ? new RacerLook(skin.Key, kind, skin, progress, progress.Earned)
                : new RacerLook(skin.Key, kind, skin, null, false);
        // The shiny look is owned when any shiny collection or hall entry belongs to a species in
        // the line, as mapped by dex.
        bool ownShiny = entries.Any(e => e.Shiny && line.Contains(dex(e.Species)))
                     || hall.Any(h => h.Shiny && line.Contains(dex(h.Species)));

        // The two per-species looks always lead the list, so Natural's First for Normal or Shiny
        // always finds a match.
        var looks = new List<RacerLook>
        {
            new(Normal, LookKind.Normal, null, null, true),
            new(Shiny, LookKind.Shiny, null, null, ownShiny),
        };
        // A skin is offered when it is ready and fits at least one species of the line; an empty
        // line offers none.
        var ready = book.Skins.Where(s => s.Ready && line.Any(s.Fits)).ToArray();
        // Only the first ready rare-shiny skin becomes a look; any further ones for this line are
        // dropped.
        if (ready.FirstOrDefault(s => s.Slot == "rare-shiny") is { } rare)
            looks.Add(Of(rare, LookKind.RareShiny));
        // Tiers outside 1 to 3 are dropped, and each tier keeps only its first ready skin in book
        // order, so at most three specials appear, lowest tier first.
        looks.AddRange(ready.Where(s => s.Slot == "special" && s.Tier is >= 1 and <= 3)
                            .GroupBy(s => s.Tier).OrderBy(g => g.Key).Select(g => Of(g.First(), LookKind.Special)));
        looks.AddRange(ready.Where(s => s.Slot is null).Select(s => Of(s, LookKind.Shared)));
        return looks;
    }

    /// <summary>
    /// The look put on by default: the rare shiny when <paramref name="rare"/> and there is one, else the shiny
    /// (when <paramref name="shiny"/> or <paramref name="rare"/>) or the normal.
    /// </summary>
    public static RacerLook Natural(IReadOnlyList<RacerLook> looks, bool shiny, bool rare = false) =>
        (rare ? looks.FirstOrDefault(l => l.Kind == LookKind.RareShiny) : null)
        ?? looks.First(l => l.Kind == (shiny || rare ? LookKind.Shiny : LookKind.Normal));

    /// <summary>
    /// The look actually on the racer: the picked one if owned and fitting <paramref name="dex"/>, else the
    /// <see cref="Natural"/> one.
    /// </summary>
    public static RacerLook Worn(IReadOnlyList<RacerLook> looks, string? pick, int dex, bool shiny, bool rare = false)
    {
        var isPick = looks.FirstOrDefault(l => l.Key == pick);
        // A pick not in the list leaves isPick null and falls back; a look with no skin (the two
        // per-species ones) passes the fit test, since a null Fits result is not false.
        return isPick is { Owned: true } && isPick.Skin?.Fits(dex) != false ? isPick : Natural(looks, shiny, rare);
    }

    /// <summary>
    /// The <paramref name="count"/> counted but not yet earned entries nearest done (the largest share of the need),
    /// rare shinies left out; ties go to the fewest left, then to the original order.
    /// </summary>
    public static IReadOnlyList<T> Closest<T>(IEnumerable<T> items, Func<T, SkinProgress?> progress, int count) =>
        items.Select((item, i) => (item, p: progress(item), i))
             .Where(t => t.p is { Counted: true, Earned: false } && t.p.Skin.Slot != "rare-shiny"
                                 && t.p.Skin.Unlock?.Goal?.Count != "rare-shiny")
             .OrderByDescending(t => (double)t.p.Have / t.p.Need).ThenBy(t => t.p.Need - t.p.Have)
             .ThenBy(t => t.i).Take(count).Select(t => t.item).ToArray();

    /// <summary>
    /// The looks a career counts toward, nearest first: those whose goal is a career count, whose line (if any) holds
    /// <paramref name="dex"/>, whose shiny need is met and whose event (for event counts) runs on
    /// <paramref name="today"/>; the specials before the shared crafts, <paramref name="count"/> at most.
    /// </summary>
    public static IReadOnlyList<RacerLook> CountsToward(
        IReadOnlyList<RacerLook> looks, int dex, bool shiny, IReadOnlyList<SkinEvent> events, DateOnly today, int count = 2)
    {
        // A goal with no line or an empty one counts for every species; event counts also need
        // their event's window to include today, both ends inclusive.
        var counted = looks.Where(l => l.Skin?.Unlock?.Goal is { } goal && CareerCounts.Contains(goal.Count)
            && (goal.Line is not { Length: > 0 } line || Array.IndexOf(line, dex) >= 0) && (!goal.Shiny || shiny)
            && (goal.Count is not ("event-races" or "event-wins")
                || events.Any(e => e.Key == goal.Event && e.From <= today && today <= e.To)))
            .ToArray();
        // Specials fill the slots first; shared crafts only take what is left. With count 2 and
        // one qualifying special, the result is that special plus the nearest shared craft.
        return Closest(counted.Where(l => l.Kind == LookKind.Special), l => l.Progress, count)
            .Concat(Closest(counted.Where(l => l.Kind == LookKind.Shared), l => l.Progress, count))
            .Take(count).ToArray();
    }

    /// <summary>
    /// Whether the skin sits in the rare-shiny slot.
    /// </summary>
    public static bool WornShiny(Skin skin) => skin.Slot == "rare-shiny";

    /// <summary>
    /// Whether <paramref name="species"/> has a rare shiny among the entries — or, when the species has no entry,
    /// whether any species of its line has one (<paramref name="lineOf"/> gives each species' line).
    /// </summary>
    public static bool Rare(IEnumerable<CollectionEntry> entries, string species, Func<string, string> lineOf)
    {
        // The entries are enumerated up to three times, so a lazy sequence is first materialised
        // once.
        var caught = entries as IReadOnlyCollection<CollectionEntry> ?? entries.ToArray();
        return caught.Any(e => e.Species == species) ? caught.Any(e => e.Species == species && e.RareShiny)
            : caught.Any(e => e.RareShiny && lineOf(e.Species) == lineOf(species));
    }

    /// <summary>
    /// The wear the image shows and whether it is tinted green: specials and shared crafts follow
    /// <paramref name="shiny"/>, the other looks their own shininess.
    /// </summary>
    public static (string Wear, bool Green) Shows(RacerLook look, bool shiny) =>
        (look.Wear, look.Kind is LookKind.Special or LookKind.Shared ? shiny : look.Shiny);
}
