using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// The check asked before the next goal race: how many turns away it is,
/// where the racer stands in the preview, its stats against the strongest
/// rivals' average, and the focus reads the race is run with.
///
/// They are questions rather than vetoes: the entry stays in either way.
/// </summary>
public sealed record GoalCheck(
    CalendarRace Race, int TurnsAway, int Favourite, int Field, int Need,
    StatBlock Mine, StatBlock Rivals, int MovesReady, int FiredUp, RaceSetup Setup)
{
    /// <summary>How many of the strongest rivals the rivals row averages.</summary>
    public const int TopRivals = 3;

    /// <summary>Below this focus read the racer counts as focus-short.</summary>
    public const int ReadyFlag = 80;

    /// <summary>How many sample runs the stamina check rests on. Odd, so the
    /// middle one is one of them.</summary>
    public const int StaminaRuns = 3;

    /// <summary>The check for the run's next goal race, or null when the run
    /// is over, there is no goal left, or the goal's turn has passed.</summary>
    public static GoalCheck For(CareerRun run)
    {
        // A finished run has no goal to check, even if NextGoal still names one.
        CalendarRace r = run.IsOver ? null : run.NextGoal;
        // A goal on the current turn still counts; only a turn already behind the run is refused.
        if (r == null || r.Turn < run.State.Turn) return null;

        // The setup is built once and shared, so the rivals row, the focus reads and the returned
        // Setup all describe the same field.
        RaceSetup setup = run.BuildRaceSetup(r);
        RacePreview preview = run.PreviewRace(r);

        // The strongest rivals by stat total, averaged per stat for the card's
        // rivals row rather than copying the first of them.
        ContentPack pack = run.Pack;
        // Entry zero is the racer, so skipping it leaves only rivals; fewer than three rivals
        // simply averages however many there are.
        List<RaceEntry> field = [.. setup.Entries.Skip(1).OrderByDescending(
            e => Total(e.Stats)).Take(TopRivals)];

        // Focus and fired-up odds only mean something when moves and skill
        // triggers are on in the rules this race is run with.
        RaceRules f = setup.EffectiveRules;
        bool sim = f.Moves && f.SkillTriggers;
        // 9000 divided by the judging focus, taken from 100 and kept within 20 to 100; a focus of
        // 150 gives 100 - 60 = 40. The Max guards against dividing by zero.
        int fired = sim ? Math.Clamp(100 - 9000 / Math.Max(1, RaceSimulator.JudgingFocus(pack, setup, 0)), 20, 100) : -1;
        // Minus one marks both reads as unknown, which FocusShort relies on.
        int firedTax = sim ? RaceSimulator.FiredUpOdds(pack, setup, 0).PerMille : -1;

        return new GoalCheck(r, r.Turn - run.State.Turn, preview.Favourite,
            setup.Entries.Length, r.Need, setup.Entries[0].Stats,
            RivalBlock(), fired, firedTax, setup);

        // With no rivals the racer's own block stands in.
        StatBlock RivalBlock() => field.Count == 0
            ? setup.Entries[0].Stats
            : new StatBlock(
                (int)Math.Round(field.Average(e => e.Stats.Speed)),
                (int)Math.Round(field.Average(e => e.Stats.Stamina)),
                (int)Math.Round(field.Average(e => e.Stats.Power)),
                (int)Math.Round(field.Average(e => e.Stats.Guts)),
                (int)Math.Round(field.Average(e => e.Stats.Focus)));
    }

    /// <summary>The sum of the five stats, used to rank the rivals.</summary>
    private static int Total(StatBlock s) => s.Speed + s.Stamina + s.Power + s.Guts + s.Focus;

    /// <summary>Whether the focus read is known and below
    /// <see cref="ReadyFlag"/>.</summary>
    public bool FocusShort => MovesReady >= 0 && MovesReady < ReadyFlag;

    /// <summary>
    /// The stamina sample: the race run once per seed, streaming a null for
    /// every tick so a caller can spread the work, then one
    /// <see cref="StaminaCheck"/> holding the median of the runs' early
    /// run-out reads and every run's read.
    /// </summary>
    public static IEnumerable<StaminaCheck> StaminaInTicks(
        ContentPack pack, RaceSetup setup, int runs = StaminaRuns)
    {
        // An even count has no single middle run, so the median would not be one of the reads.
        if (runs < 1 || runs % 2 == 0)
            throw new ArgumentOutOfRangeException(nameof(runs),
                "an odd number of runs, so the middle is one of them");

        List<int> early = [];
        for (int i = 0; i < runs; i++)
        {
            // Each run starts empty so one seed's result never carries into the next.
            RaceResult r = null;
            foreach (RaceResult step in RaceSimulator.RunInTicks(pack,
                setup with { Seed = SkillWorthJob.SeedOf(setup.Seed, i) }))
                if (step is not null) r = step; else yield return null;

            // Only the last non-null step is read, as the run's final result.
            early.Add(StatReport.RanOutEarly(r, 0));
        }

        // Sorting a copy picks the middle read; with reads 40, 120, 90 the median is 90.
        yield return new StaminaCheck(
            early.OrderBy(x => x).ElementAt(early.Count / 2), [.. early]);
    }
}
