using TorsaTec.Design.Jsonc;
using TorsaTec.Sim;

namespace TorsaTec.Design.Courses;

/// <summary>One place where two stretches of a course pass over each other. Each stretch is given by where it runs along
/// the track and by its section. X and Z are the middle of the place, and Rise is how far the second stretch lies above the first.</summary>
public sealed record Crossing(CrossingKind Kind, float AFrom, float ATo, int ASection, float BFrom, float BTo, int BSection, float X, float Z, float Rise)
{
    /// <summary>Bridges and shortcut flights are meant. Only a plain crossing is not.</summary>
    public bool Allowed => Kind != CrossingKind.Crossing;
}

/// <summary>Finds where a course's track comes back over itself, which of those places the scene declares as bridges
/// (<c>labels{set:bridge}</c>), and where a shortcut's flight passes over the track. It also describes them in words.</summary>
public static class CourseCrossings
{
    /// <summary>Legs closer together than this along the track, in metres, are neighbours and never count as crossing.</summary>
    public const float Neighbours = 64.32f;

    private const float Overlap = 0.25f;    // m; footprints that overlap by less than this count as apart

    public static IReadOnlyList<Crossing> Find(Course course, IReadOnlySet<string>? bridges = null)
        => Find(new CourseLayout(course), bridges);

    /// <summary>Every place where two legs of the track overlap, at least <see cref="Neighbours"/> apart along it, and every
    /// place where a shortcut flight passes over the track. The result is sorted by where along the track each place starts.
    /// <paramref name="bridges"/> names the segment labels that are meant to pass over one another.</summary>
    public static IReadOnlyList<Crossing> Find(CourseLayout layout, IReadOnlySet<string>? bridges = null)
    {
        Course course = layout.Course;
        var found = new List<Crossing>();
        int legs = layout.Count - 1;
        // With fewer than two legs there is nothing to pair, so the list stays empty.
        if (legs < 2) return found;

        var quad = new (float X, float Z)[legs][];
        for (int i = 0; i < legs; i++) quad[i] = Quad(layout, i, i + 1);
        var boxes = new (float MinX, float MaxX, float MinZ, float MaxZ)[legs];
        for (int i = 0; i < legs; i++) boxes[i] = Box(quad[i]);

        // The legs are sorted by the left edge of their box. The inner loop stops at the first leg whose box starts
        // right of this one, so not every pair is tried.
        var near = new HashSet<(int, int)>();
        int[] order = Enumerable.Range(0, legs).OrderBy(k => boxes[k].MinX).ToArray();
        for (int j = 0; j < order.Length; j++)
        {
            var a = boxes[order[j]];
            // The legs are sorted by MinX, so once a leg's box starts right of a.MaxX every later
            // leg does too, and the loop can stop there. The Z test below is the only other box
            // check.
            for (int k = j + 1; k < order.Length && boxes[order[k]].MinX <= a.MaxX; k++)
            {
                // p is always the earlier leg along the track, which the gap test above and the
                // clumping below rely on.
                int p = Math.Min(order[j], order[k]), q = Math.Max(order[j], order[k]);
                var b = boxes[order[k]];
                // Along[p + 1] is where leg p ends and Along[q] is where leg q starts, so this is
                // the gap along the track between the two legs. Legs closer than Neighbours, such
                // as the legs of one bend, are never paired.
                if (layout.Along[q] - layout.Along[p + 1] >= Neighbours && b.MinZ <= a.MaxZ && b.MaxZ >= a.MinZ
                    && Overlaps(quad[p], quad[q]))
                    near.Add((p, q));
            }
        }

        foreach (var group in Clumps(near))
        {
            // Leg k runs from sample k to sample k + 1, hence the + 1. For pairs (10,50) and
            // (12,53), stretch A covers samples 10–13 and stretch B covers samples 50–54.
            int a1 = group.Min(p => p.Item1), b1 = group.Max(p => p.Item1) + 1;
            int a2 = group.Min(p => p.Item2), b2 = group.Max(p => p.Item2) + 1;
            float x = 0, z = 0;
            foreach (var (p, q) in group)
            {
                var (px, pz) = Centre(quad[p]);
                var (qx, qz) = Centre(quad[q]);
                x += (px + qx) / 2;
                z += (pz + qz) / 2;
            }
            // Each stretch is named by the section at its middle sample.
            int a = layout.Section[(a1 + b1) / 2], b = layout.Section[(a2 + b2) / 2];
            // One bridge label on any sample of either stretch makes the whole clump a bridge.
            bool meant = bridges != null && Spans(layout, a1, b1).Concat(Spans(layout, a2, b2)).Any(s => bridges.Contains(course.Segments[s].Label));
            found.Add(new Crossing(meant ? CrossingKind.Bridge : CrossingKind.Crossing,
                layout.Along[a1], layout.Along[b1], a, layout.Along[a2], layout.Along[b2], b,
                x / group.Count, z / group.Count, Mean(layout.Height, a2, b2) - Mean(layout.Height, a1, b1)));
        }

        foreach (var (from, to) in Shortcuts(course))
        {
            float start = layout.Starts[from], end = layout.Starts[to + 1];
            var flight = Flight(layout, start, end);
            var hit = new List<int>();
            for (int k = 0; k < legs; k++)
                if (layout.Along[k + 1] > start + 32.16f && layout.Along[k] < end - 32.16f
                    && Overlaps(flight, quad[k]))
                    hit.Add(k);
            // A flight that passes over no leg adds no entry.
            if (hit.Count == 0) continue;
            float x = 0, z = 0;
            foreach (int k in hit) { var (px, pz) = Centre(quad[k]); x += px; z += pz; }
            int a = hit.Min(), b = hit.Max() + 1;
            found.Add(new Crossing(CrossingKind.Shortcut, start, end, from,
                layout.Along[a], layout.Along[b], layout.Section[(a + b) / 2], x / hit.Count, z / hit.Count, 0));
        }

        // When two places start at the same distance, the second stretch's start breaks the tie.
        return found.OrderBy(f => f.AFrom).ThenBy(f => f.BFrom).ToList();
    }

