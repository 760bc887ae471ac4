/*
 * Shortens a race's camera plan for playback at a speed multiple, and reads race results for
 * moments and sightlines worth filming. AtSpeed checks a per-speed cache and then calls Thinned,
 * which copies the shot list and folds, shifts or merges shots until each holds for a second and a
 * half of playback. Thinned returns a new director whose _plan points back at the director that
 * asked for it. WinnersMoves, Clears and Turns scan events or frames for cues. Clears and Turns
 * give times in seconds at twenty ticks a second. Covered tests whether another racer blocks a
 * camera angle on a racer, and Spotlight uses it to keep, turn or drop a shot.
 */
using TorsaTec.Sim;

namespace TorsaTec.Game;

public sealed partial class RaceDirector
{
    /// <summary>
    /// The same race told in fewer shots, for a playback that will run it at a multiple: each
    /// shot's hold has to cover the time the race spends inside it. Built once per multiple.
    /// </summary>
    public RaceDirector AtSpeed(double speed)
    {
        // A thinned director keeps its source here, so asking it for another speed thins the full
        // plan again rather than an already thinned list.
        if (_plan != null) return _plan.AtSpeed(speed);
        // At or below normal speed, the shots already hold long enough.
        if (speed <= 1) return this;
        // Results are cached per multiple, so repeated calls return the same director.
        if (_atSpeed.TryGetValue(speed, out var held)) return held;

        var thinned = Thinned(speed, this);
        // _broke gives a time span and the racer whose push shot should survive thinning. A push
        // counts when its first subject is that racer and it overlaps the span.
        var (from, to, racer) = _broke;
        // When thinning lost the push across the broken span, thin the unbroken plan instead.
        if (_unbroken != null &&
            !thinned._shots.Any(x => x.Kind == Kind.Push && x.Subjects.Length > 0 && x.Subjects[0] == racer &&
                                     x.Start < to && x.End > from))
            thinned = _unbroken.Thinned(speed, this);
        // The avoid pair is applied after the plan to thin is chosen, so both the broken and the
        // unbroken paths get it.
        if (_avoid is { } avoid)
            thinned.Avoiding(avoid.Item1, avoid.Item2);
        _atSpeed[speed] = thinned;
        return thinned;
    }

    /// <summary>
    /// Ranks kinds for the final merge: the heavier shot survives, and the loss is priced by the
    /// lost shot's weight times its length. Kinds not listed, such as Push, rank lowest.
    /// </summary>
    static int Weight(Kind k) => k switch
    {
        Kind.Finish => 9,
        Kind.Winner => 8,
        Kind.Profile => 7,
        Kind.Climbers => 6,
        Kind.Gate or Kind.Wall or Kind.Ahead or Kind.Fliers => 5,
        Kind.Pack or Kind.Leaders or Kind.Front or Kind.Yours => 4,
        Kind.Overview or Kind.Bend or Kind.Swimmers or Kind.Sky => 3,
        Kind.Duel or Kind.Rail or Kind.Chasers => 2,
        _ => 1,
    };

    /// <summary>
    /// Shots of the same family merge at half price, and family 0 marks a shot as loose. The when
    /// guard covers all three of Duel, Push and Yours, so they join family 1 only at a yaw of
    /// exactly zero; a null yaw leaves them in family 0.
    /// </summary>
    static int Family(Shot s) => s.Kind switch
    {
        Kind.Profile or Kind.Climbers or Kind.Wall or Kind.Ahead or Kind.Chasers or Kind.Fliers => 1,
        Kind.Gate => 2,
        Kind.Finish => 3,
        Kind.Winner => 4,
        Kind.Duel or Kind.Push or Kind.Yours when s.Yaw == 0f => 1,
        _ => 0,
    };

