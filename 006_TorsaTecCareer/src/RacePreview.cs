namespace TorsaTec.Career;

using TorsaTec.Sim;

/// <summary>
/// Pre-race forecast, purely informational: the track and weather, the rival slate, a Ratings Total/Rating,
/// the pack read, the favourite, the fit and the pre-race jitters, and the Skills carried in. On top of that
/// it holds the spotlight one runner has, the crowd, the field savvy, the venue, the bonuses the race is
/// worth, the running-style grade, the picked item, the plan, the fired-up forecast, the chosen rival and
/// the rest of the slate's regulars, and the pay.
/// </summary>
public sealed record RacePreview(CalendarRace Race, RaceTier Tier, Course Course, Weather Weather,
    IReadOnlyList<RivalPreview> Rivals, int Total, int Rating, RunningStyle Style,
    int FieldStrength, int TopRival, int Favourite, Grade Aptitude, Grade Distance, Mood Mood,
    int MoodRisk, int Skills = 0)
{
    /// <summary>
    /// Spotlight and SpotlightName are separate strings; neither has a default, so both stay null
    /// unless set.
    /// </summary>
    public string Spotlight { get; init; }

    public string SpotlightName { get; init; }

    public string Crowd { get; init; }

    public FieldSavvy Savvy { get; init; }

    public RaceVenue Venue { get; init; }

    /// <summary>Boost added to the reward's stats and skill points.</summary>
    public int RaceBonus { get; init; }

    /// <summary>Boost added to the reward's fans.</summary>
    public int FanBonus { get; init; }

    public Grade? StyleGrade { get; init; }

    /// <summary>
    /// The small item picked for this run, or null when there is no pick.
    /// </summary>
    public string Item { get; init; }

    public TorsaTec.Sim.RacePlan Plan { get; init; }

    public FiredUpForecast FiredUp { get; init; }

    public RivalCard Rival { get; init; }

    /// <summary>
    /// The rest of the slate's riders; empty unless set.
    /// </summary>
    public IReadOnlyList<RegularCard> Regulars { get; init; } = Array.Empty<RegularCard>();

    /// <summary>
    /// The pay this race is worth; <see cref="Reward"/> adds it on top of both
    /// <see cref="RaceBonus"/> and <see cref="FanBonus"/>.
    /// </summary>
    public int Pay { get; init; }

    /// <summary>
    /// One fold-in so every surface that reads the payoff sees the same number instead of hand-rolling the
    /// boost arithmetic each time: the tier's reward for the placing, with RaceBonus and Pay added to the
    /// stats and skill points, and FanBonus and Pay added to the fans.
    /// </summary>
    public RaceReward Reward(int placing)
    {
        // Tier.For supplies the base reward for the placing; the bonuses below only ever add on
        // top of it, so the tier decides what each place is worth before any boost.
        RaceReward reward = Tier.For(placing);
        // When all three bonuses are zero the tier's reward comes back untouched, skipping the
        // Boost calls. Pay counts twice: with RaceBonus 2, FanBonus 1 and Pay 3, stats and skill
        // points are boosted by 5 and fans by 4.
        return RaceBonus == 0 && FanBonus == 0 && Pay == 0 ? reward : reward with
        {
            Stats = CardEffects.Boost(reward.Stats, RaceBonus + Pay),
            SkillPoints = CardEffects.Boost(reward.SkillPoints, RaceBonus + Pay),
            Fans = CardEffects.Boost(reward.Fans, FanBonus + Pay),
        };
    }
}
