/*
 * Runs seeded depth-rule races on the shipped pack and checks what the race view reads from them.
 * Most tests replace a race's events or frames with a staged case and feed it to a reader: the
 * effect charges, the announcer plan, or the racer node's private tracking reached by reflection.
 * The controls test scans the game's source text and the text tables instead.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using TorsaTec.Game;
using TorsaTec.Sim;
using TorsaTec.Tests.Sim;

namespace TorsaTec.Tests.Game;

/// <summary>What the race view reads off a race: its controls, the spurt charges, the announcer's
/// puzzle call and the racer's draft and blocker on a hazard stretch.</summary>
public class RaceReadingTests
{
    /// <summary>
    /// The first ancestor of this source file's folder that holds rel wins; if none does,
    /// FileNotFoundException is thrown.
    /// </summary>
    static string Repo(string rel, [System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        for (var d = new DirectoryInfo(Path.GetDirectoryName(here)!); d != null; d = d.Parent)
            if (Path.Exists(Path.Combine(d.FullName, rel))) return Path.Combine(d.FullName, rel);
        throw new FileNotFoundException(rel);
    }

    static RaceResult DepthRace(ulong seed) =>
        RaceSimulator.Run(Shipped.Pack, FieldBuilder.Build(Shipped.Pack, Shipped.Course, seed, rules: RaceRules.Depth));

    [Fact]
    public void EveryControlTheGameAsksForIsDefinedAndNamed()
    {
        // The pattern collects string-literal ids in one of three places: after "e, " in
        // Controls.Pressed, as the last argument before a semicolon-free span in Controls.Tip, or
        // as the first argument of Controls.Hint. Only ids of lower-case letters and hyphens
        // match, and ids built at run time are not seen.
        var asked = Directory.EnumerateFiles(Repo("game/src"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Controls\.(?:Pressed\(e, |Tip\([^;]*?, |Hint\()""([a-z-]+)""").Select(m => m.Groups[1].Value))
            .Distinct().ToList();
        // Guards the scan itself: if the pattern matched nothing, the loop below would pass on an
        // empty list.
        Assert.Contains("race-pause", asked);
        var words = GameTextTable.ReadFolder(Repo("game/content/text"));
        foreach (var id in asked)
        {
            Assert.Equal(id, Controls.Get(id).Id);
            Assert.NotNull(words.Text("controls." + id));
        }
        // Defaults never clash: no two controls that share a place share a key or a button.
        foreach (var a in Controls.All)
            foreach (var b in Controls.All.Where(b => b != a && (a.Where == b.Where || a.Where == Controls.Where.Anywhere || b.Where == Controls.Where.Anywhere)))
            {
                Assert.False(a.Key == b.Key, $"{a.Id} and {b.Id} share {a.Key}");
                Assert.False(a.Pad == b.Pad, $"{a.Id} and {b.Id} share {a.Pad}");
            }
    }

    [Fact]
    public void EverySpurtStartIsOneChargeWhetherItChargedOrJustSpurted()
    {
        var race = DepthRace(9);
        int charges = race.Events.Count(e => e.Kind == RaceEventKind.Charge);
        // Last spurts are counted with the game's own predicate, so the expected number of charges
        // is both event kinds added together.
        int spurts = race.Events.Count(RaceEventReading.IsLastSpurt);
        Assert.True(spurts > 0);
        var shown = EffectLook.Charges(race).ToList();
        Assert.Equal(charges + spurts, shown.Count);
        // The number of distinct racers must equal the number of charges, so no racer shows two
        // charges in this race.
        Assert.Equal(shown.Count, shown.Select(c => c.Racer).Distinct().Count());
    }

    [Fact]
    public void TheLeaderReadingThePuzzleGetsThePuzzleCall()
    {
        var race = DepthRace(3);
        // A third of the way through the frames, the racer ranked 0 is taken as the leader.
        int tick = race.Frames.Count / 3;
        int leader = Array.FindIndex(race.Frames[tick].Racers, r => r.Rank == 0);
        var script = AnnouncerScript.Parse("""{ "calls": { "puzzle": { "lines": ["Read it at a glance."] } } }""");
        var bank = AnnouncerBank.Estimated(script);
        // Removes every Focus event and adds one staged event of the given kind for the leader at
        // that tick. Only the staged event can then cause a puzzle call.
        RaceResult With(RaceEventKind kind) => race with { Events = [.. race.Events.Where(e => e.Kind != RaceEventKind.Focus), new RaceEvent(tick, kind, leader, "")] };
        Assert.Contains(AnnouncerPlan.Make(With(RaceEventKind.Focus), bank, -1, 1), c => c.Call == "puzzle");
        // The pace read is not the puzzle.
        Assert.DoesNotContain(AnnouncerPlan.Make(With(RaceEventKind.Reading), bank, -1, 1), c => c.Call == "puzzle");
    }

    [Fact]
    public void ASlotAloneWithItsMarkIsShoutedAsTheRacersName()
    {
        var race = DepthRace(3);
        int tick = race.Frames.Count / 3;
        int leader = Array.FindIndex(race.Frames[tick].Racers, r => r.Rank == 0);
        race = race with { Events = [.. race.Events.Where(e => e.Kind != RaceEventKind.Focus), new RaceEvent(tick, RaceEventKind.Focus, leader, "")] };
        // "{a}!" as the shipped script writes a shout: the mark after the braces.
        var script = AnnouncerScript.Parse("""{ "calls": { "puzzle": { "lines": [["{a}!", "Read it at a glance."]] } } }""");
        var call = AnnouncerPlan.Make(race, AnnouncerBank.Estimated(script), -1, 1).First(c => c.Call == "puzzle");
        // The slot line's first clip must be the shout clip for the leader's species, built from
        // "her" and "calm".
        Assert.Equal(AnnouncerScript.ShoutClip("her", "calm", race.Racers[leader].Species.Key), call.Clips[0]);
    }

    [Fact]
    public void ARacerOnAHazardStretchDraftsAndIsBlockedByTheSlowerRacerJustAhead()
    {
        var race = DepthRace(3);
        int n = race.Racers.Length;
        // The shipped course's hazard stretch, 10 m in.
        int h = Array.FindIndex(race.Course.Segments, s => s.Kind == SegmentKind.Hazard);
        // The point 10 m into the hazard stretch is the total length of the earlier segments plus
        // 10.
        double at = race.Course.Segments.Take(h).Sum(s => s.Length) + 10;
        static Fix F(double x) => Fix.FromRaw((long)Math.Round(x * Fix.One.Raw));
        // Racer 1 runs 1.5 m behind racer 0 in its lane and faster; the rest have finished.
        RacerFrame At(int i) => i < 2
            ? new(F(at - 1.5 * i), F(4), F(18 + 2 * i), (short)h, false, RacerAction.Run, 80, (byte)i)
            : new(F(0), F(i % 12), F(0), 0, false, RacerAction.Finished, 80, (byte)i);
        // Two identical frames are built, and the queries below ask for index 1.
        var frames = Enumerable.Range(0, 2).Select(t => new Frame(t, Weather.Clear, [.. Enumerable.Range(0, n).Select(At)])).ToList();
        race = race with { Frames = frames };

        var node = typeof(RacerNode);
        // PassiveTrack is a non-public nested type of RacerNode. It is built by reflection from
        // the race, the pack and the racer count.
        var track = Activator.CreateInstance(node.GetNestedType("PassiveTrack", BindingFlags.NonPublic)!,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, [race, Shipped.Pack, n], null)!;
        // Of takes 1, then the racer, then the variable. Racer 1 must read as drafting and racer 0
        // as drafted.
        int Of(int i, Trigger.Var v) => (int)track.GetType().GetMethod("Of")!.Invoke(track, [1, i, v])!;
        Assert.Equal(1, Of(1, Trigger.Var.Drafting));
        Assert.Equal(1, Of(0, Trigger.Var.Drafted));
        var blocker = node.GetMethod("BlockerOf", BindingFlags.NonPublic | BindingFlags.Static)!;
        // BlockerOf must name racer 0 as the blocker of racer 1, which is 1.5 m behind and faster.
        Assert.Equal(0, (int)blocker.Invoke(null, [race, frames[1].Racers, 1])!);
    }
}
