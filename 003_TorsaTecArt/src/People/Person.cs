using System.Numerics;
using TorsaTec.Art.Color;
using TorsaTec.Art.Geometry;
using VEC3 = System.Numerics.Vector3;

namespace TorsaTec.Art.People;

/// <summary>One person: who they are, what colour everything is, what
/// they're wearing, and how they react to the panic. Fixed, deterministic
/// per id, and part of the build's byte-reproducibility.</summary>
public sealed record Person(
    Folk Folk,
    IReadOnlyDictionary<char, Rgba> Palette,
    IReadOnlyDictionary<string, string> Looks,
    PersonMood[] Moods)
{
    /// <summary>"seated" or "kneeling".</summary>
    public string Posture { get; init; } = "seated";

    /// <summary>Uniform team colour, or null for none.</summary>
    public Rgba? Team { get; init; }

    /// <summary>
    /// The parts this person is wearing, after the run's outfit swaps.
    /// A swap replaces the part worn under the same look; swaps for looks
    /// the person doesn't have are added on top.
    /// </summary>
    public IEnumerable<string> Wearing(IReadOnlyDictionary<string, string>? swaps)
        => Looks.Select(l => swaps?.TryGetValue(l.Key, out var part) == true ? part : l.Value)
            .Concat(swaps?.Where(s => !Looks.ContainsKey(s.Key))
                .Select(s => s.Value) ?? Enumerable.Empty<string>())
            .SelectMany(PeopleBook.PartsOf);
}
