using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

public sealed record BondGrowthRules(int Career = 0, int EveryGoal = 0)
{
	public static readonly BondGrowthRules None = new(0, 0);
	/// <summary>
	/// Growth applies only once the run is over; the larger EveryGoal amount needs a completed run
	/// with every goal cleared, otherwise Career applies.
	/// </summary>
	public int For(CareerResult result, bool over = true) =>
		over ? (result.Completed && result.GoalsCleared >= result.Goals ? EveryGoal : Career) : 0;
}

public sealed record BondGrowth(int Entry, string Species, int From, int To, int Top)
{
	[JsonIgnore] public bool Grew => To > From;
	[JsonIgnore] public bool AtTop => To >= Top;
}
