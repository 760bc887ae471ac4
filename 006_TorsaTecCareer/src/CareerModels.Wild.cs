// CareerModels - wild-pokemon bundles for the career map.
//
//   - WildCatch    — one entry in the PC box
//   - ChasePreview — "encounter X → steal Y?" display card
//   - WildSpot     — one map entry that's catchable; couples the
//                    Chase math + Encounters per-row data
//                    into a single per-row shape ready for the UI.

namespace TorsaTec.Career;

using System.Text.Json.Serialization;

/// <summary>One entry in the PC box.</summary>
/// <param name="Turn">The turn this happened on (for the PC panel).</param>
/// <param name="Species">Internal species name.</param>
/// <param name="Level">Level it happened at</param>
/// <param name="Shiny">Internal shiny flag</param>
/// <param name="Facility">Facility id</param>
/// <param name="Ball">Item variable or item name.</param>
/// <param name="How">How it was obtained</param>
public sealed record WildCatch(
    int Turn,
    string Species,
    int Level,
    bool Shiny,
    string Facility,
    string Ball,
    string How)
{
    /// <summary>
    /// Source sits outside the positional parameters, so it is set only through an object
    /// initializer and Deconstruct never yields it. It still counts in record equality, so two
    /// catches that differ only in Source compare unequal. When nothing sets it, it stays null.
    /// </summary>
    public string? Source { get; init; }

    /// <summary>
    /// JsonIgnore keeps Traits out of the serialized box, so a catch read back from JSON holds the
    /// default value of Traits. Any code that needs it after loading has to set it again with a
    /// with-expression or an initializer. Like Source, it still takes part in record equality, so a
    /// reloaded catch need not equal the one that was saved.
    /// </summary>
    [JsonIgnore]
    public Traits Traits { get; init; }
}

/// <summary>One "if you encounter X, can you steal his Y?" preview card.</summary>
/// <param name="Stat">Held stat</param>
/// <param name="RacerStat">Racer's current stat value</param>
/// <param name="WildStat">Wild pokemon's held stat value</param>
/// <param name="Closeness">How close the chase stat is</param>
/// <param name="Helper">Beside helper name</param>
/// <param name="Ball">Suggested item variable (GreatBall etc.)</param>
/// <param name="BallName">Suggested item display name (Great Ball etc.)</param>
/// <param name="Chance">Computed catch chance</param>
/// <param name="How">Suggested How string</param>
/// <param name="Beside">True if the helper is Beside Mode</param>
public sealed record ChasePreview(
    Stat Stat,
    int RacerStat,
    int WildStat,
    int Closeness,
    string? Helper,
    string? Ball,
    string? BallName,
    int Chance,
    string? How,
    bool Beside = false);

/// <summary>One catchable map entry - couples Encounters per-row data with
/// the chase preview.</summary>
/// <param name="Species">Internal species name</param>
/// <param name="Name">Display name</param>
/// <param name="Facility">Internal facility id</param>
/// <param name="FacilityName">Display name of the facility</param>
/// <param name="Level">Wild level</param>
/// <param name="Rarity">Rarity tier</param>
/// <param name="RarityName">Display name of the tier</param>
/// <param name="Shiny">True if encounter row was marked shiny</param>
/// <param name="TurnsLeft">Turns until the encounter disappears</param>
/// <param name="New">True if this encounter is new</param>
/// <param name="Friendship">Friendship value</param>
/// <param name="Chase">Chase preview for the racer's chase stat</param>
/// <param name="Leaving">Chase preview for the encounter leaving</param>
public sealed record WildSpot(
    string Species,
    string Name,
    string Facility,
    string FacilityName,
    int Level,
    string Rarity,
    string RarityName,
    bool Shiny,
    int TurnsLeft,
    bool New,
    int Friendship,
    ChasePreview? Chase = null,
    ChasePreview? Leaving = null)
{
    /// <summary>
    /// Source stays out of the positional parameters here too, so Deconstruct never yields it,
    /// though record equality still compares it. It stays null unless an initializer sets it.
    /// </summary>
    public string? Source { get; init; }
}
