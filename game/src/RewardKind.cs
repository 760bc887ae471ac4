/*
 * Eighteen reward kinds, PartnerEvolves being the zero value and default, then down to Stays.
 */
namespace TorsaTec.Game;

public enum RewardKind
{
    PartnerEvolves,
    Evolves,
    Item,
    Teaches,
    Gold,
    Stat,
    Energy,
    Mood,
    SkillPoints,
    Bond,
    BondAll,
    Hint,
    Exp,
    Friendship,
    Style,
    Gets,
    Cures,
    Stays
}