    /// <summary>Where the track's sides come closest: two samples at least <see cref="Neighbours"/> apart along the track
    /// whose headings differ by at least a right angle. Returns <c>null</c> when there is no such pair.</summary>
    public static (float Distance, int A, int B)? Closest(CourseLayout layout)
    {
        (float Distance, int A, int B)? best = null;
        var l0 = new (float, float)[layout.Count];
        var r0 = new (float, float)[layout.Count];
        for (int i = 0; i < layout.Count; i++)
        {
            l0[i] = layout.Beside(i, -2.88f);
            r0[i] = layout.Beside(i, 29.28f);
        }
        for (int i = 0; i < layout.Count; i++)
            for (int j = i + 1; j < layout.Count; j++)
            {
                // Samples are in order along the track. Pairs closer than Neighbours along the
                // track are skipped, because they belong to the same stretch.
                if (layout.Along[j] - layout.Along[i] < Neighbours) continue;
                // Headings are compared by their difference wrapped into half a turn either way, in the same units as MathF.PI.
                if (MathF.Abs(MathF.IEEERemainder(layout.Heading[j] - layout.Heading[i], 2 * MathF.PI)) < MathF.PI / 2) continue;
                float d = Distance(l0[i], r0[i], l0[j], r0[j]);
                if (best == null || d < best.Value.Distance) best = (d, i, j);
            }
        return best;
    }

    /// <summary>The crossings that are not meant.</summary>
    public static IReadOnlyList<Crossing> Problems(IEnumerable<Crossing> crossings)
        => crossings.Where(x => !x.Allowed).ToList();

    /// <summary>Every run of two or more consecutive shortcut flight segments that share the same fork condition. Each run is
    /// given as the index of its first and last segment.</summary>
    public static IEnumerable<(int From, int To)> Shortcuts(Course c)
    {
        Segment[] s = c.Segments;
        for (int i = 0; i < s.Length; i++)
        {
            if (!IsFlight(s[i])) continue;
            int last = i;
            while (last + 1 < s.Length && IsFlight(s[last + 1]) && s[last + 1].Fork.Requires == s[i].Fork.Requires) last++;
            // A lone flight segment is not a run and is not returned.
            if (last > i) yield return (i, last);
            // This jumps past the run, and the loop's i++ then moves on to the segment after it.
            i = last;
        }
    }

    /// <summary>
    /// A flight is a shortcut fork's straight or slope segment with a non-zero bend.
    /// </summary>
    private static bool IsFlight(Segment s) => s.Fork is { Kind: SegmentKind.Fly } && s.Bend != 0
        && s.Kind is SegmentKind.Run or SegmentKind.Climb;

    /// <summary>The ground that a shortcut's flight covers between two distances along the track. It is as wide as the track
    /// from one outer line to the other.</summary>
    public static (float X, float Z)[] Flight(CourseLayout layout, float from, float to)
        => [layout.At(from, -2.88f), layout.At(from, 29.28f),
            layout.At(to, 29.28f), layout.At(to, -2.88f)];

    /// <summary>The scene's labels a <c>labels{set:bridge}</c> declares: the crossings the designer has accepted.</summary>
    public static IReadOnlySet<string> Bridges(ContentWorkspace ws, string course)
        => AllBridges(ws).TryGetValue(course, out var b) ? b : new HashSet<string>();

