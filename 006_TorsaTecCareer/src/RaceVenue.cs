using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// A circuit paired with the track-map venue it sits in.
/// </summary>
public sealed record RaceVenue(Course Course, TrackVenue? Venue, string Ground, DistanceClass Distance)
{
    /// <summary>
    /// Where the race is held, in words: the course name alone, or, when the course name does not contain the
    /// venue's name, the course and venue together.
    /// </summary>
    public string Where
    {
        get
        {
            var v = Venue;
            // Without a venue, or when the course name already contains the venue name, only
            // the course name is shown.
            if (v is null || Course.Name.Contains(v.Name, StringComparison.OrdinalIgnoreCase))
                return Course.Name;
            var what = CareerText.Format("tracks.where", ("course", Course.Name), ("venue", v.Name));
            return what;
        }
    }

    /// <summary>
    /// What sort of track this is: the ground and the distance.
    /// </summary>
    public string Kind => CareerText.Format("tracks.kind", ("ground", Ground), ("distance", Distance.ToString().ToLowerInvariant()));

    /// <summary>
    /// Full display line. When the course name already ends with the distance, only the ground is added
    /// so the distance is not printed twice.
    /// </summary>
    public string Label => CareerText.Format("tracks.label",
        ("where", Where),
        ("kind", Course.Name.EndsWith(" " + Distance, StringComparison.OrdinalIgnoreCase) ? Ground : Kind));

    /// <summary>
    /// The ground with its first letter upper-cased.
    /// </summary>
    public string GroundName => Ground.Length == 0 ? "" : char.ToUpperInvariant(Ground[0]) + Ground[1..];
}
