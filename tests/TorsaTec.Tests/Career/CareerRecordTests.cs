/*
 * Checks what a finished career leaves behind. That covers the starting collection and its JSON
 * round trip, entry into the hall of fame, the replay check that re-runs a save against its rules,
 * and the turn-by-turn retelling. One run played to its end by the steady policy with seed 5 is
 * shared by every test.
 */
using TorsaTec.Career;

namespace TorsaTec.Tests.Career;

public class CareerRecordTests
{
    /// <summary>
    /// Built once for the class and only read by the tests, so each test sees the same finished
    /// run.
    /// </summary>
    static readonly CareerRun Finished = CareerPolicies.PlayOut(Shipped.Begin(5), CareerPolicies.Get("steady", 5));

    [Fact]
    public void ACollectionStartsFromItsRulesAndRoundTripsThroughJson()
    {
        var rules = CollectionRules.Load(Shipped.Dir);
        var collection = CareerCollection.Start(rules, Shipped.Pack, "emberkit");
        Assert.Equal("emberkit", collection.Starter.Species);
        // A new collection holds each common species plus the chosen starter.
        Assert.Equal(rules.Commons.Length + 1, collection.Entries.Count);

        var back = CareerCollection.FromJson(collection.ToJson());
        Assert.Equal(collection.Entries, back.Entries);
        // Text that is not a collection gives null rather than throwing.
        Assert.Null(CareerCollection.FromJson("not a collection"));
    }

    [Fact]
    public void AFinishedCareerJoinsTheHallOfFameOnce()
    {
        var collection = CareerCollection.Start(CollectionRules.Load(Shipped.Dir), Shipped.Pack, "emberkit");
        var entry = collection.Enshrine(Finished, null);
        Assert.Equal(Finished.Start.Seed, entry.Seed);
        Assert.Equal(Finished.State.Races.Length, entry.Races);
        // Enshrining the same run again returns the existing entry, so the hall keeps one entry
        // for it.
        Assert.Same(entry, collection.Enshrine(Finished, null));
        Assert.Single(collection.Best());
        // A run that has not finished cannot be enshrined.
        Assert.Throws<InvalidOperationException>(() => collection.Enshrine(Shipped.Begin(), null));
    }

    [Fact]
    public void TheReplayCheckVerifiesAPlayedSaveAndRefusesAnAlteredOne()
    {
        var save = Finished.Save();
        // This maps a rules id to a replay function. Only the current RulesStamp id gets one; any
        // other id gets null, meaning no rules are known for it.
        Func<string, Func<ReplayRequest, ReplayReply>?> rules =
            id => id == RulesStamp.Id ? request => CareerReplay.Run(Shipped.Content, Shipped.Pack, request, out _) : null;

        var check = CareerReplay.Check(save, rules);
        Assert.True(check.Verified, check.Problem);
        Assert.True(check.Last!.Over);

        // Editing the fans figure in the save text makes the replayed result disagree with the
        // saved one.
        var altered = CareerReplay.Check(save.Replace("\"fans\": " + Finished.State.Fans, "\"fans\": " + (Finished.State.Fans + 1)), rules);
        Assert.False(altered.Verified);
        // With no replay function for any id, the save cannot be verified.
        Assert.False(CareerReplay.Check(save, _ => null).Verified);
    }

    [Fact]
    public void TheCareerIsRetoldTurnByTurn()
    {
        var retold = CareerHistory.Retell(Shipped.Content, Shipped.Pack, Finished.Save());
        Assert.Equal(Finished.Hash(), retold.Run.Hash());
        // There is one report for each choice that CareerRun.IsTurn counts as a turn, numbered
        // from 1 upward.
        Assert.Equal(Finished.Choices.Count(CareerRun.IsTurn), retold.Reports.Count);
        Assert.Equal(Enumerable.Range(1, retold.Reports.Count), retold.Reports.Select(r => r.Turn));
    }
}
