/*
 * Describes one collected creature, whose single Nature and Ability seed the list forms when no
 * lists are given, with RareShiny left out of JSON when false.
 */
using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public enum EntryOrigin { Caught, Rival, Starter, Gift, Joined, Hatched, InEgg, Random, Given, Loan }

public sealed record CollectionEntry(
    int Id,
    string Species,
    int BondLevel = 1,
    bool Shiny = false,
    EntryOrigin Origin = EntryOrigin.Caught,
    int Stars = 1,
    string? Nature = null,
    string? Ability = null,
    string[]? Natures = null,
    string[]? Abilities = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool RareShiny = false)
{
    /// <summary>
    /// Null Natures with Nature "Calm" yields ["Calm"], but an init may still set null, hence
    /// NatureList.
    /// </summary>
    public string[]? Natures { get; init; } = Natures ?? (Nature != null ? new[] { Nature } : Array.Empty<string>());
    public string[]? Abilities { get; init; } = Abilities ?? (Ability != null ? new[] { Ability } : Array.Empty<string>());

    [JsonIgnore] public IReadOnlyList<string> NatureList => Natures ?? Array.Empty<string>();
    [JsonIgnore] public IReadOnlyList<string> AbilityList => Abilities ?? Array.Empty<string>();

    /// <summary>
    /// A null nature matches only when Nature is also null; otherwise it must equal Nature or
    /// appear in the list.
    /// </summary>
    public bool CanRaceWith(string nature) => nature == Nature || nature != null && NatureList.Contains(nature);

    /// <summary>
    /// Arrays are compared element by element, since record equality would compare references.
    /// </summary>
    public bool Equals(CollectionEntry? other) =>
        other is not null && Id == other.Id && Species == other.Species && BondLevel == other.BondLevel
        && Shiny == other.Shiny && Origin == other.Origin && Stars == other.Stars
        && Nature == other.Nature && Ability == other.Ability
        && NatureList.SequenceEqual(other.NatureList) && AbilityList.SequenceEqual(other.AbilityList)
        && RareShiny == other.RareShiny;

    /// <summary>
    /// Nesting keeps Combine within eight arguments; the omitted arrays still agree for equal
    /// entries.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Species, BondLevel, Shiny, Origin, Stars, Nature, HashCode.Combine(Ability, RareShiny));
}
