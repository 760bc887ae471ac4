using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// Where a character's grades come from, read in one place. With the aptitude grid on, the pack's grid rows are used where a species has one. Otherwise the species' own tables are used.
/// </summary>
public sealed class GradeSource
{
    /// <summary>
    /// Caches each species' grid row by key, including null when the pack has none, so the pack is
    /// asked once per species.
    /// </summary>
    private readonly Dictionary<string, (DistanceGrades, StyleGrades)?> _rows = new();

    public GradeSource(ContentPack pack, RaceRules rules)
    {
        Pack = pack;
        Grid = rules.AptitudeGrid;
    }

    public ContentPack Pack { get; }
    public bool Grid { get; }

    private (DistanceGrades, StyleGrades)? Row(Species s)
    {
        if (!Grid) return null;
        lock (_rows)
            // null is an answer too, and one worth keeping.
            return _rows.TryGetValue(s.Key, out var row) ? row
                : _rows[s.Key] = Pack.AptitudeFor(s) is { } g ? (g.Distances, g.Styles) : null;
    }

    public bool FromGrid(Species s) => Row(s) is not null;

    /// <summary>
    /// Route grades always come from the species; style grades fall back to G when no grid row
    /// gives one; the rest read the distance table.
    /// </summary>
    public Grade Of(Species s, Apt a) => Apts.IsRoute(a)
        ? Apts.Of(s, a)
        : Apts.StyleOf(a) is { } style ? StyleOf(s, style) ?? Grade.G : Distances(s).For(Apts.ClassOf(a));

    public DistanceGrades Distances(Species s) => Row(s)?.Item1 ?? s.Distance;
    public Grade Terrain(Species s, Course course) => CareerField.Aptitude(s, course);
    public Grade Distance(Species s, Course course) => Distances(s).For(course.DistanceClass);

    public StyleGrades? Styles(Species s) => Row(s)?.Item2;
    public Grade? StyleOf(Species s, RunningStyle style) => Styles(s)?.For(style);
    /// <summary>
    /// Without a grid row the lean is returned unchanged.
    /// </summary>
    public RunningStyle Style(Species s, RunningStyle lean) => Styles(s)?.Best(lean) ?? lean;
}

/// <summary>
/// Turns race rule switches on for a run, as many as wanted. A switch is named after its property with a lower-case first letter, and whatever the rules already say is the baseline it's measured against.
/// </summary>
public static class RaceRuleSwitches
{
    /// <summary>
    /// Every readable public bool property counts as a switch, so adding one to RaceRules makes it
    /// switchable by name with no other change.
    /// </summary>
    private static IEnumerable<PropertyInfo> Switches => typeof(RaceRules).GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.PropertyType == typeof(bool) && p.CanRead);

    public static IReadOnlyList<string> Names => Switches
        .Select(p => char.ToLowerInvariant(p.Name[0]) + p.Name[1..]).ToArray();

    /// <summary>The same rules with these switches on — named by what you'd type.</summary>
    public static RaceRules With(RaceRules rules, IEnumerable<string> on)
    {
        // Blank and padded names are dropped before checking, so an empty list returns the same
        // rules object.
        var names = on.Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
        foreach (var n in names)
            if (!Switches.Any(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"There's no race rule '{n}' (try {string.Join(", ", Names)}).");
        if (names.Length == 0) return rules;
        // The widest public constructor is used, and each of its parameters must match a public
        // property by name ignoring case, or the lookup throws on null.
        var ctor = typeof(RaceRules).GetConstructors(BindingFlags.Public | BindingFlags.Instance)
            .OrderByDescending(c => c.GetParameters().Length).First();
        // A named bool parameter becomes true; every other argument is copied from the current
        // rules, so switches already on stay on.
        var args = ctor.GetParameters().Select(p =>
            p.ParameterType == typeof(bool) && names.Any(n => string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase))
                ? (object)true
                : typeof(RaceRules).GetProperty(p.Name!, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)!.GetValue(rules)).ToArray();
        return (RaceRules)ctor.Invoke(args);
    }

    public static CareerContent WithRulesOn(this CareerContent content, IEnumerable<string> on)
    {
        var rules = With(content.Scenario.Rules, on);
        // When nothing changed, the same content instance is returned rather than a new scenario.
        return Equals(rules, content.Scenario.Rules) ? content : content.WithScenario(content.Scenario with { Rules = rules });
    }
}
