using TorsaTec.Sim;

namespace TorsaTec.Design.Courses;

/// <summary>
/// One track entry in the designer: the generated Course, its region and venue,
/// its distance class and its serialized JSON.
/// </summary>
public sealed record TrackInfo(
    Course Course,
    string Region,
    string Venue,
    DistanceClass Distance,
    string Json,
    RunningStyle? Favours = null) {
    /// <summary>True when the track belongs to a region.</summary>
    public bool IsRegion => Region != "";

    /// <summary>The file the designer should write for this track (`""` when unset).</summary>
    public string File { get; init; } = "";
}
