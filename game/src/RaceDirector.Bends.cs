using TorsaTec.Sim;

namespace TorsaTec.Game;

public sealed partial class RaceDirector
{
    private static readonly float[] PairHighs = [40f, 50f];
    private static readonly float[] PairTurns = [45f, 58f];

    public static float PitchAdd = 10f;

    internal static (double x, double y, double z) Eye(Look l)
    {
        // Degrees are turned into radians, and the result is a unit vector with y up and z forward
        // at yaw 0.
        var a = l.Yaw * Math.PI / 180;
        var b = l.Pitch * Math.PI / 180;
        return (Math.Cos(b) * Math.Sin(a), Math.Sin(b), Math.Cos(b) * Math.Cos(a));
    }

    // What the shot-merging steps below share: the shots merged so far, each with how long it holds.
    private struct P { public List<(Shot Shot, double Held)> Merged; }

    // The frame the rank step below reads.
    private struct A { public Frame f; }

    private double HeldFor(int i, ref P a) => a.Merged[i].Shot.End - a.Merged[i].Shot.Start;

    private void Absorb(int a, Shot merged, ref P b)
    {
        // The merged shot replaces the pair: it takes slot a, and the slot after it is removed.
        b.Merged[a] = (merged, merged.End - merged.Start);
        b.Merged.RemoveAt(a + 1);
    }

    // It's your own horse's run, cut to looking the wrong way.
    private bool Mistimed(Shot x, ref P a) =>
        (x.Kind == Kind.Yours || ((x.Kind == Kind.Duel || x.Kind == Kind.Push) && x.Subjects.Contains(Yours)))
            && LookOf(x).Yaw != 0;

    private bool Covers(Shot taker, int n, bool after, ref P a)
    {
        var t = a.Merged[n].Shot;
        return t.Kind switch
        {
            Kind.Pack or Kind.Leaders or Kind.Overview or Kind.Rail or Kind.Bend or Kind.Swimmers or Kind.Sky => true,
            Kind.Yours => LookOf(t).Yaw != 0 || LookOf(taker).Yaw == 0,
            Kind.Profile or Kind.Climbers or Kind.Wall or Kind.Ahead or Kind.Fliers => LookOf(taker).Yaw == 0,
            // A finish only yields to a winner cut after it.
            Kind.Finish => taker.Kind == Kind.Winner && after,
            _ => false,
        };
    }

    /// <summary>Whether a weather is bad — rain or a storm, not sunshine.</summary>
    internal static bool Bad(Weather w) => w is Weather.Rain or Weather.Sandstorm or Weather.Snow;

    /// <summary>
    /// The kind a segment reads as on this cut — the segment itself, unless the cut takes the
    /// alternate road and the segment has a fork, which then reads as the fork's kind.
    /// </summary>
    internal static SegmentKind Fork(Segment seg, bool alt) =>
        alt && seg.Fork is not null ? seg.Fork.Kind : seg.Kind;

    // Who is where, in rank order.
    internal static int[] Order(Frame f) => Enumerable.Range(0, f.Racers.Length).OrderBy(i => f.Racers[i].Rank).ToArray();

    // Up to the next quarter.
    internal static double NextBeat(double t) => Math.Ceiling(t / 0.25) * 0.25;

    // A racer's rank, or last when this frame doesn't hold it.
    private static int RankAt(int i, ref A a) => i >= 0 && i < a.f.Racers.Length ? a.f.Racers[i].Rank : 99;

    /// <summary>
    /// These kinds may sit under another cut, much as the wide kinds in Covers always yield.
    /// </summary>
    internal static bool Covered(Kind k) => k is Kind.Pack or Kind.Leaders or Kind.Overview or
        Kind.Rail or Kind.Yours or Kind.Swimmers;

    // One cut.
    public sealed record Shot(
        double Start, double End, Kind Kind, int[] Subjects,
        float? Yaw = null, float? Lens = null, float? Pitch = null, double? At = null);

    // Where the lens points (yaw and pitch in degrees) and what it sees through.
    public readonly record struct Look(float Yaw, float Pitch,
        float Near, float MaxPull, float Widest, float Lens = 36f);

    public readonly record struct Move(float Yaw, float Pitch, float Near);

    public sealed record Prop(
        double Line, int First, int Last,
        IReadOnlyList<(double At, bool Wall, int By)> Changes);

    // Degrees a bend turns, by its step.
    public static readonly double[] BendTurns = [0, 25, 40, 60, 150];

