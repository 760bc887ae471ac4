using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>The rival's line for a career, the regular rivals, and the checks on the rival rules a
/// scenario ships.</summary>
public static class RivalMatch {
    /// <summary>The rival's line for this career. Among the pool species that are playable and not in
    /// your own line, it picks the one with the fewest forms that type-edge one of yours. Ties go to
    /// the smallest course-share gap over the goal races, each measured at the step in force on that
    /// race's turn. Remaining ties go to the smallest distance-grade gap, and a hash of your line
    /// chooses among whatever is still tied. Null when there is no pool, the racer is not in the pack,
    /// or no pool species qualifies.</summary>
    public static RivalLine RivalFor(this CareerContent content, ContentPack pack, string racer) {
        if (content.Scenario.Rival is not { Pool.Length: > 0 } rules
            || pack.FindSpecies(racer) is not { } first) return null;
        var grades = content.GradesFor(pack);
        var evolutions = content.Evolutions;
        var myLine = evolutions.First(racer);
        var myDistances = grades.Distances(first);
        var myForms = Forms(pack, evolutions, first).Select(pack.GetSpecies).ToArray();
        var career = content.ForRacer(racer);
        var courses = career.PackFor(pack);
        // Each goal keeps the rival step in force on its turn, so shares are measured at the forms
        // that actually race then.
        var goals = career.Scenario.Goals.Select(g => (rules.StepAt(g.Turn), courses.GetCourse(g.Course))).ToArray();

        (int overall, int share, int lost) best = (int.MaxValue, 0, 0);
        var options = new List<(RivalPick, Species, int overall, int share)>();
        foreach (var pick in rules.Pool) {
            if (pack.FindSpecies(pick.Species) is not { Legendary: false } rival
                || evolutions.First(pick.Species) == myLine) continue;
            var forms = Forms(pack, evolutions, rival).Select(pack.GetSpecies).ToArray();
            var distances = grades.Distances(rival);
            // Sum of tier distances over the four distance grades, used only as the third
            // tie-break.
            var lost = Math.Abs((int)myDistances.Sprint - (int)distances.Sprint)
                     + Math.Abs((int)myDistances.Mile   - (int)distances.Mile)
                     + Math.Abs((int)myDistances.Medium - (int)distances.Medium)
                     + Math.Abs((int)myDistances.Long   - (int)distances.Long);
            // Counts the rival's forms with a type edge against any of your forms, not the number
            // of edged pairs.
            var overall = forms.Count(edge => Edge(pack, edge, myForms));
            var share = goals
                .Select(g => Math.Abs(Share(content, grades, myForms[Math.Min(g.Item1, myForms.Length - 1)], g.Item2)
                                    - Share(content, grades, forms[Math.Min(g.Item1, forms.Length - 1)], g.Item2)))
                .Sum();
            var claim = (overall, share, lost);
            // Tuples compare field by field, so fewer type edges win first, then the smaller
            // course-share gap, then the smaller distance gap. A strictly better claim empties the
            // list before it is added below.
            if (claim.CompareTo(best) < 0) { best = claim; options.Clear(); }
            if (claim == best) options.Add((pick, rival, overall, share));
        }
        if (options.Count == 0) return null;
        var hash = 2166136261u;
        foreach (var ch in myLine) hash = (hash ^ ch) * 16777619u;
        // FNV-1a over the racer's line key, so the same line always gets the same rival among tied
        // options; the unsigned multiply wraps, so the hash never overflows into an exception.
        var (found, species, edges, gap) = options[(int)(hash % (uint)options.Count)];
        return new RivalLine(found.Name, species.Key, Forms(pack, evolutions, species),
                             grades.Distances(species), myDistances, edges, gap, goals.Length);
    }

    /// <summary>How many grade tiers apart two grades are.</summary>
    static int Gap(Grade a, Grade b) => Math.Abs((int)a - (int)b);

    /// <summary>A form's share on a course: 100, less the scenario's terrain rating times its terrain
    /// grade there and its distance rating times its distance grade there.</summary>
    public static int Share(CareerContent content, GradeSource grades, Species species, Course course)
        => 100 - content.Scenario.Rating.Terrain  * (int)grades.Terrain(species, course)
               - content.Scenario.Rating.Distance * (int)grades.Distance(species, course);

