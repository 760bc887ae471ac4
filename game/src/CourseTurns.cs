using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;
using static TorsaTec.Sim.Course;

namespace TorsaTec.Game;

/// <summary>Turns that shape racing, read from a course's segments.</summary>
public static class CourseTurns
{
    // The geometry hints on a segment come from different decisions: chicanes
    // are drawn by a loop, and banking, downhill and k-turns by per-course
    // landmark maps. Plenty of SLoop bends carry none of them, so a road with no
    // fork can still be a chicane and one beside a fork need not.
    public static bool Flat(Segment s) =>
        s.Kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final;
    /// <summary>
    /// A bend counts only on a flat kind of segment, and only when its Bend is not zero; the sign
    /// gives the sense and the size gives the sharpness.
    /// </summary>
    static bool Bent(Segment s) => s.Bend != 0 && Flat(s);

    /// <summary>True where a sharp bend sits beside a loop.</summary>
    public static bool SwitchbackAt(Course c, int i)
    {
        Segment[] s = c.Segments;
        // The index is bounds-checked here, so callers may pass one before the start or past the
        // end and simply get false.
        return i >= 0 && i < s.Length && Math.Abs(s[i].Bend) >= 4 &&
            (i > 0 && s[i - 1].Kind == SegmentKind.Climb ||
             i + 1 < s.Length && s[i + 1].Kind == SegmentKind.Climb);
    }

    /// <summary>The turns the course's segments make.</summary>
    public static IReadOnlyList<CourseTurn> Of(Course c)
    {
        Segment[] segs = c.Segments;
        var turns = new List<CourseTurn>();
        for (int i = 0; i < segs.Length; i++)
        {
            Segment s = segs[i];
            // Switchbacks joined by loops are one item: a switchback that
            // continues a run from two segments back is not counted again.
            if (SwitchbackAt(c, i) && !(i >= 2 && SwitchbackAt(c, i - 2) &&
                segs[i - 1].Kind == SegmentKind.Climb))
            {
                // Walk forward to the end of the run.
                int first = i;
                // Steps two at a time because a run alternates switchback, loop, switchback. For
                // segments 3, 5 and 7 sharp with loops at 4 and 6, the run found at 3 ends at 7.
                while (first + 2 < segs.Length &&
                    segs[first + 1].Kind == SegmentKind.Climb &&
                    SwitchbackAt(c, first + 2)) first += 2;
                // A loop that trails the last switchback belongs to the run, as does one that
                // leads it below.
                if (first + 1 < segs.Length && segs[first + 1].Kind == SegmentKind.Climb) first++;
                int start = i > 0 && segs[i - 1].Kind == SegmentKind.Climb ? i - 1 : i;
                // Zero bends, such as most loops, are dropped before comparing, so a loop does not
                // make the run look opposed.
                bool opposed = Enumerable.Range(start, first - start + 1).Select(k => Math.Sign(segs[k].Bend))
                    .Where(x => x != 0).Distinct().Count() > 1; // bends in both senses: no single direction
                turns.Add(new CourseTurn(TurnKind.Switchbacks, start, first - start + 1,
                    opposed ? 0 : Math.Sign(s.Bend)));
            }

            // Switchbacks are checked before this, since a loop segment is not Bent yet can still
            // open a run.
            if (!Bent(s)) continue;
            // A sharp bend away from a loop is a hairpin.
            if (Math.Abs(s.Bend) >= 4 && !SwitchbackAt(c, i))
                turns.Add(new CourseTurn(TurnKind.Hairpin, i, 1, Math.Sign(s.Bend)));
            // An S is two bends of opposite sense. Check the pair from its first
            // end only, so one S is one item.
            if (!Opposite(c, i - 1) && Opposite(c, i))
            {
                // The S grows while each next pair keeps alternating. A bend sequence of +2, -2,
                // +2 gives an S of three segments starting at i.
                int j = i + 1;
                while (Opposite(c, j)) j++;
                // An S that starts at a fork is also a shortcut.
                if (s.Fork != null) turns.Add(new CourseTurn(TurnKind.Shortcut, i, j - i + 1, 0));
                turns.Add(new CourseTurn(TurnKind.SBend, i, j - i + 1, 0));
            }
            // Banked and downhill are tagged independently of the shape checks above, so one
            // segment can add several items.
            if (s.Banked) turns.Add(new CourseTurn(TurnKind.Banked, i, 1, Math.Sign(s.Bend)));
            if (s.Downhill) turns.Add(new CourseTurn(TurnKind.Downhill, i, 1, Math.Sign(s.Bend)));
            // A bend in an S, or one already banked or running downhill, is
            // named by that.
            if (Math.Abs(s.Bend) == 3 && !InS(c, i) && !s.Banked && !s.Downhill)
                turns.Add(new CourseTurn(TurnKind.Tight, i, 1, Math.Sign(s.Bend)));
        }
        return turns;
    }

