using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// The pieces of the director that its other files use and no file held: the shot list and its
// state, the measures of the lens, the looks each kind of shot takes, the framing, and Compose,
// which walks a race and cuts the plan through the steps of Composer.
public sealed partial class RaceDirector
{
    // How deep in front of a runner another one hides him at pitch 12, how far across (head-on)
    // and ahead (side-on) the hiding band reaches, and past which yaw a look counts as head-on.
    private const double FaceDepth = 6, FaceAcross = 1.2, FaceAhead = 2.4, FaceHigh = 0.72;
    private const float FaceOn = 45f, SpotTurned = 35f;
    // Metres a lane stands from the next, the middle lane, and the half-width the lens frames.
    private const double LaneDepth = 1.5, MidLane = 5.5, Reach = 12;
    // The step shares and covered times are sampled at; a lowered prop falls one lane per
    // PropStagger; props further than PropReach from a runner never hide him.
    private const double PairBetter = 0.25, PropStagger = 0.05, PropReach = 20;
    // The bend easing of Bends.Turned: the eased ends and the straight middle meet in value and
    // slope only with these two.
    private const double Ease = 0.6, PropMost = 0.15;
    // How long a clear push holds.
    private const double ClearHold = 3;

    private readonly List<Shot> _shots = new();
    private readonly Dictionary<double, RaceDirector> _atSpeed = new();
    private readonly List<(int, double)> _extras = new();
    private RaceDirector? _plan, _unbroken;
    private (double, double, int) _broke = (0, 0, -1);
    private (RaceResult, IReadOnlyDictionary<int, IReadOnlySet<Kind>>)? _avoid;

    public RaceDirector(double finishLine) => FinishLine = finishLine;

    /// <summary>When the cut to the finish comes, in seconds of the race.</summary>
    public double FinishLine { get; }

    /// <summary>The playback multiple this plan was thinned for.</summary>
    public double Speed { get; private set; } = 1;

    /// <summary>The player's racer, or -1.</summary>
    public int Yours { get; private set; } = -1;

    /// <summary>The shot at time t and its place in the plan; before the first it is the first,
    /// after the last the last.</summary>
    public (Shot, int) At(double t)
    {
        for (var i = 0; i < _shots.Count; i++)
            if (t < _shots[i].End) return (_shots[i], i);
        return (_shots[^1], _shots.Count - 1);
    }

    /// <summary>The plan, one shot a line.</summary>
    public IEnumerable<string> Lines(RaceResult race)
    {
        yield return $"plan at {Speed:0.##}x: {_shots.Count} shots, finish cut {FinishLine:0.00}s";
        foreach (var s in _shots)
            yield return $"{s.Start,7:0.00} {s.End,7:0.00} {s.Kind,-9} [{string.Join(",", s.Subjects)}]"
                + (s.Yaw is { } y ? $" yaw {y:0}" : "") + (s.Pitch is { } p ? $" pitch {p:0}" : "");
    }

    /// <summary>The player's racer and where it finished.</summary>
    public static string YoursLine(RaceResult race, int yours) =>
        $"yours: racer {yours} ({race.Racers[yours].Species.Name}), placed {Array.IndexOf(race.Placings, yours) + 1}";

    /// <summary>The sprite row a runner faces at this stage yaw: one row every 45 degrees.</summary>
    public static int Rows(float yaw) => (int)Math.Round(yaw / 45f);

    /// <summary>Whether two shots are the same cut, whichever plan holds them.</summary>
    public static bool Same(Shot a, Shot b) =>
        a.Kind == b.Kind && a.Start == b.Start && a.Yaw == b.Yaw && a.Subjects.SequenceEqual(b.Subjects);

    /// <summary>A look part way from a to b.</summary>
    public static Look Blend(Look a, Look b, float share) => new(
        a.Yaw + (b.Yaw - a.Yaw) * share, a.Pitch + (b.Pitch - a.Pitch) * share, a.Near + (b.Near - a.Near) * share,
        a.MaxPull + (b.MaxPull - a.MaxPull) * share, a.Widest + (b.Widest - a.Widest) * share, a.Lens + (b.Lens - a.Lens) * share);

