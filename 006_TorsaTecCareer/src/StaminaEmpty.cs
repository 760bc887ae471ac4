namespace TorsaTec.Career;

// The burn rate and a fresh/committed stock ratio, named so advice can turn
// "stamina is low" into a calculation.
public readonly record struct StaminaEmpty(
    int Tick,
    double PerSecond,
    double Fresh,
    double Spent,
    double Seconds)
{
    /// <summary>
    /// Zero when the rate or spent stock is not positive, or fresh does not exceed spent. Example:
    /// PerSecond 0.5, Fresh 3, Spent 1 gives 2 × 2 = 4.
    /// </summary>
    public double SecondsPerPercent =>
        PerSecond <= 0 || Spent <= 0
            ? 0
            : 1.0 / PerSecond * Math.Max(0, Fresh / Spent - 1);

    // Expected-rate seconds of trouble removed by a direct percent relief,
    // scaled by how far the fresh stock outruns what is already spent.
    // 0 := we don't know the rate.
    public double Worth(double percent) =>
        PerSecond <= 0 || Spent <= 0
            ? 0
            : Math.Clamp(percent / PerSecond, -Seconds, Seconds)
                * Math.Max(0, Fresh / Spent - 1);
}

// An outcome the run actually produced for one skill purchase, kept distinct from
// the authored effect so advice can cost what happened. Scoring exposes the
// shortfall so completion-aware advice can reject an effect that is too short to
// close the live burn window.
public readonly record struct SkillEffectRun(
    int Fired,
    double Each,
    int Hit = 0,
    double? Left = null)
{
    /// <summary>
    /// Any recorded Left counts as short, including zero.
    /// </summary>
    public bool Short => Left is not null;
}
