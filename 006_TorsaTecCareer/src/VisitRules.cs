namespace TorsaTec.Career;

/// <summary>The career's visit rules: which facilities sight wild Pokemon, and under what odds.</summary>
public sealed record VisitRules(
    VisitRule Crowd = null, VisitRule Spotlight = null, VisitRule Picnic = null, VisitRule Rest = null,
    // Camp: whether the camp sights wild Pokemon as well.
    bool Camp = false)
{
    /// <summary>
    /// All four rules are null and Camp is false, so no facility sights wild Pokemon.
    /// </summary>
    public static readonly VisitRules None = new();
}