    /// <summary>The pitch a kind of shot takes at a yaw: the sky looks up, the rest look down
    /// more as they turn head-on.</summary>
    public static float PitchOf(Kind k, float yaw) => k == Kind.Sky ? -8f : 12f + PitchAdd * Math.Min(1f, Math.Abs(yaw) / 90f);

    /// <summary>The look a shot holds: its own yaw, lens and pitch where it has them, else its kind's.</summary>
    public static Look LookOf(Shot s)
    {
        var (near, pull, widest) = s.Kind switch
        {
            Kind.Duel or Kind.Push or Kind.Yours or Kind.Front or Kind.Winner => (0.6f, 1.2f, 0.8f),
            Kind.Overview or Kind.Sky or Kind.Gate => (1.6f, 1.6f, 0.4f),
            Kind.Profile or Kind.Climbers or Kind.Wall or Kind.Ahead or Kind.Chasers or Kind.Fliers or Kind.Swimmers => (0.8f, 1.4f, 0.6f),
            _ => (1f, 1.6f, 0.5f),
        };
        var yaw = s.Yaw ?? 0f;
        return new Look(yaw, s.Pitch ?? PitchOf(s.Kind, yaw), near, pull, widest, s.Lens ?? 36f);
    }

    /// <summary>The look at time t: a bend swings from side-on to its turned yaw across its span.</summary>
    public static Look LookAt(Shot s, double t)
    {
        var look = LookOf(s);
        if (s.Kind != Kind.Bend || s.End <= s.Start) return look;
        var share = (float)Math.Clamp((t - s.Start) / (s.End - s.Start), 0, 1);
        var yaw = look.Yaw + SpotTurned * share * share * (3 - 2 * share);
        return look with { Yaw = yaw, Pitch = s.Pitch ?? PitchOf(s.Kind, yaw) };
    }

    /// <summary>The shot a shot eases out of at time t and how far the ease has come: the one before
    /// it in the plan, over its first half second, when both frame the same runners; else a cut.</summary>
    public (Shot, float) EaseInto(Shot shot, double t)
    {
        var i = _shots.IndexOf(shot);
        if (i <= 0 || t - shot.Start >= 0.5 || !_shots[i - 1].Subjects.SequenceEqual(shot.Subjects)) return (null, 1f);
        return (_shots[i - 1], (float)Math.Clamp((t - shot.Start) / 0.5, 0, 1));
    }

    /// <summary>
    /// Which of the running racers (best rank first) a shot frames: its subjects where it names
    /// them, the first three for the leaders and the finish, the three behind the leader for the
    /// chasers, and for the rest everyone running with the leader within the pack's reach.
    /// </summary>
    public static List<int> Framed(Shot shot, IReadOnlyList<int> running, Frame f, Course course, int yours = -1)
    {
        if (running.Count == 0) return new List<int>();
        if (shot.Subjects.Length > 0)
            return shot.Subjects.Where(running.Contains).ToList();
        switch (shot.Kind)
        {
            case Kind.Leaders or Kind.Finish or Kind.Front: return running.Take(3).ToList();
            case Kind.Winner: return running.Take(1).ToList();
            case Kind.Chasers: return running.Skip(1).Take(3).ToList();
        }
        var lead = running[0];
        var reach = shot.Kind is Kind.Overview or Kind.Gate ? double.MaxValue : 40;
        var pack = running.Where(i => Together(f, course, lead, i)
            && f.Racers[lead].Pos.ToDouble() - f.Racers[i].Pos.ToDouble() <= reach).ToList();
        // The player's own racer is kept in a pack shot while it runs near enough to it.
        if (yours >= 0 && shot.Kind == Kind.Pack && running.Contains(yours) && !pack.Contains(yours)
            && f.Racers[lead].Pos.ToDouble() - f.Racers[yours].Pos.ToDouble() <= 1.5 * reach)
            pack.Add(yours);
        return pack;
    }

    /// <summary>Whether a pack runs on both the main road and a fork at once.</summary>
    public static bool BothPaths(IReadOnlyList<int> pack, Frame f) =>
        pack.Any(i => f.Racers[i].OnAlt) && pack.Any(i => !f.Racers[i].OnAlt);

