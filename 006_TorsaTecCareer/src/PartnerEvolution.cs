namespace TorsaTec.Career;

// PartnerEvolution records a partner that evolved this event so the run log can show the change and the stat it gained.

public sealed record PartnerEvolution(int Index, string From, string To, string FromName, string ToName)
{
    /// <summary>
    /// Stat names which stat the evolution raised, and Boost holds by how much.
    /// </summary>
    public Stat Stat { get; init; }

    public int Boost { get; init; }
}
