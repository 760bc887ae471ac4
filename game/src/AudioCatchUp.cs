using System;

namespace TorsaTec.Game;

/// <summary>
/// The sums the music and the voice need to keep up with the clock: where a looping track sits once
/// it runs past its loop's end, which loop a track really has, and whether the race clock jumped.
/// </summary>
public static class AudioCatchUp
{
    /// <summary>How far the clock may stray from the frame's own step before it counts as a jump.</summary>
    private const double Slack = 0.25;

    /// <summary>
    /// The position <paramref name="t"/> maps to inside the loop, keeping how far it overshot the end, so
    /// a frame that runs past the end carries on as far past the loop's start. <paramref name="lead"/> is
    /// added first (time the seek itself takes). A loop with no length leaves the position alone.
    /// </summary>
    public static double MusicPosition(double t, (double Start, double End) loop, double lead = 0)
    {
        t += lead;
        double span = loop.End - loop.Start;
        if (span <= 0 || t < loop.End) return t;
        return loop.Start + (t - loop.Start) % span;
    }

    /// <summary>
    /// The loop a track of <paramref name="length"/> seconds really has: the start inside the track, and
    /// an end past the start and not past the track's end, else 0 (the stream loops by itself).
    /// </summary>
    public static (double Start, double End) LoopSpan((double Start, double End) loop, double length)
    {
        double start = length > 0 ? Math.Clamp(loop.Start, 0, length) : Math.Max(0, loop.Start);
        double end = loop.End > start && (length <= 0 || loop.End <= length) ? loop.End : 0;
        return (start, end);
    }

    /// <summary>
    /// Whether the clock moved from <paramref name="last"/> to <paramref name="now"/> by more than one
    /// frame of <paramref name="delta"/> seconds at <paramref name="speed"/> allows: a seek, a speed step
    /// or a long stall. A first frame (last below 0) is no jump.
    /// </summary>
    public static bool IsJump(double last, double now, double delta, float speed)
        => last >= 0 && Math.Abs(now - last - delta * speed) > Slack + delta * Math.Abs(speed);
}
