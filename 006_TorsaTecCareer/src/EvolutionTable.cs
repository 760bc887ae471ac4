using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;


/// <summary>One evolution dependency: `From' becomes `To' once every Condition holds.</summary>
public sealed record EvolutionInfo(string From, string To, EvolutionCondition[] Conditions);

/// <summary>What a converted evolution file holds.</summary>
public sealed record EvolutionFile(string Source, EvolutionInfo[] Evolutions, Dictionary<string, string>? Names = null);


/// <summary>The evolution dependency graph, both directions, one-hop lookups, and names to read it by.</summary>
public sealed class EvolutionTable(EvolutionFile file)
{
    /// <summary>Exactly what the file holds; no normalization.</summary>
    public EvolutionFile File { get; } = file;

    /// <summary>Every dependency in the file.</summary>
    public IReadOnlyList<EvolutionInfo> All => File.Evolutions;

    /// <summary>
    /// Grouping keeps file order within each source, so From lists branches as the file lists them.
    /// </summary>
    readonly Dictionary<string, EvolutionInfo[]> _from = file.Evolutions
        .GroupBy(e => e.From).ToDictionary(g => g.Key, g => g.ToArray());
    /// <summary>
    /// Only the first dependency per target is kept, so a species reachable from several sources
    /// reports just the earliest in file order.
    /// </summary>
    readonly Dictionary<string, EvolutionInfo> _into = file.Evolutions
        .GroupBy(e => e.To).ToDictionary(g => g.Key, g => g.First());
    /// <summary>
    /// A missing names map falls back to an empty one, so Name always uses the Title Case path.
    /// </summary>
    readonly Dictionary<string, string> _names = file.Names ?? new();

    /// <summary>The dependencies `species' is the source of.</summary>
    public IReadOnlyList<EvolutionInfo> From(string species) => _from.TryGetValue(species, out var e) ? e : [];

    /// <summary>The one dependency `species' is the target of.</summary>
    public EvolutionInfo? Into(string species) => _into.GetValueOrDefault(species);

    /// <summary>Where `species' begins - walk its prevolutions.</summary>
    public string First(string species) { for (var i = 0; i < 8 && _into.TryGetValue(species, out var e); i++) species = e.From; return species; }

    /// <summary>Whether `species' has anywhere to go at all.</summary>
    public bool CanEvolve(string species) => _from.ContainsKey(species);

    /// <summary>Whether `species' takes part in no dependency at all.  An empty table says nothing that way.</summary>
    public bool NeverEvolves(string species) => File.Evolutions.Length != 0 && !_from.ContainsKey(species) && !_into.ContainsKey(species);

    /// <summary>A display name from the file's names, Title Case from its key word by word as a fallback.</summary>
    public string Name(string key) => _names.TryGetValue(key, out var n) ? n : string.Join(' ', key.Split('-', StringSplitOptions.RemoveEmptyEntries)
        .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    /// <summary>How `c' reads - locations by their display name, everything else through the career texts.</summary>
    public string Text(EvolutionCondition c) => c.Text((kind, key) => kind == "location" ? Name(key) : CareerText.Name(kind, key, Name(key)));

    /// <summary>A table with no dependencies.</summary>
    public static readonly EvolutionTable Empty = new(new EvolutionFile("", []));
}