    /// <summary>
    /// Works on pairs of a shot and its length when last set by a join. Len is the current length,
    /// while Was caps how far a loose shot may be stretched. At speed 4 the hold is 6 seconds of
    /// race time.
    /// </summary>
    RaceDirector Thinned(double speed, RaceDirector plan)
    {
        // Every shot has to hold for a second and a half of playback.
        var min = 1.5 * speed;
        var s = _shots.Select(x => (Shot: x, Was: x.End - x.Start)).ToList();
        double Len(int i) => s[i].Shot.End - s[i].Shot.Start;
        // This is the length of the first Front shot, or 0 when there is none. Later merges keep a
        // Front shot within twice this length.
        var front = _shots.Where(x => x.Kind == Kind.Front).Select(x => x.End - x.Start).FirstOrDefault();

        void Join(int i, Shot merged)
        {
            // The merged shot replaces i and absorbs i+1, and its Was resets to the merged length.
            s[i] = (merged, merged.End - merged.Start);
            s.RemoveAt(i + 1);
        }

        void Rejoin()
        {
            // Walks backwards so a removal at k leaves the indices still to visit unchanged. It
            // joins neighbours that match in kind, subjects and yaw.
            for (var k = s.Count - 1; k > 0; k--)
                if (s[k].Shot.Kind == s[k - 1].Shot.Kind && s[k].Shot.Subjects.SequenceEqual(s[k - 1].Shot.Subjects) &&
                    s[k].Shot.Yaw == s[k - 1].Shot.Yaw)
                    Join(k - 1, s[k - 1].Shot with { End = s[k].Shot.End });
        }

        static bool Wide(Kind k) => k is Kind.Pack or Kind.Leaders or Kind.Overview or Kind.Rail;

        // Says whether shot i may give time to taker; after means i follows the taker. Wide and
        // scenic shots always give, angled close-ups give only to a straight-on taker, and a
        // finish gives only to a winner shot that follows it.
        bool Spares(Shot taker, int i, bool after) => s[i].Shot.Kind switch
        {
            Kind.Pack or Kind.Leaders or Kind.Overview or Kind.Rail or Kind.Bend or Kind.Swimmers or Kind.Sky => true,
            Kind.Yours => LookOf(s[i].Shot).Yaw != 0f || LookOf(taker).Yaw == 0f,
            Kind.Profile or Kind.Climbers or Kind.Wall or Kind.Ahead or Kind.Fliers => LookOf(taker).Yaw == 0f,
            Kind.Finish => taker.Kind == Kind.Winner && !after,
            _ => false,
        };

        // These are the pick's own shots: Yours shots, or duels and pushes that include the pick,
        // filmed at a nonzero yaw.
        bool Mine(Shot x) =>
            (x.Kind == Kind.Yours || x.Kind is Kind.Duel or Kind.Push && x.Subjects.Contains(Yours)) &&
            LookOf(x).Yaw != 0f;

        // A short last shot folds into the one before it, unless it is a long enough winner.
        if (s.Count > 1 && Len(s.Count - 1) < min &&
            !(s[^1].Shot.Kind == Kind.Winner && Len(s.Count - 1) > 5))
            Join(s.Count - 2, s[^2].Shot with { End = s[^1].Shot.End });

        // Close-ups too short to read fold into the wide shot beside them.
        for (var i = 0; i < s.Count; i++)
        {
            if (s[i].Shot.Kind is not (Kind.Climbers or Kind.Wall or Kind.Ahead or Kind.Fliers)) continue;
            // Fliers survive on the fixed test 5 >= min, which holds only up to about speed 3.33.
            // The other close-ups survive at half the hold or more, for example 3 seconds at min
            // 6.
            if (s[i].Shot.Kind == Kind.Fliers ? 5 >= min : 2 * Len(i) >= min) continue;
            // A short close-up first folds into a preceding sky or swimmers shot. Failing that, a
            // Fliers shot becomes a subject-less Sky shot, or another close-up folds into a
            // following sky or swimmers shot. Otherwise it is left for the main loop.
            if (i > 0 && s[i - 1].Shot.Kind is Kind.Sky or Kind.Swimmers)
                Join(i - 1, s[i - 1].Shot with { End = s[i].Shot.End });
            else if (s[i].Shot.Kind == Kind.Fliers)
                s[i] = (new Shot(s[i].Shot.Start, s[i].Shot.End, Kind.Sky, Array.Empty<int>(), null, null, null, null), s[i].Was);
            else if (i + 1 < s.Count && s[i + 1].Shot.Kind is Kind.Sky or Kind.Swimmers)
                Join(i, s[i + 1].Shot with { Start = s[i].Shot.Start });
            else
                continue;
            // Steps back so the loop, after its increment, re-examines the shot before the change,
            // then merges any neighbours that now match.
            i = Math.Max(-1, i - 2);
            Rejoin();
        }

        // Bends too short to read fold into a wide shot beside them.
        for (var i = 0; i < s.Count; i++)
        {
            // A bend shorter than half the hold folds into a wide neighbour, trying the earlier
            // one first.
            if (s[i].Shot.Kind != Kind.Bend || 2 * Len(i) >= min) continue;
            if (i > 0 && Wide(s[i - 1].Shot.Kind))
                Join(i - 1, s[i - 1].Shot with { End = s[i].Shot.End });
            else if (i + 1 < s.Count && Wide(s[i + 1].Shot.Kind))
                Join(i, s[i + 1].Shot with { Start = s[i].Shot.Start });
            else
                continue;
            i = Math.Max(-1, i - 2);
            Rejoin();
        }

        // Ahead of a short front shot, the pick's own angled shots give way to the leaders.
        var frontAt = s.FindIndex(x => x.Shot.Kind == Kind.Front);
        // Applies only with a pick, a Front shot that is not first, and a Front length from half
        // the hold up to the hold.
        if (Yours >= 0 && frontAt > 0 && Len(frontAt) < min && min <= 2 * Len(frontAt))
        {
            // Reaches back 4*min less the front's length: at min 6 and a 4-second front, 20
            // seconds before the front starts.
            var from = s[frontAt].Shot.Start - (2 * min + min - Len(frontAt)) - min;
            // Each angled shot of the pick that ends after that point becomes a subject-less
            // Leaders shot, and its Was resets to its current length.
            for (var p = frontAt - 1; p >= 0 && s[p].Shot.End > from; p--)
                if (Mine(s[p].Shot))
                    s[p] = (new Shot(s[p].Shot.Start, s[p].Shot.End, Kind.Leaders, Array.Empty<int>(), null, null, null, null), Len(p));
            // Then neighbouring subject-less Leaders shots merge.
            for (var q = frontAt - 1; q > 0; q--)
                if (s[q].Shot.Kind == Kind.Leaders && s[q - 1].Shot.Kind == Kind.Leaders &&
                    s[q].Shot.Subjects.Length == 0 && s[q - 1].Shot.Subjects.Length == 0)
                    Join(q - 1, s[q - 1].Shot with { End = s[q].Shot.End });
        }

        // Then the shortest shot under the hold takes time from a neighbour or merges, until none is short.
        while (s.Count > 1)
        {
            // Picks the shortest shot under the hold; on a tie the earliest wins.
            var r = -1;
            for (var i = 0; i < s.Count; i++)
                if (Len(i) < min && (r < 0 || Len(i) < Len(r)))
                    r = i;
            if (r < 0) break;

            var shot = s[r].Shot;
            var need = min - Len(r);
            var moved = false;
            // A loose shot lies outside every family once yaw is cleared. It borrows only while
            // the stretched length stays within twice its Was: with Was 2 and min 6, 6 > 4, so it
            // skips borrowing and goes to the merge step.
            var loose = Family(shot with { Yaw = null }) == 0;
            if (!loose || Len(r) + need <= 2 * s[r].Was)
            {
                // Duels, pushes and chasers borrow only from the next shot. Finishes and bends try
                // the previous shot first, and the rest try the next shot first. Indices may fall
                // outside the list and are checked below.
                var order = shot.Kind is Kind.Duel or Kind.Push or Kind.Chasers ? new[] { r + 1 }
                    : shot.Kind is Kind.Finish or Kind.Bend ? new[] { r - 1, r + 1 }
                    : new[] { r + 1, r - 1 };
                foreach (var n in order)
                {
                    // A finish after a front shot borrows through it: the front keeps its length
                    // but slides earlier by need. The shot before the front pays, and it must
                    // still hold.
                    if (shot.Kind == Kind.Finish && n == r - 1 && n > 0 && s[n].Shot.Kind == Kind.Front &&
                        Spares(s[n].Shot, n - 1, false) && Len(n - 1) - need >= min)
                    {
                        var before = s[n - 1].Shot;
                        var ahead = s[n].Shot;
                        s[n - 1] = (before with { End = before.End - need }, s[n - 1].Was);
                        s[n] = (ahead with { Start = ahead.Start - need, End = ahead.End - need }, s[n].Was);
                        s[r] = (shot with { Start = shot.Start - need }, s[r].Was);
                        moved = true;
                        break;
                    }
                    // Near a bend, the next shot may be too short to give alone. If the shot after
                    // it can spare need and keep its margin (twice the hold unless it is a bend),
                    // the next shot slides later intact and the shot after it pays.
                    if (n == r + 1 && n + 1 < s.Count &&
                        (s[n].Shot.Kind == Kind.Bend || s[n + 1].Shot.Kind == Kind.Bend || r > 0 && s[r - 1].Shot.Kind == Kind.Bend) &&
                        Spares(shot, n, true) && Spares(s[n].Shot, n + 1, true) &&
                        Len(n) - need < (loose && s[n].Shot.Kind != Kind.Bend ? 2 : 1) * min &&
                        Len(n + 1) - need >= (s[n + 1].Shot.Kind != Kind.Bend ? 2 : 1) * min)
                    {
                        var next = s[n].Shot;
                        var after = s[n + 1].Shot;
                        s[r] = (shot with { End = shot.End + need }, s[r].Was);
                        s[n] = (next with { Start = next.Start + need, End = next.End + need }, s[n].Was);
                        s[n + 1] = (after with { Start = after.Start + need }, s[n + 1].Was);
                        moved = true;
                        break;
                    }
                    // This is the same ripple near a fliers shot, where the far shot only has to
                    // keep the hold.
                    if (n == r + 1 && n + 1 < s.Count &&
                        (s[n].Shot.Kind == Kind.Fliers || s[n + 1].Shot.Kind == Kind.Fliers) &&
                        Spares(shot, n, true) && Spares(s[n].Shot, n + 1, true) &&
                        Len(n) - need < (loose ? 2 : 1) * min && Len(n + 1) - need >= min)
                    {
                        var next = s[n].Shot;
                        var after = s[n + 1].Shot;
                        s[r] = (shot with { End = shot.End + need }, s[r].Was);
                        s[n] = (next with { Start = next.Start + need, End = next.End + need }, s[n].Was);
                        s[n + 1] = (after with { Start = after.Start + need }, s[n + 1].Was);
                        moved = true;
                        break;
                    }
                    // Ordinary borrowing needs a neighbour that spares time to this shot and keeps
                    // at least the hold, or twice the hold when the taker is loose and the
                    // neighbour is neither Yours nor Bend.
                    if (n < 0 || n >= s.Count || !Spares(shot, n, n > r)) continue;
                    if (Len(n) - need < (loose && s[n].Shot.Kind is not (Kind.Yours or Kind.Bend) ? 2 : 1) * min) continue;
                    var other = s[n].Shot;
                    // n can only be r-1 here, so the shared boundary moves earlier; otherwise it
                    // moves later.
                    if (n <= r)
                    {
                        s[r] = (shot with { Start = shot.Start - need }, s[r].Was);
                        s[n] = (other with { End = other.End - need }, s[n].Was);
                    }
                    else
                    {
                        s[r] = (shot with { End = shot.End + need }, s[r].Was);
                        s[n] = (other with { Start = other.Start + need }, s[n].Was);
                    }
                    moved = true;
                    break;
                }
            }
            if (moved) continue;

            // A short winner right before a final finish absorbs it.
            if (shot.Kind == Kind.Winner && r == s.Count - 2 && s[^1].Shot.Kind == Kind.Finish)
            {
                Join(r, shot with { End = s[^1].Shot.End });
                continue;
            }
            // The Front shot absorbs a wide shot lying between a duel or push and itself, when the
            // combined span stays within twice the original front length.
            if (Wide(shot.Kind) && r > 0 && r + 1 < s.Count && s[r - 1].Shot.Kind is Kind.Duel or Kind.Push &&
                s[r + 1].Shot.Kind == Kind.Front && s[r + 1].Shot.End - shot.Start <= 2 * front)
            {
                Join(r, s[r + 1].Shot with { Start = shot.Start });
            }
            else if (shot.Kind == Kind.Finish && r > 0 && s[r - 1].Shot.Kind == Kind.Front)
            {
                // When a short finish found no time, the front before it turns into a subject-less
                // Leaders shot and joins a matching shot before it. The finish is retried on the
                // next pass.
                s[r - 1] = (s[r - 1].Shot with { Kind = Kind.Leaders, Subjects = Array.Empty<int>() }, s[r - 1].Was);
                if (r > 1 && s[r - 2].Shot.Kind == Kind.Leaders && s[r - 2].Shot.Subjects.Length == 0)
                    Join(r - 2, s[r - 2].Shot with { End = s[r - 1].Shot.End });
            }
            else
            {
                // Merge with the neighbour whose loss costs least, keeping the weightier shot.
                var partner = -1;
                var keep = -1;
                var cost = double.MaxValue;
                // A 2-second Bend between a 10-second Pack and an 8-second angled Duel keeps the
                // Pack at price 3×2, halved to 3. Against the Duel, the Bend outweighs it at price
                // 2×8, halved to 8, so the Pack merge wins. On equal prices the earlier neighbour
                // wins.
                foreach (var n in new[] { r - 1, r + 1 })
                {
                    if (n < 0 || n >= s.Count) continue;
                    var other = s[n].Shot;
                    var kept = Weight(shot.Kind) != Weight(other.Kind)
                        ? Weight(shot.Kind) > Weight(other.Kind) ? r : n
                        : Len(r) > Len(n) ? r : n;
                    var lost = kept == r ? n : r;
                    var price = Weight(s[lost].Shot.Kind) * Len(lost) * (Family(shot) == Family(other) ? 0.5 : 1);
                    if (price < cost)
                    {
                        cost = price;
                        keep = kept;
                        partner = n;
                    }
                }
                var at = Math.Min(r, partner);
                var merged = s[keep].Shot;
                // A Front shot that would span more than twice the original front length becomes a
                // subject-less Leaders shot instead.
                if (merged.Kind == Kind.Front && s[at + 1].Shot.End - s[at].Shot.Start > 2 * front)
                    merged = new Shot(0, 0, Kind.Leaders, Array.Empty<int>(), null, null, null, null);
                Join(at, merged with { Start = s[at].Shot.Start, End = s[at + 1].Shot.End });
                // Unlike Rejoin, this ignores yaw, so shots of the same kind and subjects merge at
                // any angle.
                for (var k = s.Count - 1; k > 0; k--)
                    if (s[k].Shot.Kind == s[k - 1].Shot.Kind && s[k].Shot.Subjects.SequenceEqual(s[k - 1].Shot.Subjects))
                        Join(k - 1, s[k - 1].Shot with { End = s[k].Shot.End });
            }
        }

        // The result points back at plan, so AtSpeed on it delegates there; it keeps the finish
        // line and the pick.
        var thinned = new RaceDirector(FinishLine) { Speed = speed, _plan = plan, Yours = Yours };
        thinned._shots.AddRange(s.Select(x => x.Shot));
        return thinned;
    }