    /// <summary>Whether two racers run on the same road: the same side of a fork, or where there is none.</summary>
    public static bool Together(Frame f, Course course, int a, int b)
    {
        if (f.Racers[a].OnAlt == f.Racers[b].OnAlt) return true;
        var seg = course.Segments[Math.Clamp((int)f.Racers[a].Segment, 0, course.Segments.Length - 1)];
        return seg.Fork is null;
    }

    /// <summary>Any weather that shows.</summary>
    public static bool Vivid(Weather w) => w != Weather.Clear;

    // A sky over a vista only where no other extra stands within six seconds of it.
    private static bool SkyFits(RaceResult race, List<Extra> extras, (double From, double Hold) v) =>
        extras.All(x => Math.Abs(x.T - v.From) >= 6);

    // A vista stays unless its stretch avoids sky shots.
    private static bool KeepsVista(RaceResult race, IReadOnlyDictionary<int, IReadOnlySet<Kind>> avoid, int v) =>
        !(avoid.TryGetValue(v, out var kinds) && kinds.Contains(Kind.Sky));

    // When the leader first reaches a distance along the course; the last frame's time if never.
    private static double LeaderAt(RaceResult race, double metres)
    {
        foreach (var f in race.Frames)
            if (f.Racers.Length > 0 && f.Racers.Max(r => r.Pos.ToDouble()) >= metres) return f.Tick / 20.0;
        return race.Frames[^1].Tick / 20.0;
    }

