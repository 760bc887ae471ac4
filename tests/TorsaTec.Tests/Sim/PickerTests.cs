/*
 * Checks the automatic pickers against one species on the shipped course. Cheers must land on the
 * final segment or on kinds it is graded well for. Moves must come from its learnset, with no
 * family repeated except Traverse. Items must exist, or be null when all are taken. A
 * front-runner's plans must stay within three choices.
 */
using TorsaTec.Sim;

namespace TorsaTec.Tests.Sim;

public class PickerTests
{
    [Fact]
    public void TheAutomaticPicksFitTheRacerAndTheCourse()
    {
        var pack = Shipped.Pack;
        var course = pack.GetCourse(Shipped.Course);
        var rillfin = pack.GetSpecies("rillfin");

        // Swims well and has the stamina for a final push.
        var cheers = CheerPlanner.Suggest(rillfin, course);
        Assert.Contains(cheers, c => c.Kind == SegmentKind.Final);
        // Every cheer other than the final one sits on a segment kind whose grade has a numeric
        // value of 2 or less.
        Assert.All(cheers, c => Assert.True(c.Kind == SegmentKind.Final || (int)rillfin.Grades.For(c.Kind) <= 2));

        var entry = FieldBuilder.BuildEntry(rillfin, course, new Rng(5));
        var moves = MovePicker.Pick(pack, rillfin, course, entry, new Rng(5), RaceRules.Depth);
        Assert.InRange(moves.Length, 1, MovePicker.Slots);
        Assert.All(moves, m => Assert.Contains(m, pack.Learnsets["rillfin"]));
        // The number of picks equals the distinct non-Traverse families plus every Traverse pick,
        // so only Traverse moves may share a family.
        Assert.Equal(moves.Length, moves.Select(m => pack.GetMove(m).Family).Distinct().Count(f => f != MoveFamily.Traverse) + moves.Count(m => pack.GetMove(m).Family == MoveFamily.Traverse));

        var item = ItemPicker.Pick(pack, rillfin, course, entry with { Moves = moves }, true, new Rng(5));
        Assert.NotNull(pack.GetItem(item!));
        // With every item key marked as taken, nothing is left to pick.
        Assert.Null(ItemPicker.Pick(pack, rillfin, course, entry, true, new Rng(5), taken: pack.Items.Select(i => i.Key).ToHashSet()));

        // Forty seeds sample the picker, and every plan it gives must be one of the three listed.
        var plans = Enumerable.Range(0, 40).Select(i => PlanPicker.Pick(entry with { Style = RunningStyle.FrontRunner }, new Rng((ulong)i))).ToHashSet();
        Assert.Subset(new HashSet<RacePlan> { RacePlan.None, RacePlan.PushPace, RacePlan.HugRail }, plans);
    }
}
