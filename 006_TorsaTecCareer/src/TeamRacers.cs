using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>The racers offered in the Team row, kept apart from <see cref="CareerMap"/>: one
/// place owns what a manual pick means and how many distinct horses are offered.</summary>
public static class TeamRacers
{
    /// <summary>Every distance class a course runs at — the Team row's columns, one per class.</summary>
    public static readonly DistanceClass[] Distances = [DistanceClass.Sprint, DistanceClass.Mile, DistanceClass.Medium, DistanceClass.Long];

    /// <summary>The lowercase label for a distance class, for the Team-row column headers.</summary>
    public static string Key(DistanceClass d) => d switch
    {
        DistanceClass.Sprint => "sprint",
        DistanceClass.Mile => "mile",
        DistanceClass.Medium => "medium",
        _ => "long",
    };

    /// <summary>Parse a distance-class label back to the class; null when it names none.</summary>
    public static DistanceClass? Parse(string? key)
    {
        // Matching trims the label and ignores case, so " Mile" parses. Null matches no label.
        foreach (var d in Distances)
            if (string.Equals(Key(d), key?.Trim(), StringComparison.OrdinalIgnoreCase)) return d;
        return null;
    }

    /// <summary>The display name of a distance class.</summary>
    public static string Name(DistanceClass d) => d.ToString();

    /// <summary>Parse a running-style key back to the style; null when it names none.</summary>
    public static RunningStyle? ParseStyle(string key) =>
        Enum.GetValues<RunningStyle>().Cast<RunningStyle?>().FirstOrDefault(s => CareerAction.StyleKey(s!.Value) == key);

    /// <summary>The courses a class is run on from this career's scenario, in calendar order,
    /// de-duplicated — the Team row lists one entry per course, so a hub that hosts two of this
    /// class costs one pick, not one per calendar entry.</summary>
    public static IReadOnlyList<Course> Courses(CareerContent content, ContentPack pack, DistanceClass d) =>
        content.Scenario.Races.Select(r => r.Course).Distinct()
            .Select(k => pack.Courses.FirstOrDefault(c => c.Key == k))
            .OfType<Course>().Where(c => c.DistanceClass == d).ToArray();

    /// <summary>The course a pick of class <paramref name="d"/> is run on, cycling through that class's
    /// courses by day — a pick is a distance, not a place, so a class with two courses still tries
    /// both. The one policy every surface applies, so "what your team does" and "what it
    /// scouts" agree on the course, not just the running style.</summary>
    public static Course CourseOn(IReadOnlyList<Course> courses, int day) =>
        courses[((day % courses.Count) + courses.Count) % courses.Count];

    /// <summary>How a chosen running style comes out, whatever the build suggested — a race run on the
    /// wrong line would make the pick a lie. The plan is reworked for the kept style, because the
    /// plan <i>is</i> how a run places.</summary>
    public static RaceEntry Entry(RaceEntry build, ulong careerSeed, RunningStyle style) =>
        style == build.Style ? build
            : (build with { Style = style }) is var chosen && true
                ? chosen with { Plan = PlanPicker.Pick(chosen, Rng.Derive(careerSeed, 900)) }
                : build;

    /// <summary>The closing-bend convention for a racer that has none of its own: the same
    /// deduction the sim applies to a named horse, so a Team pick's moves fire where its pace makes
    /// the run.</summary>
    public static string[] DefaultMoves(ContentPack pack, RaceEntry build, ulong careerSeed, Course course, RaceRules rules) =>
        MovePicker.Pick(pack, pack.GetSpecies(build.Species), course, build with { Cheer = CheerPlanner.Suggest(pack.GetSpecies(build.Species), course) },
            Rng.Derive(careerSeed, 300), rules);

    /// <summary>The distance aptitude a racer reads for <paramref name="d"/>: its own declared grade
    /// when it has one, else its species' — the grade the build took from a named horse's own data,
    /// or the one its roster speed was derived from. <c>null</c> when neither is known.</summary>
    public static Grade? DistanceGrade(ContentPack pack, RaceEntry build, DistanceClass d)
    {
        // A declared grade on the racer wins over the species even if the species has data.
        if (build.Distance is { } own) return own.For(d);
        var species = pack.FindSpecies(build.Species);
        // An unknown species, or a species with no aptitude entry, yields null rather than a
        // default grade.
        return species is null ? null : pack.AptitudeFor(species)?.Distances.For(d);
    }
}
