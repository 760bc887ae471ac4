using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// The play-by-play for a race. `Make` walks a finished race and hands back
/// the calls to play over it. Each call is fitted into a slot where it overlaps
/// no other line, and replies, the run-in and talk between calls are placed
/// around them. `Opening` is the intro said before the off.
///
/// Who follows whom at the microphone: a handoff between two voices is
/// quicker than one voice pausing between its own lines.
public static class AnnouncerPlan
{
    public const double Handoff = 0.12;
    public const double SameVoice = 0.25;

    private const double SameRacer = 5.0;
    private const int BigCall = 70;   /// a call this high is placed whatever else is said about its racers
    public const double Nose = 0.10;     /// a photo finish: too close to call without a photo
    public const double Neck = 0.30;
    public const double RunSeconds = 10.0;   /// the run-in before the line
    public const double RunQuiet = 1.5;
    private const double LevelGap = 1.5;     /// metres at the front that call it "level"
    private const double ClosingRate = 1.5;  /// m/s the gap has to be shrinking by
    private const double EitherBefore = 2.3; /// how long before the line the result-in-doubt call goes
    public const double OpeningAt = 0.5;
    private const double PaceFast = 50.0;
    private const double PaceSlow = 18.0;

    private static readonly int[] None = [];

    public static double Gap(string last, string next) =>
        last == next ? SameVoice : Handoff;

