namespace TorsaTec.Career;

/// <summary>The ways a visit gets to record the wild Pokemon it sighted.</summary>
public static class WildSource
{
    /// <summary>
    /// These strings are the stored Source values. IsVisit counts any other non-null string as a
    /// facility visit, and Name shows an unknown string as it stands.
    /// </summary>
    public const string Camp = "camp", Lure = "lure", Rumor = "rumor",
        Crowd = "crowd", Spotlight = "spotlight", Picnic = "picnic", Rest = "rest",
        Event = "event", Rival = "rival";

    /// <summary>
    /// Null comes first as the missing source. Name gives it the generic facility text, and IsVisit
    /// and IsPromise both return false for it.
    /// </summary>
    public static readonly string[] All =
        [null, Camp, Lure, Rumor, Crowd, Spotlight, Picnic, Rest, Event, Rival];

    /// <summary>True when a facility visit (crowd / spotlight / picnic / rest, an event or a rival)
    /// sighted this one: not a camp, a lure or a rumor, and not a missing source.</summary>
    public static bool IsVisit(string source) =>
        source is not (null or Camp or Lure or Rumor);

    /// <summary>True when you chose to go after this one: a lure or a rumor.</summary>
    public static bool IsPromise(string source) =>
        source is Lure or Rumor;

    /// <summary>The player-facing name of a sighting's source.</summary>
    public static string Name(string source) => source switch
    {
        null => CareerText.Get("wild.source.facility"),
        Camp => CareerText.Get("wild.source.camp"),
        Lure => CareerText.Get("wild.source.lure"),
        Rumor => CareerText.Get("wild.source.rumor"),
        Crowd => CareerText.Get("wild.source.crowd"),
        Spotlight => CareerText.Get("wild.source.spotlight"),
        Picnic => CareerText.Get("wild.source.picnic"),
        Rest => CareerText.Get("wild.source.rest"),
        Event => CareerText.Get("wild.source.event"),
        Rival => CareerText.Get("wild.source.rival"),
        _ => source,
    };
}

/// <summary>One wild Pokemon a visit spots, with its level and rarity.</summary>
public sealed record WildVisit(
    int Turn,                       // when it was seen
    string Source,                  // one of WildSource
    string Species,                 // "Mightyena"
    int Level, string Rarity,
    bool Shiny,
    bool Caught,                    // you went after it and caught it
    string How,
    string Place = null);
