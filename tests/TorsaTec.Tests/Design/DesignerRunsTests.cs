/*
 * Runs the Designer's trials on a temporary repository copy, so no shipped file is changed. The
 * track check races one course and measures its winning time against its band, its leader and its
 * style wins and shares. The racer trial compares two packs over the same races. The entry trial
 * gives a move to its holder in both packs.
 */
using TorsaTec.Design;
using TorsaTec.Design.Courses;
using TorsaTec.Design.Rules;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Design;

/// <summary>The Designer's runs: the track check and the racer and entry trials, on the shipped pack.</summary>
public class DesignerRunsTests
{
    [Fact]
    public void TheTrackCheckMeasuresACourseAgainstItsBand()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        var track = CourseBook.Get(ws, "willow-bend");
        int ticks = 0;
        // Each progress report adds one to ticks, so the count shows how often the check reported
        // progress.
        var r = TrackCheck.Run(WorkspaceContent.Pack(ws, true), track, TrackPlan.Catalog(ws), RaceRules.Playtest, 3,
            TrackCheck.LeaderTarget(ws), null, new Progress(() => ticks++), CancellationToken.None);
        // For this course the check reports progress six times.
        Assert.Equal(6, ticks);
        // Willow Bend's time band runs from 95 to 135.
        Assert.Equal((95, 135), (r.BandLow, r.BandHigh));
        Assert.InRange(r.Median, r.Fastest, r.Slowest);
        Assert.Equal(4, r.CupStyles.Count);
        // Style wins sum to 100 and the shares sum to 1, both within six decimal places.
        Assert.Equal(100, r.Styles.Sum(s => s.Wins), 6);
        Assert.Equal(1, r.Share.Values.Sum(), 6);
        // Each miss is listed exactly when its check fails: "time" when the median is out of band,
        // "leader" when the leader check fails.
        Assert.Equal(!r.InBand, r.Misses.Contains("time"));
        Assert.Equal(!r.LeaderOk, r.Misses.Contains("leader"));
    }

    [Fact]
    public void ARacerTrialPairsTheSameRacesAndSeesAStrongerRacerPlaceBetter()
    {
        using var repo = new RepoCopy();
        var pack = WorkspaceContent.Pack(repo.Workspace(), true);
        // The same pack is passed on both sides, so the trial must find no change.
        var same = Trial.Racer(pack, pack, "emberkit", 6, RaceRules.Playtest, ["willow-bend"], null, CancellationToken.None);
        Assert.Equal(0, same.PlaceChange);
        Assert.False(same.Clear);
        Assert.Equal(same.Before, same.After);
        // All six races are counted in the mile class.
        Assert.Equal(6, same.ByDistance[DistanceClass.Mile].After.Races);

        var weak = pack.GetSpecies("emberkit");
        // Every movement grade is set to G in a copy of the pack.
        var slow = WorkspaceContent.WithRacer(pack, weak with { Grades = new MovementGrades(Grade.G, Grade.G, Grade.G, Grade.G) });
        Assert.Equal(Grade.G, slow.GetSpecies("emberkit").Grades.Run);
        // The slowed pack is the first, or before, side, so the after side runs the shipped racer.
        // Its lower average place means it finishes further forward.
        var t = Trial.Racer(slow, pack, "emberkit", 6, RaceRules.Playtest, ["willow-bend"], null, CancellationToken.None);
        Assert.True(t.After.AveragePlace < t.Before.AveragePlace);
        // A trial with no courses has no races to run and throws.
        Assert.Throws<InvalidOperationException>(() =>
            Trial.Racer(pack, pack, "emberkit", 1, RaceRules.Playtest, [], null, CancellationToken.None));
    }

    [Fact]
    public void AnEntryTrialGivesTheEntryToItsHolderOnBothSides()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        var pack = WorkspaceContent.Pack(ws, true);
        var plan = RuleSets.TrialPlan(RuleSets.Moves, RuleSets.Moves.Find(ws, "dazzle")!);
        var t = Trial.Entry(pack, pack, plan, 4, ["willow-bend"], null, CancellationToken.None);
        Assert.True(t.Held);
        // Four races give four listed results.
        Assert.Equal(4, t.List.Count);
        // With the same pack on both sides, the move fires and is used equally often.
        Assert.Equal((t.FiredBefore, t.UsesBefore), (t.FiredAfter, t.UsesAfter));
        Assert.Equal(0, t.PlaceChange);
        // The holder is the first entrant, so its before place is entrant 0's.
        Assert.All(t.List, r => Assert.Equal(r.HolderBefore, r.Places[0].Before));
    }

    /// <summary>
    /// Counts each progress report through the supplied action and ignores the reported value.
    /// </summary>
    private sealed class Progress(Action tick) : IProgress<int>
    {
        public void Report(int value) => tick();
    }
}