    public static IReadOnlyList<AnnouncerCall> Make(
        RaceResult race, AnnouncerBank bank, int yours, ulong seed)
    {
        // Both halves of the 64-bit seed feed the 32-bit seed, so seeds that differ only in their
        // high bits still give different plans. The constant differs from the one in `Opening`, so
        // the intro and the race draw different sequences from the same seed.
        var rng = new Random(unchecked((int)(seed ^ (seed >> 32))) ^ 0x5EED);
        var used = new Dictionary<string, int>();
        var cands = new List<Candidate>();
        int tps = 20;
        double winT = race.WinnerTime.ToDouble();
        int winner = race.Placings[0];
        int field = race.Racers.Length;
        var frames = race.Frames;
        // The strongest racer on paper, with ties going to the lower index. With a field of one
        // there is no pick (-1), and nothing about a pick is said.
        int pick = field > 1 ? Enumerable.Range(0, field).OrderByDescending(i => OnPaper(race, i)).ThenBy(i => i).First() : -1;
        double quietFrom = 0, quietTo = 0, runFrom = 0, pickAt = -1;
        var placed = new List<AnnouncerCall>();
        var replies = new Dictionary<AnnouncerCall, Reply>();
        var talked = new HashSet<string>();

        Candidate Add(double at, int priority, string call, string why, int[] racers,
                 double pre = 0, double fresh = 2, string move = null, string signature = null,
                 Reply then = null, string fallback = null)
        {
            // The viewer's racer lifts a call by 15. For example, a charge at 62 becomes 77, which
            // reaches `BigCall` (70) and is then placed even next to other lines about the same
            // racers.
            if (yours >= 0 && racers.Contains(yours)) priority += 15;
            var c = new Candidate { At = at, Pre = pre, Fresh = fresh, Priority = priority, Call = call,
                Why = why, Racers = racers, Move = move, Signature = signature, Then = then,
                Fallback = fallback };
            cands.Add(c);
            return c;
        }
        /// A call about the run-in, kept below the calls that must be placed.
        void AddRunIn(double at, int priority, string call, string why, int[] racers,
                      double pre = 0.2, double fresh = 1)
        {
            var c = Add(at, priority, call, why, racers, pre, fresh);
            // The cap keeps every run-in call below the finish call (100). Even `either`, which
            // asks for 96, ends at 95, so the finish is always placed before it.
            c.Priority = Math.Min(c.Priority, 95);
        }
        int Rank(int racer, int tick) => racer >= 0 && racer < field
            ? frames[Math.Clamp(tick, 0, frames.Count - 1)].Racers[racer].Rank : 99;
        bool FinalStretch(double t) => t > winT - 8;
        /// How the winner won: from well back at halfway, from behind in the
        /// run-in, or in front all the way through it.
        string WinChat()
        {
            // Ranks are 0-based. In a field of 12 the winner counts as a closer if it was seventh
            // or worse at half its finishing time. In fields of 8 or fewer it must have been fifth
            // or worse.
            if (Rank(winner, (int)(winT * 0.5 * tps)) >= Math.Max(4, field / 2)) return "win-chat-closer";
            // The winner's rank is sampled every half second over the run-in. A single sample out
            // of the lead means it came from behind.
            for (double s = Math.Max(winT - RunSeconds, 0); s < winT; s += 0.5)
                if (Rank(winner, (int)(s * tps)) != 0) return "win-chat";
            return "win-chat-front";
        }
        // Because ranks start at 0, `InFirst(2, ...)` means the first three. The viewer's racer
        // always passes.
        bool InFirst(int n, ref Ev e) => e.Rank <= n || e.Racer == yours;
        /// A real move in the middle of the race, where quiet would otherwise be.
        bool Judgeable(Candidate c) =>
            c.At >= quietFrom && c.At <= quietTo
                && c.Call is "lead" or "lead-late" or "charge" or "big-move" or "into-second" or "into-third" or "clear";
        // A new span [s, e] fits only if it ends a voice gap before every placed line or starts a
        // voice gap after it. The gap depends on which voice speaks first.
        bool Fits(double s, double e, string who) =>
            placed.All(p => e + Gap(who, p.Who) <= p.Start || s >= p.End + Gap(p.Who, who));
        /// `either` goes just before the call of the finish, whatever time it
        /// asked for; every other call as soon as it fits in its own window.
        bool Place(Candidate c)
        {
            string call = c.Call;
            var said = Say(bank, race, call, c.Racers, c.Move, c.Signature, rng, used);
            if (said is null && c.Fallback is not null)
            {
                call = c.Fallback;
                said = Say(bank, race, call, c.Racers, c.Move, c.Signature, rng, used);
            }
            if (said is null) return false;
            /// In the last few seconds the comments that remain are the things
            /// a viewer hears at the finish. A calm call loses to them.
            if (FinalStretch(c.At) && c.At <= winT && bank.Script.Calls[call].Tier == "calm") return false;
            string who = bank.Script.Who(call);

            /// `either` flows into the call of the finish, so it is placed just
            /// ahead of it.
            var follow = call == "either"
                ? placed.FirstOrDefault(p => p.Why == "the finish") : null;
            // `either` only exists in front of the finish call. Candidates are tried by priority,
            // and the finish (100) always goes before `either` (at most 95), so the finish is
            // already placed when `either` is tried.
            if (call == "either" && follow is null) return false;
            // The window is 0.6 s wide and ends where `either` would finish exactly one voice gap
            // before the finish call.
            double first = follow is not null
                ? follow.Start - Gap(who, follow.Who) - said.Seconds - 0.6
                : Math.Max(0, c.At - c.Pre);
            double last = follow is not null
                ? follow.Start - Gap(who, follow.Who) - said.Seconds
                : c.At + c.Fresh;
            // This loop runs only for `either` and scans from the latest start backwards, so the
            // line sits as close to the finish as it can.
            for (double s = last; follow is not null && s >= first; s -= 0.05)
                if (Fits(s, s + said.Seconds, who))
                {
                    placed.Add(new AnnouncerCall(s, said.Seconds, c.Priority, call, said.Line, who,
                        bank.Script.Calls[call].Tier, said.Clips, c.Why, c.Racers));
                    return true;
                }
            // This loop runs only for every other call, starting from the earliest allowed start
            // and stepping 0.05 s.
            for (double s = first; follow is null && s <= last; s += 0.05)
                if (Fits(s, s + said.Seconds, who))
                {
                    var call2 = new AnnouncerCall(s, said.Seconds, c.Priority, call, said.Line, who,
                        bank.Script.Calls[call].Tier, said.Clips, c.Why, c.Racers, c.Move, c.Signature);
                    placed.Add(call2);
                    /// A reply that matters is said straight after; the rest
                    /// wait until every call is down.
                    if (c.Then is { Priority: >= BigCall }) ReplyTo(call2, c.Then);
                    else if (c.Then is not null) replies[call2] = c.Then;
                    return true;
                }
            return false;
        }
        /// Said right after `p`, within a second and a half of its end, or not
        /// at all.
        bool ReplyTo(AnnouncerCall p, Reply reply)
        {
            string call = reply.Call;
            var said = Say(bank, race, call, reply.Racers, null, null, rng, used);
            if (said is null && reply.Fallback is not null)
            {
                call = reply.Fallback;
                said = Say(bank, race, call, reply.Racers, null, null, rng, used);
            }
            if (said is null) return false;
            string who = bank.Script.Who(call);
            // The reply may start from one voice gap after `p` ends until 1.5 s after it ends. If
            // no slot in that range fits, the reply is dropped.
            for (double s = p.End + Gap(p.Who, who); s <= p.End + 1.5; s += 0.05)
                if (Fits(s, s + said.Seconds, who))
                {
                    placed.Add(new AnnouncerCall(s, said.Seconds, reply.Priority, call, said.Line, who,
                        bank.Script.Calls[call].Tier, said.Clips, "a reply to " + p.Call, reply.Racers));
                    return true;
                }
            return false;
        }

        /// Which part of the race a placed line falls in: before the run-in,
        /// in it, or early enough to leave room for talk.
        bool Overlaps(AnnouncerCall p) => p.Start < runFrom;
        bool IsRun(AnnouncerCall p) => p.Start >= runFrom && p.Start < winT;
        // Talk is only planned before `winT - RunSeconds`, so it never reaches into the run-in.
        bool Recap(AnnouncerCall p) => p.Start < winT - RunSeconds;
        /// Fits a run after the finish, at the first place from a second past
        /// the line where none of it overlaps what is already placed.
        bool PlaceAll(List<AnnouncerCall> turns)
        {
            // Tries starts in steps of `Nose` (0.1 s), from 1 s to `RunSeconds` after the winner's
            // time.
            for (double s = winT + 1; s <= winT + RunSeconds; s += Nose)
            {
                // The run's starts are relative to 0 (see `Run`), so adding `s` places the whole
                // run as one block.
                var moved = turns.Select(c => c with { Start = c.Start + s }).ToList();
                if (moved.All(c => Fits(c.Start, c.End, c.Who)))
                {
                    placed.AddRange(moved);
                    return true;
                }
            }
            return false;
        }
        /// A run of lines in its own voices, all or nothing. Null when any of it
        /// will not say, so nothing is played.
        List<AnnouncerCall> Run((string call, int[] racers)[] turns, string why, int priority)
        {
            var run = new List<AnnouncerCall>();
            foreach (var (call, racers) in turns)
            {
                var said = Say(bank, race, call, racers, null, null, rng, used);
                if (said is null) return null;
                string who = bank.Script.Who(call);
                // Times are relative. Each line starts one voice gap after the previous one ends,
                // and the run as a whole is shifted into place later.
                double start = run.Count == 0 ? 0 : run[^1].End + Gap(run[^1].Who, who);
                run.Add(new AnnouncerCall(start, said.Seconds, priority, call, said.Line, who,
                    bank.Script.Calls[call].Tier, said.Clips, why, racers));
            }
            return run;
        }
        /// The leader, the one in second, the gap between them and how much
        /// it shrank over the last second.
        (int, int, double, double) HeadAndCatcher(int tick)
        {
            var row = frames[Math.Clamp(tick, 0, frames.Count - 1)].Racers;
            int head = Array.FindIndex(row, x => x.Rank == 0);
            int catcher = Array.FindIndex(row, x => x.Rank == 1);
            // With no leader or no second, gap and closing are both 0.
            if (head < 0 || catcher < 0) return (head, catcher, 0, 0);
            double gap = row[head].Pos.ToDouble() - row[catcher].Pos.ToDouble();
            var before = frames[Math.Clamp(tick - tps, 0, frames.Count - 1)].Racers;
            double was = before[head].Pos.ToDouble() - before[catcher].Pos.ToDouble();
            // Closing is positive when the gap shrank over the last `tps` ticks, that is, one
            // second. For example, a gap of 4 m falling to 2.5 m gives 1.5.
            return (head, catcher, gap, was - gap);
        }
        /// What the viewer's racer is doing against how it likes to run: a
        /// back runner up front is early, a front runner at the back is off
        /// its game.
        string Style(int rank)
        {
            // Only reached when `yours` is at least 0, since `yourRank > 2` needs a viewer's
            // racer.
            var style = race.Racers[yours].Entry.Style;
            bool late = style is RunningStyle.LateSurger or RunningStyle.EndCloser;
            bool near = YoursCall(rank, field) == "yours-near";
            if (!late) return near ? "yours-style-front" : "yours-style-off";
            return near ? "yours-style-early" : "yours-style-late";
        }
        IEnumerable<(string, (string, int[])[])> Topics(double at, int tick)
        {
            if (pickAt >= 0 && !talked.Contains("pick-how") && at >= winT * .35 && at <= winT * .75)
            {
                int rk = Rank(pick, tick);
                // The pick's rank 0–1 is good, 2–4 is mid, and anything else is back.
                yield return ("pick-how", new[] { ("pick-how", None), (rk <= 1 ? "pick-good" : rk <= 4 ? "pick-mid" : "pick-back", None) });
            }
            var wNow = frames[Math.Clamp(tick, 0, frames.Count - 1)].Weather;
            /// The weather is talked about only when it tells on someone in
            /// the first six.
            if (wNow != Weather.Clear && !talked.Contains("weather") &&
                Dispute(tick).Any(i => Feels(race.Racers[i].Species.Types, wNow)))
                yield return ("weather", new[] { ("weather-ask", None), ("weather-talk-" + wNow.ToString().ToLowerInvariant(), None) });
            if (!talked.Contains("pace") && at >= winT * 0.25)
            {
                string pace = Pace(tick);
                if (pace is not null)
                {
                    // Topics are offered in order and the first run that fits wins, so the
                    // three-line pace run is tried before the two-line one.
                    yield return ("pace", new[] { ("pace-ask", None), ("pace-" + pace, None), ("talk-back", None) });
                    /// Without the talk-back, if there is no room for all three.
                    yield return ("pace", new[] { ("pace-ask", None), ("pace-" + pace, None) });
                }
            }
            if (!talked.Contains("course") && at < winT * .5)
                yield return ("course", new[] { ("course-ask", None), ("course-" + race.Course.DistanceClass.ToString().ToLowerInvariant(), None) });
        }
        IEnumerable<int> Dispute(int tick) => Enumerable.Range(0, field).Where(i => Rank(i, tick) < 6);
        /// How spread out the first six are: strung out is a fast pace,
        /// bunched a slow one.
        string Pace(int tick)
        {
            var ranked = frames[Math.Clamp(tick, 0, frames.Count - 1)].Racers
                .OrderBy(x => x.Rank).Select(x => x.Pos.ToDouble()).ToArray();
            // Fewer than six racers means no spread can be measured and there is no pace talk.
            if (ranked.Length < 6) return null;
            double spread = ranked[0] - ranked[5];
            // The spread is measured from the leader to sixth. Over 50 m is fast, under 18 m is
            // slow, and anything between says nothing.
            return spread > PaceFast ? "fast"
                 : spread < PaceSlow ? "slow"
                 : null;
        }

        Add(0.2, 95, "off", "the off", [], 0, 1);
        double last = -99;
        var cooled = new Dictionary<int, double>();
        var fired = new List<double>();
        foreach (var f in race.Events)
        {
            var who = f.Line?.Key ?? "";
            double t = (double)f.Tick / tps;
            // Events after the winner's time are dropped, except departures, which carry the
            // finishes of the later racers.
            if (t > winT + 0.01 && f.Kind != RaceEventKind.Finish) continue;
            int rank = Rank(f.Racer, f.Tick);
            Ev ev = new() { Racer = f.Racer, Rank = rank };
            /// The last quarter of the race.
            bool late = t > winT * 0.75;
            switch (f.Kind)
            {
                case RaceEventKind.Temperament:
                    if (!RaceEventReading.JumpedStart(f) || !InFirst(2, ref ev) || t >= 4) continue;
                    Add(t, 45, "jump", who, new[] { ev.Racer }); continue;
                case RaceEventKind.LeadChange when t > 3:
                    /// A lead is called only if it still holds a moment later
                    /// (or the line comes first), and early on not straight
                    /// after another.
                    if (Rank(ev.Racer, f.Tick + (int)((late ? 0.8 : 1.5) * tps)) != 0 && t + 1.5 <= winT) continue;
                    // A pass means the new leader was fourth or worse 8 seconds earlier. Only such
                    // a lead gets the move reply.
                    bool pass = !late && Rank(ev.Racer, f.Tick - 8 * tps) >= 3;
                    // Before the last quarter, a lead is not called within `RunSeconds` of the
                    // previous lead call, or within 30 s of a lead call for the same racer.
                    bool settle = !late && (t - last < RunSeconds || (cooled.TryGetValue(ev.Racer, out double lt) && t - lt < 30));
                    if (settle) continue;
                    last = t; cooled[ev.Racer] = t;
                    Add(t, late ? 92 : 78, late ? "lead-late" : "lead", who, new[] { ev.Racer },
                        0.5, 1.2, null, null,
                        pass ? new Reply("move-chat", [], 30) : null); continue;
                case RaceEventKind.Duel when f.Target >= 0 && (InFirst(3, ref ev) || f.Target == yours):
                    /// A hit among the first four, or on the viewer's racer,
                    /// names both racers.
                    Add(t, BigCall, "duel", who, new[] { ev.Racer, f.Target }); continue;
                case RaceEventKind.Charge when InFirst(5, ref ev):
                    Add(t, 62, "charge", who, new[] { ev.Racer }, Neck, 2, null, null,
                        /// Past halfway a charge is worth a word from the other voice.
                        t > winT * 0.5 ? new Reply("charge-chat", new[] { ev.Racer }, 32) : null); continue;
                case RaceEventKind.Ability when RaceEventReading.IsLastSpurt(f) && InFirst(5, ref ev):
                    Add(t, 62, "charge", who, new[] { ev.Racer }, Neck, 2, null, null,
                        t > winT * 0.5 ? new Reply("charge-chat", new[] { ev.Racer }, 32) : null); continue;
                case RaceEventKind.Signature when (InFirst(2, ref ev) || ev.Racer == yours) && t > 2:
                    /// The named move reads in the call; the viewer's own gets
                    /// a word back.
                    Add(t, 58, "signature", who, new[] { ev.Racer }, 0, 2, null, Arg(f, LineArgKind.Signature),
                        then: ev.Racer == yours ? new Reply("signature-chat", [], 40) : null);
                    continue;
                case RaceEventKind.Exhausted when ev.Rank == 0:
                    /// Running out of stamina at the lead is called every time;
                    /// further back only in the first three, with a word back.
                    Add(t, 60, "empty-lead", who, new[] { ev.Racer }, 0, 3); continue;
                case RaceEventKind.Exhausted when InFirst(2, ref ev):
                    Add(t, 40, "empty", who, new[] { ev.Racer }, 0, 3, null, null,
                        new Reply("tired-chat", [], 34)); continue;
                case RaceEventKind.Move when who == "event.move.all-in" && InFirst(3, ref ev):
                    Add(t, 52, "all-in", who, new[] { ev.Racer }, 0, 2); continue;
                case RaceEventKind.Move when who == "event.terrain.lay":
                    string kind = Arg(f, LineArgKind.TerrainLay);
                    /// What is called is the kind of ground laid, not who laid it.
                    if (kind is null) continue;
                    Add(t, 45, "terrain-" + kind, who, [], 0, 3); continue;
                case RaceEventKind.Move when ev.Racer == yours && !RaceEventReading.FollowsStrike(f):
                    /// A move that lands a strike is reported by the strike line that
                    /// follows it; the viewer's racer's other moves are said here by name.
                    string moveName = RaceEventReading.UsedMove(f);
                    if (moveName is null) continue;
                    Add(t, 30, "your-move", who, new[] { ev.Racer }, 0, 2, moveName); continue;
                case RaceEventKind.WeatherChange:
                    var weather = frames[Math.Clamp(f.Tick, 0, frames.Count - 1)].Weather;
                    Add(t, 55, "weather-" + weather.ToString().ToLowerInvariant(), who, [], 0, 3); continue;
                case RaceEventKind.Stumble when InFirst(3, ref ev):
                    Add(t, 50, "stumble", who, new[] { ev.Racer }, 0, 2); continue;
                case RaceEventKind.Focus when ev.Rank == 0:
                    Add(t, 35, "puzzle", who, new[] { ev.Racer }, 0, 2); continue;
                case RaceEventKind.Box when who == "event.box.wait" && InFirst(2, ref ev):
                    Add(t, 38, "boxed", who, new[] { ev.Racer }, 0, 2); continue;
                case RaceEventKind.Box when who == "event.box.gap" && InFirst(3, ref ev):
                    Add(t, 40, "gap", who, new[] { ev.Racer }, 0, 2); continue;
                case RaceEventKind.Corner when ev.Rank == 0 && who.StartsWith("event.corner.", StringComparison.Ordinal)
                    && who.Contains("rail"):
                    Add(t, 25, "rail", who, new[] { ev.Racer }, 0, 2.5); continue;
                case RaceEventKind.Fork:
                    /// Skipping the berry is called for the leader, stopping for
                    /// it in the first three; either keeps the tree itself from
                    /// being called again.
                    if (f.Source == "berry:skip" && ev.Rank == 0)
                    {
                        fired.Add(t);
                        Add(t, 44, "berry-skip", who, new[] { ev.Racer }, 0, 3, null, null, new Reply("berry-skip-chat", [], 28));
                    }
                    else if (f.Source == "berry:stop" && InFirst(2, ref ev))
                    {
                        fired.Add(t);
                        Add(t, 42, "berry-stop", who, new[] { ev.Racer }, 0, 4, null, null,
                            new Reply("berry-stop-chat", [], 32));
                    }
                    continue;
                case RaceEventKind.Finish:
                    break;  /// the finish, below
                default: continue;
            }
            /// The winner crossing the line: how it was won, who placed, and
            /// how the viewer's racer did.
            if (ev.Racer != winner) continue;
            // With only one finisher the margin is 99, which grades as a romp.
            double margin = race.Placings.Length > 1
                ? race.FinishTimes[race.Placings[1]].ToDouble() - winT : 99;
            // For example, a margin of 0.08 s is a photo, 0.2 s is close, 3 s is a romp, and 1 s
            // is a plain win.
            string grade = margin <= Nose ? "photo" : margin <= Neck ? "close" : margin > 2.5 ? "romp" : "win";
            double resettleAt = t;
            string resettle = grade;
            var winnerArgs = new[] { ev.Racer };
            // A close finish may start only `Nose` before its moment. Other finishes may start 0.4
            // s before.
            double pre = grade == "photo" || grade == "close" ? Nose : 0.4;
            Reply reply;
            if (grade == "photo" || grade == "close") reply = new Reply("photo-chat", new[] { ev.Racer }, BigCall, "win-chat");
            else reply = new Reply(WinChat(), new[] { ev.Racer }, BigCall, "win-chat");
            Add(resettleAt, 100, resettle, "the finish", winnerArgs, pre,
                0.8, null, null, reply, "win");
            if (race.Placings.Length > 2)
                Add(t + Nose, 70, "places", "the places",
                    new[] { race.Placings[1], race.Placings[2] }, 0, 5.5);
            // `IndexOf` is -1 when the racer has no placing, so only a viewer's racer that
            // finished fourth or later gets its result.
            if (yours >= 0 && Array.IndexOf(race.Placings, yours) > 2)
                Add(t + 1.5, 45, "yours-result", "your racer's result", new[] { yours }, 0, 8,
                    null, null,
                    /// A racer who ran out of stamina early gets a tip about it.
                    RaceRecap.RanOutEarly(race, yours) is int _ ? new Reply("yours-tip-stamina", new[] { yours }, 40) : null);
        }

        // ---------- the shape of the run ----------
        var seg = race.Course.Segments;
        int length = race.Course.Length;
        // Compared against the leader's position, so this is where the finish segment begins. When
        // the last segment is not a finish, it is `int.MaxValue` and "final" is never called.
        int finalTick = seg.Length > 0 && seg[^1].Kind == SegmentKind.Final ? length - seg[^1].Length : int.MaxValue;
        var areaSeen = new HashSet<int>();
        var areaCalled = new Dictionary<SegmentKind, double>();
        var cleared = new HashSet<int>();
        bool finalHeard = false, finalHundred = false, clearTold = false, cheered = false;
        double lastClear = -99;
        var passAt = new double[field];
        var passRank = new int[field];
        Array.Fill(passAt, -99);
        var rankSince = new double[field];
        var rankSeen = new int[field];
        Array.Fill(rankSeen, -1);

        // ---------- one walk over the run ----------
        for (int tick = tps / 4; tick < frames.Count; tick += tps / 4)
        {
            double t = (double)tick / tps;
            if (t > winT) break;
            var row = frames[tick].Racers;
            int li = Array.FindIndex(row, x => x.Rank == 0);
            int si = Array.FindIndex(row, x => x.Rank == 1);
            if (li >= 0)
            {
                int seg0 = row[li].Segment;
                // Each segment is called once, and the same kind of ground at most once every 60
                // s.
                if (seg0 >= 0 && seg0 < seg.Length && t > 3
                    && areaSeen.Add(seg0) && t - areaCalled.GetValueOrDefault(seg[seg0].Kind, -99) > 60)
                {
                    areaCalled[seg[seg0].Kind] = t;
                    switch (seg[seg0].Kind)
                    {
                        case SegmentKind.Swim: Add(t, 34, "swim", "leader into water", [], 0, 2.5); break;
                        case SegmentKind.Fly: Add(t, 34, "fly", "leader airborne", [], 0, 2.5); break;
                        case SegmentKind.Hazard when seg[seg0].Hazard == Hazard.TallGrass: Add(t, 30, "grass", "long grass", [], 0, 2.5); break;
                        /// A berry tree is not called again when a racer's
                        /// choice at it just was.
                        case SegmentKind.Berry when !fired.Any(b => t - b is >= 0 and < 20):
                            Add(t, 34, "berry", "berry tree", new[] { li }, 0, 2.5); break;
                    }
                }
                double leaderPos = row[li].Pos.ToDouble();
                if (!finalHeard && leaderPos >= finalTick)
                { finalHeard = true; Add(t, 88, "final", "final stretch", new[] { li }, 0.5, 2); }
                // Fires once, when the leader comes within 200 of the course length.
                if (!finalHundred && leaderPos >= length - 200)
                { finalHundred = true; Add(t, 72, "final-200", "200 m to go", [], 0, 2); }
                double gap = si < 0 ? 0 : leaderPos - row[si].Pos.ToDouble();
                // A lead of more than 25 m is called at most every 30 s, and at most once per
                // leader.
                if (si >= 0 && gap > 25 && t - lastClear > 30 && t > RunSeconds && cleared.Add(li))
                {
                    lastClear = t;
                    /// The leader pulling clear of whoever is second.
                    Add(t, 40, "clear", "gap at the front", new[] { li }, 0, 3);
                }
                else if (!clearTold && FinalStretch(t) && si >= 0 && gap > 6 && li == winner)
                {
                    clearTold = true;
                    Add(t, 74, "clear", "the winner going clear", new[] { li }, 0, 1.5);
                }

                int windowTick = tick - 6 * tps;
                if (t > winT * 0.3 && windowTick >= 0)
                    for (int r = 0; r < field; r++)
                    {
                        int rkNow = row[r].Rank;
                        int rk6 = Rank(r, windowTick);
                        // A late move means the racer made a big move more than 3 s ago and has
                        // since gained at least two more places.
                        bool move = passAt[r] > 0 && FinalStretch(t) && t - passAt[r] > 3
                                     && !(passRank[r] - rkNow < 2);
                        // A big move means gaining 4 or more places over 6 s to reach the first
                        // six, at least 10 s after this racer's last one. The leader is left to
                        // the lead calls.
                        if (rkNow != 0 && ((rk6 - rkNow >= 4 && rkNow <= 5 && t - passAt[r] > 10) || move))
                        {
                            // Looks back over 20 samples one second apart, starting from 6 s ago.
                            var fromBack = Enumerable.Range(0, 20).Any(k => Rank(r, windowTick - k * tps) >= field - 1);
                            /// A racer who was last or next to last in the twenty
                            /// seconds before is called from the back.
                            Reply from = move ? null : new Reply(fromBack ? "from-last-chat" : "big-move-chat", [], 36);
                            Add(t, FinalStretch(t) ? 84 : 74, FinalStretch(t) ? "big-move-late" : "big-move",
                                fromBack ? "from the back" : "a big move", new[] { r }, Neck, 2, null, null, from);
                            passAt[r] = t; passRank[r] = rkNow;
                        }
                    }
                for (int r = 0; r < field; r++)
                {
                    int rk = row[r].Rank;
                    if (rk != rankSeen[r])
                    {
                        rankSeen[r] = rk;
                        rankSince[r] = t;
                    }
                    else if (
                        t - rankSince[r] >= 1.0
                        && t - rankSince[r] < 1.25 && t >= winT * 0.66
                        && rk is 1 or 2
                        && Rank(r, (int)((rankSince[r] - 3) * tps)) > rk)
                    {
                        // Timed at the moment the place changed, not when it was confirmed.
                        Add(rankSince[r], (rk == 1 ? 66 : 60) + (FinalStretch(t) ? 10 : 0),
                            rk == 1 ? "into-second" : "into-third", "a new place", new[] { r }, 0, 2.5);
                    }
                }
                /// The viewer's racer coming into the places late on.
                if (!cheered && yours >= 0 && t > winT - 6 && row[yours].Rank <= 2
                    && Rank(yours, tick - 3 * tps) > row[yours].Rank)
                { cheered = true; Add(t, 55, "cheer", "your racer coming", new[] { yours }, 0, 1.5); }
            }
        }

        // The run-in never begins before 3 s, so short races keep a clear start.
        runFrom = Math.Max(winT - RunSeconds, 3);
        double lastClosing = -99, lastHolding = -99, lastLevel = -99;
        int lastLeader = -1;
        double leaderSince = 0;
        // Stops 0.6 s before the winner's time, leaving the line to the finish call.
        for (int tick = (int)(runFrom * tps); tick < frames.Count && (double)tick / tps < winT - .6; tick += tps / 4)
        {
            double t = (double)tick / tps;
            var (h, c, gap, closing) = HeadAndCatcher(tick);
            if (h < 0 || c < 0) continue;
            if (h != lastLeader) { leaderSince = t; lastLeader = h; }
            if (gap < LevelGap && t - lastLevel > 3)
            { lastLevel = t; AddRunIn(t, 88, "level", "level at the front", new[] { h, c }, 0.2, 1); }
            else if (closing > ClosingRate && gap < 25 && t - lastClosing > 3)
            {
                lastClosing = t; AddRunIn(t, 86, "closing", "closing on the leader", new[] { c }, 0.2, 1);
                if (t - leaderSince > 3 && gap < 15 && t - lastHolding > 3.5)
                { lastHolding = t; AddRunIn(t + 1.6, 84, "holding", "holding on", new[] { h }, 0.2, 1); }
            }
        }
        // The second finisher is within `Neck` (0.3 s) of the winner.
        if (race.Placings.Length > 1 && race.FinishTimes[race.Placings[1]].ToDouble() - winT <= Neck)
            AddRunIn(winT - EitherBefore, 96, "either", "at the line", [winner, race.Placings[1]], Neck, Neck);
        quietFrom = winT * 0.5; quietTo = winT * 0.75;
        // Races of 40 s or less get no quiet-spell chat.
        if (winT > 40 && !cands.Any(Judgeable))
            Add(quietTo - 2, 30, "late-chat", "nobody has moved", [], 0, 4);

        foreach (var c in cands.OrderByDescending(c => c.Priority).ThenBy(c => c.At))
        {
            // A lesser call is skipped when a placed line about any of its racers starts within 5
            // s of it. Run-in calls get up to three tries, since each `Say` may draw a line of a
            // different length.
            if (c.Priority >= BigCall || !placed.Any(p =>
                p.Racers.Intersect(c.Racers).Any() && Math.Abs(p.Start - c.At) < 5)) for (int k = 0; k < (c.Call is "closing" or "holding" or "level" or "front" ? 3 : 1); k++)
            if (Place(c)) break;
        }
        /// Each kind of reply is said only so often, and at most two about
        /// big moves in all.
        var repliesLeft = new Dictionary<string, int> { ["big-move-chat"] = 2, ["from-last-chat"] = 2, ["charge-chat"] = 1, ["move-chat"] = 1, ["tired-chat"] = 1, ["berry-stop-chat"] = 1, ["berry-skip-chat"] = 1 };
        int pairs = 0;
        foreach (var (p, reply) in replies.OrderBy(r => r.Key.Start))
        {
            bool pairing = reply.Call is "big-move-chat" or "from-last-chat";
            // A reply kind not in the table has no limit.
            if (repliesLeft.TryGetValue(reply.Call, out var left) && left <= 0) continue;
            if (pairing && pairs >= 2) continue;
            if (ReplyTo(p, reply))
            {
                if (repliesLeft.ContainsKey(reply.Call)) repliesLeft[reply.Call] = left - 1;
                if (pairing) pairs++;
            }
        }

        // ---------- into the run-in ----------
        placed.Sort((x, y) => x.Start.CompareTo(y.Start));
        var lastRunCall = placed.LastOrDefault(Overlaps);
        // Filling starts at the run-in, or one voice gap after the last line placed before it if
        // that ends later.
        double cursor = Math.Max(runFrom, lastRunCall == null ? 0 : lastRunCall.End + Gap(lastRunCall.Who, "her"));
        // The trailing null stands for the line itself, so the gap after the last run-in call is
        // filled up to 0.2 s before the winner's time.
        foreach (var next in placed.Where(IsRun).ToList().Append(null))
        {
            double until = next?.Start ?? winT - .2;
            string untilWho = next?.Who ?? "her";
            while (until - cursor > 1.5)
            {
                var (h, c, gap, closing) = HeadAndCatcher(Math.Clamp((int)(cursor * tps), 0, frames.Count-1));
                if (h < 0) break;
                // The run-in fill calls "closing" at 0.75 m/s, a lower rate than `ClosingRate`
                // (1.5), so the quiet gaps are filled more readily.
                var line = c >= 0 && closing > 0.75 && gap < 25 ? "closing" : "front";
                int[] nr = c >= 0 && closing > 0.75 && gap < 25 ? [c] : [h];
                Said line2 = null;
                for (int k = 0; k < 3 && line2 is null; k++)
                {
                    var s = Say(bank, race, line, nr, null, null, rng, used);
                    // The line must end one voice gap before the next placed line.
                    if (s is not null && cursor + s.Seconds + Gap("her", untilWho) <= until) line2 = s;
                }
                if (line2 is null)
                {
                    /// Failing that, the leader's name alone.
                    var s = Say(bank, race, line = "name", nr = [h], null, null, rng, used);
                    if (s is not null && cursor + s.Seconds + Gap("her", untilWho) <= until) line2 = s;
                }
                // When even a name will not fit, the rest of this gap stays quiet.
                if (line2 is null) break;
                placed.Add(new AnnouncerCall(cursor, line2.Seconds, 80, line, line2.Line,
                    bank.Script.Who(line), bank.Script.Calls[line].Tier, line2.Clips, "the finish run", nr));
                // Advances by `SameVoice`, the gap taken when the same voice carries on.
                cursor += line2.Seconds + SameVoice;
            }
            if (next != null) cursor = Math.Max(cursor, next.End + Gap(next.Who, "her"));
        }
        placed.Sort((x, y) => x.Start.CompareTo(y.Start));

        // ---------- talk between the calls ----------
        /// Ahead of the run-in, wherever five seconds or more are open, the
        /// two voices talk. The subject is the first of these that fits: a pick,
        /// the viewer's racer, the weather, pace or course, a rundown of the
        /// front, or filler.
        var recap = new List<AnnouncerCall>();
        double talkFrom = 3;
        double lastYours = -99, lastRundown = -99, lastFiller = -99, lastTopic = -99;
        double toldAt = -1;
        string lastYoursCall = null, lastStyle = null;
        int styles = 0;
        int[] lastTop = null;
        foreach (var (start, end, who) in placed.Where(Recap).Select(p => (p.Start, p.End, p.Who))
                     .Append((winT - RunSeconds, winT, "her")).ToList())
        {
            // Only gaps wider than 5 s get talk.
            while (start - talkFrom > 5)
            {
                // Talk starts 1.2 s into the gap. If nothing fits, the gap is retried 1.2 s later.
                double at = talkFrom + 1.2;
                int tick = (int)(at * tps);
                int[] order = Enumerable.Range(0, field).OrderBy(i => Rank(i, tick)).ToArray();
                int yourRank = yours >= 0 ? Rank(yours, tick) : -1;
                string yoursCall = yourRank > 2 ? YoursCall(yourRank, field) : "";
                int[] top = order.Take(2).ToArray();
                var options = new List<(string, (string, int[])[])>();
                if (pick >= 0 && pickAt < 0 && at < 30)
                    options.Add(("pick", new[] { ("pick-ask", None), ("pick", new[] { pick }) }));
                if (yourRank > 2 && at - lastYours > 40)
                {
                    if (yoursCall != lastYoursCall || at - lastYours > 70)
                    {
                        string style = Style(yourRank);
                        if (style != null && style != lastStyle && styles < 2)
                            options.Add(("style", new[] { (yoursCall, new[] { yours }), (style, None) }));
                        options.Add(("yours", new[] { (yoursCall, new[] { yours }) }));
                    }
                }
                if (at - lastTopic > 25 && at > 12)
                    foreach (var topic in Topics(at, tick))
                        options.Add(topic);
                if (at - lastRundown > 20 && order.Length >= 3)
                {
                    if (lastTop == null || !top.SequenceEqual(lastTop) || at - lastRundown > 45)
                        options.Add(("rundown", new[] { ("rundown", order.Take(3).ToArray()) }));
                }
                if (at - lastFiller > 30 && at > 15)
                    options.Add(("filler", new[] { ("filler", None) }));

                List<AnnouncerCall> chosen = null;
                string chosenName = "";
                foreach (var (name, turns) in options)
                {
                    var run = Run(turns, name, 15);
                    // The whole run must end one voice gap before the next placed line.
                    if (run != null && at + run[^1].End + Gap(run[^1].Who, who) <= start)
                    {
                        chosen = run.Select(c => c with { Start = c.Start + at }).ToList();
                        chosenName = name;
                        break;
                    }
                }
                if (chosen == null)
                {
                    // Moving on by 1.2 s shrinks the gap until it drops to 5 s or less, which ends
                    // the loop.
                    talkFrom = at;
                    continue;
                }
                recap.AddRange(chosen);
                switch (chosenName)
                {
                    case "pick":
                        pickAt = at;
                        break;
                    case "yours":
                        lastYoursCall = yoursCall;
                        lastYours = at;
                        break;
                    case "style":
                        styles++;
                        lastStyle = chosen[1].Call;
                        lastYoursCall = yoursCall;
                        lastYours = at;
                        break;
                    case "rundown":
                        lastTop = top;
                        lastRundown = at;
                        break;
                    case "filler":
                        lastFiller = at;
                        break;
                    default:
                        // Weather, pace and course topics are each said once, and they hold back
                        // filler as well.
                        lastFiller = at;
                        lastTopic = at;
                        talked.Add(chosenName);
                        // The fast-pace call is remembered for the told-you-so after the finish.
                        if (chosen.Any(c => c.Call == "pace-fast")) toldAt = at;
                        break;
                }
                talkFrom = chosen[^1].End;
            }
            talkFrom = Math.Max(talkFrom, end);
        }

        /// After the finish: how the pick did, and a told-you-so when the
        /// fast pace that was called beat the front. Both together if there is
        /// room, else either alone.
        var pickRun = pickAt < 0 ? null : Array.IndexOf(race.Placings, pick) switch
        {
            0 => new[] { ("pick-won", new[] { pick }), ("pick-won-back", None) },
            1 or 2 => new[] { ("pick-near", None), ("pick-near-back", None) },
            _ => new[] { ("pick-miss", None), ("pick-miss-back", None) },
        };
        // The told-you-so is said only if the winner was fourth or worse when the fast pace was
        // called.
        var toldRun = toldAt >= 0 && Rank(winner, (int)(toldAt * tps)) >= 3 ? new[] { ("told-you", new[] { winner }) } : null;
        // The pick and the told-you-so are tried together first, then the pick alone, then the
        // told-you-so alone. The first that fits after the line is placed.
        foreach (var act in new[] { pickRun != null && toldRun != null ? pickRun.Concat(toldRun).ToArray() : null, pickRun, toldRun })
            if (act is not null && Run(act, "after the finish", 46) is { } fin && PlaceAll(fin)) break;
        return placed.Concat(recap).OrderBy(p => p.Start).ToList();
    }

