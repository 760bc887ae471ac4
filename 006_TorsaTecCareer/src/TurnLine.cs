namespace TorsaTec.Career;

/// <summary>
/// One parsed line of a career turn's narration.
/// </summary>
public sealed record TurnLine(TurnPart Part, string Text);
