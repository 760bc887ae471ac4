using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>One shop row: a skill the character could buy, when it fires, and how it fits the course.</summary>
/// <param name="When">Waves the skill fires on, in order (see <see cref="SkillWhen"/>).</param>
/// <param name="Ready">How readily the engine lets the skill fire on this ground and in this field.</param>
public sealed record ShopJudgement(
    ShopSkill Item,
    IReadOnlyList<IReadOnlyList<WhenWord>> When,
    SkillFit Fit,
    int Ready)
{
    /// <summary>The seconds the skill gains on the course, or <c>null</c> when it cannot be computed.
    /// Zero for a skill that never fires here.</summary>
    public double? Worth { get; init; }

    /// <summary>What the skill does, as the worth job measured it.</summary>
    public SkillEffectWorth? Effect { get; init; }

    /// <summary>The finishing figure beside <see cref="Worth"/>; <c>null</c> when there is no measurement.</summary>
    public double? Finish { get; init; }

    /// <summary>The runs behind <see cref="Worth"/>; <c>null</c> when there is no measurement.</summary>
    public int? Runs { get; init; }

    /// <summary>The worth in hundredths of a second, or <c>null</c> beside <see cref="Worth"/>.</summary>
    public int? Hundredths => Worth is { } w ? ShopJudge.Hundredths(w) : null;

    /// <summary>They will never come — a <c>no</c> on the course.</summary>
    public bool Never => Fit.Mark == FitMark.Never;
}

/// <summary>
/// The judgement scan over the skills on the shop shelf: for each skill, the wave words it fires on, whether
/// the course opens it at all, and — once a worth job has measured them — the seconds it gains.
///
/// Ordering: skills that can still fire here first, then those that never fire, then the ones already learned;
/// within each group by worth, highest first, then by fit, then purchasable first, then by price and finally by key,
/// so the order is stable from one read to the next.
/// </summary>
public static class ShopJudge
{
    /// <summary>Runs per skill for the worth rows.</summary>
    public const int Runs = 3;

    /// <summary>Below this many seconds a worth counts as no change.</summary>
    public const double NoChange = 0.01;

    /// <summary>The shelf, judged, leaving out skills that were replaced. <paramref name="run"/> supplies the
    /// character's shelf and pack; <paramref name="race"/> the race they are judged against.</summary>
    public static IReadOnlyList<ShopJudgement> Rows(CareerRun run, ShopRace race)
        => run.Shop()
            .Where(s => !s.Replaced)
            .Select(s => Judge(run.Pack, s, race.Setup))
            .ToArray();

    /// <summary>One skill, judged: its wave words (<see cref="SkillWhen.Of"/>), the course and the racer against
    /// them (<see cref="SkillFit"/>), and how readily the engine lets it fire (<see cref="SkillReady"/>).</summary>
    public static ShopJudgement Judge(ContentPack pack, ShopSkill item, RaceSetup setup)
        => new(item, SkillWhen.Of(item.Skill), SkillFit.Of(pack, item.Skill, setup), SkillReady.Chance(pack, setup, item.Skill));

    /// <summary>The keys worth measuring — the learned and the Never ones are excluded: a learned skill can't be
    /// bought again, and the Never ones don't fire here.</summary>
    public static IEnumerable<string> ToReplay(IEnumerable<ShopJudgement> rows)
        => rows.Where(r => !r.Item.Learned && !r.Never).Select(static r => r.Item.Key);

    /// <summary>Goes to hundredths; a sample below <see cref="NoChange"/> reads as 0. Midpoints round away from zero.</summary>
    public static int Hundredths(double seconds)
        => Math.Abs(seconds) < NoChange ? 0 : (int)Math.Round(seconds * 100, MidpointRounding.AwayFromZero);

    /// <summary>The worth job over the given skill keys for this race, with <see cref="Runs"/> runs apiece.</summary>
    public static SkillWorthJob Job(ContentPack pack, ShopRace race, IReadOnlyCollection<string> keys)
        => new(pack, race.Setup, keys, Runs);

    /// <summary>The shelf with its worths put in. Learned rows get no worth; Never rows get zero; the rest take
    /// what the job measured for them, or no worth when it measured nothing.</summary>
    public static IReadOnlyList<ShopJudgement> WithWorth(IEnumerable<ShopJudgement> rows, SkillWorthJob? job)
        => rows.Select(r =>
        {
            // Learned is checked before Never, so a learned skill that also never fires gets no
            // worth rather than zero. Learned rows are left out of the job, so nothing measured
            // would exist for them anyway.
            if (r.Item.Learned)
                return r with { Worth = null, Effect = null, Finish = null, Runs = null };
            // Never rows are also kept out of the job, but they take zero rather than null. In
            // Sort they then read as 0 hundredths. Without this, they would show as unmeasured.
            if (r.Never)
                return r with { Worth = 0d, Effect = null, Finish = null, Runs = null };
            // The job may be null, for example before any worth job has run. In that case every
            // buyable row falls through to no worth. EffectOf can also come back null for a key
            // the job did not measure.
            var effect = job?.EffectOf(r.Item.Key);
            // job! holds here because a non-null effect can only come from a non-null job. Runs is
            // taken from the job rather than the Runs constant, so it reports what the job
            // actually used. Hundredths is derived from the Seconds set here. For example, 0.125
            // becomes 13 and -0.125 becomes -13 (rounded away from zero), while 0.004 becomes 0.
            // Sort compares those hundredths, so 0.004 ties with a true zero. A null worth sorts
            // as int.MinValue, below every measured row in its group.
            return effect is null
                ? r with { Worth = null, Effect = null, Finish = null, Runs = null }
                : r with { Worth = effect.Seconds, Effect = effect, Finish = job!.WorthOf(r.Item.Key), Runs = job.Runs };
        }).ToArray();

    /// <summary>Skills that can fire here first, then the Never ones, then the learned ones; within each group by
    /// worth, highest first (no worth last), then by fit, then purchasable first, then by price, lowest first,
    /// then by key.</summary>
    public static IReadOnlyList<ShopJudgement> Sort(IEnumerable<ShopJudgement> rows)
        => rows.OrderBy(r => r.Item.Learned ? 2 : r.Never ? 1 : 0)
            .ThenByDescending(r => r.Hundredths ?? int.MinValue)
            .ThenBy(r => r.Fit.Mark)
            .ThenBy(r => r.Item.CanBuy ? 0 : 1)
            .ThenBy(r => r.Item.Price)
            .ThenBy(r => r.Item.Key, StringComparer.Ordinal)
            .ToArray();
}
