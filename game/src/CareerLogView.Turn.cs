using TorsaTec.Career;

namespace TorsaTec.Game;

public partial class CareerLogView
{
  /// <summary>A turn's own line: its headline without the chase, hatch and visit, which the log
  /// gives lines of their own.</summary>
  static string TurnText(CareerRun run, TurnReport r) => r.TextWithout(TurnPart.Chase, TurnPart.Hatch, TurnPart.Visit);
}