    /// <summary>
    /// Walks the race and cuts its plan: the gate, then the home shots, broken by the moments
    /// (duels and pushes), the player's own moments, walls, sweeps over the bends, swimmers and
    /// fliers and the extras, up to the finish and the winner. With <paramref name="breaks"/> the
    /// player's pushes may break into the shot under way; the director marks the span it broke.
    /// </summary>
    private static RaceDirector Compose(RaceResult race, ulong seed, int yours, bool sweep, bool swimmers, bool fliers,
        bool again, IReadOnlySet<int>? fenced, List<Extra> extras, bool breaks)
    {
        var segs = race.Course.Segments;
        double end = race.Frames.Count > 0 ? race.Frames[^1].Tick / 20.0 : 0;
        double winT = race.Placings.Length > 0 ? race.WinnerTime.ToDouble() : end;
        double finishCut = Math.Max(0, NextBeat(winT - 4));
        var d = new RaceDirector(finishCut) { Yours = yours };
        var rng = new Random((int)(seed ^ (seed >> 32)));
        double gateOpen = 0;
        for (var i = 0; i < race.Frames.Count; i++)
            if (race.Frames[i].Racers.Any(r => r.Action != RacerAction.Gate)) { gateOpen = race.Frames[i].Tick / 20.0; break; }

        // The story: duels between two racers and the racers who charge or take the lead.
        var moments = new List<(double, int, Kind, int[], double)>();
        var mine = new List<(double, Kind, int[], double)>();
        foreach (var e in race.Events)
        {
            if (e.Racer < 0 || e.Tick / 20.0 < gateOpen + 3 || e.Tick / 20.0 >= finishCut) continue;
            var t = e.Tick / 20.0;
            var k = e.Kind == RaceEventKind.Duel && e.Target >= 0 ? Kind.Duel
                : e.Kind is RaceEventKind.Charge or RaceEventKind.LeadChange ? Kind.Push : (Kind?)null;
            if (k is { } kind)
            {
                var who = kind == Kind.Duel ? new[] { e.Racer, e.Target } : new[] { e.Racer };
                moments.Add((t, Order(race.Frames[Math.Clamp(e.Tick, 0, race.Frames.Count - 1)]).ToList().IndexOf(e.Racer), kind, who, kind == Kind.Duel ? 4 : 3));
            }
            if (yours >= 0 && (e.Racer == yours || e.Target == yours) && (k != null || e.Kind == RaceEventKind.Move))
                mine.Add((t, k == Kind.Duel ? Kind.Duel : Kind.Push, k == Kind.Duel ? new[] { e.Racer, e.Target } : new[] { yours }, k == Kind.Duel ? 4 : 3));
        }

        // Where the course asks for its own shots: the fenced stretches and the flights.
        var walls = new List<double>();
        var flights = new List<double>();
        var at = 0.0;
        for (var s = 0; s < segs.Length; s++)
        {
            if (fenced != null && fenced.Contains(s)) walls.Add(LeaderAt(race, at));
            if (segs[s].Kind == SegmentKind.Fly) flights.Add(LeaderAt(race, at));
            at += segs[s].Length;
        }
        // The bends worth sweeping: from when the leader enters a bend's ramp to when he leaves it.
        var sweeps = new List<(double, double, double, double)>();
        if (sweep)
            foreach (var (seg, inS, outS, _) in new Bends(race.Course).Ramps)
                if (Sweeps(segs[seg]))
                {
                    double s = LeaderAt(race, inS), w = LeaderAt(race, outS);
                    if (w - s >= 3) sweeps.Add((s, w, w - 1, (inS + outS) / 2));
                }
        // A racer wading is diving: no swimmers shot frames him then.
        var dives = new List<(int, double, double)>();
        for (var r = 0; r < race.Racers.Length; r++)
        {
            double from = -1;
            foreach (var f in race.Frames)
            {
                var wading = r < f.Racers.Length && f.Racers[r].Action == RacerAction.Wade;
                if (wading && from < 0) from = f.Tick / 20.0;
                else if (!wading && from >= 0) { dives.Add((r, from, f.Tick / 20.0)); from = -1; }
            }
        }

        var b = new Composer
        {
            d = d, race = race, segs = segs, obstacles = Props(race), yours = yours,
            moments = moments, mine = mine, walls = walls, flights = flights, sweeps = sweeps, dives = dives,
            extras = extras, walled = extras.Select(x => walls.Any(w => Math.Abs(w - x.T) < 5)).ToArray(),
            gateOpen = gateOpen, runEnd = finishCut, finishCut = finishCut, swimmers = swimmers, fliers = fliers,
            kind = Kind.Gate, hold = gateOpen + 2,
        };
        // A clear push is skipped where the props hide its racer from straight on and turned alike.
        for (var i = 0; i < extras.Count; i++)
            if (extras[i].Kind == Kind.Push && new PropCheck { owner = b, x = extras[i] } is var props
                && props.Blocks(0f) && props.Blocks(SpotTurned))
                b.skip.Add(i);
        // The home shots the plan rests on between its moments, turned by the seed.
        var homes = new[] { Kind.Pack, Kind.Leaders, Kind.Overview, Kind.Rail };
        var home = rng.Next(homes.Length) + (again ? 1 : 0);

        for (var t = NextBeat(gateOpen + 2); t < finishCut; t += 0.25)
        {
            if (b.HoldSweep(t)) continue;
            var due = t >= b.start + b.hold;
            if (b.WallDue(t)) { b.CutToWall(t); continue; }
            if (b.TrySweep(t)) continue;
            if (b.nextMine < mine.Count && mine[b.nextMine].Item1 - 1 <= t)
            {
                var wasKind = b.kind;
                var wasStart = b.start;
                if ((breaks || due) && b.TryMine(t, false))
                {
                    if (breaks && !due && b.kind == Kind.Push && b._broke < 0) { d._broke = (t, t + b.hold, yours); b._broke = t; }
                    continue;
                }
                if (b.kind == wasKind && b.start == wasStart && b.nextMine < mine.Count && mine[b.nextMine].Item1 + 1 < t) b.nextMine++;
            }
            while (b.next < moments.Count && moments[b.next].Item1 + 0.5 < t) b.next++;
            // A moment cuts in when the shot under way is done or is one that may sit under another cut.
            if (b.next < moments.Count && moments[b.next].Item1 - 1 <= t && (due || Covered(b.kind))
                && (moments[b.next].Item3 == Kind.Push ? moments[b.next].Item1 - b.lastPush >= 20 : moments[b.next].Item1 - b.lastDuel >= 12)
                && b.TryMoment(t, false)) continue;
            if (b.TryExtra(t, false) || b.TryExtra(t, true)) continue;
            if (!due) continue;
            if (b.TrySwimmers(t, b.kind, 5)) continue;
            if (b.TryFliers(t, b.kind, b.subjects, Math.Min(10, finishCut - t))) continue;
            // The player's own shot comes back no sooner than fifteen seconds after the last one.
            if (b.kind != Kind.Yours && t - b.ownEnd >= 15 && b.TryYours(t, homes[home % homes.Length])) continue;
            if (b.LeaderOver(t, Math.Min(finishCut, t + 5)) >= 0 && b.kind != Kind.Front && finishCut - t < 20)
            {
                // The front shot holds the leader and those who stay with him up to the finish cut.
                var f = b.FrameAt(t);
                var ranked = Order(f).Where(i => f.Racers[i].Action != RacerAction.Eat).ToArray();
                var stays = new LeadCheck { from = t, lead = ranked, owner = b };
                b.CutTo(t, Kind.Front, ranked.Where(stays.Stays).Take(3).ToArray(), Math.Min(6, finishCut - t));
                continue;
            }
            // Back home: the next of the home shots, and now and then the side profile.
            home++;
            if (home % 5 == 4) b.CutToProfile(t);
            else b.CutTo(t, homes[home % homes.Length], Array.Empty<int>(), 6);
        }
        // The finish from the cut to a second past the winner's line, then the winner to the end.
        var top = race.Placings.Take(3).ToArray();
        b.CutTo(finishCut, Kind.Finish, top, winT + 1 - finishCut);
        var winner = race.Placings.Length > 0 ? new[] { race.Placings[0] } : Array.Empty<int>();
        b.CutTo(Math.Max(finishCut + 0.25, winT + 1), Kind.Winner, winner, 5);
        b.CutTo(Math.Max(b.start + 0.25, end), Kind.Winner, winner, 0);
        return d;
    }

