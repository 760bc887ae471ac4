namespace TorsaTec.Career;

/// <summary>One thing the bag carries now, or carries toward: what it is,
/// its pocket, its count, and when it comes into use.</summary>
public sealed record BagItem(string Key, string Name, string Kind,
    BagPocket Pocket, int Count, BagWhen When)
{
    public StoneOffer? Stone { get; init; }
    public TmOffer? Tm { get; init; }

    public string? To { get; init; }
    public string? ToName { get; init; }

    public string? Via { get; init; }
    public string? ViaName { get; init; }

    public int Level { get; init; }
    public bool Ready => When == BagWhen.Now;
}

/// <summary>How a find item fits a species: when it applies, the form it
/// leads to, the form it waits for, and the level that form is reached at.</summary>
public sealed record BagFit(BagWhen When,
    string? To = null, string? Via = null, int Level = 0)
{
    /// <summary>No fit at all.</summary>
    public static readonly BagFit None = new(BagWhen.Later);

    /// <summary>
    /// A Later fit is a real fit only when it names the form it waits for, which is how None, a
    /// Later fit with no Via, means no fit.
    /// </summary>
    public bool Fits => When != BagWhen.Later || Via != null;
}

/// <summary>The one place that answers, for an entry of the find-item list,
/// whether this Pokémon can use it, when, and what it leads to — by stone,
/// by TM teaching, by next level up, by where this species evolves.</summary>
public static class BagFits
{
    /// <summary>The item's fit for this species today: a stone this form
    /// takes now, else the next level evolution for an everstone, else the
    /// soonest form further down the line that can use it.</summary>
    public static BagFit For(CareerContent content, string species, string item)
    {
        var entry = content.WildRules.FindRule.Item(item);
        if (entry == null) return BagFit.None;
        switch (entry.Kind)
        {
            // Case order matters: a stone this form takes now wins, and the plain "stone" case
            // below is reached only when it does not.
            case "stone" when StoneTo(content, species, item) is { } now:
                return new BagFit(BagWhen.Now, To: now);
            // An everstone fits only when a level-gated evolution exists, and its fit names that
            // evolution and its level.
            case "everstone" when NextLevelEvolution(content, species) is { To: not null } level:
                return new BagFit(BagWhen.Evolution, To: level.To, Level: level.Level);
            case "stone":
                foreach (var (form, level) in LaterForms(content, species))
                    if (StoneTo(content, form, item) is { } then)
                        return new BagFit(BagWhen.Later, To: then, Via: form, Level: level);
                return BagFit.None;
            case "tm" when entry.Teaches(species):
                return new BagFit(BagWhen.Now);
            case "tm":
                foreach (var (form, level) in LaterForms(content, species))
                    if (entry.Teaches(form))
                        return new BagFit(BagWhen.Later, Via: form, Level: level);
                return BagFit.None;
            default:
                return BagFit.None;
        }
    }

    /// <summary>The form a species takes by using this stone, or null.</summary>
    public static string? StoneTo(CareerContent content, string species, string item)
    {
        var entry = content.WildRules.FindRule.Item(item);
        if (entry == null || entry.Kind != "stone") return null;
        // A stone fits through either a use-item or a held-item condition, and the first evolution
        // from the species that names it wins.
        return content.Evolutions.From(species).FirstOrDefault(e => e.Conditions
            .Any(c => (c.Kind == "item" ? c.Item : c.Kind == "held-item" ? c.HeldItem : null) == item))?.To;
    }

    /// <summary>The species's next evolution gated on level, with the level.</summary>
    public static (string? To, int Level) NextLevelEvolution(CareerContent content, string species)
    {
        // When no evolution is gated on level, this yields the default pair: a null form and level
        // zero.
        return content.Evolutions.From(species)
            .SelectMany(e => e.Conditions.Where(c => c.FiresOnLevel)
                .Select(c => (To: e.To, c.Level)))
            .OrderBy(x => x.Level).FirstOrDefault();
    }

    /// <summary>The forms reachable by one level-gated step or more, shallowest
    /// first, each with the level its step fires at. The walk stops four
    /// steps deep.</summary>
    public static IEnumerable<(string To, int Level)> LaterForms(
        CareerContent content, string species)
    {
        // The starting species is seeded as seen, so a line that leads back to it never lists it
        // as a later form.
        var seen = new HashSet<string> { species };
        var level = new List<(string Form, int Level)> { (species, 0) };
        // A breadth-first walk that stops at four steps deep, so a loop in the evolution data can
        // neither repeat nor run forever.
        for (int depth = 0; depth < 4 && level.Count > 0; depth++)
        {
            var next = new List<(string, int)>();
            foreach (var (form, _) in level)
                foreach (var evo in content.Evolutions.From(form))
                {
                    var gated = evo.Conditions.FirstOrDefault(c => c.FiresOnLevel);
                    // Only the first level-gated condition of an evolution gives its level, and a
                    // form reached by two paths keeps the first path found.
                    if (gated != null && seen.Add(evo.To))
                        next.Add((evo.To, gated.Level));
                }
            // Each depth is sorted by level before it is yielded, so callers taking the first
            // match get the shallowest form, with the lowest level among forms of equal depth.
            foreach (var formLevel in next.OrderBy(x => x.Item2)) yield return formLevel;
            level = next;
        }
    }

    /// <summary>The kept items and limited balls a save holds at least one of,
    /// each item with its fit for <paramref name="species"/>, or with no fit
    /// when <paramref name="species"/> is <c>null</c>; balls carry no fit.</summary>
    public static IReadOnlyList<KeptItem> Kept(CareerContent content, CareerCollection collection, string? species)
    {
        var items = new List<KeptItem>();
        // Only kept kinds with a count above zero are listed, and TMs go to their own pocket.
        foreach (var entry in content.WildRules.FindRule.ItemList)
            if (FindKinds.Kept(entry.Kind)
                && collection.Items.GetValueOrDefault(entry.Key) is var have && have > 0)
                items.Add(new KeptItem(entry.Key, entry.Shown, entry.Kind,
                    entry.Kind == "tm" ? BagPocket.Tms : BagPocket.Evolution, have,
                    species == null ? null : For(content, species, entry.Key)));
        foreach (var ball in content.WildRules.BallList)
            if (!ball.Unlimited && collection.Balls.GetValueOrDefault(ball.Key) is var have && have > 0)
                items.Add(new KeptItem(ball.Key, CareerShown.Shown(ball), "ball",
                    BagPocket.Balls, have, null));
        // OrderBy is stable, so within a pocket items keep list order and come before balls' list
        // order.
        return items.OrderBy(x => x.Pocket).ToArray();
    }
}

/// <summary>A thing the bag holds, with its fit — sorted by pocket.</summary>
public sealed record KeptItem(string Key, string Name, string Kind,
    BagPocket Pocket, int Count, BagFit? Fit);
