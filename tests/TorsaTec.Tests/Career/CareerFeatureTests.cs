using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Career;

/// <summary>The career features the shipped content turns on, each seen firing in careers played as the game plays them.</summary>
public class CareerFeatureTests
{
    [Fact]
    public void ARaceRunWithAStyleIsAcceptedAndItsRetryRunsItAgain()
    {
        var run = Shipped.Begin();
        while (run.Preview().Options.All(o => o.Action.Kind != ActionKind.Race))
        {
            run.Play(CareerAction.Rest);
            if (run.PendingEvent is not null) run.ChooseEvent(0);
        }
        var key = run.Preview().Options.First(o => o.Action.Kind == ActionKind.Race).Action.RaceKey!;

        var report = run.Play(CareerAction.Race(key, RunningStyle.FrontRunner));
        Assert.Equal(RunningStyle.FrontRunner, report.Action.Style);
        Assert.Equal(RunningStyle.FrontRunner, run.Retry().Action.Style);
    }
}
