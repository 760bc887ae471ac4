namespace TorsaTec.Career;

/// <summary>
/// One regular in the advisor's shortlist: its roster slot, the pick, and the
/// rival line it is weighed against.
/// </summary>
public sealed record RegularLine(int Slot, RegularPick Pick, RivalLine Line);
