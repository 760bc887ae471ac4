/*
 * Checks the course book and crossing finder. A section added before the final is written into the
 * course file, and deleting it restores the file text exactly. On a course that turns past a full
 * circle, the closest approach lies where headings cross.
 */
using TorsaTec.Design.Courses;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Design;

public class CourseBookTests
{
    [Fact]
    public void ASectionAddedAndDeletedIsWrittenBackInPlace()
    {
        using var repo = new RepoCopy();
        var ws = repo.Workspace();
        var track = CourseBook.Get(ws, "willow-bend");
        var before = ws.Read(track.File);
        var count = track.Course.Segments.Length;

        // Adds a section at the last index. The new one lands before the final, which stays last.
        var key = CourseBook.AddSection(ws, "willow-bend", count - 1);
        var grown = CourseBook.Get(ws, "willow-bend").Course;
        Assert.Equal(count + 1, grown.Segments.Length);
        Assert.Equal(SegmentKind.Final, grown.Segments[^1].Kind);
        Assert.Equal("New section", grown.Segments[^2].Label);

        CourseBook.DeleteSection(ws, key);
        // After the delete, the file text matches the original exactly, so the edit happened in
        // place.
        Assert.Equal(before, ws.Read(track.File));
        // The final section cannot be deleted.
        Assert.Throws<InvalidOperationException>(() => CourseBook.DeleteSection(ws, CourseBook.SectionKey("willow-bend", count - 1)));
    }

    [Fact]
    public void TheClosestApproachOfACourseThatTurnsPastAFullCircleIsWhereItCrosses()
    {
        // Three equal bends follow an opening straight, so the heading turns past a full circle
        // before the final.
        var course = new Course("loop", "Loop", "", "", [new Segment(SegmentKind.Run, 100),
            new Segment(SegmentKind.Run, 150, Bend: 4), new Segment(SegmentKind.Run, 150, Bend: 4),
            new Segment(SegmentKind.Run, 150, Bend: 4), new Segment(SegmentKind.Final, 100)]);
        var layout = new CourseLayout(course);
        // Closest returns null when nothing comes near; here it must find a pair of course points
        // a and b.
        var (_, a, b) = CourseCrossings.Closest(layout)!.Value;
        // At the closest approach the headings are at least a right angle apart, with a small
        // tolerance.
        Assert.True(MathF.Cos(layout.Heading[b] - layout.Heading[a]) <= 0.001f);
    }
}
