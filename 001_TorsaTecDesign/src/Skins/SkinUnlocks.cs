using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Design.Skins;

/// <summary>
/// What the stats count toward: the progress of each skin's unlock goal,
/// read from the hall, the dex, the badges and the events.
/// </summary>
public static class SkinUnlocks
{
    /// The progress of every ready skin.
    public static IReadOnlyList<SkinProgress> Read(IEnumerable<Skin> skins,
        IReadOnlyList<HallEntry> hall, Func<string, int> dex,
        Func<IEnumerable<HallEntry>, (int Owned, int Total)>? badges = null,
        IReadOnlyList<HallEntry>? friendWins = null,
        IReadOnlyList<SkinEvent>? events = null,
        IReadOnlyList<CollectionEntry>? entries = null) =>
        skins.Where(s => s.Ready).Select(s => Of(s, hall, dex, badges, friendWins, events, entries)).ToArray();

    /// <summary>
    /// One achievement's standing against the stats. A goal's line is read
    /// against the dex number of each species.
    /// </summary>
    public static SkinProgress Of(Skin skin, IReadOnlyList<HallEntry> hall,
        Func<string, int> dex,
        Func<IEnumerable<HallEntry>, (int Owned, int Total)>? badges = null,
        IReadOnlyList<HallEntry>? friendWins = null,
        IReadOnlyList<SkinEvent>? events = null,
        IReadOnlyList<CollectionEntry>? entries = null)
    {
        // A skin with no unlock, or a goal that is not counted, reads unmet with a need of at
        // least one, so progress never divides by zero.
        SkinGoal? goal = skin.Unlock?.Goal;
        if (goal is null || !goal.IsCounted)
            return new SkinProgress(skin, 0, Math.Max(1, goal?.Need ?? 1), false, null);

        // A rare shiny in the collection, of the goal's line if it names one.
        if (goal.Count == "rare-shiny")
        {
            // Without a collection to look at the goal reads unmet rather than zero of one met.
            if (entries is null) return new SkinProgress(skin, 0, 1, false, null);
            bool found = entries.Any(e => e.RareShiny && (goal.Line is not { Length: > 0 } line
                || line.Contains(dex(e.Species))));
            return new SkinProgress(skin, found ? 1 : 0, 1, true, null);
        }

        // One count per career in the hall, completed ones only if the goal says so.
        if (goal.Count == "careers")
            return Add(skin, goal, hall.Where(h => !goal.Complete || h.Completed), dex, _ => 1);

        if (goal.Count == "dex")
        {
            // A caller with no badges to ask reads the goal unmet.
            if (badges is null)
                return new SkinProgress(skin, 0, Math.Max(1, goal.Need), false, null);
            var (owned, total) = badges(hall);
            // A need of zero or less means the whole dex: owning every badge the hall can give.
            int need = goal.Need > 0 ? goal.Need : total;
            HallEntry? dexAt = null;
            // The first hall entry where the owned badges reach the need is found by asking again
            // over each longer prefix, so the hall order decides which entry unlocks it.
            if (owned >= need)
                for (int i = 0; i < hall.Count && dexAt is null; i++)
                    if (badges(hall.Take(i + 1)).Owned >= need)
                        dexAt = hall[i];
            return new SkinProgress(skin, owned, Math.Max(1, need), true, dexAt);
        }

        if (goal.Count == "streak")
        {
            int best = 0;
            HallEntry? got = null;
            foreach (HallEntry h in hall.Where(h => Counts(goal, h, dex)))
            {
                // A streak goal keeps the best single streak, not a sum; an entry with no streak
                // counts as zero.
                best = Math.Max(best, h.Streak ?? 0);
                // The first qualifying entry whose streak reaches the need, in hall order, is the
                // one the unlock is credited to.
                if (got is null && h.Streak >= goal.Need) got = h;
            }
            return new SkinProgress(skin, best, Math.Max(1, goal.Need), true, got);
        }

        if (goal.Count == "friend-wins")
            return friendWins is null
                ? new SkinProgress(skin, 0, Math.Max(1, goal.Need), false, null)
                : Add(skin, goal, friendWins, dex, _ => 1);

        // Races and wins counted only inside the windows of the event the
        // goal names; with no such window the goal reads unmet.
        if (goal.Count is "event-races" or "event-wins")
        {
            // An event key may have several windows; an entry counts if any of them holds its
            // date.
            var windows = (events ?? Array.Empty<SkinEvent>()).Where(e => e.Key == goal.Event).ToArray();
            if (windows.Length == 0)
                return new SkinProgress(skin, 0, Math.Max(1, goal.Need), false, null);
            // An entry whose date does not parse falls outside every window and is dropped.
            var inside = hall.Where(h => windows.Any(e => e.Holds(h.Date))).ToArray();
            return Add(skin, goal, inside, dex, h => goal.Count == "event-races" ? h.Races : h.Wins);
        }

        // Any other count name falls back to counting wins.
        return Add(skin, goal, hall, dex, h => h.Wins);
    }

