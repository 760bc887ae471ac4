/*
 * Checks the moves trial plan for Dazzle. Its source is tagged by kind and key, its Give step
 * teaches the move to the first entrant of a built field while leaving the others untouched, and
 * it names the species that can learn the move.
 */
using TorsaTec.Design;
using TorsaTec.Design.Rules;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Design;

public class EntryTrialPlanTests
{
    [Fact]
    public void AMovesTrialTeachesTheFirstEntrantAndNamesItsLearners()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        var pack = WorkspaceContent.Pack(ws, true);
        var plan = RuleSets.TrialPlan(RuleSets.Moves, RuleSets.Moves.Find(ws, "dazzle")!);
        Assert.Equal("move:dazzle", plan.Source);
        Assert.True(plan.Rules.Moves);

        var setup = FieldBuilder.Build(pack, "willow-bend", 7);
        // Give returns a changed copy of the field setup, and the original setup is compared with
        // it below.
        var tried = plan.Give!(pack, setup);
        Assert.Contains("dazzle", tried.Entries[0].Moves!);
        // The move list holds at most four moves after Dazzle is taught.
        Assert.True(tried.Entries[0].Moves!.Length <= 4);
        Assert.Equal(setup.Entries[1..], tried.Entries[1..]);
        // The test expects Gustling and Mindwisp, in that order, as Dazzle's learners.
        Assert.Equal(new[] { "gustling", "mindwisp" }, plan.RequiredFrom!(pack));
    }
}