    /// <summary>Whether a form and at least one of the racer's forms do not hit each other equally
    /// by type.</summary>
    public static bool Edge(ContentPack pack, Species form, IEnumerable<Species> racer)
        => racer.Any(mine => Tilt(pack, form, mine) != Tilt(pack, mine, form));

    /// <summary>How a's best type hits b: 1 at a factor of 200 or more, -1 at 50 or less, else 0.</summary>
    static int Tilt(ContentPack pack, Species a, Species b) {
        // Takes the attacker's strongest type against the defender's full typing, so one good type
        // is enough for a factor of 200 or more.
        var best = a.Types.Max(t => pack.TypeChart.Factor(t, b.Types));
        return best >= 200 ? 1 : best <= 50 ? -1 : 0;
    }

    /// <summary>The regular rivals, each with its place in the rules' list. Regulars that are not
    /// playable or share your line are left out; the rest keep their places. Empty when the rules name
    /// no regulars or the racer is not in the pack.</summary>
    public static IReadOnlyList<RegularLine> RegularsFor(this CareerContent content, ContentPack pack, string racer) {
        if (content.Scenario.Rival?.Regulars is not { Length: > 0 } picks
            || pack.FindSpecies(racer) is not { } first) return [];
        var grades = content.GradesFor(pack);
        var evolutions = content.Evolutions;
        var myLine = evolutions.First(racer);
        var lines = new List<RegularLine>();
        // Indexes come from the full list, so a skipped regular leaves a gap instead of shifting
        // later places.
        for (var i = 0; i < picks.Length; i++) {
            if (pack.FindSpecies(picks[i].Species) is not { Legendary: false } rival
                || evolutions.First(picks[i].Species) == myLine) continue;
            lines.Add(new RegularLine(i, picks[i], new RivalLine(picks[i].Name, rival.Key,
                Forms(pack, evolutions, rival), grades.Distances(rival), grades.Distances(first), 0, 0, 0)));
        }
        return lines;
    }

    /// <summary>The evolution path from a species: at each step the first form it evolves into that is
    /// in the pack, not legendary and of the same generation, for at most four steps and never
    /// revisiting a form.</summary>
    internal static IReadOnlyList<string> Forms(ContentPack pack, EvolutionTable evolutions, Species first) {
        var gen = ReleaseInfo.GenOf(first.Id);
        var forms = new List<string> { first.Key };
        const int limit = 4;
        for (var n = 0; n < limit; n++) {
            // Only the first qualifying evolution is followed, so branching lines always take the
            // earliest listed branch.
            var next = evolutions.From(forms[^1]).Select(step => pack.FindSpecies(step.To))
                .FirstOrDefault(form => form is not null && !form.Legendary && ReleaseInfo.GenOf(form.Id) == gen);
            // Stops on a repeated form so a cyclic evolution table cannot loop, and the limit caps
            // the path at five forms in all.
            if (next is null || forms.Contains(next.Key)) break;
            forms.Add(next.Key);
        }
        return forms;
    }