    /// <summary>Every course's accepted crossings, gathered once for a workspace.</summary>
    public static IReadOnlyDictionary<string, IReadOnlySet<string>> AllBridges(ContentWorkspace ws)
    {
        var all = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
        foreach (string file in CourseBook.SceneFiles(ws))
        {
            foreach (JProp courseProp in JsoncDocument.Parse(ws.Read(file)).Root["courses"]?.Props ?? [])
            {
                var set = new HashSet<string>(StringComparer.Ordinal);
                // A course without labels gives an empty set, which still overrides any earlier
                // entry.
                foreach (JProp label in courseProp.Value["labels"]?.Props ?? [])
                    if (label.Value["set"]?.AsString() == "bridge") set.Add(label.Name);
                // If two scene files declare the same course, the file read later replaces the
                // earlier set; the sets are not merged.
                all[courseProp.Name] = set;
            }
        }
        return all;
    }

    /// <summary>A stretch, named by its section and measured along the track.</summary>
    public static string Stretch(Course c, int section, float from, float to)
        => $"{CourseBook.SectionName(c.Segments[section], section)} (section {section + 1}), {from:N0}–{to:N0} m";

    /// <summary>The closest approach that <see cref="Closest"/> found, in words.</summary>
    public static string ClosestWords(CourseLayout layout, (float Distance, int A, int B) close)
    {
        Course c = layout.Course;
        string Name(int s) => CourseBook.SectionName(c.Segments[s], s);
        int a = layout.Section[close.A], b = layout.Section[close.B];
        // When both samples fall in one section, the wording speaks of that section's own two
        // sides.
        return a == b ? $"{Name(a)}'s two sides come within {close.Distance:0} m" : $"{Name(a)} and {Name(b)} come within {close.Distance:0} m";
    }

    /// <summary>One crossing, in words.</summary>
    public static string Describe(Course c, Crossing x) => x.Kind switch
    {
        CrossingKind.Shortcut => $"The shortcut's flight over {Span(c, x)} passes over {Stretch(c, x.BSection, x.BFrom, x.BTo)}: meant, the fliers are in the air.",
        CrossingKind.Bridge =>
            $"{Stretch(c, x.BSection, x.BFrom, x.BTo)} crosses {Stretch(c, x.ASection, x.AFrom, x.ATo)} on a bridge: meant.",
        _ => $"The track crosses itself: {Stretch(c, x.BSection, x.BFrom, x.BTo)} runs over {Stretch(c, x.ASection, x.AFrom, x.ATo)}.",
    };

    /// <summary>One crossing, together with what to do about it.</summary>
    public static string Warning(Course c, Crossing x) => Describe(c, x)
        + " Make a bend gentler or shorter, or move it, so the two stretches stay apart (the Designer's map shows them in red); if one should pass over the other, give it the bridge set in its scene.";

    private static string Span(Course c, Crossing x)
    {
        int to = x.ASection;
        float end = c.Segments.Take(to + 1).Sum(s => s.Length);
        while (to + 1 < c.Segments.Length && end < x.ATo - 0.5f) end += c.Segments[++to].Length;
        return to == x.ASection ? $"section {x.ASection + 1}" : $"sections {x.ASection + 1}–{to + 1}";
    }

    /// <summary>The four corners of the leg from sample <c>l</c> to sample <c>r</c>, from one outer line to the other.</summary>
    private static (float X, float Z)[] Quad(CourseLayout layout, int l, int r)
        => [layout.Beside(l, -2.88f), layout.Beside(l, 29.28f),
            layout.Beside(r, 29.28f), layout.Beside(r, -2.88f)];

    private static (float X, float Z) Centre((float X, float Z)[] q) => (q.Average(p => p.X), q.Average(p => p.Z));

    private static IEnumerable<int> Spans(CourseLayout layout, int from, int to)
    {
        // The end is capped at the last sample, because b1 or b2 may point one past a stretch's
        // last leg.
        for (int i = from; i <= Math.Min(to, layout.Count - 1); i++) yield return layout.Section[i];
    }

    private static float Mean(float[] values, int from, int to)
    {
        float sum = 0;
        int n = 0;
        for (int i = from; i <= Math.Min(to, values.Length - 1); i++, n++) sum += values[i];
        // An empty range gives 0 rather than dividing by zero.
        return n == 0 ? 0 : sum / n;
    }

