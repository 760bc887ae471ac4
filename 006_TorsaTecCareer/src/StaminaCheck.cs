namespace TorsaTec.Career;

/// <summary>
/// The stamina card: the median early run-out read over the sample runs,
/// and each run's own read.
/// </summary>
public sealed record StaminaCheck(int Early, int[] Runs)
{
    /// <summary>Whether the median read reaches 100.</summary>
    public bool Short => Early >= 100;
}
