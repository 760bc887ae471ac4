using TorsaTec.Sim;

namespace TorsaTec.Career;

// A Support card's effect. Everything a card can do turns on one number
// with a name, so the catalog is a list of kinds rather than a closure per
// card — which keeps every card's effect reviewable at a glance.
public static class CardEffects
{
    /// <summary>
    /// These strings are the stored kind keys, so renaming one changes what existing data refers
    /// to. Text for each comes from CareerText keys, which differ from these values in places.
    /// </summary>
    public const string Star = "star"; // a star skill on its own partner's card
    public const string Kick = "kick"; // +power · session · naming a target stat
    public const string Home = "home";
    public const string HintRate = "hintRate"; // +% chance a hint appears this week
    public const string HintDepth = "hintDepth"; // +depth added to hints
    public const string SkillPoints = "sp"; // +points added to every race the trainee enters
    public const string Mood = "mood"; // +% chance missed back to Normal · session
    // +% fans gained from wins and placings.
    public const string Fans = "fans";
    /// <summary>
    /// Has no note here but is named and tipped like the others, and it does not draw in session.
    /// </summary>
    public const string EventRecovery = "evRec";
    public const string Guard = "guard"; // -% fail chance · session
    public const string Light = "light"; // -% bond-block chance · session
    public const string Race = "race"; // +% · pending · a year of racing
    public const string StartStat = "startStat"; // one stat +N at the start · pending
    public const string Events = "events"; // +% event rewards · lasting
    public const string BondShare = "bondShare"; // +trainee score from receptive support bonds

    /// <summary>
    /// Only session cards draw: Today's-cards work is ephemeral, so a card
    /// whose effect lasts past the Night has nothing to say mid-week and
    /// shouldn't be taking the one draw the week gives out.
    /// </summary>
    public static bool InSession(string kind) => kind is Kick or HintRate or HintDepth
        or SkillPoints or Mood or Guard or Light or BondShare;

    /// <summary>
    /// Unknown kinds return the raw key, so a kind missing from this switch still shows as its own
    /// text rather than blank.
    /// </summary>
    public static string Name(string kind) => kind switch
    {
        Kick => CareerText.Get("cards.effect.kick.name"),
        Home => CareerText.Get("cards.effect.home.name"),
        HintRate => CareerText.Get("cards.effect.hint-rate.name"),
        HintDepth => CareerText.Get("cards.effect.hint-depth.name"),
        SkillPoints => CareerText.Get("cards.effect.skill-points.name"),
        Mood => CareerText.Get("cards.effect.mood.name"),
        Fans => CareerText.Get("cards.effect.fans.name"),
        EventRecovery => CareerText.Get("cards.effect.event-recovery.name"),
        Guard => CareerText.Get("cards.effect.guard.name"),
        Light => CareerText.Get("cards.effect.light.name"),
        Race => CareerText.Get("cards.effect.race.name"),
        StartStat => CareerText.Get("cards.effect.head-start.name"),
        Events => CareerText.Get("cards.effect.events.name"),
        BondShare => CareerText.Get("cards.effect.bond-share.name"),
        _ => kind,
    };

    // What each kind is for, in player terms. Returns "" for kinds with no
    // tooltip, so a new kind degrades to the plain name rather than a gap.
    public static string Tip(string kind) => kind switch
    {
        Kick => CareerText.Get("cards.effect.kick.tip"),
        Home => CareerText.Get("cards.effect.home.tip"),
        HintRate => CareerText.Get("cards.effect.hint-rate.tip"),
        HintDepth => CareerText.Get("cards.effect.hint-depth.tip"),
        SkillPoints => CareerText.Get("cards.effect.skill-points.tip"),
        Mood => CareerText.Get("cards.effect.mood.tip"),
        Fans => CareerText.Get("cards.effect.fans.tip"),
        EventRecovery => CareerText.Get("cards.effect.event-recovery.tip"),
        Guard => CareerText.Get("cards.effect.guard.tip"),
        Light => CareerText.Get("cards.effect.light.tip"),
        Race => CareerText.Get("cards.effect.race.tip"),
        StartStat => CareerText.Get("cards.effect.head-start.tip"),
        Events => CareerText.Get("cards.effect.events.tip"),
        BondShare => CareerText.Get("cards.effect.bond-share.tip"),
        _ => "",
    };

    /// <summary>
    /// Captions for the card's built-in parts, which are not effect kinds and so are not in All.
    /// </summary>
    public static string TrainingName => CareerText.Get("cards.core.training.name");
    public static string BondTrainingName => CareerText.Get("cards.core.bond-training.name");
    public static string StartName => CareerText.Get("cards.core.start.name");
    public static string TrainingTip => CareerText.Get("cards.core.training.tip");
    public static string BondTrainingTip => CareerText.Get("cards.core.bond-training.tip");
    public static string StartTip => CareerText.Get("cards.core.start.tip");

