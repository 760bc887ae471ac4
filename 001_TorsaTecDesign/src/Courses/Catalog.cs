namespace TorsaTec.Design.Courses;
using TorsaTec.Sim;

/// <summary>The loaded course catalogue: sectional time bands plus the regions and venues.</summary>
public sealed record Catalog(Dictionary<DistanceClass, double[]> TimeBands, RegionInfo[] Regions, VenueInfo[] Venues) {
    /// <summary>The venue keyed `key`, or null.</summary>
    public VenueInfo? Venue(string key) => Venues.FirstOrDefault(v => v.Key == key);

    /// <summary>The planned course keyed `courseKey`(anywhere in the plan), with its venue.</summary>
    public (VenueInfo Venue, PlannedCourse Course)? Planned(string courseKey) =>
        Venues.SelectMany(v => v.Courses.Select(c => (Venue: v, Course: c))).FirstOrDefault(x => x.Course.Key == courseKey) is var (vv, cc) && vv is not null ? (vv, cc) : null;
}

/// <summary>A region with its name, status, identity and crown.</summary>
public sealed record RegionInfo(string Key, string Name, string Status, string Identity, string Crown);

/// <summary>A venue within a region, with its weather weights and planned courses.</summary>
public sealed record VenueInfo(string Key, string Region, string Name, string Basis, string Personality,
                               Dictionary<string, int> Weather, PlannedCourse[] Courses);

/// <summary>
/// A course in the plan, not yet (necessarily) generated.
/// </summary>
public sealed record PlannedCourse(string Key, DistanceClass Distance, string Type, string Race = "", bool Prototype = false);