    private sealed partial class Composer
    {
        internal RaceDirector d = null!;
        internal RaceResult race = null!;
        internal Segment[] segs = [];
        internal IReadOnlyList<Prop> obstacles = [];
        internal int yours = -1;
        // The shot under way: when it started, how long it means to hold, its kind and subjects,
        // and the yaw, lens, pitch and stand it was cut with.
        internal double start, hold;
        internal Kind kind;
        internal int[] subjects = [];
        internal float? turned, lensed, pitched;
        internal double? stood;
        // When the player's own shot last ended, and whether the shot closed last was a
        // between-shot (duel, push, chasers, sky) or a swept bend.
        internal double ownEnd;
        internal bool between, swept;
        // The story moments (time, rank, kind, subjects, hold) and the player's own (time, kind,
        // subjects, hold), each with the cursor of the next one due.
        internal List<(double, int, Kind, int[], double)> moments = new();
        internal List<(double, Kind, int[], double)> mine = new();
        internal int next, nextMine;
        internal double lastDuel = -99, lastPush = -99;
        internal List<double> walls = new(), flights = new();
        internal int nextWall, nextFlight;
        internal bool swimmers, fliers;
        internal (Kind, int[], double) flewFor;
        internal Kind swamFor;
        internal HashSet<int> swum = new();
        internal List<(int, double, double)> dives = new();
        // The bends to sweep: (enter, leave, gate, where the lens stands).
        internal List<(double, double, double, double)> sweeps = new();
        internal int nextSweep;
        internal double sweptOver = -1;
        internal (Kind, int[], double, float?, float?, float?) resume;
        internal List<Extra> extras = new();
        internal int nextExtra;
        internal HashSet<int> skip = new();
        internal bool[] walled = [];
        internal double gateOpen, runEnd, finishCut;
        internal double extraAt = -1;
        internal (Kind, int[], double, float?, float?, float?)? extraFor;
        internal double _broke = -1;

        // The frame at time t.
        internal Frame FrameAt(double t) => race.Frames[Math.Clamp((int)(t * 20), 0, race.Frames.Count - 1)];

        // Whether the shot being closed showed the player's racer.
        internal bool ShowsYours() => yours >= 0 && (kind == Kind.Yours || subjects.Contains(yours));

