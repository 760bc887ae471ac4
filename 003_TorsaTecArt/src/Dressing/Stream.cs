using System.Numerics;
using TorsaTec.Art.Fields;

namespace TorsaTec.Art.Dressing;

/// <summary>The cross-section of a stream cut across a course: one set of numbers for its wadable centre, its
/// mud, its bed and its banks.</summary>
public static class Stream
{
    /// <summary>Half the width of the wadable centre.</summary>
    public const float Half = 1.7f;

    /// <summary>How far the bed sits below the land at the edge of the wadable centre.</summary>
    public const float Below = 0.3f;

    /// <summary>How much deeper than <see cref="Below" /> the bed gets in the middle of the centre.</summary>
    public const float Deep = 0.9f;

    /// <summary>How far out the banks sit. Beyond them the stream no longer lowers the ground.</summary>
    public const float Banks = 5.5f;

    /// <summary>The width of the strip of mud beyond the wadable centre.</summary>
    public const float Mud = 0.35f;

    /// <summary>The offsets across the stream, from -<see cref="Banks" /> through the centre to
    /// +<see cref="Banks" />.</summary>
    private static float[] Build()
    {
        var left = new[] { 0f, Mud, 0.7f, 1.05f, 1.35f, 1.6f, 1.85f, 2.1f, 2.4f, 2.8f, 3.4f, 4.3f, Banks };
        // Mirrors the left side without repeating 0: 13 offsets give 25, running -5.5 … 0 … 5.5.
        return left.Skip(1).Reverse().Select(o => -o).Concat(left).ToArray();
    }

    /// <summary>The offsets across the stream, both sides, as <see cref="Build" /> lays them out.</summary>
    public static readonly float[] Across = Build();

    /// <summary>The centre's half-width at a point along the course: <see cref="Half" /> varied by noise along
    /// its length.</summary>
    public static float HalfAt(float along, long seed) => Half * (0.78f + 0.46f * Noise3.At(new Vector3(along, 0f, 0f), 14f, seed + 71));

    /// <summary>How far below the land the bed sits at an offset across: a rounded dip in the centre, easing to
    /// nothing at the banks.</summary>
    public static float Sink(float o, float half)
    {
        o = Math.Abs(o);
        // A parabola: Below + Deep = 1.2 at the middle, falling to 0.3 at the centre's edge, where
        // it meets the bank branch.
        if (o <= half) return Below + Deep * (1 - o / half * (o / half));
        var k = 1 - Math.Clamp((o - half) / (Banks - half), 0f, 1f);
        // Squared falloff from 0.3 at the edge to 0 at the banks. When half reaches Banks the
        // division is by zero; NaN or ±∞ clamps to 0 or 1.
        return Below * k * k;
    }

    /// <summary>A smooth step from 0 just past the centre's edge up to 1 at the banks.</summary>
    public static float Blend(float o, float half) { var k = Math.Clamp((Math.Abs(o) - half - 0.6f) / (Banks - half - 0.6f), 0f, 1f); return k * k * (3 - 2 * k); }

    /// <summary>The lowest land level found at the middle and at a set of offsets out to the banks, on both
    /// sides.</summary>
    public static float Base(Func<float, float> landAcross, float half)
    {
        // Sampling both sides keeps the stream level at or below the lowest nearby land, so the
        // bed never sits above a bank.
        var at = landAcross.Invoke(0f);
        foreach (var d in new[] { half + 0.6f, 3f, 4.3f, Banks })
            at = Math.Min(at, Math.Min(landAcross.Invoke(-d), landAcross.Invoke(d)));
        return at;
    }

    /// <summary>The ground height at an offset across, blending from the stream's level to the land's and
    /// sinking the bed. <c>depth</c> scales how far the ground departs from the land.</summary>
    public static float Ground(float o, float land, float level, float half, float depth = 1f)
    {
        var full = level + ((land - level) * Blend(o, half)) - Sink(o, half);
        // With depth 0 this returns the land unchanged; with depth 1 it returns the full cut.
        return land + ((full - land) * depth);
    }

    /// <summary>1 within the centre, falling to 0 across the mud beyond it.</summary>
    public static float Muddy(float o, float half) => 1f - Math.Clamp((Math.Abs(o) - half) / Mud, 0f, 1f);

    /// <summary>A tone rising from 0.25 with depth, clamped to 0..1.</summary>
    public static float DepthTone(float depth) => Math.Clamp(0.25f + (depth * 0.5f), 0f, 1f);
}
