using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Sim;

/// <summary>One rule per item. Fit is built as the sum of small, inspectable
/// evidence terms, never one opaque score.</summary>
public sealed record ItemInfo(string Key, string Name, ItemEffect Effect, int Amount = 0,
    int Amount2 = 0, string Type = "", Weather Weather = Weather.Clear,
    bool NeedsMoves = false, string Text = "");

/// <summary>What the <c>items</c> document holds (items/items.json).</summary>
public sealed record ItemFile(string Source, ItemInfo[] Items);

/// <summary>Equs pick from an owned set and never name one for themselves, so an
/// absent one is not an error. Nor does a foul-play copy carry its user's, since
/// the copy is the opponent's horse and ought to be packing its own; so, in a
/// tournament, the players' own must not be offered either — if one had been we
/// would use it, and a second Quick Claw is dead weight. <paramref name="taken"/>
/// is therefore an explicit list of those off the board, not "all of them": a real
/// opponent must still be able to carry the item the player has.</summary>
public static class ItemPicker
{
    /// <summary>
    /// Returns the chosen item's key, or null when the pack has no items or every item scores below
    /// zero. Each non-negative item draws exactly one rng value, so the number of draws depends
    /// only on the item list, not on which items are taken.
    /// </summary>
    public static string? Pick(ContentPack pack, Species s, Course course, RaceEntry entry, bool moves, Rng rng,
        bool itemAbilities = false, IReadOnlySet<string>? taken = null)
    {
        // With no items there is nothing to score and no draws are made at all.
        if (pack.Items.Count == 0) return null;

        // Move keys not found in the pack are dropped silently, so an entry naming unknown moves
        // counts as having none and NeedsMoves items are then ruled out.
        var moveInfos = moves
            ? (entry.Moves ?? System.Array.Empty<string>())
                .Select(k => pack.Moves.FirstOrDefault(m => m.Key == k)).Where(m => m != null).Select(m => m!).ToList()
            : new List<MoveInfo>();

        // Returns 1 or 0, so a sum of several Types calls counts how many of those types the
        // species has.
        int Types(string t) => s.Types.Contains(t) ? 1 : 0;
        // Total length of all segments of one kind; zero when the course has none.
        int Yards(SegmentKind k) => course.Segments.Where(x => x.Kind == k).Sum(x => x.Length);

        // Only hazards this species does not ignore are counted, and each kind once however many
        // segments share it.
        var hazards = course.Segments.Where(x => x.Kind == SegmentKind.Hazard && !HazardRules.Ignores(s, x.Hazard, true))
            .Select(x => x.Hazard).ToHashSet();
        // Air runners never touch these ground hazards, so the balloon is worth little to them.
        bool groundHazards = s.Route != RouteType.Air && hazards.Overlaps(new[]
            { Hazard.Sand, Hazard.Mud, Hazard.TallGrass, Hazard.ToxicMarsh });

        // Counts packed moves of the hostile families; duplicates in the move list are counted
        // each time.
        int hostile = moveInfos.Count(m => m.Family is MoveFamily.Finisher or MoveFamily.Drain or MoveFamily.Slow
            or MoveFamily.Comeback or MoveFamily.Strike);
        var st = entry.Stats;

        // Starting below every real score means the first non-negative item is always accepted.
        ItemInfo? best = null; int bestFit = int.MinValue;
        foreach (var it in pack.Items)
        {
            // Fit itself makes no rng draw; the only draws are the jitter and the skip draw below.
            int fit = Fit(it);
            // Dead items are skipped before any draw, so they never shift the rng stream.
            if (fit < 0) continue;                          // the item would be dead here
            // A taken item still makes its one draw, so later items see the same rng values
            // whether or not it is taken.
            if (taken != null && taken.Contains(it.Key))
            { rng.Next(8); continue; }                      // someone else's; keep the draw stream fixed
            // Held items compete with abilities for the same slot, so with horse
            // abilities on a one-slot user still takes the one that cashes in. It
            // adds a term to fit, so every fit figure shifts — which is why this
            // runs only under --innate-abilities, after the horse's defaults were
            // set to the value that matched the table.
            if (itemAbilities && entry.Ability is "unburden" or "pickup" && it.Effect is
                ItemEffect.Sitrus or ItemEffect.Salac or ItemEffect.FocusSash or ItemEffect.Lum
                or ItemEffect.MentalHerb or ItemEffect.AirBalloon or ItemEffect.WeaknessPolicy or ItemEffect.PowerHerb) fit += 12;
            // The jitter is 0 to 7, so it can also reorder items whose base fits differ by less
            // than 8, not only exact ties.
            fit += rng.Next(8);                             // ties break by the seed
            // Strict greater-than keeps the earlier item when jittered fits are equal.
            if (fit > bestFit) { bestFit = fit; best = it; }
        }
        // Null when every item was dead or taken.
        return best?.Key;

        // A fit of -1 marks the item as dead. TypeBoost and WiseGlasses can also go negative, e.g.
        // TypeBoost with no matching moves and a non-matching type gives 0*9 + 0*4 - 4 = -4.
        int Fit(ItemInfo it) => it.NeedsMoves && moveInfos.Count == 0 ? -1 : it.Effect switch
        {
            ItemEffect.Scarf        => st.Speed >= 750 ? 22 : 12,
            ItemEffect.LifeOrb      => st.Stamina >= 750 ? 22 : 8,
            ItemEffect.Leftovers    => st.Stamina < 650 ? 22 : 14,     // grit the drain into healing
            ItemEffect.BlackSludge  => Types("poison") > 0 ? 24 : -1,   // poison only heals a poison type
            ItemEffect.Sitrus       => st.Stamina < 600 ? 21 : 12,      // top-up insurance
            ItemEffect.Salac        => entry.Style is RunningStyle.LateSurger or RunningStyle.EndCloser ? 20 : 10,
            ItemEffect.QuickClaw    => entry.Style == RunningStyle.FrontRunner ? 21 : 6,
            ItemEffect.FocusSash    => st.Stamina < 550 ? 18 : 6,       // bulk or it goes unspent
            ItemEffect.Lum          => 12,
            ItemEffect.MentalHerb   => st.Focus < 450 ? 15 : 3,
            // A generic slot filler, but worthless when there is nothing to blow away.
            ItemEffect.AirBalloon   => groundHazards ? 20 : 2,
            // Waterfall is the dangerous one and a long prize; on a short level track
            // it is a speed tax.
            ItemEffect.Boots        => hazards.Count > 0 && s.Route != RouteType.Air
                ? 14 : 4,
            // Rock, ground and steel shrug the storm off already.
            ItemEffect.Goggles      => Types("rock") + Types("ground") + Types("steel") > 0 ? 2 : 8,
            ItemEffect.WeaknessPolicy => 9,
            // A fixed edge, but situational: it only matters where someone is trying
            // to sleep, confuse or freeze this horse. On a course where nobody is,
            // it is a speed tax; where someone is, it pays for itself.
            ItemEffect.WideLens     => hostile >= 2 ? 13 : 2,
            ItemEffect.BrightPowder => 9,                           // the only evasion item: always useful
            ItemEffect.KingsRock    => hostile >= 2 ? 13 : 2,
            // A fixed average either way, paid in condition: worth
            // carrying only where something here actually lets the hit land.
            ItemEffect.ExpertBelt   => hostile >= 2 ? 14 : 3,
            ItemEffect.ShellBell    => moveInfos.Any(m => m.Family is MoveFamily.Finisher or MoveFamily.Drain) ? 13 : 2,
            ItemEffect.TypeBoost    => moveInfos.Count(m => m.Type == it.Type &&
                                            m.Family is MoveFamily.Finisher or MoveFamily.Drain or MoveFamily.Slow
                                            or MoveFamily.Traverse or MoveFamily.Comeback or MoveFamily.Strike) * 9
                                       + Types(it.Type) * 4 - 4,
            ItemEffect.WeatherRock  => s.Abilities.Any(a => a.Family == AbilityFamily.WeatherSetter && a.Weather == it.Weather)
                                       || moveInfos.Any(m => m.Family == MoveFamily.Weather && m.Weather == it.Weather)
                ? 20 : -1,
            ItemEffect.PowerHerb    => Yards(SegmentKind.Climb) >= 200 ? 16 : -1,
            ItemEffect.MuscleBand   => (Yards(SegmentKind.Climb) + hazards.Count * 100) >= 400 ? 15 : 3,
            ItemEffect.WiseGlasses  => course.Segments.Count(x => x.Kind == SegmentKind.Focus) * 8
                                       + (st.Focus < 600 ? 6 : 0) - 2,
            ItemEffect.ClearAmulet  => 8,                           // nothing here punishes a mis-timed move
            _                       => 0,
        };
    }
}
