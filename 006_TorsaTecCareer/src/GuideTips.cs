/*
 * Lists the tip ids Lyra can say and groups them: All is the set GuideProgress accepts and the
 * order its SaidText saves them in, and AfterCareer marks tips due only once a first career has
 * finished, not during the guided one.
 */
namespace TorsaTec.Career;

/// <summary>
/// The tips Lyra offers between meetings, by id.
/// </summary>
public static class GuideTips
{
    public const string Starter = "starter";
    public const string Setup = "setup";
    public const string RaceDay = "race-day";
    public const string Energy = "energy";
    public const string Rival = "rival";
    public const string Follow = "follow";
    public const string Results = "results";
    public const string Signature = "signature";
    public const string Tired = "tired";
    public const string PlaceLevel = "place-level";
    public const string Mood = "mood";
    public const string Partner = "partner";
    public const string Rainbow = "rainbow";
    public const string Event = "event";
    public const string Condition = "condition";
    public const string Goal = "goal";
    public const string PickMoves = "pick-moves";
    public const string Evolve = "evolve";
    public const string Book = "book";
    public const string End = "end";
    public const string Home = "home";

    /// <summary>
    /// An id missing here is never due in TipDue and never written by SaidText, so a new constant
    /// must be added to this list too.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Starter, Setup, RaceDay, Energy, Rival, Follow, Results, Tired, PlaceLevel, Mood, Partner, Rainbow, Event, Condition, Goal, PickMoves, Evolve, Book, End, Home, Signature
    ];

    /// <summary>
    /// Home also keeps HasMore true after the first career until it is said, alongside the After
    /// meeting.
    /// </summary>
    public static readonly IReadOnlyList<string> AfterCareer = [Home];
    public static readonly IReadOnlyList<string> AtCamp = [RaceDay, Energy, Tired, PlaceLevel, Mood, Partner, Rainbow, Condition, Goal, Book];
}
