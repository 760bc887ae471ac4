using TorsaTec.Sim;

namespace TorsaTec.Career;

/// The bits a race is dealt first: each racer's plan and item.
public static class RaceKit
{
    /// <summary>
    /// Adding the entry index gives every racer its own derived stream, so one racer's pick doesn't
    /// shift another's.
    /// </summary>
    public const ulong ItemStream = 57000; // per-racer item pick stream (+ entry index)
    public const ulong PlanStream = 58000; // plan stream (+ entry index)
    public const string HeldKind = "held";

    /// <summary>
    /// Returns a copy of the entries; the input list is left unchanged. Slot 0 is the career racer,
    /// and species must line up index for index with entries.
    /// </summary>
    public static RaceEntry[] Deal(ContentPack pack, IReadOnlyList<Species> species, Course course, IReadOnlyList<RaceEntry> entries, ulong seed, RaceRules rules, string held)
    {
        RaceEntry[] racers = entries.ToArray();
        // Plans first.
        if (rules.RacePlans)
            for (int i = 0; i < racers.Length; i++)
                racers[i] = racers[i] with { Plan = PlanPicker.Pick(racers[i], Rng.Derive(seed, PlanStream + (ulong)i)) };
        // With no items in the pack nothing is dealt, and even the career slot's held item is left
        // as entered.
        if (rules.HeldItems && pack.Items.Count > 0)
        {
            // The career slot carries its own item; the field's items are picked.
            racers[0] = racers[0] with { Item = held };
            // The field's race stats guide each racer's pick.
            StatBlock[] stats = RaceSimulator.RaceStats(new RaceSetup(course.Key, seed, Weather.Clear, racers[1..], rules));
            // Under the item clause, no item is held twice.
            var taken = rules.ItemClause ? new HashSet<string>() : null;
            // The career item is reserved before the field picks, so under the clause no other
            // racer can take it.
            if (held is not null) taken?.Add(held);
            // This starts at 1 because slot 0 keeps the held item it was given.
            for (int i = 1; i < racers.Length; i++)
            {
                // The stats were computed for racers[1..], so racer i's block sits at i - 1.
                string? item = ItemPicker.Pick(pack, species[i], course, racers[i] with { Stats = stats[i - 1] }, rules.Moves, Rng.Derive(seed, ItemStream + (ulong)i), rules.ItemAbilities, taken);
                racers[i] = racers[i] with { Item = item };
                // A null pick means no item; it reserves nothing, so several racers may go without
                // one.
                if (item is not null) taken?.Add(item);
            }
        }
        // When neither rule is on, this is a plain copy of the entries.
        return racers;
    }

    /// The narration name for a plan.
    public static string PlanName(TorsaTec.Sim.RacePlan plan) => CareerText.Get(plan switch
    {
        TorsaTec.Sim.RacePlan.HugRail => "kit.plan.hug-rail.name",
        TorsaTec.Sim.RacePlan.SaveForSpurt => "kit.plan.save-for-spurt.name",
        TorsaTec.Sim.RacePlan.StalkRival => "kit.plan.stalk-rival.name",
        TorsaTec.Sim.RacePlan.GoWide => "kit.plan.go-wide.name",
        TorsaTec.Sim.RacePlan.PushPace => "kit.plan.push-pace.name",
        _ => "kit.plan.none.name",
    });

    /// What the plan means, as told to the player.
    public static string PlanText(TorsaTec.Sim.RacePlan plan) => CareerText.Get(plan switch
    {
        TorsaTec.Sim.RacePlan.HugRail => "kit.plan.hug-rail.text",
        TorsaTec.Sim.RacePlan.SaveForSpurt => "kit.plan.save-for-spurt.text",
        TorsaTec.Sim.RacePlan.StalkRival => "kit.plan.stalk-rival.text",
        TorsaTec.Sim.RacePlan.GoWide => "kit.plan.go-wide.text",
        TorsaTec.Sim.RacePlan.PushPace => "kit.plan.push-pace.text",
        _ => "kit.plan.none.text",
    });

    /// "I'll switch if …" — only when plans and plan switching are on and
    /// the declared plan can switch.
    public static string SwitchText(TorsaTec.Sim.RacePlan plan, RaceRules rules) => rules.RacePlans && rules.PlanSwitching ? CareerText.Get(plan switch
    {
        TorsaTec.Sim.RacePlan.StalkRival => "kit.plan.stalk-rival.switch",
        TorsaTec.Sim.RacePlan.SaveForSpurt => "kit.plan.save-for-spurt.switch",
        TorsaTec.Sim.RacePlan.PushPace => "kit.plan.push-pace.switch",
        _ => "",
    }) : "";

    /// <summary>
    /// Trims the text, capitalises it and ends it with a full stop, so "boosts speed" becomes
    /// "Boosts speed.". Blank text gives "".
    /// </summary>
    public static string ItemText(ItemInfo item)
    {
        string t = item.Text.Trim();
        return t.Length == 0 ? "" : char.ToUpperInvariant(t[0]) + t[1..] + (t.EndsWith('.') ? "" : ".");
    }

    // A used item's line reads calm for a rearranging item, a kick-in otherwise.
    public static string UsedText(ContentPack pack, string key)
    {
        // Falls back to the key as the name when the pack has no such item.
        string name = CareerText.Name("item", key, ItemName(pack, key));
        ItemInfo? item = Item(pack, key);
        return item is not null && item.Effect == ItemEffect.MentalHerb ? CareerText.Format("kit.used.calm", ("item", name)) : CareerText.Format("kit.used.kicked-in", ("item", name));
    }
    /// <summary>
    /// Returns the first item with this key, or null when the key is null or unknown.
    /// </summary>
    public static ItemInfo? Item(ContentPack pack, string? key) => key is null ? null : pack.Items.FirstOrDefault(i => i.Key == key);
    public static string ItemName(ContentPack pack, string? key) => Item(pack, key)?.Name ?? key;

    /// One racer's race-time moments, in order: its plan declarations and
    /// its item events — its own item's and the item clause's.
    public static IReadOnlyList<RaceEvent> Moments(RaceResult race, int racer = 0)
    {
        // A racer with no item has no own source, so only plan declarations and item-clause events
        // match.
        string? held = race.Racers[racer].Entry.Item;
        string? own = held is null ? null : "item:" + held;
        return race.Events.Where(e => e.Racer == racer && (e.Kind == RaceEventKind.Plan
            || (e.Kind == RaceEventKind.Item && (e.Source == own || e.Source == "rule:item-clause")))).ToList();
    }
    /// Did this racer get fired up?
    public static bool FiredUpIn(RaceResult race, int racer = 0) => race.Events.Any(e => e.Racer == racer && RaceEventReading.IsFiredUp(e));
    /// Did this racer's plan switch?
    public static bool Switched(RaceResult race, int racer = 0) => race.Events.Any(e => e.Racer == racer && e.Kind == RaceEventKind.Plan && e.Source == "plan:switch");
    /// Did this racer's own item's effect fire?
    public static bool ItemWent(RaceResult race, int racer = 0)
    {
        // Events are matched by the "item:" source prefix followed by the item key, as in Moments.
        string? key = race.Racers[racer].Entry.Item;
        return key is not null && race.Events.Any(e => e.Racer == racer && e.Kind == RaceEventKind.Item && e.Source == "item:" + key);
    }
    /// Pay Day coins other racers scattered with this racer as the target.
    public static int PayDayCoins(RaceResult race, int racer = 0) => race.Events.Count(e => e.Target == racer && e.Racer != racer && RaceEventReading.PayDayCoins(e));
}
