using TorsaTec.Career;

namespace TorsaTec.Design.Skins;

/// <summary>
/// One goal nudging forward between two matches of the hall.
/// </summary>
public sealed record SkinMove(SkinProgress Before, SkinProgress After)
{
    /// <summary>
    /// A fresh unlock rather than a nudge: the move that clears the goal.
    /// </summary>
    public bool New => After.Earned && !Before.Earned;
}
