using TorsaTec.Sim;

namespace TorsaTec.Design.Courses;

/// <summary>
/// The course laid out as the spectator sees it: a strip of ground 32 metres wide and
/// along-course, curving wherever a segment bends.
/// </summary>
/// <remarks>
/// Distances along the course are the simulation's own, so a replay and this view agree.
/// </remarks>
public sealed class CourseLayout
{
    /// <summary>Along-course spacing of the centreline samples.</summary>
    public const float UnitMetres = 2.4f;

    /// <summary>Lane 1's inner edge — the far wall.</summary>
    public const float FarEdge = -2.88f;

    /// <summary>The near wall.</summary>
    public const float NearEdge = 29.28f;

    /// <summary>Width across the ground, wall to wall.</summary>
    public const float Width = NearEdge - FarEdge;

    /// <summary>Along-course spacing of the samples <see cref="Beside"/> returns.</summary>
    public const float Step = UnitMetres;

    private const float Spill = 0.05f;

    /// <summary>
    /// The sharpest the ground is allowed to curve, in radians of turning per step.
    /// </summary>
    private const float MaxCurvature = 1f / 45f;

    /// <summary>
    /// The sharpest a switchback bend is allowed to curve, in radians of turning per step.
    /// </summary>
    private const float SwitchbackCurvature = 1f / 30f;

    /// <summary>Steps per pixel of the laid-out strip.</summary>
    private const float U = 1f / (PxPerMetre * UnitMetres);

    /// <summary>Scale of the laid-out strip, in pixels per metre of segment length.</summary>
    private const float PxPerMetre = 10f;

    /// <summary>Ground laid out beyond the course's end, in pixels.</summary>
    private const float RunOutPx = 3000f;

    /// <summary>Further ground laid out beyond the course, in pixels.</summary>
    private const float RunUpPx = 2000f;

    private const float DegToRad = MathF.PI / 180f;

    /// <summary>A segment's height change as a share of its length: a 54 m uphill straight rises 40 m.</summary>
    private const float ClimbRise = 0.75f;

    /// <summary>A segment's height change as a share of its length: a 20 m gliding descent falls 7 m.</summary>
    private const float GlideFall = 0.35f;

    /// <summary>A segment's height change as a share of its length: a 33 m downhill falls 3.2 m.</summary>
    private const float DownhillFall = 0.096f;

    public Course Course { get; }

    /// <summary>Metres travelled along the course when each sample is set: the sim's own running total, so a horse's place can be passed to <see cref="At"/> unconverted.</summary>
    public float[] Along { get; }

    /// <summary>Across- and along-ground coordinates of each sample's centreline, in metres.</summary>
    public float[] X { get; }

    /// <summary><see cref="X"/>'s along-ground counterpart.</summary>
    public float[] Z { get; }

    /// <summary>Heading of each sample, in radians — where <see cref="Beside"/> leans.</summary>
    public float[] Heading { get; }

    /// <summary>Height of the centreline relative to the course's start, in metres.</summary>
    public float[] Height { get; }

    /// <summary>Segment each sample lies in.</summary>
    public int[] Section { get; }

    /// <summary>Where each segment starts along the course, in metres, with the course's end last.</summary>
    public float[] Starts { get; }

    public int Count => Along.Length;

