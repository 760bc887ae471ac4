/*
 * Holds a track region as an immutable record compared by value.
 */
namespace TorsaTec.Career;

/// <summary>
/// Identity may be omitted and then defaults to an empty string.
/// </summary>
public sealed record TrackRegion(string Key, string Name, string Crown, string Identity = "");