        // Whether no moment of the player's own, other than the one at except, falls due from t
        // to t + h.
        internal bool MineClear(double t, double h, int except = -1)
        {
            for (var j = nextMine; j < mine.Count && mine[j].Item1 <= t + h; j++)
                if (j != except && mine[j].Item1 >= t) return false;
            return true;
        }

        // Whether a shot from t holding h ends before the cut to the finish.
        internal bool BeforeFinish(double t, double h) => t + h <= finishCut;

        // Whether a story moment's span (a second before it to its hold after) meets t to t + h.
        internal bool MomentMeets(double t, double h)
        {
            for (var j = next; j < moments.Count && moments[j].Item1 - 1 < t + h; j++)
                if (moments[j].Item1 + moments[j].Item5 > t) return true;
            return false;
        }

        // Whether no story moment's span covers t.
        internal bool MomentFree(double t) => !MomentMeets(t, 0);

        // Whether t to t + h is free of story moments and of the player's own.
        internal bool AllFree(double t, double h) => !MomentMeets(t, h) && MineClear(t, h);

        // Whether a bend's sweep meets from to to, so the lens must stand to the side.
        internal bool SweepMeets(double from, double to) => sweeps.Any(s => s.Item1 < to && s.Item2 > from);

        // Whether a home shot of this kind at t would lose the player's racer.
        internal bool LosesYours(double t, Kind home)
        {
            var f = FrameAt(t);
            var running = Order(f).Where(i => f.Racers[i].Action != RacerAction.Finished).ToList();
            return !Framed(new(t, t, home, Array.Empty<int>()), running, f, race.Course).Contains(yours);
        }

        // The player's own shot: straight on, or turned when straight on hides him (or when it
        // must stand to the side).
        internal (bool, float?, float?, float?) YoursLook(double t, double h, bool side, bool turn)
        {
            foreach (var yaw in side ? new[] { SpotTurned } : turn ? new[] { 0f, SpotTurned } : new[] { 0f })
            {
                var pitch = PitchOf(Kind.Yours, yaw);
                if (CoveredShare(race, yours, t, t + h, yaw, pitch) <= 0.25)
                    return (true, yaw == 0 ? null : (float?)yaw, null, yaw == 0 ? null : (float?)pitch);
            }
            return (false, null, null, null);
        }

        // A push on one racer: the yaw and pitch that keep him in sight of the runners and props,
        // and the hold, shortened down to the least while he is hidden.
        internal (bool, float?, float?, double) PushLook(int racer, double t, double h, bool early, bool side, double least,
            bool own, bool extra)
        {
            foreach (var yaw in side ? new[] { SpotTurned } : new[] { 0f, SpotTurned })
            {
                var pitch = PitchOf(Kind.Push, yaw);
                var held = h;
                while (held > least && (CoveredShare(race, racer, t, t + held, yaw, pitch) > 0.25
                    || PropSeconds(race, obstacles, racer, t, t + held, yaw, pitch) > PropMost))
                    held -= 0.25;
                if (CoveredShare(race, racer, t, t + held, yaw, pitch) <= 0.25
                    && PropSeconds(race, obstacles, racer, t, t + held, yaw, pitch) <= PropMost)
                    return (true, yaw == 0 ? null : (float?)yaw, yaw == 0 ? null : (float?)pitch, held);
            }
            return (false, null, null, h);
        }

        // A duel: the first of the pair's turns and heights from which neither is hidden for more
        // than a quarter of its hold.
        internal (bool, float?, float?, float?) DuelLook(int[] pair, double t, double h, bool side)
        {
            foreach (var yaw in side ? PairTurns : PairTurns.Prepend(0f))
                foreach (var pitch in PairHighs)
                    if (PairHidden(race, pair[0], pair[^1], t, t + h, new Look(yaw, pitch, 0.6f, 1.2f, 0.8f)) <= 0.25)
                        return (true, yaw == 0 ? null : (float?)yaw, null, pitch);
            return (false, null, null, null);
        }

        // How long a home shot of this kind holds.
        internal double HomeHold(Kind k) => k == Kind.Profile ? 6 : 5;
    }
}
