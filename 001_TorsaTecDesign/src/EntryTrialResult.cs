namespace TorsaTec.Design;

/// One paired race in an entry trial: the same seed and field raced with and
/// without the owned slot.
public sealed record TrialRace(string Course, ulong Seed, int Before, int After);

/// The outcome of an entry trial for one design: the pairing-corrected
/// whole-career place change from entering it, over the paired evidence
/// behind it.
public sealed record EntryTrialResult(
    string Source, int Races, bool Held, int FiredBefore, int FiredAfter,
    int UsesBefore, int UsesAfter, TrialSide Before, TrialSide After,
    double PlaceChange, double PlaceChangeError,
    IReadOnlyList<EntryTrialRace> List)
{
    /// The place change outruns its error band.
    public bool Clear => Math.Abs(PlaceChange) > 2 * PlaceChangeError;
}
