namespace TorsaTec.Game;

using TorsaTec.Career;

/// <summary>
/// One career run in the game: the bench, the run, the reports kept for the recap and the
/// settings the stage reads.
/// </summary>
public sealed class CareerSession
{
    /// <summary>Bench name.</summary>
    public required string Slot { get; init; }

    /// <summary>The race day of this run.</summary>
    public required RaceDay Day { get; init; }

    /// <summary>Null = no policy.</summary>
    public ICareerPolicy? Policy { get; init; }

    /// <summary>Replay speed factor.</summary>
    public float Speed { get; init; } = 1f;

    /// <summary>Stage widths that take a screenshot.</summary>
    public double[] Shots { get; init; } = System.Array.Empty<double>();

    /// <summary>Screenshot directory, null = none.</summary>
    public string? ShotDir { get; init; }

    /// <summary>The skin the trainer picked on the menu.</summary>
    public string Look { get; set; } = CareerSkins.Default.Key;

    /// <summary>The run of this session.</summary>
    public required CareerRun Run { get; init; }

    /// <summary>Every report the run has made.</summary>
    public required List<TurnReport> Reports { get; init; }

    /// <summary>The policy's picks in order.</summary>
    public List<EventResult> Answers { get; init; } = new();

    /// <summary>True once the run's recap has been shown.</summary>
    public bool ResultsShown { get; set; }

    /// <summary>True once Retry was pressed.</summary>
    public bool Retry { get; set; }

    /// <summary>
    /// Creation goes through the initializer, since the required members must be set there.
    /// </summary>
    public CareerSession()
    {
    }
}