    private sealed class Bends
    {
        /// <summary>
        /// Tightest and TightestSwitchback are curvatures in 1/length, so a switchback bend may
        /// curve as tightly as radius 72 where others stop at radius 108.
        /// </summary>
        private const double Spill = 0.05, EaseShare = 0.3, Tightest = 1 / 108.0, Before = 200, TightestSwitchback = 1 / 72.0;

        public Bends(Course course)
        {
            var at = 0.0;
            for (var i = 0; i < course.Segments.Length; i++)
            {
                // Bend sizes past the last step are clamped to the tightest step, and the sign of
                // Bend only picks the direction.
                var step = Math.Min(Math.Abs(course.Segments[i].Bend), BendTurns.Length - 1);
                if (step != 0)
                {
                    var ang = BendTurns[step] * Math.PI / 180;
                    var length = course.Segments[i].Length;
                    var curve = Switchback(course, i) ? TightestSwitchback : Tightest;
                    // A bend spreads over at least 1.1 times its segment, and further when its
                    // turn at 0.7 of the tightest curvature needs more room. For example, a 60
                    // degree bend turns 1.047 radians, so it needs 1.047 / (0.7 / 108), about 162
                    // units of course.
                    var reach = Math.Max(length * 1.1, ang / (.7 * curve));
                    // Each bend is centred on the midpoint of its segment.
                    _turns.Add((at + length / 2, reach, ang * Math.Sign(course.Segments[i].Bend)));
                    // Left is set for a negative Bend, whose total turn is negative.
                    Ramps.Add((i, at + length / 2 - reach / 2, at + length / 2 + reach / 2, course.Segments[i].Bend < 0));
                }
                at += course.Segments[i].Length;
            }
            // The table runs Before units ahead of the start and about 200 past the end, one
            // sample per unit of distance, so any s in that range maps to an index by rounding s +
            // Before.
            var n = (int)(at + 400) + 2;
            var x = new double[n]; var z = new double[n]; var th = new double[n];
            _x = x; _z = z; _th = th;
            for (var j = 0; j < n; j++) th[j] = Turned(j - Before);
            for (var j = 1; j < n; j++)
            {
                // Stepping along the mean of the two neighbouring headings traces each unit of the
                // course more closely than using either end alone.
                var h = (th[j - 1] + th[j]) / 2;
                x[j] = x[j - 1] + Math.Cos(h);
                // Z is subtracted, so a positive heading turns the trace toward negative z.
                z[j] = z[j - 1] - Math.Sin(h);
            }
        }

        public readonly List<(int Segment, double InS, double OutS, bool Left)> Ramps = [];
        private readonly List<(double At, double Reach, double Total)> _turns = [];
        private readonly double[] _x, _z, _th;

        private double Turned(double s)
        {
            var sum = 0.0;
            foreach (var (at, reach, total) in _turns)
            {
                // This is the share of this bend done by distance s, clamped so a bend adds
                // nothing before its reach and its full turn after it.
                var f = Math.Clamp((s - (at - reach / 2)) / reach, 0, 1);
                // This is 1 / 0.7, so the eased turn reaches exactly 1 at f = 1 when the straight
                // middle keeps a steady slope.
                const double ease = 1.4285714285714286;
                sum += total * (f < EaseShare ? ease * f * f / Ease
                    : f > .7 ? 1 - ease * (1 - f) * (1 - f) / Ease
                    : ease * (PropMost + f - EaseShare));
            }
            return sum;
        }

        // The heading the course has built by s.
        public double Heading(double s) => _th[Math.Clamp((int)Math.Round(s + Before), 0, _th.Length - 1)];
        public (double, double) Point(double s, double across)
        {
            // The index is clamped, so a distance outside the table reads the nearest end of the
            // course.
            var i = Math.Clamp((int)Math.Round(s + Before), 0, _th.Length - 1);
            return (_x[i] + Math.Sin(_th[i]) * across, _z[i] + Math.Cos(_th[i]) * across);
        }
        public double Angle((double, double) camera, double s, double across, bool far = false)
        {
            var (px, pz) = Point(s, across);
            var th = Heading(s);
            var dx = camera.Item1 - px; var dz = camera.Item2 - pz;
            // The result is in degrees. Far flips the forward axis, so the angle is measured from
            // behind the point.
            return Math.Atan2(dx * Math.Cos(th) - dz * Math.Sin(th),
                (far ? -1 : 1) * (dx * Math.Sin(th) + dz * Math.Cos(th))) * 180 / Math.PI;
        }
    }

    // The draws a cut adds only while it holds; Late says how far behind a span's start the
    // lay may still begin.
    private readonly partial record struct Extra(double T, Kind Kind, int[] Subjects, double Late = 2.5);
}
