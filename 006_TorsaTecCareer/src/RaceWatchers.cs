/*
 * Builds a read-only summary of a race's two catch chances from the run's content rules and
 * current state. The spotlight and the crowd are checked independently, and each is filled only
 * when the race names one and the visit rule's chance is above zero; otherwise it stays null. For
 * the spotlight, the result is either a sure friendship catch or a ball pick with its capture
 * rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Career;

/// <summary>A pokémon the player could go for during a visit.</summary>
public sealed record NextMove(string Key, string Name, int Level);

/// <summary>The current race's catch chances: the spotlight and the crowd.</summary>
public sealed record RaceWatch(SpotlightWatch? Spotlight, CrowdWatch? Crowd);

/// <summary>The current race's Additional Spotlight catch until it throws.</summary>
public sealed record SpotlightWatch(
    string Species, string Name,
    string Rarity, string RarityName, int Level,
    int Placing, int Chance,
    int Friendship, int FriendshipMax,
    string How, string? Ball, string? BallName, int Throw);

/// <summary>The current race's crowd.</summary>
public sealed record CrowdWatch(string Facility, string FacilityName, int Placing, int Chance, bool Joins);

/// <summary>Presentation helpers for the race watchers.</summary>
public static class RaceWatchers
{
    /// <summary>The current race's catch chances: the spotlight and the crowd.</summary>
    public static RaceWatch Watchers(this CareerRun run, RacePreview race, TurnPreview? turn = null)
    {
        var content = run.Content;
        var wild = content.WildRules;
        var visit = wild.Visit;
        SpotlightWatch? spotlight = null;
        if (race.Spotlight is { } species && visit.Spotlight is { Chance: > 0 } spot)
        {
            // The rarity comes from the rule's own rarity, then the key of the last tier in the
            // list, then the literal "rare".
            var rarity = spot.Rarity ?? wild.TierList.LastOrDefault()?.Key ?? "rare";
            var friends = wild.Friends;
            var gauge = run.Friendship(species);
            // The placing is raised to at least 1 before it selects the placing reward.
            var place = Math.Max(1, spot.Placing);

            string how = "throw";
            BallInfo? pick = null;
            int rate;
            if (gauge >= friends.Max)
            {
                how = "friend";
                rate = 100;
            }
            else
            {
                // The bag is a copy, so adding this placing's reward balls leaves the run's stored
                // counts untouched.
                var bag = new Dictionary<string, int>(run.State.Balls);
                foreach (var (key, count) in race.Tier.For(place).Balls ?? new Dictionary<string, int>())
                {
                    if (count > 0) bag[key] = bag.GetValueOrDefault(key) + count;
                }
                // A limited ball already thrown at the leaving wild this turn is taken out of the
                // count.
                if (turn?.Wild?.Leaving is { Ball: { } thrown } && wild.Ball(thrown) is { Unlimited: false })
                    bag[thrown] = bag.GetValueOrDefault(thrown) - 1;

                var capture = content.Wild.Capture(species);
                // The product is computed in long so it cannot overflow before the division. For
                // example, closeness 100, capture 45, ball rate 150 and status 100 give 26, and a
                // gauge of 50 with a bonus of 20 adds 10, for a rate of 36.
                int Rate(BallInfo b) => (int)Math.Clamp(
                    (long)spot.Closeness * capture * b.Rate * spot.Status / 2550000L + gauge * friends.Bonus / 100,
                    0L, 100L);
                BallInfo[] balls = wild.BallList;
                var tierBall = wild.Tier(rarity)?.Ball;
                // Only balls up to the tier's ball are considered; if there is no tier ball, or it
                // is not found, only the first ball is considered.
                var weakest = tierBall is null ? 0 : Array.FindIndex(balls, b => b.Key == tierBall);
                var choices = balls.Take(Math.Max(0, weakest) + 1)
                    .Where(b => b.Unlimited || bag.GetValueOrDefault(b.Key) > 0)
                    .ToList();
                // The first allowed ball in list order that reaches 100 is chosen; otherwise the
                // last allowed ball is chosen, and the rate is 0 when there is none.
                pick = choices.FirstOrDefault(b => Rate(b) >= 100) ?? choices.LastOrDefault();
                rate = pick is null ? 0 : Rate(pick);
            }

            spotlight = new SpotlightWatch(
                species, race.SpotlightName ?? run.Pack.GetSpecies(species).Name,
                rarity, content.WildRules.Tier(rarity)?.Shown() ?? rarity,
                Math.Clamp(run.State.Level, 1, 100),
                place, Math.Min(100, spot.Chance),
                gauge, friends.Max, how, pick?.Key, pick?.Shown(), rate);
        }

        CrowdWatch? crowd = null;
        if (race.Crowd is { } facilityKey && visit.Crowd is { Chance: > 0 } rule)
            crowd = new CrowdWatch(
                facilityKey, run.Content.GetFacility(facilityKey).Shown(),
                rule.Placing, Math.Min(100, rule.Chance), rule.Join);

        return new RaceWatch(spotlight, crowd);
    }
}
