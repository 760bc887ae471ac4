namespace TorsaTec.Career;

public enum GuideMode
{
    /// <summary>Not asked yet.</summary>
    Asked,

    /// <summary>Lyra goes with the career, one meeting at a time.</summary>
    Guided,

    /// <summary>
    /// Any mode other than Guided leaves every switch on and nothing due.
    /// </summary>
    Skipped,

    /// <summary>Turned off for good.</summary>
    Out
}

/// <summary>
/// How far Lyra has gone: the meetings met and the tips said in a guided career. Met is meetings, Said is tips. Immutable: each change returns the next one.
/// </summary>
public sealed record GuideProgress
{
    public static readonly GuideProgress Unasked = new();

    public static readonly GuideProgress Skip = new() { Mode = GuideMode.Skipped };

    /// <summary>GuideMode's name in lower case, empty when not asked yet.</summary>
    public string ModeText => Mode switch
    {
        GuideMode.Guided => nameof(GuideMode.Guided).ToLowerInvariant(),
        GuideMode.Skipped => nameof(GuideMode.Skipped).ToLowerInvariant(),
        _ => ""
    };

    public GuideMode Mode { get; init; }
    public IReadOnlySet<string> Met { get; init; } = new HashSet<string>();
    public int From { get; init; }
    public IReadOnlySet<string> Said { get; init; } = new HashSet<string>();
    public bool Quiet { get; init; }

    /// <summary>The progress back from the words it is saved as: ModeText, MetText, From, SaidText and Quiet.</summary>
    public static GuideProgress Read(string mode, string met, int from, string said, bool quiet) => new()
    {
        Mode = mode == ModeName(GuideMode.Guided) ? GuideMode.Guided : mode == ModeName(GuideMode.Skipped) ? GuideMode.Skipped : GuideMode.Asked,
        Met = new HashSet<string>(met.Split(',', StringSplitOptions.RemoveEmptyEntries)),
        From = Math.Max(0, from),
        Said = new HashSet<string>(said.Split(',', StringSplitOptions.RemoveEmptyEntries)),
        Quiet = quiet,
    };

    static string ModeName(GuideMode m) => m.ToString().ToLowerInvariant();

    /// <summary>
    /// A negative count is clamped to 0, so From is never below 0.
    /// </summary>
    public static GuideProgress Begin(int finished) => new() { Mode = GuideMode.Guided, From = Math.Max(0, finished) };

    /// <summary>
    /// Asked only before any career has finished.
    /// </summary>
    public bool ShouldAsk(int finished) => Mode == GuideMode.Asked && finished <= 0;
    /// <summary>
    /// The guided career runs while finished is at most From, e.g. From 2 covers finished 0 to 2.
    /// </summary>
    public bool InGuidedCareer(int finished) => Mode == GuideMode.Guided && finished <= From;

    /// <summary>Whether a switch is open: always outside guided mode; otherwise once its meeting is met, when quiet, or outside the guided career.</summary>
    public bool IsOn(GuideSwitch s, int finished)
    {
        if (Mode != GuideMode.Guided) return true;
        var meeting = GuideMeetings.For(s);
        // After-career switches open once one career has finished, whether or not their meeting
        // was met.
        if (meeting.AfterCareer) return finished >= 1;
        return !InGuidedCareer(finished) || Quiet || Met.Contains(meeting.Key);
    }

    /// <summary>
    /// After-career meetings are only due when guiding started before any career finished.
    /// </summary>
    public bool Due(string meeting, int finished) =>
        Mode == GuideMode.Guided && !Quiet && !Met.Contains(meeting) &&
        GuideMeetings.Get(meeting) is { } m && (m.AfterCareer ? From == 0 && finished >= 1 : InGuidedCareer(finished));

    /// <summary>Whether a tip is due: after-career tips once a career has finished, the rest during the guided career.</summary>
    public bool TipDue(string tip, int finished) =>
        Mode == GuideMode.Guided && !Quiet && !Said.Contains(tip) && GuideTips.All.Contains(tip) &&
        (GuideTips.AfterCareer.Contains(tip) ? From == 0 && finished >= 1 : InGuidedCareer(finished));

    /// <summary>
    /// True while still in the guided career, or afterwards while the Home tip or the After meeting
    /// is outstanding.
    /// </summary>
    public bool HasMore(int finished) =>
        Mode == GuideMode.Guided && (InGuidedCareer(finished) || (From == 0 && finished >= 1 && (!Said.Contains(GuideTips.Home) || !Met.Contains(GuideMeetings.After))));

    /// <summary>Empty if nothing was said yet.</summary>
    public string SaidText => string.Join(",", GuideTips.All.Where(Said.Contains));

    public GuideProgress Hush(bool quiet) => Quiet == quiet ? this : this with { Quiet = quiet };

    /// <summary>
    /// Adding a tip already said returns the same instance; otherwise a fresh set is built so the
    /// previous record's set is not changed.
    /// </summary>
    public GuideProgress Say(string tip) => Said.Contains(tip) ? this : this with { Said = new HashSet<string>(Said.Append(tip)) };
    public GuideProgress Meet(string meeting) => Met.Contains(meeting) ? this : this with { Met = new HashSet<string>(Met.Append(meeting)) };

    public string MetText => string.Join(",", GuideMeetings.All.Where(m => Met.Contains(m.Key)).Select(m => m.Key));
}
