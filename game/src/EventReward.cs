/*
 * Turns an event outcome into one reward card per effect it actually has. Effects that are zero,
 * null or empty add no card. The list is then sorted by RewardKind, so display order follows the
 * enum's order and not the order the cards are built in. Only the racer's own evolution card gets
 * a Jump, and only when a pricing function is passed.
 */
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>What an event does, dealt out as reward cards ordered by kind. Built from the
/// event's outcome, so what's shown is what happens. <see cref="Jump"/> holds the stats an
/// evolution brings, when a function to price it is given.</summary>
public sealed record EventReward(
    RewardKind Kind, int Value = 0, int Stat = -1, string Key = null, string From = null,
    string To = null)
{
    // Evolutions, items, teachings and gold skills are the rewards worth the size; the rest are footnotes.
    public bool Big => Kind <= RewardKind.Gold;

    public StatBlock Jump { get; init; }

    public static IReadOnlyList<EventReward> Of(
        EventOutcomeView o, string racer, string partner,
        System.Func<string, StatBlock> jump = null)
    {
        List<EventReward> rewards = new List<EventReward>();
        string evolved = o.PartnerEvolves;
        if (evolved != null)
        {
            // Takes the first of the five stat indices with a positive boost, or -1 if there is
            // none; in that case the card's value is 0.
            int stat = System.Linq.Enumerable.Range(0, 5).FirstOrDefault(i => o.PartnerBoost[i] > 0, -1);
            rewards.Add(new EventReward(
                RewardKind.PartnerEvolves, stat >= 0 ? o.PartnerBoost[stat] : 0, stat, From: partner,
                To: evolved));
        }

        string evolves = o.Evolves;
        if (evolves != null)
        {
            // Jump stays null when no pricing function is given.
            rewards.Add(new EventReward(RewardKind.Evolves, To: evolves, From: racer)
            {
                Jump = jump?.Invoke(evolves)
            });
        }

        string item = o.Item;
        if (item != null)
        {
            rewards.Add(new EventReward(RewardKind.Item, Key: item, From: o.ItemName,
                To: o.ItemEvolves));
        }

        // A card for what was taught, so the player finds it in the same place as what
        // they got.
        string taught = o.Teaches;
        // The card holds only the taught key.
        if (taught != null)
        {
            rewards.Add(new EventReward(RewardKind.Teaches, Key: taught));
        }

        // Story entries are split by Gold: gold ones become Gold cards here, and the rest become
        // Hint cards further down.
        rewards.AddRange(o.Story.Where(h => h.Gold)
            .Select(h => new EventReward(RewardKind.Gold, h.Levels, Key: h.Skill)));
        // Zero stat changes add no card; each non-zero stat gives its own card, with its index in
        // Stat.
        for (int i = 0; i < 5; i += 1)
        {
            if (o.Stats[i] != 0)
            {
                rewards.Add(new EventReward(RewardKind.Stat, o.Stats[i], i));
            }
        }

        if (o.Energy != 0)
        {
            rewards.Add(new EventReward(RewardKind.Energy, o.Energy));
        }

        if (o.Mood != 0)
        {
            rewards.Add(new EventReward(RewardKind.Mood, o.Mood));
        }

        if (o.SkillPoints != 0)
        {
            rewards.Add(new EventReward(RewardKind.SkillPoints, o.SkillPoints));
        }

        if (o.Bond != 0)
        {
            rewards.Add(new EventReward(RewardKind.Bond, o.Bond));
        }

        if (o.BondAll != 0)
        {
            rewards.Add(new EventReward(RewardKind.BondAll, o.BondAll));
        }

        // A hint needs both a positive level and a named skill.
        if (o.Hint > 0 && o.HintSkill != null)
        {
            rewards.Add(new EventReward(RewardKind.Hint, o.Hint, Key: o.HintSkill));
        }

        rewards.AddRange(o.Story.Where(h => !h.Gold)
            .Select(h => new EventReward(RewardKind.Hint, h.Levels, Key: h.Skill)));
        if (o.Exp != 0)
        {
            rewards.Add(new EventReward(RewardKind.Exp, o.Exp));
        }

        if (o.Friendship != 0)
        {
            rewards.Add(new EventReward(RewardKind.Friendship, o.Friendship));
        }

        // A Style card appears only when the outcome sets a style; all three values are carried as
        // strings.
        if (o.Style is { } style)
        {
            rewards.Add(new EventReward(
                RewardKind.Style, Key: style.ToString(), From: o.StyleFrom.ToString(),
                To: o.StyleTo.ToString()));
        }

        rewards.AddRange(from skill in o.Adds
            select new EventReward(RewardKind.Gets, Key: skill));
        rewards.AddRange(from problem in o.Cures
            select new EventReward(RewardKind.Cures, Key: problem));
        // A Stays card also needs a partner name to show.
        if (o.PartnerStays && partner != null)
        {
            rewards.Add(new EventReward(RewardKind.Stays, From: partner));
        }

        // OrderBy is a stable sort, so cards of the same kind keep their build order; stat cards,
        // for example, stay in index order 0 to 4.
        return rewards.OrderBy(r => r.Kind).ToList();
    }
}
