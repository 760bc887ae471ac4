using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// What one rival will bring to the gate, calculable BEFORE the race is run.
/// It holds the species, stat total, rating, running style, whether the rival
/// is shiny, an optional savvy value, the item it holds and the plan it would run.
/// </summary>
public sealed record RivalPreview(
    string Species,
    string? Name,
    int Total,
    int Rating,
    RunningStyle Style,
    bool Shiny,
    int? Savvy = null)
{
    /// <summary>The item the rival holds, or null.</summary>
    public string? Item { get; init; }

    /// <summary>The plan the rival would run.</summary>
    public TorsaTec.Sim.RacePlan Plan { get; init; }

    /// <summary>The boss's name, or null for a rank-and-file trainee.</summary>
    public string? Named { get; init; }

    /// <summary>The trainee number, or null for a named rival.</summary>
    public int? Regular { get; init; }
}
