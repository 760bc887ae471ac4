namespace TorsaTec.Career;

using TorsaTec.Sim;

/// Spending the lesson: which stat and aptitude a day teaches, and which favourite skill
/// may go with it.
public static class CoachTeaching
{
    /// Every stat, its stars under the rules, and her value.
    public static IReadOnlyList<StatOption> Stats(CoachRules rules, IReadOnlyList<int> stats) =>
        Enumerable.Range(0, 5).Select(i => new StatOption(
            (Stat)i, Math.Min(3, rules.LessonRules.StarsForStat(i < stats.Count ? stats[i] : 0)),
            i < stats.Count ? stats[i] : 0)).ToArray();

    /// Every aptitude that teaches at least one star. An option is coached when the
    /// trainer's grade ranks before her own.
    public static IReadOnlyList<AptitudeOption> Aptitudes(
        CoachRules rules,
        IReadOnlyDictionary<Apt, Grade> grades,
        IReadOnlyDictionary<Apt, Grade>? own) => Apts.All
        .Select(a => (a, grade: grades.TryGetValue(a, out var g) ? g : Grade.G,
                      own: own != null && own.TryGetValue(a, out var o) ? (Grade?)o : null))
        .Select(x => new AptitudeOption(x.a,
            Math.Min(3, rules.LessonRules.StarsForGrade(TeachingGrade(x.grade, x.own))),
            x.grade, x.own is { } g && x.grade < g))
        .Where(o => o.Stars > 0).ToArray();

    /// The grade the lesson reads: the trainer's final grade; her own does not change it.
    public static Grade TeachingGrade(Grade final, Grade? own) => final;

    /// The default lesson: the stat with the most stars, then the highest value; and the
    /// aptitude that is not a style and not the mile, with the best grade, coached first.
    public static CoachLessons? Default(CoachRules rules, IReadOnlyList<int> stats,
        IReadOnlyDictionary<Apt, Grade> grades, IReadOnlyDictionary<Apt, Grade>? own)
    {
        // When the rules are off there is no lesson at all, not an empty one.
        if (!rules.On) return null;
        // Stats always yields five options, so First cannot throw; ties fall to the lower stat
        // index.
        var t = Stats(rules, stats).OrderByDescending(o => o.Stars).ThenByDescending(o => o.Value)
            .ThenBy(o => o.Stat).First();
        // Styles and the mile sort last; null when no aptitude teaches a star, giving zero
        // aptitude stars.
        var a = Aptitudes(rules, grades, own)
            .OrderBy(o => Apts.IsStyle(o.Aptitude)).ThenBy(o => o.Aptitude == Apt.Mile)
            .ThenBy(o => o.Grade).ThenByDescending(o => o.Coached).ThenBy(o => o.Aptitude).FirstOrDefault();
        return new CoachLessons(t.Stat, t.Stars, a?.Aptitude, a?.Stars ?? 0, null);
    }

    /// The lessons for a named pair and favourite: each element whole or refused.
    public static CoachLessons? Pick(CoachRules rules, IReadOnlyList<int> stats,
        IReadOnlyDictionary<Apt, Grade> grades, IReadOnlyDictionary<Apt, Grade>? own,
        Stat stat, Apt? aptitude, string? favourite = null,
        IReadOnlyList<string>? skills = null, ContentPack? pack = null)
    {
        if (!rules.On) return null;
        // A named favourite must be among the allowed favourites, so it needs a content pack;
        // otherwise the whole pick is refused.
        if (favourite != null && (pack == null || !Favourites(rules, skills, pack).Contains(favourite)))
            return null;
        // Stats covers every index 0 to 4, so this finds the stat when it lies in that range.
        var t = Stats(rules, stats).First(o => o.Stat == stat);
        var opts = Aptitudes(rules, grades, own);
        // Naming no aptitude is accepted only when none teaches a star; otherwise the trainer must
        // choose one.
        if (aptitude is not { } want)
            return opts.Count == 0 ? new CoachLessons(stat, t.Stars, null, 0, favourite) : null;
        // An aptitude with zero stars is not among the options, so naming it refuses the pick.
        var a = opts.FirstOrDefault(o => o.Aptitude == want);
        return a == null ? null : new CoachLessons(stat, t.Stars, a.Aptitude, a.Stars, favourite);
    }

    /// The skills she may take as a favourite: known, non-star skills, up to the rules' cap.
    public static IReadOnlyList<string> Favourites(CoachRules rules, IReadOnlyList<string>? skills,
        ContentPack pack) =>
        rules.VisitRules.Favourite > 0 && skills != null
            ? skills.Where(k => pack.Skills.TryGetValue(k, out var s) && !s.Star)
                .Take(rules.VisitRules.SkillsMax).ToArray()
            : Array.Empty<string>();

    /// The default favourite: the first gold skill, else the first offered.
    public static string? DefaultFavourite(CoachRules rules, IReadOnlyList<string>? skills,
        ContentPack pack)
    {
        // Favourites only holds skills found in the pack, so the indexer below cannot miss.
        var opts = Favourites(rules, skills, pack);
        return opts.FirstOrDefault(k => pack.Skills[k].Tier == "gold") ?? opts.FirstOrDefault();
    }

    public sealed record StatOption(Stat Stat, int Stars, int Value);

    public sealed record AptitudeOption(Apt Aptitude, int Stars, Grade Grade, bool Coached);
}
