/*
 * Builds a staged race on the shipped course in which every racer runs at a fixed speed, then
 * checks the director's camera plan. Shots must tile the race from the gate to the winner with no
 * gaps, and the staged duel must get its own shot. Sped-up plans must stretch each shot to a
 * minimum playback length. Each test samples the plan every half second of race time and removes
 * duplicates to get the shot list in order.
 */
using TorsaTec.Game;
using TorsaTec.Sim;
using TorsaTec.Tests.Sim;
using Kind = TorsaTec.Game.RaceDirector.Kind;

namespace TorsaTec.Tests.Game;

public class RaceDirectorTests
{
    // The shipped course run by its field at even paces, twenty frames a second, with a duel
    // between the first two at twenty seconds.
    static Fix F(double x) => Fix.FromRaw((long)Math.Round(x * Fix.One.Raw));

    static RaceResult EvenRace()
    {
        var setup = FieldBuilder.Build(Shipped.Pack, Shipped.Course, 3, rules: RaceRules.Depth);
        var race = RaceSimulator.Run(Shipped.Pack, setup);
        var n = race.Racers.Length;
        var length = race.Course.Length;
        // The first two racers run nearly together, at 28 and 27.9 m/s. The rest fall back by 0.5
        // m/s each, so the last racer is slowest and decides how many frames are needed.
        double Speed(int i) => i < 2 ? 28 - 0.1 * i : 26 - 0.5 * i;
        var frames = new List<Frame>();
        // Ticks run until the slowest racer has covered the course, plus ten seconds more. At 20
        // ticks a second, tick 400 is the duel at 20 s.
        for (var tick = 0; tick <= 20 * (length / Speed(n - 1) + 10); tick++)
        {
            var t = tick / 20.0;
            frames.Add(new Frame(tick, Weather.Clear, [.. Enumerable.Range(0, n).Select(i =>
            {
                // Racers hold at the gate for two seconds, then move at their speed, capped 40 m
                // past the finish.
                var pos = Math.Min(length + 40, Math.Max(0, t - 2) * Speed(i));
                int seg = 0;
                // Walks the running total of segment lengths to find the segment holding pos, and
                // stops at the last segment.
                for (double at = race.Course.Segments[0].Length; seg + 1 < race.Course.Segments.Length && pos >= at; at += race.Course.Segments[++seg].Length) { }
                return new RacerFrame(F(pos), Fix.FromInt(i % 12), F(Speed(i)), (short)seg, false,
                    t < 2 ? RacerAction.Gate : pos >= length ? RacerAction.Finished : RacerAction.Run, 80, (byte)i);
            })]));
        }
        // Placings follow racer index, and finish times add the two-second gate wait, so racer 0
        // wins.
        return race with
        {
            Frames = frames,
            Events = [new RaceEvent(400, RaceEventKind.Duel, 0, "", Target: 1)],
            Placings = [.. Enumerable.Range(0, n)],
            FinishTimes = [.. Enumerable.Range(0, n).Select(i => F(2 + length / Speed(i)))],
        };
    }

    [Fact]
    public void AWatchedRaceIsCutFromTheGateToTheWinnerWithNoGapAndTheDuelShown()
    {
        var race = EvenRace();
        var plan = RaceDirector.Watch(race, 5, 0, yours: 4);
        // 200 samples at 0.5 s cover 100 s of race time, and Distinct keeps each shot once, in
        // order.
        var shots = Enumerable.Range(0, 200).Select(i => plan.At(i * 0.5).Item1).Distinct().ToList();
        Assert.Equal(Kind.Gate, shots[0].Kind);
        Assert.Equal(0, shots[0].Start);
        Assert.Equal([Kind.Finish, Kind.Winner], shots.TakeLast(2).Select(s => s.Kind));
        // Each shot must end exactly where the next one starts, so the plan has no gaps.
        Assert.All(shots.Zip(shots.Skip(1)), p => Assert.Equal(p.First.End, p.Second.Start));
        Assert.True(shots.Any(s => s.Kind == Kind.Duel && s.Subjects.SequenceEqual([0, 1]) && s.Start <= 20 && s.End > 20), string.Join("\n", plan.Lines(race)));
        // The finish cut comes before the winner crosses.
        Assert.True(plan.FinishLine < race.WinnerTime.ToDouble());
    }

    [Fact]
    public void APlanPlayedFasterHoldsEachShotForAtLeastASecondAndAHalfOfPlayback()
    {
        var race = EvenRace();
        var plan = RaceDirector.Watch(race, 5, 0, yours: 4);
        var fast = plan.AtSpeed(4);
        // The same speed returns the same plan object, and 1x returns the original plan.
        Assert.Same(fast, plan.AtSpeed(4));
        Assert.Same(plan, plan.AtSpeed(1));
        var shots = Enumerable.Range(0, 200).Select(i => fast.At(i * 0.5).Item1).Distinct().ToList();
        // At 4x, six seconds of race time is one and a half seconds of playback. The last shot is
        // exempt.
        Assert.All(shots.SkipLast(1), s => Assert.True(s.End - s.Start >= 6, $"{s.Kind} {s.Start}-{s.End}"));
    }

    [Fact]
    public void AFastPlanKeepsAShortWinnerShotByTakingTimeFromTheFinishBeforeIt()
    {
        // The race ends eleven seconds after the winner's shot starts: too short a hold at 8x.
        var race = EvenRace();
        // Drops the frames after tick 1420 (71 s), so the race ends soon after the winner's shot
        // starts.
        race = race with { Frames = [.. race.Frames.Where(f => f.Tick <= 20 * 71)] };
        var fast = RaceDirector.Watch(race, 5, 0, yours: 4).AtSpeed(8);
        var shots = Enumerable.Range(0, 200).Select(i => fast.At(i * 0.5).Item1).Distinct().ToList();
        Assert.Equal([Kind.Finish, Kind.Winner], shots.TakeLast(2).Select(s => s.Kind));
        // At 8x, the 1.5 s playback floor is 12 s of race time, and both the finish and winner
        // shots must meet it.
        Assert.All(shots.TakeLast(2), s => Assert.True(s.End - s.Start >= 12, $"{s.Kind} {s.Start}-{s.End}"));
    }
}
