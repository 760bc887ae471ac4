
namespace TorsaTec.Sim;

/// <summary>Builds a full 12-entry field from the dex.</summary>
public static class FieldBuilder
{
    /// <summary>
    /// Every built field has exactly this many entries, because any shortfall left after the pinned
    /// species is filled from the pool.
    /// </summary>
    public const int FieldSize = 12;
    public const int ShinyOdds = 64; // 1/N per entry
    public const int ClassBudget = 3500;

    /// <summary>
    /// One entry from a dex species: stat allocation within a class budget, a style picked by the gap
    /// between speed and stamina, and the species' first non-innate ability (else its first one). Moves are
    /// assigned afterwards by <see cref="Build"/> when the pack has any moves.
    /// </summary>
    public static RaceEntry BuildEntry(Species s, Course course, Rng rng, int classBudget = ClassBudget)
    {
        // The budget varies per entry: if Range is inclusive, the default 3500 lands somewhere in
        // 3400..3600.
        int budget = classBudget + rng.Range(-100, 100);
        int sum = s.Stats.Speed + s.Stats.Stamina + s.Stats.Power + s.Stats.Guts + s.Stats.Focus;
        // Each stat gets its share of the budget in proportion to the species' own stats, plus
        // noise, clamped to 200..1200. A sum of zero would divide by zero.
        int Alloc(int v) => Math.Clamp(budget * v / sum + rng.Range(-40, 40), 200, 1200);

        var stats = new StatBlock(Alloc(s.Stats.Speed), Alloc(s.Stats.Stamina), Alloc(s.Stats.Power), Alloc(s.Stats.Guts), Alloc(s.Stats.Focus));

        // A 300-point lead of speed over stamina gives bucket 2 before noise. Integer division
        // truncates toward zero, so gaps between -149 and 149 all land in bucket 0.
        int bucket = (stats.Speed - stats.Stamina) / 150 + rng.Range(-1, 1);
        RunningStyle style = bucket switch
        {
            >= 2 => RunningStyle.FrontRunner,
            1 => RunningStyle.PaceChaser,
            0 => RunningStyle.LateSurger,
            _ => RunningStyle.EndCloser,
        };
        // This second roll runs after the bucket pick, so it consumes the shared stream whether or
        // not it overrides the style.
        if (rng.Next(4) == 0) style = (RunningStyle)rng.Next(4); // ~25% ignore their own temperament

        // Throws if the species has no abilities at all.
        var ability = s.Abilities.FirstOrDefault(a => a.Family != AbilityFamily.Flavor) ?? s.Abilities[0];
        CheerPush[] planned = CheerPlanner.Suggest(s, course);
        return new RaceEntry(s.Key, stats, style, ability.Key, planned);
    }