    /// Strength on paper: the stats, less 60 for each step of the racer's
    /// distance aptitude for this course.
    private static int OnPaper(RaceResult race, int i)
    {
        var info = race.Racers[i];
        var st = info.Entry.Stats;
        // For example, stats summing to 500 with an aptitude step of 2 give 500 - 120 = 380.
        return st.Speed + st.Stamina + st.Power + st.Guts + st.Focus
               - 60 * (int)(info.Distance ?? info.Species.Distance).For(race.Course.DistanceClass);
    }

    /// Whether the weather tells on a racer of these types.
    private static bool Feels(string[] types, Weather w) => w switch
    {
        Weather.Rain      => types.Any(t => t is "water" or "fire"),
        Weather.Sun       => types.Any(t => t is "fire" or "grass" or "water"),
        Weather.Sandstorm => !types.Any(t => t is "rock" or "ground" or "steel"),
        Weather.Snow      => types.Contains("ice"),
        _                 => false,
    };

    /// The intro, said from `OpeningAt` and only if it ends by `until`. A
    /// named occasion gets its own intro and a word back about it.
    public static IReadOnlyList<AnnouncerCall> Opening(RaceResult race, AnnouncerBank bank, string occasion,
                                                       double until, ulong seed)
    {
        var rng = new Random(unchecked((int)(seed ^ (seed >> 32))) ^ 3049);
        var used = new Dictionary<string, int>();
        int[] none = [];
        var calls = new List<AnnouncerCall>();
        string call = occasion is not null && bank.Script.Calls.ContainsKey("intro-" + occasion)
            ? "intro-" + occasion : "intro";
        var said = Say(bank, race, call, none, null, null, rng, used);
        if (said is null && call != "intro")
            said = Say(bank, race, call = "intro", none, null, null, rng, used);
        if (said is null || OpeningAt + said.Seconds > until) return calls;
        var intro = new AnnouncerCall(OpeningAt, said.Seconds, 100, call, said.Line, bank.Script.Who(call),
            bank.Script.Calls[call].Tier, said.Clips, call == "intro" ? "the course" : "a big race", none);
        calls.Add(intro);
        if (call != "intro")
        {
            var reply = Say(bank, race, "intro-big-chat", none, null, null, rng, used);
            if (reply is not null)
            {
                string who = bank.Script.Who("intro-big-chat");
                double start = intro.End + Gap(intro.Who, who);
                if (start + reply.Seconds <= until)
                    calls.Add(new AnnouncerCall(start, reply.Seconds, 90, "intro-big-chat", reply.Line, who,
                        bank.Script.Calls["intro-big-chat"].Tier, reply.Clips, "a reply to " + call, none));
            }
        }
        return calls;
    }

