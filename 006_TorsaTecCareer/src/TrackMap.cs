using System.Text.Json;

namespace TorsaTec.Career;

/// <summary>
/// One racing course for a venue.
/// </summary>
public sealed record TrackCourse(
    string Key,
    TorsaTec.Sim.DistanceClass Distance,
    string Type,
    string? Race = null,
    bool Prototype = false)
{
    /// <summary>The race this course is used for, minus any disambiguating bracket
    /// (<c>"Summer Solstice (short)"</c> and <c>"Summer Solstice (classic)"</c> are one race). Null when the
    /// course has no race.</summary>
    public string? RaceName
    {
        get
        {
            // Ordinal search for " (" so only a bracket preceded by a space counts as a
            // disambiguator.
            var i = Race?.IndexOf(" (", StringComparison.Ordinal);
            // Requiring i > 0 keeps a race that starts with " (" whole; "Summer Solstice (short)"
            // cuts at 15 to "Summer Solstice".
            return i is > 0 ? Race![..i.Value] : Race;
        }
    }

    /// <summary>A debut course: its race name starts with "Debut".</summary>
    public bool Debut => Race?.StartsWith("Debut", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>A named race that is not a debut.</summary>
    public bool Big => RaceName is not null && !Debut;
}

/// <summary>
/// A venue and its courses as read from the track map; course keys are looked up across all venues.
/// </summary>
public sealed record TrackVenue(
    string Key,
    string Region,
    string Name,
    string Basis,
    string Personality,
    Dictionary<string, int> Weather,
    TrackCourse[] Courses);

public sealed record TrackMap(TrackRegion[] Regions, TrackVenue[] Venues)
{
    public static readonly TrackMap Empty = new(Array.Empty<TrackRegion>(), Array.Empty<TrackVenue>());

    /// <summary>
    /// A JSON null yields Empty, so callers never get a null map.
    /// </summary>
    public static TrackMap FromJson(string json) =>
        JsonSerializer.Deserialize<TrackMap>(json, TorsaTec.Sim.ContentJson.Options) ?? Empty;

    /// <summary>
    /// A null key returns null rather than comparing against region keys.
    /// </summary>
    public TrackRegion? Region(string key) => key is null ? null : Regions.FirstOrDefault(r => r.Key == key);

    /// <summary>
    /// The first venue listing the course wins if a key appears in more than one venue.
    /// </summary>
    public TrackVenue? VenueOf(string course) => Venues.FirstOrDefault(v => v.Courses.Any(c => c.Key == course));

    /// <summary>
    /// Searches every venue in order; an unknown key gives null.
    /// </summary>
    public TrackCourse? Course(string key) => Venues.SelectMany(v => v.Courses).FirstOrDefault(c => c.Key == key);

    public IEnumerable<TrackVenue> VenuesIn(string region) => Venues.Where(v => v.Region == region);

    public IEnumerable<TrackCourse> CoursesIn(string region) => VenuesIn(region).SelectMany(v => v.Courses);
}