    /// <summary>The distance between the segments a–b and c–d. It is zero when they cross.</summary>
    private static float Distance((float X, float Z) a, (float X, float Z) b, (float X, float Z) c, (float X, float Z) d)
    {
        // Products must be strictly negative, so only a proper crossing returns zero here. When a
        // point lies on the other segment, its distance in the Min below is already zero.
        if (Math.Sign(Cross(a, b, c)) * Math.Sign(Cross(a, b, d)) < 0 && Math.Sign(Cross(c, d, a)) * Math.Sign(Cross(c, d, b)) < 0) return 0;
        return MathF.Min(MathF.Min(ToSegment(a, c, d), ToSegment(b, c, d)), MathF.Min(ToSegment(c, a, b), ToSegment(d, a, b)));
    }

    /// <summary>The distance from point <c>p</c> to the segment a–b.</summary>
    private static float ToSegment((float X, float Z) p, (float X, float Z) a, (float X, float Z) b)
    {
        float dx = b.X - a.X, dz = b.Z - a.Z, length2 = dx * dx + dz * dz;
        // A segment shorter than about 1 mm is treated as its point a. Otherwise t is clamped so
        // the nearest point stays on the segment.
        float t = length2 < 1e-6f ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Z - a.Z) * dz) / length2, 0f, 1f);
        float ex = a.X + dx * t - p.X, ez = a.Z + dz * t - p.Z;
        return MathF.Sqrt(ex * ex + ez * ez);
    }

    private static float Cross((float X, float Z) o, (float X, float Z) p, (float X, float Z) q)
        => (p.X - o.X) * (q.Z - o.Z) - (p.Z - o.Z) * (q.X - o.X);

    /// <summary>Whether two convex quads overlap (SAT over their edge normals).</summary>
    private static bool Overlaps((float X, float Z)[] a, (float X, float Z)[] b)
    {
        static bool Separated((float X, float Z)[] p, (float X, float Z)[] q)
        {
            for (int i = 0; i < p.Length; i++)
            {
                var (px, pz) = p[i];
                var (qx, qz) = p[(i + 1) % p.Length];
                float dx = qz - pz, dz = px - qx, n = MathF.Sqrt(dx * dx + dz * dz);
                // A near-zero edge, such as two equal corners, has no usable normal and is
                // skipped.
                if (n < 1e-4f) continue;
                dx /= n; dz /= n;
                float pLo = float.MaxValue, pHi = float.MinValue, qLo = float.MaxValue, qHi = float.MinValue;
                foreach (var (x, z) in p) { float d = x * dx + z * dz; pLo = MathF.Min(pLo, d); pHi = MathF.Max(pHi, d); }
                foreach (var (x, z) in q) { float d = x * dx + z * dz; qLo = MathF.Min(qLo, d); qHi = MathF.Max(qHi, d); }
                // Projections that overlap by less than Overlap count as a separating axis. Quads
                // that only touch, or graze each other by a hair, do not count as overlapping.
                if (MathF.Min(pHi, qHi) - MathF.Max(pLo, qLo) < Overlap) return true;
            }
            return false;
        }
        // Both quads' edge normals must be tried, because a gap may show only along an edge of the
        // second quad.
        return !Separated(a, b) && !Separated(b, a);
    }

    /// <summary>Axis-aligned bounds of a set of points.</summary>
    private static (float, float, float, float) Box((float X, float Z)[] q)
    {
        var r = (float.MaxValue, float.MinValue, float.MaxValue, float.MinValue);
        foreach (var (x, z) in q) r = (MathF.Min(r.Item1, x), MathF.Max(r.Item2, x), MathF.Min(r.Item3, z), MathF.Max(r.Item4, z));
        return r;
    }

    /// <summary>Groups pairs that lie within three legs of each other into clumps, so a long crossing reads as one place.</summary>
    private static List<List<(int, int)>> Clumps(HashSet<(int, int)> pairs)
    {
        var clumps = new List<List<(int, int)>>();
        var left = new HashSet<(int, int)>(pairs);
        foreach (var pair in pairs.OrderBy(p => p.Item1).ThenBy(p => p.Item2))
        {
            // Remove returns false when an earlier clump has already taken this pair, so each pair
            // ends up in exactly one clump.
            if (!left.Remove(pair)) continue;
            var clump = new List<(int, int)> { pair };
            var queue = new Queue<(int, int)>();
            queue.Enqueue(pair);
            while (queue.Count > 0)
            {
                (int Left, int Right) = queue.Dequeue();
                // This tries a 7 × 7 window around each pair, and the queue keeps growing from
                // each new member. A long crossing therefore joins into one clump even when its
                // two ends lie far more than three legs apart.
                for (int dl = -3; dl <= 3; dl++)
                    for (int dr = -3; dr <= 3; dr++)
                        if (left.Remove((Left + dl, Right + dr)))
                        {
                            clump.Add((Left + dl, Right + dr));
                            queue.Enqueue((Left + dl, Right + dr));
                        }
            }
            clumps.Add(clump);
        }
        return clumps;
    }
}
