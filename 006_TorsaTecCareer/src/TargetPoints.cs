using System.Collections.Concurrent;
using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>What a career run is judged against, read from a data file so a designer can
/// tune the band and the difficulty ladder without touching code.</summary>
public sealed record CareerTarget(string Policy, string Deck, TargetMetric Metric,
    int? Min = null, int? Max = null, string Why = "", string? Difficulty = null)
{
    /// <summary>
    /// A missing bound is open, and both bounds are inclusive. Min 3 with Max 5 accepts 3 and 5.
    /// </summary>
    public bool Met(double value) => (Min is not int lo || value >= lo) && (Max is not int hi || value <= hi);
    /// <summary>
    /// A target with no difficulty of its own belongs to the default level. A null level matches
    /// nothing.
    /// </summary>
    public bool For(string level, string defaultLevel) => level is not null && (Difficulty ?? defaultLevel) == level;
    public string Band => Min is not null && Max is not null ? $"{Min}-{Max}" : Max is not null ? $"at most {Max}" : Min is not null ? $"at least {Min}" : "any";
}

public sealed record CareerTargets(CareerTarget[] Targets)
{
    /// <summary>
    /// Returned lazily, so the filter runs again each time the result is enumerated.
    /// </summary>
    public IEnumerable<CareerTarget> For(string level, string defaultLevel) => Targets.Where(t => t.For(level, defaultLevel));

    /// <summary>
    /// The null-forgiving mark hides a JSON literal null. That comes back as null and fails later
    /// rather than here.
    /// </summary>
    public static CareerTargets FromJson(string json) =>
        JsonSerializer.Deserialize<CareerTargets>(json, ContentJson.Options)!;

    /// <summary>Load targets.json from <paramref name="dir"/>.</summary>
    public static CareerTargets Load(string dir) => FromJson(File.ReadAllText(Path.Combine(dir, "targets.json")));
}
