using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>What an egg hatches into.</summary>
public static class EggInheritance
{
    /// <summary>What an egg passes down, over what it grows into: its nature, its star floor,
    /// and the species' hidden ability.</summary>
    public static Traits Pass(this CareerEgg egg, Traits rolled, IndividualRules rules, Species species)
    {
        var t = rolled;
        // A nature the rules don't know is ignored, keeping the rolled one.
        if (egg.Nature is not null && rules.Nature(egg.Nature) is not null) t = t with { Nature = egg.Nature };
        // The floor is held within 1 to the max, so a floor of 0 or above the max can't push stars
        // out of range.
        var floor = Math.Clamp(egg.MinStars, 1, rules.MaxStars);
        if (t.Stars < floor) t = t with { Stars = floor };
        // Only a species that has a hidden ability gets one; otherwise the rolled ability stays.
        if (egg.Hidden && species.Abilities.FirstOrDefault(a => a.Hidden) is { } ability)
            t = t with { Ability = ability.Key, Hidden = true };
        return t;
    }

    /// <summary>The words an inheritance earns, in order: the nature first, with the
    /// everstone that locked it said beside it, then the star floor, then the ability line.</summary>
    public static IReadOnlyList<string> Words(this CareerEgg egg, CareerContent content, ContentPack pack)
    {
        var words = new List<string>();
        var nature = content.Individual.Nature(egg.Nature);
        if (nature is not null)
        {
            var name = CareerText.Name("nature", nature.Key, nature.Name);
            words.Add(egg.Everstone
                ? CareerText.Format("eggs.nature-everstone", ("nature", name))
                : CareerText.Format("eggs.nature", ("nature", name)));
        }

        // A floor of 1 is no lift over the minimum, so it earns no line; larger floors are shown
        // capped at the max.
        if (egg.MinStars > 1)
            words.Add(CareerText.Format("eggs.stars", Math.Min(egg.MinStars, content.Individual.MaxStars)));
        if (egg.Hidden && pack.FindSpecies(egg.Species)?.Abilities.FirstOrDefault(a => a.Hidden) is { } ability)
            words.Add(CareerText.Format("eggs.hidden-ability", ("ability", CareerText.Name("ability", ability.Key, ability.Name))));
        return words;
    }
}
