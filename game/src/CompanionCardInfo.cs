using System;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// Everything the fellow card paints, decoded ONCE.
/// This record is the same numbers the JSON definition carries, with the load
/// done where the definition is already in hand.
public sealed record CompanionCardInfo(
    Species Species,
    int BondLevel,
    int BondLevelMax,
    Facility Facility,
    int TrainingBonus,
    int BondTrainingBonus,
    int StartGauge,
    bool Shiny = false,
    int Stars = 0,
    int StarsMax = 0,
    int TopBond = 0,
    string Nature = null,
    TorsaTec.Career.Stat? NatureUp = null,
    TorsaTec.Career.Stat? NatureDown = null,
    int NatureLean = 0,
    CardView Card = null,
    string Skin = null)
{
    /// The atlas's own fact: does this card sheet hold a recolored shiny look.
    /// Null = unknown.
    public bool? ShinyLook { get; init; }

    /// What the row reads.
    public static CompanionCardInfo For(CareerContent content, Species species, int bondLevel,
        bool shiny = false, CollectionEntry entry = null, string nature = null)
    {
        var partners = content.Partners;
        // The card lookup clamps the level to 1..BondLevelMax, but the record still stores the raw
        // bondLevel, so a level of 0 or above the max reads the nearest valid card.
        var card = content.Card(species, Math.Clamp(bondLevel, 1, partners.BondLevelMax));
        var individual = content.Individual;
        var natureInfo = individual.Nature(nature ?? entry?.Nature);
        // Up, Down and lean are only filled for a non-neutral nature when NatureLean is positive;
        // otherwise they stay null and 0.
        var leaning = natureInfo is { Neutral: false } && partners.NatureLean > 0;
        // The H values are rounded half up to whole units: 250 becomes 3 and 249 becomes 2.
        return new CompanionCardInfo(
            species, bondLevel, partners.BondLevelMax,
            content.Rules.Facilities[content.Specialty(species)],
            (card.TrainingH + 50) / 100, (card.BondTrainingH + 50) / 100, card.StartGauge, shiny,
            entry?.Stars ?? 0, entry is null ? 0 : individual.MaxStars,
            entry is null ? 0 : CareerSetup.TopBond(content, entry),
            natureInfo?.Key,
            leaning ? natureInfo.Up : null, leaning ? natureInfo.Down : null,
            leaning ? partners.NatureLean : 0,
            card);
    }
}
