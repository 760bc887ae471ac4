using System.Text.Json.Serialization;

namespace TorsaTec.Career;

/// <summary>
/// What a run starts from and a save stores: the racer, the seed, the deck and what the trip
/// carries from the collection, with the options that turn parts of the career off.
/// </summary>
public sealed record CareerStart(
    string Species,
    ulong Seed,
    bool Shiny = false,
    PartnerCard[]? Deck = null,
    Dictionary<string, int>? Friends = null,
    CareerEgg? Egg = null,
    Dictionary<string, int>? Bag = null,
    string? Collection = null,
    int Stars = 1,
    string? Nature = null,
    string? Ability = null,
    int Entry = 0,
    Dictionary<string, int>? Items = null,
    int[]? DeckEntries = null,
    int Slots = 0)
{
    public CoachCard[]? Coaches { get; init; }
    public string? Region { get; init; }
    public string? Difficulty { get; init; }
    public bool FirstCareer { get; init; }
    public int Fans { get; init; }
    public WildPromise? Lure { get; init; }
    public WildPromise? Rumor { get; init; }
    public int SkillCap { get; init; }
    public bool ScenarioGoals { get; init; }
    public bool NoAptitudeGrid { get; init; }
    public bool NoBondPace { get; init; }
    public bool NoCheer { get; init; }
    public bool NoCoachVisits { get; init; }
    public bool NoDifficulty { get; init; }
    public bool NoFirstHour { get; init; }
    public bool NoItemsOrPlans { get; init; }
    public bool NoLineGoals { get; init; }
    public bool NoLineStories { get; init; }
    public bool NoPartnerEvolution { get; init; }
    public bool NoSignatureLevels { get; init; }
    public bool NoSignatureSparks { get; init; }
    public bool NoSkillGate { get; init; }
    public bool NoSparks { get; init; }
    public bool NoStoryDates { get; init; }
    public bool NoStyleSteps { get; init; }
    public bool NoTms { get; init; }
    public bool NoVenueHints { get; init; }

    /// <summary>The racer's own traits: its nature, stars and ability.</summary>
    [JsonIgnore] public Traits Traits => new(Nature, Stars, Ability);
}