    public static IEnumerable<RaceEvent> WinnersMoves(RaceResult race)
    {
        // No placings means there is no winner and no moves.
        if (race.Placings.Length == 0) yield break;
        var winner = race.Placings[0];
        foreach (var e in race.Events)
        {
            if (e.Racer != winner || e.Kind is not (RaceEventKind.Move or RaceEventKind.Charge or RaceEventKind.Ability))
                continue;
            // Reads the winner's state from the frame whose index is the event tick, clamped to
            // the recorded frames. Moves made while stumbling or off a Run segment are skipped.
            var at = race.Frames[Math.Clamp(e.Tick, 0, race.Frames.Count - 1)].Racers[winner];
            if (at.Action != RacerAction.Stumble &&
                race.Course.Segments[Math.Clamp((int)at.Segment, 0, race.Course.Segments.Length - 1)].Kind == SegmentKind.Run)
                yield return e;
        }
    }

    public static bool IsSpurt(RaceEvent e) => RaceEventReading.IsLastSpurt(e);

    public static IEnumerable<(double, int)> Clears(RaceResult race)
    {
        foreach (var e in race.Events)
        {
            // Counts obstacle events that have a racer and were cleared rather than run into. The
            // racer must be ranked at most 1 and not stumbling at that frame.
            if (e.Kind != RaceEventKind.Obstacle || e.Racer < 0 || RaceEventReading.RanInto(e)) continue;
            var at = race.Frames[Math.Clamp(e.Tick, 0, race.Frames.Count - 1)].Racers[e.Racer];
            if (at.Rank <= 1 && at.Action != RacerAction.Stumble)
                yield return (e.Tick / 20.0, e.Racer);
        }
    }

