using System.Linq;

namespace TorsaTec.Sim;

/// <summary>Output of <see cref="RaceSimulator.Run"/> — full dense timelines plus the event log.</summary>
public sealed record RaceResult(RaceSetup Setup, Course Course, RacerInfo[] Racers,
    System.Collections.Generic.IReadOnlyList<Frame> Frames,
    System.Collections.Generic.IReadOnlyList<RaceEvent> Events, int[] Placings, Fix[] FinishTimes,
    System.Collections.Generic.IReadOnlyList<TerrainPatch> TerrainPatches = null,
    System.Collections.Generic.IReadOnlyList<TrackItem> TrackItems = null,
    System.Collections.Generic.IReadOnlyList<RaceEffect> Effects = null)
{
    /// <summary>Terrain a racer stood on at a tick/position (latest active patch over the segment's base; the alt path has none).</summary>
    public Terrain TerrainAt(int tick, Fix pos, int segment, bool onAlt)
    {
        if (!Setup.EffectiveRules.Terrains) return Terrain.None;
        if (TerrainPatches != null)
            for (int k = TerrainPatches.Count - 1; k >= 0; k--)
            {
                var p = TerrainPatches[k];
                if (tick >= p.StartTick && tick < p.EndTick && pos >= p.From && pos <= p.To) return p.Kind;
            }
        return onAlt ? Terrain.None : Course.Segments[segment].Terrain;
    }

    /// <summary>Effects currently applying to a racer at a tick.</summary>
    public System.Collections.Generic.IEnumerable<RaceEffect> EffectsOn(int racer, int tick) => (Effects ?? System.Array.Empty<RaceEffect>()).Where(e => e.Racer == racer && e.On(tick));
    /// <summary>
    /// Assumes at least one placing exists, or this throws.
    /// </summary>
    public Fix WinnerTime => FinishTimes[Placings[0]];

    /// <summary>Contender flags: the top 4 by position when the leader first reaches the final segment
    /// (or at the last frame if none does), plus the top 3 finishers.</summary>
    public bool[] Contenders()
    {
        var into = Fix.FromInt(Course.Segments.Take(Course.Segments.Length - 1).Sum(s => s.Length));
        // Falls back to the final frame when no racer ever reaches the final segment.
        var last = Frames.FirstOrDefault(f => f.Racers.Max(x => x.Pos) >= into) ?? Frames[^1];
        var c = new bool[Racers.Length];
        // Ties on position are broken by racer index, so the choice is deterministic.
        foreach (var i in Enumerable.Range(0, Racers.Length).OrderByDescending(i => last.Racers[i].Pos).ThenBy(i => i).Take(4)) c[i] = true;
        foreach (var i in Placings.Take(3)) c[i] = true;
        return c;
    }

    /// <summary>Stable structural hash of a race result. FNV-1a over the bit-exact integer state.</summary>
    public ulong Hash()
    {
        ulong h = 14695981039346656037UL;
        // Feeds all eight bytes of each value low byte first, so an int is mixed as a
        // sign-extended long and equal values always hash equally.
        void Mix(long v) { for (int s = 0; s < 64; s += 8) { h = (h ^ (byte)(v >> s)) * 1099511628211UL; } }
        foreach (var f in Frames)
        {
            Mix(f.Tick); Mix((int)f.Weather);
            foreach (var r in f.Racers)
            {
                Mix(r.Pos.Raw); Mix(r.Lane.Raw); Mix(r.Speed.Raw);
                // Packs the small fields into one word: segment in the low 16 bits, the alt flag
                // at bit 20, the action byte at 24, stamina at 32 and rank from 40. A stamina
                // value above 255 would spill into the rank bits.
                Mix((uint)(ushort)r.Segment | ((r.OnAlt ? 1L : 0) << 20) | ((long)(uint)(byte)r.Action << 24) | ((long)(uint)r.StaminaPercent << 32) | ((long)(uint)r.Rank << 40));
            }
        }
        foreach (var f in FinishTimes) Mix(f.Raw);
        foreach (var p in Placings) Mix(p);
        return h;
    }
}
