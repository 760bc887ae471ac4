namespace TorsaTec.Career;

/// <summary>
/// One goal a trainer tracks for an owned Pokémon: the forced 
///  chain that drives <c>OwnOverlay</c>. <br/>
///  Replace a goal via <c>with</c>: the new mark carries <c>Replaces</c> =
/// the old race on the same line, or that goal against a BASE that 
/// the answer won't accept (WasNeed on a WAS), or BOTH on a REQUIRED 
/// miss. Several <c>RaceId</c>s can share a <c>Line</c> at once:
/// one per evolution fork plus whatever variant is forceable.
/// </summary>
/// <param name="Line">Stable per-career line key;</param>
/// <param name="Text"/>as it rendered BEFORE an answer re-rendered it;
/// <param name="Replaces">The race this superseded (null if none);</param>
/// <param name="ReplacesTurn">Which plan column that superseded
/// race belonged to. <c>GoalWhy</c> keys are per-column,
/// so the wards can only point at the right one;</param>
/// <param name="WasNeed">The need this EVICTED (BASE case only;
/// 0 otherwise): a dropped goal is deleted rather than highlighted,
/// so the pool needs it to top the line up;</param>
/// <param name="Weak">Only a last option: the first column the target
/// resolves against when NO other column exists. A goal IS possible then,
/// so it still renders as a marked LINE and yields to every real column
/// first: a type- or shape-only lead (a LUCK branch with no morph school)
/// holds rather than guessing a recipe. Clearly lighter in the UI.
/// Carried on, not in <c>Line</c>: the race id suffix is what stops
/// two columns sharing one line.
/// </param>
public sealed record OwnGoalMark(
    string Line, string Text,
    string? Replaces = null, int ReplacesTurn = 0, int WasNeed = 0)
{
    /// <summary>
    /// Whether any column was superseded. When this is TRUE,
    /// <c>Line</c> is the BASE key and the forced chain runs up to
    /// THIS race: see <c>OwnGoalAnswer.ChainRace</c>.
    /// </summary>
    public bool Swapped
        => Replaces is not null;

    /// <summary>
    /// Whether any branch changed the identity: a supersede OR a Luck
    /// drop. The trigger for tagging <c>Need</c>: a LOST branch line
    /// (a shape-drop especially) writes a goal that is NOT-HIT exactly
    /// when it is cheaper, so a higher-stat filtered catch cannot commit
    /// it. Unset on intent-only variants and auto-picks.
    ///
    /// Cross-file contract: the tag only STOPS that loss if APPLY THE FILTER
    /// clears it, and the filtered bank has to be on the strategy it serves:
    /// rarity while QUEST STRATEGY = RARITY (CareerScreen's QuestStrategyCombo)
    /// or the per-Pokémon effort bar ("Filter off" / the player's chosen floor)
    /// under EFFORT POINTS. <c>CareerSession.HighStatFilter</c>'s rules spell out
    /// how the tag, the need and the per-breed bar interact. (The UI still reads
    /// the header <c>Rarity</c> textbox as if it were in BOTH modes: on EffortPoints
    /// that bank is unused and harmless then, since the effort tag owns the filters.)
    /// </summary>
    public bool Changed
        => Swapped || WasNeed != 0;

    /// <summary>Distinct print so the entry reads as a forced line, not a hunch.</summary>
    public bool Weak { get; init; }
}