    /// <summary>Checks the rival rules a scenario ships: pool and regular species, names, leads,
    /// growth turns, level curve, shares and pace limits. Returns the issues found.</summary>
    public static IReadOnlyList<string> CheckRival(this CareerContent content, ContentPack pack) {
        var issues = new List<string>();
        if (content.Scenario.Rival is not { } rules) return issues;
        foreach (var pick in rules.Pool) {
            if (pack.FindSpecies(pick.Species) is not { Legendary: false }) issues.Add($"rival {pick.Species}: not a playable species");
            else if (content.Evolutions.Into(pick.Species) is { } into && pack.FindSpecies(into.From) is not null
                     && ReleaseInfo.GenOf(pack.FindSpecies(into.From).Id) == ReleaseInfo.GenOf(pack.FindSpecies(pick.Species).Id))
                issues.Add($"rival {pick.Species}: not its line's first form in its generation ({into.From})");
            if (string.IsNullOrWhiteSpace(pick.Name)) issues.Add($"rival {pick.Species}: no name");
        }
        // Names are grouped exactly, so names differing only in case or spacing are not reported
        // as duplicates.
        foreach (var group in rules.Pool.GroupBy(p => p.Name).Where(g => g.Count() > 1)) issues.Add($"rival name {group.Key} is used twice");
        foreach (var group in rules.Pool.GroupBy(p => p.Species).Where(g => g.Count() > 1)) issues.Add($"rival line {group.Key} is listed twice");
        // One lead per step: the first step plus one per growth turn.
        if (rules.Lead.Length != rules.Grows.Length + 1) issues.Add($"rival: {rules.Lead.Length} leads for {rules.Grows.Length + 1} steps");
        for (var i = 1; i < rules.Lead.Length; i++) if (rules.Lead[i] < rules.Lead[i - 1]) issues.Add("rival: its lead falls");
        // Growth turns must strictly rise, while leads and ofYou shares may stay level.
        for (var i = 1; i < rules.Grows.Length; i++) if (rules.Grows[i] <= rules.Grows[i - 1]) issues.Add("rival: growth turns out of order");
        if (rules.Levels.Length == 0) issues.Add("rival: no level curve");
        // Turns must strictly rise; levels may stay level but never drop.
        for (var i = 1; i < rules.Levels.Length; i++) if (rules.Levels[i].Turn <= rules.Levels[i - 1].Turn || rules.Levels[i].Level < rules.Levels[i - 1].Level) issues.Add("rival: level curve out of order");
        if (rules.Savvy < 0) issues.Add("rival: savvy below 0");
        if (rules.SitOut < 0) issues.Add("rival: sitOut below 0");
        if (rules.OfYou is { } own) {
            if (own.Length != rules.Grows.Length + 1) issues.Add($"rival: {own.Length} ofYou shares for {rules.Grows.Length + 1} steps");
            if (own.Any(share => share <= 0)) issues.Add("rival: an ofYou share of 0 or less");
            for (var i = 1; i < own.Length; i++) if (own[i] < own[i - 1]) issues.Add("rival: its ofYou share falls");
        }
        if (rules.Pace is < 0 or > 20) issues.Add($"rival: pace {rules.Pace} is 0-20");
        if (rules.PaceMost is < 0 or > 50) issues.Add($"rival: paceMost {rules.PaceMost} is 0-50");
        foreach (var pick in rules.Regulars ?? []) {
            if (pack.FindSpecies(pick.Species) is not { Legendary: false }) issues.Add($"regular {pick.Species}: not a playable species");
            else if (content.Evolutions.Into(pick.Species) is { } feeds && pack.FindSpecies(feeds.From) is not null
                     && ReleaseInfo.GenOf(pack.FindSpecies(feeds.From).Id) == ReleaseInfo.GenOf(pack.FindSpecies(pick.Species).Id))
                issues.Add($"regular {pick.Species}: not its line's first form in its generation ({feeds.From})");
            // Lines are compared by first form, so a regular clashes with any pool pick from the
            // same evolution line.
            if (rules.Pool.Any(p => content.Evolutions.First(p.Species) == content.Evolutions.First(pick.Species))) issues.Add($"regular {pick.Species}: its line is in the rival pool too");
            if (string.IsNullOrWhiteSpace(pick.Name)) issues.Add($"regular {pick.Species}: no name");
            if (pick.Distances is not { Length: > 0 }) issues.Add($"regular {pick.Name}: runs at no distance");
            if (pick.Lead.Length != rules.Grows.Length + 1) issues.Add($"regular {pick.Name}: {pick.Lead.Length} leads for {rules.Grows.Length + 1} steps");
            for (var i = 1; i < pick.Lead.Length; i++) if (pick.Lead[i] < pick.Lead[i - 1]) issues.Add($"regular {pick.Name}: its lead falls");
            foreach (var (stat, by) in pick.Lean ?? new Dictionary<string, int>()) if (!RivalRules.StatKeys.Contains(stat) || by < 0) issues.Add($"regular {pick.Name}: lean '{stat}' {by} (a stat key, 0 or more)");
            if (pick.Moves < 0) issues.Add($"regular {pick.Name}: moves below 0");
        }
        var regulars = rules.Regulars ?? [];
        // Pool names repeated among themselves are already reported above; this only reports names
        // that involve at least one regular.
        foreach (var group in regulars.Select(p => p.Name).Concat(rules.Pool.Select(p => p.Name)).GroupBy(n => n)
                     .Where(g => g.Count() > 1 && regulars.Any(p => p.Name == g.Key))) issues.Add($"regular name {group.Key} is used twice");
        // Grouping by line, not species, also catches two regulars from the same evolution line.
        foreach (var group in regulars.GroupBy(p => content.Evolutions.First(p.Species)).Where(g => g.Count() > 1)) issues.Add($"regular line {group.Key} is listed twice");
        return issues;
    }
}
