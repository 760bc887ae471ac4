/*
 * Points to one segment of a track's course by its zero-based index.
 */
using TorsaTec.Sim;

namespace TorsaTec.Design.Courses;

public sealed record SectionPlace(TrackInfo Track, int Index)
{
	public int Count => Track.Course.Segments.Length;

	/// <summary>
	/// With 5 segments, only Index 4 is last.
	/// </summary>
	public bool IsLast => Index == Count - 1;

	public Segment Segment => Track.Course.Segments[Index];
}