    public CourseLayout(Course course)
    {
        Course = course;
        var segments = course.Segments;
        int n = segments.Length;

        var startX = new float[n + 1];
        // Segment starts in pixels. With U = 1/24 steps per pixel, a 54 m segment (540 px) spans
        // 22.5 steps.
        for (int i = 0; i < n; i++) startX[i + 1] = startX[i] + segments[i].Length * PxPerMetre;
        float end = startX[startX.Length - 1];

        // Past the run-up and run-out, with 100 steps to spare.
        float x0 = (end + RunOutPx + RunUpPx) * U + 100f;

        // The samples are laid on a grid of whole steps from a floored start.
        float start = -266.6667f;
        float cell = 1f;
        float x00 = MathF.Floor(start);
        int count = (int)MathF.Ceiling((x0 - x00) / cell) + 1;
        var heading = Headings(course, startX, x00, count);
        var gridX = new float[count];
        var gridZ = new float[count];
        gridX[0] = x00;
        for (int i = 1; i < count; i++)
        {
            // Each step advances along the mean of the headings at its two ends, which keeps the
            // integrated path close to the eased curve.
            float a = (heading[i - 1] + heading[i]) / 2f;
            gridX[i] = gridX[i - 1] + MathF.Cos(a);
            // A positive heading moves the path towards negative Z.
            gridZ[i] = gridZ[i - 1] - MathF.Sin(a);
        }

        // The first whole step at or after 0, so the kept samples begin at the course's start.
        int first = (int)MathF.Ceiling(-x00);
        int last = (int)MathF.Floor(end * U - x00);
        int kept = last - first + 1;
        // When the end does not fall on a whole step, one more sample is kept and placed exactly
        // at the end.
        var tail = x00 + first + (kept - 1) < end * U - 0.001f;
        if (tail) kept++;

        Along = new float[kept];
        X = new float[kept];
        Z = new float[kept];
        Heading = new float[kept];
        Height = new float[kept];
        Section = new int[kept];
        for (int i = 0; i < kept; i++)
        {
            float ax = i >= kept - 1 && tail ? end * U : x00 + first + i;
            float p = ax - x00;
            // Kept below count − 2 so cell0 + 1 stays inside the grid.
            int cell0 = Math.Min((int)MathF.Floor(p), count - 2);
            float f = p - cell0;
            // Along is the step position times UnitMetres, so sample i sits at about i · 2.4 m.
            // IndexAt relies on this.
            Along[i] = ax * UnitMetres;
            X[i] = (gridX[cell0] + (gridX[cell0 + 1] - gridX[cell0]) * f) * UnitMetres;
            Z[i] = (gridZ[cell0] + (gridZ[cell0 + 1] - gridZ[cell0]) * f) * UnitMetres;
            Heading[i] = heading[cell0] + (heading[cell0 + 1] - heading[cell0]) * f;
        }

        Starts = new float[n + 1];
        var drop = new float[n + 1];
        for (int i = 0; i < n; i++)
        {
            var seg = segments[i];
            Starts[i + 1] = Starts[i] + seg.Length;
            float perMetre = seg.Kind switch
            {
                SegmentKind.Climb => ClimbRise,
                SegmentKind.Fly => -GlideFall,
                _ when seg.Downhill && seg.Kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final => -DownhillFall,
                _ => 0f,
            };
            // Running height at each segment start: climbs rise, glides and downhill straights,
            // takes or probes fall, and everything else stays level.
            drop[i + 1] = drop[i] + seg.Length * perMetre;
        }

        int s = 0;
        for (int k = 0; k < kept; k++)
        {
            float d = Along[k];
            while (s < n - 1 && d >= Starts[s + 1]) s++;
            Section[k] = s;
            // The Max(1, …) guards a zero-length segment against division by zero. The clamp holds
            // samples past the end at the last segment's final height.
            float f = Math.Clamp((d - Starts[s]) / Math.Max(1, segments[s].Length), 0f, 1f);
            Height[k] = drop[s] + (drop[s + 1] - drop[s]) * f;
        }
    }

    /// <summary>The sample a metre along the course sits in.</summary>
    public int IndexAt(float metres) => Math.Clamp((int) MathF.Round(metres / UnitMetres), 0, Count - 1);

    /// <summary>
    /// Across- and along-ground coordinates of the ground <paramref name="across"/>
    /// metres out from sample <paramref name="k"/>'s centreline, along the sample's own heading.
    /// </summary>
    public (float X, float Z) Beside(int k, float across)
    {
        float h = Heading[k];
        // At heading 0 the offset lies purely along +Z, at right angles to the direction of
        // travel, which is +X.
        return (X[k] + MathF.Sin(h) * across, Z[k] + MathF.Cos(h) * across);
    }

    /// <summary>The ground midway between the walls beside sample <paramref name="k"/>.</summary>
    public (float X, float Z) Middle(int k) => Beside(k, (NearEdge + FarEdge) / 2f);

    /// <summary>The ground <paramref name="across"/> metres out from the centreline,
    /// <paramref name="metres"/> travelled along the course.</summary>
    public (float X, float Z) At(float metres, float across)
    {
        float GridF = Math.Clamp(metres / UnitMetres, 0f, Count - 1);
        // Kept at Count − 2 so k + 1 is always a valid sample. Metres outside the course clamp to
        // the first or last span.
        int k = Math.Min((int) GridF, Count - 2);
        var (xa, za) = Beside(k, across);
        var (xb, zb) = Beside(k + 1, across);
        // The 0.001 floor guards against a zero gap between samples, and f stays within the span.
        float f = Math.Clamp((metres - Along[k]) / Math.Max(0.001f, Along[k + 1] - Along[k]), 0f, 1f);
        return (xa + (xb - xa) * f, za + (zb - za) * f);
    }

