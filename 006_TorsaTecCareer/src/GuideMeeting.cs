namespace TorsaTec.Career;

/// <summary>
/// One meeting with Lyra: its key, the text key for when it happens, the help keywords it covers and the switches it opens.
/// </summary>
public sealed record GuideMeeting(string Key, string WhenKey, IReadOnlyList<string> Keywords, IReadOnlyList<GuideSwitch> Opens, bool AfterCareer = false)
{
    /// <summary>
    /// Looked up on each read, not stored.
    /// </summary>
    public string When => CareerText.Get(WhenKey);
}

/// <summary>
/// The meetings, in the order the career meets them. Outside guided careers every switch stays on (GuideProgress.IsOn), so the switches they open only gate guided careers.
/// </summary>
public static class GuideMeetings
{
    public const string Training = "training";
    public const string Race = "race";
    public const string Catch = "catch";
    public const string Moves = "moves";
    public const string Shop = "shop";
    public const string After = "after";

    /// <summary>
    /// Order matters: this is the order the career meets them, and MetText lists keys in this
    /// order.
    /// </summary>
    public static readonly IReadOnlyList<GuideMeeting> All =
    [
        new GuideMeeting(Training, "guide-lib.when.training", ["training", "stats", "speed", "stamina", "power", "guts", "focus", "energy", "mood", "partners"], [GuideSwitch.Tips, GuideSwitch.StayActive]),
        new GuideMeeting(Race, "guide-lib.when.race", ["running-style", "race-words"], [GuideSwitch.Rival, GuideSwitch.Hints]),
        new GuideMeeting(Catch, "guide-lib.when.catch", ["catch"], [GuideSwitch.Catching]),
        new GuideMeeting(Moves, "guide-lib.when.moves", ["moves"], [GuideSwitch.Moves]),
        new GuideMeeting(Shop, "guide-lib.when.shop", ["kecleon-shop", "skill-points"], [GuideSwitch.Shop]),
        new GuideMeeting(After, "guide-lib.when.after", ["trainer-rank", "coaches", "eggs", "lures", "items"], [GuideSwitch.Coaches, GuideSwitch.Eggs, GuideSwitch.Lures, GuideSwitch.Items, GuideSwitch.Setup, GuideSwitch.Off], AfterCareer: true)
    ];

    public static GuideMeeting? Get(string key) => All.FirstOrDefault(m => m.Key == key);
    /// <summary>
    /// Throws if no meeting opens the switch, so every GuideSwitch must appear in some Opens list.
    /// </summary>
    public static GuideMeeting For(GuideSwitch s) => All.First(m => m.Opens.Contains(s));
    /// <summary>
    /// Distinct because a keyword could be covered by more than one meeting.
    /// </summary>
    public static IReadOnlyList<string> Keywords => All.SelectMany(m => m.Keywords).Distinct().ToArray();
}