    /// The running tally of one count per hall entry, and the entry the
    /// count got there on.
    private static SkinProgress Add(Skin skin, SkinGoal goal,
        IEnumerable<HallEntry> entries, Func<string, int> dex,
        Func<HallEntry, int> amount)
    {
        int have = 0;
        HallEntry? at = null;
        foreach (HallEntry h in entries)
        {
            if (!Counts(goal, h, dex)) continue;
            have += amount(h);
            // Only the first entry that lifts the running total to the need is kept, so later
            // entries never move the unlock point.
            if (at is null && have >= goal.Need) at = h;
        }
        return new SkinProgress(skin, have, Math.Max(1, goal.Need), true, at);
    }

    /// <summary>
    /// The goals that moved between two matches of the hall. A goal already
    /// earned before drops out, and so does one whose count did not go up.
    /// </summary>
    public static IReadOnlyList<SkinMove> Moved(IReadOnlyList<SkinProgress> before,
        IReadOnlyList<SkinProgress> after)
    {
        // Duplicate skin keys in the earlier list keep only their first progress.
        var was = before.GroupBy(p => p.Skin.Key).ToDictionary(g => g.Key, g => g.First());
        // The later count is capped at the need, so climbing past an already met need adds no
        // move; a skin missing from the earlier list never moves.
        return after.Where(a => a.Counted)
            .Select(a => was.GetValueOrDefault(a.Skin.Key) is { Counted: true, Earned: false } b
                && Math.Min(a.Have, a.Need) > b.Have ? new SkinMove(b, a) : null)
            .OfType<SkinMove>().ToArray();
    }

    /// <summary>
    /// The same hall without the entries of one seed and racer.
    /// </summary>
    public static IReadOnlyList<HallEntry> Without(IReadOnlyList<HallEntry> hall, HallEntry entry) =>
        hall.Where(h => h.Seed != entry.Seed || h.Racer != entry.Racer).ToArray();

    /// <summary>
    /// A friend win with no matching hall entry still counts, as a new entry with one win.
    /// </summary>
    public static IReadOnlyList<HallEntry> FriendWinners(
        IEnumerable<(ulong Seed, string Racer, string Move)> wins,
        IReadOnlyList<HallEntry> hall) =>
        wins.Select(w => hall.FirstOrDefault(h => h.Seed == w.Seed && h.Racer == w.Racer)
            ?? new HallEntry(w.Seed, w.Racer, w.Move, false, 1)).ToArray();

    /// <summary>
    /// A win or a race whose monster meets a goal's restrictions.
    /// </summary>
    public static bool Counts(SkinGoal goal, HallEntry h, Func<string, int> dex) =>
        (goal.Line is not { Length: > 0 } line || line.Contains(dex(h.Species)))
        && (goal.Style is not { } style || h.Style == style)
        && (!goal.Shiny || h.Shiny)
        && (goal.Difficulty is null || h.Difficulty == goal.Difficulty);

    /// <summary>
    /// The slot's standing against one winner: a fixed pseudo random
    /// split of 0 and 1 per skin and monster, read the same on every machine.
    /// </summary>
    public static double Roll(string skin, HallEntry by)
    {
        // FNV-1a over the skin key, seed and racer, so the same inputs give the same roll on every
        // machine.
        ulong hash = 0xcbf29ce484222325;
        string text = $"{skin}|{by.Seed}|{by.Racer}";
        foreach (char c in text)
        {
            hash ^= c;
            hash *= 0x100000001b3;
        }
        // The top 53 bits over 2^53 give a value in [0, 1), exactly representable in a double.
        return (hash >> 11) / (double)(1UL << 53);
    }
}