    public static IEnumerable<double> Turns(RaceResult race)
    {
        double tps = 20;
        var changes = new List<int>();
        // Records the index of each frame whose weather differs from the frame before.
        for (var i = 1; i < race.Frames.Count; i++)
            if (race.Frames[i].Weather != race.Frames[i - 1].Weather)
                changes.Add(i);
        for (var n = 0; n < changes.Count; n++)
        {
            var at = changes[n];
            var before = race.Frames[at - 1].Weather;
            var after = race.Frames[at].Weather;
            // With changes at frames 100 and 300 of 1000, the first has 10 s after it. The second
            // has 10 s before and 35 s after, so both qualify if vivid. The first change counts as
            // unbounded since.
            var since = n > 0 ? (at - changes[n - 1]) / tps : double.MaxValue;
            var until = ((n + 1 < changes.Count ? changes[n + 1] : race.Frames.Count) - at) / tps;
            if ((Vivid(before) || Vivid(after)) && since >= 8 && until >= 8)
                yield return race.Frames[at].Tick / tps;
        }
    }

    /// <summary>
    /// Uses pitch 12 and no body scales.
    /// </summary>
    public static bool Covered(Frame f, int i, float yaw, float pitch = 12f) =>
        Covered(f, i, yaw, pitch, null);

