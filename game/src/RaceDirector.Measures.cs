/*
 * Scores candidate camera shots for a race replay by sampling the recorded frames over a time
 * window. Each sample is taken every PairBetter seconds, and time maps to a frame index at 20
 * frames per second, clamped to the recorded range. The measures cover how unequal two subjects
 * look in size, how often subjects are covered, and how often their on-screen order contradicts
 * their rank. A second group rebuilds obstacle props from race events and tests whether a racer
 * stands behind one. Plan gathers extra shots, composes the director, and replaces shot kinds that
 * are barred on the stretches a shot passes through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public sealed partial class RaceDirector
{
    /// <summary>How far the lens stands off.</summary>
    public static double Distance(Look look) => Reach * look.Near / Math.Tan(look.Lens * Math.PI / 360);

    /// <summary>How differently sized two runners are in that same picture, as the ratio of their depths
    /// from the lens.</summary>
    public static double SizeGap(Frame f, int a, int b, Look look)
    {
        // Yaw and pitch arrive in degrees and are turned into radians here.
        double yaw = look.Yaw * Math.PI / 180, pitch = look.Pitch * Math.PI / 180;
        // Distance divides by the tangent of half the lens angle, since Lens * π / 360 is half of
        // Lens in radians.
        double d = Distance(look);
        double mid = (f.Racers[a].Pos.ToDouble() + f.Racers[b].Pos.ToDouble()) / 2;

        // Depth is the standoff distance minus each racer's offset from the pair's midpoint,
        // projected onto the view direction. The offset combines track position and lane distance
        // from MidLane. It is floored at 1 so the ratio below never divides by zero or a negative.
        double Depth(int i) => Math.Max(1, d - Math.Cos(pitch) * (
            (f.Racers[i].Pos.ToDouble() - mid) * Math.Sin(yaw)
            + (f.Racers[i].Lane.ToDouble() - MidLane) * LaneDepth * Math.Cos(yaw)));

        double depthA = Depth(a), depthB = Depth(b);
        // The ratio is at least 1; for example, depths of 40 and 20 give 2.
        return Math.Max(depthA, depthB) / Math.Min(depthA, depthB);
    }

    public static double PairGap(RaceResult race, Shot shot, double from, double to)
    {
        double sum = 0;
        int count = 0;
        // count grows once per sample, so a window shorter than one step still yields one sample
        // when from < to.
        for (double t = from; t < to; t += PairBetter, count++)
        {
            // t * 20 turns seconds into a frame index; for example, t = 1.23 reads frame 24.
            Frame f = race.Frames[Math.Clamp((int)(t * 20), 0, race.Frames.Count - 1)];
            // Only the first and last subjects are compared, at the look the shot has at that
            // moment.
            sum += SizeGap(f, shot.Subjects[0], shot.Subjects[^1], LookAt(shot, t));
        }
        // An empty window reports 1, the value for equal sizes.
        return count != 0 ? sum / count : 1;
    }

    public static double PairHidden(RaceResult race, int a, int b, double from, double to, Look look)
    {
        int hidden = 0, count = 0;
        for (double t = from; t < to; t += PairBetter, count++)
        {
            Frame f = race.Frames[Math.Clamp((int)(t * 20), 0, race.Frames.Count - 1)];
            // A sample counts as hidden if either racer of the pair is covered.
            if (Covered(f, a, look.Yaw, look.Pitch) || Covered(f, b, look.Yaw, look.Pitch))
            {
                hidden++;
            }
        }
        return count != 0 ? (double)hidden / count : 0;
    }

    public static bool Misread(Frame f, IReadOnlyList<int> racers, Look look)
    {
        double yaw = look.Yaw * Math.PI / 180;
        double sin = Math.Sin(yaw), cos = Math.Cos(yaw);

        // Nearer projects track position and scaled lane onto the yaw direction. At yaw 0, sin is
        // 0, so only the lane term counts.
        double Nearer(int i) => f.Racers[i].Pos.ToDouble() * sin + f.Racers[i].Lane.ToDouble() * LaneDepth * cos;

        for (int i = 0; i < racers.Count; i++)
        {
            for (int j = i + 1; j < racers.Count; j++)
            {
                // The list is expected in rank order. A later racer appearing more than 1.5 units
                // nearer than an earlier one flags the frame.
                if (Nearer(racers[j]) > Nearer(racers[i]) + 1.5)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public static double MisreadShare(RaceResult race, Shot shot)
    {
        int misread = 0, count = 0;
        for (double t = shot.Start; t < shot.End; t += PairBetter, count++)
        {
            Frame f = race.Frames[Math.Clamp((int)(t * 20), 0, race.Frames.Count - 1)];
            // Subjects are re-sorted by their rank in each sampled frame before the order check.
            if (Misread(f, shot.Subjects.OrderBy(i => f.Racers[i].Rank).ToList(), LookAt(shot, t)))
            {
                misread++;
            }
        }
        return count != 0 ? (double)misread / count : 0;
    }

    public static double HiddenShareOf(RaceResult race, Shot shot)
    {
        int hidden = 0, count = 0;
        for (double t = shot.Start; t < shot.End; t += PairBetter, count++)
        {
            Frame f = race.Frames[Math.Clamp((int)(t * 20), 0, race.Frames.Count - 1)];
            Look look = LookAt(shot, t);
            // One covered subject is enough to count the sample.
            if (shot.Subjects.Any(i => Covered(f, i, look.Yaw, look.Pitch)))
            {
                hidden++;
            }
        }
        return count != 0 ? (double)hidden / count : 0;
    }

    public static double FramedHidden(RaceResult race, Shot shot, int yours = -1)
    {
        int hidden = 0, count = 0;
        for (double t = shot.Start; t < shot.End; t += PairBetter, count++)
        {
            Frame f = race.Frames[Math.Clamp((int)(t * 20), 0, race.Frames.Count - 1)];
            // Only unfinished racers, in rank order, are handed to Framed, which decides who is in
            // the picture.
            List<int> running = Enumerable.Range(0, f.Racers.Length)
                .Where(i => f.Racers[i].Action != RacerAction.Finished)
                .OrderBy(i => f.Racers[i].Rank)
                .ToList();
            // A frame where everyone has finished still counts toward the total but never as
            // hidden.
            if (running.Count != 0)
            {
                Look look = LookAt(shot, t);
                if (Framed(shot, running, f, race.Course, yours).Any(i => Covered(f, i, look.Yaw, look.Pitch)))
                {
                    hidden++;
                }
            }
        }
        return count != 0 ? (double)hidden / count : 0;
    }

    public static double CoveredShare(RaceResult race, int i, double from, double to, float yaw, float pitch = 12f)
    {
        int hidden = 0, count = 0;
        for (double t = from; t < to; t += PairBetter, count++)
        {
            // Unlike the shot measures, this uses a fixed yaw and pitch for the whole window.
            if (Covered(race.Frames[Math.Clamp((int)(t * 20), 0, race.Frames.Count - 1)], i, yaw, pitch))
            {
                hidden++;
            }
        }
        return count != 0 ? (double)hidden / count : 0;
    }

    public static IReadOnlyList<Prop> Props(RaceResult race)
    {
        var props = new List<Prop>();
        // With field obstacles off in the effective rules, the list stays empty and every prop
        // test returns false.
        if (!race.Setup.EffectiveRules.FieldObstacles)
        {
            return props;
        }

        Segment[] segments = race.Course.Segments;
        // start holds the course distance where the current segment begins.
        double start = 0;
        for (int s = 0; s < segments.Length; s++)
        {
            Obstacle? obstacle = segments[s].Obstacle;
            // Whirlpools never become props.
            if (obstacle is not null && obstacle.Kind != ObstacleKind.Whirlpool)
            {
                // Each change is (time in seconds, raised, lane it starts from).
                var changes = new List<(double, bool, int)>();
                foreach (RaceEvent e in race.Events)
                {
                    if (e.Kind != RaceEventKind.Obstacle || e.Segment != s || !e.Source.StartsWith("obstacle:", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // An event with no racer is a raise covering all lanes, marked with lane -1.
                    if (e.Racer < 0)
                    {
                        changes.Add((e.Tick / 20d, true, -1));
                    }
                    else if (!RaceEventReading.RanInto(e))
                    {
                        // Other events are recorded as a lowering that starts from the racer's
                        // lane at that tick, rounded to a whole lane.
                        double lane = race.Frames[Math.Clamp(e.Tick, 0, race.Frames.Count - 1)].Racers[e.Racer].Lane.ToDouble();
                        changes.Add((e.Tick / 20d, false, (int)Math.Round(lane)));
                    }
                }

                // Only a Lanes array of exactly two entries sets the span; otherwise lanes 0 to 11
                // are used.
                bool spans = obstacle.Lanes is { Length: 2 };
                props.Add(new Prop(start + obstacle.At, spans ? obstacle.Lanes[0] : 0, spans ? obstacle.Lanes[1] : 11, changes));
            }
            start += segments[s].Length;
        }
        return props;
    }

    public static bool Stands(Prop p, int lane, double t)
    {
        // A prop starts standing. The last change in list order whose time has passed decides the
        // state.
        bool standing = true;
        foreach (var (at, raised, from) in p.Changes)
        {
            // A raise acts at once. A lowering spreads outward: from lane 3, lane 6 drops at at +
            // 3 * PropStagger + 0.4.
            double when = raised ? at : at + Math.Abs(lane - from) * PropStagger + 0.4;
            if (when <= t)
            {
                standing = raised;
            }
        }
        return standing;
    }

    public static bool PropCovered(IReadOnlyList<Prop> props, Frame f, double t, int i, float yaw, float pitch = 12f)
    {
        RacerFrame racer = f.Racers[i];
        // Racers on the alternate path are never covered by props.
        if (props.Count == 0 || racer.OnAlt)
        {
            return false;
        }

        double rad = yaw * Math.PI / 180;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        // reach is FaceDepth at 12° pitch, scaled by the tangent ratio, so steeper pitches shorten
        // it. Pitches under 1° are treated as 1°.
        double reach = pitch == 12 ? FaceDepth
            : FaceDepth * Math.Tan(12 * Math.PI / 180) / Math.Tan(Math.Max(1f, pitch) * Math.PI / 180);
        double pos = racer.Pos.ToDouble();
        double lane = racer.Lane.ToDouble();

        foreach (Prop prop in props)
        {
            // Props farther than PropReach along the course are skipped.
            if (Math.Abs(prop.Line - pos) > PropReach)
            {
                continue;
            }
            // Lanes start at the racer's own lane (lane - 0.5 rounded up), so lanes below it are
            // never tested.
            for (int l = Math.Max(prop.First, (int)Math.Ceiling(lane - 0.5)); l <= prop.Last; l++)
            {
                if (!Stands(prop, l, t))
                {
                    continue;
                }
                // along places that lane's piece past the prop line, shifted by 1 on odd lanes,
                // relative to the racer.
                double along = prop.Line + 1 + l % 2 + LaneDepth - pos;
                double across = (l - lane) * LaneDepth;
                // The offset is rotated by yaw into a sideways part and a depth part.
                double side = along * cos - across * sin;
                double depth = along * sin + across * cos;
                // The racer's own lane needs depth above 0.5; other lanes only above -0.1.
                // Sideways, the piece must lie between about -1.8 and 4.2.
                if (depth > (l - lane < 0.5 ? 0.5 : -0.1) && depth < reach && side > -1.7999999999999998 && side < 4.2)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public static double PropSeconds(RaceResult race, IReadOnlyList<Prop> props, int i, double from, double to, float yaw, float pitch = 12f)
    {
        double seconds = 0;
        if (props.Count == 0)
        {
            return 0;
        }
        for (double t = from; t < to; t += PairBetter)
        {
            if (PropCovered(props, race.Frames[Math.Clamp((int)(t * 20), 0, race.Frames.Count - 1)], t, i, yaw, pitch))
            {
                // Each covered sample adds one step's worth of seconds.
                seconds += PairBetter;
            }
        }
        return seconds;
    }

    public static bool Switchback(Course course, int i)
    {
        Segment[] segments = course.Segments;
        // Only bends at the largest magnitude BendTurns allows can qualify, and only if a
        // neighbouring segment also bends.
        if (Math.Abs(segments[i].Bend) < BendTurns.Length - 1)
        {
            return false;
        }
        return i > 0 && segments[i - 1].Bend != 0
            || i + 1 < segments.Length && segments[i + 1].Bend != 0;
    }

    public static double StandHeight => 108 * Math.Tan(Math.Atan(22 / 108d) + PitchAdd * Math.PI / 180);

    /// <summary>
    /// A segment sweeps with a bend of 3 or more, or any banked bend.
    /// </summary>
    public static bool Sweeps(Segment s) => Math.Abs(s.Bend) >= 3 || s.Bend != 0 && s.Banked;

    public static double StandLane(bool right) => right ? -34 : 45;

    public static RaceDirector Plan(RaceResult race, ulong seed, int yours = -1, bool sweep = true, bool swimmers = true,
        bool fliers = true, bool clears = true, bool skies = true, bool again = false, IReadOnlySet<int>? fenced = null,
        IReadOnlySet<int>? vistas = null, IReadOnlyDictionary<int, IReadOnlySet<Kind>>? avoid = null)
    {
        // Vistas are dropped when KeepsVista rejects them under the avoid map.
        if (vistas != null && avoid != null && avoid.Count > 0)
        {
            vistas = vistas.Where(v => KeepsVista(race, avoid, v)).ToHashSet();
        }

        var extras = new List<Extra>();
        if (clears)
        {
            // Each clear becomes a Push extra with its racer as the only subject.
            extras.AddRange(Clears(race).Select(c => new Extra(c.Item1, Kind.Push, [c.Item2], 2.5)));
        }
        if (skies)
        {
            extras.AddRange(Turns(race).Select(t => new Extra(t, Kind.Sky, [], 2.5)));
        }
        if (skies && vistas != null)
        {
            // ToList runs SkyFits against the extras gathered so far before any vista is added. It
            // also avoids changing the list while it is being enumerated.
            extras.AddRange(VistaSpans(race, vistas)
                .Where(v => SkyFits(race, extras, v))
                .Select(v => new Extra(v.Item1, Kind.Sky, [], v.Item2))
                .ToList());
        }
        // Extras are sorted by time before composing.
        extras.Sort((x, y) => x.T.CompareTo(y.T));

        RaceDirector director = Compose(race, seed, yours, sweep, swimmers, fliers, again, fenced, extras, true);
        // When _broke.Item3 is 0 or more, a second plan composed with the last flag false is kept
        // as _unbroken.
        if (director._broke.Item3 >= 0)
        {
            director._unbroken = Compose(race, seed, yours, sweep, swimmers, fliers, again, fenced, extras, false);
        }
        // Both plans get the same substitutions, and the race and map are stored in _avoid.
        if (avoid != null && avoid.Count > 0)
        {
            director.Avoiding(race, avoid);
            director._unbroken?.Avoiding(race, avoid);
            director._avoid = (race, avoid);
        }
        return director;
    }

    public static IEnumerable<int> StretchesOf(RaceResult race, Shot shot)
    {
        Segment[] segments = race.Course.Segments;
        // ends holds the running total of segment lengths, so each entry is where that segment
        // ends.
        double[] ends = new double[segments.Length];
        double sum = 0;
        for (int s = 0; s < segments.Length; s++)
        {
            ends[s] = sum += segments[s].Length;
        }

        var stretches = new SortedSet<int>();
        int first = Math.Clamp((int)(shot.Start * 20), 0, race.Frames.Count - 1);
        int last = Math.Clamp((int)Math.Ceiling(shot.End * 20), 0, race.Frames.Count - 1);
        for (int tick = first; tick <= last; tick++)
        {
            Frame frame = race.Frames[tick];
            // The first subject's position is used when valid; otherwise the rank-0 racer's, or 0
            // if none.
            double pos = shot.Subjects.Length != 0 && shot.Subjects[0] < frame.Racers.Length
                ? frame.Racers[shot.Subjects[0]].Pos.ToDouble()
                : frame.Racers.Where(r => r.Rank == 0).Select(r => r.Pos.ToDouble()).DefaultIfEmpty(0).Max();
            int at = Array.FindIndex(ends, end => pos < end);
            // A position past the last end counts as the last segment.
            stretches.Add(at < 0 ? segments.Length - 1 : at);
        }
        return stretches;
    }

    public static Kind? StandIn(Kind kind, IReadOnlySet<Kind> forbidden)
    {
        // Subject-centred kinds try Push first, others Overview. The fixed list follows, and null
        // means every fallback is forbidden.
        bool onSubject = kind is Kind.Duel or Kind.Push or Kind.Yours or Kind.Ahead or Kind.Chasers;
        Kind first = onSubject ? Kind.Push : Kind.Overview;
        foreach (Kind candidate in new[] { first, Kind.Pack, Kind.Leaders, Kind.Overview, Kind.Profile })
        {
            if (!forbidden.Contains(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    private void Avoiding(RaceResult race, IReadOnlyDictionary<int, IReadOnlySet<Kind>> avoid)
    {
        for (int i = 0; i < _shots.Count; i++)
        {
            Shot shot = _shots[i];
            // barred is the union of avoided kinds over every stretch the shot touches.
            HashSet<Kind> barred = StretchesOf(race, shot).Where(avoid.ContainsKey).SelectMany(s => avoid[s]).ToHashSet();
            if (barred.Contains(shot.Kind) && StandIn(shot.Kind, barred) is Kind standIn)
            {
                // Yaw, Lens, Pitch and At are cleared because they were set for the old kind.
                _shots[i] = shot with { Kind = standIn, Yaw = null, Lens = null, Pitch = null, At = null };
            }
        }
    }

    public static ulong Rewatch(ulong seed, int viewing) =>
        viewing != 0 ? seed + (ulong)viewing * 0x9E3779B97F4A7C15UL : seed;

    /// <summary>
    /// again is set only for positive viewings. All optional shot sources are switched on.
    /// </summary>
    public static RaceDirector Watch(RaceResult race, ulong seed, int viewing, int yours = -1, IReadOnlySet<int>? fenced = null,
        IReadOnlySet<int>? vistas = null, IReadOnlyDictionary<int, IReadOnlySet<Kind>>? avoid = null) =>
        Plan(race, Rewatch(seed, viewing), yours, true, true, true, true, true, viewing > 0, fenced, vistas, avoid);

    /// <summary>
    /// Story lists the kinds that follow particular racers or course features.
    /// </summary>
    private static bool Story(Kind k) => k is Kind.Duel or Kind.Push or Kind.Front or Kind.Yours or Kind.Wall
        or Kind.Ahead or Kind.Chasers or Kind.Bend or Kind.Swimmers or Kind.Fliers;
}