    /// Where the viewer's racer is, put as the bank's calls about it put it.
    public static string YoursCall(int rank, int field) =>
        rank < 6 ? "yours-near"
        : rank >= Math.Max(9, field - 3) ? "yours-back"
        : "yours-mid";

    private static string Arg(RaceEvent e, LineArgKind kind)
    {
        string value = e.Line?.Args.FirstOrDefault(x => x.Kind == kind).Value;
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// What the bank already has for this kind of event, in the voices it was
    /// written to. The line said last time is tried only when no other will do.
    private static Said Say(AnnouncerBank bank, RaceResult race, string call, int[] racers,
                            string move, string signature, Random rng, Dictionary<string, int> used)
    {
        if (!bank.Script.Calls.TryGetValue(call, out var def) || def.Lines.Length == 0) return null;
        int last = used.TryGetValue(call, out int prev) ? prev : -1;
        // The index said last time is left out unless it is the only line. The rest are shuffled.
        var order = Enumerable.Range(0, def.Lines.Length).Where(i => i != last || def.Lines.Length == 1)
                              .OrderBy(_ => rng.Next()).ToList();
        // The last-used line is added back at the end, so it is used only if every other line
        // fails.
        if (last >= 0 && def.Lines.Length > 1) order.Add(last);
        var tier = bank.Script.TierOf(call);
        foreach (int i in order)
        {
            var said = Clips(bank, race, call, def.Lines[i].Sentences, i, racers, move, signature, tier);
            if (said is null) continue;
            used[call] = i;
            return said;
        }
        return null;
    }

    private static Said Clips(AnnouncerBank bank, RaceResult race, string call, string[] line, int index,
                              int[] racers, string move, string signature, AnnouncerScript.Tier tier)
    {
        var clips = new List<string>();
        double total = 0;
        for (int i = 0; i < line.Length; i++)
        {
            string sentence = line[i];
            string clip, text;
            if (AnnouncerScript.IsMove(sentence))
            {
                if (move is null) return null;
                clip = AnnouncerScript.MoveClip(move);
                text = bank.Script.MoveText.Replace("{move}", move);
            }
            else if (AnnouncerScript.IsSignature(sentence))
            {
                if (signature is null) return null;
                clip = AnnouncerScript.SignatureClip(signature);
                text = bank.Script.SignatureText.Replace("{signature}", signature);
            }
            else if (AnnouncerScript.Shout(sentence) is { } s)
            {
                // The slot letter picks the racer: 'a' is `racers[0]`. A letter past the end of
                // the array drops the line.
                if (s.Item1 - 'a' >= racers.Length) return null;
                var species = race.Racers[racers[s.Item1 - 'a']].Species;
                var save = bank.Script.Calls[call];
                clip = AnnouncerScript.ShoutClip(save.Who, s.Item2 ? "either" : save.Tier, species.Key);
                text = (s.Item2 ? bank.Script.EitherText : bank.Script.ShoutText).Replace("{name}", species.Name);
            }
            else if (AnnouncerScript.NamesCourse(sentence))
            {
                // A sentence that names the course must not also name a racer.
                if (AnnouncerScript.Slots(sentence).Count > 0) return null;
                clip = AnnouncerScript.SentenceClip(call, index, i, race.Course.Key);
                text = sentence.Replace("{c}", race.Course.Name);
            }
            else
            {
                var slots = AnnouncerScript.Slots(sentence);
                // Only a single racer slot within range is filled. Two or more slots drop the
                // line.
                if (slots.Count == 1 && slots[0] - 'a' < racers.Length)
                {
                    var species = race.Racers[racers[slots[0] - 'a']].Species;
                    clip = AnnouncerScript.SentenceClip(call, index, i, species.Key);
                    text = sentence.Replace("{" + slots[0] + "}", species.Name);
                }
                else if (slots.Count == 0)
                {
                    clip = AnnouncerScript.SentenceClip(call, index, i, null);
                    text = sentence;
                }
                else return null;
            }
            // A sentence the bank has no duration for makes the whole line unusable.
            if (bank.Seconds(clip, text, tier.Tempo) is not double sec) return null;
            if (clips.Count > 0) total += tier.Gap;  /// the tier's pause between the sentences of a line
            clips.Add(clip);
            total += sec;
        }
        // An empty line gives null, never a zero-length call.
        return clips.Count > 0 ? new Said(total, clips, index) : null;
    }

    /// A line said by the other voice after a call. `Fallback` is said
    /// instead when the bank has nothing for `Call`.
    private sealed record Reply(string Call, int[] Racers, int Priority, string Fallback = null);

    private sealed class Candidate
    {
        /// Highest first, then the earlier call. `Pre` is how early the line
        /// may start before its moment, `Fresh` how late after it.
        public double At, Pre, Fresh;
        public int Priority;

        public string Call = "", Why = "";
        public int[] Racers = [];
        public string Fallback;
        /// The move or signature the line names.
        public string Move;
        public string Signature;
        /// The reply to say once this line is placed.
        public Reply Then;
    }

    private sealed record Said(double Seconds, IReadOnlyList<string> Clips, int Line);

    /// Who an event is about and where they stood when it happened.
    private struct Ev
    {
        public int Racer;
        public int Rank;
    }
}
