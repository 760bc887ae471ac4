namespace TorsaTec.Sim;

/// <summary>One style's cost forecast: the keep and charge counts and the places.</summary>
/// <param name="Style">The style.</param>
/// <param name="Grade">The grade the cost was forecast at, or <c>null</c> when no grade
/// was supplied.</param>
public sealed record StyleCostForecast(RunningStyle Style, Grade? Grade, FiredUpForecast FiredUp, FiredUpForecast Usual, int Keep, int Charge, int Places);
