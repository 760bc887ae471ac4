using TorsaTec.Sim;
using static TorsaTec.Sim.Trigger;

namespace TorsaTec.Career;

/// Physical kinds of "when the effect applies". These are data, not words: the
/// same meaning is spoken in different verb slots.
public enum WhenKind
{
    /// <summary>
    /// Slot kinds only; words are chosen by the describer, so renaming a member changes meaning,
    /// not text.
    /// </summary>
    Handed, Venue, Weather,
    AllRace,
    IntoSection,
    OnRun, IntoRun, OnSwim, IntoSwim, OnFlight, IntoFlight, OnClimb, IntoClimb,
    OnHazard, IntoHazard,                   // a go/no-go simulation obstacle
    SectionAtLeast,
    Bends, TightBends, Straights, Downhill, FinalStraight, BeforeFinal,
    Gate,
    Early, MidRace, LateRace, FromProgress, BeforeProgress, LastMetres, MetresToGo,
    Leading, Top, PlaceOrBehind, Places, NearLead, BehindLead, BackOfField, FrontOfField,
    StaminaAtMost, StaminaAtLeast,
    RivalsClose,                // N = count
    BoxedIn,                    // stuck behind a rival and pinned in by others
    Challenged, Pressed, Overtaking, Overtaken,
    Duel,                       // in a head-to-head contest
    Drafting,                   // closing on a rival's back (drawing their slipstream)
    Drafted,                    // close behind, being drawn on — N = level
    FiredUp, Spurting, Status,
    DistanceClass,              // Sprint / Middle / Long / Endurance
    /// Naming no moment at all. Said so plainly rather than shown as if it bound
    /// like an ordinary condition.
    Moment,
}

/// `when` rendered as word structure. Each alternative (one per `||` clause) is a
/// list of slots the describer may say in whatever order its verb wants.
public sealed record WhenWord(WhenKind Kind, int A = 0, int B = 0, string Key = null)
{
    /// The own keyword this slot binds to in an effect, or null if it binds only
    /// implicitly. Words share keywords in the running text only when they bind
    /// the same ask way.
    public string Keyword => Kind switch
    {
        WhenKind.Bends or WhenKind.TightBends or WhenKind.Straights => "bends",
        WhenKind.FinalStraight or WhenKind.BeforeFinal => "final-straight",
        WhenKind.OnRun or WhenKind.IntoRun => "run",
        WhenKind.OnSwim or WhenKind.IntoSwim => "swim",
        WhenKind.OnFlight or WhenKind.IntoFlight => "flight",
        WhenKind.OnClimb or WhenKind.IntoClimb => "climb",
        WhenKind.OnHazard or WhenKind.IntoHazard => "hazard",
        WhenKind.Gate => "gate",
        WhenKind.MidRace => "mid-race",
        WhenKind.LateRace => "late-race",
        WhenKind.StaminaAtMost or WhenKind.StaminaAtLeast => "stamina",
        WhenKind.RivalsClose when A >= 3 => "crowded",
        WhenKind.BoxedIn => "boxed-in",
        WhenKind.Duel => "duel",
        WhenKind.Drafting or WhenKind.Drafted => "drafting",
        WhenKind.FiredUp => "fired-up",
        WhenKind.Spurting => "spurt",
        WhenKind.Status => "status",
        WhenKind.Weather => "weather",
        WhenKind.DistanceClass => "distance",
        WhenKind.Handed => "handed",
        _ => null,
    };
}

/// The physical shape of a skill trigger. A skill never reads as data
/// ("progress ≤ 0.4"); the wording is produced from these words.
public static class SkillWhen
{
    /// One alternative per `||` clause — the renderer's "A, B, or C".
    public static IReadOnlyList<IReadOnlyList<WhenWord>> Of(SkillInfo s)
    {
        // The gate fields apply to a trigger AND to the free case (When == ""),
        // so the current track's circumstances are named wherever the effect
        // is won rather than appearing to be always true.
        var after = new List<WhenWord>();
        // Gate fields are collected first and appended after every alternative's own words, so
        // each alternative names them.
        var hand = s.Handed;
        if (hand != null) after.Add(new(WhenKind.Handed, Key: hand.ToLowerInvariant()));
        var venue = s.Venue;
        if (venue is not null) after.Add(new(WhenKind.Venue, Key: venue));
        var weather = s.Weather;
        if (weather is not null) after.Add(new(WhenKind.Weather, Key: weather));

        // Only an exactly empty When takes this path; any other text is parsed, and
        // whitespace-only text yields no alternatives at all.
        if (s.When == "") return new[] { new List<WhenWord> { new(WhenKind.AllRace) }.Concat(after).ToList() };

        return SkillTrigger.Of(s.When).Select(alt =>
        {
            var words = Words(alt);
            words.AddRange(after);
            return (IReadOnlyList<WhenWord>)words;
        }).ToArray();
    }

