using System.Text.Json;
using System.Text.Json.Serialization;
using TorsaTec.Sim;
using static System.StringComparison;

namespace TorsaTec.Career;

public sealed partial class CareerContent
{
}

/// <summary>A turn you must race at, and the race to run.</summary>
public sealed record RacePlan(int Turn, string Race);