    /// <summary>
    /// A whole field. Picks 12 from the dex (leaving out legendaries), rolls each entry, shinys,
    /// and a weather the course allows. Deterministic per seed.
    /// </summary>
    /// <param name="speciesKeys">Pin the named species (CLI convenience); the rest are picked by the seed.</param>
    /// <param name="equipped">Per-entry loadouts by full move key, positionally aligned to <paramref name="speciesKeys"/> — the client's lobby hands these in, and they win over the picker.</param>
    public static RaceSetup Build(ContentPack pack, string courseKey, ulong seed, Weather? weather = null, IReadOnlyList<string>? speciesKeys = null, RaceRules? rules = null, IReadOnlyList<IReadOnlyList<string>?>? equipped = null, int? budget = null)
    {
        // Loadouts line up positionally with the named species, so there can never be more
        // loadouts than names.
        if (equipped is not null && equipped.Count > (speciesKeys?.Count ?? 0)) throw new ArgumentException($"{equipped.Count} loadouts for {speciesKeys?.Count ?? 0} named species.", nameof(equipped));
        Course course = pack.GetCourse(courseKey);
        // The shared stream is consumed in a fixed order: picks, then weather, then each entry in
        // slot order. Reordering any of these changes every later value for the same seed.
        var rng = Rng.Derive(seed, 1);

        var pool = pack.Species.Where(s => !s.Legendary).ToList();
        var picked = new List<Species>();
        // Pinned species are kept even if they are legendary or repeated. If more than 12 are
        // named, the extras are dropped by Take below.
        if (speciesKeys is not null) picked.AddRange(speciesKeys.Select(pack.GetSpecies));
        while (picked.Count < FieldSize)
        {
            var fresh = pool.Where(s => !picked.Contains(s)).ToList();
            // If every non-legendary species is already picked, repeats are allowed. An empty pool
            // would still fail on Next(0).
            if (fresh.Count == 0) fresh = pool; // dex smaller than field: allow repeats
            picked.Add(fresh[rng.Next(fresh.Count)]);
        }

        var w = weather ?? course.RollWeather(rng);
        // Entries draw from the shared stream one after another, so a pinned species changes the
        // rolls of every entry after it.
        var entries = picked.Take(FieldSize).Select(s => BuildEntry(s, course, rng, budget ?? FieldBuilder.ClassBudget)).ToArray();

        // Aptitude overlay, applied before the move picker so the move picker sees the style the race
        // will actually be played with.
        if (rules?.AptitudeGrid == true)
        {
            for (int i = 0; i < entries.Length; i++)
            {
                // picked and entries share indices, and this holds only because Take(FieldSize)
                // keeps the first 12 picked.
                var apt = pack.AptitudeFor(picked[i]);
                if (apt is not null) entries[i] = entries[i] with { Style = apt.Styles.Best(entries[i].Style) };
            }
        }

        // Each slot uses its own derived stream from here on (300+i, 800+i, 900+i, 700+i, 500+i),
        // so toggling a rule does not shift any other slot's rolls.
        for (int i = 0; i < entries.Length; i++)
        {
            // A lobby loadout replaces the picker for that slot. A null loadout, or a slot beyond
            // the list, falls through to the picker.
            if (equipped is not null && i < equipped.Count && equipped[i] is { } eq) entries[i] = entries[i].Equip(pack, eq);
            else if (pack.Moves.Count > 0) entries[i] = entries[i] with { Moves = MovePicker.Pick(pack, picked[i], course, entries[i], Rng.Derive(seed, 300 + (ulong)i), rules) };
        }

        // Reactive abilities, after the move picker: each entry rerolls its ability among the species'
        // non-innate abilities and any that have a reaction.
        if (rules?.ReactiveAbilities == true)
        {
            for (int i = 0; i < entries.Length; i++)
            {
                var eligible = picked[i].Abilities.Where(a => a.Family != AbilityFamily.Flavor || pack.Reactions.ContainsKey(a.Key)).ToList();
                if (eligible.Count > 0) entries[i] = entries[i] with { Ability = eligible[Rng.Derive(seed, 800 + (ulong)i).Next(eligible.Count)].Key };
            }
        }

        // The pace plan falls out of the style — and skipping it sometimes is the identity note.
        for (int i = 0; i < entries.Length; i++) entries[i] = entries[i] with { Plan = PlanPicker.Pick(entries[i], Rng.Derive(seed, 900 + (ulong)i)) };

        // The one-item clause is enforced here, where the whole field is visible — the row-by-row picker only ever sees one species at a time.
        var claimed = rules?.ItemClause == true ? new HashSet<string>() : null;
        // Slots claim items in index order, so with the clause on, an earlier slot's item is
        // unavailable to later ones.
        for (int i = 0; i < entries.Length; i++)
        {
            entries[i] = entries[i] with { Item = ItemPicker.Pick(pack, picked[i], course, entries[i], rules?.Moves == true, Rng.Derive(seed, 700 + (ulong)i), rules?.ItemAbilities == true, claimed) };
            if (entries[i].Item is string taken) claimed?.Add(taken);
        }

        // The shiny roll has its own stream per slot, so the result is the same whichever rules
        // are on. It comes up about 1 in 64.
        for (int i = 0; i < entries.Length; i++)
            if (Rng.Derive(seed, 500 + (ulong)i).Next(ShinyOdds) == 0) entries[i] = entries[i] with { Shiny = true };

        // Rule: Temperament — one nature per entry, rolled from the seed and the entry's slot.
        if (rules?.Temperament == true)
            for (int i = 0; i < entries.Length; i++) entries[i] = entries[i] with { Nature = Natures.Roll(seed, i) };

        // The rules are stored exactly as passed, so null stays null. EffectiveRules resolves null
        // to the default.
        return new RaceSetup(courseKey, seed, w, entries, rules);
    }
}
