using System.Text.Json.Serialization;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// A v3 field's summary strength: the mean, the lowest and highest entry, and the band it falls in.
/// </summary>
public sealed record FieldSavvy(int Mean, int Low, int High, SavvyBand Band);

/// <summary>
/// The derby has too few rooms and too much repetition for "a different field every race" to mean
/// most of the ticket under v3 -- so a named opponent who has run you off the pitch comes back to
/// answer for it, a cycle in. Deliberately mechanical and deliberately not rivalOfYou: that flag
/// is an authored career's own small cast, and these are whoever the pool handed you.
/// </summary>
public sealed record StreakRules(int From = 3, int MoodDropChance = 30, int MoodLoss = 1);

/// <summary>
/// One calendar row, as prepare apps it. Fully derived (body gradient), not authored. Goal and
/// Compulsory debit :turns; everything else is bonus, free to zip through.
///
/// Own / Why are the ANNOUNCED-own (and rival-nudge) marks from CareerCalendar.Own. The standing
/// mark -- "this one is ours" -- is CareerCalendar.Ours, static: identity never animates.
/// </summary>
public sealed record CalendarRace(
    int Turn, string Key, string Name, string Tier, string Course,
    bool Goal = false, int Need = 0,
    string? Crowd = null, string? Spotlight = null,
    int? Fans = null,
    bool Compulsory = false,
    int RivalOfYou = 0,
    bool FirstHour = false,
    int Cheer = 0,
    string? Tm = null)
{
    /// <summary>
    /// Only goal or compulsory rows spend a turn; bonus rows return false here.
    /// </summary>
    public bool TakesTurn => Goal || Compulsory;

    /// <summary>
    /// Kept off the wire, so these marks never serialize with the row.
    /// </summary>
    [JsonIgnore] public OwnGoalMark Own { get; init; }
    [JsonIgnore] public string? Why { get; init; }
    /// <summary>Need points lifted by a field-strength ease (we're still the favourite even at a stiff room) -- 0 if none.</summary>
    [JsonIgnore] public int Eased { get; init; }
    /// <summary>How much of <see cref="Listed"/> is the diminishing "first hour" discount (spend it restoring on a zip) -- the rest is strength, which doesn't flatter a flying run.</summary>
    [JsonIgnore] public int FirstEased { get; init; }

    /// <summary>The points the goal asks for today, net of any strength ease -- what the plan shows.</summary>
    public int Listed => Need - Eased;

    /// <summary>
    /// A placing clears when it is at or inside Need, or when the row sets no placing goal (not a
    /// goal, or Need 0), in which case any placing clears. Example: Need 3 clears placings 1 to 3
    /// and fails 4.
    /// </summary>
    public bool Clears(int placing) => placing <= Need || !(Goal && Need != 0);

    /// <summary>
    /// Mirrors the Clears condition: rows without a placing goal read as "run", Need 1 as a win,
    /// anything larger as a top-n finish.
    /// </summary>
    public string NeedText =>
        !(Goal && Need != 0) ? CareerText.Get("turn.need.run")
        : Need == 1 ? CareerText.Get("turn.need.win")
        : CareerText.Format("turn.need.top", ("n", Need));

    /// <summary>The need, V2-shaped, for the one English round trip (career/roundtrip.ts) -- the wire keeps English so an old client degrades cleanly.</summary>
    internal string NeedEnglish =>
        !(Goal && Need != 0) ? "run it" : Need == 1 ? "a win" : $"top {Need}";
}

/// <summary>
/// A goal the player sets for a turn and race key; Replaces is optional and null by default.
/// </summary>
public sealed record OwnGoal(int Turn, string Key, int Need, string Text, string? Replaces = null);
