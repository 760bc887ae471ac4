
namespace TorsaTec.Sim;

/// <summary>
/// Auto-suggests a cheer plan from the course profile: one push on the course's longest shape that the
/// species grades well on, and one on the final stretch for entries with plenty of stamina.
/// </summary>
public static class CheerPlanner
{
    /// <summary>
    /// Only the four shape kinds are compared. The Final push depends only on stamina.
    /// </summary>
    public static CheerPush[] Suggest(Species s, Course course)
    {
        // Grades of 2 or below count as suitable, since a lower grade value is better. Ties in
        // total length go to the lower kind.
        var shapes = course.Segments
            .Where(seg => seg.Kind is SegmentKind.Run or SegmentKind.Swim or SegmentKind.Fly or SegmentKind.Climb)
            .GroupBy(seg => seg.Kind)
            .Select(g => (Kind: g.Key, Length: g.Sum(x => x.Length)))
            .Where(k => (int)s.Grades.For(k.Kind) <= 2) // a course shape the species grades poorly on is no shape of theirs to address
            .OrderByDescending(k => k.Length)
            .ThenBy(k => k.Kind)
            .ToList();

        var pushes = new List<CheerPush>();
        if (shapes.Count > 0) pushes.Add(new CheerPush(shapes[0].Kind, 1)); // the longest suitable shape gets a push
        if (s.Stats.Stamina >= 600) pushes.Add(new CheerPush(SegmentKind.Final, 1)); // stayers push in the final too
        return pushes.ToArray();
    }
}