    /// <summary>
    /// A pair is opposite only when both are Bent and their Bends have opposite signs, since the
    /// product is then negative. Out-of-range indexes give false.
    /// </summary>
    static bool Opposite(Course c, int i) =>
        i >= 0 && i + 1 < c.Segments.Length &&
        Bent(c.Segments[i]) && Bent(c.Segments[i + 1]) &&
        c.Segments[i].Bend * c.Segments[i + 1].Bend < 0;
    static bool InS(Course c, int i) => Opposite(c, i - 1) || Opposite(c, i);

    /// <summary>How many of a kind this course has.</summary>
    public static int Count(Course c, TurnKind kind) => Of(c).Count(t => t.Kind == kind);

    /// <summary>The course's characteristic turn and how many it has: the first
    /// kind in order that the course has, or null on a course with none.</summary>
    public static (TurnKind Kind, int Count)? Signature(Course c)
    {
        // Kinds are tried in the enum's declared order, so that order sets which kind is the
        // signature and not the largest count.
        IReadOnlyList<CourseTurn> turns = Of(c);
        foreach (TurnKind kind in Enum.GetValues<TurnKind>())
        {
            int n = turns.Count(t => t.Kind == kind);
            if (n > 0) return (kind, n);
        }
        return null;
    }

    /// <summary>The centre line with a position every
    /// <paramref name="step"/> metres. <paramref name="sections"/> names the
    /// segment each position lies in.</summary>
    public static (float X, float Y)[] Shape(Course c, float step, out int[] sections)
    {
        int length = c.Length;
        // There are always at least two points, even for a zero-length course. With a length of
        // 100 and a step of 30, Ceiling(3.33)+1 gives 5 points, the last clamped to 100.
        int n = Math.Max(2, (int)Math.Ceiling(length / step) + 1);
        var pts = new (float X, float Y)[n];
        sections = new int[n];
        // Both arrays are prefix sums: starts[k] is the distance to segment k, and turnAt[k] is
        // the heading in radians on entering it.
        float[] starts = new float[c.Segments.Length + 1];
        float[] turnAt = new float[c.Segments.Length + 1];
        for (int k = 0; k < c.Segments.Length; k++)
        {
            Segment seg = c.Segments[k];
            starts[k + 1] = starts[k] + seg.Length;
            turnAt[k + 1] = turnAt[k] + Turn(seg);
        }
        // The heading is interpolated linearly through the segment. Max(1, ...) keeps a
        // zero-length segment from dividing by zero.
        float Heading(float at, int r) => turnAt[r] + Turn(c.Segments[r]) *
            Math.Clamp((at - starts[r]) / Math.Max(1, c.Segments[r].Length), 0f, 1f);
        int cs = 0;
        float start = 0, heading = 0;
        for (int i = 0; i < n; i++)
        {
            float d = Math.Min(i * step, length);
            while (cs < c.Segments.Length - 1 && d >= starts[cs + 1]) cs++;
            sections[i] = cs;
            float h = Heading(d, cs);
            if (i > 0)
            {
                // Stepping along the mean of the old and new headings follows an arc more closely
                // than either end alone. Y is subtracted, so a positive turn bends the line upward
                // on screen.
                float mid = (heading + h) / 2, ds = d - start;
                pts[i] = (pts[i - 1].X + ds * MathF.Cos(mid), pts[i - 1].Y - ds * MathF.Sin(mid));
            }
            heading = h;
            start = d;
        }
        return pts;
    }

    /// <summary>
    /// A Bend larger than the table is clamped to its last entry.
    /// </summary>
    static float Turn(Segment s) => Math.Sign(s.Bend) * BendDegrees[Math.Min(Math.Abs(s.Bend), BendDegrees.Length - 1)] * MathF.PI / 180;
}
