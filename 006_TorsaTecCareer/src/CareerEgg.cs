using System.Text.Json;
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>An egg this career can hatch: its species, with an optional skill, parent and nature, a minimum
/// star count and the hidden and everstone flags.</summary>
public sealed record CareerEgg(
    int Id,
    string Species,
    string? Skill = null,
    string? Parent = null,
    string? Nature = null,
    int MinStars = 1,
    bool Hidden = false,
    bool Everstone = false)
{
    /// <summary>True when the egg carries a nature, a minimum above one star, or a hidden ability.</summary>
    [JsonIgnore]
    public bool Inherits => Nature is not null || MinStars > 1 || Hidden;
}
