/*
 * Works out the starting bonuses a career gets from up to two coach cards and the first two
 * mentors of each, then turns them into aptitude grade changes. CoachLift.Of flattens the cards
 * into members, sums stat bonuses per stat and stars per aptitude through the start rules, and
 * StateSteps exports the aptitude steps by key. CoachGrades applies steps to a species' own
 * grades, where start steps stop at the cap and visit steps do not. Preview pairs each old grade
 * with its new one for CoachedGrade.Text.
 */
using System.Runtime.CompilerServices;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record CoachLift(StatBlock Stats, IReadOnlyList<CoachedAptitude> Aptitudes,
    IReadOnlyList<CoachMember> Members)
{
    public static IReadOnlyList<CoachMember> MembersOf(IReadOnlyList<CoachCard>? coaches)
    {
        var members = new List<CoachMember>();
        if (coaches == null) return members;
        for (var i = 0; i < Math.Min(2, coaches.Count); i++)
        {
            var coach = coaches[i];
            // Coach i takes slot 3*i and its mentors take 3*i+1 and 3*i+2, so the second coach
            // always starts at slot 3, even when the first has fewer than two mentors.
            members.Add(new CoachMember(3 * i, coach, null));
            var mentors = coach.MentorList;
            for (var j = 0; j < Math.Min(2, mentors.Count); j++)
                members.Add(new CoachMember(3 * i + 1 + j, mentors[j], coach));
        }
        return members;
    }

    public static readonly CoachLift None = new(new StatBlock(0, 0, 0, 0, 0),
        Array.Empty<CoachedAptitude>(), Array.Empty<CoachMember>());

    public static CoachLift Of(CoachRules rules, IReadOnlyList<CoachCard>? coaches)
    {
        var members = MembersOf(coaches);
        // With the rules off, the members are still returned so they can be listed, but no stats
        // or aptitudes are granted.
        if (members.Count == 0 || !rules.On) return None with { Members = members };
        var s = rules.StartRules;
        var stats = new int[5];
        // The stat's enum value indexes the array, so the index order must match the StatBlock
        // arguments built from it below.
        foreach (var m in members) stats[(int)m.Card.Teaches.Stat] += s.StatFor(m.Card.Teaches.StatStars);
        var aptitudes = new List<CoachedAptitude>();
        foreach (var a in Apts.All)
        {
            var teachers = members.Where(m => m.Card.Teaches.Aptitude == a).ToArray();
            var stars = teachers.Sum(m => m.Card.Teaches.AptitudeStars);
            // Aptitudes with no stars are left out, so StepsOf gives 0 for them.
            if (stars > 0) aptitudes.Add(new CoachedAptitude(a, stars, s.StepsFor(stars), teachers));
        }
        return new CoachLift(new StatBlock(stats[0], stats[1], stats[2], stats[3], stats[4]), aptitudes, members);
    }

    public int StatTotal => Stats.Speed + Stats.Stamina + Stats.Power + Stats.Guts + Stats.Focus;
    public int StepsOf(Apt a) => Aptitudes.FirstOrDefault(x => x.Aptitude == a)?.Steps ?? 0;

    /// Null when nothing is taught.
    public Dictionary<string, AptitudeSteps>? StateSteps()
    {
        var steps = Aptitudes.Where(a => a.Steps > 0)
            .ToDictionary(a => Apts.Key(a.Aptitude), a => new AptitudeSteps(a.Steps, 0, 0));
        return steps.Count == 0 ? null : steps;
    }
}

public sealed record CoachedGrade(Apt Aptitude, Grade From, Grade To,
    int Steps, IReadOnlyList<CoachMember> Teachers)
{
    /// <summary>
    /// Lower grade values rank higher, so a raise means To is below From.
    /// </summary>
    public bool Raised => To < From;

    /// Distinct teaching species as their game names.
    public string Names(ContentPack pack) =>
        CoachGrades.Join(Teachers.Select(t => CoachGrades.Name(pack, t.Card.Species)).Distinct().ToList());

    public string Text(ContentPack pack, Grade cap) =>
        Raised ? Teachers.Count == 0
                ? CareerText.Format("coaches.grade.raised-event",
                    ("apt", Apts.Shown(Aptitude)), ("from", From), ("to", To))
                : CareerText.Format("coaches.grade.raised",
                    ("apt", Apts.Shown(Aptitude)), ("from", From), ("to", To), ("names", Names(pack)))
            : Steps > 0 && From <= cap
                ? CareerText.Format("coaches.grade.own-cap",
                    ("apt", Apts.Shown(Aptitude)), ("to", To), ("cap", cap))
                : CareerText.Format("coaches.grade.own",
                    ("apt", Apts.Shown(Aptitude)), ("to", To));
}

public static class CoachGrades
{
    /// Own grade, raised by start steps no further than the cap, then by visit steps.
    public static Grade Raise(Grade own, int start, int visit, Grade cap)
    {
        var g = (int)own;
        // Start steps never lift past the cap: own 5, cap 2, start 4 gives max(2, 1) = 2. A grade
        // already at or above the cap ignores them.
        if (start > 0 && g > (int)cap) g = Math.Max((int)cap, g - start);
        // Visit steps go past the cap down to 0: grade 2 with 3 visits gives max(0, -1) = 0.
        if (visit > 0) g = Math.Max(0, g - visit);
        return (Grade)g;
    }

    public static Dictionary<Apt, Grade> Of(GradeSource grades, Species s,
        IReadOnlyDictionary<string, AptitudeSteps>? steps, Grade cap) =>
        Apts.All.ToDictionary(a => a,
            a => steps != null && steps.TryGetValue(Apts.Key(a), out var st)
                ? Raise(grades.Of(s, a), st.Capped, st.Visit, cap) : grades.Of(s, a));

    /// Start steps only, no visits.
    public static IReadOnlyList<CoachedGrade> Preview(CoachRules rules, GradeSource grades, Species s,
        IReadOnlyList<CoachCard>? coaches)
    {
        var lift = CoachLift.Of(rules, coaches);
        // Visit steps are 0 here, so only the capped start steps show.
        return lift.Aptitudes.Select(a => new CoachedGrade(a.Aptitude, grades.Of(s, a.Aptitude),
            Raise(grades.Of(s, a.Aptitude), a.Steps, 0, rules.StartRules.Cap), a.Steps, a.Teachers)).ToArray();
    }

    internal static string Name(ContentPack pack, string key) =>
        CareerText.Name("species", key, pack.FindSpecies(key)?.Name ?? key);
    public static string Join(IReadOnlyList<string> names) => CareerText.List(names, false);
}
