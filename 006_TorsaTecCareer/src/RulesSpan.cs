namespace TorsaTec.Career;

/// <summary>One leg of a run whose races carried one set of handicaps.</summary>
public sealed record RulesSpan(string Rules, int From);
