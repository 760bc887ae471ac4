using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The displayed profile of a course: where each segment starts along and up the screen, the heights
/// of the main line and of the forks' paths, and where each racer stands.
/// </summary>
public sealed class TrackGeometry
{
    /// <summary>Pixels per metre along the track.</summary>
    public const float PxPerMetre = 10f;
    /// <summary>The rise per pixel a Climb segment draws.</summary>
    public const float ClimbRise = 0.75f;
    /// <summary>The fall per pixel a Glide segment draws.</summary>
    public const float GlideFall = 0.35f;
    /// <summary>The fall per pixel a Downhill mark draws, display-only.</summary>
    public const float DownhillFall = 0.12f;

    /// <summary>The share of a Downhill segment its fall eases in over, and out over.</summary>
    private const float DownhillEase = 0.2f;
    /// <summary>A fork's arc bulge, display-only.</summary>
    public const float ForkBulge = 150f;

    /// <summary>Screen pixels between lanes.</summary>
    public const float LaneSpacing = 24f;
    public readonly Course Course;
    public readonly float[] StartX;
    public readonly float[] StartY;

    /// <summary>The flying bolt's arc over the straight between its ends, display-only.</summary>
    public const float CutRise = 250f;

    /// <summary>The flying bolts this course: each maximal run of cutting segments whose forks require
    /// the same thing.</summary>
    public readonly List<(int From, int To)> Cuts = [];

    public TrackGeometry(Course course)
    {
        // A segment cuts when it is a straight or fork with a nonzero bend whose fork is a glide.
        bool Cutting(Segment s) => s.Fork is { Kind: SegmentKind.Fly } && s.Bend != 0 && s.Kind is SegmentKind.Run or SegmentKind.Hazard;
        Course = course;
        var n = course.Segments.Length;
        for (var i = 0; i < n; i++)
        {
            if (!Cutting(course.Segments[i])) continue;
            var j = i;
            while (j + 1 < n && Cutting(course.Segments[j + 1]) && course.Segments[j + 1].Fork!.Requires == course.Segments[i].Fork!.Requires) j++;
            // A lone cutting segment is not a bolt. Only runs of two or more are recorded.
            if (j > i) Cuts.Add((i, j));
            // Skipping to the run's end keeps runs from overlapping. The loop's i++ then moves
            // past it.
            i = j;
        }
        // There are n+1 boundaries, so StartX[n] is the total length and segment i spans StartX[i]
        // to StartX[i+1].
        StartX = new float[n + 1];
        StartY = new float[n + 1];
        for (var i = 0; i < n; i++)
        {
            var seg = course.Segments[i];
            var m = seg.Length * PxPerMetre;
            StartX[i + 1] = StartX[i] + m;
            // Display-only: glides fall, climbs rise, downhill runs drop by their mark.
            StartY[i + 1] = StartY[i] + (
                seg.Kind == SegmentKind.Fly ? m * GlideFall
                : seg.Kind == SegmentKind.Climb ? -m * ClimbRise
                : Descends(seg) ? m * DownhillFall * 0.8f
                : 0f);
        }
    }
    public float TotalX => StartX[^1];

    /// <summary>A segment whose Downhill mark the displayed line follows, by kind alone.</summary>
    private static bool Descends(Segment seg) => seg.Downhill && seg.Kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final;

    /// <summary>The Downhill segments' displayed fall over their length: eased in over the first
    /// DownhillEase, straight through the middle, eased out over the last.</summary>
    private static float Descent(float t)
    {
        t = Mathf.Clamp(t, 0f, 1f);
        // With DownhillEase 0.2, ease is 0.32. Both the quadratic ends and the linear middle meet
        // at 0.125 and 0.875, so the curve is continuous and runs from 0 to 1.
        var ease = 2 * DownhillEase * (1 - DownhillEase);
        return t < DownhillEase ? t * t / ease : t > 1 - DownhillEase ? 1 - (1 - t) * (1 - t) / ease : (t - DownhillEase / 2) / (1 - DownhillEase);
    }

    /// <summary>The segment at distance x in pixels; past the end, the last one.</summary>
    public int SegmentAt(float x)
    {
        for (var i = 0; i < Course.Segments.Length; i++)
            if (x < StartX[i + 1]) return i;
        return Course.Segments.Length - 1;
    }

    /// <summary>The main track's height at distance x in pixels, display-only.</summary>
    public float MainY(float x)
    {
        if (x <= 0f) return StartY[0];
        if (x >= TotalX) return StartY[^1];
        var i = SegmentAt(x);
        var seg = Course.Segments[i];
        // A zero-length segment would divide by zero here, so segments need positive Length.
        var f = (x - StartX[i]) / (StartX[i + 1] - StartX[i]);
        var y = Mathf.Lerp(StartY[i], StartY[i + 1], Descends(seg) ? Descent(f) : f);
        // the main line bulges under a glide fork that isn't part of a flying bolt
        if (seg.Fork is { Kind: SegmentKind.Fly } && seg.Kind == SegmentKind.Run && CutAt(i) < 0) y += ForkBulge * Mathf.Sin(Mathf.Pi * f);
        return y;
    }

