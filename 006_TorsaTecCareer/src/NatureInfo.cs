using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <param name="Up">The stat the nature raises, or <c>null</c>.</param>
/// <param name="Down">The stat it lowers, or <c>null</c>.</param>
public sealed record NatureInfo(string Key, string Name, Stat? Up = null, Stat? Down = null)
{
    /// <summary>True unless it both raises and lowers, and the two stats differ.</summary>
    public bool Neutral => Up is null || Down is null || Up == Down;
}
