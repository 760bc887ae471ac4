using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RacerNode : Node2D
{
    private sealed class PassiveLook(RacerNode.SignatureCast cast)
    {
        public readonly RacerNode.SignatureCast Cast = cast;
        public RacerNode Locked;
        public readonly List<(double From, double Until)> Spans = new();
        public readonly List<(double At, RacerNode From)> Bounces = new();
    }

    /// <summary>
    /// The race, seen as whether two racers were side by side: the ticks each racer came up
    /// beside another, and when each rare burst happened.
    /// </summary>
    private sealed partial class PassiveTrack
    {
        private const int Tps = 20;
        private readonly RaceResult _r;
        private readonly double _total;
        private readonly double _draftRange;
        private readonly bool _corners;
        private readonly int[] _railDirs;
        private readonly int _handed;
        private readonly List<int>[] _touchTicks; // per racer: ticks it came up beside someone, ascending
        private readonly List<(int, int)>[] _touches; // per racer: (tick, the racer it was beside)
        private readonly List<(int, int)>[] _duels; // per racer: (from, until) ticks of each rare burst it was in

        public PassiveTrack(RaceResult r, ContentPack pack, int n)
        {
            _r = r;
            // Never below 1, so a course of zero length still gives a usable divisor.
            _total = Math.Max(1, r.Course.Length);
            var rules = r.Setup.EffectiveRules;
            _corners = rules.Corners;
            _railDirs = RaceSimulator.RailDirs(r.Course);
            _handed = r.Course.Handed;
            // Draft range comes from the pack's tuning only under late pacing; otherwise the fixed
            // original tuning applies.
            _draftRange = (rules.LatePacing ? pack.Tuning : RaceTuning.Original).Pack.DraftRange;
            _touchTicks = Enumerable.Range(0, n).Select(_ => new List<int>()).ToArray();
            _touches = Enumerable.Range(0, n).Select(_ => new List<(int, int)>()).ToArray();
            _duels = Enumerable.Range(0, n).Select(_ => new List<(int, int)>()).ToArray();
            // Edge memory for each pair, indexed i * n + j with i < j, so each pair's last answer
            // is kept once.
            var beside = new bool[n * n];
            for (int t = 0; t < r.Frames.Count; t++)
            {
                var racers = r.Frames[t].Racers;
                // Frames with fewer racers than n, or more, are read only up to the shorter count;
                // racers past n are ignored.
                for (int i = 0; i < racers.Length && i < n; i++)
                    for (int j = i + 1; j < racers.Length && j < n; j++)
                    {
                        // Touching: neither racer dismounted, on the same segment and path,
                        // close along the course and less than half a lane apart.
                        bool now = racers[i].Action != RacerAction.Stumble && racers[j].Action != RacerAction.Stumble
                            && racers[i].Segment == racers[j].Segment && racers[i].OnAlt == racers[j].OnAlt
                            && Math.Abs((racers[i].Pos - racers[j].Pos).ToDouble()) < 0.75
                            && Math.Abs((racers[i].Lane - racers[j].Lane).ToDouble()) < 0.5;
                        // Only the tick a pair first comes side by side is recorded; staying
                        // beside adds nothing until they part and meet again.
                        if (now && !beside[i * n + j])
                        {
                            _touchTicks[i].Add(t);
                            _touchTicks[j].Add(t);
                            _touches[i].Add((t, j));
                            _touches[j].Add((t, i));
                        }
                        beside[i * n + j] = now;
                    }
            }
            foreach (var ev in r.Events)
            {
                // Bursts whose racer or target falls outside 0..n-1 are dropped, so one bad index
                // cannot throw.
                if (ev.Kind == (RaceEventKind)RareBurstStars && ev.Racer >= 0 && ev.Racer < n && ev.Target >= 0 && ev.Target < n)
                {
                    // Both sides of a burst get the same span, from its tick to TagZ ticks later.
                    _duels[ev.Racer].Add((ev.Tick, ev.Tick + TagZ));
                    _duels[ev.Target].Add((ev.Tick, ev.Tick + TagZ));
                }
            }
        }

        /// <summary>
        /// The ticks racer <paramref name="i"/> came up beside someone, with the one it was beside.
        /// </summary>
        public IEnumerable<(int Tick, int Other)> Touches(int i) => _touches[i];

        private TorsaTec.Sim.SegmentKind Kind(RacerFrame f)
        {
            var seg = _r.Course.Segments[f.Segment];
            // On the alternate path a fork's kind wins; with no fork the segment's own kind is
            // used.
            return f.OnAlt && seg.Fork is { } fk ? fk.Kind : seg.Kind;
        }

        private TorsaTec.Sim.Hazard Ground(RacerFrame f)
        {
            var seg = _r.Course.Segments[f.Segment];
            // Hazards belong only to the main path; a racer on the alternate path always stands on
            // none.
            return f.OnAlt ? TorsaTec.Sim.Hazard.None : seg.Hazard;
        }
    }
}
