using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
    private sealed partial class Simulation
    {
        /// <summary>Which end of the track a course segment runs to, or -1 when out of range.</summary>
        int RailDir(int s)
        {
            // The rail directions are built from the course on first use and then kept for the
            // rest of the race.
            if (_railDirs == null) _railDirs = RailDirs(_course);
            return s >= 0 && s < _railDirs.Length ? _railDirs[s] : -1;
        }

        /// <summary>A lane counted from the rail, mirrored for whichever end of the track the run goes to.</summary>
        static Fix FromRail(Fix lane, int dir) => dir < 0 ? lane : F(OuterLane, 1) - lane;

        /// <summary>The nearest whole lane, rounded on the rail side the run starts from.</summary>
        static int WholeLane(Fix lane, int dir)
        {
            // The half is added in rail-relative terms, so a lane exactly between two whole lanes
            // rounds away from the rail of the run's end. For example, lane 3.5 with dir below
            // zero gives 4, and with dir at zero or above it is mirrored to 7.5, floored to 8, and
            // mirrored back to 3.
            var l = FromRail(lane, dir) + Fix.Half;
            // Flooring happens in mirrored space and the result is mirrored back. That keeps the
            // rounding side the same whichever way the run goes.
            l = FromRail(F(l.Floor, 1), dir);
            return l.Floor;
        }

        /// <summary>
        /// Per-mille values indexed by bend size. The largest step, from 6 to 14, is much bigger
        /// than the others.
        /// </summary>
        static readonly int[] BendLanePerMille = [0, 2, 4, 6, 14];

        static readonly int UnburdenSeconds = 12;

        static readonly Fix ItemAbilityRange = F(10, 1);

        static readonly int Cooldown = 80;

        static readonly Fix MoveSpeedCap = F(110, 100);

        static readonly int FiredUpMax = 240;

        static readonly Fix PressureRange = F(8, 1), PressureStamina = F(2, 100);

        static readonly Fix PushStep = F(15, 100);

        /// <summary>
        /// The number of moment kinds is counted once from the enum, so it always matches the
        /// enum's length.
        /// </summary>
        static readonly int MomentKinds = Enum.GetValues<MomentKind>().Length;
        static readonly SignatureWeather AnyWeather = new(100, null, 0);
        static readonly Fix SkillSpeedCap = F(112, 100);

        static readonly int FrozenFor = 30, FlinchFor = 10;

        /// <summary>The statuses one per side, in this order.</summary>
        static readonly StatusCondition[] TriSides = [StatusCondition.Burn, StatusCondition.Freeze, StatusCondition.Paralysis];

        static readonly int DuelLockTicks = 10;

        /// <summary>Ticks between a trick being used and the called move going off.</summary>
        static readonly int TrickDelay = 10;

        /// <summary>Whether the ground under a racer blocks a status outright: only a status the terrain lists
        /// is blocked, and nothing when terrains are off.</summary>
        bool TerrainBlocksStatus(Racer t, StatusCondition s)
            => _rules.Terrains && s != StatusCondition.None
                && TerrainUnder(t) is { Blocks: { } b } && Array.IndexOf(b, s) >= 0;
        void SayTerrainBlock(Racer t, StatusCondition s)
        {
            // The terrain is read again here, rather than passed in, so the message names the
            // ground the racer is on when the block is reported.
            var ter = TerrainUnderKind(t);
            var key = s switch
            {
                StatusCondition.Sleep     => "event.terrain.block-sleep",
                StatusCondition.Confusion => "event.terrain.block-confusion",
                _                         => "event.terrain.block",
            };
            AddEvent(RaceEventKind.Terrain, t.Index, Line(key, [Who(t), TerrainArg(ter)]),
                "terrain:" + TerrainKey(ter));
        }

        /// <summary>Whether the ground under a racer stops a move whose family the terrain lists; blink moves always
        /// go. When it stops one, the failure is said and logged.</summary>
        bool TerrainBlocksMove(Racer r, MoveInfo m)
        {
            // Blink moves are never stopped by ground, and nothing is stopped when terrains are
            // off.
            if (!_rules.Terrains || m.Note == "blink") return false;
            var t = TerrainUnder(r);
            // A terrain with no family list stops nothing.
            if (t?.BlockFamilies == null || Array.IndexOf(t.BlockFamilies, m.Family) < 0) return false;
            Say(r, Line("event.move.failed", [Who(r), MoveArg(m)]));
            AddEvent(RaceEventKind.Terrain, r.Index,
                Line("event.terrain.stop", [TerrainArg(TerrainUnderKind(r)), Who(r), MoveArg(m)]),
                "terrain:" + TerrainKey(TerrainUnderKind(r)));
            return true;
        }

        /// <summary>Once a second, ground with a heal value changes a racer's stamina by that share per thousand
        /// of their maximum, capped at the maximum; two thirds as much under late pacing. Not for finished or
        /// exhausted racers.</summary>
        void TickTerrain(Racer r)
        {
            // This only runs on whole-second ticks, so the heal or drain is applied once per
            // second of race time.
            if (_tick % TicksPerSecond != 0 || r.Finished) return;
            // A heal value of zero, a racer with no ground under them, and an exhausted racer all
            // get nothing. The heal value can be negative, which drains stamina.
            if (TerrainUnder(r) is not { Heal: not 0 } t || r.Exhausted) return;
            // For example, a heal of 50 on a maximum of 200 gives 200 × 50/1000 = 10 a second, or
            // about 6.67 under late pacing.
            var a = r.StaminaMax * F(t.Heal, 1000);
            if (_rules.LatePacing) a *= F(2, 3);
            // Only the top is capped. A negative heal is not floored at zero here.
            r.Stamina = Fix.Min(r.StaminaMax, r.Stamina + a);
        }

        /// <summary>The move a trick would call right now: a copied move for a copying trick, otherwise the first
        /// move a random call could pick.</summary>
        MoveInfo? Calls(Racer r, MoveInfo trick,
            (Fix pos, Fix lane, Fix speed, int segment, bool onAlt, bool finished)[] snap) =>
            trick.Note == "copies" ? Copy(r, snap)?.Item1 : MetronomeCalls(r, snap, true).FirstOrDefault();

        /// <summary>The latest move used within the last 60 ticks by a racer on the same segment and path, no more
        /// than ten ahead or behind, that this racer could legally use, with the index of its user. Ties on the
        /// latest use go to the closest.</summary>
        (MoveInfo, int)? Copy(Racer r, (Fix pos, Fix lane, Fix speed, int segment, bool onAlt, bool finished)[] snap)
        {
            var seg = _course.Segments[r.Segment];
            var kind = CurrentKind(r, seg);
            (MoveInfo Move, int By)? best = null;
            // No real gap reaches 1000, so the first candidate always beats this starting value.
            var bestTick = -1; var bestGap = F(1000, 1);
            for (var i = 0; i < snap.Length; i++)
            {
                // Only racers still running on the same segment and the same fork path can be
                // copied.
                if (i == r.Index || snap[i].finished || snap[i].segment != r.Segment
                    || snap[i].onAlt != r.OnAlt) continue;
                var o = _racers[i];
                // A move is only seen if it was used within the last 60 ticks. A LastMoveAt below
                // zero means the racer has not used a move yet.
                if (o.LastMove is not { } lm || o.LastMoveAt < 0 || _tick - o.LastMoveAt > 60) continue;
                var gap = Fix.Abs(snap[i].pos - r.Pos);
                // A newer use always wins. On the same tick, the racer strictly closer wins, and
                // on an equal gap the lower index, which was seen first, is kept.
                if (gap > F(10, 1) || o.LastMoveAt < bestTick
                    || o.LastMoveAt == bestTick && gap >= bestGap) continue;
                // The costly legality check runs last, only for a candidate that would already
                // become the new best.
                if (!TrickMove.Callable(lm) || !InRules(lm) || !Legal(r, lm, seg, kind, snap, out _)) continue;
                (best, bestTick, bestGap) = ((lm, i), o.LastMoveAt, gap);
            }
            return best;
        }

        /// <summary>The pack's moves a random call could pick for a racer: callable, allowed by the rules and
        /// legal where the racer is. Stops at the first when asked.</summary>
        List<MoveInfo> MetronomeCalls(Racer r,
            (Fix pos, Fix lane, Fix speed, int segment, bool onAlt, bool finished)[] snap, bool firstOnly = false)
        {
            var seg = _course.Segments[r.Segment];
            var kind = CurrentKind(r, seg);
            var all = new List<MoveInfo>();
            foreach (var m in _pack.Moves)
            {
                if (!TrickMove.Callable(m) || !InRules(m)
                    || !Legal(r, m, seg, kind, snap, out _)) continue;
                all.Add(m);
                // With firstOnly set, the list holds at most one move, in pack order. That is how
                // Calls gets its preview.
                if (firstOnly) break;
            }
            return all;
        }

        /// <summary>Whether the race's rules allow a move: terrain moves need terrains on, and a move that needs
        /// field moves needs them on.</summary>
        bool InRules(MoveInfo m) => (m.Family != MoveFamily.Terrain || _rules.Terrains)
            && (string.IsNullOrEmpty(m.Needs) || m.Needs == "fieldMoves" && _rules.FieldMoves);

        /// <summary>Uses a trick: picks the copied or randomly called move, fails when there is none, and
        /// otherwise charges it to go off after <see cref="TrickDelay"/> ticks, saying what was called.</summary>
        void UseTrick(Racer r, MoveInfo m,
            (Fix pos, Fix lane, Fix speed, int segment, bool onAlt, bool finished)[] snap)
        {
            int who = -1; MoveInfo called;
            if (m.Note == "copies")
            {
                // A copy with no eligible source fails at once, and no charge is set.
                if (Copy(r, snap) is not { } pick) { Say(r, Line("event.move.failed", [Who(r), MoveArg(m)])); return; }
                (called, who) = pick;
            }
            else
            {
                var all = MetronomeCalls(r, snap);
                if (all.Count == 0) { Say(r, Line("event.move.failed", [Who(r), MoveArg(m)])); return; }
                // The pick draws from the racer's own move generator, which keeps replays the
                // same. The count is never zero here.
                called = all[r.MoveRng.Next(all.Count)];
            }
            (r.Trick, r.TrickCalls, r.TrickAt) = (m, called, _tick + TrickDelay);
            // A who below zero marks a random call, so the metronome line is used. Otherwise the
            // mimic line also names the racer that was copied.
            Say(r, who < 0 ? Line("event.move.metronome", [Who(r), MoveArg(m), MoveArg(called, "called")])
                : Line("event.move.mimic", [Who(r), MoveArg(m), Who(_racers[who], "target"), MoveArg(called, "called")]));
        }

        /// <summary>Lets a charged trick go: clears the charge, rechecks that the called move is legal where the
        /// racer is now, and either uses it or says the trick failed.</summary>
        void ReleaseTrick(Racer r,
            (Fix pos, Fix lane, Fix speed, int segment, bool onAlt, bool finished)[] snap)
        {
            // The charge is cleared before the called move runs, so anything the move triggers
            // sees no trick pending.
            var (trick, called) = (r.Trick, r.TrickCalls);
            (r.Trick, r.TrickCalls, r.TrickAt) = (null, null, 0);
            var seg = _course.Segments[r.Segment];
            // Legality is checked again because the racer may have moved to another segment or
            // kind during the delay.
            if (!Legal(r, called!, seg, CurrentKind(r, seg), snap, out var target))
                As(trick!.Key, () => Say(r, Line("event.move.trick-failed", [Who(r), MoveArg(trick), MoveArg(called, "called")]), -1, false));
            else
            {
                As(called!.Key, () => UseMove(r, called, target, snap));
                AfterMove();
            }
        }

        /// <summary>Whether a segment is a hazard segment of the given hazard.</summary>
        internal static bool OnHazard(Hazard h, SegmentKind kind, Segment seg) => kind == SegmentKind.Hazard && seg.Hazard == h;

        /// <summary>Two flat segments that bend opposite ways.</summary>
        internal static bool IsSBend(Segment a, Segment b) => Flat(a) && Flat(b) && a.Bend * b.Bend < 0;

        /// <summary>Whether a racer sits nearer one lane than the best lane so far.</summary>
        internal static bool Nearer(int lane, int best, Racer r) =>
            Fix.Abs(F(lane, 1) - r.Lane) < Fix.Abs(F(best, 1) - r.Lane);

        /// <summary>A racer's public info: their entry with the style they run now, which of their equipped moves
        /// are ready when skills are on, and their style grade with the distance it applies to.</summary>
        RacerInfo RacerInfoOf(Racer r)
        {
            int n = r.Index; Species sp = r.Species;
            // A copy of the entry is made only when the running style differs, so an unchanged
            // entry is passed through as is.
            var entry = r.Style == r.Entry.Style ? r.Entry : r.Entry with { Style = r.Style };
            return new(n, sp, entry, r.Grades, r.Ability, r.Mood,
                _skills ? (r.Entry.Equipped ?? r.Entry.Moves ?? []).Select(k =>
                    r.Moves.Any(s => s.Info.Key == k && s.Ready)).ToArray() : null,
                r.StyleGrade, r.StyleGrade != null ? r.Distance : null);
        }

        /// <summary>A racer's stamina drain on a segment (or its fork): a factor for the kind of ground, hazards
        /// using the tuned drain unless the racer ignores them, times the drain for the racer's grade there.</summary>
        Fix Drain(Segment s, bool onAlt, Racer r)
        {
            // The fork's kind applies only when the racer is on the fork and the segment has one.
            var k = onAlt && s.Fork != null ? s.Fork.Kind : s.Kind;
            // Final and hazard ground are graded by the racer's running grade, not a grade of
            // their own.
            var grade = k == SegmentKind.Final || k == SegmentKind.Hazard ? r.Grades.Run : r.Grades.For(k);
            var unit = k switch
            {
                SegmentKind.Swim => F(14, 10),
                SegmentKind.Fly => F(6, 10),
                SegmentKind.Climb => F(13, 10),
                SegmentKind.Hazard => !IgnoresHazard(r, s.Hazard, true) ? F(_tune.Hazard.Drain, 100)
                    : _tune.Hazard.AirWade <= 0 || IgnoresHazard(r, s.Hazard, false) ? Fix.One
                        : Fix.One + (F(_tune.Hazard.Drain, 100) - Fix.One) * F(_tune.Hazard.AirWade, 100),
                _ => Fix.One,
            };
            return unit * GradeDrain(grade);
        }

        /// <summary>Whether a lane is on the track, not held back, and free of other racers on the same segment and
        /// path within a window around the racer, scaled by the given factor, a signature's slip and the racer's
        /// clause gap.</summary>
        bool SetbackClear(Fix lane, Fix scale, Racer r,
            (Fix pos, Fix lane, Fix speed, int segment, bool onAlt, bool finished)[] snap)
        {
            // Lanes 0 to 11 inclusive are on the track.
            if (lane < F(0, 1) || lane > F(OuterLane, 1) || HeldBack(r, lane)) return false;
            // A slipping signature halves the window, and it only counts when signatures are on.
            if (_rules.Signatures && r.Signature is { Slip: true }) scale *= F(1, 2);
            if (r.ClauseGap != Fix.One) scale *= r.ClauseGap;
            for (var i = 0; i < snap.Length; i++)
            {
                if (i == r.Index || snap[i].segment != r.Segment || snap[i].onAlt != r.OnAlt) continue;
                var rel = snap[i].pos - r.Pos;
                // The window runs from 1.5 behind to 3 ahead of the racer, both scaled, and covers
                // less than one lane to either side. Finished racers still block here.
                if (rel > F(-15, 10) * scale && rel < F(3, 1) * scale
                    && Fix.Abs(snap[i].lane - lane) < Fix.One) return false;
            }
            return true;
        }

        /// <summary>The inside lane when it is preferred and clear, else the outside lane when clear, else the
        /// inside lane when clear, else none.</summary>
        Fix? PickLane(Fix scale, Racer r,
            (Fix pos, Fix lane, Fix speed, int segment, bool onAlt, bool finished)[] snap,
            bool preferInside, Fix inside, Fix outside) =>
            preferInside && SetbackClear(inside, scale, r, snap) ? inside :
            SetbackClear(outside, scale, r, snap) ? outside :
            SetbackClear(inside, scale, r, snap) ? inside : null;

        /// <summary>Whether any of the listed keys holds between the two racers.</summary>
        internal static bool IsAny(Racer r, Racer o, string[] keys)
        {
            foreach (var key in keys) if (Is(r, o, key)) return true;
            return false;
        }

        /// <summary>Whether a position is just behind, beside or a little ahead of another, within a lane of it.</summary>
        internal static bool ParallelToRacer(Fix p, Fix l, Fix pos, Fix lane)
        {
            var rel = p - pos;
            // This is the same window as in SetbackClear, but with no scale.
            return rel > F(-15, 10) && rel < F(3, 1) && Fix.Abs(l - lane) < Fix.One;
        }

        /// <summary>1 when the current tick's segment is the given hazard, otherwise 0.</summary>
        int OnHazardNow(Hazard h, Segment seg) => _tKind == SegmentKind.Hazard && seg.Hazard == h ? 1 : 0;

        /// <summary>How far a racer has come since leaving the last segment of a kind, counting from 1; 0 while on
        /// that kind or when they never left one.</summary>
        int DistanceSinceLeft(SegmentKind k, Racer r) =>
            _tKind != k && r.LeftAt[(int)k] >= 0 ? (r.Pos - _segStart[r.LeftAt[(int)k]]).Floor + 1 : 0;

        /// <summary>A line naming the racer and move, followed by any extra arguments.</summary>
        internal static RaceLine MoveLine(Racer r, MoveInfo m, string key = "event.move.used", params LineArg[] more) =>
            Line(key, [Who(r), MoveArg(m), .. more]);

        /// <summary>A line naming just the racer and move.</summary>
        internal static RaceLine MoveLineOf(Racer r, MoveInfo m, string key) => Line(key, [Who(r), MoveArg(m)]);

        /// <summary>The sum of a racer's stats.</summary>
        internal static int StatTotal(StatBlock s) => s.Speed + s.Stamina + s.Power + s.Guts + s.Focus;

        /// <summary>The racer at a given rank, if any.</summary>
        Racer? AtRank(int rank) => _racers.FirstOrDefault(o => o.Rank == rank);

        /// <summary>Adds a share to a racer's sap gain, scaled by how much of the extra was lost.</summary>
        void AddSapGain(int from, Fix share, Fix lost, Fix extra)
        {
            // The full share is given when everything was lost, so the division only runs
            // otherwise. An extra of zero with a different loss would divide by zero.
            _racers[from].SapGain += lost == extra ? share : share * lost / extra;
        }

        private sealed class Span
        {
            public int Racer;
            public int By;
            public int Start;
            public int End;
            public int Ticks;
            public int Added;
            public bool Later;
            public bool Dropped;
            public bool Closed;
            public int SeenAt = -1;
            public string Key = "";
            public string Source = "";
        }

        private readonly record struct HitNote(NoteKind Kind = NoteKind.None, Terrain Softened = Terrain.None);
    }
}
