using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// The skill shop's local worth replay (spec §18.4): two slots (spec §18.5), stepped through
/// <see cref="SkillWorthJob.StepInTicks"/> within a frame's share on a web build, and on up to two
/// background threads on a native one.
/// </summary>
public static class ShopWorth
{
    private sealed class Slot
    {
        /// <summary>
        /// Identity of the inputs the job was built from, used to reuse or replace it.
        /// </summary>
        public required string Key;
        public required SkillWorthJob Job;
        /// <summary>
        /// Set once, when the job first reports all steps done; it stays null for a job that is
        /// cancelled or fails.
        /// </summary>
        public TimeSpan? Took;
        public readonly Stopwatch Clock = Stopwatch.StartNew();
    }

    private static readonly object Gate = new();
    private static int _workers;
    private static int _added;
    /// <summary>
    /// Slot 0 is the current race, slot 1 the after race; each holds at most one job.
    /// </summary>
    private static readonly Slot?[] Slots = new Slot?[2];
    private const double Share = 12; // ms a web frame gives the judgement, across both slots (spec §18.4)

    public static bool Threaded => !OS.HasFeature("web");
    /// <summary>The two the shop gives them (spec §18.4), in the container's own count.</summary>
    public static int Workers => Math.Clamp(System.Environment.ProcessorCount - 2, 1, 2);

    /// <summary>The slots, for the shop to tell how a wait went (spec §18.8).</summary>
    public static SkillWorthJob? Job => Slots[0]?.Job;
    public static SkillWorthJob? AfterJob => Slots[1]?.Job;
    public static TimeSpan? Took => Slots[0]?.Took;

    /// <summary>
    /// The judgement for the moment's wanted races (spec §20.8). A moment that asks for the same
    /// race and keys again keeps the job it already has (spec §18.5).
    /// </summary>
    public static SkillWorthJob For(CareerRun run, ShopRace race, string[] keys) => Get(0, run, race, keys);
    public static SkillWorthJob ForAfter(CareerRun run, ShopRace race, string[] keys) => Get(1, run, race, keys);

    private static SkillWorthJob Get(int slot, CareerRun run, ShopRace race, string[] keys)
    {
        var e = race.Setup.Entries[0];
        // Every input that changes the result goes into the key, so a repeat ask with identical
        // inputs reuses the running job.
        var identity = string.Join("|", run.Start.Seed, run.State.Turn, race.Race.Turn,
            race.Race.Key, race.Setup.Seed, string.Join(",", e.Skills ?? System.Array.Empty<string>()),
            e.Stats, e.Mood, e.Style, string.Join(",", e.Equipped ?? System.Array.Empty<string>()),
            string.Join(",", keys));
        lock (Gate)
        {
            var held = Slots[slot];
            if (held is not null && held.Key == identity && !held.Job.Cancelled) { return held.Job; }
            // The old job is cancelled before being replaced so it stops being stepped.
            Slots[slot]?.Job.Cancel();
            var job = ShopJudge.Job(run.Pack, race, keys);
            Slots[slot] = new Slot { Key = identity, Job = job };
            // Bumped under the lock so an exiting worker can see that new work came in.
            _added++;
            if (Threaded)
            {
                // Workers exit when idle, so missing ones are started again here, up to the limit.
                while (_workers < Workers)
                {
                    new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = $"Shop worth {_workers + 1}" }.Start();
                    _workers++;
                }
            }
            return job;
        }
    }

    private static Slot[] Held()
    {
        // A snapshot copy, so stepping happens outside the lock.
        lock (Gate) { return Slots.OfType<Slot>().ToArray(); }
    }

    private static void Work()
    {
        while (true)
        {
            int seen;
            lock (Gate) { seen = _added; }
            if (!StepOne())
            {
                lock (Gate)
                {
                    // A job added after this pass began may have been missed; the worker loops
                    // again instead of exiting.
                    if (_added != seen) { continue; }
                    _workers--;
                }
                return;
            }
        }
    }

    private static bool StepOne()
    {
        foreach (var s in Held())
        {
            try
            {
                if (!s.Job.Step()) { continue; }
                // Checked after each step so the elapsed time reflects the finishing step.
                if (s.Job.Done >= s.Job.Total && s.Took is null) { s.Took = s.Clock.Elapsed; }
                return true;
            }
            catch (Exception e)
            {
                // a worth is local and recomputable; a replay that stops must not take the game down
                s.Job.Cancel();
                GD.PushWarning("The skill shop's worth replays stopped: " + e.Message);
            }
        }
        return false;
    }

    /// <summary>The web ticker: a core picks up a candidate, advances a few ticks, returns (spec §18.4).</summary>
    private static readonly Stopwatch Frame = new();

    private static Slot? _from;
    private static System.Collections.Generic.IEnumerator<bool>? _ticks;

    public static void Pump()
    {
        if (Threaded) { return; } // the cores replay on their own threads (spec §18.5)
        Frame.Restart();
        // the replay may have been cancelled since the core picked it up (spec §18.8) - its
        // claim is dropped rather than dispensed
        while (Frame.Elapsed.TotalMilliseconds < Share)
        {
            // A cancelled job's half-taken ticks are dropped before anything else happens.
            if (_from is { Job.Cancelled: true }) { Drop(); }
            if (_ticks is null && !Take()) { return; }
            var slot = _from!;
            try
            {
                // The enumerator ending, or yielding true, ends this claim; the next pass takes
                // the next job with work left.
                if (!_ticks!.MoveNext()) { Drop(); }
                else if (_ticks.Current)
                {
                    Drop();
                    if (slot.Job.Done >= slot.Job.Total && slot.Took is null) { slot.Took = slot.Clock.Elapsed; }
                }
            }
            catch (Exception e)
            {
                Drop();
                slot.Job.Cancel();
                GD.PushWarning("The skill shop's worth replays stopped: " + e.Message);
            }
        }
    }

    private static bool Take()
    {
        foreach (var s in Held())
        {
            // Skips jobs with nothing left to hand out.
            if (s.Job.ToTake == 0) { continue; }
            var slot = s;
            var ticks = s.Job.StepInTicks().GetEnumerator();
            _from = slot;
            _ticks = ticks;
            return true;
        }
        return false;
    }

    private static void Drop()
    {
        // Disposing the enumerator runs the iterator's finally blocks.
        _ticks?.Dispose();
        _from = null;
        _ticks = null;
    }

    /// <summary>Stops the judgement (refusing the passport, leaving the office - spec §18.8).</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            foreach (var held in Slots) { held?.Job.Cancel(); }
            System.Array.Clear(Slots);
            // Dropped under the lock only for the web ticker's state; on threaded builds it is
            // always empty.
            Drop();
        }
    }
}
