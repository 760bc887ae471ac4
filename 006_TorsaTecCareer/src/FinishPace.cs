using System;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record FinishPace(double SlowFrom, double SlowTo, double FreezeAt)
{
    /// <summary>Runner-up at least this far behind the winner and the finish plays at full speed.</summary>
    public const double CloseFinish = 0.5;

    /// <summary>Runner-up within this and the finish freezes on the winner's line.</summary>
    public const double PhotoFinish = 0.15;

    /// <summary>How long before the winner's time the slow window opens.</summary>
    public const double SlowLead = 1.4;

    /// <summary>The playback rate at the slowest point of the window.</summary>
    public const double SlowRate = 0.3;

    /// <summary>The held still frame.</summary>
    public const double FreezeSeconds = 1.3;

    /// <summary>Race time after the freeze point within which the hold may start.</summary>
    public const double FreezeWindow = 0.2;

    /// <summary>Time over which the rate eases in and out at each end of the window.</summary>
    public const double Ease = 0.3;

    /// <summary>
    /// Negative times mark the absence of a window; Rate and LiveClock test SlowFrom &lt; 0.
    /// </summary>
    public static readonly FinishPace None = new(-1, -1, -1);

    public static FinishPace Of(RaceResult r)
    {
        double w = r.WinnerTime.ToDouble();
        // With a single placing the runner-up is treated as infinitely far behind, so no slow
        // window is made.
        double s = r.Placings.Length > 1 ? r.FinishTimes[r.Placings[1]].ToDouble() : double.MaxValue;
        // A gap of 0.5 or more plays at full speed. Otherwise the slow window runs from 1.4 before
        // the winner to 0.3 past the runner-up, and a gap within 0.15 also freezes on the winner's
        // line.
        return s - w >= CloseFinish ? None
            : new(w - SlowLead, s + Ease, s - w <= PhotoFinish ? w : -1);
    }

    /// <summary>Playback rate at race-time t. Eased at both ends of the window.</summary>
    public double Rate(double t)
    {
        if (SlowFrom < 0 || t < SlowFrom || t > SlowTo) return 1;
        // The rate eases linearly over 0.3 at each end. With a window of 10 to 12, t = 10.15 gives
        // k = 0.5 and a rate of 0.65.
        double k = Math.Min(Math.Min(1, (t - SlowFrom) / Ease), Math.Min(1, (SlowTo - t) / Ease));
        return 1 - (1 - SlowRate) * k;
    }
}
