/*
 * Runs full races on the shipped pack and checks their results. Placings must be a permutation
 * ordered by finish time. The same seed must hash the same whether the race runs in one go or tick
 * by tick, and a JSON round trip of the entries must not change it. A track speed set in
 * tuning.json must alter the outcome. Fixed-point arithmetic must give exact values.
 */
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Sim;

public class RaceTests
{
    [Fact]
    public void ABuiltFieldRacesToTheLineAndTheSameSeedRunsTheSameRace()
    {
        var setup = FieldBuilder.Build(Shipped.Pack, Shipped.Course, 7, rules: RaceRules.Depth);
        Assert.Equal(FieldBuilder.FieldSize, setup.Entries.Length);

        var race = RaceSimulator.Run(Shipped.Pack, setup);
        // Twelve entries, so the sorted placings are exactly 0 through 11.
        Assert.Equal(Enumerable.Range(0, 12), race.Placings.Order());
        Assert.All(race.FinishTimes, t => Assert.True(t > Fix.Zero));
        // Placings run by finish time.
        Assert.True(race.Placings.Zip(race.Placings.Skip(1)).All(p => race.FinishTimes[p.First] <= race.FinishTimes[p.Second]));

        // The tick-by-tick run's last non-null result must hash the same as the one-shot run.
        var again = RaceSimulator.RunInTicks(Shipped.Pack, FieldBuilder.Build(Shipped.Pack, Shipped.Course, 7, rules: RaceRules.Depth)).Last(r => r != null);
        Assert.Equal(race.Hash(), again.Hash());
        Assert.NotEqual(race.Hash(), RaceSimulator.Run(Shipped.Pack, FieldBuilder.Build(Shipped.Pack, Shipped.Course, 8, rules: RaceRules.Depth)).Hash());
    }

    [Fact]
    public void ATrackSpeedSetInTuningJsonChangesTheRace()
    {
        // The shipped files with a course that swims in its last third, and a tuning.json beside them when a track speed is given.
        var dir = Directory.CreateTempSubdirectory("torsatec-tuning-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "courses"));
        foreach (var file in Directory.GetFiles(Shipped.Dir, "*.json")) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        // A custom course with a swim stretch from 1000 to 1200, followed by a 400-long final.
        File.WriteAllText(Path.Combine(dir, "courses", "mill-race.json"), """
            { "key": "mill-race", "name": "Mill Race", "theme": "meadow", "description": "",
              "segments": [ { "kind": "run", "length": 1000 }, { "kind": "swim", "length": 200 }, { "kind": "final", "length": 400 } ] }
            """);
        ulong Race(int? track)
        {
            // tuning.json stays on disk once written, so Race(null) has to run first to get a pack
            // with no tuning at all.
            if (track != null) File.WriteAllText(Path.Combine(dir, "tuning.json"), $"{{ \"speed\": {{ \"track\": {track} }} }}");
            var pack = ContentPack.Load(dir);
            return RaceSimulator.Run(pack, FieldBuilder.Build(pack, "mill-race", 7, rules: RaceRules.Depth)).Hash();
        }
        try
        {
            var plain = Race(null);
            // A track speed of 100 races the same as having no tuning file.
            Assert.Equal(plain, Race(100));
            Assert.NotEqual(plain, Race(140));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void AnEntryReadBackFromTheWireRunsTheSameRace()
    {
        var setup = FieldBuilder.Build(Shipped.Pack, Shipped.Course, 21, rules: RaceRules.Depth);
        // Each entry is serialized and read back; the race must hash the same, so no field that
        // matters is lost on the wire.
        var read = setup with { Entries = [.. setup.Entries.Select(e => OnlineJson.Read<RaceEntry>(OnlineJson.Write(e))!)] };
        Assert.Equal(RaceSimulator.Run(Shipped.Pack, setup).Hash(), RaceSimulator.Run(Shipped.Pack, read).Hash());
    }

    [Fact]
    public void FixedPointArithmeticIsExact()
    {
        Assert.Equal(Fix.Ratio(1, 4), Fix.Half * Fix.Half);
        // Flooring rounds toward negative infinity, so minus one half floors to -1.
        Assert.Equal(-1, (-Fix.Half).Floor);
        // 3000 × 3000 must come out exact at 9,000,000 without overflowing.
        Assert.Equal(Fix.FromInt(9_000_000), Fix.FromInt(3000) * Fix.FromInt(3000));
        Assert.Equal(Fix.FromInt(3), Fix.FromInt(3000) / Fix.FromInt(1000));
        // One third is stored as 65536/3 rounded down, so one raw unit is 1/65536.
        Assert.Equal(21845, Fix.Ratio(1, 3).Raw);
    }
}