    public static bool Covered(Frame f, int i, float yaw, float pitch, IReadOnlyList<double>? body)
    {
        var subject = f.Racers[i];
        var rad = yaw * Math.PI / 180;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        // The blocking zone's depth shrinks as the camera tilts down. At pitch 24 it is tan
        // 12°/tan 24°, about 0.48 of FaceDepth, and pitch is floored at 1 degree.
        var depth = pitch == 12
            ? FaceDepth
            : FaceDepth * Math.Tan(12 * Math.PI / 180) / Math.Tan(Math.Max(1f, pitch) * Math.PI / 180);
        // Past FaceOn yaw, the zone reaches FaceAcross on each side; nearer head-on it reaches 1.4
        // behind and FaceAhead ahead.
        var behind = yaw > FaceOn ? FaceAcross : 1.4;
        var ahead = yaw > FaceOn ? FaceAcross : FaceAhead;
        for (var h = 0; h < f.Racers.Length; h++)
        {
            var other = f.Racers[h];
            // Only racers on the same OnAlt as the subject can block.
            if (h == i || other.OnAlt != subject.OnAlt) continue;
            var along = other.Pos.ToDouble() - subject.Pos.ToDouble();
            var across = (other.Lane.ToDouble() - subject.Lane.ToDouble()) * LaneDepth;
            // Rotates the offset by yaw: toward runs along the camera's line, and side runs across
            // it.
            var side = along * cos - across * sin;
            var toward = along * sin + across * cos;
            if (body == null)
            {
                if (toward > -0.1 && toward < depth && side > -behind && side < ahead)
                    return true;
            }
            else
            {
                // With body scales, the zone's centre shifts with the subject's scale and its
                // width grows with the blocker's. Its reach grows as the blocker's scale exceeds
                // FaceHigh times the subject's.
                var centre = (ahead - behind) / 2 * body[i];
                var half = (ahead + behind) / 2 * body[h];
                var reach = depth * (body[h] - FaceHigh * body[i]) / 0.28;
                if (toward > -0.1 && toward < reach && side > centre - half && side < centre + half)
                    return true;
            }
        }
        return false;
    }

    public static Shot? Spotlight(Shot shot, Frame f, IReadOnlyList<double> body)
    {
        // Expects at least one subject. It tries the shot's own angle, then SpotTurned, and
        // returns null when both are blocked.
        var racer = shot.Subjects[0];
        var look = LookOf(shot);
        if (!Covered(f, racer, look.Yaw, look.Pitch, body))
            return shot;
        if (!Covered(f, racer, SpotTurned, look.Pitch, body))
            return shot with { Yaw = SpotTurned };
        return null;
    }
}