    // x boosted by this percent, rounded half-up.
    public static int Boost(int x, int percent)
        => x <= 0 || percent == 0 ? x : (x * (100 + percent) + 50) / 100;

    /// <summary>
    /// Only a Kick with a stat gets the stat-specific name. A Kick without one, or a stat passed
    /// with any other kind, falls back to the plain kind name.
    /// </summary>
    public static string Name(string kind, Stat? stat)
        => kind == Kick && stat is { } s ? KickName(s) : Name(kind);

    /// <summary>
    /// Anything other than the first four stats reads as the focus kick, so a null-free stat
    /// outside these cases still gets a name.
    /// </summary>
    private static string KickName(Stat stat) => stat switch
    {
        Stat.Speed => CareerText.Get("cards.effect.kick.speed"),
        Stat.Stamina => CareerText.Get("cards.effect.kick.stamina"),
        Stat.Power => CareerText.Get("cards.effect.kick.power"),
        Stat.Guts => CareerText.Get("cards.effect.kick.guts"),
        _ => CareerText.Get("cards.effect.kick.focus"),
    };

    /// <summary>
    /// Formats a card's number for display. Head-start values name their stat, with a bare plus
    /// when no stat is given. Kick, depth, points and bond share are flat amounts. Guard and Light
    /// read as minus percents, and every other kind, an unknown one included, reads as a plus
    /// percent.
    /// </summary>
    public static string Value(string kind, int value, Stat? stat) => kind switch
    {
        StartStat => stat switch
        {
            Stat.Speed => CareerText.Format("cards.value.head-start.speed", ("value", value)),
            Stat.Stamina => CareerText.Format("cards.value.head-start.stamina", ("value", value)),
            Stat.Power => CareerText.Format("cards.value.head-start.power", ("value", value)),
            Stat.Guts => CareerText.Format("cards.value.head-start.guts", ("value", value)),
            Stat.Focus => CareerText.Format("cards.value.head-start.focus", ("value", value)),
            _ => Plus(value),
        },
        Kick or HintDepth or SkillPoints or BondShare => Plus(value),
        Guard or Light => CareerText.Format("cards.value.minus-percent", ("value", value)),
        _ => CareerText.Format("cards.value.plus-percent", ("value", value)),
    };

    /// <summary>
    /// Flat amount with a plus sign, with no percent.
    /// </summary>
    private static string Plus(int value) => CareerText.Format("cards.value.plus", ("value", value));

    // The whole catalog.
    public static readonly string[] All =
        { Kick, Home, HintRate, HintDepth, SkillPoints, Mood, Fans, EventRecovery, Guard, Light, Race, StartStat, Events, BondShare };
}

// A Support card's role — its place in the deck, and the caption that says
// what its bond is for.
public static class CardRoles
{
    /// <summary>
    /// Unknown roles show as the key with its first letter upper-cased, and an empty role stays
    /// empty so that role[0] is never read.
    /// </summary>
    public static string Name(string role) => role switch
    {
        "ace" => CareerText.Get("cards.role.ace.name"),
        "coach" => CareerText.Get("cards.role.coach.name"),
        "scout" => CareerText.Get("cards.role.scout.name"),
        "spark" => CareerText.Get("cards.role.spark.name"),
        "guard" => CareerText.Get("cards.role.guard.name"),
        _ => role.Length == 0 ? role : char.ToUpperInvariant(role[0]) + role[1..],
    };

    /// <summary>
    /// Must list every role matched in Name and Tip, or a role gets a name and tip but never shows
    /// up in lists.
    /// </summary>
    public static readonly string[] All = ["ace", "coach", "scout", "spark", "guard"];

    // What the role changes, in one breath — the caption's full story.
    // Empty for a role that isn't one of these.
    public static string Tip(string role) => role switch
    {
        "ace" => CareerText.Get("cards.role.ace.tip"),
        "coach" => CareerText.Get("cards.role.coach.tip"),
        "scout" => CareerText.Get("cards.role.scout.tip"),
        "spark" => CareerText.Get("cards.role.spark.tip"),
        "guard" => CareerText.Get("cards.role.guard.tip"),
        _ => "",
    };
}

/// <summary>
/// Package labels name starter pools, not stats. They are keys so a caller
/// can choose a language later without changing the career rule or the save.
/// </summary>
public static class CardPackages
{
    /// <summary>
    /// Stored values. Changing one breaks saves that hold the old key.
    /// </summary>
    public const string Learner = "learner";
    public const string Story = "story";
    public const string Double = "double";
    public const string Coach = "coach";
    public const string Brawn = "brawn";

    /// <summary>
    /// Every package key, for callers that list or check the pools.
    /// </summary>
    public static readonly string[] All = [Learner, Story, Double, Coach, Brawn];
}
