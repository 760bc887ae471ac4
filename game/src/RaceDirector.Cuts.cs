/*
 * Scheduling logic that, at a time t, decides whether to cut the running shot to a mine, moment,
 * wall, fliers, swimmers, sweep or extra shot, and commits the choice through CutTo. Most Try
 * methods first move a cursor (nextMine, next, nextWall, nextFlight, nextSweep, nextExtra) past
 * stale entries, then check the candidate window by sampling frames every 0.25 seconds. Only when
 * every check passes do they advance the cursor and cut. The methods share the current shot's
 * fields (start, hold, kind, subjects and framing) and the cooldown times lastPush and lastDuel:
 * pushes need 20 seconds since the last push, other moments 12 since the last duel. Three small
 * classes below capture state for per-racer predicates.
 */
using System;
using System.Linq;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public sealed partial class RaceDirector
{
    private sealed partial class Composer
    {
        /// <summary>
        /// Closes the running shot as [start, t) and makes the arguments the new current shot. A
        /// zero-length shot (t == start) is dropped but still replaced. between and swept describe
        /// the outgoing kind, so they must be set before the tuple assignment overwrites kind.
        /// </summary>
        internal void CutTo(double t, Kind k, int[] s, double h,
            float? yaw = null, float? lens = null, float? pitch = null,
            double? at = null)
        {
            if (t > start)
                d._shots.Add(new Shot(start, t, kind, subjects, turned,
                    lensed, pitched, stood));
            if (ShowsYours()) ownEnd = t;
            between = kind is Kind.Duel or Kind.Push or Kind.Chasers or Kind.Sky;
            swept = kind == Kind.Bend;
            (start, hold, subjects, kind, turned, lensed, pitched, stood) =
                (t, h, s, k, yaw, lens, pitch, at);
        }

        /// <summary>
        /// Duels are turned down at once when side is set, when less than 12 seconds have passed
        /// since lastDuel, or when the mine window is busy. A refused duel is still consumed, while
        /// a refused push leaves nextMine unchanged for a later try.
        /// </summary>
        internal bool TryMine(double t, bool side)
        {
            var (mt, k, ms, mh) = mine[nextMine];
            if (k == Kind.Duel)
            {
                if (side || mt - lastDuel < 12
                    || !MineClear(t, mh, nextMine))
                {
                    nextMine++;
                    return false;
                }
                var (_, yaw, lens, pitch) = DuelLook(ms, t, mh, false);
                nextMine++;
                lastDuel = mt;
                CutTo(t, Kind.Duel, ms, mh, yaw, lens, pitch);
                return true;
            }

            // The hold must reach 1.4 seconds past the mine time. Following pushes that start
            // within 2 seconds of the hold's end are merged. Example: t=10, mh=3, mt=10.5 gives
            // h=3; a push at 14 (13 < 15) gives more=5.4, so h becomes 5.4.
            var h = Math.Max(mh, mt + 1.4 - t);
            var n = nextMine;
            while (n + 1 < mine.Count && mine[n + 1].Item2 == Kind.Push
                && mine[n + 1].Item1 - 1 < t + h + 2)
            {
                var more = mine[n + 1].Item1 + 1.4 - t;
                // A merged push may not stretch the hold beyond 6 seconds, past runEnd minus 2, or
                // over the finish.
                if (more > 6 || t + more + 2 > runEnd
                    || !BeforeFinish(t, more)) break;
                n++;
                h = Math.Max(h, more);
            }
            side |= SweepMeets(t, t + h);
            var (ok, pushYaw, pushPitch, held) = PushLook(yours, t, h, false, side,
                3, true, false);
            // PushLook may shorten the hold, so the current mine must still fall inside the held
            // span.
            if (!ok || mt > t + held || !BeforeFinish(t, held)) return false;
            // Consumes the current mine plus every merged push that starts inside the held span.
            // Merged pushes starting later stay queued.
            var first = nextMine + 1;
            while (first <= n && mine[first].Item1 <= t + held) first++;
            nextMine = first;
            lastPush = mt;
            CutTo(t, Kind.Push, new[] { yours }, held, pushYaw, pitch: pushPitch);
            return true;
        }

        internal bool TryYours(double t, Kind home)
        {
            // Recovers the viewer's own racer only when the current home kind would lose sight of
            // them, always with a fixed 6-second hold.
            if (yours < 0 || !LosesYours(t, home)) return false;
            var (ok, yaw, lens, pitch) = YoursLook(t, 6,
                SweepMeets(t, t + 6), true);
            if (!ok) return false;
            CutTo(t, Kind.Yours, new[] { yours }, 6, yaw, lens, pitch);
            return true;
        }

        internal bool TryMoment(double t, bool side)
        {
            var (mt, _, k, ms, mh) = moments[next];
            // Only pushes get framing from PushLook; any other kind keeps its own hold with no yaw.
            // Duels are reframed just below.
            var (ok, yaw, _, held) = k != Kind.Push
                ? (true, (float?)null, (float?)null, mh)
                : PushLook(ms[0], t, mh, false, side, 2, false, false);
            // A duel keeps the moment's own hold mh. DuelLook only supplies the angle and may
            // reject the shot.
            float? lens2 = null, pitch = null;
            if (k == Kind.Duel)
                (ok, yaw, lens2, pitch) = DuelLook(ms, t, mh, side);
            if (!ok) return false;
            next++;
            // Any non-push moment, not only a duel, resets the 12-second duel cooldown.
            if (k == Kind.Push) lastPush = mt; else lastDuel = mt;
            CutTo(t, k, ms, held, yaw, lens2, pitch);
            return true;
        }

        internal void CutToWall(double t)
        {
            // Consumes the wall before cutting, so the same wall cannot trigger twice.
            nextWall++;
            CutTo(t, Kind.Wall, Array.Empty<int>(), 5);
        }

        internal bool WallDue(double t)
        {
            // Walls that ended more than 4 seconds ago are skipped for good.
            while (nextWall < walls.Count && walls[nextWall] + 4 < t)
                nextWall++;
            // A wall becomes due half a second early and needs a clear 5-second span, matching the
            // hold CutToWall uses.
            return nextWall < walls.Count && walls[nextWall] - 0.5 <= t
                && AllFree(t, 5) && BeforeFinish(t, 5) && MineClear(t, 5)
                && (yours < 0 || !LosesYours(t, Kind.Wall));
        }

        /// <summary>The racer in front all the way from <paramref name="from"/> to
        /// <paramref name="to"/>, with a lead: that's him, with the pack
        /// running as one behind. -1 when no one is, or there's no
        /// pack to be leader of.</summary>
        internal int LeaderOver(double from, double to)
        {
            int leader = -1;
            // Samples every 0.25 seconds, both ends included. When from is greater than to,
            // nothing is sampled and -1 is returned. The nearest racer Together with the leader
            // must be at least 10 behind; a leader with no such racer also yields -1.
            for (var u = from; u <= to; u += 0.25)
            {
                var f = FrameAt(u);
                var running = RaceDirector.Order(f)
                    .Where(i => f.Racers[i].Action != RacerAction.Eat)
                    .ToList();
                if (running.Count < 2
                    || leader >= 0 && running[0] != leader) return -1;
                leader = running[0];
                var next = running.Skip(1)
                    .FirstOrDefault(i => Together(f, race.Course,
                        leader, i), -1);
                if (next >= 0 && f.Racers[leader].Pos.ToDouble()
                    - f.Racers[next].Pos.ToDouble() >= 10) continue;
                return -1;
            }
            return leader;
        }

        /// <summary>The front runner at <paramref name="t"/> when the ground
        /// under him is <paramref name="on"/>; -1 otherwise.</summary>
        internal int FrontOn(double t, SegmentKind on)
        {
            var f = FrameAt(t);
            var front = RaceDirector.Order(f)
                .FirstOrDefault(i => f.Racers[i].Action != RacerAction.Eat, -1);
            if (front < 0) return -1;
            var who = f.Racers[front];
            // The segment index is clamped so an out-of-range racer segment still reads the first
            // or last segment.
            var sg = segs[Math.Clamp((int)who.Segment, 0, segs.Length - 1)];
            return RaceDirector.Fork(sg, who.OnAlt) == on ? front : -1;
        }

        internal bool TryFliers(double t, Kind k, int[] was, double left)
        {
            if (!fliers || left < 4) return false;
            while (nextFlight < flights.Count
                && flights[nextFlight] + 4 < t) nextFlight++;
            if (nextFlight >= flights.Count
                || flights[nextFlight] - 0.5 > t) return false;
            // Short remainders (under 8 seconds) are used whole; longer ones start as a 5-second
            // shot that may grow below.
            var t0 = left < 8 ? left : 5;
            var end = t + t0;
            // The first moment that is neither past nor in cooldown decides the end. If it starts
            // within 4 seconds of t, the fliers shot is refused. Otherwise the shot runs until 1
            // second before it.
            for (var j = next; j < moments.Count
                && moments[j].Item1 - 1 < t + t0 + 3 + 1; j++)
            {
                if (moments[j].Item1 + 0.5 < t) continue;
                if (moments[j].Item3 == Kind.Push
                    ? moments[j].Item1 - lastPush < 20
                    : moments[j].Item1 - lastDuel < 12) continue;
                if (moments[j].Item1 - 1 < t + 3 + 1)
                    return false;
                end = Math.Max(end, moments[j].Item1 - 1);
                break;
            }
            // A leftover tail of under 3 seconds is folded in. Example: t=100, left=10, next
            // moment at 108 gives end=107; the tail is 3, so end stays 107.
            if (t + left - end < 3) end = t + left;
            if (!AllFree(t, end - t) || !BeforeFinish(t, end - t) || !MineClear(t, end - t)
                || yours >= 0 && LosesYours(t, Kind.Fliers)) return false;
            // Throughout the span the front runner must stay on a flying segment, and a pack
            // framing must not split across both paths.
            for (var u = t; u <= end - 1; u += 0.25)
            {
                if (FrontOn(u, SegmentKind.Fly) < 0) return false;
                var f = FrameAt(u);
                var running = RaceDirector.Order(f)
                    .Where(i => f.Racers[i].Action != RacerAction.Eat)
                    .ToList();
                if (BothPaths(Framed(new(u, u, Kind.Pack, Array.Empty<int>()),
                    running, f, race.Course), f))
                    return false;
            }
            // Tries a shot with no subject before one on the front flier, taking the first that is
            // hidden for at most 0.25 seconds.
            foreach (var body in new[] { Array.Empty<int>(),
                new[] { FrontOn(t, SegmentKind.Fly) } })
            {
                if (FramedHidden(race, new(t, end, Kind.Fliers, body))
                    > 0.25) continue;
                nextFlight++;
                // Records the interrupted kind and subjects, and when the home hold would have
                // ended, for TurnedFrom and later resumption.
                flewFor = (k, was, t + left);
                CutTo(t, Kind.Fliers, body, end - t);
                return true;
            }
            return false;
        }

        internal void CutToProfile(double t)
        {
            var h = HomeHold(Kind.Profile);
            if (!TryFliers(t, Kind.Profile, Array.Empty<int>(), h))
                CutTo(t, Kind.Profile, Array.Empty<int>(), h);
        }

        internal Kind TurnedFrom()
        {
            // Gives the kind the camera came from: for swimmers and fliers, the kind they
            // interrupted; for an extra, the kind it interrupted, but only while its shot still
            // starts at extraAt.
            if (kind == Kind.Swimmers) return swamFor;
            if (kind == Kind.Fliers) return flewFor.Item1;
            return start == extraAt && extraFor is { } x ? x.Item1 : kind;
        }

        internal bool TrySwimmers(double t, Kind k, double h)
        {
            if (!swimmers || h < 4) return false;
            var rusher = FrontOn(t, SegmentKind.Swim);
            if (rusher < 0) return false;
            var there = Math.Clamp((int)FrameAt(t).Racers[rusher].Segment,
                0, segs.Length - 1);
            // Each swim segment is shown at most once, and the span must hold no moment and leave
            // 4 seconds before runEnd.
            if (swum.Contains(there) || MomentMeets(t, h)
                || runEnd - t < h + 4) return false;
            int total = 0, mine = 0;
            bool alone = true;
            for (var u = t; u <= t + h; u += 0.25)
            {
                if (FrontOn(u, SegmentKind.Swim) < 0) return false;
                var f = FrameAt(u);
                var running = RaceDirector.Order(f)
                    .Where(i => f.Racers[i].Action != RacerAction.Eat)
                    .ToList();
                var took = Framed(new(u, u, Kind.Swimmers, Array.Empty<int>()),
                    running, f, race.Course, yours);
                // A sample fails if a framed racer's dive starts within half a second or is under
                // way.
                if (took.Any(i => dives.Any(d => d.Item1 == i
                    && d.Item2 <= u + 0.5 && u < d.Item3)))
                    return false;
                alone &= took.Count == 1 && took[0] == rusher;
                // Counts samples where the outgoing kind k would have framed the viewer's racer
                // but the swimmers framing would not. More than a quarter of samples fails: with
                // h=4 there are 17 samples, so 5 or more fail.
                if (yours >= 0 && k != Kind.Overview
                    && !took.Contains(yours)
                    && Framed(new(u, u, k, Array.Empty<int>()), running,
                        f, race.Course, yours).Contains(yours)) mine++;
                total++;
            }
            if (mine > 0.25 * total) return false;
            // The shot centers on the leader only if every sample framed him alone.
            var go = alone ? new[] { rusher } : Array.Empty<int>();
            foreach (var arm in new float?[]
                { null, 45f })
            {
                if (FramedHidden(race, new(t, t + h, Kind.Swimmers, go, arm),
                    yours) > 0.25) continue;
                swum.Add(there);
                swamFor = k;
                CutTo(t, Kind.Swimmers, go, h, arm);
                return true;
            }
            return false;
        }

        internal bool TrySweep(double t)
        {
            // Tuples read as (start, end w, gate, stood). A sweep is stale once t is within 2.5
            // seconds of its end.
            while (nextSweep < sweeps.Count && sweeps[nextSweep].Item2 - 2.5 < t)
                nextSweep++;
            if (nextSweep >= sweeps.Count || t < sweeps[nextSweep].Item1)
                return false;
            var (s, w, gate, e) = sweeps[nextSweep];
            if (!RaceDirector.Covered(kind)) return false;
            // A current shot younger than 3 seconds (after a between kind) or 2 seconds is
            // replaced in place from its own start, but only when that start is not earlier than
            // the sweep's start.
            var left = t - start < (between ? 3 : 2);
            if (left && start < s) return false;
            var b = left ? start : t;
            var h = w - b;
            if (!BeforeFinish(b, h) || !MineClear(b, 0.5)
                || MomentMeets(b, h + 4) || runEnd - b < h + 4)
                return false;
            // Each moment off cooldown that falls before w plus 4 must start at least 2.5 seconds
            // after b and no later than gate; any other is refused.
            for (var j = next; j < moments.Count
                && moments[j].Item1 - 1 < w + 3 + 1; j++)
            {
                var gapFree = moments[j].Item3 == Kind.Push
                    ? moments[j].Item1 - lastPush >= 20
                    : moments[j].Item1 - lastDuel >= 12;
                if (gapFree && (moments[j].Item1 - 1 < b + 2.5
                    || moments[j].Item1 - 1 > gate)) return false;
            }
            nextSweep++;
            sweptOver = gate;
            // Saves the interrupted shot with its planned end time so it can be resumed later.
            resume = (kind, subjects, start + hold, turned, lensed, pitched);
            var go = yours >= 0 ? new[] { yours } : Array.Empty<int>();
            // The in-place rewrite adds no shot and leaves between and swept unchanged, unlike
            // CutTo.
            if (left)
                (subjects, hold, stood, pitched, lensed, turned, kind)
                    = (go, h, e, null, null, null, Kind.Bend);
            else CutTo(t, Kind.Bend, go, h, at: e);
            return true;
        }

        internal bool HoldSweep(double t)
        {
            // Returns true while the sweep window up to sweptOver is active and either the mine
            // window is busy or a due moment off cooldown would fit now. Pushes must also pass
            // PushLook.
            if (kind != Kind.Bend || t > sweptOver) return false;
            if (!MineClear(t, 0)) return true;
            for (var j = next; j < moments.Count
                && moments[j].Item1 - 1 <= sweptOver; j++)
            {
                var (mt, _, mk, ms, mh) = moments[j];
                if (mt + 0.5 < t) continue;
                if (mk == Kind.Push
                        ? mt - lastPush < 20
                        : mt - lastDuel < 12) continue;
                if (!BeforeFinish(t, mh) || !MineClear(t, mh, -1)) continue;
                if (mk != Kind.Push
                    || PushLook(ms[0], Math.Max(t, mt - 1),
                        mh, false, false, 2, false, false).Item1)
                    return true;
            }
            return false;
        }

        internal bool TryExtra(double t, bool side)
        {
            // Skips extras that are in skip, come within 4 seconds of gateOpen, or are too late.
            // Sky tolerates its own Late, walled extras 0.5 seconds, and the rest must be cut to
            // at least 0.25 seconds before their time.
            while (nextExtra < extras.Count
                && (skip.Contains(nextExtra)
                    || extras[nextExtra].T < gateOpen + 4
                    || t > extras[nextExtra].T
                        + (extras[nextExtra].Kind == Kind.Sky
                            ? extras[nextExtra].Late
                            : walled[nextExtra]
                                ? 0.5
                                : -0.25)))
                nextExtra++;
            if (nextExtra >= extras.Count) return false;
            var x = extras[nextExtra];
            // Cuts no sooner than 1 second ahead. A push is also refused in the last quarter
            // second before its time, which only a walled push can reach.
            if (t < x.T - 1
                || x.Kind == Kind.Push && t > x.T - 0.25
                    && t < x.T) return false;
            // Side cuts allow only push extras over Pack or Leaders. Other cuts need a duel or
            // rail shot, or an overview giving way to a push.
            if (side
                ? x.Kind != Kind.Push || kind is not (Kind.Pack or Kind.Leaders)
                : kind is not (Kind.Duel or Kind.Rail)
                    && (kind != Kind.Overview || x.Kind != Kind.Push))
                return false;
            if (t - start < (side ? 4 : between ? 3 : 2))
                return false;
            double hold = x.Kind == Kind.Sky ? 4 : ClearHold;
            double room = side ? 4 : 6;
            // An inset push fits before the next MomentMeets span but not after its 4-second margin; clear
            // then runs to 4.5 seconds after that span ends.
            var inset = !side && x.Kind == Kind.Push && !MomentMeets(t, hold)
                && MomentMeets(t, hold + 4);
            if ((side ? !AllFree(t, hold + 3) : MomentMeets(t, hold + 4) && !inset)
                || runEnd - t < hold + 3 + 4 || !BeforeFinish(t, hold)
                || !MineClear(t, hold + 1))
                return false;
            var clear = t + hold + room + 0.5;
            if (inset)
            {
                clear = t + hold;
                while (!MomentFree(clear)) clear += 0.25;
                clear += 4.5;
            }
            for (var j = next; j < moments.Count
                && moments[j].Item1 - 1 < clear; j++)
            {
                if (moments[j].Item1 + 0.5 >= t
                    && (moments[j].Item3 == Kind.Push
                        ? moments[j].Item1 - lastPush >= 20
                        : moments[j].Item1 - lastDuel >= 12)) return false;
            }
            if (nextSweep < sweeps.Count
                && sweeps[nextSweep].Item1 < t + hold + 3 + 1
                && sweeps[nextSweep].Item2 - 2.5 >= t) return false;
            if (side && (walls.Skip(nextWall)
                    .Any(w => w - 0.5 < t + hold + room && w + 4 >= t)
                || fliers && flights.Skip(nextFlight)
                    .Any(f => f - 0.5 < t + hold + room && f + 4 >= t)))
                return false;
            // The gap between the outgoing shot's planned end and the extra's end. Example:
            // start=10, hold=6, t=13, extra hold 2.5 gives late=0.5, so the hold widens to 3 and
            // lands on 16.
            var late = start + this.hold - (t + hold);
            var least = x.Kind == Kind.Sky ? 3d : 2d;
            var canWidth = !inset && late < 3
                && Math.Abs(late) <= 1.5 && hold + late >= least;
            if (canWidth) hold += late;
            else if (!inset && late > 0 && late < 3) return false;
            float? yaw = null, pitch = null;
            if (x.Kind == Kind.Push)
            {
                var (ok, pushYaw, pushPitch, hold2) = PushLook(x.Subjects[0], t, hold,
                    false, side,
                    canWidth ? hold : least, false, true);
                if (!ok) return false;
                (yaw, pitch) = (pushYaw, pushPitch);
                hold = hold2;
            }
            // Keeps the interrupted shot and its planned end. TurnedFrom reads this through
            // extraAt.
            extraFor = (kind, subjects, start + this.hold,
                turned, this.lensed, pitched);
            d._extras.Add((nextExtra, t));
            nextExtra++;
            extraAt = t;
            CutTo(t, x.Kind, x.Subjects, hold, yaw, pitch: pitch);
            return true;
        }
    }

    private sealed class PropCheck
    {
        public Composer owner;
        public Extra x;
        /// <summary>
        /// True when props cover the push subject for more than PropMost seconds between 1 second
        /// before and 0.4 seconds after the extra's time at this yaw.
        /// </summary>
        public bool Blocks(float yaw)
            => PropSeconds(owner.race, owner.obstacles, x.Subjects[0], x.T - 1,
                x.T + 0.4, yaw, PitchOf(Kind.Push, yaw)) > PropMost;
    }

    private sealed class LeadCheck
    {
        public double from;
        public int[] lead;
        public Composer owner;
        /// <summary>
        /// The first lead entry (k == 0) always stays. Others must be no more than 15 ahead-gap
        /// behind lead[0] at every 0.25-second sample from `from`. The final sample may lie up to
        /// 0.25 seconds past finishCut.
        /// </summary>
        public bool Stays(int i, int k)
            => k == 0 || Enumerable.Range(0, (int)Math.Ceiling(
                (owner.finishCut - from) / 0.25) + 1)
                .All(j => owner.FrameAt(from + j * 0.25).Racers[lead[0]].Pos.ToDouble()
                    - owner.FrameAt(from + j * 0.25).Racers[i].Pos.ToDouble()
                    <= 15);
    }

    private sealed class NearCheck
    {
        public int racer;
        public TorsaTec.Sim.Frame f;
        public TorsaTec.Sim.RacerFrame me;
        public double Gap(int i)
            => Math.Abs(f.Racers[i].Pos.ToDouble()
                - me.Pos.ToDouble());
        /// <summary>
        /// Near means another racer on the same path within 12 in either direction.
        /// </summary>
        public bool Near(int i)
            => i != racer
                && f.Racers[i].OnAlt == me.OnAlt
                && Gap(i) <= 12;
    }
}