    /// <summary>
    /// The heading of each of the <paramref name="n"/> samples laid on the shared grid
    /// from <paramref name="x0"/>: every bend's turn eased in over its span, and the spans
    /// widened until no sample turns faster than its curvature cap allows.
    /// </summary>
    private static float[] Headings(Course course, float[] startX, float x0, int n)
    {
        var segments = course.Segments;

        // Each bend turns the heading by its grade's angle, eased over a span wide
        // enough for its curvature cap.
        var banks = new List<(float From, float Area, float Angle)>();
        var weights = new List<float>();
        for (int i = 0; i < segments.Length; i++)
        {
            int weight = segments[i].Bend;
            // Bends beyond the table's range are treated as the sharpest grade. A Bend of 0 adds
            // no turn.
            int grade = Math.Min(Math.Abs(weight), Turns.Length - 1);
            if (grade == 0) continue;

            float angle = Turns[grade] * DegToRad * Math.Sign(weight);
            float from = startX[i] * U, to = startX[i + 1] * U;
            float cap = Switchback(course, i) ? SwitchbackCurvature : MaxCurvature;
            // Smooth rises at 1/(1 − Ease) = 1/0.7 at its steepest, so a bend turns by at most
            // |angle| / (0.7 · area) per step. Choosing area ≥ |angle| / (0.7 · cap) keeps that
            // within the cap. For a 60° grade (1.047 rad) with cap 1/45, that is about 67.3 steps.
            // The span is also never less than 110% of the segment's own length.
            float area = MathF.Max((to - from) * 1.1f, MathF.Abs(angle) / (0.7f * cap));
            weights.Add(cap);
            banks.Add(((from + to) / 2f, area, angle));
        }

        var heading = new float[n];
        // At most 40 rounds of widening, each growing an offending bend's span by 8%, so a span
        // can grow to about 1.08^40 ≈ 21.7 times its first width. The headings from the last round
        // are returned even if some sample still turns too fast.
        for (int round = 0; round < 40; round++)
        {
            for (int k = 0; k < n; k++)
            {
                float t = x0 + k;
                float across = 0f;
                foreach (var (mid, width, rad) in banks)
                    across += rad * Smooth((t - (mid - width / 2f)) / width);

                heading[k] = across;
            }

            // The sharpest turn the course has anywhere, measured across two steps
            // rather than one.
            int worst = -1;
            float more = 0f;
            for (int k = 1; k + 1 < n; k++)
            {
                float t = x0 + k;
                float allowed = MaxCurvature;
                for (int i = 0; i < banks.Count; i++)
                    if (MathF.Abs(t - banks[i].From) < banks[i].Area / 2f) allowed = MathF.Max(allowed, weights[i]);
                // Central difference over two steps, halved to give turning per step. The extra 2%
                // lets a bend sitting exactly at its cap pass.
                float drawn = MathF.Abs(heading[k + 1] - heading[k - 1]) / 2f / (allowed * 1.02f);
                // Only samples over their cap (drawn > 1) count. When every sample is within its
                // cap, worst stays -1 and the loop stops.
                if (drawn > MathF.Max(1f, more)) (worst, more) = (k, drawn);
            }

            if (worst < 0) break;

            // Widen every bend that spans the worst sample and lay the headings out again.
            float at = x0 + worst;
            for (int i = 0; i < banks.Count; i++)
                if (MathF.Abs(at - banks[i].From) < banks[i].Area / 2f)
                     banks[i] = (banks[i].From, banks[i].Area * 1.08f, banks[i].Angle);
        }

        return heading;
    }

    /// <summary>
    /// Whether segment <paramref name="i"/> is a bend of the sharpest grade with a
    /// <see cref="SegmentKind.Climb"/> segment beside it.
    /// </summary>
    public static bool Switchback(Course course, int i)
    {
        var segments = course.Segments;
        // Only the sharpest grade, |Bend| ≥ 4, can be a switchback.
        if (Math.Abs(segments[i].Bend) < Turns.Length - 1) return false;
        return (i > 0 && segments[i - 1].Kind == SegmentKind.Climb)
            || (i + 1 < segments.Length && segments[i + 1].Kind == SegmentKind.Climb);
    }

    /// <summary>How far through its span a bend has turned: an ease-in over the first
    /// <see cref="Ease"/> of it, a straight run, and an ease-out over the last.</summary>
    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // The three pieces meet with equal value and slope at t = 0.3 and t = 0.7, and Smooth(1) =
        // 1, so each bend adds exactly its full angle. For example, Smooth(0.3) ≈ 0.214.
        return t < Ease
            ? 1f / (1f - Ease) * t * t / (2f * Ease)
            : t > 1f - Ease
            ? 1f - 1f / (1f - Ease) * (1f - t) * (1f - t) / (2f * Ease)
            : 1f / (1f - Ease) * (Ease / 2f + t - Ease);
    }
    private const float Ease = 0.3f;

    /// <summary>Degrees turned through by each bend grade.</summary>
    private static readonly float[] Turns = [0, 25, 40, 60, 150];
}
