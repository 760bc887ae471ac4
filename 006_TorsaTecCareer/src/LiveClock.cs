/*
 * Maps wall-clock playback time to race time. Playback runs at full speed until the FinishPace
 * window opens. From then on, the constructor walks race time forward in fixed 1/240-second wall
 * steps at the pace's rate and records one sample per step. At interpolates between those samples
 * and returns to one-to-one time afterwards.
 */
using System;
using System.Collections.Generic;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// Race-time as a function of wall time, slower over <see cref="FinishPace"/>.
/// Ticked in steps of 1/240 of a second.
/// </summary>
public sealed class LiveClock
{
    private const double Step = 1.0 / 240;

    public FinishPace Pace { get; }

    /// <summary>Wall-clock length of the whole playback.</summary>
    public double Length { get; }

    /// <summary>
    /// Treats the frame count as twenty frames per second of race time.
    /// </summary>
    public LiveClock(RaceResult r) : this(FinishPace.Of(r), r.Frames.Count / 20.0) { }

    private readonly double[] _race = [];
    private readonly double _from, _duration;

    public LiveClock(FinishPace pace, double duration)
    {
        Pace = pace;
        _duration = duration;
        // With no window, or one opening after the race ends, race time equals wall time
        // throughout.
        if (pace.SlowFrom < 0 || pace.SlowFrom >= duration)
        {
            _from = double.PositiveInfinity;
            Length = duration;
            return;
        }
        _from = pace.SlowFrom;
        var ticks = new List<double>();
        double race = _from, frozen = 0;
        while (race <= pace.SlowTo + Step && race < duration)
        {
            ticks.Add(race);
            // A hold adds wall steps without advancing race time. It lasts at most FreezeSeconds
            // and only while race time is within FreezeWindow after FreezeAt. At rate 0.3, each
            // step advances race time by 0.3/240 seconds.
            bool hold = pace.FreezeAt >= 0 && race >= pace.FreezeAt
                        && race < pace.FreezeAt + FinishPace.FreezeWindow
                        && frozen < FinishPace.FreezeSeconds;
            if (hold) frozen += Step;
            else race += Step * pace.Rate(race);
        }
        ticks.Add(Math.Min(race, duration));
        _race = [.. ticks];
        // The time before the window, plus one Step per gap between samples, plus any race time
        // left after the last sample at normal speed.
        Length = _from + (_race.Length - 1) * Step
               + Math.Max(0, duration - _race[^1]);
    }

    public double At(double real)
    {
        if (real <= 0) return 0;
        if (real <= _from) return Math.Min(real, _duration);
        double at = (real - _from) / Step;
        int i = (int)at;
        // Past the last sample, race time runs one-to-one again, capped at the duration.
        if (i >= _race.Length - 1)
            return Math.Min(_race[^1] + (real - _from - (_race.Length - 1) * Step), _duration);
        return _race[i] + (_race[i + 1] - _race[i]) * (at - i);
    }
}