    /// <summary>The displayed height of a fork's path at share t of segment i.</summary>
    public float AltY(int i, float t)
    {
        var seg = Course.Segments[i];
        var (y0, y1) = (StartY[i], StartY[i + 1]);
        if (seg.Fork is null) return Mathf.Lerp(y0, y1, t);
        // a flying bolt arcs over the whole cut
        if (CutAt(i) is var ci && ci >= 0)
        {
            var (start, end) = Cuts[ci];
            var hs = CutShare(ci, Mathf.Lerp(StartX[i], StartX[i + 1], t));
            // The arc is measured on the whole bolt's x share, so it spans every segment of the
            // cut. Subtracting CutRise lifts it up the screen.
            return Mathf.Lerp(StartY[start], StartY[end + 1], hs) - CutRise * Mathf.Sin(Mathf.Pi * hs);
        }
        float y;
        switch (seg.Fork.Kind)
        {
            // a straight path beside a climb holds its height and climbs at the very end
            case SegmentKind.Run when seg.Kind == SegmentKind.Climb:
                // Example: at t = 0.925 the path is halfway from y0 to y1.
                y = t < 0.85f ? y0 : Mathf.Lerp(y0, y1, (t - 0.85f) / 0.15f);
                break;
            case SegmentKind.Fly when seg.Kind == SegmentKind.Run:
                y = Mathf.Lerp(y0, y1, t);
                break;
            default:
                y = Mathf.Lerp(y0, y1, t) - ForkBulge * Mathf.Sin(Mathf.Pi * t);
                break;
        }
        return y;
    }

    /// <summary>The index of the cut holding a segment, or -1.</summary>
    public int CutAt(int segment)
    {
        for (var c = 0; c < Cuts.Count; c++)
            if (segment >= Cuts[c].From && segment <= Cuts[c].To) return c;
        return -1;
    }

    /// <summary>How far distance x is through cut c, from 0 to 1.</summary>
    public float CutShare(int c, float x) =>
        Mathf.Clamp((x - StartX[Cuts[c].From]) / (StartX[Cuts[c].To + 1] - StartX[Cuts[c].From]), 0f, 1f);

    /// <summary>A racer's spot and lane; a racer on a flying bolt follows the bent cut when the curve is on.</summary>
    public (Vector2 Spot, float Lane) RacerSpot(double posMetres, float lane, bool onAlt, int segment)
    {
        var p = RacerPosition(posMetres, lane, onAlt, segment);
        // The bent curve works in lane units (1/LaneSpacing per pixel), so x goes in scaled and
        // comes back divided.
        if (onAlt && Hd2d.Hd2dCurve.Bent && CutAt(segment) is var c && c >= 0)
        {
            var hs = CutShare(c, p.X);
            const float px = 1f / LaneSpacing;
            var (cx, cu) = Hd2d.Hd2dCurve.Cut(StartX[Cuts[c].From] * px, StartX[Cuts[c].To + 1] * px, hs, lane);
            // The lane shift the curve returns moves y by LaneSpacing per lane.
            return (new Vector2(cx / px, p.Y + (cu - lane) * LaneSpacing), cu);
        }
        return (p, lane);
    }

    /// <summary>The ground's height at distance x: a glide's span sits at its landing's height.</summary>
    public float GroundY(float x)
    {
        var i = SegmentAt(x);
        // Past a glide's start the ground is already the landing height, not the falling line.
        return Course.Segments[i].Kind == SegmentKind.Fly && x > StartX[i] ? StartY[i + 1] : MainY(x);
    }

    /// <summary>The ground's height just to one side of x.</summary>
    public float SurfaceY(float x, bool right) => GroundY(right ? x + 0.01f : x - 0.01f);

    /// <summary>A racer's point: on the main line, or on the fork's path when onAlt.</summary>
    public Vector2 RacerPosition(double posMetres, float lane, bool onAlt, int segment)
    {
        var x = (float)posMetres * PxPerMetre;
        float y;
        // A racer marked onAlt on a segment with no fork falls back to the main line.
        if (onAlt && Course.Segments[segment].Fork is not null)
        {
            var t = Mathf.Clamp((x - StartX[segment]) / (StartX[segment + 1] - StartX[segment]), 0f, 1f);
            y = AltY(segment, t);
        }
        else
        {
            // Past the end, MainY holds the last height anyway. The cap only bounds the argument
            // passed in.
            y = MainY(Mathf.Min(x, TotalX + 2000f));
        }
        return new Vector2(x, y + lane * LaneSpacing);
    }
}

/// <summary>
/// Draws the track's plates through its renderer.
/// </summary>
public partial class TrackPlates : Node2D
{
    public TrackRenderer Track;

    public override void _Draw() => Track.DrawPlates(this);
}