    /// <summary>
    /// Words go into four buckets, emitted in a fixed order: circumstance, phase, place, then
    /// state.
    /// </summary>
    private static List<WhenWord> Words(IReadOnlyList<TriggerClause> alt)
    {
        // An entering threshold makes the stretch words speak of going into them.
        bool runLow = alt.Any(c => c.Var == Var.Entering && c.Lo >= 1);

        var phases = new List<WhenWord>();
        var circumstance = new List<WhenWord>();
        var places = new List<WhenWord>();
        var state = new List<WhenWord>();
        var sectionEmitted = false;

        foreach (var c in alt)
        {
            // Never is checked before any range test, because an empty clause's sentinel bounds
            // would otherwise read as real thresholds.
            if (c.Never)
            {
                // A clause that can never hold names no moment; it is said plainly.
                state.Add(new WhenWord(WhenKind.Moment));
                continue;
            }

            var (rangeLo, rangeHi) = SkillTrigger.Range(c.Var);
            // Since variables have non-negative lower bounds, Lo >= 1 means the clause excludes
            // zero, so the flag or count must be set.
            bool lowGe = c.Lo >= 1;                                 // `>=N`: an inclusive floor
            // Hi == 0 means only zero satisfies it; for a flag, that means off.
            bool unbounded = c.Hi == 0;                             // `<=0`: the flag is off

            switch (c.Var)
            {
                case Var.Turn when lowGe:                           // `{turn>=N}`: a lap floor
                    phases.Add(new(WhenKind.Gate)); break;

                case Var.Phase:
                    // A clause that holds in all three phases says nothing, so it gets no phase
                    // word.
                    if (!(c.Holds(0) && c.Holds(1) && c.Holds(2)))
                    {
                        if (c.Holds(0)) phases.Add(new(WhenKind.Early));
                        if (c.Holds(1)) phases.Add(new(WhenKind.MidRace));
                        if (c.Holds(2)) phases.Add(new(WhenKind.LateRace));
                    }
                    break;

                case Var.Progress:
                    if (c.Lo > rangeLo) phases.Add(new(WhenKind.FromProgress, A: c.Lo));
                    // The stored Hi is inclusive, so Hi + 1 is the first excluded value: <40
                    // becomes Hi 39 and is said as "before 40".
                    if (c.Hi < rangeHi) phases.Add(new(WhenKind.BeforeProgress, A: c.Hi + 1));
                    break;

                case Var.Metres:                                    // metres still to run
                    // Metres counts down toward the finish, so an upper bound reads as "the last N
                    // metres".
                    if (c.Hi < rangeHi) phases.Add(new(WhenKind.LastMetres, A: c.Hi));
                    if (c.Lo > rangeLo) phases.Add(new(WhenKind.MetresToGo, A: c.Lo));
                    break;

                // Consumed by the runLow scan above; it gets no word of its own.
                case Var.Entering:
                    break;

                case Var.Run when lowGe:
                    circumstance.Add(new(runLow ? WhenKind.IntoRun : WhenKind.OnRun));
                    sectionEmitted = true;
                    break;

                case Var.Swim when lowGe:
                    circumstance.Add(new(runLow ? WhenKind.IntoSwim : WhenKind.OnSwim));
                    sectionEmitted = true;
                    break;

                case Var.Flight when lowGe:
                    circumstance.Add(new(runLow ? WhenKind.IntoFlight : WhenKind.OnFlight));
                    sectionEmitted = true;
                    break;

                case Var.Climb when lowGe:
                    circumstance.Add(new(runLow ? WhenKind.IntoClimb : WhenKind.OnClimb));
                    sectionEmitted = true;
                    break;

                case Var.Hazard when lowGe:
                    circumstance.Add(new(runLow ? WhenKind.IntoHazard : WhenKind.OnHazard));
                    sectionEmitted = true;
                    break;

                case Var.FinalStraight when lowGe:
                    // Inserted at the front, so the final straight is named before any other
                    // circumstance.
                    circumstance.Insert(0, new(WhenKind.FinalStraight));
                    sectionEmitted = true;
                    break;

                // Checked after the lowGe case; a clause that is neither on nor off gets no word
                // here.
                case Var.FinalStraight when unbounded:
                    circumstance.Add(new(WhenKind.BeforeFinal));
                    break;

                case Var.Section:                                   // entering this section
                    if (c.Lo > rangeLo) circumstance.Add(new(WhenKind.SectionAtLeast, A: c.Lo));
                    break;

                case Var.Bends:                                     // a count of bends ahead
                    // Zero bends ahead reads as straights; a floor of 2 or more is said as tight
                    // bends, with the count kept.
                    if (unbounded) circumstance.Add(new(WhenKind.Straights));
                    else if (c.Lo >= 2) circumstance.Insert(0, new(WhenKind.TightBends, A: c.Lo));
                    else if (lowGe) circumstance.Insert(0, new(WhenKind.Bends));
                    break;

                case Var.Downhill when lowGe:
                    circumstance.Add(new(WhenKind.Downhill)); break;

                case Var.HandedLeft when lowGe: circumstance.Add(new(WhenKind.Handed, Key: "left")); break;
                case Var.HandedRight when lowGe: circumstance.Add(new(WhenKind.Handed, Key: "right")); break;

                case Var.Place:                                     // N-th (of the runners)
                    // Place ranges 1..99, so Lo == 1 means "top N" and Hi == 99 means "N-th or
                    // behind".
                    if (c.Lo == 1 && c.Hi == 1) places.Add(new(WhenKind.Leading));
                    else if (c.Lo == rangeLo) places.Add(new(WhenKind.Top, B: (int)c.Hi));
                    else if (c.Hi == rangeHi) places.Add(new(WhenKind.PlaceOrBehind, A: (int)c.Lo));
                    else places.Add(new(WhenKind.Places, A: (int)c.Lo, B: (int)c.Hi));
                    break;

                case Var.Pack:
                    // Pack is 0..100 from the front, so a floor of 70 is said as the back 30.
                    if (c.Hi == rangeHi && c.Lo > rangeLo) places.Add(new(WhenKind.BackOfField, A: 100 - (int)c.Lo));
                    else if (c.Lo == rangeLo && c.Hi < rangeHi) places.Add(new(WhenKind.FrontOfField, B: (int)c.Hi));
                    else places.Add(new(WhenKind.Moment));
                    break;

                case Var.Metric:
                    if (c.Hi < rangeHi) places.Add(new(WhenKind.NearLead, A: (int)c.Hi));
                    if (c.Lo > rangeLo) places.Add(new(WhenKind.BehindLead, A: (int)c.Lo));
                    break;

                case Var.Stamina:
                    if (c.Hi < rangeHi) state.Add(new(WhenKind.StaminaAtMost, A: (int)c.Hi));
                    if (c.Lo > rangeLo) state.Add(new(WhenKind.StaminaAtLeast, A: (int)c.Lo));
                    break;

                case Var.Rivals when lowGe:
                    // The count is carried into the word; a count of 3 or more binds the "crowded"
                    // keyword.
                    state.Add(new(WhenKind.RivalsClose, A: (int)c.Lo));
                    break;

                case Var.Blocked when lowGe: state.Add(new(WhenKind.BoxedIn)); break;
                case Var.Challenged when lowGe: state.Add(new(WhenKind.Challenged)); break;
                case Var.Pressed when lowGe: state.Add(new(WhenKind.Pressed)); break;
                case Var.Passed when lowGe: state.Add(new(WhenKind.Overtaking)); break;
                case Var.Overtaken when lowGe: state.Add(new(WhenKind.Overtaken)); break;
                case Var.Duel when lowGe: state.Add(new(WhenKind.Duel)); break;
                case Var.Chasing when lowGe: state.Add(new(WhenKind.Drafting)); break;
                case Var.Chased when lowGe: state.Add(new(WhenKind.Drafted, A: (int)c.Lo)); break;
                case Var.Charges when lowGe: state.Add(new(WhenKind.FiredUp)); break;
                case Var.Streak when lowGe: state.Add(new(WhenKind.Spurting)); break;
                case Var.SkillTicks when lowGe: state.Add(new(WhenKind.Status)); break;

                case Var.Rain or Var.Hail or Var.Mist or Var.Sun or Var.Peak when lowGe:
                    state.Add(new(WhenKind.Weather, Key: c.Var.ToString().ToLowerInvariant()));
                    break;

                case Var.Sprint or Var.Middle or Var.Long or Var.Endurance when lowGe:
                    state.Add(new(WhenKind.DistanceClass, Key: c.Var.ToString().ToLowerInvariant()));
                    break;

                default:
                    // Any other authored range narrower than the variable's own, or
                    // one with gaps, names no moment the words can say.
                    if (c.Lo != rangeLo || c.Hi != rangeHi || c.Gaps)
                        state.Add(new(WhenKind.Moment));
                    break;
            }
        }

        // An entering condition with no stretch named still says "going into" a section in
        // general.
        if (runLow && !sectionEmitted) circumstance.Add(new(WhenKind.IntoSection));

        // Circumstance reads first; a condition on the effect's own event
        // (hit/pass/drafted…) closes the clause ("late, on a hit").
        return circumstance.Concat(phases).Concat(places).Concat(state).ToList();
    }
}
